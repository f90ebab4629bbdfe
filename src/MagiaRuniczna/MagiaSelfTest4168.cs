/*
 * Checks the text of MagiaTeczoweMat960.cs, read from src through Get, for markers that must be
 * present or absent. Each check is counted through T, and the labels of failures are collected
 * into detail. Run returns true only when all pass.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace MagiaRuniczna
{
    internal static class MagiaSelfTest4168
    {
        private static string N(string s)
        {
            return (s ?? "").Replace("\r\n", "\n");
        }

        private static string Get(Dictionary<string, string> src, string name)
        {
            string text;
            // A missing file becomes "", so presence checks fail and absence checks pass.
            if (src == null || !src.TryGetValue(name, out text)) return "";
            return N(text);
        }

        internal static bool Run(Dictionary<string, string> src, out string detail, out int checks)
        {
            int n = 0, fail = 0;
            StringBuilder sb = new StringBuilder();
            Action<bool, string> T = (ok, f) =>
            {
                n++;
                if (!ok)
                {
                    fail++;
                    sb.Append("[FAIL] ").Append(f).Append("; ");
                }
            };

            string mat = Get(src, "MagiaTeczoweMat960.cs");
            T(!mat.Contains("static Texture2D SoftCopy") && !mat.Contains("Graphics.CopyTexture"),
                "płytki bez SoftCopy/CopyTexture");
            T(mat.Contains("MakeTileLiftedAlb") && mat.Contains("return baseMat"),
                "tekstury płytek z pliku, fallback na Wood()");
            T(!mat.Contains("static Material StyleBar"), "ten plik to materiał Jotuna");

            int i0 = mat.IndexOf("internal static Material Wood(Material donor)", StringComparison.Ordinal);
            int i1 = mat.IndexOf("internal static Material Leaves(", StringComparison.Ordinal);
            // The Wood slice runs from its header to the Leaves header. If either is missing or
            // out of order the slice is "", and the check below fails because "s_wood = m" cannot
            // be found.
            string wood = (i0 >= 0 && i1 > i0) ? mat.Substring(i0, i1 - i0) : "";
            T(wood.Contains("s_wood = m") && !wood.Contains("SoftCopy") && !wood.Contains("s_albTile"),
                "Wood() bez zmian z poprawki płytek");

            checks = n;
            detail = fail == 0 ? n + " testów" : sb.ToString();
            return fail == 0;
        }
    }
}
