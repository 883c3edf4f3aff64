/*
 * Builds the plugin's whole settings file at load and decides which game patches are applied.
 * Awake first snapshots the saved values that no bound entry has claimed yet. It then binds every
 * setting into numbered sections and subscribes change handlers for coal capacity, fermentation
 * and appearance. After all binds, it copies values stored under older section or key names into
 * the current entries, drops retired ones and saves the file. Finally it applies Harmony patches
 * one type at a time, either just three types when Enabled is off or every type in the assembly,
 * and registers the translated texts; OnDestroy removes the patches again.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using static ValheimPureQoLModPack.Patches.EquipmentSlotsPatches;
using ValheimPureQoLModPack.Patches.SettingsPatches;
using ValheimPureQoLModPack.Patches;
using ValheimPureQoLModPack.Utils;

namespace ValheimPureQoLModPack;

/// <summary>
/// BepInEx loads this class and runs it as a Unity component, calling Awake once at load. The
/// attribute takes the three constants below as the plugin's identity.
/// </summary>
[BepInPlugin(PluginGUID, PluginName, PluginVersion)]
public class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Serves as both the BepInEx plugin id and the id of the Harmony instance in _harmony, so
    /// changing it gives both a new id at once.
    /// </summary>
    public const string PluginGUID    = "com.dralenor.valheimpureqolmodpack";
    public const string PluginName    = "ValheimPureQoLModPack";
    /// <summary>
    /// Apart from the attribute, this value is used only in the startup log lines at the end of
    /// Awake.
    /// </summary>
    public const string PluginVersion = "1.3.1";

    /// <summary>
    /// Awake sets this first thing. Until then it is null despite the null! initializer, which only
    /// silences nullable warnings, so reading Instance or Log earlier throws a
    /// NullReferenceException.
    /// </summary>
    public static Plugin Instance { get; private set; } = null!;
    /// <summary>
    /// Forwards to the plugin's own BepInEx logger, whose source carries the plugin name. It
    /// depends on Instance already being set.
    /// </summary>
    public static BepInEx.Logging.ManualLogSource Log => Instance.Logger;

    /// <summary>
    /// Each ConfigEntry property below is assigned in Awake through Config.Bind and can only be
    /// read from outside. Awake reads ModEnabled once to pick the patch set, so switching it later
    /// adds or removes no patches. A later change only reaches the SettingChanged handlers
    /// subscribed to it for coal capacity, fermentation and appearance.
    /// </summary>
    public static ConfigEntry<bool> ModEnabled { get; private set; } = null!;
    public static ConfigEntry<float> ZoomOutOnFoot { get; private set; } = null!;
    public static ConfigEntry<float> ZoomOutMounted { get; private set; } = null!;
    public static ConfigEntry<float> ZoomOutBoat { get; private set; } = null!;
    public static ConfigEntry<bool> EquipmentInWater { get; private set; } = null!;
    public static ConfigEntry<bool> BatchDepositEnabled { get; private set; } = null!;
    public static ConfigEntry<KeyCode> BatchModifierKey { get; private set; } = null!;
    public static ConfigEntry<bool> ShowTooltipHint { get; private set; } = null!;
    public static ConfigEntry<bool> AutoPullFromChests { get; private set; } = null!;
    public static ConfigEntry<float> AutoPullRange { get; private set; } = null!;
    public static ConfigEntry<int> SmelterCoalCapacity { get; private set; } = null!;
    public static ConfigEntry<int> FermentationSpeed { get; private set; } = null!;
    public static ConfigEntry<bool> FermenterPreview { get; private set; } = null!;
    public static ConfigEntry<bool> QuickStackEnabled { get; private set; } = null!;
    public static ConfigEntry<float> QuickStackRange { get; private set; } = null!;
    public static ConfigEntry<bool> QuickStackOnlyExistingStacks { get; private set; } = null!;
    /// <summary>
    /// The property has the same name as the enum it holds. As a type argument the name resolves to
    /// the enum, but in expression code inside this class the bare name means this property.
    /// </summary>
    public static ConfigEntry<QuickStackMode> QuickStackMode { get; private set; } = null!;
    public static ConfigEntry<KeyCode> QuickStackLockKey { get; private set; } = null!;
    public static ConfigEntry<bool> SortEnabled { get; private set; } = null!;
    public static ConfigEntry<bool> RestockEnabled { get; private set; } = null!;
    public static ConfigEntry<bool> TrashEnabled { get; private set; } = null!;
    public static ConfigEntry<bool> EquipmentSlots { get; private set; } = null!;
    public static ConfigEntry<bool> AppearanceSlots { get; private set; } = null!;
    public static ConfigEntry<bool> AppearanceWeightless { get; private set; } = null!;
    public static ConfigEntry<bool> HideHelmet { get; private set; } = null!;
    public static ConfigEntry<bool> HideChest { get; private set; } = null!;
    public static ConfigEntry<bool> HideLegs { get; private set; } = null!;
    public static ConfigEntry<bool> HideCape { get; private set; } = null!;
    public static ConfigEntry<float> RestockRange { get; private set; } = null!;
    public static ConfigEntry<KeyCode> QuickStackKey { get; private set; } = null!;
    public static ConfigEntry<KeyCode> RestockKey { get; private set; } = null!;
    public static ConfigEntry<KeyCode> SortKey { get; private set; } = null!;
    public static ConfigEntry<bool> CraftingQueueEnabled { get; private set; } = null!;
    public static ConfigEntry<float> QueueButtonOffsetX { get; private set; } = null!;
    public static ConfigEntry<float> QueueButtonOffsetY { get; private set; } = null!;
    public static ConfigEntry<bool> CraftingSearchEnabled { get; private set; } = null!;
    public static ConfigEntry<bool> RepairAll { get; private set; } = null!;
    public static ConfigEntry<bool> NoArmorWear { get; private set; } = null!;
    public static ConfigEntry<bool> NoToolWear { get; private set; } = null!;
    public static ConfigEntry<bool> NoWeaponWear { get; private set; } = null!;
    public static ConfigEntry<bool> StickyAttack { get; private set; } = null!;
    public static ConfigEntry<bool> StickyBlock { get; private set; } = null!;
    public static ConfigEntry<bool> ParryHint { get; private set; } = null!;
    public static ConfigEntry<KeyCode> StickyModifierKey { get; private set; } = null!;
    public static ConfigEntry<bool> PlayerStatsEnabled { get; private set; } = null!;
    public static ConfigEntry<bool> DetailedSkills { get; private set; } = null!;
    /// <summary>
    /// Same name clash as QuickStackMode: in Awake the default has to be spelled
    /// Utils.SkillTrackerPosition to reach the enum rather than this property.
    /// </summary>
    public static ConfigEntry<SkillTrackerPosition> SkillTrackerPosition { get; private set; } = null!;
    public static ConfigEntry<float> SkillTrackerOffsetX { get; private set; } = null!;
    public static ConfigEntry<float> SkillTrackerOffsetY { get; private set; } = null!;
    public static ConfigEntry<float> PlayerStatsButtonOffsetX { get; private set; } = null!;
    public static ConfigEntry<float> PlayerStatsButtonOffsetY { get; private set; } = null!;
    public static ConfigEntry<bool> NetInfoEnabled { get; private set; } = null!;
    public static ConfigEntry<bool> NetInfoShowPing { get; private set; } = null!;
    public static ConfigEntry<bool> NetInfoShowServerDelay { get; private set; } = null!;
    public static ConfigEntry<bool> NetInfoShowPacketLoss { get; private set; } = null!;
    public static ConfigEntry<bool> NetInfoShowNearbyPlayers { get; private set; } = null!;
    public static ConfigEntry<bool> NetInfoShowCreatureOwner { get; private set; } = null!;
    public static ConfigEntry<int> NetInfoPingWarnMs { get; private set; } = null!;
    public static ConfigEntry<int> NetInfoPingBadMs { get; private set; } = null!;
    public static ConfigEntry<int> NetInfoServerDelayMinMs { get; private set; } = null!;
    public static ConfigEntry<float> NetInfoPacketLossMinPercent { get; private set; } = null!;
    public static ConfigEntry<float> NetInfoFontSize { get; private set; } = null!;
    public static ConfigEntry<float> NetInfoOffsetX { get; private set; } = null!;
    public static ConfigEntry<float> NetInfoOffsetY { get; private set; } = null!;
    public static ConfigEntry<bool> AutoEatEnabled { get; private set; } = null!;
    public static ConfigEntry<int> AutoEatThresholdPercent { get; private set; } = null!;
    public static ConfigEntry<bool> PortalMap { get; private set; } = null!;
    public static ConfigEntry<bool> PortalAutoMarkers { get; private set; } = null!;
    public static ConfigEntry<bool> PortalFaster { get; private set; } = null!;
    public static ConfigEntry<PortalPassMode> PortalCarts { get; private set; } = null!;
    public static ConfigEntry<PortalPassMode> TamedThroughPortals { get; private set; } = null!;
    public static ConfigEntry<PortalPassMode> SummonsThroughPortals { get; private set; } = null!;
    public static ConfigEntry<KeyCode> TamedThroughPortalsKey { get; private set; } = null!;
    public static ConfigEntry<bool> PortalIndestructible { get; private set; } = null!;
    public static ConfigEntry<bool> TamingTimer { get; private set; } = null!;
    public static ConfigEntry<bool> BreedingStatus { get; private set; } = null!;
    public static ConfigEntry<bool> BirthTimer { get; private set; } = null!;
    public static ConfigEntry<bool> GrowUpTimer { get; private set; } = null!;
    public static ConfigEntry<int> TamingSpeed { get; private set; } = null!;
    public static ConfigEntry<int> BreedingSpeed { get; private set; } = null!;
    public static ConfigEntry<int> GrowUpSpeed { get; private set; } = null!;
    public static ConfigEntry<int> TamingDetectionRange { get; private set; } = null!;
    public static ConfigEntry<bool> PassiveTamed { get; private set; } = null!;
    public static ConfigEntry<bool> CheatLowStaminaUse { get; private set; } = null!;
    public static ConfigEntry<bool> CheatLowEitrUse { get; private set; } = null!;
    public static ConfigEntry<float> CheatSkillGainMultiplier { get; private set; } = null!;
    public static ConfigEntry<bool> CheatNeverOverweight { get; private set; } = null!;
    public static ConfigEntry<float> CheatDropChanceMultiplier { get; private set; } = null!;
    public static ConfigEntry<float> CheatTrophyChanceMultiplier { get; private set; } = null!;
    public static ConfigEntry<float> CheatSpawnRateMultiplier { get; private set; } = null!;
    public static ConfigEntry<float> CheatSpawnPopulationMultiplier { get; private set; } = null!;
    public static ConfigEntry<float> CheatSpawnGroupSizeMultiplier { get; private set; } = null!;
    public static ConfigEntry<bool> DeconstructToInventory { get; private set; } = null!;
    public static ConfigEntry<bool> RemovableCarts { get; private set; } = null!;
    public static ConfigEntry<bool> RemovableShips { get; private set; } = null!;
    public static ConfigEntry<bool> AreaRepair { get; private set; } = null!;
    public static ConfigEntry<float> AreaRepairRadius { get; private set; } = null!;
    public static ConfigEntry<bool> BuildUndo { get; private set; } = null!;
    public static ConfigEntry<KeyCode> UndoKey { get; private set; } = null!;
    public static ConfigEntry<KeyCode> UndoModifierKey { get; private set; } = null!;
    public static ConfigEntry<bool> SeasonalItemsAllYear { get; private set; } = null!;
    public static ConfigEntry<bool> StabilityPreview { get; private set; } = null!;
    public static ConfigEntry<bool> EternalTorches { get; private set; } = null!;
    public static ConfigEntry<bool> EternalCampfires { get; private set; } = null!;
    public static ConfigEntry<bool> EternalOven { get; private set; } = null!;
    public static ConfigEntry<bool> NoRainDamage { get; private set; } = null!;
    public static ConfigEntry<TimeOfDayMode> TimeOfDay { get; private set; } = null!;
    public static ConfigEntry<int> DaylightPercent { get; private set; } = null!;
    public static ConfigEntry<WeatherMode> Weather { get; private set; } = null!;
    public static ConfigEntry<bool> NoMistyWeather { get; private set; } = null!;
    public static ConfigEntry<bool> WindOverride { get; private set; } = null!;
    public static ConfigEntry<float> WindDirection { get; private set; } = null!;
    public static ConfigEntry<float> WindStrength { get; private set; } = null!;
    public static ConfigEntry<float> BoatSpeedMultiplier { get; private set; } = null!;
    public static ConfigEntry<bool> BoatAnchorWhenLeft { get; private set; } = null!;
    public static ConfigEntry<KeyCode> BoatAnchorKey { get; private set; } = null!;

    /// <summary>
    /// Harmony instance named with the plugin GUID, created together with the component. PatchEach
    /// applies every patch through it, and OnDestroy removes them all by the same id.
    /// </summary>
    private readonly Harmony _harmony = new(PluginGUID);
    /// <summary>
    /// Section-and-key definitions the settings file held before any Bind in Awake ran.
    /// MigrateOldSetting checks this set to tell whether a current entry already had its own saved
    /// value, which then wins over any value found under an old name.
    /// </summary>
    private System.Collections.Generic.HashSet<ConfigDefinition> _savedBeforeBind = null!;

    private void Awake()
    {
        // Set before anything else, because Log and anything reaching Log, including the handlers
        // and patches wired up below, goes through Instance.
        Instance = this;
        // Must run before the first Bind, because BepInEx's Bind takes a matching saved value out
        // of the orphaned entries; a snapshot taken afterwards would miss exactly the current
        // names. The collection expression copies the keys into a new set, so later removals from
        // the dictionary leave it unchanged.
        _savedBeforeBind = [.. OrphanedEntries().Keys];

        // Bind returns an entry holding the value the file had for this section and key, or the
        // default given here when the file has none.
        ModEnabled = Config.Bind(
            "1. General", "Enabled",
            true,
            "Enable or disable this mod.");

        // BepInEx clamps values outside an AcceptableValueRange, so a saved 6 for this zoom factor
        // loads as 4 and anything below 1 loads as 1. The two zoom settings below behave the same
        // way.
        ZoomOutOnFoot = Config.Bind(
            "1. General", "ZoomOutOnFoot",
            1f,
            new ConfigDescription(
                "How far the camera can zoom out on foot, as a multiple of the game's limit. 1 is the normal game.",
                new AcceptableValueRange<float>(1f, 4f)));

        ZoomOutMounted = Config.Bind(
            "1. General", "ZoomOutMounted",
            1f,
            new ConfigDescription(
                "How far the camera can zoom out while riding, as a multiple of the game's on-foot limit (the game uses that one for riding too). 1 is the normal game.",
                new AcceptableValueRange<float>(1f, 4f)));

        ZoomOutBoat = Config.Bind(
            "1. General", "ZoomOutBoat",
            1f,
            new ConfigDescription(
                "How far the camera can zoom out while steering a ship, as a multiple of the game's steering limit. 1 is the normal game.",
                new AcceptableValueRange<float>(1f, 4f)));

        EquipmentInWater = Config.Bind(
            "1. General", "EquipmentInWater",
            true,
            "While swimming, weapons, tools, shields and torches stay in your hands and can be equipped and used. Swimming still drains stamina as usual.");

        BatchDepositEnabled = Config.Bind(
            "2. Chests & Stations", "BatchDepositEnabled",
            true,
            "Holding the modifier key while pressing E fills a smelter, kiln, fire or cooking station in one go.");

        // The key BatchDepositModifierKey does not match the old key ModifierKey. Its value from
        // older files therefore comes through an explicit rename in MigrateSettings, because a
        // section move only carries over identical key names.
        BatchModifierKey = Config.Bind(
            "2. Chests & Stations", "BatchDepositModifierKey",
            KeyCode.LeftShift,
            "Key to hold while pressing E to batch deposit into Smelters, Fireplaces, Torches, etc.");

        ShowTooltipHint = Config.Bind(
            "2. Chests & Stations", "ShowTooltipHint",
            true,
            "Show the batch deposit hotkey hint in hover text prompts.");

        AutoPullFromChests = Config.Bind(
            "2. Chests & Stations", "AutoPullFromChests",
            true,
            "Enable pulling fuel and materials from nearby containers/chests.");

        AutoPullRange = Config.Bind(
            "2. Chests & Stations", "AutoPullRange",
            10f,
            "Radius in meters around the structure to search for nearby containers.");

        // Clamped to 20..80 like the ranges above: a saved 10 loads as 20 and a saved 120 loads as
        // 80.
        SmelterCoalCapacity = Config.Bind(
            "2. Chests & Stations", "SmelterCoalCapacity",
            20,
            new ConfigDescription(
                "How much coal the smelter and the blast furnace hold; 20 is the normal game. They burn it as fast as usual. In multiplayer, players without the mod can still add only up to 20.",
                new AcceptableValueRange<int>(20, 80)));
        // The same refresh is hooked to both the capacity and ModEnabled, so turning the whole mod
        // on or off in game reruns it too. ModEnabled ends up with handlers added in this order:
        // coal capacity here, fermentation below, then appearance in the loop further down. A C#
        // event calls its handlers in the order they were added.
        SmelterCoalCapacity.SettingChanged += Safely.Handler("Coal capacity", UpkeepPatches.RefreshCoalCaps);
        ModEnabled.SettingChanged += Safely.Handler("Coal capacity", UpkeepPatches.RefreshCoalCaps);

        FermentationSpeed = Config.Bind(
            "2. Chests & Stations", "FermentationSpeed",
            1,
            new ConfigDescription(
                "Multiplies how fast the fermenter makes mead; 1 is the normal game. In multiplayer, only while the nearest player has the mod.",
                new AcceptableValueRange<int>(1, 10)));
        // Like the coal capacity, FermenterPatches.Refresh runs again whenever this speed or
        // ModEnabled changes at runtime.
        FermentationSpeed.SettingChanged += Safely.Handler("Fermentation speed", FermenterPatches.Refresh);
        ModEnabled.SettingChanged += Safely.Handler("Fermentation speed", FermenterPatches.Refresh);

        FermenterPreview = Config.Bind(
            "2. Chests & Stations", "FermenterPreview",
            true,
            "A fermenter shows what it makes and how long until it's ready.");

        QuickStackEnabled = Config.Bind(
            "2. Chests & Stations", "QuickStackEnabled",
            true,
            "Add a Quick Stack button to the inventory that sends items to nearby chests.");

        QuickStackRange = Config.Bind(
            "2. Chests & Stations", "QuickStackRange",
            10f,
            "Radius in meters around the player to search for chests to quick-stack into.");

        QuickStackOnlyExistingStacks = Config.Bind(
            "2. Chests & Stations", "QuickStackOnlyExistingStacks",
            true,
            "Only quick-stack an item into chests that already contain that item type, instead of any accessible chest.");

        // Qualified with Utils because inside this class the bare name QuickStackMode is the
        // ConfigEntry property, whose type has no LockedSlots member.
        QuickStackMode = Config.Bind(
            "2. Chests & Stations", "QuickStackMode",
            Utils.QuickStackMode.LockedSlots,
            "How to keep items out of Quick Stack. LockedSlots: hold the lock key and click inventory slots to lock them; whatever sits in a locked slot stays. LockedItems: hold the lock key and click items to lock them; a locked item stays, and Sort leaves it where it is. The lock follows the item and is forgotten once it leaves your inventory (dropped, put in a chest, death). HoveredItem: with the mouse over an item, the Quick Stack key sends only that item.");

        QuickStackLockKey = Config.Bind(
            "2. Chests & Stations", "QuickStackLockKey",
            KeyCode.LeftAlt,
            "Key to hold while clicking an inventory slot or item to lock or unlock it for Quick Stack (LockedSlots and LockedItems modes).");

        SortEnabled = Config.Bind(
            "2. Chests & Stations", "SortEnabled",
            true,
            "Sort buttons for your inventory (under Restock; the hotbar row stays as it is) and for the open chest. Partial stacks are merged and items are laid out by kind, then by name.");

        RestockEnabled = Config.Bind(
            "2. Chests & Stations", "RestockEnabled",
            true,
            "A Restock button in the inventory that fills up the partial ammo, food and potion stacks you carry from nearby chests (the open one included).");

        RestockRange = Config.Bind(
            "2. Chests & Stations", "RestockRange",
            10f,
            "Radius in meters around the player to search for chests to restock from.");

        // The old [4. Quick Stack] QuickStackKey has this same key name, so the section move would
        // copy it here. MigrateSettings removes that old value first, so this entry keeps its own
        // saved value or the default Q.
        QuickStackKey = Config.Bind(
            "2. Chests & Stations", "QuickStackKey",
            KeyCode.Q,
            "Key that quick-stacks into nearby chests while the inventory is open and the mouse is over it. None turns it off.");

        RestockKey = Config.Bind(
            "2. Chests & Stations", "RestockKey",
            KeyCode.R,
            "Key that restocks from nearby chests while the inventory is open. None turns it off.");

        SortKey = Config.Bind(
            "2. Chests & Stations", "SortKey",
            KeyCode.S,
            "Key that sorts while the inventory is open: the open chest, or your inventory when no chest is open. None turns it off.");

        TrashEnabled = Config.Bind(
            "2. Chests & Stations", "TrashEnabled",
            true,
            "A trash slot under the armor value in the inventory: drop an item on it and confirm to delete it. Hold Shift to skip the confirmation.");

        EquipmentSlots = Config.Bind(
            "2. Chests & Stations", "EquipmentSlots",
            true,
            "Worn helmet, chest, legs, cape, utility item and trinket sit in their own panel beside the inventory instead of taking inventory space. Turning this off moves them back into the inventory, still worn; it needs free room for them, and without it the setting switches back on. Nothing is ever deleted. Before removing the mod, turn this off; otherwise the game drops the worn items at your feet on the next load.");

        AppearanceSlots = Config.Bind(
            "2. Chests & Stations", "AppearanceSlots",
            true,
            "An Appearance button under the equipment slots panel switches it to a second set of Head, Chest, Legs and Cape slots. A helmet, chest, legs or cape put there (dragged in, or equipped while they're shown) only changes how you look, to every player; your worn gear keeps its armor and effects. An empty appearance slot shows the worn gear. Needs the equipment slots. Turning this off moves the appearance items back into the inventory; without room for them, it switches back on.");

        AppearanceWeightless = Config.Bind(
            "2. Chests & Stations", "AppearanceWeightless",
            true,
            "Items in the appearance slots weigh nothing. Off: they weigh what they normally do.");

        HideHelmet = Config.Bind(
            "2. Chests & Stations", "HideHelmet",
            false,
            "Your character shows no helmet, whatever is worn or in the appearance slot. The helmet still works.");

        HideChest = Config.Bind(
            "2. Chests & Stations", "HideChest",
            false,
            "Your character shows no chest armor, whatever is worn or in the appearance slot. The armor still works.");

        HideLegs = Config.Bind(
            "2. Chests & Stations", "HideLegs",
            false,
            "Your character shows no leg armor, whatever is worn or in the appearance slot. The armor still works.");

        HideCape = Config.Bind(
            "2. Chests & Stations", "HideCape",
            false,
            "Your character shows no cape, whatever is worn or in the appearance slot. The cape still works.");

        // A separate Safely.Handler call is made for each of the seven entries, all with the label
        // Appearance. Changing any of them at runtime, ModEnabled included, leads to
        // Appearance.OnSettingChanged.
        foreach (var entry in new[]
                 { AppearanceSlots, AppearanceWeightless, HideHelmet, HideChest, HideLegs, HideCape, ModEnabled })
            entry.SettingChanged += Safely.Handler("Appearance", Appearance.OnSettingChanged);

        // The key is QueueEnabled, not the old Enabled. The value from [6. Crafting Queue] Enabled
        // needs an explicit rename in MigrateSettings, as do the two offsets below, whose old keys
        // were ButtonOffsetX and ButtonOffsetY.
        CraftingQueueEnabled = Config.Bind(
            "3. Crafting", "QueueEnabled",
            true,
            "Add a Queue button at crafting stations to line up several crafts/upgrades that run one after another.");

        QueueButtonOffsetX = Config.Bind(
            "3. Crafting", "QueueButtonOffsetX",
            0f,
            "Horizontal offset in pixels of the Queue button, relative to its spot at the right of the Craft button (positive = right).");

        QueueButtonOffsetY = Config.Bind(
            "3. Crafting", "QueueButtonOffsetY",
            0f,
            "Vertical offset in pixels of the Queue button, relative to its spot at the right of the Craft button (positive = up).");

        CraftingSearchEnabled = Config.Bind(
            "3. Crafting", "SearchEnabled",
            true,
            "Add a search field above the recipe list of every crafting interface that shows only recipes whose name contains the text.");

        RepairAll = Config.Bind(
            "3. Crafting", "RepairAll",
            true,
            "Repair button at a crafting station repairs every repairable item at once instead of one at a time.");

        NoArmorWear = Config.Bind(
            "3. Crafting", "NoArmorWear",
            false,
            "Armor and shields no longer wear down.");

        NoToolWear = Config.Bind(
            "3. Crafting", "NoToolWear",
            false,
            "Tools no longer wear down: the hammer, hoe, cultivator, scythe and torches, and axes and pickaxes while chopping or mining.");

        NoWeaponWear = Config.Bind(
            "3. Crafting", "NoWeaponWear",
            false,
            "Weapons no longer wear down, axes and pickaxes too when you fight with them.");

        StickyModifierKey = Config.Bind(
            "4. Combat & Survival", "StickyModifierKey",
            KeyCode.LeftAlt,
            "Hold this key while clicking Attack or Block to keep it held until you click that button again. Plain clicks stay vanilla. Avoid LeftControl (crouch) and Tab (inventory).");

        StickyAttack = Config.Bind(
            "4. Combat & Survival", "StickyAttack",
            true,
            "Modifier + Attack keeps attacking as if the button were held (bows stay drawn) until the next Attack click.");

        StickyBlock = Config.Bind(
            "4. Combat & Survival", "StickyBlock",
            true,
            "Modifier + Block keeps blocking until the next Block click. Ignored while the game's own Toggle block setting is on.");

        // Values saved in [8. Player Stats] under Enabled, ButtonOffsetX and ButtonOffsetY come
        // into this entry and the two offsets below through explicit renames.
        PlayerStatsEnabled = Config.Bind(
            "5. Interface", "PlayerStatsEnabled",
            true,
            "Add a Stats button next to Skills/Trophies in the inventory, showing enemies killed and time alive since your last death. Kills and real time are counted from when this is enabled.");

        PlayerStatsButtonOffsetX = Config.Bind(
            "5. Interface", "PlayerStatsButtonOffsetX",
            0f,
            "Horizontal offset in pixels of the Stats button, relative to its spot below the vanilla Skills/Trophies buttons (positive = right).");

        PlayerStatsButtonOffsetY = Config.Bind(
            "5. Interface", "PlayerStatsButtonOffsetY",
            0f,
            "Vertical offset in pixels of the Stats button, relative to its spot below the vanilla Skills/Trophies buttons (positive = up).");

        DetailedSkills = Config.Bind(
            "5. Interface", "DetailedSkills",
            true,
            "Hovering a skill in the Skills window shows what its level gives, what the next level adds and what dying would cost. Click a skill to show its progress on screen (up to 3).");

        SkillTrackerPosition = Config.Bind(
            "5. Interface", "SkillTrackerPosition",
            Utils.SkillTrackerPosition.AboveStaminaBars,
            "Where the tracked skills show. AboveStaminaBars: centered just above the stamina and eitr bars, moving up with them while sailing or building. LeftSide: on the left side of the screen, halfway down.");

        SkillTrackerOffsetX = Config.Bind(
            "5. Interface", "SkillTrackerOffsetX",
            0f,
            "Horizontal offset in pixels of the tracked skills, relative to their spot (positive = right).");

        SkillTrackerOffsetY = Config.Bind(
            "5. Interface", "SkillTrackerOffsetY",
            0f,
            "Vertical offset in pixels of the tracked skills, relative to their spot (positive = up).");

        // Four network-info entries get explicit renames from [9. Network Info]: this one, the
        // font size and both offsets. The other keys here, such as ShowPing, are looked up under
        // the same key names in [9. Network Info] by the section move into 5. Interface.
        NetInfoEnabled = Config.Bind(
            "5. Interface", "NetInfoEnabled",
            true,
            "Show a small line of network info under the minimap, to tell whether lag comes from your connection, the server or another player.");

        NetInfoShowPing = Config.Bind(
            "5. Interface", "ShowPing",
            true,
            "Show your ping to the server (when hosting: the average ping of the connected players). Hidden when playing alone.");

        NetInfoShowServerDelay = Config.Bind(
            "5. Interface", "ShowServerDelay",
            true,
            "Show how long the server takes to answer on top of the network time, when it reaches ServerDelayMinMs. High values mean the server itself is overloaded. Not shown while hosting.");

        NetInfoShowPacketLoss = Config.Bind(
            "5. Interface", "ShowPacketLoss",
            true,
            "Show the share of lost packets on your connection, when it reaches PacketLossMinPercent. Loss causes rubber-banding even with a low ping.");

        NetInfoShowNearbyPlayers = Config.Bind(
            "5. Interface", "ShowNearbyPlayers",
            true,
            "Show how many other players are close enough to share your area (the game's active area). Hidden when nobody is.");

        NetInfoShowCreatureOwner = Config.Bind(
            "5. Interface", "ShowEnemyOwner",
            true,
            "Show whose game runs most creatures around you. When it's another player, what you feel from those creatures is roughly your ping plus theirs. Only shown with players nearby.");

        NetInfoPingWarnMs = Config.Bind(
            "5. Interface", "PingWarnMs",
            120,
            "Ping in milliseconds from which it shows in yellow.");

        NetInfoPingBadMs = Config.Bind(
            "5. Interface", "PingBadMs",
            250,
            "Ping in milliseconds from which it shows in red. It also turns red while the game shows its bad connection warning.");

        NetInfoServerDelayMinMs = Config.Bind(
            "5. Interface", "ServerDelayMinMs",
            60,
            "Server delay in milliseconds from which it is shown (red from twice this).");

        NetInfoPacketLossMinPercent = Config.Bind(
            "5. Interface", "PacketLossMinPercent",
            1f,
            "Packet loss in percent from which it is shown (red from 5%).");

        NetInfoFontSize = Config.Bind(
            "5. Interface", "NetInfoFontSize",
            16f,
            "Text size of the network info line.");

        NetInfoOffsetX = Config.Bind(
            "5. Interface", "NetInfoOffsetX",
            0f,
            "Horizontal offset in pixels of the network info line, relative to its spot centered under the minimap (positive = right).");

        NetInfoOffsetY = Config.Bind(
            "5. Interface", "NetInfoOffsetY",
            0f,
            "Vertical offset in pixels of the network info line, relative to its spot under the minimap (positive = up).");

        // Bound among the interface settings but placed in section 4. Combat & Survival. Its old
        // value comes from [10. Auto Eat] Enabled, and the threshold below comes from
        // ThresholdPercent there.
        AutoEatEnabled = Config.Bind(
            "4. Combat & Survival", "AutoEatEnabled",
            true,
            "When one of your foods is about to run out, eat the same food again from your inventory. Nothing happens if you don't carry that food.");

        // Clamped to 1..50: a saved 80 loads as 50 and a saved 0 loads as 1.
        AutoEatThresholdPercent = Config.Bind(
            "4. Combat & Survival", "AutoEatThresholdPercent",
            10,
            new ConfigDescription(
                "Share of a food's time left when it gets eaten again. The game only allows eating a food again below half its time, so 50 is the most.",
                new AcceptableValueRange<int>(1, 50)));

        ParryHint = Config.Bind(
            "4. Combat & Survival", "ParryHint",
            true,
            "Show a shield after an enemy's name, above its health bar, when a perfect parry with what you hold would take every one of its attacks without staggering you; crossed out when some attack would fill your stagger bar (from how full it is now), would leave you without stamina, or can't be blocked. It errs on the safe side: in doubt (other players nearby, enemies another player's game runs), it's crossed out. Nothing shows while you hold nothing that can parry.");

        PortalMap = Config.Bind(
            "8. Portals", "PortalMap",
            true,
            "Shift+E on a portal opens the map: click a portal marker (the map's portal icon) or a name in the list beside the map to travel there. If no portal stands at that marker anymore, you are taken back to the portal you left. In single player or when hosting, portals not on your map yet show faded and can be chosen too. In a world without a map, the list opens on its own. Walking into a portal still takes you to the one with the same name, as usual.");

        PortalAutoMarkers = Config.Bind(
            "8. Portals", "PortalMarkers",
            true,
            "Puts a portal marker on the map, with the portal's name, when you build a portal, look at one or arrive through one. The marker follows renames and goes away once you pass by and the portal is gone. Markers you placed yourself are never changed or removed. Share them with the cartography table like any marker.");

        PortalFaster = Config.Bind(
            "8. Portals", "FasterPortals",
            false,
            "Portal trips end as soon as the destination has loaded, instead of after the game's fixed 8 seconds. Only when playing alone or hosting; on someone else's server, trips take the usual time.");

        PortalCarts = Config.Bind(
            "8. Portals", "CartsThroughPortals",
            PortalPassMode.AllPortals,
            "Which portals carts can go through: Off, StonePortals (only portals that let every item through, the game's \"Portal – Stone\") or AllPortals. Shift+E on a cart standing near a portal, or at the portal, takes the cart along (not one being pulled): to the portal you choose on the map, or with the portal map off, to the linked portal. You arrive as usual and the cart is set down beside you. Ore and other items portals refuse follow the world's rule, as set by the host: they go only where it allows them (the stone portal always does).");

        TamedThroughPortals = Config.Bind(
            "8. Portals", "TamedThroughPortals",
            PortalPassMode.AllPortals,
            "Which portals tamed creatures can go through: Off, StonePortals (only portals that let every item through, the game's \"Portal – Stone\") or AllPortals. Hold the key below and press E on a tamed creature standing near a portal to take it along: to the portal you choose on the map, or with the map choice off, to the linked portal. You arrive as usual and the creature is set down beside you. A creature someone is riding can't go.");

        TamedThroughPortalsKey = Config.Bind(
            "8. Portals", "TamedThroughPortalsKey",
            KeyCode.LeftAlt,
            "Key to hold while pressing E on a tamed creature near a portal to take it through. (Shift+E stays the game's rename.)");

        SummonsThroughPortals = Config.Bind(
            "8. Portals", "SummonsThroughPortals",
            PortalPassMode.AllPortals,
            "Which portals your summons (skeletons and other summoned creatures following you) come along through: Off, StonePortals (only portals that let every item through) or AllPortals. On every portal trip, the ones near you are set down beside you on arrival instead of vanishing. When choosing the destination on the map, a button can leave them behind. Other players' summons stay.");

        PortalIndestructible = Config.Bind(
            "8. Portals", "IndestructiblePortals",
            false,
            "Portals take no damage: monsters, raids, players, fire, weather and losing support can't break them. Taking one down with the hammer still works. In multiplayer this applies when the game puts you in charge of the portal or of the attacker (usually when you are the nearest player); players without the mod near the portal can still damage it.");

        TamingTimer = Config.Bind(
            "9. Taming", "TamingTimer",
            true,
            "A creature being tamed shows how long taming still takes in its hover text, once it has eaten at least once. The time counts down only while it is fed and not frightened, and goes twice as fast for each nearby player with a taming boost.");

        BreedingStatus = Config.Bind(
            "9. Taming", "BreedingStatus",
            true,
            "A tamed creature that can breed shows in its hover text whether it is ready to breed, with its love points, or what stops it: hungry, frightened, too many of its kind nearby, or no partner close by.");

        BirthTimer = Config.Bind(
            "9. Taming", "BirthTimer",
            true,
            "A pregnant tamed creature shows in its hover text how long until it gives birth.");

        GrowUpTimer = Config.Bind(
            "9. Taming", "GrowUpTimer",
            true,
            "A young creature (piglet, wolf cub, chick and the like) shows in its hover text how long until it grows up.");

        TamingSpeed = Config.Bind(
            "9. Taming", "TamingSpeed",
            1,
            new ConfigDescription(
                "Multiplies how fast wild creatures get tamed; 1x is the normal game. Taming still only goes on while the creature is fed and not frightened, and a taming boost doubles it as usual. In multiplayer this applies when the game puts you in charge of the creature (usually when you are the nearest player).",
                new AcceptableValueRange<int>(1, 10)));

        BreedingSpeed = Config.Bind(
            "9. Taming", "BreedingSpeed",
            1,
            new ConfigDescription(
                "Multiplies the love points a tamed creature gains toward getting pregnant; 1x is the normal game. The game adds one now and then while the creature is fed, calm and has a partner close by, and it gets pregnant at a set number (4 for most). In multiplayer this applies when the game puts you in charge of the creature (usually when you are the nearest player).",
                new AcceptableValueRange<int>(1, 10)));

        GrowUpSpeed = Config.Bind(
            "9. Taming", "GrowUpSpeed",
            1,
            new ConfigDescription(
                "Multiplies how fast young creatures (piglets, wolf cubs, chicks and the like) grow up; 1x is the normal game. In multiplayer this applies when the game puts you in charge of the creature (usually when you are the nearest player).",
                new AcceptableValueRange<int>(1, 10)));

        TamingDetectionRange = Config.Bind(
            "9. Taming", "TamingDetectionRange",
            100,
            new ConfigDescription(
                "How far a wild creature you are taming (it has eaten at least once) notices you, in percent of its normal sight and hearing; 100% is the normal game. A creature that notices you gets frightened and stops taming. In multiplayer this applies when the game puts you in charge of the creature (usually when you are the nearest player).",
                new AcceptableValueRange<int>(10, 100)));

        PassiveTamed = Config.Bind(
            "9. Taming", "PassiveTamedCreatures",
            false,
            "Tamed creatures ignore enemies instead of getting frightened, so they keep breeding with monsters around. They won't fight either, even when hit. Creatures following a player and summons still fight. In multiplayer this applies when the game puts you in charge of the creature (usually when you are the nearest player).");

        // Binds further entries on the same ConfigFile through FarmingSettings. This has to happen
        // before MigrateSettings, which writes into FarmingSettings.ExpandedFarming and whose
        // section moves only see entries that are already bound.
        FarmingSettings.Bind(Config);

        CheatLowStaminaUse = Config.Bind(
            "11. Cheats", "LowStaminaUse",
            false,
            "Running, jumping, swimming, attacking, blocking and dodging use only 0.01% of the normal stamina.");

        CheatLowEitrUse = Config.Bind(
            "11. Cheats", "LowEitrUse",
            false,
            "Staffs and other eitr users spend only 0.01% of the normal eitr.");

        // With a lower bound of 1 this can only raise gains; a saved 0.5 loads as 1.
        CheatSkillGainMultiplier = Config.Bind(
            "11. Cheats", "SkillGainMultiplier",
            1f,
            new ConfigDescription(
                "Multiplies the experience every skill gains. 1 is the normal game.",
                new AcceptableValueRange<float>(1f, 10f)));

        CheatNeverOverweight = Config.Bind(
            "11. Cheats", "NeverOverweight",
            false,
            "Carrying more than your weight limit never slows you down or drains stamina.");

        CheatDropChanceMultiplier = Config.Bind(
            "11. Cheats", "DropChanceMultiplier",
            1f,
            new ConfigDescription(
                "Multiplies the chance of every creature drop except trophies (up to always dropping). 1 is the normal game. Only drops your game rolls: always when playing alone or hosting.",
                new AcceptableValueRange<float>(1f, 20f)));

        CheatTrophyChanceMultiplier = Config.Bind(
            "11. Cheats", "TrophyChanceMultiplier",
            1f,
            new ConfigDescription(
                "Multiplies the chance of creatures dropping their trophy (up to always dropping). 1 is the normal game. Only drops your game rolls: always when playing alone or hosting.",
                new AcceptableValueRange<float>(1f, 20f)));

        // The only multiplier here whose range goes below 1. It runs from 0.1 to 10, so a saved
        // 0.05 loads as 0.1.
        CheatSpawnRateMultiplier = Config.Bind(
            "11. Cheats", "SpawnRateMultiplier",
            1f,
            new ConfigDescription(
                "Multiplies how often creatures spawn in the open world, from nests and spawners, and at fixed spawn points such as crypts. Population limits stay the same and raids keep their normal rate. 1 is the normal game. Only areas your game runs: always when playing alone or hosting.",
                new AcceptableValueRange<float>(0.1f, 10f)));

        CheatSpawnPopulationMultiplier = Config.Bind(
            "11. Cheats", "SpawnPopulationMultiplier",
            1f,
            new ConfigDescription(
                "Multiplies how many of a creature an area of the open world or a nest/spawner can hold at once. Fixed spawn points such as crypts always hold one, and raids stay normal. 1 is the normal game. Only areas your game runs: always when playing alone or hosting.",
                new AcceptableValueRange<float>(1f, 10f)));

        CheatSpawnGroupSizeMultiplier = Config.Bind(
            "11. Cheats", "SpawnGroupSizeMultiplier",
            1f,
            new ConfigDescription(
                "Multiplies the size of creature packs spawning in the open world (wolves in packs of 1-4 come in 2-8 at 2). The area's creature limit grows with it so the bigger packs fit. Nests, fixed spawn points and raids stay normal. 1 is the normal game. Only areas your game runs: always when playing alone or hosting.",
                new AcceptableValueRange<float>(1f, 5f)));

        DeconstructToInventory = Config.Bind(
            "6. Building", "DeconstructToInventory",
            true,
            "Materials from pieces you remove with the hammer go straight into your inventory instead of falling on the ground, even past your weight limit. What doesn't fit in a free slot still drops.");

        RemovableCarts = Config.Bind(
            "6. Building", "RemovableCarts",
            true,
            "Carts can be removed with the hammer like other pieces, giving their materials back. Nobody may be pulling the cart and its cargo must be empty.");

        RemovableShips = Config.Bind(
            "6. Building", "RemovableShips",
            true,
            "Ships can be removed with the hammer like other pieces, giving their materials back. Nobody may be aboard and the cargo must be empty.");

        AreaRepair = Config.Bind(
            "6. Building", "AreaRepair",
            true,
            "With the hammer's repair tool selected, hold Attack to repair every damaged piece around you. Each piece costs the same stamina and hammer wear as repairing it by hand. A plain click repairs one piece as usual.");

        // Clamped to 2..30 metres; a saved 1 loads as 2.
        AreaRepairRadius = Config.Bind(
            "6. Building", "AreaRepairRadius",
            10f,
            new ConfigDescription(
                "Radius in meters around you that area repair covers.",
                new AcceptableValueRange<float>(2f, 30f)));

        BuildUndo = Config.Bind(
            "6. Building", "BuildUndo",
            true,
            "While the hammer is out, the undo key (Ctrl+Z by default) reverses your last placements and removals, up to 3. Undoing a placement refunds its materials; undoing a removal puts the piece back and costs its materials again.");

        UndoKey = Config.Bind(
            "6. Building", "UndoKey",
            KeyCode.Z,
            "Key that undoes the last placement or removal (together with UndoModifierKey).");

        UndoModifierKey = Config.Bind(
            "6. Building", "UndoModifierKey",
            KeyCode.LeftControl,
            "Key to hold together with UndoKey. None means UndoKey alone.");

        SeasonalItemsAllYear = Config.Bind(
            "6. Building", "SeasonalItemsAllYear",
            true,
            "Seasonal pieces and recipes (Yule, Halloween, Midsummer...) can be learned, built and crafted all year, with their normal materials, as during their season.");

        StabilityPreview = Config.Bind(
            "6. Building", "StabilityPreview",
            true,
            "While placing a piece, its ghost shows the support it would get there, in the colors the hammer shows on placed pieces (blue: full, green to red: weaker, red: it would fall).");

        EternalTorches = Config.Bind(
            "6. Building", "EternalTorches",
            false,
            "Torches, sconces, braziers and other lights keep burning without using fuel once lit. In multiplayer this applies when the game puts you in charge of the light (usually when you are the nearest player).");

        EternalCampfires = Config.Bind(
            "6. Building", "EternalCampfires",
            false,
            "Campfires, hearths and bonfires keep burning without using wood once lit. In multiplayer this applies when the game puts you in charge of the fire (usually when you are the nearest player).");

        EternalOven = Config.Bind(
            "6. Building", "EternalOven",
            false,
            "The stone oven keeps burning without using wood once lit. In multiplayer this applies when the game puts you in charge of the oven (usually when you are the nearest player).");

        NoRainDamage = Config.Bind(
            "6. Building", "NoRainDamage",
            false,
            "Rain no longer wears down pieces without a roof; pieces standing in water still wear as usual. In multiplayer this applies when the game puts you in charge of the piece (usually when you are the nearest player).");

        TimeOfDay = Config.Bind(
            "7. Time & Weather", "TimeOfDay",
            TimeOfDayMode.Normal,
            "Normal day/night cycle, always day (noon) or always night (midnight).");

        // Clamped to 10..95; a saved 100 loads as 95.
        DaylightPercent = Config.Bind(
            "7. Time & Weather", "DaylightPercent",
            70,
            new ConfigDescription(
                "Share of the 20-minute day/night cycle that is day; the game's is 70. Higher means longer days and shorter nights. The clock and day count don't change.",
                new AcceptableValueRange<int>(10, 95)));

        Weather = Config.Bind(
            "7. Time & Weather", "Weather",
            WeatherMode.Normal,
            "Force a weather. Boss fights, raids, dungeons and the Mistlands keep their own.");

        NoMistyWeather = Config.Bind(
            "7. Time & Weather", "NoMistyWeather",
            false,
            "Misty weather (such as in the Meadows and Black Forest) never comes up. The Mistlands' mist is not affected.");

        WindOverride = Config.Bind(
            "7. Time & Weather", "WindOverride",
            false,
            "Use a fixed wind direction and strength instead of the changing wind. Also drives sailing.");

        // The range stops at 345, so a saved 350 or 360 loads as 345. North is covered by 0.
        WindDirection = Config.Bind(
            "7. Time & Weather", "WindDirection",
            0f,
            new ConfigDescription(
                "Compass direction the fixed wind blows toward, in degrees (0 = north, 90 = east).",
                new AcceptableValueRange<float>(0f, 345f)));

        WindStrength = Config.Bind(
            "7. Time & Weather", "WindStrength",
            50f,
            new ConfigDescription(
                "Strength of the fixed wind, in percent.",
                new AcceptableValueRange<float>(0f, 100f)));

        BoatSpeedMultiplier = Config.Bind(
            "7. Time & Weather", "BoatSpeedMultiplier",
            1f,
            new ConfigDescription(
                "How fast boats go under sail and paddles, as a multiple of the normal speed (about). 1 is the normal game. Applies to boats your game is in charge of (the one you steer).",
                new AcceptableValueRange<float>(1f, 3f)));

        BoatAnchorWhenLeft = Config.Bind(
            "7. Time & Weather", "BoatAnchorWhenLeft",
            false,
            "A boat with nobody aboard holds its spot instead of drifting with waves and wind.");

        // The only key setting here that defaults to KeyCode.None, so the anchor key does nothing
        // until a key is chosen.
        BoatAnchorKey = Config.Bind(
            "7. Time & Weather", "BoatAnchorKey",
            KeyCode.None,
            "Key that drops or raises the anchor while you steer a boat. An anchored boat holds its spot, even with the sail up, until the anchor is raised. None turns it off.");

        // Before any patch runs: if reading old settings or moving them over fails, the mod still starts.
        try
        {
            // Runs only after every Bind above, because it walks the bound entries by section and
            // writes into them. It also saves the file, so the cleanup happens whether or not the
            // mod is enabled.
            MigrateSettings();
        }
        catch (System.Exception ex)
        {
            // An exception leaves the migration half done. Renames made before the failing step
            // have happened; the later ones and the final Config.Save in MigrateSettings have not.
            Log.LogError(
                $"[Settings] Carrying old settings over failed; the rest of the mod starts as usual: {ex}");
        }

        // From here the two paths differ only in which types get patched, whether Game.isModded is
        // touched and which log line is written. Texts are registered in both.
        if (ModEnabled.Value == false)
        {
            // These three types are patched even with the mod off. The failure count is ignored
            // here, although PatchEach still logs each error.
            PatchEach([
                typeof(InitializeTabsPatch),
                typeof(LocalizationPatches),
                typeof(SetInventorySizePatch),
            ]);

            // In both paths, texts are registered after LocalizationPatches has been applied,
            // using the language the game currently has selected.
            Safely.Run("Texts", () =>
                ModLocalization.Register(Localization.instance, Localization.instance.GetSelectedLanguage()));

            Log.LogInfo($"{PluginName} is disabled via configuration.");
            // Returning here skips the whole-assembly patch below and leaves Game.isModded
            // untouched.
            return;
        }

        Game.isModded = false;
        // The three types from the disabled path belong to this assembly too, so they are applied
        // here as well. Types without Harmony attributes give processors that patch nothing.
        int failedPatches = PatchEach(AccessTools.GetTypesFromAssembly(typeof(Plugin).Assembly));

        Safely.Run("Texts", () => ModLocalization.Register(Localization.instance, Localization.instance.GetSelectedLanguage()));
        // failedPatches counts the types whose patching threw. Zero gives the success line; any
        // other count tells how many parts stay off.
        if (failedPatches == 0)
            Log.LogInfo($"{PluginName} v{PluginVersion} initialized successfully!");
        else
            Log.LogWarning(
                $"{PluginName} v{PluginVersion} initialized; {failedPatches} part(s) could not hook into this game version and stay off (see the errors above).");
    }

    /// <summary>
    /// Applies each type on its own, so a type that throws is logged and counted while the rest
    /// still get patched. It returns how many failed. Example: for three types where the second
    /// throws, it returns 1 and the first and third are applied.
    /// </summary>
    private int PatchEach(System.Collections.Generic.IEnumerable<System.Type> types)
    {
        int failed = 0;
        foreach (System.Type type in types)
        {
            try
            {
                // CreateClassProcessor reads the type's Harmony attributes and Patch applies its
                // patch methods. Anything thrown on the way is caught below for the type as a
                // whole.
                _harmony.CreateClassProcessor(type).Patch();
            }
            catch (System.Exception ex)
            {
                failed++;
                Log.LogError($"[Patches] {type.FullName} could not be applied; that part of the mod stays off: {ex}");
            }
        }
        return failed;
    }

    /// <summary>
    /// Order matters in here because each old value is used by the first call that finds it. The
    /// explicit renames therefore come before the section moves, and the removal of [4. Quick
    /// Stack] QuickStackKey comes before the move that would otherwise copy it.
    /// </summary>
    private void MigrateSettings()
    {
        // Explicit renames cover keys whose name changed along with their section, since a section
        // move only finds old values stored under an entry's current key. Example: a file with [6.
        // Crafting Queue] Enabled = false and no [3. Crafting] QueueEnabled sets
        // CraftingQueueEnabled to false and drops the old line.
        MigrateOldSetting(CraftingQueueEnabled, "6. Crafting Queue", "Enabled");
        MigrateOldSetting(QueueButtonOffsetX, "6. Crafting Queue", "ButtonOffsetX");
        MigrateOldSetting(QueueButtonOffsetY, "6. Crafting Queue", "ButtonOffsetY");
        MigrateOldSetting(BatchDepositEnabled, "2. Batch Deposit", "Enabled");
        MigrateOldSetting(BatchModifierKey, "2. Batch Deposit", "ModifierKey");
        MigrateOldSetting(QuickStackEnabled, "4. Quick Stack", "Enabled");
        MigrateOldSetting(PlayerStatsEnabled, "8. Player Stats", "Enabled");
        MigrateOldSetting(PlayerStatsButtonOffsetX, "8. Player Stats", "ButtonOffsetX");
        MigrateOldSetting(PlayerStatsButtonOffsetY, "8. Player Stats", "ButtonOffsetY");
        MigrateOldSetting(NetInfoEnabled, "9. Network Info", "Enabled");
        MigrateOldSetting(NetInfoFontSize, "9. Network Info", "FontSize");
        MigrateOldSetting(NetInfoOffsetX, "9. Network Info", "OffsetX");
        MigrateOldSetting(NetInfoOffsetY, "9. Network Info", "OffsetY");
        MigrateOldSetting(AutoEatEnabled, "10. Auto Eat", "Enabled");
        MigrateOldSetting(AutoEatThresholdPercent, "10. Auto Eat", "ThresholdPercent");

        // Dropping this before the move into 2. Chests & Stations means that move finds no [4.
        // Quick Stack] QuickStackKey. The current QuickStackKey entry keeps what it already has,
        // and the old line is gone from the file after the save below.
        OrphanedEntries().Remove(new ConfigDefinition("4. Quick Stack", "QuickStackKey"));

        // Each call moves every value stored in the listed old sections under a key that some
        // entry in the new section still uses. Old sections are tried in the order given and every
        // one found is applied, so the last listed section holding the key wins, unless the entry
        // already had its own saved value.
        MigrateSection("2. Chests & Stations", "2. Batch Deposit", "3. Nearby Chests", "4. Quick Stack");
        MigrateSection("3. Crafting", "5. Repair", "6. Crafting");
        MigrateSection("4. Combat & Survival", "7. Combat");
        MigrateSection("5. Interface", "9. Network Info");
        MigrateSection("6. Building", "12. Building");
        MigrateSection("7. Time & Weather", "13. Time & Weather");
        // Example for a key like NeverOverweight: [10. Cheats], [9. Cheats] and [8. Cheats] are
        // checked in that order. If 10. and 9. both hold it, both are removed and the value from
        // 9. is the one kept.
        MigrateSection("11. Cheats", "10. Cheats", "9. Cheats", "8. Cheats");
        MigrateSection("10. Farming", "10. Planting");

        // Two old keys feed the same entry, after the section move above has had its turn. If
        // Farming and PlantAnything are both still in the file, both are removed and
        // PlantAnything, handled second, is the value kept. A value already saved for the current
        // entry beats both.
        MigrateOldSetting(FarmingSettings.ExpandedFarming, "10. Planting", "Farming");
        MigrateOldSetting(FarmingSettings.ExpandedFarming, "10. Planting", "PlantAnything");

        // Deletes old button offset keys from both the current and the former section without
        // carrying them anywhere. No bound entry in 2. Chests & Stations uses these keys, so the
        // section move above never reached them. That makes eight removals, two sections by four
        // keys; a key missing from the file is simply not found.
        foreach (string section in new[] { "2. Chests & Stations", "4. Quick Stack" })
            foreach (string key in new[] { "QuickStackButtonOffsetX", "QuickStackButtonOffsetY", "ButtonOffsetX", "ButtonOffsetY" })
                OrphanedEntries().Remove(new ConfigDefinition(section, key));

        // Deletes the copy of SeasonalItemsAllYear left in the cheats section without carrying its
        // value over. The move into 6. Building looks only in 12. Building.
        OrphanedEntries().Remove(new ConfigDefinition("11. Cheats", "SeasonalItemsAllYear"));

        // Writes the moved values and rewrites the file without the removed old entries, because
        // BepInEx saves orphaned entries along with the bound ones.
        Config.Save();
    }

    /// <summary>
    /// Reads ConfigFile's OrphanedEntries property by reflection on every call: the values the file
    /// held that no Bind has claimed. It returns the live dictionary, so removing from it changes
    /// what Config.Save writes. If the property is missing or has another type, a new empty
    /// dictionary comes back instead. In that case the snapshot in Awake is empty, no old value is
    /// ever found and removals change nothing.
    /// </summary>
    private System.Collections.Generic.Dictionary<ConfigDefinition, string> OrphanedEntries() =>
        AccessTools.Property(typeof(ConfigFile), "OrphanedEntries")
            ?.GetValue(Config) as System.Collections.Generic.Dictionary<ConfigDefinition, string> ?? [];

    /// <summary>
    /// Copies one old value, given its old section and key, into entry, with three outcomes. With
    /// no old value nothing happens. If the entry had its own saved value before binding, the old
    /// one is discarded. Otherwise the old string is parsed into entry and a log line records the
    /// move. Example: [2. Batch Deposit] ModifierKey = RightShift with no saved
    /// BatchDepositModifierKey turns BatchModifierKey into RightShift.
    /// </summary>
    private void MigrateOldSetting(ConfigEntryBase entry, string oldSection, string oldKey)
    {
        var orphans = OrphanedEntries();
        var oldDefinition = new ConfigDefinition(oldSection, oldKey);
        if (!orphans.TryGetValue(oldDefinition, out string? serialized))
            return;

        // Removed in both remaining cases, so each old value is used at most once and is gone from
        // the file after Save.
        orphans.Remove(oldDefinition);

        // A value saved under the current name wins over any old one. The check needs the snapshot
        // taken before binding, because by now Bind has already taken that value out of the
        // orphans.
        if (_savedBeforeBind.Contains(entry.Definition))
            return;

        // The string goes through the entry's own parsing, so an old value outside an
        // AcceptableValueRange is clamped just like a freshly loaded one.
        entry.SetSerializedValue(serialized);
        Log.LogInfo($"Moved setting [{oldSection}] {oldKey} to [{entry.Definition.Section}] {entry.Definition.Key}.");
    }

    /// <summary>
    /// Moves values for every entry bound in section from each of oldSections, matching on the
    /// entry's current key. Only keys that some bound entry uses are looked for; any other old key
    /// stays orphaned unless it is removed elsewhere.
    /// </summary>
    private void MigrateSection(string section, params string[] oldSections)
    {
        // Iterating Config goes over every bound entry in all sections. The match compares the
        // whole section string, so 6. Building and 12. Building count as different sections.
        var entries = new System.Collections.Generic.List<ConfigEntryBase>();
        foreach (var entry in Config)
            if (entry.Key.Section == section)
                entries.Add(entry.Value);

        // For each entry, all old sections are tried before the next entry, in the order they were
        // passed.
        foreach (var entry in entries)
            foreach (string oldSection in oldSections)
                MigrateOldSetting(entry, oldSection, entry.Definition.Key);
    }

    /// <summary>
    /// When Unity destroys the component, this removes every patch made under this plugin's Harmony
    /// id. The SettingChanged handlers subscribed in Awake stay attached.
    /// </summary>
    private void OnDestroy() => _harmony.UnpatchSelf();
}
