/*
 * Adds an extra page to the game's settings window, built from copies of a vanilla tab button and
 * of the Gameplay page's toggle, slider and language picker. Install finds the tab bar, clones a
 * button and the Gameplay page, attaches this component to the clone and calls Build, which groups
 * the plugin's config entries by section into features and lays out one list button and one
 * options page per feature. The option controls never write to the config themselves: they store
 * values in _pending, and their redraw closures read pending-or-saved values through Value. The
 * tab bar's calls drive the rest: Initialize and OnBack drop pending values, OnTabOpen fits the
 * scroll areas and reselects, and OnOkAsync copies pending values into their entries and saves the
 * config file.
 */
using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Valheim.SettingsGui;

namespace ValheimPureQoLModPack.Utils
{
    // A tab of our own: one column listing one tab per feature, another showing the
    // options (and actions) of whichever is selected. It is built off a copy of the
    // vanilla settings tab, so every row is the game's own widget; our only code is the
    // layout and the wiring.
    public class ModSettingsTab : MonoBehaviour, ISettingsTab
    {
        // Sizes. The options column starts right after the list one; the rows and
        // their spacing mirror the vanilla settings pages.
        const float ListWidth = 220f;
        /// <summary>
        /// With ListSpacing this sets the feature list's pitch: each button sits 48 below the one
        /// before (42 + 6), which Build uses both to place the buttons and to size the list's
        /// content.
        /// </summary>
        const float ListButtonHeight = 42f;
        const float ListSpacing = 6f;
        /// <summary>
        /// The options area's left edge, 16 to the right of the 234-wide feature column that Build
        /// creates.
        /// </summary>
        const float OptionsLeft = 250f;
        /// <summary>
        /// The x at which every option's control starts; LayoutRow stretches the label back over
        /// the 330 to its left, less a 16 gap.
        /// </summary>
        const float LabelWidth = 330f;
        const float ControlWidth = 220f;
        /// <summary>
        /// RowHeight is a row's own height and RowSpacing the step from one row to the next, which
        /// leaves 6 between rows; RowSpacing also sets the scroll areas' wheel sensitivity.
        /// </summary>
        const float RowHeight = 34f;
        const float RowSpacing = 40f;
        /// <summary>
        /// TopMargin lies above the first row in both columns and BottomGap below the last options
        /// row; both count in the content heights the ScrollRects scroll over.
        /// </summary>
        const float TopMargin = 12f;
        const float BottomGap = 8f;
        /// <summary>
        /// Besides the scrollbar's width, LayoutRow uses this as the smallest size a label's font
        /// may shrink to.
        /// </summary>
        const float ScrollbarWidth = 10f;

        // Numeric ranges our config sets declare none for. The step is what each click
        // of the track moves; the unit, if any, is a localization key whose "{0}" takes
        // the number.
        struct Range
        {
            /// <summary>
            /// Step must be positive: AddSlider divides the span by it to count track positions,
            /// and the redraw divides by it again to map a value back to a position.
            /// </summary>
            public float Min, Max, Step;
            /// <summary>
            /// Null for plain numbers; FormatNumber then prints the number alone.
            /// </summary>
            public string UnitKey;

            public Range(float min, float max, float step, string unitKey)
            {
                Min = min;
                Max = max;
                Step = step;
                UnitKey = unitKey;
            }
        }

        // The keys a key is picked from when the option has no list of its own.
        static readonly KeyCode[] KeyChoices = new[]
        {
            KeyCode.None,
            KeyCode.Alpha1, KeyCode.Alpha2, KeyCode.Alpha3, KeyCode.Alpha4, KeyCode.Alpha5,
            KeyCode.Alpha6, KeyCode.Alpha7, KeyCode.Alpha8, KeyCode.Alpha9, KeyCode.Alpha0,
            KeyCode.F2, KeyCode.F3, KeyCode.F4, KeyCode.F5, KeyCode.F6, KeyCode.F7,
            KeyCode.F8, KeyCode.F9, KeyCode.F10, KeyCode.F11, KeyCode.F12,
            KeyCode.Tab, KeyCode.Z, KeyCode.X, KeyCode.C, KeyCode.V, KeyCode.B,
            KeyCode.LeftShift, KeyCode.LeftControl, KeyCode.LeftAlt, KeyCode.LeftWindows,
            KeyCode.Print
        };

        // Slider tracks: the range is the entry's own where it declares one and this
        // wherever it declares none.
        static readonly Dictionary<string, Range> Ranges = new Dictionary<string, Range>
        {
            { "hover/hoversize", new Range(128f, 1024f, 64f, "qol_unit_px") }
        };

        // Key options with a choice list of their own, by "feature/option".
        static readonly Dictionary<string, KeyCode[]> KeyChoiceOverrides = new Dictionary<string, KeyCode[]>();

        // An action row: a label and a button. Run gets a callback that refreshes the
        // button's state; Gap is extra space above the row and Shift moves a centred
        // row sideways.
        class ActionRow
        {
            /// <summary>
            /// Both are localization keys; LabelKey also names the row and, with "_desc" appended,
            /// gives the tooltip's description key.
            /// </summary>
            public string LabelKey;
            public string ButtonKey;
            public Action<Action> Run;
            /// <summary>
            /// Read by the refresh closure to set whether the button can be pressed; every plain
            /// button row calls it, while value and link rows never do.
            /// </summary>
            public Func<bool> Available;
            /// <summary>
            /// When set, the centred form shows the label followed by this text instead of a
            /// button; only AddCenteredAction reads Value and Link.
            /// </summary>
            public Func<string> Value;
            public bool Link;
            /// <summary>
            /// Gap is added to y before the row, so it pushes this row and every later one down;
            /// only centred rows apply Shift.
            /// </summary>
            public float Gap;
            public float Shift;
        }

        // Action rows, in tab order, for the features that have any.
        static readonly Dictionary<string, ActionRow[]> Actions = new Dictionary<string, ActionRow[]>
        {
            { "cheats", new[] { new ActionRow { LabelKey = "qol_cfg_cheats_clearcheatflag", ButtonKey = "qol_cheatflag_clear", Run = CheatFlag.AskClear, Available = CheatFlag.CanClear } } },
            { "about", new[]
                {
                    new ActionRow { LabelKey = "qol_cfg_about_version", Value = About.Version },
                    new ActionRow { LabelKey = "qol_cfg_about_author", Value = About.AuthorName },
                    new ActionRow { ButtonKey = "qol_cfg_about_contact", Link = true, Run = About.AskContact, Available = About.Always },
                    new ActionRow { ButtonKey = "qol_about_kofi", Link = true, Run = About.AskKofi, Available = About.Always },
                }
            },
        };

        // Each feature's header image.
        static readonly Dictionary<string, Func<Sprite>> HeaderImages = new Dictionary<string, Func<Sprite>>
        {
            { "about", () => ModAssets.Logo }
        };
        /// <summary>
        /// Build adds no header image at all when this is not positive; the image gets a square of
        /// this size.
        /// </summary>
        const float HeaderImageSize = 160f;

        /// <summary>
        /// The width of a centred value label; links and buttons use ControlWidth instead.
        /// </summary>
        const float CenteredWidth = 500f;
        /// <summary>
        /// Used twice: as the factor on a link's font size and as the grey level (0.8, 0.8, 0.8) of
        /// its idle colour.
        /// </summary>
        const float LinkTextScale = 0.8f;

