using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using ValheimPureQoLModPack.Utils;

namespace ValheimPureQoLModPack.Patches;

public static class CraftingQueuePatches
{
    /// <summary>
    /// The Craft button ends at 68% of the panel width and the queue button starts at 70%, which
    /// leaves a 2% gap between them.
    /// </summary>
    private const float CraftEnd = 0.68f;
    private const float QueueStart = 0.70f;

    private static Button _queueButton;
    private static TMP_Text _queueLabel;

    // Anchor/offset pairs for the widths the split changes: the Craft button and the
    // work-progress panel. The full widths are restored when the queue is switched off.
    private static readonly List<KeyValuePair<RectTransform, Vector2>> FullWidth = new();
    /// <summary>
    /// Both lists hold two entries per rect, anchorMax followed by offsetMax, so SetSplit reads
    /// them in pairs.
    /// </summary>
    private static readonly List<KeyValuePair<RectTransform, Vector2>> SplitWidth = new();
    private static bool _split;

    private static void ShrinkToLeft(RectTransform rect)
    {
        // Only items that start left of the split point and have a width get shrunk.
        if (rect.anchorMin.x >= CraftEnd || rect.anchorMin.x >= rect.anchorMax.x)
        {
            return;
        }

        FullWidth.Add(new KeyValuePair<RectTransform, Vector2>(rect, rect.anchorMax));
        FullWidth.Add(new KeyValuePair<RectTransform, Vector2>(rect, rect.offsetMax));

        // The y anchors stay untouched so the bottom-left panel keeps its height;
        // only the right end of the item moves, to the split point.
        float oldMaxRight = rect.offsetMax.x;
        rect.anchorMax = new Vector2(Mathf.Min(rect.anchorMax.x, CraftEnd), rect.anchorMax.y);
        // A positive right offset would push the item back past the split, so it is cut to at most
        // 0.
        rect.offsetMax = new Vector2(Mathf.Min(oldMaxRight, 0f), rect.offsetMax.y);

        SplitWidth.Add(new KeyValuePair<RectTransform, Vector2>(rect, rect.anchorMax));
        SplitWidth.Add(new KeyValuePair<RectTransform, Vector2>(rect, rect.offsetMax));

        // Shrinking leaves the layout split, so _split has to match it; otherwise SetSplit(true)
        // would return early.
        _split = true;
    }

