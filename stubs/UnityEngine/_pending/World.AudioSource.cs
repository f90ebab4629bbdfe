// The engine's stand-in: AudioSource placeholder (the engine part owns it) with only what the world part uses.
namespace UnityEngine { public class AudioSource : Behaviour { } }
