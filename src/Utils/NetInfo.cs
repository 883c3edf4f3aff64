/*
 * Builds the one-line network readout shown under the small minimap. Outside code must call
 * NetInfoHud.Create first; until then Tick does nothing because no text exists. Tick is then
 * called with an active flag and refreshes at most once per second: it repositions the line, asks
 * NetInfo.Read for a fresh NetSnapshot, and joins the non-empty results of its item formatters
 * with a separator. Read gathers connection figures from ready peers, plus the nearby player count
 * and the main owner of nearby creatures. Its round-trip samples come from OnKeepAliveSent and
 * OnKeepAliveAnswered, which hooks call around each keep-alive ping; the timing is stored per
 * ZRpc.
 */
using Splatform;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace ValheimPureQoLModPack.Utils
{
    /// <summary>What NetInfo collects each refresh.</summary>
    public class NetSnapshot
    {
        /// <summary>
        /// Set only when at least one ready peer was found; the ping, delay and loss items hide
        /// themselves while it is false.
        /// </summary>
        public bool Online;
        public bool IsHost;
        public bool BadConnection;
        /// <summary>
        /// Counts other players inside the active area around the local player's zone; the owner
        /// item is also hidden while this is zero.
        /// </summary>
        public int NearbyPlayers;
        /// <summary>
        /// -1 means no sample; the ping item then shows a placeholder instead of a number.
        /// </summary>
        public int PingMs = -1;
        /// <summary>
        /// Stays -1 on the host and whenever no keep-alive sample exists.
        /// </summary>
        public int ServerDelayMs = -1;
        /// <summary>
        /// Stays -1 when no peer reported both connection qualities.
        /// </summary>
        public float LossPercent = -1f;
        /// <summary>Who owns the creatures right now: "You", a player's name, or "Other".</summary>
        public string CreatureOwner;
    }

    /// <summary>
    /// Network and surroundings details for the minimap line: ping, server
    /// delay, packet loss, nearby players, creature ownership.
    /// </summary>
    public static class NetInfo
    {
        /// <summary>
        /// Radius in world units around the local player within which creatures count toward
        /// ownership.
        /// </summary>
        private const float CreatureRange = 64f;

        /// <summary>Round-trip sampler hooked onto ZRpc's keep-alive ping.</summary>
        private class RpcTiming
        {
            /// <summary>
            /// -1 means no keep-alive is outstanding, so an answer without a matching send is
            /// ignored.
            /// </summary>
            public float SentAt = -1f;
            /// <summary>
            /// Smoothed round trip in seconds; -1 until the first answer arrives.
            /// </summary>
            public float RoundTrip = -1f;
        }

        /// <summary>
        /// Weakly keyed by ZRpc, so a timing record disappears with its connection object without
        /// explicit cleanup.
        /// </summary>
        private static readonly ConditionalWeakTable<ZRpc, RpcTiming> Timings = new ConditionalWeakTable<ZRpc, RpcTiming>();

        public static void OnKeepAliveSent(ZRpc rpc)
        {
            // Creates the record on first use; a second send before the answer overwrites the
            // earlier send time.
            Timings.GetOrCreateValue(rpc).SentAt = Time.realtimeSinceStartup;
        }

        public static void OnKeepAliveAnswered(ZRpc rpc)
        {
            // Answers with no record or no pending send are dropped.
            if (!Timings.TryGetValue(rpc, out RpcTiming timing) || timing.SentAt < 0f)
            {
                return;
            }
            float elapsed = Time.realtimeSinceStartup - timing.SentAt;
            // Clearing the send time makes a duplicate answer be ignored instead of being measured
            // from the same send again.
            timing.SentAt = -1f;
            // Exponential smoothing with weight 0.3 on the new sample. For example, a previous
            // 0.100 s and a new 0.200 s give 0.130 s. The first sample is taken as is.
            timing.RoundTrip = timing.RoundTrip < 0f ? elapsed : Mathf.Lerp(timing.RoundTrip, elapsed, 0.3f);
        }

        /// <summary>
        /// Shared static scratch maps, cleared at the start of each ReadSurroundings, so they hold
        /// only the latest refresh's data.
        /// </summary>
        private static readonly Dictionary<long, string> OwnerNames = new Dictionary<long, string>();
        private static readonly Dictionary<long, int> OwnerCounts = new Dictionary<long, int>();

        /// <summary>Builds a snapshot; runs once per display refresh, not per frame.</summary>
        public static NetSnapshot Read(Player local)
        {
            // The defaults stand for offline: no ping, no loss, zero players. They are returned
            // unchanged when there is no network instance.
            var snapshot = new NetSnapshot();
            var znet = ZNet.instance;
            if (znet == null)
            {
                return snapshot;
            }
            // A host measures every ready client; a client measures only its server connection,
            // and only while connected.
            snapshot.IsHost = znet.IsServer();
            var peers = new List<ZNetPeer>();
            if (snapshot.IsHost)
            {
                foreach (var peer in znet.GetPeers())
                {
                    if (peer.IsReady())
                    {
                        peers.Add(peer);
                    }
                }
            }
            else if (ZNet.GetConnectionStatus() == ZNet.ConnectionStatus.Connected)
            {
                var server = znet.GetServerPeer();
                if (server != null && server.IsReady())
                {
                    peers.Add(server);
                }
            }
            // With no ready peer the connection fields keep their defaults and Online stays false,
            // but the surroundings are still read.
            if (peers.Count > 0)
            {
                snapshot.Online = true;
                snapshot.BadConnection = znet.HasBadConnection();
                ReadConnections(snapshot, peers);
            }
            if (local != null)
            {
                ReadSurroundings(snapshot, local);
            }
            return snapshot;
        }

        /// <summary>
        /// Round trip comes from the socket's ping; the keep-alive sample fills
        /// in for peers whose socket reports none. The server's delay is the
        /// keep-alive round trip minus the socket ping minus roughly one frame.
        /// Loss is taken from the worse of both directions. Ping and loss are
        /// averaged over the peers.
        /// </summary>
        private static void ReadConnections(NetSnapshot snapshot, List<ZNetPeer> peers)
        {
            // These accumulate sums across peers despite the names; they are divided by pings and
            // samples at the end.
            float worstPing = 0f;
            float worstLoss = 0f;
            int pings = 0;
            int samples = 0;
            foreach (var peer in peers)
            {
                // Qualities are used as fractions of 1 and turned into a loss percent below;
                // negative values are skipped as unavailable.
                peer.m_socket.GetConnectionQuality(out float localQuality, out float remoteQuality,
                    out int ping, out float outByteSec, out float inByteSec);
                float rpcMs = KeepAliveMs(peer.m_rpc);
                // The socket ping wins when it is positive; the keep-alive sample only fills in
                // for peers whose socket reports zero or less.
                if (ping > 0)
                {
                    worstPing += ping;
                    pings++;
                    if (!snapshot.IsHost && rpcMs >= 0f)
                    {
                        // Example: a keep-alive of 180 ms, a socket ping of 60 ms and a smoothed
                        // frame of 16.7 ms give 103 ms. The result is clamped at zero. A client
                        // has only one peer, so this is set once.
                        snapshot.ServerDelayMs = Mathf.Max(0, Mathf.RoundToInt(rpcMs - ping - Time.smoothDeltaTime * 1000f));
                    }
                    if (localQuality >= 0f && remoteQuality >= 0f)
                    {
                        // The worse direction counts: qualities 0.98 and 0.95 give (1 − 0.95) ×
                        // 100 = 5 percent.
                        worstLoss += (1f - Mathf.Min(localQuality, remoteQuality)) * 100f;
                        samples++;
                    }
                }
                else if (rpcMs >= 0f)
                {
                    // Loss has no fallback, so a peer without socket ping adds to the ping average
                    // but not to the loss average.
                    worstPing += rpcMs;
                    pings++;
                }
            }
            if (pings > 0)
            {
                // Example: two peers at 40 and 90 ms average to 65.
                snapshot.PingMs = Mathf.RoundToInt(worstPing / pings);
            }
            if (samples > 0)
            {
                snapshot.LossPercent = worstLoss / samples;
            }
        }

        /// <summary>
        /// Returns milliseconds, or -1 when the connection is missing or has no completed sample.
        /// </summary>
        private static float KeepAliveMs(ZRpc rpc)
        {
            if (rpc == null || !Timings.TryGetValue(rpc, out RpcTiming timing) || timing.RoundTrip < 0f)
            {
                return -1f;
            }
            return timing.RoundTrip * 1000f;
        }

        private static void ReadSurroundings(NetSnapshot snapshot, Player local)
        {
            // Maps the owner ID of each other player's network object to that player's name, so a
            // creature owner ID can be matched to a name below.
            OwnerNames.Clear();
            // This client's session ID, compared with owner IDs to recognise creatures owned
            // locally.
            long self = ZDOMan.GetSessionID();
            Vector2s localZone = ZoneSystem.GetZone(local.transform.position);
            foreach (var player in Player.GetAllPlayers())
            {
                // The local player is skipped, so it never counts as nearby and its name is never
                // stored; local ownership is reported through self instead.
                if (player == local || player.m_nview == null || !player.m_nview.IsValid())
                {
                    continue;
                }
                OwnerNames[player.m_nview.GetZDO().GetOwner()] = player.GetPlayerName();
                // Nearby means inside the active zone area around the local player's zone, not
                // within a distance radius.
                if (ZNetScene.InActiveArea(player.transform.position, localZone))
                {
                    snapshot.NearbyPlayers++;
                }
            }
            OwnerCounts.Clear();
            Vector3 origin = local.transform.position;
            foreach (var creature in Character.GetAllCharacters())
            {
                if (creature.IsPlayer() || creature.IsDead() || creature.m_nview == null || !creature.m_nview.IsValid())
                {
                    continue;
                }
                // Only creatures within CreatureRange of the local player count toward ownership.
                if (Vector3.Distance(origin, creature.transform.position) > CreatureRange)
                {
                    continue;
                }
                long owner = creature.m_nview.GetZDO().GetOwner();
                // Owner 0 is treated as unowned and not counted.
                if (owner == 0L)
                {
                    continue;
                }
                // TryGetValue leaves count at 0 for a new owner, so the first creature stores 1.
                OwnerCounts.TryGetValue(owner, out int count);
                OwnerCounts[owner] = count + 1;
            }
            long topOwner = 0L;
            int topCount = 0;
            foreach (var pair in OwnerCounts)
            {
                // The highest count wins. On a tie the local session wins wherever it sits in the
                // enumeration; between two other owners, the one met first keeps it. For example,
                // self 3 and another owner 3 give self.
                if (pair.Value > topCount || (pair.Value == topCount && pair.Key == self))
                {
                    topOwner = pair.Key;
                    topCount = pair.Value;
                }
            }
            // No owned creature in range leaves CreatureOwner null, which hides the owner item.
            if (topCount == 0)
            {
                return;
            }
            if (topOwner == self)
            {
                snapshot.CreatureOwner = ModLocalization.Get("qol_net_owner_you");
            }
            else
            {
                // An owner ID not among the other players' objects falls back to the localized
                // generic label.
                snapshot.CreatureOwner = OwnerNames.TryGetValue(topOwner, out string name)
                    ? name
                    : ModLocalization.Get("qol_net_owner_other");
            }
        }
    }

    /// <summary>
    /// Owns the NetInfo line: one small text placed under the small minimap.
    /// </summary>
    public static class NetInfoHud
    {
        /// <summary>
        /// Seconds of unscaled time between refreshes, so the readout keeps updating while the
        /// game's time scale is changed.
        /// </summary>
        private const float RefreshInterval = 1f;
        /// <summary>
        /// Vertical space, in the parent's local units, between the map's bottom edge and the top
        /// of the line.
        /// </summary>
        private const float Gap = 2f;
        /// <summary>
        /// Signal severity colors (yellow/red) for the values whose meaning is
        /// "higher is worse"; plain white otherwise, so the line stays readable
        /// and only escalates when something is actually off.
        /// </summary>
        private const string WarnColor = "#FFC940";
        private const string BadColor = "#FF5A48";
        private const string Separator = "  ·  ";
        /// <summary>
        /// Slightly translucent white, reapplied on each refresh over whatever color the cloned
        /// text had.
        /// </summary>
        private static readonly Color TextColor = new Color(1f, 1f, 1f, 0.85f);
        private static Minimap _minimap;
        private static TMP_Text _text;
        private static RectTransform _rect;
        /// <summary>
        /// Unscaled time of the next allowed refresh; 0 makes the first Tick after Create refresh
        /// at once.
        /// </summary>
        private static float _nextRefresh;
        /// <summary>
        /// Never reset, so the layout is logged only on the first refresh after startup.
        /// </summary>
        private static bool _loggedLayout;

        /// <summary>
        /// List order is display order. Each formatter returns null or empty to drop its part, and
        /// Tick adds separators only between shown parts.
        /// </summary>
        private static readonly List<Func<NetSnapshot, string>> Items = new List<Func<NetSnapshot, string>>
        {
            PingText,
            ServerDelayText,
            LossText,
            NearbyText,
            OwnerText,
        };

        /// <summary>
        /// Clones the small map's biome-name text so the line inherits its font and styling. It
        /// then strips child objects and every non-text behaviour from the copy so only the text
        /// component remains active.
        /// </summary>
        public static void Create(Minimap minimap)
        {
            var clockText = minimap.m_biomeNameSmall;
            // Without both objects the line is never built: _text stays null and Tick returns at
            // once.
            if (minimap.m_smallRoot == null || clockText == null)
            {
                Plugin.Log.LogWarning("[NetInfo] Minimap layout not found; network info line disabled.");
                return;
            }
            _minimap = minimap;
            // Forces the next Tick to refresh immediately.
            _nextRefresh = 0f;
            var clone = Object.Instantiate(clockText.gameObject, minimap.m_smallRoot.transform);
            clone.name = "QoL_NetInfo";
            foreach (Transform child in clone.transform)
            {
                Object.Destroy(child.gameObject);
            }
            foreach (var behaviour in clone.GetComponents<Behaviour>())
            {
                if (!(behaviour is TMP_Text))
                {
                    Object.Destroy(behaviour);
                }
            }
            _text = clone.GetComponent<TMP_Text>();
            // The settings below keep the text on one line that may spill past its box, align it
            // to the top, and stop it from catching raycasts.
            _text.text = "";
            _text.richText = true;
            _text.raycastTarget = false;
            _text.enableAutoSizing = false;
            _text.textWrappingMode = TextWrappingModes.NoWrap;
            _text.overflowMode = TextOverflowModes.Overflow;
            _text.alignment = TextAlignmentOptions.Top;
            _rect = clone.GetComponent<RectTransform>();
            // A top-center pivot makes the position set in Place mark the line's top edge, so the
            // line hangs below the map.
            _rect.pivot = new Vector2(0.5f, 1f);
            _rect.localScale = Vector3.one;
            _rect.localRotation = Quaternion.identity;
        }

        /// <summary>
        /// Visibility is decided by the caller; this only refreshes on the
        /// fixed cadence and clears the text while inactive.
        /// </summary>
        public static void Tick(bool active)
        {
            if (_text == null)
            {
                return;
            }
            if (!active)
            {
                // Clearing hides the line without deactivating the object; the length check avoids
                // reassigning an already empty text on every call.
                if (_text.text.Length > 0)
                {
                    _text.text = "";
                }
                return;
            }
            if (Time.unscaledTime < _nextRefresh)
            {
                return;
            }
            // The next deadline is counted from now, not from the previous deadline, so long gaps
            // never cause catch-up refreshes.
            _nextRefresh = Time.unscaledTime + RefreshInterval;
            Place();
            if (!_loggedLayout)
            {
                LogLayout();
            }
            // Font size and color are read on every refresh, so config changes apply without
            // recreating the line.
            _text.fontSize = Plugin.NetInfoFontSize.Value;
            _text.color = TextColor;
            // With no local player, Read skips the surroundings and only connection figures
            // appear.
            var snapshot = NetInfo.Read(Player.m_localPlayer);
            var sb = new System.Text.StringBuilder();
            foreach (var item in Items)
            {
                string value = item(snapshot);
                if (string.IsNullOrEmpty(value))
                {
                    continue;
                }
                if (sb.Length > 0)
                {
                    sb.Append(Separator);
                }
                sb.Append(value);
            }
            _text.text = sb.ToString();
        }

        /// <summary>
        /// Centers the line under the small map, spanning its width; positions
        /// are re-measured on every refresh.
        /// </summary>
        private static void Place()
        {
            // Works in the parent's local space: the map's world corners are converted so width
            // and position match the map even when it is scaled or moved.
            var parent = (RectTransform)_rect.parent;
            var mapRect = MapRect();
            if (mapRect == null)
            {
                return;
            }
            var corners = new Vector3[4];
            mapRect.GetWorldCorners(corners);
            Vector3 left = parent.InverseTransformPoint(corners[0]);
            // Indices 0 and 3 are the bottom-left and bottom-right corners in GetWorldCorners
            // order.
            Vector3 right = parent.InverseTransformPoint(corners[3]);
            // Anchoring at the parent's pivot makes anchoredPosition an offset from the same
            // origin that InverseTransformPoint returns.
            _rect.anchorMin = _rect.anchorMax = parent.pivot;
            // Width equals the map's width; height is 1.5 times the font size, so size 14 gives 21
            // units.
            _rect.sizeDelta = new Vector2(right.x - left.x,
                Plugin.NetInfoFontSize.Value * 1.5f);
            // x is the map's center plus the user offset. y is the map's bottom minus Gap plus the
            // user offset, which with the top pivot becomes the line's top edge.
            _rect.anchoredPosition = new Vector2(
                (left.x + right.x) / 2f + Plugin.NetInfoOffsetX.Value,
                left.y - Gap + Plugin.NetInfoOffsetY.Value);
        }

        private static RectTransform MapRect()
        {
            // Prefers the small map object's own rect and falls back to the map image's rect; null
            // makes Place leave the line where it was.
            if (_minimap.m_mapSmall != null)
            {
                return _minimap.m_mapSmall.GetComponent<RectTransform>();
            }
            return _minimap.m_mapImageSmall == null ? null : _minimap.m_mapImageSmall.rectTransform;
        }

        private static string PingText(NetSnapshot s)
        {
            // Hidden while offline or when disabled in config.
            if (!Plugin.NetInfoShowPing.Value || !s.Online)
            {
                return null;
            }
            if (s.PingMs < 0)
            {
                // When online but without a sample, a placeholder is shown rather than hiding the
                // item.
                return ModLocalization.Get("qol_net_ping", "--");
            }
            string text = ModLocalization.Get("qol_net_ping", s.PingMs.ToString(CultureInfo.InvariantCulture));
            // The bad-connection flag forces the bad color whatever the ping. Otherwise the bad
            // threshold is tested first, so a ping past both thresholds gets the bad color.
            if (s.BadConnection || s.PingMs >= Plugin.NetInfoPingBadMs.Value)
            {
                return Colored(text, BadColor);
            }
            if (s.PingMs >= Plugin.NetInfoPingWarnMs.Value)
            {
                return Colored(text, WarnColor);
            }
            return text;
        }

        private static string ServerDelayText(NetSnapshot s)
        {
            // Hidden below the configured minimum. At or above twice the minimum the bad color
            // applies: with a minimum of 50, 70 ms gets the warn color and 100 ms the bad color.
            if (!Plugin.NetInfoShowServerDelay.Value || !s.Online || s.ServerDelayMs < Plugin.NetInfoServerDelayMinMs.Value)
            {
                return null;
            }
            return Colored(ModLocalization.Get("qol_net_serverdelay", s.ServerDelayMs.ToString(CultureInfo.InvariantCulture)),
                s.ServerDelayMs >= Plugin.NetInfoServerDelayMinMs.Value * 2 ? BadColor : WarnColor);
        }

        private static string LossText(NetSnapshot s)
        {
            if (!Plugin.NetInfoShowPacketLoss.Value || !s.Online || s.LossPercent < Plugin.NetInfoPacketLossMinPercent.Value)
            {
                return null;
            }
            // Below 10 percent at most one decimal is shown (2.46 shows as 2.5, 3.0 as 3); from 10
            // up the value is rounded to a whole number.
            string shown = s.LossPercent < 10f
                ? s.LossPercent.ToString("0.#", CultureInfo.InvariantCulture)
                : Mathf.RoundToInt(s.LossPercent).ToString(CultureInfo.InvariantCulture);
            // A fixed 5 percent boundary separates warn from bad, independent of the display
            // minimum.
            return Colored(ModLocalization.Get("qol_net_loss", shown), s.LossPercent >= 5f ? BadColor : WarnColor);
        }

        private static string NearbyText(NetSnapshot s)
        {
            if (!Plugin.NetInfoShowNearbyPlayers.Value || s.NearbyPlayers <= 0)
            {
                return null;
            }
            return ModLocalization.Get("qol_net_nearby", s.NearbyPlayers.ToString(CultureInfo.InvariantCulture));
        }

        private static string OwnerText(NetSnapshot s)
        {
            // The owner is hidden when no other player is nearby, even if creatures are owned.
            if (!Plugin.NetInfoShowCreatureOwner.Value || s.NearbyPlayers <= 0 || s.CreatureOwner == null)
            {
                return null;
            }
            // Player names may contain rich-text tags; keep them displayed literally.
            return ModLocalization.Get("qol_net_owner", "<noparse>" + s.CreatureOwner + "</noparse>");
        }

        private static string Colored(string text, string color)
        {
            // Wraps the text in a TextMeshPro color tag; Tick enables rich text when the line is
            // created.
            return "<color=" + color + ">" + text + "</color>";
        }

        private static void LogLayout()
        {
            // Set first so the dump happens once even if the parent holds no children.
            _loggedLayout = true;
            var parent = (RectTransform)_rect.parent;
            // Logs every direct child rect of the minimap root and the status-effect list, all
            // measured in the root's local space.
            var sb = new System.Text.StringBuilder("[NetInfo] Minimap layout (in the minimap root's space):");
            foreach (RectTransform child in parent)
            {
                sb.Append("\n  ").Append(Describe(child, parent));
            }
            if (Hud.instance != null && Hud.instance.m_statusEffectListRoot != null)
            {
                sb.Append("\n  status effects: ").Append(Describe(Hud.instance.m_statusEffectListRoot, parent));
            }
            Plugin.Log.LogInfo(sb.ToString());
        }

        private static string Describe(RectTransform rect, RectTransform space)
        {
            var corners = new Vector3[4];
            rect.GetWorldCorners(corners);
            Vector3 min = space.InverseTransformPoint(corners[0]);
            // Indices 0 and 2 are the bottom-left and top-right corners, giving the x and y
            // ranges.
            Vector3 max = space.InverseTransformPoint(corners[2]);
            return string.Format("{0} active={1} x {2:0}..{3:0} y {4:0}..{5:0}",
                rect.name, rect.gameObject.activeInHierarchy, min.x, max.x, min.y, max.y);
        }
    }
}
