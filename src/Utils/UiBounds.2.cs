using UnityEngine;
using UnityEngine.UI;

namespace ValheimPureQoLModPack.Utils
{
    // The extent of UI elements, measured in the local space of `space`.
    public static class UiBounds
    {
        /// <summary>
        /// Shared scratch buffer for corners; it makes these methods unsafe to call from more than
        /// one thread.
        /// </summary>
        private static readonly Vector3[] Corners = new Vector3[4];

        // The bounds of every enabled image under root that has a sprite and is not
        // fully transparent; false when there is none.
        public static bool Visible(RectTransform space, Transform root, out Vector2 min, out Vector2 max)
        {
            // Starting at the extremes lets the first corner set both bounds; when nothing is
            // found they stay at these values.
            min = new Vector2(float.MaxValue, float.MaxValue);
            max = new Vector2(float.MinValue, float.MinValue);
            var any = false;
            // The false argument leaves out inactive objects; disabled images are filtered below.
            foreach (var image in root.GetComponentsInChildren<Image>(false))
            {
                if (!image.enabled || image.sprite == null || image.color.a <= 0f)
                {
                    continue;
                }

                Extend(space, image.rectTransform, ref min, ref max);
                any = true;
            }

            return any;
        }

        // The bounds of a single rect.
        public static void Of(RectTransform space, RectTransform rect, out Vector2 min, out Vector2 max)
        {
            min = new Vector2(float.MaxValue, float.MaxValue);
            max = new Vector2(float.MinValue, float.MinValue);
            Extend(space, rect, ref min, ref max);
        }

        private static void Extend(RectTransform space, RectTransform rect, ref Vector2 min, ref Vector2 max)
        {
            rect.GetWorldCorners(Corners);
            foreach (var corner in Corners)
            {
                // Corners are taken in world space, so rotated or scaled rects are measured by
                // their real outline in space's frame.
                var p = space.InverseTransformPoint(corner);
                min = Vector2.Min(min, p);
                max = Vector2.Max(max, p);
            }
        }
    }
}
