// The engine's stand-in (UnityEngine): placeholder Camera for the game's UI part until the engine part's lands.
namespace UnityEngine
{
    public class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
    }
}
