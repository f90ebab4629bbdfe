// The game's stand-in: WorldGenerator (a plain deterministic terrain and biome map from the world's
// seed), Heightmap (a zone's ground, with its collider on the terrain layer), TerrainOp, TerrainModifier, TerrainComp, ClutterSystem,
// WaterVolume, Floating, LiquidType.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Imitates the game's terrain with a noise map drawn from the seed: the biome and the ground
/// height come from Perlin layers offset by the seed, terrain operations become clamped height
/// deltas per one-metre cell plus a single paint mark, and the collider marches rays over that
/// height. Heightmaps, terrain records and water volumes sit in static lists that the lookups scan
/// in order. Unlike the game, every biome shares one land shape and smoothing is never applied.
/// </summary>
public class WorldGenerator
{
    public static WorldGenerator instance;
    private readonly World m_world;
    private readonly int m_seed;
    private readonly float m_offset0, m_offset1;

    public WorldGenerator(World world)
    {
        m_world = world; m_seed = world != null ? world.m_seed : 0;
        var rng = new System.Random(m_seed);
        m_offset0 = rng.Next(-10000, 10000); m_offset1 = rng.Next(-10000, 10000);
    }
    public static void Initialize(World world) { instance = new WorldGenerator(world); }
    public int GetSeed() => m_seed;

    // the biome by distance from the world's centre, broken up by noise
    public Heightmap.Biome GetBiome(Vector3 point) => GetBiome(point.x, point.z);
    public Heightmap.Biome GetBiome(float wx, float wy, float oceanLevel = 0.02f, bool waterAlwaysOcean = false)
    {
        float dist = Mathf.Sqrt(wx * wx + wy * wy);
        if (GetBaseHeight(wx, wy) < oceanLevel) return Heightmap.Biome.Ocean;
        if (wy > 10000f) return Heightmap.Biome.DeepNorth;
        if (wy < -10000f) return Heightmap.Biome.AshLands;
        float n = Mathf.PerlinNoise((m_offset0 + wx) * 0.001f, (m_offset1 + wy) * 0.001f);
        if (GetBaseHeight(wx, wy) > 0.4f) return Heightmap.Biome.Mountain;
        if (dist < 1000f) return Heightmap.Biome.Meadows;
        if (dist < 3000f) return n > 0.6f ? Heightmap.Biome.Swamp : Heightmap.Biome.BlackForest;
        if (dist < 6000f) return n > 0.5f ? Heightmap.Biome.Plains : Heightmap.Biome.BlackForest;
        return n > 0.5f ? Heightmap.Biome.Mistlands : Heightmap.Biome.Plains;
    }
    // 0 is the sea's bottom edge, 1 the highest peaks
    private float GetBaseHeight(float wx, float wy)
    {
        float dist = Mathf.Sqrt(wx * wx + wy * wy);
        if (dist > 10500f) return -0.2f;
        float h = Mathf.PerlinNoise((m_offset0 + wx) * 0.002f, (m_offset1 + wy) * 0.002f) * 0.5f
                + Mathf.PerlinNoise((m_offset1 + wx) * 0.008f, (m_offset0 + wy) * 0.008f) * 0.15f;
        return h - 0.1f;
    }
    // the ground's height is its biome's height (the biome's own shape of the land, plain here)
    public float GetHeight(float wx, float wy) => GetHeight(wx, wy, out _);
    public float GetHeight(float wx, float wy, out Color mask) => GetBiomeHeight(GetBiome(wx, wy), wx, wy, out mask);
    /// <summary>
    /// The biome argument is ignored and the mask is always black in this stub, unlike the game,
    /// which shapes the land and its vegetation mask per biome.
    /// </summary>
    public float GetBiomeHeight(Heightmap.Biome biome, float wx, float wy, out Color mask) { mask = Color.black; return PlainHeight(wx, wy); }
    public float GetBiomeHeight(Heightmap.Biome biome, float wx, float wy, out Color mask, bool preGeneration, bool noCache) { mask = Color.black; return PlainHeight(wx, wy); }
    private float PlainHeight(float wx, float wy) => Mathf.Max(GetBaseHeight(wx, wy), -0.15f) * 200f + (ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f) - 4f;
    public static float GetForestFactor(Vector3 pos) => Mathf.PerlinNoise(pos.x * 0.01f, pos.z * 0.01f) * 1.5f;
    public static float GetAshlandsOceanGradient(Vector3 pos) => Mathf.Clamp01((-pos.z - 10000f) / 500f);
}

