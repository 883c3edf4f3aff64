/*
 * Adds a queue button beside the crafting screen's Craft button and keeps it in step with the
 * crafting queue. On InventoryGui.Awake the Craft button is cloned, and the Craft button and
 * progress panel are narrowed to the left share of their parent, with both their full and narrowed
 * geometry recorded. Each UpdateRecipe applies or undoes that split according to the option,
 * starts the next queued craft when it can, and refreshes the button's visibility, position and
 * label. Cancelling a craft or hiding the interface clears the queue; the queue itself lives in
 * CraftingQueue, and these patches only forward clicks and refresh.
 */
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using ValheimPureQoLModPack.Utils;

namespace ValheimPureQoLModPack.Patches;

public static class CraftingQueuePatches
{
    // Right edge of the craft/cancel buttons and left edge of the queue button, as fractions of
    // the parent's width.
    private const float CraftEnd = 0.68f;
    private const float QueueStart = 0.7f;

    private static Button? _queueButton;
    private static TMP_Text? _queueLabel;

    // When the queue button is on, the craft button and the progress panel shrink to the left part,
    // leaving the area from QueueStart to the right edge for the queue button; the original
    // geometry is saved for when it goes off. "_split" tells whether the change is applied.
    private static readonly List<KeyValuePair<RectTransform, Vector2>> FullWidth = new();
    /// <summary>
    /// Both lists hold two entries per rect, anchorMax first and then offsetMax, and SetSplit reads
    /// them in that pairing.
    /// </summary>
    private static readonly List<KeyValuePair<RectTransform, Vector2>> SplitWidth = new();
    private static bool _split;

    private static void ShrinkToLeft(RectTransform rect)
    {
        // Records nothing for a rect that already starts at or right of CraftEnd, or that isn't
        // stretched horizontally (min anchor not below max), so such rects are never moved.
        if (rect.anchorMin.x >= CraftEnd || rect.anchorMin.x >= rect.anchorMax.x) return;
        FullWidth.Add(new KeyValuePair<RectTransform, Vector2>(rect, rect.anchorMax));
        FullWidth.Add(new KeyValuePair<RectTransform, Vector2>(rect, rect.offsetMax));

        var right = rect.offsetMax.x;
        rect.anchorMax = new Vector2(Mathf.Min(rect.anchorMax.x, CraftEnd), rect.anchorMax.y);
        // The right offset is capped at 0 so the edge can't reach past the new anchor: a right
        // offset of 10 becomes 0, while -5 stays -5.
        rect.offsetMax = new Vector2(Mathf.Min(right, 0f), rect.offsetMax.y);

        SplitWidth.Add(new KeyValuePair<RectTransform, Vector2>(rect, rect.anchorMax));
        SplitWidth.Add(new KeyValuePair<RectTransform, Vector2>(rect, rect.offsetMax));
        // Marks the split as applied, so the first SetSplit(true) returns early and only
        // SetSplit(false) writes the saved geometry back.
        _split = true;
    }

