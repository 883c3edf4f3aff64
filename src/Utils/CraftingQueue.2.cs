using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ValheimPureQoLModPack.Utils
{
    /// <summary>
    /// Pressing craft while a craft is running queues the selected recipe; queued crafts start
    /// one after another. The queue belongs to one crafting station - using another station
    /// empties it.
    /// </summary>
    public static class CraftingQueue
    {
        private class Entry
        {
            public Recipe Recipe;
            public ItemDrop.ItemData UpgradeItem;
            public int Variant;
            public bool Multi;
        }

        private static readonly Queue<Entry> _queue = new Queue<Entry>();
        private static CraftingStation _station;

        public static int Count
        {
            get { return _queue.Count; }
        }

        // Queues the selected recipe; a message states the entry's position.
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
            // A different station, or none at all, drops entries that were queued elsewhere.
            if (_station != station)
            {
                _queue.Clear();
                _station = station;
            }
            ItemDrop.ItemData upgradeItem = gui.m_selectedRecipe.ItemData;
            _queue.Enqueue(new Entry
            {
                Recipe = recipe,
                UpgradeItem = upgradeItem,
                Variant = gui.m_selectedVariant,
                // Upgrades are never multi-crafted.
                Multi = upgradeItem == null && (ZInput.GetButton("AltPlace") || ZInput.GetButton("JoyLStick"))
            });
            string name = Localization.instance.Localize(recipe.m_item.m_itemData.m_shared.m_name);
            // The position shown is the queue length after adding, so the first entry shows 1.
            player.Message(MessageHud.MessageType.TopLeft, ModLocalization.Get("qol_queue_added", name, _queue.Count.ToString()));
        }

        // Does nothing when the queue is already empty.
        public static void Clear(Player player, bool announce)
        {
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

        // Starts the next queued craft once no craft is running; an entry that no longer passes
        // the checks is skipped with a message. Leaving the station clears the queue.
        public static void TryStartNext(InventoryGui gui, Player player)
        {
            // A craft timer of 0 or more means a craft is still running; the next entry waits for
            // it.
            if (_queue.Count == 0 || gui.m_craftTimer >= 0f || player == null)
            {
                return;
            }
            CraftingStation station = player.GetCurrentCraftingStation();
            if (station != _station)
            {
                Clear(player, true);
                return;
            }
            // The entry is dequeued before checking, so a failing entry is dropped rather than
            // retried.
            Entry entry = _queue.Dequeue();
            string failure = Validate(gui, player, station, entry);
            if (failure != null)
            {
                string name = Localization.instance.Localize(entry.Recipe.m_item.m_itemData.m_shared.m_name);
                player.Message(MessageHud.MessageType.Center, ModLocalization.Get("qol_queue_skipped", name, Localization.instance.Localize(failure)));
                // Only one entry is tried per call; the next one waits for a later call.
                return;
            }
            gui.m_craftRecipe = entry.Recipe;
            gui.m_craftUpgradeItem = entry.UpgradeItem;
            gui.m_craftVariant = entry.Variant;
            gui.m_multiCrafting = entry.Multi;
            // Setting the timer to 0 starts the craft through the GUI's own timer.
            gui.m_craftTimer = 0f;
            // The craft effects play at the player: the station's for station recipes,
            // the GUI's otherwise.
            if (entry.Recipe.m_craftingStation != null)
            {
                if (station != null)
                {
                    station.m_craftItemEffects.Create(player.transform.position, Quaternion.identity, null, 1f);
                }
            }
            else
            {
                gui.m_craftItemEffects.Create(player.transform.position, Quaternion.identity, null, 1f);
            }
        }

        // Re-checks an entry before it starts; returns the failure message key or null.
        private static string Validate(InventoryGui gui, Player player, CraftingStation station, Entry entry)
        {
            Inventory inventory = player.GetInventory();
            // An upgrade checks the next quality: for an item at quality 2 the check uses 3.
            int quality = entry.UpgradeItem == null ? 1 : entry.UpgradeItem.m_quality + 1;
            // Multi-craft entries use the GUI's current multi-craft amount, not the amount at
            // queue time.
            int amount = entry.Multi ? gui.m_multiCraftAmount : 1;
            if (entry.UpgradeItem != null && !inventory.ContainsItem(entry.UpgradeItem))
            {
                return "$qol_queue_itemgone";
            }
            if (quality > entry.Recipe.m_item.m_itemData.m_shared.m_maxQuality)
            {
                return "$inventory_maxquality";
            }
            if (!(player.NoCostCheat() || ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost))
                && !player.HaveRequirements(entry.Recipe, false, quality, amount))
            {
                return "$msg_missingrequirement";
            }
            if (entry.Recipe.GetRequiredStation(quality) != null && (station == null || !station.CheckUsable(player, false)))
            {
                return "$msg_missingstation";
            }
            int craftAmount = entry.Recipe.GetAmount(quality, out _, out _, amount);
            // Upgrades skip the room check because the item being upgraded is already in the
            // inventory.
            if (entry.UpgradeItem == null && !inventory.CanAddItem(entry.Recipe.m_item.gameObject, craftAmount))
            {
                return "$inventory_full";
            }
            return null;
        }
    }
}
