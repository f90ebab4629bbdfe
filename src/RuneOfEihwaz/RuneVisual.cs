/*
 * Holds the Eihwaz rune's colours, glyph strokes and item builder. Building the glyph texture and
 * the item model is handed to the shared MagiaRuniczna code.
 */
using UnityEngine;

namespace RuneOfEihwaz
{
    /// <summary>
    /// Wygląd runy Eihwaz: kolory, geometria znaku i ikona przedmiotu.
    /// </summary>
    internal static class RuneVisual
    {
        // Paleta i geometria runy Eihwaz.
        internal static readonly Color SphereColor = new Color(0.62f, 0.78f, 0.38f, 0.55f);
        internal static readonly Color HaloColor   = new Color(0.45f, 0.65f, 0.28f, 0.08f);
        internal static readonly Color GlyphColor  = new Color(0.82f, 0.92f, 0.42f, 0.75f);
        internal static readonly Color RingColor   = new Color(0.7f, 0.88f, 0.35f, 1f);
        /// <summary>
        /// Each array is one stroke, given as start and end points in a unit square with y from
        /// 0.12 to 0.88. The two branches leave opposite ends of the stem toward opposite sides.
        /// </summary>
        internal static readonly Vector2[] EihwazStem = { new Vector2(0.5f, .88f), new Vector2(0.5f, .12f) };
        internal static readonly Vector2[] EihwazTop  = { new Vector2(0.5f, .88f), new Vector2(0.78f, .68f) };
        internal static readonly Vector2[] EihwazBot  = { new Vector2(0.5f, .12f), new Vector2(0.22f, .32f) };
        /// <summary>
        /// Fetched from the shared display code on each call. BuildItem passes it with Color.white
        /// and the caller's size, name and level.
        /// </summary>
        internal static Texture2D GlyphTexture() =>
            MagiaRuniczna.MagiaRuneDisplay.GlyphTexture(MagiaRuniczna.MagiaRuneId.Eihwaz);

        /// <summary>Wspólny wygląd przedmiotu runy ze znakiem Eihwaz.</summary>
        public static MagiaRuniczna.RuneItemOrb BuildItem(Transform parent, float size, string name = "RuneItem", int level = 1) =>
            MagiaRuniczna.SharedRuneItemVisual.Build(parent, size, GlyphTexture(), Color.white, name, level);
    }
}
