/*
 * Drives the plug-in's interface additions through the game's own screens. These are a
 * player-stats panel opened from the inventory side buttons, a network line under the small
 * minimap, and skill rows whose tooltips carry details and whose buttons pin a skill to a HUD
 * tracker. Each test builds only the objects its screen reads, sets the game's static instances
 * and advances the test clocks by hand. It clears the static instances it set at the end, so the
 * next test starts without them.
 */
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using ValheimPureQoLModPack.Utils;
using Xunit;
using static Tests.SettingsWindow;

namespace Tests;

public class InterfaceTests
{
    // The inventory screen's side buttons with Skills wired to OnOpenSkills, and the skills dialog
    // whose rows the stats panel copies.
    static InventoryGui Screen()
    {
        var gui = new GameObject("InventoryGui", typeof(RectTransform)).AddComponent<InventoryGui>();
        InventoryGui.instance = gui;
        var buttons = Ui("Buttons", gui.transform);
        var skills = Ui("Skills", buttons.transform, typeof(Button)).GetComponent<Button>();
        skills.onClick.m_persistentCalls.Add("OnOpenSkills");
        Ui("Image", skills.transform, typeof(Image));
        var dialog = Ui("SkillsDialog", gui.transform, typeof(SkillsDialog)).GetComponent<SkillsDialog>();
        dialog.m_listRoot = (RectTransform)Ui("List", dialog.transform).transform;
        dialog.m_elementPrefab = Ui("SkillElement", dialog.m_listRoot);
        // The element prefab carries name, leveltext and icon children; the test later reads the
        // name and leveltext texts off the copied rows.
        Ui("name", dialog.m_elementPrefab.transform, typeof(TextMeshProUGUI));
        Ui("leveltext", dialog.m_elementPrefab.transform, typeof(TextMeshProUGUI));
        Ui("icon", dialog.m_elementPrefab.transform, typeof(Image));
        gui.m_skillsDialog = dialog;
        gui.m_textsDialog = Ui("Texts", gui.transform, typeof(TextsDialog)).GetComponent<TextsDialog>();
        gui.m_trophiesPanel = Ui("Trophies", gui.transform);
        gui.m_achievementsPanel = (RectTransform)Ui("Achievements", gui.transform).transform;
        // Awake runs again once every field is wired, since AddComponent ran it while the dialogs
        // and buttons were still unset.
        gui.Awake();
        return gui;
    }

    [Fact]
    public void PlayerStats_CountsThisLife_KeepsItAsThePreviousAtDeath_SavedAndShownInThePanel()
    {
        using var host = new PluginHost();
        Game.instance = new GameObject("Game").AddComponent<Game>();
        var player = new GameObject("Player").AddComponent<Player>();
        player.m_nview = player.gameObject.AddComponent<ZNetView>();
        Player.m_localPlayer = player;
        var gui = Screen();

        // Two boar kills, a skill level-up and 90 counted seconds make up this life before the
        // death below.
        Game.instance.RPC_RegisterKill(0L, "$enemy_boar");
        Game.instance.RPC_RegisterKill(0L, "$enemy_boar");
        player.OnSkillLevelup(Skills.SkillType.Swords, 2f);
        player.UpdateStats(90f);
        player.m_intro = true;
        player.UpdateStats(90f); // the intro's time doesn't count
        Assert.Equal(90f, StatCounters.Get(player, PlayerStats.SecondsAliveSinceDeath));
        // Death turns the life's counters into the previous-life values and starts them again from
        // zero.
        player.OnDeath();
        Assert.Equal(0f, StatCounters.Get(player, PlayerStats.KillsSinceDeath));
        Game.instance.m_playerProfile.Save();
        // The stats folder must hold exactly one file after the save, or Single throws.
        string saved = File.ReadAllText(Directory.GetFiles(StatCounters.FolderPath).Single());
        Assert.Contains("prev_life_kills=2", saved);
        Assert.Contains("prev_life_seconds=90", saved);

        gui.Show(null);
        var stats = gui.transform.Find("Buttons/PlayerStatsButton").GetComponent<Button>();
        Assert.True(stats.gameObject.activeSelf);
        stats.onClick.Invoke();
        // Each row is read as its name text plus the leveltext beside it where there is one, so a
        // heading row without a level still yields a string.
        var rows = gui.transform.Find("PlayerStatsDialog/List").GetComponentsInChildren<Transform>()
            .Where(t => t.name == "name").Select(t => t.GetComponent<TMP_Text>().text + " " + t.parent.Find("leveltext")?.GetComponent<TMP_Text>().text).ToList();
        Assert.Contains(rows, r => r.StartsWith("<color=orange>- Previous life</color>"));
        // The previous life's 90 seconds are shown as 1m 30s.
        Assert.Contains(rows, r => r.EndsWith(" 1m 30s"));
        // Escape, held as pressed for exactly one inventory update, closes the stats dialog.
        Input.Pressed.Add(KeyCode.Escape);
        gui.Update();
        Input.Pressed.Clear();
        Assert.False(gui.transform.Find("PlayerStatsDialog").gameObject.activeSelf);
        // The death left a tombstone in the scene; it is destroyed here so later tests don't find
        // it.
        Object.Destroy(Object.FindFirstObjectByType<TombStone>().gameObject);
        Player.m_localPlayer = null;
        InventoryGui.instance = null;
        Game.instance = null;
    }

