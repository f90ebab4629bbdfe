using UnityEngine;

namespace RuneOfShelter
{
    /// <summary>
    /// Aim marker of the shelter rune: the shared MagiaRuniczna.MagiaAimMarker in the
    /// rune's mist colours, plus an optional ring on the surface at the effect radius.
    /// </summary>
    internal sealed class AimMarker : MagiaRuniczna.MagiaAimMarker
    {
        private readonly SurfaceRing _radiusRing = new SurfaceRing("AimRadius");

        public AimMarker() : base("RuneOfShelter", RuneOfShelterPlugin.Log, "RoS", new Color(0.55f, 0.72f, 0.92f, 1f), new Color(0.78f, 0.88f, 1f, 1f)) { }

        protected override void ShowRadius(Vector3 point, Vector3 normal, float radius, bool inRange)
        {
            if (inRange && RuneOfShelterPlugin.ShowRadiusCircle.Value)
            {
                // Falls back to world up when the surface normal is near zero, so normalizing
                // never yields NaN.
                var n = normal.sqrMagnitude < 0.001f ? Vector3.up : normal.normalized;
                // Raised along the normal to glyph height so the ring is not hidden in the
                // surface.
                _radiusRing.Show(point + n * RuneOfShelterPlugin.GlyphHeight.Value, radius, RuneOfShelterPlugin.BoundaryAlpha.Value, RuneOfShelterPlugin.BoundaryWidth.Value);
            }
            else
                _radiusRing.Hide();
        }

        protected override void HideRadius() => _radiusRing.Hide();

        protected override void TickRadius() => _radiusRing.Tick();
    }
}
