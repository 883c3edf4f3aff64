/*
 * Turns extra rows of the local player's inventory into worn-gear cells and optional looking
 * cells, and patches Player, Humanoid, Inventory and InventoryGui so those cells act as slots
 * rather than storage. Row counts pass through the SetInventorySize prefix, which hands them to
 * EquipmentSlots and saves them under "invrows"; spawning and switch changes reach it through
 * Setup. Equipping moves a piece into its cell and unequipping moves it out, while a drag into or
 * out of a cell is checked first, placed by the game, then equipped or unequipped in the
 * finalizer. The shared counters _equipping and _dragging, and the flag _allowSlotPlacement, keep
 * these paths from acting twice. Free-space queries count only normal cells, and a grid postfix
 * moves the slot cells into a side panel with labels, a backing and a toggle for the looking row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using ValheimPureQoLModPack.Utils;
using Object = UnityEngine.Object;

namespace ValheimPureQoLModPack.Patches
{
    // Equipment slots in a panel beside the player inventory. Extra inventory rows hold
    // the worn gear and, optionally, the looking slots; those cells are kept out of
    // normal item storage.
    public static class EquipmentSlotsPatches
    {
        // Equip/Unequip postfixes run while an equip handler (ours or the game's)
        // is placing the item — our own MoveInto/MoveOutOf must not recurse.
        private static int _equipping;

        /// <summary>
        /// Layout sizes in UI units, used by Place and LayOut.
        /// </summary>
        private const float LabelHeight = 18f;
        /// <summary>
        /// Matches the x % 3 row in Place, so each panel column stacks three cells and the panel
        /// height fits three label-plus-cell steps.
        /// </summary>
        private const int PanelRows = 3;
        private const float PanelGap = 8f;
        private const float PanelTopPadding = 4f;
        private const float HeaderHeight = 30f;
        private const float HeaderGap = 2f;

        /// <summary>
        /// True while a drag handled by DropPatch is running; the equip postfixes stand aside then
        /// because the drag finalizer equips and unequips itself.
        /// </summary>
        private static bool Busy { get { return _dragging > 0; } }

        // With the slots off, the inventory stays tall enough for every carried item,
        // so nothing is lost.
        private static bool KeepStranded(Player player, int rows)
        {
            // Same range as the enabled path; for example a stored 12 becomes 9.
            rows = Mathf.Clamp(rows, 0, 9);
            // When EquipmentSlots.RescueStranded reports true, the prefix returns true and the
            // game's own resize runs.
            if (EquipmentSlots.RescueStranded(player, rows))
                return true;

            // The height is the larger of the asked-for rows and the lowest occupied row plus one;
            // with rows 4 and an item at y = 6 the inventory is kept at 7 rows.
            int reserve = rows;
            foreach (ItemDrop.ItemData other in player.m_inventory.GetAllItems())
                reserve = Mathf.Max(reserve, other.m_gridPos.y + 1);
            player.m_inventory.SetHeight(reserve);
            // The asked-for count is saved, not the kept height, so the next Setup asks for the
            // same rows again.
            player.AddUniqueKeyValue("invrows", rows.ToString());
            if (InventoryGui.instance != null) InventoryGui.instance.SetInventorySize(reserve);
            player.Message(MessageHud.MessageType.Center, ModLocalization.Get("qol_slot_kept"));
            // False skips the game's SetInventorySize, which would cut off the rows that still
            // hold items.
            return false;
        }

        private static void Setup(Player player)
        {
            // Nothing happens with the mod or the slots off, or without a player.
            if (!Plugin.ModEnabled.Value || !Plugin.EquipmentSlots.Value || player == null) return;
            HookSettings();
            // A missing or unreadable saved value falls back to 4 rows; the call below goes
            // through the SetInventorySize prefix.
            int rows = player.TryGetUniqueKeyValue("invrows", out string stored) && int.TryParse(stored, out int parsed)
                ? parsed : 4;
            player.SetInventorySize(rows);
        }

        [HarmonyPatch(typeof(Player), nameof(Player.SetInventorySize))]
        public static class SetInventorySizePatch
        {
            [HarmonyPrefix]
            public static bool Prefix(Player __instance, int rows)
            {
                // Players other than the local one keep the game's behaviour.
                if (__instance != Player.m_localPlayer) return true;

                if (!Plugin.ModEnabled.Value || !Plugin.EquipmentSlots.Value)
                    return KeepStranded(__instance, rows);

                HookSettings();
                rows = Mathf.Clamp(rows, 0, 9);
                // Once the slots are set up for this player, the current BaseRows is passed as the
                // second count; before that the new rows are passed for both.
                int normal = EquipmentSlots.IsReadyFor(__instance) ? EquipmentSlots.BaseRows : rows;
                EquipmentSlots.SetBaseRows(__instance, rows, normal);
                __instance.AddUniqueKeyValue("invrows", rows.ToString());
                ResizePanel();

                // DropInvalidItems is called through the Humanoid base type.
                Humanoid humanoid = __instance;
                humanoid.DropInvalidItems();
                // Sweep runs after invalid items are dropped, followed by the looking slots being
                // released when that option is off and then refreshed.
                EquipmentSlots.Sweep(__instance);
                if (!Plugin.AppearanceSlots.Value) Appearance.Release(__instance);
                Appearance.Refresh(__instance);
                // The game's resize never runs for the local player with slots on; the row change
                // rests on SetBaseRows and ResizePanel.
                return false;
            }
        }

        // =====================================================================
        //  Adding the slot rows at spawn, moving slot items
        // =====================================================================

        [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
        public static class SpawnedPatch
        {
            [HarmonyPostfix]
            public static void Postfix(Player __instance)
            {
                if (__instance != Player.m_localPlayer) return;
                HookSettings();
                // Setup only runs when the slot rows are not yet in place, so a respawn keeps the
                // current layout.
                if (!EquipmentSlots.IsReadyFor(__instance)) Setup(__instance);
            }
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
        public static class EquipPatch
        {
            [HarmonyPrefix]
            public static void Prefix()
            {
                // Counts nested EquipItem calls; the counter is above zero for the whole call,
                // including any UnequipItem made inside it.
                _equipping++;
            }

            /// <summary>
            /// A finalizer runs even when EquipItem throws, so the counter always comes back down.
            /// </summary>
            [HarmonyFinalizer]
            public static void Finalizer()
            {
                _equipping--;
            }

            [HarmonyPostfix]
            public static void Postfix(Humanoid __instance, ItemDrop.ItemData item, bool __result)
            {
                // Skipped when the equip failed, during a drag, for non-players, or when the slots
                // are not active for this player.
                if (!__result || Busy || !(__instance is Player player) ||
                    !EquipmentSlots.IsReadyFor(player) || !EquipmentSlots.Active) return;
                // A negative SlotIndex means the piece has no slot; only items inside the player's
                // own inventory are moved.
                if (EquipmentSlots.SlotIndex(item) < 0 || !player.m_inventory.ContainsItem(item)) return;

                // The inventory change is reported only when the piece was actually moved into its
                // cell.
                if (EquipmentSlots.MoveIntoSlot(player.m_inventory, item))
                    player.m_inventory.Changed(setChanged: false, overrideChanged: false);
            }
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipItem))]
        public static class UnequipPatch
        {
            [HarmonyPostfix]
            public static void Postfix(Humanoid __instance, ItemDrop.ItemData item)
            {
                // Skipped while any EquipItem is running, so an unequip made while equipping
                // another piece leaves placement to the equip postfix.
                if (item == null || _equipping > 0 || Busy || !(__instance is Player player) ||
                    !EquipmentSlots.Active || !EquipmentSlots.IsReadyFor(player)) return;

                Inventory inventory = player.m_inventory;
                // Only pieces sitting in a gear cell are moved back into normal storage.
                if (!inventory.ContainsItem(item) || !EquipmentSlots.IsGearCell(inventory, item.m_gridPos.y))
                    return;

                // Without a free normal cell the piece stays in its gear cell and the player is
                // told there is no room.
                if (EquipmentSlots.MoveOutOfSlot(inventory, item))
                    inventory.Changed(setChanged: false, overrideChanged: false);
                else
                    player.Message(MessageHud.MessageType.Center, ModLocalization.Get("qol_slot_noroom"));
            }
        }

        // =====================================================================
        //  Slot cells are gear-only; moving items through them does the conversion
        // =====================================================================

        private static int _dragging;
        /// <summary>
        /// While true, a positioned AddItem may target slot cells; DropPatch opens it for the
        /// game's move and its finalizer closes it.
        /// </summary>
        private static bool _allowSlotPlacement;

        // Drops into or out of the slot cells are checked here; an accepted move is
        // equipped or unequipped once the game has placed it.
        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnSelectedItem))]
        public static class DropPatch
        {
            [HarmonyPrefix]
            public static bool Prefix(InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData item,
                Vector2i pos, out DragState __state)
            {
                // A default state has Active false, which makes the finalizer do nothing.
                __state = default;
                Player player = Player.m_localPlayer;
                // Only clicks that drop a held item are checked; everything else goes straight to
                // the game.
                if (player == null || !EquipmentSlots.Active || __instance.m_dragGo == null || __instance.m_dragItem == null)
                    return true;

                Inventory inventory = player.m_inventory;
                Inventory target = grid.GetInventory();
                ItemDrop.ItemData dragged = __instance.m_dragItem;
                // A drag counts as from a slot only when it starts in the player's own inventory,
                // so a chest item on the same row is not a slot item.
                bool fromSlot = __instance.m_dragInventory == inventory &&
                    EquipmentSlots.IsGearCell(inventory, dragged.m_gridPos.y);
                bool toSlot = target == inventory && EquipmentSlots.IsGearCell(inventory, pos.y);

                bool fromLook = __instance.m_dragInventory == inventory &&
                    EquipmentSlots.IsLookCell(inventory, dragged.m_gridPos.y);
                bool toLook = target == inventory && EquipmentSlots.IsLookCell(inventory, pos.y);
                // Moves that touch no slot cell are left to the game unchanged.
                if (!fromSlot && !toSlot && !fromLook && !toLook) return true;

                // An exchange between a gear cell and the looking slots is not offered.
                if ((fromSlot && toLook) || (fromLook && toSlot)) return false;

                // The looking slots take only pieces that fit them, and never equipped gear.
                if (toLook && (!Appearance.Fits(dragged, pos.x) || dragged.m_equipped))
                {
                    // Dropping a piece back onto its own looking cell is refused silently; any
                    // other refusal names the slot.
                    if (!fromLook || dragged.m_gridPos != pos) SlotRefusal(player, pos.x);
                    return false;
                }
                // A piece swapped back into a looking cell must fit that cell.
                if (fromLook && !toLook && item != null && item != dragged &&
                    !Appearance.Fits(item, dragged.m_gridPos.x))
                {
                    SlotRefusal(player, dragged.m_gridPos.x);
                    return false;
                }
                // Gear cells take only the piece their slot is for — gloves into head, a helmet
                // into hands, or an ordinary piece into any of them is refused.
                if (toSlot && !EquipmentSlots.Fits(dragged, pos.x))
                {
                    if (!fromSlot || dragged.m_gridPos != pos) SlotRefusal(player, pos.x);
                    return false;
                }
                // The piece that a swap would send back into the gear cell the drag started from
                // must fit that cell too.
                if (fromSlot && !toSlot && item != null && item != dragged &&
                    !EquipmentSlots.Fits(item, dragged.m_gridPos.x))
                {
                    SlotRefusal(player, dragged.m_gridPos.x);
                    return false;
                }

                // The game does the move itself, with the slot cells open for placement
                // for the duration of the drag.
                __state = new DragState
                {
                    Active = true,
                    FromSlot = fromSlot,
                    ToSlot = toSlot,
                    Look = fromLook || toLook,
                    Origin = dragged.m_gridPos,
                    Target = pos,
                    TargetInventory = target,
                };
                // Makes Busy true, so the equip postfixes triggered by the game's move do nothing
                // until the finalizer.
                _dragging++;
                _allowSlotPlacement = true;
                return true;
            }

            [HarmonyFinalizer]
            public static void Finalizer(DragState __state)
            {
                // Only drags the prefix accepted reach this point; the counter and flag are reset
                // even if the game's handler threw.
                if (!__state.Active) return;

                _dragging--;
                _allowSlotPlacement = false;

                Player player = Player.m_localPlayer;
                if (player == null) return;
                Inventory inventory = player.m_inventory;

                if (__state.ToSlot)
                {
                    // Whatever now sits in the target gear cell is worn, unless it already is.
                    ItemDrop.ItemData arrived = inventory.GetItemAt(__state.Target.x, __state.Target.y);
                    if (arrived != null && !arrived.m_equipped) player.EquipItem(arrived, triggerEquipEffects: true);
                }
                if (__state.FromSlot)
                {
                    // The moved piece is looked up only when it landed in the player's own
                    // inventory.
                    ItemDrop.ItemData returned = __state.TargetInventory == inventory
                        ? inventory.GetItemAt(__state.Target.x, __state.Target.y) : null;
                    // A piece that left the gear cells but is still worn is unequipped.
                    if (returned != null && returned.m_equipped && !EquipmentSlots.IsGearCell(inventory, returned.m_gridPos.y))
                        player.UnequipItem(returned, triggerEquipEffects: true);

                    // A swap may have put another piece into the origin gear cell; it is equipped.
                    // Dragging worn helmet A onto helmet B in the bag leaves B in the head cell
                    // worn and A in the bag unequipped.
                    ItemDrop.ItemData replacement = inventory.GetItemAt(__state.Origin.x, __state.Origin.y);
                    if (replacement != null && !replacement.m_equipped) player.EquipItem(replacement, triggerEquipEffects: true);
                }
                // Any move through a looking cell refreshes the appearance.
                if (__state.Look) Appearance.Refresh(player);
            }
        }

        // Slot cells take items only while a drag swap is running, or when the caller
        // skips the position check.
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool))]
        public static class PositionedAddPatch
        {
            [HarmonyPrefix]
            public static bool Prefix(Inventory __instance, int y, bool skipValidPositionCheck, ref bool __result)
            {
                // Callers that skip the position check, drag moves, and rows outside the slot
                // cells go to the game as usual.
                if (skipValidPositionCheck || _allowSlotPlacement ||
                    !EquipmentSlots.IsSlotCell(__instance, y))
                    return true;

                // Other positioned adds into a slot cell report failure without placing anything.
                __result = false;
                return false;
            }
        }

        // A positioned add aimed at a slot cell goes through the plain AddItem instead.
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), typeof(ItemDrop.ItemData), typeof(Vector2i))]
        public static class PositionedPublicAddPatch
        {
            [HarmonyPrefix]
            public static bool Prefix(Inventory __instance, ItemDrop.ItemData item, Vector2i pos, ref bool __result)
            {
                // Instead of failing, an add aimed at a slot cell falls back to the unpositioned
                // AddItem, which finds its own place.
                if (_allowSlotPlacement || !EquipmentSlots.IsSlotCell(__instance, pos.y)) return true;

                __result = __instance.AddItem(item);
                return false;
            }
        }

        // =====================================================================
        //  Empty space is calculated only outside the reserved slot cells
        // =====================================================================

        [HarmonyPatch(typeof(Inventory), nameof(Inventory.FindEmptySlot))]
        public static class FindEmptySlotPatch
        {
            [HarmonyPrefix]
            public static bool Prefix(Inventory __instance, bool topFirst, ref Vector2i __result)
            {
                // Inventories without slot rows keep the game's search.
                if (!EquipmentSlots.IsSlotInventory(__instance)) return true;
                // The free cell is searched for among normal cells only, so new items never land
                // in a slot cell.
                __result = EquipmentSlots.FindFreeNormalCell(__instance, topFirst);
                return false;
            }
        }

        [HarmonyPatch(typeof(Inventory), nameof(Inventory.GetEmptySlots))]
        public static class EmptySlotsPatch
        {
            [HarmonyPrefix]
            public static bool Prefix(Inventory __instance, ref int __result)
            {
                if (!EquipmentSlots.IsSlotInventory(__instance)) return true;
                // Only normal cells count as empty.
                __result = EquipmentSlots.FreeNormalCells(__instance);
                return false;
            }
        }

        [HarmonyPatch(typeof(Inventory), nameof(Inventory.HaveEmptySlot))]
        public static class HaveEmptySlotPatch
        {
            [HarmonyPrefix]
            public static bool Prefix(Inventory __instance, ref bool __result)
            {
                if (!EquipmentSlots.IsSlotInventory(__instance)) return true;
                // Same count as GetEmptySlots, so the two answers always agree.
                __result = EquipmentSlots.FreeNormalCells(__instance) > 0;
                return false;
            }
        }

        [HarmonyPatch(typeof(Inventory), nameof(Inventory.CanAddItem), typeof(ItemDrop.ItemData), typeof(int))]
        public static class CanAddItemPatch
        {
            [HarmonyPrefix]
            public static bool Prefix(Inventory __instance, ItemDrop.ItemData item, int stack, ref bool __result)
            {
                if (!EquipmentSlots.IsSlotInventory(__instance)) return true;
                // A stack of zero or less means the item's whole stack.
                if (stack <= 0) stack = item.m_stack;
                // Room is free space in existing partial stacks plus empty normal cells times the
                // max stack; 5 in stacks plus 2 cells × 50 gives 105, enough for a stack of 60.
                __result = __instance.FindFreeStackSpace(item.m_shared.m_name, item.m_worldLevel) +
                    EquipmentSlots.FreeNormalCells(__instance) * item.m_shared.m_maxStackSize >= stack;
                return false;
            }
        }


        /// <summary>
        /// Created once by Panel under the player panel and reused; the slot cells are moved into
        /// it.
        /// </summary>
        private static RectTransform _panel;
        /// <summary>
        /// When this differs from the grid's first element, the next grid update runs LayOut again.
        /// </summary>
        private static InventoryElement _laidOutWith;   // grid the cells were placed for
        private static Vector2 _inset;                  // panel-left to cell-left, panel-top to first label
        private static bool _laidOutHeader;             // whether the header's height is in _inset
        /// <summary>
        /// Created only when the looking slots are on, cloned from the game's stack-all button.
        /// </summary>
        private static Button _lookButton;
        private static Color _lookButtonText = Color.white;   // how a button's text normally reads

        [HarmonyPatch(typeof(InventoryGui), "Show")]
        public static class ShowPatch
        {
            [HarmonyPostfix]
            public static void Postfix()
            {
                // Clearing the record forces a new layout on the next grid update.
                _laidOutWith = null;    // re-place cells if the player grid was rebuilt
            }
        }

        [HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.UpdateGui))]
        public static class GridPatch
        {
            /// <summary>
            /// The one-time dump of inventory images runs only once per session.
            /// </summary>
            private static bool _hierarchyLogged;

            [HarmonyPostfix]
            public static void Postfix(InventoryGrid __instance)
            {
                InventoryGui gui = InventoryGui.instance;
                // Only the player's own grid gets the panel.
                if (gui == null || __instance != gui.m_playerGrid) return;
                Inventory inventory = __instance.m_inventory;
                if (!EquipmentSlots.IsSlotInventory(inventory))
                {
                    // Another inventory in the player grid hides the slots panel.
                    if (_panel != null && _panel.gameObject.activeSelf) _panel.gameObject.SetActive(false);
                    return;
                }

                int width = inventory.GetWidth();
                int slotRow = EquipmentSlots.SlotRow, lookRow = EquipmentSlots.LookRow;
                // Until the grid has elements through the looking row, nothing is placed.
                if (__instance.m_elements.Count < (lookRow + 1) * width) return;

                RectTransform panel = Panel(gui);
                if (!panel.gameObject.activeSelf) panel.gameObject.SetActive(true);
                // The layout reruns when the grid was rebuilt or when the looking slots were
                // switched on or off, since the header height changes the inset.
                if (_laidOutWith != __instance.m_elements[0] || _laidOutHeader != Plugin.AppearanceSlots.Value)
                    LayOut(gui, __instance);
                ColorLookButton();

                // The gear cells show unless the looking row is shown; only used columns are placed.
                bool showing = Appearance.Showing;
                float space = __instance.m_elementSpace;
                for (int x = 0; x < width; x++)
                {
                    // Element slotRow × width + x is cell x of the gear row; only columns that
                    // have a slot type are shown, and only the first four looking columns.
                    Place(panel, __instance.m_elements[slotRow * width + x], x,
                        !showing && x < EquipmentSlots.SlotTypes.Length, false, space);
                    Place(panel, __instance.m_elements[lookRow * width + x], x,
                        showing && x < 4, true, space);
                }
            }

            private static void Place(RectTransform panel, InventoryElement element, int x, bool used, bool look, float space)
            {
                // Unused or hidden cells are switched off and left where they are.
                if (element.gameObject.activeSelf != used) element.gameObject.SetActive(used);
                if (!used) return;

                RectTransform cell = (RectTransform)element.transform;
                // Each cell is moved into the panel once, anchored top-left so anchoredPosition
                // counts from the panel's top-left corner.
                if (cell.parent != panel)
                {
                    cell.SetParent(panel, worldPositionStays: false);
                    cell.anchorMin = new Vector2(0f, 1f);
                    cell.anchorMax = new Vector2(0f, 1f);
                    cell.pivot = new Vector2(0f, 1f);
                }
                // Cells fill columns of three; x = 4 gives column 1, row 1, at (_inset.x + space,
                // -(_inset.y + 18 + 18 + space)), leaving a label's height above each cell.
                int column = x / 3;
                int row = x % 3;
                cell.anchoredPosition = new Vector2(
                    _inset.x + column * space,
                    -(_inset.y + LabelHeight + row * (LabelHeight + space)));
                TMP_Text label = SlotLabel(element);
                if (label == null) return;
                // The labels are set on every update.
                label.text = ModLocalization.Get(EquipmentSlots.SlotLabelKeys[x]);
                // Looking-row labels take the appearance colour; gear labels keep the colour
                // cloned with them.
                if (look) label.color = Appearance.Color;
            }

            // The panel beside the player grid that holds the slot cells.
            private static RectTransform Panel(InventoryGui gui)
            {
                if (_panel != null) return _panel;
                var go = new GameObject("QoLEquipmentPanel", typeof(RectTransform));
                _panel = (RectTransform)go.transform;
                _panel.SetParent(gui.m_player, worldPositionStays: false);
                // Anchored at the player panel's top centre with a top-left pivot; LayOut turns
                // this into a position right of the player panel.
                _panel.anchorMin = new Vector2(0.5f, 1f);
                _panel.anchorMax = new Vector2(0.5f, 1f);
                _panel.pivot = new Vector2(0f, 1f);
                // A new panel has no cells placed yet, so layout must run.
                _laidOutWith = null;
                return _panel;
            }

            private static void LayOut(InventoryGui gui, InventoryGrid grid)
            {
                RectTransform player = gui.m_player;
                Rect panel = player.rect;
                RectTransform cell = (RectTransform)grid.m_elements[0].transform;
                // The first cell's bounds are measured in the player panel's space, like every
                // bound used below.
                UiBounds.Of(player, cell, out Vector2 cellMin, out Vector2 cellMax);

                bool header = Plugin.AppearanceSlots.Value;
                // The cells sit as far inside the slots panel as the grid's first cell sits inside
                // the player panel; the header adds the look button's height and gap.
                _inset = new Vector2(cellMin.x - panel.xMin, PanelTopPadding + (header ? HeaderHeight + HeaderGap : 0f));
                float space = grid.m_elementSpace;
                Vector2 size = cellMax - cellMin;
                // Width is two columns plus the inset on both sides; height is three labels, two
                // gaps and one cell plus a bottom margin. With inset (10, 4), space 70 and cell 64
                // that gives 154 by 272.
                _panel.sizeDelta = new Vector2(
                    2f * _inset.x + space + size.x,
                    _inset.y + PanelRows * (LabelHeight + space) - (space - size.y)
                        + _inset.x);
                PlaceLookButton(gui, header);
                _laidOutHeader = header;

                // The panel sits right of the player panel and of its armor and weight readouts.
                float panelRight = panel.xMax;
                foreach (string name in new[] { "Armor", "Weight" })
                {
                    Transform owner = player.Find(name);
                    // Only readouts found under those names and reported visible push the panel
                    // further right.
                    if (owner != null && UiBounds.Visible(player, owner, out Vector2 min, out Vector2 max))
                        panelRight = Mathf.Max(panelRight, max.x);
                }
                // The anchor sits at the player panel's centre, so the centre is subtracted to
                // turn the right edge into an anchor offset.
                _panel.anchoredPosition = new Vector2(
                    panelRight + PanelGap - panel.center.x, 0f);

                Image background = InventoryBackground(gui, grid);
                // A backing is made or reused even when no background was found; it then gets the
                // fallback colour.
                Image fill = Background(background);
                if (background != null)
                {
                    UiBounds.Of(player, background.rectTransform, out Vector2 backgroundMin, out Vector2 backgroundMax);
                    RectTransform rect = fill.rectTransform;
                    // The backing extends past the slots panel's edges by as much as the game's
                    // background extends past the player panel's edges.
                    rect.offsetMin = new Vector2(backgroundMin.x - panel.xMin, backgroundMin.y - panel.yMin);
                    rect.offsetMax = new Vector2(backgroundMax.x - panel.xMax, backgroundMax.y - panel.yMax);
                }

                // Recorded last, so a failure above leaves the next update to try again.
                _laidOutWith = grid.m_elements[0];
                // The mini buttons are placed again once the panel has moved.
                InventoryButtonsPatches.PlaceMiniButtons(gui);
                Plugin.Log.LogInfo($"[EquipmentSlots] Slots panel {_panel.sizeDelta} at {_panel.anchoredPosition}, " +
                    $"cells inset {_inset}, background from {(background != null ? background.name : "none")}.");
            }

            // Shown only with the looking slots; it toggles the looking row.
            private static void PlaceLookButton(InventoryGui gui, bool shown)
            {
                // Made once, only when the header is wanted and the game's stack-all button exists
                // to clone.
                if (_lookButton == null && shown && gui.m_stackAllButton != null)
                {
                    _lookButton = InventoryButtonsPatches.CloneButton(gui.m_stackAllButton, _panel,
                        "QoLAppearanceButton", "qol_look_button", OnLookButton);
                    TMP_Text text = _lookButton.GetComponentInChildren<TMP_Text>(true);
                    // The cloned text colour is kept for ColorLookButton to use while the looking
                    // row is hidden.
                    if (text != null) _lookButtonText = text.color;
                }
                if (_lookButton == null) return;

                _lookButton.gameObject.SetActive(shown);
                if (!shown) return;

                RectTransform rect = (RectTransform)_lookButton.transform;
                rect.anchorMin = new Vector2(0f, 1f);
                rect.anchorMax = new Vector2(0f, 1f);
                rect.pivot = new Vector2(0f, 1f);
                // The button spans the panel between its side insets, in the header space reserved
                // by _inset.y.
                rect.sizeDelta = new Vector2(_panel.sizeDelta.x - 2f * _inset.x, HeaderHeight);
                rect.anchoredPosition = new Vector2(_inset.x, -PanelTopPadding);

                // Clone text is re-set every layout, for the language at hand.
                foreach (TMP_Text text in _lookButton.GetComponentsInChildren<TMP_Text>(true))
                {
                    text.text = ModLocalization.Get("qol_look_button");
                    // Text shrinks from 18 down to 10 to fit longer translations.
                    text.enableAutoSizing = true;
                    text.fontSizeMin = 10f;
                    text.fontSizeMax = LabelHeight;
                }
                UITooltip tip = _lookButton.GetComponent<UITooltip>() ?? _lookButton.gameObject.AddComponent<UITooltip>();
                // The tooltip prefab is set only when the component has none.
                if (tip.m_tooltipPrefab == null) tip.m_tooltipPrefab = InventoryButtonsPatches.TooltipPrefab(gui);
                tip.m_topic = ModLocalization.Get("qol_look_button");
                tip.m_text = ModLocalization.Get("qol_look_tip");
                ColorLookButton();
            }

            private static void ColorLookButton()
            {
                if (_lookButton == null || !_lookButton.gameObject.activeSelf) return;
                // The text is tinted with the appearance colour while the looking row shows, and
                // otherwise takes the cloned colour.
                Color color = Appearance.Showing ? Appearance.Color : _lookButtonText;
                foreach (TMP_Text text in _lookButton.GetComponentsInChildren<TMP_Text>(true))
                    if (text.color != color) text.color = color;
            }

            private static void OnLookButton()
            {
                InventoryGui gui = InventoryGui.instance;
                // Any held item is let go before the rows switch.
                if (gui == null || Player.m_localPlayer == null || !Plugin.ModEnabled.Value || !Appearance.Enabled) return;
                // SetupDragItem with null drops the held item, so no drag spans the switch between
                // rows.
                gui.SetupDragItem(null, null, 1);
                // The grid update then shows the other row.
                Appearance.Showing = !Appearance.Showing;
                ColorLookButton();
            }

            // The cells' left edge at the lowest edge of the panel or its backing.
            public static bool ButtonRowTopLeft(InventoryGui gui, out Vector2 topLeft)
            {
                topLeft = default;
                // False when the panel is hidden or not yet laid out.
                if (_panel == null || !_panel.gameObject.activeSelf || _laidOutWith == null) return false;

                UiBounds.Of(gui.m_player, _panel, out Vector2 panelMin, out _);
                Transform bkg = _panel.Find("QoLEquipmentBkg");
                if (bkg != null)
                {
                    UiBounds.Of(gui.m_player, (RectTransform)bkg, out Vector2 bkgMin, out _);
                    // The backing can reach below the panel, so the lower of the two bottoms is
                    // used.
                    panelMin.y = Mathf.Min(panelMin.y, bkgMin.y);
                }
                topLeft = new Vector2(panelMin.x + _inset.x, panelMin.y);
                return true;
            }

            // The smallest visible background image around the grid's normal cells.
            private static Image InventoryBackground(InventoryGui gui, InventoryGrid grid)
            {
                RectTransform player = gui.m_player;
                Inventory inventory = grid.m_inventory;
                // Index of the last normal cell; 4 normal rows of width 8 give 3 × 8 + 7 = 31.
                int cells = (EquipmentSlots.NormalRows(inventory) - 1) * inventory.GetWidth() + inventory.GetWidth() - 1;
                UiBounds.Of(player, (RectTransform)grid.m_elements[0].transform, out Vector2 gridMin, out Vector2 gridMax);
                UiBounds.Of(player, (RectTransform)grid.m_elements[cells].transform, out Vector2 last, out Vector2 lastMax);
                // The box spans the first and the last normal cell.
                gridMin = Vector2.Min(gridMin, last);
                gridMax = Vector2.Max(gridMax, lastMax);

                Image best = null;
                float bestArea = float.MaxValue;
                Transform gridTransform = grid.transform;
                foreach (Image image in player.GetComponentsInChildren<Image>(true))
                {
                    // Images without a sprite, fully transparent ones, and those inside the grid
                    // or the slots panel cannot be the background.
                    if (image.sprite == null || image.color.a <= 0f) continue;
                    if (image.transform.IsChildOf(gridTransform) || image.transform.IsChildOf(_panel)) continue;

                    UiBounds.Of(player, image.rectTransform, out Vector2 min, out Vector2 max);
                    // Only images that fully contain the grid box compete, and the one with the
                    // smallest area wins.
                    if (min.x > gridMin.x || min.y > gridMin.y || max.x < gridMax.x || max.y < gridMax.y) continue;
                    float area = (max.x - min.x) * (max.y - min.y);
                    if (area < bestArea)
                    {
                        best = image;
                        bestArea = area;
                    }
                }

                // All candidate images are logged with their bounds, once.
                if (!_hierarchyLogged)
                {
                    _hierarchyLogged = true;
                    foreach (Image image in player.GetComponentsInChildren<Image>(true))
                    {
                        if (image.transform.IsChildOf(gridTransform) || image.transform.IsChildOf(_panel)) continue;
                        UiBounds.Of(player, image.rectTransform, out Vector2 min, out Vector2 max);
                        Plugin.Log.LogInfo($"[EquipmentSlots] Inventory image {Path(player, image.transform)}: " +
                            $"sprite {(image.sprite != null ? image.sprite.name : "none")}, {image.type}, {min}-{max}, alpha {image.color.a:0.##}");
                    }
                }
                return best;
            }

            private static string Path(Transform root, Transform transform)
            {
                string path = transform.name;
                // Names are joined up to, but not including, root, as "Bkg/Frame".
                for (Transform parent = transform.parent; parent != null && parent != root; parent = parent.parent)
                    path = parent.name + "/" + path;
                return path;
            }

            // The panel's backing, styled like the inventory background when one was found.
            private static Image Background(Image created)
            {
                // The backing is reused when present and restyled each layout.
                Transform existing = _panel.Find("QoLEquipmentBkg");
                Image image = existing != null ? existing.GetComponent<Image>() : null;
                if (image == null)
                {
                    var go = new GameObject("QoLEquipmentBkg", typeof(RectTransform), typeof(Image));
                    RectTransform rect = (RectTransform)go.transform;
                    rect.SetParent(_panel, worldPositionStays: false);
                    // As the first child it draws behind the cells.
                    rect.SetAsFirstSibling();
                    rect.anchorMin = Vector2.zero;
                    rect.anchorMax = Vector2.one;
                    rect.offsetMin = Vector2.zero;
                    rect.offsetMax = Vector2.zero;
                    image = go.GetComponent<Image>();
                    // Clicks pass through to the cells above it.
                    image.raycastTarget = false;
                }
                // The game's background style is copied, so the panel looks like the inventory.
                if (created != null)
                {
                    image.sprite = created.sprite;
                    image.overrideSprite = created.overrideSprite;
                    image.type = created.type;
                    image.material = created.material;
                    image.color = created.color;
                    image.fillCenter = created.fillCenter;
                    image.pixelsPerUnitMultiplier = created.pixelsPerUnitMultiplier;
                    image.preserveAspect = created.preserveAspect;
                }
                else
                {
                    // Fallback: a dark, partly see-through fill.
                    image.color = new Color(0.12f, 0.10f, 0.09f, 0.85f);
                }
                return image;
            }

            private static TMP_Text SlotLabel(InventoryElement element)
            {
                // The label is created once per cell and then reused.
                Transform existing = element.transform.Find("QoLSlotLabel");
                if (existing != null) return existing.GetComponent<TMP_Text>();

                // Labels are cloned from the cell's "binding" text; a cell without one gets no
                // label.
                Transform source = element.transform.Find("binding");
                if (source == null) return null;

                GameObject go = Object.Instantiate(source.gameObject, element.transform, false);
                go.name = "QoLSlotLabel";
                RectTransform rect = (RectTransform)go.transform;
                // Spread across the top edge with the pivot at its bottom, so the label sits in
                // the 18-unit gap above the cell, 6 units wider on each side.
                rect.anchorMin = new Vector2(0f, 1f);
                rect.anchorMax = new Vector2(1f, 1f);
                rect.pivot = new Vector2(0.5f, 0f);
                rect.offsetMin = new Vector2(-6f, 1f);
                rect.offsetMax = new Vector2(6f, LabelHeight + 1f);
                TMP_Text text = go.GetComponent<TMP_Text>();
                // Switched on whatever the source's state.
                text.enabled = true;
                text.textWrappingMode = TextWrappingModes.NoWrap;
                text.overflowMode = TextOverflowModes.Overflow;
                text.enableAutoSizing = true;
                text.fontSizeMin = 9f;
                text.fontSizeMax = 16f;
                text.alignment = TextAlignmentOptions.Bottom;
                text.raycastTarget = false;
                return text;
            }
        }

        private static bool _settingsHooked;
        private static bool _reverting;

        // Reacts to the slot and master switches changing; hooked once.
        private static void HookSettings()
        {
            // The handlers are added once, however often Setup or the patches call this.
            if (_settingsHooked) return;
            _settingsHooked = true;
            Plugin.EquipmentSlots.SettingChanged += (_, _) => OnSettingChanged();
            Plugin.ModEnabled.SettingChanged += (_, _) => OnSettingChanged();
        }

        private static void OnSettingChanged()
        {
            Player player = Player.m_localPlayer;
            // While a switch is being set back below, the change it causes is ignored.
            if (player == null || _reverting) return;

            if (Plugin.ModEnabled.Value && Plugin.EquipmentSlots.Value)
            {
                // Turning both switches on builds the slot rows if they are missing.
                if (!EquipmentSlots.IsReadyFor(player)) Setup(player);
                return;
            }
            if (!EquipmentSlots.IsReadyFor(player)) return;

            // When the slot items cannot be moved out, the player is told and the switch that was
            // turned off is set back on.
            if (EquipmentSlots.Remove(player))
                player.Message(MessageHud.MessageType.Center, ModLocalization.Get("qol_slot_off_done"));
            else
            {
                player.Message(MessageHud.MessageType.Center, ModLocalization.Get("qol_slot_noroom_off"));
                _reverting = true;
                try
                {
                    // Switch back on whichever setting turned the slots off.
                    if (!Plugin.ModEnabled.Value) Plugin.ModEnabled.Value = true;
                    else Plugin.EquipmentSlots.Value = true;
                }
                finally { _reverting = false; }
            }
        }

        // Lets the inventory screen match the base rows.
        private static void ResizePanel()
        {
            // Without an inventory screen nothing is resized.
            InventoryGui gui = InventoryGui.instance;
            if (gui == null || gui.m_player == null) return;
            gui.SetInventorySize(EquipmentSlots.BaseRows);
        }

        // Tells which piece the slot takes, or that the cell is unused.
        private static void SlotRefusal(Player player, int x)
        {
            // Columns at or past the number of labels get the "unused" message; in-range columns
            // name the slot they take.
            string slot = x >= 0 && x < EquipmentSlots.SlotLabelKeys.Length ? ModLocalization.Get(EquipmentSlots.SlotLabelKeys[x]) : "";
            player.Message(MessageHud.MessageType.Center, x < EquipmentSlots.SlotLabelKeys.Length
                ? ModLocalization.Get("qol_slot_only", slot)
                : ModLocalization.Get("qol_slot_unused"));
        }

        /// <summary>
        /// Harmony passes this from DropPatch's prefix to its finalizer through __state.
        /// </summary>
        public struct DragState
        {
            /// <summary>
            /// False when the prefix let the click through unchecked; the finalizer then does
            /// nothing.
            /// </summary>
            public bool Active;
            public bool FromSlot;
            public bool ToSlot;
            public bool Look;
            /// <summary>
            /// Origin is the dragged piece's cell before the move, Target the clicked cell in
            /// TargetInventory.
            /// </summary>
            public Vector2i Origin;
            public Vector2i Target;
            public Inventory TargetInventory;
        }
    }
}
