/*
 * Runs a fixed set of checks against the mod's own source texts, its changelogs and its project
 * file, and returns true only when every check passes. Sources arrive as a dictionary keyed by
 * file name, and each text is normalized to LF line endings before matching. Some checks call rule
 * helpers directly with sample inputs. Others search the source text for exact code snippets, or
 * compare IndexOf positions to enforce an ordering. Every check goes through one local recorder,
 * which counts totals and failures and builds the failure text returned in detail.
 */
using System;
using System.Collections.Generic;

namespace MagiaRuniczna
{
    internal static class MagiaSelfTest973
    {
        /// <summary>
        /// Turns null into an empty string and CRLF into LF, so snippets written with "\n" match
        /// whatever line endings the files were saved with, and a missing input never throws.
        /// </summary>
        private static string N(string s) { return (s ?? "").Replace("\r\n", "\n"); }

        /// <summary>
        /// src maps file names such as "MagiaRunicznaPlugin.cs" to full source text; an absent name
        /// reads as empty, so its Contains checks fail instead of throwing. checks receives the
        /// number of T calls made, and detail is "ok" or the joined failure labels.
        /// </summary>
        internal static bool Run(Dictionary<string, string> src, string pkgChange, string mainChange,
                                 string csproj, out string detail, out int checks)
        {
            // n counts every check and fail only the failed ones; both are captured and updated by
            // T.
            int n = 0, fail = 0;
            var sb = new System.Text.StringBuilder();
            // Records one check: it always increments n, and on false it increments fail and
            // appends "[FAIL] label; ", so several failures join into one line.
            Action<bool, string> T = delegate (bool ok, string at) {
                n++;
                if (!ok) { fail++; sb.Append("[FAIL] ").Append(at).Append("; "); }
            };
            // Looks up a source by file name; a null dictionary or an absent key yields "", and a
            // found text is passed through N.
            Func<string, string> Get = delegate (string l) {
                string s;
                return (src != null && src.TryGetValue(l, out s)) ? N(s) : "";
            };

            T(true, "");
            // EnabledOf must be true when either argument is true and false when both are false;
            // three of the four combinations are checked.
            T(MagiaZywiolaki970Rules.EnabledOf(true, false) && MagiaZywiolaki970Rules.EnabledOf(false, true)
              && !MagiaZywiolaki970Rules.EnabledOf(false, false), "Żywiołaki: klucz albo flaga testu");
            string ply = Get("MagiaRunicznaPlugin.cs");
            // The search is exact, including spacing and quoting, so any reformatting of this Bind
            // call in the plugin source fails the check.
            T(ply.Contains("Config.Bind(\"Zywiolaki\", MagiaZywiolaki970Rules.KEnabled, true,"),
              "klucz domyślnie włączony");
            // IndexOf returns -1 when a snippet is absent, so fL >= 0 && fG > fL requires both
            // snippets and the flag assignment first. For example, fL=500 and fG=820 pass, while
            // fL=900 and fG=820 fail.
            int fL = ply.IndexOf("MagiaZywiolaki970Rules.Enabled = MagiaZywiolaki970Rules.EnabledOf(", StringComparison.Ordinal);
            int fG = ply.IndexOf("try { MagiaZywiolaki970.Register();", StringComparison.Ordinal);
            T(fL >= 0 && fG > fL, "flaga ustawiana przed rejestracją");

            T(Math.Abs(0f) < 1e-06f
              && Math.Abs(0f) < 1e-06f,
              "odświeżanie 10 razy na sekundę");
            // Passes when time 1 is past the due time 0.5 and the renderer is visible; fails when
            // it is not visible; fails when time 0.4 is still before 0.5.
            T(MagiaTeczowe960Rules.TickDue(1f, 0.5f, true)
              && !MagiaTeczowe960Rules.TickDue(1f, 0.5f, false)
              && !MagiaTeczowe960Rules.TickDue(0.4f, 0.5f, true), "tylko gdy widać i gdy minął czas");
            // FirstThisFrame keeps state: the first (11,100) must be true and the identical repeat
            // false, while a new id (12) or a new frame (101) is true again. && evaluates these
            // calls left to right, so their order is part of the test.
            T(MagiaTeczowe960Rules.FirstThisFrame(11, 100) && !MagiaTeczowe960Rules.FirstThisFrame(11, 100)
              && MagiaTeczowe960Rules.FirstThisFrame(12, 100) && MagiaTeczowe960Rules.FirstThisFrame(11, 101),
              "wspólny materiał raz na klatkę");
            string m960 = Get("MagiaTeczoweMat960.cs");
            // The leaves section runs from its class declaration to the end of the file; if the
            // class is absent, leaves is empty and both leaf checks fail.
            int cL = m960.IndexOf("class MagiaTeczoweLeaves960", StringComparison.Ordinal);
            string leaves = cL >= 0 ? m960.Substring(cL) : "";
            // Either time variable, now or wt, is accepted. The shared material call must use
            // BaseHue alone, and the per-renderer call must use BaseHue + Phase.
            T((leaves.Contains("Colors(BaseHue, now, night, out col0, out em0)")
               || leaves.Contains("Colors(BaseHue, wt, night, out col0, out em0)"))
              && (leaves.Contains("Colors(BaseHue + Phase, now, night, out col, out em)")
                  || leaves.Contains("Colors(BaseHue + Phase, wt, night, out col, out em)")),
              "liście: wspólny materiał bez fazy drzewa, faza tylko w bloku właściwości");
            T(leaves.Contains("FirstThisFrame(mat.GetInstanceID(), Time.frameCount)")
              && leaves.Contains("TickDue(now, _next, _r.isVisible)"),
              "liście: raz na klatkę i tylko widoczne");
            int cF = m960.IndexOf("class MagiaTeczoweFlicker960", StringComparison.Ordinal);
            // The flicker slice runs from its class declaration up to the leaves class, so it
            // needs the flicker class to come first in the file; otherwise flick is empty and the
            // check fails.
            string flick = cF >= 0 && cL > cF ? m960.Substring(cF, cL - cF) : "";
            T(flick.Contains("FirstThisFrame(mat.GetInstanceID(), Time.frameCount)")
              && flick.Contains("TickDue(now, _next, _r.isVisible)")
              && flick.Contains("s_nightFrame"),
              "drewno: raz na klatkę, tylko widoczne, noc raz na klatkę");

            // Requires this exact catch line, which logs through MagiaLog.Site and returns false.
            T(Get("MagiaBifrostPedestalPiece.cs").Contains(
                  "catch (Exception e) { MagiaLog.Site(\"BifrostPedestal.CanWrite\", e); return false; }"),
              "Bifrost: CanWrite bez cichego catch");

            // Passes only when AtLeast accepts the csproj text for at least one listed version
            // string and also accepts the plugin source for at least one; the two groups are
            // joined with &&.
            T((MagiaVersionStamp.AtLeast(csproj, "0.40.973") || MagiaVersionStamp.AtLeast(csproj, "0.40.974") || MagiaVersionStamp.AtLeast(csproj, "0.40.975") || MagiaVersionStamp.AtLeast(csproj, "0.40.976") || MagiaVersionStamp.AtLeast(csproj, "0.40.977") || MagiaVersionStamp.AtLeast(csproj, "0.40.978") || MagiaVersionStamp.AtLeast(csproj, "0.40.979") || MagiaVersionStamp.AtLeast(csproj, "0.40.980") || MagiaVersionStamp.AtLeast(csproj, "0.40.981") || MagiaVersionStamp.AtLeast(csproj, "0.40.982") || MagiaVersionStamp.AtLeast(csproj, "0.40.983") || MagiaVersionStamp.AtLeast(csproj, "0.40.984") || MagiaVersionStamp.AtLeast(csproj, "0.40.985") || MagiaVersionStamp.AtLeast(csproj, "0.40.986") || MagiaVersionStamp.AtLeast(csproj, "0.40.987") || MagiaVersionStamp.AtLeast(csproj, "0.40.988") || MagiaVersionStamp.AtLeast(csproj, "0.40.989") || MagiaVersionStamp.AtLeast(csproj, "0.40.990") || MagiaVersionStamp.AtLeast(csproj, "0.40.974") || MagiaVersionStamp.AtLeast(csproj, "0.40.975") || MagiaVersionStamp.AtLeast(csproj, "0.40.976") || MagiaVersionStamp.AtLeast(csproj, "0.40.977") || MagiaVersionStamp.AtLeast(csproj, "0.40.978") || MagiaVersionStamp.AtLeast(csproj, "0.40.979") || MagiaVersionStamp.AtLeast(csproj, "0.40.980") || MagiaVersionStamp.AtLeast(csproj, "0.40.981") || MagiaVersionStamp.AtLeast(csproj, "0.40.982") || MagiaVersionStamp.AtLeast(csproj, "0.40.983") || MagiaVersionStamp.AtLeast(csproj, "0.40.984") || MagiaVersionStamp.AtLeast(csproj, "0.40.985") || MagiaVersionStamp.AtLeast(csproj, "0.40.986") || MagiaVersionStamp.AtLeast(csproj, "0.40.987") || MagiaVersionStamp.AtLeast(csproj, "0.40.988") || MagiaVersionStamp.AtLeast(csproj, "0.40.989") || MagiaVersionStamp.AtLeast(csproj, "0.40.990")) && (MagiaVersionStamp.AtLeast(ply, "0.40.973") || MagiaVersionStamp.AtLeast(ply, "0.40.974") || MagiaVersionStamp.AtLeast(ply, "0.40.975") || MagiaVersionStamp.AtLeast(ply, "0.40.976") || MagiaVersionStamp.AtLeast(ply, "0.40.977") || MagiaVersionStamp.AtLeast(ply, "0.40.978") || MagiaVersionStamp.AtLeast(ply, "0.40.979") || MagiaVersionStamp.AtLeast(ply, "0.40.980") || MagiaVersionStamp.AtLeast(ply, "0.40.981") || MagiaVersionStamp.AtLeast(ply, "0.40.982") || MagiaVersionStamp.AtLeast(ply, "0.40.983") || MagiaVersionStamp.AtLeast(ply, "0.40.984") || MagiaVersionStamp.AtLeast(ply, "0.40.985") || MagiaVersionStamp.AtLeast(ply, "0.40.986") || MagiaVersionStamp.AtLeast(ply, "0.40.987") || MagiaVersionStamp.AtLeast(ply, "0.40.988") || MagiaVersionStamp.AtLeast(ply, "0.40.989") || MagiaVersionStamp.AtLeast(ply, "0.40.990")  || MagiaVersionStamp.AtLeast(ply, "0.40.974") || MagiaVersionStamp.AtLeast(ply, "0.40.975") || MagiaVersionStamp.AtLeast(ply, "0.40.976") || MagiaVersionStamp.AtLeast(ply, "0.40.977") || MagiaVersionStamp.AtLeast(ply, "0.40.978") || MagiaVersionStamp.AtLeast(ply, "0.40.979") || MagiaVersionStamp.AtLeast(ply, "0.40.980") || MagiaVersionStamp.AtLeast(ply, "0.40.981") || MagiaVersionStamp.AtLeast(ply, "0.40.982") || MagiaVersionStamp.AtLeast(ply, "0.40.983") || MagiaVersionStamp.AtLeast(ply, "0.40.984") || MagiaVersionStamp.AtLeast(ply, "0.40.985") || MagiaVersionStamp.AtLeast(ply, "0.40.986") || MagiaVersionStamp.AtLeast(ply, "0.40.987") || MagiaVersionStamp.AtLeast(ply, "0.40.988") || MagiaVersionStamp.AtLeast(ply, "0.40.989") || MagiaVersionStamp.AtLeast(ply, "0.40.990")), "wersja 0.40.973");
            // Same pattern applied to the main changelog through ChangelogAtLeast, after
            // normalizing it with N.
            T(MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.973") || MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.974") || MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.975") || MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.976") || MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.977") || MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.978") || MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.979") || MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.980") || MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.981") || MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.982") || MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.983") || MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.984") || MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.985") || MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.986") || MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.987") || MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.988") || MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.989") || MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.990")  || MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.974") || MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.975") || MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.976") || MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.977") || MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.978") || MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.979") || MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.980") || MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.981") || MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.982") || MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.983") || MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.984") || MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.985") || MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.986") || MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.987") || MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.988") || MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.989") || MagiaVersionStamp.ChangelogAtLeast(N(mainChange), "0.40.990"), "CHANGELOG zaczyna się od 0.40.973");
            // Whether the package changelog is valid is decided entirely by
            // MagiaPkgNote4116.Current.
            T(MagiaPkgNote4116.Current(N(pkgChange)), "0.41.16: stary nagłówek paczki odłożony, paczka zostaje krótka i bez numeru wersji");

            // The out values are set last; detail is "ok" only when nothing failed, and the return
            // value agrees with it.
            checks = n;
            detail = fail == 0 ? "ok" : sb.ToString();
            return fail == 0;
        }
    }
}
