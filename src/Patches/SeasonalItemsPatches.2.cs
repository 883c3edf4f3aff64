/*
 * Replaces the owned player's current seasonal item group with one group holding the pieces and
 * recipes of every season, so all of them stay unlocked year round. The union is built once from
 * the first owned player's season list and then cached. A postfix on UpdateCurrentSeason swaps it
 * in. Setting changes and spawning re-run the season, recipe and piece updates so the change takes
 * effect at once.
 */
using System.Collections.Generic;
using HarmonyLib;
using ValheimPureQoLModPack.Utils;

namespace ValheimPureQoLModPack.Patches
{
    /// Unlocks recipes and buildables the game keeps back for their off season.
    public static class SeasonalItemsPatches
    {
        private static SeasonalItemGroup _allSeasons;
        private static bool _listening;

        private static bool Enabled => Plugin.ModEnabled.Value && Plugin.SeasonalItemsAllYear.Value;

        /// Recomputes the player's unlock and build lists after the recipe source has changed.
        private static void Refresh(Player player)
        {
            if (player == null) return;
            // The season is updated first, then the recipe and piece lists are rebuilt; with the
            // feature off the postfix returns early and the vanilla season stays, which is how
            // switching off restores the normal lists.
            player.UpdateCurrentSeason();
            player.UpdateKnownRecipesList();
            player.UpdateAvailablePiecesList();
        }

        [HarmonyPatch(typeof(Player), "UpdateCurrentSeason")]
        public static class CurrentSeasonPatch
        {
            [HarmonyPostfix]
            public static void Postfix(Player __instance)
            {
                // The listeners are hooked on the first call and only once; they refresh the local
                // player whether the setting was turned on or off.
                if (!_listening)
                {
                    Plugin.SeasonalItemsAllYear.SettingChanged += (sender, args) => Refresh(Player.m_localPlayer);
                    Plugin.ModEnabled.SettingChanged += (sender, args) => Refresh(Player.m_localPlayer);
                    _listening = true;
                }

                if (!Enabled || __instance.m_nview == null || !__instance.m_nview.IsOwner()) return;
                if (__instance.m_seasonalItemGroups == null || __instance.m_seasonalItemGroups.Count == 0) return;

                // Built once and reused: two seasons with 3 and 2 pieces give a group of 5 pieces,
                // duplicates included, and null seasons are skipped.
                if (_allSeasons == null)
                {
                    _allSeasons = UnityEngine.ScriptableObject.CreateInstance<SeasonalItemGroup>();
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
        public static class SpawnedPatch
        {
            [HarmonyPostfix]
            public static void Postfix(Player __instance)
            {
                if (!Enabled || __instance != Player.m_localPlayer) return;
                Refresh(__instance);
            }
        }
    }
}
