/*
 * Hooks portals, carts, tamed creatures, the minimap and building damage to add map-based portal
 * selection, taking carts and tames through portals, portal map markers and indestructible
 * portals. Portals register with PortalTravel when they wake. Alternate use on a portal or a cart,
 * or the tame key plus use on a tame, hands off to PortalPicker, PortalCart or PortalTame instead
 * of running the vanilla action. During a teleport, the local player's UpdateTeleport runs
 * FastPortals, PortalCarry and PortalTravel in that order, and PortalTravel's answer decides
 * whether the vanilla teleport logic runs. Minimap hooks route clicks to the picker, keep the map
 * counted as open while the picker is shown alone, and keep portal markers current.
 */
using System;
using HarmonyLib;
using UnityEngine;
using ValheimPureQoLModPack.Utils;

namespace ValheimPureQoLModPack.Patches
{
    public static class PortalPatches
    {
        private static bool Active => Plugin.ModEnabled.Value && Plugin.PortalMap.Value;

        /// <summary>
        /// A piece counts as a portal when a TeleportWorld sits on it or on any of its children;
        /// both the mod and the indestructible option must be on.
        /// </summary>
        private static bool Protected(WearNTear piece)
        {
            return Plugin.ModEnabled.Value && Plugin.PortalIndestructible.Value && piece != null
                                         && piece.GetComponentInChildren<TeleportWorld>() != null;
        }

        [HarmonyPatch(typeof(TeleportWorld), nameof(TeleportWorld.Awake))]
        [HarmonyWrapSafe]
        public static class AwakePatch
        {
            [HarmonyPostfix]
            public static void Postfix(TeleportWorld __instance)
            {
                // Only portals that have a network view and a loaded ZDO are registered.
                if (__instance.m_nview != null && __instance.m_nview.GetZDO() != null)
                    PortalTravel.Register(__instance);
            }
        }

        [HarmonyPatch(typeof(TeleportWorld), nameof(TeleportWorld.Interact))]
        [HarmonyWrapSafe]
        public static class InteractPatch
        {
            [HarmonyPrefix]
            public static bool Prefix(TeleportWorld __instance, Humanoid human, bool hold, bool alt, ref bool __result)
            {
                // Only alternate use by the local player, and not a held press, is handled here;
                // anything else goes to vanilla.
                if (!alt || hold || !Plugin.ModEnabled.Value || human != Player.m_localPlayer) return true;

                if (Plugin.PortalMap.Value)
                {
                    // If the picker opens, its true result is returned and vanilla is skipped; if
                    // it declines, the vanilla interaction runs as usual.
                    __result = PortalPicker.Open((Player)human, __instance);
                    return !__result;
                }
                // Without the map picker, alternate use only sends a nearby cart through a portal
                // that is already linked; an unlinked portal or a missing cart falls through to
                // vanilla.
                Vagon cart = __instance.HaveTarget() ? PortalCart.Near(__instance, false) : null;
                if (cart == null) return true;
                PortalCart.GoLinked((Player)human, __instance, cart);
                __result = true;
                return false;
            }
        }

        // Portal markers are refreshed when the hovered portal changes, and
        // at most once a second otherwise.
        [HarmonyPatch(typeof(TeleportWorld), nameof(TeleportWorld.GetHoverText))]
        [HarmonyWrapSafe]
        public static class HoverTextPatch
        {
            private static TeleportWorld _lastPortal;
            private static float _nextCheck;

            [HarmonyPostfix]
            public static void Postfix(TeleportWorld __instance, ref string __result)
            {
                if (__instance != _lastPortal || Time.time >= _nextCheck)
                {
                    _lastPortal = __instance;
                    _nextCheck = Time.time + 1f;
                    PortalMarkers.Mark(__instance);
                }
                // With the map picker on, the hint names the cart variant when Near with true
                // finds a cart; with it off, a hint appears only for a linked portal that has a
                // cart near it.
                if (Active)
                    __result += Localization.instance.Localize(
                        "\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] "
                        + (PortalCart.Near(__instance, true) != null ? "$qol_portal_choose_cart" : "$qol_portal_choose"));
                else if (Plugin.ModEnabled.Value && __instance.HaveTarget()
                         && PortalCart.Near(__instance, false) != null)
                    __result += Localization.instance.Localize(
                        "\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] $qol_portal_cart_go");
            }
        }

        [HarmonyPatch(typeof(Vagon), nameof(Vagon.GetHoverText))]
        [HarmonyWrapSafe]
        public static class CartHoverTextPatch
        {
            [HarmonyPostfix]
            public static void Postfix(Vagon __instance, ref string __result)
            {
                // The cart hint and action depend only on PortalCarry.Usable for the portal near
                // the cart, not on the PortalMap setting.
                if (!PortalCarry.Usable(PortalCart.PortalNear(__instance))) return;
                __result += Localization.instance.Localize(
                    "\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] $qol_portal_cart_take");
            }
        }

