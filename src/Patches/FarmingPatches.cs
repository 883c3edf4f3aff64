/*
 * Hooks the farming helpers into the game: the planting pieces are set up once the player spawns,
 * planted pickables and trees get their behaviour back when they wake, their hover texts, a planted
 * crop is picked only when ripe and then goes, a young tree falls to one hit, the planting ghost,
 * batch planting around the game's placement, and the scythe's wider harvest after a melee swing.
 */
using HarmonyLib;
using ValheimPureQoLModPack.Utils;

namespace ValheimPureQoLModPack.Patches;

/// <summary>
/// Groups the farming Harmony patches; each nested class patches one game method and forwards to
/// ExpandedFarming, BatchPlanting or ScytheHarvest, and HarmonyWrapSafe makes Harmony catch and log
/// a patch's exception instead of letting it reach the game.
/// </summary>
public static class FarmingPatches
{
    [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
    [HarmonyWrapSafe]
    public static class SetupPatch
    {
        [HarmonyPostfix]
        public static void Postfix() => ExpandedFarming.Setup();
    }

    [HarmonyPatch(typeof(Pickable), "Awake")]
    [HarmonyWrapSafe]
    public static class PickableAwakePatch
    {
        [HarmonyPostfix]
        public static void Postfix(Pickable __instance) => ExpandedFarming.OnAwake(__instance);
    }

    [HarmonyPatch(typeof(TreeBase), "Awake")]
    [HarmonyWrapSafe]
    public static class TreeAwakePatch
    {
        [HarmonyPostfix]
        public static void Postfix(TreeBase __instance) => ExpandedFarming.OnTreeAwake(__instance);
    }

    [HarmonyPatch(typeof(Pickable), nameof(Pickable.GetHoverText))]
    [HarmonyWrapSafe]
    public static class PickableHoverPatch
    {
        /// <summary>
        /// A null from HoverText keeps the game's own text, so only pickables the helper knows get
        /// a new line.
        /// </summary>
        [HarmonyPostfix]
        public static void Postfix(Pickable __instance, ref string __result) =>
            __result = ExpandedFarming.HoverText(__instance) ?? __result;
    }

    /// A planted crop can't be picked before it is ripe.
    [HarmonyPatch(typeof(Pickable), nameof(Pickable.CanBePicked))]
    [HarmonyWrapSafe]
    public static class UnripePatch
    {
        /// <summary>
        /// The result is only ever narrowed: a pick the game already refuses stays refused, and a
        /// crop still growing is refused even when the game would allow it.
        /// </summary>
        [HarmonyPostfix]
        public static void Postfix(Pickable __instance, ref bool __result) =>
            __result = __result && !ExpandedFarming.Growing(__instance, out _);
    }

    [HarmonyPatch(typeof(Pickable), nameof(Pickable.RPC_Pick))]
    [HarmonyWrapSafe]
    public static class PickPatch
    {
        [HarmonyPostfix]
        public static void Postfix(Pickable __instance) => ExpandedFarming.AfterPick(__instance);
    }

    [HarmonyPatch(typeof(TreeBase), nameof(TreeBase.Damage))]
    [HarmonyWrapSafe]
    public static class YoungTreeHitPatch
    {
        [HarmonyPrefix]
        public static bool Prefix(TreeBase __instance, HitData hit)
        {
            // Returning false skips the game's Damage completely, so a young tree takes no normal
            // damage and Break handles the hit alone; every other tree returns true and is damaged
            // as usual.
            if (!ExpandedFarming.Young(__instance)) return true;
            ExpandedFarming.Break(__instance, hit);
            return false;
        }
    }

    [HarmonyPatch(typeof(HoverText), nameof(HoverText.GetHoverText))]
    [HarmonyWrapSafe]
    public static class TreeHoverPatch
    {
        [HarmonyPostfix]
        public static void Postfix(HoverText __instance, ref string __result) =>
            __result = ExpandedFarming.TreeHoverText(__instance) ?? __result;
    }

    [HarmonyPatch(typeof(Player), nameof(Player.SetupPlacementGhost))]
    [HarmonyWrapSafe]
    public static class GhostPatch
    {
        /// <summary>
        /// Runs after the game has built the ghost, so m_placementGhost already holds the new
        /// preview object.
        /// </summary>
        [HarmonyPostfix]
        public static void Postfix(Player __instance) => ExpandedFarming.FixPreview(__instance.m_placementGhost);
    }

    [HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacementGhost))]
    [HarmonyWrapSafe]
    public static class PreviewPatch
    {
        /// <summary>
        /// Previews follow the ghost each frame, after the game has moved and validated it.
        /// </summary>
        [HarmonyPostfix]
        public static void Postfix(Player __instance) => BatchPlanting.UpdatePreviews(__instance);
    }

    [HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacement))]
    [HarmonyWrapSafe]
    public static class BatchPlacementPatch
    {
        /// <summary>
        /// The prefix opens the placement step; PlacePiece, reached inside UpdatePlacement, then
        /// flags the anchor through the patch below.
        /// </summary>
        [HarmonyPrefix]
        public static void Prefix(Player __instance, bool takeInput) => BatchPlanting.BeforePlacement(__instance, takeInput);

        /// <summary>
        /// A finalizer runs even when UpdatePlacement throws, so the placement flag is always
        /// cleared and the batch is planted only after the game has placed the anchor.
        /// </summary>
        [HarmonyFinalizer]
        public static void Finalizer(Player __instance) => BatchPlanting.AfterPlacement(__instance);
    }

    [HarmonyPatch(typeof(Player), nameof(Player.PlacePiece))]
    [HarmonyWrapSafe]
    public static class PlacedPatch
    {
        /// <summary>
        /// BatchPlanting ignores pieces it places itself, so this postfix firing for them doesn't
        /// trigger another batch.
        /// </summary>
        [HarmonyPostfix]
        public static void Postfix(Player __instance, Piece piece) => BatchPlanting.Placed(__instance, piece);
    }

    [HarmonyPatch(typeof(Attack), nameof(Attack.DoMeleeAttack))]
    [HarmonyWrapSafe]
    public static class ScythePatch
    {
        /// <summary>
        /// Runs after the game's melee swing.
        /// </summary>
        [HarmonyPostfix]
        public static void Postfix(Attack __instance) => ScytheHarvest.AfterSwing(__instance);
    }
}
