/*
 * Exercises the plug-in's inventory tools through InventoryWorld, which loads the plug-in with an
 * optional config, builds the inventory screen around a local player, places one chest and tears
 * it all down on Dispose. Tests put items at grid cells, with row 0 as the hotbar. They drive the
 * tools by button clicks, by key presses lasting one GUI update, or by cells clicked with a key
 * held. Then they check where the items and stack counts end up.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using ValheimPureQoLModPack;
using ValheimPureQoLModPack.Utils;
using Xunit;

namespace Tests;

// The inventory screen as the game builds it: a player panel with the "Stack all" button and the
// armour box the plug-in clones, the player grid, and a chest at the player's feet.
public sealed class InventoryWorld : IDisposable
{
    public readonly PluginHost Host;
    public readonly Player Player;
    public readonly InventoryGui Gui;
    public readonly Container Chest;

    public InventoryWorld(string config = null)
    {
        Host = new PluginHost(config);
        Time.time += 1f; // past the nearby-chest cache of the previous test
        Player = new GameObject("Player").AddComponent<Player>();
        Player.m_localPlayer = Player;
        Gui = new GameObject("InventoryGui").AddComponent<InventoryGui>();
        InventoryGui.instance = Gui;
        // The player panel sits under the GUI, and Click looks its buttons up by path under this
        // panel.
        Gui.m_player = new GameObject("Player panel", typeof(RectTransform)).transform as RectTransform;
        Gui.m_player.SetParent(Gui.transform);
        Gui.m_stackAllButton = new GameObject("StackAll", typeof(RectTransform), typeof(Button)).GetComponent<Button>();
        new GameObject("Armor", typeof(RectTransform)).transform.SetParent(Gui.m_player);
        Gui.m_playerGrid = new GameObject("Grid").AddComponent<InventoryGrid>();
        Gui.m_playerGrid.transform.SetParent(Gui.transform);
        // Binding the grid to the player's inventory gives ClickCell grid elements to look up by
        // cell.
        Gui.m_playerGrid.UpdateInventory(Player.GetInventory(), Player, null);
        var chest = new GameObject("Chest");
        chest.AddComponent<Piece>();
        chest.AddComponent<ZNetView>();
        Chest = chest.AddComponent<Container>();
        Chest.m_nview = chest.GetComponent<ZNetView>();
    }

    /// <summary>
    /// Every test item stacks to 50, so 45 carried arrows can take only 5 more in a restock.
    /// </summary>
    public static ItemDrop.ItemData Item(string name, int stack, ItemDrop.ItemData.ItemType type = ItemDrop.ItemData.ItemType.Material) =>
        new() { m_shared = { m_name = name, m_maxStackSize = 50, m_itemType = type }, m_stack = stack };

    public ItemDrop.ItemData Carry(string name, int x, int y, int stack = 10) =>
        Add(Player.GetInventory(), Item(name, stack), x, y);

    public static ItemDrop.ItemData Add(Inventory inventory, ItemDrop.ItemData item, int x, int y)
    {
        inventory.AddItem(item, new Vector2i(x, y));
        return item;
    }

    public void Click(string path) => Gui.m_player.Find(path).GetComponent<Button>().onClick.Invoke();

    /// <summary>
    /// The key counts as pressed only for this one GUI update and is cleared before any later code
    /// reads input.
    /// </summary>
    public void Press(KeyCode key)
    {
        Input.Pressed.Add(key);
        Gui.Update();
        Input.Pressed.Clear();
    }

    public void ClickCell(int x, int y, KeyCode held)
    {
        Input.Held.Add(held);
        // The cell's existing UIInputHandler is used when there is one; otherwise one is added so
        // OnLeftDown gets a handler.
        Gui.m_playerGrid.OnLeftDown(Gui.m_playerGrid.GetElement(x, y, 0).GetComponent<UIInputHandler>()
                                    ?? Gui.m_playerGrid.GetElement(x, y, 0).gameObject.AddComponent<UIInputHandler>());
        Input.Held.Clear();
    }

    public void Dispose()
    {
        // The roots are destroyed before the plug-in is unloaded, and the local player is cleared
        // so the next world starts without one.
        foreach (var root in new Component[] { Player, Gui, Chest }) UnityEngine.Object.Destroy(root.gameObject);
        Player.m_localPlayer = null;
        Host.Dispose();
    }
}

public class InventoryTests
{
    [Fact]
    public void QuickStackButton_MovesBackpackStacks_KeepsHotbarAndLockedSlot()
    {
        using var world = new InventoryWorld();
        var hotbar = world.Carry("$item_wood", 0, 0);
        var backpack = world.Carry("$item_wood", 0, 1);
        var locked = world.Carry("$item_wood", 1, 1);
        InventoryWorld.Add(world.Chest.GetInventory(), InventoryWorld.Item("$item_wood", 5), 0, 0);
        world.Gui.Show(null);
        // Holding the lock key while clicking (1,1) locks that slot.
        world.ClickCell(1, 1, Plugin.QuickStackLockKey.Value);
        Assert.True(world.Player.GetInventory().ContainsItem(locked)); // the lock click picks nothing up

        // The chest already holds wood, so the backpack stack at (0,1) goes in: 5 plus 10 makes
        // 15, while the hotbar stack at (0,0) and the locked one stay.
        world.Click("QuickStackButton");

        var inventory = world.Player.GetInventory();
        Assert.True(inventory.ContainsItem(hotbar));
        Assert.True(inventory.ContainsItem(locked));
        Assert.False(inventory.ContainsItem(backpack));
        Assert.Equal(15, world.Chest.GetInventory().CountItems("$item_wood"));
        // The chest is saved exactly once after the move.
        Assert.Equal(1, world.Chest.SavedCount);
    }

    [Fact]
    public void QuickStack_OnlyExistingStacks_NoChests_AndHotbarLockRefused()
    {
        using var world = new InventoryWorld();
        var stone = world.Carry("$item_stone", 0, 1);
        // The hotbar cell (0,0) can't be locked, and the refusal is a single centre-screen
        // message.
        world.ClickCell(0, 0, Plugin.QuickStackLockKey.Value);
        Assert.Equal(MessageHud.MessageType.Center, world.Player.Messages.Single().type);

        QuickStackHelper.DoQuickStack(world.Player);
        Assert.True(world.Player.GetInventory().ContainsItem(stone)); // the chest holds no stone yet

        // With the chest 100 units away and a second of game time passed, no earlier chest search
        // is reused and no chest is in reach; the stack then reports exactly one message.
        world.Chest.transform.position = new Vector3(100f, 0f, 0f);
        Time.time += 1f;
        world.Player.Messages.Clear();
        QuickStackHelper.DoQuickStack(world.Player);
        Assert.Single(world.Player.Messages);
    }

    [Fact]
    public void ItemLocks_ForgottenWhenTheItemLeaves()
    {
        // With QuickStackMode set to LockedItems, locks are read per item through HasItemLock.
        using var world = new InventoryWorld("[2. Chests & Stations]\nQuickStackMode = LockedItems\n");
        var kept = world.Carry("$item_wood", 0, 1);
        var dropped = world.Carry("$item_stone", 1, 1);
        world.ClickCell(0, 1, Plugin.QuickStackLockKey.Value);
        world.ClickCell(1, 1, Plugin.QuickStackLockKey.Value);
        Assert.True(QuickStackLocks.HasItemLock(kept));

        // Moving the item into the chest is enough to drop its lock.
        world.Player.GetInventory().RemoveItem(kept);
        world.Chest.GetInventory().AddItem(kept);
        Assert.False(QuickStackLocks.HasItemLock(kept));

        var drop = ItemDrop.DropItem(dropped, 10, Vector3.zero, Quaternion.identity);
        Assert.False(QuickStackLocks.HasItemLock(drop.m_itemData));
        Assert.Equal(2, drop.SavedCount); // saved again once its lock is gone
        UnityEngine.Object.Destroy(drop.gameObject);
    }

    [Fact]
    public void SortKey_SortsBackpackByKindThenName_AndTheOwnedOpenChest()
    {
        using var world = new InventoryWorld();
        world.Carry("$item_wood", 5, 1);
        var sword = InventoryWorld.Add(world.Player.GetInventory(), InventoryWorld.Item("$item_sword", 1, ItemDrop.ItemData.ItemType.OneHandedWeapon), 3, 1);
        world.Carry("$item_stone", 7, 2);
        var hotbar = world.Carry("$item_wood", 4, 0);
        world.Gui.Show(null);
        // Only backpack rows are sorted, from the first backpack cell (0,1): the weapon comes
        // first, then stone before wood by name, while the hotbar wood at (4,0) keeps its place.
        world.Press(Plugin.SortKey.Value);

        var inventory = world.Player.GetInventory();
        Assert.Same(sword, inventory.GetItemAt(0, 1));
        Assert.Equal("$item_stone", inventory.GetItemAt(1, 1).m_shared.m_name);
        Assert.Equal("$item_wood", inventory.GetItemAt(2, 1).m_shared.m_name);
        Assert.Equal(new Vector2i(4, 0), hotbar.m_gridPos);

        // The chest's single stack starts at (2,1); sorting the open chest packs it into (0,0).
        InventoryWorld.Add(world.Chest.GetInventory(), InventoryWorld.Item("$item_wood", 3), 2, 1);
        world.Gui.Show(world.Chest);
        world.Press(Plugin.SortKey.Value);
        Assert.Equal(new Vector2i(0, 0), world.Chest.GetInventory().GetAllItems().Single().m_gridPos);
    }

    [Fact]
    public void RestockKey_TopsUpConsumablesFromNearbyChests_InItsOwnRange()
    {
        using var world = new InventoryWorld("[2. Chests & Stations]\nRestockRange = 20\n");
        // The chest is 15 units away, inside RestockRange 20 but, as the next step shows, outside
        // quick stack's range.
        world.Chest.transform.position = new Vector3(15f, 0f, 0f);
        var arrows = InventoryWorld.Add(world.Player.GetInventory(), InventoryWorld.Item("$item_arrow", 45, ItemDrop.ItemData.ItemType.Ammo), 0, 0);
        var wood = world.Carry("$item_wood", 0, 1);
        InventoryWorld.Add(world.Chest.GetInventory(), InventoryWorld.Item("$item_arrow", 20, ItemDrop.ItemData.ItemType.Ammo), 0, 0);
        InventoryWorld.Add(world.Chest.GetInventory(), InventoryWorld.Item("$item_wood", 20), 1, 0);
        world.Gui.Show(null);
        QuickStackHelper.DoQuickStack(world.Player); // the chest is out of quick stack's range
        Assert.Equal(10, wood.m_stack);
        // Restock takes 5 of the chest's 20 arrows to fill the 45 up to the stack limit of 50,
        // leaving 15 in the chest.
        world.Press(Plugin.RestockKey.Value); // in the same frame, from the same spot

        Assert.Equal(50, arrows.m_stack);
        Assert.Equal(10, wood.m_stack); // materials are not restocked
        Assert.Equal(15, world.Chest.GetInventory().CountItems("$item_arrow"));
    }

    [Fact]
    public void Trash_DeletesTheHeldPart_WithShift()
    {
        using var world = new InventoryWorld();
        var wood = world.Carry("$item_wood", 0, 1, 50);
        world.Gui.Show(null);
        // 20 of the 50 wood are picked up as the held part.
        world.Gui.SetupDragItem(wood, world.Player.GetInventory(), 20);
        Input.Held.Add(KeyCode.LeftShift);
        world.Click("QoLTrash/QoLTrashButton");
        Input.Held.Clear();

        // Only the held 20 are deleted, leaving 30 in the slot and nothing on the cursor.
        Assert.Equal(30, wood.m_stack);
        Assert.Null(world.Gui.m_dragItem);
    }
}
