/*
 * Wires the portal features into vanilla portals, carts, tamed creatures, the minimap and building
 * damage. Portals register with PortalTravel as they wake and are re-marked on the map when
 * hovered or placed. Alt plus use opens the destination picker or sends a nearby cart through the
 * linked portal, and carts or tamed creatures next to a usable portal can be picked up and
 * carried. On each local-player teleport frame any carried load steps first, then PortalTravel
 * decides whether the vanilla teleport update runs. Map clicks and pin input go to the open
 * picker, the standalone picker counts as an open map and a focused chat, and protected portals
 * ignore damage.
 */
using System;
using BepInEx;
using HarmonyLib;
using ValheimPureQoLModPack.Utils;
using UnityEngine;

namespace ValheimPureQoLModPack.Patches
{
    public static class PortalPatches
    {
        /// <summary>
        /// Active means the map-based picker is on; when it is off, the Alt path in InteractPatch
        /// falls back to cart travel.
        /// </summary>
        private static bool Active => Plugin.ModEnabled.Value && Plugin.PortalMap.Value;

        /// <summary>
        /// A piece counts as a portal when it has a TeleportWorld on itself or a child; protection
        /// needs both the global and the indestructible switch.
        /// </summary>
        private static bool Protected(WearNTear piece)
            => Plugin.ModEnabled.Value && Plugin.PortalIndestructible.Value
                && piece != null && piece.GetComponentInChildren<TeleportWorld>() != null;

        [HarmonyPatch(typeof(TeleportWorld), "Awake")]
        public static class AwakePatch
        {
            [HarmonyPostfix]
            public static void Postfix(TeleportWorld __instance)
            {
                // Portals without a network view or ZDO are skipped and never reach PortalTravel.
                if (__instance.m_nview != null && __instance.m_nview.GetZDO() != null)
                    PortalTravel.Register(__instance);
            }
        }

        // Alt+use opens the destination picker; the plain vanilla use still teleports.
        // With the picker disabled, Alt+use takes a cart standing by through the linked portal instead.
        [HarmonyPatch(typeof(TeleportWorld), "Interact")]
        public static class InteractPatch
        {
            [HarmonyPrefix]
            public static bool Prefix(TeleportWorld __instance, Humanoid human, bool hold, bool alt, ref bool __result)
            {
                // Plain use, held use, other humanoids and a disabled mod all fall through to
                // vanilla Interact.
                if (!alt || hold || !Plugin.ModEnabled.Value || human != Player.m_localPlayer) return true;
                if (Plugin.PortalMap.Value)
                {
                    __result = PortalPicker.Open((Player)human, __instance, null, null);
                    // When the picker opens, __result reports the use as handled and vanilla is
                    // skipped; if Open returns false, vanilla Interact runs and sets its own
                    // result.
                    return !__result;
                }
                // Cart travel needs a linked target; with no cart found nearby the press falls
                // through to a normal vanilla use.
                Vagon cart = __instance.HaveTarget() ? PortalCart.Near(__instance, false) : null;
                if (cart == null) return true;
                PortalCart.GoLinked((Player)human, __instance, cart);
                __result = true;
                return false;
            }
        }

        [HarmonyPatch(typeof(TeleportWorld), "GetHoverText")]
        public static class HoverTextPatch
        {
            /// <summary>
            /// Shared across all portals: the last hovered portal and the time its next re-mark is
            /// due.
            /// </summary>
            private static TeleportWorld _lastPortal;
            private static float _nextCheck;

            [HarmonyPostfix]
            public static void Postfix(TeleportWorld __instance, ref string __result)
            {
                // Hover text doubles as a periodic re-mark of the hovered portal.
                if (__instance != _lastPortal || Time.time >= _nextCheck)
                {
                    // Re-marks at most once per second for the same portal, but a different portal
                    // is marked at once: hovering portal A at time 10 marks it and sets the next
                    // check to 11, so a hover at 10.5 skips and one at 11 marks again.
                    _lastPortal = __instance;
                    _nextCheck = Time.time + 1f;
                    PortalMarkers.Mark(__instance);
                }

                // With the picker on, the hint names the cart variant when PortalCart.Near with
                // true finds a cart, else the plain choose action; the return keeps the cart-go
                // hint below from being added as well.
                if (Active)
                {
                    __result += Localization.instance.Localize("\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] "
                        + (PortalCart.Near(__instance, true) != null ? "$qol_portal_choose_cart" : "$qol_portal_choose"));
                    return;
                }
                // With the picker off, the cart-go hint appears only for a linked portal with a
                // cart near it, the same condition InteractPatch uses to send the cart.
                if (Plugin.ModEnabled.Value && __instance.HaveTarget() && PortalCart.Near(__instance, false) != null)
                    __result += Localization.instance.Localize("\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] $qol_portal_cart_go");
            }
        }

