/*
 * Lets the player lock slots of their own inventory grid by holding a key while clicking, and
 * draws the lock marks whenever that grid redraws. Slot locking is active only when the
 * quick-stack mode is not HoveredItem. Item locks are forgotten once items leave the player
 * inventory: whenever another inventory changes, such as a chest receiving items, and when an item
 * is dropped into the world, where the dropped item is saved again if a lock was removed.
 */
using HarmonyLib;
using UnityEngine;
using ValheimPureQoLModPack.Utils;

namespace ValheimPureQoLModPack.Patches
{
    // Only the player inventory grid (InventoryGui.m_playerGrid).
    public static class QuickStackLockPatches
    {
        private static bool Locking =>
            Plugin.ModEnabled.Value && Plugin.QuickStackEnabled.Value
                                   && QuickStackLocks.Mode != QuickStackMode.HoveredItem;

        [HarmonyPatch(typeof(InventoryGrid), "OnLeftDown")]
        [HarmonyWrapSafe]
        public static class ClickPatch
        {
            [HarmonyPrefix]
            public static bool Prefix(InventoryGrid __instance, UIInputHandler clickHandler)
            {
                InventoryGui gui = InventoryGui.instance;
                Player player = Player.m_localPlayer;
                KeyCode key = Plugin.QuickStackLockKey.Value;
                // The click toggles a lock only in the player grid, outside a drag and with the
                // configured key held, and KeyCode.None disables it; returning false keeps vanilla
                // from also picking up the item.
                if (!Locking || gui == null || player == null
                    || __instance != gui.m_playerGrid || gui.m_dragGo != null) return true;
                if (key == KeyCode.None || !Input.GetKey(key)) return true;

                QuickStackLocks.Toggle(player, __instance.GetButtonPos(clickHandler.gameObject));
                return false;
            }
        }

        [HarmonyPatch(typeof(InventoryGrid), "UpdateGui")]
        [HarmonyWrapSafe]
        public static class ShowPatch
        {
            [HarmonyPostfix]
            public static void Postfix(InventoryGrid __instance)
            {
                InventoryGui gui = InventoryGui.instance;
                // Lock marks are redrawn after each vanilla redraw of the player grid, so a
                // refresh does not wipe them.
                if (gui != null && __instance == gui.m_playerGrid)
                    QuickStackLocks.ShowLocks(__instance);
            }
        }

        [HarmonyPatch(typeof(Inventory), "Changed")]
        [HarmonyWrapSafe]
        public static class ChestPatch
        {
            [HarmonyPrefix]
            public static void Prefix(Inventory __instance)
            {
                Player player = Player.m_localPlayer;
                // Any inventory other than the player's triggers this, before its change runs.
                if (player == null || ReferenceEquals(__instance, player.GetInventory())) return;
                QuickStackLocks.ForgetItemLocks(__instance);
            }
        }

        [HarmonyPatch(typeof(ItemDrop), "DropItem")]
        [HarmonyWrapSafe]
        public static class DropPatch
        {
            [HarmonyPostfix]
            public static void Postfix(ItemDrop __result)
            {
                // ForgetItemLock returns true only when it removed something, so the dropped item
                // is re-saved only in that case.
                if (__result != null
                    && QuickStackLocks.ForgetItemLock(__result.m_itemData))
                    __result.Save();
            }
        }
    }
}
