using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ValheimPureQoLModPack.Utils
{
    // Adds an equipment-slot row below the normal rows of the local player's inventory, and
    // the appearance row below that. Equipped items of a slot type are moved into their own
    // cell of the slot row; when the feature is removed, the items of both rows go back
    // into the normal grid.
    public static class EquipmentSlots
    {
        // Slot 0-3 match the appearance cells: helmet, chest, legs, cape.
        public static readonly ItemDrop.ItemData.ItemType[] SlotTypes = new[]
        {
            ItemDrop.ItemData.ItemType.Helmet,
            ItemDrop.ItemData.ItemType.Chest,
            ItemDrop.ItemData.ItemType.Legs,
            ItemDrop.ItemData.ItemType.Shoulder,
            ItemDrop.ItemData.ItemType.Utility,
            ItemDrop.ItemData.ItemType.Trinket
        };

        /// <summary>
        /// Three label keys: one for the normal rows, one for the slot row and one for the look
        /// row.
        /// </summary>
        public static readonly string[] SlotLabelKeys = new[] { "qol_self_row", "qol_slot_row", "qol_look_row" };

        // Only the local player's own inventory has the slot rows.
        public static bool IsSlotInventory(Inventory inventory)
        {
            // Throws if _player is null while Active is true; Active rules that out by requiring
            // _player.
            return Active && ReferenceEquals(inventory, _player.m_inventory);
        }

        // The slot row and the look row.
        public static bool IsSlotCell(Inventory inventory, int y)
        {
            // Every row from the slot row down counts, so both extra rows are covered.
            return IsSlotInventory(inventory) && y >= _baseRows;
        }

        public static bool IsGearCell(Inventory inventory, int y)
        {
            return IsSlotInventory(inventory) && y == _baseRows;
        }

        public static bool IsLookCell(Inventory inventory, int y)
        {
            return IsSlotInventory(inventory) && y == _baseRows + 1;
        }

        private static Player _player;
        private static int _baseRows;

        public static bool Active
        {
            // The rows exist only for the player recorded by SetBaseRows, and only while that
            // player is the local one.
            get { return _player != null && _player == Player.m_localPlayer && Plugin.ModEnabled.Value && Plugin.EquipmentSlots.Value; }
        }

        // The slot row follows the normal rows, the look row follows the slot row.
        public static int SlotRow { get { return _baseRows; } }
        public static int LookRow { get { return _baseRows + 1; } }

        public static int NormalRows(Inventory inventory)
        {
            return IsSlotInventory(inventory) ? _baseRows : inventory.GetHeight();
        }

        public static int SlotIndex(ItemDrop.ItemData item)
        {
            // -1 for a null item or for a type outside the six slot types.
            return item == null ? -1 : Array.IndexOf(SlotTypes, item.m_shared.m_itemType);
        }

        public static bool Fits(ItemDrop.ItemData item, int x)
        {
            return x >= 0 && x < SlotTypes.Length && SlotIndex(item) == x;
        }

        // rows is the new number of normal rows, fromRow the old position of the slot row.
        // Items of the slot row and the look row move along with them; the inventory height
        // becomes the normal rows plus the two extra rows.
        public static void SetBaseRows(Player player, int rows, int fromRow)
        {
            Inventory inventory = player.m_inventory;
            if (fromRow != rows)
            {
                foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                {
                    // Only cells within the row's width move, so an item beyond x 5 on the old
                    // slot row, or beyond x 3 on the old look row, stays where it was.
                    if (item.m_gridPos.y == fromRow && item.m_gridPos.x < SlotTypes.Length)
                    {
                        item.m_gridPos = new Vector2i(item.m_gridPos.x, rows);
                    }
                    else if (item.m_gridPos.y == fromRow + 1 && item.m_gridPos.x < Appearance.Slots)
                    {
                        item.m_gridPos = new Vector2i(item.m_gridPos.x, rows + 1);
                    }
                }
                Plugin.Log.LogInfo($"[EquipmentSlots] Slot row moved from row {fromRow + 1} to row {rows + 1}.");
            }
            _player = player;
            _baseRows = rows;
            // Height is always normal rows plus the slot row and the look row.
            inventory.SetHeight(rows + 2);
        }

        public static bool IsReadyFor(Player player)
        {
            return _player == player && player != null;
        }

        public static int BaseRows { get { return _baseRows; } }

        public static void Forget()
        {
            _player = null;
        }

        // A free cell among the normal rows, searched top-down or bottom-up.
        public static Vector2i FindFreeNormalCell(Inventory inventory, bool topFirst)
        {
            int rows = NormalRows(inventory);
            int width = inventory.GetWidth();
            for (int i = 0; i < rows; i++)
            {
                int y = topFirst ? i : rows - 1 - i;
                for (int x = 0; x < width; x++)
                {
                    if (inventory.GetItemAt(x, y) == null)
                    {
                        return new Vector2i(x, y);
                    }
                }
            }
            // (-1, -1) means no free cell; callers test x < 0.
            return new Vector2i(-1, -1);
        }

        // Number of free cells among the normal rows.
        public static int FreeNormalCells(Inventory inventory)
        {
            int rows = NormalRows(inventory);
            int filled = 0;
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (item.m_gridPos.y < rows)
                {
                    filled++;
                }
            }
            // Example: width 8, 4 normal rows, 20 items above the slot row: 32 - 20 = 12 free.
            return inventory.GetWidth() * rows - filled;
        }

        // Moves every equipped slot-type item that is not in its own cell into it.
        public static void Sweep(Player player)
        {
            if (!Active || player != _player)
            {
                return;
            }
            bool changed = false;
            // A copy is iterated because the moves below change grid positions.
            foreach (ItemDrop.ItemData item in player.m_inventory.GetAllItems().ToArray())
            {
                int slot = SlotIndex(item);
                // Only equipped items move; unequipped helmets and similar items stay where they
                // lie.
                if (slot >= 0 && item.m_equipped && (item.m_gridPos.y != _baseRows || item.m_gridPos.x != slot))
                {
                    changed |= MoveIntoSlot(player.m_inventory, item);
                }
            }
            if (changed)
            {
                player.m_inventory.Changed(false, false);
            }
        }

        // Puts the item into its slot cell; an item already there takes its old place.
        public static bool MoveIntoSlot(Inventory inventory, ItemDrop.ItemData item)
        {
            int slot = SlotIndex(item);
            if (slot < 0)
            {
                return false;
            }
            Vector2i target = new Vector2i(slot, _baseRows);
            if (item.m_gridPos == target)
            {
                return false;
            }
            ItemDrop.ItemData blocked = inventory.GetItemAt(target.x, target.y);
            if (blocked != null)
            {
                // The item in the target cell takes the incoming item's old place, so the move
                // never fails for lack of room.
                blocked.m_gridPos = item.m_gridPos;
            }
            item.m_gridPos = target;
            return true;
        }

        // Moves the item to the bottom-most free normal cell; false if there is none.
        public static bool MoveOutOfSlot(Inventory inventory, ItemDrop.ItemData item)
        {
            // Bottom-up search, so released items land in the lowest free normal cell.
            Vector2i free = FindFreeNormalCell(inventory, false);
            if (free.x < 0)
            {
                return false;
            }
            item.m_gridPos = free;
            return true;
        }

        // Feature left: every item of the extra rows goes back into the normal grid and the
        // inventory shrinks to the normal rows. Returns false (and changes nothing) if the
        // items don't fit.
        public static bool Remove(Player player)
        {
            // If the rows were never set up for this player, there is nothing to undo and the call
            // counts as success.
            if (player == null || player != _player)
            {
                return true;
            }
            Inventory inventory = player.m_inventory;
            List<ItemDrop.ItemData> stranded = new List<ItemDrop.ItemData>();
            foreach (ItemDrop.ItemData other in inventory.GetAllItems())
            {
                if (other.m_gridPos.y >= _baseRows)
                {
                    stranded.Add(other);
                }
            }
            // All items must fit before any one moves, so a partial move never happens.
            if (stranded.Count > FreeCells(inventory, _baseRows))
            {
                return false;
            }
            foreach (ItemDrop.ItemData other in stranded)
            {
                // Each placement fills a cell before the next search, so two items never share
                // one.
                other.m_gridPos = FindFreeCell(inventory, _baseRows);
            }
            inventory.SetHeight(_baseRows);
            if (InventoryGui.instance != null)
            {
                InventoryGui.instance.SetInventorySize(_baseRows);
            }
            inventory.Changed(false, false);
            // Cleared last, so a false return leaves the rows in place for another try.
            _player = null;
            Plugin.Log.LogInfo("[EquipmentSlots] Slot row removed; worn items moved back into the inventory.");
            return true;
        }

        // Moves items at or below row `rows` into free cells above it, as far as there is room.
        public static bool RescueStranded(Player player, int rows)
        {
            Inventory inventory = player.m_inventory;
            List<ItemDrop.ItemData> stranded = new List<ItemDrop.ItemData>();
            foreach (ItemDrop.ItemData other in inventory.GetAllItems())
            {
                if (other.m_gridPos.y >= rows)
                {
                    stranded.Add(other);
                }
            }
            if (stranded.Count == 0)
            {
                return true;
            }
            bool complete = true;
            foreach (ItemDrop.ItemData other in stranded)
            {
                Vector2i pos = FindFreeCell(inventory, rows);
                if (pos.x < 0)
                {
                    complete = false;
                    // The first item without room stops the loop; that item and the ones after it
                    // keep their positions.
                    break;
                }
                other.m_gridPos = pos;
            }
            Plugin.Log.LogInfo($"[EquipmentSlots] {stranded.Count} item(s) from the equipment slots " + (complete ? "moved into the inventory." : "kept in an extra row (no room)."));
            return complete;
        }

        // Bottom-most free cell above row `rows`.
        private static Vector2i FindFreeCell(Inventory inventory, int rows)
        {
            for (int y = rows - 1; y >= 0; y--)
            {
                for (int x = 0; x < inventory.GetWidth(); x++)
                {
                    if (inventory.GetItemAt(x, y) == null)
                    {
                        return new Vector2i(x, y);
                    }
                }
            }
            return new Vector2i(-1, -1);
        }

        private static int FreeCells(Inventory inventory, int rows)
        {
            int filled = 0;
            foreach (ItemDrop.ItemData other in inventory.GetAllItems())
            {
                if (other.m_gridPos.y < rows)
                {
                    filled++;
                }
            }
            // Free cells in rows 0 to rows-1: width times rows, minus the items in those rows.
            return inventory.GetWidth() * rows - filled;
        }
    }
}
