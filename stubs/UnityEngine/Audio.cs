// The engine's stand-in (UnityEngine, UnityEngine.Audio): AudioSource (play state held against the clock), AudioClip (keeps its
// samples), AudioListener, AudioReverbZone, AudioMixer and its groups. Nothing is heard.
using System;
using System.Collections.Generic;
using UnityEngine.Audio;

namespace UnityEngine.Audio
{
    public class AudioMixer : Object
    {
        private readonly Dictionary<string, float> m_params = new Dictionary<string, float>();
        internal readonly List<AudioMixerGroup> m_groups = new List<AudioMixerGroup>();
        internal readonly List<AudioMixerSnapshot> m_snapshots = new List<AudioMixerSnapshot>();
        // The game's stand-in builds its mixers: a name and the paths of its groups ("Master", "Master/SFX", ...).
        internal AudioMixer(string name, params string[] groupPaths)
        {
            this.name = name;
            foreach (var p in groupPaths) m_groups.Add(new AudioMixerGroup(this, p));
            m_snapshots.Add(new AudioMixerSnapshot(this, "Snapshot"));
        }
        /// <summary>
        /// Any name is stored and true is returned; Unity's AudioMixer.SetFloat returns false when
        /// the mixer exposes no parameter of that name, and GetFloat here knows only names that
        /// were set before.
        /// </summary>
        public bool SetFloat(string name, float value) { m_params[name] = value; return true; }
        public bool GetFloat(string name, out float value) => m_params.TryGetValue(name, out value);
        // Groups whose path holds the sub-path (case-insensitive), as the engine matches them.
        public AudioMixerGroup[] FindMatchingGroups(string subPath)
        {
            if (string.IsNullOrEmpty(subPath)) return m_groups.ToArray();
            return m_groups.FindAll(g => g.m_path.IndexOf(subPath, StringComparison.OrdinalIgnoreCase) >= 0).ToArray();
        }
    }
    public class AudioMixerGroup : Object
    {
        internal readonly string m_path;
        internal AudioMixerGroup(AudioMixer mixer, string path) { audioMixer = mixer; m_path = path; var i = path.LastIndexOf('/'); name = i >= 0 ? path.Substring(i + 1) : path; }
        public AudioMixer audioMixer { get; }
    }
    public class AudioMixerSnapshot : Object
    {
        internal AudioMixerSnapshot(AudioMixer mixer, string name) { audioMixer = mixer; this.name = name; }
        public AudioMixer audioMixer { get; }
    }
}

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }
    public enum AudioReverbPreset { Off, Generic, Room = 3, StoneCorridor = 14, Forest = 16, Mountains = 18, Plain = 20 }

    public sealed class AudioClip : Object
    {
        public delegate void PCMReaderCallback(float[] data);
        public delegate void PCMSetPositionCallback(int position);
        private float[] m_data;
        private int m_samples, m_channels, m_frequency;
        private AudioClip() { }
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) => Create(name, lengthSamples, channels, frequency, stream, null, null);
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream, PCMReaderCallback pcmreadercallback) => Create(name, lengthSamples, channels, frequency, stream, pcmreadercallback, null);
        /// <summary>
        /// The stream flag is ignored: a reader callback, when given, is called once here with the
        /// whole zeroed buffer, whereas Unity calls it for a streamed clip as the clip plays.
        /// </summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream, PCMReaderCallback pcmreadercallback, PCMSetPositionCallback pcmsetpositioncallback)
        {
            if (channels <= 0) throw new ArgumentException("Number of channels must be greater than zero.");
            if (frequency <= 0) throw new ArgumentException("Frequency must be greater than zero.");
            if (lengthSamples <= 0) throw new ArgumentException("Length must be greater than zero.");
            var c = new AudioClip { name = name, m_samples = lengthSamples, m_channels = channels, m_frequency = frequency, m_data = new float[lengthSamples * channels] };
            if (pcmreadercallback != null) { pcmsetpositioncallback?.Invoke(0); pcmreadercallback(c.m_data); }
            return c;
        }
        public float length => m_frequency > 0 ? (float)m_samples / m_frequency : 0f;
        public int channels => m_channels;
        // offsetSamples counts sample frames; the data wraps around the clip's end, as the engine does.
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null || m_data.Length == 0) return false;
            int start = (offsetSamples % m_samples) * m_channels;
            for (int i = 0; i < data.Length && i < m_data.Length; i++) m_data[(start + i) % m_data.Length] = data[i];
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        private bool m_playing, m_paused;
        private float m_startTime, m_pausedAt;
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool mute { get; set; }
        public int priority { get; set; } = 128;
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public float spread { get; set; }
        public float reverbZoneMix { get; set; } = 1f;
        public bool bypassReverbZones { get; set; }
        public bool ignoreListenerPause { get; set; }
        public AudioMixerGroup outputAudioMixerGroup { get; set; }
        // Playing until the clip has run out at this pitch (a looping clip plays until stopped).
        private float Elapsed => (m_paused ? m_pausedAt : Time.time - m_startTime) * Math.Abs(pitch);
        public bool isPlaying => m_playing && !m_paused && isActiveAndEnabled && clip != null && (loop || Elapsed < clip.length);
        public float time
        {
            get => !m_playing || clip == null ? 0f : loop && clip.length > 0f ? Elapsed % clip.length : Math.Min(Elapsed, clip.length);
            set { m_startTime = Time.time - value / Math.Max(1e-6f, Math.Abs(pitch)); m_pausedAt = value / Math.Max(1e-6f, Math.Abs(pitch)); }
        }
        public void Play() { m_playing = true; m_paused = false; m_startTime = Time.time; }
        /// <summary>
        /// The delay is ignored and playback starts at once; Unity's Play(ulong) waits that many
        /// samples first.
        /// </summary>
        public void Play(ulong delay) => Play();
        public void Stop() { m_playing = false; m_paused = false; }
        public int oneShotCount { get; private set; }
        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);
        /// <summary>
        /// Only counts the call and ignores volumeScale; Unity plays the clip on this source, mixed
        /// at that scale.
        /// </summary>
        public void PlayOneShot(AudioClip clip, float volumeScale) { if (clip != null) oneShotCount++; }
    }

    public sealed class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;
        public static bool pause { get; set; }
    }

    public sealed class AudioReverbZone : Behaviour
    {
        public float minDistance { get; set; } = 10f;
        public float maxDistance { get; set; } = 15f;
        public AudioReverbPreset reverbPreset { get; set; } = AudioReverbPreset.Generic;
        public int room { get; set; } = -1000;
    }

}
