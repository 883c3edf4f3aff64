/*
 * Hooks the taming helpers into the game: the hover texts of creatures being tamed, tamed ones and
 * the young, the love points around Procreate, growing up, how far a creature being tamed senses
 * players, passive tamed creatures, and the taming speed where the taming time runs down.
 */
using HarmonyLib;
using UnityEngine;
using ValheimPureQoLModPack.Utils;

namespace ValheimPureQoLModPack.Patches;

public static class TamingPatches
{
    private static bool On => Plugin.ModEnabled.Value;

    [HarmonyPatch(typeof(Tameable), nameof(Tameable.GetHoverText))]
    [HarmonyWrapSafe]
    public static class TameableHoverPatch
    {
        [HarmonyPostfix]
        public static void Postfix(Tameable __instance, ref string __result)
        {
            if (On) __result = Taming.AddHoverLines(__instance, __result);
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.GetHoverText))]
    [HarmonyWrapSafe]
    public static class YoungHoverPatch
    {
        [HarmonyPostfix]
        public static void Postfix(Character __instance, ref string __result)
        {
            if (On) __result = Taming.YoungHover(__instance, __result);
        }
    }

    [HarmonyPatch(typeof(Procreation), nameof(Procreation.Procreate))]
    [HarmonyWrapSafe]
    public static class ProcreatePatch
    {
        [HarmonyPrefix]
        public static void Prefix(Procreation __instance, out int __state) => __state = On ? Taming.LoveBefore(__instance) : -1;

        [HarmonyPostfix]
        public static void Postfix(Procreation __instance, int __state) => Taming.MultiplyLove(__instance, __state);
    }

    [HarmonyPatch(typeof(Growup), nameof(Growup.GrowUpdate))]
    [HarmonyWrapSafe]
    public static class GrowUpPatch
    {
        [HarmonyPrefix]
        public static bool Prefix(Growup __instance) => !On || !Taming.GrowUp(__instance);
    }

    /// The sight and hearing ranges are scaled for this one check and put back after it.
    [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.CanSenseTarget), typeof(Character))]
    [HarmonyWrapSafe]
    public static class DetectionPatch
    {
        [HarmonyPrefix]
        public static void Prefix(BaseAI __instance, Character target, out Vector2 __state)
        {
            __state = new Vector2(__instance.m_viewRange, __instance.m_hearRange);
            float scale = On ? Taming.DetectionScale(__instance, target) : 1f;
            __instance.m_viewRange *= scale;
            __instance.m_hearRange *= scale;
        }

        [HarmonyFinalizer]
        public static void Finalizer(BaseAI __instance, Vector2 __state)
        {
            __instance.m_viewRange = __state.x;
            __instance.m_hearRange = __state.y;
        }
    }

    /// A passive tamed creature drops whatever target it took and calms down.
    [HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.UpdateAI))]
    [HarmonyWrapSafe]
    public static class PassivePatch
    {
        [HarmonyPostfix]
        public static void Postfix(MonsterAI __instance)
        {
            if (!On || !Taming.IsPassive(__instance)) return;
            __instance.m_targetCreature = null;
            __instance.SetAlerted(false);
        }
    }

    [HarmonyPatch(typeof(Tameable), nameof(Tameable.DecreaseRemainingTime))]
    [HarmonyWrapSafe]
    public static class TamingSpeedPatch
    {
        [HarmonyPrefix]
        public static void Prefix(ref float time)
        {
            if (On) time *= Plugin.TamingSpeed.Value;
        }
    }
}
