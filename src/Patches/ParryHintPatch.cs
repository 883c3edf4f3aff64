/*
 * Hands the enemy name tags to ParryHint each time the game has updated them, with the local
 * player they are drawn for.
 */
using HarmonyLib;
using ValheimPureQoLModPack.Utils;

namespace ValheimPureQoLModPack.Patches;

[HarmonyPatch(typeof(EnemyHud), nameof(EnemyHud.UpdateHuds))]
[HarmonyWrapSafe]
public static class ParryHintPatch
{
    [HarmonyPostfix]
    public static void Postfix(EnemyHud __instance, Player player) => ParryHint.UpdateAll(__instance, player);
}
