/*
 * Holds the colours and stem geometry for the Isaz rune, and thin wrappers that pass its glyph
 * texture to the shared rune display and item builders. A ring subclass supplies fixed constructor
 * arguments to the shared surface ring.
 */
using UnityEngine;

namespace RuneOfIsaz;

internal static class RuneVisual
{
    /// <summary>
    /// RGBA values; the alpha sets the opacity, from a faint halo (0.16) to an opaque glyph and
    /// ring (1.0).
    /// </summary>
    internal static readonly Color SphereColor = new Color(0.45f, 0.72f, 0.92f, 0.55f);
    internal static readonly Color HaloColor = new Color(0.55f, 0.82f, 1.00f, 0.16f);
    internal static readonly Color GlyphColor = new Color(0.85f, 0.95f, 1.00f, 1.0f);
    internal static readonly Color RingColor = new Color(0.50f, 0.82f, 1.00f, 1.0f);
    internal static readonly Color BeamColor = new Color(0.55f, 0.88f, 1.00f, 0.85f);

    // Isaz jest PROSTĄ runą: pionowa kreska.
    internal static readonly Vector2[] IsazStem =
    {
        new Vector2(0.50f, 0.12f), new Vector2(0.50f, 0.88f)
    };

    /// <summary>
    /// Builds nothing itself; it returns the shared glyph texture for the Isaz rune id.
    /// </summary>
    internal static Texture2D GlyphTexture() => MagiaRuniczna.MagiaRuneDisplay.GlyphTexture(MagiaRuniczna.MagiaRuneId.Isaz);

    public static MagiaRuniczna.RuneItemOrb BuildItem(Transform parent, float size, string name = "RuneItem", int level = 1) =>
        MagiaRuniczna.SharedRuneItemVisual.Build(parent, size, GlyphTexture(), Color.white, name, level);
}

internal sealed class SurfaceRing : MagiaRuniczna.MagiaSurfaceRing
{
    /// <summary>
    /// Fixes every base constructor argument except the name.
    /// </summary>
    public SurfaceRing(string name) : base("RuneOfIsaz", RuneOfIsazPlugin.Log, name, MagiaRuniczna.MagiaSurfaceRing.WarmGold, "Isaz", 2.5f, 0.28f, false) { }
}