        /// <summary>
        /// The list index last selected, kept so that OnTabOpen reopens the same feature.
        /// </summary>
        int _selected;
        ScrollRect _listScroll;
        ScrollRect _optionsScroll;
        GameObject _tooltip;
        RectTransform _tooltipBox;
        readonly List<Feature> _features = new List<Feature>();
        /// <summary>
        /// One closure per control that redraws it, plus the refresh closures of action buttons;
        /// ShowValues runs them in the order Build added them.
        /// </summary>
        readonly List<Action> _showValues = new List<Action>();
        /// <summary>
        /// Unsaved edits by entry; a second edit of the same option replaces the first. Values are
        /// kept in the entry's own type (AddSlider converts to int for int entries), so OnOkAsync
        /// can assign them back as they are.
        /// </summary>
        readonly Dictionary<ConfigEntryBase, object> _pending = new Dictionary<ConfigEntryBase, object>();

        // Adds the QoL tab: a copy of a vanilla tab button and a copy of the Gameplay
        // page, rebuilt with our own content.
        public static void Install(Settings settings)
        {
            // The tab bar is the first TabHandler, inactive ones included, whose tabs contain the
            // Gameplay page.
            var tabHandler = settings.GetComponentsInChildren<TabHandler>(true)
                .FirstOrDefault(h => h.m_tabs.Any(t => t.m_page != null && t.m_page.GetComponent<GameplaySettings>() != null));
            if (tabHandler == null)
            {
                Plugin.Log.LogWarning("[Settings] Settings tab bar not found; QoL tab not added.");
                return;
            }
            // A tab of ours already there must not be added a second time.
            if (tabHandler.m_tabs.Any(t => t.m_page != null && t.m_page.GetComponent<ModSettingsTab>() != null))
            {
                return;
            }
            // First cannot fail here, because the search above already found a tab with the
            // Gameplay page in this handler.
            var gameplayTab = tabHandler.m_tabs.First(t => t.m_page != null && t.m_page.GetComponent<GameplaySettings>() != null);
            // The template is the first tab button without a KeyHint child, so the copy does not
            // bring a controller hint of its own.
            var template = tabHandler.m_tabs.Select(t => t.m_button)
                .FirstOrDefault(b => b != null && b.transform.Find("KeyHint") == null);
            if (template == null)
            {
                Plugin.Log.LogWarning("[Settings] No settings tab button to copy; QoL tab not added.");
                return;
            }

            // Placed after the vanilla tab buttons.
            var button = CopyButton(template, template.transform.parent, "QoL", "$qol_settings_tab");
            button.transform.SetAsLastSibling();
            // The key hint of the last tab moves to ours, which is now the last one.
            var keyHint = tabHandler.m_tabs.Select(t => t.m_button).LastOrDefault(b => b != null)?.transform.Find("KeyHint");
            // m_tabs does not hold our tab yet, so this is the last vanilla button's hint; if that
            // button has none, our tab gets none.
            if (keyHint != null)
            {
                // Passing false keeps the hint's local position, so it sits on our button as it
                // sat on the old one.
                keyHint.SetParent(button.transform, false);
            }

            // A copy of the Gameplay page; it is made while that page is inactive, so
            // the copy's components do not wake up before they are replaced.
            var gameplay = gameplayTab.m_page.gameObject;
            // The Gameplay page's own active state is put back right after copying.
            var wasActive = gameplay.activeSelf;
            gameplay.SetActive(false);
            // The clone inherits the inactive state and is placed beside the Gameplay page under
            // the same parent.
            var page = Instantiate(gameplay, gameplay.transform.parent, false);
            gameplay.SetActive(wasActive);
            page.name = "QoL";
            // DestroyImmediate removes the vanilla page component before ours is added and before
            // the copy is ever active.
            DestroyImmediate(page.GetComponent<GameplaySettings>());

            // Build runs straight away, while the page is still inactive.
            var tab = page.AddComponent<ModSettingsTab>();
            // The game's own scrollbar, so the columns scroll like the other tabs do;
            // one outside our page is taken as the template.
            var scrollbarTemplate = settings.GetComponentsInChildren<Scrollbar>(true)
                .FirstOrDefault(b => !b.transform.IsChildOf(page.transform));
            // A null scrollbar template is allowed; the scroll areas are then made without bars.
            tab.Build(template, scrollbarTemplate);

            // Registered with the tab bar so it is selected like the vanilla tabs.
            tabHandler.m_tabs.Add(new TabHandler.Tab
            {
                m_button = button,
                m_page = (RectTransform)page.transform,
                m_default = false,
                m_onClick = new UnityEngine.Events.UnityEvent()
            });
        }

        /// <summary>
        /// The order matters: the templates must be taken before the vanilla list is destroyed,
        /// every row must exist before the single Localize pass resolves its "$" keys, and
        /// ShowValues and Select(0) come last so that the controls show the saved values and only
        /// the first feature's page is visible. Without templates Build stops before adding any
        /// scroll area.
        /// </summary>
        void Build(Button buttonTemplate, Scrollbar scrollbarTemplate)
        {
            var templates = TakeTemplates();
            if (templates == null)
            {
                return;
            }

            // The feature column: 234 wide from the page's left edge, holding buttons that are
            // ListWidth wide.
            _listScroll = NewScrollArea("Features", 0f, 234f, scrollbarTemplate);
            // The options column is a scroll area of its own too: a feature can run past
            // the window's height.
            _optionsScroll = NewScrollArea("Options", OptionsLeft, 0f, scrollbarTemplate);
            // The list has one content object of its own; the options area instead gets one
            // content per feature, which Select swaps in.
            var list = NewContent(_listScroll.viewport, "Content");
            _listScroll.content = list;

            foreach (var feature in ReadFeatures())
            {
                // Captured anew in each iteration, so each button's listener selects the index its
                // feature will have once it is added to _features below.
                var index = _features.Count;
                // A section without a translation shows its own name, without the order.
                string title = ModLocalization.Has(TitleKey(feature)) ? "$" + TitleKey(feature) : StripOrder(feature.Section);
                // The button's object is named after the feature's slug.
                feature.Button = CopyButton(buttonTemplate, list, feature.Slug, title);
                feature.Button.onClick.AddListener(() => Select(index));
                // Example: the third feature (index 2) sits 96 below the list's top margin, so its
                // top is at -108.
                Place((RectTransform)feature.Button.transform, index * (ListButtonHeight + ListSpacing), ListWidth, ListButtonHeight);

                ActionRow[] actions;
                var rows = Actions.TryGetValue(feature.Slug, out actions) ? actions : Array.Empty<ActionRow>();
                // Every feature's page is a child of the same viewport, and Select hides all but
                // the selected one.
                var optionsRoot = NewContent(_optionsScroll.viewport, feature.Slug);
                feature.Options = optionsRoot.gameObject;
                // A feature can open with an image. The rows below it move down by its
                // height.
                float y = HeaderImageSize > 0f && HeaderImages.TryGetValue(feature.Slug, out var image)
                    ? AddHeaderImage(optionsRoot, image()) : 0f;
                // Each option takes one RowSpacing slot whether or not AddOption built a control
                // for it. Example without an image: three options get y 0, 40 and 80, and y ends
                // at 120, giving a content height of 12 + 120 + 8 = 140.
                foreach (var entry in feature.Entries)
                {
                    AddOption(templates, feature, entry, y);
                    y += RowSpacing;
                }
                foreach (var action in rows)
                {
                    // The gap comes before the row's own slot, so it also moves every later row
                    // down.
                    y += action.Gap;
                    // A feature without options of its own shows its actions centred.
                    if (feature.Entries.Count == 0)
                    {
                        // A feature has no options only when the config has no entries in its
                        // section, as with the tabs ReadFeatures adds for slugs that have only
                        // actions.
                        AddCenteredAction(templates, buttonTemplate, feature, action, y);
                    }
                    else
                    {
                        // Options come first and the actions follow beneath them, in the same
                        // left-aligned row layout.
                        AddAction(templates, buttonTemplate, feature, action, y);
                    }
                    y += RowSpacing;
                }
                // The last row stays away from the window's bottom edge like the first
                // does from its top one.
                optionsRoot.sizeDelta = new Vector2(0f, TopMargin + y + BottomGap);
                // Added only once its page is built, so the index captured above matches its
                // position.
                _features.Add(feature);
            }
            // The list gets no bottom gap. Example: five features give a content height of 12 + 5
            // × 48 = 252.
            list.sizeDelta = new Vector2(0f, TopMargin + _features.Count * (ListButtonHeight + ListSpacing));

            // The templates are no longer needed.
            DestroyImmediate(templates.Toggle.gameObject);
            // Like the toggle above, the slider and picker templates sit directly under the page,
            // where TakeTemplates moved them.
            DestroyImmediate(templates.Slider.gameObject);
            DestroyImmediate(templates.Stepper);

            // Controller focus starts on the first feature.
            var group = GetComponent<UIGroupHandler>();
            // With no features, the default element is left as the copied page had it.
            if (group != null && _features.Count > 0)
            {
                group.m_defaultElement = _features[0].Button.gameObject;
            }
            // The tooltip's branch is raised only now, after the two scroll areas were added, so
            // that it draws over them.
            BringTooltipToFront();
            // Resolves every "$" text still under the page in one pass, such as the row labels
            // LayoutRow set.
            Localization.instance.Localize(transform);
            // Runs after Localize; the texts it writes are already translated through
            // ModLocalization.
            ShowValues();
            // With no features this does nothing, since Select ignores an index out of range.
            Select(0);
        }

