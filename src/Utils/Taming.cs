/*
 * Builds the extra hover lines for creatures and carries the mod's changes to breeding, growth,
 * taming detection and passivity. AddHoverLines picks a taming or a breeding line, adds a growth
 * line and inserts them under the hover's first line; YoungHover does the same for young creatures
 * with no Tameable. LoveBefore and MultiplyLove work as a pair around Procreate: the first records
 * the love points before it, or -1 to opt out, and the second adds the extra points when exactly
 * one was gained. GrowUp swaps a young for its adult early under a raised growth speed.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ValheimPureQoLModPack.Utils
{
    public static class Taming
    {
        /// <summary>
        /// Reused buffer, cleared before each fill so hovers do not allocate a list every time.
        /// </summary>
        private static readonly List<Player> NearbyPlayers = new List<Player>();

        // Everything added to Tameable's hover text. Taming progress or breeding first, then
        // growth, each only when it has something to say.
        public static string AddHoverLines(Tameable tameable, string hover)
        {
            if (tameable == null || string.IsNullOrEmpty(hover) || tameable.m_character == null) { return hover; }

            var lines = new List<string>
            {
                tameable.IsTamed() ? BreedingLine(tameable) : TamingLine(tameable),
                GrowUpLine(tameable)
            };
            // Disabled or empty lines come back null and are dropped; with none left the hover is
            // returned unchanged.
            lines.RemoveAll(string.IsNullOrEmpty);
            if (lines.Count == 0) { return hover; }
            string joined = string.Join("\n", lines);

            // New lines go right under the first line of the hover.
            int newLine = hover.IndexOf('\n');
            // For hover "Boar\n[E] Pet" and joined "X" the result is "Boar\nX\n[E] Pet"; a hover
            // with no line break gets the lines appended.
            return newLine >= 0 ? hover.Substring(0, newLine) + "\n" + joined + hover.Substring(newLine) : hover + "\n" + joined;
        }

        private static string TamingLine(Tameable tameable)
        {
            if (!Plugin.TamingTimer.Value) { return null; }
            // What is left of the taming timer; m_tamingTime is its starting value.
            float ttl = tameable.GetRemainingTime();

            bool hungry = tameable.IsHungry();
            // A hungry creature whose timer has not started yet has no progress to show.
            if (ttl >= tameable.m_tamingTime && hungry) { return null; }

            float speed = Plugin.TamingSpeed.Value;

            // Each nearby player with the taming boost speeds the timer up by
            // m_tamingBoostMultiplier.
            NearbyPlayers.Clear();
            Player.GetPlayersInRange(tameable.transform.position, tameable.m_tamingSpeedMultiplierRange, NearbyPlayers);
            for (int i = 0; i < NearbyPlayers.Count; i++)
            {
                if (NearbyPlayers[i].GetSEMan().HaveStatusAttribute(StatusEffect.StatusAttribute.TamingBoost))
                {
                    // Boosts multiply: two boosted players with a multiplier of 2 and a setting of
                    // 1 give a speed of 4.
                    speed *= tameable.m_tamingBoostMultiplier;
                }
            }

            // The remaining time is divided by the combined speed, so 600 s left at speed 4 shows
            // as 150 s.
            string when = PlayerStats.FormatDuration(ttl / speed);
            // The countdown pauses while the creature is hungry or alerted.
            bool paused = hungry || (tameable.m_monsterAI != null && tameable.m_monsterAI.IsAlerted());
            return ModLocalization.Get(paused ? "qol_taming_left_paused" : "qol_taming_left", when);
        }

        // For a tamed creature: its pregnancy, or what keeps it from breeding.
        private static string BreedingLine(Tameable tameable)
        {
            Procreation procreation = tameable.GetComponent<Procreation>();
            if (procreation == null || procreation.m_nview == null || !procreation.m_nview.IsValid()) { return null; }

            if (procreation.IsPregnant())
            {
                if (Plugin.BirthTimer.Value)
                {
                    long pregnant = procreation.m_nview.GetZDO().GetLong(ZDOVars.s_pregnant, 0L);
                    // The pregnancy start is stored as server time ticks.
                    double elapsed = (ZNet.instance.GetTime() - new System.DateTime(pregnant)).TotalSeconds;
                    float left = procreation.m_pregnancyDuration - (float)elapsed;
                    // Once the duration has passed, the line says birth is due soon instead of
                    // showing a time.
                    return left > 0f ? ModLocalization.Get("qol_breed_birth_in", PlayerStats.FormatDuration(left)) : ModLocalization.Get("qol_breed_birth_soon");
                }
                // With the birth timer off, a plain pregnant line is shown only when breeding
                // status is on.
                return Plugin.BreedingStatus.Value ? ModLocalization.Get("qol_breed_pregnant") : null;
            }

            // The rest only makes sense on something that is actually breeding.
            if (!Plugin.BreedingStatus.Value) { return null; }

            if (tameable.IsHungry()) { return ModLocalization.Get("qol_breed_hungry"); }

            BaseAI ai = procreation.m_baseAI;
            if (ai != null && ai.IsAlerted()) { return ModLocalization.Get("qol_breed_frightened"); }

            // The partner prefab is the creature's own prefab; the offspring prefab is looked up
            // by name, and a null offspring prefab adds nothing to the count.
            GameObject partnerPrefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(procreation.m_nview.GetZDO().GetPrefab()) : null;
            GameObject offspringPrefab = ZNetScene.instance != null && procreation.m_offspring != null ? ZNetScene.instance.GetPrefab(global::Utils.GetPrefabName(procreation.m_offspring)) : null;
            if (partnerPrefab == null) { return null; }

            Vector3 pos = procreation.transform.position;
            // Adults and offspring within the total check range are counted together; at or above
            // m_maxCreatures the line shows "count/max".
            int instances = SpawnSystem.GetNrOfInstances(partnerPrefab, pos, procreation.m_totalCheckRange, false, false) +
                (offspringPrefab != null ? SpawnSystem.GetNrOfInstances(offspringPrefab, pos, procreation.m_totalCheckRange, false, false) : 0);
            if (instances >= procreation.m_maxCreatures) { return ModLocalization.Get("qol_breed_crowded", instances.ToString(), procreation.m_maxCreatures.ToString()); }

            // Creatures with a no-partner offspring skip the partner check.
            if (procreation.m_noPartnerOffspring == null)
            {
                GameObject partner = procreation.m_seperatePartner != null ? procreation.m_seperatePartner : partnerPrefab;
                // A separate partner prefab needs one instance in range; otherwise two of the
                // creature's own prefab are needed.
                if (SpawnSystem.GetNrOfInstances(partner, pos, procreation.m_partnerCheckRange, false, true) < (procreation.m_seperatePartner != null ? 1 : 2))
                {
                    return ModLocalization.Get("qol_breed_nopartner");
                }
            }

            // Shows the current love points against the required amount.
            return ModLocalization.Get("qol_breed_ready", procreation.GetLovePoints().ToString(), procreation.m_requiredLovePoints.ToString());
        }

        // Young creatures without a Tameable and without hover text of their own get their
        // name and growth line.
        public static string YoungHover(Character character, string hover)
        {
            // Only when the hover is empty, the character exists and it has no Tameable.
            if (!string.IsNullOrEmpty(hover) || character == null || character.GetComponent<Tameable>() != null) { return hover; }
            string growUp = GrowUpLine(character);
            return string.IsNullOrEmpty(growUp) ? hover : character.GetHoverName() + "\n" + growUp;
        }

        // Shared by wild young and tamed ones, which both carry this component.
        private static string GrowUpLine(Component creature)
        {
            if (!Plugin.GrowUpTimer.Value) { return null; }
            Growup growup = creature.GetComponent<Growup>();
            // BaseAI is looked up only when Growup exists, and both are needed for an estimate.
            BaseAI ai = growup != null ? creature.GetComponent<BaseAI>() : null;
            if (ai == null) { return null; }

            // A raised growth speed divides the grow time, so the estimate follows it.
            float left = growup.m_growTime / Mathf.Max(1, Plugin.GrowUpSpeed.Value) - (float)ai.GetTimeSinceSpawned().TotalSeconds;
            return left > 0f ? ModLocalization.Get("qol_growup_in", PlayerStats.FormatDuration(left)) : ModLocalization.Get("qol_growup_soon");
        }

        // The love points before Procreate runs, or -1 when the breeding speed is not raised,
        // this client doesn't own the creature or it is already pregnant.
        public static int LoveBefore(Procreation procreation)
        {
            // Checked before Procreate so that only this client's own, not yet pregnant creatures
            // are changed.
            if (Plugin.BreedingSpeed.Value <= 1 || procreation.m_nview == null || !procreation.m_nview.IsValid() || !procreation.m_nview.IsOwner() || procreation.IsPregnant()) { return -1; }
            return procreation.GetLovePoints();
        }

        public static void MultiplyLove(Procreation procreation, int before)
        {
            if (before < 0 || !procreation.m_nview.IsValid() || procreation.IsPregnant()) { return; }
            int love = procreation.GetLovePoints();
            // Acts only when Procreate added exactly one point; no change or a reset is left
            // alone.
            if (love != before + 1) { return; }
            // With before 2, now 3 and a speed of 3, love becomes 5; if 4 are required, the points
            // go back to 0 and the creature becomes pregnant.
            love += Plugin.BreedingSpeed.Value - 1;
            if (love >= procreation.m_requiredLovePoints)
            {
                // MakePregnant is what Procreate would have done had it been reached.
                procreation.m_nview.GetZDO().Set(ZDOVars.s_lovePoints, 0);
                procreation.MakePregnant();
            }
            else
            {
                procreation.m_nview.GetZDO().Set(ZDOVars.s_lovePoints, love);
            }
        }

        // With a raised growth speed the young is swapped for its adult form once its age
        // times the speed passes the grow time. Returns false when the game's own growth
        // should run.
        public static bool GrowUp(Growup growup)
        {
            int speed = Plugin.GrowUpSpeed.Value;
            // False lets the game's own growth run.
            if (speed <= 1) { return false; }
            // True also keeps the game's growth from running on clients that do not own the
            // creature.
            if (growup.m_nview == null || !growup.m_nview.IsValid() || !growup.m_nview.IsOwner() || growup.m_baseAI == null) { return true; }

            // With m_growTime 3000 and a speed of 3, the swap happens once the young is older than
            // 1000 s.
            if (growup.m_baseAI.GetTimeSinceSpawned().TotalSeconds * speed <= growup.m_growTime) { return true; }

            Character old = growup.GetComponent<Character>();
            GameObject adult = Object.Instantiate(growup.GetPrefab(), growup.transform.position, growup.transform.rotation);
            try
            {
                Character grown = adult.GetComponent<Character>();
                if (old != null && grown != null)
                {
                    if (growup.m_inheritTame) { grown.SetTamed(old.IsTamed()); }
                    grown.SetLevel(old.GetLevel());
                }
            }
            catch
            {
                // If copying tame state or level throws, the new adult is destroyed and the
                // exception rethrown, so no adult is left beside the young.
                ZNetScene.instance.Destroy(adult);
                throw;
            }
            // The young is removed only after the adult was set up.
            growup.m_nview.Destroy();
            return true;
        }

        // Shrinks how far an untamed creature that is being tamed notices players, by the
        // configured percentage.
        public static float DetectionScale(BaseAI ai, Character target)
        {
            float percent = Plugin.TamingDetectionRange.Value;
            // 100 or more leaves detection as it is, and only player targets are scaled.
            if (percent >= 100f || target == null || !target.IsPlayer()) { return 1f; }

            Character character = ai.m_character;
            if (character == null || character.IsTamed()) { return 1f; }
            Tameable tameable = character.GetComponent<Tameable>();
            // Applies only once taming has started, meaning time remaining is below the full
            // taming time.
            if (tameable == null || tameable.GetRemainingTime() >= tameable.m_tamingTime) { return 1f; }

            // A setting of 40 gives 0.4; the clamp keeps the factor between 0 and 1.
            return Mathf.Clamp01(percent / 100f);
        }

        // Tamed creatures that follow no one and cannot be unsummoned stay passive when the
        // option is on.
        public static bool IsPassive(MonsterAI ai)
        {
            if (!Plugin.PassiveTamed.Value) { return false; }
            if (ai.m_character == null || !ai.m_character.IsTamed()) { return false; }
            if (ai.GetFollowTarget() != null) { return false; }

            Tameable tameable = ai.m_character.GetComponent<Tameable>();
            // An unsummon distance of zero or less counts as unable to be unsummoned.
            return tameable != null && tameable.m_unsummonDistance <= 0f;
        }
    }
}
