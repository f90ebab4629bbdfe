// The game's stand-in: Attack (a weapon's swing or shot: stamina, eitr, hits on creatures and things in range, projectiles),
// Projectile, Aoe (damage in an area) and Destructible (a thing with health that breaks).
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class Attack
{
    public enum AttackType { Horizontal, Vertical, Projectile, None, Area }

    public AttackType m_attackType;
    public string m_attackAnimation = "";
    public int m_attackChainLevels;
    public bool m_loopingAttack;
    public bool m_consumeItem;
    public bool m_hitTerrain = true;
    public float m_attackStamina = 20f;
    public float m_attackEitr;
    public float m_attackHealth;
    public float m_attackHitNoise = 30f;
    public float m_damageMultiplier = 1f;
    public float m_forceMultiplier = 1f;
    public float m_staggerMultiplier = 1f;
    public float m_attackRange = 1.5f;
    public float m_attackHeight = 0.6f;
    public float m_attackOffset;
    public GameObject m_spawnOnTrigger;
    public float m_attackAngle = 90f;
    public bool m_multiHit = true;
    public bool m_harvest;
    public bool m_hitFriendly;
    public GameObject m_attackProjectile;
    public float m_projectileVel = 10f;
    public int m_projectiles = 1;
    public bool m_requiresReload;
    public EffectList m_hitEffect = new EffectList();
    public EffectList m_startEffect = new EffectList();
    public EffectList m_triggerEffect = new EffectList();

    [NonSerialized] protected Humanoid m_character;
    [NonSerialized] protected ItemDrop.ItemData m_weapon;
    [NonSerialized] protected ItemDrop.ItemData m_ammoItem;
    [NonSerialized] protected float m_time;
    [NonSerialized] protected bool m_wasTriggered;
    [NonSerialized] protected float m_duration = 0.5f;
    [NonSerialized] protected bool m_abortAttack;

    public Attack Clone() => (Attack)MemberwiseClone();
    public ItemDrop.ItemData GetWeapon() => m_weapon;
    public bool Start(Humanoid character, Rigidbody body, ZSyncAnimation zanim, CharacterAnimEvent animEvent, VisEquipment visEquipment, ItemDrop.ItemData weapon, Attack previousAttack, float timeSinceLastAttack, float attackDrawPercentage)
    {
        if (m_attackAnimation == "" && m_attackType != AttackType.None) return false;
        m_character = character; m_weapon = weapon; m_time = 0f; m_wasTriggered = false;
        float stamina = GetAttackStamina();
        if (stamina > 0f && !character.HaveStamina(stamina + 0.1f)) { if (character.IsPlayer()) character.Message(MessageHud.MessageType.Center, "$msg_nostamina"); return false; }
        float eitr = GetAttackEitr();
        if (eitr > 0f && !character.HaveEitr(eitr + 0.1f)) { if (character.IsPlayer()) character.Message(MessageHud.MessageType.Center, "$msg_noeitr"); return false; }
        if (!string.IsNullOrEmpty(weapon.m_shared.m_ammoType))
        {
            m_ammoItem = character.GetAmmoItem();
            if (m_ammoItem == null || !character.GetInventory().ContainsItem(m_ammoItem)) m_ammoItem = character.GetInventory().GetAmmoItem(weapon.m_shared.m_ammoType);
            if (m_ammoItem == null) { if (character.IsPlayer()) character.Message(MessageHud.MessageType.Center, "$msg_outof " + weapon.m_shared.m_ammoType); return false; }
        }
        character.UseStamina(stamina);
        character.UseEitr(eitr);
        m_startEffect.Create(character.transform.position, character.transform.rotation, character.transform);
        return true;
    }
    public float GetAttackStamina() => m_attackStamina;
    public float GetAttackEitr() => m_attackEitr;
    /// <summary>
    /// In this stub an attack triggers by time: once half of the fixed 0.5 second duration has
    /// passed, so after 0.25 seconds. The game triggers OnAttackTrigger from an animation event
    /// instead.
    /// </summary>
    public void Update(float dt)
    {
        m_time += dt;
        if (!m_wasTriggered && m_time >= m_duration * 0.5f) { m_wasTriggered = true; OnAttackTrigger(); }
    }
    public bool IsDone() => m_abortAttack || m_time >= m_duration;
    public void Stop() { m_abortAttack = true; }
    private void OnAttackTrigger()
    {
        if (m_character == null || m_weapon == null) return;
        m_triggerEffect.Create(m_character.transform.position, m_character.transform.rotation);
        switch (m_attackType)
        {
            case AttackType.Horizontal:
            case AttackType.Vertical: DoMeleeAttack(); break;
            case AttackType.Area: DoAreaAttack(); break;
            case AttackType.Projectile: ProjectileAttackTriggered(); break;
            case AttackType.None: DoNonAttack(); break;
        }
        if (m_consumeItem) { m_character.GetInventory().RemoveOneItem(m_weapon); }
    }
    private HitData MakeHit(Vector3 point, Vector3 dir)
    {
        var hit = new HitData();
        hit.m_toolTier = (short)m_weapon.m_shared.m_toolTier;
        hit.m_statusEffectHash = m_weapon.m_shared.m_attackStatusEffect != null ? m_weapon.m_shared.m_attackStatusEffect.NameHash() : 0;
        hit.m_skillLevel = m_character.GetSkillFactor(m_weapon.m_shared.m_skillType) * 100f;
        hit.m_itemLevel = (short)m_weapon.m_quality;
        hit.m_pushForce = m_weapon.m_shared.m_attackForce * m_forceMultiplier;
        hit.m_backstabBonus = m_weapon.m_shared.m_backstabBonus;
        hit.m_staggerMultiplier = m_staggerMultiplier;
        hit.m_dodgeable = m_weapon.m_shared.m_dodgeable;
        hit.m_blockable = m_weapon.m_shared.m_blockable;
        hit.m_skill = m_weapon.m_shared.m_skillType;
        hit.m_damage = m_weapon.GetDamage();
        hit.m_point = point; hit.m_dir = dir;
        hit.m_hitType = m_character.IsPlayer() ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit;
        hit.SetAttacker(m_character);
        hit.m_damage.Modify(m_damageMultiplier);
        if (m_character.IsPlayer()) hit.m_damage.Modify(Mathf.Lerp(0.25f, 1f, m_character.GetSkillFactor(m_weapon.m_shared.m_skillType)));   // a creature hits with its weapon's damage
        m_character.GetSEMan().ModifyAttack(m_weapon.m_shared.m_skillType, ref hit);
        return hit;
    }
    private void DoMeleeAttack()
    {
        Vector3 origin = m_character.transform.position + Vector3.up * m_attackHeight;
        Vector3 forward = m_character.transform.forward;
        bool hitSomething = false;
        bool InArc(Vector3 to) => to.magnitude <= 0.01f || Vector3.Angle(forward, to) <= m_attackAngle / 2f + 10f;
        foreach (var target in Character.GetAllCharacters().ToArray())
        {
            if (target == m_character || target.IsDead()) continue;
            Vector3 to = target.transform.position - m_character.transform.position;
            if (to.magnitude > m_attackRange + target.GetRadius()) continue;
            if (!InArc(to)) continue;
            if (!m_character.IsPlayer() && !BaseAI.IsEnemy(m_character, target)) continue;
            target.Damage(MakeHit(target.GetCenterPoint(), to.normalized));
            m_hitEffect.Create(target.GetCenterPoint(), Quaternion.identity);
            hitSomething = true;
            if (!m_multiHit) break;
        }
        // and what else stands in the arc: trees, logs, rocks, pieces, each once at its nearest point (a tier
        // too low does nothing to them, they judge it)
        var struck = new HashSet<IDestructible>();
        foreach (var c in Physics.OverlapSphere(origin, m_attackRange, Physics.AllLayers, QueryTriggerInteraction.Ignore))
        {
            if (hitSomething && !m_multiHit) break;
            var d = c.GetComponentInParent<IDestructible>();
            if (d == null || d is Character || !struck.Add(d)) continue;
            Vector3 point = c.ClosestPoint(origin), to = point - origin; to.y = 0f;
            if (!InArc(to)) continue;
            var hit = MakeHit(point, to.normalized); hit.m_hitCollider = c;
            d.Damage(hit);
            m_hitEffect.Create(point, Quaternion.identity);
            hitSomething = true;
        }
        if (hitSomething) m_character.RaiseSkill(m_weapon.m_shared.m_skillType, 1f);
    }
    private void DoAreaAttack()
    {
        Vector3 center = m_character.transform.position + m_character.transform.forward * m_attackOffset;
        foreach (var target in Character.GetAllCharacters().ToArray())
        {
            if (target == m_character || target.IsDead()) continue;
            if (Vector3.Distance(target.transform.position, center) > m_attackRange) continue;
            target.Damage(MakeHit(target.GetCenterPoint(), (target.transform.position - center).normalized));
        }
    }
    private void ProjectileAttackTriggered()
    {
        if (m_attackProjectile == null && (m_ammoItem == null || m_ammoItem.m_shared.m_attack.m_attackProjectile == null)) return;
        var prefab = m_attackProjectile != null ? m_attackProjectile : m_ammoItem.m_shared.m_attack.m_attackProjectile;
        Vector3 spawn = m_character.GetEyePoint();
        Vector3 dir = m_character.GetLookDir();
        for (int i = 0; i < Mathf.Max(1, m_projectiles); i++)
        {
            var go = UnityEngine.Object.Instantiate(prefab, spawn, Quaternion.LookRotation(dir));
            var hit = MakeHit(spawn, dir);
            var proj = go.GetComponent<IProjectile>();
            if (proj != null) proj.Setup(m_character, dir * m_projectileVel, m_attackHitNoise, hit, m_weapon, m_ammoItem);
        }
        if (m_ammoItem != null) m_character.GetInventory().RemoveOneItem(m_ammoItem);
        m_character.RaiseSkill(m_weapon.m_shared.m_skillType, 1f);
    }
    private void DoNonAttack() { if (m_spawnOnTrigger != null) UnityEngine.Object.Instantiate(m_spawnOnTrigger, m_character.transform.position, m_character.transform.rotation); }
    public static GameObject SpawnOnHitTerrain(Vector3 hitPoint, GameObject prefab, Character character, float attackHitNoise, ItemDrop.ItemData weapon, ItemDrop.ItemData ammo, bool randomRotation)
    {
        if (prefab == null) return null;
        var go = UnityEngine.Object.Instantiate(prefab, hitPoint, randomRotation ? Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) : Quaternion.identity);
        var ip = go.GetComponent<IProjectile>();
        if (ip != null) ip.Setup(character, Vector3.zero, attackHitNoise, null, weapon, ammo);
        return go;
    }
}

