/*
 * Checks the site-based planting of MagiaPaproc978: the rules' self-test, a simulation over three
 * seeds, and source-text checks on MagiaPaproc974, MagiaPaproc978, the MagiaEngineer946 recipe
 * sync and MagiaLog. The paproc checks cover thinning and planting only inside a site circle,
 * planting only on the server in generated zones, and a counter guard. The sync checks cover
 * recipes being applied again after configuration sync and key changes. Every result passes
 * through the local T recorder; an absent file reads as empty, so its Contains checks fail instead
 * of throwing.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace MagiaRuniczna
{
        static class MagiaSelfTest978
        {
            /// <summary>
            /// Null becomes empty and CRLF becomes LF, so the substring checks below are
            /// independent of line endings.
            /// </summary>
            static string N(string s) { return (s ?? "").Replace("\r\n", "\n"); }

            internal static bool Run(Dictionary<string, string> src,
                string pkgChange, string mainChange, string csproj,
                out string detail, out int checks)
            {
                // n is reported through checks; fail decides the return value.
                int n = 0, fail = 0;
                var sb = new StringBuilder();
                // A failing call adds [FAIL] and its message to sb; passing calls only count.
                void T(bool ok, string msg)
                {
                    n++;
                    if (!ok) { fail++; sb.Append("[FAIL] ").Append(msg).Append("; "); }
                }
                // A null dictionary or missing file gives an empty string.
                string Get(string u) { return src != null && src.TryGetValue(u, out var s) ? N(s) : ""; }

                string why;
                T(MagiaPaproc978Rules.SelfTest(out why), "reguły stanowisk: " + why);

                // fits must hold for every seed, worst keeps the largest w and fewestSites the
                // smallest sites; starting at int.MaxValue makes the first seed's count become the
                // minimum.
                bool fits = true;
                int worst = 0, fewestSites = int.MaxValue;
                for (int seed = 1; seed <= 3; seed++)
                {
                    int w, sites;
                    // A failing seed still updates worst and fewestSites, so the reported numbers
                    // include it.
                    if (!MagiaPaproc978Rules.Simulate(seed, out w, out sites)) fits = false;
                    worst = Math.Max(worst, w);
                    fewestSites = Math.Min(fewestSites, sites);
                }
                 T(fits, "symulacja: żadna paproć nie ma w 140 m więcej niż jednej sąsiadki (najgorzej " + worst + ")");
                // The smallest sites count over the three seeds must reach 250; for example 260,
                // 251 and 300 pass with 251, while 249 from any single seed fails.
                T(fewestSites >= 250, "gęściej niż siatka stref: zostaje " + fewestSites + " paproci na 4 km² (siatka 974: najwyżej 128)");

                string pk = Get("MagiaPaproc974.cs"), b = Get("MagiaPaproc978.cs"), plugin = Get("MagiaRunicznaPlugin.cs");
                // Outside a site the owner queues the object for removal; ToRemove must be called
                // with true, and no Lattice call may remain in MagiaPaproc974.cs.
                T(pk.Contains("if (!MagiaPaproc978Rules.InSite(q.x, q.z, out int si, out int sj)) { if (f.Nv.IsOwner()) s_kill.Add(f); continue; }") &&
                  pk.Contains("MagiaPaproc974Rules.ToRemove(true, s_users, s_ids)") &&
                  !pk.Contains("MagiaPaproc974Rules.Lattice("),
                    "przerzedzanie: poza kołem stanowiska usuwa właściciel, w kole zostają 2");
                // Planting near a tree must return false when the point is outside every site.
                T(pk.Contains("if (!MagiaPaproc978Rules.InSite(p.x, p.z, out int si, out int sj)) return false;"),
                    "krąg przy drzewie sadzi tylko w kole stanowiska");
                // Takes up to 700 characters from the start of PlacePrefix; Math.Min keeps
                // Substring inside the string when the method sits near the end, and when the
                // method is absent pp is empty and the check fails.
                int ip = pk.IndexOf("static void PlacePrefix", StringComparison.Ordinal);
                string pp = ip >= 0 ? pk.Substring(ip, Math.Min(700, pk.Length - ip)) : "";
                // Lattice is only excluded within that 700-character window, not the whole file.
                bool hards = pp.Contains("v.m_enable = false") && !pp.Contains("Lattice");
                T(hards, "roślinność świata nie sadzi paproci w żadnej strefie");
                // All three lines must be present: the server and s_off guard, the generated-zone
                // test and the marking of a done key.
                T(b.Contains("if (s_off || !net.IsServer()) return;") &&
                  b.Contains("if (!gen.Contains(ZoneSystem.GetZone(c))) continue;") &&
                  b.Contains("s_done.Add(key);"),
                    "sadzi tylko serwer, w wygenerowanej strefie, stanowisko raz na uruchomienie");
                // need is MaxPerSite minus the count already present, so a site already holding
                // enough plants nothing.
                T(b.Contains("int need = MagiaPaproc978Rules.MaxPerSite - have;") &&
                  b.Contains("if (need <= 0) return;") &&
                  b.Contains("wg.GetBiome(p) != Heightmap.Biome.BlackForest"),
                    "dosadza tylko brakujące do 2, tylko w Czarnym Lesie");
                // The after-count comparison and s_off = true form the guard; the creator test
                // matches the text that checks for a nonzero creator.
                T(b.Contains("if (after < have + s_made.Count)") && b.Contains("s_off = true;") &&
                  b.Contains("z.GetLong(ZDOVars.s_creator, 0L) != 0L"),
                    "bezpiecznik licznika; nie sadzi przy budowlach graczy");
                T(plugin.Contains("MagiaPaproc978.Tick();"), "wtyczka woła sadzenie");
                string eng = Get("MagiaEngineer946.Sync978.cs");
                // Both event hooks in the Sync978 file and the HookSync978 call in
                // MagiaEngineer946.cs are required.
                T(eng.Contains("SynchronizationManager.OnConfigurationSynchronized += (s, e) => ApplyRecipes978(") &&
                  eng.Contains("c.SettingChanged += (s, e) => ApplyRecipes978(") &&
                  Get("MagiaEngineer946.cs").Contains("HookSync978();"),
                    "przepisy stosowane ponownie po synchronizacji i po zmianie klucza");
                // The null drop check and a return null must both appear anywhere in the sync
                // source.
                T(eng.Contains("piece.m_resources = req;") &&
                  eng.Contains("r.m_resources = req;") &&
                  eng.Contains("if (drop == null)") && eng.Contains("return null;"),
                    "kowadło i przepisy broni; nieznany przedmiot nie psuje przepisu");
                // Each missing key adds one failing check and present keys add none, so the total
                // in n grows by 0 to 7 depending on how many are missing.
                foreach (var k in new[] { "KowadloReqsCfg", "ZadloReqsCfg", "SzronReqsCfg",
                    "TarczaReqsCfg", "RojReqsCfg", "GromReqsCfg", "MlotReqsCfg" })
                    if (!eng.Contains(k)) T(false, "klucz " + k + " bez ponownego zastosowania");
                // MagiaLog.cs is read twice through Get; both substrings must be present.
                T(Get("MagiaLog.cs").Contains("internal static string Where(Exception e)") &&
                  Get("MagiaLog.cs").Contains("+ Where(e));"),
                    "pierwszy błąd w logu z miejscem w kodzie");

                // Both the csproj and the plugin source must pass AtLeast for one of the versions
                // 0.40.978 to 0.40.990.
                T((MagiaVersionStamp.AtLeast(csproj, "0.40.978") || MagiaVersionStamp.AtLeast(csproj, "0.40.979") || MagiaVersionStamp.AtLeast(csproj, "0.40.980") || MagiaVersionStamp.AtLeast(csproj, "0.40.981") || MagiaVersionStamp.AtLeast(csproj, "0.40.982") || MagiaVersionStamp.AtLeast(csproj, "0.40.983") || MagiaVersionStamp.AtLeast(csproj, "0.40.984") || MagiaVersionStamp.AtLeast(csproj, "0.40.985") || MagiaVersionStamp.AtLeast(csproj, "0.40.986") || MagiaVersionStamp.AtLeast(csproj, "0.40.987") || MagiaVersionStamp.AtLeast(csproj, "0.40.988") || MagiaVersionStamp.AtLeast(csproj, "0.40.989") || MagiaVersionStamp.AtLeast(csproj, "0.40.990")) && (MagiaVersionStamp.AtLeast(plugin, "0.40.978") || MagiaVersionStamp.AtLeast(plugin, "0.40.979") || MagiaVersionStamp.AtLeast(plugin, "0.40.980") || MagiaVersionStamp.AtLeast(plugin, "0.40.981") || MagiaVersionStamp.AtLeast(plugin, "0.40.982") || MagiaVersionStamp.AtLeast(plugin, "0.40.983") || MagiaVersionStamp.AtLeast(plugin, "0.40.984") || MagiaVersionStamp.AtLeast(plugin, "0.40.985") || MagiaVersionStamp.AtLeast(plugin, "0.40.986") || MagiaVersionStamp.AtLeast(plugin, "0.40.987") || MagiaVersionStamp.AtLeast(plugin, "0.40.988") || MagiaVersionStamp.AtLeast(plugin, "0.40.989") || MagiaVersionStamp.AtLeast(plugin, "0.40.990")),
                    "wersja 0.40.978");
                // Passes when the normalised main changelog satisfies ChangelogAtLeast for any
                // listed version.
                T(MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.978") || MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.979") || MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.980") || MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.981") || MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.982") || MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.983") || MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.984") || MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.985") || MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.986") || MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.987") || MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.988") || MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.989") || MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.990"),
                    "CHANGELOG zaczyna się od 0.40.978");
                // The package changelog is normalised inline before Current is called.
                T(MagiaPkgNote4116.Current(N(pkgChange)), "0.41.16: stary nagłówek paczki odłożony, paczka zostaje krótka i bez numeru wersji");

                // The out values are assigned only here, after every check has run.
                checks = n;
                detail = fail == 0 ? "ok" : sb.ToString();
                return fail == 0;
            }
        }
}
