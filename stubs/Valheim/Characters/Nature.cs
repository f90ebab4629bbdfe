// The game's stand-in: things that grow and are harvested: Plant, Pickable, PickableItem, MineRock,
// MineRock5, TreeBase, TreeLog, Fish, FishingFloat, DropOnDestroyed.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Plant : MonoBehaviour, Hoverable
{
    /// <summary>
    /// Healthy is the only status in this stub, so a plant is never blocked; the game's plant also
    /// has statuses for things like a wrong biome, missing cultivated ground, lack of space or no
    /// sun.
    /// </summary>
    public enum Status { Healthy }

    public string m_name = "Plant";
    public float m_growTime = 10f;
    public float m_growTimeMax = 2000f;
    public GameObject[] m_grownPrefabs = new GameObject[0];
    public float m_minScale = 1f;
    public float m_maxScale = 1f;
    public bool m_needCultivatedGround;
    public Heightmap.Biome m_biome;
    public EffectList m_growEffect = new EffectList();
    protected ZNetView m_nview;
    protected Status m_status;
    private long m_plantTime;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_plantTime = Character.Now().Ticks;
        if (m_nview != null && m_nview.IsValid())
        {
            m_plantTime = m_nview.GetZDO().GetLong(ZDOVars.s_plantTime, 0L);
            if (m_plantTime == 0L) { m_plantTime = Character.Now().Ticks; m_nview.GetZDO().Set(ZDOVars.s_plantTime, m_plantTime); }
        }
        InvokeRepeating("SUpdate", 0f, 10f);
    }
    private float GetGrowTime()
    {
        var rng = new System.Random(m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid.GetHashCode() : 0);
        return Mathf.Lerp(m_growTime, m_growTimeMax, (float)rng.NextDouble());
    }
    public double TimeSincePlanted()
    {
        long planted = m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_plantTime, m_plantTime) : m_plantTime;
        return (Character.Now() - new System.DateTime(planted)).TotalSeconds;
    }
    /// <summary>
    /// Only elapsed time is tested in this stub, and m_needCultivatedGround and m_biome are never
    /// read; the game's plant also checks its surroundings before it grows.
    /// </summary>
    private void SUpdate()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        if (m_status == Status.Healthy && TimeSincePlanted() > GetGrowTime()) Grow();
    }
    public void Grow()
    {
        if (m_grownPrefabs.Length == 0) return;
        var prefab = m_grownPrefabs[UnityEngine.Random.Range(0, m_grownPrefabs.Length)];
        var go = UnityEngine.Object.Instantiate(prefab, transform.position, transform.rotation);
        m_growEffect.Create(transform.position, transform.rotation);
        if (m_nview != null && m_nview.IsValid()) m_nview.Destroy(); else UnityEngine.Object.Destroy(gameObject);
    }
    public Status GetStatus() => m_status;
    public string GetHoverText() => Localization.instance.Localize(m_name + (m_status == Status.Healthy ? " ( $piece_plant_healthy )" : " ( $piece_plant_" + m_status.ToString().ToLowerInvariant() + " )"));
    public string GetHoverName() => m_name;
}

