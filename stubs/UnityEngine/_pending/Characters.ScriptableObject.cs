// The engine's stand-in: ScriptableObject and Sprite placeholders (the engine part owns them).
namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
        public static ScriptableObject CreateInstance(System.Type t) => (ScriptableObject)System.Activator.CreateInstance(t);
    }
    public class Sprite : Object { }
    public class Collider : Component { }
    public class Rigidbody : Component { }
}
namespace UnityEngine
{
    public static class Random
    {
        private static System.Random s_rng = new System.Random(1);
        public static float value => (float)s_rng.NextDouble();
        public static float Range(float min, float max) => min + (float)s_rng.NextDouble() * (max - min);
        public static int Range(int min, int max) => max <= min ? min : s_rng.Next(min, max);
        public static Vector3 insideUnitSphere => new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f)).normalized * value;
    }
}
namespace UnityEngine
{
    public class Animator : Behaviour { }
}
namespace UnityEngine
{
    public class Material : Object { }
    public struct Vector2Int { public int x, y; public Vector2Int(int x, int y) { this.x = x; this.y = y; } }
}
namespace UnityEngine
{
    public class Renderer : Component { }
}
namespace UnityEngine
{
    public class BoxCollider : Collider { }
}
