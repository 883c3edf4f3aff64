// Stand-in for Unity's UnityEngine.ImageConversionModule assembly, which the plug-in looks up by
// name at run time to decode its embedded icons.
namespace UnityEngine
{
    public static class ImageConversion
    {
        /// <summary>Reads the size from a PNG header; the pixels are not decoded, as nothing is drawn.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            if (data == null || data.Length < 24 || data[0] != 0x89 || data[1] != (byte)'P') return false;
            int Read(int at) => data[at] << 24 | data[at + 1] << 16 | data[at + 2] << 8 | data[at + 3];
            return tex.Reinitialize(Read(16), Read(20));
        }
    }
}
