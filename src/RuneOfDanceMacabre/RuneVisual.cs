/*
 * Holds the Dance rune's glyph stroke endpoints in 0–1 space, its sphere, halo and glyph colours,
 * and two helpers. The helpers fetch the Dance glyph texture and build the shared rune item visual
 * with that texture.
 */
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace RuneOfDanceMacabre
{
    /// <summary>
    /// Kolory i odcinki glifu runy; tekstura litery pochodzi z <see cref="MagiaRuniczna.MagiaRuneDisplay"/>.
    /// </summary>
    internal static class RuneVisual
    {
        /// <summary>
        /// Each array is a stroke's start and end point. The verticals run from y 0.12 to 0.88 at x
        /// 0.30 and 0.70.
        /// </summary>
        internal static readonly Vector2[] HagLeft = { new Vector2(0.30f, 0.12f), new Vector2(0.30f, 0.88f) };
        internal static readonly Vector2[] HagRight = { new Vector2(0.70f, 0.12f), new Vector2(0.70f, 0.88f) };
        internal static readonly Vector2[] HagDiag1 = { new Vector2(0.30f, 0.70f), new Vector2(0.70f, 0.30f) };
        internal static readonly Vector2[] HagDiag2 = { new Vector2(0.30f, 0.70f), new Vector2(0.70f, 0.30f) };

        /// <summary>
        /// Alpha is 0.55 for the sphere, 0.14 for the halo and fully opaque for the glyph.
        /// </summary>
        internal static readonly Color SphereColor = new Color(0.92f, 0.90f, 0.84f, 0.55f);
        internal static readonly Color HaloColor = new Color(0.45f, 0.22f, 0.55f, 0.14f);
        internal static readonly Color GlyphColor = new Color(0.55f, 0.95f, 0.45f, 1f);

        /// <summary>
        /// Asks MagiaRuneDisplay for the texture on every call instead of caching it here.
        /// </summary>
        internal static Texture2D GlyphTexture() =>
            MagiaRuniczna.MagiaRuneDisplay.GlyphTexture(MagiaRuniczna.MagiaRuneId.Dance);

        /// <summary>Runa trzymana jako znacznik — wspólna bryła przedmiotu runy.</summary>
        public static MagiaRuniczna.RuneItemOrb BuildItem(Transform parent, float size,
            string name = "RuneItem", int level = 1) =>
            MagiaRuniczna.SharedRuneItemVisual.Build(parent, size, GlyphTexture(), Color.white, name, level);
    }
}
