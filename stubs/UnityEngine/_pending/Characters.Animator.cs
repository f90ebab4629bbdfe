// The engine's stand-in: Animator placeholder (the engine part owns it) with only what the characters part uses.
namespace UnityEngine
{
    public class Animator : Behaviour { }
}
