// The game's stand-in: EnvMan (the time of day from the net time, the skip to morning when all sleep, the current environment and wind)
// and EnvSetup (one weather).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

[Serializable]
public class EnvSetup
{
    public string m_name = "";
    public bool m_default;
    public bool m_isWet, m_isFreezing, m_isFreezingAtNight, m_isCold, m_isColdAtNight = true, m_alwaysDark;
    public float m_fogDensityDay = 0.01f;
    public float m_windMin, m_windMax = 1f;
    public GameObject[] m_psystems = new GameObject[0];
    public float m_rainCloudAlpha;
    public AudioClip m_ambientLoop;
    public EnvSetup Clone() => (EnvSetup)MemberwiseClone();
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public long m_dayLengthSec = 1800L;
    public bool m_debugTimeOfDay;
    [Range(0f, 1f)] public float m_debugTime = 0.5f;
    public string m_debugEnv = "";
    public List<EnvSetup> m_environments = new List<EnvSetup>();
    public Light m_dirLight;
    public float m_windTransitionDuration = 5f;
    private string m_forceEnv = "";
    private EnvSetup m_currentEnv;
    private float m_smoothDayFraction;
    private Vector4 m_wind = new Vector4(0f, 0f, 1f, 0.5f);
    private Vector3 m_targetWindDir = new Vector3(0f, 0f, 1f);
    private float m_targetWindIntensity = 0.5f;
    private bool m_timeSkipping;
    private static readonly System.Random s_rng = new System.Random(7);

    private void Awake()
    {
        instance = this;
        if (m_environments.Count == 0)
        {
            // the world's weathers
            m_environments.Add(new EnvSetup { m_name = "Clear", m_default = true, m_windMin = 0.1f, m_windMax = 0.6f });
            m_environments.Add(new EnvSetup { m_name = "Misty", m_windMin = 0.1f, m_windMax = 0.3f, m_fogDensityDay = 0.05f });
            m_environments.Add(new EnvSetup { m_name = "Rain", m_isWet = true, m_windMin = 0.5f, m_windMax = 0.8f, m_rainCloudAlpha = 1f });
            m_environments.Add(new EnvSetup { m_name = "ThunderStorm", m_isWet = true, m_windMin = 0.8f, m_windMax = 1f, m_rainCloudAlpha = 1f, m_alwaysDark = true });
            m_environments.Add(new EnvSetup { m_name = "Snow", m_isFreezing = true, m_windMin = 0.2f, m_windMax = 0.5f });
            m_environments.Add(new EnvSetup { m_name = "Mistlands_thunder", m_isWet = true, m_windMin = 0.5f, m_windMax = 1f, m_alwaysDark = true });
            m_environments.Add(new EnvSetup { m_name = "Caves", m_isCold = true, m_windMin = 0f, m_windMax = 0f, m_alwaysDark = true });
        }
    }
    private void OnDestroy() { if (instance == this) instance = null; }

