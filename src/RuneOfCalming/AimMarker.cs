/*
 * Shows a ring of the aim radius on the surface under the aim point; the shared base marker calls
 * ShowRadius, HideRadius and TickRadius, and the ring appears only while the point is in range and
 * the circle option is on.
 */
using UnityEngine;
using MagiaRuniczna;

namespace RuneOfCalming {
    /// <summary>Wizualizacja celowania kotwicy Uciszenia.</summary>
    internal sealed class AimMarker : MagiaAimMarker {
        private readonly SurfaceRing _radiusRing = new SurfaceRing("AimRadius");

        public AimMarker()
            : base("RuneOfCalming", RuneOfCalmingPlugin.Log, "RoC",
                new Color(1f, 0.82f, 0.45f, 1f), new Color(1f, 0.94f, 0.75f, 1f)) { }

        protected override void ShowRadius(Vector3 point, Vector3 normal, float radius, bool inRange) {
            if (inRange && RuneOfCalmingPlugin.ShowRadiusCircle.Value) {
                // A near-zero normal (squared length under 0.001) falls back to world up, so the
                // ring is still lifted by GlyphHeight.
                var n = normal.sqrMagnitude < 0.001f ? Vector3.up : normal.normalized;
                var origin = point + n * RuneOfCalmingPlugin.GlyphHeight.Value;
                _radiusRing.Show(origin, radius, RuneOfCalmingPlugin.BoundaryAlpha.Value, RuneOfCalmingPlugin.BoundaryWidth.Value);
            } else {
                _radiusRing.Hide();
            }
        }

        protected override void HideRadius() => _radiusRing.Hide();
        protected override void TickRadius() => _radiusRing.Tick();
    }
}
