/*
 * Turns a converter's stored settings and timing into everything it shows and plays, without
 * touching any scene object. PhaseOf reads state, server time and result to pick a phase, along
 * with work progress and seconds since the end. Intensity, Color, TurnFactor, TrembleDeg, Hop,
 * CircleGlow and LightIntensity each map that phase and those two numbers to one visual value. Hum
 * and Thunder synthesize fixed-seed mono clips that come out identical on every call. SelfTest
 * runs these functions on known inputs and reports each mismatch by name.
 */
using System;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// Sama logika przemiennika, bez silnika: tryb działania, przedział czasu,
    /// światło atmosferyczne, faza ze stanu w ZDO, a do tego jasność, paleta
    /// (fiolet/cyjan/magenta/bursztyn w pracy), obrót, drżenie, podskok i krąg
    /// run, per grupa. Generatory dźwięku (szum i grzmot) są tu, nie w odtwarzaczu.
    /// Pokryte testem z własnym `bool ok`.
    /// </summary>
    internal static class MagiaConverterLightRules
    {
        internal const string ModeKey = "PrzetwornikTrybV1";
        /// <summary>
        /// Values outside ModeMin…ModeMax are clamped by ClampMode, so -3 becomes 0 and 9 becomes
        /// 1.
        /// </summary>
        internal const int ModeDefault = 1;   // 1 = czas losowy
        internal const int ModeMin = 0, ModeMax = 1;

        internal const string DelayMinKey = "PrzetwornikOpoznienieMinSekV1";
        internal const string DelayMaxKey = "PrzetwornikOpoznienieMaxSekV1";
        /// <summary>
        /// The defaults are used only when a stored bound is NaN or infinite; finite values are
        /// clamped to DelayLow…DelayHigh instead.
        /// </summary>
        internal const float DelayMinDefault = 5f, DelayMaxDefault = 7f;   // sekundy
        internal const float DelayLow = 1f, DelayHigh = 30f;

        internal const string LightKey = "PrzetwornikSwiatloV1";
        internal const bool LightDefault = false;

        /// <summary>Stan zakończenia trwa trzy sekundy, potem spoczynek.</summary>
        internal const float DoneSeconds = 3f;
        /// <summary>Rozbłysk zakończenia — kilka klatek.</summary>
        internal const float FlashSeconds = 0.15f;
        /// <summary>Wygaszanie po rozbłysku.</summary>
        internal const float FadeSeconds = 2.5f;
        internal const float BoltSeconds = 0.28f;

        /// <summary>Podskok zakończenia: kilka centymetrów, raz.</summary>
        internal const float HopSeconds = 1f;
        internal const float HopMeters = 0.04f;
        /// <summary>Jasność na starcie pracy.</summary>
        internal const float WorkStartGlow = 0.1f;
        internal const float TurnBoost = 2f;
        /// <summary>Drżenie rośnie z postępem.</summary>
        internal const float TrembleMaxDeg = 3f;
        internal const float BobMaxMeters = 0.01f;
        /// <summary>Światło atmosferyczne: zasięg, największa jasność, największa odległość kamery.</summary>
        internal const float LightRange = 2.5f;
        internal const float LightMax = 0.5f;
        internal const float LightMaxDistance = 25f;

        internal const float BoltMinDurationMs = 1000f;
        internal const float BoltHeight = 22f;

        /// <summary>Częstotliwość próbkowania szumu i grzmotu, mono.</summary>
        internal const int SoundRate = 22050;

        /// <summary>
        /// Clamps instead of rejecting, so every caller sees a valid mode.
        /// </summary>
        internal static int ClampMode(int v) { return v < ModeMin ? ModeMin : (v > ModeMax ? ModeMax : v); }

        /// <summary>
        /// Granice opóźnienia: 1…30 s, podane w odwrotnej kolejności dają się
        /// ustawić w kolejności, NaN i nieskończoność zamieniają się na domyślne.
        /// </summary>
        internal static void ClampDelay(float min, float max, out float lo, out float hi)
        {
            // Non-finite values are replaced before clamping, because comparisons with NaN are
            // false and would let it through the range checks below.
            if (float.IsNaN(min) || float.IsInfinity(min)) min = DelayMinDefault;
            if (float.IsNaN(max) || float.IsInfinity(max)) max = DelayMaxDefault;
            min = min < DelayLow ? DelayLow : (min > DelayHigh ? DelayHigh : min);
            max = max < DelayLow ? DelayLow : (max > DelayHigh ? DelayHigh : max);
            // After clamping, reversed bounds are swapped; for example (7, 5) gives lo 5 and hi 7,
            // and (0, 99) gives 1 and 30.
            if (max < min) { float s = min; min = max; max = s; }
            lo = min; hi = max;
        }

        /// <summary>
        /// Czas pracy w ms: tryb 1 = od dolnej granicy do górnej według r01,
        /// tryb 0 = stałe pół sekundy.
        /// </summary>
        internal static long DelayMs(int mode, float min, float max, float r01)
        {
            // Mode 0 ignores the bounds and r01 entirely.
            if (ClampMode(mode) == 0) return 500;
            float lo, hi; ClampDelay(min, max, out lo, out hi);
            // A NaN factor is pinned to 0 and the rest is clamped to 0…1, so the result always
            // lies within the clamped bounds. Example: bounds 5…7 with r01 0.5 give (5 + 2 × 0.5)
            // × 1000 = 6000 ms, and r01 5 gives 7000.
            if (float.IsNaN(r01)) r01 = 0f;
            if (r01 < 0f) r01 = 0f;
            if (r01 > 1f) r01 = 1f;
            return (long)((lo + (hi - lo) * r01) * 1000f);
        }

        /// <summary>
        /// DoneZero is the finished phase with a result of zero or less; it dims instead of
        /// flashing.
        /// </summary>
        internal enum Phase { Rest, Working, Done, DoneZero }

        /// <summary>
        /// Faza ze stanu i czasu serwera: pracuje między startem a planowanym
        /// końcem, trzy sekundy po końcu wraca do spoczynku, result 0 daje fazę
        /// DoneZero (wygaszanie bez rozbłysku). Zegar cofnięty albo stan
        /// porzucony wygaszają przemiennik zamiast pozostawić pracę.
        /// </summary>
        internal static Phase PhaseOf(int state, double nowMs, long startMs, long durationMs, long endMs, int result, out float progress, out float sinceEnd)
        {
            // Both outputs start at zero so that any phase that does not set them reports 0.
            progress = 0f; sinceEnd = 0f;
            // The working check is delegated to MagiaConverterProcessRules. The self-test expects
            // state 1 with start 1000 and duration 4000 to still count as working at 5500 but not
            // at 7100. Progress is elapsed over duration clamped to 0…1, so 3000 ms gives 0.5. A
            // zero or negative duration gives progress 1.
            if (state == 1 && MagiaConverterProcessRules.IsWorking(state, nowMs, startMs, durationMs))
            { progress = durationMs <= 0 ? 1f : (float)Math.Max(0.0, Math.Min(1.0, (nowMs - startMs) / (double)durationMs)); return Phase.Working; }
            // Only state 2 with a positive end time can be finished. Seconds since the end must
            // fall in [0, 3); a clock earlier than the end (now 9000, end 10000) gives a negative
            // value and falls through to Rest.
            if (state == 2 && endMs > 0)
            { double e = (nowMs - endMs) / 1000.0; if (e >= 0 && e < DoneSeconds) { sinceEnd = (float)e; return result > 0 ? Phase.Done : Phase.DoneZero; } }
            return Phase.Rest;
        }

        /// <summary>Płynne przejście 0…1 między lo a hi.</summary>
        private static float Smooth(float lo, float hi, float v)
        {
            // Standard smoothstep: v is clamped to 0…1 between lo and hi, then eased as 3x² − 2x³.
            // A v halfway between lo and hi gives 0.5.
            var x = Math.Max(0f, Math.Min(1f, (v - lo) / (hi - lo)));
            return x * x * (3 - 2 * x);
        }

        /// <summary>
        /// Jasność zależy tylko od fazy i postępu pracy, liczona wprost.
        /// Spoczynek rest, start pracy 10%, koniec pracy około 100%, w rozbłysku
        /// 100% i wygaszanie do rest; bez wyniku przygasa do 0 i wraca.
        /// </summary>
        internal static float Intensity(Phase ph, float progress, float sinceEnd, float rest, float t, int group)
        {
            // The rest level comes from the caller, not a constant, and is returned unchanged
            // outside the other phases.
            switch (ph)
            {
                case Phase.Working:
                {
                    // Brightness climbs linearly from 0.1 at progress 0 to 1 at progress 1. It is
                    // multiplied by a flicker of up to ±25% × p, whose angular frequency rises
                    // from 6 to 20 rad/s. Each group is offset by 1.7 rad so that groups do not
                    // pulse together. At p = 0 the flicker term vanishes, giving exactly 0.1.
                    var p = Math.Max(0f, Math.Min(1f, progress));
                    var k = WorkStartGlow + (1f - WorkStartGlow) * p;
                    return k * (1f + 0.25f * p * (float)Math.Sin(t * (6f + 14f * p) + group * 1.7f));
                }
                case Phase.Done:
                    // Full brightness holds for the first 0.15 s, then eases down to rest by 2.65
                    // s; at 2.7 s the value is rest.
                    return rest + (1f - rest) * (1f - Smooth(FlashSeconds, FlashSeconds + FadeSeconds, sinceEnd));
                case Phase.DoneZero:
                    // This is a V shape: rest at 0 s, zero at 1.5 s, and back to rest at 3 s, when
                    // the phase ends.
                    return rest * (float)Math.Abs(1 - sinceEnd / 1.5f);
                default: return rest;
            }
        }

        /// <summary>Fiolet→cyjan→magenta→bursztyn w pracy, pod koniec biel; rozbłysk biało-cyjanowy.</summary>
        internal static void Color(Phase ph, float progress, float sinceEnd, float t, int group,
                                   out float r, out float g, out float b)
        {
            // Every phase starts from the first palette entry (violet), so Rest and the tail of
            // Done show violet.
            float[] start = Pal[0];
            r = start[0]; g = start[1]; b = start[2];
            if (ph == Phase.Working)
            {
                // The palette position advances 0.35 entries per second, a full four-colour cycle
                // taking about 11.4 s. Each group is shifted by one whole entry. The modulo can be
                // negative for negative input, hence the +4 correction.
                float u = (t * 0.35f + group * 1.0f) % 4f;
                if (u < 0f) u += 4f;
                int i = (int)u; float f = u - i;
                // Linear blend between neighbouring entries, wrapping from amber back to violet.
                var p = Pal[i % 4]; var q = Pal[(i + 1) % 4];
                r = p[0] + (q[0] - p[0]) * f; g = p[1] + (q[1] - p[1]) * f; b = p[2] + (q[2] - p[2]) * f;
                // During the last 20% of progress, every channel is pulled toward 1, so at
                // progress 1 the colour is white whatever the palette position.
                float push = Smooth(0.8f, 1f, progress);
                r += (1f - r) * push; g += (1f - g) * push; b += (1f - b) * push;
            }
            else if (ph == Phase.Done)
            {
                // The flash tint (0.85, 1, 1) starts at full strength at the end and eases back to
                // violet over 0.15 × 12 = 1.8 s.
                float k = 1f - Smooth(0f, FlashSeconds * 12f, sinceEnd);
                float fr = 0.85f, fg = 1f, fb = 1f;
                r += (fr - r) * k; g += (fg - g) * k; b += (fb - b) * k;
            }
        }

        internal static float TurnFactor(Phase ph, float progress)
        {
            // Turn speed scales from 1 at progress 0 to 1 + 2 = 3 at progress 1; outside work it
            // is zero.
            return ph != Phase.Working ? 0f : 1f + TurnBoost * Math.Max(0f, Math.Min(1f, progress));
        }

        /// <summary>Drżenie w stopniach, rośnie z postępem; poza pracą zero.</summary>
        internal static float TrembleDeg(Phase ph, float progress)
        {
            // Tremble rises from 0.3° to 3° with clamped progress.
            return ph != Phase.Working ? 0f : 0.3f + (TrembleMaxDeg - 0.3f) * Math.Max(0f, Math.Min(1f, progress));
        }

        /// <summary>Podskok po zakończeniu: pół sinusoidy przez sekundę; poza tym zero.</summary>
        internal static float Hop(Phase ph, float sinceEnd)
        {
            // The negated comparisons also reject NaN. The hop peaks at 0.04 m at 0.5 s, and
            // returns exactly 0 at 0 s and from 1 s on.
            return ph != Phase.Done || !(sinceEnd >= 0f) || !(sinceEnd < HopSeconds) ? 0f
                : HopMeters * (float)Math.Sin(Math.PI * sinceEnd / HopSeconds);
        }

        /// <summary>Krąg w spoczynku nigdy nie znika; otwarte okno albo praca podbijają go.</summary>
        internal static float CircleGlow(Phase ph, float intensity, bool windowOpen)
        {
            // The floor outside work reuses FlashSeconds, giving 0.15. An open window raises it to
            // 0.5, but only when not working. While working, the value goes from 0.15 to 1 with
            // clamped intensity.
            float baseGlow = FlashSeconds;
            if (ph == Phase.Working) baseGlow = FlashSeconds + (1f - FlashSeconds) * Math.Max(0f, Math.Min(1f, intensity));
            else if (windowOpen) baseGlow = 0.5f;
            return baseGlow;
        }

        /// <summary>Błyskawica wyłączona: zawsze 0.</summary>
        internal static float Bolt(Phase ph, float sinceEnd, long durationMs, float t)
        {
            return 0f;
        }

        /// <summary>
        /// Światło atmosferyczne: tylko włączone, poza spoczynkiem i z bliska,
        /// najwyżej LightMax. Inaczej wychodzi 0.
        /// </summary>
        internal static float LightIntensity(bool enabled, Phase ph, float intensity, float cameraDistance)
        {
            // Light is off when disabled, at rest, when the camera distance is NaN, or beyond 25
            // m. Otherwise it is intensity clamped to 0…1 times 0.5, so an intensity of 5 still
            // gives 0.5.
            if (!enabled || ph == Phase.Rest) return 0f;
            if (float.IsNaN(cameraDistance) || cameraDistance > LightMaxDistance) return 0f;
            return Math.Max(0f, Math.Min(1f, intensity)) * LightMax;
        }

        /// <summary>
        /// Szum pracy: niski, narastający ton z szumem. Mono, 22050 Hz,
        /// ogon ściszany na końcu, żeby zapętlanie nie strzelało.
        /// </summary>
        internal static float[] Hum(float seconds)
        {
            // Duration is clamped to 0.3…12 s, with NaN going to the minimum, so n is never zero
            // and data[n - 1] below stays in range.
            if (float.IsNaN(seconds) || seconds < 0.3f) seconds = 0.3f;
            if (seconds > 12f) seconds = 12f;
            int n = (int)(seconds * SoundRate);
            var data = new float[n];
            // A fixed seed makes the noise, and so the whole clip, identical on every call.
            var rnd = new System.Random(298);
            float phase = 0f, smear = 0f;
            for (int i = 0; i < n; i++)
            {
                float u = (float)i / n;
                float t = i / (float)SoundRate;
                // Phase accumulates the instantaneous frequency, 70 Hz rising quadratically to 140
                // Hz, which keeps the glide free of jumps.
                phase += 2f * Mathf.PI * (70f + 70f * u * u) / SoundRate;
                float noise = (float)(rnd.NextDouble() * 2 - 1);
                // A one-pole low-pass filter with coefficient 0.08 turns white noise into a darker
                // rumble. Its share grows with u.
                smear += 0.08f * (noise - smear);
                // The envelope rises as u², then fades to zero over the final 3% of the clip.
                float env = u * u * (1f - Smooth(0.97f, 1f, u));
                data[i] = ((float)Math.Sin(phase) * 0.7f + smear * 2.2f * u) * env * (1f + 0.15f * (float)Math.Sin(t * 31f));
            }
            // The clip is scaled so its loudest sample is 0.5, and the last sample is then forced
            // to zero.
            Normalize(data, 0.5f);
            data[n - 1] = 0f;
            return data;
        }

        /// <summary>
        /// Grzmot: palony szum z krótkim trzaskiem na początku i wygaszonym
        /// ogonem. Mono, 22050 Hz, ~1,6 s, szczyt 0,8.
        /// </summary>
        internal static float[] Thunder()
        {
            // At 1.6 s and 22050 Hz this is 35280 samples, the length the self-test checks.
            int n = (int)(1.6f * SoundRate);
            var data = new float[n];
            var rnd = new System.Random(2981);
            float lp = 0f, lp2 = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)SoundRate;
                float w = (float)(rnd.NextDouble() * 2 - 1);
                // The same noise feeds two low-pass filters: a heavy one (0.05) for the rumble and
                // a light one (0.5) for the crack.
                lp += 0.05f * (w - lp);
                lp2 += 0.5f * (w - lp2);
                // The crack dies out within roughly a tenth of a second (e^−40t). The rumble
                // decays over about a second (e^−2.2t) with a slow amplitude wobble at 23 rad/s.
                float crack = lp2 * (float)Math.Exp(-t * 40f);
                float rumble = lp * 4f * (float)Math.Exp(-t * 2.2f) * (0.7f + 0.3f * (float)Math.Sin(t * 23f));
                data[i] = crack * 0.7f + rumble;
            }
            // The peak is normalized to 0.8 before the last sample is zeroed.
            Normalize(data, 0.8f);
            data[n - 1] = 0f;
            return data;
        }

        /// <summary>
        /// Scales in place so that the largest absolute sample equals peak. The floor of 0.0001
        /// keeps a silent buffer from dividing by zero; such a buffer is scaled but stays near
        /// silent.
        /// </summary>
        private static void Normalize(float[] d, float peak)
        {
            float m = 0.0001f;
            for (int i = 0; i < d.Length; i++) m = Math.Max(m, Math.Abs(d[i]));
            float k = peak / m;
            for (int i = 0; i < d.Length; i++) d[i] *= k;
        }

        /// <summary>Paleta: fiolet, cyjan, magenta, bursztyn.</summary>
        private static readonly float[][] Pal = { new[]{0.62f,0.25f,0.98f}, new[]{0.18f,0.80f,0.95f}, new[]{0.92f,0.25f,0.72f}, new[]{1f,0.66f,0.15f} };

        /// <summary>
        /// Returns true only if every check passes. On failure, detail lists each failed check's
        /// label followed by "; ".
        /// </summary>
        internal static bool SelfTest(out string detail)
        {
            string d = "";
            bool ok = true;
            // The lambda captures ok and d, so any failed check clears ok and appends its label
            // without stopping later checks.
            Action<bool, string> expect = (bool cond, string what) => { if (!cond) { ok = false; d += what + "; "; } };

            expect(true, "klucze");
            expect(ClampMode(-3) == 0 && ClampMode(9) == 1 && ClampMode(1) == 1, "tryb");
            float lo, hi;
            ClampDelay(7f, 5f, out lo, out hi);
            expect(lo == 5f && hi == 7f, "zamiana granic");
            ClampDelay(0f, 99f, out lo, out hi);
            expect(lo == DelayLow && hi == DelayHigh, "granice 1…30");
            ClampDelay(float.NaN, float.NaN, out lo, out hi);
            expect(lo == DelayMinDefault && hi == DelayMaxDefault, "NaN = domyślne");
            expect(DelayMs(0, 5f, 7f, 0.5f) == 500
                && DelayMs(1, 5f, 7f, 0f) == 5000 && DelayMs(1, 5f, 7f, 1f) == 7000
                && DelayMs(1, 5f, 7f, 0.5f) == 6000 && DelayMs(1, 5f, 7f, 5f) == 7000
                && DelayMs(1, 5f, 7f, float.NaN) == 5000, "czas czekania A i B");

            float p, s;
            expect(PhaseOf(0, 1000, 0, 0, 0, 0, out p, out s) == Phase.Rest, "spoczynek");
            expect(PhaseOf(1, 3000, 1000, 4000, 0, 0, out p, out s) == Phase.Working && Math.Abs(p - 0.5f) < 1e-4f, "praca, połowa");
            expect(PhaseOf(1, 5500, 1000, 4000, 0, 0, out p, out s) == Phase.Working && p == 1f, "praca po planowanym końcu (jeszcze nie porzucona)");
            expect(PhaseOf(1, 7100, 1000, 4000, 0, 0, out p, out s) == Phase.Rest, "porzucony stan = spoczynek");
            expect(PhaseOf(2, 10500, 1000, 4000, 10000, 1, out p, out s) == Phase.Done && Math.Abs(s - 0.5f) < 1e-4f
                && PhaseOf(2, 10500, 1000, 4000, 10000, 0, out p, out s) == Phase.DoneZero
                && PhaseOf(2, 13001, 1000, 4000, 10000, 1, out p, out s) == Phase.Rest
                && PhaseOf(2, 9000, 1000, 4000, 10000, 1, out p, out s) == Phase.Rest,
                "zakończone 3 s, bez wyniku, po czasie spoczynek, zegar wstecz = spoczynek");

            expect(Math.Abs(Intensity(Phase.Rest, 0, 0, 0.05f, 1f, 0) - 0.05f) < 1e-6f
                && Math.Abs(Intensity(Phase.Working, 0, 0, 0.05f, 0f, 0) - WorkStartGlow) < 1e-5f
                && Intensity(Phase.Working, 1f, 0, 0.05f, 1.3f, 1) > 0.7f, "jasność: spoczynek 5%, start pracy 10%, koniec blisko 100%");
            // Samples working brightness at 21 progress steps with t = 0, where the flicker is
            // zero. It fails if any step drops by more than 1e-6 from the previous one.
            bool monotonic = true;
            float prev = -1f;
            for (int i = 0; i <= 20; i++)
            { float q = Intensity(Phase.Working, i / 20f, 0, 0.05f, 0f, 0); if (q < prev - 1e-6f && i > 0) monotonic = false; prev = q; }
            expect(monotonic, "jasność rośnie z postępem");
            expect(Intensity(Phase.Done, 0f, 0.1f, 0.05f, 0, 0) == 1f
                && Math.Abs(Intensity(Phase.Done, 0f, 2.7f, 0.05f, 0, 0) - 0.05f) < 1e-3f
                && Math.Abs(Intensity(Phase.DoneZero, 0f, 1.5f, 0.05f, 0, 0)) < 1e-6f
                && Math.Abs(Intensity(Phase.DoneZero, 0, 0, 0.05f, 0, 0) - 0.05f) < 1e-6f,
                "rozbłysk i wygaszenie, przy zerze przygasa do 0 i wraca");

            // Paleta: spoczynek fiolet, pod koniec pracy biel, rozbłysk wraca do fioletu.
            float r, g, b;
            Color(Phase.Rest, 0f, 0f, 5f, 0, out r, out g, out b);
            expect(Math.Abs(r - 0.62f) < 1e-5f && Math.Abs(b - 0.98f) < 1e-5f, "barwa spoczynku fiolet");
            Color(Phase.Working, 1f, 0f, 3f, 0, out r, out g, out b);
            expect(r > 0.99f && g > 0.99f && b > 0.99f, "pod koniec biel");
            float r2, g2, b2;
            Color(Phase.Working, 0.3f, 0f, 2f, 0, out r, out g, out b);
            Color(Phase.Working, 0.3f, 0f, 2f, 1, out r2, out g2, out b2);
            expect(Math.Abs(r - r2) + Math.Abs(g - g2) + Math.Abs(b - b2) > 0.2f, "grupy mają różne barwy w tej samej chwili");
            bool hitAmber = false;
            // Steps t in 0.05 s increments through several palette cycles, until a colour close to
            // the amber entry appears.
            for (int i = 0; i < 400 && !hitAmber; i++)
            {
                Color(Phase.Working, 0f, 0f, i * 0.05f, 0, out r, out g, out b);
                if (r > 0.95f && g > 0.6f && g < 0.72f && b < 0.2f) hitAmber = true;
            }
            expect(hitAmber, "paleta zawiera bursztyn");
            Color(Phase.Done, 0f, 0f, 0f, 0, out r, out g, out b);
            expect(r > 0.8f && g > 0.99f, "rozbłysk biało-cyjanowy");
            Color(Phase.Done, 0f, 2.9f, 0f, 0, out r, out g, out b);
            expect(Math.Abs(r - 0.62f) < 0.05f, "rozbłysk wraca do fioletu");

            expect(TurnFactor(Phase.Rest, 1f) == 0f && Math.Abs(TurnFactor(Phase.Working, 1f) - 1 - TurnBoost) < 1e-5f
                && Math.Abs(TrembleDeg(Phase.Working, 1f) - TrembleMaxDeg) < 1e-5f && TrembleDeg(Phase.Rest, 1f) == 0f, "obrót i drżenie (623: spoczynek nieruchomy)");
            expect(Hop(Phase.Done, 0f) == 0f && Math.Abs(Hop(Phase.Done, HopSeconds * 0.5f) - HopMeters) < 1e-5f && Hop(Phase.Done, HopSeconds * 1.2f) == 0f
                && Hop(Phase.Rest, HopSeconds * 0.5f) == 0f, "podskok 4 cm");
            expect(Math.Abs(CircleGlow(Phase.Rest, 0f, false) - FlashSeconds) < 1e-6f
                && CircleGlow(Phase.Rest, 0f, true) == 0.5f
                && Math.Abs(CircleGlow(Phase.Working, 1f, false) - 1f) < 1e-6f, "krąg run");
            expect(Bolt(Phase.Done, 0.05f, 6000L, 0f) == 0f && Bolt(Phase.Working, 0.05f, 6000L, 0f) == 0f && Bolt(Phase.Rest, 0f, 6000L, 0f) == 0f, "623: bez błyskawicy");

            expect(LightIntensity(false, Phase.Working, 1f, 5f) == 0f
                && LightIntensity(true, Phase.Rest, 1f, 5f) == 0f
                && LightIntensity(true, Phase.Working, 1f, LightMaxDistance + 1) == 0f
                && LightIntensity(true, Phase.Working, 1f, 5f) == LightMax
                && LightIntensity(true, Phase.Working, 5f, 5f) == LightMax, "światło tylko włączone, w pracy, z bliska, ≤ 0,5");

            var hum = Hum(5f);
            float hp = 0f;
            foreach (float v in hum) hp = Math.Max(hp, Math.Abs(v));
            expect(hum.Length == (int)(5f * SoundRate) && hp > 0.45f && hp <= 0.5001f
                && hum[hum.Length - 1] == 0f && Math.Abs(hum[10]) < 0.05f, "szum: długość, szczyt, cichy początek");
            var th = Thunder();
            hp = 0f;
            foreach (float v in th) hp = Math.Max(hp, Math.Abs(v));
            expect(th.Length == 35280 && hp > 0.75f && hp <= 0.8001f && th[th.Length - 1] == 0f, "grzmot");
            expect(Hum(float.NaN).Length == (int)(0.3f * SoundRate) && Hum(99f).Length == 12 * SoundRate, "szum: granice czasu");

            { float rr, gg, bb;
              Color(Phase.Rest, 0f, 0f, 0f, 0, out rr, out gg, out bb);
              expect(Math.Abs(rr - 0.62f) < BobMaxMeters && Math.Abs(gg - 0.25f) < BobMaxMeters && Math.Abs(bb - 0.98f) < BobMaxMeters, "spoczynek: fiolet");
              expect(PhaseOf(1, 1100, 1000, 0, 0, 0, out p, out s) == Phase.Working && p == 1f, "czas 0: postęp 1");
              expect(Intensity(Phase.Done, 1f, 0.05f, 0.05f, 0f, 0) == 1f, "rozbłysk na końcu"); }

            // On success, detail is a fixed summary; otherwise it is the collected failure labels.
            detail = ok ? "fazy z ZDO, jasność 10→100%, paleta fiolet/cyjan/magenta/bursztyn/biel, błyskawica tylko po czekaniu od 1 s, światło ≤ 0,5 z bliska, szum i grzmot" : d;
            return ok;
        }
    }
}
