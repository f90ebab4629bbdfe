// The game's stand-in: SEMan (a character's status effects: adds, finds, updates, removes them) and
// StatusEffect with its kinds SE_Stats, SE_Rested, SE_Burning, SE_Shield.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// SEMan holds a character's active effects: adding by name hash looks the prefab up in ObjectDB
/// and returns any effect with that hash (resetting its time and level only when resetTime is set),
/// or else clones the prefab, calls Setup then SetLevel and recombines the attribute flags. Update
/// ticks every effect by dt, then removes the finished ones. Each Modify call runs the value
/// through the effects in list order; SE_Stats speed adds base times its modifier, so modifiers 0.1
/// and 0.2 turn base 5 into 6.5. SE_Stats splits m_healthOverTime into duration/interval heals,
/// e.g. 30 over 10 s every 5 s heals 15 twice.
/// </summary>
public class StatusEffect : ScriptableObject
{
    [Flags] public enum StatusAttribute { None = 0, ColdResistance = 1, SailingPower = 4 }

    public string m_name = "";
    public Sprite m_icon;
    public bool m_flashIcon;
    public bool m_hidden;
    public short m_hitVariant;
    public string m_tooltip = "";
    public StatusAttribute m_attributes;
    public MessageHud.MessageType m_startMessageType = MessageHud.MessageType.TopLeft;
    public string m_startMessage = "";
    public MessageHud.MessageType m_stopMessageType = MessageHud.MessageType.TopLeft;
    public string m_stopMessage = "";
    public float m_ttl;
    public EffectList m_startEffects = new EffectList();
    public Character m_character;
    protected float m_time;
    protected bool m_isNew = true;
    private int m_nameHash;

    public int NameHash() { if (m_nameHash == 0) m_nameHash = name.GetStableHashCode(); return m_nameHash; }
    public StatusEffect Clone() { var c = (StatusEffect)MemberwiseClone(); c.m_character = null; c.m_time = 0f; c.m_isNew = true; return c; }
    public virtual bool CanAdd(Character character) => true;
    public virtual void Setup(Character character) { m_character = character; }
    public virtual void SetAttacker(Character attacker) { }
    public virtual void SetLevel(int itemLevel, float skillLevel) { }
    public virtual string GetTooltipString() => m_tooltip;
    public virtual string GetIconText() => m_ttl > 0f ? Mathf.CeilToInt(GetRemaningTime()).ToString() : "";
    public virtual void UpdateStatusEffect(float dt) { m_time += dt; }
    public virtual bool IsDone() => m_ttl > 0f && m_time > m_ttl;
    public virtual void ResetTime() { m_time = 0f; }
    public virtual void Stop() { }
    public virtual void OnDamaged(HitData hit, Character attacker) { }
    public virtual void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir) { }
    public virtual void ModifyWalkVelocity(ref Vector3 vel) { }
    public virtual void ModifyJump(ref Vector3 jump) { }
    public virtual void ModifyArmor(ref float armor) { }
    public virtual void ModifyStaminaRegen(ref float staminaRegen) { }
    public virtual void ModifyEitrRegen(ref float eitrRegen) { }
    public virtual void ModifyHealthRegen(ref float regenMultiplier) { }
    public virtual void ModifyDamageMods(ref HitData.DamageModifiers modifiers) { }
    public virtual void ModifyAttack(Skills.SkillType skill, ref HitData hitData) { }
    public virtual void ModifyRunStaminaDrain(float baseDrain, ref float drain, Vector3 dir) { }
    public virtual void ModifyJumpStaminaUsage(float baseStaminaUse, ref float staminaUse) { }
    public virtual void ModifyMaxCarryWeight(float baseLimit, ref float limit) { }
    public virtual void ModifyFallDamage(float baseDamage, ref float damage) { }
    public virtual void ModifyNoise(float baseNoise, ref float noise) { }
    public virtual void ModifySkillLevel(Skills.SkillType skill, ref float level) { }
    public virtual void ModifyRaiseSkill(Skills.SkillType skill, ref float value) { }
    public float GetRemaningTime() => m_ttl - m_time;
    // a duration as the game writes it: "1h 5m", "3m 20s", "45s" (with seconds left out past a minute when asked)
    public static string GetTimeString(float time, bool sufix = false, bool alwaysShowMinutes = false)
    {
        int t = Mathf.Max(0, Mathf.CeilToInt(time)), h = t / 3600, m = t % 3600 / 60, sec = t % 60;
        if (h > 0) return h + "h " + m + "m";
        if (m > 0 || alwaysShowMinutes) return m + "m " + sec + "s";
        return sec + "s";
    }
    public float GetDuration() => m_time;
}

