/*
 * Runs the world-facing part of a fire spell cast from a sphere around a center point: it hits
 * monster spawners each tick, catalogs trees, logs, stumps, bushes and young trees into a queue of
 * jobs, fells them over later steps, cooks raw meat lying on the ground, and writes a one-line
 * report. A Cast object carries all per-cast state between calls; ScanTrees should run before
 * FellStep, because FellStep only works through the jobs that the scans queued. Every physics
 * query writes into one static collider buffer and lazily computes one static layer mask.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace MagiaRuniczna
{
    internal static class MagiaPozogaWorld
    {
        /// <summary>
        /// Per-cast state shared by Tick, ScanTrees, RescanLogs, FellStep and TreeSummary. The
        /// seven-slot arrays are indexed by (int)WorldKind, and the summary reads slot 3 as logs, 4
        /// as stumps, 5 as bushes and 6 as young trees.
        /// </summary>
        internal sealed class Cast
        {
            public int TreeHits;
            public int SpawnerHits;
            public int Meat;
            public int Buffer;
            public bool Scanned;
            public int TreesFound;
            public int TreesTooHard;
            public int TreesFelled;
            public int TreesSkippedCap;
            public float FelledSum;
            public float FelledMax;
            public int SmallSkippedCap;
            public int Rescans;
            public int RescanNew;
            /// <summary>
            /// Instance-id sets handed to MagiaPozoga.Admit together with a cap. Small also
            /// receives the ids of small objects that were too hard for the tier, so a later rescan
            /// never counts or queues them again.
            /// </summary>
            public readonly HashSet<int> Trees = new HashSet<int>();
            public readonly HashSet<int> Spawners = new HashSet<int>();
            /// <summary>
            /// Only ScanCore appends to this list and nothing removes from it, so RescanLogs can
            /// measure what it added from the change in Count. FelledAt marks a job as finished
            /// instead of removing it.
            /// </summary>
            public readonly List<TreeJob> Jobs = new List<TreeJob>(64);
            public readonly HashSet<int> Small = new HashSet<int>();
            public readonly int[] Found = new int[7];
            public readonly int[] TooHard = new int[7];
            public readonly int[] Felled = new int[7];
            public readonly int[] Blows = new int[7];
            /// <summary>
            /// Only the first scan adds prefab names of plain Destructibles that classify as None.
            /// The dictionary holds at most 24 distinct names.
            /// </summary>
            public readonly Dictionary<string, int> SkippedNames =
                new Dictionary<string, int>();
        }

        private const int BufSize = 4096;
        /// <summary>
        /// Tick, ScanCore and CookMeat all overwrite this buffer, so its contents are valid only
        /// until the next query. When an overlap returns 4096 hits the result may be truncated, and
        /// Cast.Buffer counts those times.
        /// </summary>
        private static readonly Collider[] s_buf = new Collider[BufSize];
        private static readonly List<Cand> s_cands = new List<Cand>(128);
        private static readonly HashSet<int> s_seen = new HashSet<int>();
        /// <summary>
        /// A value of zero means the mask has not been built yet. The first Tick or scan fills it
        /// in.
        /// </summary>
        private static int s_mask;

        private static int Mask()
        {
            return LayerMask.GetMask("Default", "static_solid", "Default_small",
                "piece_nonsolid", "character", "character_net", "character_noenv",
                "hitbox");
        }

        private static string PrefabName(Component c)
        {
            try { return c != null ? Utils.GetPrefabName(c.gameObject) : ""; }
            catch (Exception ex) { MagiaLog.Site("MagiaPozogaWorld.PrefabName", ex); return ""; }
        }

        /// <summary>
        /// Classifies the object that owns a collider. The carrier is the TreeBase if there is one,
        /// otherwise the Destructible, otherwise the TreeLog. A spawner targets its Destructible,
        /// and every other accepted kind targets the carrier. skipped is set only for a None result
        /// on a Destructible that has no WearNTear, Piece or Plant above it.
        /// </summary>
        private static MagiaPozoga.WorldKind KindOf(Collider col, out Component target,
            out Destructible skipped)
        {
            target = null;
            skipped = null;
            var tree = col.GetComponentInParent<TreeBase>();
            var log = col.GetComponentInParent<TreeLog>();
            var des = col.GetComponentInParent<Destructible>();
            if (tree == null && log == null && des == null)
            {
                return MagiaPozoga.WorldKind.None;
            }
            bool wear = col.GetComponentInParent<WearNTear>() != null;
            bool built = col.GetComponentInParent<Piece>() != null ||
                         col.GetComponentInParent<Plant>() != null;
            // Example: a collider under both a Destructible and a TreeLog (with no TreeBase) is
            // classified by the Destructible's prefab name.
            Component carrier = tree != null ? (Component)tree : (Component)des ?? log;
            bool spawner = des != null && MagiaWorldHit.IsSpawner(des);
            bool stumpTree = des != null && des.GetDestructibleType() == DestructibleType.Tree;
            string prefab = PrefabName(carrier);
            // gate is true only when PickHitType finds a non-negative hit type in the
            // Destructible's own damage modifiers.
            bool gate = des != null && HitTypeOf(des) >= 0;
            var kind = MagiaPozoga.ClassifyPrefab(prefab, wear, built,
                tree != null, log != null, des != null, stumpTree, spawner, gate);
            if (kind != MagiaPozoga.WorldKind.None)
            {
                target = kind == MagiaPozoga.WorldKind.Spawner ? (Component)des : carrier;
            }
            else if (des != null && !wear && !built)
            {
                skipped = des;
            }
            return kind;
        }

        /// <summary>
        /// Spawner pass for one tick. It gathers colliders in the full radius, keeps each spawner
        /// once, drops those that WorldReached rejects for this tick and wave, sorts the rest
        /// nearest first, and damages those that Admit lets through with a cap of 12. When nests is
        /// false the whole pass is skipped.
        /// </summary>
        internal static void Tick(Cast st, Player p, int tick, Vector3 center,
            float full, float wave, float secs, float perSecond, int tier, bool nests)
        {
            if (st == null || p == null || !nests)
            {
                return;
            }
            if (s_mask == 0) { s_mask = Mask(); }
            int n = Physics.OverlapSphereNonAlloc(center, full, s_buf, s_mask,
                QueryTriggerInteraction.Ignore);
            if (n >= BufSize) { st.Buffer++; }
            s_cands.Clear();
            s_seen.Clear();
            for (int i = 0; i < n; i++)
            {
                Collider col = s_buf[i];
                if (col == null) { continue; }
                Component c;
                Destructible sk;
                if (KindOf(col, out c, out sk) != MagiaPozoga.WorldKind.Spawner ||
                    c == null)
                {
                    continue;
                }
                int id = c.GetInstanceID();
                // One object often owns several colliders, and the instance id turns them into a
                // single candidate.
                if (!s_seen.Add(id)) { continue; }
                IDestructible d = c as IDestructible;
                if (d == null) { continue; }
                float dist = Vector3.Distance(center, c.transform.position);
                if (!MagiaPozoga.WorldReached(dist, full, tick, wave, secs)) { continue; }
                s_cands.Add(new Cand { C = c, D = d, Dist = dist,
                    Pt = col.bounds.ClosestPoint(center), Spawner = true, Id = id });
            }
            // Sorting by distance first means that any spawners Admit refuses are the farther
            // ones.
            s_cands.Sort(delegate(Cand a, Cand b) { return a.Dist.CompareTo(b.Dist); });
            float per = MagiaPozoga.WorldTick(perSecond);
            for (int i = 0; i < s_cands.Count; i++)
            {
                Cand cand = s_cands[i];
                if (!MagiaPozoga.Admit(st.Spawners, cand.Id, 12)) { continue; }
                try
                {
                    Vector3 dir = cand.C.transform.position - center;
                    // Zeroing y keeps the push direction horizontal, whatever the height
                    // difference.
                    dir.y = 0f;
                    cand.D.Damage(MagiaWorldHit.BuildSpawner(
                        (Destructible)cand.C, per, tier, cand.Pt, dir, p));
                    st.SpawnerHits++;
                }
                catch (Exception ex) { MagiaLog.Site("MagiaPozogaWorld.Tick#hit", ex); }
            }
        }

        // Skan listuje drzewa raz i jedzie przez nie w kolejce, nie na
        // strzał. Listujemy Destructible i odsiewamy ręcznie, nie po
        // komponencie pośrednim.
        internal static void ScanTrees(Cast st, Vector3 center, float full, int tier,
            int maxTrees, int maxSmall = 200, bool trees = true, bool logs = true,
            bool stumps = true, bool bushes = true, bool young = true)
        {
            // The Scanned flag makes the full scan one-shot for each Cast. Objects that appear
            // later can only be added through RescanLogs.
            if (st == null || st.Scanned)
            {
                return;
            }
            st.Scanned = true;
            ScanCore(st, center, full, tier, maxTrees, maxSmall,
                trees, logs, stumps, bushes, young, false);
        }

        // Domiatanie kłód: ponowny skan samych kłód, które pojawiły się po
        // pierwszym skanie.
        internal static int RescanLogs(Cast st, Vector3 center, float full, int tier,
            int maxSmall)
        {
            if (st == null) { return 0; }
            int before = st.Jobs.Count;
            st.Rescans++;
            // Only logs are wanted and maxTrees is 0. The rescan flag keeps SkippedNames from
            // being touched again.
            ScanCore(st, center, full, tier, 0, maxSmall,
                false, true, false, false, false, true);
            // Jobs only grows inside ScanCore, so this difference is the number of logs admitted
            // by this call.
            int added = st.Jobs.Count - before;
            st.RescanNew += added;
            return added;
        }

        /// <summary>
        /// Collects matching objects in the sphere, counts found and too-hard ones per kind, then
        /// sorts the accepted ones by distance and passes each through Admit with the tree cap or
        /// the small cap before appending it to Jobs.
        /// </summary>
        private static void ScanCore(Cast st, Vector3 center, float full, int tier,
            int maxTrees, int maxSmall, bool wantTree, bool wantLog, bool wantStump,
            bool wantBush, bool wantYoung, bool rescan)
        {
            if (s_mask == 0) { s_mask = Mask(); }
            int n = Physics.OverlapSphereNonAlloc(center, full, s_buf, s_mask,
                QueryTriggerInteraction.Ignore);
            if (n >= BufSize) { st.Buffer++; }
            var found = new List<TreeJob>(64);
            // For this call only, the set holds the ids of both skipped Destructibles and
            // candidates, so each object is handled once however many colliders it has.
            s_seen.Clear();
            for (int i = 0; i < n; i++)
            {
                Collider col = s_buf[i];
                if (col == null) { continue; }
                Component c;
                Destructible skip;
                var kind = KindOf(col, out c, out skip);
                if (kind == MagiaPozoga.WorldKind.None)
                {
                    // Przy domiataniu pominięte nie wracają do osobnej listy.
                    if (!rescan && skip != null && s_seen.Add(skip.GetInstanceID()))
                    {
                        string nm = PrefabName(skip);
                        if (st.SkippedNames.ContainsKey(nm))
                        {
                            st.SkippedNames[nm]++;
                        }
                        else if (st.SkippedNames.Count < 24)
                        {
                            st.SkippedNames[nm] = 1;
                        }
                    }
                    continue;
                }
                if (c == null) { continue; }
                bool want;
                switch (kind)
                {
                    case MagiaPozoga.WorldKind.Bush: want = wantBush; break;
                    case MagiaPozoga.WorldKind.Young: want = wantYoung; break;
                    case MagiaPozoga.WorldKind.Stump: want = wantStump; break;
                    case MagiaPozoga.WorldKind.Log: want = wantLog; break;
                    case MagiaPozoga.WorldKind.Tree: want = wantTree; break;
                    default: want = false; break;
                }
                if (!want) { continue; }
                int id = c.GetInstanceID();
                if (!s_seen.Add(id)) { continue; }
                // A non-tree id already in Small was queued or rejected by an earlier scan, so a
                // rescan cannot duplicate it. Trees rely on the one-shot first scan instead.
                if (kind != MagiaPozoga.WorldKind.Tree && st.Small.Contains(id)) { continue; }
                IDestructible d = c as IDestructible;
                if (d == null) { continue; }
                float dist = Vector3.Distance(center, c.transform.position);
                // Distance is measured to the object's pivot, so an object whose collider touches
                // the sphere can still be dropped here.
                if (dist > full) { continue; }
                int minTier = 0;
                var ta = c as TreeBase;
                var ds = c as Destructible;
                var lg = c as TreeLog;
                if (ta != null) { minTier = ta.m_minToolTier; }
                else if (ds != null) { minTier = ds.m_minToolTier; }
                else if (lg != null) { minTier = lg.m_minToolTier; }
                // Found is counted before the tier test, so TooHard is a subset of Found.
                if (kind == MagiaPozoga.WorldKind.Tree) { st.TreesFound++; }
                else { st.Found[(int)kind]++; }
                if (!MagiaPozoga.TierOk(tier, minTier))
                {
                    if (kind == MagiaPozoga.WorldKind.Tree) { st.TreesTooHard++; }
                    else { st.TooHard[(int)kind]++; st.Small.Add(id); }
                    continue;
                }
                found.Add(new TreeJob { C = c, D = d, Dist = dist,
                    Pt = col.bounds.ClosestPoint(center), Id = id, MinTier = minTier,
                    Kind = kind });
            }
            // The sort runs before the caps are applied, so when Admit refuses a job, the ones
            // that get through are the nearest.
            found.Sort(delegate(TreeJob a, TreeJob b) { return a.Dist.CompareTo(b.Dist); });
            for (int i = 0; i < found.Count; i++)
            {
                TreeJob tj = found[i];
                if (tj.Kind == MagiaPozoga.WorldKind.Tree)
                {
                    if (!MagiaPozoga.Admit(st.Trees, tj.Id, maxTrees))
                    {
                        st.TreesSkippedCap++;
                        continue;
                    }
                }
                else
                {
                    if (!MagiaPozoga.Admit(st.Small, tj.Id, maxSmall))
                    {
                        st.SmallSkippedCap++;
                        continue;
                    }
                }
                st.Jobs.Add(tj);
            }
        }

        /// <summary>
        /// Returns the object's current health. TreeBase uses its base health unscaled. TreeLog and
        /// Destructible add world-level scaling, and a health value saved on the network object
        /// then overrides the result.
        /// </summary>
        private static float TreeHp(Component c)
        {
            float hp = 0f;
            var ta = c as TreeBase;
            var ds = c as Destructible;
            var lg = c as TreeLog;
            if (ta != null) { hp = ta.m_health; }
            else if (lg != null)
            {
                hp = lg.m_health;
                try
                {
                    if (Game.instance != null)
                    {
                        // Example: a base health of 100 at world level 2 with a multiplier of 0.5
                        // gives 100 + 2·100·0.5 = 200.
                        hp += Game.m_worldLevel * lg.m_health * Game.instance.m_worldLevelMineHPMultiplier;
                    }
                }
                catch (Exception ex) { MagiaLog.Site("MagiaPozogaWorld.TreeHp#wlLog", ex); }
            }
            else if (ds != null)
            {
                hp = ds.m_health;
                try
                {
                    if (Game.instance != null)
                    {
                        hp += Game.m_worldLevel * ds.m_health * Game.instance.m_worldLevelMineHPMultiplier;
                    }
                }
                catch (Exception ex) { MagiaLog.Site("MagiaPozogaWorld.TreeHp#wl", ex); }
            }
            try
            {
                var view = c.GetComponent<ZNetView>();
                if (view != null && view.IsValid())
                {
                    // Kłoda z zapisanym HP zero bierze HP bazowe.
                    float z = view.GetZDO().GetFloat(ZDOVars.s_health, hp);
                    return lg != null && z <= 0f ? hp : z;
                }
            }
            catch (Exception ex) { MagiaLog.Site("MagiaPozogaWorld.TreeHp", ex); }
            return hp;
        }

        /// <summary>
        /// Returns -1 for null; otherwise returns whatever index PickHitType chooses, which
        /// ModifierOfType reads as 0 chop, 1 blunt, 2 slash, 3 pierce, 4 pickaxe.
        /// </summary>
        private static int HitTypeOf(Destructible de)
        {
            if (de == null) { return -1; }
            var m = de.m_damages;
            return MagiaPozoga.PickHitType(m.m_chop, m.m_blunt, m.m_slash, m.m_pierce, m.m_pickaxe);
        }

        private static HitData.DamageModifier ModifierOfType(
            HitData.DamageModifiers m, int type)
        {
            switch (type)
            {
                case 1: return m.m_blunt;
                case 2: return m.m_slash;
                case 3: return m.m_pierce;
                case 4: return m.m_pickaxe;
                // Type 0 and any index outside 1–4 fall through to chop.
                default: return m.m_chop;
            }
        }

        /// <summary>
        /// Damage multiplier from the target's resistance. Logs and trees are always chopped. Other
        /// Destructibles are chopped too, except bushes and young trees, which use the type their
        /// own modifiers pick.
        /// </summary>
        private static float TreeHitMul(TreeJob j, out int type)
        {
            Component c = j.C;
            type = 0;
            var ta = c as TreeBase;
            var ds = c as Destructible;
            var lg = c as TreeLog;
            if (lg != null) { return MagiaPozoga.ModifierMul(lg.m_damages.m_chop); }
            if (ta != null) { return MagiaPozoga.ModifierMul(ta.m_damageModifiers.m_chop); }
            if (ds != null)
            {
                // Krzak i młode drzewko biorą rodzaj ciosu z własnych
                // odporności, nie siekierę.
                if (j.Kind == MagiaPozoga.WorldKind.Bush || j.Kind == MagiaPozoga.WorldKind.Young)
                {
                    // Max(0, …) turns a result of -1 (no usable type) into chop.
                    type = Mathf.Max(0, HitTypeOf(ds));
                }
                return MagiaPozoga.ModifierMul(ModifierOfType(ds.m_damages, type));
            }
            return 1f;
        }

        /// <summary>
        /// Builds one hit whose amount comes from LethalChop, given the current health, the
        /// resistance multiplier and the per-tick damage. The direction is flattened to horizontal,
        /// and the hit is tagged with the world level.
        /// </summary>
        internal static HitData LethalTreeHit(TreeJob j, float perTick, int tier,
            Vector3 center, Player p)
        {
            int type;
            float mul = TreeHitMul(j, out type);
            float amount = MagiaPozoga.LethalChop(TreeHp(j.C), mul, perTick);
            Vector3 dir = j.C.transform.position - center;
            dir.y = 0f;
            var hd = MagiaWorldHit.Build(amount, false, tier, j.Pt, dir, p);
            // Chop keeps the defaults from Build; any other type is reapplied with the same
            // amount.
            if (type != 0) { MagiaPozoga.ApplyHitType(hd, type, amount); }
            // Clamping to 0–255 keeps the byte cast from wrapping.
            try { hd.m_itemWorldLevel = (byte)Mathf.Clamp(Game.m_worldLevel, 0, 255); }
            catch (Exception ex) { MagiaLog.Site("MagiaPozogaWorld.LethalTreeHit#wl", ex); }
            return hd;
        }

        /// <summary>
        /// Advances the felling queue at time t and returns the number of hits dealt. Each pending
        /// job takes at most 3 hits spaced at least 0.6 s apart, and only after TreeReachedAt lets
        /// it. Jobs whose object has disappeared are closed and counted.
        /// </summary>
        internal static int FellStep(Cast st, Player p, float t, Vector3 center,
            float full, float wave, float secs, float perSecond, int tier)
        {
            if (st == null || p == null || st.Jobs.Count == 0) { return 0; }
            float per = MagiaPozoga.WorldTick(perSecond);
            int boom = 0;
            for (int i = 0; i < st.Jobs.Count; i++)
            {
                var j = st.Jobs[i];
                // FelledAt is -1 while a job is pending, the time t once the object fell after
                // being hit, and -2 when the object vanished before any hit.
                if (j.FelledAt >= 0f) { continue; }
                // A destroyed or deactivated object counts as felled only if this cast had hit it.
                // Felling times are summed only for trees, which feeds the average in TreeSummary.
                if (j.C == null || !j.C.gameObject.activeInHierarchy)
                {
                    if (j.Hits > 0)
                    {
                        j.FelledAt = t;
                        if (j.Kind == MagiaPozoga.WorldKind.Tree)
                        {
                            st.TreesFelled++;
                            st.FelledSum += t;
                            if (t > st.FelledMax) { st.FelledMax = t; }
                        }
                        else
                        {
                            st.Felled[(int)j.Kind]++;
                        }
                    }
                    else
                    {
                        j.FelledAt = -2f;
                    }
                    continue;
                }
                if (j.Hits >= 3) { continue; }
                // Example: a hit at t = 1.0 blocks the next one until t reaches 1.6.
                if (j.Hits > 0 && t - j.LastHit < 0.6f) { continue; }
                if (!MagiaPozoga.TreeReachedAt(j.Dist, full, t, wave, secs)) { continue; }
                // At most 6 hits per call. The break leaves the remaining jobs, which are farther
                // away because of the scan sort, for the next call.
                if (boom >= 6)
                {
                    break;
                }
                try
                {
                    j.D.Damage(LethalTreeHit(j, per, tier, center, p));
                    j.Hits++;
                    j.LastHit = t;
                    st.TreeHits++;
                    boom++;
                    if (j.Kind != MagiaPozoga.WorldKind.Tree)
                    {
                        st.Blows[(int)j.Kind]++;
                    }
                }
                catch (Exception ex) { MagiaLog.Site("MagiaPozogaWorld.FellStep#hit", ex); j.Hits = 3; }
            }
            return boom;
        }

        // Jednowierszowe podsumowanie skanu.
        internal static string TreeSummary(Cast st)
        {
            if (st == null) { return ""; }
            // left counts trees that were hit but are still pending.
            int left = 0;
            for (int i = 0; i < st.Jobs.Count; i++)
            {
                if (st.Jobs[i].Kind == MagiaPozoga.WorldKind.Tree &&
                    st.Jobs[i].FelledAt == -1f && st.Jobs[i].Hits > 0) { left++; }
            }
            string s = "drzew w zasięgu " + st.TreesFound + ", za twarde dla poziomu "
                + st.TreesTooHard + ", ponad limit " + st.TreesSkippedCap
                + ", z ciosem " + st.Jobs.FindAll(
                    delegate(TreeJob x) { return x.Kind == MagiaPozoga.WorldKind.Tree && x.Hits > 0; }).Count
                + " (ciosów " + (st.TreeHits - st.Blows[3] - st.Blows[4]
                    - st.Blows[5] - st.Blows[6]) + "), padło " + st.TreesFelled
                + (st.TreesFelled > 0 ? " (średnio po "
                    + (st.FelledSum / st.TreesFelled).ToString("0.00")
                    + " s, najpóźniej po " + st.FelledMax.ToString("0.00") + " s)" : "")
                + (left > 0 ? ", wciąż stoi " + left : "");
            s += " | kłody: w zasięgu " + st.Found[3] + " (w tym nowe ze skanów "
                + st.RescanNew + "), ciosów " + st.Blows[3] + ", zniszczone "
                + st.Felled[3]
                + " | krzaki: w zasięgu " + st.Found[5] + ", ciosów " + st.Blows[5]
                + ", zniszczone " + st.Felled[5]
                + " | młode drzewka: w zasięgu " + st.Found[6] + ", ciosów "
                + st.Blows[6] + ", zniszczone " + st.Felled[6]
                + ", za twarde " + st.TooHard[6]
                + " | pieńki: w zasięgu " + st.Found[4] + ", ciosów " + st.Blows[4]
                + ", zniszczone " + st.Felled[4]
                + " | za twarde (kłody/pieńki/krzaki) " + st.TooHard[3] + "/"
                + st.TooHard[4] + "/" + st.TooHard[5]
                + ", ponad limit małych " + st.SmallSkippedCap;
            if (st.SkippedNames.Count > 0)
            {
                var lst = new List<KeyValuePair<string, int>>(st.SkippedNames);
                // Sorted by count in descending order; only the first eight are printed.
                lst.Sort(delegate(KeyValuePair<string, int> a, KeyValuePair<string, int> b)
                { return b.Value.CompareTo(a.Value); });
                var sb = new System.Text.StringBuilder();
                for (int k = 0; k < lst.Count && k < 8; k++)
                {
                    if (k > 0) { sb.Append(", "); }
                    sb.Append(lst[k].Key).Append('×').Append(lst[k].Value);
                }
                s += " | pominięte Destructible: " + sb;
            }
            return s;
        }

        // Podmienia surowe mięso leżące w zasięgu na upieczone, najbliższe
        // najpierw, najwyżej trzydzieści sztuk.
        internal static int CookMeat(Vector3 center, float full)
        {
            var cand = new List<ItemDrop>(32);
            var seen = new HashSet<int>();
            int mask = LayerMask.GetMask("item");
            int n = Physics.OverlapSphereNonAlloc(center, full, s_buf, mask,
                QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                Collider col = s_buf[i];
                if (col == null) { continue; }
                ItemDrop it = col.GetComponentInParent<ItemDrop>();
                if (it == null || it.m_itemData == null || it.m_itemData.m_shared == null
                    || !seen.Add(it.GetInstanceID()))
                {
                    continue;
                }
                var view = it.GetComponent<ZNetView>();
                if (view == null || !view.IsValid()) { continue; }
                if (Vector3.Distance(center, it.transform.position) > full) { continue; }
                if (!MagiaPozoga.IsMeatName(RawName(it))) { continue; }
                cand.Add(it);
            }
            cand.Sort(delegate(ItemDrop a, ItemDrop b)
            {
                Vector3 da = a.transform.position - center;
                Vector3 db = b.transform.position - center;
                // Comparing squared lengths gives the same order as distance without a square
                // root.
                return da.sqrMagnitude.CompareTo(db.sqrMagnitude);
            });
            int boom = 0;
            for (int i = 0; i < cand.Count && boom < 30; i++)
            {
                ItemDrop it = cand[i];
                try
                {
                    GameObject cooked = MagiaKenazCookedDrops.CookedFor(RawName(it));
                    if (cooked == null || cooked.GetComponent<ItemDrop>() == null) { continue; }
                    // The replacement keeps the raw stack size, with 1 as the minimum.
                    int stack = Mathf.Max(1, it.m_itemData.m_stack);
                    GameObject go = UnityEngine.Object.Instantiate(cooked,
                        it.transform.position, it.transform.rotation);
                    ItemDrop nit = go.GetComponent<ItemDrop>();
                    if (nit == null) { UnityEngine.Object.Destroy(go); continue; }
                    nit.SetStack(stack);
                    // The raw item is destroyed only after the cooked one has been spawned and its
                    // stack set. Any exception before that point leaves the raw item in place.
                    MagiaOwn.Destroy(it.gameObject);
                    boom++;
                }
                catch (Exception ex) { MagiaLog.Site("MagiaPozogaWorld.CookMeat", ex); }
            }
            return boom;
        }

        /// <summary>
        /// Prefers the name of the item's drop prefab. An empty or missing name falls back to the
        /// prefab name of the ItemDrop's own object.
        /// </summary>
        private static string RawName(ItemDrop it)
        {
            string n = it.m_itemData != null && it.m_itemData.m_dropPrefab != null ?
                it.m_itemData.m_dropPrefab.name : null;
            if (!string.IsNullOrEmpty(n)) { return n; }
            return PrefabName(it);
        }

        internal sealed class TreeJob
        {
            public Component C;
            public IDestructible D;
            public float Dist;
            public Vector3 Pt;
            public int Id;
            public int Hits;
            public int MinTier;
            /// <summary>
            /// LastHit is read only once Hits is above zero, to enforce the spacing between hits.
            /// </summary>
            public float LastHit = -10f;
            public float FelledAt = -1f;
            public MagiaPozoga.WorldKind Kind = MagiaPozoga.WorldKind.Tree;
        }

        private sealed class Cand
        {
            public Component C;
            public IDestructible D;
            public float Dist;
            public Vector3 Pt;
            public bool Spawner;
            public int Id;
        }
    }
}