    [Fact]
    public void NetInfo_KeepAliveTimedThroughTheRpcHooks_ShownUnderTheMinimapWithItsColours()
    {
        using var host = new PluginHost();
        var znet = new GameObject("ZNet").AddComponent<ZNet>();
        ZNet.instance = znet;
        var server = new ZNetPeer();
        ((ZPlainSocket)server.m_socket).m_remoteQuality = 0.97f;
        znet.m_peers.Add(server);
        var local = new GameObject("Player").AddComponent<Player>();
        Player.m_localPlayer = local;
        var other = new GameObject("Friend").AddComponent<Player>();
        other.m_nview = other.gameObject.AddComponent<ZNetView>();
        // The friend's ZDO is owned by 7, the same owner given to the wolf below.
        other.m_nview.GetZDO().m_owner = 7L;
        other.m_playerName = "Friend";
        // At 40 units from the local player, the friend is the one nearby player in the expected
        // line.
        other.transform.position = new Vector3(40f, 0f, 0f);
        Player.s_players.AddRange(new[] { local, other });
        var wolf = new GameObject("Wolf").AddComponent<Character>();
        wolf.m_nview = wolf.gameObject.AddComponent<ZNetView>();
        wolf.m_nview.GetZDO().m_owner = 7L;
        Character.s_characters.Add(wolf);
        var minimap = new GameObject("Minimap", typeof(RectTransform)).AddComponent<Minimap>();
        minimap.m_smallRoot = Ui("small", minimap.transform);
        minimap.m_biomeNameSmall = Ui("biome", minimap.m_smallRoot.transform, typeof(TextMeshProUGUI)).GetComponent<TMP_Text>();
        minimap.m_mapImageSmall = Ui("map", minimap.m_smallRoot.transform, typeof(RawImage)).GetComponent<RawImage>();
        minimap.Start();

        // The keep-alive's send and its reply are 0.3 s apart on the real-time clock, which the
        // line shows as 300 ms.
        server.m_rpc.UpdatePing(1.5f); // the keep-alive goes out
        Time.realtimeSinceStartup += 0.3f;
        server.m_rpc.ReceivePing(new ZPackage());
        // Unscaled time moves 2 s ahead before the minimap update that writes the line.
        Time.unscaledTime += 2f;
        minimap.Update();

        var line = minimap.m_smallRoot.transform.Find("QoL_NetInfo").GetComponent<TMP_Text>().text;
        // The noparse tag keeps rich-text tags inside a player name from being parsed.
        Assert.Equal("<color=#FF5A48>300 ms</color>  ·  1 nearby  ·  Enemies: <noparse>Friend</noparse>", line);
        Player.s_players.Clear();
        Character.s_characters.Clear();
        Player.m_localPlayer = null;
        ZNet.instance = null;
    }

