/*
 * Routes the local player's visuals, inventory weight, equip toggles and inventory changes through
 * Appearance, and updates CircletLight after each equipment setup. EquipPatch skips the game's
 * toggle and reports success whenever Appearance.TakeInstead claims the item, and opening the
 * inventory window clears Appearance.Showing.
 */
using HarmonyLib;
using ValheimPureQoLModPack.Utils;

namespace ValheimPureQoLModPack.Patches;

public static class AppearancePatches
{
    [HarmonyPatch(typeof(Player), nameof(Player.SetupVisEquipment))]
    [HarmonyWrapSafe]
    public static class LookPatch
    {
        [HarmonyPostfix]
        public static void Postfix(Player __instance, VisEquipment visEq)
        {
            Appearance.Apply(__instance, visEq);
            CircletLight.Update(__instance, visEq);
        }
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.UpdateTotalWeight))]
    [HarmonyWrapSafe]
    public static class WeightPatch
    {
        [HarmonyPostfix]
        public static void Postfix(Inventory __instance)
        {
            // Runs after the game's own total for every inventory, taking off whatever
            // Appearance.Weight returns for it.
            __instance.m_totalWeight -= Appearance.Weight(__instance);
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.ToggleEquipped))]
    [HarmonyWrapSafe]
    public static class EquipPatch
    {
        [HarmonyPrefix]
        public static bool Prefix(Player __instance, ItemDrop.ItemData item, ref bool __result)
        {
            if (!Appearance.TakeInstead(__instance, item)) return true;
            // Reported as a successful toggle while the game's own toggle does not run.
            __result = true;
            return false;
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.OnInventoryChanged))]
    [HarmonyWrapSafe]
    public static class InventoryChangedPatch
    {
        [HarmonyPostfix]
        public static void Postfix(Player __instance)
        {
            // Skipped for other players and while the player is loading.
            if (__instance == Player.m_localPlayer && !__instance.m_isLoading)
                Appearance.Refresh(__instance);
        }
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Show))]
    [HarmonyWrapSafe]
    public static class ShowPatch
    {
        [HarmonyPrefix]
        public static void Prefix() { Appearance.Showing = false; }
    }

}
