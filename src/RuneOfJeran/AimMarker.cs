/*
 * An aim marker built on the shared rune marker with its own two colours. It adds a ring on the
 * target surface that shows the effect radius.
 */
using UnityEngine;

namespace RuneOfJeran
{
    /// <summary>
    /// Znacznik celowania runy Jerana: wspólny znacznik runiczny z dodatkowym okręgiem promienia
    /// na powierzchni.
    /// </summary>
    internal sealed class AimMarker : MagiaRuniczna.MagiaAimMarker
    {
        private readonly SurfaceRing _radiusRing = new SurfaceRing("AimRadius");

        public AimMarker() : base(
            "RuneOfJeran", RuneOfJeranPlugin.Log, "RoJ",
            new Color(0.55f, 0.72f, 0.92f, 1f), new Color(0.78f, 0.88f, 1f, 1f)) { }

        protected override void ShowRadius(Vector3 point, Vector3 normal, float radius, bool inRange)
        {
            // The ring is hidden whenever the point is out of range or the circle setting is off.
            if (inRange && RuneOfJeranPlugin.ShowRadiusCircle.Value)
            {
                // A near-zero normal falls back to world up, and the ring centre is lifted along
                // it by GlyphHeight.
                var up = normal.sqrMagnitude < 0.001f ? Vector3.up : normal.normalized;
                var center = point + up * RuneOfJeranPlugin.GlyphHeight.Value;
                _radiusRing.Show(center, radius, RuneOfJeranPlugin.BoundaryAlpha.Value,
                    RuneOfJeranPlugin.BoundaryWidth.Value);
            }
            else _radiusRing.Hide();
        }

        protected override void HideRadius() => _radiusRing.Hide();
        protected override void TickRadius() => _radiusRing.Tick();
    }
}
