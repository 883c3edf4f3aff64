using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

// Resources embedded in the DLL, decoded from the PNG bytes on first use
namespace ValheimPureQoLModPack.Utils
{
    public static class ModAssets
    {
        // The icon of the character stats panel
        public static Sprite StatsIcon => LoadSprite("StatsIcon.png");

        // The icon of the delete / trash can control
        public static Sprite TrashIcon => LoadSprite("TrashIcon.png");

        // The padlock icon
        public static Sprite LockIcon => LoadSprite("LockIcon.png");

        /// <summary>
        /// Null results are cached as well, so a missing or undecodable file logs its warning once
        /// and is never retried.
        /// </summary>
        private static readonly Dictionary<string, Sprite> Sprites = new Dictionary<string, Sprite>();

        // ImageConversion is in its own module assembly
        // (UnityEngine.ImageConversionModule), resolve it by name.
        private static readonly MethodInfo LoadImage =
            System.Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule")
                ?.GetMethod("LoadImage", new[] { typeof(Texture2D), typeof(byte[]) });

        // Decode a PNG embedded as ValheimPureQoLModPack.<file> into a sprite
        // (cached per file). Null when the resource is missing or decoding failed.
        /// <summary>
        /// The file name's embedded sprite, decoded once and reused from then on.
        /// </summary>
        public static Sprite LoadSprite(string fileName)
        {
            if (Sprites.TryGetValue(fileName, out Sprite cached))
            {
                return cached;
            }

            Sprite sprite = null;
            using (System.IO.Stream raw = typeof(ModAssets).Assembly
                .GetManifestResourceStream("ValheimPureQoLModPack." + fileName))
            {
                if (raw == null)
                {
                    Plugin.Log.LogWarning("[Assets] " + fileName + " is not embedded in the DLL.");
                }
                else
                {
                    var ms = new System.IO.MemoryStream();
                    raw.CopyTo(ms);
                    // The 2x2 size is only a placeholder, since LoadImage replaces the size with
                    // that of the PNG.
                    var tex = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                    if (LoadImage != null && (bool)LoadImage.Invoke(null, new object[] { tex, ms.ToArray() }))
                    {
                        tex.name = fileName;
                        tex.wrapMode = TextureWrapMode.Clamp;
                        // The rect spans the whole texture, and the pivot sits at the centre.
                        sprite = Sprite.Create(
                            tex,
                            new Rect(0f, 0f, tex.width, tex.height),
                            new Vector2(0.5f, 0.5f));
                        sprite.name = fileName;
                    }
                    else
                    {
                        Plugin.Log.LogWarning("[Assets] " + fileName + " could not be decoded.");
                    }
                }
            }

            Sprites[fileName] = sprite;
            return sprite;
        }
    }
}
