/*
 * Sizes the Pillar and Altar panels from the screen and the UI scale and lays cards out on a grid.
 * The altar panel takes the smaller of 92% of the screen and 1000 × 680 times the scale.
 */
using System;

namespace MagiaRuniczna
{
    /// <summary>Wymiary paneli Słupa i Ołtarza oraz siatka kart zależne od ekranu.</summary>
    internal static class MagiaStructureLayout
    {
        internal static float Scale(float height) => MagiaUiScaleRules.Panel(height);
        internal static float AltarWidth(float width, float scale) => Math.Min(width * 0.92f, 1000f * scale);
        internal static float AltarHeight(float height, float scale) => Math.Min(height * 0.92f, 680f * scale);
        /// <summary>
        /// Counts cards of minimum width that fit with gaps between them, at least one: width 500,
        /// minimum 150, gap 10 gives floor(510 / 160) = 3.
        /// </summary>
        internal static int Columns(float width, float minimum, float gap) =>
            Math.Max(1, (int)Math.Floor((width + gap) / (minimum + gap)));
        internal static int Rows(int count, int columns) => (Math.Max(0, count) + Math.Max(1, columns) - 1) / Math.Max(1, columns);

        /// <summary>
        /// Share of the pool in the capacity, clamped to 0–1; NaN, infinite values or a capacity
        /// not above zero give 0.
        /// </summary>
        internal static float Ratio(float pool, float cap) =>
            float.IsNaN(pool) || float.IsInfinity(pool) || cap <= 0f || float.IsNaN(cap) || float.IsInfinity(cap)
                ? 0f : Math.Max(0f, Math.Min(1f, pool / cap));
    }
}
