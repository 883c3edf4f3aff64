/*
 * Adds a search box above the crafting recipe list by cloning the build menu's search field, and
 * filters the recipes by its text. The field is created on the first UpdateCraftingPanel while the
 * option is on. ApplyVisibility then shows or hides it: when shown, the tops of the recipe list
 * and its scroll view move down by the field's height plus a gap and m_recipeListBaseSize shrinks
 * by the same amount, and hiding undoes both. Typing reruns UpdateCraftingPanel, whose
 * UpdateRecipeList call is prefixed to drop non-matching recipes, and a focused field makes
 * Chat.HasFocus report true.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using ValheimPureQoLModPack.Utils;

namespace ValheimPureQoLModPack.Patches;

public static class CraftingSearchPatches
{
    /// <summary>
    /// Space, in offset units, left between the field's bottom and the moved list top.
    /// </summary>
    private const float Gap = 4f;

    private static TMP_InputField? _field;
    private static RectTransform? _fieldRect;
    /// <summary>
    /// Whether the list tops and base size are currently reduced; ApplyVisibility shifts them only
    /// when this differs from Active, so the shift is never applied twice.
    /// </summary>
    private static bool _shrunk;
    private static float _height;

    // Original top offsets of the recipe list and its scroll view, saved at creation.
    private static readonly List<KeyValuePair<RectTransform, Vector2>> ListTops = new();

    private static bool Active => Plugin.ModEnabled.Value && Plugin.CraftingSearchEnabled.Value;

    /// <summary>
    /// Empty when the option is off or the field doesn't exist, so filtering stops at once;
    /// trimming makes a whitespace-only search list everything.
    /// </summary>
    private static string SearchText =>
        (Active && _field != null ? _field.text : "").Trim();

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.UpdateCraftingPanel))]
    [HarmonyWrapSafe]
    public static class UpdateCraftingPanelPatch
    {
        [HarmonyPrefix]
        public static void Prefix(InventoryGui __instance)
        {
            // If Create finds no source field or list, _field stays null and creation is attempted
            // again on the next call while active.
            if (_field == null && Active) Create(__instance);
            ApplyVisibility();
        }
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.UpdateRecipeList))]
    [HarmonyWrapSafe]
    public static class UpdateRecipeListPatch
    {
        // Drops the recipes whose localized item name doesn't contain the search text.
        [HarmonyPrefix]
        public static void Prefix(List<Recipe> recipes)
        {
            var search = SearchText;
            if (search.Length == 0) return;
            // Edits the list passed in, before the game builds the entries from it; the match is a
            // case-insensitive substring, so "bronze" keeps "Bronze nails". While a search is set,
            // null recipes and recipes without an item are dropped as well.
            recipes.RemoveAll(recipe =>
                recipe == null || recipe.m_item == null ||
                Localization.instance.Localize(recipe.m_item.m_itemData.m_shared.m_name)
                             .IndexOf(search, StringComparison.OrdinalIgnoreCase) < 0);
        }
    }

    private static void Create(InventoryGui gui)
    {
        // m_searchField is read by reflection from the HUD's build menu; the result is null if the
        // field, the HUD or the build menu is absent.
        var sourceField = Hud.instance != null && Hud.instance.m_buildUi != null
            ? AccessTools.Field(typeof(BuildUi), "m_searchField")?.GetValue(Hud.instance.m_buildUi) as TMP_InputField
            : null;
        var list = gui.m_recipeListRoot != null
            ? gui.m_recipeListRoot.GetComponentInParent<ScrollRect>(true)
            : null;
        if (sourceField == null || list == null)
        {
            Plugin.Log.LogWarning($"[CraftSearch] Build menu search field ({sourceField != null}) or recipe list ({list != null}) not found; no crafting search.");
            Plugin.CraftingSearchEnabled.SettingChanged -= OnSettingChanged;
            return;
        }

        var listRect = (RectTransform)list.transform;
        // Placed under the list's parent so its anchors and offsets share the list's coordinate
        // space.
        var clone = UnityEngine.Object.Instantiate(sourceField.gameObject, listRect.parent, false);
        clone.name = "QoLCraftingSearch";
        clone.SetActive(true);
        // As on the queue button, the clone's gamepad controllers and their hints are removed.
        foreach (var gamePad in clone.GetComponentsInChildren<UIGamePad>(true))
        {
            if (gamePad.m_hint != null) gamePad.m_hint.SetActive(false);
            UnityEngine.Object.Destroy(gamePad);
        }

        _field = clone.GetComponent<TMP_InputField>();
        // Fresh events drop the listeners carried over from the build menu's field, so typing here
        // doesn't drive the build search.
        _field.onValueChanged = new TMP_InputField.OnChangeEvent();
        _field.onSelect = new TMP_InputField.SelectionEvent();
        _field.onDeselect = new TMP_InputField.SelectionEvent();
        // Empties the copied text without firing the value-changed listener.
        _field.SetTextWithoutNotify("");
        _field.onValueChanged.AddListener(_ =>
        {
            if (InventoryGui.instance != null && InventoryGui.IsVisible())
                InventoryGui.instance.UpdateCraftingPanel();
        });

        // At least 24: a source field 20 high gives 24.
        _height = Mathf.Max(24f, ((RectTransform)sourceField.transform).rect.height);
        _fieldRect = (RectTransform)clone.transform;
        _fieldRect.localScale = Vector3.one;
        _fieldRect.pivot = new Vector2(0.5f, 1f);
        // Both vertical anchors sit at the list's top, and the offsets span from the list's top
        // offset down by _height: with a top offset of -10 and height 30 the field covers -40 to
        // -10, and the list's top later moves to -44.
        _fieldRect.anchorMin = new Vector2(listRect.anchorMin.x, listRect.anchorMax.y);
        _fieldRect.anchorMax = listRect.anchorMax;
        _fieldRect.offsetMin = new Vector2(listRect.offsetMin.x, listRect.offsetMax.y - _height);
        _fieldRect.offsetMax = listRect.offsetMax;

        ListTops.Clear();
        // The original offsets are saved, so each shift is computed from them rather than stacking
        // on the previous one.
        ListTops.Add(new KeyValuePair<RectTransform, Vector2>(listRect, listRect.offsetMax));
        // The recipe list's scroll view, if it sits in the same parent, has to shrink as well.
        if (gui.m_recipeListScroll != null && gui.m_recipeListScroll.transform.parent == listRect.parent)
        {
            var scroll = (RectTransform)gui.m_recipeListScroll.transform;
            ListTops.Add(new KeyValuePair<RectTransform, Vector2>(scroll, scroll.offsetMax));
        }

        // Nothing has moved yet; the next ApplyVisibility performs the shift.
        _shrunk = false;
        // Subscribed only after the field was created successfully.
        Plugin.CraftingSearchEnabled.SettingChanged += OnSettingChanged;
        Plugin.Log.LogInfo($"[CraftSearch] Search field added above the recipe list ({listRect.rect.size}), in {Path(listRect.parent)}.");
    }

    /// <summary>
    /// Runs whenever the crafting search option is toggled.
    /// </summary>
    private static void OnSettingChanged(object? sender, EventArgs e) =>
        Safely.Run("Crafting search", () =>
        {
            ApplyVisibility();
            // The recipe list may otherwise keep its previous filtering until the next UpdateCraftingPanel.
            if (InventoryGui.instance != null && InventoryGui.IsVisible())
                InventoryGui.instance.UpdateCraftingPanel();
        });

    private static void ApplyVisibility()
    {
        if (_field == null) return;
        var active = Active;
        if (_field.gameObject.activeSelf != active) _field.gameObject.SetActive(active);
        // Hiding clears the text, so the filter doesn't linger when the field returns.
        if (!active) _field.SetTextWithoutNotify("");
        // Refresh its graphics whenever it's shown.
        if (active) Redraw();

        if (active == _shrunk) return;
        foreach (var entry in ListTops)
        {
            var list = entry.Key;
            var top = entry.Value;
            if (list == null) continue;
            list.offsetMax = active ? new Vector2(top.x, top.y - _height - Gap) : top;
        }
        if (InventoryGui.instance != null)
            InventoryGui.instance.m_recipeListBaseSize += active ? -(_height + Gap) : (_height + Gap);
        _shrunk = active;
    }

    private static void Redraw()
    {
        // Culled renderers are unculled and every graphic is marked for redrawing.
        foreach (var graphic in _field!.GetComponentsInChildren<Graphic>(true))
        {
            if (graphic.canvasRenderer.cull) graphic.canvasRenderer.cull = false;
            graphic.SetAllDirty();
        }
        // The text mesh is rebuilt right away.
        if (_field.textComponent != null) _field.textComponent.ForceMeshUpdate(false);
        if (_fieldRect != null) LayoutRebuilder.MarkLayoutForRebuild(_fieldRect);
    }

    /// <summary>
    /// Builds the parent chain from the root down, joined with "/", tagging masking, scrolling and
    /// canvas-group components; its only use here is the log line above.
    /// </summary>
    private static string Path(Transform? transform)
    {
        var path = "";
        for (var t = transform; t != null; t = t.parent)
        {
            var part = t.name;
            if (t.GetComponent<RectMask2D>() != null) part += "[RectMask2D]";
            if (t.GetComponent<Mask>() != null) part += "[Mask]";
            if (t.GetComponent<ScrollRect>() != null) part += "[ScrollRect]";
            if (t.GetComponent<CanvasGroup>() != null) part += "[CanvasGroup]";
            path = path.Length == 0 ? part : part + "/" + path;
        }
        return path;
    }

    // The search text is cleared each time the inventory opens.
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Show))]
    [HarmonyWrapSafe]
    public static class ShowPatch
    {
        [HarmonyPostfix]
        public static void Postfix()
        {
            // Clears without notifying, so no panel refresh is triggered.
            if (_field != null) _field.SetTextWithoutNotify("");
        }
    }

    // A focused search box would otherwise let typing trigger movement, building and every shortcut; treat it like a focused chat.
    [HarmonyPatch(typeof(Chat), nameof(Chat.HasFocus))]
    [HarmonyWrapSafe]
    public static class ChatHasFocusPatch
    {
        [HarmonyPostfix]
        public static void Postfix(ref bool __result)
        {
            // Only ever turns false into true; an unfocused field leaves the result alone.
            if (!__result && _field != null && _field.isFocused) __result = true;
        }
    }
}
