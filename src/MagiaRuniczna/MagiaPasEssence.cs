/*
 * Tracks the grants of Magic Essence and crystals that a belt hands out while a player meditates,
 * and holds the peer checks that gate those requests. A request enters
 * MagiaPasEssenceGrantEngine.ProcessReq, which checks for a replay, the owner pid, the session and
 * the argument. DoGrant then applies the cooldown, the per-session limit and the fill arithmetic
 * from MagiaPasEssenceGrantRules. A crystal grant leaves a pending grant id that
 * ConfirmCrystalDelivered must close, either at once through TryDeliverCrystal or later with
 * "remote", before another forced crystal is accepted. The client mirrors accepted results through
 * ApplyClientAck, and MagiaPasEssenceItem.GiveOne puts one essence item into a real player's
 * inventory or drops it beside them.
 */
namespace MagiaRuniczna
{
    /// <summary>
    /// Pure checks on who may send essence requests and acknowledgements, plus a clamp for migrated
    /// essence values.
    /// </summary>
    internal static class MagiaPasAuthRules818
    {
        internal static bool MayRequest(bool local, bool controlsCharacter)
            => local || controlsCharacter;

        // Spec A212: sender nie steruje postacią; dopuszczamy tylko gdy ZDO.playerID sendera
        // zgadza się z ownerem żądania (deklarowany Pid),
        // ALBO brak/niejednoznaczny owner peera (legacy sieć — identyczna klasyka).
        internal static bool MayRequest(bool local, bool controlsCharacter, long senderPid, long reqPid = 0L)
            => local || controlsCharacter || senderPid == 0L || senderPid == reqPid;

        // Spec A213: autorytatywny owner peera z ZDOMan (ZDO.playerID).
        // 0 = brak/anonim (legacy klasyka).
        internal static long SenderPid(long sender)
        {
            // Any exception is logged under a fixed site name and turned into 0, so a broken
            // lookup falls back to the anonymous case.
            try
            {
                ZNet net = ZNet.instance;
                // Each missing link in the chain from peer to character ZDO to player ID yields 0,
                // and the four-argument MayRequest lets a sender pid of 0 through.
                if (net == null || ZDOMan.instance == null) return 0L;
                ZNetPeer peer = net.GetPeer(sender);
                if (peer == null || peer.m_characterID == ZDOID.None) return 0L;
                ZDO z = ZDOMan.instance.GetZDO(peer.m_characterID);
                return z == null ? 0L : z.GetLong(ZDOVars.s_playerID, 0L);
            }
            catch (System.Exception ex) { MagiaLog.Site("MagiaPasEssenceAuth#L778", ex); return 0L; }
        }

        // STARA semantyka (zachowana do self-testu domknięcia).
        internal static bool MayRequest_OLD(bool local, bool controlsCharacter) => true;

        // Spec A212: ACK (i update/ECB) akceptujemy tylko gdy sender to swój instance ALBO
        // znany Uid serwera — spoofowany peer.UID pochodzi od sendera, nie ze znanego serwera.
        internal static bool MayAck(long sender, long serverUid, long mySession)
            => sender == mySession || (serverUid != 0L && sender == serverUid);

        // STARA semantyka (włamanie: dowolny UID).
        internal static bool MayAck_OLD(long sender, long serverUid, long mySession) => true;

        // Spec A216: migracja pending z eq do AddItem — clamp do bieżącego capa pasa.
        // ess>cap → cap; cap nieaktywny→20; NaN/inf/<0 → 0.
        internal static float ClampMigrate(float ess, float cap)
        {
            // A cap that is non-positive, NaN or infinite is replaced by 20. For example,
            // ClampMigrate(25, 0) returns 20, while ClampMigrate(12.5, 30) keeps 12.5.
            float c = cap > 0f && !float.IsNaN(cap) && !float.IsInfinity(cap) ? cap : 20f;
            // Invalid essence is zeroed before the cap comparison, so NaN never reaches the clamp.
            if (float.IsNaN(ess) || float.IsInfinity(ess) || ess < 0f) return 0f;
            return ess > c ? c : ess;
        }
    }

