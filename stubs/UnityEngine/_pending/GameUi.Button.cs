// The engine's stand-in (UnityEngine.UI): placeholder Button for the game's UI part until the UI part's lands.
namespace UnityEngine.UI
{
    public class Button : Behaviour
    {
        public bool interactable { get; set; } = true;
    }
}
