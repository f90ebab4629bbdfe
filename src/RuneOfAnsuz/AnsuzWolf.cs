/*
 * Turns the local player into a wolf: a copy of the game's "Wolf" prefab, stripped of AI, physics
 * and networking, is parented to the player and the player's own renderers are hidden. TryBegin
 * checks that no other form is active, checks the cooldown and the eitr cost, then fills the
 * shared static state. Tick must then run every frame for the local player; it handles the sprint
 * blend, eitr billing, calming nearby creatures, the two button actions, fleeing creatures, the
 * howl ring and leg animation. End undoes all of it. Harmony postfixes on both AI update methods
 * calm creatures after every AI update.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Jotunn.Extensions;
using UnityEngine;
using MagiaRuniczna;

namespace RuneOfAnsuz
{
    /// <summary>
    /// Odmiana Wilka: postacią zostaje rdzeń, a w niego wchodzi wilk.
    /// SPRINT to przyspieszony bieg — nie druciana linia na Shifcie; Shift tylko go
    /// powiązuje z LMB/PPM jak Raidho. LMB zwęszenie, PPM wycie.
    /// </summary>
    internal static class AnsuzWolf
    {
        /// <summary>
        /// MagiaEnergy key for this form's ongoing burden. Tick and End both hold and release under
        /// this exact string, so it must stay the same in both.
        /// </summary>
        private const string BurdenId = "forma:Wilk";
        internal static int Form;

        /// <summary>
        /// Clamped rune level of the current form. Cruise and Sprint add per-level bonuses above 1,
        /// and End passes it to the cooldown.
        /// </summary>
        private static int s_level = 1;
        private static Player s_player;
        private static GameObject s_model;
        private static Animator s_anim;
        /// <summary>
        /// Only the renderers HideBody actually switched off, so ending the form re-enables them
        /// without turning on renderers that were already hidden.
        /// </summary>
        private static readonly List<Renderer> s_hidden = new List<Renderer>();
        /// <summary>
        /// Sprint blend from 0 to 1. It scales both the target speed in PushSpeed and the sprint
        /// eitr drain in Tick.
        /// </summary>
        private static float s_blend;
        /// <summary>
        /// Start time of the current form. End starts the cooldown only when more than 2 seconds
        /// have passed since this moment.
        /// </summary>
        private static float s_started = -999f;
        /// <summary>
        /// True when the Eihwaz synergy was active at TryBegin. For the whole form it multiplies
        /// the sprint drain and the burden load by the travel multiplier.
        /// </summary>
        private static bool s_bond;
        /// <summary>
        /// Next time CalmNearby may run. Tick advances it by 0.35 s so the full character scan is
        /// throttled.
        /// </summary>
        private static float s_calmAt;
        /// <summary>
        /// Times from which Zwęszenie and the howl may be used again.
        /// </summary>
        private static float s_scentCd;
        private static float s_fleeCd;
        /// <summary>
        /// Button states from the last frame, used to fire an action only on the press edge rather
        /// than every frame the button is held.
        /// </summary>
        private static bool s_prevLmb;
        private static bool s_prevPpm;
        /// <summary>
        /// Creatures currently driven away by the howl, one entry each. TryFlee adds or refreshes
        /// entries, TickFears moves and prunes them, and End clears the list.
        /// </summary>
        private static readonly List<Fear> s_fears = new List<Fear>();

        /// <summary>
        /// Reflection handles filled by TryApply. The two field handles let CalmOne clear an AI's
        /// current target.
        /// </summary>
        private static System.Reflection.MethodInfo s_alert;
        private static System.Reflection.FieldInfo s_monsterTarget;
        private static System.Reflection.FieldInfo s_animalTarget;
        /// <summary>
        /// A reused argument array, so the reflective Invoke fallback does not allocate on every
        /// call.
        /// </summary>
        private static readonly object[] s_alertFalseArgs = new object[] { false };
        private static Action<BaseAI, bool> s_alertFast;
        /// <summary>
        /// Makes SetAlertedFalse try to build the typed delegate only once, even if that attempt
        /// throws.
        /// </summary>
        private static bool s_alertTried;

        /// <summary>
        /// One fleeing creature and the Time.time at which it stops being pushed away.
        /// </summary>
        private sealed class Fear
        {
            public Character Who;
            public float Until;
        }

        /// <summary>
        /// True while the local player is in wolf form. TryBegin refuses a second start and the AI
        /// postfix does nothing when this is false.
        /// </summary>
        internal static bool LocalOn { get; private set; }
        internal static int Level => s_level;
        /// <summary>
        /// End sets this to two seconds after the form ends.
        /// </summary>
        internal static float NoFallUntil { get; private set; }

        internal static void SetAlertedFalse(BaseAI ai)
        {
            // A null AI is ignored. On the first call this builds a fast delegate for
            // BaseAI.SetAlerted(bool); later calls use the delegate, or reflective Invoke if only
            // the MethodInfo resolved, and do nothing if neither did.
            if (ai == null) return;
            if (!s_alertTried)
            {
                s_alertTried = true;
                try
                {
                    // TryApply usually resolves this already; the lookup here covers calls that
                    // arrive before TryApply or after it failed.
                    if (s_alert == null)
                        s_alert = AccessTools.Method(typeof(BaseAI), "SetAlerted", new Type[] { typeof(bool) });
                    if (s_alert != null)
                        s_alertFast = AccessTools.MethodDelegate<Action<BaseAI, bool>>(s_alert);
                }
                catch (Exception ex) { MagiaLog.Site("AnsuzWolf.SetAlertedFalse#init", ex); s_alertFast = null; }
            }
            // The delegate avoids the per-call boxing and argument checks of MethodInfo.Invoke.
            // Invoke is used only when building the delegate failed.
            if (s_alertFast != null) s_alertFast(ai, false);
            else if (s_alert != null) s_alert.Invoke(ai, s_alertFalseArgs);
        }

        internal static void TryApply(Harmony harmony)
        {
            // Resolves all reflection handles, then patches MonsterAI and AnimalAI UpdateAI(float)
            // separately, so one missing method does not block the other. An exception logs a
            // warning and leaves the later steps undone.
            try
            {
                s_alert = AccessTools.Method(typeof(BaseAI), "SetAlerted", new Type[] { typeof(bool) });
                s_monsterTarget = AccessTools.Field(typeof(MonsterAI), "m_targetCreature");
                s_animalTarget = AccessTools.Field(typeof(AnimalAI), "m_target");
                var m = AccessTools.Method(typeof(MonsterAI), "UpdateAI", new Type[] { typeof(float) });
                var a = AccessTools.Method(typeof(AnimalAI), "UpdateAI", new Type[] { typeof(float) });
                if (m != null)
                    harmony.Patch(m, postfix: new HarmonyMethod(typeof(AnsuzWolf), "AiPostMonster"));
                if (a != null)
                    harmony.Patch(a, postfix: new HarmonyMethod(typeof(AnsuzWolf), "AiPostAnimal"));
            }
            catch (Exception e) { RuneOfAnsuzPlugin.Log.LogWarning("Ansuz wilk: " + e.Message); }
        }

        /// <summary>
        /// Harmony supplies the patched AI object through the __instance parameter name.
        /// </summary>
        private static void AiPostMonster(MonsterAI __instance) { CalmAi(__instance); }
        private static void AiPostAnimal(AnimalAI __instance) { CalmAi(__instance); }

        private static void CalmAi(BaseAI ai)
        {
            // Runs after every AI update of every monster and animal, so it must stay cheap and
            // never throw. Exceptions are logged and swallowed.
            try
            {
                // W formach środowiskowych ochrona kasuje atak; poza nimi zostaje lokalny
                // postfix samej formy wilka, który wycisza tylko tury gracza-wilka.
                if (AnsuzFormsConfig.On) { AnsuzEnvironment.CalmTarget(ai); return; }
                // In the local form mode, creatures are touched only while the wolf form is on and
                // only if IsCalmKind accepts them.
                if (!LocalOn || ai == null) return;
                var ch = ai.GetComponent<Character>();
                if (!IsCalmKind(ch)) return;
                CalmOne(ai, ch);
            }
            catch (Exception ex) { MagiaLog.Site("AnsuzWolf.CalmAi#1", ex); }
        }

        // ---- wejście / wyjście -----------------------------------------

        internal static bool TryBegin(Player p, int level)
        {
            // Forms are mutually exclusive: this refuses while wolf, serpent or flight is already
            // active.
            if (p == null || LocalOn || AnsuzSerpent.LocalOn || AnsuzFlight.LocalFlying) return false;
            level = RuneOfAnsuzPlugin.ClampLevel(level);

            // The cooldown is checked before anything is paid, so a refused start costs nothing.
            if (AnsuzCooldown.IsOnCooldown(p))
            {
                p.Message(MessageHud.MessageType.Center,
                    "Wilk: odnowienie (" + AnsuzCooldown.FormatLeft(p) + ")", 0, null); return false;
            }

            float cost = RuneOfAnsuzPlugin.EnterCost(level);
            // When TakePrepaid returns true, the entry cost is zeroed so the player is not charged
            // twice. The cast is still counted below.
            bool prepaid = AnsuzFlowPay.TakePrepaid();
            if (prepaid) cost = 0f; // lokalny fallback bez duplikatu kosztu
            // The rate is floored at 0.01 and used only in the affordability check; Pay receives
            // the unscaled cost. Example: cost 20 at rate 1.5 requires 30 eitr on hand.
            float rate = 1f; try { rate = System.Math.Max(0.01f, MagiaEnergy.Rate()); }
            catch (Exception ex) { MagiaLog.Site("AnsuzWolf.TryBegin#1", ex); }
            // Costs of 0.01 or less count as free and skip both the check and the payment.
            if (cost > 0.01f && !MagiaEnergy.Have(p, cost * rate))
            {
                p.Message(MessageHud.MessageType.Center,
                    "Za mało eitru, aby stać się wilkiem.", 0, null); return false;
            }
            if (cost > 0.01f)
            {
                MagiaEnergy.Pay(p, cost, EnergyUse.Cast);
                try { MagiaRuneStats.AddEitr(MagiaRuneId.Ansuz, cost); MagiaRuneStats.AddCast(MagiaRuniczna.MagiaRuneId.Ansuz); } catch (Exception ex) { MagiaLog.Site("AnsuzWolf.TryBegin#2", ex); }
            }
            // A prepaid start counts the cast but adds no eitr to the rune stats, because nothing
            // was paid here.
            if (prepaid) { try { MagiaRuneStats.AddCast(MagiaRuneId.Ansuz); } catch (Exception ex) { MagiaLog.Site("AnsuzWolf.TryBegin#4", ex); } }

            // Reset before the try, so an exception while reading the synergy leaves the bond off.
            s_bond = false;
            try { s_bond = MagiaSynergy.EihwazAnsuzEnabled() && MagiaSynergy.PlayerHasActiveEihwaz(p); }
            catch (Exception ex) { MagiaLog.Site("AnsuzWolf.TryBegin#3", ex); }

            // The blend starts at 0, so every form begins at cruise speed. The start time is
            // needed for End's two-second cooldown rule.
            s_player = p; s_level = level; s_blend = 0f;
            s_started = Time.time;
            LocalOn = true;
            SpawnModel(p);
            // HideBody skips renderers under s_model, so the freshly spawned wolf stays visible
            // while the player's own body is hidden.
            HideBody(p, true);
            // Stores the on flag under "ansuz_wolf" in the player's networked ZDO; End clears it.
            SetZdo(p, true);
            AnsuzSfx.Play(p, "wilk.odmiana");
            p.Message(MessageHud.MessageType.Center,
                AnsuzFormsConfig.On
                    ? "Wilk. Shift szybciej. Lewy przycisk: ugryzienie. Prawy: sfora do dwóch wilków."
                    : "Wilk. Shift szybciej. Lewy przycisk: Zwęszenie. Prawy: wycie.", 0, null);
            return true;
        }

        internal static void End(string reason)
        {
            // Trzymanie wilka = energia od sekundy formy; to nie czeka na żywy model.
            MagiaEnergy.BurdenRelease(BurdenId);
            // The burden is released first and unconditionally, so calling End again while the
            // form is off is harmless. The rest runs only if there is a form or a leftover model
            // to tear down.
            if (LocalOn || s_model != null)
            {
                Player p0 = s_player;
                // Example: a form started at 10.0 and ended at 11.5 lasted 1.5 s, which is not
                // over 2, so no cooldown is started.
                bool formTime = Time.time - s_started > 2f;
                // The reason "cleanup" suppresses both the transform sound and the cooldown.
                AnsuzFormAbilities.Cancel();
                if (p0 != null && reason != "cleanup") AnsuzSfx.Play(p0, "wilk.odmiana");
                LocalOn = false;
                // Gives a two-second window after leaving the form.
                NoFallUntil = Time.time + 2.0f;
                HideBody(p0, false);
                // Unity destroys objects only at the end of the frame. Nulling the reference at
                // once makes the rest of the code treat the model as gone right away.
                if (s_model != null) UnityEngine.Object.Destroy(s_model);
                s_model = null;
                s_fears.Clear();
                // Zeroing the howl timer and disabling the ring stops a howl that is in progress
                // from drawing or posing after the form ends.
                s_howlUntil = 0f;
                if (s_ring != null) s_ring.enabled = false;
                if (p0 != null) { SetZdo(p0, false); if (formTime && reason != "cleanup") AnsuzCooldown.Start(p0, s_level, -1f); }
                s_player = null;
            }
        }

        internal static void Tick(Player p)
        {
            // Only the local player's own frame drives the form. Death ends it at once.
            if (!LocalOn) return;
            if (p == null || p != Player.m_localPlayer) return;
            if (p.IsDead()) { End("death"); return; }

            // Time.deltaTime is capped at 50 ms, so one long frame cannot blend, drain or push
            // more than 50 ms' worth.
            float dt = Mathf.Clamp(Time.deltaTime, 0f, 0.05f);
            bool shift = ShiftHeld();
            // Łagodnie wchodzi i łagodnie schodzi — bez docinania przy puszczeniu Shifta.
            float toward = shift ? 0.35f : 0.8f;
            // The blend rises to full in 0.35 s and falls back in 0.8 s. Example: at dt 0.02 with
            // Shift held, it rises 0.02/0.35 ≈ 0.057 per frame.
            s_blend = Mathf.MoveTowards(s_blend, shift ? 1f : 0f, dt / toward);

            bool moving = false;
            try
            {
                Rigidbody rb = p.GetComponent<Rigidbody>();
                if (rb != null)
                {
                    Vector3 pv = rb.linearVelocity; pv.y = 0f;
                    // The player counts as moving when horizontal speed exceeds about 0.89 m/s,
                    // since 0.89² ≈ 0.8.
                    moving = pv.sqrMagnitude > 0.8f;
                }
            }
            catch (Exception ex) { MagiaLog.Site("RuneOfAnsuz/AnsuzWolf.Tick#1", ex); }
            AnsuzSfx.Step(p, 1);

            // Koszt płynie tylko podczas biegu z Shiftem.
            float eitrNow = 0f, progress = 0f;
            // Example: drain 2 eitr/s at full blend and dt 0.02 costs 0.04 eitr this frame.
            // progress is the same rate per second, without dt.
            if (shift && moving)
            {
                float drain = RuneOfAnsuzPlugin.WolfSprintDrain != null ? RuneOfAnsuzPlugin.WolfSprintDrain.Value : 2f;
                if (s_bond) drain *= MagiaSynergy.EihwazAnsuzTravelMul(true);
                eitrNow = Mathf.Max(0f, drain) * s_blend * dt;
                progress = Mathf.Max(0f, drain) * s_blend;
            }
            // Two billing modes. In burden mode the per-second rate and base load go to
            // AnsuzOutText.Hold, and a true result ends the form. Otherwise the frame's eitr is
            // paid directly.
            bool farm = MagiaEnergy.BurdenOn;
            if (farm)
            {
                // With FormTimeOnly the burden stays held even when not sprinting; otherwise it is
                // released whenever the frame's cost is zero.
                if (eitrNow > 0.0001f || MagiaEnergyLabels.FormTimeOnly)
                {
                    if (AnsuzOutText.Hold(BurdenId, progress, AnsuzFlowFormRules.BaseLoad(1) * (s_bond ? MagiaSynergy.EihwazAnsuzTravelMul(true) : 1f)))
                    { MagiaEnergy.BurdenRelease(BurdenId); p.Message(MessageHud.MessageType.Center, AnsuzOutText.Form(true), 0, null); End("eitr"); return; }
                }
                else MagiaEnergy.BurdenRelease(BurdenId);
            }
            if (!farm && eitrNow > 0.0001f)
            {
                // In direct mode, running out of raw eitr during a sprint ends the form instead of
                // paying a partial amount.
                if (!MagiaEnergy.HaveRaw(p, eitrNow))
                {
                    p.Message(MessageHud.MessageType.Center, "Eitr się skończył. Znowu jesteś sobą.", 0, null);
                    End("eitr"); return;
                }
                MagiaEnergy.Pay(p, eitrNow, EnergyUse.Channel);
            }

            // CalmNearby scans every character, so it runs at most every 0.35 s instead of every
            // frame.
            if (Time.time >= s_calmAt)
            {
                s_calmAt = Time.time + 0.35f;
                CalmNearby(p);
            }

            // TryFlee in TickButtons can set the howl timer, so TickHowl and DriveLegs, which run
            // after it, show the ring and the howl pose in that same frame.
            TickButtons(p);
            TickFears(dt);
            TickHowl(p);
            DriveLegs(p, dt);
            try { MagiaHintHud.Set("Ansuz.wolf", AnsuzFormsConfig.On ? ("<color=#C8B8FF>Wilk</color>  ·  Shift szybciej  ·  LPM: ugryzienie  ·  PPM: sfora  ·  E: odmień" + AnsuzOutText.LoadTag("wilk")) : "<color=#C8B8FF>Wilk</color>  ·  Shift szybciej  ·  lewy: Zwęszenie  ·  prawy: wycie  ·  E: odmień", 0.4f); }
            catch (Exception ex) { MagiaLog.Site("RuneOfAnsuz/AnsuzWolf.Tick#2", ex); }
        }

        internal static void PushSpeed(Character ch)
        {
            // Called with any character. It acts only on the local player while the form is on.
            if (!LocalOn || ch == null || ch != Player.m_localPlayer) return;
            var rb = ch.GetComponent<Rigidbody>(); if (rb == null) return;
            Vector3 v = rb.linearVelocity;
            Vector3 pv = new Vector3(v.x, 0f, v.z);
            // Below about 0.59 m/s (0.59² ≈ 0.35) the player is treated as standing still and is
            // not pushed, so the wolf never starts moving on its own.
            if (pv.sqrMagnitude < 0.35f) return;
            float desired = Mathf.Lerp(Cruise(), Sprint(), s_blend);
            // This only raises speed, never lowers it. Anything already at or above the target is
            // left alone.
            if (pv.magnitude >= desired) return;
            // The push is limited to 18 m/s per second along the current direction, and vertical
            // velocity is kept. Example: cruise 9, sprint 13, blend 0.5 gives a target of 11; at 8
            // m/s and dt 0.02 the speed becomes 8.36.
            Vector3 d = pv.normalized * Mathf.MoveTowards(pv.magnitude, desired, 18f * Time.deltaTime);
            rb.linearVelocity = new Vector3(d.x, v.y, d.z);
        }

        /// <summary>
        /// Example: at level 3 with default config, cruise is 9 + 0.7 = 9.7 and sprint is 13 + 0.8
        /// = 13.8.
        /// </summary>
        private static float Cruise() { return (RuneOfAnsuzPlugin.WolfCruise != null ? RuneOfAnsuzPlugin.WolfCruise.Value : 9f) + 0.35f * Mathf.Max(0, s_level - 1); }
        private static float Sprint() { return (RuneOfAnsuzPlugin.WolfSprint != null ? RuneOfAnsuzPlugin.WolfSprint.Value : 13f) + 0.40f * Mathf.Max(0, s_level - 1); }

        private static bool ShiftHeld()
        {
            // Checks the game's Run bindings first. If they report nothing or throw, the raw Shift
            // keys are checked directly.
            try { if (ZInput.GetButton("Run") || ZInput.GetButton("JoyRun")) return true; }
            catch (Exception ex) { MagiaLog.Site("AnsuzWolf.ShiftHeld#1", ex); }
            return Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
        }

        private static void SetZdo(Player p, bool on)
        {
            try
            {
                ZNetView nv = p.GetComponent<ZNetView>();
                // The flag is written only when the player's ZNetView is valid; otherwise the call
                // does nothing.
                if (nv != null && nv.IsValid()) nv.GetZDO().Set("ansuz_wolf", on);
            }
            catch (Exception ex) { MagiaLog.Site("AnsuzWolf.SetZdo#1", ex); }
        }

        internal static float FallKeep()
        {
            // The configured value is kept within 0.05..1; 0.35 is used when the config entry does
            // not exist.
            return RuneOfAnsuzPlugin.WolfFallKeep != null ? Mathf.Clamp(RuneOfAnsuzPlugin.WolfFallKeep.Value, 0.05f, 1f) : 0.35f;
        }

        // Zwęszenie / wycie trzymane jak kula ziemi — jedno wciśnięcie, jedna akcja.
        private static void TickButtons(Player p)
        {
            // When AnsuzFormsConfig is on, the buttons are handed to AnsuzFormAbilities with form
            // id 1, and Zwęszenie and the howl are not used.
            if (AnsuzFormsConfig.On) { AnsuzFormAbilities.Tick(p, 1); return; }
            bool lmb = false, ppm = false;
            try
            {
                lmb = ZInput.GetButton("Attack") || ZInput.GetButton("JoyAttack");
            }
            catch (Exception ex) { MagiaLog.Site("RuneOfAnsuz/AnsuzWolf.TickButtons#1", ex); }
            try
            {
                // Right mouse is checked directly as well as through the Block bindings. If the
                // bindings throw, only the raw mouse state is used.
                ppm = ZInput.GetButton("Block") || ZInput.GetButton("JoyBlock")
                      || Input.GetMouseButton(1);
            }
            catch (Exception ex) { MagiaLog.Site("AnsuzWolf.L220", ex); ppm = Input.GetMouseButton(1); }

            {
                // When AnsuzFlowPay handles an action, its result replaces the button state and
                // the previous state is forced false, so a true result fires the action this
                // frame.
                bool heldLmb=lmb, heldPpm=ppm;
                if (AnsuzFlowPay.ActionOn("wezenie")) { lmb = AnsuzFlowPay.Action("wezenie", heldLmb, heldLmb && !s_prevLmb, Time.time>=s_scentCd, (object)RuneOfAnsuzPlugin.WolfScentCost!=null?RuneOfAnsuzPlugin.WolfScentCost.Value:12f); s_prevLmb=false; }
                if (lmb && !s_prevLmb) TryScent(p);
                if (AnsuzFlowPay.ActionOn("wycie")) { ppm = AnsuzFlowPay.Action("wycie", heldPpm, heldPpm && !s_prevPpm, Time.time>=s_fleeCd, (object)RuneOfAnsuzPlugin.WolfFleeCost!=null?RuneOfAnsuzPlugin.WolfFleeCost.Value:8f); s_prevPpm=false; }
                if (ppm && !s_prevPpm) TryFlee(p);
                // In flow mode the raw held state is remembered as the previous state; otherwise
                // the effective state is remembered. The next frame's edge test compares against
                // the matching value.
                s_prevLmb = AnsuzFlowPay.ActionOn("wezenie") ? heldLmb : lmb;
                s_prevPpm = AnsuzFlowPay.ActionOn("wycie") ? heldPpm : ppm;
            }
        }

        private static void TryScent(Player p)
        {
            // During the cooldown this returns silently. The 6 s cooldown is set only after
            // payment succeeds.
            if (Time.time < s_scentCd) return;
            float cost = RuneOfAnsuzPlugin.WolfScentCost != null ? RuneOfAnsuzPlugin.WolfScentCost.Value : 12f;
            if (AnsuzFlowPay.TakePrepaid()) cost = 0f;
            if (cost > 0.01f && !MagiaEnergy.HaveRaw(p, cost))
            { p.Message(MessageHud.MessageType.Center, "Za mało eitru na Zwęszenie.", 0, null); return; }
            if (cost > 0.01f) MagiaEnergy.Pay(p, cost, EnergyUse.Cast);
            float radius = RuneOfAnsuzPlugin.WolfScentRadiusV2 != null ? RuneOfAnsuzPlugin.WolfScentRadiusV2.Value : 72f;
            float seconds = RuneOfAnsuzPlugin.WolfScentSeconds != null ? RuneOfAnsuzPlugin.WolfScentSeconds.Value : 14f;
            // AnsuzMark.PulseNear returns how many things it marked, with defaults of 72 m radius
            // for 14 s. Zero or less gives the "nothing nearby" message.
            int found = AnsuzMark.PulseNear(p, radius, seconds, true);
            s_scentCd = Time.time + 6f;
            p.Message(MessageHud.MessageType.Center,
                found <= 0 ? "Zwęszenie: nic w pobliżu." : ("Zwęszenie: " + found), 0, null);
        }

        private static void TryFlee(Player p)
        {
            // Unlike Zwęszenie, pressing during the cooldown shows a message.
            if (Time.time < s_fleeCd)
            { p.Message(MessageHud.MessageType.Center, "Wycie jeszcze się nie niesie.", 0, null); return; }
            float cost = RuneOfAnsuzPlugin.WolfFleeCost != null ? RuneOfAnsuzPlugin.WolfFleeCost.Value : 8f;
            if (AnsuzFlowPay.TakePrepaid()) cost = 0f;
            if (cost > 0.01f && !MagiaEnergy.HaveRaw(p, cost))
            { p.Message(MessageHud.MessageType.Center, "Za mało eitru na wycie.", 0, null); return; }
            if (cost > 0.01f) MagiaEnergy.Pay(p, cost, EnergyUse.Cast);

            // The cooldown and the howl visual start before the scan, so they happen even when
            // nothing nearby is affected.
            s_fleeCd = Time.time + 7f;
            StartHowl(p);
            float radius = RuneOfAnsuzPlugin.WolfFleeRadius != null ? RuneOfAnsuzPlugin.WolfFleeRadius.Value : 28f;
            int n = 0;
            foreach (var ch in Character.GetAllCharacters())
            {
                // Each creature of a flee kind within the radius (default 28 m) is made to flee
                // for 5 s and also calmed. n counts them for the message.
                if (!IsFleeKind(ch)) continue;
                if (Vector3.Distance(ch.transform.position, p.transform.position) > radius) continue;
                Fear f = null;
                // A linear search keeps at most one entry per creature. A repeated howl only
                // extends its time.
                for (int i = 0; i < s_fears.Count; i++) if (s_fears[i].Who == ch) { f = s_fears[i]; break; }
                if (f == null) s_fears.Add(new Fear { Who = ch, Until = Time.time + 5.0f });
                else f.Until = Time.time + 5.0f;
                BaseAI bai = ch.GetComponent<BaseAI>();
                if (bai != null) CalmOne(bai, ch);
                n++;
            }
            p.Message(MessageHud.MessageType.Center,
                n <= 0 ? "Wycie. Nikt słaby nie stał w pobliżu." : ("Wycie. Uciekło: " + n), 0, null);
        }

        // Wizualizacja wycia: okrąg dźwięku rosnący wokół gracza + słychać wilka.
        // Sam strach z dystansem działa i tak w TickFears; to jest czytelność.
        internal static void StartHowl(Player p)
        {
            // Each howl lasts 1.25 s. The LineRenderer and its material are created once, on first
            // use, and reused for later howls.
            s_howlUntil = Time.time + 1.25f;
            if (s_ring == null)
            {
                GameObject go = new GameObject("WilkWycie");
                s_ring = go.AddComponent<LineRenderer>();
                // Uses the Sprites/Default shader, or Unlit/Color if that is not found. If neither
                // exists the ring keeps its default material.
                Shader sh = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color");
                if (sh != null)
                {
                    // HideAndDontSave keeps the material out of the hierarchy, out of saving, and
                    // out of unused-asset unloading.
                    Material m = new Material(sh) { hideFlags = HideFlags.HideAndDontSave };
                    if (m.HasProperty("_MainTex")) m.mainTexture = Texture2D.whiteTexture;
                    s_ring.sharedMaterial = m;
                }
                // 36 points in a closed loop, spaced 10 degrees apart, form the circle.
                s_ring.positionCount = 36;
                s_ring.loop = true;
                s_ring.useWorldSpace = true;
                s_ring.widthMultiplier = 0.09f;
                s_ring.numCapVertices = 2;
                s_ring.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                s_ring.receiveShadows = false;
            }
            s_ring.enabled = true;
            // A sound registered in AnsuzSfx is preferred. Only when none resolves is a clip taken
            // from the wolf prefabs.
            if (AnsuzSfx.Resolve("wilk.wycie") != null)
            {
                AnsuzSfx.Play(p, "wilk.wycie");
                return;
            }
            // Dźwięk wycia wilka — wzięty z jego własnych prefabów ZSFX.
            PlayHowlClip(p);
        }

        /// <summary>
        /// End time of the current howl, or 0 for none. It drives the ring's growth and the head-up
        /// pose in DriveLegs.
        /// </summary>
        private static float s_howlUntil;

        private static void TickHowl(Player p)
        {
            if (s_ring == null) return;
            // Once the howl has expired, or there is no player, the ring is only hidden, not
            // destroyed.
            if (p == null || Time.time >= s_howlUntil) { s_ring.enabled = false; return; }
            float life = 1.25f;
            // t runs from 0 to 1 over the howl's life. Example: 0.625 s in gives t = 0.5, radius
            // 7.35 and alpha 0.45.
            float t = 1f - (s_howlUntil - Time.time) / life;
            float t01 = Mathf.Clamp01(t);
            float r = Mathf.Lerp(0.7f, 14f, t01);
            Color c = new Color(0.96f, 0.88f, 0.62f, Mathf.Lerp(0.9f, 0f, t01));
            s_ring.startColor = s_ring.endColor = c;
            Vector3 centre = p.transform.position + Vector3.up * 0.55f;
            int n = s_ring.positionCount;
            for (int i = 0; i < n; i++)
            {
                float a = (float)i / n * Mathf.PI * 2f;
                // The height wobble is ±0.18 with four waves around the circle, and it moves over
                // time.
                float wob = 0.18f * Mathf.Sin(a * 4f + Time.time * 10f);
                s_ring.SetPosition(i, centre + new Vector3(Mathf.Cos(a) * r, wob, Mathf.Sin(a) * r));
            }
        }
        private static LineRenderer s_ring;

        private static void PlayHowlClip(Player p)
        {
            // Searches the spawned model's ZSFX components, including inactive ones. Without a
            // model or player, nothing plays.
            if (s_model == null || p == null) return;
            AudioClip clip = null;
            try
            {
                var sfxs = s_model.GetComponentsInChildren<ZSFX>(true);
                for (int si = 0; si < sfxs.Length; si++)
                {
                    ZSFX z = sfxs[si];
                    if (z == null || z.m_audioClips == null) continue;
                    for (int ci = 0; ci < z.m_audioClips.Length; ci++)
                    {
                        AudioClip c = z.m_audioClips[ci];
                        if (c == null) continue;
                        string nm = c.name ?? "";
                        // The first clip whose name contains howl, idle or alert wins within a
                        // component. The component scan stops early only when that clip is a howl.
                        if (nm.IndexOf("howl", StringComparison.OrdinalIgnoreCase) >= 0
                            || nm.IndexOf("idle", StringComparison.OrdinalIgnoreCase) >= 0
                            || nm.IndexOf("alert", StringComparison.OrdinalIgnoreCase) >= 0)
                        { clip = c; break; }
                        // The first non-null clip seen is kept as a fallback for when no name
                        // matches.
                        if (clip == null) clip = c;
                    }
                    if (clip != null && (clip.name ?? "").IndexOf("howl", StringComparison.OrdinalIgnoreCase) >= 0)
                        break;
                }
            }
            catch (Exception ex) { MagiaLog.Site("AnsuzWolf.PlayHowlClip#1", ex); }
            // If the model has no usable clip, the prefab is searched. With no clip at all,
            // nothing plays.
            if (clip == null) clip = ClipFromPrefab();
            if (clip == null) return;
            AudioSource aus = p.GetComponent<AudioSource>();
            // Adds an AudioSource to the player if it has none and reuses it afterwards. It is
            // made fully 3D at full volume.
            if (aus == null) aus = p.gameObject.AddComponent<AudioSource>();
            aus.spatialBlend = 1f;
            aus.volume = 1f;
            aus.PlayOneShot(clip, 1f);
        }

        private static AudioClip ClipFromPrefab()
        {
            // Wycie bierzemy wprost z prefabu "Wolf".
            GameObject wolf = null;
            try
            {
                // Returns null when there is no scene, no "Wolf" prefab, or the lookup throws.
                if (ZNetScene.instance != null) wolf = ZNetScene.instance.GetPrefab("Wolf");
            }
            catch (Exception ex) { MagiaLog.Site("AnsuzWolf.L508", ex); return null; }
            if (wolf == null) return null;
            AudioClip fallback = null;
            try
            {
                var sfxs = wolf.GetComponentsInChildren<ZSFX>(true);
                for (int si = 0; si < sfxs.Length; si++)
                {
                    ZSFX z = sfxs[si];
                    if (z == null || z.m_audioClips == null) continue;
                    for (int ci = 0; ci < z.m_audioClips.Length; ci++)
                    {
                        AudioClip c = z.m_audioClips[ci];
                        if (c == null) continue;
                        // Returns the first clip with "howl" in its name; otherwise the first
                        // non-null clip found, or null.
                        if (((c.name ?? "")).IndexOf("howl", StringComparison.OrdinalIgnoreCase) >= 0)
                            return c;
                        if (fallback == null) fallback = c;
                    }
                }
            }
            catch (Exception ex) { MagiaLog.Site("AnsuzWolf.ClipFromPrefab#1", ex); }
            return fallback;
        }

        private static void DriveLegs(Player p, float dt)
        {
            // Feeds horizontal speed to forward_speed and zeroes sideways and turn speed, so the
            // animator plays only forward gaits.
            if (s_anim == null || p == null) return;
            float speed = 0f;
            Vector3 vel = Vector3.zero;
            var rb = p.GetComponent<Rigidbody>();
            if (rb != null)
            {
                vel = rb.linearVelocity; vel.y = 0f; speed = vel.magnitude;
            }
            s_anim.SetFloat("forward_speed", speed);
            s_anim.SetFloat("sideway_speed", 0f);
            s_anim.SetFloat("turn_speed", 0f);
            // During a howl the model eases toward 38 degrees nose-up and skips heading for that
            // frame. Slerp at 8·dt closes about 16% of the gap per 20 ms frame.
            if (s_model != null && Time.time < s_howlUntil)
            {
                s_model.transform.localRotation = Quaternion.Slerp(s_model.transform.localRotation,
                    Quaternion.Euler(-38f, 0f, 0f), 8f * dt); // pysk w niebo
                return;
            }

            // Ciało i głowa patrzą tam, dokąd kierowany jest gracz.
            if (speed > 0.45f && s_model != null)
            {
                Vector3 local = p.transform.InverseTransformDirection(vel);
                // Skips local vectors shorter than 0.2, whose direction would be unreliable for
                // LookRotation.
                if (local.sqrMagnitude > 0.04f)
                {
                    Quaternion target = Quaternion.LookRotation(new Vector3(local.x, 0f, local.z));
                    s_model.transform.localRotation = Quaternion.Slerp(
                        s_model.transform.localRotation, target, 10f * dt);
                }
            }
        }

        private static void HideBody(Player p, bool hide)
        {
            if (p == null) return;
            if (hide)
            {
                // Hiding rebuilds the list from the currently enabled renderers outside the wolf
                // model. Showing re-enables the listed ones that still exist, then empties the
                // list.
                s_hidden.Clear();
                var rs = p.GetComponentsInChildren<Renderer>(true);
                for (int i = 0; i < rs.Length; i++)
                {
                    Renderer r = rs[i];
                    if (r == null) continue;
                    if (r.enabled && (s_model == null || !r.transform.IsChildOf(s_model.transform)))
                    { r.enabled = false; s_hidden.Add(r); }
                }
            }
            else
            {
                for (int i = 0; i < s_hidden.Count; i++) if (s_hidden[i] != null) s_hidden[i].enabled = true;
                s_hidden.Clear();
            }
        }

        // ---- model ------------------------------------------------------

        private static void SpawnModel(Player p)
        {
            // A model left over from earlier is destroyed first, so each form has a single model.
            if (s_model != null) UnityEngine.Object.Destroy(s_model);

            GameObject realtSrc = null;
            try
            {
                if (ZNetScene.instance != null) realtSrc = ZNetScene.instance.GetPrefab("Wolf");
            }
            catch (Exception ex) { MagiaLog.Site("AnsuzWolf.SpawnModel#1", ex); }
            // Without the prefab, a capsule without a collider stands in as the visual.
            if (realtSrc == null)
            {
                s_model = GameObject.CreatePrimitive(PrimitiveType.Capsule);
                s_model.name = "AnsuzWolfFallback";
                UnityEngine.Object.Destroy(s_model.GetComponent<Collider>());
            }
            else
            {
                // The flag is set only around Instantiate and is reset in finally, even if
                // Instantiate throws, so later spawns elsewhere are unaffected.
                ZNetView.m_forceDisableInit = true;
                try { s_model = UnityEngine.Object.Instantiate(realtSrc); }
                finally { ZNetView.m_forceDisableInit = false; }
                s_model.name = "AnsuzWolfVisual";

                // Sam wygląd wilka: bez AI, bez kolizji, bez rigidbody, bez sieci.
                foreach (var m in AnsuzStrip.Ordered(s_model))
                {
                    if (m != null)
                    {
                        // Components are matched by type name. The substring checks also catch any
                        // type whose name contains AI, ZNet, Talker, VisEquipment, FootStep or
                        // Drop. DestroyImmediate removes them now instead of at the end of the
                        // frame.
                        string mn = m.GetType().Name;
                        // Wszystko, co dopisało AnsuzStrip (+ resztki AI/posłuszeństwa):
                        if (AnsuzStrip.Dependent(mn) || mn == "Humanoid" || mn == "Character" || mn == "MonsterAI" ||
                            mn == "BaseAI" || mn == "Tameable" || mn.Contains("AI") || mn.Contains("ZNet") ||
                            mn.Contains("Talker") || mn.Contains("VisEquipment") || mn.Contains("FootStep") ||
                            mn.Contains("Drop"))
                            UnityEngine.Object.DestroyImmediate(m);
                    }
                }
                // Colliders, rigidbodies and net views are removed with deferred Destroy, so the
                // visual cannot collide with the player or be pushed by physics.
                foreach (var c in s_model.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.Destroy(c);
                foreach (var r in s_model.GetComponentsInChildren<Rigidbody>(true)) UnityEngine.Object.Destroy(r);
                foreach (var z in s_model.GetComponentsInChildren<ZNetView>(true)) UnityEngine.Object.Destroy(z);
            }
            // With worldPositionStays false, the position, rotation and scale set below are
            // relative to the player.
            s_model.transform.SetParent(p.transform, false);
            // Lekkie podniesienie + przesunięcie do przodu, żeby się nie nakładał na gracza.
            s_model.transform.localPosition = new Vector3(0f, 0.05f, 0.15f);
            s_model.transform.localRotation = Quaternion.identity;
            // Scale is 1.75 when AnsuzFormsConfig is on and 0.92 otherwise.
            s_model.transform.localScale = Vector3.one * (AnsuzFormsConfig.On ? 1.75f : 0.92f);
            AnsuzSfx.Silence(s_model, "wilk");

            s_model.AddComponent<AnsuzVisualState>();
            s_anim = s_model.GetComponentInChildren<Animator>(true);
            if (s_anim != null)
            {
                s_anim.enabled = true;
                // AlwaysAnimate keeps the animator updating even when its renderers are not
                // visible to a camera.
                s_anim.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            }
        }

        // ---- strach / uspokojenie --------------------------------------

        private static void TickFears(float dt)
        {
            // Walks the list backwards so entries can be removed while looping. Dead, destroyed or
            // expired creatures are dropped.
            Player p = s_player;
            if (p == null) return;
            for (int i = s_fears.Count - 1; i >= 0; i--)
            {
                Fear f = s_fears[i];
                if (f.Who == null || f.Who.IsDead() || Time.time >= f.Until)
                { s_fears.RemoveAt(i); continue; }
                Vector3 away = f.Who.transform.position - p.transform.position; away.y = 0f;
                // A creature closer than about 0.45 m horizontally has no reliable "away"
                // direction, so it flees along its own forward.
                if (away.sqrMagnitude < 0.2f) away = f.Who.transform.forward;
                away.Normalize();
                Rigidbody rb = f.Who.GetComponent<Rigidbody>();
                if (rb != null)
                {
                    Vector3 v = rb.linearVelocity;
                    // Speed away is set to 6.2 m/s on the rigidbody and the transform is also
                    // moved by the same amount. Example: at dt 0.02 that is 0.124 m per frame on
                    // top of the velocity.
                    v.x = away.x * 6.2f; v.z = away.z * 6.2f;
                    rb.linearVelocity = v;
                }
                f.Who.transform.position += away * 6.2f * dt;
            }
        }

        private static void CalmNearby(Player p)
        {
            // Calms every accepted creature within 42 m. Tick calls this about every 0.35 s.
            const float cr = 42f;
            foreach (var ch in Character.GetAllCharacters())
            {
                if (!IsCalmKind(ch)) continue;
                if (Vector3.Distance(ch.transform.position, p.transform.position) > cr) continue;
                BaseAI ai = ch.GetComponent<BaseAI>();
                if (ai != null) CalmOne(ai, ch);
            }
        }

        private static void CalmOne(BaseAI ai, Character ch)
        {
            // In the environment mode AnsuzEnvironment decides. Otherwise alert and target are
            // cleared in separate tries, so a failure in one still runs the other.
            if (AnsuzFormsConfig.On) { AnsuzEnvironment.CalmTarget(ai); return; }
            try { SetAlertedFalse(ai); } catch (Exception ex) { MagiaLog.Site("AnsuzWolf.CalmOne#1", ex); }
            try
            {
                // The target field is chosen by AI type. A missing field handle skips that step.
                if (ai is MonsterAI && s_monsterTarget != null) s_monsterTarget.SetValue(ai, null);
                else if (ai is AnimalAI && s_animalTarget != null) s_animalTarget.SetValue(ai, null);
            }
            catch (Exception ex) { MagiaLog.Site("AnsuzWolf.CalmOne#2", ex); }
        }

        internal static bool IsCalmKind(Character ch)
        {
            // Never players, dead, tamed or boss characters. The rest are matched by a
            // case-insensitive substring of the prefab name, so any name containing, for example,
            // "Hen" or "Wolf" is accepted.
            if (ch == null || ch.IsDead() || ch.IsPlayer()) return false;
            try { if (ch.IsTamed()) return false; }
            catch (Exception ex) { MagiaLog.Site("AnsuzWolf.IsCalmKind#1", ex); }
            try { if (ch.m_boss) return false; }
            catch (Exception ex) { MagiaLog.Site("AnsuzWolf.IsCalmKind#2", ex); }
            string nm = NameOf(ch);
            // An empty name is rejected, because every IndexOf on an empty search pattern returns
            // 0.
            if (nm.Length == 0) return false;
            if (nm.IndexOf("Troll", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (nm.IndexOf("Bear", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (nm.IndexOf("Wolf", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (nm.IndexOf("Deathsquito", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (nm.IndexOf("Boar", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (nm.IndexOf("Deer", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (nm.IndexOf("Neck", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (nm.IndexOf("Hare", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (nm.IndexOf("Lox", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (nm.IndexOf("Hen", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (nm.IndexOf("Chicken", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        private static bool IsFleeKind(Character ch)
        {
            // Bosses and players are excluded, but tamed creatures are not checked. Greyling
            // matches as a substring; every other kind must match the whole prefab name exactly,
            // ignoring case.
            if (ch == null || ch.IsDead() || ch.IsPlayer()) return false;
            try { if (ch.m_boss) return false; }
            catch (Exception ex) { MagiaLog.Site("AnsuzWolf.IsFleeKind#1", ex); }
            string nm = NameOf(ch);
            if (nm.IndexOf("Greyling", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (nm.Equals("Greydwarf", StringComparison.OrdinalIgnoreCase)) return true;
            if (nm.Equals("Boar", StringComparison.OrdinalIgnoreCase)) return true;
            if (nm.Equals("Neck", StringComparison.OrdinalIgnoreCase)) return true;
            if (nm.Equals("Deer", StringComparison.OrdinalIgnoreCase)) return true;
            if (nm.Equals("Hare", StringComparison.OrdinalIgnoreCase)) return true;
            if (nm.Equals("Fuling", StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        private static string NameOf(Character ch)
        {
            // Never returns null. If the prefab-name lookup throws, the object's own name is used.
            try { return Utils.GetPrefabName(ch.gameObject) ?? ""; }
            catch (Exception ex) { MagiaLog.Site("AnsuzWolf.L450", ex); return ch.name ?? ""; }
        }

    }
}
