/*
 * Maps a meditation effect level to visual parameters such as rune orbit, sparks, light,
 * pentagram, ring, aura and book. Quant turns a 0..1 slider level into a step from 0 to 10, where
 * 0 means off, and Norm maps that step back to 0..1. Most curve functions then pass the normalized
 * n through N01, which clamps to 0..1 and turns NaN into 0, and interpolate linearly between a
 * floor and a ceiling. ShouldWrite throttles how often a changed step is written, and Smooth eases
 * a displayed value toward its target. SelfTest checks caps, monotonic growth and sample values,
 * and returns the label of the first failing check.
 */
using System;

namespace MagiaRuniczna
{
    /// <summary>
    /// v0.4.020: logika wizualna medytacji z selftestem.
    /// </summary>
    internal static class MeditationFxRules
    {
        internal const string OnKey = "MedytacjaWygladV1";
        internal const string ZdoName = "mr_med";

        /// <summary>v0.4.029: pentagram pod stopami: jasność 0..100% (z presetu).</summary>
        internal const string PentagramKey = "MedytacjaPentagramJasnoscV1";
        internal const float DefaultPentagramBright = 0.5f;

        /// <summary>v0.3.113: pierwotna grubość linii.</summary>
        internal const float PentagramLineWFracOld = 0.045f;
        /// <summary>v0.3.114: 4x cieńsza linia.</summary>
        internal const float PentagramLineWFrac = 0.01125f;

        /// <summary>
        /// Highest step Quant produces. Norm sends it to 1 and sends step 1 to 0, so the lowest
        /// active step draws with the minimum curves.
        /// </summary>
        internal const int MaxQ = 10;        // 0 = wyłączenie, wartość 1..10
        internal const float FxRange = 80f;  // poza tym zakresem FX sam znika
        internal const float LightNear = 30f;
        internal const int MaxParticles = 120;

        internal const int MaxOrbit = 8;
        internal const int MinOrbit = 2;

        /// <summary>v0.3.93: interwał zapisu ZDO (anty-spam, jak reszta magii)</summary>
        internal const float WriteGap = 0.5f;

        internal const float SparkLife = 1.8f;

        /// <summary>Górne limity przy presecie 10.</summary>
        internal const float LightRangeMax = 6f;
        internal const float LiftMax = 0.35f;

        internal const float ScanSeconds = 1f;

        /// <summary>v0.3.141: 0 = wył., 1..10 — poziom z suwaka.</summary>
        internal static int Quant(float level, bool active)
        {
            if (!active) return 0;
            // NaN and negative levels clamp to 0 and values above 1 clamp to 1 before scaling.
            float v = float.IsNaN(level) || level < 0f ? 0f : (level > 1f ? 1f : level);
            // Scaling by 9.999 instead of 10 keeps level 1 at step 10 rather than 11. For example,
            // 0.5 gives 1 + 4 = 5, 0.2 gives 1 + (int)1.9998 = 2, and 0.95 gives 1 + 9 = 10.
            int q = 1 + (int)(v * 9.999f);
            return q < 1 ? 1 : (q > MaxQ ? MaxQ : q);
        }

        internal static int Clamp(int q) { return q < 0 ? 0 : (q > MaxQ ? MaxQ : q); }

        /// <summary>v0.3.141: 0=off, 1..10 suwak → 0..1.</summary>
        internal static float Norm(int q)
        {
            q = Clamp(q);
            // Steps 0 and 1 both give 0, so off and the lowest step share the same curves. Step 4
            // gives 3/9 ≈ 0.333 and step 10 gives 1; out-of-range steps are clamped first.
            return q <= 1 ? 0f : (q - 1) / 9f;
        }

        /// <summary>Zapis ZDO jest anty-spamowany; wyjście z trybu (q=0) idzie od razu.</summary>
        internal static bool ShouldWrite(int shown, int q, float now, float lastWrite)
        {
            // An unchanged step never writes, and a drop to 0 writes at once. Any other change
            // waits until WriteGap has passed since lastWrite. For example, after a write at 0 a
            // change from 3 to 4 is held at 0.2 s and written at 0.6 s.
            if (q == shown) return false;
            if (q == 0) return true;
            return now - lastWrite >= WriteGap;
        }

        internal static float N01(float n)
        {
            return float.IsNaN(n) || n < 0f ? 0f : (n > 1f ? 1f : n);
        }

        /// <summary>v0.3.110: 2 runy przy 0%, 8 przy 100%.</summary>
        internal static int OrbitCount(float n)
        {
            // Math.Round rounds midpoints to even. So n=0.25 gives 1.5, which rounds to 2, for 4
            // runes, while n=0.5 gives 2 + 3 = 5.
            return MinOrbit + (int)Math.Round(N01(n) * (MaxOrbit - MinOrbit));
        }

