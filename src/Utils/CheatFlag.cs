using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using ValheimPureQoLModPack.Patches;

namespace ValheimPureQoLModPack.Utils
{
    public static class CheatFlag
    {
        /// <summary>
        /// Null outside a running game or without a local player, so every member does nothing
        /// there.
        /// </summary>
        private static PlayerProfile Profile => Game.instance != null && Player.m_localPlayer != null
            ? Game.instance.GetPlayerProfile()
            : null;

        // Recorded-or-current check used to show/enable the button.
        public static bool CanClear()
        {
            PlayerProfile profile = Profile;
            if (profile == null) return false;
            // True if the profile flag is set or any stats bucket has a cheats count above 0.
            if (profile.m_usedCheats) return true;
            foreach (PlayerProfile.PlayerStats bucket in profile.m_playerStats)
            {
                if (bucket != null && bucket.m_stats.TryGetValue(PlayerStatType.Cheats, out float count) && count > 0f)
                    return true;
            }
            return false;
        }

        // Confirmation-first: opens the game's yes/no popup, then clears.
        public static void AskClear(Action done)
        {
            // Without a clearable record or popup UI nothing happens, and `done` is not called.
            if (!CanClear() || !UnifiedPopup.IsAvailable()) return;
            UnifiedPopup.Push(new YesNoPopup(
                ModLocalization.Get("qol_cheatflag_confirm_title"),
                ModLocalization.Get("qol_cheatflag_confirm_text"),
                () => { UnifiedPopup.Pop(); Clear(); done?.Invoke(); },
                () => { UnifiedPopup.Pop(); done?.Invoke(); }));
        }

        private static void Clear()
        {
            PlayerProfile profile = Profile;
            if (profile == null) return;
            // Clears the flag and every stored cheats counter, then saves the profile, so
            // `CanClear` returns false afterwards.
            profile.m_usedCheats = false;
            // Reset every recorded cheats counter; only keys already present are touched.
            foreach (PlayerProfile.PlayerStats bucket in profile.m_playerStats)
            {
                if (bucket != null && bucket.m_stats.ContainsKey(PlayerStatType.Cheats))
                    bucket[PlayerStatType.Cheats] = 0f;
            }
            Game.instance.SavePlayerProfile(false);
            Plugin.Log.LogInfo($"[Cheats] Cheat flag cleared for {profile.GetName()}.");
        }
    }
}
