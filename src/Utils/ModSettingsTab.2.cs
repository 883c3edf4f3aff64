/*
 * Adds a QoL page to the game's settings window, with one page of controls for each section of the
 * mod's BepInEx config. Install finds the tab bar through its Gameplay page, copies a tab button
 * and the Gameplay page, swaps the page's GameplaySettings for this component and calls Build.
 * Build takes the page's switch, slider and language picker as templates, then creates a scrolling
 * feature list and a scrolling options area with one content per feature. Each control writes its
 * edits only into _pending and registers a closure in _showValues that redraws it from Value.
 * OnOkAsync copies _pending into the config entries and saves the file, while Initialize and
 * OnBack drop _pending and redraw.
 */
using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Valheim.SettingsGui;

namespace ValheimPureQoLModPack.Utils
{
    // Settings > QoL tab: one page per section of the modpack settings file, built from copies of the game's own controls.
    public class ModSettingsTab : MonoBehaviour, ISettingsTab
    {
        /// <summary>
        /// Feature buttons are 42 high and placed every 48, so the 6 gap between them matches
        /// ListSpacing; the options area starts at 250, right of the 234-wide list area.
        /// </summary>
        const float ListWidth = 220f, ListButtonHeight = 42f, ListSpacing = 6f;
        /// <summary>
        /// LabelWidth is the x where a row's control begins, with the label laid out in the strip
        /// to its left; switches are left at their template width, while sliders, action buttons
        /// and pickers are set to ControlWidth.
        /// </summary>
        const float OptionsLeft = 250f, LabelWidth = 330f, ControlWidth = 220f;
        /// <summary>
        /// Rows are 34 high on a 40 pitch; TopMargin is shared by list buttons and option rows, and
        /// BottomGap is the space FitAbove leaves above the window's buttons.
        /// </summary>
        const float RowHeight = 34f, RowSpacing = 40f, TopMargin = 12f, BottomGap = 8f;

        /// <summary>
        /// Features in display order; an index into this list is what Select and the list buttons
        /// use.
        /// </summary>
        readonly List<Feature> _features = new List<Feature>();
        /// <summary>
        /// One redraw closure per control, run by ShowValues; action rows add their Available check
        /// here too.
        /// </summary>
        readonly List<Action> _showValues = new List<Action>();
        /// <summary>
        /// Edited but unsaved values, one per config entry, where the last edit wins; Value reads
        /// them ahead of the stored value and OK writes them.
        /// </summary>
        readonly Dictionary<ConfigEntryBase, object> _pending = new Dictionary<ConfigEntryBase, object>();
        /// <summary>
        /// The shown feature, re-applied by OnTabOpen.
        /// </summary>
        int _selected = 0;
        ScrollRect _listScroll;
        ScrollRect _optionsScroll;
        /// <summary>
        /// Width of the copied scrollbars; RangeFor also uses it as the smallest fallback slider
        /// maximum.
        /// </summary>
        const float ScrollbarWidth = 10f;

        // Steps and unit suffixes for the numbers, keyed by "<section name>/<option key>" (lower case). Options not listed use their acceptable range in 100 steps, or 0..4x the default.
        struct Range { public float Min, Max, Step; public string UnitKey; public Range(float min, float max, float step, string unitKey) { Min = min; Max = max; Step = step; UnitKey = unitKey; } }
        /// <summary>
        /// For example map/mapreveal_range runs from 10 to 300 in steps of 10, so its slider has 29
        /// steps.
        /// </summary>
        static readonly Dictionary<string, Range> Ranges = new Dictionary<string, Range>
        {
            ["map/mapreveal_range"] = new Range(10f, 300f, 10f, "qol_cfg_unit_meters"),
            ["ores/minimapreveal_range"] = new Range(2f, 300f, 1f, "qol_cfg_unit_meters"),
            ["ores/minimapreveal_interval"] = new Range(2f, 120f, 1f, "qol_cfg_unit_seconds"),
            ["npcstospawn/giantbehindyouthreshhold"] = new Range(0f, 300f, 10f, "qol_cfg_unit_seconds"),
        };

        // Keys offered by the key pickers; the overrides are keyed by "<section name>/<option key>" (lower case).
        static readonly KeyCode[] KeyChoices = new KeyCode[] {
            KeyCode.None,
            KeyCode.LeftAlt, KeyCode.RightAlt, KeyCode.LeftControl, KeyCode.RightControl, KeyCode.LeftShift, KeyCode.RightShift,
            KeyCode.F1, KeyCode.F2, KeyCode.F3, KeyCode.F4, KeyCode.F5, KeyCode.F6, KeyCode.F7, KeyCode.F8, KeyCode.F9, KeyCode.F10, KeyCode.F11, KeyCode.F12,
            KeyCode.CapsLock, KeyCode.ScrollLock, KeyCode.Pause,
        };
        /// <summary>
        /// An override replaces KeyChoices entirely rather than adding to it; AddKeyPicker still
        /// appends the option's current key when it is not in the chosen list.
        /// </summary>
        static readonly Dictionary<string, KeyCode[]> KeyChoiceOverrides = new Dictionary<string, KeyCode[]>
        {
            ["tryme/warphotkey"] = new KeyCode[] { KeyCode.Backspace, KeyCode.Tab, KeyCode.Return },
            ["tryme/fishingbotkey"] = new KeyCode[] { KeyCode.Tab },
            ["appliancecooking/dropallmodifierkey"] = new KeyCode[] { KeyCode.None, KeyCode.LeftAlt, KeyCode.RightAlt, KeyCode.LeftControl, KeyCode.RightControl, KeyCode.LeftShift, KeyCode.RightShift },
        };

