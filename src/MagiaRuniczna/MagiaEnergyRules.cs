/*
 * Collects the pure arithmetic behind eitr spending and the Y charge bar, working only on plain
 * numbers so each rule can be checked without the game. A scope read from settings passes through
 * NormalizeScope, which rejects anything outside 0..ScopeMax, and then through EffectiveScope,
 * which folds 2–4 into 5. The bar helpers are split into fraction, visibility and placement.
 * Afford, CanTake and Drain decide how much of a cost is covered and what gets paid. SelfTest
 * compares Afford and Drain with their Legacy copies over grids of inputs, then checks fixed cases
 * for scopes, the bar, CanTake, EnergyLoadState and EnergyBurdens, keeping only the first
 * mismatch.
 */
using System;

namespace MagiaRuniczna
{
    // 0.40.218 – czyste reguły eitru. Bez Unity ani gry: zwykłe typy i porównania,
    // sprawdzane samotestem (SelfTest, SmokeBar).
    internal static class MagiaEnergyRules
    {
        internal const string ScopeKey = "EnergiaZakresV1";
        internal const int ScopeEitr = 0;          // oryginalny (także brak wpisu)
        internal const int ScopeMax = 6;           // 0.40.291: najwyższe implementowane (pełny tryb Y)
        /// <summary>
        /// The margin is subtracted in CanTake and HaveArg and added in Afford. In CanTake, exactly
        /// 10 eitr for 10 Y at rate 1 passes, while 9.98 does not.
        /// </summary>
        internal const float HaveMargin = 0.01f;   // pokrycie 0,99–1,00 Y przechodzi jak oryginał

        // 0.40.179 bezpiecznik ładowania
        internal const float LoadFuse = 1000f;

        // 0.40.220 – pasek naładowania jako czysta logika (Unity i odczyty gry zostają po stronie magia/src)
        internal const int ScopeBar = 1;        // 0.40.224: pasek Y pod paskiem eitru
        internal const int ScopeImplemented = 6;   // 0.40.291

        // 0.40.225 – ulepszenie przepływu jako czysta logika; adapter i UI w src
        internal const int ScopeFlow = 2;

        // 0.40.237 – Y nasycające jako czysta logika; wydatek i wejścia w src
        internal const int ScopeSat = 3;

        // 0.40.276 – rejestr obciążeń sekundowych jako czysta logika
        internal const int ScopeBurden = 4;

        // 0.40.280 – próg Y sekundowy; adapter i wybór wartości w src/
        internal const int ScopeThreshold = 5;

        // 0.40.291 – pełny tryb Y
        internal const int ScopeDefault = 6;   // 0.40.332: nowa instalacja od razu w pełnym trybie
        internal const float BarHeight = 6f;

        // 0.40.220 – odstęp 2 px pod paskiem eitru
        internal const float BarGap = 2f;

        // 0.40.224 – odczyt zakresu: 0..ScopeMax przyjęte, reszta odrzucona i osiada na 0
        internal static int NormalizeScope(int raw, out bool rejected)
        {
            // Example: 7 or −3 is rejected and becomes 0, while 6 is kept and not flagged. The out
            // flag lets callers tell a real 0 from a rejected value.
            rejected = raw < 0 || raw > ScopeMax;
            return rejected ? ScopeEitr : raw;
        }

        // 0.40.241 – zakres efektywny: 0, 1 oraz 5 i wyżej bez zmian, 2–4 liczone jak 5
        internal static int EffectiveScope(int normalized)
        {
            // Example: 3 becomes 5, 1 stays 1 and 6 stays 6. Negative inputs also fall in the
            // first test and pass through unchanged.
            if (normalized < 2 || normalized >= 5) { return normalized; }
            return 5;
        }

        internal static bool EffectiveScopeSelfTest()
        {
            return EffectiveScope(0) == 0
                && EffectiveScope(1) == 1
                && EffectiveScope(2) == 5
                && EffectiveScope(3) == 5
                && EffectiveScope(4) == 5
                && EffectiveScope(5) == 5
                && EffectiveScope(6) == 6;
        }

