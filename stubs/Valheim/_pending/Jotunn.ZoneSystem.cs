// The game's stand-in: ZoneSystem and SoftReference placeholders for the Jotunn replacement (the world part owns them).
using System.Collections.Generic;
using UnityEngine;
public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public List<ZoneVegetation> m_vegetation = new List<ZoneVegetation>();
    public List<ZoneLocation> m_locations = new List<ZoneLocation>();
    private void Awake() { instance = this; }
    public class ZoneVegetation
    {
        public string m_name = "veg";
        public GameObject m_prefab;
        public bool m_enable = true;
        public float m_min, m_max = 10f;
        public bool m_forcePlacement;
        public float m_scaleMin = 1f, m_scaleMax = 1f;
        public Heightmap.Biome m_biome;
        public Heightmap.BiomeArea m_biomeArea = Heightmap.BiomeArea.Everything;
        public bool m_blockCheck = true;
        public float m_minAltitude = -1000f, m_maxAltitude = 1000f, m_minTilt, m_maxTilt = 90f;
        public int m_groupSizeMin = 1, m_groupSizeMax = 1;
        public float m_groupRadius;
    }
    public class ZoneLocation
    {
        public string m_prefabName = "";
        public float m_exteriorRadius = 10f;
        public SoftReference<GameObject> m_prefab;
    }
}
public struct SoftReference<T> where T : Object
{
    public T Asset;
    public void Load() { }
}