public class Pickable : MonoBehaviour, Hoverable, Interactable
{
    public GameObject m_hideWhenPicked;
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    public DropTable m_extraDrops = new DropTable();
    public string m_overrideName = "";
    public float m_respawnTimeMinutes;
    public float m_spawnOffset = 0.5f;
    public EffectList m_pickEffector = new EffectList();
    public bool m_useInteractAnimation;
    public float m_aggravateRange;
    public bool m_defaultPicked;
    public bool m_harvestable;
    public EffectList m_bonusEffect = new EffectList();
    protected ZNetView m_nview;
    protected bool m_picked;
    protected long m_pickedTime;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_picked = m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetBool("picked", m_defaultPicked) : m_defaultPicked;
        if (m_nview != null) m_nview.Register<bool>("RPC_SetPicked", RPC_SetPicked);
        SetPicked(m_picked);
        if (m_respawnTimeMinutes > 0) InvokeRepeating("UpdateRespawn", 1f, 1f);
    }
    private void UpdateRespawn()
    {
        if (!m_picked || m_respawnTimeMinutes <= 0) return;
        long picked = m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_pickedTime, m_pickedTime) : m_pickedTime;
        if ((Character.Now() - new System.DateTime(picked)).TotalMinutes > m_respawnTimeMinutes) SetPicked(false);
    }
    public string GetHoverText() => m_picked ? "" : Localization.instance.Localize(GetHoverName() + "\n[<color=yellow><b>$KEY_Use</b></color>] $inventory_pickup");
    public string GetHoverName()
    {
        if (!string.IsNullOrEmpty(m_overrideName)) return m_overrideName;
        var drop = m_itemPrefab != null ? m_itemPrefab.GetComponent<ItemDrop>() : null;
        return drop != null ? drop.m_itemData.m_shared.m_name : name;
    }
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || m_picked) return false;
        // The pick happens locally here and m_extraDrops is never rolled or spawned, unlike the
        // game's pickable, which also drops items from its extra drop table.
        Drop(m_itemPrefab, 0, GetScaledAmount());
        m_pickEffector.Create(transform.position, Quaternion.identity);
        SetPicked(true);
        return true;
    }
    private int GetScaledAmount() => m_amount;
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    private void Drop(GameObject prefab, int offset, int stack)
    {
        if (prefab == null) return;
        var go = UnityEngine.Object.Instantiate(prefab, transform.position + Vector3.up * m_spawnOffset, Quaternion.identity);
        var drop = go.GetComponent<ItemDrop>();
        if (drop != null) { ItemDrop.OnCreateNew(drop); drop.SetStack(stack); }
    }
    private void RPC_SetPicked(long sender, bool picked) => SetPicked(picked);
    public void SetPicked(bool picked)
    {
        m_picked = picked;
        if (picked) m_pickedTime = Character.Now().Ticks;
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.GetZDO().Set(ZDOVars.s_picked, picked);
            if (picked) m_nview.GetZDO().Set(ZDOVars.s_pickedTime, m_pickedTime);
        }
        if (m_hideWhenPicked != null) m_hideWhenPicked.SetActive(!picked);
    }
    public bool GetPicked() => m_picked;
    public bool CanBePicked() => !m_picked;
}

public class PickableItem : MonoBehaviour, Hoverable, Interactable
{
    [Serializable] public struct RandomItem { public ItemDrop m_itemPrefab; public int m_stackMin; public int m_stackMax; }
    public ItemDrop m_itemPrefab;
    public int m_stack;
    public EffectList m_pickEffector = new EffectList();
    protected ZNetView m_nview;
    protected virtual void Awake() { m_nview = GetComponent<ZNetView>(); }
    public string GetHoverText() => Localization.instance.Localize(GetHoverName() + "\n[<color=yellow><b>$KEY_Use</b></color>] $inventory_pickup");
    public string GetHoverName() => m_itemPrefab != null ? m_itemPrefab.m_itemData.m_shared.m_name : name;
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || m_itemPrefab == null) return false;
        var item = m_itemPrefab.m_itemData.Clone(); item.m_dropPrefab = m_itemPrefab.gameObject; item.m_stack = Mathf.Max(1, m_stack);
        if (!character.GetInventory().AddItem(item)) return false;
        m_pickEffector.Create(transform.position, Quaternion.identity);
        if (m_nview != null && m_nview.IsValid()) m_nview.Destroy(); else UnityEngine.Object.Destroy(gameObject);
        return true;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public class MineRock : MonoBehaviour, IDestructible, Hoverable
{
    public string m_name = "";
    public float m_health = 2f;
    public bool m_removeWhenDestroyed = true;
    public HitData.DamageModifiers m_damageModifiers;
    public int m_minToolTier;
    public EffectList m_destroyedEffect = new EffectList();
    public EffectList m_hitEffect = new EffectList();
    public DropTable m_dropItems = new DropTable();
    protected ZNetView m_nview;
    private float m_currentHealth = -1f;
    protected virtual void Awake() { m_nview = GetComponent<ZNetView>(); m_currentHealth = m_health; if (m_nview != null) m_nview.Register<HitData, int>("Hit", RPC_Hit); }
    public DestructibleType GetDestructibleType() => DestructibleType.Default;
    public string GetHoverText() => Localization.instance.Localize(m_name);
    public string GetHoverName() => m_name;
    public void Damage(HitData hit) { if (!Rpc.Send(m_nview, "Hit", hit.Clone(), 0)) RPC_Hit(0L, hit, 0); }
    private void RPC_Hit(long sender, HitData hit, int hitAreaIndex)
    {
        hit.ApplyResistance(m_damageModifiers, out HitData.DamageModifier _);
        if (hit.m_toolTier < m_minToolTier) return;
        m_currentHealth -= hit.GetTotalDamage();
        m_hitEffect.Create(hit.m_point, Quaternion.identity);
        if (m_currentHealth > 0f) return;
        m_destroyedEffect.Create(transform.position, transform.rotation);
        foreach (var go in m_dropItems.GetDropList()) { var d = UnityEngine.Object.Instantiate(go, transform.position + Vector3.up, Quaternion.identity); ItemDrop.OnCreateNew(d); }
        if (m_removeWhenDestroyed) { if (m_nview != null && m_nview.IsValid()) m_nview.Destroy(); else UnityEngine.Object.Destroy(gameObject); }
    }
}

