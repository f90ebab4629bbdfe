// The engine's stand-in: RangeAttribute placeholder (the engine part owns it) with only what the world part uses.
namespace UnityEngine { [System.AttributeUsage(System.AttributeTargets.Field)] public sealed class RangeAttribute : System.Attribute { public RangeAttribute(float min, float max) { } } }
