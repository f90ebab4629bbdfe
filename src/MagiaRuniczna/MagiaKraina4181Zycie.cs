using System;
using UnityEngine;
using UnityEngine.Audio;

namespace MagiaRuniczna
{
    /// <summary>
    /// Życie biomu w szczelinach. Wiatr gry (strojony niżej) i pętla pogody gry "Caves"
    /// są miksowane w miejscu gracza według głębokości. Do tego dochodzi pogłos zależny
    /// od głębokości. Za dnia, gdy jest słońce, pojawia się też smuga światła padająca
    /// z kierunku słońca. Działa tylko lokalnie.
    /// </summary>
    internal sealed class MagiaKraina4181Zycie
    {
        /// <summary>
        /// This name must match an EnvSetup that EnvMan knows. Build looks it up there, and if it
        /// is absent the dripping loop is simply not created.
        /// </summary>
        internal const string CaveEnv = "Caves";   // EnvSetup gry (pogoda w szczelinach Valheim)
        internal const float WindVol = 0.35f;
        internal const float WindPitch = 0.72f;     // głębiej – to wiatr dziury, nie siodła
        internal const float CaveVol = 0.45f;       // kapiąca woda zostaje w szczelinach
        internal static readonly Color BeamColor = new Color(1f, 0.83f, 0.6f, 1f);
        internal const float BeamIntensity = 1.1f;
        internal const float BeamAngle = 28f;
        internal const float BeamRange = 140f;

        private GameObject _go;
        private AudioSource _wind;
        private AudioSource _cave;
        private AudioReverbZone _rev;
        private Light _beam;
        private bool _built;

