/*
 * Adds detail to the game's skills dialog and lets the player pin skills to a tracker. Decorate
 * pairs the player's skill list with the dialog rows by index, attaches a Row to each row once,
 * and rebuilds each row's highlight mark and tooltip text. A click on a row or on its button goes
 * through Clicked, which toggles the skill in the shared tracked list, saves it in the player's
 * custom data, refreshes the HUD and decorates the dialog again. FitTooltip sizes the shared
 * tooltip box and stores it in _tipBox, and PlaceTooltip positions only that stored box, so
 * fitting has to run before placing.
 */
using System;
using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ValheimPureQoLModPack.Utils
{
    // In-game skill reference (mod's own texts, whatever the game language).
    // The factors and caps shown are read from the game's own fields and from the
    // prefab/item data they feed. Decorates the skills dialog in place: every row gets a
    // richer tooltip (current values, the next level's values when capped effects rise,
    // the progress bar and what death costs) and can be clicked to pin it on the tracker HUD.
    public static class SkillDetails
    {
        /// <summary>
        /// Custom-data key for the pins, holding the string SkillInfo.FormatTracked builds; Toggle
        /// deletes the key when no pins remain.
        /// </summary>
        private const string TrackedKey = "ValheimPureQoL.TrackedSkills";
        // Highlight colours used in the tooltip.
        private const string ValueColor = "orange";
        private const string NextColor = "#A8A8A8";
        private const string LossColor = "#FF8A6A";
        /// <summary>
        /// Toggle rejects a new pin once this many are set, and the number is also shown in the
        /// "full" message.
        /// </summary>
        private const int MaxTracked = 3;
        /// <summary>
        /// Player whose pins are loaded into Tracked; compared by reference, so a different local
        /// player object makes TrackedSkills reload.
        /// </summary>
        private static Player _trackedOwner;

        private const string MarkName = "QoL_TrackedMark";
        /// <summary>
        /// Set by the first CreateMark call so the highlight details are logged once, not once for
        /// every row.
        /// </summary>
        private static bool _loggedMark;

        // Tooltip box: fixed width, inner padding, gap above/below the row and backdrop opacity.
        private const float TipWidth = 340f;
        private const float TipPadding = 10f;
        private const float TipAbove = 10f;
        private const float TipBelow = 32f;
        /// <summary>
        /// Height limit for TextMeshPro measurement, large enough that only the wrap width decides
        /// the height.
        /// </summary>
        private const float NoLimit = 32767f;
        private const float TipOpacity = 0.92f;
        /// <summary>
        /// The last box FitTooltip sized and the text it sized it for; FitTooltip skips when both
        /// match, and PlaceTooltip moves only this box.
        /// </summary>
        private static RectTransform _tipBox;
        private static string _tipText;
        private static bool _loggedValues;

        /// <summary>
        /// Single list instance handed out by TrackedSkills; Toggle edits it in place before saving
        /// it, so it must stay the same object.
        /// </summary>
        private static readonly List<Skills.SkillType> Tracked = new List<Skills.SkillType>();
        /// <summary>
        /// Gold underlay at 30% alpha, used only when the crafting list's highlight can't be
        /// copied.
        /// </summary>
        private static readonly Color FallbackMark = new Color(1f, 0.78f, 0.25f, 0.3f);
        /// <summary>
        /// Reused buffer for GetWorldCorners; index 1 is the top-left corner that PlaceTooltip
        /// checks.
        /// </summary>
        private static readonly Vector3[] TipCorners = new Vector3[4];

        public static bool Active
        {
            get
            {
                // Both the master switch and the detailed-skills option must be on; every public
                // entry point returns early otherwise.
                return Plugin.ModEnabled.Value && Plugin.DetailedSkills.Value;
            }
        }

        /// <summary>
        /// Reloads from custom data only when the local player object changed; with no player the
        /// list is cleared and stays empty. Returns the live list, not a copy.
        /// </summary>
        public static List<Skills.SkillType> TrackedSkills()
        {
            Player player = Player.m_localPlayer;
            if (player != _trackedOwner)
            {
                _trackedOwner = player;
                Tracked.Clear();
                if (player != null && player.m_customData.TryGetValue(TrackedKey, out var raw))
                {
                    Tracked.AddRange(SkillInfo.ParseTracked(raw));
                }
            }
            return Tracked;
        }

        private static bool IsTracked(Skills.SkillType skill)
        {
            return TrackedSkills().Contains(skill);
        }

        // Returns false only when the tracker is full, after the cap message.
        private static bool Toggle(Player player, Skills.SkillType skill)
        {
            List<Skills.SkillType> list = TrackedSkills();
            // Remove doubles as the membership test. With three pins, clicking a pinned skill
            // drops it to two; clicking an unpinned one hits the cap and returns false before
            // anything is saved.
            if (!list.Remove(skill))
            {
                if (list.Count >= MaxTracked)
                {
                    player.Message(MessageHud.MessageType.Center,
                        ModLocalization.Get("qol_skill_track_full", MaxTracked.ToString()));
                    return false;
                }
                list.Add(skill);
            }
            // An empty list removes the key instead of saving an empty value.
            if (list.Count == 0)
            {
                player.m_customData.Remove(TrackedKey);
            }
            else
            {
                player.m_customData[TrackedKey] = SkillInfo.FormatTracked(list);
            }
            SkillTrackerHud.Refresh();
            return true;
        }

        /// <summary>
        /// Stops at the shorter of the skill list and the dialog rows, so it relies on the dialog
        /// building its rows in GetSkillList order. A Row survives on its element, so the button
        /// listener is added only the first time; later passes just reassign Skill and Dialog.
        /// </summary>
        public static void Decorate(SkillsDialog dialog, Player player)
        {
            if (!Active || dialog == null || player == null)
            {
                return;
            }
            List<Skills.Skill> skills = player.GetSkills().GetSkillList();
            // Read once per pass and shared by every row's tooltip.
            SkillInfo.GameValues values = LiveValues(player);
            for (int i = 0; i < skills.Count && i < dialog.m_elements.Count; i++)
            {
                GameObject element = dialog.m_elements[i];
                Row row = element.GetComponent<Row>();
                if (row == null)
                {
                    row = element.AddComponent<Row>();
                    // Rows with a button of their own pin through it; the rest pin on a
                    // left click anywhere on the row.
                    Button button = element.GetComponentInChildren<Button>();
                    if (button != null)
                    {
                        row.ByButton = true;
                        // The delegate captures the Row, not the skill, so a click uses whatever
                        // skill the latest pass assigned to that row.
                        button.onClick.AddListener(delegate { Clicked(row); });
                    }
                }
                // Reassigned on every pass because the element at this index may now show a
                // different skill.
                row.Skill = skills[i].m_info.m_skill;
                row.Dialog = dialog;
                Show(element, skills[i], player, values);
            }
        }

        /// <summary>
        /// Both click paths arrive here; the dialog is redrawn only when Toggle succeeded, which
        /// refreshes every row's mark and its pin or unpin hint.
        /// </summary>
        private static void Clicked(Row row)
        {
            Player player = Player.m_localPlayer;
            if (!Active || row == null || player == null || row.Dialog == null)
            {
                return;
            }
            if (Toggle(player, row.Skill))
            {
                Decorate(row.Dialog, player);
            }
        }

        private static void Show(GameObject element, Skills.Skill skill, Player player,
            SkillInfo.GameValues values)
        {
            // The mark is set before the tooltip check, so a row without a tooltip still shows its
            // pinned state.
            bool tracked = IsTracked(skill.m_info.m_skill);
            SetTrackedMark(element.transform, tracked);
            // Rebinding the tooltip needs the game's own one.
            UITooltip tooltip = element.GetComponentInChildren<UITooltip>();
            if (tooltip == null)
            {
                return;
            }
            string text = Localization.instance.Localize(skill.m_info.m_description) + "\n\n"
                + Details(skill, player, values, tracked);
            // Keeps the game tooltip's topic, anchor and fixed position; only the text is
            // replaced.
            tooltip.Set(tooltip.m_topic, text, tooltip.m_anchor, tooltip.m_fixedPosition);
        }

        public static string SkillName(Skills.SkillType type)
        {
            // Builds the game's localization token from the lowercased enum name, e.g. Swords
            // becomes "$skill_swords".
            return Localization.instance.Localize("$skill_" + type.ToString().ToLower());
        }

        /// <summary>
        /// Creates a mark only when one is needed; an unpinned row without a mark is left alone,
        /// and an existing mark is just shown or hidden.
        /// </summary>
        private static void SetTrackedMark(Transform row, bool tracked)
        {
            Transform mark = row.Find(MarkName);
            if (mark == null)
            {
                if (!tracked)
                {
                    return;
                }
                mark = CreateMark(row);
            }
            mark.gameObject.SetActive(tracked);
        }

        // A copy of the crafting list's own "selected" panel -- the same sprite, border
        // and highlight as in the crafting list. When the game's panel is not around
        // for any reason, a plain colour underlay on its own is used instead.
        private static Transform CreateMark(Transform row)
        {
            // Any missing link in this chain leaves source null and falls back to the plain tinted
            // image.
            GameObject prefab = InventoryGui.instance != null ? InventoryGui.instance.m_recipeElementPrefab : null;
            Transform source = prefab != null ? prefab.transform.Find("selected") : null;
            GameObject mark;
            if (source != null)
            {
                mark = UnityEngine.Object.Instantiate(source.gameObject, row, false);
            }
            else
            {
                mark = new GameObject(MarkName, typeof(RectTransform));
                mark.transform.SetParent(row, false);
                mark.AddComponent<Image>().color = FallbackMark;
            }
            // Renamed after Instantiate so that SetTrackedMark's Find locates this exact child on
            // later passes.
            mark.name = MarkName;
            RectTransform rect = (RectTransform)mark.transform;
            // Stretching the panel over the row keeps a tracked row highlighted no matter
            // how the dialog lays it out.
            bool stretched = rect.anchorMin == Vector2.zero && rect.anchorMax == Vector2.one;
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.localScale = Vector3.one;
            if (!stretched)
            {
                rect.offsetMin = rect.offsetMax = Vector2.zero;
            }
            // Drawn behind the row's name and icons, and never catching clicks.
            rect.SetAsFirstSibling();
            // Inactive children are included, so a child graphic enabled later still lets clicks
            // pass through to the row.
            foreach (Graphic graphic in mark.GetComponentsInChildren<Graphic>(true))
            {
                graphic.raycastTarget = false;
            }
            if (!_loggedMark)
            {
                _loggedMark = true;
                // The source of the numbers above when the selected panel moves.
                Image image = mark.GetComponent<Image>();
                Plugin.Log.LogInfo(source != null
                    ? "[Skills] Tracked rows use the crafting list's highlight: sprite '"
                      + (image != null && image.sprite != null ? image.sprite.name : "none")
                      + "', " + string.Format("color {0}, stretched {1}, offsets {2}/{3}.",
                          image != null ? image.color.ToString() : "-", stretched, rect.offsetMin, rect.offsetMax)
                    : "[Skills] The crafting list's highlight wasn't found; tracked rows get a plain gold tint.");
            }
            return rect;
        }

        // Gives a skill row's tooltip a fixed width, padding and the height its text needs.
        public static void FitTooltip(UITooltip owner)
        {
            GameObject tip = UITooltip.m_tooltip;
            if (!Active || owner == null || tip == null || owner.GetComponentInParent<Row>() == null)
            {
                return;
            }
            RectTransform box = tip.transform.childCount > 0 ? tip.transform.GetChild(0) as RectTransform : null;
            Transform textChild = global::Utils.FindChild(tip.transform, "Text", global::Utils.IterativeSearchType.DepthFirst);
            TMP_Text text = textChild != null ? textChild.GetComponent<TMP_Text>() : null;
            if (box == null || text == null || box == text.rectTransform)
            {
                return;
            }
            // Comparing the text too means the same box is refitted when a different skill's
            // tooltip reuses it.
            if (box == _tipBox && text.text == _tipText)
            {
                return;
            }
            RectTransform textRect = text.rectTransform;
            // The text is moved into the box so the padding offsets are measured from the box
            // edges.
            if (textRect.parent != box)
            {
                textRect.SetParent(box, false);
            }
            textRect.anchorMin = Vector2.zero;
            textRect.anchorMax = Vector2.one;
            textRect.pivot = new Vector2(0.5f, 0.5f);
            textRect.offsetMin = new Vector2(TipPadding, TipPadding);
            textRect.offsetMax = new Vector2(-TipPadding, -TipPadding);
            text.horizontalAlignment = HorizontalAlignmentOptions.Left;
            text.textWrappingMode = TextWrappingModes.Normal;
            Image background = box.GetComponent<Image>();
            if (background != null)
            {
                background.raycastTarget = false;
                Color color = background.color;
                // Raises the alpha to at least 0.92 and never lowers an already more opaque
                // backdrop.
                background.color = new Color(color.r, color.g, color.b, Mathf.Max(color.a, TipOpacity));
            }
            // Wraps at 340 - 2 × 10 = 320; text needing 181.3 px gives a box of ceil(181.3) + 20 =
            // 202 px high.
            float height = text.GetPreferredValues(text.text, TipWidth - 2f * TipPadding, NoLimit).y;
            box.sizeDelta = new Vector2(TipWidth, Mathf.Ceil(height) + 2f * TipPadding);
            _tipBox = box;
            _tipText = text.text;
        }

        // Above the row, or below it when the top would leave the screen.
        public static void PlaceTooltip(UITooltip owner)
        {
            // Ignores calls from tooltips that are not the one currently shown.
            if (!ReferenceEquals(owner, UITooltip.m_current))
            {
                return;
            }
            RectTransform box = _tipBox;
            // A stale _tipBox from a destroyed or replaced tooltip fails these checks and is left
            // alone.
            if (box == null || UITooltip.m_tooltip == null || box.parent != UITooltip.m_tooltip.transform)
            {
                return;
            }
            box.pivot = new Vector2(0.5f, 0f);
            box.anchoredPosition = new Vector2(0f, TipAbove);
            box.GetWorldCorners(TipCorners);
            // Bottom-centre pivot placed 10 units up puts the box above the anchor; its world top
            // is compared with the screen height in pixels, and on overflow it hangs 32 units
            // below instead. ClampUIToScreen then handles the sides.
            if (TipCorners[1].y > Screen.height)
            {
                box.pivot = new Vector2(0.5f, 1f);
                box.anchoredPosition = new Vector2(0f, -TipBelow);
            }
            global::Utils.ClampUIToScreen(box);
        }

        /// <summary>
        /// Effects are formatted from the level GetSkillLevel reports, while the cap check,
        /// progress and death loss use the stored m_level.
        /// </summary>
        private static string Details(Skills.Skill skill, Player player, SkillInfo.GameValues values, bool tracked)
        {
            Skills skills = player.GetSkills();
            Skills.SkillType type = skill.m_info.m_skill;
            bool maxed = skill.m_level >= 100f;
            float level = skills.GetSkillLevel(type);
            StringBuilder sb = new StringBuilder();
            foreach (SkillInfo.Effect effect in SkillInfo.EffectsOf(type, values))
            {
                string now = effect.Format(level);
                string next = effect.Format(level + 1f);
                sb.Append(ModLocalization.Get(effect.Key)).Append(": <color=").Append(ValueColor).Append('>')
                    .Append(now).Append("</color>");
                // The grey next-level value is added only below the cap and only when its text
                // differs. At 23.4, Format(23.4) and Format(24.4) that read the same show no hint.
                if (!maxed && next != now)
                {
                    sb.Append(" <color=").Append(NextColor).Append('>')
                        .Append(ModLocalization.Get("qol_skill_next", next)).Append("</color>");
                }
                sb.Append('\n');
            }
            if (maxed)
            {
                sb.Append(ModLocalization.Get("qol_skill_maxed")).Append('\n');
            }
            else
            {
                // The heading shows the next whole level, so m_level 23.7 reads 24. The percentage
                // is floored, so 0.456 shows as 45.
                float required = SkillInfo.NextRequirement(skill.m_level);
                string progress = "<color=" + ValueColor + ">" + SkillInfo.Amount(skill.m_accumulator)
                    + " / " + SkillInfo.Amount(required) + "</color>";
                string percent = Mathf.FloorToInt(skill.GetLevelPercentage() * 100f).ToString();
                sb.Append(ModLocalization.Get("qol_skill_progress",
                    ((int)skill.m_level + 1).ToString(), progress, percent)).Append('\n');
            }
            sb.Append(DeathLine(skill, player)).Append('\n');
            // Pin or unpin hint, chosen from the state Show passed in.
            sb.Append("<color=").Append(NextColor).Append('>')
                .Append(ModLocalization.Get(tracked ? "qol_skill_untrack" : "qol_skill_track")).Append("</color>");
            return sb.ToString();
        }

        private static string DeathLine(Skills.Skill skill, Player player)
        {
            // Checked in order: a world rule that resets skills, then the grace period after a
            // death, then the computed loss.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.DeathSkillsReset))
            {
                return ModLocalization.Get("qol_skill_death_reset");
            }
            // With a 600 s cooldown and 150 s since death, 450 s of protection remain and are
            // shown.
            float cooldown = player.m_hardDeathCooldown - player.m_timeSinceDeath;
            if (cooldown > 0f)
            {
                return ModLocalization.Get("qol_skill_death_none", PlayerStats.FormatDuration(cooldown));
            }
            // The player's loss factor is scaled by the world's skill-reduction rate; a loss of
            // zero or less shows the "nothing lost" text.
            float factor = player.GetSkills().m_DeathLowerFactor * Game.m_skillReductionRate;
            float loss = SkillInfo.DeathLoss(skill.m_level, factor);
            if (loss <= 0f)
            {
                return ModLocalization.Get("qol_skill_death_nothing");
            }
            return ModLocalization.Get("qol_skill_death",
                "<color=" + LossColor + ">-" + SkillInfo.Level(loss) + "</color>",
                SkillInfo.Level(skill.m_level),
                SkillInfo.Level(skill.m_level - loss));
        }

        // The game's own factors where it exposes them; the defaults otherwise.
        private static SkillInfo.GameValues LiveValues(Player player)
        {
            // Fields start at the defaults. Because one try covers every read, an exception midway
            // keeps the values already read and the defaults for the rest.
            SkillInfo.GameValues values = SkillInfo.GameValues.Defaults;
            try
            {
                values.SwimDrainMin = player.m_swimStaminaDrainMinSkill;
                values.SwimDrainMax = player.m_swimStaminaDrainMaxSkill;
                if (InventoryGui.instance != null)
                {
                    values.CraftBonusChance = InventoryGui.instance.m_craftBonusChance;
                    values.CraftTimeCut = InventoryGui.instance.m_craftDurationSkillMaxDecrease;
                }
                // The harvest bonus chance is taken from the carrot pickable prefab.
                Pickable pickable = Prefab<Pickable>("Pickable_Carrot");
                if (pickable != null)
                {
                    values.PickBonusChance = pickable.m_maxLevelBonusChance;
                }
                FishingFloat fishingFloat = Prefab<FishingFloat>("FishingRodFloat");
                if (fishingFloat != null)
                {
                    values.HookedDrainMin = fishingFloat.m_hookedStaminaPerSec;
                    values.HookedDrainMax = fishingFloat.m_hookedStaminaPerSecMaxSkill;
                }
                ItemDrop.ItemData.SharedData scythe = Item("Scythe");
                // Both radii are replaced together, and only when the max-level radius is
                // positive; otherwise the default pair stays.
                if (scythe != null && scythe.m_attack != null && scythe.m_attack.m_harvestRadiusMaxLevel > 0f)
                {
                    values.ScytheReachMin = scythe.m_attack.m_harvestRadius;
                    values.ScytheReachMax = scythe.m_attack.m_harvestRadiusMaxLevel;
                }
                ItemDrop.ItemData.SharedData hammer = Item("Hammer");
                if (hammer != null)
                {
                    values.HammerWearCut = hammer.m_placementDurabilityMax;
                }
                ItemDrop.ItemData.SharedData cultivator = Item("Cultivator");
                if (cultivator != null)
                {
                    values.CultivatorWearCut = cultivator.m_placementDurabilityMax;
                }
            }
            catch (Exception e)
            {
                Safely.Log("Detailed skills", e);
            }
            // Logged once per session, from the first player decorated.
            if (!_loggedValues)
            {
                _loggedValues = true;
                Plugin.Log.LogInfo(
                    string.Format("[Skills] Game values: swim stamina {0}-{1}/s, extra item chance {2}, ",
                        values.SwimDrainMin, values.SwimDrainMax, values.CraftBonusChance)
                    + string.Format("crafting time cut {0}, extra harvest chance {1}, hooked fish stamina {2}-{3}/s, ",
                        values.CraftTimeCut, values.PickBonusChance, values.HookedDrainMin, values.HookedDrainMax)
                    + string.Format("scythe reach {0}-{1} m, hammer wear cut {2}, cultivator wear cut {3}; ",
                        values.ScytheReachMin, values.ScytheReachMax, values.HammerWearCut, values.CultivatorWearCut)
                    + string.Format("death loss {0} x world rate {1}, no skill drain for {2} s.",
                        player.GetSkills().m_DeathLowerFactor, Game.m_skillReductionRate, player.m_hardDeathCooldown));
            }
            return values;
        }

        private static T Prefab<T>(string name) where T : Component
        {
            // Returns null when the scene isn't ready, the prefab is missing, or it lacks a T
            // component.
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            return prefab != null ? prefab.GetComponent<T>() : null;
        }

        private static ItemDrop.ItemData.SharedData Item(string name)
        {
            // Same null chain through ObjectDB, returning the item's shared data that every
            // instance reads.
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            return drop != null ? drop.m_itemData.m_shared : null;
        }

        // Attached to every skills dialog row: which skill it shows and how it pins.
        public class Row : MonoBehaviour, IPointerClickHandler, IEventSystemHandler
        {
            public Skills.SkillType Skill;
            public SkillsDialog Dialog;
            /// <summary>
            /// True when the row has its own Button; OnPointerClick then ignores clicks so one
            /// click doesn't toggle twice.
            /// </summary>
            public bool ByButton;

            public void OnPointerClick(PointerEventData eventData)
            {
                // Only left clicks on rows without a button pin, so other mouse buttons do nothing
                // here.
                if (!ByButton && eventData.button == PointerEventData.InputButton.Left)
                {
                    Clicked(this);
                }
            }
        }
    }
}
