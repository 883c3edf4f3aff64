/*
 * The choices of the plug-in's enum settings, in the order their descriptions list them.
 */
namespace ValheimPureQoLModPack.Utils
{
    /// <summary>How items are kept out of Quick Stack (QuickStackMode).</summary>
    public enum QuickStackMode { LockedSlots, LockedItems, HoveredItem }

    /// <summary>Where the tracked skills show (SkillTrackerPosition).</summary>
    public enum SkillTrackerPosition { AboveStaminaBars, LeftSide }

    /// <summary>Which portals carts, tamed creatures and summons can go through.</summary>
    public enum PortalPassMode { Off, StonePortals, AllPortals }

    /// <summary>Normal day/night cycle, always day (noon) or always night (midnight).</summary>
    public enum TimeOfDayMode { Normal, AlwaysDay, AlwaysNight }

    /// <summary>The forced weather; Normal leaves the game's own.</summary>
    public enum WeatherMode { Normal, Clear, LightRain, Rain, Thunderstorm, Snow, Snowstorm, Misty }
}