        // depth 0..1 – jak głęboko w szczelinach stoi gracz;
        // blend – udział biomu w miejscu.
        internal void Tick(Player pl, bool on, float depth, float blend)
        {
            if (!on || pl == null)
            {
                if (_go != null && _go.activeSelf) _go.SetActive(false);
                return;
            }
            // Build clears _built when AudioMan or EnvMan is still missing, so it is retried on
            // every tick until it succeeds. After that it never runs again.
            if (!_built) Build();
            if (_go == null) return;
            if (!_go.activeSelf) _go.SetActive(true);

            Vector3 at = pl.transform.position;
            _go.transform.position = at;

            // wiatr słyszałeś już w połowie szczeliny, kapanie czeka na jej głąb
            float wd = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.4f, 0.9f, depth)) * blend;
            // Worked numbers: at depth 0.65 the wind gets InverseLerp 0.5, SmoothStep 0.5, so with
            // blend 1 its volume is 0.175. At depth 0.8 the drip gets InverseLerp 0.5, so its
            // volume is 0.225. Below depth 0.6 the drip is silent.
            float cd = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.6f, 1f, depth)) * blend;

            if (_wind != null) _wind.volume = WindVol * wd;
            if (_cave != null) _cave.volume = CaveVol * cd;

            // kamienny korytarz w głębi, górski pogłos w połowie; w płytkiej szczelinie pogłosu nie ma
            if (_rev != null)
            {
                AudioReverbPreset want = depth > 0.7f ? AudioReverbPreset.StoneCorridor
                    : depth > WindVol ? AudioReverbPreset.Mountains : AudioReverbPreset.Off;
                // The preset is assigned only when it changes, so the zone is not re-set every
                // tick.
                if (_rev.reverbPreset != want) _rev.reverbPreset = want;
            }

            // smuga tylko za dnia i tylko gdy jest słońce
            if (_beam != null)
            {
                Light sun = RenderSettings.sun;
                // The beam follows the drip curve cd, so it appears only deep in a crevice. It is
                // zero at night or when the scene has no sun light.
                float vis = EnvMan.instance != null && EnvMan.IsDaylight() && sun != null ? cd : 0f;
                _beam.intensity = BeamIntensity * vis;
                // Near-zero intensities switch the light off instead of leaving a dim one enabled.
                _beam.enabled = vis > 0.01f;
                if (_beam.enabled)
                {
                    Vector3 d = sun.transform.forward;
                    // This clamp keeps the beam always pointing at least partly downward. A sun on
                    // the horizon (y ≈ 0) becomes y = -0.25 and is then renormalised.
                    if (d.y > -0.25f) d = new Vector3(d.x, -0.25f, d.z).normalized;
                    // The light sits 60 units back along the beam direction, so the player stands
                    // well inside its 140 range.
                    _beam.transform.position = at - d * 60f;
                    _beam.transform.rotation = Quaternion.LookRotation(d);
                }
            }
        }

        private void Build()
        {
            _built = true;
            AudioMan am = AudioMan.instance;
            // The flag is reset so a later Tick retries once the managers exist.
            if (am == null || EnvMan.instance == null) { _built = false; return; }
            _go = new GameObject("MR4181_Zycie");
            // One object lives for the whole session and is only toggled by Tick.
            UnityEngine.Object.DontDestroyOnLoad(_go);

            AudioMixerGroup mixer = am.m_ambientMixer;
            if (mixer == null)
                MagiaLog.Once("kraina4181.mixer", "[Kraina 4177] biom: brak AudioMan.m_ambientMixer – bez dźwięków szczelin", BepInEx.Logging.LogLevel.Error);
            else
            {
                if (am.m_windAudio != null) _wind = Loop(am.m_windAudio, mixer, WindPitch);
                else MagiaLog.Once("kraina4181.wind", "[Kraina 4177] biom: brak AudioMan.m_windAudio – bez wiatru w szczelinach", BepInEx.Logging.LogLevel.Error);

                // pętla pogody gry Caves
                EnvSetup env = MagiaKraina4178Biom.FindEnv(EnvMan.instance, CaveEnv);
                if (env != null && env.m_ambientLoop != null) _cave = Loop(env.m_ambientLoop, mixer, 1f);
                else MagiaLog.Once("kraina4181.cave", "[Kraina 4177] biom: brak pętli pogody gry Caves (EnvSetup.m_ambientLoop) – bez kapania w szczelinach", BepInEx.Logging.LogLevel.Error);
            }

            // The reverb starts at 30 units and fades out by 60 around the player-following
            // object.
            _rev = _go.AddComponent<AudioReverbZone>();
            _rev.minDistance = 30f;
            _rev.maxDistance = 60f;
            _rev.reverbPreset = AudioReverbPreset.Off;

            GameObject bm = new GameObject("MR4181_Smuga");
            bm.transform.SetParent(_go.transform, false);
            _beam = bm.AddComponent<Light>();
            _beam.type = LightType.Spot;
            _beam.spotAngle = BeamAngle;
            _beam.range = BeamRange;
            _beam.color = BeamColor;
            _beam.shadows = LightShadows.None;
            _beam.intensity = 0f;
            // The beam starts disabled. Only Tick turns it on.
            _beam.enabled = false;

            BepInEx.Logging.ManualLogSource lg = MagiaRunicznaPlugin.Log;
            if (lg != null) lg.LogInfo("[Kraina 4177] biom: szczeliny – wiatr " + (_wind != null ? am.m_windAudio.name : "brak") + ", kapanie " + (_cave != null ? _cave.clip.name : "brak") + ", pogłos, smuga słońca");
        }

        private AudioSource Loop(AudioClip clip, AudioMixerGroup mixer, float pitch)
        {
            AudioSource s = _go.AddComponent<AudioSource>();
            s.clip = clip;
            s.loop = true;
            // A fully 2D source, so its position does not matter. Only Tick's volume shapes the
            // mix.
            s.spatialBlend = 0f;
            // Starting at zero avoids a burst of sound before the first Tick sets the real volume.
            s.volume = 0f;
            s.pitch = pitch;
            s.outputAudioMixerGroup = mixer;
            s.playOnAwake = false;
            s.Play();
            return s;
        }
    }
}
