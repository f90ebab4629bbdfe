/*
 * While the local player has the rune equipped, it suppresses attack and block input through a
 * shared controls gate and ties the rune to a charged Tiwaz seal zone the player stands in. Each
 * tick a throttled scan picks the zone, and channeling builds eitr debt. A throttled flush then
 * drains that debt from the zone's pool and credits it to Naudiz stats. Switching zones or
 * unequipping flushes first. A slow status effect is registered in a normal and a heavy-target
 * strength.
 */
using System;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using MagiaRuniczna;
using UnityEngine;

namespace RuneOfNaudiz
{
    internal static class ControlsPatch
    {
        public static void TryApply(Harmony harmony)
        {
            try {
                // When Player has no SetControls method, an error is logged and the gate is never
                // registered.
                if (AccessTools.Method(typeof(Player), "SetControls") == null) {
                    RuneOfNaudizPlugin.Log.LogError("Nie znaleziono Player.SetControls.");
                    return;
                }
                MagiaControlsGate.Register(harmony, "RuneOfNaudiz", Gate);
            }
            catch (Exception e)
            {
                RuneOfNaudizPlugin.Log.LogError("Patch sterowania: " + e);
            }
        }

        /// <summary>
        /// Adapts the gate's seven-flag signature to Prefix; the seventh flag is passed nowhere and
        /// stays as the caller set it.
        /// </summary>
        static void Gate(Player p, ref bool a, ref bool ah, ref bool s2, ref bool sh,
            ref bool b, ref bool bh, ref bool j)
        {
            Prefix(p, ref a, ref ah, ref s2, ref sh, ref b, ref bh);
        }

        static void Prefix(Player __instance, ref bool attack, ref bool attackHold,
            ref bool secondaryAttack, ref bool secondaryAttackHold, ref bool block, ref bool blockHold)
        {
            // Only the local player's input is cleared; any other player instance passes through
            // unchanged.
            if (__instance == null || __instance != Player.m_localPlayer) return;
            if (!RuneCaster.IsRuneEquipped(__instance)) return;
            attack = false; attackHold = false; secondaryAttack = false; secondaryAttackHold = false;
            block = false; blockHold = false;
        }
    }

    internal static class NaudizBonds
    {
        public const string HintId = "naudiz.bond";
        const float ScanInterval = 0.2f;
        const float FlushInterval = 0.25f;
        static RuneOfTiwaz.SealZone s_tiwaz;
        static float s_nextScan;
        static float s_nextFlush;
        static float s_debt;

        internal static bool TiwazReady
        {
            // True only when the last scan kept a zone, that zone's pool still exceeds 1, and the
            // synergy setting allows it.
            get { return s_tiwaz != null && IsCharged(s_tiwaz.PouredEitr) && MagiaRuniczna.MagiaSynergy.NaudizTiwazEnabled(); }
        }

        /// <summary>
        /// Strictly greater, so a pool of exactly 1.0 counts as empty.
        /// </summary>
        static bool IsCharged(float pool) { return pool > 1f; }

        internal static void Tick(Player p, bool runeEquipped, bool channeling)
        {
            // Death or unequipping resets, which flushes pending debt before the zone is dropped.
            if (p == null || p.IsDead() || !runeEquipped) { Reset(); return; }

            float now = Time.time;
            if (now >= s_nextScan) { s_nextScan = now + ScanInterval; Scan(p); }

            bool feed = TiwazReady && channeling;
            // Debt grows 2 eitr per second of channeling; with flushes every 0.25 s, steady
            // channeling moves about 0.5 per flush.
            if (feed) s_debt += 2f * Time.deltaTime;
            if (now >= s_nextFlush) { s_nextFlush = now + FlushInterval; Flush(); }

            string msg = TiwazReady ? MagiaSynergy.NaudizBondLabel() : null;
            // The hint is shown unless a ShowHint setting exists and is off; its color differs
            // while feeding and while idle.
            if (msg != null && (MagiaSynergy.ShowHint == null || MagiaSynergy.ShowHint.Value))
                MagiaHintHud.Set(HintId, "<color=" + (feed ? "#FFD08A" : "#D8C8FF") + ">" + msg + "</color>", 38f);
            else MagiaHintHud.Clear(HintId);
        }

