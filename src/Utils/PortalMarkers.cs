using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimPureQoLModPack.Utils
{
    /// <summary>
    /// Map markers for portals, using the game's portal pin type (<see cref="PortalPin"/>).
    /// Pins set down by this mod are kept off height zero, which tells them apart from the game's own
    /// portal pins. A marker is added when a portal is built, renamed with the portal's tag, and
    /// removed once the portal is gone.
    /// </summary>
    public static class PortalMarkers
    {
        /// <summary>The map pin type used for portals.</summary>
        public const Minimap.PinType PortalPin = (Minimap.PinType)6;
        private const float CleanupInterval = 2f;
        private const float CleanupRadius = 60f;
        /// <summary>How many cleanup passes in a row a marker may be without its portal before it is removed.</summary>
        private const int CleanupMisses = 3;
        private static float _nextCleanup;

        /// <summary>How far from a pin its portal may stand.</summary>
        public static float PortalRange(Minimap.PinData pin)
        {
            // This mod's pins lie right at the portal, so a tight range is used; other pins may
            // have been placed by hand farther off.
            return IsModPin(pin) ? 10f : 50f;
        }

        public static bool IsPortalPin(Minimap.PinData pin)
        {
            return (pin != null) && (pin.m_type == PortalPin);
        }

        /// <summary>A portal pin set down by this mod: it lies off height zero.</summary>
        public static bool IsModPin(Minimap.PinData pin)
        {
            // Just under 0.01 counts as zero; Mark and ShowUnmarked lift such heights to 0.02.
            return IsPortalPin(pin) && (Mathf.Abs(pin.m_pos.y) > 0.01f);
        }

        /// <summary>All the placed portal pins.</summary>
        public static List<Minimap.PinData> All()
        {
            List<Minimap.PinData> result = new List<Minimap.PinData>();
            if (Minimap.instance == null) return result;
            foreach (Minimap.PinData pin in Minimap.instance.m_pins)
            {
                // The temporary pins from ShowUnmarked are left out, so they never count as
                // markers.
                if (IsPortalPin(pin) && !Unmarked.Contains(pin)) result.Add(pin);
            }
            return result;
        }

        /// <summary>The portal pin next to the point, at most <paramref name="radius"/> metres away; with <paramref name="withUnmarked"/> including the pins shown for unmarked portals.</summary>
        public static Minimap.PinData Closest(Vector3 pos, float radius, bool withUnmarked = false)
        {
            Minimap.PinData best = null;
            float bestDist = radius;
            List<Minimap.PinData> pins = All();
            if (withUnmarked) pins.AddRange(Unmarked);
            foreach (Minimap.PinData pin in pins)
            {
                float dist = global::Utils.DistanceXZ(pos, pin.m_pos);
                if (dist > bestDist) continue;
                best = pin;
                bestDist = dist;
            }
            return best;
        }

        public static string Label(Minimap.PinData pin)
        {
            return string.IsNullOrEmpty(pin.m_name) ? Localization.instance.Localize("$piece_portal_tag_none") : pin.m_name;
        }

        /// <summary>Removes a pin from the map.</summary>
        public static void Remove(Minimap.PinData pin)
        {
            if ((pin == null) || (Minimap.instance == null)) return;
            Minimap.instance.RemovePin(pin);
        }

        // ----------------------------------------------------------------- Edit mode

        public static IReadOnlyList<Minimap.PinData> UnmarkedPins { get { return Unmarked; } }
        public static bool IsUnmarked(Minimap.PinData pin) { return (pin != null) && Unmarked.Contains(pin); }

        /// <summary>Shows a temporary pin for every portal in the world that has no marker near it.</summary>
        public static void ShowUnmarked()
        {
            HideUnmarked();
            Minimap minimap = Minimap.instance;
            // Only on the server, since it reads the whole portal list from the ZDO manager.
            if ((minimap == null) || (ZNet.instance == null) || !ZNet.instance.IsServer() || (ZDOMan.instance == null)) return;

            List<ZDO> portals = ZDOMan.instance.GetPortalList();
            List<Minimap.PinData> pins = All();
            HashSet<ZDO> marked = new HashSet<ZDO>();
            foreach (Minimap.PinData pin in pins)
            {
                ZDO nearest = null;
                // Each pin marks only its nearest portal within range; every portal left unmarked
                // gets a temporary pin.
                float bestDist = PortalRange(pin);
                foreach (ZDO zdo in portals)
                {
                    float dist = global::Utils.DistanceXZ(zdo.GetPosition(), pin.m_pos);
                    if (dist > bestDist) continue;
                    nearest = zdo;
                    bestDist = dist;
                }
                if (nearest != null) marked.Add(nearest);
            }
            foreach (ZDO zdo in portals)
            {
                if (marked.Contains(zdo)) continue;
                Vector3 pos = zdo.GetPosition();
                // Lifted off zero so the temporary pin is not taken for a game-placed one.
                if (Mathf.Abs(pos.y) <= 0.01f) pos.y = 0.02f;
                Unmarked.Add(minimap.AddPin(pos, PortalPin, zdo.GetString(ZDOVars.s_tag, ""), false, false, 0L, default(Splatform.PlatformUserID)));
            }
        }

        public static void HideUnmarked()
        {
            if (Minimap.instance != null)
            {
                foreach (Minimap.PinData pin in Unmarked) Minimap.instance.RemovePin(pin);
            }
            Unmarked.Clear();
        }

        /// <summary>Fades the pins shown for unmarked portals.</summary>
        public static void FadeUnmarked()
        {
            foreach (Minimap.PinData pin in Unmarked)
            {
                if (pin.m_iconElement != null) pin.m_iconElement.color = Faded(pin.m_iconElement.color);
                if (pin.m_NamePinData?.PinNameText != null) pin.m_NamePinData.PinNameText.color = Faded(pin.m_NamePinData.PinNameText.color);
            }
        }

        private static Color Faded(Color color) { return new Color(color.r, color.g, color.b, 0.45f); }

        // ----------------------------------------------------------------- Auto

        /// <summary>The marker of the portal: the closest portal pin in range whose nearest loaded portal is this one.</summary>
        public static Minimap.PinData MarkerOf(TeleportWorld portal)
        {
            if (portal == null) return null;
            Vector3 pos = portal.transform.position;
            Minimap.PinData best = null;
            float bestDist = float.MaxValue;
            foreach (Minimap.PinData pin in All())
            {
                float dist = global::Utils.DistanceXZ(pos, pin.m_pos);
                // The closest pin wins; a tie keeps the earlier pin.
                if ((dist > PortalRange(pin)) || (dist >= bestDist)) continue;
                // A pin whose nearest loaded portal is a different one is left to that portal.
                if (PortalTravel.LoadedPortalNear(pin.m_pos, PortalRange(pin)) != portal) continue; // belongs to another portal
                best = pin;
                bestDist = dist;
            }
            return best;
        }

        /// <summary>Adds a marker for the portal, or renames this mod's marker when the portal's tag has changed.</summary>
        public static void Mark(TeleportWorld portal)
        {
            Minimap minimap = Minimap.instance;
            if (!Plugin.ModEnabled.Value || !Plugin.PortalAutoMarkers.Value || (minimap == null) || (portal == null) ||
                (portal.m_nview == null) || (portal.m_nview.GetZDO() == null)) return;
            string tag = portal.GetText() ?? "";
            Minimap.PinData pin = MarkerOf(portal);
            if (pin != null)
            {
                // A game-placed marker is left alone; this mod's marker is replaced under the new name,
                // keeping its checked state.
                if (!IsModPin(pin) || (pin.m_name == tag)) return;
                bool wasChecked = pin.m_checked;
                Vector3 pos = pin.m_pos;
                minimap.RemovePin(pin);
                // The pin is re-added rather than edited, because the name is set when the pin is
                // added.
                minimap.AddPin(pos, PortalPin, tag, true, wasChecked, 0L, default(Splatform.PlatformUserID));
                Plugin.Log.LogInfo("[Portals] Marker '" + pin.m_name + "' renamed to '" + tag + "'.");
                return;
            }
            // Kept off height zero so the pin is recognised as this mod's.
            Vector3 marker = portal.transform.position;
            if (Mathf.Abs(marker.y) <= 0.01f) marker.y = 0.02f;
            minimap.AddPin(marker, PortalPin, tag, true, false, 0L, default(Splatform.PlatformUserID));
            Player local = Player.m_localPlayer;
            if (local != null)
            {
                string shown = string.IsNullOrEmpty(tag) ? "$piece_portal_tag_none" : tag;
                local.Message(MessageHud.MessageType.TopLeft, "$msg_pin_added: " + shown, 0, minimap.GetSprite(PortalPin));
            }
            Plugin.Log.LogInfo($"[Portals] Marker added for portal '{tag}' at {marker}.");
        }

        /// <summary>Removes this mod's marker of a portal that was taken down.</summary>
        public static void PortalDestroyed(Vector3 pos)
        {
            Minimap minimap = Minimap.instance;
            if (!Plugin.ModEnabled.Value || !Plugin.PortalAutoMarkers.Value || (minimap == null)) return;
            foreach (Minimap.PinData pin in All())
            {
                // Only this mod's pins within 1 m count; they sit exactly on the portal.
                if (!IsModPin(pin) || (global::Utils.DistanceXZ(pin.m_pos, pos) > 1f)) continue;
                Plugin.Log.LogInfo("[Portals] Portal '" + pin.m_name + "' was taken down; its marker is removed.");
                minimap.RemovePin(pin);
                // Misses is cleared of it so the dead pin is not kept as a key.
                Misses.Remove(pin);
            }
        }

        /// <summary>Removes this mod's markers near the player whose portal is gone.</summary>
        public static void CleanupTick()
        {
            if (Time.time < _nextCleanup) return;
            _nextCleanup = Time.time + CleanupInterval;
            Player player = Player.m_localPlayer;
            Minimap minimap = Minimap.instance;
            if (!Plugin.ModEnabled.Value || !Plugin.PortalAutoMarkers.Value || (player == null) || (minimap == null) || player.IsTeleporting() || (ZNetScene.instance == null))
            {
                // While paused or teleporting the counts start over, so a trip cannot count as
                // misses.
                Misses.Clear();
                return;
            }
            Vector3 pos = player.transform.position;
            HashSet<Minimap.PinData> seen = new HashSet<Minimap.PinData>();
            foreach (Minimap.PinData pin in All())
            {
                if (!IsModPin(pin) || (global::Utils.DistanceXZ(pos, pin.m_pos) > CleanupRadius)) continue;
                // A pin is removed only if three checks fail: no loaded portal, its zone is
                // loaded, and no portal ZDO is there.
                if (PortalTravel.LoadedPortalNear(pin.m_pos, PortalRange(pin)) != null) { Misses.Remove(pin); continue; }
                if (!ZoneSystem.instance.IsZoneLoaded(ZoneSystem.GetZone(pin.m_pos))) { Misses.Remove(pin); continue; }
                if (HasPortalObject(pin.m_pos)) { Misses.Remove(pin); continue; }
                seen.Add(pin);
                if (!Misses.TryGetValue(pin, out int misses)) misses = 0;
                // Removed on the third pass in a row, about 6 s with a 2 s interval.
                if (++misses < CleanupMisses)
                {
                    Misses[pin] = misses;
                    continue;
                }
                Plugin.Log.LogInfo($"[Portals] No portal at marker '{pin.m_name}' ({pin.m_pos}) anymore; marker removed.");
                minimap.RemovePin(pin);
                seen.Remove(pin);
            }
            List<Minimap.PinData> gone = new List<Minimap.PinData>();
            // Counts for pins not checked this pass are dropped, so only consecutive misses add
            // up.
            foreach (Minimap.PinData pin in Misses.Keys) if (!seen.Contains(pin)) gone.Add(pin);
            foreach (Minimap.PinData pin in gone) Misses.Remove(pin);
        }

        /// <summary>Whether a portal object is still recorded at the position in its zone.</summary>
        private static bool HasPortalObject(Vector3 pos)
        {
            // Without the managers the portal is assumed to still be there, so nothing gets
            // removed.
            if ((ZDOMan.instance == null) || (Game.instance == null)) return true;
            SectorObjects.Clear();
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(pos), new SimulationDistance(1, 0, false), SectorObjects, null);
            foreach (ZDO zdo in SectorObjects)
            {
                if (Game.instance.PortalPrefabHash.Contains(zdo.GetPrefab()) && (global::Utils.DistanceXZ(zdo.GetPosition(), pos) <= 1f)) return true;
            }
            return false;
        }

        private static readonly List<Minimap.PinData> Unmarked = new List<Minimap.PinData>();
        private static readonly Dictionary<Minimap.PinData, int> Misses = new Dictionary<Minimap.PinData, int>();
        /// <summary>
        /// Reused buffer for sector searches; cleared before each use.
        /// </summary>
        private static readonly List<ZDO> SectorObjects = new List<ZDO>();
    }
}