        // The page's tooltip panel is raised above both columns; LateUpdate keeps it
        // inside the options area.
        void BringTooltipToFront()
        {
            // Only the first SettingsTooltip under the page that has a panel is used, and its
            // panel must lie inside this page for the climb below.
            var tooltip = GetComponentsInChildren<SettingsTooltip>(true)
                .FirstOrDefault(t => t.m_tooltip != null);
            if (tooltip == null || !tooltip.m_tooltip.transform.IsChildOf(transform))
            {
                return;
            }
            _tooltip = tooltip.m_tooltip;
            // LateUpdate measures the Background child when there is one, and the panel itself
            // otherwise.
            var background = global::Utils.FindChild(_tooltip.transform, "Background");
            _tooltipBox = background != null ? (RectTransform)background : (RectTransform)_tooltip.transform;
            var top = _tooltip.transform;
            // Climbs to the ancestor that is a direct child of the page; moving that ancestor
            // moves the whole branch the panel lives in.
            while (top.parent != transform)
            {
                top = top.parent;
            }
            // In Unity UI the last sibling draws last, so the branch is drawn over both scroll
            // areas.
            top.SetAsLastSibling();
        }

        void LateUpdate()
        {
            // Runs every frame after Update, but only while the panel is shown and the options
            // area exists.
            if (_tooltip == null || !_tooltip.activeInHierarchy || _optionsScroll == null)
            {
                return;
            }
            // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so [1] gives
            // the top and [0] the bottom.
            var box = new Vector3[4];
            var clip = new Vector3[4];
            _tooltipBox.GetWorldCorners(box);
            ((RectTransform)_optionsScroll.transform).GetWorldCorners(clip);
            // Shifted vertically, whole, back inside the options area.
            float overlap = box[1].y > clip[1].y ? clip[1].y - box[1].y
                          : box[0].y < clip[0].y ? clip[0].y - box[0].y : 0f;
            // The top is checked first. Example: a panel top at 520 with the area's top at 500
            // gives -20, moving the panel down by 20; the panel is never resized.
            if (overlap != 0f)
            {
                _tooltip.transform.position += new Vector3(0f, overlap, 0f);
            }
        }

        // Takes the vanilla page's toggle, slider and language picker out of it, for
        // copying, and removes the rest of its list. Returns null if the page does not
        // have them; our tab is then left empty.
        Templates TakeTemplates()
        {
            // Looked up by name on the copied page: each control is the first of its kind in the
            // list, and the picker is the list's child named Language.
            var list = base.transform.Find("List");
            var templates = new Templates
            {
                Toggle = list != null ? list.GetComponentsInChildren<Toggle>(true).FirstOrDefault() : null,
                Slider = list != null ? list.GetComponentsInChildren<Slider>(true).FirstOrDefault() : null,
                Stepper = list != null && list.Find("Language") != null ? list.Find("Language").gameObject : null
            };
            // If any is missing, nothing is moved or destroyed, and the log line says which were
            // found.
            if (templates.Toggle == null || templates.Slider == null || templates.Stepper == null)
            {
                Plugin.Log.LogWarning($"[Settings] Gameplay page controls not found (switch {templates.Toggle != null}, slider {templates.Slider != null}, picker {templates.Stepper != null}); QoL tab left empty.");
                return null;
            }
            foreach (var template in new[] { templates.Toggle.gameObject, templates.Slider.gameObject, templates.Stepper })
            {
                // Moved out of the list so they survive its destruction below, and kept inactive
                // so they never show; Copy activates each copy.
                template.transform.SetParent(base.transform, false);
                template.SetActive(false);
            }
            // The vanilla notes the templates carry: the cloud-storage warning (the
            // slider's) and the community translation credit (the language picker's).
            foreach (var note in new[] { templates.Slider.transform.Find("CloudStorageWarning"),
                                         templates.Stepper.transform.Find("CommunityTranslation") })
            {
                // Removed from the templates so that no copy carries these vanilla notes.
                if (note != null)
                {
                    DestroyImmediate(note.gameObject);
                }
            }
            // The rest of the vanilla list is destroyed along with everything it still holds.
            DestroyImmediate(list.gameObject);
            return templates;
        }

        // Groups the plugin's settings by their section, features ordered by the number
        // their section starts with.
        static IEnumerable<Feature> ReadFeatures()
        {
            // Pairs of sort key and feature, kept in first-seen order.
            var features = new List<KeyValuePair<int, Feature>>();
            // Iterating the ConfigFile yields each definition with its entry.
            foreach (var setting in Plugin.Instance.Config)
            {
                var section = setting.Key.Section;
                // Sections that differ only in order prefix, spaces, case or punctuation share a
                // slug and so merge into one feature, which keeps the first section's name and
                // number.
                var slug = Slug(section);
                // A linear search for each entry, over one feature per slug seen so far.
                var feature = features.Select(f => f.Value).FirstOrDefault(f => f.Slug == slug);
                if (feature == null)
                {
                    feature = new Feature { Section = section, Slug = slug };
                    // A section without a numeric "N." prefix gets int.MaxValue and sorts last.
                    features.Add(new KeyValuePair<int, Feature>(SectionOrder(section), feature));
                    if (!ModLocalization.Has(TitleKey(feature)))
                    {
                        Plugin.Log.LogWarning($"[Settings] No localization for settings section '{section}' ({TitleKey(feature)}).");
                    }
                }
                // Entries keep the config's order, which is the order of their rows.
                feature.Entries.Add(setting.Value);
            }
            // A feature with actions but no options of its own still gets a tab.
            foreach (var slug in Actions.Keys)
            {
                // A slug from Actions that a config section already covers keeps that section's
                // tab.
                if (!features.Any(f => f.Value.Slug == slug))
                {
                    var feature = new Feature { Section = slug, Slug = slug };
                    // The slug also serves as the section name, so StripOrder leaves it whole, and
                    // such tabs sort after every numbered one.
                    features.Add(new KeyValuePair<int, Feature>(int.MaxValue, feature));
                    if (!ModLocalization.Has(TitleKey(feature)))
                    {
                        Plugin.Log.LogWarning($"[Settings] No localization for settings section '{slug}' ({TitleKey(feature)}).");
                    }
                }
            }
            // LINQ's OrderBy is a stable sort, so features with the same number keep the order in
            // which they were first seen.
            return features.OrderBy(f => f.Key).Select(f => f.Value);
        }

