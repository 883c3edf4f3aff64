using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using ValheimPureQoLModPack.Utils;
using Xunit;

namespace Tests;

public class InterfaceTests
{
    static GameObject Ui(string name, Transform parent, params System.Type[] components)
    {
        var go = new GameObject(name, new[] { typeof(RectTransform) }.Concat(components).ToArray());
        go.transform.SetParent(parent, false);
        return go;
    }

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
        Ui("name", dialog.m_elementPrefab.transform, typeof(TextMeshProUGUI));
        Ui("leveltext", dialog.m_elementPrefab.transform, typeof(TextMeshProUGUI));
        Ui("icon", dialog.m_elementPrefab.transform, typeof(Image));
        gui.m_skillsDialog = dialog;
        gui.m_textsDialog = Ui("Texts", gui.transform, typeof(TextsDialog)).GetComponent<TextsDialog>();
        gui.m_trophiesPanel = Ui("Trophies", gui.transform);
        gui.m_achievementsPanel = (RectTransform)Ui("Achievements", gui.transform).transform;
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

        Game.instance.RPC_RegisterKill(0L, "$enemy_boar");
        Game.instance.RPC_RegisterKill(0L, "$enemy_boar");
        player.OnSkillLevelup(Skills.SkillType.Swords, 2f);
        player.UpdateStats(90f);
        player.m_intro = true;
        player.UpdateStats(90f); // the intro's time doesn't count
        Assert.Equal(90f, StatCounters.Get(player, PlayerStats.SecondsAliveSinceDeath));
        player.OnDeath();
        Assert.Equal(0f, StatCounters.Get(player, PlayerStats.KillsSinceDeath));
        Game.instance.m_playerProfile.Save();
        string saved = File.ReadAllText(Directory.GetFiles(StatCounters.FolderPath).Single());
        Assert.Contains("prev_life_kills=2", saved);
        Assert.Contains("prev_life_seconds=90", saved);

        gui.Show(null);
        var stats = gui.transform.Find("Buttons/PlayerStatsButton").GetComponent<Button>();
        Assert.True(stats.gameObject.activeSelf);
        stats.onClick.Invoke();
        var rows = gui.transform.Find("PlayerStatsDialog/List").GetComponentsInChildren<Transform>()
            .Where(t => t.name == "name").Select(t => t.GetComponent<TMP_Text>().text + " " + t.parent.Find("leveltext")?.GetComponent<TMP_Text>().text).ToList();
        Assert.Contains(rows, r => r.StartsWith("<color=orange>- Previous life</color>"));
        Assert.Contains(rows, r => r.EndsWith(" 1m 30s"));
        Input.Pressed.Add(KeyCode.Escape);
        gui.Update();
        Input.Pressed.Clear();
        Assert.False(gui.transform.Find("PlayerStatsDialog").gameObject.activeSelf);
        Player.m_localPlayer = null;
        InventoryGui.instance = null;
        Game.instance = null;
    }
}
