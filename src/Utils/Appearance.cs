using HarmonyLib;

namespace ValheimPureQoLModPack.Utils
{
    // Appearance slots: a look row directly below the equipment-slot row. An item placed in
    // cell x of that row (helmet, chest, legs, cape) is shown on the local player instead of
    // the worn item of that type; a slot set to hidden shows nothing at all.
    public static class Appearance
    {
        /// <summary>
        /// Cells 0 to 3 of the look row; these match slot indices 0 to 3 of
        /// EquipmentSlots.SlotTypes, so utility and trinket items never get a look cell.
        /// </summary>
        public const int Slots = 4;
        public static readonly UnityEngine.Color Color = new UnityEngine.Color(0.60f, 0.85f, 1f);

        public static bool Enabled
        {
            get { return EquipmentSlots.Active && Plugin.AppearanceSlots.Value; }
        }

        private static bool _showing;

        // Whether the look slots are currently shown.
        public static bool Showing
        {
            // The stored flag survives a disable: once the feature is switched back on, the
            // previous shown state comes back.
            get { return _showing && Enabled; }
            set { _showing = value; }
        }

        // Whether the item belongs into look cell x.
        public static bool Fits(ItemDrop.ItemData item, int x)
        {
            // Equal to EquipmentSlots.Fits, but capped at 4 cells, so a utility item (index 4)
            // fits no look cell.
            return x >= 0 && x < Slots && EquipmentSlots.SlotIndex(item) == x;
        }

        public static ItemDrop.ItemData ItemAt(Player player, int x)
        {
            // Other players' inventories have no look row, so remote players always wear their
            // real gear.
            if (!Enabled || player != Player.m_localPlayer)
            {
                return null;
            }
            return player.m_inventory.GetItemAt(x, EquipmentSlots.LookRow);
        }

        private static bool Hidden(int x)
        {
            switch (x)
            {
                case 0: return Plugin.HideHelmet.Value;
                case 1: return Plugin.HideChest.Value;
                case 2: return Plugin.HideLegs.Value;
                case 3: return Plugin.HideCape.Value;
            }
            // Any index beyond the four look cells is never hidden.
            return false;
        }

        // The four appearance cells: a hidden slot wears nothing, a filled slot wears its
        // item, an empty slot leaves the worn item as it is.
        public static void Apply(Player player, VisEquipment look)
        {
            if (player != Player.m_localPlayer || look == null || !Plugin.ModEnabled.Value)
            {
                return;
            }
            for (int i = 0; i < Slots; i++)
            {
                // A hidden slot skips the lookup, so the item in its cell is ignored and the slot
                // shows nothing.
                ItemDrop.ItemData item = Hidden(i) ? null : ItemAt(player, i);
                if (Hidden(i) || item != null)
                {
                    // Hash 0 clears the visual slot. For a filled cell the hash is taken from the
                    // drop prefab name, so an item without a drop prefab would throw here.
                    int hash = item != null ? item.m_dropPrefab.name.GetStableHashCode() : 0;
                    switch (i)
                    {
                        case 0: look.SetHelmetItem(hash); break;
                        case 1: look.SetChestItem(hash); break;
                        case 2: look.SetLegItem(hash); break;
                        // The cape also carries variant and quality; a hidden cape passes 0 for
                        // both.
                        case 3: look.SetShoulderItem(hash, item != null ? item.m_variant : 0, item != null ? item.m_quality : 0); break;
                    }
                }
            }
        }

        public static void Refresh(Player player)
        {
            // Only the owner of the network view rebuilds the visuals, so a call for a remote or
            // half-loaded player does nothing.
            if (player == null || player.m_visEquipment == null || player.m_nview == null || !player.m_nview.IsOwner())
            {
                return;
            }
            ((Humanoid)player).SetupVisEquipment(player.m_visEquipment, false);
        }