    // Fabrykacja Magicznej Esencji przez pas (surowiec popisowej fabrykacji kamieni).
    // Silnik sesji MEDYTACJI: pełna autorytatywność (pid/sesja/rate).
    internal sealed class MagiaPasEssenceGrantEngine
    {
        /// <summary>
        /// The rules class has a copy of this value; the ArmMedProtect calls in DoGrant and
        /// ApplyClientAck use this one.
        /// </summary>
        public const float MedProtectSec = 2.5f;
        public const float MaxGrantArg = 1f;
        /// <summary>
        /// Holds the essence that did not fit in the belt; ApplyMeditationTick turns each full unit
        /// of it into a due crystal.
        /// </summary>
        public float Remainder;
        /// <summary>
        /// True while the pending crystal came from the remainder and its session point was already
        /// counted at grant time, so ConfirmCrystalDelivered must not count it again.
        /// </summary>
        public bool PendingRemCrystalNoSession;
        public int SessionGrants;
        public long SessionId;
        /// <summary>
        /// Engine clock in seconds, moved only by Advance or by direct assignment; cooldowns and
        /// the meditation-protect window are measured against it.
        /// </summary>
        public float Now;
        public float Progress;
        public float MedProtectUntil;
        public bool Sitting;
        /// <summary>
        /// Grant id of a crystal that was issued but not yet confirmed delivered; while it is set,
        /// forced crystal requests are rejected with pending-crystal.
        /// </summary>
        public System.Nullable<long> PendingCrystalGrantId;
        public int ItemsGiven;
        public int ItemsDropped;
        public string LastEndReason;
        public bool InvFull;
        public bool PrefabMissing;
        public bool DeliveryThrows;
        /// <summary>
        /// Says whether the crystal just delivered reached the session limit. DoGrant clears it
        /// before each grant, and ApplyClientAck reads it to stop sitting.
        /// </summary>
        public bool LastDeliverEndSession;
        public long OwnerPid = 1L; public float Ess = 20f; public float Cap = 20f;
        /// <summary>
        /// Remember adds every nonzero request id here, whatever the outcome.
        /// </summary>
        public readonly System.Collections.Generic.HashSet<long> ConsumedRequestIds = new System.Collections.Generic.HashSet<long>();
        public readonly System.Collections.Generic.HashSet<long> DeliveredGrantIds = new System.Collections.Generic.HashSet<long>();
        /// <summary>
        /// Stores the first result for each nonzero request id. ProcessReq returns it as a replay,
        /// so a repeated id never grants twice and also keeps an earlier rejection.
        /// </summary>
        public readonly System.Collections.Generic.Dictionary<long, Result> ResultsByRequest = new System.Collections.Generic.Dictionary<long, Result>();
        /// <summary>
        /// ConfirmCrystalDelivered checks these ids first; the self-test expects a carried delivery
        /// to add an item without a session point.
        /// </summary>
        public readonly System.Collections.Generic.HashSet<long> CarriedCrystalGrantIds = new System.Collections.Generic.HashSet<long>();
        /// <summary>
        /// A value of -1 means no grant yet at that place; StartSit resets both at the start of
        /// each sitting.
        /// </summary>
        public float LastAnywhere = -1f; public float LastStone = -1f;
        public float StoneCd = 90f; public float AnywhereCd = 180f;
        /// <summary>
        /// When true, TryDeliverCrystal hands crystals over at once, driven by the InvFull,
        /// PrefabMissing and DeliveryThrows flags. When false, delivery waits for an external
        /// ConfirmCrystalDelivered call.
        /// </summary>
        public bool SimulateDelivery = true;
        public long NextGrantId = 1L;
        /// <summary>
        /// While true, the owner's first request with a valid claim (essence at least 0, cap above
        /// 0) overwrites Ess and Cap, if the session rules flag allows it.
        /// </summary>
        public bool Virgin = true;
        /// <summary>
        /// Op 2 grants essence, op 7 asks for a crystal, and op 8 with Arg at or below 0 resets the
        /// session count.
        /// </summary>
        public struct Req { public byte Op; public long Pid; public float EssClaim; public float CapClaim; public float Arg; public bool NearStone; public long SessionId; public long RequestId; }
        public struct Result { public bool Accepted; public byte Op; public float Ess, Cap; public long SessionId, GrantId, RequestId; public int SessionGrants; public bool Crystal; public bool EndSession; public string Reject; public bool IdempotentReplay; }

        public void Advance(float dt)
        {
            // Zero or negative steps are ignored, so the clock never runs backwards.
            if (dt > 0f) Now += dt;
        }
        public bool MedProtectActive => Now < MedProtectUntil;
        /// <summary>
        /// The window lasts at least 0.5 s and can only be extended. With Now 100 and an existing
        /// end of 103, sec 2.5 leaves the end at 103; with no earlier end, sec 0.2 gives 100.5.
        /// </summary>
        public void ArmMedProtect(float sec = 2.5f)
        {
            float until = Now + (sec < 0.5f ? 0.5f : sec);
            if (until > MedProtectUntil) MedProtectUntil = until;
        }
        public void ClearMedProtect() { MedProtectUntil = 0f; }
        /// <summary>
        /// Leaving the sitting drops the progress and the protect window together.
        /// </summary>
        public void StopSit()
        {
            Sitting = false;
            Progress = 0f;
            ClearMedProtect();
        }
        /// <summary>
        /// Resets the per-sitting state. The grant count restarts at 0, while ItemsGiven,
        /// ItemsDropped and the delivered ids persist.
        /// </summary>
        public void StartSit(long newSessionId)
        {
            StopSit();
            Sitting = true;
            SessionId = newSessionId;
            SessionGrants = 0;
            LastEndReason = null;
            // Hands the pending crystal to the carry helper before the new sitting counts
            // anything. The self-test expects the pending slot to be empty afterwards and the id
            // to be in CarriedCrystalGrantIds.
            MagiaCrystalCarry932.Carry(ref PendingCrystalGrantId, ref PendingRemCrystalNoSession, CarriedCrystalGrantIds, DeliveredGrantIds);
            LastStone = -1f;
            LastAnywhere = -1f;
        }

