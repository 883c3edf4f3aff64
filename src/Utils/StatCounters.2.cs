using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace ValheimPureQoLModPack.Utils
{
    public static class StatCounters
    {
        // The statistics used to live in the character's own custom data;
        // the name lives on for the sweep that moves those entries out.
        private const string LegacyPrefix = "qol_stat_";

        private static readonly Dictionary<string, float> Values = new();

        private static PlayerProfile _profile;
        private static string _path;
        private static Player _cleanedPlayer;

        // Where the per-character statistics files are kept.
        public static string FolderPath
        {
            get
            {
                return Path.Combine(Path.Combine(BepInEx.Paths.ConfigPath, "ValheimPureQoLModPack"), "stats");
            }
        }

        // Named after the character, so a profile never meets another name's history;
        // the player ID after the name is what keeps same-named characters apart.
        private static string PathFor(PlayerProfile profile)
        {
            // Characters not allowed in file names are replaced with underscores; the player ID
            // keeps two names that clean up the same apart.
            var safe = profile.GetName();
            foreach (var bad in Path.GetInvalidFileNameChars())
            {
                safe = safe.Replace(bad, '_');
            }

            return Path.Combine(FolderPath, $"{safe}_{profile.GetPlayerID()}.stats");
        }

        // The counters of the current profile, read from its file the first time the
        // profile is seen; a newly seen player has its legacy counters moved over.
        private static Dictionary<string, float> For(Player player)
        {
            var profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
            if (profile == null)
            {
                // With no profile, the counters of whatever profile was last loaded are used, and
                // a later Save only writes for that profile.
                return Values;
            }

            if (profile != _profile)
            {
                _profile = profile;
                _path = PathFor(profile);
                Values.Clear();
                if (File.Exists(_path))
                {
                    ReadFile();
                }
            }

            if (player != _cleanedPlayer)
            {
                _cleanedPlayer = player;
                // Checked after loading: legacy values are only kept when there was no file to
                // load them from.
                MoveLegacyCounters(player, !File.Exists(_path));
            }

            return Values;
        }

        // A line is `counter=amount`; anything that does not parse is skipped rather
        // than allowed to take the rest of the file down with it.
        private static void ReadFile()
        {
            try
            {
                foreach (var raw in File.ReadAllLines(_path))
                {
                    var line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#"))
                    {
                        continue;
                    }

                    // Split at the last '=' so a counter name may itself hold '='; a line starting
                    // with '=' has no name and is skipped.
                    var split = line.LastIndexOf('=');
                    if (split <= 0)
                    {
                        continue;
                    }

                    if (float.TryParse(line.Substring(split + 1), NumberStyles.Float,
                                       CultureInfo.InvariantCulture, out var value))
                    {
                        // A counter appearing twice keeps the later value.
                        Values[line.Substring(0, split)] = value;
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[PlayerStats] Could not read {_path}: {ex.Message}");
            }
        }

        // Whichever Load call comes first moves the counters out for good: kept when the
        // character had no file of its own yet, dropped when one already exists.
        private static void MoveLegacyCounters(Player player, bool keep)
        {
            // Copied first, as keys are removed from the dictionary inside the loop.
            foreach (var key in new List<string>(player.m_customData.Keys))
            {
                if (!key.StartsWith(LegacyPrefix))
                {
                    continue;
                }

                if (keep && float.TryParse(player.m_customData[key], NumberStyles.Float,
                                           CultureInfo.InvariantCulture, out var value))
                {
                    Values[key.Substring(LegacyPrefix.Length)] = value;
                }

                // Removed even when the value does not parse or is not kept, so the sweep never
                // runs on the same entries twice.
                _ = player.m_customData.Remove(key);
            }
        }

        public static float Get(Player player, string name)
        {
            if (player == null)
            {
                return 0f;
            }

            // An unknown counter reads as 0.
            _ = For(player).TryGetValue(name, out var value);
            return value;
        }

        public static void Add(Player player, string name, float amount)
        {
            if (player == null)
            {
                return;
            }

            var values = For(player);
            _ = values.TryGetValue(name, out var value);
            values[name] = value + amount;
        }

        public static bool Has(Player player, string name)
        {
            return player != null && For(player).ContainsKey(name);
        }

        public static void Set(Player player, string name, float value)
        {
            if (player == null)
            {
                return;
            }

            For(player)[name] = value;
        }

        // Copies the counter `from` and its group entries to `to`, replacing whatever
        // `to` held before; `from` itself is left untouched.
        public static void Snapshot(Player player, string from, string to)
        {
            if (player == null)
            {
                return;
            }

            // Clearing first removes group entries of `to` that `from` does not have, so nothing
            // stale is left.
            Reset(player, to);
            Set(player, to, Get(player, from));
            foreach (var item in GetGroup(player, from))
            {
                Set(player, to + ":" + item.Key, item.Value);
            }
        }

        // The positive entries filed under `group:`, keyed by what follows the colon.
        public static List<KeyValuePair<string, float>> GetGroup(Player player, string group)
        {
            var result = new List<KeyValuePair<string, float>>();
            if (player == null)
            {
                return result;
            }

            var prefix = group + ":";
            foreach (var pair in For(player))
            {
                // Entries at 0 or below are left out, which also hides what Reset leaves behind.
                if (pair.Key.StartsWith(prefix) && pair.Value > 0f)
                {
                    result.Add(new KeyValuePair<string, float>(pair.Key.Substring(prefix.Length), pair.Value));
                }
            }

            return result;
        }

        // Count a group together with the per-item amount under its sub key in one go.
        public static void AddToGroup(Player player, string group, string sub, float amount)
        {
            Add(player, group, amount);
            Add(player, group + ":" + sub, amount);
        }

        // Drops a counter's group entries (see GetGroup) and starts it over at 0.
        public static void Reset(Player player, string name)
        {
            if (player == null)
            {
                return;
            }

            var values = For(player);

            var prefix = name + ":";
            foreach (var key in new List<string>(values.Keys))
            {
                if (key.StartsWith(prefix))
                {
                    _ = values.Remove(key);
                }
            }

            // The counter is kept at 0 rather than removed, so Has still reports it.
            values[name] = 0f;
        }

        // Writes the counters only for the profile they were read for; saves of any
        // other profile never get to overwrite them.
        public static void Save(PlayerProfile profile)
        {
            if (profile == null || profile != _profile)
            {
                return;
            }

            var lines = new List<string> { "# ValheimPureQoLModPack stats for " + profile.GetName() };
            var names = new List<string>(Values.Keys);
            names.Sort(StringComparer.Ordinal);
            foreach (var name in names)
            {
                // "R" writes a value that parses back to the same float.
                lines.Add(name + "=" + Values[name].ToString("R", CultureInfo.InvariantCulture));
            }

            var temp = _path + ".tmp";
            try
            {
                _ = Directory.CreateDirectory(FolderPath);
                // Written to a temp file first and then swapped in, so a failed write leaves the
                // previous file as it was.
                File.WriteAllLines(temp, lines);
                if (File.Exists(_path))
                {
                    File.Replace(temp, _path, null);
                }
                else
                {
                    File.Move(temp, _path);
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[PlayerStats] Could not write {_path}: {ex.Message}");
            }
        }
    }
}
