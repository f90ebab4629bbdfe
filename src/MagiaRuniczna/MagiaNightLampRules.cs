/*
 * Maps a lamp's settings (mode 0 bright, 1 dimmed, 2 off; brightness gain; hue and saturation;
 * speed index; effect index) to light colour, intensity, range, per-layer colours and orb lift.
 * Everything is static and stateless. Time enters only as the t argument, which drives hue cycling
 * in ColorFor and the flicker multiplier in FxMul. Name arrays are parallel to their value arrays
 * by index, and SelfTest checks the rules that link the functions, such as mode cycling and
 * brightness contrast.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MagiaRuniczna
{
    // Reguły lampionu nocnego: barwa + jasność + szybkość, efekt na żywo.
    internal static class MagiaNightLampRules
    {
        internal static readonly string[] ModeNames = { "jasna", "przygaszona", "zgaszona" };
        internal static readonly string[] SpeedNames = { "Stała barwa", "Tęcza powolna", "Tęcza bardzo powolna" };
        // okres pełnego obiegu [s] za szybkość: 0 = stała barwa
        internal static readonly float[] SpeedPeriod = { 0f, 60f, 240f };
        // paleta barw
        internal static readonly string[] PresetNames =
            { "Ognisko", "Czerwień", "Słońce", "Zieleń", "Turkus", "Błękit", "Indygo", "Fiolet", "Róż", "Księżyc" };
        /// <summary>
        /// PresetHue and PresetSat follow PresetNames index for index, so all three must keep the
        /// same length and order; SelfTest rejects two presets whose pair matches at two decimals.
        /// </summary>
        internal static readonly float[] PresetHue =
            { 0.07f, 0f, 0.14f, 0.33f, 0.48f, 0.58f, 0.67f, 0.78f, 0.90f, 0.60f };
        internal static readonly float[] PresetSat =
            { 0.85f, 0.90f, 0.80f, 0.80f, 0.80f, 0.75f, 0.80f, 0.75f, 0.65f, 0.15f };
        internal static readonly string[] FxNames =
            { "Bez efektu", "Pulsowanie", "Płomień", "Oddech", "Iskrzenie" };
        internal static readonly string[] FxNamesEn =
            { "No effect", "Pulse", "Flame", "Breath", "Sparkle" };

        // Wspólny modyfikator natężenia żywego światła.
        internal static float FxMul(int fx, double t, float seed)
        {
            // Seed shifts each lamp to its own point in the animation; the modulo keeps the value
            // small enough that the float cast keeps fine time resolution over long run times.
            float tt = (float)((t + seed * 7.31) % 100000d);
            switch (fx)
            {
                // Sine at 0.9 Hz swings between 0.30 and 1.20.
                case 1: return 0.75f + 0.45f * Mathf.Sin(tt * 2f * Mathf.PI * 0.9f);
                case 2: return Flame(tt, seed);
                case 3:
                {
                    // b runs from 0 to 1 over a 6 s cycle; squaring it lingers near the dim end,
                    // giving 0.30 to 1.25.
                    float b = 0.5f + 0.5f * Mathf.Sin(tt * 2f * Mathf.PI / 6f);
                    return 0.30f + 0.95f * b * b;
                }
                case 4: return Sparkle(tt, seed);
                default: return 1f;
            }
        }
        private static float Flame(float tt, float seed)
        {
            // Two Perlin octaves weighted 0.7 and 0.3; with noise of about 0 to 1 the result stays
            // near 0.60 to 1.20.
            float n = Mathf.PerlinNoise(tt * 6.5f, seed) * 0.7f
                      + Mathf.PerlinNoise(tt * 17f, seed + 3f) * 0.3f;
            return 0.60f + 0.60f * n;
        }
        private static float Sparkle(float tt, float seed)
        {
            float baza = 0.85f + 0.10f * Mathf.Sin(tt * 1.7f);
            float n = Mathf.PerlinNoise(tt * 9f, seed + 11f);
            // Only noise above 0.72 adds a spark, at most about (1 - 0.72) * 1.6 ≈ 0.45 on top of
            // the 0.75 to 0.95 base.
            return baza + (n > 0.72f ? (n - 0.72f) * 1.6f : 0f);
        }
        internal static int FxClamp(int fx) => Mathf.Clamp(fx, 0, FxNames.Length - 1);

        // Stan żarówki — każdy wyraźnie odrębny (jasna ≫ przygaszona ≫ zgaszona).
        internal const string ZMode = "mr_lamp_mode";
        /// <summary>
        /// Input is clamped first, so -5 gives 1 and 7 gives 0; in range it cycles 0 → 1 → 2 → 0.
        /// </summary>
        internal static int NextMode(int m) => (Mathf.Clamp(m, 0, 2) + 1) % 3;
        internal const float SizeMin = 0.4f;
        internal const float SizeMax = 9f;

        internal static float Bright(int mode)
        {
            switch (mode)
            {
                case 0: return 1f;
                // The dimmed factor reuses SizeMin's value, 0.4; any mode other than 0 or 1 gives
                // zero.
                case 1: return SizeMin;
                default: return 0f;
            }
        }
        // Zgaszona nie grzeje.
        internal static bool Heats(int mode) => mode != 2;

        // Barwa w chwili t dla szybkości speed.
        internal static Color ColorFor(float hue, float sat, int speed, double t)
        {
            speed = Mathf.Clamp(speed, 0, SpeedPeriod.Length - 1);
            double h = hue;
            // A nonzero period moves the hue one full turn per period: hue 0.9, t = 30, period 60
            // gives 1.4, which wraps to 0.4 below; HSV value is fixed at 1.
            if (SpeedPeriod[speed] > 0f) h = hue + t / SpeedPeriod[speed];
            h -= Math.Floor(h);
            return Color.HSVToRGB((float)h, Mathf.Clamp01(sat), 1f);
        }

        // Siła światła z jasności gałki: większa gałka świeci mocniej i dalej.
        internal const float IntensityCap = 2.5f;
        /// <summary>
        /// Gain maps from 0.2–4 onto 0–1 (clamped), then onto 0.75–2.8, and is scaled by 0.9 and
        /// Bright: bright at gain 4 gives 2.52, capped to 2.5; dimmed at gain 4 gives about 1.01;
        /// off gives 0.
        /// </summary>
        internal static float Intensity(int mode, float gain)
            => Mathf.Min(2.5f, 0.9f * Bright(mode)
                * Mathf.Lerp(0.75f, 2.8f, Mathf.InverseLerp(GainMin, GainMax, gain)));
        /// <summary>
        /// Only the bright mode uses base 7, so range spans 4.2 at gain 0.2 to 31.5 at gain 4;
        /// every other mode, including off, uses base 5.
        /// </summary>
        internal static float Range(int mode, float gain)
            => (mode == 0 ? 7f : 5f) * Mathf.Lerp(0.6f, 4.5f, Mathf.InverseLerp(GainMin, GainMax, gain));

        // Unosi kule ponad walec, żeby nic nie chowało ich w podłodze.
        internal const string ZSize = "mr_lamp_size";
        internal const string ZHeight = "mr_lamp_height";
        internal const float HeightMax = 2f;
        /// <summary>
        /// Size 1 and height 0.5 give 0.11 + 0.12 (OffAlpha's value as a fixed offset) + 0.5 =
        /// 0.73.
        /// </summary>
        internal static float OrbLift(float size, float height)
            => 0.11f * Mathf.Clamp(size, SizeMin, 9f) + OffAlpha + Mathf.Clamp(height, 0f, HeightMax);

        internal const float HoldSec = 0.55f;

        internal const string ZGain = "mr_lamp_gain";
        internal const float GainMin = 0.2f;
        internal const float GainMax = 4f;

        // Barwa i prędkość żywego światła.
        internal const string ZHue = "mr_lamp_hue";
        internal const string ZSat = "mr_lamp_sat";
        internal const string ZSpeed = "mr_lamp_speed2";
        internal const float DefHue = 0.07f;       // ognisko
        internal const float DefSat = 0.85f;

        internal const string ZFx = "mr_lamp_fx";

        // Grzeje się tylko świecąca żarówka.
        internal const float HeatRadius = 3.5f;

        // Barwa = seria warstw.
        internal static Color PartColor(int mode, int part, Color c, float breathe,
                                        float gain01 = 0.5f)
        {
            // Part 0 keeps the colour at alpha 0.92, part 1 is mixed 45% toward white with alpha
            // 0.85 × breathe (DefSat's value), and any higher part uses alpha 0.35 × breathe.
            if (mode == 0)
            {
                if (part == 0) return new Color(c.r, c.g, c.b, 0.92f);
                if (part == 1)
                {
                    var w = Color.Lerp(c, Color.white, 0.45f);
                    return new Color(w.r, w.g, w.b, DefSat * breathe);
                }
                return new Color(c.r, c.g, c.b, 0.35f * breathe);
            }
            if (mode == 1) // przygaszona nadal świeci
            {
                // gain01 sets both the darkening and part 1's alpha: at 0.5 the colour is scaled
                // by 0.55 and part 1's alpha is 0.375; parts above 1 are fully transparent.
                float p = Mathf.Lerp(0.30f, 0.80f, Mathf.Clamp01(gain01));
                if (part == 0) return new Color(c.r * p, c.g * p, c.b * p, 0.88f);
                if (part == 1) return new Color(c.r * p, c.g * p, c.b * p,
                                                Mathf.Lerp(0.15f, 0.60f, Mathf.Clamp01(gain01)));
                return new Color(c.r, c.g, c.b, 0f);
            }
            // zgaszona — widoczna tylko pierwsza warstwa
            var b = Color.Lerp(c, Color.white, 0.6f);
            // Only part 0 draws, mixed 60% toward white at alpha 0.12; other parts return
            // transparent black.
            if (part != 0) return new Color(0, 0, 0, 0);
            return new Color(b.r, b.g, b.b, OffAlpha);
        }
        internal const float OffAlpha = 0.12f;

        /// <summary>
        /// Each step is under half of the one before (0.06 &lt; 0.15, 0.30 &lt; 0.375), as SelfTest
        /// requires.
        /// </summary>
        internal static float OrbAlpha(int mode)
            => mode == 0 ? 0.75f : mode == 1 ? 0.30f : 0.06f;

        /// <summary>
        /// Returns one label per failed check; an empty list means every rule held.
        /// </summary>
        internal static List<string> SelfTest()
        {
            var f = new List<string>();
            if (NextMode(0) != 1 || NextMode(1) != 2 || NextMode(2) != 0) f.Add("cykl E");
            if (Heats(2) || !Heats(1)) f.Add("ciepło tylko gdy świeci");
            if (ColorFor(0.5f, 1f, 0, 0) != ColorFor(0.5f, 1f, 0, 999)) f.Add("stała barwa się zmienia");
            // Speed 1 has a 60 s period, so t = 20 moves hue 0 to about 0.333 (red to green), well
            // above the 0.3 summed-channel threshold.
            var r1 = ColorFor(0f, 1f, 1, 0);
            var r2 = ColorFor(0f, 1f, 1, 20);
            if (Mathf.Abs(r1.r - r2.r) + Mathf.Abs(r1.g - r2.g) + Mathf.Abs(r1.b - r2.b) < 0.3f) f.Add("tęcza nie zmienia odcienia");
            var seen = new HashSet<string>();
            for (int i = 0; i < PresetHue.Length; i++)
                seen.Add(PresetHue[i].ToString("0.00") + "/" + PresetSat[i].ToString("0.00"));
            if (seen.Count != PresetHue.Length) f.Add("dwie takie same barwy");
            // kontrast stanów: każdy kolejny różni się ≥2×
            if (OrbAlpha(2) >= OrbAlpha(1) * 0.5f || OrbAlpha(1) >= OrbAlpha(0) * 0.5f) f.Add("stany kuli za podobne");
            if (Intensity(0, 4f) > 2.5001f) f.Add("jasność przepala");
            // The strongest gain must more than double the weakest range: 31.5 against 8.4.
            if (Range(0, 4f) <= Range(0, 0.2f) * 2f) f.Add("jasność prawie nic nie zmienia");
            return f;
        }
    }
}
