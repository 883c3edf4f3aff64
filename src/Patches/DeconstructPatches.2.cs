/*
 * Routes the resources of deconstructed pieces into the remover's inventory. Harmony patches on
 * Player.RemovePiece, WearNTear.Remove and Piece.DropResources coordinate through the static
 * _remover field. Either the RemovePiece prefix or RemoveAsPlayer sets that field, and a finalizer
 * or finally block clears it. While it is set, DropResources is replaced by an inventory-first
 * version. A second RemovePiece prefix briefly marks an aimed ship or cart as removable, refusing
 * with a message when it is busy or loaded.
 */
using System;
using HarmonyLib;
using UnityEngine;
using ValheimPureQoLModPack.Utils;

namespace ValheimPureQoLModPack.Patches
{
    // Deconstructed pieces return their resources to the remover's
    // inventory; whatever does not fit is dropped at the piece. Ships and
    // carts can optionally be removed with the hammer.
    public static class DeconstructPatches
    {
        /// <summary>
        /// Player who receives resources for the removal in progress; null means the vanilla drop
        /// path runs. It is set only for the span of one removal call.
        /// </summary>
        private static Player _remover;

        /// <summary>
        /// Inventory routing needs both the mod switch and the deconstruct-to-inventory option.
        /// </summary>
        private static bool Active
        {
            get
            {
                return
                    Plugin.ModEnabled.Value &&
                    Plugin.DeconstructToInventory.Value;
            }
        }

        /// <summary>
        /// The ray reaches at most 50 units along the remove mask, but hits at or beyond
        /// m_maxPlaceDistance from the eye are rejected, so reach is the smaller limit. The Piece
        /// is looked up on the hit collider or its parents.
        /// </summary>
        internal static Piece FindAimedPiece(Player player)
        {
            Transform camera = GameCamera.instance.transform;
            RaycastHit hit;
            if (!Physics.Raycast(camera.position, camera.forward, out hit, 50f, player.m_removeRayMask) ||
                Vector3.Distance(hit.point, player.m_eye.position) >= player.m_maxPlaceDistance)
            {
                return null;
            }
            return hit.collider.GetComponentInParent<Piece>();
        }

        /// <summary>
        /// A vehicle qualifies only when it has the component and its matching toggle is on.
        /// </summary>
        internal static bool IsAllowedVehicle(Piece piece)
        {
            return (piece.GetComponent<Ship>() != null && Plugin.RemovableShips.Value) ||
                   (piece.GetComponent<Vagon>() != null && Plugin.RemovableCarts.Value);
        }

        /// <summary>
        /// Returns null when removal may go ahead. Otherwise it returns a localization token for a
        /// ship that cannot be removed or an attached cart, or localized text when a child
        /// container is open or holds items.
        /// </summary>
        internal static string VehicleBlockedMessage(Piece piece)
        {
            Ship ship = piece.GetComponent<Ship>();
            Vagon cart = piece.GetComponent<Vagon>();
            if ((ship != null && !ship.CanBeRemoved()) || (cart != null && cart.IsAttached()))
            {
                return "$msg_cantremovenow";
            }
            Container container = piece.GetComponentInChildren<Container>();
            if (container != null)
            {
                if (container.IsInUse() || container.GetInventory().NrOfItems() > 0)
                {
                    return ModLocalization.Get("qol_remove_emptycargo");
                }
            }
            return null;
        }

        /// <summary>
        /// Removes the piece as if this player did it, routing drops to their inventory when
        /// Active. The finally block clears _remover even if OnRemoved or Remove throws. A piece
        /// without WearNTear is only notified, not removed.
        /// </summary>
        internal static void RemoveAsPlayer(Player player, Piece piece)
        {
            _remover = Active ? player : null;
            try
            {
                piece.GetComponent<IRemoved>()?.OnRemoved();
                WearNTear wearNTear = piece.GetComponent<WearNTear>();
                if (wearNTear == null)
                {
                    return;
                }
                wearNTear.Remove(false);
            }
            finally
            {
                _remover = null;
            }
        }

        /// <summary>
        /// Adds stacks until count is reached or nothing more fits, and returns how many went in.
        /// Each pass clones a fresh ItemData because AddItem takes the instance. Example: max stack
        /// 50, 120 to add, room for 70. The first pass adds 50, the second shrinks to 20, and the
        /// third shrinks to 0 and stops with 70 added.
        /// </summary>
        private static int AddToInventory(Inventory inventory, GameObject prefab, int count, bool cheated)
        {
            int added = 0;
            while (added < count)
            {
                ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
                item.m_dropPrefab = prefab;
                item.m_worldLevel = (byte)Game.m_worldLevel;
                item.m_cheated = cheated;
                int stack = Mathf.Min(count - added, item.m_shared.m_maxStackSize);
                // Stepping down by one finds the largest partial stack that still fits.
                while (stack > 0 && !inventory.CanAddItem(item, stack))
                {
                    stack--;
                }
                if (stack <= 0)
                {
                    break;
                }
                item.m_stack = stack;
                if (!inventory.AddItem(item))
                {
                    break;
                }
                added += stack;
            }
            return added;
        }

