// The engine's stand-in: ScriptableObject placeholder (the engine part owns it) with only what the world part uses.
namespace UnityEngine { public class ScriptableObject : Object { } }
