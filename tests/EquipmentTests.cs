/*
 * Spawn creates the local player, lets OnSpawned add a gear row (y = 4) and a look row (y = 5)
 * below the four backpack rows, and opens an InventoryGui over the player's grid. Drag simulates a
 * drop: SetupDragItem picks the item up and OnSelectedItem lets it go at the target cell. The
 * tests then read where it ended from m_gridPos, m_equipped and the player's Messages. Leave
 * clears the statics and destroys the objects Spawn made, and the circlet test also clears
 * ObjectDB.instance.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace Tests;

public class EquipmentTests
{
    static ItemDrop.ItemData Piece(Inventory inventory, ItemDrop.ItemData.ItemType type, string prefab, int x, float weight = 1f)
    {
        // The item's name is "$" plus the prefab name, and its drop prefab is an object with that
        // name; the look test checks that name's stable hash.
        var item = new ItemDrop.ItemData { m_shared = { m_name = "$" + prefab, m_itemType = type, m_weight = weight }, m_dropPrefab = new GameObject(prefab) };
        inventory.AddItem(item, new Vector2i(x, 0));
        return item;
    }

    // The local player spawned with the slot rows, and the inventory window on it.
    static (Player player, InventoryGui gui, InventoryGrid grid) Spawn()
    {
        var player = new GameObject("Player").AddComponent<Player>();
        // The network view and VisEquipment are added before OnSpawned so that the look slots have
        // an equipment display to drive.
        player.m_nview = player.gameObject.AddComponent<ZNetView>();
        player.m_visEquipment = player.gameObject.AddComponent<VisEquipment>();
        Player.m_localPlayer = player;
        player.OnSpawned(false);
        var gui = new GameObject("InventoryGui").AddComponent<InventoryGui>();
        InventoryGui.instance = gui;
        var grid = new GameObject("PlayerGrid").AddComponent<InventoryGrid>();
        grid.m_inventory = player.GetInventory();
        return (player, gui, grid);
    }

    static void Drag(InventoryGui gui, InventoryGrid grid, ItemDrop.ItemData item, int x, int y)
    {
        // A single item is picked up, and the target is read from the grid at (x, y), so a drop
        // onto an occupied cell passes the item found there.
        gui.SetupDragItem(item, grid.GetInventory(), 1);
        gui.OnSelectedItem(grid, grid.GetInventory().GetItemAt(x, y), new Vector2i(x, y), InventoryGrid.Modifier.Select);
    }

    static void Leave(Player player, InventoryGui gui)
    {
        Player.m_localPlayer = null;
        InventoryGui.instance = null;
        Object.Destroy(player.gameObject);
        Object.Destroy(gui.gameObject);
    }

    [Fact]
    public void EquipmentSlots_WornItemsFollowEquipUnequipAndDrags_WrongPiecesRefused()
    {
        using var host = new PluginHost();
        var (player, gui, grid) = Spawn();
        var inventory = player.GetInventory();
        Assert.Equal(6, inventory.GetHeight()); // four rows, the gear row and the look row
        var helmet = Piece(inventory, ItemDrop.ItemData.ItemType.Helmet, "HelmetBronze", 3);
        var legs = Piece(inventory, ItemDrop.ItemData.ItemType.Legs, "ArmorBronzeLegs", 4);

        player.EquipItem(helmet);
        // Equipping moves the helmet from (3, 0) to the head cell of the gear row at (0, 4).
        Assert.Equal(new Vector2i(0, 4), helmet.m_gridPos);
        player.UnequipItem(helmet);
        Assert.Equal(new Vector2i(0, 3), helmet.m_gridPos); // the lowest free cell

        // Legs dropped on the head cell are refused: they stay at (4, 0) and a message names the
        // slot.
        Drag(gui, grid, legs, 0, 4);
        Assert.Equal(new Vector2i(4, 0), legs.m_gridPos);
        Assert.Contains(player.Messages, m => m.text == "Only a Head item goes in this slot.");
        // The cell at (2, 4) takes legs, and dropping them there equips them; dragging them to (5,
        // 1) in the backpack takes them off.
        Drag(gui, grid, legs, 2, 4);
        Assert.True(legs.m_equipped);
        Drag(gui, grid, legs, 5, 1);
        Assert.False(legs.m_equipped);
        var spare = helmet.Clone();
        Assert.True(inventory.AddItem(spare, new Vector2i(0, 4))); // a plain add lands in the backpack instead
        Assert.True(spare.m_gridPos.y < 4);
        Leave(player, gui);
    }

    [Fact]
    public void EquipmentSlots_AfterDeath_TakeAllFromTheGravePutsGearBackOnAndLooksBack()
    {
        using var host = new PluginHost();
        var (player, gui, grid) = Spawn();
        var inventory = player.GetInventory();
        var helmet = Piece(inventory, ItemDrop.ItemData.ItemType.Helmet, "HelmetBronze", 0);
        var hood = Piece(inventory, ItemDrop.ItemData.ItemType.Helmet, "HelmetTrollLeather", 1);
        var stone = Piece(inventory, ItemDrop.ItemData.ItemType.Material, "Stone", 2);
        player.EquipItem(helmet);
        // The hood goes to the head cell of the look row at (0, 5) as a look piece and is not
        // worn.
        Drag(gui, grid, hood, 0, 5);

        player.CreateTombStone();
        // The helmet is taken off after the tombstone is made, so the take-all is what must put it
        // back on.
        player.UnequipItem(helmet);
        var grave = Object.FindFirstObjectByType<TombStone>();
        gui.Show(grave.m_container);
        // Take-all from the grave's container returns each piece to its cell: the helmet to (0, 4)
        // and worn again, the hood to (0, 5) as a look piece, and the stone into the backpack
        // rows.
        gui.OnTakeAll();

        Assert.Equal(new Vector2i(0, 4), helmet.m_gridPos);
        Assert.True(helmet.m_equipped);
        Assert.Equal(new Vector2i(0, 5), hood.m_gridPos);
        Assert.False(hood.m_equipped);
        Assert.True(stone.m_gridPos.y < 4);
        Object.Destroy(grave.gameObject);
        Leave(player, gui);
    }

    [Fact]
    public void AppearanceSlots_LookItemsOverrideTheWornOnes_WeighNothing_HiddenPiecesGone()
    {
        // HideChest is on, so a worn chest piece should leave no chest on the look.
        using var host = new PluginHost("[2. Chests & Stations]\nHideChest = true\n");
        var (player, gui, grid) = Spawn();
        var inventory = player.GetInventory();
        var bronze = Piece(inventory, ItemDrop.ItemData.ItemType.Helmet, "HelmetBronze", 0);
        var hood = Piece(inventory, ItemDrop.ItemData.ItemType.Helmet, "HelmetTrollLeather", 1, weight: 2f);
        var chest = Piece(inventory, ItemDrop.ItemData.ItemType.Chest, "ArmorBronzeChest", 2);
        player.EquipItem(bronze);
        player.EquipItem(chest);

        Drag(gui, grid, hood, 1, 5); // a look cell takes only its own piece
        Assert.Equal(new Vector2i(1, 0), hood.m_gridPos);
        Drag(gui, grid, hood, 0, 5);
        Assert.Equal(new Vector2i(0, 5), hood.m_gridPos);

        var look = player.m_visEquipment;
        // The visible helmet is the hood's prefab hash rather than the worn bronze one, and the
        // chest reads 0 because HideChest hides it.
        Assert.Equal("HelmetTrollLeather".GetStableHashCode(), look.m_helmetItem);
        Assert.Equal(0, look.m_chestItem);
        inventory.UpdateTotalWeight();
        Assert.Equal(2f, inventory.GetTotalWeight()); // bronze and chest, not the hood
        Drag(gui, grid, bronze, 0, 5); // worn pieces don't go in
        // The worn bronze helmet dropped on the look cell stays where it was at (0, 4).
        Assert.Equal(new Vector2i(0, 4), bronze.m_gridPos);
        inventory.RemoveItem(hood); // the inventory's change alone shows the worn helmet again
        Assert.Equal("HelmetBronze".GetStableHashCode(), look.m_helmetItem);
        Leave(player, gui);
    }

    [Fact]
    public void CircletLight_KeptUnderAShownHelmet_OutWhenTheCircletShows()
    {
        using var host = new PluginHost();
        var db = new GameObject("ObjectDB").AddComponent<ObjectDB>();
        ObjectDB.instance = db;
        // The circlet prefab carries a light at attach/Point light and is registered in ObjectDB,
        // which gives the mod a light to copy.
        var circletPrefab = new GameObject("HelmetDverger");
        var light = new GameObject("Point light");
        light.transform.SetParent(new GameObject("attach").transform);
        light.transform.parent.SetParent(circletPrefab.transform);
        db.m_items.Add(circletPrefab);
        var (player, gui, grid) = Spawn();
        var look = player.m_visEquipment;
        // A helmet transform on VisEquipment gives the copy a place, and the copy appears under it
        // as QoLCircletLight.
        look.m_helmet = new GameObject("Helmet").transform;
        var inventory = player.GetInventory();
        var circlet = Piece(inventory, ItemDrop.ItemData.ItemType.Helmet, "HelmetDverger", 0);
        var hood = Piece(inventory, ItemDrop.ItemData.ItemType.Helmet, "HelmetTrollLeather", 1);
        player.EquipItem(circlet);

        // While the hood shows over the worn circlet, the copied light is on. Moving the hood back
        // to (1, 0) shows the circlet itself, and the copy goes off.
        Drag(gui, grid, hood, 0, 5);
        var copy = look.m_helmet.Find("QoLCircletLight");
        Assert.True(copy.gameObject.activeSelf);
        Drag(gui, grid, hood, 1, 0);
        Assert.False(copy.gameObject.activeSelf);
        Leave(player, gui);
        ObjectDB.instance = null;
    }
}
