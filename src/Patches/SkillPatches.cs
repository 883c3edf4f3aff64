/*
 * Hooks the skill details and the skill tracker into the game: the skills dialog's rows are
 * decorated once the dialog has set them up, a row's tooltip is fitted when it appears and placed
 * each frame after the game has placed it, and the tracker is ticked with the HUD.
 */
using HarmonyLib;
using ValheimPureQoLModPack.Utils;

namespace ValheimPureQoLModPack.Patches;

public static class SkillPatches
{
    [HarmonyPatch(typeof(SkillsDialog), nameof(SkillsDialog.Setup))]
    [HarmonyWrapSafe]
    public static class DialogPatch
    {
        [HarmonyPostfix]
        public static void Postfix(SkillsDialog __instance, Player player) => SkillDetails.Decorate(__instance, player);
    }

    [HarmonyPatch(typeof(UITooltip), nameof(UITooltip.OnHoverStart))]
    [HarmonyWrapSafe]
    public static class TooltipShownPatch
    {
        [HarmonyPostfix]
        public static void Postfix(UITooltip __instance) => SkillDetails.FitTooltip(__instance);
    }

    [HarmonyPatch(typeof(UITooltip), nameof(UITooltip.LateUpdate))]
    [HarmonyWrapSafe]
    public static class TooltipPlacedPatch
    {
        [HarmonyPostfix]
        public static void Postfix(UITooltip __instance) => SkillDetails.PlaceTooltip(__instance);
    }

    [HarmonyPatch(typeof(Hud), nameof(Hud.Update))]
    [HarmonyWrapSafe]
    public static class HudPatch
    {
        [HarmonyPostfix]
        public static void Postfix(Hud __instance) => SkillTrackerHud.Tick(__instance);
    }
}
