/*
 * Adds belt effects for the local player by Harmony-patching stamina use, run speed and incoming
 * damage on characters, registering a three-second slowing status effect, and running a persistent
 * per-frame ticker that adjusts swim speed and acceleration and performs mid-air jumps. Each hook
 * and the ticker ask Copies how many enabled belt slots carry a given effect id and do nothing at
 * zero. The counters AirJumps, Slows and Trips are shared tallies bumped by the ticker and the
 * damage hooks. Init must run once before any of this takes effect; the companion rules class
 * holds tuning constants and pure helpers checked by SelfTest.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace MagiaRuniczna
{
    internal static class MagiaBeltEihwaz
    {
        internal static readonly int SlowHash = StringExtensionMethods.GetStableHashCode("MR_PasEihwazSlow");

        /// <summary>
        /// Scans the seven slots and counts those switched on whose EffectId equals id, calling
        /// MagiaPasProbe.Asked once per match; an exception is logged and the count found so far is
        /// returned.
        /// </summary>
        internal static int Copies(string id)
        {
            int n = 0;
            try
            {
                MagiaBeltState.EnsureLoaded();
                for (int i = 0; i < 7; i++)
                {
                    MagiaBeltState.Slot s = MagiaBeltState.Get(i);
                    if (s.On && s.EffectId == id)
                    {
                        n++;
                        MagiaPasProbe.Asked(id);
                    }
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaBeltEihwaz.Copies", e); }
            return n;
        }

        internal static int AirJumps;
        internal static int Slows;
        internal static int Trips;
        internal const string SlowSE = "MR_PasEihwazSlow";
        /// <summary>
        /// Set before any patching, so a second call, or a call after a partly failed first one,
        /// does nothing.
        /// </summary>
        static bool s_patched;

        internal static void Init(Harmony h)
        {
            // A null Harmony instance returns without setting the flag, so a later call with a
            // real instance can still patch.
            if (s_patched || h == null) return;
            s_patched = true;
            try
            {
                // Each target is looked up and patched only if found; the three try blocks are
                // separate so a failed patch does not stop the status effect or ticker from being
                // created.
                MethodInfo m1 = AccessTools.Method(typeof(Player), "UseStamina", new Type[] { typeof(float) });
                if (m1 != null)
                    h.Patch(m1, prefix: new HarmonyMethod(typeof(MagiaBeltEihwaz), nameof(UseStaminaPre)));
                MethodInfo m2 = AccessTools.Method(typeof(Player), "GetRunSpeedFactor");
                if (m2 != null)
                    h.Patch(m2, postfix: new HarmonyMethod(typeof(MagiaBeltEihwaz), nameof(RunPost)));
                MethodInfo m3 = AccessTools.Method(typeof(Character), "RPC_Damage");
                if (m3 != null)
                {
                    h.Patch(m3, prefix: new HarmonyMethod(typeof(MagiaBeltEihwaz), nameof(DamagePre)));
                    h.Patch(m3, postfix: new HarmonyMethod(typeof(MagiaBeltEihwaz), nameof(DamagePost)));
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaBeltEihwaz.Init", e); }
            // Status-efekt spowolnienia.
            try
            {
                // The effect is registered under SlowSE so SlowHash, hashed from the same string,
                // finds it on a character's SEMan; it lasts 3 s and applies a -0.3 speed modifier.
                SE_Stats se = ScriptableObject.CreateInstance<SE_Stats>();
                se.name = SlowSE;
                se.m_name = "Ciężkie nogi (Pas)";
                se.m_tooltip = "Porusza się o 30% wolniej.";
                se.m_ttl = 3f;
                se.m_speedModifier = -0.3f;
                ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(se, fixReference: false));
            }
            catch (Exception e) { MagiaLog.Site("MagiaBeltEihwaz.SE", e); }
            try
            {
                // DontDestroyOnLoad keeps the ticker alive across scene loads, so its Update keeps
                // running for the whole session.
                GameObject go = new GameObject("MR_PasEihwaz819");
                UnityEngine.Object.DontDestroyOnLoad(go);
                go.AddComponent<Ticker>();
            }
            catch (Exception e) { MagiaLog.Site("MagiaBeltEihwaz.Ticker", e); }
            MagiaRunicznaPlugin.Log?.LogInfo("Pas Eihwaz (0.40.819): 10 efektów, łatki kondycji/biegu/ciosu podpięte");
        }

        // Czy bohater biegnie, skacze albo pływa.
        static bool MovingHard(Player p)
        {
            try { return p.IsRunning() || !p.IsOnGround() || p.IsSwimming(); }
            catch (Exception e) { MagiaLog.Site("MagiaBeltEihwaz.Moving", e); return false; }
        }

        /// <summary>
        /// Prefix with ref v, so the scaled amount is what the original method drains; the !(v &gt;
        /// 0f) test also skips NaN.
        /// </summary>
        static void UseStaminaPre(Player __instance, ref float v)
        {
            try
            {
                if (__instance == null || __instance != Player.m_localPlayer || !(v > 0f)) return;
                int n = Copies("Eihwaz_4");
                if (n <= 0) return;
                // MovingHard failing returns false, so the multiplier for a non-moving player is
                // used.
                v *= MagiaBeltEihwazRules.StaminaMul(n, MovingHard(__instance));
            }
            catch (Exception e) { MagiaLog.Site("MagiaBeltEihwaz.UseStamina", e); }
        }

        /// <summary>
        /// Postfix scaling the run speed factor the original already computed; only the local
        /// player is affected.
        /// </summary>
        static void RunPost(Player __instance, ref float __result)
        {
            try
            {
                if (__instance == null || __instance != Player.m_localPlayer) return;
                int n = Copies("Eihwaz_5");
                if (n > 0) __result *= MagiaBeltEihwazRules.RunMul(n);
            }
            catch (Exception e) { MagiaLog.Site("MagiaBeltEihwaz.Run", e); }
        }

        /// <summary>
        /// Prefix, so doubling m_staggerMultiplier happens before RPC_Damage processes the hit.
        /// </summary>
        static void DamagePre(Character __instance, HitData hit)
        {
            try
            {
                Player lp = Player.m_localPlayer;
                if (lp == null || hit == null || __instance == null) return;
                // Players, including the local one, are never tripped or slowed; only non-tamed,
                // living creatures hit by the local player qualify.
                if (__instance == lp || __instance is Player) return;
                if (hit.GetAttacker() != lp || __instance.IsDead() || __instance.IsTamed()) return;
                // The proc is spent only after the running and equipped checks pass, so a missed
                // condition costs nothing.
                if (!lp.IsRunning() || Copies("Eihwaz_10") <= 0) return;
                if (!MagiaBeltState.TrySpendProcFor(MagiaBeltCatalog.Get("Eihwaz_10"), 0.03f))
                    return;
                hit.m_staggerMultiplier *= 2f;
                Trips++;
            }
            catch (Exception e) { MagiaLog.Site("MagiaBeltEihwaz.DamagePre", e); }
        }

        /// <summary>
        /// Postfix, so the IsDead test sees the result of this hit and a killing blow applies no
        /// slow.
        /// </summary>
        static void DamagePost(Character __instance, HitData hit)
        {
            try
            {
                Player lp = Player.m_localPlayer;
                if (lp == null || hit == null || __instance == null) return;
                if (__instance == lp || __instance is Player) return;
                if (hit.GetAttacker() != lp || __instance.IsDead() || __instance.IsTamed()) return;
                if (Copies("Eihwaz_9") <= 0) return;
                // A 25% roll must succeed before TrySpendProcFor is even asked.
                if (!MagiaEnchantEffects.Roll(0.25f)) return;
                if (!MagiaBeltState.TrySpendProcFor(MagiaBeltCatalog.Get("Eihwaz_9"), 0.04f))
                    return;
                SEMan se = __instance.GetSEMan();
                if (se == null) return;
                // An existing slow has its timer reset instead of a second copy being added, so
                // repeated hits extend one 3 s slow.
                if (se.HaveStatusEffect(SlowHash))
                {
                    StatusEffect cur = se.GetStatusEffect(SlowHash);
                    if (cur != null) cur.ResetTime();
                }
                else se.AddStatusEffect(SlowHash, resetTime: true);
                Slows++;
            }
            catch (Exception e) { MagiaLog.Site("MagiaBeltEihwaz.DamagePost", e); }
        }

        sealed class Ticker : MonoBehaviour
        {
            /// <summary>
            /// Negative values mean not cached yet; the base swim speed and acceleration are read
            /// once so per-frame multipliers are applied to the original values and never compound.
            /// </summary>
            private Player _p; private float _baseSwim = -1f; private float _baseAccel = -1f;
            private bool _airUsed; private float _airSince = -1f;

            void Update()
            {
                try
                {
                    Player p = Player.m_localPlayer;
                    // A different Player object clears all cached bases and airborne state, so
                    // values from the previous one are never reused.
                    if (p != _p) { _p = p; _baseSwim = -1f; _baseAccel = -1f; _airUsed = false; _airSince = -1f; }
                    if (p == null || p.IsDead()) return;
                    if (_baseSwim < 0f) _baseSwim = p.m_swimSpeed;
                    if (_baseAccel < 0f) _baseAccel = p.m_acceleration;
                    // Overwritten every frame from the cached base, so removing the effect
                    // restores whatever multiplier SwimMul returns for zero copies.
                    p.m_swimSpeed = _baseSwim * MagiaBeltEihwazRules.SwimMul(Copies("Eihwaz_6"));
                    bool run = Copies("Eihwaz_5") > 0 && p.IsRunning();
                    // Acceleration is 1.5 times base only while running with Eihwaz_5 equipped,
                    // otherwise exactly base.
                    p.m_acceleration = _baseAccel * (run ? 1.5f : 1f);
                    TickAirJump(p);
                }
                catch (Exception e) { MagiaLog.Site("MagiaBeltEihwaz.Tick", e); }
            }

            void TickAirJump(Player p)
            {
                bool grounded = p.IsOnGround(), swim = p.IsSwimming();
                // Touching ground or water ends the airborne stretch and allows a new air jump
                // next time.
                if (grounded || swim) { _airUsed = false; _airSince = -1f; return; }
                // The first airborne frame stamps the time, which MayAirJump later receives as
                // elapsed seconds in the air.
                if (_airSince < 0f) _airSince = Time.time;
                if (Copies("Eihwaz_8") <= 0) return;
                bool pressed = false;
                try { pressed = ZInput.GetButtonDown("Jump") || ZInput.GetButtonDown("JoyJump"); }
                catch (Exception e) { MagiaLog.Site("MagiaBeltEihwaz.Jump", e); }
                if (!pressed) return;
                bool blocked = false;
                try { blocked = !MagiaCasterKit.TakesInput(p) || p.IsAttached() || p.IsTeleporting() || p.IsEncumbered(); }
                catch (Exception e) { MagiaLog.Site("MagiaBeltEihwaz.Blocked", e); }
                if (blocked) return;
                bool raidho = false;
                try { raidho = RuneOfRaidho.RuneCaster.GetEquippedRune(p) != null && MagiaBookAccess.InHandForInput(p); }
                catch (Exception e) { MagiaLog.Site("MagiaBeltEihwaz.Raidho", e); }
                if (!MagiaBeltEihwazRules.MayAirJump(true, true, false, false,
                        Time.time - _airSince, _airUsed, raidho))
                    return;
                // Stamina is checked before the proc is spent, so an empty bar only flashes and
                // consumes nothing.
                if (!p.HaveStamina(p.m_jumpStaminaUsage))
                {
                    try { Hud.instance.StaminaBarEmptyFlash(); }
                    catch (Exception e) { MagiaLog.Site("MagiaBeltEihwaz.Flash", e); }
                    return;
                }
                if (!MagiaBeltState.TrySpendProcFor(MagiaBeltCatalog.Get("Eihwaz_8"), 0.02f))
                    return;
                _airUsed = true;
                // Fizyka jak w Player.Jump — impuls pionowy + przód.
                Rigidbody rb = p.GetComponent<Rigidbody>();
                // Horizontal velocity is kept and vertical velocity is replaced by the new impulse
                // below.
                Vector3 v = rb != null ? rb.linearVelocity : Vector3.zero;
                float fm = 0f;
                try
                {
                    Skills sk = p.GetSkills();
                    if (sk != null) fm = sk.GetSkillFactor(Skills.SkillType.Jump);
                }
                catch (Exception e) { MagiaLog.Site("MagiaBeltEihwaz.Skill", e); }
                // Jump skill factor scales force: with factor 0.5, mult is 1.2 and the vertical
                // impulse is m_jumpForce × 1.2 × 1.1 = 1.32 × m_jumpForce.
                float mult = 1f + fm * 0.4f;
                Vector3 imp = new Vector3(v.x, 0f, v.z);
                imp.y = p.m_jumpForce * mult * 1.1f;
                Vector3 mv = p.GetMoveDir();
                // Forward push is added only when a movement direction is held, judged by squared
                // length above 0.01.
                if (mv.sqrMagnitude > 0.01f) imp += mv.normalized * p.m_jumpForceForward * mult;
                try
                {
                    SEMan sem = p.GetSEMan();
                    if (sem != null) sem.ApplyStatusEffectJumpMods(ref imp);
                }
                catch (Exception e) { MagiaLog.Site("MagiaBeltEihwaz.JumpMods", e); }
                // Stamina is drained before ForceJump, matching the earlier HaveStamina check for
                // the same amount.
                p.UseStamina(p.m_jumpStaminaUsage);
                p.ForceJump(imp, true);
                AirJumps++;
            }
        }
    }

    /// <summary>
    /// Tuning constants and side-effect-free helpers; times are in seconds, so TurboCd is 900 s and
    /// GiftCd 600 s.
    /// </summary>
    internal static class MagiaBeltFGRules
    {
        internal const float TempoAdd = 1f;
        internal const float TurboMul = 20f;
        internal const float TurboSec = 10f;
        internal const float TurboCd = 15f * 60f;
        internal const float RichChance = 0.15f;
        internal const float FuelSave = 0.30f;
        internal const float Radius = 1.25f;
        internal const float TwinRange = 3f;
        internal const float Trade = 0.15f;
        internal const float WearSave = 0.40f;
        internal const float Armor = 10f;
        internal const int TollMin = 2, TollMax = 6;
        internal const float GeboCap = 1.3f;
        internal const float GeboPour = 1.4f;
        internal const float GeboRadius = 1.25f;
        internal const float GiverLine = 1.5f;
        internal const float GiverRate = 2f;
        internal const float TakerAdd = 0.1f;
        internal const float MarkSlow = 0.30f;
        internal const float MarkSec = 3f;
        internal const float Payback = 0.30f;
        internal const float RescueGift = 6f;
        internal const float Bank = 1.5f;
        internal const float GiftHp = 0.25f;
        internal const float GiftMaxFrac = 0.5f;
        internal const float GiftCd = 10f * 60f;
        /// <summary>
        /// A negative last means never used and is always ready; with TurboCd, now 1000 and last 50
        /// give 950 ≥ 900, ready, while now 500 gives 450, not ready.
        /// </summary>
        internal static bool Ready(float now, float last, float cd)
        { return last < 0f || now - last >= cd; }
        /// <summary>
        /// Refunds WearSave of any drop: 100 to 90 returns 4; a rise, no change or a NaN after
        /// returns 0.
        /// </summary>
        internal static float WearRefund(float before, float after)
        {
            if (!(after < before)) return 0f;
            return (before - after) * WearSave;
        }
        /// <summary>
        /// Zero and negative prices pass through unchanged; others lose Trade and round, floored at
        /// 1: 100 becomes 85, and 1 gives 0.85, rounded to 1.
        /// </summary>
        internal static int TradePrice(int p)
        {
            if (p <= 0) return p;
            return Mathf.Max(1, Mathf.RoundToInt(p * (1f - Trade)));
        }
        /// <summary>
        /// Heals the smallest of the pool, half of max HP and the missing HP, never below zero:
        /// pool 500, max 200, hp 40 gives min(500, 100, 160) = 100.
        /// </summary>
        internal static float GiftHeal(float pool, float maxHp, float hp)
        { return Mathf.Max(0f, Mathf.Min(new float[] { pool, maxHp * GiftMaxFrac, maxHp - hp })); }

        /// <summary>
        /// Returns the names of failed checks, empty when every helper gives its expected value.
        /// </summary>
        internal static List<string> SelfTest()
        {
            List<string> f = new List<string>();
            if (Mathf.Abs(WearRefund(100f, 90f) - 4f) > 1e-4f || WearRefund(90f, 100f) != 0f) f.Add("zwrot zużycia");
            if (TradePrice(100) != 85 || TradePrice(1) != 1) f.Add("cena");
            if (Mathf.Abs(GiftHeal(500f, 200f, 40f) - 100f) > 1e-3f || Mathf.Abs(GiftHeal(30f, 200f, 40f) - 30f) > 1e-3f) f.Add("dar bogów");
            if (!Ready(1000f, 50f, TurboCd) || Ready(500f, 50f, TurboCd)) f.Add("wielki wytop 15 min");
            return f;
        }
    }
}
