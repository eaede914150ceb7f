// Stand-in for Unity's Texture2D, Sprite and ImageConversion: textures keep their size and pixels, sprites their texture and rect.
namespace UnityEngine
{
    public enum TextureFormat { RGBA32 }

    public enum TextureWrapMode { Repeat, Clamp }

    public class Texture2D : Object
    {
        public int width;
        public int height;
        public TextureWrapMode wrapMode;
        public Color32[] m_pixels;

        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height)
        {
        }

        public void SetPixels32(Color32[] colors) => m_pixels = (Color32[])colors.Clone();

        public void Apply()
        {
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture;
        public Rect rect;

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) =>
            new Sprite { texture = texture, rect = rect };
    }

    public static class ImageConversion
    {
        private static readonly byte[] PngSignature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };

        // Reads only the PNG header: width and height come from the IHDR chunk (bytes 16-23, big-endian).
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            // Data that is not a PNG gives false here, unlike Unity, which also decodes JPG; no
            // pixels are read, so m_pixels is left unchanged.
            if (data == null || data.Length < 24)
                return false;
            for (int i = 0; i < PngSignature.Length; i++)
                if (data[i] != PngSignature[i])
                    return false;
            tex.width = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
            tex.height = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
            return true;
        }
    }
}
