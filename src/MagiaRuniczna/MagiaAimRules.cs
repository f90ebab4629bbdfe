/*
 * Holds the aim rules as plain data that needs no game objects: the hard layers and character
 * layers a shot can hit, a cap on log entries and an angle helper. SelfTest checks these rules and
 * reports each check by name in detail, returning true only if all of them pass.
 */
namespace MagiaRuniczna;

/// <summary>Czyste reguły celownika: warstwy trafień, kąt i limit wpisów do dziennika,
/// z autotestem.</summary>
internal static class MagiaAimRules
{
    /// <summary>Limit wpisów do dziennika.</summary>
    internal const int MaxLogs = 30;

    /// <summary>Czy kolejny wpis mieści się w limicie.</summary>
    internal static bool ShouldLog(int done) => done >= 0 && done < MaxLogs;

    /// <summary>Kąt między dwoma wektorami w stopniach; <c>0</c> dla zdegenerowanych
    /// (żaden kandydat nie dostaje sztucznej preferencji kierunkowej).</summary>
    internal static float AngleDeg(
        float ax, float ay, float az, float bx, float by, float bz)
    {
        // Works in double to keep precision for small or nearly parallel vectors.
        double ma = System.Math.Sqrt(ax * ax + ay * ay + az * az);
        double mb = System.Math.Sqrt(bx * bx + by * by + bz * bz);
        // A zero-length vector returns 0 instead of dividing by zero.
        if (ma < 1e-6 || mb < 1e-6) return 0f;
        double c = (ax * bx + ay * by + az * bz) / (ma * mb);
        // The clamp stops rounding from pushing the cosine just past ±1, where Acos would return
        // NaN.
        if (c > 1.0) c = 1.0;
        else if (c < -1.0) c = -1.0;
        return (float)(System.Math.Acos(c) * 180.0 / System.Math.PI);
    }

    /// <summary>
    /// Linear, case-sensitive ordinal search.
    /// </summary>
    internal static bool Has(string[] arr, string name)
    {
        for (int i = 0; i < arr.Length; i++) if (arr[i] == name) return true;
        return false;
    }

    internal static bool SelfTest(out string detail)
    {
        // The character list must hold exactly these 4 names, while the solid list is only checked
        // for containing 4 of its names.
        bool charsOk = Has(CharacterLayers, "character")
            && Has(CharacterLayers, "character_net")
            && Has(CharacterLayers, "character_noenv")
            && Has(CharacterLayers, "hitbox")
            && CharacterLayers.Length == 4;
        bool solidOk = Has(SolidLayers, "terrain") && Has(SolidLayers, "piece")
            && Has(SolidLayers, "Default") && Has(SolidLayers, "vehicle");
        // Fails if any character layer also appears among the hard layers, which keeps the two
        // lists disjoint.
        bool noBoth = true;
        for (int i = 0; i < CharacterLayers.Length; i++)
        {
            if (Has(SolidLayers, CharacterLayers[i])) noBoth = false;
        }

        // Covers perpendicular vectors, parallel vectors of different lengths, opposite vectors
        // and a zero vector.
        bool ang = System.Math.Abs(AngleDeg(1, 0, 0, 0, 1, 0) - 90f) < 0.01f
            && AngleDeg(0, 0, 1, 0, 0, 2) < 0.01f
            && System.Math.Abs(AngleDeg(1, 0, 0, -1, 0, 0) - 180f) < 0.01f
            && AngleDeg(0, 0, 0, 1, 0, 0) == 0f;

        bool budget = ShouldLog(0) && ShouldLog(29) && !ShouldLog(MaxLogs)
            && !ShouldLog(-1);

        detail = "postacie " + charsOk
            + ", bryły " + solidOk
            + ", bez powtórzeń " + noBoth
            + ", kąt " + ang
            + ", limit wpisów " + budget;
        return charsOk && solidOk && noBoth && ang && budget;
    }

    /// <summary>Warstwy twarde strzału, bez postaci.</summary>
    internal static readonly string[] SolidLayers =
        { "Default", "static_solid", "Default_small", "piece", "piece_nonsolid",
          "terrain", "vehicle" };

    /// <summary>Warstwy postaci, rozłączne z warstwami twardymi.</summary>
    internal static readonly string[] CharacterLayers =
        { "character", "character_net", "character_noenv", "hitbox" };
}