public interface IProjectile
{
    void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo);
    string GetTooltipString(int itemQuality);
}

public class Projectile : MonoBehaviour, IProjectile
{
    public HitData.DamageTypes m_damage;
    public float m_aoe;
    public bool m_dodgeable;
    public bool m_blockable;
    public float m_attackForce;
    public float m_backstabBonus = 4f;
    public string m_statusEffect = "";
    public int m_statusEffectHash;
    public float m_ttl = 4f;
    public float m_gravity;
    public float m_drag;
    public float m_rayRadius;
    public float m_hitNoise = 50f;
    public EffectList m_hitEffects = new EffectList();
    public bool m_spawnOnTtl;
    public GameObject m_spawnOnHit;
    public float m_spawnOnHitChance = 1f;
    public int m_spawnCount = 1;
    public Vector3 m_spawnOffset = Vector3.zero;
    public bool m_spawnFacingRotation;
    public EffectList m_spawnOnHitEffects = new EffectList();
    public GameObject m_visual;
    public bool m_onlySpawnedProjectilesDealDamage;
    public bool m_aoeSkipWearNTear;
    public Action<Collider, Vector3, bool> m_onHit;
    protected ZNetView m_nview;
    protected Character m_owner;
    protected Vector3 m_vel = Vector3.zero;
    protected HitData m_originalHitData;
    protected ItemDrop.ItemData m_weapon;
    protected ItemDrop.ItemData m_ammo;
    protected float m_skill;
    protected Skills.SkillType m_raiseSkill;
    protected bool m_didHit;
    protected float m_time;

