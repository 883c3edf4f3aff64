/*
 * Tests batch deposit and other station changes on smelters, fires, cooking stations and
 * fermenters, plus the chest handover used for restocking. Each deposit test counts the RPCs the
 * station's ZNetView has sent, one per item added, then checks which inventory the items came
 * from. A held LeftShift in the Input stub turns a press into a batch. InventoryWorld supplies a
 * player and one nearby chest. A chest owned by another peer is first asked for with
 * RPC_RequestStack.
 */
using System.Linq;
using UnityEngine;
using ValheimPureQoLModPack;
using Xunit;

namespace Tests;

public class StationTests
{
    /// <summary>
    /// Builds an item prefab whose item data points back at its own object as the drop prefab, with
    /// stacks of up to 50.
    /// </summary>
    static ItemDrop Prefab(string name, string itemName)
    {
        var drop = new GameObject(name).AddComponent<ItemDrop>();
        drop.m_itemData.m_shared.m_name = itemName;
        drop.m_itemData.m_shared.m_maxStackSize = 50;
        drop.m_itemData.m_dropPrefab = drop.gameObject;
        return drop;
    }

    /// <summary>
    /// Clones the prefab's item data so each stack is a separate item with its own count.
    /// </summary>
    static ItemDrop.ItemData Stack(ItemDrop prefab, int amount)
    {
        var item = prefab.m_itemData.Clone();
        item.m_stack = amount;
        return item;
    }

    static T Station<T>() where T : MonoBehaviour
    {
        var go = new GameObject(typeof(T).Name);
        go.AddComponent<ZNetView>();
        return go.AddComponent<T>();
    }

    /// <summary>
    /// Counts the calls of one RPC name sent through the view; each deposited item shows up as one
    /// call.
    /// </summary>
    static int Sent(ZNetView view, string rpc) => view.SentRPCs.Count(r => r.method == rpc);

    /// <summary>
    /// A smelter that accepts only the given ore. Its ZNetView field is assigned by hand so its
    /// RPCs can be counted.
    /// </summary>
    static Smelter Smelter(ItemDrop ore)
    {
        var smelter = Station<Smelter>();
        smelter.m_nview = smelter.GetComponent<ZNetView>();
        smelter.m_conversion.Add(new Smelter.ItemConversion { m_from = ore });
        return smelter;
    }

    [Fact]
    public void BatchDeposit_FillsASmelterWithTheModifier_InventoryFirstThenChests()
    {
        using var world = new InventoryWorld();
        var ore = Prefab("CopperOre", "$item_copperore");
        var smelter = Smelter(ore);
        smelter.m_queueSize = 2;
        var carried = InventoryWorld.Add(world.Player.GetInventory(), Stack(ore, 5), 0, 0);
        InventoryWorld.Add(world.Chest.GetInventory(), Stack(ore, 10), 0, 0);

        // LeftShift is the batch modifier here. It is cleared straight after the press so later
        // presses are plain.
        Input.Held.Add(KeyCode.LeftShift);
        Assert.True(smelter.OnAddOre(null, world.Player, null));
        Input.Held.Clear();

        // 8 ores go in: all 5 carried ones first, then 3 from the chest, which keeps 10 − 3 = 7.
        // The player also gets a top-left message.
        Assert.Equal(8, Sent(smelter.m_nview, "RPC_AddOre"));
        Assert.Equal(0, world.Player.GetInventory().CountItems("$item_copperore"));
        Assert.Equal(7, world.Chest.GetInventory().CountItems("$item_copperore"));
        Assert.Contains(world.Player.Messages, m => m.type == MessageHud.MessageType.TopLeft);

        InventoryWorld.Add(world.Player.GetInventory(), Stack(ore, 5), 0, 0);
        smelter.OnAddOre(null, world.Player, null); // a plain press adds one, the game's way
        Assert.Equal(9, Sent(smelter.m_nview, "RPC_AddOre"));
        smelter.m_queueSize = 10;
        smelter.OnAddOre(null, world.Player, null);
        Assert.Equal(9, Sent(smelter.m_nview, "RPC_AddOre"));
        Assert.Contains(world.Player.Messages, m => m.type == MessageHud.MessageType.Center && m.text == "[msg_itsfull]");
    }

