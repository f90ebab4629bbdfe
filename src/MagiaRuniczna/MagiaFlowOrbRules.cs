/*
 * Pure rules behind the mana-flow orb on the HUD, with no side effects. They cover the
 * configuration keys with their defaults and clamping ranges, the size migration, screen-height
 * scaling, placement in the bottom-right corner, number and time text in Polish culture, and the
 * alpha curves for halo, rim and ring. Inputs pass through Sane or Sat, so NaN, infinite or
 * out-of-range values become a default or a 0–1 value instead of reaching drawing code. Scale and
 * the overlap test come from MagiaKeyBarRules, so the orb scales and collides like the key bar.
 * SelfTest checks the rules against fixed expected values and names the first group that fails.
 */
namespace MagiaRuniczna;

using System;
using System.Globalization;

// Kula przepływu many na HUD: czyste reguły — klucze i granice konfiguracji,
// skala, rozmieszczenie w prawym dolnym rogu, formatowanie liczb i czasu
// oraz krzywe przezroczystości halo, obrzeża i pierścienia.

internal static class MagiaFlowOrbRules
{
    internal const string OnKey = "KulaPrzeplywuV1";
    internal const string SizeKey = "KulaPrzeplywuRozmiarV1";
    internal const string AlphaKey = "KulaPrzeplywuPrzezroczystoscV1";
    internal const string OffXKey = "KulaPrzeplywuPrzesuniecieXV1";
    internal const string OffYKey = "KulaPrzeplywuPrzesuniecieYV1";
    /// <summary>
    /// FreeText and TimeText use this culture, so the decimal separator is a comma, as the
    /// self-test expects ("0,6 Y/s").
    /// </summary>
    const string Pl = "pl-PL";
    internal const float DefaultSize = 0.61f;
    // Poprzedni rozmiar domyślny; MigrateSize zamienia go na DefaultSize.
    internal const float OldDefaultSize = 0.85f;
    /// <summary>
    /// OrbDiameter clamps the stored size multiplier to this range, so at 1080p the diameter stays
    /// between 74 and 296 px.
    /// </summary>
    internal const float MinSize = 0.5f, MaxSize = 2f;
    internal const string SizeMigrateKey = "KulaPrzeplywuRozmiarMigracja509V1";
    internal const float DefaultAlpha = 0.95f;
    internal const float MinAlpha = 0.25f, MaxAlpha = 1f;
    internal const float DefaultOff = 0f;
    /// <summary>
    /// Offsets are in 1080p pixels and Place multiplies them by Scale; 900 is enough to push a
    /// size-1 orb off a 1920×1080 screen.
    /// </summary>
    internal const float MinOff = 0f, MaxOff = 900f;
    internal const float OrbPx = 148f;       // średnica kuli przy 1080p i rozmiarze 1
    /// <summary>
    /// Place positions a square box of diameter × RingFactor, so the ring, not the bare orb,
    /// decides margins and collisions: 148 × 1.3 = 192.4 px at 1080p.
    /// </summary>
    internal const float RingFactor = 1.3f;
    internal const float HaloFactor = 1.55f;
    internal const float MarginPx = 18f;
    internal const float GapPx = 6f;
    internal const float SparkStart = 2f, SparkFull = 8f;
    internal const float Eps = 0.0001f;
    /// <summary>
    /// UpkeepPulse repeats every 6 s, blinks during the first 0.9 s of each period and peaks at
    /// 0.45; RingAlpha also uses UpkeepPeak as its meditation gain.
    /// </summary>
    internal const float UpkeepPeriod = 6f;
    internal const float UpkeepBlink = 0.9f;
    internal const float UpkeepPeak = 0.45f;

    /// <summary>
    /// Since &amp;&amp; binds tighter than ||, the test reads NaN || (far from 0.85 &amp;&amp; far
    /// from 1.0): only values within Eps of 0.85 or 1.0 become 0.61, so 1.2 stays 1.2.
    /// </summary>
    internal static float MigrateSize(float v)
    {
        // Zapisany poprzedni rozmiar domyślny (albo 1,0) zastępuje się nowym
        // domyślnym; każda inna wartość, także NaN, zostaje bez zmian.
        if (float.IsNaN(v) || Math.Abs(v - OldDefaultSize) >= Eps
            && Math.Abs(v - 1.0f) >= Eps)
            return v;
        return DefaultSize;
    }

