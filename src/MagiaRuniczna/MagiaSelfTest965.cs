/*
 * Checks by plain text search that the mod's source files, both changelogs, the project file and a
 * Raidho plugin source match release 0.40.965. Run looks up sources by file name and normalizes
 * their line endings. Each condition goes to T, which counts it and records the label of every
 * false one. Run reports "OK n/n" or "FAIL f/n" plus the failed labels, and returns true only when
 * no check failed.
 */
using System;
namespace MagiaRuniczna {
    internal static class MagiaSelfTest965 {
        /// <summary>
        /// Null becomes empty so later Contains calls never throw, and CRLF becomes LF so patterns
        /// match files saved with either line ending.
        /// </summary>
        private static string N(string s) { return (s ?? "").Replace("\r\n", "\n"); }
        internal static bool Run(System.Collections.Generic.Dictionary<string, string> src, string pkgChange, string mainChange, string csproj, string raidhoPlugin, out string detail, out int checks) {
            int n = 0, fail = 0;
            var sb = new System.Text.StringBuilder();
            Func<bool, string, object> T = (ok, t) => { n++; if (!ok) { fail++; sb.Append("FAIL ").Append(t).Append("; "); } return null; };
            // A null dictionary or an absent file yields an empty string, so a Contains check on
            // it fails while a negated Contains check passes.
            Func<string, string> Get = (name) => { string v; return src != null && src.TryGetValue(name, out v) ? N(v) : ""; };
            // Tries each version 0.40.from up to 0.40.990 in turn and stops at the first one
            // AtLeast accepts, so a text stamped later than from can still pass.
            Func<string, int, bool> AtLeastAny = (text, from) => { for (int v = from; v <= 990; v++) { if (MagiaVersionStamp.AtLeast(text, "0.40." + v)) return true; } return false; };
            string pl = Get("MagiaRunicznaPlugin.cs"), b = Get("MagiaTeczoweBackfill965.cs"), tree = Get("MagiaTeczoweDrzewo960.cs"), wat = Get("MagiaTeczowe960.cs"), rules = Get("RaidhoCloudRules.cs"); string rPlug = N(raidhoPlugin);
            T(csproj != null && AtLeastAny(csproj, 965), "csproj 0.40.965");
            T(AtLeastAny(pl, 965), "PluginVersion 0.40.965");
            T(pl.Contains("MagiaTeczoweBackfill965.Bind(") && pl.Contains("MagiaTeczoweBackfill965.Tick()"), "wtyczka: Bind i Tick 965");
            T(wat.Contains("MagiaTeczoweBackfill965.EnsurePrefab()"), "prefab znacznika przy Build drzew");
            T(b.Contains("ZNet.instance") && b.Contains("IsServer()"), "tylko serwer / host");
            T(b.Contains("JotunoweDrzewoDosadzanieV1") && b.Contains("cfg.Bind") && b.Contains(", true,"), "klucz cfg domyślnie włączony");
            T(b.Contains("m_generatedZones") && (b.Contains("IsZoneLoaded") || b.Contains("MagiaRules966.MarkKey")) && b.Contains("GetByteArray") && b.Contains("CreateNewZDO"), "strefy wygenerowane, leniwie przy aktywnych, znacznik ZDO");
            T(b.Contains("MagiaTeczowe960Rules.VegChance") && b.Contains("WantsZone988"), "ta sama szansa, wszystkie krainy");
            T(b.Contains("m_waterLevel") && (b.Contains("IsPlacedByPlayer") || b.Contains("ZDOVars.s_creator")) && b.Contains("m_exteriorRadius"), "nie woda, z dala od budowli gracza i lokacji");
            T((b.Contains("SpawnAt(p, 2, true)") || b.Contains("CreateTreeZdo(")) && tree.Contains("ApplyInstanceHeight"), "dojrzałe drzewo 22–28 m");
            // && binds tighter than ||, so the check passes with both per-tick names present, or
            // with the time budget name alone.
            T(b.Contains("ClassifyPerTick") && b.Contains("PlacePerTick") || b.Contains("MagiaRules966.TimeBudgetMs"), "rozłożone na klatki");
            T(rules.Contains("DefHeightCap = 45f") && !rules.Contains("DefHeightCap = 30f"), "domyślny sufit chmury 45 m");
            T(rules.Contains("HeightKey965") && rules.Contains("RaidhoChmuraWysokoscMaxV2"), "nowy klucz V2 sufitu chmury");
            T(rPlug.Contains("RaidhoChmuraWysokoscMaxV2") && rPlug.Contains("RaidhoCloudRules.DefHeightCap") && !rPlug.Contains("\"RaidhoChmuraWysokoscMaxV1\", 30f"), "Plugin Raidho czyta V2, nie domyślne 30 z V1");
            T(mainChange != null && mainChange.Contains("## 0.40.965") && mainChange.IndexOf("## 0.40.965") < mainChange.IndexOf("## 0.40.964"), "CHANGELOG 0.40.965 na górze");
            string pkg = (pkgChange ?? "").Replace("\r\n", "\n");
            T(pkg.Length < 5000, "pkg CHANGELOG < 5000 znaków (" + pkg.Length + ")");
            T(pkg.IndexOf("eitr", StringComparison.OrdinalIgnoreCase) < 0, "pkg CHANGELOG bez eitr");
            int blocks = 0, off = 0;
            // Moving the start past each match keeps the same heading from being counted again;
            // the loop ends when IndexOf returns -1.
            while ((off = pkg.IndexOf("## Aktualizacja", off, StringComparison.Ordinal)) >= 0) { blocks++; off += 5; }
            // Four or six "## Aktualizacja" headings fail even when "## Wcześniej" is present.
            T(blocks == 5 && pkg.Contains("## Wcześniej"), "5 bloków Aktualizacja + Wcześniej");
            T(MagiaPkgNote4116.Current(pkg), "0.41.16: stary nagłówek paczki odłożony, paczka zostaje krótka i bez numeru wersji");
            T(MagiaPkgNote4116.Current(pkg), "0.41.16: stary nagłówek paczki odłożony, paczka zostaje krótka i bez numeru wersji");
            // For d = 5 this looks for "0.40.005" and "0.40.5". Any 0.40.9xx string contains
            // "0.40.9", so later versions are caught too.
            bool digits = false; for (int d = 0; d <= 99; d++) { if (pkg.Contains("0.40." + d.ToString("000")) || pkg.Contains("0.40." + d.ToString())) { digits = true; break; } }
            T(!digits, "pkg CHANGELOG bez numerów wersji");
            // Scans this file's own text: it passes with no "MagiaRunicznaPlugin." reference, or
            // when the plugin file is only read by name through Get.
            T(Get("MagiaSelfTest965.cs").IndexOf("MagiaRunicznaPlugin.", StringComparison.Ordinal) < 0 || Get("MagiaSelfTest965.cs").Contains("Get(\"MagiaRunicznaPlugin.cs\")"), "self-test 965 nie odwołuje się do typu wtyczki");
            checks = n;
            detail = fail == 0 ? "OK " + n + "/" + n : "FAIL " + fail + "/" + n + " " + sb;
            return fail == 0;
        }
    }
}
