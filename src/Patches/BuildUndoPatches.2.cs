/*
 * Keeps the local player's last three build actions, newest first, and reverses the newest one on
 * a key press. A placement is caught in two steps: the PlacePiece prefix marks the player, then
 * the first SetCreator call inside it records that piece. A removal is described in the
 * RemovePiece prefix, while the piece still exists, and recorded only if RemovePiece returns true.
 * Undo deletes a placed piece by its ZDOID, or rebuilds a removed one at the stored position and
 * rotation after paying for it. The _undoing flag keeps that rebuild from being recorded as a new
 * placement.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using ValheimPureQoLModPack.Utils;

namespace ValheimPureQoLModPack.Patches
{
    /// <summary>
    /// Undo of the last few local build actions, bound to a configurable key.
    /// Removes pieces that were placed, puts back pieces that were removed.
    /// </summary>
    public static class BuildUndoPatches
    {
        public enum Kind { Placed, Removed }

        /// <summary>
        /// Snapshot taken when the action is recorded. UndoRemove rebuilds from PrefabName,
        /// Position and Rotation, UndoPlace finds the piece by Id, and PieceName is only localized
        /// for messages.
        /// </summary>
        public class BuildAction
        {
            public Kind Kind;
            /// <summary>
            /// Looked up in ZNetScene by UndoRemove; if no prefab matches, that undo is dropped.
            /// </summary>
            public string PrefabName;
            public string PieceName;
            public Vector3 Position;
            public Quaternion Rotation;

            /// <summary>
            /// The ZDO of the piece. Prefab name and position can repeat, so undoing
            /// a placement by searching for the prefab nearby could remove a
            /// different piece.
            /// </summary>
            public ZDOID Id;
        }

        /// <summary>
        /// Example: with three entries, a fourth AddFirst makes four and RemoveLast drops the
        /// oldest.
        /// </summary>
        private const int MaxActions = 3;

        private static readonly LinkedList<BuildAction> _history = new LinkedList<BuildAction>();
        /// <summary>
        /// The history belongs to one Player object; recording for a different one first clears it,
        /// and undo for a different one reports nothing to undo.
        /// </summary>
        private static Player _historyOwner;

        /// <summary>
        /// Non-null only between the PlacePiece prefix and the first SetCreator or the finalizer,
        /// whichever comes first.
        /// </summary>
        private static Player _placing;
        private static bool _undoing;

        private static bool Active => Plugin.ModEnabled.Value && Plugin.BuildUndo.Value;

        private static void Record(Player player, BuildAction action)
        {
            if (_historyOwner != player)
            {
                _history.Clear();
                _historyOwner = player;
            }

            _history.AddFirst(action);
            while (_history.Count > MaxActions)
            {
                _history.RemoveLast();
            }
        }

        /// <summary>
        /// Reads everything from the live piece, so it has to run before the piece is removed. Id
        /// becomes ZDOID.None without a valid ZDO, and UndoPlace then treats the piece as already
        /// gone.
        /// </summary>
        private static BuildAction Describe(Kind kind, Piece piece)
        {
            return new BuildAction
            {
                Kind = kind,
                PrefabName = global::Utils.GetPrefabName(piece.gameObject.name),
                PieceName = piece.m_name,
                Position = piece.transform.position,
                Rotation = piece.transform.rotation,
                Id = (piece.m_nview != null && piece.m_nview.GetZDO() != null) ? piece.m_nview.GetZDO().m_uid : ZDOID.None
            };
        }

        private static void Undo(Player player)
        {
            if (_historyOwner != player || _history.Count == 0)
            {
                player.Message(MessageHud.MessageType.TopLeft, ModLocalization.Get("qol_undo_nothing"));
                return;
            }

            // Popped first and pushed back to the front on failure, so the order is kept and the
            // next press retries the same action.
            BuildAction action = _history.First.Value;
            _history.RemoveFirst();

            // A failed undo keeps its place in the history, so it can be tried again.
            bool done = action.Kind == Kind.Placed ? UndoPlace(player, action) : UndoRemove(player, action);
            if (!done)
            {
                _history.AddFirst(action);
            }
        }

        /// <summary>
        /// Returns true when the action is finished, either because the piece was removed or
        /// because it no longer exists. Returns false to keep the action for a retry.
        /// </summary>
        private static bool UndoPlace(Player player, BuildAction action)
        {
            string name = Localization.instance.Localize(action.PieceName);
            GameObject obj = action.Id.IsNone() ? null : ZNetScene.instance.FindInstance(action.Id);
            Piece piece = obj != null ? obj.GetComponent<Piece>() : null;

            if (piece == null)
            {
                // Already gone, so there is nothing left to undo.
                player.Message(MessageHud.MessageType.TopLeft, ModLocalization.Get("qol_undo_gone", name));
                return true;
            }

            if (!PrivateArea.CheckAccess(piece.transform.position, 0f, true, false))
            {
                return false;
            }

            if (!HaveStationFor(player, piece))
            {
                player.Message(MessageHud.MessageType.Center, "$msg_missingstation");
                return false;
            }

            // A piece flagged as not removable passes only when it is an allowed vehicle with no
            // blocking message; any other such piece gets "$msg_cantremovenow" and is refused.
            if (!piece.m_canBeRemoved)
            {
                string blocked = DeconstructPatches.IsAllowedVehicle(piece) ? DeconstructPatches.VehicleBlockedMessage(piece) : "$msg_cantremovenow";
                if (blocked != null)
                {
                    player.Message(MessageHud.MessageType.Center, blocked);
                    return false;
                }
            }
            else if (!piece.CanBeRemoved())
            {
                player.Message(MessageHud.MessageType.Center, "$msg_cantremovenow");
                return false;
            }

            // Removal goes through DeconstructPatches, which also handles what a player removal
            // does beyond deleting the piece.
            DeconstructPatches.RemoveAsPlayer(player, piece);

            player.Message(MessageHud.MessageType.TopLeft, ModLocalization.Get("qol_undo_placed", name));
            return true;
        }

        private static bool UndoRemove(Player player, BuildAction action)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(action.PrefabName);
            Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            if (piece == null)
            {
                // The prefab is gone too, so the undo can never work.
                return true;
            }

            string name = Localization.instance.Localize(action.PieceName);
            // Access is checked at the stored position, since the piece no longer exists to ask.
            if (!PrivateArea.CheckAccess(action.Position, 0f, true, false))
            {
                return false;
            }

            if (!HaveStationFor(player, piece))
            {
                player.Message(MessageHud.MessageType.Center, "$msg_missingstation");
                return false;
            }

            // Free building skips both the material check and the payment below.
            bool free = player.m_noPlacementCost
                            || ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey());

            if (!free && !player.HaveRequirements(piece, Player.RequirementMode.CanBuild))
            {
                player.Message(MessageHud.MessageType.Center, ModLocalization.Get("qol_undo_nomaterials", name));
                return false;
            }

            // The same cheat test the game makes before placing a piece.
            bool cheated = (player.GetInventory().ItemCheated(piece.m_resources, -1, true)
                               || player.NoCostCheat())
                            && !PlayerProfile.s_bypassCheatChecks;

            // PlacePiece leaves paying for the piece to its caller.
            if (!free)
            {
                // Resources are taken before placing, because PlacePiece does not charge them.
                player.ConsumeResources(piece.m_resources, 0, -1, 1);
            }

            // Keeps the PlacePiece prefix from marking this placement, so the rebuilt piece does
            // not become a new history entry. The finally block clears the flag even if PlacePiece
            // throws.
            _undoing = true;
            try
            {
                player.PlacePiece(piece, action.Position, action.Rotation, true, cheated);
            }
            finally
            {
                _undoing = false;
            }

            player.Message(MessageHud.MessageType.TopLeft, ModLocalization.Get("qol_undo_removed", name));
            return true;
        }

        /// <summary>
        /// Same station rule as a normal build: no station required, placement free, the
        /// no-workbench key set, or a matching station in range.
        /// </summary>
        private static bool HaveStationFor(Player player, Piece piece)
        {
            return piece.m_craftingStation == null || player.m_noPlacementCost
                       || ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoWorkbench)
                       || CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, player.transform.position) != null;
        }

        /// <summary>
        /// Marks the local player as placing for the length of PlacePiece, so the
        /// piece it creates can be recorded. Placements made by an undo are not marked.
        /// </summary>
        [HarmonyPatch(typeof(Player), "PlacePiece")]
        public static class PlacePiecePatch
        {
            [HarmonyPrefix]
            public static void Prefix(Player __instance)
            {
                if (__instance == Player.m_localPlayer && Active && !_undoing)
                {
                    _placing = __instance;
                }
            }

            /// <summary>
            /// A finalizer runs even when PlacePiece throws, so a stale mark cannot attach a later,
            /// unrelated SetCreator call to the history.
            /// </summary>
            [HarmonyFinalizer]
            public static void Finalizer()
            {
                _placing = null;
            }
        }

        /// <summary>
        /// Records the first piece given a creator during a marked placement, if it
        /// is a building piece with a WearNTear.
        /// </summary>
        [HarmonyPatch(typeof(Piece), nameof(Piece.SetCreator))]
        public static class SetCreatorPatch
        {
            [HarmonyPostfix]
            public static void Postfix(Piece __instance)
            {
                Player player = _placing;
                if (player == null)
                {
                    return;
                }

                // Cleared on the first call, so any further creators set during the same
                // PlacePiece are not recorded. A piece without WearNTear still uses up the mark.
                _placing = null;

                if (__instance.GetComponent<WearNTear>() != null)
                {
                    Record(player, Describe(Kind.Placed, __instance));
                }
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.RemovePiece))]
        public static class RemovePiecePatch
        {
            /// <summary>
            /// Describes the piece FindAimedPiece returns before RemovePiece destroys it; __state
            /// carries that description to the postfix.
            /// </summary>
            [HarmonyPrefix]
            public static void Prefix(Player __instance, out BuildAction __state)
            {
                __state = null;
                if (__instance != Player.m_localPlayer || !Active)
                {
                    return;
                }

                Piece piece = DeconstructPatches.FindAimedPiece(__instance);
                if (piece != null && piece.GetComponent<WearNTear>() != null)
                {
                    __state = Describe(Kind.Removed, piece);
                }
            }

            [HarmonyPostfix]
            public static void Postfix(Player __instance, bool __result, BuildAction __state)
            {
                // Only a removal that RemovePiece reports as successful enters the history.
                if (__result && __state != null)
                {
                    Record(__instance, __state);
                }
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.Update))]
        public static class UndoKeyPatch
        {
            [HarmonyPostfix]
            public static void Postfix(Player __instance)
            {
                // The undo key works only in place mode.
                if (__instance != Player.m_localPlayer || !Active || !__instance.InPlaceMode())
                {
                    return;
                }

                if (StickyCombatPatches.InputBlockedByUi())
                {
                    return;
                }

                KeyCode modifier = Plugin.UndoModifierKey.Value;
                // With no modifier configured, the key alone triggers undo; otherwise the modifier
                // must be held when the key goes down.
                if (!Input.GetKeyDown(Plugin.UndoKey.Value) || (modifier != KeyCode.None && !Input.GetKey(modifier)))
                {
                    return;
                }

                Undo(__instance);
            }
        }
    }
}
