/*
 * Draws the Fehu aim marker on the shared base marker and overrides its radius hooks so that a
 * ring follows the aimed point, shown only while the point is in range and the circle option is
 * on.
 */
using UnityEngine;

namespace RuneOfFehu
{
    /// <summary>Fehu aim marker with an optional radius ring at the aimed point.</summary>
    internal sealed class AimMarker : MagiaRuniczna.MagiaAimMarker
    {
        private readonly SurfaceRing _radiusRing = new SurfaceRing("AimRadius");

        public AimMarker()
            : base(
                "RuneOfFehu",
                RuneOfFehuPlugin.Log,
                "RoF",
                new Color(0.55f, 0.72f, 0.92f, 1f),
                new Color(0.78f, 0.88f, 1f, 1f))
        {
        }

        protected override void ShowRadius(Vector3 point, Vector3 normal, float radius, bool inRange)
        {
            if (inRange && RuneOfFehuPlugin.ShowRadiusCircle.Value)
            {
                // The config alpha is raised to at least 0.58 and then clamped to 0..1, so 0.2
                // gives 0.58 and 1.5 gives 1.
                float alpha = Mathf.Clamp01(Mathf.Max(0.58f, RuneOfFehuPlugin.BoundaryAlpha.Value));
                // Width never drops below 0.06, so a zero or negative setting still draws a
                // visible ring.
                float width = Mathf.Max(0.06f, RuneOfFehuPlugin.BoundaryWidth.Value);
                _radiusRing.Show(point, radius, alpha, width, RuneVisual.RingColor);
            }
            else
            {
                // Out of range or with the option off, the ring is hidden rather than left at its
                // last point.
                _radiusRing.Hide();
            }
        }

        protected override void HideRadius() { _radiusRing.Hide(); }
        protected override void TickRadius() { _radiusRing.Tick(); }
    }
}
