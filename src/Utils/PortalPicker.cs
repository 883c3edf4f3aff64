/*
 * Runs the portal destination picker: a panel of portals to travel to, shown inside the large map
 * or centred on screen when the world has no map. Open records the source portal, any cart or tame
 * creature to bring and how many summons are near. On first use it builds the panel with Create,
 * then docks it and fills the list with Refresh. A list row or, in map mode, a pin click from
 * ClickOnMap leads to Travel, which closes the picker and passes its choices to PortalTravel.Go.
 * All state is static and shared, so there is one picker at a time, and Tick handles closing in
 * standalone mode.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimPureQoLModPack.Utils
{
    public static class PortalPicker
    {
        /// <summary>
        /// Layout sizes in UI units: list rows take RowHeight plus RowGap each, while each bottom
        /// toggle slot takes RowHeight plus two RowGaps.
        /// </summary>
        private const float PanelWidth = 320f;
        private const float PanelHeight = 560f;
        private const float Padding = 12f;
        private const float TitleHeight = 30f;
        private const float FieldHeight = 32f;
        private const float RowHeight = 32f;
        private const float RowGap = 4f;

        /// <summary>
        /// Source portal of the current opening; clearing it is what makes IsOpen false.
        /// </summary>
        private static TeleportWorld _from;
        /// <summary>
        /// The interface objects below are built once by Create and reused for every later opening.
        /// </summary>
        private static GameObject _panel;
        private static TMP_InputField _field;
        private static RectTransform _content;
        private static TMP_Text _title;
        private static RectTransform _viewport;
        private static GameObject _takeButton;
        private static GameObject _summonsButton;
        /// <summary>
        /// At most one of _cart and _creature is set, because Open drops the cart when a creature
        /// is given.
        /// </summary>
        private static Vagon _cart;
        private static Character _creature;
        /// <summary>
        /// Whether the cart or creature comes along; the take button flips it.
        /// </summary>
        private static bool _take;
        /// <summary>
        /// Counted once in Open and only shown on the summons button; Travel passes on just the
        /// _takeSummons flag.
        /// </summary>
        private static int _summonCount;
        private static bool _takeSummons;

        /// <summary>
        /// True when the picker was opened without the large map (the world has no map),
        /// so it is docked on its own instead of inside the map.
        /// </summary>
        private static bool _alone;

        /// <summary>
        /// Tick ignores close input for 0.3 s after this time.
        /// </summary>
        private static float _openedTime;

        /// <summary>
        /// Starts at -100 so AloneOpen is false at startup, since frameCount minus -100 is well
        /// over 2.
        /// </summary>
        private static int _closedFrame = -100;

        public static bool IsOpen => _from != null && _panel != null && _panel.activeSelf;

        /// <summary>
        /// Stays true for two frames after a standalone close: closed on frame 500, this is true
        /// through frame 502.
        /// </summary>
        public static bool AloneOpen => (IsOpen && _alone) || Time.frameCount - _closedFrame <= 2;

        public static bool FieldFocused => _field != null && _field.isFocused;

        /// <summary>
        /// Returns false when nothing could be shown. Returns true when the request was handled,
        /// including when PortalTravel.Allowed refuses and no panel appears.
        /// </summary>
        public static bool Open(Player player, TeleportWorld from, Vagon cart = null, Character creature = null)
        {
            var map = Minimap.instance;
            if (map == null || player == null || from == null)
            {
                return false;
            }

            if (!PortalTravel.Allowed(player, from))
            {
                return true;
            }

            // Create assigns _panel only after all its checks pass, so a failed build leaves it
            // null and the next Open tries again.
            if (_panel == null && !Create(map))
            {
                return false;
            }

            _from = from;
            _creature = creature;
            // A creature takes precedence and clears the cart. Otherwise an explicit cart is used,
            // or else one found near the source portal.
            _cart = creature != null ? null : cart != null ? cart : PortalCart.Near(from, true);
            // Taking along defaults to on whenever there is something to take.
            _take = _cart != null || _creature != null;
            // A count of zero hides the summons button, and portals that don't allow summons
            // always give zero.
            _summonCount = PortalSummons.Allowed(from) ? PortalSummons.Near(player).Count : 0;
            _takeSummons = true;
            _alone = Game.m_noMap;

            if (!_alone)
            {
                // If the large map won't switch to large mode, _from is cleared so IsOpen stays
                // false, and the call reports failure.
                map.SetMapMode(Minimap.MapMode.Large);
                if (map.m_mode != Minimap.MapMode.Large)
                {
                    _from = null;
                    return false;
                }
            }

            // Docking runs on every opening because the parent differs between map and standalone
            // mode.
            Dock(map);
            // Paired with HideUnmarked in Close.
            PortalMarkers.ShowUnmarked();
            _title.text = ModLocalization.Get("qol_portal_choose");
            // Clears the search without firing onValueChanged, because Refresh is called
            // explicitly below.
            _field.SetTextWithoutNotify("");
            _panel.SetActive(true);
            // Moves the panel to last among its siblings so it draws above them.
            _panel.transform.SetAsLastSibling();
            _openedTime = Time.time;

            // Runs before Refresh because it sets how far the list's bottom edge is raised above
            // the toggles.
            ShowTakeButton();
            Refresh();
            return true;
        }

        public static void Close()
        {
            // Must run before _from is cleared, because IsOpen depends on _from.
            if (_alone && IsOpen)
            {
                _closedFrame = Time.frameCount;
            }

            _from = null;
            _cart = null;
            _creature = null;
            if (_panel != null)
            {
                _panel.SetActive(false);
            }
            if (_field != null)
            {
                // Drops keyboard focus so FieldFocused turns false.
                _field.DeactivateInputField();
            }
            PortalMarkers.HideUnmarked();
        }

        /// <summary>
        /// Closes the standalone picker on escape, the gamepad back button, or the map and use
        /// buttons while the search field is not being typed in.
        /// </summary>
        public static void Tick()
        {
            // Acts only in standalone mode, and only once 0.3 s have passed since opening.
            if (!IsOpen || !_alone || Time.time - _openedTime < 0.3f)
            {
                return;
            }

            if (Player.m_localPlayer == null || Player.m_localPlayer.IsDead())
            {
                Close();
                return;
            }

            var typingInField = FieldFocused;
            // Escape and gamepad B close even while typing. The map and use buttons only close
            // when the search field isn't focused, so typing their keys into the search doesn't
            // close the picker.
            if (ZInput.GetKeyDown(KeyCode.Escape, true) ||
                ZInput.GetButtonDown("JoyButtonB") ||
                (!typingInField && (ZInput.GetButtonDown("Map") || ZInput.GetButtonDown("JoyMap") || ZInput.GetButtonDown("Use"))))
            {
                Close();
            }
        }

        /// <summary>
        /// Map mode only. Returns true when a portal pin near the click was taken as the
        /// destination, and false so the click is handled as usual.
        /// </summary>
        public static bool ClickOnMap(Vector3 worldPos)
        {
            if (!IsOpen || _alone)
            {
                return false;
            }

            var pin = PortalMarkers.Closest(worldPos, Minimap.instance.PinInteractRadius, true);
            if (pin == null)
            {
                return false;
            }

            Travel(pin);
            return true;
        }

        /// <summary>
        /// Reads the fields into locals first because Close nulls _from, _cart and _creature. The
        /// cart or creature is passed only when taking along is on.
        /// </summary>
        private static void Travel(Minimap.PinData pin)
        {
            var player = Player.m_localPlayer;
            var from = _from;
            var cart = _take ? _cart : null;
            var creature = _take ? _creature : null;
            var summons = _takeSummons;
            if (player == null || from == null)
            {
                return;
            }

            // Picking the source portal shows a message and leaves the picker open.
            if (IsHere(pin))
            {
                player.Message(MessageHud.MessageType.Center, ModLocalization.Get("qol_portal_already_here"));
                return;
            }

            Close();
            // The map is set back to small before travel starts.
            Minimap.instance.SetMapMode(Minimap.MapMode.Small);
            PortalTravel.Go(player, from, pin, cart, creature, summons);
        }

        private static void ShowTakeButton()
        {
            // Counts the bottom toggle slots in use: the take button gets slot 0 and the summons
            // button the next free one.
            var row = 0;

            var hasCart = (_cart != null || _creature != null) && _takeButton != null;
            if (_takeButton != null)
            {
                _takeButton.SetActive(hasCart);
                if (hasCart)
                {
                    // A creature's name is used when there is one, otherwise the cart's.
                    var name = _creature != null ? PortalTame.Name(_creature) : PortalCart.Name(_cart);
                    SetLabel(_takeButton, ModLocalization.Get(_take ? "qol_portal_comes" : "qol_portal_stays", name));
                    PlaceAtBottom(_takeButton, row++);
                }
            }

            var hasSummons = _summonCount > 0 && _summonsButton != null;
            if (_summonsButton != null)
            {
                _summonsButton.SetActive(hasSummons);
                if (hasSummons)
                {
                    SetLabel(_summonsButton, ModLocalization.Get(_takeSummons ? "qol_portal_summons_come" : "qol_portal_summons_stay", _summonCount.ToString()));
                    PlaceAtBottom(_summonsButton, row++);
                }
            }

            if (_viewport != null)
            {
                // Raises the list's bottom edge above the toggles: with both shown, row is 2 and
                // the bottom is 12 + 2 × 40 = 92; with none, it stays 12.
                _viewport.offsetMin = new Vector2(Padding, Padding + row * (RowHeight + 2 * RowGap));
            }
        }

        /// <summary>
        /// Stretches the button across the panel's bottom edge. Row 0 spans 12 to 44 and row 1
        /// spans 52 to 84, leaving an 8 unit gap.
        /// </summary>
        private static void PlaceAtBottom(GameObject button, int row)
        {
            var rect = (RectTransform)button.transform;
            rect.anchorMin = new Vector2(0f, 0f);
            rect.anchorMax = new Vector2(1f, 0f);
            rect.pivot = new Vector2(0.5f, 0f);
            var bottom = Padding + row * (RowHeight + 2 * RowGap);
            rect.offsetMin = new Vector2(Padding, bottom);
            rect.offsetMax = new Vector2(-Padding, bottom + RowHeight);
        }

        /// <summary>
        /// A pin counts as the current portal when the loaded portal found within the pin's portal
        /// range of its position is the source portal.
        /// </summary>
        private static bool IsHere(Minimap.PinData pin)
        {
            return _from != null && PortalTravel.LoadedPortalNear(pin.m_pos, PortalMarkers.PortalRange(pin)) == _from;
        }

        private static void Refresh()
        {
            if (_content == null)
            {
                return;
            }

            // Removes every old row. Destroy takes effect at the end of the frame, so old rows
            // still exist briefly, but new rows are placed by their own index and not by child
            // count.
            for (var i = _content.childCount - 1; i >= 0; i--)
            {
                UnityEngine.Object.Destroy(_content.GetChild(i).gameObject);
            }

            var filter = _field != null ? _field.text.Trim() : "";
            // Marked and unmarked pins go into one list, sorted case-insensitively by label in the
            // current culture.
            var pins = PortalMarkers.All();
            pins.AddRange(PortalMarkers.UnmarkedPins);
            pins.Sort((a, b) => string.Compare(PortalMarkers.Label(a), PortalMarkers.Label(b), StringComparison.CurrentCultureIgnoreCase));

            // Distances are measured from the local player, or from the world origin if there is
            // none.
            var from = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;
            var rows = 0;

            foreach (var pin in pins)
            {
                var label = PortalMarkers.Label(pin);
                // Case-insensitive substring match; an empty filter keeps every pin.
                if (filter.Length > 0 && label.IndexOf(filter, StringComparison.CurrentCultureIgnoreCase) < 0)
                {
                    continue;
                }

                var here = IsHere(pin);
                // Horizontal distance only, rounded to whole metres.
                var distance = ModLocalization.Get("qol_unit_m", Mathf.RoundToInt(global::Utils.DistanceXZ(from, pin.m_pos)).ToString());
                // The current portal gets the "here" text and no distance; every other row gets
                // its label plus the distance in smaller grey rich text.
                var text = here ? ModLocalization.Get("qol_portal_here", label) : label + "  <color=#B0B0B0><size=80%>" + distance + "</size></color>";
                if (PortalMarkers.IsUnmarked(pin))
                {
                    // Unmarked pins are drawn dimmed.
                    text = "<alpha=#70>" + text;
                }
                // The current portal's row gets no action, which makes MakeButton disable it.
                AddRow(text, here ? null : () => Travel(pin), rows++);
            }

            if (rows == 0)
            {
                // A disabled placeholder row: "none" when there are no pins at all, "no match"
                // when the filter removed them all.
                AddRow(ModLocalization.Get(pins.Count == 0 ? "qol_portal_none" : "qol_portal_nomatch"), null, rows++);
            }

            // Sets the scroll height; for example, 5 rows give 5 × 36 = 180.
            _content.sizeDelta = new Vector2(0f, rows * (RowHeight + RowGap));
        }

        private static void AddRow(string text, Action onClick, int index)
        {
            var button = MakeButton(_content, "QoLPortalRow", text, onClick);
            var rect = (RectTransform)button.transform;
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(1f, 1f);
            rect.pivot = new Vector2(0.5f, 1f);
            rect.sizeDelta = new Vector2(0f, RowHeight);
            // Rows hang down from the top of the content: row 0 at 0, row 1 at -36, row 2 at -72.
            rect.anchoredPosition = new Vector2(0f, -index * (RowHeight + RowGap));
        }

        /// <summary>
        /// Copies the inventory's "Stack all" button so rows and toggles look like the game's own buttons.
        /// </summary>
        private static GameObject MakeButton(Transform parent, string name, string text, Action onClick)
        {
            // The clone is parented directly, without keeping its world position.
            var button = UnityEngine.Object.Instantiate(InventoryGui.instance.m_stackAllButton.gameObject, parent, false);
            button.name = name;
            button.SetActive(true);
            // Hides the gamepad hint objects and removes the UIGamePad components from the copy.
            foreach (var pad in button.GetComponentsInChildren<UIGamePad>(true))
            {
                if (pad.m_hint != null)
                {
                    pad.m_hint.SetActive(false);
                }
                UnityEngine.Object.Destroy(pad);
            }
            ((RectTransform)button.transform).localScale = Vector3.one;

            // Every text in the copy gets the same settings: left aligned, single line with an
            // ellipsis, and inset 10 units on each side.
            foreach (var label in button.GetComponentsInChildren<TMP_Text>(true))
            {
                label.text = text;
                label.richText = true;
                label.alignment = TextAlignmentOptions.MidlineLeft;
                label.overflowMode = TextOverflowModes.Ellipsis;
                label.textWrappingMode = TextWrappingModes.NoWrap;
                var rect = label.rectTransform;
                rect.anchorMin = Vector2.zero;
                rect.anchorMax = Vector2.one;
                rect.offsetMin = new Vector2(10f, 0f);
                rect.offsetMax = new Vector2(-10f, 0f);
            }

            var sourceButton = button.GetComponent<Button>();
            // A fresh event drops the listeners copied from the original button.
            sourceButton.onClick = new Button.ButtonClickedEvent();
            // A null action gives a disabled button, as used for the current portal and
            // placeholder rows.
            sourceButton.interactable = onClick != null;
            if (onClick != null)
            {
                sourceButton.onClick.AddListener(() => onClick());
            }

            return button;
        }

        private static void SetLabel(GameObject button, string text)
        {
            foreach (var label in button.GetComponentsInChildren<TMP_Text>(true))
            {
                label.text = text;
            }
        }

        /// <summary>
        /// Builds the panel from copies of the game's own interface pieces: the container title,
        /// the build menu's search field and the inventory's buttons.
        /// </summary>
        private static bool Create(Minimap map)
        {
            var gui = InventoryGui.instance;
            // The build menu's search field is private, so it is read by reflection; a missing
            // field gives null.
            var searchField = Hud.instance != null && Hud.instance.m_buildUi != null
                ? AccessTools.Field(typeof(BuildUi), "m_searchField")?.GetValue(Hud.instance.m_buildUi) as TMP_InputField
                : null;
            var titleText = gui != null ? gui.m_containerName : null;
            // If any piece is missing, the method logs a warning and returns false without
            // creating the panel, so Open fails now and retries on the next call.
            if (gui == null || gui.m_stackAllButton == null || searchField == null || titleText == null || map.m_largeRoot == null)
            {
                Plugin.Log.LogWarning("[Portals] Game interface pieces for the destination list not found; the picker can't open.");
                return false;
            }

            _panel = new GameObject("QoLPortalPicker", typeof(RectTransform));
            var panel = (RectTransform)_panel.transform;
            panel.SetParent(map.m_largeRoot.transform, false);
            panel.sizeDelta = new Vector2(PanelWidth, PanelHeight);

            var bkg = _panel.AddComponent<Image>();
            // The background is copied from the inventory's "Bkg" image when found; otherwise
            // semi-transparent black is used.
            var bkgSource = FindBackground(gui);
            if (bkgSource != null)
            {
                bkg.sprite = bkgSource.sprite;
                bkg.type = bkgSource.type;
                bkg.color = bkgSource.color;
                bkg.pixelsPerUnitMultiplier = bkgSource.pixelsPerUnitMultiplier;
            }
            else
            {
                bkg.color = new Color(0f, 0f, 0f, 0.8f);
            }

            var titleObject = UnityEngine.Object.Instantiate(titleText.gameObject, panel, false);
            titleObject.name = "Title";
            titleObject.SetActive(true);
            _title = titleObject.GetComponent<TMP_Text>();
            _title.alignment = TextAlignmentOptions.Center;
            _title.textWrappingMode = TextWrappingModes.NoWrap;
            Place((RectTransform)titleObject.transform, Padding, TitleHeight);

            var searchObject = UnityEngine.Object.Instantiate(searchField.gameObject, panel, false);
            searchObject.name = "Search";
            searchObject.SetActive(true);
            // Strips gamepad handling from the copied field, the same way as for buttons.
            foreach (var pad in searchObject.GetComponentsInChildren<UIGamePad>(true))
            {
                if (pad.m_hint != null)
                {
                    pad.m_hint.SetActive(false);
                }
                UnityEngine.Object.Destroy(pad);
            }

            _field = searchObject.GetComponent<TMP_InputField>();
            // Every event is replaced so none of the build menu's listeners carry over; the only
            // listener left rebuilds the list on each change.
            _field.onValueChanged = new TMP_InputField.OnChangeEvent();
            _field.onSelect = new TMP_InputField.SelectionEvent();
            _field.onDeselect = new TMP_InputField.SelectionEvent();
            _field.onSubmit = new TMP_InputField.SubmitEvent();
            _field.onEndEdit = new TMP_InputField.SubmitEvent();
            _field.SetTextWithoutNotify("");
            _field.onValueChanged.AddListener(_ => Refresh());
            // The field sits 6 units under the title: top at 12 + 30 + 6 = 48, 32 units tall.
            Place((RectTransform)searchObject.transform, Padding + TitleHeight + 6f, FieldHeight);

            var listObject = new GameObject("List", typeof(RectTransform), typeof(RectMask2D));
            var listRect = (RectTransform)listObject.transform;
            _viewport = listRect;
            listRect.SetParent(panel, false);
            listRect.anchorMin = Vector2.zero;
            listRect.anchorMax = Vector2.one;
            listRect.offsetMin = new Vector2(Padding, Padding);
            // The list fills the rest of the panel: the top inset is 12 + 30 + 6 + 32 + 8 = 88,
            // and ShowTakeButton later moves the bottom. RectMask2D clips rows that fall outside
            // it.
            listRect.offsetMax = new Vector2(-Padding, -(Padding + TitleHeight + 6f + FieldHeight + 8f));
            // A fully transparent image gives empty list space a raycast target for scrolling.
            listObject.AddComponent<Image>().color = new Color(0, 0, 0, 0);

            var content = new GameObject("Content", typeof(RectTransform));
            _content = (RectTransform)content.transform;
            _content.SetParent(listRect, false);
            _content.anchorMin = new Vector2(0f, 1f);
            _content.anchorMax = new Vector2(1f, 1f);
            _content.pivot = new Vector2(0.5f, 1f);
            _content.sizeDelta = Vector2.zero;
            _content.anchoredPosition = Vector2.zero;

            var scrollRect = listObject.AddComponent<ScrollRect>();
            scrollRect.viewport = listRect;
            scrollRect.content = _content;
            scrollRect.horizontal = false;
            scrollRect.vertical = true;
            scrollRect.movementType = ScrollRect.MovementType.Clamped;
            // Each scroll wheel step moves the list 30 units.
            scrollRect.scrollSensitivity = TitleHeight;

            // Each toggle flips its flag and redraws both labels and the list's bottom offset.
            _takeButton = MakeButton(panel, "TakeAlong", "", () =>
            {
                _take = !_take;
                ShowTakeButton();
            });
            _takeButton.SetActive(false);

            _summonsButton = MakeButton(panel, "TakeSummons", "", () =>
            {
                _takeSummons = !_takeSummons;
                ShowTakeButton();
            });
            _summonsButton.SetActive(false);

            // Stays hidden until Open shows it.
            _panel.SetActive(false);
            Plugin.Log.LogInfo("[Portals] Destination list created on the big map.");
            return true;
        }

        /// <summary>
        /// Places the panel on the left edge of the large map, or centred on screen when there is no map.
        /// </summary>
        private static void Dock(Minimap map)
        {
            var panel = (RectTransform)_panel.transform;
            // In standalone mode the panel hangs off the large map root's parent, so it can show
            // while the large map stays closed.
            var parent = _alone ? map.m_largeRoot.transform.parent : map.m_largeRoot.transform;
            if (panel.parent != parent)
            {
                panel.SetParent(parent, false);
            }
            panel.localScale = Vector3.one;

            if (_alone)
            {
                panel.anchorMin = panel.anchorMax = panel.pivot = new Vector2(0.5f, 0.5f);
                panel.anchoredPosition = Vector2.zero;
                return;
            }

            panel.anchorMin = panel.anchorMax = new Vector2(0f, 0.5f);
            panel.pivot = new Vector2(0f, 0.5f);
            // In map mode the panel sits 40 units from the left edge, vertically centred.
            panel.anchoredPosition = new Vector2(40f, 0f);
        }

        /// <summary>
        /// Stretches an element across the panel's width at the given distance from the top.
        /// </summary>
        private static void Place(RectTransform rect, float top, float height)
        {
            // Example: the title uses top 12 and height 30, which gives offsets of -42 and -12
            // from the top edge.
            rect.localScale = Vector3.one;
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(1f, 1f);
            rect.pivot = new Vector2(0.5f, 1f);
            rect.offsetMin = new Vector2(Padding, -(top + height));
            rect.offsetMax = new Vector2(-Padding, -top);
        }

        /// <summary>
        /// Returns the first image named "Bkg" with a sprite under the inventory's player panel, or
        /// null.
        /// </summary>
        private static Image FindBackground(InventoryGui gui)
        {
            if (gui.m_player == null)
            {
                return null;
            }

            foreach (var image in gui.m_player.GetComponentsInChildren<Image>(true))
            {
                if (image.name == "Bkg" && image.sprite != null)
                {
                    return image;
                }
            }

            return null;
        }
    }
}
