using System;
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using ValheimPureQoLModPack.Utils;

namespace ValheimPureQoLModPack.Patches
{
    // Buttons for the player inventory window: "Restock" and Sort, plus the trash slot below the
    // Armor box.
    [HarmonyPatch(typeof(InventoryGui))]
    public static class InventoryButtonsPatches
    {
        /// <summary>
        /// The button and trash fields are created once, on the first Show that has the needed
        /// windows, and are reused after that; Unity's overloaded null check makes them null again
        /// once their objects are destroyed, so the next Show recreates them.
        /// </summary>
        private static Button _sortInventory;
        private static Button _sortChest;
        private static Button _restock;
        private static GameObject _trash;

        /// <summary>
        /// Non-null exactly while the trash confirmation is open; hotkeys are blocked and further
        /// trash clicks are ignored during that time.
        /// </summary>
        private static GameObject _dialog;

        /// <summary>
        /// Side length of each small square button in the panel's local units; MiniGap is the
        /// spacing between buttons and from the element they are anchored to.
        /// </summary>
        private const float MiniSize = 38f;
        private const float MiniGap = 4f;

        [HarmonyPatch(typeof(InventoryGui), "Show")]
        [HarmonyPostfix]
        public static void ShowPostfix(InventoryGui __instance)
        {
            // The mod switch and the per-feature switches are read on every open, so changes to
            // the settings show the next time the window opens.
            bool enabled = Plugin.ModEnabled.Value;

            if (_restock == null)
                _restock = CreateInventoryButton(__instance, "QoLRestockButton", "qol_restock_button", OnRestock);

            if (_sortInventory == null)
                _sortInventory = CreateInventoryButton(__instance, "QoLSortInventoryButton", "qol_sort_button", OnSortInventory);

            if (_sortChest == null)
                _sortChest = CreateChestButton(__instance, "QoLSortChestButton", "qol_sort_button", OnSortChest);

            if (_trash == null)
                _trash = CreateTrashSlot(__instance);

            // Positions and captions are reapplied on every open.
            PlaceMiniButtons(__instance);
            // Layout runs before activation, so a button that stays hidden still has its position
            // and tip refreshed for when it is turned on.
            if (_sortChest != null)
                PlaceChestSortButton(__instance, (RectTransform)_sortChest.transform);

            if (_trash != null)
                SetTrashLabel(_trash.transform);

            if (_restock != null)
                _restock.gameObject.SetActive(enabled && Plugin.RestockEnabled.Value);
            if (_sortInventory != null)
                _sortInventory.gameObject.SetActive(enabled && Plugin.SortEnabled.Value);
            if (_sortChest != null)
                _sortChest.gameObject.SetActive(enabled && Plugin.SortEnabled.Value);
            if (_trash != null)
                _trash.SetActive(enabled && Plugin.TrashEnabled.Value);
        }

        /// <summary>
        /// Closing the window drops any open trash confirmation; otherwise its Yes button could act
        /// on a drag that no longer exists.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), "Hide")]
        [HarmonyPostfix]
        public static void HidePostfix() => CloseDialog();

        // Hotkeys: quick-stack (while the pointer is over the player panel), restocking from nearby
        // containers, and sorting: the open chest if the player owns it, otherwise the player's inventory.
        [HarmonyPatch(typeof(InventoryGui), "Update")]
        [HarmonyPostfix]
        public static void UpdatePostfix(InventoryGui __instance)
        {
            // Typing is checked so that a hotkey letter typed into chat, the console or a text
            // field does not also sort or restock.
            if (!Plugin.ModEnabled.Value || Player.m_localPlayer == null || !InventoryGui.IsVisible() || Typing(__instance))
                return;

            if (Pressed(Plugin.QuickStackKey.Value) && Plugin.QuickStackEnabled.Value && PointerOverInventory(__instance))
            {
                // The hovered item is read before the drag is cleared, so the item under the
                // pointer is still known when it is passed on.
                ItemDrop.ItemData hovered =
                    QuickStackLocks.Mode == QuickStackMode.HoveredItem ? HoveredItem(__instance) : null;
                // The held drag is dropped first so the quick stack never moves a stack that is
                // still on the cursor.
                __instance.SetupDragItem(null, null, 1);
                QuickStackHelper.DoQuickStack(Player.m_localPlayer, hovered);
            }

            if (Pressed(Plugin.RestockKey.Value))
                OnRestock();

            if (Pressed(Plugin.SortKey.Value))
            {
                Container open = __instance.m_currentContainer;
                // The open chest is sorted only when the local player owns it; in every other case
                // the key falls back to the player's own inventory.
                if (open != null && open.IsOwner())
                    OnSortChest();
                else
                    OnSortInventory();
            }
        }

