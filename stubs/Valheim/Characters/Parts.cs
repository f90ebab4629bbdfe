// The game's stand-in: small parts of creatures, items and pieces that src/ looks for on prefabs: Tail,
// FootStep, RandomFlyingBird, ItemStyle, WeaponLoadState, BossStone, SpawnArea, MaterialVariation,
// RandomMaterialValues. They hold their settings; what they draw, nothing here draws.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Tail : MonoBehaviour
{
    public List<Transform> m_tailJoints = new List<Transform>();
    public float m_maxAngle = 80f;
    public float m_gravity = 2f;
    public float m_gravityInWater = 0.1f;
    public bool m_waterSurfaceCheck;
    public bool m_groundCheck;
    public float m_smoothness = 0.1f;
    public float m_tailRadius;
    public Character m_character;
    public Rigidbody m_characterBody;
    public Rigidbody m_tailBody;
    protected virtual void Awake() { if (m_character == null) m_character = GetComponentInParent<Character>(); }
}

public class FootStep : MonoBehaviour
{
    [Flags] public enum MotionType { Run = 2, Land = 32 }
    [Flags] public enum GroundMaterial { None = 0, Default = 1, Water = 2, Stone = 4, Wood = 8, Snow = 16, Metal = 256, Tar = 512, Ashlands = 1024, Lava = 2048 }

    [Serializable]
    public class StepEffect
    {
        public string m_name = "";
        public GameObject[] m_effectPrefabs = new GameObject[0];
    }

    public List<StepEffect> m_effects = new List<StepEffect>();
    protected Character m_character;
    protected virtual void Awake() { m_character = GetComponent<Character>(); }
}

public class RandomFlyingBird : MonoBehaviour
{
    public float m_flyRange = 20f;
    public float m_minAlt = 5f;
    public float m_maxAlt = 20f;
    public float m_speed = 10f;
    public float m_wpDuration = 1f;
    protected Vector3 m_spawnPoint;
    protected Vector3 m_waypoint;
    protected float m_waypointTimer;
    protected virtual void Awake() { m_spawnPoint = transform.position; m_waypoint = m_spawnPoint; }
    private void FixedUpdate()
    {
        float dt = Time.fixedDeltaTime;
        m_waypointTimer -= dt;
        if (m_waypointTimer <= 0f)
        {
            m_waypointTimer = m_wpDuration;
            m_waypoint = m_spawnPoint + new Vector3(UnityEngine.Random.Range(-m_flyRange, m_flyRange), UnityEngine.Random.Range(m_minAlt, m_maxAlt), UnityEngine.Random.Range(-m_flyRange, m_flyRange));
        }
        transform.position = Vector3.MoveTowards(transform.position, m_waypoint, m_speed * dt);
    }
}

public class ItemStyle : MonoBehaviour
{
    public void Setup(int style) { m_style = style; }
    internal int m_style;
}

public class WeaponLoadState : MonoBehaviour
{
    protected Player m_owner;
    protected virtual void Start() { m_owner = GetComponentInParent<Player>(); }
}

/// <summary>
/// Empty in this stub; the game's BossStone has an item stand for a boss trophy and shows its
/// active effects once a trophy is placed on it.
/// </summary>
public class BossStone : MonoBehaviour
{
}

public class SpawnArea : MonoBehaviour
{
    [Serializable]
    public class SpawnData { public GameObject m_prefab; public float m_weight; public int m_maxLevel = 1; }
    public List<SpawnData> m_prefabs = new List<SpawnData>();
    public float m_spawnIntervalSec = 30f;
    public float m_triggerDistance = 256f;
    public bool m_setPatrolSpawnPoint = true;
    public float m_spawnRadius = 2f;
    public float m_nearRadius = 10f;
    public int m_maxNear = 3;
    public EffectList m_spawnEffects = new EffectList();
    private float m_spawnTimer;
    private void FixedUpdate()
    {
        m_spawnTimer += Time.fixedDeltaTime;
        if (m_spawnTimer < m_spawnIntervalSec || m_prefabs.Count == 0) return;
        m_spawnTimer = 0f;
        if (Player.GetClosestPlayer(transform.position, m_triggerDistance) == null) return;
        int near = 0;
        foreach (var c in Character.GetAllCharacters()) if (!c.IsPlayer() && Vector3.Distance(c.transform.position, transform.position) < m_nearRadius) near++;
        if (near >= m_maxNear) return;
        var data = m_prefabs[UnityEngine.Random.Range(0, m_prefabs.Count)];
        if (data.m_prefab == null) return;
        Vector3 at = transform.position + new Vector3(UnityEngine.Random.Range(-m_spawnRadius, m_spawnRadius), 0f, UnityEngine.Random.Range(-m_spawnRadius, m_spawnRadius));
        var go = UnityEngine.Object.Instantiate(data.m_prefab, at, Quaternion.identity);
        var ai = go.GetComponent<BaseAI>();
        if (ai != null && m_setPatrolSpawnPoint) ai.SetPatrolPoint();
        m_spawnEffects.Create(at, Quaternion.identity);
    }
}

public class MaterialVariation : MonoBehaviour
{
    [Serializable] public class MaterialEntry { public Material m_material; public float m_weight = 1f; }
    public List<MaterialEntry> m_materials = new List<MaterialEntry>();
}

public class RandomMaterialValues : MonoBehaviour
{
    [Serializable] public class VectorProperty { public List<string> m_propertyNames = new List<string>(); public Vector4 m_minimum; public Vector4 m_maximum; }
    public List<VectorProperty> m_vectorProperties = new List<VectorProperty>();
}
