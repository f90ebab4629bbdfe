using System;

namespace MagiaRuniczna
{
    /// <summary>
    /// Stroke data for the rune glyphs. A glyph is a set of strokes, and a stroke
    /// is a flat list of consecutive {x, y} points.
    /// </summary>
    public static class MagiaRuneGlyphTable
    {
        /// <summary>Index at which the bind glyphs follow the base runes.</summary>
        public const int BindStart = 24;

        /// <summary>
        /// The base rune glyphs. A mark is one stroke
        /// - consecutive {x, y} points - and a rune is its marks.
        /// </summary>
        public static readonly float[][][] Strokes = new float[][][]
        {
            new float[][] { new float[] { 0.45f, 1f, 0f, 0.58f, 0.45f, 0.42f, 0f, 0f } },
            new float[][] { new float[] { 0f, 0f, 0f, 1f, 0.4f, 0.72f, 0f, 0.45f } },
            new float[][] { new float[] { 0f, 0f, 0f, 1f }, new float[] { 0.55f, 0f, 0.55f, 1f }, new float[] { 0f, 0.66f, 0.55f, 0.34f } },
            new float[][] { new float[] { 0.35f, 1f, 0.644f, 0.66f, 0f, 0f }, new float[] { 0.35f, 1f, 0.056f, 0.66f, 0.7f, 0f } },
            new float[][] { new float[] { 0f, 0f, 0f, 1f }, new float[] { 0f, 1f, 0.55f, 0.75f, 0f, 0.5f }, new float[] { 0f, 0.5f, 0.55f, 0.25f, 0f, 0f } },
            new float[][] { new float[] { 0f, 0f, 0f, 1f } },
            new float[][] { new float[] { 0.315f, 1f, 0.7f, 0.62f, 0.42f, 0.28f }, new float[] { 0.28f, 0.72f, 0f, 0.38f, 0.385f, 0f } },
            new float[][] { new float[] { 0.25f, 0f, 0.25f, 1f, 0.5f, 0.75f }, new float[] { 0.25f, 0f, 0f, 0.25f } },
            new float[][] { new float[] { 0.62f, 1f, 0f, 0.5f, 0.62f, 0f } },
            new float[][] { new float[] { 0f, 0f, 0f, 1f, 0.425f, 0.72f, 0f, 0.45f, 0.5f, 0f } },
            new float[][] { new float[] { 0f, 0f, 0f, 1f }, new float[] { 0f, 0.42f, 0.6f, 0.72f }, new float[] { 0f, 0.72f, 0.6f, 1f } },
            new float[][] { new float[] { 0.31f, 0f, 0.31f, 1f }, new float[] { 0f, 0.62f, 0.31f, 1f, 0.62f, 0.62f } },
            new float[][] { new float[] { 0f, 0f, 0f, 1f }, new float[] { 0f, 1f, 0.45f, 0.72f }, new float[] { 0f, 0.7f, 0.396f, 0.45f } },
            new float[][] { new float[] { 0.425f, 0f, 0.425f, 1f }, new float[] { 0f, 0.92f, 0.425f, 0.6f, 0.85f, 0.92f } },
            new float[][] { new float[] { 0f, 0f, 0f, 1f }, new float[] { 0.7f, 0f, 0.7f, 1f }, new float[] { 0f, 1f, 0.7f, 0.35f }, new float[] { 0.7f, 1f, 0f, 0.35f } },
            new float[][] { new float[] { 0f, 0f, 0f, 1f, 0.6f, 0.9f, 0.6f, 0f } },
            new float[][] { new float[] { 0f, 0f, 0f, 1f }, new float[] { 0f, 0.75f, 0.45f, 0.5f, 0f, 0.25f } },
            new float[][] { new float[] { 0.31f, 0f, 0.31f, 1f }, new float[] { 0f, 0.85f, 0.62f, 0.45f } },
            new float[][] { new float[] { 0f, 0f, 0f, 1f, 0.5f, 0.62f } },
            new float[][] { new float[] { 0.3f, 1f, 0.6f, 0.5f, 0.3f, 0f, 0f, 0.5f, 0.3f, 1f } },
            new float[][] { new float[] { 0f, 0f, 0f, 1f, 0.75f, 0f, 0.75f, 1f, 0f, 0f } },
            new float[][] { new float[] { 0f, 1f, 0.85f, 0f }, new float[] { 0f, 0f, 0.85f, 1f } },
            new float[][] { new float[] { 0f, 0f, 0f, 1f, 0.35f, 0.55f, 0.7f, 1f, 0.7f, 0f } },
            new float[][] { new float[] { 0f, 0f, 0f, 1f }, new float[] { 0f, 1f, 0.315f, 0.62f, 0.7f, 1f }, new float[] { 0f, 0f, 0.315f, 0.38f, 0.7f, 0f } }
        };