public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512 }
    [Flags]
    public enum BiomeArea { Edge = 1, Median = 2, Everything = 3 }

    private static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();
    public int m_width = 64;
    public float m_scale = 1f;
    public bool m_isDistantLod;
    private readonly Dictionary<long, float> m_levelDelta = new Dictionary<long, float>();
    public const float c_maxLevelDepth = 8f;

    internal HeightmapBuilder.HMBuildData m_buildData;
    private void Awake() { s_heightmaps.Add(this); gameObject.layer = LayerMask.NameToLayer("terrain"); gameObject.AddComponent<HeightmapCollider>(); }
    private void Start() { Regenerate(); }
    private void OnDestroy() { s_heightmaps.Remove(this); }

    public static Heightmap FindHeightmap(Vector3 point)
    {
        foreach (var h in s_heightmaps) if (h != null && h.IsPointInside(point)) return h;
        return null;
    }
    public static void FindHeightmap(Vector3 point, float radius, List<Heightmap> heightmaps)
    {
        foreach (var h in s_heightmaps) if (h != null && h.IsPointInside(point, radius)) heightmaps.Add(h);
    }
    public bool IsPointInside(Vector3 point, float radius = 0f)
    {
        float half = m_width * m_scale * 0.5f;
        var p = transform.position;
        return point.x + radius >= p.x - half && point.x - radius <= p.x + half && point.z + radius >= p.z - half && point.z - radius <= p.z + half;
    }
    public static Biome FindBiome(Vector3 point) => WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(point) : Biome.Meadows;
    /// <summary>
    /// oceanLevel, waterAlwaysOcean and the heightmap itself are ignored here, so this only answers
    /// the generator's biome at the point, unlike the game, where these arguments change the
    /// answer.
    /// </summary>
    public Biome GetBiome(Vector3 point, float oceanLevel = 0.02f, bool waterAlwaysOcean = false) => FindBiome(point);
    public bool HaveBiome(Biome biome) => (FindBiome(transform.position) & biome) != 0;
    // the ground under a point: the world's terrain plus what terrain tools have changed here
    public static bool GetHeight(Vector3 point, out float height)
    {
        var h = FindHeightmap(point);
        if (h == null) { height = WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(point.x, point.z) : 0f; return false; }
        return h.GetWorldHeight(point, out height);
    }
    public static float GetHeight(Vector3 point) { GetHeight(point, out float h); return h; }
    public bool GetWorldHeight(Vector3 point, out float height)
    {
        height = (WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(point.x, point.z) : 0f) + GetLevelDelta(point);
        return IsPointInside(point);
    }
    private static long Cell(Vector3 p) => ((long)Mathf.FloorToInt(p.x) << 32) ^ (uint)Mathf.FloorToInt(p.z);
    internal float GetLevelDelta(Vector3 p) => m_levelDelta.TryGetValue(Cell(p), out var d) ? d : 0f;
    internal void AddLevelDelta(Vector3 center, float radius, float delta)
    {
        for (float x = center.x - radius; x <= center.x + radius; x += 1f)
            for (float z = center.z - radius; z <= center.z + radius; z += 1f)
            {
                var p = new Vector3(x, 0f, z);
                if (Utils.DistanceXZ(p, center) > radius) continue;
                long c = Cell(p);
                m_levelDelta[c] = Mathf.Clamp((m_levelDelta.TryGetValue(c, out var d) ? d : 0f) + delta, -c_maxLevelDepth, c_maxLevelDepth);
            }
    }
    public static bool AtMaxLevelDepth(Vector3 point)
    {
        var h = FindHeightmap(point);
        return h != null && h.GetLevelDelta(point) <= -c_maxLevelDepth;
    }
    // the paint under a point: dirt and cultivated ground as the terrain tools left them
    public Color GetPaintMask(Vector3 point)
    {
        var comp = TerrainComp.FindTerrainCompiler(point);
        if (comp == null || !comp.m_paint.TryGetValue(new Vector3(Mathf.Round(point.x), 0f, Mathf.Round(point.z)), out var t)) return Color.black;
        return t == TerrainModifier.PaintType.Dirt ? Color.red : t == TerrainModifier.PaintType.Cultivate ? Color.green : t == TerrainModifier.PaintType.Paved ? Color.blue : t == TerrainModifier.PaintType.DeepSnow ? Color.white : Color.black;
    }
    public float GetCultivationMask(Vector3 point) => GetPaintMask(point).g;
    /// <summary>
    /// Empty in this stub; in the game a poke marks the heightmap so that its mesh and collider are
    /// rebuilt.
    /// </summary>
    public void Poke(bool delayed) { }
    public void Regenerate() => m_buildData = HeightmapBuilder.instance.RequestTerrainSync(transform.position, m_width, m_scale, m_isDistantLod, WorldGenerator.instance);
}

