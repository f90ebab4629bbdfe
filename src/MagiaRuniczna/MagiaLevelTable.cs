/*
 * Builds a four-level table for a rune, each row a label plus one display string per level. For
 * merges three sources in order: the numeric config entries of the rune's plugin grouped by level
 * suffix, then values from MrSpec, then fixed or computed rows for a few runes. The result is
 * cached for all runes together for five seconds. Label shortens a config description to a
 * heading, Fmt and GrimuarUI.Num turn values into cell text, and Fixed picks the highest-level
 * cell.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using MagiaRuniczna.Core;
using UnityEngine;

namespace MagiaRuniczna
{
    // Per-rune level table built from the live plugin config, spec and code.
    internal static class MagiaLevelTable
    {
        /// <summary>
        /// Splits a key into prefix, level word and level 1-4. The lazy prefix stops at the first
        /// level word that ends the key, so "PromienStrefyPoziom3" gives "PromienStrefy", "Poziom"
        /// and 3.
        /// </summary>
        private static readonly Regex s_key = new Regex("^(.*?)(Poziom|L|Level)([1-4])$", RegexOptions.Compiled);
        // "1.17.109:", "1.17.107:" and friends are version stamps, not rule text.
        private static readonly Regex s_ver = new Regex("^\\s*\\d+\\.\\d+\\.\\d+[a-z]?\\s*[:–-]\\s*", RegexOptions.Compiled);
        // Level tokens from the config documentation:
        // "na poziomie 2", "(na poziomie {4})", "runa na poziomie 2".
        private static readonly Regex s_lvl = new Regex("\\s*[–-]?\\s*\\(?(runa\\s+)?(na\\s+)?poziom(u|ie)?\\s*\\{?\\d\\}?\\)?", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Shared by all runes; the whole map is dropped at once after five seconds, not entry by
        /// entry.
        /// </summary>
        private static readonly Dictionary<MagiaRuneId, List<Row>> s_cache = new Dictionary<MagiaRuneId, List<Row>>();
        /// <summary>
        /// Starting far in the past makes the first For call clear and restamp the cache.
        /// </summary>
        private static float s_cacheAt = -100f;

        // Label cleanup: sentence end, default-value parenthesis, technical names
        // in parentheses and "L1" level tokens.
        private static readonly Regex s_sentence = new Regex("(?<!\\b(?:maks|Maks|ok|np|min|tzn|m|s))\\.\\s+(?=[A-ZĄĆĘŁŃÓŚŹŻ0-9])",
            RegexOptions.Compiled);
        /// <summary>
        /// Drops a parenthesis containing a mixed-case identifier, i.e. a capital, lowercase
        /// letters, then another capital or digit, as in "(PromienStrefy)".
        /// </summary>
        private static readonly Regex s_tech = new Regex("\\s*\\([^)]*\\b[A-Z][a-z]+[A-Z0-9]\\w*[^)]*\\)",
            RegexOptions.Compiled);
        private static readonly Regex s_dflt = new Regex("\\s*\\(domyślnie[^)]*\\)",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex s_lTok = new Regex("\\s*[–-]?\\s*\\(?\\bL\\d\\b\\)?",
            RegexOptions.Compiled);

        /// <summary>
        /// V holds four cells with index 0 for level 1; SameValues compares all four.
        /// </summary>
        internal sealed class Row { public string Label; public string[] V = new string[4]; }

        // Spec entries per rune: rune id, spec key prefix, label.
        private static readonly string[] s_spec = {
            "Kenaz:kenaz_krag:Krąg", "Kenaz:kenaz_lpm:Pocisk LPM",
            "Thurisaz:thurisaz_sciana:Ściana", "Thurisaz:thurisaz_salwa:Salwa",
            "Tiwaz:tiwaz_krwawienie:Krwawienie", "Naudiz:naudiz:Kradzież życia",
            "Dance:hagalaz_kosc:Kość", "Isaz:isaz_wiazka:Wiązka"
        };

        internal static List<Row> For(MagiaRuneId id)
        {
            // Unscaled time keeps the refresh going while the game's time scale is changed or
            // zero.
            if (Time.unscaledTime - s_cacheAt > 5f) { s_cache.Clear(); s_cacheAt = Time.unscaledTime; }
            List<Row> cached;
            // A cached list is the same object handed to every caller until the next clear.
            if (s_cache.TryGetValue(id, out cached)) return cached;
            List<Row> list = new List<Row>();
            // Each source has its own try, so a failure in one is logged and the rows from the
            // others still appear; the list is cached either way.
            try { FromConfig(id, list); } catch (Exception e) { MagiaLog.Site("MagiaLevelTable.Config", e); }
            try { FromSpec(id, list); } catch (Exception e) { MagiaLog.Site("MagiaLevelTable.Spec", e); }
            try { FromCode(id, list); } catch (Exception e) { MagiaLog.Site("MagiaLevelTable.Code", e); }
            s_cache[id] = list;
            return list;
        }

        internal static BaseUnityPlugin PluginOf(MagiaRuneId id)
        {
            string icon = MagiaRuneDisplay.IconResource(id);
            if (icon == null) return null;
            // The icon resource name without ".icon.png" serves as both namespace and class
            // prefix: "X.icon.png" leads to type "X.XPlugin" in this assembly, whose live instance
            // is then looked up in the scene.
            icon = icon.Replace(".icon.png", "");
            Type t = typeof(MagiaLevelTable).Assembly.GetType(icon + "." + icon + "Plugin");
            return t != null ? UnityEngine.Object.FindObjectOfType(t) as BaseUnityPlugin : null;
        }

        // Config keys Poziom1..4 (and L1..4, Level1..4) of the same rule become one row.
        private static void FromConfig(MagiaRuneId id, List<Row> l)
        {
            BaseUnityPlugin plugin = PluginOf(id);
            if (plugin == null) return;
            Dictionary<string, ConfigEntryBase[]> groups = new Dictionary<string, ConfigEntryBase[]>();
            List<string> order = new List<string>();
            Dictionary<string, int> best = new Dictionary<string, int>();
            // When hand limits exist, the plain radius keys are dropped here and replaced by the
            // two computed rows added at the end.
            bool hand = MagiaHandLimits.Has(id);
            foreach (ConfigDefinition d in plugin.Config.Keys)
            {
                Match m = s_key.Match(d.Key);
                if (!m.Success) continue;
                // Tiwaz bleed keys are left out, matching FromSpec, which also skips the
                // tiwaz_krwawienie entry.
                if (id == MagiaRuneId.Tiwaz && d.Key.IndexOf("Krwawienie", StringComparison.Ordinal) >= 0) continue;
                string pref = m.Groups[1].Value;
                if (hand && s_circleKey.IsMatch(pref)) continue;
                // The highest version suffix wins; older ones are dropped whole.
                Match sv = s_vSuffix.Match(pref);
                // Versions are compared per section and base name. "PromienStrefyV2" counts as
                // base "PromienStrefy" at version 2, and an unsuffixed prefix counts as version 0.
                string base2 = d.Section + "/" + (sv.Success ? pref.Substring(0, sv.Index) + pref.Substring(sv.Index + sv.Length) : pref);
                int ver = sv.Success ? int.Parse(sv.Groups[1].Value) : 0;
                int seen;
                // A lower version seen after a higher one is skipped at once. One seen before it
                // is already grouped, which is why StillBest filters again later.
                if (best.TryGetValue(base2, out seen) && seen > ver) continue;
                best[base2] = ver;
                // Groups keep the level word, so one prefix used with both "L" and "Poziom" keys
                // forms two separate groups.
                string g = d.Section + "/" + pref + m.Groups[2].Value;
                ConfigEntryBase[] arr;
                // order records first-seen group order, so rows follow the order in which the
                // config lists its keys.
                if (!groups.TryGetValue(g, out arr)) { arr = new ConfigEntryBase[4]; groups[g] = arr; order.Add(g); }
                // Level digits 1-4 map to indices 0-3; a second key for the same slot overwrites
                // the first.
                arr[int.Parse(m.Groups[3].Value) - 1] = plugin.Config[d];
            }
            foreach (string g in order)
            {
                ConfigEntryBase[] arr = groups[g];
                // A rule missing any of its four levels produces no row.
                if (Array.IndexOf(arr, null) >= 0) continue;
                // Rows of superseded keys would show settings that no longer drive anything.
                if (!IsNumber(arr[0].BoxedValue) || !StillBest(g, best)) continue;
                // The row's label comes from the level-1 entry's description and key alone.
                Row r = new Row { Label = Label(arr[0].Description?.Description, arr[0].Definition.Key) };
                for (int k = 0; k < 4; k++) r.V[k] = Fmt(arr[k].BoxedValue);
                l.Add(r);
            }
            // Carried hand: the largest circle cast from the hand and the largest
            // one in a pillar, per level.
            if (hand)
            {
                Row r = new Row { Label = "Największy krąg z ręki (m)" };
                Row p = new Row { Label = "Największy krąg w słupie (m)" };
                for (int k = 0; k < 4; k++)
                {
                    r.V[k] = GrimuarUI.Num(MagiaHandLimits.HandR(id, k + 1));
                    p.V[k] = GrimuarUI.Num(MagiaHandLimits.PillarR(id, k + 1, 0f));
                }
                l.Add(r);
                l.Add(p);
            }
        }

        // Version suffix of a key like PromienStrefyV2.
        private static readonly System.Text.RegularExpressions.Regex s_vSuffix =
            new System.Text.RegularExpressions.Regex(@"V(\d+)(?=$|[A-Z])",
                System.Text.RegularExpressions.RegexOptions.Compiled);
        /// <summary>
        /// These are the radius keys replaced by the hand rows. Only these exact prefixes match,
        /// and the two Metry keys match with any version number.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex s_circleKey =
            new System.Text.RegularExpressions.Regex(
                "^(PromienPelnegoLadowania|PromienKreguSpokoju|PromienMax|PromienMetryV\\d+|NajwiekszyPromienMetryV\\d+|PromienStrefy|Promien)$",
                System.Text.RegularExpressions.RegexOptions.Compiled);

        // Whether this row's key carries the highest version seen for its base name.
        private static bool StillBest(string g, Dictionary<string, int> best)
        {
            // g is "Section/Prefix<level word>".
            int slash = g.IndexOf('/');
            string sec = g.Substring(0, slash);
            string pref = g.Substring(slash + 1);
            // Appending "1" lets s_key strip the trailing level word again. For example,
            // "PromienV2Poziom" becomes "PromienV2Poziom1", giving prefix "PromienV2", base
            // "Promien" and version 2.
            System.Text.RegularExpressions.Match lm = s_key.Match(pref + "1");
            string name = lm.Success ? lm.Groups[1].Value : pref;
            System.Text.RegularExpressions.Match v = s_vSuffix.Match(name);
            string base2 = sec + "/" + (v.Success ? name.Substring(0, v.Index) + name.Substring(v.Index + v.Length) : name);
            int ver = v.Success ? int.Parse(v.Groups[1].Value) : 0;
            int found;
            // A base absent from best is kept; otherwise only the group whose version equals the
            // highest one seen survives.
            return !best.TryGetValue(base2, out found) || found == ver;
        }

        /// <summary>
        /// Only the level-1 value's type is tested, so bool or string settings give no config row
        /// even though Fmt can format them.
        /// </summary>
        private static bool IsNumber(object v) { return v is float || v is double || v is int || v is long; }

        private static void FromSpec(MagiaRuneId id, List<Row> l)
        {
            foreach (string s in s_spec)
            {
                // Each entry has the form "RuneId:specPrefix:label". The first part is compared
                // with the enum's name, so it must match a MagiaRuneId name exactly.
                string[] p = s.Split(':');
                if (p[0] != id.ToString() || p[1] == "tiwaz_krwawienie") continue;
                AddSpec(l, p[1] + ".staly", p[2] + ": obrażenia stałe (na s lub na trafienie)", 1f, "");
                AddSpec(l, p[1] + ".pct", p[2] + ": część maks. zdrowia celu", 100f, "%");
            }
        }

        private static void AddSpec(List<Row> l, string key, string label, float mul, string unit)
        {
            if (!MrSpec.Has(key)) return;
            Row r = new Row { Label = label };
            // Missing levels read as 0. The .pct values are scaled by 100 with "%" appended, so
            // 0.05 is formatted from 5.
            for (int i = 0; i < 4; i++) r.V[i] = GrimuarUI.Num(MrSpec.Level(key, i + 1, 0f) * mul) + unit;
            // Duplicates are judged only on the four cell strings, so a spec row equal to any
            // earlier row is dropped whatever its label.
            foreach (Row e in l) if (SameValues(e, r)) return; // already from config
            l.Add(r);
        }

        private static void FromCode(MagiaRuneId id, List<Row> l)
        {
            if (id == MagiaRuneId.Ehwaz)
            {
                l.Add(new Row { Label = "Wiązanie: eitr na sekundę", V = new[] {"15", "20", "25", "30"} });
                l.Add(new Row { Label = "Najwyższe bazowe zdrowie stwora do przejęcia", V = new[] {"100", "300", "1000", "bez limitu"} });
            }
            else if (id == MagiaRuneId.Pertho)
            {
                Row prep = new Row { Label = "Czas przygotowania (s)" };
                Row pct = new Row { Label = "Obrażenia przyjmowane podczas ratunku (%)" };
                for (int i = 0; i < 4; i++)
                {
                    prep.V[i] = GrimuarUI.Num(RuneOfPertho.PerthoState.PrepSeconds(i + 1));
                    // ResistLeft is multiplied by 100 to match the percent label.
                    pct.V[i] = GrimuarUI.Num(RuneOfPertho.PerthoState.ResistLeft(i + 1) * 100f);
                }
                l.Add(prep); l.Add(pct);
            }
        }

        internal static bool SameValues(Row a, Row b)
        {
            // Ordinal string comparison, so "5" and "5.0" count as different.
            for (int i = 0; i < 4; i++) if (a.V[i] != b.V[i]) return false;
            return true;
        }

        // Config descriptions are long and technical; reduce them to the first
        // sentence without version stamps, defaults, technical names and level tokens.
        internal static string Label(string desc, string key)
        {
            // A null description is treated as empty and ends in the key-based fallback below.
            string s = desc ?? "";
            s = s_ver.Replace(s, "");
            // Only the first sentence is kept.
            Match es = s_sentence.Match(s);
            // Keeps the text up to and including the period; the lookbehind prevents cuts after
            // short forms such as "maks." or "np.".
            if (es.Success) s = s.Substring(0, es.Index + 1);
            s = s_dflt.Replace(s, "");
            s = s_tech.Replace(s, "");
            s = s_lTok.Replace(s, "");
            // Level phrases such as "(na poziomie 2)" are removed after the first sentence is
            // chosen, and then trailing punctuation and dashes are trimmed.
            s = s_lvl.Replace(s, "").Trim().TrimEnd('.', ',', ' ', '–', '-', '—');
            s = System.Text.RegularExpressions.Regex.Replace(s, @"\bCooldown\b", "Odnowienie",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // Example: an empty description with key "PromienStrefyPoziom1" gives "Promien
            // Strefy", split where a lowercase letter meets a capital.
            if (s.Length == 0)
            {
                Match k = s_key.Match(key ?? "");
                s = k.Success ? k.Groups[1].Value : (key ?? "");
                s = System.Text.RegularExpressions.Regex.Replace(s, @"(?<=[a-ząćęłńóśźż])(?=[A-ZĄĆĘŁŃÓŚŹŻ])", " ");
            }
            // Only the first character is upper-cased; the rest keeps its case.
            return s.Length > 0 ? char.ToUpper(s[0]) + s.Substring(1) : s;
        }

        internal static string Fmt(object v)
        {
            // Doubles are narrowed to float before formatting. Ints, longs and strings fall
            // through to ToString, and null becomes an empty string.
            if (v is float) return GrimuarUI.Num((float)v);
            if (v is double) return GrimuarUI.Num((float)(double)v);
            if (v is bool) return (bool)v ? "tak" : "nie";
            return v?.ToString() ?? "";
        }

        internal static string Fixed(Row r)
        {
            // The highest level's value, skipping empty cells and dashes.
            if (r == null || r.V == null) return "";
            // Example: cells "1", "2", "–", "" give "2".
            for (int i = r.V.Length - 1; i >= 0; i--)
                if (!string.IsNullOrEmpty(r.V[i]) && r.V[i] != "–") return r.V[i];
            return "";
        }

    }
}