        [HarmonyPatch(typeof(Vagon), nameof(Vagon.Interact))]
        [HarmonyWrapSafe]
        public static class CartInteractPatch
        {
            [HarmonyPrefix]
            public static bool Prefix(Vagon __instance, Humanoid character, bool hold, bool alt, ref bool __result)
            {
                // Uses the same gate as the cart hint: alternate use by the local player with a
                // usable portal nearby; otherwise the normal cart interaction runs.
                if (!alt || hold || character != Player.m_localPlayer) return true;
                TeleportWorld portal = PortalCart.PortalNear(__instance);
                if (!PortalCarry.Usable(portal)) return true;
                PortalCart.Use((Player)character, portal, __instance);
                __result = true;
                return false;
            }
        }

        [HarmonyPatch(typeof(Tameable), nameof(Tameable.GetHoverText))]
        [HarmonyWrapSafe]
        public static class TameHoverTextPatch
        {
            [HarmonyPostfix]
            public static void Postfix(Tameable __instance, ref string __result)
            {
                // KeyCode.None turns the tame feature off; the hint shows the display name of the
                // configured key next to the use key.
                if (PortalTame.Key == KeyCode.None
                    || !PortalCarry.Usable(PortalTame.PortalNear(__instance.m_character))) return;
                __result += Localization.instance.Localize(
                    "\n[<color=yellow><b>" + ModSettingsTab.KeyName(PortalTame.Key) + " + $KEY_Use</b></color>] $qol_portal_cart_take");
            }
        }

        [HarmonyPatch(typeof(Tameable), nameof(Tameable.Awake))]
        [HarmonyWrapSafe]
        public static class TameAwakePatch
        {
            [HarmonyPostfix]
            public static void Postfix(Tameable __instance)
            {
                // Every tame registers on Awake, and no setting is checked here.
                PortalTame.RegisterOwnRequest(__instance);
            }
        }

        [HarmonyPatch(typeof(Tameable), nameof(Tameable.Interact))]
        [HarmonyWrapSafe]
        public static class TameInteractPatch
        {
            [HarmonyPrefix]
            public static bool Prefix(Tameable __instance, Humanoid user, bool hold, bool alt, ref bool __result)
            {
                // Unlike carts, this reacts to plain use while the tame key is held, so alternate
                // use, and use without the key, stay vanilla.
                if (alt || hold || user != Player.m_localPlayer || !PortalTame.KeyHeld) return true;
                TeleportWorld portal = PortalTame.PortalNear(__instance.m_character);
                if (!PortalCarry.Usable(portal)) return true;
                PortalTame.Use((Player)user, portal, __instance.m_character);
                __result = true;
                return false;
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.PlacePiece))]
        [HarmonyWrapSafe]
        public static class PlacePiecePatch
        {
            [HarmonyPostfix]
            public static void Postfix(Player __instance, Piece piece, Vector3 pos)
            {
                // After the local player places a portal, the new portal is looked up within 1
                // unit of the placement point and marked, without waiting for a hover.
                if (__instance != Player.m_localPlayer || piece == null
                    || piece.GetComponent<TeleportWorld>() == null) return;
                PortalMarkers.Mark(PortalTravel.LoadedPortalNear(pos, 1f));
            }
        }

        [HarmonyPatch(typeof(TeleportWorld), nameof(TeleportWorld.Teleport))]
        [HarmonyWrapSafe]
        public static class VanillaTeleportPatch
        {
            [HarmonyPrefix]
            public static void Prefix(Player player, out bool __state)
            {
                // Records whether the player was already teleporting before the call.
                __state = player != null && player.IsTeleporting();
            }

            [HarmonyPostfix]
            public static void Postfix(TeleportWorld __instance, Player player, bool __state)
            {
                // Acts only on the change from not teleporting to teleporting for the local
                // player, e.g. false before and true after; a call that starts no teleport, or one
                // made during an ongoing trip, does nothing.
                if (__state || player != Player.m_localPlayer || !player.IsTeleporting()) return;
                FastPortals.TripStarted();
                PortalTravel.VanillaTripStarted(__instance);
                PortalSummons.Depart(player, __instance);
            }
        }

        [HarmonyPatch(typeof(Tameable), "UpdateSummon")]
        [HarmonyWrapSafe]
        public static class SummonCarriedPatch
        {
            [HarmonyPrefix]
            public static bool Prefix(Tameable __instance)
            {
                // Carried tames skip the vanilla UpdateSummon entirely.
                return !PortalCarry.IsCarried(__instance);
            }
        }