        // A cart standing on a linked portal can be picked up whole, with its cargo.
        [HarmonyPatch(typeof(Vagon), "GetHoverText")]
        public static class CartHoverTextPatch
        {
            [HarmonyPostfix]
            public static void Postfix(Vagon __instance, ref string __result)
            {
                // The take hint shows only when the portal found next to this cart passes
                // PortalCarry.Usable.
                if (!PortalCarry.Usable(PortalCart.PortalNear(__instance))) return;
                __result += Localization.instance.Localize("\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] $qol_portal_cart_take");
            }
        }

        [HarmonyPatch(typeof(Vagon), "Interact")]
        public static class CartInteractPatch
        {
            [HarmonyPrefix]
            public static bool Prefix(Vagon __instance, Humanoid character, bool hold, bool alt, ref bool __result)
            {
                // Cart pickup answers only Alt plus a plain use from the local player; anything
                // else is left to vanilla Vagon.Interact.
                if (!alt || hold || character != Player.m_localPlayer) return true;
                TeleportWorld portal = PortalCart.PortalNear(__instance);
                if (!PortalCarry.Usable(portal)) return true;
                // Handing the cart to PortalCart and returning false keeps vanilla Interact from
                // also running on the same press.
                PortalCart.Use((Player)character, portal, __instance);
                __result = true;
                return false;
            }
        }

        // A tamed creature can be lifted by its rope and carried through a portal.
        [HarmonyPatch(typeof(Tameable), "GetHoverText")]
        public static class TameHoverTextPatch
        {
            [HarmonyPostfix]
            public static void Postfix(Tameable __instance, ref string __result)
            {
                // With no key bound the tame hint is not shown.
                if (PortalTame.Key == KeyCode.None
                    || !PortalCarry.Usable(PortalTame.PortalNear(__instance.m_character))) return;
                __result += Localization.instance.Localize("\n[<color=yellow><b>"
                    + ModSettingsTab.KeyName(PortalTame.Key) + " + $KEY_Use</b></color>] $qol_portal_cart_take");
            }
        }

        [HarmonyPatch(typeof(Tameable), "Awake")]
        public static class TameAwakePatch
        {
            [HarmonyPostfix]
            public static void Postfix(Tameable __instance) => PortalTame.RegisterOwnRequest(__instance);
        }

        [HarmonyPatch(typeof(Tameable), "Interact")]
        public static class TameInteractPatch
        {
            [HarmonyPrefix]
            public static bool Prefix(Tameable __instance, Humanoid user, bool hold, bool alt, ref bool __result)
            {
                // Unlike carts, tame pickup uses the configured key plus a plain use, so alt must
                // be off; without the key held the tame keeps its vanilla interaction.
                if (alt || hold || user != Player.m_localPlayer || !PortalTame.KeyHeld) return true;
                TeleportWorld portal = PortalTame.PortalNear(__instance.m_character);
                if (!PortalCarry.Usable(portal)) return true;
                PortalTame.Use((Player)user, portal, __instance.m_character);
                __result = true;
                return false;
            }
        }

        [HarmonyPatch(typeof(Player), "PlacePiece")]
        public static class PlacePiecePatch
        {
            [HarmonyPostfix]
            public static void Postfix(Player __instance, Piece piece, Vector3 pos)
            {
                // Only portal pieces placed by the local player are marked; the placed portal is
                // found by searching loaded portals within 1 unit of the placement position.
                if (__instance != Player.m_localPlayer || piece == null || piece.GetComponent<TeleportWorld>() == null) return;
                TeleportWorld portal = PortalTravel.LoadedPortalNear(pos, 1f);
                PortalMarkers.Mark(portal);
            }
        }

        [HarmonyPatch(typeof(TeleportWorld), "Teleport")]
        public static class VanillaTeleportPatch
        {
            [HarmonyPrefix]
            public static void Prefix(Player player, out bool __state)
            {
                // __state records whether the player was already teleporting before the original
                // ran, and Harmony passes it on to the postfix.
                __state = player != null && player.IsTeleporting();
            }

            [HarmonyPostfix]
            public static void Postfix(TeleportWorld __instance, Player player, bool __state)
            {
                // Only a change from not teleporting to teleporting during this call counts as a
                // new trip; a repeat call mid-teleport or a teleport that did not start is
                // ignored.
                if (__state || player != Player.m_localPlayer || !player.IsTeleporting()) return;
                PortalTravel.VanillaTripStarted(__instance);
                // The trip is recorded first, then PortalSummons gets the departing player and
                // portal.
                PortalSummons.Depart(player, __instance);
            }
        }

        [HarmonyPatch(typeof(Tameable), "UpdateSummon")]
        public static class SummonCarriedPatch
        {
            /// <summary>
            /// Returning false skips vanilla UpdateSummon while PortalCarry reports this tame as
            /// carried.
            /// </summary>
            [HarmonyPrefix]
            public static bool Prefix(Tameable __instance) => !PortalCarry.IsCarried(__instance);
        }

