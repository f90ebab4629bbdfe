/*
 * Float rules for a stamina effect. They cover per-level defaults for an instant restore and a
 * regeneration percentage, clamping of config values, a timed regen multiplier, saturation from
 * collected Y or hold time, and a bonus that grows with a progress timer. Callers keep all state
 * (progress, end time, current multiplier) and pass it back in on each call; nothing here is
 * stored between calls. Progress rises while paid and falls otherwise. BonusAt turns it into a
 * stepped bonus, RegenPctAt scales regen with that bonus, Load gives the per-second upkeep, and
 * Ends reports when the effect is over. The self-tests check these formulas against fixed numbers.
 */
namespace MagiaRuniczna;

// #8 wytrzymałość + uzupełnianie staminy. #9 efekt na Y: zegar, nasycenie i
// stopienie, 3×koszt = pełna premia (obciążenie 1 Y/s na +20; brak przepływu
// premia maleje).
internal static class UruzStaminaRules
{
    /// <summary>
    /// Always indexed through Lv, so index 0 is never read. Levels 1 to 4 give 25/35/50/70.
    /// </summary>
    internal static readonly float[] DefRestore = { 0f, 25f, 35f, 50f, 70f };
    internal static readonly float[] DefRegenPct = { 0f, 25f, 40f, 55f, 75f };
    internal const float DefRegenSec = 30f;
    internal const float MaxRestore = 300f;
    internal const float MaxPct = 300f;
    internal const float MinSec = 1f;
    internal const float MaxSec = 600f;
    internal const float DefEffectSec = 180f;
    internal const float SatMul = 3f;
    internal const float GrowStep = 7f;
    internal const float GrowEvery = 10f;
    internal const float DefMaxBonus = 70f;
    internal const float DefMaxRegenPct = 75f;
    internal const float BonusPerY = 20f;
    internal const string MaxKey = "LPMPremiaMaksWytrzymalosciV3";
    internal const string RegenKey = "LPMRegeneracjaWytrzymalosciProcentV3";
    internal const string LoadId = "uruz:lpm";
    internal const string CostKey = "LPMKosztV2";
    internal const string OldMaxKey = "LPMWytrzymaloscNatychmiastPoziom";
    internal const string OldRegenKey = "LPMRegeneracjaWytrzymalosciProcentPoziom";

    /// <summary>
    /// Clamps any level into 1..4, so 0 maps to 1 and 9 maps to 4 instead of indexing out of range.
    /// </summary>
    internal static int Lv(int l) { return l < 1 ? 1 : l > 4 ? 4 : l; }

    /// <summary>
    /// NaN or infinity yields the default, and anything else is clamped into [lo, hi]. A config of
    /// -5 therefore becomes 0, not the default.
    /// </summary>
    private static float Clean(float v, float def, float lo, float hi)
    {
        if (float.IsNaN(v) || float.IsInfinity(v)) return def;
        return System.Math.Max(lo, System.Math.Min(hi, v));
    }

    internal static float Restore(int level, float cfg) { return Clean(cfg, DefRestore[Lv(level)], 0f, MaxRestore); }
    internal static float RegenPct(int level, float cfg) { return Clean(cfg, DefRegenPct[Lv(level)], 0f, MaxPct); }
    internal static float RegenSec(float cfg) { return Clean(cfg, DefRegenSec, MinSec, MaxSec); }
    /// <summary>
    /// Turns a percent into a multiplier: 40 gives 1.4, while negative or NaN gives 1. Input is
    /// capped at 300, so the multiplier never exceeds 4.
    /// </summary>
    internal static float Mul(float pct) { return 1f + Clean(pct, 0f, 0f, 300f) / 100f; }

    /// <summary>
    /// Applies only strictly before the end time, so at now == until the multiplier is already 1. A
    /// multiplier of 1 or less also yields 1.
    /// </summary>
    internal static float MulAt(float now, float until, float mul)
    {
        return now < until && mul > 1f ? mul : 1f;
    }

    /// <summary>
    /// While the old effect is still running, a repeat keeps the larger multiplier instead of
    /// adding them. Once it has expired, the new one simply replaces it.
    /// </summary>
    internal static float Merge(float now, float until, float oldMul, float newMul)
    {
        return now < until ? System.Math.Max(oldMul, newMul) : newMul;
    }

    internal static float EffectSec(float cfg) { return Clean(cfg, DefEffectSec, 1f, 600f); }

    // Rdzeń i autoPickup: przepływ zebranego Y ÷ koszt (3×koszt = pełne).
    internal static float SatFlow(float collected, float cost)
    {
        // A cost that is NaN or not positive yields 1. With a valid cost, NaN or non-positive
        // collected yields 0. Example: collected 10 at cost 10 gives 1/3, and 30 or more gives 1.
        if (float.IsNaN(collected) || collected <= 0f || float.IsNaN(cost) || cost <= 0f)
            return cost > 0f ? 0f : 1f;
        float s = collected / (cost * SatMul);
        return s > 1f ? 1f : s;
    }

