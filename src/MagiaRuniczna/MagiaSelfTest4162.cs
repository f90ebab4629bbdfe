/*
 * Runs MagiaStarRetry4162Rules.SelfTest, then searches the look, ritual, circle diagnostic, plugin
 * and rules sources from src for the expected calls and log fields, and for the absence of
 * forbidden ones. The method returns true only if all checks pass; otherwise detail lists the
 * failure labels.
 */
using System;
using System.Collections.Generic;

namespace MagiaRuniczna
{
    /// <summary>Samotest 0.41.62: bezpiecznik szukania wyglądu i dziennik prób kręgu.</summary>
    internal static class MagiaSelfTest4162
    {
        private static string N(string s) { return (s ?? "").Replace("\r\n", "\n"); }

        internal static bool Run(Dictionary<string, string> src, out string detail, out int checks)
        {
            int n = 0, fail = 0;
            var sb = new System.Text.StringBuilder();
            void T(bool ok, string k) { n++; if (!ok) { fail++; sb.Append("[FAIL] ").Append(k).Append("; "); } }
            // A file absent from src reads as "".
            string Get(string m) { string t; return src != null && src.TryGetValue(m, out t) ? N(t) : ""; }

            string reason; T(MagiaStarRetry4162Rules.SelfTest(out reason), "reguły bezpiecznika: " + reason);
            string ml = Get("MagiaStarMetalLook.cs"), rit = Get("MagiaStarRitual.cs"), diag = Get("MagiaCircleDiag4162.cs"),
                   run = Get("MagiaRunicznaPlugin.cs"), rg = Get("MagiaStarRetry4162Rules.cs");

            T(ml.Contains("MagiaStarRetry4162Rules.ShouldSearchGlow") && ml.Contains("GlowTryMax"), "Glow woła bezpiecznik szukania");
            T(rit.Contains("MagiaStarRetry4162Rules.ShouldRebuildOre") && !rit.Contains("_lookTried = false"), "RetryLook nie zeruje próby wyglądu i nie przebudowuje po sukcesie");
            T(ml.Contains("[4162]") && ml.Contains("LogGlowGiveUp"), "jeden wpis 4162 przy rezygnacji ze szukania słupa");
            // Every listed log key must be present in diag; one missing key fails the whole check.
            T(diag.Contains("[4162]") && diag.Contains("book=") && diag.Contains("pickup=") && diag.Contains("hover=") &&
              diag.Contains("vanillaFirst=") && diag.Contains("pick=") && diag.Contains("gate=") && diag.Contains("dt="),
                "dziennik próby: księga, hover, bramki, czas klatki");
            // The 0.25f is looked for in the rules file rg, not in diag.
            T(diag.Contains("ActionLogInterval") && rg.Contains("0.25f") && diag.Contains("SlowFrameSeconds") && diag.Contains("unscaledDeltaTime"),
                "dławienie 0,25 s i wolne klatki");
            T(run.Contains("MagiaCircleDiag4162.Tick()"), "dziennik tyka z wtyczki, bez zmiany bramek");
            T(!diag.Contains("Shader.Find") && !ml.Contains("Shader.Find") && !rg.Contains("Shader.Find"), "bez Shader.Find");
            // Same condition as the second half of the RetryLook check, counted again as a
            // separate check.
            T(!rit.Contains("_lookTried = false"), "bez pętli przebudowy wyglądu");

            checks = n; detail = fail == 0 ? n + " testów" : sb.ToString();
            return fail == 0;
        }
    }
}
