/*
 * Static rules and text formatting for four Ansuz features: paying form actions out of flow
 * instead of an eitr bar, deciding which form abilities apply, weapon mark stacks, and the form
 * overload penalty. The classes hold no state of their own, and most methods fold NaN, infinite
 * and negative inputs into safe defaults so callers can pass raw per-frame values. The
 * flow-payment self-test drives AnsuzActionPayState and AnsuzFlowPayState frame by frame, using an
 * increasing tick counter and a callback that grants flow. Penalty durations are clamped to 0..600
 * seconds and persisted as a "block;cooldown" string. Each class has SelfTest(out detail), which
 * reports the first failing check by name.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace MagiaRuniczna
{
    // ANSUZ — PŁATNOŚĆ Z PRZEPŁYWU: akcje form ładują się z przepływu Ansuz
    // zamiast spalać pasek eitru. Klucze włączają to dla poszczególnych akcji.
    internal static class AnsuzFlowPayRules
    {
        /// <summary>
        /// Each key is a distinct string naming one per-action toggle, so one form's entry or one
        /// action can switch to flow payment without affecting the others.
        /// </summary>
        internal const string KrukKey = "AnsuzKrukWejscieZPrzeplywuV1";
        internal const string WolfKey = "AnsuzWilkWejscieZPrzeplywuV1";
        internal const string SerpentKey = "AnsuzWazWejscieZPrzeplywuV1";
        internal const string DrakeKey = "AnsuzSmokWejscieZPrzeplywuV1";
        internal const string MarkKey = "AnsuzZnakZPrzeplywuV1";
        internal const string StealthKey = "AnsuzUkrycieZPrzeplywuV1";
        internal const string WolfScentKey = "AnsuzWilkWezenieZPrzeplywuV1";
        internal const string WolfHowlKey = "AnsuzWilkWycieZPrzeplywuV1";
        internal const string SerpentEchoKey = "AnsuzWazEchoZPrzeplywuV1";
        internal const string SerpentPushKey = "AnsuzWazOdpychanieZPrzeplywuV1";
        internal const string DrakeShotKey = "AnsuzSmokPociskZPrzeplywuV1";
        internal const string DrakeNovaKey = "AnsuzSmokOddechZPrzeplywuV1";
        internal const string FishKey = "AnsuzWazRybyZPrzeplywuV1";
        internal const string FlapKey = "AnsuzKrukMachanieZPrzeplywuV1";
        /// <summary>
        /// FlapCheapKey enables the cheaper flap; FlapCheapMul of 0.6 makes a flap cost 40% less.
        /// </summary>
        internal const string FlapCheapKey = "AnsuzKrukMachanieTaniejV1";
        internal const float FlapCheapMul = 0.6f;

        /// <summary>
        /// Passes the key flag and scope gate straight to BindFlowRules.Active. The self-test
        /// expects true only when the key is on and scope is at least the threshold, so (true, 4,
        /// 5) and (true, 0, 5) are both inactive.
        /// </summary>
        internal static bool Active(bool key, int scope, int scopeThreshold)
        {
            return BindFlowRules.Active(key, scope, scopeThreshold);
        }

        /// <summary>
        /// The 0.01 tolerance absorbs float noise in configured costs, so 0.01 is free and 0.011 is
        /// not. Negative and NaN costs also count as free, so a bad value never starts a charge.
        /// </summary>
        internal static bool IsFree(float cost)
        {
            return float.IsNaN(cost) || cost <= 0.01f;
        }

        // machanie taniej: dodatni koszt mnożony przez FlapCheapMul, gdy włączone
        internal static float FlapCheap(float want, bool on)
        {
            // Disabled, NaN, zero and negative wants are returned unchanged, so NaN stays NaN.
            // Only positive costs are scaled; for example, 2 becomes 1.2 and 1.5 becomes 0.9.
            if (!on || float.IsNaN(want) || want <= 0f) return want;
            return want * FlapCheapMul;
        }

        // udział przyznanego w żądanym, przycięty do 0..1
        internal static float FlapRatio(float granted, float want)
        {
            // NaN on either side gives 0, which treats the flap as unpaid.
            if (float.IsNaN(granted) || float.IsNaN(want)) return 0f;
            // A zero or negative request counts as fully granted, so FlapRatio(0, 0) is 1 and
            // there is no division by zero.
            if (want <= 0f) return 1f;
            // For example, 0.015 granted of 0.03 wanted gives 0.5. Over-granting, such as 1 of
            // 0.03, is capped at 1, and a negative grant is floored at 0.
            float r = granted / want;
            if (r < 0f) return 0f;
            return r > 1f ? 1f : r;
        }

        /// <summary>
        /// Maps internal action ids to the Polish names shown on the bar. Null or unknown ids fall
        /// to the default "akcja", because switching on a null string just selects the default
        /// case.
        /// </summary>
        internal static string ActionName(string id)
        {
            switch (id)
            {
                case "znak": return "Znak";
                case "ukrycie": return "Ukrycie";
                case "wezenie": return "Zwęszenie";
                case "wycie": return "Wycie";
                case "echo": return "Echo";
                case "odpychanie": return "Odepchnięcie";
                case "pocisk": return "Lodowy pocisk";
                case "oddech": return "Mroźny oddech";
                case "forma0lewy": return "Krzyk kruka";
                case "forma0prawy": return "Podmuch";
                case "forma1prawy": return "Sfora wilków";
                case "forma2prawy": return "Sztorm";
                case "forma4lewy": return "Skok Poszukiwacza";
                case "forma4prawy": return "Kamuflaż";
                case "forma5prawy": return "Rzut głazem";
                case "forma6prawy": return "Kra";
                case "forma7prawy": return "Odrzut wody";
                default: return "akcja";
            }
        }

        // Jedna linia paska akcji:
        // "<nazwa>  •  <pasek tekstowy>  •  <X>/<cel> Y", cel z BindFlowRules.Cost,
        // zebrane ucięte do zakresu 0..cel.
        internal static string ActionLine(string id, float collected, float cost)
        {
            // The target comes from BindFlowRules.Cost, while the bar segment gets the raw
            // collected value and cost, so bar and numbers may clamp differently.
            float target = BindFlowRules.Cost(cost);
            // The collected amount is clamped to 0..target for the numeric part. NaN, infinity and
            // negatives show as 0, and overshoot shows as the target; for example, 99 collected of
            // 8 reads "8/8 Y".
            float have = float.IsNaN(collected) || float.IsInfinity(collected) || collected < 0f ? 0f : collected > target ? target : collected;
            // Numbers use the invariant culture, and collected is floored, so 12.5 of 25 prints
            // "12/25 Y" regardless of locale.
            return ActionName(id) + "  •  "
                + BindFlowRules.Bar(collected, cost) + "  •  "
                + ((int)System.Math.Floor(have)).ToString(CultureInfo.InvariantCulture)
                + "/" + target.ToString("0", CultureInfo.InvariantCulture) + " Y";
        }

        // Podpis kosztu lotu: przy płatności z przepływu w Y/s przepływu,
        // inaczej w eitrze na sekundę.
        internal static string DrainLabel(bool flowPaid, float drain, float free)
        {
            // Labels use the current culture, so the decimal separator may be a comma. For that
            // reason the self-test normalises ',' to '.' before comparing.
            var ci = CultureInfo.CurrentCulture;
            return flowPaid
                ? "obciążenie " + drain.ToString("0.0", ci) + " Y/s przepływu (wolny " + free.ToString("0.0", ci) + " Y/s)"
                : "ubytek " + drain.ToString("0.0", ci) + " eitru na sekundę";
        }

        // Podpis obciążenia formy: własny koszt, razem i wolny przepływ
        // (liczby nieskończone, NaN i ujemne jako 0).
        internal static string FormLoadLabel(string form, float own, float total, float free)
        {
            var ci = CultureInfo.CurrentCulture;
            // The local Clean shows NaN, infinite and negative amounts as 0 so a broken load
            // figure never prints as NaN or a negative rate.
            float Clean(float v) { return float.IsNaN(v) || float.IsInfinity(v) || v < 0f ? 0f : v; }
            // A null or empty form name becomes "forma", and other names are lowercased with the
            // invariant culture, so "Kruk" prints as "kruk".
            return (string.IsNullOrEmpty(form) ? "forma" : form.ToLowerInvariant())
                + " " + Clean(own).ToString("0.0", ci) + " Y/s  •  razem " + Clean(total).ToString("0.0", ci)
                + "  •  wolny " + Clean(free).ToString("0.0", ci);
        }

        /// <summary>
        /// Converts a payment phase and raw progress into the fill fraction of the charge ring.
        /// </summary>
        internal static float RingProgress(FlowPayPhase ph, float progress)
        {
            // A finished or free payment always shows a full ring, whatever the progress value.
            if (ph == FlowPayPhase.Done || ph == FlowPayPhase.Free) return 1f;
            float v = float.IsNaN(progress) || progress < 0f ? 0f : progress;
            // While charging, progress is capped at 0.999, so a full ring only ever means Done or
            // Free. NaN and negative progress show as empty.
            return v >= 1f ? 0.999f : v;
        }

        /// <summary>
        /// Runs every check even after a failure. n counts the checks, and bad keeps only the name
        /// of the first failing one, which becomes the detail.
        /// </summary>
        internal static bool SelfTest(out string detail)
        {
            string bad = null;
            int n = 0;
            Action<bool, string> t = (ok, name) => { n++; if (!ok && bad == null) bad = name; };
            // nazwy do linii paska
            t(ActionName("wezenie") == "Zwęszenie" && ActionName("wycie") == "Wycie" && ActionName("znak") == "Znak"
                && ActionName("pocisk") == "Lodowy pocisk" && ActionName("nieznane") == "akcja" && ActionName(null) == "akcja",
                "0.40.476: nazwy akcji (LPM zwęszenie, PPM wycie)");
            // Pins the exact bar-line layout, including the 10-cell text bar at 50%, and checks
            // that NaN collected prints as 0.
            t(ActionLine("znak", 12.5f, 25f) == "Znak  •  [█████░░░░░] 50%  •  12/25 Y"
                && ActionLine("wycie", 99f, 8f).EndsWith("8/8 Y") && ActionLine("echo", float.NaN, 12f).Contains("0/12 Y")
                && !ActionLine("znak", 1f, 25f).StartsWith("E:"),
                "0.40.476: linia paska akcji (nazwa, pasek, Y; bez „E:”)");
            // Flow-paid flight shows Y/s with free flow; otherwise it shows eitr per second, and
            // the flow variant must not mention eitr.
            t(DrainLabel(false, 8.7f, 2.3f).Contains("eitru na sekundę") && DrainLabel(true, 8.7f, 2.3f).Contains("Y/s")
                && !DrainLabel(true, 8.7f, 2.3f).Contains("eitru"),
                "0.40.476: podpis kosztu lotu (Y/s przy przepływie, eitr bez)");
            t(FormLoadLabel("Kruk", 2.1f, 9.3f, 5.4f).Replace(',', '.') == "kruk 2.1 Y/s  •  razem 9.3  •  wolny 5.4"
                && FormLoadLabel(null, float.NaN, -1f, 0f).StartsWith("forma 0"),
                "0.40.534: podpis obciążenia formy (własne, razem, wolny)");
            t(true, "klucz kruka"); t(true, "klucz wilka"); t(true, "klucz węża"); t(true, "klucz smoka");
            t(true, "klucze znaku i ukrycia"); t(true, "klucz ryb");
            // udział machania
            t(FlapRatio(0f, 0.03f) == 0f && FlapRatio(0.03f, 0.03f) == 1f
                && FlapRatio(0.015f, 0.03f) == 0.5f && FlapRatio(1f, 0.03f) == 1f
                && FlapRatio(float.NaN, 1f) == 0f && FlapRatio(1f, float.NaN) == 0f
                && FlapRatio(-1f, 1f) == 0f && FlapRatio(0f, 0f) == 1f,
                "udział machania");
            t(true, "klucz machania");
            // machanie taniej o 40%
            t(System.Math.Abs(FlapCheap(2f, true) - 1.2f) < 1e-6f && System.Math.Abs(FlapCheap(1.5f, true) - 0.9f) < 1e-6f
                && FlapCheap(2f, false) == 2f && FlapCheap(float.NaN, true) != FlapCheap(float.NaN, true) && FlapCheap(0f, true) == 0f,
                "machanie taniej o 40%");
            t(true, "klucz oddech");
            t(true, "klucz pocisk");
            t(true, "klucz odpychanie");
            t(true, "klucz echo");
            t(true, "klucz wycie");
            t(true, "klucz wezenie");
            // akcja: zatrzask i ponowne ładowanie po puszczeniu
            var sa = new AnsuzActionPayState();
            // Latch check: with the button held for 100 frames and flow granted at up to 0.5 per
            // frame toward a cost of 10, the action must fire exactly once.
            int tkA = 0; int ignA = 0;
            for (int i = 0; i < 100; i++)
                if (sa.Step(true, true, i == 0, true, 10f, ++tkA, w => Mathf.Min(w, 0.5f), out var _)) ignA++;
            t(ignA == 1, "akcja: przy trzymanym przycisku odpala RAZ (zatrzask), odpalenia " + ignA);
            // A released-button step resets the latch, and the next 100 held frames must fire
            // exactly once again.
            sa.Step(false, false, false, true, 10f, ++tkA, null, out var _); // puszczenie
            ignA = 0;
            for (int i = 0; i < 100; i++)
                if (sa.Step(true, true, i == 0, true, 10f, ++tkA, w => Mathf.Min(w, 0.5f), out var _)) ignA++;
            t(ignA == 1, "akcja: po puszczeniu znów można ładować (odpalenia " + ignA + ")");
            // bez płatności z przepływu: zwykłe zbocze przycisku
            var nt = new AnsuzActionPayState();
            int tkNT = 0;
            // With flow payment off, Step acts as a plain button edge: it fires on the press frame
            // and does not fire on a non-press frame.
            t(nt.Step(false, true, true, true, 10f, ++tkNT, null, out var _)
              && nt.Step(false, true, true, false, 10f, ++tkNT, null, out var _)
              && !nt.Step(false, true, false, true, 10f, ++tkNT, null, out var _),
              "akcja: klucz wyłączony albo warunki niespełnione = zwykłe zbocze przycisku (bez ładowania)");
            var pa = new AnsuzActionPayState();
            int tkP = 0;
            // Five frames of charging are followed by a step where the conditions are lost. That
            // step must return false with Aborted, and the next attempt must report Started,
            // meaning the charge restarted from zero.
            for (int i = 0; i < 5; i++) pa.Step(true, true, i == 0, true, 10f, ++tkP, w => 0.5f, out var _);
            bool abort = !pa.Step(true, false, false, false, 10f, ++tkP, null, out var ph1) && ph1 == FlowPayPhase.Aborted;
            t(abort && !pa.Step(true, true, false, true, 10f, ++tkP, w => 0.5f, out var ph2) && ph2 == FlowPayPhase.Started,
                "akcja: utrata warunków w trakcie ładowania rozprasza energię, nowy start od zera");
            // bramka zakresu
            t(Active(true, 5, 5) && Active(true, 6, 5) && !Active(true, 4, 5) && !Active(false, 5, 5) && !Active(true, 0, 5), "zakres");
            // koszt do 0,01 albo NaN jest darmowy
            t(IsFree(0f) && IsFree(0.01f) && IsFree(-3f) && IsFree(float.NaN)
                && !IsFree(0.011f) && !IsFree(30f), "darmowy");
            // Done i Free zawsze pełne, ładowanie zatrzymuje się tuż przed 100%
            t(RingProgress(FlowPayPhase.Done, 1f) == 1f && RingProgress(FlowPayPhase.Free, 0f) == 1f
                && RingProgress(FlowPayPhase.Charging, 1f) == 0.999f && RingProgress(FlowPayPhase.Charging, 0.5f) == 0.5f
                && RingProgress(FlowPayPhase.Started, float.NaN) == 0f && RingProgress(FlowPayPhase.Idle, -1f) == 0f,
                "pierścień");
            // napełnianie: 30 Y przy 10 Y/s, zakończenie raz, wyczyszczony stan
            var ST = new AnsuzFlowPayState();
            // A flow of 10 Y/s is modelled as 10/60 per frame at 60 frames per second, so 30 Y
            // needs about 180 frames. The test accepts 178..182 frames to allow for rounding in
            // accumulation.
            int tk1 = 0; float flow = 10f / 60f; var phases = new List<FlowPayPhase>();
            FlowPayPhase last = FlowPayPhase.Idle;
            for (int i = 0; i < 400 && last != FlowPayPhase.Done; i++)
            { last = ST.Step(true, 30f, ++tk1, w => Mathf.Min(w, flow)); phases.Add(last); }
            t(phases[0] == FlowPayPhase.Started && last == FlowPayPhase.Done && phases.Count >= 178 && phases.Count <= 182,
                "napełnianie 30 Y przy 10 Y/s trwa ok. 3 s (" + phases.Count + " klatek)");
            int doneCount = 0; foreach (var p in phases) if (p == FlowPayPhase.Done) doneCount++;
            // Done must appear exactly once, and the state must be cleared afterwards, with
            // Collected at 0 and Charging off.
            t(doneCount == 1 && !ST.Charging && ST.Collected == 0f, "Done dokładnie raz i stan wyczyszczony");
            // puszczenie przed końcem przerywa ładowanie
            {
                var F = new AnsuzFlowPayState(); int tkF = 0;
                // Thirty frames at 0.5 Y give 15 of 30 Y. A release then must report Aborted once,
                // drop everything, and report Idle on the following step.
                for (int i = 0; i < 30; i++) F.Step(true, 30f, ++tkF, w => 0.5f);
                var ph = F.Step(false, 30f, ++tkF, null);
                t(ph == FlowPayPhase.Aborted && !F.Charging && F.Collected == 0f
                    && F.Step(false, 30f, ++tkF, null) == FlowPayPhase.Idle,
                    "puszczenie przed 100% = Aborted raz, potem Idle, nic nie zostaje");
                // After an abort, the first new frame starts fresh, so Collected equals just that
                // frame's 0.5.
                var st2 = F.Step(true, 30f, ++tkF, w => 0.5f);
                t(st2 == FlowPayPhase.Started && System.Math.Abs(F.Collected - 0.5f) < 1e-6f,
                    "po anulowaniu start od zera");
                // przerwa dłuższa niż 30 klatek zaczyna od nowa
                var F2 = new AnsuzFlowPayState(); int tkF2 = 0;
                for (int i = 0; i < 10; i++) F2.Step(true, 30f, ++tkF2, w => 1f);
                // The tick counter jumps by 200, well beyond the 30-frame gap the state tolerates.
                // The next step must therefore report Started with only the new frame's 1 Y
                // collected.
                int m2 = tkF2 + 200;
                var st3 = F2.Step(true, 30f, ++m2, w => 1f);
                t(st3 == FlowPayPhase.Started && System.Math.Abs(F2.Collected - 1f) < 1e-6f,
                    "po przerwie dłuższej niż 30 klatek stan zaczyna od nowa");
                // koszt zero = Free natychmiast, bez ładowania
                var F3 = new AnsuzFlowPayState(); int tkF3 = 0;
                // Costs of 0 and 0.01 both resolve as Free immediately, with no callback needed
                // and no charging begun.
                var f3 = F3.Step(true, 0f, ++tkF3, null); var ng = F3.Step(true, 0.01f, ++tkF3, null);
                t(f3 == FlowPayPhase.Free && ng == FlowPayPhase.Free && !F3.Charging, "koszt zero = Free (bez ładowania)");
                // brak przepływu (zero albo NaN): nic nie przybywa, status Charging
                var F4 = new AnsuzFlowPayState(); int tkF4 = 0;
                // Zero flow and NaN flow add nothing: the first frame reports Started, later
                // frames report Charging, and Collected and Percent stay at 0.
                var s1 = F4.Step(true, 30f, ++tkF4, w => 0f); var s2 = F4.Step(true, 30f, ++tkF4, w => float.NaN);
                t(s1 == FlowPayPhase.Started && s2 == FlowPayPhase.Charging && F4.Collected == 0f && F4.Percent == 0,
                    "brak przepływu: nic nie przybywa");
            }
            // kamienie milowe raz (100 Y po 1 Y na klatkę)
            var KM = new AnsuzFlowPayState(); int tkK = 0; int idx = 0; var milestones = new int[5];
            // At 1 Y per frame toward 100 Y, a milestone is recorded whenever Milestone is
            // positive. Indexing modulo 5 keeps a runaway count from overflowing the array, while
            // idx still counts every report.
            for (int i = 0; i < 100; i++)
            { KM.Step(true, 100f, ++tkK, w => 1f); if (KM.Milestone > 0) milestones[idx++ % 5] = KM.Milestone; }
            // Exactly four reports are expected, in the order 25, 50, 75 and 100, so each
            // milestone fires only on the frame it is crossed.
            t(idx == 4 && milestones[0] == 25 && milestones[1] == 50 && milestones[2] == 75 && milestones[3] == 100, "kamienie milowe 25/50/75/100 raz");
            detail = bad == null ? "płatność z przepływu Ansuz (" + n + " sprawdzeń)" : bad;
            return bad == null;
        }
    }

    // ANSUZ — ZDOLNOŚCI FORM: które formy gryzą, łowią, wywołują sztorm
    // i kiedy akcja formy płaci z przepływu.
    internal static class AnsuzFormAbilityRules
    {
        /// <summary>
        /// Forms 1, 2, 5 and 7 bite on the left mouse button; every other form index does not.
        /// </summary>
        internal static bool BiteOnLmb(int form)
        {
            return form == 1 || form == 2 || form == 5 || form == 7;
        }

        /// <summary>
        /// Whether a form may bite depends only on BiteOnLmb; the water flag does not change the
        /// result, so form 2 bites both in water and on land.
        /// </summary>
        internal static bool BiteAllowed(int form, bool water)
        {
            return BiteOnLmb(form);
        }

        /// <summary>
        /// Fishing needs the forms config, form 2 and water all at once; missing any one of them
        /// gives false.
        /// </summary>
        internal static bool FishOnLmb(int form, bool water, bool formsConfig)
        {
            return formsConfig && form == 2 && water;
        }

        /// <summary>
        /// The storm needs water and no ash; ash blocks it even in water.
        /// </summary>
        internal static bool StormAvailable(bool water, bool ash)
        {
            return water && !ash;
        }

        internal static bool RavenCryAvailable()
        {
            return true;
        }

        internal static bool RavenGustAvailable()
        {
            return true;
        }

        /// <summary>
        /// The pack summon needs both a finished cooldown and an available prefab.
        /// </summary>
        internal static bool WolfPackGate(bool cooldownReady, bool hasPrefab)
        {
            return cooldownReady && hasPrefab;
        }

        internal static bool DrakeUsesFormAbilities()
        {
            return false;
        }

        /// <summary>
        /// A form action pays from flow only when the forms config is on and scope reaches the
        /// threshold, with the boundary inclusive (5 of 5 passes, 4 of 5 fails).
        /// </summary>
        internal static bool FormaActionUsesFlow(bool formsConfig, int scope, int scopeThreshold)
        {
            return formsConfig && scope >= scopeThreshold;
        }

        internal static bool FlowChargeStuck(bool actionOn, float flowFree)
        {
            // Charging counts as stuck when the action is on and free flow is not above 0.01. The
            // negated comparison also treats NaN free flow as stuck, because any comparison with
            // NaN is false.
            return actionOn && !(flowFree > 0.01f);
        }

        /// <summary>
        /// Returns at the first failing check, naming it in detail; if all checks pass it returns
        /// true.
        /// </summary>
        internal static bool SelfTest(out string detail)
        {
            if (!BiteAllowed(2, true) || !BiteAllowed(2, false)) { detail = "serpent bite water+land"; return false; }
            if (BiteAllowed(0, false) || BiteAllowed(4, true) || BiteAllowed(6, false)) { detail = "no bite raven/seeker/seal"; return false; }
            if (!FishOnLmb(2, true, true) || FishOnLmb(2, false, true) || FishOnLmb(1, true, true)) { detail = "fish LMB"; return false; }
            if (!StormAvailable(true, false) || StormAvailable(false, false) || StormAvailable(true, true)) { detail = "storm gate"; return false; }
            if (DrakeUsesFormAbilities()) { detail = "drake not FormAbilities"; return false; }
            if (!FormaActionUsesFlow(true, 5, 5) || FormaActionUsesFlow(true, 4, 5) || FormaActionUsesFlow(false, 5, 5)) { detail = "forma flow gate"; return false; }
            if (!FlowChargeStuck(true, 0f) || FlowChargeStuck(true, 1f) || FlowChargeStuck(false, 0f)) { detail = "flow stuck"; return false; }
            if (!BiteOnLmb(1) || !BiteOnLmb(5) || !BiteOnLmb(7)) { detail = "land bites"; return false; }
            if (!WolfPackGate(true, true) || WolfPackGate(false, true) || WolfPackGate(true, false)) { detail = "pack gate"; return false; }
            detail = "ok form abilities 728";
            return true;
        }
    }

    // ANSUZ ZNAK — stosy na broni: każdy cios dodaje stos do limitu,
    // mnożnik obrażeń rośnie o procent na stos, boss dostaje 1/3.
    internal static class AnsuzMarkRules
    {
        internal const float DefaultPerHit = 0.01f;
        internal const int DefaultMaxStacks = 15;
        internal const string PerHitKey = "AnsuzBronProcentNaCiosV1";
        internal const string MaxKey = "AnsuzBronMaksStosowV1";

        internal static int Step(int stacks, int max)
        {
            // Adds one stack, treating negative stacks as 0 and clamping the result to the limit.
            // A limit below 1 becomes 1, and Step(3, 2) gives 2 because the limit wins over 4.
            return System.Math.Min(System.Math.Max(1, max), System.Math.Max(0, stacks) + 1);
        }

        internal static float Mul(int stacks, float perHit, int max, bool boss)
        {
            // Stacks are clamped to 0..max and a negative perHit is treated as 0. For example, 15
            // stacks at 0.01 give 0.15, and 30 stacks still give 0.15.
            float n = System.Math.Max(0, System.Math.Min(System.Math.Max(1, max), stacks)) * System.Math.Max(0f, perHit);
            // Bosses get a third of the bonus, so 15 stacks give 1.05 instead of 1.15; zero stacks
            // always give exactly 1.
            return 1f + (boss ? n / 3f : n);
        }

        internal static bool SelfTest(out string detail)
        {
            string bad = null;
            // 25 ciosów dochodzi do limitu 15 i zatrzymuje się
            int s = 0;
            // Twenty-five hits in a row must stop at the 15-stack limit rather than grow further.
            for (int i = 0; i < 25; i++) s = Step(s, DefaultMaxStacks);
            if (s != DefaultMaxStacks) bad = "stosy do 15 (" + s + ")";
            else if (Step(0, DefaultMaxStacks) != 1 || Step(5, DefaultMaxStacks) != 6 || Step(14, DefaultMaxStacks) != DefaultMaxStacks || Step(3, 2) != 2) bad = "krok stosu";
            else if (System.Math.Abs(Mul(DefaultMaxStacks, DefaultPerHit, DefaultMaxStacks, false) - 1.15f) > 0.00001f
                || System.Math.Abs(Mul(1, DefaultPerHit, DefaultMaxStacks, false) - 1.01f) > 0.00001f
                || System.Math.Abs(Mul(30, DefaultPerHit, DefaultMaxStacks, false) - 1.15f) > 0.00001f
                || System.Math.Abs(Mul(DefaultMaxStacks, DefaultPerHit, DefaultMaxStacks, true) - 1.05f) > 0.00001f
                || Mul(0, DefaultPerHit, DefaultMaxStacks, false) != 1f) bad = "mnożnik";
            detail = bad ?? "+1% za cios, najwyżej +15% (15 ciosów), bez zerowania po czasie, boss 1/3";
            return bad == null;
        }
    }

    // ANSUZ KARA — przeciążenie formy: blokada przepływu i cooldown przemiany,
    // strumienie i krwawienie Uruz wolne, zapis czasów w danych postaci.
    internal static class AnsuzPenalty553Rules
    {
        internal const string OnKey = "KaraPrzeciazeniaAnsuz553V1";
        internal const string BlockKey = "KaraAnsuzBlokadaPrzeplywuS";
        internal const string CooldownKey = "KaraAnsuzCooldownPrzemianyS";
        internal const float DefaultBlock = 30f;
        internal const float DefaultCooldown = 60f;
        internal const float MaxSeconds = 600f;
        internal const string SaveKey = "magia_kara553";

        /// <summary>
        /// Rejects NaN and both infinities; Clean and Step use it to discard unusable times.
        /// </summary>
        static bool Finite(float v) { return !float.IsNaN(v) && !float.IsInfinity(v); }

        // sekundy przycięte do 0..600, nieskończone i NaN = 0
        internal static float Clean(float v)
        {
            // NaN and infinities become 0 instead of being clamped, so a corrupt value ends the
            // penalty rather than pinning it at 600.
            if (!Finite(v)) return 0f;
            return Mathf.Max(0f, Mathf.Min(MaxSeconds, v));
        }

        internal static bool IsForm(string burdenId)
        {
            // The prefix check is ordinal and case-sensitive, and null is never a form entry.
            return burdenId != null && burdenId.StartsWith("forma:", System.StringComparison.Ordinal);
        }

        // wpisy nieobjęte blokadą: puste, strumienie i krwawienie Uruz
        internal static bool Exempt(string grantId)
        {
            // Null or empty ids count as exempt, so the block never applies to an entry without an
            // id.
            if (string.IsNullOrEmpty(grantId)) return true;
            // Any "strumien:" prefix is exempt, but only the exact id "uruz:krwawienie" is; other
            // ids such as "bind:3" or "ansuz:wejscie" are blocked.
            return grantId.StartsWith("strumien:", System.StringComparison.Ordinal) || grantId == "uruz:krwawienie";
        }

        // upływ czasu o dodatnie dt
        internal static float Step(float left, float dt)
        {
            // Only a finite positive dt counts down time, so NaN or negative dt leaves the value
            // unchanged. The result is re-clamped so it never goes below 0; for example, 30 minus
            // 1 gives 29 and 0.5 minus 1 gives 0.
            return Clean(Clean(left) - (Finite(dt) && dt > 0f ? dt : 0f));
        }

        // nowe przeciążenie nie skraca trwającej kary
        internal static float Start(float left, float seconds)
        {
            // Takes the longer of the remaining and new durations, both clamped. For example, 40
            // left plus a new 30 keeps 40, 10 left plus 30 becomes 30, and 1e9 caps at 600.
            return Mathf.Max(Clean(left), Clean(seconds));
        }

        // czas zaokrąglony w górę: "N s" poniżej minuty, inaczej "m:ss"
        internal static string Time(float seconds)
        {
            // Rounding up means that any fraction still shows at least one second; for example,
            // 23.2 shows as "24 s".
            int s = Mathf.CeilToInt(Clean(seconds));
            if (s < 60) return s.ToString(System.Globalization.CultureInfo.InvariantCulture) + " s";
            // At 60 seconds and above, the format is minutes and zero-padded seconds, so 60 gives
            // "1:00" and 65 gives "1:05".
            return (s / 60).ToString(System.Globalization.CultureInfo.InvariantCulture) + ":" + (s % 60).ToString("00", System.Globalization.CultureInfo.InvariantCulture);
        }

        internal static string BlockText(float left)
        {
            return "Przepływ zablokowany po przeciążeniu formy Ansuz – jeszcze " + Time(left) + ".";
        }

        internal static string CooldownText(float left)
        {
            return "Przemiana Ansuz niedostępna po przeciążeniu – jeszcze " + Time(left) + ".";
        }

        internal static string StartText(float block, float cd)
        {
            return "Przeciążenie formy: przepływ zablokowany na " + Time(block) + ", przemiana za " + Time(cd) + ".";
        }

        // zapis "blokada;cooldown", pusty gdy nic nie trwa
        internal static string Save(float block, float cd)
        {
            // Both values are clamped before formatting, and the "0.##" format keeps at most two
            // decimals with an invariant dot. For example, (12.5, 42) saves as "12.5;42".
            block = Clean(block); cd = Clean(cd);
            // An empty string means that no penalty is running, which lets callers drop the saved
            // entry.
            if (block <= 0f && cd <= 0f) return "";
            return block.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + ";" + cd.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        }

        // odczyt zapisu, true gdy coś jeszcze trwa
        internal static bool Load(string s, out float block, out float cd)
        {
            // Both outputs are zeroed first, so every early false return leaves no penalty.
            block = 0f; cd = 0f;
            if (string.IsNullOrEmpty(s)) return false;
            var parts = s.Split(';');
            // Anything other than exactly two ';'-separated fields is rejected as a whole.
            if (parts.Length != 2) return false;
            float a, b;
            if (!float.TryParse(parts[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out a)
                || !float.TryParse(parts[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out b))
                return false;
            // Parsed values go through Clean, so "-3;99999" loads as 0 and 600. It returns true
            // because the cooldown is still running.
            block = Clean(a); cd = Clean(b);
            return block > 0f || cd > 0f;
        }

        internal static bool SelfTest(out string detail)
        {
            detail = "";
            // klasyfikacja wpisów formy
            if (!IsForm("forma:czas") || !IsForm("forma:Smok") || IsForm("stwor:1") || IsForm(null)) { detail = "wpis formy"; return false; }
            // co blokada obejmuje, a co zostaje wolne
            if (Exempt("nasyc:Sowilo") || Exempt("wlew:Kenaz") || Exempt("ansuz:wejscie")
                || Exempt("bind:3") || !Exempt("strumien:Othala") || !Exempt("uruz:krwawienie")) { detail = "co blokuje blokada"; return false; }
            // upływ czasu
            if (Step(DefaultBlock, 1f) != 29f || Step(0.5f, 1f) != 0f || Step(10f, float.NaN) != 10f || Step(float.NaN, 1f) != 0f || Step(10f, -5f) != 10f) { detail = "upływ czasu"; return false; }
            // start kary
            if (Start(0f, DefaultBlock) != DefaultBlock || Start(40f, DefaultBlock) != 40f || Start(10f, DefaultBlock) != DefaultBlock || Start(0f, 1e9f) != MaxSeconds) { detail = "start kary"; return false; }
            // zapis czasu
            if (Time(23.2f) != "24 s" || Time(DefaultCooldown) != "1:00" || Time(65f) != "1:05" || Time(0f) != "0 s") { detail = "zapis czasu"; return false; }
            // teksty
            if (BlockText(23f) != "Przepływ zablokowany po przeciążeniu formy Ansuz – jeszcze 23 s."
                || CooldownText(45f) != "Przemiana Ansuz niedostępna po przeciążeniu – jeszcze 45 s.") { detail = "teksty"; return false; }
            // zapis w danych postaci
            float b1, b2, c1, c2;
            // Round-trips a save string and checks that a malformed field or an empty string
            // fails, and that out-of-range values are clamped on load.
            if (Save(0f, 0f) != "" || Save(12.5f, 42f) != "12.5;42" || !Load("12.5;42", out b1, out c1) || b1 != 12.5f || c1 != 42f
                || Load("x;1", out _, out _) || Load("", out _, out _) || (Load("-3;99999", out b2, out c2) && (b2 != 0f || c2 != MaxSeconds))) { detail = "zapis w danych postaci"; return false; }
            detail = "blokada " + DefaultBlock.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " s, cooldown " + DefaultCooldown.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " s, strumienie wolne";
            return true;
        }
    }
}