        public Result ProcessReq(Req r)
        {
            // The replay check comes before the pid and session checks, so the same request id
            // gets the same answer even after the state has moved on.
            if (r.RequestId != 0)
            {
                Result cached;
                if (ResultsByRequest.TryGetValue(r.RequestId, out cached)) { cached.IdempotentReplay = true; return cached; }
            }
            // Seeding happens before the pid check in the same branch, so only a request carrying
            // the owner's pid can seed.
            if (Virgin && r.Pid == OwnerPid && MagiaPasEssenceSessionRules.VirginTakesClientClaim_NEW && r.EssClaim >= 0f && r.CapClaim > 0f)
            { Ess = r.EssClaim; Cap = r.CapClaim; Virgin = false; }
            var res = new Result { Op = r.Op, Ess = Ess, Cap = Cap, SessionId = SessionId, RequestId = r.RequestId, SessionGrants = SessionGrants };
            // From here every outcome, rejections included, is recorded through Remember.
            if (r.Pid != OwnerPid) { res.Reject = "foreign-pid"; return Remember(r.RequestId, res); }
            // A zero session id on either side skips the session match.
            if (r.SessionId != 0 && SessionId != 0 && r.SessionId != SessionId) { res.Reject = "stale-session"; return Remember(r.RequestId, res); }
            if (r.Op == 2 || r.Op == 7)
            {
                // Arg must lie between 0 and 1, with a tolerance of 0.0001: 1.00005 passes, while
                // 1.001 is rejected as inflated.
                if (r.Arg > MagiaPasEssenceGrantRules.MaxGrantArg + 0.0001f || r.Arg < 0f || float.IsNaN(r.Arg) || float.IsInfinity(r.Arg)) { res.Reject = "inflated-arg"; return Remember(r.RequestId, res); }
                // An Arg of 0 means the default step of 1.
                float add = r.Arg > 0f ? r.Arg : 1f;
                return Remember(r.RequestId, DoGrant(r, add, forceCrystal: r.Op == 7));
            }
            // Op 8 with no argument resets the grant count and answers as op 6; op 8 with a
            // positive Arg falls through to bad-op.
            if (r.Op == 8 && r.Arg <= 0f) { SessionGrants = 0; res.Accepted = true; res.Op = 6; res.SessionGrants = 0; res.Ess = Ess; res.Cap = Cap; res.SessionId = SessionId; return Remember(r.RequestId, res); }
            res.Reject = "bad-op"; return Remember(r.RequestId, res);
        }
        Result DoGrant(Req r, float add, bool forceCrystal)
        {
            var res = new Result { Op = r.Op, Ess = Ess, Cap = Cap, SessionId = SessionId, RequestId = r.RequestId, SessionGrants = SessionGrants };
            // A pending id already recorded as delivered is stale, so it is dropped before the
            // pending check; otherwise it would block forced crystals for good.
            if (PendingCrystalGrantId.HasValue && DeliveredGrantIds.Contains(PendingCrystalGrantId.Value))
            {
                PendingCrystalGrantId = null;
                PendingRemCrystalNoSession = false;
            }
            // Only forced crystal requests are blocked by an undelivered crystal; essence ticks go
            // on and defer their remainder crystal instead.
            if (PendingCrystalGrantId.HasValue && forceCrystal)
            { res.Reject = "pending-crystal"; return res; }
            // Once 9 grants are counted, SessionAllowsGrant fails, so a 10th request in the
            // sitting is rejected as limit.
            if (!MagiaPasEssenceGrantRules.SessionAllowsGrant(SessionGrants)) { res.Reject = "limit"; return res; }
            bool wantCrystal;
            // The cooldown is waived only for a forced crystal on a belt at cap, so a full belt
            // keeps a way to produce crystals.
            if (!MagiaPasEssenceGrantRules.SkipCooldownForFullPasCrystal(forceCrystal, Ess, Cap))
            {
                float cd = MagiaPasEssenceRules.GrantCooldown(r.NearStone, StoneCd, AnywhereCd);
                float last = r.NearStone ? LastStone : LastAnywhere;
                // The cooldown is scaled by 0.7 and passed to GrantAllowed with the current time
                // and the last grant time for that place; a cooldown of 90 becomes 63.
                if (!MagiaPasEssenceRules.GrantAllowed(Now, last, cd * 0.7f)) { res.Reject = "cooldown"; return res; }
            }
            // Together with the next line, this makes wantCrystal equal GiveCrystalInstead(Ess,
            // Cap) for either op. A forced request on a belt below cap becomes an essence tick,
            // and a plain op 2 on a full belt becomes a crystal.
            wantCrystal = forceCrystal || MagiaPasEssenceGrantRules.GiveCrystalInstead(Ess, Cap);
            if (forceCrystal && !MagiaPasEssenceGrantRules.GiveCrystalInstead(Ess, Cap))
                wantCrystal = false;
            // The place timestamp and a new grant id are taken before branching, so a deferred
            // remainder crystal still starts the cooldown.
            if (r.NearStone) LastStone = Now; else LastAnywhere = Now;
            long grantId = NextGrantId++;
            ArmMedProtect(MedProtectSec);
            LastDeliverEndSession = false;
            // Full-belt crystal: its session point is not counted here but in
            // ConfirmCrystalDelivered, because PendingRemCrystalNoSession is set to false.
            if (wantCrystal)
            {
                res.Accepted = true;
                res.Op = 7;
                res.Crystal = true;
                res.GrantId = grantId;
                res.Ess = Ess;
                res.Cap = Cap;
                res.SessionId = SessionId;
                res.SessionGrants = SessionGrants;
                res.EndSession = false;
                PendingCrystalGrantId = grantId;
                PendingRemCrystalNoSession = false;
                if (SimulateDelivery)
                {
                    // A fail result leaves PendingCrystalGrantId set, so RetryPendingCrystal or an
                    // external confirm can finish it; forced crystals stay blocked until then.
                    string w = TryDeliverCrystal(grantId);
                    res.SessionGrants = SessionGrants;
                    res.EndSession = LastDeliverEndSession;
                    if (w == "inv" || w == "drop") ConsumedRequestIds.Add(r.RequestId);
                }
            }
            else
            {
                float nEss, nRem, filled, overflow; bool dueCrystal;
                // Example: Ess 19.56, Cap 20, Remainder 0.56 and add 1 fill 0.44 and overflow
                // 0.56. The remainder of 1.12 then yields a due crystal with 0.12 left, the
                // numbers the rules self-test checks.
                MagiaPasEssenceGrantRules.ApplyMeditationTick(
                    Ess, Cap, Remainder, add,
                    out nEss, out nRem, out filled, out overflow, out dueCrystal);
                Ess = nEss; Remainder = nRem;
                // With a crystal still undelivered, the due crystal goes back into the remainder
                // (0.12 back to 1.12), and this tick is treated as a plain essence grant.
                if (dueCrystal && PendingCrystalGrantId.HasValue) { Remainder += 1f; dueCrystal = false; }

                if (dueCrystal)
                {
                    bool endAfterCrystal;
                    // Remainder crystal: its session point is counted now, and
                    // PendingRemCrystalNoSession tells the delivery step not to count it again.
                    MagiaPasEssenceGrantRules.AfterSuccessfulGrant(SessionGrants, out SessionGrants, out endAfterCrystal);
                    res.Accepted = true;
                    res.Op = 7;
                    res.Crystal = true;
                    res.GrantId = grantId;
                    res.Ess = Ess;
                    res.Cap = Cap;
                    res.SessionId = SessionId;
                    res.SessionGrants = SessionGrants;
                    res.EndSession = false;
                    PendingCrystalGrantId = grantId;
                    PendingRemCrystalNoSession = true;
                    LastDeliverEndSession = endAfterCrystal;
                    if (SimulateDelivery)
                    {
                        string w = TryDeliverCrystal(grantId);
                        res.SessionGrants = SessionGrants;
                        res.EndSession = LastDeliverEndSession;
                        if (w == "inv" || w == "drop") ConsumedRequestIds.Add(r.RequestId);
                    }
                    else
                        ConsumedRequestIds.Add(r.RequestId);
                    // Sitting ends here only when the limit was reached and the simulated delivery
                    // confirmed it. Without simulation, the end waits for ConfirmCrystalDelivered,
                    // which rechecks the count.
                    if (endAfterCrystal && SimulateDelivery && LastDeliverEndSession) { LastEndReason = "limit"; Sitting = false; }
                }
                else
                {
                    bool endNo;
                    // Plain essence grant: the point is counted now, and the 9th grant ends the
                    // sitting.
                    MagiaPasEssenceGrantRules.AfterSuccessfulGrant(SessionGrants, out SessionGrants, out endNo);
                    res.Accepted = true;
                    res.Op = 2;
                    res.Crystal = false;
                    res.GrantId = grantId;
                    res.Ess = Ess;
                    res.Cap = Cap;
                    res.SessionId = SessionId;
                    res.SessionGrants = SessionGrants;
                    res.EndSession = endNo;
                    ConsumedRequestIds.Add(r.RequestId);
                    if (endNo) { LastEndReason = "limit"; Sitting = false; }
                }
            }
            return res;
        }
        Result Remember(long requestId, Result res)
        {
            // Only the first result for an id is kept, so a replayed result is never overwritten;
            // id 0 is neither cached nor marked consumed.
            if (requestId != 0 && !ResultsByRequest.ContainsKey(requestId)) ResultsByRequest[requestId] = res;
            if (requestId != 0) ConsumedRequestIds.Add(requestId);
            return res;
        }

