// The engine's stand-in: Vector2Int placeholder (the engine part owns it) with only what the characters part uses.
namespace UnityEngine
{
    public struct Vector2Int { public int x, y; public Vector2Int(int x, int y) { this.x = x; this.y = y; } }
}
