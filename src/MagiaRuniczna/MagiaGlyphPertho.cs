/*
 * Checks Pertho recognition from end to end and reports the first failing step through why. At
 * least one extra Pertho template must exist after the defaults load. The Pertho rune shape,
 * rebuilt as points, must be recognized as Pertho. Its distance to the extra variants must be
 * finite.
 */
using System.Collections.Generic;

namespace MagiaRuniczna
{
    /// <summary>Test dymny rozpoznawania Pertho: warianty dodatkowe, wzorzec i tolerancja.</summary>
    internal static class MagiaGlyphPertho
    {
        internal static bool Smoke(out string why)
        {
            why = "ok";
            MagiaGlyphRecognizer.EnsureDefaults();
            int extra = 0;
            foreach (MagiaGlyphRecognizer.Template t in MagiaGlyphRecognizer.Templates)
                if (t.Extra && t.Id == MagiaGlyphRecognizer.PerthoId) extra++;
            if (extra == 0) { why = "brak wariantów Pertho"; return false; }
            var pts = new List<MagiaGlyphRecognizer.Pt>();
            foreach (MagiaGlyphRecognizer.Shape s in MagiaGlyphRecognizer.RuneShapes)
            {
                if (s.Id != MagiaGlyphRecognizer.PerthoId) continue;
                // Stroke coordinates come as x, y pairs scaled by 200, and the stroke index d
                // becomes each point's stroke number.
                for (int d = 0; d < s.Strokes.Length; d++)
                    for (int i = 0; i + 1 < s.Strokes[d].Length; i += 2)
                        pts.Add(new MagiaGlyphRecognizer.Pt(s.Strokes[d][i] * 200f, s.Strokes[d][i + 1] * 200f, d));
                break;
            }
            if (pts.Count < 2) { why = "brak wzorca Pertho"; return false; }
            MagiaGlyphRecognizer.Result r = MagiaGlyphRecognizer.Recognize(pts);
            if (r.Id != MagiaGlyphRecognizer.PerthoId) { why = "wzorzec Pertho → " + (r.Id >= 0 ? r.Name : "nic"); return false; }
            float ed = MagiaGlyphRecognizer.PerthoExtraDistance(pts);
            // The negated comparison also fails on NaN.
            if (!(ed < float.MaxValue)) { why = "odległość wariantów"; return false; }
            return true;
        }
    }
}
