/*
 * Pure rules for a Laguz water effect: clamping of drop height and radius, upkeep cost, and a
 * horizontal inside-circle test. SelfTest checks these against known values.
 */
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MagiaRuniczna
{
    internal static class MagiaLaguzWaterRules
    {   
        internal const float MinDrop = 0.5f;
        internal const float MaxDrop = 3.0f;
        internal const float MinRadius = 6f;
        internal const float MaxRadius = 20f;
        internal const float UpkeepPerSec = 1.0f;
        internal const float RiseSec = 3.0f;

        /// <summary>
        /// Drops under 0.5 count as no drop and larger ones cap at 3. Example: 0.4 gives 0, 2 gives
        /// 2, 9 gives 3.
        /// </summary>
        internal static float ClampDrop(float h) { return h < MinDrop ? 0f : Math.Min(MaxDrop, h); }
        internal static float ClampRadius(float r) { return Math.Max(MinRadius, Math.Min(MaxRadius, r)); }
        /// <summary>
        /// Upkeep scales linearly with drop. Example: a drop of 1.5 costs 0.5 per second, and the
        /// full 3.0 costs 1.0.
        /// </summary>
        internal static float Upkeep(float drop) { return drop <= 0f ? 0f : UpkeepPerSec * (drop / MaxDrop); }
        internal static bool Inside(float dx, float dz, float radius)
        {
            // Compares squared horizontal distance with the squared clamped radius. The edge
            // counts as inside, so (10, 0) at radius 10 passes.
            float r = ClampRadius(radius); return dx * dx + dz * dz <= r * r;
        }

        /// <summary>
        /// Collects the name of each failed check. detail joins them, or holds an OK text when none
        /// failed.
        /// </summary>
        internal static bool SelfTest(out string detail)
        {
            var bad = new List<string>();
            Action<bool, string> T = delegate(bool ok, string n) { if (!ok) bad.Add(n); };
            T(ClampDrop(0.2f) == 0f && Math.Abs(ClampDrop(2f) - 2f) < 1e-5f && ClampDrop(9f) == MaxDrop, "drop");
            T(ClampRadius(1f) == MinRadius && ClampRadius(12f) == 12f && ClampRadius(50f) == MaxRadius, "radius");
            T(Upkeep(0f) == 0f && Math.Abs(Upkeep(3f) - 1f) < 1e-5f, "upkeep");
            T(Inside(0f, 0f, 10f) && Inside(10f, 0f, 10f) && !Inside(10.1f, 0f, 10f), "inside");
            detail = bad.Count == 0 ? "OK Laguz woda (reguły)" : string.Join("; ", bad);
            return bad.Count == 0;
        }
    }
}
