/*
 * Chooses which duplicated jewelry items to remove. ExcessOrDropFreshClone drops the kept item
 * itself when another worn jewel carries the same instance id, and otherwise falls back to
 * MagiaJewelryRules.ExcessToRemove. DedupeEsRestoredClones groups jewels by stable fingerprint
 * and, where both slot-marked and unmarked copies exist, removes the unmarked ones. The two
 * self-tests run these helpers on small pipe-, hash- and at-delimited strings.
 */
using System;
using System.Collections.Generic;

namespace MagiaRuniczna;

internal static class MagiaJewelryCloneRules
{
    /// <summary>
    /// When another distinct worn jewel shares keep's non-empty instance id and passes fullMatch,
    /// when one is given, the result is keep alone; otherwise the excess is chosen by the regular
    /// ordering.
    /// </summary>
    internal static List<T> ExcessOrDropFreshClone<T>(
        IEnumerable<T> items,
        T keep,
        Func<T, bool> isJewel,
        Func<T, bool> isWorn,
        Func<T, long> ord,
        Func<T, T, bool> same,
        Func<T, string> instanceId,
        Func<T, T, bool> fullMatch)
    {
        var remove = new List<T>();
        if (keep == null || items == null) return remove;
        string ki = instanceId != null ? instanceId(keep) : null;
        // A non-empty id implies instanceId is non-null, so calling it in the loop is sound.
        if (!string.IsNullOrEmpty(ki))
        {
            foreach (T c in items)
            {
                if (c == null || same(c, keep)) continue;
                if (!isJewel(c) || !isWorn(c)) continue;
                if (instanceId(c) != ki) continue;
                if (fullMatch != null && !fullMatch(c, keep)) continue;
                remove.Add(keep);
                return remove;
            }
        }
        return MagiaJewelryRules.ExcessToRemove(items, keep, isJewel, isWorn, ord, same);
    }

    internal static bool SelfTest(out string detail)
    {
        // Test strings look like Letter#id@ord:state: Id takes the text between # and @, Ord
        // parses the text between @ and :, and Full compares first letters.
        string Id(string s)
        {
            int a = s.IndexOf('#') + 1;
            int b = s.IndexOf('@');
            return b <= a ? "" : s.Substring(a, b - a);
        }
        long Ord(string s)
        {
            int a = s.IndexOf('@') + 1;
            int b = s.IndexOf(':');
            return long.Parse(s.Substring(a, b - a));
        }
        bool Worn(string s) => s.EndsWith(":worn");
        bool Full(string a, string b) => a.Length > 0 && b.Length > 0 && a[0] == b[0];
        detail = "";

        var three = new List<string> { "M#id1@10:worn", "M#id1@99:worn", "X#id2@20:worn" };
        string keepNew = "M#id1@99:worn";
        // keepNew shares id1 and the letter M with the item at ord 10, so the clone check returns
        // keepNew itself.
        var drop = ExcessOrDropFreshClone(three, keepNew, _ => true, Worn, Ord,
            (a, b) => a == b, Id, Full);
        if (drop.Count != 1 || drop[0] != keepNew)
        { detail = "drop fresh clone got " + drop.Count; return false; }

        // The plain excess rule run on the same list must pick something other than keepNew.
        var old = MagiaJewelryRules.ExcessToRemove(
            three,
            keepNew,
            _ => true,
            Worn,
            Ord,
            (a, b) => a == b);
        if (old.Count < 1 || old[0] == keepNew)
        {
            detail = "FAIL-old should drop oldest not keep";
            return false;
        }

        // All ids differ here, so the call falls through to the excess rule, which must return the
        // lowest ord, "A#a@1:worn".
        var normal = ExcessOrDropFreshClone(
            new List<string> { "A#a@1:worn", "B#b@2:worn", "C#c@3:worn" },
            "C#c@3:worn",
            _ => true,
            Worn,
            Ord,
            (a, b) => a == b,
            Id,
            Full);
        if (normal.Count != 1 || normal[0] != "A#a@1:worn")
        { detail = "normal excess oldest"; return false; }
        detail = "ok770 jewelry drop fresh ExtraSlots clone FAIL-old oldest PASS-new keep";
        return true;
    }