public class SE_Stats : StatusEffect
{
    public float m_tickInterval;
    public float m_healthPerTickMinHealthPercentage;
    public float m_healthPerTick;
    public float m_healthOverTime;
    public float m_healthOverTimeDuration;
    public float m_healthOverTimeInterval = 5f;
    public float m_staminaOverTime;
    public float m_staminaDrainPerSec;
    public float m_swimStaminaUseModifier;
    public float m_runStaminaDrainModifier;
    public float m_runStaminaUseModifier;
    public float m_swimSpeedModifier;
    public float m_addArmor;
    public Vector3 m_jumpModifier;
    public float m_jumpStaminaUseModifier;
    public float m_healthRegenMultiplier = 1f;
    public float m_staminaRegenMultiplier = 1f;
    public float m_eitrRegenMultiplier = 1f;
    public Skills.SkillType m_raiseSkill;
    public float m_raiseSkillModifier;
    public Skills.SkillType m_skillLevel;
    public float m_skillLevelModifier;
    public Skills.SkillType m_skillLevel2;
    public float m_skillLevelModifier2;
    public List<HitData.DamageModPair> m_mods = new List<HitData.DamageModPair>();
    public Skills.SkillType m_modifyAttackSkill;
    public float m_damageModifier = 1f;
    public float m_noiseModifier;
    public float m_addMaxCarryWeight;
    public float m_speedModifier;
    public float m_fallDamageModifier;
    private float m_tickTimer;
    private float m_healthOverTimeTimer, m_healthOverTimeTicks, m_healthOverTimeTickHP;

    public override void Setup(Character character)
    {
        base.Setup(character);
        if (m_healthOverTime > 0f && m_healthOverTimeInterval > 0f)
        {
            if (m_healthOverTimeDuration <= 0f) m_healthOverTimeDuration = m_ttl;
            m_healthOverTimeTicks = m_healthOverTimeDuration / m_healthOverTimeInterval;
            m_healthOverTimeTickHP = m_healthOverTime / m_healthOverTimeTicks;
        }
    }
    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        if (m_character == null) return;
        if (m_tickInterval > 0f)
        {
            m_tickTimer += dt;
            if (m_tickTimer >= m_tickInterval)
            {
                m_tickTimer = 0f;
                if (m_healthPerTick > 0f) m_character.Heal(m_healthPerTick, true);
                else if (m_healthPerTick < 0f && m_character.GetHealthPercentage() >= m_healthPerTickMinHealthPercentage)
                {
                    var hit = new HitData(); hit.m_damage.m_damage = -m_healthPerTick; hit.m_point = m_character.GetTopPoint(); m_character.Damage(hit);
                }
            }
        }
        if (m_healthOverTimeTicks > 0f)
        {
            m_healthOverTimeTimer += dt;
            if (m_healthOverTimeTimer > m_healthOverTimeInterval)
            {
                m_healthOverTimeTimer = 0f; m_healthOverTimeTicks -= 1f;
                m_character.Heal(m_healthOverTimeTickHP, true);
            }
        }
        if (m_staminaDrainPerSec > 0f) m_character.UseStamina(m_staminaDrainPerSec * dt);
    }
    public override void ModifyStaminaRegen(ref float staminaRegen) { staminaRegen *= m_staminaRegenMultiplier; }
    public override void ModifyEitrRegen(ref float eitrRegen) { eitrRegen *= m_eitrRegenMultiplier; }
    public override void ModifyHealthRegen(ref float regenMultiplier) { regenMultiplier *= m_healthRegenMultiplier; }
    public override void ModifyDamageMods(ref HitData.DamageModifiers modifiers) { modifiers.Apply(m_mods); }
    public override void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
    {
        if (skill == m_modifyAttackSkill || m_modifyAttackSkill == Skills.SkillType.All) hitData.m_damage.Modify(m_damageModifier);
    }
    public override void ModifyRunStaminaDrain(float baseDrain, ref float drain, Vector3 dir) { drain += baseDrain * (m_runStaminaDrainModifier + m_runStaminaUseModifier); }
    public override void ModifyJumpStaminaUsage(float baseStaminaUse, ref float staminaUse) { staminaUse += baseStaminaUse * m_jumpStaminaUseModifier; }
    public override void ModifyMaxCarryWeight(float baseLimit, ref float limit) { limit += m_addMaxCarryWeight; }
    public override void ModifyFallDamage(float baseDamage, ref float damage) { damage += baseDamage * m_fallDamageModifier; if (damage < 0f) damage = 0f; }
    public override void ModifyNoise(float baseNoise, ref float noise) { noise += baseNoise * m_noiseModifier; }
    public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir) { speed += baseSpeed * (character != null && character.IsSwimming() ? m_swimSpeedModifier : m_speedModifier); }
    public override void ModifyArmor(ref float armor) { armor += m_addArmor; }
    public override void ModifyJump(ref Vector3 jump) { jump = new Vector3(jump.x * (1f + m_jumpModifier.x), jump.y * (1f + m_jumpModifier.y), jump.z * (1f + m_jumpModifier.z)); }
    public override void ModifySkillLevel(Skills.SkillType skill, ref float level)
    {
        if (skill == m_skillLevel || m_skillLevel == Skills.SkillType.All) level += m_skillLevelModifier;
        if (skill == m_skillLevel2 || m_skillLevel2 == Skills.SkillType.All) level += m_skillLevelModifier2;
    }
    public override void ModifyRaiseSkill(Skills.SkillType skill, ref float value)
    {
        if (skill == m_raiseSkill || m_raiseSkill == Skills.SkillType.All) value += m_raiseSkillModifier;
    }
}

