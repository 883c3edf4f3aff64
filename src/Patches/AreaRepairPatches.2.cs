/*
 * Repairs every damaged piece around the local player once the repair tool's attack or place
 * button has been held for half a second. Postfix times each press and fires once per press.
 * RepairAround walks the pieces in the configured radius and filters each one through CanRepair.
 * It stops early on an empty tool or low stamina, and charges stamina, eitr and durability for
 * each piece actually mended. One animation and one summary message cover the whole batch.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using ValheimPureQoLModPack.Utils;

namespace ValheimPureQoLModPack.Patches
{
    /// <summary>
    /// Hold-to-repair of every damaged piece within the configured radius
    /// of the player, not just the piece being aimed at. Hooked on Player.Update
    /// to track how long the attack button is held with the repair tool.
    ///
    /// Each piece in range goes through the same ward check, station check,
    /// stamina, eitr and durability costs a single repair would.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.Update))]
    public static class AreaRepairPatches
    {
        // How long the hold must last before the area repair fires.
        private const float HoldSeconds = 0.5f;

        /// <summary>
        /// A value of -1 means no press is being timed; the first frame of a valid hold replaces it
        /// with Time.time.
        /// </summary>
        private static float _pressStart = -1f;
        /// <summary>
        /// Latches after firing, so a held button gives one area repair per press instead of one
        /// every frame past the threshold.
        /// </summary>
        private static bool _doneThisPress;

        /// <summary>
        /// Reused result buffer for GetAllPiecesInRadius, cleared before each fill so pieces from
        /// an earlier scan are not repaired again.
        /// </summary>
        private static readonly List<Piece> _pieces = new List<Piece>();

        [HarmonyPostfix]
        public static void Postfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer || !Plugin.AreaRepair.Value)
            {
                return;
            }

            // Outside place mode selected stays null, so the check below resets the timer.
            Piece selected = __instance.InPlaceMode() ? __instance.GetSelectedPiece() : null;
            bool holding = (ZInput.GetButton("Attack") || ZInput.GetButton("JoyPlace"))
                               && !StickyCombatPatches.InputBlockedByUi()
                               && !Hud.InRadial();

            if (selected == null || !selected.m_repairPiece || !holding)
            {
                // Released or pointing away. The next press counts from scratch.
                _pressStart = -1f;
                _doneThisPress = false;
                return;
            }

            // Example: a press first seen at t=10.0 sets the start to 10.0; at t=10.3 the hold is
            // 0.3 < 0.5 and waits, at t=10.5 it fires.
            if (_pressStart < 0f)
            {
                _pressStart = Time.time;
            }

            if (_doneThisPress || Time.time - _pressStart < HoldSeconds)
            {
                return;
            }

            // Set before RepairAround, so the press is spent even when nothing gets mended or no
            // tool is held.
            _doneThisPress = true;
            RepairAround(__instance);
        }

        private static void RepairAround(Player player)
        {
            ItemDrop.ItemData hammer = player.GetRightItem();
            if (hammer == null)
            {
                return;
            }

            _pieces.Clear();
            Piece.GetAllPiecesInRadius(player.transform.position, Plugin.AreaRepairRadius.Value, _pieces);

            int mended = 0;
            bool outOfStamina = false;

            foreach (Piece piece in _pieces)
            {
                WearNTear wnt = piece.GetComponent<WearNTear>();
                // Pieces without WearNTear or failing CanRepair are skipped at no cost and do not
                // end the loop.
                if (wnt == null || !CanRepair(player, piece))
                {
                    continue;
                }

                // Checked before each piece, so the drain from the previous repair can end the
                // batch partway.
                if (hammer.m_shared.m_useDurability && hammer.m_durability <= 0f)
                {
                    break;
                }

                // Ending here sets outOfStamina, which triggers the stamina flash and suppresses
                // the nothing-repaired message.
                if (!player.HaveStamina(hammer.m_shared.m_attack.m_attackStamina))
                {
                    outOfStamina = true;
                    break;
                }

                // Stamina, eitr and durability are charged only when Repair reports true.
                if (wnt.Repair())
                {
                    mended++;
                    player.UseStamina(player.GetBuildStamina());
                    player.UseEitr(hammer.m_shared.m_attack.m_attackEitr);

                    if (hammer.m_shared.m_useDurability)
                    {
                        // Example: a drain of 1 at a durability rate of 1 costs one point per
                        // mended piece.
                        hammer.m_durability -= hammer.m_shared.m_useDurabilityDrain * Game.m_durabilityRate;
                    }
                }
            }

            if (mended > 0)
            {
                player.m_zanim.SetTrigger(hammer.m_shared.m_attack.m_attackAnimation);
                player.Message(MessageHud.MessageType.TopLeft, ModLocalization.Get("qol_repair_area", mended.ToString()));
            }
            else if (!outOfStamina)
            {
                player.Message(MessageHud.MessageType.TopLeft, ModLocalization.Get("qol_repair_none"));
            }

            if (outOfStamina)
            {
                Hud.instance.StaminaBarEmptyFlash();
            }
        }

        /// <summary>
        /// A piece with a crafting station needs that station in range, unless placement is free or
        /// the no-workbench key is set. Only then is the ward access check at the piece's position
        /// made.
        /// </summary>
        private static bool CanRepair(Player player, Piece piece)
        {
            if (piece.m_craftingStation != null && !player.m_noPlacementCost
                    && !ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoWorkbench)
                    && CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, player.transform.position) == null)
            {
                return false;
            }

            return PrivateArea.CheckAccess(piece.transform.position, 0f, false, false);
        }
    }
}