    private void Update()
    {
        m_smoothDayFraction = GetDayFraction();
        UpdateEnvironment(ZNet.Now, Heightmap.FindBiome(ZNet.instance != null ? ZNet.instance.GetReferencePosition() : Vector3.zero));
        UpdateWind(Time.deltaTime);
        UpdateSkip(Time.deltaTime);
    }
    // everyone sleeps: the time runs on to the next dawn, a day in 3 seconds, and then goes on as before
    private double m_skipTo;
    public void SkipToMorning() { double len = m_dayLengthSec; m_skipTo = (Math.Floor(ZNet.Now / len - 0.25) + 1.25) * len; m_timeSkipping = true; }
    private void UpdateSkip(float dt)
    {
        if (!m_timeSkipping || ZNet.instance == null) return;
        double t = Math.Min(m_skipTo, ZNet.Now + m_dayLengthSec * dt / 3.0);
        ZNet.instance.SetNetTime(t);
        if (t >= m_skipTo) m_timeSkipping = false;
    }
    /// <summary>
    /// The biome argument is never read in this stub. The weather comes only from the debug name,
    /// the forced name or a pick seeded by the time. About one draw in three takes one of the
    /// entries at index 1 to 3, which in the built-in list are Misty, Rain and ThunderStorm;
    /// otherwise the default is used. The game instead picks by weight among the environments
    /// listed for the biome.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateEnvironment(double sec, Heightmap.Biome biome)
    {
        string name = GetEnvironmentOverride();
        if (string.IsNullOrEmpty(name)) name = m_forceEnv;
        EnvSetup env = !string.IsNullOrEmpty(name) ? GetEnv(name) : null;
        if (env == null)
        {
            // the weather changes every 666 seconds, chosen by the time: mostly the default, else one of the next few
            var rng = new System.Random((int)(sec / 666.0));
            env = rng.Next(3) == 0 && m_environments.Count > 1 ? m_environments[1 + rng.Next(Mathf.Min(3, m_environments.Count - 1))] : GetDefaultEnv();
        }
        if (env != null && env != m_currentEnv) SetEnv(env, GetDayFraction(), false, false, false, Time.deltaTime);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private string GetEnvironmentOverride() => m_debugEnv;
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetEnv(EnvSetup env, float dayInt, bool isDay, bool isNight, bool isMorning, float dt)
    {
        // This stub only records the setup and draws a new wind strength between its minimum and
        // maximum. The day and time-of-day arguments and dt are ignored. The game's SetEnv also
        // drives the sun, fog, ambient light and the setup's particle systems.
        m_currentEnv = env;
        SetTargetWind(m_targetWindDir, Mathf.Lerp(env.m_windMin, env.m_windMax, (float)s_rng.NextDouble()));
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetTargetWind(Vector3 dir, float intensity) { m_targetWindDir = dir.normalized; m_targetWindIntensity = Mathf.Clamp01(intensity); }
    private void UpdateWind(float dt)
    {
        float k = Mathf.Clamp01(dt / Mathf.Max(0.01f, m_windTransitionDuration));
        Vector3 d = Vector3.Lerp(new Vector3(m_wind.x, m_wind.y, m_wind.z), m_targetWindDir, k).normalized;
        m_wind = new Vector4(d.x, d.y, d.z, Mathf.Lerp(m_wind.w, m_targetWindIntensity, k));
    }
    public void SetForceEnvironment(string env) { m_forceEnv = env ?? ""; if (!string.IsNullOrEmpty(m_forceEnv)) { var e = GetEnv(m_forceEnv); if (e != null) SetEnv(e, GetDayFraction(), false, false, false, 0f); } }
    public EnvSetup GetEnv(string name) { foreach (var e in m_environments) if (e.m_name == name) return e; return null; }
    public EnvSetup GetDefaultEnv() { foreach (var e in m_environments) if (e.m_default) return e; return m_environments.Count > 0 ? m_environments[0] : null; }
    public EnvSetup GetCurrentEnvironment() => m_currentEnv ?? GetDefaultEnv();

    // the day: 0 midnight, 0.25 dawn, 0.5 noon, 0.75 dusk
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetDayFraction() => m_debugTimeOfDay ? m_debugTime : (float)(ZNet.Now % m_dayLengthSec / m_dayLengthSec);
    public int GetDay() => GetDay(ZNet.Now);
    public int GetDay(double time) => (int)(time / m_dayLengthSec);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetCurrentDay() => GetDay();
    public bool IsTimeSkipping() => m_timeSkipping;
    public float GetWindIntensity() => m_wind.w;
    public Vector3 GetWindDir() => new Vector3(m_wind.x, m_wind.y, m_wind.z);
    public Vector3 GetWindForce() => GetWindDir() * m_wind.w;

    public static bool IsDay() { float f = instance != null ? instance.GetDayFraction() : 0.5f; return f >= 0.25f && f <= 0.75f; }
    public static bool IsNight() => !IsDay();
    public static bool IsDaylight() => IsDay() && (instance?.GetCurrentEnvironment() == null || !instance.GetCurrentEnvironment().m_alwaysDark);
    public static bool IsWet() => instance?.GetCurrentEnvironment()?.m_isWet == true;
    public static bool IsFreezing() { var e = instance?.GetCurrentEnvironment(); return e != null && (e.m_isFreezing || e.m_isFreezingAtNight && IsNight()); }
    public static bool IsCold() { var e = instance?.GetCurrentEnvironment(); return e != null && (e.m_isCold || e.m_isColdAtNight && IsNight()) && !IsFreezing(); }
}