        [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.HandleDestroyedZDO))]
        [HarmonyWrapSafe]
        public static class PortalDestroyedPatch
        {
            [HarmonyPrefix]
            public static void Prefix(ZDOMan __instance, ZDOID uid)
            {
                // Runs as a prefix so the ZDO can still be read for its prefab and position before
                // it is destroyed; only ZDOs whose prefab hash is in the game's portal set count.
                ZDO zdo = __instance.GetZDO(uid);
                if (zdo != null && Game.instance != null && Game.instance.PortalPrefabHash.Contains(zdo.GetPrefab()))
                    PortalMarkers.PortalDestroyed(zdo.GetPosition());
            }
        }

        [HarmonyPatch(typeof(Minimap), "Update")]
        [HarmonyWrapSafe]
        public static class MinimapUpdatePatch
        {
            [HarmonyPostfix]
            public static void Postfix()
            {
                // Marker cleanup has its own try block, so an error there is logged and the picker
                // still ticks in the same frame.
                try
                {
                    PortalMarkers.CleanupTick();
                }
                catch (Exception ex)
                {
                    Safely.Log("Portal markers", ex);
                }
                PortalPicker.Tick();
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.UpdateTeleport))]
        [HarmonyWrapSafe]
        public static class UpdateTeleportPatch
        {
            [HarmonyPrefix]
            public static bool Prefix(Player __instance, float dt)
            {
                // Remote players keep the vanilla teleport handling.
                if (__instance != Player.m_localPlayer) return true;
                // Each step is wrapped separately, so a failure in one is logged and does not stop
                // the later steps from running.
                try
                {
                    FastPortals.BeforeStep(__instance);
                }
                catch (Exception ex)
                {
                    Safely.Log("Faster portals", ex);
                }
                try
                {
                    PortalCarry.Step(__instance, dt);
                }
                catch (Exception ex)
                {
                    Safely.Log("Portals", ex);
                }
                // The return value of BeforeTeleportStep decides whether the vanilla
                // UpdateTeleport runs this frame.
                return PortalTravel.BeforeTeleportStep(__instance, dt);
            }
        }

        [HarmonyPatch(typeof(Minimap), "OnMapLeftClick")]
        [HarmonyWrapSafe]
        public static class MapClickPatch
        {
            [HarmonyPrefix]
            public static bool Prefix(Minimap __instance)
            {
                // When the picker takes the clicked world point, the vanilla left-click is
                // skipped.
                return !PortalPicker.ClickOnMap(__instance.ScreenToWorldPoint(ZInput.pointerPosition));
            }
        }

        [HarmonyPatch(typeof(Minimap), "ShowPinNameInput")]
        [HarmonyWrapSafe]
        public static class PinNameInputPatch
        {
            [HarmonyPrefix]
            public static bool Prefix(Vector3 pos)
            {
                // Routes the pin-name input position the same way, so a point the picker takes
                // does not also open a pin name prompt.
                return !PortalPicker.ClickOnMap(pos);
            }
        }

        [HarmonyPatch(typeof(Minimap), "SetMapMode")]
        [HarmonyWrapSafe]
        public static class SetMapModePatch
        {
            [HarmonyPostfix]
            public static void Postfix(Minimap __instance)
            {
                // Leaving the large map closes the picker, except when the picker is open on its
                // own without the map.
                if (__instance.m_mode != Minimap.MapMode.Large && PortalPicker.IsOpen && !PortalPicker.AloneOpen)
                    PortalPicker.Close();
            }
        }

        [HarmonyPatch(typeof(Minimap), "IsOpen")]
        [HarmonyWrapSafe]
        public static class MinimapIsOpenPatch
        {
            [HarmonyPostfix]
            public static void Postfix(ref bool __result)
            {
                // While the picker is open alone, Minimap.IsOpen reports true even though the map
                // mode says otherwise.
                if (!__result && PortalPicker.AloneOpen) __result = true;
            }
        }

        [HarmonyPatch(typeof(Minimap), "UpdatePins")]
        [HarmonyWrapSafe]
        public static class UpdatePinsPatch
        {
            [HarmonyPostfix]
            public static void Postfix()
            {
                // Runs after every pin update, so marker fading is applied on top of the vanilla
                // pin state.
                PortalMarkers.FadeUnmarked();
            }
        }

        [HarmonyPatch(typeof(WearNTear), "ApplyDamage")]
        [HarmonyWrapSafe]
        public static class ApplyDamagePatch
        {
            [HarmonyPrefix]
            public static bool Prefix(WearNTear __instance, ref bool __result)
            {
                // For protected portals, ApplyDamage is skipped and reports false, meaning no
                // damage was applied.
                if (!Protected(__instance)) return true;
                __result = false;
                return false;
            }
        }

        [HarmonyPatch(typeof(WearNTear), "Damage")]
        [HarmonyWrapSafe]
        public static class DamagePatch
        {
            [HarmonyPrefix]
            public static bool Prefix(WearNTear __instance, HitData hit)
            {
                if (!Protected(__instance)) return true;
                // The immune text is shown only to the local attacker, but the hit itself is
                // dropped for every attacker.
                if (hit != null && DamageText.instance != null && hit.GetAttacker() == Player.m_localPlayer)
                    DamageText.instance.ShowText(DamageText.TextType.Immune, hit.m_point, 0f, false);
                return false;
            }
        }

        [HarmonyPatch(typeof(Chat), "HasFocus")]
        [HarmonyWrapSafe]
        public static class ChatHasFocusPatch
        {
            [HarmonyPostfix]
            public static void Postfix(ref bool __result)
            {
                // While a picker text field has focus, Chat.HasFocus reports true, so code that
                // checks chat focus treats keystrokes as typing.
                if (!__result && PortalPicker.FieldFocused) __result = true;
            }
        }
    }
}