// the ground's collider: the solid under the heightmap's own height at each point of its zone
internal class HeightmapCollider : MeshCollider
{
    private Heightmap m_hmap;
    private Bounds m_bounds;
    private Vector4 m_boundsKey = new Vector4(float.NaN, 0f, 0f, 0f);
    private Heightmap Map => m_hmap != null ? m_hmap : (m_hmap = GetComponent<Heightmap>());
    private float Half => Map.m_width * Map.m_scale * 0.5f;
    private bool Over(Vector3 p) { var c = transform.position; float h = Half; return Math.Abs(p.x - c.x) <= h && Math.Abs(p.z - c.z) <= h; }
    private float Height(Vector3 p) { Map.GetWorldHeight(p, out float h); return h; }
    private float Gap(Vector3 p, float inflate) => Over(p) ? p.y - inflate - Height(p) : float.MaxValue;
    // the zone's square, as high as its ground reaches (sampled, with room for what terrain tools change)
    internal override Bounds WorldBounds()
    {
        var c = transform.position; float half = Half;
        var key = new Vector4(c.x, c.y, c.z, half);
        if (key.Equals(m_boundsKey)) return m_bounds;
        float lo = float.MaxValue, hi = float.MinValue;
        for (float x = -half; x <= half; x += half / 4f)
            for (float z = -half; z <= half; z += half / 4f) { float h = Height(c + new Vector3(x, 0f, z)); lo = Math.Min(lo, h); hi = Math.Max(hi, h); }
        float room = Heightmap.c_maxLevelDepth + 10f;
        m_bounds = new Bounds(new Vector3(c.x, (lo + hi) * 0.5f, c.z), new Vector3(half * 2f, hi - lo + room * 2f, half * 2f));
        m_boundsKey = key;
        return m_bounds;
    }
    internal override Vector3 Closest(Vector3 p)
    {
        var c = transform.position; float half = Half;
        var q = new Vector3(Mathf.Clamp(p.x, c.x - half, c.x + half), p.y, Mathf.Clamp(p.z, c.z - half, c.z + half));
        float h = Height(q);
        return q == p && p.y <= h ? p : new Vector3(q.x, h, q.z);
    }
    // marched along the ray in steps that shrink as it nears the ground, then the crossing halved down
    internal override bool RayHit(Vector3 o, Vector3 d, float max, float inflate, out float t, out Vector3 n)
    {
        t = 0f; n = Vector3.zero;
        var b = WorldBounds();
        float s = 0f;
        if (!b.Contains(o) && (!b.IntersectRay(new Ray(o, d), out s) || s > max)) return false;
        float gap = Gap(o + d * s, inflate);
        if (gap <= 0f) return false;   // starts under the ground: no hit, as the engine's raycast
        float end = Math.Min(max, s + b.size.magnitude);
        while (s < end)
        {
            float next = Math.Min(end, s + Mathf.Clamp(gap * 0.5f, 0.25f, 4f)), g = Gap(o + d * next, inflate);
            if (g <= 0f)
            {
                for (int i = 0; i < 14; i++) { float m = (s + next) * 0.5f; if (Gap(o + d * m, inflate) > 0f) s = m; else next = m; }
                t = next; var p = o + d * t;
                n = new Vector3(Height(p - Vector3.right * 0.5f) - Height(p + Vector3.right * 0.5f), 1f, Height(p - Vector3.forward * 0.5f) - Height(p + Vector3.forward * 0.5f)).normalized;
                return true;
            }
            s = next; gap = g;
        }
        return false;
    }
}