    // Toggles the split by restoring the cached anchor/offset pairs.
    private static void SetSplit(bool split)
    {
        // Skipped when the state already matches, which keeps UpdateRecipe from rewriting the
        // rects each time it runs.
        if (_split == split)
        {
            return;
        }

        _split = split;
        List<KeyValuePair<RectTransform, Vector2>> pairs = split ? SplitWidth : FullWidth;
        for (int i = 0; i + 1 < pairs.Count; i += 2)
        {
            RectTransform rect = pairs[i].Key;
            if (rect == null)
            {
                continue;
            }

            rect.anchorMax = pairs[i].Value;
            rect.offsetMax = pairs[i + 1].Value;
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "Awake")]
    public static class AwakePatch
    {
        [HarmonyPostfix]
        public static void Postfix(InventoryGui __instance)
        {
            if (!Plugin.ModEnabled.Value)
            {
                return;
            }

            // A new InventoryGui has new rects, so pairs from an older one are dropped.
            FullWidth.Clear();
            SplitWidth.Clear();

            Button craftButton = __instance.m_craftButton;
            if (craftButton == null)
            {
                Plugin.Log.LogWarning("[CraftQueue] Craft button not found; skipping Queue button.");
                return;
            }

            // Clone the Craft button itself so the queue button shares its exact
            // visuals, and place it on the right 30% of the craft panel, beside
            // the narrowed Craft button.
            GameObject queueObject = Object.Instantiate(craftButton.gameObject, craftButton.transform.parent, false);
            queueObject.name = "CraftQueueButton";

            RectTransform craftRect = craftButton.GetComponent<RectTransform>();
            Plugin.Log.LogInfo($"[CraftQueue] Craft button anchors {craftRect.anchorMin}-{craftRect.anchorMax}, size {craftRect.rect.size}, pos {craftRect.anchoredPosition}");
            ShrinkToLeft(craftRect);

            // Also narrow the workshop progress panel — it shows the item being
            // worked on, so it must not hide behind the queue button.
            RectTransform progressPanel = __instance.m_craftProgressPanel as RectTransform;
            // Only narrowed when it shares the Craft button's parent; otherwise the 0–0.68 anchors
            // would mean a different panel.
            if (progressPanel != null && progressPanel.parent == craftRect.parent)
            {
                Plugin.Log.LogInfo($"[CraftQueue] Progress panel anchors {progressPanel.anchorMin}-{progressPanel.anchorMax}, size {progressPanel.rect.size}");
                ShrinkToLeft(progressPanel);
            }

            RectTransform rect = queueObject.GetComponent<RectTransform>();
            rect.localScale = Vector3.one;
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchorMin = new Vector2(QueueStart, 0f);
            rect.anchorMax = new Vector2(1f, 1f);
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
            // Set here and reapplied in every UpdateRecipe, so offset config changes show up
            // without a restart.
            rect.anchoredPosition = new Vector2(
                Plugin.QueueButtonOffsetX.Value,
                Plugin.QueueButtonOffsetY.Value);

            // The clone carries the Craft button's gamepad components and hints;
            // hide the hints and remove the components.
            foreach (UIGamePad pad in queueObject.GetComponentsInChildren<UIGamePad>(true))
            {
                if (pad.m_hint != null)
                {
                    pad.m_hint.SetActive(false);
                }
                Object.Destroy(pad);
            }

            _queueButton = queueObject.GetComponent<Button>();
            // The clone carries a copy of the Craft button's listeners, so the event is replaced
            // instead of just added to.
            _queueButton.onClick = new Button.ButtonClickedEvent();
            _queueButton.onClick.AddListener(() => CraftingQueue.Enqueue(InventoryGui.instance, Player.m_localPlayer));

            _queueLabel = queueObject.GetComponentInChildren<TMP_Text>(true);
        }
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.UpdateRecipe))]
    public static class UpdateRecipePatch
    {
        [HarmonyPostfix]
        public static void Postfix(InventoryGui __instance, Player player)
        {
            if (!Plugin.ModEnabled.Value)
            {
                return;
            }

            if (!Plugin.CraftingQueueEnabled.Value)
            {
                if (CraftingQueue.Count > 0)
                {
                    // Switching the queue off drops pending entries; the false flag is also used
                    // on hide, unlike the true used on cancel.
                    CraftingQueue.Clear(player, false);
                }
                if (_queueButton != null)
                {
                    _queueButton.gameObject.SetActive(false);
                }
                SetSplit(false);
                return;
            }

            SetSplit(true);

            // Each recipe refresh gets a chance to start the next queued craft.
            CraftingQueue.TryStartNext(__instance, player);

            if (_queueButton == null)
            {
                return;
            }

            ((RectTransform)_queueButton.transform).anchoredPosition = new Vector2(
                Plugin.QueueButtonOffsetX.Value,
                Plugin.QueueButtonOffsetY.Value);

            // Station upgrades bypass the queue, so leave the button off for those.
            CraftingStation station = player.GetCurrentCraftingStation();
            // Hidden when no recipe is selected and at upgrade stations.
            bool visible = __instance.m_selectedRecipe.Recipe != null && !(station != null && station.m_upgrader);
            _queueButton.gameObject.SetActive(visible);

            _queueButton.interactable = true;
            if (_queueLabel != null)
            {
                _queueLabel.text = CraftingQueue.Count > 0
                    ? ModLocalization.Get("qol_queue_button_count", CraftingQueue.Count.ToString())
                    : ModLocalization.Get("qol_queue_button");
            }
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "OnCraftCancelPressed")]
    public static class CancelPatch
    {
        [HarmonyPostfix]
        public static void Postfix() => CraftingQueue.Clear(Player.m_localPlayer, true);
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Hide))]
    public static class HidePatch
    {
        [HarmonyPostfix]
        public static void Postfix() => CraftingQueue.Clear(Player.m_localPlayer, false);
    }
}
