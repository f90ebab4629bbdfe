// The engine's stand-in: AudioClip placeholder (the engine part owns it) with only what the world part uses.
namespace UnityEngine { public class AudioClip : Object { } }
