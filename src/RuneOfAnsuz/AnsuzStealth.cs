/*
 * Gives the local player a timed stealth while flying. While it lasts, creature AI sight and
 * hearing checks return false for that player, and nearby creatures drop the player as a target.
 * Harmony prefixes on the two BaseAI checks are installed once. The flight code calls
 * TickWhileFlying each frame, which detects a fresh block press, lets AnsuzFlowPay handle the Eitr
 * price and then activates. State lives in static Time.time timestamps, so both activity and
 * cooldown expire on their own.
 */
using HarmonyLib;
using UnityEngine;
using MagiaRuniczna;
namespace RuneOfAnsuz
{
    internal static class AnsuzStealth
    {
        /// <summary>
        /// Time.time at which stealth ends; zero or any past time means inactive.
        /// </summary>
        private static float s_until;
        /// <summary>
        /// Time.time before which a new activation is refused.
        /// </summary>
        private static float s_cdUntil;
        /// <summary>
        /// Block button state from the previous tick, used to turn a held button into a single
        /// press.
        /// </summary>
        private static bool s_prevRmb;
        private static bool s_patched;
        public static bool IsActive { get { return Time.time < s_until; } }
        public static float Remaining { get { return Mathf.Max(0f, s_until - Time.time); } }
        public static void TryApply(Harmony harmony)
        {
            // Prevents patching a second time once a call has succeeded.
            if (s_patched || harmony == null) return;
            try
            {
                var m1 = AccessTools.Method(typeof(BaseAI), "CanSeeTarget", new System.Type[] { typeof(Character) });
                // Each patch is skipped when its method is not found, but s_patched is still set,
                // so a missing method is not retried later.
                if (m1 != null) harmony.Patch(m1, prefix: new HarmonyMethod(typeof(AnsuzStealth), nameof(CanSeePrefix)));
                var m2 = AccessTools.Method(typeof(BaseAI), "CanHearTarget", new System.Type[] { typeof(Character) });
                if (m2 != null) harmony.Patch(m2, prefix: new HarmonyMethod(typeof(AnsuzStealth), nameof(CanHearPrefix)));
                s_patched = true;
                RuneOfAnsuzPlugin.Log?.LogInfo("AnsuzStealth: CanSee/CanHear patch aktywny.");
            }
            catch (System.Exception e) { RuneOfAnsuzPlugin.Log?.LogWarning("AnsuzStealth patch: " + e.Message); }
        }
        private static bool CanSeePrefix(Character target, ref bool __result)
        {
            // A prefix returning false skips the original check and the game uses __result;
            // returning true runs the original. Fog cloud hiding is checked first, so it applies
            // to any character even when stealth is off.
            if (MagiaFogCloud.Hides(target)) { __result = false; return false; }
            if (!IsActive || target == null) return true;
            // Only the local player is hidden; other players stay visible to the same AI.
            if (target != Player.m_localPlayer) return true;
            __result = false; return false;
        }
        private static bool CanHearPrefix(Character target, ref bool __result)
        {
            if (MagiaFogCloud.Hides(target)) { __result = false; return false; }
            if (!IsActive || target == null) return true;
            if (target != Player.m_localPlayer) return true;
            __result = false; return false;
        }
        public static void TickWhileFlying(Player p, int level)
        {
            if (p == null || p != Player.m_localPlayer) return;
            bool rmb = false;
            try { rmb = ZInput.GetButton("Block") || ZInput.GetButton("JoyBlock"); } catch (System.Exception e) { MagiaLog.Site("RuneOfAnsuz/AnsuzStealth.TickWhileFlying#1", e); }
            // pressed is true only on the first tick the button is down, not while it is held.
            bool pressed = rmb && !s_prevRmb; s_prevRmb = rmb;
            // Eligibility is passed on as level 4 or more after clamping, stealth not running and
            // cooldown over. The price defaults to 40 when no config entry exists. The returned
            // value replaces the edge-detected press.
            pressed = AnsuzFlowPay.Action("ukrycie", rmb, pressed, RuneOfAnsuzPlugin.ClampLevel(level) >= 4 && !IsActive && Time.time >= s_cdUntil, RuneOfAnsuzPlugin.StealthEitrCost?.Value ?? 40f);
            if (pressed) TryActivate(p, level);
            if (IsActive)
            {
                // Aggro is cleared on every tick of active stealth, so a creature that picks the
                // player up again loses the target on the next frame.
                try { ClearNearbyAggro(p); } catch (System.Exception e) { MagiaLog.Site("RuneOfAnsuz/AnsuzStealth.TickWhileFlying#2", e); }
                // The HUD hint lives 0.35 s and is refreshed each tick, so it fades shortly after
                // stealth ends or ticks stop.
                try { MagiaHintHud.Set("Ansuz.stealth", string.Format("<color=#A090C8>Ukrycie</color> {0:0.0}s", Remaining), 0.35f); } catch (System.Exception e) { MagiaLog.Site("RuneOfAnsuz/AnsuzStealth.TickWhileFlying#3", e); }
            }
        }
        /// <summary>
        /// Ends stealth at once but leaves the cooldown timestamp untouched.
        /// </summary>
        public static void ForceEnd() { s_until = 0f; }
        private static void TryActivate(Player p, int level)
        {
            level = RuneOfAnsuzPlugin.ClampLevel(level);
            if (level < 4) { Msg("Ukrycie Ansuz: niedostępne"); return; }
            if (IsActive) { Msg(string.Format("Ukrycie aktywne ({0:0.0} s)", Remaining)); return; }
            if (Time.time < s_cdUntil) { Msg(string.Format("Ukrycie: odnowienie {0:0.0} s", s_cdUntil - Time.time)); return; }
            // A prepaid charge from AnsuzFlowPay makes this activation free.
            float baseCost = RuneOfAnsuzPlugin.StealthEitrCost?.Value ?? 40f; if (AnsuzFlowPay.TakePrepaid()) baseCost = 0f;
            // Rate falls back to 1 if the energy call throws and is floored at 0.01. With base 40
            // and rate 1.5, the cost checked against the player's Eitr is 60.
            float rate = 1f; try { rate = Mathf.Max(0.01f, MagiaEnergy.Rate()); } catch (System.Exception e) { MagiaLog.Site("AnsuzStealth.TryActivate#1", e); }
            float cost = baseCost * rate;
            if (cost > 0.01f && !MagiaEnergy.Have(p, cost)) { Msg("Ukrycie: za mało Eitru"); return; }
            if (cost > 0.01f) { MagiaEnergy.Pay(p, baseCost, EnergyUse.Cast); try { MagiaRuniczna.MagiaRuneStats.AddEitr(MagiaRuniczna.MagiaRuneId.Ansuz, baseCost); } catch (System.Exception e) { MagiaLog.Site("AnsuzStealth.TryActivate#2", e); } }
            float duration = 20f;
            float cooldown = 10f;
            // Cooldown counts from activation and is shorter than the duration. Activating at t =
            // 100 keeps stealth until 120 and cooldown until 110, so the IsActive check is what
            // blocks reuse until 120.
            s_until = Time.time + duration; s_cdUntil = Time.time + Mathf.Max(.5f, cooldown);
            try { MagiaRuniczna.MagiaRuneStats.AddSpec(MagiaRuniczna.MagiaRuneId.Ansuz, 1f); } catch (System.Exception e) { MagiaLog.Site("AnsuzStealth.TryActivate#3", e); }
            Msg(string.Format("Ukrycie Ansuz: {0:0} s", duration));
            // Aggro is cleared immediately rather than waiting for the next flying tick.
            try { ClearNearbyAggro(p); } catch (System.Exception e) { MagiaLog.Site("AnsuzStealth.TryActivate#4", e); }
        }
        private static void ClearNearbyAggro(Player p)
        {
            foreach (var c in Character.GetAllCharacters())
            {
                if (c == null || c.IsDead() || c.IsPlayer()) continue;
                // Only living non-player characters within 60 m of the player are affected.
                if (Vector3.Distance(p.transform.position, c.transform.position) > 60f) continue;
                try
                {
                    var ai = c.GetComponent<BaseAI>(); if (ai == null) continue;
                    // Traverse reaches the AI's target fields and SetAlerted by name. Each step
                    // has its own try, so a missing member on one AI type does not stop the other
                    // steps or creatures.
                    var t = Traverse.Create(ai);
                    try { if (t.Field("m_targetCreature").GetValue<Character>() == p) t.Field("m_targetCreature").SetValue(null); } catch (System.Exception e) { MagiaRuniczna.MagiaLog.Site("AnsuzStealth.ClearNearbyAggro#1", e); }
                    try { if (t.Field("m_target").GetValue<Character>() == p) t.Field("m_target").SetValue(null); } catch (System.Exception e) { MagiaRuniczna.MagiaLog.Site("AnsuzStealth.ClearNearbyAggro#2", e); }
                    // SetAlerted(false) runs for every creature in range, including ones that were
                    // not targeting the player.
                    try { t.Method("SetAlerted", false).GetValue(); } catch (System.Exception e) { MagiaRuniczna.MagiaLog.Site("AnsuzStealth.ClearNearbyAggro#3", e); }
                }
                catch (System.Exception e) { MagiaRuniczna.MagiaLog.Site("AnsuzStealth.ClearNearbyAggro#4", e); }
            }
        }
        private static void Msg(string t) { try { Player.m_localPlayer?.Message(MessageHud.MessageType.Center, t); } catch (System.Exception e) { MagiaRuniczna.MagiaLog.Site("AnsuzStealth.Msg#1", e); } }
    }
}
