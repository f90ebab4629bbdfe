/*
 * Pure rules for the calm-sky zone: how strongly a point is covered, the fog and wave multipliers
 * taken from that weight, expiry in network milliseconds, and when Wet or Freezing is blocked or
 * the cast is refused. The effect layer and the smoke checks call only these functions, so
 * changing a constant here moves both.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// Spokojne Niebo: za 200 eitru na 180 s strefa 20 m, w której mgła spada do 15 procent, a fale do
    /// 25 procent; odnowienie 5 min. Odmowa we wnętrzach i przy wymuszonej pogodzie.
    /// </summary>
    internal static class MagiaCalmSky
    {
        internal const float DefaultCost = 200f;
        internal const float DefaultSeconds = 180f;
        internal const float DefaultCooldown = 300f;
        internal const float DefaultRadius = 20f;
        internal const float DefaultFogPct = 15f;
        internal const float DefaultWavePct = 25f;
        internal const float FullPart = 0.75f;
        internal const float EdgePart = 1.15f;
        internal const float Below = 4f;
        internal const float Above = 30f;
        internal const string ZUntil = "mr_niebo_do";
        internal const string ZRadius = "mr_niebo_promien";
        internal const float TickSeconds = 0.3f;
        internal const int MaxSources = 16;
        internal const string RefusedText = "Spokojne Niebo: pogodę tu zmienia jaskinia albo inny mod";

        /// <summary>
        /// Covers a vertical column from 4 m below to 30 m above the centre. Horizontally the
        /// weight is full up to 0.75·r and falls linearly to zero at 1.15·r. With r = 20 that is
        /// full to 15 m and zero from 23 m, and 19 m gives (23 − 19) / 8 = 0.5.
        /// </summary>
        internal static float Weight(Vector3 center, Vector3 p, float radius)
        {
            float r = Mathf.Max(1f, radius);
            float dy = p.y - center.y;
            if (dy < -Below || dy > Above) return 0f;
            float dx = p.x - center.x, dz = p.z - center.z;
            float d = Mathf.Sqrt(dx * dx + dz * dz);
            if (d >= r * EdgePart) return 0f;
            if (d <= r * FullPart) return 1f;
            return (r * EdgePart - d) / (r * (EdgePart - FullPart));
        }

        /// <summary>
        /// Uses the plain radius r rather than 1.15·r, so a point can have some weight yet lie
        /// outside.
        /// </summary>
        internal static bool Inside(Vector3 center, Vector3 p, float radius)
        {
            float dy = p.y - center.y;
            if (dy < -Below || dy > Above) return false;
            float dx = p.x - center.x, dz = p.z - center.z, r = Mathf.Max(1f, radius);
            return dx * dx + dz * dz <= r * r;
        }

        internal static float Mul(float weight, float pct)
        {
            // Weight 0 gives 1 (no change) and weight 1 gives pct/100; e.g. weight 0.5 at 25 %
            // gives 0.625.
            return Mathf.Lerp(1f, Mathf.Clamp(pct, 0f, 100f) / 100f, Mathf.Clamp01(weight));
        }

        internal static long EndMs(double netSeconds, float seconds)
        {
            // E.g. 100 s plus 180 s gives 280000 ms; the duration is never under 1 s.
            return (long)(netSeconds * 1000.0 + Mathf.Max(1f, seconds) * 1000.0);
        }

        internal static bool Running(long untilMs, long nowMs)
        {
            // Strict, so the zone ends at exactly untilMs, and an end of 0 counts as not running
            // for any positive time.
            return untilMs > nowMs;
        }

        internal static bool IsSnowEnv(string envName)
        {
            if (string.IsNullOrEmpty(envName)) return false;
            string n = envName.ToLowerInvariant();
            return n.Contains("snow") || n.Contains("blizzard");
        }

        internal static bool BlockWet(bool isWetWeather, bool inZone, bool inLiquid)
        {
            return isWetWeather && inZone && !inLiquid;
        }

        internal static bool BlockFreezing(bool inZone, string envName)
        {
            return inZone && IsSnowEnv(envName);
        }

        internal static bool CastRefused(bool interior, string forcedEnv)
        {
            // Any non-empty forced environment name refuses, as does being indoors.
            return interior || !string.IsNullOrEmpty(forcedEnv);
        }

        internal static bool EffectOn(int sources, bool interior, string forcedEnv)
        {
            return sources > 0 && !CastRefused(interior, forcedEnv);
        }
    }
}
