/*
 * Collects the containers around a position and then counts, removes or looks up items across that
 * list. GetNearbyContainers merges two searches, the game's piece registry and a physics sphere,
 * into one set. It drops containers that are in use or refuse the player, loads the rest, and
 * stores them in a shared cached list keyed by time, position, radius and player. The other
 * methods only read or change the list they are given. Callers first fetch the list, then count
 * and remove from it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ValheimPureQoLModPack.Utils
{
    public static class ContainerHelper
    {
        /// <summary>
        /// Reused buffer for the piece search. It is cleared before every fill, so pieces from an
        /// earlier scan never leak into a new one.
        /// </summary>
        private static readonly List<Piece> _tempPieces = new List<Piece>();

        // Returns nearby containers that are not in use and accessible to the player.
        // Results are cached for 0.25 s while position, radius and player stay the same.
        public static List<Container> GetNearbyContainers(Vector3 position, float radius, long playerID)
        {
            // Within 0.25 s, 0.5 m of the last position and for the same radius and player, the previous list
            // is returned; callers get that same shared list, which the next scan clears and
            // refills.
            if (Time.time - _lastScanTime < 0.25f && Vector3.Distance(_lastScanPos, position) < 0.5f && _lastPlayerID == playerID && _lastScanRadius == radius)
            {
                return _cachedContainers;
            }

            // The cache key is stored before the scan runs. If a search throws, calls within the
            // next 0.25 s still get whatever this scan managed to collect.
            _lastScanTime = Time.time;
            _lastScanPos = position;
            _lastPlayerID = playerID;
            _lastScanRadius = radius;
            _cachedContainers.Clear();

            // A container found by both searches is kept once. Without this, its items would be
            // counted twice and the totals would overstate what can be removed.
            HashSet<Container> found = new HashSet<Container>();

            try
            {
                _tempPieces.Clear();
                Piece.GetAllPiecesInRadius(position, radius, _tempPieces);
                foreach (Piece piece in _tempPieces)
                {
                    if (piece == null)
                    {
                        continue;
                    }
                    // Looks for the component on the piece itself first, then on its children,
                    // then on its parents.
                    Container container = piece.GetComponent<Container>() ?? piece.GetComponentInChildren<Container>() ?? piece.GetComponentInParent<Container>();
                    if (container != null && container.m_nview != null && container.m_nview.IsValid())
                    {
                        found.Add(container);
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"Piece search exception: {ex.Message}");
            }

            try
            {
                int mask = LayerMask.GetMask("piece", "piece_nonsolid", "item", "default", "vehicle", "character_net");
                // If none of the named layers exist, GetMask returns 0 and the sphere would hit
                // nothing, so all layers are searched instead.
                if (mask == 0) mask = ~0;
                Collider[] hits = Physics.OverlapSphere(position, radius, mask);
                foreach (Collider col in hits)
                {
                    if (col == null)
                    {
                        continue;
                    }
                    // For colliders the parent is checked first, then the collider's own object,
                    // then its children.
                    Container container = col.GetComponentInParent<Container>() ?? col.GetComponent<Container>() ?? col.GetComponentInChildren<Container>();
                    if (container != null && container.m_nview != null && container.m_nview.IsValid())
                    {
                        found.Add(container);
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"Physics search exception: {ex.Message}");
            }

            foreach (Container container in found)
            {
                try
                {
                    // A container that is in use is skipped, so it is never counted or drawn from.
                    if (container.IsInUse())
                    {
                        continue;
                    }
                    // Public containers skip the access check, and so does playerID 0. With
                    // playerID 0, any private container passes.
                    if (container.m_privacy != Container.PrivacySetting.Public && playerID != 0L)
                    {
                        if (!container.CheckAccess(playerID))
                        {
                            continue;
                        }
                    }
                    // Refreshes the inventory from the container's stored data before it is
                    // counted.
                    container.Load();
                    container.CheckForChanges();
                    if (container.GetInventory() != null)
                    {
                        _cachedContainers.Add(container);
                    }
                }
                catch (Exception ex)
                {
                    // A failure while checking one container drops only that container; the loop
                    // continues with the rest.
                    Plugin.Log.LogWarning($"Container load exception: {ex.Message}");
                }
            }

            return _cachedContainers;
        }

        public static int CountItemsInContainers(List<Container> containers, string itemName)
        {
            int total = 0;
            if (containers == null)
            {
                return 0;
            }
            foreach (Container container in containers)
            {
                Inventory inv = container.GetInventory();
                if (inv != null)
                {
                    total += inv.CountItems(itemName);
                }
            }
            return total;
        }

        // Removes up to `amount` items named itemName from the given containers.
        // Returns the actual number removed.
        public static int RemoveItemsFromContainers(List<Container> containers, string itemName, int amount)
        {
            if (containers == null || amount <= 0)
            {
                return 0;
            }
            // Despite its name, `removed` holds the amount still needed and counts down. For
            // example, with amount 5, chest A holding 3 and chest B holding 4: A gives 3, B gives
            // 2, and 5 is returned. With only 3 available in total, 3 is returned.
            int removed = amount;
            foreach (Container container in containers)
            {
                if (removed <= 0)
                {
                    break;
                }
                Inventory inv = container.GetInventory();
                if (inv == null)
                {
                    continue;
                }
                int have = inv.CountItems(itemName);
                if (have <= 0)
                {
                    continue;
                }
                int take = Mathf.Min(removed, have);
                inv.RemoveItem(itemName, take);
                // Each container is saved right after its items are taken, so the change is
                // written back per container.
                container.Save();
                removed -= take;
                Plugin.Log.LogInfo($"[NearbyChests] Pulled {take}x {itemName} from container '{container.m_name}' ({removed} more needed)");
            }
            return amount - removed;
        }

        // Finds a cookable item in nearby containers (for smelters).
        public static ItemDrop.ItemData FindCookableItemInContainers(List<Container> containers, Smelter smelter)
        {
            if (containers == null || smelter == null || smelter.m_conversion == null)
            {
                return null;
            }
            // Conversions are tried in order, and for each one the containers are tried in list
            // order. The first match wins, even if a later conversion has more stock.
            foreach (Smelter.ItemConversion conversion in smelter.m_conversion)
            {
                if (conversion.m_from == null)
                {
                    continue;
                }
                string itemName = conversion.m_from.m_itemData.m_shared.m_name;
                foreach (Container container in containers)
                {
                    Inventory inv = container.GetInventory();
                    if (inv == null)
                    {
                        continue;
                    }
                    // Returns the stack that is still in the container; nothing is removed here.
                    ItemDrop.ItemData item = inv.GetItem(itemName, -1, false);
                    if (item != null)
                    {
                        Plugin.Log.LogInfo($"[NearbyChests] Found cookable ore '{itemName}' in container '{container.m_name}'");
                        return item;
                    }
                }
            }
            return null;
        }

        // Finds a cookable item in nearby containers (for cooking stations).
        public static ItemDrop.ItemData FindCookableItemInContainers(List<Container> containers, CookingStation station)
        {
            if (containers == null || station == null || station.m_conversion == null)
            {
                return null;
            }
            foreach (CookingStation.ItemConversion conversion in station.m_conversion)
            {
                if (conversion.m_from == null)
                {
                    continue;
                }
                string itemName = conversion.m_from.m_itemData.m_shared.m_name;
                foreach (Container container in containers)
                {
                    Inventory inv = container.GetInventory();
                    if (inv == null)
                    {
                        continue;
                    }
                    ItemDrop.ItemData item = inv.GetItem(itemName, -1, false);
                    if (item != null)
                    {
                        Plugin.Log.LogInfo($"[NearbyChests] Found cookable food '{itemName}' in container '{container.m_name}'");
                        return item;
                    }
                }
            }
            return null;
        }

        // anti-spam cache to avoid re-scanning every frame.
        private static float _lastScanTime = -1f;
        /// <summary>
        /// The infinite start position and the scan time of -1 make the first call always scan.
        /// Time.time minus -1 is at least 1, which is more than 0.25 s.
        /// </summary>
        private static Vector3 _lastScanPos = Vector3.negativeInfinity;
        private static long _lastPlayerID = -1L;
        private static float _lastScanRadius = -1f;
        /// <summary>
        /// This is the one list returned to every caller. A caller that holds it across a new scan
        /// sees its contents replaced.
        /// </summary>
        private static readonly List<Container> _cachedContainers = new List<Container>();
    }
}
