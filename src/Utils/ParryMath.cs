/*
 * Checks whether a series of blocked or parried blows can be absorbed before stagger or stamina
 * runs out. BlockedStagger follows one hit through shield resistances, the block, body resistances
 * and body armor, and reports how much of the block power it used. Safe adds up stagger and
 * stamina cost over every blow, each weighted by its count, and compares both totals with the
 * defender's remaining limits.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ValheimPureQoLModPack.Utils;

public static class ParryMath
{
    /// <summary>
    /// The stagger is split into two parts. The first comes from damage the block let through,
    /// scaled by StaggerFactor. The second comes from what is left after the blocked amount is
    /// removed and body resistance and armor are applied, scaled by both multipliers.
    /// </summary>
    public static float BlockedStagger(HitData.DamageTypes damage, float power, Defense defense, float staggerMultiplier,
        out float powerUsed)
    {
        var hit = new HitData { m_damage = damage };
        if (defense.Shield.HasValue) hit.ApplyResistance(defense.Shield.Value, out _);

        var throughBlock = hit.m_damage.Clone();
        throughBlock.ApplyArmor(power);
        // The block's absorption is the blockable damage before armor minus the blockable damage
        // after it, with power used as the armor value.
        var blocked = hit.GetTotalBlockableDamage() - throughBlock.GetTotalBlockableDamage();
        // This is the share of block power spent, kept between 0 and 1. For example, 30 blocked
        // against 60 power gives 0.5. Zero power counts as fully used.
        powerUsed = power > 0f ? Mathf.Clamp01(blocked / power) : 1f;

        var blockStagger = throughBlock.GetTotalStaggerDamage() * defense.StaggerFactor;
        hit.BlockDamage(blocked);
        hit.ApplyResistance(defense.Body, out _);
        hit.ApplyArmor(defense.BodyArmor);
        return blockStagger + hit.m_damage.GetTotalStaggerDamage() * staggerMultiplier * defense.StaggerFactor;
    }

    /// <summary>
    /// With an empty list both totals stay at 0, so the result depends only on StaggerLeft and
    /// Stamina being positive.
    /// </summary>
    public static bool Safe(List<Blow> blows, Defense defense, float damageScale, float staminaMargin)
    {
        var stagger = 0f;
        var stamina = 0f;
        foreach (var blow in blows)
        {
            var damage = blow.Damage;
            damage.Modify(damageScale);
            var power = blow.Parried ? defense.ParryPower : defense.BlockPower;
            stagger += blow.Count * BlockedStagger(damage, power, defense, blow.StaggerMultiplier, out var powerUsed);
            // A parry costs a flat amount. A block costs a flat amount plus a part that grows with
            // the share of power that hit used.
            stamina += blow.Count *
                       (blow.Parried ? defense.ParryCost : defense.BlockCostFlat + defense.BlockCostPerPower * powerUsed);
        }

        // Both comparisons are strict, and staminaMargin inflates the cost so the check can ask
        // for stamina to spare.
        return stagger < defense.StaggerLeft && stamina * staminaMargin < defense.Stamina;
    }

    public struct Blow
    {
        public HitData.DamageTypes Damage;
        public float StaggerMultiplier;
        public bool Parried;
        public int Count;
    }

    public struct Defense
    {
        public float ParryPower;
        public float BlockPower;
        public HitData.DamageModifiers? Shield;
        public HitData.DamageModifiers Body;
        public float BodyArmor;
        public float StaggerFactor;
        public float StaggerLeft;
        public float Stamina;
        public float ParryCost;
        public float BlockCostFlat;
        public float BlockCostPerPower;
    }
}
