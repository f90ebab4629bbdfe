/*
 * Runs the star ritual between clients and the server over ZDO fields and routed RPCs. Client
 * requests (start, torch binding, resolving a locked drop) go through ToServer, which calls the
 * handler directly when this process is the server and otherwise routes the RPC to the server
 * peer. OnStart validates the circle, builds a payment plan from the offered essence, stamps a
 * fresh epoch and deadline, and sets phase 1. ServerTick, at most four times a second, drives
 * Collect on phase 1 circles: it waits until every planned drop reports its reservation, opens the
 * pay gate, then waits for every payment and either commits or aborts. Commit creates the launched
 * chunk and moves the circle to phase 2, and Finish sets the final flag once the flight time has
 * passed. EnsureRpc has to register the handlers before any of these messages can arrive.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// Gwiezdny rytuał – sieć. Klient prosi serwer (start, dostrojenie pochodni, rozliczenie
    /// porzuconej esencji); serwer prowadzi krąg: plan zapłaty → rezerwacja u właścicieli esencji →
    /// bramka zapłaty → pobranie → zatwierdzenie i upadek bryły. Brak zapłaty w CollectTimeoutMs
    /// przerywa rytuał, a esencja wraca na stosy (MagiaStarEssence).
    /// </summary>
    internal static partial class MagiaStarRitual
    {
        /// <summary>
        /// These names are registered in EnsureRpc and sent with InvokeRoutedRPC, so both ends must
        /// use the same strings; ZCircle is the key written on a chunk in Commit that points back
        /// at its circle.
        /// </summary>
        internal const string RpcStart = "MR_StarStart";
        internal const string RpcBind = "MR_StarBind";
        internal const string RpcResolve = "MR_StarResolve";
        internal const string RpcRelease = "MR_StarRelease";
        internal const string RpcMsg = "MR_StarMsg";
        internal const string ZCircle = "mr_star_circle494";
        /// <summary>A torch looks for its chunk this far at most.</summary>
        internal const float BindRange = 2000f;

        /// <summary>
        /// The ZRoutedRpc instance that already holds the handlers; comparing against it means
        /// registration happens once per instance and again when a new instance appears.
        /// </summary>
        private static ZRoutedRpc s_rpc;
        /// <summary>
        /// Unscaled-time stamp before which ServerTick does nothing.
        /// </summary>
        private static float s_serverNext;
        /// <summary>
        /// Seeded from a new Guid's hash so each run picks different landing spots; only Landing
        /// draws from it.
        /// </summary>
        private static readonly System.Random s_rng = new System.Random(Guid.NewGuid().GetHashCode());
        /// <summary>
        /// Counts chunks created by Commit during this run.
        /// </summary>
        internal static int StarsSummoned;

        /// <summary>
        /// Every frame from the plugin's Update, outside its guards, so every stage catches its
        /// own failures: RPCs, the falling-star effects, then the server's ritual pass.
        /// </summary>
        internal static void Tick()
        {
            // Each stage has its own try, so a failure in RPC setup does not stop the sky effects
            // or the server pass for that frame.
            try { EnsureRpc(); } catch (Exception e) { MagiaLog.Site("StarRitual.Rpc", e); }
            try { MagiaStarSky.Tick(); } catch (Exception e) { MagiaLog.Site("StarRitual.Sky", e); }
            try { ServerTick(); } catch (Exception e) { MagiaLog.Site("StarRitual.Server", e); }
        }

        private static void EnsureRpc()
        {
            ZRoutedRpc r = ZRoutedRpc.instance;
            // Nothing to do while there is no RPC instance yet, or when this instance already has
            // the handlers.
            if (r == null || r == s_rpc) return;
            r.Register<ZPackage>(RpcStart, OnStart);
            r.Register<ZPackage>(RpcBind, OnBind);
            r.Register<ZPackage>(RpcResolve, OnResolve);
            r.Register<ZPackage>(RpcRelease, OnRelease);
            r.Register<ZPackage>(RpcMsg, OnMsg);
            // Stored only after all five registrations have been made.
            s_rpc = r;
        }

        /// <summary>On the host the handler runs at once on a copy; a client sends to the server.</summary>
        private static void ToServer(string rpc, ZPackage pkg, Action<long, ZPackage> local)
        {
            EnsureRpc();
            if (ZNet.instance == null) return;
            // On the server the handler gets a fresh package built from the written bytes, so it
            // reads the values from the first one.
            if (ZNet.instance.IsServer()) { local(ZNet.GetUID(), new ZPackage(pkg.GetArray())); return; }
            // A client with no server peer drops the request without a message.
            ZNetPeer sp = ZNet.instance.GetServerPeer();
            if (sp != null && ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(sp.m_uid, rpc, pkg);
        }

        private static void To(long peer, string rpc, ZPackage pkg, Action<long, ZPackage> local)
        {
            // Peer 0 or this process's own UID is handled locally, the same way ToServer does on
            // the server.
            if (peer == 0L || peer == ZNet.GetUID()) { local(ZNet.GetUID(), new ZPackage(pkg.GetArray())); return; }
            if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(peer, rpc, pkg);
        }

        private static void Reply(long peer, string text)
        {
            var pkg = new ZPackage();
            pkg.Write(text);
            To(peer, RpcMsg, pkg, OnMsg);
        }

        private static void OnMsg(long sender, ZPackage pkg)
        {
            try
            {
                string text = pkg.ReadString();
                Player p = Player.m_localPlayer;
                // A dedicated server has no local player, so replies sent to it are dropped; empty
                // texts are never shown.
                if (p != null && !string.IsNullOrEmpty(text)) p.Message(MessageHud.MessageType.Center, text, 0, null);
            }
            catch (Exception e) { MagiaLog.Site("StarRitual.OnMsg", e); }
        }

        // ---------- prośby klienta ----------

        internal static void SendStart(ZDO circle)
        {
            Player p = Player.m_localPlayer;
            if (circle == null || p == null) return;
            var pkg = new ZPackage();
            // Written as circle id then player id, which is the order OnStart reads them.
            pkg.Write(circle.m_uid);
            pkg.Write(p.GetPlayerID());
            ToServer(RpcStart, pkg, OnStart);
        }

        internal static void SendBind(ZDO torch)
        {
            Player p = Player.m_localPlayer;
            if (torch == null || p == null) return;
            var pkg = new ZPackage();
            pkg.Write(torch.m_uid);
            pkg.Write(p.GetPlayerID());
            ToServer(RpcBind, pkg, OnBind);
        }

        /// <summary>
        /// A drop locked to a circle this client cannot see asks the server what became of it;
        /// a circle gone or aborted for that reservation sends back a release.
        /// </summary>
        internal static void ResolveSource(ZDO item)
        {
            if (item == null) return;
            var pkg = new ZPackage();
            pkg.Write(item.m_uid);
            // Item id, lock circle id and reservation epoch, in the order OnResolve reads them; an
            // unreserved drop sends epoch 0.
            pkg.Write(item.GetZDOID(ZLock));
            pkg.Write(item.GetLong(ZReservedEpoch, 0L));
            ToServer(RpcResolve, pkg, OnResolve);
        }

        private static void OnRelease(long sender, ZPackage pkg)
        {
            try
            {
                // Same layout OnResolve writes: item, circle, epoch.
                ZDOID item = pkg.ReadZDOID(), circle = pkg.ReadZDOID();
                long epoch = pkg.ReadLong();
                // Walks a copy of All and stops at the first essence whose RefundOrRelease returns
                // true.
                foreach (MagiaStarEssence e in MagiaStarEssence.All.ToArray())
                    if (e != null && e.RefundOrRelease(item, circle, epoch)) break;
            }
            catch (Exception e) { MagiaLog.Site("StarRitual.OnRelease", e); }
        }

        // ---------- serwer ----------

        private static bool IsServer() { return ZNet.instance != null && ZNet.instance.IsServer(); }

        /// <summary>
        /// Every write path below calls this first, so the fields are set by the owning session.
        /// </summary>
        private static void Own(ZDO z) { if (z != null && !z.IsOwner()) z.SetOwner(ZDOMan.GetSessionID()); }

        private static void OnStart(long sender, ZPackage pkg)
        {
            try
            {
                // Every server handler returns at once on a client.
                if (!IsServer()) return;
                ZDOID id = pkg.ReadZDOID();
                long pid = pkg.ReadLong();
                if (!Enabled) { Reply(sender, "Gwiezdny rytuał jest wyłączony na tym serwerze."); return; }
                ZDO c = Find(id);
                // A missing circle, a sender who does not own that player id, or a circle owned by
                // another player is ignored with no reply.
                if (!IsCircle(c) || !MagiaPeerIdentity.OwnsCharacter(sender, pid) || c.GetLong(MagiaGlyphWorld.ZOwner, 0L) != pid) return;
                if (c.GetInt(ZPhase, 0) != 0) { Reply(sender, "Rytuał już trwa."); return; }
                if (!Open(c)) { Reply(sender, "Ten pentagram nie przyjmie rytuału."); return; }
                if (!c.GetBool(MagiaStarCircle.ZCharged, false)) { Reply(sender, "Najpierw naładuj pentagram przepływem (150 Y)."); return; }
                int torches = Torches(c).Count;
                if (torches < MagiaStarRules.TorchCount) { Reply(sender, "Brakuje pochodni rytualnych: " + torches + "/" + MagiaStarRules.TorchCount); return; }
                // Largest stacks first, so as few drops as possible take part in the payment.
                List<ZDO> offers = Offerings(c);
                // Example: Cost 10 and stacks of 7, 5 and 2 give plan steps 7 and 3; the loop
                // stops before the 2.
                offers.Sort((a, b) => b.GetInt(ZBefore, 0).CompareTo(a.GetInt(ZBefore, 0)));
                var plan = new List<PlanStep>();
                int need = Cost;
                foreach (ZDO e in offers)
                {
                    if (need <= 0) break;
                    int before = e.GetInt(ZBefore, 0);
                    int take = Math.Min(before, need);
                    plan.Add(new PlanStep { Item = e.m_uid, Before = before, Amount = take });
                    need -= take;
                }
                // With stacks 4 and 3 and Cost 10, need ends at 3 and the reply reads 7 / 10.
                if (need > 0) { Reply(sender, "Za mało esencji w pentagramie: " + (Cost - need) + " / " + Cost); return; }
                Own(c);
                // Each start gets a fresh epoch, never equal to the last one, so an old abort can
                // not release a new reservation.
                long epoch = Math.Max(Now, c.GetLong(ZEpoch, 0L) + 1L);
                // Example: Now 1000 with a stored epoch 1000 gives 1001, so the new epoch is
                // always greater than the old one.
                c.Set(ZEpoch, epoch);
                c.Set(ZPlan, WritePlan(plan));
                c.Set(ZPayGate, false);
                c.Set(ZCommitted, false);
                c.Set(ZFinal, false);
                // The first deadline covers the reservation stage; Collect resets it when the pay
                // gate opens.
                c.Set(ZUntil, Now + MagiaStarRules.CollectTimeoutMs);
                // Phase 1 is what ServerTick picks up for Collect.
                c.Set(ZPhase, 1);
                MagiaRunicznaPlugin.Log?.LogInfo("[Gwiezdny rytuał] start: " + plan.Count + " stosów esencji, " + Cost + " szt.");
                Reply(sender, "Gwiezdny rytuał: pentagram pochłania esencję…");
            }
            catch (Exception e) { MagiaLog.Site("StarRitual.OnStart", e); }
        }

        private static void OnBind(long sender, ZPackage pkg)
        {
            try
            {
                if (!IsServer()) return;
                ZDO t = Find(pkg.ReadZDOID());
                long pid = pkg.ReadLong();
                // Only the torch prefab is accepted, and only from the player stored as its
                // creator.
                if (t == null || t.GetPrefab() != TorchPrefab.GetStableHashCode()) return;
                if (!MagiaPeerIdentity.OwnsCharacter(sender, pid) || t.GetLong("creator", 0L) != pid) return;
                ZDO best = null;
                // Starting at BindRange means only chunks closer than 2000 m can be chosen, and
                // the nearest one wins.
                float bestD = BindRange;
                foreach (ZDO s in Scan(OrePrefab))
                {
                    // Chunks without a launch stamp are skipped.
                    if (s.GetLong("mr_star_launch494", 0L) <= 0L) continue;
                    float d = Vector3.Distance(s.GetPosition(), t.GetPosition());
                    if (d < bestD) { bestD = d; best = s; }
                }
                if (best == null) { Reply(sender, "Żadna gwiezdna bryła nie leży w zasięgu pochodni."); return; }
                Own(t);
                t.Set(ZTarget, best.m_uid);
                Reply(sender, "Pochodnia wskazuje gwiezdną bryłę – " + Mathf.RoundToInt(bestD) + " m");
            }
            catch (Exception e) { MagiaLog.Site("StarRitual.OnBind", e); }
        }

        private static void OnResolve(long sender, ZPackage pkg)
        {
            try
            {
                if (!IsServer()) return;
                ZDOID item = pkg.ReadZDOID(), circle = pkg.ReadZDOID();
                long epoch = pkg.ReadLong();
                ZDO c = Find(circle);
                // A circle that still collects or committed keeps the essence; gone or aborted for
                // this reservation releases it.
                bool release = c == null
                    || (c.GetInt(ZPhase, 0) == 0 && !Committed(c) && (epoch == 0L || c.GetLong(ZAbortEpoch, 0L) == epoch));
                // Example: an idle, uncommitted circle with abort epoch 5 releases a request with
                // epoch 5 but not one with epoch 4; epoch 0 is released by any idle, uncommitted
                // circle.
                if (!release) return;
                var r = new ZPackage();
                r.Write(item); r.Write(circle); r.Write(epoch);
                To(sender, RpcRelease, r, OnRelease);
            }
            catch (Exception e) { MagiaLog.Site("StarRitual.OnResolve", e); }
        }

        /// <summary>
        /// Four times a second on the server: circles in phase 1 are collected, circles in phase 2
        /// are finalized once their chunk has landed.
        /// </summary>
        private static void ServerTick()
        {
            // Throttles the pass to once per 0.25 s of unscaled time.
            if (!IsServer() || Time.unscaledTime < s_serverNext) return;
            s_serverNext = Time.unscaledTime + 0.25f;
            // Iterates an array copy of the scan.
            foreach (ZDO c in Scan(MagiaGlyphWorld.PrefabName).ToArray())
            {
                if (!IsCircle(c)) continue;
                int phase = c.GetInt(ZPhase, 0);
                // Phase 2 circles are checked only until Finish has set the final flag.
                if (phase == 1) Collect(c);
                else if (phase == 2 && !c.GetBool(ZFinal, false)) Finish(c);
            }
        }

        private static void Collect(ZDO c)
        {
            List<PlanStep> plan = ReadPlan(c);
            // An empty plan cannot be paid, so the circle aborts.
            if (plan.Count == 0) { Abort(c, "pusty plan"); return; }
            long epoch = c.GetLong(ZEpoch, 0L), now = Now, until = c.GetLong(ZUntil, 0L);
            if (!c.GetBool(ZPayGate, false))
            {
                bool reserved = true;
                foreach (PlanStep s in plan)
                {
                    ZDO e = Find(s.Item);
                    // A drop counts as reserved only if it exists, is locked to this circle, holds
                    // exactly the planned amount and carries the current epoch.
                    reserved &= e != null && e.GetZDOID(ZLock) == c.m_uid && e.GetInt(ZReserved, 0) == s.Amount
                                && e.GetLong(ZReservedEpoch, 0L) == epoch;
                }
                if (reserved)
                {
                    // Every drop holds its share: payment may start, with a fresh deadline.
                    Own(c);
                    c.Set(ZPayGate, true);
                    // The deadline starts again so payment gets its own full CollectTimeoutMs.
                    c.Set(ZUntil, now + MagiaStarRules.CollectTimeoutMs);
                }
                else if (until > 0L && now >= until) Abort(c, "esencja nie została zarezerwowana");
                return;
            }
            bool paid = true;
            foreach (PlanStep s in plan)
            {
                ZDO e = Find(s.Item);
                // Each drop must report exactly its planned amount as paid.
                paid &= e != null && e.GetInt(ZPaid, 0) == s.Amount;
            }
            if (paid) { Commit(c); return; }
            if (MagiaStarRules.CollectTimedOut(true, paid, now, until)) Abort(c, "esencja nie została pobrana w czasie");
        }

        private static void Abort(ZDO c, string why)
        {
            Own(c);
            // Recording the aborted epoch lets OnResolve release drops reserved under it but not
            // under a later start.
            c.Set(ZAbortEpoch, c.GetLong(ZEpoch, 0L));
            c.Set(ZPayGate, false);
            c.Set(ZCommitted, false);
            // The plan is cleared and phase 0 lets the circle start again.
            c.Set(ZPlan, new byte[0]);
            c.Set(ZPhase, 0);
            MagiaRunicznaPlugin.Log?.LogInfo("[Gwiezdny rytuał] przerwany: " + why + " – esencja wraca");
        }

        /// <summary>
        /// All essence is paid: the chunk is created 300–500 m away and launched now, the circle
        /// is committed (the paid drops may go) and the five torches point at the chunk.
        /// </summary>
        private static void Commit(ZDO c)
        {
            Vector3 from = c.GetPosition();
            Vector3 land = Landing(from);
            int hash = OrePrefab.GetStableHashCode();
            // The chunk is created at the landing spot and owned by this server's UID.
            ZDO star = ZDOMan.instance.CreateNewZDO(land, hash);
            star.SetPrefab(hash);
            star.Persistent = true;
            star.SetDistant(true);
            star.SetType(ZDO.ObjectType.Solid);
            star.SetOwner(ZNet.GetUID());
            star.Set("mr_star_origin494", from);
            star.Set("mr_star_yield494", Yield);
            star.Set("mr_star_tool494", ToolTier);
            star.Set(ZCircle, c.m_uid);
            // Finish and OnBind read this launch stamp.
            star.Set("mr_star_launch494", Now);
            Own(c);
            c.Set(ZChunk, star.m_uid);
            c.Set(ZCommitted, true);
            c.Set(ZFinal, false);
            c.Set(ZPhase, 2);
            // Every torch counted for the circle is retargeted at the new chunk.
            foreach (ZDO t in Torches(c)) { Own(t); t.Set(ZTarget, star.m_uid); }
            StarsSummoned++;
            MagiaRunicznaPlugin.Log?.LogInfo("[Gwiezdny rytuał] bryła przywołana: " + land.ToString("0") + ", " +
                Mathf.RoundToInt(Vector3.Distance(from, land)) + " m od pentagramu");
        }

        /// <summary>Once the chunk has landed (or is gone) the circle is let go.</summary>
        private static void Finish(ZDO c)
        {
            ZDO star = Find(c.GetZDOID(ZChunk));
            long launch = star != null ? star.GetLong("mr_star_launch494", 0L) : 0L;
            // Waits while Now is before launch plus flight time; with launch 10000 and
            // FlightSeconds 20, Finish acts from 30000 on. A missing chunk finishes at once.
            if (star != null && launch > 0L && Now < launch + (long)(MagiaStarRules.FlightSeconds * 1000f)) return;
            Own(c);
            c.Set(ZFinal, true);
        }

        /// <summary>
        /// A landing spot 300–500 m from the circle on dry, fairly flat ground; after 24 misses
        /// the last tried spot is used, on the generated height when there is one.
        /// </summary>
        private static Vector3 Landing(Vector3 from)
        {
            WorldGenerator wg = WorldGenerator.instance;
            ZoneSystem zs = ZoneSystem.instance;
            // Falls back to water level 30 when there is no ZoneSystem.
            float water = zs != null ? zs.m_waterLevel : 30f;
            Vector3 p = from;
            for (int i = 0; i < 24; i++)
            {
                float ang = (float)(s_rng.NextDouble() * Math.PI * 2.0);
                float dist = MagiaStarRules.Radius((float)s_rng.NextDouble());
                // Coordinates are rounded to whole metres, and the height is the origin's until it
                // is sampled.
                p = new Vector3(Mathf.Round(from.x + Mathf.Cos(ang) * dist), from.y, Mathf.Round(from.z + Mathf.Sin(ang) * dist));
                // Without a world generator the first random spot is used as is.
                if (wg == null) return p;
                float hmin = float.MaxValue, hmax = float.MinValue, c = 0f;
                // Samples a 3×3 grid at 2 m steps; c is the centre height and hmax − hmin is the
                // spread passed to the landing rule.
                for (int dx = -2; dx <= 2; dx += 2)
                    for (int dz = -2; dz <= 2; dz += 2)
                    {
                        float h = wg.GetHeight(p.x + dx, p.z + dz);
                        if (dx == 0 && dz == 0) c = h;
                        hmin = Mathf.Min(hmin, h); hmax = Mathf.Max(hmax, h);
                    }
                p.y = c;
                // Horizontal distance from the circle, used by the rule to check the 300–500 m
                // band.
                float flat = new Vector2(p.x - from.x, p.z - from.z).magnitude;
                if (MagiaStarRules.Landing(flat, c, water, hmax - hmin, false)) return p;
            }
            // After 24 rejected tries the last spot is returned, already set to its generated
            // centre height.
            return p;
        }
    }
}
