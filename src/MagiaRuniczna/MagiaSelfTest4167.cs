/*
 * Checks source text by substring search, alongside one rule SelfTest. src maps file names to
 * their contents, and Get fetches and normalises one file. Run tests whole files or slices cut
 * between two marker strings. Each check goes through T, which counts it and records the label of
 * a failure, and Run returns true only when all pass. The private helpers each cut a slice between
 * a method header and the next header and test what it holds.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace MagiaRuniczna
{
    internal static class MagiaSelfTest4167
    {
        /// <summary>
        /// Treats null as empty and turns CRLF into LF, so the same searches work whatever line
        /// endings the source was read with.
        /// </summary>
        private static string N(string s)
        {
            return (s ?? "").Replace("\r\n", "\n");
        }

        /// <summary>
        /// A null map or a missing file yields "", so Contains checks on it fail while !Contains
        /// checks pass with nothing to inspect.
        /// </summary>
        private static string Get(Dictionary<string, string> src, string name)
        {
            string text;
            if (src == null || !src.TryGetValue(name, out text)) return "";
            return N(text);
        }

        internal static bool Run(Dictionary<string, string> src, out string detail, out int checks)
        {
            int n = 0, fail = 0;
            StringBuilder sb = new StringBuilder();
            Action<bool, string> T = (ok, l) =>
            { n++; if (!ok) { fail++; sb.Append("[FAIL] ").Append(l).Append("; "); } };

            string b; T(MagiaLampGlass4167Rules.SelfTest(out b), "barwa emisji: " + b);
            string fal = Get(src, "MagiaBudowle972.cs");
            // The tinted branch is the text from "if (tinted)" up to the next "else if (off >=
            // 0f)". If either marker is missing or out of order, gal stays "" and the check below
            // fails through gal.Length > 0.
            int i0 = fal.IndexOf("if (tinted)", StringComparison.Ordinal);
            int i1 = i0 >= 0 ? fal.IndexOf("else if (off >= 0f)", i0, StringComparison.Ordinal) : -1;
            string gal = (i0 >= 0 && i1 > i0) ? fal.Substring(i0, i1 - i0) : "";
            T(gal.Length > 0 && !gal.Contains("SetColor(\"_Color\"") && !gal.Contains("em = tintCol"), "gałąź tinted: bez _Color i bez surowego tintCol");
            T(gal.Contains("MagiaLampGlass4167Rules.TintCappedEmit") && gal.Contains("GlowRune"), "cap hue/sat, runy bez zmian");
            // Searched over the whole file, not the slice, so this line may sit anywhere in it.
            T(fal.Contains("if (tinted) Light.color = tintCol;"), "Light.color zostaje wybraną barwą");

            string look = Get(src, "MagiaStarMetalLook.cs");
            T(look.Contains("static Material StyleBar") && look.Contains("static Texture2D MakeBarBand")
                && look.Contains("s_barBand = MakeBarBand(256)"), "StyleBar/MakeBarBand nietknięte");
            T(look.Contains("RenderWorldBar") && look.Contains("SampleWorldBar") && look.Contains("BoxMapped"),
                "ikona: BarMat albo próbka pasma");
            // ContainsShaderFindInIcon reports true when the RenderWorldBar header is absent, so a
            // missing method fails here rather than passing.
            T(look.Contains("RenderWorldBar") && !ContainsShaderFindInIcon(look), "RenderWorldBar bez Shader.Find");

            string teczMat = Get(src, "MagiaTeczoweMat960.cs");
            T(teczMat.Contains("o.mipMapBias = -0.25f") && !HasSharedSoften(teczMat), "Wood()/PackSmooth bez wspólnego mip 0");
            T(teczMat.Contains("internal static Material WoodTile")
                && teczMat.Contains("o.mipMapBias = 0f")
                && teczMat.Contains("SoftCopy")
                && teczMat.Contains("Graphics.CopyTexture")
                && SoftCopyHasNoInstantiate(teczMat),
                "osobna kopia płytek: CopyTexture, bias 0, bez Instantiate");
            T(teczMat.Contains("s_nightAlbTile") && Get(src, "MagiaTeczoweBudowle960.cs").Contains("PaintWoodTile")
                && Get(src, "MagiaTeczoweBudowle960.cs").Contains("PaintWood(go, donor)"),
                "płytki: PaintWoodTile; reszta 960: PaintWood");
            string rul960 = Get(src, "MagiaTeczowe960Rules.cs");
            int w0 = rul960.IndexOf("internal static bool IsWoodTile", StringComparison.Ordinal);
            // Takes at most 500 characters after the IsWoodTile header, and Math.Min keeps
            // Substring inside the text. For example, a header 120 characters before the end gives
            // a 120-character slice.
            string woodRule = w0 >= 0 ? rul960.Substring(w0, Math.Min(500, rul960.Length - w0)) : "";
            T(woodRule.Contains("vanilla == \"wood_floor\"") && woodRule.Contains("vanilla == \"wood_floor_1x1\"")
                && !woodRule.Contains("woodwall") && !woodRule.Contains("wood_beam"),
                "IsWoodTile tylko podłogi 1×1 i 2×2");
            T(!Get(src, "MagiaBudowle972.cs").Contains("WoodTile")
                && !Get(src, "MagiaPalisada971.cs").Contains("WoodTile")
                && Get(src, "MagiaPalisada971.cs").Contains("MagiaTeczoweMat960.Wood(")
                && Get(src, "MagiaTeczoweDrzewo960.cs").Contains("MagiaTeczoweMat960.Wood(null)")
                && !Get(src, "MagiaTeczoweDrzewo960.cs").Contains("0.41.67"),
                "drzewo, palisada i 972 zostają na Wood()");
            T(!Get(src, "MagiaTeczoweGlb960.cs").Contains("0.41.67")
                && Get(src, "MagiaTeczoweGlb960.cs").Contains("t.mipMapBias = -0.25f"),
                "Glb960.Tex (liście/normalne) bez zmian");
            T(!Get(src, "MagiaTeczoweDrzewo960.cs").Contains("0.41.67"), "plik drzewa nietknięty");

            checks = n;
            detail = fail == 0 ? n + " testów" : sb.ToString();
            return fail == 0;
        }

        /// <summary>
        /// Slices from the SoftCopy header to TryDest, else to PaintWoodTile, else to the end. It
        /// requires Graphics.CopyTexture inside, with neither "Instantiate" nor "Apply(" present,
        /// and gives false when the SoftCopy header is missing.
        /// </summary>
        private static bool SoftCopyHasNoInstantiate(string mat)
        {
            int i0 = mat.IndexOf("static Texture2D SoftCopy", StringComparison.Ordinal);
            if (i0 < 0) return false;
            int i1 = mat.IndexOf("static Texture2D TryDest", i0, StringComparison.Ordinal);
            // IndexOf returns -1 when TryDest is absent, and -1 < i0, so the PaintWoodTile header
            // becomes the end marker instead.
            if (i1 < i0) i1 = mat.IndexOf("internal static void PaintWoodTile", i0, StringComparison.Ordinal);
            if (i1 < 0) i1 = mat.Length;
            string s = mat.Substring(i0, i1 - i0);
            return s.Contains("Graphics.CopyTexture") && s.IndexOf("Instantiate", StringComparison.Ordinal) < 0
                && s.IndexOf("Apply(", StringComparison.Ordinal) < 0;
        }

        private static bool HasSharedSoften(string mat)
        {
            return mat.Contains("SoftenWoodTileMips(s_alb)")
                || mat.Contains("SoftenWoodTileMips(s_emit)")
                || mat.Contains("SoftenWoodTileMips(s_nightAlb)");
        }

        /// <summary>
        /// Returns true, which the caller treats as failure, when the RenderWorldBar header is
        /// missing. Otherwise it looks for Shader.Find between that header and the ToSprite header,
        /// or the end of the text.
        /// </summary>
        private static bool ContainsShaderFindInIcon(string look)
        {
            int i0 = look.IndexOf("static Sprite RenderWorldBar", StringComparison.Ordinal);
            if (i0 < 0) return true;
            int i1 = look.IndexOf("static Sprite ToSprite", i0, StringComparison.Ordinal);
            if (i1 < i0) i1 = look.Length;
            return look.Substring(i0, i1 - i0).IndexOf("Shader.Find", StringComparison.Ordinal) >= 0;
        }
    }
}