    protected virtual void Awake() { m_nview = GetComponent<ZNetView>(); }
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner; m_vel = velocity; m_originalHitData = hitData; m_weapon = item; m_ammo = ammo;
        if (hitNoise >= 0f) m_hitNoise = hitNoise;
        if (hitData != null) { m_damage = hitData.m_damage; m_blockable = hitData.m_blockable; m_dodgeable = hitData.m_dodgeable; m_attackForce = hitData.m_pushForce; m_backstabBonus = hitData.m_backstabBonus; m_raiseSkill = hitData.m_skill; }
        if (item != null) m_skill = owner != null ? owner.GetSkillFactor(item.m_shared.m_skillType) : 0f;
    }
    public string GetTooltipString(int itemQuality) => "";
    private void FixedUpdate()
    {
        if (m_didHit) return;
        float dt = Time.fixedDeltaTime;
        m_time += dt;
        m_vel += Vector3.down * m_gravity * dt;
        Vector3 from = transform.position, to = from + m_vel * dt;
        // Only characters are tested along the step from this position to the next, by distance to
        // the segment, so in this stub a projectile never hits terrain, buildings or other
        // colliders and flies on until its time runs out. The game's projectile casts against the
        // world's colliders.
        foreach (var c in Character.GetAllCharacters().ToArray())
        {
            if (c == m_owner || c.IsDead()) continue;
            if (DistanceToSegment(c.GetCenterPoint(), from, to) < 0.6f + m_rayRadius) { transform.position = c.GetCenterPoint(); OnHit(null, c.GetCenterPoint(), false, -m_vel.normalized); return; }
        }
        transform.position = to;
        if (m_vel.sqrMagnitude > 0f) transform.rotation = Quaternion.LookRotation(m_vel.normalized);
        if (m_time > m_ttl) { if (m_spawnOnTtl) SpawnOnHit(null, null, -m_vel.normalized); Remove(); }
    }
    private static float DistanceToSegment(Vector3 p, Vector3 a, Vector3 b)
    {
        Vector3 ab = b - a; float t = ab.sqrMagnitude > 0f ? Mathf.Clamp01(Vector3.Dot(p - a, ab) / ab.sqrMagnitude) : 0f;
        return Vector3.Distance(p, a + ab * t);
    }
    private void OnHit(Collider collider, Vector3 hitPoint, bool water, Vector3 normal)
    {
        if (m_didHit) return;
        m_didHit = true;
        m_onHit?.Invoke(collider, hitPoint, water);
        if (m_aoe > 0f) DoAOE(hitPoint);
        else
        {
            GameObject go = collider != null ? collider.gameObject : null;
            Character target = null;
            float best = float.MaxValue;
            foreach (var c in Character.GetAllCharacters()) { float d = Vector3.Distance(c.GetCenterPoint(), hitPoint); if (c != m_owner && d < best && d < 1f) { best = d; target = c; } }
            var destructible = target != null ? (IDestructible)target : (go != null ? go.GetComponentInParent<IDestructible>() : null);
            if (destructible != null)
            {
                var hit = MakeHit(hitPoint, m_vel.normalized);
                destructible.Damage(hit);
                if (m_owner != null && m_raiseSkill != Skills.SkillType.None) m_owner.RaiseSkill(m_raiseSkill, 1f);
            }
        }
        m_hitEffects.Create(hitPoint, Quaternion.identity);
        SpawnOnHit(go: collider != null ? collider.gameObject : null, collider: collider, normal: normal);
        Remove();
    }
    private HitData MakeHit(Vector3 point, Vector3 dir)
    {
        var hit = new HitData { m_damage = m_damage, m_pushForce = m_attackForce, m_backstabBonus = m_backstabBonus, m_point = point, m_dir = dir, m_dodgeable = m_dodgeable, m_blockable = m_blockable, m_ranged = true, m_statusEffect = m_statusEffect, m_skill = m_raiseSkill, m_skillLevel = m_skill * 100f };
        hit.m_hitType = m_owner != null && m_owner.IsPlayer() ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit;
        if (m_owner != null) hit.SetAttacker(m_owner);
        return hit;
    }
    private void DoAOE(Vector3 hitPoint)
    {
        foreach (var c in Character.GetAllCharacters().ToArray())
            if (c != m_owner && !c.IsDead() && Vector3.Distance(c.GetCenterPoint(), hitPoint) < m_aoe) c.Damage(MakeHit(c.GetCenterPoint(), (c.GetCenterPoint() - hitPoint).normalized));
    }
    private void SpawnOnHit(GameObject go, Collider collider, Vector3 normal)
    {
        if (m_spawnOnHit == null || UnityEngine.Random.value > m_spawnOnHitChance) return;
        for (int i = 0; i < Mathf.Max(1, m_spawnCount); i++)
        {
            var spawned = UnityEngine.Object.Instantiate(m_spawnOnHit, transform.position + m_spawnOffset, m_spawnFacingRotation ? transform.rotation : Quaternion.identity);
            var ip = spawned.GetComponent<IProjectile>();
            if (ip != null) ip.Setup(m_owner, m_vel, m_hitNoise, m_originalHitData, m_weapon, m_ammo);
        }
        m_spawnOnHitEffects.Create(transform.position, Quaternion.identity);
    }
    private void Remove() { if (m_nview != null && m_nview.IsValid()) m_nview.Destroy(); else UnityEngine.Object.Destroy(gameObject); }
    public Character GetOwner() => m_owner;
}

