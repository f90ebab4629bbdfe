/*
 * Runs a fixed list of checks over project source texts, the csproj text and the main changelog,
 * and reports whether every one passed. Run builds two local delegates that all checks share: t
 * records one result, and get fetches a named source file. Most checks are Contains or !Contains
 * tests for exact code fragments, so a source edit that keeps the behaviour but changes the
 * spelling or spacing of such a fragment still makes its check fail. The method returns true only
 * when no check failed; detail is then "ok", otherwise the joined failure messages, and checks
 * holds the total.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace MagiaRuniczna
{
    /// <summary>
    /// Autotest 0.40.979: wygląd w stylu gry. Materiały gry do budowli i palisady,
    /// tekstury i dźwięk Studni z DLL, proporcje pasa run, rozmiar kowadła w oknie
    /// budowania jak u gry, deski Jotuna grubości oryginału.
    /// </summary>
    internal static class MagiaSelfTest979
    {
        /// <summary>
        /// Maps null to an empty string and turns CRLF into LF, so texts compare the same whatever
        /// line endings the files were saved with.
        /// </summary>
        private static string N(string s) { return (s ?? "").Replace("\r\n", "\n"); }

        internal static bool Run(Dictionary<string, string> src, string pkgChange,
            string mainChange, string csproj,
            out string detail, out int checks)
        {
            // n counts every check and fail the failed ones; both are captured and updated by t.
            int n = 0; int fail = 0;
            StringBuilder sb = new StringBuilder();
            // Each call adds one to n; a failure also appends "[FAIL] what; ", so detail lists
            // failures in the order the checks ran.
            Action<bool, string> t = delegate (bool ok, string what)
            {
                n++;
                if (!ok)
                {
                    fail++;
                    sb.Append("[FAIL] " + what + "; ");
                }
            };
            // A missing file or a null map yields "", which makes every Contains check on it fail
            // and every !Contains check on it pass.
            Func<string, string> get = delegate (string name)
            {
                string v;
                return (src != null && src.TryGetValue(name, out v)) ? N(v) : "";
            };

            string rd;
            // Arguments are evaluated left to right, so rd is already filled by SelfTest when it
            // is joined into the message.
            t(MagiaWyglad979Rules.SelfTest(out rd), "reguły wyglądu: " + rd);

            // Studnia: wszystko z DLL, nic z folderu studni
            string stM = get("MagiaStudnia963Model.cs");
            // Three loading fragments must be present and the direct file read must be absent.
            t(stM.Contains("MagiaZasoby.Open(MagiaStudnia963Rules.ResPrefix + name)")
                && stM.Contains("var glb = Bytes(MagiaStudnia963Rules.GlbName);")
                && stM.Contains("var raw = Bytes(MagiaStudnia963Rules.LoopWav);")
                && !stM.Contains("File.ReadAllBytes(path)"), "Studnia: model, tekstury i dźwięk z DLL");
            // Counts csproj lines that declare a logical resource name with the Studnia963 prefix;
            // CRLF lines still contain the fragment, so the raw split is enough.
            int resN = 0;
            foreach (string ln in csproj.Split('\n'))
                if (ln.Contains("LogicalName=\"MagiaRuniczna.Studnia963.")) resN++;
            // Needs at least 20 such resources and the model resource in particular.
            t(resN >= 20 && csproj.Contains("LogicalName=\"MagiaRuniczna.Studnia963.StudniaOdyna.glb\""),
                "pliki Studni w DLL (" + resN + ")");

            // wygląd budowli i palisady
            string bud = get("MagiaBudowle972.cs");
            string pal = get("MagiaPalisada971.cs");
            // Both the building and the palisade sources must route their material through
            // NoRipple.
            t(bud.Contains("return MagiaWyglad979.NoRipple(m);")
                && pal.Contains("from = n; return MagiaWyglad979.NoRipple(m);"),
                "materiały z gry bez falowania (białe smugi)");
            t(bud.Contains("MagiaWyglad979.FixRuneUv(mesh)") && pal.Contains("MagiaWyglad979.FixRuneUv(mesh)")
                && !bud.Contains("new Color(0.55f, 0.75f, 1f)") && pal.Contains("MagiaWyglad979Rules.PalisadeRuneEmit"),
                "pas run: proporcje i słabsze świecenie");
            t(get("MagiaRosliny971.cs").Contains("MagiaWyglad979.GameShader(MagiaWyglad979Rules.PlantShaderDonors)"),
                "paproć: shader z roślin gry, gdy brak Standard");
            t(get("MagiaTeczoweDeski962.cs").Contains("thick = MagiaWyglad979Rules.PlankThick(size[thin], Thick)"),
                "deski Jotuna grubości oryginału");
            // The default anvil requirement string, parsed with an empty second argument, must
            // give at most 5 entries, and both station and sync sources must hold the matching
            // fragments.
            t(MagiaEngineer946Rules.ParseReqs(MagiaGwiezdny976Rules.KowadloDefault, "").Length <= 5
                && get("MagiaEngineer946.Station.cs").Contains("Requirements = PieceReqs979(")
                && get("MagiaEngineer946.Sync978.cs").Contains("req.Length > MagiaGwiezdny976Rules.MaxPieceReqs"),
                "kowadło: najwyżej 5 składników (okno budowania gry)");
            t(bud.Contains("new Material(src)") && pal.Contains("new Material(src)")
                && !bud.Contains("Texture2D.whiteTexture") && !pal.Contains("Texture2D.whiteTexture"),
                "kolor z tekstury materiału gry, nie z pustej białej tekstury");
            // The trailing "// 0.40.979b" comment is part of the fragment, so removing that
            // comment fails this check.
            t(get("MagiaWyglad979.cs").Contains("MagiaWyglad954.Calm(m);")
                && bud.Contains("MagiaWyglad954.Calm(m); // 0.40.979b"), "bez szumu wierzchołków");

            string mainP = get("MagiaRunicznaPlugin.cs");
            // Both the csproj and the plugin source must pass AtLeast for at least one of the
            // listed versions, 0.40.979 through 0.40.990.
            t((MagiaVersionStamp.AtLeast(csproj, "0.40.979") || MagiaVersionStamp.AtLeast(csproj, "0.40.980") || MagiaVersionStamp.AtLeast(csproj, "0.40.981") || MagiaVersionStamp.AtLeast(csproj, "0.40.982") || MagiaVersionStamp.AtLeast(csproj, "0.40.983") || MagiaVersionStamp.AtLeast(csproj, "0.40.984") || MagiaVersionStamp.AtLeast(csproj, "0.40.985") || MagiaVersionStamp.AtLeast(csproj, "0.40.986") || MagiaVersionStamp.AtLeast(csproj, "0.40.987") || MagiaVersionStamp.AtLeast(csproj, "0.40.988") || MagiaVersionStamp.AtLeast(csproj, "0.40.989") || MagiaVersionStamp.AtLeast(csproj, "0.40.990"))
                && (MagiaVersionStamp.AtLeast(mainP, "0.40.979") || MagiaVersionStamp.AtLeast(mainP, "0.40.980") || MagiaVersionStamp.AtLeast(mainP, "0.40.981") || MagiaVersionStamp.AtLeast(mainP, "0.40.982") || MagiaVersionStamp.AtLeast(mainP, "0.40.983") || MagiaVersionStamp.AtLeast(mainP, "0.40.984") || MagiaVersionStamp.AtLeast(mainP, "0.40.985") || MagiaVersionStamp.AtLeast(mainP, "0.40.986") || MagiaVersionStamp.AtLeast(mainP, "0.40.987") || MagiaVersionStamp.AtLeast(mainP, "0.40.988") || MagiaVersionStamp.AtLeast(mainP, "0.40.989") || MagiaVersionStamp.AtLeast(mainP, "0.40.990")), "wersja 0.40.979");
            // The changelog is normalised first and must pass ChangelogAtLeast for one of the same
            // listed versions.
            t(MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.979") || MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.980") || MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.981") || MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.982") || MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.983") || MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.984") || MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.985") || MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.986") || MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.987") || MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.988") || MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.989") || MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.990"), "CHANGELOG zaczyna się od 0.40.979");

            // Out parameters are set on this single exit path; the result mirrors fail == 0.
            checks = n;
            detail = fail == 0 ? "ok" : sb.ToString();
            return fail == 0;
        }
    }
}