        // Buttons at the end of a section, running an action. Available turns a button off while the action does not apply.
        class ActionRow { public string LabelKey, ButtonKey; public Action<Action> Run; public Func<bool> Available; }
        /// <summary>
        /// Keyed by feature slug only. Run gets the row's refresh closure as its done callback, so
        /// it can re-check Available when it finishes; the bodyguarding and long lived creatures
        /// actions call it as soon as their work returns.
        /// </summary>
        static readonly Dictionary<string, ActionRow[]> Actions = new Dictionary<string, ActionRow[]>
        {
            ["fishing"] = new[] { new ActionRow { LabelKey = "qol_cfg_fishing_invite", ButtonKey = "qol_cfg_fishing_invite_button", Run = _ => { Modpack.Loaded.InviteFishingSkillPlayers(); }, Available = () => Modpack.Loaded.CanInviteFishingSkillPlayers() } },
            ["bodyguarding"] = new[] { new ActionRow { LabelKey = "qol_cfg_bodyguarding_grant", ButtonKey = "qol_cfg_bodyguarding_grant_button", Run = done => { Modpack.Loaded.BodyguardingGrantToMyCreatures(); done(); }, Available = () => true } },
            ["longlivedcreatures"] = new[] { new ActionRow { LabelKey = "qol_cfg_longlivedcreatures_find", ButtonKey = "qol_cfg_longlivedcreatures_find_button", Run = done => { Modpack.Loaded.LongLivedCreatureFindTamed(); done(); }, Available = () => true } },
        };

        // Adds the tab and its button to the game's settings window (the tab bar is found by its Gameplay settings page rather than by name).
        // The new button is the last one, with the key hint of the game's last button moved onto it.
        public static void Install(Settings settings)
        {
            // The tab bar is the TabHandler, inactive ones included, that owns a page carrying
            // GameplaySettings.
            var tabs = settings.GetComponentsInChildren<TabHandler>(true).FirstOrDefault(h => h.m_tabs.Any(t => t.m_page != null && t.m_page.GetComponent<GameplaySettings>() != null));
            if (tabs == null) { Plugin.Log.LogWarning("[Settings] Settings tab bar not found; QoL tab not added."); return; }
            // Returns early when a QoL page is already registered, so a second Install call does
            // not add a second tab.
            if (tabs.m_tabs.Any(t => t.m_page != null && t.m_page.GetComponent<ModSettingsTab>() != null)) { return; }
            var gameplayTab = tabs.m_tabs.First(t => t.m_page != null && t.m_page.GetComponent<GameplaySettings>() != null);
            // A button without a KeyHint child is copied, so the new button does not bring a hint
            // of its own.
            var template = tabs.m_tabs.Select(t => t.m_button).FirstOrDefault(b => b != null && b.transform.Find("KeyHint") == null); // a button without a key hint
            if (template == null) { Plugin.Log.LogWarning("[Settings] No settings tab button to copy; QoL tab not added."); return; }
            var button = CopyButton(template, template.transform.parent, "QoL", "$qol_settings_tab");
            button.transform.SetAsLastSibling();
            // Read before the new tab is added to m_tabs, so this is the game's own last button;
            // its hint moves onto the new button, which is now last in the bar.
            var lastButton = tabs.m_tabs.Select(t => t.m_button).LastOrDefault(b => b != null);
            var lastHint = lastButton != null ? lastButton.transform.Find("KeyHint") : null;
            if (lastHint != null) { lastHint.SetParent(button.transform, false); }

            // Copies the gameplay page and rebuilds it.
            var template2 = gameplayTab.m_page.gameObject;
            // The Gameplay page is switched off while it is copied, so the copy starts inactive
            // and its components do not wake before GameplaySettings is removed; the original then
            // gets its previous state back.
            bool wasActive = template2.activeSelf;
            template2.SetActive(false);
            var page = UnityEngine.Object.Instantiate(template2, template2.transform.parent, false);
            template2.SetActive(wasActive);
            page.name = "QoL";
            // DestroyImmediate removes GameplaySettings at once, so it is gone before this
            // component is added and Build reads the page.
            UnityEngine.Object.DestroyImmediate(page.GetComponent<GameplaySettings>());
            var tab = page.AddComponent<ModSettingsTab>();
            // Any scrollbar in the settings window outside the new page gives the look for the new
            // scroll areas; with none found, the areas scroll without a bar.
            var scrollbarTemplate = settings.GetComponentsInChildren<Scrollbar>(true).FirstOrDefault(b => !b.transform.IsChildOf(page.transform));
            // Build may leave the page without options when a control template is missing; the tab
            // is registered either way.
            tab.Build(template, scrollbarTemplate);
            // Registered last, not as the default tab, with an empty click event.
            tabs.m_tabs.Add(new TabHandler.Tab { m_button = button, m_page = (RectTransform)page.transform, m_default = false, m_onClick = new UnityEvent() });
        }

