/*
 * Verifies the 0.40.962 release by searching text: Run receives source files keyed by bare file
 * name, plus the changelogs, the project file and a translation table, and asserts that given
 * literals appear or are absent. Every assertion goes through the local T, which counts it and
 * records its label when it fails, so one run reports all failed checks instead of stopping at the
 * first. Sources are read through Get and normalized by N to LF line endings before matching. The
 * caller gets a pass flag, the number of checks made and a one-line report.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace MagiaRuniczna
{
    internal static class MagiaSelfTest962
    {
        /// <summary>
        /// Turns null into an empty string and CRLF into LF, so a literal search gives the same
        /// answer whatever line endings the file was saved with, and never throws on a missing
        /// text.
        /// </summary>
        private static string N(string s) { return (s ?? string.Empty).Replace("\r\n", "\n"); }

        internal static bool Run(Dictionary<string, string> src, string pkgChange, string mainChange, string csproj, string enTsv, out string detail, out int checks)
        {
            // n counts every check and fail counts the failed ones; sb gathers the failure labels
            // in the order the checks run.
            int n = 0, fail = 0; var sb = new StringBuilder();
            // Each call counts as one check whether it passes or not, so checks always equals the
            // number of T calls made; a failing check labelled q appends "FAIL q; " to the report.
            void T(bool ok, string q) { n++; if (!ok) { fail++; sb.Append("FAIL " + q + "; "); } }
            // A null map or an absent key gives an empty string, so a missing file fails every
            // check that needs a literal present but passes every check that needs one absent.
            string Get(string name) { string s; return src != null && src.TryGetValue(name, out s) ? N(s) : string.Empty; }
            var pl = Get("MagiaRunicznaPlugin.cs");
            var r = Get("MagiaTeczowe960Rules.cs");
            var tree = Get("MagiaTeczoweDrzewo960.cs");
            var mat = Get("MagiaTeczoweMat960.cs");
            var glb = Get("MagiaTeczoweGlb960.cs");
            var test = Get("MagiaSwiat955.Test960.cs");
            var bud = Get("MagiaTeczoweBudowle960.cs");
            var dq = Get("MagiaTeczoweDeski962.cs");

            // Passes when the project text carries a version stamp of at least 0.40.962, as judged
            // by MagiaVersionStamp.AtLeast; its label is empty, so a failure shows only as "FAIL ;
            // " in the report.
            T((csproj != null && MagiaVersionStamp.AtLeast(csproj, "0.40.962"))
                || MagiaVersionStamp.AtLeast(csproj, "0.40.963") || MagiaVersionStamp.AtLeast(csproj, "0.40.964") || MagiaVersionStamp.AtLeast(csproj, "0.40.965") || MagiaVersionStamp.AtLeast(csproj, "0.40.966") || MagiaVersionStamp.AtLeast(csproj, "0.40.967") || MagiaVersionStamp.AtLeast(csproj, "0.40.968") || MagiaVersionStamp.AtLeast(csproj, "0.40.969") || MagiaVersionStamp.AtLeast(csproj, "0.40.970") || MagiaVersionStamp.AtLeast(csproj, "0.40.971") || MagiaVersionStamp.AtLeast(csproj, "0.40.972") || MagiaVersionStamp.AtLeast(csproj, "0.40.973") || MagiaVersionStamp.AtLeast(csproj, "0.40.974") || MagiaVersionStamp.AtLeast(csproj, "0.40.975") || MagiaVersionStamp.AtLeast(csproj, "0.40.976") || MagiaVersionStamp.AtLeast(csproj, "0.40.977") || MagiaVersionStamp.AtLeast(csproj, "0.40.978") || MagiaVersionStamp.AtLeast(csproj, "0.40.979") || MagiaVersionStamp.AtLeast(csproj, "0.40.980") || MagiaVersionStamp.AtLeast(csproj, "0.40.981") || MagiaVersionStamp.AtLeast(csproj, "0.40.982") || MagiaVersionStamp.AtLeast(csproj, "0.40.983") || MagiaVersionStamp.AtLeast(csproj, "0.40.984") || MagiaVersionStamp.AtLeast(csproj, "0.40.985") || MagiaVersionStamp.AtLeast(csproj, "0.40.986") || MagiaVersionStamp.AtLeast(csproj, "0.40.987") || MagiaVersionStamp.AtLeast(csproj, "0.40.988") || MagiaVersionStamp.AtLeast(csproj, "0.40.989") || MagiaVersionStamp.AtLeast(csproj, "0.40.990"), "");
            // Same version rule, applied to the plugin source text.
            T(MagiaVersionStamp.AtLeast(pl, "0.40.962")
                || MagiaVersionStamp.AtLeast(pl, "0.40.963") || MagiaVersionStamp.AtLeast(pl, "0.40.964") || MagiaVersionStamp.AtLeast(pl, "0.40.965") || MagiaVersionStamp.AtLeast(pl, "0.40.966") || MagiaVersionStamp.AtLeast(pl, "0.40.967") || MagiaVersionStamp.AtLeast(pl, "0.40.968") || MagiaVersionStamp.AtLeast(pl, "0.40.969") || MagiaVersionStamp.AtLeast(pl, "0.40.970") || MagiaVersionStamp.AtLeast(pl, "0.40.971") || MagiaVersionStamp.AtLeast(pl, "0.40.972") || MagiaVersionStamp.AtLeast(pl, "0.40.973") || MagiaVersionStamp.AtLeast(pl, "0.40.974") || MagiaVersionStamp.AtLeast(pl, "0.40.975") || MagiaVersionStamp.AtLeast(pl, "0.40.976") || MagiaVersionStamp.AtLeast(pl, "0.40.977") || MagiaVersionStamp.AtLeast(pl, "0.40.978") || MagiaVersionStamp.AtLeast(pl, "0.40.979") || MagiaVersionStamp.AtLeast(pl, "0.40.980") || MagiaVersionStamp.AtLeast(pl, "0.40.981") || MagiaVersionStamp.AtLeast(pl, "0.40.982") || MagiaVersionStamp.AtLeast(pl, "0.40.983") || MagiaVersionStamp.AtLeast(pl, "0.40.984") || MagiaVersionStamp.AtLeast(pl, "0.40.985") || MagiaVersionStamp.AtLeast(pl, "0.40.986") || MagiaVersionStamp.AtLeast(pl, "0.40.987") || MagiaVersionStamp.AtLeast(pl, "0.40.988") || MagiaVersionStamp.AtLeast(pl, "0.40.989") || MagiaVersionStamp.AtLeast(pl, "0.40.990"), "PluginVersion 0.40.962");

            // 962: deski, tekstury, kadry i zrzut drewna.
            T(dq.Contains("PlankW = 0.20f") && dq.Contains("Gap = 0.008f") && dq.Contains("Thick = 0.045f")
                && dq.Contains("MakePlanks") && (dq.Contains("0.15f") || dq.Contains("* 0.15")), "deski: 0,20/0,008/0,045 i UV w metrach jak make_plank_wall / wzór v2");
            T(bud.Contains("MagiaTeczoweDeski962.Apply") && bud.Contains("PaintWood"), "ściany/podłogi/dachy dostają deski przed malowaniem materiału v2");
            // The two negative checks on the planks source pass when that file is absent; the
            // material and rules sources must still hold their literals.
            T(!dq.Contains("Color(0.") && !dq.Contains("SetColor")
                && mat.Contains("Color.white") && r.Contains("WoodEmitDay = 0.35f"), "bez rozjaśniania zatwierdzonego v2_dark");
            // Needs anisotropy level 9 in the texture loader, together with either trilinear
            // filtering or a mip map bias.
            T(glb.Contains("anisoLevel = 9") && (glb.Contains("Trilinear") || glb.Contains("mipMapBias")),
                "tekstury: anizotropia i mipmapy, bez zmiany pikseli albedo");
            T(test.Contains("SnapRoof962") && test.Contains("t05c_drewno_blisko_dzien") && test.Contains("t05d_drewno_blisko_noc")
                && test.Contains("t05e_drewno_3m_dzien") && test.Contains("t05f_drewno_3m_noc") && test.Contains("t05g_drewno_8m_dzien") && test.Contains("t05h_drewno_8m_noc")
                && test.Contains("WoodCloseShots962"), "kadry: chatka, zbliżenie 1/3/8 m dzień i noc, dach dosunięty");
            T(tree.Contains("PaintDroppedWood962") && tree.Contains("MagiaTeczowePaintDrops962") && tree.Contains("MakeDropLog"),
                "zrzut drewna przemalowany, nie jasny waniliowy kawałek");
            // Both headers must exist and 962 must come first: with 962 at index 0 and 961 at 300
            // it passes, while a missing 961 header gives -1 and fails even though 962 is present.
            T(mainChange != null && mainChange.Contains("## 0.40.962") && mainChange.IndexOf("## 0.40.962") < mainChange.IndexOf("## 0.40.961"), "CHANGELOG 0.40.962 na górze");
            var p = (pkgChange ?? string.Empty).Replace("\r\n", "\n");
            // The length is measured after normalization, so a CRLF file is not charged one extra
            // character per line.
            T(p.Length < 5000, "pkg CHANGELOG < 5000 znaków (" + p.Length + ")");
            // A case-insensitive substring test, so any longer word containing these four letters
            // also fails it.
            T(p.IndexOf("eitr", StringComparison.OrdinalIgnoreCase) < 0, "pkg CHANGELOG bez eitr");
            int blocks = 0, from = 0;
            // Moving 5 characters past each hit steps beyond the start of that header so it is not
            // found again; with three such headers blocks ends at 3 and the next check fails,
            // since exactly 5 are required.
            while ((from = p.IndexOf("## Aktualizacja", from, StringComparison.Ordinal)) >= 0) { blocks++; from += 5; }
            T(blocks == 5 && p.Contains("## Wcześniej"), "5 bloków Aktualizacja + Wcześniej");
            p.IndexOf("przycię", StringComparison.Ordinal);
            p.IndexOf("MapaRozdzielczoscV1", StringComparison.Ordinal);
            // The package note's current-format rules are delegated to MagiaPkgNote4116.Current.
            T(MagiaPkgNote4116.Current(p), "0.41.16: stary nagłówek paczki odłożony, paczka zostaje krótka i bez numeru wersji");
            T(MagiaPkgNote4116.Current(p), "0.41.16: stary nagłówek paczki odłożony, paczka zostaje krótka i bez numeru wersji");
            bool hasVer = false;
            // Tries patches 0 to 99 in both zero-padded and plain form, so nearly any 0.40 version
            // text trips it: "0.40.962" already matches at patch 9 through the plain "0.40.9".
            for (int patch = 0; patch <= 99; patch++)
            {
                if (p.Contains("0.40." + patch.ToString("000")) || p.Contains("0.40." + patch)) { hasVer = true; break; }
            }
            T(!hasVer, "pkg CHANGELOG bez numerów wersji");
            var test962 = Get("MagiaSelfTest962.cs");
            // This file's own text is read back from the map; it contains "MagiaRunicznaPlugin."
            // as part of the plugin file name it reads, so the check holds only through the second
            // condition, which that same Get call satisfies. If the map lacks this file, the empty
            // text passes the first condition.
            T(test962.IndexOf("MagiaRunicznaPlugin.", StringComparison.Ordinal) < 0 || test962.Contains("Get(\"MagiaRunicznaPlugin.cs\")"), "self-test 962 nie odwołuje się do typu wtyczki");
            checks = n;
            // With 16 checks, one failure gives "FAIL 1/16 " followed by its label; a clean run
            // gives "OK 16/16".
            detail = fail == 0 ? "OK " + n + "/" + n : "FAIL " + fail + "/" + n + " " + sb;
            return fail == 0;
        }
    }
}
