using System;
using System.Collections.Generic;
using UnityEngine;

namespace ValheimPureQoLModPack.Utils
{
    /// <summary>
    /// Sends the player through a portal to a map marker and, while the game's teleport runs, moves
    /// the arrival onto a portal standing at that marker, or back home when none appears. One trip
    /// is tracked at a time.
    /// </summary>
    public static class PortalTravel
    {
        // Arrivals should not snatch a portal that merely happens to be near: if none
        // of the marker's own portal shows up within this many seconds, the player is
        // turned around and flung back out of the portal they came in through.
        private const float PortalGrace = 1.5f;

        private class Trip
        {
            public Vector3 Target;
            public Minimap.PinData Pin;
            public Vector3 HomePos;
            public Quaternion HomeRot;
            /// <summary>
            /// Negative until the target area is ready with no portal found; from then on it starts
            /// the grace clock.
            /// </summary>
            public float ReadyTime = -1f;
            public float StartTime;
        }

        // Portals that have loaded their nview. Their positions live in the zdo, which
        // only resolves for areas the game knows about; before that vanilla throws.
        private static readonly List<TeleportWorld> Loaded = new();

        private static Trip _trip;
        private static string _message;
        private static Vector3? _arrival;

        public static void Register(TeleportWorld portal)
        {
            // Portals destroyed since they registered compare equal to null in Unity and are
            // pruned here, so the list never grows past the live ones.
            Loaded.RemoveAll(p => p == null);
            if (!Loaded.Contains(portal))
            {
                Loaded.Add(portal);
            }
        }

        public static TeleportWorld LoadedPortalNear(Vector3 pos, float range)
        {
            TeleportWorld best = null;
            // Starting at range means a portal exactly at the edge still counts (<=), and anything
            // farther never does.
            var bestDist = range;
            foreach (var portal in Loaded)
            {
                // A portal whose zdo is not there yet has no position the game can resolve, so it
                // is skipped rather than measured.
                if (portal == null || portal.m_nview == null || portal.m_nview.GetZDO() == null)
                {
                    continue;
                }

                var dist = global::Utils.DistanceXZ(portal.transform.position, pos);
                if (dist <= bestDist)
                {
                    best = portal;
                    bestDist = dist;
                }
            }

            return best;
        }

        // Same gates TeleportWorld.Interact uses: boss fight, blocked keys, allow list.
        public static bool Allowed(Player player, TeleportWorld from)
        {
            if (ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoPortals))
            {
                player.Message(MessageHud.MessageType.Center, "$msg_blocked");
                return false;
            }

            if (ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoBossPortals))
            {
                // A running boss event blocks the same as a timed no-portal key with time left;
                // either one alone is enough.
                var boss = RandEventSystem.instance.GetBossEvent() != null;
                if (!boss && ZoneSystem.instance.GetGlobalKey(GlobalKeys.TempNoMapAndPortals, out var remaining) && remaining > 0f)
                {
                    boss = true;
                }

                if (boss)
                {
                    player.Message(MessageHud.MessageType.Center, "$msg_blockedbyboss");
                    return false;
                }
            }

            if (!player.IsTeleportable(from.m_allowAllItems))
            {
                player.Message(MessageHud.MessageType.Center, "$msg_noteleport");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns true for carried travel once the ownership request is placed, before the trip
        /// itself starts; the result then says nothing about whether the player left.
        /// </summary>
        public static bool Go(Player player, TeleportWorld from, Minimap.PinData pin, Vagon cart = null,
            Character creature = null, bool summons = true)
        {
            if (player == null || from == null || pin == null || !Allowed(player, from))
            {
                return false;
            }

            if (cart != null && !PortalCart.CanSend(player, cart, from))
            {
                return false;
            }

            if (creature != null && !PortalTame.CanSend(player, creature))
            {
                return false;
            }

            // The carried objects are only sent along once we own them; otherwise the
            // host's copy of the object is the one that stays put.
            if (cart != null)
            {
                PortalCarry.WhenOwned(cart.m_nview, "RPC_RequestOwn", PortalCart.Name(cart),
                    () => Start(player, from, pin, cart, null, summons));
            }
            else if (creature != null)
            {
                PortalCarry.WhenOwned(creature.m_nview, "QoL_PortalRequestOwn", PortalTame.Name(creature),
                    () => Start(player, from, pin, null, creature, summons));
            }
            else
            {
                // Only this branch reports the real outcome of Start.
                return Start(player, from, pin, null, null, summons);
            }

            return true;
        }

        private static bool Start(Player player, TeleportWorld from, Minimap.PinData pin, Vagon cart,
            Character creature, bool summons)
        {
            // Checked again because Start may run later from the ownership callback, when either
            // object may be gone.
            if (player == null || from == null)
            {
                return false;
            }

            // Value from pin: the player flies in on the spot (custom pins carry the
            // entrance height the player chose), placed ones land on the terrain.
            var safe = pin.m_pos;
            if (!PortalMarkers.IsModPin(pin) && WorldGenerator.instance != null)
            {
                safe.y = WorldGenerator.instance.GetHeight(safe.x, safe.z);
            }

            // One unit up keeps the player from starting inside the ground at the computed height.
            safe += Vector3.up;
            var rot = from.transform.rotation;

            var trip = new Trip
            {
                Target = pin.m_pos,
                Pin = pin,
                HomePos = from.transform.position + rot * Vector3.forward * from.m_exitDistance + Vector3.up,
                HomeRot = rot,
                StartTime = Time.time
            };

            // The trip is only recorded once the game accepts the teleport, so a refused one
            // leaves no trip that would later send the player home.
            if (!player.TeleportTo(safe, player.transform.rotation, true))
            {
                return false;
            }

            FastPortals.TripStarted();
            _trip = trip;
            _arrival = null;

            if (cart != null)
            {
                PortalCart.Depart(cart);
            }

            if (creature != null)
            {
                PortalTame.Depart(creature);
            }

            if (summons)
            {
                PortalSummons.Depart(player, from);
            }

            Game.instance.IncrementPlayerStat(PlayerStatType.Teleports);
            PortalMarkers.Mark(from);

            Plugin.Log.LogInfo(
                $"[Portals] Travelling from '{from.GetText()}' at {from.transform.position} to '{pin.m_name}' at {pin.m_pos}.");
            return true;
        }

        // The game keeps the player where they portalled out for the whole travel, so
        // the portal they came in through tracks them on the map and reads as "the one
        // to leave through" - which is not the point of walking an intra-world portal.
        public static void VanillaTripStarted(TeleportWorld from)
        {
            PortalMarkers.Mark(from);

            _arrival = ZDOMan.instance.GetZDO(from.m_nview.GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal))
                ?.GetPosition();
        }