        void AddOption(Templates templates, Feature feature, ConfigEntryBase entry, float y)
        {
            // KeyCode is tested before IsEnum because KeyCode is itself an enum; otherwise a key
            // option would get the enum picker listing every KeyCode value.
            var type = entry.SettingType;
            GameObject row = null;
            if (type == typeof(bool))
            {
                row = AddSwitch(templates.Toggle, feature, entry);
            }
            else if (type == typeof(float) || type == typeof(int))
            {
                // Both numeric types use the slider; AddSlider converts back to int for int
                // entries.
                row = AddSlider(templates.Slider, feature, entry);
            }
            else if (type == typeof(KeyCode))
            {
                row = AddKeyPicker(templates, feature, entry);
            }
            else if (type.IsEnum)
            {
                row = AddEnumPicker(templates, feature, entry);
            }
            else
            {
                // Other types get no row, yet Build still advances y, so their slot stays empty.
                Plugin.Log.LogWarning($"[Settings] No control for option '{entry.Definition}' of type {type.Name}.");
                return;
            }

            // The row is named after the option's key.
            row.name = entry.Definition.Key;
            var labelKey = LabelKey(feature, entry);
            // Without a translation the label is the key split into words, via Humanize.
            LayoutRow(row, y, ModLocalization.Has(labelKey) ? "$" + labelKey : Humanize(entry.Definition.Key));
            var tooltip = row.GetComponent<SettingsTooltip>();
            if (tooltip != null)
            {
                // Description keys extend the label key, e.g. qol_cfg_hover_hoversize_desc.
                var descriptionKey = labelKey + "_desc";
                if (ModLocalization.Has(descriptionKey))
                {
                    tooltip.SetTexts("$" + labelKey, "$" + descriptionKey);
                }
                else
                {
                    // The config's own description, as written there (English): better
                    // than nothing, and visibly untranslated.
                    tooltip.SetTexts("", entry.Description.Description);
                }
            }
        }

        // A row is the template laid out like a vanilla one: the control after the
        // label column, the label right-aligned before it.
        static void LayoutRow(GameObject row, float y, string labelText)
        {
            // Anchored to the page's top-left, with the pivot at the row's left middle, so y
            // measures down to the row's vertical centre. Example: y 40 puts the centre at -(12 +
            // 17 + 40) = -69.
            var rect = (RectTransform)row.transform;
            rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 0.5f);
            rect.anchoredPosition = new Vector2(LabelWidth, -(TopMargin + RowHeight / 2f + y));
            rect.localScale = Vector3.one;

            var labelTransform = row.transform.Find("Label");
            var label = labelTransform != null ? labelTransform.GetComponent<TMP_Text>() : null;
            if (label == null)
            {
                return;
            }
            var labelRect = label.rectTransform;
            // Anchored to the row's left edge with its pivot on its own right, the label extends
            // leftwards from 16 before the control, 314 wide and as tall as the row.
            labelRect.anchorMin = new Vector2(0f, 0f);
            labelRect.anchorMax = new Vector2(0f, 1f);
            labelRect.pivot = new Vector2(1f, 0.5f);
            labelRect.anchoredPosition = new Vector2(-16f, 0f);
            labelRect.sizeDelta = new Vector2(LabelWidth - 16f, 0f);
            label.alignment = TextAlignmentOptions.Right;
            label.textWrappingMode = TextWrappingModes.NoWrap;
            // Auto-sizing can only shrink the text: the largest size is the template's current
            // one, the smallest 10.
            label.enableAutoSizing = true;
            label.fontSizeMax = label.fontSize;
            label.fontSizeMin = ScrollbarWidth;
            // A "$" key stays as written until Localize runs over the page.
            label.text = labelText;
        }

        // A button row: a copy of the switch's frame hosting a copy of the button, with
        // the toggle it was copied from and its graphics removed.
        void AddAction(Templates templates, Button buttonTemplate, Feature feature, ActionRow action, float y)
        {
            // The toggle row is copied for its frame, label and tooltip trigger.
            var row = Copy(templates.Toggle.gameObject, feature);
            row.name = action.LabelKey;
            var toggle = row.GetComponent<Toggle>();
            // The toggle's graphics that are not its label: one on the row itself is
            // disabled (its object stays), the others are hidden.
            foreach (var graphic in new[] { toggle.targetGraphic, toggle.graphic })
            {
                // The label is skipped in case the toggle uses it as one of its graphics.
                if (graphic == null || graphic is TMP_Text)
                {
                    continue;
                }
                // Deactivating the row's own object would hide the whole row, so only that
                // component is switched off.
                if (graphic.gameObject == row)
                {
                    graphic.enabled = false;
                }
                else
                {
                    graphic.gameObject.SetActive(false);
                }
            }
            // Removing the toggle leaves the row with no toggle behaviour, while its label and
            // tooltip stay.
            DestroyImmediate(toggle);
            LayoutRow(row, y, "$" + action.LabelKey);

            // The button becomes a child of the row and takes the control's place at the row's
            // left edge, LabelWidth into the page.
            var button = CopyButton(buttonTemplate, row.transform, "Button", "$" + action.ButtonKey);
            var buttonRect = (RectTransform)button.transform;
            buttonRect.anchorMin = buttonRect.anchorMax = new Vector2(0f, 0.5f);
            buttonRect.pivot = new Vector2(0f, 0.5f);
            buttonRect.sizeDelta = new Vector2(ControlWidth, RowHeight);
            buttonRect.anchoredPosition = Vector2.zero;
            buttonRect.localScale = Vector3.one;
            // Automatic navigation lets controller focus reach the button from the rows around it.
            button.navigation = new Navigation { mode = Navigation.Mode.Automatic };

            // Evaluated on every ShowValues and whenever Run calls it back, so Available decides
            // when the button greys out.
            Action refresh = () => button.interactable = action.Available();
            button.onClick.AddListener(() => action.Run(refresh));
            _showValues.Add(refresh);

            var tooltip = row.GetComponent<SettingsTooltip>();
            if (tooltip != null)
            {
                // The copied tooltip trigger is tied to the new button in place of the removed
                // toggle, and its texts follow the action's label key.
                tooltip.m_selectableOverride = button;
                tooltip.SetTexts("$" + action.LabelKey, "$" + action.LabelKey + "_desc");
            }
        }

