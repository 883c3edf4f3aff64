/*
 * Speeds up boats and holds them in place, doing both on the ship owner's physics step. A postfix
 * on Ship.CustomFixedUpdate adds extra sail impulse when the speed multiplier is above 1 and the
 * hull is in water, then runs the anchor hold. A Player.Update postfix toggles the anchor flag on
 * the controlled ship's ZDO when the anchor key is pressed. A hover-text postfix shows that flag
 * and the key on the helm. The key press and the physics step share nothing but the two values
 * stored on the ship's ZDO.
 */
using System;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using ValheimPureQoLModPack.Utils;

namespace ValheimPureQoLModPack.Patches
{
    /// Boat QoL: a speed multiplier and a helm anchor, both applied on the owner's
    /// Ship.CustomFixedUpdate through rigidbody forces.
    public static class BoatPatches
    {
        /// <summary>
        /// Both values live on the ship's ZDO rather than in a field, so the key handler and the
        /// owner's physics step read and write the same state.
        /// </summary>
        private const string AnchoredKey = "QoL_Anchored";
        private const string HoldPosKey = "QoL_AnchorPos";

        // Pull back towards where the anchor dropped, capped.
        private const float HoldPull = 1f;
        /// <summary>
        /// Wanted drift speed is the horizontal offset times HoldPull, capped at HoldMaxSpeed; for
        /// example, 5 m from the drop point gives 5 m/s, which is clamped to 2 m/s.
        /// </summary>
        private const float HoldMaxSpeed = 2f;

        /// <summary>
        /// Returns false for a null ship, a missing view or an invalid view, so callers need no
        /// checks of their own.
        /// </summary>
        public static bool IsAnchored(Ship ship)
        {
            return ship != null && ship.m_nview != null && ship.m_nview.IsValid()
                   && ship.m_nview.GetZDO().GetBool(AnchoredKey, false);
        }

        /// Ship has no "go faster in water" member to write to, and CustomFixedUpdate already
        /// applied its whole calculation by the time a postfix runs, so we add more of the
        /// same force instead, scaled to the boat's mass.
        private static void ExtraPush(Ship ship, Rigidbody body, float dt)
        {
            float multiplier = Plugin.BoatSpeedMultiplier.Value;
            // Multipliers at or below about 1 add nothing, and no force is added once the hull has
            // left the water.
            if (multiplier <= 1.001f || !InWater(ship, body)) return;

            // The extra force is the square of the multiplier minus one, so 1.5 adds 1.25 times
            // the sail force and 2 adds 3 times.
            float extra = multiplier * multiplier - 1f;

            Vector3 force = ship.m_sailForce;
            Vector3 forward = ship.transform.forward;
            // The backward term shrinks as the rudder turns: at a rudder value of 0.5, half of
            // m_backwardForce is used. It is added only at Slow speed and subtracted only at Back
            // speed.
            float backward = ship.m_backwardForce * (1f - Mathf.Abs(ship.m_rudderValue)) * dt;
            if (ship.m_speed == Ship.Speed.Slow) force += forward * backward;
            else if (ship.m_speed == Ship.Speed.Back) force -= forward * backward;

            // Skips the push when the combined force is effectively zero, for example when there
            // is no sail force and the speed is neither Slow nor Back.
            if (force.sqrMagnitude < 1e-8f) return;
            // An impulse changes velocity by impulse divided by mass, so scaling by mass makes the
            // velocity gain equal force times extra on any hull.
            body.AddForce(force * (body.mass * extra), ForceMode.Impulse);
        }

        /// Only while the hull's centre of mass sits no higher above the water than the
        /// ship's disable level.
        private static bool InWater(Ship ship, Rigidbody body)
        {
            WaterVolume volume = null;
            Vector3 com = body.worldCenterOfMass;
            float level = Floating.GetWaterLevel(com, ref volume);
            // The centre of mass's height above the water, less the ship's water offset, must not
            // exceed m_disableLevel; with a height of 0.3 and a disable level of 0.5, the hull
            // counts as in water.
            return com.y - level - ship.m_waterLevelOffset <= ship.m_disableLevel;
        }

