using System;
using HarmonyLib;
using UnityEngine;
using ValheimPureQoLModPack.Utils;

namespace ValheimPureQoLModPack.Patches
{
    /// <summary>
    /// Boost and parking. The anchor is plain state carried on the boat's ZDO,
    /// so every client reads the same value.
    /// </summary>
    public static class BoatPatches
    {
        /// <summary>
        /// ZDO keys. Renaming them loses the anchor state on boats that already exist.
        /// </summary>
        private const string AnchoredKey = "QoL_Anchored";
        private const string HoldPosKey = "QoL_AnchorPos";

        private const float HoldPull = 1f;
        private const float HoldMaxSpeed = 2f;

        public static bool IsAnchored(Ship ship)
        {
            return ship != null && ship.m_nview != null && ship.m_nview.IsValid()
                       && ship.m_nview.GetZDO().GetBool(AnchoredKey);
        }

        /// <summary>
        /// Pushes the boat along its own heading on top of the vanilla drive, using
        /// the same sail force and the same rowing force for the slow and back speeds.
        ///
        /// The push goes through AddForce rather than the velocity vector, so waves,
        /// wind, collisions and drift are untouched, and the push builds up and
        /// decays at the boat's own rate instead of snapping to a new tier.
        /// </summary>
        private static void ExtraPush(Ship ship, Rigidbody body, float dt)
        {
            float mult = Plugin.BoatSpeedMultiplier.Value;
            // The 1.001 margin skips a multiplier of 1 or less, including small float error.
            if (mult <= 1.001f || !InWater(ship, body))
            {
                return;
            }

            // (mult^2 - 1) more of the same push on top of vanilla's is mult^2 in
            // total, which against a drag growing with the square of the speed is
            // a top speed of about mult times vanilla.
            float extraMass = mult * mult - 1f;

            Vector3 force = ship.m_sailForce;
            Vector3 fwd = ship.transform.forward;

            // The rowing force, as vanilla computes it for these two speeds.
            float stern = ship.m_backwardForce * (1f - Mathf.Abs(ship.m_rudderValue)) * dt;
            if (ship.m_speed == Ship.Speed.Slow)
            {
                force += fwd * stern;
            }
            else if (ship.m_speed == Ship.Speed.Back)
            {
                force -= fwd * stern;
            }

            // With no sail and no rowing there is nothing to scale, so an impulse of zero is
            // skipped.
            if (force.sqrMagnitude < 1e-8f)
            {
                return;
            }

            // The impulse is scaled by mass, so the change in velocity does not depend on how
            // heavy the boat is. With mult 1.5 the extra push is 1.25 times vanilla's.
            body.AddForce(force * (body.mass * extraMass), ForceMode.Impulse);
        }

        private static bool InWater(Ship ship, Rigidbody body)
        {
            WaterVolume volume = null;
            Vector3 center = body.worldCenterOfMass;
            float level = Floating.GetWaterLevel(center, ref volume);

            // The ship's own out-of-water test, taken at the centre of mass.
            return center.y - level - ship.m_waterLevelOffset <= ship.m_disableLevel;
        }

        /// <summary>
        /// Keeps the boat at its anchor point while it is anchored, or unmanned with
        /// the auto hold on. Runs in the ship's physics step on the owner and reads
        /// its state from the ZDO.
        /// </summary>
        private static void Hold(Ship ship, Rigidbody body)
        {
            ZDO zdo = ship.m_nview.GetZDO();

            bool hold = zdo.GetBool(AnchoredKey)
                            || Plugin.BoatAnchorWhenLeft.Value && ship.m_players.Count == 0;

            // Vector3.zero means no anchor point has been set. A real anchor at the exact world
            // origin would be reseeded.
            Vector3 anchor = zdo.GetVec3(HoldPosKey, Vector3.zero);
            if (!hold)
            {
                if (anchor != Vector3.zero)
                {
                    // Cleared here, so a stale point does not snap the boat back
                    // the next time a hold starts.
                    zdo.Set(HoldPosKey, Vector3.zero);
                }
                return;
            }

            // Seeded once, and kept on the ZDO so the hold stays at the same point.
            if (anchor == Vector3.zero)
            {
                anchor = body.position;
                zdo.Set(HoldPosKey, anchor);
            }

            Vector3 toAnchor = anchor - body.position;
            toAnchor.y = 0f;

            // Pull speed is 1 per metre of offset, capped at 2. For example, a drift of 5 m asks
            // for 2, and 1 m asks for 1.
            Vector3 goal = Vector3.ClampMagnitude(toAnchor * HoldPull, HoldMaxSpeed);

            // Pulled toward rather than assigned, so bumps and the wave lift fade.
            Vector3 v = body.linearVelocity;
            // Each step moves 20% of the way toward the goal. Vertical velocity is kept so the
            // boat still floats.
            Vector3 flat = Vector3.Lerp(new Vector3(v.x, 0f, v.z), goal, 0.2f);
            body.linearVelocity = new Vector3(flat.x, v.y, flat.z);

            Vector3 spin = body.angularVelocity;
            // Yaw spin loses 20% each step. Pitch and roll are left to the waves.
            body.angularVelocity = new Vector3(spin.x, spin.y * 0.8f, spin.z);
        }

