// The game's stand-in: BaseAI (a creature's mind: enemies, alert, aggravation, movement orders),
// MonsterAI and AnimalAI, Tameable, Procreation, CharacterDrop, CharacterAnimEvent, VisEquipment.
using System;
using System.Collections.Generic;
using UnityEngine;

public class BaseAI : MonoBehaviour
{
    public enum AggravatedReason { Damage, Building }

    internal static readonly List<BaseAI> m_instances = new List<BaseAI>();

    public float m_viewRange = 50f;
    public float m_viewAngle = 90f;
    public float m_hearRange = 9999f;
    public bool m_canBeAlerted = true;
    public EffectList m_alertedEffects = new EffectList();
    public float m_randomMoveInterval = 5f;
    public float m_randomMoveRange = 4f;
    public bool m_randomFly;
    public float m_flyAltitudeMin = 3f;
    public float m_flyAltitudeMax = 10f;
    public bool m_avoidFire;
    public bool m_afraidOfFire;
    public bool m_avoidWater = true;
    public bool m_patrol;
    public Action<Vector3> m_onBecameAggravated;

    protected Character m_character;
    protected ZNetView m_nview;
    protected Tameable m_tamable;
    protected Vector3 m_spawnPoint;
    protected bool m_alerted;
    protected bool m_huntPlayer;
    protected Vector3 m_patrolPoint;
    protected bool m_aggravated;
    protected float m_timeSinceHurt = 99999f;
    protected float m_randomMoveUpdateTimer;
    protected Vector3 m_randomMoveTarget;
    protected Vector3 m_moveDir;
    protected bool m_run;