        void Build(Button buttonTemplate, Scrollbar scrollbarTemplate)
        {
            // TakeTemplates returns null when the copied page lacks one of the three controls;
            // nothing else is built then.
            var templates = TakeTemplates();
            if (templates == null) { return; }

            // The list of the features (scrolls if there are more buttons than fit)
            _listScroll = NewScrollArea("Features", 0f, 234f, scrollbarTemplate);
            // The options (one content per feature, sized after its last row)
            _optionsScroll = NewScrollArea("Options", OptionsLeft, 0f, scrollbarTemplate);

            // The list content is a child of the list viewport and becomes the list ScrollRect's
            // content.
            var listContent = NewContent(_listScroll.viewport, "Content");
            _listScroll.content = listContent;
            foreach (var feature in ReadFeatures())
            {
                // Captured per iteration, so each button's click selects its own feature.
                var index = _features.Count;
                // The button text is the localized title when qol_cfg_<slug> exists, otherwise the
                // section name without its order number.
                var featureButton = CopyButton(buttonTemplate, listContent, feature.Slug, ModLocalization.Has(TitleKey(feature)) ? "$" + TitleKey(feature) : StripOrder(feature.Section));
                feature.Button = featureButton;
                featureButton.onClick.AddListener(() => Select(index));
                Place((RectTransform)featureButton.transform, index * 48f, ListWidth, ListButtonHeight);

                // Action rows are placed after all of the feature's options.
                var actions = Actions.TryGetValue(feature.Slug, out var rows) ? rows : new ActionRow[0];
                var options = NewContent(_optionsScroll.viewport, feature.Slug);
                // The height covers every option and action row: a feature with 3 options and 1
                // action gets 12 + 4 * 40 + 8 = 180.
                options.sizeDelta = new Vector2(0f, TopMargin + (feature.Entries.Count + actions.Length) * RowSpacing + 8f);
                feature.Options = options.gameObject;
                // Rows are spaced by their index, so an entry of a type without a control still
                // takes its 40 slot.
                for (int i = 0; i < feature.Entries.Count; i++) { AddOption(templates, feature, feature.Entries[i], i * RowSpacing); }
                for (int i = 0; i < actions.Length; i++) { AddAction(templates, buttonTemplate, feature, actions[i], (feature.Entries.Count + i) * RowSpacing); }
                _features.Add(feature);
            }
            // With 5 features the list content is 12 + 5 * 48 = 252 high.
            listContent.sizeDelta = new Vector2(0f, TopMargin + _features.Count * 48f);

            // The templates
            DestroyImmediate(templates.Toggle.gameObject); DestroyImmediate(templates.Slider.gameObject); DestroyImmediate(templates.Stepper);

            // The first feature button becomes the group's default element, where controller
            // navigation starts.
            var group = GetComponent<UIGroupHandler>();
            if (group != null && _features.Count > 0) { group.m_defaultElement = _features[0].Button.gameObject; } // controller start position

            // The tooltip is moved to the front so it is drawn above the rows
            BringTooltipToFront();

            // Resolves the "$" keys put on the new rows by LayoutRow and the action and tooltip
            // setup.
            Localization.instance.Localize(transform);
            // Every control is filled from the stored values before the first feature is shown.
            ShowValues();
            Select(0);
        }

        void BringTooltipToFront()
        {
            // Uses the first SettingsTooltip that has a tooltip object, and moves it only when
            // that object lies under this page.
            var tooltip = GetComponentsInChildren<SettingsTooltip>(true).FirstOrDefault(t => t.m_tooltip != null);
            if (tooltip == null || !tooltip.m_tooltip.transform.IsChildOf(transform)) { return; }
            var sibling = tooltip.m_tooltip.transform;
            // Climbs to the tooltip's ancestor that is a direct child of the page; moving that
            // last draws it after the scroll areas Build created.
            while (sibling.parent != transform) { sibling = sibling.parent; }
            sibling.SetAsLastSibling();
        }

        // Takes the game's toggle, slider and value picker off the copied page as templates and removes the rest of its list.
        ControlTemplates TakeTemplates()
        {
            // The copied Gameplay page keeps its controls under a child named List.
            var settingsList = transform.Find("List");
            var templates = new ControlTemplates
            {
                Toggle = settingsList != null ? settingsList.GetComponentsInChildren<Toggle>(true).FirstOrDefault() : null,
                Slider = settingsList != null ? settingsList.GetComponentsInChildren<Slider>(true).FirstOrDefault() : null,
                Stepper = settingsList != null && settingsList.Find("Language") != null ? settingsList.Find("Language").gameObject : null, // the language picker
            };
            // A missing control (the game's own settings rearranged) leaves the tab without options instead of breaking the whole game
            if (templates.Toggle == null || templates.Slider == null || templates.Stepper == null)
            {
                // Logs which of the three controls were found, each as True or False.
                Plugin.Log.LogWarning("[Settings] Gameplay page controls not found (switch " + (templates.Toggle != null) + ", slider " + (templates.Slider != null) + ", picker " + (templates.Stepper != null) + "); QoL tab left empty.");
                return null;
            }
            // Each template is moved out of List before List is destroyed, then hidden; Copy
            // activates each copy it makes.
            foreach (var template in new[] { templates.Toggle.gameObject, templates.Slider.gameObject, templates.Stepper })
            {
                template.transform.SetParent(transform, false);
                template.SetActive(false);
            }
            // Inherited bits tied to the game's own options
            foreach (var extra in new[] { templates.Slider.transform.Find("CloudStorageWarning"), templates.Stepper.transform.Find("CommunityTranslation") })
            {
                // These children of the copied slider and language picker belong only to the
                // game's own options.
                if (extra != null) { DestroyImmediate(extra.gameObject); }
            }
            // settingsList is not null here, since all three templates were found under it.
            DestroyImmediate(settingsList.gameObject);
            return templates;
        }

