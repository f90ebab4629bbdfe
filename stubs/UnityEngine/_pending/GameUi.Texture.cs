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
    }
}
