/*
 * Decides which inventory cells or items are kept out of the quick stack, toggles them on request
 * and draws their marks in the inventory grid. The configured Mode picks the rule. In LockedSlots,
 * a per-player cached set of grid positions is written back to the player after every Toggle. In
 * LockedItems, the mark in each item's custom data is checked. Any other mode locks nothing. Slot
 * reads go through LockedSlots() rather than Slots, so the cache is refreshed whenever the local
 * player changes. ShowLocks creates overlays lazily and only switches them on and off afterwards.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimPureQoLModPack.Utils
{
    // Keeps chosen backpack cells, or chosen items, out of the quick stack. Locked cells
    // are an "x,y" list separated by semicolons in the player's custom data; locked
    // items carry a key of their own in the item's custom data, so the mark moves with
    // the item. The hotbar row cannot be locked.
    public static class QuickStackLocks
    {
        /// <summary>
        /// Only the key's presence counts as a lock; the stored value is never read.
        /// </summary>
        private const string ItemKey = "ValheimPureQoL.QuickStackLock";
        private const string SlotsKey = "ValheimPureQoL.QuickStackLockedSlots";

        /// <summary>
        /// These names are how ShowLocks finds a cell's overlays again with transform.Find.
        /// </summary>
        private const string TintName = "QoLLockTint";
        private const string PadlockName = "QoLLockPadlock";

        // Edge length of the padlock drawn in a locked cell's lower left corner.
        private const float PadlockSize = 22f;

        /// <summary>
        /// Orange at 35% alpha, so the slot contents stay readable.
        /// </summary>
        private static readonly Color Tint = new Color(1f, 0.62f, 0.15f, 0.35f);

        // The locked cells are read once per local player and cached here.
        private static readonly HashSet<Vector2i> Slots = new();
        /// <summary>
        /// Compared by reference in LockedSlots. A change, including to null, reloads Slots.
        /// </summary>
        private static Player _slotsOwner;

        public static QuickStackMode Mode => Plugin.QuickStackMode.Value;

        /// <summary>
        /// Unlike IsFixedCell, this does not check the enabled settings.
        /// </summary>
        public static bool IsLocked(ItemDrop.ItemData item)
        {
            switch (Mode)
            {
                case QuickStackMode.LockedSlots:
                    // Matched by grid position, so whatever item lies in a locked cell counts as
                    // locked.
                    return LockedSlots().Contains(item.m_gridPos);
                case QuickStackMode.LockedItems:
                    return HasItemLock(item);
                default:
                    return false;
            }
        }

        /// <summary>
        /// Always false while the mod or quick stack is disabled, whatever the locks are.
        /// </summary>
        public static bool IsFixedCell(int x, int y)
        {
            if (!Plugin.ModEnabled.Value || !Plugin.QuickStackEnabled.Value)
            {
                return false;
            }

            switch (Mode)
            {
                case QuickStackMode.LockedSlots:
                    return LockedSlots().Contains(new Vector2i(x, y));
                case QuickStackMode.LockedItems:
                {
                    var player = Player.m_localPlayer;
                    // An empty cell gives null, which HasItemLock treats as unlocked.
                    return player != null && HasItemLock(player.GetInventory().GetItemAt(x, y));
                }
                default:
                    return false;
            }
        }

        public static string Hint()
        {
            var key = ModSettingsTab.KeyName(Plugin.QuickStackLockKey.Value);
            switch (Mode)
            {
                case QuickStackMode.LockedSlots:
                    return ModLocalization.Get("qol_quicklock_hint_slots", key);
                case QuickStackMode.LockedItems:
                    return ModLocalization.Get("qol_quicklock_hint_items", key);
                default:
                    // Hovered-item mode has no lock key, so no key name goes into its hint.
                    return ModLocalization.Get("qol_quicklock_hint_hovered");
            }
        }

        public static bool HasItemLock(ItemDrop.ItemData item)
        {
            return item != null && item.m_customData.ContainsKey(ItemKey);
        }

        // The backpack only - neither the hotbar row nor the equipment slot cells.
        private static bool Lockable(Inventory inventory, Vector2i pos)
        {
            // Example: (3,0) is on the hotbar and fails; (3,2) passes unless row 2 is an equipment
            // slot row.
            return pos.y >= 1 && !EquipmentSlots.IsSlotCell(inventory, pos.y);
        }

        public static void Toggle(Player player, Vector2i pos)
        {
            var inventory = player.GetInventory();
            if (!Lockable(inventory, pos))
            {
                // Only the hotbar gets a message; equipment slot rows are ignored silently.
                if (pos.y < 1)
                {
                    player.Message(MessageHud.MessageType.Center, ModLocalization.Get("qol_quicklock_hotbar"));
                }

                return;
            }

            if (Mode == QuickStackMode.LockedSlots)
            {
                var slots = LockedSlots();
                // Remove returns false when the cell was not locked, so the pair acts as a toggle.
                if (!slots.Remove(pos))
                {
                    slots.Add(pos);
                }

                // The whole set is written back right away.
                SaveSlots(player);
            }
            else if (Mode == QuickStackMode.LockedItems)
            {
                var item = inventory.GetItemAt(pos.x, pos.y);
                if (item == null)
                {
                    return;
                }

                // Same toggle: removing an existing mark unlocks, otherwise the mark is added.
                if (!item.m_customData.Remove(ItemKey))
                {
                    item.m_customData[ItemKey] = "1";
                }
            }
        }

        // Clears the lock of every item in the inventory.
        public static void ForgetItemLocks(Inventory inventory)
        {
            foreach (var item in inventory.m_inventory)
            {
                // Items with no custom data at all are skipped.
                if (item.m_customData.Count > 0)
                {
                    _ = item.m_customData.Remove(ItemKey);
                }
            }
        }

        public static bool ForgetItemLock(ItemDrop.ItemData item)
        {
            // True only when a lock was present and has been removed.
            return item != null && item.m_customData.Remove(ItemKey);
        }

        // Read again from the player's custom data whenever the local player changes.
        private static HashSet<Vector2i> LockedSlots()
        {
            var player = Player.m_localPlayer;
            if (player != _slotsOwner)
            {
                _slotsOwner = player;
                Slots.Clear();
                if (player != null && player.m_customData.TryGetValue(SlotsKey, out var raw))
                {
                    foreach (var cell in raw.Split(';'))
                    {
                        var parts = cell.Split(',');
                        // Malformed entries are dropped quietly. Example: "2,3;4,x" yields only
                        // (2,3).
                        if (parts.Length == 2
                            && int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var x)
                            && int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var y))
                        {
                            _ = Slots.Add(new Vector2i(x, y));
                        }
                    }
                }
            }

            return Slots;
        }

        private static void SaveSlots(Player player)
        {
            // An empty set removes the key instead of storing an empty list.
            if (Slots.Count == 0)
            {
                _ = player.m_customData.Remove(SlotsKey);
                return;
            }

            var raw = new StringBuilder();
            foreach (var cell in Slots)
            {
                if (raw.Length > 0)
                {
                    _ = raw.Append(';');
                }

                // Invariant culture on both sides, so LockedSlots parses what is written here.
                // Cells (2,3) and (4,1) become "2,3;4,1", in the set's own order.
                _ = raw.Append(cell.x.ToString(CultureInfo.InvariantCulture)).Append(',')
                    .Append(cell.y.ToString(CultureInfo.InvariantCulture));
            }

            player.m_customData[SlotsKey] = raw.ToString();
        }

        // Shows or hides the lock marks of every cell of the grid; a cell gets its
        // overlay the first time it is shown as locked.
        public static void ShowLocks(InventoryGrid grid)
        {
            // In hovered-item mode, or when disabled, locked stays false, so existing overlays get
            // hidden.
            var keying = Plugin.ModEnabled.Value && Plugin.QuickStackEnabled.Value && Mode != QuickStackMode.HoveredItem;
            var inventory = grid.GetInventory();

            foreach (InventoryElement element in grid.m_elements)
            {
                var locked = false;
                if (keying)
                {
                    var pos = element.Position;
                    locked = Mode == QuickStackMode.LockedSlots ? LockedSlots().Contains(pos)
                        : HasItemLock(inventory.GetItemAt(pos.x, pos.y));
                }

                var tint = element.transform.Find(TintName);

                // Cells that were never locked get no overlay at all.
                if (tint == null)
                {
                    if (!locked)
                    {
                        continue;
                    }

                    CreateOverlay(element);
                    tint = element.transform.Find(TintName);
                }

                var padlock = element.transform.Find(PadlockName);
                // SetActive is called only on a change.
                if (tint.gameObject.activeSelf != locked)
                {
                    tint.gameObject.SetActive(locked);
                }

                // The padlock may be missing if no icon was available when the overlay was built.
                if (padlock != null && padlock.gameObject.activeSelf != locked)
                {
                    padlock.gameObject.SetActive(locked);
                }
            }
        }

        // A tinted image behind the slot's contents, shaped like the slot's own
        // background, and a padlock at the cell's lower left.
        private static void CreateOverlay(InventoryElement element)
        {
            var tint = NewImage(TintName, element.transform, out var tintImage);
            // Made the first child, so it renders behind the slot's contents.
            tint.SetAsFirstSibling();

            // Stretched over the whole element.
            tint.anchorMin = Vector2.zero;
            tint.anchorMax = Vector2.one;
            tint.offsetMin = Vector2.zero;
            tint.offsetMax = Vector2.zero;

            // Copies the sprite and image type so the tint follows the slot's rounded shape.
            var background = element.GetComponent<Image>();
            if (background != null && background.sprite != null)
            {
                tintImage.sprite = background.sprite;
                tintImage.type = background.type;
            }

            tintImage.color = Tint;

            var sprite = ModAssets.LockIcon;
            if (sprite == null)
            {
                // Without the icon, a locked cell shows the tint alone.
                return;
            }

            var padlock = NewImage(PadlockName, element.transform, out var padlockImage);
            padlock.anchorMin = Vector2.zero;
            padlock.anchorMax = Vector2.zero;
            padlock.pivot = new Vector2(0.5f, 0.5f);
            padlock.sizeDelta = new Vector2(PadlockSize, PadlockSize);
            // The anchor is the lower-left corner and the pivot is centered. With size 22, the
            // padlock spans -5.5 to 16.5 on each axis and overhangs the corner slightly.
            padlock.anchoredPosition = new Vector2(5.5f, 5.5f);
            padlockImage.sprite = sprite;
            padlockImage.preserveAspect = true;
        }

        private static RectTransform NewImage(string name, Transform parent, out Image image)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Image));
            var rect = (RectTransform)go.transform;
            // False keeps the new rect's local layout values instead of keeping its world
            // position.
            rect.SetParent(parent, false);
            image = go.GetComponent<Image>();
            // The overlays never catch clicks or hover meant for the slot.
            image.raycastTarget = false;
            return rect;
        }
    }
}
