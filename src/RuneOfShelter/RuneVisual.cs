/*
 * Holds the shelter rune's look: its glyph texture comes from the shared rune display under the
 * Shelter id, BuildItem passes that texture with a white tint to the shared item builder, and
 * fixed colours and glyph line segments are exposed for other drawing code.
 */
using MagiaRuniczna;
using UnityEngine;

namespace RuneOfShelter
{
    /// <summary>
    /// The rune's visible shape: glyph texture, item orb and colours.
    /// </summary>
    internal static class RuneVisual
    {
        internal static Texture2D GlyphTexture() { return MagiaRuniczna.MagiaRuneDisplay.GlyphTexture(MagiaRuneId.Shelter); }

        public static RuneItemOrb BuildItem(Transform parent, float size, string name = "RuneItem", int level = 1)
        {
            return SharedRuneItemVisual.Build(parent, size, GlyphTexture(), new Color(1f, 1f, 1f, 1f), name, level);
        }

        // Colours of the rune.
        internal static readonly Color SphereColor = new Color(0.72f, 0.80f, 0.90f, 0.55f);
        /// <summary>
        /// A low alpha of 0.14 keeps the halo faint next to the sphere's 0.55.
        /// </summary>
        internal static readonly Color HaloColor = new Color(0.50f, 0.62f, 0.78f, 0.14f);
        internal static readonly Color GlyphColor = new Color(0.92f, 0.96f, 1.00f, 1.00f);
        internal static readonly Color RingColor = new Color(0.62f, 0.78f, 0.95f, 1.00f);

        // The Othala glyph segments in normalised coordinates.
        internal static readonly Vector2[] OthalaTopL = { new Vector2(0.50f, 0.92f), new Vector2(0.26f, 0.68f) };
        /// <summary>
        /// Each array is one segment with two endpoints in 0–1 coordinates; the two top segments
        /// meet at (0.50, 0.92), the lower pair closes the diamond at (0.50, 0.44), and both legs
        /// start from that point.
        /// </summary>
        internal static readonly Vector2[] OthalaTopR = { new Vector2(0.50f, 0.92f), new Vector2(0.74f, 0.68f) };
        internal static readonly Vector2[] OthalaBotL = { new Vector2(0.26f, 0.68f), new Vector2(0.50f, 0.44f) };
        internal static readonly Vector2[] OthalaBotR = { new Vector2(0.74f, 0.68f), new Vector2(0.50f, 0.44f) };
        internal static readonly Vector2[] OthalaLegL = { new Vector2(0.50f, 0.44f), new Vector2(0.22f, 0.12f) };
        internal static readonly Vector2[] OthalaLegR = { new Vector2(0.50f, 0.44f), new Vector2(0.78f, 0.12f) };
    }
}
