// The engine's stand-in (UnityEngine.UI): placeholder Graphic for the game's UI part until the UI part's lands.
namespace UnityEngine.UI
{
    public abstract class Graphic : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public Canvas canvas => GetComponentInParent<Canvas>();
        public RectTransform rectTransform => GetComponent<RectTransform>();
        public void CrossFadeAlpha(float alpha, float duration, bool ignoreTimeScale) { var c = color; c.a = alpha; color = c; }
    }
}
