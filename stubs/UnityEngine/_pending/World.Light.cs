// The engine's stand-in: Light placeholder (the engine part owns it) with only what the world part uses.
namespace UnityEngine { public class Light : Behaviour { } }