        // 0.40.220 – jedyne źródło wysokości paska (ułamek 0..1)
        internal static float BarFraction(float avail, float cap)
        {
            // Zero, negative or infinite capacity and NaN supply all give 0. A NaN capacity passes
            // this test, but it makes frac NaN, which is caught below.
            if (cap <= 0f || float.IsInfinity(cap) || float.IsNaN(avail)) { return 0f; }
            float frac = avail / cap;
            if (float.IsNaN(frac)) { return 0f; }
            // Clamped to 0..1: 25/100 gives 0.25, 500/100 gives 1 and −5/100 gives 0. Infinite
            // supply divides to infinity and clamps to 1.
            return frac < 0f ? 0f : (frac > 1f ? 1f : frac);
        }

        // 0.40.220 – widać po animatorze (1 widać, 0 ukryty, inna wartość = widać, gdy zapas < pojemność);
        // przy otwartej dużej mapie widać, gdy pojemność dodatnia
        internal static bool BarShow(int vis, float avail, float cap)
        {
            // Overload for callers that do not track the large map; it behaves as if the map is
            // closed.
            return BarShow(vis, avail, cap, false);
        }
        internal static bool BarShow(int vis, float avail, float cap, bool largeMapOpen)
        {
            // An open large map overrides the animator value entirely.
            if (largeMapOpen) { return cap > 0f; }
            if (vis >= 1) { return true; }
            if (vis == 0) { return false; }
            // Unknown animator values show the bar only while it is not full: 50 of 100 shows,
            // while 100 of 100 or zero capacity hides it.
            return cap > 0f && avail < cap;
        }

        // 0.40.220 – pozycja w przestrzeni GUI (IMGUI, y rośnie w dół): lewa krawędź, odstęp 2 px
        // pod dolną krawędzią paska eitru; zła szerokość lub pozycja = nie rysuj (w = 0)
        internal static bool BarPlace(float left, float width, float bottomGuiY, out float x, out float y, out float w, out float h)
        {
            x = left;
            // GUI y grows downward, so adding the gap places the bar below the eitr bar: a bottom
            // of 700 gives y 702, with height 6.
            y = bottomGuiY + BarGap;
            w = width;
            h = BarHeight;
            // x, y and h are filled before this test, so callers always get defined values, and
            // only w is zeroed on failure. The !(width > 0) form also rejects a NaN width.
            if (!(width > 0f) || float.IsInfinity(width) || float.IsNaN(left) || float.IsInfinity(left)
                || float.IsNaN(bottomGuiY) || float.IsInfinity(bottomGuiY))
            {
                w = 0f;
                return false;
            }
            return true;
        }

        // Czy masz tyle, by zapłacić za chciane Y (want = ile Y chcesz wydać, rate = eitr na 1 Y).
        // want ≤ 0 lub NaN nie przechodzi
        internal static bool CanTake(float haveEitr, float want, float rate)
        {
            // Written as !(want > 0f) so that NaN, zero and negative wants all fail.
            if (!(want > 0f)) { return false; }
            // The cost in eitr is want × rate, and the margin lets a tiny shortfall through.
            // Example: have 10, want 10, rate 1 gives 10 > 9.99 and passes; at rate 2 it is 10 >
            // 19.99 and fails.
            return haveEitr > want * rate - HaveMargin;
        }

        // Zapas pomniejszony o margines
        internal static float HaveArg(float y) { return y - HaveMargin; }

        // Net eitru Y/s
        internal static float Net(float flow, float burden) { return flow - burden; }

