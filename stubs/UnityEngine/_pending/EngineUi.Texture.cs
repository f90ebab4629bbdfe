// The engine's stand-in (UnityEngine): placeholder Texture and Texture2D for the UI part until the engine part's land.
namespace UnityEngine
{
    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
    }
    public class Texture2D : Texture { }
}
