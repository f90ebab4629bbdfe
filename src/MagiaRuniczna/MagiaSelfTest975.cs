/*
 * Runs the checks for the stage II quest loop and returns true only when none fail, with the
 * number of checks and the joined failure messages as outputs. A few checks call
 * MagiaQuests975Rules directly; most read source text from src by file name and look for exact
 * substrings, so spelling, spacing and order of words decide the result. The csproj, main
 * changelog and package changelog arrive as plain strings and are only read.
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
        static class MagiaSelfTest975
        {
            /// <summary>
            /// Turns null into an empty string and CRLF into LF, so a missing input never throws
            /// and substring checks match the same text on either line ending.
            /// </summary>
            static string N(string s) { return (s ?? "").Replace("\r\n", "\n"); }

            internal static bool Run(Dictionary<string, string> src,
                string pkgChange, string mainChange, string csproj,
                out string detail, out int checks)
            {
                // n counts every check and fail counts the failing ones; checks is set from n at
                // the end, so each added T call raises the reported total by one.
                int n = 0, fail = 0;
                var sb = new StringBuilder();
                // Records one check; a failing check appends its message after [FAIL], so a check
                // given an empty message still counts as failed but adds only the prefix and
                // separator.
                void T(bool ok, string msg)
                {
                    n++;
                    if (!ok) { fail++; sb.Append("[FAIL] ").Append(msg).Append("; "); }
                }
                // A null dictionary or a missing key gives an empty string, which makes every
                // Contains test on it false.
                string Get(string u) { return src != null && src.TryGetValue(u, out var s) ? N(s) : ""; }

                string why;
                // why is filled by SelfTest and only appears in detail when that call returns
                // false.
                T(MagiaQuests975Rules.SelfTest(out why), "reguły etapu II: " + why);

                var ids = new List<string>();
                foreach (var q in MagiaQuests975Rules.Stage2) ids.Add(q.Id);
                // Compares the exact joined order of the Stage2 ids, so adding, removing or moving
                // any step fails here until the expected string is changed too.
                T(string.Join(",", ids.ToArray()) == "odlamki,esencja,pas,drzewo,paproc,rdzen,kapliczka,studnia,rytual,stal,kociolek,wywar,kowadlo,bron,bifrost",
                    "kolejność pętli: rytuał i stal przed kociołkiem");

                string mq = Get("MagiaQuests975.cs"), ch = Get("MagiaChronicle.cs"), un = Get("GrimuarUI.Journal.cs");
                bool branch = true;
                // Every Stage2 id needs its own branch of the form case "id": return () => in the
                // quest source; one missing id fails the single check below.
                foreach (var id in ids)
                    if (!mq.Contains("case \"" + id + "\": return () => "))
                        branch = false;
                T(branch, "");
                // The conditions must refer to the constants by name; each of the five names must
                // appear somewhere in the quest source.
                T(mq.Contains("MagiaPaproc974Rules.ItemPrefab") && mq.Contains("MagiaDekoracje944Rules.PrefabKociolek") &&
                  mq.Contains("MagiaBifrostPiece.PrefabName") && mq.Contains("MagiaEngineer946Rules.KowadloPrefab") &&
                  mq.Contains("MagiaStudnia963Rules.Prefab"), "warunki po nazwach z kodu, nie po wpisanych ręcznie");

                // All three substrings must be present in the chronicle source for this one check
                // to pass.
                T(ch.Contains("internal static partial class MagiaQuests") &&
                  ch.Contains("foreach (var stage in new[] { Stage1, Stage2 })") &&
                  ch.Contains("if (fresh) ShowNext975();"), "Tick sprawdza oba etapy; podpowiedź na ekranie tylko po nowym kroku");
                T(ch.Contains("foreach (var q in Stage2) // 0.40.975"), "kamień milowy etapu II ma tytuł kroku");
                bool icons = true;
                // Each listed prefab name must appear as a dictionary key followed by an array in
                // the chronicle source; any one missing fails the single check after the loop.
                foreach (var id in new[] { "MagiaRuniczna_Przetwornik", "MagiaRuniczna_Kociolek944",
                    "MagiaRuniczna_StudniaOdyna", "MR_KowadloRuniczne", "MagiaRuniczna_Bifrost",
                    "MagiaRuniczna_Budowle972_KapliczkaOgnia", "MagiaRuniczna_Budowle972_KapliczkaZiemi" })
                    if (!ch.Contains("{ \"" + id + "\", new[] {")) icons = false;
                T(icons, "");

                T(un.Contains("MagiaQuests.Next()") && un.Contains("\"Następny krok\"") &&
                  un.Contains("DrawQuestStage975(y, width, k, MagiaQuests.Stage2"), "Dziennik: następny krok na górze i etap II");
                // TitleOf with true must give exactly Bifrost for the bifrost id.
                T(MagiaQuests975Rules.TitleOf("bifrost", true) == "Bifrost", "tytuł kroku po angielsku");

                string plugin = Get("MagiaRunicznaPlugin.cs");
                // The csproj text and the plugin source each form their own OR chain over the
                // versions 0.40.975 to 0.40.990, and the two chains are joined with AND, so both
                // must pass AtLeast for at least one listed version.
                T((MagiaVersionStamp.AtLeast(csproj, "0.40.975") || MagiaVersionStamp.AtLeast(csproj, "0.40.976") || MagiaVersionStamp.AtLeast(csproj, "0.40.977") || MagiaVersionStamp.AtLeast(csproj, "0.40.978") || MagiaVersionStamp.AtLeast(csproj, "0.40.979") || MagiaVersionStamp.AtLeast(csproj, "0.40.980") || MagiaVersionStamp.AtLeast(csproj, "0.40.981") || MagiaVersionStamp.AtLeast(csproj, "0.40.982") || MagiaVersionStamp.AtLeast(csproj, "0.40.983") || MagiaVersionStamp.AtLeast(csproj, "0.40.984") || MagiaVersionStamp.AtLeast(csproj, "0.40.985") || MagiaVersionStamp.AtLeast(csproj, "0.40.986") || MagiaVersionStamp.AtLeast(csproj, "0.40.987") || MagiaVersionStamp.AtLeast(csproj, "0.40.988") || MagiaVersionStamp.AtLeast(csproj, "0.40.989") || MagiaVersionStamp.AtLeast(csproj, "0.40.990")) && (MagiaVersionStamp.AtLeast(plugin, "0.40.975") || MagiaVersionStamp.AtLeast(plugin, "0.40.976") || MagiaVersionStamp.AtLeast(plugin, "0.40.977") || MagiaVersionStamp.AtLeast(plugin, "0.40.978") || MagiaVersionStamp.AtLeast(plugin, "0.40.979") || MagiaVersionStamp.AtLeast(plugin, "0.40.980") || MagiaVersionStamp.AtLeast(plugin, "0.40.981") || MagiaVersionStamp.AtLeast(plugin, "0.40.982") || MagiaVersionStamp.AtLeast(plugin, "0.40.983") || MagiaVersionStamp.AtLeast(plugin, "0.40.984") || MagiaVersionStamp.AtLeast(plugin, "0.40.985") || MagiaVersionStamp.AtLeast(plugin, "0.40.986") || MagiaVersionStamp.AtLeast(plugin, "0.40.987") || MagiaVersionStamp.AtLeast(plugin, "0.40.988") || MagiaVersionStamp.AtLeast(plugin, "0.40.989") || MagiaVersionStamp.AtLeast(plugin, "0.40.990")),
                    "wersja 0.40.975");
                // Passes when ChangelogAtLeast holds for any listed version from 0.40.975 to
                // 0.40.990 on the normalised main changelog.
                T(MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.975") || MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.976") || MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.977") || MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.978") || MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.979") || MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.980") || MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.981") || MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.982") || MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.983") || MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.984") || MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.985") || MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.986") || MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.987") || MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.988") || MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.989") || MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.990"), "CHANGELOG zaczyna się od 0.40.975");
                string pkg = N(pkgChange);
                T(MagiaPkgNote4116.Current(pkg), "0.41.16: stary nagłówek paczki odłożony, paczka zostaje krótka i bez numeru wersji");
                // Counts lines that start with ## Aktualizacja: because Multiline lets ^ match
                // after each line break.
                int sections = System.Text.RegularExpressions.Regex.Matches(
                    pkg, "^## Aktualizacja:", System.Text.RegularExpressions.RegexOptions.Multiline).Count;
                // Needs exactly five such headings plus a ## Wcześniej heading; for example four
                // or six headings fail, and the count found is shown in the message.
                T(sections == 5 && pkg.Contains("## Wcześniej"), "pkg: 5 aktualizacji i Wcześniej (" + sections + ")");

                // The out values are set only here; detail is ok when nothing failed, otherwise
                // the collected messages.
                checks = n;
                detail = fail == 0 ? "ok" : sb.ToString();
                return fail == 0;
            }
        }
}
