/*
 * Describes the extra plants the cultivator gains as a fixed table of kinds. Each kind gives its
 * prefab, text keys, cost, growth style, biomes, heat and cold tolerance and spacing, and for
 * trees what they grow into and how long that takes. Find looks a kind up by prefab name by
 * scanning that table in order. ScytheHarvests widens the game's own harvest test with a short
 * list of extra prefabs. The table and the list are static readonly arrays, built when the class
 * is first used.
 */
using System;

namespace ValheimPureQoLModPack.Utils
{
    // The plants the farming settings add to the cultivator, with where each may grow
    // and how it grows.

    public static class FarmingKinds
    {
        public const int CropYield = 3;

        /// <summary>
        /// Bush is the first member, so any kind in All that leaves Growth unset counts as a Bush;
        /// that covers the five berry and fern entries.
        /// </summary>
        public enum Growth { Bush, Crop, Tree }

        /// <summary>
        /// One prefab a tree kind may turn into, with a lower and upper scale bound; for example,
        /// AshlandsTree6 has 1.5 and 2.5.
        /// </summary>
        public sealed class Grown
        {
            public readonly string Prefab;
            public readonly float MinScale;
            public readonly float MaxScale;

            public Grown(string prefab, float minScale, float maxScale)
            {
                this.Prefab = prefab; this.MinScale = minScale; this.MaxScale = maxScale;
            }
        }

        public sealed class Kind
        {
            /// <summary>
            /// The prefab this kind plants and the key Find matches on; no two entries in All share
            /// a Prefab, so Find's first match is the only one.
            /// </summary>
            public string Prefab;

            /// <summary>
            /// Localization keys beginning with $; the entries mix the mod's own qol_ keys with the
            /// game's item and prop keys.
            /// </summary>
            public string Name;
            public string Description;

            /// <summary>
            /// The item paid to plant this, Cost of it at a time; only the three tree kinds set it,
            /// so for bushes and crops it stays null.
            /// </summary>
            public string Item;
            public int Cost;

            public Growth Growth;

            // Where the cultivator may plant it.
            public Heightmap.Biome Biome;
            /// <summary>
            /// Biome is a flags value, so one kind may list several biomes joined with |. Heat
            /// tolerance is set only on the Ashlands kinds, and cold tolerance only on the Deep
            /// North one.
            /// </summary>
            public bool TolerateHeat;
            public bool TolerateCold;

            /// <summary>
            /// Spacing is set only on bushes (2) and crops (1), and GrowRadius only on trees (3);
            /// every kind leaves the other one at 0.
            /// </summary>
            public float Spacing;
            public float GrowRadius;

            /// <summary>
            /// Set only for trees: 7000 for the swamp and Mistlands kinds, 4000 for the Ashlands
            /// one, and 0 everywhere else.
            /// </summary>
            public float GrowSeconds;

            /// <summary>
            /// What a planted tree may become: one choice for SwampTree1, three for each of the
            /// other two trees, and null for bushes and crops.
            /// </summary>
            public Grown[] Grows;
        }

