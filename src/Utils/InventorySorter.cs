/*
 * Orders a band of inventory rows and tops up carried stacks from chests. Sort gathers the movable
 * items in the band, folds partial stacks into earlier ones of the same type, and sorts what is
 * left with Compare and KindOrder. It then writes new grid positions row by row around the fixed
 * cells. RestockFromChests first fills stacks from chests this game is in charge of, then asks
 * ChestHandover for chests held elsewhere that still have something wanted, restocking from each
 * as it arrives. The _restocking flag is set when a request starts and cleared by its completion
 * callback, so a second restock is ignored until the first one finishes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ValheimPureQoLModPack.Utils
{
    // A button that puts the player's items in order, and one that tops up what they are
    // carrying from nearby chests.
    //
    // Sorting merges piles of the same thing as far as they may go, then lays the items
    // out in order, leaving fixed cells where they are.

    public static class InventorySorter
    {
        public const int HotbarRows = 1;

        // Set while other players' chests are being asked for their items.
        static bool _restocking;

        // fixedCell marks positions that must not be moved or have other items placed into them.
        public static void Sort(Inventory inventory, int firstRow, int endRow,
                                Func<int, int, bool> fixedCell = null)
        {
            int width = inventory.GetWidth();

            // The fixed cells, as grid positions.
            var fixedSet = new HashSet<Vector2i>();
            // Fixed cells are collected only inside the band; the set both keeps items in place
            // and stops the new layout from landing on those cells.
            if (fixedCell != null)
            {
                for (int y = firstRow; y < endRow; y++)
                    for (int x = 0; x < width; x++)
                        if (fixedCell(x, y)) fixedSet.Add(new Vector2i(x, y));
            }

            var items = new List<ItemDrop.ItemData>();
            // Items outside rows firstRow to endRow - 1, or sitting on a fixed cell, are not
            // touched at all and keep their positions.
            foreach (var item in inventory.m_inventory)
            {
                if (item.m_gridPos.y >= firstRow && item.m_gridPos.y < endRow &&
                    !fixedSet.Contains(item.m_gridPos))
                    items.Add(item);
            }
            if (items.Count == 0) return;

            // Equipped items go first, so they are already in sorted before any loose stack looks
            // for one to merge into. An equipped stack of the same type can therefore be filled
            // up, while equipped items never give up their own count.
            items.Sort((a, b) => b.m_equipped.CompareTo(a.m_equipped));

            var sorted = new List<ItemDrop.ItemData>();
            foreach (var item in items)
            {
                // Only unequipped stackable items are merged, each poured into earlier stacks of
                // the same type that have room. With a maximum of 50, a pile of 30 is kept; a pile
                // of 40 then gives 20 to it, making 50, and its remaining 20 stays as its own
                // pile.
                if (!item.m_equipped && item.m_shared.m_maxStackSize > 1)
                {
                    foreach (var into in sorted)
                    {
                        int room = into.m_shared.m_maxStackSize - into.m_stack;
                        if (room <= 0 || !into.IsSameType(item)) continue;
                        int moved = Mathf.Min(room, item.m_stack);
                        into.m_stack += moved;
                        item.m_stack -= moved;
                        if (item.m_stack <= 0) break;
                    }
                    if (item.m_stack <= 0)
                    {
                        // A pile emptied by merging is removed from the inventory itself, not just
                        // skipped, so it does not stay behind at its old position.
                        inventory.m_inventory.Remove(item);
                        continue;
                    }
                }
                sorted.Add(item);
            }

            // Compare decides the final order, so the order left by the equipped-first sort above
            // does not carry over.
            sorted.Sort(Compare);

            // cell counts positions row by row from the start of the band; with width 8 and
            // firstRow 1, cell 9 is column 1 of row 2. Fixed cells are stepped over, so an item
            // never lands on one.
            int cell = 0;
            foreach (var item in sorted)
            {
                while (fixedSet.Contains(new Vector2i(cell % width, firstRow + cell / width))) cell++;
                item.m_gridPos = new Vector2i(cell % width, firstRow + cell / width);
                cell++;
            }
            // Signals the change once, after every position and count has been set.
            inventory.Changed(false, false);
        }

        // The player's entry point. Chests this game is in charge of are restocked from
        // at once; the others are asked for first, and one message sums up the answers.
        public static void RestockFromChests(Player player, IList<Container> chests)
        {
            // A restock started while an earlier request is still waiting for answers does
            // nothing.
            if (_restocking) return;

            // Chests this game is in charge of are emptied into the player's stacks straight away;
            // any records whether that moved something.
            bool any = Restock(player, chests);

            var remote = new List<Container>();
            foreach (var chest in chests)
            {
                // Only chests held by another game that contain something the player can still top
                // up are asked for.
                if (!ChestHandover.InCharge(chest) && Wants(player, chest)) remote.Add(chest);
            }

            if (remote.Count == 0)
            {
                // With no chest to ask for, the message depends only on the local pass.
                if (!any) player.Message(MessageHud.MessageType.Center, ModLocalization.Get("qol_restock_nothing"));
                return;
            }

            // Set before Request and cleared in its completion callback. The per-chest callback
            // restocks from each chest once it is handed over and ORs the result into any, which
            // the completion callback then reads.
            _restocking = true;
            ChestHandover.Request(remote, player.GetPlayerID(),
                delegate(Container chest) { any |= Restock(player, new[] { chest }); },
                delegate(ChestHandover.Batch batch)
                {
                    _restocking = false;
                    // One centre message sums up the batch. Unanswered chests take precedence over
                    // chests in use, and the nothing-to-take message appears only when no chest,
                    // local or handed over, gave anything.
                    if (batch.Unanswered > 0) player.Message(MessageHud.MessageType.Center,
                        ModLocalization.Get("qol_restock_unreliable"));
                    else if (batch.Refused > 0) player.Message(MessageHud.MessageType.Center, "$msg_inuse");
                    else if (!any) player.Message(MessageHud.MessageType.Center, ModLocalization.Get("qol_restock_nothing"));

                    Plugin.Log.LogInfo($"[Restock] Asked other players' games for {batch.Asked} chest(s): {batch.Refused} in use there, {batch.Unanswered} not handed over.");
                });
        }

        // Whether a chest holds anything matching a stack the player could top up.
        static bool Wants(Player player, Container container)
        {
            // A chest with a null inventory counts as holding nothing.
            var theirs = container.GetInventory();
            if (theirs == null) return false;

            foreach (var item in player.GetInventory().GetAllItems())
            {
                // Full stacks are skipped, as are items that are not stackable consumables or
                // ammunition. The first stored item of the same type is enough to answer yes.
                if (!IsRestockable(item) || item.m_stack >= item.m_shared.m_maxStackSize) continue;

                foreach (var stored in theirs.GetAllItems())
                {
                    if (stored.IsSameType(item)) return true;
                }
            }
            return false;
        }

        // Returns whether anything was moved.
        public static bool Restock(Player player, IList<Container> chests)
        {
            // taken and icons are keyed by the item's unlocalized shared name, so two carried
            // stacks of the same item add into one total and one message.
            var inventory = player.GetInventory();
            var taken = new Dictionary<string, int>();
            var icons = new Dictionary<string, Sprite>();
            var touched = new HashSet<Container>();

            // For each carried restockable stack, room is how far it is below its maximum. Chests
            // are tried in the order given and the search stops once the stack is full. A stack of
            // 80 with a maximum of 100 has room 20; a chest holding 15 and 30 of it gives all 15,
            // then 5 of the 30.
            foreach (var item in inventory.GetAllItems())
            {
                if (!IsRestockable(item)) continue;
                int room = item.m_shared.m_maxStackSize - item.m_stack;
                if (room <= 0) continue;

                foreach (var chest in chests)
                {
                    if (room <= 0) break;
                    var theirs = chest.GetInventory();
                    // Chests this game is not in charge of are skipped here; RestockFromChests
                    // asks for those first and calls back with each one.
                    if (theirs == null || !ChestHandover.InCharge(chest)) continue;

                    // The chest's items are copied to a new list first, because RemoveItem changes
                    // the chest's own collection while it is being walked.
                    foreach (var stored in new List<ItemDrop.ItemData>(theirs.GetAllItems()))
                    {
                        if (!stored.IsSameType(item)) continue;
                        int moved = Mathf.Min(room, stored.m_stack);
                        theirs.RemoveItem(stored, moved);
                        item.m_stack += moved;
                        room -= moved;
                        // Only chests that something was taken from are saved afterwards.
                        touched.Add(chest);

                        string key = item.m_shared.m_name;
                        int count;
                        taken.TryGetValue(key, out count);
                        taken[key] = count + moved;
                        icons[key] = item.GetIcon();
                        if (room <= 0) break;
                    }
                }
            }

            // If nothing moved, there is no save, no change notice and no message.
            if (taken.Count == 0) return false;

            foreach (var chest in touched) chest.Save();
            inventory.Changed(false, false);

            // One top-left message per item name, with the total taken from all chests and the
            // icon of the player's stack.
            foreach (var name in taken)
            {
                player.Message(MessageHud.MessageType.TopLeft,
                    ModLocalization.Get("qol_restock_taken", Localization.instance.Localize(name.Key)), name.Value, icons[name.Key]);
            }
            return true;
        }

        // Stackable consumables and ammunition.
        static bool IsRestockable(ItemDrop.ItemData item)
        {
            // The maxStackSize test keeps out single items even when they are of these types.
            return item.m_shared.m_maxStackSize > 1 && (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable ||
                   item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo ||
                   item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.AmmoNonEquipable);
        }

        /// <summary>
        /// Orders items by KindOrder group, then by localized name ignoring case in the current
        /// culture, then higher quality first, then the fuller stack. For two same-quality stacks
        /// of the same arrows holding 30 and 70, the 70 comes first.
        /// </summary>
        static int Compare(ItemDrop.ItemData a, ItemDrop.ItemData b)
        {
            int kind = KindOrder(a).CompareTo(KindOrder(b));
            if (kind != 0) return kind;

            int name = string.Compare(
                Localization.instance.Localize(a.m_shared.m_name),
                Localization.instance.Localize(b.m_shared.m_name),
                StringComparison.CurrentCultureIgnoreCase);
            if (name != 0) return name;

            // Higher quality first, then the fuller stack.
            int quality = b.m_quality.CompareTo(a.m_quality);
            if (quality != 0) return quality;
            return b.m_stack.CompareTo(a.m_stack);
        }

        // Weapons, shields, tools, torches, ammunition, armour, utility items, trinkets,
        // food, fish, materials, trophies, then everything else.
        static int KindOrder(ItemDrop.ItemData item)
        {
            // Any item type not listed falls into 12 and sorts last; several weapon types share
            // group 0, and the armour slots share group 5.
            switch (item.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.Bow:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.Attach_Atgeir:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                    return 0;
                case ItemDrop.ItemData.ItemType.Shield: return 1;
                case ItemDrop.ItemData.ItemType.Tool: return 2;
                case ItemDrop.ItemData.ItemType.Torch: return 3;
                case ItemDrop.ItemData.ItemType.Ammo:
                case ItemDrop.ItemData.ItemType.AmmoNonEquipable:
                    return 4;
                case ItemDrop.ItemData.ItemType.Helmet:
                case ItemDrop.ItemData.ItemType.Chest:
                case ItemDrop.ItemData.ItemType.Legs:
                case ItemDrop.ItemData.ItemType.Hands:
                case ItemDrop.ItemData.ItemType.Shoulder:
                    return 5;
                case ItemDrop.ItemData.ItemType.Utility: return 6;
                case ItemDrop.ItemData.ItemType.Trinket: return 7;
                case ItemDrop.ItemData.ItemType.Consumable: return 8;
                case ItemDrop.ItemData.ItemType.Fish: return 9;
                case ItemDrop.ItemData.ItemType.Material: return 10;
                case ItemDrop.ItemData.ItemType.Trophy: return 11;
                default: return 12;
            }
        }
    }
}
