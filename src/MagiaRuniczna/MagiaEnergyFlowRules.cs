/*
 * Computes a player's energy flow in Y/s. Base flow is a configured base plus one step for each
 * defeated boss picked by a bit mask. The steps come from a comma list, and lists saved with the
 * old defaults are migrated. Meditation (level-based, multiplier or additive), boost and test mode
 * then adjust the value, and each result stays within 0..FlowFuse. Free subtracts burden, and
 * ClampDt bounds frame time for the ledger and meditation. The self-test and smoke methods
 * exercise these rules alongside the ledger, meditation and burden helpers, and report the first
 * failing check.
 */
using System;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace MagiaRuniczna {
    /// <summary>Reguły przepływu: ustawy, domyślne wartości i jedyna kolejność dodawania.</summary>
    internal static class MagiaEnergyFlowRules {
        internal const string BaseKey = "PrzeplywBazaV1";
        internal const string StepsKey = "PrzeplywKrokiV1";
        internal const string TestKey = "PrzeplywTestV1";
        internal const string TestOnKey = "PrzeplywTestWlaczonyV1";
        internal const bool DefaultTestOn = false;
        internal const float DefaultTest = 11f;
        /// <summary>
        /// Number of boss steps; masks use bits 0..6, and ParseSteps always returns this many
        /// entries.
        /// </summary>
        internal const int Bosses = 7;

        internal const float DefaultBase = 1f;
        internal const string DefaultSteps = "2,2,3,3,3,3,0";
        internal const string OldSteps = "1,0,0,0,0,0,0";
        /// <summary>Dawny domyślny zapis (1,3,4,5,5,6,7), migrowany.</summary>
        internal const string OldStepsV2 = "1,3,4,5,5,6,7";

        internal const string MigrateKey = "PrzeplywMigracja504V1";

        /// <summary>
        /// Null becomes empty and spaces are removed, so " 1, 0,0,0,0,0,0" matches the old default.
        /// </summary>
        private static string Norm(string s) {
            return (s ?? "").Replace(" ", "");
        }

        /// <summary>Migracja zapisanych kroków 0.40.504: dawne domyślne kroki (1,0,0,0,0,0,0
        /// i 1,3,4,5,5,6,7) zmieniają się w 2,2,3,3,3,3,0; ręczny zapis
        /// zostaje.</summary>
        internal static string MigrateSteps(string s) {
            // Only an exact match to one of the two old defaults is rewritten. Any other text,
            // null included, is returned as given, spaces and all.
            return Norm(s) == OldSteps || Norm(s) == OldStepsV2 ? DefaultSteps : s;
        }
        /// <summary>
        /// Upper limit in Y/s for flow, step and test values in this class.
        /// </summary>
        internal const float FlowFuse = 1000f;
        internal const float IdleSeconds = 0.25f;
        internal const float MaxDt = 0.25f;

        /// <summary>Kroki 7 bossów: PrzeplywKrokiV1 (domyślnie 2,2,3,3,3,3,0).</summary>
        internal static float[] ParseSteps(string text, float[] def) {
            float[] r = new float[Bosses];
            string[] parts = (text ?? "").Split(',');
            for (int i = 0; i < r.Length; i++) {
                // Fallback for position i comes from def, or is 0 when def is null or too short.
                float d = def != null && i < def.Length ? def[i] : 0f;
                float v;
                if (i < parts.Length && float.TryParse(parts[i].Trim(),
                        System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out v)
                    && !float.IsNaN(v) && !float.IsInfinity(v)) {
                    // Valid numbers are clamped to 0..1000. Example: "1,2.5,x,,-4,3" with defaults
                    // 2,2,3,3,3,3,0 gives 1, 2.5, 3, 3, 0, 3, 0. Here "x" and the empty entry take
                    // their defaults, -4 becomes 0, and the missing seventh entry takes its
                    // default.
                    r[i] = v < 0f ? 0f : (v > FlowFuse ? FlowFuse : v);
                } else {
                    r[i] = d; // zły wpis = stary, domyślny
                }
            }
            return r;
        }

        internal static float[] Steps(string text) {
            // Defaults are parsed with no fallback, which gives the fallback list 2,2,3,3,3,3,0.
            return ParseSteps(text, ParseSteps(DefaultSteps, null));
        }

        /// <summary>Przepływ = baza + kroki wybranych trofeów (maska). Zły wpis, ujemny
        /// i NaN nie trują; wynik w 0..FlowFuse.</summary>
        internal static float BaseFlow(int mask, float baseY, float[] steps) {
            // A NaN, infinite or negative base uses 1, not 0.
            float f = float.IsNaN(baseY) || float.IsInfinity(baseY) || baseY < 0f
                ? DefaultBase : baseY;
            if (steps != null) {
                for (int i = 0; i < steps.Length && i < Bosses; i++) {
                    // Bit i adds step i. With default steps, mask 1 gives 1 + 2 = 3 and mask 63
                    // (bits 0..5) gives 1 + 2 + 2 + 3 + 3 + 3 + 3 = 17. Mask 127 is also 17,
                    // because the seventh step is 0.
                    if ((mask & (1 << i)) != 0) f += steps[i];
                }
            }
            return float.IsNaN(f) ? 0f : (f < 0f ? 0f : (f > FlowFuse ? FlowFuse : f));
        }

        internal static float Free(float flow, float burden) {
            // Example: flow 2 and burden 0.5 give 1.5; a burden above the flow, or a NaN, gives 0.
            float r = flow - burden;
            return float.IsNaN(r) || r < 0f ? 0f
                : (r > FlowFuse ? FlowFuse : r);
        }

        /// <summary>Przepływ z medytacji (MedytacjaV1): baza + (szczyt − baza) × poziom.
        /// Poziom 0 = baza bez zmian, poziom 1 = szczyt; wynik w 0..FlowFuse.</summary>
        internal static float WithMeditation(float baseFlow, float level, float peak) {
            if (float.IsNaN(baseFlow)) return 0f;
            float l = float.IsNaN(level) || level <= 0f ? 0f : (level > 1f ? 1f : level);
            float p = MeditationRules.Peak(peak);
            // Lift applies only when the peak exceeds the base, so meditation never lowers flow.
            // Example: base 2, peak 5, level 0.5 gives 2 + 3 × 0.5 = 3.5, while base 7 with peak 5
            // stays 7.
            float lift = p > baseFlow ? (p - baseFlow) * l : 0f;
            float r = baseFlow + lift;
            return float.IsNaN(r) || r < 0f ? 0f
                : (r > FlowFuse ? FlowFuse : r);
        }

        /// <summary>Mnożnik medytacji: przepływ × mnożnik, w 0..FlowFuse.</summary>
        internal static float WithMeditationMultiplier(float baseFlow, bool active, float mult) {
            if (float.IsNaN(baseFlow)) return 0f;
            // When inactive, the input is returned untouched, with no clamping.
            if (!active) return baseFlow;
            float v = baseFlow * MeditationRules.Mult(mult);
            return float.IsNaN(v) || v < 0f ? 0f
                : (v > FlowFuse ? FlowFuse : v);
        }

        /// <summary>Dodatek medytacji: przepływ + Y/s, gdy aktywna; bezpiecznik FlowFuse.</summary>
        internal static float WithMeditationAdditive(float baseFlow, bool active, float addYps) {
            if (float.IsNaN(baseFlow)) return 0f;
            // A non-positive or NaN bonus leaves flow unchanged; only the sum is capped, not the
            // bonus before adding.
            if (!active || float.IsNaN(addYps) || addYps <= 0f) return baseFlow;
            float v = baseFlow + addYps;
            return v < 0f ? 0f
                : (v > FlowFuse ? FlowFuse : v);
        }

        /// <summary>Boost: dodatek do przepływu, w 0..FlowFuse.</summary>
        internal static float WithBoost(float flow, float extra) {
            // Also rejects a NaN extra, because the comparison is false, and returns flow as
            // given.
            if (!(extra > 0f)) return flow;
            // Extra is capped at FlowFuse before adding and the sum is clamped again, so 999.5 + 5
            // gives 1000.
            float r = flow + (extra > FlowFuse ? FlowFuse : extra);
            return float.IsNaN(r) || r < 0f ? 0f
                : (r > FlowFuse ? FlowFuse : r);
        }

        // ===== tryb testowy =====

        /// <summary>Tryb testowy: PrzeplywTestV1 (domyślnie 11); zły wpis = domyślny,
        /// sufit FlowFuse.</summary>
        internal static float TestFlow(float v) {
            return float.IsNaN(v) || float.IsInfinity(v) || v < 0f
                ? DefaultTest : (v > FlowFuse ? FlowFuse : v);
        }

        /// <summary>Normalny przepływ zostaje, gdy jest wyższy; tryb testowy nigdy go
        /// nie ucina. Wyłączone PrzeplywTestWlaczonyV1 = przepływ bez zmian.</summary>
        internal static float WithTestMode(float flow, bool testMode, float testFlow) {
            return WithTestMode(flow, testMode, testFlow, true);
        }

        internal static float WithTestMode(float flow, bool testMode, float testFlow, bool testFlowOn) {
            if (!testMode || !testFlowOn) return flow;
            float t = TestFlow(testFlow);
            // Test flow acts as a floor: flow 2 rises to 11, flow 20 stays 20, and a NaN flow
            // becomes the test value.
            return float.IsNaN(flow) || flow < t ? t : flow;
        }

        internal static float ClampDt(float dt) {
            // A zero, negative or NaN dt gives 0, which yields no allowance and no meditation
            // change.
            return float.IsNaN(dt) || dt <= 0f ? 0f
                : (dt > MaxDt ? MaxDt : dt);
        }

        // ===== SELF-TEST =====

        /// <summary>Samotest licznika medytacji: buff po wstaniu, etapy, Y/s addytywnie.</summary>
        internal static bool MeditationTimerSelfTest() {
            var s = new MeditationTimerState();
            // 320 steps of 0.25 s make 80 s seated. The test expects no buff while seated and peak
            // stage 2. It then expects a buff on the first standing step, with stage 2's add and
            // remaining time, and less remaining time on the next step.
            for (int i = 0; i < 320; i++) s.Step(0.25f, true, false, 40f, 5f, 5f);
            bool dec1 = !s.Active && s.PeakStage == 2;
            bool dec2 = s.Step(0.25f, false, false, 40f, 5f, 5f) && s.Active
                && Math.Abs(s.AddYps - MeditationStageRules.FlowAdd(2, 5f)) < 0.0001f
                && Math.Abs(s.Remaining - MeditationStageRules.BuffSeconds(2, 5f)) < 0.01f;
            s.Step(0.25f, false, false, 40f, 5f, 5f);
            bool dec3 = s.Active && s.Remaining < MeditationStageRules.BuffSeconds(2, 5f);
            // A buff set by hand must keep its 10 s while seated and lose exactly 0.25 s per
            // standing step.
            var blk = new MeditationTimerState { AddYps = 2f, Remaining = 10f };
            blk.Step(0.25f, true, false, 30f, 10f, 10f);
            bool ex1 = Math.Abs(blk.Remaining - 10f) < 0.001f;
            blk.Step(0.25f, false, false, 30f, 10f, 10f);
            bool ex2 = Math.Abs(blk.Remaining - 9.75f) < 0.001f;
            var short1 = new MeditationTimerState();
            // Sitting 25 s must give no buff on standing; sitting 32 s (128 steps) must give 0.25
            // Y/s for about 32 s.
            for (int i = 0; i < 100; i++) short1.Step(0.25f, true, false, 40f, 5f, 5f);
            bool noBuff = !short1.Step(0.25f, false, false, 40f, 5f, 5f) && !short1.Active;
            var stack = new MeditationTimerState();
            for (int i = 0; i < 128; i++) stack.Step(0.25f, true, false, 40f, 5f, 5f);
            bool stackOk = stack.Step(0.25f, false, false, 40f, 5f, 5f)
                && Math.Abs(stack.AddYps - 0.25f) < 0.0001f && Math.Abs(stack.Remaining - 32f) < 0.3f;
            string w;
            return dec1 && dec2 && dec3 && ex1 && ex2 && noBuff && stackOk
                && WithMeditationAdditive(2f, true, 2.5f) == 4.5f
                && WithMeditationAdditive(2f, false, 2.5f) == 2f
                && MeditationStageRules.SelfTest(out w);
        }

        /// <summary>Szybki test przepływu.</summary>
        internal static bool SmokeFlow() {
            string w;
            bool repaired;
            // NormalizeScope must return 2..5 unchanged and report no repair.
            return SelfTest(out w)
                && MagiaEnergyRules.NormalizeScope(2, out repaired) == 2 && !repaired
                && MagiaEnergyRules.NormalizeScope(3, out repaired) == 3 && !repaired
                && MagiaEnergyRules.NormalizeScope(4, out repaired) == 4 && !repaired
                && MagiaEnergyRules.NormalizeScope(5, out repaired) == 5 && !repaired
                && BaseFlow(0, DefaultBase, Steps(DefaultSteps)) == 1f
                && BaseFlow(1, DefaultBase, Steps(DefaultSteps)) == 3f
                && BaseFlow(63, 1f, Steps(DefaultSteps)) == 17f
                && BaseFlow(127, 1f, Steps(DefaultSteps)) == 17f; // siódmy boss nie dodaje przepływu
        }

        /// <summary>Szybki test medytacji: narastanie, przerwanie i szczyt.</summary>
        internal static bool SmokeMeditation() {
            var long1 = new MeditationState();
            // 120 steps of 0.2 s make 24 s, past the 20 s ramp, so the level must reach 1; 50
            // steps make 10 s and give 0.5. After the interruption, the next seated step must keep
            // Blocked set and lower the level.
            for (int i = 0; i < 120; i++) long1.Step(0.2f, true, false, 20f, 30f);
            float sit1 = long1.Level;
            long1.Step(0.25f, true, true, 20f, 30f);
            long1.Step(0.25f, true, false, 20f, 30f);
            var long2 = new MeditationState();
            for (int i = 0; i < 50; i++) long2.Step(0.2f, true, false, 20f, 30f);
            return sit1 == 1f && Math.Abs(long2.Level - 0.5f) < 0.001f
                && WithMeditation(2f, 0f, 5f) == 2f
                && WithMeditation(2f, sit1, 5f) == 5f
                && long1.Blocked && long1.Level < sit1;
        }

        /// <summary>Samotest flow-only: przepływ, wolny przepływ, więź, medytacja, obciążenia.</summary>
        internal static bool SelfTest(out string detail) {
            detail = null;
            string why = null;
            int n = 0;
            // domyślne 0.40.504
            n++;
            float[] d = Steps(DefaultSteps);
            if (d.Length != Bosses || d[0] != 2f || d[1] != 2f || d[2] != 3f || d[3] != 3f || d[4] != 3f || d[5] != 3f || d[6] != 0f) {
                if (why == null) why = "kroki domyślne 2,2,3,3,3,3,0";
            }
            n++;
            if (BaseFlow(0, DefaultBase, d) != 1f || BaseFlow(1, DefaultBase, d) != 3f || BaseFlow(3, DefaultBase, d) != 5f
                || BaseFlow(7, DefaultBase, d) != 8f || BaseFlow(15, DefaultBase, d) != 11f || BaseFlow(31, DefaultBase, d) != 14f 
                || BaseFlow(63, DefaultBase, d) != 17f || BaseFlow(127, DefaultBase, d) != 17f) {
                if (why == null) why = "przepływ 0.40.504: 1 bez trofeów, 3 po Eikthyrze, 5/8/11/14, 17 po Królowej (maska 63), Fader nic (maska 127 = 17)";
            }
            // Parser input with a bad entry, an empty one, a negative and a missing seventh value.
            float[] c = Steps("1,2.5,x,,-4,3");
            n++;
            if (c[0] != 1f || c[1] != 2.5f || c[2] != 3f || c[3] != 3f || c[4] != 0f || c[5] != 3f || c[6] != 0f) {
                if (why == null) why = "parser: zły wpis = domyślny, ujemny = 0";
            }
            n++;
            if (MigrateSteps(OldSteps) != DefaultSteps
                || MigrateSteps(" 1, 0,0,0,0,0,0") != DefaultSteps
                || MigrateSteps(OldStepsV2) != DefaultSteps
                || MigrateSteps("1,0,0,0,0,0,1") != "1,0,0,0,0,0,1"
                || MigrateSteps(DefaultSteps) != DefaultSteps
                || MigrateSteps(null) != null) {
                if (why == null) why = "migracja 0.40.504: tylko dokładnie dawne domyślne kroki (1,0,0,0,0,0,0 i 1,3,4,5,5,6,7)";
            }
            n++;
            // With c, mask 127 gives base 1 + 1 + 2.5 + 3 + 3 + 0 + 3 + 0 = 13.5, and a base of
            // 5000 must be clamped to FlowFuse.
            if (BaseFlow(127, DefaultBase, c) != 13.5f || BaseFlow(0, float.NaN, d) != DefaultBase
                || BaseFlow(1, 5000f, d) != FlowFuse) {
                if (why == null) why = "baza NaN = domyślna, bezpiecznik";
            }
            // medytacja: poziom 0 = baza, 1 = szczyt; krok czasu przycięty do 0,25 s
            n++;
            if (WithMeditation(2f, 0f, 5f) != 2f || WithMeditation(2f, 1f, 5f) != 5f
                || WithMeditation(2f, 0.5f, 5f) != 3.5f || WithMeditation(7f, 1f, 5f) != 7f
                || Math.Abs(MeditationRules.Level(0f, true, 0.2f, 20f, 30f) - 0.01f) > 1e-6f
                || Math.Abs(MeditationRules.Level(0f, true, 0.5f, 20f, 30f) - 0.0125f) > 1e-6f
                || MeditationRules.Level(1f, false, 0.25f, 20f, 30f) >= 1f) {
                if (why == null) why = "medytacja: poziom 0 = baza, szczyt 5, rozpęd 20 s (krok czasu ponad 0,25 s jest przycięty do 0,25 s)";
            }
            // licznik medytacji: buff po wstaniu, etapy, Y/s addytywnie
            n++;
            if (!MeditationTimerSelfTest() && why == null) {
                why = "medytacja 685: buff po wstaniu, etapy 40 s, addytywny Y/s";
            }
            n++;
            if (WithBoost(2f, 0f) != 2f || WithBoost(2f, 1f) != 3f || WithBoost(2f, float.NaN) != 2f
                || WithBoost(999.5f, 5f) != FlowFuse
                || BoostRules.Extra(1f, 6f, 1f) != 1f || BoostRules.Extra(6f, 6f, 1f) != 0f
                || BoostRules.Until(10f, 5f) != 15f) {
                if (why == null) why = "boost po anulowaniu: +1 Y/s przez 5 s";
            }
            // tryb testowy: 11 Y/s, nigdy mniej niż normalny; wyłączony = przepływ bez zmian
            n++;
            if (WithTestMode(2f, false, DefaultTest) != 2f
                || WithTestMode(2f, true, DefaultTest) != DefaultTest
                || WithTestMode(20f, true, DefaultTest) != 20f
                || WithTestMode(2f, true, float.NaN) != DefaultTest
                || WithTestMode(2f, true, DefaultTest, false) != 2f
                || WithTestMode(20f, true, DefaultTest, false) != 20f) {
                if (why == null) why = "tryb testowy: 11 Y/s, nigdy mniej niż normalny; PrzeplywTestWlaczonyV1=false = bit w bit bez podłogi";
            }
            // wolny przepływ: przepływ − obciążenie, nie mniej niż zero
            n++;
            if (Free(2f, 0.5f) != 1.5f || Free(1f, 3f) != 0f || Free(float.NaN, 1f) != 0f) {
                if (why == null) why = "wolny przepływ";
            }
            var ledger = new EnergyLedgerState();
            ledger.Begin(0.0, 0.1f, 2f, 0f);
            n++;
            // Flow 2 over 0.1 s gives 0.2 Y; a second grant in the same frame must be 0.
            if (Math.Abs(ledger.Grant("a", 5f, 0f) - 0.2f) > 0.000001f || ledger.Grant("a", 5f, 0f) != 0f) {
                if (why == null) why = "księga: jedna kwota na klatkę";
            }
            // A new frame key refills the allowance. Newcomer b must take ownership, and a,
            // refreshed only 0.1 s earlier, must be refused.
            ledger.Begin(0.10000000149011612, 0.1f, 2f, 0f);
            if (ledger.Grant("b", 5f, 0.1f) <= 0f || ledger.Grant("a", 5f, 0.1f) != 0f) {
                if (why == null) why = "księga: ostatnio rozpoczęty wypiera starszego";
            }
            // On success, detail stays null here, unlike the other self-tests, which report a
            // count.
            detail = why;
            return why == null;
        }
    }
}