public class SE_Rested : SE_Stats
{
    public float m_baseTTL = 300f;
    public float m_TTLPerComfortLevel = 60f;
    public override void Setup(Character character) { base.Setup(character); UpdateTTL(); }
    public override void ResetTime() { UpdateTTL(); }
    private void UpdateTTL()
    {
        float ttl = m_baseTTL + (CalculateComfortLevel(m_character as Player) - 1) * m_TTLPerComfortLevel;
        float left = m_ttl - m_time;
        if (ttl > left) { m_ttl = ttl; m_time = 0f; }
    }
    public static int CalculateComfortLevel(Player player)
    {
        if (player == null) return 1;
        return CalculateComfortLevel(player.InShelter(), player.transform.position);
    }
    public static int CalculateComfortLevel(bool inShelter, Vector3 position)
    {
        int level = 1;
        if (inShelter) level++;
        foreach (var p in GetNearbyComfortPieces(position)) level += p.m_comfort;
        return Mathf.Max(1, level);
    }
    public static List<Piece> GetNearbyComfortPieces(Vector3 point)
    {
        var l = new List<Piece>();
        foreach (var p in Piece.s_allPieces) if (p != null && p.m_comfort > 0 && Vector3.Distance(point, p.transform.position) < 10f) l.Add(p);
        return l;
    }
}

public class SE_Burning : SE_Stats
{
    public float m_damageInterval = 1f;
    public EffectList m_tickEffect = new EffectList();
    private float m_timer;
    private float m_totalDamage;
    private HitData.DamageTypes m_damage;
    public bool AddFireDamage(float damage) { m_totalDamage = Mathf.Max(m_totalDamage, damage); int ticks = Mathf.CeilToInt(m_ttl / m_damageInterval); m_damage.m_fire = ticks > 0 ? m_totalDamage / ticks : 0f; ResetTime(); return true; }
    public bool AddSpiritDamage(float damage) { m_totalDamage = Mathf.Max(m_totalDamage, damage); int ticks = Mathf.CeilToInt(m_ttl / m_damageInterval); m_damage.m_spirit = ticks > 0 ? m_totalDamage / ticks : 0f; ResetTime(); return true; }
    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        m_timer -= dt;
        if (m_timer > 0f || m_character == null) return;
        m_timer = m_damageInterval;
        var hit = new HitData { m_damage = m_damage, m_point = m_character.GetCenterPoint(), m_hitType = HitData.HitType.Burning };
        m_character.ApplyDamage(hit, true, false, HitData.DamageModifier.Normal);
    }
}

