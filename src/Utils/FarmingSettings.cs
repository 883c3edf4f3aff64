/*
 * Declares the farming options under the config section "10. Farming" and adds two derived values
 * that other code reads. Bind must run with the plugin's ConfigFile before Speed or CountdownOn is
 * read, since until then every entry property is null. Both derived values also check
 * Plugin.ModEnabled, so turning the whole mod off gives normal growth speed and no countdown,
 * whatever the farming entries hold.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace ValheimPureQoLModPack.Utils
{
    // The settings behind the farming features.

    public static class FarmingSettings
    {
        public const string Section = "10. Farming";

        /// <summary>
        /// Each entry is set only by Bind, through the private setters.
        /// </summary>
        public static ConfigEntry<bool> ExpandedFarming { get; private set; }
        public static ConfigEntry<bool> BatchPlanting { get; private set; }
        public static ConfigEntry<KeyCode> BatchPlantingKey { get; private set; }
        public static ConfigEntry<int> BatchColumns { get; private set; }
        public static ConfigEntry<int> BatchRows { get; private set; }
        public static ConfigEntry<bool> AnyBiome { get; private set; }
        public static ConfigEntry<int> GrowthSpeed { get; private set; }
        public static ConfigEntry<bool> GrowingCountdown { get; private set; }
        public static ConfigEntry<bool> ScytheHarvestsAll { get; private set; }

        /// <summary>
        /// The growth multiplier to use. It is 1 while the mod is disabled; otherwise it is
        /// GrowthSpeed, but never below 1. A value of 0 or less in the file still gives 1, and a
        /// value of 4 gives 4.
        /// </summary>
        public static int Speed
        {
            get
            {
                if (!Plugin.ModEnabled.Value) return 1;
                return Mathf.Max(1, GrowthSpeed.Value);
            }
        }

        /// <summary>
        /// True only when both the whole mod and the countdown option are on.
        /// </summary>
        public static bool CountdownOn
        {
            get { return Plugin.ModEnabled.Value && GrowingCountdown.Value; }
        }

        /// <summary>
        /// Each call registers its key under Section with the default and description shown.
        /// BatchColumns, BatchRows and GrowthSpeed also carry an accepted range of 1 to 10, and
        /// BatchPlantingKey defaults to left Alt.
        /// </summary>
        public static void Bind(ConfigFile config)
        {
            ExpandedFarming = config.Bind(Section, "ExpandedFarming", false,
                "The cultivator can also plant wild berry bushes, mushrooms, flowers and trees. Each grows only in its own biome. " +
                "In multiplayer, they grow only while the nearest player has the mod.");
            BatchPlanting = config.Bind(Section, "BatchPlanting", false,
                "Hold the batch planting key while planting to plant a whole grid in one click. The mouse wheel resizes it. Each plant costs the same as one by hand.");
            BatchPlantingKey = config.Bind(Section, "BatchPlantingKey", KeyCode.LeftAlt,
                "Hold it while planting to plant a grid.");
            BatchColumns = config.Bind(Section, "BatchColumns", 3,
                new ConfigDescription("Plants per row, east to west.", new AcceptableValueRange<int>(1, 10)));
            BatchRows = config.Bind(Section, "BatchRows", 3,
                new ConfigDescription("Rows of plants, north to south.", new AcceptableValueRange<int>(1, 10)));
            AnyBiome = config.Bind(Section, "AnyBiome", false,
                "Everything the cultivator plants grows in any biome. Cold and heat still apply. In multiplayer, only while the nearest player has the mod with this on.");
            GrowthSpeed = config.Bind(Section, "GrowthSpeed", 1,
                new ConfigDescription("Multiplies how fast what you plant grows and regrows. Wild plants keep the game's pace. " +
                                      "In multiplayer, only while the nearest player has the mod.",
                    new AcceptableValueRange<int>(1, 10)));
            GrowingCountdown = config.Bind(Section, "GrowingCountdown", true,
                "What you plant shows how long it has left to grow.");
            ScytheHarvestsAll = config.Bind(Section, "ScytheHarvestsAll", false,
                "The scythe also harvests mushrooms, flowers, berry bushes and vineberries, not just crops.");
        }
    }
}
