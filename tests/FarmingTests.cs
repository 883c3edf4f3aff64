/*
 * Farm sets up the statics, prefabs and ground that the farming tests share. It spawns the player
 * last so that OnSpawned adds the planting pieces to the Cultivator's table, and Dispose destroys
 * all of it. Tests plant through Plant, which places a piece as the player and returns the placed
 * object. They move time with Pass, which advances the network clock and Time.time together and
 * runs pending coroutines so the growth checks fire. Results are read from scale, hover text and
 * Pickable state, and from whether a destroyed Unity object now compares as false.
 */
using System;
using System.Linq;
using UnityEngine;
using ValheimPureQoLModPack.Utils;
using Xunit;

namespace Tests;

// A tilled meadow around the origin, the game's wild plants and a tree among its prefabs, and the
// Cultivator with one crop of its own; the player has spawned, so the planting pieces are set up.
public sealed class Farm : IDisposable
{
    public readonly PluginHost Host;
    public readonly Player Player;
    public readonly PieceTable Cultivator;
    public readonly ItemDrop.ItemData Tool;

    /// <summary>
    /// The default config only turns ExpandedFarming on; tests pass their own text to add
    /// GrowthSpeed or BatchPlanting, and the scythe test's text sets only ScytheHarvestsAll.
    /// </summary>
    public Farm(string config = "[10. Farming]\nExpandedFarming = true\n")
    {
        Host = new PluginHost(config);
        ZNet.instance = new GameObject("ZNet").AddComponent<ZNet>();
        ObjectDB.instance = new GameObject("ObjectDB").AddComponent<ObjectDB>();
        ZNetScene.instance = new GameObject("ZNetScene").AddComponent<ZNetScene>();
        ZoneSystem.instance = new GameObject("ZoneSystem").AddComponent<ZoneSystem>();
        Game.instance = new GameObject("Game").AddComponent<Game>();
        // These words give the hover texts "Mushroom", "Ancient tree" and "Wrong biome" in the
        // asserts.
        foreach (var (key, word) in new[] { ("item_mushroomcommon", "Mushroom"), ("prop_ancienttree", "Ancient tree"),
                     ("piece_plant_wrongbiome", "Wrong biome") })
            Localization.instance.AddWord(key, word);

        Cultivator = new GameObject("_CultivatorPieceTable").AddComponent<PieceTable>();
        Cultivator.m_skill = Skills.SkillType.Farming;
        var cultivator = Item("Cultivator", "$item_cultivator");
        Tool = cultivator.m_itemData;
        (Tool.m_shared.m_buildPieces, Tool.m_shared.m_useDurability, Tool.m_durability) = (Cultivator, true, 100f);
        var seeds = new GameObject("sapling_carrot");
        seeds.AddComponent<Piece>().m_cultivatedGroundOnly = true;
        (seeds.AddComponent<Plant>().m_growTime, seeds.GetComponent<Plant>().m_growTimeMax) = (3000f, 5000f);
        Cultivator.m_pieces.Add(seeds);

        // The mushroom respawns after 0 minutes and the raspberry bush after 300; both become
        // ZNetScene prefabs whose Pickable points at their item.
        Wild("Pickable_Mushroom", Item("Mushroom", "$item_mushroomcommon"), 0f);
        Wild("RaspberryBush", Item("Raspberry", "$item_raspberries"), 300f);
        Item("ElderBark", "$item_elderbark");
        // The tree prefab has a ZNetView and a TreeBase and is registered in ZNetScene, and it
        // later shows up as a planting piece.
        var tree = new GameObject("SwampTree1");
        tree.AddComponent<ZNetView>();
        tree.AddComponent<TreeBase>();
        ZNetScene.instance.m_prefabs.Add(tree);

        // A tilled meadow around the origin is laid before the player spawns.
        Ground(Vector3.zero, Heightmap.Biome.Meadows, tilled: true);
        Player = new GameObject("Player").AddComponent<Player>();
        Player.m_localPlayer = Player;
        Player.m_rightItem = Tool;
        // OnSpawned runs only after the tool, the pieces and the ground exist.
        Player.OnSpawned(false);
    }

