/*
 * Provides the belt status effect: one template is registered, and `Configure` fills both built-in
 * `SE_Stats` fields (carry, speed, stamina regen, fall cut) and custom fields that the overrides
 * read. Each update heals by `RegenHp`, each hit taken is cut by `ResistMul` and then by the
 * filtered resist, and each attack gets `DmgBonus` only while essence remains and the proc cost is
 * paid. The tooltip text is rebuilt only when a configured value changes.
 */
using System;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using UnityEngine;

namespace MagiaRuniczna
{
    // SE_Stats daje stabilny kanał dla premii liniowych.
    public class SE_PasBelt : SE_Stats
    {
        public const string SEName = "SE_MagiaPasBelt";
        /// <summary>
        /// A stable hash keeps the same id across runs and machines, and `MagiaBeltFx` adds, finds
        /// and removes the effect by it.
        /// </summary>
        public static readonly int Hash = SEName.GetStableHashCode();

        internal float ResistMul;
        internal float DmgBonus;
        internal float RegenHp;
        internal float ExtraHp;
        internal float FallCut;

        internal static StatusEffect MakeTemplate()
        {
            var se = ScriptableObject.CreateInstance<SE_PasBelt>();
            se.name = SEName;
            se.m_name = "Pas runiczny";
            se.m_tooltip = "Przygotowane właściwości pasa.";
            // A `m_ttl` of 0 keeps the effect from timing out; `MagiaBeltFx` removes it
            // explicitly.
            se.m_ttl = 0f;
            return se;
        }

        internal void Configure(float hp, float stam, float carry, float speed,
            float regen, float resist, float dmg, float fall = 0f)
        {
            // Out-of-range input is clamped: resist 1.3 becomes 1, fall −0.2 becomes 0, and a
            // negative damage bonus becomes 0.
            float rm = Mathf.Clamp01(resist);
            float dm = Mathf.Max(0f, dmg);
            float fp = Mathf.Clamp01(fall);
            float staminaRegenMul = MagiaBeltStaminaRules.RegenMul(stam);
            // Compared before any write, so the tooltip string is rebuilt only when a value really
            // changed.
            bool same = ExtraHp == hp && RegenHp == regen && ResistMul == rm && DmgBonus == dm &&
                        FallCut == fp &&
                        m_addMaxCarryWeight == carry && m_speedModifier == speed &&
                        m_staminaRegenMultiplier == staminaRegenMul && m_fallDamageModifier == -fp;
            ExtraHp = hp;
            RegenHp = regen;
            ResistMul = rm;
            DmgBonus = dm;
            FallCut = fp;
            m_addMaxCarryWeight = carry;
            m_speedModifier = speed;
            // Run stamina drain is always reset to 0, whatever the inputs.
            m_runStaminaDrainModifier = 0f;
            m_staminaRegenMultiplier = staminaRegenMul;
            // Stored negative, so fall 0.4 gives −0.4 and cuts fall damage by 40%.
            m_fallDamageModifier = -fp;
            m_name = "Pas runiczny";
            if (!same) m_tooltip = Tip(hp, stam, carry, speed, regen, resist, dmg, fall);
        }

        private static string Tip(float hp, float stam, float carry, float speed,
            float regen, float resist, float dmg, float fall)
        {
            var sb = new StringBuilder();
            // HP, stamina and carry are truncated (12.7 shows as 12); percentages are rounded from
            // fractions (speed 0.15 shows as 15%).
            if (hp > 0f) sb.Append("+").Append((int)hp).Append(" HP. ");
            if (stam > 0f) sb.Append("+").Append((int)stam).Append(" staminy. ");
            if (carry > 0f) sb.Append("+").Append((int)carry).Append(" udźwigu. ");
            if (speed > 0f) sb.Append("+").Append(Mathf.RoundToInt(speed * 100f)).Append("% prędkości. ");
            if (regen > 0f) sb.Append("+").Append(regen.ToString("0.#")).Append(" HP/s. ");
            if (resist > 0f) sb.Append("−").Append(Mathf.RoundToInt(resist * 100f)).Append("% obrażeń. ");
            if (dmg > 0f) sb.Append("+").Append(Mathf.RoundToInt(dmg * 100f)).Append("% obrażeń. ");
            if (fall > 0f) sb.Append("−").Append(Mathf.RoundToInt(fall * 100f)).Append("% upadku. ");
            // With no positive value the tooltip falls back to a generic active text.
            if (sb.Length <= 0) return "Pas aktywny.";
            return sb.ToString();
        }

        public override void UpdateStatusEffect(float dt)
        {
            base.UpdateStatusEffect(dt);
            if (RegenHp > 0f && m_character != null && !m_character.IsDead())
            {
                // Heals per second scaled by frame time; for example, 2 HP/s at dt 0.02 heals 0.04
                // this frame.
                try { m_character.Heal(RegenHp * dt, false); }
                catch (Exception e) { MagiaLog.Site("SE_PasBelt.Heal", e); }
            }
        }

        public override void OnDamaged(HitData hit, Character attacker)
        {
            base.OnDamaged(hit, attacker);
            if (hit == null) return;
            try
            {
                // Flat resist and filtered resist multiply together; for example, `ResistMul` 0.2
                // and a filtered 0.9 leave 0.8 × 0.9 = 0.72 of the hit.
                if (ResistMul > 0f)
                    hit.ApplyModifier(1f - ResistMul);

                bool fire = hit.m_damage.m_fire > 0.0001f;
                bool frost = hit.m_damage.m_frost > 0.0001f;
                bool poison = hit.m_damage.m_poison > 0.0001f;
                bool physical = (hit.m_damage.m_blunt + hit.m_damage.m_slash + hit.m_damage.m_pierce) > 0.0001f;
                bool undeadNeed = false, lowHp = false;
                var p = m_character as Player;
                // Undead-need and low-HP filters are evaluated only for the local player; others
                // pass false.
                if (p != null && p == Player.m_localPlayer)
                {
                    undeadNeed = MagiaEnchant593.UndeadNeed(p);
                    float max = p.GetMaxHealth();
                    lowHp = MagiaBeltFilters.LowHp(p.GetHealth(), max);
                }
                float mul = MagiaBeltState.FilteredResistMul(
                    fire, frost, poison, physical, undeadNeed, lowHp);
                // A multiplier of 0.999 or above is treated as no change.
                if (mul < 0.999f)
                    hit.ApplyModifier(mul);
            }
            catch (Exception e) { MagiaLog.Site("SE_PasBelt.OnDamaged", e); }
        }

        public override void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
        {
            base.ModifyAttack(skill, ref hitData);
            if (hitData == null) return;
            // Depleted essence switches all belt effects off and gives this attack no bonus.
            if (MagiaBeltState.Essence <= 0.0001f)
            {
                MagiaBeltState.ShutOffAll();
                return;
            }
            float cost = MagiaBeltState.ProcCostActive();
            // An unpaid proc cost skips the bonus; a zero cost applies it free.
            if (cost > 0f && !MagiaBeltState.TrySpendProc(cost)) return;
            if (DmgBonus > 0f)
                hitData.ApplyModifier(1f + DmgBonus);
        }
    }
}
