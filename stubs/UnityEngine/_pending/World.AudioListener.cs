// The engine's stand-in: AudioListener placeholder (the engine part owns it) with only what the world part uses.
namespace UnityEngine { public class AudioListener : Behaviour { } }
