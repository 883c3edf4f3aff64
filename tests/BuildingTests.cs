/*
 * Tests of the plug-in's building features, each run in a fresh BuildWorld that loads the plug-in
 * with optional config text and sets up the local player in build mode, the camera, the game
 * singletons and a wood item prefab. The tests make walls with Wall, drive the player or a
 * component directly, and check carried items, messages, health, fuel or tint. Dispose must run at
 * the end of each test, which is why every test uses `using`: it destroys all pieces and item
 * drops, clears the static held-input sets and nulls the singletons, since all of these outlive
 * the test. Time.time is never reset, so it only grows across tests.
 */
using System.Linq;
using UnityEngine;
using ValheimPureQoLModPack;
using Xunit;

namespace Tests;

// The local player in build mode at the origin, looking along +z through the game camera.
public sealed class BuildWorld : System.IDisposable
{
    public readonly PluginHost Host;
    public readonly Player Player;
    public readonly ItemDrop Wood;

    /// <summary>
    /// config is text in the plug-in's config layout, a section header and then key = value lines,
    /// and is passed straight to PluginHost; omitted, it passes null.
    /// </summary>
    public BuildWorld(string config = null)
    {
        Host = new PluginHost(config);
        // Time.time is static and not reset by Dispose, so each new world starts one second later
        // than the one before.
        Time.time += 1f;
        Player = new GameObject("Player").AddComponent<Player>();
        Player.m_localPlayer = Player;
        Player.m_placeMode = true;
        GameCamera.instance = new GameObject("Camera").AddComponent<GameCamera>();
        // The player's eye is the camera's transform, so aiming follows the camera at the origin;
        // a wall at (0, 0, 5) is then the piece straight ahead.
        Player.m_eye = GameCamera.instance.transform;
        ZoneSystem.instance = new GameObject("ZoneSystem").AddComponent<ZoneSystem>();
        Game.instance = new GameObject("Game").AddComponent<Game>();
        ObjectDB.instance = new GameObject("ObjectDB").AddComponent<ObjectDB>();
        ZNetScene.instance = new GameObject("ZNetScene").AddComponent<ZNetScene>();
        Wood = CraftingWorld.Prefab("Wood", "$item_wood");
        // Registered in ObjectDB.m_items so the plug-in's item lookups can resolve wood when
        // paying or refunding materials.
        ObjectDB.instance.m_items.Add(Wood.gameObject);
    }

    // A wall of wood at (x, 0, z), one metre wide, as the given player left it.
    public Piece Wall(float x, float z, long creator = 1, int wood = 4)
    {
        // The BoxCollider makes the wall hittable by raycasts, which is how RemovePiece and the
        // undo test find it; creator 0 marks a wild piece in the first test.
        var go = new GameObject("woodwall");
        go.transform.position = new Vector3(x, 0f, z);
        go.AddComponent<BoxCollider>();
        var piece = go.AddComponent<Piece>();
        piece.m_name = "$piece_woodwall";
        piece.m_nview = go.AddComponent<ZNetView>();
        piece.m_resources = new[] { new Piece.Requirement { m_resItem = Wood, m_amount = wood } };
        piece.m_creator = creator;
        // The WearNTear shares the piece's ZNetView rather than getting its own.
        go.AddComponent<WearNTear>().m_nview = piece.m_nview;
        return piece;
    }

    /// <summary>
    /// Counts by the item's m_name token, such as "$item_wood", across all stacks in the inventory.
    /// </summary>
    public int Carried(string name) => Player.GetInventory().CountItems(name);

    public void Dispose()
    {
        // FindObjectsByType sees every live object, so leftover walls or drops would be raycast or
        // counted by the next test.
        foreach (var piece in Object.FindObjectsByType<Piece>(FindObjectsSortMode.None)) Object.Destroy(piece.gameObject);
        foreach (var drop in Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)) Object.Destroy(drop.gameObject);
        ZInput.s_held.Clear();
        Input.Held.Clear();
        Player.m_localPlayer = null;
        (GameCamera.instance, ZoneSystem.instance, Game.instance, ObjectDB.instance, ZNetScene.instance) = (null, null, null, null, null);
        Host.Dispose();
    }
}

