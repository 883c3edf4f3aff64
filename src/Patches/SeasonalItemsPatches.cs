/*
 * Makes every seasonal recipe and building piece available regardless of the current season. On
 * the owning player's season update, the vanilla current season is replaced by one group that
 * combines the pieces and recipes of every listed seasonal group; that combined group is built
 * once and reused. Toggling the mod or the setting refreshes the local player's season, recipes
 * and pieces, and so does the local player spawning while the feature is on.
 */
using HarmonyLib;
using UnityEngine;
using ValheimPureQoLModPack.Utils;

namespace ValheimPureQoLModPack.Patches
{
    public static class SeasonalItemsPatches
    {
        private static SeasonalItemGroup _allSeasons;
        private static bool _listening;

        private static bool Enabled => Plugin.ModEnabled.Value && Plugin.SeasonalItemsAllYear.Value;

        /// <summary>
        /// Order matters: the season is updated first, so the recipe and piece lists are rebuilt
        /// from it.
        /// </summary>
        private static void Refresh(Player player)
        {
            if (player == null) return;
            player.UpdateCurrentSeason();
            player.UpdateKnownRecipesList();
            player.UpdateAvailablePiecesList();
        }

        [HarmonyPatch(typeof(Player), "UpdateCurrentSeason")]
        [HarmonyWrapSafe]
        public static class CurrentSeasonPatch
        {
            [HarmonyPostfix]
            public static void Postfix(Player __instance)
            {
                // Subscribes to both setting changes once, on the first season update, so a toggle
                // at runtime takes effect without a respawn.
                if (!_listening)
                {
                    Plugin.SeasonalItemsAllYear.SettingChanged +=
                        Safely.Handler("Seasonal items", () => Refresh(Player.m_localPlayer));
                    Plugin.ModEnabled.SettingChanged +=
                        Safely.Handler("Seasonal items", () => Refresh(Player.m_localPlayer));
                    _listening = true;
                }
                if (!Enabled || __instance.m_nview == null || !__instance.m_nview.IsOwner()) return;
                if (__instance.m_seasonalItemGroups == null || __instance.m_seasonalItemGroups.Count == 0) return;
                // The combined group is built from the first player whose groups are seen and then
                // kept for the session; null groups are skipped.
                if (_allSeasons == null)
                {
                    _allSeasons = ScriptableObject.CreateInstance<SeasonalItemGroup>();
                    _allSeasons.name = "QoLAllSeasons";
                    foreach (SeasonalItemGroup season in __instance.m_seasonalItemGroups)
                    {
                        if (season == null) continue;
                        _allSeasons.Pieces.AddRange(season.Pieces);
                        _allSeasons.Recipes.AddRange(season.Recipes);
                    }
                }
                __instance.m_currentSeason = _allSeasons;
            }
        }

        [HarmonyPatch(typeof(Player), "OnSpawned")]
        [HarmonyWrapSafe]
        public static class SpawnedPatch
        {
            [HarmonyPostfix]
            public static void Postfix(Player __instance)
            {
                if (Enabled && __instance == Player.m_localPlayer)
                    Refresh(__instance);
            }
        }
    }
}