        /// <summary>
        /// KeyCode.None means the hotkey is unbound and never fires.
        /// </summary>
        private static bool Pressed(KeyCode key) => key != KeyCode.None && Input.GetKeyDown(key);

        // Whether the pointer, projected into the player panel's own space, lies inside that panel's bounds.
        private static bool PointerOverInventory(InventoryGui gui)
        {
            Vector2 min, max;
            if (gui.m_player == null || !UiBounds.Visible(gui.m_player, gui.m_player, out min, out max))
                return false;

            // The pointer is brought into the panel's local space so it can be compared with the
            // bounds UiBounds gave in that same space.
            Vector2 local = gui.m_player.InverseTransformPoint(ZInput.pointerPosition);
            return local.x >= min.x && local.x <= max.x && local.y >= min.y && local.y <= max.y;
        }

        // The item under the pointer in the player grid, if any.
        private static ItemDrop.ItemData HoveredItem(InventoryGui gui)
        {
            InventoryGrid grid = gui.m_playerGrid;
            InventoryElement element = grid != null ? grid.GetHoveredElement() : null;
            // Inactive grid elements are ignored, so a hidden cell cannot report an item.
            return element != null && element.gameObject.activeInHierarchy
                ? grid.GetInventory().GetItemAt(element.Position.x, element.Position.y) : null;
        }

        // No hotkeys while renaming, in the console, in chat/Search, or with a mod dialog open.
        private static bool Typing(InventoryGui gui)
        {
            if (_dialog != null) return true;
            if (Chat.instance != null && Chat.instance.HasFocus()) return true;
            if (Console.IsVisible() || TextInput.IsVisible()) return true;
            if (gui.m_splitDialog != null && gui.m_splitDialog.IsActive) return true;

            GameObject selected = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
            return selected != null && selected.GetComponent<TMP_InputField>() != null;
        }

        private static void OnSortInventory()
        {
            Player player = Player.m_localPlayer;
            if (player == null || !Plugin.ModEnabled.Value || !Plugin.SortEnabled.Value) return;

            // game can't reorder items while a drag is in progress, so clear it out first
            InventoryGui.instance.SetupDragItem(null, null, 1);

            Inventory inventory = player.GetInventory();
            // Sorting starts at row 1 and ends at EquipmentSlots.NormalRows, and cells for which
            // QuickStackLocks.IsFixedCell is true are passed as fixed.
            InventorySorter.Sort(inventory, 1, EquipmentSlots.NormalRows(inventory),
                QuickStackLocks.IsFixedCell);
        }

        private static void OnSortChest()
        {
            Container container = InventoryGui.instance.m_currentContainer;
            if (container == null || !container.IsOwner() || !Plugin.ModEnabled.Value || !Plugin.SortEnabled.Value) return;
            InventoryGui.instance.SetupDragItem(null, null, 1);
            Inventory inventory = container.GetInventory();
            // A chest is sorted over all its rows with no fixed cells.
            InventorySorter.Sort(inventory, 0, inventory.GetHeight(), null);
        }

