using System;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// Pure rules for the converter's beacon: the phase from the shared job
    /// state, the glow, colour and motion in each phase, the light, the on/off
    /// delay, and the generated hum and thunder sounds.
    /// </summary>
    internal static class MagiaConverterLightRules
    {
        /// <summary>Config key for the beacon mode.</summary>
        internal const string ModeKey = "PrzetwornikTrybV1";
        internal const int ModeDefault = 1;
        internal const int ModeMin = 0;
        internal const int ModeMax = 1;

        /// <summary>Config keys [s] for the light's on/off delay.</summary>
        internal const string DelayMinKey = "PrzetwornikOpoznienieMinSekV1";
        internal const string DelayMaxKey = "PrzetwornikOpoznienieMaxSekV1";
        /// <summary>Default delay range: 5–7 s.</summary>
        internal const float DelayMinDefault = 5f;
        internal const float DelayMaxDefault = 7f;
        /// <summary>Validated range: each bound clamped to 1–30 s; if min > max they are swapped.</summary>
        internal const float DelayLow = 1f;
        internal const float DelayHigh = 30f;

        /// <summary>Config key for the light source; off by default.</summary>
        internal const string LightKey = "PrzetwornikSwiatloV1";
        internal const bool LightDefault = false;

        // ---- timings ----
        internal const float DoneSeconds = 3f;
        internal const float FlashSeconds = 0.15f;
        internal const float FadeSeconds = 2.5f;
        internal const float BoltSeconds = 0.28f;
        internal const float HopSeconds = 1f;
        internal const float HopMeters = 0.04f;

        // ---- intensities ----
        internal const float WorkStartGlow = 0.35f;
        internal const float TurnBoost = 3.5f;
        internal const float TrembleMaxDeg = 8f;
        internal const float BobMaxMeters = 0.035f;

        // ---- the light: 10 m range, intensity up to 4, off beyond 40 m ----
        internal const float LightRange = 10f;
        internal const float LightMax = 4f;
        internal const float LightMaxDistance = 40f;

        // ---- the bolt ----
        internal const float BoltMinDurationMs = 1000f;
        internal const float BoltHeight = 22f;

        internal const int SoundRate = 22050;

        /// <summary>
        /// Any out-of-range mode is pulled to the nearest valid one, so -3 becomes 0 and 9 becomes
        /// 1.
        /// </summary>
        internal static int ClampMode(int v) { return v < ModeMin ? ModeMin : (v > ModeMax ? ModeMax : v); }

        /// <summary>Replaces NaN or infinite bounds with the defaults, clamps both to 1–30 s and puts them in order.</summary>
        internal static void ClampDelay(float min, float max, out float lo, out float hi)
        {
            if (float.IsNaN(min) || float.IsInfinity(min)) min = DelayMinDefault;
            if (float.IsNaN(max) || float.IsInfinity(max)) max = DelayMaxDefault;
            // Clamping happens before the swap, so (0, 99) becomes 1–30 and (7, 5) becomes 5–7.
            min = min < DelayLow ? DelayLow : (min > DelayHigh ? DelayHigh : min);
            max = max < DelayLow ? DelayLow : (max > DelayHigh ? DelayHigh : max);
            if (max < min) { float t = min; min = max; max = t; }
            lo = min; hi = max;
        }

        /// <summary>
        /// The delay, in milliseconds, for one on/off event: a fixed 0.5 s in
        /// mode 0, otherwise a point in the clamped range picked by r01.
        /// </summary>
        internal static long DelayMs(int mode, float min, float max, float r01)
        {
            // Mode 0 ignores the range and r01 completely.
            if (ClampMode(mode) == ModeMin) return 500L;
            float lo, hi; ClampDelay(min, max, out lo, out hi);
            // r01 is clamped to 0–1; NaN counts as 0, so it picks the lower bound.
            if (float.IsNaN(r01) || r01 < 0f) r01 = 0f; else if (r01 > 1f) r01 = 1f;
            // Example: range 5–7 s with r01 = 0.5 gives 6000 ms.
            return (long)((lo + (hi - lo) * r01) * 1000f);
        }

        internal enum Phase { Rest, Working, Done, DoneZero }

        /// <summary>The phase from the shared job state; all times in ms.</summary>
        internal static Phase PhaseOf(int state, double nowMs, long startMs, long durationMs,
            long endMs, int result, out float progress, out float sinceEnd)
        {
            progress = 0f; sinceEnd = 0f;
            // Working also needs the process rules to agree; a state-1 job they treat as abandoned
            // falls through to Rest.
            if (state == 1 && MagiaConverterProcessRules.IsWorking(state, nowMs, startMs, durationMs))
            {
                // Zero or negative duration counts as finished, so progress is 1 and nothing is
                // divided by zero.
                progress = durationMs <= 0 ? 1f
                    : (float)Math.Max(0d, Math.Min(1d, (nowMs - startMs) / durationMs));
                return Phase.Working;
            }
            if (state == 2 && endMs > 0)
            {
                // A negative value means the clock is before the end time; that gives Rest, not a
                // flash.
                double since = (nowMs - endMs) / 1000d;
                // The after-glow lasts 3 s; after that the machine shows Rest again.
                if (since >= 0d && since < DoneSeconds)
                {
                    sinceEnd = (float)since;
                    return result > 0 ? Phase.Done : Phase.DoneZero;
                }
            }
            return Phase.Rest;
        }

        /// <summary>
        /// Smoothstep: 0 below lo, 1 above hi, with an S-curve between; hi must differ from lo.
        /// </summary>
        private static float Smooth(float lo, float hi, float v)
        {
            float t = Math.Max(0f, Math.Min(1f, (v - lo) / (hi - lo)));
            return t * t * (3f - 2f * t);
        }

        /// <summary>
        /// Glow intensity: while working it rises from 35% to full with a
        /// breathing pulse; after a successful end a full flash fades back to the
        /// resting level between 0.15 and 2.65 s; after an end without result it
        /// dims to zero at 1.5 s and comes back.
        /// </summary>
        internal static float Intensity(Phase ph, float progress, float sinceEnd, float rest, float t, int group)
        {
            switch (ph)
            {
                case Phase.Working:
                    float p = Math.Max(0f, Math.Min(1f, progress));
                    float start = WorkStartGlow + (1f - WorkStartGlow) * p;
                    // The pulse gets deeper and faster as progress grows; group shifts the phase
                    // so separate groups do not pulse together.
                    float breathe = 1f + 0.25f * p * (float)Math.Sin(t * (6f + 14f * p) + group * 1.7f);
                    return start * breathe;
                case Phase.Done:
                    float up = Smooth(FlashSeconds, FlashSeconds + FadeSeconds, sinceEnd);
                    // Held at 1 until 0.15 s, then eased down to rest by 2.65 s.
                    return rest + (1f - rest) * (1f - up);
                case Phase.DoneZero:
                    // Falls linearly to 0 at 1.5 s and climbs again; at 3 s it is back to rest.
                    return rest * Math.Abs(1f - sinceEnd / 1.5f);
                default:
                    return rest;
            }
        }

        private static readonly float[][] Pal = {
            new[] { 0.62f, 0.25f, 0.98f }, new[] { 0.18f, 0.8f, 0.95f },
            new[] { 0.92f, 0.25f, 0.72f }, new[] { 1.0f, 0.66f, 0.15f },
        };

        /// <summary>Colour by phase: violet at rest, a cycling palette while working, a white-cyan flash after the end.</summary>
        internal static void Color(Phase ph, float progress, float sinceEnd, float t, int group, out float r, out float g, out float b)
        {
            var p = Pal[0];
            float cr = p[0], cg = p[1], cb = p[2];
            if (ph == Phase.Working)
            {
                // One palette entry every 1/0.35 ≈ 2.9 s; each group starts one entry later.
                float cy = (t * WorkStartGlow + group * 1.0f) % 4f;
                // The % result keeps its sign, so negative time needs shifting into 0–4.
                if (cy < 0) cy += 4f;
                int a = (int)cy, c = a + 1;
                float ph2 = cy - a;
                // The % 4 wraps from the last entry back to the first.
                var A = Pal[a % 4]; var B = Pal[c % 4];
                cr = A[0] + (B[0] - A[0]) * ph2;
                cg = A[1] + (B[1] - A[1]) * ph2;
                cb = A[2] + (B[2] - A[2]) * ph2;
                // the heart goes white-hot near the end
                float hot = Smooth(0.8f, 1f, progress);
                cr += (1f - cr) * hot; cg += (1f - cg) * hot; cb += (1f - cb) * hot;
            }
            else if (ph == Phase.Done)
            {
                // The white-cyan tint fades over 1.8 s, ahead of the intensity fade.
                float f = 1f - Smooth(0f, 1.8000001f, sinceEnd);
                cr += (0.85f - cr) * f; cg += (1f - cg) * f; cb += (1f - cb) * f;
            }
            r = cr; g = cg; b = cb;
        }

        /// <summary>Turning factor: from 1 at the start up to 4.5 at the end of the job, 0 outside work.</summary>
        internal static float TurnFactor(Phase ph, float progress)
        {
            return ph == Phase.Working
                ? 1f + TurnBoost * Math.Max(0f, Math.Min(1f, progress))
                : 0f;
        }

        /// <summary>Gem trembling in degrees: 0 outside work, 0.3° at the start, 8° at the end.</summary>
        internal static float TrembleDeg(Phase ph, float progress)
        {
            return ph == Phase.Working
                ? 0.3f + (TrembleMaxDeg - 0.3f) * Math.Max(0f, Math.Min(1f, progress))
                : 0f;
        }

        /// <summary>The gem's hop: a 1 s bump upwards after a successful end.</summary>
        internal static float Hop(Phase ph, float sinceEnd)
        {
            return ph == Phase.Done && sinceEnd >= 0f && sinceEnd < HopSeconds
                ? HopMeters * (float)Math.Sin(Math.PI * sinceEnd / HopSeconds)
                : 0f;
        }

        /// <summary>
        /// The rune circle's glow: 0.15 at rest, 0.5 with the window open, and
        /// from 0.15 up to 1 with the intensity while working.
        /// </summary>
        internal static float CircleGlow(Phase ph, float intensity, bool windowOpen)
        {
            // The resting level 0.15 reuses the FlashSeconds value; the two change together.
            float g = FlashSeconds;
            if (ph == Phase.Working) g = FlashSeconds + (1f - FlashSeconds) * Math.Max(0f, Math.Min(1f, intensity));
            else if (windowOpen) g = 0.5f;
            return g;
        }

        /// <summary>No bolt is drawn.</summary>
        internal static float Bolt(Phase ph, float sinceEnd, long durationMs, float t)
        {
            return 0f;
        }

        /// <summary>The light: off when disabled, at rest or beyond range; otherwise the intensity scaled up to LightMax.</summary>
        internal static float LightIntensity(bool enabled, Phase ph, float intensity, float cameraDistance)
        {
            // A NaN distance also switches the light off.
            if (!enabled || ph == Phase.Rest || float.IsNaN(cameraDistance) || cameraDistance > LightMaxDistance)
                return 0f;
            return Math.Max(0f, Math.Min(1f, intensity)) * LightMax;
        }

        /// <summary>The machine's low hum, 0.3 to 12 s: a tone rising from 70 to 140 Hz, noise on top, faded in over the cycle and out at the very end, with a light flicker. Peak 0.5.</summary>
        internal static float[] Hum(float seconds)
        {
            // NaN or anything below 0.3 s gives 0.3 s, that is 6615 samples at 22050 Hz.
            if (float.IsNaN(seconds) || seconds < 0.3f) seconds = 0.3f;
            if (seconds > 12f) seconds = 12f;
            int n = (int)(seconds * SoundRate);
            var d = new float[n];
            // Fixed seed, so every call gives the same sound.
            var rng = new System.Random(298);
            float phase = 0f, smooth = 0f;
            for (int i = 0; i < n; i++)
            {
                float cyc = (float)i / n;
                float sec = i / (float)SoundRate;
                // Phase is accumulated rather than computed from time, so the rising pitch has no
                // jumps.
                phase += 2 * (float)Math.PI * (70f + 70f * cyc * cyc) / SoundRate;
                float noise = (float)(rng.NextDouble() * 2 - 1);
                // One-pole low-pass on white noise; 0.08 keeps mostly the low rumble.
                smooth += 0.08f * (noise - smooth);
                // Starts silent, grows with the cycle squared, and fades out over the last 3%.
                float breath = cyc * cyc * (1f - Smooth(0.97f, 1f, cyc));
                d[i] = ((float)Math.Sin(phase) * 0.7f + smooth * 2.2f * cyc) * breath
                    * (1f + 0.15f * (float)Math.Sin(sec * 31f));
            }
            Normalize(d, 0.5f);
            // The last sample is set to 0 after normalising, so the clip stops on silence.
            d[n - 1] = 0f;
            return d;
        }

        /// <summary>1.6 s of thunder: a quickly dying crackle over a slowly fading, wavering low rumble. Peak 0.8.</summary>
        internal static float[] Thunder()
        {
            // 1.6 s at 22050 Hz is 35280 samples.
            int n = 35280;
            var d = new float[n];
            var rng = new System.Random(2981);
            float low = 0f, high = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)SoundRate;
                float noise = (float)(rng.NextDouble() * 2 - 1);
                low += 0.05f * (noise - low);
                high += 0.5f * (noise - high);
                // The crackle falls to about 1/e in 25 ms; the rumble to 1/e in about 0.45 s.
                float crack = high * (float)Math.Exp(-t * 40f);
                float rumble = low * 4f * (float)Math.Exp(-t * 2.2f) * (0.7f + 0.3f * (float)Math.Sin(t * 23f));
                d[i] = crack * 0.7f + rumble;
            }
            Normalize(d, 0.8f);
            d[n - 1] = 0f;
            return d;
        }

        private static void Normalize(float[] d, float peak)
        {
            // The small floor avoids a divide by zero on an all-silent buffer.
            float mx = 0.0001f;
            for (int i = 0; i < d.Length; i++) mx = Math.Max(mx, Math.Abs(d[i]));
            float g = peak / mx;
            for (int i = 0; i < d.Length; i++) d[i] *= g;
        }

        /// <summary>Self-check of the pure rules.</summary>
        internal static bool SelfTest(out string detail)
        {
            string miss = "";
            bool ok = true;
            Action<bool, string> ck = (c, why) => { if (!c) { ok = false; miss += why + "; "; } };
            // Always passes; it only marks the start of the list.
            ck(true, "klucze");

            // configuration and ranges
            ck(ClampMode(-3) == ModeMin && ClampMode(9) == ModeMax && ClampMode(ModeMax) == ModeMax,
                "tryb");
            float lo, hi;
            ClampDelay(7f, 5f, out lo, out hi);
            ck(lo == 5f && hi == 7f, "zamiana granic");
            ClampDelay(0f, 99f, out lo, out hi);
            ck(lo == DelayLow && hi == DelayHigh, "granice 1…30");
            ClampDelay(float.NaN, float.NaN, out lo, out hi);
            ck(lo == DelayMinDefault && hi == DelayMaxDefault, "NaN = domyślne");

            // the delay
            ck(DelayMs(ModeMin, 5f, 7f, 0.5f) == 500 && DelayMs(ModeMax, 5f, 7f, 0f) == 5000
                && DelayMs(ModeMax, 5f, 7f, 1f) == 7000 && DelayMs(ModeMax, 5f, 7f, 0.5f) == 6000
                && DelayMs(ModeMax, 5f, 7f, 5f) == 7000 && DelayMs(ModeMax, 5f, 7f, float.NaN) == 5000,
                "czas czekania A i B");

            // phases
            float pr, se;
            ck(PhaseOf(0, 1000, 0, 0, 0, 0, out pr, out se) == Phase.Rest, "spoczynek");
            ck(PhaseOf(1, 3000, 1000, 4000, 0, 0, out pr, out se) == Phase.Working && Math.Abs(pr - 0.5f) < 1e-4f,
                "praca, połowa");
            ck(PhaseOf(1, 5500, 1000, 4000, 0, 0, out pr, out se) == Phase.Working && pr == 1f,
                "praca po planowanym końcu (jeszcze nie porzucona)");
            ck(PhaseOf(1, 7100, 1000, 4000, 0, 0, out pr, out se) == Phase.Rest,
                "porzucony stan = spoczynek");
            ck(PhaseOf(2, 10500, 1000, 4000, 10000, 1, out pr, out se) == Phase.Done && Math.Abs(se - 0.5f) < 1e-4f
                && PhaseOf(2, 10500, 1000, 4000, 10000, 0, out pr, out se) == Phase.DoneZero
                && PhaseOf(2, 13001, 1000, 4000, 10000, 1, out pr, out se) == Phase.Rest
                && PhaseOf(2, 9000, 1000, 4000, 10000, 1, out pr, out se) == Phase.Rest,
                "zakończone 3 s, bez wyniku, po czasie spoczynek, zegar wstecz = spoczynek");

            // brightness
            ck(Math.Abs(Intensity(Phase.Rest, 0, 0, 0.05f, 1f, 0) - 0.05f) < 1e-6f
                && Math.Abs(Intensity(Phase.Working, 0, 0, 0.05f, 0, 0) - WorkStartGlow) < 1e-5f
                && Intensity(Phase.Working, 1f, 0, 0.05f, 1.3f, 1) > 0.7f,
                "jasność: spoczynek 5%, start pracy 10%, koniec blisko 100%");
            bool mono = true;
            float prev = -1f;
            for (int i = 0; i <= 20; i++)
            {
                float v = Intensity(Phase.Working, i / 20f, 0, 0.05f, 0, 0);
                if (v < prev - 1e-6f && i > 0) mono = false;
                prev = v;
            }
            ck(mono, "jasność rośnie z postępem");
            ck(Intensity(Phase.Done, 0, 0.1f, 0.05f, 0, 0) == 1f
                && Math.Abs(Intensity(Phase.Done, 0, 2.7f, 0.05f, 0, 0) - 0.05f) < 1e-3f
                && Math.Abs(Intensity(Phase.DoneZero, 0, 1.5f, 0.05f, 0, 0)) < 1e-6f
                && Math.Abs(Intensity(Phase.DoneZero, 0, 0, 0.05f, 0, 0) - 0.05f) < 1e-6f,
                "rozbłysk i wygaszenie, przy zerze przygasa do 0 i wraca");

            // colours
            float cr, cg, cb;
            Color(Phase.Rest, 0, 0, 5f, 0, out cr, out cg, out cb);
            ck(Math.Abs(cr - 0.62f) < 1e-5f && Math.Abs(cb - 0.98f) < 1e-5f, "barwa spoczynku fiolet");
            Color(Phase.Working, 1f, 0, 3f, 0, out cr, out cg, out cb);
            ck(cr > 0.99f && cg > 0.99f && cb > 0.99f, "pod koniec biel");
            float aR, aG, aB, bR, bG, bB;
            Color(Phase.Working, 0.3f, 0, 2f, 0, out aR, out aG, out aB);
            Color(Phase.Working, 0.3f, 0, 2f, 1, out bR, out bG, out bB);
            ck(Math.Abs(aR - bR) + Math.Abs(aG - bG) + Math.Abs(aB - bB) > 0.2f, "grupy mają różne barwy w tej samej chwili");
            bool amber = false;
            for (int i = 0; i < 400 && !amber; i++)
            {
                Color(Phase.Working, 0f, 0, i * 0.05f, 0, out cr, out cg, out cb);
                if (cr > 0.95f && cg > 0.6f && cg < 0.72f && cb < 0.2f) amber = true;
            }
            ck(amber, "paleta zawiera bursztyn");
            Color(Phase.Done, 0, 0, 0, 0, out cr, out cg, out cb);
            ck(cr > 0.8f && cg > 0.99f, "rozbłysk biało-cyjanowy");
            Color(Phase.Done, 0, 2.9f, 0, 0, out cr, out cg, out cb);
            ck(Math.Abs(cr - 0.62f) < 0.05f, "rozbłysk wraca do fioletu");

            // rotation, hop, circle, bolt, light
            ck(TurnFactor(Phase.Rest, 1f) == 0f && Math.Abs(TurnFactor(Phase.Working, 1f) - 4.5f) < 1e-5f
                && Math.Abs(TrembleDeg(Phase.Working, 1f) - TrembleMaxDeg) < 1e-5f && TrembleDeg(Phase.Rest, 1f) == 0f,
                "obrot 801");
            ck(Hop(Phase.Done, 0f) == 0f && Math.Abs(Hop(Phase.Done, 0.5f) - HopMeters) < 1e-5f
                && Hop(Phase.Done, 1.2f) == 0f && Hop(Phase.Rest, 0.5f) == 0f, "podskok 4 cm");
            ck(Math.Abs(CircleGlow(Phase.Rest, 0f, false) - FlashSeconds) < 1e-6f
                && CircleGlow(Phase.Rest, 0f, true) == 0.5f
                && Math.Abs(CircleGlow(Phase.Working, 1f, false) - 1f) < 1e-6f, "krąg run");
            ck(Bolt(Phase.Done, 0.05f, 6000, 0f) == 0f && Bolt(Phase.Working, 0.05f, 6000, 0f) == 0f
                && Bolt(Phase.Rest, 0f, 6000, 0f) == 0f, "623: bez błyskawicy");
            ck(LightIntensity(false, Phase.Working, 1f, 5f) == 0f
                && LightIntensity(true, Phase.Rest, 1f, 5f) == 0f
                && LightIntensity(true, Phase.Working, 1f, 41f) == 0f
                && Math.Abs(LightIntensity(true, Phase.Working, 1f, 5f) - LightMax) < 1e-5f
                && Math.Abs(LightIntensity(true, Phase.Working, 5f, 5f) - LightMax) < 1e-5f, "swiatlo 801");

            // noises
            float[] hum = Hum(5f);
            float peak = 0f;
            foreach (float v in hum) peak = Math.Max(peak, Math.Abs(v));
            ck(hum.Length == SoundRate * 5 && peak > 0.45f && peak <= 0.5001f
                && hum[hum.Length - 1] == 0f && Math.Abs(hum[10]) < 0.05f, "szum: długość, szczyt, cichy początek");
            float[] th = Thunder();
            peak = 0f;
            foreach (float v in th) peak = Math.Max(peak, Math.Abs(v));
            ck(th.Length == 35280 && peak > 0.75f && peak <= 0.8001f
                && th[th.Length - 1] == 0f, "grzmot");
            ck(Hum(float.NaN).Length == 6615 && Hum(99f).Length == SoundRate * 12, "szum: granice czasu");

            float qr, qg, qb;
            Color(Phase.Rest, 0f, 0f, 0f, 0, out qr, out qg, out qb);
            ck(Math.Abs(qr - 0.62f) < 0.01f && Math.Abs(qg - 0.25f) < 0.01f && Math.Abs(qb - 0.98f) < 0.01f,
                "spoczynek: fiolet");
            ck(PhaseOf(1, 1100, 1000, 0, 0, 0, out pr, out se) == Phase.Working && pr == 1f,
                "czas 0: postęp 1");
            ck(Intensity(Phase.Done, 1f, 0.05f, 0.05f, 0, 0) == 1f,
                "rozbłysk na końcu");
            // On failure, detail lists every failed check, each followed by "; ".
            detail = ok ? "fazy ZDO + LightMax801 + HeartFx rays" : miss;
            return ok;
        }
    }
}
