/*
 * Holds the fixed values for the star steel bar and its impact beacon, plus a procedural shading
 * model for the bar's look. BeaconFade turns seconds since impact into an opacity factor, which
 * MagiaStarSky.Frame applies to the pillar and its light. The second class hashes lattice points
 * into value noise, sums five octaves of it, and masks a horizontal band with two smoothsteps.
 * From that it returns a tinted colour and an emission strength. Each class has a SelfTest that
 * pins its constants or samples its functions, and it reports failed checks as one joined string.
 */
using System;
using System.Collections.Generic;

namespace MagiaRuniczna
{
    /// <summary>
    /// Ruda z bryły zostaje, a gwiezdna stal powstaje 1:1 w piecu hutniczym.
    /// </summary>
    internal static class MagiaStarSteel4160Rules
    {
        internal const string Metal = "MagiaRuniczna_GwiezdnyMetal";
        internal const string Steel = "MagiaRuniczna_GwiezdnaStal";
        internal const string SteelToken = "item_mr_star_steel";
        internal const string SteelNamePl = "Gwiezdna stal";
        internal const string SteelNameEn = "Star steel";
        internal const string SteelDescPl = "Sztabka z gwiezdnego metalu, przetopiona w piecu hutniczym. Potrzebna do Runicznego kowadła i broni inżyniera, kociołka runicznego, Bifrostu i jego piedestału.";
        internal const string SteelDescEn = "A bar smelted from star metal in the blast furnace. Needed for the Runic Anvil and the engineer's weapons, the Runic Cauldron, Bifrost and its pedestal.";
        internal const string Furnace = "blastfurnace";
        internal const int RatioFrom = 1, RatioTo = 1, Stack = 50;
        internal const float Weight = 2f;
        internal const bool Teleportable = false;
        /// <summary>
        /// The pillar spans 2 to 90 units above the impact point, and SelfTest requires exactly
        /// these values.
        /// </summary>
        internal const float BeaconStart = 2f, BeaconEnd = 90f, BeaconWidth = 2f;
        internal const float BeaconAlphaBase = 0.95f, BeaconAlphaTop = 0.55f;
        internal const float BeaconFullSeconds = 60f;
        internal const float LightRange = 30f, LightIntensity = 2.5f;
        internal const float GoldR = 1f, GoldG = 0.78f, GoldB = 0.4f;

        /// <summary>
        /// Returns 1 up to and including BeaconFullSeconds, then falls linearly to 0 at duration.
        /// With duration 120, at 90 s the tail is 60 s, so the result is 1 - 30/60 = 0.5. From 120
        /// s on, the second check gives 0. The duration check runs before the full-strength check,
        /// so with a duration of 60 or less the result is 0 as soon as that duration is reached.
        /// </summary>
        internal static float BeaconFade(float secondsAfterImpact, float duration)
        {
            if (secondsAfterImpact <= 0f) return 1f;
            if (secondsAfterImpact >= duration) return 0f;
            if (secondsAfterImpact <= BeaconFullSeconds) return 1f;
            float tail = duration - BeaconFullSeconds;
            if (tail <= 0.01f) return 0f;
            return Math.Max(0f, 1f - ((secondsAfterImpact - BeaconFullSeconds) / tail));
        }
        /// <summary>
        /// SelfTest checks the first entry of this array and of the next one, so their order
        /// matters.
        /// </summary>
        internal static readonly string[] OreItemBases = { "BlackMetalScrap", "IronScrap", "CopperOre", "TinOre", "SilverOre" };
        internal static readonly string[] BarItemBases = { "Iron", "BlackMetal", "Bronze", "Copper", "Tin" };
        internal static readonly string[] BodyMatBases = { "Iron", "BlackMetal", "Bronze", "Copper", "stone_wall_1x1", "iron_wall_1x1" };

