// The engine's stand-in (UnityEngine): placeholder Sprite for the game's UI part until the engine part's Sprite lands.
namespace UnityEngine
{
    public class Sprite : Object
    {
        public Texture2D texture { get; set; }
        public Rect rect { get; set; }
    }
}