        // The game teleports and wakes the player in the same frame, so by the time a
        // message queued from either hook is shown the arrival is already over and a
        // center message lands on the loading screen.
        public static bool BeforeTeleportStep(Player player, float dt)
        {
            // Shown only once the game's teleport is over, so the message is not lost to the
            // loading screen.
            if (!player.m_teleporting && _message != null)
            {
                player.Message(MessageHud.MessageType.Center, _message);
                _message = null;
            }

            if (!player.m_teleporting && _arrival.HasValue)
            {
                // Marks the portal paired with the one walked into; a range of 2 only picks up
                // that portal itself, not a neighbour.
                PortalMarkers.Mark(LoadedPortalNear(_arrival.Value, 2f));
                _arrival = null;
            }

            if (_trip == null)
            {
                return true;
            }

            if (!player.m_teleporting)
            {
                // Died, warped by a boss, or cancelled: nothing of ours to hold together.
                Plugin.Log.LogInfo(
                    $"[Portals] The trip to '{_trip.Pin?.m_name}' was ended by the game after {Time.time - _trip.StartTime:0.0} s, at {player.transform.position}.");
                _trip = null;
                return true;
            }

            // The grace clock is only worth running once the game agrees the target is
            // reachable; the point is how long we wait for the arrival after that. The timer is
            // read as it will be after this frame's step, in which the game would arrive.
            if (player.m_teleportTimer + dt <= 8f || !ZNetScene.instance.IsAreaReady(player.m_teleportTargetPos))
            {
                return true;
            }

            var portal = LoadedPortalNear(_trip.Target, PortalMarkers.PortalRange(_trip.Pin));
            if (portal == null)
            {
                if (_trip.ReadyTime < 0f)
                {
                    _trip.ReadyTime = Time.time;
                }

                // For example, ready at 10.0 s with no portal: the hold lasts until 11.5 s, then
                // the player goes home.
                if (Time.time - _trip.ReadyTime < PortalGrace)
                {
                    Hold(player, dt);
                    // Returning false skips the game's own step for this frame, so the player is
                    // kept in place instead of landing.
                    return false;
                }

                GoHome(player);
                return false;
            }

            var rot = portal.transform.rotation;
            // Lands in front of the found portal, not on the marker, so the player arrives the way
            // a portal exit would place them.
            player.m_teleportTargetPos = portal.transform.position + rot * Vector3.forward * portal.m_exitDistance +
                                         Vector3.up;
            player.m_teleportTargetRot = rot;

            var drift = global::Utils.DistanceXZ(portal.transform.position, _trip.Target);
            Plugin.Log.LogInfo(
                $"[Portals] Arrived at '{_trip.Pin?.m_name}' after {Time.time - _trip.StartTime:0.0} s; portal {drift:0} m from the marker.");
            _trip = null;
            PortalMarkers.Mark(portal);
            return true;
        }

        private static void Hold(Player player, float dt)
        {
            // The timer is pushed forward along with the hold, so the game's own step does not see
            // the wait as extra time.
            player.m_teleportTimer += dt;
            player.transform.position = player.m_teleportTargetPos;
            player.transform.rotation = player.m_teleportTargetRot;
            // Without clearing the velocity the player would fall or drift while held over an area
            // that is still loading.
            player.m_body.linearVelocity = Vector3.zero;
        }

        // Back out of the portal the trip started from.
        private static void GoHome(Player player)
        {
            var pin = _trip.Pin;
            var custom = PortalMarkers.IsModPin(pin);
            Plugin.Log.LogInfo(
                $"[Portals] No portal within {PortalMarkers.PortalRange(pin):0} m of '{pin?.m_name}' ({_trip.Target}) after {Time.time - _trip.StartTime:0.0} s; going back." +
                (custom ? " Its marker is removed." : ""));

            // A custom marker only exists for the travel; with nothing built under it the
            // pin would be left to point at the sea.
            if (custom)
            {
                PortalMarkers.Remove(pin);
            }

            player.m_teleportTargetPos = _trip.HomePos;
            player.m_teleportTargetRot = _trip.HomeRot;
            // Setting the timer back to 5 makes the game run the rest of the teleport toward the
            // home position, which is now the target.
            player.m_teleportTimer = 5f;
            _trip = null;

            _message = ModLocalization.Get(custom ? "qol_portal_gone" : "qol_portal_gone_pin");
        }
    }
}