        // Host / clientside / dedyk: confirm AddItem lub DropItem (gracz lub remote).
        // Idempotent — drugi confirm tego samego grantId ignorowany.
        public string ConfirmCrystalDelivered(long grantId, string where)
        {
            // Any other location string is echoed back unchanged, and null becomes fail, without
            // touching any state.
            if (where != "inv" && where != "drop" && where != "remote")
                return where ?? "fail";
            if (grantId == 0) return "fail";
            // Spec A206 (044/045): kryształ wyprodukowany a niewydany POZA sesją nie znika z
            // zasobu. Punkt sesji zdejmowany dopiero przy rzeczywistym wydaniu.
            bool carriedCounted;
            // Carried crystals from an earlier sitting are settled first; they raise the item
            // counters but never move the session count.
            if (MagiaCrystalCarry932.DeliverCarried(
                    grantId, CarriedCrystalGrantIds, DeliveredGrantIds, out carriedCounted))
            {
                if (!carriedCounted) return "already";
                if (where == "drop") ItemsDropped++; else ItemsGiven++;
                return where;
            }

            // A second confirm of the same id returns already and only clears a matching pending
            // slot, so the counters move once per grant.
            if (DeliveredGrantIds.Contains(grantId))
            {
                if (PendingCrystalGrantId == grantId) PendingCrystalGrantId = null;
                return "already";
            }
            DeliveredGrantIds.Add(grantId);
            if (PendingCrystalGrantId == grantId) PendingCrystalGrantId = null;
            // A remote delivery is counted as given, not dropped.
            if (where == "drop") ItemsDropped++; else ItemsGiven++;
            bool remAfter = PendingRemCrystalNoSession;
            PendingRemCrystalNoSession = false;
            // Remainder crystals were counted at grant time, so only the limit is rechecked here;
            // other crystals add their point now. For example, a remote confirm with SessionGrants
            // 0 moves it to 1, as the dedicated-server self-test expects.
            if (remAfter)
                LastDeliverEndSession = SessionGrants >= 9;
            else
            {
                bool end;
                MagiaPasEssenceGrantRules.AfterSuccessfulGrant(SessionGrants, out SessionGrants, out end);
                LastDeliverEndSession = end;
            }
            if (LastDeliverEndSession) { LastEndReason = "limit"; Sitting = false; }
            return where;
        }
        public string TryDeliverCrystal(long grantId)
        {
            // Simulated hand-over: DeliveryThrows or PrefabMissing give fail and leave the crystal
            // pending, InvFull picks drop, and otherwise the crystal goes to inv; the chosen place
            // is then confirmed.
            if (DeliveredGrantIds.Contains(grantId)) return "already";
            if (DeliveryThrows) return "fail";
            if (PrefabMissing) return "fail";
            string where = InvFull ? "drop" : "inv";
            return ConfirmCrystalDelivered(grantId, where);
        }
        public string RetryPendingCrystal()
        {
            // Returns none when nothing is pending; otherwise it makes one more delivery attempt
            // for the same id.
            if (!PendingCrystalGrantId.HasValue) return "none";
            return TryDeliverCrystal(PendingCrystalGrantId.Value);
        }
        /// <summary>
        /// Client-side mirror of a server result. appliedGrantIds is the caller's set of grant ids
        /// already applied, which turns repeated acks into no-ops.
        /// </summary>
        public Result ApplyClientAck(Result ack, long localSessionId, System.Collections.Generic.HashSet<long> appliedGrantIds)
        {
            // Rejected results pass through unchanged and leave the state alone.
            if (!ack.Accepted) return ack;
            if (ack.SessionId != 0 && localSessionId != 0 && ack.SessionId != localSessionId)
                return new Result { Reject = "ack-stale-session", SessionId = localSessionId, SessionGrants = SessionGrants, Ess = Ess, Cap = Cap };
            // A replay answers with the local counters rather than the ack's values, so an old ack
            // cannot roll them back.
            if (ack.GrantId != 0 && appliedGrantIds != null && appliedGrantIds.Contains(ack.GrantId))
                return new Result { Accepted = true, IdempotentReplay = true, Op = ack.Op, GrantId = ack.GrantId, SessionId = ack.SessionId, SessionGrants = SessionGrants, Ess = Ess, Cap = Cap, Crystal = ack.Crystal };
            Ess = ack.Ess;
            Cap = ack.Cap > 0f ? ack.Cap : Cap;
            // Crystal acks do not overwrite the grant count; that count moves through the local
            // delivery confirm.
            if (!ack.Crystal) SessionGrants = ack.SessionGrants;
            ArmMedProtect(MedProtectSec);
            if (ack.Crystal && ack.GrantId != 0)
            {
                // The ack's grant becomes pending only if no other grant is pending and this one
                // was not yet delivered.
                if (!PendingCrystalGrantId.HasValue && !DeliveredGrantIds.Contains(ack.GrantId))
                    PendingCrystalGrantId = ack.GrantId;
                string d = "fail";
                if (SimulateDelivery) d = TryDeliverCrystal(ack.GrantId);
                // The grant id is recorded as applied only when delivery succeeded or had already
                // happened, so a failed delivery leaves the ack open for a later repeat.
                if ((d == "inv" || d == "drop" || d == "already") && appliedGrantIds != null && ack.GrantId != 0)
                    appliedGrantIds.Add(ack.GrantId);
            }
            else if (ack.GrantId != 0 && appliedGrantIds != null)
                appliedGrantIds.Add(ack.GrantId);
            // Non-crystal acks end the sitting on the server's EndSession flag; crystal acks rely
            // on the local delivery result instead.
            if (ack.EndSession && !ack.Crystal) { LastEndReason = "limit"; Sitting = false; }
            else if (LastDeliverEndSession) { LastEndReason = "limit"; Sitting = false; }
            return ack;
        }
        public void ReconnectKeepCounters() { }
        public void WorldChangeKeepCounters() { ReconnectKeepCounters(); }
        // Self-test domknięcia: pełny pas daje kryształy, niewydany kryształ przenoszony do nowej sesji.
        public static bool SelfTestFullPasCrystals(out string detail)
        {
            detail = "ok";
            // Full belt with immediate delivery: three forced crystal requests 90 s apart must
            // each yield a delivered crystal, since the cooldown is skipped at cap.
            var g = new MagiaPasEssenceGrantEngine { OwnerPid = 1L, Ess = 20f, Cap = 20f, SimulateDelivery = true, Now = 100f };
            g.StartSit(100L);
            for (int i = 0; i < 3; i++)
            {
                g.Now = 100f + i * 90f; g.LastStone = g.Now - 0.5f;
                var r2 = g.ProcessReq(new Req { Op = 7, Pid = 1, Arg = 1f, NearStone = true, SessionId = 100L, RequestId = 10 + i });
                if (!r2.Accepted || !r2.Crystal)
                { detail = "cycle " + i + " reject=" + r2.Reject; return false; }
                if (g.PendingCrystalGrantId.HasValue && !g.DeliveredGrantIds.Contains(g.PendingCrystalGrantId.Value))
                { detail = "cycle " + i + " pending stuck"; return false; }
            }
            int seedGiven = g.ItemsGiven + g.ItemsDropped;
            if (seedGiven < 3) { detail = "crystals " + seedGiven; return false; }
            // A fake undelivered crystal id checks that a new sitting carries it instead of
            // blocking on it or losing it. It also checks that delivering it adds one item without
            // a session point.
            g.PendingCrystalGrantId = 999L;
            g.StartSit(200L);
            if (g.PendingCrystalGrantId.HasValue)
            { detail = "StartSit: pending nie blokuje nowej sesji"; return false; }
            if (!g.CarriedCrystalGrantIds.Contains(999L))
            { detail = "StartSit: niewydany kryształ przeniesiony, nie skasowany"; return false; }
            int sgBeforeCarry = g.SessionGrants;
            int giveBeforeCarry = g.ItemsGiven + g.ItemsDropped;
            if (g.TryDeliverCrystal(999L) == "fail"
                || g.SessionGrants != sgBeforeCarry
                || (g.ItemsGiven + g.ItemsDropped) != giveBeforeCarry + 1
                || g.CarriedCrystalGrantIds.Count != 0)
            { detail = "przeniesiony wydany bez punktu nowej sesji"; return false; }
            g.Now = 500f; g.LastStone = 499.5f;
            // After the carry, a forced crystal in the new session must be accepted again.
            var after = g.ProcessReq(new Req { Op = 7, Pid = 1, Arg = 1f, NearStone = true, SessionId = 200L, RequestId = 50L });
            if (!after.Accepted || !after.Crystal)
            { detail = "after restart " + after.Reject; return false; }
            return true;
        }

