/*
 * Provides the Uruz rune's look. The glyph texture and the item orb come from the shared
 * MagiaRuniczna display classes, tinted white. The golden color and the stroke polylines in 0..1
 * coordinates are defined here, with helpers for a point's distance to them.
 */
using System;
using BepInEx.Logging;
using UnityEngine;
using Object = UnityEngine.Object;
using MagiaRuniczna;
namespace RuneOfUruz
{
    // Wygląd runy: złoty glif Uruz ze wspólnego wyświetlacza run.
    internal static class RuneVisual
    {
        internal static Texture2D GlyphTexture()
        {
            return MagiaRuniczna.MagiaRuneDisplay.GlyphTexture(MagiaRuniczna.MagiaRuneId.Uruz);
        }

        internal static readonly Color GlyphColor = new Color(1f, 0.82f, 0.40f, 0.9f);

        internal static readonly Vector2[] StemL = {
            new Vector2(0.30f, 0.12f), new Vector2(0.30f, 0.88f), new Vector2(0.70f, 0.88f) };
        internal static readonly Vector2[] StemR = {
            new Vector2(0.70f, 0.12f), new Vector2(0.70f, 0.88f) };

        /// <summary>
        /// Projects p onto ab and clamps the projection to the segment. Example: p=(0.5,0.5)
        /// against the left stem gives t=0.5, the point (0.3,0.5) and a distance of 0.2.
        /// </summary>
        private static float DistToSegment(Vector2 p, Vector2 a, Vector2 b)
        {
            Vector2 ab = b - a;
            float t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / Mathf.Max(1e-6f, ab.sqrMagnitude));
            return Vector2.Distance(p, a + ab * t);
        }

        private static float DistPolyline(Vector2 p, Vector2[] pts)
        {
            float best = 999f;
            // With fewer than two points there are no segments, and 999 is returned.
            for (int i = 0; i < pts.Length - 1; i++) { best = Mathf.Min(best, DistToSegment(p, pts[i], pts[i + 1])); }
            return best;
        }

        public static MagiaRuniczna.RuneItemOrb BuildItem(Transform parent, float size,
            string name = "RuneItem", int level = 1)
        {
            return MagiaRuniczna.SharedRuneItemVisual.Build(
                parent, size, GlyphTexture(), Color.white, name, level);
        }
    }
}
