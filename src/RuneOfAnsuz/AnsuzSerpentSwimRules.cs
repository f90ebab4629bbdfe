/*
 * Computes the serpent form's swim speed. Cruise and sprint speeds are checked, blended by a
 * factor clamped to 0..1, and clamped to the MinSwim..MaxSwim range.
 */
using System;

namespace RuneOfAnsuz
{
    internal static class AnsuzSerpentSwimRules
    {
        internal const string Key = "WazPlywV1";
        internal const float DefaultCruise = 15f;
        internal const float DefaultSprint = 22.5f;
        internal const float MinSwim = 0.5f;
        internal const float MaxSwim = 40f;

        /// <summary>
        /// Clamps to 0..1, and NaN becomes 0, so a bad blend gives plain cruise speed.
        /// </summary>
        internal static float Blend(float b)
        {
            if (float.IsNaN(b)) return 0f;
            if (b < 0f) return 0f;
            if (b > 1f) return 1f;
            return b;
        }

        private static float Good(float v, float def)
        {
            // NaN, infinite, or below MinSwim (including negative) falls back to the given
            // default.
            if (float.IsNaN(v) || float.IsInfinity(v) || v < MinSwim) return def;
            return v;
        }

        internal static float Speed(float cruise, float sprint, float blend)
        {
            float c = Good(cruise, DefaultCruise);
            // Sprint is raised to at least cruise, so more blend never slows the swim. For
            // example, cruise 20 and sprint 10 give s = 20.
            float s = Math.Max(c, Good(sprint, DefaultSprint));
            // Example: cruise 15, sprint 22.5 and blend 0.5 give 15 + 7.5 × 0.5 = 18.75.
            float v = c + (s - c) * Blend(blend);
            if (v < MinSwim) return MinSwim;
            if (v > MaxSwim) return MaxSwim;
            return v;
        }

        internal static float SwimSpeedField(bool on, float baseSpeed, float cruise, float sprint, float blend)
        {
            return on ? Speed(cruise, sprint, blend) : baseSpeed;
        }

        internal static bool LegacyWaterPush(bool on) { return !on; }
    }
}
