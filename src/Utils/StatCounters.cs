/*
 * Keeps per-character float counters in one in-memory dictionary and stores them as "name=value"
 * lines in a text file per character. Every accessor goes through For, which notices when the
 * active profile changes, clears the dictionary and reloads it from that character's file. The
 * first time a given Player object is seen, For also moves any prefixed counters out of its
 * m_customData. A counter named "group:member" holds per-item detail under a total of the same
 * group name. Save writes only the loaded profile, and switching profiles drops unsaved values, so
 * Save must run before another character is used.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace ValheimPureQoLModPack.Utils
{
    // Player counters kept out of Player.m_customData.
    //
    // They live in plain files under config/ValheimPureQoLModPack/stats, one per character.
    // Saves from older builds still have the counters in m_customData, so the first time a
    // player is seen they are adopted and removed from the map. A counter without this mod's
    // prefix is left alone.
    public static class StatCounters
    {
        /// <summary>
        /// Only m_customData keys starting with this are moved, and the prefix is stripped, so
        /// "qol_stat_x" becomes the counter "x".
        /// </summary>
        private const string LegacyPrefix = "qol_stat_";

        // Every value the mod has recorded, keyed by name.
        private static readonly Dictionary<string, float> Values = new Dictionary<string, float>();
        /// <summary>
        /// The profile whose counters Values holds; For and Save compare against it by reference,
        /// and _path is that profile's file.
        /// </summary>
        private static PlayerProfile _profile;
        private static string _path;
        /// <summary>
        /// The legacy move runs once per Player object, so a different Player object for the same
        /// character is checked again.
        /// </summary>
        private static Player _cleanedPlayer;

        public static string FolderPath => Path.Combine(Path.Combine(BepInEx.Paths.ConfigPath, "ValheimPureQoLModPack"), "stats");

        // Named by character, and the id makes the name unique even where two characters
        // share a name.
        private static string PathFor(PlayerProfile profile)
        {
            // Every character that is not allowed in a file name becomes '_', so a name "A:B" with
            // id 7 gives "A_B_7.stats" where ':' is invalid.
            string safe = profile.GetName();
            foreach (char c in Path.GetInvalidFileNameChars())
            {
                safe = safe.Replace(c, '_');
            }
            return Path.Combine(FolderPath, safe + "_" + profile.GetPlayerID() + ".stats");
        }

        // Everything below works on whoever is logged in: the counters are per character and
        // change with who is playing. When the character changes the new one's values are
        // read back in from its file.
        private static Dictionary<string, float> For(Player player)
        {
            PlayerProfile profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
            // With no game or profile, the dictionary is returned as it stands, still holding
            // whichever character was last loaded.
            if (profile == null) { return Values; }

            if (profile != _profile)
            {
                _profile = profile;
                _path = PathFor(profile);
                // Cleared before reading so no counter from the previous character carries over;
                // anything not yet saved for that character is lost here.
                Values.Clear();
                if (File.Exists(_path)) { ReadFile(); }
            }

            // Saves from an older build still keep these counters in m_customData, so the
            // first time each player is seen their old counters are adopted and removed.
            // When this character already has a stats file its saved values are newer, and
            // the old copy is only thrown away.
            if (player != _cleanedPlayer)
            {
                _cleanedPlayer = player;
                // Adoption happens only when no stats file exists on disk yet, which is the case
                // for a character that has never been saved.
                MoveLegacyCounters(player, !File.Exists(_path));
            }

            return Values;
        }

        private static void ReadFile()
        {
            try
            {
                string[] lines = File.ReadAllLines(_path);
                for (int i = 0; i < lines.Length; i++)
                {
                    string line = lines[i].Trim();
                    if (line.Length == 0 || line.StartsWith("#")) { continue; }
                    // Split at the last '=' so a name may itself contain '='; "kills:Boar=3" gives
                    // key "kills:Boar" and 3. A line with no name or an unparsable value is
                    // skipped.
                    int split = line.LastIndexOf('=');
                    if (split <= 0) { continue; }
                    float value;
                    if (float.TryParse(line.Substring(split + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                    {
                        Values[line.Substring(0, split)] = value;
                    }
                }
            }
            catch (Exception e)
            {
                // Values read before the failure stay in the dictionary.
                Plugin.Log.LogWarning("[PlayerStats] Could not read " + _path + ": " + e.Message);
            }
        }

        private static void MoveLegacyCounters(Player player, bool keep)
        {
            // The keys are copied first because removing from a dictionary while enumerating it
            // throws.
            var keys = new List<string>(player.m_customData.Keys);
            for (int i = 0; i < keys.Count; i++)
            {
                string game = keys[i];
                if (!game.StartsWith(LegacyPrefix)) { continue; }
                if (keep)
                {
                    float value;
                    if (float.TryParse(player.m_customData[game], NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                    {
                        Values[game.Substring(LegacyPrefix.Length)] = value;
                    }
                }
                // Removed whether or not it was kept or its value parsed.
                player.m_customData.Remove(game);
            }
        }

        public static float Get(Player player, string name)
        {
            if (player == null) { return 0f; }
            float value;
            // TryGetValue leaves 0 for a missing name, so an unknown counter reads as 0; Has tells
            // the two apart.
            For(player).TryGetValue(name, out value);
            return value;
        }

        public static void Add(Player player, string name, float amount)
        {
            if (player == null) { return; }
            Dictionary<string, float> values = For(player);
            float now;
            // A missing counter starts from 0.
            values.TryGetValue(name, out now);
            values[name] = now + amount;
        }

        public static bool Has(Player player, string name)
        {
            return player != null && For(player).ContainsKey(name);
        }

        public static void Set(Player player, string name, float value)
        {
            if (player == null) { return; }
            For(player)[name] = value;
        }

        // Copies `from` under the name `to`, keeping the per-item detail as well as the total.
        // `to` is cleared first so no detail left over from an earlier snapshot saved under the
        // same name shows through.
        public static void Snapshot(Player player, string from, string to)
        {
            if (player == null) { return; }
            Reset(player, to);
            Set(player, to, Get(player, from));
            foreach (KeyValuePair<string, float> detail in GetGroup(player, from))
            {
                Set(player, to + ":" + detail.Key, detail.Value);
            }
        }

        // The per-item detail kept under a counter's group: each member is saved as its own
        // counter named "group:member". Used to show what a given counter is made up of.
        public static List<KeyValuePair<string, float>> GetGroup(Player player, string group)
        {
            var result = new List<KeyValuePair<string, float>>();
            if (player == null) { return result; }
            string prefix = group + ":";
            foreach (KeyValuePair<string, float> entry in For(player))
            {
                // Only members above zero are returned, in the dictionary's enumeration order.
                if (entry.Key.StartsWith(prefix) && entry.Value > 0f)
                {
                    result.Add(new KeyValuePair<string, float>(entry.Key.Substring(prefix.Length), entry.Value));
                }
            }
            return result;
        }

        public static void AddToGroup(Player player, string group, string sub, float amount)
        {
            Add(player, group, amount);
            // The total and the member both grow, so AddToGroup(p, "kills", "Boar", 1) raises
            // "kills" and "kills:Boar" by 1 each.
            Add(player, group + ":" + sub, amount);
        }

        public static void Reset(Player player, string name)
        {
            if (player == null) { return; }
            Dictionary<string, float> values = For(player);
            string group = name + ":";
            // Keys are copied so entries can be removed while looping.
            List<string> keys = new List<string>(values.Keys);
            for (int i = 0; i < keys.Count; i++)
            {
                if (keys[i].StartsWith(group)) { values.Remove(keys[i]); }
            }
            // The total is set to 0 rather than removed, so Has still reports it.
            values[name] = 0f;
        }

        // Only the character whose counters are loaded is written.
        public static void Save(PlayerProfile profile)
        {
            if (profile == null || profile != _profile) { return; }
            var lines = new List<string> { "# ValheimPureQoLModPack stats for " + profile.GetName() };
            // Sorted to keep the files diffable.
            var keys = new List<string>(Values.Keys);
            // Ordinal sort gives the same order on every machine and culture.
            keys.Sort(StringComparer.Ordinal);
            for (int i = 0; i < keys.Count; i++)
            {
                // The "R" round-trip format with the invariant culture makes ReadFile parse back
                // exactly the same float.
                lines.Add(keys[i] + "=" + Values[keys[i]].ToString("R", CultureInfo.InvariantCulture));
            }

            // Written in one go and swapped into place so a crash can never leave a file
            // with only part of its counters in it.
            string tmp = _path + ".tmp";
            try
            {
                Directory.CreateDirectory(FolderPath);
                File.WriteAllLines(tmp, lines);
                if (File.Exists(_path))
                {
                    // Replace needs an existing destination, so a first save moves the temporary
                    // file into place instead.
                    File.Replace(tmp, _path, null);
                }
                else
                {
                    File.Move(tmp, _path);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[PlayerStats] Could not write " + _path + ": " + e.Message);
            }
        }
    }
}
