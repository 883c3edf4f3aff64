/*
 * Measures HUD elements as axis-aligned boxes in the local coordinates of a chosen RectTransform,
 * either for one rect or for the union of the visible images under a root.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ValheimPureQoLModPack.Utils
{
    // Bounds of HUD pieces, in the coordinates of a given RectTransform.
    public static class UiBounds
    {
        /// <summary>
        /// Shared buffer filled by GetWorldCorners on every Extend call.
        /// </summary>
        private static readonly Vector3[] Corners = new Vector3[4];

        // The union of the visible Image components below root, expressed in the space's
        // own coordinates. Images that are disabled, have no sprite or are fully transparent
        // are skipped.
        public static bool Visible(RectTransform space, Transform root, out Vector2 min, out Vector2 max)
        {
            // Bounds start inverted so the first Extend sets both; with no visible image they stay
            // so and false is returned.
            min = new Vector2(float.MaxValue, float.MaxValue);
            max = new Vector2(float.MinValue, float.MinValue);

            Image[] images = root.GetComponentsInChildren<Image>(false);
            bool any = false;
            for (int i = 0; i < images.Length; i++)
            {
                Image image = images[i];
                if (!image.enabled || image.sprite == null || image.color.a <= 0f) { continue; }
                Extend(space, image.rectTransform, ref min, ref max);
                any = true;
            }
            return any;
        }

        public static void Of(RectTransform space, RectTransform rect, out Vector2 min, out Vector2 max)
        {
            min = new Vector2(float.MaxValue, float.MaxValue);
            max = new Vector2(float.MinValue, float.MinValue);
            Extend(space, rect, ref min, ref max);
        }

        private static void Extend(RectTransform space, RectTransform rect, ref Vector2 min, ref Vector2 max)
        {
            rect.GetWorldCorners(Corners);
            for (int c = 0; c < 4; c++)
            {
                // Each world corner is brought into the space's local coordinates, so a rotated
                // rect still yields an axis-aligned box there.
                Vector3 p = space.InverseTransformPoint(Corners[c]);
                min = Vector2.Min(min, p);
                max = Vector2.Max(max, p);
            }
        }
    }
}
