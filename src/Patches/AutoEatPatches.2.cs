using HarmonyLib;
using UnityEngine;
using ValheimPureQoLModPack.Utils;

namespace ValheimPureQoLModPack.Patches
{
    /// <summary>
    /// Eats replacement food from inventory while a food's buff is about to end
    /// (as configured via <see cref="Plugin.AutoEatThresholdPercent"/>).
    /// Only the local player is tracked; remote players are ignored.
    /// Hooked on Player.Update and checked once a second.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.Update))]
    public static class AutoEatPatches
    {
        // How often the local player's foods are re-checked for a low buff.
        private const float CheckInterval = 1f;

        // Seconds to wait after a refused eat before trying another of that food.
        private const float RetryAfterRefusal = 60f;

        /// <summary>
        /// Zero at start, so the first check runs on the first frame.
        /// </summary>
        private static float _nextCheck;

        [HarmonyPostfix]
        public static void Postfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer || !Plugin.AutoEatEnabled.Value)
            {
                return;
            }

            if (Time.time < _nextCheck)
            {
                return;
            }
            // Set before the dead and cutscene checks, so those states are also polled only once a
            // second.
            _nextCheck = Time.time + CheckInterval;

            if (__instance.IsDead() || __instance.InCutscene())
            {
                return;
            }

            // Clamped to 1..50 percent. For example, 25 with a 1800 s burn time triggers once 450
            // s or less are left.
            float limit = Mathf.Clamp(Plugin.AutoEatThresholdPercent.Value, 1, 50) / 100f;

            foreach (Player.Food food in __instance.GetFoods())
            {
                if (food.m_time > food.m_item.m_shared.m_foodBurnTime * limit)
                {
                    continue;
                }

                // Looks for the same food by shared name, so only the food that is running low is
                // replaced.
                ItemDrop.ItemData eat = FindInInventory(__instance.GetInventory(), food.m_item.m_shared.m_name);
                if (eat == null)
                {
                    continue;
                }

                // Captured before UseItem, because eating can use up the stack.
                string itemName = eat.m_shared.m_name;
                Sprite icon = eat.GetIcon();

                // Success is detected by the food's remaining time going up after UseItem.
                float before = food.m_time;
                __instance.UseItem(null, eat, true);

                if (food.m_time > before)
                {
                    __instance.Message(MessageHud.MessageType.TopLeft, ModLocalization.Get("qol_autoeat_ate", Localization.instance.Localize(itemName)), 0, icon);
                }
                else
                {
                    // The game refused to eat it.
                    // Back off instead of retrying every second.
                    _nextCheck = Time.time + RetryAfterRefusal;
                }

                // At most one food is eaten per check. Any other low food waits for the next
                // second.
                return;
            }
        }

        private static ItemDrop.ItemData FindInInventory(Inventory inventory, string sharedName)
        {
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (item.m_shared.m_name == sharedName)
                {
                    return item;
                }
            }
            return null;
        }
    }
}
