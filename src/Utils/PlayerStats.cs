/*
 * Defines the stats panel's sections as static data, along with the counter bookkeeping that runs
 * at each death. Rows read either per-player counters through StatCounters or the game profile's
 * first stats set. They format the result as whole numbers, durations or skill losses. At death,
 * ReadBeforeDeath must capture days and skill levels first. RecordDeath then copies the
 * since-death counters into previous-life keys, resets those counters, and records per-skill
 * losses. Breakdowns are sorted by value, largest first, with icons taken from items, status
 * effects, skill definitions or cached enemy trophies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimPureQoLModPack.Utils;

/// <summary>Data and display helpers behind the stats panel.</summary>
public static class PlayerStats
{
    // Keys used in StatCounters.
    public const string KillsSinceDeath = "kills_since_death";
    public const string SkillUpsSinceDeath = "skillups_since_death";
    public const string SecondsAliveSinceDeath = "seconds_alive_since_death";
    /// <summary>
    /// The four prev-life keys are written only by RecordDeath, from the current-life counters and
    /// the captured day count.
    /// </summary>
    public const string PrevLifeKills = "prev_life_kills";
    public const string PrevLifeSkillUps = "prev_life_skillups";
    public const string PrevLifeDays = "prev_life_days";
    public const string PrevLifeSeconds = "prev_life_seconds";
    /// <summary>
    /// RecordSkillLoss stores the total under this key and each skill under this key plus ":" plus
    /// the skill's enum name.
    /// </summary>
    public const string LastDeathSkillLoss = "last_death_skill_loss";

    /// <summary>
    /// Maps an enemy name to its trophy sprite. A null value marks a name already searched without
    /// a result.
    /// </summary>
    private static readonly Dictionary<string, Sprite> EnemyIcons = new Dictionary<string, Sprite>();

    /// <summary>
    /// These are the three current-life counters that RecordDeath clears after snapshotting them
    /// into their prev-life keys.
    /// </summary>
    public static readonly string[] ResetOnDeath = { KillsSinceDeath, SkillUpsSinceDeath, SecondsAliveSinceDeath };

    /// <summary>
    /// Tab contents. Sections with HasData are skipped when it returns false for the local player.
    /// </summary>
    public static readonly List<StatSection> Sections = new List<StatSection>
    {
        new StatSection
        {
            // Current life. Kills, skill-ups and real time come from the since-death counters,
            // while days comes from the profile's Days stat.
            TitleKey = "qol_stats_section_life",
            Stats = new List<StatDefinition>
            {
                new StatDefinition
                {
                    LabelKey = "qol_stat_kills",
                    DescriptionKey = "qol_stat_kills_desc",
                    Icon = () => ItemIcon("TrophySkeleton"),
                    Value = player => Count(StatCounters.Get(player, KillsSinceDeath)),
                    Breakdown = player => Entries(StatCounters.GetGroup(player, KillsSinceDeath), EnemyName, EnemyIcon),
                },
                new StatDefinition
                {
                    LabelKey = "qol_stat_skillups",
                    DescriptionKey = "qol_stat_skillups_desc",
                    Icon = () => PlayerStatsPanel.SkillsIcon,
                    Value = player => Count(StatCounters.Get(player, SkillUpsSinceDeath)),
                    Breakdown = player => Entries(StatCounters.GetGroup(player, SkillUpsSinceDeath), SkillName,
                        skill => SkillIcon(player, skill)),
                },
                new StatDefinition
                {
                    LabelKey = "qol_stat_days",
                    DescriptionKey = "qol_stat_days_desc",
                    Icon = () => StatusEffectIcon(SEMan.s_statusEffectRested),
                    Value = player => Count(VanillaStat(PlayerStatType.Days)),
                },
                new StatDefinition
                {
                    LabelKey = "qol_stat_realtime",
                    DescriptionKey = "qol_stat_realtime_desc",
                    Icon = () => ItemIcon("Lantern"),
                    Value = player => FormatDuration(StatCounters.Get(player, SecondsAliveSinceDeath)),
                },
            },
        },
        new StatSection
        {
            TitleKey = "qol_stats_section_prevlife",
            HasData = player => StatCounters.Has(player, PrevLifeSeconds),
            EmptyKey = "qol_stats_prevlife_empty",
            Stats = new List<StatDefinition>
            {
                new StatDefinition
                {
                    // The previous-life section appears only once PrevLifeSeconds has been stored,
                    // which first happens at a recorded death. It shows the values snapshotted
                    // then.
                    LabelKey = "qol_stat_kills",
                    DescriptionKey = "qol_stat_prev_kills_desc",
                    Icon = () => ItemIcon("TrophySkeleton"),
                    Value = player => Count(StatCounters.Get(player, PrevLifeKills)),
                    Breakdown = player => Entries(StatCounters.GetGroup(player, PrevLifeKills), EnemyName, EnemyIcon),
                },
                new StatDefinition
                {
                    LabelKey = "qol_stat_skillups",
                    DescriptionKey = "qol_stat_prev_skillups_desc",
                    Icon = () => PlayerStatsPanel.SkillsIcon,
                    Value = player => Count(StatCounters.Get(player, PrevLifeSkillUps)),
                    Breakdown = player => Entries(StatCounters.GetGroup(player, PrevLifeSkillUps), SkillName,
                        skill => SkillIcon(player, skill)),
                },
                new StatDefinition
                {
                    LabelKey = "qol_stat_days",
                    DescriptionKey = "qol_stat_prev_days_desc",
                    Icon = () => StatusEffectIcon(SEMan.s_statusEffectRested),
                    Value = player => Count(StatCounters.Get(player, PrevLifeDays)),
                },
                new StatDefinition
                {
                    LabelKey = "qol_stat_realtime",
                    DescriptionKey = "qol_stat_prev_realtime_desc",
                    Icon = () => ItemIcon("Lantern"),
                    Value = player => FormatDuration(StatCounters.Get(player, PrevLifeSeconds)),
                },
            },
        },
        new StatSection
        {
            TitleKey = "qol_stats_section_skillloss",
            HasData = player => StatCounters.Has(player, LastDeathSkillLoss),
            EmptyKey = "qol_stats_prevlife_empty",
            Stats = new List<StatDefinition>
            {
                new StatDefinition
                {
                    // The breakdown lists skills by largest loss first. It is shown without
                    // expanding the row and has its own empty message.
                    LabelKey = "qol_stat_skillloss",
                    DescriptionKey = "qol_stat_skillloss_desc",
                    Icon = () => PlayerStatsPanel.SkillsIcon,
                    Value = player => Loss(StatCounters.Get(player, LastDeathSkillLoss)),
                    AlwaysExpanded = true,
                    BreakdownEmptyKey = "qol_stat_skillloss_none",
                    Breakdown = player => StatCounters.GetGroup(player, LastDeathSkillLoss)
                        .OrderByDescending(pair => pair.Value)
                        .Select(pair => new StatEntry
                        {
                            Label = SkillName(pair.Key),
                            Value = Loss(pair.Value),
                            Icon = SkillIcon(player, pair.Key),
                        }),
                },
            },
        },
        new StatSection
        {
            TitleKey = "qol_stats_section_overall",
            Stats = new List<StatDefinition>
            {
                new StatDefinition
                {
                    // The overall kill total adds enemy and player kills. Its breakdown lists only
                    // "$"-token enemies with kills above zero.
                    LabelKey = "qol_stat_kills",
                    DescriptionKey = "qol_stat_kills_total_desc",
                    Icon = () => ItemIcon("TrophySkeleton"),
                    Value = _ => Count(VanillaStat(PlayerStatType.EnemyKills) +
                                       VanillaStat(PlayerStatType.PlayerKills)),
                    Breakdown = _ => Entries(VanillaEnemyKills(), EnemyName, EnemyIcon),
                },
                new StatDefinition
                {
                    LabelKey = "qol_stat_deaths",
                    DescriptionKey = "qol_stat_deaths_desc",
                    Icon = () => Minimap.instance == null ? null : Minimap.instance.GetSprite(Minimap.PinType.Death),
                    Value = _ => Count(VanillaStat(PlayerStatType.Deaths)),
                },
                new StatDefinition
                {
                    LabelKey = "qol_stat_longestlife",
                    DescriptionKey = "qol_stat_longestlife_desc",
                    Icon = () => StatusEffectIcon(SEMan.s_statusEffectRested),
                    Value = _ => Count(Mathf.Max(VanillaStat(PlayerStatType.LongestLife),
                        VanillaStat(PlayerStatType.Days))),
                },
                new StatDefinition
                {
                    LabelKey = "qol_stat_playtime",
                    DescriptionKey = "qol_stat_playtime_desc",
                    Icon = () => ItemIcon("Lantern"),
                    Value = _ =>
                        FormatDuration(VanillaStat(PlayerStatType.TimeInBase) +
                                       VanillaStat(PlayerStatType.TimeOutOfBase)),
                },
            },
        },
    };

    /// <summary>Values read just before a death is processed.</summary>
    public class BeforeDeath
    {
        /// <summary>
        /// The day count taken from the profile before the death is handled. RecordDeath stores it
        /// as the previous life's days.
        /// </summary>
        public float Days;
        /// <summary>
        /// Skill levels keyed by the skill type's enum name, as produced by SkillLevels.
        /// </summary>
        public Dictionary<string, float> Levels;
    }

    /// <summary>
    /// This must run before the death's skill loss is applied. Otherwise Levels would already hold
    /// the reduced values and no loss would be found.
    /// </summary>
    public static BeforeDeath ReadBeforeDeath(Player player) => new BeforeDeath
    {
        Days = VanillaStat(PlayerStatType.Days),
        Levels = SkillLevels(player),
    };

    /// <summary>
    /// Snapshots have to happen before the resets below, or the prev-life keys would receive the
    /// cleared values. Days comes from the captured value, not from a fresh read.
    /// </summary>
    public static void RecordDeath(Player player, BeforeDeath before)
    {
        StatCounters.Snapshot(player, KillsSinceDeath, PrevLifeKills);
        StatCounters.Snapshot(player, SkillUpsSinceDeath, PrevLifeSkillUps);
        StatCounters.Snapshot(player, SecondsAliveSinceDeath, PrevLifeSeconds);
        StatCounters.Set(player, PrevLifeDays, before.Days);

        foreach (var key in ResetOnDeath)
            StatCounters.Reset(player, key);

        RecordSkillLoss(player, before.Levels);
    }

    // Compares the levels taken before the death with the current ones.
    private static void RecordSkillLoss(Player player, Dictionary<string, float> levelsBefore)
    {
        // A skill missing from the current list leaves now at 0 through TryGetValue, so its whole
        // earlier level counts as lost.
        var after = SkillLevels(player);

        var losses = new Dictionary<string, float>();
        foreach (var pair in levelsBefore)
        {
            after.TryGetValue(pair.Key, out var now);
            var lost = pair.Value - now;
            // Gains give a negative difference and changes under 0.01 are treated as noise; both
            // are skipped. Going from 20.0 to 19.0, for example, records 1.0.
            if (lost >= 0.01f) losses[pair.Key] = lost;
        }

        // A death that cost no skill leaves the last recorded loss in place.
        if (losses.Count == 0) return;

        // Clear the previous death's entries before recording this one.
        StatCounters.Reset(player, LastDeathSkillLoss);
        // Entries take the form "last_death_skill_loss:Swords", which matches the group read back
        // by the skill-loss breakdown.
        foreach (var pair in losses)
            StatCounters.Set(player, LastDeathSkillLoss + ":" + pair.Key, pair.Value);
        // The total is the sum of the per-skill losses. Losses of 1.0 and 0.5 give 1.5, which Loss
        // shows as "-1.5".
        StatCounters.Set(player, LastDeathSkillLoss, losses.Values.Sum());
    }

    private static Dictionary<string, float> SkillLevels(Player player)
    {
        var levels = new Dictionary<string, float>();
        var skills = player.GetSkills();
        foreach (var skill in skills.GetSkillList())
            levels[skill.m_info.m_skill.ToString()] = skill.m_level;
        return levels;
    }

    /// <summary>Stats that only ever count whole events read without decimals.</summary>
    private static string Count(float value) => ((int)value).ToString();

    /// <summary>Losses below 0.05 read as "0" rather than "-0.0".</summary>
    private static string Loss(float value) => value < 0.05f ? "0" : "-" + value.ToString("0.0");

    private static PlayerProfile.PlayerStats AllPlay()
    {
        // This returns null when no game or profile exists or the profile holds no stats sets, so
        // every caller falls back to zero or an empty list.
        var profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
        var play = 0;
        return profile == null || profile.m_playerStats == null || profile.m_playerStats.Length <= play
            ? null
            : profile.m_playerStats[play];
    }

    /// <summary>Reads one stat from the profile's first stats set, or 0 when missing.</summary>
    private static float VanillaStat(PlayerStatType stat)
    {
        var stats = AllPlay();
        return stats == null || !stats.m_stats.TryGetValue(stat, out var value) ? 0f : value;
    }

    /// <summary>The profile's enemy-kill table, limited to localization-token ids with kills above zero.</summary>
    private static IEnumerable<KeyValuePair<string, float>> VanillaEnemyKills()
    {
        var stats = AllPlay();
        return stats == null
            ? Enumerable.Empty<KeyValuePair<string, float>>()
            : stats.m_enemyStats[0].Where(pair => pair.Key.StartsWith("$") && pair.Value > 0f);
    }

    /// <summary>Builds breakdown rows for one group of counters, most frequent first.</summary>
    private static IEnumerable<StatEntry> Entries(IEnumerable<KeyValuePair<string, float>> counts,
        Func<string, string> label, Func<string, Sprite> icon) =>
        counts.Select(pair => new { Key = pair.Key, Value = pair.Value, Label = label(pair.Key) })
            .OrderByDescending(item => item.Value)
            .ThenBy(item => item.Label)
            .Select(item => new StatEntry { Label = item.Label, Value = Count(item.Value), Icon = icon(item.Key) });

    /// <summary>
    /// Kill keys are "$" tokens, so localizing turns them into display names. The same key is used
    /// to find the enemy's icon.
    /// </summary>
    private static string EnemyName(string enemy) => Localization.instance.Localize(enemy);

    public static string FormatDuration(float seconds)
    {
        // Negative input clamps to 0 and fractions are dropped. Seconds are shown only below one
        // hour, and minutes always have two digits once hours appear.
        var s = Mathf.Max(0, (int)seconds);
        var days = s / 86400;
        var hours = s / 3600 % 24;
        var minutes = s / 60 % 60;
        var secs = s % 60;
        // For example, 90061 seconds is 1 day, 1 hour and 1 minute, passed as "1", "1", "01". 3725
        // seconds gives "1" and "02" to the hours-minutes format.
        if (days > 0) return ModLocalization.Get("qol_time_dhm", days.ToString(), hours.ToString(), minutes.ToString("00"));
        if (hours > 0) return ModLocalization.Get("qol_time_hm", hours.ToString(), minutes.ToString("00"));
        return ModLocalization.Get("qol_time_ms", minutes.ToString(), secs.ToString("00"));
    }

    /// <summary>
    /// This builds the skill token from the lowercased enum name, so "Swords" becomes
    /// "$skill_swords".
    /// </summary>
    private static string SkillName(string skill) => Localization.instance.Localize($"$skill_{skill.ToLower()}");

    private static Sprite SkillIcon(Player player, string skill)
    {
        // Names that do not parse as a skill type get no icon.
        if (player == null || !Enum.TryParse(skill, out Skills.SkillType type)) return null;
        return player.GetSkills().GetSkillDef(type)?.m_icon;
    }

    /// <summary>Trophy icon for an enemy, looked up from the enemy's drops and cached by name.</summary>
    private static Sprite EnemyIcon(string enemyName)
    {
        // A cached null also returns here, so a name that found no trophy is not searched again.
        if (EnemyIcons.TryGetValue(enemyName, out var cached)) return cached;
        // Without a scene the result is not cached, so a later call can still search.
        if (ZNetScene.instance == null) return null;

        Sprite result = null;
        // This scans every prefab in turn. The first character with a matching name and a trophy
        // among its drops supplies the icon.
        foreach (var prefab in ZNetScene.instance.m_prefabs)
        {
            var character = prefab == null ? null : prefab.GetComponent<Character>();
            if (character == null || character.m_name != enemyName) continue;

            var drop = prefab.GetComponent<CharacterDrop>();
            if (drop == null) continue;

            foreach (var entry in drop.m_drops)
            {
                var item = entry.m_prefab == null ? null : entry.m_prefab.GetComponent<ItemDrop>();
                if (item == null || item.m_itemData.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Trophy)
                    continue;
                result = item.m_itemData.GetIcon();
                break;
            }

            if (result != null) break;
        }

        EnemyIcons[enemyName] = result;   // misses are cached too
        return result;
    }

    private static Sprite ItemIcon(string prefabName)
    {
        // Returns null when the object database is not loaded or the item has no ItemDrop.
        var prefab = ObjectDB.instance == null ? null : ObjectDB.instance.GetItemPrefab(prefabName);
        var item = prefab == null ? null : prefab.GetComponent<ItemDrop>();
        return item == null ? null : item.m_itemData.GetIcon();
    }

    private static Sprite StatusEffectIcon(int nameHash)
    {
        // Returns null when the object database is not loaded or no status effect matches the
        // hash.
        var se = ObjectDB.instance == null ? null : ObjectDB.instance.GetStatusEffect(nameHash);
        return se == null ? null : se.m_icon;
    }
}
