// The game's stand-in: DropTable (what a thing drops), SpawnSystem (creatures appearing around the
// player from its spawn lists), ZSyncAnimation, ZSyncTransform.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

[Serializable]
public class DropTable
{
    [Serializable]
    public struct DropData
    {
        public GameObject m_item;
        public int m_stackMin, m_stackMax;
        public float m_weight;
    }
    public List<DropData> m_drops = new List<DropData>();
    public int m_dropMin = 1, m_dropMax = 1;
    public float m_dropChance = 1f;
    public bool m_oneOfEach;
    /// <summary>
    /// One generator with a fixed seed serves every table in this stub, so the same order of calls
    /// gives the same drops in each run. The game draws from Unity's random instead.
    /// </summary>
    private static readonly System.Random s_rng = new System.Random(3);

    public DropTable Clone() { var c = (DropTable)MemberwiseClone(); c.m_drops = new List<DropData>(m_drops); return c; }
    // the items to drop: by chance, then a weighted pick per drop, each in a stack of its size
    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<GameObject> GetDropList() => GetDropList(m_dropMin + s_rng.Next(Math.Max(1, m_dropMax - m_dropMin + 1)));
    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<GameObject> GetDropList(int amount)
    {
        var list = new List<GameObject>();
        if (m_drops.Count == 0 || s_rng.NextDouble() > m_dropChance) return list;
        var pool = new List<DropData>(m_drops);
        for (int i = 0; i < amount && pool.Count > 0; i++)
        {
            var d = Pick(pool);
            int n = d.m_stackMin + s_rng.Next(Math.Max(1, d.m_stackMax - d.m_stackMin + 1));
            for (int k = 0; k < n; k++) list.Add(d.m_item);
            if (m_oneOfEach) pool.Remove(d);
        }
        return list;
    }
    private static DropData Pick(List<DropData> pool)
    {
        float total = 0f; foreach (var d in pool) total += Math.Max(d.m_weight, 0f);
        float r = (float)s_rng.NextDouble() * total;
        foreach (var d in pool) { r -= Math.Max(d.m_weight, 0f); if (r <= 0f) return d; }
        return pool[pool.Count - 1];
    }
}

public class SpawnSystemList : MonoBehaviour
{
    public List<SpawnSystem.SpawnData> m_spawners = new List<SpawnSystem.SpawnData>();
}

public class SpawnSystem : MonoBehaviour
{
    [Serializable]
    public class SpawnData
    {
        public string m_name = "";
        public bool m_enabled = true;
        public GameObject m_prefab;
        public Heightmap.Biome m_biome;
        public int m_maxSpawned = 1;
        public float m_spawnInterval = 4f;
        public float m_spawnChance = 100f;
        public string m_requiredGlobalKey = "";
        public bool m_spawnAtNight = true, m_spawnAtDay = true;
        public float m_minAltitude = -1000f, m_maxAltitude = 1000f;
        public float m_groundOffset = 0.5f;
        public int m_maxLevel = 1;
        public SpawnData Clone() => (SpawnData)MemberwiseClone();
    }
    public List<SpawnSystemList> m_spawnLists = new List<SpawnSystemList>();
    private readonly Dictionary<SpawnData, float> m_lastSpawn = new Dictionary<SpawnData, float>();
    private readonly List<GameObject> m_spawned = new List<GameObject>();
    private static readonly System.Random s_rng = new System.Random(5);

