using System;

namespace MagiaRuniczna;

// Czysty wybór celu stożka Wstęgi (bez Unity): zasięg i kąt względem osi celowania.

internal static class KenazStreamQTreeRules
{
    internal const int Hit = 0;
    internal const int Blocked = 1;
    internal const int OutsideCone = 2;
    internal const int TooFar = 3;

    // Zapas zasięgu i odległość, poniżej której cel trafia zawsze (0,6 m).
    internal const float RangePad = 0.6f;
    internal const float CloseSkip = 0.6f;

    // Wysokości punktów oceny na pniu, w metrach od ziemi: 1,0 / 0,3 / 2,0.
    internal static readonly float[] TrunkHeights = { 1.0f, 0.3f, 2.0f };

    // Geometria celu: odległość i kąt wektora celu (t) względem osi celowania (d).
    // cos = cosinus połowy kąta stożka.
    internal static int Geometry(float tx, float ty, float tz,
        float dx, float dy, float dz, float range, float cos)
    {
        // A NaN vector gives NaN for d; the IsNaN check sends it to TooFar, because every
        // comparison with NaN is false.
        float d = (float)Math.Sqrt(tx * tx + ty * ty + tz * tz);
        if (float.IsNaN(d) || d > range + RangePad) return TooFar;
        // Within 0.6 m the angle test is skipped, so very close targets are hit at any angle; the
        // direction d must be a unit vector.
        if (d > CloseSkip && (tx * dx + ty * dy + tz * dz) / d < cos) return OutsideCone;
        return Hit;
    }

    // Czy sprawdzać linię wzroku: cele bliżej niż CloseSkip trafiają zawsze.
    internal static bool NeedsSight(float dist)
    {
        return dist > CloseSkip;
    }

    // Nazwy wyników (do komunikatu, do logów i do testu).
    internal static string Name(int o)
    {
        switch (o)
        {
            case Hit: return "trafione";
            case Blocked: return "zasłonięte";
            case OutsideCone: return "poza stożkiem";
            case TooFar: return "za daleko";
            default: return "?";
        }
    }

    // Test porównujący dwa kandydaty: czy A powinien wygrać z B (mniejsza wartość
    // = lepszy: Hit < Blocked < OutsideCone < TooFar).
    internal static bool Closer(int a, int b)
    {
        return a < b;
    }

    internal static bool SelfTest(out string why)
    {
        // The half-angle is 20°, so cos ≈ 0.940.
        float cos = (float)Math.Cos(20 * Math.PI / 180);

        // Pień 9,5 m przed sobą trafia; przy osi pochylonej o 15° podstawa
        // trafia, a róg korony nie.
        if (Geometry(0, -0.35f, 9.5f, 0, 0, 1, 10, cos) != Hit)
        { why = "pień 9,5 m przed sobą"; return false; }
        float px = -(float)Math.Sin(15f * Math.PI / 180), pz = (float)Math.Cos(15f * Math.PI / 180);
        if (Geometry(0, -0.35f, 9.5f, 0, px, pz, 10, cos) != Hit)
        { why = "celowanie w podstawę"; return false; }
        // The point (0, 1.65, 4.5) sits about 20° up from horizontal, while the aim tilts 15°
        // down, so it is about 35° off axis, beyond the 20° limit.
        if (Geometry(0, 1.65f, 4.5f, 0, px, pz, 10, cos) != OutsideCone)
        { why = "róg korony poza stożkiem"; return false; }
        // Zasięg + 0,6 m.
        if (Geometry(0, 0, 10.7f, 0, 0, 1, 10, cos) != TooFar || Geometry(0, 0, 10.5f, 0, 0, 1, 10, cos) != Hit)
        { why = "zasięg + 0,6 m"; return false; }
        // Bliżej niż 0,6 m: zawsze trafienie, bez sprawdzania linii wzroku.
        if (Geometry(0.5f, 0, 0, 0, 0, 1, 10, cos) != Hit || NeedsSight(0.5f) || !NeedsSight(0.7f))
        { why = "bliżej niż 0,6 m tylko gdy pień naprawdę tak blisko"; return false; }
        // Punkty na pniu: 1,0 / 0,3 / 2,0 m.
        if (TrunkHeights.Length != 3 || TrunkHeights[0] != 1.0f || TrunkHeights[1] != 0.3f)
        { why = "punkty pnia 1,0 / 0,3 / 2,0 m"; return false; }
        if (!Closer(Hit, Blocked) || !Closer(Blocked, OutsideCone) || !Closer(OutsideCone, TooFar)
            || Name(Blocked) != "zasłonięte") { why = "kolejność wyników"; return false; }
        // NaN nie trafia nigdy.
        if (Geometry(float.NaN, 0, 1, 0, 0, 1, 10, cos) != TooFar)
        { why = "NaN"; return false; }
        why = "OK";
        return true;
    }
}
