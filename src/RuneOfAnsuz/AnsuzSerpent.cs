/*
 * Turns the local player into a small water serpent and back. TryBegin refuses if another form is
 * active or the cooldown runs, then pays or consumes a prepaid entry cost. It spawns a stripped
 * serpent model (or a capsule) under the player, hides the player's own renderers and sets a ZDO
 * flag. Tick runs every frame for the local player: it blends the sprint state, charges eitr or
 * holds a burden, runs the swim, dive and fish helpers, and handles buttons and active pushes.
 * PushSpeed shapes the horizontal velocity, and End undoes all of this. All state is static, so
 * one form exists at a time, owned by s_player.
 */
using System.Collections.Generic;
using UnityEngine;
using MagiaRuniczna;

namespace RuneOfAnsuz
{
    /// <summary>
    /// Forma małego węża wodnego. Model morskiego potwora przypięty do gracza,
    /// ciało gracza ukryte na czas formy, eitr pobierany co klatkę.
    /// </summary>
    internal static class AnsuzSerpent
    {
        /// <summary>
        /// Owner of the form. It is set in TryBegin and cleared at the end of End, and TickPushes
        /// uses it as the point that targets are pushed away from.
        /// </summary>
        private static Player s_player;
        /// <summary>
        /// Visual object parented to the player: either the stripped "Serpent" prefab clone or the
        /// capsule fallback. Destroyed in End and before a respawn in SpawnModel.
        /// </summary>
        private static GameObject s_model;
        /// <summary>
        /// Sprint blend from 0 to 1. Tick moves it toward 1 over 0.35 s while Shift is held and
        /// toward 0 over 0.8 s otherwise. It feeds the swim tick, the drain multiplier and the
        /// target speed in PushSpeed.
        /// </summary>
        private static float s_blend;

        /// <summary>
        /// Key for the eitr burden hold. End releases it, and so does Tick when it stops the form
        /// for lack of eitr.
        /// </summary>
        private const string BurdenId = "forma:Waz";
        /// <summary>
        /// Cap on the total length used to scale the cross-section in FitTotal. A model wanted
        /// longer than 4 m grows in length but not in thickness.
        /// </summary>
        internal const float ThickRefTotal = 4f;

        /// <summary>
        /// True from a successful TryBegin until End. Tick and PushSpeed do nothing while it is
        /// false, and TryBegin uses it to refuse a second start.
        /// </summary>
        internal static bool LocalOn { get; private set; }
        internal static int Level => s_level;
        /// <summary>
        /// Clamped level of the current form. It selects the drain rate in Tick and the cooldown
        /// level in End.
        /// </summary>
        private static int s_level = 1;

        /// <summary>
        /// Distance of the mouth ahead of the player's axis, derived from the fitted body length.
        /// It is 0.9 for the capsule fallback and is reset to 0.9 in End.
        /// </summary>
        internal static float MouthForward { get; private set; } = 0.9f;

        /// <summary>
        /// Renderery gracza schowane na czas formy.
        /// </summary>
        private static readonly List<Renderer> s_hidden = new List<Renderer>();

        /// <summary>Kiedy się zaczęło (do hamulca cooldownu).</summary>
        private static float s_started = -999f;

        /// <summary>
        /// Returns false with no state changed when the player is null, the serpent, wolf or flight
        /// form is already on, the cooldown is running, or there is not enough eitr. Otherwise it
        /// returns true after all setup is done.
        /// </summary>
        internal static bool TryBegin(Player p, int level)
        {
            if (p == null || LocalOn || AnsuzWolf.LocalOn || AnsuzFlight.LocalFlying) return false;
            // The level is clamped before it is used for the cost and before it is stored for the
            // drain and the cooldown.
            level = RuneOfAnsuzPlugin.ClampLevel(level);
            if (AnsuzCooldown.IsOnCooldown(p))
            {
                p.Message(MessageHud.MessageType.Center, "Wąż: odnowienie (" + AnsuzCooldown.FormatLeft(p) + ")");
                return false;
            }

            // Entry cost is scaled by the form rules with index 2. The same index is passed to
            // BaseLoad in Tick and to AnsuzFormAbilities.Tick.
            float cost = MagiaRuniczna.AnsuzFlowFormRules.ScaleFormCost(2, RuneOfAnsuzPlugin.EnterCost(level));
            // A prepaid entry makes the cost zero, so the eitr check and the payment are skipped,
            // but the cast is still counted further down.
            bool prepaid = MagiaRuniczna.AnsuzFlowPay.TakePrepaid();
            if (prepaid)
            {
                cost = 0f;
            }

            // The rate has a floor of 0.01. If Rate throws, the rate stays at 1 and the failure is
            // logged.
            float rate = 1f;
            try
            {
                rate = Mathf.Max(0.01f, MagiaRuniczna.MagiaEnergy.Rate());
            }
            catch (System.Exception ex)
            {
                MagiaRuniczna.MagiaLog.Site("AnsuzSerpent.TryBegin#1", ex);
            }
            // The availability check uses cost times rate. Costs at or below 0.01, including the
            // prepaid zero, are treated as free.
            if (cost > 0.01f && !MagiaRuniczna.MagiaEnergy.Have(p, cost * rate))
            {
                p.Message(MessageHud.MessageType.Center, "Za mało eitru, aby stać się wężem.");
                return false;
            }
            if (cost > 0.01f)
            {
                // The payment happens before the stats are recorded. A failure in the stats is
                // only logged and does not cancel the form.
                MagiaRuniczna.MagiaEnergy.Pay(p, cost, MagiaRuniczna.EnergyUse.Cast);
                try
                {
                    MagiaRuniczna.MagiaRuneStats.AddEitr(MagiaRuniczna.MagiaRuneId.Ansuz, cost);
                    MagiaRuniczna.MagiaRuneStats.AddCast(MagiaRuniczna.MagiaRuneId.Ansuz);
                }
                catch (System.Exception ex)
                {
                    MagiaRuniczna.MagiaLog.Site("AnsuzSerpent.TryBegin#2", ex);
                }
            }

            // The prepaid path records the cast but no eitr, because nothing was paid here.
            if (prepaid)
            {
                try { MagiaRuniczna.MagiaRuneStats.AddCast(MagiaRuniczna.MagiaRuneId.Ansuz); }
                catch (System.Exception ex) { MagiaRuniczna.MagiaLog.Site("AnsuzSerpent.TryBegin#4", ex); }
            }
            // s_bond is reset first, so a value from an earlier form cannot carry over. It becomes
            // true only when the Eihwaz–Ansuz synergy is enabled and the player has Eihwaz active,
            // and it stays false if either call throws.
            s_bond = false;
            try { s_bond = MagiaRuniczna.MagiaSynergy.EihwazAnsuzEnabled() && MagiaRuniczna.MagiaSynergy.PlayerHasActiveEihwaz(p); }
            catch (System.Exception ex) { MagiaRuniczna.MagiaLog.Site("AnsuzSerpent.TryBegin#3", ex); }
            // State is set and LocalOn becomes true before the model spawns. HideBody must run
            // after SpawnModel, because it skips renderers under the model, which is already a
            // child of the player.
            s_player = p;
            s_level = level;
            s_blend = 0f;
            s_started = Time.time;
            LocalOn = true;
            SpawnModel(p);
            HideBody(p, true);
            SetZdo(p, true);
            AnsuzSfx.Play(p, "waz.odmiana");
            p.Message(MessageHud.MessageType.Center, "Mały wąż. W wodzie Shift szybciej, Ctrl/C nurkuj, Spacja w górę. Lewy: echo. Prawy: odpycha drobiazg. Duży wąż dalej atakuje.");
            return true;
        }