        /// <summary>Names of the bind glyphs, in BindStrokes order.</summary>
        public static readonly string[] BindNames =
        {
            "Korzenie Starca",
            "Mgielny Całun",
            "Brama Nieba",
            "Pożoga",
            "Spokojne Niebo",
            "Świetlisty Emblemat",
            "Palisada Algiz",
            "Rozstąpione Wody"
        };

        /// <summary>
        /// Bind glyphs in the same mark format, in BindNames order.
        /// </summary>
        public static readonly float[][][] BindStrokes = new float[][][]
        {
            new float[][] { new float[] { 0.4f, 0f, 0.4f, 1f, 0.7f, 0.78f }, new float[] { 0.4f, 0f, 0.1f, 0.22f }, new float[] { 0.3f, 0.8f, 0.08f, 0.62f, 0.3f, 0.44f }, new float[] { 0.5f, 0.56f, 0.72f, 0.38f, 0.5f, 0.2f } },
            new float[][] { new float[] { 0.35f, 0f, 0.35f, 1f, 0.75f, 0.68f }, new float[] { 0.35f, 0.52f, 0f, 0.26f, 0.35f, 0f } },
            new float[][] { new float[] { 0f, 0f, 0f, 1f, 0.75f, 0f, 0.75f, 1f, 0f, 0f }, new float[] { 0.55f, 1f, 0.2f, 0.6f, 0.55f, 0.4f, 0.2f, 0f } },
            new float[][] { new float[] { 0.4f, 0f, 0.4f, 1f }, new float[] { 0.4f, 1f, 0f, 0.5f, 0.4f, 0f }, new float[] { 0.4f, 0.75f, 0.8f, 0.5f, 0.4f, 0.25f } },
            new float[][] { new float[] { 0.5f, 0f, 0.5f, 1f }, new float[] { 0.5f, 1f, 0.9f, 0.75f, 0.5f, 0.5f }, new float[] { 0.5f, 0.5f, 0f, 0.9f, 0f, 0.1f, 0.5f, 0.5f } },
            new float[][] { new float[] { 0f, 0f, 0f, 0.8f, 0.8f, 0.68f, 0.8f, 0f }, new float[] { 0.4f, 0f, 0.4f, 1f }, new float[] { 0.2f, 0.84f, 0.4f, 1f, 0.6f, 0.84f } },
            new float[][] { new float[] { 0.42f, 0.52f, 0.78f, 0.26f, 0.42f, 0f, 0.06f, 0.26f, 0.42f, 0.52f }, new float[] { 0.42f, 0.52f, 0.42f, 1f }, new float[] { 0.08f, 0.96f, 0.42f, 0.7f, 0.76f, 0.96f } },
            new float[][] { new float[] { 0f, 0f, 0f, 1f, 0.5f, 0.75f, 0f, 0.5f, 0.5f, 0f }, new float[] { 0.5f, 0f, 0.5f, 1f, 0.85f, 0.7f } }
        };

        /// <summary>BindVariants entry -> index of its base bind glyph.</summary>
        public static readonly int[] BindVariantOf = { 5 };

        /// <summary>
        /// Alternative stroke sets for bind glyphs, in BindVariantOf order.
        /// </summary>
        public static readonly float[][][] BindVariants = new float[][][]
        {
            new float[][] { new float[] { 0f, 0f, 0f, 0.8f, 0.8f, 0.8f, 0.8f, 0f }, new float[] { 0.4f, 0f, 0.4f, 1.3f }, new float[] { 0.2f, 1.14f, 0.4f, 1.3f, 0.6f, 1.14f } }
        };
    }
}
