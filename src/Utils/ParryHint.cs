/*
 * Decides, for every enemy name tag, whether to show a parry icon and whether to draw a slash
 * across it. UpdateAll derives the local player's parry capability once through PlayerParry. For
 * each hostile non-player, non-mount character, Judge then scans the inventory attacks. SafeAttack
 * expands each attack into blows in the shared Blows list: direct hits, projectile bursts and
 * spawned effects, walked recursively by Spawned. ParryMath.Safe judges those blows against the
 * player's defense. SetIcon creates each icon lazily, keyed weakly by the tag's record, and
 * re-anchors it on every call. Blows is static and cleared per attack, so attacks are evaluated
 * one at a time.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace ValheimPureQoLModPack.Utils
{
    /// <summary>
    /// Name-tag icons for parry-vs-unsafe: a small shield emblem when the local
    /// player could parry the target's attacks, with a red slash drawn across it
    /// when one of those attacks would not be safe to parry. Built from game
    /// data: the equipped blocker, the player's defenses and stamina, and each
    /// attack's damage, projectiles and spawn-on-hit chain.
    /// </summary>
    public static class ParryHint
    {
        private class Icon
        {
            public Image Shield;
            /// <summary>
            /// A child bar rotated across the shield; it is active only for an unsafe verdict.
            /// </summary>
            public GameObject Strike;
        }

        /// <summary>
        /// Weakly keyed by the name tag's HUD record, so an entry goes away with its record; the
        /// icon objects themselves are children of the name text.
        /// </summary>
        private static readonly ConditionalWeakTable<EnemyHud.HudData, Icon> Icons
            = new ConditionalWeakTable<EnemyHud.HudData, Icon>();

        private static readonly Color StrikeColor = new Color(0.9f, 0.15f, 0.1f, 1f);
        /// <summary>
        /// Scratch list filled by Add during one SafeAttack call and cleared at its start.
        /// </summary>
        private static readonly List<ParryMath.Blow> Blows = new List<ParryMath.Blow>();
        private const string IconName = "QoLParryHint";
        /// <summary>
        /// Horizontal space between the right edge of the name text and the icon.
        /// </summary>
        private const float Gap = 4f;
        /// <summary>
        /// Multiplies the estimated enemy damage scale and is also passed to ParryMath.Safe.
        /// </summary>
        private const float SafetyMargin = 1.25f;

        // The shield icon is the Blocking skill's own icon.

        /// <summary>Updates the icon of every enemy name tag.</summary>
        public static void UpdateAll(EnemyHud hud, Player player)
        {
            if (!Plugin.ParryHint.Value || player == null)
            {
                // When the feature is off or there is no player, existing icons are hidden; no
                // icon is created for the None verdict.
                foreach (var pair in hud.m_huds)
                {
                    SetIcon(pair.Value, null, Verdict.None);
                }
                return;
            }
            // Computed once for all tags, since it depends only on the player.
            var parry = PlayerParry(player);
            foreach (var pair in hud.m_huds)
            {
                var character = pair.Value?.m_character;
                // Icons appear only when the blocker can parry, and only for hostile non-player
                // characters that are not mounts. Every other case gets None, which hides an
                // existing icon.
                bool shown = parry.Possible && character != null
                    && !character.IsPlayer() && !pair.Value.m_isMount
                    && BaseAI.IsEnemy(player, character);
                SetIcon(pair.Value, player, shown ? Judge(character, parry) : Verdict.None);
            }
        }

        private static Parry PlayerParry(Player player)
        {
            var result = new Parry();
            ItemDrop.ItemData blocker = player.GetCurrentBlocker();
            // With no blocker, or a timed-block bonus of 1 or less, Possible stays false and no
            // icons are shown.
            if (blocker == null || blocker.m_shared.m_timedBlockBonus <= 1f)
            {
                return result;
            }
            var seman = player.GetSEMan();
            // Block power as the blocker computes it with the player's Blocking skill.
            float blockPower = blocker.GetBlockPower(player.GetSkillFactor(Skills.SkillType.Blocking));
            // Example: a block power of 40 with a bonus of 2.5 gives 100 before status effects
            // adjust it.
            float parryPower = blockPower * blocker.m_shared.m_timedBlockBonus;
            seman.ModifyTimedBlockBonus(ref parryPower);
            result.Possible = parryPower > 0f;
            float staggerFactor = 1f;
            // Status effects scale stagger through a factor that starts at 1.
            seman.ModifyStagger(1f, ref staggerFactor);
            // Snapshot of the player's defenses at impact; the remaining stagger is the threshold
            // minus the stagger damage already taken.
            var defense = new ParryMath.Defense
            {
                ParryPower = parryPower,
                BlockPower = blockPower,
                Body = player.GetDamageModifiers(),
                BodyArmor = player.GetBodyArmor(),
                StaggerFactor = staggerFactor,
                StaggerLeft = player.GetStaggerTreshold() - player.m_staggerDamage,
                Stamina = player.GetStamina(),
            };
            // The blocker's own damage modifiers, if it has any.
            if (blocker.m_shared.m_damageModifiers.Count > 0)
            {
                // Applying the blocker's list to a fresh set yields the blocker's modifiers alone;
                // otherwise Shield stays unset.
                var shield = new HitData.DamageModifiers();
                shield.Apply(blocker.m_shared.m_damageModifiers);
                defense.Shield = shield;
            }
            float costModifier = player.GetEquipmentBlockStaminaModifier();
            float drain = player.m_perfectBlockStaminaDrain;
            // The base parry cost is scaled up by equipment: a drain of 10 with a modifier of 0.2
            // gives 12 before status effects.
            defense.ParryCost = BlockCost(seman, drain + drain * costModifier);
            if (blocker.m_shared.m_perfectBlockStaminaRegen <= 0f)
            {
                // Blockers without parry stamina regen get a second charge with the modifier
                // subtracted; with the same numbers that adds 8, for 20 in total.
                defense.ParryCost += BlockCost(seman, drain - drain * costModifier);
            }
            // The cost of a zero base after status effects is the flat part; subtracting it from
            // the full drain leaves what is stored as BlockCostPerPower.
            defense.BlockCostFlat = BlockCost(seman, 0f);
            defense.BlockCostPerPower = BlockCost(seman, player.m_blockStaminaDrain * (1f + costModifier)) - defense.BlockCostFlat;
            result.Defense = defense;
            result.DamageScale = DamageScale(player) * SafetyMargin;
            return result;
        }

        private static float BlockCost(SEMan seman, float cost)
        {
            // The same variable is both input and output, so the adjusted cost replaces the base
            // cost.
            seman.ModifyBlockStaminaUsage(cost, ref cost, false);
            return cost;
        }

        /// <summary>Player-count difficulty at the player's position, times the world's enemy damage rate.</summary>
        private static float DamageScale(Player player)
        {
            var game = Game.instance;
            // Uses the larger of the position-based difficulty and the server's player count
            // capped at the game's maximum. Example: level 3 at 0.04 per player with a rate of 1
            // gives 1.08.
            int level = game.GetPlayerDifficulty(player.transform.position);
            if (ZNet.instance != null)
            {
                level = Mathf.Max(level, Mathf.Min(ZNet.instance.GetNrOfPlayers(), game.m_difficultyScaleMaxPlayers));
            }
            return (1f + (level - 1) * game.m_damageScalePerPlayer) * Game.m_enemyDamageRate;
        }

        private static Verdict Judge(Character character, Parry parry)
        {
            // Only humanoids with an inventory are judged; others get None and no icon.
            if (!(character is Humanoid humanoid) || humanoid.m_inventory == null)
            {
                return Verdict.None;
            }
            Verdict verdict = Verdict.None;
            // The first unsafe attack decides at once. Safe needs at least one attack, all of them
            // safe; no attacks at all gives None.
            foreach (var item in humanoid.m_inventory.GetAllItems())
            {
                if (!IsAttack(item))
                {
                    continue;
                }
                if (!SafeAttack(humanoid, item, parry))
                {
                    return Verdict.Unsafe;
                }
                verdict = Verdict.Safe;
            }
            return verdict;
        }

        private static bool IsAttack(ItemDrop.ItemData item)
        {
            // Only weapons whose AI target type is Enemy count as attacks; other items are
            // ignored.
            return item != null && item.IsWeapon() && item.m_shared.m_aiTargetType == ItemDrop.ItemData.AiTarget.Enemy;
        }

        /// <summary>
        /// One attack from the enemy's inventory, walked the way the game spawns
        /// it: the direct blow, its projectiles (in bursts) and the spawn-on-hit
        /// and spawn-on-trigger chains.
        /// </summary>
        private static bool SafeAttack(Humanoid attacker, ItemDrop.ItemData item, Parry parry)
        {
            Attack attack = item.m_shared.m_attack;
            // Unblockable attacks, or ones with an overwhelming stagger, are unsafe.
            if (!item.m_shared.m_blockable || attack == null || attack.m_staggerMultiplier >= 100f)
            {
                return false;
            }
            // Each attack starts with an empty list, which Add and Spawned then fill.
            Blows.Clear();
            HitData.DamageTypes damage = AttackDamage(attacker, item, attack);
            int quality = item.m_quality;
            switch (attack.m_attackType)
            {
                case Attack.AttackType.Horizontal:
                case Attack.AttackType.Vertical:
                case Attack.AttackType.Area:
                    // A melee or area attack is one direct blow with the attack's stagger, plus
                    // whatever its spawn-on-hit prefab deals.
                    Add(damage, attack.m_staggerMultiplier, parried: true, 1);
                    if (!Spawned(attack.m_spawnOnHit, null, 1f, quality, 1, parried: true))
                    {
                        return false;
                    }

                    break;
                case Attack.AttackType.Projectile:
                    // At least one projectile and one burst. The first burst counts as parried;
                    // later bursts count as parried only when there is no interval between bursts.
                    // Example: 3 projectiles in 4 bursts give 3 blows and then 9 more.
                    int projectiles = Mathf.Max(1, attack.m_projectiles);
                    int rest = Mathf.Max(1, attack.m_projectileBursts) - 1;
                    // The attack's stagger multiplier, at least 1, is carried to the projectile
                    // that receives the attack's hit data.
                    float burst = Mathf.Max(1f, attack.m_staggerMultiplier);
                    if (!Spawned(attack.m_attackProjectile, damage, burst, quality, projectiles, parried: true))
                    {
                        return false;
                    }
                    if (rest > 0 && !Spawned(attack.m_attackProjectile, damage, burst, quality,
                        projectiles * rest, parried: attack.m_burstInterval <= 0f))
                    {
                        return false;
                    }
                    break;
            }
            // Spawn-on-trigger is checked for every attack type, including types without a case
            // above.
            if (!Spawned(attack.m_spawnOnTrigger, null, 1f, quality, 1, parried: true))
            {
                return false;
            }
            // Reached only when no part was unblockable.
            return ParryMath.Safe(Blows, parry.Defense, parry.DamageScale, SafetyMargin);
        }

        private static void Add(HitData.DamageTypes damage, float staggerMultiplier, bool parried, int count)
        {
            Blows.Add(new ParryMath.Blow { Damage = damage, StaggerMultiplier = staggerMultiplier, Parried = parried, Count = count });
        }

        /// <summary>
        /// The damage the attacker would deal: the item's damage with the
        /// attack's multipliers, the attacker's level, missing health, chain
        /// and random skill factors, then the attacker's status effects.
        /// </summary>
        private static HitData.DamageTypes AttackDamage(Humanoid attacker, ItemDrop.ItemData item, Attack attack)
        {
            // The factors multiply step by step. Example: base 20, attack multiplier 1.5 and level
            // 3 (factor 2) give 60 before the later factors.
            var hit = new HitData { m_damage = item.GetDamage() };
            hit.m_damage.Modify(attack.m_damageMultiplier);
            hit.m_damage.Modify(1f + Mathf.Max(0, attacker.GetLevel() - 1) * 0.5f);
            if (attack.m_damageMultiplierPerMissingHP > 0f)
            {
                hit.m_damage.Modify(1f + (attacker.GetMaxHealth() - attacker.GetHealth()) * attack.m_damageMultiplierPerMissingHP);
            }
            if (attack.m_damageMultiplierByTotalHealthMissing > 0f)
            {
                hit.m_damage.Modify(1f + (1f - attacker.GetHealthPercentage()) * attack.m_damageMultiplierByTotalHealthMissing);
            }
            if (attack.m_attackChainLevels > 1)
            {
                // A chained attack takes at least double, or the last chain multiplier when it is
                // larger.
                hit.m_damage.Modify(Mathf.Max(2f, attack.m_lastChainDamageMultiplier));
            }
            if (attacker.m_nview != null && attacker.m_nview.IsValid())
            {
                // A stored random skill factor below 1 is raised to 1, so this factor can only
                // raise damage.
                hit.m_damage.Modify(Mathf.Max(1f, attacker.m_nview.GetZDO().GetFloat(ZDOVars.s_randomSkillFactor, 1f)));
            }
            // Status effects adjust the hit last.
            attacker.GetSEMan().ModifyAttack(item.m_shared.m_skillType, ref hit);
            return hit.m_damage;
        }

        /// <summary>
        /// Walks a prefab's spawn-on-hit chain: projectiles and Aoes, recursively,
        /// up to three levels deep.
        /// </summary>
        private static bool Spawned(GameObject prefab, HitData.DamageTypes? inherited, float staggerMultiplier,
            int quality, int count, bool parried, int depth = 0)
        {
            // A null prefab counts as safe. Calls deeper than depth 3 return true, so their damage
            // is not counted.
            if (prefab == null || depth > 3)
            {
                return true;
            }
            // The component that receives the attack's hit data.
            var inner = inherited.HasValue ? prefab.GetComponentInChildren<IProjectile>() : null;
            // Inactive children are included, so disabled parts of the prefab count too.
            foreach (var aoe in prefab.GetComponentsInChildren<Aoe>(includeInactive: true))
            {
                // An Aoe uses the inherited damage and stagger only when it is the hit receiver
                // and opts into attack settings; otherwise it uses its own quality-based damage
                // and stagger 1.
                bool usesAttack = ReferenceEquals(aoe, inner) && aoe.m_useAttackSettings;
                var damage = usesAttack ? inherited.Value : aoe.GetDamage(quality);
                // Parts without damage are skipped, even when they are unblockable.
                if (damage.GetTotalDamage() <= 0f)
                {
                    continue;
                }
                // An unblockable damaging part makes the whole attack unsafe at once. Inherited
                // parts skip this check because SafeAttack already tested the item's blockable
                // flag.
                if (!usesAttack && !aoe.m_blockable)
                {
                    return false;
                }
                Add(damage, usesAttack ? staggerMultiplier : 1f, parried, count);
            }
            foreach (var projectile in prefab.GetComponentsInChildren<Projectile>(includeInactive: true))
            {
                bool usesAttack = ReferenceEquals(projectile, inner);
                var damage = usesAttack ? inherited.Value : projectile.m_damage;
                // A projectile whose spawned projectiles deal the damage only counts through its chain.
                if (!(projectile.m_onlySpawnedProjectilesDealDamage && projectile.m_spawnOnHit != null)
                    && damage.GetTotalDamage() > 0f)
                {
                    if (!usesAttack && !projectile.m_blockable)
                    {
                        return false;
                    }
                    Add(damage, usesAttack ? staggerMultiplier : 1f, parried, count);
                }
                HitData.DamageTypes? chain = null;
                // Only inherited hit data passes further down. It is split evenly when the
                // projectile divides it: 90 over 3 spawns gives 30 each.
                if (usesAttack && projectile.m_projectilesInheritHitData)
                {
                    var inheritedDamage = inherited.Value;
                    if (projectile.m_divideDamageBetweenProjectiles && projectile.m_spawnCount > 1)
                    {
                        inheritedDamage.Modify(1f / projectile.m_spawnCount);
                    }
                    chain = inheritedDamage;
                }
                // Counts multiply down the chain: 2 projectiles that each spawn 3 give 6.
                if (!Spawned(projectile.m_spawnOnHit, chain, staggerMultiplier, quality,
                    count * Mathf.Max(1, projectile.m_spawnCount), parried, depth + 1))
                {
                    return false;
                }
                // Random spawn-on-hit extras land too, not just the primary m_spawnOnHit chain.
                int sampled = projectile.m_oneOfEachRandomSpawn ? 1 : projectile.m_randomSpawnOnHitCount;
                foreach (var candidate in projectile.m_randomSpawnOnHit)
                {
                    if (!Spawned(candidate, null, 1f, quality, count * sampled, parried, depth + 1))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        private static void SetIcon(EnemyHud.HudData hud, Player player, Verdict verdict)
        {
            // Records without a GUI or name text are left alone.
            if (hud?.m_gui == null || hud.m_name == null)
            {
                return;
            }
            if (!Icons.TryGetValue(hud, out Icon icon))
            {
                // No icon is created just to stay hidden.
                if (verdict == Verdict.None)
                {
                    return;
                }
                icon = CreateIcon(hud.m_name, player);
                // Without a Blocking skill icon nothing is stored, so creation is tried again on
                // the next call.
                if (icon == null)
                {
                    return;
                }
                Icons.Add(hud, icon);
            }
            var bounds = hud.m_name.textBounds;
            // A name with zero text width hides the icon.
            bool shown = verdict != Verdict.None && bounds.size.x > 0f;
            if (shown)
            {
                // Example: font size 20 gives a 24-unit icon and a slash of 27.6 by 3.36; the
                // slash is always at least 2 units thick.
                float diameter = hud.m_name.fontSize * 1.2f;
                var rect = (RectTransform)icon.Shield.transform;
                rect.sizeDelta = new Vector2(diameter, diameter);
                // Centered vertically on the text and placed Gap units past its right edge.
                rect.anchoredPosition = new Vector2(bounds.max.x + Gap + diameter / 2f, bounds.center.y);
                ((RectTransform)icon.Strike.transform).sizeDelta = new Vector2(diameter * 1.15f, Mathf.Max(2f, diameter * 0.14f));
                bool strike = verdict == Verdict.Unsafe;
                // SetActive is called only when the state changes.
                if (icon.Strike.activeSelf != strike)
                {
                    icon.Strike.SetActive(strike);
                }
            }
            if (icon.Shield.gameObject.activeSelf != shown)
            {
                icon.Shield.gameObject.SetActive(shown);
            }
            // The icon is re-anchored on every call, following the name's current text bounds.
        }

        private static Icon CreateIcon(TextMeshProUGUI name, Player player)
        {
            // The sprite comes from the player's Blocking skill definition; the null-conditional
            // calls cover missing skill data.
            Sprite sprite = player.GetSkills()?.GetSkillDef(Skills.SkillType.Blocking)?.m_icon;
            if (sprite == null)
            {
                return null;
            }
            var go = new GameObject(IconName, typeof(RectTransform), typeof(Image));
            var rect = (RectTransform)go.transform;
            // Parented to the name text with local values kept, so it follows and hides along with
            // the name tag.
            rect.SetParent(name.transform, worldPositionStays: false);
            rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
            var image = go.GetComponent<Image>();
            image.sprite = sprite;
            image.preserveAspect = true;
            image.raycastTarget = false;
            var strike = new GameObject("Strike", typeof(RectTransform), typeof(Image));
            var strikeRect = (RectTransform)strike.transform;
            strikeRect.SetParent(rect, worldPositionStays: false);
            strikeRect.pivot = strikeRect.anchorMin = strikeRect.anchorMax = new Vector2(0.5f, 0.5f);
            // The 45 degree rotation makes the bar a diagonal slash; its size is set later in
            // SetIcon.
            strikeRect.localRotation = Quaternion.Euler(0f, 0f, 45f);
            var bar = strike.GetComponent<Image>();
            bar.color = StrikeColor;
            bar.raycastTarget = false;
            // Starts hidden until SetIcon sees an unsafe verdict.
            strike.SetActive(false);
            return new Icon { Shield = image, Strike = strike };
        }

        /// <summary>
        /// None hides or skips the icon, Safe shows the shield, and Unsafe adds the slash.
        /// </summary>
        private enum Verdict
        {
            None,
            Safe,
            Unsafe,
        }

        /// <summary>The local player's parry capability, evaluated once per update.</summary>
        private struct Parry
        {
            /// <summary>
            /// False when the blocker has no usable timed-block bonus or the final parry power is
            /// not positive; UpdateAll then shows no icons.
            /// </summary>
            public bool Possible;
            public ParryMath.Defense Defense;
            public float DamageScale;
        }
    }
}