        // Fills the inventory from the open chest (if owned) and the nearby containers in range.
        private static void OnRestock()
        {
            Player player = Player.m_localPlayer;
            if (player == null || !Plugin.ModEnabled.Value || !Plugin.RestockEnabled.Value) return;
            InventoryGui.instance.SetupDragItem(null, null, 1);

            List<Container> sources = new List<Container>();
            Container open = InventoryGui.instance.m_currentContainer;
            // The open chest is taken only when owned and is put first in the list; the Contains
            // check stops a nearby chest from being listed twice.
            if (open != null && open.IsOwner())
                sources.Add(open);
            foreach (Container container in ContainerHelper.GetNearbyContainers(
                player.transform.position, Plugin.RestockRange.Value, player.GetPlayerID()))
                if (!sources.Contains(container))
                    sources.Add(container);

            // With no sources a different message is shown than when Restock finds sources but
            // moves nothing.
            if (sources.Count == 0)
            {
                player.Message(MessageHud.MessageType.Center, ModLocalization.Get("qol_restock_nochests"));
                return;
            }
            if (!InventorySorter.Restock(player, sources))
                player.Message(MessageHud.MessageType.Center, ModLocalization.Get("qol_restock_nothing"));
        }

        // A copy of the game's "Stack all" button, carrying the mod's own text. Null without the
        // inventory window.
        private static Button CreateInventoryButton(InventoryGui gui, string name, string captionKey,
            UnityAction onClick)
        {
            // Both references are null until the game has built its inventory window, so creation
            // is retried on a later Show.
            if (gui.m_stackAllButton == null || gui.m_player == null) return null;          // no inventory window yet
            return CloneButton(gui.m_stackAllButton, gui.m_player, name, captionKey, onClick);
        }

        // The row of small buttons on the player panel: quick stack, Restock, Sort.
        public static void PlaceMiniButtons(InventoryGui gui)
        {
            if (gui == null || gui.m_player == null) return;

            Transform quickStack = gui.m_player.Find("QuickStackButton");
            if (quickStack != null)
                PlaceQuickStackButton(gui, (RectTransform)quickStack);

            if (_restock != null)
                PlaceMiniButton(gui, (RectTransform)_restock.transform, 1,
                    "qol_restock_button", "qol_restock_tip", Plugin.RestockKey.Value, "qol_button_hotkey");
            if (_sortInventory != null)
                PlaceMiniButton(gui, (RectTransform)_sortInventory.transform, 2,
                    "qol_sort_button", "qol_sort_tip", Plugin.SortKey.Value, "qol_button_hotkey");
        }

        // Quick stacking takes the first slot of the row; its tip also carries the lock hint.
        public static void PlaceQuickStackButton(InventoryGui gui, RectTransform button)
        {
            PlaceMiniButton(gui, button, 0, "qol_quickstack_button", "qol_quickstack_tip",
                Plugin.QuickStackKey.Value, "qol_quickstack_hotkey", QuickStackLocks.Hint());
        }

        // The row starts at the equipment grid's button row when there is one, otherwise right of the
        // player panel's "Weight" readout; each further button moves one button width plus gap.
        public static void PlaceMiniButton(InventoryGui gui, RectTransform button, int index,
            string nameKey, string tipKey, KeyCode key,
            string hotkeyKey = "qol_button_hotkey", string extra = null)
        {
            Vector2 anchor;
            Vector2 corner;
            // Worked example: with corner (100, 50) the first centre is (119, 31), and index 2
            // moves it right by 2 × 42 = 84 to (203, 31).
            if (EquipmentSlotsPatches.GridPatch.ButtonRowTopLeft(gui, out corner))
                anchor = corner + new Vector2(MiniSize / 2f, -(MiniSize / 2f + MiniGap));
            else
            {
                Transform weight = gui.m_player.Find("Weight");
                Vector2 weightMin, weightMax;
                // Without a visible Weight readout the button keeps its previous position.
                if (weight == null || !UiBounds.Visible(gui.m_player, weight, out weightMin, out weightMax)) return;
                anchor = new Vector2(weightMax.x + MiniGap + MiniSize / 2f,
                    (weightMin.y + weightMax.y) / 2f);
            }

            PlaceSmall(gui, button, new Vector2(anchor.x + index * (MiniSize + MiniGap), anchor.y),
                nameKey, tipKey, key, hotkeyKey, extra);
        }

