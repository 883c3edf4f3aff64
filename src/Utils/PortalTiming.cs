/*
 * When a portal trip may end early: once the destination has loaded, before the game's own 8
 * seconds are up, and only where this game is the server (playing alone or hosting).
 */
namespace ValheimPureQoLModPack.Utils
{
    public static class PortalTiming
    {
        /// <summary>The game's own trip length; after it the game arrives by itself.</summary>
        private const float GameTrip = 8f;

        public static bool CanArrive(float elapsed, bool terrainReady, bool confirmed)
        {
            return confirmed && terrainReady && elapsed < GameTrip;
        }
    }
}
