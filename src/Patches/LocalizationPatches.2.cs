using HarmonyLib;
using ValheimPureQoLModPack.Utils;

namespace ValheimPureQoLModPack.Patches
{
    // Adds the mod's own strings to the language Valheim sets up.
    [HarmonyPatch(typeof(Localization), "SetupLanguage")]
    public static class LocalizationPatches
    {
        [HarmonyPostfix]
        public static void Postfix(Localization __instance, string language)
        {
            // Runs after the game has set up a language, so the mod's strings are registered for
            // that same language.
            ModLocalization.Register(__instance, language);
        }
    }
}
