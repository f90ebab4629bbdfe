/*
 * Holds the Ansuz rune's drawing data: the glyph colour, the glyph texture taken from
 * MagiaRuneDisplay, and three strokes, each given as a start and end point in 0 to 1 coordinates.
 */
using UnityEngine;
using MagiaRuniczna;

namespace RuneOfAnsuz;

internal static class RuneVisual
{
    internal static readonly Color GlyphColor = new Color(0.75f, 0.7f, 1f, 1f);

    /// <summary>Tekstura glifu Ansuz.</summary>
    internal static Texture2D GlyphTexture() => MagiaRuniczna.MagiaRuneDisplay.GlyphTexture(MagiaRuniczna.MagiaRuneId.Ansuz);

    internal static readonly Vector2[] Stem = new[] { new Vector2(0.34f, 0.86f), new Vector2(0.34f, 0.14f) };
    internal static readonly Vector2[] ArmTop = new[] { new Vector2(0.34f, 0.74f), new Vector2(0.76f, 0.86f) };
    internal static readonly Vector2[] ArmMid = new[] { new Vector2(0.34f, 0.48f), new Vector2(0.76f, 0.6f) };
}
