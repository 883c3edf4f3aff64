/*
 * Finds the tamed, unsummonable creatures following the local player within 25 m and sends them
 * along on portal departure. Allowed checks the summons setting against the portal through
 * PortalCarry.Allows. Near does the filtering; PortalPicker uses it for the count on its toggle,
 * and Depart runs it again when leaving. The creatures that actually go are those near at
 * departure, not necessarily the ones counted when the picker opened.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ValheimPureQoLModPack.Utils
{
    /// <summary>
    /// Takes along the tamed creatures that follow the player and can be unsummoned when the player
    /// travels through a portal.
    /// </summary>
    public static class PortalSummons
    {
        private const float Range = 25f;

        public static bool Allowed(TeleportWorld portal)
        {
            return PortalCarry.Allows(Plugin.SummonsThroughPortals.Value, portal);
        }

        public static List<Character> Near(Player player)
        {
            var creatures = new List<Character>();
            if (player == null)
            {
                return creatures;
            }

            foreach (var creature in Character.GetAllCharacters())
            {
                // Skips creatures that are missing, dead, untamed or already being carried.
                if (creature == null || creature.IsDead() || !creature.IsTamed() || PortalCarry.IsCarried(creature))
                {
                    continue;
                }

                var tame = creature.GetComponent<Tameable>();
                // Only creatures with a positive unsummon distance count as summons.
                if (tame == null || tame.m_unsummonDistance <= 0f)
                {
                    continue;
                }

                if (!Follows(creature, player) || Vector3.Distance(creature.transform.position, player.transform.position) > Range)
                {
                    continue;
                }

                creatures.Add(creature);
            }

            return creatures;
        }

        /// <summary>
        /// True when the creature is following this player by name.
        /// </summary>
        private static bool Follows(Character creature, Player player)
        {
            var zdo = creature.m_nview != null ? creature.m_nview.GetZDO() : null;
            var owner = player.GetPlayerName();
            // The creature's follow value must equal the player's name; an empty player name never
            // matches.
            return zdo != null && !string.IsNullOrEmpty(owner) && zdo.GetString(ZDOVars.s_follow, "") == owner;
        }

        public static void Depart(Player player, TeleportWorld from)
        {
            if (!Allowed(from))
            {
                return;
            }

            foreach (var creature in Near(player))
            {
                // Uses the collider's extents, or a fallback half-size of 0.5 × 1 × 0.5 when there
                // is no collider.
                var extents = creature.m_collider != null ? creature.m_collider.bounds.extents : new Vector3(0.5f, 1f, 0.5f);
                PortalCarry.Depart(creature.m_nview, new[] { creature.m_body }, false, extents, PortalTame.Name(creature), PortalTame.OwnRpc);
            }
        }
    }
}
