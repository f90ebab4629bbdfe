/*
 * Draws the Algiz aim marker and adds a radius ring at the aimed surface point. The base class
 * calls ShowRadius, HideRadius and TickRadius, and this subclass forwards each call to one
 * SurfaceRing that it owns.
 */
using MagiaRuniczna;
using UnityEngine;

namespace RuneOfAlgiz
{
    /// <summary>
    /// Algiz aim marker with a radius ring on the surface.
    /// Lifetime and visibility: see <see cref="MagiaAimMarker"/>.
    /// </summary>
    internal sealed class AimMarker : MagiaAimMarker
    {
        readonly SurfaceRing _radiusRing = new SurfaceRing("AimRadius");

        public AimMarker()
            : base(nameof(RuneOfAlgiz), RuneOfAlgizPlugin.Log,
                "RoAlgiz", new Color(1f, 0.82f, 0.45f, 1f), new Color(1f, 0.94f, 0.75f, 1f))
        {
        }

        protected override void ShowRadius(Vector3 point, Vector3 normal, float radius, bool inRange)
        {
            // The ring is hidden when the point is out of range or the radius-circle setting is
            // off.
            if (inRange && RuneOfAlgizPlugin.ShowRadiusCircle.Value)
            {
                // A near-zero normal (squared length under 0.001) falls back to world up, so the
                // ring is never lifted along a degenerate direction.
                var up = normal.sqrMagnitude < 1e-3f ? Vector3.up : normal.normalized;
                var lift = point + up * RuneOfAlgizPlugin.GlyphHeight.Value;
                _radiusRing.Show(lift, radius,
                    RuneOfAlgizPlugin.BoundaryAlpha.Value, RuneOfAlgizPlugin.BoundaryWidth.Value);
            }
            else _radiusRing.Hide();
        }

        public override void Dispose()
        {
            base.Dispose();
            _radiusRing.Dispose();
        }

        protected override void HideRadius() => _radiusRing.Hide();
        protected override void TickRadius() => _radiusRing.Tick();
    }
}