    /// <summary>
    /// NaN and ±infinity give def; anything else is clamped to [lo, hi], e.g. Sane(9, 0.5, 2, 0.61)
    /// = 2.
    /// </summary>
    internal static float Sane(float v, float lo, float hi, float def) =>
        float.IsNaN(v) || float.IsInfinity(v) ? def : v < lo ? lo : v > hi ? hi : v;
    internal static float Sat(float v) =>
        float.IsNaN(v) || v < 0f ? 0f : v > 1f ? 1f : v;
    // Skala taka sama jak paska klawiszy (BarScale).
    internal static float Scale(float sh) => MagiaKeyBarRules.BarScale(sh);
    // Rozmiar 1 daje dokładnie OrbPx przy 1080p; rozmiar spoza zakresu jest ograniczany.
    internal static float OrbDiameter(float sh, float sizeMul) =>
        OrbPx * Scale(sh) * Sane(sizeMul, MinSize, MaxSize, DefaultSize);
    /// <summary>
    /// Gives the share of total still free, from 0 to 1. A tiny or zero total, NaN or a
    /// non-positive free value gives 0, and free above total saturates, so Fraction(5, 4) = 1.
    /// </summary>
    internal static float Fraction(float free, float total) =>
        float.IsNaN(free) || float.IsNaN(total) || total <= Eps || free <= 0f
            ? 0f : Sat(free / total);
    /// <summary>
    /// Complement of Fraction, except that an invalid total gives 0 rather than 1, so an empty pool
    /// never reads as fully held; Held(3, 4) = 0.25 and Held(9, 4) = 0.
    /// </summary>
    internal static float Held(float free, float total) =>
        float.IsNaN(total) || total <= Eps ? 0f : 1f - Fraction(free, total);
    // Intensywność iskier (0–1): zero do SparkStart, pełna od SparkFull.
    internal static float Intensity(float total) => Sat((total - SparkStart) / (SparkFull - SparkStart));

    // Dziesiąte części z zaokrągleniem, żeby zużycie 0,64 było pokazywane jako 0,6 Y/s.
    internal static int Tenths(float v)
    {
        // Rounds half up to tenths: 0.64 → 6.9 → 6 and 9.96 → 100.1 → 100. NaN and non-positive
        // values give 0. Anything above 999.9, including +infinity, caps at 9999, so the int cast
        // cannot overflow.
        return float.IsNaN(v) || v <= 0f
            ? 0
            : v > 999.9f ? 9999 : (int)(v * 10f + 0.5f);
    }
    internal static string FreeText(float v)
    {
        int t = Tenths(v);
        var c = CultureInfo.GetCultureInfo(Pl);
        // From 100 tenths (10.0) upward, the value shows as a whole number rounded half up with (t
        // + 5) / 10, so 124 → "12" and 9999 → "1000". Below that it keeps one decimal with the
        // culture's separator, so 6 → "0,6 Y/s".
        return t >= 100
            ? ((t + 5) / 10).ToString(c) + " Y/s"
            : (t / 10).ToString(c) + c.NumberFormat.NumberDecimalSeparator
              + (t % 10).ToString(c) + " Y/s";
    }
    internal static string TimeText(float sec)
    {
        if (float.IsNaN(sec) || sec <= 0f) return "0:00";
        // Rounds up, so 0.2 s left reads "0:01" and 272.2 s reads "4:33"; the cap keeps minutes to
        // two digits.
        int s = (int)Math.Ceiling(sec);
        if (s > 5999) s = 5999; // nie więcej niż 99:59
        var c = CultureInfo.GetCultureInfo(Pl);
        int r = s % 60;
        return (s / 60).ToString(c) + ":" + (r < 10 ? "0" : "") + r.ToString(c);
    }
    // Pełne sekundy zaokrąglone w górę, najwyżej 5999; NaN i wartości ujemne dają 0.
    internal static int Seconds(float sec)
    {
        if (float.IsNaN(sec) || sec <= 0f) return 0;
        if (sec > 5999f) return 5999;
        return (int)Math.Ceiling(sec);
    }