        // The features with their options (a section of the file each; the file's section names carry an order number).
        static IEnumerable<Feature> ReadFeatures()
        {
            // Pairs of section order and feature; features are matched by slug, so sections whose
            // names differ only in order number, case, spaces or punctuation share one feature.
            var features = new List<KeyValuePair<int, Feature>>();
            // Entries arrive in the config's enumeration order, and each feature keeps its entries
            // in that order.
            foreach (var entry in Plugin.Instance.Config)
            {
                var section = entry.Key.Section;
                var slug = Slug(section);
                var feature = features.Select(f => f.Value).FirstOrDefault(f => f.Slug == slug);
                if (feature == null)
                {
                    feature = new Feature { Section = section, Slug = slug };
                    features.Add(new KeyValuePair<int, Feature>(SectionOrder(section), feature));
                    // Warned once per feature, when it is first created.
                    if (!ModLocalization.Has(TitleKey(feature))) { Plugin.Log.LogWarning("[Settings] No localization for settings section '" + section + "' (" + TitleKey(feature) + ")."); }
                }
                feature.Entries.Add(entry.Value);
            }
            // OrderBy is stable, so sections with equal numbers, including every unnumbered
            // section at int.MaxValue, keep the order they were met in, with the unnumbered ones
            // last.
            return features.OrderBy(f => f.Key).Select(f => f.Value);
        }

        /// <summary>
        /// Chooses the control by setting type: int and float share the slider, and KeyCode is
        /// checked before other enums.
        /// </summary>
        void AddOption(ControlTemplates templates, Feature feature, ConfigEntryBase entry, float y)
        {
            var type = entry.SettingType;
            GameObject row;
            if (type == typeof(bool)) { row = AddSwitch(templates.Toggle, feature, entry); }
            else if (type == typeof(float) || type == typeof(int)) { row = AddSlider(templates.Slider, feature, entry); }
            else if (type == typeof(KeyCode)) { row = AddKeyPicker(templates, feature, entry); }
            else if (type.IsEnum) { row = AddEnumPicker(templates, feature, entry); }
            else { Plugin.Log.LogWarning("[Settings] No control for option '" + entry.Definition + "' of type " + type.Name + "."); return; }

            // Rows are named after the option key.
            row.name = entry.Definition.Key;
            var key = LabelKey(feature, entry);
            // The label is the localized qol_cfg_<slug>_<key> when present, otherwise the key
            // split at capitals, so MapRevealRange becomes Map Reveal Range.
            LayoutRow(row, y, ModLocalization.Has(key) ? "$" + key : Humanize(entry.Definition.Key));
            // Switches and sliders carry the game's SettingsTooltip, and pickers get a copy from
            // AddPicker.
            var tooltip = row.GetComponent<SettingsTooltip>();
            if (tooltip != null)
            {
                var descriptionKey = key + "_desc";
                // With a localized _desc key the tooltip shows the option's title and description;
                // otherwise it shows only the config description under an empty title.
                if (ModLocalization.Has(descriptionKey)) { tooltip.SetTexts("$" + key, "$" + descriptionKey); }
                else { tooltip.SetTexts("", entry.Description.Description); }
            }
        }

        // Places a row at its height and puts its label, right aligned on one line (auto-sized down), to the left of the control
        static void LayoutRow(GameObject row, float y, string labelText)
        {
            // The row's left middle sits at x 330 and 29 + y below the top, which is TopMargin
            // plus half of RowHeight, so rows start level with the first list button.
            var rect = (RectTransform)row.transform;
            rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f); rect.pivot = new Vector2(0f, 0.5f);
            rect.anchoredPosition = new Vector2(LabelWidth, -(29f + y));
            rect.localScale = Vector3.one;
            var label = row.transform.Find("Label");
            var labelText2 = label != null ? label.GetComponent<TMP_Text>() : null;
            if (labelText2 == null) { return; }
            var labelRect = labelText2.rectTransform;
            // The label is anchored to the row's left edge, ends 16 short of it and is 314 wide,
            // so it fills the strip from 0 to 314 left of the control.
            labelRect.anchorMin = new Vector2(0f, 0f); labelRect.anchorMax = new Vector2(0f, 1f);
            labelRect.pivot = new Vector2(1f, 0.5f);
            labelRect.anchoredPosition = new Vector2(-16f, 0f);
            labelRect.sizeDelta = new Vector2(314f, 0f);
            // NoWrap plus auto-sizing shrinks long labels from the template's font size down to 10
            // instead of breaking them over lines.
            labelText2.alignment = TextAlignmentOptions.Right; labelText2.textWrappingMode = TextWrappingModes.NoWrap; labelText2.enableAutoSizing = true;
            labelText2.fontSizeMax = labelText2.fontSize; labelText2.fontSizeMin = 10f;
            labelText2.text = labelText;
        }

        // A row with a label and a button in place of the control, running the action
        void AddAction(ControlTemplates templates, Button buttonTemplate, Feature feature, ActionRow action, float y)
        {
            // An action row reuses a copy of the switch row for its label and tooltip.
            var row = Copy(templates.Toggle.gameObject, feature);
            row.name = action.LabelKey;
            var toggle = row.GetComponent<Toggle>();
            foreach (var graphic in new[] { toggle.targetGraphic, toggle.graphic }) // the switch's own look
            {
                if (graphic == null || graphic is TMP_Text) { continue; }
                // A graphic on the row object itself is only disabled, since deactivating its
                // object would hide the whole row; text graphics are left alone.
                if (graphic.gameObject == row) { graphic.enabled = false; } else { graphic.gameObject.SetActive(false); }
            }
            // With the Toggle removed, the row no longer acts as a switch.
            DestroyImmediate(toggle);

            LayoutRow(row, y, "$" + action.LabelKey);
            // The action button is a copy of a tab button, placed at the left middle of the row,
            // where the control starts.
            var button = CopyButton(buttonTemplate, row.transform, "Button", "$" + action.ButtonKey);
            var buttonRect = (RectTransform)button.transform;
            buttonRect.anchorMin = buttonRect.anchorMax = new Vector2(0f, 0.5f); buttonRect.pivot = new Vector2(0f, 0.5f);
            buttonRect.sizeDelta = new Vector2(ControlWidth, RowHeight);
            buttonRect.anchoredPosition = Vector2.zero;
            buttonRect.localScale = Vector3.one;
            button.navigation = new Navigation { mode = Navigation.Mode.Automatic };

            // refresh greys the button out while Available is false; it runs on every ShowValues
            // and whenever Run calls its done callback.
            Action refresh = () => button.interactable = action.Available();
            button.onClick.AddListener(() => action.Run(refresh));
            _showValues.Add(refresh);

            var tooltip = row.GetComponent<SettingsTooltip>();
            // The tooltip shows the action's title and its _desc text, and its
            // m_selectableOverride points at the button.
            if (tooltip != null) { tooltip.m_selectableOverride = button; tooltip.SetTexts("$" + action.LabelKey, "$" + action.LabelKey + "_desc"); }
        }

