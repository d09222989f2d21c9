// Stand-in for the host engine (UnityEngine): textures with real pixel buffers (row 0 = bottom), PNG through BigGustave.
using System;
using System.IO;
using BigGustave;

namespace UnityEngine
{
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGBAHalf = 17, RGBAFloat = 20 }
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror }
    public enum CubemapFace { PositiveX, NegativeX, PositiveY, NegativeY, PositiveZ, NegativeZ }

    public class Texture : Object
    {
        protected int texWidth, texHeight;
        public int width => texWidth;
        public int height => texHeight;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;

        // Stored value of a pixel in the given format: 8-bit formats round to bytes, half formats to 10-bit mantissas.
        internal static Color Quantize(Color c, TextureFormat format)
        {
            switch (format)
            {
                case TextureFormat.RGBAFloat: return c;
                case TextureFormat.RGBAHalf: return new Color(Half(c.r), Half(c.g), Half(c.b), Half(c.a));
                case TextureFormat.RGB24: c.a = 1f; break;
            }
            return (Color)(Color32)c;
        }
        static float Half(float f) => HalfToFloat(FloatToHalf(f));
        internal static ushort FloatToHalf(float f)
        {
            int bits = BitConverter.SingleToInt32Bits(f);
            int sign = (bits >> 16) & 0x8000, exp = ((bits >> 23) & 0xFF) - 127 + 15, mant = bits & 0x7FFFFF;
            if (((bits >> 23) & 0xFF) == 0xFF) return (ushort)(sign | 0x7C00 | (mant != 0 ? 0x200 : 0));
            if (exp >= 0x1F) return (ushort)(sign | 0x7C00);
            if (exp <= 0)
            {
                if (exp < -10) return (ushort)sign;
                mant |= 0x800000;
                int shift = 14 - exp;
                return (ushort)(sign | ((mant + (1 << (shift - 1))) >> shift));
            }
            int h = sign | (exp << 10) | (mant >> 13);
            if ((mant & 0x1000) != 0) h++;
            return (ushort)h;
        }
        internal static float HalfToFloat(ushort h)
        {
            int sign = (h & 0x8000) << 16, exp = (h >> 10) & 0x1F, mant = h & 0x3FF;
            if (exp == 0) return (sign != 0 ? -1f : 1f) * mant * (1f / (1 << 24));
            if (exp == 0x1F) return BitConverter.Int32BitsToSingle(sign | 0x7F800000 | (mant << 13));
            return BitConverter.Int32BitsToSingle(sign | ((exp - 15 + 127) << 23) | (mant << 13));
        }
    }

    public class Texture2D : Texture
    {
        Color[] pixels;
        internal TextureFormat format { get; private set; }

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        /// <summary>
        /// mipChain and linear are ignored, so only one level of pixels is kept. With a mip chain
        /// Unity also allocates the smaller levels, and its GetRawTextureData returns them after
        /// the top level.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            format = textureFormat;
            Allocate(width, height);
        }
        void Allocate(int w, int h)
        {
            texWidth = Math.Max(0, w);
            texHeight = Math.Max(0, h);
            pixels = new Color[texWidth * texHeight];
            Color blank = Quantize(Color.clear, format);
            for (int i = 0; i < pixels.Length; i++) pixels[i] = blank;
        }

        static Texture2D black, white, normal;
        static Texture2D Filled(string name, Color c)
        {
            var t = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = name };
            for (int i = 0; i < t.pixels.Length; i++) t.pixels[i] = Quantize(c, t.format);
            return t;
        }
        public static Texture2D blackTexture => black != null ? black : (black = Filled("UnityBlack", new Color(0f, 0f, 0f, 0f)));
        public static Texture2D whiteTexture => white != null ? white : (white = Filled("UnityWhite", Color.white));
        public static Texture2D normalTexture => normal != null ? normal : (normal = Filled("UnityNormalMap", new Color(0.5f, 0.5f, 1f, 0.5f)));

        int Wrap(int v, int size)
        {
            if (size <= 0) return 0;
            switch (wrapMode)
            {
                case TextureWrapMode.Repeat: return ((v % size) + size) % size;
                case TextureWrapMode.Mirror:
                    int p = ((v % (2 * size)) + 2 * size) % (2 * size);
                    return p < size ? p : 2 * size - 1 - p;
                default: return v < 0 ? 0 : v >= size ? size - 1 : v;
            }
        }
        public Color GetPixel(int x, int y) => pixels.Length == 0 ? Color.clear : pixels[Wrap(y, texHeight) * texWidth + Wrap(x, texWidth)];
        public Color[] GetPixels() => (Color[])pixels.Clone();
        public Color32[] GetPixels32()
        {
            var result = new Color32[pixels.Length];
            for (int i = 0; i < pixels.Length; i++) result[i] = pixels[i];
            return result;
        }
        public void SetPixel(int x, int y, Color color)
        {
            if (x >= 0 && y >= 0 && x < texWidth && y < texHeight) pixels[y * texWidth + x] = Quantize(color, format);
        }
        public void SetPixels(Color[] colors)
        {
            if (colors == null) throw new ArgumentNullException(nameof(colors));
            if (colors.Length < pixels.Length) throw new ArgumentException("Texture2D.SetPixels: size of data to be filled was larger than array");
            for (int i = 0; i < pixels.Length; i++) pixels[i] = Quantize(colors[i], format);
        }
        public void SetPixels32(Color32[] colors)
        {
            if (colors == null) throw new ArgumentNullException(nameof(colors));
            if (colors.Length < pixels.Length) throw new ArgumentException("Texture2D.SetPixels32: size of data to be filled was larger than array");
            for (int i = 0; i < pixels.Length; i++) pixels[i] = Quantize(colors[i], format);
        }
        /// <summary>
        /// Both Apply overloads do nothing here. In Unity, Apply uploads the pixels to the GPU and
        /// rebuilds mipmaps when asked. With makeNoLongerReadable set, Unity also drops the CPU
        /// copy, so later pixel reads fail.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }

        // Bytes laid out as the format stores them, rows from the bottom.
        public byte[] GetRawTextureData()
        {
            int n = pixels.Length;
            switch (format)
            {
                case TextureFormat.RGB24:
                    var rgb = new byte[n * 3];
                    for (int i = 0; i < n; i++) { Color32 c = pixels[i]; rgb[i * 3] = c.r; rgb[i * 3 + 1] = c.g; rgb[i * 3 + 2] = c.b; }
                    return rgb;
                case TextureFormat.ARGB32:
                    var argb = new byte[n * 4];
                    for (int i = 0; i < n; i++) { Color32 c = pixels[i]; argb[i * 4] = c.a; argb[i * 4 + 1] = c.r; argb[i * 4 + 2] = c.g; argb[i * 4 + 3] = c.b; }
                    return argb;
                case TextureFormat.RGBAFloat:
                    var f = new byte[n * 16];
                    for (int i = 0; i < n; i++)
                        for (int k = 0; k < 4; k++) Buffer.BlockCopy(BitConverter.GetBytes(pixels[i][k]), 0, f, i * 16 + k * 4, 4);
                    return f;
                case TextureFormat.RGBAHalf:
                    var h = new byte[n * 8];
                    for (int i = 0; i < n; i++)
                        for (int k = 0; k < 4; k++)
                        {
                            ushort v = FloatToHalf(pixels[i][k]);
                            h[i * 8 + k * 2] = (byte)v; h[i * 8 + k * 2 + 1] = (byte)(v >> 8);
                        }
                    return h;
                default:
                    var rgba = new byte[n * 4];
                    for (int i = 0; i < n; i++) { Color32 c = pixels[i]; rgba[i * 4] = c.r; rgba[i * 4 + 1] = c.g; rgba[i * 4 + 2] = c.b; rgba[i * 4 + 3] = c.a; }
                    return rgba;
            }
        }

        // Nothing renders into RenderTexture.active, so the area reads blank.
        public void ReadPixels(Rect source, int destX, int destY) => ReadPixels(source, destX, destY, true);
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            for (int j = 0; j < (int)source.height; j++)
                for (int i = 0; i < (int)source.width; i++) SetPixel(destX + i, destY + j, Color.clear);
        }

        internal byte[] EncodePng()
        {
            bool alpha = format != TextureFormat.RGB24;
            var builder = PngBuilder.Create(Math.Max(1, texWidth), Math.Max(1, texHeight), alpha);
            for (int y = 0; y < texHeight; y++)
                for (int x = 0; x < texWidth; x++)
                {
                    Color32 c = pixels[y * texWidth + x];
                    builder.SetPixel(new Pixel(c.r, c.g, c.b, alpha ? c.a : (byte)255, false), x, texHeight - 1 - y);
                }
            return builder.Save();
        }
        internal bool DecodePng(byte[] data)
        {
            if (data == null || data.Length < 8) return false;
            Png png;
            try { png = Png.Open(data); }
            catch (Exception) { return false; }
            format = TextureFormat.RGBA32;
            Allocate(png.Width, png.Height);
            for (int y = 0; y < texHeight; y++)
                for (int x = 0; x < texWidth; x++)
                {
                    Pixel p = png.GetPixel(x, texHeight - 1 - y);
                    pixels[y * texWidth + x] = new Color32(p.R, p.G, p.B, p.A);
                }
            return true;
        }
    }

    public sealed class Cubemap : Texture
    {
        readonly Color[][] faces = new Color[6][];
        readonly TextureFormat format;
        public Cubemap(int width, TextureFormat textureFormat, bool mipChain)
        {
            texWidth = texHeight = Math.Max(0, width);
            format = textureFormat;
            for (int f = 0; f < 6; f++) faces[f] = new Color[texWidth * texWidth];
        }
        public void SetPixel(CubemapFace face, int x, int y, Color color)
        {
            if (face >= 0 && (int)face < 6 && x >= 0 && y >= 0 && x < texWidth && y < texWidth)
                faces[(int)face][y * texWidth + x] = Quantize(color, format);
        }
        public void Apply() { }
    }

    public static class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);
        /// <summary>
        /// markNonReadable is ignored, and only PNG data is decoded. Unity's LoadImage also accepts
        /// JPG.
        /// </summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable) => tex.DecodePng(data);
        public static byte[] EncodeToPNG(this Texture2D tex) => tex.EncodePng();
    }

    public static class ScreenCapture
    {
        // Writes a blank PNG of the screen's size.
        public static void CaptureScreenshot(string filename)
        {
            // The file is written at once, unlike Unity, which takes the shot at the end of the
            // frame and writes the file afterwards.
            try
            {
                var shot = new Texture2D(Math.Max(1, Screen.width), Math.Max(1, Screen.height), TextureFormat.RGB24, false);
                string directory = Path.GetDirectoryName(Path.GetFullPath(filename));
                if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
                File.WriteAllBytes(filename, shot.EncodeToPNG());
            }
            catch (Exception e)
            {
                Debug.LogError("ScreenCapture.CaptureScreenshot failed: " + e.Message);
            }
        }
        /// <summary>
        /// Returns an unfilled texture whose pixels are transparent black, unlike Unity, which
        /// returns the rendered screen.
        /// </summary>
        public static Texture2D CaptureScreenshotAsTexture() => new Texture2D(Math.Max(1, Screen.width), Math.Max(1, Screen.height), TextureFormat.RGBA32, false);
    }
}
