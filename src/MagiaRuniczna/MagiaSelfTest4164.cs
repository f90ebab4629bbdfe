/*
 * Runs the pedestal stone and steel icon rules self-tests, then checks the pedestal look, the
 * pedestal model and the star metal look sources from src by substring search. The method passes
 * only if every check holds; otherwise detail gives the failure labels.
 */
using System;
using System.Collections.Generic;

namespace MagiaRuniczna
{
    /// <summary>Samotest 0.41.64: kamień z gry w piedestale, wir na kapli, ikona stali z tekstury świata.</summary>
    internal static class MagiaSelfTest4164
    {
        private static string N(string s) { return (s ?? "").Replace("\r\n", "\n"); }

        internal static bool Run(Dictionary<string, string> src, out string detail, out int checks)
        {
            int n = 0, fail = 0;
            var sb = new System.Text.StringBuilder();
            void T(bool ok, string k) { n++; if (!ok) { fail++; sb.Append("[FAIL] ").Append(k).Append("; "); } }
            // A file missing from src reads as "".
            string Get(string m) { string t; return src != null && src.TryGetValue(m, out t) ? N(t) : ""; }

            string bs; T(MagiaBifrostPedestal4164Rules.SelfTest(out bs), "reguły kamienia: " + bs);
            string is4; T(MagiaStarSteel4164Rules.SelfTest(out is4), "reguły ikony stali: " + is4);

            string pl = Get("MagiaBifrostPedestalLook.cs"), pm = Get("MagiaBifrostPedestalModel.cs");
            T(pl.Contains("TryGameStoneTex") && pl.Contains("StoneTexPrefabs") && pl.Contains("SkipShader") && pl.Contains("mats.Length > 1 && i == 0"),
                "tekstura z gry: kopia, bez StaticRock, bez pierwszego slotu gdy jest więcej");
            T(!pl.Contains("EnrichStone4163(albedo)") && pl.Contains("MagiaBifrostPedestal4164Rules.StoneScaleU"), "bez 4× kafelkowania, skala 2,1");
            T(pm.Contains("swirlCap") && pm.Contains("PartCyl(root.transform, \"Glownica\"") && pm.Contains("MagiaBifrostPedestal4164Rules.SwirlCap"),
                "wir tylko na kamiennych walcach");
            // The Podstawa call must exist, but not with this exact argument prefix; any other
            // argument list passes.
            T(pm.Contains("PartCyl(root.transform, \"Podstawa\"") && !pm.Contains("Podstawa\", 0.48f, 0.16f, 0.08f, 8, iron, layer, "),
                "żelazo/złoto bez swirlCap");

            string st = Get("MagiaStarMetalLook.cs");
            // The same three snippets are also required by MagiaSelfTest4163, so changing them
            // fails both tests.
            T(st.Contains("static Material StyleBar") && st.Contains("static Texture2D MakeBarBand") && st.Contains("s_barBand = MakeBarBand(256)"),
                "świat StyleBar/MakeBarBand nietknięty");
            T(st.Contains("RenderWorldBar") && st.Contains("SampleWorldBar") && st.Contains("BoxMapped"),
                "ikona z tekstury pasma, ten sam kształt");
            T(st.Contains("FromVanilla(true)") && st.Contains("return From(model, false)"), "ruda bez zmian, sztabka z modelu");

            checks = n; detail = fail == 0 ? n + " testów" : sb.ToString();
            return fail == 0;
        }
    }
}
