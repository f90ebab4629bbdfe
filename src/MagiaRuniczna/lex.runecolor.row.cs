/*
 * Lays out and draws the colour choice row with IMGUI. The row holds Count+1 square swatches:
 * swatch 0 shows four quadrants in the glyph shape colours, and swatches 1..Count show the rune
 * colours. The selected swatch gets a thick gold frame and the rest get a thin dim one. SwatchRect
 * is the single geometry used for drawing, for SwatchAt hit tests and for the Input fallback in
 * MagiaRuneColorClick, so clicks land where swatches appear.
 */
using UnityEngine;

namespace MagiaRuniczna
{
    internal static class MagiaRuneColorRow
    {
        internal static readonly Color Gold = new Color(0.86f, 0.72f, 0.42f, 1f);

        internal static readonly Color Dim = new Color(0.45f, 0.47f, 0.52f, 1f);

        /// <summary>
        /// Each of the Count+1 swatches takes size+gap. With size 44 and gap 10 that is 11 × 54 =
        /// 594, which equals the right edge of swatch 10 relative to x.
        /// </summary>
        internal static float Width(float size, float gap)
        {
            return (MagiaRuneColorRules.Count + 1) * (size + gap);
        }

        internal static Rect SwatchRect(float x, float y, float size, float gap, int n)
        {
            // Swatches after 0 are pushed one extra gap right to leave room for the divider. With
            // size 44 and gap 10, swatch 0 starts at x and swatch 1 at x+64.
            float left = x + n * (size + gap) + (n > 0 ? gap : 0f);
            return new Rect(left, y, size, size);
        }

        /// <summary>
        /// Returns the first swatch containing the point, or -1 for points in a gap or outside the
        /// row.
        /// </summary>
        internal static int SwatchAt(float x, float y, float size, float gap, float px, float py)
        {
            for (int n = 0; n <= MagiaRuneColorRules.Count; n++)
            {
                if (SwatchRect(x, y, size, gap, n).Contains(new Vector2(px, py))) return n;
            }
            return -1;
        }

        internal static int Draw(float x, float y, float size, float gap, int selected)
        {
            return Draw(x, y, size, gap, selected, false);
        }

        /// <summary>
        /// Returns the index of the swatch clicked this call, or -1. In robust mode the Input
        /// fallback result is taken first, then raw MouseDown presses and button clicks detected
        /// later in the loop overwrite it.
        /// </summary>
        internal static int Draw(float x, float y, float size, float gap, int selected, bool robust)
        {
            int hit = -1;
            Texture2D white = Texture2D.whiteTexture;
            Color saved = GUI.color;
            // Frame thickness for the selected swatch is 7% of size, rounded, with a minimum of 2
            // px. For size 44 that is round(3.08) = 3.
            float t = Mathf.Max(2f, Mathf.Round(size * 0.07f));
            int fb = robust ? MagiaRuneColorClick.Fallback(x, y, size, gap) : -1;
            if (fb >= 0) hit = fb;
            for (int n = 0; n <= MagiaRuneColorRules.Count; n++)
            {
                Rect r = SwatchRect(x, y, size, gap, n);
                if (n == 0)
                {
                    float h = size * 0.5f;
                    Quad(white, new Rect(r.x, r.y, h, h), MagiaGlyphArt.ColorOf(GlyphKind.Triangle));
                    Quad(white, new Rect(r.x + h, r.y, h, h), MagiaGlyphArt.ColorOf(GlyphKind.Circle));
                    Quad(white, new Rect(r.x, r.y + h, h, h), MagiaGlyphArt.ColorOf(GlyphKind.Square));
                    Quad(white, new Rect(r.x + h, r.y + h, h, h), MagiaGlyphArt.ColorOf(GlyphKind.Pentagram));
                }
                else Quad(white, r, MagiaRuneColor.Of(n));
                bool at = n == selected;
                Frame(white, r, at ? t : 1f, at ? Gold : Dim);
                if (robust && MagiaRuneColorClick.Press(r)) hit = n;
                if (GUI.Button(r, GUIContent.none, GUIStyle.none))
                {
                    hit = n;
                    if (robust) MagiaRuneColorClick.NoteImgui();
                }
                if (n == 0)
                {
                    // The 1 px divider sits at swatch 0's right edge plus one gap, which is
                    // halfway across the doubled gap before swatch 1.
                    float part = r.xMax + gap;
                    GUI.color = Dim;
                    GUI.DrawTexture(new Rect(part, y + size * 0.1f, 1f, size * 0.8f), white);
                }
            }
            // GUI.color was changed for the divider, so it is restored before returning.
            GUI.color = saved;
            return hit;
        }

        static void Quad(Texture2D white, Rect r, Color c)
        {
            Color saved = GUI.color;
            GUI.color = c;
            GUI.DrawTexture(r, white);
            GUI.color = saved;
        }

        static void Frame(Texture2D white, Rect r, float t, Color c)
        {
            Color saved = GUI.color;
            GUI.color = c;
            GUI.DrawTexture(new Rect(r.x, r.y, r.width, t), white);
            GUI.DrawTexture(new Rect(r.x, r.yMax - t, r.width, t), white);
            GUI.DrawTexture(new Rect(r.x, r.y, t, r.height), white);
            GUI.DrawTexture(new Rect(r.xMax - t, r.y, t, r.height), white);
            GUI.color = saved;
        }
    }
}