    protected virtual void Awake()
    {
        if (!m_instances.Contains(this)) m_instances.Add(this);
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
        m_tamable = GetComponent<Tameable>();
        m_spawnPoint = transform.position;
        if (m_nview != null && m_nview.IsValid()) m_spawnPoint = m_nview.GetZDO().GetVec3("spawnpoint", transform.position);
    }
    protected virtual void OnDestroy() { m_instances.Remove(this); }
    private void FixedUpdate()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || m_character == null || m_character.IsDead()) return;
        UpdateAI(Time.fixedDeltaTime);
    }
    public virtual bool UpdateAI(float dt)
    {
        m_timeSinceHurt += dt;
        m_idleSoundTimer += dt;
        if (m_idleSoundTimer > m_idleSoundInterval) { m_idleSoundTimer = 0f; DoIdleSound(); }
        return true;
    }
    private float m_idleSoundTimer;
    public float m_idleSoundInterval = 5f;
    public virtual void OnDamaged(float damage, Character attacker) { m_timeSinceHurt = 0f; }

    public bool IsAlerted() => m_alerted;
    public virtual void Alert() { if (m_canBeAlerted && !IsAlerted()) SetAlerted(true); }
    protected virtual void SetAlerted(bool alert)
    {
        if (m_alerted == alert) return;
        m_alerted = alert;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set("alert", alert);
        if (alert) m_alertedEffects.Create(transform.position, Quaternion.identity);
    }
    public bool IsAggravatable() => m_character != null && m_character.m_faction == Character.Faction.Dverger;
    public bool IsAggravated() => m_aggravated;
    public void SetAggravated(bool aggro, AggravatedReason reason)
    {
        if (m_aggravated == aggro) return;
        m_aggravated = aggro;
        if (aggro) m_onBecameAggravated?.Invoke(transform.position);
    }
    public void SetHuntPlayer(bool hunt) { m_huntPlayer = hunt; }
    public virtual bool HuntPlayer() => m_huntPlayer;
    public void SetPatrolPoint() { m_patrol = true; m_patrolPoint = transform.position; }
    public virtual Character GetTargetCreature() => null;
    public bool HaveTarget() => GetTargetCreature() != null;
    public void StopMoving() { m_moveDir = Vector3.zero; if (m_character != null) m_character.SetMoveDir(Vector3.zero); }
    protected bool MoveTo(float dt, Vector3 point, float dist, bool run)
    {
        Vector3 d = point - transform.position; d.y = 0f;
        if (d.magnitude < Mathf.Max(dist, 0.5f)) { StopMoving(); return true; }
        MoveTowards(d.normalized, run);
        return false;
    }
    public void MoveTowards(Vector3 dir, bool run) { m_moveDir = dir; m_run = run; if (m_character != null) { m_character.SetMoveDir(dir); m_character.SetRun(run); } }
    protected void LookAt(Vector3 point) { if (m_character != null) m_character.SetLookDir(point - m_character.GetEyePoint()); }
    protected void RandomMovement(float dt, Vector3 centerPoint, bool snapToGround = false)
    {
        m_randomMoveUpdateTimer -= dt;
        if (m_randomMoveUpdateTimer <= 0f)
        {
            m_randomMoveUpdateTimer = m_randomMoveInterval;
            m_randomMoveTarget = centerPoint + new Vector3(UnityEngine.Random.Range(-m_randomMoveRange, m_randomMoveRange), 0f, UnityEngine.Random.Range(-m_randomMoveRange, m_randomMoveRange));
        }
        MoveTo(dt, m_randomMoveTarget, 0f, false);
    }
    protected void IdleMovement(float dt)
    {
        Vector3 center = m_character.IsTamed() || HuntPlayer() ? transform.position : m_spawnPoint;
        if (m_patrol) center = m_patrolPoint;
        RandomMovement(dt, center);
    }
    protected bool Flee(float dt, Vector3 from)
    {
        Vector3 away = transform.position - from; away.y = 0f;
        MoveTowards(away.normalized, true);
        return true;
    }
    /// <summary>
    /// This body is empty, so the timer in UpdateAI only resets and no sound plays, unlike the
    /// game's BaseAI, which plays its idle sound effects here.
    /// </summary>
    protected void DoIdleSound() { }
    protected Character FindEnemy()
    {
        Character best = null; float bestD = float.MaxValue;
        foreach (var c in Character.GetAllCharacters())
        {
            if (c == m_character || !IsEnemy(m_character, c) || c.IsDead()) continue;
            float d = Vector3.Distance(c.transform.position, transform.position);
            if (d < bestD && (CanSeeTarget(c) || CanHearTarget(c))) { best = c; bestD = d; }
        }
        return best;
    }
    /// <summary>
    /// Here sight is distance alone, shrunk for a player by GetStealthFactor. Unlike the game's
    /// BaseAI, m_viewAngle, line of sight and obstacles are never checked.
    /// </summary>
    public bool CanSeeTarget(Character target)
    {
        if (target == null) return false;
        float range = m_viewRange * (target is Player p ? p.GetStealthFactor() : 1f);
        return Vector3.Distance(target.transform.position, transform.position) <= range;
    }
    /// <summary>
    /// Hearing here is a plain distance test against m_hearRange, not the target's noise as in the
    /// game. With the default of 9999, FindEnemy counts any enemy within 9999 units as sensed.
    /// </summary>
    public bool CanHearTarget(Character target)
    {
        if (target == null) return false;
        return Vector3.Distance(target.transform.position, transform.position) <= m_hearRange;
    }
    public bool IsEnemy(Character other) => IsEnemy(m_character, other);
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b) return false;
        var fa = a.GetFaction(); var fb = b.GetFaction();
        bool aTamed = a.IsTamed(), bTamed = b.IsTamed();
        if (aTamed || bTamed)
        {
            if (aTamed && bTamed) return false;
            if (aTamed && b.IsPlayer()) return false;
            if (bTamed && a.IsPlayer()) return false;
            if (aTamed && fb == Character.Faction.AnimalsVeg) return false;
            if (bTamed && fa == Character.Faction.AnimalsVeg) return false;
            return true;
        }
        if (fa == fb) return false;
        if (fa == Character.Faction.AnimalsVeg || fb == Character.Faction.AnimalsVeg) return false;
        if (fa == Character.Faction.PlayerSpawned && fb == Character.Faction.Players) return false;
        if (fb == Character.Faction.PlayerSpawned && fa == Character.Faction.Players) return false;
        if (fa == Character.Faction.Dverger) { var ai = a.GetBaseAI(); return ai != null && ai.IsAggravated() && b.IsPlayer(); }
        if (fb == Character.Faction.Dverger) { var ai = b.GetBaseAI(); return ai != null && ai.IsAggravated() && a.IsPlayer(); }
        return true;
    }
    public virtual bool IsSleeping() => false;
    public static List<BaseAI> GetAllInstances() => m_instances;
}

