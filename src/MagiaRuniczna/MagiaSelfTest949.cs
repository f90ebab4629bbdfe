/*
 * Checks the Norn map build in numbered groups. It first runs MagiaRules949.SelfTest for the
 * grid-versus-brute-force rules. It then searches the map, table and panel sources, the crystal
 * and decoration look sources, the shader fallback source and the changelogs for required and
 * forbidden text. The local T tallies each check, and G fetches a named source with line endings
 * normalised, or empty text when the source is absent. The method returns true only if every check
 * passed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace MagiaRuniczna
{
    // Samotest 949. Mapa Nornów: liczona po kawałku z budżetem na klatkę i tylko przy
    // otwartym panelu, bez odświeżania czasowego. Teren z tekstur minimapy gry, woda jako
    // nakładka na GPU; stół pokazuje efekty z bliska i statyczną kopię blatu.
    internal static class MagiaSelfTest949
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

            // 1. ALGORYTM – siatka ma dawać ten sam wynik co pełne sprawdzanie odległości
            T(MagiaRules949.SelfTest(out var rd), "reguły 949 (siatka = brute dla d ≤ 2 m, progi mapy): " + rd);

            // A missing source becomes empty text, which fails its required-text checks but passes
            // its forbidden-text checks.
            string map = G("MagiaNornMap943.cs");
            string blat = G("MagiaNornTable.cs");
            string panel = G("MagiaNornPanel.cs");

            // 2. KIEDY MAPA PRACUJE
            T(map.Contains("internal static void Pump()") && map.Contains("BudgetMs") && map.Contains("Stopwatch")
                && !map.Contains("static void Build("),
                "mapa po kawałku z budżetem ms na klatkę (nie synchronicznie)");
            // Requires both an early return on PanelLive inside the map and a MarkPanel call from
            // the panel. Together these mean the map does work only while the panel reports itself
            // open.
            T(map.Contains("if (!PanelLive) return;") && map.Contains("MarkPanel()") && panel.Contains("MagiaNorn943Map.MarkPanel()"),
                "mapa pracuje tylko przy otwartym panelu (zamknięty = zero pracy)");
            // Every condition here is a forbidden-text check, so this check also passes when the
            // table source is missing.
            T(!blat.Contains("MagiaNorn943Map.Get(") && !blat.Contains("MagiaNorn943Map.Pump(")
                && !blat.Contains("MagiaNorn943Map.CollectNear(") && !blat.Contains("MagiaNorn943Map.TickWater"),
                "stół (blat) nie buduje mapy ani nie liczy wody");
            T(!map.Contains("RefreshSec") && !map.Contains("Time.time - s_builtAt <"),
                "bez odświeżania czasowego – cache do zmiany miejsca/zasięgu/pylonów");

            // 3. DARMOWY TEREN Z MINIMAPY GRY
            T(map.Contains("m_heightTexture") && map.Contains("m_forestMaskTexture")
                && map.Contains("m_mapTexture") && map.Contains(".GetPixels(x0, y0, j.Sw, j.Sh)"),
                "teren z tekstur minimapy gry, odczyt jednego wycinka");
            T(!map.Contains("FindObjectsOfType") && !map.Contains("Heightmap.FindHeightmap"),
                "bez skanu sceny i szukania heightmap na piksel");

            // 4. SIATKA BUDOWLI I WODA
            T(map.Contains("BuildSize = 256") && map.Contains("MagiaNorn949Grid") && map.Contains("j.Pieces.Dist("),
                "256² i siatka budowli");
            // The last condition forbids an exact multi-line snippet, including its sixteen-space
            // indentation and LF breaks. It can only match because N has already turned CRLF into
            // LF; any reformatting of that code leaves the snippet absent and this condition true.
            T(map.Contains("s_waterTex") && panel.Contains("MagiaNorn943Map.WaterTex")
                && panel.Contains("DrawTextureWithTexCoords(mapR, wt")
                && !map.Contains("s_tex.SetPixels32(s_px);\n                s_tex.Apply(false, false);\n            }\n            catch"),
                "woda: nakładka ruszana na GPU (alfa+UV), bez przeliczania tekstury");

            // 5. EFEKTY NA STOLE
            T(blat.Contains("FxNear949()") && blat.Contains("MagiaRules949.NornFxNear")
                && blat.Contains("Graphics.CopyTexture") && blat.Contains("MagiaNorn943Map.Version"),
                "stół: efekty ≤ 15 m, blat = statyczna kopia z ostatniego otwarcia");
            // MapMayWork with the panel closed and a zero argument must return false, which
            // matches the rule that a closed panel means no map work.
            T(!MagiaRules949.MapMayWork(false, 0f),
                "15 m i brak pracy mapy przy zamkniętym panelu");

            // 6. ZAPAS – kryształy i dekoracje bez InternalErrorShader
            string krysztal = G("MagiaKrysztalLook944.cs");
            string dekor = G("MagiaDekorLook944.cs");
            string zapas = G("MagiaShader949.cs");
            T(!krysztal.Contains("InternalErrorShader") && !dekor.Contains("InternalErrorShader")
                && krysztal.Contains("MagiaShader949.NewLit(") && dekor.Contains("MagiaShader949.NewLit("),
                "kryształy/dekoracje bez InternalErrorShader (magenta)");
            T(zapas.Contains("crystal_wall_1x1") && zapas.Contains("isSupported") && zapas.Contains("s_logged"),
                "zapas: klon waniliowego kryształu, log jednorazowy");

            // 7. INFRASTRUKTURA
            T(Enumerable.Range(949, 42).Any(v => MagiaVersionStamp.AtLeast(csproj, "0.40." + v)), "csproj 0.40.949");
            // Delegates the package-changelog header rule to MagiaPkgNote4116.Current. The next
            // check separately caps the text below 5000 characters and bans "eitr" in any casing.
            T(MagiaPkgNote4116.Current(changelog), "0.41.16: stary nagłówek paczki odłożony, paczka zostaje krótka i bez numeru wersji");
            T(!changelog.ToLowerInvariant().Contains("eitr") && changelog.Length < 5000,
                "changelog paczki bez eitru, < 5000 znaków");
            // Both version entries must appear in the developer changelog, in any order.
            T(devChangelog.Contains("0.40.949") && devChangelog.Contains("0.40.948"),
                "dev CHANGELOG: 949 i poprawki RPC 948");

            // Sets detail to "ok" and returns true when nothing failed; otherwise it sets detail
            // to the joined failure labels and returns false. In both cases, checks holds the
            // total count, passed or not.
            checks = n; detail = fail == 0 ? "ok" : sb.ToString(); return fail == 0;
        }
    }
}