public class MineRock5 : MonoBehaviour, IDestructible, Hoverable
{
    public string m_name = "";
    public float m_health = 2f;
    public HitData.DamageModifiers m_damageModifiers;
    public int m_minToolTier;
    public EffectList m_destroyedEffect = new EffectList();
    public EffectList m_hitEffect = new EffectList();
    public DropTable m_dropItems = new DropTable();
    private class HitArea { public Collider m_collider; public float m_health; }
    private readonly List<HitArea> m_hitAreas = new List<HitArea>();
    protected ZNetView m_nview;
    private float m_currentHealth = -1f;
    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>(); m_currentHealth = m_health;
        foreach (var c in GetComponentsInChildren<Collider>()) m_hitAreas.Add(new HitArea { m_collider = c, m_health = m_health });
        if (m_nview != null)
        {
            m_nview.Register<HitData, int>("RPC_Damage", RPC_Damage);
            m_nview.Register<int, float>("RPC_SetAreaHealth", RPC_SetAreaHealth);
        }
    }
    private int GetAreaIndex(Collider area) { for (int i = 0; i < m_hitAreas.Count; i++) if (m_hitAreas[i].m_collider == area) return i; return -1; }
    // a broken area is gone (its part hidden): a swing no longer meets it, the next one in reach takes it
    private void RPC_SetAreaHealth(long sender, int index, float health)
    {
        if (index < 0 || index >= m_hitAreas.Count) return;
        m_hitAreas[index].m_health = health;
        var c = m_hitAreas[index].m_collider;
        if (health > 0f || c == null) return;
        if (c.gameObject != gameObject) c.gameObject.SetActive(false); else c.enabled = false;
    }
    public DestructibleType GetDestructibleType() => DestructibleType.Default;
    public string GetHoverText() => Localization.instance.Localize(m_name);
    public string GetHoverName() => m_name;
    public void Damage(HitData hit)
    {
        int area = hit.m_hitCollider != null ? GetAreaIndex(hit.m_hitCollider) : -1;
        if (!Rpc.Send(m_nview, "RPC_Damage", hit.Clone(), area)) RPC_Damage(0L, hit, area);
    }
    private void RPC_Damage(long sender, HitData hit, int area)
    {
        if (m_currentHealth <= 0f) return;
        hit.ApplyResistance(m_damageModifiers, out HitData.DamageModifier _);
        if (hit.m_toolTier < m_minToolTier) return;
        if (area >= 0 && area < m_hitAreas.Count)
        {
            if (m_hitAreas[area].m_health <= 0f) return;
            if (!Rpc.Send(m_nview, "RPC_SetAreaHealth", area, m_hitAreas[area].m_health - hit.GetTotalDamage())) RPC_SetAreaHealth(0L, area, m_hitAreas[area].m_health - hit.GetTotalDamage());
            bool anyLeft = false;
            foreach (var a in m_hitAreas) if (a.m_health > 0f) anyLeft = true;
            m_currentHealth = anyLeft ? m_currentHealth : 0f;
        }
        else m_currentHealth -= hit.GetTotalDamage();
        m_hitEffect.Create(hit.m_point, Quaternion.identity);
        if (m_currentHealth > 0f) return;
        m_destroyedEffect.Create(transform.position, transform.rotation);
        foreach (var go in m_dropItems.GetDropList()) { var d = UnityEngine.Object.Instantiate(go, transform.position + Vector3.up, Quaternion.identity); ItemDrop.OnCreateNew(d); }
        if (m_nview != null && m_nview.IsValid()) m_nview.Destroy(); else UnityEngine.Object.Destroy(gameObject);
    }
}

