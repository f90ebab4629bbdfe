/*
 * Recolours ore and bar icon pixels toward violet and magenta while keeping each pixel's original
 * brightness. Ore pixels blend from a dark violet body to a magenta vein colour, driven by warmth
 * or high luma. Bar pixels get a 22% violet hint plus a magenta band in the middle of vRel. Every
 * target colour goes through SetLuma, so shading survives. Pixels with alpha below 0.04 pass
 * through unchanged. SelfTest checks these properties on fixed sample pixels.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MagiaRuniczna;

internal static class MagiaStarMetalIcon4163Rules
{
    internal const float AlphaCut = 0.04f;
    internal const float OreBodyR = 0.3f;
    internal const float OreBodyG = 0.09f;
    internal const float OreBodyB = 0.48f;
    internal const float OreVeinR = 0.96f;
    internal const float OreVeinG = 0.16f;
    internal const float OreVeinB = 0.6f;
    internal const float BarHintR = 0.48f;
    internal const float BarHintG = 0.26f;
    internal const float BarHintB = 0.58f;
    internal const float BarHintAmt = 0.22f;
    internal const float BandR = 0.96f;
    internal const float BandG = 0.14f;
    internal const float BandB = 0.62f;
    internal const float BandLo0 = 0.3f;
    internal const float BandLo1 = 0.42f;
    internal const float BandHi0 = 0.7f;
    internal const float BandHi1 = 0.58f;

    internal static readonly string[] OreIconBases = { "CopperOre", "SilverOre", "TinOre", "IronOre", "IronScrap", "BlackMetalScrap" };
    internal static readonly string[] BarIconBases = { "Iron", "Silver", "BlackMetal", "Bronze", "Copper", "Tin" };

    /// <summary>
    /// Rec. 601 luma weights.
    /// </summary>
    internal static float Luma(float r, float g, float b) => 0.299f * r + 0.587f * g + 0.114f * b;

    internal static float Clamp01(float x) => x < 0f ? 0f : x > 1f ? 1f : x;

    internal static float SmoothStep(float e0, float e1, float x)
    {
        // Equal edges return 0. Edges given in reverse give a falling step, as BandHi0 and BandHi1
        // do.
        float t = e1 == e0 ? 0f : Clamp01((x - e0) / (e1 - e0));
        return t * t * (3f - 2f * t);
    }

    // Przenosi odcień na zadaną jasność, żeby cieniowanie ikony zostało bez zmian.
    internal static void SetLuma(float r, float g, float b, float y, out float or, out float og, out float ob)
    {
        float l = Luma(r, g, b);
        // Near-black colours are returned unchanged to avoid dividing by almost zero. Because
        // channels are clamped after scaling, a bright target can end up below y.
        if (l < 1e-05f) { or = r; og = g; ob = b; return; }
        float k = y / l;
        or = Clamp01(r * k);
        og = Clamp01(g * k);
        ob = Clamp01(b * k);
    }

    internal static void TintOre(float r, float g, float b, float a, out float or, out float og, out float ob)
    {
        if (a < AlphaCut) { or = r; og = g; ob = b; return; }
        float y = Luma(r, g, b);
        // Example: (0.45, 0.38, 0.24) gives a warmth input of 0.175 and a smoothstep of about
        // 0.10. Its luma of about 0.385 is below 0.62, so bright is 0 and vein is about 0.10.
        float warm = SmoothStep(0.12f, 0.4f, (r + g) * 0.5f - b);
        float bright = SmoothStep(0.62f, 0.9f, y) * 0.7f;
        // The stronger of the two cues decides how far the tint moves from body to vein colour.
        float vein = warm > bright ? warm : bright;
        float tr = OreBodyR + (OreVeinR - OreBodyR) * vein;
        float tg = OreBodyG + (OreVeinG - OreBodyG) * vein;
        float tb = OreBodyB + (OreVeinB - OreBodyB) * vein;
        SetLuma(tr, tg, tb, y, out or, out og, out ob);
    }

    internal static void TintBar(float r, float g, float b, float a, float vRel, out float or, out float og, out float ob)
    {
        if (a < AlphaCut) { or = r; og = g; ob = b; return; }
        float y = Luma(r, g, b);
        // The violet hint is first scaled to the pixel's luma, so blending in 22% of it does not
        // change the brightness.
        SetLuma(BarHintR, BarHintG, BarHintB, y, out float hr, out float hg, out float hb);
        float br = r * (1f - BarHintAmt) + hr * BarHintAmt;
        float bg = g * (1f - BarHintAmt) + hg * BarHintAmt;
        float bb = b * (1f - BarHintAmt) + hb * BarHintAmt;
        SetLuma(br, bg, bb, y, out br, out bg, out bb);
        // The band is 1 for vRel between 0.42 and 0.58, and 0 below 0.3 or above 0.7. For example,
        // vRel 0.5 gives 1 and vRel 0.05 gives 0.
        float band = SmoothStep(BandLo0, BandLo1, vRel) * SmoothStep(BandHi0, BandHi1, vRel);
        SetLuma(BandR, BandG, BandB, y, out float mr, out float mg, out float mb);
        // Dark pixels still get 82% of the band colour, rising to full strength as luma goes from
        // 0.12 to 0.4.
        float w = band * (0.82f + 0.18f * SmoothStep(0.12f, 0.4f, y));
        or = br + (mr - br) * w;
        og = bg + (mg - bg) * w;
        ob = bb + (mb - bb) * w;
    }

    internal static bool SelfTest(out string why)
    {
        var errors = new List<string>();
        if (OreIconBases[0] != "CopperOre" || BarIconBases[0] != "Iron") errors.Add("baza ikon");
        TintOre(0f, 0f, 0f, 0f, out float r, out float g, out float b);
        if (r != 0f || g != 0f) errors.Add("przezroczystość rudy");
        TintOre(0.45f, 0.38f, 0.24f, 1f, out r, out g, out b);
        // The ore check allows the result's luma to be up to 0.07 below the original, because
        // clamping in SetLuma can lose some brightness.
        if (Luma(r, g, b) + 0.02f < Luma(0.45f, 0.38f, 0.24f) - 0.05f) errors.Add("ruda gubi cień");
        if (b <= g) errors.Add("ruda nie jest fioletowa");
        TintBar(0.4f, 0.42f, 0.45f, 1f, 0.05f, out float edgeR, out float edgeG, out float edgeB);
        TintBar(0.4f, 0.42f, 0.45f, 1f, 0.5f, out float midR, out float midG, out float midB);
        // The mid-bar pixel must end up redder than both the edge pixel and its own green channel.
        if (midR <= edgeR || midR <= midG) errors.Add("pas nie jest bardziej magenta niż brzeg");
        why = errors.Count == 0 ? "ikony z waniliowych sprite’ów, magenta akcent, to samo cieniowanie" : string.Join("; ", errors.ToArray());
        return errors.Count == 0;
    }
}