    /// <summary>
    /// Fingerprint buckets keep item indices in list order; items that are null or not jewels, and
    /// items with an empty fingerprint, stay out of every bucket.
    /// </summary>
    internal static List<T> DedupeEsRestoredClones<T>(
        IList<T> items,
        Func<T, bool> isJewel,
        Func<T, T, bool> same,
        Func<T, string> stableFp,
        Func<T, bool> hasEsSlot,
        Func<T, bool> isWorn)
    {
        var remove = new List<T>();
        if (items == null || stableFp == null || hasEsSlot == null) return remove;
        var buckets = new Dictionary<string, List<int>>(StringComparer.Ordinal);
        for (int i = 0; i < items.Count; i++)
        {
            T c = items[i];
            if (c == null || isJewel == null || !isJewel(c)) continue;
            string fp = stableFp(c);
            if (string.IsNullOrEmpty(fp)) continue;
            if (!buckets.TryGetValue(fp, out var list))
            {
                list = new List<int>();
                buckets[fp] = list;
            }
            list.Add(i);
        }

        foreach (var kv in buckets)
        {
            var indices = kv.Value;
            if (indices.Count < 2) continue;
            var fresh = new List<int>();
            var live = new List<int>();
            foreach (int idx in indices)
            {
                if (hasEsSlot(items[idx])) fresh.Add(idx);
                else live.Add(idx);
            }

            // Only a mixed bucket is pruned; a bucket where every copy has the slot mark, or none
            // has it, is left whole.
            if (fresh.Count == 0 || live.Count == 0) continue;
            // The first worn marked copy becomes the survivor, or the first marked copy when none
            // is worn or isWorn is null.
            int keep = fresh[0];
            foreach (int idx in fresh)
            {
                bool keepWorn = isWorn != null && isWorn(items[keep]);
                bool thisWorn = isWorn != null && isWorn(items[idx]);
                if (thisWorn && !keepWorn)
                    keep = idx;
            }

            // Every unmarked copy except one that same matches to the survivor is removed; surplus
            // marked copies are kept.
            foreach (int idx in live)
            {
                if (same != null && same(items[idx], items[keep]))
                    continue;
                remove.Add(items[idx]);
            }
        }

        return remove;
    }

    internal static bool SelfTest805(out string detail)
    {
        // Fields are separated by '|': index 4 is the slot id, 5 the slot flag and 6 the worn
        // flag; bgc takes fields 0 to 2 as the fingerprint.
        string SlotId(string s)
        {
            string[] p = s.Split('|');
            return p[4];
        }
        bool Es(string s) => s.Split('|')[5] == "1";
        bool Worn(string s) => s.Split('|')[6] == "1";
        detail = "";

        var vanillaClone = new List<string>
        {
            "Amulet|Ragnvi|Eihwaz|70.9|guidAAAA|0|1",
            "Amulet|Ragnvi|Eihwaz|65.0|guidBBBB|1|1",
        };
        // The slot ids differ, so DedupeClones must remove nothing even though the first three
        // fields match.
        var w = MagiaJewelryRules.DedupeClones(
            vanillaClone,
            _ => true,
            SlotId,
            Worn,
            (a, b) => a == b,
            (a, b) => bgc(a) == bgc(b) && a.Split('|')[3] == b.Split('|')[3]);
        if (w.Count != 0)
        {
            detail = "FAIL-old expect 0 removals on different ids, got " + w.Count;
            return false;
        }

        // Both entries share the fingerprint and only the second has the slot flag, so the first,
        // unmarked entry must be the single removal.
        var es = DedupeEsRestoredClones(
            vanillaClone,
            _ => true,
            (a, b) => a == b,
            bgc,
            Es,
            Worn);
        if (es.Count != 1 || es[0] != vanillaClone[0])
        {
            detail = "PASS-new expect remove live(no ES) keep clone(ES) got n=" + es.Count +
                     (es.Count > 0 ? " " + es[0] : "");
            return false;
        }

        var distinctRunes = new List<string>
        {
            "Amulet|Ragnvi|Eihwaz|10|id1|0|1",
            "Amulet|Ragnvi|Mannaz|10|id2|1|1",
        };
        // Field 2 differs, so the entries land in separate buckets and nothing is removed.
        es = DedupeEsRestoredClones(
            distinctRunes,
            _ => true,
            (a, b) => a == b,
            bgc,
            Es,
            Worn);
        if (es.Count != 0)
        {
            detail = "distinct runes must keep both";
            return false;
        }

        var noEsSecond = new List<string>
        {
            "Amulet|Ragnvi|Eihwaz|10|id1|0|1",
            "Amulet|Ragnvi|Eihwaz|20|id2|0|0",
        };
        // Neither entry has the slot flag, so the bucket has no marked copy and stays intact.
        es = DedupeEsRestoredClones(
            noEsSecond,
            _ => true,
            (a, b) => a == b,
            bgc,
            Es,
            Worn);
        if (es.Count != 0)
        {
            detail = "no ES signal must not delete legitimate pair";
            return false;
        }

        detail = "ok805 FAIL-old id/charge miss PASS-new ES-slot fingerprint dedupe preserves distinct";
        return true;
    }

    /// <summary>
    /// Needs at least three '|' fields, or indexing past the array throws.
    /// </summary>
    internal static string bgc(string s)
    {
        string[] p = s.Split('|');
        return p[0] + "|" + p[1] + "|" + p[2];
    }
}

internal static class MagiaJewelryCloneMerge818
{
    /// <summary>
    /// Takes the doomed charge only when it beats the survivor by more than 0.01: 65.0 against 70.9
    /// gives 70.9, while 70.0 against 70.005 stays 70.0.
    /// </summary>
    internal static float MergedCharge_OLD(float survivor, float doomed)
    {
        return doomed > survivor + 0.01f ? doomed : survivor;
    }

    /// <summary>
    /// Keeps the lower of the two charges, so 65.0 against 70.9 gives 65.0.
    /// </summary>
    internal static float MergedCharge(float survivor, float doomed)
    {
        return Math.Min(survivor, doomed);
    }
}