        // ─────────────────────────────────────────────────────────────────────────────
        // 0.40.218: dzisiejsza arytmetyka zamknięta w funkcje nad zwykłymi liczbami.
        //   Afford: −1 poniżej kosztu podstawowego, inaczej pokrycie 0..1.
        //   Drain:  pokrycie 0..1 i zapłata w Y, wasFull z histerezą (resumeSeconds).
        internal static float Afford(float haveEitr, float rate, float baseY, float perCharge)
        {
            if (rate <= 0f) { return 1f; }
            // Converts eitr to Y and adds the margin. A rate of 0 or below has already returned 1
            // as free.
            float have = haveEitr / rate + HaveMargin;
            // Example: 50 eitr at rate 2 is 25.01 Y, which is below a base of 40, so the result is
            // −1.
            if (have < baseY) { return -1f; }
            // Once the base is affordable, a perCharge of zero or less counts as fully covered.
            if (perCharge <= 0f) { return 1f; }
            // Coverage of the per-charge part after the base is paid. Example: 100 eitr, rate 1,
            // base 40 and perCharge 100 give (100.01 − 40)/100 ≈ 0.6.
            float frac = (have - baseY) / perCharge;
            if (frac < 0f) { return 0f; }
            return frac > 1f ? 1f : frac;
        }
        internal static float Drain(float ratePerSec, float dt, float rate, float haveEitr,
            float resumeSeconds, ref bool wasFull, out float pay)
        {
            pay = 0f;
            // drainPerSec is the Y cost of this step and eitrRate is its price in eitr. pay is
            // always reported in Y.
            float drainPerSec = ratePerSec * dt;
            float eitrRate = drainPerSec * rate;
            float ret = 1f;
            // Tiny burdens and tiny eitr prices both count as free: coverage is 1, pay is 0 and
            // wasFull is untouched.
            if (ratePerSec <= 0.0001f)
            {
                ret = 1f; // bez zużycia: wasFull bez zmian, zapłata 0
            }
            else if (eitrRate <= 0.0001f)
            {
                ret = 1f;
            }
            else if (haveEitr >= eitrRate - 0.001f)
            {
                // Reached when the supply covers this step within 0.001. resumeEitr is the eitr
                // for resumeSeconds of burden; while wasFull is false, full payment returns only
                // once the supply reaches it minus the margin. Example: 15 Y/s, resume 2 and rate
                // 0.5 give 15 eitr.
                float resumeEitr = ratePerSec * resumeSeconds * rate;
                // While recovering (wasFull false) and still below the resume amount, at most one
                // step's cost is spent without switching back to full mode.
                if (!wasFull && haveEitr < resumeEitr - HaveMargin)
                {
                    // Example: 15 Y/s, dt 1, rate 0.5, 10 eitr and wasFull false. The 7.5 eitr
                    // cost is affordable but 10 is below 14.99, so coverage clamps to 1, pay =
                    // min(20, 15) = 15 Y, and wasFull stays false.
                    ret = Clamp01(haveEitr / System.Math.Max(0.0001f, eitrRate));
                    float cov0 = haveEitr / rate;  // ten sam skracany koszt co rzeczywiste zużycie
                    if (cov0 > 0.0001f) { pay = System.Math.Min(cov0, drainPerSec); }
                }
                else
                {
                    // Full payment for the step; wasFull becomes or stays true.
                    pay = drainPerSec;
                    ret = 1f;
                    wasFull = true;
                }
            }
            else
            {
                // Short of one step: pay what the supply buys, in Y. Example: 5 eitr at rate 0.5
                // pays 10 Y of 15, for coverage ≈ 0.67.
                float cov = haveEitr / rate;
                if (cov > 0.0001f) { pay = cov; }
                ret = Clamp01(cov / System.Math.Max(0.0001f, drainPerSec));
                // Full mode is dropped only when coverage falls to about zero, so a partial step
                // leaves wasFull as it was.
                if (ret <= 0.0001f) { wasFull = false; }
            }
            return ret;
        }
        internal static float Clamp01(float v) { return v < 0f ? 0f : (v > 1f ? 1f : v); }

        // 0.40.219: dawna postać Afford i Drain, tylko do porównania w SelfTest
        private static float LegacyAfford(float getEitr, float rate, float b, float c)
        {
            // Same steps as Afford in the same order, so SelfTest can demand exact float equality.
            if (rate <= 0f) { return 1f; }
            float have = getEitr / rate + HaveMargin;
            if (have < b) { return -1f; }
            if (c <= 0f) { return 1f; }
            return Clamp01((have - b) / c);
        }
        private static float LegacyUruz(float drainPerSec, float dt, float eitrRate, float have,
            float resume, ref bool wasFull, out float pay)
        {
            // Same branch structure as Drain under other names. SelfTest requires identical
            // coverage, pay and wasFull from both.
            pay = 0f;
            float total = drainPerSec * dt;
            float total2 = total * eitrRate;
            float covUruz = 1f;
            if (drainPerSec <= 0.0001f)
            {
                covUruz = 1f;
            }
            else if (total2 <= 0.0001f)
            {
                covUruz = 1f;
            }
            else if (have >= total2 - 0.001f)
            {
                float resumeEitr = drainPerSec * resume * eitrRate;
                if (!wasFull && have < resumeEitr - HaveMargin)
                {
                    covUruz = Clamp01(have / System.Math.Max(0.0001f, total2));
                    float cov1 = have / eitrRate;
                    if (cov1 > 0.0001f) { pay = System.Math.Min(cov1, total); }
                }
                else
                {
                    pay = total;
                    covUruz = 1f;
                    wasFull = true;
                }
            }
            else
            {
                float cov2 = have / eitrRate;
                if (cov2 > 0.0001f) { pay = cov2; }
                covUruz = Clamp01(cov2 / System.Math.Max(0.0001f, total));
                if (covUruz <= 0.0001f) { wasFull = false; }
            }
            return covUruz;
        }

