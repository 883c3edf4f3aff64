/*
 * Shortens portal trips. TripStarted marks that a trip began. BeforeStep checks the teleporting
 * player, asks PortalTiming.CanArrive with the elapsed time, terrain readiness and server status,
 * and jumps the timer once that allows arrival.
 */
namespace ValheimPureQoLModPack.Utils
{
    // Ends a portal trip early once the destination is ready.

    public static class FastPortals
    {
        // Set when a portal trip starts, cleared once the player is no longer teleporting.
        static bool _portalTrip;

        public static void TripStarted()
        {
            _portalTrip = true;
        }

        public static void BeforeStep(Player player)
        {
            // Whenever the player is not teleporting the flag is cleared, so each trip needs its
            // own TripStarted call, and teleports without one are left alone.
            if (!player.m_teleporting) { _portalTrip = false; return; }

            if (!_portalTrip || !player.m_distantTeleport ||
                !Plugin.ModEnabled.Value || !Plugin.PortalFaster.Value) return;

            // Only a game that is itself the server counts its own arrival as confirmed.
            bool confirmed = ZNet.instance != null && ZNet.instance.IsServer();
            bool terrainReady = ZNetScene.instance.IsAreaReady(player.m_teleportTargetPos);

            if (!PortalTiming.CanArrive(player.m_teleportTimer, terrainReady, confirmed)) return;

            Plugin.Log.LogInfo($"[Portals] Faster portals: the destination was ready after {player.m_teleportTimer:0.0} s.");

            // Overwrites the trip's timer with a fixed value, after the log line above records how
            // long the wait actually took.
            player.m_teleportTimer = 8.01f;
        }
    }
}