        // The chest window's Sort, centred above that window's "Weight" readout.
        private static void PlaceChestSortButton(InventoryGui gui, RectTransform button)
        {
            Transform weight = gui.m_container != null ? gui.m_container.Find("Weight") : null;
            Vector2 weightMin, weightMax;
            // Without a visible chest Weight readout the chest Sort keeps its previous position.
            if (weight == null || !UiBounds.Visible(gui.m_container, weight, out weightMin, out weightMax)) return;
            Vector2 middle = new Vector2((weightMin.x + weightMax.x) / 2f,
                weightMax.y + MiniGap + MiniSize / 2f);
            PlaceSmall(gui, button, middle, "qol_sort_button", "qol_sortchest_tip", Plugin.SortKey.Value);
        }

        // One small square button: explicit size and pivot, a one-letter caption (the bound key, or
        // the caption's first letter), and a hover tip with the description and hotkey.
        private static void PlaceSmall(InventoryGui gui, RectTransform button, Vector2 middle,
            string nameKey, string tipKey, KeyCode key,
            string hotkeyKey = "qol_button_hotkey", string extra = null)
        {
            button.sizeDelta = new Vector2(MiniSize, MiniSize);
            // A centred pivot makes localPosition the centre of the button, which is the centre
            // point PlaceMiniButton and PlaceChestSortButton compute.
            button.pivot = new Vector2(0.5f, 0.5f);
            button.localPosition = new Vector3(middle.x, middle.y, 0f);

            string caption = ModLocalization.Get(nameKey);
            string keyLabel = KeyLabel(key);
            // Falls back to the caption's first letter when the key has no short label; an empty
            // caption would make Substring throw.
            string label = keyLabel.Length > 0 ? keyLabel : caption.Substring(0, 1);
            foreach (TMP_Text text in button.GetComponentsInChildren<TMP_Text>(true))
            {
                text.text = label;
                // fit the short label - the copy carries its source's font size
                text.enableAutoSizing = true;
                text.fontSizeMin = 10f;
                text.fontSizeMax = 20f;
            }
            foreach (Text text in button.GetComponentsInChildren<Text>(true))
                text.text = label;

            // The game's own tooltip is reused when the clone copied one, so repeated layout never
            // adds a second one.
            UITooltip tooltip = button.GetComponent<UITooltip>() ?? button.gameObject.AddComponent<UITooltip>();
            // the hover tip's background when the clone did not copy one
            if (tooltip.m_tooltipPrefab == null) tooltip.m_tooltipPrefab = TooltipPrefab(gui);
            tooltip.m_topic = caption;
            // The tip is the description, then an optional extra line such as the lock hint, then
            // the hotkey line only when the key has a short label.
            tooltip.m_text = ModLocalization.Get(tipKey)
                + (string.IsNullOrEmpty(extra) ? "" : "\n" + extra)
                + (keyLabel.Length > 0 ? "\n" + ModLocalization.Get(hotkeyKey, keyLabel) : "");
        }

        // "F9" from KeyCode.F9, "I" from KeyCode.I; "" for keys too long to put on a badge (mouse
        // buttons, NumPadEnter...).
        private static string KeyLabel(KeyCode key)
        {
            if (key == KeyCode.None) return "";
            string name = key.ToString();
            // KeyCode.Alpha5 becomes "5"; names of three characters or fewer are kept, so "F12"
            // stays and "Mouse0" gives "".
            if (name.StartsWith("Alpha")) name = name.Substring("Alpha".Length); // 0-9 carry the prefix
            return name.Length <= 3 ? name : "";        // letters, function keys, digits
        }

        // A hover-tip background off any of the inventory window's tooltips.
        public static GameObject TooltipPrefab(InventoryGui gui)
        {
            foreach (UITooltip t in gui.GetComponentsInChildren<UITooltip>(true))
                if (t.m_tooltipPrefab != null) return t.m_tooltipPrefab;
            return null;
        }

        // Chest-window button (Sort), a copy of the "Stack all" button placed in the chest window.
        private static Button CreateChestButton(InventoryGui gui, string name, string captionKey,
            UnityAction onClick)
        {
            if (gui.m_stackAllButton == null || gui.m_container == null) return null;        // no chest window yet
            return CloneButton(gui.m_stackAllButton, gui.m_container, name, captionKey, onClick);
        }

