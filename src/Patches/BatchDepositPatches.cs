/*
 * Replaces the add actions of smelters, fireplaces and cooking stations. Each prefix settles which
 * item to add and checks it against the station. It then gives BatchDepositHelper.TryDeposit the
 * item name, the station's current count and its capacity, with a callback that sends the game's
 * add RPC once per unit. When TryDeposit returns true, the original is skipped and reported as
 * success; otherwise the game's own method runs. Hover postfixes add a hint to the tooltip and
 * call AskForChests with the item names the station takes. Smelter ore can come from nearby
 * containers through ContainerHelper when the inventory has none.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using ValheimPureQoLModPack.Utils;

namespace ValheimPureQoLModPack.Patches;

// Adding to a smelter, fire or cooking station deposits a batch, up to the station's remaining room.
// When the smelter finds no ore in the inventory, nearby chests can be searched as well.
public static class BatchDepositPatches
{
    [HarmonyPatch(typeof(Smelter))]
    [HarmonyWrapSafe]
    public static class SmelterPatches
    {
        [HarmonyPatch(nameof(Smelter.OnAddOre))]
        [HarmonyPrefix]
        public static bool OnAddOrePrefix(Smelter __instance, Switch sw, Humanoid user, ItemDrop.ItemData item, ref bool __result)
        {
            // With the mod off or no inventory, the game handles the add itself.
            if (!Plugin.ModEnabled.Value) return true;
            Inventory inv = user.GetInventory();
            if (inv == null) return true;

            // Users that are not players pass 0 as the ID to the container search.
            long playerID = (user is Player p) ? p.GetPlayerID() : 0L;

            // No item given: try the inventory first, then, if the setting allows, containers
            // within AutoPullRange.
            if (item == null)
            {
                item = __instance.FindCookableItem(inv);
                if (item == null && Plugin.AutoPullFromChests.Value)
                {
                    item = ContainerHelper.FindCookableItemInContainers(ContainerHelper.GetNearbyContainers(
                        __instance.transform.position, Plugin.AutoPullRange.Value, playerID), __instance);
                    // When the chests have none either, AskForChests gets every input name from
                    // the smelter's conversions.
                    if (item == null) BatchDepositHelper.AskForChests(__instance.transform.position, OreNames(__instance));
                }
                if (item == null)
                {
                    // The message is shown and failure reported without running the original.
                    BatchDepositHelper.ShowLocalizedMessage(user, MessageHud.MessageType.Center, "$msg_noprocessableitems");
                    __result = false;
                    return false;
                }
            }

            // An item found in a chest still has to pass IsItemAllowed by prefab name.
            if (!__instance.IsItemAllowed(item.m_dropPrefab.name))
            {
                BatchDepositHelper.ShowLocalizedMessage(user, MessageHud.MessageType.Center, "$msg_wontwork");
                __result = false;
                return false;
            }

            // Prefab name and cheat flag are copied so every RPC in the batch carries the same
            // values.
            string prefab = item.m_dropPrefab.name;
            bool cheated = item.m_cheated;
            // The queue size is the current count and m_maxOre the capacity, so with 7 queued and
            // a capacity of 10 there is room for 3.
            if (BatchDepositHelper.TryDeposit(user, __instance.transform.position, item.m_shared.m_name,
                    __instance.GetQueueSize(), __instance.m_maxOre,
                    count =>
                    {
                        // One RPC per unit: a count of 3 sends RPC_AddOre three times.
                        for (int i = 0; i < count; i++) __instance.m_nview.InvokeRPC("RPC_AddOre", new object[] { prefab, cheated });
                        // The time stamp and the animation are set once per batch, after all the
                        // RPCs.
                        __instance.m_addedOreTime = Time.time;
                        if (__instance.m_addOreAnimationDuration > 0f) __instance.SetAnimation(true);
                    },
                    "$msg_itsfull", "$msg_donthaveany", "$msg_added", true))
            {
                __result = true;
                return false;
            }
            // TryDeposit declined, so the game's OnAddOre runs.
            return true;
        }

        [HarmonyPatch(nameof(Smelter.OnAddFuel))]
        [HarmonyPrefix]
        public static bool OnAddFuelPrefix(Smelter __instance, Switch sw, Humanoid user, ItemDrop.ItemData item, ref bool __result)
        {
            // A station with no fuel item is left to the game.
            if (!Plugin.ModEnabled.Value || __instance.m_fuelItem == null) return true;
            string fuelName = __instance.m_fuelItem.m_itemData.m_shared.m_name;
            // A held item must match the fuel by shared name; with no item, the fuel name alone is
            // used.
            if (item != null && item.m_shared.m_name != fuelName)
            {
                BatchDepositHelper.ShowLocalizedMessage(user, MessageHud.MessageType.Center, "$msg_wrongitem");
                __result = false;
                return false;
            }
            // Fuel is rounded down, so 4.6 counts as 4 against m_maxFuel.
            if (BatchDepositHelper.TryDeposit(user, __instance.transform.position, fuelName, Mathf.FloorToInt(__instance.GetFuel()), __instance.m_maxFuel,
                    count => { for (int i = 0; i < count; i++) __instance.m_nview.InvokeRPC("RPC_AddFuel", Array.Empty<object>()); },
                    "$msg_itsfull", "$msg_donthaveany", "$msg_added", true))
            {
                __result = true;
                return false;
            }
            return true;
        }

        [HarmonyPatch(nameof(Smelter.OnHoverAddOre))]
        [HarmonyPostfix]
        public static void OnHoverAddOrePostfix(Smelter __instance, ref string __result)
        {
            BatchDepositHelper.AppendTooltip(ref __result, "qol_hint_addall", true);
            // Each hover also calls AskForChests with the smelter's input names.
            BatchDepositHelper.AskForChests(__instance.transform.position, OreNames(__instance));
        }

        [HarmonyPatch(nameof(Smelter.OnHoverAddFuel))]
        [HarmonyPostfix]
        public static void OnHoverAddFuelPostfix(Smelter __instance, ref string __result)
        {
            BatchDepositHelper.AppendTooltip(ref __result, "qol_hint_addallfuel", true);
            if (__instance.m_fuelItem != null)
                BatchDepositHelper.AskForChests(__instance.transform.position, new[] { __instance.m_fuelItem.m_itemData.m_shared.m_name });
        }

        private static string[] OreNames(Smelter smelter)
        {
            // Null conversion lists and entries without a source are skipped, so a smelter with
            // neither gives an empty array.
            List<string> names = new List<string>();
            if (smelter.m_conversion != null)
                foreach (Smelter.ItemConversion conv in smelter.m_conversion)
                    if (conv.m_from != null) names.Add(conv.m_from.m_itemData.m_shared.m_name);
            return names.ToArray();
        }
    }

    [HarmonyPatch(typeof(Fireplace))]
    [HarmonyWrapSafe]
    public static class FireplacePatches
    {
        [HarmonyPatch(nameof(Fireplace.Interact))]
        [HarmonyPrefix]
        public static bool InteractPrefix(Fireplace __instance, Humanoid user, bool hold, bool alt, ref bool __result)
        {
            if (!Plugin.ModEnabled.Value || __instance.m_fuelItem == null) return true;
            string fuelName = __instance.m_fuelItem.m_itemData.m_shared.m_name;
            // Fuel read from the ZDO is rounded up and the maximum rounded down: 5.2 of 10.0 gives
            // 6 of 10, so a partly burned unit counts as whole.
            int current = Mathf.CeilToInt(__instance.m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f));
            int max = Mathf.FloorToInt(__instance.m_maxFuel);
            // The fireplace passes its own message keys for full and for adding, unlike the
            // smelter and cooking station.
            if (BatchDepositHelper.TryDeposit(user, __instance.transform.position, fuelName, current, max,
                    count => { for (int i = 0; i < count; i++) __instance.m_nview.InvokeRPC("RPC_AddFuel", Array.Empty<object>()); },
                    "$msg_cantaddmore", "$msg_donthaveany", "$msg_fireadding", true))
            {
                __result = true;
                return false;
            }
            return true;
        }

        [HarmonyPatch(nameof(Fireplace.GetHoverText))]
        [HarmonyPostfix]
        public static void GetHoverTextPostfix(Fireplace __instance, ref string __result)
        {
            // Without a fuel item, no hint is added and no chest is asked.
            if (__instance.m_fuelItem == null) return;
            BatchDepositHelper.AppendTooltip(ref __result, "qol_hint_addallfuel", true);
            BatchDepositHelper.AskForChests(__instance.transform.position,
                new[] { __instance.m_fuelItem.m_itemData.m_shared.m_name });
        }
    }

    [HarmonyPatch(typeof(CookingStation))]
    [HarmonyWrapSafe]
    public static class CookingStationPatches
    {
        [HarmonyPatch(nameof(CookingStation.OnAddFuelSwitch))]
        [HarmonyPrefix]
        public static bool OnAddFuelSwitchPrefix(CookingStation __instance, Switch sw, Humanoid user, ItemDrop.ItemData item, ref bool __result)
        {
            if (!Plugin.ModEnabled.Value || __instance.m_fuelItem == null) return true;
            string fuelName = __instance.m_fuelItem.m_itemData.m_shared.m_name;
            if (item != null && item.m_shared.m_name != fuelName)
            {
                BatchDepositHelper.ShowLocalizedMessage(user, MessageHud.MessageType.Center, "$msg_wrongitem");
                __result = false;
                return false;
            }
            if (BatchDepositHelper.TryDeposit(user, __instance.transform.position, fuelName, Mathf.FloorToInt(__instance.GetFuel()), __instance.m_maxFuel,
                    count => { for (int i = 0; i < count; i++) __instance.m_nview.InvokeRPC("RPC_AddFuel", Array.Empty<object>()); },
                    "$msg_itsfull", "$msg_donthaveany", "$msg_added", true))
            {
                __result = true;
                return false;
            }
            return true;
        }

        [HarmonyPatch(nameof(CookingStation.OnAddFoodSwitch))]
        [HarmonyPrefix]
        public static bool OnAddFoodSwitchPrefix(CookingStation __instance, Switch caller, Humanoid user, ItemDrop.ItemData item, ref bool __result)
        {
            if (!Plugin.ModEnabled.Value) return true;
            Inventory inv = user.GetInventory();
            if (inv == null) return true;
            // With no item and a finished item on the station, the game's own interaction runs.
            if (item == null && __instance.HaveDoneItem()) return true;
            if (item == null)
            {
                item = __instance.FindCookableItem(inv);
                // Nothing cookable in the inventory leaves the add to the game; chests are not
                // searched for food.
                if (item == null) return true;
            }
            if (!__instance.IsItemAllowed(item))
            {
                BatchDepositHelper.ShowLocalizedMessage(user, MessageHud.MessageType.Center, "$msg_wontwork");
                __result = false;
                return false;
            }

            // A slot counts as empty when its ZDO string is null or empty: 3 slots with one empty
            // give 2 food against a capacity of 3.
            int empty = 0;
            for (int i = 0; i < __instance.m_slots.Length; i++)
                if (string.IsNullOrEmpty(__instance.m_nview.GetZDO().GetString("slot" + i, ""))) empty++;
            int food = __instance.m_slots.Length - empty;

            string prefab = item.m_dropPrefab.name;
            bool cheated = item.m_cheated;
            if (BatchDepositHelper.TryDeposit(user, __instance.transform.position, item.m_shared.m_name, food, __instance.m_slots.Length,
                    count => { for (int i = 0; i < count; i++) __instance.m_nview.InvokeRPC("RPC_AddItem", new object[] { prefab, cheated }); },
                    "$msg_itsfull", "$msg_donthaveany", "$msg_added", false))
            {
                __result = true;
                return false;
            }
            return true;
        }

        [HarmonyPatch(nameof(CookingStation.OnHoverFuelSwitch))]
        [HarmonyPostfix]
        public static void OnHoverFuelSwitchPostfix(CookingStation __instance, ref string __result)
        {
            BatchDepositHelper.AppendTooltip(ref __result, "qol_hint_addallfuel", true);
            // The hint is added regardless, but chests are only asked when the station has a fuel
            // item.
            if (__instance.m_fuelItem != null)
                BatchDepositHelper.AskForChests(__instance.transform.position, new[] { __instance.m_fuelItem.m_itemData.m_shared.m_name });
        }

        [HarmonyPatch(nameof(CookingStation.GetHoverText))]
        [HarmonyPostfix]
        public static void GetHoverTextPostfix(CookingStation __instance, ref string __result)
        {
            // The food hint is added without calling AskForChests.
            BatchDepositHelper.AppendTooltip(ref __result, "qol_hint_addallfood", false);
        }
    }
}
