// The game's stand-in: EffectList (Create instantiates its prefabs), ZSFX (a sound's clips), AudioMan,
// MusicMan, CamShaker, MaterialMan (per-object material values), LightLod, LightFlicker: they hold
// their data and play or draw nothing.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;

/// <summary>
/// Create goes through the effect entries and skips any that are disabled, have no prefab or carry
/// a different variant when both variants are set. For the rest, it looks up the optional named
/// child of the given parent to get the position, attach parent and inherited rotation, and it
/// returns every object it instantiated. MaterialMan keeps values by GameObject instance id and
/// name id, and it makes its own GameObject on first access.
/// </summary>
[Serializable]
public class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public int m_variant = -1;
        public bool m_attach, m_inheritParentRotation, m_randomRotation, m_scale;
        public string m_childTransform = "";
    }
    public EffectData[] m_effectPrefabs = new EffectData[0];

    public bool HasEffects()
    {
        if (m_effectPrefabs == null) return false;
        foreach (var e in m_effectPrefabs) if (e.m_enabled) return true;
        return false;
    }
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1, ZDOID owner = default)
    {
        var made = new List<GameObject>();
        if (m_effectPrefabs == null) return made.ToArray();
        foreach (var e in m_effectPrefabs)
        {
            if (!e.m_enabled || e.m_prefab == null || (variant >= 0 && e.m_variant >= 0 && e.m_variant != variant)) continue;
            Transform parent = baseParent;
            if (parent != null && !string.IsNullOrEmpty(e.m_childTransform)) parent = Utils.FindChild(parent, e.m_childTransform) ?? parent;
            Vector3 pos = parent != null && !string.IsNullOrEmpty(e.m_childTransform) ? parent.position : basePos;
            Quaternion rot = e.m_randomRotation ? Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) : parent != null && e.m_inheritParentRotation ? parent.rotation : baseRot;
            var go = UnityEngine.Object.Instantiate(e.m_prefab, pos, rot);
            if (e.m_scale) go.transform.localScale = e.m_prefab.transform.localScale * scale;
            if (e.m_attach && parent != null) go.transform.SetParent(parent);
            made.Add(go);
        }
        return made.ToArray();
    }
}

// a sound: its clips and volume; nothing is heard
public class ZSFX : MonoBehaviour
{
    public AudioClip[] m_audioClips = new AudioClip[0];
    public float m_minVol = 1f, m_maxVol = 1f, m_minPitch = 1f, m_maxPitch = 1f;
    public float m_maxConcurrentSources;
    public float m_minDelay, m_maxDelay;
    public bool m_playOnAwake = true;
    public string m_name = "";
    private bool m_playing;
    private void Awake() { if (m_playOnAwake) Play(); }
    public void Play() => m_playing = true;
    public void Stop() => m_playing = false;
}

public class AudioMan : MonoBehaviour
{
    public static AudioMan instance;
    public AudioMixer m_masterMixer;
    public AudioMixerGroup m_ambientMixer;
    public AudioClip m_windAudio;
    private AudioListener m_activeListener;
    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }
    public AudioListener GetActiveAudioListener()
    {
        if (m_activeListener == null) m_activeListener = FindObjectOfType<AudioListener>();
        return m_activeListener;
    }
}

public class MusicMan : MonoBehaviour
{
    [Serializable]
    public class NamedMusic
    {
        public string m_name = "";
        public AudioClip[] m_clips = new AudioClip[0];
        public float m_volume = 1f;
        public bool m_enabled = true;
    }
    public static MusicMan instance;
    public AudioMixerGroup m_musicMixer;
    public List<NamedMusic> m_music = new List<NamedMusic>();
    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }
}

// per-object material values the game sets over the shared materials
public class MaterialMan : MonoBehaviour
{
    private static MaterialMan s_instance;
    public static MaterialMan instance => s_instance ?? (s_instance = new GameObject("_MaterialMan").AddComponent<MaterialMan>());
    private readonly Dictionary<int, Dictionary<int, object>> m_values = new Dictionary<int, Dictionary<int, object>>();
    private void Awake() { s_instance = this; }
    public void SetValue<T>(GameObject go, int nameID, T value, bool permanent = false)
    {
        if (go == null) return;
        int id = go.GetInstanceID();
        if (!m_values.TryGetValue(id, out var d)) m_values[id] = d = new Dictionary<int, object>();
        d[nameID] = value;
    }
    public void ResetValue(GameObject go, int nameID)
    {
        if (go != null && m_values.TryGetValue(go.GetInstanceID(), out var d)) d.Remove(nameID);
    }
    public bool TryGetValue<T>(GameObject go, int nameID, out T value)
    {
        value = default;
        if (go == null || !m_values.TryGetValue(go.GetInstanceID(), out var d) || !d.TryGetValue(nameID, out var o) || !(o is T t)) return false;
        value = t; return true;
    }
}

public class LightLod : MonoBehaviour
{
    public bool m_lightLod = true;
    public float m_lightDistance = 40f;
    public bool m_shadowLod = true;
}

public class LightFlicker : MonoBehaviour
{
    public float m_flickerIntensity = 0.1f, m_movement = 0.1f, m_ttl, m_fadeInDuration;
}