public class BuildingTests
{
    [Fact]
    public void Deconstruct_MaterialsGoToTheInventory_AThirdFromWildPieces_TheRestOnTheGround()
    {
        using var world = new BuildWorld();
        world.Wall(0f, 5f);
        Assert.True(world.Player.RemovePiece());
        // A wall the player built refunds all 4 wood.
        Assert.Equal(4, world.Carried("$item_wood"));

        world.Wall(0f, 5f, creator: 0, wood: 6);
        world.Player.RemovePiece();
        // A wild wall of 6 refunds a third, 2, so the total goes from 4 to 6.
        Assert.Equal(6, world.Carried("$item_wood"));

        for (int i = 0; i < 31; i++)
            world.Player.GetInventory().AddItem(CraftingWorld.Stack(CraftingWorld.Prefab("Stone" + i, "$item_stone" + i), 1));
        world.Wall(0f, 5f, wood: 60);
        world.Player.RemovePiece();
        // 31 stone stacks fill the inventory; the 60 wood then splits into 50 carried and 16
        // dropped at the wall (z = 5), and 50 + 16 = 6 already carried + 60, so nothing is lost.
        Assert.Equal(50, world.Carried("$item_wood")); // the one free cell takes a full stack
        Assert.Equal(16, Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Where(d => d.transform.position.z == 5f).Sum(d => d.m_itemData.m_stack));
    }

    [Fact]
    public void RemovableCartsAndShips_EmptyAndLooseOnly()
    {
        using var world = new BuildWorld("[6. Building]\nRemovableShips = false\n");
        // Each call makes a new wall at (0, 0, 5) that the game would not let be removed, then
        // adds the vehicle component that the plug-in's rule checks.
        Piece Vehicle<T>() where T : Component
        {
            var piece = world.Wall(0f, 5f);
            piece.m_canBeRemoved = false;
            piece.gameObject.AddComponent<T>();
            return piece;
        }
        var cart = Vehicle<Vagon>();
        cart.GetComponent<Vagon>().m_attached = true;
        Assert.False(world.Player.RemovePiece());
        Assert.Equal("$msg_cantremovenow", world.Player.Messages.Last().text);
        var cargo = cart.gameObject.AddComponent<Container>();
        cart.GetComponent<Vagon>().m_attached = false;
        cargo.GetInventory().AddItem(CraftingWorld.Stack(world.Wood, 1));
        // Detached, the cart is still refused while its container holds anything.
        Assert.False(world.Player.RemovePiece());
        Assert.Equal("Empty its cargo first", world.Player.Messages.Last().text);

        cargo.GetInventory().RemoveItem("$item_wood", 1);
        Assert.True(world.Player.RemovePiece());
        Vehicle<Ship>();
        // The ship stays refused because the config sets RemovableShips = false.
        Assert.False(world.Player.RemovePiece());
    }

