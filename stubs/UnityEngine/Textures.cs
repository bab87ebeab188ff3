// Stand-in for the Unity engine's Texture2D: a size and real pixels.
namespace UnityEngine
{
    /// <summary>
    /// Pixels live only in an array: the format and mipChain arguments are ignored, Apply does
    /// nothing instead of uploading to the GPU, and every texture is readable.
    /// </summary>
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }

    public class Texture2D : Texture
    {
        private Color[] pixels;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, false) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            base.width = width;
            base.height = height;
            pixels = new Color[width * height];
        }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        public static Texture2D whiteTexture { get; } = Filled(4, 4, Color.white);
        public static Texture2D blackTexture { get; } = Filled(4, 4, Color.black);
        private static Texture2D Filled(int w, int h, Color c) { Texture2D t = new Texture2D(w, h); for (int i = 0; i < t.pixels.Length; i++) t.pixels[i] = c; return t; }
        public void SetPixel(int x, int y, Color c) { if (x >= 0 && y >= 0 && x < width && y < height) pixels[y * width + x] = c; }
        public Color GetPixel(int x, int y) => pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];
        public void SetPixels(Color[] colors) { pixels = (Color[])colors.Clone(); }
        public Color[] GetPixels() => (Color[])pixels.Clone();
        public void SetPixels32(Color32[] colors) { for (int i = 0; i < colors.Length && i < pixels.Length; i++) pixels[i] = colors[i]; }
        public Color32[] GetPixels32() { Color32[] c = new Color32[pixels.Length]; for (int i = 0; i < c.Length; i++) c[i] = pixels[i]; return c; }
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
        public bool isReadable => true;
        /// <summary>Copies a block of the active render texture's pixels to (destX, destY).</summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            RenderTexture from = RenderTexture.active;
            // With no active render texture Unity reads the screen; here nothing is copied.
            if (from == null) return;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y;
                    if (sx < from.width && sy < from.height) SetPixel(destX + x, destY + y, from.pixels[sy * from.width + sx]);
                }
        }
    }
}