        GameObject AddSwitch(Toggle template, Feature feature, ConfigEntryBase entry)
        {
            var row = Copy(template.gameObject, feature);
            var toggle = row.GetComponent<Toggle>();
            // New events drop the listeners copied from the game's switch, and clearing group
            // keeps it out of any toggle group.
            toggle.onValueChanged = new Toggle.ToggleEvent(); toggle.group = null;
            toggle.navigation = new Navigation { mode = Navigation.Mode.Automatic };
            // Flipping the switch only records the value in _pending.
            toggle.onValueChanged.AddListener(on => _pending[entry] = on);
            // SetIsOnWithoutNotify redraws without firing onValueChanged, so a redraw adds no
            // pending edit.
            _showValues.Add(() => toggle.SetIsOnWithoutNotify((bool)Value(entry)));
            return row;
        }

        // Changes are held back until the OK
        GameObject AddSlider(Slider template, Feature feature, ConfigEntryBase entry)
        {
            // The row is narrowed to ControlWidth but keeps the template's height.
            var row = Copy(template.gameObject, feature);
            ((RectTransform)row.transform).sizeDelta = new Vector2(ControlWidth, ((RectTransform)template.transform).sizeDelta.y);
            var range = RangeFor(feature, entry);
            // The slider works in step numbers: 10 to 300 by 10 gives 29 steps, and an acceptable
            // range of 0 to 1 gives 100; there is always at least one step.
            int steps = Mathf.Max(1, Mathf.RoundToInt((range.Max - range.Min) / range.Step));
            var slider = row.GetComponent<Slider>();
            // Replacing the event drops the game's listeners before this row's own listener is
            // added.
            slider.onValueChanged = new Slider.SliderEvent();
            slider.navigation = new Navigation { mode = Navigation.Mode.Automatic };
            // The slider goes step by step; its handle position is the step number
            slider.wholeNumbers = true; slider.minValue = 0f; slider.maxValue = steps;

            // The value is right after the track, left aligned instead of overlapping it
            var valueTransform = row.transform.Find("Value");
            // The value text is optional; without it the slider still works but shows no number.
            TMP_Text valueText = valueTransform != null ? valueTransform.GetComponent<TMP_Text>() : null;
            if (valueText != null)
            {
                var valueRect = valueText.rectTransform;
                valueRect.anchorMin = valueRect.anchorMax = new Vector2(1f, 0.5f); valueRect.pivot = new Vector2(0f, 0.5f);
                // Placed 14 to the right of the slider's right edge, 90 wide.
                valueRect.anchoredPosition = new Vector2(14f, 0f); valueRect.sizeDelta = new Vector2(90f, 20f);
                valueText.alignment = TextAlignmentOptions.Left; valueText.textWrappingMode = TextWrappingModes.NoWrap;
            }

            // Turns a step number back into the option value: step 5 of 10..300 by 10 gives 10 + 5
            // * 10 = 60. Int options store it rounded to int, so the pending value has the entry's
            // own type.
            slider.onValueChanged.AddListener(position =>
            {
                float number = range.Min + Mathf.Round(position) * range.Step;
                _pending[entry] = entry.SettingType == typeof(int) ? (object)Mathf.RoundToInt(number) : number;
                if (valueText != null) { valueText.text = FormatNumber(range, number); }
            });
            // A redraw maps the value to the nearest step, clamped to 0..steps: 64 in 10..300 by
            // 10 puts the handle at step 5 while the text still reads 64.
            _showValues.Add(() => {
                var number = Convert.ToSingle(Value(entry), CultureInfo.InvariantCulture);
                slider.SetValueWithoutNotify(Mathf.Clamp(Mathf.Round((number - range.Min) / range.Step), 0f, steps));
                if (valueText != null) { valueText.text = FormatNumber(range, number); }
            });
            return row;
        }

        GameObject AddKeyPicker(ControlTemplates templates, Feature feature, ConfigEntryBase entry)
        {
            // Overrides are looked up by <slug>/<lower-case key>; the list is a copy, so adding to
            // it leaves the shared arrays untouched.
            var choices = new List<KeyCode>(KeyChoiceOverrides.TryGetValue(feature.Slug + "/" + entry.Definition.Key.ToLowerInvariant(), out var overrideChoices) ? overrideChoices : KeyChoices);
            // The current key is appended when it is not offered, so the picker can show it and
            // step back to it.
            if (!choices.Contains((KeyCode)entry.BoxedValue)) { choices.Add((KeyCode)entry.BoxedValue); }
            // Names come from KeyName, so modpack names are used where they are localized.
            return AddPicker(templates, feature, entry, choices.Cast<object>().ToList(), value => KeyName((KeyCode)value));
        }

