// The engine's stand-in (UnityEngine.UI): placeholder Image for the game's UI part until the UI part's lands.
namespace UnityEngine.UI
{
    public class Image : Graphic
    {
        public Sprite sprite { get; set; }
        public float fillAmount { get; set; } = 1f;
    }
}