        /// <summary>
        /// Eihwaz bond captured at start. When true, Tick multiplies the drain and the burden load
        /// by the synergy travel multiplier.
        /// </summary>
        private static bool s_bond;

        /// <summary>
        /// The reason "cleanup" suppresses the sound and the cooldown. Tick also ends the form with
        /// the reasons "death", "eitr" and "gorąca woda".
        /// </summary>
        internal static void End(string reason)
        {
            // The burden is released before the early return, so it is freed even when no form is
            // active.
            MagiaRuniczna.MagiaEnergy.BurdenRelease(BurdenId);
            // Returns only when there is nothing to undo. A lingering model is still destroyed
            // even if LocalOn is already false.
            if (!LocalOn && s_model == null) return;
            Player p = s_player;
            // Example: a form started at t=100 and ended at t=101.5 gets no cooldown, while one
            // ended at t=103 does, unless the reason is "cleanup".
            bool forced = Time.time - s_started > 2f;

            // LocalOn drops before the swim and dive resets, so Tick and PushSpeed ignore any
            // further frames. Those resets receive p even when it is null.
            AnsuzFormAbilities.Cancel();
            if (p != null && reason != "cleanup") AnsuzSfx.Play(p, "waz.odmiana");
            LocalOn = false;
            AnsuzSerpentDive.Reset(p);
            AnsuzSerpentSwim.Reset(p);
            HideBody(p, false);
            if (s_model != null) Object.Destroy(s_model);
            s_model = null;
            // Pending pushes are dropped so they cannot continue into a later form.
            s_pushes.Clear();
            MouthForward = 0.9f;
            if (p != null)
            {
                SetZdo(p, false);
                // The cooldown level comes from s_level, which still holds the value from this
                // form.
                if (forced && reason != "cleanup") AnsuzCooldown.Start(p, s_level, -1f);
            }
            s_player = null;
        }

