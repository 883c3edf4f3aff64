/*
 * Feeds a per-character statistics store from game events and hosts a stats panel inside the
 * inventory screen. Kills, skill-ups and living time of the local player are counted into
 * StatCounters, and deaths and skill loss go to PlayerStats. Counters are written out only after a
 * profile save reports success. The panel is built when the inventory GUI wakes and is shown or
 * hidden on each inventory open according to the settings. While open it is ticked from the
 * inventory update, and it closes when the inventory hides or a vanilla page is opened.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using ValheimPureQoLModPack.Utils;
using UnityEngine;

namespace ValheimPureQoLModPack.Patches
{
    public static class PlayerStatsPatches
    {
        /// <summary>
        /// Both the global switch and the stats switch must be on; panel creation in AwakePatch
        /// checks only the global one, so the panel exists even while stats are off.
        /// </summary>
        private static bool Active => Plugin.ModEnabled.Value && Plugin.PlayerStatsEnabled.Value;

        /// <summary>
        /// Only the living local player passes, so remote players and a dead character add nothing
        /// to the counters.
        /// </summary>
        private static bool IsLocalAlive(Player player)
            => player != null && player == Player.m_localPlayer && !player.IsDead();

        [HarmonyPatch(typeof(Game), "RPC_RegisterKill")]
        public static class RegisterKillPatch
        {
            [HarmonyPostfix]
            public static void Postfix(string enemyName)
            {
                // RPC_RegisterKill carries no player, so the kill is credited to the local player
                // under the enemy name; an empty name is skipped rather than counted under a blank
                // key.
                if (!Active || !IsLocalAlive(Player.m_localPlayer) || string.IsNullOrEmpty(enemyName)) return;
                StatCounters.AddToGroup(Player.m_localPlayer, "kills_since_death", enemyName, 1f);
            }
        }

        [HarmonyPatch(typeof(Player), "OnSkillLevelup")]
        public static class SkillLevelupPatch
        {
            [HarmonyPostfix]
            public static void Postfix(Player __instance, Skills.SkillType skill)
            {
                if (!Active || !IsLocalAlive(__instance)) return;
                StatCounters.AddToGroup(__instance, "skillups_since_death", skill.ToString(), 1f);
            }
        }

        [HarmonyPatch(typeof(Player), "UpdateStats", new Type[] { typeof(float) })]
        public static class UpdateStatsPatch
        {
            [HarmonyPostfix]
            public static void Postfix(Player __instance, float dt)
            {
                // dt is the frame time handed to UpdateStats, so summing it gives seconds alive;
                // frames spent in the intro or mid-teleport are left out.
                if (!Active || !IsLocalAlive(__instance) || __instance.InIntro() || __instance.IsTeleporting()) return;
                StatCounters.Add(__instance, "seconds_alive_since_death", dt);
            }
        }

        [HarmonyPatch(typeof(Player), "OnDeath")]
        public static class OnDeathPatch
        {
            /// <summary>
            /// Runs before the original OnDeath, so the death is recorded against the player as it
            /// stood before vanilla death handling; it also requires ownership of the network view.
            /// </summary>
            [HarmonyPrefix]
            public static void Prefix(Player __instance)
            {
                if (!Active || __instance != Player.m_localPlayer || !__instance.m_nview.IsOwner()) return;
                PlayerStats.RecordDeath(__instance);
            }

            /// <summary>
            /// Runs after the original, so skill loss is read once vanilla death handling has
            /// finished.
            /// </summary>
            [HarmonyPostfix]
            public static void Postfix(Player __instance)
            {
                if (!Active || __instance != Player.m_localPlayer) return;
                PlayerStats.RecordSkillLoss(__instance);
            }
        }

        [HarmonyPatch(typeof(PlayerProfile), "Save")]
        public static class SavePatch
        {
            [HarmonyPostfix]
            public static void Postfix(PlayerProfile __instance, bool __result)
            {
                // __result is the value Save returned, so counters are only written alongside a
                // profile save that succeeded.
                if (!Active || !__result) return;
                StatCounters.Save(__instance);
            }
        }

        // The panel lives inside the vanilla inventory GUI and opens together with it.
        [HarmonyPatch(typeof(InventoryGui), "Awake")]
        public static class AwakePatch
        {
            [HarmonyPostfix]
            public static void Postfix(InventoryGui __instance)
            {
                if (!Plugin.ModEnabled.Value) return;
                PlayerStatsPanel.Create(__instance);
            }
        }

        [HarmonyPatch(typeof(InventoryGui), "Show")]
        public static class ShowPatch
        {
            [HarmonyPostfix]
            public static void Postfix()
            {
                // Called before the early return so the panel is hidden again when the feature was
                // switched off since the last open.
                PlayerStatsPanel.SetShown(Active);
                if (!Active) return;
                PlayerStatsPanel.ApplyOffset();
                PlayerStatsPanel.SetButtonIcon();
            }
        }

        [HarmonyPatch(typeof(InventoryGui), "Update")]
        public static class UpdatePatch
        {
            [HarmonyPrefix]
            public static bool Prefix()
            {
                if (!PlayerStatsPanel.IsOpen) return true;
                // Returning false skips the vanilla InventoryGui.Update for this frame, so the
                // Escape or B press that closes the panel is not also handled by it.
                if (ZInput.GetKeyDown(KeyCode.Escape, true) || ZInput.GetButtonDown("JoyButtonB"))
                {
                    PlayerStatsPanel.Close();
                    return false;
                }
                // Otherwise the panel ticks and the vanilla update runs as usual.
                PlayerStatsPanel.Tick();
                return true;
            }
        }

        [HarmonyPatch(typeof(InventoryGui), "Hide")]
        public static class HidePatch
        {
            [HarmonyPostfix]
            public static void Postfix() => PlayerStatsPanel.Close();
        }

        // Opening a vanilla page closes the stats panel.
        [HarmonyPatch]
        public static class VanillaPanelOpenPatch
        {
            /// <summary>
            /// Harmony applies the same postfix to each method yielded here, so any of the four
            /// page buttons closes the panel.
            /// </summary>
            public static IEnumerable<MethodBase> TargetMethods()
            {
                yield return AccessTools.Method(typeof(InventoryGui), "OnOpenSkills");
                yield return AccessTools.Method(typeof(InventoryGui), "OnOpenTexts");
                yield return AccessTools.Method(typeof(InventoryGui), "OnOpenTrophies");
                yield return AccessTools.Method(typeof(InventoryGui), "OnOpenAchievements");
            }

            [HarmonyPostfix]
            public static void Postfix() => PlayerStatsPanel.Close();
        }
    }
}
