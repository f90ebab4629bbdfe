/*
 * Does the charge arithmetic for Hagalaz, with every input first turned into a finite non-negative
 * number. Energy at or above the basic cost means ready. Energy above basic fills the extra part
 * from 0 to 1 as power, Fill reports progress toward basic, and UlvScaled scales a value by the
 * charge.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Extensions;
using UnityEngine;
namespace MagiaRuniczna
{
    internal static class MagiaHagalazChargeRules
    {
        internal static float Clean(float value)
        {
            if (!float.IsNaN(value) && !float.IsInfinity(value)) return Math.Max(0f, value);
            return 0f;
        }
        internal static bool Ready(float energy, float basic) { return Clean(energy) >= Clean(basic); }
        // Dodatkowa część mocy rośnie z energią ponad próg podstawowy.
        internal static float Power(float energy, float basic, float extra)
        {
            energy = Clean(energy); basic = Clean(basic); extra = Clean(extra);
            if (extra <= 0f) return 0f;
            // Example: energy 15, basic 10, extra 10 gives 0.5. No extra part gives 0.
            return Math.Min(1f, Math.Max(0f, energy - basic) / extra);
        }
        internal static float Fill(float energy, float basic)
        {
            basic = Clean(basic);
            // A basic cost of 0 counts as already full.
            return basic <= 0f ? 1f : Math.Min(1f, Clean(energy) / basic);
        }
        internal static float UlvScaled(float value, float basic, float extra, float charge)
        {
            value = Clean(value); basic = Clean(basic); extra = Clean(extra);
            charge = Math.Min(1f, Clean(charge));
            if (!(basic > 0f)) return value;
            // Example: value 10, basic 20, extra 10, charge 1 gives 10 × 1.5 = 15. A basic of 0
            // leaves the value unscaled.
            return value * (1f + extra * charge / basic);
        }
    }
}
