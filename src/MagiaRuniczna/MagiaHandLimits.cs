/*
 * Holds per-rune circle radius and eitr-pool limits, with a hand-placed and a pillar-placed value
 * for each. A static table of built-in defaults is filled once per rune, and Bind then registers
 * admin-only config entries for each row. Readers such as HandR, Radius, Cap and GeboCap look up
 * the row, read the config value when one is bound, and fall back to the default when it is
 * missing or invalid. Hand values are always clamped to the pillar values. InPillar chooses which
 * set applies to a given zone object.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using UnityEngine;
using Jotunn.Utils;

namespace MagiaRuniczna
{
    public static class MagiaHandLimits
    {
        /// <summary>
        /// One rune's defaults plus its bound config entries. Hand and Pillar hold four radii,
        /// indexed by level 1 to 4. A pool of 0 means the rune has no pool settings.
        /// </summary>
        private sealed class Row
        {
            public MagiaRuneId Id;
            public string Key, Name, HandKey, PillarKey, PillarPoolKey;
            public int[] Hand, Pillar;
            public int HandPool, PillarPool;
            public ConfigEntry<string> HandCfg, PillarCfg;
            public ConfigEntry<int> HandPoolCfg, PillarPoolCfg;
        }

        /// <summary>
        /// Keyed by rune id and filled only by the static constructor. Its 12 rows are what
        /// DefaultsSane expects.
        /// </summary>
        private static readonly Dictionary<MagiaRuneId, Row> s_rows = new Dictionary<MagiaRuneId, Row>();

        internal static ConfigEntry<float> GeboCapacity;

        public const float DefaultGeboCapacity = 400f;

        /// <summary>
        /// Add replaces any earlier row for the same id, so a later call for an id overwrites the
        /// earlier one.
        /// </summary>
        private static void Add(MagiaRuneId id, string key, string name, int[] hand, int[] pillar,
            int handPool = 0, int pillarPool = 0)
        {
            s_rows[id] = new Row
                {
                    Id = id, Key = key, Name = name, Hand = hand, Pillar = pillar,
                    HandPool = handPool, PillarPool = pillarPool
                };
        }

        static MagiaHandLimits()
        {
            Add(MagiaRuneId.Kenaz, "Kenaz", "Kenaz", new[] {4, 5, 6, 7}, new[] {6, 7, 8, 9});
            Add(MagiaRuneId.Tiwaz, "Tiwaz", "Tiwaz", new[] {4, 5, 6, 7}, new[] {6, 7, 8, 9});
            Add(MagiaRuneId.Berkano, "Berkano", "Berkano", new[] {3, 4, 5, 6}, new[] {5, 6, 7, 8});
            Add(MagiaRuneId.Jeran, "Jeran", "Jeran", new[] {3, 4, 5, 7}, new[] {5, 6, 8, 10});
            Add(MagiaRuneId.Fehu, "Fehu", "Fehu", new[] {3, 4, 5, 6}, new[] {5, 6, 7, 8});
            Add(MagiaRuneId.Wunjo, "Wunjo", "Wunjo", new[] {7, 10, 13, 17}, new[] {9, 14, 18, 23});
            Add(MagiaRuneId.Shelter, "Othala", "Othala", new[] {3, 3, 4, 4}, new[] {4, 4, 5, 6});
            Add(MagiaRuneId.Light, "Sowilo", "Sowilo", new[] {5, 7, 8, 10}, new[] {7, 9, 11, 14});
            Add(MagiaRuneId.Laguz, "Laguz", "Laguz", new[] {8, 11, 14, 17}, new[] {12, 16, 20, 23},
                handPool: 200, pillarPool: 250);
            // Key overrides are set after Add because Add builds a fresh Row. Setting them earlier
            // would lose them. A null key makes Bind use the default prefix plus Key.
            s_rows[MagiaRuneId.Laguz].HandKey = "KragZRekiPromienV3Laguz";
            s_rows[MagiaRuneId.Laguz].PillarKey = "SlupPromienV2Laguz";
            Add(MagiaRuneId.Ingwaz, "Ingwaz", "Ingwaz", new[] {7, 12, 17, 24}, new[] {9, 16, 23, 32},
                handPool: 250, pillarPool: 300);
            Add(MagiaRuneId.Dagaz, "Dagaz", "Dagaz", new[] {5, 9, 12, 15}, new[] {7, 12, 16, 21},
                handPool: 200, pillarPool: 200);
            s_rows[MagiaRuneId.Dagaz].PillarPoolKey = "SlupPulaV2Dagaz";
            Add(MagiaRuneId.Gebo, "Gebo", "Gebo", new[] {5, 9, 12, 15}, new[] {7, 12, 16, 21});
        }

        /// <summary>
        /// Writes the four levels in the invariant, comma-separated form that Pick splits and
        /// parses back.
        /// </summary>
        private static string Join(int[] a)
        {
            return string.Join(",", Array.ConvertAll(a, x => x.ToString(CultureInfo.InvariantCulture)));
        }

        /// <summary>
        /// Must run before config values take effect. Until then every Cfg field is null, readers
        /// return the built-in defaults, and the Row*CfgKey helpers return null.
        /// </summary>
        public static void Bind(ConfigFile cfg)
        {
            foreach (Row r in s_rows.Values)
            {
                r.HandCfg = cfg.Bind("0 - Ksiega Run (synchronizowane)", r.HandKey ?? "KragZRekiPromienV2" + r.Key, Join(r.Hand),
                    new ConfigDescription("0.36.107: największy krąg " + r.Name
                                          + " stawiany ręką, w pełnych metrach, poziomy 1,2,3,4.",
                        tags: new ConfigurationManagerAttributes {IsAdminOnly = true}));
                r.PillarCfg = cfg.Bind("0 - Ksiega Run (synchronizowane)", r.PillarKey ?? "SlupPromienV1" + r.Key, Join(r.Pillar),
                    new ConfigDescription("0.36.107: największy krąg " + r.Name
                                          + " w słupie runicznym, w pełnych metrach, poziomy 1,2,3,4.",
                        tags: new ConfigurationManagerAttributes {IsAdminOnly = true}));
                // Only rows with a positive PillarPool get pool entries. For all other rows
                // HandPoolCfg and PillarPoolCfg stay null.
                if (r.PillarPool <= 0) continue;
                r.HandPoolCfg = cfg.Bind("0 - Ksiega Run (synchronizowane)", "KragZRekiPulaV2" + r.Key, r.HandPool,
                    new ConfigDescription("0.36.107: ile eitru mieści krąg " + r.Name + " stawiany ręką.",
                        new AcceptableValueRange<int>(20, 2000),
                        new ConfigurationManagerAttributes {IsAdminOnly = true}));
                r.PillarPoolCfg = cfg.Bind("0 - Ksiega Run (synchronizowane)", r.PillarPoolKey ?? "SlupPulaV1" + r.Key, r.PillarPool,
                    new ConfigDescription("0.36.107: ile eitru mieści krąg " + r.Name + " w słupie runicznym.",
                        new AcceptableValueRange<int>(20, 2000),
                        new ConfigurationManagerAttributes {IsAdminOnly = true}));
            }
            GeboCapacity = cfg.Bind("0 - Ksiega Run (synchronizowane)", "KragZRekiGeboMagazynV1", DefaultGeboCapacity,
                new ConfigDescription(
                    "0.36.106: najwięcej eitru w Gebo postawionym ręką (w słupie pełny magazyn poziomu, do 1000).",
                    new AcceptableValueRange<float>(20f, 2000f),
                    new ConfigurationManagerAttributes {IsAdminOnly = true}));
        }

        /// <summary>
        /// Clamps level to 1 to 4 and uses it as an index into the four-entry list. For example,
        /// "4,5,6,7" at level 3 gives index 2 and returns 6. A level of 0 reads index 0.
        /// </summary>
        private static int Pick(ConfigEntry<string> e, int[] def, int level)
        {
            int i = Mathf.Clamp(level, 1, 4) - 1;
            try
            {
                if (e != null && !string.IsNullOrEmpty(e.Value))
                {
                    string[] p = e.Value.Split(new[] {',', ';', ' '}, StringSplitOptions.RemoveEmptyEntries);
                    // The text must split into exactly four entries, and the chosen entry must be
                    // an integer from 1 to 200. Otherwise the default for that level is used, even
                    // when other entries are valid.
                    if (p.Length == 4 && int.TryParse(p[i], NumberStyles.Integer,
                                                      CultureInfo.InvariantCulture, out int v) && v >= 1 && v <= 200)
                        return v;
                }
            }
            catch (Exception ex)
            {
                MagiaLog.Site("MagiaHandLimits.Pick#1", ex);
            }
            return def[i];
        }

        public static bool Has(MagiaRuneId id)
        {
            return s_rows.ContainsKey(id);
        }
        /// <summary>
        /// Returns a copy so callers cannot change the default table. Returns null for an id that
        /// has no row.
        /// </summary>
        internal static int[] RowHandDefault(MagiaRuneId id)
        {
            return s_rows.TryGetValue(id, out Row r) ? (int[]) r.Hand.Clone() : null;
        }
        internal static int[] RowPillarDefault(MagiaRuneId id)
        {
            return s_rows.TryGetValue(id, out Row r) ? (int[]) r.Pillar.Clone() : null;
        }
        internal static string RowHandCfgKey(MagiaRuneId id)
        {
            return s_rows.TryGetValue(id, out Row r) && r.HandCfg != null ? r.HandCfg.Definition.Key : null;
        }
        internal static string RowPillarCfgKey(MagiaRuneId id)
        {
            return s_rows.TryGetValue(id, out Row r) && r.PillarCfg != null ? r.PillarCfg.Definition.Key : null;
        }

        public static float PillarR(MagiaRuneId id, int level, float fallback)
        {
            return s_rows.TryGetValue(id, out Row r) ? Pick(r.PillarCfg, r.Pillar, level) : fallback;
        }
        /// <summary>
        /// Hand radius is the smaller of the hand and pillar values, so a config that sets the hand
        /// value higher than the pillar value is ignored. Returns 0 for an id that has no row.
        /// </summary>
        public static float HandR(MagiaRuneId id, int level)
        {
            if (!s_rows.TryGetValue(id, out Row r)) return 0f;
            return Mathf.Min(Pick(r.HandCfg, r.Hand, level), Pick(r.PillarCfg, r.Pillar, level));
        }
        /// <summary>
        /// Scales a full-size value by the hand-to-pillar ratio. With Kenaz defaults at level 1
        /// (hand 4, pillar 6) and full = 12, the result is 12 * 4 / 6 = 8. An id with no row gets
        /// full unchanged.
        /// </summary>
        public static float Radius(MagiaRuneId id, int level, float full)
        {
            if (!s_rows.TryGetValue(id, out Row r)) return full;
            float p = Pick(r.PillarCfg, r.Pillar, level);
            return p > 0f ? full * HandR(id, level) / p : full;
        }
        /// <summary>
        /// Only Laguz, Ingwaz and Dagaz have a positive default pool. For the other runes this
        /// returns fallback. Before Bind it returns the default pool.
        /// </summary>
        public static float PillarPool(MagiaRuneId id, float fallback)
        {
            return s_rows.TryGetValue(id, out Row r) && r.PillarPool > 0
                ? (r.PillarPoolCfg != null ? r.PillarPoolCfg.Value : r.PillarPool)
                : fallback;
        }
        /// <summary>
        /// Hand pool is capped by the pillar pool. With Laguz defaults, min(200, 250) gives 200.
        /// </summary>
        public static float HandPool(MagiaRuneId id, float fallback)
        {
            if (!s_rows.TryGetValue(id, out Row r) || r.PillarPool <= 0) return fallback;
            float hp = r.HandPoolCfg != null ? r.HandPoolCfg.Value : r.HandPool;
            return Mathf.Min(hp, PillarPool(id, fallback));
        }
        /// <summary>
        /// True only for a component whose valid ZNetView has a ZDO that CircleLifetime reports as
        /// pillar-anchored. A null component, or any exception, counts as hand-placed.
        /// </summary>
        public static bool InPillar(Component c)
        {
            try
            {
                var nv = c != null ? c.GetComponent<ZNetView>() : null;
                return nv != null && nv.IsValid() && CircleLifetime.IsPillarAnchored(nv.GetZDO());
            }
            catch (Exception ex)
            {
                MagiaLog.Site("MagiaHandLimits.L129", ex);
                return false;
            }
        }
        /// <summary>
        /// Chooses the pillar or hand pool according to where the zone is anchored. Runes without a
        /// pool get fallback either way.
        /// </summary>
        public static float Cap(MagiaRuneId id, Component zone, float fallback)
        {
            return InPillar(zone) ? PillarPool(id, fallback) : HandPool(id, fallback);
        }
        /// <summary>
        /// A pillar Gebo keeps its full capacity. A hand-placed one is capped by GeboHandCap.
        /// </summary>
        public static float GeboCap(float full, Component zone)
        {
            return InPillar(zone) ? full : GeboHandCap(full);
        }

        /// <summary>
        /// Uses the bound GeboCapacity, or 400 before Bind. For example, a full capacity of 1000
        /// placed by hand gives 400.
        /// </summary>
        public static float GeboHandCap(float full)
        {
            return Mathf.Min(full, GeboCapacity != null ? GeboCapacity.Value : DefaultGeboCapacity);
        }
        /// <summary>
        /// Each level must keep hand below pillar, and pillar radii must never shrink from one
        /// level to the next. The first failing row and level go into detail. Passes only when
        /// exactly 12 rows exist.
        /// </summary>
        internal static bool DefaultsSane(out string detail)
        {
            foreach (Row r in s_rows.Values)
            {
                for (int k = 0; k < 4; k++)
                {
                    if (r.Hand[k] < r.Pillar[k] && (k == 0 || r.Pillar[k] >= r.Pillar[k - 1])) continue;
                    detail = r.Name + " poziom " + (k + 1);
                    return false;
                }
            }
            detail = s_rows.Count + " run";
            return s_rows.Count == 12;
        }
    }
}
