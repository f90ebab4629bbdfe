/*
 * Groups the Jeran rune's visual pieces: its glyph texture, an item orb built from that texture,
 * fixed colors for sphere, halo, glyph and ring, and the glyph's stroke segments. SurfaceRing
 * binds the shared ring base to this rune's fixed settings.
 */
using UnityEngine;

namespace RuneOfJeran;

internal static class RuneVisual
{
    internal static Texture2D GlyphTexture() => MagiaRuniczna.MagiaRuneDisplay.GlyphTexture(MagiaRuniczna.MagiaRuneId.Jeran);

    public static MagiaRuniczna.RuneItemOrb BuildItem(Transform parent, float size, string name = "RuneItem", int level = 1)
        => MagiaRuniczna.SharedRuneItemVisual.Build(parent, size, GlyphTexture(), Color.white, name, level);

    // Sfera Jeran – jasna zieleń, półprzezroczysta, żeby nie zasłaniała glifu.
    internal static readonly Color SphereColor = new Color(0.55f, 0.82f, 0.42f, 0.55f);
    internal static readonly Color HaloColor = new Color(0.40f, 0.70f, 0.30f, 0.08f);
    internal static readonly Color GlyphColor = new Color(0.75f, 0.95f, 0.48f, 0.72f);
    internal static readonly Color RingColor = new Color(0.55f, 0.90f, 0.40f, 1f);

    // Odcinki glifu Jeran w przestrzeni runy: dwie symetryczne połówki.
    internal static readonly Vector2[] JeranA1 = { new Vector2(0.58f, 0.88f), new Vector2(0.24f, 0.62f) };
    internal static readonly Vector2[] JeranA2 = { new Vector2(0.24f, 0.62f), new Vector2(0.58f, 0.36f) };
    internal static readonly Vector2[] JeranB1 = { new Vector2(0.42f, 0.64f), new Vector2(0.76f, 0.38f) };
    internal static readonly Vector2[] JeranB2 = { new Vector2(0.76f, 0.38f), new Vector2(0.42f, 0.12f) };
}

internal sealed class SurfaceRing : MagiaRuniczna.MagiaSurfaceRing
{
    /// <summary>
    /// Passes fixed arguments to the shared base; only the name differs from ring to ring.
    /// </summary>
    public SurfaceRing(string name)
        : base("RuneOfJeran", RuneOfJeranPlugin.Log, name, MagiaRuniczna.MagiaSurfaceRing.Green, "Jeran", 2.2f, 0.28f, false) { }
}
