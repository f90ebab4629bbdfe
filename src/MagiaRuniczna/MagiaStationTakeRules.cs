/*
 * Keeps a small text map from nonce to base64 data, stored as "nonce=data" pairs joined by ';',
 * and two yes/no rules for the give mark. Put, TryGet and Remove each parse the whole string into
 * a list and act on it; Put and Remove then rebuild the text through Format, which drops the
 * oldest entries beyond the limit. A zero nonce or empty data is never stored or found. SelfTest
 * runs a fixed sequence of puts, gets and a remove and reports the names of the checks that fail.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace MagiaRuniczna
{
    /// <summary>Reguły wydania przedmiotu ze stacji oraz tekstowa mapa nonce → dane base64.</summary>
    internal static class MagiaStationTakeRules
    {
        /// <summary>
        /// Default entry limit; Format trims from the front, so the earliest added entries are
        /// dropped first.
        /// </summary>
        internal const int TakeMapMax = 8;

        /// <summary>Znacznik wydania tylko dla zbudowanego przedmiotu.</summary>
        internal static bool MayMarkGive(bool itemBuilt) => itemBuilt;
        /// <summary>
        /// True only when a mark was set but building the item failed, so the mark has to be taken
        /// back.
        /// </summary>
        internal static bool ShouldUnmarkOnBuildFail(bool marked, bool itemBuilt) => marked && !itemBuilt;

        /// <summary>
        /// Upsert: a known nonce keeps its place and gets the new data, while a new nonce goes to
        /// the end. Example: "11=AA;22=BB" with 11 and "A2" gives "11=A2;22=BB".
        /// </summary>
        internal static string TakeMapPut(string map, long nonce, string b64, int max = TakeMapMax)
        {
            // Bad input returns the map as it was (null becomes ""), without reparsing or trimming
            // it.
            if (nonce == 0L || string.IsNullOrEmpty(b64)) return map ?? "";
            var list = Parse(map);
            for (var i = 0; i < list.Count; i++)
                if (list[i].Nonce == nonce) { list[i].B64 = b64; return Format(list, max); }
            list.Add(new Entry { Nonce = nonce, B64 = b64 });
            return Format(list, max);
        }

        /// <summary>
        /// Gives the data of the first entry with this nonce; false for nonce 0 or when nothing
        /// matches.
        /// </summary>
        internal static bool TakeMapTryGet(string map, long nonce, out string b64)
        {
            b64 = null;
            if (nonce == 0L) return false;
            var list = Parse(map);
            for (var i = 0; i < list.Count; i++)
                if (list[i].Nonce == nonce)
                {
                    b64 = list[i].B64;
                    return !string.IsNullOrEmpty(b64);
                }
            return false;
        }

        internal static string TakeMapRemove(string map, long nonce, int max = TakeMapMax)
        {
            if (nonce == 0L) return map ?? "";
            var list = Parse(map);
            // Walks backwards so RemoveAt does not skip the next item, and removes every entry
            // with this nonce.
            for (var i = list.Count - 1; i >= 0; i--)
                if (list[i].Nonce == nonce) list.RemoveAt(i);
            return Format(list, max);
        }

        /// <summary>Jedno miejsce na nonce: drugie wydanie zastępuje pierwsze.</summary>
        internal static bool SingleSlotLosesPrior(long firstNonce, long secondNonce, long storedNonceAfterSecond) =>
            firstNonce != 0L && secondNonce != 0L && firstNonce != secondNonce && storedNonceAfterSecond == secondNonce;

        /// <summary>
        /// A class rather than a struct, so Put can change B64 through the list element in place.
        /// </summary>
        private sealed class Entry
        {
            public long Nonce;
            public string B64;
        }

        /// <summary>
        /// Parts with no '=', a '=' first, a nonce that is zero or not a number, or empty data are
        /// skipped, so rewriting the map also drops them.
        /// </summary>
        private static List<Entry> Parse(string map)
        {
            var list = new List<Entry>(TakeMapMax);
            if (string.IsNullOrEmpty(map)) return list;
            var parts = map.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            for (var i = 0; i < parts.Length; i++)
            {
                var s = parts[i];
                // Only the first '=' splits, so base64 padding '=' at the end stays in the data.
                var eq = s.IndexOf('=');
                if (eq <= 0) continue;
                if (!long.TryParse(s.Substring(0, eq), out var nonce) || nonce == 0L) continue;
                var b64 = s.Substring(eq + 1);
                if (b64.Length == 0) continue;
                list.Add(new Entry { Nonce = nonce, B64 = b64 });
            }
            return list;
        }

        private static string Format(List<Entry> list, int max)
        {
            if (list.Count == 0) return "";
            while (list.Count > max) list.RemoveAt(0);
            var sb = new StringBuilder(list.Count * 48);
            for (var i = 0; i < list.Count; i++)
            {
                if (i > 0) sb.Append(';');
                sb.Append(list[i].Nonce).Append('=').Append(list[i].B64);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Returns true with "ok" when every check passes; otherwise the failed names, joined by
        /// commas.
        /// </summary>
        internal static bool SelfTest(out string detail)
        {
            var bad = new List<string>();
            void T(bool ok, string n) { if (!ok) bad.Add(n); }

            T(MayMarkGive(true) && !MayMarkGive(false), "mark");
            T(ShouldUnmarkOnBuildFail(true, false) && !ShouldUnmarkOnBuildFail(true, true), "unmark");

            var s = "";
            s = TakeMapPut(s, 11, "AA", 8);
            s = TakeMapPut(s, 22, "BB", 8);
            T(TakeMapTryGet(s, 11, out var a) && a == "AA" && TakeMapTryGet(s, 22, out var b) && b == "BB",
                "map get");
            s = TakeMapPut(s, 11, "A2", 8);
            T(TakeMapTryGet(s, 11, out a) && a == "A2" && TakeMapTryGet(s, 22, out b), "map upsert");
            s = TakeMapRemove(s, 11, 8);
            T(!TakeMapTryGet(s, 11, out a) && TakeMapTryGet(s, 22, out b), "map remove");
            T(SingleSlotLosesPrior(11, 22, 22), "753 single loses");

            detail = bad.Count == 0 ? "ok" : string.Join(", ", bad);
            return bad.Count == 0;
        }
    }
}