    [Fact]
    public void BatchDeposit_FuelsAFireAndFillsACookingStation_FoodOnlyFromTheInventory()
    {
        using var world = new InventoryWorld();
        var wood = Prefab("Wood", "$item_wood");
        var meat = Prefab("RawMeat", "$item_boar_meat");
        var fire = Station<Fireplace>();
        fire.m_nview = fire.GetComponent<ZNetView>();
        fire.m_fuelItem = wood;
        // The fire starts with 2.5 fuel in its ZDO, and the cooking station starts with its first
        // slot taken.
        fire.m_nview.GetZDO().Set(ZDOVars.s_fuel, 2.5f);
        var grill = Station<CookingStation>();
        grill.m_nview = grill.GetComponent<ZNetView>();
        grill.m_conversion.Add(new CookingStation.ItemConversion { m_from = meat });
        grill.m_nview.GetZDO().Set("slot0", "RawMeat");
        InventoryWorld.Add(world.Player.GetInventory(), Stack(wood, 20), 0, 0);
        InventoryWorld.Add(world.Player.GetInventory(), Stack(meat, 2), 1, 0);
        InventoryWorld.Add(world.Chest.GetInventory(), Stack(meat, 10), 0, 0);

        Input.Held.Add(KeyCode.LeftShift);
        fire.Interact(world.Player, false, false);
        grill.OnAddFoodSwitch(null, world.Player, null);
        Input.Held.Clear();

        Assert.Equal(7, Sent(fire.m_nview, "RPC_AddFuel")); // 2.5 counts as 3 of 10
        // Seven wood go in (10 − 3), leaving 20 − 7 = 13 in the inventory.
        Assert.Equal(13, world.Player.GetInventory().CountItems("$item_wood"));
        Assert.Equal(2, Sent(grill.m_nview, "RPC_AddItem")); // three free slots, two carried
        // The chest's 10 meat stay where they are because food is taken only from the inventory,
        // so just two of the three free slots are filled.
        Assert.Equal(10, world.Chest.GetInventory().CountItems("$item_boar_meat"));
    }

    [Fact]
    public void TooltipHint_NamesTheKeyAndChests_AndAsksForChestsHeldElsewhere()
    {
        using var world = new InventoryWorld();
        var ore = Prefab("TinOre", "$item_tinore");
        var smelter = Smelter(ore);
        InventoryWorld.Add(world.Chest.GetInventory(), Stack(ore, 3), 0, 0);
        // Marking the chest as owned elsewhere makes hovering ask its owner for it, which shows up
        // as one RPC_RequestStack.
        world.Chest.m_nview.m_isOwner = false;

        string hover = smelter.OnHoverAddOre();

        // The hint adds the modifier key and a note about nearby chests on a new line after the
        // game's text. With ShowTooltipHint off, only the game's text is left.
        Assert.StartsWith("Add ore\n[<color=yellow><b>LeftShift+", hover);
        Assert.EndsWith(" (incl. nearby chests)", hover);
        Assert.Equal(1, Sent(world.Chest.m_nview, "RPC_RequestStack"));
        Plugin.ShowTooltipHint.Value = false;
        Assert.Equal("Add ore", smelter.OnHoverAddOre());
    }

    [Fact]
    public void AutoPull_APlainPressTakesOneFromAChest_OffItFindsNothing()
    {
        using var world = new InventoryWorld();
        var ore = Prefab("IronScrap", "$item_ironscrap");
        var smelter = Smelter(ore);
        InventoryWorld.Add(world.Chest.GetInventory(), Stack(ore, 4), 0, 0);

        // With no ore carried, a plain press still succeeds by taking a single ore from the chest,
        // 4 → 3.
        Assert.True(smelter.OnAddOre(null, world.Player, null));
        Assert.Equal(1, Sent(smelter.m_nview, "RPC_AddOre"));
        Assert.Equal(3, world.Chest.GetInventory().CountItems("$item_ironscrap"));

        Plugin.AutoPullFromChests.Value = false;
        // With AutoPullFromChests off the chest is not searched, so the press fails and the game's
        // no-items message appears.
        Assert.False(smelter.OnAddOre(null, world.Player, null));
        Assert.Contains(world.Player.Messages, m => m.text == "[msg_noprocessableitems]");
    }

