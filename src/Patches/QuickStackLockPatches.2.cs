/*
 * Lets the player lock inventory slots against quick-stack by clicking them with a lock key held.
 * The lock marks are redrawn whenever the player grid redraws. Item lock marks are dropped when
 * items change in other inventories or are dropped on the ground. All lock state lives in
 * QuickStackLocks, and these patches only route clicks and changes to it.
 */
using HarmonyLib;
using ValheimPureQoLModPack.Utils;
using UnityEngine;

namespace ValheimPureQoLModPack.Patches
{
    public static class QuickStackLockPatches
    {
        /// <summary>
        /// Locks are off in the HoveredItem quick-stack mode.
        /// </summary>
        private static bool Locking => Plugin.ModEnabled.Value && Plugin.QuickStackEnabled.Value
            && QuickStackLocks.Mode != QuickStackMode.HoveredItem;

        [HarmonyPatch(typeof(InventoryGrid), "OnLeftDown")]
        public static class ClickPatch
        {
            [HarmonyPrefix]
            public static bool Prefix(InventoryGrid __instance, UIInputHandler clickHandler)
            {
                InventoryGui gui = InventoryGui.instance;
                Player player = Player.m_localPlayer;
                KeyCode key = Plugin.QuickStackLockKey.Value;
                // Only clicks on the player's own grid, with nothing being dragged, can toggle a
                // lock.
                if (!Locking || gui == null || player == null || __instance != gui.m_playerGrid
                    || gui.m_dragGo != null) return true;
                if (key == KeyCode.None || !Input.GetKey(key)) return true;
                // The clicked button is turned into its grid position, and returning false stops
                // vanilla OnLeftDown from also handling the click.
                QuickStackLocks.Toggle(player, __instance.GetButtonPos(clickHandler.gameObject));
                return false;
            }
        }

        [HarmonyPatch(typeof(InventoryGrid), "UpdateGui")]
        public static class ShowPatch
        {
            [HarmonyPostfix]
            public static void Postfix(InventoryGrid __instance)
            {
                InventoryGui gui = InventoryGui.instance;
                if (gui == null || __instance != gui.m_playerGrid) return;
                QuickStackLocks.ShowLocks(__instance);
            }
        }

        [HarmonyPatch(typeof(Inventory), "Changed")]
        public static class ChestPatch
        {
            [HarmonyPrefix]
            public static void Prefix(Inventory __instance)
            {
                Player player = Player.m_localPlayer;
                // The player's own inventory keeps its marks; any other inventory has its item
                // locks cleared whenever it changes.
                if (player == null || __instance == player.GetInventory()) return;
                QuickStackLocks.ForgetItemLocks(__instance);
            }
        }

        // A dropped item leaves its lock mark behind.
        [HarmonyPatch(typeof(ItemDrop), "DropItem")]
        public static class DropPatch
        {
            [HarmonyPostfix]
            public static void Postfix(ItemDrop __result)
            {
                // Save runs only when ForgetItemLock reports it removed a mark, writing the
                // cleared item data back to the dropped object.
                if (__result != null && QuickStackLocks.ForgetItemLock(__result.m_itemData))
                    __result.Save();
            }
        }
    }
}
