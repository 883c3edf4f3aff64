/*
 * Postfix on Settings.InitializeTabs: once the game has set up the settings window's tabs, the
 * mod's own tab is added to them. Plugin applies it also when the mod is disabled.
 */
using HarmonyLib;
using ValheimPureQoLModPack.Utils;

namespace ValheimPureQoLModPack.Patches.SettingsPatches
{
    [HarmonyPatch(typeof(Settings), nameof(Settings.InitializeTabs))]
    [HarmonyWrapSafe]
    public static class InitializeTabsPatch
    {
        [HarmonyPostfix]
        public static void Postfix(Settings __instance)
        {
            ModSettingsTab.Install(__instance);
        }
    }
}
