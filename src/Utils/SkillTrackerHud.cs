/*
 * Tick receives the game's Hud and creates the tracker once with Create, which builds MaxTracked
 * rows under the HUD root and uses the HUD's hover-name text as a font template. After that, Tick
 * keeps the rows placed and filled. Between refreshes only Place runs while the root is shown.
 * Every RefreshInterval seconds of unscaled time, Tick shows the root, fills each used row through
 * Show, hides the rest, sizes the root with FitColumns and places it again. Static state ties this
 * together: _root and Rows hold the built UI, _nextRefresh gates refreshing and is reset by
 * Refresh, and LoggedSpots lets LogLayout write each distinct placement once.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace ValheimPureQoLModPack.Utils
{
    // The skills you track, as rows above the stamina bars (or on the left side): the icon,
    // then a bar filling up with the progress to the next level, the name on its left and
    // the level, progress and progress-to-next-level numbers on its right.
    public static class SkillTrackerHud
    {
        // refreshed a few times a second, not every frame
        const float RefreshInterval = 0.25f;

        /// <summary>
        /// FitColumns never returns less than this, even when every shown name is short.
        /// </summary>
        const float MinWidth = 150f;

        /// <summary>
        /// Caps the fixed chrome plus the name column; only the names give way, and the numbers
        /// column keeps its measured width.
        /// </summary>
        const float MaxWidth = 300f;

        /// <summary>
        /// Also the icon's width, since the icon is square; the bar starts RowHeight + IconGap from
        /// the row's left edge.
        /// </summary>
        const float RowHeight = 20f;

        /// <summary>
        /// With RowHeight, three rows need 3 * 24 - 4 = 68 units of height, the height Tick sets.
        /// </summary>
        const float RowGap = 4f;

        /// <summary>
        /// IconGap separates the icon from the bar, TextPadding insets both texts from the bar's
        /// ends, and ColumnGap separates the name column from the start of the numbers rect.
        /// </summary>
        const float IconGap = 4f;
        const float TextPadding = 5f;
        const float ColumnGap = 10f;

        const float FontSize = 13f;

        /// <summary>
        /// Drawn across the whole bar behind the fill, whose width is the progress share.
        /// </summary>
        static readonly Color BarBack = new Color(0f, 0f, 0f, 0.55f);
        static readonly Color BarFill = new Color(0.95f, 0.68f, 0.25f, 0.8f);
        static readonly Color MaxFill = new Color(0.55f, 0.8f, 0.4f, 0.8f); // a bar at the cap is shown in a different color

        // the numbers side's widest text, for fitting the column
        const string WidestNumbers = "888 / 888 (88%)";

        // the space between the top of the bars and the first row
        const float GapToBars = 8f;

        // how far above the hud's bottom edge the rows sit when the stamina bars aren't found
        const float FallbackBottom = 185f;

        /// <summary>
        /// Distance from the parent's left edge to the rows' left edge in the LeftSide position,
        /// before the configured offset is added.
        /// </summary>
        const float LeftMargin = 47f;

        /// <summary>
        /// Cleared and refilled only in Create; FitColumns reads Rows[0], so it relies on Create
        /// having succeeded.
        /// </summary>
        static readonly List<RowUi> Rows = new List<RowUi>();

        /// <summary>
        /// Unscaled-time deadline for the next refresh; 0 makes the next Tick refresh at once.
        /// </summary>
        static float _nextRefresh = 0f;

        /// <summary>
        /// Placement descriptions already logged; HashSet.Add returns false for a repeat, so each
        /// distinct spot is logged once for the life of the process.
        /// </summary>
        static readonly HashSet<string> LoggedSpots = new HashSet<string>();

        /// <summary>
        /// Holds references to one row's objects so Show can update them without searching; Fill is
        /// the rect whose anchorMax.x carries the progress.
        /// </summary>
        sealed class RowUi
        {
            public GameObject Root;
            public Image Icon;
            public RectTransform Fill;
            public Image FillImage;
            public TMP_Text Name;
            public TMP_Text Numbers;
        }

        // for anything that changes which skills are tracked, so they all show at once
        public static void Refresh()
        {
            // Only moves the deadline; the rows change on the next Tick.
            _nextRefresh = 0f;
        }

        public static void Tick(Hud hud)
        {
            Player player = Player.m_localPlayer;
            List<Skills.SkillType> tracked = SkillDetails.Active && player != null ? SkillDetails.TrackedSkills() : null;

            // TrackedSkills is only called when SkillDetails is active and a local player exists.
            // Otherwise, or with nothing tracked, the root is hidden but kept for later.
            if (tracked == null || tracked.Count == 0)
            {
                if (_root != null && _root.gameObject.activeSelf)
                {
                    _root.gameObject.SetActive(false);
                }

                return;
            }

            // building the layout needs the hud, so there's nothing to do without it
            if (_root == null && !Create(hud)) return;

            // Skipped while hidden; the root gets its first placement after showing in the refresh
            // below.
            if (_root.gameObject.activeSelf)
            {
                Place(hud); // where it is follows the stamina bars' top edge, which moves with the HUD's layout
            }

            // Time.unscaledTime ignores Time.timeScale, so the refresh pace stays the same when
            // the time scale changes.
            if (Time.unscaledTime < _nextRefresh) return;
            _nextRefresh = Time.unscaledTime + RefreshInterval;

            _root.gameObject.SetActive(true);

            // Fetched once per refresh and searched per row in Show.
            List<Skills.Skill> skills = player.GetSkills().GetSkillList();

            for (int i = 0; i < Rows.Count; i++)
            {
                RowUi row = Rows[i];
                // Rows past tracked.Count are hidden, so tracking two skills leaves the third row
                // off.
                bool used = i < tracked.Count;
                row.Root.SetActive(used);

                if (!used) continue;
                Show(row, tracked[i], skills, player);
            }

            // The width is fitted after Show has set the names. The height leaves out the gap
            // after the last row: two rows give 2 * 24 - 4 = 44.
            _root.sizeDelta = new Vector2(FitColumns(tracked.Count), tracked.Count * (RowHeight + RowGap) - RowGap);

            // placed again after the size changed; each new spot is logged once
            string @where = Place(hud);
            if (LoggedSpots.Add(@where))
            {
                LogLayout(@where);
            }
        }

        // the name column is as wide as the widest shown name, within MaxWidth
        static float FitColumns(int count)
        {
            // Measures only the names of shown rows but sizes the columns of every row, so a
            // hidden row matches when it is shown again.
            float names = 0f;

            for (int i = 0; i < count && i < Rows.Count; i++)
            {
                names = Mathf.Max(names, Rows[i].Name.GetPreferredValues(Rows[i].Name.text).x);
            }

            // Measured on a fixed sample, so the numbers column keeps one width whatever the
            // current values are.
            float numbersWidth = Rows[0].Numbers.GetPreferredValues(WidestNumbers).x;
            // icon, gap, padding either side, the gap between the columns and the numbers
            float fixedChrome = RowHeight + IconGap + TextPadding * 2f + ColumnGap + numbersWidth;

            // If the chrome totals 120, the names get at most 300 - 120 = 180; a longer name is
            // cut by the Truncate overflow set in NewText.
            names = Mathf.Ceil(Mathf.Min(names, MaxWidth - fixedChrome));

            foreach (RowUi row in Rows)
            {
                row.Name.rectTransform.sizeDelta = new Vector2(names, 0f);
                // The numbers rect starts after the name column; its text is right-aligned, so
                // this start only limits how far long numbers can reach left.
                row.Numbers.rectTransform.offsetMin = new Vector2(TextPadding + names + ColumnGap, 0f);
            }

            // Chrome 120 plus names 60 gives 180, while chrome 120 plus names 20 gives 140, which
            // is raised to MinWidth 150.
            return Mathf.Ceil(Mathf.Max(MinWidth, fixedChrome + names));
        }

        // ===== filling a row =====

        static void Show(RowUi row, Skills.SkillType type, List<Skills.Skill> skills, Player player)
        {
            // A tracked type with no Skill entry for the player shows as level 0 with an empty
            // bar.
            Skills.Skill skill = skills.Find(s => s.m_info.m_skill == type);

            float level = skill != null ? skill.m_level : 0f;
            float accumulator = skill != null ? skill.m_accumulator : 0f;
            // Level 100 or above shows a full bar in MaxFill and the localized max text instead of
            // numbers.
            bool max = level >= 100f;
            float progress = max ? 1f : (skill != null ? skill.GetLevelPercentage() : 0f);

            row.Icon.sprite = Icon(type, player);
            // Disabling the Image when there is no sprite keeps it from drawing as a plain white
            // square.
            row.Icon.enabled = row.Icon.sprite != null;

            // Only anchorMax.x moves; with zero offsets, the fill covers that share of the bar's
            // width.
            row.Fill.anchorMax = new Vector2(progress, 1f);
            row.FillImage.color = max ? MaxFill : BarFill;

            // The cast truncates, so level 14.9 shows as 14.
            row.Name.text = SkillDetails.SkillName(type) + " " + ((int)level).ToString();
            // Accumulator 7.46 at level 9 with progress 0.456 shows "7.4 / 16 (45%)", since
            // NextRequirement(9) ≈ 16.31 floors to 16.
            row.Numbers.text = max
                ? ModLocalization.Get("qol_skill_bar_max")
                : string.Format("{0} / {1} ({2}%)", SkillInfo.Amount(accumulator), SkillInfo.Amount(SkillInfo.NextRequirement(level)), Mathf.FloorToInt(progress * 100f));
        }

        // `SkillDef` has the icon, so look the row's skill up in the player's own list
        static Sprite Icon(Skills.SkillType type, Player player)
        {
            // A linear scan for every row on each refresh; returns null when the type has no
            // SkillDef, and Show then disables the icon.
            foreach (Skills.SkillDef def in player.GetSkills().m_skills)
            {
                if (def.m_skill == type) return def.m_icon;
            }

            return null;
        }

        // ===== building the UI =====

        static bool Create(Hud hud)
        {
            TMP_Text template = hud != null ? hud.m_hoverName : null;

            // _root stays null on this path, so the next Tick with tracked skills calls Create
            // again.
            if (hud == null || hud.m_rootObject == null || template == null)
            {
                if (_nextRefresh != float.MaxValue)
                {
                    Plugin.Log.LogWarning("[Skills] HUD layout not found; tracked skills aren't shown.");
                }
                _nextRefresh = float.MaxValue;
                return false;
            }

            _nextRefresh = 0f;
            _root = new GameObject("QoL_SkillTracker", typeof(RectTransform)).GetComponent<RectTransform>();
            _root.SetParent(hud.m_rootObject.transform, false);
            // Place sets the pivot and anchors again on each call, so these are only starting
            // values.
            _root.pivot = new Vector2(1f, 1f);
            _root.sizeDelta = new Vector2(MinWidth, 72f); // three rows, fitted to text on the next refresh

            // Drops any earlier rows so that Rows matches the children of the new root.
            Rows.Clear();

            for (int i = 0; i < SkillInfo.MaxTracked; i++)
            {
                Rows.Add(CreateRow(i, template));
            }

            return true;
        }

        // a row: the icon, a background bar with a fill growing from the left, and the name
        // and numbers on top of the bar

        static RowUi CreateRow(int index, TMP_Text template)
        {
            RowUi row = new RowUi();

            row.Root = new GameObject("Skill" + index.ToString(), typeof(RectTransform));
            RectTransform root = row.Root.GetComponent<RectTransform>();
            root.SetParent(_root, false);
            root.anchorMin = new Vector2(0f, 1f);
            root.anchorMax = new Vector2(1f, 1f);
            root.pivot = new Vector2(0.5f, 1f);
            root.sizeDelta = new Vector2(0f, RowHeight);
            // Stacks rows down from the root's top edge: row 1 at -24 and row 2 at -48.
            root.anchoredPosition = new Vector2(0f, -index * (RowHeight + RowGap));

            row.Icon = NewImage("Icon", root, Color.white);
            RectTransform iconRect = row.Icon.rectTransform;
            iconRect.anchorMin = new Vector2(0f, 0f);
            iconRect.anchorMax = new Vector2(0f, 1f);
            iconRect.pivot = new Vector2(0f, 0.5f);
            iconRect.sizeDelta = new Vector2(RowHeight, 0f); // square, the row's own height
            iconRect.anchoredPosition = Vector2.zero;
            row.Icon.preserveAspect = true;

            // The fill, name and numbers are children of the bar, so they all start past the icon.
            RectTransform bar = NewImage("Bar", root, BarBack).rectTransform;
            bar.anchorMin = Vector2.zero;
            bar.anchorMax = Vector2.one;
            bar.offsetMin = new Vector2(RowHeight + IconGap, 0f); // past the icon
            bar.offsetMax = Vector2.zero;

            row.FillImage = NewImage("Fill", bar, BarFill);
            row.Fill = row.FillImage.rectTransform;
            row.Fill.anchorMin = Vector2.zero;
            // Starts with zero width; Show sets anchorMax.x to the progress.
            row.Fill.anchorMax = new Vector2(0f, 1f);
            row.Fill.offsetMin = row.Fill.offsetMax = Vector2.zero;

            row.Name = NewText("Name", bar, template, TextAlignmentOptions.Left);
            RectTransform name = row.Name.rectTransform;
            name.anchorMin = new Vector2(0f, 0f);
            name.anchorMax = new Vector2(0f, 1f);
            name.pivot = new Vector2(0f, 0.5f);
            name.anchoredPosition = new Vector2(TextPadding, 0f);
            // A zero size with vertically stretched anchors gives the full bar height and no width
            // until FitColumns sets the width.
            name.sizeDelta = Vector2.zero;

            // the numbers on the right of the bar
            row.Numbers = NewText("Numbers", bar, template, TextAlignmentOptions.Right);
            RectTransform numbers = row.Numbers.rectTransform;
            numbers.anchorMin = Vector2.zero;
            numbers.anchorMax = Vector2.one;
            // Stretches over the whole bar inside the padding; FitColumns later moves offsetMin
            // past the name column.
            numbers.offsetMin = new Vector2(TextPadding, 0f);
            numbers.offsetMax = new Vector2(-TextPadding, 0f);

            return row;
        }

        static Image NewImage(string name, RectTransform parent, Color color)
        {
            GameObject o = new GameObject(name, typeof(RectTransform));
            o.transform.SetParent(parent, false);
            Image image = o.AddComponent<Image>();
            image.color = color;
            image.raycastTarget = false; // passive readout, not clickable
            return image;
        }

        // the same font and material as the game's own text
        static TMP_Text NewText(string name, RectTransform parent, TMP_Text template, TextAlignmentOptions alignment)
        {
            GameObject o = new GameObject(name, typeof(RectTransform));
            o.transform.SetParent(parent, false);

            TextMeshProUGUI text = o.AddComponent<TextMeshProUGUI>();
            text.font = template.font;
            text.fontSharedMaterial = template.fontSharedMaterial;
            text.fontSize = FontSize;
            text.color = Color.white;
            text.alignment = alignment;
            // Keeps every label on a single line, cut off at the edge of its rect.
            text.textWrappingMode = TextWrappingModes.NoWrap;
            text.overflowMode = TextOverflowModes.Truncate;
            text.raycastTarget = false;
            // Names are shown literally, and angle-bracket tags in them are not parsed.
            text.richText = false;

            return text;
        }

        // ===== where the rows go =====

        static string Place(Hud hud)
        {
            // Anchoring at the parent's pivot puts anchoredPosition in the same origin as the
            // parent's local space, so the parent rect's edges and the points from InParent can be
            // used directly. Returns a description of the spot for Tick's log.
            RectTransform parent = (RectTransform)_root.parent;
            _root.anchorMin = _root.anchorMax = parent.pivot;

            // configurable offsets
            Vector2 offset = new Vector2(Plugin.SkillTrackerOffsetX.Value, Plugin.SkillTrackerOffsetY.Value);

            Rect area = parent.rect;

            if (Plugin.SkillTrackerPosition.Value == SkillTrackerPosition.LeftSide)
            {
                // the left edge, vertically centered
                _root.pivot = new Vector2(0f, 0.5f);
                // With pivot (0, 0.5), the rows sit LeftMargin units right of the parent's left
                // edge, centered vertically, before the offset is added.
                _root.anchoredPosition = new Vector2(area.xMin + LeftMargin, area.center.y) + offset;

                return "on the left side";
            }

            _root.pivot = new Vector2(0.5f, 0f); // grows up from the bars
            float center;
            float top;

            if (!BarsTop(hud, parent, out center, out top))
            {
                // FallbackBottom units above the parent's bottom edge, centered horizontally.
                _root.anchoredPosition = new Vector2(area.center.x, area.yMin + FallbackBottom) + offset;

                return "at the bottom middle (the stamina bars weren't found)";
            }

            // The rows' bottom edge sits GapToBars above the highest bar top, centered on the
            // stamina bar.
            _root.anchoredPosition = new Vector2(center, top + GapToBars) + offset;
            // only for the log: the ship or build HUD is showing
            bool raised = hud.m_shipHudRoot != null && hud.m_shipHudRoot.activeSelf || hud.m_buildHud != null && hud.m_buildHud.activeSelf;

            return raised ? "above the eitr bar, lifted for the ship or build bar," : "above the eitr bar";
        }

        // the horizontal middle of the stamina bar, and the highest top edge of the stamina,
        // eitr and adrenaline bars, in the parent's units
        static bool BarsTop(Hud hud, RectTransform parent, out float center, out float top)
        {
            // These are the values for the false return; top starts at float.MinValue so that the
            // first bar found replaces it.
            center = 0f;
            top = float.MinValue;

            // The stamina bar is required because it supplies the horizontal center.
            if (hud.m_staminaBar2Root == null) return false;

            // An offset of zero is the panel's own pivot, so center is where that pivot sits in
            // the parent.
            center = InParent(hud.m_staminaBar2Root, Vector2.zero, parent).x;

            foreach (RectTransform panel in new RectTransform[] { hud.m_staminaBar2Root, hud.m_eitrBarRoot, hud.m_adrenalineBarRoot })
            {
                if (panel == null) continue;

                // A child named "Stamina", when present, supplies the measured rect; otherwise the
                // panel's own rect is measured from its pivot.
                RectTransform fill = panel.Find("Stamina") as RectTransform;
                Rect rect = fill != null ? fill.rect : panel.rect;
                Vector2 local = fill != null ? (Vector2)fill.localPosition : Vector2.zero;
                // The child's local position plus its rect's yMax gives its top edge in the
                // panel's axes, which is converted to the parent before the comparison.
                top = Mathf.Max(top, InParent(panel, local + new Vector2(0f, rect.yMax), parent).y);
            }

            return top > float.MinValue;
        }

        // a point given in a child's own axes, in the parent's - measured from the world
        // back out rather than chased through translations, rotations and scales one at a time
        static Vector3 InParent(RectTransform panel, Vector2 offset, RectTransform parent)
        {
            Vector3 world = panel.TransformPoint((Vector3)offset);
            return parent.InverseTransformPoint(world);
        }

        // one line per place the rows go - the corners of where they landed, in the hud's
        // own units, plus the hud's own size to compare against
        static void LogLayout(string @where)
        {
            // GetWorldCorners fills bottom-left, top-left, top-right and bottom-right in that
            // order, so corners 0 and 2 are opposite.
            Vector3[] corners = new Vector3[4];
            _root.GetWorldCorners(corners);
            RectTransform parent = (RectTransform)_root.parent;
            Vector3 bl = parent.InverseTransformPoint(corners[0]);
            Vector3 tr = parent.InverseTransformPoint(corners[2]);

            Plugin.Log.LogInfo($"[Skills] Tracked skills shown {where} at x {bl.x:0}..{tr.x:0}, y {bl.y:0}..{tr.y:0} " +
                              $"in the HUD ({parent.rect.width:0} x {parent.rect.height:0}).");
        }

        /// <summary>
        /// Null until Create succeeds; Tick uses that to decide whether to build, and Place expects
        /// it to be set.
        /// </summary>
        static RectTransform _root;
    }
}