        internal static void Tick(Player p)
        {
            // Runs only for the local player while the form is on.
            if (!LocalOn || p == null || p != Player.m_localPlayer) return;
            if (p.IsDead()) { End("death"); return; }

            // The frame time is capped at 0.05 s, so a 0.2 s hitch is charged and moved as 0.05 s
            // instead of overcharging eitr or jumping the blend and pushes.
            float dt = Mathf.Clamp(Time.deltaTime, 0f, 0.05f);
            bool shift = ShiftHeld();
            // Example at 60 fps (dt≈0.0167): with Shift held, the blend gains about 0.048 per
            // frame and reaches 1 in about 21 frames. Released, it loses about 0.021 per frame.
            s_blend = Mathf.MoveTowards(s_blend, shift ? 1f : 0f, dt / (shift ? 0.35f : 0.8f));

            // Swimming runs before any eitr check, so it still gets this frame even if the form
            // ends below. Its failures are logged and do not end the form.
            try { AnsuzSerpentSwim.Tick(p, s_blend); }
            catch (System.Exception exSwim) { MagiaRuniczna.MagiaLog.Site("AnsuzSerpent.Swim", exSwim); }

            // Sprint drain multiplier, at least 1. It defaults to 2 when the config entry is
            // missing.
            float sprint = RuneOfAnsuzPlugin.SprintDrainMul != null
                ? Mathf.Max(1f, RuneOfAnsuzPlugin.SprintDrainMul.Value) : 2f;
            // The multiplier goes from 1 at rest to the sprint multiplier at full blend. Harsh
            // weather and the Eihwaz bond then multiply it further.
            float mul = Mathf.Lerp(1f, sprint, s_blend);
            try { if (AnsuzGates.HarshWeather(p)) mul *= RuneOfAnsuzPlugin.EnvHarshMul(); }
            catch (System.Exception exHw) { MagiaRuniczna.MagiaLog.Site("RuneOfAnsuz/AnsuzSerpent.Tick#1", exHw); }
            if (s_bond) mul *= MagiaRuniczna.MagiaSynergy.EihwazAnsuzTravelMul(true);
            // The per-second drain is scaled by the serpent rule and multiplied by dt to give this
            // frame's cost. For example, a scaled 3 eitr/s at dt 0.02 gives 0.06.
            float unit = MagiaRuniczna.AnsuzFlowFormRules.SerpentScale(RuneOfAnsuzPlugin.Drain(s_level) * mul) * dt;
            // With the burden on, eitr is held as a load through AnsuzOutText.Hold instead of
            // being paid every frame. A true result from Hold ends the form.
            bool burden = MagiaRuniczna.MagiaEnergy.BurdenOn;
            if (burden)
            {
                if (unit > 0.0001f || MagiaRuniczna.MagiaEnergyLabels.FormTimeOnly)
                {
                    // Hold receives the per-second scaled drain, not the per-frame unit, and a
                    // load from BaseLoad(2) times the bond multiplier, scaled by ScaleFormCost(2,
                    // …).
                    if (AnsuzOutText.Hold(BurdenId, MagiaRuniczna.AnsuzFlowFormRules.SerpentScale(RuneOfAnsuzPlugin.Drain(s_level) * mul), MagiaRuniczna.AnsuzFlowFormRules.ScaleFormCost(2, MagiaRuniczna.AnsuzFlowFormRules.BaseLoad(2) * (s_bond ? MagiaRuniczna.MagiaSynergy.EihwazAnsuzTravelMul(true) : 1f))))
                    {
                        MagiaRuniczna.MagiaEnergy.BurdenRelease(BurdenId);
                        p.Message(MessageHud.MessageType.Center, AnsuzOutText.Form(true));
                        End("eitr");
                        return;
                    }
                }
                else
                {
                    // With no drain and no form-time-only accounting, nothing is held, so the
                    // burden is released.
                    MagiaRuniczna.MagiaEnergy.BurdenRelease(BurdenId);
                }
            }
            // Without the burden, each frame's unit must be available raw. If it is not, the form
            // ends before Pay, so a frame is never partly paid.
            if (!burden && unit > 0.0001f)
            {
                if (!MagiaRuniczna.MagiaEnergy.HaveRaw(p, unit))
                {
                    p.Message(MessageHud.MessageType.Center, "Eitr się skończył. Znowu jesteś sobą.");
                    End("eitr");
                    return;
                }
                MagiaRuniczna.MagiaEnergy.Pay(p, unit, MagiaRuniczna.EnergyUse.Channel);
            }

            // Dive and fish pickup run only after this frame's eitr is settled. Each is guarded so
            // one failure does not skip the rest of the tick.
            try { AnsuzSerpentDive.Tick(p, dt); }
            catch (System.Exception exDive) { MagiaRuniczna.MagiaLog.Site("AnsuzSerpent.Dive", exDive); }
            try { AnsuzSerpentFishPickup.Tick(p); }
            catch (System.Exception exFish) { MagiaRuniczna.MagiaLog.Site("AnsuzSerpent.FishPickup", exFish); }

            // Only with the new forms enabled: being in liquid in the Ashlands ends the form
            // immediately.
            if (AnsuzFormsConfig.On && AnsuzEnvironment.IsAsh(p.transform.position) && p.InLiquid())
            {
                p.Message(MessageHud.MessageType.Center, "Wąż nie wytrzymuje gorącej wody Ashlands.");
                End("gorąca woda");
                return;
            }

            TickButtons(p);
            TickPushes(dt);
            try { AnsuzSerpentSwim.Diag(p, s_blend, shift); } catch (System.Exception exDiag) { MagiaRuniczna.MagiaLog.Site("AnsuzSerpent.Diag", exDiag); }

            // The hint text is set again on every tick while the form lasts.
            try { MagiaRuniczna.MagiaHintHud.Set("Ansuz.serpent", "<color=#C8B8FF>Wąż</color>  ·  Ctrl nurkuj, Spacja w górę  ·  LPM: łowienie / ugryzienie  ·  PPM: sztorm  ·  E: odmień" + AnsuzOutText.LoadTag("wąż"), 0.4f); }
            catch (System.Exception ex) { MagiaRuniczna.MagiaLog.Site("RuneOfAnsuz/AnsuzSerpent.Tick#2", ex); }
        }