    private void Update()
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
        var center = ZNet.instance.GetReferencePosition();
        m_spawned.RemoveAll(g => g == null);
        foreach (var list in m_spawnLists)
        {
            if (list == null) continue;
            foreach (var s in list.m_spawners)
            {
                if (!s.m_enabled || s.m_prefab == null) continue;
                if (m_lastSpawn.TryGetValue(s, out var last) && Time.time - last < s.m_spawnInterval) continue;
                m_lastSpawn[s] = Time.time;
                if (EnvMan.IsNight() ? !s.m_spawnAtNight : !s.m_spawnAtDay) continue;
                if (!string.IsNullOrEmpty(s.m_requiredGlobalKey) && ZoneSystem.instance != null && !ZoneSystem.instance.GetGlobalKey(s.m_requiredGlobalKey)) continue;
                if (s_rng.NextDouble() * 100.0 > s.m_spawnChance) continue;
                int have = 0; foreach (var g in m_spawned) if (Utils.GetPrefabName(g) == s.m_prefab.name) have++;
                if (have >= s.m_maxSpawned) continue;
                float ang = (float)(s_rng.NextDouble() * Math.PI * 2.0), dist = 40f + (float)s_rng.NextDouble() * 40f;
                var p = center + new Vector3(Mathf.Cos(ang) * dist, 0f, Mathf.Sin(ang) * dist);
                if (s.m_biome != Heightmap.Biome.None && (Heightmap.FindBiome(p) & s.m_biome) == 0) continue;
                if (!IsSpawnPointGood(s, ref p)) continue;
                Spawn(s, p, false);
            }
        }
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool IsSpawnPointGood(SpawnData spawn, ref Vector3 spawnPoint)
    {
        if (ZoneSystem.instance == null) return false;
        spawnPoint.y = ZoneSystem.instance.GetGroundHeight(spawnPoint);
        float alt = spawnPoint.y - ZoneSystem.instance.m_waterLevel;
        return alt >= spawn.m_minAltitude && alt <= spawn.m_maxAltitude;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Spawn(SpawnData critter, Vector3 spawnPoint, bool eventSpawner)
    {
        var go = Instantiate(critter.m_prefab, spawnPoint + Vector3.up * critter.m_groundOffset, Quaternion.Euler(0f, (float)s_rng.NextDouble() * 360f, 0f));
        m_spawned.Add(go);
    }
}

// the animator's state, shared through the ZDO
public class ZSyncAnimation : MonoBehaviour
{
    /// <summary>
    /// In this stub the values only land in this dictionary: no Animator and no ZDO is touched, and
    /// m_speed is stored but never read. The game's class passes the values to the object's
    /// animator.
    /// </summary>
    private readonly Dictionary<int, object> m_params = new Dictionary<int, object>();
    private float m_speed = 1f;
    public static int GetHash(string name) => name.GetStableHashCode();
    public void SetTrigger(string name) => m_params[GetHash(name)] = true;
    public void SetTrigger(int hash) => m_params[hash] = true;
    public void SetBool(string name, bool value) => m_params[GetHash(name)] = value;
    public void SetBool(int hash, bool value) => m_params[hash] = value;
    public void SetFloat(string name, float value) => m_params[GetHash(name)] = value;
    public void SetFloat(int hash, float value) => m_params[hash] = value;
    public void SetInt(string name, int value) => m_params[GetHash(name)] = value;
    public void SetInt(int hash, int value) => m_params[hash] = value;
    public float GetFloat(int hash) => m_params.TryGetValue(hash, out var v) && v is float f ? f : 0f;
    public int GetInt(int hash) => m_params.TryGetValue(hash, out var v) && v is int i ? i : 0;
    public void SetSpeed(float speed) => m_speed = speed;
}

// keeps the ZDO's position and rotation with the object's (the owner writes, others follow)
public class ZSyncTransform : MonoBehaviour
{
    public bool m_syncPosition = true, m_syncRotation = true, m_syncScale;
    private ZNetView m_nview;
    private void Awake() { m_nview = GetComponent<ZNetView>(); }
    private void LateUpdate()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        var zdo = m_nview.GetZDO();
        if (m_nview.IsOwner())
        {
            if (m_syncPosition && zdo.GetPosition() != transform.position) zdo.SetPosition(transform.position);
            if (m_syncRotation && zdo.GetRotation() != transform.rotation) zdo.SetRotation(transform.rotation);
        }
        else
        {
            // Non-owners snap straight to the ZDO's position and rotation every frame, and
            // m_syncScale is never read. The game's class smooths this movement.
            if (m_syncPosition) transform.position = zdo.GetPosition();
            if (m_syncRotation) transform.rotation = zdo.GetRotation();
        }
    }
}
