// The game's stand-in: ZDOMan, which makes, finds and destroys the ZDOs of this one-machine world.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZDOMan
{
    public static ZDOMan instance;
    internal static long s_sessionID = 100001L;
    private uint m_nextUid = 1u;
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private readonly List<ZDO>[] m_objectsBySector = new List<ZDO>[ZoneSystem.SectorWidth * ZoneSystem.SectorWidth];
    private List<ZDO> SectorList(Vector2s s, bool make)
    {
        var (i, inside) = ZoneSystem.SectorToIndex(s.x, s.y);
        if (!inside) return null;
        if (m_objectsBySector[i] == null && make) m_objectsBySector[i] = new List<ZDO>();
        return m_objectsBySector[i];
    }
    private readonly List<ZDOID> m_destroySendList = new List<ZDOID>();
    public Action<ZDO> m_onZDODestroyed;

    public ZDOMan(int width) { instance = this; }

    public static long GetSessionID() => s_sessionID;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var id = new ZDOID(s_sessionID, m_nextUid++);
        while (m_objectsByID.ContainsKey(id)) id = new ZDOID(s_sessionID, m_nextUid++);
        return CreateNewZDO(id, position, prefabHash);
    }
    public ZDO CreateNewZDO(ZDOID uid, Vector3 position, int prefabHash = 0)
    {
        var zdo = new ZDO(uid, position) { m_owner = s_sessionID, m_created = true };
        m_objectsByID[uid] = zdo;
        AddToSector(zdo, zdo.GetSector());
        if (prefabHash != 0) zdo.SetPrefab(prefabHash);
        return zdo;
    }
    public ZDO GetZDO(ZDOID id) => id != ZDOID.None && m_objectsByID.TryGetValue(id, out var z) ? z : null;

    internal void AddToSector(ZDO zdo, Vector2s sector)
    {
        var list = SectorList(sector, true);
        if (list == null) return;
        list.Add(zdo);
    }
    internal void RemoveFromSector(ZDO zdo, Vector2s sector) => SectorList(sector, false)?.Remove(zdo);
    // a ZDO that moved is filed under its new sector
    internal void ZDOSectorInvalidated(ZDO zdo, Vector2s oldSector)
    {
        if (oldSector == zdo.GetSector()) return;
        RemoveFromSector(zdo, oldSector); AddToSector(zdo, zdo.GetSector());
    }

    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || !zdo.IsValid()) return;
        if (!m_objectsByID.Remove(zdo.m_uid)) return;
        RemoveFromSector(zdo, zdo.GetSector());
        m_portalObjects.Remove(zdo);
        m_destroySendList.Add(zdo.m_uid);
        m_onZDODestroyed?.Invoke(zdo);
        ZNetScene.instance?.OnZDODestroyed(zdo);
        zdo.m_valid = false;
    }

    public void ForceSendZDO(ZDOID id) { GetZDO(id)?.IncreaseDataRevision(); }
    /// <summary>
    /// The peer is ignored here; like the overload above, this only raises the data revision. The
    /// game's version marks the ZDO to be resent to that one peer.
    /// </summary>
    public void ForceSendZDO(long peerID, ZDOID id) => ForceSendZDO(id);

    // every ZDO of that prefab, a batch at a time; true once the whole list has been walked
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        int hash = prefab.GetStableHashCode();
        var all = new List<ZDO>(m_objectsByID.Values);
        if (index >= all.Count) return true;
        for (; index < all.Count; index++) if (all[index].GetPrefab() == hash) zdos.Add(all[index]);
        // This walks every ZDO in one call and returns true. The game's version takes a limited
        // batch per call and returns false until the whole walk is done.
        return true;
    }
    public List<ZDO> GetAllZDOsWithPrefab(string prefab)
    {
        int hash = prefab.GetStableHashCode();
        var l = new List<ZDO>();
        foreach (var z in m_objectsByID.Values) if (z.GetPrefab() == hash) l.Add(z);
        return l;
    }
    internal IEnumerable<ZDO> AllZDOs() => new List<ZDO>(m_objectsByID.Values);

    public void FindSectorObjects(Vector2s sector, int area, int distantArea, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects = null)
    {
        for (int y = sector.y - distantArea; y <= sector.y + distantArea; y++)
            for (int x = sector.x - distantArea; x <= sector.x + distantArea; x++)
            {
                var list = SectorList(new Vector2s(x, y), false);
                if (list == null) continue;
                bool near = Math.Abs(x - sector.x) <= area && Math.Abs(y - sector.y) <= area;
                foreach (var z in list)
                {
                    if (near) sectorObjects.Add(z);
                    else if (z.Distant) (distantSectorObjects ?? sectorObjects).Add(z);
                }
            }
    }
    public void FindSectorObjects(Vector2s sector, SimulationDistance distance, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects = null)
        => FindSectorObjects(sector, distance.m_area, distance.m_distantArea, sectorObjects, distantSectorObjects);

    // peers and housekeeping of the networked game; on one machine there is little to do
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RemovePeer(ZNetPeer netPeer) { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool IsPeerConnected(long uid) => uid == s_sessionID || ZNet.instance != null && ZNet.instance.GetPeer(uid) != null;
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RemoveOrphanNonPersistentZDOS()
    {
        foreach (var z in AllZDOs())
            if (!z.Persistent && (!z.HasOwner() || !IsPeerConnected(z.GetOwner()))) DestroyZDO(z);
    }
    // the portals of the world, kept apart so they can be paired
    private static readonly HashSet<int> s_portalPrefabs = new HashSet<int> { "portal_wood".GetStableHashCode(), "portal_stone".GetStableHashCode(), "portal".GetStableHashCode() };
    private readonly List<ZDO> m_portalObjects = new List<ZDO>();
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal void AddIfPortal(ZDO zdo, int prefabHash)
    {
        if (s_portalPrefabs.Contains(prefabHash) && !m_portalObjects.Contains(zdo)) m_portalObjects.Add(zdo);
    }
    // the persistent ZDOs, written to the world's file and read back when the world loads
    internal void Save(ZPackage pkg)
    {
        var keep = new List<ZDO>(); foreach (var z in m_objectsByID.Values) if (z.Persistent) keep.Add(z);
        pkg.Write(keep.Count);
        foreach (var z in keep) z.Save(pkg);
    }
    private void Load(ZPackage pkg, int version)
    {
        int n = pkg.ReadInt();
        for (int i = 0; i < n; i++)
        {
            var z = new ZDO();
            z.Load(pkg, version);
            if (m_objectsByID.ContainsKey(z.m_uid)) continue;
            m_objectsByID[z.m_uid] = z;
            AddToSector(z, z.GetSector());
            AddIfPortal(z, z.GetPrefab());
        }
    }
    internal void LoadWorld(ZPackage pkg, int version) => Load(pkg, version);
    private float m_orphanTimer;
    internal void Update(float dt)
    {
        m_orphanTimer += dt;
        if (m_orphanTimer < 10f) return;
        m_orphanTimer = 0f;
        RemoveOrphanNonPersistentZDOS();
    }
    public void ShutDown() { instance = null; }
}

// how far from a sector the near and the distant objects reach
public struct SimulationDistance
{
    public int m_area, m_distantArea;
    public bool m_includeDistant;
    public SimulationDistance(int area, int distantArea, bool includeDistant = true) { m_area = area; m_distantArea = distantArea; m_includeDistant = includeDistant; }
}
