/*
 * Checks the star-metal changes: the rules' own self-test, constants and descriptions in the
 * source text, that the station and item files take their fallback recipes from
 * MagiaGwiezdny976Rules, and that Stage2 keeps the rytual, stal, kociolek, kowadlo and bron steps
 * in order. Each check goes through the local T recorder; Get reads normalised source by file
 * name, or an empty string when it is absent, and the run returns true only when the failure count
 * is zero.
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
        static class MagiaSelfTest976
        {
            /// <summary>
            /// Null becomes empty and CRLF becomes LF, so every substring test sees one line-ending
            /// style.
            /// </summary>
            static string N(string s) { return (s ?? "").Replace("\r\n", "\n"); }

            internal static bool Run(Dictionary<string, string> src,
                string pkgChange, string mainChange, string csproj,
                out string detail, out int checks)
            {
                // n is the total reported through checks; fail decides the return value.
                int n = 0, fail = 0;
                var sb = new StringBuilder();
                // A failing call adds its message with a [FAIL] prefix; passing calls only raise
                // n.
                void T(bool ok, string msg)
                {
                    n++;
                    if (!ok) { fail++; sb.Append("[FAIL] ").Append(msg).Append("; "); }
                }
                // An absent dictionary or file name reads as an empty string, so checks on it fail
                // instead of throwing.
                string Get(string u) { return src != null && src.TryGetValue(u, out var s) ? N(s) : ""; }

                string why;
                T(MagiaGwiezdny976Rules.SelfTest(out why), "reguły gwiezdnego metalu: " + why);
                string r = Get("MagiaStarRules.cs");
                // The test builds the text DefaultYield = 10 from y, so a different value or
                // spacing in MagiaStarRules.cs fails it.
                int y = 10;
                T(r.Contains("DefaultYield = " + y),
                    "bryła daje tyle metalu, ile zakłada przepis");
                string st = Get("MagiaStarRitual.cs");
                T(st.Contains("MetalPrefab = \"MagiaRuniczna_GwiezdnyMetal\"") &&
                  st.Contains("{ \"item_mr_star_metal_desc\", MagiaGwiezdny976Rules.MetalDescPl }"),
                    "ten sam prefab metalu; nowy opis");
                string eng = Get("MagiaEngineer946.Station.cs");
                string eng2 = Get("MagiaEngineer946.Items.cs");
                bool keys = true;
                foreach (var k in new[] { "KowadloKeyV4", "ZadloKeyV3", "SzronKeyV3", "TarczaKeyV3", "RojKeyV3", "GromKeyV3", "MlotKeyV3" })
                    if (!eng.Contains("MagiaGwiezdny976Rules." + k + " /*")) keys = false;
                T(keys, "");
                // Both halves are required: the old default reference must be gone and the ReqsOf
                // call with KowadloDefault must be present.
                T(!eng.Contains("MagiaEngineer946Rules.KowadloReqsDefault),") &&
                  eng.Contains("ReqsOf(KowadloReqsCfg, MagiaGwiezdny976Rules.KowadloDefault)"),
                    "kowadło: zapasowy przepis też z metalem");
                // No ReqsOf call in the items source may still use a MagiaEngineer946Rules
                // default, and exactly six calls must use MagiaGwiezdny976Rules defaults, so five
                // or seven such calls fail the count.
                T(!System.Text.RegularExpressions.Regex.IsMatch(eng2,
                    @"ReqsOf\(\w+ReqsCfg, MagiaEngineer946Rules\.\w+ReqsDefault\)") &&
                  System.Text.RegularExpressions.Regex.Matches(eng2,
                    "ReqsOf\\(\\w+ReqsCfg, MagiaGwiezdny976Rules\\.\\w+Default\\)").Count == 6,
                    "bronie: zapasowe przepisy z metalem");

                var ids = new List<string>();
                foreach (var q in MagiaQuests975Rules.Stage2) ids.Add(q.Id);
                // IndexOf gives -1 for an id missing from Stage2.
                int iRit = ids.IndexOf("rytual"), iStal = ids.IndexOf("stal"), iKot = ids.IndexOf("kociolek");
                int iKow = ids.IndexOf("kowadlo"), iBron = ids.IndexOf("bron");
                // With the order expected by MagiaSelfTest975, rytual is at 8, stal 9, kociolek
                // 10, kowadlo 12, bron 13 and bifrost last at 14, so every part holds. A missing
                // rytual or kowadlo gives -1 and fails the >= 0 tests; a missing bron gives -1,
                // which never equals kowadlo's index plus one.
                T(iRit >= 0 && iStal == iRit + 1 && iKot == iStal + 1 && iKow >= 0 &&
                  iKow + 1 == iBron && ids[ids.Count - 1] == "bifrost",
                    "przewodnik: rytuał → stal → kociołek … kowadło → broń");

                string mq = Get("MagiaQuests975.cs");
                // Matches the exact condition text of the rytual and bron steps, including spacing
                // and the lambda form, plus a reference to MlotPrefab anywhere in the quest
                // source.
                T(mq.Contains("case \"rytual\": return () => Has975(MagiaGwiezdny976Rules.Metal)") &&
                  mq.Contains("case \"bron\": return () => Has975(s_weapons976)") &&
                  mq.Contains("MagiaEngineer946Rules.MlotPrefab"),
                    "warunki kroków rytuału i broni");

                string plugin = Get("MagiaRunicznaPlugin.cs");
                // Each OR chain covers the versions 0.40.976 to 0.40.990; AND needs both the
                // csproj and the plugin source to pass.
                T((MagiaVersionStamp.AtLeast(csproj, "0.40.976") || MagiaVersionStamp.AtLeast(csproj, "0.40.977") || MagiaVersionStamp.AtLeast(csproj, "0.40.978") || MagiaVersionStamp.AtLeast(csproj, "0.40.979") || MagiaVersionStamp.AtLeast(csproj, "0.40.980") || MagiaVersionStamp.AtLeast(csproj, "0.40.981") || MagiaVersionStamp.AtLeast(csproj, "0.40.982") || MagiaVersionStamp.AtLeast(csproj, "0.40.983") || MagiaVersionStamp.AtLeast(csproj, "0.40.984") || MagiaVersionStamp.AtLeast(csproj, "0.40.985") || MagiaVersionStamp.AtLeast(csproj, "0.40.986") || MagiaVersionStamp.AtLeast(csproj, "0.40.987") || MagiaVersionStamp.AtLeast(csproj, "0.40.988") || MagiaVersionStamp.AtLeast(csproj, "0.40.989") || MagiaVersionStamp.AtLeast(csproj, "0.40.990")) && (MagiaVersionStamp.AtLeast(plugin, "0.40.976") || MagiaVersionStamp.AtLeast(plugin, "0.40.977") || MagiaVersionStamp.AtLeast(plugin, "0.40.978") || MagiaVersionStamp.AtLeast(plugin, "0.40.979") || MagiaVersionStamp.AtLeast(plugin, "0.40.980") || MagiaVersionStamp.AtLeast(plugin, "0.40.981") || MagiaVersionStamp.AtLeast(plugin, "0.40.982") || MagiaVersionStamp.AtLeast(plugin, "0.40.983") || MagiaVersionStamp.AtLeast(plugin, "0.40.984") || MagiaVersionStamp.AtLeast(plugin, "0.40.985") || MagiaVersionStamp.AtLeast(plugin, "0.40.986") || MagiaVersionStamp.AtLeast(plugin, "0.40.987") || MagiaVersionStamp.AtLeast(plugin, "0.40.988") || MagiaVersionStamp.AtLeast(plugin, "0.40.989") || MagiaVersionStamp.AtLeast(plugin, "0.40.990")),
                    "wersja 0.40.976");
                // Passes when the normalised main changelog satisfies ChangelogAtLeast for any
                // listed version.
                T(MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.976") || MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.977") || MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.978") || MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.979") || MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.980") || MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.981") || MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.982") || MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.983") || MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.984") || MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.985") || MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.986") || MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.987") || MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.988") || MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.989") || MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.990"),
                    "CHANGELOG zaczyna się od 0.40.976");
                // The package changelog is normalised inline here.
                T(MagiaPkgNote4116.Current(N(pkgChange)), "0.41.16: stary nagłówek paczki odłożony, paczka zostaje krótka i bez numeru wersji");

                // detail is ok on success, otherwise the failure messages in the order they were
                // recorded.
                checks = n;
                detail = fail == 0 ? "ok" : sb.ToString();
                return fail == 0;
            }
        }
}
