/*
 * Packs an item's quality, durability, variant, world level, crafter id, crafter name and custom
 * key/value pairs into one escaped pipe-separated string, and decides whether two wardrobe stacks
 * are the same item by comparing prefab names and those strings. MagiaSzafaItemDataRules holds the
 * encoding, the fingerprint test and a plan that sends overflowing entries to empty cells.
 * MagiaSzafaMergeRules uses the fingerprint test to merge one stack three ways, from a base, a
 * local and a remote copy, by adding the local change in count to the remote count within 0..999.
 * Decoding relies on Encode's escaping: every separator inside a field is backslash-escaped, so
 * the splitters step over escaped characters. Both classes carry a SelfTest that runs worked cases
 * without game objects and names the first failing check in detail.
 */
using System;
using System.Globalization;
using System.Text;
using System.Collections.Generic;

namespace MagiaRuniczna
{
    /// <summary>
    /// 0.4.65 — tożsamość przedmiotu szafy (prefab | payload) i blob danych przedmiotu.
    /// </summary>
    internal static class MagiaSzafaItemDataRules
    {
        /// <summary>
        /// Prefix of the keys built by PayloadKey.
        /// </summary>
        internal const string ZPayload = "mr_sz_p";

        /// <summary>klucz bloba payloadu na zwykłym slocie: mr_sz_p{cell}_{slot}</summary>
        internal static string PayloadKey(int cell, int slot)
        {
            // The cell goes through MagiaSzafaRules.ClampIndex with 64 and the slot is appended
            // unchanged after '_'; e.g. cell 3, if ClampIndex leaves it as is, and slot 7 give
            // mr_sz_p3_7.
            return ZPayload + MagiaSzafaRules.ClampIndex(cell, 64) + "_" + slot;
        }

