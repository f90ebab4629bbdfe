using System;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
namespace MagiaRuniczna;

/// <summary>
/// Runa Isaz - lód
/// </summary>
public class MrIsazChill : SE_Stats
{
    /// <summary>
    /// Efekty startowe i ikonę bierzemy z vanillowego Frost, jeśli własnych brak.
    /// </summary>
    public override void Setup(Character character)
    {
        try
        {
            // Borrows the vanilla Frost visuals only when this effect has no start effects of its
            // own.
            var vanilla = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(SEMan.s_statusEffectFrost) : null;
            if (vanilla != null && m_startEffects.m_effectPrefabs.Length == 0)
            {
                m_startEffects = vanilla.m_startEffects;
                if (m_icon == null) m_icon = vanilla.m_icon;
            }
            // ZSyncAnimation do spowolnienia animacji postaci.
            m_zanim = character != null ? character.GetComponent<ZSyncAnimation>() : null;
        }
        catch (Exception e)
        {
            MagiaLog.Site("MrIsazChill.Setup", e);
        }
        // Base Setup runs even when the borrowing step throws.
        base.Setup(character);
    }

    private static AccessTools.FieldRef<Character, Animator>? s_anim;
    private ZSyncAnimation? m_zanim;

    /// <summary>Mnożnik prędkości animacji (1 = bez zmian).</summary>
    public float m_anim = 1f;

    private Animator? Anim()
    {
        if (m_character == null) return null;
        s_anim ??= AccessTools.FieldRefAccess<Character, Animator>("m_animator");
        return s_anim(m_character);
    }

    /// <summary>
    /// Spowalnia animację postaci, o ile jej prędkość nie jest już zmieniona przez kogoś innego.
    /// </summary>
    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        // Values at or near 1 mean no animation slowdown, which is how the weapon variant is
        // registered.
        if (m_anim >= .999f || m_zanim == null) return;
        try
        {
            var a = Anim();
            // Only overrides animator speed while it is still about 1, so another slowdown already
            // in place is not stacked or overwritten.
            if (a != null && Mathf.Abs(a.speed - 1f) < .01f) m_zanim.SetSpeed(m_anim);
        }
        catch (Exception e)
        {
            MagiaLog.Site("MrIsazChill.Update", e);
        }
    }

    public override void Stop()
    {
        try
        {
            // przywracamy tylko własne spowolnienie
            var a = Anim();
            // Resets only when the speed still matches our multiplier, so a speed set by another
            // effect survives.
            if (m_zanim != null && a != null && Mathf.Abs(a.speed - m_anim) < .01f) m_zanim.SetSpeed(1f);
        }
        catch (Exception e)
        {
            MagiaLog.Site("MrIsazChill.Stop", e);
        }
        base.Stop();
    }
}

internal static class MagiaEnchantIsaz
{
    /// <summary>25% trafień</summary>
    internal const float WeaponChance = .25f;

    /// <summary>40% wolniej</summary>
    internal const float WeaponSlow = .40f;

    /// <summary>4 s spowolnienia od broni</summary>
    internal const float WeaponSeconds = 4f;

    /// <summary>Promień aury</summary>
    internal const float AuraRadius = 5f;

    /// <summary>Porusza się o 20% wolniej.</summary>
    internal const float AuraSlow = .20f;

    /// <summary>
    /// Czas efektu aury, odnawiany co <see cref="AuraEvery"/>.<br/>
    /// <see cref="AuraTick"/>
    /// </summary>
    internal const float AuraSeconds = 2f;

    /// <summary>Co 1 s</summary>
    internal const float AuraEvery = 1f;

    internal const string WeaponSE     = "MR_SzronIsaz";
    internal const string WeaponBossSE = "MR_SzronIsazBoss";
    internal const string AuraSE       = "MR_AuraIsaz";
    internal const string AuraBossSE   = "MR_AuraIsazBoss";

    /// <summary>
    /// Spowolnienie przeskalowane dla bossa.
    /// </summary>
    internal static float Slow(float slow, bool boss) => MagiaEnchantEffects.BossScale(boss, slow);

