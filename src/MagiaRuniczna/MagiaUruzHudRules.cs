/*
 * Computes the text and screen placement of the one-line Uruz hint shown above the health panel,
 * as pure functions of screen size and obstacle rectangles. Short formats its three values through
 * Num. HintTop gives the anchor line, and Scale, OutlinePx and FontPx size the drawing. Place puts
 * the measured text box above that anchor and pushes it up past the key bar and panel rectangles.
 * SelfTest checks these rules against fixed numbers and reports the first failing case in its
 * detail string.
 */
using System;
using System.Globalization;

namespace MagiaRuniczna;

// Jeden krótki wiersz „Uruz: …” nad panelem zdrowia.
internal static class MagiaUruzHudRules
{
    internal const float RefWidth = 1920f;
    internal const float RefHeight = 1080f;
    internal const float HintDrop = 96f;
    internal const float Gap = 4f;
    internal const float MaxWidthShare = 0.60f;
    internal const float FontBase = 16f;

    /// <summary>
    /// A fixed Polish culture keeps number output the same whatever culture the machine is set to.
    /// </summary>
    private static readonly CultureInfo Pl = CultureInfo.GetCultureInfo("pl-PL");

    // Jedna linia: odporność w procentach i ile wlano z limitu.
    internal static string Short(float totalPct, float poured, float cap)
    {
        return "Uruz: odporność " + Num(totalPct) + "% · wlano " + Num(poured) + "/" + Num(cap);
    }

    private static string Num(float v)
    {
        // NaN, infinities and negative values all print as 0.
        if (float.IsNaN(v) || float.IsInfinity(v) || v < 0f) v = 0f;
        // The "0" format rounds to a whole number with no group separators: 14.6 gives "15" and
        // 161.6 gives "162", as the self-test expects.
        return v.ToString("0", Pl);
    }

    // Granica panelu zdrowia: środek ekranu plus 96 px dla ekranu 1920×1080, skalowane do
    // bieżącej wysokości; 636 lub 434 px przy 1080 lub 737 px.
    internal static float HintTop(float sw, float sh)
    {
        // The sw argument is not used, so only the height sets the result; a non-positive height
        // falls back to scale 1.
        float S = sh > 0f ? sh / RefHeight : 1f;
        // The result is half the height plus the scaled drop. At 737 px this is 368.5 + 96 ×
        // 0.6824 ≈ 434.01, and at 1440 px it is 720 + 128 = 848.
        return sh * 0.5f + HintDrop * S;
    }

    internal static float Scale(float sh)
    {
        return MagiaKeyBarRules.BarScale(sh);
    }

    // Kontur 1,2 px przy 1080 px ekranu, co najmniej 1 px.
    internal static int OutlinePx(float sh)
    {
        // Adding 0.5 before the int cast rounds positive values to nearest: at scale 1, 1.7 casts
        // to 1.
        int px = (int)(1.2f * Scale(sh) + 0.5f);
        return px < 1 ? 1 : px;
    }

    // Rozmiar czcionki: 16 px przy 1080 px ekranu.
    internal static int FontPx(float sh)
    {
        // At scale 1, 16.5 casts to 16. The self-test expects 8 px at a height of 100 px and 32 px
        // at 100000 px.
        return (int)(FontBase * Scale(sh) + 0.5f);
    }

    // Wiersz wyśrodkowany poziomo, najwyżej 60% szerokości ekranu, tuż nad granicą panelu z odstępem
    // 4 px (skalowanym); przeszkody przesuwają go w górę z takim samym odstępem. Brak miejsca → false.
    internal static bool Place(float sw, float sh, float textW, float textH,
        bool hasBar, float bx, float by, float bw, float bh,
        bool hasPanel, float px, float py, float pw, float ph,
        out float x, out float y, out float w)
    {
        float S = Scale(sh);
        float m = Gap * S;
        float maxW = sw * MaxWidthShare;
        // Text wider than 60% of the screen is clamped, so 5000 px on a 1920 px screen gives 1152.
        w = textW < maxW ? textW : maxW;
        x = (sw - w) * 0.5f;
        // The box bottom sits one gap above the anchor. At 1080 px, with a 4 px gap and 20 px
        // text, y = 636 − 4 − 20 = 612.
        y = HintTop(sw, sh) - m - textH;
        // Two passes are needed because clearing the panel can move the box into the bar. In the
        // self-test, with y = 612, the bar at 566–596 misses the box, the panel at 606–656 pushes
        // it to 582, and the second pass clears the bar, giving 542.
        for (int pass = 0; pass < 2; pass++)
        {
            if (hasBar && MagiaKeyBarRules.Overlap(x, y, w, textH, bx, by, bw, bh))
                y = by - m - textH;
            if (hasPanel && MagiaKeyBarRules.Overlap(x, y, w, textH, px, py, pw, ph))
                y = py - m - textH;
        }
        // The out values are still set when false is returned, so a caller must check the result
        // before drawing.
        return y >= 0f;
    }

