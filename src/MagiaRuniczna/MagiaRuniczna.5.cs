/*
 * Gives the Woda bond a fixed burden id and read-only views of flow and burden, and defines the
 * burden rules. MagiaEnergyWoda forwards Hold and Release to MagiaEnergy under id "bind:31".
 * MagiaEnergyBurdenRules supplies the grace length and the over-limit test with its 0.0005 Y/s
 * tolerance. It also decides when an unrefreshed entry goes stale and the order in which decaying
 * entries are dropped. BurdenGraceState relies on these rules to move between Ok, Grace and Decay,
 * and the self-test checks them together with EnergyBurdens.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using Object = UnityEngine.Object;
using UnityEngine;
using UnityEngine.UI;

namespace MagiaRuniczna {
    /// <summary>Więź Woda: obciążenie przepływu pod własnym identyfikatorem.</summary>
    internal static class MagiaEnergyWoda {
        internal const string Id = "bind:31";

        /// <summary>Tryb przepływu: więź przepływu i obciążenia włączone.</summary>
        internal static bool FlowMode {
            // True only when both the flow bond and burdens are on.
            get { return MagiaBindFlow.On && MagiaEnergy.BurdenOn; }
        }

        /// <summary>Przepływ minus obciążenie, bez przycięcia.</summary>
        internal static float FreeRaw {
            // Unlike Free, this difference is not clamped and goes negative when burden exceeds
            // flow.
            get { return MagiaEnergy.FlowYMine - MagiaEnergy.Burden; }
        }

        internal static float Flow {
            get { return MagiaEnergy.FlowYMine; }
        }

        internal static float BurdenTotal {
            get { return MagiaEnergy.Burden; }
        }

        internal static float Free {
            get { return MagiaEnergy.FlowFree; }
        }

        /// <summary>Deklaruje obciążenie w Y/s.</summary>
        internal static bool Hold(float yPerSec) {
            return MagiaEnergy.BurdenHold(Id, yPerSec);
        }

        /// <summary>Zdejmuje obciążenie.</summary>
        internal static void Release() {
            MagiaEnergy.BurdenRelease(Id);
        }
    }

    // ===== reguły obciążenia i łaski =====

    /// <summary>ObciazenieV1: konfiguracja obciążenia i progi łaski.</summary>
    internal static class MagiaEnergyBurdenRules {
        internal const string OnKey = "ObciazenieV1";
        internal const string GraceKey = "ObciazenieLaskaSekundyV1";

        /// <summary>Łaska domyślna: 5 s od przekroczenia przed rozpadem.</summary>
        internal const float DefaultGrace = 5f;
        /// <summary>Górny bezpiecznik łaski: 60 s.</summary>
        internal const float MaxGrace = 60f;
        /// <summary>Tolerancja przekroczenia: 0,0005 Y/s.</summary>
        internal const float Eps = 0.0005f;
        /// <summary>Ile sekund bez odświeżenia zanim wpis obciążenia wygasa sam.</summary>
        internal const float StaleSeconds = 1.5f;

        /// <summary>Łaska w sekundach: zły wpis = 5 s, bezpiecznik 60 s.</summary>
        internal static float Grace(float v) {
            // 0 is allowed and means no grace: BurdenGraceState.Step then returns Decay on the
            // first over-limit step.
            if (float.IsNaN(v) || float.IsInfinity(v) || v < 0f) {
                return DefaultGrace;
            }
            return v > MaxGrace ? MaxGrace : v;
        }

        /// <summary>Przekroczenie: suma obciążeń ponad przepływ + tolerancja; NaN nie.</summary>
        internal static bool Over(float flow, float total) {
            if (float.IsNaN(flow) || float.IsNaN(total)) {
                return false;
            }
            // Being equal to the flow, or within 0.0005 of it, is not over. Flow 5 with total
            // 5.00025 passes, while 5.001 does not, and total exactly 0.0005 at flow 0 is not
            // over.
            return total > flow + Eps;
        }

        /// <summary>Wpis wygasł: ponad 1,5 s bez odświeżenia.</summary>
        internal static bool Stale(float now, float seen) {
            // A seen time later than now gives a negative gap, so it is never stale; a NaN on
            // either side is never stale either.
            return !float.IsNaN(now) && !float.IsNaN(seen) && now - seen > StaleSeconds;
        }

        /// <summary>Ofiary rozpadu: po kolei odpadają wpisy z rozpadem, aż suma zmieści się w przepływie.</summary>
        internal static bool[] Victims(float flow, float[] rates, bool[] decay) {
            int count = rates == null ? 0 : rates.Length;
            bool[] r = new bool[count];
            float total = 0f;
            for (int i = 0; i < count; i++) {
                // Negative rates add nothing to the total and are not subtracted later.
                total += rates[i] > 0f ? rates[i] : 0f;
            }
            // Entries are checked from the first index, and only those flagged for decay are
            // dropped, stopping once the total fits. Example: flow 5, rates 3, 4, 2 give a total
            // of 9. Dropping 3 leaves 6, still over, so 4 is dropped too, leaving 2, and the last
            // entry stays. Non-decaying entries are skipped even if the total stays over.
            for (int i = 0; i < count && Over(flow, total); i++) {
                if (decay != null && i < decay.Length && decay[i]) {
                    r[i] = true;
                    total -= rates[i] > 0f ? rates[i] : 0f;
                }
            }
            return r;
        }

        internal static bool SelfTest(out string detail) {
            detail = null;
            string why = null;
            int n = 0;
            // łaska: wpis nieprawidłowy = 5 s, 0 = bez łaski, bezpiecznik 60 s
            n++;
            // NaN, negative and infinite map to 5 s, and 1e9 is capped at 60 s.
            if (Grace(float.NaN) != DefaultGrace || Grace(-1f) != DefaultGrace
                || Grace(float.PositiveInfinity) != DefaultGrace || Grace(0f) != 0f
                || Grace(3f) != 3f || Grace(1e9f) != MaxGrace) {
                if (why == null)
                    why = "łaska: zły wpis = 5 s, 0 = bez zwłoki, bezpiecznik 60 s";
            }
            // przekroczenie: tolerancja 0,0005 wokół przepływu
            n++;
            if (!Over(2f, 5f) || Over(5f, 5f) || Over(5f, 5f + 0.0003f) || Over(float.NaN, 5f) || Over(2f, float.NaN) || Over(0f, 0f)) {
                if (why == null)
                    why = "Over: 5 > 2 tak, równe i NaN nie";
            }
            // wolny przepływ
            n++;
            if (MagiaEnergyFlowRules.Free(5f, 5f) != 0f || MagiaEnergyFlowRules.Free(11f, 5f) != 6f || MagiaEnergyFlowRules.Free(2f, 5f) != 0f) {
                if (why == null)
                    why = "wolny przepływ = przepływ − obciążenie, nie mniej niż 0";
            }
            // stan łaski
            BurdenGraceState g = new BurdenGraceState();
            n++;
            // Starting at 0 with grace 5, the state is still Grace at 4.9 and Decay from 5 on,
            // because the check is now − start ≥ grace.
            if (g.Step(0f, 2f, 5f, 5f) != BurdenPhase.Grace || g.Step(4.9f, 2f, 5f, 5f) != BurdenPhase.Grace
                || g.Step(5f, 2f, 5f, 5f) != BurdenPhase.Decay || g.Step(6f, 2f, 5f, 5f) != BurdenPhase.Decay) {
                if (why == null)
                    why = "łaska 5 s: do 4,9 s łaska, od 5 s rozpad";
            }
            n++;
            // Flow 6 above total 5 clears the start; the next overload at 8 restarts the count, so
            // decay comes at 13.
            if (g.Step(7f, 6f, 5f, 5f) != BurdenPhase.Ok || g.Step(8f, 2f, 5f, 5f) != BurdenPhase.Grace
                || g.Step(12.9f, 2f, 5f, 5f) != BurdenPhase.Grace || g.Step(13f, 2f, 5f, 5f) != BurdenPhase.Decay) {
                if (why == null)
                    why = "po powrocie do przepływu łaska liczy się od nowa";
            }
            // tolerancja: przekroczenie 0,0005 jeszcze nie
            n++;
            if (!Over(5f, 5f + 0.001f) || Over(0f, 0f + Eps) || Over(5f, 5f + 0.00025f)) {
                if (why == null)
                    why = "tolerancja: 5,001 > 5 tak, dokładnie przepływ + 0,0005 nie";
            }
            // czas wstecz: łaska liczy się od nowa od wcześniejszej chwili
            BurdenGraceState b120 = new BurdenGraceState();
            n++;
            // Time going back from 10 to 3 moves the start to 3, so at 8.5 the count is 5.5 s and
            // the state is Decay.
            if (b120.Step(10f, 2f, 5f, 5f) != BurdenPhase.Grace
                || b120.Step(3f, 2f, 5f, 5f) != BurdenPhase.Grace
                || b120.Step(8.5f, 2f, 5f, 5f) != BurdenPhase.Decay) {
                if (why == null)
                    why = "czas wstecz: łaska liczy się od nowa od wcześniejszej chwili";
            }
            // łaska 0: rozpad od razu
            BurdenGraceState b125 = new BurdenGraceState();
            n++;
            if (b125.Step(0f, 2f, 5f, 0f) != BurdenPhase.Decay) {
                if (why == null)
                    why = "łaska 0 = rozpad od razu";
            }
            // kolejność rozpadu: wpisy odpadają po kolei, aż suma zmieści się w przepływie; wpis bez rozpadu zostaje
            bool[] v = Victims(5f, new float[] { 3f, 4f, 2f }, new bool[] { true, true, true });
            n++;
            if (!v[0] || !v[1] || v[2]) {
                if (why == null)
                    why = "rozpad od najnowszego: 3 i 4 odpadają, 2 zostaje";
            }
            v = Victims(5f, new float[] { 11f }, new bool[] { true });
            n++;
            if (!v[0]) {
                if (why == null)
                    why = "jeden wpis 11 przy przepływie 5 rozpada się";
            }
            n++;
            // Total 11 at flow 11 is within tolerance, so nothing is dropped.
            v = Victims(11f, new float[] { 11f }, new bool[] { true });
            if (v[0]) {
                // 11 + tolerancja > 11: wpis zostaje
                if (why == null)
                    why = "wpis 11 przy przepływie 11 zostaje";
            }
            // The first entry does not decay and stays; the second is dropped even though the
            // remaining 3 still exceeds flow 1.
            v = Victims(1f, new float[] { 3f, 4f }, new bool[] { false, true });
            n++;
            if (v[0] || !v[1]) {
                if (why == null)
                    why = "wpis bez rozpadu zostaje, starszy z rozpadem odpada";
            }
            // wygasanie
            n++;
            // 10 − 9 = 1 is fresh; 10.6 − 9 = 1.6 is stale.
            if (Stale(10f, 9f) || !Stale(10.6f, 9f) || Stale(1f, 5f) || Stale(float.NaN, 1f)) {
                if (why == null)
                    why = "wygasanie wpisu po 1,5 s bez odświeżenia";
            }
            // rejestr: ponowny wpis tego samego id zastępuje kwotę; rozpad
            EnergyBurdens b = new EnergyBurdens();
            // Setting a again replaces 5 with 6, so the test expects a total of 8. At flow 6 it
            // expects b but not a as a victim, at flow 1 both, and an unknown id is never a
            // victim.
            b.Set("a", 5f, GraceMode.Decay); b.Set("b", 2f, GraceMode.Decay); b.Set("a", 6f, GraceMode.Decay);
            n++;
            if (b.Total != 8f || !b.IsVictim("b", 6f)
                || b.IsVictim("a", 6f) || !b.IsVictim("a", 1f) || b.IsVictim("brak", 0f)) {
                if (why == null)
                    why = "rejestr: a = 6 (starszy), b = 2 (najnowszy); przy przepływie 6 odpada b; przy 1 oba";
            }
            detail = why != null ? why : "obciążenie i łaska (" + n + " sprawdzeń)";
            return why == null;
        }
    }
}