        // Krok A/B: dedyk bez DeliverValidNow (SimulateDelivery=false) — pending blokuje kolejne.
        // ConfirmCrystalDelivered(remote) symuluje RpcFabricateCrystalConfirm.
        public static bool SelfTestDedicatedRemoteCrystal(out string detail)
        {
            detail = "ok";
            // With SimulateDelivery false, the grant stays pending until the remote confirm, and a
            // second forced crystal in the meantime must be rejected with pending-crystal.
            var g = new MagiaPasEssenceGrantEngine { OwnerPid = 7L, Ess = 20f, Cap = 20f, SimulateDelivery = false, Now = 100f };
            g.StartSit(100L);
            g.LastStone = 99.5f;
            var r1 = g.ProcessReq(new Req { Op = 7, Pid = 7, Arg = 1f, NearStone = true, SessionId = 100L, RequestId = 1L });
            if (!r1.Accepted || !r1.Crystal || r1.GrantId == 0)
            { detail = "first " + r1.Reject; return false; }
            if (!g.PendingCrystalGrantId.HasValue) { detail = "pending missing after grant"; return false; }
            g.Now = 200f; g.LastStone = 199.5f;
            var r2 = g.ProcessReq(new Req { Op = 7, Pid = 7, Arg = 1f, NearStone = true, SessionId = 100L, RequestId = 2L });
            if (r2.Accepted || r2.Reject != "pending-crystal")
            { detail = "expected pending-crystal got " + r2.Reject; return false; }
            if (g.ConfirmCrystalDelivered(r1.GrantId, "remote") != "remote")
            { detail = "remote confirm"; return false; }
            if (g.PendingCrystalGrantId.HasValue) { detail = "pending after remote"; return false; }
            // A full-belt crystal gets its point only at the confirm, so the count reads 1 after
            // the first confirm and 2 after the second.
            if (g.SessionGrants != 1) { detail = "session after remote=" + g.SessionGrants; return false; }
            g.Now = 300f; g.LastStone = 299.5f;
            var r3 = g.ProcessReq(new Req { Op = 7, Pid = 7, Arg = 1f, NearStone = true, SessionId = 100L, RequestId = 3L });
            if (!r3.Accepted || !r3.Crystal)
            { detail = "second after remote " + r3.Reject; return false; }
            if (g.ConfirmCrystalDelivered(r3.GrantId, "remote") != "remote")
            { detail = "remote2"; return false; }
            if (g.SessionGrants != 2) { detail = "session2=" + g.SessionGrants; return false; }
            return true;
        }
    }