    private static void SetSplit(bool split)
    {
        // Returns early when nothing changes, so calling it on every recipe update costs nothing.
        if (_split == split) return;
        _split = split;
        var points = split ? SplitWidth : FullWidth;
        // Walks the list pair by pair; the i + 1 bound keeps an odd trailing entry from being
        // read.
        for (var i = 0; i + 1 < points.Count; i += 2)
        {
            var rect = points[i].Key;
            // Unity's null check, which also skips a rect whose object has been destroyed.
            if (rect == null) continue;
            rect.anchorMax = points[i].Value;
            rect.offsetMax = points[i + 1].Value;
        }
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Awake))]
    [HarmonyWrapSafe]
    public static class AwakePatch
    {
        [HarmonyPostfix]
        public static void Postfix(InventoryGui __instance)
        {
            if (!Plugin.ModEnabled.Value) return;
            // The lists are rebuilt for each new InventoryGui, so rects from an earlier one are
            // dropped.
            FullWidth.Clear();
            SplitWidth.Clear();
            if (__instance.m_craftButton == null)
            {
                Plugin.Log.LogWarning("[CraftQueue] Craft button not found; skipping Queue button.");
                return;
            }

            // The queue button is a copy of the Craft button, so it looks consistent with the stock interface.
            var clone = Object.Instantiate(__instance.m_craftButton.gameObject,
                __instance.m_craftButton.transform.parent, false);
            clone.name = "CraftQueueButton";

            // Log the craft button's geometry once, to keep checking the layout on other resolutions.
            var craftRect = __instance.m_craftButton.GetComponent<RectTransform>();
            Plugin.Log.LogInfo($"[CraftQueue] Craft button anchors {craftRect.anchorMin}-{craftRect.anchorMax}, size {craftRect.rect.size}, pos {craftRect.anchoredPosition}");

            // Shrink the craft button and the progress panel to the left part so the right part is free
            // for the queue button.
            ShrinkToLeft(craftRect);
            // The progress panel is narrowed only when it is a sibling of the Craft button,
            // because CraftEnd is a fraction of that shared parent.
            if (__instance.m_craftProgressPanel is RectTransform progress &&
                progress.parent == craftRect.parent)
            {
                Plugin.Log.LogInfo($"[CraftQueue] Progress panel anchors {progress.anchorMin}-{progress.anchorMax}, size {progress.rect.size}");
                ShrinkToLeft(progress);
            }

            var rect = clone.GetComponent<RectTransform>();
            rect.localScale = Vector3.one;
            rect.pivot = new Vector2(0.5f, 0.5f);
            // The clone fills the parent's full height from QueueStart to the right edge, leaving
            // a gap of 0.02 of the width after the Craft button; the configured offsets then shift
            // it.
            rect.anchorMin = new Vector2(QueueStart, 0f);
            rect.anchorMax = new Vector2(1f, 1f);
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
            rect.anchoredPosition = new Vector2(Plugin.QueueButtonOffsetX.Value, Plugin.QueueButtonOffsetY.Value);

            // The clone's gamepad controllers and their hints would act like the craft button's, so they
            // are removed.
            foreach (var gamePad in clone.GetComponentsInChildren<UIGamePad>(true))
            {
                if (gamePad.m_hint != null) gamePad.m_hint.SetActive(false);
                Object.Destroy(gamePad);
            }

            _queueButton = clone.GetComponent<Button>();
            // A new event drops the listeners copied from the Craft button, so a click only
            // enqueues.
            _queueButton.onClick = new Button.ButtonClickedEvent();
            _queueButton.onClick.AddListener(() =>
                CraftingQueue.Enqueue(InventoryGui.instance, Player.m_localPlayer));

            _queueLabel = clone.GetComponentInChildren<TMP_Text>(true);
            if (_queueLabel != null)
            {
                // Text and count stay on one line; the font shrinks to fit into the box instead.
                _queueLabel.textWrappingMode = TextWrappingModes.NoWrap;
                if (!_queueLabel.enableAutoSizing)
                {
                    // The current size becomes the maximum and the minimum is at most 12: size 18
                    // gives 12–18, while size 10 gives 10–10.
                    _queueLabel.fontSizeMax = _queueLabel.fontSize;
                    _queueLabel.fontSizeMin = Mathf.Min(_queueLabel.fontSize, 12f);
                    _queueLabel.enableAutoSizing = true;
                }
                Plugin.Log.LogInfo($"[CraftQueue] Queue label: font {_queueLabel.fontSizeMin}-{_queueLabel.fontSizeMax}, box {_queueLabel.rectTransform.rect.size}");
            }
        }
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.UpdateRecipe))]
    [HarmonyWrapSafe]
    public static class UpdateRecipePatch
    {
        [HarmonyPostfix]
        public static void Postfix(InventoryGui __instance, Player player)
        {
            if (!Plugin.ModEnabled.Value) return;

            // Option off: empty the queue (without ending an in-progress craft) and hide the button that may have appeared.
            if (!Plugin.CraftingQueueEnabled.Value)
            {
                if (CraftingQueue.Count > 0) CraftingQueue.Clear(player, false);
                if (_queueButton != null) _queueButton.gameObject.SetActive(false);
                SetSplit(false);
                return;
            }

            // Restores the narrowed layout after the option is turned back on; while already split
            // it does nothing.
            SetSplit(true);

            // Start the next queued craft when possible.
            CraftingQueue.TryStartNext(__instance, player);

            if (_queueButton == null) return;

            // Re-applied for the option changes to take effect on the button too.
            ((RectTransform)_queueButton.transform).anchoredPosition =
                new Vector2(Plugin.QueueButtonOffsetX.Value, Plugin.QueueButtonOffsetY.Value);

            // Shown while a recipe is selected, except at an upgrading station.
            var station = player.GetCurrentCraftingStation();
            // Recipe is null when nothing is selected, which hides the button.
            var canQueue = __instance.m_selectedRecipe.Recipe != null &&
                           (station == null || !station.m_upgrader);
            _queueButton.gameObject.SetActive(canQueue);
            // Set on every update, whether or not the materials are there; the click goes straight
            // to CraftingQueue.Enqueue.
            _queueButton.interactable = true;

            // The label shows the count only while the queue has entries.
            if (_queueLabel != null)
                _queueLabel.text = CraftingQueue.Count > 0
                    ? ModLocalization.Get("qol_queue_button_count", CraftingQueue.Count.ToString())
                    : ModLocalization.Get("qol_queue_button");
        }
    }

    // The Cancel button ends the current craft; whatever was left in the queue is discarded as well.
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnCraftCancelPressed))]
    [HarmonyWrapSafe]
    public static class CancelPatch
    {
        [HarmonyPostfix]
        public static void Postfix()
        {
            // Passes true here, unlike Hide and the option-off branch, which pass false.
            CraftingQueue.Clear(Player.m_localPlayer, true);
        }
    }

    // Leaving the interface discards the queue as well (whatever was left in it doesn't start on its own afterwards).
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Hide))]
    [HarmonyWrapSafe]
    public static class HidePatch
    {
        [HarmonyPostfix]
        public static void Postfix()
        {
            CraftingQueue.Clear(Player.m_localPlayer, false);
        }
    }
}
