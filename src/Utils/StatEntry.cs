/*
 * One breakdown row, holding a label, display value and icon.
 */
using UnityEngine;

namespace ValheimPureQoLModPack.Utils;

public class StatEntry
{
    public string Label;
    public string Value;
    public Sprite Icon;
}