    ItemDrop Item(string prefab, string name)
    {
        var drop = new GameObject(prefab).AddComponent<ItemDrop>();
        (drop.m_itemData.m_shared.m_name, drop.m_itemData.m_shared.m_maxStackSize) = (name, 50);
        // Each item is registered in ObjectDB with a stack limit of 50.
        ObjectDB.instance.m_items.Add(drop.gameObject);
        return drop;
    }

    void Wild(string prefab, ItemDrop item, float respawnMinutes)
    {
        var go = new GameObject(prefab);
        go.AddComponent<ZNetView>();
        var pickable = go.AddComponent<Pickable>();
        (pickable.m_itemPrefab, pickable.m_respawnTimeMinutes) = (item.gameObject, respawnMinutes);
        ZNetScene.instance.m_prefabs.Add(go);
    }

    /// A 64 m square of ground whose top is at y = 0; its transform sits 10 m below, out of reach
    /// of the checks for room to grow.
    public Heightmap Ground(Vector3 at, Heightmap.Biome biome, bool tilled)
    {
        var go = new GameObject("Terrain");
        go.transform.position = at + Vector3.down * 10f;
        var box = go.AddComponent<BoxCollider>();
        (box.center, box.size) = (new Vector3(0f, 9.5f, 0f), new Vector3(64f, 1f, 64f));
        var heightmap = go.AddComponent<Heightmap>();
        (heightmap.m_biome, heightmap.m_cultivated) = (biome, tilled);
        return heightmap;
    }

    /// <summary>
    /// The template is the first piece on the table with that name, and First throws if none has
    /// it.
    /// </summary>
    public GameObject Template(string prefab) => Cultivator.m_pieces.First(p => p.name == prefab);

    public GameObject Plant(string prefab, Vector3 at)
    {
        Player.PlacePiece(Template(prefab).GetComponent<Piece>(), at, Quaternion.identity, true);
        // Last picks the newest view of that name at exactly that spot, since templates and
        // earlier plants can share the name.
        return UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None)
            .Last(v => v.name == prefab && v.transform.position == at).gameObject;
    }

    /// Time passes on the network clock and the game's, and the frame's timers run.
    public void Pass(float seconds)
    {
        // Both clocks move by the same amount, so growth times read from either one agree.
        ZNet.instance.m_time = ZNet.instance.m_time.AddSeconds(seconds);
        Time.time += seconds;
        MonoBehaviour.RunCoroutines();
    }

    public void Dispose()
    {
        // Only root views are destroyed, and their children go with them.
        foreach (var view in UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
            if (view.transform.parent == null) UnityEngine.Object.Destroy(view.gameObject);
        foreach (var heightmap in UnityEngine.Object.FindObjectsByType<Heightmap>(FindObjectsSortMode.None))
            UnityEngine.Object.Destroy(heightmap.gameObject);
        Player.m_localPlayer = null;
        (ZNet.instance, ObjectDB.instance, ZNetScene.instance, ZoneSystem.instance, Game.instance) = (null, null, null, null, null);
        Host.Dispose();
    }
}

public class FarmingTests
{
    [Fact]
    public void PlantingPieces_JoinTheCultivatorWhileOn_LeaveWhenOff()
    {
        using var farm = new Farm();
        var mushroom = farm.Template("Pickable_Mushroom").GetComponent<Piece>();
        Assert.Equal("$item_mushroomcommon", mushroom.m_name);
        Assert.True(mushroom.m_cultivatedGroundOnly);
        // The mushroom piece takes the item's name, needs tilled ground and costs one mushroom.
        Assert.Equal(("$item_mushroomcommon", 1), (mushroom.m_resources[0].m_resItem.m_itemData.m_shared.m_name, mushroom.m_resources[0].m_amount));
        var tree = farm.Template("SwampTree1");
        // The tree costs 2 of its resource, can go on untilled ground and is shown at the shrunken
        // YoungScale.
        Assert.Equal((2, false), (tree.GetComponent<Piece>().m_resources[0].m_amount, tree.GetComponent<Piece>().m_cultivatedGroundOnly));
        Assert.Equal(ExpandedFarming.YoungScale, tree.transform.localScale.x, 3);

        // Switching the setting off and spawning again removes the added pieces and leaves only
        // the carrot.
        FarmingSettings.ExpandedFarming.Value = false;
        farm.Player.OnSpawned(false);
        Assert.Equal(new[] { "sapling_carrot" }, farm.Cultivator.m_pieces.Select(p => p.name));
    }

