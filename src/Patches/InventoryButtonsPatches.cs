/*
 * Adds Restock, Sort and Trash controls to the inventory screen and drives them and Quick stack by
 * hotkey. On each Show the controls are cloned once from the game's own UI and kept in static
 * fields, then placed again and switched on or off from the config. Update polls the hotkeys while
 * no text field or dialog has focus, and clicks and hotkeys reach the same On handlers. The sort
 * and restock handlers clear the cursor item before touching an inventory. Trash works on the
 * dragged item, either at once with Shift or through a cloned split dialog held in _dialog until
 * CloseDialog destroys it.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;
using ValheimPureQoLModPack.Utils;

namespace ValheimPureQoLModPack.Patches
{
    /// <summary>Sort, restock and a trash bin shown while the inventory is open: mini buttons beside the quick-stack one, a slot below the armour, and their hotkeys.</summary>
    [HarmonyPatch(typeof(InventoryGui))]
    [HarmonyWrapSafe]
    public static class InventoryButtonsPatches
    {
        /// <summary>
        /// Vertical distance the trash slot is moved down from the armour box it is cloned from.
        /// </summary>
        private const float TrashBelowArmor = 78f;
        /// <summary>
        /// Side of each square mini button. With MiniGap the row advances 38 + 4 = 42 per index, so
        /// indexes 0, 1 and 2 sit 0, 42 and 84 right of the first centre.
        /// </summary>
        private const float MiniSize = 38f;
        private const float MiniGap = 4f;

        /// <summary>
        /// Each control is created once and reused across openings. A field left null (template
        /// missing), or holding a destroyed object, which Unity compares equal to null, is created
        /// again on the next Show.
        /// </summary>
        private static Button _sortInventory;
        private static Button _sortChest;
        private static Button _restock;
        private static Button _quickStack;
        private static GameObject _trash;
        /// <summary>
        /// The open trash-confirm dialog, or null. While it is set, hotkeys are ignored and further
        /// trash clicks do nothing.
        /// </summary>
        private static GameObject _dialog;

        [HarmonyPatch("Show")]
        [HarmonyPostfix]
        public static void ShowPostfix(InventoryGui __instance)
        {
            // Controls are built whatever the options say; only their visibility, set at the end,
            // follows ModEnabled and the per-feature switches. Toggling an option therefore shows
            // up on the next opening.
            bool modEnabled = Plugin.ModEnabled.Value;

            Safely.Run("Quick stack", () =>
            {
                // Named "QuickStackButton", as PlaceMiniButtons finds it, and clicked like the
                // hotkey in LockedSlots or LockedItems mode: no one item named.
                if (_quickStack == null)
                    _quickStack = CreateInventoryButton(__instance, "QuickStackButton", "qol_quickstack_button", () =>
                    {
                        __instance.SetupDragItem(null, null, 1);
                        QuickStackHelper.DoQuickStack(Player.m_localPlayer);
                    });
            });

            Safely.Run("Restock", () =>
            {
                if (_restock == null)
                    _restock = CreateInventoryButton(__instance, "QoLRestockButton", "qol_restock_button", OnRestock);
            });

            Safely.Run("Sort", () =>
            {
                if (_sortInventory == null)
                    _sortInventory = CreateInventoryButton(__instance, "QoLSortInventoryButton", "qol_sort_button", OnSortInventory);
                if (_sortChest == null)
                    _sortChest = CreateChestButton(__instance, "QoLSortChestButton", "qol_sort_button", OnSortChest);
            });

            Safely.Run("Trash", () =>
            {
                if (_trash == null)
                    _trash = CreateTrashSlot(__instance);
            });

            // Placement runs on every opening, after creation, because it reads the current bounds
            // of the weight boxes and the equipment button row.
            Safely.Run("Inventory buttons", () => PlaceMiniButtons(__instance));
            if (_sortChest != null)
                Safely.Run("Sort", () => PlaceChestSortButton(__instance, _sortChest.transform as RectTransform));
            if (_trash != null)
                Safely.Run("Trash", () => SetTrashLabel(_trash.transform));

            if (_quickStack != null)
                _quickStack.gameObject.SetActive(modEnabled && Plugin.QuickStackEnabled.Value);
            if (_restock != null)
                _restock.gameObject.SetActive(modEnabled && Plugin.RestockEnabled.Value);
            if (_sortInventory != null)
                _sortInventory.gameObject.SetActive(modEnabled && Plugin.SortEnabled.Value);
            if (_sortChest != null)
                _sortChest.gameObject.SetActive(modEnabled && Plugin.SortEnabled.Value);
            if (_trash != null)
                _trash.SetActive(modEnabled && Plugin.TrashEnabled.Value);
        }

        /// <summary>
        /// A pending trash confirmation is destroyed together with the closing screen.
        /// </summary>
        [HarmonyPatch("Hide")]
        [HarmonyPostfix]
        public static void HidePostfix() => CloseDialog();

        [HarmonyPatch("Update")]
        [HarmonyPostfix]
        public static void UpdatePostfix(InventoryGui __instance)
        {
            // Hotkeys are polled each frame only while the inventory is open for a local player
            // and nothing takes typed input.
            if (!Plugin.ModEnabled.Value || Player.m_localPlayer == null || !InventoryGui.IsVisible() || Typing(__instance))
                return;

            // Only Quick stack also needs the mouse over the player grid. The checks are separate
            // ifs, so actions bound to the same key all run in that frame.
            if (Pressed(Plugin.QuickStackKey.Value) && Plugin.QuickStackEnabled.Value && PointerOverInventory(__instance))
                Safely.Run("Quick stack", () =>
                {
                    // Only HoveredItem mode passes the item under the cursor; any held drag item
                    // is then cleared before stacking moves items.
                    ItemDrop.ItemData marked = QuickStackLocks.Mode == QuickStackMode.HoveredItem ? HoveredItem(__instance) : null;
                    __instance.SetupDragItem(null, null, 1);
                    QuickStackHelper.DoQuickStack(Player.m_localPlayer, marked);
                });

            if (Pressed(Plugin.RestockKey.Value))
                Safely.Run("Restock", OnRestock);

            if (Pressed(Plugin.SortKey.Value))
            {
                // The Sort key sorts a chest the local player owns. With no chest open, or one not
                // owned, the player's own inventory is sorted instead.
                Container chest = __instance.m_currentContainer;
                if (chest != null && chest.IsOwner())
                    Safely.Run("Sort", OnSortChest);
                else
                    Safely.Run("Sort", OnSortInventory);
            }
        }

        /// <summary>
        /// KeyCode.None leaves a hotkey unbound. GetKeyDown is true only in the frame the key goes
        /// down, so holding it fires once.
        /// </summary>
        private static bool Pressed(KeyCode key) => key != KeyCode.None && Input.GetKeyDown(key);

        /// <summary>Mouse position against the player grid.</summary>
        private static bool PointerOverInventory(InventoryGui gui)
        {
            if (gui.m_player == null ||
                !UiBounds.Visible(gui.m_player, gui.m_player, out Vector2 min, out Vector2 max))
                return false;

            // The pointer is taken into m_player's local space, dropping z, and tested edges
            // included against the min/max box UiBounds.Visible reports.
            Vector3 pointer = ZInput.pointerPosition;
            Vector2 local = gui.m_player.InverseTransformPoint(pointer);
            return local.x >= min.x && local.x <= max.x && local.y >= min.y && local.y <= max.y;
        }

        /// <summary>The player-grid item under the cursor, for Quick stack's per-item lock.</summary>
        private static ItemDrop.ItemData HoveredItem(InventoryGui gui)
        {
            InventoryGrid grid = gui.m_playerGrid;
            InventoryElement hovered = grid != null ? grid.GetHoveredElement() : null;
            // A missing grid or an inactive element yields null, and GetItemAt can still return
            // null for an empty cell.
            if (hovered == null || !hovered.gameObject.activeInHierarchy)
                return null;

            return grid.GetInventory().GetItemAt(hovered.Position.x, hovered.Position.y);
        }

        /// <summary>Ignore hotkeys while a text field or dialog (split, trash confirm, chat, console, names) has focus.</summary>
        private static bool Typing(InventoryGui gui)
        {
            // The trash dialog is checked first, then chat, console, text-input popups and the
            // game's split dialog, and last any focused TextMeshPro input field.
            if (_dialog != null)
                return true;
            if (Chat.instance != null && Chat.instance.HasFocus())
                return true;
            if (Console.IsVisible() || TextInput.IsVisible())
                return true;
            if (gui.m_splitDialog != null && gui.m_splitDialog.IsActive)
                return true;

            GameObject selected = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
            return selected != null && selected.GetComponent<TMP_InputField>() != null;
        }

        private static void OnSortInventory()
        {
            var player = Player.m_localPlayer;
            if (player == null || !Plugin.ModEnabled.Value || !Plugin.SortEnabled.Value)
                return;

            // Clears the cursor so nothing is still held while items are rearranged.
            InventoryGui.instance.SetupDragItem(null, null, 1);
            Inventory inventory = player.GetInventory();
            // The chest sort passes 0, the full height and no filter. Here the values are 1 and
            // EquipmentSlots.NormalRows, with QuickStackLocks.IsFixedCell as the filter.
            InventorySorter.Sort(inventory, 1, EquipmentSlots.NormalRows(inventory), QuickStackLocks.IsFixedCell);
        }

        private static void OnSortChest()
        {
            InventoryGui gui = InventoryGui.instance;
            Container chest = gui.m_currentContainer;
            // Ownership is checked again because a button click reaches this without the hotkey's
            // routing.
            if (chest == null || !chest.IsOwner() || !Plugin.ModEnabled.Value || !Plugin.SortEnabled.Value)
                return;

            gui.SetupDragItem(null, null, 1);
            Inventory inventory = chest.GetInventory();
            InventorySorter.Sort(inventory, 0, inventory.GetHeight(), null);
        }

        private static void OnRestock()
        {
            var player = Player.m_localPlayer;
            if (player == null || !Plugin.ModEnabled.Value || !Plugin.RestockEnabled.Value)
                return;

            InventoryGui.instance.SetupDragItem(null, null, 1);

            // The chest being looked at first, then the nearby ones, each once
            List<Container> chests = new();
            Container current = InventoryGui.instance.m_currentContainer;
            if (current != null && current.IsOwner())
                chests.Add(current);
            // Contains stops the open chest from being listed twice when the range search also
            // returns it. For example, open chest A with nearby A and B gives [A, B].
            foreach (Container nearby in ContainerHelper.GetNearbyContainers(player.transform.position, Plugin.RestockRange.Value, player.GetPlayerID()))
                if (!chests.Contains(nearby))
                    chests.Add(nearby);

            // With no chest to draw from, a centre message replaces the restock.
            if (chests.Count == 0)
            {
                player.Message(MessageHud.MessageType.Center, ModLocalization.Get("qol_restock_nochests"));
                return;
            }

            InventorySorter.RestockFromChests(player, chests);
        }

        /// <summary>Every button is the vanilla "Stack all" one, cloned, so it ships no asset of its own and takes the fonts and colours of the bottom row.</summary>
        private static Button CreateInventoryButton(InventoryGui gui, string name, string captionKey, UnityAction onClick)
        {
            // Returns null when the template or parent is missing. The field then stays null and
            // ShowPostfix tries again on the next opening.
            if (gui.m_stackAllButton == null || gui.m_player == null)
                return null;

            return CloneButton(gui.m_stackAllButton, gui.m_player, name, captionKey, onClick);
        }

        /// <summary>Quick stack, Restock and Sort as square mini buttons in one row (index 0, 1, 2), with tooltips; hotkeys reach the game from Update.</summary>
        public static void PlaceMiniButtons(InventoryGui gui)
        {
            if (gui == null || gui.m_player == null)
                return;

            // The Quick stack button is looked up by name under the player panel, not held in a
            // field, and is skipped if absent.
            var quick = gui.m_player.Find("QuickStackButton");
            if (quick != null)
                PlaceQuickStackButton(gui, (RectTransform)quick);

            if (_restock != null)
                PlaceMiniButton(gui, (RectTransform)_restock.transform, 1, "qol_restock_button", "qol_restock_tip", Plugin.RestockKey.Value, "qol_button_hotkey");
            if (_sortInventory != null)
                PlaceMiniButton(gui, (RectTransform)_sortInventory.transform, 2, "qol_sort_button", "qol_sort_tip", Plugin.SortKey.Value, "qol_button_hotkey");
        }

        /// <summary>Quick stack's mini button, first in the row.</summary>
        public static void PlaceQuickStackButton(InventoryGui gui, RectTransform button)
        {
            PlaceMiniButton(gui, button, 0, "qol_quickstack_button", "qol_quickstack_tip", Plugin.QuickStackKey.Value, "qol_quickstack_hotkey", QuickStackLocks.Hint());
        }

        /// <summary>Places a mini button at its index in the equipment grid's button row, else right of the weight box.</summary>
        public static void PlaceMiniButton(InventoryGui gui, RectTransform button, int index, string nameKey, string tipKey, KeyCode key, string hotkeyKey = "qol_button_hotkey", string extra = null)
        {
            Vector2 middle;
            // The equipment grid's button row is preferred, offset from its top-left corner to the
            // first button's centre.
            if (EquipmentSlotsPatches.GridPatch.ButtonRowTopLeft(gui, out Vector2 buttonRow))
                middle = buttonRow + new Vector2(19f, -23f);
            else
            {
                // Fallback: start just right of the weight box, centred on it vertically. A box
                // spanning x 100..160 puts index 0 at 160 + 4 + 19 = 183 and index 2 at 183 + 84 =
                // 267. With neither anchor, the button keeps its cloned position.
                Transform weight = gui.m_player.Find("Weight");
                if (weight == null || !UiBounds.Visible(gui.m_player, weight, out Vector2 min, out Vector2 max))
                    return;
                middle = new Vector2(max.x + MiniGap + MiniSize / 2f, (min.y + max.y) / 2f);
            }

            PlaceSmall(gui, button, new Vector2(middle.x + index * (MiniSize + MiniGap), middle.y), nameKey, tipKey, key, hotkeyKey, extra);
        }

        /// <summary>Chest sort, centred above the chest window's weight box, with the Sort hotkey.</summary>
        private static void PlaceChestSortButton(InventoryGui gui, RectTransform button)
        {
            Transform weight = gui.m_container != null ? gui.m_container.Find("Weight") : null;
            if (weight == null || !UiBounds.Visible(gui.m_container, weight, out Vector2 min, out Vector2 max))
                return;

            // Centred horizontally on the chest's weight box, with the button's bottom edge 4
            // above the box's top: y = max.y + 4 + 19.
            Vector2 middle = new((min.x + max.x) / 2f, max.y + MiniGap + MiniSize / 2f);
            PlaceSmall(gui, button, middle, "qol_sort_button", "qol_sortchest_tip", Plugin.SortKey.Value);
        }

        /// <summary>At mini size the caption no longer fits: one letter (the hotkey, else the name's first) stands for the button, and the tooltip says what it does and names the hotkey.</summary>
        private static void PlaceSmall(InventoryGui gui, RectTransform button, Vector2 middle, string nameKey, string tipKey, KeyCode key, string hotkeyKey = "qol_button_hotkey", string extra = null)
        {
            button.sizeDelta = new Vector2(MiniSize, MiniSize);

            // A centred pivot keeps the tooltip's anchoredPosition (inherited from the template) aimed at the button itself
            button.pivot = new Vector2(0.5f, 0.5f);
            button.localPosition = new Vector3(middle.x, middle.y, 0f);

            string topic = ModLocalization.Get(nameKey);
            string hotkey = KeyLabel(key);
            // For example, Sort bound to R shows "R" and Alpha1 shows "1". An unbound key, or a
            // long name such as LeftShift, falls back to the first letter of the localized name.
            string letter = hotkey.Length > 0 ? hotkey : topic.Substring(0, 1);
            foreach (TMP_Text label in button.GetComponentsInChildren<TMP_Text>(true))
            {
                label.text = letter;
                // Auto-sizing between 10 and 20 lets the single letter fit the 38-unit square
                // whatever size the template label had.
                label.enableAutoSizing = true;
                label.fontSizeMin = 10f;
                label.fontSizeMax = 20f;
            }
            // Legacy Text labels get the letter too, so it replaces the caption whichever label
            // kind the clone holds.
            foreach (Text label in button.GetComponentsInChildren<Text>(true))
                label.text = letter;

            // An existing tooltip on the clone is reused, otherwise one is added. It gets the
            // inventory's tooltip prefab only when it has none.
            UITooltip tooltip = button.GetComponent<UITooltip>() ?? button.gameObject.AddComponent<UITooltip>();
            if (tooltip.m_tooltipPrefab == null)
                tooltip.m_tooltipPrefab = TooltipPrefab(gui);
            tooltip.m_topic = topic;
            // The text is the description, then the extra line if given, then the hotkey line. A
            // key with no short label, whether unbound or longer than three letters, gets no
            // hotkey line.
            tooltip.m_text = ModLocalization.Get(tipKey) + (string.IsNullOrEmpty(extra) ? "" : "\n" + extra)
                + (hotkey.Length > 0 ? "\n" + ModLocalization.Get(hotkeyKey, hotkey) : "");
        }

        /// <summary>A short key name for the button face; none for names longer than three letters.</summary>
        private static string KeyLabel(KeyCode key)
        {
            if (key == KeyCode.None)
                return "";

            string name = key.ToString();
            // Number-row keys drop the Alpha prefix, so Alpha5 becomes 5. F12 stays, while Mouse0
            // and Space come out empty for being too long.
            if (name.StartsWith("Alpha"))
                name = name.Substring("Alpha".Length);
            if (name.Length > 3)
                return "";

            return name;
        }

        /// <summary>The first tooltip prefab found in the inventory.</summary>
        public static GameObject TooltipPrefab(InventoryGui gui)
        {
            // Inactive children are searched too. If no inventory tooltip has a prefab, null is
            // returned and the mini button's tooltip stays without one.
            foreach (UITooltip tooltip in gui.GetComponentsInChildren<UITooltip>(true))
                if (tooltip.m_tooltipPrefab != null)
                    return tooltip.m_tooltipPrefab;

            return null;
        }

        private static Button CreateChestButton(InventoryGui gui, string name, string captionKey, UnityAction onClick)
        {
            if (gui.m_stackAllButton == null || gui.m_container == null)
                return null;

            return CloneButton(gui.m_stackAllButton, gui.m_container, name, captionKey, onClick);
        }

        /// <summary>Clones get a fresh click event, so the vanilla listeners do not come along.</summary>
        public static Button CloneButton(Button template, Transform parent, string name, string captionKey, UnityAction onClick)
        {
            // With worldPositionStays false the clone lays out relative to its new parent. The
            // rect values are then copied from the template explicitly and the scale reset to one.
            GameObject clone = UnityEngine.Object.Instantiate(template.gameObject, parent, false);
            clone.name = name;

            var rect = (RectTransform)clone.transform;
            var source = (RectTransform)template.transform;
            rect.localScale = Vector3.one;
            rect.anchorMin = source.anchorMin;
            rect.anchorMax = source.anchorMax;
            rect.pivot = source.pivot;
            rect.sizeDelta = source.sizeDelta;

            // The caption goes into every label, TextMeshPro and legacy Text alike, inactive ones
            // included.
            string caption = ModLocalization.Get(captionKey);
            foreach (TMP_Text label in clone.GetComponentsInChildren<TMP_Text>(true))
                label.text = caption;
            foreach (Text label in clone.GetComponentsInChildren<Text>(true))
                label.text = caption;

            var button = clone.GetComponent<Button>();
            button.onClick = new Button.ButtonClickedEvent();
            button.onClick.AddListener(onClick);

            return button;
        }

        private static GameObject CreateTrashSlot(InventoryGui gui)
        {
            // The armour box is found by name. Without it no slot is made, and the search repeats
            // on the next opening.
            Transform armor = gui.m_player != null ? gui.m_player.Find("Armor") : null;
            if (armor == null)
            {
                Plugin.Log.LogWarning("[Trash] Armor box not found in the inventory; skipping the trash slot.");
                return null;
            }

            // The clone sits right after the armour box in sibling order and 78 lower, keeping the
            // box's look.
            Transform trash = UnityEngine.Object.Instantiate(armor, armor.parent, false);
            trash.name = "QoLTrash";
            trash.SetSiblingIndex(armor.GetSiblingIndex() + 1);
            ((RectTransform)trash).anchoredPosition -= new Vector2(0f, TrashBelowArmor);

            // The clone keeps the Armor caption and icon: swap the caption and the icon
            SetTrashLabel(trash);
            Transform icon = trash.Find("armor_icon");
            if (icon != null && icon.TryGetComponent(out Image image) && ModAssets.TrashIcon != null)
                image.sprite = ModAssets.TrashIcon;

            // A full-size button catching the click, on top and transparent
            var catcher = new GameObject("QoLTrashButton", typeof(RectTransform), typeof(Image), typeof(Button));
            var catcherRect = (RectTransform)catcher.transform;
            // As the last child added, it draws above the cloned caption and icon and gets the
            // click first.
            catcherRect.SetParent(trash, false);
            catcherRect.anchoredPosition = Vector2.zero;
            catcherRect.sizeDelta = new Vector2(70f, 74f);
            // Alpha zero hides the image while it still serves as the Graphic the Button needs for
            // clicks.
            catcher.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0f);
            catcher.GetComponent<Button>().onClick.AddListener(OnTrashClicked);

            return trash.gameObject;
        }

        /// <summary>Restored after each opening.</summary>
        private static void SetTrashLabel(Transform trash)
        {
            Transform caption = trash.Find("ac_text");
            if (caption != null && caption.TryGetComponent(out TMP_Text text))
                text.text = ModLocalization.Get("qol_trash_label");
        }

        private static void OnTrashClicked()
        {
            InventoryGui gui = InventoryGui.instance;
            var player = Player.m_localPlayer;
            if (gui == null || player == null || !Plugin.ModEnabled.Value || !Plugin.TrashEnabled.Value || _dialog != null)
                return;

            // The item being dragged
            ItemDrop.ItemData item = gui.m_dragItem;
            Inventory inventory = gui.m_dragInventory;
            int amount = gui.m_dragAmount;
            // The item must still be in the inventory it was dragged from. With nothing held, the
            // player gets a hint instead.
            if (item == null || inventory == null || !inventory.ContainsItem(item))
            {
                player.Message(MessageHud.MessageType.Center, ModLocalization.Get("qol_trash_hint"));
                return;
            }

            // Holding either Shift deletes at once; otherwise a confirmation is asked first.
            if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))
                Trash(item, inventory, amount);
            else
                AskToTrash(gui, item, inventory, amount);
        }

        private static void Trash(ItemDrop.ItemData item, Inventory inventory, int amount)
        {
            InventoryGui gui = InventoryGui.instance;
            var player = Player.m_localPlayer;
            // Checked again because the item can move or vanish while the confirm dialog is open.
            if (gui == null || player == null || !inventory.ContainsItem(item))
                return;

            // A whole stack is unequipped and removed outright. Part of a stack removes only
            // amount, so dragging 20 of 50 leaves 30.
            if (amount >= item.m_stack)
            {
                player.RemoveEquipAction(item);
                player.UnequipItem(item, false);
                inventory.RemoveItem(item);
            }
            else
                inventory.RemoveItem(item, amount);

            // The cursor is cleared and the crafting panel refreshed because the inventory's
            // contents changed.
            gui.SetupDragItem(null, null, 1);
            gui.UpdateCraftingPanel(false);

            Plugin.Log.LogInfo($"[Trash] Deleted {amount} x {item.m_shared.m_name}.");
        }

        /// <summary>The game's own split dialog, holding just the amount and Delete buttons.</summary>
        private static void AskToTrash(InventoryGui gui, ItemDrop.ItemData item, Inventory inventory, int amount)
        {
            // Without the game's split dialog to clone, the item is trashed with no confirmation.
            if (gui.m_splitDialog == null)
            {
                Trash(item, inventory, amount);
                return;
            }

            // A fresh copy is made for each request, parented to the inventory GUI, and the game's
            // own split dialog is left as it is.
            _dialog = UnityEngine.Object.Instantiate(gui.m_splitDialog.gameObject, gui.transform, false);
            _dialog.name = "QoLTrashDialog";

            var split = _dialog.GetComponent<SplitDialog>();
            // Disabling the SplitDialog component stops its script on the copy. The slider is
            // hidden so the amount stays the dragged amount.
            split.enabled = false;
            if (split.m_splitSlider != null)
                split.m_splitSlider.gameObject.SetActive(false);
            if (split.m_splitIcon != null)
                split.m_splitIcon.sprite = item.GetIcon();
            if (split.m_splitIconName != null)
                split.m_splitIconName.text = Localization.instance.Localize(item.m_shared.m_name);
            if (split.m_splitAmount != null)
                split.m_splitAmount.text = amount > 1 ? amount.ToString() : "";

            // The dialog clones keep the vanilla split listeners: OK would try to split
            if (split.m_splitOkButton != null)
            {
                split.m_splitOkButton.onClick = new Button.ButtonClickedEvent();
                // The dialog closes before the trash, and the lambda keeps this request's item,
                // inventory and amount.
                split.m_splitOkButton.onClick.AddListener(() =>
                {
                    CloseDialog();
                    Trash(item, inventory, amount);
                });
                foreach (TMP_Text label in split.m_splitOkButton.GetComponentsInChildren<TMP_Text>(true))
                {
                    label.text = ModLocalization.Get("qol_trash_confirm");
                    label.color = new Color(1f, 0.3f, 0.2f);
                }
            }
            if (split.m_splitCancelButton != null)
            {
                split.m_splitCancelButton.onClick = new Button.ButtonClickedEvent();
                split.m_splitCancelButton.onClick.AddListener(CloseDialog);
            }

            _dialog.SetActive(true);
        }

        private static void CloseDialog()
        {
            // Destroy happens at frame end, but the field is cleared at once so Typing and
            // OnTrashClicked see the dialog closed. With no dialog open, the call does nothing.
            if (_dialog != null)
                UnityEngine.Object.Destroy(_dialog);
            _dialog = null;
        }
    }
}
