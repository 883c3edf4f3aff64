/*
 * Tests the plug-in's page in the game's settings window and its translated texts. SettingsWindow
 * builds a small copy of the window hierarchy after a PluginHost has loaded the plug-in, so the
 * window's own InitializeTabs call adds the plug-in's "QoL" page. The tests then open that page,
 * find controls through Row by feature and row name, and press them. Changes made on the page stay
 * pending until OK applies and saves them, and Back restores the controls. The tests set shared
 * statics such as Game.instance, UnifiedPopup.instance and the list of opened URLs, and reset them
 * at their end.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using ValheimPureQoLModPack;
using Xunit;

namespace Tests;

// The game's settings window as the plug-in finds it: a tab bar whose Gameplay page lists a
// switch, a slider and the language picker, and the OK and Back buttons.
public sealed class SettingsWindow : System.IDisposable
{
    public readonly PluginHost Host;
    public readonly Settings Settings;
    /// <summary>
    /// The window's tab bar, in which the plug-in's page is expected to be registered next to
    /// Gameplay.
    /// </summary>
    public readonly TabHandler Tabs;

    /// <summary>
    /// Every element gets a RectTransform ahead of the requested components. SetParent with false
    /// keeps the local position, rotation and scale rather than adjusting them to hold the world
    /// position.
    /// </summary>
    internal static GameObject Ui(string name, Transform parent, params System.Type[] components)
    {
        var go = new GameObject(name, new[] { typeof(RectTransform) }.Concat(components).ToArray());
        go.transform.SetParent(parent, false);
        return go;
    }

    public SettingsWindow(string config = null)
    {
        // Started before anything else, so the plug-in's patches are in place for the
        // InitializeTabs call at the end of the constructor.
        Host = new PluginHost(config);
        Settings = new GameObject("Settings", typeof(RectTransform)).AddComponent<Settings>();
        Settings.m_okButton = Ui("Ok", Settings.transform, typeof(Button)).GetComponent<Button>();
        Settings.m_backButton = Ui("Back", Settings.transform, typeof(Button)).GetComponent<Button>();
        Tabs = Ui("Tabs", Settings.transform, typeof(TabHandler)).GetComponent<TabHandler>();
        var button = Ui("Gameplay", Tabs.transform, typeof(Button)).GetComponent<Button>();
        Ui("Text", button.transform, typeof(TextMeshProUGUI));
        // The Gameplay page has three rows: a toggle, a slider with a Value text, and a language
        // stepper with Left and Right buttons.
        var page = Ui("Gameplay", Settings.transform, typeof(Valheim.SettingsGui.GameplaySettings));
        var list = Ui("List", page.transform);
        var toggle = Ui("Toggle", list.transform, typeof(Toggle), typeof(Valheim.SettingsGui.SettingsTooltip));
        Ui("Label", toggle.transform, typeof(TextMeshProUGUI));
        var slider = Ui("Slider", list.transform, typeof(Slider), typeof(Valheim.SettingsGui.SettingsTooltip));
        Ui("Label", slider.transform, typeof(TextMeshProUGUI));
        Ui("Value", slider.transform, typeof(TextMeshProUGUI));
        var language = Ui("Language", list.transform, typeof(Valheim.SettingsGui.SettingsTooltip));
        Ui("Label", language.transform, typeof(TextMeshProUGUI));
        var stepper = Ui("Stepper", language.transform);
        Ui("Left", stepper.transform, typeof(Button));
        Ui("Right", stepper.transform, typeof(Button));
        Ui("Text", Ui("Value", stepper.transform).transform, typeof(TextMeshProUGUI));
        // Registered as the default tab so the window has a page to start on. The plug-in's page
        // is added to this same list, as the first test checks.
        Tabs.m_tabs.Add(new TabHandler.Tab { m_button = button, m_page = (RectTransform)page.transform, m_default = true });
        // InitializeTabs is one of the methods the plug-in patches even while it is disabled, so
        // this call is where the "QoL" page appears.
        Settings.InitializeTabs();
    }

    /// <summary>
    /// Looked up by name as a direct child of the window on each access, not cached.
    /// </summary>
    public Transform Page => Settings.transform.Find("QoL");
    public ValheimPureQoLModPack.Utils.ModSettingsTab Tab => Page.GetComponent<ValheimPureQoLModPack.Utils.ModSettingsTab>();

    public void Dispose()
    {
        // Destroying the window object takes its whole hierarchy with it, including the plug-in's
        // page.
        Object.Destroy(Settings.gameObject);
        Host.Dispose();
    }
}

public class SettingsTests
{
    /// <summary>
    /// Searches every descendant of the page, inactive ones included, for the first transform named
    /// name whose parent is named feature. It then returns the first T at or below that transform.
    /// First throws when no such row exists, which fails the test. So ("Content", "crafting") is
    /// the crafting list button and ("crafting", "RepairAll") is a row on the crafting page.
    /// </summary>
    static T Row<T>(SettingsWindow window, string feature, string name) =>
        window.Page.GetComponentsInChildren<Transform>(true).First(t => t.name == name && t.parent.name == feature).GetComponentInChildren<T>(true);

    [Fact]
    public void SettingsTab_OneListButtonPerFeature_PendingUntilOk_BackDrops()
    {
        using var window = new SettingsWindow();
        var tab = window.Tab;
        // Opening the tab hands it the window's Back and OK buttons, whose clicks later drop or
        // apply the pending changes.
        tab.OnTabOpen(window.Settings.m_backButton, window.Settings.m_okButton);
        Assert.Contains(window.Tabs.m_tabs, t => t.m_page == window.Page);
        // Selecting a feature in the list activates its page and deactivates the others, which is
        // checked through each row's parent object.
        Row<Button>(window, "Content", "crafting").onClick.Invoke();
        var repairAll = Row<Toggle>(window, "crafting", "RepairAll");
        Assert.True(repairAll.transform.parent.gameObject.activeSelf); // only the selected feature's page shows
        Assert.False(Row<Toggle>(window, "general", "Enabled").transform.parent.gameObject.activeSelf);

        // Switching the toggle changes only the pending value; the config entry stays true until
        // OK.
        repairAll.isOn = false;
        Assert.True(Plugin.RepairAll.Value);
        var zoom = Row<Slider>(window, "general", "ZoomOutOnFoot");
        zoom.value = 1f; // one step of a hundred from 1 to 4
        // Each step is (4 − 1) / 100 = 0.03, so slider value 1 shows 1 + 0.03 = 1.03, and OK later
        // stores that same 1.03.
        Assert.Equal("1.03", zoom.transform.Find("Value").GetComponent<TMP_Text>().text);
        // OK applies all pending values at once and writes the config file, where RepairAll now
        // reads false.
        window.Settings.m_okButton.onClick.Invoke();
        Assert.False(Plugin.RepairAll.Value);
        Assert.Equal(1.03f, Plugin.ZoomOutOnFoot.Value, 4);
        Assert.Contains("RepairAll = false", System.IO.File.ReadAllText(window.Host.ConfigFile));

        repairAll.isOn = true;
        // Back discards the pending true and resets the toggle to the saved false, so the OK
        // pressed next has nothing left to change.
        window.Settings.m_backButton.onClick.Invoke();
        Assert.False(repairAll.isOn);
        window.Settings.m_okButton.onClick.Invoke();
        Assert.False(Plugin.RepairAll.Value);
    }

    [Fact]
    public void CheatFlag_ClearedAfterYes_ButtonGreyedWhenNothingIsLeft()
    {
        using var window = new SettingsWindow();
        // The cheat mark lives in two places, the profile flag and the Cheats stat (3 here). The
        // clear button is enabled while the mark is set.
        Game.instance = new GameObject("Game").AddComponent<Game>();
        Player.m_localPlayer = new GameObject("Player").AddComponent<Player>();
        Game.instance.m_playerProfile.m_usedCheats = true;
        Game.instance.m_playerProfile.m_playerStats[0][PlayerStatType.Cheats] = 3f;
        UnifiedPopup.instance = new GameObject("Popup").AddComponent<UnifiedPopup>();
        window.Tab.OnTabOpen(window.Settings.m_backButton, window.Settings.m_okButton);
        var clear = Row<Button>(window, "cheats", "qol_cfg_cheats_clearcheatflag");
        Assert.True(clear.interactable);

        // The click only queues a yes/no popup; nothing changes until its yes callback runs.
        clear.onClick.Invoke();
        var popup = (YesNoPopup)UnifiedPopup.s_popups.Peek();
        Assert.Equal("Clear the cheat mark?", popup.m_header);
        popup.m_yes();

        // Yes clears both marks, saves the profile once, disables the button because no mark is
        // left, and closes the popup.
        Assert.False(Game.instance.m_playerProfile.m_usedCheats);
        Assert.Equal(0f, Game.instance.m_playerProfile.m_playerStats[0][PlayerStatType.Cheats]);
        Assert.Equal(1, Game.instance.m_profileSaves);
        Assert.False(clear.interactable);
        Assert.Empty(UnifiedPopup.s_popups);
        // These statics are shared with other tests, so they are set back to null by hand.
        Player.m_localPlayer = null;
        Game.instance = null;
        UnifiedPopup.instance = null;
    }

    [Fact]
    public void About_ShowsVersionAndAuthor_OpensTheContactFormAfterYes_AtOnceWithoutPopups()
    {
        using var window = new SettingsWindow();
        window.Tab.OnTabOpen(window.Settings.m_backButton, window.Settings.m_okButton);
        // Each row shows its label followed by the value in white rich-text colour.
        Assert.Equal("Version   <color=#FFFFFF>1.3.1</color>", Row<TMP_Text>(window, "about", "qol_cfg_about_version").text);
        Assert.Equal("Author   <color=#FFFFFF>TallaRel/Velvanix</color>", Row<TMP_Text>(window, "about", "qol_cfg_about_author").text);
        var popups = new GameObject("Popup").AddComponent<UnifiedPopup>();
        popups.buttonLeftText = new GameObject("No").AddComponent<TextMeshProUGUI>();
        popups.buttonRightText = new GameObject("Yes").AddComponent<TextMeshProUGUI>();
        // With a popup instance registered, the contact button asks before opening anything.
        UnifiedPopup.instance = popups;

        Row<Button>(window, "about", "qol_cfg_about_contact").onClick.Invoke();
        // The click has only asked so far, so no URL has been opened yet.
        Assert.Empty(Application.OpenedUrls);
        ((YesNoPopup)UnifiedPopup.s_popups.Peek()).m_yes();
        // The yes answer opens exactly one URL, carrying the plug-in version and the current
        // language as query values.
        Assert.Equal("https://tally.so/r/YOUR_FORM_ID?version=1.3.1&language=English", Application.OpenedUrls.Single());

        // Without a popup instance, the support link opens directly with no question.
        UnifiedPopup.instance = null;
        Row<Button>(window, "about", "qol_about_kofi").onClick.Invoke();
        Assert.Equal("https://ko-fi.com/velvanix", Application.OpenedUrls.Last());
        // OpenedUrls is a static list, so it is emptied to let later tests start with none.
        Application.OpenedUrls.Clear();
    }

    [Fact]
    public void Texts_RegisteredForTheLanguageTheGameSetsUp_FallingBackToEnglish()
    {
        using var host = new PluginHost();
        // Translation files are looked up in a Translations folder beside the plug-in assembly,
        // one file per language, named after the language.
        string folder = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "Translations");
        System.IO.Directory.CreateDirectory(folder);
        string file = System.IO.Path.Combine(folder, "Pirate.txt");
        // Only the first "=" separates key from value, so the value keeps "Arr = sort". A key that
        // is not one of the plug-in's own (qol_unknown) is not registered, even though the file
        // lists it, and localizes to its bracketed name.
        System.IO.File.WriteAllText(file, "# pirate\nqol_sort_button = Arr = sort\nqol_unknown = x\nqol_restock_button =\n");
        try
        {
            Localization.instance.SetupLanguage("Pirate");
            Assert.Equal("Arr = sort", Localization.instance.Localize("$qol_sort_button"));
            // A key the file leaves out keeps its English text.
            Assert.Equal("Clear", Localization.instance.Localize("$qol_cheatflag_clear"));
            Assert.Equal("[qol_unknown]", Localization.instance.Localize("$qol_unknown"));
            Localization.instance.SetupLanguage("Klingon"); // no file: English again
            Assert.Equal("Sort", Localization.instance.Localize("$qol_sort_button"));
        }
        finally
        {
            System.IO.File.Delete(file);
            // Switching back to English keeps the shared Localization instance from serving this
            // language to later tests.
            Localization.instance.SetupLanguage("English");
        }
    }
}