        /// <summary>Bez śmiesznie małych run: zawsze widoczne minimum.</summary>
        internal static float OrbitAlpha(float n)
        {
            // The floor reuses LiftMax (0.35), so alpha runs from 0.35 to 1.0, and changing
            // LiftMax also shifts rune opacity.
            return LiftMax + 0.65f * N01(n);
        }

        /// <summary>Prędkość obrotu run rośnie z poziomem.</summary>
        internal static float OrbitSpeed(float n)
        {
            return 0.5f + 1.3f * N01(n);
        }

        /// <summary>v0.3.106: runy rozłożone równo na okręgu.</summary>
        internal static float OrbitAngle(float a, int index, int count)
        {
            // Spreads the runes evenly from phase a; e.g. 4 runes sit π/2 rad apart. A count of
            // zero or less returns 0 instead of dividing by it.
            return count <= 0 ? 0f : a + index * 6.2831855f / count; // 2pi/count
        }

        /// <summary>v0.3.95: runy nie są płasko, idą „lekką falą”.</summary>
        internal static float OrbitHeight(float t, int index)
        {
            // Height swings between 0.73 and 1.17 around 0.95. The per-index phase offset of 1.7
            // keeps neighbouring runes out of step.
            return 0.95f + 0.22f * (float)Math.Sin(t * 1.3f + index * 1.7f);
        }

        /// <summary>v0.3.108: iskry TEŻ linearnie z presetu — ale z plafonem MaxParticles</summary>
        internal static float SparkRate(float n)
        {
            // The rate runs from 6 to 30 per second.
            return 6f + 24f * N01(n); // 150 * 0.04
        }

        internal static float SparksAtOnce(float n)
        {
            // Approximates the steady number of live sparks as rate times lifetime; e.g. n=1 gives
            // 30 × 1.8 = 54, under MaxParticles.
            return SparkRate(n) * SparkLife;
        }

        internal static float LightRange(float n)
        {
            // Runs from 2 to 6, so it reaches LightRangeMax exactly at n=1.
            return 2f + 4f * N01(n);
        }

        internal static float LightIntensity(float n)
        {
            return 0.12f + 0.28f * N01(n);
        }

        /// <summary>v0.3.94: runy wyraźnie od ziemi, uniesienie rośnie z poziomem.</summary>
        internal static float Lift(float n)
        {
            // Runs from 0.05 at n=0 to exactly LiftMax at n=1.
            return 0.05f + (LiftMax - 0.05f) * N01(n);
        }

        internal static float GroundSize(float n)
        {
            return 1.2f + 1.4f * N01(n);
        }

        internal static float RingSize(float n)
        {
            return 0.4f + 0.7f * N01(n);
        }

        /// <summary>v0.4.029: jasność pentagramu 0..100%; NaN → domyślna.</summary>
        internal static float PentagramBright(float v)
        {
            // Unlike N01, NaN and infinities fall back to DefaultPentagramBright instead of 0.
            // Finite values clamp to 0..1.
            return float.IsNaN(v) || float.IsInfinity(v) ? DefaultPentagramBright : (v < 0f ? 0f : (v > 1f ? 1f : v));
        }

        /// <summary>v0.3.93: pentagram pod stopami; v0.4.045 domyślnie subtelniejszy.</summary>
        internal static float PentagramAlpha(float n, float bright)
        {
            // The level gives 0.18..0.46, which is then scaled by brightness. At the default 0.5
            // this is 0.09 at n=0 and 0.23 at n=1, and brightness 0 hides the pentagram.
            return (0.18f + 0.28f * N01(n)) * PentagramBright(bright);
        }

        /// <summary>v0.3.93: blask pierścienia rośnie z poziomem</summary>
        internal static float RingAlpha(float n)
        {
            return 0.06f + 0.4f * N01(n);
        }

        internal static float RingSpin(float n)
        {
            return 20f + 280f * N01(n);
        }

        /// <summary>v0.3.93: 0 do połowy zakresu, potem liniowo do 1.</summary>
        internal static float RingMix(float n)
        {
            // Stays at 0 up to n=0.5, then rises linearly to 1; e.g. n=0.75 gives 0.5.
            float u = (N01(n) - 0.5f) * 2f;
            return u < 0f ? 0f : u;
        }

        /// <summary>Aura wokół gracza zależy od poziomu (0..1).</summary>
        internal static float AuraSize(float n)
        {
            return 1.2f + 1.4f * N01(n);
        }