public class MonsterAI : BaseAI
{
    public float m_alertRange = 9999f;
    public bool m_fleeIfHurtWhenTargetCantBeReached = true;
    public bool m_fleeIfNotAlerted;
    public float m_fleeIfLowHealth;
    public bool m_enableHuntPlayer;
    public bool m_attackPlayerObjects = true;
    public float m_maxChaseDistance;
    public float m_minAttackInterval;
    public float m_circleTargetInterval;
    public float m_circleTargetDuration = 5f;
    public float m_circleTargetDistance = 10f;
    public bool m_sleeping;
    public float m_wakeupRange = 5f;
    public EffectList m_wakeupEffects = new EffectList();
    public bool m_avoidLand;
    public Func<ItemDrop.ItemData, bool> m_onConsumedItem2;
    public Action<ItemDrop> m_onConsumedItem;
    public List<ItemDrop> m_consumeItems = new List<ItemDrop>();
    public float m_consumeRange = 2f;
    public float m_consumeSearchRange = 5f;
    // Eats food lying near it (what a tameable creature does when hungry).
    private bool UpdateConsumeItem(float dt)
    {
        if (m_consumeItems.Count == 0 || m_targetCreature != null) return false;
        if (m_tamable != null && !m_tamable.IsHungry()) return false;
        foreach (var drop in ItemDrop.s_instances.ToArray())
        {
            if (drop == null || Vector3.Distance(drop.transform.position, transform.position) > m_consumeSearchRange) continue;
            bool edible = false;
            foreach (var c in m_consumeItems) if (c != null && c.m_itemData.m_shared.m_name == drop.m_itemData.m_shared.m_name) edible = true;
            if (!edible) continue;
            if (MoveTo(dt, drop.transform.position, m_consumeRange, false))
            {
                if (m_onConsumedItem2 != null && !m_onConsumedItem2(drop.m_itemData)) return true;
                drop.RemoveOne();
                m_onConsumedItem?.Invoke(drop);
            }
            return true;
        }
        return false;
    }

    protected Character m_targetCreature;
    protected StaticTarget m_targetStatic;
    protected Vector3 m_lastKnownTargetPos = Vector3.zero;
    protected bool m_beenAtLastPos;
    protected float m_timeSinceSensedTargetCreature;
    protected float m_unableToAttackTargetTimer;
    protected float m_timeSinceAttacking;
    protected GameObject m_follow;
    protected float m_updateTargetTimer;

