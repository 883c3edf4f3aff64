/*
 * Adds two rows below the player's normal inventory grid and uses them as equipment cells, one
 * column per entry of SlotTypes. SetBaseRows records the player and the normal row count, and
 * grows the inventory by two rows. Sweep and MoveIntoSlot put equipped items onto their column of
 * the first slot row, and ClearStrays and MoveOutOfSlot push misplaced items back into the normal
 * rows. Remove and RescueStranded move what stands on or below the given rows into the normal
 * rows, and Remove also shrinks the grid. Slot checks go through IsSlotInventory, which is true
 * only for the recorded player's inventory. Forget and Remove reset the static player.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ValheimPureQoLModPack.Utils;

/// <summary>
/// Gives the inventory its visible wear: two rows under the grid. The first has one cell for each way an item can be worn
/// (head, chest, legs, cape, utility, trinket); the second is the look row, whose first four cells match them. Nothing new is tracked: an item counts as worn while Humanoid marks it equipped, and the row is filled in from
/// that flag every frame, so it cannot drift from the equipment. The row belongs to one player, so a second local player on
/// the same client (the "Player Instances" mode) gets a normal inventory back instead of painting its slots over ours.
/// </summary>
public static class EquipmentSlots
{
    /// <summary>
    /// An item's position in this array is the column it uses. For example, Legs is index 2, so
    /// MoveIntoSlot puts legs at column 2 of SlotRow.
    /// </summary>
    public static readonly ItemDrop.ItemData.ItemType[] SlotTypes =
    {
        ItemDrop.ItemData.ItemType.Helmet,
        ItemDrop.ItemData.ItemType.Chest,
        ItemDrop.ItemData.ItemType.Legs,
        ItemDrop.ItemData.ItemType.Shoulder,
        ItemDrop.ItemData.ItemType.Utility,
        ItemDrop.ItemData.ItemType.Trinket,
    };

    /// <summary>The label each cell wears when its type wears the game's icon instead of the mod's own.</summary>
    public static readonly string[] SlotLabelKeys =
    {
        "qol_slot_helmet", "qol_slot_chest", "qol_slot_legs", "qol_slot_cape", "qol_slot_utility", "qol_slot_trinket",
    };

    /// <summary>
    /// The one player the slot rows were built for. It is null before SetBaseRows and after Forget
    /// or Remove.
    /// </summary>
    private static Player _player;
    /// <summary>
    /// The number of normal rows; the slot rows sit at this index and the next one.
    /// </summary>
    private static int _baseRows;

    /// <summary>Whether the local player this row was made for is still on. False once the feature, the mod, or death/unload takes it away.</summary>
    public static bool Active =>
        _player != null && _player == Player.m_localPlayer && Plugin.ModEnabled.Value && Plugin.EquipmentSlots.Value;

    /// <summary>Row of the gear cells.</summary>
    public static int SlotRow => _baseRows;

    /// <summary>Row of the look cells.</summary>
    public static int LookRow => _baseRows + 1;

    /// <summary>Whether the slot row belongs to this inventory, that is, to the local player it was made for.</summary>
    public static bool IsSlotInventory(Inventory inventory) =>
        Active && ReferenceEquals(inventory, _player.m_inventory);

    /// <summary>True on either slot row, and never for a storage container.</summary>
    public static bool IsSlotCell(Inventory inventory, int y) =>
        IsSlotInventory(inventory) && y >= _baseRows;

    /// <summary>True only on the first slot row.</summary>
    public static bool IsGearCell(Inventory inventory, int y) =>
        IsSlotInventory(inventory) && y == _baseRows;

    /// <summary>
    /// True only on the second slot row.
    /// </summary>
    public static bool IsLookCell(Inventory inventory, int y) =>
        IsSlotInventory(inventory) && y == _baseRows + 1;

    /// <summary>The inventory's own rows, excluding either slot row. Used wherever the grid is scanned.</summary>
    public static int NormalRows(Inventory inventory) =>
        IsSlotInventory(inventory) ? _baseRows : inventory.GetHeight();

    /// <summary>
    /// Example: Legs gives 2, and any item whose type is not listed gives -1.
    /// </summary>
    public static int SlotIndex(ItemDrop.ItemData item) =>
        item == null ? -1 : System.Array.IndexOf(SlotTypes, item.m_shared.m_itemType);

    /// <summary>
    /// Column x fits only an item whose own index is x. An item with no slot fits nowhere, because
    /// -1 never equals a valid x.
    /// </summary>
    public static bool Fits(ItemDrop.ItemData item, int x) =>
        x >= 0 && x < SlotTypes.Length && SlotIndex(item) == x;

    public static int BaseRows => _baseRows;

    /// <summary>
    /// Records the player and the number of normal rows, moving items standing on the old slot rows onto the new ones,
    /// and sizes the inventory to hold both slot rows.
    /// </summary>
    public static void SetBaseRows(Player player, int rows, int fromRow)
    {
        Inventory inventory = player.m_inventory;
        // When the normal row count changes, items on the old slot rows follow them. Example: with
        // fromRow 4 and rows 5, an item at (2,4) moves to (2,5), and one at (1,5) moves to (1,6).
        if (fromRow != rows)
        {
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (item.m_gridPos.y == fromRow)
                {
                    if (item.m_gridPos.x < SlotTypes.Length)
                    {
                        item.m_gridPos = new Vector2i(item.m_gridPos.x, rows);
                    }
                }
                else if (item.m_gridPos.y == fromRow + 1 && item.m_gridPos.x < 4)
                {
                    item.m_gridPos = new Vector2i(item.m_gridPos.x, rows + 1);
                }
            }
            Plugin.Log.LogInfo($"[EquipmentSlots] Slot row moved from row {fromRow + 1} to row {rows + 1}.");
        }
        _player = player;
        _baseRows = rows;
        // Two extra rows: with 4 normal rows the inventory becomes 6 high, with SlotRow at 4 and
        // LookRow at 5.
        inventory.SetHeight(rows + 2);
    }

    /// <summary>
    /// Unlike Active, this only checks the recorded player, not whether the feature is enabled.
    /// </summary>
    public static bool IsReadyFor(Player player) =>
        _player == player && player != null;

    /// <summary>
    /// Nothing may be kept across players or across worlds: a save-and-quit-to-menu is followed by a new Player and a
    /// second world load.
    /// </summary>
    public static void Forget() =>
        _player = null;

    public static Vector2i FindFreeNormalCell(Inventory inventory, bool topFirst)
    {
        // Only normal rows are scanned, so a slot-row cell is never returned.
        int rows = NormalRows(inventory), width = inventory.GetWidth();
        for (int pass = 0; pass < rows; pass++)
        {
            // With topFirst false, rows are walked bottom up: with 4 rows the order is 3, 2, 1, 0,
            // left to right within each row.
            int y = topFirst ? pass : rows - 1 - pass;
            for (int x = 0; x < width; x++)
            {
                if (inventory.GetItemAt(x, y) == null)
                {
                    return new Vector2i(x, y);
                }
            }
        }
        // (-1,-1) means there is no free cell; callers test x < 0.
        return new Vector2i(-1, -1);
    }

    public static int FreeNormalCells(Inventory inventory)
    {
        // Each item on a normal row fills one cell. Example: width 8, 4 rows and 30 items there
        // leave 32 − 30 = 2 free.
        int rows = NormalRows(inventory), count = 0;
        foreach (ItemDrop.ItemData item in inventory.GetAllItems())
        {
            if (item.m_gridPos.y < rows)
            {
                count++;
            }
        }
        return inventory.GetWidth() * rows - count;
    }

    /// <summary>An existing stack the item could join, so a pickup or vacuum never needs a free cell while one has room.</summary>
    public static ItemDrop.ItemData FreeStack(Inventory inventory, string name, int quality, float worldLevel)
    {
        int rows = NormalRows(inventory);
        foreach (ItemDrop.ItemData item in inventory.GetAllItems())
        {
            // The item must be on a normal row, have the same name, quality and world level, and
            // not be full. The first match in list order is returned.
            if (item.m_gridPos.y < rows && item.m_shared.m_name == name && item.m_quality == quality
                && item.m_stack < item.m_shared.m_maxStackSize && item.m_worldLevel == worldLevel)
            {
                return item;
            }
        }
        return null;
    }

    /// <summary>How many of the item could be stacked into room already there, for draining a ground pile too big for one free cell.</summary>
    public static int FreeStackSpace(Inventory inventory, string name, float worldLevel)
    {
        // Unlike FreeStack, quality is not compared here. Example: two stacks of a 50-stack item
        // holding 30 and 45 give 20 + 5 = 25.
        int rows = NormalRows(inventory), space = 0;
        foreach (ItemDrop.ItemData item in inventory.GetAllItems())
        {
            if (item.m_gridPos.y < rows && item.m_shared.m_name == name && item.m_stack < item.m_shared.m_maxStackSize
                && item.m_worldLevel == worldLevel)
            {
                space += item.m_shared.m_maxStackSize - item.m_stack;
            }
        }
        return space;
    }

    /// <summary>
    /// Moves every item that does not belong where it stands into a free cell of the normal rows, the bottom one first,
    /// so the slot rows hold only what fits them.
    /// </summary>
    public static void ClearStrays(Player player)
    {
        if (!Active || player != _player)
        {
            return;
        }

        Inventory inventory = player.m_inventory;
        bool moved = false;
        // Iterates a snapshot of the item list.
        foreach (ItemDrop.ItemData item in inventory.GetAllItems().ToArray())
        {
            Vector2i pos = item.m_gridPos;
            // SlotCells.Belongs decides for each item, using Plugin.AppearanceSlots. An item that
            // does not belong but finds no free cell stays where it is.
            if (!SlotCells.Belongs(SlotIndex(item), pos.x, pos.y, _baseRows, Plugin.AppearanceSlots.Value) && MoveOutOfSlot(inventory, item))
            {
                moved = true;
                Plugin.Log.LogInfo($"[EquipmentSlots] {item.m_shared.m_name} didn't belong at cell {pos.x + 1} of row {pos.y + 1}; moved into the inventory.");
            }
        }
        if (moved)
        {
            // Changed is raised once after all the moves, not once per item.
            inventory.Changed(false, false);
        }
    }

    /// <summary>
    /// The cell a slot's item goes back to: its own cell, if it was in its slot and nothing is there now, else nowhere.
    /// </summary>
    public static Vector2i GraveCell(Inventory inventory, ItemDrop.ItemData item)
    {
        Vector2i pos = item.m_gridPos;
        // Returns (-1,-1) when the item was not in its slot or its cell is now taken.
        return SlotCells.WasInSlot(SlotIndex(item), pos.x, pos.y, _baseRows, Appearance.Enabled) && inventory.GetItemAt(pos.x, pos.y) == null
            ? pos
            : new Vector2i(-1, -1);
    }

    /// <summary>
    /// Puts every equipped item that has a slot, but is not on its slot's cell, back onto that cell.
    /// Setting a position fires no event, so the move cannot repeat itself.
    /// </summary>
    public static void Sweep(Player player)
    {
        if (!Active || player != _player)
        {
            return;
        }

        bool moved = false;
        foreach (ItemDrop.ItemData item in player.m_inventory.GetAllItems().ToArray())
        {
            int type = SlotIndex(item);
            // Only equipped items that have a slot and are not already at their column of SlotRow
            // are moved; unequipped items stay where they are.
            if (type >= 0 && item.m_equipped && (item.m_gridPos.y != _baseRows || item.m_gridPos.x != type))
            {
                moved |= MoveIntoSlot(player.m_inventory, item);
            }
        }
        if (moved)
        {
            player.m_inventory.Changed(false, false);
        }
    }

    /// <summary>Puts an item on its cell of the slot row, the cell's own item, if any, taking the item's old plot. False if it's already there.</summary>
    public static bool MoveIntoSlot(Inventory inventory, ItemDrop.ItemData item)
    {
        int type = SlotIndex(item);
        if (type < 0)
        {
            return false;
        }
        Vector2i target = new(type, _baseRows);
        if (item.m_gridPos == target)
        {
            return false;
        }
        ItemDrop.ItemData occupant = inventory.GetItemAt(target.x, target.y);
        // This is a swap: the occupant takes the item's old position, so no free cell is needed.
        if (occupant != null)
        {
            occupant.m_gridPos = item.m_gridPos;
        }
        item.m_gridPos = target;
        return true;
    }

    /// <summary>Picks the item up into a free cell of the normal rows, the bottom one first. False if there's no room.</summary>
    public static bool MoveOutOfSlot(Inventory inventory, ItemDrop.ItemData item)
    {
        // The search runs bottom first, so a stray lands in the normal row next to the slot rows
        // when that row has room.
        Vector2i target = FindFreeNormalCell(inventory, false);
        if (target.x < 0)
        {
            return false;
        }
        item.m_gridPos = target;
        return true;
    }

    /// <summary>
    /// Takes the slot rows away, moving whatever stands on them into the normal rows. False, with nothing changed, if
    /// there isn't room for it; true as well when the rows aren't this player's.
    /// </summary>
    public static bool Remove(Player player)
    {
        if (player == null || player != _player)
        {
            return true; // Not this player's rows, so there's nothing to take them from.
        }

        Inventory inventory = player.m_inventory;
        List<ItemDrop.ItemData> stranded = new();
        foreach (ItemDrop.ItemData item in inventory.GetAllItems())
        {
            // Everything on the slot rows, or anywhere at or below _baseRows, has to find a place
            // in the normal rows.
            if (item.m_gridPos.y >= _baseRows)
            {
                stranded.Add(item);
            }
        }

        // All or nothing: with 3 free normal cells and 4 stranded items, nothing moves and false
        // is returned.
        if (stranded.Count > FreeCells(inventory, _baseRows))
        {
            return false;
        }

        foreach (ItemDrop.ItemData item in stranded)
        {
            // Each assignment fills a cell, so the next FindFreeCell call finds the following free
            // one.
            item.m_gridPos = FindFreeCell(inventory, _baseRows);
        }

        // The grid shrinks only after every item has moved inside the new height, and an open
        // inventory screen is resized to match.
        inventory.SetHeight(_baseRows);
        if (InventoryGui.instance != null)
        {
            InventoryGui.instance.SetInventorySize(_baseRows);
        }
        inventory.Changed(false, false);
        // Clearing the player makes Active false, so every slot check stops applying.
        _player = null;
        Plugin.Log.LogInfo("[EquipmentSlots] Slot row removed; worn items moved back into the inventory.");
        return true;
    }

    /// <summary>
    /// Puts items standing below the given rows back onto the normal ones, bottom row first, for when an equipment row is
    /// being removed. False once there is no free cell left, with the items not yet moved left where they are.
    /// </summary>
    public static bool RescueStranded(Player player, int rows)
    {
        Inventory inventory = player.m_inventory;
        List<ItemDrop.ItemData> stranded = new();
        foreach (ItemDrop.ItemData item in inventory.GetAllItems())
        {
            if (item.m_gridPos.y >= rows)
            {
                stranded.Add(item);
            }
        }

        if (stranded.Count == 0)
        {
            return true;
        }

        // Unlike Remove, this moves as many items as fit and leaves the rest where they are.
        bool fits = true;
        foreach (ItemDrop.ItemData item in stranded)
        {
            Vector2i target = FindFreeCell(inventory, rows);
            if (target.x < 0)
            {
                fits = false;
                break;
            }
            item.m_gridPos = target;
        }

        Plugin.Log.LogInfo($"[EquipmentSlots] {stranded.Count} item(s) from the equipment slots " + (fits ? "moved into the inventory." : "kept in an extra row (no room)."));
        return fits;
    }

    private static Vector2i FindFreeCell(Inventory inventory, int rows)
    {
        // Scans the bottom row first, left to right, within the first rows rows only.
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
        int occupied = 0;
        foreach (ItemDrop.ItemData item in inventory.GetAllItems())
        {
            if (item.m_gridPos.y < rows)
            {
                occupied++;
            }
        }
        // The same count as FreeNormalCells, but for a given row count instead of the normal rows.
        return inventory.GetWidth() * rows - occupied;
    }
}
