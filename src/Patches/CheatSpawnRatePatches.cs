/*
 * Scales creature spawning by three clamped config multipliers, only for the length of one call to
 * the world spawn list, nest or spawn point update. Each prefix saves the fields it may touch into
 * Harmony's __state and edits them on the live spawner objects. The matching finalizer writes the
 * saved values back after the original returns or throws, so the changes never pile up across
 * calls. The properties read the config on every access, so a changed setting applies on the next
 * update.
 */
using HarmonyLib;
using UnityEngine;

namespace ValheimPureQoLModPack.Patches;

public static class CheatSpawnRatePatches
{
    /// <summary>
    /// Clamped to 0.1–10. Spawn intervals are divided by it, so 2 halves the wait between spawns
    /// and 0.5 doubles it.
    /// </summary>
    private static float Rate => Mathf.Clamp(Plugin.CheatSpawnRateMultiplier.Value, 0.1f, 10f);

    private static float Population => Mathf.Clamp(Plugin.CheatSpawnPopulationMultiplier.Value, 1f, 10f);

    private static float GroupSize => Mathf.Clamp(Plugin.CheatSpawnGroupSizeMultiplier.Value, 1f, 5f);

    /// <summary>
    /// Compared approximately because the clamped float may not equal 1 exactly. Population and
    /// group size can only be raised, so a plain greater-than is enough for those.
    /// </summary>
    private static bool RateActive => !Mathf.Approximately(Rate, 1f);

    private static bool PopulationActive => Population > 1f;

    private static bool GroupSizeActive => GroupSize > 1f;

    /// <summary>
    /// Rounds to the nearest int with a floor of 1. A cap of 3 at 1.6 gives 4.8, so 5. A cap of 0
    /// becomes 1, which is why the world-spawn prefix checks m_maxSpawned &gt; 0 before scaling it.
    /// </summary>
    private static int ScaleCap(int cap, float multiplier) => Mathf.Max(1, Mathf.RoundToInt(cap * multiplier));

    public struct SpawnerState
    {
        public float Interval;
        public int MaxSpawned;
        public int GroupSizeMin;
        public int GroupSizeMax;
    }

    [HarmonyPatch(typeof(SpawnSystem), "UpdateSpawnList")]
    public static class WorldSpawns
    {
        [HarmonyPrefix]
        public static void Prefix(System.Collections.Generic.List<SpawnSystem.SpawnData> spawners, bool eventSpawners, out SpawnerState[] __state)
        {
            __state = null;
            // Event spawner lists are left alone. A null __state tells the finalizer there is
            // nothing to restore.
            if ((!RateActive && !PopulationActive && !GroupSizeActive) || eventSpawners)
            {
                return;
            }

            // Population caps grow by at least the group-size factor, so larger groups still fit
            // under the cap. With population 1 and group size 3, a cap of 2 becomes 6.
            float populationMultiplier = Mathf.Max(Population, GroupSize);
            __state = new SpawnerState[spawners.Count];
            for (int i = 0; i < spawners.Count; i++)
            {
                SpawnSystem.SpawnData spawn = spawners[i];
                __state[i] = new SpawnerState { Interval = spawn.m_spawnInterval, MaxSpawned = spawn.m_maxSpawned, GroupSizeMin = spawn.m_groupSizeMin, GroupSizeMax = spawn.m_groupSizeMax };
                if (RateActive)
                {
                    spawn.m_spawnInterval /= Rate;
                }
                if (populationMultiplier > 1f && spawn.m_maxSpawned > 0)
                {
                    spawn.m_maxSpawned = ScaleCap(spawn.m_maxSpawned, populationMultiplier);
                }
                if (GroupSizeActive)
                {
                    spawn.m_groupSizeMin = ScaleCap(spawn.m_groupSizeMin, GroupSize);
                    spawn.m_groupSizeMax = ScaleCap(spawn.m_groupSizeMax, GroupSize);
                }
            }
        }

        [HarmonyFinalizer]
        public static void Finalizer(System.Collections.Generic.List<SpawnSystem.SpawnData> spawners, SpawnerState[] __state)
        {
            if (__state == null)
            {
                return;
            }

            // Bounded by both lengths in case the list's count changed during the original call.
            for (int i = 0; i < __state.Length && i < spawners.Count; i++)
            {
                spawners[i].m_spawnInterval = __state[i].Interval;
                spawners[i].m_maxSpawned = __state[i].MaxSpawned;
                spawners[i].m_groupSizeMin = __state[i].GroupSizeMin;
                spawners[i].m_groupSizeMax = __state[i].GroupSizeMax;
            }
        }
    }

    [HarmonyPatch(typeof(SpawnArea), "UpdateSpawn")]
    public static class Nests
    {
        [HarmonyPrefix]
        public static void Prefix(SpawnArea __instance, out Vector3 __state)
        {
            // Packs the interval and both int caps into one Vector3 (x, y, z). The finalizer casts
            // y and z back to int, which is exact for small counts.
            __state = new Vector3(__instance.m_spawnIntervalSec, __instance.m_maxNear, __instance.m_maxTotal);
            if (RateActive)
            {
                __instance.m_spawnIntervalSec /= Rate;
            }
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

    [HarmonyPatch(typeof(CreatureSpawner), "UpdateSpawner")]
    public static class SpawnPoints
    {
        [HarmonyPrefix]
        public static void Prefix(CreatureSpawner __instance, out float __state)
        {
            __state = __instance.m_respawnTimeMinuts;
            // Respawn times of zero or less are kept as they are.
            if (RateActive && __instance.m_respawnTimeMinuts > 0f)
            {
                __instance.m_respawnTimeMinuts /= Rate;
            }
        }

        [HarmonyFinalizer]
        public static void Finalizer(CreatureSpawner __instance, float __state) =>
            __instance.m_respawnTimeMinuts = __state;
    }
}
