/*
 * Power-button rules as pure functions. They decide which scope counts as Y and who may switch,
 * clamp the chosen flow speed against a cap, round it to 0.1 steps, and scale a flow up to a fuse
 * limit. SelfTest runs fixed sample cases against these same functions and reports the first one
 * that fails.
 */
using System;

namespace MagiaRuniczna;

/// <summary>
/// Reguły przycisku mocy: zakres Y, prawo przełączenia, granice i skala prędkości przepływu
/// oraz samosprawdzenie tych reguł.
/// </summary>
internal static class PowerRules
{
    internal const string OnKey = "PrzyciskMocV1";
    internal const string SpeedKey = "MR_YPredkosc";
    internal const string SpeedCapKey = "PrzeplywPredkoscMaxV1";
    internal const float DefaultSpeedCap = 2f;
    internal const float SpeedStep = 0.1f;
    internal const float Fuse = 1000f;

    internal static int YScope => 6;

    internal static bool IsY(int scope) => scope >= 1;

    internal static int Target(bool y) => y ? YScope : 0;

    /// <summary>Przełączać wolno tylko administratorowi przy włączonym przycisku.</summary>
    internal static bool CanSwitch(bool isAdmin, bool on) => on & isAdmin;

    /// <summary>Sufit prędkości: niepoprawny lub poniżej 1 daje domyślne 2, powyżej 10 ścinany do 10.</summary>
    internal static float Cap(float raw)
    {
        // Any non-finite value or one below 1 gives 2. For example, 0.5 gives 2, 50 gives 10, and
        // 1 stays 1.
        if (float.IsNaN(raw) || float.IsInfinity(raw) || raw < 1f) return DefaultSpeedCap;
        return raw > 10f ? 10f : raw;
    }

    internal static float Speed(float chosen, float capRaw)
    {
        // An invalid or negative choice falls back to 1, not to the cap. Zero passes through, so
        // Scale with speed 0 makes the flow 0.
        if (float.IsNaN(chosen) || float.IsInfinity(chosen) || chosen < 0f) return 1f;
        float cap = Cap(capRaw);
        return chosen > cap ? cap : chosen;
    }

    /// <summary>
    /// Snaps to the nearest multiple of 0.1. For example, 1.26 / 0.1 = 12.6, which rounds to 13 and
    /// gives about 1.3. Math.Round sends exact midpoints to the even number.
    /// </summary>
    internal static float Round(float v) => (float)Math.Round((double)(v / SpeedStep)) * SpeedStep;

    internal static float Scale(float flow, float speed, bool on)
    {
        // The flow is returned unchanged when the button is off, when speed is exactly 1, or when
        // the flow is NaN or negative. For example, 900 × 2 = 1800 is cut to the 1000 fuse.
        if (!on || speed == 1f || float.IsNaN(flow) || flow < 0f) return flow;
        float scaled = flow * speed;
        return scaled > Fuse ? Fuse : scaled;
    }

    internal static bool SelfTest(out string detail)
    {
        string fail = null;
        int checks = 0;
        // Every call is counted, but only the first failing label is kept, so detail names a
        // single failure even when several fail.
        void Check(bool ok, string what) { checks++; if (!ok && fail == null) fail = what; }

        Check(YScope == 6, "nazwy kluczy i stałe");
        for (int s = -1; s <= 7; s++)
            Check(IsY(s) == (s >= 1), "IsY (" + s + ")");
        Check(Target(false) == 0 && Target(true) == 6 && !IsY(Target(false)) && IsY(Target(true)), "Target");
        Check(CanSwitch(true, true) && !CanSwitch(false, true) && !CanSwitch(true, false) && !CanSwitch(false, false),
              "CanSwitch: tylko administrator przy włączonym przycisku");
        Check(Cap(float.NaN) == 2f && Cap(float.PositiveInfinity) == 2f && Cap(0.5f) == 2f && Cap(3f) == 3f
              && Cap(50f) == 10f && Cap(1f) == 1f, "Cap");
        Check(Speed(-1f, 2f) == 1f && Speed(float.NaN, 2f) == 1f && Speed(0f, 2f) == 0f && Speed(1.5f, 2f) == 1.5f
              && Speed(5f, 2f) == 2f && Speed(5f, float.NaN) == 2f && Speed(float.PositiveInfinity, 2f) == 1f, "Speed");
        Check(Round(1.04f) == 1f && Math.Abs(Round(1.26f) - 1.3f) <= 1e-05f && Round(0f) == 0f, "Round");
        Check(Scale(2f, 3f, false) == 2f && Scale(2f, 1f, true) == 2f && Scale(2f, 1.5f, true) == 3f
              && Scale(2f, 0f, true) == 0f && float.IsNaN(Scale(float.NaN, 2f, true)) && Scale(-1f, 2f, true) == -1f
              && Scale(900f, 2f, true) == Fuse, "Scale");

        // On success, detail reports how many checks ran.
        detail = fail ?? "przycisk Moc (" + checks + " sprawdzeń)";
        return fail == null;
    }
}
