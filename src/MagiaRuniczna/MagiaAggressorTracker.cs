/*
 * Tracks two static, time-limited sets of creatures keyed by Unity instance ID: ones that attacked
 * recently (15 s) and ones ordered as a target for a given player pid (120 s). Marking again
 * overwrites the entry and so restarts its window. Expired entries are removed lazily, only when a
 * query finds them, so entries that are never queried stay in the maps. All times come from
 * Time.time. IsAnimalFairGame accepts a creature if it is in either set.
 */
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace MagiaRuniczna
{
    /// <summary>
    /// Pamięta stwory, które niedawno zaatakowały (okno AggressorWindowSec), oraz stwory
    /// wskazane jako cel dla danego właściciela (okno OrderedWindowSec). Taki stwór jest
    /// dozwolonym celem.
    /// </summary>
    public static class MagiaAggressorTracker
    {
        public const float AggressorWindowSec = 15f;
        public const float OrderedWindowSec = 120f;

        /// <summary>
        /// Values are absolute Time.time expiry moments, not durations.
        /// </summary>
        static readonly Dictionary<int, float> s_aggressorUntil = new Dictionary<int, float>(64);
        static readonly Dictionary<int, OrderedEntry> s_ordered = new Dictionary<int, OrderedEntry>(32);

        /// <summary>
        /// One entry per creature: marking it for a second pid replaces the first owner.
        /// </summary>
        struct OrderedEntry { public long Pid; public float Until; }

        public static void MarkAggressor(Character c)
        {
            if (c == null || c.IsDead()) return;
            try
            {
                int key = (c as Object).GetInstanceID();
                // Example: marked at Time.time 100 gives 115; a query at 115 is still true (<=),
                // at 115.1 it is false and the entry is dropped.
                s_aggressorUntil[key] = Time.time + AggressorWindowSec;
            }
            catch (System.Exception e) { MagiaLog.Site("MagiaAggressorTracker.MarkAggressor#1", e); }
        }

        /// <summary>
        /// Stwór wskazany jako cel dla gracza o danym pid – ważne przez OrderedWindowSec sekund.
        /// </summary>
        public static void MarkOrdered(Character c, long ownerPid)
        {
            // Pid 0 means no owner; it is rejected here and in IsOrdered.
            if (c == null || c.IsDead() || ownerPid == 0L) return;
            try
            {
                int key = (c as Object).GetInstanceID();
                s_ordered[key] = new OrderedEntry
                {
                    Pid = ownerPid,
                    Until = Time.time + OrderedWindowSec,
                };
            }
            catch (System.Exception e) { MagiaLog.Site("MagiaAggressorTracker.MarkOrdered#1", e); }
        }

        public static bool WasRecentAggressor(Character c)
        {
            if (c == null) return false;
            try
            {
                int key = (c as Object).GetInstanceID();
                float until;
                if (!s_aggressorUntil.TryGetValue(key, out until)) return false;
                if (Time.time <= until) return true;
                s_aggressorUntil.Remove(key);
            }
            catch (System.Exception e) { MagiaLog.Site("MagiaAggressorTracker.WasRecentAggressor#1", e); }
            return false;
        }

        public static bool IsOrdered(Character c, long ownerPid)
        {
            if (c == null || ownerPid == 0L) return false;
            try
            {
                int key = (c as Object).GetInstanceID();
                OrderedEntry e;
                if (!s_ordered.TryGetValue(key, out e)) return false;
                // A different pid returns false without removing the entry, so it stays valid for
                // its own owner.
                if (e.Pid != ownerPid) return false;
                if (Time.time <= e.Until) return true;
                s_ordered.Remove(key);
            }
            catch (System.Exception ex) { MagiaLog.Site("MagiaAggressorTracker.IsOrdered#1", ex); }
            return false;
        }

        public static bool IsAnimalFairGame(Character animal, long ownerPid)
        {
            // IsOrdered is evaluated only when the creature is not a recent aggressor.
            return WasRecentAggressor(animal) || IsOrdered(animal, ownerPid);
        }
    }
}
