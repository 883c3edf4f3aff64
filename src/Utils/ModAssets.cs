/*
 * Turns PNG files embedded in the assembly into sprites on demand. Each result is kept in a
 * dictionary keyed by file name, so every icon property returns the cached sprite after its first
 * read. Looking up, loading and caching all happen in LoadSprite; the icon properties only wrap it
 * with fixed file names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace ValheimPureQoLModPack.Utils
{
    // The sprites drawn from the PNGs embedded in the DLL, cached by file name.
    //
    // ImageConversion.LoadImage is reached by reflection. A sprite that cannot be loaded
    // is cached as null.

    public static class ModAssets
    {
        static readonly Dictionary<string, Sprite> Sprites = new Dictionary<string, Sprite>();

        public static Sprite StatsIcon { get { return LoadSprite("StatsIcon.png"); } }
        public static Sprite TrashIcon { get { return LoadSprite("TrashIcon.png"); } }

        public static Sprite LockIcon { get { return LoadSprite("LockIcon.png"); } }

        public static Sprite Logo { get { return LoadSprite("Logo.png"); } }

        // Resolved by name once.
        static readonly MethodInfo LoadImage = Type.GetType(
            "UnityEngine.ImageConversion, UnityEngine.ImageConversionModule")?.GetMethod(
            "LoadImage", new[] { typeof(Texture2D), typeof(byte[]) });

        public static Sprite LoadSprite(string fileName)
        {
            Sprite cached;
            // A cached null is returned as well, so a missing or broken image is reported only on
            // its first request.
            if (Sprites.TryGetValue(fileName, out cached)) return cached;

            Sprite sprite = null;
            // The resource name is the fixed prefix plus the file name, for example
            // "ValheimPureQoLModPack.LockIcon.png".
            using (var stream = typeof(ModAssets).Assembly.GetManifestResourceStream("ValheimPureQoLModPack." + fileName))
            {
                if (stream == null)
                {
                    Plugin.Log.LogWarning($"[Assets] {fileName} is not embedded in the DLL.");
                }
                else
                {
                    var bytes = new MemoryStream();
                    stream.CopyTo(bytes);

                    // 2x2 is only a starting size; a successful LoadImage replaces the texture's
                    // contents and size with those of the decoded image.
                    var texture = new Texture2D(2, 2, TextureFormat.RGBA32, true);

                    // If the reflected method could not be found, the file is treated as
                    // undecodable and gets the same warning as a failed decode.
                    if (LoadImage != null && (bool)LoadImage.Invoke(null, new object[] { texture, bytes.ToArray() }))
                    {
                        texture.name = fileName;
                        texture.wrapMode = TextureWrapMode.Clamp;

                        // The sprite covers the whole texture, with its pivot in the centre.
                        sprite = Sprite.Create(texture,
                            new Rect(0f, 0f, texture.width, texture.height),
                            new Vector2(0.5f, 0.5f));
                        sprite.name = fileName;
                    }
                    else
                    {
                        Plugin.Log.LogWarning($"[Assets] {fileName} could not be decoded.");
                    }
                }
            }

            // Stored whether or not loading worked.
            Sprites[fileName] = sprite;
            return sprite;
        }
    }
}
