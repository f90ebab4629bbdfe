/*
 * Holds the state and pure rules for charging a spell's cost from flow. FlowChargeCore tracks an
 * active flag, the normalised cost, the energy gathered so far and the last reported percent
 * milestone. Callers Begin, then repeatedly Add granted energy and call Advance, and finally
 * Consume or End; clamping and percentages come from BindFlowRules. FlowChargeRules adds the
 * decisions for key release, the shown bar and the howl charge. SelfTest runs checks on both and
 * returns the name of the first one that fails.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace MagiaRuniczna
{
    // Ladowanie kosztu zaklecia z przeplywu: rdzen stanu ladowania (zebrana energia, koszt,
    // ostatni kamien milowy procentow) oraz reguly puszczenia klawisza i ladunku wycia.
    internal sealed class FlowChargeCore
    {
        internal bool Active;
        /// <summary>
        /// Always the value normalised by BindFlowRules.Cost; the self-test expects a cost of 0 or
        /// NaN to become 1.
        /// </summary>
        internal float Cost;
        internal float E;
        // Ostatni zgloszony kamien milowy procentow.
        internal int Pct;

        internal void Begin(float cost)
        {
            // Restarts from zero even while a charge is running; energy already gathered is
            // dropped, not returned.
            Active = true;
            Cost = BindFlowRules.Cost(cost);
            E = 0;
            Pct = 0;
        }

        internal void SetCost(float cost)
        {
            Cost = BindFlowRules.Cost(cost);
            // Lowering the cost below what is already gathered cuts off the surplus, so the charge
            // can become full at once. Example: 75 gathered, cost set to 60, leaves 60 and Full is
            // true.
            if (E > Cost) { E = Cost; }
        }

        internal float Want { get { return Active ? BindFlowRules.Want(E, Cost) : 0f; } }
        internal void Add(float granted) { if (Active) { E = BindFlowRules.Add(E, granted, Cost); } }
        internal bool Full { get { return Active && BindFlowRules.Complete(E, Cost); } }
        internal float Progress { get { return Active ? BindFlowRules.Progress(E, Cost) : 0f; } }
        internal int Percent { get { return Active ? BindFlowRules.Percent(E, Cost) : 0; } }
        /// <summary>
        /// A cost that is not positive is replaced by 1 so the bar never divides by zero; an
        /// inactive charge draws an empty bar.
        /// </summary>
        internal string Bar { get { return BindFlowRules.Bar(Active ? E : 0f, Cost > 0f ? Cost : 1f); } }

        // Zwraca nowo osiagniety kamien milowy procentow (0 gdy brak).
        internal int Advance()
        {
            int p = Percent;
            // Pct changes only here, so milestones are measured between successive Advance calls.
            // Per the self-test, cost 100 with 30 added before each call returns 25, 50, 75, 100,
            // then 0.
            int m = BindFlowRules.Milestone(Pct, p);
            Pct = p;
            return m;
        }

        // Zwraca zebrane i zeruje je, ladowanie zostaje aktywne.
        internal float Consume()
        {
            // Unlike End, this leaves Active set, so gathering goes on for the next use.
            float v = Active ? E : 0f;
            E = 0f;
            Pct = 0;
            return v;
        }

        internal float End()
        {
            float v = Active ? E : 0f;
            Active = false;
            E = 0f;
            Pct = 0;
            return v;
        }
    }

    internal static class FlowChargeRules
    {
        internal static bool On(bool key, int scope, int scopeThreshold)
        {
            return BindFlowRules.Active(key, scope, scopeThreshold);
        }

        // 0 = za krotko, 1 = puszczenie, 2 = odmowa (dlugo, ale pasek przeplywu niepelny).
        internal static int HoldRelease(bool flowMode, float cost, float heldFor, float need, bool full)
        {
            // The comparison is negated so that a NaN hold time counts as too short.
            if (!(heldFor >= need)) return 0;
            // Refuses only in flow mode with a positive cost; with flow mode off or a zero cost, a
            // long enough hold always releases.
            if (flowMode && cost > 0f && !full) return 2;
            return 1;
        }

        // Pasek = mniejszy z postepu czasu i przeplywu.
        internal static float HoldShown(float timeFrac, float flowFrac)
        {
            // NaN becomes 0 and every other value is clamped to 0..1 before taking the smaller
            // one. Example: time 1 and flow 0.4 show 0.4.
            float t = float.IsNaN(timeFrac) ? 0f : Mathf.Clamp01(timeFrac);
            float f = float.IsNaN(flowFrac) ? 0f : Mathf.Clamp01(flowFrac);
            return t < f ? t : f;
        }

        // Ladunek wycia: od zebranego > 1, liniowo do pelnego kosztu, nie wiecej niz postep czasu.
        internal static float HowlCharge(float e, float baseY, float fullY, float timeFrac)
        {
            float t = float.IsNaN(timeFrac) ? 0f : Mathf.Clamp01(timeFrac);
            // Gathered energy of 1 or less gives no charge. Example: e 30 with fullY 60 and time 1
            // gives 0.5; with time 0.3 it is capped at 0.3.
            if (float.IsNaN(e) || e <= 1f) return 0f;
            float f = e / fullY;
            if (f < 0f) return 0f;
            return f > t ? t : f;
        }

        internal static bool HowlReady(float e, float baseY)
        {
            // Uses the same threshold as HowlCharge: strictly more than 1 gathered.
            return !float.IsNaN(e) && e > 1f;
        }

        internal static string Id(string what)
        {
            return "ladunek:" + what;
        }

        internal static bool SelfTest(out string detail)
        {
            // Keeps the name of the first failing check only, while n counts every check,
            // including those run after a failure.
            string bad = null;
            int n = 0;
            Action<bool, string> check = (ok, name) =>
            {
                n++;
                if (!ok && bad == null) bad = name;
            };
            FlowChargeCore c = new FlowChargeCore();
            // The checks share one core, so each one relies on the state left by the calls before
            // it; reordering them changes the expected values.
            check(!c.Active && c.Want == 0f && !c.Full && c.Progress == 0f && c.Percent == 0 && c.Consume() == 0f && c.End() == 0f, "stan spoczynku");
            c.Begin(150f);
            check(c.Active && c.Cost == 150f && c.E == 0f && c.Want == 150f && !c.Full && c.Percent == 0, "start");
            c.Add(1f);
            check(c.E == 1f && c.Want == 149f && c.Percent == 0, "dodanie 1");
            c.Add(float.NaN);
            c.Add(-5f);
            c.Add(float.PositiveInfinity);
            check(c.E == 1f, "śmieci nic nie dodają");
            c.Add(500f);
            check(c.E == 150f && c.Full && c.Want == 0f && c.Percent == 100 && c.Progress == 1f, "nigdy ponad koszt, pełne");
            check(c.Consume() == 150f && c.E == 0f && c.Active && !c.Full, "Consume zeruje i zostawia ładowanie");
            c.Add(75f);
            check(c.Percent == 50 && c.Bar == "[█████░░░░░] 50%", "pasek 50%");
            c.SetCost(60f);
            check(c.E == 60f && c.Full, "zmiana kosztu przycina zebrane");
            check(c.End() == 60f && !c.Active && c.E == 0f && c.Want == 0f, "End wyłącza");
            c.Begin(150f);
            c.Add(40f);
            c.Begin(150f);
            check(c.E == 0f && c.Pct == 0 && c.Want == 150f, "ponowny start zaczyna od zera");
            c.Begin(0f);
            check(c.Cost == 1f, "koszt 0 = 1");
            c.Begin(float.NaN);
            check(c.Cost == 1f, "koszt NaN = 1");
            c.Begin(100f);
            c.Add(30f);
            int m1 = c.Advance();
            c.Add(30f);
            int m2 = c.Advance();
            c.Add(30f);
            int m3 = c.Advance();
            c.Add(30f);
            int m4 = c.Advance();
            int m5 = c.Advance();
            check(m1 == 25 && m2 == 50 && m3 == 75 && m4 == 100 && m5 == 0, "kamienie milowe");
            check(On(true, 5, 5) && On(true, 6, 5) && !On(true, 4, 5) && !On(false, 5, 5) && !On(false, 0, 5), "zakres 5 i klucz");
            check(HoldRelease(true, 10f, 0.79f, 0.8f, true) == 0 && HoldRelease(true, 10f, 0.8f, 0.8f, true) == 1 && HoldRelease(true, 10f, 5f, 0.8f, false) == 2
                && HoldRelease(false, 10f, 5f, 0.8f, false) == 1 && HoldRelease(true, 0f, 5f, 0.8f, false) == 1 && HoldRelease(true, 10f, 0f, 0.8f, true) == 0
                && HoldRelease(true, 10f, float.NaN, 0.8f, true) == 0,
                "puszczenie: krótko = lekka wersja, długo i pasek pełny = pełna, długo i pasek niepełny = odmowa");
            check(HoldShown(1f, 0.4f) == 0.4f && HoldShown(0.3f, 1f) == 0.3f && HoldShown(2f, 5f) == 1f && HoldShown(float.NaN, 1f) == 0f && HoldShown(-1f, 1f) == 0f,
                "pasek = mniejszy z postępu czasu i przepływu");
            check(HowlCharge(0f, 20f, 60f, 1f) == 0f && HowlCharge(1f, 20f, 60f, 1f) == 0f && Math.Abs(HowlCharge(1.5f, 20f, 60f, 1f) - 0.025f) < 1e-05f
                && Math.Abs(HowlCharge(30f, 20f, 60f, 1f) - 0.5f) < 1e-05f && HowlCharge(60f, 20f, 60f, 1f) == 1f && HowlCharge(100f, 20f, 60f, 1f) == 1f
                && HowlCharge(60f, 20f, 60f, 0.3f) == 0.3f && Math.Abs(HowlCharge(5f, 20f, 20f, 0.7f) - 0.25f) < 1e-05f && HowlCharge(20f, 20f, 20f, 0.7f) == 0.7f
                && HowlCharge(float.NaN, 20f, 60f, 1f) == 0f,
                "ładunek wycia (0.40.464, bez bazy): od zebranego > 1 Y, liniowo od zera do pełnego kosztu, nie więcej niż czas");
            check(HowlReady(1.5f, 20f) && !HowlReady(1f, 20f) && !HowlReady(0f, 20f) && HowlReady(20f, 20f) && !HowlReady(float.NaN, 20f),
                "wycie wychodzi od zebranego > 1 Y (bez bazy)");
            check(Id("Pertho") == "ladunek:Pertho" && Id(null) == "ladunek:", "identyfikator");
            detail = bad == null ? "ładowanie kosztu z przepływu (" + n + " sprawdzeń)" : bad;
            return bad == null;
        }
    }
}