        static void Reset()
        {
            Flush();
            // The hint is cleared here only when a zone had been held.
            if (s_tiwaz != null) { s_tiwaz = null; try { MagiaHintHud.Clear(HintId); } catch (Exception e) { MagiaLog.Site("NaudizBonds.Reset#1", e); } }
        }

        static void Scan(Player p)
        {
            long me = p.GetPlayerID();
            Vector3 pos = p.transform.position;
            RuneOfTiwaz.SealZone tiwaz = null;
            try {
                foreach (var z in RuneOfTiwaz.SealZone.s_all)
                {
                    if (z == null || !z.IsActive || z.IsDispelling) continue;
                    long owner = z.OwnerPid;
                    // Zones with owner 0 are treated as unowned and still qualify.
                    if (owner != 0L && owner != me) continue;            // cudza strefa nas nie dotyczy
                    if (!IsCharged(z.PouredEitr)) continue;              // pusta Tiwaz nie daje premii
                    if (!z.ContainsPoint(pos)) continue;
                    // Among qualifying zones containing the player, the largest pool wins; on a
                    // tie the first one found is kept.
                    if (tiwaz == null || z.PouredEitr > tiwaz.PouredEitr) tiwaz = z;
                }
            } catch (Exception e) { MagiaLog.Site("NaudizBonds.L68", e); tiwaz = null; }

            // Flushing before the swap charges debt earned so far to the previous zone, not the
            // new one.
            if (tiwaz != s_tiwaz) { Flush(); s_tiwaz = tiwaz; }
        }

        static void Flush()
        {
            // Debt at or below 0.0001 is left in place to accumulate until a later flush.
            if (s_debt <= 0.0001f) return;
            float moved = s_debt;
            // Debt is zeroed before the transfer, so if the zone is inactive, dispelling or the
            // transfer throws, that amount is dropped.
            s_debt = 0f;
            // The pool is floored at zero.
            try { if (s_tiwaz != null && s_tiwaz.IsActive && !s_tiwaz.IsDispelling) { s_tiwaz.SetPouredLocal(Mathf.Max(0f, s_tiwaz.PouredEitr - moved)); MagiaRuneStats.AddEitr(MagiaRuneId.Naudiz, moved); } }
            catch (Exception e) { MagiaLog.Site("NaudizBonds.Flush#1", e); }
        }

        internal static void ApplySlow(Character ch)
        {
            try { var se = ch.GetSEMan(); if (se == null) return;
                  bool heavy = MagiaHostileFilter.IsHeavyOrBoss(ch);
                  // Heavy or boss targets get the 0.15 variant, all others the 0.3 one.
                  se.AddStatusEffect(heavy ? SE_NaudizSlow.HeavyHash : SE_NaudizSlow.Hash, true); }
            catch (Exception e) { MagiaLog.Site("NaudizBonds.ApplySlow#1", e); }
        }
    }

    public class SE_NaudizSlow : SE_Stats
    {
        public const string SEName      = "SE_RuneOfNaudizSlow";
        public const string SENameHeavy = "SE_RuneOfNaudizSlowHeavy";
        public static readonly int Hash = "SE_RuneOfNaudizSlow".GetStableHashCode();
        public static readonly int HeavyHash = "SE_RuneOfNaudizSlowHeavy".GetStableHashCode();

        public void Configure(float fraction)
        {
            // Clamped to 0..0.9 and negated, so 0.3 becomes a -0.3 speed modifier, copied to swim
            // speed.
            m_speedModifier     = -Mathf.Clamp(fraction, 0f, 0.9f);
            m_swimSpeedModifier = m_speedModifier;
        }

        internal static void Register() { Add(SEName, 0.3f); Add(SENameHeavy, 0.15f); }

        static void Add(string name, float fraction)
        {
            var se = ScriptableObject.CreateInstance<SE_NaudizSlow>();
            se.name        = name;
            se.m_name      = "$se_runeofnaudiz_slow";       // klucz literałów
            se.m_tooltip   = "$se_runeofnaudiz_slow_tooltip";
            // The effect expires 1.2 s after it is applied, so ApplySlow must be called again
            // within that time to keep a target slowed.
            se.m_ttl       = 1.2f;
            se.m_icon      = null;
            se.m_hidden    = true;
            se.Configure(fraction);
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(se, fixReference: false));
        }
    }
}
