/*
 * Moves items from the player's inventory into nearby containers and reports what happened per
 * item name. DoQuickStack gets the containers from GetNearbyContainers, filters the items, then
 * offers each item to the containers in order until nothing of it is left. RemainingStack is read
 * before and after each MoveItemToThis, and the difference is added to the moved or held-back
 * counts. It then posts one top-left line per name, and a center message only when nothing moved
 * and nothing was held back. When `only` is given, Picked chooses the items; otherwise the hotbar
 * row and locked items are left alone.
 */
using System.Collections.Generic;
using UnityEngine;
using static ValheimPureQoLModPack.Utils.ContainerHelper;

namespace ValheimPureQoLModPack.Utils
{
    public static class QuickStackHelper
    {
        /// <summary>
        /// Row 0 of the inventory grid is treated as the hotbar.
        /// </summary>
        private const int HotbarRow = 0;

        // Counts what stayed behind: a stack moved whole is gone from the inventory,
        // so the pair - before and after each move - is the difference a message needs.
        private static int RemainingStack(Inventory inv, ItemDrop.ItemData item)
        {
            // When the stack was taken whole the item leaves the inventory, so 0 is returned
            // instead of its stale m_stack. Example: 20 held, a chest takes 15, then 5 remain and
            // 15 count as moved.
            return !inv.ContainsItem(item) ? 0 : item.m_stack;
        }

        private static void Add(Dictionary<string, int> counts, string key, int amount)
        {
            // TryGetValue leaves current at 0 for a missing key, so the first Add simply stores
            // the amount.
            counts.TryGetValue(key, out var current);
            counts[key] = current + amount;
        }

        // The named item itself, plus every stack of the same item outside the hotbar.
        private static bool Picked(ItemDrop.ItemData item, ItemDrop.ItemData only)
        {
            // The named item passes even when it sits on the hotbar. Locks are not checked on this
            // path.
            return item == only || (item.m_gridPos.y != HotbarRow && item.m_shared.m_name == only.m_shared.m_name);
        }

        public static void DoQuickStack(Player player, ItemDrop.ItemData only = null)
        {
            if (player == null)
            {
                return;
            }

            var inventory = player.GetInventory();
            if (inventory == null)
            {
                return;
            }

            var containers = GetNearbyContainers(player.transform.position, Plugin.QuickStackRange.Value,
                                                 player.GetPlayerID());
            if (containers == null || containers.Count == 0)
            {
                player.Message(MessageHud.MessageType.Center, ModLocalization.Get("qol_quickstack_nochests"));
                return;
            }

            var onlyExistingStacks = Plugin.QuickStackOnlyExistingStacks.Value;
            // A snapshot, so stacks leaving the inventory during the moves do not disturb the loop
            // over it.
            var itemsToRemove = new List<ItemDrop.ItemData>(inventory.GetAllItems());
            // Sums moved item amounts, not whole stacks.
            var movedStacks = 0;

            // What was moved, and what had to stay behind, both per item name.
            var movedByName = new Dictionary<string, int>();
            var heldByName = new Dictionary<string, int>();
            var iconByName = new Dictionary<string, Sprite>();

            foreach (var item in itemsToRemove)
            {
                // Equipped items and the equipment slot rows never move.
                if (item == null || item.m_equipped || EquipmentSlots.IsSlotCell(inventory, item.m_gridPos.y))
                {
                    continue;
                }

                if (only != null ? !Picked(item, only) : item.m_gridPos.y == HotbarRow || QuickStackLocks.IsLocked(item))
                {
                    continue;
                }

                var name = item.m_shared.m_name;
                var anyAccepted = false;
                foreach (var container in containers)
                {
                    // Checked before each container, so a stack emptied by an earlier chest ends
                    // the loop.
                    if (RemainingStack(inventory, item) <= 0)
                    {
                        break;
                    }

                    var chestInv = container.GetInventory();
                    if (chestInv == null)
                    {
                        continue;
                    }

                    // A chest skipped here does not count as accepting the item.
                    if (onlyExistingStacks && chestInv.CountItems(name) <= 0)
                    {
                        continue;
                    }

                    // Set even if this chest then has no room, so that later leftovers get
                    // reported.
                    anyAccepted = true;
                    var held = RemainingStack(inventory, item);
                    chestInv.MoveItemToThis(inventory, item);
                    var moved = held - RemainingStack(inventory, item);
                    if (moved > 0)
                    {
                        // Saved only when something actually arrived.
                        container.Save();
                        movedStacks += moved;
                        Add(movedByName, name, moved);
                        iconByName[name] = item.GetIcon();
                    }
                }

                // An item no chest of the run would take stays where it is; saying so is
                // what tells the player a missing half-stack is "nothing fit" rather than
                // a failure to register the keypress.
                var stillHeld = RemainingStack(inventory, item);
                // Leftovers are reported only when at least one chest was tried. An item filtered
                // out of every chest is silent.
                if (anyAccepted && stillHeld > 0)
                {
                    Add(heldByName, name, stillHeld);
                    iconByName[name] = item.GetIcon();
                }
            }

            // One line per item name, the vanilla "Added N <item>" shape.
            foreach (var entry in movedByName)
            {
                player.Message(MessageHud.MessageType.TopLeft,
                               ModLocalization.Get("qol_quickstack_stored",
                                                   Localization.instance.Localize(entry.Key)),
                               entry.Value, iconByName[entry.Key]);
            }

            foreach (var entry in heldByName)
            {
                player.Message(MessageHud.MessageType.TopLeft,
                               ModLocalization.Get("qol_quickstack_noroom",
                                                   Localization.instance.Localize(entry.Key)),
                               entry.Value, iconByName[entry.Key]);
            }

            // Held-back lines already explain the outcome, so "nothing" is shown only when both
            // counts are empty.
            if (movedStacks > 0)
            {
                Plugin.Log.LogInfo(
                    $"[QuickStack] Moved {movedStacks} item(s) from {player.GetPlayerName()} into {containers.Count} nearby chest(s).");
            }
            else if (heldByName.Count == 0)
            {
                player.Message(MessageHud.MessageType.Center, ModLocalization.Get("qol_quickstack_nothing"));
            }
        }
    }
}
