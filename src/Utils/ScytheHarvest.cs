using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ValheimPureQoLModPack.Utils
{
    public static class ScytheHarvest
    {
        /// <summary>
        /// Reused buffer for the sphere query; colliders beyond the first 256 are not returned.
        /// </summary>
        private static readonly Collider[] Hits = new Collider[256];
        /// <summary>
        /// Pickables the game's own swing already takes, so they are not picked a second time.
        /// </summary>
        private static readonly HashSet<Pickable> GameTook = new HashSet<Pickable>();
        /// <summary>
        /// Guards against picking a pickable more than once when several of its colliders are hit.
        /// </summary>
        private static readonly HashSet<Pickable> Seen = new HashSet<Pickable>();
        private static int _mask;

        public static bool On => Plugin.ModEnabled.Value && FarmingSettings.ScytheHarvestsAll.Value;

        /// <summary>
        /// Acts only on harvesting attacks made by the local player, and only while the feature is
        /// on.
        /// </summary>
        public static void AfterSwing(Attack attack)
        {
            Player player = Player.m_localPlayer;
            if (!On || attack == null || !attack.m_harvest || player == null || attack.m_character != player)
            {
                return;
            }
            // The layer mask is built once, the first time it's needed, and cached.
            if (_mask == 0)
            {
                _mask = LayerMask.GetMask("Default", "piece", "item", "piece_nonsolid", "Default_small", "viewblock");
            }
            // Start/GetMeleeAttackDir are Attack.PostStart's own expressions.
            attack.GetMeleeAttackDir(out Transform originJoint, out Vector3 dir);
            Vector3 center = originJoint.position + Vector3.up * attack.m_attackHeight +
                player.transform.right * attack.m_attackOffset + dir * attack.m_attackRange;
            // Farming skill widens the radius. A radius of 2, a maximum of 3 and a skill factor of
            // 0.5 give 2.5.
            float radius = Mathf.Lerp(attack.m_harvestRadius, attack.m_harvestRadiusMaxLevel,
                player.GetSkillFactor(Skills.SkillType.Farming));
            int count = Physics.OverlapSphereNonAlloc(center, radius, Hits, _mask);

            // Both sets are cleared at the start of every swing, so nothing carries over from one
            // swing to the next.
            GameTook.Clear();
            Seen.Clear();
            for (int i = 0; i < count; i++) // each Pickable directly on the layers Attack.PostStart's own query reads
            {
                if (Hits[i].GetComponent<Pickable>() is Pickable game && game.m_harvestable &&
                    (Attack.m_harvestRayMask & 1 << Hits[i].gameObject.layer) != 0)
                {
                    GameTook.Add(game);
                }
            }
            // Collider parents are searched here, so pickables whose hit colliders sit on child
            // objects are found as well.
            for (int i = 0; i < count; i++)
            {
                Pickable pickable = Hits[i].GetComponentInParent<Pickable>();
                if (pickable == null || GameTook.Contains(pickable) || !Seen.Add(pickable))
                {
                    continue;
                }
                // Whether a crop kind is harvested is decided by its prefab name and harvestable
                // flag; crops that can't be picked yet are left alone.
                if (FarmingKinds.ScytheHarvests(global::Utils.GetPrefabName(pickable.gameObject), pickable.m_harvestable) &&
                    pickable.CanBePicked())
                {
                    pickable.Interact(player, false, false);
                }
            }
            // Clearing the used part of the buffer drops references to colliders from this swing.
            System.Array.Clear(Hits, 0, count);
        }
    }
}