        // A copy of a button: the source's size/anchors at unit scale, captions overwritten,
        // listeners rewired.
        public static Button CloneButton(Button template, Transform parent, string name, string captionKey,
            UnityAction onClick)
        {
            // worldPositionStays is false so the copy takes its layout from the new parent and not
            // from where the template sat in the world.
            GameObject go = UnityEngine.Object.Instantiate(template.gameObject, parent, false);
            go.name = name;

            RectTransform rect = (RectTransform)go.transform;
            RectTransform src = (RectTransform)template.transform;
            // Anchors, pivot and size are copied explicitly and scale is reset to one, because the
            // copy may sit under a different parent than the template.
            rect.localScale = Vector3.one;
            rect.anchorMin = src.anchorMin;
            rect.anchorMax = src.anchorMax;
            rect.pivot = src.pivot;
            rect.sizeDelta = src.sizeDelta;

            string caption = ModLocalization.Get(captionKey);
            foreach (TMP_Text text in go.GetComponentsInChildren<TMP_Text>(true)) text.text = caption;
            foreach (Text text in go.GetComponentsInChildren<Text>(true)) text.text = caption;

            Button button = go.GetComponent<Button>();
            // A new event replaces the copied listeners, so clicking the copy never also runs the
            // game's Stack all.
            button.onClick = new Button.ButtonClickedEvent();
            button.onClick.AddListener(onClick);
            return button;
        }

        // --- Trash ----------------------------------------------------------------------------

        // How far below the Armor box the trash slot sits.
        private const float TrashBelowArmor = 78f;

        private static void SetTrashLabel(Transform trash)
        {
            Transform label = trash.Find("ac_text");
            if (label != null && label.TryGetComponent(out TMP_Text text))
                text.text = ModLocalization.Get("qol_trash_label");
        }

        // A trash slot below the Armor box: a clone of that box, given the trash-can icon and an
        // invisible button that trashes the dragged stack.
        private static GameObject CreateTrashSlot(InventoryGui gui)
        {
            Transform armor = gui.m_player != null ? gui.m_player.Find("Armor") : null;
            if (armor == null)
            {
                Plugin.Log.LogWarning("[Trash] Armor box not found in the inventory; skipping the trash slot.");
                return null;
            }

            // The copy is placed right after the Armor box among its siblings and moved
            // TrashBelowArmor units down.
            Transform trash = UnityEngine.Object.Instantiate(armor, armor.parent, false);
            trash.name = "QoLTrash";
            trash.SetSiblingIndex(armor.GetSiblingIndex() + 1);
            ((RectTransform)trash).anchoredPosition -= new Vector2(0f, TrashBelowArmor);

            // the copy's own caption, then the icon
            trash.Find("ac_text");
            SetTrashLabel(trash);
            Transform icon = trash.Find("armor_icon");
            if (icon != null && icon.TryGetComponent(out Image iconImage) && ModAssets.TrashIcon != null)
                iconImage.sprite = ModAssets.TrashIcon;

            // a plain clickable child over the slot
            GameObject button = new GameObject("QoLTrashButton", typeof(RectTransform), typeof(Image), typeof(Button));
            RectTransform rect = (RectTransform)button.transform;
            rect.SetParent(trash, false);
            rect.anchoredPosition = Vector2.zero;
            // A fixed 70×74 hit area centred on the slot.
            rect.sizeDelta = new Vector2(70f, 74f);

            // invisible, it only catches the clicks
            Image background = button.GetComponent<Image>();
            // The Image is fully transparent but still receives raycasts, so the Button gets the
            // clicks.
            background.color = new Color(0f, 0f, 0f, 0f);

            Button buttonComponent = button.GetComponent<Button>();
            buttonComponent.onClick.AddListener(OnTrashClicked);

            return trash.gameObject;
        }

