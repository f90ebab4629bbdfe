// The game's stand-in: Smoke and SmokeSpawner (smoke puffs rising from fires, fading out),
// TimedDestruction, InstanceRenderer (drawn instances of a mesh: held as data), HeightmapBuilder (the
// heights of a heightmap from the world generator), Watermap (the sea's level), PlayerStatType, and
// the SoftReferenceableAssets namespace.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Smoke : MonoBehaviour
{
    private static readonly List<Smoke> s_smoke = new List<Smoke>();
    public float m_ttl = 10f;
    public float m_fadetime = 3f;
    public Vector3 m_vel = Vector3.up;
    private float m_time;
    private bool m_fadeOut;
    private float m_fadeTimer;

    private void Awake() { s_smoke.Add(this); }
    private void OnDestroy() { s_smoke.Remove(this); }
    private void Update()
    {
        m_time += Time.deltaTime;
        transform.position += m_vel * Time.deltaTime;
        if (!m_fadeOut && m_time > m_ttl) StartFadeOut();
        if (m_fadeOut && (m_fadeTimer += Time.deltaTime) >= m_fadetime) Destroy(gameObject);
    }
    public void StartFadeOut() { if (m_fadeOut) return; m_fadeOut = true; m_fadeTimer = 0f; }
}

public class SmokeSpawner : MonoBehaviour
{
    public GameObject m_smokePrefab;
    public float m_interval = 0.5f;
    private float m_time;
    private void Update()
    {
        m_time += Time.deltaTime;
        if (m_time < m_interval || m_smokePrefab == null) return;
        m_time = 0f;
        Instantiate(m_smokePrefab, transform.position, Quaternion.identity);
    }
}

// takes its object away after a time
public class TimedDestruction : MonoBehaviour
{
    public float m_timeout = 1f;
    public bool m_triggerOnAwake;
    public bool m_forceTakeOwnershipAndDestroy;
    private ZNetView m_nview;
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_triggerOnAwake) Trigger();
    }
    public void Trigger() => Invoke(nameof(DestroyNow), m_timeout);
    public void Trigger(float timeout) => Invoke(nameof(DestroyNow), timeout);
    private void DestroyNow()
    {
        if (m_nview != null && m_nview.IsValid())
        {
            if (!m_nview.IsOwner() && !m_forceTakeOwnershipAndDestroy) return;
            m_nview.ClaimOwnership();
            ZNetScene.instance.Destroy(gameObject);
        }
        else Destroy(gameObject);
    }
}

public class InstanceRenderer : MonoBehaviour
{
    public Material m_material;
    private readonly List<Vector3> m_instances = new List<Vector3>();
    public void AddInstance(Vector3 pos) => m_instances.Add(pos);
    public void Clear() => m_instances.Clear();
}

// a heightmap's heights, computed from the world generator
public class HeightmapBuilder
{
    public class HMBuildData
    {
        public Vector3 m_center;
        public int m_width;
        public float m_scale;
        public List<float> m_baseHeights = new List<float>();
        public bool m_done;
    }
    private static HeightmapBuilder s_instance;
    public static HeightmapBuilder instance => s_instance ?? (s_instance = new HeightmapBuilder());

    [MethodImpl(MethodImplOptions.NoInlining)]
    public HMBuildData RequestTerrainSync(Vector3 center, int width, float scale, bool distantLod, WorldGenerator worldGen)
    {
        var data = new HMBuildData { m_center = center, m_width = width, m_scale = scale };
        int n = width + 1;
        float half = width * scale * 0.5f;
        for (int y = 0; y < n; y++)
            for (int x = 0; x < n; x++)
                data.m_baseHeights.Add(worldGen != null ? worldGen.GetHeight(center.x - half + x * scale, center.z - half + y * scale) : 0f);
        data.m_done = true;
        return data;
    }
}

// the height of the water, for what the rivers and the sea decide
public static class Watermap
{
    public static class Place
    {
        public const double Sea = 30.0;
    }
}

public enum PlayerStatType
{
    Builds = 2,
    Sleep = 21, Tree = 26,
    Logs = 34, TreasureContainers = 42,
}

namespace SoftReferenceableAssets
{
    // the game's assets loaded by reference: here every asset is already at hand
    public static class Runtime
    {
        public static bool Loaded => true;
    }

    // a reference to an asset that is loaded when asked for: here it is held from the start
    public struct SoftReference<T> where T : UnityEngine.Object
    {
        public T Asset;
        public SoftReference(T asset) { Asset = asset; }
        public void Load() { }
        public void Release() { }
    }
}
