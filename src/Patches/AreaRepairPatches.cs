/*
 * Postfix on Player.Update for the local player that repairs many pieces at once. While a repair
 * piece is selected in place mode, holding attack or place starts a timer; once the hold lasts
 * HoldSeconds, RepairAround runs once for that press. It repairs each piece in the radius that
 * passes the workbench and ward checks, charging stamina, eitr and tool durability per repair, and
 * stops when the tool breaks or stamina runs short.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ValheimPureQoLModPack.Patches
{
    [HarmonyPatch(typeof(Player), nameof(Player.Update))]
    [HarmonyWrapSafe]
    public static class AreaRepairPatches
    {
        // A tap should keep the game's single repair. Only a hold reaches the area.
        private const float HoldSeconds = 0.5f;

        /// <summary>
        /// -1 means no press is being timed.
        /// </summary>
        private static float _pressStart = -1f;
        /// <summary>
        /// Keeps one hold from repairing more than once.
        /// </summary>
        private static bool _doneThisPress;
        private static readonly List<Piece> _pieces = new List<Piece>();

        [HarmonyPostfix]
        public static void Postfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer || !Plugin.AreaRepair.Value) { return; }

            Piece selected = __instance.InPlaceMode() ? __instance.GetSelectedPiece() : null;
            bool held = (ZInput.GetButton("Attack") || ZInput.GetButton("JoyPlace")) &&
                !StickyCombatPatches.InputBlockedByUi() && !Hud.InRadial();
            // Releasing, deselecting or leaving place mode ends the press and resets both fields.
            if (selected == null || !selected.m_repairPiece || !held)
            {
                _pressStart = -1f;
                _doneThisPress = false;
                return;
            }

            if (_pressStart < 0f) { _pressStart = Time.time; }
            if (_doneThisPress || Time.time - _pressStart < HoldSeconds) { return; }
            _doneThisPress = true;

            RepairAround(__instance);
        }

        private static void RepairAround(Player player)
        {
            ItemDrop.ItemData weapon = player.GetRightItem();
            if (weapon == null) { return; }

            _pieces.Clear();
            // Reused buffer, cleared before each fill.
            Piece.GetAllPiecesInRadius(player.transform.position, Plugin.AreaRepairRadius.Value, _pieces);

            int repaired = 0;
            bool out_of_stamina = false;
            for (int i = 0; i < _pieces.Count; i++)
            {
                Piece piece = _pieces[i];
                WearNTear wear_n_tear = piece.GetComponent<WearNTear>();
                if (wear_n_tear == null || !CanRepair(player, piece)) { continue; }

                // The tool ran out part way round, so the rest would all fail the same way.
                if (weapon.m_shared.m_useDurability && weapon.m_durability <= 0f) { break; }

                // Stamina is checked before each piece, so repairs done before running out are
                // kept.
                if (!player.HaveStamina(weapon.m_shared.m_attack.m_attackStamina))
                {
                    out_of_stamina = true;
                    break;
                }
                // A piece that reports no repair costs nothing.
                if (!wear_n_tear.Repair()) { continue; }

                repaired++;
                player.UseStamina(player.GetBuildStamina());
                player.UseEitr(weapon.m_shared.m_attack.m_attackEitr);
                // Durability drains unless WearPatches.Protected exempts the tool.
                if (weapon.m_shared.m_useDurability && !WearPatches.Protected(weapon, false))
                {
                    weapon.m_durability -= weapon.m_shared.m_useDurabilityDrain * Game.m_durabilityRate;
                }
            }

            if (repaired > 0)
            {
                player.m_zanim.SetTrigger(weapon.m_shared.m_attack.m_attackAnimation);
                player.Message(MessageHud.MessageType.TopLeft, Utils.ModLocalization.Get("qol_repair_area", repaired.ToString()));
            }
            else if (!out_of_stamina)
            {
                player.Message(MessageHud.MessageType.TopLeft, Utils.ModLocalization.Get("qol_repair_none"));
            }

            if (out_of_stamina) { Hud.instance.StaminaBarEmptyFlash(); }
        }

        // WearNTear.Repair carries no access check of its own, so the workbench and ward
        // checks are done here.
        private static bool CanRepair(Player player, Piece piece)
        {
            // The station check is skipped for pieces without a station, with no placement cost or
            // under the NoWorkbench key.
            if (piece.m_craftingStation != null && !player.m_noPlacementCost &&
                !ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoWorkbench) &&
                CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, player.transform.position) == null)
            {
                return false;
            }
            return PrivateArea.CheckAccess(piece.transform.position, 0f, false, false);
        }
    }
}
