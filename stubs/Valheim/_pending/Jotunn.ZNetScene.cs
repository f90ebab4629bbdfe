// The game's stand-in: ZNetScene and ZNetView placeholders for the Jotunn replacement (the world part owns them).
using System.Collections.Generic;
using UnityEngine;
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public List<GameObject> m_nonNetViewPrefabs = new List<GameObject>();
    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private void Awake() { instance = this; foreach (var p in m_prefabs) m_namedPrefabs[p.name.GetStableHashCode()] = p; }
    public GameObject GetPrefab(string name) => m_namedPrefabs.TryGetValue(name.GetStableHashCode(), out var p) ? p : null;
    internal void AddPrefab(GameObject prefab)
    {
        int h = prefab.name.GetStableHashCode();
        if (m_namedPrefabs.TryGetValue(h, out var old) && old != null) return;
        if (prefab.GetComponent<ZNetView>() != null) m_prefabs.Add(prefab); else m_nonNetViewPrefabs.Add(prefab);
        m_namedPrefabs[h] = prefab;
    }
}
public class ZNetView : MonoBehaviour { }
