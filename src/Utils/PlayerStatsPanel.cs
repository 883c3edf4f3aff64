/*
 * Adds a Stats button beside the inventory's Skills button and a Stats dialog cloned from the
 * Skills dialog, whose rows are filled from PlayerStats.Sections. Create builds both clones; the
 * button's click calls Open, and while the dialog is open Tick redraws it at most once per
 * RefreshInterval. Refresh lays rows out top to bottom, reusing pooled rows by index and hiding
 * the surplus. For each row it records a click action, so headings fold sections and expandable
 * stats show their breakdown. The static state describes one panel at a time, and SetShown swaps
 * the neighbouring buttons between their vanilla and respaced positions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimPureQoLModPack.Utils;

public static class PlayerStatsPanel
{
    /// <summary>
    /// Seconds of unscaled time between automatic redraws in Tick; a row click redraws at once
    /// through OnRowClicked.
    /// </summary>
    private const float RefreshInterval = 1f;
    /// <summary>
    /// Extra gap before each section after the first, as a fraction of the row spacing: with a
    /// spacing of 30 the gap is 12.
    /// </summary>
    private const float SectionGap = 0.4f;
    private const float MinLabelSize = 12f;
    /// <summary>
    /// Label left offset; detail rows add DetailIndent, so a detail label starts at 66 and its icon
    /// frame shifts right by 28.
    /// </summary>
    private const float LabelLeft = 38f;
    /// <summary>
    /// The value text is a 90-wide box anchored to the right edge, 6 in from it; the 100 right
    /// offset FillRow gives non-note labels keeps them clear of this 96-wide strip.
    /// </summary>
    private const float ValueWidth = 90f;
    private const float ValueRightMargin = 6f;
    private const float DetailIndent = 28f;

    // Parts of the source rows that only a skill uses.
    private static readonly string[] SkillOnlyParts =
        { "bonustext", "levelbar_total", "levelbar", "currentlevel" };

    // Font size per kind, so the different kinds keep their place in the hierarchy.
    private static readonly Dictionary<RowKind, float> LabelSize = new()
    {
        [RowKind.Heading] = 24f,
        [RowKind.Stat] = 20f,
        [RowKind.Detail] = 18f,
        [RowKind.Note] = 16f,
    };

    /// <summary>
    /// Stays null when the dialog or the Skills button could not be found; SetShown and ApplyOffset
    /// then do nothing.
    /// </summary>
    private static GameObject _button;
    /// <summary>
    /// Position computed by Place without the configured offset, so ApplyOffset can apply a changed
    /// offset without drift.
    /// </summary>
    private static Vector2 _buttonHome;
    /// <summary>
    /// Neighbour buttons with their original positions and with the respaced positions from Place;
    /// SetShown writes one set or the other back.
    /// </summary>
    private static readonly List<KeyValuePair<RectTransform, Vector2>> RowVanilla = new();
    private static readonly List<KeyValuePair<RectTransform, Vector2>> RowSpaced = new();
    /// <summary>
    /// Images of the cloned button that make up the Skills icon rather than the shared frame;
    /// SetButtonIcon repaints these.
    /// </summary>
    private static List<Image> _buttonIcons;
    /// <summary>
    /// Becomes true only once an icon was applied; while no sprite is available it stays false, so
    /// a later SetButtonIcon call can retry.
    /// </summary>
    private static bool _iconSet;
    private static GameObject _dialog;
    /// <summary>
    /// SkillsDialog of the clone, used for its layout fields: list root, element prefab, spacing,
    /// base list size and tooltip anchor.
    /// </summary>
    private static SkillsDialog _layout;
    /// <summary>
    /// Pooled rows in display order; RowAt grows the list and Refresh hides the entries it did not
    /// use.
    /// </summary>
    private static readonly List<GameObject> Rows = new();
    /// <summary>
    /// Rows are reused for different content, so Refresh sets or removes a row's entry each time it
    /// fills that row.
    /// </summary>
    private static readonly Dictionary<GameObject, Action> RowClick = new();
    /// <summary>
    /// Open breakdowns and folded sections, keyed by their definitions so the state survives
    /// redraws.
    /// </summary>
    private static readonly HashSet<StatDefinition> Expanded = new();
    private static readonly HashSet<StatSection> Collapsed = new();
    /// <summary>
    /// Per row, the images shown only when the row has a sprite. The icon frame is stored with its
    /// base position, so the detail indent is added to that base and does not accumulate.
    /// </summary>
    private static readonly Dictionary<GameObject, List<GameObject>> IconParts = new();
    private static readonly Dictionary<GameObject, KeyValuePair<RectTransform, Vector2>> IconFrame = new();

    // The labels of each kind, so they can share one size after fitting.
    private static readonly Dictionary<RowKind, List<TMP_Text>> LabelsByKind = new();
    /// <summary>
    /// Whether the prefab's name text auto-sizes; MatchTextSize only matches sizes when it does.
    /// </summary>
    private static bool _labelAutoSizes;
    private static float _nextRefresh;

    public static Sprite SkillsIcon { get; private set; }

    public static bool IsOpen => _dialog != null && _dialog.activeSelf;

    /// <summary>
    /// Call this before the other members: it empties the per-row maps of any earlier dialog, and
    /// CreateDialog sets _layout, which NewRow needs. The button is made only when the dialog
    /// exists.
    /// </summary>
    public static void Create(InventoryGui gui)
    {
        Rows.Clear();
        RowClick.Clear();
        IconParts.Clear();
        IconFrame.Clear();
        _dialog = CreateDialog(gui);
        _button = _dialog != null ? CreateButton(gui) : null;
    }

    /// <summary>
    /// Showing the button moves the neighbours to their respaced slots; hiding it restores the
    /// vanilla slots and closes the dialog. A call with the current state returns early.
    /// </summary>
    public static void SetShown(bool shown)
    {
        if (_button == null)
            return;
        if (_button.activeSelf == shown)
            return;
        _button.SetActive(shown);
        ApplyOffset();
        foreach (var slot in shown ? RowSpaced : RowVanilla)
            if (slot.Key != null)
                slot.Key.anchoredPosition = slot.Value;
        if (!shown)
            Close();
    }

    /// <summary>
    /// Reads the configured offset on each call, so a home of (300, 0) with an offset of (5, -2)
    /// puts the button at (305, -2).
    /// </summary>
    public static void ApplyOffset()
    {
        if (_button == null)
            return;
        ((RectTransform)_button.transform).anchoredPosition =
            _buttonHome + new Vector2(Plugin.PlayerStatsButtonOffsetX.Value, Plugin.PlayerStatsButtonOffsetY.Value);
    }

    public static void Open()
    {
        var gui = InventoryGui.instance;
        var player = Player.m_localPlayer;
        if (gui == null || player == null || _dialog == null)
            return;

        // The Skills, texts, trophies and achievements panels are hidden first, so the Stats
        // dialog is the only one of them shown.
        gui.m_skillsDialog.gameObject.SetActive(false);
        gui.m_textsDialog.gameObject.SetActive(false);
        gui.m_trophiesPanel.SetActive(false);
        if (gui.m_achievementsPanel.gameObject.activeSelf)
            gui.OnCloseAchievements();
        // Group index 2 is used only when the array has more than two entries, which keeps the
        // index in range.
        if (gui.m_uiGroups.Length > 2)
            gui.SetActiveGroup(gui.m_uiGroups[2], true);

        _dialog.SetActive(true);
        // Draws at once instead of waiting for Tick.
        Refresh(player);
    }

    public static void Close()
    {
        if (_dialog != null)
            _dialog.SetActive(false);
    }

    public static void Tick()
    {
        // Uses unscaled time, so the interval is counted even when the game's time scale is zero.
        if (!IsOpen || Time.unscaledTime < _nextRefresh)
            return;
        Refresh(Player.m_localPlayer);
    }

    /// <summary>
    /// Walks sections and stats in order, giving each row the next pooled row and a running y that
    /// grows by one spacing per row. Example: two sections, each a heading plus two stats, with
    /// spacing 30: 6 rows times 30 plus one gap of 12 gives a y of 192.
    /// </summary>
    private static void Refresh(Player player)
    {
        if (player == null || _layout == null)
            return;
        // The timer restarts on every redraw, click redraws included, so Tick waits a full
        // interval after each.
        _nextRefresh = Time.unscaledTime + RefreshInterval;

        // The label lists are rebuilt from the rows filled in this pass.
        foreach (var labels in LabelsByKind.Values)
            labels.Clear();

        var row = 0;
        var y = 0f;
        for (var section = 0; section < PlayerStats.Sections.Count; section++)
        {
            var page = PlayerStats.Sections[section];
            if (section > 0)
                y += _layout.m_spacing * SectionGap;

            // A folded section still draws its heading, marked with +, but none of its stats.
            var hidden = Collapsed.Contains(page);
            var heading = RowAt(row++);
            FillRow(heading, y, RowKind.Heading,
                $"<color=orange>{(hidden ? "+ " : "- ")}{ModLocalization.Get(page.TitleKey)}</color>", "", null, null);
            RowClick[heading] = () => Toggle(Collapsed, page);
            y += _layout.m_spacing;
            if (hidden)
                continue;

            // A section whose HasData returns false shows one note row in place of its stats; a
            // null HasData counts as having data.
            if (page.HasData != null && !page.HasData(player))
            {
                var note = RowAt(row++);
                FillRow(note, y, RowKind.Note, ModLocalization.Get(page.EmptyKey), "", null, null);
                // Notes take no click; the stale action is removed because this pooled row may
                // have been a heading or stat in an earlier pass.
                RowClick.Remove(note);
                y += _layout.m_spacing;
                continue;
            }

            foreach (var stat in page.Stats)
            {
                // AlwaysExpanded stats show their breakdown with no +/- marker and no click
                // action; other stats with a breakdown toggle when clicked.
                var expandable = stat.Breakdown != null && !stat.AlwaysExpanded;
                var open = stat.Breakdown != null && (stat.AlwaysExpanded || Expanded.Contains(stat));
                var label = ModLocalization.Get(stat.LabelKey);
                if (expandable)
                    label = (open ? "- " : "+ ") + label;
                var description = string.IsNullOrEmpty(stat.DescriptionKey) ? null : ModLocalization.Get(stat.DescriptionKey);
                var statRow = RowAt(row++);
                FillRow(statRow, y, RowKind.Stat, label, stat.Value(player), stat.Icon?.Invoke(), description);
                if (expandable)
                    RowClick[statRow] = () => Toggle(Expanded, stat);
                else
                    RowClick.Remove(statRow);
                y += _layout.m_spacing;
                if (!open)
                    continue;

                // An empty breakdown still gets one detail row, labelled from BreakdownEmptyKey
                // and with no value.
                var entries = stat.Breakdown(player).ToList();
                if (entries.Count == 0)
                    entries.Add(new StatEntry { Label = ModLocalization.Get(stat.BreakdownEmptyKey), Value = "" });
                foreach (var entry in entries)
                {
                    var detail = RowAt(row++);
                    FillRow(detail, y, RowKind.Detail, entry.Label, entry.Value, entry.Icon, null);
                    RowClick.Remove(detail);
                    y += _layout.m_spacing;
                }
            }
        }

        // Rows left over from a longer earlier layout are hidden, not destroyed, so they can be
        // reused.
        for (var i = row; i < Rows.Count; i++)
            Rows[i].SetActive(false);

        foreach (var group in LabelsByKind)
            MatchTextSize(group.Key, group.Value);

        // The list height never drops below its base size; it grows to y when the rows reach
        // further.
        _layout.m_listRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, Mathf.Max(_layout.m_baseListSize, y));
    }

    // Auto-size fits each string to its own width, so one pass per kind matches
    // the sizes up after the strings have been placed.
    private static void MatchTextSize(RowKind kind, List<TMP_Text> labels)
    {
        // Each label is auto-sized between 12 and its kind's size with wrapping off. Every label
        // of that kind then takes the smallest result, so sizes 20, 17 and 19 all become 17.
        if (!_labelAutoSizes || labels.Count == 0)
            return;
        foreach (var label in labels)
        {
            label.textWrappingMode = TextWrappingModes.NoWrap;
            label.fontSizeMin = MinLabelSize;
            label.fontSizeMax = LabelSize[kind];
            label.enableAutoSizing = true;
            // Forces the mesh update so the auto-sized fontSize can be read right away.
            label.ForceMeshUpdate(false);
        }
        var size = labels.Min(label => label.fontSize);
        foreach (var label in labels)
        {
            // Auto-sizing is turned off so the shared size stays fixed until the next redraw.
            label.enableAutoSizing = false;
            label.fontSize = size;
        }
    }

    private static GameObject RowAt(int index)
    {
        // Refresh asks for indices in sequence, so each call there adds at most one row.
        while (Rows.Count <= index)
            Rows.Add(NewRow());
        return Rows[index];
    }

    private static void OnRowClicked(GameObject row)
    {
        // Rows with no entry do nothing; after an action the panel is redrawn at once to show the
        // new state.
        if (!RowClick.TryGetValue(row, out var click))
            return;
        click();
        Refresh(Player.m_localPlayer);
    }

    private static void Toggle<T>(HashSet<T> set, T item)
    {
        // Remove returns false when the item was absent, so one call flips membership either way.
        if (!set.Remove(item))
            set.Add(item);
    }

    // A row is cloned from the Skills dialog's element: the skill name keeps the
    // label, the level text keeps the value and the skill icon keeps the icon.
    private static GameObject NewRow()
    {
        var row = UnityEngine.Object.Instantiate(_layout.m_elementPrefab, Vector3.zero, Quaternion.identity, _layout.m_listRoot);
        // Rows is empty only for the first row made after each Create, so only that row's
        // structure is logged.
        if (Rows.Count == 0)
            LogStructure(row);

        // The level text moves to the row itself and the skill-only parts are hidden.
        var label = FindText(row, "name");
        // Read from each fresh clone before MatchTextSize changes any flag, so it reflects the
        // prefab's setting.
        _labelAutoSizes = label != null && label.enableAutoSizing;
        var levelText = global::Utils.FindChild(row.transform, "leveltext");
        // The level text is reparented before the skill-only parts are hidden, so it stays visible
        // even if it sat under one of them.
        if (levelText != null)
            levelText.SetParent(row.transform);
        foreach (var part in SkillOnlyParts)
        {
            var transform = global::Utils.FindChild(row.transform, part);
            if (transform != null)
                transform.gameObject.SetActive(false);
        }

        // The label stretches over the whole row; its offsets are set per row kind.
        if (label != null)
        {
            label.rectTransform.anchorMin = new Vector2(0f, 0f);
            label.rectTransform.anchorMax = new Vector2(1f, 1f);
        }
        var value = FindText(row, "leveltext");
        if (value != null)
        {
            var rt = value.rectTransform;
            rt.anchorMin = new Vector2(1f, 0f);
            rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(1f, 0.5f);
            rt.sizeDelta = new Vector2(ValueWidth, 0f);
            rt.anchoredPosition = new Vector2(-ValueRightMargin, 0f);
            value.alignment = TextAlignmentOptions.Right;
            value.textWrappingMode = TextWrappingModes.NoWrap;
            value.overflowMode = TextOverflowModes.Overflow;
        }
        IconParts[row] = FindIconParts(row);
        var icon = global::Utils.FindChild(row.transform, "icon");
        if (icon != null)
        {
            // When the icon sits in a container other than the row, that container is moved for
            // indents, so the framed icon shifts as one piece.
            var frame = (RectTransform)(icon.parent != row.transform ? icon.parent : icon);
            IconFrame[row] = new KeyValuePair<RectTransform, Vector2>(frame, frame.anchoredPosition);
        }

        var button = row.GetComponent<Button>();
        if (button == null)
            button = row.AddComponent<Button>();
        // A fresh event drops the prefab's listeners; the closure captures this row, so a click
        // looks up its own RowClick entry.
        button.onClick = new Button.ButtonClickedEvent();
        button.onClick.AddListener(() => OnRowClicked(row));
        return row;
    }

    private static void FillRow(GameObject row, float y, RowKind kind, string label, string value, Sprite sprite, string description)
    {
        row.SetActive(true);
        var rt = (RectTransform)row.transform;
        rt.localScale = Vector3.one;
        // Rows hang from the top: y grows downward, so the row is placed at -y.
        rt.anchoredPosition = new Vector2(0f, -y);

        var indent = kind == RowKind.Detail ? DetailIndent : 0f;
        if (IconFrame.TryGetValue(row, out var frame))
            frame.Key.anchoredPosition = frame.Value + new Vector2(indent, 0f);
        var iconTransform = global::Utils.FindChild(row.transform, "icon");
        var icon = iconTransform != null ? iconTransform.GetComponent<Image>() : null;
        if (icon != null)
        {
            icon.sprite = sprite;
            // With no sprite the icon and its surrounding parts are hidden, and no empty image is
            // drawn.
            icon.enabled = sprite != null;
        }
        if (IconParts.TryGetValue(row, out var parts))
            foreach (var part in parts)
                part.SetActive(sprite != null);

        var nameText = FindText(row, "name");
        if (nameText != null)
        {
            // Notes have no value, so they stretch almost to the right edge; other labels stop 100
            // short to leave room for the value column.
            var right = kind == RowKind.Note ? 6f : 100f;
            nameText.rectTransform.offsetMin = new Vector2(LabelLeft + indent, 0f);
            nameText.rectTransform.offsetMax = new Vector2(-right, 0f);
            nameText.text = label;
            if (!LabelsByKind.TryGetValue(kind, out var labels))
                LabelsByKind[kind] = labels = new List<TMP_Text>();
            labels.Add(nameText);
        }
        var levelText = FindText(row, "leveltext");
        if (levelText != null)
            levelText.text = value;
        var hint = FindText(row, "description");
        if (hint != null)
            hint.text = description ?? "";
        var tooltip = row.GetComponentInChildren<UITooltip>();
        if (tooltip != null)
            tooltip.Set("", description ?? "", _layout.m_tooltipAnchor, new Vector2(0f, Math.Min(255f, rt.localPosition.y + 10f)));
    }

    // The images around the icon, no larger than 1.6 times it, are shown only
    // when the row has a sprite.
    private static List<GameObject> FindIconParts(GameObject row)
    {
        var parts = new List<GameObject>();
        // A row with no icon, or one whose icon is not a RectTransform, yields an empty list.
        if (global::Utils.FindChild(row.transform, "icon") is not RectTransform source)
            return parts;
        var sourceCenter = source.TransformPoint(source.rect.center);
        foreach (var image in row.GetComponentsInChildren<Image>(true))
        {
            var rect = image.rectTransform;
            if (image.gameObject == row || rect == source)
                continue;
            // An image counts when it is at most 1.6 times the icon in each dimension and covers
            // the icon's centre. For a 32 by 32 icon, a 48 by 48 backdrop qualifies, while a
            // 60-wide one does not.
            if (rect.rect.width <= source.rect.width * 1.6f && rect.rect.height <= source.rect.height * 1.6f
                && rect.rect.Contains(rect.InverseTransformPoint(sourceCenter)))
                parts.Add(image.gameObject);
        }
        return parts;
    }

    private static void LogStructure(GameObject row)
    {
        // Logs every descendant's path, active flag, size and position, plus image or text
        // settings where present.
        foreach (var rt in row.GetComponentsInChildren<RectTransform>(true))
        {
            var line = $"[PlayerStats] Row part '{PathOf(rt, row.transform.parent)}': " +
                       $"active {rt.gameObject.activeSelf}, size {rt.rect.size}, pos {rt.anchoredPosition}";
            var image = rt.GetComponent<Image>();
            if (image != null)
                line += $", image '{(image.sprite != null ? image.sprite.name : "none")}' {image.color}";
            var text = rt.GetComponent<TMP_Text>();
            if (text != null)
                line += $", text size {text.fontSize} auto {text.enableAutoSizing} ({text.fontSizeMin}-{text.fontSizeMax}) wrap {text.textWrappingMode}";
            Plugin.Log.LogInfo(line);
        }
    }

    private static TMP_Text FindText(GameObject row, string childName)
    {
        var child = global::Utils.FindChild(row.transform, childName);
        return child != null ? child.GetComponent<TMP_Text>() : null;
    }

    // Cloned from the Skills dialog so the text rendering matches; its old
    // skill rows are removed and the element prefab is kept for new rows.
    private static GameObject CreateDialog(InventoryGui gui)
    {
        var source = gui.m_skillsDialog;
        if (source == null)
        {
            Plugin.Log.LogWarning("[PlayerStats] Skills dialog not found; skipping Stats panel.");
            return null;
        }

        // The clone shares the Skills dialog's parent and starts hidden.
        var dialog = UnityEngine.Object.Instantiate(source.gameObject, source.transform.parent, false);
        dialog.name = "PlayerStatsDialog";
        dialog.SetActive(false);
        _layout = dialog.GetComponent<SkillsDialog>();
        // The component is disabled; only its fields are read for layout.
        _layout.enabled = false;

        // Everything under the list root except the element prefab is destroyed, so only rows made
        // by NewRow appear.
        foreach (Transform child in _layout.m_listRoot)
            if (child.gameObject != _layout.m_elementPrefab)
                UnityEngine.Object.Destroy(child.gameObject);
        if (_layout.m_totalSkillText != null)
            _layout.m_totalSkillText.gameObject.SetActive(false);

        RetitleDialog(dialog.transform);
        return dialog;
    }

    // Sets the Stats title and hides the skill total heading.
    private static void RetitleDialog(Transform dialog)
    {
        // The title gets a $ key, and the dialog is passed to Localize at the end.
        var title = global::Utils.FindChild(dialog, "topic");
        var titleText = title != null ? title.GetComponent<TMP_Text>() : null;
        if (titleText != null)
            titleText.text = "$qol_stats_title";
        else
            Plugin.Log.LogWarning("[PlayerStats] Skills dialog title not found; the Stats panel keeps the Skills title.");
        var total = global::Utils.FindChild(dialog, "totalskills_topic");
        if (total != null)
            total.gameObject.SetActive(false);
        Localization.instance.Localize(dialog);
    }

    // The Skills button, cloned so the vanilla styling stays as it is.
    private static GameObject CreateButton(InventoryGui gui)
    {
        // The Skills button is the one with a persistent onClick listener named OnOpenSkills.
        var skillsButton = gui.GetComponentsInChildren<Button>(true)
            .FirstOrDefault(b => Calls(b, "OnOpenSkills"));
        if (skillsButton == null)
        {
            Plugin.Log.LogWarning("[PlayerStats] Skills button not found; skipping Stats button.");
            return null;
        }

        var templateRect = (RectTransform)skillsButton.transform;
        var parent = skillsButton.transform.parent;
        // The row holds every Selectable that is a direct child of the same parent and sits within
        // 1 unit of its vertical position, sorted left to right. The Skills button itself always
        // matches, so row is never empty.
        var row = parent.GetComponentsInChildren<Selectable>(true)
            .Where(s => s.transform.parent == parent)
            .Select(s => (RectTransform)s.transform)
            .Where(rt => Mathf.Abs(rt.anchoredPosition.y - templateRect.anchoredPosition.y) < 1f)
            .OrderBy(rt => rt.anchoredPosition.x)
            .ToList();
        foreach (var slot in row)
            Plugin.Log.LogInfo($"[PlayerStats] Row item '{slot.name}' in '{parent.name}': pos {slot.anchoredPosition}, size {slot.rect.size}");

        // The clone is made after the row is gathered, so it is not a member of it.
        var obj = UnityEngine.Object.Instantiate(skillsButton.gameObject, parent, false);
        obj.name = "PlayerStatsButton";
        foreach (var pad in obj.GetComponentsInChildren<UIGamePad>(true))
        {
            if (pad.m_hint != null)
                pad.m_hint.SetActive(false);
            UnityEngine.Object.Destroy(pad);
        }
        foreach (var tooltip in obj.GetComponentsInChildren<UITooltip>(true))
        {
            tooltip.m_topic = "";
            tooltip.m_text = "$qol_stats_title";
        }

        // Sprites that the other row members also draw belong to the shared frame;
        // the rest make up the Skills icon, which the clone repaints.
        var shared = new HashSet<Sprite>(row
            .Where(rt => rt != templateRect)
            .SelectMany(rt => rt.GetComponentsInChildren<Image>(true))
            .Select(image => image.sprite)
            .Where(sprite => sprite != null));
        _buttonIcons = obj.GetComponentsInChildren<Image>(true)
            .Where(image => image.sprite != null && !shared.Contains(image.sprite)).ToList();
        foreach (var image in obj.GetComponentsInChildren<Image>(true))
            Plugin.Log.LogInfo($"[PlayerStats] Button image '{PathOf(image.transform, parent)}': sprite '{(image.sprite != null ? image.sprite.name : "none")}', color {image.color}, icon {_buttonIcons.Contains(image)}");
        // SkillsIcon keeps the original Skills sprite, read before the repaint.
        SkillsIcon = _buttonIcons.Select(image => image.sprite).FirstOrDefault();
        _iconSet = false;
        SetButtonIcon();

        var button = obj.GetComponent<Button>();
        // The new event replaces the cloned OnOpenSkills listener, so a click opens the Stats
        // dialog instead.
        button.onClick = new Button.ButtonClickedEvent();
        button.onClick.AddListener(Open);
        Place((RectTransform)obj.transform, row);
        return obj;
    }

    // Repaints the cloned icon with the mod's painted icon, or with the boss pin
    // as a fallback.
    public static void SetButtonIcon()
    {
        if (_iconSet || _buttonIcons == null || _buttonIcons.Count == 0)
            return;
        var painted = ModAssets.StatsIcon;
        // Tries the painted sprite first, then the minimap's boss pin; with neither, _iconSet
        // stays false.
        var icon = painted != null ? painted
            : Minimap.instance != null ? Minimap.instance.GetSprite(Minimap.PinType.Boss) : null;
        if (icon == null)
            return;
        foreach (var image in _buttonIcons)
        {
            if (image == null)
                continue;
            image.sprite = icon;
            image.preserveAspect = true;
            // The painted icon gets the default material and a white colour so its own colours
            // show. The pin is tinted orange instead, and only on images that were near white (all
            // channels above 0.9), keeping their alpha.
            if (painted != null)
            {
                if (image.material != image.defaultMaterial)
                    Plugin.Log.LogInfo($"[PlayerStats] Icon material '{image.material.name}' replaced with the default for the painted icon.");
                image.material = null;
                image.color = Color.white;
            }
            else if (image.color.r > 0.9f && image.color.g > 0.9f && image.color.b > 0.9f)
            {
                image.color = new Color(0.93f, 0.65f, 0.3f, image.color.a);
            }
        }
        if (painted != null)
            UntintButton();
        _iconSet = true;
    }

    // The painted icon has its own colours, so the button's colour tint is
    // replaced with neutral greys. Only for the painted icon.
    private static void UntintButton()
    {
        // The button is found by searching upward from the first icon image.
        var button = _buttonIcons[0] != null ? _buttonIcons[0].GetComponentInParent<Button>() : null;
        if (button == null)
            return;
        var colors = button.colors;
        Plugin.Log.LogInfo($"[PlayerStats] Button transition {button.transition}, target '{(button.targetGraphic != null ? button.targetGraphic.name : "none")}', normal {colors.normalColor}, highlighted {colors.highlightedColor}");
        // Greys are applied only when the button tints by colour and its target graphic is one of
        // the icon images; in any other case the tint would not touch the painted icon.
        if (button.transition != Selectable.Transition.ColorTint
            || button.targetGraphic is not Image target
            || !_buttonIcons.Contains(target))
            return;
        colors.normalColor = new Color(0.85f, 0.85f, 0.85f, 1f);
        colors.highlightedColor = Color.white;
        colors.selectedColor = Color.white;
        colors.pressedColor = new Color(0.65f, 0.65f, 0.65f, 1f);
        colors.disabledColor = new Color(0.5f, 0.5f, 0.5f, 0.5f);
        button.colors = colors;
    }

    // The row members are respaced so the clone fits after them; the vanilla
    // positions are kept to restore.
    private static void Place(RectTransform rect, List<RectTransform> row)
    {
        var offset = new Vector2(Plugin.PlayerStatsButtonOffsetX.Value, Plugin.PlayerStatsButtonOffsetY.Value);

        var first = row[0];
        var firstX = first.anchoredPosition.x;
        var lastX = row[row.Count - 1].anchoredPosition.x;
        // The span is divided by the member count, not by the gaps, so the members close up and
        // the clone takes the last slot. With four members at 0, 100, 200 and 300 the step is 75:
        // they move to 0, 75, 150 and 225, and the home is 300. A lone member instead steps by its
        // width plus 20.
        var step = row.Count > 1 ? (lastX - firstX) / row.Count : first.rect.width + 20f;
        RowVanilla.Clear();
        RowSpaced.Clear();
        for (var i = 0; i < row.Count; i++)
        {
            // The vanilla position is stored before the move and the spaced one after it, for
            // SetShown.
            RowVanilla.Add(new KeyValuePair<RectTransform, Vector2>(row[i], row[i].anchoredPosition));
            row[i].anchoredPosition = new Vector2(firstX + i * step, row[i].anchoredPosition.y);
            RowSpaced.Add(new KeyValuePair<RectTransform, Vector2>(row[i], row[i].anchoredPosition));
        }

        // The clone copies the first member's anchors, pivot and size so it lines up with the row.
        rect.anchorMin = first.anchorMin;
        rect.anchorMax = first.anchorMax;
        rect.pivot = first.pivot;
        rect.sizeDelta = first.sizeDelta;
        rect.localScale = Vector3.one;
        _buttonHome = new Vector2(firstX + row.Count * step, first.anchoredPosition.y);
        rect.anchoredPosition = _buttonHome + offset;
        Plugin.Log.LogInfo($"[PlayerStats] Row respaced to step {step}; Stats button at {rect.anchoredPosition}.");
    }

    private static bool Calls(Button button, string method)
    {
        // Only persistent listeners are counted; listeners added at run time are not seen here.
        for (var i = 0; i < button.onClick.GetPersistentEventCount(); i++)
            if (button.onClick.GetPersistentMethodName(i) == method)
                return true;
        return false;
    }

    /// <summary>
    /// Builds a slash-separated path from t up to, but not including, root; when root is not an
    /// ancestor, the path runs to the top of the hierarchy.
    /// </summary>
    private static string PathOf(Transform t, Transform root)
    {
        var path = t.name;
        while (t.parent != null && t.parent != root)
        {
            t = t.parent;
            path = t.name + "/" + path;
        }
        return path;
    }

    /// <summary>
    /// The kind picks the font size through LabelSize, the indent (Detail only) and the narrow
    /// right offset (Note only).
    /// </summary>
    private enum RowKind { Heading, Stat, Detail, Note }
}