    // Authority split: czyste reguły limitu sesji + crystal instead (CI bez Unity).
    internal static class MagiaPasEssenceGrantRules
    {
        /// <summary>
        /// 9 grants at 90 s each make the 810 s session length, and SelfTest asserts this product.
        /// </summary>
        internal const int MaxGrantsPerSession = 9;
        internal const float GrantIntervalSec = 90f;
        internal const float MaxSessionSec = 810f;
        /// <summary>
        /// Ops 7 and 8 must stay distinct from each other and from the plain grant op 2, which
        /// SelfTest checks.
        /// </summary>
        internal const byte OpGrantItem = 7;
        internal const byte OpSessionLimit = 8;
        internal const float MedProtectSec = 2.5f;
        internal const float MaxGrantArg = 1f;

        internal static bool AtCap(float essence, float cap, float add = 1f)
        {
            if (float.IsNaN(essence) || float.IsInfinity(essence)) essence = 0f;
            if (float.IsNaN(cap) || float.IsInfinity(cap) || cap < 1f) cap = 20f;
            if (float.IsNaN(add) || add < 0f) add = 0f;
            // Essence within 0.0001 of cap counts as full; otherwise the belt is full when
            // AddAmount would add nothing. An invalid cap or one below 1 is treated as 20, and a
            // zero, negative or NaN add as 1.
            if (essence + 0.0001f >= cap) return true;
            return MagiaPasStoneRules.AddAmount(essence, cap, add <= 0f ? 1f : add) <= 0f;
        }