        // An action centred on the page: a label with the action's current value, a
        // text link, or a plain button.
        void AddCenteredAction(Templates templates, Button buttonTemplate, Feature feature, ActionRow action, float y)
        {
            RectTransform rect;
            // The form is chosen in this order: a Value function wins over Link, and Link over the
            // plain button.
            if (action.Value != null)
            {
                var text = NewCenteredText(templates, feature, action.LabelKey);
                // Without the toggle template's label the action is skipped, though Build still
                // counts its slot in y.
                if (text == null) { return; }
                // Recomputed on each ShowValues, so the text follows what the action reports at
                // that time, with the value drawn in white after the label.
                _showValues.Add(() => text.text = ModLocalization.Get(action.LabelKey) + "   <color=#FFFFFF>" + action.Value() + "</color>");
                rect = text.rectTransform;
                rect.sizeDelta = new Vector2(CenteredWidth, RowHeight);
            }
            else if (action.Link)
            {
                // A link: the button's text without the button, clickable where it
                // stands, dimmed until hovered or pressed.
                var text = NewCenteredText(templates, feature, action.ButtonKey);
                if (text == null) { return; }
                text.enableAutoSizing = false;
                // Auto-sizing is turned off so that the scaled font size holds.
                text.fontSize *= LinkTextScale;
                // NewCenteredText turns raycasts off; the link needs them back to receive clicks.
                text.raycastTarget = true;
                _showValues.Add(() => text.text = "<u>" + ModLocalization.Get(action.ButtonKey) + "</u>");
                var button = text.gameObject.AddComponent<Button>();
                button.targetGraphic = text;
                var colors = ColorBlock.defaultColorBlock;
                // Idle at 80% grey, white when highlighted, selected or pressed.
                colors.normalColor = new Color(LinkTextScale, LinkTextScale, LinkTextScale);
                colors.selectedColor = colors.pressedColor = colors.highlightedColor = Color.white;
                button.colors = colors;
                button.navigation = new Navigation { mode = Navigation.Mode.Automatic };
                // Run gets null here, so an action shown as a link must accept a missing refresh
                // callback.
                button.onClick.AddListener(() => action.Run(null));
                rect = text.rectTransform;
                rect.sizeDelta = new Vector2(ControlWidth, RowHeight);
            }
            else
            {
                // The game's button, centred, greyed out while the action is unavailable.
                var button = CopyButton(buttonTemplate, feature.Options.transform, action.LabelKey, "$" + action.ButtonKey);
                button.navigation = new Navigation { mode = Navigation.Mode.Automatic };
                // The same refresh scheme as AddAction: the button greys out whenever Available
                // returns false.
                Action refresh = () => button.interactable = action.Available();
                button.onClick.AddListener(() => action.Run(refresh));
                _showValues.Add(refresh);
                rect = (RectTransform)button.transform;
                rect.sizeDelta = new Vector2(ControlWidth, RowHeight);
                // A plain button has no tooltip trigger of its own, so one is copied from the
                // toggle template.
                var tooltip = CopyTooltip(templates, button.gameObject);
                if (tooltip != null)
                {
                    tooltip.m_selectableOverride = button;
                    // Both overrides point at the button itself, since no row frame surrounds it.
                    tooltip.m_positionOverride = rect;
                    tooltip.SetTexts("$" + action.LabelKey, "$" + action.LabelKey + "_desc");
                }
            }

            // Shared by all three forms: anchored at the page's top centre, moved right by a
            // positive Shift, and placed at y with LayoutRow's formula, so centred rows line up
            // with normal ones.
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 1f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = new Vector2(action.Shift, -(TopMargin + RowHeight / 2f + y));
            rect.localScale = Vector3.one;
        }

        static TMP_Text NewCenteredText(Templates templates, Feature feature, string name)
        {
            // The toggle template's label is copied so the text takes the vanilla font and style.
            var sourceLabelTransform = templates.Toggle.transform.Find("Label");
            var source = sourceLabelTransform != null ? sourceLabelTransform.GetComponent<TMP_Text>() : null;
            if (source == null) { return null; }
            var text = Instantiate(source, feature.Options.transform, false);
            text.name = name;
            // Left empty; ShowValues writes the text later.
            text.text = "";
            text.alignment = TextAlignmentOptions.Center;
            text.textWrappingMode = TextWrappingModes.NoWrap;
            // Plain text does not catch clicks; the link form turns this back on.
            text.raycastTarget = false;
            return text;
        }

