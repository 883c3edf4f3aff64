/*
 * Each test builds a PluginHost from config text for the "[11. Cheats]" section, sets up plain
 * game objects, calls the game methods directly and asserts on the fields they leave. The using
 * declaration disposes the host at the end of each test. Player.m_localPlayer decides who the
 * player cheats reach, so the first test sets it and clears it again. The spawn and drop tests
 * also check that multiplied values are back on the shared data once each call returns.
 */
using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace Tests;

public class CheatTests
{
    [Fact]
    public void PlayerCheats_ApplyToTheLocalPlayerOnly()
    {
        using var host = new PluginHost("[11. Cheats]\nLowStaminaUse = true\nLowEitrUse = true\nSkillGainMultiplier = 3\nNeverOverweight = true\n");
        var player = new GameObject("Player").AddComponent<Player>();
        var other = new GameObject("Other").AddComponent<Player>();
        Player.m_localPlayer = player;
        // A carry limit of -1 makes any load too heavy, so only the NeverOverweight cheat can
        // leave the local player unencumbered while the other player stays encumbered.
        player.m_maxCarryWeight = other.m_maxCarryWeight = -1f;

        player.UseStamina(100f);
        player.UseEitr(50f);
        // With SkillGainMultiplier 3, a raise of 2 lands the local player at level 6 (2 × 3),
        // against level 2 for the other player.
        player.RaiseSkill(Skills.SkillType.Swords, 2f);
        other.UseStamina(100f);
        other.RaiseSkill(Skills.SkillType.Swords, 2f);

        // The same 100-point spend leaves the local player at 99.99 and the other player at 0, so
        // the cheaper stamina reaches only the local player.
        Assert.Equal(99.99f, player.m_stamina, 4);
        Assert.Equal(99.995f, player.m_eitr, 4);
        Assert.Equal(6f, player.m_skills.m_skillData[Skills.SkillType.Swords].m_level);
        Assert.False(player.IsEncumbered());
        Assert.Equal(0f, other.m_stamina);
        Assert.Equal(2f, other.m_skills.m_skillData[Skills.SkillType.Swords].m_level);
        Assert.True(other.IsEncumbered());
        Player.m_localPlayer = null;
        Object.Destroy(player.gameObject);
        Object.Destroy(other.gameObject);
    }

    [Fact]
    public void DropChances_BoostedPerKind_ForOneDropListOnly()
    {
        // The trophy gets 0.2 × 5 = 1 and the material 0.25 × 4 = 1, so both drop on every roll,
        // while the empty entry's 0 stays 0 under any multiplier.
        using var host = new PluginHost("[11. Cheats]\nDropChanceMultiplier = 4\nTrophyChanceMultiplier = 5\n");
        GameObject Prefab(ItemDrop.ItemData.ItemType type)
        {
            var prefab = new GameObject(type.ToString());
            prefab.AddComponent<ItemDrop>().m_itemData.m_shared.m_itemType = type;
            return prefab;
        }
        var drops = new GameObject("Boar").AddComponent<CharacterDrop>();
        drops.m_drops.Add(new CharacterDrop.Drop { m_prefab = Prefab(ItemDrop.ItemData.ItemType.Trophy), m_chance = 0.2f });
        drops.m_drops.Add(new CharacterDrop.Drop { m_prefab = Prefab(ItemDrop.ItemData.ItemType.Material), m_chance = 0.25f });
        drops.m_drops.Add(new CharacterDrop.Drop { m_chance = 0f });

        // Each of twenty rolls must return exactly the two certain drops, so a pass by luck is
        // ruled out.
        for (int i = 0; i < 20; i++)
            Assert.Equal(2, drops.GenerateDropList().Count);
        // The list's own chances read the same afterwards, so the boost applies to each roll and
        // is not written into the drop data.
        Assert.Equal(new[] { 0.2f, 0.25f, 0f }, drops.m_drops.ConvertAll(d => d.m_chance));
    }

    [Fact]
    public void SpawnRate_ShortensWaits_OnWorldSpawnersNestsAndSpawnPoints_ThenRestores()
    {
        using var host = new PluginHost("[11. Cheats]\nSpawnRateMultiplier = 2\n");
        var world = new GameObject("Spawns").AddComponent<SpawnSystem>();
        // With SpawnRateMultiplier 2, the 100 s interval counts as 50, which the 50 s already
        // waited meets; the stored interval must still read 100 afterwards.
        var spawners = new List<SpawnSystem.SpawnData> { new() { m_spawnInterval = 100f, m_waited = 50f } };
        var nest = new GameObject("Nest").AddComponent<SpawnArea>();
        // A 15 s wait for the nest and 10 dead minutes for the point are met only once their waits
        // are halved, and the asserts expect 30 and 20 on the fields after the calls.
        nest.m_waited = 15f;
        var point = new GameObject("Point").AddComponent<CreatureSpawner>();
        point.m_deadMinutes = 10f;

        world.UpdateSpawnList(spawners, true); // event spawners keep their pace
        Assert.Equal(0, spawners[0].m_spawned);
        world.UpdateSpawnList(spawners, false);
        nest.UpdateSpawn();
        point.UpdateSpawner();

        Assert.Equal(1, spawners[0].m_spawned);
        Assert.Equal(100f, spawners[0].m_spawnInterval);
        Assert.Equal(1, nest.m_spawned);
        Assert.Equal(30f, nest.m_spawnIntervalSec);
        Assert.True(point.m_spawned);
        Assert.Equal(20f, point.m_respawnTimeMinuts);
    }

    [Fact]
    public void PopulationAndGroupSize_RaiseCapsByTheLarger_LeaveAZeroCap()
    {
        using var host = new PluginHost("[11. Cheats]\nSpawnPopulationMultiplier = 2\nSpawnGroupSizeMultiplier = 3\n");
        var world = new GameObject("Spawns").AddComponent<SpawnSystem>();
        var spawners = new List<SpawnSystem.SpawnData>
        {
            new() { m_maxSpawned = 4, m_groupSizeMax = 2, m_waited = 100f },
            new() { m_maxSpawned = 0, m_groupSizeMax = 2, m_waited = 100f },
        };
        var nest = new GameObject("Nest").AddComponent<SpawnArea>();
        // The nest is already at its cap of 1, so only a raised cap lets it add one more, and its
        // m_maxNear must read 1 again afterwards.
        nest.m_maxNear = 1;
        nest.m_spawned = 1;
        nest.m_waited = 30f;

        // The larger multiplier, 3, scales both the caps and the group size for the call, so a cap
        // of 0 stays 0 and that spawner makes nothing.
        world.UpdateSpawnList(spawners, false);
        nest.UpdateSpawn();

        Assert.Equal(6, spawners[0].m_spawned); // a group of 6 under a cap of 12
        Assert.Equal((4, 2), (spawners[0].m_maxSpawned, spawners[0].m_groupSizeMax));
        Assert.Equal(0, spawners[1].m_spawned);
        Assert.Equal(2, nest.m_spawned);
        Assert.Equal(1, nest.m_maxNear);
    }
}
