// The engine's stand-in: AudioMixerGroup placeholder (the engine part owns it) with only what the world part uses.
namespace UnityEngine.Audio { public class AudioMixerGroup : UnityEngine.Object { } }
