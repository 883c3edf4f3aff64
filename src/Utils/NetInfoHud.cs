/*
 * Draws one line of network info under the small minimap. Create clones the small biome-name text
 * into the small map's root, strips its children and every behaviour but the text, and must
 * succeed before Tick does anything. While active, Tick refreshes at most once per second of
 * unscaled time: it re-places the line under the map's bottom edge, logs the minimap layout once,
 * reads a NetSnapshot and joins the non-empty item strings with a separator. Each item function
 * decides from config switches and thresholds whether it shows and in which color. Going inactive
 * clears the text at once.
 */
using ModCommon.Utils;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimPureQoLModPack.Utils
{
    public static class NetInfoHud
    {
        /// <summary>
        /// Seconds of unscaled time between refreshes.
        /// </summary>
        private const float RefreshInterval = 1f;
        /// <summary>
        /// Distance, in the root's units, between the map's bottom edge and the top of the line.
        /// </summary>
        private const float Gap = 2f;
        private const string Separator = "  ·  ";
        private const string WarnColor = "#FFC940";
        private const string BadColor = "#FF5A48";
        /// <summary>
        /// White at 85% opacity, reapplied on every refresh.
        /// </summary>
        private static readonly Color TextColor = new Color(1f, 1f, 1f, 0.85f);

        // The items in display order -- each a function returning the colored string (null
        // if not to be shown).
        private static readonly List<Func<NetSnapshot, string>> Items = new List<Func<NetSnapshot, string>>
        {
            PingText, ServerDelayText, LossText, NearbyText, OwnerText
        };

        private static Minimap _minimap;
        private static TMP_Text _text;
        private static RectTransform _rect;
        /// <summary>
        /// Reset to 0 by Create, so the first active Tick refreshes at once.
        /// </summary>
        private static float _nextRefresh;
        // One log line about the detected menu layout.
        private static bool _loggedLayout;

        public static void Create(Minimap minimap)
        {
            TMP_Text biomeName = minimap.m_biomeNameSmall;
            // On this early return _text is not set by this call, so Tick keeps doing nothing
            // unless an earlier Create succeeded.
            if (minimap.m_smallRoot == null || biomeName == null)
            {
                Plugin.Log.LogWarning("[NetInfo] Minimap layout not found; network info line disabled.");
                return;
            }

            _minimap = minimap;
            _nextRefresh = 0;

            // Clone of the biome name (same font) under the small map's root...
            GameObject host = UnityEngine.Object.Instantiate(biomeName.gameObject, minimap.m_smallRoot.transform);
            host.name = "QoL_NetInfo";
            // ...without the biome name's children...
            foreach (Transform child in host.transform)
            {
                // Unity destroys objects at the end of the frame, so the child loop is not
                // disturbed by these calls.
                UnityEngine.Object.Destroy(child.gameObject);
            }
            // ...and without any behaviour but the text itself.
            foreach (Behaviour component in host.GetComponents<Behaviour>())
            {
                // The RectTransform is a Component but not a Behaviour, so it survives this loop.
                if (!(component is TMP_Text))
                {
                    UnityEngine.Object.Destroy(component);
                }
            }
            _text = host.GetComponent<TMP_Text>();
            _text.text = "";
            _text.richText = true;
            _text.raycastTarget = false;
            // Fixed size and no wrapping; with Overflow a line wider than the rect spills past it
            // instead of being cut.
            _text.enableAutoSizing = false;
            _text.textWrappingMode = TextWrappingModes.NoWrap;
            _text.overflowMode = TextOverflowModes.Overflow;
            _text.alignment = TextAlignmentOptions.Top;
            // Pivot at the top centre; Place sets anchors, size and position.
            _rect = host.GetComponent<RectTransform>();
            // With the pivot at the top centre, the anchored position marks the middle of the
            // line's top edge, so the line hangs down from the map.
            _rect.pivot = new Vector2(0.5f, 1f);
            _rect.localScale = Vector3.one;
            _rect.localRotation = Quaternion.identity;
        }

        // active: the line is to be shown -- cleared otherwise
        public static void Tick(bool active)
        {
            if (_text == null)
            {
                return;
            }
            if (!active)
            {
                // The text is assigned only when there is something to clear.
                if (_text.text.Length > 0)
                {
                    _text.text = "";
                }
                return;
            }
            // Inactive ticks do not move _nextRefresh, so after re-activation the line returns at
            // most one second after its last refresh.
            if (Time.unscaledTime < _nextRefresh)
            {
                return;
            }
            _nextRefresh = Time.unscaledTime + RefreshInterval;
            // Placed again on each refresh, so the line follows the map if it moves or resizes.
            Place();
            if (!_loggedLayout)
            {
                LogLayout();
            }
            // Font size is reread each refresh, so a config change shows within a second.
            _text.fontSize = Plugin.NetInfoFontSize.Value;
            _text.color = TextColor;

            NetSnapshot snapshot = NetInfo.Read(Player.m_localPlayer);
            StringBuilder line = new StringBuilder();
            foreach (Func<NetSnapshot, string> item in Items)
            {
                // Null or empty parts are skipped and the separator goes only between shown parts:
                // ping and loss alone give "ping  ·  loss".
                string part = item(snapshot);
                if (string.IsNullOrEmpty(part))
                {
                    continue;
                }
                if (line.Length > 0)
                {
                    line.Append(Separator);
                }
                line.Append(part);
            }
            _text.text = line.ToString();
        }

        // ----- layout --------------------------------------------------------

        // Fresh every refresh: the line follows the map's world corners, wherever the map is.
        private static void Place()
        {
            RectTransform rootRect = (RectTransform)_rect.parent;
            RectTransform map = MapRect();
            if (map == null)
            {
                return;
            }
            // bottom-left and bottom-right corner of the map
            Vector3[] corners = new Vector3[4];
            map.GetWorldCorners(corners);
            // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right; corners 0 and
            // 3 are turned into the root's local space.
            Vector3 mapLeftBottom = rootRect.InverseTransformPoint(corners[0]);
            Vector3 mapRightBottom = rootRect.InverseTransformPoint(corners[3]);

            // Anchoring at the root's pivot makes the anchored position measured from the root's
            // local origin, the space the corners were just turned into.
            _rect.anchorMin = _rect.anchorMax = rootRect.pivot;
            // Width equals the map's width; height is 1.5 times the font size, so size 14 gives
            // 21.
            _rect.sizeDelta = new Vector2(mapRightBottom.x - mapLeftBottom.x, Plugin.NetInfoFontSize.Value * 1.5f);
            // Example: map from x -100 to 100 with its bottom at y -200 and zero offsets places
            // the line's top centre at (0, -202).
            _rect.anchoredPosition = new Vector2(
                (mapLeftBottom.x + mapRightBottom.x) / 2f + Plugin.NetInfoOffsetX.Value,
                mapLeftBottom.y - Gap + Plugin.NetInfoOffsetY.Value);
        }

        // The small map's rect, or the small map image's when the map is missing.
        private static RectTransform MapRect()
        {
            // The small map object's rect is preferred; the image's rect is the fallback, and with
            // neither Place does nothing.
            if (_minimap.m_mapSmall != null)
            {
                return _minimap.m_mapSmall.GetComponent<RectTransform>();
            }
            return _minimap.m_mapImageSmall != null
                ? _minimap.m_mapImageSmall.rectTransform
                : null;
        }

        // ----- signals -------------------------------------------------------

        private static string PingText(NetSnapshot snapshot)
        {
            // Hidden when switched off or offline; online with no measurement shows "--".
            if (!Plugin.NetInfoShowPing.Value || !snapshot.Online)
            {
                return null;
            }
            if (snapshot.PingMs < 0)
            {
                return ModLocalization.Get("qol_net_ping", "--");
            }
            string text = ModLocalization.Get("qol_net_ping", snapshot.PingMs.ToString(CultureInfo.InvariantCulture));
            // The bad check runs first, so bad beats warn: with warn 100 and bad 200, 150 ms is
            // yellow, 250 ms red, and any ping is red on a bad connection.
            if (snapshot.BadConnection || snapshot.PingMs >= Plugin.NetInfoPingBadMs.Value)
            {
                return Colored(text, BadColor);
            }
            return snapshot.PingMs >= Plugin.NetInfoPingWarnMs.Value ? Colored(text, WarnColor) : text;
        }

        /// <summary>
        /// Shown only from the minimum up, red from twice the minimum: with a minimum of 30, 45 ms
        /// is yellow and 60 ms red.
        /// </summary>
        private static string ServerDelayText(NetSnapshot snapshot) =>
            Plugin.NetInfoShowServerDelay.Value && snapshot.Online && snapshot.ServerDelayMs >= Plugin.NetInfoServerDelayMinMs.Value
                ? Colored(ModLocalization.Get("qol_net_serverdelay", snapshot.ServerDelayMs.ToString(CultureInfo.InvariantCulture)),
                    snapshot.ServerDelayMs >= Plugin.NetInfoServerDelayMinMs.Value * 2 ? BadColor : WarnColor)
                : null;

        /// <summary>
        /// Below 10% one decimal is kept ("3.5"), from 10% a whole number (12.6 gives "13"); red
        /// from a fixed 5%.
        /// </summary>
        private static string LossText(NetSnapshot snapshot) =>
            Plugin.NetInfoShowPacketLoss.Value && snapshot.Online && snapshot.LossPercent >= Plugin.NetInfoPacketLossMinPercent.Value
                ? Colored(ModLocalization.Get("qol_net_loss", snapshot.LossPercent < 10f ? snapshot.LossPercent.ToString("0.#", CultureInfo.InvariantCulture) : Mathf.RoundToInt(snapshot.LossPercent).ToString(CultureInfo.InvariantCulture)),
                    snapshot.LossPercent >= 5f ? BadColor : WarnColor)
                : null;

        private static string NearbyText(NetSnapshot snapshot) =>
            Plugin.NetInfoShowNearbyPlayers.Value && snapshot.NearbyPlayers > 0
                    ? ModLocalization.Get("qol_net_nearby", snapshot.NearbyPlayers.ToString(CultureInfo.InvariantCulture))
                    : null;

        /// <summary>
        /// Needs at least one nearby player, so playing alone shows no owner line; noparse makes
        /// rich-text tags in a player name show as written.
        /// </summary>
        private static string OwnerText(NetSnapshot snapshot) =>
            Plugin.NetInfoShowCreatureOwner.Value && snapshot.NearbyPlayers > 0 && snapshot.CreatureOwner != null
                    ? ModLocalization.Get("qol_net_owner", "<noparse>" + snapshot.CreatureOwner + "</noparse>")
                    : null;

        /// <summary>
        /// Wraps the text in a TextMeshPro color tag.
        /// </summary>
        private static string Colored(string text, string color) => "<color=" + color + ">" + text + "</color>";

        // ----- diagnostics ---------------------------------------------------

        // One line: the children of the minimap root with their range, so the real layout
        // of a given game version shows up in the log right away.
        private static void LogLayout()
        {
            // Set before logging, so the layout is logged once per session of the static class.
            _loggedLayout = true;
            RectTransform rootRect = (RectTransform)_rect.parent;
            StringBuilder line = new StringBuilder("[NetInfo] Minimap layout (in the minimap root's space):");
            // Enumerating a RectTransform yields its direct children; each is cast to
            // RectTransform by the foreach.
            foreach (RectTransform child in rootRect)
            {
                line.Append("\n  ").Append(Describe(child, rootRect));
            }
            // The status-effect list is described in the same minimap-root space, so its range can
            // be compared with the map's.
            if (Hud.instance != null && Hud.instance.m_statusEffectListRoot != null)
            {
                line.Append("\n  status effects: ").Append(Describe(Hud.instance.m_statusEffectListRoot, rootRect));
            }
            Plugin.Log.LogInfo(line.ToString());
        }

        private static string Describe(RectTransform rect, RectTransform space)
        {
            Vector3[] corners = new Vector3[4];
            rect.GetWorldCorners(corners);
            // Corners 0 and 2 are bottom-left and top-right, giving a line like "name active=True
            // x -100..100 y -300..-100".
            Vector3 Lb = space.InverseTransformPoint(corners[0]);
            Vector3 Rt = space.InverseTransformPoint(corners[2]);
            return $"{rect.name} active={rect.gameObject.activeInHierarchy} x {Lb.x:0}..{Rt.x:0} y {Lb.y:0}..{Rt.y:0}";
        }
    }
}