    protected override void Awake()
    {
        base.Awake();
        if (m_nview != null && m_nview.IsValid()) m_sleeping = m_nview.GetZDO().GetBool("sleeping", m_sleeping);
    }
    public override bool UpdateAI(float dt)
    {
        if (!base.UpdateAI(dt)) return false;
        if (m_sleeping) { UpdateSleep(dt); return true; }
        m_timeSinceAttacking += dt;
        m_timeSinceSensedTargetCreature += dt;
        m_updateTargetTimer -= dt;
        if (m_targetCreature != null && (m_targetCreature.IsDead() || !IsEnemy(m_targetCreature))) m_targetCreature = null;
        if (m_updateTargetTimer <= 0f)
        {
            m_updateTargetTimer = 2f;
            var enemy = FindEnemy();
            if (enemy != null) { SetTarget(enemy); }
        }
        // low on health it flees while its last hurt is fresh, then comes back
        if (m_fleeIfLowHealth > 0f && m_character.GetHealthPercentage() < m_fleeIfLowHealth && m_timeSinceHurt < 20f && m_targetCreature != null) { Flee(dt, m_targetCreature.transform.position); return true; }
        if (m_targetCreature != null)
        {
            m_lastKnownTargetPos = m_targetCreature.transform.position;
            m_beenAtLastPos = false;
            m_timeSinceSensedTargetCreature = 0f;
            SetAlerted(true);
            var weapon = (m_character as Humanoid)?.GetCurrentWeapon();
            float range = weapon != null ? weapon.m_shared.m_aiAttackRange : 2f;
            if (Vector3.Distance(m_targetCreature.transform.position, transform.position) > range) MoveTo(dt, m_targetCreature.transform.position, range * 0.8f, true);
            else { StopMoving(); LookAt(m_targetCreature.GetCenterPoint()); DoAttack(m_targetCreature); }
            return true;
        }
        if (UpdateConsumeItem(dt)) return true;
        if (m_follow != null) { Follow(m_follow, dt); return true; }
        IdleMovement(dt);
        return true;
    }
    // Takes the weapon it carries in hand when it has none, as the game's creatures pick their attack.
    private void SelectBestAttack(Humanoid humanoid)
    {
        var current = humanoid.GetCurrentWeapon();
        if (current != null && humanoid.IsItemEquiped(current)) return;
        foreach (var item in humanoid.GetInventory().GetAllItems())
            if (item.IsWeapon() && item.HavePrimaryAttack()) { humanoid.EquipItem(item, false); return; }
    }
    private void DoAttack(Character target)
    {
        var humanoid = m_character as Humanoid;
        if (humanoid == null) return;
        SelectBestAttack(humanoid);
        var weapon = humanoid.GetCurrentWeapon();
        if (weapon == null || humanoid.GetTimeSinceLastAttack() < Mathf.Max(m_minAttackInterval, weapon.m_shared.m_aiAttackInterval)) return;
        if (humanoid.StartAttack(target, false)) m_timeSinceAttacking = 0f;
    }
    private void UpdateSleep(float dt)
    {
        foreach (var p in Player.GetAllPlayers())
            if (Vector3.Distance(p.transform.position, transform.position) < m_wakeupRange) { Wakeup(); return; }
    }
    private void Wakeup()
    {
        if (!m_sleeping) return;
        m_sleeping = false;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set("sleeping", false);
        m_wakeupEffects.Create(transform.position, transform.rotation);
    }
    public override bool IsSleeping() => m_sleeping;
    public void SetTarget(Character attacker)
    {
        if (attacker == null || m_targetCreature != null || (m_targetCreature == attacker)) { if (attacker != null && m_targetCreature == null) m_targetCreature = attacker; return; }
        m_targetCreature = attacker;
        m_lastKnownTargetPos = attacker.transform.position;
        m_beenAtLastPos = false;
        m_targetStatic = null;
    }
    public override void OnDamaged(float damage, Character attacker)
    {
        base.OnDamaged(damage, attacker);
        Wakeup();
        SetAlerted(true);
        SetTarget(attacker);
    }
    public override Character GetTargetCreature() => m_targetCreature;
    public void SetFollowTarget(GameObject go) { m_follow = go; }
    public GameObject GetFollowTarget() => m_follow;
    protected void Follow(GameObject go, float dt)
    {
        float d = Vector3.Distance(go.transform.position, transform.position);
        bool run = d > 10f;
        if (d < 3f) { StopMoving(); return; }
        MoveTo(dt, go.transform.position, 0f, run);
    }
}