    [Fact]
    public void PlantedCrop_GrowsSmall_RipensOnTime_GivesThreeOnce_ThenGoes()
    {
        using var farm = new Farm();
        var crop = farm.Plant("Pickable_Mushroom", new Vector3(1f, 0f, 1f));
        var pickable = crop.GetComponent<Pickable>();
        MonoBehaviour.RunCoroutines();
        // A fresh crop stands at 0.4 scale. Its 4000 s grow time is 66 min 40 s, which the hover
        // shows as 1h 06m.
        Assert.Equal(0.4f, crop.transform.localScale.x, 3);
        Assert.Equal("Mushroom\nGrowing: 1h 06m left", pickable.GetHoverText()); // the carrot's 3000 to 5000 s, halfway
        Assert.False(pickable.Interact(farm.Player, false, false)); // not ripe yet

        // After 4000 s the crop is ripe at full scale. One pick drops a stack of 3 mushrooms at
        // its spot and destroys the crop, so it can't be harvested again.
        farm.Pass(4000f);
        Assert.Equal(1f, crop.transform.localScale.x, 3);
        Assert.True(pickable.Interact(farm.Player, false, false));
        Assert.Equal(3, UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Single(d => d.m_itemData.m_shared.m_name == "$item_mushroomcommon" && d.transform.position == crop.transform.position).m_itemData.m_stack);
        Assert.False(crop);
    }

    [Fact]
    public void Crop_GrowthSpeedShortensItsTime_OnWrongGroundItSaysWhyAndWithersWhenDue()
    {
        using var farm = new Farm("[10. Farming]\nExpandedFarming = true\nGrowthSpeed = 2\n");
        // A tilled mountain patch spans x = 68 to 132, apart from the meadow's -32 to 32.
        farm.Ground(new Vector3(100f, 0f, 0f), Heightmap.Biome.Mountain, tilled: true);
        var good = farm.Plant("Pickable_Mushroom", new Vector3(1f, 0f, 0f)).GetComponent<Pickable>();
        var cold = farm.Plant("Pickable_Mushroom", new Vector3(100f, 0f, 0f));
        Assert.Equal("Mushroom ( Wrong biome )", cold.GetComponent<Pickable>().GetHoverText());

        // GrowthSpeed 2 halves 4000 s to 2000 s, so at 1999 s the meadow crop is not ripe and the
        // mountain crop still stands. The check at 2004 s ripens one and withers the other.
        farm.Pass(1999f);
        Assert.False(good.CanBePicked());
        Assert.True(cold);
        farm.Pass(5f); // the crop looks again every 5 s
        Assert.True(good.CanBePicked());
        Assert.False(cold);
    }

    [Fact]
    public void PlantedTree_SaysHowLongLeft_GrowsIntoTheFullTree_YoungOneFallsToOneHit()
    {
        using var farm = new Farm();
        // An untilled swamp patch at x = 200 takes the tree, which doesn't need tilled ground.
        farm.Ground(new Vector3(200f, 0f, 0f), Heightmap.Biome.Swamp, tilled: false);
        var sapling = farm.Plant("SwampTree1", new Vector3(205f, 0f, 5f));
        Assert.Equal("Ancient tree\nGrowing: 1h 56m left", sapling.GetComponent<HoverText>().GetHoverText());
        var other = farm.Plant("SwampTree1", new Vector3(195f, 0f, -5f));
        // A young tree falls to one 10-point chop.
        other.GetComponent<TreeBase>().Damage(new HitData { m_damage = { m_chop = 10f } });
        Assert.False(other);

        // After 7000 s the sapling is gone, and a full tree stands at its spot with m_grown 1 and
        // a scale between 0.7 and 1.3.
        farm.Pass(7000f);
        Assert.False(sapling);
        var grown = UnityEngine.Object.FindObjectsByType<TreeBase>(FindObjectsSortMode.None).Single(t => t.transform.position == new Vector3(205f, 0f, 5f));
        Assert.Equal(1, grown.m_grown);
        Assert.InRange(grown.transform.localScale.x, 0.7f, 1.3f);
    }