public class TreeBase : MonoBehaviour, IDestructible
{
    public float m_health = 1f;
    public HitData.DamageModifiers m_damageModifiers;
    public int m_minToolTier;
    public EffectList m_destroyedEffect = new EffectList();
    public EffectList m_hitEffect = new EffectList();
    public GameObject m_trunk;
    public GameObject m_stubPrefab;
    public GameObject m_logPrefab;
    public GameObject m_spawnOnDamage;
    public Transform m_logSpawnPoint;
    public DropTable m_dropWhenDestroyed = new DropTable();
    public float m_spawnYOffset = 0.5f;
    protected ZNetView m_nview;
    private float m_currentHealth = -1f;
    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_currentHealth = m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat("health", m_health) : m_health;
        if (m_nview != null) m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
    }
    public DestructibleType GetDestructibleType() => DestructibleType.Tree;
    public void Damage(HitData hit) { if (!Rpc.Send(m_nview, "RPC_Damage", hit.Clone())) RPC_Damage(0L, hit); }
    private void RPC_Damage(long sender, HitData hit)
    {
        if (m_nview != null && m_nview.IsValid()) m_currentHealth = m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health);
        if (m_currentHealth <= 0f) return;
        hit.ApplyResistance(m_damageModifiers, out HitData.DamageModifier _);
        float dmg = hit.GetTotalDamage();
        if (hit.m_toolTier < m_minToolTier) dmg = 0f;
        if (dmg <= 0f) return;
        m_currentHealth -= dmg;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set("health", m_currentHealth);
        m_hitEffect.Create(hit.m_point, Quaternion.identity, transform);
        if (m_currentHealth <= 0f) { hit.m_point = transform.position; SpawnLog(hit.m_dir); }
    }
    /// <summary>
    /// The hitDir argument is ignored in this stub and the log spawns without any push; the game
    /// sends the falling log along the hit direction.
    /// </summary>
    private void SpawnLog(Vector3 hitDir)
    {
        m_destroyedEffect.Create(transform.position, transform.rotation, transform);
        if (m_logPrefab != null) UnityEngine.Object.Instantiate(m_logPrefab, m_logSpawnPoint != null ? m_logSpawnPoint.position : transform.position, m_logSpawnPoint != null ? m_logSpawnPoint.rotation : transform.rotation);
        if (m_stubPrefab != null) UnityEngine.Object.Instantiate(m_stubPrefab, transform.position, transform.rotation);
        foreach (var go in m_dropWhenDestroyed.GetDropList()) UnityEngine.Object.Instantiate(go, transform.position + Vector3.up * m_spawnYOffset, Quaternion.identity);
        if (m_nview != null && m_nview.IsValid()) m_nview.Destroy(); else UnityEngine.Object.Destroy(gameObject);
    }
    /// <summary>
    /// The body is empty in this stub, so nothing happens; the game's tree plays a growing
    /// animation when Grow is called.
    /// </summary>
    public void Grow() { }
}

public class TreeLog : MonoBehaviour, IDestructible
{
    public float m_health = 60f;
    public HitData.DamageModifiers m_damages;
    public int m_minToolTier;
    public EffectList m_destroyedEffect = new EffectList();
    public EffectList m_hitEffect = new EffectList();
    public DropTable m_dropWhenDestroyed = new DropTable();
    public GameObject m_subLogPrefab;
    public Transform[] m_subLogPoints = new Transform[0];
    protected ZNetView m_nview;
    private float m_currentHealth = -1f;
    protected virtual void Awake() { m_nview = GetComponent<ZNetView>(); m_currentHealth = m_health; if (m_nview != null) m_nview.Register<HitData>("RPC_Damage", RPC_Damage); }
    public DestructibleType GetDestructibleType() => DestructibleType.Tree;
    public void Damage(HitData hit) { if (!Rpc.Send(m_nview, "RPC_Damage", hit.Clone())) RPC_Damage(0L, hit); }
    private void RPC_Damage(long sender, HitData hit)
    {
        if (m_currentHealth <= 0f) return;
        hit.ApplyResistance(m_damages, out HitData.DamageModifier _);
        if (hit.m_toolTier < m_minToolTier) return;
        m_currentHealth -= hit.GetTotalDamage();
        m_hitEffect.Create(hit.m_point, Quaternion.identity, transform);
        if (m_currentHealth > 0f) return;
        Destroy(hit);
    }
    private void Destroy(HitData hitData)
    {
        m_destroyedEffect.Create(transform.position, transform.rotation, transform);
        foreach (var go in m_dropWhenDestroyed.GetDropList()) UnityEngine.Object.Instantiate(go, transform.position + Vector3.up, Quaternion.identity);
        if (m_subLogPrefab != null) foreach (var p in m_subLogPoints) UnityEngine.Object.Instantiate(m_subLogPrefab, p.position, p.rotation);
        if (m_nview != null && m_nview.IsValid()) m_nview.Destroy(); else UnityEngine.Object.Destroy(gameObject);
    }
}

