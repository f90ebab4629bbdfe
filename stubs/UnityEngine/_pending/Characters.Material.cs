// The engine's stand-in: Material placeholder (the engine part owns it) with only what the characters part uses.
namespace UnityEngine
{
    public class Material : Object { }
}
