/*
 * Implements a status effect that can slow its bearer and, when the bearer cast it themselves,
 * turns poured eitr into a damage resistance that drains as it works, plus a timed frenzy shown in
 * the icon and tooltip. Poured eitr converts to a percentage capped by rune level. OnDamaged
 * scales each local hit by that percentage, plus a flat 5 at rune level 4 or higher, then spends
 * poured eitr in proportion to the damage a raised shield did not absorb. Stop hands cleanup to
 * UruzEffects for the local player.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using UnityEngine;
using Jotunn.Utils;

namespace RuneOfUruz
{
    public class SE_Uruz : SE_Stats
    {
        public const string SEName = "SE_RuneOfUruz";

        public int m_runeLevel = 1;
        public float m_coverage = 1f;
        public long m_sponsorPid = 0;
        public float m_speedMulTarget = 1f;
        /// <summary>
        /// Read by ModifySpeed, where only values below 0.999 change speed, so this multiplier can
        /// slow the bearer but never speeds them up.
        /// </summary>
        public float m_speedMulApplied = 1f;
        public float m_lastExcess = 0f;
        public float m_lastDrainPerSec = 0f;
        public bool m_eihwazBond = false;
        public int m_linkedCount = 0;
        public float m_zeroCoverageFor = 0f;
        public bool m_softLanding = false;
        public float m_softLandLeft = 0f;
        public bool m_carrySupport = true;
        /// <summary>
        /// While false, the poured resistance and Might stay at zero and the icon falls back to the
        /// base text.
        /// </summary>
        public bool m_ownCast = false;
        /// <summary>
        /// Eitr poured into the resistance. Every 30 eitr gives one percentage point, so 150 eitr
        /// gives 5% before the rune level's cap; OnDamaged drains it.
        /// </summary>
        public float m_resPoured = 0f;
        public bool m_frenzyOn = false;
        public bool m_frenzyLoaded = false;
        public float m_frenzyFrac = 0f;
        /// <summary>
        /// A Time.time deadline; the frenzy counts as active only while m_frenzyOn is set and the
        /// current time is before this value.
        /// </summary>
        public float m_frenzyUntil = 0f;
        public float m_frenzyNext = 0f;

        public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir)
        {
            // Values at or below 0.01 are floored to 1% so the bearer never stops completely; for
            // example, 0.6 turns speed 5 into 3.
            if (m_speedMulApplied < 0.999f && m_speedMulApplied > 0.01f) { speed *= m_speedMulApplied; }
            else if (m_speedMulApplied <= 0.01f) { speed *= 0.01f; }
            if (speed < 0f) { speed = 0f; }
        }

        public override string GetIconText()
        {
            // During a soft landing the own-cast icon text is blank, since the resistance reads as
            // zero then.
            return m_ownCast
                ? (m_softLanding ? "" : TotalResistPct.ToString("0") + "%" + (FrenzyLeft > 0f ? "  " + MagiaRuniczna.UruzStaminaRules.Clock(FrenzyLeft) : ""))
                : base.GetIconText();
        }

        public override string GetTooltipString()
        {
            string text = Localization.instance.Localize(m_tooltip);
            if (m_ownCast)
            {
                text += "\nOdporność na obrażenia: " + TotalResistPct.ToString("0") + "% (wlano " + m_resPoured.ToString("0") + " z " + PourCapEitr.ToString("0") + " eitru)";
                text += PouredResistPct > 0.0001f
                    ? "\nZostało około " + BlockBudgetLeft.ToString("0") + " obrażeń do zablokowania, zanim odporność się wyczerpie."
                    : "\nOdporność pusta – przytrzymaj E, aby ją naładować.";
            }
            if (FrenzyActive)
            {
                text += "\nSzał (E): +" + MagiaRuniczna.UruzFrenzyRules.Pct(UruzEffects.FrenzyDmg(this)) + "% obrażeń bronią (bez łuków, kusz i magii), −" +
                    MagiaRuniczna.UruzFrenzyRules.Pct(UruzEffects.FrenzyHp(this)) + "% maks. zdrowia co 2 s (nigdy poniżej 5), zostało " +
                    MagiaRuniczna.UruzStaminaRules.Clock(FrenzyLeft) +
                    (m_frenzyLoaded ? ", obciążenie przepływu " + MagiaRuniczna.UruzFrenzyRules.Load(m_frenzyFrac).ToString("0.#") + " Y/s" : "") + ".";
                float satCarry = MagiaRuniczna.UruzPushRules.SatCarry(true, m_frenzyFrac, RuneOfUruzPlugin.SatCarryFrom(), RuneOfUruzPlugin.SatCarry());
                text += satCarry > 0f
                    ? "\nPełne nasycenie: +" + satCarry.ToString("0") + " udźwigu, póki trwa Szał (osobno od zbroi Uruz)."
                    : "\nUdźwig z nasycenia: +" + RuneOfUruzPlugin.SatCarry().ToString("0") + " tylko przy Szale na pełnym nasyceniu (30 Y).";
            }
            if (IsMightActive)
            {
                text += "\nSiła Uruz: zadajesz o 5% więcej obrażeń (dodaje się do innych premii), a odporność rośnie o dodatkowe 5%.";
            }
            return text;
        }

        public override void Stop()
        {
            base.Stop();
            // Cleanup runs only for the local player's copy, and any exception is logged so Stop
            // does not throw after the base has finished.
            try { Player p = m_character as Player; if (p != null && p == Player.m_localPlayer) { UruzEffects.OnBuffStoppedLocal(p); } } catch (Exception e) { MagiaRuniczna.MagiaLog.Site("UruzCarryEffect.Stop#1", e); }
        }

        private static MethodInfo s_getBlocker = null;
        /// <summary>
        /// Finds the blocker method by reflection, first on Humanoid and then on Player, and caches
        /// it. Returns the smaller of the shield's block power and the hit's blockable damage; for
        /// example, power 40 against 25 blockable gives 25. Any failure returns 0, so the whole hit
        /// then counts as unshielded.
        /// </summary>
        private static float ShieldAbsorbed(Player p, HitData hit)
        {
            try
            {
                if (p == null || hit == null || !hit.m_blockable) { return 0f; }
                if (!p.IsBlocking()) { return 0f; }
                if (s_getBlocker == null)
                {
                    s_getBlocker = typeof(Humanoid).GetMethod("GetCurrentBlocker", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic) ??
                                   typeof(Player).GetMethod("GetCurrentBlocker", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                }
                if (s_getBlocker == null) { return 0f; }
                ItemDrop.ItemData shield = s_getBlocker.Invoke(p, null) as ItemDrop.ItemData;
                if (shield == null) { return 0f; }
                float skillFactor = 0f;
                try { skillFactor = p.GetSkillFactor(Skills.SkillType.Blocking); } catch (Exception eSk) { MagiaRuniczna.MagiaLog.Site("UruzCarryEffect.L77", eSk); skillFactor = 0f; }
                float power = shield.GetBlockPower(skillFactor);
                float fromHit = hit.GetTotalBlockableDamage();
                if (power <= 0f || fromHit <= 0f) { return 0f; }
                return Mathf.Min(power, fromHit);
            }
            catch (Exception e) { MagiaRuniczna.MagiaLog.Site("UruzCarryEffect.L83", e); return 0f; }
        }

        private bool OwnLive { get { return m_ownCast && !m_softLanding; } }

        public float PouredResistPct
        {
            get
            {
                if (!OwnLive) { return 0f; }
                // For example, 450 poured eitr gives 15% unless the level's cap is lower.
                return Mathf.Clamp(m_resPoured / 30f, 0f, RuneOfUruzPlugin.ResistCapFor(m_runeLevel));
            }
        }

        public bool IsMightActive { get { return OwnLive && m_runeLevel >= 4; } }

        public float PourCapEitr { get { return RuneOfUruzPlugin.ResistCapEitrFor(m_runeLevel); } }

        /// <summary>
        /// Damage the remaining percentage can still absorb, at the same rate that OnDamaged uses
        /// to drain it.
        /// </summary>
        public float BlockBudgetLeft { get { return PouredResistPct * RuneOfUruzPlugin.BlockedPerPctValue(); } }

        public float TotalResistPct { get { return PouredResistPct + (IsMightActive ? 5f : 0f); } }

        internal bool FrenzyActive { get { return m_frenzyOn && Time.time < m_frenzyUntil; } }

        internal float FrenzyLeft { get { return FrenzyActive ? m_frenzyUntil - Time.time : 0f; } }

        public override void OnDamaged(HitData hit, Character attacker)
        {
            base.OnDamaged(hit, attacker);
            try
            {
                // Only the instance on the local player adjusts the hit or drains eitr.
                if (hit == null || m_character == null || m_character != (Character)Player.m_localPlayer) { return; }
                float poured = PouredResistPct;
                float total = poured + (IsMightActive ? 5f : 0f);
                if (total <= 0.01f) { return; }
                float totalDamage = Mathf.Max(0f, hit.GetTotalDamage());
                float shieldPart = ShieldAbsorbed(m_character as Player, hit);
                // The part the shield absorbs is left out of the drain, so blocked damage costs no
                // resistance.
                float effective = Mathf.Max(0f, totalDamage - shieldPart);
                if (effective <= 0.01f) { return; }
                // The factor applies to the whole hit, shielded part included; a total of 15 gives
                // 0.85.
                hit.ApplyModifier(Mathf.Clamp01(1f - total / 100f));
                if (poured > 0.0001f && effective > 0.0001f)
                {
                    // The drain uses only the poured share, so Might's extra 5 costs nothing. For
                    // example, with poured 10, effective damage 100 and a per-percent value of 50,
                    // spentPct is 0.2, which removes 6 eitr.
                    float spentPct = effective * poured / 100f / RuneOfUruzPlugin.BlockedPerPctValue();
                    m_resPoured = Mathf.Max(0f, m_resPoured - spentPct * 30f);
                    // Snaps tiny leftovers to zero and shows a center-screen prompt. The prompt's
                    // wording depends on whether Uruz is currently selected.
                    if (m_resPoured <= 0.01f)
                    {
                        m_resPoured = 0f;
                        try
                        {
                            Player lp = Player.m_localPlayer;
                            if (lp != null) { lp.Message(MessageHud.MessageType.Center, UruzEffects.IsUruzSelected(lp) ? "Uruz: odporność wyczerpana — przytrzymaj E, aby ją naładować" : "Uruz: odporność wyczerpana — wybierz Uruz i przytrzymaj E, aby ją naładować"); }
                        }
                        catch (Exception eMsg) { MagiaRuniczna.MagiaLog.Site("UruzCarryEffect.OnDamaged#1", eMsg); }
                    }
                }
            }
            catch (Exception e) { MagiaRuniczna.MagiaLog.Site("UruzCarryEffect.OnDamaged#2", e); }
        }
    }
}