// a change of the ground: raise, level, smooth, paint; applied to the heightmaps under it when placed
public class TerrainOp : MonoBehaviour
{
    [Serializable]
    public class Settings
    {
        public float m_levelOffset;
        public bool m_level;
        public float m_levelRadius = 2f;
        public bool m_square = true;
        public bool m_raise;
        public float m_raiseRadius = 2f, m_raisePower, m_raiseDelta;
        public bool m_smooth;
        public float m_smoothRadius = 2f, m_smoothPower = 3f;
        public bool m_paintCleared = true, m_paintHeightCheck;
        public TerrainModifier.PaintType m_paintType;
        public float m_paintRadius = 2f;
        public float m_paintStrength = 1f;
        // on the wire a terrain operation is its prefab's hash; the receiver finds the settings by it
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Settings Deserialize(ZPackage pkg)
        {
            // The game reads each setting from the package, but this stub reads only a hash, and a
            // hash found in neither ObjectDB nor ZNetScene gives null, which drops the whole
            // operation.
            int hash = pkg.ReadInt();
            if (ObjectDB.instance != null && ObjectDB.instance.TryGetTerrainOp(hash, out TerrainOp op)) return op.m_settings;
            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(hash) : null;
            var top = prefab != null ? prefab.GetComponent<TerrainOp>() : null;
            return top != null ? top.m_settings : null;
        }
        public float GetRadius() => Mathf.Max(m_levelRadius, m_raiseRadius, m_smoothRadius, m_paintRadius);
    }

    public static bool m_forceDisableTerrainOps;
    private static readonly System.Random s_rng = new System.Random(1);
    public Settings m_settings = new Settings();
    public EffectList m_onPlacedEffect = new EffectList();
    public GameObject m_spawnOnPlaced;
    public float m_chanceToSpawn = 1f;
    public int m_maxSpawned = 1;
    public bool m_spawnAtMaxLevelDepth = true;

    private void Awake()
    {
        if (m_forceDisableTerrainOps) return;
        var list = new List<Heightmap>();
        Heightmap.FindHeightmap(transform.position, m_settings.GetRadius(), list);
        foreach (var h in list)
        {
            var comp = TerrainComp.FindTerrainCompiler(transform.position) ?? h.GetComponent<TerrainComp>() ?? h.gameObject.AddComponent<TerrainComp>();
            comp.ApplyOperation(this);
        }
        m_onPlacedEffect.Create(transform.position, Quaternion.identity);
        if (m_spawnOnPlaced != null && s_rng.NextDouble() <= m_chanceToSpawn && (m_spawnAtMaxLevelDepth || !Heightmap.AtMaxLevelDepth(transform.position)))
            for (int i = 0; i < m_maxSpawned; i++) Instantiate(m_spawnOnPlaced, transform.position + Vector3.up * 0.5f, Quaternion.identity);
        Destroy(gameObject);
    }
}

public class TerrainModifier : MonoBehaviour
{
    public enum PaintType { Dirt, Cultivate, Paved, Reset, DeepSnow = 5 }
    private static readonly List<TerrainModifier> s_instances = new List<TerrainModifier>();
    public bool m_useTerrainCompiler, m_playerModifiction, m_square = true;
    public bool m_level, m_smooth, m_paintCleared = true, m_paintHeightCheck;
    public float m_levelOffset, m_smoothRadius = 2f, m_smoothPower = 3f;
    public PaintType m_paintType;
    public float m_paintRadius = 2f;
    private void Awake() { s_instances.Add(this); }
    private void OnDestroy() { s_instances.Remove(this); }
}

// a heightmap's record of the terrain operations done to it
public class TerrainComp : MonoBehaviour
{
    private static readonly List<TerrainComp> s_instances = new List<TerrainComp>();
    private Heightmap m_hmap;
    private ZNetView m_nview;
    public int m_operations;
    public readonly Dictionary<Vector3, TerrainModifier.PaintType> m_paint = new Dictionary<Vector3, TerrainModifier.PaintType>();

