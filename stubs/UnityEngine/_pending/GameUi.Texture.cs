// The engine's stand-in (UnityEngine): placeholder Texture and Texture2D for the game's UI part until the engine part's land.
namespace UnityEngine
{
    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
    }
    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) { this.width = width; this.height = height; }
        public static Texture2D whiteTexture => new Texture2D(4, 4);
        private Color[] m_pixels;
        public void SetPixel(int x, int y, Color c) { if (m_pixels == null) m_pixels = new Color[width * height]; if (x >= 0 && y >= 0 && x < width && y < height) m_pixels[y * width + x] = c; }
        public Color GetPixel(int x, int y) => m_pixels != null && x >= 0 && y >= 0 && x < width && y < height ? m_pixels[y * width + x] : default;
        public void Apply() { }
    }
}