public class Aoe : MonoBehaviour, IProjectile
{
    public HitData.DamageTypes m_damage;
    public bool m_dodgeable;
    public bool m_blockable;
    public int m_toolTier;
    public float m_attackForce;
    public float m_backstabBonus = 4f;
    public string m_statusEffect = "";
    public bool m_hitOwner;
    public bool m_hitFriendly = true;
    public bool m_hitEnemy = true;
    public bool m_hitCharacters = true;
    public float m_radius = 4f;
    public float m_ttl = 4f;
    public float m_hitInterval = 1f;
    public Skills.SkillType m_skill;
    public EffectList m_hitEffects = new EffectList();
    protected ZNetView m_nview;
    protected Character m_owner;
    protected float m_hitTimer;
    protected float m_time;
    protected HitData m_hitData;
    private readonly List<GameObject> m_hitList = new List<GameObject>();

    protected virtual void Awake() { m_nview = GetComponentInParent<ZNetView>(); }
    /// <summary>
    /// Velocity, hit noise, weapon and ammo are ignored, and the stored hit data is never used when
    /// hits are made, so the prefab's own damage values always apply; in the game the attack's hit
    /// data can set this area's damage.
    /// </summary>
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo) { m_owner = owner; m_hitData = hitData; }
    public string GetTooltipString(int itemQuality) => "";
    private void FixedUpdate()
    {
        float dt = Time.fixedDeltaTime;
        m_time += dt;
        if (m_hitInterval > 0f) { m_hitTimer -= dt; if (m_hitTimer <= 0f) { m_hitTimer = m_hitInterval; m_hitList.Clear(); CheckHits(); } }
        if (m_ttl > 0f && m_time > m_ttl) { if (m_nview != null && m_nview.IsValid()) m_nview.Destroy(); else UnityEngine.Object.Destroy(gameObject); }
    }
    private void CheckHits()
    {
        if (!m_hitCharacters) return;
        // Only characters are checked in this stub; the game's Aoe also takes objects found by a
        // physics sphere overlap, so destructibles such as trees and rocks are hit as well.
        foreach (var c in Character.GetAllCharacters().ToArray())
            if (Vector3.Distance(c.GetCenterPoint(), transform.position) < m_radius) OnHit(null, c.GetCenterPoint(), c);
    }
    private bool OnHit(Collider collider, Vector3 hitPoint, Character character = null)
    {
        if (character == null || m_hitList.Contains(character.gameObject)) return false;
        if (character == m_owner && !m_hitOwner) return false;
        bool enemy = m_owner == null || BaseAI.IsEnemy(m_owner, character) || (m_owner.IsPlayer() && character.IsPlayer());
        if ((enemy && !m_hitEnemy) || (!enemy && !m_hitFriendly)) return false;
        m_hitList.Add(character.gameObject);
        var hit = new HitData { m_damage = m_damage, m_toolTier = (short)m_toolTier, m_pushForce = m_attackForce, m_backstabBonus = m_backstabBonus, m_dodgeable = m_dodgeable, m_blockable = m_blockable, m_statusEffect = m_statusEffect, m_skill = m_skill, m_point = hitPoint, m_dir = (hitPoint - transform.position).normalized };
        hit.m_hitType = m_owner != null && m_owner.IsPlayer() ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit;
        if (m_owner != null) hit.SetAttacker(m_owner);
        character.Damage(hit);
        m_hitEffects.Create(hitPoint, Quaternion.identity);
        return true;
    }
}