        GameObject AddEnumPicker(ControlTemplates templates, Feature feature, ConfigEntryBase entry)
        {
            // Every value of the enum is a choice, in Enum.GetValues order.
            var values = Enum.GetValues(entry.SettingType).Cast<object>().ToList();
            return AddPicker(templates, feature, entry, values, value => {
                // The localized name of the value, or its name split at the capital letters
                var key = LabelKey(feature, entry) + "_" + value.ToString().ToLowerInvariant();
                // For an option Mode with the value FastTravel the key is
                // qol_cfg_<slug>_mode_fasttravel; without a localization the name becomes Fast
                // Travel.
                return ModLocalization.Has(key) ? ModLocalization.Get(key) : Humanize(value.ToString());
            });
        }

        GameObject AddPicker(ControlTemplates templates, Feature feature, ConfigEntryBase entry, List<object> choices,
            Func<object, string> name)
        {
            // The row is a copy of the language picker; its Left, Right and Value/Text children
            // are each optional.
            var row = Copy(templates.Stepper, feature);
            ((RectTransform)row.transform).sizeDelta = new Vector2(ControlWidth, RowHeight);
            var stepper = row.transform.Find("Stepper");
            var left = stepper != null && stepper.Find("Left") != null ? stepper.Find("Left").GetComponent<Button>() : null;
            var right = stepper != null && stepper.Find("Right") != null ? stepper.Find("Right").GetComponent<Button>() : null;
            var valueTransform = stepper != null ? stepper.Find("Value/Text") : null;
            TMP_Text valueText = valueTransform != null ? valueTransform.GetComponent<TMP_Text>() : null;
            foreach (var button in new[] { left, right })
            {
                if (button == null) { continue; }
                ((RectTransform)button.transform).sizeDelta = new Vector2(RowHeight, RowHeight); // as tall as the row
                button.onClick = new Button.ButtonClickedEvent();
                button.navigation = new Navigation { mode = Navigation.Mode.Automatic };
            }
            // show writes the current value, pending or stored, as text.
            Action show = () => { if (valueText != null) { valueText.text = name(Value(entry)); } };
            // Steps to the previous or next choice, wrapping around at the ends
            Action<int> step = direction => {
                // IndexOf compares boxed values by value, and a value missing from the choices
                // counts as index 0. With 3 choices, stepping back from index 0 gives (0 - 1 + 3)
                // % 3 = 2, the last one.
                var index = choices.IndexOf(Value(entry));
                _pending[entry] = choices[((index < 0 ? 0 : index) + direction + choices.Count) % choices.Count];
                show();
            };
            if (left != null) { left.onClick.AddListener(() => step(-1)); }
            if (right != null) { right.onClick.AddListener(() => step(1)); }
            // Only show is registered, so a redraw does not change pending values.
            _showValues.Add(show);

            // The picker has no tooltip of its own: a copy of the switch's one is added
            var settingsTooltip = templates.Toggle.GetComponent<SettingsTooltip>();
            if (settingsTooltip != null)
            {
                var tooltip = row.AddComponent<SettingsTooltip>();
                // Every instance field, private ones included, is copied from the switch
                // template's tooltip, so reference fields such as m_tooltip point at the same
                // objects as the template's.
                foreach (var field in typeof(SettingsTooltip).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    field.SetValue(tooltip, field.GetValue(settingsTooltip));
                }
                // After the copy, the selectable override is set to the left arrow and the
                // position override to the right arrow when there is one.
                tooltip.m_selectableOverride = left;
                if (right != null) { tooltip.m_positionOverride = (RectTransform)right.transform; }
            }
            return row;
        }

        /// <summary>
        /// A pending edit wins over the stored config value, and both come back boxed.
        /// </summary>
        object Value(ConfigEntryBase entry) => _pending.TryGetValue(entry, out var value) ? value : entry.BoxedValue;

        void Select(int index)
        {
            // Indexes out of range, such as 0 when there are no features, are ignored.
            if (index < 0 || index >= _features.Count) { return; }
            _selected = index;
            for (int i = 0; i < _features.Count; i++)
            {
                // Only the chosen feature's options are active, and only its button shows its
                // Selected mark.
                _features[i].Options.SetActive(i == index);
                var selected = _features[i].Button.transform.Find("Selected");
                if (selected != null) { selected.gameObject.SetActive(i == index); }
            }
            // The options ScrollRect is pointed at that feature's content and scrolled back to the
            // top.
            if (_optionsScroll != null) { _optionsScroll.content = (RectTransform)_features[index].Options.transform; _optionsScroll.verticalNormalizedPosition = 1f; }
        }

        // Puts the sections' bottom edge above the buttons
        void FitAbove(Button button)
        {
            if (button == null) { return; }
            var page = (RectTransform)transform;
            var corners = new Vector3[4];
            ((RectTransform)button.transform).GetWorldCorners(corners);
            // Height of the button's top-left corner above the page's bottom edge, in page space.
            float local = page.InverseTransformPoint(corners[1]).y - page.rect.yMin;
            // Only a button in the lower half of the page lifts the areas: a top at 60 sets their
            // bottom offset to 68, and otherwise they reach the page bottom.
            float shift = local > 0f && local < page.rect.height / 2f ? local + BottomGap : 0f;
            foreach (var scroll in new[] { _listScroll, _optionsScroll })
            {
                if (scroll == null) { continue; }
                var rect = (RectTransform)scroll.transform;
                rect.offsetMin = new Vector2(rect.offsetMin.x, shift);
            }
        }

        /// <summary>
        /// Redraws each control and re-checks each action button.
        /// </summary>
        void ShowValues() { foreach (var show in _showValues) { show(); } }

