// The engine's stand-in: RaycastHit placeholder (the engine part owns it) with only what the world part uses.
namespace UnityEngine { public struct RaycastHit { public Vector3 point; } }