        // Click: trash the dragged stack after a confirmation; with Shift held, without asking.
        // Without a dragged item a hint is shown.
        private static void OnTrashClicked()
        {
            InventoryGui gui = InventoryGui.instance;
            Player player = Player.m_localPlayer;
            if (gui == null || player == null || !Plugin.ModEnabled.Value || !Plugin.TrashEnabled.Value
                || _dialog != null)
                return;

            ItemDrop.ItemData item = gui.m_dragItem;
            Inventory inventory = gui.m_dragInventory;
            int amount = gui.m_dragAmount;
            // The drag is checked against its inventory because a stale drag could point at an
            // item that has already moved or been removed.
            if (item == null || inventory == null || !inventory.ContainsItem(item))
            {
                player.Message(MessageHud.MessageType.Center, ModLocalization.Get("qol_trash_hint"));
                return;
            }

            if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))
            {
                Trash(item, inventory, amount);         // Shift: no questions
                return;
            }

            AskToTrash(gui, item, inventory, amount);
        }

        // Removes the amount from the inventory; a whole stack is unequipped first.
        private static void Trash(ItemDrop.ItemData item, Inventory inventory, int amount)
        {
            InventoryGui gui = InventoryGui.instance;
            Player player = Player.m_localPlayer;
            // Checked again because the item may have left the inventory while the confirmation
            // was open.
            if (gui == null || player == null || !inventory.ContainsItem(item)) return;

            // A stack is removed whole when the dragged amount covers it, and it is unequipped
            // first so nothing stays equipped without an item.
            if (amount >= item.m_stack)
            {
                player.RemoveEquipAction(item);
                player.UnequipItem(item, false);
                inventory.RemoveItem(item);
            }
            else
            {
                inventory.RemoveItem(item, amount);
            }

            gui.SetupDragItem(null, null, 1);  // the dragged stack may be what went, or just shrank
            gui.UpdateCraftingPanel(false);

            Plugin.Log.LogInfo($"[Trash] Deleted {amount} x {item.m_shared.m_name}.");
        }

        // Yes/no confirmation built from a copy of the game's split dialog; without that dialog the
        // item is trashed straight away.
        private static void AskToTrash(
            InventoryGui gui, ItemDrop.ItemData item, Inventory inventory, int amount)
        {
            // Without a split dialog to copy, the item is trashed without any confirmation.
            if (gui.m_splitDialog == null) { Trash(item, inventory, amount); return; }

            // a copy of the game's split dialog, its own logic disabled and its slider hidden
            _dialog = UnityEngine.Object.Instantiate(gui.m_splitDialog.gameObject, gui.transform, false);
            _dialog.name = "QoLTrashDialog";
            SplitDialog dialog = _dialog.GetComponent<SplitDialog>();
            // The copy's SplitDialog script is disabled so its own split logic does not run, and
            // the slider is hidden.
            dialog.enabled = false;
            if (dialog.m_splitSlider != null) dialog.m_splitSlider.gameObject.SetActive(false);

            if (dialog.m_splitIcon != null) dialog.m_splitIcon.sprite = item.GetIcon();
            if (dialog.m_splitIconName != null) dialog.m_splitIconName.text = Localization.instance.Localize(item.m_shared.m_name);
            // Amounts of 1 or less leave the count empty.
            if (dialog.m_splitAmount != null) dialog.m_splitAmount.text = amount > 1 ? amount.ToString() : "";

            if (dialog.m_splitOkButton != null)
            {
                dialog.m_splitOkButton.onClick = new Button.ButtonClickedEvent();
                // The dialog closes before the item is removed, so _dialog is null again before
                // Trash resets the drag.
                dialog.m_splitOkButton.onClick.AddListener(() =>
                {
                    CloseDialog();
                    Trash(item, inventory, amount);
                });
                foreach (TMP_Text text in dialog.m_splitOkButton.GetComponentsInChildren<TMP_Text>(true))
                {
                    text.text = ModLocalization.Get("qol_trash_confirm");
                    text.color = new Color(1f, 0.3f, 0.2f);      // the destructive button, red
                }
            }
            if (dialog.m_splitCancelButton != null)
            {
                dialog.m_splitCancelButton.onClick = new Button.ButtonClickedEvent();
                dialog.m_splitCancelButton.onClick.AddListener(CloseDialog);
            }

            _dialog.SetActive(true);
        }

        private static void CloseDialog()
        {
            // Cleared on every path, so it is safe to call when no dialog is open.
            if (_dialog != null) UnityEngine.Object.Destroy(_dialog);
            _dialog = null;
        }
    }
}
