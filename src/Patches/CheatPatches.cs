/*
 * Optional gameplay tweaks in three groups: the local player's stamina, eitr, skill gain and
 * weight limit are changed where the game applies them. Drop chances are boosted for the length of
 * CharacterDrop.GenerateDropList. Spawn interval, caps and group sizes are scaled on world
 * spawners, spawn areas and creature spawners. Each drop and spawn prefix saves the original
 * values in __state, and a finalizer writes them back, so the changes last only for that call and
 * are undone even when it throws.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ValheimPureQoLModPack.Patches
{
    /// Local-player tweaks: scaling the amount before it's applied is enough.
    [HarmonyPatch(typeof(Player))]
    [HarmonyWrapSafe]
    public static class CheatPatches
    {
        /// <summary>
        /// Spending 100 stamina or eitr costs 0.01.
        /// </summary>
        private const float CheapUseFactor = 0.0001f;

        [HarmonyPatch("UseStamina")]
        [HarmonyPrefix]
        public static void UseStaminaPrefix(Player __instance, ref float v)
        {
            if (__instance != Player.m_localPlayer || !Plugin.CheatLowStaminaUse.Value) return;
            v *= CheapUseFactor;
        }

        [HarmonyPatch("UseEitr")]
        [HarmonyPrefix]
        public static void UseEitrPrefix(Player __instance, ref float v)
        {
            if (__instance != Player.m_localPlayer || !Plugin.CheatLowEitrUse.Value) return;
            v *= CheapUseFactor;
        }

        [HarmonyPatch("RaiseSkill")]
        [HarmonyPrefix]
        public static void RaiseSkillPrefix(Player __instance, ref float value)
        {
            if (__instance != Player.m_localPlayer) return;
            float factor = Plugin.CheatSkillGainMultiplier.Value;
            // Factors at or below 1 leave skill gain unchanged; they never slow it.
            if (factor > 1f) value *= factor;
        }

        [HarmonyPatch("IsEncumbered")]
        [HarmonyPostfix]
        public static void IsEncumberedPostfix(Player __instance, ref bool __result)
        {
            if (__instance != Player.m_localPlayer || !Plugin.CheatNeverOverweight.Value) return;
            // Forcing false clears the encumbered state regardless of carried weight.
            __result = false;
        }
    }

    /// GenerateDropList rolls every drop's chance in one loop, so boosting the two chances for the
    /// duration of the call and restoring them after is enough.
    [HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.GenerateDropList))]
    [HarmonyWrapSafe]
    public static class CheatDropChancePatches
    {
        [HarmonyPrefix]
        public static void Prefix(CharacterDrop __instance, out float[] __state)
        {
            __state = null;
            float common = Plugin.CheatDropChanceMultiplier.Value;
            float trophy = Plugin.CheatTrophyChanceMultiplier.Value;
            // When neither multiplier exceeds 1, no state is saved and the finalizer does nothing.
            if (common <= 1f && trophy <= 1f) return;

            float[] saved = new float[__instance.m_drops.Count];
            // Saves every chance before any is changed, so indices in the saved array match
            // m_drops.
            for (int i = 0; i < saved.Length; i++) saved[i] = __instance.m_drops[i].m_chance;
            __state = saved;

            for (int i = 0; i < __instance.m_drops.Count; i++)
            {
                CharacterDrop.Drop drop = __instance.m_drops[i];
                if (drop.m_prefab == null) continue;
                // Trophy drops use the trophy multiplier; all other drops use the common one.
                float factor = IsTrophy(drop.m_prefab) ? trophy : common;
                if (factor <= 1f) continue;
                // Chances are capped at 1, so 0.3 times 5 becomes 1 rather than 1.5.
                drop.m_chance = Mathf.Min(1f, drop.m_chance * factor);
            }
        }

        [HarmonyFinalizer]
        public static void Finalizer(CharacterDrop __instance, float[] __state)
        {
            if (__state == null) return;
            // The loop stops at the shorter of the saved array and the drop list.
            for (int i = 0; i < __state.Length && i < __instance.m_drops.Count; i++)
                __instance.m_drops[i].m_chance = __state[i];
        }

        private static bool IsTrophy(GameObject prefab)
        {
            ItemDrop item = prefab.GetComponent<ItemDrop>();
            return item != null && item.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy;
        }
    }

    public static class CheatSpawnRatePatches
    {
        public struct SpawnerState
        {
            public float Interval;
            public int MaxSpawned;
            public int GroupSizeMin;
            public int GroupSizeMax;
        }

        /// <summary>
        /// Rate may go below 1 to slow spawning, while the population and group-size multipliers
        /// only raise values; each is clamped to its range.
        /// </summary>
        private static float Rate => Mathf.Clamp(Plugin.CheatSpawnRateMultiplier.Value, 0.1f, 10f);
        private static float Population => Mathf.Clamp(Plugin.CheatSpawnPopulationMultiplier.Value, 1f, 10f);
        private static float GroupSize => Mathf.Clamp(Plugin.CheatSpawnGroupSizeMultiplier.Value, 1f, 5f);
        private static bool RateActive => !Mathf.Approximately(Rate, 1f);
        private static bool PopulationActive => Population > 1f;
        private static bool GroupSizeActive => GroupSize > 1f;

        /// <summary>
        /// Scales and rounds a count, never below 1; for example, a cap of 4 at 1.5 gives 6.
        /// </summary>
        private static int ScaleCap(int cap, float multiplier)
        {
            return Mathf.Max(1, Mathf.RoundToInt(cap * multiplier));
        }

        /// Spawn cadence and population levers, never spawn radii. Values are restored
        /// after each call.
        [HarmonyPatch(typeof(SpawnSystem), nameof(SpawnSystem.UpdateSpawnList))]
        [HarmonyWrapSafe]
        public static class WorldSpawns
        {
            [HarmonyPrefix]
            public static void Prefix(List<SpawnSystem.SpawnData> spawners, bool eventSpawners, out SpawnerState[] __state)
            {
                __state = null;
                // Event spawners are left alone.
                if ((!RateActive && !PopulationActive && !GroupSizeActive) || eventSpawners) return;

                // The spawn cap uses the larger multiplier, so larger groups also get room under
                // the cap.
                float capScale = Mathf.Max(Population, GroupSize);
                var saved = new SpawnerState[spawners.Count];
                for (int i = 0; i < saved.Length; i++)
                {
                    SpawnSystem.SpawnData data = spawners[i];
                    saved[i] = new SpawnerState
                    {
                        Interval = data.m_spawnInterval,
                        MaxSpawned = data.m_maxSpawned,
                        GroupSizeMin = data.m_groupSizeMin,
                        GroupSizeMax = data.m_groupSizeMax,
                    };
                }
                __state = saved;

                for (int i = 0; i < spawners.Count; i++)
                {
                    SpawnSystem.SpawnData data = spawners[i];
                    if (RateActive)
                        data.m_spawnInterval /= Rate;

                    // A cap of 0 is skipped, since ScaleCap would turn it into 1.
                    if (capScale > 1f && data.m_maxSpawned > 0)
                        data.m_maxSpawned = ScaleCap(data.m_maxSpawned, capScale);

                    if (GroupSizeActive)
                    {
                        data.m_groupSizeMin = ScaleCap(data.m_groupSizeMin, GroupSize);
                        data.m_groupSizeMax = ScaleCap(data.m_groupSizeMax, GroupSize);
                    }
                }
            }

            [HarmonyFinalizer]
            public static void Finalizer(List<SpawnSystem.SpawnData> spawners, SpawnerState[] __state)
            {
                if (__state == null) return;
                for (int i = 0; i < __state.Length && i < spawners.Count; i++)
                {
                    spawners[i].m_spawnInterval = __state[i].Interval;
                    spawners[i].m_maxSpawned = __state[i].MaxSpawned;
                    spawners[i].m_groupSizeMin = __state[i].GroupSizeMin;
                    spawners[i].m_groupSizeMax = __state[i].GroupSizeMax;
                }
            }
        }

        [HarmonyPatch(typeof(SpawnArea), nameof(SpawnArea.UpdateSpawn))]
        [HarmonyWrapSafe]
        public static class Nests
        {
            [HarmonyPrefix]
            public static void Prefix(SpawnArea __instance, out Vector3 __state)
            {
                // The interval and the two caps travel together in one Vector3; the caps are cast
                // back to int in the finalizer.
                __state = new Vector3(__instance.m_spawnIntervalSec, __instance.m_maxNear, __instance.m_maxTotal);
                if (RateActive)
                    __instance.m_spawnIntervalSec /= Rate;

                if (PopulationActive)
                {
                    __instance.m_maxNear = ScaleCap(__instance.m_maxNear, Population);
                    __instance.m_maxTotal = ScaleCap(__instance.m_maxTotal, Population);
                }
            }

            [HarmonyFinalizer]
            public static void Finalizer(SpawnArea __instance, Vector3 __state)
            {
                __instance.m_spawnIntervalSec = __state.x;
                __instance.m_maxNear = (int)__state.y;
                __instance.m_maxTotal = (int)__state.z;
            }
        }

        /// The respawn time is divided by the rate for the duration of the update and restored after.
        [HarmonyPatch(typeof(CreatureSpawner), nameof(CreatureSpawner.UpdateSpawner))]
        [HarmonyWrapSafe]
        public static class SpawnPoints
        {
            [HarmonyPrefix]
            public static void Prefix(CreatureSpawner __instance, out float __state)
            {
                __state = __instance.m_respawnTimeMinuts;
                // Only a positive respawn time is divided.
                if (RateActive && __instance.m_respawnTimeMinuts > 0f)
                    __instance.m_respawnTimeMinuts /= Rate;
            }

            [HarmonyFinalizer]
            public static void Finalizer(CreatureSpawner __instance, float __state)
            {
                __instance.m_respawnTimeMinuts = __state;
            }
        }
    }
}
