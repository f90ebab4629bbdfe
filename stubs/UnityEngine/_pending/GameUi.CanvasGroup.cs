// The engine's stand-in (UnityEngine): placeholder CanvasGroup for the game's UI part until the
// engine part's land.
namespace UnityEngine
{
    public class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }
}
