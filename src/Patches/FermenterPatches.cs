/*
 * Shortens brewing in every fermenter and adds a preview line to its hover text. When a fermenter
 * wakes, and whenever Refresh runs, its duration is set to the game's value divided by Speed. That
 * game value is kept once per fermenter in a weak table, so repeated calls do not compound. The
 * hover postfix appends a line naming the yield and, while brewing, the time left.
 */
using System;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using ValheimPureQoLModPack.Utils;

namespace ValheimPureQoLModPack.Patches
{
    /// <summary>Fermenter tweaks: a faster brew (the game's duration divided by the Fermentation speed option) and a hover preview of what the barrel makes.</summary>
    public static class FermenterPatches
    {
        /// <summary>
        /// Clamped to 1..10, and 1 while the mod is off, so turning the mod off gives back the
        /// game's duration. For example, an option of 25 brews 10 times faster.
        /// </summary>
        public static int Speed => Plugin.ModEnabled.Value ? Mathf.Clamp(Plugin.FermentationSpeed.Value, 1, 10) : 1;

        /// <summary>
        /// Holds each fermenter's duration as first read, boxed. The weak keys let entries go away
        /// with their fermenter.
        /// </summary>
        private static readonly ConditionalWeakTable<Fermenter, object> GameDuration = new();

        [HarmonyPatch(typeof(Fermenter), "Awake")]
        [HarmonyWrapSafe]
        public static class FermenterAwakePatch
        {
            [HarmonyPostfix]
            public static void Postfix(Fermenter __instance) => Apply(__instance);
        }

        public static void Refresh()
        {
            foreach (Fermenter fermenter in UnityEngine.Object.FindObjectsByType<Fermenter>(FindObjectsSortMode.None))
                Apply(fermenter);
        }

        private static void Apply(Fermenter fermenter)
        {
            if (fermenter == null)
                return;

            // The first call for a fermenter stores its current duration and later calls reuse it.
            // For example, 2400 at speed 4 gives 600, and a later speed of 2 gives 1200, not 300.
            float duration = (float)GameDuration.GetValue(fermenter, static f => f.m_fermentationDuration);
            fermenter.m_fermentationDuration = duration / Speed;
        }

        [HarmonyPatch(typeof(Fermenter), "GetHoverText")]
        [HarmonyWrapSafe]
        public static class FermenterHoverPatch
        {
            [HarmonyPostfix]
            public static void Postfix(Fermenter __instance, ref string __result)
            {
                // With no base text there is nothing to extend.
                if (string.IsNullOrEmpty(__result))
                    return;

                string preview = PreviewLine(__instance);
                if (preview != null)
                    __result += "\n" + preview;
            }
        }

        private static string PreviewLine(Fermenter fermenter)
        {
            if (!Plugin.ModEnabled.Value || !Plugin.FermenterPreview.Value)
                return null;

            // No line is shown for an invalid network view or where the private area access check
            // fails.
            if (fermenter.m_nview == null || !fermenter.m_nview.IsValid() ||
                !PrivateArea.CheckAccess(fermenter.transform.position, 0f, false, false))
                return null;

            int input = fermenter.GetContent();
            if (input == 0)
                return null;

            Fermenter.ItemConversion conversion = fermenter.GetItemConversion(input);
            if (conversion == null || conversion.m_to == null)
                return null;

            string amount = conversion.m_producedItems.ToString();
            string output = Localization.instance.Localize(conversion.m_to.m_itemData.m_shared.m_name);

            // Still brewing (covered and sheltered) -> count down; otherwise it has no clock running
            if (fermenter.GetStatus() == Fermenter.Status.Fermenting && fermenter.m_hasRoof && !fermenter.m_exposed)
            {
                // m_fermentationDuration is already divided by Speed. For example, 600 minus 450
                // elapsed leaves 150 for FormatDuration, and a remainder of zero or less falls
                // through to the plain yield line.
                double remaining = fermenter.m_fermentationDuration - fermenter.GetFermentationTime();
                if (remaining > 0)
                    return ModLocalization.Get("qol_fermenter_ready_in", amount, output, PlayerStats.FormatDuration((float)remaining));
            }

            return ModLocalization.Get("qol_fermenter_makes", amount, output);
        }
    }
}