    [Fact]
    public void DetailedSkills_RowsGetTheirDetails_AClickTracksASkill_TheTrackerShowsIt()
    {
        using var host = new PluginHost();
        var player = new GameObject("Player").AddComponent<Player>();
        Player.m_localPlayer = player;
        // Raising Swords by 10 and setting its accumulator to 5.5 gives a level-10 skill partway
        // to level 11, as the tooltip and tracker checks below expect.
        player.RaiseSkill(Skills.SkillType.Swords, 10f);
        var swords = player.GetSkills().m_skillData[Skills.SkillType.Swords];
        swords.m_accumulator = 5.5f;
        swords.m_info.m_description = "Swords";
        var canvas = new GameObject("Canvas", typeof(RectTransform));
        var dialog = Ui("SkillsDialog", canvas.transform, typeof(SkillsDialog)).GetComponent<SkillsDialog>();
        dialog.m_listRoot = (RectTransform)Ui("List", dialog.transform).transform;
        // Rows are copied from this prefab, so its UITooltip and Button child are the ones each
        // row carries.
        dialog.m_elementPrefab = Ui("SkillElement", dialog.transform, typeof(UITooltip));
        Ui("name", dialog.m_elementPrefab.transform, typeof(TextMeshProUGUI));
        Ui("Button", dialog.m_elementPrefab.transform, typeof(Button));
        var hud = new GameObject("Hud").AddComponent<Hud>();
        hud.m_rootObject = Ui("Root", canvas.transform);
        hud.m_staminaBar2Root = (RectTransform)Ui("Stamina", hud.m_rootObject.transform).transform;

        // Setup must build exactly one row, for the player's only skill, or Single throws.
        dialog.Setup(player);
        var row = dialog.m_elements.Single();
        string Tip() => row.GetComponent<UITooltip>().m_text;
        Assert.StartsWith("Swords\n\n", Tip());
        Assert.Contains("Progress to level 11: <color=", Tip());
        Assert.EndsWith("Click to show its progress on screen.</color>", Tip());
        // The row's button toggles tracking, and the tooltip's last line changes to match.
        row.GetComponentInChildren<Button>().onClick.Invoke();
        Assert.EndsWith("Shown on screen. Click to hide it.</color>", Tip());
        UITooltip.m_tooltip = new GameObject("Tooltip", typeof(RectTransform));
        var box = (RectTransform)Ui("Bkg", UITooltip.m_tooltip.transform, typeof(Image)).transform;
        Ui("Text", UITooltip.m_tooltip.transform, typeof(TextMeshProUGUI));
        row.GetComponent<UITooltip>().OnHoverStart(row);
        row.GetComponent<UITooltip>().LateUpdate();
        Assert.Equal(340f, box.sizeDelta.x); // the details fit a wider box, above the row
        // A pivot of (0.5, 0) anchors the box at its bottom centre, so it extends upward from
        // where it is placed.
        Assert.Equal(new Vector2(0.5f, 0f), box.pivot);
        UITooltip.m_tooltip = null;

        // Each HUD update below comes 5 s of unscaled time after the previous one.
        Time.unscaledTime += 5f;
        hud.Update(); // the HUD's layout isn't there yet: no tracker
        hud.m_hoverName = Ui("HoverName", canvas.transform, typeof(TextMeshProUGUI)).GetComponent<TMP_Text>();
        hud.Update();
        var tracker = hud.m_rootObject.transform.Find("QoL_SkillTracker");
        Assert.True(tracker.gameObject.activeSelf);
        // One of the tracker's texts shows the skill level 10.
        Assert.Contains(tracker.GetComponentsInChildren<TMP_Text>(), t => t.text.Contains("10"));
        row.GetComponentInChildren<Button>().onClick.Invoke(); // untracked again
        Time.unscaledTime += 5f;
        hud.Update();
        // The same tracker object is still found; with no skill tracked it is deactivated rather
        // than removed.
        Assert.False(tracker.gameObject.activeSelf);
        Player.m_localPlayer = null;
    }
}
