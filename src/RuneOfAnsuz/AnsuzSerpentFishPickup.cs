/*
 * Moves fish that touch the serpent's body-to-mouth segment into the local player's inventory and
 * counts why other fish were skipped. AnsuzSerpentFishPickupRules holds the pure geometry and the
 * ordered skip checks. Tick scans at most every 0.05 s, gathers fish within 0.5 m of the segment,
 * asks the game to pick each eligible one up, and records a pending request in s_ask for 2.5 s.
 * CheckAsked runs before the throttle: it counts a requested fish whose object has become null as
 * taken, and drops a request as unanswered once its time expires. NoCollide and Release separately
 * track collider pairs whose collisions are disabled.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using MagiaRuniczna;
using UnityEngine;

namespace RuneOfAnsuz
{
    internal static class AnsuzSerpentFishPickupRules
    {
        internal const string Key = "WazRybaDoEkwipunkuV1";
        internal const float Radius = 0.5f;
        internal const float BusySeconds = 2.5f;
        internal const float ScanEvery = 0.05f;
        // Odcinek chwytu zaczyna się 0,15 m przed graczem, na wysokości 0,45 m nad stopami.
        internal static float CenterForward { get { return AnsuzSerpentPullRules.ModelCenterZ; } }
        internal static float BodyHeight { get { return 0.45f; } }

        // Koniec odcinka po stronie pyska nigdy nie cofa się za jego początek; przy niepoprawnej wartości bierze najkrótszy pysk.
        internal static float MouthAlong(float mouthForward)
        {
            if (float.IsNaN(mouthForward) || float.IsInfinity(mouthForward)) return AnsuzSerpentPullRules.MouthMin;
            return Math.Max(CenterForward, mouthForward);
        }

        /// <summary>
        /// Returns where the closest point lies along a-b, clamped to 0..1; a degenerate segment
        /// gives 0, meaning point a. Example: a = (0,0,0), b = (2,0,0), p = (3,1,0) gives v = 6 / 4
        /// = 1.5, clamped to 1.
        /// </summary>
        internal static float NearestT(float ax, float ay, float az, float bx, float by, float bz,
            float px, float py, float pz)
        {
            float abx = bx - ax, aby = by - ay, abz = bz - az;
            float len2 = abx * abx + aby * aby + abz * abz;
            if (len2 <= 1e-8f) return 0f;
            float v = ((px - ax) * abx + (py - ay) * aby + (pz - az) * abz) / len2;
            if (float.IsNaN(v)) return 0f;
            return v < 0f ? 0f : (v > 1f ? 1f : v);
        }

        /// <summary>
        /// Continuing that example, the closest point is (2,0,0), so the distance is √2 ≈ 1.41,
        /// well outside the 0.5 m radius.
        /// </summary>
        internal static float DistToSegment(float ax, float ay, float az, float bx, float by, float bz,
            float px, float py, float pz)
        {
            float t = NearestT(ax, ay, az, bx, by, bz, px, py, pz);
            float dx = ax + (bx - ax) * t - px;
            float dy = ay + (by - ay) * t - py;
            float dz = az + (bz - az) * t - pz;
            return (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        internal static bool Within(bool on, float dist)
        {
            // A NaN distance always fails, so bad geometry never grabs a fish.
            return on && !float.IsNaN(dist) && dist <= Radius;
        }

        // Zwraca pierwszy powód pominięcia ryby albo null, gdy można ją podnieść.
        internal static string Skip(bool on, float dist, bool inWater, bool hooked, bool held, bool busy,
            bool hasItem, bool room)
        {
            // The check order decides which reason gets counted. A distant fish out of water is
            // reported as too far, not as out of water.
            if (!on) return "klucz wyłączony";
            if (!Within(true, dist)) return "za daleko";
            if (!inWater) return "poza wodą";
            if (hooked) return "na haczyku";
            if (held) return "ściągana lewym przyciskiem";
            if (busy) return "prośba w toku";
            if (!hasItem) return "bez przedmiotu";
            if (!room) return "brak miejsca";
            return null;
        }
    }

    // Wąż bierze do ekwipunku rybę, która znajdzie się przy jego pysku.
    internal static class AnsuzSerpentFishPickup
    {
        /// <summary>
        /// Pending pickup requests keyed by fish instance ID. An entry blocks new requests for that
        /// fish until its Until time.
        /// </summary>
        private static readonly Dictionary<int, Ask> s_ask = new Dictionary<int, Ask>();
        /// <summary>
        /// Per-reason skip counts shown by DiagText.
        /// </summary>
        private static readonly Dictionary<string, int> s_skip = new Dictionary<string, int>();
        private static float s_next;
        private static int s_asked;
        private static int s_taken;
        private static string s_last = "-";
        private sealed class Ask { internal Fish Fish; internal float Until; internal string Name; }

        internal static bool On
        {
            get { return RuneOfAnsuzPlugin.SerpentFishPickupV1 == null || RuneOfAnsuzPlugin.SerpentFishPickupV1.Value; }
        }

        // Odcinek chwytu od środka modelu do pyska.
        internal static void Segment(Player p, float mouthForward, out Vector3 a, out Vector3 b)
        {
            // Example: with mouthForward 2, a lies 0.15 m and b 2 m ahead, both 0.45 m up. With
            // 0.1, MouthAlong returns 0.15, so a and b coincide and the test becomes a 0.5 m
            // sphere.
            Vector3 at = p.transform.position + Vector3.up * AnsuzSerpentFishPickupRules.BodyHeight;
            Vector3 f = p.transform.forward;
            a = at + f * AnsuzSerpentFishPickupRules.CenterForward;
            b = at + f * AnsuzSerpentFishPickupRules.MouthAlong(mouthForward);
        }

        // Zapamiętuje powód pominięcia na potrzeby diagnostyki.
        private static void Note(string reason)
        {
            s_last = reason;
            int n; s_skip.TryGetValue(reason, out n); s_skip[reason] = n + 1;
        }

        internal static void Tick(Player p)
        {
            if (!On || p == null || p != Player.m_localPlayer || !AnsuzSerpent.LocalOn) return;
            // Called every frame before the scan throttle, so requests settle even between scans.
            CheckAsked();
            if (Time.time < s_next) return;
            s_next = Time.time + AnsuzSerpentFishPickupRules.ScanEvery;
            Vector3 a, b;
            Segment(p, AnsuzSerpent.MouthForward, out a, out b);
            // This static list is cleared and refilled on each scan.
            s_near.Clear();
            foreach (IMonoUpdater u in Fish.Instances)
            {
                Fish f = u as Fish;
                if (f == null || !f.isActiveAndEnabled) continue;
                Vector3 fp = f.transform.position;
                if (AnsuzSerpentFishPickupRules.Within(true,
                    AnsuzSerpentFishPickupRules.DistToSegment(a.x, a.y, a.z, b.x, b.y, b.z, fp.x, fp.y, fp.z)))
                    s_near.Add(f);
            }
            if (s_near.Count == 0) return;
            Inventory inv = p.GetInventory();
            if (inv == null) return;
            foreach (Fish f in s_near)
            {
                if (f == null) continue;
                int id = f.GetInstanceID();
                ItemDrop it = f.GetComponent<ItemDrop>();
                // A fish qualifies if it has an ItemDrop or a pickup item. The room check prefers
                // the ItemDrop data. If the check throws, room stays false and the fish is skipped
                // for lack of room.
                bool item = it != null || f.m_pickupItem != null;
                bool room = false;
                if (item)
                {
                    try { room = it != null ? inv.CanAddItem(it.m_itemData) : inv.CanAddItem(f.m_pickupItem, f.m_pickupItemStackSize); }
                    catch (Exception ex) { MagiaLog.Site("AnsuzSerpentFishPickup.Room", ex); }
                }
                bool busy = s_ask.TryGetValue(id, out Ask prev) && Time.time < prev.Until;
                Vector3 fp2 = f.transform.position;
                float d = AnsuzSerpentFishPickupRules.DistToSegment(a.x, a.y, a.z, b.x, b.y, b.z, fp2.x, fp2.y, fp2.z);
                string skip = AnsuzSerpentFishPickupRules.Skip(true, d, !f.IsOutOfWater(), f.IsHooked(),
                    AnsuzSerpentCatch.IsHeld(f), busy, item, room);
                // Pending-request skips are not counted, so a fish waiting on its owner does not
                // add a count on every scan.
                if (skip != null) { if (skip != "prośba w toku") Note(skip); continue; }
                bool ok = false;
                // Success only records a pending request. The fish counts as taken later in
                // CheckAsked, once its object becomes null.
                try { ok = f.Pickup(p); }
                catch (Exception ex) { MagiaLog.Site("AnsuzSerpentFishPickup.Pickup", ex); }
                if (!ok) { Note("gra odmówiła"); continue; }
                string name = AnsuzSerpentCatch.ItemOf(f);
                s_ask[id] = new Ask { Fish = f, Until = Time.time + AnsuzSerpentFishPickupRules.BusySeconds, Name = name };
                s_asked++;
                long owner = 0;
                // The owner is compared with this client's session ID only to label the log line.
                try { ZNetView n = f.GetComponent<ZNetView>(); if (n != null && n.IsValid()) owner = n.GetZDO().GetOwner(); }
                catch (Exception ex) { MagiaLog.Site("AnsuzSerpentFishPickup.Owner", ex); }
                RuneOfAnsuzPlugin.Log?.LogInfo("Wąż: ryba " + name + " " + d.ToString("0.00") +
                    " m od ciała → prośba o podniesienie, właściciel ZDO " + owner +
                    (owner == ZDOMan.GetSessionID() ? " (ja)" : " (inny klient)") + ", mój numer sesji " +
                    ZDOMan.GetSessionID());
            }
        }

        /// <summary>
        /// The Unity null check also treats destroyed objects as null. Keys are removed after the
        /// loop because a dictionary cannot be changed while it is being enumerated.
        /// </summary>
        private static void CheckAsked()
        {
            if (s_ask.Count == 0) return;
            List<int> gone = null;
            foreach (var kv in s_ask)
            {
                if (kv.Value.Fish == null) { s_taken++; s_last = "podniesiona"; RuneOfAnsuzPlugin.Log?.LogInfo("Wąż: ryba " + kv.Value.Name + " trafiła do ekwipunku (razem " + s_taken + ")"); (gone ?? (gone = new List<int>())).Add(kv.Key); }
                else if (Time.time >= kv.Value.Until) { Note("bez odpowiedzi właściciela"); (gone ?? (gone = new List<int>())).Add(kv.Key); }
            }
            if (gone != null) foreach (int g in gone) s_ask.Remove(g);
        }

        internal static string DiagText()
        {
            var sb = new System.Text.StringBuilder();
            foreach (var kv in s_skip) { if (sb.Length > 0) sb.Append("; "); sb.Append(kv.Key).Append(' ').Append(kv.Value); }
            return "ryby do ekwipunku " + s_taken + " (próśb " + s_asked + "), ostatni powód " + s_last +
                ", pominięte [" + sb + "], klucz " + (On ? "WŁ" : "wył") + ", promień " + AnsuzSerpentFishPickupRules.Radius.ToString("0.0") + " m";
        }

        // Wyłącza kolizje ryby z wężem; Release przywraca je, gdy gracz nie jest już wężem albo kolidery zniknęły.
        private static readonly List<Ign> s_ign = new List<Ign>();
        private static readonly HashSet<long> s_ignKeys = new HashSet<long>();
        private sealed class Ign { internal long Key; internal int PlayerId; internal Collider A; internal Collider B; }
        internal static void NoCollide(Fish f, Player p)
        {
            if (f == null || p == null) return;
            // The fish ID goes in the upper 32 bits, XOR-ed with the player ID as unsigned. The
            // key is added before the try, so a pair that fails part-way is not retried.
            long key = ((long)f.GetInstanceID() << 32) ^ (uint)p.GetInstanceID();
            if (!s_ignKeys.Add(key)) return;
            try
            {
                var fc = f.GetComponentsInChildren<Collider>(true);
                var pc = p.GetComponentsInChildren<Collider>(true);
                // Every fish collider, inactive ones included, is paired with every player
                // collider.
                foreach (var a in fc) foreach (var b in pc)
                {
                    if (a == null || b == null) continue;
                    Physics.IgnoreCollision(a, b, true);
                    s_ign.Add(new Ign { Key = key, PlayerId = p.GetInstanceID(), A = a, B = b });
                }
            }
            catch (Exception ex) { MagiaLog.Site("AnsuzSerpentFishPickup.NoCollide", ex); }
        }
        internal static void Release(List<Player> snakes)
        {
            if (s_ign.Count == 0) return;
            // The loop walks backwards so RemoveAt does not shift entries that have not been
            // visited yet. A pair is kept while both colliders exist and its player is still
            // listed in snakes. A destroyed pair is simply forgotten, and any other pair has its
            // collision restored.
            for (int i = s_ign.Count - 1; i >= 0; i--)
            {
                var g = s_ign[i];
                bool dead = g.A == null || g.B == null;
                bool own = false;
                if (!dead)
                    for (int k = 0; k < snakes.Count; k++)
                        if (snakes[k] != null && snakes[k].GetInstanceID() == g.PlayerId) { own = true; break; }
                if (!dead && own) continue;
                if (!dead) { try { Physics.IgnoreCollision(g.A, g.B, false); } catch (Exception ex) { MagiaLog.Site("AnsuzSerpentFishPickup.Release", ex); } }
                s_ignKeys.Remove(g.Key);
                s_ign.RemoveAt(i);
            }
        }

        private static readonly List<Fish> s_near = new List<Fish>();
    }
}
