/*
 * Holds the arithmetic and Polish wording for form flow load: a base load per form number, tripled
 * Serpent costs, per-minute growth of load, and the status texts for the eitr and flow modes.
 * Rules549 is shared mutable state that BaseLoad reads, so flipping it changes both the loads
 * returned and what SelfTest expects. SelfTest runs every check in turn, counts them, and keeps
 * only the first failure message.
 */
using System;

namespace MagiaRuniczna
{
    // Czysta logika Formy Przepływu: obciążenie Y/s form, Serpent Form x3, wzrost i napisy.
    // Bez Unity/BepInEx: test kompilacji ładuje ten plik sam.
    internal static class AnsuzFlowFormRules
    {
        internal const float LandLoad = 2f;            // wilk/troll
        internal const float AirSeaLoad = 3f;          // wąż/smok/poszukiwacz/foka/bonemaw
        internal const float SerpentCostMul = 3f;      // Serpent Form 728: ×3

        internal const int SerpentForm = 2;            // AnsuzFlowTudzwawa.F.Serpent

        // Wzrost obciążenia: domyślne oczyszczenie 0,5 Y/min, Shift 1 Y/min; klient.
        internal const string GrowKey = "ObciazeniePrzemianyWzrostYnaMinuteV1";
        internal const string GrowShiftKey = "ObciazeniePrzemianyWzrostShiftYnaMinuteV1";
        internal const float DefGrowPerMin = 0.5f;
        internal const float DefGrowShiftPerMin = 1f;
        internal const float MaxGrowPerMin = 20f;

        // true = zasady 0.40.549: formy bez stałego obciążenia.
        internal static bool Rules549 = true;

        /// <summary>
        /// With Rules549 off, only forms 1 and 5 get LandLoad (2), and every other number,
        /// including ones outside 0–7, gets AirSeaLoad (3). With it on, every form returns 0.
        /// </summary>
        internal static float BaseLoad(int form)
        {
            if (!Rules549)
                return form == 1 || form == 5 ? LandLoad : AirSeaLoad;
            return 0f;
        }

        internal static bool IsSerpent(int form) { return form == SerpentForm; }

        internal static float SerpentScale(float v)
        {
            // Non-finite or non-positive costs become 0 instead of being multiplied: 15 gives 45,
            // and -1 gives 0.
            if (float.IsNaN(v) || float.IsInfinity(v) || v <= 0f) return 0f;
            return v * SerpentCostMul;
        }

        internal static float ScaleFormCost(int form, float v)
        {
            if (IsSerpent(form)) return SerpentScale(v);
            // Only SerpentForm (2) is tripled. Other forms pass the cost through, with NaN or
            // negative values clamped to 0.
            return float.IsNaN(v) || v < 0f ? 0f : v;
        }

        // Y/km przy równomiernym tempie rate Y/s: cost = rate / (speed m/s) * 1000.
        internal static float CostPerKm(float rateYs, float speedMs)
        {
            // A non-positive rate costs nothing. A speed at or below 0.01 m/s yields positive
            // infinity instead of dividing by a near-zero value. Example: 2 Y/s at 5 m/s gives
            // 2/5*1000 = 400 Y/km.
            if (float.IsNaN(rateYs) || rateYs <= 0f) return 0f;
            if (float.IsNaN(speedMs) || speedMs <= 0.01f) return float.PositiveInfinity;
            return (rateYs / speedMs) * 1000f;
        }

        internal static float CleanPerMin(float v, float def)
        {
            // A non-finite setting falls back to the given default. Finite settings are clamped
            // into 0..MaxGrowPerMin, so 25 becomes 20 and -1 becomes 0.
            if (float.IsNaN(v) || float.IsInfinity(v)) return def;
            return Math.Max(0f, Math.Min(MaxGrowPerMin, v));
        }

        // g rośnie o dt*perMin(/min), Shift: o dt*shiftPerMin(/min); <=0 = stoi.
        internal static float GrowStep(float g, float dt, bool shift, float perMin, float shiftPerMin)
        {
            // The bad start is reset before dt is checked, so even a rejected dt returns 0 rather
            // than the NaN or negative input.
            if (float.IsNaN(g) || g < 0f) g = 0f;
            if (float.IsNaN(dt) || dt <= 0f) return g;
            float rate = shift ? CleanPerMin(shiftPerMin, DefGrowShiftPerMin) : CleanPerMin(perMin, DefGrowPerMin);
            // Rates are per minute and dt is in seconds: 600 steps of 0.1 s at 0.5/min add
            // 60*0.5/60 = 0.5.
            return g + dt * rate / 60f;
        }

        internal static float Hold(bool formTime, float legacy, float baseLoad)
        {
            float c = formTime ? baseLoad : legacy;
            // Whichever value formTime selects, NaN or a non-positive value yields 0.
            return float.IsNaN(c) || c <= 0f ? 0f : c;
        }

