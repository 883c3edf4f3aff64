/*
 * Feeds the mod's own interface strings into the game's Localization object and reads them back by
 * key. The built-in English table is the only shared state. Register copies all of it into a
 * Localization, LoadTranslation uses it as the list of keys a translation file may set, and Has
 * answers from it alone. Register has to run on the active Localization before Get is used,
 * because Get asks only that object and never reads the table itself. A translation is laid over
 * English, so a missing, unreadable or partial file leaves the English text for every key it does
 * not cover.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace ValheimPureQoLModPack.Utils
{
    /// <summary>
    /// Mod-made UI texts. The English texts are built in. For another game language,
    /// a translation is read from Translations/&lt;language&gt;.txt beside the plugin:
    /// one key=value per line, empty lines and lines starting with '#' are skipped,
    /// and only known keys with a non-empty text are used.
    /// </summary>
    public static class ModLocalization
    {
        /// <summary>Localized text for a key; $1, $2... are replaced by the arguments.</summary>
        public static string Get(string key, params string[] args)
        {
            // Adds a '$' in front of the bare key and hands it, with the arguments, to the game's
            // current Localization instance; nothing here checks the English table. Register
            // stores words under the bare key, so a key resolves only after Register has run on
            // that same instance. With the replacement the summary describes,
            // Get("qol_queue_added", "Arrows", "3") turns "Queued $1 ($2 in queue)" into "Queued
            // Arrows (3 in queue)". Calling it with no arguments passes an empty array, which
            // suits keys without placeholders such as "qol_sort_button".
            return Localization.instance.Localize("$" + key, args);
        }

        /// <summary>
        /// Tells whether a key is in the mod's built-in English table, not whether the game or a
        /// translation knows it. The lookup uses the dictionary's default string comparer, so it is
        /// case-sensitive: "qol_sort_button" is found, "QOL_SORT_BUTTON" is not. A null key makes
        /// ContainsKey throw ArgumentNullException instead of returning false.
        /// </summary>
        public static bool Has(string key) => English.ContainsKey(key);

        /// <summary>Adds the English texts and the configured translation to a language's dictionary.</summary>
        public static void Register(Localization localization, string language)
        {
            // Copies every English entry first, so each mod key has a text in this Localization
            // even when there is no translation or the translation leaves keys out. Keys are
            // passed without the '$' that Get adds when it looks them up.
            foreach (KeyValuePair<string, string> pair in English)
                localization.AddWord(pair.Key, pair.Value);

            // English needs no file, and a null or empty language has nothing to look up. The
            // comparison is ordinal and case-sensitive, so only the exact string "English" skips
            // loading. "english" would go on to look for Translations/english.txt, and the English
            // texts added above stay in effect for any key that file does not set.
            if (!string.IsNullOrEmpty(language) && language != "English")
            {
                // Translated words are added after the English ones for the same keys, so for each
                // key the file sets, the translated text is the one added last. LoadTranslation
                // has already dropped unknown keys and empty values, so this loop only touches
                // keys that are in the English table. An empty result adds nothing here.
                foreach (KeyValuePair<string, string> pair in LoadTranslation(language))
                    localization.AddWord(pair.Key, pair.Value);
            }

            // Clears the Localization's cache once every word is added, so texts kept from earlier
            // lookups, for instance under a previous language or before these AddWord calls, are
            // not reused in place of the words just registered. It stays the last step, so no word
            // is added after the cache has been cleared.
            localization.m_cache.EvictAll();
        }

        /// <summary>
        /// Builds the translation overlay for one language from its file next to the plugin. Each
        /// call reads the file again and returns a new dictionary. That dictionary holds only keys
        /// found in English, each with a non-empty trimmed value. A missing file, an unreadable
        /// file or a file with no usable lines all give an empty dictionary, which Register treats
        /// as no translation at all.
        /// </summary>
        private static Dictionary<string, string> LoadTranslation(string language)
        {
            // Starts empty so every exit below returns a usable dictionary rather than null;
            // Register iterates the result without a null check.
            var result = new Dictionary<string, string>();
            // The folder comes from the location of the loaded plugin assembly, not from the
            // working directory, so the file is found wherever the plugin is installed. For
            // language "German" and a plugin file in <plugin folder>, the path is <plugin
            // folder>/Translations/German.txt, with the platform's separator. The language string
            // becomes the file name as it is, so its spelling has to match the file's name.
            string path = Path.Combine(Path.GetDirectoryName(Plugin.Instance.Info.Location), "Translations", language + ".txt");
            // A missing file is the normal case for a language without a translation and logs
            // nothing. The empty dictionary leaves English in place.
            if (!File.Exists(path))
                return result;

            // Any exception while reading is caught, so a bad translation file cannot stop
            // Register from finishing its English words and clearing the cache; the game keeps the
            // English texts.
            try
            {
                // ReadAllLines reads the whole file before the loop starts. An error while
                // reading, for example the file being locked or removed after the Exists check, is
                // therefore thrown before any line is handled and leaves the result empty. Both \n
                // and \r\n line endings are split off. A file without a byte order mark is read as
                // UTF-8, which matters for translated texts with non-ASCII letters.
                foreach (string line0 in File.ReadAllLines(path))
                {
                    // Trimming both ends first lets an indented '#' count as a comment and turns
                    // whitespace-only lines into empty ones. It also strips spaces around the
                    // whole entry before the split at '='.
                    string line = line0.Trim();
                    // Blank lines and comment lines carry no entry. A '#' is special only at the
                    // start: in "qol_sort_button=Sort # note" the '#' and all after it belong to
                    // the value.
                    if (line.Length == 0 || line.StartsWith("#"))
                        continue;
                    // The first '=' separates key from value, so a value may itself contain '='.
                    // "qol_sort_button=A=B" gives the key "qol_sort_button" and the value "A=B".
                    int equals = line.IndexOf('=');
                    // IndexOf returns -1 when there is no '=' and 0 when the line starts with one.
                    // Neither case has a key, so the line is skipped silently: a malformed line
                    // neither stops the loading nor logs a warning.
                    if (equals <= 0)
                        continue;

                    // Trimming again removes spaces on each side of the '='. "qol_sort_button =
                    // Sortieren" and "qol_sort_button=Sortieren" give the same key and value.
                    string key = line.Substring(0, equals).Trim();
                    // Everything after the first '=' is the value, with no unescaping, so a
                    // written \n stays as two characters. Placeholders such as $1 are kept as
                    // typed. A translation has to keep the same $ numbers as the English text for
                    // its arguments to appear.
                    string value = line.Substring(equals + 1).Trim();
                    // Only keys from the English table pass, compared case-sensitively, so a
                    // misspelt or unknown key is dropped without notice. An empty value, as in
                    // "qol_sort_button=", is skipped and the English text stays in effect. The
                    // indexer overwrites, so when a key appears twice the later line wins instead
                    // of throwing as Add would.
                    if (English.ContainsKey(key) && value.Length > 0)
                        result[key] = value;
                }
            }
            catch (Exception exception)
            {
                // Logs the path and the exception's message as a warning, then falls through to
                // return what was collected. After a read failure that is nothing, so the mod runs
                // with English texts for this language.
                Plugin.Log.LogWarning("Could not read translation file " + path + ": " + exception.Message);
            }

            // May be empty; the caller only iterates it.
            return result;
        }

        /// <summary>
        /// The built-in English texts serve three purposes: Register always adds them, they are the
        /// only keys a translation file may set, and Has answers from them. The default comparer
        /// makes keys case-sensitive. The collection initializer calls Add for each entry, so a
        /// repeated key would throw while the class is initialized and make the first use of any
        /// member fail; each key must stay unique. Values keep their $1, $2 and $3 placeholders,
        /// escaped quotes and the &lt;color=orange&gt; markup in qol_boat_anchored as part of the
        /// text.
        /// </summary>
        private static readonly Dictionary<string, string> English = new Dictionary<string, string>
        {
            { "qol_hint_addall", "Add all" },
            { "qol_hint_addallfuel", "Add all fuel" },
            { "qol_hint_addallfood", "Add all food" },
            { "qol_hint_inclchests", "(incl. nearby chests)" },
            { "qol_quickstack_button", "Quick Stack" },
            { "qol_quickstack_nochests", "No nearby chests to quick-stack into." },
            { "qol_quickstack_nothing", "Nothing to quick-stack." },
            { "qol_quickstack_stored", "Stored $1" },
            { "qol_quickstack_noroom", "No room for $1" },
            { "qol_sort_button", "Sort" },
            { "qol_button_hotkey", "Hotkey: $1 (with the inventory open)" },
            { "qol_quickstack_tip", "Puts your items into nearby chests that already hold them. Your hotbar stays as it is." },
            { "qol_quickstack_hotkey", "Hotkey: $1 (with the inventory open and the mouse over it)" },
            { "qol_quicklock_hint_slots", "$1 + click a slot to lock it: what sits in a locked slot stays with you, and Sort leaves it there." },
            { "qol_quicklock_hint_items", "$1 + click an item to lock it: it stays with you, and Sort leaves it where it is, until it leaves your inventory." },
            { "qol_quicklock_hint_hovered", "With the mouse over an item, the hotkey sends only that item." },
            { "qol_quicklock_hotbar", "The hotbar is never quick-stacked." },
            { "qol_restock_tip", "Fills up the ammo, food and potion stacks you carry from nearby chests." },
            { "qol_sort_tip", "Sorts your inventory by kind, then by name, merging partial stacks. Your hotbar stays as it is." },
            { "qol_sortchest_tip", "Sorts this chest by kind, then by name, merging partial stacks." },
            { "qol_restock_button", "Restock" },
            { "qol_restock_taken", "Restocked $1" },
            { "qol_restock_nothing", "Nothing to restock from nearby chests." },
            { "qol_restock_nochests", "No nearby chests to restock from." },
            { "qol_trash_label", "Trash" },
            { "qol_trash_hint", "Drag an item onto the trash to delete it." },
            { "qol_trash_confirm", "Delete" },
            { "qol_slot_helmet", "Head" },
            { "qol_slot_chest", "Chest" },
            { "qol_slot_legs", "Legs" },
            { "qol_slot_cape", "Cape" },
            { "qol_slot_utility", "Utility" },
            { "qol_slot_trinket", "Trinket" },
            { "qol_slot_only", "Only a $1 item goes in this slot." },
            { "qol_slot_unused", "This cell isn't used." },
            { "qol_slot_noroom", "No room in your inventory; it stays in its slot." },
            { "qol_slot_noroom_off", "Not enough room for your worn gear: make room in your inventory first. The equipment slots stay on." },
            { "qol_slot_off_done", "Equipment slots off: your worn gear is back in your inventory." },
            { "qol_slot_kept", "Your gear from the equipment slots is kept in an extra row until you make room." },
            { "qol_look_button", "Appearance" },
            { "qol_look_tip", "Switches between your gear and the appearance slots (names in blue). A helmet, chest, legs or cape put in an appearance slot (dragged in, or right-clicked while they're shown) only changes how you look: your gear keeps its armor and effects. An empty appearance slot shows your gear." },
            { "qol_look_noroom_off", "Not enough room for your appearance items: make room in your inventory first. The appearance slots stay on." },
            { "qol_portal_choose", "Choose destination" },
            { "qol_portal_here", "$1 (you are here)" },
            { "qol_portal_none", "No portals on your map yet. Look at a portal or travel through one and it gets a marker; you can also mark one yourself with the map's portal icon." },
            { "qol_portal_nomatch", "No portal marker with that name." },
            { "qol_portal_already_here", "You are already at this portal." },
            { "qol_portal_gone", "That portal is gone; you are back where you left." },
            { "qol_portal_gone_pin", "No portal at that marker; you are back where you left. You can delete the marker." },
            { "qol_portal_cart_go", "Go through with the cart" },
            { "qol_portal_cart_take", "Take through the portal" },
            { "qol_portal_choose_cart", "Choose destination (with the cart)" },
            { "qol_portal_comes", "$1: comes with you (click to leave it)" },
            { "qol_portal_stays", "$1: stays here (click to take it)" },
            { "qol_portal_summons_come", "Summons ($1): come with you (click to leave them)" },
            { "qol_portal_summons_stay", "Summons ($1): stay here (click to take them)" },
            { "qol_boat_anchor_down", "Anchor dropped" },
            { "qol_boat_anchor_up", "Anchor raised" },
            { "qol_boat_anchored", "<color=orange>Anchored</color>" },
            { "qol_boat_anchor_hint", "Drop or raise the anchor (while steering)" },
            { "qol_portal_take_failed", "$1 can't come: another player's game is in charge of it and didn't hand it over. Try again near it, or ask them to step away." },
            { "qol_portal_tame_riding", "Get off first: a creature you are riding can't be sent." },
            { "qol_portal_cart_pulling", "Let go of the cart first: a cart you are pulling can't be sent." },
            { "qol_portal_cart_noteleport", "The cart carries something this portal doesn't let through." },
            { "qol_queue_button", "Queue" },
            { "qol_queue_button_count", "Queue ($1)" },
            { "qol_queue_added", "Queued $1 ($2 in queue)" },
            { "qol_queue_cleared", "Crafting queue cleared" },
            { "qol_queue_skipped", "$1: $2 (skipped)" },
            { "qol_queue_itemgone", "item no longer in inventory" },
            { "qol_sticky_attack_on", "Attack locked" },
            { "qol_sticky_attack_off", "Attack released" },
            { "qol_sticky_block_on", "Block locked" },
            { "qol_sticky_block_off", "Block released" },
            { "qol_remove_emptycargo", "Empty its cargo first" },
            { "qol_repair_area", "Repaired $1 pieces" },
            { "qol_repair_none", "Nothing nearby needs repair" },
            { "qol_undo_nothing", "Nothing to undo" },
            { "qol_undo_placed", "Undid placing $1" },
            { "qol_undo_removed", "Put $1 back" },
            { "qol_undo_gone", "$1 is already gone" },
            { "qol_undo_nomaterials", "Not enough materials to put $1 back" },
            { "qol_autoeat_ate", "Ate $1 again" },
            { "qol_stats_button", "Stats" },
            { "qol_stats_title", "Player Stats" },
            { "qol_stat_kills", "Enemies killed" },
            { "qol_stat_kills_desc", "Enemies and bosses you have killed since you last died (counted since this mod was installed). Click to see each enemy type." },
            { "qol_stat_skillups", "Skill levels gained" },
            { "qol_stat_skillups_desc", "Skill levels you have gained since you last died (counted since this mod was installed). Click to see each skill." },
            { "qol_stat_none", "None yet" },
            { "qol_stat_days", "Days alive (in-game)" },
            { "qol_stat_days_desc", "Full in-game days you have survived since you last died." },
            { "qol_stat_realtime", "Time alive (real time)" },
            { "qol_stat_realtime_desc", "Real time played since you last died (counted since this mod was installed)." },
            { "qol_stats_section_life", "Since last death" },
            { "qol_stats_section_overall", "Overall" },
            { "qol_stats_section_prevlife", "Previous life" },
            { "qol_stats_prevlife_empty", "Recorded from your next death on." },
            { "qol_stat_prev_kills_desc", "Enemies and bosses you killed during your previous life. Click to see each enemy type." },
            { "qol_stat_prev_skillups_desc", "Skill levels you gained during your previous life. Click to see each skill." },
            { "qol_stat_prev_days_desc", "Full in-game days your previous life lasted." },
            { "qol_stat_prev_realtime_desc", "Real time your previous life lasted." },
            { "qol_stats_section_skillloss", "Skills lost last death" },
            { "qol_stat_skillloss", "Skill levels lost" },
            { "qol_stat_skillloss_desc", "Skill levels taken by your last death that cost any, in total and per skill. Deaths shortly after another death cost no skills and are skipped here." },
            { "qol_stat_skillloss_none", "No skill levels were lost" },
            { "qol_stat_kills_total_desc", "Every enemy and boss this character has killed, as recorded by the game. Click to see each enemy type." },
            { "qol_stat_deaths", "Deaths" },
            { "qol_stat_deaths_desc", "Times this character has died." },
            { "qol_stat_longestlife", "Longest life (in-game days)" },
            { "qol_stat_longestlife_desc", "Most full in-game days survived without dying." },
            { "qol_stat_playtime", "Time played (real time)" },
            { "qol_stat_playtime_desc", "Total real time played with this character, as recorded by the game." },
            { "qol_time_dhm", "$1d $2h $3m" },
            { "qol_time_hm", "$1h $2m" },
            { "qol_time_ms", "$1m $2s" },
            { "qol_net_ping", "$1 ms" },
            { "qol_net_serverdelay", "server +$1 ms" },
            { "qol_net_loss", "$1% loss" },
            { "qol_net_nearby", "$1 nearby" },
            { "qol_net_owner", "Enemies: $1" },
            { "qol_net_owner_you", "you" },
            { "qol_net_owner_other", "another player" },
            { "qol_settings_tab", "QoL" },
            { "qol_cfg_general", "General" },
            { "qol_cfg_general_enabled", "Mod enabled" },
            { "qol_cfg_general_enabled_desc", "Turns every feature of the QoL mod pack on or off. After switching it back on, restart the game; this tab stays available either way." },
            { "qol_cfg_general_zoomoutonfoot", "Zoom out on foot" },
            { "qol_cfg_general_zoomoutonfoot_desc", "How far the camera can zoom out on foot, as a multiple of the game's limit; 1x is the normal game." },
            { "qol_cfg_general_zoomoutmounted", "Zoom out while riding" },
            { "qol_cfg_general_zoomoutmounted_desc", "How far the camera can zoom out while riding a mount, as a multiple of the game's on-foot limit (the game uses that one for riding too); 1x is the normal game." },
            { "qol_cfg_general_zoomoutboat", "Zoom out while steering a ship" },
            { "qol_cfg_general_zoomoutboat_desc", "How far the camera can zoom out while steering a ship, as a multiple of the game's steering limit (already farther than on foot); 1x is the normal game." },
            { "qol_cfg_general_equipmentinwater", "Equipment in water" },
            { "qol_cfg_general_equipmentinwater_desc", "While swimming, weapons, tools, shields and torches stay in your hands, and you can equip and use them. Swimming still drains stamina as usual." },
            { "qol_cfg_chestsstations", "Chests & Stations" },
            { "qol_cfg_chestsstations_batchdepositenabled", "Fill stations in one go" },
            { "qol_cfg_chestsstations_batchdepositenabled_desc", "Hold the modifier key (Left Shift by default) while pressing E to fill a smelter, kiln, fire or cooking station with everything it takes." },
            { "qol_cfg_chestsstations_showtooltiphint", "Show the fill-in-one-go key hint" },
            { "qol_cfg_chestsstations_showtooltiphint_desc", "Show the batch deposit key in a station's hover text." },
            { "qol_cfg_chestsstations_autopullfromchests", "Use items from nearby chests" },
            { "qol_cfg_chestsstations_autopullfromchests_desc", "Fuel and building or crafting materials can come from chests near the station or build spot, not only from your inventory." },
            { "qol_cfg_chestsstations_quickstackenabled", "Quick Stack button" },
            { "qol_cfg_chestsstations_quickstackenabled_desc", "Adds a Quick Stack button to the inventory that sends your items into nearby chests." },
            { "qol_cfg_chestsstations_quickstackonlyexistingstacks", "Only chests that already hold the item" },
            { "qol_cfg_chestsstations_sortenabled", "Sort buttons" },
            { "qol_cfg_chestsstations_sortenabled_desc", "Sort buttons for your inventory (under Restock) and for the open chest. Partial stacks are merged and items are laid out by kind, then by name. Your hotbar row stays as it is." },
            { "qol_cfg_chestsstations_restockenabled", "Restock button" },
            { "qol_cfg_chestsstations_restockenabled_desc", "A Restock button in the inventory that fills up the partial ammo, food and potion stacks you carry from nearby chests, the open one included." },
            { "qol_cfg_chestsstations_restockrange", "Restock range" },
            { "qol_cfg_chestsstations_restockrange_desc", "How far around you chests are used by Restock." },
            { "qol_cfg_chestsstations_quickstackkey", "Quick Stack key" },
            { "qol_cfg_chestsstations_quickstackkey_desc", "Key that quick-stacks into nearby chests while the inventory is open and the mouse is over it, so a stray key press doesn't empty your bag. None turns it off." },
            { "qol_cfg_chestsstations_restockkey", "Restock key" },
            { "qol_cfg_chestsstations_restockkey_desc", "Key that restocks from nearby chests while the inventory is open. None turns it off." },
            { "qol_cfg_chestsstations_sortkey", "Sort key" },
            { "qol_cfg_chestsstations_sortkey_desc", "Key that sorts while the inventory is open: the open chest, or your inventory when no chest is open. None turns it off." },
            { "qol_cfg_chestsstations_trashenabled", "Trash slot" },
            { "qol_cfg_chestsstations_trashenabled_desc", "A trash slot under your armor value: drop an item on it and confirm to delete it for good. Hold Shift to skip the confirmation." },
            { "qol_cfg_chestsstations_equipmentslots", "Equipment slots" },
            { "qol_cfg_chestsstations_equipmentslots_desc", "Your worn helmet, chest, legs, cape, utility item and trinket sit in their own panel beside the inventory, so they don't take inventory space. Turning this off moves them back into your inventory, still worn: it needs free room for them, and without it this stays on. Nothing is deleted. Before removing the mod, turn this off first, or the game drops your worn gear at your feet the next time you load." },
            { "qol_cfg_chestsstations_appearanceslots", "Appearance slots" },
            { "qol_cfg_chestsstations_appearanceslots_desc", "An Appearance button under the equipment slots panel switches it to a second set of Head, Chest, Legs and Cape slots. A helmet, chest, legs or cape put there (dragged in, or equipped while they're shown) only changes how you look, and every player sees it: your worn gear keeps its armor and effects. An empty appearance slot shows your worn gear. Needs the equipment slots. Turning this off moves the appearance items back into your inventory; without room for them, this stays on." },
            { "qol_cfg_chestsstations_appearanceweightless", "Appearance items weigh nothing" },
            { "qol_cfg_chestsstations_appearanceweightless_desc", "Items in the appearance slots don't count toward the weight you carry. Off: they weigh what they normally do." },
            { "qol_cfg_chestsstations_hidehelmet", "Hide helmet" },
            { "qol_cfg_chestsstations_hidehelmet_desc", "Your character shows no helmet, whatever you wear or put in the appearance slot. The helmet still protects you." },
            { "qol_cfg_chestsstations_hidechest", "Hide chest armor" },
            { "qol_cfg_chestsstations_hidechest_desc", "Your character shows no chest armor, whatever you wear or put in the appearance slot. The armor still protects you." },
            { "qol_cfg_chestsstations_hidelegs", "Hide leg armor" },
            { "qol_cfg_chestsstations_hidelegs_desc", "Your character shows no leg armor, whatever you wear or put in the appearance slot. The armor still protects you." },
            { "qol_cfg_chestsstations_hidecape", "Hide cape" },
            { "qol_cfg_chestsstations_hidecape_desc", "Your character shows no cape, whatever you wear or put in the appearance slot. The cape still works." },
            { "qol_cfg_chestsstations_quickstackonlyexistingstacks_desc", "Quick Stack only puts an item into chests that already contain it, instead of any chest with room." },
            { "qol_cfg_crafting_repairall", "Repair everything at once" },
            { "qol_cfg_crafting_repairall_desc", "The Repair button at a crafting station repairs every item it can, instead of one at a time." },
            { "qol_cfg_crafting", "Crafting" },
            { "qol_cfg_crafting_queueenabled", "Queue button" },
            { "qol_cfg_crafting_queueenabled_desc", "Adds a Queue button next to Craft, to line up several crafts or upgrades that run one after another." },
            { "qol_cfg_crafting_searchenabled", "Recipe search" },
            { "qol_cfg_crafting_searchenabled_desc", "Adds a search field above the recipe list of every crafting interface (hand crafting, workbench, forge, cauldron and the rest). Only recipes whose name contains the text are listed, in both Craft and Upgrade." },
            { "qol_cfg_combatsurvival", "Combat & Survival" },
            { "qol_cfg_combatsurvival_stickyattack", "Sticky attack" },
            { "qol_cfg_combatsurvival_stickyattack_desc", "Hold the modifier key (Left Alt by default) while clicking Attack to keep attacking until you click Attack again. Bows stay drawn." },
            { "qol_cfg_combatsurvival_stickyblock", "Sticky block" },
            { "qol_cfg_combatsurvival_stickyblock_desc", "Hold the modifier key while clicking Block to keep blocking until you click Block again. Not used while the game's own toggle block setting is on." },
            { "qol_cfg_interface", "Interface" },
            { "qol_cfg_interface_playerstatsenabled", "Stats button" },
            { "qol_cfg_interface_playerstatsenabled_desc", "Adds a Stats button next to Skills in the inventory: kills, skill levels and time alive since your last death, and more. Counting pauses while this is off." },
            { "qol_cfg_interface_netinfoenabled", "Network info under the minimap" },
            { "qol_cfg_interface_netinfoenabled_desc", "A small line under the minimap that tells whether lag comes from your connection, the server or another player. Only shown when playing online." },
            { "qol_cfg_interface_showping", "Ping" },
            { "qol_cfg_interface_showping_desc", "Your ping to the server; when hosting, the average ping of the players connected to you. Yellow and red when high." },
            { "qol_cfg_interface_showserverdelay", "Server delay" },
            { "qol_cfg_interface_showserverdelay_desc", "Shown when the server takes clearly longer to answer than the network explains, meaning the server itself is overloaded. Not shown while hosting." },
            { "qol_cfg_interface_showpacketloss", "Packet loss" },
            { "qol_cfg_interface_showpacketloss_desc", "Shown when packets get lost on your connection, which causes rubber-banding even with a low ping." },
            { "qol_cfg_interface_shownearbyplayers", "Players nearby" },
            { "qol_cfg_interface_shownearbyplayers_desc", "How many other players are close enough to share your area." },
            { "qol_cfg_interface_showenemyowner", "Who runs the enemies" },
            { "qol_cfg_interface_showenemyowner_desc", "With players nearby, shows whose game runs most creatures around you. When it's someone else, what you feel from them is about your ping plus theirs." },
            { "qol_cfg_chestsstations_batchdepositmodifierkey", "Fill-in-one-go key" },
            { "qol_cfg_chestsstations_batchdepositmodifierkey_desc", "Key to hold while pressing E to fill a station in one go." },
            { "qol_cfg_chestsstations_autopullrange", "Nearby chests range" },
            { "qol_cfg_chestsstations_autopullrange_desc", "How far from the station or build spot chests are used." },
            { "qol_cfg_chestsstations_quickstackrange", "Quick Stack range" },
            { "qol_cfg_chestsstations_quickstackrange_desc", "How far around you chests are used by Quick Stack." },
            { "qol_cfg_chestsstations_quickstackmode", "Keep items out of Quick Stack" },
            { "qol_cfg_chestsstations_quickstackmode_desc", "Locked slots: hold the lock key and click inventory slots to lock them; whatever sits in a locked slot stays with you, and Sort leaves it there. Locked items: hold the lock key and click items to lock them; a locked item stays with you, and Sort leaves it where it is. The lock follows the item and is forgotten once it leaves your inventory (dropped, put in a chest, death). Item under the mouse: with the mouse over an item, the Quick Stack key sends only that item; elsewhere it sends everything. Locks show a padlock. Your hotbar is never quick-stacked." },
            { "qol_cfg_chestsstations_quickstackmode_lockedslots", "Locked slots" },
            { "qol_cfg_chestsstations_quickstackmode_lockeditems", "Locked items" },
            { "qol_cfg_chestsstations_quickstackmode_hovereditem", "Item under the mouse" },
            { "qol_cfg_chestsstations_quickstacklockkey", "Lock key" },
            { "qol_cfg_chestsstations_quickstacklockkey_desc", "Key to hold while clicking an inventory slot or item to lock or unlock it for Quick Stack." },
            { "qol_cfg_crafting_queuebuttonoffsetx", "Queue button position (sideways)" },
            { "qol_cfg_crafting_queuebuttonoffsetx_desc", "Moves the Queue button left or right from its spot next to Craft." },
            { "qol_cfg_crafting_queuebuttonoffsety", "Queue button position (height)" },
            { "qol_cfg_crafting_queuebuttonoffsety_desc", "Moves the Queue button down or up from its spot next to Craft." },
            { "qol_cfg_combatsurvival_stickymodifierkey", "Sticky attack/block key" },
            { "qol_cfg_combatsurvival_stickymodifierkey_desc", "Key to hold while clicking Attack or Block to keep it held. Plain clicks stay as in the normal game." },
            { "qol_cfg_interface_playerstatsbuttonoffsetx", "Stats button position (sideways)" },
            { "qol_cfg_interface_playerstatsbuttonoffsetx_desc", "Moves the Stats button left or right from its spot after the Skills and Trophies buttons." },
            { "qol_cfg_interface_playerstatsbuttonoffsety", "Stats button position (height)" },
            { "qol_cfg_interface_playerstatsbuttonoffsety_desc", "Moves the Stats button down or up from its spot after the Skills and Trophies buttons." },
            { "qol_cfg_interface_pingwarnms", "Ping yellow from" },
            { "qol_cfg_interface_pingwarnms_desc", "Ping from which it shows in yellow." },
            { "qol_cfg_interface_pingbadms", "Ping red from" },
            { "qol_cfg_interface_pingbadms_desc", "Ping from which it shows in red. It also turns red while the game shows its bad connection warning." },
            { "qol_cfg_interface_serverdelayminms", "Show server delay from" },
            { "qol_cfg_interface_serverdelayminms_desc", "Server delay from which it is shown. Red from twice this." },
            { "qol_cfg_interface_packetlossminpercent", "Show packet loss from" },
            { "qol_cfg_interface_packetlossminpercent_desc", "Packet loss from which it is shown. Red from 5%." },
            { "qol_cfg_interface_netinfofontsize", "Network info text size" },
            { "qol_cfg_interface_netinfofontsize_desc", "Size of the network info text." },
            { "qol_cfg_interface_netinfooffsetx", "Network info position (sideways)" },
            { "qol_cfg_interface_netinfooffsetx_desc", "Moves the network info line left or right from its spot under the minimap." },
            { "qol_cfg_interface_netinfooffsety", "Network info position (height)" },
            { "qol_cfg_interface_netinfooffsety_desc", "Moves the network info line down or up from its spot under the minimap." },
            { "qol_cfg_combatsurvival_autoeatenabled", "Eat again before food runs out" },
            { "qol_cfg_combatsurvival_autoeatenabled_desc", "When one of your foods is about to run out, eats the same food again from your inventory. Nothing happens if you don't carry that food." },
            { "qol_cfg_combatsurvival_autoeatthresholdpercent", "Eat again when this much is left" },
            { "qol_cfg_combatsurvival_autoeatthresholdpercent_desc", "How much of a food's time is left when it gets eaten again. The game only lets you eat a food again once it's below half, so 50% is the most." },
            { "qol_cfg_portals", "Portals" },
            { "qol_cfg_portals_portalmap", "Choose destination on the map" },
            { "qol_cfg_portals_portalmap_desc", "Shift+E on a portal opens the map: click a portal marker (the map's portal icon) or a name in the list beside the map to travel there. If no portal stands at that marker anymore, you are taken back to the portal you left. In single player or when hosting, portals not on your map yet show faded and can be chosen too. In a world without a map, the list opens on its own. Walking into a portal still takes you to the one with the same name, as usual." },
            { "qol_cfg_portals_portalmarkers", "Mark portals on the map" },
            { "qol_cfg_portals_portalmarkers_desc", "Puts a portal marker on the map, with the portal's name, when you build a portal, look at one or arrive through one. The marker follows renames and goes away once you pass by and the portal is gone. Markers you placed yourself are never changed or removed. Share them with the cartography table like any marker." },
            { "qol_cfg_portals_cartsthroughportals", "Carts through portals" },
            { "qol_cfg_portals_cartsthroughportals_off", "Off" },
            { "qol_cfg_portals_cartsthroughportals_stoneportals", "Stone portals only" },
            { "qol_cfg_portals_cartsthroughportals_allportals", "All portals" },
            { "qol_cfg_portals_cartsthroughportals_desc", "Which portals carts can go through: none, only stone portals (the game's \"Portal – Stone\", which lets every item through) or all of them. Shift+E on a cart standing near a portal, or at the portal, takes the cart along (not one being pulled): to the portal you choose on the map, or with the map choice off, to the linked portal. You arrive as usual and the cart is set down beside you. Ore and other items portals refuse in the cart follow the world's rule, as set by the host: they only go where it allows them (the stone portal always does)." },
            { "qol_cfg_portals_tamedthroughportals", "Tamed creatures through portals" },
            { "qol_cfg_portals_tamedthroughportals_off", "Off" },
            { "qol_cfg_portals_tamedthroughportals_stoneportals", "Stone portals only" },
            { "qol_cfg_portals_tamedthroughportals_allportals", "All portals" },
            { "qol_cfg_portals_tamedthroughportals_desc", "Which portals tamed creatures can go through: none, only stone portals (the game's \"Portal – Stone\") or all of them. Hold the key below and press E on a tamed creature standing near a portal to take it along: to the portal you choose on the map, or with the map choice off, to the linked portal. You arrive as usual and the creature is set down beside you. A creature someone is riding can't go." },
            { "qol_cfg_portals_tamedthroughportalskey", "Tamed creature key" },
            { "qol_cfg_portals_tamedthroughportalskey_desc", "Key to hold while pressing E on a tamed creature near a portal to take it through. Shift+E stays the game's rename." },
            { "qol_cfg_portals_summonsthroughportals", "Summons through portals" },
            { "qol_cfg_portals_summonsthroughportals_off", "Off" },
            { "qol_cfg_portals_summonsthroughportals_stoneportals", "Stone portals only" },
            { "qol_cfg_portals_summonsthroughportals_allportals", "All portals" },
            { "qol_cfg_portals_summonsthroughportals_desc", "Which portals your summons (skeletons and other summoned creatures following you) come along through: none, only stone portals (the game's \"Portal – Stone\") or all of them. On every portal trip, the ones near you are set down beside you on arrival instead of vanishing. When choosing the destination on the map, a button can leave them behind. Other players' summons stay." },
            { "qol_cfg_portals_indestructibleportals", "Indestructible portals" },
            { "qol_cfg_portals_indestructibleportals_desc", "Portals take no damage: monsters, raids, players, fire, weather and losing support can't break them. Taking one down with the hammer still works. In multiplayer this applies when the game puts you in charge of the portal or of the attacker (usually when you are the nearest player); players without the mod near the portal can still damage it." },
            { "qol_cfg_cheats", "Cheats" },
            { "qol_cfg_cheats_lowstaminause", "Almost no stamina use" },
            { "qol_cfg_cheats_lowstaminause_desc", "Running, jumping, swimming, attacking, blocking and dodging use only 0.01% of the normal stamina. Achievements still unlock." },
            { "qol_cfg_cheats_loweitruse", "Almost no eitr use" },
            { "qol_cfg_cheats_loweitruse_desc", "Staffs and other eitr users spend only 0.01% of the normal eitr. Achievements still unlock." },
            { "qol_cfg_cheats_skillgainmultiplier", "Skill experience" },
            { "qol_cfg_cheats_skillgainmultiplier_desc", "Multiplies the experience every skill gains; 1x is the normal game. Achievements still unlock." },
            { "qol_cfg_cheats_neveroverweight", "Never overweight" },
            { "qol_cfg_cheats_neveroverweight_desc", "Carrying more than your weight limit never slows you down or drains stamina. Achievements still unlock." },
            { "qol_cfg_cheats_dropchancemultiplier", "Drop chance" },
            { "qol_cfg_cheats_dropchancemultiplier_desc", "Multiplies the chance of every creature drop except trophies, up to always dropping; 1x is the normal game. On a server, only creatures your game runs (see the network info line). Achievements still unlock." },
            { "qol_cfg_cheats_trophychancemultiplier", "Trophy chance" },
            { "qol_cfg_cheats_trophychancemultiplier_desc", "Multiplies the chance of creatures dropping their trophy, up to always dropping; 1x is the normal game. On a server, only creatures your game runs (see the network info line). Achievements still unlock." },
            { "qol_cfg_cheats_spawnratemultiplier", "Spawn rate" },
            { "qol_cfg_cheats_spawnratemultiplier_desc", "How often creatures spawn in the open world, from nests and spawners, and at fixed spawn points such as crypts; 1.0x is the normal game. How many creatures an area holds is set by Spawn population, and raids keep their normal rate. On a server, only areas your game runs. Achievements still unlock." },
            { "qol_cfg_cheats_spawnpopulationmultiplier", "Spawn population" },
            { "qol_cfg_cheats_spawnpopulationmultiplier_desc", "How many of a creature an area of the open world or a nest can hold at once; 1x is the normal game. Fixed spawn points such as crypts always hold one, and raids stay normal. Raise Spawn rate too so the extra creatures fill in quickly. On a server, only areas your game runs. Achievements still unlock." },
            { "qol_cfg_cheats_spawngroupsizemultiplier", "Pack size" },
            { "qol_cfg_cheats_spawngroupsizemultiplier_desc", "Multiplies the size of creature packs spawning in the open world: wolves in packs of 1-4 come in 2-8 at 2x; 1x is the normal game. The area's creature limit grows with it so the bigger packs fit. Nests, crypts and raids stay normal. On a server, only areas your game runs. Achievements still unlock." },
            { "qol_cfg_cheats_clearcheatflag", "Console cheats used" },
            { "qol_cfg_cheats_clearcheatflag_desc", "After cheat commands in the console (confirmcheats), the game marks the loaded character for good: \"Cheater!\" in its stats and, without this mod, no more achievements. Clear removes the mark and the count of cheat commands, as if they had never been used. Items spawned with cheats keep their own mark until dropped. Needs a character loaded in a world; greyed out when there is nothing to clear." },
            { "qol_cheatflag_clear", "Clear" },
            { "qol_cheatflag_confirm_title", "Clear the cheat mark?" },
            { "qol_cheatflag_confirm_text", "This character will look as if it never used cheat commands." },
            { "qol_cfg_building", "Building" },
            { "qol_cfg_building_deconstructtoinventory", "Deconstructed materials to inventory" },
            { "qol_cfg_building_deconstructtoinventory_desc", "Materials from pieces you remove with the hammer go straight into your inventory instead of falling on the ground, even past your weight limit. Whatever doesn't fit in a free slot still drops." },
            { "qol_cfg_building_removablecarts", "Remove carts with the hammer" },
            { "qol_cfg_building_removablecarts_desc", "Carts can be removed with the hammer like other pieces, giving their materials back. Nobody may be pulling the cart and its cargo must be empty." },
            { "qol_cfg_building_removableships", "Remove ships with the hammer" },
            { "qol_cfg_building_removableships_desc", "Ships can be removed with the hammer like other pieces, giving their materials back. Nobody may be aboard and the cargo must be empty." },
            { "qol_cfg_building_arearepair", "Area repair" },
            { "qol_cfg_building_arearepair_desc", "With the hammer's repair tool selected, hold Attack to repair every damaged piece around you. Each piece costs the same stamina and hammer wear as repairing it by hand. A plain click repairs one piece as usual." },
            { "qol_cfg_building_arearepairradius", "Area repair range" },
            { "qol_cfg_building_arearepairradius_desc", "How far around you area repair reaches." },
            { "qol_cfg_building_buildundo", "Undo placing and removing" },
            { "qol_cfg_building_buildundo_desc", "While the hammer is out, the undo key reverses your last placements and removals, up to 3. Undoing a placement refunds its materials; undoing a removal puts the piece back and costs its materials again. Sign text, chest contents and the like aren't restored." },
            { "qol_cfg_building_undokey", "Undo key" },
            { "qol_cfg_building_undokey_desc", "Key that undoes the last placement or removal, together with the undo modifier key." },
            { "qol_cfg_building_undomodifierkey", "Undo modifier key" },
            { "qol_cfg_building_undomodifierkey_desc", "Key to hold together with the undo key. None means the undo key alone. Left Ctrl is also crouch, which is harmless in build mode." },
            { "qol_cfg_building_seasonalitemsallyear", "Seasonal items all year" },
            { "qol_cfg_building_seasonalitemsallyear_desc", "Seasonal pieces and recipes (Yule, Halloween, Midsummer...) can be learned, built and crafted all year, with their normal materials and stations, as during their season." },
            { "qol_cfg_building_stabilitypreview", "Stability preview" },
            { "qol_cfg_building_stabilitypreview_desc", "While placing a piece, its preview shows the support it would get there, in the colors the hammer shows on placed pieces: blue is full support, green to red is weaker, and red means it would fall." },
            { "qol_cfg_timeweather", "Time & Weather" },
            { "qol_cfg_timeweather_timeofday", "Time of day" },
            { "qol_cfg_timeweather_timeofday_desc", "Normal day and night, always day (noon) or always night (midnight). Only on your game: on a server, others keep the normal sky and sleeping follows the server's clock." },
            { "qol_cfg_timeweather_timeofday_normal", "Normal" },
            { "qol_cfg_timeweather_timeofday_alwaysday", "Always day" },
            { "qol_cfg_timeweather_timeofday_alwaysnight", "Always night" },
            { "qol_cfg_timeweather_daylightpercent", "Daylight share" },
            { "qol_cfg_timeweather_daylightpercent_desc", "How much of the 20-minute day/night cycle is day; the normal game is 70%. Higher means longer days and shorter nights. The clock and day count stay the same. On a server, sleeping still wakes you at the server's sunrise." },
            { "qol_cfg_timeweather_weather", "Weather" },
            { "qol_cfg_timeweather_weather_desc", "Force a weather on your game. Boss fights, raids, dungeons and the Mistlands keep their own weather." },
            { "qol_cfg_timeweather_weather_normal", "Normal" },
            { "qol_cfg_timeweather_weather_clear", "Clear" },
            { "qol_cfg_timeweather_weather_lightrain", "Light rain" },
            { "qol_cfg_timeweather_weather_rain", "Rain" },
            { "qol_cfg_timeweather_weather_thunderstorm", "Thunderstorm" },
            { "qol_cfg_timeweather_weather_snow", "Snow" },
            { "qol_cfg_timeweather_weather_snowstorm", "Snowstorm" },
            { "qol_cfg_timeweather_weather_misty", "Misty" },
            { "qol_cfg_timeweather_nomistyweather", "No misty weather" },
            { "qol_cfg_timeweather_nomistyweather_desc", "Misty weather, such as in the Meadows and Black Forest, never comes up. The Mistlands' own mist is not affected." },
            { "qol_cfg_timeweather_windoverride", "Fixed wind" },
            { "qol_cfg_timeweather_windoverride_desc", "Use the wind direction and strength below instead of the changing wind. This also drives sailing." },
            { "qol_cfg_timeweather_winddirection", "Wind direction" },
            { "qol_cfg_timeweather_winddirection_desc", "Compass direction the fixed wind blows toward: 0° north, 90° east, 180° south, 270° west." },
            { "qol_cfg_timeweather_windstrength", "Wind strength" },
            { "qol_cfg_timeweather_windstrength_desc", "Strength of the fixed wind." },
            { "qol_cfg_timeweather_boatspeedmultiplier", "Boat speed" },
            { "qol_cfg_timeweather_boatspeedmultiplier_desc", "How fast boats go under sail and paddles, as a multiple of the normal speed (about). 1x is the normal game. Applies to the boat you steer (on a server, boats your game is in charge of)." },
            { "qol_cfg_timeweather_boatanchorwhenleft", "Anchor empty boats" },
            { "qol_cfg_timeweather_boatanchorwhenleft_desc", "A boat with nobody aboard holds its spot instead of drifting with waves and wind." },
            { "qol_cfg_timeweather_boatanchorkey", "Anchor key" },
            { "qol_cfg_timeweather_boatanchorkey_desc", "Key that drops or raises the anchor while you steer a boat. An anchored boat holds its spot, even with the sail up, until the anchor is raised. None turns it off." },
            { "qol_unit_m", "$1 m" },
            { "qol_unit_ms", "$1 ms" },
            { "qol_unit_percent", "$1%" },
            { "qol_unit_px", "$1 px" },
            { "qol_unit_times", "$1x" },
            { "qol_unit_degrees", "$1°" },
            { "qol_key_leftshift", "Left Shift" },
            { "qol_key_rightshift", "Right Shift" },
            { "qol_key_leftalt", "Left Alt" },
            { "qol_key_rightalt", "Right Alt" },
            { "qol_key_leftcontrol", "Left Ctrl" },
            { "qol_key_rightcontrol", "Right Ctrl" },
            { "qol_key_mouse3", "Mouse button 4" },
            { "qol_key_mouse4", "Mouse button 5" },
            { "qol_key_none", "None" },
        };
    }
}
