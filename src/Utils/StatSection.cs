/*
 * Groups stat rows under a localized title. In PlayerStats, every section that sets HasData also
 * sets EmptyKey.
 */
using System;
using System.Collections.Generic;

namespace ValheimPureQoLModPack.Utils;

public class StatSection
{
    public string TitleKey;
    public List<StatDefinition> Stats;
    /// <summary>When set, the section only shows if this returns true for the local player.</summary>
    public Func<Player, bool> HasData;
    public string EmptyKey;
}
