/*
 * Picks out the jewel items in an "after" list that are new objects but copy a jewel already
 * present "before", and checks that rule on small string samples. PickNewClones first indexes the
 * old items: every non-null old entry goes into a reference set, and old jewels with an instance
 * id go into an id map. Each new jewel that matches no old entry by sameRef counts as a clone if
 * it shares an old jewel's id. An id-less new jewel counts if fullMatchInclCharge matches an
 * id-less old jewel. SelfTest runs three such cases and a grouping check on strings, reporting the
 * first failure through detail.
 */
using System;
using System.Collections.Generic;

namespace MagiaRuniczna
{
    internal static class MagiaJewelryEsCloneRules
    {
        /// <summary>
        /// Returns the items of after that are clones; after == null gives an empty list and a null
        /// beforeRefs is treated as empty. sameRef is invoked without a null check, so it must be
        /// supplied whenever after holds a jewel. A null isJewel treats every item as a jewel. A
        /// null instanceId treats every id as empty. A null fullMatchInclCharge disables the
        /// id-less path.
        /// </summary>
        internal static List<T> PickNewClones<T>(ICollection<T> beforeRefs, IList<T> after, Func<T, bool> isJewel, Func<T, T, bool> sameRef, Func<T, string> instanceId, Func<T, T, bool> fullMatchInclCharge)
        {
            var clones = new List<T>();
            if (after == null) return clones;
            ICollection<T> before = beforeRefs ?? (ICollection<T>)Array.Empty<T>();
            // known uses T's default equality and holds every non-null old entry, jewels or not,
            // so the sameRef scan below compares against all of them.
            var known = new HashSet<T>();
            var byId = new Dictionary<string, T>(StringComparer.Ordinal);
            foreach (var old in before)
            {
                if (old == null) continue;
                known.Add(old);
                if (isJewel != null && !isJewel(old)) continue;
                string oldId = instanceId != null ? instanceId(old) : null;
                // The first old jewel with a given id is kept and later duplicates are ignored;
                // empty ids are never indexed, so they can only match through the full-match path.
                if (!string.IsNullOrEmpty(oldId) && !byId.ContainsKey(oldId))
                    byId[oldId] = old;
            }
            foreach (var item in after)
            {
                if (item == null) continue;
                if (isJewel != null && !isJewel(item)) continue;
                bool same = false;
                // Any new item that sameRef pairs with an old entry already existed and is never
                // reported, even if its id or charge would otherwise match.
                foreach (var k in known)
                {
                    if (sameRef(k, item)) { same = true; break; }
                }
                if (same) continue;
                string id = instanceId != null ? instanceId(item) : null;
                bool clone = false;
                // A new jewel with a non-empty id that no old jewel carries is not a clone; only a
                // repeated id counts.
                if (!string.IsNullOrEmpty(id) && byId.ContainsKey(id))
                    clone = true;
                else if (string.IsNullOrEmpty(id) && fullMatchInclCharge != null)
                {
                    foreach (var k in known)
                    {
                        if (k == null) continue;
                        if (isJewel != null && !isJewel(k)) continue;
                        // The full-match path compares only against old jewels that also lack an
                        // id, so an id-less copy of an id-bearing jewel is not reported.
                        if (string.IsNullOrEmpty(instanceId != null ? instanceId(k) : null) && fullMatchInclCharge(k, item))
                        {
                            clone = true;
                            break;
                        }
                    }
                }
                if (clone) clones.Add(item);
            }
            return clones;
        }

        internal static bool SelfTest(out string detail)
        {
            // Id takes the text between '#' and '@': "A#id1@10:0" gives from 2 and to 5, so "id1";
            // "B#@5:0" gives from 2 and to 2, so "".
            string Id(string s)
            {
                int from = s.IndexOf('#') + 1;
                int to = s.IndexOf('@');
                if (to <= from) return "";
                return s.Substring(from, to - from);
            }
            bool Full(string first, string second) => first == second;
            string Fp(string s) => s.Length <= 0 ? "" : s.Substring(0, 1);
            Func<string, bool> all = _ => true;
            Func<string, string, bool> sameRef = (first, second) => first == second;

            detail = "";
            var before = new List<string> { "A#id1@10:0", "A#id2@10:0", "A#id3@10:0", "A#id4@10:0", "A#id5@10:1" };
            // Case one: after equals before, so sameRef skips each entry and nothing may be
            // picked.
            var picked = PickNewClones(before, new List<string>(before), all, sameRef, Id, Full);
            if (picked.Count != 0)
            {
                detail = "pre-existing identical must keep all, rem=" + picked.Count;
                return false;
            }
            var withClone = new List<string>(before) { "A#id1@10:1" };
            // Case two: "A#id1@10:1" differs from every old string but its id "id1" is in the map,
            // so it is the one clone.
            picked = PickNewClones(before, withClone, all, sameRef, Id, Full);
            if (picked.Count != 1 || picked[0] != "A#id1@10:1")
            {
                detail = "same-id new object expect 1 clone got " + picked.Count;
                return false;
            }
            var noIdBefore = new List<string> { "B#@5:0" };
            var noIdAfter = new List<string> { "B#@5:0", "B#@5:1" };
            // Case three: both ids are empty, and the comparer drops the text after ':'. "B#@5:1"
            // therefore matches the old "B#@5:0" as "B#@5", while "B#@5:0" itself is skipped as a
            // known entry.
            picked = PickNewClones(noIdBefore, noIdAfter, all, sameRef, Id,
                (first, second) => first.Split(':')[0] == second.Split(':')[0]);
            if (picked.Count != 1 || picked[0] != "B#@5:1")
            {
                detail = "no-id identical expect clone new got n=" + picked.Count;
                return false;
            }
            int wiped = 0;
            var groups = new Dictionary<string, List<string>>();
            // All five samples start with 'A', so Fp puts them in one group. That group holds one
            // marked entry ("A#id5@10:1") and four unmarked ones, so wiped must be 4.
            foreach (var entry in before)
            {
                string fp = Fp(entry);
                if (!groups.ContainsKey(fp)) groups[fp] = new List<string>();
                groups[fp].Add(entry);
            }
            foreach (var group in groups)
            {
                var marked = group.Value.FindAll(IsMarked);
                var rest = group.Value.FindAll(v => !IsMarked(v));
                if (marked.Count > 0 && rest.Count > 0) wiped += rest.Count;
            }
            if (wiped != 4)
            {
                detail = "FAIL-old fingerprint wipe expect 4 got " + wiped;
                return false;
            }
            detail = "ok806 jewelry-ES FAIL-old wipe4 PASS-new keep5 + clone-only-new";
            return true;
        }

        /// <summary>
        /// Marks an entry by its ":1" suffix; in the samples that suffix is the part after the last
        /// ':'.
        /// </summary>
        internal static bool IsMarked(string s)
        {
            return s.EndsWith(":1");
        }
    }
}