        // Pas nie może wyglądać na pełny vs kamień przy inflated clientClaim.
        internal static void ApplyMeditationTick(
            float essence, float cap, float remainder, float per,
            out float newEssence, out float newRemainder, out float filled, out float overflow,
            out bool remainderCrystalDue)
        {
            // Inputs are cleaned first: bad essence and remainder become 0, a bad cap becomes 20
            // and a bad step becomes 1.
            if (float.IsNaN(essence) || float.IsInfinity(essence) || essence < 0f) essence = 0f;
            if (float.IsNaN(cap) || float.IsInfinity(cap) || cap < 1f) cap = 20f;
            if (float.IsNaN(remainder) || float.IsInfinity(remainder) || remainder < 0f) remainder = 0f;
            if (float.IsNaN(per) || float.IsInfinity(per) || per <= 0f) per = 1f;
            filled = MagiaPasStoneRules.AddAmount(essence, cap, per);
            // Only the part of the step that did not fit goes to the remainder.
            overflow = per - filled;
            if (overflow < 0f) overflow = 0f;
            newEssence = MagiaPasEssenceRules.AfterGrant(essence, cap, per);
            newRemainder = remainder + overflow;
            remainderCrystalDue = false;
            // The 0.0001 tolerance lets float drift such as 0.99995 still produce a crystal, with
            // the leftover clamped at 0. Each tick yields at most one crystal, so any excess stays
            // in the remainder for later ticks.
            if (newRemainder + 0.0001f >= 1f)
            {
                newRemainder -= 1f;
                if (newRemainder < 0f) newRemainder = 0f;
                remainderCrystalDue = true;
            }
        }

        // Pas jeszcze przyjmie choć część esencji (room > 0).
        internal static bool HasPoolRoom(float essence, float cap)
        {
            if (float.IsNaN(essence) || float.IsInfinity(essence)) essence = 0f;
            if (float.IsNaN(cap) || float.IsInfinity(cap) || cap < 1f) cap = 20f;
            // Room must exceed 0.0001, the same tolerance AtCap uses.
            return MagiaPasStoneRules.AddAmount(essence, cap, 1f) > 0.0001f;
        }

        // Framework nie może skasować jedynej drogi do crystal przez cooldown.
        internal static bool SkipCooldownForFullPasCrystal(
            bool forceCrystalItem, float essence, float cap)
            => forceCrystalItem && GiveCrystalInstead(essence, cap);

        /// <summary>
        /// Same as AtCap with a step of 1.
        /// </summary>
        internal static bool GiveCrystalInstead(float essence, float cap) => AtCap(essence, cap, 1f);

        /// <summary>
        /// Negative counts are refused, as are counts at or above 9.
        /// </summary>
        internal static bool SessionAllowsGrant(int grantsSoFar)
            => grantsSoFar >= 0 && grantsSoFar < MaxGrantsPerSession;

        internal static void AfterSuccessfulGrant(int grantsSoFar, out int nextCount, out bool endSession)
        {
            // Negative input is treated as 0, and the count stops at 9: 8 gives 9 and ends, 0
            // gives 1 and continues, 9 stays 9 and ends.
            if (grantsSoFar < 0) grantsSoFar = 0;
            nextCount = grantsSoFar + 1;
            if (nextCount > MaxGrantsPerSession) nextCount = MaxGrantsPerSession;
            endSession = nextCount >= MaxGrantsPerSession;
        }

