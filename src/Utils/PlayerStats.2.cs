/*
 * Defines the player stats page as static data: each section lists rows whose icon, value and
 * breakdown are delegates that the page evaluates against a player when it renders. Life counters
 * live in StatCounters under string keys. Vanilla totals come from the player profile. When the
 * player dies, RecordDeath copies the live counters into the previous-life keys, clears them, and
 * stores the skill levels in a shared static field. RecordSkillLoss must run after that, once the
 * respawn penalty has been applied; it compares the levels, writes the per-skill drops and then
 * clears the field. Enemy trophy icons are found by scanning the scene prefabs and are cached in a
 * static dictionary.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimPureQoLModPack.Utils;

/// <summary>
/// All stats shown on the player stats page: defines every section and row (label, description
/// and formatters), plus the death-tracking counters behind them. The page renders whatever is
/// defined here, so adding a stat only means adding a row.
/// </summary>
public static class PlayerStats
{
    /// <summary>
    /// These are the StatCounters keys used below. RecordDeath moves the three live keys into their
    /// PrevLife counterparts.
    /// </summary>
    public const string KillsSinceDeath = "kills_since_death"; // group: killer prefab
    public const string SkillUpsSinceDeath = "skillups_since_death"; // group: skill name
    public const string SecondsAliveSinceDeath = "seconds_alive_since_death";
    public const string PrevLifeKills = "prev_life_kills"; // group: killer prefab
    public const string PrevLifeSkillUps = "prev_life_skillups"; // group: skill name
    public const string PrevLifeDays = "prev_life_days";
    public const string PrevLifeSeconds = "prev_life_seconds";
    /// <summary>
    /// RecordSkillLoss writes the total under this key and each skill's drop under this key plus a
    /// colon and the skill name. It is not in ResetOnDeath, so it survives a death that costs
    /// nothing.
    /// </summary>
    public const string LastDeathSkillLoss = "last_death_skill_loss"; // group: skill name

    // Counters reset on every death: this life's live counters.
    public static readonly string[] ResetOnDeath =
        [KillsSinceDeath, SkillUpsSinceDeath, SecondsAliveSinceDeath];

    /// <summary>The stats page, in display order.</summary>
    public static readonly List<StatSection> Sections = [
        new StatSection
        {
            // This section has no HasData, so it is always shown. Its days row reads the vanilla
            // Days stat rather than a counter.
            TitleKey = "qol_stats_section_life",
            Stats =
            [
                new StatDefinition
                {
                    // Icon is a delegate, so ItemIcon only runs when the page calls it. It does
                    // not run at class initialization, when ObjectDB.instance may still be null
                    // and the icon would come back null.
                    LabelKey = "qol_stat_kills",
                    DescriptionKey = "qol_stat_kills_desc",
                    Icon = () => ItemIcon("TrophySkeleton"),
                    Value = player => Count(StatCounters.Get(player, KillsSinceDeath)),
                    Breakdown = player => Entries(
                        StatCounters.GetGroup(player, KillsSinceDeath), EnemyName, EnemyIcon)
                },
                new StatDefinition
                {
                    LabelKey = "qol_stat_skillups",
                    DescriptionKey = "qol_stat_skillups_desc",
                    Icon = () => PlayerStatsPanel.SkillsIcon,
                    Value = player => Count(StatCounters.Get(player, SkillUpsSinceDeath)),
                    Breakdown = player => Entries(
                        StatCounters.GetGroup(player, SkillUpsSinceDeath), SkillName,
                        skill => SkillIcon(player, skill))
                },
                new StatDefinition
                {
                    LabelKey = "qol_stat_days",
                    DescriptionKey = "qol_stat_days_desc",
                    Icon = () => StatusEffectIcon(SEMan.s_statusEffectRested),
                    Value = player => Count(VanillaStat(PlayerStatType.Days))
                },
                new StatDefinition
                {
                    LabelKey = "qol_stat_realtime",
                    DescriptionKey = "qol_stat_realtime_desc",
                    Icon = () => ItemIcon("Lantern"),
                    Value = player => FormatDuration(
                        StatCounters.Get(player, SecondsAliveSinceDeath))
                }
            ]
        },
        new StatSection
        {
            TitleKey = "qol_stats_section_prevlife",
            HasData = player => StatCounters.Has(player, PrevLifeSeconds),
            EmptyKey = "qol_stats_prevlife_empty",
            Stats =
            [
                new StatDefinition
                {
                    // This section reuses the life section's labels with previous-life
                    // descriptions. Its HasData checks PrevLifeSeconds, the key RecordDeath
                    // snapshots the alive time into.
                    LabelKey = "qol_stat_kills",
                    DescriptionKey = "qol_stat_prev_kills_desc",
                    Icon = () => ItemIcon("TrophySkeleton"),
                    Value = player => Count(StatCounters.Get(player, PrevLifeKills)),
                    Breakdown = player => Entries(
                        StatCounters.GetGroup(player, PrevLifeKills), EnemyName, EnemyIcon)
                },
                new StatDefinition
                {
                    LabelKey = "qol_stat_skillups",
                    DescriptionKey = "qol_stat_prev_skillups_desc",
                    Icon = () => PlayerStatsPanel.SkillsIcon,
                    Value = player => Count(StatCounters.Get(player, PrevLifeSkillUps)),
                    Breakdown = player => Entries(
                        StatCounters.GetGroup(player, PrevLifeSkillUps), SkillName,
                        skill => SkillIcon(player, skill))
                },
                new StatDefinition
                {
                    LabelKey = "qol_stat_days",
                    DescriptionKey = "qol_stat_prev_days_desc",
                    Icon = () => StatusEffectIcon(SEMan.s_statusEffectRested),
                    Value = player => Count(StatCounters.Get(player, PrevLifeDays))
                },
                new StatDefinition
                {
                    LabelKey = "qol_stat_realtime",
                    DescriptionKey = "qol_stat_prev_realtime_desc",
                    Icon = () => ItemIcon("Lantern"),
                    Value = player => FormatDuration(
                        StatCounters.Get(player, PrevLifeSeconds))
                }
            ]
        },
        new StatSection
        {
            TitleKey = "qol_stats_section_skillloss",
            HasData = player => StatCounters.Has(player, LastDeathSkillLoss),
            EmptyKey = "qol_stats_prevlife_empty",
            Stats =
            [
                new StatDefinition
                {
                    // The total comes from Loss: a drop below 0.05 shows as "0", and 2.34 shows as
                    // "-2.3". The breakdown lists the skills by largest drop first.
                    LabelKey = "qol_stat_skillloss",
                    DescriptionKey = "qol_stat_skillloss_desc",
                    Icon = () => PlayerStatsPanel.SkillsIcon,
                    Value = player => Loss(StatCounters.Get(player, LastDeathSkillLoss)),
                    AlwaysExpanded = true,
                    BreakdownEmptyKey = "qol_stat_skillloss_none",
                    Breakdown = player =>
                        from pair in StatCounters.GetGroup(player, LastDeathSkillLoss)
                            .OrderByDescending(pair => pair.Value)
                        select new StatEntry
                        {
                            // Entries is not used here because it formats values with Count, which
                            // would truncate a 0.8 loss to "0". Each row goes through Loss
                            // instead. There is no tie-break, so equal drops keep their group
                            // order.
                            Label = SkillName(pair.Key),
                            Value = Loss(pair.Value),
                            Icon = SkillIcon(player, pair.Key)
                        }
                }
            ]
        },
        new StatSection
        {
            TitleKey = "qol_stats_section_overall",
            Stats =
            [
                new StatDefinition
                {
                    // This section reads only the vanilla profile stats, not StatCounters. Kills
                    // adds enemy and boss kills together, and play time adds the in-base and
                    // out-of-base times, which FormatDuration treats as seconds.
                    LabelKey = "qol_stat_kills",
                    DescriptionKey = "qol_stat_kills_total_desc",
                    Icon = () => ItemIcon("TrophySkeleton"),
                    Value = player => Count(VanillaStat(PlayerStatType.EnemyKills)
                        + VanillaStat(PlayerStatType.BossKills)),
                    Breakdown = player => Entries(VanillaEnemyKills(), EnemyName, EnemyIcon)
                },
                new StatDefinition
                {
                    LabelKey = "qol_stat_deaths",
                    DescriptionKey = "qol_stat_deaths_desc",
                    Icon = () => Minimap.instance != null
                        ? Minimap.instance.GetSprite(Minimap.PinType.Death) : null,
                    Value = player => Count(VanillaStat(PlayerStatType.Deaths))
                },
                new StatDefinition
                {
                    LabelKey = "qol_stat_longestlife",
                    DescriptionKey = "qol_stat_longestlife_desc",
                    Icon = () => StatusEffectIcon(SEMan.s_statusEffectRested),
                    Value = player => Count(VanillaStat(PlayerStatType.LongestLife))
                },
                new StatDefinition
                {
                    LabelKey = "qol_stat_playtime",
                    DescriptionKey = "qol_stat_playtime_desc",
                    Icon = () => ItemIcon("Lantern"),
                    Value = player => FormatDuration(
                        VanillaStat(PlayerStatType.TimeInBase)
                        + VanillaStat(PlayerStatType.TimeOutOfBase))
                }
            ]
        }
    ];

    /// <summary>
    /// Moves the current life's counters into the previous-life slots and stores the day count
    /// as the previous life's days. Called when the player dies; the live counters are then
    /// reset and the skill levels at death are kept for <see cref="RecordSkillLoss"/>.
    /// </summary>
    public static void RecordDeath(Player player)
    {
        // The snapshots must come before the resets below; otherwise the previous-life slots would
        // receive the freshly cleared values.
        StatCounters.Snapshot(player, KillsSinceDeath, PrevLifeKills);
        StatCounters.Snapshot(player, SkillUpsSinceDeath, PrevLifeSkillUps);
        StatCounters.Snapshot(player, SecondsAliveSinceDeath, PrevLifeSeconds);
        // Days is a vanilla stat, so this stores whatever the profile reports at the moment of
        // death.
        StatCounters.Set(player, PrevLifeDays, VanillaStat(PlayerStatType.Days));

        // Only the three live keys are cleared. The previous-life keys and the skill-loss keys
        // keep their values.
        foreach (var key in ResetOnDeath)
            StatCounters.Reset(player, key);

        // This must be captured before the vanilla respawn reduction; otherwise RecordSkillLoss
        // would compare equal levels and record nothing.
        _levelsBeforeDeath = SkillLevels(player);
    }

    // Skill levels at the moment of death, so the respawn can work out what the death cost.
    private static Dictionary<string, float> _levelsBeforeDeath;

    /// <summary>
    /// Records the skills lost to the most recent death by comparing the skills' current levels
    /// against the levels recorded at death. Run after the vanilla respawn reduction, so the
    /// drop here is the one that was applied. The difference is rebuilt from scratch whenever
    /// any skill dropped, so it describes the last death that cost skill levels.
    /// </summary>
    public static void RecordSkillLoss(Player player)
    {
        // With no levels captured, for example when there was no prior RecordDeath or this is a
        // second call, there is nothing to compare.
        if(_levelsBeforeDeath == null)
            return;

        var levelsAfter = SkillLevels(player);
        var drops = new Dictionary<string, float>();
        foreach (var skill in _levelsBeforeDeath)
        {
            // A skill missing from the current list reads as 0, so its whole earlier level counts
            // as the drop.
            levelsAfter.TryGetValue(skill.Key, out var after);
            // For example, 25.4 before and 23.1 after gives a drop of 2.3. A skill that rose gives
            // a negative value, which the check below filters out.
            var drop = skill.Value - after;
            // The 0.01 threshold drops float noise, so an unchanged skill never appears in the
            // list.
            if(drop >= 0.01f)
                drops[skill.Key] = drop;
        }

        // The levels are cleared before the early return, so each death is compared only once.
        _levelsBeforeDeath = null;

        // If nothing dropped, the previous skill-loss entries stay as they are.
        if(drops.Count == 0)
            return;

        StatCounters.Reset(player, LastDeathSkillLoss);
        foreach (var drop in drops)
            StatCounters.Set(player, LastDeathSkillLoss + ":" + drop.Key, drop.Value);
        // The total is the sum of the recorded drops; drops of 2.3 and 1.5 store 3.8, shown as
        // "-3.8".
        StatCounters.Set(player, LastDeathSkillLoss, drops.Values.Sum());
    }

    /// <summary>
    /// Keys are SkillType names from ToString. SkillIcon parses them back with Enum.TryParse, and
    /// SkillName lowercases them into a localization token.
    /// </summary>
    private static Dictionary<string, float> SkillLevels(Player player)
    {
        var levels = new Dictionary<string, float>();
        foreach (var skill in player.GetSkills().GetSkillList())
            levels[skill.m_info.m_skill.ToString()] = skill.m_level;
        return levels;
    }

    /// <summary>
    /// The cast truncates toward zero, so 12.9 becomes "12" and -0.5 becomes "0".
    /// </summary>
    private static string Count(float value) => ((int)value).ToString();

    // Skill loss is fractional, so the totals keep one decimal.
    private static string Loss(float value) => value < 0.05f ? "0" : "-" + value.ToString("0.0");

    /// <summary>A vanilla lifetime stat tallied in the player's save (see PlayerStatType).</summary>
    private static float VanillaStat(PlayerStatType stat) =>
        Game.instance != null ? Game.instance.GetPlayerProfile()?.GetStat(stat) ?? 0f : 0f;

    /// <summary>Lifetime enemy kills by creature, per the vanilla stat tally; players excluded.</summary>
    private static IEnumerable<KeyValuePair<string, float>> VanillaEnemyKills()
    {
        // Without a game or profile, VanillaEnemyKills yields an empty sequence rather than
        // throwing.
        var stats = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
        if(stats == null || stats.m_playerStats == null || stats.m_playerStats.Length == 0)
            return [];

        // Only the first stats entry and its first enemy map are read. Keys must start with "$",
        // the token form EnemyName localizes, and counts of zero are skipped.
        return stats.m_playerStats[0].m_enemyStats[0]
            .Where(pair => pair.Key.StartsWith("$") && pair.Value > 0);
    }

    /// <summary>
    /// Seconds are truncated to whole numbers and negatives clamp to 0. For example, 93784 gives 1
    /// day, 2 hours, 3 minutes and 4 seconds, rendered via qol_time_dhm as "1", "2", "03".
    /// </summary>
    public static string FormatDuration(float seconds)
    {
        var total = Mathf.Max(0, (int)seconds);
        var days = total / 86400;
        var hours = total / 3600 % 24;
        var minutes = total / 60 % 60;
        var secs = total % 60;

        // Once days or hours are shown, the seconds are dropped; only times under an hour show
        // minutes and seconds, so 75 gives "1" and "15".
        if(days > 0)
            return ModLocalization.Get("qol_time_dhm", days.ToString(), hours.ToString(), minutes.ToString("00"));
        if(hours > 0)
            return ModLocalization.Get("qol_time_hm", hours.ToString(), minutes.ToString("00"));
        return ModLocalization.Get("qol_time_ms", minutes.ToString(), secs.ToString("00"));
    }

    // A counter group is a key → count map; sections turn those into expandable rows.
    private static IEnumerable<StatEntry> Entries(IEnumerable<KeyValuePair<string, float>> counts,
        System.Func<string, string> label, System.Func<string, Sprite> icon) =>
        from item in (
            from pair in counts
            select new { pair.Key, pair.Value, Label = label(pair.Key) })
            .OrderByDescending(item => item.Value)
            .ThenBy(item => item.Label)
        select new StatEntry { Label = item.Label, Value = Count(item.Value), Icon = icon(item.Key) };

    /// <summary>
    /// The skill key becomes a token such as "$skill_" followed by the lowercased enum name.
    /// </summary>
    private static string SkillName(string skill) => Localization.instance.Localize("$skill_" + skill.ToLower());

    private static string EnemyName(string enemy) => Localization.instance.Localize(enemy);

    private static Sprite SkillIcon(Player player, string skill)
    {
        // A null player or a name that is not a SkillType yields no icon.
        if(player == null || !System.Enum.TryParse(skill, out Skills.SkillType type))
            return null;
        var def = player.GetSkills().GetSkillDef(type);
        return def != null ? def.m_icon : null;
    }

    /// <summary>
    /// The cache is shared across every page build, and nothing in this class removes entries from
    /// it, including stored nulls.
    /// </summary>
    private static readonly Dictionary<string, Sprite> EnemyIcons = [];

    /// <summary>
    /// A creature's trophy, from the cached prefab so it needs no live creature. Lookups are
    /// memoized per name, negatives included, so rebuilding the page doesn't rescan the prefab
    /// list every time.
    /// </summary>
    private static Sprite EnemyIcon(string enemyName)
    {
        // A cached null also returns here, so a creature without a trophy is scanned only once.
        if(EnemyIcons.TryGetValue(enemyName, out var cached))
            return cached;

        // When the scene is not loaded, the method returns null without caching, so a later call
        // can retry the lookup.
        if(ZNetScene.instance == null)
            return null;

        Sprite icon = null;
        // The first prefab whose Character name matches and whose drops include a trophy wins. A
        // match without a trophy lets the scan continue to later prefabs.
        foreach (var prefab in ZNetScene.instance.m_prefabs)
        {
            var character = prefab != null ? prefab.GetComponent<Character>() : null;
            if(character == null || character.m_name != enemyName)
                continue;

            var characterDrop = prefab.GetComponent<CharacterDrop>();
            if(characterDrop == null)
                continue;

            foreach (var drop in characterDrop.m_drops)
            {
                var itemDrop = drop.m_prefab != null ? drop.m_prefab.GetComponent<ItemDrop>() : null;
                if(itemDrop != null && itemDrop.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy)
                {
                    icon = itemDrop.m_itemData.GetIcon();
                    break;
                }
            }
            // The inner break only leaves the drop loop, so this check stops the prefab scan once
            // an icon is found.
            if(icon != null)
                break;
        }

        EnemyIcons[enemyName] = icon;
        return icon;
    }

    private static Sprite ItemIcon(string prefabName)
    {
        // ItemIcon returns null if ObjectDB is not loaded, the prefab is unknown or it has no
        // ItemDrop.
        var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
        var item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        return item != null ? item.m_itemData.GetIcon() : null;
    }

    private static Sprite StatusEffectIcon(int nameHash)
    {
        // StatusEffectIcon returns null if ObjectDB is not loaded or no status effect matches the
        // hash.
        var effect = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(nameHash) : null;
        return effect != null ? effect.m_icon : null;
    }
}
