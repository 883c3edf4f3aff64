/*
 * Feeds per-life player statistics and the statistics panel in the inventory screen. Kills, skill
 * level-ups and time alive are added to counters for the local living player only. A death prefix
 * takes a snapshot before the game processes the death, and the postfix hands that snapshot over
 * for recording. Counters are written whenever the profile saves successfully. The panel is built
 * when the inventory GUI wakes and shown or hidden with the inventory, and it closes on Escape,
 * the gamepad B button, hiding the inventory or opening any of the vanilla side panels.
 */
using HarmonyLib;
using UnityEngine;
using ValheimPureQoLModPack.Utils;

namespace ValheimPureQoLModPack.Patches
{
    public static class PlayerStatsPatches
    {
        private static bool Active
        {
            get { return Plugin.ModEnabled.Value && Plugin.PlayerStatsEnabled.Value; }
        }

        /// <summary>
        /// True only for the local player while not dead, so kills or skill-ups from remote
        /// players, or those that happen after death, are not counted.
        /// </summary>
        private static bool IsLocalAlive(Player player)
        {
            return player != null && player == Player.m_localPlayer && !player.IsDead();
        }

        [HarmonyPatch(typeof(Game), nameof(Game.RPC_RegisterKill))]
        [HarmonyWrapSafe]
        public static class RegisterKillPatch
        {
            [HarmonyPostfix]
            public static void Postfix(string enemyName)
            {
                // Kills go into the kills_since_death group under the enemy name, one per call; an
                // empty or null name is dropped.
                if (!Active || !IsLocalAlive(Player.m_localPlayer) || string.IsNullOrEmpty(enemyName)) return;
                StatCounters.AddToGroup(Player.m_localPlayer, "kills_since_death", enemyName, 1f);
            }
        }

        [HarmonyPatch(typeof(Player), "OnSkillLevelup")]
        [HarmonyWrapSafe]
        public static class SkillLevelupPatch
        {
            [HarmonyPostfix]
            public static void Postfix(Player __instance, Skills.SkillType skill)
            {
                if (!Active || !IsLocalAlive(__instance)) return;
                StatCounters.AddToGroup(__instance, "skillups_since_death", skill.ToString(), 1f);
            }
        }

        [HarmonyPatch(typeof(Player), "UpdateStats", typeof(float))]
        [HarmonyWrapSafe]
        public static class UpdateStatsPatch
        {
            [HarmonyPostfix]
            public static void Postfix(Player __instance, float dt)
            {
                // Time alive sums each frame's dt and leaves out intro and teleport time; e.g. 60
                // frames at 0.0167 add about 1 second.
                if (!Active || !IsLocalAlive(__instance) || __instance.InIntro() || __instance.IsTeleporting()) return;
                StatCounters.Add(__instance, "seconds_alive_since_death", dt);
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.OnDeath))]
        [HarmonyWrapSafe]
        public static class OnDeathPatch
        {
            /// <summary>
            /// The snapshot is taken before the original OnDeath runs, and only for the owning
            /// local player; otherwise __state stays null and the postfix does nothing.
            /// </summary>
            [HarmonyPrefix]
            public static void Prefix(Player __instance, out PlayerStats.BeforeDeath __state)
            {
                __state = null;
                if (!Active || __instance != Player.m_localPlayer || !__instance.m_nview.IsOwner()) return;
                __state = PlayerStats.ReadBeforeDeath(__instance);
            }

            [HarmonyPostfix]
            public static void Postfix(Player __instance, PlayerStats.BeforeDeath __state)
            {
                if (__state != null) PlayerStats.RecordDeath(__instance, __state);
            }
        }

        [HarmonyPatch(typeof(PlayerProfile), nameof(PlayerProfile.Save))]
        [HarmonyWrapSafe]
        public static class SavePatch
        {
            [HarmonyPostfix]
            public static void Postfix(PlayerProfile __instance, bool __result)
            {
                // Counters are saved only when the profile save itself reported success.
                if (!Active || !__result) return;
                StatCounters.Save(__instance);
            }
        }

        [HarmonyPatch(typeof(InventoryGui), "Awake")]
        [HarmonyWrapSafe]
        public static class AwakePatch
        {
            [HarmonyPostfix]
            public static void Postfix(InventoryGui __instance)
            {
                // The panel is created whenever the mod is on, even with the stats feature off, so
                // turning the feature on later finds it already built.
                if (!Plugin.ModEnabled.Value) return;
                PlayerStatsPanel.Create(__instance);
            }
        }

        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Show))]
        [HarmonyWrapSafe]
        public static class ShowPatch
        {
            [HarmonyPostfix]
            public static void Postfix()
            {
                // Passing Active hides the panel when the feature is off; the offset and icon are
                // applied only when it is shown.
                PlayerStatsPanel.SetShown(Active);
                if (!Active) return;
                PlayerStatsPanel.ApplyOffset();
                PlayerStatsPanel.SetButtonIcon();
            }
        }

        [HarmonyPatch(typeof(InventoryGui), "Update")]
        [HarmonyWrapSafe]
        public static class UpdatePatch
        {
            [HarmonyPrefix]
            public static bool Prefix()
            {
                // Returning false skips the vanilla InventoryGui.Update for that frame, so the
                // same Escape or B press closes only this panel and does not also reach the
                // vanilla handling.
                if (!PlayerStatsPanel.IsOpen) return true;
                if (ZInput.GetKeyDown(KeyCode.Escape) || ZInput.GetButtonDown("JoyButtonB"))
                {
                    PlayerStatsPanel.Close();
                    return false;
                }
                PlayerStatsPanel.Tick();
                return true;
            }
        }

        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Hide))]
        [HarmonyWrapSafe]
        public static class HidePatch
        {
            [HarmonyPostfix]
            public static void Postfix()
            {
                // Closing is not gated by the feature settings, so an open panel always closes
                // together with the inventory.
                PlayerStatsPanel.Close();
            }
        }

        [HarmonyPatch]
        [HarmonyWrapSafe]
        public static class VanillaPanelOpenPatch
        {
            /// <summary>
            /// Patches all four vanilla panel openers with one postfix, so opening any of them
            /// closes this panel.
            /// </summary>
            public static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
            {
                yield return AccessTools.Method(typeof(InventoryGui), "OnOpenSkills");
                yield return AccessTools.Method(typeof(InventoryGui), "OnOpenTexts");
                yield return AccessTools.Method(typeof(InventoryGui), "OnOpenTrophies");
                yield return AccessTools.Method(typeof(InventoryGui), "OnOpenAchievements");
            }

            [HarmonyPostfix]
            public static void Postfix()
            {
                PlayerStatsPanel.Close();
            }
        }
    }
}