public class AnimalAI : BaseAI
{
    public float m_timeToSafe = 4f;
    protected Character m_target;
    protected float m_inDangerTimer;
    public override bool UpdateAI(float dt)
    {
        if (!base.UpdateAI(dt)) return false;
        m_inDangerTimer += dt;
        if (m_target != null && (m_target.IsDead() || Vector3.Distance(m_target.transform.position, transform.position) > m_viewRange)) m_target = null;
        if (m_target == null) { var enemy = FindEnemy(); if (enemy != null) { m_target = enemy; m_inDangerTimer = 0f; } }
        if (m_target != null && m_inDangerTimer < m_timeToSafe) { SetAlerted(true); Flee(dt, m_target.transform.position); return true; }
        SetAlerted(false);
        IdleMovement(dt);
        return true;
    }
    public override void OnDamaged(float damage, Character attacker)
    {
        base.OnDamaged(damage, attacker);
        m_inDangerTimer = 0f;
        if (attacker != null && m_target == null) m_target = attacker;
    }
    public override Character GetTargetCreature() => m_target;
}

public class Tameable : MonoBehaviour, Interactable, Hoverable
{
    public float m_fedDuration = 30f;
    public float m_tamingTime = 1800f;
    public float m_tamingSpeedMultiplierRange = 60f;
    public bool m_startsTamed;
    public EffectList m_tamedEffect = new EffectList();
    public EffectList m_sootheEffect = new EffectList();
    public EffectList m_petEffect = new EffectList();
    public bool m_commandable;
    public Sadle m_saddle;
    protected Character m_character;
    protected MonsterAI m_monsterAI;
    protected ZNetView m_nview;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
        m_monsterAI = GetComponent<MonsterAI>();
        if (m_monsterAI != null) m_monsterAI.m_onConsumedItem = (Action<ItemDrop>)Delegate.Combine(m_monsterAI.m_onConsumedItem, new Action<ItemDrop>(OnConsumedItem));
        if (m_startsTamed && m_character != null) m_character.SetTamed(true);
    }
    /// <summary>
    /// Here taming advances only through feeding: each eaten item takes m_fedDuration seconds off
    /// TameTimeLeft, and the creature is tamed once that reaches 0. The game's Tameable instead
    /// counts taming down over time while the creature stays fed. With the defaults, 1800 / 30
    /// gives 60 items to tame.
    /// </summary>
    private void OnConsumedItem(ItemDrop item)
    {
        if (IsHungry() && m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set("TameLastFeeding", (long)(Time.time * 10000000.0));
        m_sootheEffect.Create(m_character.GetCenterPoint(), Quaternion.identity);
        DecreaseRemainingTime(m_fedDuration);
        if (GetRemainingTime() <= 0f) Tame();
    }
    private void DecreaseRemainingTime(float time)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        float left = Mathf.Max(0f, GetRemainingTime() - time);
        m_nview.GetZDO().Set("TameTimeLeft", left);
    }
    public float GetRemainingTime() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat("TameTimeLeft", m_tamingTime) : m_tamingTime;
    /// <summary>
    /// Always true here, whereas the game compares the time since the last feeding with
    /// m_fedDuration. So UpdateConsumeItem never skips food because the creature is sated, and each
    /// item eaten counts toward taming.
    /// </summary>
    public bool IsHungry() => true;
    public void Tame()
    {
        if (m_character == null || m_character.IsTamed()) return;
        m_character.SetTamed(true);
        m_tamedEffect.Create(m_character.GetCenterPoint(), Quaternion.identity);
    }
    public bool IsTamed() => m_character != null && m_character.IsTamed();
    public string GetHoverText() => Localization.instance.Localize(m_character != null ? m_character.m_name : "");
    public string GetHoverName() => GetText();
    public string GetText() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString("TamedName", m_character != null ? m_character.m_name : "") : "";
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !IsTamed()) return false;
        if (m_commandable && m_monsterAI != null) { m_monsterAI.SetFollowTarget(m_monsterAI.GetFollowTarget() == null ? user.gameObject : null); return true; }
        m_petEffect.Create(transform.position, transform.rotation);
        return true;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    public bool HaveSaddle() => m_saddle != null && m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool("HaveSaddle", false);
}

