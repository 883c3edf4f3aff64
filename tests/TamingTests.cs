/*
 * Tests the plug-in's taming and breeding changes on stub creatures: taming time and its hover
 * line, breeding status and speed, growing up, and how creatures sense and target while being
 * tamed or once tamed. Meadow loads the plug-in with the given config and sets the ZNet and
 * ZNetScene instances and a local player. Boar adds a creature whose AI, Tameable and Procreation
 * parts are all wired to one ZNetView. Time is advanced by adding to ZNet.instance.m_time.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Tests;

// Boars in a meadow with the local player beside them; the network clock starts at the game's
// own stand-in time.
public sealed class Meadow : IDisposable
{
    public readonly PluginHost Host;
    public readonly Player Player;

    public Meadow(string config = null)
    {
        Host = new PluginHost(config);
        ZNet.instance = new GameObject("ZNet").AddComponent<ZNet>();
        ZNetScene.instance = new GameObject("ZNetScene").AddComponent<ZNetScene>();
        Player = new GameObject("Player").AddComponent<Player>();
        Player.m_localPlayer = Player;
        Player.s_players.Add(Player);
        Character.s_characters.Add(Player);
    }

    public Tameable Boar(string prefab = "Boar", bool tamed = false, float x = 5f)
    {
        var go = new GameObject(prefab + "(Clone)");
        go.transform.position = new Vector3(x, 0f, 0f);
        var view = go.AddComponent<ZNetView>();
        // The object is named like a spawned copy and its ZDO gets the prefab's hash, so the
        // creature counts as that prefab.
        view.GetZDO().m_prefab = prefab.GetStableHashCode();
        var boar = go.AddComponent<Character>();
        boar.m_name = "Boar";
        boar.m_nview = view;
        boar.m_tamed = tamed;
        // Every boar is registered in Character.s_characters, the list that Dispose walks.
        Character.s_characters.Add(boar);
        var ai = go.AddComponent<MonsterAI>();
        ai.m_character = boar;
        var tameable = go.AddComponent<Tameable>();
        (tameable.m_character, tameable.m_monsterAI, tameable.m_nview) = (boar, ai, view);
        var procreation = go.AddComponent<Procreation>();
        (procreation.m_nview, procreation.m_baseAI) = (view, ai);
        return tameable;
    }

    public void Dispose()
    {
        // The player is in s_characters too, so this loop destroys it along with the boars before
        // the statics are cleared.
        foreach (var c in Character.s_characters) UnityEngine.Object.Destroy(c.gameObject);
        Character.s_characters.Clear();
        Player.s_players.Clear();
        Player.m_localPlayer = null;
        (ZNet.instance, ZNetScene.instance) = (null, null);
        Host.Dispose();
    }
}

public class TamingTests
{
    [Fact]
    public void TamingTimer_LeftTimeByTheSpeedAndBoosts_PausedWhileHungry_SpeedRunsTheTimerDown()
    {
        using var meadow = new Meadow("[9. Taming]\nTamingSpeed = 2\n");
        var boar = meadow.Boar();
        boar.m_hungry = true;
        Assert.Equal("Boar\n[E] Pet", boar.GetHoverText()); // not eaten yet
        boar.m_hungry = false;

        boar.DecreaseRemainingTime(300f); // the game's 300 s count double
        // 1200 left after 600 counted means the timer started at 1800.
        Assert.Equal(1200f, boar.GetRemainingTime());
        meadow.Player.GetSEMan().m_attributes.Add(StatusEffect.StatusAttribute.TamingBoost);
        // With the taming boost, the 1200 s still left show as 5m 00s. While the boar is hungry,
        // the line keeps the time and adds "(paused)".
        Assert.Equal("Boar\nTaming: 5m 00s left\n[E] Pet", boar.GetHoverText());
        boar.m_hungry = true;
        Assert.Equal("Boar\nTaming: 5m 00s left (paused)\n[E] Pet", boar.GetHoverText());
    }

    [Fact]
    public void BreedingStatus_SaysWhatStopsIt_OrTheLovePoints_BirthTimerWhilePregnant()
    {
        using var meadow = new Meadow();
        var sow = meadow.Boar(tamed: true);
        var procreation = sow.GetComponent<Procreation>();
        ZNetScene.instance.m_prefabs.Add(new GameObject("Boar"));
        // Line() takes the second hover line, where the breeding status sits under the name.
        string Line() => sow.GetHoverText().Split('\n')[1];

        Assert.Equal("Won't breed: no partner close by", Line());
        // A second tamed boar 1 m away is the partner, and love starts at 0 of the 4 points
        // needed.
        meadow.Boar(tamed: true, x: 6f);
        Assert.Equal("Ready to breed (love 0/4)", Line());
        sow.m_monsterAI.SetAlerted(true);
        Assert.Equal("Won't breed: frightened", Line());
        sow.m_monsterAI.SetAlerted(false);
        // Two more boars, one of them wild, bring the count to 4 of 4 with the sow included, and
        // breeding stops.
        meadow.Boar(x: 7f);
        meadow.Boar(x: 8f);
        Assert.Equal("Won't breed: too many nearby (4/4)", Line());

        procreation.MakePregnant();
        // 15 s after MakePregnant, 45 s are left, so pregnancy lasts 60 s here.
        ZNet.instance.m_time += TimeSpan.FromSeconds(15);
        Assert.Equal("Pregnant: gives birth in 0m 45s", Line());
    }

    [Fact]
    public void BreedingSpeed_AddsToTheGamesOnePoint_PregnantAtTheRequiredNumber()
    {
        using var meadow = new Meadow("[9. Taming]\nBreedingSpeed = 3\n");
        var procreation = meadow.Boar(tamed: true).GetComponent<Procreation>();

        // With BreedingSpeed 3, one Procreate adds 3 love points. The second call reaches 6, past
        // the required number (4 in the status test), so the sow becomes pregnant and the points
        // reset to 0.
        procreation.Procreate();
        Assert.Equal(3, procreation.GetLovePoints());
        procreation.Procreate();
        Assert.True(procreation.IsPregnant());
        Assert.Equal(0, procreation.GetLovePoints());
    }

    [Fact]
    public void GrowUp_EarlierByTheSpeed_KeepsTameAndLevel_TimerInTheYoungsHover()
    {
        using var meadow = new Meadow("[9. Taming]\nGrowUpSpeed = 3\n");
        var adult = meadow.Boar("Boar", tamed: false, x: 100f).gameObject;
        var piglet = new GameObject("Piglet");
        var view = piglet.AddComponent<ZNetView>();
        var young = piglet.AddComponent<Character>();
        young.m_name = "Piglet";
        young.m_tamed = true;
        young.m_level = 2;
        var ai = piglet.AddComponent<BaseAI>();
        var growup = piglet.AddComponent<Growup>();
        (growup.m_nview, growup.m_baseAI, growup.m_grownPrefab) = (view, ai, adult);
        // 900 s in, 1m 40s are left, so growing up takes 1000 s at speed 3.
        ZNet.instance.m_time += TimeSpan.FromSeconds(900);

        Assert.Equal("Piglet\nGrows up in 1m 40s", young.GetHoverText());
        // It is still too early, so Growup stays. 101 s more passes the 1000 s mark and the young
        // is replaced.
        growup.GrowUpdate();
        Assert.False(piglet.GetComponent<Growup>() == null);
        ZNet.instance.m_time += TimeSpan.FromSeconds(101);
        growup.GrowUpdate();

        // The grown creature is the only Boar besides the adult prefab object. It keeps the
        // young's tame state and level 2, and the young's Character is gone.
        var grown = UnityEngine.Object.FindObjectsByType<Character>(FindObjectsSortMode.None).Single(c => c != adult.GetComponent<Character>() && c.m_name == "Boar");
        Assert.True(grown.IsTamed());
        Assert.Equal(2, grown.GetLevel());
        Assert.True(piglet.GetComponent<Character>() == null);
    }

    [Fact]
    public void DetectionAndPassivity_ACreatureBeingTamedSensesLess_PassiveTamedOnesIgnoreEnemies()
    {
        using var meadow = new Meadow("[9. Taming]\nTamingDetectionRange = 40\nPassiveTamedCreatures = true\n");
        var wild = meadow.Boar(x: 20f);
        Assert.True(wild.m_monsterAI.CanSenseTarget(meadow.Player));
        // Decreasing the remaining time marks the boar as being tamed, which shrinks how far it
        // senses.
        wild.DecreaseRemainingTime(1f);
        Assert.False(wild.m_monsterAI.CanSenseTarget(meadow.Player)); // 20 m is beyond 40 % of 30 m
        // The view range field itself stays 30, so the smaller range is applied at the time of
        // sensing.
        Assert.Equal(30f, wild.m_monsterAI.m_viewRange);

        var tamed = meadow.Boar(tamed: true, x: 10f);
        // A passive tamed creature picks no target and stays calm when its AI updates.
        tamed.m_monsterAI.UpdateAI(0.1f);
        Assert.Null(tamed.m_monsterAI.m_targetCreature);
        Assert.False(tamed.m_monsterAI.IsAlerted());
        tamed.m_monsterAI.m_follow = meadow.Player.gameObject; // a follower still fights
        tamed.m_monsterAI.UpdateAI(0.1f);
        Assert.NotNull(tamed.m_monsterAI.m_targetCreature);
    }
}
