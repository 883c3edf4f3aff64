using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace ValheimPureQoLModPack.Utils
{
    /// <summary>
    /// Takes a network object (such as a cart) along with the player through a portal.
    /// On departure the object is claimed (or requested from the game that owns it), optionally frozen,
    /// kept above the teleport target during the trip and, once the player has arrived, set down on
    /// free ground next to the player.
    /// </summary>
    public static class PortalCarry
    {
        /// <summary>
        /// One object on its way; View may go null while its area is unloaded, and Zdo is what
        /// identifies it throughout.
        /// </summary>
        private class Load
        {
            public ZNetView View;
            public ZDO Zdo;
            public Rigidbody[] Bodies;
            /// <summary>
            /// Pending means the ownership request went out and this game does not own the object
            /// yet; it is neither moved nor frozen until it does.
            /// </summary>
            public bool Freeze, Pending;
            public Vector3 HalfSize;
            public string Name;
            public float StartTime;
        }

        /// <summary>
        /// Loads still travelling; Step walks them backwards so they can be removed in place.
        /// </summary>
        private static readonly List<Load> Loads = new List<Load>();

        /// <summary>
        /// Height above the teleport target at which a load is held during the trip, so it does not
        /// rest on whatever is at the target.
        /// </summary>
        private const float CarryHeight = 20f;
        /// <summary>
        /// Teleport timer value after which the player is treated as gone; before it the load stays
        /// at the portal.
        /// </summary>
        private const float DepartDelay = 2f;
        /// <summary>How long to wait for the game in charge of a load to hand it over.</summary>
        private const float OwnTimeout = 3f;

        /// <summary>Whether something is already on its way.</summary>
        public static bool IsCarried(Component thing)
        {
            if (thing == null || Loads.Count == 0) return false;
            ZNetView view = thing.GetComponent<ZNetView>();
            ZDO zdo = view != null ? view.GetZDO() : null;
            foreach (Load load in Loads)
            {
                // Matching by ZDO as well catches the same object after its view was replaced, for
                // example after a reload.
                if (((load.View != null) && (load.View.gameObject == thing.gameObject)) ||
                    ((zdo != null) && (load.Zdo == zdo)))
                    return true;
            }
            return false;
        }

        /// <summary>Whether something can go along through this portal (depending on the mode selected).</summary>
        public static bool Allows(PortalPassMode mode, TeleportWorld portal)
        {
            return Plugin.ModEnabled.Value
                && (portal != null)
                && ((mode == PortalPassMode.StonePortals) ? portal.m_allowAllItems
                   : (mode == PortalPassMode.AllPortals) ? true
                   : false);
        }

        /// <summary>Whether a portal can send someone off: linked to a counterpart, or the portal map is enabled.</summary>
        public static bool Usable(TeleportWorld portal)
        {
            return (portal != null) && (Plugin.PortalMap.Value || portal.HaveTarget());
        }

        /// <summary>
        /// Runs <paramref name="go"/> once this game owns the object. If someone else owns it, the
        /// <paramref name="request"/> RPC asks them to hand it over; if that does not happen in time,
        /// the player is told.
        /// </summary>
        public static void WhenOwned(ZNetView view, string request, string name, Action go)
        {
            if (view == null || !view.IsValid()) return;
            if (view.IsOwner())
            {
                go();
                return;
            }
            // The request goes out first; the coroutine then polls every frame for up to
            // OwnTimeout seconds.
            view.InvokeRPC(request);
            Plugin.Instance.StartCoroutine(WaitOwned(view, name, go));
        }

        private static IEnumerator WaitOwned(ZNetView view, string name, Action go)
        {
            float end = Time.time + OwnTimeout;
            while (Time.time < end)
            {
                yield return null;
                // The object was destroyed or unloaded while waiting; go is dropped without a
                // message.
                if (view == null || !view.IsValid()) yield break;
                if (view.IsOwner())
                {
                    go();
                    yield break;
                }
            }
            // Reached only when the time ran out without ownership arriving.
            Plugin.Log.LogInfo("[Portals] " + name + " wasn't handed over by the player's game in charge of it.");
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                ModLocalization.Get("qol_portal_take_failed", name));
        }

        // ----------------------------------------------------------------- Taking along

        /// <summary>
        /// Takes a load along before the trip. With <paramref name="request"/> and another owner, that
        /// RPC asks the owner to hand the object over; otherwise ownership is claimed right here.
        /// </summary>
        public static void Depart(ZNetView view, Rigidbody[] bodies, bool freeze, Vector3 halfSize, string name, string request = null)
        {
            // A load that is already travelling is not added twice.
            if (view == null || !view.IsValid() || IsCarried(view)) return;
            // Without a request name the object is taken by force with ClaimOwnership, even if
            // another game owns it.
            bool pending = request != null && !view.IsOwner();
            if (pending) view.InvokeRPC(request);
            else view.ClaimOwnership();
            Load load = new Load
                { View = view, Zdo = view.GetZDO(), Bodies = bodies, Freeze = freeze, Pending = pending, HalfSize = halfSize, Name = name, StartTime = Time.time };
            // A pending load is frozen later, in Step, once ownership arrives, because a body
            // owned by another game should not be changed here.
            if (freeze && !pending) SetFrozen(load, true);
            Loads.Add(load);
            Plugin.Log.LogInfo("[Portals] " + name + " comes along from " + view.transform.position
                + (pending ? " (asked for from the player in charge of it)" : "") + ".");
        }

        /// <summary>Carries the loads along during the trip and sets them down once the player has arrived.</summary>
        public static void Step(Player player, float dt)
        {
            // Backwards, so RemoveAt(i) does not skip the next load.
            for (int i = Loads.Count - 1; i >= 0; i--)
            {
                Load load = Loads[i];
                if (load.Pending)
                {
                    if ((load.Zdo != null) && load.Zdo.IsValid() && load.Zdo.IsOwner())
                    {
                        load.Pending = false;
                        if (load.Freeze && Loaded(load)) SetFrozen(load, true);
                    }
                    else if (!player.m_teleporting || (player.m_teleportTimer + dt > DepartDelay))
                    {
                        Plugin.Log.LogInfo("[Portals] " + load.Name
                            + " wasn't handed over in time by the player's game in charge of it; it stays.");
                        Loads.RemoveAt(i);
                        continue;
                    }
                    else continue;
                }
                // Ownership lost mid-trip: the load stays wherever it last was, and it is unfrozen
                // so it does not hang kinematic.
                if ((load.Zdo == null) || !load.Zdo.IsValid() || !load.Zdo.IsOwner())
                {
                    Plugin.Log.LogWarning("[Portals] Lost track of " + load.Name + " during the trip; it stays where it is. " +
                        $"Valid {load.Zdo != null && load.Zdo.IsValid()}, in charge: {load.Zdo?.GetOwner() ?? 0} (this game {ZDOMan.GetSessionID()}), " +
                        $"{Time.time - load.StartTime:0.00} s into the trip.");
                    if (Loaded(load) && load.Freeze) SetFrozen(load, false);
                    Loads.RemoveAt(i);
                    continue;
                }
                // The view may have been unloaded when the player left the area; it is looked up
                // again from the ZDO every step.
                if (!Loaded(load)) Reload(load);
                if (player.m_teleporting)
                {
                    // Adding dt predicts this frame's timer, so the load jumps to the target in
                    // the same frame the player does.
                    if (player.m_teleportTimer + dt > DepartDelay)
                        Move(load, player.m_teleportTargetPos + Vector3.up * CarryHeight, load.Zdo.GetRotation());
                    else if (!load.Freeze && Loaded(load))
                        Move(load, load.View.transform.position, load.View.transform.rotation);
                    continue;
                }
                // The player has arrived (no longer teleporting); the load is set down beside
                // them, facing their yaw.
                Vector3 spot = FreeSpot(player, load.HalfSize);
                Move(load, spot, Quaternion.Euler(0f, player.transform.eulerAngles.y, 0f));
                if (load.Freeze && Loaded(load)) SetFrozen(load, false);
                Plugin.Log.LogInfo("[Portals] " + load.Name + " arrived at " + spot + " after " + (Time.time - load.StartTime).ToString("0.0")
                    + " s" + (Loaded(load) ? "" : " (to be loaded there)") + ".");
                Loads.RemoveAt(i);
            }
        }

        /// <summary>A resting spot right next to the player, on the ground and not bumping into anything.</summary>
        private static Vector3 FreeSpot(Player player, Vector3 halfSize)
        {
            Transform t = player.transform;
            Quaternion rot = Quaternion.Euler(0f, t.eulerAngles.y, 0f);
            // Right, left, ahead, behind, then the four diagonals, all relative to the player's
            // yaw.
            Vector3[] dirs = {
                rot * Vector3.right, -(rot * Vector3.right), rot * Vector3.forward, -(rot * Vector3.forward),
                (rot * Vector3.right + rot * Vector3.forward).normalized, (-(rot * Vector3.right) + rot * Vector3.forward).normalized,
                (rot * Vector3.right - rot * Vector3.forward).normalized, (-(rot * Vector3.right) - rot * Vector3.forward).normalized
            };
            int mask = ZoneSystem.instance.m_blockRayMask | LayerMask.GetMask("character", "vehicle");
            // Start just outside the load's largest horizontal half extent, plus a gap. A cart
            // (half size 1.1 by 1.8) gives rings at 3.3, 4.8 and 6.3 m.
            float start = Mathf.Max(halfSize.x, halfSize.z) + 1.5f;
            Vector3 fallback = Vector3.zero;
            bool haveFallback = false;
            foreach (float dist in new[] { start, start + 1.5f, start + 3f })
            {
                foreach (Vector3 d in dirs)
                {
                    Vector3 candidate = t.position + d * dist;
                    // Points with no solid ground found are skipped.
                    if (!ZoneSystem.instance.GetSolidHeight(candidate, out float ground, 3)) continue;
                    candidate.y = ground + 0.3f;
                    // Spots more than 2.5 m above or below the player are skipped, such as cliffs
                    // and pits.
                    if (Mathf.Abs(candidate.y - t.position.y) > 2.5f) continue;
                    // The first spot with ground is kept in case every spot is blocked.
                    if (!haveFallback) { fallback = candidate; haveFallback = true; }
                    // Box test just above the ground; any overlap with terrain, characters or
                    // vehicles rejects the spot.
                    if (Physics.CheckBox(candidate + Vector3.up * (halfSize.y + 0.2f), halfSize, rot, mask, QueryTriggerInteraction.Ignore)) continue;
                    return candidate;
                }
            }
            // Without any ground hit, the load goes 1 m up to the player's right at the first
            // distance.
            return haveFallback ? fallback : (t.position + rot * Vector3.right * start + Vector3.up);
        }

        // ----------------------------------------------------------------- Helpers

        private static bool Loaded(Load load)
        {
            return (load.View != null) && load.View.IsValid();
        }

        /// <summary>Finds the object's view again after it was unloaded during the trip.</summary>
        private static void Reload(Load load)
        {
            ZNetView view = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(load.Zdo) : null;
            if ((view == null) || !view.IsValid())
            {
                load.View = null;
                return;
            }
            load.View = view;
            load.Bodies = view.GetComponentsInChildren<Rigidbody>();
            // A fresh view brings fresh bodies, so the freeze has to be applied again.
            if (load.Freeze) SetFrozen(load, true);
            Plugin.Log.LogInfo("[Portals] " + load.Name + " was unloaded during the trip and is loaded again.");
        }

        private static void Move(Load load, Vector3 position, Quaternion rotation)
        {
            // The ZDO is always written, so an unloaded load still ends up at the new place once
            // it is loaded.
            load.Zdo.SetPosition(position);
            load.Zdo.SetRotation(rotation);
            if (!Loaded(load)) return;
            load.View.transform.SetPositionAndRotation(position, rotation);
            foreach (Rigidbody body in load.Bodies)
            {
                if (body == null) continue;
                // Only the root body is placed directly; child bodies follow the transform.
                if (body.transform == load.View.transform)
                {
                    body.position = position;
                    body.rotation = rotation;
                }
                // Velocities are cleared only on non-kinematic bodies.
                if (!body.isKinematic)
                {
                    body.linearVelocity = Vector3.zero;
                    body.angularVelocity = Vector3.zero;
                }
            }
        }

        /// <summary>Stops the bodies and makes them kinematic while frozen.</summary>
        private static void SetFrozen(Load load, bool frozen)
        {
            foreach (Rigidbody body in load.Bodies)
            {
                if (body == null) continue;
                // Velocity is cleared before switching, so a thawed body does not keep its old
                // motion.
                if (!body.isKinematic)
                {
                    body.linearVelocity = Vector3.zero;
                    body.angularVelocity = Vector3.zero;
                }
                body.isKinematic = frozen;
                // Woken, so a thawed body settles on the ground at once instead of staying asleep
                // in the air.
                if (!frozen) body.WakeUp();
            }
        }
    }
}
