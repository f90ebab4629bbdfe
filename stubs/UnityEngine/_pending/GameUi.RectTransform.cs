// The engine's stand-in (UnityEngine): placeholder RectTransform for the game's UI part until the engine part's lands.
namespace UnityEngine
{
    public class RectTransform : Transform
    {
        public Rect rect { get; set; }
    }
}
