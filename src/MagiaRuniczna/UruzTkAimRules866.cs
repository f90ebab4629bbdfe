namespace MagiaRuniczna;

// #866: czysta matematyka celowania lassem (bez UnityEngine) i podpowiedź
// celu w HUD.
internal static class UruzTkAimRules866
{
    // === Kompas celu UI (#909) ===
    internal const float HintEvery = 0.2f;     // co 0,2 s
    internal const float HintSize = 26f;
    internal const float HintAlpha = 0.55f;

    // Dodatni pierwiastek t² + 2·fw·t + (ww − d²) = 0.
    // Brak przecięcia albo t ≤ 0,05 → -1.
    internal static float RayT(float fw, float ww, float d)
    {
        // A NaN input or a non-positive distance means no hit.
        if (float.IsNaN(fw) || float.IsNaN(ww) || float.IsNaN(d) || d <= 0f) return -1f;
        float disc = fw * fw - (ww - d * d);
        if (disc < 0f) return -1f;
        // This is the larger root. Example: fw −2, ww 4, d 5 gives disc 4 − (4 − 25) = 25, so t =
        // 2 + 5 = 7.
        float t = -fw + (float)System.Math.Sqrt(disc);
        // Hits within 0.05 of the ray origin are rejected like misses.
        return t > 0.05f ? t : -1f;
    }

    // Kompas/HUD — tylko runa w gotowości, nie trzyma lasso, nie ładuje,
    // nie leje (#909).
    internal static bool HintIdle(bool rune, bool tk, bool charging, bool pouring)
    {
        return rune && !tk && !charging && !pouring;
    }

    internal static int SelfTest(System.Text.StringBuilder? sb)
    {
        int fail = 0;
        void T(bool ok, string n) { if (!ok) { fail++; sb?.AppendLine("FAIL UruzTkAim866: " + n); } }
        T(System.Math.Abs(RayT(0f, 0f, 5f) - 5f) < 1e-4f, "kamera w klatce → t=d");
        T(System.Math.Abs(RayT(-2f, 4f, 5f) - 7f) < 1e-4f, "kamera za plecami → t=7");
        T(RayT(0f, 100f, 2f) < 0f, "za daleko → brak");
        T(RayT(float.NaN, 1f, 2f) < 0f, "NaN");
        T(HintIdle(true, false, false, false) && !HintIdle(false, false, false, false)
            && !HintIdle(true, true, false, false), "HintIdle");
        return fail;
    }
}
