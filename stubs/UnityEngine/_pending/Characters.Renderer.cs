// The engine's stand-in: Renderer placeholder (the engine part owns it) with only what the characters part uses.
namespace UnityEngine
{
    public class Renderer : Component { }
}
