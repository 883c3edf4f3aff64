/*
 * Tests for the time, weather and boat settings: each test loads a config text through PluginHost,
 * builds the game objects it needs, then calls game methods and checks what they produce. Settings
 * are changed mid-test through the Plugin config entries, so later calls in the same test see the
 * new values. Tests that set the static Player.m_localPlayer reset it to null before destroying
 * their objects.
 */
using System.Collections.Generic;
using UnityEngine;
using ValheimPureQoLModPack;
using ValheimPureQoLModPack.Utils;
using Xunit;

namespace Tests;

public class TimeWeatherTests
{
    /// <summary>
    /// Prepended to each config text so the keys that follow are read under this section header.
    /// </summary>
    const string Section = "[7. Time & Weather]\n";

    [Fact]
    public void FixedClockAndWind_SetTheGameSwitches_ReleasedWhenBackToNormal()
    {
        // A wind strength of 250 is expected to come out as intensity 1, and AlwaysDay as a debug
        // time of 0.5.
        using var host = new PluginHost(Section + "TimeOfDay = AlwaysDay\nWindOverride = true\nWindDirection = 90\nWindStrength = 250\n");
        var env = new GameObject("EnvMan").AddComponent<EnvMan>();
        env.FixedUpdate();
        Assert.True(env.m_debugTimeOfDay);
        Assert.Equal(0.5f, env.m_debugTime);
        Assert.True(env.m_debugWind);
        Assert.Equal(90f, env.m_debugWindAngle);
        Assert.Equal(1f, env.m_debugWindIntensity);

        // Switching both settings back must clear the debug flags on the next FixedUpdate rather
        // than leave the forced values in place.
        Plugin.TimeOfDay.Value = TimeOfDayMode.Normal;
        Plugin.WindOverride.Value = false;
        env.FixedUpdate();
        Assert.False(env.m_debugTimeOfDay);
        Assert.False(env.m_debugWind);
        Object.Destroy(env.gameObject);
    }

    [Fact]
    public void DaylightPercent_RemapsTheDayAndMorning_IdleAtTheGamesShare()
    {
        using var host = new PluginHost(Section + "DaylightPercent = 80\n");
        var env = new GameObject("EnvMan").AddComponent<EnvMan>();
        // At 80 percent, 0.05 is expected to map to 0.125 and 0.95 to 0.875, while 0.5 stays where
        // it is.
        Assert.Equal(0.125f, env.RescaleDayFraction(0.05f), 4);
        Assert.Equal(0.5f, env.RescaleDayFraction(0.5f), 4);
        Assert.Equal(0.875f, env.RescaleDayFraction(0.95f), 4);
        // The expected morning start for day 3 is 3 * 1200 + 120 = 3720 seconds.
        Assert.Equal(3 * 1200 + 120, env.GetMorningStartSec(3), 3);

        // At 70 the fraction comes back unchanged, so the remap does nothing at this setting.
        Plugin.DaylightPercent.Value = 70;
        Assert.Equal(0.05f, env.RescaleDayFraction(0.05f));
        Object.Destroy(env.gameObject);
    }

    [Fact]
    public void Weather_ForcedOutdoors_WhereNothingElseOverrides()
    {
        using var host = new PluginHost(Section + "Weather = Rain\n");
        var env = new GameObject("EnvMan").AddComponent<EnvMan>();
        // The forced weather needs an environment of that name in m_environments.
        env.m_environments.Add(new EnvSetup { m_name = "Rain" });
        var player = new GameObject("Player").AddComponent<Player>();
        Player.m_localPlayer = player;
        Assert.Equal("Rain", env.GetEnvironmentOverride());

        // An override already set on EnvMan, here Crypt, wins over the forced weather.
        env.m_environmentOverride = "Crypt";
        Assert.Equal("Crypt", env.GetEnvironmentOverride());
        env.m_environmentOverride = "";
        // In the Mistlands biome nothing is forced and the empty override is returned.
        player.m_currentBiome = Heightmap.Biome.Mistlands;
        Assert.Equal("", env.GetEnvironmentOverride());
        player.m_currentBiome = Heightmap.Biome.Meadows;
        Plugin.Weather.Value = WeatherMode.Snow; // this world has no snow
        Assert.Equal("", env.GetEnvironmentOverride());

        Player.m_localPlayer = null;
        Object.Destroy(player.gameObject);
        Object.Destroy(env.gameObject);
    }