        internal static bool SelfTest(out string detail)
        {
            if (!AtCap(20f, 20f, 1f) || AtCap(19f, 20f, 1f) || !GiveCrystalInstead(20f, 20f) || GiveCrystalInstead(19f, 20f))
            { detail = "cap"; return false; }
            if (!SessionAllowsGrant(0) || !SessionAllowsGrant(8) || SessionAllowsGrant(9))
            { detail = "sessionAllow"; return false; }
            int next; bool end;
            AfterSuccessfulGrant(8, out next, out end);
            if (next != 9 || !end) { detail = "9th ends"; return false; }
            AfterSuccessfulGrant(0, out next, out end);
            if (next != 1 || end) { detail = "1st continues"; return false; }
            if (System.Math.Abs(MaxSessionSec - MaxGrantsPerSession * GrantIntervalSec) > 0.001f)
            { detail = "13.5min"; return false; }
            byte og = OpGrantItem, os = OpSessionLimit, op = 2;
            if (og == op || os == op || og == os) { detail = "op bytes"; return false; }
            float ne, nr, filled, ov; bool dueC;
            // id732: częściowe dopełnienie 19.56 → overflow 0.56 do remaindera, bez kryształu.
            ApplyMeditationTick(19.56f, 20f, 0f, 1f, out ne, out nr, out filled, out ov, out dueC);
            if (System.Math.Abs(ne - 20f) > 0.001f || System.Math.Abs(nr - 0.56f) > 0.001f
                || System.Math.Abs(filled - 0.44f) > 0.001f || System.Math.Abs(ov - 0.56f) > 0.001f
                || dueC)
            { detail = "732 partial 19.56"; return false; }
            // id733: drugi cykl 19.56 — remainder osiąga 1 → Crystal.
            float ne2, nr2, f2, o2; bool c2;
            ApplyMeditationTick(19.56f, 20f, nr, 1f, out ne2, out nr2, out f2, out o2, out c2);
            if (System.Math.Abs(ne2 - 20f) > 0.001f || !c2 || System.Math.Abs(nr2 - 0.12f) > 0.001f)
            { detail = "733 two cycles 19.56"; return false; }
            if (!HasPoolRoom(19.56f, 20f) || HasPoolRoom(20f, 20f))
            { detail = "732 room"; return false; }
            if (!GiveCrystalInstead(20f, 20f)) { detail = "732 full→crystal"; return false; }
            if (!SkipCooldownForFullPasCrystal(true, 20f, 20f)
                || SkipCooldownForFullPasCrystal(false, 20f, 20f)
                || SkipCooldownForFullPasCrystal(true, 19f, 20f))
            { detail = "733 skip CD full crystal"; return false; }
            float ne3, nr3, f3, o3; bool c3;
            // Third check: a remainder of 0.56 plus an overflow of 0.5 from 19.5 gives 1.06, which
            // makes one crystal and leaves 0.06.
            ApplyMeditationTick(19.5f, 20f, 0.56f, 1f, out ne3, out nr3, out f3, out o3, out c3);
            if (System.Math.Abs(ne3 - 20f) > 0.001f || System.Math.Abs(f3 - 0.5f) > 0.001f
                || System.Math.Abs(o3 - 0.5f) > 0.001f || !c3 || System.Math.Abs(nr3 - 0.06f) > 0.001f)
            { detail = "732 rem reaches 1"; return false; }

            detail = "ok"; return true;
        }
    }

    internal static class MagiaPasEssenceItem
    {
        /// <summary>
        /// Returns inv, drop or fail; inv and drop match the places ConfirmCrystalDelivered
        /// accepts.
        /// </summary>
        internal static string GiveOne(Player p)
        {
            try
            {
                // A missing player, item database, prefab or item data each end in fail before the
                // inventory is touched.
                if (p == null || ObjectDB.instance == null)
                {
                    return "fail";
                }

                UnityEngine.GameObject prefab = ObjectDB.instance.GetItemPrefab("MagiaRuniczna_Esencja");
                if (prefab == null)
                {
                    return "fail";
                }

                ItemDrop drop = prefab.GetComponent<ItemDrop>();
                if (drop == null || drop.m_itemData == null)
                {
                    return "fail";
                }

                Inventory inv = p.GetInventory();
                // InvGuard stays raised for the whole inventory or drop step and is lowered in the
                // finally block even when that step throws.
                MagiaBookInventory.InvGuard++;
                try
                {
                    if (inv != null)
                    {
                        // The first try adds by prefab into a stack; if that fails, a fresh
                        // one-item copy tagged with the world level is tried as its own entry.
                        if (inv.CanAddItem(prefab, 1) && inv.AddItem(prefab, 1))
                        {
                            return "inv";
                        }

                        ItemDrop.ItemData clone = drop.m_itemData.Clone();
                        clone.m_dropPrefab = prefab;
                        clone.m_stack = 1;
                        try
                        {
                            // Reading the world level is wrapped on its own, so a failure there is
                            // logged and the item is still added.
                            clone.m_worldLevel = (byte)Game.m_worldLevel;
                        }
                        catch (System.Exception exWl)
                        {
                            MagiaLog.Site("MagiaPasEssenceItem.WorldLevel", exWl);
                        }

                        if (inv.CanAddItem(clone, 1) && inv.AddItem(clone))
                        {
                            return "inv";
                        }
                    }

                    // Reached when there is no inventory or both adds failed: a new copy is
                    // dropped 0.6 units in front of the player and 1 unit up.
                    ItemDrop.ItemData item = drop.m_itemData.Clone();
                    item.m_dropPrefab = prefab;
                    item.m_stack = 1;
                    try
                    {
                        item.m_worldLevel = (byte)Game.m_worldLevel;
                    }
                    catch (System.Exception exWl2)
                    {
                        MagiaLog.Site("MagiaPasEssenceItem.WorldLevel2", exWl2);
                    }

                    UnityEngine.Vector3 pos = p.transform.position + (p.transform.forward * 0.6f) + UnityEngine.Vector3.up;
                    ItemDrop.DropItem(item, 1, pos, UnityEngine.Quaternion.identity);
                    return "drop";
                }
                finally
                {
                    MagiaBookInventory.InvGuard--;
                }
            }
            catch (System.Exception ex)
            {
                // Any other exception is logged and reported as fail, so callers always get a
                // string back.
                MagiaLog.Site("MagiaPasEssenceItem.GiveOne", ex);
                return "fail";
            }
        }
    }
}
