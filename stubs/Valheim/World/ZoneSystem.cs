// The game's stand-in: ZoneSystem (the world in 64 m zones made around the player: each zone gets its
// Heightmap, and once its vegetation and locations; global keys; ground and water heights), the
// location types, GlobalKeys.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public enum GlobalKeys
{
    Fire = 11, WorldLevel = 13, NoBuildCost = 15,
    NoWorkbench = 17, NoPortals = 18, defeated_eikthyr = 25,
    defeated_gdking = 26, defeated_bonemass = 27, defeated_dragon = 28, defeated_goblinking = 29, defeated_queen = 30, defeated_fader = 31, Count = 32
}

public class ZoneSystem : MonoBehaviour
{
    public enum SpawnMode { Full, Ghost = 2 }

    [Serializable]
    public class ZoneVegetation
    {
        public string m_name = "veg";
        public bool m_forcePlacement, m_blockCheck = true;
        public float m_groupRadius;
        public GameObject m_prefab;
        public bool m_enable = true;
        public float m_min, m_max = 10f;
        public float m_scaleMin = 1f, m_scaleMax = 1f;
        public Heightmap.Biome m_biome;
        public Heightmap.BiomeArea m_biomeArea = Heightmap.BiomeArea.Everything;
        public float m_minAltitude = -1000f, m_maxAltitude = 1000f;
        public float m_maxTilt = 90f;
        public float m_groundOffset;
        public int m_groupSizeMin = 1, m_groupSizeMax = 1;
        public bool m_inForest;
        public float m_forestTresholdMin, m_forestTresholdMax = 1f;
        public ZoneVegetation Clone() => (ZoneVegetation)MemberwiseClone();
    }

    [Serializable]
    public class ZoneLocation
    {
        public bool m_enable = true;
        public string m_prefabName = "";
        public SoftReferenceableAssets.SoftReference<GameObject> m_prefab;
        public Heightmap.Biome m_biome;
        public string m_group = "";
        public bool m_iconAlways, m_iconPlaced;
        public float m_exteriorRadius = 10f, m_interiorRadius;
        public int m_quantity;
        public ZoneLocation Clone() => (ZoneLocation)MemberwiseClone();
    }

    public struct LocationInstance
    {
        public ZoneLocation m_location;
        public Vector3 m_position;
        public bool m_placed;
    }

    public class ClearArea
    {
        public Vector3 m_center;
        public float m_radius;
        public ClearArea(Vector3 p, float r) { m_center = p; m_radius = r; }
    }

    public static ZoneSystem instance;
    public float m_zoneSize = 64f;
    public int m_activeArea = 2;
    public int m_activeDistantArea = 4;
    public float m_waterLevel = 30f;
    public List<ZoneVegetation> m_vegetation = new List<ZoneVegetation>();
    public List<ZoneLocation> m_locations = new List<ZoneLocation>();
    public Dictionary<Vector2s, LocationInstance> m_locationInstances = new Dictionary<Vector2s, LocationInstance>();
    private readonly HashSet<Vector2s> m_generatedZones = new HashSet<Vector2s>();
    private readonly Dictionary<Vector2s, GameObject> m_zones = new Dictionary<Vector2s, GameObject>();
    private readonly Dictionary<string, string> m_globalKeysValues = new Dictionary<string, string>();
    public HashSet<string> m_globalKeys = new HashSet<string>();
    public HashSet<GlobalKeys> m_globalKeysEnums = new HashSet<GlobalKeys>();
    private static int m_solidRayMask = ~0;
    public Action<Vector2s, GameObject> m_onZoneLoaded;

    private void Awake()
    {
        instance = this;
        var pkg = ZNet.instance?.TakeZoneData();
        if (pkg != null) Load(pkg);
    }
    internal void Save(ZPackage pkg)
    {
        pkg.Write(m_generatedZones.Count);
        foreach (var z in m_generatedZones) pkg.Write(z);
        pkg.Write(m_globalKeysValues.Count);
        foreach (var kv in m_globalKeysValues) pkg.Write(kv.Value.Length > 0 ? kv.Key + " " + kv.Value : kv.Key);
    }
    private void Load(ZPackage pkg)
    {
        try
        {
            int n = pkg.ReadInt(); for (int i = 0; i < n; i++) m_generatedZones.Add(pkg.ReadVector2s());
            n = pkg.ReadInt(); for (int i = 0; i < n; i++) SetGlobalKey(pkg.ReadString());
        }
        catch (Exception e) { ZLog.LogWarning("Loading the zones failed: " + e.Message); }
    }
    private void OnDestroy() { if (instance == this) instance = null; }