        /// <summary>Dociąga poziomą prędkość do celu w wodzie, na lądzie ją ogranicza.</summary>
        internal static void PushSpeed(Character ch)
        {
            // Only for the local player while the form is on, and only if the player has a
            // Rigidbody.
            if (!LocalOn || ch == null || ch != Player.m_localPlayer) return;
            Rigidbody body = ch.GetComponent<Rigidbody>();
            if (body == null) return;
            Vector3 v = body.linearVelocity;
            // Checks the point 0.25 s ahead along the current velocity. If it is Ashlands water,
            // horizontal motion is zeroed and vertical motion kept, so the serpent stops before
            // reaching the hot water.
            if (AnsuzFormsConfig.On && ch.InLiquid() && AnsuzEnvironment.IsAsh(ch.transform.position + v * 0.25f))
            {
                body.linearVelocity = new Vector3(0f, v.y, 0f);
                return;
            }
            Vector3 horz = new Vector3(v.x, 0f, v.z);
            // Below about 0.45 m/s (√0.2), the velocity is left alone, so a standing serpent is
            // not pushed in some direction.
            if (horz.sqrMagnitude < 0.2f) return;

            bool wet = false;
            try { wet = ch.InLiquid() || ch.IsSwimming(); }
            catch (System.Exception ex) { MagiaRuniczna.MagiaLog.Site("AnsuzSerpent.PushSpeed#1", ex); }
            // In water, this returns unless LegacyWaterPush allows the old push for the current
            // swim mode, which leaves water speed to AnsuzSerpentSwim.
            if (wet && !AnsuzSerpentSwimRules.LegacyWaterPush(AnsuzSerpentSwim.On)) return;

            float cruise = RuneOfAnsuzPlugin.SerpentCruise != null ? RuneOfAnsuzPlugin.SerpentCruise.Value : 15f;
            float sprint = RuneOfAnsuzPlugin.SerpentSprint != null ? RuneOfAnsuzPlugin.SerpentSprint.Value : 22.5f;
            float land = RuneOfAnsuzPlugin.SerpentLand != null ? RuneOfAnsuzPlugin.SerpentLand.Value : 2.2f;
            // In water, the target goes from cruise to sprint by the blend. With the defaults and
            // a blend of 0.5, that is 18.75 m/s. On land the target is 2.2 m/s.
            float want = wet ? Mathf.Lerp(cruise, sprint, s_blend) : land;
            // Speed changes by at most 16 m/s per second.
            float step = 16f * Time.deltaTime;
            float cur = horz.magnitude;
            // In water, speed is only raised toward the target and faster motion is kept. On land,
            // the target is min(cur, want), so speed only drops. For example, 5 m/s at dt 0.02
            // becomes 4.68 and keeps falling toward 2.2.
            float speed = wet ?
                (cur >= want ? cur : Mathf.MoveTowards(cur, want, step)) :
                Mathf.MoveTowards(cur, Mathf.Min(cur, want), step);
            // The horizontal direction is kept and only its length changes. Vertical velocity is
            // left as it was.
            Vector3 dir = horz.normalized * speed;
            body.linearVelocity = new Vector3(dir.x, v.y, dir.z);
        }


        // -------------------------------------------------- przyciski wody

        /// <summary>
        /// Z nowymi formami: zdolności formy, a w wodzie lewy = łowienie.
        /// Inaczej lewy = echo, prawy = odpychanie drobiazgu.
        /// </summary>
        private static void TickButtons(Player p)
        {
            // With the new forms, the form abilities tick with index 2, and in water a fresh
            // left-button press starts a catch. The early return skips the legacy echo and push.
            if (AnsuzFormsConfig.On)
            {
                AnsuzFormAbilities.Tick(p, 2);
                if (!p.InLiquid() && !p.IsSwimming()) return;
                // Input counts only when MagiaCasterKit.TakesInput allows it. s_prevLmb is the
                // edge detector that the legacy path also uses.
                bool hitN = MagiaRuniczna.MagiaCasterKit.TakesInput(p) && ZInput.GetButton("Attack");
                if (hitN && !s_prevLmb) AnsuzSerpentCatch.Start(p);
                s_prevLmb = hitN;
                return;
            }

            // Legacy path: keyboard, mouse and gamepad bindings. If ZInput throws on the block
            // check, the raw right mouse button is used instead.
            bool lmb = false, rmb = false;
            try { lmb = ZInput.GetButton("Attack") || ZInput.GetButton("JoyAttack"); }
            catch (System.Exception ex) { MagiaRuniczna.MagiaLog.Site("RuneOfAnsuz/AnsuzSerpent.TickButtons#1", ex); }
            try { rmb = ZInput.GetButton("Block") || ZInput.GetButton("JoyBlock") || Input.GetMouseButton(1); }
            catch (System.Exception ex) { MagiaRuniczna.MagiaLog.Site("AnsuzSerpent.L155", ex); rmb = Input.GetMouseButton(1); }
            bool lmbHeld = lmb;
            bool rmbHeld = rmb;

            // With the "echo" flow action on, AnsuzFlowPay.Action decides from held state, fresh
            // press, readiness and cost whether echo fires. s_prevLmb is cleared so that a true
            // result passes the edge test below.
            if (MagiaRuniczna.AnsuzFlowPay.ActionOn("echo"))
            {
                lmb = MagiaRuniczna.AnsuzFlowPay.Action(
                    "echo",
                    lmbHeld, lmbHeld && !s_prevLmb,
                    Time.time >= s_echoCd,
                    RuneOfAnsuzPlugin.SerpentEchoCost != null ? RuneOfAnsuzPlugin.SerpentEchoCost.Value : 12f);
                s_prevLmb = false;
            }
            if (lmb && !s_prevLmb) TryEcho(p);
            if (MagiaRuniczna.AnsuzFlowPay.ActionOn("odpychanie"))
            {
                // Push readiness needs the cooldown to have passed and, while the button is held,
                // something within 10 m per PushHas326.
                rmb = MagiaRuniczna.AnsuzFlowPay.Action(
                    "odpychanie",
                    rmbHeld, rmbHeld && !s_prevPpm,
                    Time.time >= s_pushCd && (!rmbHeld || PushHas326(p)),
                    RuneOfAnsuzPlugin.SerpentPushCost != null ? RuneOfAnsuzPlugin.SerpentPushCost.Value : 8f);
                s_prevPpm = false;
            }
            if (rmb && !s_prevPpm) TryPush(p);
            // The edge state is stored from the result, then replaced with the raw held state when
            // a flow action is on, so the next frame's fresh-press test uses real input.
            s_prevLmb = lmb;
            if (MagiaRuniczna.AnsuzFlowPay.ActionOn("echo")) s_prevLmb = lmbHeld;
            s_prevPpm = rmb;
            if (MagiaRuniczna.AnsuzFlowPay.ActionOn("odpychanie")) s_prevPpm = rmbHeld;
        }

        /// <summary>
        /// Previous-frame button states for edge detection.
        /// </summary>
        private static bool s_prevLmb, s_prevPpm;
        /// <summary>
        /// Time at which echo is next allowed. It starts at 0, so the first echo is ready at once.
        /// </summary>
        private static float s_echoCd;

