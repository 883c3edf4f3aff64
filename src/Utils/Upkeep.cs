/*
 * Classifies fires and furnaces by their fuel prefab name and works out the coal cap for the
 * upkeep settings.
 */
namespace ValheimPureQoLModPack.Utils
{
    // Sorting of fires and fuel for the upkeep settings.
    public static class Upkeep
    {
        public enum FireKind
        {
            None,
            Torch,
            Campfire
        }

        public const string Wood = "Wood";
        public const string Coal = "Coal";

        // Infinite or missing fuel needs no upkeep; wood means a campfire, anything else a
        // torch.
        public static FireKind KindOf(string fuelPrefab, bool infiniteFuel)
        {
            if (infiniteFuel || string.IsNullOrEmpty(fuelPrefab)) { return FireKind.None; }
            // Any other fuel, such as "Resin", counts as a torch.
            return fuelPrefab == Wood ? FireKind.Campfire : FireKind.Torch;
        }

        public static bool IsWoodOven(bool usesFuel, string fuelPrefab)
        {
            return usesFuel && fuelPrefab == Wood;
        }

        public static bool IsCoalFurnace(string fuelPrefab)
        {
            return fuelPrefab == Coal;
        }

        // When on, the cap is raised to the setting but never below the game's own.
        public static int CoalCap(int gameCap, int setting, bool on)
        {
            // With a game cap of 10 and a setting of 25 this gives 25; a setting of 5 gives 10.
            return on ? System.Math.Max(gameCap, setting) : gameCap;
        }
    }
}