        /// <summary>
        /// Drops unsaved edits and redraws from the stored values.
        /// </summary>
        public void Initialize() { _pending.Clear(); ShowValues(); }
        public void Terminate() { }
        /// <summary>
        /// Lifts both areas above the OK button, or above the Back button when there is no OK
        /// button, then redraws and re-applies the remembered feature.
        /// </summary>
        public void OnTabOpen(Button backButton, Button okButton) { FitAbove(okButton != null ? okButton : backButton); ShowValues(); Select(_selected); }

        public void OnOkAsync(OkActionCompletedHandler okActionCompletedCallback)
        {
            // The file is written and saved only when something was edited.
            if (_pending.Count > 0)
            {
                // Each pending value goes to its entry's BoxedValue and already has the entry's
                // setting type.
                foreach (var pending in _pending) { pending.Key.BoxedValue = pending.Value; }
                _pending.Clear();
                Plugin.Instance.Config.Save();
            }
            // The window's callback is invoked whether or not anything changed.
            if (okActionCompletedCallback != null) { okActionCompletedCallback(); }
        }

        // Back gives the changes up
        public void OnBack() { _pending.Clear(); ShowValues(); }

        /// <summary>
        /// No settings are shared with other tabs, and handlers added to SharedSettingChanged are
        /// dropped.
        /// </summary>
        public void OnSharedSettingChanged(string setting, int value) { }
        public event Action<string, int> SharedSettingChanged { add { } remove { } }

        static Button CopyButton(Button template, Transform parent, string name, string text)
        {
            // Clones the template's whole object; the name and click listeners are reset below.
            var button = Instantiate(template, parent, false);
            button.name = name;
            button.onClick = new Button.ButtonClickedEvent();
            // Every text under the button gets the same string, and a "$" key is resolved by the
            // Localize call below.
            foreach (var label in button.GetComponentsInChildren<TMP_Text>(true)) { label.text = text; }
            var selected = button.transform.Find("Selected"); // the copied selection mark starts off
            if (selected != null) { selected.gameObject.SetActive(false); }
            Localization.instance.Localize(button.transform);
            return button;
        }

        // Copies a control into a feature's options, active
        static GameObject Copy(GameObject template, Feature feature)
        {
            // Parented under the feature's options content, keeping its local layout, and
            // activated because the templates are inactive.
            var copy = Instantiate(template, feature.Options.transform, false);
            copy.SetActive(true);
            return copy;
        }

        // An area of the settings page at full height, starting at "left"; a width above 0 sets its width, 0 stretches it to the page's right edge
        RectTransform NewArea(string name, float left, float width)
        {
            var rect = (RectTransform)NewChild(transform, name).transform;
            rect.anchorMin = new Vector2(0f, 0f);
            // With left 0 and width 100 both anchors sit at the left and the right edge is at 100;
            // with left 250 and width 0 the right anchor is the page edge, so the area spans from
            // 250 to the right edge.
            rect.anchorMax = new Vector2(width > 0f ? 0f : 1f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            rect.offsetMin = new Vector2(left, 0f);
            rect.offsetMax = new Vector2(width > 0f ? left + width : 0f, 0f);
            return rect;
        }

        // A scrollable area; its scrollbar (a copy of the game's) runs along its right edge
        ScrollRect NewScrollArea(string name, float left, float width, Scrollbar scrollbarTemplate)
        {
            var rect = NewArea(name, left, width);
            // RectMask2D clips the rows that fall outside the area.
            var viewport = rect.gameObject.AddComponent<RectMask2D>();
            // A fully transparent image gives the area a graphic that receives pointer and wheel
            // input, including over the gaps between rows.
            rect.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0f); // invisible
            var scroll = rect.gameObject.AddComponent<ScrollRect>();
            scroll.horizontal = false; scroll.vertical = true; scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = RowSpacing; // the mouse wheel steps one row
            // The area is its own viewport.
            scroll.viewport = rect;

            if (scrollbarTemplate != null)
            {
                var scrollbar = Instantiate(scrollbarTemplate, rect, false);
                scrollbar.name = "Scrollbar";
                // The copied scrollbar's listeners are replaced; the ScrollRect drives it once
                // assigned.
                scrollbar.onValueChanged = new Scrollbar.ScrollEvent();
                scrollbar.direction = Scrollbar.Direction.BottomToTop;
                var scrollbarRect = (RectTransform)scrollbar.transform;
                scrollbarRect.anchorMin = new Vector2(1f, 0f); scrollbarRect.anchorMax = new Vector2(1f, 1f);
                scrollbarRect.pivot = new Vector2(1f, 0.5f);
                // Stretched along the right edge, ScrollbarWidth wide.
                scrollbarRect.sizeDelta = new Vector2(ScrollbarWidth, 0f);
                scrollbarRect.anchoredPosition = Vector2.zero;
                scrollbarRect.localScale = Vector3.one;
                scrollbar.gameObject.SetActive(true);
                scroll.verticalScrollbar = scrollbar;
                // AutoHide hides the bar while the content fits.
                scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
            }
            return scroll;
        }

        // The scrolled part, anchored to the top of its view
        static RectTransform NewContent(Transform parent, string name)
        {
            // Anchored across the top with zero height; callers set the height through sizeDelta.
            var rect = (RectTransform)NewChild(parent, name).transform;
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(1f, 1f);
            rect.pivot = new Vector2(0.5f, 1f);
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
            return rect;
        }

        static GameObject NewChild(Transform parent, string name)
        {
            // Fills its parent until the caller changes the anchors.
            var go = new GameObject(name, typeof(RectTransform));
            var rect = (RectTransform)go.transform;
            rect.SetParent(parent, false);
            rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero; rect.offsetMax = Vector2.zero;
            return go;
        }