        private static void TryEcho(Player p)
        {
            // The remaining time is rounded up, so 2.3 s left shows as 3 s.
            if (Time.time < s_echoCd)
            {
                p.Message(MessageHud.MessageType.Center,
                    "Echo: odnowienie " + Mathf.CeilToInt(s_echoCd - Time.time) + " s");
                return;
            }
            float cost = RuneOfAnsuzPlugin.SerpentEchoCost != null ? RuneOfAnsuzPlugin.SerpentEchoCost.Value : 12f;
            // A prepaid action makes the echo free and skips the eitr check.
            if (MagiaRuniczna.AnsuzFlowPay.TakePrepaid()) cost = 0f;
            if (cost > 0.01f && !MagiaRuniczna.MagiaEnergy.HaveRaw(p, cost))
            {
                p.Message(MessageHud.MessageType.Center, "Za mało eitru na echo.");
                return;
            }
            if (cost > 0.01f) MagiaRuniczna.MagiaEnergy.Pay(p, cost, MagiaRuniczna.EnergyUse.Cast);

            float radius = RuneOfAnsuzPlugin.SerpentEchoRadius != null ? RuneOfAnsuzPlugin.SerpentEchoRadius.Value : 28f;
            float secs = RuneOfAnsuzPlugin.SerpentEchoSeconds != null ? RuneOfAnsuzPlugin.SerpentEchoSeconds.Value : 12f;
            // The echo marks water creatures and nearby fish for secs seconds and also starts a
            // catch, whose count is reported as "pulled".
            int creatures = AnsuzMark.PulseWater(p, radius, secs);
            int pulled = AnsuzSerpentCatch.Start(p);
            List<Fish> fish = AnsuzSerpentFish.Near(p.transform.position, radius);
            foreach (Fish f in fish) AnsuzSerpentFish.Mark(f, secs);
            // The 6 s cooldown is set only after a paid or prepaid echo has run.
            s_echoCd = Time.time + 6f;
            // Reports nothing only when both fish and creatures are zero. The catch count is shown
            // only when it is positive.
            p.Message(MessageHud.MessageType.Center, fish.Count + creatures <= 0
                ? "Echo: nic w wodzie."
                : "Echo: ryby " + fish.Count + ", stwory " + creatures + (pulled > 0 ? " · łapiesz " + pulled : ""));
            AnsuzSerpentRing.Spawn(p.transform.position, radius, 1.4f, new Color(0.55f, 0.8f, 1f, 0.9f), "sfx_wishbone_ping");
            AnsuzSfx.Play(p, "waz.lowienie");
            RuneOfAnsuzPlugin.Log?.LogInfo("Wąż echo: ryby " + fish.Count + ", stwory " + creatures
                + ", promień " + radius.ToString("0") + " m, koszt " + cost.ToString("0"));
        }

        /// <summary>Odpychanie dopiero gdy coś jest w zasięgu (stwory + ryby).</summary>
        private static bool PushHas326(Player p)
        {
            // Uses the same 10 m range and the same IsSmallWater test as TryPush, so readiness
            // matches what TryPush would find.
            List<Character> all = Character.GetAllCharacters();
            for (int i = 0; i < all.Count; i++)
            {
                if (!IsSmallWater(all[i])) continue;
                if (Vector3.Distance(all[i].transform.position, p.transform.position) <= 10f) return true;
            }
            return AnsuzSerpentFish.Near(p.transform.position, 10f).Count > 0;
        }

        // ---------------------------------------------------------------- odepchnięcie

        private sealed class Push
        {
            /// <summary>
            /// Character being pushed. It may become null or die, in which case TickPushes drops
            /// the entry.
            /// </summary>
            public Character Who;
            /// <summary>
            /// Time at which the push stops.
            /// </summary>
            public float Until;
        }

        /// <summary>
        /// Active pushes, with at most one entry per character because repeat pushes refresh the
        /// existing entry. TickPushes applies them, and End clears them.
        /// </summary>
        private static readonly List<Push> s_pushes = new List<Push>();
        /// <summary>
        /// Time at which a push is next allowed.
        /// </summary>
        private static float s_pushCd;

