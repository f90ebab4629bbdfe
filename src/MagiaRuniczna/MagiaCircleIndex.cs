/*
 * Keeps a map from ZDO ids to circle kinds so that owner queries do not walk every world object.
 * Harmony postfixes on ZDO.SetPrefab and ZDOMan.AddIfPortal add entries as objects appear.
 * Postfixes on ZDOMan Load and LoadChunks clear the remembered manager, so the next query rebuilds
 * the map. EnsureSeed does that rebuild by scanning the manager's object dictionary whenever the
 * manager changes or ReseedSeconds pass. Entries are not removed between rebuilds, so
 * NewestOwnCircle, CountInto and CountOwnObj re-fetch each ZDO and compare its prefab with the
 * kind's before using it; each of them calls EnsureSeed first.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna
{
    // Indeks kręgów: haki SetPrefab/AddIfPortal dopisują kręgi na bieżąco. Co ReseedSeconds
    // (albo po wczytaniu świata) indeks jest odbudowywany skanem ZDOMan.m_objectsByID.
    internal static class MagiaCircleIndex
    {
        /// <summary>
        /// Maps a prefab hash to its position in CircleUpkeepRules.Kinds; it stays null until
        /// Hashes builds it.
        /// </summary>
        private static Dictionary<int, int> s_hash;
        /// <summary>
        /// Maps a ZDO id to a kind position. Note fills it and EnsureSeed rebuilds it; an entry can
        /// outlive its ZDO or point at a ZDO whose prefab has since changed.
        /// </summary>
        private static readonly Dictionary<ZDOID, int> s_idx = new Dictionary<ZDOID, int>(64);
        /// <summary>
        /// The reverse of s_hash (kind position to prefab hash), built in the same pass.
        /// </summary>
        private static int[] s_kindHash;
        private static readonly List<ZDOID> s_tmp = new List<ZDOID>(64);
        /// <summary>
        /// The manager the index was last seeded from; setting it to null makes the next query
        /// rescan.
        /// </summary>
        private static object s_man;
        private static float s_seedAt = -1e9f;
        internal const float ReseedSeconds = 600f;
        internal static int Count { get { return s_idx.Count; } }
        internal static int Seeds { get; private set; }
        internal static int LastSeedScanned { get; private set; }
        /// <summary>
        /// Accessor for the non-public m_objectsByID field, created on the first seed and then
        /// reused.
        /// </summary>
        private static AccessTools.FieldRef<ZDOMan, Dictionary<ZDOID, ZDO>> s_allRef;

        internal static void Apply(Harmony h)
        {
            try
            {
                MethodInfo setP = AccessTools.Method(typeof(ZDO), "SetPrefab", new[] { typeof(int) });
                // Each hook is patched only if its target method is found, and the log line
                // reports which ones were. An exception skips the remaining patches and is logged.
                if (setP != null)
                {
                    h.Patch(setP, postfix: new HarmonyMethod(typeof(MagiaCircleIndex), "SetPrefabPost"));
                }

                MethodInfo addIf = AccessTools.Method(typeof(ZDOMan), "AddIfPortal");
                if (addIf != null)
                {
                    h.Patch(addIf, postfix: new HarmonyMethod(typeof(MagiaCircleIndex), "AddIfPortalPost"));
                }

                // Objects that arrive through a world or chunk load may bypass the hooks, so
                // Invalidate forces a full rescan afterwards.
                foreach (string name in new[] { "Load", "LoadChunks" })
                {
                    MethodInfo m = AccessTools.Method(typeof(ZDOMan), name);
                    if (m != null) h.Patch(m, postfix: new HarmonyMethod(typeof(MagiaCircleIndex), "Invalidate"));
                }

                MagiaRunicznaPlugin.Log?.LogInfo("0.40.517: indeks kręgów (utrzymanie) – haki SetPrefab "
                    + (setP != null) + ", AddIfPortal " + (addIf != null));
            }
            catch (Exception ex) { MagiaLog.Site("MagiaCircleIndex.Apply", ex); }
        }

        /// <summary>
        /// Builds both lookup tables once from Kinds. If two kinds share a prefab hash, the later
        /// kind wins in s_hash.
        /// </summary>
        private static Dictionary<int, int> Hashes()
        {
            if (s_hash != null) return s_hash;
            var d = new Dictionary<int, int>();
            var arr = new int[CircleUpkeepRules.Kinds.Length];
            for (int i = 0; i < arr.Length; i++)
            {
                arr[i] = CircleUpkeepRules.Kinds[i].Prefab.GetStableHashCode();
                d[arr[i]] = i;
            }
            s_kindHash = arr;
            return s_hash = d;
        }

        private static void SetPrefabPost(ZDO __instance, int prefab)
        {
            try { Note(__instance, prefab); } catch (Exception ex) { MagiaLog.Site("MagiaCircleIndex.SetPrefab", ex); }
        }

        private static void AddIfPortalPost(ZDO zdo, int prefabHash)
        {
            // When the caller passes 0, the hash is read back from the ZDO; a null ZDO yields 0,
            // which Note ignores.
            try { Note(zdo, prefabHash != 0 ? prefabHash : (zdo != null ? zdo.GetPrefab() : 0)); }
            catch (Exception ex) { MagiaLog.Site("MagiaCircleIndex.AddIfPortal", ex); }
        }

        internal static void Invalidate()
        {
            s_man = null;
        }

        /// <summary>
        /// Adds or overwrites an entry only for prefabs that belong to a kind. Other prefabs are
        /// ignored and leave any existing entry in place.
        /// </summary>
        internal static void Note(ZDO z, int prefab)
        {
            if (z == null || prefab == 0) return;
            int k;
            if (Hashes().TryGetValue(prefab, out k)) s_idx[z.m_uid] = k;
        }

        private static void EnsureSeed()
        {
            ZDOMan man = ZDOMan.instance;
            if (man == null) return;
            float now = Time.time;
            // Rescans when the manager has changed, when the last seed is more than ReseedSeconds
            // old, or when the clock is behind the stamp. Example: seeded at t=100, a call at
            // t=650 returns early, and a call at t=701 rescans.
            if (ReferenceEquals(s_man, man) && now - s_seedAt <= ReseedSeconds && now >= s_seedAt) return;
            // The stamp and the counter are set before the field is read, so a null dictionary
            // counts as a seed and waits for the next period.
            s_man = man; s_seedAt = now; Seeds++;
            if (s_allRef == null) s_allRef = AccessTools.FieldRefAccess<ZDOMan, Dictionary<ZDOID, ZDO>>("m_objectsByID");
            Dictionary<ZDOID, ZDO> objs = s_allRef(man);
            if (objs == null) return;
            Dictionary<int, int> hs = Hashes();
            // The index is cleared and rebuilt from scratch, which drops stale entries added by
            // the hooks.
            s_idx.Clear();
            int scanned = 0;
            foreach (ZDO z in objs.Values)
            {
                scanned++;
                int k;
                if (z != null && hs.TryGetValue(z.GetPrefab(), out k)) s_idx[z.m_uid] = k;
            }
            LastSeedScanned = scanned;
        }

        /// <summary>
        /// Records when an id was marked dropped, by Time.time; Dropped hides that id for DropHold
        /// seconds.
        /// </summary>
        private static readonly Dictionary<ZDOID, float> s_dropped = new Dictionary<ZDOID, float>(4);
        private const float DropHold = 20f;

        internal static void MarkDropped(ZDOID id)
        {
            s_dropped[id] = Time.time;
        }

        private static bool Dropped(ZDOID id)
        {
            float t;
            // Example: an id marked at t=50 counts as dropped until t=70. If the clock reads
            // earlier than the mark, it does not count as dropped.
            return s_dropped.TryGetValue(id, out t) && Time.time - t < DropHold && Time.time >= t;
        }

        internal static bool NewestOwnCircle(long owner, float life, out ZDOID best)
        {
            best = ZDOID.None;
            ZDOMan man = ZDOMan.instance;
            if (man == null || owner == 0) return false;
            EnsureSeed();
            // Makes sure s_kindHash exists before it is indexed below, even when EnsureSeed
            // returned early.
            Hashes();
            var ids = new List<ZDOID>();
            var ages = new List<float>();
            foreach (KeyValuePair<ZDOID, int> e in s_idx)
            {
                CircleUpkeepRules.Kind k = CircleUpkeepRules.Kinds[e.Value];
                // Only circle kinds are considered, and ids that were recently dropped are
                // skipped.
                if (!k.Circle || Dropped(e.Key)) continue;
                ZDO z = man.GetZDO(e.Key);
                // Skips stale entries whose ZDO is gone or no longer carries this kind's prefab.
                if (z == null || z.GetPrefab() != s_kindHash[e.Value]) continue;
                if (z.GetLong(k.OwnerKey, 0L) != owner) continue;
                if (k.Dispel != null && z.GetBool(k.Dispel, false)) continue;
                float age = CircleLifetime.AgeSeconds(z);
                // Dispelled circles were already skipped, so Counts gets dispelled=false, along
                // with pillar anchoring, age and the prefab's lifetime derived from life.
                if (!CircleUpkeepRules.Counts(true, CircleLifetime.IsPillarAnchored(z), false, age,
                        MagiaObjSpellRules.LifeFor(k.Prefab, life))) continue;
                ids.Add(e.Key);
                ages.Add(age);
            }
            // ids and ages grow in step, so the chosen index addresses both lists. A negative
            // index means there is no candidate and best stays ZDOID.None.
            int idx = Keep550Rules.PickNewest(ages.ToArray(), null);
            if (idx < 0) return false;
            best = ids[idx];
            return true;
        }

        /// <summary>
        /// Fills map with each owner's live load: [0] circles, [1] other objects (signs, spells),
        /// counted as NewestOwnCircle judges them, with life as the circles' lifetime.
        /// </summary>
        internal static void CountInto(Dictionary<long, int[]> map, float life)
        {
            map.Clear();
            ZDOMan man = ZDOMan.instance;
            if (man == null) return;
            EnsureSeed();
            Hashes();
            foreach (KeyValuePair<ZDOID, int> e in s_idx)
            {
                CircleUpkeepRules.Kind k = CircleUpkeepRules.Kinds[e.Value];
                ZDO z = man.GetZDO(e.Key);
                // Skips stale entries in the same way as NewestOwnCircle.
                if (z == null || z.GetPrefab() != s_kindHash[e.Value]) continue;
                long owner = z.GetLong(k.OwnerKey, 0L);
                // Objects with no owner stored are left out of the map entirely.
                if (owner == 0) continue;
                bool dispelled = k.Dispel != null && z.GetBool(k.Dispel, false);
                if (!CircleUpkeepRules.Counts(k.Circle, CircleLifetime.IsPillarAnchored(z), dispelled,
                        CircleLifetime.AgeSeconds(z), MagiaObjSpellRules.LifeFor(k.Prefab, life))) continue;
                int[] v;
                if (!map.TryGetValue(owner, out v)) { v = new int[2]; map[owner] = v; }
                // Slot 0 counts circle kinds and slot 1 counts every other kind, per owner.
                v[k.Circle ? 0 : 1]++;
            }
        }

        internal static int CountOwnObj(long owner)
        {
            ZDOMan man = ZDOMan.instance;
            if (man == null || owner == 0) return 0;
            EnsureSeed();
            Hashes();
            // Only entries whose kind uses this prefab hash are counted. The owner is read from
            // mr_zo_p, and expiry is judged by age alone, with no pillar or dispel check.
            int obj = "MagiaZaklecieObiektu".GetStableHashCode();
            int n = 0;
            foreach (KeyValuePair<ZDOID, int> e in s_idx)
            {
                if (s_kindHash[e.Value] != obj) continue;
                ZDO z = man.GetZDO(e.Key);
                if (z == null || z.GetPrefab() != obj || z.GetLong("mr_zo_p", 0L) != owner) continue;
                if (MagiaObjSpellRules.Expired(CircleLifetime.AgeSeconds(z))) continue;
                n++;
            }
            return n;
        }
    }
}
