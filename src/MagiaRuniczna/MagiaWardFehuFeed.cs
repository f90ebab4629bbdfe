/*
 * Moves single units of fuel or ore from storage near a ward into smelters within the ward's
 * range, feeding at most two smelters per ward every three seconds. Tick scans the registered
 * smelters. TryFeedOne tries fuel first, then ore. It peeks storage through a ten-second miss
 * cache, and ReserveAndSend then removes one item and sends MR_FehuFeedReq to the smelter's
 * ZNetView. OnFeedReq runs on the smelter owner, re-checks capacity, calls RPC_AddFuel or
 * RPC_AddOre, and replies with MR_FehuFeedAck. Pending and resolved requests share static
 * dictionaries: a nack refunds at once, and an unanswered request is judged after five seconds
 * from the smelter's ZDO.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Managers;
using RuneOfFehu;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// INTEGRACJA Magia + RuneOfFehu: kamień Wards z runą Fehu co 3 s dokłada
    /// rudę/paliwo z pobliskich skrzyń (lub szafy) do pieców w zasięgu – max 2 wpisy na cykl.
    /// Wymagane: ownership kamienia, kamień włączony, zapas > 0.
    /// Dokładanie przez RPC do ownera pieca; brak ACK/nack → zwrot itemu.
    /// </summary>
    internal static class MagiaWardFehuFeed
    {
        // Refleksja Smelter — best-effort.
        private static HarmonyLib.AccessTools.FieldRef<Smelter, int> s_maxOre;
        /// <summary>
        /// EnsureReflect treats a non-null s_getQueue as "already resolved", so if GetQueueSize
        /// cannot be found, all four lookups are retried on every call.
        /// </summary>
        private static System.Reflection.MethodInfo s_getQueue;
        private static System.Reflection.MethodInfo s_getFuel;
        private static System.Reflection.MethodInfo s_isItemAllowed;
        /// <summary>
        /// Per-peer counter for request ids; the smelter owner echoes the id back in the ack, and
        /// only this peer's dictionaries interpret it.
        /// </summary>
        private static long s_reqSeq;

        /// <summary>
        /// Circuit-breaker keys for MagiaLog.ShouldRun, so ore and fuel can be blocked
        /// independently; the same strings label the site when the owner's RPC_AddOre or
        /// RPC_AddFuel call throws.
        /// </summary>
        internal const string SiteAddOre = "MagiaWardFehuFeed.ReqAddOre";
        internal const string SiteAddFuel = "MagiaWardFehuFeed.ReqAddFuel";

        /// <summary>
        /// Next allowed scan time per ward, keyed by Unity instance id; this class only adds or
        /// overwrites entries.
        /// </summary>
        private static readonly Dictionary<int, float> s_nextAt = new Dictionary<int, float>(8);
        /// <summary>
        /// Requests whose item has already been removed from storage but whose outcome is not yet
        /// known; each entry carries what a refund needs.
        /// </summary>
        private static readonly Dictionary<long, Pending> s_pending = new Dictionary<long, Pending>();
        /// <summary>ACK/timeout może nadejść wielokrotnie – wynik pamiętany przez 60 s.</summary>
        private static readonly Dictionary<long, Resolved> s_resolved = new Dictionary<long, Resolved>();

        /// <summary>
        /// Snapshot taken at send time; a refund uses these values, not the ward's current position
        /// or range.
        /// </summary>
        private struct Pending
        {
            public string Prefab;
            public int Kind; // 0 ore, 1 fuel
            public float SentAt;
            /// <summary>
            /// Ward position and range are stored so the refunded item goes back into storage
            /// around the place it was taken from.
            /// </summary>
            public Vector3 WardPos;
            public float Range;
            /// <summary>Piec, do którego zarezerwowano item — timeout porównuje kolejkę.</summary>
            public ZDOID Smelter;
            /// <summary>
            /// Ore queue length or floored fuel at send time (0 when reflection is unavailable);
            /// TickTimeouts compares it with the ZDO reading five seconds later.
            /// </summary>
            public int QueueAtSend;
        }

        /// <summary>
        /// Outcome of an id kept for 60 s, so a second ack, or an ack arriving after the timeout
        /// already decided, is ignored instead of refunding twice.
        /// </summary>
        private struct Resolved
        {
            public bool Refunded;
            public float At;
        }

        /// <summary>
        /// Called before any reflected call. Every use null-checks the cached members, so a member
        /// that is not found falls back to the public m_maxOre, a queue of 0, a fuel level of 0, or
        /// no item filtering.
        /// </summary>
        internal static void EnsureReflect()
        {
            if (s_getQueue != null) return;
            try
            {
                s_maxOre = HarmonyLib.AccessTools.FieldRefAccess<Smelter, int>("m_maxOre");
                s_getQueue = HarmonyLib.AccessTools.Method(typeof(Smelter), "GetQueueSize");
                s_getFuel = HarmonyLib.AccessTools.Method(typeof(Smelter), "GetFuel");
                // Looked up with exactly one string parameter; when absent, ore candidates are not
                // filtered by it.
                s_isItemAllowed = HarmonyLib.AccessTools.Method(typeof(Smelter), "IsItemAllowed", new System.Type[] { typeof(string) });
            }
            catch (Exception e) { MagiaLog.Site("MagiaWardFehuFeed.Reflect", e); }
        }

        /// <summary>Rejestruje na smelterze RPC żądania dokładania i ACK.</summary>
        internal static void RegisterSmelter(Smelter sm)
        {
            try
            {
                if (sm == null) return;
                // The ZNetView may sit on a parent object, so the parents are searched when the
                // smelter's own GameObject has none.
                var nv = sm.GetComponent<ZNetView>() ?? sm.GetComponentInParent<ZNetView>();
                if (nv == null || !nv.IsValid()) return;
                // Request arguments: kind (0 ore, 1 fuel), prefab name, request id. The smelter
                // and view are captured in the closure, so each smelter instance needs its own
                // registration.
                nv.Register<int, string, long>("MR_FehuFeedReq", (sender, kind, prefab, reqId) =>
                    OnFeedReq(sm, nv, sender, kind, prefab, reqId));
                // ok travels as an int (1 accepted, 0 rejected); it is resolved against s_pending
                // on the peer that receives the ack.
                nv.Register<long, int>("MR_FehuFeedAck", (sender, reqId, ok) => OnFeedAck(reqId, ok != 0));
            }
            catch (Exception e) { MagiaLog.Site("MagiaWardFehuFeed.RegisterSmelter", e); }
        }

        /// <summary>max(50, RuneOfFehuPlugin.RadiusFor(4)) gdy zasięg broni brak/<= 0.1.</summary>
        internal static float RangeOf(MagiaWardGunRules.Gun g)
        {
            // Example: a gun range of 30 is used as is; 0 or 0.05 falls back to the larger of 50
            // and RadiusFor(4), and an exception there yields 50.
            if (g != null && g.Range > 0.1f) return g.Range;
            try { return Mathf.Max(50f, RuneOfFehu.RuneOfFehuPlugin.RadiusFor(4)); }
            catch (Exception e) { MagiaLog.Site("MagiaWardFehuFeed.Range", e); return 50f; }
        }

        internal static void Tick(MagiaWardGun ward, MagiaWardGunRules.Gun g)
        {
            // Only rune 10 feeds. Timeouts are processed before the rate limit, so refunds still
            // happen on ticks that scan nothing.
            if (ward == null || g == null || g.Rune != 10) return;
            TickTimeouts();
            int wid = ward.GetInstanceID();
            float now = Time.time;
            // The cooldown is stored only after the ownership, on-state and Zapas checks pass, so
            // a ward that is off or empty is re-checked on every call.
            if (s_nextAt.TryGetValue(wid, out float nextAt) && now < nextAt) return;
            long pf = MagiaFpsProbe.BeginTs("Fehu"); try
            {
            EnsureReflect();
            var nv = ward.GetComponent<ZNetView>();
            bool isOwner = nv != null && nv.IsValid() && nv.IsOwner();
            if (!MagiaWardFehuFeedRules.MayStartFeed(isOwner, ward.WardOn, true))
            {
                if (!isOwner) MagiaLog.Once("fehu.feed.skip.ward", "Fehu758: skip – brak ownership kamienia", LogLevel.Warning);
                else if (!ward.WardOn) MagiaLog.Once("fehu.feed.skip.off", "Fehu758: skip – kamień wyłączony (ZDOVars.s_enabled default=false; włącz [E])", LogLevel.Warning);
                return;
            }
            // With Zapas at or below 0.001, nothing is fed and no cooldown is started.
            if (ward.Zapas <= 0.001f) return;
            s_nextAt[wid] = now + 3f;

            // Example: a gun range of 50 with RangeMul 1.5 gives 75, used both for smelter
            // distance and for every storage search and refund.
            float range = RangeOf(g) * ward.RangeMul;
            var wardPos = ward.transform.position;
            int fed = 0, dbgStations = 0, dbgInRange = 0, fullOrBlocked = 0;
            // One-off probe that logs north stations without a Smelter component; it does not
            // change which smelters are fed.
            ProbeNorthStations();
            foreach (var sm in MagiaObjRegistry.Smelters())
            {
                // Two successful feeds end the scan for this ward; a null entry also ends it,
                // rather than skipping to the next smelter.
                if (sm == null || fed >= 2) break; // co tick <= 2 wpisy/ward.
                string smP = Utils.GetPrefabName(sm.gameObject);
                if (!MagiaWardFehuFeedRules.MayFeedNamedStation(smP, true)) continue;
                dbgStations++;
                if (!MagiaWardFehuFeedRules.InRange(Vector3.Distance(wardPos, sm.transform.position), range)) continue;
                dbgInRange++;
                // Smelters whose view is missing or invalid are skipped, because the request RPC
                // needs a valid ZNetView.
                var snv = sm.GetComponent<ZNetView>() ?? sm.GetComponentInParent<ZNetView>();
                if (snv == null || !snv.IsValid()) continue;
                // true means one item has already left storage and a request is in flight; false
                // covers a full smelter, a blocked circuit breaker, and missing stock.
                if (TryFeedOne(sm, snv, wardPos, range)) fed++;
                else fullOrBlocked++; // pełny/zablokowany/brak zasobu
            }
            // Once-only log, so only the counters of the first completed scan are written.
            MagiaLog.Once("fehu.feed.tick", "Fehu758: tick range=" + range.ToString("0.#") + " smelters=" + dbgStations + " inRange=" + dbgInRange + " reserved=" + fed + " noSrcOrFull=" + fullOrBlocked, LogLevel.Warning);
            }
            catch (Exception e) { MagiaLog.Site("MagiaWardFehuFeed.Tick", e); }
            finally { MagiaFpsProbe.EndTs(pf, "Fehu"); }
        }

        // Timeout po 5 s: zwrot itemu, gdy kolejka/paliwo pieca nie urosły.
        private static void TickTimeouts()
        {
            // Resolved outcomes are pruned first, so that dictionary holds roughly the last minute
            // of requests.
            PruneResolved();
            if (s_pending.Count == 0) return;
            float now = Time.time;
            List<long> exp = null;
            // Expired ids are collected first because a dictionary cannot be modified while it is
            // being enumerated.
            foreach (var kv in s_pending) if (now - kv.Value.SentAt >= 5f) (exp ?? (exp = new List<long>())).Add(kv.Key);
            if (exp == null) return;
            foreach (long id in exp)
            {
                var p = s_pending[id];
                // Reads the smelter's ZDO by id rather than calling its component; -1 means the
                // value could not be read.
                int q = ReadSmelterMetric(p.Smelter, p.Kind);
                // The decision is delegated; the log wording treats a grown queue or fuel value as
                // accepted. Example: 3 at send and 4 now logs "accepted".
                bool refund = MagiaWardFehuFeedRules.TimeoutShouldRefund(p.Kind, p.QueueAtSend, q);
                s_pending.Remove(id);
                // The outcome is stored before refunding, so an ack that arrives later for this id
                // finds it resolved and does nothing.
                s_resolved[id] = new Resolved { Refunded = refund, At = now };
                if (refund)
                {
                    RefundOne(p.WardPos, p.Range, p.Prefab);
                    MagiaLog.Throttled("fehu.feed.timeout.refund", "Fehu4165: timeout req=" + id + " refund " + p.Prefab + " q=" + p.QueueAtSend + "→" + q, 5f, LogLevel.Info);
                }
                else MagiaLog.Throttled("fehu.feed.timeout.ok", "Fehu4165: timeout req=" + id + " accepted (queue grew) " + p.Prefab + " q=" + p.QueueAtSend + "→" + q, 5f, LogLevel.Info);
            }
        }

        private static void PruneResolved()
        {
            if (s_resolved.Count == 0) return;
            float now = Time.time;
            List<long> rm = null;
            // Outcomes are kept for 60 s; after that, an ack for the id is dropped because
            // s_pending no longer has it either.
            foreach (var kv in s_resolved) if (now - kv.Value.At >= 60f) (rm ?? (rm = new List<long>())).Add(kv.Key);
            if (rm == null) return;
            foreach (long k in rm) s_resolved.Remove(k);
        }

        // queue=Int(Queued); fuel=Float(fuel).
        private static int ReadSmelterQueue(ZDOID uid) { return ReadSmelterMetric(uid, 0); }
        /// <summary>
        /// Returns -1 on every failure path: no id, no ZDOMan, a missing or invalid ZDO, a missing
        /// fuel value, or an exception. Callers can therefore tell "unknown" apart from an empty
        /// smelter.
        /// </summary>
        private static int ReadSmelterMetric(ZDOID uid, int kind)
        {
            try
            {
                if (uid == ZDOID.None || ZDOMan.instance == null) return -1;
                var z = ZDOMan.instance.GetZDO(uid);
                if (z == null || !z.IsValid()) return -1;
                if (kind != 0) // fuel (float smelter)
                {
                    float f = z.GetFloat("fuel".GetStableHashCode(), -1f);
                    if (f < 0f) return -1;
                    // The 0.001 nudge keeps values like 2.9995 from flooring to 2. Examples: 3.0
                    // gives 3, 2.5 gives 2.
                    return (int)System.Math.Floor(f + 0.001f);
                }
                // Ore is read from the queued-count ZDO key, with -1 when the key is absent.
                return z.GetInt(ZDOVars.s_queued, -1);
            }
            catch (Exception e) { MagiaLog.Site("MagiaWardFehuFeed.ReadQ", e); return -1; }
        }

        /// <summary>
        /// Probe state: it finishes when a north prefab is found, when more than 60 tries have
        /// passed, or when an exception occurs; past 180 tries it stops regardless.
        /// </summary>
        private static bool s_northProbed;
        private static int s_northTries;

        /// <summary>Sprawdza, czy FrostKiln/FrostFoundry (gdy załadowane) mają komponent Smelter.</summary>
        private static void ProbeNorthStations()
        {
            // Runs at the start of every feed scan until finished; the try counter advances even
            // when the scene is not ready yet.
            if (s_northProbed || s_northTries > 180) return;
            s_northTries++;
            try
            {
                var zns = ZNetScene.instance;
                if (zns == null) return;
                string[] pref = { "piece_FrostKiln", "piece_FrostFoundry" };
                int hits = 0;
                for (int pi = 0; pi < pref.Length; pi++)
                {
                    var pg = zns.GetPrefab(pref[pi]);
                    if (pg == null) continue;
                    hits++;
                    if (pg.GetComponent<Smelter>() == null && pg.GetComponentInChildren<Smelter>(true) == null)
                        MagiaLog.Once("fehu.north.nosmelter." + pref[pi], "Fehu: " + pref[pi] + " nie ma komponentu Smelter – pomijam automatyczne dokładanie.", LogLevel.Warning);
                }
                // If neither prefab is registered yet, the probe retries on later scans until the
                // 61st try.
                if (hits > 0 || s_northTries > 60) s_northProbed = true;
            }
            catch (Exception e) { MagiaLog.Site("MagiaWardFehuFeed.ProbeNorth", e); s_northProbed = true; }
        }

        /// <summary>Najpierw paliwo (m_fuelItem), potem ruda (m_conversion.m_from). Peek w zasięgu → rezerwacja (zabranie z kontenera) → RPC do ownera pieca.</summary>
        private static bool TryFeedOne(Smelter sm, ZNetView snv, Vector3 wardPos, float range)
        {
            // Dwa niezależne klucze — zablokowany Ore nie blokuje Fuel (i odwrotnie).
            bool oreAllow = MagiaLog.ShouldRun(SiteAddOre);
            // Both keys are read up front; when both are blocked, no storage is peeked at all.
            bool fuelAllow = MagiaLog.ShouldRun(SiteAddFuel);
            if (!oreAllow && !fuelAllow) return false;

            // --- Paliwo ---
            if (fuelAllow && sm.m_fuelItem != null && sm.m_maxFuel > 0.01f)
            {
                float curFuel = 0f;
                // If GetFuel was not resolved or throws, current fuel counts as 0.
                try { if (s_getFuel != null) curFuel = (float)s_getFuel.Invoke(sm, null); }
                catch (Exception e) { MagiaLog.Site("MagiaWardFehuFeed.GetFuel", e); }
                if (MagiaWardFehuFeedRules.CanAddFuel(curFuel, sm.m_maxFuel))
                {
                    string fp = sm.m_fuelItem.gameObject != null ? Utils.GetPrefabName(sm.m_fuelItem.gameObject) : "";
                    if (!string.IsNullOrEmpty(fp))
                    {
                        // The prefab name is non-empty here, so the peek matches by normalized
                        // name and the match delegate goes unused. If no fuel is found, the code
                        // falls through to ore for the same smelter, so a smelter still gets at
                        // most one item per scan.
                        if (PeekOneNear(wardPos, range, fp, (name) => MagiaWardFehuFeedRules.IsFuelItem(fp, name), "fuel"))
                            return ReserveAndSend(sm, snv, wardPos, range, fp, 1);
                        MagiaLog.Throttled("fehu.feed.missing.fuel", "Fehu758: missing fuel=" + fp + " (ore looked up separately)", 8f, LogLevel.Info);
                    }
                }
            }

            if (!oreAllow) return false;

            // --- Ruda (m_conversion + IsItemAllowed) ---
            int maxOre = sm.m_maxOre;
            // The reflected m_maxOre value overrides the public field whenever the accessor
            // exists.
            try { if (s_maxOre != null) maxOre = s_maxOre(sm); } catch (Exception e) { MagiaLog.Site("MagiaWardFehuFeed.MaxOre", e); }
            int queue = 0;
            try { if (s_getQueue != null) queue = (int)s_getQueue.Invoke(sm, null); }
            catch (Exception e) { MagiaLog.Site("MagiaWardFehuFeed.Queue", e); }
            // Without GetQueueSize the queue counts as 0, so the capacity check then relies on
            // maxOre alone.
            if (!MagiaWardFehuFeedRules.CanAddOre(queue, maxOre)) return false;

            // Collects the name of every conversion input; entries with no source item, no
            // GameObject or an empty name are skipped.
            var from = new List<string>();
            if (sm.m_conversion != null)
                foreach (var ic in sm.m_conversion)
                {
                    if (ic == null || ic.m_from == null) continue;
                    string n = ic.m_from.gameObject != null ? Utils.GetPrefabName(ic.m_from.gameObject) : "";
                    if (!string.IsNullOrEmpty(n)) from.Add(n);
                }
            if (from.Count == 0) return false;

            // Candidates are tried in conversion order, and the first one that passes
            // IsItemAllowed and is found in storage is reserved. If IsItemAllowed throws, the
            // candidate is still tried.
            for (int i = 0; i < from.Count; i++)
            {
                string cand = from[i];
                if (string.IsNullOrEmpty(cand)) continue;
                if (s_isItemAllowed != null)
                {
                    try { if (!(bool)s_isItemAllowed.Invoke(sm, new object[] { cand })) continue; }
                    catch (Exception e) { MagiaLog.Site("MagiaWardFehuFeed.Allowed", e); }
                }
                // The candidate name is non-empty, so matching is by that exact normalized name;
                // the OreMatches delegate only applies to an unnamed peek.
                if (!PeekOneNear(wardPos, range, cand, (name) => MagiaWardFehuFeedRules.OreMatches(from, name), "ore")) continue;
                return ReserveAndSend(sm, snv, wardPos, range, cand, 0);
            }
            // Logged at most once per 60 s, listing every input this smelter accepts.
            MagiaLog.Throttled("fehu.feed.missing.ore", "Fehu758: missing ore in range (need: " + string.Join(",", from) + ")", 60f, LogLevel.Info);
            return false;
        }

        /// <summary>
        /// Removes the item before sending. If the take fails, nothing has changed and false is
        /// returned. After a successful take, either the request is pending or the item is
        /// refunded.
        /// </summary>
        private static bool ReserveAndSend(Smelter sm, ZNetView snv, Vector3 wardPos, float range, string prefab, int kind)
        {
            // ShouldRun ponownie – site mógł zostać zablokowany po peeku.
            if (kind == 0 && !MagiaLog.ShouldRun(SiteAddOre)) return false;
            if (kind == 1 && !MagiaLog.ShouldRun(SiteAddFuel)) return false;
            // Rezerwacja: pobierz jedną sztukę z kontenera/szafy w zasięgu.
            if (!TakeOneNear(wardPos, range, prefab, (name) => MagiaWardFehuFeedRules.Norm(name) == MagiaWardFehuFeedRules.Norm(prefab))) return false;
            // Stan kolejki/paliwa w chwili wysłania – do porównania przy timeoucie.
            long reqId = ++s_reqSeq;
            var sz = snv.GetZDO();
            int qSend = 0;
            try
            {
                if (kind == 0) { if (s_getQueue != null) qSend = (int)s_getQueue.Invoke(sm, null); }
                else { float fs = 0f; if (s_getFuel != null) fs = (float)s_getFuel.Invoke(sm, null); qSend = (int)System.Math.Floor(fs + 0.001f); }
            }
            catch (Exception e) { MagiaLog.Site("MagiaWardFehuFeed.QAtSend", e); }
            // The pending entry is recorded before the RPC, so an ack handled during or after the
            // call always finds it. With no ZDO the id is ZDOID.None, and the timeout then reads
            // -1.
            s_pending[reqId] = new Pending { Prefab = prefab, Kind = kind, SentAt = Time.time, WardPos = wardPos, Range = range, Smelter = sz != null ? sz.m_uid : ZDOID.None, QueueAtSend = qSend };
            // If sending throws, the reservation is undone at once: the pending entry is removed
            // and the item refunded.
            try { snv.InvokeRPC("MR_FehuFeedReq", kind, prefab, reqId); return true; }
            catch (Exception e) { MagiaLog.Site("MagiaWardFehuFeed.Send", e); s_pending.Remove(reqId); RefundOne(wardPos, range, prefab); return false; }
        }

        /// <summary>Na ownerze smeltera: bramka ShouldRun + CanAdd*, potem RPC_AddFuel/RPC_AddOre i ACK do sendera.</summary>
        private static void OnFeedReq(Smelter sm, ZNetView nv, long sender, int kind, string prefab, long reqId)
        {
            try
            {
                // Only the smelter owner acts. A non-owner drops the request without replying, so
                // the sender falls back to the 5 s timeout.
                if (sm == null || nv == null || !nv.IsValid() || !nv.IsOwner()) return;
                EnsureReflect();
                bool ok = false;
                // Capacity is re-checked here because the sender read the smelter earlier, and
                // several wards may feed the same smelter at once.
                if (kind == 1)
                {
                    if (!MagiaLog.ShouldRun(SiteAddFuel)) { MagiaLog.Once("fehu.feed.stop.fuel", "Fehu758: STOP AddFuel – circuit-breaker (no more ops)", LogLevel.Warning); }
                    else
                    {
                        float curFuel = 0f;
                        try { if (s_getFuel != null) curFuel = (float)s_getFuel.Invoke(sm, null); }
                        catch (Exception e) { MagiaLog.Site("MagiaWardFehuFeed.ReqFuel", e); }
                        if (MagiaWardFehuFeedRules.CanAddFuel(curFuel, sm.m_maxFuel))
                            try { nv.InvokeRPC("RPC_AddFuel"); ok = true; } catch (Exception e) { MagiaLog.Site(SiteAddFuel, e); }
                    }
                }
                else
                {
                    if (!MagiaLog.ShouldRun(SiteAddOre)) { MagiaLog.Once("fehu.feed.stop.ore", "Fehu758: STOP AddOre – circuit-breaker (no more ops)", LogLevel.Warning); }
                    else
                    {
                        int maxOre = sm.m_maxOre;
                        try { if (s_maxOre != null) maxOre = s_maxOre(sm); } catch (Exception e) { MagiaLog.Site("MagiaWardFehuFeed.ReqMax", e); }
                        int queue = 0;
                        try { if (s_getQueue != null) queue = (int)s_getQueue.Invoke(sm, null); }
                        catch (Exception e) { MagiaLog.Site("MagiaWardFehuFeed.ReqQ", e); }
                        if (MagiaWardFehuFeedRules.CanAddOre(queue, maxOre) && !string.IsNullOrEmpty(prefab))
                            try { nv.InvokeRPC("RPC_AddOre", prefab, false); ok = true; } catch (Exception e) { MagiaLog.Site(SiteAddOre, e); }
                    }
                }
                // A remote sender gets an ack RPC; when the sender is 0 or this peer, the ack is
                // applied directly. If anything above throws, no ack is sent and the sender's
                // timeout decides.
                try { if (sender != 0 && sender != ZDOMan.GetSessionID()) nv.InvokeRPC(sender, "MR_FehuFeedAck", reqId, ok ? 1 : 0); else OnFeedAck(reqId, ok); }
                catch (Exception e) { MagiaLog.Site("MagiaWardFehuFeed.AckSend", e); }
            }
            catch (Exception e) { MagiaLog.Site("MagiaWardFehuFeed.OnFeedReq", e); }
        }

        private static void OnFeedAck(long reqId, bool ok)
        {
            try
            {
                if (s_resolved.TryGetValue(reqId, out _)) return; // już rozstrzygnięte (timeout albo wcześniejszy ack)
                // An id unknown here, such as another peer's request or one older than the
                // resolved window, is ignored.
                if (!s_pending.TryGetValue(reqId, out var p)) return;
                s_pending.Remove(reqId);
                // Accepted: no refund; the outcome is recorded so a later timeout or duplicate ack
                // does nothing.
                if (ok) { s_resolved[reqId] = new Resolved { Refunded = false, At = Time.time }; return; }
                // Nack = jawne odrzucenie: refund od razu, bez czekania 5 s.
                s_resolved[reqId] = new Resolved { Refunded = true, At = Time.time };
                RefundOne(p.WardPos, p.Range, p.Prefab);
                MagiaLog.Throttled("fehu.feed.nack", "Fehu758: nack req=" + reqId + " refund " + p.Prefab + " (explicit reject)", 5f, LogLevel.Info);
            }
            catch (Exception e) { MagiaLog.Site("MagiaWardFehuFeed.OnFeedAck", e); }
        }

        /// <summary>
        /// Return order: the first writable container in range that accepts the item, then the
        /// first wardrobe in range, and otherwise a ground drop at the given position.
        /// </summary>
        private static void RefundOne(Vector3 at, float range, string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) return;
            try
            {
                foreach (var c in MagiaCraftFromContainers.Nearby(at))
                {
                    if (c == null) continue;
                    if (!MagiaWardFehuFeedRules.InRange(Vector3.Distance(at, c.transform.position), range)) continue;
                    // claim=true may take ownership of an idle container so the owner makes the
                    // inventory change.
                    if (!ChestWritable(c, true)) continue;
                    var inv = c.GetInventory(); if (inv == null) continue;
                    var ip = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
                    if (ip == null) continue;
                    var drop = ip.GetComponent<ItemDrop>();
                    if (drop == null) continue;
                    // Adds a fresh one-unit copy of the prefab's item data, not the item instance
                    // that was removed.
                    var data = drop.m_itemData.Clone(); data.m_stack = 1;
                    // When AddItem fails, for example because the inventory is full, the next
                    // container is tried.
                    if (inv.AddItem(data)) return;
                }
                // Potem szafa w zasięgu; gdy nie przyjmie – upuszczenie na ziemię.
                if (MagiaSzafa.Enabled)
                    foreach (var sx in MagiaSzafaPiece.All())
                    {
                        if (sx == null || !MagiaWardFehuFeedRules.InRange(Vector3.Distance(at, sx.transform.position), range)) continue;
                        // The deposit is asynchronous; its callback drops the item on the ground
                        // if less than one unit was stored. Only the first wardrobe in range is
                        // asked.
                        MagiaSzafaNet.RequestDeposit(sx, prefab, 1, 0, 1, (got) => { if (got < 1) DropOne(at, prefab); });
                        return;
                    }
                DropOne(at, prefab);
            }
            catch (Exception e) { MagiaLog.Site("MagiaWardFehuFeed.RefundOne", e); }
        }

        private static void DropOne(Vector3 at, string prefab)
        {
            try
            {
                var ip = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
                if (ip == null) return;
                // Spawned one unit above the given position as a one-item stack.
                var go = UnityEngine.Object.Instantiate(ip, at + Vector3.up, Quaternion.identity);
                var d = go != null ? go.GetComponent<ItemDrop>() : null;
                if (d != null) d.SetStack(1);
            }
            catch (Exception e) { MagiaLog.Site("MagiaWardFehuFeed.DropOne", e); }
        }

        /// <summary>Negatywny cache peeka (klucz: zaokrąglona pozycja + prefab) na 10 s.</summary>
        private static readonly Dictionary<string, float> s_missUntil818 = new Dictionary<string, float>();

        /// <summary>
        /// Example: position (12.4, 5, -7.6) with prefab Coal gives "12,-8:Coal". Height is
        /// ignored, and any positions that round to the same x and z share an entry.
        /// </summary>
        private static string MissKey818(Vector3 at, string prefab)
        {
            return Mathf.RoundToInt(at.x) + "," + Mathf.RoundToInt(at.z) + ":" + (prefab ?? "");
        }

        private static bool PeekOneNear(Vector3 at, float range, string preferPrefab, Func<string, bool> match, string kindTag = "item")
        {
            // A miss blocks further peeks for this prefab at this spot for 10 s, so empty storage
            // is not rescanned on every 3 s tick; a hit clears the block.
            string mk = MissKey818(at, preferPrefab ?? "");
            if (s_missUntil818.TryGetValue(mk, out float mu) && Time.time < mu) return false;
            bool hit = PeekOneNearCore(at, range, preferPrefab, match, kindTag);
            if (hit) s_missUntil818.Remove(mk);
            else s_missUntil818[mk] = Time.time + 10f;
            // Past 256 entries the whole cache is cleared, not evicted entry by entry.
            if (s_missUntil818.Count > 256) s_missUntil818.Clear();
            return hit;
        }

        private static bool PeekOneNearCore(Vector3 at, float range, string preferPrefab, Func<string, bool> match, string kindTag)
        {
            bool found = false;
            var log = new StringBuilder();
            log.Append("Fehu758: chests kind=").Append(kindTag).Append(" prefer=").Append(preferPrefab ?? "?").Append(" range=").Append(range.ToString("0.#"));
            // Szafa najpierw, gdy podano preferPrefab; trafienie w szafie pomija skrzynie.
            if (!string.IsNullOrEmpty(preferPrefab) && MagiaSzafa.Enabled)
            {
                try
                {
                    foreach (var sx in MagiaSzafaPiece.All())
                    {
                        if (sx == null) continue;
                        float ds = Vector3.Distance(at, sx.transform.position);
                        bool inR = MagiaWardFehuFeedRules.InRange(ds, range);
                        // A wardrobe hit sets found, and the container callback then returns
                        // immediately, so chests are skipped.
                        int nSx = inR ? sx.CountCraftable(preferPrefab) : 0;
                        if (inR && nSx > 0) { found = true; log.Append(" | szafa d=").Append(ds.ToString("0.0")).Append(" ok n=").Append(nSx); }
                        else if (inR) log.Append(" | szafa d=").Append(ds.ToString("0.0")).Append(" ").Append(MagiaWardFehuFeedRules.ChestRejectReason(true, true, false, false));
                    }
                }
                catch (Exception e) { MagiaLog.Site("MagiaWardFehuFeed.PeekSzafa", e); }
            }
            // A container can appear both in the nearby list and in the registry; the instance-id
            // set keeps it from being inspected twice.
            var seen = new HashSet<int>();
            int far = 0;
            System.Action<Container, string> consider = (o, src) =>
            {
                if (o == null || found || !seen.Add(o.GetInstanceID())) return;
                float d = Vector3.Distance(at, o.transform.position);
                bool inr = MagiaWardFehuFeedRules.InRange(d, range);
                // Containers out of range are only counted for the log.
                if (!inr) { far++; return; }
                // Wardrobe containers are rejected here; wardrobes are read only through their own
                // CountCraftable path above.
                if (o.GetComponent<MagiaSzafaCollectorPiece>() != null || o.GetComponent<MagiaSzafaPiece>() != null) { log.Append(" | ").Append(src).Append(" ").Append(MagiaWardFehuFeedRules.ChestRejectReason(true, true, false, true)); return; }
                // claim=false: peeking never takes ownership, so an unowned but idle container
                // passes.
                if (!ChestWritable(o, false)) { log.Append(" | ").Append(src).Append(" w użyciu"); return; }
                var inv = inr ? o.GetInventory() : null;
                bool ownerOk = inv != null;
                bool has = false; string first = "";
                if (ownerOk)
                {
                    foreach (var it in inv.GetAllItems())
                    {
                        if (it == null || it.m_stack <= 0 || it.m_dropPrefab == null) continue;
                        string n = Utils.GetPrefabName(it.m_dropPrefab);
                        if (first.Length == 0) first = n;
                        // With a preferred prefab, matching is by normalized name only; the match
                        // delegate is used only when no prefab is given.
                        if (!string.IsNullOrEmpty(preferPrefab))
                        {
                            if (MagiaWardFehuFeedRules.Norm(n) == MagiaWardFehuFeedRules.Norm(preferPrefab)) { has = true; break; }
                        }
                        else if (match != null && match(n)) { has = true; break; }
                    }
                }
                string verdict = MagiaWardFehuFeedRules.ChestRejectReason(inr, ownerOk, has, false);
                log.Append(" | ").Append(src).Append(" d=").Append(d.ToString("0.0")).Append(" ").Append(verdict);
                if (first.Length > 0) log.Append(" first=").Append(first);
                // found is set only when ChestRejectReason returns exactly "ok".
                if (verdict == "ok") found = true;
            };
            try { foreach (var c in MagiaCraftFromContainers.Nearby(at)) { if (found) break; consider(c, "cfc"); } }
            catch (Exception e) { MagiaLog.Site("MagiaWardFehuFeed.PeekChestCfc", e); }
            try { foreach (var c in MagiaObjRegistry.Containers()) { if (found) break; consider(c, "reg"); } }
            catch (Exception e) { MagiaLog.Site("MagiaWardFehuFeed.PeekChestReg", e); }
            log.Append(" | dalekich=").Append(far);
            // The per-container diagnostic line is throttled to one per 60 s.
            MagiaLog.Throttled("fehu.feed.chests", log.ToString(), 60f, LogLevel.Info);
            return found;
        }

        /// <summary>
        /// Mirrors the peek order (wardrobe, then nearby containers, then the registry), but
        /// removes one unit.
        /// </summary>
        private static bool TakeOneNear(Vector3 at, float range, string preferPrefab, Func<string, bool> match)
        {
            // Preferuj szafę dla szukanego preferPrefab (rezerwacja ze szafy).
            if (!string.IsNullOrEmpty(preferPrefab) && MagiaSzafa.Enabled)
            {
                try
                {
                    foreach (var sx in MagiaSzafaPiece.All())
                    {
                        if (sx == null || !MagiaWardFehuFeedRules.InRange(Vector3.Distance(at, sx.transform.position), range)) continue;
                        // Success requires TakeCraftable to report at least one unit taken;
                        // otherwise the next wardrobe is tried.
                        if (sx.CountCraftable(preferPrefab) > 0 && sx.TakeCraftable(preferPrefab, 1) > 0) return true;
                    }
                }
                catch (Exception e) { MagiaLog.Site("MagiaWardFehuFeed.Szafa", e); }
            }
            var seen = new HashSet<int>();
            // Dedupes by instance id and skips wardrobe containers, containers out of range, and
            // containers that cannot be written to.
            bool Try(Container c)
            {
                if (c == null) return false;
                if (!seen.Add(c.GetInstanceID())) return false;
                if (c.GetComponent<MagiaSzafaCollectorPiece>() != null || c.GetComponent<MagiaSzafaPiece>() != null) return false;
                if (!MagiaWardFehuFeedRules.InRange(Vector3.Distance(at, c.transform.position), range)) return false;
                // claim=true: an idle unowned container is claimed first and is skipped if
                // ownership did not take effect immediately.
                if (!ChestWritable(c, true)) return false;
                return TryTakeFromInv(c.GetInventory(), preferPrefab, match);
            }
            try { foreach (var c in MagiaCraftFromContainers.Nearby(at)) if (Try(c)) return true; }
            catch (Exception e) { MagiaLog.Site("MagiaWardFehuFeed.Chest", e); }
            try { foreach (var c in MagiaObjRegistry.Containers()) if (Try(c)) return true; }
            catch (Exception e) { MagiaLog.Site("MagiaWardFehuFeed.ChestReg", e); }
            return false;
        }

        /// <summary>Tylko skrzynie posiadane albo nieużywane; przy claim przejmuje ownership.</summary>
        internal static bool ChestWritable(Container c, bool claim)
        {
            // An owned container is writable even while in use. Otherwise it must be idle by both
            // Container.IsInUse and the ZDO in-use flag. Without claim that is enough; with claim,
            // ownership is requested and the result is whether it took effect at once.
            try
            {
                if (c == null) return false;
                var nv = c.GetComponent<ZNetView>() ?? c.GetComponentInParent<ZNetView>();
                if (nv == null || !nv.IsValid() || nv.GetZDO() == null) return false;
                if (nv.IsOwner()) return true;
                if (c.IsInUse() || nv.GetZDO().GetInt(ZDOVars.s_inUse, 0) != 0) return false;
                if (!claim) return true;
                nv.ClaimOwnership();
                return nv.IsOwner();
            }
            catch (Exception e) { MagiaLog.Site("MagiaWardFehuFeed.ChestWritable", e); return false; }
        }

        /// <summary>
        /// Removes one unit from the first matching stack in inventory order, matching by
        /// normalized prefab name when one is given, or else by the delegate.
        /// </summary>
        private static bool TryTakeFromInv(Inventory inv, string preferPrefab, Func<string, bool> match)
        {
            if (inv == null) return false;
            ItemDrop.ItemData hit = null;
            foreach (var it in inv.GetAllItems())
            {
                if (it == null || it.m_stack <= 0 || it.m_dropPrefab == null) continue;
                string n = Utils.GetPrefabName(it.m_dropPrefab);
                if (!string.IsNullOrEmpty(preferPrefab))
                {
                    if (MagiaWardFehuFeedRules.Norm(n) != MagiaWardFehuFeedRules.Norm(preferPrefab)) continue;
                }
                else if (match == null || !match(n)) continue;
                hit = it; break;
            }
            if (hit == null) return false;
            return inv.RemoveOneItem(hit);
        }
    }
}
