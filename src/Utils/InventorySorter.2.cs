using System;
using System.Collections.Generic;
using UnityEngine;

// Inventory reordering: a reorder that keeps every item, and optionally a restock
// taken from nearby chests.
namespace ValheimPureQoLModPack.Utils
{
    // Inventory reordering: sorts the stored items of a range of grid rows, leaving
    // cells the caller blocks untouched.
    public static class InventorySorter
    {
        // Number of rows making up the player hotbar.
        public const int HotbarRows = 1;

        // Reorders the stored items of rows [firstRow, endRow) with a top to bottom,
        // left to right fill.
        //
        // Apart from merged stacks, the sort only remaps gridPos, so the order
        // changes but the items stay. The fixedCell predicate gives the slots the
        // caller refuses to move. Items in non movable cells stay exactly where they
        // are, and the movable ones are packed around them.
        //
        // Same material stacks get merged first: each is folded into the earliest
        // stack of the pool that still has room, and a stack emptied this way is
        // removed from the inventory.
        /// <summary>
        /// Sorts the container grid by category and name.
        /// </summary>
        public static void Sort(
            Inventory inventory,
            int firstRow,
            int endRow,
            Func<int, int, bool> fixedCell = null)
        {
            // The width turns a running cell index into x and y, so every row in the range is
            // treated as a full row of this width.
            int width = inventory.GetWidth();

            // 1 gather: collect the movable slots and what is in them.
            var fixedSlots = new HashSet<Vector2i>();
            // A null predicate blocks no cell, so every item in the row range can move.
            if (fixedCell != null)
            {
                for (int y = firstRow; y < endRow; y++)
                {
                    for (int x = 0; x < width; x++)
                    {
                        if (fixedCell(x, y))
                        {
                            fixedSlots.Add(new Vector2i(x, y));
                        }
                    }
                }
            }

            var items = new List<ItemDrop.ItemData>();
            // Only items inside [firstRow, endRow) and outside blocked cells are gathered, so
            // items in other rows and blocked cells keep their gridPos.
            foreach (ItemDrop.ItemData item in inventory.m_inventory)
            {
                if (item.m_gridPos.y >= firstRow && item.m_gridPos.y < endRow
                    && !fixedSlots.Contains(item.m_gridPos))
                {
                    items.Add(item);
                }
            }

            // With no movable item there is nothing to merge, place or report as changed.
            if (items.Count == 0)
            {
                return; // nothing to gather, and an empty inventory has nothing to pack either
            }

            // 2 merge same material stacks into the sortable pool.
            //
            // Equipped items come first and are never folded into another stack.
            // Every other stackable item is folded into the earliest stack of its
            // type in the pool that still has room, until its own stack is empty.
            items.Sort(
                (a, b) => b.m_equipped.CompareTo(a.m_equipped));

            // The pool holds the stacks that survive merging. A stack can only be folded into
            // stacks added before it, which is what makes the target the earliest one with room.
            var pool = new List<ItemDrop.ItemData>();
            foreach (ItemDrop.ItemData take in items)
            {
                // Only the taking side checks m_equipped, so an equipped stack already in the pool
                // can still receive from later stacks.
                if (!take.m_equipped && take.m_shared.m_maxStackSize > 1)
                {
                    foreach (ItemDrop.ItemData stack in pool)
                    {
                        // For example, a max of 50 with 30 held leaves 20 of room. Full stacks are
                        // passed over.
                        int room = stack.m_shared.m_maxStackSize - stack.m_stack;
                        if (room <= 0 || !stack.IsSameType(take))
                        {
                            continue;
                        }

                        // For example, taking 35 into 20 of room moves 20 and leaves 15, which
                        // goes on to the next matching stack.
                        int move = Mathf.Min(room, take.m_stack);
                        stack.m_stack += move;
                        take.m_stack -= move;
                        if (take.m_stack <= 0)
                        {
                            break;
                        }
                    }

                    // An emptied stack leaves the inventory and never joins the pool, so it gets
                    // no cell.
                    if (take.m_stack <= 0)
                    {
                        inventory.m_inventory.Remove(take);
                        continue;
                    }
                }

                pool.Add(take);
            }

            // 3 a single sort: category, name, quality, stack.
            pool.Sort(Compare);

            // 4 refill row by row, skipping the blocked cells.
            int next = 0;
            foreach (ItemDrop.ItemData item in pool)
            {
                // The index counts cells from the start of firstRow and skips blocked ones. For
                // example, with a width of 8, index 10 is (2, firstRow + 1).
                while (fixedSlots.Contains(new Vector2i(next % width, firstRow + (next / width))))
                {
                    next++;
                }

                item.m_gridPos = new Vector2i(next % width, firstRow + (next / width));
                next++;
            }

            // A single change notification is sent after all merges and moves.
            inventory.Changed(false, false);
        }

