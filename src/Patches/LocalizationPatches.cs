/*
 * Postfix on Localization.SetupLanguage: once the game has set up a language, that Localization
 * instance and language name go to ModLocalization.Register.
 */
using HarmonyLib;
using ValheimPureQoLModPack.Utils;

namespace ValheimPureQoLModPack.Patches
{
    /// <summary>Extends the game's translation tables with the mod's strings.</summary>
    [HarmonyPatch(typeof(Localization), nameof(Localization.SetupLanguage))]
    [HarmonyWrapSafe]
    public static class LocalizationPatches
    {
        [HarmonyPostfix]
        public static void Postfix(Localization __instance, string language)
        {
            ModLocalization.Register(__instance, language);
        }
    }
}