        // A row below the top of its area ("rows" are stacked downward), at the left edge of its top
        static void Place(RectTransform rect, float y, float width, float height)
        {
            // Anchors and pivot at the top left, so y counts down from TopMargin: the third list
            // button, at index 2, sits 12 + 96 = 108 below the top.
            rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f); rect.pivot = new Vector2(0f, 1f);
            rect.sizeDelta = new Vector2(width, height);
            rect.anchoredPosition = new Vector2(0f, -(TopMargin + y));
            rect.localScale = Vector3.one;
        }

        static Range RangeFor(Feature feature, ConfigEntryBase entry)
        {
            // The order of choice is an entry in Ranges, then the config's float or int acceptable
            // range, then a fallback.
            if (Ranges.TryGetValue(feature.Slug + "/" + entry.Definition.Key.ToLowerInvariant(), out var range)) { return range; }
            // A float range of 0 to 1 gets a step of 0.01, which makes 100 steps.
            if (entry.Description.AcceptableValues is AcceptableValueRange<float> floats) { return new Range(floats.MinValue, floats.MaxValue, (floats.MaxValue - floats.MinValue) / 100f, null); }
            // Int ranges step by 1.
            if (entry.Description.AcceptableValues is AcceptableValueRange<int> ints) { return new Range(ints.MinValue, ints.MaxValue, 1f, null); }
            // The fallback maximum is four times the default's magnitude and at least 10: a
            // default of 5 gives 0..20 and a default of 1 gives 0..10. Floats step by 0.5 and ints
            // by 1.
            float max = Mathf.Max(ScrollbarWidth, Mathf.Abs(Convert.ToSingle(entry.DefaultValue, CultureInfo.InvariantCulture)) * 4f);
            Plugin.Log.LogWarning("[Settings] No slider range for option '" + entry.Definition + "'; using 0.." + max + ".");
            return new Range(0f, max, entry.SettingType == typeof(int) ? 1f : 0.5f, null);
        }

        // The number to the chosen step, with the option's unit
        static string FormatNumber(Range range, float value)
        {
            // One to four decimals for steps under 1, whole numbers otherwise; invariant culture
            // keeps a dot.
            var number = value.ToString(range.Step < 1f ? "0.0###" : "0", CultureInfo.InvariantCulture);
            // With a unit key, the number is passed to that unit's localized text; otherwise it is
            // shown bare.
            return range.UnitKey != null ? ModLocalization.Get(range.UnitKey, number) : number;
        }

        // A key's name as the modpack shows it, Unity's own otherwise
        public static string KeyName(KeyCode key)
        {
            // LeftAlt is looked up as qol_key_leftalt.
            var key2 = "qol_key_" + key.ToString().ToLowerInvariant();
            return ModLocalization.Has(key2) ? ModLocalization.Get(key2) : key.ToString();
        }

        /// <summary>
        /// For the slug fishing this is qol_cfg_fishing.
        /// </summary>
        static string TitleKey(Feature feature) => "qol_cfg_" + feature.Slug;

        /// <summary>
        /// Option keys are lower-cased: DropAllModifierKey in appliancecooking gives
        /// qol_cfg_appliancecooking_dropallmodifierkey.
        /// </summary>
        static string LabelKey(Feature feature, ConfigEntryBase entry) => "qol_cfg_" + feature.Slug + "_" + entry.Definition.Key.ToLowerInvariant();

        /// <summary>
        /// For example 3. Ore Reveal becomes orereveal, and a name without letters or digits gives
        /// an empty slug.
        /// </summary>
        static string Slug(string section) // the section name without its order number, lower case letters and digits only
        {
            var builder = new StringBuilder();
            var text = StripOrder(section);
            for (int i = 0; i < text.Length; i++)
            {
                var character = text[i];
                if (char.IsLetterOrDigit(character)) { builder.Append(char.ToLowerInvariant(character)); }
            }
            return builder.ToString();
        }

        static int SectionOrder(string section)
        {
            var dot = section.IndexOf('.');
            // 2.Fishing gives 2, while Fishing, .Fishing or a non-number before the first dot
            // gives int.MaxValue.
            return dot > 0 && int.TryParse(section.Substring(0, dot), NumberStyles.Integer, CultureInfo.InvariantCulture, out var order) ? order : int.MaxValue;
        }

        static string StripOrder(string section)
        {
            var dot = section.IndexOf('.');
            // Drops the number and its dot, then trims, so 2. Fishing gives Fishing; unnumbered
            // names are kept whole.
            return dot > 0 && SectionOrder(section) != int.MaxValue ? section.Substring(dot + 1).Trim() : section;
        }

        static string Humanize(string key)
        {
            var builder = new StringBuilder();
            for (int i = 0; i < key.Length; i++)
            {
                // A space goes before each capital that follows a non-capital: MapRevealRange
                // gives Map Reveal Range, while HPRegen stays HPRegen.
                if (i > 0 && char.IsUpper(key[i]) && !char.IsUpper(key[i - 1])) { builder.Append(' '); }
                builder.Append(key[i]);
            }
            // Each call logs a missing localization, since callers use it only when no localized
            // key is found.
            Plugin.Log.LogWarning("[Settings] No localization for option '" + key + "'.");
            return builder.ToString();
        }

        /// <summary>
        /// Options is the feature's content under the options viewport, and Button is its list
        /// button.
        /// </summary>
        sealed class Feature { public string Section; public string Slug; public Button Button; public GameObject Options; public List<ConfigEntryBase> Entries = new List<ConfigEntryBase>(); }
        /// <summary>
        /// The three controls taken from the Gameplay page; Stepper is the whole language row.
        /// </summary>
        sealed class ControlTemplates { public Toggle Toggle; public Slider Slider; public GameObject Stepper; }
    }
}