        // Right-clicking an unequipped appearance-type item while the look slots are shown:
        // an item already in the look row moves back into the grid, any other one swaps
        // into its look cell.
        public static bool TakeInstead(Player player, ItemDrop.ItemData item)
        {
            // Returning false lets the game's normal right-click (equip) go ahead, so every early
            // exit here falls back to equipping.
            if (player != Player.m_localPlayer || item == null || item.m_equipped || !Showing || !InventoryGui.IsVisible())
            {
                return false;
            }
            Inventory inventory = player.m_inventory;
            // Only helmet, chest, legs and cape qualify; utility and trinket items fall through to
            // the normal handling.
            if (!inventory.ContainsItem(item) || EquipmentSlots.SlotIndex(item) < 0 || EquipmentSlots.SlotIndex(item) >= Slots)
            {
                return false;
            }
            // It already sits in the look cell.
            if (item.m_gridPos.y == EquipmentSlots.LookRow)
            {
                // The item goes to the bottom-most free normal cell; with no free cell it stays
                // put and only the message appears.
                if (EquipmentSlots.MoveOutOfSlot(inventory, item))
                {
                    inventory.Changed(false, false);
                }
                else
                {
                    player.Message(MessageHud.MessageType.Center, ModLocalization.Get("qol_slot_noroom"), 0, null);
                }
                // True is returned even when the move failed, so the click never equips the item
                // as well.
                return true;
            }
            Vector2i from = new Vector2i(EquipmentSlots.SlotIndex(item), EquipmentSlots.LookRow);
            ItemDrop.ItemData blocked = inventory.GetItemAt(from.x, from.y);
            if (blocked != null)
            {
                // The item that held the look cell takes the clicked item's old position, so the
                // swap never needs a free cell.
                blocked.m_gridPos = item.m_gridPos;
            }
            item.m_gridPos = from;
            inventory.Changed(false, false);
            return true;
        }

        // Total weight of the items in the look row when appearance items are set to be
        // weightless; 0 otherwise.
        public static float Weight(Inventory inventory)
        {
            // The total is meant to be taken off the carried weight; with the option off or
            // outside the local inventory it must stay 0 so nothing is discounted.
            if (!Plugin.AppearanceWeightless.Value || !Enabled || !EquipmentSlots.IsSlotInventory(inventory))
            {
                return 0;
            }
            float total = 0;
            foreach (ItemDrop.ItemData other in inventory.GetAllItems())
            {
                if (other.m_gridPos.y == EquipmentSlots.LookRow)
                {
                    // Stack weight with -1 as the argument; only items in the look row count, the
                    // slot row is excluded.
                    total += other.GetWeight(-1);
                }
            }
            return total;
        }

        // Moves every item of the look row back into the grid. Returns false if some
        // did not fit.
        public static bool Release(Player player)
        {
            // Returns true when there is nothing to release, so the caller does not treat an
            // inactive feature as a failure.
            if (player == null || !EquipmentSlots.IsReadyFor(player) || !EquipmentSlots.Active)
            {
                return true;
            }
            Inventory inventory = player.m_inventory;
            bool complete = true;
            bool changed = false;
            // A copy is iterated because MoveOutOfSlot changes item positions while the loop runs.
            foreach (ItemDrop.ItemData other in inventory.GetAllItems().ToArray())
            {
                if (other.m_gridPos.y != EquipmentSlots.LookRow)
                {
                    continue;
                }
                if (EquipmentSlots.MoveOutOfSlot(inventory, other))
                {
                    changed = true;
                }
                else
                {
                    // The loop keeps going after a failure so as many items as possible leave the
                    // row.
                    complete = false;
                }
            }
            if (changed)
            {
                inventory.Changed(false, false);
                // Changed is raised once after all moves rather than once per item.
                Plugin.Log.LogInfo("[Appearance] Appearance items moved back into the inventory" + (complete ? "." : "; some stay (no room)."));
            }
            return complete;
        }

        // Set while the setting is switched back on after a failed release.
        private static bool _reverting;

        // Turning the appearance slots off moves the look items back into the grid; if they
        // don't fit, the setting is switched back on.
        public static void OnSettingChanged()
        {
            Player player = Player.m_localPlayer;
            // Setting the value back below raises this handler again; the flag stops that nested
            // call from running a second release.
            if (player == null || _reverting)
            {
                return;
            }
            // This only acts when the look slots were just turned off while the slot rows stay on;
            // turning the feature on, or turning the whole slot feature off, goes straight to the
            // weight and visual refresh.
            if (Plugin.ModEnabled.Value && Plugin.EquipmentSlots.Value && !Plugin.AppearanceSlots.Value && !Release(player))
            {
                player.Message(MessageHud.MessageType.Center, ModLocalization.Get("qol_look_noroom_off"), 0, null);
                _reverting = true;
                try { Plugin.AppearanceSlots.Value = true; }
                finally { _reverting = false; }
            }
            // Weight and visuals are refreshed in every case, because look items may count as
            // weightless and may override the worn gear.
            player.m_inventory.UpdateTotalWeight();
            Refresh(player);
        }
    }
}