        private static void TryPush(Player p)
        {
            if (Time.time < s_pushCd)
            {
                p.Message(MessageHud.MessageType.Center,
                    "Odpychanie: odnowienie " + Mathf.CeilToInt(s_pushCd - Time.time) + " s");
                return;
            }
            float cost = RuneOfAnsuzPlugin.SerpentPushCost != null ? RuneOfAnsuzPlugin.SerpentPushCost.Value : 8f;
            // The prepaid flag is taken before the target scan.
            if (MagiaRuniczna.AnsuzFlowPay.TakePrepaid()) cost = 0f;

            List<Character> targets = new List<Character>();
            List<Character> all = Character.GetAllCharacters();
            for (int i = 0; i < all.Count; i++)
            {
                Character ch = all[i];
                if (!IsSmallWater(ch)) continue;
                if (Vector3.Distance(ch.transform.position, p.transform.position) <= 10f) targets.Add(ch);
            }
            List<Fish> fish = AnsuzSerpentFish.Near(p.transform.position, 10f);
            // Total counts characters plus fish within 10 m.
            int total = targets.Count + fish.Count;
            // When nothing is in range, no eitr is taken and no cooldown starts, but a dim ring
            // still shows.
            if (total <= 0)
            {
                p.Message(MessageHud.MessageType.Center, "Nic drobnego w wodzie.");
                AnsuzSerpentRing.Spawn(p.transform.position, 10f, 0.6f, new Color(1f, 1f, 1f, 0.5f), "");
                RuneOfAnsuzPlugin.Log?.LogInfo("Wąż odpychanie: 0 w 10 m, bez kosztu");
                return;                               // darmo, bez cooldownu
            }
            if (cost > 0.01f && !MagiaRuniczna.MagiaEnergy.HaveRaw(p, cost))
            {
                p.Message(MessageHud.MessageType.Center, "Za mało eitru, aby odepchnąć.");
                return;
            }
            if (cost > 0.01f) MagiaRuniczna.MagiaEnergy.Pay(p, cost, MagiaRuniczna.EnergyUse.Cast);
            // The 7 s cooldown starts only after the payment.
            s_pushCd = Time.time + 7f;

            // A repeat target gets its end time refreshed instead of a second entry. For example,
            // Until 11 pushed again at t=10 becomes 12.4.
            for (int i = 0; i < targets.Count; i++)
            {
                Push existing = null;
                for (int j = 0; j < s_pushes.Count; j++) if (s_pushes[j].Who == targets[i]) { existing = s_pushes[j]; break; }
                if (existing == null) s_pushes.Add(new Push { Who = targets[i], Until = Time.time + 2.4f });
                else existing.Until = Time.time + 2.4f;
            }
            // Fish are not entries in s_pushes. They are handed once to AnsuzSerpentFish.Push.
            foreach (Fish f in fish) AnsuzSerpentFish.Push(f, p.transform.position, 5f);
            p.Message(MessageHud.MessageType.Center, "Odepchnięte: " + total);
            AnsuzSerpentRing.Spawn(p.transform.position, 10f, 0.6f, new Color(1f, 1f, 1f, 0.8f), "sfx_icewall_destroyed");
            RuneOfAnsuzPlugin.Log?.LogInfo("Wąż odpychanie: " + total + " w 10 m, koszt " + cost.ToString("0"));
        }

        private static void TickPushes(float dt)
        {
            Player p = s_player;
            if (p == null) return;
            // Walks backwards so RemoveAt does not skip the next entry. Null, dead or expired
            // entries are removed.
            for (int i = s_pushes.Count - 1; i >= 0; i--)
            {
                Push f = s_pushes[i];
                if (f.Who == null || f.Who.IsDead() || Time.time >= f.Until)
                {
                    s_pushes.RemoveAt(i);
                    continue;
                }
                // Horizontal direction from the player to the target. Within about 0.22 m it falls
                // back to world forward so Normalize has a usable vector.
                Vector3 away = f.Who.transform.position - p.transform.position;
                away.y = 0f;
                if (away.sqrMagnitude < 0.05f) away = Vector3.forward;
                away.Normalize();

                // 5 m/s od gracza na czas trwania
                Rigidbody body = f.Who.GetComponent<Rigidbody>();
                // Horizontal velocity is set to 5 m/s away from the player, and vertical velocity
                // is kept.
                if (body != null)
                {
                    Vector3 v = body.linearVelocity;
                    v.x = away.x * 5f;
                    v.z = away.z * 5f;
                    body.linearVelocity = v;
                }
                // The position is also moved directly by 5·dt, so a target without a Rigidbody
                // still moves.
                f.Who.transform.position += away * 5f * dt;
            }
        }
        // -------------------------------------------------------------- stworzenia wody