public class Destructible : MonoBehaviour, IDestructible
{
    public Action m_onDestroyed;
    public Action m_onDamaged;
    public DestructibleType m_destructibleType = DestructibleType.Default;
    public float m_health = 1f;
    public HitData.DamageModifiers m_damages;
    public float m_minDamageTreshold;
    public int m_minToolTier;
    public GameObject m_spawnWhenDestroyed;
    public EffectList m_destroyedEffect = new EffectList();
    public EffectList m_hitEffect = new EffectList();
    protected ZNetView m_nview;
    protected bool m_destroyed;
    private float m_healthValue = -1f;

    protected virtual void Awake() { m_nview = GetComponent<ZNetView>(); if (m_nview != null) m_nview.Register<HitData>("RPC_Damage", RPC_Damage); }
    public DestructibleType GetDestructibleType() => m_destructibleType;
    public float GetHealth() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat("health", m_health) : (m_healthValue < 0f ? m_health : m_healthValue);
    public void Damage(HitData hit) { if (m_destroyed) return; if (!Rpc.Send(m_nview, "RPC_Damage", hit.Clone())) RPC_Damage(0L, hit); }
    private void RPC_Damage(long sender, HitData hit)
    {
        if (m_destroyed || hit == null) return;
        float health = GetHealth();
        hit.ApplyResistance(m_damages, out HitData.DamageModifier mod);
        float total = hit.GetTotalDamage();
        if (hit.m_toolTier < m_minToolTier) total = 0f;
        if (total <= m_minDamageTreshold) return;
        health -= total;
        m_healthValue = health;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set("health", health);
        m_hitEffect.Create(hit.m_point, Quaternion.identity, transform);
        m_onDamaged?.Invoke();
        if (health <= 0f) Destroy(hit);
    }
    private void Destroy(HitData hit = null)
    {
        if (m_destroyed) return;
        m_destroyed = true;
        m_destroyedEffect.Create(transform.position, transform.rotation, transform);
        m_onDestroyed?.Invoke();
        if (m_spawnWhenDestroyed != null) UnityEngine.Object.Instantiate(m_spawnWhenDestroyed, transform.position, transform.rotation);
        var drops = GetComponent<DropOnDestroyed>();
        if (drops != null) drops.OnDestroyed();
        if (m_nview != null && m_nview.IsValid()) m_nview.Destroy(); else UnityEngine.Object.Destroy(gameObject);
    }
}