    [Fact]
    public void CoalCapacity_FromTheGameCap_OnWakeAndOnChange_OnlyForCoal()
    {
        using var host = new PluginHost("[2. Chests & Stations]\nSmelterCoalCapacity = 40\n");
        var coal = Prefab("Coal", "$item_coal");
        var furnace = new GameObject("Furnace");
        var smelter = furnace.AddComponent<Smelter>(); // Awake runs before the fuel is known here
        smelter.m_fuelItem = coal;
        smelter.m_maxFuel = 20;
        // Awake is called again once the fuel item is coal, so the 40 from the config replaces the
        // game's 20.
        smelter.Awake();
        var kiln = new GameObject("Kiln").AddComponent<Smelter>();
        kiln.m_fuelItem = Prefab("Wood", "$item_wood");
        kiln.Awake();

        Assert.Equal(40, smelter.m_maxFuel);
        // A changed setting reaches existing smelters at once, and turning the mod off puts the
        // game's 20 back. The kiln burns wood, so its value stays at 3.
        Plugin.SmelterCoalCapacity.Value = 30;
        Assert.Equal(30, smelter.m_maxFuel);
        Plugin.ModEnabled.Value = false;
        Assert.Equal(20, smelter.m_maxFuel);
        Assert.Equal(3, kiln.m_maxFuel);
        Object.Destroy(furnace);
        Object.Destroy(kiln.gameObject);
    }

    [Fact]
    public void Fermenter_SpeedDividesTheGameTimeOnce_PreviewShowsYieldAndTimeLeft()
    {
        using var host = new PluginHost("[2. Chests & Stations]\nFermentationSpeed = 2\n");
        var fermenter = Station<Fermenter>();
        fermenter.m_nview = fermenter.GetComponent<ZNetView>();
        fermenter.m_conversion.Add(new Fermenter.ItemConversion { m_to = Prefab("MeadHealthMinor", "$item_mead_hp_minor") });

        // The speed divides the game's own duration, not the already changed one. 1200 at speed 2
        // and 600 at speed 4 both come from 2400, whereas dividing 1200 by 4 would give 300.
        Assert.Equal(1200f, fermenter.m_fermentationDuration);
        Plugin.FermentationSpeed.Value = 4;
        Assert.Equal(600f, fermenter.m_fermentationDuration);
        Assert.Equal("Fermenter (empty)", fermenter.GetHoverText());
        fermenter.m_content = 0;
        fermenter.m_fermentationTime = 480;
        // Time left is the changed duration minus the time already spent: 600 − 480 = 120 s, shown
        // as 2m 00s.
        Assert.Equal("Fermenter\nMakes 4x [item_mead_hp_minor], ready in 2m 00s", fermenter.GetHoverText());
        Object.Destroy(fermenter.gameObject);
    }

    [Fact]
    public void ChestHandover_RestockWaitsForTheOwnersAnswer_ThenTakesFromTheChest()
    {
        using var world = new InventoryWorld();
        var arrows = InventoryWorld.Add(world.Player.GetInventory(), InventoryWorld.Item("$item_arrow", 45, ItemDrop.ItemData.ItemType.Ammo), 0, 0);
        InventoryWorld.Add(world.Chest.GetInventory(), InventoryWorld.Item("$item_arrow", 20, ItemDrop.ItemData.ItemType.Ammo), 0, 0);
        world.Chest.m_nview.m_isOwner = false;
        world.Gui.Show(null);

        // Restocking needs the chest, so the first step is one RPC_RequestStack to the chest's
        // current owner.
        world.Press(Plugin.RestockKey.Value);
        Assert.Equal(1, Sent(world.Chest.m_nview, "RPC_RequestStack"));
        world.Chest.RPC_StackResponse(7L, true); // taken by the plug-in, not the game's stacking
        // The answer alone moves nothing; while the chest is still owned elsewhere the counts stay
        // at 45 and 20.
        Assert.Equal(45, arrows.m_stack);
        Assert.Equal(20, world.Chest.GetInventory().CountItems("$item_arrow"));

        world.Chest.m_nview.m_isOwner = true;
        // Once the chest is owned locally, the pending coroutine takes 5 arrows: the stack goes 45
        // → 50 and the chest 20 → 15.
        MonoBehaviour.RunCoroutines();
        Assert.Equal(50, arrows.m_stack);
        Assert.Equal(15, world.Chest.GetInventory().CountItems("$item_arrow"));
    }
}
