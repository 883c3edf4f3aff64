/*
 * CraftingWorld builds the scene that the crafting tests share and undoes it on Dispose. The tests
 * then act through InventoryGui methods and read the results from the player's inventory, the
 * Messages list and the controls the mod adds. The queue test depends on the order of its
 * UpdateRecipe calls: a zero step starts the next queued craft and a 2 s step finishes it. The
 * repair and wear tests configure the "[3. Crafting]" section and compare durabilities against
 * 100.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using ValheimPureQoLModPack;
using Xunit;

namespace Tests;

// The crafting side of the inventory screen: a Craft button with its label, a recipe list in a
// scroll view, the build menu's search field, and the local player at a workbench.
public sealed class CraftingWorld : System.IDisposable
{
    public readonly PluginHost Host;
    public readonly Player Player;
    public readonly InventoryGui Gui;
    public readonly ItemDrop Wood;

    public CraftingWorld(string config = null)
    {
        Host = new PluginHost(config);
        Player = new GameObject("Player").AddComponent<Player>();
        Player.m_localPlayer = Player;
        Player.m_currentStation = new GameObject("Workbench").AddComponent<CraftingStation>();
        ZoneSystem.instance = new GameObject("ZoneSystem").AddComponent<ZoneSystem>();
        Gui = new GameObject("InventoryGui", typeof(RectTransform)).AddComponent<InventoryGui>();
        InventoryGui.instance = Gui;
        // The Craft button and its Text child sit under the gui before Awake runs, and the queue
        // test later finds the queue button beside it under the name CraftQueueButton.
        var craft = new GameObject("Craft", typeof(RectTransform), typeof(Button));
        craft.transform.SetParent(Gui.transform);
        new GameObject("Text", typeof(RectTransform), typeof(TextMeshProUGUI)).transform.SetParent(craft.transform);
        Gui.m_craftButton = craft.GetComponent<Button>();
        Gui.Awake();
        var list = new GameObject("RecipeList", typeof(RectTransform), typeof(ScrollRect));
        list.transform.SetParent(Gui.transform);
        // The recipe list root is placed inside a ScrollRect.
        Gui.m_recipeListRoot = new GameObject("Root", typeof(RectTransform)).transform as RectTransform;
        Gui.m_recipeListRoot.SetParent(list.transform);
        Hud.instance = new GameObject("Hud").AddComponent<Hud>();
        Hud.instance.m_buildUi = new GameObject("BuildUi").AddComponent<BuildUi>();
        Hud.instance.m_buildUi.m_searchField = new GameObject("Search", typeof(RectTransform), typeof(TMP_InputField)).GetComponent<TMP_InputField>();
        // The inventory gets ten wood, and each Recipe costs only wood, so that count decides
        // which crafts can be made.
        Wood = Prefab("Wood", "$item_wood");
        Player.GetInventory().AddItem(Stack(Wood, 10));
    }

    public static ItemDrop Prefab(string name, string itemName, ItemDrop.ItemData.ItemType type = ItemDrop.ItemData.ItemType.Material)
    {
        var drop = new GameObject(name).AddComponent<ItemDrop>();
        drop.m_itemData.m_shared = new ItemDrop.ItemData.SharedData { m_name = itemName, m_itemType = type, m_maxStackSize = 50 };
        // The drop prefab points back at its own object, so every stack cloned from this item data
        // by Stack carries a drop prefab.
        drop.m_itemData.m_dropPrefab = drop.gameObject;
        return drop;
    }

    public static ItemDrop.ItemData Stack(ItemDrop prefab, int amount)
    {
        var item = prefab.m_itemData.Clone();
        item.m_stack = amount;
        return item;
    }

    /// <summary>
    /// Each recipe makes a new one-handed weapon prefab and costs the given amount of Wood, so with
    /// 10 in stock a club at 3 fits and a torch at 20 does not.
    /// </summary>
    public Recipe Recipe(string name, string itemName, int wood) => new()
    {
        m_item = Prefab(name, itemName, ItemDrop.ItemData.ItemType.OneHandedWeapon),
        m_resources = new[] { new Piece.Requirement { m_resItem = Wood, m_amount = wood } },
    };

    public void Dispose()
    {
        // The statics are cleared before the host is disposed, so later tests don't find this gui,
        // hud or player through them.
        Player.m_localPlayer = null;
        InventoryGui.instance = null;
        Hud.instance = null;
        ZoneSystem.instance = null;
        Host.Dispose();
    }
}

public class CraftingTests
{
    [Fact]
    public void CraftingQueue_QueuedCraftsStartInTurn_AShortOneIsSkipped_CancelClears()
    {
        using var world = new CraftingWorld();
        var club = world.Recipe("Club", "$item_club", 3);
        var torch = world.Recipe("Torch", "$item_torch", 20);
        world.Gui.m_selectedRecipe.Recipe = club;
        world.Gui.UpdateRecipe(world.Player, 0f);
        var queue = world.Gui.m_craftButton.transform.parent.Find("CraftQueueButton").GetComponent<Button>();
        Assert.True(queue.gameObject.activeSelf);

        // One click queues the selected club and two more queue the torch twice, which gives the
        // count of 3 in the message.
        queue.onClick.Invoke();
        world.Gui.m_selectedRecipe.Recipe = torch;
        queue.onClick.Invoke();
        queue.onClick.Invoke();
        Assert.Equal("Queued [item_torch] (3 in queue)", world.Player.Messages.Last().text);
        world.Gui.UpdateRecipe(world.Player, 0f); // the club starts
        // The label counts what waits behind the running craft: 3 were queued, one has started, so
        // 2 are left.
        Assert.Equal("Queue (2)", queue.GetComponentInChildren<TMP_Text>().text);
        world.Gui.UpdateRecipe(world.Player, 2f); // the club is made; the torch lacks wood

        // The club used 3 of the 10 wood, leaving 7. That is short of the torch's 20, so the
        // queued torch is skipped with the missing-requirement message instead of waiting.
        Assert.Equal(1, world.Player.GetInventory().CountItems("$item_club"));
        Assert.Equal(7, world.Player.GetInventory().CountItems("$item_wood"));
        Assert.Contains(world.Player.Messages, m => m.text == "[item_torch]: [msg_missingrequirement] (skipped)");
        world.Gui.OnCraftCancelPressed();
        Assert.Equal("Crafting queue cleared", world.Player.Messages.Last().text);
        world.Gui.UpdateRecipe(world.Player, 0f);
        // After the cancel, the next update starts nothing and the craft timer stays at -1.
        Assert.Equal(-1f, world.Gui.m_craftTimer);
    }

    [Fact]
    public void RecipeSearch_ShowsOnlyMatchingNames_AndClearsOnShow()
    {
        using var world = new CraftingWorld();
        // Two recipes are offered. The search field is looked up as QoLCraftingSearch under the
        // gui once Show and UpdateCraftingPanel have run.
        world.Gui.m_availableRecipes.AddRange(new[] { world.Recipe("Club", "$item_club", 3), world.Recipe("Torch", "$item_torch", 1) });
        world.Gui.Show(null);
        world.Gui.UpdateCraftingPanel();
        var field = world.Gui.transform.Find("QoLCraftingSearch").GetComponent<TMP_InputField>();

        // The match ignores case: "CLU" keeps only $item_club.
        field.text = "CLU";
        Assert.Equal(new[] { "$item_club" }, world.Gui.m_recipeList.Select(r => r.m_item.m_itemData.m_shared.m_name));
        // Showing the gui again empties the search, so both recipes are listed again.
        world.Gui.Show(null);
        world.Gui.UpdateCraftingPanel();
        Assert.Equal(2, world.Gui.m_recipeList.Count);
    }

    [Theory]
    [InlineData(true, 3)]
    [InlineData(false, 1)]
    public void RepairAll_OnePressMendsEveryWornItem(bool repairAll, int mended)
    {
        // RepairAll is written into the config as true or false, and the inline data pairs each
        // value with how many of the three axes one press should mend.
        using var world = new CraftingWorld($"[3. Crafting]\nRepairAll = {repairAll.ToString().ToLower()}\n");
        var worn = Enumerable.Range(0, 3).Select(i => CraftingWorld.Stack(CraftingWorld.Prefab("Axe" + i, "$item_axe" + i, ItemDrop.ItemData.ItemType.OneHandedWeapon), 1)).ToList();
        foreach (var item in worn)
        {
            item.m_shared.m_useDurability = true;
            // Each axe is worn down to 10 with durability on, so a mended one reads 100 and the
            // count shows how many items one RepairOneItem call reached.
            item.m_durability = 10f;
            world.Player.GetInventory().AddItem(item);
        }

        world.Gui.RepairOneItem();

        Assert.Equal(mended, worn.Count(i => i.m_durability == 100f));
    }

    [Fact]
    public void NoWear_WeaponsInFights_ToolsAtWork_Armour_OnlyWhereSwitchedOff()
    {
        using var world = new CraftingWorld("[3. Crafting]\nNoWeaponWear = true\nNoArmorWear = true\n");
        ItemDrop.ItemData Held(ItemDrop.ItemData.ItemType type, Skills.SkillType skill)
        {
            var item = CraftingWorld.Stack(CraftingWorld.Prefab("Held", "$item_held", type), 1);
            item.m_shared.m_skillType = skill;
            return item;
        }
        var axe = Held(ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Axes);
        var boar = new GameObject("Boar").AddComponent<Character>();
        // The swing's hit target decides which kind of use this is: with a creature it is a
        // weapon, without one it is tool work.
        var swing = new Attack { m_character = world.Player, m_weapon = axe, m_hitTarget = boar };

        swing.DoMeleeAttack(); // an axe hitting a creature is a weapon
        Assert.Equal(100f, axe.m_durability);
        // The boar still takes the hit, so only the wear is left out.
        Assert.Equal(90f, boar.m_health);
        swing.m_hitTarget = null;
        swing.DoMeleeAttack(); // chopping is tool work
        // With no target the same axe loses 1, going from 100 to 99.
        Assert.Equal(99f, axe.m_durability);

        var shield = Held(ItemDrop.ItemData.ItemType.Shield, Skills.SkillType.Blocking);
        world.Player.m_leftItem = shield;
        world.Player.BlockAttack(new HitData(), boar);
        var helmet = Held(ItemDrop.ItemData.ItemType.Helmet, Skills.SkillType.None);
        world.Player.m_helmetItem = helmet;
        world.Player.DamageArmorDurability(new HitData());
        var hammer = Held(ItemDrop.ItemData.ItemType.Tool, Skills.SkillType.None);
        // Repairing with the hammer counts as tool work.
        world.Player.Repair(hammer, null);

        Assert.Equal(100f, shield.m_durability);
        Assert.Equal(100f, helmet.m_durability);
        // The shield and the helmet keep 100, while the hammer drops to 99 because tools are not
        // covered.
        Assert.Equal(99f, hammer.m_durability);
        // Another player's helmet still wears from 100 to 99, so the settings reach only the local
        // player.
        var other = new GameObject("Other").AddComponent<Player>();
        other.m_helmetItem = Held(ItemDrop.ItemData.ItemType.Helmet, Skills.SkillType.None);
        other.DamageArmorDurability(new HitData());
        Assert.Equal(99f, other.m_helmetItem.m_durability);
    }
}
