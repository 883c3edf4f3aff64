/*
 * Tints the building ghost by the support it would have once placed. The Postfix runs after the
 * game decides whether a placement is valid, and only for valid ghosts that carry a WearNTear.
 * SupportColor asks PreviewSupport for a value, then maps it to a color. PreviewSupport probes
 * around each of the ghost's colliders with overlap boxes sized by Bounds. It skips the ghost's
 * own colliders and scores every supporting piece it touches. The collider buffer, the point lists
 * and the own-collider set are static and reused, so each call clears them before filling them.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using ValheimPureQoLModPack.Utils;

namespace ValheimPureQoLModPack.Patches
{
    /// <summary>
    /// Colors a placement ghost from the structure's calculated stability, done by PreviewSupport().
    ///
    /// PreviewSupport mirrors the game's own support calculation, run here on the ghost at its current
    /// position while ignoring the ghost's own colliders. The color therefore shows what this support
    /// will be once placed.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.SetPlacementGhostValid))]
    [HarmonyWrapSafe]
    public static class StabilityPreviewPatches
    {
        /// <summary>
        /// Overlap buffer: a box that touches more than 128 colliders only reports the first 128,
        /// so any beyond that are never scored.
        /// </summary>
        private static readonly Collider[] Hits = new Collider[128];
        /// <summary>
        /// Support points below the centre of mass, filled in parallel with PointValues so index i
        /// of one matches index i of the other.
        /// </summary>
        private static readonly List<Vector3> Points = new List<Vector3>();
        private static readonly List<float> PointValues = new List<float>();
        /// <summary>
        /// The ghost's own colliders, rebuilt on each call so that overlap hits on the ghost itself
        /// are ignored.
        /// </summary>
        private static readonly HashSet<Collider> Own = new HashSet<Collider>();
        /// <summary>
        /// Looked up lazily: zero and -1 mean the layer mask and terrain layer have not been
        /// fetched yet.
        /// </summary>
        private static int _rayMask;
        private static int _terrainLayer = -1;

        [HarmonyPostfix]
        public static void Postfix(Player __instance, bool valid)
        {
            // Invalid ghosts keep the game's own tint.
            if (!valid || !Plugin.ModEnabled.Value || !Plugin.StabilityPreview.Value) return;

            GameObject ghost = __instance.m_placementGhost;
            if (ghost == null || !ghost.activeInHierarchy) return;

            WearNTear wear = ghost.GetComponent<WearNTear>();
            if (wear == null) return;

            Color color = SupportColor(wear);

            // The emission is kept dimmer than the base tint.
            MaterialMan.instance.SetValue(ghost, ShaderProps._EmissionColor, color * 0.4f);
            MaterialMan.instance.SetValue(ghost, ShaderProps._Color, color);
        }

        /// <summary>
        /// Maps a structure's previewed support to a color: a red→green tone below full support,
        /// and the white-blue tone once it is fully supported.
        /// </summary>
        private static Color SupportColor(WearNTear wear)
        {
            // The support value comes back already clamped to maxSupport, so the check below is
            // true only for fully supported pieces.
            float supportRange = PreviewSupport(wear, out float maxSupport, out float minSupport);

            if (supportRange >= maxSupport) return new Color(0.6f, 0.8f, 1.0f);

            // t reaches 1 at half of maxSupport. With maxSupport 100 and minSupport 10, a support
            // of 30 gives (30-10)/(50-10) = 0.5.
            float t = Mathf.Clamp01((supportRange - minSupport) / (maxSupport * 0.5f - minSupport));
            // The red-to-green blend is converted to HSV only to keep its hue. At t = 0.5 the
            // blend is (0.5, 0.5, 0), a yellow, and it is redrawn with saturation 0.75 and value
            // 1.05.
            Color.RGBToHSV(Color.Lerp(new Color(1f, 0f, 0f), new Color(0f, 1f, 0f), t), out float h, out float s, out float v);
            return Color.HSVToRGB(h, Mathf.Lerp(1f, 0.5f, t), Mathf.Lerp(1.2f, 0.9f, t));
        }

        /// <summary>
        /// The support the piece will have once placed, from the game's own formula, together with the
        /// material's <paramref name="maxSupport"/> and <paramref name="minSupport"/>.
        ///
        /// The support comes back clamped to <paramref name="maxSupport"/>.
        /// </summary>
        private static float PreviewSupport(WearNTear wear, out float maxSupport, out float minSupport)
        {
            wear.GetMaterialProperties(out maxSupport, out minSupport, out float horizontalLoss, out float verticalLoss);

            if (StabilityPreviewPatches._rayMask == 0)
                StabilityPreviewPatches._rayMask = UnityEngine.LayerMask.GetMask("piece", "Default", "static_solid", "Default_small", "terrain");

            if (StabilityPreviewPatches._terrainLayer < 0)
                StabilityPreviewPatches._terrainLayer = UnityEngine.LayerMask.NameToLayer("terrain");

            // Inactive children are included, so the own-collider set also covers colliders that
            // are currently switched off.
            Collider[] colliders = wear.GetComponentsInChildren<Collider>(true);
            StabilityPreviewPatches.Own.Clear();

            foreach (Collider collider in colliders)
                StabilityPreviewPatches.Own.Add(collider);

            StabilityPreviewPatches.Points.Clear();
            StabilityPreviewPatches.PointValues.Clear();

            Vector3 com = wear.GetCOM();
            float support = 0f;

            foreach (Collider collider in colliders)
            {
                // Triggers and rigidbody-driven colliders never support anything, on the ghost
                // side or, further down, on the hit side.
                if (collider.isTrigger || collider.attachedRigidbody != null) continue;
                // Disabled box colliders are still measured, because their box is read straight
                // from the collider's size. Other disabled colliders are skipped.
                if (!collider.enabled && !(collider is BoxCollider)) continue;

                StabilityPreviewPatches.Bounds(collider, out Vector3 center, out Vector3 halfSize, out Quaternion rotation);

                // The piece's own collision is not in the way of a placed piece.
                int found = Physics.OverlapBoxNonAlloc(center, halfSize, StabilityPreviewPatches.Hits, rotation, StabilityPreviewPatches._rayMask);
                for (int h = 0; h < found; h++)
                {
                    Collider hit = StabilityPreviewPatches.Hits[h];
                    if (hit.attachedRigidbody != null || hit.isTrigger || StabilityPreviewPatches.Own.Contains(hit)) continue;

                    // Bare ground: a piece over it stands as firm as the material allows.
                    if (hit.gameObject.layer == StabilityPreviewPatches._terrainLayer) return maxSupport;

                    WearNTear other = hit.GetComponentInParent<WearNTear>();
                    // A solid hit with no WearNTear above it, such as a static rock, also counts
                    // as firm ground.
                    if (other == null) return maxSupport;
                    if (!other.m_supports || other == wear) continue;

                    // The distance runs from centre of mass to centre of mass, plus 0.1. The
                    // piece's pivot is used instead when it is closer, unless the ghost forces the
                    // exact COM calculation.
                    float dist = Vector3.Distance(com, other.GetCOM()) + 0.1f;
                    float pos = Vector3.Distance(com, other.transform.position) + 0.1f;
                    if (pos < dist && !wear.m_forceCorrectCOMCalculation) dist = pos;

                    float otherSupport = other.GetSupport();
                    // Horizontal transfer. For example, a neighbour with support 100, a
                    // horizontalLoss of 0.2 and a distance of 2 gives 100 - 0.2*2*100 = 60.
                    support = Mathf.Max(support, otherSupport - horizontalLoss * dist * otherSupport);

                    Vector3 point = WearNTear.FindSupportPoint(com, other, hit);
                    // Points that are not below the centre of mass only pass on the horizontal
                    // value. They are kept out of the pairing below.
                    if (point.y >= com.y + 0.05f) continue;

                    Vector3 dir = (point - com).normalized;
                    if (dir.y < 0f)
                    {
                        // The result runs from 0 for a level direction to 1 for a straight-down
                        // one, since Acos(0)/(π/2) = 1. The loss used therefore slides from
                        // horizontalLoss toward verticalLoss as the support gets more directly
                        // underneath.
                        float angle = Mathf.Acos(1f - Mathf.Abs(dir.y)) / 1.5707964f;
                        float vLoss = Mathf.Lerp(horizontalLoss, verticalLoss, angle);
                        support = Mathf.Max(support, otherSupport - vLoss * dist * otherSupport);
                    }

                    StabilityPreviewPatches.Points.Add(point);
                    // The paired value always uses the full verticalLoss, whatever the direction.
                    StabilityPreviewPatches.PointValues.Add(otherSupport - verticalLoss * dist * otherSupport);
                }
            }

            // Two connection points on opposite sides of the middle share the load: their average counts.
            for (int i = 0; i < StabilityPreviewPatches.Points.Count - 1; i++)
            {
                Vector3 to = StabilityPreviewPatches.Points[i] - com;
                to.y = 0f;

                for (int j = i + 1; j < StabilityPreviewPatches.Points.Count; j++)
                {
                    float average = (StabilityPreviewPatches.PointValues[i] + StabilityPreviewPatches.PointValues[j]) * 0.5f;
                    if (average <= support) continue;

                    Vector3 from = StabilityPreviewPatches.Points[j] - com;
                    from.y = 0f;

                    if (Vector3.Angle(to, from) >= 100f) support = average;
                }
            }

            return Mathf.Min(support, maxSupport);
        }

        /// <summary>Collider geometry in world space: box colliders follow their own rotation.</summary>
        private static void Bounds(Collider collider, out Vector3 center, out Vector3 halfSize, out Quaternion rotation)
        {
            if (collider is BoxCollider box)
            {
                Transform t = box.transform;
                rotation = t.rotation;
                // Places the box centre in world space, which is the same as TransformPoint of the
                // local centre.
                center = t.position + t.TransformVector(box.center);
                // This is the full scaled size. It is halved at the end.
                halfSize = new Vector3(t.lossyScale.x * box.size.x, t.lossyScale.y * box.size.y, t.lossyScale.z * box.size.z);
            }
            else
            {
                rotation = Quaternion.identity;
                // Non-box colliders use their world-aligned bounds, so a rotated mesh is probed
                // with a larger, unrotated box.
                center = collider.bounds.center;
                halfSize = collider.bounds.size;
            }

            // Both kinds are grown by 0.3 before halving, so the probe reaches 0.15 beyond every
            // face and catches pieces that are merely touching.
            halfSize = (halfSize + new Vector3(0.3f, 0.3f, 0.3f)) * 0.5f;
        }
    }
}
