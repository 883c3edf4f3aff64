/*
 * Adds a text field above the crafting recipe list that filters recipes by localized item name.
 * The field is a clone of the build menu's search box, created on the first crafting panel update
 * while the feature is active. Every panel update then reconciles its visibility; on a change, it
 * lowers or restores the recipe list's top edge and m_recipeListBaseSize by the field height plus
 * Gap. Typing refreshes the panel, and the recipe-list prefix removes non-matching recipes before
 * the list is built.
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
    private const float Gap = 4f;

    private static TMP_InputField _field;
    private static RectTransform _fieldRect;
    private static readonly List<KeyValuePair<RectTransform, Vector2>> ListTops = new();
    private static bool _shrunk;
    private static float _height;

    private static bool Active => Plugin.ModEnabled.Value && Plugin.CraftingSearchEnabled.Value;

    /// <summary>
    /// Trimmed text, or empty when the feature is off or no field exists yet. An empty result turns
    /// filtering off.
    /// </summary>
    private static string SearchText => Active && _field != null ? _field.text.Trim() : "";

    // Clones the build menu's search box and places it above the recipe list.
    private static void Create(InventoryGui gui)
    {
        BuildUi buildUi = Hud.instance != null ? Hud.instance.m_buildUi : null;
        // The build menu's search box is read through reflection on m_searchField. A null at any
        // step leaves source null.
        TMP_InputField source = buildUi != null ? AccessTools.Field(typeof(BuildUi), "m_searchField")?.GetValue(buildUi) as TMP_InputField : null;
        ScrollRect scroll = gui.m_recipeListRoot != null ? gui.m_recipeListRoot.GetComponentInParent<ScrollRect>(true) : null;
        if (source == null || scroll == null)
        {
            Plugin.Log.LogWarning($"[CraftSearch] Build menu search field ({source != null}) or recipe list ({scroll != null}) not found; no crafting search.");
            // _field stays null here, so each later panel update while the feature is active calls
            // Create again.
            Plugin.CraftingSearchEnabled.SettingChanged -= OnSettingChanged;
            return;
        }

        RectTransform list = (RectTransform)scroll.transform;
        GameObject clone = UnityEngine.Object.Instantiate(source.gameObject, list.parent, false);
        clone.name = "QoLCraftingSearch";
        clone.SetActive(true);

        // Drop the clone's gamepad hints and bindings.
        foreach (UIGamePad pad in clone.GetComponentsInChildren<UIGamePad>(true))
        {
            if (pad.m_hint != null)
            {
                pad.m_hint.SetActive(false);
            }
            UnityEngine.Object.Destroy(pad);
        }

        _field = clone.GetComponent<TMP_InputField>();

        // The clone keeps the source's scene-bound events.
        _field.onValueChanged = new TMP_InputField.OnChangeEvent();
        _field.onSelect = new TMP_InputField.SelectionEvent();
        _field.onDeselect = new TMP_InputField.SelectionEvent();
        _field.SetTextWithoutNotify("");
        // Each edit rebuilds the crafting panel, which runs the recipe filter. The refresh is
        // skipped while the inventory is hidden.
        _field.onValueChanged.AddListener(_ =>
        {
            if (InventoryGui.instance != null && InventoryGui.IsVisible())
            {
                InventoryGui.instance.UpdateCraftingPanel(focus: false);
            }
        });

        // The field takes the source's height, with a floor of 24 units.
        _height = Mathf.Max(24f, ((RectTransform)source.transform).rect.height);
        _fieldRect = (RectTransform)clone.transform;
        _fieldRect.localScale = Vector3.one;
        _fieldRect.pivot = new Vector2(0.5f, 1f);
        // With the pivot at the top and anchors on the list's top edge, the field spans the list's
        // width. It reaches _height down from the list's top offset, into the strip
        // ApplyVisibility frees by lowering the list.
        _fieldRect.anchorMin = new Vector2(list.anchorMin.x, list.anchorMax.y);
        _fieldRect.anchorMax = list.anchorMax;
        _fieldRect.offsetMin = new Vector2(list.offsetMin.x, list.offsetMax.y - _height);
        _fieldRect.offsetMax = list.offsetMax;

        // Remember the tops of the recipe list and its scroll view so they can be
        // lowered below the field.
        ListTops.Clear();
        ListTops.Add(new KeyValuePair<RectTransform, Vector2>(list, list.offsetMax));
        // The masked scroll view is only moved when it shares the list's parent, so both offsets
        // are relative to the same rect.
        if (gui.m_recipeListScroll != null && gui.m_recipeListScroll.transform.parent == list.parent)
        {
            RectTransform masked = (RectTransform)gui.m_recipeListScroll.transform;
            ListTops.Add(new KeyValuePair<RectTransform, Vector2>(masked, masked.offsetMax));
        }
        // Nothing has been lowered yet, so the next ApplyVisibility call performs the first shift.
        _shrunk = false;

        Plugin.CraftingSearchEnabled.SettingChanged += OnSettingChanged;
        Plugin.Log.LogInfo($"[CraftSearch] Search field added above the recipe list ({list.rect.size}), in {Path(list.parent)}.");
    }

    private static void OnSettingChanged(object sender, EventArgs e)
    {
        ApplyVisibility();
        if (InventoryGui.instance != null && InventoryGui.IsVisible())
        {
            InventoryGui.instance.UpdateCraftingPanel(focus: false);
        }
    }

    private static void ApplyVisibility()
    {
        if (_field == null)
        {
            return;
        }

        bool active = Active;
        if (_field.gameObject.activeSelf != active)
        {
            _field.gameObject.SetActive(active);
        }
        if (!active)
        {
            _field.SetTextWithoutNotify("");
        }

        // The show/hide cycle can leave the clone's graphics culled and their UI
        // layout unbuilt, which renders as invisible text.
        if (active)
        {
            Redraw();
        }

        // The shift is applied once per change of state, so repeated calls never lower the list
        // twice. For example, height 30 with Gap 4 moves a list top at offset 0 to -34 and reduces
        // m_recipeListBaseSize by 34. Switching off restores the saved offsets and adds 34 back.
        if (active == _shrunk)
        {
            return;
        }
        foreach (KeyValuePair<RectTransform, Vector2> pair in ListTops)
        {
            if (pair.Key != null)
            {
                pair.Key.offsetMax = active
                    ? new Vector2(pair.Value.x, pair.Value.y - _height - Gap)
                    : pair.Value;
            }
        }

        if (InventoryGui.instance != null)
        {
            InventoryGui.instance.m_recipeListBaseSize += active ? -(_height + Gap) : _height + Gap;
        }
        _shrunk = active;
    }

    /// <summary>
    /// Clears culling on every graphic under the field, marks each one dirty, rebuilds the text
    /// mesh and queues a layout rebuild of the field's rect.
    /// </summary>
    private static void Redraw()
    {
        foreach (Graphic graphic in _field.GetComponentsInChildren<Graphic>(true))
        {
            if (graphic.canvasRenderer.cull)
            {
                graphic.canvasRenderer.cull = false;
            }
            graphic.SetAllDirty();
        }
        if (_field.textComponent != null)
        {
            _field.textComponent.ForceMeshUpdate();
        }
        if (_fieldRect != null)
        {
            LayoutRebuilder.MarkLayoutForRebuild(_fieldRect);
        }
    }

    /// <summary>
    /// Builds the hierarchy path from the root down to transform, tagging each level that has a
    /// mask, scroll rect or canvas group. It is used only in the log line.
    /// </summary>
    private static string Path(Transform transform)
    {
        string path = "";
        for (Transform t = transform; t != null; t = t.parent)
        {
            string segment = t.name;
            if (t.GetComponent<RectMask2D>() != null)
            {
                segment += "[RectMask2D]";
            }
            if (t.GetComponent<Mask>() != null)
            {
                segment += "[Mask]";
            }
            if (t.GetComponent<ScrollRect>() != null)
            {
                segment += "[ScrollRect]";
            }
            if (t.GetComponent<CanvasGroup>() != null)
            {
                segment += "[CanvasGroup]";
            }
            path = path.Length == 0 ? segment : segment + "/" + path;
        }
        return path;
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.UpdateCraftingPanel))]
    public static class UpdateCraftingPanelPatch
    {
        [HarmonyPrefix]
        public static void Prefix(InventoryGui __instance)
        {
            // Creation is lazy and repeats until it succeeds. Visibility is reconciled on every
            // panel update, which also picks up a setting changed while the inventory was closed.
            if (_field == null && Active)
            {
                Create(__instance);
            }
            ApplyVisibility();
        }
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.UpdateRecipeList))]
    public static class UpdateRecipeListPatch
    {
        [HarmonyPrefix]
        public static void Prefix(List<Recipe> recipes)
        {
            string query = SearchText;
            if (query.Length == 0)
            {
                return;
            }

            // Edits the list the original receives, in place. It drops null recipes, recipes
            // without an item, and those whose localized name lacks the query, compared ordinally
            // and case-insensitively.
            recipes.RemoveAll(recipe => recipe == null || recipe.m_item == null
                || Localization.instance.Localize(recipe.m_item.m_itemData.m_shared.m_name)
                    .IndexOf(query, StringComparison.OrdinalIgnoreCase) < 0);
        }
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Show))]
    public static class ShowPatch
    {
        [HarmonyPostfix]
        public static void Postfix()
        {
            // Each opening starts with an empty search.
            if (_field != null)
            {
                // Cleared without notify, so no extra panel refresh is triggered here.
                _field.SetTextWithoutNotify("");
            }
        }
    }

    [HarmonyPatch(typeof(Chat), nameof(Chat.HasFocus))]
    public static class ChatHasFocusPatch
    {
        [HarmonyPostfix]
        public static void Postfix(ref bool __result)
        {
            // Report text focus while the search field is being typed in.
            if (!__result && _field != null && _field.isFocused)
            {
                // The result is only ever raised to true, never lowered, so real chat focus still
                // reports true.
                __result = true;
            }
        }
    }
}
