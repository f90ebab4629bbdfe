// The game's stand-in: ZNetScene and ZNetView placeholders for the Jotunn replacement (the world part owns them).
using System.Collections.Generic;
using UnityEngine;
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private void Awake() { instance = this; }
}
public class ZNetView : MonoBehaviour { }