    [Fact]
    public void AreaRepair_HoldingRepairsPiecesInRange_ChargingStaminaAndTheHammer()
    {
        using var world = new BuildWorld();
        var hammer = CraftingWorld.Stack(CraftingWorld.Prefab("Hammer", "$item_hammer", ItemDrop.ItemData.ItemType.Tool), 1);
        hammer.m_shared.m_useDurability = true;
        world.Player.m_rightItem = hammer;
        // A selected piece with m_repairPiece set puts the hammer in repair mode.
        world.Player.m_selectedPiece = new GameObject("Repair").AddComponent<Piece>();
        world.Player.m_selectedPiece.m_repairPiece = true;
        var near = world.Wall(3f, 0f).GetComponent<WearNTear>();
        var far = world.Wall(30f, 0f).GetComponent<WearNTear>();
        var guarded = world.Wall(0f, 3f).GetComponent<WearNTear>();
        // The guarded wall needs a forge, which is placed 500 m away, far beyond the repair range
        // that reaches the near wall at 3 m but not the far one at 30 m.
        guarded.GetComponent<Piece>().m_craftingStation = new GameObject("Forge").AddComponent<CraftingStation>();
        guarded.GetComponent<Piece>().m_craftingStation.m_name = "$piece_forge";
        guarded.GetComponent<Piece>().m_craftingStation.transform.position = new Vector3(500f, 0f, 0f);
        near.m_health = far.m_health = guarded.m_health = 10f;

        ZInput.s_held.Add("Attack");
        world.Player.Update();
        Assert.Equal(10f, near.m_health); // not held long enough yet
        // Holding Attack for another 0.6 s is enough to trigger the area repair on the next
        // Update.
        Time.time += 0.6f;
        world.Player.Update();

        Assert.Equal(100f, near.m_health);
        Assert.Equal(10f, far.m_health);
        Assert.Equal(10f, guarded.m_health); // no forge in range
        // One area repair takes stamina down to 90 and the hammer's durability to 99, and Single
        // checks that exactly one swing animation was triggered.
        Assert.Equal(90f, world.Player.m_stamina);
        Assert.Equal(99f, hammer.m_durability);
        Assert.Equal("swing", world.Player.m_zanim.m_triggers.Single());
    }

    [Fact]
    public void BuildUndo_TakesBackThePlacement_ThenRebuildsARemovalAndPaysForIt()
    {
        using var world = new BuildWorld();
        var template = world.Wall(100f, 100f);
        // Listed in ZNetScene.m_prefabs so undoing a removal can find the wall's prefab and
        // rebuild it.
        ZNetScene.instance.m_prefabs.Add(template.gameObject);
        void Undo()
        {
            // Ctrl is held and Z pressed for exactly one Update, then both sets are cleared so the
            // next Undo is a fresh press.
            Input.Held.Add(KeyCode.LeftControl);
            Input.Pressed.Add(KeyCode.Z);
            world.Player.Update();
            Input.Pressed.Clear();
            Input.Held.Clear();
        }

        world.Player.PlacePiece(template, new Vector3(0f, 0f, 5f), Quaternion.identity, true);
        Undo();
        // Undoing the placement refunds its 4 wood and removes the wall, so the ray straight ahead
        // finds nothing.
        Assert.Equal(4, world.Carried("$item_wood"));
        Assert.False(Physics.Raycast(Vector3.zero, Vector3.forward, out _, 50f, 0));

        world.Wall(0f, 5f);
        world.Player.RemovePiece();
        // Removing the second wall adds its 4 wood, giving 8.
        Assert.Equal(8, world.Carried("$item_wood"));
        Undo();
        Assert.Equal(4, world.Carried("$item_wood"));
        // Undoing the removal charges the 4 wood again and rebuilds the wall where it stood,
        // keeping creator 1.
        Assert.True(Physics.Raycast(Vector3.zero, Vector3.forward, out var hit, 50f, 0));
        Assert.Equal(1, hit.collider.GetComponent<Piece>().m_creator);
        Undo(); // the rebuild is not an action of its own
        Assert.Equal("Nothing to undo", world.Player.Messages.Last().text);
    }

    [Fact]
    public void SeasonalItems_EverySeasonsRecipesAndPiecesAllYear()
    {
        using var world = new BuildWorld();
        var player = world.Player;
        player.m_nview = player.gameObject.AddComponent<ZNetView>();
        // Two seasonal groups, each with one recipe and one piece named after the season.
        foreach (var name in new[] { "Midsummer", "Yule" })
        {
            var season = ScriptableObject.CreateInstance<SeasonalItemGroup>();
            season.Recipes.Add(new Recipe());
            season.Pieces.Add(new GameObject(name));
            player.m_seasonalItemGroups.Add(season);
        }

        player.OnSpawned(false);
        Assert.Equal(2, player.m_knownRecipes.Count);
        // After OnSpawned both seasons' recipes are known and both pieces are available, in the
        // order the groups were added.
        Assert.Equal(new[] { "Midsummer", "Yule" }, player.m_availablePieces.Select(p => p.name));
    }