        /// <summary>
        /// Adds a label for each failed check. It returns true with a summary when nothing failed,
        /// and otherwise false with the labels joined by "; ".
        /// </summary>
        internal static bool SelfTest(out string why)
        {
            List<string> bad = new List<string>();
            if (Math.Abs(RatioFrom - RatioTo) > 1e-4f) bad.Add("stos/waga/teleport");
            if (Math.Abs(BeaconWidth - 2f) > 1e-4f || Math.Abs(BeaconStart - 2f)>1e-4f || Math.Abs(BeaconEnd - 90f)>1e-4f) bad.Add("słup wymiary");
            if (Math.Abs(BeaconAlphaTop - 0.55f) > 1e-4f || Math.Abs(BeaconAlphaBase - 0.95f) > 1e-4f) bad.Add("słup alfa");
            if (Math.Abs(BeaconFullSeconds - 60f) > 1e-4f) bad.Add("słup czas");
            if (Math.Abs(LightRange - 30f) > 1e-4f || Math.Abs(LightIntensity - 2.5f) > 1e-4f) bad.Add("światło");
            if (Math.Abs(BeaconFade(0f, 120f) - 1f) > 1e-3f || Math.Abs(BeaconFade(60f, 120f) - 1f) > 1e-3f) bad.Add("zanik pełny");
            // At 90 s the fade must be within 0.02 of 0.5, and at 120 s it must be 0, matching the
            // worked values in BeaconFade.
            if (Math.Abs(BeaconFade(BeaconEnd, 120f) - 0.5f) > 0.02f || BeaconFade(120f, 120f) > 1e-3f) bad.Add("zanik ogon");

            if (OreItemBases[0] != "BlackMetalScrap" || BarItemBases[0] != "Iron") bad.Add("baza siatki");
            why = bad.Count == 0 ? "ruda zostaje, stal 1:1 w piecu hutniczym, słup 90 m" : string.Join("; ", bad.ToArray());
            return bad.Count == 0;
        }
    }

    /// <summary>
    /// Sztabka gwiezdnej stali: ciemne ciało i świecące podłużne pasmo.
    /// </summary>
    internal static class MagiaStarSteel4164Rules
    {
        internal const float TintR = .62f, TintG = .14f, TintB = .55f;
        internal const float BodyR = .58f, BodyG = .13f, BodyB = .50f;
        internal const float StripeR = .95f, StripeG = .14f, StripeB = .72f, BandCenter = .52f;
        /// <summary>
        /// Distances in v from BandCenter: the core mask rises from 0 at 0.13 to 1 at 0.04, and the
        /// softer mask rises from 0 at 0.10 to 1 at 0.055.
        /// </summary>
        internal const float BandInner = .04f, BandOuter = .13f, BandEdge = .10f, BandMid = .055f;
        internal const float BandAmt = .85f, EdgeAmt = .25f;
        internal const float EmitBase = .10f, EmitBand = .55f;

        internal static float Clamp01(float x) { return x < 0f ? 0f : (x > 1f ? 1f : x); }
        internal static float Lerp(float a, float b, float t) { return a + (b - a) * t; }
        /// <summary>
        /// Equal edges return 0 rather than dividing by zero. Passing e0 larger than e1 flips the
        /// curve, so the result is 1 at small x. For e0 0.13, e1 0.04 and x 0.085, t is 0.5 and the
        /// result is 0.5.
        /// </summary>
        internal static float SmoothStep(float e0, float e1, float x)
        {
            float t = e1 == e0 ? 0f : Clamp01((x - e0) / (e1 - e0));
            return t * t * (3f - 2f * t);
        }