    [Fact]
    public void NoMistyWeather_DropsMistOnlyWhileRealWeatherRemains()
    {
        using var host = new PluginHost(Section + "NoMistyWeather = true\n");
        var env = new GameObject("EnvMan").AddComponent<EnvMan>();
        // Misty has five times the weight of Clear, so getting Clear back shows mist is removed
        // from the choice rather than outweighed.
        var misty = new EnvEntry { m_env = new EnvSetup { m_name = "Misty" }, m_weight = 5f };
        var clear = new EnvEntry { m_env = new EnvSetup { m_name = "Clear" }, m_weight = 1f };
        var mistlands = new EnvEntry { m_env = new EnvSetup { m_name = "Mistlands_clear" }, m_weight = 9f };
        Assert.Same(clear.m_env, env.SelectWeightedEnvironment(new List<EnvEntry> { misty, clear }));
        // When mist is the only entry it is still returned.
        Assert.Same(misty.m_env, env.SelectWeightedEnvironment(new List<EnvEntry> { misty }));
        Assert.Same(mistlands.m_env, env.SelectWeightedEnvironment(new List<EnvEntry> { misty, mistlands }));
        Object.Destroy(env.gameObject);
    }

    [Fact]
    public void Boat_ExtraSailPush_AnchorKey_HoldAndHelmText()
    {
        using var host = new PluginHost(Section + "BoatSpeedMultiplier = 2\nBoatAnchorKey = F8\n");
        var go = new GameObject("Karve");
        var ship = go.AddComponent<Ship>();
        ship.m_nview = go.AddComponent<ZNetView>();
        ship.m_body = go.AddComponent<Rigidbody>();
        ship.m_body.mass = 40f;
        ship.m_sailForce = new Vector3(0f, 0f, 1f);
        go.transform.position = new Vector3(0f, 30f, 0f);
        ship.CustomFixedUpdate(0.02f);
        Assert.Equal(3f, ship.m_body.linearVelocity.z, 4); // mass-scaled, (2² - 1) times the sail force

        var player = new GameObject("Player").AddComponent<Player>();
        Player.m_localPlayer = player;
        player.m_controlledShip = ship;
        // F8 in Input.Pressed during one Player.Update is expected to anchor the controlled ship;
        // clearing it right after keeps later frames from seeing the press again.
        Input.Pressed.Add(KeyCode.F8);
        player.Update();
        Input.Pressed.Clear();
        // Sail force and velocity are zeroed so the next steps show only the anchor's pull.
        ship.m_sailForce = Vector3.zero;
        ship.m_body.linearVelocity = Vector3.zero;
        ship.CustomFixedUpdate(0.02f);
        // The step before this move ran with the ship at x 0; after shifting it to x 5 the
        // velocity is expected to point back toward negative x.
        go.transform.position = new Vector3(5f, 30f, 0f);
        ship.CustomFixedUpdate(0.02f);
        Assert.Equal(-0.4f, ship.m_body.linearVelocity.x, 4); // pulled back, capped at 2 m/s, blended by 0.2
        var helm = go.AddComponent<ShipControlls>();
        helm.m_ship = ship;
        // The helm hover text must include the localized anchored label while the ship is
        // anchored.
        Assert.Contains(ModLocalization.Get("qol_boat_anchored"), helm.GetHoverText());

        Player.m_localPlayer = null;
        Object.Destroy(player.gameObject);
        Object.Destroy(go);
    }
}
