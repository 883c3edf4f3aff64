/*
 * Gathers the containers around a point that this player may open, and takes items out of them for
 * crafting, smelting and cooking. GetNearbyContainers merges a piece-radius search and a physics
 * overlap into one set, loads each chest and caches the list. The other methods take that list and
 * only read from or remove items out of chests this client owns, as ChestHandover.InCharge
 * reports. AskFor and AskForItem ask for the rest, so a later call, once the handover is done, can
 * count and remove from them. The cached list is one shared static instance, returned directly and
 * refilled by the next scan.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ValheimPureQoLModPack.Utils;

/// <summary>
/// Finds containers near a position, by piece lookup and by physics overlap, and takes items out of them.
/// </summary>
public static class ContainerHelper
{
    /// <summary>
    /// A reused buffer for Piece.GetAllPiecesInRadius, so no new list is allocated on each scan.
    /// </summary>
    private static readonly List<Piece> _tempPieces = new();
    
    /// <summary>
    /// Cache key: the time, position, radius and player of the last scan. Starting values of -1 and
    /// negative infinity make the first call always scan.
    /// </summary>
    private static float _lastScanTime = -1f;
    private static Vector3 _lastScanPos = Vector3.negativeInfinity;
    private static long _lastPlayerID = -1L;
    private static float _lastScanRadius = -1f;
    private static readonly List<Container> _cachedContainers = new();

    /// <summary>
    /// Scans for and loads containers nearby, caching the result for ~250ms to prevent excessive physics queries.
    /// </summary>
    public static System.Collections.Generic.List<Container> GetNearbyContainers(Vector3 position, float radius, long playerID)
    {
        // A cache hit needs all four conditions. Example: a scan at t=10.0 at the origin, then a
        // call at t=10.2 from 0.3 m away with the same radius and id, returns the same list with no query. A
        // call at t=10.3 rescans.
        if (Time.time - _lastScanTime < 0.25f && Vector3.Distance(_lastScanPos, position) < 0.5f && _lastPlayerID == playerID && _lastScanRadius == radius)
        {
            return _cachedContainers;
        }

        _lastScanTime = Time.time;
        _lastScanPos = position;
        _lastPlayerID = playerID;
        _lastScanRadius = radius;
        // The same list instance is returned each time, so a previous caller still holding it sees
        // it emptied and refilled.
        _cachedContainers.Clear();

        // A HashSet keeps a chest found by both searches only once.
        HashSet<Container> containers = new();

        // Method 1: Search pieces within radius
        try
        {
            _tempPieces.Clear();
            Piece.GetAllPiecesInRadius(position, radius, _tempPieces);
            foreach (Piece piece in _tempPieces)
            {
                if (piece == null) continue;
                // A piece may carry its Container on itself, a child or a parent; the first one
                // found is used.
                Container container = piece.GetComponent<Container>() ?? piece.GetComponentInChildren<Container>() ?? piece.GetComponentInParent<Container>();
                if (container != null && container.m_nview != null && container.m_nview.IsValid())
                {
                    containers.Add(container);
                }
            }
        }
        catch (System.Exception ex)
        {
            Plugin.Log.LogWarning("Piece search exception: " + ex.Message);
        }

        // Method 2: Physics sphere overlap
        try
        {
            // If none of these layer names exist, GetMask returns 0. The ~0 fallback then searches
            // every layer instead of none.
            int layerMask = LayerMask.GetMask("piece", "piece_nonsolid", "item", "default", "vehicle", "character_net");
            if (layerMask == 0) layerMask = ~0; 

            Collider[] hits = Physics.OverlapSphere(position, radius, layerMask);
            foreach (Collider hit in hits)
            {
                if (hit == null) continue;
                // Here the parent lookup is tried first, the reverse of the order used in the
                // piece search.
                Container container = hit.GetComponentInParent<Container>() ?? hit.GetComponent<Container>() ?? hit.GetComponentInChildren<Container>();
                if (container != null && container.m_nview != null && container.m_nview.IsValid())
                {
                    containers.Add(container);
                }
            }
        }
        catch (System.Exception ex)
        {
            Plugin.Log.LogWarning("Physics search exception: " + ex.Message);
        }

        // Validate and load the containers
        foreach (Container container in containers)
        {
            try
            {
                // A chest someone has open is left out of the result entirely.
                if (container.IsInUse()) continue;
                // A non-public chest needs CheckAccess for this player; a playerID of 0 skips that
                // check.
                if (container.m_privacy != Container.PrivacySetting.Public && playerID != 0L && !container.CheckAccess(playerID)) continue;

                // Every listed chest is loaded, even one another client owns, so that AskFor can
                // read its inventory.
                container.Load();
                container.CheckForChanges();

                if (container.GetInventory() != null)
                {
                    _cachedContainers.Add(container);
                }
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning("Container load exception: " + ex.Message);
            }
        }

        return _cachedContainers;
    }

    /// <summary>
    /// Sums how many of an item are stored in the given containers that we own.
    /// </summary>
    public static int CountItemsInContainers(List<Container> containers, string itemName)
    {
        int total = 0;
        if (containers == null) return total;

        foreach (Container container in containers)
        {
            Inventory inv = container.GetInventory();
            // Chests owned elsewhere are not counted, so the total is only what can be removed
            // right now.
            if (inv != null && ChestHandover.InCharge(container))
            {
                total += inv.CountItems(itemName);
            }
        }
        return total;
    }

    /// <summary>
    /// Asks the owner of every chest nearby that is not ours and holds the named item to hand it over.
    /// </summary>
    public static void AskForItem(List<Container> containers, string itemName, long playerID)
    {
        // Only chests holding at least one of the item are asked for.
        AskFor(containers, playerID, (inv) => inv.CountItems(itemName) > 0);
    }

    /// <summary>Asks the owner of every chest nearby that is not ours and for which <paramref name="holds"/> is true to hand it over.</summary>
    public static void AskFor(List<Container> containers, long playerID, System.Func<Inventory, bool> holds)
    {
        if (containers == null) return;

        foreach (Container container in containers)
        {
            Inventory inv = container.GetInventory();
            // holds runs only for chests that are not ours and have an inventory.
            if (inv != null && !ChestHandover.InCharge(container) && holds(inv))
            {
                ChestHandover.Ask(container, playerID);
            }
        }
    }

    /// <summary>
    /// Removes up to the specified amount of an item from containers we own. Chests still owned by someone else are
    /// skipped (see <see cref="AskForItem"/>), and the return value is how much was actually taken.
    /// </summary>
    public static int RemoveItemsFromContainers(List<Container> containers, string itemName, int amount)
    {
        if (containers == null || amount <= 0) return 0;
        // Chests are drained in list order. Example: 10 are needed, the first chest holds 4 and
        // the second 8, so 4 come from the first and 6 from the second, and 10 is returned.
        int remainingToRemove = amount;

        foreach (Container container in containers)
        {
            if (remainingToRemove <= 0) break;

            Inventory inv = container.GetInventory();
            if (inv != null && ChestHandover.InCharge(container))
            {
                int available = inv.CountItems(itemName);
                if (available > 0)
                {
                    int toRemove = Mathf.Min(remainingToRemove, available);
                    inv.RemoveItem(itemName, toRemove);
                    // Save runs after each chest's removal.
                    container.Save();
                    remainingToRemove -= toRemove;

                    Plugin.Log.LogInfo($"[NearbyChests] Pulled {toRemove}x {itemName} from container '{container.m_name}' ({remainingToRemove} more needed)");
                }
            }
        }

        // This is less than amount when the owned chests ran out, so the caller has to handle the
        // shortfall.
        return amount - remainingToRemove;
    }

    /// <summary>
    /// Finds a cookable item in chests based on the smelter's current fuel type (e.g., finds Copper Ore for Copper Smelter).
    /// </summary>
    public static ItemDrop.ItemData FindCookableItemInContainers(List<Container> containers, Smelter smelter)
    {
        if (containers == null || smelter == null || smelter.m_conversion == null) return null;

        // Conversions are tried in the smelter's order, and for each one every chest is searched.
        // The first conversion with any input in an owned chest wins, whichever chest holds it.
        foreach (Smelter.ItemConversion conversion in smelter.m_conversion)
        {
            if (conversion.m_from == null) continue;
            string itemName = conversion.m_from.m_itemData.m_shared.m_name;
            
            foreach (Container container in containers)
            {
                Inventory inv = container.GetInventory();
                if (inv != null && ChestHandover.InCharge(container))
                {
                    ItemDrop.ItemData item = inv.GetItem(itemName, -1, false);
                    if (item != null)
                    {
                        Plugin.Log.LogInfo($"[NearbyChests] Found cookable ore '{itemName}' in container '{container.m_name}'");
                        return item;
                    }
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Finds a cookable raw food item in chests for cooking stations (e.g., Raw Neck Tail for Cooking Station).
    /// </summary>
    public static ItemDrop.ItemData FindCookableItemInContainers(List<Container> containers, CookingStation station)
    {
        if (containers == null || station == null || station.m_conversion == null) return null;

        // The same search as the smelter overload, over the cooking station's conversions.
        foreach (CookingStation.ItemConversion conversion in station.m_conversion)
        {
            if (conversion.m_from == null) continue;
            string itemName = conversion.m_from.m_itemData.m_shared.m_name;
            
            foreach (Container container in containers)
            {
                Inventory inv = container.GetInventory();
                if (inv != null && ChestHandover.InCharge(container))
                {
                    ItemDrop.ItemData item = inv.GetItem(itemName, -1, false);
                    if (item != null)
                    {
                        Plugin.Log.LogInfo($"[NearbyChests] Found cookable food '{itemName}' in container '{container.m_name}'");
                        return item;
                    }
                }
            }
        }
        return null;
    }
}