    // Asercje na czystych regułach: format jedynej linii, margines 4 px, zakres ekranu, odsunięcie nad
    // pasek klawiszy i panel zdrowia.
    internal static bool SelfTest(out string detail)
    {
        // Each check returns at its first failure with a description; detail stays empty on
        // success.
        detail = "";
        if (Short(10f, 162f, 600f) != "Uruz: odporność 10% · wlano 162/600") { detail = "linia " + Short(10f, 162f, 600f); return false; }
        if (Short(float.NaN, -3f, float.PositiveInfinity) != "Uruz: odporność 0% · wlano 0/0") { detail = "NaN/ujemne/nieskończone"; return false; }
        if (Short(14.6f, 161.6f, 600f) != "Uruz: odporność 15% · wlano 162/600") { detail = "zaokrąglenie"; return false; }
        float hint = HintTop(RefWidth, RefHeight);
        if (Math.Abs(hint - 636f) > 0.01f || Math.Abs(HintTop(1024f, 737f) - 434.0111f) > 0.05f ||
            Math.Abs(HintTop(2560f, 1440f) - 848f) > 0.01f)
            { detail = "HintTop " + hint + " " + HintTop(1024f, 737f) + " " + HintTop(2560f, 1440f); return false; }
        if (OutlinePx(1080f) != 1 || OutlinePx(1440f) != 2 || OutlinePx(2160f) != 2 || OutlinePx(100f) != 1)
            { detail = "OutlinePx " + OutlinePx(1080f) + " " + OutlinePx(1440f) + " " + OutlinePx(2160f); return false; }
        if (FontPx(1080f) != 16 || FontPx(737f) != 11 || FontPx(1440f) != 21 || FontPx(100f) != 8 || FontPx(100000f) != 32)
            { detail = "FontPx " + FontPx(1080f) + " " + FontPx(737f) + " " + FontPx(1440f); return false; }
        float x, y, w;
        // Obstacle-free placement is the baseline, and its y is reused to build the obstacle
        // rectangles in the later cases.
        Place(1920f, 1080f, 300f, 20f, false, 0f, 0f, 0f, 0f, false, 0f, 0f, 0f, 0f, out x, out y, out w);
        if (Math.Abs(w - 300f) > 0.01f || Math.Abs(x - (1920f - 300f) * 0.5f) > 0.01f || y + 20f > hint)
            { detail = "Place bez przeszkód " + x + " " + y + " " + w; return false; }
        float d;
        Place(1920f, 1080f, 5000f, 20f, false, 0f, 0f, 0f, 0f, false, 0f, 0f, 0f, 0f, out _, out _, out d);
        if (Math.Abs(d - 1920f * MaxWidthShare) > 0.01f) { detail = "szerokość ograniczona do 60% ekranu " + d; return false; }
        float xb, yb, wb;
        if (!Place(1920f, 1080f, 300f, 20f, true, 500f, y + 5f, 900f, 90f, false, 0f, 0f, 0f, 0f, out xb, out yb, out wb) ||
            MagiaKeyBarRules.Overlap(xb, yb, wb, 20f, 500f, y + 5f, 900f, 90f) || yb >= y || Math.Abs(yb - (y + 5f - 4f - 20f)) > 0.01f)
            { detail = "odsunięcie nad pasek klawiszy z odstępem 4 px " + yb; return false; }
        float xp, yp, wp;
        if (!Place(1920f, 1080f, 300f, 20f, false, 0f, 0f, 0f, 0f, true, 700f, y - 10f, 500f, 400f, out xp, out yp, out wp) ||
            MagiaKeyBarRules.Overlap(xp, yp, wp, 20f, 700f, y - 10f, 500f, 400f) ||
            Math.Abs(yp - (y - 10f - 4f - 20f)) > 0.01f)
            { detail = "odsunięcie nad panel zdrowia z odstępem 4 px " + yp; return false; }
        float xs, ys, ws;
        if (!Place(1920f, 1080f, 300f, 20f, true, 500f, y - 46f, 900f, 30f, true, 700f, y - 6f, 500f, 50f, out xs, out ys, out ws) ||
            MagiaKeyBarRules.Overlap(xs, ys, ws, 20f, 500f, y - 46f, 900f, 30f) ||
            MagiaKeyBarRules.Overlap(xs, ys, ws, 20f, 700f, y - 6f, 500f, 50f) ||
            Math.Abs(ys - (y - 46f - 4f - 20f)) > 0.01f)
            { detail = "dwie przeszkody (panel, potem pasek) " + ys; return false; }
        float yn;
        // A bar covering almost the whole screen pushes the box above the top edge, so Place must
        // return false with a negative y.
        if (Place(1920f, 1080f, 300f, 20f, true, 0f, 10f, 1920f, 1000f, false, 0f, 0f, 0f, 0f, out _, out yn, out _) || yn >= 0f)
            { detail = "brak miejsca na ekranie ma dać false " + yn; return false; }
        return true;
    }
}