        [HarmonyPatch(typeof(ZDOMan), "HandleDestroyedZDO")]
        public static class PortalDestroyedPatch
        {
            [HarmonyPrefix]
            public static void Prefix(ZDOMan __instance, ZDOID uid)
            {
                // As a prefix this looks the ZDO up by uid before the original handles its
                // destruction; only prefabs in the game's portal hash set count as portals.
                ZDO zdo = __instance.GetZDO(uid);
                if (zdo != null && Game.instance != null && Game.instance.PortalPrefabHash.Contains(zdo.GetPrefab()))
                    PortalMarkers.PortalDestroyed(zdo.GetPosition());
            }
        }

        [HarmonyPatch(typeof(Minimap), "Update")]
        public static class MinimapUpdatePatch
        {
            [HarmonyPostfix]
            public static void Postfix()
            {
                // Both housekeeping ticks ride on the minimap update, so they run once per minimap
                // frame.
                PortalMarkers.CleanupTick();
                PortalPicker.Tick();
            }
        }

        [HarmonyPatch(typeof(Player), "UpdateTeleport")]
        public static class UpdateTeleportPatch
        {
            [HarmonyPrefix]
            public static bool Prefix(Player __instance, float dt)
            {
                if (__instance != Player.m_localPlayer) return true;
                // The carried load steps every frame for the local player, whether or not
                // BeforeTeleportStep then lets vanilla UpdateTeleport run.
                PortalCarry.Step(__instance, dt);
                return PortalTravel.BeforeTeleportStep(__instance, dt);
            }
        }

        [HarmonyPatch(typeof(Minimap), "OnMapLeftClick")]
        public static class MapClickPatch
        {
            /// <summary>
            /// A click the picker consumes suppresses the vanilla left-click, so choosing a
            /// destination does not also reach vanilla map handling.
            /// </summary>
            [HarmonyPrefix]
            public static bool Prefix(Minimap __instance)
                => !PortalPicker.ClickOnMap(__instance.ScreenToWorldPoint(ZInput.pointerPosition));
        }

        [HarmonyPatch(typeof(Minimap), "ShowPinNameInput")]
        public static class PinNameInputPatch
        {
            /// <summary>
            /// The position arrives already in world space here, unlike the left click above, which
            /// converts the pointer position first.
            /// </summary>
            [HarmonyPrefix]
            public static bool Prefix(Vector3 pos) => !PortalPicker.ClickOnMap(pos);
        }

        // Leaving the large map closes the picker unless its standalone panel is open.
        [HarmonyPatch(typeof(Minimap), "SetMapMode")]
        public static class SetMapModePatch
        {
            [HarmonyPostfix]
            public static void Postfix(Minimap __instance)
            {
                // The standalone panel stays open when the map leaves large mode because it does
                // not depend on that mode.
                if (__instance.m_mode != Minimap.MapMode.Large && PortalPicker.IsOpen && !PortalPicker.AloneOpen)
                    PortalPicker.Close();
            }
        }

        // The standalone picker panel counts as an open map for everything keyed on it.
        [HarmonyPatch(typeof(Minimap), "IsOpen")]
        public static class MinimapIsOpenPatch
        {
            [HarmonyPostfix]
            public static void Postfix(ref bool __result)
            {
                // Only ever turns false into true; a vanilla true is never overridden.
                if (!__result && PortalPicker.AloneOpen) __result = true;
            }
        }

        [HarmonyPatch(typeof(Minimap), "UpdatePins")]
        public static class UpdatePinsPatch
        {
            /// <summary>
            /// Runs after each vanilla pin refresh, so fading applies to the pins just updated.
            /// </summary>
            [HarmonyPostfix]
            public static void Postfix() => PortalMarkers.FadeUnmarked();
        }

        // Protected portals take no damage.
        [HarmonyPatch(typeof(WearNTear), "ApplyDamage")]
        public static class ApplyDamagePatch
        {
            [HarmonyPrefix]
            public static bool Prefix(WearNTear __instance, ref bool __result)
            {
                // __result false tells callers no damage was applied, and returning false skips
                // the original.
                if (!Protected(__instance)) return true;
                __result = false;
                return false;
            }
        }

        [HarmonyPatch(typeof(WearNTear), "Damage")]
        public static class DamagePatch
        {
            [HarmonyPrefix]
            public static bool Prefix(WearNTear __instance, HitData hit)
            {
                if (!Protected(__instance)) return true;
                // Only hits from the local player show the Immune popup at the hit point; the
                // damage itself is dropped whoever the attacker is.
                if (hit != null && DamageText.instance != null && hit.GetAttacker() == Player.m_localPlayer)
                    DamageText.instance.ShowText(DamageText.TextType.Immune, hit.m_point, 0f, false);
                return false;
            }
        }

        // Keep WASD in the name field from also walking the character.
        [HarmonyPatch(typeof(Chat), "HasFocus")]
        public static class ChatHasFocusPatch
        {
            [HarmonyPostfix]
            public static void Postfix(ref bool __result)
            {
                // Reports chat focus while a picker text field is focused, without ever clearing a
                // real chat focus.
                if (!__result && PortalPicker.FieldFocused) __result = true;
            }
        }

    }
}
