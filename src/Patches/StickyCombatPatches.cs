/*
 * Latches attack or block for the local player. The key is pressed together with a modifier key,
 * and pressing the button again unlatches it. Prefix runs before Player.SetControls and rewrites
 * the pressed and held flags, through Apply, for each button. Latching one button releases the
 * other. Any blocking state, such as place mode, death or an open UI, silently releases both.
 * While attack is latched, FollowWeapon keeps it on the weapon it was latched with. When that
 * weapon breaks, it equips the same-skill weapon in the next inventory slot through TryEquip, with
 * _swapTo marking the swap that is still pending.
 */
using HarmonyLib;
using UnityEngine;
using ValheimPureQoLModPack.Utils;

namespace ValheimPureQoLModPack.Patches
{
    [HarmonyPatch(typeof(Player), "SetControls")]
    [HarmonyWrapSafe]
    public static class StickyCombatPatches
    {
        // Attack and block can be latched with the modifier key: a stuck button is kept held on every
        // SetControls call until it is pressed again.
        private static readonly StickyButton _attack = new StickyButton();
        private static readonly StickyButton _block = new StickyButton();
        /// <summary>
        /// The weapon in hand when attack was latched. Switching away from it by hand ends the
        /// latch.
        /// </summary>
        private static ItemDrop.ItemData _attackWeapon;
        /// <summary>
        /// A replacement weapon that has been asked for but is not yet in hand. Null when no swap
        /// is pending.
        /// </summary>
        private static ItemDrop.ItemData _swapTo;

        /// <summary>
        /// Stuck is the latch itself. SuppressUntilRelease swallows the press that unlatched the
        /// button until it is let go, so that press does not also fire one normal attack or block.
        /// </summary>
        private class StickyButton
        {
            public bool Stuck;
            public bool SuppressUntilRelease;
        }

        [HarmonyPrefix]
        public static void Prefix(Player __instance, ref bool attack, ref bool attackHold, ref bool block, ref bool blockHold)
        {
            // Other players' controls also pass through here. Only the local player's input is
            // latched.
            if (__instance != Player.m_localPlayer) return;

            if (!Plugin.ModEnabled.Value || __instance.InPlaceMode() || __instance.IsDead() || StickyCombatPatches.InputBlockedByUi())
            {
                StickyCombatPatches.Release(__instance, _attack, null);
                StickyCombatPatches.Release(__instance, _block, null);
                return;
            }

            // KeyCode.None turns latching off entirely, because no press can then count as a
            // modified one.
            bool modifier = Plugin.StickyModifierKey.Value != KeyCode.None && Input.GetKey(Plugin.StickyModifierKey.Value);

            if (Plugin.StickyAttack.Value)
            {
                // Checked before Apply, so a latch that can no longer follow its weapon is dropped
                // with the off message in this same call.
                if (_attack.Stuck && !StickyCombatPatches.FollowWeapon(__instance))
                    StickyCombatPatches.Release(__instance, _attack, "qol_sticky_attack_off");

                bool wasStuck = _attack.Stuck;
                StickyCombatPatches.Apply(__instance, _attack, _block, modifier, ref attack, ref attackHold, "qol_sticky_attack_on", "qol_sticky_attack_off");

                // The weapon is recorded only on the call that newly latches the button.
                if (_attack.Stuck && !wasStuck)
                {
                    _attackWeapon = __instance.GetCurrentWeapon();
                    _swapTo = null;
                }

                // No attack is held while the replacement weapon is still being equipped.
                if (_attack.Stuck && _swapTo != null)
                    attackHold = false;
            }

            // Left alone when the game's own toggle-block option is on.
            if (Plugin.StickyBlock.Value && !__instance.ToggleBlock)
                StickyCombatPatches.Apply(__instance, _block, _attack, modifier, ref block, ref blockHold, "qol_sticky_block_on", "qol_sticky_block_off");
        }

        private static void Apply(Player player, StickyButton button, StickyButton other, bool modifier, ref bool pressed, ref bool held, string onKey, string offKey)
        {
            if (button.SuppressUntilRelease)
            {
                // The input stays cleared for as long as the button remains held. The first call
                // with it up ends the suppression.
                if (held)
                {
                    pressed = false;
                    held = false;
                    return;
                }

                button.SuppressUntilRelease = false;
            }

            // An unmodified press also unlatches. Either way, this press is consumed.
            if (pressed && button.Stuck)
            {
                StickyCombatPatches.Release(player, button, offKey);
                button.SuppressUntilRelease = true;
                pressed = false;
                held = false;
                return;
            }

            if (pressed && modifier)
            {
                button.Stuck = true;
                // Attack and block are exclusive. Latching one releases the other quietly, with no
                // message.
                StickyCombatPatches.Release(player, other, null);
                player.Message(MessageHud.MessageType.TopLeft, ModLocalization.Get(onKey));
            }

            // A latched button reports held on every call, even with the physical button up.
            if (button.Stuck) held = true;
        }

        private static void Release(Player player, StickyButton button, string offKey)
        {
            if (!button.Stuck) return;

            button.Stuck = false;
            if (offKey != null)
                player.Message(MessageHud.MessageType.TopLeft, ModLocalization.Get(offKey));
        }

        private static bool FollowWeapon(Player player)
        {
            ItemDrop.ItemData current = player.GetCurrentWeapon();

            // A pending swap to the neighbouring weapon waits until that weapon is in hand,
            // and then becomes the weapon to follow.
            if (_swapTo != null)
            {
                if (current == _swapTo)
                {
                    _attackWeapon = _swapTo;
                    _swapTo = null;
                    return true;
                }

                return StickyCombatPatches.TryEquip(player, _swapTo);
            }

            if (current == _attackWeapon) return true;
            // A different weapon in hand whose recorded weapon is not broken means the player
            // switched by hand, so the latch ends.
            if (_attackWeapon == null || !StickyCombatPatches.IsBroken(_attackWeapon)) return false;

            // A broken weapon is replaced by the weapon of the same skill in the slot to its right.
            ItemDrop.ItemData next = player.GetInventory().GetItemAt(_attackWeapon.m_gridPos.x + 1, _attackWeapon.m_gridPos.y);
            if (next == null || !next.IsWeapon() || next.m_shared.m_skillType != _attackWeapon.m_shared.m_skillType) return false;

            _swapTo = next;
            return StickyCombatPatches.TryEquip(player, next);
        }

        /// <summary>Takes an item out into use if it is still in the inventory and would actually be used.</summary>
        private static bool TryEquip(Player player, ItemDrop.ItemData item)
        {
            if (StickyCombatPatches.IsBroken(item) || !player.GetInventory().ContainsItem(item) || player.IsItemEquiped(item)) return false;
            // The toggle runs only when no equip action is already queued for the item, so calling
            // this on every frame does not toggle it back off.
            if (!player.IsEquipActionQueued(item)) player.ToggleEquipped(item);
            return true;
        }

        private static bool IsBroken(ItemDrop.ItemData item)
        {
            // Items that do not use durability never count as broken.
            return item.m_shared.m_useDurability && item.m_durability <= 0f;
        }

        internal static bool InputBlockedByUi() => InventoryGui.IsVisible() || Menu.IsVisible() || Minimap.IsOpen() || StoreGui.IsVisible() || Hud.IsPieceSelectionVisible() || Console.IsVisible() || TextInput.IsVisible() || Chat.instance != null && Chat.instance.HasFocus();
    }
}
