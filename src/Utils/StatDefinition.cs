/*
 * Describes a panel row through localization keys and delegates. Icon, value and breakdown are
 * worked out from the player each time they are invoked, not stored.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ValheimPureQoLModPack.Utils;

/// <summary>One row in the stats panel: a stat with its display label and value.</summary>
public class StatDefinition
{
    public string LabelKey;
    public string DescriptionKey;
    /// <summary>
    /// The icon delegates in PlayerStats return null when the game object they read from is
    /// missing.
    /// </summary>
    public Func<Sprite> Icon;
    public Func<Player, string> Value;
    /// <summary>Per-row expandable breakdown a stat can provide. Null for stats that have none.</summary>
    public Func<Player, IEnumerable<StatEntry>> Breakdown;
    /// <summary>Loc key for the message shown when the breakdown is empty.</summary>
    public string BreakdownEmptyKey = "qol_stat_none";
    /// <summary>Show the breakdown automatically instead of requiring the row to be expanded.</summary>
    public bool AlwaysExpanded;
}