    // Kula jest widoczna tylko gdy spełnione są wszystkie warunki i gracz jej nie ukrył.
    internal static bool Show(bool keyOn, int scope, int threshold, bool flowOn,
                              bool inGame, bool alive, bool userHidden) =>
            keyOn && scope >= threshold && flowOn && inGame && alive
            && !userHidden;
    // Prawy dolny róg z marginesem i przesunięciem; kolizja z paskiem klawiszy
    // albo panelem odsuwa kulę nad nie. Zwraca false, gdy kula nie mieści się
    // na ekranie.
    internal static bool Place(float sw, float sh, float sizeMul, float offX, float offY,
                               bool hasBar, float bx, float by, float bw, float bh,
                               bool hasPanel, float px, float py, float pw, float ph,
                               out float x, out float y, out float ring)
    {
        float s = Scale(sh);
        float gap = GapPx * s;
        ring = OrbDiameter(sh, sizeMul) * RingFactor;
        // Example at 1920×1080, size 1 and no offset: ring = 192.4, x = 1920 − 18 − 192.4 = 1709.6
        // and y = 869.6. Offsets only move the orb left and up.
        x = sw - MarginPx * s - ring - Sane(offX, MinOff, MaxOff, 0f) * s;
        y = sh - MarginPx * s - ring - Sane(offY, MinOff, MaxOff, 0f) * s;
        // A collision only lifts the orb, to gap pixels above the obstacle. The second pass
        // catches a lift above the panel that lands on the bar, or the reverse. Example: size 1.5
        // gives ring 288.6 and y 773.4, which meets a bar at y 792, so y becomes 792 − 6 − 288.6 =
        // 497.4.
        for (int pass = 0; pass < 2; pass++)
        {
            if (hasBar && MagiaKeyBarRules.Overlap(x, y, ring, ring, bx, by, bw, bh))
                y = by - gap - ring;
            if (hasPanel && MagiaKeyBarRules.Overlap(x, y, ring, ring, px, py, pw, ph))
                y = py - gap - ring;
        }
        // x, y and ring are still set when this returns false. A lift or a large offset can make y
        // negative: offset 900 gives y = 869.6 − 900 < 0.
        return x >= 0f && y >= 0f && ring > 1f;
    }

    static float Sin(float v) => (float)Math.Sin(v);
    // Przezroczystości halo niebieskiego i złotego, obrzeża i pierścienia.
    internal static float HaloBlueAlpha(float breath, float pulse, float vis) =>
        Sat((0.52f + 0.13f * Sin(breath) + 0.5f * pulse) * vis);
    internal static float HaloGoldAlpha(float med, float breath, float vis) =>
        Sat(med * (0.62f + 0.18f * Sin(breath + 1.3f)) * vis);
    internal static float RimAlpha(float med, float breath, float vis) =>
        Sat(med * (0.82f + 0.18f * Sin(breath)) * vis);
    /// <summary>
    /// Equals 0.5 + 0.45·med, so full meditation gives exactly 0.95, the value SelfTest compares
    /// with DefaultAlpha.
    /// </summary>
    internal static float RingAlpha(float med, float vis) =>
        Sat((0.5f + UpkeepPeak * Sat(med)) * vis);
    /// <summary>
    /// Only the first UpkeepBlink seconds of each period give a half-sine up to UpkeepPeak. Time
    /// 12.45 is phase 0.45 and gives the full 0.45, while time 13 gives 0. Off, NaN, infinite or
    /// negative time gives 0.
    /// </summary>
    internal static float UpkeepPulse(float t, bool on) =>
        !on || float.IsNaN(t) || float.IsInfinity(t) || t < 0f
            ? 0f
            : t % UpkeepPeriod is float ph && ph < UpkeepBlink
                ? UpkeepPeak * (float)Math.Sin(Math.PI * ph / UpkeepBlink)
                : 0f;
    internal static float BodyAlpha(float vis, float cfgAlpha) =>
        Sat(vis) * Sane(cfgAlpha, MinAlpha, MaxAlpha, DefaultAlpha);

    // Pomarańczowe obrzeże przy trzymanej manie; do 0,005 niewidoczne.
    internal static float HeldRimAlpha(float held, float breath) =>
        held <= 0.005f ? 0f
            : Math.Min(DefaultAlpha, 0.55f + 0.4f * Math.Min(1f, held * 3f)) *
              (OldDefaultSize + 0.15f * (float)Math.Sin(breath));

