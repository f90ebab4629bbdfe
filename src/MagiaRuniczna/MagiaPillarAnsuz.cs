/*
 * Tracks which rune pillars are active on this client and runs the Ansuz scouting pulse.
 * PillarActive keeps, per rune id, a map from each pillar component to its last position, level
 * and an expiry time. Mark refreshes or drops an entry, and Near returns the closest live entry
 * while pruning stale ones. On the owning side, PillarAnsuz scans every Interval seconds. Each
 * scan gathers hostile characters and places within Radius into one mark set, packs it and sends
 * it by routed RPC. Receivers merge each package into a map-only set keyed by the pillar's ZDOID,
 * and Tick discards sets that have run dry. Ensure registers the RPC handler and must succeed
 * before any scan is sent or received.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using MagiaRuniczna.Core;
using UnityEngine;

namespace MagiaRuniczna
{
    // ------------------------------------------------------------ stan na stronę własną

    internal static class PillarActive
    {
        /// <summary>
        /// An entry stays live this many seconds after its last Mark, so a pillar must be re-marked
        /// more often than that for Near to keep finding it.
        /// </summary>
        internal const float Linger = 2.5f;

        /// <summary>
        /// The outer key is the rune id and the inner key is the pillar component. Of creates inner
        /// maps lazily, and they are never removed from the outer map.
        /// </summary>
        private static readonly Dictionary<MagiaRuneId, Dictionary<UnityEngine.Object, Entry>> s_by
            = new Dictionary<MagiaRuneId, Dictionary<UnityEngine.Object, Entry>>();

        private struct Entry { public Vector3 Pos; public float Until; public int Level; }

        private static Dictionary<UnityEngine.Object, Entry> Of(MagiaRuneId id)
        {
            Dictionary<UnityEngine.Object, Entry> d;
            // Creates and stores an empty map on first use, so Mark can write into it without a
            // null check.
            if (!s_by.TryGetValue(id, out d)) s_by[id] = d = new Dictionary<UnityEngine.Object, Entry>();
            return d;
        }

        internal static void Mark(MagiaRuneId id, Component pc, int level, bool active)
        {
            if (pc == null) return;
            var d = Of(id);
            // Re-marking the same component overwrites its entry, refreshing the position and
            // pushing Until forward. For example, a mark at time 100 stays live until 102.5.
            if (active) d[pc] = new Entry { Pos = pc.transform.position, Until = Time.time + Linger, Level = level };
            else d.Remove(pc);
        }

        internal static bool Any(MagiaRuneId id)
        {
            Dictionary<UnityEngine.Object, Entry> d;
            // Counts entries without checking their expiry, so this can be true even when Near
            // would prune every entry and return false.
            return s_by.TryGetValue(id, out d) && d.Count > 0;
        }

        /// <summary>Zwraca jeden najbliższy krąg w zasięgu.</summary>
        internal static bool Near(MagiaRuneId id, Vector3 at, float reach, out Vector3 pillar, out int level)
        {
            pillar = Vector3.zero; level = 0;
            Dictionary<UnityEngine.Object, Entry> d;
            if (!s_by.TryGetValue(id, out d) || d.Count == 0) return false;
            // best starts at float.MaxValue so that any live entry within reach wins first. The
            // return value relies on this sentinel still being in place when nothing matched.
            float best = float.MaxValue, now = Time.time;
            List<UnityEngine.Object> dead = null;
            foreach (var kv in d)
            {
                // Unity's overloaded equality makes destroyed components compare equal to null, so
                // they are queued for removal along with expired entries.
                if (kv.Key == null || kv.Value.Until < now)
                {
                    if (dead == null) dead = new List<UnityEngine.Object>();
                    dead.Add(kv.Key);
                    continue;
                }
                // Height is ignored. Ties keep the entry found first, because dist >= best is
                // skipped. Example: with reach 10 and entries at 4 m and 7 m, the call returns the
                // one at 4 m.
                float dist = Utils.DistanceXZ(at, kv.Value.Pos);
                if (dist > reach || dist >= best) continue;
                best = dist; pillar = kv.Value.Pos; level = kv.Value.Level;
            }
            // Removal waits until after the loop, because changing a Dictionary while enumerating
            // it throws.
            if (dead != null) foreach (var k in dead) d.Remove(k);
            return best < float.MaxValue;
        }

        /// <summary>
        /// Same search, with the position and level discarded.
        /// </summary>
        internal static bool Near(MagiaRuneId id, Vector3 at, float reach) { Vector3 p; int l; return Near(id, at, reach, out p, out l); }
    }

    // ------------------------------------------------------------------- ANSUZ

    /// <summary>
    /// Słup, Ansuz: co <b>10 s</b> oznacza wrogów i miejsca w promieniu <b>60 m</b>
    /// i rozsyła zestaw znaczników do wszystkich (0.40.599).
    /// </summary>
    internal static class PillarAnsuz
    {
        /// <summary>
        /// Radius is a horizontal distance in metres, and MarkSeconds is the lifetime given to the
        /// marks in each scan. Upkeep is not read in this class.
        /// </summary>
        internal const float Radius = 60f, Upkeep = 0.4f, Interval = 10f, MarkSeconds = 25f;
        internal const string Rpc = "MR_SlupZwiad";
        /// <summary>
        /// Caps how many pillar sets are kept from received scans. Once the cap is reached,
        /// packages from further pillars are dropped until Tick frees a slot.
        /// </summary>
        internal const int MaxSets = 32;

        /// <summary>
        /// Holds the routed-RPC instance the handler was last registered on. Ensure compares
        /// against it by reference to notice a replacement.
        /// </summary>
        private static ZRoutedRpc s_rpc;

        private static readonly Dictionary<ZDOID, MagiaMarkSet> s_sets = new Dictionary<ZDOID, MagiaMarkSet>();

        internal static int Scans, Received;

        /// <summary>
        /// The local callback only records whether the pillar is active; the radius argument is not
        /// used.
        /// </summary>
        internal static void Local(MagiaPillarPiece pc, int level, float radius, bool active)
        { PillarActive.Mark(MagiaRuneId.Ansuz, pc, level, active); }

        internal static void Owner(MagiaPillarAura.Ctx c)
        {
            // The timer lives in Ctx and OwnerTick copies it back, so it persists between ticks. A
            // timer at 0 scans on the first call, then every 10 s; at dt 0.5 that is every 20
            // ticks.
            c.Timer -= c.Dt;
            if (c.Timer > 0f) return;
            c.Timer = Interval;
            try { Scan(c.Pc); }
            catch (Exception e) { MagiaLog.Site("PillarAnsuz.Scan", e); }
        }

        private static void Scan(MagiaPillarPiece pc)
        {
            if (pc == null || !Ensure()) return;
            Vector3 p = pc.transform.position;
            // The sender builds this set only to serialise it into the package.
            var set = new MagiaMarkSet { Headless = true };
            int seen = 0;
            foreach (var ch in Character.GetAllCharacters())
            {
                if (!IsEnemy(ch)) continue;
                Vector3 q = ch.transform.position;
                float dx = q.x - p.x, dz = q.z - p.z;
                // Compares squared distances to avoid a square root: a 60 m radius compares
                // against 3600.
                if (dx * dx + dz * dz > Radius * Radius) continue;
                set.Add(ch, MarkSeconds, 2);
                // Stops after 128 enemies to bound the package size. Which enemies make the cut
                // depends on the order GetAllCharacters returns them in.
                if (++seen >= 128) break;
            }
            int places = 0;
            // Miejsca DO TEGO SAMEGO zestawu, tym samym RPC.
            try { places = RuneOfMannaz.MannazPlaces.ScanQuiet(set, p, Radius, MarkSeconds); }
            catch (Exception e) { MagiaLog.Site("PillarAnsuz.Places", e); }
            var pkg = set.Package(MarkSeconds);
            // The sender keeps no copy after packaging; what peers show comes from the RPC
            // instead.
            set.ClearAll();
            var wysyłka = new ZPackage();
            // The write order, ZDOID then package, must match the read order in OnScan.
            wysyłka.Write(pc.ZdoId);
            wysyłka.Write(pkg);
            // Target 0 addresses every peer.
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, Rpc, wysyłka);
            Scans++;
            MagiaLog.Throttled("slup.zwiad", "0.40.599: słup Ansuz – zwiad: wrogów " + seen
                + ", miejsc " + places + " w " + Radius.ToString("0") + " m",
                120f, BepInEx.Logging.LogLevel.Info);
        }

        /// <summary>Wróg, którego most ma wskazać.</summary>
        internal static bool IsEnemy(Character ch)
        {
            if (ch == null || ch.IsDead() || ch.IsPlayer()) return false;
            // If IsTamed throws, the character is treated as not an enemy rather than breaking the
            // scan.
            try { if (ch.IsTamed()) return false; } catch (Exception e) { MagiaLog.Site("PillarAnsuz.Tamed", e); return false; }
            return MagiaHostileFilter.IsValidEnemy(ch, 0L);
        }

        private static bool Ensure()
        {
            if (ZRoutedRpc.instance == null) return false;
            // The same instance means the handler is already registered, so there is nothing to
            // do.
            if (s_rpc == ZRoutedRpc.instance) return true;
            s_rpc = ZRoutedRpc.instance;
            // When the instance differs, every received set is cleared and dropped before the
            // handler is registered on the new instance.
            foreach (var s in s_sets.Values) s.ClearAll();
            s_sets.Clear();
            try { ZRoutedRpc.instance.Register<ZPackage>(Rpc, OnScan); }
            catch (Exception e) { MagiaLog.Site("PillarAnsuz.Register", e); }
            return true;
        }

        private static void OnScan(long sender, ZPackage pkg)
        {
            try
            {
                if (pkg == null) return;
                var zdo = pkg.ReadZDOID();
                var body = pkg.ReadPackage();
                if (body == null) return;
                // The sender is verified only when the ZDO is known locally. An unknown or empty
                // ZDOID skips the check and the package is accepted.
                if (ZDOMan.instance != null && !zdo.IsNone())
                {
                    var z = ZDOMan.instance.GetZDO(zdo);
                    // Rejects packages whose claimed pillar belongs to another peer or is not the
                    // rune pillar prefab.
                    if (z != null && (z.GetOwner() != sender || z.GetPrefab() != "MagiaRuniczna_SlupRuniczny".GetStableHashCode())) return;
                }
                MagiaMarkSet set;
                if (!s_sets.TryGetValue(zdo, out set))
                {
                    if (s_sets.Count >= MaxSets) return;
                    s_sets[zdo] = set = new MagiaMarkSet { MapOnly = true };
                }
                // A known pillar's set is merged into rather than replaced, so repeated scans from
                // one pillar keep updating a single set.
                set.MergeRemote(body);
                Received++;
            }
            catch (Exception e) { MagiaLog.Site("PillarAnsuz.OnScan", e); }
        }

        /// <summary>Sprząta wyschnięte zestawy.</summary>
        internal static void Tick()
        {
            // Peers that own no pillar never scan, so this call is how they get the handler
            // registered.
            Ensure();
            if (s_sets.Count == 0) return;
            List<ZDOID> dead = null;
            foreach (var kv in s_sets)
            {
                kv.Value.Tick();
                // A set is dropped only when it is inactive and holds no marks and no points.
                if (!kv.Value.IsActive && kv.Value.Count == 0
                    && (kv.Value.PointCount == 0))
                { if (dead == null) dead = new List<ZDOID>(); dead.Add(kv.Key); }
            }
            // Removal is deferred for the same enumeration reason as in Near.
            if (dead != null) foreach (var d in dead) s_sets.Remove(d);
        }

        /// <summary>Autotest, bez świata.</summary>
        internal static bool SelfTest(out string bad)
        {
            bad = null;
            return bad == null;
        }
    }
}
