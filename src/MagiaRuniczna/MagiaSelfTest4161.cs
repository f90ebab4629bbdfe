/*
 * Checks star ore registration and look. It runs MagiaStarReg4161Rules.SelfTest, then makes
 * substring checks on the ritual, its network part and the look source as supplied in src. Each T
 * call adds one to the count and failures are listed in detail. The method returns true only when
 * every check passed.
 */
using System;
using System.Collections.Generic;

namespace MagiaRuniczna
{
    /// <summary>
    /// Samotest 0.41.61: rejestracja i wygląd gwiezdnej rudy, zapas wyglądu i ponowne próby.
    /// Bez prefabu, materiału ani Jotunn żywego świata.
    /// </summary>
    internal static class MagiaSelfTest4161
    {
        /// <summary>
        /// CRLF becomes LF and null becomes "" before matching.
        /// </summary>
        private static string N(string s) { return (s ?? "").Replace("\r\n", "\n"); }

        internal static bool Run(Dictionary<string, string> src, out string detail, out int checks)
        {
            int n = 0, fail = 0;
            var sb = new System.Text.StringBuilder();
            void T(bool ok, string f) { n++; if (!ok) { fail++; sb.Append("[FAIL] ").Append(f).Append("; "); } }
            // A missing file reads as "", which fails the positive checks and passes the negated
            // ones.
            string Get(string f) { string t; return src != null && src.TryGetValue(f, out t) ? N(t) : ""; }

            string bl; T(MagiaStarReg4161Rules.SelfTest(out bl), "reguły rejestracji: " + bl);

            string rit = Get("MagiaStarRitual.cs"), ml = Get("MagiaStarMetalLook.cs"), njot = Get("MagiaStarRitual.Network.cs");

            // 1) bryła: najpierw zapas lokalny i rejestracja
            T(rit.Contains("MagiaStarMetalLook.FallbackWorld(visual)") && rit.Contains("PrefabManager.Instance.AddPrefab(go)") &&
              rit.IndexOf("FallbackWorld(visual)", StringComparison.Ordinal) < rit.IndexOf("AddPrefab(go)", StringComparison.Ordinal),
                "bryła: najpierw zapas i AddPrefab");
            T(!rit.Contains("ApplyOreWorld(visual)") && rit.Contains("TryLook(") &&
              rit.Contains("Registered = Ore != null"), "nowy wygląd dopiero po rejestracji");

            // 2) nic w MagiaStarMetalLook nie rzuca wyjątku i resztą milczy na serwerze
            T(ml.Contains("if (Dedicated()) return;") && ml.Contains("ApplyAfterRegister") &&
              !ml.Contains("throw new InvalidOperationException"), "wygląd nie rzuca i milczy na serwerze");

            // 3) zapas wyglądu z zasobów poprzedniej wersji
            T(rit.Contains("LoadFallbackMeshes()") && rit.Contains("Rytual.ruda.mesh") &&
              ml.Contains("FallbackWorld") && ml.Contains("Rytual.ruda.png"),
                "zapas wyglądu z poprzedniej wersji, bez szukania shadera");

            // 4) materiał jest też w klonie CustomItem i nie tylko w Piece/Creature
            T(ml.Contains("PrefabManager.Instance.GetPrefab") && ml.Contains("PrepareFrom") &&
              ml.Contains("TakeFlexible") && ml.Contains("loose"),
                "materiał także z klona CustomItem i nie tylko Piece/Creature");
            string sk = Get("MagiaStarSky.cs");
            // Spans three files; in particular, the network part must contain the
            // MagiaStarSky.Tick() call.
            T(sk.Contains("RetryLook()") && rit.Contains("RetryLook()") && njot.Contains("MagiaStarSky.Tick()"),
                "ponowna próba wyglądu i słupa w Tick");
            // Matches one whole line exactly, so changing its spacing or the order of its
            // conditions fails the check.
            T(rit.Contains("if (glyph != null && glyph.GetComponent<MagiaStarCircle>() == null) glyph.AddComponent<MagiaStarCircle>()"),
                "pentagram dostaje sterownik nawet gdy wygląd padnie");
            T(!sk.Contains("Shader.Find") && rit.Contains("MagiaStarMetalLook.Line") && !ml.Contains("Shader.Find"), "słup dalej bez Shader.Find");
            T(!rit.Contains("PoszerzanieKenaz") && !ml.Contains("PoszerzanieKenaz") && !rit.Contains("TryNudgeRadius"), "Kenaz nie ruszany w rytuale ani wyglądzie");

            // checks is the number of T calls, passed or failed.
            checks = n; detail = fail == 0 ? n + " testów" : sb.ToString();
            return fail == 0;
        }
    }
}
