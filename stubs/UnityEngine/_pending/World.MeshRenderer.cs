// The engine's stand-in: MeshRenderer placeholder (the engine part owns it) with only what the world part uses.
namespace UnityEngine { public class MeshRenderer : Component { } }
