// The engine's stand-in: BoxCollider placeholder (the engine part owns it) with only what the characters part uses.
namespace UnityEngine
{
    public class BoxCollider : Collider { }
}
