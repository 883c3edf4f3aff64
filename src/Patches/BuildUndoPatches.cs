/*
 * Keeps a short newest-first history of the local player's own build placements and removals, and
 * reverses the newest one on a key press. A PlacePiece prefix marks the placer, and the SetCreator
 * postfix that runs during placement records the new piece. A RemovePiece prefix describes the
 * aimed piece before it goes, and the postfix records it only if removal succeeded. Undo pops the
 * newest entry: a placement is removed through the normal removal checks, and a removal is rebuilt
 * and paid for. The _undoing flag stops that rebuild from being recorded as a new placement, and a
 * failed undo puts the entry back on top.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using ValheimPureQoLModPack.Utils;

namespace ValheimPureQoLModPack.Patches
{
    public static class BuildUndoPatches
    {
        /// How many actions the key can take back. Small on purpose.
        private const int MaxActions = 3;

        /// <summary>
        /// Newest action at the front; Record trims from the back.
        /// </summary>
        private static readonly LinkedList<BuildAction> _history = new LinkedList<BuildAction>();

        /// Whoever the stack belongs to — switching player (character select) drops it.
        private static Player _historyOwner;

        public enum Kind { Placed, Removed }

        public class BuildAction
        {
            public Kind Kind;
            public string PrefabName;
            public string PieceName;
            public Vector3 Position;
            public Quaternion Rotation;
            /// <summary>
            /// Used to find the exact placed instance again; ZDOID.None when the piece had no
            /// network view or ZDO.
            /// </summary>
            public ZDOID Id;
        }

        /// <summary>
        /// Both the mod switch and the undo option must be on for recording and for the key.
        /// </summary>
        private static bool Active => Plugin.ModEnabled.Value && Plugin.BuildUndo.Value;

        /// The placer is on the stack between PlacePiece and SetCreator, which is the only
        /// point the created object is reachable from the player side.
        private static Player _placing;

        /// Our own reversing traffic — recording it would let undo undo its own undo.
        private static bool _undoing;

        /// <summary>
        /// When a different player records, the old history is cleared first, so each entry belongs
        /// to _historyOwner. With the cap of 3, a fourth action drops the oldest.
        /// </summary>
        private static void Record(Player player, BuildAction action)
        {
            if (_historyOwner != player)
            {
                _history.Clear();
                _historyOwner = player;
            }
            _history.AddFirst(action);
            while (_history.Count > MaxActions) _history.RemoveLast();
        }

        [HarmonyPatch(typeof(Player), nameof(Player.PlacePiece))]
        [HarmonyWrapSafe]
        public static class PlacePiecePatch
        {
            [HarmonyPrefix]
            public static void Prefix(Player __instance)
            {
                // No placer is set while _undoing, so a rebuild done by UndoRemove is never
                // recorded.
                if (__instance == Player.m_localPlayer && Active && !_undoing) _placing = __instance;
            }

            // Finalizer so an exception mid-placement can't leave the placer set.
            [HarmonyFinalizer]
            public static void Finalizer() { _placing = null; }
        }

        /// Records the piece the local player just placed.
        [HarmonyPatch(typeof(Piece), nameof(Piece.SetCreator))]
        [HarmonyWrapSafe]
        public static class SetCreatorPatch
        {
            [HarmonyPostfix]
            public static void Postfix(Piece __instance)
            {
                Player placer = _placing;
                if (placer == null) return;
                // Clearing the placer at once means only the first SetCreator during one
                // PlacePiece is recorded.
                _placing = null;
                // Pieces without WearNTear are not recorded, and neither are removals of such
                // pieces.
                if (__instance.GetComponent<WearNTear>() == null) return;
                Record(placer, Describe(Kind.Placed, __instance));
            }
        }

        /// The piece is described before removal and recorded only when RemovePiece
        /// reports success.
        [HarmonyPatch(typeof(Player), nameof(Player.RemovePiece))]
        [HarmonyWrapSafe]
        public static class RemovePiecePatch
        {
            [HarmonyPrefix]
            public static void Prefix(Player __instance, out BuildAction __state)
            {
                __state = null;
                if (__instance != Player.m_localPlayer || !Active) return;
                Piece piece = DeconstructPatches.FindAimedPiece(__instance);
                if (piece == null || piece.GetComponent<WearNTear>() == null) return;
                __state = Describe(Kind.Removed, piece);
            }

            [HarmonyPostfix]
            public static void Postfix(Player __instance, bool __result, BuildAction __state)
            {
                // A failed or refused removal leaves the history untouched.
                if (__result && __state != null) Record(__instance, __state);
            }
        }

        /// <summary>
        /// Stores the prefab name without the instance suffix, so the piece can be rebuilt from
        /// ZNetScene later.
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
                Id = piece.m_nview != null && piece.m_nview.GetZDO() != null
                    ? piece.m_nview.GetZDO().m_uid : ZDOID.None,
            };
        }

        /// Undoing a placement is a removal (with the same checks a normal delete has);
        /// undoing a removal places a fresh piece of that prefab where the old one stood,
        /// paying for it the same way placing by hand does.
        private static void Undo(Player player)
        {
            // Undo does nothing when the history belongs to another player, which can happen right
            // after a character switch.
            if (_historyOwner != player || _history.Count == 0)
            {
                player.Message(MessageHud.MessageType.TopLeft, ModLocalization.Get("qol_undo_nothing"));
                return;
            }
            BuildAction action = _history.First.Value;
            _history.RemoveFirst();
            // The entry is popped before the attempt and is gone for good on success; a false
            // return means it is worth retrying.
            if (action.Kind == Kind.Placed ? UndoPlace(player, action) : UndoRemove(player, action)) return;
            // Keep it for another try — the obstruction might clear, or they might have the wood.
            _history.AddFirst(action);
        }

        private static bool UndoPlace(Player player, BuildAction action)
        {
            string name = Localization.instance.Localize(action.PieceName);
            GameObject go = action.Id.IsNone() ? null : ZNetScene.instance.FindInstance(action.Id);
            Piece piece = go != null ? go.GetComponent<Piece>() : null;
            // A piece already gone, by any route, counts as done, so its entry is dropped with a
            // message instead of blocking the history.
            if (piece == null)
            {
                player.Message(MessageHud.MessageType.TopLeft, ModLocalization.Get("qol_undo_gone", name));
                return true;
            }
            // Ward access failure returns false without a message, so the entry stays.
            if (!PrivateArea.CheckAccess(piece.transform.position)) return false;
            if (!HaveStationFor(player, piece))
            {
                player.Message(MessageHud.MessageType.Center, "$msg_missingstation");
                return false;
            }
            if (!piece.m_canBeRemoved)
            {
                // For a piece marked not removable, a vehicle that DeconstructPatches allows can
                // still be removed when VehicleBlockedMessage returns null; anything else is
                // refused with the vanilla message.
                string refusal = DeconstructPatches.IsAllowedVehicle(piece)
                    ? DeconstructPatches.VehicleBlockedMessage(piece)
                    : "$msg_cantremovenow";
                if (refusal != null) { player.Message(MessageHud.MessageType.Center, refusal); return false; }
            }
            else if (!piece.CanBeRemoved())
            {
                player.Message(MessageHud.MessageType.Center, "$msg_cantremovenow");
                return false;
            }
            DeconstructPatches.RemoveAsPlayer(player, piece);
            player.Message(MessageHud.MessageType.TopLeft, ModLocalization.Get("qol_undo_placed", name));
            return true;
        }

        private static bool UndoRemove(Player player, BuildAction action)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(action.PrefabName);
            Piece template = prefab != null ? prefab.GetComponent<Piece>() : null;
            // Returning true drops an entry whose prefab no longer resolves to a Piece.
            if (template == null) return true; // not something we can rebuild; drop it
            string name = Localization.instance.Localize(action.PieceName);
            if (!PrivateArea.CheckAccess(action.Position)) return false;
            // Same message a plain vanilla place gives when the forge/workbench is out of range
            if (!HaveStationFor(player, template))
            {
                player.Message(MessageHud.MessageType.Center, "$msg_missingstation");
                return false;
            }
            // Building is free with no-placement-cost mode or the piece's free-build global key;
            // only then are materials neither checked nor consumed.
            bool free = player.m_noPlacementCost ||
                        ZoneSystem.instance.GetGlobalKey(template.FreeBuildKey());
            if (!free && !player.HaveRequirements(template, Player.RequirementMode.CanBuild))
            {
                player.Message(MessageHud.MessageType.Center,
                    ModLocalization.Get("qol_undo_nomaterials", name));
                return false;
            }
            // Computed the same way for the keepItem argument of PlacePiece; cheated items or the
            // no-cost cheat apply unless cheat checks are bypassed.
            bool keepItem = (player.GetInventory().ItemCheated(template.m_resources) ||
                             player.NoCostCheat()) && !PlayerProfile.s_bypassCheatChecks;
            // The finally clears the flag even if PlacePiece throws, so later real placements are
            // still recorded.
            _undoing = true;
            try { player.PlacePiece(template, action.Position, action.Rotation, true, keepItem); }
            finally { _undoing = false; }
            // Resources are taken after placing, using the template's requirement list.
            if (!free) player.ConsumeResources(template.m_resources);
            player.Message(MessageHud.MessageType.TopLeft, ModLocalization.Get("qol_undo_removed", name));
            return true;
        }

        private static bool HaveStationFor(Player player, Piece piece)
        {
            // Passes when the piece needs no station, placement is free, the world has the
            // no-workbench key, or a station of that name is in range of the player.
            return piece.m_craftingStation == null || player.m_noPlacementCost ||
                   ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoWorkbench) ||
                   CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name,
                       player.transform.position) != null;
        }

        /// Only in place mode, and not while a UI element takes the keyboard.
        [HarmonyPatch(typeof(Player), nameof(Player.Update))]
        [HarmonyWrapSafe]
        public static class UndoKeyPatch
        {
            [HarmonyPostfix]
            public static void Postfix(Player __instance)
            {
                if (__instance != Player.m_localPlayer || !Active || !__instance.InPlaceMode()) return;
                // A UI element that takes input blocks the key.
                if (StickyCombatPatches.InputBlockedByUi()) return;
                KeyCode modifier = Plugin.UndoModifierKey.Value;
                // With no modifier bound, the undo key alone triggers; otherwise the modifier must
                // be held as the undo key goes down.
                if (!Input.GetKeyDown(Plugin.UndoKey.Value) ||
                    (modifier != KeyCode.None && !Input.GetKey(modifier))) return;
                Undo(__instance);
            }
        }
    }
}
