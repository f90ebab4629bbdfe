/*
 * Collects world objects along a Laguz flight segment and applies cutting damage or harvesting to
 * them over several frames. Scan runs capsule overlaps between two points and classifies each
 * collider once through MagiaCutRules, caching the result by instance id. It queues targets not
 * already in the shared done set. When the cut is wide it also queues ripe pickables. Drain
 * executes up to three actions per frame until the queue is empty. Finish adds this flight's
 * counters to the static totals and writes throttled log lines.
 */
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MagiaRuniczna
{
    // –– Laguz: cięcie i zbiór wzdłuż toru lotu ––
    internal sealed class MagiaLaguzCut
    {
        /// <summary>
        /// Shared non-alloc overlap buffers. They are static, so every instance writes into the
        /// same arrays during its own Scan call.
        /// </summary>
        static readonly Collider[] s_ext = new Collider[64];
        static readonly Collider[] s_leg = new Collider[64];
        static readonly Collider[] s_har = new Collider[128];
        /// <summary>
        /// Zero means the layer mask has not been computed yet.
        /// </summary>
        static int s_mask;
        static int s_harMask;

        /// <summary>
        /// Static totals over all flights. Only Finish adds to them.
        /// </summary>
        internal static int Harvested;   // zebrane przez Laguz
        internal static int Cut;         // ścięte Laguzem

        internal static int Flights;     // lotów Laguz
        internal static int Dropped;     // zadań wypadłych z kolejki
        internal static int PeakActions; // najwięcej czynności w jednej klatce
        readonly bool _wide;             // zbiera też plony
        readonly bool _planted;
        // diagnostyka zbioru, raport w Finish.
        int _noPick;       // collider bez Pickable w rodzicu
        int _harvestQueued; // obrania w kolejce tego lotu
        int _overCap;      // ile złapano ponad limit
        int _bufFull;      // pełne bufory – mogły gubić cele
        /// <summary>
        /// Pickable ids already counted, so a plant with several colliders enters _why and _sample
        /// only once.
        /// </summary>
        readonly HashSet<int> _pkSeen = new HashSet<int>();
        /// <summary>
        /// Tally per HarvestWhyPlanted result, indexed by the enum value.
        /// </summary>
        readonly int[] _why = new int[7];
        readonly List<string> _sample = new List<string>(4);

        /// <summary>
        /// Classification cache by collider instance id, so each collider is classified once per
        /// flight. _clsH is the harvest-side equivalent.
        /// </summary>
        readonly Dictionary<int, Entry> _cls = new Dictionary<int, Entry>(64);
        readonly MagiaCutQueue<Entry> _q = new MagiaCutQueue<Entry>(96);
        /// <summary>
        /// Target ids already queued. The set comes from the caller, so anything else that writes
        /// to it also prevents queuing here.
        /// </summary>
        readonly HashSet<int> _done;
        readonly Dictionary<int, Entry> _clsH = new Dictionary<int, Entry>(64);

        readonly Player _caster;
        readonly float _dmg;
        readonly int _tier;
        readonly Vector3 _dir;
        int _harvested, _cut;
        int _frames, _classified, _skipped, _peak;

        internal MagiaLaguzCut(Player caster, float dmg, int tier, Vector3 dir,
            HashSet<int> done, bool wide = false, bool planted = false)
        {
            _caster = caster; _dmg = dmg; _tier = tier; _dir = dir; _done = done; _wide = wide;
            _planted = planted;
        }

        /// <summary>
        /// True while queued work remains. The caller keeps calling Drain while this holds.
        /// </summary>
        internal bool Pending { get { return _q.Count > 0; } }

        static int Mask()
        {
            if (s_mask != 0) return s_mask;
            s_mask = LayerMask.GetMask(
                "Default", "static_solid", "Default_small", "piece", "piece_nonsolid",
                "character", "character_net", "character_noenv", "hitbox", "item");
            // If none of the layer names resolve, the mask falls back to all layers.
            if (s_mask == 0) s_mask = ~0;
            return s_mask;
        }

        static int HarvestMask()
        {
            if (s_harMask != 0) return s_harMask;
            s_harMask = LayerMask.GetMask("Default", "item", "piece_nonsolid",
                "Default_small");
            if (s_harMask == 0) s_harMask = ~0;
            return s_harMask;
        }

        /// <summary>
        /// Linear search over the first n entries of the exact-segment buffer.
        /// </summary>
        static bool Has(Collider[] buf, int n, Collider c)
        {
            for (int i = 0; i < n; i++) if (buf[i] == c) return true;
            return false;
        }

        // Zbiera kolejkę; wykonanie – w Drain.
        internal void Scan(Vector3 from, Vector3 to)
        {
            // Only the local player's cast scans, so damage is issued from a single client.
            if (_caster == null || _caster != Player.m_localPlayer) return;
            float r = 0.8f;
            int mask = Mask();
            // The first capsule is stretched 0.6 below the start and 0.4 above the end. The second
            // follows the segment exactly. A collider found only in the stretched one counts only
            // if its kind uses ground reach.
            int n = Physics.OverlapCapsuleNonAlloc(from + Vector3.down * 0.6f,
                to + Vector3.up * 0.4f, r, s_ext, mask, QueryTriggerInteraction.Ignore);
            int l = Physics.OverlapCapsuleNonAlloc(from, to, r, s_leg, mask, QueryTriggerInteraction.Ignore);
            // A full buffer means the overlap may have dropped colliders. It is counted for the
            // harvest report.
            if (n >= s_ext.Length || l >= s_leg.Length) _bufFull++;

            int cut = 0;
            for (int k = 0; k < n; k++)
            {
                var c = s_ext[k];
                if (c == null) continue;
                int id = c.GetInstanceID();
                Entry e;
                if (!_cls.TryGetValue(id, out e))
                {
                    // At most 32 new classifications per Scan call. Colliders over that limit stay
                    // uncached and can be classified on a later Scan.
                    if (cut >= 32) continue;
                    e = Classify(c, from); _cls[id] = e; cut++; _classified++;
                }
                if (e.Kind == MagiaCutRules.Kind.Skip) continue;
                bool onGround = MagiaCutRules.UsesGroundReach(e.Kind) || Has(s_leg, l, c);
                if (!onGround) continue;
                int target = e.Target.GetInstanceID();
                // Deduplication is by target, not by collider, because several colliders can
                // belong to one tree or rock.
                if (_done.Contains(target)) continue;
                // If Enqueue refuses an entry, the target is not marked done, so a later Scan can
                // still queue it.
                if (!_q.Enqueue(e)) continue;
                _done.Add(target);
            }

            if (_wide) ScanHarvest(from, to);
        }

        void ScanHarvest(Vector3 from, Vector3 to)
        {
            // Wider and taller capsule than the cut scan: radius 1.5, reaching 1.2 below the start
            // and 0.6 above the end.
            int n = Physics.OverlapCapsuleNonAlloc(from + Vector3.down * 1.2f,
                to + Vector3.up * 0.6f, 1.5f, s_har, HarvestMask(), QueryTriggerInteraction.Ignore);
            if (n >= s_har.Length) _bufFull++;
            int added = 0;
            for (int k = 0; k < n; k++)
            {
                var c = s_har[k];
                if (c == null) continue;
                int id = c.GetInstanceID();
                Entry e;
                if (!_clsH.TryGetValue(id, out e))
                {
                    if (added >= 32) continue;
                    e = ClassifyHarvest(c, from);
                    _clsH[id] = e; added++; _classified++;
                }
                if (e.Kind != MagiaCutRules.Kind.Harvest) continue;
                int target = e.Target.GetInstanceID();
                if (_done.Contains(target)) continue;
                // Rejections past the cap are counted in _overCap for the harvest report.
                if (_harvestQueued >= 40) { _overCap++; continue; }
                if (_q.Enqueue(e))
                {
                    _done.Add(target);
                    // limit 40 obrań na lot
                    _harvestQueued++;
                }
            }
        }

        Entry ClassifyHarvest(Collider col, Vector3 from)
        {
            var e = new Entry { Kind = MagiaCutRules.Kind.Skip };
            try
            {
                var pick = col.GetComponentInParent<Pickable>();
                if (pick == null) { _noPick++; return e; }
                var piece = col.GetComponentInParent<Piece>();
                // A Piece with a nonzero creator id is treated as built.
                bool built = piece != null && piece.GetCreator() != 0L;
                bool plant = col.GetComponentInParent<Plant>() != null;
                bool enabled = pick.CanBePicked() && !pick.GetPicked();
                bool aggra = pick.m_aggravateRange > 0f;
                var why = MagiaCutRules.HarvestWhyPlanted(true, enabled, aggra, plant,
                    built, _planted);
                // Statistics and up to four name samples are recorded once per Pickable, even when
                // the entry is not ripe.
                if (_pkSeen.Add(pick.GetInstanceID()))
                {
                    _why[(int)why]++;
                    if (_sample.Count < 4)
                        _sample.Add(Utils.GetPrefabName(pick.gameObject) + " = " + MagiaCutRules.WhyName(why));
                }
                // Only results that MagiaCutRules.IsRipe accepts become Harvest entries. All
                // others stay Skip and are cached as such.
                if (!MagiaCutRules.IsRipe(why)) return e;
                e.Kind = MagiaCutRules.Kind.Harvest;
                e.Target = pick;
                e.Point = col.bounds.ClosestPoint(from);
            }
            catch (Exception ex) { MagiaLog.Site("MagiaLaguzCut.ClassifyHarvest", ex); e.Kind = MagiaCutRules.Kind.Skip; }
            return e;
        }

        // Klasyfikacja raz na collider.
        Entry Classify(Collider col, Vector3 from)
        {
            var e = new Entry { Kind = MagiaCutRules.Kind.Skip };
            try
            {
                var pickable = col.GetComponentInParent<Pickable>();
                var piece = col.GetComponentInParent<Piece>();
                bool isBuilt = piece != null && piece.GetCreator() != 0L;
                bool isPlant = col.GetComponentInParent<Plant>() != null;   // posadzona a nie dzika
                var tree = col.GetComponentInParent<TreeBase>();
                var log = col.GetComponentInParent<TreeLog>();
                var destr = col.GetComponentInParent<Destructible>();
                bool obtainable = pickable != null && pickable.CanBePicked() && !pickable.GetPicked();
                bool aggravates = pickable != null && pickable.m_aggravateRange > 0f;
                bool spawner = destr != null && MagiaWorldHit.IsSpawner(destr);
                int dType = destr != null ? (int)destr.m_destructibleType : 0;
                float hp = destr != null ? destr.m_health : 0f;
                int chopV = destr != null ? (int)destr.m_damages.m_chop : 0;
                e.Kind = MagiaCutRules.ClassifyPlanted(
                    pickable != null, obtainable, aggravates, isPlant, isBuilt,
                    tree != null, log != null, destr != null, spawner, dType, hp, chopV,
                    _planted);
                if (e.Kind == MagiaCutRules.Kind.Skip) return e;
                // Target precedence is pickable, then tree, then log, then destructible.
                e.Target = pickable != null ? (Component)pickable
                    : (tree != null ? (Component)tree : (log != null ? (Component)log : destr));
                // Punkt trafienia = najbliższy punkt collidera od początku odcinka.
                e.Point = col.bounds.ClosestPoint(from);
            }
            catch (Exception ex) { MagiaLog.Site("MagiaLaguzCut.Classify", ex); e.Kind = MagiaCutRules.Kind.Skip; }
            return e;
        }

        // Budżet na klatkę; false, gdy kolejka pusta.
        internal bool Drain()
        {
            _frames++;
            // If the caster is gone or not local, the queue is emptied without executing anything.
            if (_caster == null || _caster != Player.m_localPlayer)
            {
                Entry drop;
                while (_q.TryTake(out drop)) { }
                return false;
            }
            int done = 0;
            // The budget counts only successful actions. Failed Executes and destroyed targets do
            // not use it, so one call can take more than three entries.
            while (done < 3 && _q.TryTake(out var e))
            {
                // A Unity object destroyed since queuing compares equal to null.
                if (e.Target == null) { _skipped++; continue; }
                if (Execute(e)) done++;
            }
            if (done > _peak) _peak = done;
            // Returns true while entries remain, which tells the caller to call again next frame.
            return _q.Count > 0;
        }

        bool Execute(Entry e)
        {
            try
            {
                if (e.Kind == MagiaCutRules.Kind.Harvest)
                {
                    // A failed harvest counts as skipped and does not use the frame budget.
                    if (MagiaWorldHit.TryHarvest((Pickable)e.Target, _caster, _planted)) { _harvested++; return true; }
                    _skipped++; return false;
                }
                float dmg = _dmg;
                // SmallWood damage is recomputed from the destructible's health and chop value.
                // Other kinds use the cast damage unchanged.
                if (e.Kind == MagiaCutRules.Kind.SmallWood)
                {
                    var destr = (Destructible)e.Target;
                    dmg = MagiaCutRules.SmallWoodDamage(_dmg, destr.m_health, (int)destr.m_damages.m_chop);
                }
                MagiaWorldHit.DamageTarget(e.Target, dmg, _tier, e.Point, _dir, _caster);
                _cut++;
                return true;
            }
            catch (Exception ex) { MagiaLog.Site("MagiaLaguzCut.Execute", ex); return false; }
        }

        /// <summary>
        /// Each call adds this flight's counts to the static totals. Calling it twice for one
        /// flight counts them twice.
        /// </summary>
        internal void Finish()
        {
            Flights++;
            Harvested += _harvested; Cut += _cut;
            Dropped += _q.Dropped;
            if (_peak > PeakActions) PeakActions = _peak;
            if (_wide)
            {
                // The harvest report is written only if something was seen or a buffer filled.
                if (_pkSeen.Count > 0 || _bufFull > 0 || _clsH.Count > 0)
                    MagiaLog.Throttled("swiat-zbior",
                        MagiaCutRules.HarvestLine(_pkSeen.Count, _clsH.Count, _noPick,
                            _why, _harvested, _overCap, _bufFull, _planted, _sample),
                        0.5f, LogLevel.Info);
            }
            // The cut summary is logged only if something was harvested, cut or dropped from the
            // queue.
            if (_harvested + _cut > 0 || _q.Dropped > 0)
                MagiaLog.Throttled("swiat-ciecie", "Świat: cięcie Laguz – zebrano " + _harvested + ", ścięto " + _cut +
                    ", pominięto " + _skipped + ", klasyfikacji " + _classified +
                    ", klatek " + _frames + ", najwięcej czynności w klatce " + _peak +
                    (_q.Dropped > 0 ? ", odrzucono z kolejki " + _q.Dropped : ""),
                    0.5f, LogLevel.Info);
        }

        /// <summary>
        /// A class rather than a struct, so one Entry instance is shared between the cache
        /// dictionary and the queue.
        /// </summary>
        sealed class Entry
        {
            internal MagiaCutRules.Kind Kind;
            internal Component Target;
            internal Vector3 Point;
        }
    }
}
