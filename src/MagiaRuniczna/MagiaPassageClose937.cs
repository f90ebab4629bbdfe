/*
 * Handles closing a passage early and returning the essence players put into it, over routed RPCs.
 * Close and refund requests go to the ring owner as "MR_PrzejscieZgas937". Replies and payouts
 * come back as "MR_PrzejscieZwrot937" into OnPay, which branches on a leading kind number: 0
 * reject, 1 ring payout, 3 Q-ledger payout, 4 bridge delivery, 5 delivery acknowledgement. The
 * shared sets s_paid and s_await make sure each payout is applied once, and a request with no
 * answer is refunded locally by TickAwait. Bridge refunds become delivery entries stored on a ZDO,
 * which TickPay939 resends, reassigns or drops until the receiver acknowledges them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Logging;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// Przejście, etap 937: zgaszenie przejścia i zwrot wkładów (krąg i Q).
    /// </summary>
    internal static class MagiaPassageClose937
    {
        /// <summary>
        /// Seconds a payout request waits for the ring owner's answer before TickAwait refunds it
        /// locally.
        /// </summary>
        private const float PayoutWaitSec = 20f;

        /// <summary>
        /// Request ids already handled by FirstTime; when it holds more than 1024 ids it is emptied
        /// whole, so very old ids would count as new again.
        /// </summary>
        private static readonly HashSet<long> s_firstReq = new HashSet<long>();
        /// <summary>
        /// Keys of payouts already applied: PayKey for rings, PayKeyQ for Q-ledger payouts. Adding
        /// a key both tests and marks it, so a repeated reply, a broadcast echo or a later timeout
        /// cannot pay twice.
        /// </summary>
        private static readonly HashSet<long> s_paid = new HashSet<long>();

        /// <summary>
        /// A pending payout request: the ring, the passage, the Time.time it was sent, and the
        /// reason text that is reused in the local refund note.
        /// </summary>
        private struct Await { public ZDOID Ring; public long Pass; public float At; public string Why; }
        private static readonly Dictionary<long, Await> s_await = new Dictionary<long, Await>();
        /// <summary>
        /// Scratch list for expired keys, so s_await is not changed while it is being enumerated.
        /// </summary>
        private static readonly List<long> s_buf = new List<long>();
        /// <summary>
        /// Reused buffer for the shares decoded from one incoming package in OnPay.
        /// </summary>
        private static readonly List<Ess937Entry> s_in = new List<Ess937Entry>();

        private static long s_seq = 1;
        /// <summary>
        /// Puts the low 24 bits of the session id in the upper half and 0x40000000 plus a counter
        /// in the lower half. For example, session 0xABCDEF with counter 1 gives
        /// 0x00ABCDEF40000001. The lower half is never zero while the counter does not wrap, so the
        /// id never equals the 0 that FirstTime treats as untracked.
        /// </summary>
        internal static long NewReq() { return ((ZDOMan.GetSessionID() & 0xFFFFFF) << 32) | (uint)(0x40000000 + s_seq++); }
        /// <summary>
        /// A request id of 0 always passes. Any other id passes only the first time it is seen
        /// after the last clear.
        /// </summary>
        internal static bool FirstTime(long req) { if (req == 0) return true; if (s_firstReq.Count > 1024) s_firstReq.Clear(); return s_firstReq.Add(req); }
        internal static long PidOfSession(long sender)
        {
            try
            {
                // Sender 0 and this client's own session both map to the local player id. Other
                // sessions are resolved through MagiaPillarPiece.SenderInfo, and an unknown sender
                // or an exception gives 0.
                if (sender == 0 || sender == ZDOMan.GetSessionID()) return MagiaPassageEssence936.MyPid;
                long p; Vector3 at;
                return MagiaPillarPiece.SenderInfo(sender, out p, out at) ? p : 0;
            }
            catch (Exception ex) { MagiaLog.Site("Przejscie937.Pid", ex); return 0; }
        }
        internal static bool FromServerRelay(long sender)
        {
            // Returns true only on a client, and only when the sender is the server peer's uid. It
            // returns false on the server, when there is no ZNet, and for this client's own
            // session.
            if (ZNet.instance == null || ZNet.instance.IsServer() || sender == ZDOMan.GetSessionID()) return false;
            ZNetPeer s = ZNet.instance.GetServerPeer();
            return s != null && sender == s.m_uid;
        }
        /// <summary>
        /// Shift binds tighter than XOR, so the key is pass ^ (ID &lt;&lt; 32) ^ UserID ^ constant.
        /// It is the shared key for s_paid, s_await and s_closeAsked.
        /// </summary>
        private static long PayKey(ZDOID ring, long pass) { return pass ^ (long)ring.ID << 32 ^ ring.UserID ^ 0x5A5A1937L; }
        /// <summary>
        /// The Q-ledger key mixes the opener's session, times 31, with the passage and its own
        /// constant.
        /// </summary>
        private static long PayKeyQ(long opener, long pass) { return pass ^ opener * 31L ^ 0x3A3A1937L; }

        internal static void ResetSession()
        {
            // Clears the dedup, payout, pending and resend state and any hold in progress.
            // s_closeAsked and s_closeAskedQ are not reset here.
            s_firstReq.Clear(); s_paid.Clear(); s_await.Clear(); s_sent939.Clear(); s_holdQ = false; s_eDown = -1f;
            MagiaHintHud.Clear("bifrost.q937");
        }

        /// <summary>
        /// Package layout: kind (1 close, 2 payout request), ring UserID, ring ID, pass, request
        /// id, own player id, budget. The target is the ring owner's session as resolved by
        /// MagiaBifrostPiece.
        /// </summary>
        internal static void SendRingClose(ZDOID ring, long pass, int what, int budget)
        {
            MagiaBifrostPiece.EnsureEss936Rpc();
            if (ZRoutedRpc.instance == null) return;
            ZPackage pkg = new ZPackage();
            pkg.Write(what); pkg.Write(ring.UserID); pkg.Write((long)ring.ID); pkg.Write(pass);
            pkg.Write(NewReq()); pkg.Write(MagiaPassageEssence936.MyPid); pkg.Write(budget);
            long target = MagiaBifrostPiece.RingOwnerTarget937(ring);
            MagiaRunicznaPlugin.Log?.LogInfo("Przejście 937: prośba " + (what == 1 ? "o zgaszenie" : "o zwrot wkładów")
                + " przejścia " + pass + " (krąg " + ring + ") → " + target);
            // Remembers which ring this client asked to close, so the later kind 1 payout shows
            // the closed message even when nothing comes back.
            if (what == 1) NoteRingCloseAsked(ring, pass);
            // When this client owns the ring, the package is rewound to position 0 and handled
            // directly, because the writes have moved its read position.
            if (target == ZDOMan.GetSessionID()) { pkg.SetPos(0); MagiaBifrostPiece.OnClose937(target, pkg); return; }
            ZRoutedRpc.instance.InvokeRoutedRPC(target, "MR_PrzejscieZgas937", pkg);
        }

        /// <summary>
        /// Returns true when the request was sent or was not needed: the ring ZDO still reads as a
        /// bridge, or the payout is already marked paid. Returns false only when there is no
        /// network, when pass is 0, or on an exception.
        /// </summary>
        internal static bool AskRingPayout(ZDOID ring, long pass, bool early, string why)
        {
            try
            {
                if (ZRoutedRpc.instance == null || ZNet.instance == null || pass == 0) return false;
                ZDO z = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(ring) : null;
                int b;
                if (z != null && MagiaBifrostPiece.TryGetBridge(z, out b)) return true;
                long key = PayKey(ring, pass);
                if (s_paid.Contains(key)) return true;
                // Records the request so that a kind 0 or kind 1 reply can clear it. If no reply
                // comes, TickAwait refunds it after PayoutWaitSec.
                s_await[key] = new Await { Ring = ring, Pass = pass, At = Time.time, Why = why };
                SendRingClose(ring, pass, 2, 0);
                return true;
            }
            catch (Exception ex) { MagiaLog.Site("Przejscie937.AskPayout", ex); return false; }
        }

        /// <summary>
        /// Builds a kind 0 reply with the reject code in the flags slot and a share count of 0.
        /// OnPay reads code 1 as "not allowed", 2 as "in use" and any other code as "gone". A
        /// target of 0 or of this client's own session is handled locally.
        /// </summary>
        internal static void SendReject(long to, ZDOID ring, long pass, int code)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(0); pkg.Write(ring.UserID); pkg.Write((long)ring.ID); pkg.Write(pass); pkg.Write(code); pkg.Write(0);
            if (to == ZDOMan.GetSessionID() || to == 0) { pkg.SetPos(0); OnPay(ZDOMan.GetSessionID(), pkg); return; }
            if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(to, "MR_PrzejscieZwrot937", pkg);
        }

        internal static void BroadcastRingPayout(ZDOID ring, long pass, List<Ess937Entry> shares, bool early)
        {
            ZPackage pkg = new ZPackage();
            // Kind 1 ring payout; flags bit 1 means the passage was closed early.
            pkg.Write(1); pkg.Write(ring.UserID); pkg.Write((long)ring.ID); pkg.Write(pass); pkg.Write(early ? 1 : 0);
            WriteShares(pkg, shares);
            Broadcast(pkg);
        }
        internal static void BroadcastQPayout(long pass, List<Ess937Entry> shares, string why, bool early)
        {
            ZPackage pkg = new ZPackage();
            // Kind 3 Q-ledger payout. The ring fields are zero because receivers key these payouts
            // by the sending opener and the passage.
            pkg.Write(3); pkg.Write(0L); pkg.Write(0L); pkg.Write(pass); pkg.Write(early ? 1 : 0);
            WriteShares(pkg, shares);
            Broadcast(pkg);
            MagiaRunicznaPlugin.Log?.LogInfo("Przejście 937: wypłata z księgi Q (" + why + ") — "
                + MagiaPassage937Rules.Sum(shares) + " esencji dla " + shares.Count + " graczy");
        }
        private static void WriteShares(ZPackage pkg, List<Ess937Entry> shares)
        {
            // Writes at most 24 share entries and a count of 0 for a null list; OnPay clamps the
            // count to the same limit.
            int n = shares != null ? Mathf.Min(shares.Count, 24) : 0;
            pkg.Write(n);
            for (int i = 0; i < n; i++) { pkg.Write(shares[i].Pid); pkg.Write(shares[i].N); }
        }
        private static void Broadcast(ZPackage pkg)
        {
            // The local call gets a fresh copy of the bytes, so the package that is routed
            // afterwards keeps its own read position. Target 0L routes the package to every peer.
            pkg.SetPos(0);
            OnPay(ZDOMan.GetSessionID(), new ZPackage(pkg.GetArray()));
            if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(0L, "MR_PrzejscieZwrot937", pkg);
        }

        internal static void OnPay(long sender, ZPackage pkg)
        {
            try
            {
                // Common header for every kind: kind, ring UserID, ring ID (sent as a long and
                // narrowed to uint), pass, flags. Kinds 4 and 5 carry one string after it; the
                // other kinds carry the share list.
                int what = pkg.ReadInt();
                long ru = pkg.ReadLong(); uint rid = (uint)pkg.ReadLong();
                long pass = pkg.ReadLong();
                int flags = pkg.ReadInt();
                if (what == 4) { OnDeliver939(sender, new ZDOID(ru, rid), pass, flags, pkg.ReadString()); return; }
                if (what == 5) { MagiaBifrostPiece.OnAck939(sender, new ZDOID(ru, rid), pass, pkg.ReadString()); return; }
                // The clamp keeps the loop within the written limit. Any pairs beyond 24 are left
                // unread.
                int n = Mathf.Clamp(pkg.ReadInt(), 0, 24);
                s_in.Clear();
                for (int i = 0; i < n; i++)
                {
                    long pid = pkg.ReadLong(); int en = pkg.ReadInt();
                    MagiaPassage937Rules.Add(s_in, pid, en);
                }
                ZDOID ring = new ZDOID(ru, rid);
                long myPid = MagiaPassageEssence936.MyPid;
                if (what == 0)
                {
                    // A reject is accepted only from a sender that MagiaBifrostPiece allows for
                    // this ring.
                    if (!MagiaBifrostPiece.PaySenderOk937(sender, ring))
                    { MagiaLog.Throttled("bf937.reject", "Przejście 937: odmowa od nieuprawnionego nadawcy " + sender + " — pominięta", 10f, LogLevel.Warning); return; }
                    long key = PayKey(ring, pass);
                    Await aw;
                    // If this client was waiting for a payout on this ring, the reject ends the
                    // wait. With any code but 4, the contribution is refunded locally once. With
                    // code 4 the wait is dropped without a refund or a paid mark.
                    if (s_await.TryGetValue(key, out aw))
                    {
                        s_await.Remove(key);
                        if (flags != 4 && s_paid.Add(key)) MagiaPassageEssence936.RefundRingLocal937(ring, pass, aw.Why + " (bez księgi)");
                        return;
                    }
                    // Otherwise the reject answers a close request, and the player sees why it
                    // failed.
                    Say(flags == 2 ? "Przejście jest w użyciu — nie da się go teraz zgasić."
                        : flags == 1 ? "Tego przejścia nie możesz zgasić (tylko otwierający albo ktoś, kto dorzucił esencję)."
                        : "Tego przejścia już nie ma.");
                    return;
                }
                if (what == 1)
                {
                    if (!MagiaBifrostPiece.PaySenderOk937(sender, ring))
                    { MagiaLog.Throttled("bf937.pay", "Przejście 937: wypłata od nieuprawnionego nadawcy " + sender + " — pominięta", 10f, LogLevel.Warning); return; }
                    long key = PayKey(ring, pass);
                    s_await.Remove(key);
                    // Removing the pending entry before the paid check stops a later TickAwait
                    // refund even when this payout turns out to be a duplicate.
                    if (!s_paid.Add(key)) return;
                    int mine = MagiaPassage937Rules.Of(s_in, myPid);
                    int give = MagiaPassageEssence936.PayRing937(ring, pass, mine, (flags & 1) != 0 ? "zgaszone" : "wygasło/nieudane");
                    if ((flags & 1) != 0)
                    {
                        MagiaBifrostPiece.OnEarlyClosed937(ring, pass);
                        // The message appears if essence came back, or if this client itself asked
                        // to close this ring, so the person who asked to close it always gets
                        // feedback.
                        if (give > 0 || s_closeAsked == key) Say(MagiaPassage937Rules.ClosedMessage(give));
                    }
                    return;
                }
                if (what == 3)
                {
                    // A kind 3 package from this client's own session is skipped.
                    if (sender == ZDOMan.GetSessionID()) return;
                    long key = PayKeyQ(sender, pass);
                    if (!s_paid.Add(key)) return;
                    int mine = MagiaPassage937Rules.Of(s_in, myPid);
                    int give = MagiaPassageEssence936.PayQRemote937(sender, mine, (flags & 1) != 0 ? "zgaszone" : "wygasło/nieudane");
                    // For a Q payout, the closed message with nothing returned shows only on a
                    // client whose last Q close request went to this opener.
                    if (give > 0 || ((flags & 1) != 0 && s_closeAskedQ == sender))
                        Say(MagiaPassage937Rules.ClosedMessage(give));
                }
            }
            catch (Exception ex) { MagiaLog.Site("Przejscie937.Pay", ex); }
        }

        private static void TickAwait()
        {
            // A request sent at Time.time 100 is refunded on the first tick after 120, and marked
            // paid so a late owner reply is ignored.
            if (s_await.Count == 0) return;
            s_buf.Clear();
            foreach (KeyValuePair<long, Await> kv in s_await)
                if (Time.time - kv.Value.At > PayoutWaitSec) s_buf.Add(kv.Key);
            for (int i = 0; i < s_buf.Count; i++)
            {
                Await aw = s_await[s_buf[i]];
                s_await.Remove(s_buf[i]);
                if (s_paid.Add(s_buf[i])) MagiaPassageEssence936.RefundRingLocal937(aw.Ring, aw.Pass, aw.Why + " (brak odpowiedzi właściciela)");
            }
        }

        /// <summary>
        /// Runs on the opener's side. Duplicate request ids are dropped. A sender with no known
        /// player id, or one missing from the Q ledger, gets reject code 1. When CloseEarly937
        /// returns -2, the reply is code 2 (in use); any other negative result gives code 3, which
        /// the asker shows as "gone".
        /// </summary>
        internal static void OnQCloseAsk(long sender, long pass, long req, long claimed)
        {
            if (!FirstTime(req)) return;
            long pid = PidOfSession(sender);
            ZDOID none = ZDOID.None;
            if (pid == 0 || !MagiaPassageEssence936.InQLedger(pid)) { SendReject(sender, none, pass, 1); return; }
            int big = MagiaBifrostTempPassage.CloseEarly937("zgaszone przez gracza " + pid);
            if (big < 0) SendReject(sender, none, pass, big == -2 ? 2 : 3);
        }

        /// <summary>
        /// Hold state: whether a Use hold is in progress, when it started, and which opener it
        /// targets. Opener 0 stands for this client's own passage.
        /// </summary>
        private static bool s_holdQ;
        private static float s_eDown = -1f;
        private static long s_holdOpener;

        /// <summary>
        /// Input wrappers that log and return false instead of throwing.
        /// </summary>
        private static bool UseHeld() { try { return ZInput.GetButton("Use") || ZInput.GetButton("JoyUse"); } catch (Exception _ex) { MagiaLog.Site("MagiaPassageClose937#L240", _ex); return false; } }
        private static bool UseDown() { try { return ZInput.GetButtonDown("Use") || ZInput.GetButtonDown("JoyUse"); } catch (Exception _ex) { MagiaLog.Site("MagiaPassageClose937#L245", _ex); return false; } }

        /// <summary>
        /// Runs the pending-payout timeout first, then handles the hold-to-close gesture near Q
        /// passages. opener stays -1 when no target is in range; 0 means this client's own passage.
        /// </summary>
        internal static void TickHold()
        {
            try
            {
                TickAwait();
                Player lp = Player.m_localPlayer;
                if (!MagiaBifrostBoot.CloseOn || lp == null) { ClearHint(); s_holdQ = false; return; }
                List<MagiaPassageEssence936.QTarget> list = MagiaPassageEssence936.LastQTargets;
                float R = MagiaBifrostBoot.ExtendRadius + 0.5f;
                Vector3 me = lp.transform.position;
                long opener = -1;
                float remain = 0f;
                for (int i = 0; i < list.Count; i++)
                {
                    MagiaPassageEssence936.QTarget t = list[i];
                    float dx = t.Pos.x - me.x, dz = t.Pos.z - me.z;
                    // Horizontal distance is checked against ExtendRadius plus 0.5, and height
                    // must be within 4 m. The first target that passes is used.
                    if (dx * dx + dz * dz > R * R || Mathf.Abs(t.Pos.y - me.y) > 4f) continue;
                    // A remote opener's passage counts only if this client has given essence to
                    // it.
                    if (t.Opener != 0 && MagiaPassageEssence936.GivenQRemote(t.Opener) <= 0) continue;
                    opener = t.Opener; remain = t.Remain; break;
                }
                // The hint is shown only for remote openers (opener > 0) and is refreshed at most
                // every 0.5 s.
                if (opener > 0)
                {
                    if (Time.time >= s_hintAt)
                    {
                        s_hintAt = Time.time + 0.5f;
                        // The hint shows the smaller of this client's contribution and the budget
                        // left from the remaining time.
                        int cap = Mathf.Min(MagiaPassageEssence936.GivenQRemote(opener),
                            MagiaPassage937Rules.Budget(remain, MagiaBifrostBoot.ExtendSecPerEssence));
                        MagiaHintHud.Set("bifrost.q937", MagiaPassage937Rules.HoldHintPlain(cap), 100f);
                        s_hintOn = true;
                    }
                }
                else
                {
                    ClearHint();
                }
                if (!s_holdQ)
                {
                    // A hold starts only on the press edge of Use, with a target in range and
                    // nothing hovered, so using an object does not also start closing the passage.
                    if (opener < 0 || lp.GetHoverObject() != null || !UseDown()) return;
                    s_holdQ = true; s_eDown = Time.time; s_holdOpener = opener;
                    return;
                }
                // Releasing the button, or moving to a different target, cancels the hold.
                if (!UseHeld() || opener != s_holdOpener) { s_holdQ = false; return; }
                float held = Time.time - s_eDown;
                // Progress is the held time divided by 1.2 s; for example, 0.6 s held fills the
                // ring halfway.
                MagiaHoldRing.Report(MagiaPassage937Rules.HoldProgress(), Mathf.Clamp01(held / 1.2f), true, 1);
                if (held < 1.2f) return;
                s_holdQ = false;
                // The local player's own passage is closed directly. A remote passage gets a kind
                // 3 request routed to the opener's session, with the same layout as SendRingClose.
                if (s_holdOpener == 0)
                {
                    int big = MagiaBifrostTempPassage.CloseEarly937("zgaszone przez otwierającego");
                    if (big == -2) Say("Przejście jest w użyciu — nie da się go teraz zgasić.");
                    else if (big >= 0) Say(MagiaPassage937Rules.ClosedMessage(big));
                }
                else
                {
                    MagiaBifrostPiece.EnsureEss936Rpc();
                    if (ZRoutedRpc.instance == null) return;
                    ZPackage pkg = new ZPackage();
                    pkg.Write(3); pkg.Write(0L); pkg.Write(0L); pkg.Write(0L);
                    pkg.Write(NewReq()); pkg.Write(MagiaPassageEssence936.MyPid); pkg.Write(0);
                    // Lets OnPay show the closed message for this opener even when nothing comes
                    // back.
                    s_closeAskedQ = s_holdOpener;
                    ZRoutedRpc.instance.InvokeRoutedRPC(s_holdOpener, "MR_PrzejscieZgas937", pkg);
                    MagiaRunicznaPlugin.Log?.LogInfo("Przejście 937: prośba o zgaszenie przejścia Q gracza " + s_holdOpener);
                }
            }
            catch (Exception ex) { MagiaLog.Site("Przejscie937.Hold", ex); }
        }
        /// <summary>
        /// Whether the Q hint is currently set, so ClearHint touches the HUD only once.
        /// </summary>
        private static bool s_hintOn;
        /// <summary>
        /// Time.time of the next allowed hint refresh.
        /// </summary>
        private static float s_hintAt;
        /// <summary>
        /// PayKey of the last ring this client asked to close.
        /// </summary>
        private static long s_closeAsked;
        /// <summary>
        /// Session of the opener whose Q passage this client last asked to close.
        /// </summary>
        private static long s_closeAskedQ;
        internal static void NoteRingCloseAsked(ZDOID ring, long pass) { s_closeAsked = PayKey(ring, pass); }
        private static void ClearHint() { if (!s_hintOn) return; s_hintOn = false; MagiaHintHud.Clear("bifrost.q937"); }
        private static void Say(string msg)
        {
            Player lp = Player.m_localPlayer;
            // Shows a centred message; it does nothing without a local player or with empty text.
            if (lp != null && !string.IsNullOrEmpty(msg)) lp.Message(MessageHud.MessageType.Center, msg);
        }
        /// <summary>
        /// Etap 938 — zwrot przy zgaszeniu mostu: esencja wraca do wrzucających w pobliżu
        /// (najbliższy gracz dostaje resztę). Zapis wpisów w MagiaBifrostPiece (etap 939).
        /// </summary>
        internal static void SettleBridge938(ZDO z, long pass, List<Ess937Entry> shares, bool early, string why, int cap, List<Pay939> into)
        {
            // Cleared first so that a failure leaves no entries behind.
            into.Clear();
            try
            {
                // Gathers players within 64 m of the bridge; a null ZDO makes the origin the
                // centre.
                CollectNear(z != null ? z.GetPosition() : Vector3.zero, 64f, s_nearG);
                s_nearR.Clear();
                for (int i = 0; i < s_nearG.Count; i++)
                    s_nearR.Add(new Near938 { Pid = s_nearG[i].Pid, DistSq = s_nearG[i].DistSq });
                int keep; long payee;
                // MagiaPassage938Rules.Assign splits the shares into entries for nearby
                // contributors (s_keep938) and a remainder keep with its payee.
                MagiaPassage938Rules.Assign(shares, s_nearR, 64f, s_keep938, out keep, out payee);
                int near = MagiaPassage937Rules.Sum(s_keep938);
                // The remainder is limited so that the near payouts plus keep stay within cap. For
                // example, cap 50 with 30 near leaves at most 20; a cap below near leaves 0.
                keep = MagiaPassage938Rules.ClampPay(keep, Mathf.Max(0, cap - near));
                s_keepSess.Clear();
                // Each kept entry gets its player's session; a player not among the nearby list
                // gets 0.
                for (int i = 0; i < s_keep938.Count; i++) s_keepSess.Add(SessionOfNear(s_keep938[i].Pid));
                long paySess = SessionOfNear(payee);
                // A payee with no known session is cleared, and the log then reports the remainder
                // as a drop at the Bifrost.
                if (paySess == 0) payee = 0;
                // NewReq is passed as the id source, so each delivery entry gets its own
                // request-style id.
                MagiaPay939Rules.Build(s_keep938, s_keepSess, keep, payee, paySess, pass,
                    MagiaPassageEssence936.NetNow, NewReq, into);
                MagiaRunicznaPlugin.Log?.LogInfo("Przejście 939: zwrot mostu (" + why + ") – " + MagiaPay939Rules.Sum(into)
                    + " esencji czeka na doręczenie: " + near + " dla wrzucających w " + 64f + " m"
                    + (keep > 0 ? payee != 0 ? ", " + keep + " dla najbliższego gracza " + payee
                        : ", " + keep + " do zrzutu przy Bifroście (nikt w zasięgu)" : ""));
            }
            catch (Exception ex) { MagiaLog.Site("Przejscie938.SettleBridge", ex); }
        }
        private static long SessionOfNear(long pid)
        {
            // Returns 0 for player id 0 or for a player not in the last CollectNear result.
            if (pid == 0) return 0;
            for (int i = 0; i < s_nearG.Count; i++) if (s_nearG[i].Pid == pid) return s_nearG[i].Session;
            return 0;
        }

        /// <summary>
        /// A nearby player, with the session used to route deliveries to them.
        /// </summary>
        private struct Near938Game { public long Pid; public long Session; public float DistSq; }
        private static readonly List<Near938Game> s_nearG = new List<Near938Game>();
        private static readonly List<Near938> s_nearR = new List<Near938>();
        private static readonly List<Ess937Entry> s_keep938 = new List<Ess937Entry>();
        private static readonly List<long> s_keepSess = new List<long>();
        private static void CollectNear(Vector3 at, float range, List<Near938Game> into)
        {
            // The local player always comes first if in range. Later players with the same player
            // id are skipped through HasPid.
            into.Clear();
            float r2 = range * range;
            try
            {
                Player lp = Player.m_localPlayer;
                if (lp != null)
                {
                    long pid = lp.GetPlayerID();
                    float d = (lp.transform.position - at).sqrMagnitude;
                    if (pid != 0 && d <= r2) into.Add(new Near938Game { Pid = pid, Session = ZDOMan.GetSessionID(), DistSq = d });
                }
                ZNet zn = ZNet.instance;
                // The server reads positions from each peer's character ZDO. A client can only see
                // loaded Player objects and takes their ZDO owner as the session.
                if (zn != null && zn.IsServer() && ZDOMan.instance != null)
                {
                    foreach (ZNetPeer p in zn.GetPeers())
                    {
                        if (p == null || p.m_characterID == ZDOID.None) continue;
                        ZDO z = ZDOMan.instance.GetZDO(p.m_characterID);
                        if (z == null) continue;
                        long pid = z.GetLong(ZDOVars.s_playerID, 0L);
                        float d = (z.GetPosition() - at).sqrMagnitude;
                        if (pid == 0 || d > r2 || HasPid(into, pid)) continue;
                        into.Add(new Near938Game { Pid = pid, Session = p.m_uid, DistSq = d });
                    }
                }
                else
                {
                    foreach (Player pl in Player.GetAllPlayers())
                    {
                        if (pl == null || pl == lp) continue;
                        ZNetView v = pl.GetComponent<ZNetView>();
                        if (v == null || !v.IsValid()) continue;
                        long pid = pl.GetPlayerID();
                        float d = (pl.transform.position - at).sqrMagnitude;
                        if (pid == 0 || d > r2 || HasPid(into, pid)) continue;
                        into.Add(new Near938Game { Pid = pid, Session = v.GetZDO().GetOwner(), DistSq = d });
                    }
                }
            }
            catch (Exception ex) { MagiaLog.Site("Przejscie938.CollectNear", ex); }
        }
        private static bool HasPid(List<Near938Game> l, long pid)
        { for (int i = 0; i < l.Count; i++) if (l[i].Pid == pid) return true; return false; }

        /// <summary>Zrzuca esencję w stosach nad podanym miejscem; false, gdy brak prefabu albo zrzut się nie uda.</summary>
        internal static bool DropEssenceAt(Vector3 at, int n)
        {
            // A count of zero or less is treated as success with nothing dropped.
            if (n <= 0) return true;
            try
            {
                GameObject pref = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("MagiaRuniczna_Esencja") : null;
                ItemDrop id = pref != null ? pref.GetComponent<ItemDrop>() : null;
                // Returning false leaves the delivery entry in place, so the pump tries the drop
                // again later.
                if (id == null) { MagiaLog.Throttled("bf939.drop", "Przejście 939: brak prefabu esencji – zrzut ×" + n + " czeka (wpis zostaje)", 30f, LogLevel.Warning); return false; }
                ItemDrop.ItemData data = id.m_itemData.Clone();
                data.m_dropPrefab = pref;
                int left = n;
                Vector3 spot = at + Vector3.up * 1.3f;
                while (left > 0)
                {
                    // Splits the drop into stacks of the item's max stack size, with at least 1;
                    // for example, 120 with a stack size of 50 gives 50, 50 and 20.
                    int stack = Mathf.Min(left, Mathf.Max(1, data.m_shared.m_maxStackSize));
                    if (ItemDrop.DropItem(data, stack, spot, Quaternion.identity) == null) return false;
                    left -= stack;
                }
                return true;
            }
            catch (Exception ex) { MagiaLog.Site("Przejscie938.Drop", ex); return false; }
        }
        /// <summary>
        /// s_pl939 holds the parsed entries of the ZDO being pumped. s_sent939 maps entry id to the
        /// last Time.time it was sent or dropped. s_send939 queues the entries to send after
        /// write-back.
        /// </summary>
        private static readonly List<Pay939> s_pl939 = new List<Pay939>();
        private static readonly Dictionary<long, float> s_sent939 = new Dictionary<long, float>();
        private static readonly List<Pay939> s_send939 = new List<Pay939>();
        private static float s_pump939;
        internal static void TickPay939()
        {
            // Pumps at most once per second, over every ZDO that MagiaBifrostPiece lists as
            // holding deliveries.
            if (Time.time < s_pump939) return;
            s_pump939 = Time.time + 1.0f;
            try { MagiaBifrostPiece.ForEachPay939(z => Pump939(z)); }
            catch (Exception ex) { MagiaLog.Site("Przejscie939.Tick", ex); }
        }
        internal static void Pump939(ZDO z)
        {
            if (z == null) return;
            s_send939.Clear();
            // Nothing is done when the "mr_bf_pay939" field parses to no entries.
            if (MagiaPay939Rules.Parse(z.GetString("mr_bf_pay939", ""), s_pl939) == 0) return;
            bool changed = false;
            double now = MagiaPassageEssence936.NetNow;
            Vector3 at = z.GetPosition();
            // Iterates backwards so that RemoveAt does not skip the next entry.
            for (int i = s_pl939.Count - 1; i >= 0; i--)
            {
                Pay939 p = s_pl939[i];
                float last;
                // An entry never sent gets an age of 1e9 s. Decide also weighs whether the
                // receiver is online and how old the entry is in network time.
                double age = s_sent939.TryGetValue(p.Id, out last) ? (Time.time - last) : 1e9;
                MagiaPay939Rules.OwnerAct act = MagiaPay939Rules.Decide(p, SessionOnline(p.Sess), now - p.At, age);
                if (act == MagiaPay939Rules.OwnerAct.Send) { s_sent939[p.Id] = Time.time; s_send939.Add(p); continue; }
                if (act == MagiaPay939Rules.OwnerAct.Reassign)
                {
                    CollectNear(at, 64f, s_nearG);
                    // The new receiver is the nearest player within 64 m who is not the failed one
                    // and has a session. With none found, ids of 0 are passed to Reassign, and the
                    // log reports a drop at the Bifrost.
                    long bestPid = 0, bestSess = 0; float bestD = float.MaxValue;
                    for (int k = 0; k < s_nearG.Count; k++)
                    {
                        if (s_nearG[k].Pid == p.Pid || s_nearG[k].Session == 0) continue;
                        if (s_nearG[k].DistSq < bestD) { bestD = s_nearG[k].DistSq; bestPid = s_nearG[k].Pid; bestSess = s_nearG[k].Session; }
                    }
                    long was = p.Pid;
                    p = MagiaPay939Rules.Reassign(p, bestPid, bestSess, now);
                    // The resend timer is cleared so the reassigned entry can be sent again at
                    // once.
                    s_pl939[i] = p; s_sent939.Remove(p.Id); changed = true;
                    MagiaRunicznaPlugin.Log?.LogInfo("Przejście 939: zwrot mostu " + p.N + " esencji – gracz " + was
                        + " nie potwierdził (rozłączony / brak odpowiedzi) → " + (p.Pid != 0 ? "najbliższy gracz " + p.Pid : "zrzut przy Bifroście"));
                    continue;
                }
                if (act == MagiaPay939Rules.OwnerAct.Drop)
                {
                    // Stamped before dropping, so a failed drop is paced like a send and tried
                    // again later.
                    s_sent939[p.Id] = Time.time;
                    if (DropEssenceAt(at, p.N))
                    {
                        s_pl939.RemoveAt(i); s_sent939.Remove(p.Id); changed = true;
                        MagiaRunicznaPlugin.Log?.LogInfo("Przejście 939: " + p.N + " esencji zrzucone przy Bifroście (" + MagiaBifrostLand.V3(at) + ", nikt w " + 64f + " m) – wpis zamknięty");
                    }
                }
            }
            // The ZDO is rewritten only when entries were reassigned or removed. Queued sends go
            // out after that, with the ZDO's uid as the ring id.
            if (changed) MagiaBifrostPiece.WritePay939(z, s_pl939);
            for (int i = 0; i < s_send939.Count; i++) SendPay939(s_send939[i].Sess, z.m_uid, s_send939[i]);
            s_send939.Clear();
        }
        private static bool SessionOnline(long sess)
        {
            // The own session counts as online only while a local player exists. The server checks
            // its peer list; a client matches the character ZDOID UserID in the player list
            // against the session.
            if (sess == 0) return false;
            ZNet zn = ZNet.instance;
            if (sess == ZDOMan.GetSessionID()) return Player.m_localPlayer != null;
            if (zn == null) return false;
            if (zn.IsServer()) return zn.GetPeer(sess) != null;
            foreach (ZNet.PlayerInfo pi in zn.GetPlayerList())
                if (pi.m_characterID.UserID == sess) return true;
            return false;
        }
        private static void SendPay939(long to, ZDOID ring, Pay939 p)
        {
            if (to == 0) return;
            MagiaBifrostPiece.EnsureEss936Rpc();
            ZPackage pkg = new ZPackage();
            pkg.Write(4); pkg.Write(ring.UserID); pkg.Write((long)ring.ID); pkg.Write(p.Pass);
            // Kind 4 with flags 1 and the encoded entry as the string body.
            pkg.Write(1); pkg.Write(MagiaPay939Rules.Encode(p));
            MagiaLog.Throttled("bf939.send." + p.Id, "Przejście 939: zwrot mostu " + p.N + " esencji → gracz " + p.Pid
                + " (id " + p.Id + ") wysłany, czeka na potwierdzenie", 30f, LogLevel.Info);
            if (to == ZDOMan.GetSessionID()) { pkg.SetPos(0); OnPay(to, pkg); return; }
            if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(to, "MR_PrzejscieZwrot937", pkg);
        }
        internal static void SendAck939(long to, ZDOID ring, long pass, long id)
        {
            if (to == 0) return;
            ZPackage pkg = new ZPackage();
            pkg.Write(5); pkg.Write(ring.UserID); pkg.Write((long)ring.ID); pkg.Write(pass);
            // Kind 5 carries the entry id as invariant-culture text.
            pkg.Write(0); pkg.Write(id.ToString(CultureInfo.InvariantCulture));
            if (to == ZDOMan.GetSessionID()) { pkg.SetPos(0); OnPay(to, pkg); return; }
            if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(to, "MR_PrzejscieZwrot937", pkg);
        }
        private static string SeenText()
        {
            Player lp = Player.m_localPlayer;
            string s;
            // Ids of bridge refunds already received, kept in the local player's custom data under
            // a fixed key; empty when there is none.
            return (lp != null && lp.m_customData != null && lp.m_customData.TryGetValue("MagiaRuniczna.ZwrotMostu939.v1", out s)) ? s : "";
        }
        private static void MarkSeen(long id)
        {
            Player lp = Player.m_localPlayer;
            if (lp == null || lp.m_customData == null) return;
            lp.m_customData["MagiaRuniczna.ZwrotMostu939.v1"] = MagiaPay939Rules.SeenAdd(SeenText(), id);
        }
        private static void OnDeliver939(long sender, ZDOID ring, long pass, int flags, string body)
        {
            Pay939 p;
            // A body that fails to decode, or whose passage differs from the header's, is ignored
            // without an acknowledgement.
            if (!MagiaPay939Rules.Decode(body, out p) || p.Pass != pass)
            { MagiaLog.Throttled("bf939.bad", "Przejście 939: uszkodzona wypłata mostu od " + sender + " – pominięta", 10f, LogLevel.Warning); return; }
            long myPid = MagiaPassageEssence936.MyPid;
            ZDO z = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(ring) : null;
            bool exists = false;
            // Checks whether the ring ZDO still lists this entry; MagiaPay939Rules.Receive takes
            // that check as part of its decision.
            if (z != null)
            {
                List<Pay939> pend = new List<Pay939>();
                MagiaPay939Rules.Parse(z.GetString("mr_bf_pay939", ""), pend);
                exists = MagiaPay939Rules.Matches(pend, p);
            }
            MagiaPay939Rules.RecvAct act = MagiaPay939Rules.Receive(p, myPid, MagiaPay939Rules.SeenHas(SeenText(), p.Id),
                MagiaBifrostPiece.PaySenderOk937(sender, ring), exists);
            // Ignore sends no acknowledgement, so the owner keeps retrying.
            if (act == MagiaPay939Rules.RecvAct.Ignore)
            { MagiaLog.Throttled("bf939.ign", "Przejście 939: wypłata mostu id " + p.Id + " od " + sender + " nie dla mnie / bez dowodu – pominięta (właściciel ponowi)", 10f, LogLevel.Warning); return; }
            if (act == MagiaPay939Rules.RecvAct.Grant)
            {
                Player lp = Player.m_localPlayer;
                // If the essence cannot be added to the inventory, no acknowledgement is sent and
                // the owner retries.
                if (lp == null || !MagiaBifrostPiece.GiveBack(lp.GetInventory(), "MagiaRuniczna_Esencja", p.N))
                { MagiaLog.Throttled("bf939.give", "Przejście 939: nie udało się oddać " + p.N + " esencji – bez potwierdzenia, właściciel ponowi", 10f, LogLevel.Warning); return; }
                // Marked as seen only after the items are given, so a repeated delivery of the
                // same id does not pay twice.
                MarkSeen(p.Id);
                if (p.Own) MagiaPassageEssence936.ForgetGiven939(ring, pass, p.N);
                MagiaRunicznaPlugin.Log?.LogInfo("Przejście 939: odebrano zwrot mostu " + p.N + " esencji ("
                    + (p.Own ? "własny wkład" : "najbliższy gracz") + ", id " + p.Id + ")");
                Say("Z mostu wróciło " + p.N + " esencji.");
            }
            // Any decision other than Ignore is acknowledged, including a repeat already marked as
            // seen. The ack goes to the ring owner, and also to the sender when that is another
            // session.
            long owner = MagiaBifrostPiece.RingOwnerTarget937(ring);
            SendAck939(owner, ring, pass, p.Id);
            if (sender != owner && sender != 0) SendAck939(sender, ring, pass, p.Id);
        }
        /// <summary>
        /// Drops the resend timestamp of a finished delivery entry.
        /// </summary>
        internal static void ForgetSent939(long id) { s_sent939.Remove(id); }
    }
}