    /// <summary>
    /// Hashes of the names above; these are the values hits carry to apply the effects.
    /// </summary>
    internal static readonly int WeaponHash     = WeaponSE.GetStableHashCode();
    internal static readonly int WeaponBossHash = WeaponBossSE.GetStableHashCode();
    internal static readonly int AuraHash       = AuraSE.GetStableHashCode();
    internal static readonly int AuraBossHash   = AuraBossSE.GetStableHashCode();

    private static void Add(string name, string label, string tip, float seconds, float slow, bool anim)
    {
        var se = ScriptableObject.CreateInstance<MrIsazChill>();
        se.name                    = name;
        se.m_name                  = label;
        se.m_tooltip               = tip;
        se.m_ttl                   = seconds;
        // A negative modifier slows movement; for example slow 0.40 gives -0.40.
        se.m_speedModifier         = -slow;
        // aura spowalnia też animację (ataki); efekt broni nie, mnożnik = 1
        se.m_anim                  = anim ? 1f - slow : 1f;
        ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(se, fixReference: false));
    }

    /// <summary>Rejestruje efekty statusu i efekt broni z runą Isaz.</summary>
    internal static void Register()
    {
        try
        {
            Add(WeaponSE,     "Szron Isaz", "Porusza się o 40% wolniej.",           WeaponSeconds, WeaponSlow, false);
            // The tooltip percentages are fixed text and do not follow changes to BossScale.
            Add(WeaponBossSE, "Szron Isaz", "Porusza się o 13% wolniej.",           WeaponSeconds, Slow(WeaponSlow, true), false);
            Add(AuraSE,       "Aura lodu",  "Porusza się i atakuje o 20% wolniej.", AuraSeconds,  AuraSlow, true);
            Add(AuraBossSE,   "Aura lodu",  "Porusza się i atakuje o 7% wolniej.",  AuraSeconds,  Slow(AuraSlow, true), true);
        }
        catch (Exception e)
        {
            MagiaLog.Site("MagiaEnchantIsaz.Register", e);
        }

        // Broń z runą Isaz: szansa na spowolnienie trafionego.
        MagiaEnchantEffects.RegisterWeapon(MagiaRuneId.Isaz, (_, t, h) =>
            MagiaEnchantEffects.MarkStatus(h, t.IsBoss() ? WeaponBossHash : WeaponHash,
                MagiaEnchantEffects.Roll(MagiaEnchantEffects.ForTarget(t, WeaponChance))));
    }

    /// <summary>
    /// One timer shared by all wearers, so only the first caller in each second ticks.
    /// </summary>
    private static float s_auraAt;

    /// <summary>
    /// Co <see cref="AuraEvery"/> nakłada aurę lodu na wrogów noszącego
    /// w promieniu <see cref="AuraRadius"/>.
    /// </summary>
    internal static void AuraTick(Player wearer, float now)
    {
        if (wearer == null || now < s_auraAt) return;
        s_auraAt = now + AuraEvery;

        var r2   = AuraRadius * AuraRadius;
        var from = wearer.transform.position;
        foreach (var c in Character.GetAllCharacters())
        {
            if (c == null || c == wearer || c is Player || c.IsDead() || c.IsTamed()) continue;
            // Compares squared distances to avoid a square root; r2 = 25 for a radius of 5.
            if (c.transform.position - from is var d && d.sqrMagnitude > r2) continue;
            // Tylko wrogowie noszącego.
            if (!BaseAI.IsEnemy(wearer, c)) continue;
            var hit = new HitData
            {
                m_point            = c.GetCenterPoint(),
                m_dir              = d.normalized,
                m_statusEffectHash = c.IsBoss() ? AuraBossHash : AuraHash
            };
            hit.SetAttacker(wearer);
            // Applies the aura through a damage-free hit carrying only the status effect hash, so
            // the target's normal hit handling runs.
            c.Damage(hit);
        }
    }
}