        /// <summary>
        /// Mixes two lattice coordinates into a value in 0..1 using wrapping integer arithmetic.
        /// Multiplication binds tighter than &amp;, so the mask clears the sign bit of the product
        /// before the division.
        /// </summary>
        internal static float Hash(int x, int y)
        {
            int h = x * 374761393 + y * 668265263;
            return ((h ^ (h >> 13)) * 1274126177 & 0x7fffffff) / (float)0x7fffffff;
        }
        /// <summary>
        /// Blends the hashes of the four surrounding lattice corners bilinearly, using
        /// smoothstep-eased fractions. Math.Floor keeps negative coordinates in the correct cell.
        /// </summary>
        internal static float ValueNoise(float x, float y)
        {
            int xi = (int)Math.Floor(x), yi = (int)Math.Floor(y);
            float xf = x - xi, yf = y - yi;
            xf = xf * xf * (3f - 2f * xf); yf = yf * yf * (3f - 2f * yf);
            float aa = Hash(xi, yi), ba = Hash(xi + 1, yi), ab = Hash(xi, yi + 1), bb = Hash(xi + 1, yi + 1);
            return Lerp(Lerp(aa, ba, xf), Lerp(ab, bb, xf), yf);
        }
        /// <summary>
        /// Each of the five octaves has twice the frequency and half the weight of the previous
        /// one. Dividing by the weight sum of 1.9375 keeps the result in 0..1.
        /// </summary>
        internal static float Fbm(float x, float y)
        {
            float v = 0f, a = 1f, f = 1f, total = 0f;
            for (int i = 0; i < 5; i++) { v += ValueNoise(x * f, y * f) * a; total += a; a *= .5f; f *= 2f; }
            return v / total;
        }

        internal static void BandTex(float u, float v, out float r, out float g, out float b, out float band)
        {
            /// <summary>
            /// Ciało tło stałe, brudzone niezależnym szumem.
            /// </summary>
            float dirt = .86f + .14f * Fbm(u * 4.2f + 2f, v * 3.4f);
            float mr = BodyR * dirt, mg = BodyG * dirt, mb = BodyB * dirt;

            float y = v > BandCenter ? v - BandCenter : BandCenter - v; // odległość pionowa od środka pasma

            // Ostry pas: stopniowo łagodniejsze krawędzie zostawiają szerszą emisję.
            band = SmoothStep(BandOuter, BandInner, y);
            // The wider mask minus the core mask adds a faint rim beside the band. At the centre
            // both masks are 1, so edge is 0 and amt is 0.85, giving 85 percent of the stripe
            // colour.
            float edge = SmoothStep(BandEdge, BandMid, y) - band;
            float amt = Clamp01(band * BandAmt + edge * EdgeAmt);
            r = Lerp(mr, StripeR, amt);
            g = Lerp(mg, StripeG, amt);
            b = Lerp(mb, StripeB, amt);
        }

        internal static void ShadeBar(float u, float v, out float r, out float g, out float b, out float em)
        {
            float tr, tg, tb, band;
            BandTex(u, v, out tr, out tg, out tb, out band);
            r = Clamp01(tr * TintR);
            g = Clamp01(tg * TintG);
            b = Clamp01(tb * TintB);
            em = EmitBase + band * EmitBand;
        }

        /// <summary>
        /// Sprawdzenie cieniowania. Środek pasma jaśniejszy na kolor niż tło,
        /// tło nie przebija na jasność niż płaska sztabka.
        /// </summary>
        internal static bool SelfTest(out string why)
        {
            // A v of 0.08 lies 0.44 from the band centre, beyond both masks. This sample is
            // therefore pure dirty body with emission 0.10, while the centre sample has emission
            // 0.65.
            float tr, tg, tb, tband;
            ShadeBar(0.5f, .08f, out tr, out tg, out tb, out tband);
            float br, bg, bb, bband;
            ShadeBar(0.5f, BandCenter, out br, out bg, out bb, out bband);
            if (bband <= tband + .15f) { why = "pasmo bez mocniejszej emisji"; return false; }
            if ((br + bb) <= (tr + tb)) { why = "środek nie jest bardziej magenta"; return false; }
            // Computes the Rec. 601 luma of the body sample. With dirt at 1 the tinted body is
            // about 0.36, 0.018 and 0.275, which gives a luma near 0.15.
            if (0.299f * tr + 0.587f * tg + 0.114f * tb > 0.35f) { why = "ciało za jasne jak płaska sztabka"; return false; }
            why = "ikona sztabki: ciemne ciało i świecące pasmo jak w świecie";
            return true;
        }
    }
}