        // ---------- blob ItemData.m_customData + runy m_crafterID* ----------
        internal static string Encode(int quality, float durability, int variant, int worldLevel,
            long crafterId, string crafterName, IDictionary<string, string> custom)
        {
            // Fields are written in fixed order
            // quality|durability|variant|worldLevel|crafterId|crafterName|custom with invariant
            // culture, so the decimal point never depends on the machine locale, and TryDecode
            // reads them back by position; e.g. Encode(1, 100f, 0, 0, 0, "", null) gives
            // 1|100|0|0|0|| with an empty seventh field.
            var sb = new StringBuilder(128);
            sb.Append(quality.ToString(CultureInfo.InvariantCulture)).Append('|');
            // Round-trip format "R" writes enough digits for the float to parse back to the same
            // value.
            sb.Append(durability.ToString("R", CultureInfo.InvariantCulture)).Append('|');
            sb.Append(variant.ToString(CultureInfo.InvariantCulture)).Append('|');
            sb.Append(worldLevel.ToString(CultureInfo.InvariantCulture)).Append('|');
            sb.Append(crafterId.ToString(CultureInfo.InvariantCulture)).Append('|');
            // A null or empty crafter name becomes an empty field; Esc backslash-escapes
            // separators so a '|' in the name cannot shift the later fields.
            sb.Append(Esc(crafterName)).Append('|');
            if (custom != null)
            {
                var first = true;
                // Pairs are written as key=value joined by ';' in the dictionary's enumeration
                // order, so the same pairs in another order give another string, which matters
                // because SameFingerprint compares non-empty payloads exactly.
                foreach (var kv in custom)
                {
                    // Pairs with a null or empty key are dropped; the first flag puts ';' only
                    // between written pairs, so a skipped first key leaves no leading separator.
                    if (string.IsNullOrEmpty(kv.Key))
                    {
                        continue;
                    }
                    if (!first)
                    {
                        sb.Append(';');
                    }
                    first = false;
                    // A null value is written as empty and decodes back as an empty string, not
                    // null.
                    sb.Append(Esc(kv.Key)).Append('=').Append(Esc(kv.Value));
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Returns false only for a null or empty blob or one with fewer than six fields; then the
        /// outputs keep their defaults (quality 1, durability 100, the rest zero or empty) and
        /// custom stays null. A single field that fails to parse falls back to its default while
        /// the method still returns true.
        /// </summary>
        internal static bool TryDecode(string blob, out int quality, out float durability, out int variant,
            out int worldLevel, out long crafterId, out string crafterName, out Dictionary<string, string> custom)
        {
            // Defaults are set first because every return path must assign all out parameters.
            quality = 1; durability = 100f; variant = 0; worldLevel = 0;
            crafterId = 0L; crafterName = ""; custom = null;
            if (string.IsNullOrEmpty(blob))
            {
                return false;
            }

            // Splitting stops at seven parts, so any further unescaped '|' stays inside the custom
            // field.
            var parts = SplitPipe(blob, 7);
            if (parts == null || parts.Length < 6)
            {
                return false;
            }
            if (!int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out quality))
            {
                // TryParse writes 0 when it fails, so the default 1 has to be restored here; the
                // same holds for durability's 100 below.
                quality = 1;
            }
            if (!float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out durability))
            {
                durability = 100f;
            }
            if (!int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out variant))
            {
                variant = 0;
            }
            if (!int.TryParse(parts[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out worldLevel))
            {
                worldLevel = 0;
            }
            if (!long.TryParse(parts[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out crafterId))
            {
                crafterId = 0L;
            }
            // Only the crafter name is unescaped; the numeric fields are parsed as they stand
            // because Encode never escapes numbers.
            crafterName = Unesc(parts[5] ?? "");
            // The dictionary is created even when there is no custom field, so a successful decode
            // never returns a null custom.
            custom = new Dictionary<string, string>();
            if (parts.Length >= 7 && !string.IsNullOrEmpty(parts[6]))
            {
                // Pairs are cut at every unescaped ';' and each pair at its first unescaped '=',
                // so escaped separators stay inside keys and values.
                foreach (var pair in SplitUnescaped(parts[6], ';'))
                {
                    var eq = IndexOfUnescaped(pair, '=');
                    // eq > 0 drops pairs without '=' and pairs whose key would be empty, matching
                    // Encode's skipping of empty keys; e.g. "=x" and "abc" add nothing.
                    if (eq > 0)
                    {
                        // A key that appears again overwrites the earlier value.
                        custom[Unesc(pair.Substring(0, eq))] = Unesc(pair.Substring(eq + 1));
                    }
                }
            }
            return true;
        }

        /// <summary>Ta sama tożsamość stosu (prefab + payload; null payload ≡ "" — legacy).</summary>
        internal static bool SameFingerprint(string prefabA, string payloadA, string prefabB, string payloadB)
        {
            // Prefabs match case-insensitively after NormPrefab strips "(Clone)", so "Wood(Clone)"
            // matches "wood".
            if (!string.Equals(NormPrefab(prefabA), NormPrefab(prefabB), StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            // Payload rules: two empty payloads match; an empty one matches a plain-material one;
            // an empty one never matches a non-plain one; two non-empty payloads must be identical
            // strings, so two plain blobs differing only in their durability text do not match.
            var pa = string.IsNullOrEmpty(payloadA);
            var pb = string.IsNullOrEmpty(payloadB);
            if (pa && pb)
            {
                return true;
            }
            var plainA = IsPlainMaterialPayload(payloadA);
            var plainB = IsPlainMaterialPayload(payloadB);
            if (pa && plainB)
            {
                return true;
            }
            if (pb && plainA)
            {
                return true;
            }
            // At this point exactly one side is empty and the other is not plain.
            if (pa || pb)
            {
                return false;
            }
            // Ordinal comparison, so letter case and the order of custom pairs both count.
            return string.Equals(payloadA, payloadB, StringComparison.Ordinal);
        }

        /// <summary>Brak blobu payloadu, `m_customData` puste, q1/0% bez runy — jak na GridSlot.Initialize.</summary>
        internal static bool IsPlainMaterialPayload(string payload)
        {
            // Plain means quality 1, variant 0, crafter id 0, no crafter name and no custom pair;
            // durability and world level are not checked, so 1|50|0|3|0|| still counts as plain. A
            // non-empty string that fails to decode (fewer than six fields) is not plain.
            if (string.IsNullOrEmpty(payload))
            {
                return true;
            }
            int wq, wv, wl; long wcid; string wcn; Dictionary<string, string> wcm; float wdur;
            if (!TryDecode(payload, out wq, out wdur, out wv, out wl, out wcid, out wcn, out wcm))
            {
                return false;
            }
            if (wq != 1)
            {
                return false;
            }
            if (wv != 0)
            {
                return false;
            }
            if (wcid != 0L)
            {
                return false;
            }
            if (!string.IsNullOrEmpty(wcn))
            {
                return false;
            }
            // Decoded dictionaries never hold empty keys, so any entry at all makes the payload
            // non-plain.
            if (wcm == null || wcm.Count == 0)
            {
                return true;
            }
            foreach (var kv in wcm)
            {
                if (!string.IsNullOrEmpty(kv.Key))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>Kanoniczny plain (jak GridSlot.Initialize dla m_customData.Count==0): Encode(1,100,0,0,0,"",null).</summary>
        internal static string CanonicalPlainPayload()
        {
            // Gives 1|100|0|0|0||, which IsPlainMaterialPayload accepts.
            return Encode(1, 100f, 0, 0, 0L, "", null);
        }

        internal static string NormPrefab(string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                return "";
            }
            // Cuts at the first "(Clone)" anywhere in the name and drops everything after it, so
            // "Sword(Clone)(Clone)" becomes "Sword"; the search is ordinal, so a lower-case
            // "(clone)" is kept.
            var i = s.IndexOf("(Clone)", StringComparison.Ordinal);
            return i < 0 ? s : s.Substring(0, i);
        }

        /// <summary>Migracja overflow: Count>StackSize → pierwsze puste komórki; reszta leftover (<= dump).</summary>
        internal static bool MigrateOverflowPlan(int cellCount, Func<int, int> typeCountOf,
            IList<KeyValuePair<string, int>> overflow, out List<int> targetCells,
            out List<KeyValuePair<string, int>> leftover)
        {
            // Both lists are created before the null check so callers always get non-null outputs;
            // a null overflow counts as a successful empty plan.
            targetCells = new List<int>();
            leftover = new List<KeyValuePair<string, int>>();
            if (overflow == null)
            {
                return true;
            }
            // A cell is empty when typeCountOf returns 0; cells are scanned in ascending order, so
            // overflow goes to the lowest-numbered empty cells.
            var empty = new List<int>();
            for (var c = 0; c < cellCount; c++)
            {
                if (typeCountOf(c) == 0)
                {
                    empty.Add(c);
                }
            }
            // Each overflow entry takes one whole empty cell whatever its amount; targetCells[i]
            // is the cell for overflow[i] while empty cells last, and every later entry goes to
            // leftover in its original order. E.g. 23 entries and 5 empty cells give 5 targets and
            // 18 leftovers.
            var ptr = 0;
            for (var i = 0; i < overflow.Count; i++)
            {
                if (ptr >= empty.Count)
                {
                    leftover.Add(overflow[i]);
                    continue;
                }
                targetCells.Add(empty[ptr]);
                ptr++;
            }
            // True only when every entry found a cell; both lists are filled either way.
            return leftover.Count == 0;
        }

        /// <summary>Bez Unity — blob i fingerprint (czysty string).</summary>
        internal static bool SelfTest(out string detail)
        {
            // Checks run in order and stop at the first failure, whose name goes into detail; on
            // success detail stays empty.
            detail = "";
            var custom = new Dictionary<string, string> { { "mr_rune", "10" }, { "mr_charge", "40.5" }, { "name", "Słonko" } };
            var encoded = Encode(4, 88.5f, 2, 1, 99L, "Tester", custom);
            int q; float d; int v, wl; long cid; string cn; Dictionary<string, string> out2;
            if (!TryDecode(encoded, out q, out d, out v, out wl, out cid, out cn, out out2))
            {
                detail = "decode";
                return false;
            }
            // Durability is compared within 0.01 rather than exactly.
            if (q != 4 || Math.Abs(d - 88.5f) > 0.01f || v != 2 || wl != 1 || cid != 99L || cn != "Tester")
            {
                detail = "fields";
                return false;
            }
            if (out2 == null || out2["mr_rune"] != "10" || out2["mr_charge"] != "40.5" || out2["name"] != "Słonko")
            {
                detail = "custom";
                return false;
            }
            if (!SameFingerprint("Amulet", encoded, "Amulet", encoded))
            {
                detail = "same";
                return false;
            }
            // A fully enchanted payload must not match an empty one, because it is not plain.
            if (SameFingerprint("Amulet", encoded, "Amulet", ""))
            {
                detail = "legacy≠full enchanted";
                return false;
            }
            // Quality 3 against 4 changes the first field, so the exact payload comparison must
            // fail.
            if (SameFingerprint("Amulet", encoded, "Amulet", Encode(3, 88.5f, 2, 1, 99L, "Tester", custom)))
            {
                detail = "diff quality";
                return false;
            }

            // T2: plainMaterial payload + null payload — ten sam prefab = jeden stack (rozbicie w jednym slocie).
            var plainWood = Encode(1, 100f, 0, 0, 0L, "", null);
            if (!IsPlainMaterialPayload(plainWood) || !IsPlainMaterialPayload(null))
            {
                detail = "plain wood";
                return false;
            }
            if (!SameFingerprint("Wood", plainWood, "Wood", null))
            {
                detail = "T2 null≡plain";
                return false;
            }
            if (!SameFingerprint("Wood", null, "Wood", plainWood))
            {
                detail = "T2 null≡plain b";
                return false;
            }
            if (SameFingerprint("Wood", plainWood, "Wood", encoded))
            {
                detail = "wood≠amulet payload";
                return false;
            }
            // Null and empty payloads are both treated as empty and must match.
            if (!SameFingerprint("Wood", null, "Wood", ""))
            {
                detail = "T1 legacy";
                return false;
            }

            // Overflow migracja: 23 wpisy, 20 komórek (15 zajętych) — 5 do pustych komórek + 18 leftover na dump.
            var ov = new List<KeyValuePair<string, int>>();
            for (var o = 0; o < 23; o++)
            {
                ov.Add(new KeyValuePair<string, int>("Wood", 1));
            }
            // Cells 0 to 14 hold one item each, which leaves cells 15 to 19 empty.
            var counts = new int[20];
            for (var f = 0; f < 15; f++)
            {
                counts[f] = 1;
            }
            List<int> tcells; List<KeyValuePair<string, int>> left;
            // The return value is ignored here; the list sizes are checked instead.
            MigrateOverflowPlan(20, (int ci) => counts[ci], ov, out tcells, out left);
            if (tcells.Count != 5)
            {
                detail = "targets " + tcells.Count;
                return false;
            }
            if (left.Count != 18)
            {
                detail = "leftover " + left.Count + " (must keep 23)";
                return false;
            }
            // Every entry must land in exactly one of the two lists.
            if (tcells.Count + left.Count != 23)
            {
                detail = "23 in ≠ out";
                return false;
            }
            return true;
        }

        /// <summary>
        /// The backslash is doubled first so the backslashes added for '|', ';', '=' and newline
        /// are not doubled again; e.g. a=b|c becomes a\=b\|c. Null gives an empty string.
        /// </summary>
        private static string Esc(string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                return "";
            }
            return s.Replace("\\", "\\\\").Replace("|", "\\|").Replace(";", "\\;")
                .Replace("=", "\\=").Replace("\n", "\\n");
        }

        private static string Unesc(string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                return "";
            }
            var sb = new StringBuilder(s.Length);
            for (var i = 0; i < s.Length; i++)
            {
                // A backslash is dropped and the next character kept literally, except that \n
                // becomes a newline; a lone trailing backslash is kept as it is. E.g. a\=b\\
                // becomes a=b\.
                if (s[i] == '\\' && i + 1 < s.Length)
                {
                    var n = s[++i];
                    sb.Append(n == 'n' ? '\n' : n);
                }
                else
                {
                    sb.Append(s[i]);
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Escape pairs are copied whole, still escaped, so an escaped '|' never splits and Unesc
        /// removes the backslash later. After maxParts - 1 pieces are cut, further '|' stay in the
        /// last piece. The last piece is always added, so "a|" gives two parts, the second empty.
        /// </summary>
        private static string[] SplitPipe(string blob, int maxParts)
        {
            var list = new List<string>(maxParts);
            var cur = new StringBuilder();
            for (var i = 0; i < blob.Length; i++)
            {
                var ch = blob[i];
                if (ch == '\\' && i + 1 < blob.Length)
                {
                    cur.Append(ch);
                    cur.Append(blob[++i]);
                    continue;
                }
                if (ch == '|' && list.Count < maxParts - 1)
                {
                    list.Add(cur.ToString());
                    cur.Length = 0;
                    continue;
                }
                cur.Append(ch);
            }
            list.Add(cur.ToString());
            return list.ToArray();
        }

        /// <summary>
        /// Same escape handling as SplitPipe but with no part limit; an empty string yields one
        /// empty part, and "a;;b" yields an empty middle part, which TryDecode drops because it has
        /// no '='.
        /// </summary>
        private static List<string> SplitUnescaped(string s, char sep)
        {
            var list = new List<string>();
            var cur = new StringBuilder();
            for (var i = 0; i < s.Length; i++)
            {
                if (s[i] == '\\' && i + 1 < s.Length)
                {
                    cur.Append(s[i]);
                    cur.Append(s[++i]);
                    continue;
                }
                if (s[i] == sep)
                {
                    list.Add(cur.ToString());
                    cur.Length = 0;
                    continue;
                }
                cur.Append(s[i]);
            }
            list.Add(cur.ToString());
            return list;
        }

        /// <summary>
        /// The character after each backslash is skipped, so an escaped target is never found;
        /// returns -1 when the character is absent.
        /// </summary>
        private static int IndexOfUnescaped(string s, char c)
        {
            for (var i = 0; i < s.Length; i++)
            {
                if (s[i] == '\\')
                {
                    i++;
                }
                else if (s[i] == c)
                {
                    return i;
                }
            }
            return -1;
        }
    }

    /// <summary>0.4.65 — scalanie delta szafy (trójstronne: base / mine / theirs).</summary>
    internal static class MagiaSzafaMergeRules
    {
        /// <summary>
        /// Larger of the two counts; SelfTest sets it beside ThreeWayCount to show what a max-based
        /// merge would give.
        /// </summary>
        internal static int MergeMaxOld(int mineCount, int theirsCount)
        {
            return mineCount > theirsCount ? mineCount : theirsCount;
        }

        internal static int ThreeWayCount(int baseCount, int mineCount, int theirsCount)
        {
            // Applies the local change since base to the remote count: base 500, mine 550, theirs
            // 300 gives 300 + 50 = 350. The result can be negative or above 999, and Decide clamps
            // it.
            return theirsCount + (mineCount - baseCount);
        }

        /// <summary>
        /// Outcome of Decide; ConflictReturnMine comes with the remote stack as its result.
        /// </summary>
        internal enum Decision
        {
            KeepTheirs,
            UseMine,
            MergedDelta,
            ConflictReturnMine
        }

        /// <summary>
        /// The have flags, not the Stack values, tell whether each copy exists. Order: no user
        /// change keeps theirs; remote unchanged from base takes mine; matching item keys merge
        /// counts; anything else returns theirs as a conflict. overflowAbove999 and deficitBelow0
        /// change only on the merge path and report what the clamp cut off.
        /// </summary>
        internal static Decision Decide(
            MagiaSzafaRules.Stack bas,
            bool haveBase,
            MagiaSzafaRules.Stack mine,
            bool haveMine,
            MagiaSzafaRules.Stack theirs,
            bool haveTheirs,
            bool userChanged,
            out MagiaSzafaRules.Stack result,
            out int overflowAbove999,
            out int deficitBelow0)
        {
            result = default(MagiaSzafaRules.Stack);
            overflowAbove999 = 0;
            deficitBelow0 = 0;

            // Without a local change the remote copy wins, or an empty stack if there is none.
            if (!userChanged)
            {
                result = haveTheirs ? theirs : default(MagiaSzafaRules.Stack);
                return Decision.KeepTheirs;
            }

            // Remote equals base when neither exists, or both exist with the same count and the
            // same key by SameStackKey or by SameFingerprint; the fingerprint test also lets a
            // missing payload equal a plain one.
            var sameAsBase = (!haveTheirs && !haveBase)
                || (haveBase && haveTheirs
                              && MagiaSzafaRules.SameStackKey(theirs, bas.Prefab, bas.Payload ?? "")
                              && theirs.Count == bas.Count)
                || (haveBase && haveTheirs
                    && MagiaSzafaItemDataRules.SameFingerprint(theirs.Prefab, theirs.Payload,
                        bas.Prefab, bas.Payload)
                    && theirs.Count == bas.Count);

            if (sameAsBase)
            {
                // The remote did not move, so the local copy, or its absence, is taken whole.
                result = haveMine ? mine : default(MagiaSzafaRules.Stack);
                return Decision.UseMine;
            }

            // A direct merge needs all three copies, with mine and theirs both matching the base
            // item.
            var mineChanged = haveMine && haveTheirs && haveBase
                              && MagiaSzafaRules.SameStackKey(mine, bas.Prefab, bas.Payload ?? "")
                              && MagiaSzafaRules.SameStackKey(theirs, bas.Prefab, bas.Payload ?? "");
            // No base, but mine and theirs are the same item: a zero-count base built from theirs
            // makes the merge add both counts, e.g. mine 10 and theirs 5 give 15.
            if (!mineChanged && haveMine && haveTheirs && !haveBase
                && MagiaSzafaRules.SameStackKey(mine, theirs.Prefab, theirs.Payload ?? ""))
            {
                mineChanged = true;
                bas = new MagiaSzafaRules.Stack { Prefab = theirs.Prefab, Count = 0, Payload = theirs.Payload };
                haveBase = true;
            }
            // Mine absent while theirs and base are the same item: a zero-count mine makes the
            // merge subtract base, e.g. base 500 and theirs 520 give 20, as SelfTest checks.
            if (!mineChanged && !haveMine && haveTheirs && haveBase
                && MagiaSzafaRules.SameStackKey(theirs, bas.Prefab, bas.Payload ?? ""))
            {
                mineChanged = true;
                mine = new MagiaSzafaRules.Stack { Prefab = theirs.Prefab, Count = 0, Payload = theirs.Payload };
                haveMine = true;
            }

            if (mineChanged)
            {
                // Clamp to 0..999 and report the cut: 1010 gives 999 with overflow 11, and -30
                // gives 0 with deficit 30.
                var merged = ThreeWayCount(bas.Count, mine.Count, theirs.Count);
                if (merged > 999)
                {
                    overflowAbove999 = merged - 999;
                    merged = 999;
                }
                if (merged < 0)
                {
                    deficitBelow0 = -merged;
                    merged = 0;
                }
                // A total of zero or less gives an empty default stack rather than a zero-count
                // one.
                if (merged <= 0)
                {
                    result = default(MagiaSzafaRules.Stack);
                }
                else
                {
                    // Prefab comes from theirs; the payload is the first non-empty of theirs, mine
                    // and base; the count still passes through MagiaSzafaRules.ClampCount.
                    result = new MagiaSzafaRules.Stack
                    {
                        Prefab = theirs.Prefab,
                        Count = MagiaSzafaRules.ClampCount(merged),
                        Payload = !string.IsNullOrEmpty(theirs.Payload)
                            ? theirs.Payload
                            : (!string.IsNullOrEmpty(mine.Payload) ? mine.Payload : bas.Payload)
                    };
                }
                return Decision.MergedDelta;
            }

            // Items differ or a copy is missing in a way no rule covers: the remote stack is
            // returned unchanged, and overflow and deficit stay 0.
            result = haveTheirs ? theirs : default(MagiaSzafaRules.Stack);
            return Decision.ConflictReturnMine;
        }

        /// <summary>
        /// Equal when both are absent, both are present and Empty, or both are present with equal
        /// counts and matching SameFingerprint; an absent stack never equals a present one, even an
        /// Empty one.
        /// </summary>
        internal static bool StackLooksEqual(
            MagiaSzafaRules.Stack a, bool haveA,
            MagiaSzafaRules.Stack b, bool haveB)
        {
            if (!haveA && !haveB)
            {
                return true;
            }
            if (!haveA || !haveB)
            {
                return false;
            }
            if (a.Empty && b.Empty)
            {
                return true;
            }
            if (a.Empty || b.Empty)
            {
                return false;
            }
            if (a.Count != b.Count)
            {
                return false;
            }
            // Counts were checked first, so the fingerprint decides only at equal counts; a null
            // payload equals the canonical plain one.
            return MagiaSzafaItemDataRules.SameFingerprint(a.Prefab, a.Payload, b.Prefab, b.Payload);
        }

        internal static bool SelfTest(out string detail)
        {
            // Each case stops at the first failure with a message in detail; the final detail sums
            // up all passed cases.
            detail = "";
            // Deposit case: base 500, local 550, remote 300; max would keep 550, and three-way
            // gives 350.
            var oldMax = MergeMaxOld(550, 300);
            var threeWay = ThreeWayCount(500, 550, 300);
            if (oldMax != 550)
            {
                detail = "FAIL-old expect max=550 got " + oldMax;
                return false;
            }
            if (threeWay != 350)
            {
                detail = "PASS-new expect 350 got " + threeWay;
                return false;
            }
            // Withdraw case: base 500, local 400, remote 520; max keeps 520, and three-way gives
            // 420.
            var oldMax2 = MergeMaxOld(400, 520);
            var three2 = ThreeWayCount(500, 400, 520);
            if (oldMax2 != 520)
            {
                detail = "FAIL-old withdraw max=520 got " + oldMax2;
                return false;
            }
            if (three2 != 420)
            {
                detail = "PASS-new withdraw 420 got " + three2;
                return false;
            }
            // With the local stack absent, base 500 and remote 520 must merge to a 20-count Wood
            // stack with no overflow or deficit.
            var bas = new MagiaSzafaRules.Stack { Prefab = "Wood", Count = 500 };
            var mine = default(MagiaSzafaRules.Stack);
            var theirs = new MagiaSzafaRules.Stack { Prefab = "Wood", Count = 520 };
            int ov; int df;
            var d = Decide(bas, true, mine, false, theirs, true, true, out MagiaSzafaRules.Stack merged, out ov, out df);
            if (d != Decision.MergedDelta)
            {
                detail = "empty-delta decision " + d;
                return false;
            }
            if (merged.Count != 20 || merged.Prefab != "Wood")
            {
                detail = "empty-delta count " + merged.Count;
                return false;
            }
            if (ov != 0 || df != 0)
            {
                detail = "empty-delta over/def";
                return false;
            }
            var mineDelta = new MagiaSzafaRules.Stack { Prefab = "Wood", Count = 10 };
            var theirsOther = new MagiaSzafaRules.Stack { Prefab = "Stone", Count = 5 };
            // No base, local Wood and remote Stone: different items give the conflict result,
            // which must be the remote Stone stack.
            var d2 = Decide(default(MagiaSzafaRules.Stack), false, mineDelta, true, theirsOther, true, true, out MagiaSzafaRules.Stack m2, out ov, out df);
            if (d2 != Decision.ConflictReturnMine)
            {
                detail = "conflict decision " + d2;
                return false;
            }
            if (m2.Prefab != "Stone" || m2.Count != 5)
            {
                detail = "conflict keep stone";
                return false;
            }
            // The remote equals base at 100, so the local 150 must be taken.
            var basSame = new MagiaSzafaRules.Stack { Prefab = "Wood", Count = 100 };
            var mineUp = new MagiaSzafaRules.Stack { Prefab = "Wood", Count = 150 };
            var theirsSame = new MagiaSzafaRules.Stack { Prefab = "Wood", Count = 100 };
            var d3 = Decide(basSame, true, mineUp, true, theirsSame, true, true, out MagiaSzafaRules.Stack useMine, out df, out ov);
            if (d3 != Decision.UseMine || useMine.Count != 150)
            {
                detail = "use-mine " + d3 + " " + useMine.Count;
                return false;
            }
            // With userChanged false the remote 180 must win even though the local copy equals
            // base.
            var dKeep = Decide(basSame, true, basSame, true, new MagiaSzafaRules.Stack { Prefab = "Wood", Count = 180 }, true, false, out MagiaSzafaRules.Stack k, out df, out ov);
            if (dKeep != Decision.KeepTheirs || k.Count != 180)
            {
                detail = "keep-theirs";
                return false;
            }
            // A null payload and the canonical plain payload must look equal at equal counts and
            // differ once the counts differ.
            var a = new MagiaSzafaRules.Stack { Prefab = "Wood", Count = 50, Payload = null };
            var b = new MagiaSzafaRules.Stack { Prefab = "Wood", Count = 50, Payload = MagiaSzafaItemDataRules.CanonicalPlainPayload() };
            if (!StackLooksEqual(a, true, b, true))
            {
                detail = "looks-equal plain≡null";
                return false;
            }
            b.Count = 51;
            if (StackLooksEqual(a, true, b, true))
            {
                detail = "looks-equal count";
                return false;
            }
            // Base 500, local +50 and remote -200 must give 350 = 500 - 200 + 50.
            var ks = 500;
            var klSub = 200;
            var klAdd = 50;
            var klExpect = ks - klSub + klAdd;
            var klDelta = ThreeWayCount(ks, ks + klAdd, ks - klSub);
            if (klDelta != klExpect)
            {
                detail = "accounting";
                return false;
            }
            // A rune entry with quality 4 and durability 80 must survive encode and decode.
            var rd = new Dictionary<string, string> { ["mr_rune"] = "Fehu" };
            int qd; float dd;
            Dictionary<string, string> outD;
            long cid2; string cn2;
            if (!MagiaSzafaItemDataRules.TryDecode(
                MagiaSzafaItemDataRules.Encode(4, 80f, 0, 0, 0L, "", rd), out qd, out dd, out df, out ov, out cid2, out cn2, out outD))
            {
                detail = "drop payload decode";
                return false;
            }
            if (qd != 4 || Math.Abs(dd - 80f) > 0.01f || outD == null || !outD.ContainsKey("mr_rune")
                || outD["mr_rune"] != "Fehu")
            {
                detail = "drop payload keep rune";
                return false;
            }
            detail = "ok765 merge a=350 b=420 c=20 conflict/useMine/keep looksEqual payload";
            return true;
        }
    }
}
