/*
 * Keeps torches, campfires and ovens burning, caps coal furnaces and stops rain wear, each behind
 * its own setting and the master switch. FireplacePatch turns on the game's infinite-fuel flag for
 * one update and turns it off again in the finalizer. OvenPatch skips the fuel update of wood
 * ovens entirely. ApplyCoalCap runs when each furnace wakes and again from RefreshCoalCaps. It
 * always starts from the furnace's first-seen game cap, remembered in GameCoalCap, so repeated
 * refreshes do not compound. RainWearPatch zeroes the rain timer before each wear update.
 */
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using ValheimPureQoLModPack.Utils;

namespace ValheimPureQoLModPack.Patches
{
    /// <summary>
    /// Fireplace upkeep. Eternal fuel invents nothing: a lit torch or campfire gets its
    /// infinite-fuel flag for the game's own update step while it still has fuel. Wood-stack
    /// ovens simply never run their fuel update. Coal furnaces get a configurable fuel cap, and
    /// rain wear can be switched off.
    /// </summary>
    public static class UpkeepPatches
    {
        /// <summary>
        /// The game's original fuel cap for each furnace, stored boxed. Entries disappear along
        /// with their furnace.
        /// </summary>
        private static readonly ConditionalWeakTable<Smelter, object> GameCoalCap = new ConditionalWeakTable<Smelter, object>();

        private static bool On(ConfigEntry<bool> setting) => Plugin.ModEnabled.Value && setting.Value;

        /// <summary>
        /// The fuel is classified by its prefab object name. A missing fuel item yields null.
        /// </summary>
        private static string FuelName(ItemDrop fuel) => fuel == null ? null : fuel.gameObject.name;

        /// <summary>
        /// Any fire that is classified as neither a torch nor a campfire is never made eternal.
        /// </summary>
        private static bool Eternal(Fireplace fire) => Upkeep.KindOf(FuelName(fire.m_fuelItem), fire.m_infiniteFuel) switch
        {
            Upkeep.FireKind.Torch => On(Plugin.EternalTorches),
            Upkeep.FireKind.Campfire => On(Plugin.EternalCampfires),
            _ => false,
        };

        // The infinite-fuel flag is set only for the owner's update step and only while the fire
        // still has fuel, and taken off again afterwards.
        [HarmonyPatch(typeof(Fireplace), nameof(Fireplace.UpdateFireplace))]
        [HarmonyWrapSafe]
        public static class FireplacePatch
        {
            [HarmonyPrefix]
            public static void Prefix(Fireplace __instance, out bool __state)
            {
                __state = false;
                // Only the network owner runs the fuel step, so only the owner's copy gets the
                // flag.
                if (__instance.m_nview == null || !__instance.m_nview.IsValid() || !__instance.m_nview.IsOwner()) return;
                // A fire that has already run dry is left alone and stays out.
                if (!Eternal(__instance) || __instance.m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) <= 0f) return;

                __instance.m_infiniteFuel = true;
                __state = true;
            }

            [HarmonyFinalizer]
            public static void Finalizer(Fireplace __instance, bool __state)
            {
                // Finalizers run even when the update throws, so the flag cannot be left switched
                // on.
                if (__state) __instance.m_infiniteFuel = false;
            }
        }

        /// <summary>Skips the fuel update of wood-fuelled ovens while eternal ovens are switched on.</summary>
        [HarmonyPatch(typeof(CookingStation), nameof(CookingStation.UpdateFuel))]
        [HarmonyWrapSafe]
        public static class OvenPatch
        {
            [HarmonyPrefix]
            public static bool Prefix(CookingStation __instance)
            {
                // Returning false skips the game's UpdateFuel, only for wood ovens and only while
                // the setting is on.
                return !On(Plugin.EternalOven) || !Upkeep.IsWoodOven(__instance.m_useFuel, FuelName(__instance.m_fuelItem));
            }
        }

        /// <summary>Applies the configured coal cap to every coal furnace as it wakes.</summary>
        [HarmonyPatch(typeof(Smelter), nameof(Smelter.Awake))]
        [HarmonyWrapSafe]
        public static class SmelterAwakePatch
        {
            [HarmonyPostfix]
            public static void Postfix(Smelter __instance) => UpkeepPatches.ApplyCoalCap(__instance);
        }

        private static void ApplyCoalCap(Smelter smelter)
        {
            if (smelter == null || !Upkeep.IsCoalFurnace(FuelName(smelter.m_fuelItem))) return;

            // The factory runs only the first time a furnace is seen, so later calls read the
            // original cap, not a value already changed here.
            int gameMax = (int)GameCoalCap.GetValue(smelter, _ => smelter.m_maxFuel);
            // The mod switch is passed in as well, so turning the mod off leads back to a cap
            // computed from the remembered game value.
            smelter.m_maxFuel = Upkeep.CoalCap(gameMax, Plugin.SmelterCoalCapacity.Value, Plugin.ModEnabled.Value);
        }

        /// <summary>Re-applies the coal cap to every furnace already standing, starting from each
        /// furnace's remembered game value, so a changed setting takes effect at once.</summary>
        public static void RefreshCoalCaps()
        {
            foreach (Smelter smelter in Object.FindObjectsByType<Smelter>(FindObjectsSortMode.None))
                ApplyCoalCap(smelter);
        }

        /// <summary>Clears the rain wear timer of pieces that are not under water while rain damage
        /// is switched off.</summary>
        [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.UpdateWear))]
        [HarmonyWrapSafe]
        public static class RainWearPatch
        {
            [HarmonyPrefix]
            public static void Prefix(WearNTear __instance)
            {
                // A timer that is already zero, or the setting being off, needs no work.
                if (__instance.m_rainTimer == 0f || !On(Plugin.NoRainDamage)) return;
                // Pieces under water keep their timer, so wear from water still applies.
                if (!__instance.IsUnderWater()) __instance.m_rainTimer = 0f;
            }
        }
    }
}
