/*
 * Builds a snapshot of the local player's network state and surroundings for display. Keep-alive
 * send and answer hooks stamp times on a per-ZRpc record and smooth the measured round trip. Read
 * picks the ready peers (every ready client when hosting, the server peer when connected as a
 * client); ReadConnections averages socket ping and loss over them, using the smoothed keep-alive
 * time where a socket gives no ping. ReadSurroundings counts other players in the active area and
 * finds which session owns the most living creatures within 64 units, using two static
 * dictionaries that are cleared at the start of each call.
 */
using ModCommon.Utils;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimPureQoLModPack.Utils
{
    /// <summary>
    /// Unmeasured values stay at -1 and CreatureOwner stays null; Online, IsHost and BadConnection
    /// stay false when no network instance exists.
    /// </summary>
    public class NetSnapshot
    {
        public bool Online;
        public bool IsHost;
        public bool BadConnection;
        public int NearbyPlayers;
        public string CreatureOwner;
        public int PingMs = -1;
        public int ServerDelayMs = -1;
        public float LossPercent = -1;
    }

    // The keep-alive round trip is measured per ZRpc: a ConditionalWeakTable hangs the
    // timing on the ZRpc and cleans itself up. The socket's ping wins; where it has none,
    // the whole keep-alive round trip is used.
    public static class NetInfo
    {
        // Creatures within this distance of the local player count for the owner line.
        private const float CreatureRange = 64;

        /// <summary>
        /// Both fields are in seconds; -1 in SentAt means no keep-alive is pending, and -1 in
        /// RoundTrip means no answer has been timed yet.
        /// </summary>
        private class RpcTiming
        {
            public float SentAt = -1;
            public float RoundTrip = -1;
        }

        private static readonly ConditionalWeakTable<ZRpc, RpcTiming> Timings = new ConditionalWeakTable<ZRpc, RpcTiming>();
        /// <summary>
        /// Maps the owner session of each other player's ZDO to that player's name, so a creature
        /// owner can be shown by name.
        /// </summary>
        private static readonly Dictionary<long, string> OwnerNames = new Dictionary<long, string>();
        private static readonly Dictionary<long, int> OwnerCounts = new Dictionary<long, int>();

        public static void OnKeepAliveSent(ZRpc rpc)
        {
            // A second send before the answer overwrites the stamp, so the round trip is then
            // measured from the later send.
            Timings.GetOrCreateValue(rpc).SentAt = Time.realtimeSinceStartup;
        }

        public static void OnKeepAliveAnswered(ZRpc rpc)
        {
            // An answer with no pending stamp is dropped; because SentAt is reset below, only the
            // first answer to one send is timed.
            if (!Timings.TryGetValue(rpc, out RpcTiming timing) || timing.SentAt < 0)
            {
                return;
            }
            float roundTrip = Time.realtimeSinceStartup - timing.SentAt;
            timing.SentAt = -1;
            // The first sample is taken as is, later ones move 30% toward the new value: 0.100 s
            // stored and 0.200 s measured gives 0.130 s.
            timing.RoundTrip = timing.RoundTrip < 0 ? roundTrip : Mathf.Lerp(timing.RoundTrip, roundTrip, 0.3f);
        }

        /// <summary>
        /// Returns milliseconds, or -1 for a null ZRpc or one with no timed answer yet.
        /// </summary>
        private static float KeepAliveMs(ZRpc rpc)
        {
            if (rpc != null && Timings.TryGetValue(rpc, out RpcTiming timing) && timing.RoundTrip >= 0)
            {
                return timing.RoundTrip * 1000f;
            }
            return -1;
        }

        public static NetSnapshot Read(Player local)
        {
            NetSnapshot snapshot = new NetSnapshot();
            ZNet zNet = ZNet.instance;
            if (zNet == null)
            {
                return snapshot;
            }
            snapshot.IsHost = zNet.IsServer();

            List<ZNetPeer> peers = new List<ZNetPeer>();
            if (snapshot.IsHost)
            {
                foreach (ZNetPeer peer in zNet.GetPeers())
                {
                    if (peer.IsReady())
                    {
                        peers.Add(peer);
                    }
                }
            }
            else if (ZNet.GetConnectionStatus() == ZNet.ConnectionStatus.Connected)
            {
                ZNetPeer serverPeer = zNet.GetServerPeer();
                if (serverPeer != null && serverPeer.IsReady())
                {
                    peers.Add(serverPeer);
                }
            }

            // A host with no ready clients counts as offline, so ping, delay and loss stay -1.
            if (peers.Count > 0)
            {
                snapshot.Online = true;
                snapshot.BadConnection = zNet.HasBadConnection();
                ReadConnections(snapshot, peers);
            }
            // Surroundings are read even when offline.
            if (local != null)
            {
                ReadSurroundings(snapshot, local);
            }

            return snapshot;
        }

        private static void ReadConnections(NetSnapshot snapshot, List<ZNetPeer> peers)
        {
            // Host with more than one client: the average over his list
            float pingSum = 0;
            float lossSum = 0;
            int pingCount = 0;
            int lossCount = 0;
            foreach (ZNetPeer peer in peers)
            {
                // Qualities are read as fractions where 1 is no loss, and loss comes from the
                // worse side: 0.97 and 0.99 give (1 - 0.97) * 100 = 3%.
                peer.m_socket.GetConnectionQuality(out float localQuality, out float remoteQuality, out int ping, out _, out _);
                float keepAliveMs = KeepAliveMs(peer.m_rpc);

                // A ping of zero or less is treated as no socket ping.
                if (ping > 0)
                {
                    pingSum += ping;
                    pingCount++;

                    // The server's share of the round trip: the keep-alive minus what the
                    // socket measured and one frame.
                    if (!snapshot.IsHost && keepAliveMs >= 0)
                    {
                        // Example: keep-alive 120 ms, socket ping 80 ms, smoothed frame 0.016 s
                        // gives 120 - 80 - 16 = 24 ms; results below zero become 0.
                        snapshot.ServerDelayMs = Mathf.Max(0, Mathf.RoundToInt(keepAliveMs - ping - Time.smoothDeltaTime * 1000f));
                    }

                    // Loss is averaged only over peers with a socket ping and non-negative
                    // qualities on both sides.
                    if (localQuality >= 0 && remoteQuality >= 0)
                    {
                        lossSum += (1f - Mathf.Min(localQuality, remoteQuality)) * 100f;
                        lossCount++;
                    }
                }
                else if (keepAliveMs >= 0)
                {
                    // No socket ping: fall back to the whole keep-alive round trip.
                    pingSum += keepAliveMs;
                    pingCount++;
                }
            }

            if (pingCount > 0)
            {
                // Example: two clients at 40 and 62 ms give 51 ms.
                snapshot.PingMs = Mathf.RoundToInt(pingSum / pingCount);
            }
            if (lossCount > 0)
            {
                snapshot.LossPercent = lossSum / lossCount;
            }
        }

        private static void ReadSurroundings(NetSnapshot snapshot, Player local)
        {
            OwnerNames.Clear();
            long ownSession = ZDOMan.GetSessionID();
            Vector2s localZone = ZoneSystem.GetZone(local.transform.position);
            foreach (Player player in Player.GetAllPlayers())
            {
                if (player == local || player.m_nview == null || !player.m_nview.IsValid())
                {
                    continue;
                }
                // Every other valid player is named here whatever the distance; a later player
                // with the same owner overwrites the earlier name.
                OwnerNames[player.m_nview.GetZDO().GetOwner()] = player.GetPlayerName();
                // Only players inside the active area around the local player's zone are counted
                // as nearby.
                if (ZNetScene.InActiveArea(player.transform.position, localZone))
                {
                    snapshot.NearbyPlayers++;
                }
            }

            // Who simulates most of the creatures around the local player
            OwnerCounts.Clear();
            Vector3 localPosition = local.transform.position;
            foreach (Character character in Character.GetAllCharacters())
            {
                if (character.IsPlayer() || character.IsDead() || character.m_nview == null || !character.m_nview.IsValid())
                {
                    continue;
                }
                if (Vector3.Distance(localPosition, character.transform.position) > CreatureRange)
                {
                    continue;
                }
                long owner = character.m_nview.GetZDO().GetOwner();
                // Creatures with owner 0 are not counted.
                if (owner != 0)
                {
                    OwnerCounts.TryGetValue(owner, out int count);
                    OwnerCounts[owner] = count + 1;
                }
            }

            long bestOwner = 0;
            int bestCount = 0;
            // Between two other owners with the same count, the one the dictionary yields first
            // keeps the lead.
            foreach (KeyValuePair<long, int> entry in OwnerCounts)
            {
                // On a tie the local player wins
                if (entry.Value > bestCount || (entry.Value == bestCount && entry.Key == ownSession))
                {
                    bestOwner = entry.Key;
                    bestCount = entry.Value;
                }
            }
            // With no counted creatures CreatureOwner stays null and no owner line is shown.
            if (bestCount == 0)
            {
                return;
            }
            if (bestOwner == ownSession)
            {
                snapshot.CreatureOwner = ModLocalization.Get("qol_net_owner_you");
                return;
            }
            // An owner session with no matching player name gets the generic other-owner text.
            snapshot.CreatureOwner = OwnerNames.TryGetValue(bestOwner, out string name)
                ? name
                : ModLocalization.Get("qol_net_owner_other");
        }
    }
}
