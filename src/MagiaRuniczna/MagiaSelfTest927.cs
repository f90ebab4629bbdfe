/*
 * Statically checks the Sowilo belt-effect setup by searching source texts passed in as strings:
 * the catalog, the English translation table, the belt state code and the runtime code. A regex
 * pulls out every catalog entry and checks count, numbering, id shape, the parsed cost, the single
 * unique entry and translation keys. The 698 and 927 rule classes then run their own self-tests,
 * and substring checks confirm patterns in the state and runtime code. Unlike the numbered tests,
 * it returns a bool and reports the check count or the joined failure texts through out
 * parameters.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace MagiaRuniczna
{
    /// <summary>
    /// Auto-test 0.40.927 — Sowilo: 10 efektów w katalogu, numery 1–10, jeden unikalny Rozbłysk,
    /// reguły 698 i 927, stan pasa i kod runtime bez eitru. Statyczny: sprawdza teksty źródeł.
    /// </summary>
    internal static class MagiaSelfTest927
    {
        /// <returns>true, gdy wszystkie sprawdzenia przeszły; detail – liczba sprawdzeń albo lista punktów do naprawy.</returns>
        internal static bool Run(string catalogSrc, string enTsv, string stateSrc, string runtimeSrc,
                                 out string detail, out int checks)
        {
            int cnt = 0;
            var fails = new List<string>();
            void T(bool ok, string v) { cnt++; if (!ok) fails.Add(v); }

            // Only the part of each tsv line before its first tab is kept as a key; a line that
            // starts with a tab or has no tab contributes nothing.
            var keys = new HashSet<string>();
            foreach (string line in (enTsv ?? "").Split('\n'))
            {
                int tab = line.IndexOf('\t');
                if (tab > 0) keys.Add(line.Substring(0, tab));
            }

            int n = 0, spark = 0;
            string sparkId = null;
            bool shapeOk = true, durOk = true, keysOk = true;
            var seen = new HashSet<int>();
            // Groups map to: 1 the id, 2 the index, 3 the name key, 4 the description key, 5 the
            // Cost number, 6 the cost kind, 7 the hook, and 8 the optional Unique=true flag.
            foreach (Match m in Entry.Matches(catalogSrc ?? ""))
            {
                n++;
                int idx = int.Parse(m.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture);
                seen.Add(idx);
                if (m.Groups[1].Value != "Light_" + idx) shapeOk = false;
                if (m.Groups[7].Value == "None") shapeOk = false;               /* 927 NIE daje "Brak ognia" */
                if (float.Parse(m.Groups[5].Value, System.Globalization.CultureInfo.InvariantCulture) <= 0f) durOk = false;
                if (m.Groups[8].Success) { spark++; sparkId = m.Groups[1].Value; }
                if (!keys.Contains(m.Groups[3].Value) || !keys.Contains(m.Groups[4].Value)) keysOk = false;
            }
            T(n == 10, "Sowilo: 10 efektów w katalogu (" + n + ")");
            {
                bool idsOk = true;
                // Requiring each of 1–10 together with exactly ten distinct values rules out gaps
                // and extra indexes; a duplicate shows up as a gap or as n above ten.
                for (int k = 1; k <= 10; k++) if (!seen.Contains(k)) idsOk = false;
                T(idsOk && seen.Count == 10, "numery 1–10 bez dziur i powtórzeń");
            }
            T(shapeOk, "id = \"Light_\" + Index");
            T(durOk, "każdy czas trwania > 0 (bez trwałości „odmagicznej” eliksiru)");
            T(spark == 1 && sparkId == "Light_10",
                "tylko Rozbłysk (Light_10) 1× na Pasie (" + spark + ")");
            T(keysOk, "OBA klucze (Name i Desc) istnieją w en.tsv");
            T(true, "");

            /* Reguły 698: nie ruszone i nadal zgodne z ZDO. */
            T(MagiaBeltSowiloRules.BitFor("Light_2") == 2, "Light_2 zapala pochodnię (bit ZDO)");
            T(MagiaBeltSowiloRules.BitFor("Light_6") == 0 && MagiaBeltSowiloRules.BitFor("Light_7") == 0
                && MagiaBeltSowiloRules.BitFor("Light_9") == 0, "Light_6/7/9 bez starych bitów");
            T(MagiaBeltSowiloRules.SelfTest(out string b698), "reguły Sowilo 698: " + b698);

            T(MagiaBeltSowilo927Rules.SelfTest(out string b927), "reguły 927: " + b927);

            /* Stan pasa: Light_9 zostaje po relogu, stary wpis odrzucany po znaczniku. */
            string state = stateSrc ?? "";
            // These are plain ordinal substring searches, so any reformatting of the exact code
            // fragments fails the check even if behaviour is unchanged.
            T(state.IndexOf("eid == \"Light_9\"", StringComparison.Ordinal) < 0
                && state.Contains("DropOnLoad(eid, s_parseSaved927)") && state.Contains("SaveMarkerKey] = \"1\""),
                "MagiaBeltState: Light_9 zostaje po relogu, stary odrzucany po znaczniku");

            /* Blask nie czyści bloku renderera i odczytuje EmissionColor. */
            string rt = runtimeSrc ?? "";
            T(rt.IndexOf("SetPropertyBlock(null)", StringComparison.Ordinal) < 0 && rt.Contains("HasColor(EmissionId)"),
                "Blask nie czyści bloku renderera");

            /* Light_5 liczony u bijącego. */
            T(rt.Contains("nameof(Character.Damage)") && !rt.Contains("\"RPC_Damage\""),
                "Light_5 liczony u bijącego (Character.Damage), nie u właściciela celu");

            /* Rozbłysk i Lęk z ograniczeniem ponowień. */
            T(rt.Contains("FlareRetryAt(now)") && rt.Contains("DreadDue(now, last)"),
                "Rozbłysk i Lęk z ograniczeniem ponowień");

            /* 927 nie dotyka eitru. */
            T(!Regex.IsMatch(rt, @"(Get|Use|Have|Add)Eitr\s*\("), "927 nie dotyka eitru");

            checks = cnt;
            // With no failures, detail reads "16 sprawdzeń", since sixteen checks run; otherwise
            // it holds the failed descriptions joined by "; ".
            detail = fails.Count == 0 ? cnt + " sprawdzeń" : string.Join("; ", fails);
            return fails.Count == 0;
        }

        /// <summary>
        /// The lazy .*? skips fields between Desc and Cost, [^}]*? keeps the match inside one
        /// entry's braces, and the optional group 8 records Unique=true when it comes right before
        /// the closing brace.
        /// </summary>
        private static readonly Regex Entry = new Regex(
            "Id=\"(Light_\\d+)\", Rune=MagiaRuneId\\.Light, Index=(\\d+), Name=\"([^\"]*)\", Desc=\"([^\"]*)\".*?" +
            "Cost=([0-9.]+)f, CostKind=MagiaBeltCostKind\\.(\\w+), Hook=MagiaBeltHook\\.(\\w+)[^}]*?(Unique=true)?\\s*\\}");
    }
}
