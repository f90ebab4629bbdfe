/*
 * Tiwaz's aim marker. The shared MagiaAimMarker base is given the module name, log, a tag and two
 * colours, and this subclass adds a surface ring for the effect radius. The ring is shown, hidden
 * and ticked through the base's radius hooks.
 */
using BepInEx.Logging;
using MagiaRuniczna;
using UnityEngine;

namespace RuneOfTiwaz;

internal sealed class AimMarker : MagiaAimMarker
{
    private readonly SurfaceRing _radiusRing = new SurfaceRing("AimRadius");

    public AimMarker() : base(
        nameof(RuneOfTiwaz), RuneOfTiwazPlugin.Log, "RoK",
        new Color(0.78f, 0.42f, 1f, 1f), new Color(0.92f, 0.7f, 1f, 1f))
    {
    }

    protected override void ShowRadius(Vector3 point, Vector3 normal, float radius, bool inRange)
    {
        if (inRange && RuneOfTiwazPlugin.ShowRadiusCircle.Value)
        {
            // Alpha is floored at 0.58 and width at 0.06, so a configured alpha of 0.3 still draws
            // at 0.58.
            float alpha = Mathf.Clamp01(Mathf.Max(0.58f, RuneOfTiwazPlugin.BoundaryAlpha.Value));
            float width = Mathf.Max(0.06f, RuneOfTiwazPlugin.BoundaryWidth.Value);
            _radiusRing.Show(point, radius, alpha, width, RuneVisual.RingColor, false);
        }
        else
        {
            _radiusRing.Hide();
        }
    }

    protected override void HideRadius() => _radiusRing.Hide();

    protected override void TickRadius() => _radiusRing.Tick();
}
