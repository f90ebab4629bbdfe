// The engine's stand-in: Rigidbody placeholder (the engine part owns it) with only what the characters part uses.
namespace UnityEngine
{
    public class Rigidbody : Component { }
}
