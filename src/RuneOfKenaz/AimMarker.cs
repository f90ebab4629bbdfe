/*
 * Rune aim marker that adds a surface ring showing the effect radius; the three radius overrides
 * all drive one shared ring.
 */
using UnityEngine;

namespace RuneOfKenaz
{
    // Znacznik celowania Runy z pierścieniem zasięgu na powierzchni.
    internal sealed class AimMarker : MagiaRuniczna.MagiaAimMarker
    {
        private readonly SurfaceRing _radiusRing = new SurfaceRing("AimRadius");

        public AimMarker()
            : base("RuneOfKenaz", RuneOfKenazPlugin.Log, "RoK",
                   new Color(0.55f, 0.72f, 0.92f, 1f), new Color(0.78f, 0.88f, 1f, 1f))
        {
        }

        protected override void ShowRadius(Vector3 point, Vector3 normal, float radius, bool inRange)
        {
            // Shown only when the point is in range and the circle is enabled in config; otherwise
            // it falls through to Hide.
            if (inRange && RuneOfKenazPlugin.ShowRadiusCircle.Value)
            {
                // The config alpha cannot go below 0.58 and is capped at 1, and the width has a
                // floor of 0.06.
                float alpha = Mathf.Clamp01(Mathf.Max(0.58f, RuneOfKenazPlugin.BoundaryAlpha.Value));
                float width = Mathf.Max(0.06f, RuneOfKenazPlugin.BoundaryWidth.Value);
                _radiusRing.Show(point, radius, alpha, width, RuneVisual.RingColor, false);
                return;
            }

            _radiusRing.Hide();
        }

        protected override void HideRadius()
        {
            _radiusRing.Hide();
        }

        protected override void TickRadius()
        {
            _radiusRing.Tick();
        }
    }
}