public class SE_Shield : StatusEffect
{
    public float m_absorbDamage = 100f;
    public int m_ttlPerItemLevel;
    public float m_absorbDamagePerSkillLevel;
    public EffectList m_breakEffects = new EffectList();
    private float m_totalAbsorbDamage;
    private float m_damage;
    public override void Setup(Character character) { base.Setup(character); m_totalAbsorbDamage = m_absorbDamage; }
    public override bool IsDone() => m_damage > m_totalAbsorbDamage || base.IsDone();
    public override void OnDamaged(HitData hit, Character attacker)
    {
        float d = hit.GetTotalDamage();
        m_damage += d;
        hit.ApplyModifier(0f);
    }
    public override void SetLevel(int itemLevel, float skillLevel)
    {
        if (m_ttlPerItemLevel > 0) m_ttl = m_ttlPerItemLevel * itemLevel;
        m_totalAbsorbDamage = m_absorbDamage + m_absorbDamagePerSkillLevel * skillLevel;
    }
    public override string GetTooltipString() => base.GetTooltipString() + "\n" + Mathf.RoundToInt(m_totalAbsorbDamage);
}

public class SEMan
{
    public static readonly int s_statusEffectRested = "Rested".GetStableHashCode();
    public static readonly int s_statusEffectWet = "Wet".GetStableHashCode();
    public static readonly int s_statusEffectShelter = "Shelter".GetStableHashCode();
    public static readonly int s_statusEffectCampFire = "CampFire".GetStableHashCode();
    public static readonly int s_statusEffectResting = "Resting".GetStableHashCode();
    public static readonly int s_statusEffectCold = "Cold".GetStableHashCode();
    public static readonly int s_statusEffectFreezing = "Freezing".GetStableHashCode();
    public static readonly int s_statusEffectBurning = "Burning".GetStableHashCode();
    public static readonly int s_statusEffectFrost = "Frost".GetStableHashCode();
    public static readonly int s_statusEffectLightning = "Lightning".GetStableHashCode();
    public static readonly int s_statusEffectPoison = "Poison".GetStableHashCode();
    public static readonly int s_statusEffectSmoked = "Smoked".GetStableHashCode();
    public static readonly int s_statusEffectSpirit = "Spirit".GetStableHashCode();
    public static readonly int s_statusEffectTared = "Tared".GetStableHashCode();

    protected readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();
    private readonly List<StatusEffect> m_removeStatusEffects = new List<StatusEffect>();
    private readonly Character m_character;
    private readonly ZNetView m_nview;
    private StatusEffect.StatusAttribute m_statusEffectAttributes;