public class Procreation : MonoBehaviour
{
    public float m_updateInterval = 10f;
    public float m_pregnancyChance = 0.5f;
    public float m_pregnancyDuration = 10f;
    public int m_requiredLovePoints = 4;
    public GameObject m_offspring;
    public int m_minOffspringLevel;
    public float m_spawnOffset = 2f;
    public EffectList m_birthEffects = new EffectList();
    public EffectList m_loveEffects = new EffectList();
    protected ZNetView m_nview;
    protected Character m_character;
    protected Tameable m_tameable;
    protected BaseAI m_baseAI;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
        m_tameable = GetComponent<Tameable>();
        m_baseAI = GetComponent<BaseAI>();
        InvokeRepeating("Procreate", UnityEngine.Random.Range(m_updateInterval, m_updateInterval + m_updateInterval * 0.5f), m_updateInterval);
    }
    /// <summary>
    /// Each tick of an owned, tamed creature adds one love point and triggers pregnancy at
    /// m_requiredLovePoints. Unlike the game's Procreation, no partner, nearby population, hunger
    /// or alert state is checked, and m_pregnancyChance is never read. With the defaults, pregnancy
    /// comes on the 4th tick and birth on a later tick once 10 seconds have passed.
    /// </summary>
    private void Procreate()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || m_character == null || !m_character.IsTamed() || m_offspring == null) return;
        if (IsPregnant())
        {
            if (IsDue())
            {
                ResetPregnancy();
                var go = UnityEngine.Object.Instantiate(m_offspring, transform.position - transform.forward * m_spawnOffset, Quaternion.identity);
                var c = go.GetComponent<Character>();
                if (c != null) { c.SetTamed(true); c.SetLevel(Mathf.Max(m_minOffspringLevel, m_character.GetLevel())); }
                m_birthEffects.Create(go.transform.position, Quaternion.identity);
            }
            return;
        }
        int lovePoints = m_nview.GetZDO().GetInt("lovePoints", 0) + 1;
        m_loveEffects.Create(transform.position, transform.rotation);
        if (lovePoints >= m_requiredLovePoints) { lovePoints = 0; MakePregnant(); }
        m_nview.GetZDO().Set("lovePoints", lovePoints);
    }
    private void MakePregnant() { m_nview.GetZDO().Set("pregnant", Time.time); }
    private void ResetPregnancy() { m_nview.GetZDO().Set("pregnant", 0f); }
    public bool IsPregnant() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetFloat("pregnant", 0f) > 0f;
    public bool IsDue() => IsPregnant() && Time.time - m_nview.GetZDO().GetFloat("pregnant", 0f) > m_pregnancyDuration;
}

public class CharacterDrop : MonoBehaviour
{
    [Serializable]
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
        public bool m_onePerPlayer;
        public bool m_levelMultiplier = true;
    }

    public Vector3 m_spawnOffset = Vector3.zero;
    public List<Drop> m_drops = new List<Drop>();
    protected bool m_dropsEnabled = true;
    protected Character m_character;

    protected virtual void Start()
    {
        m_character = GetComponent<Character>();
    }
    internal void OnDeath()
    {
        if (!m_dropsEnabled) return;
        var drops = GenerateDropList();
        DropItems(drops, (m_character != null ? m_character.GetCenterPoint() : transform.position) + m_spawnOffset, 0.5f);
    }
    public List<KeyValuePair<GameObject, int>> GenerateDropList()
    {
        var list = new List<KeyValuePair<GameObject, int>>();
        int level = m_character != null ? Mathf.Max(1, m_character.GetLevel()) : 1;
        foreach (var d in m_drops)
        {
            if (d.m_prefab == null) continue;
            float chance = d.m_chance;
            if (d.m_levelMultiplier) chance *= level;
            if (UnityEngine.Random.value > chance) continue;
            int amount = UnityEngine.Random.Range(d.m_amountMin, d.m_amountMax + 1);
            if (d.m_levelMultiplier) amount *= level;
            if (d.m_onePerPlayer) amount = Player.GetAllPlayers().Count;
            if (amount > 0) list.Add(new KeyValuePair<GameObject, int>(d.m_prefab, amount));
        }
        return list;
    }
    public static void DropItems(List<KeyValuePair<GameObject, int>> drops, Vector3 centerPos, float dropArea, bool cheated = false)
    {
        foreach (var kv in drops)
            for (int i = 0; i < kv.Value; i++)
            {
                var go = UnityEngine.Object.Instantiate(kv.Key, centerPos + new Vector3(UnityEngine.Random.Range(-dropArea, dropArea), 0f, UnityEngine.Random.Range(-dropArea, dropArea)), Quaternion.identity);
                var drop = go.GetComponent<ItemDrop>();
                if (drop != null) ItemDrop.OnCreateNew(drop, cheated);
            }
    }
}

