/*
 * Adds a damage-absorbing shield status effect and sizes it from how fully a cast was charged.
 * MagiaOthalaShieldFx.Register creates the effect once with minimum values. Apply turns a 0..1
 * saturation into a duration and an absorb amount through MagiaOthalaShieldRules, then either
 * raises an active shield or adds a new one. MrOthalaShield tracks what it can still absorb in
 * m_left, takes part of each hit from it, and ends when that is spent or its time runs out.
 * m_absorb must be set before ResetTime, which refills m_left from it.
 */
using System;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// Efekt statusu: tarcza Othala pochłaniająca obrażenia; czas i moc zależą od nasycenia przy rzucie.
    /// </summary>
    public class MrOthalaShield : StatusEffect
    {
        public float m_absorb;
        private EffectList m_break;
        /// <summary>
        /// Absorb still left on the current shield. Setup and ResetTime refill it from m_absorb,
        /// and OnDamaged counts it down.
        /// </summary>
        private float m_left = -1f;

        public override void Setup(Character character)
        {
            try
            {
                // Borrows visuals from the game's staff shield effect when it is found. Start
                // effects and icon are taken only if this effect has none; break effects are
                // always taken.
                var staff = (ObjectDB.instance != null)
                    ? ObjectDB.instance.GetStatusEffect(MagiaOthalaShieldFx.StaffShieldHash) as SE_Shield
                    : null;
                if (staff != null)
                {
                    if (m_startEffects == null || m_startEffects.m_effectPrefabs == null
                        || m_startEffects.m_effectPrefabs.Length == 0)
                        m_startEffects = staff.m_startEffects;
                    if (m_icon == null)
                        m_icon = staff.m_icon;
                    m_break = staff.m_breakEffects;
                }
            }
            catch (Exception ex)
            {
                MagiaLog.Site("MrOthalaShield.Setup", ex);
            }
            base.Setup(character);
            // Set after base.Setup so the shield starts full.
            m_left = m_absorb;
        }

        public override void ResetTime()
        {
            base.ResetTime();
            m_left = m_absorb;
        }

        public override void OnDamaged(HitData hit, Character attacker)
        {
            if (hit == null || m_left <= 0f)
                return;
            float total = hit.GetTotalDamage();
            if (total <= 0f)
                return;
            // The amount absorbed comes from MagiaEnchantAlgiz.Absorb, given the hit total and the
            // remaining absorb.
            float absorb = MagiaEnchantAlgiz.Absorb(total, m_left);
            m_left -= absorb;
            // Scales every damage type by the unabsorbed share: a 50-damage hit with 20 absorbed
            // gets modifier 0.6, so 30 damage gets through.
            hit.ApplyModifier((total - absorb) / total);
            // A remainder of 0.01 or less counts as spent. Break effects play at the character,
            // and m_left is zeroed so IsDone ends the effect.
            if (m_left <= 0.01f)
            {
                try
                {
                    if (m_break != null && m_character != null)
                        m_break.Create(m_character.GetCenterPoint(), m_character.transform.rotation,
                            m_character.transform, m_character.GetRadius() * 2f, -1);
                }
                catch (Exception ex)
                {
                    MagiaLog.Site("MrOthalaShield.Break", ex);
                }
                m_left = 0f;
            }
        }

        public override bool IsDone()
        {
            // Ends early once the absorb is spent; otherwise it ends when the base duration check
            // says so.
            return m_left <= 0f || base.IsDone();
        }
    }

    internal static class MagiaOthalaShieldFx
    {
        internal const string SE = "MR_OslonaOthala";
        internal static readonly int Hash = StringExtensionMethods.GetStableHashCode(SE);
        internal static readonly int StaffShieldHash = StringExtensionMethods.GetStableHashCode("Staff_shield");

        internal static void Register()
        {
            try
            {
                var c = ScriptableObject.CreateInstance<MrOthalaShield>();
                c.name = SE;
                c.m_name = "Osłona Othala";
                c.m_tooltip = "Pochłania obrażenia; czas zależy od nasycenia przy rzucie.";
                // Defaults equal DurMin and AbsorbMin; Apply overwrites both on each cast.
                c.m_ttl = 4f;
                c.m_absorb = 35f;
                var se = new Jotunn.Entities.CustomStatusEffect(c, false);
                Jotunn.Managers.ItemManager.Instance.AddStatusEffect(se);
            }
            catch (Exception ex)
            {
                MagiaLog.Site("MagiaOthalaShieldFx.Register", ex);
            }
        }

        internal static bool Apply(Player p, float sat01)
        {
            if (p == null)
                return false;
            var seman = p.GetSEMan();
            if (seman == null)
                return false;
            float ttl = MagiaOthalaShieldRules.Duration(sat01);
            float abs = MagiaOthalaShieldRules.Absorb(sat01);
            var cur = seman.GetStatusEffect(Hash) as MrOthalaShield;
            if (cur != null)
            {
                // A weaker recast never weakens an active shield: absorb and duration each keep
                // the larger of old and new, and ResetTime refills m_left from the result.
                cur.m_absorb = Mathf.Max(cur.m_absorb, abs);
                cur.m_ttl = Mathf.Max(cur.m_ttl, ttl);
                cur.ResetTime();
                return true;
            }
            var added = seman.AddStatusEffect(Hash, true, 0, 0f, -1) as MrOthalaShield;
            if (added != null)
            {
                // These values replace the Register defaults, so ResetTime must follow to refill
                // m_left from the new absorb.
                added.m_absorb = abs;
                added.m_ttl = ttl;
                added.ResetTime();
                return true;
            }
            return false;
        }
    }

    internal static class MagiaOthalaShieldRules
    {
        internal const float DurMin = 4f;
        internal const float DurMax = 15f;
        internal const float AbsorbMin = 35f;
        internal const float AbsorbMax = 90f;
        /// <summary>
        /// Charge value that counts as full saturation.
        /// </summary>
        internal const float FullChargeY = 12f;

        internal static float Clamp01(float t)
        {
            if (t < 0f) return 0f;
            if (t > 1f) return 1f;
            return t;
        }

        internal static float Sat01(float chargedY)
        {
            // Charge divided by FullChargeY and clamped, so 6 gives 0.5 and 24 gives 1.
            return Clamp01(chargedY / FullChargeY);
        }

        internal static float Duration(float sat01)
        {
            // Linear from 4 to 15 seconds; a saturation of 0.5 gives 9.5.
            return DurMin + (DurMax - DurMin) * Clamp01(sat01);
        }

        internal static float Absorb(float sat01)
        {
            // Linear from 35 to 90; a saturation of 0.5 gives 62.5.
            return AbsorbMin + (AbsorbMax - AbsorbMin) * Clamp01(sat01);
        }

        internal static bool SelfTest(out string detail)
        {
            bool ok = Duration(0f) >= 3.99f && Duration(0f) <= 4.01f;
            ok &= Duration(1f) >= 14.99f && Duration(1f) <= 15.01f;
            ok &= Duration(0.5f) > 5f && Duration(0.5f) < 14f;
            ok &= Absorb(0f) >= 34.99f && Absorb(1f) <= 90.01f;
            ok &= Sat01(0f) == 0f && Sat01(FullChargeY) == 1f && Sat01(FullChargeY * 2f) == 1f;
            // Sat01(1) is 1/12, so this checks that a barely charged cast still lasts at least the
            // minimum, about 4.92 seconds.
            ok &= Duration(Sat01(1f)) >= 3.99f;
            detail = ok ? "ok" : "othala shield rules fail";
            return ok;
        }
    }
}
