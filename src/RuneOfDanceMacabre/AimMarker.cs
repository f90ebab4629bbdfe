using UnityEngine;
using MagiaRuniczna;

namespace RuneOfDanceMacabre
{
    /// Celownik wybranego miejsca czaru, narysowany na ziemi. Oprócz znaku z MagiaAimMarker rysuje
    /// kółko zasięgu czaru, gdy cel jest w zasięgu i opcja jest włączona.
    internal sealed class AimMarker : MagiaAimMarker
    {
        private readonly SurfaceRing _radiusRing = new SurfaceRing("AimRadius");

        public AimMarker() : base("RuneOfDanceMacabre", RuneOfDanceMacabrePlugin.Log, "RoDM",
            new Color(1f, 0.82f, 0.45f, 1f), new Color(1f, 0.94f, 0.75f, 1f)) { }

        protected override void ShowRadius(Vector3 point, Vector3 normal, float radius, bool inRange)
        {
            if (inRange && RuneOfDanceMacabrePlugin.ShowRadiusCircle.Value)
            {
                // A near-zero normal would produce NaN, so world up is used instead.
                Vector3 up = normal.sqrMagnitude < 0.001f ? Vector3.up : normal.normalized;
                Vector3 origin = point + up * RuneOfDanceMacabrePlugin.GlyphHeight.Value;
            // The plain Show overload disables radius smoothing, so radius changes reproject,
            // rate-limited.
            _radiusRing.Show(origin, radius, RuneOfDanceMacabrePlugin.BoundaryAlpha.Value,
                    RuneOfDanceMacabrePlugin.BoundaryWidth.Value);
            }
            else _radiusRing.Hide();
        }

        protected override void HideRadius() { _radiusRing.Hide(); }
        /// <summary>
        /// The ring fades only while this is called every frame; after Hide without Tick it stays
        /// visible.
        /// </summary>
        protected override void TickRadius() { _radiusRing.Tick(); }
    }
}