        // 0.40.220 – samosprawdzenie paska i zakresów
        internal static bool SmokeBar()
        {
            bool rejected;
            float x, y, w, h;
            // The && chain stops at the first failing condition. x, y, w, h and rejected are
            // reused across the calls.
            return BarFraction(25f, 100f) == 0.25f
                && BarFraction(5f, 0f) == 0f
                && BarFraction(float.NaN, 100f) == 0f
                && BarFraction(500f, 100f) == 1f
                && BarShow(1, 100f, 100f) && !BarShow(0, 0f, 100f) && BarShow(-1, 1f, 100f)
                && BarPlace(10f, 192f, 100f, out x, out y, out w, out h) && y == 102f && h == 6f
                && !BarPlace(10f, 0f, 100f, out x, out y, out w, out h)
                // 0.40.224: reguła odczytu zakresu
                && NormalizeScope(1, out rejected) == 1 && !rejected
                && NormalizeScope(0, out rejected) == 0 && !rejected
                && NormalizeScope(2, out rejected) == 2 && !rejected
                && NormalizeScope(3, out rejected) == 3 && !rejected
                && NormalizeScope(4, out rejected) == 4 && !rejected
                && NormalizeScope(5, out rejected) == 5 && !rejected
                && NormalizeScope(6, out rejected) == 6 && !rejected
                && NormalizeScope(7, out rejected) == 0 && rejected;
        }

