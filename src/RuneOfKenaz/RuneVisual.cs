/*
 * Gathers the Kenaz rune's look. The glyph texture and the item model come from the shared rune
 * library, while the fixed RGBA colors and glyph strokes are kept here. SurfaceRing is the rune's
 * range ring on the ground, built with fixed arguments.
 */
using UnityEngine;

namespace RuneOfKenaz;

/// <summary>
/// Wygląd runy Kenaz: tekstura glifu, przedmiot runy, kolory i zarys glifu.
/// </summary>
internal static class RuneVisual
{
    internal static Texture2D GlyphTexture() => MagiaRuniczna.MagiaRuneDisplay.GlyphTexture(MagiaRuniczna.MagiaRuneId.Kenaz);
    public static MagiaRuniczna.RuneItemOrb BuildItem(Transform parent, float size, string name = "RuneItem", int level = 1)
        => MagiaRuniczna.SharedRuneItemVisual.Build(parent, size, GlyphTexture(), Color.white, name, level);

    /// <summary>
    /// The fourth component is alpha; the halo is almost fully transparent at 0.08.
    /// </summary>
    internal static readonly Color SphereColor = new(0.9f, 0.42f, 0.18f, 0.55f);
    internal static readonly Color HaloColor = new(0.85f, 0.3f, 0.1f, 0.08f);
    internal static readonly Color GlyphColor = new(1f, 0.72f, 0.32f, 0.85f);
    internal static readonly Color RingColor = new(1f, 0.55f, 0.22f, 1f);

    // Glif Kenaz w znormalizowanym prostokącie 0..1.
    internal static readonly Vector2[] KenazTop = { new(0.70f, 0.82f), new(0.32f, 0.50f) };
    /// <summary>
    /// The two strokes share the point (0.32, 0.50), so together they form an angle that opens to
    /// the right.
    /// </summary>
    internal static readonly Vector2[] KenazBot = { new(0.32f, 0.50f), new(0.70f, 0.18f) };
}

/// <summary>Krąg zasięgu runy na powierzchni.</summary>
internal sealed class SurfaceRing : MagiaRuniczna.MagiaSurfaceRing
{
    public SurfaceRing(string name) : base("RuneOfKenaz", RuneOfKenazPlugin.Log, name, MagiaRuniczna.MagiaSurfaceRing.Green, "Kenaz", 2.2f, 0.28f, false) { }
}
