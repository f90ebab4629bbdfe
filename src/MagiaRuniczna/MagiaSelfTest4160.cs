/*
 * Checks the star steel changes. It first runs MagiaStarSteel4160Rules.SelfTest, then searches the
 * source text of named files taken from src for expected and forbidden snippets, and checks
 * pkgChange for a mention and a "## " heading. Each T call counts one check and, on failure,
 * appends its label. The method returns true only if nothing failed, and detail holds either the
 * count or the failure labels.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// Samotest 0.41.60: reguły Gwiezdnej Stali, dziennik i pliki wtyczki. Bez prefabu,
    /// materiału ani Jotunn żywego świata.
    /// </summary>
    internal static class MagiaSelfTest4160
    {
        /// <summary>
        /// Line endings are unified to "\n" so that snippet matches do not depend on how a file was
        /// saved, and null becomes "".
        /// </summary>
        private static string N(string s) { return (s ?? "").Replace("\r\n", "\n"); }

        internal static bool Run(Dictionary<string, string> src, string pkgChange, string mainChange, string csproj, out string detail, out int checks)
        {
            int n = 0, fail = 0;
            var sb = new System.Text.StringBuilder();
            // T counts every check, but only failing ones add their label to sb.
            void T(bool ok, string k) { n++; if (!ok) { fail++; sb.Append("[FAIL] ").Append(k).Append("; "); } }
            // A file missing from src, or a null src, yields "". Every Contains check on it then
            // fails, while the negated checks pass.
            string Get(string m) { string t; return src != null && src.TryGetValue(m, out t) ? N(t) : ""; }

            string bl; T(MagiaStarSteel4160Rules.SelfTest(out bl), "reguły stali: " + bl);

            string rit = Get("MagiaStarRitual.cs"), ml = Get("MagiaStarMetalLook.cs"),
                sky = Get("MagiaStarSky.cs"), rg = Get("MagiaStarSteel4160Rules.cs");

            // 1) ruda zostaje pod starą nazwą, stal ma nowy prefab
            T(rit.Contains("MetalPrefab = \"MagiaRuniczna_GwiezdnyMetal\""), "prefab rudy bez zmiany nazwy");
            // These are plain substring searches. Text inside comments or strings matches just as
            // code does, and reformatting a checked line breaks its check.
            T(rit.Contains("MagiaStarSteel4160Rules.Steel") && rg.Contains("MagiaRuniczna_GwiezdnaStal"), "nowy prefab stali");
            T(rit.Contains("item_mr_star_steel") && rit.Contains("MagiaStarSteel4160Rules.SteelNamePl") && rit.Contains("MagiaStarSteel4160Rules.SteelNameEn"), "nazwy stali PL i EN");
            T(rit.Contains("OreItemBases") && rit.Contains("MakeItem(MetalPrefab") && !rit.Contains("CustomItem(MetalPrefab, \"Silver\""), "ruda z bryły, Silver tylko jako zapas bazy");

            // 2) bazy rudy i stali z przedmiotów gry
            T(rg.Contains("BlackMetalScrap") && rg.Contains("IronScrap") && rg.Contains("CopperOre") && ml.Contains("OreItemBases"), "siatka rudy z kawałka rudy gry");
            T(rg.Contains("Iron") && rg.Contains("BlackMetal") && ml.Contains("BarItemBases"), "siatka stali ze sztabki gry");

            // 3) materiał bez Shader.Find
            T(!ml.Contains("Shader.Find") && !rg.Contains("Shader.Find") && !sky.Contains("Shader.Find"), "nowy wygląd bez Shader.Find");
            T(!rit.Contains("OreMaterial") && rit.Contains("MagiaStarMetalLook.Line"), "ruda i słup nie szukają shadera");
            int fn = 0, fi = 0;
            // Counts non-overlapping ordinal occurrences by advancing 11 characters, the length of
            // "Shader.Find". The check wants exactly two occurrences in rit.
            while ((fi = rit.IndexOf("Shader.Find", fi, StringComparison.Ordinal)) >= 0) { fn++; fi += 11; }
            T(fn == 2 && rit.Contains("Legacy Shaders/VertexLit") && rit.Contains("pochodnia"), "Shader.Find zostaje tylko przy pochodni");

            // 4) StaticRock odpada i nie wybiera materiału w ciemno
            T(!ml.Contains("Custom/StaticRock") || ml.Contains("SkipShader") || ml.Contains("BodyShader"), "StaticRock nie jest brany");
            T(ml.Contains("pass == 0 && mats.Length > 1 && i == 0"), "nie bierze pierwszego materiału w ciemno");
            T(ml.Contains("Dedicated()") && sky.Contains("MagiaStarMetalLook.Dedicated()") && sky.Contains("r.enabled = show && !MagiaStarMetalLook.Dedicated()"), "serwer dedykowany nic nie rysuje");

            // 5) przetop w piecu hutniczym, bez zmiany czasu
            T(ml.Contains("AddFurnace") && ml.Contains("MagiaStarSteel4160Rules.Furnace") && ml.Contains("m_conversion.Add") && !ml.Contains("m_secPerProduct ="), "przetop 1:1 w piecu hutniczym, bez zmiany czasu");
            T(rit.Contains("MagiaStarMetalLook.AddFurnace(metal.ItemDrop, steel.ItemDrop)"), "przetop podpięty przy rejestracji");
            string gw = Get("MagiaGwiezdny976Rules.cs");
            T(gw.Contains("MagiaRuniczna_GwiezdnaStal") && gw.Contains("Steel + \":\" + KowadloMetal") && gw.Contains("internal const string Metal = \"MagiaRuniczna_GwiezdnyMetal\""),
              "przepisy kowadła i broni na stali; const Metal to nadal ruda");

            // 6) słup z reguł, czas słupa i wydajność bez zmian
            T(sky.Contains("MagiaStarSteel4160Rules.BeaconEnd") && sky.Contains("BeaconWidth") && sky.Contains("BeaconAlphaBase") && sky.Contains("PointLight") && sky.Contains("LightIntensity * fade"),
              "słup 90 m, 2 m, alfa i światło z reguł");
            string sr = Get("MagiaStarRules.cs");
            T(sr.Contains("BeaconSeconds = 120") && sr.Contains("DefaultYield = 10"), "czas słupa i wydajność 10 bez zmian");

            // 7) dziennik paczki wspomina stal i ma nagłówek ##
            string pc = N(pkgChange);
            // With Multiline, ^ also matches after each newline, so any line that starts with
            // optional whitespace and "## " counts as a heading.
            T(pc.IndexOf("Gwiezdn", StringComparison.Ordinal) >= 0 && Regex.IsMatch(pc, "^\\s*## ", RegexOptions.Multiline), "dziennik paczki o stal i wygląd, bez numeru w nagłówku sprawdzanym osobno");

            // detail is either "N testów" or the concatenated FAIL labels.
            checks = n; detail = fail == 0 ? n + " testów" : sb.ToString();
            return fail == 0;
        }
    }
}