    private void Awake()
    {
        s_instances.Add(this); m_hmap = GetComponent<Heightmap>(); m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid()) m_nview.Register<ZPackage>("ApplyOperation", RPC_ApplyOperation);
    }
    private void OnDestroy() { s_instances.Remove(this); }
    public static TerrainComp FindTerrainCompiler(Vector3 pos)
    {
        foreach (var c in s_instances) if (c != null && c.m_hmap != null && c.m_hmap.IsPointInside(pos)) return c;
        return null;
    }
    // an operation reaches the heightmap as a package: where, and the settings
    public void ApplyOperation(TerrainOp modifier)
    {
        var pkg = new ZPackage();
        pkg.Write(modifier.transform.position);
        pkg.Write(Utils.GetPrefabName(modifier.gameObject).GetStableHashCode());
        if (m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC("ApplyOperation", pkg);
        else RPC_ApplyOperation(0L, new ZPackage(pkg.GetArray()));
    }
    private void RPC_ApplyOperation(long sender, ZPackage pkg)
    {
        Vector3 p = pkg.ReadVector3();
        var s = TerrainOp.Settings.Deserialize(pkg);
        if (s == null) return;
        if (m_hmap == null) m_hmap = GetComponent<Heightmap>();
        if (m_hmap != null)
        {
            // Unlike the game, which edits per-vertex heights, this stub adds one delta to each
            // whole-metre cell in the radius, ignoring m_square, m_smooth and m_raisePower. For
            // example, levelling at y 35 over ground at 33 with offset 0 adds +2 to every cell,
            // clamped to ±8.
            if (s.m_level) { m_hmap.GetWorldHeight(p, out float now); m_hmap.AddLevelDelta(p, s.m_levelRadius, p.y + s.m_levelOffset - now); }
            if (s.m_raise) m_hmap.AddLevelDelta(p, s.m_raiseRadius, s.m_raiseDelta);
        }
        // Paint goes on one rounded point, whatever m_paintRadius, m_paintCleared and
        // m_paintStrength say, where the game paints the whole radius. It is written for every
        // operation, so an op that only levels still leaves its default type, Dirt.
        m_paint[new Vector3(Mathf.Round(p.x), 0f, Mathf.Round(p.z))] = s.m_paintType;
        m_operations++;
    }
    public bool IsOwner() => m_nview == null || m_nview.IsOwner();
}

public class ClutterSystem : MonoBehaviour
{
    [Serializable]
    public class Clutter
    {
        public string m_name = "";
        public bool m_enabled = true;
        public Heightmap.Biome m_biome;
        public GameObject m_prefab;
        public int m_amount = 80;
        public float m_scaleMin = 1f, m_scaleMax = 1f;
        public bool m_onUncleared = true, m_onCleared;
        public bool m_instanced, m_snapToWater, m_terrainTilt, m_inForest;
        public float m_minTilt, m_maxTilt = 18f, m_minAlt = -1000f, m_maxAlt = 1000f, m_randomOffset;
        public float m_fractalScale, m_fractalOffset, m_fractalTresholdMin, m_fractalTresholdMax = 1f;
    }
    public static ClutterSystem instance;
    public List<Clutter> m_clutter = new List<Clutter>();
    public float m_distance = 40f;
    public int m_grassResets;
    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }
    /// <summary>
    /// Only counts the call here; the game regenerates the grass inside the radius.
    /// </summary>
    public void ResetGrass(Vector3 center, float radius) { m_grassResets++; }
    /// <summary>
    /// Empty here, unlike the game, which removes all spawned clutter.
    /// </summary>
    public void ClearAll() { }
}

[Flags]
public enum LiquidType { Water = 0, Tar = 1, All = 10 }

// a body of water: its surface with the waves
public class WaterVolume : MonoBehaviour
{
    private static readonly List<WaterVolume> s_instances = new List<WaterVolume>();
    public static List<WaterVolume> Instances => s_instances;
    public float m_surfaceOffset;
    public MeshRenderer m_waterSurface;
    private void Awake() { s_instances.Add(this); }
    private void OnDestroy() { s_instances.Remove(this); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetWaterSurface(Vector3 point, float waveFactor = 1f)
    {
        float level = (ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f) + m_surfaceOffset;
        float t = (float)ZNet.Now;
        float wind = EnvMan.instance != null ? EnvMan.instance.GetWindIntensity() : 0.5f;
        // A single sine-cosine swell scaled by wind, not the game's wave model. With wind 0.5 and
        // waveFactor 1, the surface moves at most 0.25 above or below the level.
        return level + Mathf.Sin(point.x * 0.1f + t) * Mathf.Cos(point.z * 0.1f + t * 0.7f) * 0.5f * wind * waveFactor;
    }
}

// floats on the water; the static helpers answer the liquid level at a point
public class Floating : MonoBehaviour
{
    public static float GetLiquidLevel(Vector3 p, float waveFactor = 1f, LiquidType type = LiquidType.All)
    {
        if (type == LiquidType.Tar) return -10000f;
        foreach (var w in WaterVolume.Instances) if (w != null) return w.GetWaterSurface(p, waveFactor);
        return ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
    }
    public static float GetWaterLevel(Vector3 p, ref WaterVolume previousAndOut)
    {
        if (previousAndOut == null) foreach (var w in WaterVolume.Instances) if (w != null) { previousAndOut = w; break; }
        return previousAndOut != null ? previousAndOut.GetWaterSurface(p) : GetLiquidLevel(p);
    }
}