        private static bool IsSmallWater(Character ch)
        {
            // Excludes null, dead characters, players and bosses. If reading m_boss throws, the
            // check continues.
            if (ch == null || ch.IsDead() || ch.IsPlayer()) return false;
            try { if (ch.m_boss) return false; }
            catch (System.Exception ex) { MagiaRuniczna.MagiaLog.Site("AnsuzSerpent.IsSmallWater#1", ex); }
            // If the prefab name cannot be read, it stays empty and matches neither test below.
            string prefab = "";
            try { prefab = Utils.GetPrefabName(ch.gameObject) ?? ""; }
            catch (System.Exception ex) { MagiaRuniczna.MagiaLog.Site("AnsuzSerpent.IsSmallWater#2", ex); }
            // Matches any prefab whose name contains "Fish" (ignoring case) or is exactly "Neck".
            if (prefab.IndexOf("Fish", System.StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (prefab.Equals("Neck", System.StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }


        private static bool ShiftHeld()
        {
            // The Run bindings come first. The raw Shift keys are used when those are not held or
            // when ZInput throws.
            try { if (ZInput.GetButton("Run") || ZInput.GetButton("JoyRun")) return true; }
            catch (System.Exception ex) { MagiaRuniczna.MagiaLog.Site("AnsuzSerpent.ShiftHeld#1", ex); }
            return Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
        }

        // ---------------------------------------------------------------- model i ciało

        private static void SpawnModel(Player p)
        {
            // An earlier model is destroyed so at most one exists.
            if (s_model != null) Object.Destroy(s_model);
            GameObject src = null;
            try { if (ZNetScene.instance != null) src = ZNetScene.instance.GetPrefab("Serpent"); }
            catch (System.Exception ex) { MagiaRuniczna.MagiaLog.Site("AnsuzSerpent.SpawnModel#1", ex); }
            // Without the prefab, a capsule without a collider stands in, and MouthForward stays
            // at 0.9.
            if (src == null)
            {
                s_model = GameObject.CreatePrimitive(PrimitiveType.Capsule);
                s_model.name = "AnsuzSerpentFallback";
                Object.Destroy(s_model.GetComponent<Collider>());
                s_model.transform.SetParent(p.transform, false);
                s_model.transform.localScale = new Vector3(0.35f, 0.9f, 0.35f);
                s_model.transform.localPosition = new Vector3(0f, 0.4f, 0.4f);
                MouthForward = 0.9f;
                return;
            }

            // The flag is set around Instantiate so the clone's ZNetView does not initialise. The
            // finally block clears it even if Instantiate throws.
            ZNetView.m_forceDisableInit = true;
            try { s_model = Object.Instantiate(src); }
            finally { ZNetView.m_forceDisableInit = false; }
            s_model.name = "AnsuzSerpentVisual";
            // Behaviours are removed in the order given by AnsuzStrip.Ordered when
            // AnsuzStrip.Dependent says so or the type name contains one of the listed fragments.
            // DestroyImmediate removes them before the model is parented.
            foreach (MonoBehaviour mb in AnsuzStrip.Ordered(s_model))
            {
                if (mb == null) continue;
                string tn = mb.GetType().Name;
                if (AnsuzStrip.Dependent(tn) ||
                    tn.Contains("AI") || tn.Contains("Character") || tn.Contains("ZNet") ||
                    tn.Contains("Talker") || tn.Contains("VisEquipment") || tn.Contains("FootStep") ||
                    tn.Contains("Drop") || tn.Contains("Humanoid") || tn.Contains("Tame"))
                    Object.DestroyImmediate(mb);
            }
            // Colliders, rigidbodies and net views are removed so the visual neither collides nor
            // simulates nor syncs.
            foreach (Collider c in s_model.GetComponentsInChildren<Collider>(true)) Object.Destroy(c);
            foreach (Rigidbody rb in s_model.GetComponentsInChildren<Rigidbody>(true)) Object.Destroy(rb);
            foreach (ZNetView znv in s_model.GetComponentsInChildren<ZNetView>(true)) Object.Destroy(znv);
            AnsuzSfx.Silence(s_model, "wąż");

            // Parented with local values kept. FitTotal then overrides the scale and position set
            // here.
            s_model.transform.SetParent(p.transform, false);
            s_model.transform.localPosition = new Vector3(0f, 0.15f, 0.3f);
            s_model.transform.localRotation = Quaternion.identity;
            // The tail length is recorded before fitting, only for the log below.
            float tailWas = AnsuzStrip.TailLength(s_model);
            float tail = FitTotal(s_model, out float body);
            // The mouth distance comes from the fitted body length returned by FitTotal.
            MouthForward = AnsuzSerpentPullRules.MouthForward(body);
            // Both logs are throttled under their keys with an interval of 10.
            MagiaRuniczna.MagiaLog.Throttled("ansuz-serpent-mouth", "Wąż (0.40.123): pysk " + MouthForward.ToString("0.00") + " m przed osią gracza (ciało " + body.ToString("0.00") + " m)", 10f, BepInEx.Logging.LogLevel.Info);
            MagiaRuniczna.MagiaLog.Throttled("ansuz-serpent-tail", "Wąż (0.39.88): ogon " + tailWas.ToString("0.00") + " m → " + tail.ToString("0.00") + " m, ciało " + body.ToString("0.00") + " m, razem " + (body + tail).ToString("0.00") + " m", 10f, BepInEx.Logging.LogLevel.Info);
        }

        /// <summary>
        /// Żądana długość całości (ciało + ogon), domyślnie 8 m.
        /// </summary>
        internal static float WantTotal
        {
            get
            {
                // Defaults to 8 m when the config entry is missing.
                if (RuneOfAnsuzPlugin.SerpentTotal == null) return 8f;
                return RuneOfAnsuzPlugin.SerpentTotal.Value;
            }
        }

        /// <summary>
        /// Skala do żądanej całości przy danych ciele i ogonie, ograniczona do 0,25–4.
        /// </summary>
        internal static float TotalFactor(float body, float tail, float want)
        {
            // Example: a body of 1.6 and a tail of 2.4 with a wanted 8 gives 2. A sum of 1 with a
            // wanted 8 gives 8, clamped to 4. Sums of 0.1 or less return 1 to avoid dividing by
            // almost nothing.
            float sum = body + tail;
            if (sum <= 0.1f) return 1f;
            return Mathf.Clamp(want / sum, 0.25f, 4f);
        }

        /// <summary>
        /// Skaluje model do żądanej całości; przekrój rośnie najwyżej do 4 m całości.
        /// Zwraca długość odbudowanego ogona.
        /// </summary>
        internal static float FitTotal(GameObject m, out float body)
        {
            body = 0f;
            if (m == null) return 0f;
            // FitLength must run first: it resets the scale and sets s_axis, which the loops below
            // rely on.
            FitLength(m);
            float bodyNow = RuneOfAnsuzPlugin.SerpentLengthV2 != null ? RuneOfAnsuzPlugin.SerpentLengthV2.Value : 1.6f;
            // fb scales the long axis toward the wanted total, and fcap scales the other axes
            // toward at most 4 m. Example: body 1.6, tail 2.4, wanted 8 gives fb 2 and fcap 1, so
            // the length doubles and the girth stays. A wanted 3 gives 0.75 for both.
            float fb = TotalFactor(bodyNow, AnsuzStrip.TailLength(m), WantTotal);
            Vector3 anchor = new Vector3(0f, 0.45f, 0.15f);
            float fcap = TotalFactor(bodyNow, AnsuzStrip.TailLength(m), Mathf.Min(ThickRefTotal, WantTotal));
            Vector3 sc = m.transform.localScale;
            for (int i = 0; i < 3; i++) sc[i] *= (i == s_axis ? fb : fcap);
            m.transform.localScale = sc;
            // The offset from the anchor is scaled the same way, so the model centre, which
            // FitLength put on the anchor, stays there.
            Vector3 rel = m.transform.localPosition - anchor;
            for (int i = 0; i < 3; i++) rel[i] *= (i == s_axis ? fb : fcap);
            m.transform.localPosition = anchor + rel;
            body = bodyNow * fb;
            // The tail is rebuilt for the new scale, and its length is returned, while the body
            // length goes out through body.
            return AnsuzStrip.RebuildTail(m, AnsuzStrip.TailScale(m.transform.localScale));
        }

        /// <summary>
        /// Skaluje najdłuższą oś modelu do długości ciała, pozostałe do przekroju,
        /// i ustawia środek modelu przy graczu.
        /// </summary>
        internal static void FitLength(GameObject m)
        {
            if (m == null) return;
            // Rotation and scale are reset so LocalExtent measures the unscaled prefab.
            m.transform.localRotation = Quaternion.identity;
            m.transform.localScale = Vector3.one;
            float len = RuneOfAnsuzPlugin.SerpentLengthV2 != null ? RuneOfAnsuzPlugin.SerpentLengthV2.Value : 1.6f;
            float girth = RuneOfAnsuzPlugin.SerpentGirth != null ? RuneOfAnsuzPlugin.SerpentGirth.Value : 0.5f;
            // With no measurable mesh, a fixed girth×girth×len scale is used and s_axis keeps its
            // previous value.
            if (!LocalExtent(m, out Vector3 size, out Vector3 mid))
            {
                m.transform.localScale = new Vector3(girth, girth, len);
                return;
            }
            // The longest axis wins. Strict comparisons mean ties go to x over y over z.
            int axis = 0;
            if (size.y > size[axis]) axis = 1;
            if (size.z > size[axis]) axis = 2;
            s_axis = axis;
            Vector3 scale = Vector3.one;
            for (int i = 0; i < 3; i++)
            {
                // A floor of 0.05 on each size avoids huge scales for flat meshes. Example: a size
                // of (0.8, 1.2, 4) with len 1.6 and girth 0.5 gives axis 2 and a scale of about
                // (0.625, 0.417, 0.4).
                float src = Mathf.Max(0.05f, size[i]);
                scale[i] = (i == axis ? len : girth) / src;
            }
            m.transform.localScale = scale;
            Vector3 scaledMid = Vector3.Scale(mid, scale);
            // The scaled mesh centre is placed on the anchor (0, 0.45, 0.15).
            m.transform.localPosition = new Vector3(0f, 0.45f, 0.15f) - scaledMid;
        }

        /// <summary>
        /// Index of the long axis. It is written by FitLength and read by FitTotal, and starts at 2
        /// (z).
        /// </summary>
        private static int s_axis = 2;

        /// <summary>
        /// Gabaryt stwora w swoich osiach prefabu. Skinned używa meshu, bo Bounds renderera
        /// pozostają w pozie stojącej i zawyżają wzdłuż nienaturalnie.
        /// </summary>
        private static bool LocalExtent(GameObject m, out Vector3 size, out Vector3 mid)
        {
            size = Vector3.zero;
            mid = Vector3.zero;
            bool any = false;
            // Sentinel bounds that the first mesh corner replaces.
            Vector3 min = new Vector3(9999f, 9999f, 9999f);
            Vector3 max = new Vector3(-9999f, -9999f, -9999f);
            foreach (Renderer ren in m.GetComponentsInChildren<Renderer>(true))
            {
                if (ren == null) continue;
                Bounds b = new Bounds();
                bool has = false;
                SkinnedMeshRenderer skin = ren as SkinnedMeshRenderer;
                if (skin != null && skin.sharedMesh != null)
                {
                    b = skin.sharedMesh.bounds;
                    has = true;
                }
                else
                {
                    MeshFilter mf = ren.GetComponent<MeshFilter>();
                    if (mf != null && mf.sharedMesh != null)
                    {
                        b = mf.sharedMesh.bounds;
                        has = true;
                    }
                }
                if (!has) continue;
                any = true;
                Vector3 c = b.center;
                Vector3 e = b.extents;
                // All 8 corners of each mesh's local box go through world space into the model's
                // space, so rotated or scaled children still give an axis-aligned box in the model
                // frame.
                for (int sx = -1; sx <= 1; sx += 2)
                    for (int sy = -1; sy <= 1; sy += 2)
                        for (int sz = -1; sz <= 1; sz += 2)
                        {
                            Vector3 wp = ren.transform.TransformPoint(c + Vector3.Scale(e, new Vector3(sx, sy, sz)));
                            Vector3 lp = m.transform.InverseTransformPoint(wp);
                            min = Vector3.Min(min, lp);
                            max = Vector3.Max(max, lp);
                        }
            }
            // Returns false when no renderer has a mesh, and the outputs stay zero.
            if (!any) return false;
            size = max - min;
            mid = (min + max) * 0.5f;
            return true;
        }

        private static void HideBody(Player p, bool hide)
        {
            if (p == null) return;
            if (hide)
            {
                // Hiding records only renderers that were enabled and lie outside the model, so
                // restoring re-enables exactly those and leaves renderers that were already hidden
                // alone.
                s_hidden.Clear();
                foreach (Renderer r in p.GetComponentsInChildren<Renderer>(true))
                {
                    if (r == null || !r.enabled) continue;
                    if (s_model != null && r.transform.IsChildOf(s_model.transform)) continue;
                    r.enabled = false;
                    s_hidden.Add(r);
                }
                return;
            }
            // Restoring skips renderers destroyed in the meantime.
            for (int i = 0; i < s_hidden.Count; i++)
                if (s_hidden[i] != null) s_hidden[i].enabled = true;
            s_hidden.Clear();
        }

        private static void SetZdo(Player p, bool on)
        {
            try
            {
                ZNetView nv = p.GetComponent<ZNetView>();
                // Writes the bool "ansuz_serpent" only when the player's view is valid. A failure
                // is logged and does not stop the start or the end of the form.
                if (nv != null && nv.IsValid()) nv.GetZDO().Set("ansuz_serpent", on);
            }
            catch (System.Exception ex) { MagiaRuniczna.MagiaLog.Site("AnsuzSerpent.SetZdo#1", ex); }
        }
    }
}
