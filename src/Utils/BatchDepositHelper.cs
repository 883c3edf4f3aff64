using System;
using System.Collections.Generic;
using UnityEngine;

namespace ValheimPureQoLModPack.Utils
{
    // Shared logic for the batch-deposit modifier.
    public static class BatchDepositHelper
    {
        // True when the batch modifier key is held and the feature is on.
        public static bool IsModifierActive()
        {
            if (!Plugin.ModEnabled.Value || !Plugin.BatchDepositEnabled.Value)
            {
                return false;
            }
            KeyCode key = Plugin.BatchModifierKey.Value;
            // KeyCode.None counts as unbound, so the modifier is never active rather than matching
            // no key.
            return key != KeyCode.None && Input.GetKey(key);
        }

        // Adds a "[Shift+E] add all (+ own chests)" line to a world object's hover text.
        public static void AppendTooltip(ref string hoverText, string actionKey = "qol_hint_addall", bool usesChests = true)
        {
            if (!Plugin.ModEnabled.Value || !Plugin.BatchDepositEnabled.Value || !Plugin.ShowTooltipHint.Value)
            {
                return;
            }
            string key = Plugin.BatchModifierKey.Value.ToString();
            string use = Localization.instance.Localize("$KEY_Use");
            // The chest note is left out when chests are not used for this object or the pull
            // option is off.
            string chests = (usesChests && Plugin.AutoPullFromChests.Value) ? " " + ModLocalization.Get("qol_hint_inclchests") : "";
            hoverText += "\n[<color=yellow><b>" + key + "+" + use + "</b></color>] " + ModLocalization.Get(actionKey) + chests;
        }

        // Shows a message localized through Valheim's Localize(), with the argument localized as well.
        public static void ShowLocalizedMessage(Humanoid user, MessageHud.MessageType type, string templateKey, string arg = null)
        {
            if (user == null || string.IsNullOrEmpty(templateKey))
            {
                return;
            }
            string message = !string.IsNullOrEmpty(arg)
                ? Localization.instance.Localize(templateKey, Localization.instance.Localize(arg))
                : Localization.instance.Localize(templateKey);
            user.Message(type, message);
        }

        // Runs the deposit: with the modifier it adds up to the free room, first from the
        // inventory and then from nearby accessible chests; without it, one item is taken from
        // the chests when the inventory has none. Reports via the sendRpcs callback and returns
        // true (skip the original method).
        public static bool TryDeposit(Humanoid user, Vector3 structurePos, string itemName, int currentAmount, int maxAmount, Action<int> sendRpcs, string fullMsgKey = "$msg_itsfull", string emptyMsgKey = "$msg_donthaveany", string successMsgKey = "$msg_added", bool useChests = true)
        {
            if (user == null)
            {
                // Returning false leaves the original method to run when there is no user or
                // inventory.
                return false;
            }
            Inventory inv = user.GetInventory();
            if (inv == null)
            {
                return false;
            }
            int freeRoom = maxAmount - currentAmount;
            if (freeRoom <= 0)
            {
                ShowLocalizedMessage(user, MessageHud.MessageType.Center, fullMsgKey, itemName);
                // With no free room the original method is still skipped; the full message stands
                // in for it.
                return true;
            }
            bool shift = IsModifierActive();
            int invCount = inv.CountItems(itemName);
            if (!shift && invCount > 0)
            {
                // Only a plain press with no item in the inventory falls through to the chests;
                // otherwise the game's own one-item deposit runs.
                return false; // plain mode: inventory items are added by the original method
            }
            List<Container> chests = null;
            int chestCount = 0;
            if (useChests && Plugin.AutoPullFromChests.Value)
            {
                Player player = user as Player;
                // Without a player ID, 0 is passed and the access check for private chests is
                // skipped.
                long playerID = player != null ? player.GetPlayerID() : 0L;
                chests = ContainerHelper.GetNearbyContainers(structurePos, Plugin.AutoPullRange.Value, playerID);
                chestCount = ContainerHelper.CountItemsInContainers(chests, itemName);
            }
            int total = invCount + chestCount;
            if (total <= 0)
            {
                ShowLocalizedMessage(user, MessageHud.MessageType.Center, emptyMsgKey, itemName);
                return true;
            }
            // Example: room 10, inventory 3, chests 20, modifier held: 10 are added, 3 from the
            // inventory and 7 from chests. Without the modifier only one is added, which at this
            // point always comes from a chest.
            int toAdd = shift ? Mathf.Min(freeRoom, total) : 1;
            if (toAdd <= 0)
            {
                return true;
            }
            int fromInventory = Mathf.Min(invCount, toAdd);
            if (fromInventory > 0)
            {
                // The inventory is drained first; chests only cover what the inventory lacks.
                inv.RemoveItem(itemName, fromInventory);
            }
            int fromChests = toAdd - fromInventory;
            if (fromChests > 0 && chests != null)
            {
                ContainerHelper.RemoveItemsFromContainers(chests, itemName, fromChests);
            }
            if (sendRpcs != null)
            {
                // The callback gets the planned count even if the chests gave up fewer than
                // expected.
                sendRpcs(toAdd);
            }
            string localizedName = Localization.instance.Localize(itemName);
            string arg = shift ? $"{localizedName} x{toAdd}" : localizedName;
            ShowLocalizedMessage(user, MessageHud.MessageType.TopLeft, successMsgKey, arg);
            return true;
        }
    }
}
