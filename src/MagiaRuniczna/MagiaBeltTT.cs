/*
 * Hooks the Thurisaz and Tiwaz belt effects into the game. Init patches incoming damage on the
 * local player, outgoing damage, healing and seal placement. OnVolleyHit and OnWallHit are called
 * from the spike paths, and the remaining exports feed multipliers to other files. Effects scale
 * with the copy count returned by N, and cost-bearing procs fire only after Spend succeeds.
 * MagiaBeltTTRules holds the numbers and pure checks. Cooldown timestamps, the porcupine window
 * and the chain guard are static fields shared by the patches and compared against Time.time.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using RuneOfThurisaz;
using RuneOfTiwaz;
namespace MagiaRuniczna {
    internal static class MagiaBeltTTRules {
        internal const float WallDmgPer = 0.40f; internal const float WallWidthPer = 0.30f;
        internal const float SplashPct = 0.20f; internal const float SplashRange = 2.5f;
        internal const float SplinterDps = 3f; internal const float SplinterSec = 5f;
        internal const float WallSlow = 0.40f; internal const float WallSlowSec = 3f;
        internal const float RevengeHpFrac = 0.20f; internal const float RevengeDmg = 30f; internal const float RevengeCd = 15f;
        internal const float PorcupineHp = 0.30f; internal const float PorcupineSec = 4f; internal const float PorcupineCd = 180f; internal const float PorcupineReturn = 0.50f;
        internal const float SealSlowPer = 0.15f; internal const float SealBleedPer = 0.50f; internal const float PatchPer = 0.40f; internal const float MarkedBonus = 0.20f; internal const float ChainRange = 5f;
        internal const float WillCut = 0.20f; internal const float ExecuteHp = 0.15f; internal const float ExecuteBoss = 1.5f; internal const float ExecuteCd = 120f;
        /// <summary>
        /// Linear bonus per copy: Up(2, 0.4) is 1 + 0.4 × 2 = 1.8, and zero or negative copies give
        /// exactly 1, so an absent effect leaves values unchanged.
        /// </summary>
        internal static float Up(int n, float per) { return n > 0 ? 1f + per * n : 1f; }
        /// <summary>
        /// A negative last time means never used, so the first call is ready; otherwise the full
        /// cooldown must have passed, e.g. Ready(200, 10, 180) is true since 190 ≥ 180, while
        /// Ready(100, 10, 180) is false.
        /// </summary>
        internal static bool Ready(float now, float last, float cd) { return last < 0f || now - last >= cd; }
        /// <summary>
        /// A big hit takes at least 20% of max health in one blow, e.g. 25 of 100; a zero max
        /// health never qualifies.
        /// </summary>
        internal static bool BigHit(float dmg, float maxHp) { return maxHp > 0 && dmg >= maxHp * RevengeHpFrac; }
        /// <summary>
        /// True only for a living non-boss below 15% health, e.g. 10 of 100; exactly 15 of 100 does
        /// not qualify because the comparison is strict.
        /// </summary>
        internal static bool Execute(float hp, float maxHp, bool boss) { return !boss && maxHp > 0 && hp > 0 && hp / maxHp < ExecuteHp; }
        /// <summary>
        /// Returns the labels of failing checks, so an empty list means every rule matched its
        /// expected examples.
        /// </summary>
        internal static List<string> SelfTest() {
            var f = new List<string>();
            if (Mathf.Abs(Up(2, 0.4f) - 1.8f) > 1e-4f || Up(0, 0.4f) != 1f) f.Add("Up");
            if (!BigHit(25, 100) || BigHit(10, 100)) f.Add("Odwet próg 20%");
            if (!Execute(10, 100, false) || Execute(10, 100, true) || Execute(20, 100, false)) f.Add("Wyrok 15%, bez bossów");
            if (!Ready(200, 10, PorcupineCd) || Ready(100, 10, PorcupineCd)) f.Add("Jeżozwierz 3 min");
            return f;
        }
    }

    // Pas Thurisaz i Tiwaz: efekty podpięte łatkami, każdy proc płaci rdzeń.
    internal static class MagiaBeltTT {
        /// <summary>
        /// Set by the first Init that gets a Harmony instance, so later Init calls do nothing.
        /// </summary>
        private static bool s_patched;
        /// <summary>
        /// Set while SealPost places a chained seal, so the nested Apply call's own postfix does
        /// not chain again.
        /// </summary>
        private static bool s_chaining;

        /// <summary>
        /// Running counts of fired effects; Splashes rises once per enemy damaged, not once per
        /// proc.
        /// </summary>
        internal static int Splashes, Splinters, Revenges, Porcupines, Chains, Executes;

        private static int N(string id) { return MagiaBeltEihwaz.Copies(id); }
        /// <summary>
        /// Pays the cost from the catalog entry, or the given default when the id is not in the
        /// catalog, and reports the firing to the probe only when the spend succeeds.
        /// </summary>
        private static bool Spend(string id, float def) {
            var d = MagiaBeltCatalog.Get(id);
            bool ok = MagiaBeltState.TrySpendProc(d != null ? d.Cost : def);
            if (ok) MagiaPasProbe.Fired(id);
            return ok;
        }
        /// <summary>
        /// Effects run only for the player controlling this client.
        /// </summary>
        private static bool Local(Player p) { return p != null && p == Player.m_localPlayer; }

        // --- eksporty do plików rozszerzeń ---
        internal static float WallDmgMul() { return MagiaBeltTTRules.Up(N("Thurisaz_3"), MagiaBeltTTRules.WallDmgPer); }
        internal static float WallWidthMul() { return MagiaBeltTTRules.Up(N("Thurisaz_7"), MagiaBeltTTRules.WallWidthPer); }
        /// <summary>
        /// Adds 0.15 slow per Tiwaz_1 copy, e.g. two copies add 0.30; other casters get nothing.
        /// </summary>
        internal static float SealSlowAdd(Player caster) { return Local(caster) ? MagiaBeltTTRules.SealSlowPer * N("Tiwaz_1") : 0f; }
        internal static float SealBleedMul(Player caster) { return Local(caster) ? MagiaBeltTTRules.Up(N("Tiwaz_3"), MagiaBeltTTRules.SealBleedPer) : 1f; }
        internal static float PatchMul() { return MagiaBeltTTRules.Up(N("Tiwaz_4"), MagiaBeltTTRules.PatchPer); }

        /// <summary>
        /// Checks the status effect first and falls back to the stored seal expiry, compared with
        /// network time when ZNet exists and Time.time otherwise; any exception is logged and reads
        /// as unsealed.
        /// </summary>
        internal static bool HasSeal(Character t) {
            if (t == null) return false;
            try {
                var s = t.GetSEMan();
                if (s != null && s.HaveStatusEffect(SE_TiwazSeal.Hash)) return true;
                if (SE_TiwazSeal.TryReadSeal(t, out float exp, out bool _)) {
                    double now = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;
                    return exp > now;
                }
            } catch (Exception ex) { MagiaLog.Site("MagiaBeltTT.HasSeal", ex); }
            return false;
        }

        /// <summary>
        /// Deals pierce damage that cannot be dodged or blocked, credited to the given player;
        /// because it goes through Character.Damage, these hits also pass OutDamagePre and can
        /// trigger Wyrok on a sealed target.
        /// </summary>
        private static void Hurt(Character c, float dmg, Player by) {
            var h = new HitData();
            h.m_damage.m_pierce = dmg; h.m_point = c.GetCenterPoint(); h.m_dodgeable = false; h.m_blockable = false;
            h.m_hitType = HitData.HitType.PlayerHit; h.SetAttacker(by);
            c.Damage(h);
        }

        // Wywoływane ze ścieżki trafienia kolca.
        internal static void OnVolleyHit(Character ch, Player mage, float dmg) {
            if (!Local(mage) || ch == null) return;
            // Splinter bleed needs no proc cost: 3 damage per second per Thurisaz_6 copy, lasting
            // 5 seconds.
            int vol = N("Thurisaz_6");
            if (vol > 0) { ThurisazBonds.ApplyBleed(ch, mage, MagiaBeltTTRules.SplinterDps * vol, MagiaBeltTTRules.SplinterSec); Splinters++; }
            int sp = N("Thurisaz_5");
            // Splash skips hits of half a point or less and needs the proc paid; it deals 20% of
            // the hit per copy, e.g. 50 damage with two copies gives 20 to each enemy within 2.5
            // m, checked on squared distance (6.25).
            if (sp > 0 && dmg > 0.5f && Spend("Thurisaz_5", 0.03f)) {
                float add = dmg * MagiaBeltTTRules.SplashPct * sp;
                float r2 = MagiaBeltTTRules.SplashRange * MagiaBeltTTRules.SplashRange;
                Vector3 at = ch.transform.position;
                foreach (var o in Character.GetAllCharacters()) {
                    // Players, tamed creatures, the struck target and the mage never take splash.
                    if (o == null || o == ch || o == mage || o.IsDead() || o.IsTamed() || o is Player) continue;
                    if ((o.transform.position - at).sqrMagnitude > r2) continue;
                    if (!BaseAI.IsEnemy(mage, o)) continue;
                    Hurt(o, add, mage); Splashes++;
                }
            }
        }

        // Trafienie ściany spowalnia cel.
        internal static void OnWallHit(Character ch, Player mage) {
            if (!Local(mage) || ch == null) return;
            // Any Thurisaz_8 copy slows by 0.40 for 3 seconds; the amount does not grow with more
            // copies.
            if (N("Thurisaz_8") <= 0) return;
            ThurisazBonds.ApplySlow(ch, MagiaBeltTTRules.WallSlow, MagiaBeltTTRules.WallSlowSec);
        }

        internal static void Init(Harmony h) {
            // Each target method is looked up by reflection and patched only if found, so a method
            // that is not found disables just its own effect.
            if (s_patched || h == null) return; s_patched = true;
            try {
                var dmg = AccessTools.Method(typeof(Character), "RPC_Damage");
                if (dmg != null)
                    h.Patch(dmg, prefix: new HarmonyMethod(typeof(MagiaBeltTT), nameof(SelfDamagePre)), postfix: new HarmonyMethod(typeof(MagiaBeltTT), nameof(SelfDamagePost)));
                var outp = AccessTools.Method(typeof(Character), nameof(Character.Damage), new Type[] { typeof(HitData) });
                if (outp != null)
                    h.Patch(outp, prefix: new HarmonyMethod(typeof(MagiaBeltTT), nameof(OutDamagePre)));
                var heal = AccessTools.Method(typeof(Character), nameof(Character.Heal));
                if (heal != null)
                    h.Patch(heal, prefix: new HarmonyMethod(typeof(MagiaBeltTT), nameof(HealPre)));
                // The signature must match Apply exactly, including its three by-ref outputs, or
                // the lookup returns null and chaining stays off.
                var sig = new[] { typeof(Player), typeof(Character), typeof(int), typeof(float), typeof(float), typeof(float).MakeByRefType(), typeof(int).MakeByRefType(), typeof(bool).MakeByRefType() };
                var seal = AccessTools.Method(typeof(TiwazSeal), "Apply", sig);
                if (seal != null) h.Patch(seal, postfix: new HarmonyMethod(typeof(MagiaBeltTT), nameof(SealPost)));
                else if (MagiaRunicznaPlugin.Log != null) MagiaRunicznaPlugin.Log.LogWarning("Pas Tiwaz: brak TiwazSeal.Apply (Łańcuch nie zadziała)");
            } catch (Exception ex) { MagiaLog.Site("MagiaBeltTT.Init", ex); }
            if (MagiaRunicznaPlugin.Log != null) MagiaRunicznaPlugin.Log.LogInfo("Pas Thurisaz i Tiwaz (0.40.830): po 10 efektów, łatki kolców i pieczęci podpięte");
        }

        // --- Prefix: Tiwaz dziewiąty tnie o 20% ciosy od oznaczonych wrogów ---
        // i Jeżozwierz: póki trwa, połowa ciosów nie z łuku ani kuszy wraca do napastnika.
        private static void SelfDamagePre(Character __instance, HitData hit) {
            try {
                var me = Player.m_localPlayer;
                // RPC_Damage runs for every character, so only hits on the local player from
                // another attacker are handled.
                if (me == null || __instance != me || hit == null) return;
                var enemy = hit.GetAttacker();
                if (enemy == null || enemy == me) return;
                // Tiwaz_9 scales the incoming hit by 0.8 when the attacker carries a seal.
                if (N("Tiwaz_9") > 0 && HasSeal(enemy)) hit.ApplyModifier(0.8f);
                // While the window opened in SelfDamagePost lasts, half the hit's total damage
                // after the Tiwaz_9 cut goes back to the attacker, unless it came from bows or
                // crossbows.
                if (UnityEngine.Time.time < s_porcUntil
                    && hit.m_skill != Skills.SkillType.Bows && hit.m_skill != Skills.SkillType.Crossbows)
                    Hurt(enemy, hit.GetTotalDamage() * MagiaBeltTTRules.PorcupineReturn, me);
            } catch (Exception ex) { MagiaLog.Site("MagiaBeltTT.SelfPre", ex); }
        }

        // --- Postfix: Odwet i Jeżozwierz ---
        private static float s_revengeAt = -1f, s_porcAt = -1f, s_porcUntil = -1f;
        private static void SelfDamagePost(Character __instance, HitData hit) {
            try {
                var me = Player.m_localPlayer;
                if (me == null || __instance != me || hit == null || me.IsDead()) return;
                var enemy = hit.GetAttacker();
                float t = UnityEngine.Time.time;
                if (enemy != null && enemy != me && N("Thurisaz_9") > 0) {
                    // Odwet needs a hit of at least 20% max health, 15 seconds since the last one
                    // and a paid proc; it then deals 30 pierce plus a bleed of 4 per second for 5
                    // seconds.
                    if (MagiaBeltTTRules.BigHit(hit.GetTotalDamage(), me.GetMaxHealth()) && MagiaBeltTTRules.Ready(t, s_revengeAt, MagiaBeltTTRules.RevengeCd) && Spend("Thurisaz_9", 0.04f)) {
                        s_revengeAt = t;
                        Hurt(enemy, MagiaBeltTTRules.RevengeDmg, me);
                        ThurisazBonds.ApplyBleed(enemy, me, 4f, 5f);
                        Revenges++;
                    }
                }
                // Below 30% health, e.g. 29 of 100, Jeżozwierz opens a 4 second reflection window
                // at most once per 180 seconds.
                if (N("Thurisaz_10") > 0 && me.GetHealth() < MagiaBeltTTRules.PorcupineHp * me.GetMaxHealth())
                    if (MagiaBeltTTRules.Ready(t, s_porcAt, MagiaBeltTTRules.PorcupineCd) && Spend("Thurisaz_10", 0.05f)) {
                        s_porcAt = t; s_porcUntil = t + MagiaBeltTTRules.PorcupineSec; Porcupines++;
                        MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft, "Jeżozwierz: kolce zwracają połowę ciosów (4 s)");
                    }
            } catch (Exception ex) { MagiaLog.Site("MagiaBeltTT.SelfPost", ex); }
        }

        // --- Prefix out-damage: Wyrok (Tiwaz dziesiąty) ---
        private static float s_execAt = -1f;
        private static void OutDamagePre(Character __instance, HitData hit) {
            try {
                var me = Player.m_localPlayer;
                // Only the local player's hits on sealed non-player characters with a Tiwaz_10
                // copy count; bosses and others share one 120 second cooldown.
                if (me == null || hit == null || __instance == null || __instance == me || __instance is Player) return;
                if (hit.GetAttacker() != me || N("Tiwaz_10") <= 0 || !HasSeal(__instance)) return;
                bool boss = __instance.IsBoss(); float t = UnityEngine.Time.time;
                if (!MagiaBeltTTRules.Ready(t, s_execAt, MagiaBeltTTRules.ExecuteCd)) return;
                // Bosses skip the health check and get the hit multiplied by 1.5 instead.
                if (boss) {
                    if (!Spend("Tiwaz_10", 0.05f)) return;
                    s_execAt = t; hit.ApplyModifier(MagiaBeltTTRules.ExecuteBoss); Executes++;
                } else if (MagiaBeltTTRules.Execute(__instance.GetHealth(), __instance.GetMaxHealth(), false) && Spend("Tiwaz_10", 0.05f)) {
                    // Adds slash equal to three times current health plus 10, e.g. 12 health adds
                    // 46.
                    s_execAt = t; hit.m_damage.m_slash += __instance.GetHealth() * 3f + 10f; Executes++;
                    MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft, "Wyrok Tyra");
                }
            } catch (Exception ex) { MagiaLog.Site("MagiaBeltTT.OutPre", ex); }
        }

        // Tiwaz ósmy: oznaczony cel w obszarze własnego Tiwaz nie goi się (prefix Character.Heal).
        private static bool HealPre(Character __instance) {
            try {
                var me = Player.m_localPlayer;
                // Returning true lets the original Heal run; it is blocked only when this client
                // has a Tiwaz_8 copy and the sealed target stands inside the local player's own
                // Tiwaz area, and exceptions fall through to true so healing proceeds.
                if (me == null || __instance == null || __instance is Player || N("Tiwaz_8") <= 0) return true;
                if (HasSeal(__instance) && MagiaSynergy.PointInOwnerTiwaz(me.GetPlayerID(), __instance.transform.position))
                    return false;
            } catch (Exception ex) { MagiaLog.Site("MagiaBeltTT.HealPre", ex); }
            return true;
        }

        // --- Postfix: Łańcuch przy stawianiu pieczęci ---
        private static void SealPost(Player caster, Character target, int level, float charge, float durationOverride, bool __result) {
            // Skips failed seals, negative duration overrides and nested calls made by the chain
            // itself.
            if (s_chaining || !__result || durationOverride < 0f || !Local(caster)) return;
            if (N("Tiwaz_7") <= 0) return;
            try {
                // Starts with the squared 5 m range as the best distance, so only closer unsealed
                // enemies replace it and the nearest one wins.
                Character best = null; float bd = MagiaBeltTTRules.ChainRange * MagiaBeltTTRules.ChainRange;
                Vector3 at = target.transform.position;
                foreach (var o in Character.GetAllCharacters()) {
                    if (o == null || o == target || o == caster || o.IsDead() || o is Player || o.IsTamed()) continue;
                    if (HasSeal(o)) continue;
                    float d2 = (o.transform.position - at).sqrMagnitude;
                    if (d2 >= bd || !BaseAI.IsEnemy(caster, o)) continue;
                    bd = d2; best = o;
                }
                if (best == null || !Spend("Tiwaz_7", 0.03f)) return;
                // Set before the nested Apply so its postfix returns early; finally clears it even
                // if Apply throws.
                s_chaining = true;
                TiwazSeal.Apply(caster, best, level, charge, durationOverride, out _, out _, out _);
                Chains++;
            } catch (Exception ex) { MagiaLog.Site("MagiaBeltTT.Chain", ex); } finally { s_chaining = false; }
        }
    }
}
