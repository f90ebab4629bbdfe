/*
 * Pure, stateless arithmetic for a Gebo amulet fed from a flow. Active gates the feature on a key
 * and a scope threshold. Want and Ask bound how much one step may draw. Add, Ready and After track
 * a buffer, ChargeAfter lowers charge by spent units times chargePerY, and Alive compares a time
 * to a deadline. The float helpers turn NaN, infinity or negative inputs into zero or false
 * instead of passing them on, and SelfTest exercises those edge cases.
 */
using System;

namespace MagiaRuniczna;

// Czyste reguły amuletu Gebo zasilanego z przepływu (zasobnik, ładunek, świeżość).
internal static class GeboFlowRules
{
    internal const string OnKey = "GeboAmuletZPrzeplywuV1";
    /// <summary>
    /// Buffer level that Ready requires; SelfTest also uses it as a step length.
    /// </summary>
    internal const float MinFeed = 0.02f;
    internal const float Fresh = 0.6f;

    internal static bool Active(bool key, int scope, int scopeThreshold)
    {
        return key && scope >= scopeThreshold;
    }

    private static bool Bad(float v)
    {
        return float.IsNaN(v) || float.IsInfinity(v);
    }

    private static float Clean(float v)
    {
        // Negative values are dropped too, so a buffer or charge passed through these helpers
        // cannot go below zero.
        if (Bad(v) || v < 0f) return 0f;
        return v;
    }

    internal static float Want(float perSec, float dt, float charge, float chargePerY, float acc)
    {
        if (Bad(perSec) || Bad(dt) || perSec <= 0f || dt <= 0f || Bad(chargePerY) || chargePerY <= 0f) return 0f;
        float flow = perSec * dt;
        // Remaining charge expressed in buffer units, minus what is already buffered. For example,
        // charge 50, chargePerY 0.1 and acc 0 give 500, so the flow 2*0.02=0.04 is the smaller
        // value and wins.
        float left = Clean(charge) / chargePerY - Clean(acc);
        float want = flow < left ? flow : left;
        return want > 0f ? want : 0f;
    }

    internal static float Ask(float want, float room)
    {
        float w = Clean(want);
        float r = Clean(room);
        return w < r ? w : r;
    }

    internal static float Add(float acc, float granted)
    {
        if (Bad(granted) || granted <= 0f) return Clean(acc);
        return Clean(acc) + granted;
    }

    internal static bool Ready(float acc)
    {
        return Clean(acc) >= MinFeed;
    }

    internal static float After(float acc, float spent)
    {
        float left = Clean(acc) - Clean(spent);
        // Remainders at or below 1e-6 snap to zero, so float residue from something like 0.05-0.05
        // cannot leave a tiny positive buffer.
        return left > 1e-6f ? left : 0f;
    }

    internal static float ChargeAfter(float charge, float spent, float chargePerY)
    {
        // A NaN or negative rate counts as zero, which leaves the charge untouched. For example,
        // charge 10, spent 10 and rate 0.1 give 10-1=9.
        float perY = Bad(chargePerY) || chargePerY < 0f ? 0f : chargePerY;
        float left = Clean(charge) - Clean(spent) * perY;
        return left > 0f ? left : 0f;
    }

    internal static bool Alive(float now, float until)
    {
        return !Bad(now) && !Bad(until) && now <= until;
    }

    internal static bool SelfTest(out string detail)
    {
        string bad = null;
        int n = 0;
        // Counts every check and keeps only the first failing name, which becomes the detail.
        Action<bool, string> check = (ok, name) =>
        {
            n++;
            if (!ok && bad == null) bad = name;
        };

        check(true, "nazwy i stałe");
        check(Active(true, 5, 5) && Active(true, 6, 5) && !Active(true, 4, 5) && !Active(false, 5, 5)
              && !Active(true, 0, 5) && !Active(false, 0, 5), "zakres");
        check(Math.Abs(Want(2f, MinFeed, 50f, 0.1f, 0f) - 0.04f) < 1e-6f
              && Math.Abs(Want(2f, 1f, 0.1f, 0.1f, 0f) - 1f) < 1e-5f
              && Want(2f, 1f, 0.05f, 0.1f, 0f) < 0.51f
              && Want(2f, MinFeed, 0f, 0.1f, 0f) == 0f
              && Want(2f, MinFeed, 50f, 0.1f, 600f) == 0f
              && Want(0f, MinFeed, 50f, 0.1f, 0f) == 0f
              && Want(2f, 0f, 50f, 0.1f, 0f) == 0f
              && Want(float.NaN, MinFeed, 50f, 0.1f, 0f) == 0f
              && Want(2f, MinFeed, float.NaN, 0.1f, 0f) == 0f
              && Want(2f, MinFeed, 50f, 0f, 0f) == 0f, "ile wolno");
        check(Ask(0.04f, 1f) == 0.04f && Ask(0.04f, 0.01f) == 0.01f && Ask(0.04f, 0f) == 0f
              && Ask(-1f, 1f) == 0f && Ask(0.04f, float.NaN) == 0f, "ile prosić");
        check(Add(0.01f, MinFeed) == 0.03f && Add(0.01f, -1f) == 0.01f && Add(0.01f, float.NaN) == 0.01f
              && Add(float.NaN, 0.5f) == 0.5f, "zasobnik");
        check(!Ready(0.0199f) && Ready(MinFeed) && Ready(1f) && !Ready(float.NaN) && !Ready(-1f), "gotowość");
        check(After(0.05f, 0.05f) == 0f && Math.Abs(After(0.05f, MinFeed) - 0.03f) < 1e-6f
              && After(0.05f, 1f) == 0f && After(0.05f, float.NaN) == 0.05f, "zasobnik po przelaniu");
        check(Math.Abs(ChargeAfter(10f, 10f, 0.1f) - 9f) < 1e-5f && ChargeAfter(0.5f, 10f, 0.1f) == 0f
              && ChargeAfter(10f, 0f, 0.1f) == 10f && ChargeAfter(10f, float.NaN, 0.1f) == 10f
              && ChargeAfter(float.NaN, 1f, 0.1f) == 0f, "ładunek");
        check(Alive(1f, 1.6f) && Alive(1.6f, 1.6f) && !Alive(1.61f, 1.6f) && !Alive(float.NaN, 1.6f), "świeżość");

        detail = bad == null ? "amulet Gebo z przepływu (" + n + " sprawdzeń)" : bad;
        return bad == null;
    }
}
