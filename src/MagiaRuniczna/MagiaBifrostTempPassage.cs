/*
 * Runs a temporary two-point passage for the local player, the server and the other clients. A
 * client first asks the server for its own ring and a price, prepays that essence, then sends an
 * open request tagged with a fresh nonce. The server revalidates the ring, compares the prepaid
 * amount with its own price, broadcasts the opening over a routed RPC and replies. On a success
 * reply the client opens the passage locally, and Tick then drives the sequence of entering the
 * origin, binding, pillar rise, teleport and arrival. Other clients track each opener's passage
 * through that RPC and through a string the opener keeps on its player ZDO. Tick must be called
 * every frame, because it reconciles remote markers, times out unconfirmed prepayments and
 * advances all local state.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Jotunn.Managers;

namespace MagiaRuniczna
{
    /// <summary>
    /// All state is static, so there is at most one local passage at a time. Remote passages are
    /// kept in a dictionary keyed by opener.
    /// </summary>
    internal static class MagiaBifrostTempPassage
    {
        /// <summary>
        /// True while a local passage is open. Expiry is judged from s_until, not from this flag
        /// alone.
        /// </summary>
        private static bool s_live;
        /// <summary>
        /// Expiry of the local passage in local Time.time seconds. Remote passes use network time
        /// instead.
        /// </summary>
        private static float s_until;
        /// <summary>
        /// Time the passage opened. Tick measures the wait-to-leave grace period from this.
        /// </summary>
        private static float s_openedAt;
        private static Vector3 s_origin;
        private static Vector3 s_dest;
        /// <summary>
        /// Set on open so the player, who is usually standing on the origin, must clear it before
        /// entering counts.
        /// </summary>
        private static bool s_waitLeave;
        /// <summary>
        /// True from BeginTravel until Close. While set, the window timeout, extension and early
        /// close are all held off.
        /// </summary>
        private static bool s_travel;
        private static MagiaBifrostTravelRules.Phase s_phase;
        private static float s_phaseAt;
        /// <summary>
        /// Guards TickTravel so a successful TeleportTo is issued only once per passage.
        /// </summary>
        private static bool s_teleported;
        /// <summary>
        /// Number of load-wait attempts, counted at most once every 0.3 s by HandleLoadWait.
        /// </summary>
        private static int s_tpAttempts;
        private static float s_tpRetryAt;
        /// <summary>
        /// Time of the first landing or teleport wait. Both the 2 s known-destination fallback and
        /// the load-fail deadline are measured from it.
        /// </summary>
        private static float s_tpFirstTry;
        /// <summary>
        /// Set after a successful TeleportTo. Tick then waits for the player to stop teleporting
        /// before it snaps to s_land and closes as "used".
        /// </summary>
        private static bool s_awaitArrival;
        private static Vector3 s_land;
        private static GameObject s_originFx;
        private static GameObject s_destFx;
        /// <summary>
        /// Marks a passage that is not owned locally. It is reset to false on open, and local-only
        /// paths such as settlement, refund, extension and the close broadcast are skipped when it
        /// is set.
        /// </summary>
        private static bool s_remoteOnly;

        /// <summary>
        /// Another player's passage as seen on this client. Until is in network time so it can be
        /// compared across machines.
        /// </summary>
        private struct RemotePass
        {
            internal float Until;
            internal Vector3 Origin;
            internal Vector3 Dest;
            internal GameObject OriginFx;
            internal GameObject DestFx;
        }

        /// <summary>
        /// Keyed by opener id: the sender field of an RPC, or the ZDO UserID when the entry is
        /// rebuilt from a player's ZDO string.
        /// </summary>
        private static readonly Dictionary<long, RemotePass> Remotes = new Dictionary<long, RemotePass>();
        private const float Hole = 1.35f;
        /// <summary>
        /// The same RPC carries op 1 (open or extend, with the end time and positions) and op 0
        /// (close, with the opener id only).
        /// </summary>
        internal const string RpcTemp = "MR_BifrostTempPassage";

        /// <summary>
        /// Nonce of the open request in flight, or 0 when none is pending. Replies with any other
        /// nonce are ignored as stale.
        /// </summary>
        private static long s_pendingNonce;
        /// <summary>
        /// Id of the open passage, used for stay effects, the charge ring and settlement. Open
        /// takes it from the pending nonce, so OnServerReply must call Open before clearing
        /// s_pendingNonce.
        /// </summary>
        private static long s_passId;
        private static Vector3 s_pendOrigin;
        private static Vector3 s_pendDest;
        private static float s_pendSec;
        /// <summary>
        /// Essence taken from the inventory before the server has confirmed. It is refunded on a
        /// refusal, a 20 s timeout or death.
        /// </summary>
        private static int s_paidEssence;
        /// <summary>
        /// Essence the server has confirmed for the open passage. It is moved back into
        /// s_paidEssence when a refund is still owed after death, an unsafe landing or a load
        /// failure.
        /// </summary>
        private static int s_spentEssence;
        /// <summary>
        /// When the prepayment was taken. TickPrepaidTimeout compares it with Time.time.
        /// </summary>
        private static float s_prepaidAt;
        /// <summary>
        /// Lets Open skip its own broadcast for a passage that was already published. Open resets
        /// it afterwards.
        /// </summary>
        private static bool s_broadcasted;
        /// <summary>
        /// Nonce, send time and callback of the outstanding ring query. A zero nonce means no query
        /// is outstanding.
        /// </summary>
        private static long s_queryNonce;
        private static float s_queryAt;
        private static Action<bool, Vector3, int, string> s_queryCb;
        /// <summary>
        /// Nonce of the last successful ring query. RequestOpen forwards it so the server can look
        /// up which ring it chose.
        /// </summary>
        private static long s_ringPickNonce;

        /// <summary>
        /// Becomes false as soon as local time passes s_until, even while s_live is still set. Tick
        /// only closes the passage later.
        /// </summary>
        internal static bool IsLive
        {
            get { return s_live && Time.time < s_until; }
        }

        /// <summary>
        /// Adds two essence targets per passage, one at the origin and one at the destination, with
        /// the same remaining time. The local passage uses opener 0 and is left out during travel
        /// or arrival. Remote passes use network time and skip entries that have already expired.
        /// </summary>
        internal static void CollectEssTargets936(List<MagiaPassageEssence936.QTarget> buf)
        {
            if (IsLive && !s_remoteOnly && !s_travel && !s_awaitArrival)
            {
                float remain0 = s_until - Time.time;
                buf.Add(new MagiaPassageEssence936.QTarget { Pos = s_origin, Opener = 0, Remain = remain0 });
                buf.Add(new MagiaPassageEssence936.QTarget { Pos = s_dest, Opener = 0, Remain = remain0 });
            }
            float now = ZNet.instance != null ? (float)ZNet.instance.GetTimeSeconds() : Time.time;
            foreach (KeyValuePair<long, RemotePass> kv in Remotes)
            {
                if (kv.Value.Until <= now) continue;
                float remain = kv.Value.Until - now;
                buf.Add(new MagiaPassageEssence936.QTarget { Pos = kv.Value.Origin, Opener = kv.Key, Remain = remain });
                buf.Add(new MagiaPassageEssence936.QTarget { Pos = kv.Value.Dest, Opener = kv.Key, Remain = remain });
            }
        }

        /// <summary>
        /// Spends up to n essence to extend the local passage and returns how many were accepted, 0
        /// if none. remainAfter is still filled in when the passage is travelling or the rules
        /// accept nothing. Only an accepted extension moves s_until, which is recomputed by
        /// MagiaBifrost936Rules.NewUntil under the configured per-essence seconds and cap, and is
        /// then rebroadcast.
        /// </summary>
        internal static int ExtendOwn936(int n, out float remainAfter)
        {
            remainAfter = 0f;
            if (!MagiaBifrostBoot.ExtendOn || !IsLive || s_remoteOnly) return 0;
            if (s_travel || s_awaitArrival)
            {
                remainAfter = s_until - Time.time;
                return 0;
            }
            float remainNow = s_until - Time.time;
            int perEss = MagiaBifrostBoot.ExtendSecPerEssence;
            int cap = MagiaBifrostBoot.ExtendMaxSec;
            int acc = MagiaBifrost936Rules.Accept(remainNow, n, perEss, cap);
            if (acc <= 0)
            {
                remainAfter = remainNow;
                return 0;
            }
            s_until = MagiaBifrost936Rules.NewUntil(Time.time, s_until, acc, perEss, cap);
            remainAfter = s_until - Time.time;
            // Rebroadcasts with the new remaining time so remote markers and the ZDO string show
            // the extended end.
            PublishNet(remainAfter);
            MagiaRunicznaPlugin.Log?.LogInfo("Przejście 936: przejście Q przedłużone esencją ×" + acc + " (z " + n + "), zostało " + Mathf.RoundToInt(remainAfter) + " s");
            return acc;
        }

        /// <summary>
        /// Adds origin and destination timers, tagged 0 and 1, with whole seconds left (never below
        /// 0). For example, 12.6 s left rounds to 13. Unlike CollectEssTargets936, the local
        /// passage is listed even during travel, keyed by this session id.
        /// </summary>
        internal static void CollectTimers(List<MagiaPassage932Rules.Timer> buf)
        {
            if (IsLive)
            {
                int sec = Mathf.Max(0, Mathf.RoundToInt(s_until - Time.time));
                long sess = ZDOMan.GetSessionID();
                buf.Add(new MagiaPassage932Rules.Timer(s_origin.x, s_origin.y, s_origin.z, sec, 2, sess, 0));
                buf.Add(new MagiaPassage932Rules.Timer(s_dest.x, s_dest.y, s_dest.z, sec, 2, sess, 1));
            }
            float now = ZNet.instance != null ? (float)ZNet.instance.GetTimeSeconds() : Time.time;
            foreach (KeyValuePair<long, RemotePass> kv in Remotes)
            {
                if (kv.Value.Until <= now) continue;
                int sec = Mathf.Max(0, Mathf.RoundToInt(kv.Value.Until - now));
                buf.Add(new MagiaPassage932Rules.Timer(kv.Value.Origin.x, kv.Value.Origin.y, kv.Value.Origin.z, sec, 2, kv.Key, 0));
                buf.Add(new MagiaPassage932Rules.Timer(kv.Value.Dest.x, kv.Value.Dest.y, kv.Value.Dest.z, sec, 2, kv.Key, 1));
            }
        }

        /// <summary>
        /// Returns 0 when closed. Otherwise it gives the remaining local time, clamped to 0 so an
        /// expired but unclosed passage reads 0 and not a negative value.
        /// </summary>
        internal static float SecondsLeft
        {
            get
            {
                if (!s_live) return 0f;
                return Mathf.Max(0f, s_until - Time.time);
            }
        }

        /// <summary>
        /// A zero nonce never matches, so an idle client, where s_pendingNonce is 0, treats every
        /// reply as not pending.
        /// </summary>
        internal static bool IsPending(long nonce)
        {
            return nonce != 0L && nonce == s_pendingNonce;
        }

        internal static bool IsRingQuery(long nonce)
        {
            return nonce != 0L && nonce == s_queryNonce;
        }

        /// <summary>
        /// A query counts as busy for only 6 s after sending. After that a new query may replace it
        /// even if no reply arrived.
        /// </summary>
        internal static bool RingQueryBusy
        {
            get { return s_queryNonce != 0L && (Time.time - s_queryAt) < 6f; }
        }

        /// <summary>
        /// Drops the callback too, so a reply arriving later fails IsRingQuery and is ignored.
        /// </summary>
        internal static void CancelRingQuery()
        {
            s_queryNonce = 0L;
            s_queryCb = null;
        }

        /// <summary>
        /// Asks the server, via request 39 carrying the origin, for the player's own ring. The
        /// answer arrives in OnRingQueryReply. Returns false without sending when the local player
        /// has no valid networked ZDO, or when sending throws.
        /// </summary>
        internal static bool QueryOwnRing(Vector3 origin, Action<bool, Vector3, int, string> cb)
        {
            try
            {
                Player player = Player.m_localPlayer;
                ZNetView nv = player != null ? player.GetComponent<ZNetView>() : null;
                if (nv == null || !nv.IsValid() || nv.GetZDO() == null) return false;
                // A new nonce replaces any earlier query, so only the latest reply reaches a
                // callback.
                long nonce = MagiaBifrostAudit913Rules.FreshNonce();
                s_queryNonce = nonce;
                s_queryAt = Time.time;
                s_queryCb = cb;
                MagiaBifrostPiece.AskAboutExt(
                    nv.GetZDO().m_uid, 39, nonce, 0, 0L, true,
                    origin.x, origin.y, origin.z, 0f, 0f, 0f);
                MagiaRunicznaPlugin.Log?.LogInfo("Bifrost.Diag RaidhoReturn ring-query nonce=" + nonce + " from=" + MagiaBifrostLand.V3(origin));
                return true;
            }
            catch (Exception ex)
            {
                MagiaLog.Site("Bifrost.RingQuery", ex);
                return false;
            }
        }

        /// <summary>
        /// Handles the answer to QueryOwnRing. Success means code 1 together with a position. The
        /// query state is cleared before the callback runs, so the callback may start a new query,
        /// and an exception in the callback is logged rather than thrown.
        /// </summary>
        internal static void OnRingQueryReply(int code, long nonce, int price, string target, bool withPos, float x, float y, float z)
        {
            if (!IsRingQuery(nonce)) return;
            Action<bool, Vector3, int, string> cb = s_queryCb;
            s_queryNonce = 0L;
            s_queryCb = null;
            bool ok = code == 1 && withPos;
            // Remembers the successful query nonce, or clears it on failure, for the next
            // RequestOpen.
            s_ringPickNonce = ok ? nonce : 0L;
            MagiaRunicznaPlugin.Log?.LogInfo(
                "Bifrost.Diag RaidhoReturn ring-reply code=" + code + " ok=" + ok
                + " ring=" + (target ?? "")
                + (withPos ? " pos=" + x.ToString("0.##") + "/" + y.ToString("0.##") + "/" + z.ToString("0.##") : "")
                + " cost=" + price);
            try { if (cb != null) cb(ok, new Vector3(x, y, z), price, target ?? ""); }
            catch (Exception ex) { MagiaLog.Site("Bifrost.RingQuery.Cb", ex); }
        }
        /// <summary>
        /// Server-side store of ring choices keyed by query nonce. Entries older than 180 s are
        /// purged first. If more than 256 still remain, the whole map is cleared before the new
        /// pick is added.
        /// </summary>
        private static void RememberPick(long nonce, long pid, ZDOID ring, Vector3 pos)
        {
            float now = Time.time;
            var purge = new List<long>();
            foreach (KeyValuePair<long, RingPick> kv in s_ringPicks)
            {
                if (now - kv.Value.At > 180f) purge.Add(kv.Key);
            }
            for (int i = 0; i < purge.Count; i++) s_ringPicks.Remove(purge[i]);
            if (s_ringPicks.Count > 256) s_ringPicks.Clear();
            s_ringPicks[nonce] = new RingPick { Pid = pid, Ring = ring, Pos = pos, At = now };
        }
        private struct RingPick
        {
            public long Pid;
            public ZDOID Ring;
            public Vector3 Pos;
            public float At;
        }

        /// <summary>
        /// Decides on the server whether the open destination still matches a ring the requester
        /// owns. With a remembered pick, the ring ZDO must exist, be the Bifrost prefab, be owned
        /// by pid and lie near dest. A second check then compares its current position with the
        /// position recorded at pick time. Without a pick, any owned ring near dest passes. Failing
        /// that, the result is NotOwner if a ring within 1.5 m horizontally belongs to someone
        /// else, otherwise Missing.
        /// </summary>
        private static MagiaBifrostAudit926Rules.RingCheck ServerRevalidateRing(long pid, long pickNonce, Vector3 dest, out string detail)
        {
            detail = "";
            s_ringBuf.Clear();
            MagiaBifrostPiece.FillKnownRings(s_ringBuf);
            RingPick pick;
            if (pickNonce != 0L && s_ringPicks.TryGetValue(pickNonce, out pick))
            {
                ZDO z = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(pick.Ring) : null;
                bool isRing = z != null && z.GetPrefab() == "MagiaRuniczna_Bifrost".GetStableHashCode();
                Vector3 zpos = z != null ? z.GetPosition() : pick.Pos;
                long zc = z != null ? z.GetLong(ZDOVars.s_creator, 0L) : 0L;
                detail = "ring=" + pick.Ring + " exists=" + (z != null) + " isRing=" + isRing
                         + " creator=" + zc + " pos=" + MagiaBifrostLand.V3(zpos)
                         + " dest=" + MagiaBifrostLand.V3(dest);
                // The owner is passed as 0 when pid differs from the pid stored with the pick, so
                // a pick made by another player cannot pass.
                var c = MagiaBifrostAudit926Rules.Revalidate(z != null, isRing, zc, pid == pick.Pid ? pid : 0L,
                    zpos.x - dest.x, zpos.y - dest.y, zpos.z - dest.z);
                if (c == MagiaBifrostAudit926Rules.RingCheck.Ok)
                {
                    // Runs only after the destination check passed. It catches a ring that has
                    // moved since it was picked.
                    var cp = MagiaBifrostAudit926Rules.Revalidate(true, true, zc, pid,
                        zpos.x - pick.Pos.x, zpos.y - pick.Pos.y, zpos.z - pick.Pos.z);
                    if (cp != MagiaBifrostAudit926Rules.RingCheck.Ok) return cp;
                }
                return c;
            }
            MagiaBifrostAudit926Rules.RingCheck worst = MagiaBifrostAudit926Rules.RingCheck.Missing;
            for (int i = 0; i < s_ringBuf.Count; i++)
            {
                ZDO z = s_ringBuf[i];
                if (z == null) continue;
                Vector3 zpos = z.GetPosition();
                var c = MagiaBifrostAudit926Rules.Revalidate(true, true, z.GetLong(ZDOVars.s_creator, 0L), pid,
                    zpos.x - dest.x, zpos.y - dest.y, zpos.z - dest.z);
                if (c == MagiaBifrostAudit926Rules.RingCheck.Ok)
                {
                    detail = "ring=" + z.m_uid + " (bez nonce wyboru)";
                    return c;
                }
                if (c == MagiaBifrostAudit926Rules.RingCheck.NotOwner
                    && Mathf.Abs(zpos.x - dest.x) < 1.5f && Mathf.Abs(zpos.z - dest.z) < 1.5f)
                    worst = c;
            }
            detail = "pickNonce=" + pickNonce + " brak własnego kręgu przy " + MagiaBifrostLand.V3(dest);
            return worst;
        }
        /// <summary>
        /// Server handler for the ring query. It builds a candidate array parallel to s_ringBuf, so
        /// an index from PickOwnRing maps straight back to a ZDO, and asks the rules for the
        /// player's ring relative to the origin. It then prices the trip by horizontal distance and
        /// replies with code 1, the price, a ring tag and the ring position. Refusals use code 14
        /// (no ring, or only a nearby one) and code 10 (disabled or error).
        /// </summary>
        internal static void ServerFindOwnRing(long sender, ZDO near, long pid, long nonce, Vector3 origin)
        {
            try
            {
                if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
                s_ringBuf.Clear();
                MagiaBifrostPiece.FillKnownRings(s_ringBuf);
                var cands = new MagiaRaidhoRing924Rules.Cand[s_ringBuf.Count];
                for (int i = 0; i < s_ringBuf.Count; i++)
                {
                    ZDO z = s_ringBuf[i];
                    // A null ZDO leaves its slot as a default Cand, which keeps indices aligned
                    // with s_ringBuf.
                    if (z == null) continue;
                    Vector3 p = z.GetPosition();
                    cands[i] = new MagiaRaidhoRing924Rules.Cand
                    {
                        Creator = z.GetLong(ZDOVars.s_creator, 0L),
                        X = p.x, Y = p.y, Z = p.z
                    };
                }
                int idx = MagiaRaidhoRing924Rules.PickOwnRing(cands, cands.Length, pid, origin.x, origin.z);
                if (idx < 0)
                {
                    // The result -2 means the only matching ring is near the origin. Other
                    // negative values mean no ring was found.
                    string why = idx == -2
                        ? MagiaRaidhoRing924Rules.AtRingMessage()
                        : MagiaRaidhoRing924Rules.NoRingMessage();
                    MagiaRunicznaPlugin.Log?.LogInfo(
                        "Bifrost.Diag RaidhoReturn ServerFindOwnRing pid=" + pid + " rings=" + cands.Length
                        + " → " + (idx == -2 ? "only-near" : "none"));
                    MagiaBifrostPiece.ServerReply(sender, nonce, 14, 0, near, why, false, 0f, 0f, 0f);
                    return;
                }
                ZDO pick = s_ringBuf[idx];
                var p2 = pick.GetPosition();
                int price = MagiaBifrostBoot.RaidhoReturnEssenceCost(
                    MagiaBifrostAudit922Rules.HorizMeters(origin.x, origin.z, p2.x, p2.z));
                // A negative price is how the cost function reports that the return feature is
                // switched off.
                if (price < 0)
                {
                    MagiaBifrostPiece.ServerReply(sender, nonce, 10, 0, near, "Powrót Bifrostem jest wyłączony.", false, 0f, 0f, 0f);
                    return;
                }
                string tag = MagiaRaidhoRing924Rules.RingTag(pick.m_uid.UserID, pick.m_uid.ID);
                // Recorded under the query nonce so ServerOpen can revalidate against exactly this
                // ring.
                RememberPick(nonce, pid, pick.m_uid, p2);
                MagiaRunicznaPlugin.Log?.LogInfo(
                    "Bifrost.Diag RaidhoReturn ServerFindOwnRing pid=" + pid + " rings=" + cands.Length
                    + " → " + tag + " pos=" + MagiaBifrostLand.V3(p2) + " dist=" + MagiaBifrostAudit922Rules.HorizMeters(origin.x, origin.z, p2.x, p2.z).ToString("0")
                    + "m cost=" + price);
                // Send price without movement; client deducts then sends ServerOpen
                MagiaBifrostPiece.ServerReply(sender, nonce, 1, price, near, tag, true, p2.x, p2.y, p2.z);
            }
            catch (Exception ex)
            {
                MagiaLog.Site("Bifrost.ServerFindOwnRing", ex);
                MagiaBifrostPiece.ServerReply(sender, nonce, 10, 0, near, "Nie udało się znaleźć kręgu.", false, 0f, 0f, 0f);
            }
        }

        /// <summary>
        /// Client side of opening. It stores the pending request, shows the cost line, takes the
        /// essence from the inventory, then sends request 37 with the cost, the ring-pick nonce and
        /// both points. If the inventory cannot pay, the pending nonce is cleared and nothing is
        /// sent. The essence is gone before the server answers, so OnServerReply,
        /// TickPrepaidTimeout or CancelLocalOnDeath must return it if the open fails.
        /// </summary>
        internal static void RequestOpen(Vector3 origin, Vector3 dest, float openSec, int essenceCost)
        {
            try
            {
                Player player = Player.m_localPlayer;
                if (player == null) return;
                ZNetView nv = player.GetComponent<ZNetView>();
                if (nv == null || !nv.IsValid() || nv.GetZDO() == null)
                {
                    player.Message(MessageHud.MessageType.Center, "Brak połączenia z serwerem.");
                    return;
                }
                long nonce = MagiaBifrostAudit913Rules.FreshNonce();
                s_pendingNonce = nonce;
                s_pendOrigin = origin;
                s_pendDest = dest;
                s_pendSec = openSec;
                s_paidEssence = 0;
                s_prepaidAt = 0f;
                s_broadcasted = false;
                try
                {
                    // The cost display is wrapped separately so a failure in formatting cannot
                    // stop payment or the request.
                    string ql = MagiaBifrost936Rules.QCostLine(Mathf.Max(0, essenceCost), Mathf.RoundToInt(MagiaBifrostRaidhoReturnRules.ClampOpen(openSec)));
                    if (MagiaBifrostBoot.ExtendOn) ql += "\n" + MagiaBifrost936Rules.ExtendHint(MagiaBifrostBoot.ExtendSecPerEssence, MagiaBifrostBoot.ExtendMaxMinutes);
                    player.Message(MessageHud.MessageType.Center, ql);
                }
                catch (Exception e936c) { MagiaLog.Site("Bifrost.TempPass.Cost936", e936c); }
                if (essenceCost > 0)
                {
                    Inventory inv = player.GetInventory();
                    if (!MagiaBifrostPedestalPiece.TakeEssenceFrom(inv, essenceCost))
                    {
                        int have = MagiaBifrostPedestalPiece.CountEssenceIn(inv);
                        player.Message(MessageHud.MessageType.Center,
                            MagiaBifrostPedestalRules.EssenceRefuseMessage(false, essenceCost, have));
                        s_pendingNonce = 0L;
                        return;
                    }
                    s_paidEssence = essenceCost;
                    s_prepaidAt = Time.time;
                }
                long ringPick = s_ringPickNonce;
                MagiaRunicznaPlugin.Log?.LogInfo("Bifrost.Diag TempPassage RequestOpen nonce=" + nonce
                    + " prepaid=" + s_paidEssence + " ringPick=" + ringPick);
                MagiaBifrostPiece.AskAboutExt(nv.GetZDO().m_uid, 37, nonce, essenceCost, ringPick, true,
                    origin.x, origin.y, origin.z, dest.x, dest.y, dest.z);
            }
            catch (Exception ex) { MagiaLog.Site("Bifrost.TempPass.Request", ex); }
        }

        /// <summary>
        /// Completes RequestOpen. Replies whose nonce does not match the pending one are ignored. A
        /// non-1 code refunds the prepayment and shows the server's message, except that an empty
        /// message or the placeholder "raidho" is replaced by an essence-shortage message built
        /// from the prepaid amount, or from the distance price when nothing was prepaid. Success
        /// turns the prepayment into confirmed spend and opens the passage.
        /// </summary>
        internal static void OnServerReply(int code, long nonce, int price, string msg, bool withPos, float x, float y, float z)
        {
            if (MagiaBifrostAudit913Rules.IgnoreStaleReply(s_pendingNonce, nonce)) return;
            Player player = Player.m_localPlayer;
            if (code != 1)
            {
                RefundEssenceIfNeeded(player);
                if (player != null)
                {
                    int lack = s_paidEssence > 0 ? s_paidEssence
                        : MagiaBifrostBoot.RaidhoReturnEssenceCost(
                            MagiaBifrostAudit922Rules.HorizMeters(s_pendOrigin.x, s_pendOrigin.z, s_pendDest.x, s_pendDest.z));
                    player.Message(MessageHud.MessageType.Center,
                        !string.IsNullOrEmpty(msg) && msg != "raidho" ? msg
                        : MagiaBifrostPedestalRules.EssenceRefuseMessage(false, lack,
                            MagiaBifrostPedestalPiece.CountEssenceIn(player.GetInventory())));
                }
                s_pendingNonce = 0L;
                return;
            }
            s_spentEssence = s_paidEssence;
            s_paidEssence = 0;
            s_prepaidAt = 0f;
            s_broadcasted = false;
            // Must run before s_pendingNonce is cleared, because Open derives s_passId from it.
            Open(s_pendOrigin, s_pendDest, s_pendSec);
            s_pendingNonce = 0L;
            if (player != null)
            {
                float openS = MagiaBifrostRaidhoReturnRules.ClampOpen(s_pendSec);
                player.Message(MessageHud.MessageType.Center, MagiaBifrostRaidhoReturnRules.OpenHint((int)(openS + 0.5f)));
            }
        }

        /// <summary>
        /// Server handler for request 37. A nonce already handled gets the same success reply again
        /// without a second broadcast, so a resent request does not open twice. Otherwise the ring
        /// is revalidated, the price is recomputed from the distance and must be met by the
        /// client's prepaid amount, and an op-1 RPC with the end time in network time and the
        /// sender as opener goes to every peer.
        /// </summary>
        internal static void ServerOpen(long sender, ZDO near, long pid, long nonce, long essenceCost, long ringPick, Vector3 origin, Vector3 dest)
        {
            try
            {
                if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
                if (MagiaBifrostAudit913Rules.ServerOpenAlreadyDone(s_openDone.Contains(nonce)))
                {
                    // The duplicate reply echoes the client's own prepaid amount, floored at 0, as
                    // the price.
                    int dup = (int)Math.Max(0L, essenceCost);
                    MagiaBifrostPiece.ServerReply(sender, nonce, 1, dup, near, "raidho", true, dest.x, dest.y, dest.z);
                    return;
                }
                string ringDetail;
                var ringChk = ServerRevalidateRing(pid, ringPick, dest, out ringDetail);
                if (ringChk != MagiaBifrostAudit926Rules.RingCheck.Ok)
                {
                    // A refused ring reports the client's prepaid amount so the message can
                    // mention what is being returned.
                    int refund = (int)Math.Max(0L, essenceCost);
                    MagiaRunicznaPlugin.Log?.LogWarning("Bifrost.Diag TempPassage ServerOpen REFUSE ring=" + ringChk
                        + " nonce=" + nonce + " pid=" + pid + " refund=" + refund + " " + ringDetail);
                    MagiaBifrostPiece.ServerReply(sender, nonce, 10, refund,
                        near, MagiaBifrostAudit926Rules.RingGoneMessage(ringChk, refund), false, 0f, 0f, 0f);
                    return;
                }
                int price = MagiaBifrostBoot.RaidhoReturnEssenceCost(
                    MagiaBifrostAudit922Rules.HorizMeters(origin.x, origin.z, dest.x, dest.z));
                if (price < 0)
                {
                    MagiaBifrostPiece.ServerReply(sender, nonce, 10, 0, near, "Powrót Bifrostem jest wyłączony.", false, 0f, 0f, 0f);
                    return;
                }
                // A negative prepaid value from the client is treated as 0 before the price
                // comparison.
                int pre = (int)essenceCost;
                if (pre < 0) pre = 0;
                if (!MagiaBifrostAudit923Rules.ClientPrepaidMeetsServerPrice(pre, price))
                {
                    MagiaBifrostPiece.ServerReply(sender, nonce, 10, price, near,
                        MagiaBifrostPedestalRules.EssenceRefuseMessage(false, price, pre), false, 0f, 0f, 0f);
                    return;
                }
                float openSec = MagiaBifrostRaidhoReturnRules.ClampOpen(MagiaBifrostBoot.RaidhoReturnOpenSeconds());
                float until = (float)ZNet.instance.GetTimeSeconds() + openSec;
                if (ZRoutedRpc.instance != null)
                {
                    ZPackage o = new ZPackage();
                    o.Write(1);
                    o.Write(until);
                    o.Write(origin.x); o.Write(origin.y); o.Write(origin.z);
                    o.Write(dest.x); o.Write(dest.y); o.Write(dest.z);
                    o.Write(sender);
                    ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcTemp, o);
                }
                // Recorded only after the broadcast, so a request that fails earlier can be
                // retried with the same nonce.
                s_openDone.Add(nonce);
                MagiaBifrostPiece.ServerReply(sender, nonce, 1, price, near, "raidho", true, dest.x, dest.y, dest.z);
                MagiaRunicznaPlugin.Log?.LogInfo("Bifrost.Diag TempPassage ServerOpen nonce=" + nonce + " cost=" + price);
            }
            catch (Exception ex)
            {
                MagiaLog.Site("Bifrost.TempPass.ServerOpen", ex);
                MagiaBifrostPiece.ServerReply(sender, nonce, 10, 0, near, "Nie udało się otworzyć przejścia.", false, 0f, 0f, 0f);
            }
        }

        /// <summary>
        /// Returns the prepaid essence, s_paidEssence, to the inventory. The counter is cleared
        /// only when the give-back succeeds, so a failed attempt can be retried by a later call.
        /// </summary>
        private static void RefundEssenceIfNeeded(Player player)
        {
            // Refund only what the client prepaid
            int n = MagiaBifrostAudit913Rules.RefundablePrepaid(s_paidEssence, s_paidEssence);
            if (n <= 0 || player == null) return;
            try
            {
                if (MagiaBifrostPiece.GiveBack(player.GetInventory(), "MagiaRuniczna_Esencja", n))
                {
                    s_paidEssence = 0;
                    MagiaRunicznaPlugin.Log?.LogInfo("Bifrost.Diag TempPassage refund essence=" + n + " (dokładnie przedpłata)");
                }
                else
                    MagiaRunicznaPlugin.Log?.LogWarning("Bifrost.Diag TempPassage refund FAIL essence=" + n);
            }
            catch (Exception ex) { MagiaLog.Site("Bifrost.TempPass.Refund", ex); }
        }

        /// <summary>
        /// Starts a local passage, replacing any open one. Closing with "reopen" keeps
        /// s_spentEssence, and Q-essence state is reset. Travel state is zeroed, and s_waitLeave is
        /// set so the player standing on the origin does not enter at once. The passage is
        /// published unless s_broadcasted says it already was. Always returns true.
        /// </summary>
        internal static bool Open(Vector3 origin, Vector3 dest, float openSec)
        {
            Close("reopen");
            MagiaPassageEssence936.ResetQ936();
            float dur = MagiaBifrostRaidhoReturnRules.ClampOpen(openSec);
            s_live = true;
            s_remoteOnly = false;
            s_until = Time.time + dur;
            s_openedAt = Time.time;
            s_origin = origin;
            s_dest = dest;
            s_waitLeave = true;
            s_travel = false;
            s_phase = MagiaBifrostTravelRules.Phase.Idle;
            s_teleported = false;
            s_tpAttempts = 0;
            s_tpRetryAt = 0f;
            s_tpFirstTry = 0f;
            s_awaitArrival = false;
            EnsureFx();
            // Reuses the pending request nonce as the passage id so effects and settlement share
            // one id. A fresh nonce is used when none is pending.
            if (s_passId == 0L)
                s_passId = s_pendingNonce != 0L ? s_pendingNonce : MagiaBifrostAudit913Rules.FreshNonce();
            // Starts loading the destination area early so the later teleport is less likely to
            // wait for terrain.
            MagiaBifrostLand.Preload(dest);
            MagiaBifrostTravelFx.PlayPassageStay(s_passId, origin);
            MagiaBifrostTravelFx.PlayPassageStay(s_passId, dest);
            MagiaBifrostTravelFx.PlaySource(origin, MagiaBifrostTravelRules.Phase.Binding);
            if (!s_broadcasted)
                PublishNet(dur);
            s_broadcasted = false;
            MagiaRunicznaPlugin.Log?.LogInfo("Bifrost.Diag TempPassage OPEN " + dur.ToString("0") + "s → " + MagiaBifrostLand.V3(dest)
                + " origin=" + MagiaBifrostLand.V3(origin) + " net=1");
            if (Player.m_localPlayer != null)
                MagiaHintHud.Set("bifrost.raidho", MagiaBifrostRaidhoReturnRules.OpenHint((int)(dur + 0.5f)), dur + 1f);
            return true;
        }
        /// <summary>
        /// Publishes the local passage as a network-time end plus both points. It writes an encoded
        /// string to the player's ZDO, read by ReconcileFromPlayers, and sends an op-1 RPC tagged
        /// with this session id. The ZDO is written only when this client owns the view, and each
        /// channel has its own try block so one failing does not stop the other.
        /// </summary>
        private static void PublishNet(float sec)
        {
            if (!MagiaBifrostAudit901Rules.TempPassageShouldBroadcast()) return;
            float untilNet = (ZNet.instance != null ? (float)ZNet.instance.GetTimeSeconds() : Time.time) + sec;
            string code = MagiaBifrostAudit901Rules.EncodeTempPass(
                untilNet, s_origin.x, s_origin.y, s_origin.z, s_dest.x, s_dest.y, s_dest.z);
            try
            {
                Player lp = Player.m_localPlayer;
                ZNetView nv = lp != null ? lp.GetComponent<ZNetView>() : null;
                if (nv != null && nv.IsValid() && nv.IsOwner() && nv.GetZDO() != null)
                    nv.GetZDO().Set("mr_bf_tmp", code);
            }
            catch (Exception ex) { MagiaLog.Site("Bifrost.TempPass.WriteZdo", ex); }
            try
            {
                if (ZRoutedRpc.instance != null)
                {
                    ZPackage pkg = new ZPackage();
                    pkg.Write(1);
                    pkg.Write(untilNet);
                    pkg.Write(s_origin.x); pkg.Write(s_origin.y); pkg.Write(s_origin.z);
                    pkg.Write(s_dest.x); pkg.Write(s_dest.y); pkg.Write(s_dest.z);
                    long pidS = ZDOMan.GetSessionID();
                    pkg.Write(pidS);
                    ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcTemp, pkg);
                }
            }
            catch (Exception ex) { MagiaLog.Site("Bifrost.TempPass.Rpc", ex); }
        }

        /// <summary>
        /// Closes the local passage before its time runs out and returns what the settlement
        /// reports as this player's share. Returns -1 when the feature is off or there is no local
        /// passage, and -2 during travel or arrival. The remaining seconds are turned into a
        /// settlement budget before Close clears the timer.
        /// </summary>
        internal static int CloseEarly937(string why)
        {
            if (!MagiaBifrostBoot.CloseOn || !s_live || s_remoteOnly) return -1;
            if (s_travel || s_awaitArrival) return -2;
            float remain = s_until - Time.time;
            int budget = MagiaPassage937Rules.Budget(remain, MagiaBifrostBoot.ExtendSecPerEssence);
            long pid = s_passId;
            // Makes Close skip its own settlement so SettleQ937 runs only once, with this budget.
            s_settled937 = true;
            Close("closed-early");
            int own = MagiaPassageEssence936.SettleQ937(false, budget, pid, why);
            MagiaRunicznaPlugin.Log?.LogInfo("Bifrost.Diag TempPassage CLOSED-EARLY " + why
                + " remain=" + remain.ToString("0") + "s budget=" + budget + " own=" + own);
            return own;
        }

        /// <summary>
        /// One-shot flag set by CloseEarly937 and consumed by the next Close.
        /// </summary>
        private static bool s_settled937;

        /// <summary>
        /// Tears down the local passage. Confirmed spend is kept only for "reopen". Q-essence is
        /// settled once, with used=true only for the reason "used", unless CloseEarly937 already
        /// settled it. Stay effects and the charge ring are stopped even when nothing else is open.
        /// If there was a local passage, the ZDO string is emptied and an op-0 RPC is sent.
        /// </summary>
        internal static void Close(string why)
        {
            bool skipSettle = s_settled937;
            s_settled937 = false;
            if (why != "reopen") s_spentEssence = 0;
            if (s_live && !s_remoteOnly && !skipSettle)
            {
                try { MagiaPassageEssence936.SettleQ937(why == "used", -1, s_passId, why); }
                catch (Exception e937) { MagiaLog.Site("Bifrost.TempPass.Settle937", e937); }
            }
            if (s_passId != 0L) MagiaBifrostTravelFx.StopPassageStay(s_passId);
            MagiaChargeRing.Hide(MagiaBifrostWindowRules.RingOwnerId(s_passId), false);
            s_awaitArrival = false;
            // With no live passage and no lamps there is nothing further to clear, which keeps a
            // repeated Close from logging or broadcasting again.
            bool had = s_live || s_originFx != null || s_destFx != null;
            if (!had) return;
            MagiaRunicznaPlugin.Log?.LogInfo("Bifrost.Diag TempPassage CLOSE " + why);
            // Captured before s_live is cleared, since it decides whether a close is broadcast.
            bool wasLocal = s_live && !s_remoteOnly;
            s_live = false;
            s_until = 0f;
            s_travel = false;
            s_passId = 0L;
            s_phase = MagiaBifrostTravelRules.Phase.Idle;
            if (s_originFx != null) { UnityEngine.Object.Destroy(s_originFx); s_originFx = null; }
            if (s_destFx != null) { UnityEngine.Object.Destroy(s_destFx); s_destFx = null; }
            MagiaHintHud.Clear("bifrost.raidho");
            if (wasLocal)
            {
                try
                {
                    Player lp = Player.m_localPlayer;
                    ZNetView nv = lp != null ? lp.GetComponent<ZNetView>() : null;
                    if (nv != null && nv.IsValid() && nv.IsOwner() && nv.GetZDO() != null)
                        nv.GetZDO().Set("mr_bf_tmp", "");
                    if (ZRoutedRpc.instance != null)
                    {
                        ZPackage pkg = new ZPackage();
                        pkg.Write(0);
                        pkg.Write(ZDOMan.GetSessionID());
                        ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcTemp, pkg);
                    }
                }
                catch (Exception ex) { MagiaLog.Site("Bifrost.TempPass.CloseNet", ex); }
            }
        }

        /// <summary>
        /// Receiver for the passage RPC. Op 0 removes the opener's remote pass, and any other op is
        /// read as an open with end time, two points and opener id. Echoes of this client's own
        /// session id are ignored because the local passage is handled apart. Bad packages are
        /// logged and dropped.
        /// </summary>
        internal static void OnRpc(long sender, ZPackage pkg)
        {
            try
            {
                if (pkg == null) return;
                int op = pkg.ReadInt();
                if (op == 0) { ClearRemote(pkg.ReadLong()); return; }
                float untilNet = pkg.ReadSingle();
                float ox = pkg.ReadSingle(), oy = pkg.ReadSingle(), oz = pkg.ReadSingle();
                float dx = pkg.ReadSingle(), dy = pkg.ReadSingle(), dz = pkg.ReadSingle();
                long opener = pkg.ReadLong();
                if (opener == ZDOMan.GetSessionID()) return;
                ApplyRemote(opener, untilNet, new Vector3(ox, oy, oz), new Vector3(dx, dy, dz));
            }
            catch (Exception ex) { MagiaLog.Site("Bifrost.TempPass.OnRpc", ex); }
        }

        /// <summary>
        /// Adds or refreshes the remote pass for one opener, ignoring markers that MarkerLive
        /// rejects against the current network time. A missing entry comes back from TryGetValue as
        /// a default struct, so lamps and stay effects are created only on the first sighting.
        /// Later calls just move the existing lamps.
        /// </summary>
        private static void ApplyRemote(long opener, float untilNet, Vector3 origin, Vector3 dest)
        {
            float now = ZNet.instance != null ? (float)ZNet.instance.GetTimeSeconds() : Time.time;
            if (!MagiaBifrostAudit901Rules.MarkerLive(now, untilNet)) return;
            RemotePass r;
            Remotes.TryGetValue(opener, out r);
            r.Until = untilNet;
            r.Origin = origin;
            r.Dest = dest;
            if (r.OriginFx == null)
            {
                r.OriginFx = MakeLamp("MR_BifrostTempOriginPeer", origin, new Color(0.55f, 0.85f, 1f), 1.2f);
                r.DestFx = MakeLamp("MR_BifrostTempDestPeer", dest, new Color(1f, 0.55f, 0.9f), 1.2f);
                MagiaBifrostTravelFx.PlayPassageStay(opener, origin);
                MagiaBifrostTravelFx.PlayPassageStay(opener, dest);
            }
            else
            {
                if (r.OriginFx != null) r.OriginFx.transform.position = origin + Vector3.up * 0.2f;
                if (r.DestFx != null) r.DestFx.transform.position = dest + Vector3.up * 0.2f;
            }
            Remotes[opener] = r;
        }

        /// <summary>
        /// Removes one opener's remote pass and destroys its lamps. Unknown openers are a no-op.
        /// </summary>
        private static void ClearRemote(long opener)
        {
            RemotePass r;
            if (!Remotes.TryGetValue(opener, out r)) return;
            MagiaBifrostTravelFx.StopPassageStay(opener);
            if (r.OriginFx != null) UnityEngine.Object.Destroy(r.OriginFx);
            if (r.DestFx != null) UnityEngine.Object.Destroy(r.DestFx);
            Remotes.Remove(opener);
        }

        /// <summary>
        /// Creates a point light 0.2 m above the spot with an 8 m range and registers it with
        /// MagiaGraphics. The caller owns the object and must destroy it.
        /// </summary>
        private static GameObject MakeLamp(string name, Vector3 at, Color c, float intensity)
        {
            GameObject t = new GameObject(name);
            t.transform.position = at + Vector3.up * 0.2f;
            Light l = t.AddComponent<Light>();
            l.type = LightType.Point; l.color = c; l.intensity = intensity; l.range = 8f;
            MagiaGraphics.Track(l);
            return t;
        }

        /// <summary>
        /// Reused by ReconcileFromPlayers so expired keys are removed after the dictionary loop
        /// ends, not during it.
        /// </summary>
        private static readonly List<long> s_deadRemotes = new List<long>();
        /// <summary>
        /// Server record of handled open nonces, used by ServerOpen to answer resends without a
        /// second broadcast.
        /// </summary>
        private static readonly HashSet<long> s_openDone = new HashSet<long>();
        private static readonly List<ZDO> s_ringBuf = new List<ZDO>();
        private static readonly Dictionary<long, RingPick> s_ringPicks = new Dictionary<long, RingPick>();

        /// <summary>
        /// Rebuilds remote passes from every other player's ZDO string. A string that cannot be
        /// decoded, including an empty one, or a marker that is no longer live, clears that
        /// player's entry, and a live one is applied. A final pass drops any entry, including
        /// RPC-only ones, whose end time MarkerLive rejects.
        /// </summary>
        internal static void ReconcileFromPlayers()
        {
            try
            {
                List<Player> all = Player.GetAllPlayers();
                if (all == null) return;
                float now = ZNet.instance != null ? (float)ZNet.instance.GetTimeSeconds() : Time.time;
                for (int i = 0; i < all.Count; i++)
                {
                    Player p = all[i];
                    if (p == null || p == Player.m_localPlayer) continue;
                    ZNetView nv = p.GetComponent<ZNetView>();
                    if (nv == null || !nv.IsValid()) continue;
                    ZDO z = nv.GetZDO();
                    if (z == null) continue;
                    float u;
                    float ox, oy, oz, dx, dy, dz;
                    if (!MagiaBifrostAudit901Rules.TryDecodeTempPass(
                            z.GetString("mr_bf_tmp", ""),
                            out u, out ox, out oy, out oz, out dx, out dy, out dz))
                    { ClearRemote(z.m_uid.UserID); continue; }
                    if (!MagiaBifrostAudit901Rules.MarkerLive(now, u))
                    { ClearRemote(z.m_uid.UserID); continue; }
                    ApplyRemote(z.m_uid.UserID, u, new Vector3(ox, oy, oz), new Vector3(dx, dy, dz));
                }
                s_deadRemotes.Clear();
                foreach (KeyValuePair<long, RemotePass> kv in Remotes)
                {
                    if (!MagiaBifrostAudit901Rules.MarkerLive(now, kv.Value.Until))
                        s_deadRemotes.Add(kv.Key);
                }
                for (int i = 0; i < s_deadRemotes.Count; i++) ClearRemote(s_deadRemotes[i]);
            }
            catch (Exception ex) { MagiaLog.Site("Bifrost.TempPass.Reconcile", ex); }
        }

        /// <summary>
        /// On death, returns any essence that was prepaid or confirmed but not yet used, then
        /// forgets the pending request and closes the local passage. Confirmed spend is moved into
        /// the prepaid counter first because only that counter is refunded.
        /// </summary>
        internal static void CancelLocalOnDeath()
        {
            Player player = Player.m_localPlayer;
            if (s_paidEssence > 0 || s_spentEssence > 0)
            {
                if (s_spentEssence > 0 && s_paidEssence <= 0) { s_paidEssence = s_spentEssence; s_spentEssence = 0; }
                RefundEssenceIfNeeded(player);
            }
            s_pendingNonce = 0L;
            s_prepaidAt = 0f;
            if (s_live && !s_remoteOnly) Close("death");
        }

        /// <summary>
        /// Refunds a prepayment the server has not answered within 20 s and abandons the request,
        /// so a late reply is then ignored as stale.
        /// </summary>
        internal static void TickPrepaidTimeout()
        {
            if (s_paidEssence <= 0 || s_pendingNonce == 0L) return;
            if (!MagiaBifrostAudit913Rules.PrepaidTimedOut(s_prepaidAt, Time.time, 20f)) return;
            Player player = Player.m_localPlayer;
            RefundEssenceIfNeeded(player);
            s_pendingNonce = 0L;
            s_prepaidAt = 0f;
            if (player != null) player.Message(MessageHud.MessageType.Center, "Serwer nie potwierdził przejścia — zwrócono esencję.");
        }

        internal static bool IsLocalTravel { get { return s_live && !s_remoteOnly; } }
        internal static bool IsAcceptedTravel { get { return s_live && !s_remoteOnly && s_travel; } }

        /// <summary>
        /// Per-frame driver. It reconciles remotes and prepaid timeouts first, then handles the
        /// local passage in order: window timeout, missing player, remote-only case, arrival,
        /// travel, and finally checking whether the player has stepped onto the origin.
        /// </summary>
        internal static void Tick()
        {
            try
            {
                ReconcileFromPlayers();
                TickPrepaidTimeout();
                if (!s_live) return;
                // The window timeout applies only when the rules allow it for the current travel,
                // arrival and teleport flags, so a trip already under way is not cut off.
                if (MagiaBifrostAudit918Rules.WindowTimeoutCloses(s_travel, s_awaitArrival, s_teleported)
                    && MagiaBifrostRaidhoReturnRules.TimedOutCloses(Time.time, s_until))
                {
                    Close("timeout");
                    if (Player.m_localPlayer != null)
                        MagiaHintHud.Set("bifrost.raidho", "Przejście Bifrost wygasło.", 3f);
                    return;
                }
                Player player = Player.m_localPlayer;
                if (player == null) { if (!s_remoteOnly) Close("no-player"); return; }
                if (s_remoteOnly) { EnsureFx(); return; }
                EnsureFx();
                MagiaBifrostLand.Preload(s_dest);
                int sec = (int)(SecondsLeft + 0.5f);
                MagiaHintHud.Set("bifrost.raidho", MagiaPassageEssence936.QHint(sec), 1.2f);
                // After teleporting, the passage stays open until the player is no longer
                // teleporting. The landing snap and arrival effect follow, and the spend is
                // cleared so Close("used") cannot later lead to a refund.
                if (s_awaitArrival)
                {
                    if (player.IsTeleporting()) return;
                    MagiaBifrostPiece.RequestLandingSnap(s_land);
                    MagiaBifrostTravelFx.PlayArrival(player.transform.position);
                    MagiaRunicznaPlugin.Log?.LogInfo("Bifrost.Diag TempPassage ARRIVED feet="
                        + MagiaBifrostLand.V3(player.transform.position) + " land=" + MagiaBifrostLand.V3(s_land));
                    s_spentEssence = 0;
                    Close("used");
                    return;
                }
                if (s_travel) { TickTravel(player); return; }
                float ddx = player.transform.position.x - s_origin.x;
                float ddz = player.transform.position.z - s_origin.z;
                float ddy = player.transform.position.y - s_origin.y;
                // The player's offset from the origin is tested against the 3D entry zone with the
                // values 0.75 and 2.5.
                bool inNow = MagiaBifrostAudit923Rules.InEnterCenter3D(ddx, ddy, ddz, 0.75f, 2.5f);
                bool awayNow = !inNow;
                float since = Time.time - s_openedAt;
                if (s_waitLeave)
                {
                    // Until the rules clear the wait, using the away flag, the time since opening
                    // and 0.45, entering is not checked at all.
                    if (MagiaBifrostAudit901Rules.WaitLeaveCleared(awayNow, since, 0.45f)) s_waitLeave = false;
                    else return;
                }
                if (MagiaBifrostRaidhoReturnRules.EnterWithinWindow(Time.time, s_until, inNow) && !player.IsTeleporting())
                    BeginTravel();
            }
            catch (Exception ex) { MagiaLog.Site("Bifrost.TempPassage.Tick", ex); }
        }

        /// <summary>
        /// Starts the binding phase. TickTravel measures phase time from s_phaseAt.
        /// </summary>
        private static void BeginTravel()
        {
            s_travel = true;
            s_phase = MagiaBifrostTravelRules.Phase.Binding;
            s_phaseAt = Time.time;
            MagiaBifrostTravelFx.PlaySource(s_origin, MagiaBifrostTravelRules.Phase.Binding);
            MagiaRunicznaPlugin.Log?.LogInfo("Bifrost.Diag TempPassage BEGIN binding");
        }

        /// <summary>
        /// Advances travel. Binding lasts 2.5 s and then switches to PillarRise. Once the rules
        /// allow the teleport, the exit is computed in front of the destination marker using the
        /// player's facing, teleport permission is checked, and a landing is resolved, waiting,
        /// refunding or teleporting as needed. After one successful TeleportTo, nothing more
        /// happens here and Tick takes over arrival.
        /// </summary>
        private static void TickTravel(Player player)
        {
            float pt = Time.time - s_phaseAt;
            if (s_phase == MagiaBifrostTravelRules.Phase.Binding)
            {
                if (pt >= 2.5f)
                {
                    s_phase = MagiaBifrostTravelRules.Phase.PillarRise;
                    s_phaseAt = Time.time;
                    MagiaBifrostTravelFx.PlaySource(s_origin, MagiaBifrostTravelRules.Phase.PillarRise);
                    MagiaRunicznaPlugin.Log?.LogInfo("Bifrost.Diag TempPassage PILLAR-UP");
                }
                return;
            }
            if (s_phase == MagiaBifrostTravelRules.Phase.PillarRise
                && MagiaBifrostTravelRules.MayCallTeleport(s_phase, pt) && !s_teleported)
            {
                float tx, ty, tz;
                Vector3 inF = player.transform.forward;
                MagiaBifrostTravelRules.ExitInFrontOfMarker(s_dest.x, s_dest.y, s_dest.z,
                    s_origin.x, s_origin.z, inF.x, inF.z, out tx, out ty, out tz);
                // A world with the no-portals key, or a player carrying items that block
                // teleporting, closes the passage without a refund.
                bool noP = ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoPortals);
                bool canTp = player.IsTeleportable(false);
                if (!MagiaBifrostTravelRules.MayPlayerTeleport(canTp, noP))
                {
                    Close("blocked-teleport");
                    MagiaHintHud.Set("bifrost.raidho",
                        noP ? MagiaBifrostTravelRules.BlockedByNoPortalsMessage()
                            : MagiaBifrostTravelRules.BlockedByOreMessage(), 4f);
                    return;
                }
                Vector3 exitPos;
                string landTag;
                var landRes = MagiaBifrostLand.ResolveAtKnown(s_dest, tx, tz, out exitPos, out landTag);
                // If terrain is still loading after 2 s, the known destination is used as-is, but
                // only when it is not at the world origin (sqrMagnitude above 1).
                if (landRes == MagiaBifrostLand.Result.WaitingTerrain)
                {
                    if (s_tpFirstTry <= 0f) s_tpFirstTry = Time.time;
                    float waitDt = Time.time - s_tpFirstTry;
                    const float kLandTimeout = 2f;
                    if (MagiaBifrostAudit923Rules.MayProceedWithKnownDest(false,
                            s_dest.sqrMagnitude > 1f, waitDt, kLandTimeout))
                    { landTag = "known-dest"; landRes = MagiaBifrostLand.Result.Safe; }
                    else { HandleLoadWait(player, "terrain"); return; }
                }
                if (landRes == MagiaBifrostLand.Result.None)
                {
                    // No safe landing at all: confirmed spend is moved into the refundable counter
                    // so the player gets the full cost back.
                    if (s_spentEssence > 0) { s_paidEssence = s_spentEssence; s_spentEssence = 0; }
                    RefundEssenceIfNeeded(player);
                    Close("unsafe-land");
                    if (player != null) player.Message(MessageHud.MessageType.Center, MagiaBifrostAudit905Rules.UnsafeLandMessage());
                    return;
                }
                MagiaRunicznaPlugin.Log?.LogInfo("Bifrost.Diag TempPassage TeleportTo " + MagiaBifrostLand.V3(exitPos)
                    + " known=" + MagiaBifrostLand.V3(s_dest) + " try=" + s_tpAttempts + " land=" + landTag);
                // A false result is treated as the target not being ready and goes through the
                // load-wait path to retry on a later frame.
                bool ok = player.TeleportTo(exitPos, player.transform.rotation, true);
                if (ok)
                {
                    s_teleported = true;
                    s_land = exitPos;
                    s_awaitArrival = true;
                    MagiaBifrostMapLive.RevealFeet(exitPos);
                    MagiaRunicznaPlugin.Log?.LogInfo("Bifrost.Diag TempPassage TeleportTo OK — arrival on land");
                }
                else
                {
                    HandleLoadWait(player, "teleport");
                }
            }
        }

        /// <summary>
        /// Keeps preloading the destination and showing a loading hint while the landing or
        /// teleport waits. Attempts are counted at most once every 0.3 s. When the rules report a
        /// failure from the first-try time, the passage end, the attempt count and the 20 and 15 s
        /// limits, essence is refunded and the passage closes as "load-fail".
        /// </summary>
        private static void HandleLoadWait(Player player, string why)
        {
            float now = Time.time;
            if (s_tpFirstTry <= 0f) s_tpFirstTry = now;
            MagiaBifrostLand.Preload(s_dest);
            MagiaHintHud.Set("bifrost.raidho", MagiaBifrostAudit901Rules.LoadingTargetMessage(), 1.5f);
            if (MagiaBifrostAudit917Rules.ShouldCountLoadAttempt(now, s_tpRetryAt, 0.3f))
            {
                s_tpAttempts++;
                s_tpRetryAt = now;
                MagiaRunicznaPlugin.Log?.LogWarning("Bifrost.Diag TempPassage land WAIT " + why
                    + " try=" + s_tpAttempts);
            }
            if (MagiaBifrostAudit917Rules.FailTempLoadAndRefund(false, now, s_tpFirstTry, s_until,
                    0.3f, 20, 15f))
            {
                RefundOnLoadFail(player);
                Close("load-fail");
                if (player != null) player.Message(MessageHud.MessageType.Center,
                    MagiaBifrostAudit901Rules.TeleportFinalFailMessage());
                MagiaHintHud.Set("bifrost.raidho", MagiaBifrostAudit901Rules.TeleportFinalFailMessage(), 4f);
            }
        }
        /// <summary>
        /// Lets the rules split confirmed and prepaid essence into what is to be refunded, returns
        /// it, then refunds the Q-essence spent on this passage.
        /// </summary>
        private static void RefundOnLoadFail(Player player)
        {
            int p2, r2;
            MagiaBifrostAudit917Rules.PrepareEssenceRefund(s_spentEssence, s_paidEssence, out p2, out r2);
            s_paidEssence = p2;
            s_spentEssence = r2;
            RefundEssenceIfNeeded(player);
            MagiaPassageEssence936.RefundQ936("load-fail");
        }

        /// <summary>
        /// Creates the origin and destination lamps when missing, otherwise keeps them 0.2 m above
        /// the current points. This is called each tick so lamps follow a reopened passage.
        /// </summary>
        private static void EnsureFx()
        {
            if (s_originFx == null)
                s_originFx = MakeLamp("MR_BifrostTempOrigin", s_origin, new Color(0.55f, 0.85f, 1f), 1.2f);
            else s_originFx.transform.position = s_origin + Vector3.up * 0.2f;
            if (s_destFx == null)
                s_destFx = MakeLamp("MR_BifrostTempDest", s_dest, new Color(1f, 0.55f, 0.9f), 1.2f);
            else s_destFx.transform.position = s_dest + Vector3.up * 0.2f;
        }
    }
}
