/*
 * Keeps the belt's Pas essence in step between each client and the authority (the server, or the
 * local game when no network is running). Client entry points first change MagiaBeltState
 * optimistically, then send a request packet through SendReq. On the authority, OnReq checks the
 * sender, updates a per-player Shadow record and a per-player MagiaPasEssenceGrantEngine, and
 * replies through Ack; OnAck then feeds ApplyAckLocal, which writes the authoritative values back
 * into the belt and the player's ZDO. When the local game is itself the authority, SendReq calls
 * OnReq directly and Ack calls ApplyAckLocal directly, so there is a single code path. Crystal
 * grants are tracked by grant id so that each crystal is given once, and Tick retries pending and
 * carried crystals.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// 692 — jedyne źródło esencji Pasa (siadanie, pour, zużycie).
    /// </summary>
    internal static class MagiaPasEssenceAuth
    {
        /// <summary>
        /// Holds the ZRoutedRpc instance the two handlers were registered on. Comparing it with the
        /// current instance re-registers when ZRoutedRpc.instance is replaced and skips duplicate
        /// registration otherwise.
        /// </summary>
        private static object s_reg;
        /// <summary>
        /// One grant engine per player id, created lazily by Eng. A client only uses its own id,
        /// while the authority keeps one per requesting player. ClearSessionState empties this map,
        /// so grant counters and delivered-id sets restart afterwards.
        /// </summary>
        private static readonly Dictionary<long, MagiaPasEssenceGrantEngine> s_eng = new Dictionary<long, MagiaPasEssenceGrantEngine>(8);
        /// <summary>
        /// Grant ids already accounted for locally, either as a delivered crystal or as a pool
        /// grant. ApplyAckLocal uses this set to drop replayed acks, and the grant paths check it
        /// to avoid giving a crystal twice.
        /// </summary>
        private static readonly HashSet<long> s_appliedGrantIds = new HashSet<long>();
        /// <summary>
        /// Stamped on every outgoing request and compared against incoming acks. It stays 0 until
        /// RequestSessionReset sets it, and while it is 0 ApplyAckLocal accepts acks from any
        /// session.
        /// </summary>
        private static long s_localSessionId;
        /// <summary>
        /// Taken by post-increment, so the first request carries id 1 and each later request
        /// carries the next value.
        /// </summary>
        private static long s_nextRequestId = 1;
        /// <summary>
        /// Unscaled time before which Tick does not retry carried crystals. Tick pushes it 2 s
        /// ahead each time it retries.
        /// </summary>
        private static float s_carryRetryAt;
        /// <summary>
        /// Set by a client-side optimistic spend. It is cleared by a non-op-6 ack in ApplyAckLocal,
        /// or by Tick once s_spendWaitUntil (2 s after the spend) has passed.
        /// </summary>
        private static bool s_spendWaiting;
        private static float s_spendWaitUntil;
        private static float s_pendingSpendAck = -1f;
        private static MagiaPasEssenceGrantEngine.Result? s_lastLocalGrant;
        /// <summary>
        /// Makes sure the Game.Logout patch is attempted only once per process.
        /// </summary>
        private static bool s_logoutPatched;

        /// <summary>
        /// The authority's view of one player: current essence, cap, engine remainder, and whether
        /// the initial value taken from the client (migration) has been accepted.
        /// </summary>
        private struct Shadow
        {
            public float Ess;
            public float Cap;
            public float Rem;
            public bool Migrated;
        }

        /// <summary>
        /// Keyed by player id. Shadow is a struct, so GetOrMake returns a copy, and every change
        /// must be stored back with s_shadow[pid] = s. Each mutating path here does that.
        /// </summary>
        private static readonly Dictionary<long, Shadow> s_shadow = new Dictionary<long, Shadow>(8);

        internal static bool IsAuthority
        {
            get
            {
                try
                {
                    // With no ZNet at all the local game acts as authority, so a client without
                    // networking applies everything itself.
                    return ZNet.instance == null || ZNet.instance.IsServer();
                }
                catch (Exception ex)
                {
                    MagiaLog.Site("MagiaPasEssenceAuth#L32", ex);
                    // On failure the code falls back to treating the local game as authority.
                    return true;
                }
            }
        }

        internal static void EnsureRpc()
        {
            // The flag is set before patching, so a patch that throws is not retried on every
            // Tick.
            if (!s_logoutPatched)
            {
                s_logoutPatched = true;
                try
                {
                    if (MagiaRunicznaPlugin.Instance != null)
                        AccessTools.Field(typeof(MagiaRunicznaPlugin), "_harmony");
                    // Uses its own Harmony id; the postfix runs ClearSessionState after every call
                    // to Game.Logout.
                    var hlog = new Harmony("MagiaRuniczna.PasEssLogout786");
                    var glog = AccessTools.Method(typeof(Game), "Logout");
                    // If Game.Logout cannot be found, no patch is installed and no error is
                    // logged.
                    if (glog != null)
                        hlog.Patch(glog, postfix: new HarmonyMethod(typeof(MagiaPasEssenceAuth), nameof(LogoutPost)));
                }
                catch (Exception ex) { MagiaLog.Site("MagiaPasEssenceAuth.LogoutPatch", ex); }
            }
            // Does nothing while there is no routed RPC, or when the handlers are already bound to
            // this instance.
            if (ZRoutedRpc.instance == null || s_reg == ZRoutedRpc.instance) return;
            try
            {
                ZRoutedRpc.instance.Register<ZPackage>("MR_PasEssReq688", OnReq);
                ZRoutedRpc.instance.Register<ZPackage>("MR_PasEssAck688", OnAck);
                // The instance is recorded only after both registrations succeed, so a throw leads
                // to another attempt on the next call.
                s_reg = ZRoutedRpc.instance;
            }
            catch (Exception ex) { MagiaLog.Site("MagiaPasEssenceAuth.EnsureRpc", ex); }
        }

        private static void LogoutPost()
        {
            // Any exception is logged so the logout itself is not affected.
            try { ClearSessionState(); }
            catch (Exception ex) { MagiaLog.Site("MagiaPasEssenceAuth.Logout", ex); }
        }

        /// <summary>Migracja + retry kryształu.</summary>
        internal static void Tick()
        {
            try
            {
                // Tick is the periodic driver: it registers the handlers, keeps resending
                // migration until it is confirmed, and expires stale spend waits.
                EnsureRpc();
                TryMigrateLocal();
                // A spend with no answer within 2 s of unscaled time stops being awaited.
                if (s_spendWaiting && Time.unscaledTime > s_spendWaitUntil)
                {
                    s_spendWaiting = false;
                    s_pendingSpendAck = -1f;
                }
                // Uses the engine for the local player; with no player this is the engine for id
                // 0.
                var e = Eng(LocalPid());
                SyncEngineClock(e);
                // A pending crystal is retried on every Tick without throttling, while carried
                // crystals below are retried at most every 2 s.
                if (e.PendingCrystalGrantId.HasValue)
                    DeliverCrystalLocal(e.PendingCrystalGrantId.Value);
                if (e.CarriedCrystalGrantIds.Count > 0 && Time.unscaledTime >= s_carryRetryAt)
                {
                    s_carryRetryAt = Time.unscaledTime + 2f;
                    // Iterates over a copy because DeliverCrystalLocal removes ids from
                    // CarriedCrystalGrantIds.
                    foreach (var gid in new List<long>(e.CarriedCrystalGrantIds))
                        DeliverCrystalLocal(gid);
                }
            }
            catch (Exception ex) { MagiaLog.Site("MagiaPasEssenceAuth.Tick", ex); }
        }

        // ---------- klient: migracja ----------
        private static long LocalPid()
        {
            try
            {
                var p = Player.m_localPlayer;
                // Returns 0 when there is no local player, and 0 on exception too. Callers still
                // use 0 as a normal key into s_eng and s_shadow.
                return p != null ? p.GetPlayerID() : 0L;
            }
            catch (Exception ex)
            {
                MagiaLog.Site("MagiaPasEssenceAuth#L94", ex);
                return 0L;
            }
        }

        private static MagiaPasEssenceGrantEngine Eng(long pid)
        {
            // Creates the engine on first use with Virgin set and a starting grant id.
            if (!s_eng.TryGetValue(pid, out var e))
            {
                e = new MagiaPasEssenceGrantEngine { OwnerPid = pid, SimulateDelivery = false, Virgin = true };
                // The fallback mixes TickCount with the shifted player id and masks off the sign
                // bit. For example, pid 3 gives 3<<12 = 12288, and TickCount 1000 gives 1000^12288
                // = 13288.
                try { e.NextGrantId = MagiaTx.NewSeqStart(); }
                catch (Exception ex) { MagiaLog.Site("MagiaPasEssenceAuth.Eng#seq", ex); e.NextGrantId = (Environment.TickCount ^ (pid << 12)) & long.MaxValue; }
                // Any start value of 1 or below is raised to 2.
                if (e.NextGrantId <= 1) e.NextGrantId = 2;
                s_eng[pid] = e;
            }
            // SimulateDelivery is forced off on every lookup, not only when the engine is created.
            e.SimulateDelivery = false;
            return e;
        }

        private static void SyncEngineClock(MagiaPasEssenceGrantEngine e)
        {
            // The engine clock uses scaled Time.time, while the retry and wait timers in this
            // class use Time.unscaledTime.
            e.Now = Time.time;
            MagiaBeltState.EnsureLoaded();
            e.Ess = MagiaBeltState.Essence;
            e.Cap = MagiaBeltState.Cap;
            // Cooldowns are copied fresh from MagiaPasStoneCharge each time, so the engine never
            // keeps its own values.
            e.StoneCd = MagiaPasStoneCharge.StoneSec;
            e.AnywhereCd = MagiaPasStoneCharge.AnywhereSec;
        }

        private static void SyncShadowFromLocal(long pid)
        {
            // Used on the authority before it handles its own requests. The local belt becomes the
            // source for the shadow and the engine, and the remainder is kept from the engine.
            MagiaBeltState.EnsureLoaded();
            var s = GetOrMake(pid);
            s.Ess = MagiaBeltState.Essence;
            s.Cap = MagiaBeltState.Cap;
            var e = Eng(pid);
            // Reads the engine remainder before SyncEngineClock runs, then writes it back
            // afterwards at the end.
            s.Rem = e.Remainder;
            s_shadow[pid] = s;
            e.Ess = s.Ess;
            e.Cap = s.Cap;
            SyncEngineClock(e);
            e.Remainder = s.Rem;
        }

        private static Shadow GetOrMake(long pid)
        {
            // The default is 20/20 and not migrated. It is not stored until the caller writes it
            // back.
            if (!s_shadow.TryGetValue(pid, out var s)) s = new Shadow { Ess = 20f, Cap = 20f };
            return s;
        }

        private static void TryMigrateLocal()
        {
            var p = Player.m_localPlayer;
            if (p == null) return;
            MagiaBeltState.EnsureLoaded();
            // Once the belt is marked migrated this runs no further. Until then it repeats on
            // every Tick.
            if (MagiaBeltState.EssenceAuthMigrated) return;
            var ess = MagiaBeltState.Essence;
            var cap = MagiaBeltState.Cap;

            // The authority takes the local belt values as-is and records the migration
            // immediately.
            if (IsAuthority)
            {
                var pid = LocalPid();
                var s = GetOrMake(pid);
                s.Ess = ess; s.Cap = cap; s.Migrated = true;
                s_shadow[pid] = s;
                var e0 = Eng(pid);
                e0.Ess = ess; e0.Cap = cap;
                MagiaBeltState.MarkEssenceAuthMigrated();
                WriteZdo(p, ess, cap, true);
            }
            else
            {
                // A client sends op 1 on every Tick until an op-1 ack reaches ApplyAckLocal, which
                // calls MarkEssenceAuthMigrated.
                SendReq(1, ess, cap, 0f, false, 0L);
            }
        }

        // ---------- klient: chcę grant ----------
        internal static void RequestGrant(bool nearStone, float add)
        {
            // Non-positive amounts are ignored without sending anything.
            if (add <= 0f) return;
            EnsureRpc();
            // The session id is captured before the request id is drawn; both travel with the
            // request so stale answers can be told apart.
            var sid = s_localSessionId;
            long rid = s_nextRequestId++;
            if (IsAuthority)
            {
                // Authority path: the belt is copied into the shadow and engine, then the op-2
                // result is applied at once.
                SyncShadowFromLocal(LocalPid());
                ApplyLocalGrantResult(Eng(LocalPid()).ProcessReq(new MagiaPasEssenceGrantEngine.Req
                {
                    Op = 2, Pid = LocalPid(), Arg = add, NearStone = nearStone, SessionId = sid, RequestId = rid
                }));
            }
            else
            {
                MagiaBeltState.EnsureLoaded();
                // Client path: the grant is added locally unless the belt is already at cap. The
                // server's pool-grant ack cannot lower this value much, because of the keep-higher
                // rule in ApplyAckLocal.
                if (!MagiaPasEssenceGrantRules.AtCap(MagiaBeltState.Essence, MagiaBeltState.Cap, add))
                {
                    MagiaBeltState.ApplyAuthoritativeEssence(MagiaPasEssenceRules.AfterGrant(
                        MagiaBeltState.Essence, MagiaBeltState.Cap, add));
                    MagiaBeltState.Flush();
                }
                // Sends the essence value after the optimistic grant, along with the requested
                // amount.
                SendReq(2, MagiaBeltState.Essence, MagiaBeltState.Cap, add, nearStone, rid);
            }
        }

        internal static void RequestGrantItem(bool nearStone)
        {
            // Asks for a one-unit crystal grant (op 7). On the authority the crystal is delivered
            // in place; a client gets it when the ack arrives.
            EnsureRpc();
            var sid = s_localSessionId;
            long rid = s_nextRequestId++;
            if (IsAuthority)
            {
                SyncShadowFromLocal(LocalPid());
                var eng = Eng(LocalPid());
                // A crystal still pending from an earlier grant is retried first. If it is now
                // recorded as delivered, the pending marker is cleared so ProcessReq will not
                // reject with "pending-crystal".
                if (eng.PendingCrystalGrantId.HasValue)
                {
                    var p0 = eng.PendingCrystalGrantId.Value;
                    DeliverCrystalLocal(p0);
                    if (eng.PendingCrystalGrantId.HasValue && eng.DeliveredGrantIds.Contains(p0))
                    {
                        eng.PendingCrystalGrantId = null;
                        eng.PendingRemCrystalNoSession = false;
                    }
                }
                var res = eng.ProcessReq(new MagiaPasEssenceGrantEngine.Req
                {
                    Op = 7, Pid = LocalPid(), Arg = 1f, NearStone = nearStone,
                    SessionId = sid, RequestId = rid
                });
                // Retries once with a fresh request id when the rejection was only
                // "pending-crystal" and nothing is pending any more.
                if (!res.Accepted && res.Reject == "pending-crystal" && !eng.PendingCrystalGrantId.HasValue)
                {
                    rid = s_nextRequestId++;
                    res = eng.ProcessReq(new MagiaPasEssenceGrantEngine.Req
                    {
                        Op = 7, Pid = LocalPid(), Arg = 1f, NearStone = nearStone,
                        SessionId = sid, RequestId = rid
                    });
                }
                ApplyLocalGrantResult(res);
            }
            else
            {
                // The client changes nothing locally here; OnAck treats op 7 as a crystal and
                // delivers it.
                SendReq(7, MagiaBeltState.Essence, MagiaBeltState.Cap, 1f, nearStone, rid);
            }
        }

        internal static void ClearSessionState()
        {
            // Does nothing unless the session rule flag is on. It clears applied ids and engines
            // but leaves s_shadow and s_localSessionId as they are.
            if (!MagiaPasEssenceSessionRules.ClearOnLogout_NEW) return;
            s_appliedGrantIds.Clear();
            s_eng.Clear();
        }

        internal static void RequestSessionReset()
        {
            EnsureRpc();
            // Builds a new session id from milliseconds of unscaled time, the shifted player id
            // and TickCount. For example, 12.5 s gives 12500; pid 2 gives 2<<16 = 131072;
            // 12500^131072 = 143572, which is then XORed with TickCount.
            s_localSessionId = (long)(Time.unscaledTime * 1000f) ^ (LocalPid() << 16) ^ Environment.TickCount;
            MagiaPasStoneCharge.ResetSessionGrants();
            MagiaPasStoneCharge.ClearMedProtect();
            MagiaPasStoneCharge.ResetProgress();
            // Grant ids from earlier sessions are forgotten along with the local counters.
            s_appliedGrantIds.Clear();
            MagiaEnergyMeditation.ClearPendingEnd();
            long pid = LocalPid();
            var e = Eng(pid);
            // Starts the engine's sitting session under the new id before any grant request can
            // use it.
            e.StartSit(s_localSessionId);
            e.LastDeliverEndSession = false;
            if (IsAuthority)
            {
                SyncShadowFromLocal(pid);
            }
            else
            {
                // A client tells the authority with op 8 and arg 0. The authority only acts on op
                // 8 when arg is at most 0.
                int op = 8;
                float ess = MagiaBeltState.Essence;
                float cap = MagiaBeltState.Cap;
                float arg = 0f;
                bool nearStone = false;
                long rid = s_nextRequestId++;
                SendReq((byte)op, ess, cap, arg, nearStone, rid);
            }
        }

        internal static void OnSessionEnded()
        {
            try
            {
                // Stops the engine session and zeroes its grant count.
                var e = Eng(LocalPid());
                e.StopSit();
                e.SessionGrants = 0;
                e.LastDeliverEndSession = false;
            }
            catch (Exception ex) { MagiaLog.Site("MagiaPasEssenceAuth.SessionEnded", ex); }
            // Runs outside the try so the displayed counter is reset even if the engine step
            // fails.
            MagiaPasStoneCharge.ResetSessionGrants();
        }

        private static void ApplyLocalGrantResult(MagiaPasEssenceGrantEngine.Result res)
        {
            // Applies a grant result that the authority computed for its own player.
            s_lastLocalGrant = res;
            // A rejected result is only logged; belt, shadow and ZDO stay unchanged.
            if (!res.Accepted)
            {
                try
                {
                    MagiaRunicznaPlugin.Log?.LogWarning("[692-med] grant REJECT " + (res.Reject ?? "?") +
                        " op=" + res.Op + " ess=" + res.Ess.ToString("0.##") +
                        " session=" + res.SessionGrants + " pending=" + Eng(LocalPid()).PendingCrystalGrantId.HasValue +
                        " sid=" + res.SessionId + " rid=" + res.RequestId);
                }
                catch (Exception ex) { MagiaLog.Site("MagiaPasEssenceAuth.RejectLog", ex); }
                return;
            }
            // Arms meditation protection for 2.5 s whenever a grant is accepted.
            MagiaPasStoneCharge.ArmMedProtect(2.5f);
            MagiaBeltState.ApplyAuthoritativeEssence(res.Ess);
            // A non-positive cap in the result leaves the current cap in place.
            if (res.Cap > 0f) MagiaBeltState.SetCapAuthoritative(res.Cap);
            MagiaBeltState.Flush();
            var eng = Eng(LocalPid());
            var sh = GetOrMake(LocalPid());
            // The shadow follows the result so that later requests from this player start from the
            // granted value.
            sh.Ess = res.Ess; sh.Cap = res.Cap > 0f ? res.Cap : sh.Cap; sh.Rem = eng.Remainder; sh.Migrated = true;
            s_shadow[LocalPid()] = sh;
            WriteZdo(Player.m_localPlayer, res.Ess, res.Cap, true, eng.Remainder);

            // For a crystal grant the crystal is delivered unless its id was already applied, and
            // the session count comes from the engine. A pool grant only records its id.
            if (res.Crystal && res.GrantId != 0L)
            {
                if (!s_appliedGrantIds.Contains(res.GrantId))
                    DeliverCrystalLocal(res.GrantId);
                MagiaPasStoneCharge.SetSessionGrants(Eng(LocalPid()).SessionGrants);
            }
            else
            {
                MagiaPasStoneCharge.SetSessionGrants(res.SessionGrants);
                if (res.GrantId != 0L) s_appliedGrantIds.Add(res.GrantId);
            }
            try
            {
                MagiaRunicznaPlugin.Log?.LogInfo("[692-med] grant ok crystal=" + res.Crystal +
                    " ess=" + res.Ess.ToString("0.##") + " rem=" + Eng(LocalPid()).Remainder.ToString("0.##") +
                    " session=" + res.SessionGrants + " gid=" + res.GrantId +
                    " sid=" + res.SessionId);
            }
            catch (Exception ex) { MagiaLog.Site("MagiaPasEssenceAuth.GrantLog", ex); }
            // When the engine reports the session limit was reached, meditation is asked to end.
            if (res.EndSession)
                MagiaEnergyMeditation.RequestEndForLimit();
        }

        // ---------- spend / pour ----------
        internal static bool RequestSpend(float cost)
        {
            // A zero or negative cost succeeds without any change or message.
            if (cost <= 0f) return true;
            EnsureRpc();
            MagiaBeltState.EnsureLoaded();
            // The authority checks and deducts against its shadow and returns the real outcome.
            if (IsAuthority)
            {
                SyncShadowFromLocal(LocalPid());
                return ApplySpend(LocalPid(), cost, applyLocal: true);
            }
            // The client refuses locally when SpendOk fails; otherwise it deducts right away and
            // returns true before the authority has answered.
            if (!MagiaPasEssenceRules.SpendOk(MagiaBeltState.Essence, cost)) return false;
            MagiaBeltState.ApplyAuthoritativeEssence(
                MagiaPasEssenceRules.AfterSpend(MagiaBeltState.Essence, MagiaBeltState.Cap, cost));
            MagiaBeltState.Flush();
            s_spendWaiting = true;
            s_spendWaitUntil = Time.unscaledTime + 2f;
            // Sends the belt value with the cost added back: a spend of 3 that leaves 7 sends 10.
            // The authority's op-3 handler uses only arg and its shadow. A refused spend comes
            // back as op 6, which overwrites the belt.
            SendReq(3, MagiaBeltState.Essence + cost, MagiaBeltState.Cap, cost, false, s_nextRequestId++);
            return true;
        }

        internal static void RequestPour(int crystals)
        {
            // Non-positive crystal counts are ignored.
            if (crystals <= 0) return;
            EnsureRpc();
            // Each crystal is poured as 1 essence unit, which matches the 1f the authority uses in
            // OnReq.
            float unit = 1f;
            if (IsAuthority)
            {
                SyncShadowFromLocal(LocalPid());
                ApplyPour(LocalPid(), crystals, unit, applyLocal: true);
                MagiaPasStoneCharge.ArmMedProtect(2.5f);
                return;
            }
            MagiaBeltState.EnsureLoaded();
            // A client pours into its belt at once, then reports the crystal count as a float arg
            // that the authority rounds.
            MagiaBeltState.ApplyAuthoritativeEssence(MagiaPasEssenceRules.AfterPour(
                MagiaBeltState.Essence, MagiaBeltState.Cap, crystals, unit));
            MagiaBeltState.Flush();
            MagiaPasStoneCharge.ArmMedProtect(2.5f);
            SendReq(4, MagiaBeltState.Essence, MagiaBeltState.Cap, crystals, false, s_nextRequestId++);
        }

        /// <summary>
        /// Reports essence that has already been lowered locally.
        /// </summary>
        internal static void NotifyDrain(float newEssence)
        {
            EnsureRpc();
            if (IsAuthority)
            {
                long pid = LocalPid();
                var s = GetOrMake(pid);
                // The clamp uses the shadow cap if it is positive, otherwise the belt cap.
                float c0 = s.Cap > 0f ? s.Cap : MagiaBeltState.Cap;
                s.Ess = MagiaBeltRules.ClampEssence(newEssence, c0);
                s_shadow[pid] = s;
                Eng(pid).Ess = s.Ess;
                WriteZdo(Player.m_localPlayer, s.Ess, s.Cap, s.Migrated);
            }
            else
            {
                // The authority accepts op 5 only when it does not raise essence, and sends no ack
                // for it.
                SendReq(5, newEssence, MagiaBeltState.Cap, 0f, false, s_nextRequestId++);
            }
        }

        // ---------- RPC ----------
        private static void SendReq(byte op, float ess, float cap, float arg, bool nearStone, long requestId)
        {
            // Field order must match the reads in OnReq: op, pid, ess, cap, arg, nearStone,
            // session id, request id.
            try
            {
                if (ZRoutedRpc.instance == null) return;
                var pkg = new ZPackage();
                pkg.Write(op);
                pkg.Write(LocalPid());
                pkg.Write(ess);
                pkg.Write(cap);
                pkg.Write(arg);
                pkg.Write(nearStone);
                pkg.Write(s_localSessionId);
                pkg.Write(requestId);
                // On the authority the packet goes straight to OnReq with the local session id as
                // sender, so OnReq treats it as coming from the host.
                if (IsAuthority)
                {
                    OnReq(ZDOMan.GetSessionID(), pkg);
                    return;
                }
                var srv = ZNet.instance != null ? ZNet.instance.GetServerPeer() : null;
                // With no server peer the request is dropped without retry.
                if (srv == null) return;
                ZRoutedRpc.instance.InvokeRoutedRPC(srv.m_uid, "MR_PasEssReq688", pkg);
            }
            catch (Exception ex) { MagiaLog.Site("MagiaPasEssenceAuth.SendReq", ex); }
        }

        private static void OnReq(long sender, ZPackage pkg)
        {
            try
            {
                // Only the authority handles requests; any other receiver ignores them.
                if (!IsAuthority || pkg == null) return;
                byte op = pkg.ReadByte();
                long pid = pkg.ReadLong();
                float ess = pkg.ReadSingle();
                float cap = pkg.ReadSingle();
                float arg = pkg.ReadSingle();
                bool near = pkg.ReadBool();
                long sid = pkg.ReadLong();
                long rid = pkg.ReadLong();

                // Mutacja autorytatywna wymaga sender==host lub powiązania peer↔postać.
                if (!MagiaPasAuthRules818.MayRequest(
                        sender == ZDOMan.GetSessionID(),
                        MagiaPeerIdentity.ControlsCharacter(sender, pid),
                        MagiaPasAuthRules818.SenderPid(sender),
                        pid))
                {
                    // The denial is logged at most every 10 s, and no ack is sent.
                    MagiaLog.Throttled("pas.req.deny",
                        "[Pas] odrzucona prośba o esencję: nadawca " + sender +
                        " nie steruje postacią " + pid, 10f, LogLevel.Warning);
                    return;
                }

                // Only migration values are clamped by ClampMigrate; other ops rely on their own
                // rules.
                if (op == 1)
                    ess = MagiaPasAuthRules818.ClampMigrate(ess, cap);
                switch (op)
                {
                    // Migration is accepted once per player, with cap 20 used when the sent cap is
                    // not positive. Every op-1 request is acked with the stored values so the
                    // client can stop resending.
                    case 1: // migracja
                    {
                        var s = GetOrMake(pid);
                        if (!s.Migrated)
                        {
                            s.Ess = ess; s.Cap = cap > 0f ? cap : 20f; s.Migrated = true;
                            s_shadow[pid] = s;
                            Eng(pid).Ess = s.Ess;
                            Eng(pid).Cap = s.Cap;
                        }
                        Ack(sender, s.Ess, s.Cap, 1, sid, 0L, false, false, Eng(pid).SessionGrants);
                        break;
                    }
                    case 2: // grant
                    case 7: // grant item
                    {
                        // Only the clock and cooldowns are refreshed. Ess and Cap stay at the
                        // authority's values, unlike SyncEngineClock.
                        var eng = Eng(pid);
                        eng.Now = Time.time;
                        eng.StoneCd = MagiaPasStoneCharge.StoneSec;
                        eng.AnywhereCd = MagiaPasStoneCharge.AnywhereSec;
                        // The client's session id is adopted only if the engine has none yet.
                        if (eng.SessionId == 0 && sid != 0) eng.SessionId = sid;
                        bool localAuth = sender == ZDOMan.GetSessionID();

                        // Resolves an earlier pending crystal before a new grant: the host
                        // redelivers it itself, a remote player's crystal is marked delivered
                        // "remote", and one already delivered just loses its pending marker.
                        if (eng.PendingCrystalGrantId.HasValue)
                        {
                            long p = eng.PendingCrystalGrantId.Value;
                            if (localAuth)
                            {
                                DeliverCrystalLocal(p);
                                if (eng.PendingCrystalGrantId.HasValue && eng.DeliveredGrantIds.Contains(p))
                                {
                                    eng.PendingCrystalGrantId = null;
                                    eng.PendingRemCrystalNoSession = false;
                                }
                            }
                            else if (!eng.DeliveredGrantIds.Contains(p))
                            {
                                eng.ConfirmCrystalDelivered(p, "remote");
                            }
                            else
                            {
                                eng.PendingCrystalGrantId = null;
                            }
                        }

                        var res = eng.ProcessReq(new MagiaPasEssenceGrantEngine.Req
                        {
                            Op = op, Pid = pid, Arg = arg, NearStone = near, SessionId = sid, RequestId = rid
                        });
                        // Retries once with the request id plus one (0 becomes 1), so rid 5
                        // retries as 6. s_nextRequestId is not advanced here.
                        if (!res.Accepted && res.Reject == "pending-crystal" && !eng.PendingCrystalGrantId.HasValue)
                        {
                            rid = rid == 0L ? 1L : rid + 1L;
                            res = eng.ProcessReq(new MagiaPasEssenceGrantEngine.Req
                            {
                                Op = op, Pid = pid, Arg = arg, NearStone = near, SessionId = sid, RequestId = rid
                            });
                        }

                        // The shadow mirrors the engine after each grant, whether it was accepted
                        // or not.
                        var s0 = GetOrMake(pid);
                        s0.Ess = eng.Ess; s0.Cap = eng.Cap; s0.Rem = eng.Remainder; s0.Migrated = true;
                        s_shadow[pid] = s0;

                        // Host grants are applied directly, and a rejected host grant changes
                        // nothing.
                        if (localAuth && res.Accepted)
                        {
                            ApplyLocalGrantResult(res);
                        }
                        else if (!localAuth)
                        {
                            // For a remote player an accepted crystal is marked delivered as soon
                            // as the ack is sent. The end flag also includes the engine's
                            // LastDeliverEndSession.
                            if (res.Accepted)
                            {
                                if (res.Crystal && res.GrantId != 0L && !eng.DeliveredGrantIds.Contains(res.GrantId))
                                    eng.ConfirmCrystalDelivered(res.GrantId, "remote");
                                Ack(sender, res.Ess, res.Cap, res.Op, res.SessionId, res.GrantId,
                                    res.Crystal, eng.LastDeliverEndSession || res.EndSession, eng.SessionGrants);
                            }
                            else
                            {
                                // A rejection is sent as op 6 carrying the current engine values
                                // and no grant id, which ApplyAckLocal treats as a plain
                                // overwrite.
                                Ack(sender, eng.Ess, eng.Cap, 6, eng.SessionId, 0L, false, false, eng.SessionGrants);
                            }
                        }
                        break;
                    }
                    case 8: // reset sesji
                    {
                        // Starts a new engine session for the player and passes the
                        // pending-crystal fields and id lists to MagiaCrystalCarry932.Carry.
                        if (arg <= 0f)
                        {
                            var en = Eng(pid);
                            en.SessionGrants = 0;
                            en.SessionId = sid != 0 ? sid : en.SessionId;
                            en.LastDeliverEndSession = false;
                            MagiaCrystalCarry932.Carry(ref en.PendingCrystalGrantId,
                                ref en.PendingRemCrystalNoSession,
                                en.CarriedCrystalGrantIds, en.DeliveredGrantIds);
                            // For a remote player every carried id is marked delivered "remote".
                            // Only remote senders get the op-6 ack with zero session grants.
                            if (sender != ZDOMan.GetSessionID())
                            {
                                foreach (var gid in new List<long>(en.CarriedCrystalGrantIds))
                                    en.ConfirmCrystalDelivered(gid, "remote");
                            }
                            if (sender != ZDOMan.GetSessionID())
                                Ack(sender, en.Ess, en.Cap, 6, en.SessionId, 0L, false, false, 0);
                        }
                        break;
                    }
                    case 3: // spend
                    {
                        // Only the host's own spend is pushed to the local belt; a remote spend
                        // changes just the shadow and engine.
                        bool ok = ApplySpend(pid, arg, applyLocal: sender == ZDOMan.GetSessionID());
                        var s = GetOrMake(pid);
                        if (sender != ZDOMan.GetSessionID())
                            Ack(sender, s.Ess, s.Cap, ok ? (byte)3 : (byte)6, sid, 0L, false, false, Eng(pid).SessionGrants);
                        break;
                    }
                    case 4: // pour
                    {
                        // The float arg is rounded to a crystal count, so 2.6 pours 3.
                        ApplyPour(pid, Mathf.RoundToInt(arg), 1f, applyLocal: sender == ZDOMan.GetSessionID());
                        if (sender != ZDOMan.GetSessionID())
                        {
                            var s = GetOrMake(pid);
                            Ack(sender, s.Ess, s.Cap, 4, sid, 0L, false, false, Eng(pid).SessionGrants);
                        }
                        break;
                    }
                    case 5: // drain suchy
                    {
                        var s = GetOrMake(pid);
                        // Only a decrease is accepted, with a 0.001 tolerance. With a shadow value
                        // of 10, a report of 9 or 10.0005 is taken, while 12 is ignored.
                        if (ess <= s.Ess + 0.001f)
                        {
                            float c = s.Cap > 0f ? s.Cap : cap;
                            s.Ess = MagiaBeltRules.ClampEssence(ess, c);
                        }
                        s_shadow[pid] = s;
                        Eng(pid).Ess = s.Ess;
                        break;
                    }
                }
            }
            catch (Exception ex) { MagiaLog.Site("MagiaPasEssenceAuth.OnReq", ex); }
        }

        private static void Ack(long to, float ess, float cap, byte op, long sessionId, long grantId, bool crystal, bool endSession, int sessionGrants)
        {
            try
            {
                // An ack for the host is applied in place without a packet.
                if (to == ZDOMan.GetSessionID())
                {
                    ApplyAckLocal(ess, cap, op, sessionId, grantId, crystal, endSession, sessionGrants);
                    return;
                }
                // Field order must match the reads in OnAck.
                var pkg = new ZPackage();
                pkg.Write(op);
                pkg.Write(ess);
                pkg.Write(cap);
                pkg.Write(sessionId);
                pkg.Write(grantId);
                pkg.Write(crystal);
                pkg.Write(endSession);
                pkg.Write(sessionGrants);
                ZRoutedRpc.instance.InvokeRoutedRPC(to, "MR_PasEssAck688", pkg);
            }
            catch (Exception ex) { MagiaLog.Site("MagiaPasEssenceAuth.Ack", ex); }
        }


        private static void OnAck(long sender, ZPackage pkg)
        {
            try
            {
                if (pkg == null) return;

                // Akceptuj autorytatywne potwierdzenia TYLKO od serwera.
                long srvUid = 0L;
                try { var srv = ZNet.instance != null ? ZNet.instance.GetServerPeer() : null;
                      if (srv != null) srvUid = srv.m_uid; }
                catch (Exception exA) { MagiaLog.Site("MagiaPasEssenceAuth.OnAck.srv", exA); }
                // MayAck decides from the sender, the server peer id (0 if unknown) and the local
                // session id.
                if (!MagiaPasAuthRules818.MayAck(sender, srvUid, ZDOMan.GetSessionID()))
                {
                    MagiaLog.Throttled("pas.ack.deny",
                        "[Pas] odrzucone potwierdzenie esencji od " + sender + " (nie serwer)",
                        10f, LogLevel.Warning);
                    return;
                }

                byte op = pkg.ReadByte();
                float ess = pkg.ReadSingle();
                float cap = pkg.ReadSingle();
                long sid = pkg.ReadLong();
                long gid = pkg.ReadLong();
                bool crystal = pkg.ReadBool();
                bool endSession = pkg.ReadBool();
                int sessionGrants = pkg.ReadInt();
                // Op 7 is always treated as a crystal, whatever flag was sent.
                if (op == 7) crystal = true;
                ApplyAckLocal(ess, cap, op, sid, gid, crystal, endSession, sessionGrants);
            }
            catch (Exception ex) { MagiaLog.Site("MagiaPasEssenceAuth.OnAck", ex); }
        }

        private static void ApplyAckLocal(float ess, float cap, byte op, long sessionId, long grantId,
            bool crystal, bool endSession, int sessionGrants)
        {
            MagiaBeltState.EnsureLoaded();
            // An ack from another session is ignored only when both ids are non-zero; a 0 on
            // either side lets it through.
            if (sessionId != 0L && s_localSessionId != 0L && sessionId != s_localSessionId)
            {
                try { MagiaRunicznaPlugin.Log?.LogInfo("[695-ess] ignore Ack stale-session sid=" + sessionId + " local=" + s_localSessionId); }
                catch (Exception ex) { MagiaLog.Site("MagiaPasEssenceAuth.StaleAck", ex); }
                return;
            }
            // A grant id already applied makes the ack a replay, and it is ignored.
            if (grantId != 0L && s_appliedGrantIds.Contains(grantId))
            {
                try { MagiaRunicznaPlugin.Log?.LogInfo("[695-ess] ignore Ack replay gid=" + grantId); }
                catch (Exception ex) { MagiaLog.Site("MagiaPasEssenceAuth.ReplayAck", ex); }
                return;
            }
            // An op-6 state sync with no grant overwrites cap and essence and returns. It leaves
            // s_spendWaiting and the ZDO as they are.
            if (op == 6 && grantId == 0L && !crystal)
            {
                if (cap > 0f) MagiaBeltState.SetCapAuthoritative(cap);
                MagiaBeltState.ApplyAuthoritativeEssence(ess);
                MagiaBeltState.Flush();
                return;
            }
            // Meditation protection is armed for 2.5 s on grant and reset acks.
            if (op == 2 || op == 7 || op == 8)
                MagiaPasStoneCharge.ArmMedProtect(2.5f);
            if (cap > 0f) MagiaBeltState.SetCapAuthoritative(cap);
            float currentEss = MagiaBeltState.Essence;
            // For a pool grant, a lower ack keeps the local value. With local 12, an ack of 11.5
            // keeps 12 (11.501 < 12), while 11.9995 is taken.
            float applyEss = (op == 2 && !crystal && ess + 0.001f < currentEss) ? currentEss : ess;
            MagiaBeltState.ApplyAuthoritativeEssence(applyEss);
            // Confirms migration, which stops TryMigrateLocal from resending op 1.
            if (op == 1) MagiaBeltState.MarkEssenceAuthMigrated();
            MagiaBeltState.Flush();
            s_spendWaiting = false;
            WriteZdo(Player.m_localPlayer, applyEss, cap, MagiaBeltState.EssenceAuthMigrated);

            if (op == 2 || op == 7)
            {
                // Crystal acks deliver the crystal unless its id was already applied. Pool acks
                // record the id and take the session count from the ack when it is positive,
                // otherwise they count one locally.
                if (crystal || op == 7)
                {
                    if (grantId != 0L && !s_appliedGrantIds.Contains(grantId))
                        DeliverCrystalLocal(grantId);
                    MagiaPasStoneCharge.SetSessionGrants(Eng(LocalPid()).SessionGrants);
                }
                else
                {
                    if (grantId != 0L) s_appliedGrantIds.Add(grantId);
                    if (sessionGrants > 0)
                        MagiaPasStoneCharge.SetSessionGrants(sessionGrants);
                    else
                        MagiaPasStoneCharge.NoteSessionGrant();
                    MagiaDrzewka.OnEssenceGrant();
                }
                try { MagiaRunicznaPlugin.Log?.LogInfo("[692-med] Ack grant ess=" + applyEss.ToString("0.##") +
                    " (ack=" + ess.ToString("0.##") + " before=" + currentEss.ToString("0.##") +
                    ") gid=" + grantId + " session=" + MagiaPasStoneCharge.SessionGrants +
                    (crystal || op == 7 ? " crystal" : " pool")); }
                catch (Exception ex) { MagiaLog.Site("MagiaPasEssenceAuth.AckGrantLog", ex); }
                // Asks to end meditation on the server's end flag, on 9 session grants, or on
                // reaching SeqMaxLocal, subject to the session check in EndForLimitOk.
                if (MagiaRules930.EndForLimitOk(sessionId, s_localSessionId,
                    endSession || MagiaPasStoneCharge.SessionGrants >= 9 ||
                    MagiaPasStoneCharge.SessionGrants >= MagiaDrzewka.SeqMaxLocal()))
                    MagiaEnergyMeditation.RequestEndForLimit();
            }
            else if (op == 8)
            {
                // A reset ack clears the displayed grant counter.
                MagiaPasStoneCharge.ResetSessionGrants();
            }
        }

        private static void DeliverCrystalLocal(long grantId)
        {
            var eng = Eng(LocalPid());
            // An already-delivered id only clears its pending and carried markers.
            if (grantId != 0L && eng.DeliveredGrantIds.Contains(grantId))
            {
                if (eng.PendingCrystalGrantId == grantId) eng.PendingCrystalGrantId = null;
                eng.CarriedCrystalGrantIds.Remove(grantId);
                return;
            }
            var p = Player.m_localPlayer;
            bool carried = grantId != 0L && eng.CarriedCrystalGrantIds.Contains(grantId);
            string res;
            // Only "inv" and "drop" count as success; any other result, including the "fail" set
            // on exception, is treated as a failure.
            try { res = MagiaPasEssenceItem.GiveOne(p); }
            catch (Exception ex) { MagiaLog.Site("MagiaPasEssenceAuth.CrystalEx", ex); res = "fail"; }
            if (res != "inv" && res != "drop")
            {
                // On failure a fresh grant is kept pending, and Tick retries it. A carried grant
                // stays in the carried list instead.
                if (grantId != 0L && !carried)
                    eng.PendingCrystalGrantId = grantId;
                try { MagiaRunicznaPlugin.Log?.LogWarning("[692-ess-item] fail – pending retry gid=" + grantId); }
                catch (Exception ex) { MagiaLog.Site("MagiaPasEssenceAuth.CrystalFail", ex); }
                return;
            }

            // A successful delivery is confirmed in the engine and recorded as applied. Grant id 0
            // still gives the item but is not tracked.
            if (grantId != 0L)
            {
                eng.ConfirmCrystalDelivered(grantId, res);
                s_appliedGrantIds.Add(grantId);
                // Only fresh grants update the session counter and the end-of-session check;
                // carried crystals belong to an earlier session.
                if (!carried)
                {
                    MagiaPasStoneCharge.SetSessionGrants(eng.SessionGrants);
                    if (MagiaRules930.EndForLimitOk(eng.SessionId, s_localSessionId, eng.LastDeliverEndSession))
                        MagiaEnergyMeditation.RequestEndForLimit();
                }
            }
            // The message differs depending on whether the crystal went into the inventory or was
            // dropped.
            string msg = MagiaLang.En
                ? (res == "drop" ? "Pas Essence full – crystal dropped at your feet" : "Pas Essence full – +1 Essence crystal")
                : (res == "drop" ? "Esencja Pasa pełna – kryształ pod nogami" : "Esencja Pasa pełna – +1 kryształ Esencji");
            try { if (p != null) p.Message(MessageHud.MessageType.TopLeft, msg); }
            catch (Exception ex) { MagiaLog.Site("MagiaPasEssenceAuth.CrystalMsg", ex); }
            try { MagiaRunicznaPlugin.Log?.LogInfo("[692-ess-item] " + res + " gid=" + grantId + " session=" + MagiaPasStoneCharge.SessionGrants); }
            catch (Exception ex) { MagiaLog.Site("MagiaPasEssenceAuth.CrystalLog", ex); }
        }

        private static bool ApplySpend(long pid, float cost, bool applyLocal)
        {
            var s = GetOrMake(pid);
            // Returns false without changing anything when SpendOk refuses the cost.
            if (!MagiaPasEssenceRules.SpendOk(s.Ess, cost)) return false;
            // Cap 20 is used when the shadow has no positive cap.
            float cap = s.Cap > 0f ? s.Cap : 20f;
            s.Ess = MagiaPasEssenceRules.AfterSpend(s.Ess, cap, cost);
            s_shadow[pid] = s;
            Eng(pid).Ess = s.Ess;
            // Only the host's own player is written to the belt and ZDO here.
            if (applyLocal)
            {
                MagiaBeltState.ApplyAuthoritativeEssence(s.Ess);
                MagiaBeltState.Flush();
                WriteZdo(Player.m_localPlayer, s.Ess, s.Cap, s.Migrated);
            }
            return true;
        }

        private static void ApplyPour(long pid, int crystals, float unit, bool applyLocal)
        {
            var s = GetOrMake(pid);
            float cap = s.Cap > 0f ? s.Cap : 20f;
            // Pouring has no refusal case; the amount is passed to AfterPour with the cap.
            s.Ess = MagiaPasEssenceRules.AfterPour(s.Ess, cap, crystals, unit);
            s_shadow[pid] = s;
            Eng(pid).Ess = s.Ess;
            if (applyLocal)
            {
                MagiaBeltState.ApplyAuthoritativeEssence(s.Ess);
                MagiaBeltState.Flush();
                WriteZdo(Player.m_localPlayer, s.Ess, s.Cap, s.Migrated);
            }
        }

        private static void WriteZdo(Player p, float ess, float cap, bool mig, float rem = -1f)
        {
            try
            {
                // Only the owner of the player's ZNetView writes, so other machines never
                // overwrite these values.
                if (p == null) return;
                var zn = p.GetComponent<ZNetView>();
                if (zn == null || !zn.IsValid() || !zn.IsOwner()) return;
                var z = zn.GetZDO();
                if (z == null) return;
                z.Set("mr_pas_ess", ess);
                z.Set("mr_pas_cap", cap);
                z.Set("mr_pas_ess_mig", mig ? 1 : 0);
                // A negative rem means "use the local engine's remainder". NaN or negative values
                // are stored as 0.
                float r = rem >= 0f ? rem : Eng(LocalPid()).Remainder;
                if (float.IsNaN(r) || r < 0f) r = 0f;
                z.Set("mr_pas_ess_rem", r);
            }
            catch (Exception ex) { MagiaLog.Site("MagiaPasEssenceAuth.WriteZdo", ex); }
        }
    }
}
