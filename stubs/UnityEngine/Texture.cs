// The engine's stand-in (UnityEngine): Texture, Texture2D (keeps its pixels), RenderTexture, the texture enums, Sprite,
// ImageConversion (PNG/JPG coded for real by the stb ports) and ScreenCapture. Nothing is uploaded or drawn.
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, R16 = 9, BGRA32 = 14, RHalf = 15, RGHalf = 16, RGBAHalf = 17, RFloat = 18, RGFloat = 19, RGBAFloat = 20, R8 = 63, RG16 = 62 }
    public enum RenderTextureFormat { ARGB32 = 0, Default = 7 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum SpriteMeshType { FullRect, Tight }
    public enum SpritePackingMode { Rectangle = 1 }
    public enum SpritePackingRotation { None = 0 }

    // A texture's pixels live here as colours, row 0 at the bottom, as the engine counts them.
    public class Texture : Object
    {
        internal int m_width, m_height;
        internal Color[] m_pixels;
        public virtual int width { get => m_width; set => m_width = value; }
        public virtual int height { get => m_height; set => m_height = value; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get => wrapModeU; set { wrapModeU = value; wrapModeV = value; wrapModeW = value; } }
        public TextureWrapMode wrapModeU { get; set; }
        public TextureWrapMode wrapModeV { get; set; }
        public TextureWrapMode wrapModeW { get; set; }
        public int anisoLevel { get; set; } = 1;
        public float mipMapBias { get; set; }
        public virtual int mipmapCount => 1;
        /// <summary>
        /// Always true here; in Unity a texture stops being readable after Apply is called with
        /// makeNoLongerReadable set, an argument ignored here.
        /// </summary>
        public virtual bool isReadable => true;
        public uint updateCount { get; internal set; }
        internal Color[] Pixels() => m_pixels ??= new Color[Math.Max(0, m_width * m_height)];
        internal void SetAll(Color[] p) { m_pixels = p; updateCount++; }
        internal static Color[] Resample(Color[] src, int sw, int sh, int dw, int dh)
        {
            var d = new Color[Math.Max(0, dw * dh)];
            if (sw <= 0 || sh <= 0) return d;
            for (int y = 0; y < dh; y++) for (int x = 0; x < dw; x++)
                d[y * dw + x] = src[Math.Min(sh - 1, y * sh / dh) * sw + Math.Min(sw - 1, x * sw / dw)];
            return d;
        }
    }

    public class Texture2D : Texture
    {
        private TextureFormat m_format;
        private bool m_mips;
        private static Texture2D s_white;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear) { m_width = width; m_height = height; m_format = textureFormat; m_mips = mipChain; }
        public Texture2D(int width, int height, TextureFormat textureFormat, int mipCount, bool linear) : this(width, height, textureFormat, mipCount != 1, linear) { }
        public TextureFormat format => m_format;
        public override int mipmapCount => m_mips ? 1 + (int)Math.Floor(Math.Log(Math.Max(1, Math.Max(m_width, m_height)), 2)) : 1;

        private static Texture2D Solid(ref Texture2D t, Color c, string n)
        {
            if (t) return t;
            t = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = n };
            var p = t.Pixels(); for (int i = 0; i < p.Length; i++) p[i] = c;
            return t;
        }
        public static Texture2D whiteTexture => Solid(ref s_white, Color.white, "UnityWhite");

        private int Index(int x, int y)
        {
            if (wrapModeU == TextureWrapMode.Repeat) x = ((x % m_width) + m_width) % m_width; else x = Mathf.Clamp(x, 0, m_width - 1);
            if (wrapModeV == TextureWrapMode.Repeat) y = ((y % m_height) + m_height) % m_height; else y = Mathf.Clamp(y, 0, m_height - 1);
            return y * m_width + x;
        }
        public void SetPixel(int x, int y, Color c) { if (x < 0 || y < 0 || x >= m_width || y >= m_height) return; Pixels()[y * m_width + x] = Quantize(c); }
        /// <summary>
        /// The mip argument is ignored and every write goes to the single pixel array, whereas
        /// Unity writes the given mip level. The same holds for the other overloads that take a
        /// mip.
        /// </summary>
        public void SetPixel(int x, int y, Color c, int mip) => SetPixel(x, y, c);
        public Color GetPixel(int x, int y) => m_width <= 0 || m_height <= 0 ? default : Pixels()[Index(x, y)];
        public Color GetPixelBilinear(float u, float v)
        {
            if (m_width <= 0 || m_height <= 0) return default;
            float fx = u * m_width - 0.5f, fy = v * m_height - 0.5f;
            int x0 = (int)Math.Floor(fx), y0 = (int)Math.Floor(fy); float tx = fx - x0, ty = fy - y0;
            var p = Pixels();
            Color a = Color.LerpUnclamped(p[Index(x0, y0)], p[Index(x0 + 1, y0)], tx), b = Color.LerpUnclamped(p[Index(x0, y0 + 1)], p[Index(x0 + 1, y0 + 1)], tx);
            return Color.LerpUnclamped(a, b, ty);
        }
        public Color[] GetPixels() => (Color[])Pixels().Clone();
        public Color[] GetPixels(int mip) => GetPixels();
        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            var r = new Color[blockWidth * blockHeight]; var p = Pixels();
            for (int j = 0; j < blockHeight; j++) for (int i = 0; i < blockWidth; i++) r[j * blockWidth + i] = p[(y + j) * m_width + x + i];
            return r;
        }
        public Color32[] GetPixels32() { var p = Pixels(); var r = new Color32[p.Length]; for (int i = 0; i < p.Length; i++) r[i] = p[i]; return r; }
        public void SetPixels(Color[] colors) => SetPixels(0, 0, m_width, m_height, colors);
        public void SetPixels(Color[] colors, int mip) => SetPixels(colors);
        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            if (colors == null || colors.Length < blockWidth * blockHeight) throw new ArgumentException("Array size must be at least width*height");
            var p = Pixels();
            for (int j = 0; j < blockHeight; j++) for (int i = 0; i < blockWidth; i++)
                if (x + i >= 0 && x + i < m_width && y + j >= 0 && y + j < m_height) p[(y + j) * m_width + x + i] = Quantize(colors[j * blockWidth + i]);
        }
        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors, int mip) => SetPixels(x, y, blockWidth, blockHeight, colors);
        public void SetPixels32(Color32[] colors) => SetPixels32(0, 0, m_width, m_height, colors);
        public void SetPixels32(Color32[] colors, int mip) => SetPixels32(colors);
        public void SetPixels32(int x, int y, int blockWidth, int blockHeight, Color32[] colors)
        {
            if (colors == null || colors.Length < blockWidth * blockHeight) throw new ArgumentException("Array size must be at least width*height");
            var c = new Color[blockWidth * blockHeight]; for (int i = 0; i < c.Length; i++) c[i] = colors[i];
            SetPixels(x, y, blockWidth, blockHeight, c);
        }
        // 8-bit formats keep 8 bits a channel, as the engine's texture would.
        private Color Quantize(Color c)
        {
            switch (m_format)
            {
                case TextureFormat.RGBA32: case TextureFormat.ARGB32: case TextureFormat.RGB24: case TextureFormat.BGRA32: case TextureFormat.Alpha8: case TextureFormat.R8:
                    Color q = (Color32)c; if (m_format == TextureFormat.RGB24) q.a = 1f; if (m_format == TextureFormat.Alpha8) { q.r = q.g = q.b = 1f; } if (m_format == TextureFormat.R8) { q.g = q.b = 0f; q.a = 1f; } return q;
                default: return c;
            }
        }
        public void Apply() => updateCount++;
        public void Apply(bool updateMipmaps) => updateCount++;
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) => updateCount++;
        /// <summary>
        /// Does nothing, so the format and pixels stay as they were; Unity compresses the texture
        /// and changes its format.
        /// </summary>
        public void Compress(bool highQuality) { }
        public bool Reinitialize(int width, int height) { m_width = width; m_height = height; m_pixels = null; return true; }

        public void ReadPixels(Rect source, int destX, int destY) => ReadPixels(source, destX, destY, true);
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            var rt = RenderTexture.active;
            if (rt == null) return;
            var sp = rt.Pixels(); var p = Pixels();
            int sx = (int)source.x, sy = (int)source.y, w = (int)source.width, h = (int)source.height;
            for (int j = 0; j < h; j++) for (int i = 0; i < w; i++)
            {
                int X = sx + i, Y = sy + j, dx = destX + i, dy = destY + j;
                if (X < 0 || Y < 0 || X >= rt.width || Y >= rt.height || dx < 0 || dy < 0 || dx >= m_width || dy >= m_height) continue;
                p[dy * m_width + dx] = Quantize(sp[Y * rt.width + X]);
            }
        }

        // Raw data in the texture's own format.
        private int BytesPerPixel => m_format switch { TextureFormat.Alpha8 => 1, TextureFormat.R8 => 1, TextureFormat.RGB24 => 3, TextureFormat.RHalf => 2, TextureFormat.R16 => 2, TextureFormat.RG16 => 2, TextureFormat.RGHalf => 4, TextureFormat.RFloat => 4, TextureFormat.RGBAHalf => 8, TextureFormat.RGFloat => 8, TextureFormat.RGBAFloat => 16, _ => 4 };
        public void LoadRawTextureData(byte[] data) => Decode(data, 0);
        public void LoadRawTextureData(IntPtr data, int size) { var b = new byte[size]; Marshal.Copy(data, b, 0, size); Decode(b, 0); }
        public void SetPixelData<T>(T[] data, int mipLevel, int sourceDataStartIndex = 0) where T : struct
            => Decode(MemoryMarshal.AsBytes(new ReadOnlySpan<T>(data)).ToArray(), sourceDataStartIndex * Marshal.SizeOf<T>());
        private void Decode(byte[] b, int start)
        {
            int bpp = BytesPerPixel; var p = Pixels();
            if (b.Length - start < p.Length * bpp) throw new UnityException("LoadRawTextureData: not enough data provided (will result in overread).");
            for (int i = 0; i < p.Length; i++)
            {
                int o = start + i * bpp;
                switch (m_format)
                {
                    case TextureFormat.Alpha8: p[i] = new Color(1f, 1f, 1f, b[o] / 255f); break;
                    case TextureFormat.R8: p[i] = new Color(b[o] / 255f, 0f, 0f, 1f); break;
                    case TextureFormat.RGB24: p[i] = new Color32(b[o], b[o + 1], b[o + 2], 255); break;
                    case TextureFormat.ARGB32: p[i] = new Color32(b[o + 1], b[o + 2], b[o + 3], b[o]); break;
                    case TextureFormat.BGRA32: p[i] = new Color32(b[o + 2], b[o + 1], b[o], b[o + 3]); break;
                    case TextureFormat.RHalf: p[i] = new Color((float)BitConverter.ToHalf(b, o), 0f, 0f, 1f); break;
                    case TextureFormat.RFloat: p[i] = new Color(BitConverter.ToSingle(b, o), 0f, 0f, 1f); break;
                    case TextureFormat.RGBAHalf: p[i] = new Color((float)BitConverter.ToHalf(b, o), (float)BitConverter.ToHalf(b, o + 2), (float)BitConverter.ToHalf(b, o + 4), (float)BitConverter.ToHalf(b, o + 6)); break;
                    case TextureFormat.RGBAFloat: p[i] = new Color(BitConverter.ToSingle(b, o), BitConverter.ToSingle(b, o + 4), BitConverter.ToSingle(b, o + 8), BitConverter.ToSingle(b, o + 12)); break;
                    default: p[i] = new Color32(b[o], b[o + 1], b[o + 2], b[o + 3]); break;
                }
            }
        }
        public byte[] GetRawTextureData()
        {
            var p = Pixels(); int bpp = BytesPerPixel; var b = new byte[p.Length * bpp];
            for (int i = 0; i < p.Length; i++)
            {
                Color32 c = p[i]; int o = i * bpp;
                switch (m_format)
                {
                    case TextureFormat.Alpha8: b[o] = c.a; break;
                    case TextureFormat.R8: b[o] = c.r; break;
                    case TextureFormat.RGB24: b[o] = c.r; b[o + 1] = c.g; b[o + 2] = c.b; break;
                    case TextureFormat.ARGB32: b[o] = c.a; b[o + 1] = c.r; b[o + 2] = c.g; b[o + 3] = c.b; break;
                    case TextureFormat.BGRA32: b[o] = c.b; b[o + 1] = c.g; b[o + 2] = c.r; b[o + 3] = c.a; break;
                    case TextureFormat.RHalf: BitConverter.TryWriteBytes(new Span<byte>(b, o, 2), (Half)p[i].r); break;
                    case TextureFormat.RFloat: BitConverter.TryWriteBytes(new Span<byte>(b, o, 4), p[i].r); break;
                    // Formats with no case of their own are written as 8-bit RGBA when four bytes
                    // wide and are left as zero bytes otherwise, for example RGBAHalf, RGBAFloat
                    // and R16. Unity returns the data actually stored in that format.
                    default: if (bpp == 4) { b[o] = c.r; b[o + 1] = c.g; b[o + 2] = c.b; b[o + 3] = c.a; } break;
                }
            }
            return b;
        }
        internal void SetFromImage(int w, int h, byte[] rgbaTopDown)
        {
            m_width = w; m_height = h; m_format = TextureFormat.RGBA32;
            var p = new Color[w * h];
            for (int y = 0; y < h; y++) for (int x = 0; x < w; x++)
            {
                int o = ((h - 1 - y) * w + x) * 4;
                p[y * w + x] = new Color32(rgbaTopDown[o], rgbaTopDown[o + 1], rgbaTopDown[o + 2], rgbaTopDown[o + 3]);
            }
            SetAll(p);
        }
        internal byte[] ToImage()
        {
            var p = Pixels(); var b = new byte[m_width * m_height * 4];
            for (int y = 0; y < m_height; y++) for (int x = 0; x < m_width; x++)
            {
                Color32 c = p[y * m_width + x]; int o = ((m_height - 1 - y) * m_width + x) * 4;
                b[o] = c.r; b[o + 1] = c.g; b[o + 2] = c.b; b[o + 3] = c.a;
            }
            return b;
        }
    }


    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default, RenderTextureReadWrite.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(width, height, depth, format, RenderTextureReadWrite.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite) { m_width = width; m_height = height; this.depth = depth; this.format = format; this.readWrite = readWrite; }
        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        internal RenderTextureReadWrite readWrite;
        public int antiAliasing { get; set; } = 1;
        public bool sRGB => readWrite == RenderTextureReadWrite.sRGB;
        private bool m_created;
        public bool Create() { m_created = true; return true; }
        public void Release() { m_created = false; m_pixels = null; }
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer) => GetTemporary(width, height, depthBuffer, RenderTextureFormat.Default, RenderTextureReadWrite.Default, 1);
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) => GetTemporary(width, height, depthBuffer, format, RenderTextureReadWrite.Default, 1);
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite) => GetTemporary(width, height, depthBuffer, format, readWrite, 1);
        /// <summary>
        /// Each call makes a new texture; Unity hands out textures from a pool of released
        /// temporaries.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite, int antiAliasing)
            => new RenderTexture(width, height, depthBuffer, format, readWrite) { antiAliasing = antiAliasing, name = "TempBuffer" };
        /// <summary>
        /// Destroys the texture rather than returning it to a pool, as Unity does.
        /// </summary>
        public static void ReleaseTemporary(RenderTexture temp) { if (temp != null) { temp.Release(); Destroy(temp); } }
    }

    public sealed class Sprite : Object
    {
        private Texture2D m_texture; private Rect m_rect; private Vector2 m_pivot; private float m_ppu; private Vector4 m_border;
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f, 0, SpriteMeshType.Tight, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude) => Create(texture, rect, pivot, pixelsPerUnit, extrude, SpriteMeshType.Tight, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType) => Create(texture, rect, pivot, pixelsPerUnit, extrude, meshType, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
        {
            if (texture == null) return null;
            if (rect.xMin < 0 || rect.yMin < 0 || rect.xMax > texture.width || rect.yMax > texture.height) throw new ArgumentException("Could not create sprite: the rectangle lies outside the texture.");
            return new Sprite { m_texture = texture, m_rect = rect, m_pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), m_ppu = pixelsPerUnit, m_border = border, name = texture.name };
        }
        public Texture2D texture => m_texture;
        public Rect rect => m_rect;
        public Rect textureRect => m_rect;
        public Vector2 pivot => m_pivot;
        public float pixelsPerUnit => m_ppu;
        public Vector4 border => m_border;
        /// <summary>
        /// Fixed values: sprites here are never packed into an atlas.
        /// </summary>
        public bool packed => false;
        public SpritePackingMode packingMode => SpritePackingMode.Rectangle;
        public SpritePackingRotation packingRotation => SpritePackingRotation.None;
        /// <summary>
        /// Always a four-corner rectangle, whatever the mesh type; Unity fits a Tight sprite's mesh
        /// to its opaque pixels. Example: a 200 by 100 rect with pivot (0.5, 0.5) at 100 pixels per
        /// unit gives corners at x ±1 and y ±0.5.
        /// </summary>
        public Vector2[] vertices { get { float w = m_rect.width / m_ppu, h = m_rect.height / m_ppu, x = -m_pivot.x / m_ppu, y = -m_pivot.y / m_ppu; return new[] { new Vector2(x, y + h), new Vector2(x + w, y + h), new Vector2(x, y), new Vector2(x + w, y) }; } }
        public Bounds bounds => new Bounds(new Vector3((m_rect.width / 2f - m_pivot.x) / m_ppu, (m_rect.height / 2f - m_pivot.y) / m_ppu, 0f), new Vector3(m_rect.width / m_ppu, m_rect.height / m_ppu, 0.2f));
        public Vector2[] uv { get { float w = m_texture.width, h = m_texture.height; return new[] { new Vector2(m_rect.xMin / w, m_rect.yMax / h), new Vector2(m_rect.xMax / w, m_rect.yMax / h), new Vector2(m_rect.xMin / w, m_rect.yMin / h), new Vector2(m_rect.xMax / w, m_rect.yMin / h) }; } }
    }

    public static class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            // A failed decode returns false and leaves the texture unchanged, and markNonReadable
            // is ignored; Unity replaces the texture with a small error image when the data cannot
            // be loaded.
            if (tex == null || data == null || data.Length == 0) return false;
            try
            {
                var img = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
                tex.SetFromImage(img.Width, img.Height, img.Data);
                return true;
            }
            catch (Exception) { return false; }
        }
        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            using var ms = new MemoryStream();
            new StbImageWriteSharp.ImageWriter().WritePng(tex.ToImage(), tex.width, tex.height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, ms);
            return ms.ToArray();
        }
    }

    public static class ScreenCapture
    {
        public static void CaptureScreenshot(string filename) => CaptureScreenshot(filename, 1);
        /// <summary>
        /// Writes the file at once, whereas Unity captures at the end of the current frame.
        /// </summary>
        public static void CaptureScreenshot(string filename, int superSize) { var t = CaptureScreenshotAsTexture(superSize); File.WriteAllBytes(filename, t.EncodeToPNG()); Object.Destroy(t); }
        public static Texture2D CaptureScreenshotAsTexture() => CaptureScreenshotAsTexture(1);
        // Nothing is drawn headless: the screen is black.
        public static Texture2D CaptureScreenshotAsTexture(int superSize)
        {
            var t = new Texture2D(Screen.width * Math.Max(1, superSize), Screen.height * Math.Max(1, superSize), TextureFormat.RGB24, false);
            var p = t.Pixels(); for (int i = 0; i < p.Length; i++) p[i] = Color.black;
            return t;
        }
    }

    public class UnityException : Exception { public UnityException() { } public UnityException(string message) : base(message) { } public UnityException(string message, Exception inner) : base(message, inner) { } }
}
