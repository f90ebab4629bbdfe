/*
 * Gathers the Wunjo rune's colors and glyph outline points, and hands texture lookup and item-orb
 * building to the shared rune display helpers.
 */
using UnityEngine;

namespace RuneOfCalming
{
    internal static class RuneVisual
    {
        internal static readonly Color SphereColor = new Color(1f, 0.98f, 0.93f, 0.55f);
        internal static readonly Color HaloColor = new Color(1f, 0.92f, 0.75f, 0.12f);
        internal static readonly Color GlyphColor = new Color(0.85f, 0.95f, 0.55f, 1f);
        internal static readonly Color RingColor = MagiaRuniczna.RuneCircleCore.ColorWunjo;

        internal static Texture2D GlyphTexture()
        {
            return MagiaRuniczna.MagiaRuneDisplay.GlyphTexture(MagiaRuniczna.MagiaRuneId.Wunjo);
        }

        /// <summary>
        /// Stem and flag points lie in the 0..1 square. The flag starts at the top of the stem and
        /// rejoins it at height 0.46.
        /// </summary>
        internal static readonly Vector2[] WunjoStem =
            { new Vector2(0.38f, 0.10f), new Vector2(0.38f, 0.90f) };
        internal static readonly Vector2[] WunjoFlag =
            { new Vector2(0.38f, 0.90f), new Vector2(0.74f, 0.68f), new Vector2(0.38f, 0.46f) };

        public static MagiaRuniczna.RuneItemOrb BuildItem(Transform parent, float size, string name = "RuneItem", int level = 1)
        {
            // Builds the item orb with the Wunjo glyph texture and a white color, passing name and
            // level through unchanged.
            return MagiaRuniczna.SharedRuneItemVisual.Build(parent, size, GlyphTexture(), Color.white, name, level);
        }
    }
}
