/*
 * Draws a ring for the rune's aim radius on top of the shared aim marker. The base class decides
 * when the radius is shown, hidden or ticked, and this subclass forwards each of those calls to
 * one ring. The ring sits just above the aimed surface and is styled from the plugin settings.
 */
using UnityEngine;

namespace RuneOfIsaz;

internal sealed class AimMarker : MagiaRuniczna.MagiaAimMarker
{
    private readonly SurfaceRing _radiusRing = new SurfaceRing("AimRadius");

    public AimMarker()
        : base("RuneOfIsaz", RuneOfIsazPlugin.Log, "RoI",
            new Color(0.45f, 0.78f, 0.95f, 1f),
            new Color(0.75f, 0.92f, 1f, 1f)) { }

    protected override void ShowRadius(Vector3 point, Vector3 normal, float radius, bool inRange)
    {
        if (inRange && RuneOfIsazPlugin.ShowRadiusCircle.Value)
        {
            // A near-zero normal (squared length under 0.001) falls back to world up, so
            // normalizing never works on a degenerate vector; the ring is then lifted along it by
            // GlyphHeight.
            Vector3 up = normal.sqrMagnitude < 0.001f ? Vector3.up : normal.normalized;
            Vector3 center = point + up * RuneOfIsazPlugin.GlyphHeight.Value;
            _radiusRing.Show(center, radius, RuneOfIsazPlugin.BoundaryAlpha.Value, RuneOfIsazPlugin.BoundaryWidth.Value);
        }
        else _radiusRing.Hide();
    }

    protected override void HideRadius() { _radiusRing.Hide(); }
    protected override void TickRadius() { _radiusRing.Tick(); }
}
