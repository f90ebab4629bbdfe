// The game's stand-in: ZNetScene, the prefabs by name and hash and the live instances of the ZDOs:
// Instantiate makes real copies with a ZNetView and its ZDO; ZDOs near the player without an object
// get one each frame; Destroy removes both object and ZDO.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public List<GameObject> m_nonNetViewPrefabs = new List<GameObject>();
    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();
    private readonly List<ZDO> m_tempCurrentObjects = new List<ZDO>();
    private readonly List<ZDO> m_tempCurrentDistantObjects = new List<ZDO>();

    private void Awake()
    {
        instance = this;
        foreach (var p in m_prefabs) if (p != null) m_namedPrefabs[p.name.GetStableHashCode()] = p;
        foreach (var p in m_nonNetViewPrefabs) if (p != null) m_namedPrefabs[p.name.GetStableHashCode()] = p;
    }
    private void OnDestroy() { if (instance == this) instance = null; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject GetPrefab(int hash)
    {
        // Here a hash missing from the name table falls back to scanning both prefab lists; the
        // game's GetPrefab looks only in its name table and gives null for an unknown hash.
        if (m_namedPrefabs.TryGetValue(hash, out var p) && p != null) return p;
        // a prefab put straight into the lists is found there
        foreach (var list in new[] { m_prefabs, m_nonNetViewPrefabs })
            foreach (var go in list) if (go != null && go.name.GetStableHashCode() == hash) return m_namedPrefabs[hash] = go;
        return null;
    }
    // a prefab registered after Awake (the mod's own, and the tools that add them)
    internal void AddPrefab(GameObject prefab)
    {
        if (prefab == null) return;
        int h = prefab.name.GetStableHashCode();
        if (m_namedPrefabs.TryGetValue(h, out var old) && old != null) return;
        if (prefab.GetComponent<ZNetView>() != null) m_prefabs.Add(prefab); else m_nonNetViewPrefabs.Add(prefab);
        m_namedPrefabs[h] = prefab;
    }

    /// <summary>
    /// Always true in this stub, unlike the game, which answers false until the point's zone is
    /// loaded and its objects are created.
    /// </summary>
    public bool IsAreaReady(Vector3 point) => true;
    public static bool InActiveArea(Vector2s zone, Vector3 refPoint) => InActiveArea(zone, ZoneSystem.GetZone(refPoint));
    public static bool InActiveArea(Vector2s zone, Vector2s refCenterZone)
    {
        int area = ZoneSystem.instance != null ? ZoneSystem.instance.m_activeArea - 1 : 1;
        return Math.Abs(zone.x - refCenterZone.x) <= area && Math.Abs(zone.y - refCenterZone.y) <= area;
    }
    public static bool InActiveArea(Vector3 point, Vector3 refPoint) => InActiveArea(ZoneSystem.GetZone(point), refPoint);

    public ZNetView FindInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out var v) && v != null ? v : null;
    public GameObject FindInstance(ZDOID id)
    {
        var zdo = ZDOMan.instance?.GetZDO(id);
        var v = FindInstance(zdo);
        return v != null ? v.gameObject : null;
    }
    public bool HaveInstance(ZDO zdo) => FindInstance(zdo) != null;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddInstance(ZDO zdo, ZNetView nview) { if (zdo != null) m_instances[zdo] = nview; }
    internal void RemoveInstance(ZDO zdo, ZNetView nview)
    {
        if (zdo != null && m_instances.TryGetValue(zdo, out var v) && ReferenceEquals(v, nview)) m_instances.Remove(zdo);
    }

    // the ZDO's object, made from its prefab
    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject CreateObject(ZDO zdo)
    {
        var prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null) return null;
        ZNetView.m_initZDO = zdo;
        GameObject go;
        try { go = Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation()); }
        finally { ZNetView.m_initZDO = null; }
        return go;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Destroy(GameObject go)
    {
        if (go == null) return;
        var nview = go.GetComponent<ZNetView>();
        if (nview != null && nview.GetZDO() != null)
        {
            var zdo = nview.GetZDO();
            nview.ResetZDO();
            m_instances.Remove(zdo);
            ZDOMan.instance?.DestroyZDO(zdo);   // the server's word is final; there is no other machine to ask
        }
        UnityEngine.Object.Destroy(go);
    }
    internal void OnZDODestroyed(ZDO zdo)
    {
        if (!m_instances.TryGetValue(zdo, out var v)) return;
        m_instances.Remove(zdo);
        if (v != null) { v.ResetZDO(); UnityEngine.Object.Destroy(v.gameObject); }
    }

    private void Update()
    {
        if (ZNet.instance == null || ZDOMan.instance == null) return;
        m_tempCurrentObjects.Clear(); m_tempCurrentDistantObjects.Clear();
        var zone = ZoneSystem.GetZone(ZNet.instance.GetReferencePosition());
        int area = ZoneSystem.instance != null ? ZoneSystem.instance.m_activeArea : 2;
        int distant = ZoneSystem.instance != null ? ZoneSystem.instance.m_activeDistantArea : area;
        ZDOMan.instance.FindSectorObjects(zone, area, distant, m_tempCurrentObjects, m_tempCurrentDistantObjects);
        CreateObjects(m_tempCurrentObjects, m_tempCurrentDistantObjects);
        RemoveObjects(m_tempCurrentObjects, m_tempCurrentDistantObjects);
    }
    /// <summary>
    /// Every missing object is created in the same frame here; the game caps how many objects it
    /// creates per frame.
    /// </summary>
    private void CreateObjects(List<ZDO> currentNearObjects, List<ZDO> currentDistantObjects)
    {
        foreach (var z in currentNearObjects) if (z.IsValid() && !HaveInstance(z)) CreateObject(z);
        foreach (var z in currentDistantObjects) if (z.IsValid() && !HaveInstance(z)) CreateObject(z);
    }
    // the objects whose ZDO is gone or far away leave the scene (their ZDO stays)
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RemoveObjects(List<ZDO> currentNearObjects, List<ZDO> currentDistantObjects)
    {
        var keep = new HashSet<ZDO>(currentNearObjects); keep.UnionWith(currentDistantObjects);
        foreach (var kv in new List<KeyValuePair<ZDO, ZNetView>>(m_instances))
        {
            if (kv.Value == null) { m_instances.Remove(kv.Key); continue; }
            if (!kv.Key.IsValid()) { m_instances.Remove(kv.Key); UnityEngine.Object.Destroy(kv.Value.gameObject); continue; }
            if (keep.Contains(kv.Key)) continue;
            if (kv.Key.Persistent || kv.Key.IsOwner())
            {
                if (!kv.Key.Persistent) continue;   // an unsaved object of ours stays while we keep it
                kv.Value.ResetZDO(); m_instances.Remove(kv.Key); UnityEngine.Object.Destroy(kv.Value.gameObject);
            }
        }
    }
    public void Shutdown() { foreach (var v in m_instances.Values) if (v != null) UnityEngine.Object.Destroy(v.gameObject); m_instances.Clear(); }
}
