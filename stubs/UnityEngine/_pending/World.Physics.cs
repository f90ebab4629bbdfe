// The engine's stand-in: Physics placeholder (the engine part owns it) with only what the world part uses.
namespace UnityEngine { public static class Physics { public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance) { hitInfo = default; return false; } } }
