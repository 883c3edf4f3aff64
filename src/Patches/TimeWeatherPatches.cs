/*
 * Adds client-side control over the clock, daylight length, wind and weather. FixedUpdatePatch
 * drives the game's debug time and wind switches every physics step. The _setTime and _setWind
 * flags record whether this code turned a switch on, so it releases only switches it owns.
 * RescaleDayFractionPatch and MorningPatch both derive their day and night split from
 * DaylightShare, and they stay idle at the game's 70%. WeatherOverridePatch fills an empty
 * environment override with the chosen weather. NoMistyWeatherPatch swaps in a filtered copy of
 * the environments list before a weighted pick.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using ValheimPureQoLModPack.Utils;

namespace ValheimPureQoLModPack.Patches
{
    /// <summary>
    /// Clock, sky and wind controls through Valheim's own debug overrides. Each part only stands in
    /// while it has been changed: the fixed clock and the wind use the game's own switches, and the
    /// daylight share remaps the day fraction, so the sun, the night sky and the bed skip move in step.
    /// Weather is forced through the environment override outdoors only.
    ///
    /// These settings are client-side: each peer computes its own sky.
    /// </summary>
    public static class TimeWeatherPatches
    {
        /// <summary>
        /// The day share at which the game's own rescale is left untouched.
        /// </summary>
        private const float VanillaDaylight = 0.7f;

        /// <summary>
        /// Maps the setting values to the environment names passed to the game. A mode with no
        /// entry here forces no weather.
        /// </summary>
        private static readonly Dictionary<WeatherMode, string> WeatherNames = new Dictionary<WeatherMode, string>
        {
            { WeatherMode.Clear, "Clear" },
            { WeatherMode.LightRain, "LightRain" },
            { WeatherMode.Rain, "Rain" },
            { WeatherMode.Thunderstorm, "ThunderStorm" },
            { WeatherMode.Snow, "Snow" },
            { WeatherMode.Snowstorm, "SnowStorm" },
            { WeatherMode.Misty, "Misty" },
        };

        /// <summary>
        /// Weather names already warned about, so each missing one is logged only once.
        /// </summary>
        private static readonly HashSet<string> _missingWeather = new HashSet<string>();
        private static bool _setTime;
        private static bool _setWind;

        private static bool Enabled => Plugin.ModEnabled.Value;

        /// <summary>
        /// The percentage is held between 10 and 95, so the night span never shrinks to zero and
        /// the division in the remap stays defined.
        /// </summary>
        private static float DaylightShare => Mathf.Clamp(Plugin.DaylightPercent.Value, 10, 95) / 100f;

        private static bool DaylightChanged => Enabled && !Mathf.Approximately(DaylightShare, VanillaDaylight);

        [HarmonyPatch(typeof(EnvMan), nameof(EnvMan.FixedUpdate))]
        [HarmonyWrapSafe]
        public static class FixedUpdatePatch
        {
            // m_debugTimeOfDay is the switch the game already watches; it is re-applied every frame so
            // nothing else can switch it off behind its back, and released again once back to Normal.
            [HarmonyPrefix]
            public static void Prefix(EnvMan __instance)
            {
                TimeOfDayMode mode = Enabled ? Plugin.TimeOfDay.Value : TimeOfDayMode.Normal;

                if (mode != TimeOfDayMode.Normal)
                {
                    __instance.m_debugTimeOfDay = true;
                    // AlwaysDay pins the clock at 0.5. Any other fixed mode pins it at 0.
                    __instance.m_debugTime = mode == TimeOfDayMode.AlwaysDay ? 0.5f : 0f;
                    _setTime = true;
                }
                else if (_setTime)
                {
                    __instance.m_debugTimeOfDay = false;
                    _setTime = false;
                }

                if (Enabled && Plugin.WindOverride.Value)
                {
                    __instance.m_debugWind = true;
                    __instance.m_debugWindAngle = Plugin.WindDirection.Value;
                    // The strength setting is read as a percentage, so 250 clamps to full
                    // intensity 1.
                    __instance.m_debugWindIntensity = Mathf.Clamp01(Plugin.WindStrength.Value / 100f);
                    _setWind = true;
                }
                else if (_setWind)
                {
                    __instance.m_debugWind = false;
                    _setWind = false;
                }
            }
        }

        /// <summary>RescaleDayFraction is the game's piecewise map from clock fractions to day fractions,
        /// so every consumer (sun, sky, night schedule) follows from one changed split.</summary>
        [HarmonyPatch(typeof(EnvMan), nameof(EnvMan.RescaleDayFraction))]
        [HarmonyWrapSafe]
        public static class RescaleDayFractionPatch
        {
            [HarmonyPrefix]
            public static bool Prefix(float fraction, ref float __result)
            {
                if (!DaylightChanged) return true;

                // The chosen daylight share of the clock maps onto the middle half of the day fraction,
                // the rest onto the night quarters on either side.
                float start = 0.5f - DaylightShare / 2f;
                float end = 0.5f + DaylightShare / 2f;

                if (fraction >= start && fraction <= end) __result = 0.25f + (fraction - start) / (end - start) * 0.5f;
                else if (fraction < start) __result = fraction / start * 0.25f;
                else __result = 0.75f + (fraction - end) / (1f - end) * 0.25f;

                // Returning false skips the game's own rescale, so __result is the final value.
                return false;
            }
        }

        /// <summary>GetMorningStartSec drives the night schedule; computing it from the new split keeps
        /// sleeping parallel to the sun instead of drifting against it.</summary>
        [HarmonyPatch(typeof(EnvMan), nameof(EnvMan.GetMorningStartSec))]
        [HarmonyWrapSafe]
        public static class MorningPatch
        {
            [HarmonyPostfix]
            public static void Postfix(EnvMan __instance, int day, ref double __result)
            {
                if (!DaylightChanged) return;

                float start = 0.5f - DaylightShare / 2f;
                // Morning falls at the point where the daylight span begins. With a 1800 s day and
                // a share of 0.5, day 3 starts its morning at 3*1800 + 450 = 5850 s.
                __result = day * (double)__instance.m_dayLengthSec + __instance.m_dayLengthSec * start;
            }
        }

        // Forces the chosen weather outdoors, only where nothing else already overrides the environment.
        [HarmonyPatch(typeof(EnvMan), nameof(EnvMan.GetEnvironmentOverride))]
        [HarmonyWrapSafe]
        public static class WeatherOverridePatch
        {
            [HarmonyPostfix]
            public static void Postfix(EnvMan __instance, ref string __result)
            {
                // An override that is already set, for example by a location, always wins.
                if (!string.IsNullOrEmpty(__result) || !Enabled) return;
                if (!WeatherNames.TryGetValue(Plugin.Weather.Value, out string weather)) return;

                Player player = Player.m_localPlayer;
                // Interiors and the Mistlands biome keep their own environment.
                if (player == null || player.InInterior() || player.GetCurrentBiome() == Heightmap.Biome.Mistlands) return;

                if (__instance.GetEnv(weather) == null)
                {
                    // HashSet.Add returns false for a repeated name, which keeps the warning to
                    // one per name.
                    if (_missingWeather.Add(weather))
                        Plugin.Log.LogWarning($"[Weather] The game has no weather called '{weather}'; not forcing it.");

                    return;
                }

                __result = weather;
            }
        }

        /// <summary>Drops the misty environments from a selection only when it still has real weather to
        /// fall back on; where the biome offers nothing else, they stand. Mistlands environments stay.</summary>
        [HarmonyPatch(typeof(EnvMan), nameof(EnvMan.SelectWeightedEnvironment))]
        [HarmonyWrapSafe]
        public static class NoMistyWeatherPatch
        {
            [HarmonyPrefix]
            public static void Prefix(ref List<EnvEntry> environments)
            {
                if (!Enabled || !Plugin.NoMistyWeather.Value || environments == null) return;

                // FindAll builds a new list. Assigning it through the ref parameter replaces the
                // argument and leaves the game's own list unchanged.
                List<EnvEntry> clear = environments.FindAll(entry => !IsMistyWeather(entry));
                // The filtered list is used only if it still holds an ordinary entry with positive
                // weight, one not flagged as an Ashlands or Deep North override.
                bool alternative = clear.Exists(entry => !entry.m_ashlandsOverride && !entry.m_deepnorthOverride && entry.m_weight > 0f);

                if (clear.Count != environments.Count && alternative) environments = clear;
            }

            private static bool IsMistyWeather(EnvEntry entry)
            {
                string name = entry.m_env != null ? entry.m_env.m_name : entry.m_environment;
                // A name counts as misty when it contains "mist" in any case and does not begin
                // with "Mistlands".
                return !string.IsNullOrEmpty(name) && name.IndexOf("mist", StringComparison.OrdinalIgnoreCase) >= 0 && !name.StartsWith("Mistlands", StringComparison.OrdinalIgnoreCase);
            }
        }
    }
}