    [Fact]
    public void PlantedBush_StartsPicked_RegrowsOnlyOnItsOwnGround()
    {
        using var farm = new Farm();
        farm.Ground(new Vector3(100f, 0f, 0f), Heightmap.Biome.Mountain, tilled: true);
        // One bush goes on the meadow and one on the tilled mountain patch.
        var home = farm.Plant("RaspberryBush", new Vector3(1f, 0f, 0f)).GetComponent<Pickable>();
        var away = farm.Plant("RaspberryBush", new Vector3(100f, 0f, 0f)).GetComponent<Pickable>();
        Assert.True(home.GetPicked() && away.GetPicked());
        // Both bushes start picked, and the 300 respawn minutes show as 5h 00m.
        Assert.Equal("Raspberry bush\nGrowing: 5h 00m left", home.GetHoverText());

        // After 300 × 60 = 18000 s only the meadow bush has regrown.
        farm.Pass(300f * 60f);
        Assert.False(home.GetPicked());
        Assert.True(away.GetPicked());
    }

    [Fact]
    public void BatchPlanting_HoldingTheKey_PlantsTheWholeGridOnTilledGround_ForItsCost()
    {
        using var farm = new Farm("[10. Farming]\nExpandedFarming = true\nBatchPlanting = true\n");
        var player = farm.Player;
        player.m_inventory.AddItem(new ItemDrop.ItemData { m_shared = { m_name = "$item_mushroomcommon", m_maxStackSize = 50 }, m_stack = 20 }, new Vector2i(0, 0));
        (player.m_placeMode, player.m_buildPieces) = (true, farm.Cultivator);
        farm.Cultivator.m_selected = farm.Cultivator.m_pieces.IndexOf(farm.Template("Pickable_Mushroom"));
        player.SetupPlacementGhost();
        player.m_placementGhost.transform.position = new Vector3(31.5f, 0f, 0f); // the right-hand column is off the field
        // LeftAlt held with Attack pressed makes one placement frame with the batch key. The
        // finally clears both, so a throwing placement can't leave input held for later tests.
        Input.Held.Add(KeyCode.LeftAlt);
        ZInput.s_pressed.Add("Attack");
        try { player.UpdatePlacement(true, 0.02f); }
        finally { Input.Held.Clear(); ZInput.s_pressed.Clear(); }

        // Six crops stand, and 20 − 15 = 5 mushrooms were paid, one for each crop beside the
        // anchor.
        Assert.Equal(6, UnityEngine.Object.FindObjectsByType<GrowingCrop>(FindObjectsSortMode.None).Length);
        Assert.Equal(15, player.m_inventory.CountItems("$item_mushroomcommon")); // the anchor is the game's to pay
        // Farming skill reaches 5 after the batch.
        Assert.Equal(5f, player.m_skills.m_skillData[Skills.SkillType.Farming].m_level);
    }

    [Fact]
    public void ScytheSwing_AlsoHarvestsBushesAndMushroomsNearby_NotOtherPickables()
    {
        using var farm = new Farm("[10. Farming]\nScytheHarvestsAll = true\n");
        Pickable Wild(string prefab, Vector3 at)
        {
            // Each plant is a copy of its scene prefab with a BoxCollider added, giving it a
            // collider for the swing to touch.
            var go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity);
            go.AddComponent<BoxCollider>();
            return go.GetComponent<Pickable>();
        }
        var bush = Wild("RaspberryBush", new Vector3(0f, 0f, 2f));
        var mushroom = Wild("Pickable_Mushroom", new Vector3(0.5f, 0f, 2f));
        var other = Wild("Pickable_Mushroom", new Vector3(-0.5f, 0f, 2f));
        // The rename keeps the same Pickable but makes it a kind the scythe must leave alone.
        other.name = "Pickable_Flint";
        // A harvest swing with a 2 m radius comes from the player, and all three pickables stand
        // about 2 m ahead.
        var attack = new Attack { m_character = farm.Player, m_weapon = new ItemDrop.ItemData(), m_harvest = true, m_harvestRadius = 2f };
        attack.DoMeleeAttack();
        Assert.True(bush.GetPicked());
        Assert.True(mushroom.GetPicked());
        Assert.False(other.GetPicked());
    }
}