        // Tops up the player's restockable stacks from the given chests: for every
        // such stack that is not already full, takes the same item out of the
        // chests until it is full or they run out. Returns false when nothing was
        // taken.
        /// <summary>
        /// Tops up the inventory's materials from chests.
        /// </summary>
        public static bool Restock(Player player, IList<Container> chests)
        {
            Inventory inventory = player.GetInventory();
            var taken = new Dictionary<string, int>(); // item name, amount moved
            var icons = new Dictionary<string, Sprite>();
            var changedChests = new HashSet<Container>();

            // Only m_stack changes during this loop, and the player's item list itself is left as
            // it is.
            foreach (ItemDrop.ItemData mine in inventory.GetAllItems())
            {
                if (!IsRestockable(mine))
                {
                    continue;
                }

                // For example, a max of 20 with 14 held leaves 6 missing.
                int missing = mine.m_shared.m_maxStackSize - mine.m_stack;
                if (missing <= 0)
                {
                    continue;
                }

                foreach (Container chest in chests)
                {
                    if (missing <= 0)
                    {
                        break;
                    }

                    Inventory store = chest.GetInventory();
                    if (store == null)
                    {
                        continue;
                    }

                    // The loop walks over a copy, because RemoveItem can take an emptied stack out
                    // of the chest's list while it is being iterated.
                    foreach (ItemDrop.ItemData stored
                        in new List<ItemDrop.ItemData>(store.GetAllItems()))
                    {
                        if (!stored.IsSameType(mine))
                        {
                            continue;
                        }

                        int move = Mathf.Min(missing, stored.m_stack);
                        store.RemoveItem(stored, move); // removes from the chest
                        mine.m_stack += move;
                        missing -= move;
                        changedChests.Add(chest);

                        string name = mine.m_shared.m_name;
                        // A name not yet in the map reads as 0, so amounts from several chests and
                        // stacks add up per name.
                        taken.TryGetValue(name, out int sofar);
                        taken[name] = sofar + move;
                        // One icon per name is kept for the pickup message.
                        icons[name] = mine.GetIcon();
                        if (missing <= 0)
                        {
                            break;
                        }
                    }
                }
            }

            // When nothing moved, no chest is saved, no change is sent and no message is shown.
            if (taken.Count == 0)
            {
                return false;
            }

            // Each chest is saved once, however many stacks were taken from it.
            foreach (Container chest in changedChests)
            {
                chest.Save();
            }

            inventory.Changed(false, false);
            // One message per item name, carrying the total taken from all chests.
            foreach (KeyValuePair<string, int> pickup in taken)
            {
                player.Message(
                    MessageHud.MessageType.TopLeft,
                    ModLocalization.Get(
                        "qol_restock_taken",
                        Localization.instance.Localize(pickup.Key)),
                    pickup.Value,
                    icons[pickup.Key]);
            }

            return true;
        }

        // Stacks worth topping up: consumables and ammo.
        /// <summary>
        /// True if the item type can be restocked, otherwise false.
        /// </summary>
        private static bool IsRestockable(ItemDrop.ItemData item)
        {
            // Single items are never restocked, even when they are consumables or ammo.
            if (item.m_shared.m_maxStackSize <= 1)
            {
                return false;
            }

            switch (item.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.Consumable:
                case ItemDrop.ItemData.ItemType.Ammo:
                case ItemDrop.ItemData.ItemType.AmmoNonEquipable:
                    return true;

                default:
                    return false;
            }
        }

        // Category order, then name, then highest quality, then biggest stack first.
        /// <summary>
        /// Compares two items for the sort comparison.
        /// </summary>
        private static int Compare(ItemDrop.ItemData a, ItemDrop.ItemData b)
        {
            int byKind = KindOrder(a).CompareTo(KindOrder(b));
            if (byKind != 0)
            {
                return byKind;
            }

            // Names are compared after localization, so the order follows the current language.
            int byName = string.Compare(
                Localization.instance.Localize(a.m_shared.m_name),
                Localization.instance.Localize(b.m_shared.m_name),
                StringComparison.CurrentCultureIgnoreCase);
            if (byName != 0)
            {
                return byName;
            }

            // The operands are reversed so that higher quality comes first.
            int byQuality = b.m_quality.CompareTo(a.m_quality);
            if (byQuality != 0)
            {
                return byQuality;
            }

            // The operands are reversed so that bigger stacks come first.
            return b.m_stack.CompareTo(a.m_stack);
        }

        // The category bands the sort groups by, in reading order.
        /// <summary>
        /// Gets the item's kind order for sorting.
        /// </summary>
        private static int KindOrder(ItemDrop.ItemData item)
        {
            switch (item.m_shared.m_itemType)
            {
                // Weapons.
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.Bow:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.Attach_Atgeir:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                    return 0;
                case ItemDrop.ItemData.ItemType.Shield:
                    return 1;
                case ItemDrop.ItemData.ItemType.Tool:
                    return 2;
                case ItemDrop.ItemData.ItemType.Torch:
                    return 3;
                case ItemDrop.ItemData.ItemType.Ammo:
                case ItemDrop.ItemData.ItemType.AmmoNonEquipable:
                    return 4; // ammo
                case ItemDrop.ItemData.ItemType.Helmet:
                case ItemDrop.ItemData.ItemType.Chest:
                case ItemDrop.ItemData.ItemType.Legs:
                case ItemDrop.ItemData.ItemType.Hands:
                case ItemDrop.ItemData.ItemType.Shoulder:
                    return 5; // armor
                case ItemDrop.ItemData.ItemType.Utility:
                    return 6;
                case ItemDrop.ItemData.ItemType.Trinket:
                    return 7;
                case ItemDrop.ItemData.ItemType.Consumable:
                    return 8; // food and potions
                case ItemDrop.ItemData.ItemType.Fish:
                    return 9;
                case ItemDrop.ItemData.ItemType.Material:
                    return 10;
                case ItemDrop.ItemData.ItemType.Trophy:
                    return 11;
                default:
                    return 12;
            }
        }
    }
}