    // zones come into being around the player
    private void Update()
    {
        if (ZNet.instance == null) return;
        var center = GetZone(ZNet.instance.GetReferencePosition());
        for (int y = center.y - m_activeArea; y <= center.y + m_activeArea; y++)
            for (int x = center.x - m_activeArea; x <= center.x + m_activeArea; x++)
            {
                var id = new Vector2s(x, y);
                if (m_zones.ContainsKey(id)) continue;
                SpawnZone(id, SpawnMode.Full, out _);
            }
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool SpawnZone(Vector2s zoneID, SpawnMode mode, out GameObject root)
    {
        Vector3 pos = GetZonePos(zoneID);
        root = new GameObject("Zone " + zoneID.x + "," + zoneID.y);
        root.transform.position = pos;
        var hmap = root.AddComponent<Heightmap>();
        hmap.m_width = (int)m_zoneSize;
        m_zones[zoneID] = root;
        if (!IsZoneGenerated(zoneID))
        {
            var spawned = new List<GameObject>();
            var clear = new List<ClearArea>();
            PlaceLocations(zoneID, pos, root.transform, hmap, clear, mode, spawned);
            PlaceVegetation(zoneID, pos, hmap, clear, mode, spawned);
            SetZoneGenerated(zoneID);
        }
        m_onZoneLoaded?.Invoke(zoneID, root);
        return true;
    }
    private void PlaceLocations(Vector2s zoneID, Vector3 zoneCenterPos, Transform parent, Heightmap hmap, List<ClearArea> clearAreas, SpawnMode mode, List<GameObject> spawnedObjects)
    {
        if (!m_locationInstances.TryGetValue(zoneID, out var li) || li.m_placed || li.m_location?.m_prefab.Asset == null) return;
        var p = li.m_position; p.y = GetGroundHeight(p);
        spawnedObjects.Add(Instantiate(li.m_location.m_prefab.Asset, p, Quaternion.identity));
        li.m_placed = true; m_locationInstances[zoneID] = li;
        clearAreas.Add(new ClearArea(p, li.m_location.m_exteriorRadius));
    }
    // the zone's vegetation: each kind, as many as its count asks, at places the world's seed decides
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void PlaceVegetation(Vector2s zoneID, Vector3 zoneCenterPos, Heightmap hmap, List<ClearArea> clearAreas, SpawnMode mode, List<GameObject> spawnedObjects)
    {
        int seed = (WorldGenerator.instance != null ? WorldGenerator.instance.GetSeed() : 0) ^ (zoneID.x * 4271 + zoneID.y * 9187);
        var rng = new System.Random(seed);
        foreach (var veg in m_vegetation)
        {
            if (!veg.m_enable || veg.m_prefab == null) continue;
            int count = (int)Math.Floor(veg.m_min + rng.NextDouble() * (veg.m_max - veg.m_min));
            for (int i = 0; i < count; i++)
            {
                float half = m_zoneSize / 2f;
                var p = new Vector3(zoneCenterPos.x + (float)(rng.NextDouble() * 2 - 1) * half, 0f, zoneCenterPos.z + (float)(rng.NextDouble() * 2 - 1) * half);
                if (veg.m_biome != Heightmap.Biome.None && (WorldGenerator.instance.GetBiome(p) & veg.m_biome) == 0) continue;
                if (veg.m_inForest) { float f = WorldGenerator.GetForestFactor(p); if (f < veg.m_forestTresholdMin || f > veg.m_forestTresholdMax) continue; }
                bool cleared = false; foreach (var c in clearAreas) if (Utils.DistanceXZ(c.m_center, p) < c.m_radius) cleared = true;
                if (cleared) continue;
                p.y = GetGroundHeight(p) + veg.m_groundOffset;
                if (p.y < veg.m_minAltitude + m_waterLevel || p.y > veg.m_maxAltitude + m_waterLevel) continue;
                var go = Instantiate(veg.m_prefab, p, Quaternion.Euler(0f, (float)rng.NextDouble() * 360f, 0f));
                float s = veg.m_scaleMin + (float)rng.NextDouble() * (veg.m_scaleMax - veg.m_scaleMin);
                go.transform.localScale = new Vector3(s, s, s);
                spawnedObjects.Add(go);
            }
        }
    }

    public static Vector2s GetZone(Vector3 point)
    {
        float size = instance != null ? instance.m_zoneSize : 64f;
        return new Vector2s(Mathf.FloorToInt((point.x + size / 2f) / size), Mathf.FloorToInt((point.z + size / 2f) / size));
    }
    public static Vector3 GetZonePos(Vector2s id)
    {
        float size = instance != null ? instance.m_zoneSize : 64f;
        return new Vector3(id.x * size, 0f, id.y * size);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsZoneGenerated(Vector2s zoneID) => m_generatedZones.Contains(zoneID);
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetZoneGenerated(Vector2s zoneID) => m_generatedZones.Add(zoneID);
    public bool IsZoneLoaded(Vector3 point) => IsZoneLoaded(GetZone(point));
    public bool IsZoneLoaded(Vector2s zoneID) => m_zones.ContainsKey(zoneID);
    // Sectors (zones) are numbered row by row over ±SectorReach; outside that there is none.
    internal const int SectorReach = 200, SectorWidth = 2 * SectorReach + 1;
    public static (uint Sector, bool Inside) SectorToIndex(int x, int y)
    {
        bool inside = x >= -SectorReach && x <= SectorReach && y >= -SectorReach && y <= SectorReach;
        return (inside ? (uint)((y + SectorReach) * SectorWidth + x + SectorReach) : uint.MaxValue, inside);
    }

    // heights: the terrain of the WorldGenerator, raised by whatever solid stands on it
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetGroundHeight(Vector3 p) => Heightmap.GetHeight(p);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool GetGroundHeight(Vector3 p, out float height) { height = GetGroundHeight(p); return IsZoneLoaded(p); }
    public float GetSolidHeight(Vector3 p) { GetSolidHeight(p, out float h, 1000); return h; }
    /// <summary>
    /// sourceLayer is unused and the ray takes no layer mask, so any collider can raise the height;
    /// the game casts against its solid-layer mask.
    /// </summary>
    public bool GetSolidHeight(Vector3 p, out float height, int sourceLayer = 1000)
    {
        height = GetGroundHeight(p);
        if (Physics.Raycast(new Vector3(p.x, height + 1000f, p.z), Vector3.down, out RaycastHit hit, 2000f) && hit.point.y > height) height = hit.point.y;
        return true;
    }
    /// <summary>
    /// radius and ignore are dropped here; the game casts a sphere of that radius and skips hits on
    /// colliders under ignore.
    /// </summary>
    public bool GetSolidHeight(Vector3 p, float radius, out float height, Transform ignore) => GetSolidHeight(p, out height);
    public bool FindFloor(Vector3 p, out float height)
    {
        height = GetGroundHeight(p);
        if (Physics.Raycast(p + Vector3.up, Vector3.down, out RaycastHit hit, 1000f) && hit.point.y > height) height = hit.point.y;
        return true;
    }
    /// <summary>
    /// Lava here is any AshLands ground more than 40 m above the water level, and defaultTrue is
    /// unused; the game reads lava from the heightmap at the point.
    /// </summary>
    public bool IsLava(Vector3 position, bool defaultTrue = false) => WorldGenerator.instance != null && WorldGenerator.instance.GetBiome(position) == Heightmap.Biome.AshLands && GetGroundHeight(position) > m_waterLevel + 40f;

    // global keys, with an optional value ("key value")
    public void SetGlobalKey(string name)
    {
        string lower = name.ToLowerInvariant();
        int sp = lower.IndexOf(' ');
        string key = sp < 0 ? lower : lower.Substring(0, sp);
        m_globalKeysValues[key] = sp < 0 ? "" : name.Substring(sp + 1);
        m_globalKeys.Add(key);
        if (Enum.TryParse(key, true, out GlobalKeys gk)) m_globalKeysEnums.Add(gk);
    }
    public bool GetGlobalKey(string name) => m_globalKeysValues.ContainsKey(name.ToLowerInvariant());
    public bool GetGlobalKey(string name, out string value) => m_globalKeysValues.TryGetValue(name.ToLowerInvariant(), out value);
    public bool GetGlobalKey(GlobalKeys key) => GetGlobalKey(key.ToString());
    public void RemoveGlobalKey(string name)
    {
        string key = name.ToLowerInvariant();
        m_globalKeysValues.Remove(key); m_globalKeys.Remove(key);
        if (Enum.TryParse(key, true, out GlobalKeys gk)) m_globalKeysEnums.Remove(gk);
    }

    // locations
    public bool ZoneHasLocation(Vector3 point) => m_locationInstances.ContainsKey(GetZone(point));
    // the map's location icons: where each placed location with an icon stands
    public void GetLocationIcons(Dictionary<Vector3, string> icons)
    {
        foreach (var li in m_locationInstances.Values)
            if (li.m_location != null && (li.m_location.m_iconAlways || li.m_location.m_iconPlaced && li.m_placed)) icons[li.m_position] = li.m_location.m_prefabName;
    }
    /// <summary>
    /// biomeArea is always Median here; the game reads the biome area from the heightmap at the
    /// point.
    /// </summary>
    public void GetGroundData(ref Vector3 p, out Vector3 normal, out Heightmap.Biome biome, out Heightmap.BiomeArea biomeArea, out Heightmap hmap)
    {
        hmap = Heightmap.FindHeightmap(p);
        p.y = GetGroundHeight(p);
        float hx = GetGroundHeight(p + Vector3.right), hz = GetGroundHeight(p + Vector3.forward);
        normal = new Vector3(p.y - hx, 1f, p.y - hz).normalized;
        biome = WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(p) : Heightmap.Biome.Meadows;
        biomeArea = Heightmap.BiomeArea.Median;
    }
    // the world's other locations, laid out as the world is made: each kind in as many zones of its
    // biomes as its quantity asks, on dry ground, at places the world's seed decides
    internal void GenerateLocations()
    {
        var rng = new System.Random(WorldGenerator.instance.GetSeed());
        int reach = (int)(10000f / m_zoneSize);
        foreach (var l in m_locations)
            for (int tries = 0, placed = 0; l.m_enable && placed < l.m_quantity && tries < l.m_quantity * 200; tries++)
            {
                var zone = new Vector2s(rng.Next(-reach, reach + 1), rng.Next(-reach, reach + 1));
                var p = GetZonePos(zone) + new Vector3((float)(rng.NextDouble() - 0.5) * m_zoneSize * 0.5f, 0f, (float)(rng.NextDouble() - 0.5) * m_zoneSize * 0.5f);
                if (m_locationInstances.ContainsKey(zone) || (WorldGenerator.instance.GetBiome(p) & l.m_biome) == 0 || GetGroundHeight(p) < m_waterLevel + 1f) continue;
                m_locationInstances[zone] = new LocationInstance { m_location = l, m_position = p, m_placed = IsZoneGenerated(zone) };
                placed++;
            }
    }
    // the start location stands at the world's centre
    internal void PlaceStartLocation(ZoneLocation location)
    {
        var zone = GetZone(Vector3.zero);
        m_locationInstances[zone] = new LocationInstance { m_location = location, m_position = Vector3.zero, m_placed = IsZoneGenerated(zone) };
    }
}

// a place in the world: while it stands, nothing may be built inside it unless it allows
public class Location : MonoBehaviour
{
    private static readonly List<Location> s_allLocations = new List<Location>();
    public float m_exteriorRadius = 20f;
    public bool m_noBuild = true;

    private void Awake() { s_allLocations.Add(this); }
    private void OnDestroy() { s_allLocations.Remove(this); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsInsideNoBuildLocation(Vector3 point)
    {
        foreach (var l in s_allLocations) if (l.m_noBuild && l.IsInside(point, 0f)) return true;
        return false;
    }
    public static Location GetLocation(Vector3 point, bool checkDungeons = true)
    {
        foreach (var l in s_allLocations) if (l.IsInside(point, 0f)) return l;
        return null;
    }
    public bool IsInside(Vector3 point, float radius, bool buildCheck = false) => Utils.DistanceXZ(transform.position, point) < m_exteriorRadius + radius;
}
