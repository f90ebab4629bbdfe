// The engine's stand-in (UnityEngine): placeholder Camera for the UI part until the engine part's Camera lands.
namespace UnityEngine
{
    public class Camera : Behaviour
    {
        public Vector3 WorldToScreenPoint(Vector3 position) => position;
        public Vector3 ScreenToWorldPoint(Vector3 position) => position;
    }
}