        private static void Hold(Ship ship, Rigidbody body)
        {
            ZDO zdo = ship.m_nview.GetZDO();
            bool anchored = zdo.GetBool(AnchoredKey, false);
            // The hold also applies to an unanchored ship when BoatAnchorWhenLeft is on and nobody
            // is aboard.
            bool lonely = Plugin.BoatAnchorWhenLeft.Value && ship.m_players.Count == 0;

            // Vector3.zero marks that no hold position has been captured yet.
            Vector3 pos = zdo.GetVec3(HoldPosKey, Vector3.zero);
            if (!anchored && !lonely)
            {
                // When neither condition holds, the stored position is cleared so that the next
                // hold captures a fresh spot instead of pulling back to an old one.
                if (pos != Vector3.zero) zdo.Set(HoldPosKey, Vector3.zero);
                return;
            }

            // On the first held step, the current position becomes the anchor point.
            if (pos == Vector3.zero)
            {
                pos = body.position;
                zdo.Set(HoldPosKey, pos);
            }

            Vector3 toward = pos - body.position;
            // Only the horizontal offset is used, so vertical motion is left to the water physics.
            toward.y = 0f;
            Vector3 wanted = Vector3.ClampMagnitude(toward * HoldPull, HoldMaxSpeed);

            // Blend rather than replace so a boat already drifting doesn't snap to dead stop.
            const float blend = 0.2f;
            Vector3 velocity = body.linearVelocity;
            // Starting from rest with a wanted speed of 2 m/s, one step moves the horizontal
            // velocity to 0.4 m/s. Vertical velocity is kept as it was.
            Vector3 flat = Vector3.Lerp(new Vector3(velocity.x, 0f, velocity.z), wanted, blend);
            body.linearVelocity = new Vector3(flat.x, velocity.y, flat.z);
            // Yaw spin loses 20% per physics step, while pitch and roll are untouched.
            body.angularVelocity = new Vector3(body.angularVelocity.x,
                                               body.angularVelocity.y * (1f - blend),
                                               body.angularVelocity.z);
        }

        [HarmonyPatch(typeof(Ship), nameof(Ship.CustomFixedUpdate))]
        [HarmonyWrapSafe]
        public static class PhysicsPatch
        {
            [HarmonyPostfix]
            public static void Postfix(Ship __instance, float fixedDeltaTime)
            {
                if (!Plugin.ModEnabled.Value) return;
                // Only the owner applies these forces and writes the hold position.
                if (__instance.m_nview == null || !__instance.m_nview.IsValid() ||
                    !__instance.m_nview.IsOwner()) return;
                Rigidbody body = __instance.m_body;
                if (body == null) return;

                // The try keeps a failure in the speed push from skipping the anchor hold below.
                try { ExtraPush(__instance, body, fixedDeltaTime); }
                catch (Exception ex) { Safely.Log("Boat speed", ex); }

                Hold(__instance, body);
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.Update))]
        [HarmonyWrapSafe]
        public static class AnchorKeyPatch
        {
            [HarmonyPostfix]
            public static void Postfix(Player __instance)
            {
                KeyCode key = Plugin.BoatAnchorKey.Value;
                if (!Plugin.ModEnabled.Value || key == KeyCode.None || __instance != Player.m_localPlayer ||
                    !Input.GetKeyDown(key) || Typing()) return;

                // Only the ship the local player is steering can be toggled.
                Ship ship = __instance.GetControlledShip();
                if (ship == null || ship.m_nview == null || !ship.m_nview.IsValid()) return;

                ZDO zdo = ship.m_nview.GetZDO();
                // Anchor and hold position are written to the same zdo in one go below.
                if (!ship.m_nview.IsOwner()) ship.m_nview.ClaimOwnership();

                // Each press flips the stored flag, so the same key both drops and raises the
                // anchor.
                bool anchored = !zdo.GetBool(AnchoredKey, false);
                zdo.Set(AnchoredKey, anchored);
                // Clearing the hold position in both directions makes the owner capture the ship's
                // position on its next physics step after the anchor drops.
                zdo.Set(HoldPosKey, Vector3.zero);
                __instance.Message(MessageHud.MessageType.Center,
                    ModLocalization.Get(anchored ? "qol_boat_anchor_down" : "qol_boat_anchor_up"));
            }

            /// <summary>
            /// Returns true when chat, the console, a text prompt, the menu, the inventory, the map
            /// or a focused TextMeshPro input field has the keyboard, so typing the key there does
            /// not toggle the anchor.
            /// </summary>
            private static bool Typing()
            {
                if (Chat.instance != null && Chat.instance.HasFocus()) return true;
                if (Console.IsVisible() || TextInput.IsVisible() || Menu.IsVisible() ||
                    InventoryGui.IsVisible() || Minimap.IsOpen()) return true;
                GameObject selected = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
                return selected != null && selected.GetComponent<TMP_InputField>() != null;
            }
        }

        /// Adds the anchored state and the anchor key hint to the helm's hover text.
        [HarmonyPatch(typeof(ShipControlls), nameof(ShipControlls.GetHoverText))]
        [HarmonyWrapSafe]
        public static class HelmHoverPatch
        {
            [HarmonyPostfix]
            public static void Postfix(ShipControlls __instance, ref string __result)
            {
                KeyCode key = Plugin.BoatAnchorKey.Value;
                if (!Plugin.ModEnabled.Value || __instance.m_ship == null) return;

                if (IsAnchored(__instance.m_ship))
                    __result += "\n" + ModLocalization.Get("qol_boat_anchored");
                // The key hint appears whenever a key is bound, whether or not the ship is
                // anchored.
                if (key != KeyCode.None)
                    __result += "\n[<color=yellow><b>" + ModSettingsTab.KeyName(key) + "</b></color>] " +
                                ModLocalization.Get("qol_boat_anchor_hint");
            }
        }
    }
}
