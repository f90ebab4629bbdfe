using UnityEngine;

namespace RuneOfThurisaz
{
    /// <summary>
    /// Pure rules of where a placed Thurisaz stone stands: when the crosshair solution is used,
    /// which surfaces count as floor, and how far above the origin a snapped hit may be.
    /// </summary>
    public static class ThurisazPlacement
    {
        /// <summary>A reticle solution only counts while it lands within this many metres.</summary>
        public const float CrosshairMatchMeters = 1.0f;

        /// <summary>Normal Y at/above which the surface is a floor.</summary>
        public const float FloorNormalY = 0.5f;

        /// <summary>How far the reticle answer is held away from the face it hit.</summary>
        public const float FaceOffsetMeters = 0.6f;

        /// <summary>The lift above a reticle face hit.</summary>
        public const float FaceLiftMeters = 0.5f;

        /// <summary>How far above the origin a non-terrain hit may be and still count as a floor.</summary>
        public const float StepUpMeters = 3f;

        /// <summary>The wider tolerance above the origin that applies to terrain hits.</summary>
        public const float TerrainUpMeters = 6f;

        /// <summary>Start height of the downward search.</summary>
        public const float DownStartMeters = 8f;

        /// <summary>Range of the downward search.</summary>
        public const float DownRangeMeters = 30f;

        /// <summary>True while the reticle point lies within <see cref="CrosshairMatchMeters"/>.</summary>
        public static bool UseCrosshair(float flatDistanceToCentre)
            => flatDistanceToCentre <= CrosshairMatchMeters;

        /// <summary>
        /// Inclusive: a normal Y of exactly 0.5, a 60-degree slope, still counts as floor.
        /// </summary>
        public static bool IsFloor(float normalY) => normalY >= FloorNormalY;

        /// <summary>A snap is accepted while the hit lies no higher than the origin plus the step-up
        /// allowance (the wider one for terrain).</summary>
        public static bool AcceptSnap(float hitY, float originY, bool terrain)
            => hitY <= originY + (terrain ? TerrainUpMeters : StepUpMeters);
    }
}
