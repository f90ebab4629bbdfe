// The engine's stand-in: Sprite placeholder (the engine part owns it) with only what the characters part uses.
namespace UnityEngine
{
    public class Sprite : Object { }
}