        static float AddHeaderImage(RectTransform options, Sprite sprite)
        {
            // A null sprite takes no space, and the rows start at the top.
            if (sprite == null)
            {
                return 0f;
            }
            var image = NewChild(options, "Header").AddComponent<Image>();
            image.sprite = sprite;
            // A non-square sprite fits inside the 160 square without stretching.
            image.preserveAspect = true;
            image.raycastTarget = false;
            var rect = image.rectTransform;
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 1f);
            rect.pivot = new Vector2(0.5f, 1f);
            rect.sizeDelta = new Vector2(HeaderImageSize, HeaderImageSize);
            rect.anchoredPosition = new Vector2(0f, -TopMargin);
            // The image's height with the margins around it: the rows move down by it.
            return HeaderImageSize + TopMargin + BottomGap;
        }

        // The toggle copied, with its vanilla listeners removed and the value stored
        // here.
        GameObject AddSwitch(Toggle template, Feature feature, ConfigEntryBase entry)
        {
            var row = Copy(template.gameObject, feature);
            var toggle = row.GetComponent<Toggle>();
            // A new event object drops the vanilla listeners, so flipping the copy changes nothing
            // but _pending.
            toggle.onValueChanged = new Toggle.ToggleEvent();
            // Taken out of any toggle group the template belonged to, so it can be switched off
            // freely.
            toggle.group = null;
            toggle.navigation = new Navigation { mode = Navigation.Mode.Automatic };
            // The raw bool is stored, matching the entry's type.
            toggle.onValueChanged.AddListener(on => _pending[entry] = on);
            // Without notification the redraw does not fire the listener, so showing a value never
            // creates a pending change.
            _showValues.Add(() => toggle.SetIsOnWithoutNotify((bool)Value(entry)));
            return row;
        }

        // The slider copied: its track counts steps over the option's range, and its
        // value is shown as written.
        GameObject AddSlider(Slider template, Feature feature, ConfigEntryBase entry)
        {
            // The copy takes the control width and keeps the template's height.
            var row = Copy(template.gameObject, feature);
            ((RectTransform)row.transform).sizeDelta = new Vector2(ControlWidth, ((RectTransform)template.transform).sizeDelta.y);

            // Ranges is checked first, then the entry's declared range, then a guessed one.
            var range = RangeFor(feature, entry);
            // Example: 128 to 1024 in steps of 64 gives (1024 − 128) / 64 = 14 steps; a zero span
            // still gets 1.
            int steps = Mathf.Max(1, Mathf.RoundToInt((range.Max - range.Min) / range.Step));
            var slider = row.GetComponent<Slider>();
            slider.onValueChanged = new Slider.SliderEvent();
            slider.navigation = new Navigation { mode = Navigation.Mode.Automatic };
            // The slider runs over whole positions 0 to steps, and the option's value is worked
            // out from the position.
            slider.wholeNumbers = true;
            slider.minValue = 0f;
            slider.maxValue = steps;

            var valueTransform = row.transform.Find("Value");
            var valueText = valueTransform != null ? valueTransform.GetComponent<TMP_Text>() : null;
            if (valueText != null)
            {
                var valueRect = valueText.rectTransform;
                valueRect.anchorMin = valueRect.anchorMax = new Vector2(1f, 0.5f);
                valueRect.pivot = new Vector2(0f, 0.5f);
                // The value text is moved beyond the slider's right end, 14 past it, 90 by 20,
                // left-aligned.
                valueRect.anchoredPosition = new Vector2(14f, 0f);
                valueRect.sizeDelta = new Vector2(90f, 20f);
                valueText.alignment = TextAlignmentOptions.Left;
                valueText.textWrappingMode = TextWrappingModes.NoWrap;
            }

            slider.onValueChanged.AddListener(position =>
            {
                // Example: position 5 on the 128 to 1024 track gives 128 + 5 × 64 = 448.
                float value = range.Min + Mathf.Round(position) * range.Step;
                // An int entry gets an int, so the stored type matches the entry's.
                _pending[entry] = entry.SettingType == typeof(int) ? (object)Mathf.RoundToInt(value) : value;
                if (valueText != null)
                {
                    valueText.text = FormatNumber(range, value);
                }
            });
            _showValues.Add(() =>
            {
                // Convert takes either an int or a float value.
                float value = Convert.ToSingle(Value(entry), CultureInfo.InvariantCulture);
                // The inverse mapping, rounded and clamped to the track. Example: 450 gives (450 −
                // 128) / 64 ≈ 5.03, so position 5, while the text still reads 450; a value outside
                // the range puts the handle at the near end.
                slider.SetValueWithoutNotify(Mathf.Clamp(Mathf.Round((value - range.Min) / range.Step), 0, steps));
                if (valueText != null)
                {
                    valueText.text = FormatNumber(range, value);
                }
            });
            return row;
        }

        // A key option, shown with the vanilla picker's arrows.
        GameObject AddKeyPicker(Templates templates, Feature feature, ConfigEntryBase entry)
        {
            // Its own choices when the option has some written down, the common ones
            // otherwise, and the current one always among them.
            var choices = new List<KeyCode>(KeyChoiceOverrides.TryGetValue(feature.Slug + "/" + entry.Definition.Key.ToLowerInvariant(), out var own) ? own : KeyChoices);
            // The list is a copy, so adding to it never changes KeyChoices or an override list. A
            // saved key missing from it is added at the end, so the picker can show it and step on
            // from it.
            if (!choices.Contains((KeyCode)entry.BoxedValue))
            {
                choices.Add((KeyCode)entry.BoxedValue);
            }
            // Boxed as objects so AddPicker can compare them with Value, which holds boxed keys
            // too.
            return AddPicker(templates, feature, entry, choices.Cast<object>().ToList(), value => KeyName((KeyCode)value));
        }

        GameObject AddEnumPicker(Templates templates, Feature feature, ConfigEntryBase entry)
        {
            // Every value of the enum, in the order Enum.GetValues returns them.
            var values = System.Enum.GetValues(entry.SettingType).Cast<object>().ToList();
            return AddPicker(templates, feature, entry, values, value =>
            {
                // Value names are translated where a key exists for them.
                var key = LabelKey(feature, entry) + "_" + value.ToString().ToLowerInvariant();
                // Example: value Big of option Mode under slug hover looks for
                // qol_cfg_hover_mode_big.
                return ModLocalization.Has(key) ? ModLocalization.Get(key) : Humanize(value.ToString());
            });
        }

        // A copy of the vanilla language picker: two arrows and a centred value, here
        // showing the value's display name.
        GameObject AddPicker(Templates templates, Feature feature, ConfigEntryBase entry, List<object> choices, Func<object, string> name)
        {
            // Copied from the language row and resized to the control width and row height.
            var row = Copy(templates.Stepper, feature);
            var rowRect = (RectTransform)row.transform;
            rowRect.sizeDelta = new Vector2(ControlWidth, RowHeight);

            var stepper = row.transform.Find("Stepper");
            // Each part is looked up by path; a missing part is null and the code below skips it.
            var leftButton = stepper != null && stepper.Find("Left") != null ? stepper.Find("Left").GetComponent<Button>() : null;
            var rightButton = stepper != null && stepper.Find("Right") != null ? stepper.Find("Right").GetComponent<Button>() : null;
            var valueTransform = stepper != null ? stepper.Find("Value/Text") : null;
            var valueText = valueTransform != null ? valueTransform.GetComponent<TMP_Text>() : null;
            // The arrows are made square at the row's height.
            foreach (var arrow in new[] { leftButton, rightButton })
            {
                if (arrow == null)
                {
                    continue;
                }
                arrow.transform.GetComponent<RectTransform>().sizeDelta = new Vector2(RowHeight, RowHeight);
                // Their vanilla clicks change the game's language.
                arrow.onClick = new Button.ButtonClickedEvent();
                arrow.navigation = new Navigation { mode = Navigation.Mode.Automatic };
            }

            Action show = () =>
            {
                // The value shown is the caller's display name for the current pending-or-saved
                // value.
                if (valueText != null)
                {
                    valueText.text = name(Value(entry));
                }
            };
            Action<int> step = direction =>
            {
                // IndexOf finds the current value by equality with the boxed choices; a value not
                // among them counts as the first.
                int index = choices.IndexOf(Value(entry));
                // Wraps around at both ends. Example: with 5 choices, index 0 stepping by -1 gives
                // (0 − 1 + 5) % 5 = 4, the last choice.
                _pending[entry] = choices[((index < 0 ? 0 : index) + direction + choices.Count) % choices.Count];
                // Redrawn at once, since the change only reached _pending.
                show();
            };

            if (leftButton != null)
            {
                leftButton.onClick.AddListener(() => step(-1));
            }
            if (rightButton != null)
            {
                rightButton.onClick.AddListener(() => step(1));
            }
            // The same redraw also runs whenever ShowValues does.
            _showValues.Add(show);
            // The tooltip shows when the left arrow is selected and is placed against
            // the right one.
            var tooltip = CopyTooltip(templates, row);
            if (tooltip != null)
            {
                tooltip.m_selectableOverride = leftButton;
                if (rightButton != null)
                {
                    tooltip.m_positionOverride = (RectTransform)rightButton.transform;
                }
            }
            return row;
        }

        object Value(ConfigEntryBase entry)
        {
            // Every control's display reads through here, so an unsaved edit stays visible until
            // OK or Back.
            return _pending.TryGetValue(entry, out var value) ? value : entry.BoxedValue;
        }

        void Select(int index)
        {
            // Out-of-range indices, including every index when there are no features, change
            // nothing.
            if (index < 0 || index >= _features.Count)
            {
                return;
            }
            _selected = index;
            for (int i = 0; i < _features.Count; i++)
            {
                // Exactly one feature page is active, and its list button is the only one whose
                // Selected marker shows.
                _features[i].Options.SetActive(i == index);
                var selected = _features[i].Button.transform.Find("Selected");
                if (selected != null)
                {
                    selected.gameObject.SetActive(i == index);
                }
            }
            if (_optionsScroll != null)
            {
                // The one options ScrollRect is pointed at the page now shown, and 1 scrolls it to
                // the top.
                _optionsScroll.content = (RectTransform)_features[index].Options.transform;
                _optionsScroll.verticalNormalizedPosition = 1f;
            }
        }

        // The scroll areas stop above the given button, when it lies in the lower half
        // of the page.
        void FitAbove(Button button)
        {
            // With no button, the areas keep their bottom edges.
            if (button == null)
            {
                return;
            }
            var rect = (RectTransform)transform;
            var corners = new Vector3[4];
            ((RectTransform)button.transform).GetWorldCorners(corners);
            // corners[1] is the button's top-left, turned into the page's local space.
            var local = rect.InverseTransformPoint(corners[1]);
            // How far the button's top lies above the page's bottom edge.
            float above = local.y - rect.rect.yMin;
            // Example: a page 600 high and a button top 60 above its bottom give 68, leaving a gap
            // of 8; a button in the upper half, or below the page, gives 0 and the areas reach the
            // bottom.
            float limit = above > 0f && above < rect.rect.height * 0.5f ? above + 8f : 0f;
            foreach (var scroll in new[] { _listScroll, _optionsScroll })
            {
                if (scroll != null)
                {
                    var area = (RectTransform)scroll.transform;
                    // Only the bottom offset changes; the left offsets set by NewArea stay.
                    area.offsetMin = new Vector2(area.offsetMin.x, limit);
                }
            }
        }

        void ShowValues()
        {
            foreach (var show in _showValues)
            {
                show();
            }
        }

        // ISettingsTab: pending changes are dropped and the saved values shown.
        public void Initialize()
        {
            _pending.Clear();
            ShowValues();
        }

        public void Terminate()
        {
        }

        // The scroll areas are fitted only now, when the window's buttons are in place;
        // the selected feature is shown again.
        public void OnTabOpen(Button backButton, Button okButton)
        {
            // The OK button is used when there is one, the Back button otherwise.
            FitAbove(okButton != null ? okButton : backButton);
            // Redrawn from pending-or-saved values before the page shows.
            ShowValues();
            Select(_selected);
        }

        /// <summary>
        /// Every pending value is assigned to its entry before a single Save writes the file, and
        /// with nothing pending the file is not written. The callback runs in both cases, and may
        /// be null.
        /// </summary>
        public void OnOkAsync(OkActionCompletedHandler okActionCompletedCallback)
        {
            if (_pending.Count > 0)
            {
                foreach (var write in _pending)
                {
                    write.Key.BoxedValue = write.Value;
                }
                _pending.Clear();
                Plugin.Instance.Config.Save();
            }
            okActionCompletedCallback?.Invoke();
        }

        public void OnBack()
        {
            // Dropping the edits and redrawing makes the controls show the saved values again.
            _pending.Clear();
            ShowValues();
        }

        // Nothing of this page is synced between the peers.
        public event Action<string, int> SharedSettingChanged
        {
            // Handlers are neither stored nor ever raised.
            add { }
            remove { }
        }

        public void OnSharedSettingChanged(string setting, int value)
        {
        }

        // Copies one of the game's buttons: its listeners are dropped, every label gets
        // the given text and its "Selected" marker is hidden.
        static Button CopyButton(Button template, Transform parent, string name, string text)
        {
            // False keeps the template's local layout relative to the new parent.
            var button = Instantiate(template, parent, false);
            button.name = name;
            // A new event drops every listener of the template, so callers add only their own.
            button.onClick = new Button.ButtonClickedEvent();
            // Hidden texts are included, so every label of the button shows the same text.
            foreach (var label in button.GetComponentsInChildren<TMP_Text>(true))
            {
                label.text = text;
            }
            var selected = button.transform.Find("Selected");
            if (selected != null)
            {
                selected.gameObject.SetActive(false);
            }
            // Resolved at once: the tab button made by Install lies outside the page that Build
            // localizes.
            Localization.instance.Localize(button.transform);
            return button;
        }

        // A copy of the tooltip trigger the toggle template carries, on another control's
        // frame: its texts are set after.
        static SettingsTooltip CopyTooltip(Templates templates, GameObject target)
        {
            // Without a tooltip on the toggle template, no trigger is added.
            var source = templates.Toggle.GetComponent<SettingsTooltip>();
            if (source == null)
            {
                return null;
            }
            var tooltip = target.AddComponent<SettingsTooltip>();
            // Copies every instance field the reflection call returns, private ones included, so
            // the new trigger refers to the same panel and settings as the template's; reference
            // fields are shared, not cloned.
            foreach (var field in typeof(SettingsTooltip).GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic))
            {
                field.SetValue(tooltip, field.GetValue(source));
            }
            return tooltip;
        }

        // Copies a template under a feature's options and shows it.
        static GameObject Copy(GameObject template, Feature feature)
        {
            // Templates are kept inactive, so each copy is activated here.
            var copy = Instantiate(template, feature.Options.transform, false);
            copy.SetActive(true);
            return copy;
        }

        // An area over the full height of the page, from the given left edge; with no
        // width it runs to the page's right edge.
        RectTransform NewArea(string name, float left, float width)
        {
            var area = (RectTransform)NewChild(transform, name).transform;
            area.anchorMin = new Vector2(0f, 0f);
            // With a width, both horizontal anchors sit at the left edge and the right offset is
            // left + width; without one, the right anchor is the page's right edge. Example: the
            // options area runs from 250 to the right edge, the feature column from 0 to 234.
            area.anchorMax = new Vector2(width > 0f ? 0f : 1f, 1f);
            area.pivot = new Vector2(0f, 1f);
            area.offsetMin = new Vector2(left, 0f);
            area.offsetMax = new Vector2(width > 0f ? left + width : 0f, 0f);
            return area;
        }

        // An area plus its scroll: clipped to its own size by a rect mask, with a
        // transparent image so it can be dragged anywhere.
        ScrollRect NewScrollArea(string name, float left, float width, Scrollbar scrollbarTemplate)
        {
            var area = NewArea(name, left, width);
            // The mask is added on the area itself, so the viewport is the area's own rect.
            var viewport = area.gameObject.AddComponent<RectMask2D>().rectTransform;
            // A fully transparent image makes the whole area a raycast target, so empty space can
            // be dragged.
            viewport.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0f);
            var scroll = viewport.gameObject.AddComponent<ScrollRect>();
            scroll.horizontal = false;
            scroll.vertical = true;
            // Clamped stops at the ends without elastic overshoot.
            scroll.movementType = ScrollRect.MovementType.Clamped;
            // Wheel scrolling uses the row pitch as its sensitivity.
            scroll.scrollSensitivity = RowSpacing;
            scroll.viewport = viewport;
            // A copy of the game's scrollbar on the area's right edge, when a template
            // was found.
            if (scrollbarTemplate != null)
            {
                // Made a child of the viewport and set full height on its right edge,
                // ScrollbarWidth wide.
                var scrollbar = Instantiate(scrollbarTemplate, viewport, false);
                scrollbar.name = "Scrollbar";
                // The template's listeners are dropped; the ScrollRect drives this bar once it is
                // assigned below.
                scrollbar.onValueChanged = new Scrollbar.ScrollEvent();
                // Bottom-to-top matches the ScrollRect's vertical position, where 1 is the top.
                scrollbar.direction = Scrollbar.Direction.BottomToTop;
                var scrollbarRect = (RectTransform)scrollbar.transform;
                scrollbarRect.anchorMin = new Vector2(1f, 0f);
                scrollbarRect.anchorMax = new Vector2(1f, 1f);
                scrollbarRect.pivot = new Vector2(1f, 0.5f);
                scrollbarRect.sizeDelta = new Vector2(ScrollbarWidth, 0f);
                scrollbarRect.anchoredPosition = Vector2.zero;
                scrollbarRect.localScale = Vector3.one;
                scrollbar.gameObject.SetActive(true);
                scroll.verticalScrollbar = scrollbar;
                // Hidden while the content fits.
                scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
            }
            return scroll;
        }

        // A full-width content area anchored at the top: the rows are laid out inside
        // it.
        static RectTransform NewContent(Transform parent, string name)
        {
            var content = (RectTransform)NewChild(parent, name).transform;
            // Stretched across its parent and pinned to the top, with zero height until Build sets
            // sizeDelta.y to the rows' extent.
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = new Vector2(1f, 1f);
            content.pivot = new Vector2(0.5f, 1f);
            content.offsetMin = Vector2.zero;
            content.offsetMax = Vector2.zero;
            return content;
        }

        static GameObject NewChild(Transform parent, string name)
        {
            // Created with a RectTransform and filling its parent; callers reset the anchors they
            // need.
            var child = new GameObject(name, typeof(RectTransform));
            var rectTransform = (RectTransform)child.transform;
            rectTransform.SetParent(parent, false);
            rectTransform.anchorMin = Vector2.zero;
            rectTransform.anchorMax = Vector2.one;
            rectTransform.offsetMin = Vector2.zero;
            rectTransform.offsetMax = Vector2.zero;
            return child;
        }

        // The top-left corner of a row; y is the distance below the top.
        static void Place(RectTransform rect, float y, float width, float height)
        {
            // Example: the second list button (y 48) gets its top-left at (0, -60).
            rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            rect.sizeDelta = new Vector2(width, height);
            rect.anchoredPosition = new Vector2(0f, -(TopMargin + y));
            rect.localScale = Vector3.one;
        }

        static Range RangeFor(Feature feature, ConfigEntryBase entry)
        {
            // The override key is slug/option in lower case, the same form KeyChoiceOverrides
            // uses.
            var key = feature.Slug + "/" + entry.Definition.Key.ToLowerInvariant();
            if (Ranges.TryGetValue(key, out var range))
            {
                return range;
            }
            if (entry.Description.AcceptableValues is AcceptableValueRange<float> floatRange)
            {
                // A declared float range gets a hundred steps. Example: 0 to 2 steps by 0.02.
                return new Range(floatRange.MinValue, floatRange.MaxValue, (floatRange.MaxValue - floatRange.MinValue) / 100f, null);
            }
            if (entry.Description.AcceptableValues is AcceptableValueRange<int> intRange)
            {
                // A declared int range steps by one.
                return new Range(intRange.MinValue, intRange.MaxValue, 1f, null);
            }
            // The guess is four times the default's magnitude, at least 10. Example: a default of
            // 25 gives 0 to 100, and a default of 2 gives 0 to 10.
            float fallback = Mathf.Max(10f, Mathf.Abs(Convert.ToSingle(entry.DefaultValue, CultureInfo.InvariantCulture)) * 4f);
            Plugin.Log.LogWarning($"[Settings] No slider range for option '{entry.Definition}'; using 0..{fallback}.");
            // Int entries step by 1, float ones by 0.5.
            return new Range(0f, fallback, entry.SettingType == typeof(int) ? 1f : .5f, null);
        }

        static string FormatNumber(Range range, float value)
        {
            // Fractional steps show one to four decimals and whole steps none, both in invariant
            // culture. Example: 448 with unit key qol_unit_px becomes that translation with "448"
            // in place of its "{0}".
            string number = value.ToString(range.Step < 1f ? "0.0###" : "0", CultureInfo.InvariantCulture);
            return range.UnitKey == null ? number : ModLocalization.Get(range.UnitKey, number);
        }

        // A key's display name: its "qol_key_…" translation where one exists, its raw
        // name otherwise.
        public static string KeyName(KeyCode key)
        {
            // Example: KeyCode.LeftShift looks for qol_key_leftshift.
            var i18nKey = "qol_key_" + key.ToString().ToLowerInvariant();
            return ModLocalization.Has(i18nKey) ? ModLocalization.Get(i18nKey) : key.ToString();
        }

        static string TitleKey(Feature feature)
        {
            // Example: slug hover gives qol_cfg_hover; ReadFeatures and Build check it to log or
            // show section titles.
            return "qol_cfg_" + feature.Slug;
        }

        static string LabelKey(Feature feature, ConfigEntryBase entry)
        {
            // Example: option HoverSize under slug hover gives qol_cfg_hover_hoversize, which
            // description and enum value keys also extend.
            return "qol_cfg_" + feature.Slug + "_" + entry.Definition.Key.ToLowerInvariant();
        }

        // The section's own name without its "N." order prefix; its letters and digits,
        // lower-cased: the feature's page key.
        static string Slug(string section)
        {
            // Example: "3. Auto Repair!" becomes "autorepair": the prefix goes first, then spaces
            // and punctuation, and the rest is lower-cased.
            var slug = new StringBuilder();
            var name = StripOrder(section);
            foreach (char c in name)
            {
                if (char.IsLetterOrDigit(c))
                {
                    slug.Append(char.ToLowerInvariant(c));
                }
            }
            return slug.ToString();
        }

        static int SectionOrder(string section)
        {
            // The prefix counts only if the dot is not first and everything before it parses as an
            // integer. Example: "12. Map" gives 12, while "Map", ".Map" and "v1.2" give
            // int.MaxValue.
            var dot = section.IndexOf('.');
            return dot > 0 && int.TryParse(section.Substring(0, dot), NumberStyles.Integer, CultureInfo.InvariantCulture, out var order)
                ? order : int.MaxValue;
        }

        static string StripOrder(string section)
        {
            var dot = section.IndexOf('.');
            // The text after the first dot is kept, trimmed, only when SectionOrder found a
            // number, so "v1.2 Tools" stays whole.
            return dot > 0 && SectionOrder(section) != int.MaxValue ? section.Substring(dot + 1).Trim() : section;
        }

        // No name written: the key, cut where it is capitalized and read with spaces.
        static string Humanize(string key)
        {
            var text = new StringBuilder();
            // A space goes before each capital that follows a non-capital. Example: "HoverSize"
            // becomes "Hover Size", while "UIScale" stays as it is.
            for (int i = 0; i < key.Length; i++)
            {
                if (i > 0 && char.IsUpper(key[i]) && !char.IsUpper(key[i - 1]))
                {
                    text.Append(' ');
                }
                text.Append(key[i]);
            }
            // Logged on every call, so an untranslated enum value name logs again each time its
            // picker is redrawn.
            Plugin.Log.LogWarning($"[Settings] No localization for option '{key}'.");
            return text.ToString();
        }

        // The settings a feature owns, by the key their page is found under.
        class Feature
        {
            /// <summary>
            /// Section is the config's section text as first seen; Slug is the key used for the
            /// localization, Ranges and Actions lookups.
            /// </summary>
            public string Section;
            public string Slug;
            /// <summary>
            /// The feature's button in the list column.
            /// </summary>
            public Button Button;
            // This feature's page of options.
            public GameObject Options;
            /// <summary>
            /// This section's config entries in config order; empty for features that have only
            /// actions.
            /// </summary>
            public List<ConfigEntryBase> Entries = new List<ConfigEntryBase>();
        }

        // The vanilla controls, taken out of the page they live on to be copied.
        class Templates
        {
            public Toggle Toggle;
            public Slider Slider;
            /// <summary>
            /// The language row as a whole object, since its arrows and value text are found by
            /// path under it.
            /// </summary>
            public GameObject Stepper;
        }
    }
}
