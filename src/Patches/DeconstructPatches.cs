/*
 * Sends a removed building's recovered materials to the removing player's inventory and lets empty
 * ships and carts be removed. _remover names the player whose removal is under way: a prefix and
 * finalizer on RemovePiece set and clear it around the local player's call, and RemoveAsPlayer
 * does the same around its own calls. While it is set, WearNTear.Remove first claims network
 * ownership, and Piece.DropResources is replaced by a version that fills the inventory and drops
 * only what doesn't fit. Another RemovePiece prefix temporarily sets m_canBeRemoved on an allowed
 * vehicle, and its finalizer resets it.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using ValheimPureQoLModPack.Utils;

namespace ValheimPureQoLModPack.Patches;

public static class DeconstructPatches
{
    /// <summary>
    /// Set only while a removal is in progress and cleared in finally blocks or finalizers
    /// afterwards.
    /// </summary>
    private static Player? _remover;

    private static bool Active => Plugin.ModEnabled.Value && Plugin.DeconstructToInventory.Value;

    // The piece the player aims at for removal.
    internal static Piece? FindAimedPiece(Player player)
    {
        var eye = GameCamera.instance.transform;
        // Casts up to 50 units from the camera, then rejects a hit that is m_maxPlaceDistance or
        // more from the player's eye; a miss or a far hit gives null.
        if (!Physics.Raycast(eye.position, eye.forward, out var hit, 50f, player.m_removeRayMask) ||
            Vector3.Distance(hit.point, player.m_eye.position) >= player.m_maxPlaceDistance)
            return null;
        // The Piece on the hit collider or its parents, which may be null.
        return hit.collider.GetComponentInParent<Piece>();
    }

    // Ships and carts, each when its option is on.
    internal static bool IsAllowedVehicle(Piece piece) =>
        piece.GetComponent<Ship>() != null && Plugin.RemovableShips.Value ||
        piece.GetComponent<Vagon>() != null && Plugin.RemovableCarts.Value;

    internal static string? VehicleBlockedMessage(Piece piece)
    {
        var ship = piece.GetComponent<Ship>();
        var vagon = piece.GetComponent<Vagon>();
        if ((ship != null && !ship.CanBeRemoved()) || (vagon != null && vagon.IsAttached()))
            return "$msg_cantremovenow";
        var container = piece.GetComponentInChildren<Container>();
        // A container that is in use or holds any item blocks removal of the vehicle.
        if (container != null && (container.IsInUse() || container.GetInventory().NrOfItems() > 0))
            return ModLocalization.Get("qol_remove_emptycargo");
        return null;
    }

    // Removes it like the owner would, while the inventory redirect is on.
    internal static void RemoveAsPlayer(Player player, Piece piece)
    {
        // Set only when the option is on; otherwise the removal uses the normal drop path.
        // OnRemoved runs before Remove.
        _remover = Active ? player : null;
        try
        {
            piece.GetComponent<IRemoved>()?.OnRemoved();
            piece.GetComponent<WearNTear>()?.Remove();
        }
        finally
        {
            // Cleared even if either call throws.
            _remover = null;
        }
    }

    // Adds up to count items in stacks that fit; returns how many were added.
    private static int AddToInventory(Inventory inventory, GameObject prefab, int count, bool cheated)
    {
        var added = 0;
        while (added < count)
        {
            // A new copy each pass, so each added stack is its own item object.
            var one = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            one.m_dropPrefab = prefab;
            one.m_worldLevel = (byte)Game.m_worldLevel;
            one.m_cheated = cheated;
            var stack = Mathf.Min(count - added, one.m_shared.m_maxStackSize);
            // Counts down from the largest candidate until CanAddItem accepts: 70 items with a max
            // stack of 50 and room for 30 tries 50, 49 … 30 and adds 30.
            for (; stack > 0 && !inventory.CanAddItem(one, stack); stack--) { }
            // No room at all: stops and returns the amount added, leaving the rest to the caller.
            if (stack <= 0) break;
            one.m_stack = stack;
            if (!inventory.AddItem(one)) break;
            added += stack;
        }
        return added;
    }

    private static void DropOnGround(GameObject prefab, int count, Vector3 position, bool cheated)
    {
        while (count > 0)
        {
            var drop = UnityEngine.Object.Instantiate(prefab, position, Quaternion.identity).GetComponent<ItemDrop>();
            // Drops in full stacks and then the remainder: 120 with a max stack of 50 gives 50, 50
            // and 20; a count of 0 drops nothing.
            drop.SetStack(Mathf.Min(count, drop.m_itemData.m_shared.m_maxStackSize));
            ItemDrop.OnCreateNew(drop);
            if (cheated) drop.m_itemData.m_cheated = true;
            count -= drop.m_itemData.m_stack;
        }
    }

    // Brackets the local player's own RemovePiece call, not anything it might call.
    [HarmonyPatch(typeof(Player), nameof(Player.RemovePiece))]
    [HarmonyWrapSafe]
    public static class RemovePiecePatch
    {
        [HarmonyPrefix]
        public static void Prefix(Player __instance)
        {
            // Only the local player's own removals are redirected.
            if (__instance == Player.m_localPlayer && Active) _remover = __instance;
        }

        [HarmonyFinalizer]
        public static void Finalizer() => _remover = null;
    }

    // An allowed, empty ship or cart is made removable for the duration of the call; a blocked one
    // shows why it can't be removed.
    [HarmonyPatch(typeof(Player), nameof(Player.RemovePiece))]
    [HarmonyWrapSafe]
    public static class VehicleRemovalPatch
    {
        [HarmonyPrefix]
        public static bool Prefix(Player __instance, ref bool __result, out Piece? __state)
        {
            __state = null;
            if (__instance != Player.m_localPlayer || !Plugin.ModEnabled.Value) return true;
            if (!Plugin.RemovableCarts.Value && !Plugin.RemovableShips.Value) return true;

            var piece = FindAimedPiece(__instance);
            // Pieces that are already removable, or aren't allowed vehicles, go through the normal
            // path untouched.
            if (piece == null || piece.m_canBeRemoved || !IsAllowedVehicle(piece)) return true;

            var message = VehicleBlockedMessage(piece);
            if (message != null)
            {
                __instance.Message(MessageHud.MessageType.Center, message, 0, null, false);
                // Skips the original and reports that nothing was removed.
                __result = false;
                return false;
            }

            // The piece is kept in __state so the finalizer can reset the flag.
            piece.m_canBeRemoved = true;
            __state = piece;
            return true;
        }

        [HarmonyFinalizer]
        public static void Finalizer(Piece? __state)
        {
            if (__state != null) __state.m_canBeRemoved = false;
        }
    }

    // A non-owner's Remove() is a ZDO invoke that the owner's side applies and destroys; claim the
    // ZDO first so the removal stays local and the return item reaches the inventory.
    [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.Remove))]
    [HarmonyWrapSafe]
    public static class WearNTearRemovePatch
    {
        [HarmonyPrefix]
        public static void Prefix(WearNTear __instance)
        {
            // Claims only during a redirected removal, and only for a valid object that another
            // peer owns.
            if (_remover != null && __instance.m_nview != null && __instance.m_nview.IsValid() && !__instance.m_nview.IsOwner())
                __instance.m_nview.ClaimOwnership();
        }
    }

    // The game's drop logic, except that the drops go to the remover's inventory (whatever doesn't fit, to the ground).
    [HarmonyPatch(typeof(Piece), nameof(Piece.DropResources))]
    [HarmonyWrapSafe]
    public static class DropResourcesPatch
    {
        [HarmonyPrefix]
        public static bool Prefix(Piece __instance, HitData hitData)
        {
            if (_remover == null) return true;
            // With the piece's free-build key set, nothing is returned at all; false skips the
            // original drop too.
            if (ZoneSystem.instance.GetGlobalKey(__instance.FreeBuildKey())) return false;
            var inventory = _remover.GetInventory();
            var feast = __instance.GetComponent<Feast>();
            var cheated = __instance.m_nview.GetZDO().GetBool(ZDOVars.s_cheated) && !PlayerProfile.s_bypassCheatChecks;
            var position = __instance.transform.position + Vector3.up * __instance.m_returnResourceHeightOffset;

            // The drops are collected first, then handed out.
            var drops = new List<KeyValuePair<GameObject, int>>();
            foreach (var requirement in __instance.m_resources)
            {
                if (requirement.m_resItem == null || !requirement.m_recover) continue;
                var prefab = ObjectDB.instance.GetItemPrefab(global::Utils.GetPrefabName(requirement.m_resItem.name));
                var amount = requirement.m_amount;
                // A feast returns only its remaining share, rounded down: 10 at 0.45 gives 4, and
                // 0 skips the item.
                if (feast != null) amount = (int)Math.Floor(amount * feast.GetStackPercentige());
                if (amount <= 0) continue;
                prefab = Game.instance.CheckDropConversion(hitData, requirement.m_resItem, prefab, ref amount);
                // Pieces not placed by a player return a third, but at least 1: 10 gives 3, and 2
                // gives 1.
                if (!__instance.IsPlacedByPlayer()) amount = Mathf.Max(1, amount / 3);
                drops.Add(new KeyValuePair<GameObject, int>(prefab, amount));
            }

            try
            {
                foreach (var stack in drops)
                {
                    var added = AddToInventory(inventory, stack.Key, stack.Value, cheated);
                    // Whatever didn't fit is dropped at the piece's position raised by its return
                    // height offset.
                    DropOnGround(stack.Key, stack.Value - added, position, cheated);
                    if (added > 0)
                        _remover.ShowPickupMessage(stack.Key.GetComponent<ItemDrop>().m_itemData, added);
                }
            }
            catch (Exception e)
            {
                // The error is logged and the original still doesn't run; stacks already handed
                // out stay where they are.
                Safely.Log("Deconstruct to inventory", e);
            }

            return false;
        }
    }
}
