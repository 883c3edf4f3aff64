/*
 * Postfix on Player.Update that, about once a second, finds the first active food whose remaining
 * time has fallen to the threshold share of its burn time and eats a matching item from the
 * inventory. A successful eat shows a message; a refusal pauses checks for a minute.
 */
using HarmonyLib;
using UnityEngine;

namespace ValheimPureQoLModPack.Patches
{
    [HarmonyPatch(typeof(Player), nameof(Player.Update))]
    [HarmonyWrapSafe]
    public static class AutoEatPatches
    {
        private const float CheckInterval = 1f;
        private const float RetryAfterRefusal = 60f;

        /// <summary>
        /// Game time before which no check runs; pushed ahead by CheckInterval or
        /// RetryAfterRefusal.
        /// </summary>
        private static float _nextCheck;

        [HarmonyPostfix]
        public static void Postfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer || !Plugin.AutoEatEnabled.Value) { return; }

            if (Time.time < _nextCheck) { return; }
            _nextCheck = Time.time + CheckInterval;

            if (__instance.IsDead() || __instance.InCutscene()) { return; }

            // A setting of 20 gives 0.2, so a food with an 1800 s burn time is refreshed once 360
            // s or less remain; the clamp keeps it between 1 and 50 percent.
            float threshold = Mathf.Clamp(Plugin.AutoEatThresholdPercent.Value, 1, 50) / 100f;

            var foods = __instance.GetFoods();
            for (int i = 0; i < foods.Count; i++)
            {
                Player.Food food = foods[i];
                if (food.m_time > food.m_item.m_shared.m_foodBurnTime * threshold) { continue; }

                // Looked up in the inventory by the food's shared name.
                ItemDrop.ItemData item = FindInInventory(__instance.GetInventory(), food.m_item.m_shared.m_name);
                if (item == null) { continue; }

                string name = item.m_shared.m_name;
                Sprite icon = item.GetIcon();
                float timeBefore = food.m_time;

                // With no inventory given, UseItem eats the item from the player's own.
                __instance.UseItem(null, item, true);

                // A longer time on the same Food entry shows the item was actually eaten.
                if (food.m_time > timeBefore)
                {
                    __instance.Message(MessageHud.MessageType.TopLeft, Utils.ModLocalization.Get("qol_autoeat_ate", Localization.instance.Localize(name)), 0, icon);
                    // At most one food is eaten per check.
                    return;
                }

                // The game refused to eat it, so wait a while before trying again.
                _nextCheck = Time.time + RetryAfterRefusal;
                return;
            }
        }

        private static ItemDrop.ItemData FindInInventory(Inventory inventory, string sharedName)
        {
            var all = inventory.GetAllItems();
            for (int i = 0; i < all.Count; i++)
            {
                if (all[i].m_shared.m_name == sharedName) { return all[i]; }
            }
            return null;
        }
    }
}
