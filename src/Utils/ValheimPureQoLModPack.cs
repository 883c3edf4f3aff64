/*
 * Gathers the mod's player-facing helpers as static classes that read their switches from the
 * `Plugin` and `FarmingSettings` config entries. `About` and `CheatFlag` show a yes/no popup
 * before they open a link or clear a profile's cheat record. `Appearance` treats one inventory row
 * (`EquipmentSlots.LookRow`) as look-only gear: it overrides the local player's visuals per slot,
 * swaps items into that row, and moves them out when the feature is switched off.
 * `BatchDepositHelper` fills a structure from the player's inventory and then from nearby
 * containers, and reports the final count through a caller-supplied callback. `BatchPlanting`
 * draws a grid of preview copies around the placement ghost every frame; the game's own placement
 * is bracketed by `BeforePlacement`, `Placed` and `AfterPlacement`, and that order is what
 * triggers planting the remaining cells.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using ValheimPureQoLModPack.Patches;

namespace ValheimPureQoLModPack.Utils
{
    /// <summary>
    /// Look-only gear lives in columns 0 to 3 of the look row of the local player's inventory.
    /// Items there change only how the character looks, not what is equipped.
    /// </summary>
    public static class Appearance
    {
        /// <summary>
        /// One column per visual slot: 0 helmet, 1 chest, 2 legs, 3 cape. The switches in `Hidden`
        /// and `Apply` must stay in step with this count.
        /// </summary>
        public const int Slots = 4;

        private static bool _showing;
        /// <summary>
        /// Set only while `OnSettingChanged` writes the setting back, so a handler call caused by
        /// that write returns at once.
        /// </summary>
        private static bool _reverting;

        /// <summary>
        /// Both the equipment-slot system and the appearance setting must be on; every other member
        /// checks this before it reads the look row.
        /// </summary>
        public static bool Enabled => EquipmentSlots.Active && Plugin.AppearanceSlots.Value;

        // Showing = the look has replaced what the character wears.
        public static bool Showing { get => _showing && Enabled; set => _showing = value; }

        // Can this gear go into the given appearance slot.
        public static bool Fits(ItemDrop.ItemData item, int x)
            => x >= 0 && x < Slots && EquipmentSlots.SlotIndex(item) == x;

        /// <summary>
        /// Returns null for any player other than the local one, so remote characters never get
        /// look overrides from here.
        /// </summary>
        public static ItemDrop.ItemData ItemAt(Player player, int x)
        {
            if (!Enabled || player != Player.m_localPlayer) return null;
            return player.m_inventory.GetItemAt(x, EquipmentSlots.LookRow);
        }

        // Whether the hide toggle for a slot is on (that slot shows bare).
        private static bool Hidden(int x) => x switch
        {
            0 => Plugin.HideHelmet.Value,
            1 => Plugin.HideChest.Value,
            2 => Plugin.HideLegs.Value,
            3 => Plugin.HideCape.Value,
            _ => false
        };

        // Swap the worn look for the appearance slot's item, per slot. A null item means "bare".
        public static void Apply(Player player, VisEquipment look)
        {
            // All four slots are visited on each call. Take slot 2 with its hide toggle on: `item`
            // is null, `prefab` is 0, and `SetLegItem(0)` shows bare legs even if trousers are
            // worn. With the toggle off and column 2 empty, the loop skips the slot and the worn
            // legs stay.
            if (player != Player.m_localPlayer || look == null || !Plugin.ModEnabled.Value) return;
            for (int x = 0; x < Slots; x++)
            {
                bool hide = Hidden(x);
                ItemDrop.ItemData item = hide ? null : ItemAt(player, x);
                if (!hide && item == null) continue; // empty slot: worn gear unchanged
                // The visual is chosen by the stable hash of the drop prefab's name; 0 stands for
                // no item.
                int prefab = item != null ? item.m_dropPrefab.name.GetStableHashCode() : 0;
                switch (x)
                {
                    case 0: look.SetHelmetItem(prefab); break;
                    case 1: look.SetChestItem(prefab); break;
                    case 2: look.SetLegItem(prefab); break;
                    case 3:
                        // The cape also carries variant and quality so the right version is shown;
                        // bare passes 0 for both.
                        look.SetShoulderItem(prefab, item != null ? item.m_variant : 0, item != null ? item.m_quality : 0);
                        break;
                }
            }
        }

        public static void Refresh(Player player)
        {
            // Only the character owned by this client is rebuilt. `SetupVisEquipment` re-applies
            // its visuals from the current state.
            if (player == null || player.m_visEquipment == null || player.m_nview == null || !player.m_nview.IsOwner()) return;
            player.SetupVisEquipment(player.m_visEquipment, false);
        }

        /// <summary>
        /// Returns true when it has handled the item, which consumes the click; false leaves it to
        /// the normal path. It acts only while the look is showing, the inventory is open, and the
        /// item is an unequipped piece of the player's own gear with a slot index from 0 to 3.
        /// </summary>
        public static bool TakeInstead(Player player, ItemDrop.ItemData item)
        {
            if (player != Player.m_localPlayer || item == null || item.m_equipped || !Showing) return false;
            if (!InventoryGui.IsVisible()) return false;
            Inventory inventory = player.m_inventory;
            if (!inventory.ContainsItem(item) || EquipmentSlots.SlotIndex(item) < 0 ||
                EquipmentSlots.SlotIndex(item) >= Slots) return false;
            // An item already in the look row is moved back out. The method returns true even when
            // there is no room, so it never falls through to an equip.
            if (item.m_gridPos.y == EquipmentSlots.LookRow)
            {
                if (EquipmentSlots.MoveOutOfSlot(inventory, item)) inventory.Changed();
                else player.Message(MessageHud.MessageType.Center, ModLocalization.Get("qol_slot_noroom"));
                return true;
            }
            // Swap with whatever currently sits in that slot.
            Vector2i home = new Vector2i(EquipmentSlots.SlotIndex(item), EquipmentSlots.LookRow);
            ItemDrop.ItemData other = inventory.GetItemAt(home.x, home.y);
            // Grid positions are swapped by direct assignment, and `Changed()` then tells the
            // inventory to refresh.
            if (other != null) other.m_gridPos = item.m_gridPos;
            item.m_gridPos = home;
            inventory.Changed();
            return true;
        }

        // Items in the appearance slots cost no carry weight (own setting).
        public static float Weight(Inventory inventory)
        {
            // Gives the combined weight of look-row items, or 0 when the weightless setting, the
            // feature, or this being the slot inventory is off.
            if (!Plugin.AppearanceWeightless.Value || !Enabled || !EquipmentSlots.IsSlotInventory(inventory)) return 0f;
            float weight = 0f;
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                if (item.m_gridPos.y == EquipmentSlots.LookRow) weight += item.GetWeight();
            return weight;
        }

        // Move appearance items back into normal inventory space.
        public static bool Release(Player player)
        {
            // Returns true when there is nothing to move (no player, slots not ready or inactive),
            // so callers can treat that as fully released.
            if (player == null || !EquipmentSlots.IsReadyFor(player) || !EquipmentSlots.Active) return true;
            Inventory inventory = player.m_inventory;
            // Stays true only if every look-row item found room; one item left behind makes the
            // method return false.
            bool all = true;
            bool changed = false;
            // Loops over a copy of the item list, so moves made inside the loop cannot disturb the
            // enumeration.
            foreach (ItemDrop.ItemData item in inventory.GetAllItems().ToArray())
            {
                if (item.m_gridPos.y != EquipmentSlots.LookRow) continue;
                if (EquipmentSlots.MoveOutOfSlot(inventory, item)) changed = true;
                else all = false;
            }
            if (changed)
            {
                inventory.Changed();
                Plugin.Log.LogInfo($"[Appearance] Appearance items moved back into the inventory{(all ? "." : "; some stay (no room).")}");
            }
            return all;
        }

        public static void OnSettingChanged()
        {
            Player player = Player.m_localPlayer;
            if (player == null || _reverting) return;
            // Runs only when the mod and equipment slots are on and appearance slots were just
            // turned off. If some item can't leave the look row, the player is told and the
            // setting is forced back on, so no items sit in a row that is no longer shown.
            if (Plugin.ModEnabled.Value && Plugin.EquipmentSlots.Value && !Plugin.AppearanceSlots.Value && !Release(player))
            {
                player.Message(MessageHud.MessageType.Center, ModLocalization.Get("qol_look_noroom_off"));
                _reverting = true;
                // The `finally` clears the reentrance flag even if a handler throws during the
                // write-back.
                try { Plugin.AppearanceSlots.Value = true; }
                finally { _reverting = false; }
            }
            player.m_inventory.UpdateTotalWeight(); // switching weightlessness changes what is carried
            // Runs on every setting change, including after a write-back, so visuals always match
            // the final setting.
            Refresh(player);
        }

        public static readonly Color Color = new Color(0.6f, 0.85f, 1f);
    }

    public static class BatchDepositHelper
    {
        /// <summary>
        /// True only with the mod and batch deposit both enabled, a key assigned (not `None`), and
        /// that key held this frame.
        /// </summary>
        public static bool IsModifierActive()
        {
            if (!Plugin.ModEnabled.Value || !Plugin.BatchDepositEnabled.Value)
                return false;
            KeyCode key = Plugin.BatchModifierKey.Value;
            return key != KeyCode.None && Input.GetKey(key);
        }

        /// <summary>
        /// Adds a hint line made of the modifier key's name, '+', the localized use binding, and
        /// the action text. The chests suffix appears only when `usesChests` is set and auto-pull
        /// is on.
        /// </summary>
        public static void AppendTooltip(ref string hoverText, string actionKey = "qol_hint_addall", bool usesChests = true)
        {
            if (!Plugin.ModEnabled.Value || !Plugin.BatchDepositEnabled.Value || !Plugin.ShowTooltipHint.Value)
                return;
            string modKey = Plugin.BatchModifierKey.Value.ToString();
            string use = Localization.instance.Localize("$KEY_Use");
            string chests = usesChests && Plugin.AutoPullFromChests.Value ? " " + ModLocalization.Get("qol_hint_inclchests") : "";
            hoverText += "\n[<color=yellow><b>" + modKey + "+" + use + "</b></color>] " + ModLocalization.Get(actionKey) + chests;
        }

        public static void AskForChests(Vector3 structurePos, params string[] itemNames)
        {
            Player localPlayer = Player.m_localPlayer;
            if (localPlayer == null || !Plugin.ModEnabled.Value || !Plugin.AutoPullFromChests.Value)
                return;

            long playerId = localPlayer.GetPlayerID();
            // Searches within the configured range around the structure, not around the player.
            List<Container> containers = ContainerHelper.GetNearbyContainers(structurePos, Plugin.AutoPullRange.Value, playerId);

            // The predicate marks a container that holds any of the named items; null names are
            // skipped.
            ContainerHelper.AskFor(containers, playerId, inv =>
            {
                foreach (string name in itemNames)
                    if (name != null && inv.CountItems(name) > 0) return true;
                return false;
            });
        }

        public static void ShowLocalizedMessage(Humanoid user, MessageHud.MessageType type, string templateKey, string arg = null)
        {
            if (user == null || string.IsNullOrEmpty(templateKey))
                return;
            string _msg;
            // The argument is localized first and then placed into the template; with no argument
            // the template is localized alone.
            if (!string.IsNullOrEmpty(arg))
            {
                string localizedArg = Localization.instance.Localize(arg);
                _msg = Localization.instance.Localize(templateKey, localizedArg);
            }
            else
                _msg = Localization.instance.Localize(templateKey);
            user.Message(type, _msg);
        }

        /// <summary>
        /// Returns false, with nothing changed, only when `user` or its inventory is null, or when
        /// the modifier isn't held and the player carries the item; that leaves the deposit to the
        /// caller. Every other path returns true and shows a message.
        /// </summary>
        public static bool TryDeposit(Humanoid user, Vector3 structurePos,
            string itemName, int currentAmount, int maxAmount, Action<int> sendRpcs,
            string fullMsgKey = "$msg_itsfull", string emptyMsgKey = "$msg_donthaveany",
            string successMsgKey = "$msg_added", bool useChests = true)
        {
            if (user == null)
                return false;
            var inventory = user.GetInventory();
            if (inventory == null)
                return false;

            // For example, `maxAmount` 10 and `currentAmount` 7 give `toAdd` 3; 0 or less means
            // the structure is full.
            int toAdd = maxAmount - currentAmount;
            if (toAdd <= 0)
            {
                ShowLocalizedMessage(user, MessageHud.MessageType.Center, fullMsgKey, itemName);
                return true;
            }

            bool bulk = IsModifierActive();
            int playerCount = inventory.CountItems(itemName);
            if (!bulk && playerCount > 0)
                return false;

            List<Container> nearbyChests = null;
            int chestCount = 0;
            if (useChests && Plugin.AutoPullFromChests.Value)
            {
                // A non-player user gets ID 0 for the container search.
                long playerID = user is Player player ? player.GetPlayerID() : 0L;
                nearbyChests = ContainerHelper.GetNearbyContainers(
                    structurePos, Plugin.AutoPullRange.Value, playerID);
                chestCount = ContainerHelper.CountItemsInContainers(nearbyChests, itemName);
                // Asks for more when the combined stock is short of what this press wants: all of
                // `toAdd` when bulk, one otherwise. With `toAdd` 5, 2 carried and 1 in chests, 3 <
                // 5 triggers the ask, and the deposit still goes ahead with the 3 available now.
                if (playerCount + chestCount < (bulk ? toAdd : 1))
                    ContainerHelper.AskForItem(nearbyChests, itemName, playerID);
            }

            int available = playerCount + chestCount;
            if (available <= 0)
            {
                ShowLocalizedMessage(user, MessageHud.MessageType.Center, emptyMsgKey, itemName);
                return true;
            }

            // A plain press moves exactly one item, taken from chests, because it only gets here
            // when the player carries none.
            int amountToMove = bulk ? Mathf.Min(toAdd, available) : 1;
            if (amountToMove <= 0)
                return true;

            try
            {
                // The player's inventory is drained first and chests cover the rest. With `toAdd`
                // 5, 2 carried and 10 in chests, 2 come from the player and 3 from chests.
                int fromPlayer = Mathf.Min(playerCount, amountToMove);
                if (fromPlayer > 0)
                    inventory.RemoveItem(itemName, fromPlayer);

                int remaining = amountToMove - fromPlayer;
                if (remaining > 0)
                {
                    // The amount is recomputed from what the containers actually gave, so the
                    // callback and the message use the real count. If that comes to 0, the method
                    // returns with no callback.
                    amountToMove = fromPlayer + ContainerHelper.RemoveItemsFromContainers(nearbyChests, itemName, remaining);
                    if (amountToMove <= 0) return true;
                }

                // The callback gets the final count and is what applies it to the structure.
                if (sendRpcs != null)
                    sendRpcs(amountToMove);
                string localizedName = Localization.instance.Localize(itemName);
                string messageArg = bulk
                    ? string.Format("{0} x{1}", localizedName, amountToMove)
                    : localizedName;
                ShowLocalizedMessage(user,
                    bulk ? MessageHud.MessageType.TopLeft : MessageHud.MessageType.TopLeft,
                    successMsgKey, messageArg);
            }
            catch (Exception ex)
            {
                // Errors are logged and the call still returns true as handled.
                Safely.Log("Batch deposit", ex);
            }
            return true;
        }
    }

}