    // Ręczne: czas trzymania ÷ czas ładowania.
    internal static float SatTime(float held, float chargeSec)
    {
        if (float.IsNaN(held) || held <= 0f) return 0f;
        // A charge time below 0.1 s, or NaN, is treated as 0.1 s so the divisor is never zero.
        float ch = float.IsNaN(chargeSec) || chargeSec < 0.1f ? 0.1f : chargeSec;
        float s = held / (ch * SatMul);
        return s > 1f ? 1f : s;
    }

    /// <summary>
    /// How much more Y can be collected before full saturation: three times the cost minus what is
    /// already collected, never below 0. Cost 10 with 10 collected leaves 20.
    /// </summary>
    internal static float SatRoomY(float collected, float cost)
    {
        float c = float.IsNaN(cost) || cost <= 0f ? 0f : cost;
        float z = float.IsNaN(collected) || collected < 0f ? 0f : collected;
        float d = c * SatMul - z;
        return d > 0f ? d : 0f;
    }

    internal static float Bonus(float max, float sat)
    {
        if (float.IsNaN(max) || max <= 0f) return 0f;
        // Saturation is clamped into 0..1 and NaN counts as 0, so the bonus ranges from 0 to max.
        float s = float.IsNaN(sat) ? 0f : sat < 0f ? 0f : sat > 1f ? 1f : sat;
        return max * s;
    }

    internal static string Clock(float sec)
    {
        // Rounds up to whole seconds, so 61.2 shows as 1:02. NaN or a non-positive value shows
        // 0:00.
        int s2 = float.IsNaN(sec) || sec <= 0f ? 0 : (int)System.Math.Ceiling(sec);
        int m = s2 / 60;
        int ss = s2 % 60;
        return m + ":" + ss.ToString("00");
    }

    internal static float MaxBonus(float cfg) { return Clean(cfg, DefMaxBonus, 0f, 300f); }
    internal static float MaxRegenPct(float cfg) { return Clean(cfg, DefMaxRegenPct, 0f, 300f); }

    internal static float FullSec(float max)
    {
        // Seconds needed for the full bonus: the number of 7-point steps, rounded up, times 10 s.
        // The default 70 needs 10 steps, so 100 s. The epsilon stops an exact multiple from
        // rounding up one extra step.
        return (float)System.Math.Ceiling(MaxBonus(max) / GrowStep - 0.0001f) * GrowEvery;
    }

    // Postęp 0..FullSec: rośnie przy opłacie, maleje bez niej.
    internal static float Progress(float prog, float dt, bool paid, float max)
    {
        // Result is clamped to 0..FullSec. Paid 99.5 + 5 stops at 100, and unpaid 5 − 10 stops at
        // 0.
        float p = float.IsNaN(prog) || prog < 0f ? 0f : prog;
        float d = float.IsNaN(dt) || dt < 0f ? 0f : dt;
        p = paid ? p + d : p - d;
        float full = FullSec(max);
        return p < 0f ? 0f : p > full ? full : p;
    }

    // Krotność: +7 za co pełny GrowEvery, najwyżej MaxBonus.
    internal static float BonusAt(float prog, float max)
    {
        float mb = MaxBonus(max);
        float p = float.IsNaN(prog) || prog < 0f ? 0f : prog;
        // Whole 10 s periods times 7, then capped at MaxBonus. The epsilon keeps float error at an
        // exact multiple from losing a step. 55 s gives 5 steps (35), and 9.9 s gives 0.
        float m = (float)System.Math.Floor(p / GrowEvery + 0.0001f) * GrowStep;
        return m > mb ? mb : m;
    }

    // Regeneracja jest proporcjonalna: rośnie razem z premią.
    internal static float RegenPctAt(float bonus, float max, float maxPct)
    {
        float mb = MaxBonus(max);
        if (mb <= 0f || float.IsNaN(bonus) || bonus <= 0f) return 0f;
        // Linear share of the maximum regen. A bonus of 35 out of 70 with a 75% maximum gives
        // 37.5%.
        return MaxRegenPct(maxPct) * System.Math.Min(1f, bonus / mb);
    }

    internal static float Load(float bonus)
    {
        // Per-second Y upkeep. A bonus of 20 costs 1 Y/s, and the full 70 costs 3.5 Y/s.
        return float.IsNaN(bonus) || bonus <= 0f ? 0f : bonus / BonusPerY;
    }

    // Koniec dopiero gdy nie płacone i premia wróciła do 0.
    internal static bool Ends(float prog, bool paid) { return !paid && prog <= 0f; }