    /// <summary>
    /// Runs the groups in order and stops at the first failure. It writes a short label to detail,
    /// or the actual strings for text checks, and leaves detail empty on success.
    /// </summary>
    internal static bool SelfTest(out string detail)
    {
        // HeldRimAlpha(0.2, 0) = min(0.95, 0.55 + 0.4 × 0.6) × (0.85 + 0) = 0.79 × 0.85 ≈ 0.67,
        // above the 0.5 bound.
        if (HeldRimAlpha(0f, 0f) != 0f || HeldRimAlpha(0.2f, 0f) < 0.5f)
        {
            detail = "819g pomarańczowy brzeg przy obciążeniu";
            return false;
        }
        detail = "";


        // Kolory i krzywe: warianty graniczne (pulse 0/1 · visibility 0/1) i przezroczystość z konfiguracji.
        if (HaloBlueAlpha(0f, 0f, 1f) != 0.52f || HaloBlueAlpha(0f, 1f, 1f) != 1f
            || HaloBlueAlpha(0f, 0f, 0f) != 0f || HaloGoldAlpha(0f, 1f, 1f) != 0f
            || RimAlpha(0f, 1f, 1f) != 0f || Math.Abs(RimAlpha(1f, 0f, 1f) - 0.82f) > 0.00001f
            || RingAlpha(0f, 1f) != 0.5f || Math.Abs(RingAlpha(1f, 1f) - DefaultAlpha) > 0.00001f
            || BodyAlpha(1f, float.NaN) != DefaultAlpha || BodyAlpha(1f, 0f) != MinAlpha
            || BodyAlpha(0.5f, 1f) != 0.5f)
        {
            detail = "parametry rysowania";
            return false;
        }

        if (Fraction(3f, 4f) != 0.75f || Fraction(0f, 4f) != 0f || Fraction(5f, 4f) != 1f
            || Fraction(1f, 0f) != 0f || Fraction(float.NaN, 4f) != 0f
            || Fraction(1f, float.NaN) != 0f || Fraction(-2f, 4f) != 0f)
        {
            detail = "Fraction";
            return false;
        }
        if (Held(3f, 4f) != MinAlpha || Held(4f, 4f) != 0f || Held(0f, 4f) != 1f
            || Held(0f, 0f) != 0f || Held(1f, float.NaN) != 0f || Held(9f, 4f) != 0f)
        {
            detail = "Held";
            return false;
        }
        // Iskry: zakres 2–8; liczy się total, nie wypełnienie.
        if (Intensity(1f) != 0f || Intensity(2f) != 0f
            || Math.Abs(Intensity(5f) - 0.5f) > 0.00001f
            || Intensity(8f) != 1f || Intensity(100f) != 1f || Intensity(float.NaN) != 0f)
        {
            detail = "Intensity";
            return false;
        }


        // Formatowanie przepływu i czasu (sekundy → M:SS).
        if (FreeText(.64f) != "0,6 Y/s" || FreeText(1f) != "1,0 Y/s"
            || FreeText(9.94f) != "9,9 Y/s" || FreeText(9.96f) != "10 Y/s"
            || FreeText(12.4f) != "12 Y/s" || FreeText(-3f) != "0,0 Y/s"
            || FreeText(float.NaN) != "0,0 Y/s"
            || FreeText(float.PositiveInfinity) != "1000 Y/s")
        {
            detail = "FreeText " + FreeText(.64f) + " | " + FreeText(9.96f) + " | "
                + FreeText(float.PositiveInfinity);
            return false;
        }
        if (TimeText(300f) != "5:00" || TimeText(272.2f) != "4:33" || TimeText(59.01f) != "1:00"
            || TimeText(0.2f) != "0:01" || TimeText(0f) != "0:00" || TimeText(float.NaN) != "0:00"
            || TimeText(1e9f) != "99:59")
        {
            detail = "TimeText " + TimeText(272.2f) + " " + TimeText(1e9f);
            return false;
        }
        if (Tenths(.64f) != 6 || Tenths(float.NaN) != 0
            || Seconds(272.2f) != 273 || Seconds(-1f) != 0)
        {
            detail = "Tenths/Seconds";
            return false;
        }

        // These expected diameters imply a scale that grows with screen height: 2160p doubles 148
        // to 296 and 720p gives two thirds, 98.67. Size 9 clamps to 2, and NaN falls back to 0.61.
        if (OrbDiameter(1080f, 1f) != OrbPx || Math.Abs(OrbDiameter(2160f, 1f) - 296f) > 0.01f
            || Math.Abs(OrbDiameter(720f, 1f) - 98.666664f) > 0.01f
            || OrbDiameter(1080f, 9f) != 2f * OrbPx
            || Math.Abs(OrbDiameter(1080f, float.NaN) - DefaultSize * OrbPx) > 0.01f
            || MigrateSize(1f) != DefaultSize || MigrateSize(1.2f) != 1.2f
            || MigrateSize(OldDefaultSize) != DefaultSize
            || OrbDiameter(1080f, 0.1f) != MinSize * OrbPx)
        {
            detail = "OrbDiameter";
            return false;
        }

        if (!Show(true, 5, 5, true, true, true, false)
            || Show(false, 5, 5, true, true, true, false)
            || Show(true, 4, 5, true, true, true, false)
            || Show(true, 5, 5, false, true, true, false)
            || Show(true, 5, 5, true, false, true, false)
            || Show(true, 5, 5, true, true, false, false)
            || Show(true, 5, 5, true, true, true, true))
        {
            detail = "Show";
            return false;
        }

        if (!Place(1920f, 1080f, 1f, 0f, 0f, false, 0f, 0f, 0f, 0f, false, 0f, 0f, 0f, 0f,
                out float x, out float y, out float d)
            || Math.Abs(d - 192.4f) > 0.01f
            || Math.Abs(x - (1902f - d)) > 0.01f || Math.Abs(y - (1062f - d)) > 0.01f)
        {
            detail = "Place róg " + x + " " + y + " " + d;
            return false;
        }
        // Rozmiar 1 mieści się obok paska klawiszy bez ruchu; rozmiar 1,5 nachodzi
        // na pasek i jest odsuwany nad niego.
        float by = 792f;
        // The bar spans y 792–848. A size-1 orb starting at y 869.6 stays clear of it, while size
        // 1.5 starts at y 773.4 and must be lifted.
        Place(1920f, 1080f, 1f, 0f, 0f, true, 400f, by, 1300f, 56f, false, 0, 0, 0, 0, out x, out y, out d);
        if (Math.Abs(y - (1062f - d)) > 0.01f)
        {
            detail = "Place: domyślny rozmiar nie powinien ruszać się przed paskiem klawiszy " + y;
            return false;
        }
        Place(1920f, 1080f, 1.5f, 0f, 0f, true, 400f, by, 1300f, 56f, false, 0, 0, 0, 0, out x, out y, out d);
        if (MagiaKeyBarRules.Overlap(x, y, d, d, 400f, by, 1300f, 56f)
            || Math.Abs(y - (by - 6f - d)) > 0.01f)
        {
            detail = "Place: odsunięcie nad pasek " + y;
            return false;
        }
        Place(1920f, 1080f, 1f, 0f, 0f, false, 0, 0, 0, 0, true, 0f, 700f, 500f, 380f,
            out x, out y, out d);
        if (Math.Abs(y - (1062f - d)) > 0.01f)
        {
            detail = "Place: panel po lewej";
            return false;
        }
        Place(1920f, 1080f, 1f, 100f, 50f, false, 0, 0, 0, 0, false, 0, 0, 0, 0,
            out x, out y, out d);
        if (Math.Abs(x - (1902f - d - 100f)) > 0.01f
            || Math.Abs(y - (1062f - d - 50f)) > 0.01f)
        {
            detail = "Place: przesunięcie";
            return false;
        }
        // Mały ekran i duża kula: jeśli Place zwraca true, kula musi leżeć na ekranie.
        if (Place(400f, 300f, 2f, 0f, 0f, false, 0, 0, 0, 0, false, 0, 0, 0, 0,
                out x, out y, out d))
        {
            if (x < 0f || y < 0f) { detail = "Place: poza ekranem"; return false; }
        }
        // Maksymalne przesunięcie wypycha kulę poza ekran, więc Place zwraca false.
        if (Place(1920f, 1080f, 1f, MaxOff, MaxOff, false, 0, 0, 0, 0, false, 0, 0, 0, 0,
                out x, out y, out d))
        {
            detail = "Place: przesunięcie poza ekran powinno zwrócić false";
            return false;
        }
        // Skala rośnie z wysokością ekranu: 1440p daje większy pierścień i margines.
        Place(2560f, 1440f, 1f, 0f, 0f, false, 0f, 0f, 0f, 0f, false, 0f, 0f, 0f, 0f,
            out x, out y, out d);
        // At 1440p the scale is 4/3, written as 2560/1920, so the ring box is about 256.5 px and
        // the right margin 24 px.
        if (Math.Abs(d - 2560f / 1920f * OrbPx * RingFactor) > 0.05f || Math.Abs(2560f - x - d - MarginPx * (2560f / 1920f)) > 0.05f)
        {
            detail = "Place: skala 1440p";
            return false;
        }
        return true;
    }
}