        /// <summary>Przezroczystość aury.</summary>
        internal static float AuraAlpha(float n)
        {
            return 0.04f + 0.12f * N01(n);
        }

        /// <summary>v0.3.108: cykl zmiany runy w książce skraca się z poziomem.</summary>
        internal static float BookCycleSeconds(float n)
        {
            // The cycle shortens from 1.2 s at n=0 to 0.5 s at n=1, and it stays positive, so the
            // division in BookRuneIndex is safe.
            return 1.2f - 0.7f * N01(n);
        }

        internal static int BookRuneIndex(float t, float n, int count)
        {
            if (count <= 0) return 0;
            // Negative time counts as 0, and the cycle index wraps by count. For example, t=3 with
            // n=0 gives floor(3 / 1.2) = 2. A count of zero or less returns 0 rather than taking a
            // modulo by zero.
            return (int)(Math.Floor(Math.Max(0f, t) / BookCycleSeconds(n)) % count);
        }

        internal static float BookGlow(float n, float t)
        {
            // A base of 0.15..0.7 is multiplied by a pulse of 0.85..1.15. At t=π/2 the sine is -1,
            // so the glow at n=1 is 0.595.
            return (0.15f + 0.55f * N01(n)) * (1f + 0.15f * (float)Math.Sin(t * 3f));
        }

        internal static bool InRange(float d)
        {
            // A NaN distance compares false, so it counts as out of range; FxRange itself is still
            // inside.
            return d <= FxRange;
        }

        internal static bool LightOn(float d)
        {
            return d <= LightNear;
        }

        /// <summary>Płynne dojście do celu: w górę 1/s, w dół 2.5/s; krok czasu do 0.25 s.</summary>
        internal static float Smooth(float cur, float target, float dt)
        {
            // dt is clamped to 0..0.25 s, so a long frame cannot jump far and a negative dt does
            // not move the value.
            float step = dt < 0f ? 0f : (dt > 0.25f ? 0.25f : dt);
            float rate = target > cur ? 1f : 2.5f;
            // Rises at 1/s and falls at 2.5/s. For example, 1 toward 0 with dt 0.1 gives 0.75, and
            // 0 toward 1 gives 0.1.
            float next = cur + (target > cur ? 1f : -1f) * rate * step;
            // The result is clamped to the target so it never overshoots. When target equals cur,
            // the falling branch runs and clamps straight back to target.
            if (target > cur)
                return next > target ? target : next;
            return next < target ? target : next;
        }

