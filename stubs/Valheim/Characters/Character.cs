// The game's stand-in: Character (a living thing in the world: health that Damage takes and Heal gives,
// faction, status effects, movement values, death) and the interfaces of things that can be hit or used.
using System;
using System.Collections.Generic;
using UnityEngine;

// The game's RPCs on one machine: a call goes through the object's view to its owner (here) when the
// object has a network view, else it is handled at once.
internal static class Rpc
{
    internal static bool Send(ZNetView nview, string method, params object[] args)
    {
        if (nview == null || !nview.IsValid() || ZRoutedRpc.instance == null) return false;
        nview.InvokeRPC(method, args);
        return true;
    }
}

public interface IDestructible
{
    DestructibleType GetDestructibleType();
    void Damage(HitData hit);
}

public interface IHitProjectile
{
    bool OnProjectileHit(Character owner, ItemDrop.ItemData weapon, Projectile projectile, Collider collider, Vector3 hitPoint, bool water, Vector3 normal);
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

[Flags]
public enum DestructibleType { None = 0, Default = 1, Tree = 2, Character = 4 }

public class Character : MonoBehaviour, IDestructible, Hoverable
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, PlainsMonsters = 7, Boss = 8, Dverger = 10, PlayerSpawned = 11, TrainingDummy = 12 }

    internal static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public string m_group = "";
    public Faction m_faction = Faction.AnimalsVeg;
    public bool m_boss;
    public string m_bossEvent = "";
    public string m_defeatSetGlobalKey = "";
    public bool m_tolerateWater = true;
    public bool m_tolerateFire;
    public bool m_tolerateSmoke = true;
    public float m_staggerDamageFactor;
    public float m_walkSpeed = 5f;
    public float m_speed = 10f;
    public float m_turnSpeed = 300f;
    public float m_runSpeed = 20f;
    public float m_flySlowSpeed = 5f;
    public float m_flyFastSpeed = 12f;
    public float m_acceleration = 1f;
    public float m_jumpForce = 10f;
    public float m_jumpForceForward;
    public float m_jumpForceTiredFactor = 0.7f;
    public bool m_canSwim = true;
    public float m_swimDepth = 2f;
    public float m_swimSpeed = 2f;
    public bool m_flying;
    public float m_health = 10f;
    public HitData.DamageModifiers m_damageModifiers;
    public EffectList m_deathEffects = new EffectList();
    public EffectList m_jumpEffects = new EffectList();
    public Transform m_eye;
    public Transform m_head;

    public ZNetView m_nview;
    protected SEMan m_seman;
    protected BaseAI m_baseAI;
    protected Rigidbody m_body;
    protected Collider m_collider;
    protected ZSyncAnimation m_zanim;
    protected Animator m_animator;
    protected CharacterAnimEvent m_animEvent;
    protected Vector3 m_currentVel;
    protected Vector3 m_moveDir;
    protected Vector3 m_lookDir = Vector3.forward;
    protected Quaternion m_lookYaw = Quaternion.identity;
    protected bool m_run;
    protected bool m_walk;
    protected bool m_crouchToggled;
    protected float m_jumpTimer;
    protected float m_lastGroundTouch;
    protected float m_maxAirAltitude = -10000f;
    protected bool m_slipping;
    protected float m_fallTimer;
    protected bool m_onGround = true;
    protected bool m_tamed;
    protected int m_level = 1;
    protected float m_maxHealth = 10f;
    protected float m_currentHealth = -1f;
    protected bool m_dead;
    protected float m_staggerDamage;
    protected float m_staggerTimer;
    protected bool m_attached;
    protected float m_backstabTime = -99999f;
    protected HitData m_lastHit;
    protected float m_lastHitTime = -99999f;
    public GameObject m_visual;
    protected Character m_lastHitBy;
    protected bool m_inWater;
    protected float m_waterLevel = -10000f;
    protected float m_liquidLevel = -10000f;

    public Action<float, Character> m_onDamaged;
    public Action m_onDeath;
    public Action<int> m_onLevelSet;
    public Action<Vector3> m_onLand;

    protected virtual void Awake()
    {
        if (!s_characters.Contains(this)) s_characters.Add(this);
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null) m_nview = gameObject.AddComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_collider = GetComponent<Collider>();
        m_zanim = GetComponent<ZSyncAnimation>();
        m_animator = GetComponentInChildren<Animator>();
        m_animEvent = GetComponentInChildren<CharacterAnimEvent>();
        m_baseAI = GetComponent<BaseAI>();
        m_seman = new SEMan(this, m_nview);
        if (m_nview != null) m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
        m_currentHealth = -1f;
        SetupMaxHealth();
    }

    protected virtual void OnDestroy() { s_characters.Remove(this); }

    // The engine's fixed step drives the character like the game's updater does.
    private void FixedUpdate()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        CustomFixedUpdate(Time.fixedDeltaTime);
    }

    public virtual void CustomFixedUpdate(float fixedDeltaTime)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_seman.Update(m_nview.GetZDO(), fixedDeltaTime);
        if (IsDead()) { if (m_body != null) m_body.linearVelocity = Vector3.zero; return; }
        UpdateGroundContact(fixedDeltaTime);
        UpdateGroundTilt(fixedDeltaTime);
        UpdateMotion(fixedDeltaTime);
        UpdateRotation(m_turnSpeed, fixedDeltaTime, false);
        UpdateStagger(fixedDeltaTime);
        m_jumpTimer += fixedDeltaTime;
    }

    protected virtual void UpdateMotion(float dt)
    {
        float speed = m_run ? m_runSpeed * GetRunSpeedFactor() : (m_walk ? m_walkSpeed : m_speed * GetJogSpeedFactor());
        if (IsSwimming()) speed = m_swimSpeed;
        if (InTar()) speed *= 0.5f;
        Vector3 dir = m_moveDir;
        float s = speed;
        m_seman.ApplyStatusEffectSpeedMods(ref s, dir);
        Vector3 vel = dir * s;
        m_seman.ModifyWalkVelocity(ref vel);
        float vy = m_currentVel.y;
        Vector3 horizontal = Vector3.Lerp(new Vector3(m_currentVel.x, 0f, m_currentVel.z), new Vector3(vel.x, 0f, vel.z), Mathf.Clamp01(m_acceleration));
        if (m_flying) vy = vel.y;
        else if (!m_onGround) vy -= 20f * dt;
        else if (vy < 0f) vy = 0f;
        m_currentVel = new Vector3(horizontal.x, vy, horizontal.z);
        if (m_body != null) m_body.linearVelocity = m_currentVel;
        if (m_currentVel.sqrMagnitude <= 0f) return;
        Vector3 pos = transform.position + m_currentVel * dt;
        if (!m_flying)
        {
            float ground = GetGroundLevel(pos);
            if (pos.y <= ground) { pos.y = ground; if (m_currentVel.y < 0f) m_currentVel.y = 0f; if (!m_onGround) { transform.position = pos; Landed(); } }
            else if (pos.y > ground + 0.1f && m_onGround && m_currentVel.y > 0f) m_onGround = false;
        }
        // a body that is not kinematic is moved there by the physics step, at the velocity that reaches it
        if (m_body != null && !m_body.isKinematic) m_body.linearVelocity = (pos - transform.position) / dt;
        else transform.position = pos;
    }
    // The ground under a point: the world's terrain where there is one, else where the character stood.
    protected float GetGroundLevel(Vector3 p)
    {
        if (ZoneSystem.instance != null) return ZoneSystem.instance.GetGroundHeight(p);
        return m_onGround ? transform.position.y : m_standingLevel;
    }
    protected float m_standingLevel;
    private void Landed()
    {
        m_onGround = true;
        float fall = m_maxAirAltitude - transform.position.y;
        m_maxAirAltitude = transform.position.y;
        if (IsPlayer() && fall > 4f && !m_flying)
        {
            float damage = Mathf.Clamp01((fall - 4f) / 16f) * 100f;
            m_seman.ModifyFallDamage(damage, ref damage);
            if (damage > 0f)
            {
                var hit = new HitData(); hit.m_damage.m_damage = damage; hit.m_point = transform.position; hit.m_dir = Vector3.up; hit.m_hitType = HitData.HitType.Fall;
                Damage(hit);
            }
        }
        m_onLand?.Invoke(transform.position);
    }
    protected virtual void UpdateGroundContact(float dt)
    {
        if (m_onGround) { m_lastGroundTouch = 0f; m_fallTimer = 0f; m_maxAirAltitude = transform.position.y; m_standingLevel = transform.position.y; return; }
        m_lastGroundTouch += dt;
        m_fallTimer += dt;
        m_maxAirAltitude = Mathf.Max(m_maxAirAltitude, transform.position.y);
    }
    protected void ResetGroundContact() { m_onGround = false; m_lastGroundTouch = 0f; }
    protected virtual void UpdateGroundTilt(float dt) { }
    // A creature turns toward where it walks, or else toward where it looks; the player turns with the mouse.
    protected void UpdateRotation(float turnSpeed, float dt, bool smooth)
    {
        if (IsPlayer()) return;
        Vector3 dir = m_moveDir.sqrMagnitude > 0.0001f ? m_moveDir : m_lookDir;
        dir.y = 0f;
        if (dir.sqrMagnitude < 0.0001f) return;
        transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(dir.normalized), turnSpeed * dt);
    }
    private void UpdateStagger(float dt) { if (m_staggerTimer > 0f) m_staggerTimer -= dt; m_staggerDamage = Mathf.Max(0f, m_staggerDamage - GetMaxHealth() * 0.1f * dt); }

    // Health.
    protected virtual void SetupMaxHealth() { SetMaxHealth(m_health * Mathf.Max(1, m_level)); }
    public float GetHealth()
    {
        if (m_nview != null && m_nview.IsValid()) return m_nview.GetZDO().GetFloat("health", GetMaxHealth());
        return m_currentHealth < 0f ? GetMaxHealth() : m_currentHealth;
    }
    public void SetHealth(float health)
    {
        if (health < 0f) health = 0f;
        m_currentHealth = health;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set("health", health);
        if (health <= 0f && !m_dead) OnDeath();
    }
    public virtual float GetMaxHealth()
    {
        if (m_nview != null && m_nview.IsValid()) return m_nview.GetZDO().GetFloat("max_health", m_maxHealth);
        return m_maxHealth;
    }
    public virtual void SetMaxHealth(float health)
    {
        m_maxHealth = health;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set("max_health", health);
        if (GetHealth() > health) SetHealth(health);
    }
    public float GetHealthPercentage() { float max = GetMaxHealth(); return max > 0f ? GetHealth() / max : 0f; }
    public virtual bool IsDead() => m_dead;
    public void Heal(float hp, bool showText = true)
    {
        if (hp <= 0f || IsDead()) return;
        SetHealth(Mathf.Min(GetHealth() + hp, GetMaxHealth()));
    }

    // Hits: Damage sends the hit to the owner, who takes it in RPC_Damage.
    public virtual void Damage(HitData hit)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        if (!Rpc.Send(m_nview, "RPC_Damage", hit.Clone())) RPC_Damage(0L, hit);
    }
    protected virtual void RPC_Damage(long sender, HitData hit)
    {
        if (IsDead() || hit == null) return;
        if (IsTeleporting()) return;
        if (hit.m_dodgeable && IsDodgeInvincible()) return;
        Character attacker = hit.GetAttacker();
        if (hit.HaveAttacker() && attacker == null) return;
        if (attacker != null && !attacker.IsPlayer()) { float mult = 1f; hit.ApplyModifier(mult); }
        if (hit.m_blockable && BlockAttack(hit, attacker)) return;
        if (m_baseAI != null && m_baseAI.IsAggravatable() && !m_baseAI.IsAggravated() && attacker != null && attacker.IsPlayer()) m_baseAI.SetAggravated(true, BaseAI.AggravatedReason.Damage);
        if (m_baseAI != null && !m_baseAI.IsAlerted() && hit.m_backstabBonus > 1f && Time.time - m_backstabTime > 300f) { m_backstabTime = Time.time; hit.ApplyModifier(hit.m_backstabBonus); }
        if (IsStaggering() && !IsPlayer()) hit.ApplyModifier(2f);
        m_seman.OnDamaged(hit, attacker);
        if (m_baseAI != null && attacker != null) m_baseAI.OnDamaged(hit.GetTotalDamage(), attacker);
        HitData.DamageModifiers mods = GetDamageModifiers();
        hit.ApplyResistance(mods, out HitData.DamageModifier mod);
        if (IsPlayer()) hit.ApplyArmor(GetBodyArmor());
        float poison = hit.m_damage.m_poison, fire = hit.m_damage.m_fire, spirit = hit.m_damage.m_spirit;
        hit.m_damage.m_poison = 0f; hit.m_damage.m_fire = 0f; hit.m_damage.m_spirit = 0f;
        ApplyDamage(hit, true, true, mod);
        if (fire > 0f && !IsDead() && m_seman.AddStatusEffect(SEMan.s_statusEffectBurning, true) is SE_Burning burn) burn.AddFireDamage(fire);
        if (spirit > 0f && !IsDead() && m_seman.AddStatusEffect(SEMan.s_statusEffectBurning, true) is SE_Burning sb) sb.AddSpiritDamage(spirit);
        if (poison > 0f && !IsDead() && !IsDead()) { var ph = new HitData(); ph.m_damage.m_damage = poison; ph.m_hitType = HitData.HitType.Poisoned; ApplyDamage(ph, true, false); }
        AddStaggerDamage(hit.m_damage.GetTotalStaggerDamage() * hit.m_staggerMultiplier, hit.m_dir);
        m_lastHit = hit; m_lastHitTime = Time.time; m_lastHitBy = attacker;
        if (hit.m_pushForce > 0f) ApplyPushback(hit);
        if (!string.IsNullOrEmpty(hit.m_statusEffect) && !IsDead()) m_seman.AddStatusEffect(hit.m_statusEffect.GetStableHashCode(), true, (int)hit.m_itemLevel, hit.m_skillLevel);
    }
    public virtual void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod = HitData.DamageModifier.Normal)
    {
        if (IsDead() || IsTeleporting() || InGodMode() || InGhostMode()) return;
        float total = hit.GetTotalDamage();
        if (total <= 0f) return;
        float health = GetHealth() - total;
        if (health <= 0f && InCheatMode()) health = 1f;
        m_onDamaged?.Invoke(total, hit.GetAttacker());
        SetHealth(health);
    }
    private void AddStaggerDamage(float damage, Vector3 forceDirection)
    {
        if (m_staggerDamageFactor <= 0f && !IsPlayer()) return;
        m_staggerDamage += damage;
        float limit = GetMaxHealth() * (IsPlayer() ? 0.4f : m_staggerDamageFactor);
        if (limit > 0f && m_staggerDamage >= limit) { m_staggerDamage = 0f; Stagger(forceDirection); }
    }
    public void Stagger(Vector3 forceDirection)
    {
        if (IsDead()) return;
        m_staggerTimer = 1f;
        m_currentVel = Vector3.zero;
    }
    public bool IsStaggering() => m_staggerTimer > 0f;
    public virtual void ApplyPushback(HitData hit) { ApplyPushback(hit.m_dir, hit.m_pushForce); }
    public void ApplyPushback(Vector3 dir, float pushForce)
    {
        if (pushForce == 0f) return;
        dir.y = 0f;
        m_pushForce += dir.normalized * (pushForce / Mathf.Max(1f, GetMass()));
        m_currentVel += m_pushForce;
        m_pushForce = Vector3.zero;
    }
    protected Vector3 m_pushForce;
    public virtual float GetMass() => 50f;
    public virtual HitData.DamageModifiers GetDamageModifiers(WeakSpot weakspot = null)
    {
        var mods = m_damageModifiers.Clone();
        ApplyArmorDamageMods(ref mods);
        m_seman.ApplyDamageMods(ref mods);
        return mods;
    }
    public virtual void ApplyArmorDamageMods(ref HitData.DamageModifiers mods) { }
    public virtual float GetBodyArmor() => 0f;
    protected virtual bool BlockAttack(HitData hit, Character attacker) => false;
    public virtual bool IsDodgeInvincible() => false;
    public virtual bool InGodMode() => false;
    public virtual bool InGhostMode() => false;
    public virtual bool InCheatMode() => false;
    public virtual bool IsTeleporting() => false;

    public virtual void OnDeath()
    {
        if (m_dead) return;
        m_dead = true;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_dead, true);
        m_deathEffects.Create(transform.position, transform.rotation, transform);
        if (!string.IsNullOrEmpty(m_defeatSetGlobalKey) && ZoneSystem.instance != null) ZoneSystem.instance.SetGlobalKey(m_defeatSetGlobalKey);
        m_onDeath?.Invoke();
        var drop = GetComponent<CharacterDrop>();
        if (drop != null) drop.OnDeath();
        if (m_nview != null && m_nview.IsValid()) m_nview.Destroy(); else UnityEngine.Object.Destroy(gameObject);
    }

    // Identity and relations.
    public virtual bool IsPlayer() => false;
    public ZDOID GetZDOID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
    internal static Character FindByZDOID(ZDOID id)
    {
        if (id.IsNone()) return null;
        foreach (var c in s_characters) if (c != null && c.m_nview != null && c.m_nview.IsValid() && c.m_nview.GetZDO().m_uid == id) return c;
        return null;
    }
    public bool IsOwner() => m_nview != null && m_nview.IsValid() && m_nview.IsOwner();
    public Faction GetFaction() => m_faction;
    public string GetGroup() => m_group;
    public bool IsBoss() => m_boss;
    public bool IsTamed() => m_tamed || (m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool("tamed", false));
    public void SetTamed(bool tamed)
    {
        if (m_nview == null || !m_nview.IsValid() || IsTamed() == tamed) return;
        m_tamed = tamed;
        m_nview.GetZDO().Set("tamed", tamed);
    }
    public int GetLevel() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetInt("level", m_level) : m_level;
    public void SetLevel(int level)
    {
        if (level < 1) return;
        m_level = level;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set("level", level);
        SetupMaxHealth();
        m_onLevelSet?.Invoke(level);
    }
    public SEMan GetSEMan() => m_seman;
    // The world's clock (the network time), as the game keeps times in its objects.
    public static System.DateTime Now() => ZNet.instance != null ? ZNet.instance.GetTime() : new System.DateTime(2000, 1, 1).AddSeconds(Time.time);
    public long GetOwner() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetOwner() : 0L;
    public virtual void AddStamina(float v) { }
    public virtual float GetEquipmentMovementModifier() => 0f;
    public virtual bool HaveRider() => false;
    public bool InInterior() => InInterior(transform.position);
    public static bool InInterior(Vector3 position) => position.y > 3000f;
    public static bool InInterior(Transform me) => me != null && InInterior(me.position);
    public void ForceJump(Vector3 vel, bool effects = true)
    {
        if (IsDead()) return;
        m_jumpTimer = 0f;
        m_onGround = false;
        m_currentVel = vel;
        if (effects) m_jumpEffects.Create(transform.position, transform.rotation, transform);
    }
    public void Land() { if (!m_flying) return; m_flying = false; }
    public bool IsDebugFlying() => false;
    public virtual bool InCutscene() => false;
    public ZSyncAnimation GetZAnim() => m_zanim;
    public BaseAI GetBaseAI() => m_baseAI;
    public virtual Skills GetSkills() => null;
    public virtual float GetSkillFactor(Skills.SkillType skill) => 0f;
    public virtual void RaiseSkill(Skills.SkillType skill, float value = 1f) { }
    public virtual bool UseStamina(float stamina) => true;
    public virtual bool HaveStamina(float amount = 0f) => true;
    public virtual float GetStamina() => 0f;
    public virtual float GetMaxStamina() => 0f;
    public virtual void UseEitr(float eitr) { }
    public virtual bool HaveEitr(float amount = 0f) => true;
    public virtual float GetEitr() => 0f;
    public virtual float GetMaxEitr() => 0f;
    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool showInChat = false) { }
    public virtual string GetHoverText() => "";
    public virtual string GetHoverName() => Localization.instance != null ? Localization.instance.Localize(m_name) : m_name;
    public DestructibleType GetDestructibleType() => DestructibleType.Character;

    // Movement state.
    public virtual bool IsOnGround() => m_onGround;
    public bool IsSwimming() => m_inWater && InWater() && m_canSwim;
    public bool InWater() => m_waterLevel > transform.position.y;
    public bool InLiquid() => m_liquidLevel > transform.position.y || InWater();
    public bool InTar() => false;
    public float GetLiquidLevel() => m_liquidLevel;
    public bool IsFlying() => m_flying;
    public virtual bool IsEncumbered() => false;
    public virtual bool IsCrouching() => false;
    public bool IsRunning() => m_run && m_moveDir.magnitude > 0.1f;
    public virtual bool IsAttached() => m_attached;
    public virtual bool IsSitting() => false;
    public virtual bool InAttack() => false;
    public virtual bool IsBlocking() => false;
    public virtual bool InDodge() => false;
    public Vector3 GetVelocity() => m_currentVel;
    public void SetMoveDir(Vector3 dir) { m_moveDir = Vector3.ClampMagnitude(dir, 1f); }
    public Vector3 GetMoveDir() => m_moveDir;
    public void SetRun(bool run) { m_run = run; }
    public void SetLookDir(Vector3 dir, float transitionTime = 0f) { if (dir.sqrMagnitude > 0f) m_lookDir = dir.normalized; }
    public Vector3 GetLookDir() => m_lookDir;
    public virtual void Jump(bool force = false)
    {
        if (!force && (!IsOnGround() || IsDead() || m_jumpTimer < 0.2f)) return;
        float cost = GetJumpStaminaUsage();
        if (cost > 0f)
        {
            float use = cost;
            m_seman.ModifyJumpStaminaUsage(cost, ref use);
            if (!force && !HaveStamina(use)) { Message(MessageHud.MessageType.Center, "$msg_nostamina"); return; }
            UseStamina(use);
        }
        Vector3 jump = m_moveDir * m_jumpForceForward;
        jump.y = m_jumpForce * (HaveStamina() ? 1f : m_jumpForceTiredFactor);
        m_seman.ApplyStatusEffectJumpMods(ref jump);
        m_jumpTimer = 0f;
        ResetGroundContact();
        m_currentVel = new Vector3(m_currentVel.x + jump.x, jump.y, m_currentVel.z + jump.z);
        m_jumpEffects.Create(transform.position, transform.rotation, transform);
    }
    protected virtual float GetJumpStaminaUsage() => 0f;
    public virtual float GetJogSpeedFactor() => 1f;
    public virtual float GetRunSpeedFactor() => 1f;
    public Vector3 GetCenterPoint() => m_collider != null ? m_collider.bounds.center : transform.position + Vector3.up;
    public Vector3 GetTopPoint() => transform.position + Vector3.up * 2f;
    public float GetRadius() => 0.5f;
    public float GetHeight() => 2f;
    public Vector3 GetEyePoint() => m_eye != null ? m_eye.position : transform.position + Vector3.up * 1.6f;
    public Vector3 GetHeadPoint() => (m_head != null ? m_head : transform).position;
    public Ship GetStandingOnShip() => null;

    // Everyone in the world.
    public static List<Character> GetAllCharacters() { s_characters.RemoveAll(c => c == null); return s_characters; }
    public static void GetCharactersInRange(Vector3 point, float radius, List<Character> characters)
    {
        foreach (var c in GetAllCharacters()) if (Vector3.Distance(c.transform.position, point) < radius) characters.Add(c);
    }
}

public class WeakSpot : MonoBehaviour
{
}

