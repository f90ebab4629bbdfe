// The engine's stand-in (UnityEngine.UI): placeholder RawImage for the game's UI part until the UI part's lands.
namespace UnityEngine.UI
{
    public class RawImage : Graphic
    {
        public Texture texture { get; set; }
        public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);
    }
}
