/*
 * Checks the rule deciding when a quest step completes silently, that the chronicle tick keeps a
 * separate first-run marker for stage II, and the star-metal amount formulas, followed by the
 * version stamps. The rule checks call MagiaQuests975Rules and MagiaGwiezdny976Rules with fixed
 * inputs, while the chronicle check reads source text through Get; every result passes through the
 * local T recorder.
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
        static class MagiaSelfTest977
        {
            /// <summary>
            /// Null becomes empty and CRLF becomes LF before any substring test.
            /// </summary>
            static string N(string s) { return (s ?? "").Replace("\r\n", "\n"); }

            internal static bool Run(Dictionary<string, string> src,
                string pkgChange, string mainChange, string csproj,
                out string detail, out int checks)
            {
                // n is reported as checks; any nonzero fail makes Run return false.
                int n = 0, fail = 0;
                var sb = new StringBuilder();
                // Only failing calls add text to sb, each as [FAIL] and the message.
                void T(bool ok, string msg)
                {
                    n++;
                    if (!ok) { fail++; sb.Append("[FAIL] ").Append(msg).Append("; "); }
                }
                // A null dictionary or unknown name gives an empty string, so its Contains checks
                // fail.
                string Get(string u) { return src != null && src.TryGetValue(u, out var s) ? N(s) : ""; }

                T(MagiaQuests975Rules.Silent(true, false, true) &&
                  !MagiaQuests975Rules.Silent(false, false, true),
                    "stara postać: etap II po cichu, etap I z kamieniem milowym");
                // nowa postać: oba etapy po cichu przy pierwszym uruchomieniu
                T(MagiaQuests975Rules.Silent(true, true, true) &&
                  MagiaQuests975Rules.Silent(false, true, true),
                    "nowa postać: oba etapy po cichu przy pierwszym uruchomieniu");
                // później krok działa normalnie
                T(!MagiaQuests975Rules.Silent(true, false, false),
                    "później: krok etapu II daje kamień milowy");

                string ch = Get("MagiaChronicle.cs");
                // init2 must come from MarkFirst with InitKey, and the Silent call must pass stage
                // == Stage2, init and init2 in that order, the order the rule checks above rely
                // on.
                T(ch.Contains("bool init2 = MagiaChronicle.MarkFirst(MagiaQuests975Rules.InitKey);") &&
                  ch.Contains("!MagiaQuests975Rules.Silent(stage == Stage2, init, init2)"),
                    "Tick używa osobnego znacznika etapu II");

                // Two fixed points of WeaponMetalTo: 4 must give 10 and 1 must give 3.
                T(MagiaGwiezdny976Rules.WeaponMetalTo(4) == 10 &&
                  MagiaGwiezdny976Rules.WeaponMetalTo(1) == 3,
                    "pełna broń = 10 gwiezdnego metalu (wzór gry)");
                // With the arguments 8 and 4, AmountAt must give 8 at 1, 4 at 2 and 16 at 4;
                // changing any one of these three results fails the single check.
                T(MagiaGwiezdny976Rules.AmountAt(4, 8, 4) == 16 &&
                  MagiaGwiezdny976Rules.AmountAt(2, 8, 4) == 4 &&
                  MagiaGwiezdny976Rules.AmountAt(1, 8, 4) == 8,
                    "wzór ulepszeń jak w grze (żelazo Żądła 8:4)");

                string plugin = Get("MagiaRunicznaPlugin.cs");
                // Both the csproj and the plugin source must pass AtLeast for one of the versions
                // 0.40.977 to 0.40.990.
                T((MagiaVersionStamp.AtLeast(csproj, "0.40.977") || MagiaVersionStamp.AtLeast(csproj, "0.40.978") || MagiaVersionStamp.AtLeast(csproj, "0.40.979") || MagiaVersionStamp.AtLeast(csproj, "0.40.980") || MagiaVersionStamp.AtLeast(csproj, "0.40.981") || MagiaVersionStamp.AtLeast(csproj, "0.40.982") || MagiaVersionStamp.AtLeast(csproj, "0.40.983") || MagiaVersionStamp.AtLeast(csproj, "0.40.984") || MagiaVersionStamp.AtLeast(csproj, "0.40.985") || MagiaVersionStamp.AtLeast(csproj, "0.40.986") || MagiaVersionStamp.AtLeast(csproj, "0.40.987") || MagiaVersionStamp.AtLeast(csproj, "0.40.988") || MagiaVersionStamp.AtLeast(csproj, "0.40.989") || MagiaVersionStamp.AtLeast(csproj, "0.40.990")) && (MagiaVersionStamp.AtLeast(plugin, "0.40.977") || MagiaVersionStamp.AtLeast(plugin, "0.40.978") || MagiaVersionStamp.AtLeast(plugin, "0.40.979") || MagiaVersionStamp.AtLeast(plugin, "0.40.980") || MagiaVersionStamp.AtLeast(plugin, "0.40.981") || MagiaVersionStamp.AtLeast(plugin, "0.40.982") || MagiaVersionStamp.AtLeast(plugin, "0.40.983") || MagiaVersionStamp.AtLeast(plugin, "0.40.984") || MagiaVersionStamp.AtLeast(plugin, "0.40.985") || MagiaVersionStamp.AtLeast(plugin, "0.40.986") || MagiaVersionStamp.AtLeast(plugin, "0.40.987") || MagiaVersionStamp.AtLeast(plugin, "0.40.988") || MagiaVersionStamp.AtLeast(plugin, "0.40.989") || MagiaVersionStamp.AtLeast(plugin, "0.40.990")),
                    "wersja 0.40.977");
                // Passes when the normalised main changelog satisfies ChangelogAtLeast for any
                // listed version.
                T(MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.977") || MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.978") || MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.979") || MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.980") || MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.981") || MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.982") || MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.983") || MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.984") || MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.985") || MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.986") || MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.987") || MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.988") || MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.989") || MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.990"),
                    "CHANGELOG zaczyna się od 0.40.977");

                // detail is ok when all checks pass, otherwise the collected [FAIL] messages.
                checks = n;
                detail = fail == 0 ? "ok" : sb.ToString();
                return fail == 0;
            }
        }
}
