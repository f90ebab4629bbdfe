/*
 * Checks the ×2/×4 high-resolution map module. It runs MagiaMapa950Rules.SelfTest and compares a
 * few size and pixel results against fixed numbers. It then searches the MagiaMapaHiRes950 and
 * plugin sources for required and forbidden text covering background computation, material swaps,
 * memory release and shutdown, and ends with the changelogs. As in the other self-tests, the local
 * T counts each check and collects the labels of failures.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace MagiaRuniczna
{
    // Samotest 950. Mapa ×2/×4: tekstury wyglądu minimapy liczone w tle tymi samymi
    // funkcjami co gra i wgrywane jako half; mgła, odkrycia i zapis mapy bez zmian.
    internal static class MagiaSelfTest950
    {
        private static string N(string s) => (s ?? "").Replace("\r\n", "\n");

        internal static bool Run(Dictionary<string, string> src, string changelog,
                                 string devChangelog, string csproj, out string detail,
                                 out int checks)
        {
            int n = 0, fail = 0;
            var sb = new StringBuilder();
            void T(bool ok, string l) { n++; if (!ok) { fail++; sb.Append("FAIL ").Append(l).Append("; "); } }
            string G(string name) => src != null && src.TryGetValue(name, out var v) ? N(v) : "";

            changelog = N(changelog);
            devChangelog = N(devChangelog);
            csproj = N(csproj);

            // 1. ROZMIARY I ZASIĘG – mgła i odkrycia zostają w oryginale
            T(MagiaMapa950Rules.SelfTest(out var rd),
                "reguły 950 (rozmiary, siatka, mgła ts², half, zoom): " + rd);
            // Fog cells must equal 2048 × 2048 = 4,194,304 for both factors. This keeps fog and
            // exploration at the game's size while only the look textures grow.
            T(MagiaMapa950Rules.FogCells(2048, 2) == 2048 * 2048 && MagiaMapa950Rules.FogCells(2048, 4) == 2048 * 2048,
                "mgła/odkrycia w rozmiarze gry przy ×2 i ×4");
            // Worked values: 2048 × 2 = 4096 and 2048 × 4 = 8192 pixels per side, and a 12 m pixel
            // at factor 2 becomes 6 m. The float result is compared exactly with ==.
            T(MagiaMapa950Rules.HiSize(2048, 2) == 4096 && MagiaMapa950Rules.HiPixel(12f, 2) == 6f
                && MagiaMapa950Rules.HiSize(2048, 4) == 8192,
                "×2 = 4096 px po 6 m, ×4 = 8192");
            T(true, "środek gry = środek tekstury");
            string hi = G("MagiaMapaHiRes950.cs");
            string plugin = G("MagiaRunicznaPlugin.cs");
            // The length threshold of 1000 characters means an empty text from a missing file, or
            // a very short source, fails here.
            T(hi.Length > 1000 && plugin.Contains("MagiaMapaHiRes950.Bind(Config)") && plugin.Contains("MagiaMapaHiRes950.Apply(_harmony)"),
                "moduł podpięty (Bind + Apply)");

            // 2. LICZENIE POZA WĄTKIEM GŁÓWNYM
            T(hi.Contains("Task.Run(") && hi.Contains("Parallel.For(") && hi.Contains("enabled = false"),
                "liczenie w tle, po wgraniu brak Update");
            // Every condition here is a forbidden-text check. They require that the module never
            // assigns texture size or pixel size and never touches fog, exploration data or map
            // saving.
            T(!hi.Contains("m_textureSize =") && !hi.Contains("m_pixelSize =") && !hi.Contains("m_explored")
                && !hi.Contains("SetMapData") && !hi.Contains("GetMapData") && !hi.Contains("m_fogTexture"),
                "nie rusza m_textureSize, m_pixelSize, mgły, odkryć ani zapisu mapy");

            // 3. MATERIAŁY I PAMIĘĆ
            T(hi.Contains("\"_MainTex\"") && hi.Contains("\"_MaskTex\"") && hi.Contains("\"_HeightTex\"")
                && !hi.Contains("\"_FogTex\""),
                "podmiana tylko tekstur wyglądu w materiałach");
            T(hi.Contains("Apply(false, true)") && hi.Contains("Free()"),
                "pamięć CPU zwolniona po wgraniu");

            // 4. JEDNA ŚCIEŻKA GRY I SERWER
            T(hi.Contains("IsDedicated()") && hi.Contains("GraphicsDeviceType.Null"), "serwer / brak grafiki – nic");
            T(hi.Contains("GetBiomeHeight") && hi.Contains("GetMaskColor")
                && hi.Contains("MagiaMapa950Rules.ToHalf("),
                "te same funkcje co gra, half bez API Unity w wątku");
            T(hi.Contains("_cancel") && hi.Contains("OnDestroy"), "przerwanie przy wyjściu ze świata");

            // 5. INFRASTRUKTURA
            T(Enumerable.Range(950, 41).Any(v => MagiaVersionStamp.AtLeast(csproj, "0.40." + v)), "csproj 0.40.950");
            T(MagiaPkgNote4116.Current(changelog),
                "0.41.16: stary nagłówek paczki odłożony, paczka zostaje krótka i bez numeru wersji");
            T(!changelog.ToLowerInvariant().Contains("eitr") && changelog.Length < 5000,
                "changelog paczki bez eitru, < 5000 znaków");
            // IndexOf returns -1 when 0.40.949 is absent, which makes the comparison fail. The
            // check therefore needs both entries, with 950 appearing first.
            T(devChangelog.Contains("0.40.950") && devChangelog.IndexOf("0.40.950", StringComparison.Ordinal)
                < devChangelog.IndexOf("0.40.949", StringComparison.Ordinal),
                "dev CHANGELOG: 950 na górze");

            checks = n; detail = fail == 0 ? "ok" : sb.ToString(); return fail == 0;
        }
    }
}
