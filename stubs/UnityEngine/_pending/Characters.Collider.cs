// The engine's stand-in: Collider placeholder (the engine part owns it) with only what the characters part uses.
namespace UnityEngine
{
    public class Collider : Component { }
}
