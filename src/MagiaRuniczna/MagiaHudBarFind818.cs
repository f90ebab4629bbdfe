using MagiaRuniczna;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace MagiaRuniczna;

/// <summary>818 PERF: throttle HUD bar3-era Find under ES battle HUD (leftover scene quad).</summary>
internal static class MagiaHudBarFind818
{
    /// <summary>
    /// Seconds between costly Find searches; callers advance nextAt by this after a search.
    /// </summary>
    internal const float BarFindEvery = 2f;

    internal static bool ShouldFind_OLD(
        bool esPresent, bool missingAny, float now, float nextAt)
    {
        return true;
    }

    /// <summary>
    /// Searches only under the ES battle HUD, only while something is missing, and only once now
    /// reaches nextAt.
    /// </summary>
    internal static bool ShouldFind(
        bool esPresent, bool missingAny, float now, float nextAt)
    {
        return esPresent && missingAny && now >= nextAt;
    }
}
