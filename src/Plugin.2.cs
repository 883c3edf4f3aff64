/*
 * Declares every user setting, migrates values saved under older section and key names, and starts
 * the plugin. Awake binds each option to a BepInEx config entry held in a static property, which
 * the rest of the mod reads through the class name. A snapshot of the orphaned keys, taken before
 * the first Bind, lets the two migration helpers tell a setting the user already saved from one
 * that just got its default. Both helpers share the one orphan dictionary, so a key removed by an
 * earlier step is gone for every later step. After saving the file, Awake applies either the full
 * set of Harmony patches or, when Enabled is off, three patch classes and the localization.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;
using ValheimPureQoLModPack.Utils;

namespace ValheimPureQoLModPack
{
    /// <summary>
    /// BepInEx identifies the plugin by the GUID, name and version in this attribute. The same GUID
    /// is also the id of the Harmony instance at the bottom of the class, so UnpatchSelf in
    /// OnDestroy removes the patches made through it.
    /// </summary>
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGUID = "com.dralenor.valheimpureqolmodpack";
        public const string PluginName = "ValheimPureQoLModPack";
        /// <summary>
        /// Used by the attribute and in the startup log line of Awake.
        /// </summary>
        public const string PluginVersion = "1.1.1";

        // Keys present in the config file before Bind() ran.
        private HashSet<ConfigDefinition> _savedBeforeBind;

        /// <summary>
        /// Assigned as the first step of Awake. Log reads Instance.Logger through it, so Log works
        /// only once Awake has begun, and the log calls later in Awake depend on that order.
        /// </summary>
        public static Plugin Instance { get; private set; }
        public static BepInEx.Logging.ManualLogSource Log => Instance.Logger;

        // 1. General
        public static BepInEx.Configuration.ConfigEntry<bool> ModEnabled { get; private set; }

        // 1. General — Camera
        public static BepInEx.Configuration.ConfigEntry<float> ZoomOutOnFoot { get; private set; }
        /// <summary>
        /// Like the other setting properties, it stays null until Awake binds it, and only code
        /// inside this class can assign it.
        /// </summary>
        public static BepInEx.Configuration.ConfigEntry<float> ZoomOutMounted { get; private set; }
        public static BepInEx.Configuration.ConfigEntry<float> ZoomOutBoat { get; private set; }

        // 1. General — Swimming, 2. Chests & Stations (batch deposit)
        public static BepInEx.Configuration.ConfigEntry<bool> EquipmentInWater { get; private set; }
        public static BepInEx.Configuration.ConfigEntry<bool> BatchDepositEnabled { get; private set; }
        /// <summary>
        /// KeyCode settings are stored in the file by the enum member's name, so a value such as
        /// LeftShift can be edited by hand.
        /// </summary>
        public static BepInEx.Configuration.ConfigEntry<KeyCode> BatchModifierKey { get; private set; }
        public static BepInEx.Configuration.ConfigEntry<bool> ShowTooltipHint { get; private set; }

        // 2. Chests & Stations (nearby chests)
        public static BepInEx.Configuration.ConfigEntry<bool> AutoPullFromChests { get; private set; }
        public static BepInEx.Configuration.ConfigEntry<float> AutoPullRange { get; private set; }

        // 2. Chests & Stations (quick stack)
        public static BepInEx.Configuration.ConfigEntry<bool> QuickStackEnabled { get; private set; }
        public static BepInEx.Configuration.ConfigEntry<float> QuickStackRange { get; private set; }
        public static BepInEx.Configuration.ConfigEntry<bool> QuickStackOnlyExistingStacks { get; private set; }
        /// <summary>
        /// The property shares its name with its enum type, which is why the Bind call in Awake
        /// spells the default as Utils.QuickStackMode.LockedSlots.
        /// </summary>
        public static BepInEx.Configuration.ConfigEntry<QuickStackMode> QuickStackMode { get; private set; }
        public static BepInEx.Configuration.ConfigEntry<KeyCode> QuickStackLockKey { get; private set; }

        // 2. Chests & Stations (sort)
        public static BepInEx.Configuration.ConfigEntry<bool> SortEnabled { get; private set; }

        // 2. Chests & Stations (restock)
        public static BepInEx.Configuration.ConfigEntry<bool> RestockEnabled { get; private set; }
        /// <summary>
        /// Bound further down, in Awake's chests and stations block. Its place among the fields has
        /// no effect on the file, because BepInEx groups entries by the section name given to Bind.
        /// </summary>
        public static BepInEx.Configuration.ConfigEntry<bool> TrashEnabled { get; private set; }
        public static BepInEx.Configuration.ConfigEntry<bool> EquipmentSlots { get; private set; }
        // 2. Chests & Stations (appearance slots)
        public static BepInEx.Configuration.ConfigEntry<bool> AppearanceSlots { get; private set; }
        public static BepInEx.Configuration.ConfigEntry<bool> AppearanceWeightless { get; private set; }
        public static BepInEx.Configuration.ConfigEntry<bool> HideHelmet { get; private set; }
        public static BepInEx.Configuration.ConfigEntry<bool> HideChest { get; private set; }
        public static BepInEx.Configuration.ConfigEntry<bool> HideLegs { get; private set; }
        public static BepInEx.Configuration.ConfigEntry<bool> HideCape { get; private set; }
        /// <summary>
        /// Bound in the restock block of Awake, beside RestockEnabled, although it is declared
        /// among the appearance settings.
        /// </summary>
        public static BepInEx.Configuration.ConfigEntry<float> RestockRange { get; private set; }

        /// <summary>
        /// These three hotkeys are bound in the same section as the buttons they trigger. Only
        /// QuickStackKey has an older copy in the file that is removed explicitly before the
        /// section migration.
        /// </summary>
        public static BepInEx.Configuration.ConfigEntry<KeyCode> QuickStackKey { get; private set; }
        public static BepInEx.Configuration.ConfigEntry<KeyCode> RestockKey { get; private set; }
        public static BepInEx.Configuration.ConfigEntry<KeyCode> SortKey { get; private set; }

        // 3. Crafting
        public static BepInEx.Configuration.ConfigEntry<bool> CraftingQueueEnabled { get; private set; }
        public static BepInEx.Configuration.ConfigEntry<float> QueueButtonOffsetX { get; private set; }
        public static BepInEx.Configuration.ConfigEntry<float> QueueButtonOffsetY { get; private set; }
        public static BepInEx.Configuration.ConfigEntry<bool> CraftingSearchEnabled { get; private set; }

        // 3. Crafting — Repair
        public static BepInEx.Configuration.ConfigEntry<bool> RepairAll { get; private set; }

        // 4. Combat & Survival
        public static BepInEx.Configuration.ConfigEntry<bool> StickyAttack { get; private set; }
        public static BepInEx.Configuration.ConfigEntry<bool> StickyBlock { get; private set; }
        public static BepInEx.Configuration.ConfigEntry<KeyCode> StickyModifierKey { get; private set; }

        // 5. Interface
        public static BepInEx.Configuration.ConfigEntry<bool> PlayerStatsEnabled { get; private set; }
        public static BepInEx.Configuration.ConfigEntry<float> PlayerStatsButtonOffsetX { get; private set; }
        public static BepInEx.Configuration.ConfigEntry<float> PlayerStatsButtonOffsetY { get; private set; }
        public static BepInEx.Configuration.ConfigEntry<bool> NetInfoEnabled { get; private set; }
        public static BepInEx.Configuration.ConfigEntry<bool> NetInfoShowPing { get; private set; }
        public static BepInEx.Configuration.ConfigEntry<bool> NetInfoShowServerDelay { get; private set; }
        public static BepInEx.Configuration.ConfigEntry<bool> NetInfoShowPacketLoss { get; private set; }
        public static BepInEx.Configuration.ConfigEntry<bool> NetInfoShowNearbyPlayers { get; private set; }
        public static BepInEx.Configuration.ConfigEntry<bool> NetInfoShowCreatureOwner { get; private set; }
        /// <summary>
        /// The ping thresholds carry no AcceptableValueRange, so the number in the file is used as
        /// written and nothing here compares warn with bad.
        /// </summary>
        public static BepInEx.Configuration.ConfigEntry<int> NetInfoPingWarnMs { get; private set; }
        public static BepInEx.Configuration.ConfigEntry<int> NetInfoPingBadMs { get; private set; }
        public static BepInEx.Configuration.ConfigEntry<int> NetInfoServerDelayMinMs { get; private set; }
        public static BepInEx.Configuration.ConfigEntry<float> NetInfoPacketLossMinPercent { get; private set; }
        public static BepInEx.Configuration.ConfigEntry<float> NetInfoFontSize { get; private set; }
        public static BepInEx.Configuration.ConfigEntry<float> NetInfoOffsetX { get; private set; }
        public static BepInEx.Configuration.ConfigEntry<float> NetInfoOffsetY { get; private set; }

        // 4. Combat & Survival
        public static BepInEx.Configuration.ConfigEntry<bool> AutoEatEnabled { get; private set; }
        public static BepInEx.Configuration.ConfigEntry<int> AutoEatThresholdPercent { get; private set; }

        // 8. Portals
        public static BepInEx.Configuration.ConfigEntry<bool> PortalMap { get; private set; }
        public static BepInEx.Configuration.ConfigEntry<bool> PortalAutoMarkers { get; private set; }
        /// <summary>
        /// These three settings share the PortalPassMode enum. Each takes one of the values the
        /// descriptions list: Off, StonePortals or AllPortals.
        /// </summary>
        public static BepInEx.Configuration.ConfigEntry<PortalPassMode> PortalCarts { get; private set; }
        public static BepInEx.Configuration.ConfigEntry<PortalPassMode> TamedThroughPortals { get; private set; }
        public static BepInEx.Configuration.ConfigEntry<PortalPassMode> SummonsThroughPortals { get; private set; }
        public static BepInEx.Configuration.ConfigEntry<KeyCode> TamedThroughPortalsKey { get; private set; }
        public static BepInEx.Configuration.ConfigEntry<bool> PortalIndestructible { get; private set; }

        // 9. Cheats
        public static BepInEx.Configuration.ConfigEntry<bool> CheatLowStaminaUse { get; private set; }
        public static BepInEx.Configuration.ConfigEntry<bool> CheatLowEitrUse { get; private set; }
        public static BepInEx.Configuration.ConfigEntry<float> CheatSkillGainMultiplier { get; private set; }
        public static BepInEx.Configuration.ConfigEntry<bool> CheatNeverOverweight { get; private set; }
        public static BepInEx.Configuration.ConfigEntry<float> CheatDropChanceMultiplier { get; private set; }
        public static BepInEx.Configuration.ConfigEntry<float> CheatTrophyChanceMultiplier { get; private set; }
        public static BepInEx.Configuration.ConfigEntry<float> CheatSpawnRateMultiplier { get; private set; }
        public static BepInEx.Configuration.ConfigEntry<float> CheatSpawnPopulationMultiplier { get; private set; }
        public static BepInEx.Configuration.ConfigEntry<float> CheatSpawnGroupSizeMultiplier { get; private set; }

        // 6. Building
        public static BepInEx.Configuration.ConfigEntry<bool> DeconstructToInventory { get; private set; }
        public static BepInEx.Configuration.ConfigEntry<bool> RemovableCarts { get; private set; }
        public static BepInEx.Configuration.ConfigEntry<bool> RemovableShips { get; private set; }
        public static BepInEx.Configuration.ConfigEntry<bool> AreaRepair { get; private set; }
        public static BepInEx.Configuration.ConfigEntry<float> AreaRepairRadius { get; private set; }
        public static BepInEx.Configuration.ConfigEntry<bool> BuildUndo { get; private set; }
        public static BepInEx.Configuration.ConfigEntry<KeyCode> UndoKey { get; private set; }
        public static BepInEx.Configuration.ConfigEntry<KeyCode> UndoModifierKey { get; private set; }
        public static BepInEx.Configuration.ConfigEntry<bool> SeasonalItemsAllYear { get; private set; }
        public static BepInEx.Configuration.ConfigEntry<bool> StabilityPreview { get; private set; }

        // 7. Time & Weather
        public static BepInEx.Configuration.ConfigEntry<Patches.TimeOfDayMode> TimeOfDay { get; private set; }
        public static BepInEx.Configuration.ConfigEntry<int> DaylightPercent { get; private set; }
        public static BepInEx.Configuration.ConfigEntry<Patches.WeatherMode> Weather { get; private set; }
        public static BepInEx.Configuration.ConfigEntry<bool> NoMistyWeather { get; private set; }
        public static BepInEx.Configuration.ConfigEntry<bool> WindOverride { get; private set; }
        public static BepInEx.Configuration.ConfigEntry<float> WindDirection { get; private set; }
        public static BepInEx.Configuration.ConfigEntry<float> WindStrength { get; private set; }
        public static BepInEx.Configuration.ConfigEntry<float> BoatSpeedMultiplier { get; private set; }
        public static BepInEx.Configuration.ConfigEntry<bool> BoatAnchorWhenLeft { get; private set; }
        public static BepInEx.Configuration.ConfigEntry<KeyCode> BoatAnchorKey { get; private set; }

        /// <summary>
        /// The order of steps matters. Binding comes first because both migration helpers write
        /// into bound entries, and MigrateSection enumerates them. Migration comes before Save so
        /// that the file is written with the carried-over values and without the consumed old keys.
        /// Save comes before the Enabled check so a disabled plugin still writes the complete file.
        /// </summary>
        private void Awake()
        {
            // Must come before anything that calls Log, since Log dereferences Instance.
            Instance = this;

            // Taken before the first Bind. Bind moves a saved value out of the orphan list into
            // its new entry, so afterwards the orphans no longer show which new keys the file
            // already held. Example: a file that holds [3. Crafting] QueueEnabled has it in this
            // set, so the migration of [6. Crafting Queue] Enabled only drops the old line and
            // keeps the saved QueueEnabled.
            _savedBeforeBind = new HashSet<ConfigDefinition>(OrphanedEntries().Keys);

            // 1. General
            ModEnabled = Config.Bind("1. General", "Enabled", true,
                "Enable or disable this mod.");

            // With an AcceptableValueRange, BepInEx clamps the value into 1–4, both when it is
            // loaded from the file and when it is set later, so a saved 6 becomes 4. The two zoom
            // settings below use the same bounds.
            ZoomOutOnFoot = Config.Bind("1. General", "ZoomOutOnFoot", 1f,
                new BepInEx.Configuration.ConfigDescription(
                    "How far the camera can zoom out on foot, as a multiple of the game's limit. 1 is the normal game.",
                    new BepInEx.Configuration.AcceptableValueRange<float>(1f, 4f)));
            ZoomOutMounted = Config.Bind("1. General", "ZoomOutMounted", 1f,
                new BepInEx.Configuration.ConfigDescription(
                    "How far the camera can zoom out while riding, as a multiple of the game's on-foot limit (the game uses that one for riding too). 1 is the normal game.",
                    new BepInEx.Configuration.AcceptableValueRange<float>(1f, 4f)));
            ZoomOutBoat = Config.Bind("1. General", "ZoomOutBoat", 1f,
                new BepInEx.Configuration.ConfigDescription(
                    "How far the camera can zoom out while steering a ship, as a multiple of the game's steering limit. 1 is the normal game.",
                    new BepInEx.Configuration.AcceptableValueRange<float>(1f, 4f)));

            // 1. General — Swimming
            EquipmentInWater = Config.Bind("1. General", "EquipmentInWater", true,
                "While swimming, weapons, tools, shields and torches stay in your hands and can be equipped and used. Swimming still drains stamina as usual.");
            // 2. Chests & Stations
            BatchDepositEnabled = Config.Bind("2. Chests & Stations", "BatchDepositEnabled", true,
                "Holding the modifier key while pressing E fills a smelter, kiln, fire or cooking station in one go.");
            // The property is BatchModifierKey, but the file key is BatchDepositModifierKey. The
            // explicit migration further down maps the older [2. Batch Deposit] ModifierKey onto
            // this file key, not onto the property name.
            BatchModifierKey = Config.Bind("2. Chests & Stations", "BatchDepositModifierKey", KeyCode.LeftShift,
                "Key to hold while pressing E to batch deposit into Smelters, Fireplaces, Torches, etc.");
            ShowTooltipHint = Config.Bind("2. Chests & Stations", "ShowTooltipHint", true,
                "Show the batch deposit hotkey hint in hover text prompts.");

            // 2. Chests & Stations (nearby chests)
            AutoPullFromChests = Config.Bind("2. Chests & Stations", "AutoPullFromChests", true,
                "Enable pulling fuel and materials from nearby containers/chests.");
            // No range is attached, so the radius is used as written. The same holds for
            // QuickStackRange and RestockRange, which both default to 10 as well.
            AutoPullRange = Config.Bind("2. Chests & Stations", "AutoPullRange", 10f,
                "Radius in meters around the structure to search for nearby containers.");

            // 2. Chests & Stations (quick stack)
            QuickStackEnabled = Config.Bind("2. Chests & Stations", "QuickStackEnabled", true,
                "Add a Quick Stack button to the inventory that sends items to nearby chests.");
            QuickStackRange = Config.Bind("2. Chests & Stations", "QuickStackRange", 10f,
                "Radius in meters around the player to search for chests to quick-stack into.");
            QuickStackOnlyExistingStacks = Config.Bind("2. Chests & Stations", "QuickStackOnlyExistingStacks", true,
                "Only quick-stack an item into chests that already contain that item type, instead of any accessible chest.");
            // Within this class, the bare name QuickStackMode refers to the property, so the enum
            // default needs the namespace-qualified type name.
            QuickStackMode = Config.Bind("2. Chests & Stations", "QuickStackMode", Utils.QuickStackMode.LockedSlots,
                "How to keep items out of Quick Stack. LockedSlots: hold the lock key and click inventory slots to lock them; whatever sits in a locked slot stays. LockedItems: hold the lock key and click items to lock them; a locked item stays, and Sort leaves it where it is. The lock follows the item and is forgotten once it leaves your inventory (dropped, put in a chest, death). HoveredItem: with the mouse over an item, the Quick Stack key sends only that item.");
            // LeftAlt is also the default of StickyModifierKey and TamedThroughPortalsKey. None of
            // the three Bind calls checks whether another setting uses the same key.
            QuickStackLockKey = Config.Bind("2. Chests & Stations", "QuickStackLockKey", KeyCode.LeftAlt,
                "Key to hold while clicking an inventory slot or item to lock or unlock it for Quick Stack (LockedSlots and LockedItems modes).");

            // 2. Chests & Stations (sort)
            SortEnabled = Config.Bind("2. Chests & Stations", "SortEnabled", true,
                "Sort buttons for your inventory (under Restock; the hotbar row stays as it is) and for the open chest. Partial stacks are merged and items are laid out by kind, then by name.");

            // 2. Chests & Stations (restock)
            RestockEnabled = Config.Bind("2. Chests & Stations", "RestockEnabled", true,
                "A Restock button in the inventory that fills up the partial ammo, food and potion stacks you carry from nearby chests (the open one included).");
            RestockRange = Config.Bind("2. Chests & Stations", "RestockRange", 10f,
                "Radius in meters around the player to search for chests to restock from.");

            // Bound under the new section. Awake removes the old [4. Quick Stack] QuickStackKey
            // before MigrateSection runs, so this entry keeps its default of Q or its own saved
            // value, never the old one.
            QuickStackKey = Config.Bind("2. Chests & Stations", "QuickStackKey", KeyCode.Q,
                "Key that quick-stacks into nearby chests while the inventory is open and the mouse is over it. None turns it off.");
            RestockKey = Config.Bind("2. Chests & Stations", "RestockKey", KeyCode.R,
                "Key that restocks from nearby chests while the inventory is open. None turns it off.");
            SortKey = Config.Bind("2. Chests & Stations", "SortKey", KeyCode.S,
                "Key that sorts while the inventory is open: the open chest, or your inventory when no chest is open. None turns it off.");
            TrashEnabled = Config.Bind("2. Chests & Stations", "TrashEnabled", true,
                "A trash slot under the armor value in the inventory: drop an item on it and confirm to delete it. Hold Shift to skip the confirmation.");
            // An on/off flag whose change handling lives outside this file. Unlike the appearance
            // settings below, it gets no SettingChanged handler here.
            EquipmentSlots = Config.Bind("2. Chests & Stations", "EquipmentSlots", true,
                "Worn helmet, chest, legs, cape, utility item and trinket sit in their own panel beside the inventory instead of taking inventory space. Turning this off moves them back into the inventory, still worn; it needs free room for them, and without it the setting switches back on. Nothing is ever deleted. Before removing the mod, turn this off; otherwise the game drops the worn items at your feet on the next load.");
            AppearanceSlots = Config.Bind("2. Chests & Stations", "AppearanceSlots", true,
                "An Appearance button under the equipment slots panel switches it to a second set of Head, Chest, Legs and Cape slots. A helmet, chest, legs or cape put there (dragged in, or equipped while they're shown) only changes how you look, to every player; your worn gear keeps its armor and effects. An empty appearance slot shows the worn gear. Needs the equipment slots. Turning this off moves the appearance items back into the inventory; without room for them, it switches back on.");
            AppearanceWeightless = Config.Bind("2. Chests & Stations", "AppearanceWeightless", true,
                "Items in the appearance slots weigh nothing. Off: they weigh what they normally do.");
            HideHelmet = Config.Bind("2. Chests & Stations", "HideHelmet", false,
                "Your character shows no helmet, whatever is worn or in the appearance slot. The helmet still works.");
            HideChest = Config.Bind("2. Chests & Stations", "HideChest", false,
                "Your character shows no chest armor, whatever is worn or in the appearance slot. The armor still works.");
            HideLegs = Config.Bind("2. Chests & Stations", "HideLegs", false,
                "Your character shows no leg armor, whatever is worn or in the appearance slot. The armor still works.");
            HideCape = Config.Bind("2. Chests & Stations", "HideCape", false,
                "Your character shows no cape, whatever is worn or in the appearance slot. The cape still works.");
            // Handlers are attached only after all seven entries are bound. ModEnabled is bound at
            // the top of Awake and the six others just above, so none of them is null here. A
            // change to any one of them, Enabled included, calls the same handler.
            foreach (var changed in new[] { AppearanceSlots, AppearanceWeightless, HideHelmet, HideChest, HideLegs, HideCape, ModEnabled })
            {
                // The sender and event arguments are discarded, so the handler learns neither
                // which setting changed nor its new value.
                changed.SettingChanged += (_, __) => Utils.Appearance.OnSettingChanged();
            }

            // 3. Crafting
            CraftingQueueEnabled = Config.Bind("3. Crafting", "QueueEnabled", true,
                "Add a Queue button at crafting stations to line up several crafts/upgrades that run one after another.");
            // The pixel offsets carry no range, so negative and large values are used as written.
            QueueButtonOffsetX = Config.Bind("3. Crafting", "QueueButtonOffsetX", 0f,
                "Horizontal offset in pixels of the Queue button, relative to its spot at the right of the Craft button (positive = right).");
            QueueButtonOffsetY = Config.Bind("3. Crafting", "QueueButtonOffsetY", 0f,
                "Vertical offset in pixels of the Queue button, relative to its spot at the right of the Craft button (positive = up).");
            // The file key is SearchEnabled, without the Crafting prefix of the property. The [6.
            // Crafting] section migration can carry over an older entry only if it has exactly
            // this key.
            CraftingSearchEnabled = Config.Bind("3. Crafting", "SearchEnabled", true,
                "Add a search field above the recipe list of every crafting interface that shows only recipes whose name contains the text.");

            // 3. Crafting — Repair
            RepairAll = Config.Bind("3. Crafting", "RepairAll", true,
                "Repair button at a crafting station repairs every repairable item at once instead of one at a time.");

            // 4. Combat & Survival
            StickyModifierKey = Config.Bind("4. Combat & Survival", "StickyModifierKey", KeyCode.LeftAlt,
                "Hold this key while clicking Attack or Block to keep it held until you click that button again. Plain clicks stay vanilla. Avoid LeftControl (crouch) and Tab (inventory).");
            StickyAttack = Config.Bind("4. Combat & Survival", "StickyAttack", true,
                "Modifier + Attack keeps attacking as if the button were held (bows stay drawn) until the next Attack click.");
            StickyBlock = Config.Bind("4. Combat & Survival", "StickyBlock", true,
                "Modifier + Block keeps blocking until the next Block click. Ignored while the game's own Toggle block setting is on.");

            // 5. Interface
            PlayerStatsEnabled = Config.Bind("5. Interface", "PlayerStatsEnabled", true,
                "Add a Stats button next to Skills/Trophies in the inventory, showing enemies killed and time alive since your last death. Kills and real time are counted from when this is enabled.");
            PlayerStatsButtonOffsetX = Config.Bind("5. Interface", "PlayerStatsButtonOffsetX", 0f,
                "Horizontal offset in pixels of the Stats button, relative to its spot below the vanilla Skills/Trophies buttons (positive = right).");
            PlayerStatsButtonOffsetY = Config.Bind("5. Interface", "PlayerStatsButtonOffsetY", 0f,
                "Vertical offset in pixels of the Stats button, relative to its spot below the vanilla Skills/Trophies buttons (positive = up).");
            NetInfoEnabled = Config.Bind("5. Interface", "NetInfoEnabled", true,
                "Show a small line of network info under the minimap, to tell whether lag comes from your connection, the server or another player.");
            // The file keys of the network info options lack the NetInfo prefix that the
            // properties carry. MigrateSection matches by key, so it can carry over a [9. Network
            // Info] entry only when the key is the same, such as ShowPing.
            NetInfoShowPing = Config.Bind("5. Interface", "ShowPing", true,
                "Show your ping to the server (when hosting: the average ping of the connected players). Hidden when playing alone.");
            NetInfoShowServerDelay = Config.Bind("5. Interface", "ShowServerDelay", true,
                "Show how long the server takes to answer on top of the network time, when it reaches ServerDelayMinMs. High values mean the server itself is overloaded. Not shown while hosting.");
            NetInfoShowPacketLoss = Config.Bind("5. Interface", "ShowPacketLoss", true,
                "Show the share of lost packets on your connection, when it reaches PacketLossMinPercent. Loss causes rubber-banding even with a low ping.");
            NetInfoShowNearbyPlayers = Config.Bind("5. Interface", "ShowNearbyPlayers", true,
                "Show how many other players are close enough to share your area (the game's active area). Hidden when nobody is.");
            // The file key is ShowEnemyOwner, while the property is NetInfoShowCreatureOwner. Any
            // lookup has to use the key.
            NetInfoShowCreatureOwner = Config.Bind("5. Interface", "ShowEnemyOwner", true,
                "Show whose game runs most creatures around you. When it's another player, what you feel from those creatures is roughly your ping plus theirs. Only shown with players nearby.");
            // Plain ints with no AcceptableValueRange, like PingBadMs and ServerDelayMinMs below,
            // so the saved number is taken as it stands.
            NetInfoPingWarnMs = Config.Bind("5. Interface", "PingWarnMs", 120,
                "Ping in milliseconds from which it shows in yellow.");
            NetInfoPingBadMs = Config.Bind("5. Interface", "PingBadMs", 250,
                "Ping in milliseconds from which it shows in red. It also turns red while the game shows its bad connection warning.");
            NetInfoServerDelayMinMs = Config.Bind("5. Interface", "ServerDelayMinMs", 60,
                "Server delay in milliseconds from which it is shown (red from twice this).");
            // A float percent: 1 means one percent, not a fraction of one.
            NetInfoPacketLossMinPercent = Config.Bind("5. Interface", "PacketLossMinPercent", 1f,
                "Packet loss in percent from which it is shown (red from 5%).");
            NetInfoFontSize = Config.Bind("5. Interface", "NetInfoFontSize", 16f,
                "Text size of the network info line.");
            NetInfoOffsetX = Config.Bind("5. Interface", "NetInfoOffsetX", 0f,
                "Horizontal offset in pixels of the network info line, relative to its spot centered under the minimap (positive = right).");
            NetInfoOffsetY = Config.Bind("5. Interface", "NetInfoOffsetY", 0f,
                "Vertical offset in pixels of the network info line, relative to its spot under the minimap (positive = up).");

            // 4. Combat & Survival
            AutoEatEnabled = Config.Bind("4. Combat & Survival", "AutoEatEnabled", true,
                "When one of your foods is about to run out, eat the same food again from your inventory. Nothing happens if you don't carry that food.");
            // Clamped into 1–50, so a saved 80 loads as 50 and a saved 0 loads as 1.
            AutoEatThresholdPercent = Config.Bind("4. Combat & Survival", "AutoEatThresholdPercent", 10,
                new BepInEx.Configuration.ConfigDescription(
                    "Share of a food's time left when it gets eaten again. The game only allows eating a food again below half its time, so 50 is the most.",
                    new BepInEx.Configuration.AcceptableValueRange<int>(1, 50)));

            // 8. Portals
            PortalMap = Config.Bind("8. Portals", "PortalMap", true,
                "Shift+E on a portal opens the map: click a portal marker (the map's portal icon) or a name in the list beside the map to travel there. If no portal stands at that marker anymore, you are taken back to the portal you left. In single player or when hosting, portals not on your map yet show faded and can be chosen too. In a world without a map, the list opens on its own. Walking into a portal still takes you to the one with the same name, as usual.");
            PortalAutoMarkers = Config.Bind("8. Portals", "PortalMarkers", true,
                "Puts a portal marker on the map, with the portal's name, when you build a portal, look at one or arrive through one. The marker follows renames and goes away once you pass by and the portal is gone. Markers you placed yourself are never changed or removed. Share them with the cartography table like any marker.");
            // All three portal pass settings default to AllPortals, the most permissive of the
            // three values.
            PortalCarts = Config.Bind("8. Portals", "CartsThroughPortals", PortalPassMode.AllPortals,
                "Which portals carts can go through: Off, StonePortals (only portals that let every item through, the game's \"Portal – Stone\") or AllPortals. Shift+E on a cart standing near a portal, or at the portal, takes the cart along (not one being pulled): to the portal you choose on the map, or with the portal map off, to the linked portal. You arrive as usual and the cart is set down beside you. Ore and other items portals refuse follow the world's rule, as set by the host: they go only where it allows them (the stone portal always does).");
            TamedThroughPortals = Config.Bind("8. Portals", "TamedThroughPortals", PortalPassMode.AllPortals,
                "Which portals tamed creatures can go through: Off, StonePortals (only portals that let every item through, the game's \"Portal – Stone\") or AllPortals. Hold the key below and press E on a tamed creature standing near a portal to take it along: to the portal you choose on the map, or with the map choice off, to the linked portal. You arrive as usual and the creature is set down beside you. A creature someone is riding can't go.");
            TamedThroughPortalsKey = Config.Bind("8. Portals", "TamedThroughPortalsKey", KeyCode.LeftAlt,
                "Key to hold while pressing E on a tamed creature near a portal to take it through. (Shift+E stays the game's rename.)");
            SummonsThroughPortals = Config.Bind("8. Portals", "SummonsThroughPortals", PortalPassMode.AllPortals,
                "Which portals your summons (skeletons and other summoned creatures following you) come along through: Off, StonePortals (only portals that let every item through) or AllPortals. On every portal trip, the ones near you are set down beside you on arrival instead of vanishing. When choosing the destination on the map, a button can leave them behind. Other players' summons stay.");
            // Defaults to off, unlike most other options in this class.
            PortalIndestructible = Config.Bind("8. Portals", "IndestructiblePortals", false,
                "Portals take no damage: monsters, raids, players, fire, weather and losing support can't break them. Taking one down with the hammer still works. In multiplayer this applies when the game puts you in charge of the portal or of the attacker (usually when you are the nearest player); players without the mod near the portal can still damage it.");

            // 9. Cheats
            CheatLowStaminaUse = Config.Bind("9. Cheats", "LowStaminaUse", false,
                "Running, jumping, swimming, attacking, blocking and dodging use only 0.01% of the normal stamina.");
            CheatLowEitrUse = Config.Bind("9. Cheats", "LowEitrUse", false,
                "Staffs and other eitr users spend only 0.01% of the normal eitr.");
            // Clamped into 1–10, so this multiplier can raise skill gain but never lower it.
            CheatSkillGainMultiplier = Config.Bind("9. Cheats", "SkillGainMultiplier", 1f,
                new BepInEx.Configuration.ConfigDescription(
                    "Multiplies the experience every skill gains. 1 is the normal game.",
                    new BepInEx.Configuration.AcceptableValueRange<float>(1f, 10f)));
            CheatNeverOverweight = Config.Bind("9. Cheats", "NeverOverweight", false,
                "Carrying more than your weight limit never slows you down or drains stamina.");
            CheatDropChanceMultiplier = Config.Bind("9. Cheats", "DropChanceMultiplier", 1f,
                new BepInEx.Configuration.ConfigDescription(
                    "Multiplies the chance of every creature drop except trophies (up to always dropping). 1 is the normal game. Only drops your game rolls: always when playing alone or hosting.",
                    new BepInEx.Configuration.AcceptableValueRange<float>(1f, 20f)));
            CheatTrophyChanceMultiplier = Config.Bind("9. Cheats", "TrophyChanceMultiplier", 1f,
                new BepInEx.Configuration.ConfigDescription(
                    "Multiplies the chance of creatures dropping their trophy (up to always dropping). 1 is the normal game. Only drops your game rolls: always when playing alone or hosting.",
                    new BepInEx.Configuration.AcceptableValueRange<float>(1f, 20f)));
            // The only multiplier in this class whose lower bound is below 1. It can slow spawning
            // down to a tenth as well as speed it up tenfold.
            CheatSpawnRateMultiplier = Config.Bind("9. Cheats", "SpawnRateMultiplier", 1f,
                new BepInEx.Configuration.ConfigDescription(
                    "Multiplies how often creatures spawn in the open world, from nests and spawners, and at fixed spawn points such as crypts. Population limits stay the same and raids keep their normal rate. 1 is the normal game. Only areas your game runs: always when playing alone or hosting.",
                    new BepInEx.Configuration.AcceptableValueRange<float>(0.1f, 10f)));
            CheatSpawnPopulationMultiplier = Config.Bind("9. Cheats", "SpawnPopulationMultiplier", 1f,
                new BepInEx.Configuration.ConfigDescription(
                    "Multiplies how many of a creature an area of the open world or a nest/spawner can hold at once. Fixed spawn points such as crypts always hold one, and raids stay normal. 1 is the normal game. Only areas your game runs: always when playing alone or hosting.",
                    new BepInEx.Configuration.AcceptableValueRange<float>(1f, 10f)));
            // Clamped into 1–5. The description's example, packs of 1–4 growing to 2–8 at a
            // setting of 2, is both ends of the range multiplied by the setting.
            CheatSpawnGroupSizeMultiplier = Config.Bind("9. Cheats", "SpawnGroupSizeMultiplier", 1f,
                new BepInEx.Configuration.ConfigDescription(
                    "Multiplies the size of creature packs spawning in the open world (wolves in packs of 1-4 come in 2-8 at 2). The area's creature limit grows with it so the bigger packs fit. Nests, fixed spawn points and raids stay normal. 1 is the normal game. Only areas your game runs: always when playing alone or hosting.",
                    new BepInEx.Configuration.AcceptableValueRange<float>(1f, 5f)));

            // 6. Building
            DeconstructToInventory = Config.Bind("6. Building", "DeconstructToInventory", true,
                "Materials from pieces you remove with the hammer go straight into your inventory instead of falling on the ground, even past your weight limit. What doesn't fit in a free slot still drops.");
            RemovableCarts = Config.Bind("6. Building", "RemovableCarts", true,
                "Carts can be removed with the hammer like other pieces, giving their materials back. Nobody may be pulling the cart and its cargo must be empty.");
            RemovableShips = Config.Bind("6. Building", "RemovableShips", true,
                "Ships can be removed with the hammer like other pieces, giving their materials back. Nobody may be aboard and the cargo must be empty.");
            AreaRepair = Config.Bind("6. Building", "AreaRepair", true,
                "With the hammer's repair tool selected, hold Attack to repair every damaged piece around you. Each piece costs the same stamina and hammer wear as repairing it by hand. A plain click repairs one piece as usual.");
            // Clamped into 2–30, so a saved 50 covers 30 meters and a saved 0 covers 2.
            AreaRepairRadius = Config.Bind("6. Building", "AreaRepairRadius", 10f,
                new BepInEx.Configuration.ConfigDescription(
                    "Radius in meters around you that area repair covers.",
                    new BepInEx.Configuration.AcceptableValueRange<float>(2f, 30f)));
            BuildUndo = Config.Bind("6. Building", "BuildUndo", true,
                "While the hammer is out, the undo key (Ctrl+Z by default) reverses your last placements and removals, up to 3. Undoing a placement refunds its materials; undoing a removal puts the piece back and costs its materials again.");
            // Works together with UndoModifierKey below. Per its description, None for the
            // modifier means this key alone.
            UndoKey = Config.Bind("6. Building", "UndoKey", KeyCode.Z,
                "Key that undoes the last placement or removal (together with UndoModifierKey).");
            UndoModifierKey = Config.Bind("6. Building", "UndoModifierKey", KeyCode.LeftControl,
                "Key to hold together with UndoKey. None means UndoKey alone.");
            SeasonalItemsAllYear = Config.Bind("6. Building", "SeasonalItemsAllYear", true,
                "Seasonal pieces and recipes (Yule, Halloween, Midsummer...) can be learned, built and crafted all year, with their normal materials, as during their season.");
            StabilityPreview = Config.Bind("6. Building", "StabilityPreview", true,
                "While placing a piece, its ghost shows the support it would get there, in the colors the hammer shows on placed pieces (blue: full, green to red: weaker, red: it would fall).");

            // 7. Time & Weather
            TimeOfDay = Config.Bind("7. Time & Weather", "TimeOfDay", Patches.TimeOfDayMode.Normal,
                "Normal day/night cycle, always day (noon) or always night (midnight).");
            // Clamped into 10–95. At the default of 70, the description's 20-minute cycle gives 14
            // minutes of day.
            DaylightPercent = Config.Bind("7. Time & Weather", "DaylightPercent", 70,
                new BepInEx.Configuration.ConfigDescription(
                    "Share of the 20-minute day/night cycle that is day; the game's is 70. Higher means longer days and shorter nights. The clock and day count don't change.",
                    new BepInEx.Configuration.AcceptableValueRange<int>(10, 95)));
            Weather = Config.Bind("7. Time & Weather", "Weather", Patches.WeatherMode.Normal,
                "Force a weather. Boss fights, raids, dungeons and the Mistlands keep their own.");
            NoMistyWeather = Config.Bind("7. Time & Weather", "NoMistyWeather", false,
                "Misty weather (such as in the Meadows and Black Forest) never comes up. The Mistlands' mist is not affected.");
            WindOverride = Config.Bind("7. Time & Weather", "WindOverride", false,
                "Use a fixed wind direction and strength instead of the changing wind. Also drives sailing.");
            // Clamped into 0–345 by BepInEx, so a saved 360 loads as 345.
            WindDirection = Config.Bind("7. Time & Weather", "WindDirection", 0f,
                new BepInEx.Configuration.ConfigDescription(
                    "Compass direction the fixed wind blows toward, in degrees (0 = north, 90 = east).",
                    new BepInEx.Configuration.AcceptableValueRange<float>(0f, 345f)));
            // A percent from 0 to 100, clamped like the other ranged settings.
            WindStrength = Config.Bind("7. Time & Weather", "WindStrength", 50f,
                new BepInEx.Configuration.ConfigDescription(
                    "Strength of the fixed wind, in percent.",
                    new BepInEx.Configuration.AcceptableValueRange<float>(0f, 100f)));
            BoatSpeedMultiplier = Config.Bind("7. Time & Weather", "BoatSpeedMultiplier", 1f,
                new BepInEx.Configuration.ConfigDescription(
                    "How fast boats go under sail and paddles, as a multiple of the normal speed (about). 1 is the normal game. Applies to boats your game is in charge of (the one you steer).",
                    new BepInEx.Configuration.AcceptableValueRange<float>(1f, 3f)));
            BoatAnchorWhenLeft = Config.Bind("7. Time & Weather", "BoatAnchorWhenLeft", false,
                "A boat with nobody aboard holds its spot instead of drifting with waves and wind.");
            // Defaults to None, so the anchor key does nothing until the user picks a key.
            BoatAnchorKey = Config.Bind("7. Time & Weather", "BoatAnchorKey", KeyCode.None,
                "Key that drops or raises the anchor while you steer a boat. An anchored boat holds its spot, even with the sail up, until the anchor is raised. None turns it off.");

            // Keys of the generation the user's config file came from, moved to
            // their new section and key.
            MigrateOldSetting(CraftingQueueEnabled, "6. Crafting Queue", "Enabled");
            // Each call reads one old section and key. Example: a file with [6. Crafting Queue]
            // ButtonOffsetX = 12 and no saved [3. Crafting] QueueButtonOffsetX ends up with
            // QueueButtonOffsetX at 12, and the old line is gone after Save.
            MigrateOldSetting(QueueButtonOffsetX, "6. Crafting Queue", "ButtonOffsetX");
            MigrateOldSetting(QueueButtonOffsetY, "6. Crafting Queue", "ButtonOffsetY");
            MigrateOldSetting(BatchDepositEnabled, "2. Batch Deposit", "Enabled");
            // The old key ModifierKey maps to the file key BatchDepositModifierKey, which
            // MigrateSection could not match by key name alone.
            MigrateOldSetting(BatchModifierKey, "2. Batch Deposit", "ModifierKey");
            // These explicit moves run before the section moves below. They remove their old keys,
            // so a later MigrateSection over the same old section no longer sees them.
            MigrateOldSetting(QuickStackEnabled, "4. Quick Stack", "Enabled");
            MigrateOldSetting(PlayerStatsEnabled, "8. Player Stats", "Enabled");
            MigrateOldSetting(PlayerStatsButtonOffsetX, "8. Player Stats", "ButtonOffsetX");
            MigrateOldSetting(PlayerStatsButtonOffsetY, "8. Player Stats", "ButtonOffsetY");
            // Only keys renamed on the way need a line here. The [9. Network Info] keys kept under
            // the same name, such as ShowPing, are moved by MigrateSection into 5. Interface.
            MigrateOldSetting(NetInfoEnabled, "9. Network Info", "Enabled");
            MigrateOldSetting(NetInfoFontSize, "9. Network Info", "FontSize");
            MigrateOldSetting(NetInfoOffsetX, "9. Network Info", "OffsetX");
            MigrateOldSetting(NetInfoOffsetY, "9. Network Info", "OffsetY");
            // Both auto-eat keys lose their old section and their plain names.
            // AutoEatThresholdPercent gets the 1–50 clamp as the old text is set into it.
            MigrateOldSetting(AutoEatEnabled, "10. Auto Eat", "Enabled");
            MigrateOldSetting(AutoEatThresholdPercent, "10. Auto Eat", "ThresholdPercent");

            // Whole sections the last releases shipped under other names or
            // numbers, moved setting by setting. The old QuickStackKey is
            // dropped first so it isn't carried over.
            OrphanedEntries().Remove(new ConfigDefinition("4. Quick Stack", "QuickStackKey"));
            // Three old names for one section. For each bound setting, they are tried in the order
            // given. The snapshot does not change, so a key found under two of them ends with the
            // value from the later one.
            MigrateSection("2. Chests & Stations", "2. Batch Deposit", "3. Nearby Chests", "4. Quick Stack");
            // The [6. Crafting Queue] keys were already handled above. This call covers keys kept
            // under the same name in [5. Repair] or [6. Crafting], such as RepairAll.
            MigrateSection("3. Crafting", "5. Repair", "6. Crafting");
            MigrateSection("4. Combat & Survival", "7. Combat");
            MigrateSection("5. Interface", "9. Network Info");
            MigrateSection("6. Building", "12. Building");
            MigrateSection("7. Time & Weather", "13. Time & Weather");
            // Example: with no saved [9. Cheats] SkillGainMultiplier, a file holding 2 under [8.
            // Cheats] and 3 under [11. Cheats] ends up with 3. Both old lines are removed.
            MigrateSection("9. Cheats", "8. Cheats", "11. Cheats");

            // QuickStackButtonOffsetX/Y (= ButtonOffsetX/Y seen through the
            // [4. Quick Stack] rename) were dropped; seen under any of their
            // generations' sections, they'd otherwise linger as orphans
            // written back into the file on the next Save, intact but
            // forever unused.
            foreach (var oldSection in new[] { "2. Chests & Stations", "4. Quick Stack" })
            foreach (var oldKey in new[] { "QuickStackButtonOffsetX", "QuickStackButtonOffsetY", "ButtonOffsetX", "ButtonOffsetY" })
            {
                // Eight section and key pairs in all. Removing a pair the file never had is a
                // no-op, so every combination can be tried without checking first.
                OrphanedEntries().Remove(new ConfigDefinition(oldSection, oldKey));
            }

            // SeasonalItemsAllYear now lives in 6. Building; its old
            // 11. Cheats entry is dropped, not carried over.
            OrphanedEntries().Remove(new ConfigDefinition("11. Cheats", "SeasonalItemsAllYear"));

            // Saved so the file carries every key with its comment while the
            // mod is off too, not just when the game is launched with it.
            Config.Save();

            // Save has already run, so a disabled plugin still writes the full file. From here
            // only three patch classes are applied and the localization is registered, and the
            // return skips both Game.isModded and the full PatchAll.
            if (!ModEnabled.Value)
            {
                // Each of the three calls names one patch class, so none of the other patch
                // classes is applied on this path.
                _harmony.PatchAll(typeof(Patches.SettingsPatches.InitializeTabsPatch));
                _harmony.PatchAll(typeof(Patches.LocalizationPatches));
                _harmony.PatchAll(typeof(Patches.EquipmentSlotsPatches.SetInventorySizePatch));
                // Registered on both paths, each time with the language the game currently has
                // selected.
                ModLocalization.Register(Localization.instance, Localization.instance.GetSelectedLanguage());
                Log.LogInfo("ValheimPureQoLModPack is disabled via configuration.");
                return;
            }

            // Assigned only on the enabled path, before any patch is applied.
            Game.isModded = false;
            // Applies every Harmony patch class found in this plugin's assembly, through the
            // Harmony instance whose id is the plugin GUID.
            _harmony.PatchAll();
            ModLocalization.Register(Localization.instance, Localization.instance.GetSelectedLanguage());

            Log.LogInfo($"{PluginName} v{PluginVersion} initialized successfully!");
        }

        // Entries loaded from the file that Bind() didn't handle (such as keys
        // of older versions), kept by BepInEx as is and written back on Save.
        private Dictionary<ConfigDefinition, string> OrphanedEntries()
        {
            // Not public; fetched by name. Removing a key here drops it from the saved file too.
            return AccessTools.Property(typeof(ConfigFile), "OrphanedEntries")
                ?.GetValue(Config) as Dictionary<ConfigDefinition, string>
                ?? new Dictionary<ConfigDefinition, string>();
        }

        // If the user has the old key saved and the new one isn't, use the old
        // value for the new setting instead of the default. The old key is
        // dropped either way.
        private void MigrateOldSetting(ConfigEntryBase entry, string oldSection, string oldKey)
        {
            // The dictionary is fetched again through reflection on each call. If the property
            // cannot be found, the fallback is a new empty dictionary, so the lookup below misses
            // and nothing moves.
            var orphans = OrphanedEntries();
            // ConfigDefinition compares by section and key, so a newly built definition finds the
            // entry that BepInEx loaded from the file.
            var oldDefinition = new ConfigDefinition(oldSection, oldKey);
            if (!orphans.TryGetValue(oldDefinition, out var oldValue))
            {
                // Missing, or handled by another migration during this Awake.
                return;
            }

            // Removed before the saved-value check, so the old key disappears from the file at the
            // next Save even when its value is not used.
            orphans.Remove(oldDefinition);
            // Checks the snapshot, not the live orphans, because Bind has already taken the new
            // key out of the orphan list. Example: a file with [2. Batch Deposit] Enabled = false
            // and [2. Chests & Stations] BatchDepositEnabled = true keeps true.
            if (_savedBeforeBind.Contains(entry.Definition))
            {
                return;
            }

            // The stored text is parsed into the new entry's type, the same way a value read from
            // the file would be.
            entry.SetSerializedValue(oldValue);
            // Written only when a value was actually carried over, not when an old key was merely
            // dropped.
            Log.LogInfo($"Moved setting [{oldSection}] {oldKey} to [{entry.Definition.Section}] {entry.Definition.Key}.");
        }

        // Moves every bound setting of a renamed section, whatever its key,
        // from each of the old section names (if any).
        private void MigrateSection(string section, params string[] oldSections)
        {
            // Gathered first, so the migrations below run over a fixed list of the entries bound
            // under the new section name.
            var settings = new List<ConfigEntryBase>();
            // Enumerating ConfigFile yields each bound definition paired with its entry. Orphaned
            // keys are not part of this enumeration.
            foreach (var pair in Config)
            {
                // Section names must match exactly, so only entries bound under this new name are
                // picked.
                if (pair.Key.Section == section)
                {
                    settings.Add(pair.Value);
                }
            }

            foreach (var setting in settings)
            {
                // When oldSections is empty, nothing is moved and only the list above was built.
                foreach (var oldSection in oldSections)
                {
                    // The key stays the same and only the section changes. Example:
                    // MigrateSection("6. Building", "12. Building") moves [12. Building]
                    // AreaRepairRadius to [6. Building] AreaRepairRadius.
                    MigrateOldSetting(setting, oldSection, setting.Definition.Key);
                }
            }
        }

        /// <summary>
        /// Unity calls this when the plugin's object is destroyed. It removes the patches applied
        /// through this Harmony instance, whichever path Awake took.
        /// </summary>
        private void OnDestroy()
        {
            _harmony.UnpatchSelf();
        }

        /// <summary>
        /// The field initializer runs when the component is constructed, so the instance already
        /// exists when Awake uses it, even though it is declared last. Its id is the plugin GUID.
        /// </summary>
        private readonly Harmony _harmony = new Harmony(PluginGUID);
    }
}
