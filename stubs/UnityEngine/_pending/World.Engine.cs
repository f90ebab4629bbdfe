// The engine's stand-in: placeholders of engine types (the engine part owns them) with only what the
// world part uses.
using System;
namespace UnityEngine
{
    public class ScriptableObject : Object { }
    public class Camera : Behaviour { public static Camera main => Object.FindObjectOfType<Camera>(); }
    public class Light : Behaviour { }
    public class AudioClip : Object { }
    public class AudioSource : Behaviour { }
    public class AudioListener : Behaviour { }
    public class MeshRenderer : Component { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class RangeAttribute : Attribute { public RangeAttribute(float min, float max) { } }
    public struct RaycastHit { public Vector3 point; }
    public static class Physics
    {
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance) { hitInfo = default; return false; }
    }
    public static class Random
    {
        private static readonly System.Random s_rng = new System.Random(1);
        public static float value => (float)s_rng.NextDouble();
        public static float Range(float min, float max) => min + (float)s_rng.NextDouble() * (max - min);
    }
}
namespace UnityEngine.Audio
{
    public class AudioMixer : Object { }
    public class AudioMixerGroup : Object { }
}
