/*
 * Extends the local player's inventory through Harmony patches with a gear row and an appearance
 * row below the normal rows, and keeps those rows out of the game's ordinary item handling.
 * Resizing and spawning set the rows up through EquipmentSlots. Equip, unequip and drag hooks keep
 * what is worn in step with what sits on the gear row, and the counters _equipping, _dragging and
 * _dying stop one hook from reacting to moves that another is already making. Placement and
 * free-space queries on the slot inventory are answered from the normal rows only, unless
 * _allowSlotPlacement is open for a drag or a grave move. A postfix on the grid's UI update moves
 * the slot cells into a side panel with labels, a borrowed backdrop and a Hide/Show button.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;
using ValheimPureQoLModPack.Utils;

namespace ValheimPureQoLModPack.Patches
{
    /// <summary>
    /// Equipment slot and appearance rows of the player inventory, shown in a panel beside the inventory.
    /// </summary>
    public static class EquipmentSlotsPatches
    {
        /// <summary>
        /// Depth counter raised around Humanoid.EquipItem. While it is above zero, UnequipPatch
        /// ignores unequips, so an unequip that happens inside an equip is left to the equip. It is
        /// a counter rather than a flag so that nested calls unwind correctly.
        /// </summary>
        private static int _equipping;
        /// <summary>
        /// Raised by DropPatch only when it accepts a drag that touches a slot row, and lowered in
        /// its finalizer. While it is above zero, Busy is true.
        /// </summary>
        private static int _dragging;
        /// <summary>
        /// Raised for the whole of Player.CreateTombStone, so equips and unequips that run during a
        /// death are not moved between rows.
        /// </summary>
        private static int _dying;
        /// <summary>
        /// Opens the slot-row cells to the positioned AddItem overloads. It is set only for the
        /// span of an accepted slot drag or a single grave move, and cleared straight afterwards.
        /// </summary>
        private static bool _allowSlotPlacement;
        /// <summary>
        /// Ensures HookSettings subscribes to the two setting events only once, however often it is
        /// called.
        /// </summary>
        private static bool _settingsHooked;
        /// <summary>
        /// Inventory of the player's own tombstone while a take-all runs, null otherwise.
        /// MoveAllPatch reacts only when the source is this exact object.
        /// </summary>
        private static Inventory _grave;
        /// <summary>
        /// Number of grave items that will go straight into slots. It is non-zero only while
        /// TombStone.EasyFitInInventory runs, and GetEmptySlots adds it on.
        /// </summary>
        private static int _graveRoom;
        /// <summary>
        /// Set while OnSettingChanged flips a setting back on, so the SettingChanged event raised
        /// by that assignment returns at once instead of re-entering.
        /// </summary>
        private static bool _reverting;

        /// <summary>Height of the text line above a slot cell. The row gap is the grid's own cell gap, so a
        /// vertical step is <c>m_elementSpace + LabelHeight</c>.</summary>
        private const float LabelHeight = 18f;

        /// <summary>A vertical run of slots is three cells <c>m_elementSpace + LabelHeight</c> apart.</summary>
        private const int PanelRows = 3;

        /// <summary>Gap between the inventory window and the panel.</summary>
        private const float PanelGap = 8f;

        /// <summary>Room above the panel's contents.</summary>
        private const float PanelTopPadding = 4f;

        /// <summary>Height of the Hide/Show title above the appearance grid.</summary>
        private const float HeaderHeight = 30f;

        /// <summary>Gap between that title and the cells below it.</summary>
        private const float HeaderGap = 2f;

        /// <summary>
        /// Side panel that holds the moved cells. It is created once under gui.m_player and reused
        /// after that.
        /// </summary>
        private static RectTransform _panel;
        /// <summary>
        /// First element of the grid the panel was last laid out for. When the grid holds a
        /// different first element, or ShowPatch has cleared this field, LayOut runs again.
        /// </summary>
        private static InventoryElement _laidOutWith;
        /// <summary>
        /// x is the grid's left inset, also used as the right and bottom padding. y is the top
        /// padding plus any room for the header.
        /// </summary>
        private static Vector2 _inset;
        /// <summary>
        /// AppearanceSlots value at the last layout. A different current value forces a re-layout
        /// so that the header room matches.
        /// </summary>
        private static bool _laidOutHeader;
        private static Button _lookButton;
        /// <summary>
        /// Resting text color of the look button, read from its cloned label. The default applies
        /// when the clone has no label.
        /// </summary>
        private static Color _lookButtonText = Color.white;

        /// <summary>Dragging or dying moves items by reason, so the tombstone check steps aside.</summary>
        private static bool Busy => _dragging > 0 || _dying > 0;

        /// <summary>The container's inventory when it is a tombstone this client owns, otherwise null.</summary>
        private static Inventory OwnGrave(Container container)
        {
            // Unity's overloaded != treats a destroyed container like null.
            var tombstone = container != null ? container.GetComponent<TombStone>() : null;
            // Only a tombstone this client owns counts, so another player's grave is never treated
            // as the player's own.
            return tombstone != null && tombstone.IsOwner() ? container.GetInventory() : null;
        }

        /// <summary>
        /// Replaces Player.SetInventorySize for the local player. With slots on, it hands the row
        /// count to EquipmentSlots and always skips the original. With slots off, KeepStranded
        /// decides whether the game's own resize may run.
        /// </summary>
        [HarmonyLib.HarmonyPatch(typeof(Player), nameof(Player.SetInventorySize))]
        [HarmonyLib.HarmonyWrapSafe]
        public static class SetInventorySizePatch
        {
            [HarmonyLib.HarmonyPrefix]
            public static bool Prefix(Player __instance, int rows)
            {
                // Other players keep the game's own resize.
                if (__instance != Player.m_localPlayer) return true;

                try
                {
                    // With the mod or the slots off, the return value of KeepStranded decides
                    // whether the original runs.
                    if (!Plugin.ModEnabled.Value || !Plugin.EquipmentSlots.Value)
                        return KeepStranded(__instance, rows);

                    // Subscribes to the settings before any other step, so a later toggle is seen
                    // even when this is the first call.
                    HookSettings();
                    // Requested rows are clamped to 0..9; a request for 12 becomes 9 and one for
                    // -1 becomes 0.
                    rows = Mathf.Clamp(rows, 0, 9);

                    // When slots are already set up for this player, the previous base count is
                    // passed as the old value. Otherwise the new count is passed as both old and
                    // new, so the first setup sees no change of base rows.
                    var wasBase = EquipmentSlots.IsReadyFor(__instance) ? EquipmentSlots.BaseRows : rows;
                    EquipmentSlots.SetBaseRows(__instance, rows, wasBase);
                    // Stores the request under "invrows". Setup reads it back on spawn or
                    // re-enable.
                    __instance.AddUniqueKeyValue("invrows", rows.ToString());
                    // Runs after SetBaseRows because ResizePanel reads EquipmentSlots.BaseRows.
                    ResizePanel();
                    __instance.DropInvalidItems();
                    EquipmentSlots.Sweep(__instance);
                    EquipmentSlots.ClearStrays(__instance);
                }
                catch (Exception ex)
                {
                    // A failure is logged and the original is still skipped, so the game does not
                    // resize the grid by itself on top of a half-built layout.
                    Safely.Log("Equipment slots", ex);
                    return false;
                }

                // The appearance steps run outside the try and each in its own Safely.Run, so a
                // failure in one does not stop the other or undo the slot setup. Release runs only
                // when appearance slots are switched off.
                if (!Plugin.AppearanceSlots.Value) Safely.Run("Appearance", () => Appearance.Release(__instance));
                Safely.Run("Appearance", () => Appearance.Refresh(__instance));
                // Every path for the local player with slots on ends here or at the catch, so the
                // game's own resize never runs for it.
                return false;
            }
        }

        /// <summary>
        /// After the local player spawns, builds the slots once by calling Setup, which goes back
        /// through SetInventorySize and therefore through SetInventorySizePatch.
        /// </summary>
        [HarmonyLib.HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
        [HarmonyLib.HarmonyWrapSafe]
        public static class SpawnedPatch
        {
            [HarmonyLib.HarmonyPostfix]
            public static void Postfix(Player __instance)
            {
                if (__instance != Player.m_localPlayer) return;
                HookSettings();
                // IsReadyFor keeps a second spawn from rebuilding slots that already exist.
                if (!EquipmentSlots.IsReadyFor(__instance)) Setup(__instance);
            }
        }

        /// <summary>An item the player equips moves into its slot, unless a drag or a death is moving it.</summary>
        [HarmonyLib.HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
        [HarmonyLib.HarmonyWrapSafe]
        public static class EquipPatch
        {
            [HarmonyLib.HarmonyPrefix]
            public static void Prefix() => _equipping++;

            /// <summary>
            /// A finalizer runs even when EquipItem throws, so the counter always returns to its
            /// earlier value.
            /// </summary>
            [HarmonyLib.HarmonyFinalizer]
            public static void Finalizer() => _equipping--;

            [HarmonyLib.HarmonyPostfix]
            public static void Postfix(Humanoid __instance, ItemDrop.ItemData item, bool __result)
            {
                // Skips equips that failed. It also skips equips made during a slot drag or a
                // death, because that code places the item itself.
                if (!__result || Busy) return;
                var player = __instance as Player;
                if (player == null || !EquipmentSlots.IsReadyFor(player) || !EquipmentSlots.Active) return;

                // Only items that have a slot and still sit in the backpack are moved. An item
                // equipped from somewhere else is left alone.
                if (EquipmentSlots.SlotIndex(item) < 0 || !player.m_inventory.ContainsItem(item)) return;
                // The inventory raises Changed only when MoveIntoSlot reports a move.
                if (EquipmentSlots.MoveIntoSlot(player.m_inventory, item)) player.m_inventory.Changed(false, false);
            }
        }

        /// <summary>An item unequipped from its slot goes back into the backpack; with no room there it stays.</summary>
        [HarmonyLib.HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipItem))]
        [HarmonyLib.HarmonyWrapSafe]
        public static class UnequipPatch
        {
            [HarmonyLib.HarmonyPostfix]
            public static void Postfix(Humanoid __instance, ItemDrop.ItemData item)
            {
                // Unequips inside an equip, a slot drag or a death are left to those flows.
                if (item == null || _equipping > 0 || Busy) return;
                var player = __instance as Player;
                if (player == null || !EquipmentSlots.Active || !EquipmentSlots.IsReadyFor(player)) return;

                var backpack = player.m_inventory;
                // Only an item that sits on a gear-row cell is taken out of the row.
                if (!backpack.ContainsItem(item) || !EquipmentSlots.IsGearCell(backpack, item.m_gridPos.y)) return;

                // If MoveOutOfSlot moves the item, the inventory raises Changed and the method
                // returns without a message.
                if (EquipmentSlots.MoveOutOfSlot(backpack, item))
                {
                    backpack.Changed(false, false);
                    return;
                }

                // When MoveOutOfSlot finds no room, the item stays on its gear cell unequipped and
                // the player is told why.
                player.Message(MessageHud.MessageType.Center, ModLocalization.Get("qol_slot_noroom"));
            }
        }

        /// <summary>
        /// Drags into or out of the slot and appearance rows: items that do not fit a cell are refused, and
        /// what is worn follows what sits on the gear row.
        /// </summary>
        [HarmonyLib.HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnSelectedItem))]
        [HarmonyLib.HarmonyWrapSafe]
        public static class DropPatch
        {
            /// <summary>
            /// Decides whether a drop involving a slot row may go ahead. It passes a DragState to
            /// the finalizer through Harmony's __state. The default state has Active false, and
            /// then the finalizer does nothing.
            /// </summary>
            [HarmonyLib.HarmonyPrefix]
            public static bool Prefix(
                InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos,
                out DragState __state)
            {
                // An out parameter must be assigned on every path, including the early returns
                // below.
                __state = default;

                var player = Player.m_localPlayer;
                // Without a drag in progress this is a pick-up click rather than a drop, so the
                // game handles it.
                if (player == null || !EquipmentSlots.Active
                    || __instance.m_dragGo == null || __instance.m_dragItem == null)
                    return true;

                var backpack = player.m_inventory;
                var target = grid.GetInventory();
                var dragged = __instance.m_dragItem;
                // lifts and drops mark a drag from or onto the gear row, and lifted and dropped
                // mark the same for the appearance row. For example, dragging from a gear cell
                // onto a normal backpack cell gives lifts true and the other three false.
                var lifts = ReferenceEquals(__instance.m_dragInventory, backpack)
                    && EquipmentSlots.IsGearCell(backpack, dragged.m_gridPos.y);
                var drops = ReferenceEquals(target, backpack) && EquipmentSlots.IsGearCell(backpack, pos.y);
                var lifted = ReferenceEquals(__instance.m_dragInventory, backpack)
                    && EquipmentSlots.IsLookCell(backpack, dragged.m_gridPos.y);
                var dropped = ReferenceEquals(target, backpack) && EquipmentSlots.IsLookCell(backpack, pos.y);
                // A drop that touches neither row is an ordinary move.
                if (!lifts && !drops && !lifted && !dropped) return true;

                // No moves between the gear row and the appearance row.
                if (lifts && dropped || lifted && drops) return false;

                // An item dropped on an appearance cell must fit that cell's position and must not
                // be worn. A refused drop back onto its own cell gives no message, because nothing
                // was really attempted.
                if (dropped)
                {
                    if (!Appearance.Fits(dragged, pos.x) || dragged.m_equipped)
                    {
                        if (!lifted || dragged.m_gridPos != pos) SlotRefusal(player, pos.x);
                        return false;
                    }
                }

                // Lifting from an appearance cell onto a cell that holds another item would swap
                // that item into the appearance cell, so the other item must fit the origin
                // column.
                if (lifted && !dropped && item != null && item != dragged && !Appearance.Fits(item, dragged.m_gridPos.x))
                {
                    SlotRefusal(player, dragged.m_gridPos.x);
                    return false;
                }

                // The gear-row counterpart of the appearance check above, including the silent
                // refusal for a drop back onto the item's own cell.
                if (drops && !EquipmentSlots.Fits(dragged, pos.x))
                {
                    if (!lifts || dragged.m_gridPos != pos) SlotRefusal(player, pos.x);
                    return false;
                }

                // A swap out of a gear cell would put the target's item into the origin slot, so
                // that item must fit the origin column.
                if (lifts && !drops && item != null && item != dragged && !EquipmentSlots.Fits(item, dragged.m_gridPos.x))
                {
                    SlotRefusal(player, dragged.m_gridPos.x);
                    return false;
                }

                // Records, for the finalizer, whether the item left or entered the gear row,
                // whether the appearance row was touched, and where it came from and went.
                __state = new DragState
                {
                    Active = true, FromSlot = lifts, ToSlot = drops, Look = lifted || dropped,
                    Origin = dragged.m_gridPos, Target = pos, TargetInventory = target
                };
                // The counter and placement flag are set only after every refusal has returned, so
                // a refused drop leaves both untouched.
                _dragging++;
                _allowSlotPlacement = true;
                return true;
            }

            [HarmonyLib.HarmonyFinalizer]
            public static void Finalizer(DragState __state)
            {
                // Refused or ordinary drops left the state at its default and need no clean-up.
                if (!__state.Active) return;

                // Both are reset before the equip and unequip calls below. Those calls therefore
                // pass through EquipPatch and UnequipPatch with Busy false and slot placement
                // closed again.
                _dragging--;
                _allowSlotPlacement = false;

                var player = Player.m_localPlayer;
                if (player == null) return;
                var backpack = player.m_inventory;

                // An item dropped onto a gear cell is worn.
                if (__state.ToSlot)
                {
                    // After the game's move, the target gear cell holds the dragged item.
                    var dropped = backpack.GetItemAt(__state.Target.x, __state.Target.y);
                    if (dropped != null && !dropped.m_equipped) player.EquipItem(dropped);
                }

                if (__state.FromSlot)
                {
                    // Dragged off the row onto a backpack cell, the item is taken off; whatever was swapped
                    // into the slot is put on.
                    if (__state.TargetInventory == backpack)
                    {
                        // A still-equipped item now on a backpack cell outside the gear row is
                        // taken off. A move from one gear cell to another fails the IsGearCell
                        // test and stays worn.
                        var carried = backpack.GetItemAt(__state.Target.x, __state.Target.y);
                        if (carried != null && carried.m_equipped && !EquipmentSlots.IsGearCell(backpack, carried.m_gridPos.y))
                            player.UnequipItem(carried);
                    }

                    // The origin gear cell now holds whatever was swapped in, if anything, and
                    // that item is put on.
                    var back = backpack.GetItemAt(__state.Origin.x, __state.Origin.y);
                    if (back != null && !back.m_equipped) player.EquipItem(back);
                }

                // Any drag that touched the appearance row refreshes the worn look.
                if (__state.Look) Appearance.Refresh(player);
            }
        }

        /// <summary>
        /// Refuses positioned adds onto slot-row cells by returning false and skipping the
        /// original. Adds that pass skipValidPositionCheck, or that happen while
        /// _allowSlotPlacement is open, go through unchanged.
        /// </summary>
        [HarmonyLib.HarmonyPatch(
            typeof(Inventory), nameof(Inventory.AddItem),
            new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool) })]
        [HarmonyLib.HarmonyWrapSafe]
        public static class PositionedAddPatch
        {
            [HarmonyLib.HarmonyPrefix]
            public static bool Prefix(Inventory __instance, int y, bool skipValidPositionCheck, ref bool __result)
            {
                if (skipValidPositionCheck || _allowSlotPlacement || !EquipmentSlots.IsSlotCell(__instance, y)) return true;
                __result = false;
                return false;
            }
        }

        /// <summary>
        /// Outside a slot drag, an item aimed at a slot row cell is added to the backpack the ordinary way instead.
        /// </summary>
        [HarmonyLib.HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), new[] { typeof(ItemDrop.ItemData), typeof(Vector2i) })]
        [HarmonyLib.HarmonyWrapSafe]
        public static class PositionedPublicAddPatch
        {
            [HarmonyLib.HarmonyPrefix]
            public static bool Prefix(Inventory __instance, ItemDrop.ItemData item, Vector2i pos, ref bool __result)
            {
                // Outside a slot drag, a target on a slot row is redirected. Targets on other rows
                // go to the original.
                if (_allowSlotPlacement || !EquipmentSlots.IsSlotCell(__instance, pos.y)) return true;

                // The unpositioned overload picks a cell itself instead of the slot-row cell that
                // was asked for.
                try { __result = __instance.AddItem(item); }
                catch (Exception ex)
                {
                    // If that add threw part-way, the result reports whether the item ended up in
                    // the inventory anyway.
                    __result = __instance.ContainsItem(item);
                    Safely.Log("Equipment slots", ex);
                }
                return false;
            }
        }

        /// <summary>Empty cells are looked for in the normal rows only.</summary>
        [HarmonyLib.HarmonyPatch(typeof(Inventory), nameof(Inventory.FindEmptySlot))]
        [HarmonyLib.HarmonyWrapSafe]
        public static class FindEmptySlotPatch
        {
            /// <summary>
            /// For the slot inventory, the search is answered from the normal rows only.
            /// </summary>
            [HarmonyLib.HarmonyPrefix]
            public static bool Prefix(Inventory __instance, bool topFirst, ref Vector2i __result)
            {
                if (!EquipmentSlots.IsSlotInventory(__instance)) return true;

                try { __result = EquipmentSlots.FindFreeNormalCell(__instance, topFirst); }
                catch (Exception ex) { return NoRoom(ref __result, new Vector2i(-1, -1), ex); }
                return false;
            }
        }

        /// <summary>Free cells of the normal rows, plus the grave items that go straight into their slots.</summary>
        [HarmonyLib.HarmonyPatch(typeof(Inventory), nameof(Inventory.GetEmptySlots))]
        [HarmonyLib.HarmonyWrapSafe]
        public static class EmptySlotsPatch
        {
            [HarmonyLib.HarmonyPrefix]
            public static bool Prefix(Inventory __instance, ref int __result)
            {
                // Non-slot inventories such as chests keep the game's count.
                if (!EquipmentSlots.IsSlotInventory(__instance)) return true;

                // _graveRoom is non-zero only during EasyFitInInventory. For example, 3 free
                // normal cells and 2 grave items bound for slots give 5.
                try { __result = EquipmentSlots.FreeNormalCells(__instance) + _graveRoom; }
                catch (Exception ex) { return NoRoom(ref __result, 0, ex); }
                return false;
            }
        }

        [HarmonyLib.HarmonyPatch(typeof(Inventory), nameof(Inventory.HaveEmptySlot))]
        [HarmonyLib.HarmonyWrapSafe]
        public static class HaveEmptySlotPatch
        {
            [HarmonyLib.HarmonyPrefix]
            public static bool Prefix(Inventory __instance, ref bool __result)
            {
                // Answers true only when a normal row has a free cell. An empty slot cell does not
                // count.
                if (!EquipmentSlots.IsSlotInventory(__instance)) return true;

                try { __result = EquipmentSlots.FreeNormalCells(__instance) > 0; }
                catch (Exception ex) { return NoRoom(ref __result, false, ex); }
                return false;
            }
        }

        [HarmonyLib.HarmonyPatch(typeof(Inventory), nameof(Inventory.CanAddItem), new[] { typeof(ItemDrop.ItemData), typeof(int) })]
        [HarmonyLib.HarmonyWrapSafe]
        public static class CanAddItemPatch
        {
            [HarmonyLib.HarmonyPrefix]
            public static bool Prefix(Inventory __instance, ItemDrop.ItemData item, int stack, ref bool __result)
            {
                if (!EquipmentSlots.IsSlotInventory(__instance)) return true;

                try
                {
                    // A stack of zero or less means the item's whole stack.
                    if (stack <= 0) stack = item.m_stack;
                    // FindFreeStackSpace is itself patched below, so room in existing stacks is
                    // counted by EquipmentSlots. For example, 10 free stack units plus 2 free
                    // cells with a max stack of 50 give 110, which is enough for any stack up to
                    // 110.
                    __result = __instance.FindFreeStackSpace(item.m_shared.m_name, item.m_worldLevel)
                        + EquipmentSlots.FreeNormalCells(__instance) * item.m_shared.m_maxStackSize >= stack;
                }
                catch (Exception ex) { return NoRoom(ref __result, false, ex); }
                return false;
            }
        }

        [HarmonyLib.HarmonyPatch(typeof(Inventory), nameof(Inventory.FindFreeStackItem))]
        [HarmonyLib.HarmonyWrapSafe]
        public static class FreeStackItemPatch
        {
            [HarmonyLib.HarmonyPrefix]
            public static bool Prefix(Inventory __instance, string name, int quality, float worldLevel, ref ItemDrop.ItemData __result)
            {
                if (!EquipmentSlots.IsSlotInventory(__instance)) return true;

                // The search for a partial stack to top up is answered by EquipmentSlots.FreeStack
                // for the slot inventory.
                try { __result = EquipmentSlots.FreeStack(__instance, name, quality, worldLevel); }
                catch (Exception ex) { return NoRoom(ref __result, null, ex); }
                return false;
            }
        }

        [HarmonyLib.HarmonyPatch(typeof(Inventory), nameof(Inventory.FindFreeStackSpace))]
        [HarmonyLib.HarmonyWrapSafe]
        public static class FreeStackSpacePatch
        {
            [HarmonyLib.HarmonyPrefix]
            public static bool Prefix(Inventory __instance, string name, float worldLevel, ref int __result)
            {
                if (!EquipmentSlots.IsSlotInventory(__instance)) return true;

                // The free room in existing stacks is also answered by EquipmentSlots.
                try { __result = EquipmentSlots.FreeStackSpace(__instance, name, worldLevel); }
                catch (Exception ex) { return NoRoom(ref __result, 0, ex); }
                return false;
            }
        }

        [HarmonyLib.HarmonyPatch(typeof(Player), nameof(Player.OnInventoryChanged))]
        [HarmonyLib.HarmonyWrapSafe]
        public static class StrayPatch
        {
            [HarmonyLib.HarmonyPostfix]
            public static void Postfix(Player __instance)
            {
                // Strays are cleared only for the local player, and not while loading or during a
                // drag or a death that is still moving items.
                if (__instance == Player.m_localPlayer && !__instance.m_isLoading && !Busy)
                    EquipmentSlots.ClearStrays(__instance);
            }
        }

        /// <summary>Gamepad moves into and out of the slot row land on the cells that are shown.</summary>
        [HarmonyLib.HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.UpdateGamepad))]
        [HarmonyLib.HarmonyWrapSafe]
        public static class GamepadPatch
        {
            /// <summary>
            /// Records the selection before the game's gamepad handling moves it.
            /// </summary>
            [HarmonyLib.HarmonyPrefix]
            public static void Prefix(InventoryGrid __instance, out Vector2i __state) => __state = __instance.m_selected;

            [HarmonyLib.HarmonyPostfix]
            public static void Postfix(InventoryGrid __instance, Vector2i __state)
            {
                var gui = InventoryGui.instance;
                if (gui == null || __instance != gui.m_playerGrid || !EquipmentSlots.IsSlotInventory(__instance.m_inventory)) return;

                // SlotCells.GamepadCell gets the old and new selection, the slot row and whether
                // the appearance row is showing, and returns the cell that should be selected.
                var cell = SlotCells.GamepadCell(__state, __instance.m_selected, EquipmentSlots.SlotRow, Appearance.Showing);
                // If the game's choice already stands, nothing else is done.
                if (cell == __instance.m_selected) return;

                __instance.m_selected = cell;
                var element = __instance.GetGamepadSelectedElement();
                // Moves the UI focus onto the element for the new cell, so the highlight and the
                // selection agree.
                if (element != null) element.GetComponent<Selectable>()?.Select();
            }
        }

        [HarmonyLib.HarmonyPatch(typeof(Player), nameof(Player.CreateTombStone))]
        [HarmonyLib.HarmonyWrapSafe]
        public static class DeathPatch
        {
            /// <summary>
            /// The counter spans the whole tombstone creation, including any equips or unequips it
            /// causes.
            /// </summary>
            [HarmonyLib.HarmonyPrefix]
            public static void Prefix() => _dying++;

            [HarmonyLib.HarmonyFinalizer]
            public static void Finalizer() => _dying--;
        }

        [HarmonyLib.HarmonyPatch(typeof(Container), nameof(Container.RPC_TakeAllResponse))]
        [HarmonyLib.HarmonyWrapSafe]
        public static class TakeAllPatch
        {
            /// <summary>
            /// A refused take-all leaves no grave, so a later MoveAll is not rerouted.
            /// </summary>
            [HarmonyLib.HarmonyPrefix]
            public static void Prefix(Container __instance, bool granted) => _grave = granted ? OwnGrave(__instance) : null;

            /// <summary>
            /// Cleared even if the RPC throws, so MoveAll from the same inventory is not treated as
            /// a grave move later.
            /// </summary>
            [HarmonyLib.HarmonyFinalizer]
            public static void Finalizer() => _grave = null;
        }

        [HarmonyLib.HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnTakeAll))]
        [HarmonyLib.HarmonyWrapSafe]
        public static class TakeAllButtonPatch
        {
            /// <summary>
            /// The button path marks the grave as well, for a take-all that starts from the open
            /// container.
            /// </summary>
            [HarmonyLib.HarmonyPrefix]
            public static void Prefix(InventoryGui __instance) => _grave = OwnGrave(__instance.m_currentContainer);

            [HarmonyLib.HarmonyFinalizer]
            public static void Finalizer() => _grave = null;
        }

        /// <summary>Taking all from the player's own grave puts gear back into its slots, before and after the move.</summary>
        [HarmonyLib.HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveAll))]
        [HarmonyLib.HarmonyWrapSafe]
        public static class MoveAllPatch
        {
            /// <summary>
            /// Before the game's move, every grave item that has a free cell of its own is placed
            /// there first.
            /// </summary>
            [HarmonyLib.HarmonyPrefix]
            public static void Prefix(Inventory __instance, Inventory fromInventory)
            {
                if (!ReferenceEquals(fromInventory, _grave) || !EquipmentSlots.IsSlotInventory(__instance)) return;

                // Iterates a copy, because each move removes an item from the grave's list.
                foreach (var item in fromInventory.GetAllItems().ToArray())
                {
                    var cell = EquipmentSlots.GraveCell(__instance, item);
                    // A cell with x below zero means the item has no cell to go to.
                    if (cell.x >= 0) PutInSlot(__instance, fromInventory, item, cell);
                }
            }

            /// <summary>
            /// After the game's move, items still left in the grave get one more chance: any item
            /// whose slot cell is now empty is put there.
            /// </summary>
            [HarmonyLib.HarmonyPostfix]
            public static void Postfix(Inventory __instance, Inventory fromInventory)
            {
                if (!ReferenceEquals(fromInventory, _grave) || !EquipmentSlots.IsSlotInventory(__instance)) return;

                foreach (var item in fromInventory.GetAllItems().ToArray())
                {
                    var index = EquipmentSlots.SlotIndex(item);
                    if (index >= 0 && __instance.GetItemAt(index, EquipmentSlots.SlotRow) == null)
                        PutInSlot(__instance, fromInventory, item, new Vector2i(index, EquipmentSlots.SlotRow));
                }
            }

            /// <summary>
            /// Opens slot placement only for this one move. The finally block closes it again even
            /// if the move throws.
            /// </summary>
            private static void PutInSlot(Inventory slots, Inventory from, ItemDrop.ItemData item, Vector2i cell)
            {
                _allowSlotPlacement = true;
                try { slots.MoveItemToThis(from, item, item.m_stack, cell.x, cell.y); }
                finally { _allowSlotPlacement = false; }

                var placed = slots.GetItemAt(cell.x, cell.y);
                // Only items placed on a gear cell are put on. Appearance cells are not equipped.
                if (placed != null && !placed.m_equipped && EquipmentSlots.IsGearCell(slots, cell.y))
                    Player.m_localPlayer.EquipItem(placed);
            }
        }

        /// <summary>Counts the grave items that will go straight into slots as extra room for the fit check.</summary>
        [HarmonyLib.HarmonyPatch(typeof(TombStone), nameof(TombStone.EasyFitInInventory))]
        [HarmonyLib.HarmonyWrapSafe]
        public static class EasyFitPatch
        {
            [HarmonyLib.HarmonyPrefix]
            public static void Prefix(TombStone __instance, Player player)
            {
                // Reset first, so a count from an earlier check never carries over.
                _graveRoom = 0;
                var inventory = player != null ? player.GetInventory() : null;
                if (!EquipmentSlots.IsSlotInventory(inventory)) return;

                // Counts every grave item that has its own cell waiting in the player's inventory.
                foreach (var item in __instance.m_container.GetInventory().GetAllItems())
                    if (EquipmentSlots.GraveCell(inventory, item).x >= 0) _graveRoom++;
            }

            /// <summary>
            /// Cleared after the check, so GetEmptySlots reports only the normal rows again.
            /// </summary>
            [HarmonyLib.HarmonyFinalizer]
            public static void Finalizer() => _graveRoom = 0;
        }

        private static void Setup(Player player)
        {
            // Nothing is built while the mod or the slots are off.
            if (!Plugin.ModEnabled.Value || !Plugin.EquipmentSlots.Value || player == null) return;

            HookSettings();

            // Uses the stored row count, or 4 when the key is missing or does not parse. For
            // example, "6" gives 6 and "abc" gives 4.
            var rows = player.TryGetUniqueKeyValue("invrows", out var text)
                       && int.TryParse(text, out var value) ? value : 4;
            // Goes through SetInventorySizePatch, which does the actual build.
            player.SetInventorySize(rows);
        }

        private static void HookSettings()
        {
            if (_settingsHooked) return;
            _settingsHooked = true;
            // Both toggles share one handler, wrapped by Safely.Handler under the same log tag.
            Plugin.EquipmentSlots.SettingChanged += Safely.Handler("Equipment slots", OnSettingChanged);
            Plugin.ModEnabled.SettingChanged += Safely.Handler("Equipment slots", OnSettingChanged);
        }

        private static void OnSettingChanged()
        {
            var player = Player.m_localPlayer;
            // Returns at once while this handler is flipping a setting back itself.
            if (player == null || _reverting) return;

            // Back on: the slots are set up again unless they already are.
            if (Plugin.ModEnabled.Value && Plugin.EquipmentSlots.Value)
            {
                if (!EquipmentSlots.IsReadyFor(player)) Setup(player);
                return;
            }

            // If the slots were never set up, there is nothing to take down.
            if (!EquipmentSlots.IsReadyFor(player)) return;

            // If EquipmentSlots.Remove reports success, the player is told and the method stops.
            if (EquipmentSlots.Remove(player))
            {
                player.Message(MessageHud.MessageType.Center, ModLocalization.Get("qol_slot_off_done"));
                return;
            }

            // When removal fails, the setting that was just turned off is turned back on, so the
            // slots stay. With ModEnabled off, that is the setting restored. Otherwise
            // EquipmentSlots is restored. The assignment raises SettingChanged again, which
            // returns early because _reverting is set.
            player.Message(MessageHud.MessageType.Center, ModLocalization.Get("qol_slot_noroom_off"));
            _reverting = true;
            try
            {
                if (!Plugin.ModEnabled.Value) Plugin.ModEnabled.Value = true;
                else Plugin.EquipmentSlots.Value = true;
            }
            finally { _reverting = false; }
        }

        /// <summary>Tells the inventory panel how tall the player grid is and asks it to lay its rows out.</summary>
        private static void ResizePanel()
        {
            var gui = InventoryGui.instance;
            if (gui == null || gui.m_player == null) return;
            // The panel is given only the base row count, not the height including the slot rows.
            gui.SetInventorySize(EquipmentSlots.BaseRows);
        }

        /// <summary>
        /// With the slots off, keeps the backpack tall enough for every item it still holds and remembers the
        /// rows that were asked for.
        /// </summary>
        private static bool KeepStranded(Player player, int rows)
        {
            // Uses the same 0..9 clamp as the slots-on path.
            rows = Mathf.Clamp(rows, 0, 9);

            // Stranded slot rows are rescued first; when that succeeds, the game's own resize runs.
            if (EquipmentSlots.RescueStranded(player, rows)) return true;

            // The backpack keeps as many rows as its lowest occupied row needs. For example, a
            // request for 4 rows with an item at y = 5 keeps 6 rows.
            var needed = rows;
            foreach (var item in player.m_inventory.GetAllItems()) needed = Mathf.Max(needed, item.m_gridPos.y + 1);

            player.m_inventory.SetHeight(needed);
            // Stores the requested count, not the kept one, so a later Setup rebuilds with what
            // was asked for.
            player.AddUniqueKeyValue("invrows", rows.ToString());

            // The inventory panel that is on screen was built at the old height, so it has to be told.
            if (InventoryGui.instance != null) InventoryGui.instance.SetInventorySize(needed);

            player.Message(MessageHud.MessageType.Center, ModLocalization.Get("qol_slot_kept"));
            // Skips the original so the game does not shrink the backpack below its items.
            return false;
        }

        /// <summary>Tells the player which item a slot takes, or that the cell is unused.</summary>
        private static void SlotRefusal(Player player, int x)
        {
            // A column past the label list gets an empty name and the "unused" message.
            var name = x >= 0 && x < EquipmentSlots.SlotLabelKeys.Length ? ModLocalization.Get(EquipmentSlots.SlotLabelKeys[x]) : "";
            player.Message(
                MessageHud.MessageType.Center,
                x < EquipmentSlots.SlotLabelKeys.Length
                    ? ModLocalization.Get("qol_slot_only", name)
                    : ModLocalization.Get("qol_slot_unused"));
        }

        /// <summary>Logs a failed scan, answers with the "no room" value and skips the original.</summary>
        private static bool NoRoom<T>(ref T result, T none, Exception ex)
        {
            // Logs the failure, sets the result to the given "none" value, and returns false so
            // the original is skipped.
            result = none;
            Safely.Log("Equipment slots", ex);
            return false;
        }

        [HarmonyLib.HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Show))]
        [HarmonyLib.HarmonyWrapSafe]
        public static class ShowPatch
        {
            /// <summary>
            /// Each time the inventory opens, the layout is cleared so the next grid update
            /// measures again.
            /// </summary>
            [HarmonyLib.HarmonyPostfix]
            public static void Postfix() => _laidOutWith = null;
        }

        /// <summary>
        /// Moves the slot row's cells, or the appearance row's while it is shown, into a panel beside the inventory.
        /// </summary>
        [HarmonyLib.HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.UpdateGui))]
        [HarmonyLib.HarmonyWrapSafe]
        public static class GridPatch
        {
            /// <summary>
            /// Makes InventoryBackground log the window's image hierarchy only once.
            /// </summary>
            private static bool _hierarchyLogged;

            [HarmonyLib.HarmonyPostfix]
            public static void Postfix(InventoryGrid __instance)
            {
                var gui = InventoryGui.instance;
                // Only the player's own grid is rearranged.
                if (gui == null || __instance != gui.m_playerGrid) return;

                var inventory = __instance.m_inventory;
                if (!EquipmentSlots.IsSlotInventory(inventory))
                {
                    // When the grid shows an inventory without slots, the panel is hidden.
                    if (_panel != null && _panel.gameObject.activeSelf) _panel.gameObject.SetActive(false);
                    return;
                }

                var width = inventory.GetWidth();
                var slotRow = EquipmentSlots.SlotRow;
                var lookRow = EquipmentSlots.LookRow;
                // Returns until the grid has elements for every row up to the appearance row.
                if (__instance.m_elements.Count < (lookRow + 1) * width) return;

                var panel = Panel(gui);
                if (!panel.gameObject.activeSelf) panel.gameObject.SetActive(true);
                // Re-lays out when the grid's elements were rebuilt or when the header setting
                // changed.
                if (_laidOutWith != __instance.m_elements[0] || _laidOutHeader != Plugin.AppearanceSlots.Value) LayOut(gui, __instance);
                ColorLookButton();

                var shown = Appearance.Showing;
                var space = __instance.m_elementSpace;
                // A gear cell is shown only while the appearance row is hidden and its column has
                // a slot type. An appearance cell is shown only while that row is showing and its
                // column is below 4.
                for (var x = 0; x < width; x++)
                {
                    PlaceCell(
                        panel, __instance.m_elements[slotRow * width + x], x,
                        !shown && x < EquipmentSlots.SlotTypes.Length, false, space);
                    PlaceCell(panel, __instance.m_elements[lookRow * width + x], x, shown && x < 4, true, space);
                }
            }

            private static void PlaceCell(RectTransform panel, InventoryElement element, int x, bool used, bool look, float space)
            {
                // Cells that are not used are deactivated and get no position or label.
                if (element.gameObject.activeSelf != used) element.gameObject.SetActive(used);
                if (!used) return;

                var rect = (RectTransform)element.transform;
                // Cells are reparented into the panel once. Later calls only set their position.
                if (rect.parent != panel)
                {
                    rect.SetParent(panel, false);
                    // Anchored at the panel's own top left, whatever the common parent's scale is.
                    rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0f, 1f);
                }

                // Vertical gear column at the panel's left edge; the frame adds small inner padding.
                var section = x / PanelRows;
                var line = x % PanelRows;
                rect.anchoredPosition = new Vector2(
                    _inset.x + section * space,
                    -(_inset.y + LabelHeight + line * (LabelHeight + space)));
                var label = SlotLabel(element);
                // A cell with no "binding" child gets no label.
                if (label == null) return;

                label.text = ModLocalization.Get(EquipmentSlots.SlotLabelKeys[x]);
                // Appearance labels take the appearance color. Gear labels keep the color cloned
                // with them.
                if (look) label.color = Appearance.Color;
            }

            private static RectTransform Panel(InventoryGui gui)
            {
                if (_panel != null) return _panel;

                // The panel is anchored at the top centre of the player area with a top-left
                // pivot, so its anchoredPosition.x is measured from that centre.
                _panel = new GameObject("QoLEquipmentPanel", typeof(RectTransform)).transform.GetComponent<RectTransform>();
                _panel.SetParent(gui.m_player, false);
                _panel.anchorMin = _panel.anchorMax = new Vector2(0.5f, 1f);
                _panel.pivot = new Vector2(0f, 1f);
                // A new panel has no layout yet, so the next update lays it out.
                _laidOutWith = null;
                return _panel;
            }

            private static void LayOut(InventoryGui gui, InventoryGrid grid)
            {
                var player = gui.m_player;
                var playerArea = player.rect;

                // Bounds of the first grid cell, in player-area coordinates.
                UiBounds.Of(player, (RectTransform)grid.m_elements[0].transform, out var gridMin, out var gridMax);

                // Cells keep the grid's left inset; the top leaves room for the Hide/Show title when
                // appearance slots are on.
                var headerRoom = Plugin.AppearanceSlots.Value ? HeaderHeight + HeaderGap : 0f;
                _inset = new Vector2(gridMin.x - playerArea.xMin, PanelTopPadding + headerRoom);
                var step = grid.m_elementSpace + LabelHeight;
                // For example, with the header off, an inset of (10, 4), an element space of 70
                // and 64 by 64 cells, the width is 20 + 70 + 64 = 154. The height is 4 + 3 × 88 −
                // 6 + 10 = 272.
                var cellSize = gridMax - gridMin;
                _panel.sizeDelta = new Vector2(
                    2f * _inset.x + grid.m_elementSpace + cellSize.x,
                    _inset.y + PanelRows * step - (grid.m_elementSpace - cellSize.y) + _inset.x);
                PlaceLookButton(gui, Plugin.AppearanceSlots.Value);
                _laidOutHeader = Plugin.AppearanceSlots.Value;

                // The panel starts to the right of the player area, or of the Armor or Weight stat
                // when a visible one reaches further right.
                var right = playerArea.xMax;
                foreach (var name in new[] { "Armor", "Weight" })
                {
                    var stat = player.Find(name);
                    if (stat != null && UiBounds.Visible(player, stat, out _, out var statMax))
                        right = Mathf.Max(right, statMax.x);
                }

                // Converts that right edge into an offset from the centre anchor.
                _panel.anchoredPosition = new Vector2(
                    right + PanelGap - playerArea.center.x,
                    0f);

                var background = InventoryBackground(gui, grid);
                var panelSprite = Background(background);
                if (background != null)
                {
                    // The backdrop's offsets copy how far the inventory's own backdrop reaches
                    // past the player area's edges, applied to the panel's edges.
                    UiBounds.Of(player, background.rectTransform, out var min, out var max);
                    var sprite = panelSprite.rectTransform;
                    sprite.offsetMin = new Vector2(min.x - playerArea.xMin, min.y - playerArea.yMin);
                    sprite.offsetMax = new Vector2(max.x - playerArea.xMax, max.y - playerArea.yMax);
                }

                // Recorded before PlaceMiniButtons, because ButtonRowTopLeft answers false while
                // this field is null.
                _laidOutWith = grid.m_elements[0];
                InventoryButtonsPatches.PlaceMiniButtons(gui);
                Plugin.Log.LogInfo(
                    $"[EquipmentSlots] Slots panel {_panel.sizeDelta} at {_panel.anchoredPosition}, " +
                    $"cells inset {_inset}, background from {(background != null ? background.name : "none")}.");
            }

            private static void PlaceLookButton(InventoryGui gui, bool shown)
            {
                // The button is cloned from the stack-all button once, on the first layout that
                // shows it.
                if (_lookButton == null && shown && gui.m_stackAllButton != null)
                {
                    _lookButton = InventoryButtonsPatches.CloneButton(
                        gui.m_stackAllButton, _panel, "QoLAppearanceButton", "qol_look_button",
                        OnLookButton);
                    // The label's resting color, used while the grid is hidden.
                    var label = _lookButton.GetComponentInChildren<TMP_Text>(true);
                    if (label != null) _lookButtonText = label.color;
                }
                if (_lookButton == null) return;

                _lookButton.gameObject.SetActive(shown);
                if (!shown) return;

                var rect = (RectTransform)_lookButton.transform;
                // The button is anchored top left and spans the panel's inner width, in the header
                // room that LayOut reserved in _inset.y.
                rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0f, 1f);
                rect.sizeDelta = new Vector2(_panel.sizeDelta.x - 2f * _inset.x, HeaderHeight);
                rect.anchoredPosition = new Vector2(_inset.x, -PanelTopPadding);

                // Shrunk to fit the button.
                foreach (var label in _lookButton.GetComponentsInChildren<TMP_Text>(true))
                {
                    label.text = ModLocalization.Get("qol_look_button");
                    // Text auto-sizes from 10 up to the label height.
                    label.enableAutoSizing = true;
                    label.fontSizeMin = 10f;
                    label.fontSizeMax = LabelHeight;
                }

                // Reuses an existing tooltip component rather than adding a second one.
                var tooltip = _lookButton.GetComponent<UITooltip>() ?? _lookButton.gameObject.AddComponent<UITooltip>();
                if (tooltip.m_tooltipPrefab == null) tooltip.m_tooltipPrefab = InventoryButtonsPatches.TooltipPrefab(gui);
                tooltip.m_topic = ModLocalization.Get("qol_look_button");
                tooltip.m_text = ModLocalization.Get("qol_look_tip");
                ColorLookButton();
            }

            /// <summary>The button's text takes the appearance color while the grid is shown, its resting color otherwise.</summary>
            private static void ColorLookButton()
            {
                if (_lookButton == null || !_lookButton.gameObject.activeSelf) return;

                var shown = Appearance.Showing;
                var color = shown ? Appearance.Color : _lookButtonText;
                foreach (var label in _lookButton.GetComponentsInChildren<TMP_Text>(true))
                    if (label.color != color) label.color = color;
            }

            private static void OnLookButton()
            {
                var gui = InventoryGui.instance;
                if (gui == null || Player.m_localPlayer == null || !Plugin.ModEnabled.Value
                    || !Appearance.Enabled) return;

                // A drag in flight still references the cells about to hide.
                gui.SetupDragItem(null, null, 1);
                Appearance.Showing = !Appearance.Showing;
                ColorLookButton();
            }

            /// <summary>
            /// Where mini buttons that join the slots panel start: under the panel, at its cells' left edge;
            /// false before the panel is laid out.
            /// </summary>
            public static bool ButtonRowTopLeft(InventoryGui gui, out Vector2 topLeft)
            {
                topLeft = default;
                // Answers false until a visible panel has been laid out.
                if (_panel == null || !_panel.gameObject.activeSelf || _laidOutWith == null) return false;

                UiBounds.Of(gui.m_player, _panel, out var panelMin, out _);

                // The row starts under the panel or its backdrop, whichever reaches lower.
                var backdrop = _panel.Find("QoLEquipmentBkg");
                if (backdrop != null)
                {
                    UiBounds.Of(gui.m_player, (RectTransform)backdrop, out var backdropMin, out _);
                    panelMin.y = Mathf.Min(panelMin.y, backdropMin.y);
                }

                // For example, a panel bottom-left at (300, -400) with an inset x of 10 starts the
                // row at (310, -400).
                topLeft = new Vector2(panelMin.x + _inset.x, panelMin.y);
                return true;
            }

            private static Image Background(Image source)
            {
                // The backdrop is found by name, so repeated layouts reuse one image.
                var old = _panel.Find("QoLEquipmentBkg");
                var image = old != null ? old.GetComponent<Image>() : null;
                if (image == null)
                {
                    var go = new GameObject("QoLEquipmentBkg", typeof(RectTransform), typeof(Image));
                    var rect = (RectTransform)go.transform;
                    rect.SetParent(_panel, false);
                    // As first sibling, the backdrop is drawn behind the cells.
                    rect.SetAsFirstSibling();
                    rect.anchorMin = Vector2.zero;
                    rect.anchorMax = Vector2.one;
                    rect.offsetMin = Vector2.zero;
                    rect.offsetMax = Vector2.zero;
                    image = go.GetComponent<Image>();
                    // Clicks pass through the backdrop to the cells.
                    image.raycastTarget = false;
                }

                // The panel has no sprite of its own; it borrows the inventory's.
                if (source != null)
                {
                    // Copies the look of the inventory's backdrop image.
                    image.sprite = source.sprite;
                    image.overrideSprite = source.overrideSprite;
                    image.type = source.type;
                    image.material = source.material;
                    image.color = source.color;
                    image.fillCenter = source.fillCenter;
                    image.pixelsPerUnitMultiplier = source.pixelsPerUnitMultiplier;
                    image.preserveAspect = source.preserveAspect;
                }
                else
                {
                    image.color = new Color(0.12f, 0.1f, 0.09f, 0.85f);
                }
                return image;
            }

            /// <summary>
            /// The grid has no backdrop of its own; the window's picture frame is the smallest image that
            /// surrounds the normal rows, found by where it sits.
            /// </summary>
            private static Image InventoryBackground(InventoryGui gui, InventoryGrid grid)
            {
                var player = gui.m_player;
                var inventory = grid.m_inventory;
                // Index of the last cell in the normal rows. For example, width 8 with 4 normal
                // rows gives 3 × 8 + 7 = 31.
                var lastNormalCell = (EquipmentSlots.NormalRows(inventory) - 1) * inventory.GetWidth() + inventory.GetWidth() - 1;
                UiBounds.Of(player, (RectTransform)grid.m_elements[0].transform, out var firstMin, out var firstMax);
                UiBounds.Of(player, (RectTransform)grid.m_elements[lastNormalCell].transform, out var lastMin, out var lastMax);
                // The union of the first and last cells' bounds covers all the normal rows.
                firstMin = Vector2.Min(firstMin, lastMin);
                firstMax = Vector2.Max(firstMax, lastMax);

                Image best = null;
                var bestArea = float.MaxValue;
                var gridTransform = grid.transform;
                foreach (var image in player.GetComponentsInChildren<Image>(true))
                {
                    // Images without a sprite or fully transparent ones are skipped.
                    if (image.sprite == null || image.color.a <= 0f) continue;
                    // The grid's own cells and the panel's images are excluded.
                    if (image.transform.IsChildOf(gridTransform) || image.transform.IsChildOf(_panel)) continue;

                    UiBounds.Of(player, image.rectTransform, out var min, out var max);
                    // An image must enclose the whole union box to count.
                    if (min.x > firstMin.x || min.y > firstMin.y || max.x < firstMax.x || max.y < firstMax.y) continue;

                    var area = (max.x - min.x) * (max.y - min.y);
                    // Among the enclosing images, the one with the smallest area wins.
                    if (area >= bestArea) continue;

                    best = image;
                    bestArea = area;
                }

                // The images are logged once per session, with path, sprite, type, bounds and
                // alpha.
                if (!_hierarchyLogged)
                {
                    _hierarchyLogged = true;
                    foreach (var image in player.GetComponentsInChildren<Image>(true))
                    {
                        if (image.transform.IsChildOf(gridTransform) || image.transform.IsChildOf(_panel)) continue;
                        UiBounds.Of(player, image.rectTransform, out var min, out var max);
                        Plugin.Log.LogInfo(
                            $"[EquipmentSlots] Inventory image {Path(player, image.transform)}: sprite " +
                            $"{(image.sprite != null ? image.sprite.name : "none")}, {image.type}, {min}-{max}, alpha {image.color.a:0.##}");
                    }
                }

                return best;
            }

            private static string Path(Transform root, Transform transform)
            {
                var text = transform.name;
                // Builds a slash-separated path from the child up to, but not including, root. For
                // example, C under B under A under root gives "A/B/C".
                for (var parent = transform.parent; parent != null && parent != root; parent = parent.parent)
                    text = parent.name + "/" + text;
                return text;
            }

            /// <summary>
            /// A label above the cell, cloned from the element's binding text and kept under its own name.
            /// </summary>
            private static TMP_Text SlotLabel(InventoryElement element)
            {
                var found = element.transform.Find("QoLSlotLabel");
                // The label is looked up by name, so it is cloned only once per element.
                if (found != null) return found.GetComponent<TMP_Text>();

                // The label copies the element's "binding" text, and elements without one get no
                // label.
                var source = element.transform.Find("binding");
                if (source == null) return null;

                var clone = Object.Instantiate(source.gameObject, element.transform, false);
                clone.name = "QoLSlotLabel";
                var rect = (RectTransform)clone.transform;
                // The label stretches across the cell's top edge, 6 units wider on each side. It
                // spans from 1 to 19 units above the cell, 18 units tall, matching LabelHeight.
                rect.anchorMin = new Vector2(0f, 1f);
                rect.anchorMax = Vector2.one;
                rect.pivot = new Vector2(0.5f, 0f);
                rect.offsetMin = new Vector2(-6f, 1f);
                rect.offsetMax = new Vector2(6f, 19f);
                var text = clone.GetComponent<TMP_Text>();
                text.enabled = true;
                // Single line, auto-sized from 9 to 16, and bottom-aligned so the text sits just
                // above the cell.
                text.textWrappingMode = TextWrappingModes.NoWrap;
                text.overflowMode = TextOverflowModes.Overflow;
                text.enableAutoSizing = true;
                text.fontSizeMin = 9f;
                text.fontSizeMax = 16f;
                text.alignment = TextAlignmentOptions.Bottom;
                // Clicks on the label reach the cell.
                text.raycastTarget = false;
                return text;
            }
        }

        /// <summary>
        /// Carries DropPatch's decision from the prefix to the finalizer.
        /// </summary>
        public struct DragState
        {
            /// <summary>
            /// False for refused or ordinary drops, and then the finalizer does nothing.
            /// </summary>
            public bool Active;
            public bool FromSlot;
            public bool ToSlot;
            public bool Look;
            /// <summary>
            /// Grid positions before the move, and the drop position asked for.
            /// </summary>
            public Vector2i Origin;
            public Vector2i Target;
            public Inventory TargetInventory;
        }
    }
}