        internal static bool SelfTest(out string detail)
        {
            detail = "";

            // Each group stops at the first failed check with a short label in detail; when all
            // checks pass, the method returns true with detail empty.
            if (Quant(0f, true) != 1 || Quant(1f, true) != MaxQ || Quant(0.5f, false) != 0 ||
                Quant(float.NaN, true) != 1 || Quant(5f, true) != MaxQ || Quant(-1f, true) != 1)
            {
                detail = "Quant"; return false;
            }
            if (Quant(0.5f, true) != 5 || Quant(0.1f, true) != 1 || Quant(0.95f, true) != MaxQ ||
                Quant(0.2f, true) != 2)
            {
                detail = "Quant środek"; return false;
            }

            if (Norm(0) != 0f || Norm(1) != 0f || Norm(MaxQ) != 1f || Norm(99) != 1f || Norm(-3) != 0f)
            {
                detail = "Norm";
                return false;
            }

            // Sweeps n in steps of 0.01 and checks the hard caps. The i < 100 guard keeps the
            // neighbour m inside 0..1 for the growth checks.
            for (int i = 0; i <= 100; i++)
            {
                float n = i / 100f, m = (i + 1) / 100f;

                if (SparksAtOnce(n) > MaxParticles || OrbitCount(n) > MaxOrbit ||
                    OrbitCount(n) < MinOrbit || LightRange(n) > LightRangeMax ||
                    Lift(n) > LiftMax)
                {
                    detail = "limity n=" + n; return false;
                }

                // monotoniczność min->max
                if (i < 100 && (OrbitAlpha(m) < OrbitAlpha(n) || SparkRate(m) < SparkRate(n) ||
                    LightRange(m) < LightRange(n) || Lift(m) < Lift(n) ||
                    GroundSize(m) < GroundSize(n) || OrbitCount(m) < OrbitCount(n) ||
                    BookCycleSeconds(m) > BookCycleSeconds(n) ||
                    OrbitSpeed(m) < OrbitSpeed(n)))
                { detail = "monotonia n=" + n; return false; }
            }

            if (OrbitAlpha(1f) > 1f || BookGlow(1f, (float)Math.PI / 2f) > 0.8f ||
                AuraAlpha(1f) > 0.17f + 0.0001f || LightIntensity(1f) > 0.45f + 0.0001f ||
                RingAlpha(1f) > 0.47f + 0.0001f || N01(float.NaN) != 0f || N01(9f) != 1f)
            {
                detail = "górne limity"; return false;
            }
            if (OrbitCount(0f) != MinOrbit || OrbitCount(1f) != MaxOrbit ||
                OrbitCount(0.5f) != MinOrbit + (MaxOrbit - MinOrbit) / 2 ||
                SparkRate(0f) != 6f || SparkRate(1f) != 30f ||
                Math.Abs(BookCycleSeconds(0f) - 1.2f) > 0.0001f ||
                Math.Abs(BookCycleSeconds(1f) - 0.5f) > 0.0001f)
            {
                detail = "wartości skrajne"; return false;
            }

            // Smooth: w górę 1/s, w dół 2.5/s
            if (Math.Abs(Smooth(1f, 0f, 0.1f) - 0.75f) > 0.0001f ||
                Math.Abs(Smooth(0f, 1f, 0.1f) - 0.1f) > 0.0001f)
            {
                detail = "Smooth tempo"; return false;
            }

            if (PentagramBright(float.NaN) != DefaultPentagramBright ||
                PentagramBright(-1f) != 0f || PentagramBright(7f) != 1f ||
                Math.Abs(PentagramAlpha(1f, DefaultPentagramBright) - 0.23f) > 0.0001f ||
                Math.Abs(PentagramAlpha(0f, DefaultPentagramBright) - 0.09f) > 0.0001f ||
                Math.Abs(PentagramAlpha(1f, 1f) - 0.46f) > 0.0001f ||
                PentagramAlpha(0.5f, 0f) != 0f)
            {
                detail = "pentagram"; return false;
            }
            // Pins the current line width to exactly a quarter of the older width.
            if (Math.Abs(PentagramLineWFrac * 4f - PentagramLineWFracOld) > 1e-6f)
            {
                detail = "pentagram lineW 685"; return false;
            }

            // The ring curves get their own growth sweep, including RingMix with its flat first
            // half.
            for (int i = 0; i < 100; i++)
            {
                float n = i / 100f, m = (i + 1) / 100f;
                if (RingAlpha(m) < RingAlpha(n) || RingSpin(m) < RingSpin(n) ||
                    RingSize(m) < RingSize(n) || RingMix(m) < RingMix(n))
                { detail = "górny krąg monotonia " + n; return false; }
            }
            if (RingAlpha(0f) > 0.07f || RingAlpha(1f) < 0.45f ||
                RingAlpha(1f) > 0.47f || RingSpin(1f) < 10f * RingSpin(0f) / 2f ||
                RingMix(0f) != 0f || RingMix(0.5f) != 0f || RingMix(1f) != 1f ||
                RingSize(1f) > 1.1f + 0.0001f)
            {
                detail = "górny krąg wartości"; return false;
            }

            if (Clamp(-5) != 0 || Clamp(99) != MaxQ)
            {
                detail = "Clamp";
                return false;
            }
            // Covers an immediate drop to 0, no write for an unchanged step, a change held inside
            // WriteGap, and a change written after it.
            if (!ShouldWrite(3, 0, 0.1f, 0f) || ShouldWrite(3, 3, 9f, 0f) ||
                ShouldWrite(3, 4, 0.2f, 0f) || !ShouldWrite(3, 4, 0.6f, 0f))
            {
                detail = "ShouldWrite";
                return false;
            }
            if (!InRange(FxRange) || InRange(FxRange + 0.1f) || InRange(float.NaN) ||
                !LightOn(LightNear) || LightOn(LightNear + 0.1f))
            {
                detail = "zasięg";
                return false;
            }

            float a = Smooth(0f, 1f, 0.1f);
            if (a <= 0f || a >= 1f || Smooth(1f, 0f, 0.1f) >= 1f ||
                Smooth(0.01f, 0f, 1f) != 0f || Smooth(0.99f, 1f, 1f) != 1f)
            {
                detail = "Smooth";
                return false;
            }

            // A very large time must still land inside 0..11 after the modulo, and a count of 0
            // must give 0.
            if (BookRuneIndex(0f, 0.5f, 12) != 0 || BookRuneIndex(1000f, 1f, 12) < 0 ||
                BookRuneIndex(1000f, 1f, 12) >= 12 || BookRuneIndex(1f, 1f, 0) != 0)
            {
                detail = "BookRuneIndex";
                return false;
            }

            return true;
        }
    }
}
