/*
 * Builds a table of crafting recipes from the game's object database, adds fixed jewelry recipes,
 * and turns a prefab, quality and enchanted flag into a point value through
 * MagiaConverterRecipeValue. Recipes rebuilds its table only when the database instance or its
 * recipe count changes, and each rebuild empties the point cache. PointsFor caches results by
 * prefab, quality and enchant flag. It drops the whole cache whenever the config table object,
 * default, per-essence value or multiplier changes. The first computed value also writes one log
 * line of example values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using BepInEx.Logging;
using UnityEngine;

namespace MagiaRuniczna
{
    internal static class MagiaConverterRecipeGame
    {
        /// <summary>
        /// Cached recipe table, reused only while s_db is still the current database and s_count
        /// matches its recipe count.
        /// </summary>
        private static Dictionary<string, MagiaConverterRecipeValue.Rec> s_recs;
        private static ObjectDB s_db;
        /// <summary>
        /// Config fingerprint last used to fill s_cache; a different stamp clears the cache.
        /// </summary>
        private static string s_stamp;
        private static bool s_logged;
        /// <summary>
        /// Set on the first mismatch between the game's per-level amounts and the local formula, so
        /// that warning is written at most once.
        /// </summary>
        private static bool s_checked;
        private static readonly Dictionary<string, long> s_cache =
            new Dictionary<string, long>(StringComparer.Ordinal);
        /// <summary>
        /// Starts at -1 so the first call never matches a real recipe count and always builds the
        /// table.
        /// </summary>
        private static int s_count = -1;
        /// <summary>
        /// Quality levels 1 to 10 whose ingredient amounts are read from the game.
        /// </summary>
        private const int LevelsTaken = 10;

        private static Dictionary<string, MagiaConverterRecipeValue.Rec> Recipes()
        {
            var o = ObjectDB.instance;
            if (o == null || o.m_recipes == null) return null;
            if (s_recs != null && ReferenceEquals(o, s_db) &&
                o.m_recipes.Count == s_count) return s_recs;
            var recs = new Dictionary<string, MagiaConverterRecipeValue.Rec>(StringComparer.Ordinal);
            var nonDup = new HashSet<string>(StringComparer.Ordinal);
            foreach (var r in o.m_recipes)
            {
                if (r == null || r.m_item == null || r.m_resources == null ||
                    r.m_resources.Length == 0) continue;
                string nm = r.m_item.gameObject.name;
                if (string.IsNullOrEmpty(nm)) continue;
                // For duplicate outputs, the first recipe for a name is kept unless it is disabled
                // and a later enabled one arrives. Once an enabled recipe is stored, later ones
                // for that name are skipped. A disabled recipe is still stored when no entry
                // exists yet.
                if (recs.ContainsKey(nm) && (!r.m_enabled || nonDup.Contains(nm))) continue;
                var rec = new MagiaConverterRecipeValue.Rec
                {
                    Out = Math.Max(1, r.m_amount)
                };
                foreach (var rq in r.m_resources)
                {
                    if (rq == null || rq.m_resItem == null) continue;
                    // Amounts come from the game's own GetAmount for each level, so the table
                    // follows the game even where the local formula differs.
                    var tl = new int[LevelsTaken];
                    for (int q = 1; q <= LevelsTaken; q++)
                        tl[q - 1] =
                            rq.GetAmount(q);
                    rec.Ings.Add(new MagiaConverterRecipeValue.Ing(
                        rq.m_resItem.gameObject.name,
                        rq.m_amount,
                        rq.m_amountPerLevel, rq.m_upgraderResource, tl));
                    // Levels 1 to 6 are compared with the local GameAmount copy; the flag is set
                    // only on a mismatch, so the comparison repeats for each ingredient until one
                    // differs.
                    if (!s_checked)
                    {
                        for (int q = 1; q <= 6; q++)
                        {
                            if (tl[q - 1] != MagiaConverterRecipeValue.GameAmount(
                                    rq.m_amount, rq.m_amountPerLevel,
                                    rq.m_upgraderResource, q))
                            {
                                s_checked = true;
                                MagiaRunicznaPlugin.Log?.LogWarning(
                                    "932 przetwornik: GetAmount gry różni się od kopii (" +
                                    rq.m_resItem.gameObject.name + " q" + q +
                                    ": gra " + tl[q - 1] +
                                    ") – używam wartości gry");
                                break;
                            }
                        }
                    }
                }
                // A recipe is dropped when none of its ingredients has an item.
                if (rec.Ings.Count == 0) continue;
                recs[nm] = rec;
                if (r.m_enabled) nonDup.Add(nm);
            }
            // Jewelry is added after the game recipes and never replaces a name that already came
            // from the database.
            AddJewelry(recs);
            s_recs = recs;
            s_db = o;
            s_count = o.m_recipes.Count;
            // Cached points depend on the recipe table, so every rebuild discards them.
            s_cache.Clear();
            return recs;
        }

        private static void AddJewelry(
            Dictionary<string, MagiaConverterRecipeValue.Rec> d)
        {
            Action<string, List<KeyValuePair<string, int>>> put = (prefab, list) =>
            {
                // Each fixed recipe yields one item and keeps only ingredients with a name and a
                // positive amount; a recipe left with no ingredients is not added.
                if (string.IsNullOrEmpty(prefab) || list == null || list.Count == 0 ||
                    d.ContainsKey(prefab)) return;
                var rc = new MagiaConverterRecipeValue.Rec { Out = 1 };
                foreach (var kv in list)
                    if (!string.IsNullOrEmpty(kv.Key) && kv.Value > 0)
                        rc.Ings.Add(new MagiaConverterRecipeValue.Ing(kv.Key,
                            kv.Value, 0));
                if (rc.Ings.Count > 0) d[prefab] = rc;
            };
            // A throw from any recipe source is logged, and entries added before it stay in the
            // table.
            try
            {
                put("MagiaRuniczna_Amulet", MagiaAmulet.RecipeForKind(0));
                put("MagiaRuniczna_Wisior", MagiaAmulet.PendantRecipe());
                put("MagiaRuniczna_NaszyjnikZelazo", MagiaIronNecklaceRules.Recipe());
                put("MagiaRuniczna_PierscienCzarny", MagiaRingRules.Recipe(4));
                put("MagiaRuniczna_PierscienBraz", MagiaRingRules.Recipe(5));
            }
            catch (Exception ex)
            {
                MagiaLog.Site("MagiaConverterRecipeGame.AddJewelry", ex);
            }
        }

        internal static bool HasRecipe(string prefab)
        {
            // A multiplier of zero or less turns recipe values off entirely.
            if (string.IsNullOrEmpty(prefab) || MagiaConverterConfig.RecipeMult <= 0f)
                return false;
            var recs = Recipes();
            return recs != null && recs.ContainsKey(prefab);
        }

        internal static long PointsFor(string prefab, int quality, bool enchanted)
        {
            if (string.IsNullOrEmpty(prefab)) return 0L;
            quality = MagiaConverterRecipeValue.ValueQualityProposal(quality, null);
            float mult = MagiaConverterConfig.RecipeMult;
            if (mult <= 0f) return 0L;
            var recs = Recipes();
            if (recs == null || !recs.ContainsKey(prefab)) return 0L;
            var table = MagiaConverterConfig.Table;
            int def = MagiaConverterConfig.DefaultPoints;
            int per = MagiaConverterConfig.PerEssence;
            // RuntimeHelpers.GetHashCode gives the table's identity hash, so a new table object
            // changes the stamp while edits inside the same object do not. The multiplier is
            // formatted with the invariant culture.
            string stamp =
                string.Concat(
                    RuntimeHelpers.GetHashCode(table), '|',
                    def, '|', per, '|',
                    mult.ToString(CultureInfo.InvariantCulture));
            if (stamp != s_stamp) { s_cache.Clear(); s_stamp = stamp; }
            // Example: SwordIron, not enchanted, with a normalised quality of 3 gets the key
            // "SwordIron|3|0".
            string key = string.Concat(prefab, '|', quality, '|',
                enchanted ? '1' : '0');
            if (s_cache.TryGetValue(key, out var hit)) return hit;
            long ess;
            // The essence count computed here is not stored; only the point value is cached.
            var v = Compute(recs, table, def, per, mult, prefab, quality,
                enchanted, out ess);
            s_cache[key] = v;
            if (!s_logged)
            {
                s_logged = true;
                LogExamples(recs, table, def, per, mult);
            }
            return v;
        }

        internal static int Direct(Dictionary<string, int> table, int def,
            string n)
        {
            // A table entry wins even for an excluded name. Otherwise excluded names give 0, names
            // starting with Trophy give 250, and all others give the default.
            if (table != null && table.TryGetValue(n, out int v)) return v;
            if (MagiaConverterPoints.NameExcluded(n)) return 0;
            if (n.StartsWith("Trophy", StringComparison.Ordinal)) return 250;
            return def;
        }

        private static long Compute(Dictionary<string, MagiaConverterRecipeValue.Rec> recs,
            Dictionary<string, int> table, int def, int per, float mult,
            string prefab, int quality, bool enchanted, out long ess)
        {
            // Enchanted jewelry that has its own recipe is valued first as unenchanted materials
            // and then passed through JewelEngraved. Every other case hands the enchanted flag
            // straight to Points.
            if (enchanted && MagiaConverterPoints.IsJewelryPrefab(prefab) &&
                recs.ContainsKey(prefab))
            {
                long m0 = MagiaConverterRecipeValue.Points(prefab, quality,
                    p => recs.TryGetValue(p, out var rc) ? rc : null,
                    n => Direct(table, def, n), "MagiaRuniczna_Esencja",
                    per, mult, false, out ess);
                return JewelEngraved(m0, per, ref ess);
            }
            return MagiaConverterRecipeValue.Points(prefab, quality,
                p => recs.TryGetValue(p, out var rc) ? rc : null,
                n => Direct(table, def, n), "MagiaRuniczna_Esencja",
                per, mult, enchanted, out ess);
        }

        private static long JewelEngraved(long materials, int per, ref long ess)
        {
            // The same count of 3 is passed to JewelEngravedPoints and added to the essence total.
            long moulded = MagiaConverterRecipeValue.JewelEngravedPoints(
                materials, 3, per);
            ess += 3L;
            return moulded;
        }

        private static void LogExamples(Dictionary<string, MagiaConverterRecipeValue.Rec> recs,
            Dictionary<string, int> table, int def, int per, float mult)
        {
            try
            {
                var sb = new StringBuilder("932 przetwornik: wartość z przepisu, przepisów ");
                sb.Append(recs.Count).Append(", mnożnik ").Append(mult).Append(" (tenths):");
                // Only prefabs present in the table are logged, each at quality 1, quality 3 and
                // enchanted quality 1.
                foreach (string nm in new[] { "SwordIron",
                    "ArmorIronChest", "Torch", "ArrowWood", "Club",
                    "Hammer", "MagiaRuniczna_NaszyjnikZelazo", "MagiaRuniczna_Amulet", "MagiaRuniczna_PierscienBraz" })
                {
                    if (!recs.ContainsKey(nm)) continue;
                    // The essence shown comes from the quality 1 unenchanted call; the other two
                    // calls write into other, which is never printed.
                    long ess, other;
                    long q1 = Compute(recs, table, def, per, mult, nm, 1, false, out ess);
                    long q3 = Compute(recs, table, def, per, mult, nm, 3, false, out other);
                    long qE = Compute(recs, table, def, per, mult, nm, 1, true, out other);
                    sb.Append(' ').Append(nm).Append(" q1=").Append(q1).Append(" q3=").Append(q3)
                        .Append(" zakl.q1=").Append(qE)
                        .Append(ess > 0 ? " (Esencja " + ess + ")" : "").Append(';');
                }
                MagiaRunicznaPlugin.Log?.LogInfo(sb.ToString());
            }
            catch (Exception ex)
            {
                MagiaLog.Site("MagiaConverterRecipeGame.Log", ex);
            }
        }
    }
}