        [HarmonyPatch(typeof(Ship), "CustomFixedUpdate")]
        public static class PhysicsPatch
        {
            [HarmonyPostfix]
            public static void Postfix(Ship __instance, float fixedDeltaTime)
            {
                // Only the owner changes the body. Other clients would fight the synced physics.
                if (!Plugin.ModEnabled.Value || __instance.m_nview == null || !__instance.m_nview.IsValid() || !__instance.m_nview.IsOwner())
                {
                    return;
                }
                
                Rigidbody body = __instance.m_body;
                if (body == null)
                {
                    return;
                }

                ExtraPush(__instance, body, fixedDeltaTime);
                // Runs after the push, so the hold has the final say over horizontal velocity.
                Hold(__instance, body);
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.Update))]
        public static class AnchorKeyPatch
        {
            [HarmonyPostfix]
            public static void Postfix(Player __instance)
            {
                KeyCode key = Plugin.BoatAnchorKey.Value;
                if (!Plugin.ModEnabled.Value || key == KeyCode.None || __instance != Player.m_localPlayer || !Input.GetKeyDown(key))
                {
                    return;
                }
                
                if (Typing())
                {
                    return;
                }

                Ship ship = __instance.GetControlledShip();
                if (ship == null || ship.m_nview == null || !ship.m_nview.IsValid())
                {
                    return;
                }

                ZDO zdo = ship.m_nview.GetZDO();
                if (!ship.m_nview.IsOwner())
                {
                    // Takes ownership before writing, so the toggle is applied by this client.
                    ship.m_nview.ClaimOwnership();
                }

                bool down = !zdo.GetBool(AnchoredKey);
                zdo.Set(AnchoredKey, down);
                // Both anchor down and anchor up clear the point, so the next hold seeds from the
                // boat's position at that moment.
                zdo.Set(HoldPosKey, Vector3.zero);
                __instance.Message(MessageHud.MessageType.Center, ModLocalization.Get(down ? "qol_boat_anchor_down" : "qol_boat_anchor_up"));
            }

            private static bool Typing()
            {
                if (Chat.instance != null && Chat.instance.HasFocus())
                {
                    return true;
                }

                if (Console.IsVisible() || TextInput.IsVisible() || Menu.IsVisible() || InventoryGui.IsVisible() || Minimap.IsOpen())
                {
                    return true;
                }

                GameObject selected = UnityEngine.EventSystems.EventSystem.current != null
                                          ? UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject
                                          : null;

                // A focused text field takes the key press.
                return selected != null && selected.GetComponent<TMPro.TMP_InputField>() != null;
            }
        }

        [HarmonyPatch(typeof(ShipControlls), nameof(ShipControlls.GetHoverText))]
        public static class HelmHoverPatch
        {
            [HarmonyPostfix]
            public static void Postfix(ShipControlls __instance, ref string __result)
            {
                if (!Plugin.ModEnabled.Value || __instance.m_ship == null)
                {
                    return;
                }

                if (IsAnchored(__instance.m_ship))
                {
                    // Reads the ZDO, so every client's hover text shows the anchor.
                    __result += "\n" + ModLocalization.Get("qol_boat_anchored");
                }

                KeyCode key = Plugin.BoatAnchorKey.Value;
                if (key != KeyCode.None)
                {
                    // Provided by Utils/ModSettingsTab
                    __result += "\n[<color=yellow><b>" + ModSettingsTab.KeyName(key) + "</b></color>] " + ModLocalization.Get("qol_boat_anchor_hint");
                }
            }
        }
    }
}