    [Fact]
    public void StabilityPreview_TintsTheGhostByTheSupportItWouldGet()
    {
        using var world = new BuildWorld();
        var ghost = world.Wall(0f, 10f);
        world.Player.m_placementGhost = ghost.gameObject;
        Color Tint()
        {
            world.Player.SetPlacementGhostValid(true);
            // SetPlacementGhostValid leaves the ghost's tint in MaterialMan under the _Color
            // property, and the helper reads it back from there.
            return MaterialMan.instance.m_values[(ghost.gameObject, ShaderProps._Color)];
        }

        Assert.Equal(new Color(1.2f, 0f, 0f), Tint()); // nothing under it
        var below = world.Wall(0f, 10f).GetComponent<WearNTear>();
        // A second wall is moved 1 m under the ghost and given support 50, so the ghost would get
        // partial support.
        below.transform.position = new Vector3(0f, -1f, 10f);
        below.m_support = 50f;
        Color half = Tint();
        Assert.True(half.g > half.r && half.b < 0.5f);
        below.gameObject.layer = LayerMask.NameToLayer("terrain");
        // Ground on the terrain layer gives the tint for full support, which differs from the tint
        // for a wall at 50.
        Assert.Equal(new Color(0.6f, 0.8f, 1f), Tint());
    }

    [Fact]
    public void Upkeep_EternalFiresAndOvens_NoRainWear_OnlyWhereSwitchedOn()
    {
        using var world = new BuildWorld("[6. Building]\nEternalTorches = true\nEternalOven = true\nNoRainDamage = true\n");
        Fireplace Fire(string fuel)
        {
            var fire = new GameObject("Fire").AddComponent<Fireplace>();
            fire.m_nview = fire.gameObject.AddComponent<ZNetView>();
            fire.m_fuelItem = CraftingWorld.Prefab(fuel, "$item_" + fuel);
            fire.m_nview.GetZDO().Set(ZDOVars.s_fuel, 1f);
            return fire;
        }
        // Resin feeds the torch and wood the campfire, so only the torch counts as a torch for
        // EternalTorches.
        var torch = Fire("Resin");
        var campfire = Fire("Wood");
        var oven = new GameObject("Oven").AddComponent<CookingStation>();
        oven.m_nview = oven.gameObject.AddComponent<ZNetView>();
        oven.m_useFuel = true;
        oven.m_fuelItem = world.Wood;
        oven.m_nview.GetZDO().Set(ZDOVars.s_fuel, 1f);
        var wall = world.Wall(0f, 0f).GetComponent<WearNTear>();
        wall.m_rainTimer = 5f;
        // With deltaTime 1.5 the campfire burns from 1 down to 0.5 fuel, while the torch and the
        // oven keep their 1.
        Time.deltaTime = 1.5f;

        torch.UpdateFireplace();
        campfire.UpdateFireplace();
        oven.UpdateFuel(5000f);
        // The rain timer is set and a wear tick is run, yet with NoRainDamage the wall keeps full
        // health.
        wall.UpdateWear(1f);

        Assert.Equal(1f, torch.m_nview.GetZDO().GetFloat(ZDOVars.s_fuel));
        Assert.Equal(0.5f, campfire.m_nview.GetZDO().GetFloat(ZDOVars.s_fuel));
        Assert.Equal(1f, oven.m_nview.GetZDO().GetFloat(ZDOVars.s_fuel));
        Assert.Equal(100f, wall.m_health);
        // The torch's fuel is held without the game's own infinite-fuel flag being turned on.
        Assert.False(torch.m_infiniteFuel);
    }
}
