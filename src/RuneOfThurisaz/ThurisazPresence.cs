using System;

namespace RuneOfThurisaz
{
    /// <summary>
    /// Presence rule for the Thurisaz stone: how fast presence rises and falls, the look cone and reach,
    /// the corridor margins, and the split of one boost into a glyph share and a light share.
    /// </summary>
    public static class ThurisazPresence
    {
        /// <summary>
        /// With Boost 1, full presence doubles the multiplier.
        /// </summary>
        public const float Boost = 1.0f;

        /// <summary>Fade in over 0.15s.</summary>
        public const float RiseSeconds = 0.15f;

        /// <summary>Fade out over 0.6s.</summary>
        public const float FallSeconds = 0.6f;

        /// <summary>The look cone half-angle in degrees.</summary>
        public const float LookConeDeg = 12f;

        /// <summary>The maximum look distance in metres.</summary>
        public const float LookMaxMeters = 14f;

        /// <summary>Corridor margin around the stone for a passing bolt.</summary>
        public const float PassMarginMeters = 1.2f;

        /// <summary>Margin used for enemies.</summary>
        public const float EnemyMarginMeters = 0.6f;

        /// <summary>
        /// The two shares add to 1, so one boost is split with none lost.
        /// </summary>
        public const float GlyphShare = 0.4f;
        public const float LightShare = 0.6f;

        /// <summary>Asymmetric step toward the target — rises in 0.15s, falls in 0.6s. Result clamped into [0,1].</summary>
        public static float Step(float current, float target, float dt)
        {
            // No step for a zero or negative dt, or when the target has already been reached.
            if (dt <= 0f || target == current) return current;
            float rate = target > current ? (1f / RiseSeconds) : (1f / FallSeconds);
            float moved = rate * dt;
            float next = target > current ? current + moved : current - moved;
            // Snap to the target instead of overshooting it. Example: going from 0 toward 1 with
            // dt 0.1 gives 0.667, while going down with dt 0.1 moves only 0.167.
            if (target > current && next > target) next = target;
            if (target < current && next < target) next = target;
            return next < 0f ? 0f : (next > 1f ? 1f : next);
        }

        /// <summary>1 + Boost × presence, with presence clamped into [0,1].</summary>
        public static float Multiplier(float presence)
            => 1.0f + Boost * (presence < 0f ? 0f : presence > 1f ? 1f : presence);

        /// <summary>True while a point lies inside the band around the stone: across within half the width
        /// plus the radius, along within half the thickness plus the margin and the radius.</summary>
        public static bool InBand(float localX, float dz, float width, float thick, float radius, float margin)
            => Math.Abs(localX) <= width * 0.5f + radius
            && Math.Abs(dz) <= thick * 0.5f + margin + radius;

        /// <summary>True while the stone is inside the look cone and within reach.</summary>
        public static bool Looking(float angleDeg, float distance)
            => angleDeg <= LookConeDeg && distance <= LookMaxMeters;
    }
}
