/*
 * Holds ctrl+clicked crafts in a first-in, first-out queue and feeds them to the inventory screen
 * one at a time. Enqueue records the selected recipe, upgrade item, variant and multi-craft flag,
 * and ties the queue to the current station. When the screen's craft timer is idle, TryStartNext
 * checks that the station is unchanged and re-validates the next entry. It then writes the entry
 * into the screen's craft fields and sets the timer to 0. An entry that fails validation is
 * dropped, not retried.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ValheimPureQoLModPack.Utils;

/// <summary>
/// Ctrl+click crafting queue, planning crafts one after another without watching the crafting timer.
/// Crafting refuses new work while the game's own timer is running, so the queue holds a press there and
/// starts it as soon as the timer clears. The whole queue is dropped when the crafting station changes.
/// </summary>
public static class CraftingQueue
{
    /// <summary>One queued craft, as chosen when it was ctrl+clicked.</summary>
    private class Entry
    {
        public Recipe Recipe;
        public ItemDrop.ItemData UpgradeItem;
        public int Variant;
        /// <summary>
        /// Whether the multi-craft button was held when queuing; always false for upgrades.
        /// </summary>
        public bool Multi;
    }

    /// <summary>The crafting station the queue was filled at; null for hand crafting.</summary>
    private static CraftingStation _station;
    private static readonly Queue<Entry> _queue = new();

    /// <summary>How many crafts are waiting behind the one in progress.</summary>
    public static int Count => _queue.Count;

    /// <summary>Queues the selected recipe, keeping the selection so the same item can be ordered again and again.</summary>
    public static void Enqueue(InventoryGui gui, Player player)
    {
        if (gui == null || player == null)
        {
            return;
        }

        Recipe recipe = gui.m_selectedRecipe.Recipe;
        if (recipe == null)
        {
            return;
        }

        CraftingStation station = player.GetCurrentCraftingStation();
        // A press at a different station, or at none, discards everything queued elsewhere before
        // the new entry is added.
        if (_station != station)
        {
            _queue.Clear();
            _station = station;
        }

        ItemDrop.ItemData upgradeItem = gui.m_selectedRecipe.ItemData;
        // Multi is read from the buttons at enqueue time, so the buttons held when the craft
        // starts do not matter.
        _queue.Enqueue(new Entry
        {
            Recipe = recipe,
            UpgradeItem = upgradeItem,
            Variant = gui.m_selectedVariant,
            Multi = upgradeItem == null && (ZInput.GetButton("AltPlace") || ZInput.GetButton("JoyLStick")),
        });

        string name = Localization.instance.Localize(recipe.m_item.m_itemData.m_shared.m_name);
        // The count shown includes the entry just added.
        player.Message(MessageHud.MessageType.TopLeft, ModLocalization.Get("qol_queue_added", name, _queue.Count.ToString()));
    }

    /// <summary>Drops every queued craft, optionally telling the player.</summary>
    public static void Clear(Player player, bool announce)
    {
        // When nothing is queued, no message is shown either.
        if (_queue.Count == 0)
        {
            return;
        }

        _queue.Clear();
        if (announce && player != null)
        {
            player.Message(MessageHud.MessageType.TopLeft, ModLocalization.Get("qol_queue_cleared"));
        }
    }

    /// <summary>Starts the next queued craft once the previous one has finished; anything the world no longer allows is skipped with a message.</summary>
    public static void TryStartNext(InventoryGui gui, Player player)
    {
        // The queue waits while m_craftTimer is 0 or more; only a negative value lets the next
        // craft start.
        if (_queue.Count == 0 || gui.m_craftTimer >= 0f || player == null)
        {
            return;
        }

        CraftingStation station = player.GetCurrentCraftingStation();
        if (station != _station)
        {
            // Moving to another station, or away from one, drops the queue with a message instead
            // of crafting somewhere else.
            Clear(player, true);
            return;
        }

        // The entry is dequeued before validation, so a failing entry is gone and the next one
        // waits for the following call.
        Entry entry = _queue.Dequeue();
        string error = Validate(gui, player, station, entry);
        if (error != null)
        {
            string name = Localization.instance.Localize(entry.Recipe.m_item.m_itemData.m_shared.m_name);
            player.Message(MessageHud.MessageType.Center, ModLocalization.Get("qol_queue_skipped", name, Localization.instance.Localize(error)));
            return;
        }

        gui.m_craftRecipe = entry.Recipe;
        gui.m_craftUpgradeItem = entry.UpgradeItem;
        gui.m_craftVariant = entry.Variant;
        gui.m_multiCrafting = entry.Multi;
        // Setting 0 starts the timer, so later calls return early until it drops below 0 again.
        gui.m_craftTimer = 0f;

        // The station's effect for a recipe that needs one, the hand-crafting effect otherwise.
        if (entry.Recipe.m_craftingStation != null)
        {
            if (station != null)
            {
                station.m_craftItemEffects.Create(player.transform.position, Quaternion.identity);
            }
        }
        else
        {
            gui.m_craftItemEffects.Create(player.transform.position, Quaternion.identity);
        }
    }

    /// <summary>Re-checks a queued craft the way the game would before letting the press pass; returns the reason it cannot run, or null.</summary>
    private static string Validate(InventoryGui gui, Player player, CraftingStation station, Entry entry)
    {
        Inventory inventory = player.GetInventory();
        // An upgrade is checked one level above the item's quality: an item at quality 2 is
        // checked as quality 3. A new craft uses quality 1.
        int quality = entry.UpgradeItem == null ? 1 : entry.UpgradeItem.m_quality + 1;
        // Multi-crafts check requirements and space for the screen's multi-craft amount as it is
        // now, not as it was at enqueue time.
        int times = entry.Multi ? gui.m_multiCraftAmount : 1;

        if (entry.UpgradeItem != null && !inventory.ContainsItem(entry.UpgradeItem))
        {
            return "$qol_queue_itemgone";
        }
        if (quality > entry.Recipe.m_item.m_itemData.m_shared.m_maxQuality)
        {
            return "$inventory_maxquality";
        }
        // The no-cost cheat and the no-workbench world key both skip the material check.
        if (!player.NoCostCheat() && !ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoWorkbench) && !player.HaveRequirements(entry.Recipe, false, quality, times))
        {
            return "$msg_missingrequirement";
        }
        if (entry.Recipe.GetRequiredStation(quality) != null && (station == null || !station.CheckUsable(player, false)))
        {
            return "$msg_missingstation";
        }
        int amount = entry.Recipe.GetAmount(quality, out _, out _, times);
        // An upgrade changes an existing item, so only new items are checked for room.
        if (entry.UpgradeItem == null && !inventory.CanAddItem(entry.Recipe.m_item.gameObject, amount))
        {
            return "$inventory_full";
        }
        return null;
    }
}
