/*
 * Turns a skill level into the text shown for that skill. EffectsOf builds a list of Effect
 * entries for a skill type, and each entry pairs a localization key with a Unit and one or two
 * functions of the level. Effect.Format evaluates those functions and passes the results to
 * Format. Many effects scale with Factor, the level divided by 100 and clamped to 0..1, while Lerp
 * and Saved move between two constants from GameValues. Amount and Level floor numbers for the
 * tracker rows, and ParseTracked and FormatTracked convert the tracked skills to and from a
 * comma-separated config string.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ValheimPureQoLModPack.Utils
{
    public static class SkillInfo
    {
        /// <summary>
        /// Picks how Format renders a value: Bonus as "+x%", Cut as "-x%" when positive, Range and
        /// Pair from two values, Chance as a bare percent, Meters with one or two decimals, and
        /// Number rounded to a whole.
        /// </summary>
        public enum Unit
        {
            Bonus,
            Cut,
            Range,
            Chance,
            Meters,
            Number,
            Pair,
        }

        /// <summary>
        /// Constants that some effects read, passed by value into EffectsOf; the lambdas capture
        /// that copy, so later changes to the caller's struct don't reach effects already built.
        /// </summary>
        public struct GameValues
        {
            /// <summary>
            /// Saved and Lerp read each Min field as the value at level 0 and each Max field as the
            /// value at level 100, so a Max can be smaller than its Min, as with the drain
            /// defaults.
            /// </summary>
            public float SwimDrainMin;
            public float SwimDrainMax;
            public float CraftBonusChance;
            public float CraftTimeCut;
            public float PickBonusChance;
            public float HookedDrainMin;
            public float HookedDrainMax;
            public float ScytheReachMin;
            public float ScytheReachMax;
            public float HammerWearCut;
            public float CultivatorWearCut;
            /// <summary>
            /// Base of the blood-magic shield number; ShieldPerLevel is added once per level, so
            /// level 20 with defaults shows 200 + 5 * 20 = 300.
            /// </summary>
            public float ShieldAbsorb;
            public float ShieldPerLevel;
            /// <summary>
            /// Multiplied by the raw level rather than Factor, so level 100 with the default 0.02
            /// gives 2, shown as "+200%".
            /// </summary>
            public float SummonPerLevel;

            /// <summary>
            /// Builds a fresh struct on every read, so a caller can change its copy without
            /// affecting the next read.
            /// </summary>
            public static GameValues Defaults
            {
                get
                {
                    return new GameValues
                    {
                        SwimDrainMin = 6f,
                        SwimDrainMax = 3f,
                        CraftBonusChance = 0.25f,
                        CraftTimeCut = 0.6f,
                        PickBonusChance = 0.25f,
                        HookedDrainMin = 1f,
                        HookedDrainMax = 0.2f,
                        ScytheReachMin = 1.5f,
                        ScytheReachMax = 2.5f,
                        HammerWearCut = 0.5f,
                        CultivatorWearCut = 0.5f,
                        ShieldAbsorb = 200f,
                        ShieldPerLevel = 5f,
                        SummonPerLevel = 0.02f,
                    };
                }
            }
        }

        /// <summary>
        /// One line of a skill's description: Key is a localization key, A gives the main value,
        /// and B gives the second value for Range and Pair.
        /// </summary>
        public sealed class Effect
        {
            public string Key;
            public Unit Unit;
            public Func<float, float> A;
            public Func<float, float> B;

            /// <summary>
            /// Evaluates the functions again on each call, so one Effect list can be formatted for
            /// any level.
            /// </summary>
            public string Format(float level)
            {
                return SkillInfo.Format(Unit, A(level), B != null ? B(level) : 0f);
            }
        }

        /// <summary>
        /// Added before flooring in Amount and Level so that a float landing just under a step,
        /// such as 2.9999 for 3, still floors to the intended digit.
        /// </summary>
        const double Noise = 0.001;

        /// <summary>
        /// Caps the list from ParseTracked and sets how many rows SkillTrackerHud builds.
        /// </summary>
        public const int MaxTracked = 3;

        /// <summary>
        /// Levels above 100 or below 0 are clamped, so every Factor-based effect stops at its
        /// level-100 or level-0 value.
        /// </summary>
        public static float Factor(float level)
        {
            return Clamp01(level / 100f);
        }

        /// <summary>
        /// Lerp from 0.4 to 1, minus 0.15: level 0 gives 0.25, and level 50 gives 0.7 - 0.15 =
        /// 0.55. DamageMax adds 0.15 instead and clamps to 1, so level 100 shows "85-100%".
        /// </summary>
        public static float DamageMin(float level)
        {
            return Clamp01(Lerp(0.4f, 1f, Factor(level)) - 0.15f);
        }

        public static float DamageMax(float level)
        {
            return Clamp01(Lerp(0.4f, 1f, Factor(level)) + 0.15f);
        }

        /// <summary>
        /// Floors level + 1 before raising it to 1.5, so level 9.4 uses 10: 10^1.5 * 0.5 + 0.5 ≈
        /// 16.31.
        /// </summary>
        public static float NextRequirement(float level)
        {
            return (float)Math.Pow(Math.Floor((double)(level + 1f)), 1.5) * 0.5f + 0.5f;
        }

        /// <summary>
        /// Never negative: a product below zero yields 0.
        /// </summary>
        public static float DeathLoss(float level, float factor)
        {
            return Math.Max(0f, level * factor);
        }

        // ===== where each skill acts =====

        public static List<Effect> EffectsOf(Skills.SkillType skill, GameValues g)
        {
            // Entries keep the order they are added in; a skill type with no case returns this
            // list empty.
            var list = new List<Effect>();

            switch (skill)
            {
                // ~~ weapon damage and attack stamina ~~
                case Skills.SkillType.Swords:
                case Skills.SkillType.Knives:
                case Skills.SkillType.Clubs:
                case Skills.SkillType.Polearms:
                case Skills.SkillType.Spears:
                case Skills.SkillType.Axes:
                case Skills.SkillType.Unarmed:
                case Skills.SkillType.Pickaxes:
                    // The weapon and magic cases all start with the shared damage range from
                    // Damage, then add their own lines; here the stamina cut reaches 33% at level
                    // 100.
                    Damage(list);
                    Add(list, "qol_skillfx_stamina", Unit.Cut, l => 0.33f * Factor(l));
                    break;
                case Skills.SkillType.Bows:
                    Damage(list);
                    Add(list, "qol_skillfx_stamina", Unit.Cut, l => 0.33f * Factor(l));
                    // Level 50 gives 0.8 * 0.5 = 0.4, shown as "-40%".
                    Add(list, "qol_skillfx_draw", Unit.Cut, l => 0.8f * Factor(l));
                    break;
                case Skills.SkillType.Crossbows:
                    Damage(list);
                    Add(list, "qol_skillfx_reload", Unit.Cut, l => 0.5f * Factor(l));
                    break;

                // ~~ magic ~~
                case Skills.SkillType.ElementalMagic:
                    Damage(list);
                    Add(list, "qol_skillfx_eitr", Unit.Cut, l => 0.33f * Factor(l));
                    // Scaled by the raw level and floored only at 0, with no upper clamp, so
                    // levels above 100 keep raising it.
                    Add(list, "qol_skillfx_roots", Unit.Bonus, l => g.SummonPerLevel * Math.Max(0f, l));
                    break;
                case Skills.SkillType.BloodMagic:
                    Damage(list);
                    Add(list, "qol_skillfx_eitrhealth", Unit.Cut, l => 0.33f * Factor(l));
                    Add(list, "qol_skillfx_summons", Unit.Bonus, l => g.SummonPerLevel * Math.Max(0f, l));
                    // Unit.Number rounds to a whole, so at level 0 this shows ShieldAbsorb alone.
                    Add(list, "qol_skillfx_shield", Unit.Number, l => g.ShieldAbsorb + g.ShieldPerLevel * Math.Max(0f, l));
                    break;

                // ~~ block ~~
                case Skills.SkillType.Blocking:
                    Add(list, "qol_skillfx_block", Unit.Bonus, l => 0.5f * Factor(l));
                    break;

                // ~~ movement, stamina, sneaking, dodge, fishing ~~
                case Skills.SkillType.Run:
                    Add(list, "qol_skillfx_runspeed", Unit.Bonus, l => 0.25f * Factor(l));
                    Add(list, "qol_skillfx_runstamina", Unit.Cut, l => 0.5f * Factor(l));
                    break;
                case Skills.SkillType.Swim:
                    // Saved turns the drain, which moves from SwimDrainMin to SwimDrainMax, into
                    // the share saved relative to level 0.
                    Add(list, "qol_skillfx_swimstamina", Unit.Cut, l => Saved(g.SwimDrainMin, g.SwimDrainMax, l));
                    break;
                case Skills.SkillType.Jump:
                    Add(list, "qol_skillfx_jump", Unit.Bonus, l => 0.4f * Factor(l));
                    break;

                case Skills.SkillType.Sneak:
                {
                    // Uses the square root of Factor, so the cut grows fast at low levels: level
                    // 25 gives sqrt 0.5, then 1 - Lerp(1, 0.25, 0.5) = 0.375, shown as "-37.5%".
                    Add(list, "qol_skillfx_sneakstamina", Unit.Cut, l =>
                    {
                        double f = Factor(l);
                        return 1f - Lerp(1f, 0.25f, (float)Math.Sqrt(f));
                    });
                    // Two values that fall as the level rises, shown as "A% / B%": level 0 shows
                    // "50% / 100%", and level 100 shows "20% / 60%".
                    list.Add(new Effect
                    {
                        Key = "qol_skillfx_visibility",
                        Unit = Unit.Pair,
                        A = l => Lerp(0.5f, 0.2f, Factor(l)),
                        B = l => Lerp(1f, 0.6f, Factor(l)),
                    });
                    break;
                }
                case Skills.SkillType.Dodge:
                    Add(list, "qol_skillfx_dodge", Unit.Cut, l => 0.5f * Factor(l));
                    break;
                case Skills.SkillType.Fishing:
                    Add(list, "qol_skillfx_fishing", Unit.Cut, l => Saved(g.HookedDrainMin, g.HookedDrainMax, l));
                    break;

                // ~~ crafting and foraging ~~
                case Skills.SkillType.Cooking:
                    // Cooking and Crafting read the same CraftBonusChance and CraftTimeCut, so
                    // changing either value shifts the lines of both skills.
                    Add(list, "qol_skillfx_extrafood", Unit.Chance, l => g.CraftBonusChance * Factor(l));
                    Add(list, "qol_skillfx_cauldrontime", Unit.Cut, l => g.CraftTimeCut * Factor(l));
                    break;
                case Skills.SkillType.Farming:
                    Add(list, "qol_skillfx_extraharvest", Unit.Chance, l => g.PickBonusChance * Factor(l));
                    Add(list, "qol_skillfx_plantstamina", Unit.Cut, l => 0.5f * Factor(l));
                    Add(list, "qol_skillfx_cultivatorwear", Unit.Cut, l => g.CultivatorWearCut * Factor(l));
                    // A distance rather than a share: with the defaults, level 50 gives Lerp(1.5,
                    // 2.5, 0.5) = 2.0, shown as "2.0 m".
                    Add(list, "qol_skillfx_scythe", Unit.Meters, l => Lerp(g.ScytheReachMin, g.ScytheReachMax, Factor(l)));
                    break;
                case Skills.SkillType.Crafting:
                    Add(list, "qol_skillfx_crafttime", Unit.Cut, l => g.CraftTimeCut * Factor(l));
                    Add(list, "qol_skillfx_extracraft", Unit.Chance, l => g.CraftBonusChance * Factor(l));
                    Add(list, "qol_skillfx_buildstamina", Unit.Cut, l => 0.5f * Factor(l));
                    Add(list, "qol_skillfx_hammerwear", Unit.Cut, l => g.HammerWearCut * Factor(l));
                    break;

                // ~~ mounts ~~
                case Skills.SkillType.Ride:
                    Add(list, "qol_skillfx_mountspeed", Unit.Bonus, l => 0.25f * Factor(l));
                    Add(list, "qol_skillfx_mountstamina", Unit.Cut, l => 0.5f * Factor(l));
                    break;

                case Skills.SkillType.WoodCutting:
                    break;
            }

            return list;
        }

        /// <summary>
        /// Passes DamageMin and DamageMax as the two functions, so Unit.Range shows "min-max%".
        /// </summary>
        static void Damage(List<Effect> list)
        {
            list.Add(new Effect { Key = "qol_skillfx_damage", Unit = Unit.Range, A = DamageMin, B = DamageMax });
        }

        /// <summary>
        /// For single-value effects; B stays null, so Effect.Format passes 0 as the second value.
        /// </summary>
        static void Add(List<Effect> list, string key, Unit unit, Func<float, float> value)
        {
            list.Add(new Effect { Key = key, Unit = unit, A = value });
        }

        // `value * (1 - cut)`, shown as the bit of the original that gets saved
        static float Saved(float atZero, float atMax, float level)
        {
            // Returns 0 when atZero is zero, negative or NaN, which also avoids dividing by zero.
            // Fishing defaults 1 and 0.2 give 1 - 0.2 / 1 = 0.8 at level 100, shown as "-80%".
            if (!(atZero > 0f)) return 0f;
            return 1f - Lerp(atZero, atMax, Factor(level)) / atZero;
        }

        /// <summary>
        /// Only Range and Pair read b. Cut leaves out the minus sign at 0, so level 0 shows "0%"
        /// rather than "-0%".
        /// </summary>
        public static string Format(Unit unit, float a, float b = 0f)
        {
            switch (unit)
            {
                case Unit.Bonus:
                    return "+" + Percent(a) + "%";
                case Unit.Cut:
                    return (a > 0f ? "-" : "") + Percent(a) + "%";
                case Unit.Range:
                    return Percent(a) + "-" + Percent(b) + "%";
                case Unit.Chance:
                    return Percent(a) + "%";
                case Unit.Meters:
                    return a.ToString("0.0#", CultureInfo.InvariantCulture) + " m";
                case Unit.Number:
                    return Math.Round((double)a).ToString("0", CultureInfo.InvariantCulture);
                case Unit.Pair:
                    return Percent(a) + "% / " + Percent(b) + "%";
                default:
                    return a.ToString(CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Rounds the percent to one decimal and drops a trailing zero: 0.25 gives "25", and 0.375
        /// gives "37.5".
        /// </summary>
        static string Percent(float share)
        {
            return Math.Round((double)(share * 100f), 1).ToString("0.#", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Values of 10 or more floor to a whole number and smaller ones floor to one decimal:
        /// 16.31 shows "16", and 9.97 shows "9.9". NaN fails the &lt; 10 test and takes the
        /// whole-number branch.
        /// </summary>
        public static string Amount(float value)
        {
            if (!(value < 10f))
            {
                return Math.Floor((double)value + Noise).ToString("0", CultureInfo.InvariantCulture);
            }

            return (Math.Floor((double)value * 10.0 + Noise) / 10.0).ToString("0.0", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Floors to one decimal rather than rounding, so 4.96 shows "4.9" and 5.0 shows "5".
        /// </summary>
        public static string Level(float level)
        {
            return (Math.Floor((double)level * 10.0 + Noise) / 10.0).ToString("0.#", CultureInfo.InvariantCulture);
        }

        // ===== tracking =====

        /// The config holds the ids as `"3,12,16"`, empty when nothing is tracked.
        public static List<Skills.SkillType> ParseTracked(string saved)
        {
            // Skips any entry that fails to parse, is None or All, isn't a defined enum value, or
            // repeats an earlier one; the result can be shorter than the config string suggests.
            var list = new List<Skills.SkillType>();

            if (string.IsNullOrEmpty(saved)) return list;

            foreach (var part in saved.Split(','))
            {
                // Counts only kept skills, so invalid entries don't use up a place, and entries
                // after the third kept skill are never read.
                if (list.Count >= MaxTracked) break;

                int id;

                // Trim lets " 12" parse; NumberStyles.Integer also allows a leading sign.
                if (!int.TryParse(part.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out id)) continue;

                var skill = (Skills.SkillType)id;

                // neither `None` nor `All`, and a value of the enum
                if (skill == Skills.SkillType.None || skill == Skills.SkillType.All || !Enum.IsDefined(typeof(Skills.SkillType), skill)) continue;
                if (list.Contains(skill)) continue; // once is enough

                list.Add(skill);
            }

            return list;
        }

        /// <summary>
        /// Writes the ids without filtering or a limit; an empty sequence gives an empty string,
        /// which ParseTracked reads back as an empty list.
        /// </summary>
        public static string FormatTracked(IEnumerable<Skills.SkillType> skills)
        {
            var parts = new List<string>();

            foreach (var skill in skills)
            {
                parts.Add(((int)skill).ToString(CultureInfo.InvariantCulture));
            }

            return string.Join(",", parts);
        }

        /// <summary>
        /// NaN fails both tests and comes back unchanged.
        /// </summary>
        static float Clamp01(float value)
        {
            if (value < 0f) return 0f;
            return value > 1f ? 1f : value;
        }

        /// <summary>
        /// t is clamped, so the result never passes b; with a &gt; b the value falls as t rises, as
        /// in Saved and the Sneak lines.
        /// </summary>
        static float Lerp(float a, float b, float t)
        {
            return a + (b - a) * Clamp01(t);
        }
    }
}