public class CharacterAnimEvent : MonoBehaviour
{
    protected Character m_character;
    protected Animator m_animator;
    protected float m_pauseTimer;
    protected virtual void Awake() { m_character = GetComponentInParent<Character>(); m_animator = GetComponent<Animator>(); }
    private void FixedUpdate() { CustomFixedUpdate(Time.fixedDeltaTime); }
    public void CustomFixedUpdate(float fixedDeltaTime) { if (m_pauseTimer > 0f) m_pauseTimer -= fixedDeltaTime; }
}

public class VisEquipment : MonoBehaviour
{
    public bool m_isPlayer;
    public Transform m_leftHand;
    public Transform m_rightHand;
    public Transform m_helmet;
    internal string m_rightItem = "", m_leftItem = "", m_chestItem = "", m_legItem = "", m_helmetItem = "", m_shoulderItem = "", m_utilityItem = "", m_trinketItem = "";
    internal int m_leftItemVariant, m_shoulderItemVariant;
    private readonly Dictionary<string, GameObject> m_instances = new Dictionary<string, GameObject>();
    protected GameObject m_rightItemInstance;
    protected GameObject m_leftItemInstance;

    public void SetRightItem(string name) { m_rightItem = name; AttachSlot("right", name, m_rightHand, 0); m_rightItemInstance = GetRightHandEquipped(); }
    public void SetLeftItem(string name, int variant) { m_leftItem = name; m_leftItemVariant = variant; AttachSlot("left", name, m_leftHand, variant); m_leftItemInstance = GetLeftHandEquipped(); }
    /// <summary>
    /// The chest, leg, shoulder, utility and trinket setters only record the name and variant. No
    /// model is attached or shown, unlike the game's VisEquipment. Only the right hand, left hand
    /// and helmet get an instance through AttachSlot.
    /// </summary>
    public void SetChestItem(string name) { m_chestItem = name; }
    public void SetLegItem(string name) { m_legItem = name; }
    public void SetHelmetItem(string name) { m_helmetItem = name; AttachSlot("helmet", name, m_helmet, 0); }
    public void SetShoulderItem(string name, int variant) { m_shoulderItem = name; m_shoulderItemVariant = variant; }
    public void SetUtilityItem(string name) { m_utilityItem = name; }
    public void SetTrinketItem(string name) { m_trinketItem = name; }
    private void AttachSlot(string slot, string name, Transform joint, int variant)
    {
        if (m_instances.TryGetValue(slot, out var old) && old != null) UnityEngine.Object.Destroy(old);
        m_instances.Remove(slot);
        if (string.IsNullOrEmpty(name) || joint == null) return;
        int hash = name.GetStableHashCode();
        var go = AttachItem(hash, variant, joint, true, false);
        if (go != null) m_instances[slot] = go;
    }
    private GameObject AttachItem(int itemHash, int variant, Transform joint, bool enableEquipEffects = true, bool backAttach = false)
    {
        var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(itemHash) : null;
        if (prefab == null) return null;
        var attach = prefab.transform.Find("attach");
        var src = attach != null ? attach.gameObject : prefab;
        var go = UnityEngine.Object.Instantiate(src, joint);
        go.transform.localPosition = Vector3.zero;
        go.transform.localRotation = Quaternion.identity;
        return go;
    }
    public GameObject GetRightHandEquipped() => m_instances.TryGetValue("right", out var g) ? g : null;
    public GameObject GetLeftHandEquipped() => m_instances.TryGetValue("left", out var g) ? g : null;
}
