using System;
using System.Collections.Generic;
using UnityEngine;

namespace ValheimPureQoLModPack.Utils
{
    // One numeric stat: a label, the current value and an optional breakdown (each item with
    // its own value). The data window writes them out as received -- the class carries no
    // display logic.
    public class StatDefinition
    {
        /// <summary>
        /// Keys are localization keys, not display text.
        /// </summary>
        public string LabelKey;
        // The description text; none when null/empty
        public string DescriptionKey;
        public Func<Sprite> Icon; // null: no image
        public Func<Player, string> Value;
        // The items that make up the value
        public Func<Player, IEnumerable<StatEntry>> Breakdown;
        /// <summary>
        /// Text shown when the breakdown yields no items.
        /// </summary>
        public string BreakdownEmptyKey = "qol_stat_none";
        // The breakdown stays open
        public bool AlwaysExpanded;
    }

    public class StatEntry
    {
        public string Label;
        public string Value;
        public Sprite Icon;
    }

    // One group of the data window: its title, its stats, a check whether the player has
    // data for it, and its empty text.
    public class StatSection
    {
        public string TitleKey;
        public List<StatDefinition> Stats;
        /// <summary>
        /// When false the group shows the EmptyKey text instead of its stats.
        /// </summary>
        public Func<Player, bool> HasData;
        public string EmptyKey;
    }
}