    // v5.9.4: narastająca premia za wytrzymałość + obciążenie.
    internal static bool SelfTest594(out string detail)
    {
        // Each T call counts one check and keeps only the first failing label. The detail string
        // reports that label, or the count when all checks pass.
        string? bad = null;
        int n = 0;
        System.Func<float, float, bool> d = (a, b) => System.Math.Abs(a - b) < 0.0001f;
        void T(bool ok, string what) { n++; if (!ok && bad == null) bad = what; }
        T(BonusAt(0f, DefMaxBonus) == 0f && BonusAt(9.9f, DefMaxBonus) == 0f
            && BonusAt(10f, DefMaxBonus) == 7f && BonusAt(55f, DefMaxBonus) == 35f
            && BonusAt(100f, DefMaxBonus) == 70f && BonusAt(500f, DefMaxBonus) == 70f,
            "premia +7 co 10 s, +70 po 100 s");
        T(FullSec(70f) == 100f && FullSec(float.NaN) == 100f && Progress(99.5f, 5f, true, 70f) == 100f, "pełna premia po 100 s");
        T(d(RegenPctAt(35f, 70f, 75f), 37.5f) && RegenPctAt(0f, 70f, 75f) == 0f && d(RegenPctAt(70f, 70f, 75f), 75f),
            "regeneracja proporcjonalnie (do +75%)");
        T(d(Load(70f), 3.5f) && d(Load(20f), 1f) && Load(0f) == 0f, "obciążenie 1 Y/s na +20 (najwyżej 3,5 Y/s)");
        // Starting from a full 100 s, ten unpaid seconds drop progress to 90 and the bonus to 63,
        // and the effect has not ended.
        float p = 100f;
        for (int i = 0; i < 10; i++) p = Progress(p, 1f, false, 70f);
        T(BonusAt(p, 70f) == 63f && !Ends(p, false), "brak przepływu: −7 co 10 s, efekt trwa");
        T(Progress(5f, 10f, false, 70f) == 0f && Ends(0f, false) && !Ends(0f, true), "koniec dopiero przy 0");
        T(MaxBonus(float.NaN) == 70f && MaxRegenPct(float.NaN) == 75f, "domyślnie +70 i +75%");
        detail = bad ?? n + " sprawdzeń (+7/10 s do +70, 1 Y/s na +20, spadek zamiast końca)";
        return bad == null;
    }

    // v5.3.0: efekt, nasycenie, premia i zegar.
    internal static bool SelfTest530(out string detail)
    {
        string? bad = null;
        int n = 0;
        void T(bool ok, string what) { n++; if (!ok && bad == null) bad = what; }
        T(EffectSec(float.NaN) == 180f && EffectSec(9999f) == 600f, "efekt 3 minuty");
        T(System.Math.Abs(SatFlow(10f, 10f) - 1f / 3f) < 0.00001f && SatFlow(30f, 10f) == 1f
            && SatFlow(99f, 10f) == 1f && SatFlow(0f, 10f) == 0f, "nasycenie z przepływu (koszt = 1/3, 3× koszt = pełne)");
        T(SatTime(1.2f, 1.2f) > 0.33f && SatTime(1.2f, 1.2f) < 0.34f && SatTime(3.7f, 1.2f) == 1f && SatTime(-1f, 1.2f) == 0f,
            "nasycenie z czasu");
        T(SatRoomY(10f, 10f) == 20f && SatRoomY(30f, 10f) == 0f && SatRoomY(40f, 10f) == 0f, "nadwyżka do pełnego nasycenia");
        T(Bonus(70f, 1f) == 70f && System.Math.Abs(Bonus(70f, 0.5f) - 35f) < 0.00001f && Bonus(70f, 2f) == 70f
            && Bonus(25f, float.NaN) == 0f, "premia narasta do maks. poziomu (L4 70)");
        T(Clock(180f) == "3:00" && Clock(61.2f) == "1:02" && Clock(-1f) == "0:00", "zegar M:SS");
        detail = bad ?? n + " sprawdzeń";
        return bad == null;
    }

    // Wymagana próbka: L1-L4 bez konfiguracji i z wadliwymi wartościami.
    internal static bool SelfTest(out string detail)
    {
        string? bad = null;
        int n = 0;
        void T(bool ok, string what) { n++; if (!ok && bad == null) bad = what; }
        T(Restore(1, float.NaN) == 25f && Restore(4, float.NaN) == 70f && Restore(9, 50f) == 50f
            && Restore(2, -5f) == 0f, "natychmiastowa wytrzymałość 25/35/50/70");
        T(RegenPct(1, float.NaN) == 25f && RegenPct(3, float.NaN) == 55f
            && System.Math.Abs(Mul(40f) - 1.4f) < 0.00001f && Mul(-10f) == 1f,
            "regeneracja +25/40/55/75%");
        T(RegenSec(float.NaN) == 30f && RegenSec(0f) == 1f &&
          MulAt(10f, 40f, 1.4f) == 1.4f && MulAt(40f, 40f, 1.4f) == 1f,
          "30 s bonusu, koniec dokładnie po czasie");
        T(Merge(10f, 40f, 1.75f, 1.25f) == 1.75f && Merge(50f, 40f, 1.75f, 1.25f) == 1.25f,
          "ponowny LPM nie sumuje bonusu");
        detail = bad ?? n + " sprawdzeń";
        return bad == null;
    }
}
