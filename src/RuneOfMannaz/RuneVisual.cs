/*
 * Holds the Mannaz rune's display colors and glyph stroke endpoints. It delegates the glyph
 * texture and item orb build to shared MagiaRuniczna helpers, using the Mannaz id.
 */
using UnityEngine;

namespace RuneOfMannaz
{
    internal static class RuneVisual
    {
        internal static readonly Color SphereColor = new Color(0.45f, 0.7f, 0.95f, 0.55f);
        internal static readonly Color HaloColor = new Color(0.35f, 0.55f, 0.9f, 0.08f);
        internal static readonly Color GlyphColor = new Color(0.75f, 0.9f, 1f, 0.85f);

        /// <summary>
        /// The endpoints lie within 0..1 on both axes. The two diagonals run from each stem's top
        /// to the opposite stem at height 0.42, crossing midway.
        /// </summary>
        internal static readonly Vector2[] StemL = { new Vector2(0.28f, 0.12f), new Vector2(0.28f, 0.88f) };
        internal static readonly Vector2[] StemR = { new Vector2(0.72f, 0.12f), new Vector2(0.72f, 0.88f) };
        internal static readonly Vector2[] DiagA = { new Vector2(0.28f, 0.88f), new Vector2(0.72f, 0.42f) };
        internal static readonly Vector2[] DiagB = { new Vector2(0.72f, 0.88f), new Vector2(0.28f, 0.42f) };

        internal static Texture2D GlyphTexture()
        {
            return MagiaRuniczna.MagiaRuneDisplay.GlyphTexture(MagiaRuniczna.MagiaRuneId.Mannaz);
        }

        public static MagiaRuniczna.RuneItemOrb BuildItem(Transform parent, float size, string name = "RuneItem", int level = 1)
        {
            // The item is built with a white tint, so the glyph texture keeps its own colors.
            return MagiaRuniczna.SharedRuneItemVisual.Build(parent, size, GlyphTexture(),
                Color.white, name, level);
        }
    }
}
