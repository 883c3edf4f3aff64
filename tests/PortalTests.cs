/*
 * Tests the plug-in's portal features in PortalWorld. It loads the plug-in, makes this game the
 * server, sets the network, zone and game singletons, and puts a local player with a rigidbody
 * beside a large map and the inventory and build interfaces. Portal places a tagged portal_wood at
 * an x position, Row finds a picker entry by its label, and Step runs one teleport tick with a
 * chosen area readiness. The tests cover picking destinations on the map, markers that follow
 * portals, faster arrival when serving, damage immunity, and carts, summons and tamed creatures
 * travelling along.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static Tests.SettingsWindow;

namespace Tests;

// A world served by this game: the local player at the origin, the large map with its pins, and
// the game's inventory and build interfaces whose pieces the portal picker copies.
public sealed class PortalWorld : System.IDisposable
{
    public readonly PluginHost Host;
    public readonly Player Player;
    public readonly Minimap Map;

    public PortalWorld(string config = null)
    {
        Host = new PluginHost(config);
        Time.time += 10f;
        ZNet.instance = new GameObject("ZNet").AddComponent<ZNet>();
        // FasterPortals shortens trips only while this is true, as the last steps of its test
        // show.
        ZNet.instance.m_isServer = true;
        ZNetScene.instance = new GameObject("ZNetScene").AddComponent<ZNetScene>();
        ZDOMan.instance = new ZDOMan();
        ZoneSystem.instance = new GameObject("ZoneSystem").AddComponent<ZoneSystem>();
        Game.instance = new GameObject("Game").AddComponent<Game>();
        // The prefab hash that Portal writes into each ZDO matches this entry.
        Game.instance.PortalPrefabHash.Add("portal_wood".GetStableHashCode());
        Player = new GameObject("Player").AddComponent<Player>();
        Player.m_body = Player.gameObject.AddComponent<Rigidbody>();
        Player.m_localPlayer = Player;
        Map = new GameObject("Minimap", typeof(RectTransform)).AddComponent<Minimap>();
        Minimap.instance = Map;
        Map.m_largeRoot = Ui("Large", Map.transform);
        var gui = new GameObject("InventoryGui", typeof(RectTransform)).AddComponent<InventoryGui>();
        InventoryGui.instance = gui;
        gui.m_stackAllButton = Ui("StackAll", gui.transform, typeof(Button)).GetComponent<Button>();
        Ui("Text", gui.m_stackAllButton.transform, typeof(TextMeshProUGUI));
        gui.m_containerName = Ui("Name", gui.transform, typeof(TextMeshProUGUI)).GetComponent<TMP_Text>();
        Hud.instance = new GameObject("Hud").AddComponent<Hud>();
        Hud.instance.m_buildUi = new GameObject("BuildUi").AddComponent<BuildUi>();
        Hud.instance.m_buildUi.m_searchField = Ui("Search", Hud.instance.transform, typeof(TMP_InputField)).GetComponent<TMP_InputField>();
    }

    public TeleportWorld Portal(string tag, float x)
    {
        var go = new GameObject("portal_wood");
        go.transform.position = new Vector3(x, 0f, 0f);
        var view = go.AddComponent<ZNetView>();
        // The ZDO carries the prefab hash, position and tag, so code that reads portals from ZDOs
        // alone sees this one.
        view.GetZDO().m_prefab = "portal_wood".GetStableHashCode();
        view.GetZDO().m_position = go.transform.position;
        view.GetZDO().Set(ZDOVars.s_tag, tag);
        // Piece, WearNTear and TeleportWorld share one ZNetView.
        go.AddComponent<Piece>().m_nview = view;
        go.AddComponent<WearNTear>().m_nview = view;
        var portal = go.AddComponent<TeleportWorld>();
        portal.m_nview = view;
        // Awake runs again once m_nview is set, since it already ran during AddComponent with the
        // field empty.
        portal.Awake();
        return portal;
    }

    // The picker's row whose text starts with the label.
    public Button Row(string label) => Map.m_largeRoot.GetComponentsInChildren<Button>()
        .First(b => b.name == "QoLPortalRow" && b.GetComponentInChildren<TMP_Text>().text.StartsWith(label));

    public void Step(float dt, bool areaReady = true)
    {
        // The area-ready flag is set before the tick, so each step decides whether the destination
        // counts as loaded.
        ZNetScene.instance.m_areaReady = areaReady;
        Time.time += dt;
        Player.UpdateTeleport(dt);
    }

    public void Dispose()
    {
        // Every object with a ZNetView is destroyed, which takes the tests' portals, carts and
        // creatures with it.
        foreach (var view in Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None)) Object.Destroy(view.gameObject);
        Player.m_localPlayer = null;
        Minimap.instance = null;
        InventoryGui.instance = null;
        Hud.instance = null;
        (ZNet.instance, ZNetScene.instance, ZDOMan.instance, ZoneSystem.instance, Game.instance) = (null, null, null, null, null);
        Host.Dispose();
    }
}

public class PortalTests
{
    [Fact]
    public void PortalMap_PickAMarkedPortal_ArriveAtItsExit_ListShowsWhereYouAre()
    {
        using var world = new PortalWorld();
        var home = world.Portal("home", 0f);
        var mine = world.Portal("mine", 500f);
        home.GetHoverText();
        mine.GetHoverText(); // looking at a portal puts its marker on the map

        // Using the home portal opens the large map with the picker.
        Assert.True(home.Interact(world.Player, false, true));
        Assert.Equal(Minimap.MapMode.Large, world.Map.m_mode);
        // The row for the portal in use is labelled as where you are.
        Assert.Equal("home (you are here)", world.Map.m_largeRoot.GetComponentsInChildren<TMP_Text>().Select(t => t.text).First(t => t.StartsWith("home")));
        world.Row("mine").onClick.Invoke();
        Assert.Equal(Minimap.MapMode.Small, world.Map.m_mode);
        Assert.True(world.Player.IsTeleporting());

        world.Step(9f); // the area is ready from the start
        Assert.False(world.Player.IsTeleporting());
        // The player arrives 1 up and 1 along z from the mine portal at x 500.
        Assert.Equal(new Vector3(500f, 1f, 1f), world.Player.transform.position);
    }

    [Fact]
    public void PortalMap_NoPortalAtTheMarker_BackHome_TheMarkerGoes()
    {
        using var world = new PortalWorld();
        var home = world.Portal("home", 0f);
        // No portal stands under this pin at (300, 0.02, 0); its 0.02 height is the height portal
        // markers get, as the next test shows.
        var gone = world.Map.AddPin(new Vector3(300f, 0.02f, 0f), (Minimap.PinType)6, "old", true, false);
        home.Interact(world.Player, false, true);
        world.Row("old").onClick.Invoke();

        world.Step(9f);
        world.Step(1f);
        world.Step(4f); // the grace for a slow portal is over
        world.Step(4f);
        world.Step(0.1f);

        // The player is back at the home portal's exit point, (0, 1, 1).
        Assert.Equal(new Vector3(0f, 1f, 1f), world.Player.transform.position);
        Assert.DoesNotContain(gone, world.Map.m_pins); // a marker the mod put there
        Assert.Equal("That portal is gone; you are back where you left.", world.Player.Messages.Last().text);
    }

    [Fact]
    public void PortalMarkers_FollowRenames_GoWithThePortal_PlayersOwnPinsStay()
    {
        using var world = new PortalWorld();
        var portal = world.Portal("camp", 50f);
        var own = world.Map.AddPin(new Vector3(900f, 0f, 0f), (Minimap.PinType)6, "my pin", true, false);
        portal.GetHoverText();
        // Hovering the portal adds a marker named by its tag at its position, raised to y 0.02.
        Assert.Contains(world.Map.m_pins, p => p.m_name == "camp" && p.m_pos == new Vector3(50f, 0.02f, 0f));

        portal.m_nview.GetZDO().Set(ZDOVars.s_tag, "base");
        // On a hover 2 s later the marker takes the new tag and keeps its place after the player's
        // own pin.
        Time.time += 2f;
        portal.GetHoverText();
        Assert.Equal(new[] { "my pin", "base" }, world.Map.m_pins.Select(p => p.m_name));

        // Destroying the portal's ZDO removes its marker but leaves the player's own pin.
        ZDOMan.instance.HandleDestroyedZDO(portal.m_nview.GetZDO().m_uid);
        Assert.Equal(new[] { own }, world.Map.m_pins);
    }

    [Fact]
    public void FasterPortals_ArriveOnceTheDestinationIsReady_WhenServing()
    {
        using var world = new PortalWorld("[8. Portals]\nFasterPortals = true\n");
        var home = world.Portal("home", 0f);
        var away = world.Portal("away", 800f);
        // The portals are linked both ways so each can send the player to the other.
        home.m_nview.GetZDO().m_connections[ZDOExtraData.ConnectionType.Portal] = away.m_nview.GetZDO().m_uid;
        away.m_nview.GetZDO().m_connections[ZDOExtraData.ConnectionType.Portal] = home.m_nview.GetZDO().m_uid;
        home.Teleport(world.Player);

        // With FasterPortals the trip waits only on the destination area. After 1 s with it not
        // ready the player is still travelling, and the trip ends on the next step once it is
        // ready: 2 s in all, against the 9 s steps used elsewhere.
        world.Step(1f, areaReady: false);
        Assert.True(world.Player.IsTeleporting());
        world.Step(1f);
        Assert.False(world.Player.IsTeleporting());
        Assert.Equal(new Vector3(800f, 1f, 1f), world.Player.transform.position);

        world.Step(0.1f);
        away.Interact(world.Player, false, true); // a trip picked on the map is as fast
        world.Row("home").onClick.Invoke();
        world.Step(1f, areaReady: false);
        world.Step(1f);
        Assert.False(world.Player.IsTeleporting());
        Assert.Equal(new Vector3(0f, 1f, 1f), world.Player.transform.position);

        ZNet.instance.m_isServer = false; // on someone else's server the trip takes its time
        home.Teleport(world.Player);
        // As a client the same 1 s step leaves the player still travelling.
        world.Step(1f);
        Assert.True(world.Player.IsTeleporting());
    }

    [Fact]
    public void IndestructiblePortals_TakeNoDamage_TheAttackerSeesImmune()
    {
        using var world = new PortalWorld("[8. Portals]\nIndestructiblePortals = true\n");
        var portal = world.Portal("home", 0f).GetComponent<WearNTear>();
        // A second portal with its TeleportWorld removed serves as a plain building piece to
        // compare with.
        var wall = world.Portal("wall", 20f).gameObject;
        Object.Destroy(wall.GetComponent<TeleportWorld>());
        DamageText.instance = new GameObject("DamageText").AddComponent<DamageText>();

        portal.Damage(new HitData { m_attacker = world.Player, m_point = Vector3.up });
        Assert.False(portal.ApplyDamage(50f));
        wall.GetComponent<WearNTear>().Damage(new HitData());

        Assert.Equal(100f, portal.m_health);
        // The portal stays at 100 health while the wall's hit takes it to 90.
        Assert.Equal(90f, wall.GetComponent<WearNTear>().m_health);
        // The attacker is shown one Immune text at the hit point.
        Assert.Equal((DamageText.TextType.Immune, Vector3.up), DamageText.instance.m_shown.Single());
        DamageText.instance = null;
    }

    /// <summary>
    /// Builds an object at a position with a ZNetView and Rigidbody before adding T; callers copy
    /// those into T's fields.
    /// </summary>
    static T Creature<T>(string name, Vector3 pos) where T : Component
    {
        var go = new GameObject(name);
        go.transform.position = pos;
        go.AddComponent<ZNetView>();
        go.AddComponent<Rigidbody>();
        return go.AddComponent<T>();
    }

    [Fact]
    public void CartsAndSummons_ComeAlongThroughThePickedPortal_SetDownBesideThePlayer()
    {
        using var world = new PortalWorld();
        world.Portal("home", 0f);
        world.Portal("mine", 500f).GetHoverText();
        var cart = Creature<Vagon>("Cart", new Vector3(3f, 0f, 0f));
        (cart.m_nview, cart.m_body) = (cart.GetComponent<ZNetView>(), cart.GetComponent<Rigidbody>());
        cart.m_bodies = new[] { cart.m_body };
        var skeleton = Creature<Character>("Skeleton", new Vector3(2f, 0f, 2f));
        (skeleton.m_nview, skeleton.m_body, skeleton.m_tamed) = (skeleton.GetComponent<ZNetView>(), skeleton.GetComponent<Rigidbody>(), true);
        skeleton.m_nview.GetZDO().Set(ZDOVars.s_follow, world.Player.GetPlayerName());
        // The 500-unit trip is far beyond this unsummon distance of 30, yet the test expects the
        // skeleton to end up within 6 units of the player.
        skeleton.gameObject.AddComponent<Tameable>().m_unsummonDistance = 30f;
        Character.s_characters.Add(skeleton);

        Assert.True(cart.Interact(world.Player, false, true));
        Assert.False(cart.IsAttached());
        world.Row("mine").onClick.Invoke();
        world.Step(3f, areaReady: false); // on the way they hang above the destination
        Assert.Equal(new Vector3(500f, 21.02f, 0f), cart.transform.position);
        world.Step(6f, areaReady: false);
        world.Step(0.1f);
        world.Step(0.1f);

        Assert.InRange(Vector3.Distance(cart.transform.position, world.Player.transform.position), 1f, 6f);
        Assert.InRange(Vector3.Distance(skeleton.transform.position, world.Player.transform.position), 1f, 6f);
        // Once set down, the cart rests at y 0.3 with its rigidbody dynamic again.
        Assert.Equal(0.3f, cart.transform.position.y, 3);
        Assert.False(cart.m_body.isKinematic);
        Character.s_characters.Clear();
    }

    [Fact]
    public void TamedThroughPortals_WithTheKey_ElseThePlainUse()
    {
        // PortalMap is off, so the trip follows the home-to-away link set below rather than a pick
        // on the map.
        using var world = new PortalWorld("[8. Portals]\nPortalMap = false\n");
        var home = world.Portal("home", 0f);
        var away = world.Portal("away", 300f);
        home.m_nview.GetZDO().m_connections[ZDOExtraData.ConnectionType.Portal] = away.m_nview.GetZDO().m_uid;
        var wolf = Creature<Character>("Wolf", new Vector3(4f, 0f, 0f));
        (wolf.m_nview, wolf.m_body, wolf.m_tamed) = (wolf.GetComponent<ZNetView>(), wolf.GetComponent<Rigidbody>(), true);
        var tame = wolf.gameObject.AddComponent<Tameable>();
        tame.m_character = wolf;

        tame.Interact(world.Player, false, false); // a plain use pets it
        Assert.False(world.Player.IsTeleporting());
        // Holding Left Alt while using the tame creature starts a teleport.
        Input.Held.Add(KeyCode.LeftAlt);
        Assert.True(tame.Interact(world.Player, false, false));
        Input.Held.Clear();
        Assert.True(world.Player.IsTeleporting());
        world.Step(9f, areaReady: false);
        world.Step(0.1f);
        world.Step(0.1f);
        // The wolf ends 1 to 8 units from (300, 0, 1), near the away portal's exit point.
        Assert.InRange(Vector3.Distance(wolf.transform.position, new Vector3(300f, 0f, 1f)), 1f, 8f);
    }
}