        /// <summary>
        /// Spawns capped stacks at the position until count is used up; a count of zero or less
        /// spawns nothing.
        /// </summary>
        private static void DropOnGround(GameObject prefab, int count, Vector3 position, bool cheated)
        {
            while (count > 0)
            {
                ItemDrop drop = UnityEngine.Object.Instantiate(prefab, position, Quaternion.identity).GetComponent<ItemDrop>();
                drop.SetStack(Mathf.Min(count, drop.m_itemData.m_shared.m_maxStackSize));
                ItemDrop.OnCreateNew(drop, false);
                if (cheated)
                {
                    drop.m_itemData.m_cheated = true;
                }
                count -= drop.m_itemData.m_stack;
            }
        }

        /// <summary>
        /// The finalizer runs even when RemovePiece throws, so a stale _remover cannot redirect
        /// some later, unrelated drop.
        /// </summary>
        [HarmonyPatch(typeof(Player), "RemovePiece")]
        public static class RemovePiecePatch
        {
            [HarmonyPrefix]
            public static void Prefix(Player __instance)
            {
                if (__instance == Player.m_localPlayer && Active)
                {
                    _remover = __instance;
                }
            }

            [HarmonyFinalizer]
            public static void Finalizer()
            {
                _remover = null;
            }
        }

        [HarmonyPatch(typeof(Player), "RemovePiece")]
        public static class VehicleRemovalPatch
        {
            [HarmonyPrefix]
            public static bool Prefix(Player __instance, ref bool __result, out Piece __state)
            {
                __state = null;
                if (__instance != Player.m_localPlayer || !Plugin.ModEnabled.Value)
                {
                    return true;
                }
                if (!Plugin.RemovableCarts.Value && !Plugin.RemovableShips.Value)
                {
                    return true;
                }
                Piece piece = FindAimedPiece(__instance);
                // Pieces that are already removable take the vanilla path; only vehicles normally
                // barred from removal are handled here.
                if (piece == null || piece.m_canBeRemoved || !IsAllowedVehicle(piece))
                {
                    return true;
                }
                string message = VehicleBlockedMessage(piece);
                if (message != null)
                {
                    __instance.Message(MessageHud.MessageType.Center, message, 0, null, false);
                    // Skips the original and reports that no piece was removed.
                    __result = false;
                    return false;
                }
                // The flag is set before the original runs so its removability check passes.
                // __state hands the piece to the finalizer, which resets the flag.
                piece.m_canBeRemoved = true;
                __state = piece;
                return true;
            }

            [HarmonyFinalizer]
            public static void Finalizer(Piece __state)
            {
                if (__state != null)
                {
                    __state.m_canBeRemoved = false;
                }
            }
        }

        [HarmonyPatch(typeof(WearNTear), "Remove")]
        public static class WearNTearRemovePatch
        {
            [HarmonyPrefix]
            public static void Prefix(WearNTear __instance)
            {
                // Ownership is claimed only during a tracked removal, and only when the network
                // view is valid and owned by another peer.
                if (_remover != null && __instance.m_nview != null && __instance.m_nview.IsValid() && !__instance.m_nview.IsOwner())
                {
                    __instance.m_nview.ClaimOwnership();
                }
            }
        }

        [HarmonyPatch(typeof(Piece), "DropResources")]
        public static class DropResourcesPatch
        {
            [HarmonyPrefix]
            public static bool Prefix(Piece __instance, HitData hitData)
            {
                if (_remover == null)
                {
                    return true;
                }
                // In free-build worlds nothing is returned, and the vanilla drop is skipped too.
                if (ZoneSystem.instance.GetGlobalKey(__instance.FreeBuildKey()))
                {
                    return false;
                }
                Inventory inventory = _remover.GetInventory();
                Feast feast = __instance.GetComponent<Feast>();
                bool cheated = __instance.m_nview.GetZDO().GetBool(ZDOVars.s_cheated, false) && !PlayerProfile.s_bypassCheatChecks;
                Vector3 dropPosition = __instance.transform.position + Vector3.up * __instance.m_returnResourceHeightOffset;
                foreach (Piece.Requirement requirement in __instance.m_resources)
                {
                    if (requirement.m_resItem == null || !requirement.m_recover)
                    {
                        continue;
                    }
                    GameObject prefab = ObjectDB.instance.GetItemPrefab(global::Utils.GetPrefabName(requirement.m_resItem.name));
                    int amount = requirement.m_amount;
                    if (feast != null)
                    {
                        // Scales by the feast's remaining portion and rounds down, e.g. 10 × 0.45
                        // = 4.5 gives 4.
                        amount = (int)Math.Floor((double)(amount * feast.GetStackPercentige()));
                    }
                    if (amount <= 0)
                    {
                        continue;
                    }
                    prefab = Game.instance.CheckDropConversion(hitData, requirement.m_resItem, prefab, ref amount);
                    if (!__instance.IsPlacedByPlayer())
                    {
                        // Pieces not placed by a player return a third, but at least one: 10 gives
                        // 3, and 2 gives 1.
                        amount = Mathf.Max(1, amount / 3);
                    }
                    int added = AddToInventory(inventory, prefab, amount, cheated);
                    if (added > 0)
                    {
                        _remover.ShowPickupMessage(prefab.GetComponent<ItemDrop>().m_itemData, added);
                    }
                    // Leftovers are dropped at the piece; when everything fit, the count is zero
                    // and nothing spawns.
                    DropOnGround(prefab, amount - added, dropPosition, cheated);
                }
                // Skipping the original prevents resources from also being dropped by the vanilla
                // code.
                return false;
            }
        }
    }
}
