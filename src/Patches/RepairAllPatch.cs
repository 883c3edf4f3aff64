/*
 * Makes one press of the repair button mend every item the station can: after the game's repair
 * of one item, it runs again while the game still finds a repairable item, at most once per
 * inventory item.
 */
using HarmonyLib;

namespace ValheimPureQoLModPack.Patches;

[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.RepairOneItem))]
[HarmonyWrapSafe]
public static class RepairAllPatch
{
    private static bool _repeating;

    [HarmonyPostfix]
    public static void Postfix(InventoryGui __instance)
    {
        if (_repeating || !Plugin.ModEnabled.Value || !Plugin.RepairAll.Value || Player.m_localPlayer == null) return;
        _repeating = true;
        try
        {
            for (int left = Player.m_localPlayer.GetInventory().NrOfItems(); left > 0 && __instance.HaveRepairableItems(); left--)
                __instance.RepairOneItem();
        }
        finally { _repeating = false; }
    }
}