    public SEMan(Character character, ZNetView nview) { m_character = character; m_nview = nview; }

    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, short worldLevel = -1)
    {
        if (nameHash == 0) return null;
        return Internal_AddStatusEffect(nameHash, resetTime, itemLevel, skillLevel, worldLevel);
    }
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, short worldLevel = -1)
        => AddStatusEffect(statusEffect, resetTime, itemLevel, skillLevel);
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime, int itemLevel, float skillLevel)
    {
        if (statusEffect == null) return null;
        var existing = GetStatusEffect(statusEffect.NameHash());
        if (existing != null)
        {
            if (resetTime) { existing.ResetTime(); existing.SetLevel(itemLevel, skillLevel); }
            return existing;
        }
        if (!statusEffect.CanAdd(m_character)) return null;
        var se = statusEffect.Clone();
        m_statusEffects.Add(se);
        se.Setup(m_character);
        se.SetLevel(itemLevel, skillLevel);
        if (m_character != null && m_character.IsPlayer() && !string.IsNullOrEmpty(se.m_startMessage)) m_character.Message(se.m_startMessageType, se.m_startMessage);
        UpdateAttributes();
        return se;
    }
    private StatusEffect Internal_AddStatusEffect(int nameHash, bool resetTime, int itemLevel, float skillLevel, short worldLevel)
    {
        var existing = GetStatusEffect(nameHash);
        if (existing != null)
        {
            if (resetTime) { existing.ResetTime(); existing.SetLevel(itemLevel, skillLevel); }
            return existing;
        }
        var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(nameHash) : null;
        return prefab == null ? null : AddStatusEffect(prefab, false, itemLevel, skillLevel, worldLevel);
    }
    public bool RemoveStatusEffect(int nameHash, bool quiet = false)
    {
        var se = GetStatusEffect(nameHash);
        return se != null && RemoveStatusEffect(se, quiet);
    }
    public bool RemoveStatusEffect(StatusEffect se, bool quiet = false)
    {
        if (se == null || !m_statusEffects.Remove(se)) return false;
        se.Stop();
        if (!quiet && m_character != null && m_character.IsPlayer() && !string.IsNullOrEmpty(se.m_stopMessage)) m_character.Message(se.m_stopMessageType, se.m_stopMessage);
        UpdateAttributes();
        return true;
    }
    public void RemoveAllStatusEffects(bool quiet = false)
    {
        foreach (var se in m_statusEffects.ToArray()) se.Stop();
        m_statusEffects.Clear();
        UpdateAttributes();
    }
    public bool HaveStatusEffect(int nameHash) { foreach (var se in m_statusEffects) if (se.NameHash() == nameHash) return true; return false; }
    public StatusEffect GetStatusEffect(int nameHash) { foreach (var se in m_statusEffects) if (se.NameHash() == nameHash) return se; return null; }
    public List<StatusEffect> GetStatusEffects() => m_statusEffects;
    private void UpdateAttributes() { m_statusEffectAttributes = 0; foreach (var se in m_statusEffects) m_statusEffectAttributes |= se.m_attributes; }

    /// <summary>
    /// The zdo argument is ignored in this stub, while the game also writes the combined status
    /// attributes to that ZDO so other peers can read them.
    /// </summary>
    public void Update(ZDO zdo, float dt)
    {
        foreach (var se in m_statusEffects.ToArray())
        {
            se.UpdateStatusEffect(dt);
            if (se.IsDone()) m_removeStatusEffects.Add(se);
        }
        foreach (var se in m_removeStatusEffects) RemoveStatusEffect(se);
        m_removeStatusEffects.Clear();
    }
    public void OnDamaged(HitData hit, Character attacker) { foreach (var se in m_statusEffects.ToArray()) se.OnDamaged(hit, attacker); }
    public void ApplyStatusEffectSpeedMods(ref float speed, Vector3 dir) { float b = speed; foreach (var se in m_statusEffects) se.ModifySpeed(b, ref speed, m_character, dir); }
    public void ApplyDamageMods(ref HitData.DamageModifiers mods) { foreach (var se in m_statusEffects) se.ModifyDamageMods(ref mods); }
    public void ModifyAttack(Skills.SkillType skill, ref HitData hitData) { foreach (var se in m_statusEffects) se.ModifyAttack(skill, ref hitData); }
    public void ModifyWalkVelocity(ref Vector3 vel) { foreach (var se in m_statusEffects) se.ModifyWalkVelocity(ref vel); }
    public void ModifyArmor(ref float armor) { foreach (var se in m_statusEffects) se.ModifyArmor(ref armor); }
    public void ApplyStatusEffectJumpMods(ref Vector3 jump) { foreach (var se in m_statusEffects) se.ModifyJump(ref jump); }
    public void ModifyStaminaRegen(ref float staminaMultiplier) { foreach (var se in m_statusEffects) se.ModifyStaminaRegen(ref staminaMultiplier); }
    public void ModifyEitrRegen(ref float eitrMultiplier) { foreach (var se in m_statusEffects) se.ModifyEitrRegen(ref eitrMultiplier); }
    public void ModifyRunStaminaDrain(float baseDrain, ref float drain, Vector3 dir, bool minZero = true) { foreach (var se in m_statusEffects) se.ModifyRunStaminaDrain(baseDrain, ref drain, dir); if (minZero && drain < 0f) drain = 0f; }
    public void ModifyJumpStaminaUsage(float baseStaminaUse, ref float staminaUse, bool minZero = true) { foreach (var se in m_statusEffects) se.ModifyJumpStaminaUsage(baseStaminaUse, ref staminaUse); if (minZero && staminaUse < 0f) staminaUse = 0f; }
    /// <summary>
    /// No effect is consulted in this stub, so only the clamp to zero applies; the game first lets
    /// each active effect adjust the sneak stamina use.
    /// </summary>
    public void ModifySneakStaminaUsage(float baseStaminaUse, ref float staminaUse, bool minZero = true) { if (minZero && staminaUse < 0f) staminaUse = 0f; }
    public void ModifyMaxCarryWeight(float baseLimit, ref float limit) { foreach (var se in m_statusEffects) se.ModifyMaxCarryWeight(baseLimit, ref limit); }
    public void ModifyFallDamage(float baseDamage, ref float damage) { foreach (var se in m_statusEffects) se.ModifyFallDamage(baseDamage, ref damage); }
    public void ModifyNoise(float baseNoise, ref float noise) { foreach (var se in m_statusEffects) se.ModifyNoise(baseNoise, ref noise); }
    public void ModifySkillLevel(Skills.SkillType skill, ref float level) { foreach (var se in m_statusEffects) se.ModifySkillLevel(skill, ref level); }
    public void ModifyRaiseSkill(Skills.SkillType skill, ref float multiplier) { foreach (var se in m_statusEffects) se.ModifyRaiseSkill(skill, ref multiplier); }
}