        /// <summary>
        /// Find searches this array in the order written: bushes, then crops, then trees.
        /// </summary>
        public static readonly Kind[] All =
        {
            new Kind { Prefab = "RaspberryBush", Name = "$qol_plant_raspberrybush", Description = "$qol_plant_bush_desc",
                       Cost = 5, Biome = Heightmap.Biome.Meadows, Spacing = 2f },
            new Kind { Prefab = "BlueberryBush", Name = "$qol_plant_blueberrybush", Description = "$qol_plant_bush_desc",
                       Cost = 5, Biome = Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest, Spacing = 2f },
            new Kind { Prefab = "CloudberryBush", Name = "$qol_plant_cloudberrybush", Description = "$qol_plant_bush_desc",
                       Cost = 5, Biome = Heightmap.Biome.Plains, Spacing = 2f },
            new Kind { Prefab = "LingonberryBush", Name = "$qol_plant_lingonberrybush", Description = "$qol_plant_bush_desc",
                       Cost = 5, Biome = Heightmap.Biome.DeepNorth, TolerateCold = true, Spacing = 2f },
            new Kind { Prefab = "Pickable_Fiddlehead", Name = "$item_fiddleheadfern", Description = "$qol_plant_bush_desc",
                       Cost = 5, Biome = Heightmap.Biome.AshLands, TolerateHeat = true, Spacing = 2f },

            new Kind { Prefab = "Pickable_Mushroom", Name = "$item_mushroomcommon", Description = "$qol_plant_crop_desc",
                       Cost = 1, Growth = Growth.Crop,
                       Biome = Heightmap.Biome.Meadows | Heightmap.Biome.Swamp | Heightmap.Biome.BlackForest, Spacing = 1f },
            new Kind { Prefab = "Pickable_Mushroom_yellow", Name = "$item_mushroomyellow", Description = "$qol_plant_crop_desc",
                       Cost = 1, Growth = Growth.Crop,
                       Biome = Heightmap.Biome.Meadows | Heightmap.Biome.Swamp | Heightmap.Biome.BlackForest, Spacing = 1f },
            new Kind { Prefab = "Pickable_SmokePuff", Name = "$item_smokepuff", Description = "$qol_plant_crop_desc",
                       Cost = 1, Growth = Growth.Crop, Biome = Heightmap.Biome.AshLands, TolerateHeat = true, Spacing = 1f },
            new Kind { Prefab = "Pickable_Dandelion", Name = "$item_dandelion", Description = "$qol_plant_crop_desc",
                       Cost = 1, Growth = Growth.Crop, Biome = Heightmap.Biome.Meadows, Spacing = 1f },
            new Kind { Prefab = "Pickable_Thistle", Name = "$item_thistle", Description = "$qol_plant_crop_desc",
                       Cost = 1, Growth = Growth.Crop, Biome = Heightmap.Biome.Swamp | Heightmap.Biome.BlackForest, Spacing = 1f },

            new Kind { Prefab = "SwampTree1", Name = "$prop_ancienttree", Description = "$qol_plant_tree_desc",
                       Item = "ElderBark", Cost = 2, Growth = Growth.Tree, Biome = Heightmap.Biome.Swamp,
                       GrowRadius = 3f, GrowSeconds = 7000f,
                       Grows = new[] { new Grown("SwampTree1", 0.7f, 1.3f) } },
            new Kind { Prefab = "YggaShoot1", Name = "$prop_yggashoot", Description = "$qol_plant_tree_desc",
                       Item = "YggdrasilWood", Cost = 3, Growth = Growth.Tree, Biome = Heightmap.Biome.Mistlands,
                       GrowRadius = 3f, GrowSeconds = 7000f,
                       Grows = new[] { new Grown("YggaShoot1", 0.9f, 1.2f), new Grown("YggaShoot2", 0.9f, 1.2f),
                                       new Grown("YggaShoot3", 0.9f, 1.2f) } },
            new Kind { Prefab = "AshlandsTree1", Name = "$prop_ashlandstree", Description = "$qol_plant_tree_desc",
                       Item = "Blackwood", Cost = 5, Growth = Growth.Tree, Biome = Heightmap.Biome.AshLands,
                       TolerateHeat = true,
                       GrowRadius = 3f, GrowSeconds = 4000f,
                       Grows = new[] { new Grown("AshlandsTree1", 0.7f, 1.4f), new Grown("AshlandsTree3", 1f, 2f),
                                       new Grown("AshlandsTree6", 1.5f, 2.5f) } },
        };

        // Prefabs the scythe harvests besides what the game already lets it.
        public static readonly string[] ScytheExtras = { "RaspberryBush", "BlueberryBush",
                                                         "CloudberryBush", "LingonberryBush",
                                                         "VineAsh", "VineGreen",
                                                         "Pickable_Mushroom", "Pickable_Mushroom_yellow",
                                                         "Pickable_Dandelion", "Pickable_Thistle" };

        // Whether the scythe harvests this prefab, judged by the game's own test and what
        // the mod adds to it.
        public static bool ScytheHarvests(string prefab, bool gameHarvestable)
        {
            // The game's own answer is tried first and skips the lookup when true. IndexOf returns
            // -1 for an absent name and matches exactly and case-sensitively, so "VineGreen"
            // counts but "vinegreen" does not.
            return gameHarvestable || System.Array.IndexOf(ScytheExtras, prefab) >= 0;
        }

        /// <summary>
        /// Returns the first kind whose Prefab equals the name, or null for any other name,
        /// including null; callers must check the result.
        /// </summary>
        public static Kind Find(string prefab)
        {
            foreach (var kind in All)
            {
                if (kind.Prefab == prefab) return kind;
            }
            return null;
        }
    }
}
