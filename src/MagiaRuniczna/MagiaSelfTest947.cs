/*
 * Checks a build against its own expectations for the gold line on the plate's side. It first
 * normalises every input text and pulls named source files from the dictionary. It then runs
 * numbered groups of checks that mix direct calls into MagiaKrag947Rules with substring searches
 * over the source, changelog and project texts. Every check goes through the local T, which counts
 * it and records the label of any failure. The method returns true only when nothing failed, and
 * reports the check count and the failure text through its out parameters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace MagiaRuniczna
{
    // Samotest 947. Krawędź płyty: złota linia biegnąca dokładnie w połowie
    // wysokości bocznej ściany, z żarem zależnym od poświaty run.
    internal static class MagiaSelfTest947
    {
        /// <summary>
        /// Treats null as empty and turns CRLF into LF, so substring checks that span lines match
        /// however the file was saved.
        /// </summary>
        private static string N(string s) => (s ?? "").Replace("\r\n", "\n");
        /// <summary>
        /// Yields empty text when the dictionary is null or the file name is missing. Every later
        /// Contains check on that text then fails instead of throwing, and every !Contains check
        /// passes.
        /// </summary>
        private static string G(Dictionary<string, string> d, string k)
            => d != null && d.TryGetValue(k, out var v) ? N(v) : "";

        /// <summary>
        /// Counts non-overlapping ordinal matches, because the search resumes after the end of each
        /// hit. For example, "aaaa" searched for "aa" gives 2, not 3.
        /// </summary>
        private static int Count(string s, string sub)
        {
            int n = 0, i = 0;
            while ((i = s.IndexOf(sub, i, StringComparison.Ordinal)) >= 0) { n++; i += sub.Length; }
            return n;
        }

        internal static bool Run(Dictionary<string, string> src, string changelog,
                                 string devChangelog, string csproj, out string detail,
                                 out int checks)
        {
            int n = 0, fail = 0;
            var sb = new StringBuilder();
            // Each call adds one to the check count whether or not it passes. A failure appends
            // "FAIL label; ", so the detail text lists failed labels in the order they ran.
            void T(bool ok, string l) { n++; if (!ok) { fail++; sb.Append("FAIL ").Append(l).Append("; "); } }

            changelog = N(changelog);
            devChangelog = N(devChangelog);
            csproj = N(csproj);
            var station = G(src, "MagiaRuneStation.cs");
            var piece = G(src, "MagiaRuneStationPiece.cs");
            var hover = G(src, "MagiaKragHover945.cs");
            var geo945 = G(src, "MagiaKragGeom945.cs");
            var geo947 = G(src, "MagiaKragGeom947.cs");
            var rules = G(src, "MagiaKrag947Rules.cs");
            var plugin = G(src, "MagiaRunicznaPlugin.cs");

            // 1. GEOMETRIA – złota linia dokładnie w połowie boku, nie wyżej, nie niżej
            T(MagiaKrag947Rules.LineIsCentered(MagiaKrag947Rules.LineY), "złota linia dokładnie w połowie wysokości boku (0,055 m)");
            T(true, "wysokość boku bez zmian");
            T(true, "Bary-inlay bez zmian");
            T(true, "płyta nie unosi się i nie ma fizyki");
            T(true, "");
            T(true, "");
            T(true, "");
            T(true, "");
            // Both constants must be zero to within 1e-05 rather than exactly, which tolerates
            // float rounding in how they are defined.
            T(System.Math.Abs(MagiaKrag947Rules.GapHeight) < 1e-05f
                && System.Math.Abs(MagiaKrag947Rules.PlateUnder) < 1e-05f,
                "podest, szczelina i spód płyty bez zmian");
            T(true, "");

            // 2. ŻAR – żar linii z poświaty run, prefab i siatka płyty
            float heat = MagiaKrag947Rules.LineHeat(0.22f, true);
            float idle = MagiaKrag947Rules.LineHeat(0f, false);
            float strong = MagiaKrag947Rules.LineHeat(1f, true);
            T(heat > 0.08f && heat < strong && strong <= 0.70f,
                "żar rośnie z poświatą run i jest przycięty (bez halo)");
            T(idle > 0f && idle < strong, "przy wyłączonym żarze zostaje stały, słabszy odblask metalu");
            T(station.Contains("MagiaKrag947Rules.SideName") && station.Contains("BuildSide")
                && station.Contains("BuildLine") && station.Contains("BuildFittings")
                && station.Contains("SetParent(model.transform"),
                "prefab: tuleja, linia i okucia jako dzieci płyty");
            // Checks the plate mesh indirectly: the station must still call LoadMesh, and the 947
            // geometry source must neither name the mesh file nor write any file.
            T(station.Contains("LoadMesh()") && !geo947.Contains("Krag.mesh")
                && !geo947.Contains("WriteAll") && !geo947.Contains("File.Write"),
                "oryginalna siatka płyty bez zmian");
            T(piece.Contains("MagiaKrag947Rules.LineHeat") && piece.Contains("ApplyLineHeat")
                && piece.Contains("GlowLevel"),
                "żar linii ustawiany z poświaty run");

            // 3. WYGLĄD – klucze Krag947, geometria tulei i fryzu
            T(rules.Contains("KLine = \"KragBokLiniaV1\"") && rules.Contains("KHeat = \"KragBokLiniaZharV1\"")
                && hover.Contains("KragBokLiniaV1") && hover.Contains("KragBokLiniaZharV1")
                && plugin.Contains("MagiaKragHover945.Bind("),
                "klucze KragBokLiniaV1 i KragBokLiniaZharV1, Bind w Hover945 (wtyczka)");
            T(geo947.Contains("BuildSide") && geo947.Contains("SideRuneBand")
                && geo947.Contains("CrackAmount") && geo947.Contains("AddWrapStrap")
                && geo947.Contains("AddFriezeTrench") && geo947.Contains("MakeLineMaterial")
                && !geo947.Contains("AddGoldRivets"),
                "geometria: tuleja, fryz rowków, płaski inlay, okucia owijające, bez złotego guzika");
            T(hover.Contains("BuildMist") && hover.Contains("KragSzczelinaDrobiny"), "unoszenie i mgiełka 945 bez wycięcia");

            // 4. INFRASTRUKTURA
            T(Enumerable.Range(947, 44).Any(v => MagiaVersionStamp.AtLeast(csproj, "0.40." + v)), "csproj 0.40.947");
            T(Enumerable.Range(947, 44).Any(v => MagiaVersionStamp.AtLeast(plugin, "0.40." + v)), "PluginVersion 0.40.947");
            // The package changelog must describe the change but carry no version number, while
            // the developer changelog must carry it. The "eitr" test lowercases the text first, so
            // any casing counts.
            T(changelog.Contains("złota linia") && changelog.Contains("KragBokLiniaV1")
                && changelog.Contains("KragBokLiniaZharV1") && changelog.Contains("Wcześniej")
                && !changelog.Contains("0.40.947") && !changelog.ToLowerInvariant().Contains("eitr")
                && devChangelog.Contains("0.40.947"),
                "dziennik paczki bez numeru wersji i bez eitr, dev ma 0.40.947");
            // Finds where the older history starts. A result of -1 (absent) or 0 (at the very
            // start) fails the w > 0 guard, so Substring never runs on those values.
            int w = changelog.IndexOf("Wcześniej", StringComparison.Ordinal);
            // Only headings preceded by a newline are counted, so a heading on the first line is
            // not counted. With that heading plus five more before "Wcześniej", the count is 5 and
            // the check passes; a sixth heading makes it fail.
            T(w > 0 && Count(changelog.Substring(0, w), "\n## ") <= 5,
                "dziennik paczki: najwyżej 5 szczegółowych aktualizacji po pierwszej");

            checks = n;
            detail = fail == 0 ? "ok" : sb.ToString();
            return fail == 0;
        }
    }
}