        // Zwraca w det tekst pierwszej różnicy (albo podsumowanie); true, gdy wszystko się zgadza.
        internal static bool SelfTest(out string det)
        {
            // checks counts every comparison, and first keeps only the earliest mismatch so later
            // failures do not overwrite it.
            int checks = 0;
            string first = null;
            // Afford: nowa postać porównana z dawną
            float[] haves = { 0.0f, 0.5f, 9.99f, 10f, 25f, 60f, 140f, 600f };
            float[] rates = { 0f, 1f, 2f };
            float[] bases = { 0f, 10f, 40f };
            float[] perC = { 0f, 30f, 100f };
            // 8 × 3 × 3 × 3 = 216 Afford cases, each compared with an exact != against
            // LegacyAfford.
            for (int hi = 0; hi < haves.Length; hi++)
            {
                for (int ri = 0; ri < rates.Length; ri++)
                {
                    for (int bi = 0; bi < bases.Length; bi++)
                    {
                        for (int pi = 0; pi < perC.Length; pi++)
                        {
                            checks++;
                            float a = Afford(haves[hi], rates[ri], bases[bi], perC[pi]);
                            float b = LegacyAfford(haves[hi], rates[ri], bases[bi], perC[pi]);
                            if (a != b && first == null)
                            {
                                first = "Afford(" + haves[hi] + ", " + rates[ri] + ", " + bases[bi] + ", " + perC[pi]
                                    + ") = " + a + " zamiast " + b;
                            }
                        }
                    }
                }
            }
            checks++;
            // 100 eitr, rate 1, base 40 and perCharge 100 give 0.6001, which is within the 0.0002
            // tolerance of 0.6.
            if (Math.Abs(Afford(100f, 1f, 40f, 100f) - 0.6f) > 0.0002f && first == null)
            {
                first = "Afford 100/1/40/100 powinno dać ok. 0,6";
            }
            checks++;
            if (Afford(5f, 1f, 40f, 100f) != -1f && first == null) { first = "Afford poniżej kosztu podstawowego powinno dać −1"; }
            checks++;
            if (Afford(9999f, 1f, 40f, 100f) != 1f && first == null) { first = "Afford z dużym zapasem powinno dać 1"; }
            checks++;
            if (Afford(50f, 2f, 40f, 100f) != -1f && first == null) { first = "Afford przy skali 2: 50 eitru = 25 Y < 40 → −1"; }
            checks++;
            if (Math.Abs(HaveArg(50f) - 49.99f) > 0.00001f && first == null) { first = "HaveArg(50) powinno dać 49,99"; }
            checks++;
            if (HaveArg(0f) != -0.01f && first == null) { first = "HaveArg(0) powinno dać −0,01"; }
            // Drain: nowa postać porównana z dawną, wasFull na starcie 0 i 1
            float[] drains = { 0f, 15f, 30f };
            float[] rates2 = { 0.02f, 0.5f };
            float[] dts = { 1f, 2f };
            float[] haves2 = { 0f, 0.1f, 1f, 5f, 29f, 60f, 600f };
            // 3 × 2 × 2 × 7 × 2 = 168 cases, each run once with wasFull starting false and once
            // with it true. Both functions receive the same arguments in the same positions and
            // must agree on coverage, pay and the updated flag.
            for (int di = 0; di < drains.Length; di++)
            {
                for (int ri = 0; ri < rates2.Length; ri++)
                {
                    for (int ti = 0; ti < dts.Length; ti++)
                    {
                        for (int hi = 0; hi < haves2.Length; hi++)
                        {
                            for (int wf = 0; wf < 2; wf++)
                            {
                                bool fullA = wf == 1;
                                bool fullB = wf == 1;
                                checks++;
                                float payA;
                                float covA = Drain(drains[di], rates2[ri], dts[ti], haves2[hi], 2f, ref fullA, out payA);
                                float payB;
                                float covB = LegacyUruz(drains[di], rates2[ri], dts[ti], haves2[hi], 2f, ref fullB, out payB);
                                if (covA != covB || payA != payB || fullA != fullB)
                                {
                                    if (first == null)
                                    {
                                        first = "Drain(" + drains[di] + ", " + rates2[ri] + ", " + dts[ti]
                                            + ", " + haves2[hi] + ", wasFull " + (wf == 1)
                                            + ") = " + covA + "/" + payA + " zamiast " + covB + "/" + payB;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            bool stFull = false;
            checks++;
            float postPay;
            // Zero supply against a real burden: coverage must be 0, nothing may be paid, and
            // wasFull must end false.
            if (Drain(15f, 0.5f, 1f, 0f, 2f, ref stFull, out postPay) != 0f || postPay != 0f || stFull)
            {
                if (first == null) { first = "Drain przy zapasie 0 powinno dać pokrycie 0 i zero do zapłaty"; }
            }
            bool bFull = false;
            checks++;
            float bPay;
            // A zero burden is free even with zero supply.
            if (Drain(0f, 0.5f, 1f, 0f, 2f, ref bFull, out bPay) != 1f || bPay != 0f)
            {
                if (first == null) { first = "Drain bez zużycia powinno dać pokrycie 1"; }
            }
            // 0.40.224: rejestr zakresów
            checks++;
            bool rj;
            // Each accepted scope must come back unchanged and not flagged; 7, −3 and 99 must be
            // flagged and mapped to 0.
            if (NormalizeScope(0, out rj) != ScopeEitr || rj) { if (first == null) { first = "zakres 0 powinien być przyjęty"; } }
            checks++;
            if (NormalizeScope(1, out rj) != 1 || rj) { if (first == null) { first = "zakres 1 (pasek Y) od 0.40.224 musi być przyjęty"; } }
            checks++;
            if (NormalizeScope(2, out rj) != ScopeFlow || rj) { if (first == null) { first = "zakres 2 (przepływ) od 0.40.225 musi być przyjęty"; } }
            checks++;
            if (NormalizeScope(3, out rj) != ScopeSat || rj) { if (first == null) { first = "zakres 3 (nasycanie) od 0.40.237 musi być przyjęty"; } }
            checks++;
            if (NormalizeScope(4, out rj) != ScopeBurden || rj) { if (first == null) { first = "zakres 4 (obciążenia) od 0.40.276 musi być przyjęty"; } }
            checks++;
            if (NormalizeScope(5, out rj) != ScopeThreshold || rj) { if (first == null) { first = "zakres 5 (poziom wirtualny) od 0.40.280 musi być przyjęty"; } }
            checks++;
            if (NormalizeScope(6, out rj) != ScopeDefault || rj) { if (first == null) { first = "zakres 6 (pełny tryb Y) od 0.40.291 musi być przyjęty"; } }
            checks++;
            if (NormalizeScope(7, out rj) != 0 || !rj) { if (first == null) { first = "zakres 7 nie istnieje: odrzucony (wraca 0)"; } }
            checks++;
            if (NormalizeScope(-3, out rj) != 0 || !rj) { if (first == null) { first = "zakres ujemny musi być odrzucony"; } }
            checks++;
            if (NormalizeScope(99, out rj) != 0 || !rj) { if (first == null) { first = "zakres spoza 0–6 musi być odrzucony"; } }
            checks++;
            if (BarFraction(50f, 100f) != 0.5f || BarFraction(0f, 100f) != 0f || BarFraction(100f, 100f) != 1f
                || BarFraction(250f, 100f) != 1f || BarFraction(-5f, 100f) != 0f)
            {
                if (first == null) { first = "BarFraction: 50/100 = 0,5, przycięcie do 0..1"; }
            }
            checks++;
            // BarFraction edge cases: NaN or infinite capacity gives 0, and infinite supply gives
            // 1.
            if (BarFraction(10f, 0f) != 0f || BarFraction(10f, -1f) != 0f || BarFraction(float.NaN, 100f) != 0f
                || BarFraction(10f, float.NaN) != 0f || BarFraction(10f, float.PositiveInfinity) != 0f
                || BarFraction(float.PositiveInfinity, 100f) != 1f)
            {
                if (first == null) { first = "BarFraction: pojemność ≤ 0, NaN i ∞ dają 0 (bez NaN w pasku)"; }
            }
            checks++;
            if (!BarShow(1, 100f, 100f) || BarShow(0, 0f, 100f) || !BarShow(-1, 50f, 100f)
                || BarShow(-1, 100f, 100f) || BarShow(-1, 0f, 0f))
            {
                if (first == null) { first = "BarShow: animator 1 = widać, 0 = ukryty, nieznany = widać tylko gdy zapas < pojemność"; }
            }
            checks++;
            if (!BarShow(0, 50f, 100f, true) || BarShow(0, 50f, 0f, true))
            {
                if (first == null) { first = "BarShow largeMap keeps Y"; }
            }
            checks++;
            float bx, by, bw, bh;
            if (!BarPlace(100f, 192f, 700f, out bx, out by, out bw, out bh) || bx != 100f || by != 702f
                || bw != 192f || bh != 6f || BarPlace(100f, 0f, 700f, out bx, out by, out bw, out bh)
                || BarPlace(100f, float.NaN, 700f, out bx, out by, out bw, out bh)
                || BarPlace(float.NaN, 192f, 700f, out bx, out by, out bw, out bh)
                || BarPlace(100f, 192f, float.PositiveInfinity, out bx, out by, out bw, out bh))
            {
                if (first == null) { first = "BarPlace: pod dolną krawędzią paska eitru (odstęp 2 px, wysokość 6 px), zła szerokość/NaN = nie rysuj"; }
            }

            // 0.40.220: CanTake, odporne na NaN/0/ujemne
            float[] havesTake = { 0f, 0.5f, 9.98f, 9.99f, 10f, 10.01f, 19.98f, 20f, 600f };
            float[] wants = { -5f, 0f, 0.001f, 10f, 20f, 100f };
            float[] rates0 = { 0f, 1f, 2f }; // eitr na 1 Y
            // 9 × 6 × 3 = 162 CanTake cases, checked against the same formula restated inline.
            for (int hi = 0; hi < havesTake.Length; hi++)
            {
                for (int wi = 0; wi < wants.Length; wi++)
                {
                    for (int ri = 0; ri < rates0.Length; ri++)
                    {
                        checks++;
                        bool got = CanTake(havesTake[hi], wants[wi], rates0[ri]);
                        // oczekiwane: want > 0 && have > want*rate − margines
                        bool exp = wants[wi] > 0f && havesTake[hi] > wants[wi] * rates0[ri] - HaveMargin;
                        if (got != exp && first == null)
                        {
                            first = "CanTake(" + havesTake[hi] + ", " + wants[wi] + ", " + rates0[ri]
                                + ") = " + got + " zamiast " + exp;
                        }
                    }
                }
            }
            checks++;
            if (CanTake(100f, float.NaN, 1f) && first == null) { first = "Take z NaN nie może przejść"; }
            checks++;
            if (CanTake(100f, 0f, 1f) && first == null) { first = "Take z want = 0 nic nie pobiera"; }
            checks++;
            if (!CanTake(10f, 10f, 1f) && first == null) { first = "Take: dokładnie tyle, ile trzeba (10 z 10) przechodzi dzięki marginesowi −0,01"; }
            checks++;
            if (CanTake(9.98f, 10f, 1f) && first == null) { first = "Take: 9,98 z 10 nie przechodzi"; }
            checks++;
            if (CanTake(10f, 10f, 2f) && first == null) { first = "Take przy skali 2: 10 eitru to 5 Y, nie stać na 10 Y"; }
            checks++;
            if (Net(11f, 3f) != 8f && first == null) { first = "Net(11, 3) powinno dać 8"; }

            // 0.40.277: ładowanie bez Unity
            EnergyLoadState el = new EnergyLoadState(float.NaN);
            checks++;
            // A NaN threshold means no threshold. Asking for 30 and then 100 from 100 available
            // gives 30 and then 70, because room is available minus Loaded.
            float elT1 = el.Tick(30f, 100f);
            float elT2 = el.Tick(100f, 100f);
            if (elT1 != 30f || elT2 != 70f || el.Loaded != 100f)
            {
                if (first == null)
                {
                    first = "ładowanie bez progu: 30 + 70 z zapasu 100, suma 100 (jest "
                        + elT1 + " + " + elT2 + " = " + el.Loaded + ")";
                }
            }
            EnergyLoadState el2 = new EnergyLoadState(50f);
            checks++;
            // Threshold 50: asking for 80 gives exactly 50 and sets Reached, after which Tick
            // gives 0.
            if (el2.Tick(80f, LoadFuse) != 50f || el2.Reached is false || el2.Tick(10f, 1000f) != 0f)
            {
                if (first == null) { first = "ładowanie do progu 50: ma stanąć na progu"; }
            }
            EnergyLoadState el3 = new EnergyLoadState(float.NaN);
            checks++;
            el3.Tick(40f, 100f);
            // Cancel returns 0, clears Loaded and closes the state, so a later Tick gives 0.
            if (el3.Cancel() != 0f || el3.Loaded != 0f || el3.Tick(10f, 100f) != 0f)
            {
                if (first == null) { first = "anulowanie ładowania w trybie Eitr nie zwraca niczego (nic nie zostało pobrane) i zeruje stan"; }
            }
            EnergyLoadState el4 = new EnergyLoadState(float.NaN);
            checks++;
            // Asking for 5000 with 5000 available is capped at LoadFuse, 1000.
            if (el4.Tick(5000f, 5000f) != LoadFuse || el4.Loaded != LoadFuse)
            {
                if (first == null) { first = "bezpiecznik ładowania 1000 Y"; }
            }

            // 0.40.276: rejestr obciążeń (nadpisanie, zwolnienie, suma)
            EnergyBurdens eb = new EnergyBurdens();
            checks++;
            // Sets a=3 and b=2, then a=4. The overwrite subtracts the old 3, leaving Total 6 with
            // two entries. Removing a then leaves 2, and removing an unknown id changes nothing.
            eb.Set("a", 3f, GraceMode.Decay);
            eb.Set("b", 2f, GraceMode.None);
            eb.Set("a", 4f, GraceMode.Decay); // nadpisanie nie dodaje
            if (eb.Total != 6f || eb.Count != 2)
            {
                if (first == null) { first = "obciążenia: a = 4 (nadpisane), b = 2, razem 6"; }
            }
            eb.Remove("a");
            checks++;
            if (eb.Total != 2f || eb.Count != 1)
            {
                if (first == null) { first = "obciążenia: po zwolnieniu a zostaje 2"; }
            }
            eb.Remove("brak");
            checks++;
            if (eb.Count != 1)
            {
                if (first == null) { first = "zwolnienie nieistniejącego uchwytu nic nie zmienia"; }
            }

            // det gets the first mismatch, or a fixed summary with the check count when every
            // check passes.
            det = first == null
                ? "adapter eitru 1:1 (" + checks + " porównań z dzisiejszą arytmetyką), zakres tylko 0"
                : first;
            return first == null;
        }
    }
}