        /// <summary>
        /// y false selects the eitr-exhausted wording and y true the insufficient-flow wording.
        /// SelfTest requires the true variants to contain przepływ and never eitr.
        /// </summary>
        internal static string Form(bool y)
        {
            return !y ? "Eitr się skończył. Znowu jesteś sobą." : "Za mało wolnego przepływu. Znowu jesteś sobą.";
        }

        internal static string Short(bool y)
        {
            return !y ? "koniec eitru" : "za mało przepływu";
        }

        internal static string Descent(bool y)
        {
            return !y ? "Ansuz: koniec eitru — opadanie…" : "Ansuz: za mało przepływu — opadanie…";
        }

        // 0.40.549: stale klucze obciazenia v2; wzrost 1/1,5 Y/min.
        internal const string Grow549Key = "ObciazeniePrzemianyWzrostYnaMinuteV2";
        internal const string GrowShift549Key = "ObciazeniePrzemianyWzrostShiftYnaMinuteV2";
        internal const float Def549GrowPerMin = 1f;
        internal const float Def549GrowShiftPerMin = 1.5f;

        // Samotest: zwraca false i opis przy pierwszej wpadce.
        internal static bool SelfTest(out string detail)
        {
            string bad = null;
            int n = 0;
            float[] samples = new[] { 8.75f, 25f, 2f, 3f, 1f, 0f, -1f, float.NaN };
            // Forms 0–7 are checked against eight sample old costs. In form time, Hold must return
            // BaseLoad and ignore the old cost, which makes 64 of the counted checks.
            for (int f = 0; f < 8; f++)
            {
                foreach (float old in samples)
                {
                    n++;
                    if (Hold(true, old, BaseLoad(f)) != BaseLoad(f) && bad == null)
                        bad = "czas formy: stała " + BaseLoad(f) + " niezależnie od dawnego kosztu " + old;
                }
            }

            // Expectations follow the current Rules549 flag, so the test holds in either mode.
            float land = Rules549 ? 0f : 2f;
            float air = Rules549 ? 0f : 3f;
            n++;
            if (BaseLoad(0) != air || BaseLoad(1) != land || BaseLoad(2) != air
                || BaseLoad(3) != air || BaseLoad(5) != land)
            {
                if (bad == null) bad = Rules549 ? "0.40.549: formy bez stałego obciążenia" :
                    "kruk/wąż/smok 3, wilk/troll 2";
            }
            n++;
            if (Math.Abs(Hold(true, 8.75f, BaseLoad(0) * 0.7f) - air * 0.7f) > 0.00001f && bad == null)
                bad = "więź Eihwaz ×0,7";

            float d = 0f, owca = 0f;
            // 600 steps of 0.1 s make one minute, so the plain track must reach 0.5 and the Shift
            // track 1.0. The extra calls confirm that a negative dt leaves the value alone and
            // that a NaN start counts as 0.
            for (int i = 0; i < 600; i++)
            {
                d = GrowStep(d, 0.1f, false, 0.5f, 1f);
                owca = GrowStep(owca, 0.1f, true, 0.5f, 1f);
            }
            n++;
            if (Math.Abs(d - 0.5f) > 0.001f || Math.Abs(owca - 1f) > 0.001f
                || GrowStep(1f, -1f, true, 1f, 1f) != 1f
                || GrowStep(float.NaN, 60f, false, 0.5f, 1f) != 0.5f)
            {
                if (bad == null) bad = "wzrost 0,5/min, z Shift 1/min";
            }
            n++;
            // Outside form time the legacy cost wins over the base of 3, and both 0 and NaN
            // collapse to 0.
            if (Hold(false, 8.75f, 3f) != 8.75f || Hold(false, 0f, 3f) != 0f
                || Hold(false, float.NaN, 3f) != 0f)
            {
                if (bad == null) bad = "bez czasu formy: koszt jak dotąd";
            }

            foreach (bool y in new[] { false, true })
            {
                string all = Form(y) + Short(y) + Descent(y);
                n++;
                if (y && all.IndexOf("eitr", StringComparison.OrdinalIgnoreCase) >= 0 && bad == null)
                    bad = "tryb przepływu: napis o eitrze";
                n++;
                if (y && all.IndexOf("przepływ", StringComparison.OrdinalIgnoreCase) < 0 && bad == null)
                    bad = "tryb przepływu: brak słowa przepływ";
                n++;
                if (!y && Form(y) != "Eitr się skończył. Znowu jesteś sobą." && bad == null)
                    bad = "tryb eitru: napis zmieniony";
            }

            n++;
            if (Math.Abs(SerpentScale(1f) - 3f) > 0.00001f || ScaleFormCost(SerpentForm, 15f) != 45f ||
                ScaleFormCost(0, 15f) != 15f)
            {
                if (bad == null) bad = "serpent728 ×3";
            }

            // Checks keep running after a failure. With none failing the count is 75.
            detail = bad ?? (n + " sprawdzeń OK");
            return bad == null;
        }
    }
}
