/*
 * Pure checks for mutating requests: a request passes only if its distance is finite, non-negative
 * and within the collector range plus slack, its prefab string is non-empty, and its count lies in
 * 1..999. ClampCount maps any count into that range, but sends counts below the minimum to zero.
 * SelfTest runs fixed cases through these checks and reports the first failing case through its
 * out string.
 */
namespace MagiaRuniczna;

/// <summary>
/// #774-AUD: pure guards for magia szafa mutating RPCs (sender + delta).
/// FAIL-old: catastrophic if (false==false) || delta|| — 50m/huge delta accepted.
/// </summary>
internal static class MagiaSzafaRpcAuthRules
{
    internal const int MinCount = 1;
    internal const int MaxCount = 999;
    /// <summary>
    /// Extra distance allowed beyond the collector range, so a range of 25 gives a reach limit of
    /// 27.
    /// </summary>
    internal const float CollectorSlack = 2f;

    internal static float MaxCollectorReach(float collectorRange)
        => collectorRange + CollectorSlack;

    /// <summary>
    /// NaN and infinities are rejected explicitly, so a non-finite distance never passes even if
    /// maxDist is itself infinite.
    /// </summary>
    internal static bool InReach(float distance, float maxDist)
        => !float.IsNaN(distance) && !float.IsInfinity(distance)
           && distance >= 0f && distance <= maxDist;

    internal static bool ValidCount(int count)
        => count >= MinCount && count <= MaxCount;

    internal static bool ValidPrefab(string prefab)
        => !string.IsNullOrEmpty(prefab);

    /// <summary>Pre-#774 mutating path (proof only, never production).</summary>
    internal static bool AllowMutatingReq_OLD(float distance, float maxDist, string prefab, int count)
        => true;

    /// <summary>#774-AUD mutating pull/inject/discard sender path.</summary>
    internal static bool AllowMutatingReq_NEW(float distance, float maxDist, string prefab, int count)
        => InReach(distance, maxDist) && ValidPrefab(prefab) && ValidCount(count);

    internal static int ClampCount(int count)
    {
        // Counts below 1, negatives included, become 0 rather than 1: ClampCount(0) returns 0,
        // while ClampCount(1500) returns 999.
        if (count < MinCount) return 0;
        if (count > MaxCount) return MaxCount;
        return count;
    }

    internal static bool SelfTest(out string detail)
    {
        // Stays empty until a check fails, then holds a short tag naming that check.
        detail = "";
        float max = MaxCollectorReach(25f);
        if (System.Math.Abs(max - 27f) > 0.01f) { detail = "slack"; return false; }
        if (!AllowMutatingReq_OLD(50f, max, "Wood", 50)) { detail = "OLD should allow far"; return false; }
        // A distance of 50 exceeds the reach of 27 computed above, so it must fail, while 10 on
        // the next check must pass.
        if (AllowMutatingReq_NEW(50f, max, "Wood", 50)) { detail = "NEW must reject 50m"; return false; }
        if (!AllowMutatingReq_NEW(10f, max, "Wood", 50)) { detail = "NEW accept 10m"; return false; }
        if (AllowMutatingReq_NEW(10f, max, "", 50) || AllowMutatingReq_NEW(10f, max, "Wood", 0)
            || AllowMutatingReq_NEW(10f, max, "Wood", MaxCount + 1)) { detail = "NEW reject bad prefab/count"; return false; }
        if (ClampCount(0) != 0 || ClampCount(1500) != MaxCount || ClampCount(7) != 7) { detail = "clamp"; return false; }
        if (!ValidCount(1) || !ValidCount(MaxCount) || ValidCount(0) || ValidCount(1000)) { detail = "validCount"; return false; }
        detail = "ok774 rpc-auth FAIL-old allow50m PASS-new reject50m accept10m clamp999";
        return true;
    }
}