public class DropOnDestroyed : MonoBehaviour
{
    public DropTable m_dropWhenDestroyed = new DropTable();
    public float m_spawnYOffset = 0.5f;
    public float m_spawnYStep = 0.3f;
    internal void OnDestroyed()
    {
        float y = m_spawnYOffset;
        foreach (var go in m_dropWhenDestroyed.GetDropList()) { var d = UnityEngine.Object.Instantiate(go, transform.position + Vector3.up * y, Quaternion.identity); ItemDrop.OnCreateNew(d); y += m_spawnYStep; }
    }
}

public class Fish : MonoBehaviour, Interactable, Hoverable, IMonoUpdater
{
    public string m_name = "Fish";
    public float m_swimRange = 20f;
    public float m_speed = 10f;
    public float m_wpDurationMin = 4f;
    public float m_wpDurationMax = 4f;
    public float m_avoidRange = 5f;
    public float m_height = 0.2f;
    public GameObject m_pickupItem;
    public int m_pickupItemStackSize = 1;
    protected ZNetView m_nview;
    protected ItemDrop m_itemDrop;
    protected Vector3 m_spawnPoint;
    protected FishingFloat m_fishingFloat;
    protected Vector3 m_waypoint;
    protected FishingFloat m_waypointFF;
    protected bool m_haveWaypoint;
    protected float m_swimTimer;
    public static List<IMonoUpdater> Instances { get; } = new List<IMonoUpdater>();
    /// <summary>
    /// This stub compares the fish's height against a fixed 30, unlike the game, which measures
    /// against the water surface at the fish.
    /// </summary>
    public bool IsOutOfWater() => transform.position.y > 30f;
    public bool Pickup(Humanoid character) => Interact(character, false, false);
    protected virtual void OnEnable() { if (!Instances.Contains(this)) Instances.Add(this); }
    protected virtual void OnDisable() { Instances.Remove(this); }
    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_itemDrop = GetComponent<ItemDrop>();
        m_spawnPoint = transform.position;
        if (m_nview != null) m_nview.Register("RequestOwn", RPC_RequestOwn);
    }
    private void FixedUpdate() { CustomFixedUpdate(Time.fixedDeltaTime); }
    public void CustomFixedUpdate(float fixedDeltaTime)
    {
        if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner()) return;
        m_swimTimer -= fixedDeltaTime;
        if (m_swimTimer <= 0f || !m_haveWaypoint)
        {
            m_swimTimer = UnityEngine.Random.Range(m_wpDurationMin, m_wpDurationMax);
            m_waypoint = m_spawnPoint + new Vector3(UnityEngine.Random.Range(-m_swimRange, m_swimRange), 0f, UnityEngine.Random.Range(-m_swimRange, m_swimRange));
            m_haveWaypoint = true; m_waypointFF = null;
        }
        Vector3 target = m_waypointFF != null ? m_waypointFF.transform.position : m_waypoint;
        transform.position = Vector3.MoveTowards(transform.position, target, m_speed * 0.1f * fixedDeltaTime);
    }
    public void CustomUpdate(float deltaTime, float time) { }
    public void CustomLateUpdate(float deltaTime) { }
    public string GetHoverText() => Localization.instance.Localize(m_name);
    public string GetHoverName() => m_name;
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || m_pickupItem == null) return false;
        if (!character.GetInventory().AddItem(m_pickupItem, m_pickupItemStackSize)) return false;
        if (m_nview != null && m_nview.IsValid()) m_nview.Destroy(); else UnityEngine.Object.Destroy(gameObject);
        return true;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    private void RPC_RequestOwn(long sender) { if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner()) m_nview.GetZDO().SetOwner(sender); }
    public bool IsHooked() => m_fishingFloat != null;
}

public class FishingFloat : MonoBehaviour, IProjectile
{
    protected Character m_owner;
    /// <summary>
    /// This stub keeps only the owner and ignores the velocity, hit data, rod and bait, so the
    /// float never moves or catches anything, unlike the game's fishing float.
    /// </summary>
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo) { m_owner = owner; }
    public string GetTooltipString(int itemQuality) => "";
    public Character GetOwner() => m_owner;
}
