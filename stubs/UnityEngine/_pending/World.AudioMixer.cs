// The engine's stand-in: AudioMixer placeholder (the engine part owns it) with only what the world part uses.
namespace UnityEngine.Audio { public class AudioMixer : UnityEngine.Object { } }
