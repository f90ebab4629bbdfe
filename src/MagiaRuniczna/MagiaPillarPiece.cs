/*
 * Runs a rune pillar whose sockets, levels, colour, Gebo mode and shared energy pool live in its
 * networked ZDO. Clients turn panel and Use-key actions into op-tagged RPCs to the ZDO owner. The
 * owner checks access and distance, edits the ZDO and replies, so the requester can refund what
 * was not accepted. Every half second the owner bills each socket's zone, aura or flight upkeep
 * against the pool, spawns or removes zone objects, feeds nearby targets and mirrors the pool into
 * zones. Every client draws the light, glyphs, rings and domes from that state and lifts zone
 * glyphs into the niche.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;

namespace MagiaRuniczna
{
    /// <summary>
    /// Each instance adds itself to All in Awake and leaves it in OnDestroy. The static lookups
    /// below (GeboGiverCovering, LivePillarsTracking, AnyPlacedOwnerOf, RigidbodyCount) walk that
    /// list, so they see only pillars currently loaded on this machine.
    /// </summary>
    public class MagiaPillarPiece : MonoBehaviour, Hoverable
    {
        /// <summary>
        /// Largest distance in metres between a requesting player and the pillar that the
        /// owner-side access check accepts. LocalInput also uses it as a rate, so one hold of Use
        /// pours at most 30 eitr per second.
        /// </summary>
        internal const float AccessRange = 30f;

        /// <summary>
        /// Ward list and ward methods are fetched by reflection on the first InForeignWard call and
        /// then reused. A method that could not be found leaves its check out instead of throwing.
        /// </summary>
        private static List<PrivateArea> s_wards;
        private static System.Reflection.MethodInfo s_wardOn, s_wardPerm;

        /// <summary>
        /// Teardown refunds use a routed RPC, because the pillar's own ZNetView is going away when
        /// the refund is sent. The handler is registered per ZRoutedRpc instance in
        /// EnsureTeardownRpc.
        /// </summary>
        private const string RpcTeardown = "MR_SlupRozbiorkaZwrot";
        /// <summary>
        /// Ceiling on one teardown refund, applied by the receiving player before the distance and
        /// capacity rules.
        /// </summary>
        internal const float TeardownMax = 3000f;
        /// <summary>
        /// The ZRoutedRpc instance the teardown handler is registered on; when a different instance
        /// appears, EnsureTeardownRpc registers once more.
        /// </summary>
        private static ZRoutedRpc s_tdReg;

        /// <summary>
        /// ZDO keys. The per-socket ones are suffixed with the socket index through K and
        /// PillarSockets.Key; ZPool, ZGeboTake and ZColor are read without a suffix and belong to
        /// the whole pillar.
        /// </summary>
        internal const string ZRune = "mr_slup_rune";                    // int
        internal const string ZLevel = "mr_slup_level";                  // int 1..4
        /// <summary>
        /// Per-socket flags for the one-time level adjustment in OwnerTickSlot. Once the second
        /// flag is 1 for a socket, that block is skipped on every later tick.
        /// </summary>
        internal const string ZLevelLowered = "mr_slup_lv105";           // int
        internal const string ZLevelFull = "mr_slup_lv106";              // int
        /// <summary>
        /// Shared energy pool. It is read through Mathf.Max(0, …) everywhere, and the owner keeps
        /// it at or below Cap() when pouring and in FeedAround.
        /// </summary>
        internal const string ZPool = "mr_slup_pool";                    // float
        internal const string ZFreeStart = "mr_slup_free";               // bool
        /// <summary>
        /// Per-socket extra amount that Reconcile adds in for own-pool zones. It is reset to 0 as
        /// soon as it has been counted, so it is never counted twice.
        /// </summary>
        internal const string ZGift = "mr_slup_gift";                    // float
        /// <summary>
        /// Per-socket suspended flag. The owner writes it in OwnerTickSlot; every client reads it
        /// for the grey visuals and the hover text.
        /// </summary>
        internal const string ZSusp = "mr_slup_susp";                    // bool
        /// <summary>
        /// Last zone pool value the owner wrote or saw for a socket, with -1 meaning unknown.
        /// Reconcile compares the zone's current value with it to learn how much the zone spent
        /// since.
        /// </summary>
        internal const string ZMirror = "mr_slup_mirror";                // float
        internal const string ZGeboTake = "mr_slup_gebo_take";           // bool
        private const string RpcGeboForm = "MR_SlupGeboForma";
        internal const string ZColor = "mr_slup_kolor";                  // int
        private const string RpcColor = "MR_SlupKolor";
        internal const string ZZone = "mr_slup_zone";                    // ZDOID
        internal const string ZPid = "mr_slup_pid";                      // long
        internal const string ZRadius = "mr_slup_radius";
        internal const string ZMaxSummons = "mr_slup_max";               // int


        private const string RpcSet = "MR_SlupUstaw2";
        private const string RpcKinds = "MR_SlupStraznicy";
        private const string RpcRemove = "MR_SlupZdejmij2";
        private const string RpcPour = "MR_SlupDolej2";
        private const string RpcRemove3 = "MR_SlupZdejmij3";
        private const string RpcRemoved = "MR_SlupZdjeta";
        private const string RpcPourAck = "MR_SlupDolejOk";
        private const string RpcDraw = "MR_SlupPobierz";
        private const string RpcReturn = "MR_SlupZwrot";

        /// <summary>
        /// Op ids start from the current UTC tick count masked to its low 46 bits and increment
        /// from there. Ids from different sessions rarely collide, and the values stay far below
        /// long.MaxValue.
        /// </summary>
        private static long s_opNext = DateTime.UtcNow.Ticks & 0x3FFFFFFFFFFFL;
        /// <summary>
        /// Ops this client has sent and still awaits an answer for, mapped to the eitr already paid
        /// for them (0 when nothing was paid up front). An answer whose id is not here is ignored,
        /// so a repeated answer refunds only once.
        /// </summary>
        private static readonly Dictionary<long, float> s_pendingOps = new Dictionary<long, float>();
        /// <summary>
        /// Scratch list reused by SweepOrphans so a sweep does not allocate a new list.
        /// </summary>
        private static readonly List<ZNetView> s_near = new List<ZNetView>();
        /// <summary>
        /// Stores each LineRenderer's unscaled width, so ApplyStrokeFit rescales from it instead of
        /// compounding. The table holds its keys weakly, so an entry goes away with its renderer.
        /// </summary>
        private static readonly ConditionalWeakTable<LineRenderer, StrokeBase> s_strokeBase = new ConditionalWeakTable<LineRenderer, StrokeBase>();

        private ZNetView _nv;
        private Light _light;
        private Transform _glow;
        private Material _glowMat;
        /// <summary>
        /// Time.time deadlines for the throttled steps of Update and OwnerTick. Each one is pushed
        /// forward by its own interval when its step runs: 0.5 s for the owner tick and zone
        /// lookup, 1 s for the local aura, 0.25 s for pour effects and 3 s for SyncCeil.
        /// </summary>
        private float _ownerTickAt;
        private float _lookAt;

        private float _localAuraAt;

        private float _fxPollAt;

        private float _ceilSyncAt;
        private static Material s_lineMat;
        private static Texture2D s_disc;

        /// <summary>
        /// Set by DrawRing whenever a pillar lays out a Thurisaz dome.
        /// </summary>
        internal static bool DomeShown;

        private float _flightLogAt;

        /// <summary>
        /// _eHeld counts the seconds Use has been held while aimed: a release under 0.6 s opens the
        /// panel, a longer hold pours. _pourAcc is poured but not yet sent, _pourHold and
        /// _pourHoldT are the amount and duration of the current hold for the HUD line, _pourSlot
        /// is the socket the pending amount belongs to, and _pourSendAt is the next automatic
        /// flush.
        /// </summary>
        private float _eHeld;
        private float _pourAcc;
        private float _pourHold;
        private float _pourHoldT;
        private int _pourSlot;
        private float _pourSendAt;
        /// <summary>
        /// True while this pillar has put its line on the HUD, so the line is cleared on release
        /// and in OnDestroy.
        /// </summary>
        private bool _hintShown;
        private bool _aimedLast;

        /// <summary>
        /// Column limit passed to WrapHover for the hover text.
        /// </summary>
        public const int HoverWidth = 46;
        private bool _hoverRingOn;

        private bool _dumpDone;

        /// <summary>
        /// A pillar more than FarDist from the camera and outside the view counts as far. Input and
        /// hover are then skipped, and drawing and glyph lifting run only every FarTick seconds.
        /// </summary>
        internal const float FarDist = 40f;
        internal const float FarTick = 0.2f;
        private bool _far;
        private float _farTickAt;
        private float _farLiftAt;

        private const string RpcAsk = "MR_SlupProsba";
        private const string RpcGrant = "MR_SlupPrzydzial";
        /// <summary>
        /// Energy the owner granted to this client that has not yet been spent or returned; it
        /// backs TakeReal on machines that do not own the pillar. _askAt throttles requests for
        /// more, _usedAt marks the last draw so CreditTick can hand unused credit back, and
        /// _supplyTurn rotates the feed order in FeedAround.
        /// </summary>
        private float _credit;
        private float _askAt;
        private float _usedAt;
        private int _supplyTurn;

        /// <summary>
        /// Next orphan sweep time. The two counters add up, over all pillars, how many stray
        /// circles this machine has hidden or destroyed.
        /// </summary>
        private float _orphanAt;
        internal static int OrphansHidden;
        internal static int OrphansRemoved;

        private MagiaShipPin _shipPin;
        /// <summary>
        /// State for ShipFxFrame: the pillar's last position in ship space and the counter values
        /// at the previous report, so each report logs only what changed since then.
        /// </summary>
        private Vector3 _fxLastLocal;
        private bool _fxLastKnown;
        private int _fxPrevReproj;
        private int _fxPrevLifts;
        private int _fxPrevPoseSets;
        private int _fxPrevApart;
        private int _liftOps;

        /// <summary>
        /// Cached ZDO id, set in NoteSeenPillar. OnPieceDestroyed falls back to it when the ZDO can
        /// no longer be reached.
        /// </summary>
        private ZDOID _pillarId = ZDOID.None;
        /// <summary>
        /// Runtime per-socket state with two entries, created in Awake and indexed by the same
        /// socket number as the ZDO keys.
        /// </summary>
        private readonly Slot[] _slots = new Slot[2];
        /// <summary>
        /// Meters what a giving pillar may hand out in supply mode. SupplyGrant takes from it, and
        /// FeedAround returns what the feeders did not use.
        /// </summary>
        private readonly MagiaGeboSupplyBudget _supply = new MagiaGeboSupplyBudget(4f);
        /// <summary>
        /// Owner-side record of credit granted to each remote peer, capped at 1000 per entry. The
        /// whole map is dropped once it passes 64 peers. RPC_Return uses it to bound what a peer
        /// may put back.
        /// </summary>
        private readonly Dictionary<long, float> _outstanding = new Dictionary<long, float>();
        /// <summary>
        /// Pool value at the end of the last diagnosed owner tick, -1 before the first one.
        /// DiagBegin879 attributes any difference to changes made between ticks.
        /// </summary>
        private float _diagTickEnd = -1f;
        private readonly ShipJitterStats _fx = new ShipJitterStats();
        /// <summary>
        /// Frame number of the last ShipFxFrame sample, so further calls in the same frame return
        /// at once.
        /// </summary>
        private int _fxFrame = -1;

        /// <summary>
        /// Ids of pillars this machine has loaded. A teardown refund is accepted only for one of
        /// these; the set is emptied once it passes 4096 entries.
        /// </summary>
        private static readonly HashSet<ZDOID> s_seenPillars = new HashSet<ZDOID>();

        /// <summary>
        /// Pillar ids whose teardown refund was already paid on this machine, so a repeated refund
        /// message pays only once.
        /// </summary>
        private static readonly HashSet<ZDOID> s_tdDone = new HashSet<ZDOID>();

        internal static readonly List<MagiaPillarPiece> All = new List<MagiaPillarPiece>();

        /// <summary>
        /// Most recent glyph-lift description from RaiseGlyph, also written to the log.
        /// </summary>
        internal static string LastLiftDump = "";

        /// <summary>
        /// Per-socket state that is not networked. It holds the pillar's own glyph, border ring,
        /// ripples, dome and presence fade, the spawn and aura timers, and the bookkeeping
        /// RaiseGlyph needs to lift a zone's glyph into the niche.
        /// </summary>
        private sealed class Slot
        {
            internal int I;
            internal float Presence;
            internal float BillLogAt;
            internal Transform Glyph;
            internal LineRenderer[] GlyphLines;
            internal float NextSpawnAt;
            internal GameObject ZoneGo;
            internal float AuraTimer;
            internal Transform GlyphT;
            internal GameObject RaisedFor;
            internal float RaiseScanAt;
            /// <summary>
            /// LiftDelta is the vertical move that puts the zone glyph at socket height, and
            /// LiftShift the horizontal move onto the niche axis. NatH and ExtBefore are sizes
            /// measured before any scaling, kept for the log.
            /// </summary>
            internal float LiftDelta;
            internal Vector3 LiftShift;
            internal float NatH;
            internal float ExtBefore;
            internal LineRenderer[] FitLines;
            internal RuneOfAlgiz.SurfaceRing Border;
            internal CircleRipples Ripples;
            internal readonly CirclePresence Pres = new CirclePresence(true);
            /// <summary>
            /// Presence fade bookkeeping: the rune the fade was started for and when, with -1
            /// meaning not started.
            /// </summary>
            internal float PresBorn = -1f;
            internal int PresRune = -1;
            internal int GlyphRune = -1;
            /// <summary>
            /// Transforms moved together with the glyph. LiftSet stores each one's zone-local pose
            /// right after it was moved, so a pose that still matches shows it is already lifted.
            /// </summary>
            internal readonly List<Transform> Lift = new List<Transform>();
            internal readonly Dictionary<Transform, Vector3> LiftSet = new Dictionary<Transform, Vector3>();
            /// <summary>
            /// Scale factor for the zone glyph, where 1 leaves it untouched. FitSet stores the
            /// local scale written last, and (-1, -1, -1) means nothing has been written yet.
            /// </summary>
            internal float Fit = 1f;
            /// <summary>
            /// Visible glyph size from MeasureGlyph, with -1 meaning unknown; VisKind names the
            /// kind that was measured, or "-".
            /// </summary>
            internal float VisH = -1f;
            internal string VisKind = "-";
            internal float VerifyAt = -1f;
            internal Vector3 FitSet = new Vector3(-1f, -1f, -1f);
            internal readonly MagiaPillarDome Dome = new MagiaPillarDome();
        }

        /// <summary>
        /// Known means Base has been captured. Last is the width written most recently;
        /// ApplyStrokeFit uses it to notice when other code changed the width.
        /// </summary>
        private sealed class StrokeBase
        {
            internal bool Known;
            internal float Base;
            internal float Last;
        }

        /// <summary>
        /// Resolves an RPC sender to a player id and position in three steps. Sender 0 or this peer
        /// maps to the local player. On the server, the character ZDO of that peer is used.
        /// Otherwise any loaded player whose ZDO is owned by that peer is used. Returns false when
        /// no step yields a non-zero player id or an exception was logged.
        /// </summary>
        internal static bool SenderInfo(long sender, out long pid, out Vector3 pos) {
            pid = 0L; pos = Vector3.zero;
            try {
                if (sender == 0L || sender == ZNet.GetUID()) {
                    Player lp = Player.m_localPlayer;
                    if (lp == null) return false;
                    pid = lp.GetPlayerID(); pos = lp.transform.position;
                    return pid != 0L;
                }
                ZNet zn = ZNet.instance;
                if (zn != null && zn.IsServer() && ZDOMan.instance != null) {
                    ZNetPeer peer = zn.GetPeer(sender);
                    // A peer without a character yet gives null here, and the server goes on to
                    // the player scan below.
                    ZDO pz = peer != null && peer.m_characterID != ZDOID.None ? ZDOMan.instance.GetZDO(peer.m_characterID) : null;
                    if (pz != null) {
                        pid = pz.GetLong(ZDOVars.s_playerID, 0L);
                        pos = pz.GetPosition();
                        if (pid != 0L) return true;
                    }
                }
                // Clients know other peers only through loaded players, matched by the peer that
                // owns each player's ZDO.
                foreach (Player pl in Player.GetAllPlayers()) {
                    ZNetView nv = pl != null ? pl.GetComponent<ZNetView>() : null;
                    if (nv != null && nv.IsValid() && nv.GetZDO().GetOwner() == sender) {
                        pid = pl.GetPlayerID(); pos = pl.transform.position;
                        return pid != 0L;
                    }
                }
            } catch (Exception ex) { MagiaLog.Site("MagiaPillarPiece.SenderInfo", ex); }
            return false;
        }

        /// <summary>
        /// True when the point lies inside an enabled ward that was not built by pid and does not
        /// permit pid. A ward is skipped when its enabled check says off or its creator is pid.
        /// When the permit method is missing the ward counts as foreign. Any exception yields
        /// false.
        /// </summary>
        private static bool InForeignWard(Vector3 at, long pid) {
            try {
                if (s_wards == null) {
                    s_wards = AccessTools.StaticFieldRefAccess<List<PrivateArea>>(typeof(PrivateArea), "m_allAreas");
                    s_wardOn = AccessTools.Method(typeof(PrivateArea), "IsEnabled");
                    s_wardPerm = AccessTools.Method(typeof(PrivateArea), "IsPermitted");
                }
                if (s_wards == null) return false;
                foreach (PrivateArea w in s_wards) {
                    // DistanceXZ ignores height, so a ward far above or below the point still
                    // covers it.
                    if (w == null || Utils.DistanceXZ(w.transform.position, at) >= w.m_radius) continue;
                    if (s_wardOn != null && !(bool)s_wardOn.Invoke(w, null)) continue;
                    Piece piece = w.GetComponent<Piece>();
                    if (piece != null && piece.GetCreator() == pid) continue;
                    if (s_wardPerm == null || !(bool)s_wardPerm.Invoke(w, new object[] { pid })) return true;
                }
            } catch (Exception ex) { MagiaLog.Site("MagiaPillarPiece.InForeignWard", ex); }
            return false;
        }

        /// <summary>
        /// Returns the sender's player id when the access rules let them use this pillar. Otherwise
        /// it returns 0 after a throttled warning. An unresolved sender is always refused; for a
        /// known one, the distance is measured from their position to the pillar and compared with
        /// AccessRange by the rules.
        /// </summary>
        private long AllowedSender(long sender, string what) {
            long pid; Vector3 pos;
            bool known = SenderInfo(sender, out pid, out pos);
            float dist = known ? Vector3.Distance(pos, transform.position) : 0f;
            if (!(known && MagiaPillarAccessRules.CanUse(MagiaPillarGuards.Creator(this), pid, known, dist, AccessRange, InForeignWard(transform.position, pid)))) {
                MagiaLog.Throttled("slup.access." + what, "Słup (0.40.818): " + what + " odrzucone (gracz " + pid + ", "
                    + (known ? Mathf.RoundToInt(dist) + " m" : "nieznany nadawca") + ")", 10f, LogLevel.Warning);
                return 0L;
            }
            return pid;
        }

        /// <summary>
        /// Called from Awake and before each send, so the handler exists on the current ZRoutedRpc.
        /// Comparing with s_tdReg keeps it to one registration per instance.
        /// </summary>
        internal static void EnsureTeardownRpc() {
            ZRoutedRpc rr = ZRoutedRpc.instance;
            if (rr == null || rr == s_tdReg) return;
            s_tdReg = rr;
            try { rr.Register<ZPackage>(RpcTeardown, OnTeardownRefund); }
            catch (Exception ex) { MagiaLog.Site("MagiaPillarPiece.EnsureTeardownRpc", ex); }
        }

        /// <summary>
        /// Marks this pillar as seen, so a later teardown refund for its id is accepted on this
        /// machine. Unplaced instances are not recorded.
        /// </summary>
        private void NoteSeenPillar() {
            EnsureTeardownRpc();
            if (!Placed) return;
            if (s_seenPillars.Count > 4096) s_seenPillars.Clear();
            _pillarId = _nv.GetZDO().m_uid;
            s_seenPillars.Add(_pillarId);
        }

        /// <summary>
        /// Finds the peer whose player stands nearest to the point within range, comparing squared
        /// distances. The local player is tried first. The server then scans every peer's character
        /// ZDO and returns. A client instead scans the other loaded players and takes their ZDO
        /// owner. Returns 0 when nobody is in range.
        /// </summary>
        private static long NearestPeer(Vector3 at, float range) {
            long best = 0L;
            float bestSq = range * range;
            try {
                Player lp = Player.m_localPlayer;
                if (lp != null) {
                    float sq = (lp.transform.position - at).sqrMagnitude;
                    if (sq < bestSq) { bestSq = sq; best = ZNet.GetUID(); }
                }
                ZNet zn = ZNet.instance;
                if (zn != null && zn.IsServer() && ZDOMan.instance != null) {
                    foreach (ZNetPeer peer in zn.GetPeers()) {
                        if (peer == null || peer.m_characterID == ZDOID.None) continue;
                        ZDO pz = ZDOMan.instance.GetZDO(peer.m_characterID);
                        if (pz == null) continue;
                        float sq = (pz.GetPosition() - at).sqrMagnitude;
                        if (sq < bestSq) { bestSq = sq; best = peer.m_uid; }
                    }
                    return best;
                }
                foreach (Player pl in Player.GetAllPlayers()) {
                    if (pl == null || pl == lp) continue;
                    ZNetView nv = pl.GetComponent<ZNetView>();
                    if (nv == null || !nv.IsValid()) continue;
                    float sq = (pl.transform.position - at).sqrMagnitude;
                    if (sq < bestSq) { bestSq = sq; best = nv.GetZDO().GetOwner(); }
                }
            } catch (Exception ex) { MagiaLog.Site("MagiaPillarPiece.NearestPeer", ex); }
            return best;
        }

        /// <summary>
        /// Sends the teardown refund to the single player nearest to the destroyed pillar within 12
        /// m. With nobody that close, the amount is logged and not paid to anyone.
        /// </summary>
        private static void SendTeardownRefund(ZDOID id, Vector3 at, float give) {
            EnsureTeardownRpc();
            ZRoutedRpc rr = ZRoutedRpc.instance;
            if (rr == null) return;
            long target = NearestPeer(at, 12f);
            if (target == 0L) {
                MagiaLog.Throttled("slup.teardown.none", "Słup (0.40.818): rozbiórka bez gracza w 12 m – zwrot " + Mathf.FloorToInt(give) + " przepada", 10f, LogLevel.Info);
                return;
            }
            ZPackage pkg = new ZPackage();
            // Payload order is id, x, y, z, amount, and OnTeardownRefund reads it back in the same
            // order.
            pkg.Write(id); pkg.Write(at.x); pkg.Write(at.y); pkg.Write(at.z); pkg.Write(give);
            // When the nearest player is on this machine, the handler runs directly on a new
            // package built from the written bytes, so reading starts at the beginning.
            if (target == ZNet.GetUID()) { OnTeardownRefund(target, new ZPackage(pkg.GetArray())); return; }
            rr.InvokeRoutedRPC(target, RpcTeardown, pkg);
        }

        /// <summary>
        /// Runs on the receiving player's machine. It rejects non-finite or non-positive amounts,
        /// pillars not seen here and ids already paid. It then caps the amount at TeardownMax, lets
        /// the distance rule decide whether anything is paid, and grants only what the capacity
        /// rule allows given the player's cap and current eitr.
        /// </summary>
        private static void OnTeardownRefund(long sender, ZPackage pkg) {
            try {
                ZDOID id = pkg.ReadZDOID();
                Vector3 at = new Vector3(pkg.ReadSingle(), pkg.ReadSingle(), pkg.ReadSingle());
                float give = pkg.ReadSingle();
                Player lp = Player.m_localPlayer;
                if (lp == null || !MagiaTx.Finite(give) || !(give > 0f)) return;
                // HashSet.Add returns false for an id already present, so a duplicate refund stops
                // here.
                if (!s_seenPillars.Contains(id) || !s_tdDone.Add(id)) return;
                // Example: a claimed 5000 becomes 3000 before the distance and capacity rules see
                // it.
                give = Mathf.Min(give, TeardownMax);
                // Two metres are taken off the player's distance before the rule is applied.
                if (!MagiaPillarRefundRules.Pays(give, Vector3.Distance(lp.transform.position, at) - 2f)) return;
                float got = MagiaPillarRefundRules.Granted(give, MagiaEnergy.Cap(lp), MagiaEnergy.Peek(lp));
                if (got > 0.01f) MagiaEnergy.RefundFor(lp, got, RefundKind.Pillar);
                lp.Message(MessageHud.MessageType.TopLeft, "Słup runiczny rozebrany. Oddano " + Mathf.FloorToInt(got) + " eitru.", 0, null, false);
            } catch (Exception ex) { MagiaLog.Site("MagiaPillarPiece.OnTeardownRefund", ex); }
        }

        /// <summary>
        /// Player id of the sender, or 0 when SenderInfo cannot resolve them.
        /// </summary>
        private static long KnownSender(long sender) {
            long pid; Vector3 pos;
            return SenderInfo(sender, out pid, out pos) ? pid : 0L;
        }

        /// <summary>
        /// True once the pillar has a valid networked view; build ghosts and torn-down pieces read
        /// as not placed.
        /// </summary>
        internal bool Placed {
            get { return _nv != null && _nv.IsValid(); }
        }

        /// <summary>
        /// Counts rigidbodies, including those on inactive children, over all loaded pillars.
        /// </summary>
        internal static int RigidbodyCount() {
            int n = 0;
            for (int i = 0; i < All.Count; i++)
                if (All[i] != null) n += All[i].GetComponentsInChildren<Rigidbody>(true).Length;
            return n;
        }

        /// <summary>
        /// Null when the view is missing or invalid; every accessor below falls back to a default
        /// value in that case.
        /// </summary>
        private ZDO Z {
            get {
                if (_nv == null || !_nv.IsValid()) return null;
                return _nv.GetZDO();
            }
        }

        internal float CeilMax {
            get { return PillarSockets.MaxFor(Z); }
        }

        /// <summary>
        /// At most once every 3 s, the creator, and only while also owning the ZDO, publishes the
        /// local range multiplier. It is written only when it differs from the stored one by more
        /// than 0.001, to avoid needless ZDO writes.
        /// </summary>
        private void SyncCeil() {
            if (Time.time < _ceilSyncAt) return;
            _ceilSyncAt = Time.time + 3f;
            try {
                ZDO z = Z;
                Player lp = Player.m_localPlayer;
                Piece piece = GetComponent<Piece>();
                if (z == null || lp == null || piece == null || !_nv.IsOwner() || piece.GetCreator() != lp.GetPlayerID()) return;
                float mul = MagiaDrzewka.PillarRangeMul;
                if (Mathf.Abs(z.GetFloat("mr_drz_zasieg", 1f) - mul) > 0.001f) z.Set("mr_drz_zasieg", mul);
            } catch (Exception ex) { MagiaLog.Site("MagiaPillarPiece.SyncCeil", ex); }
        }

        /// <summary>
        /// Builds the per-socket ZDO key from a base key and a socket index.
        /// </summary>
        private static string K(string k, int slot) { return PillarSockets.Key(k, slot); }

        /// <summary>
        /// Returns -1 for an empty socket or when there is no ZDO.
        /// </summary>
        internal int RuneAt(int s) {
            ZDO z = Z; return z == null ? -1 : z.GetInt(K(ZRune, s), -1);
        }

        internal bool IsOwnerHere {
            get { return _nv != null && _nv.IsValid() && _nv.IsOwner(); }
        }

        internal ZDO ZdoForRules {
            get { return Z; }
        }

        internal long PidAt(int s) {
            ZDO z = Z; return z == null ? 0L : z.GetLong(K(ZPid, s), 0L);
        }

        /// <summary>
        /// Socket chosen in the panel. Readers clamp it to 0..1 before use.
        /// </summary>
        internal int Selected {
            get; set;
        }

        internal int SlotOf(MagiaRuneId id) { return SlotOf(Z, id); }

        /// <summary>
        /// Returns the first socket holding the rune, or -1.
        /// </summary>
        internal static int SlotOf(ZDO z, MagiaRuneId id) {
            if (z == null) return -1;
            for (int s = 0; s < PillarSockets.Count; s++)
                if (z.GetInt(K(ZRune, s), -1) == (byte)id) return s;
            return -1;
        }

        /// <summary>
        /// Defaults to 1 and is clamped to 1..4 whatever the ZDO holds.
        /// </summary>
        internal int LevelAt(int s) {
            ZDO z = Z; return z == null ? 1 : Mathf.Clamp(z.GetInt(K(ZLevel, s), 1), 1, 4);
        }

        internal bool SuspendedAt(int s) {
            ZDO z = Z; return z != null && z.GetBool(K(ZSusp, s), false);
        }

        /// <summary>
        /// All sockets report the single radius shared by the pillar, read through the socket store
        /// on the ZDO.
        /// </summary>
        internal float RadiusAt(int s) {
            ZDO z = Z; if (z == null) return 0f;
            return PillarSockets.Shared(new PillarSockets.ZdoStore(z));
        }

        /// <summary>
        /// Defaults to 3 and is clamped to 1..5.
        /// </summary>
        internal int MaxSummonsAt(int s) {
            ZDO z = Z; return z == null ? 3 : Mathf.Clamp(z.GetInt(K(ZMaxSummons, s), 3), 1, 5);
        }

        /// <summary>
        /// Bit mask of guard kinds; RPC_Kinds stores only its low five bits.
        /// </summary>
        internal int GuardKindsAt(int s) {
            ZDO z = Z; return z == null ? 0 : z.GetInt(K("mr_slup_typy", s), 0);
        }

        /// <summary>
        /// Null for an empty socket or a rune id with no table entry.
        /// </summary>
        internal PillarRune RuneInfoAt(int s) {
            int id = RuneAt(s);
            PillarRune pr; return id >= 0 && PillarRune.All.TryGetValue((MagiaRuneId)id, out pr) ? pr : null;
        }

        /// <summary>
        /// Cached zone object, refreshed every 0.5 s in Update. Owner-side code calls FindZone
        /// instead so it sees the current state.
        /// </summary>
        internal GameObject ZoneObjectAt(int s) {
            if (_slots[s] == null) return null;
            return _slots[s].ZoneGo;
        }

        internal int FilledCount {
            get {
                int n = 0;
                for (int s = 0; s < PillarSockets.Count; s++) if (RuneAt(s) >= 0) n++;
                return n;
            }
        }

        internal bool IsLevel2 { get { return FilledCount == 2; } }
        /// <summary>
        /// Bindrune for the two socket contents; a negative value means the pair forms none.
        /// </summary>
        internal int PairBindrune { get { return PillarSockets.Bindrune(RuneAt(0), RuneAt(1)); } }

        internal int Rune { get { return RuneAt(0); } }
        internal int Level { get { return LevelAt(0); } }
        /// <summary>
        /// A negative stored pool reads as 0.
        /// </summary>
        internal float Pool { get { return (_nv != null && _nv.IsValid()) ? Mathf.Max(0f, _nv.GetZDO().GetFloat(ZPool, 0f)) : 0f; } }
        internal ZDOID ZdoId {
            get { return (_nv != null && _nv.IsValid()) ? _nv.GetZDO().m_uid : ZDOID.None; }
        }
        internal bool Valid {
            get { return _nv != null && _nv.IsValid() && _nv.GetZDO() != null; }
        }

        internal float BornAt { get; private set; } = -1f;

        /// <summary>
        /// Last lift description per socket, indexed by socket &amp; 1, so RaiseGlyph logs only
        /// changes.
        /// </summary>
        private readonly string[] _liftDump = new string[] { "", "" };
        private readonly RuneOfAlgiz.SurfaceRing _hoverBorder = new RuneOfAlgiz.SurfaceRing("SlupGranicaNajechanie");
        /// <summary>
        /// Destroys the LOD groups and hides every mesh renderer except the one named SlupModel.
        /// Then it creates both slots, joins All, and registers the per-object RPCs when the view
        /// has a ZDO. Finally it adds OnPieceDestroyed to the destroyed callback for the teardown
        /// refund and builds the light and glow.
        /// </summary>
        void Awake()
        {
            BornAt = Time.time;
            foreach (LODGroup l in GetComponentsInChildren<LODGroup>(true)) Destroy(l);
            foreach (MeshRenderer r in GetComponentsInChildren<MeshRenderer>(true))
                if (r != null && r.gameObject.name != "SlupModel")
                    r.enabled = false;
            _nv = GetComponent<ZNetView>();
            for (int i = 0; i < _slots.Length; i++)
            {
                _slots[i] = new Slot { I = i,
                    Border = new RuneOfAlgiz.SurfaceRing(i == 0 ? "SlupGranica" : "SlupGranica2"),
                    Ripples = new CircleRipples(i == 0 ? "Slup" : "Slup2", 3f) };
            }
            All.Add(this);
            // Without a ZDO no RPCs are registered, and Placed stays false for this instance.
            if (_nv != null && _nv.GetZDO() != null) {
                _nv.Register<ZPackage>(RpcSet, RPC_Set);
                _nv.Register<int>(RpcRemove, RPC_Remove);
                _nv.Register<ZPackage>(RpcRemove3, RPC_Remove3);
                _nv.Register<ZPackage>(RpcRemoved, RPC_Removed);
                _nv.Register<ZPackage>(RpcPourAck, RPC_PourAck);
                _nv.Register<ZPackage>(RpcPour, RPC_Pour);
                _nv.Register(RpcGeboForm, RPC_GeboForm);
                _nv.Register<int>(RpcColor, RPC_Color);
                _nv.Register<int, int>(RpcKinds, RPC_Kinds);
                _nv.Register<float>(RpcDraw, RPC_Draw);
                _nv.Register<float>(RpcReturn, RPC_Return);
                _nv.Register<float>(RpcAsk, RPC_Ask);
                _nv.Register<float>(RpcGrant, RPC_Grant);
                try { NoteSeenPillar(); } catch (Exception ex) { MagiaLog.Site("MagiaPillarPiece.NoteSeenPillar", ex); }
            }
            WearNTear wnt = GetComponent<WearNTear>();
            // Delegate.Combine keeps any handlers already attached to the destroyed callback.
            if (wnt != null) wnt.m_onDestroyed = (Action)Delegate.Combine(wnt.m_onDestroyed, new Action(OnPieceDestroyed));
            BuildLook();
        }

        /// <summary>
        /// Leaves All and releases what this instance created: the glow material, its HUD line, a
        /// panel open on it, and every slot's border, ripples and dome. Each slot step has its own
        /// try, so one failure does not skip the others.
        /// </summary>
        void OnDestroy()

        {
            All.Remove(this);
            if (_glowMat != null) Destroy(_glowMat);
            if (_hintShown) MagiaHudStatusLines.Clear("slup.osadz");
            if (MagiaPillarPanel.Target == this) MagiaPillarPanel.Close();
            _hoverBorder.HideImmediate();
            foreach (Slot sl in _slots)
            {
                if (sl == null) continue;
                try { sl.Border.HideImmediate(); } catch (Exception ex) { MagiaLog.Site("MagiaPillarPiece.OnDestroy#1", ex); }
                try { sl.Ripples.Destroy(); } catch (Exception ex) { MagiaLog.Site("MagiaPillarPiece.OnDestroy#2", ex); }
                ClearDome(sl);
            }
        }

        /// <summary>
        /// Order each frame: supply delivery pump and credit return, the owner tick every 0.5 s,
        /// zone lookups every 0.5 s with an orphan sweep every 2 s, a one-time state dump, then
        /// input and visuals (every FarTick when far), pour effects every 0.25 s, and the local
        /// aura tick once a second.
        /// </summary>
        void Update()
        {
            if (_nv == null || !_nv.IsValid() || _nv.GetZDO() == null) return;
            MagiaSupplyDelivery.Pump(_nv);
            if (_credit > 0.001f) CreditTick();
            float now = Time.time;
            // Only the ZDO owner bills sockets and spawns zones. The other machines only read what
            // it wrote.
            if (_nv.IsOwner() && now >= _ownerTickAt)
            {
                _ownerTickAt = now + 0.5f;
                // An exception in the owner tick is logged once under one key and does not stop
                // the rest of Update.
                try { OwnerTick(); } catch (Exception ex) { MagiaLog.Once(MagiaRunicznaPlugin.Log, "slup.owner", "Słup runiczny: " + ex.Message, LogLevel.Warning); }
            }
            if (now >= _lookAt)
            {
                _lookAt = now + 0.5f;
                // Zone objects are found by the ids stored in the pillar's ZDO. Caching them here
                // saves a scene lookup per frame in drawing and lifting.
                for (int i = 0; i < _slots.Length; i++)
                    _slots[i].ZoneGo = FindZone(i);
                if (now >= _orphanAt)
                {
                    _orphanAt = now + 2f;
                    try { SweepOrphans(); } catch (Exception ex) { MagiaLog.Site("MagiaRuniczna/MagiaPillarPiece.Update#1", ex); }
                }
            }
            if (!_dumpDone)
            {
                _dumpDone = true;
                try { MagiaPillar.DumpInstance(gameObject); }
                catch (Exception e) { MagiaRunicznaPlugin.Log?.LogWarning("Słup runiczny, stan obiektu: błąd " + e); }
            }
            // When far, input, hover ring and hover border are skipped and DrawLook runs only
            // every FarTick seconds.
            _far = FarNow();
            if (!_far || now >= _farTickAt)
            {
                _farTickAt = now + FarTick;
                if (!_far) LocalInput();
                DrawLook();
                if (!_far)
                {
                    HoverRing();
                    _hoverBorder.Tick();
                }
            }
            // Pour effects are polled from the ZDO every 0.25 s, so players who are not pouring
            // also see them.
            if (MagiaPourFx.On && now >= _fxPollAt) {
                _fxPollAt = now + 0.25f;
                MagiaPourFx.Poll(transform, _nv.GetZDO(), new Vector3(0f, MagiaPillar.GlyphLocalHeight, 0f), 6);
            }
            // Once a second this publishes the range multiplier and ticks every aura rune locally
            // with its clamped radius and an active flag that is false while suspended. It also
            // turns the drain effect off when no socket holds a Naudiz aura.
            if (now >= _localAuraAt) { _localAuraAt = now + 1f; SyncCeil(); bool grubaPro = false;
                for (int i = 0; i < _slots.Length; i++) { PillarRune pr0 = RuneInfoAt(i); if (pr0 != null && pr0.IsAura)
                    { if (pr0.Id == MagiaRuneId.Naudiz) grubaPro = true;
                      MagiaPillarAura.LocalTick(this, pr0, LevelAt(i),
                          pr0.ClampRadius(LevelAt(i), RadiusAt(i), CeilMax), !SuspendedAt(i)); } }
                if (!grubaPro) { PillarDrainFx pd = GetComponent<PillarDrainFx>(); if (pd != null) pd.Off(); }
            }
        }

        /// <summary>
        /// Lifting runs in LateUpdate, after the Update calls that may have moved the zone objects
        /// this frame. When the pillar is far, it runs only every FarTick seconds.
        /// </summary>
        void LateUpdate() {
            if (!Valid) return;
            if (_far) {
                if (Time.time < _farLiftAt) return;
                _farLiftAt = Time.time + FarTick;
            }
            for (int i = 0; i < _slots.Length; i++)
                try { RaiseGlyph(_slots[i]); } catch (Exception ex) { MagiaLog.Site("MagiaRuniczna/MagiaPillarPiece.LateUpdate#1", ex); }
        }

        /// <summary>
        /// Colour for a Gebo hover ring with alpha forced to 1. The colour helpers take a giver
        /// flag, hence the !taker.
        /// </summary>
        internal static Color HoverGeboColor(bool taker) {
            Color c = RuneOfGebo.GeboZone.ModeColor(!taker);
            c.a = 1f; return c;
        }

        internal static Color HoverGeboColor(bool taker, int colorNo) {
            Color c = RuneOfGebo.GeboZone.LookColor(colorNo, !taker);
            c.a = 1f; return c;
        }

        /// <summary>
        /// Moves the glyph of a socket's zone object, with the zone children beside it, from where
        /// the zone spawned up into the pillar niche at socket height, and scales it to fit. Empty
        /// sockets, missing zones and runes whose orb already sits at the niche clear all lift
        /// state. A rescan runs when the zone object changes or once a second.
        /// </summary>
        private void RaiseGlyph(Slot sl) {
            PillarRune pr = RuneInfoAt(sl.I); GameObject go = sl.ZoneGo;
            if (go == null || pr == null || pr.OrbAtNiche) { sl.GlyphT = null; sl.RaisedFor = null; sl.Lift.Clear(); sl.LiftSet.Clear(); return; }
            Transform root = go.transform;
            if (sl.RaisedFor != go || Time.time >= sl.RaiseScanAt) {
                bool first = sl.RaisedFor != go; sl.RaiseScanAt = Time.time + 1f; sl.RaisedFor = go;
                Transform g2 = PillarRune.GlyphOf(go);
                // A full re-measure happens only for a new zone or when the zone's glyph transform
                // was replaced. It resets the lift lists, so the new glyph is lifted and scaled
                // once.
                if (first || (g2 != null && g2 != sl.GlyphT)) { sl.GlyphT = g2; sl.Lift.Clear(); sl.LiftSet.Clear();
                    if (sl.GlyphT == null) return;
                    float off = sl.GlyphT.position.y - root.position.y;
                    // Example: pillar at y 10, socket height 1.5, zone root at 10, glyph at 10.3.
                    // Then off is 0.3 and LiftDelta is 11.5 - 10 - 0.3 = 1.2, so the glyph ends at
                    // 11.5, which is the socket height.
                    sl.LiftDelta = transform.position.y + SlotHeight(sl.I) - root.position.y - off;
                    Vector3 glyphT = transform.TransformPoint(new Vector3(MagiaPillar.NicheOffset.x, 0f, MagiaPillar.NicheOffset.z));
                    // Only X and Z are shifted, onto the niche axis at the pillar's base height;
                    // the vertical part is in LiftDelta.
                    sl.LiftShift = new Vector3(glyphT.x - sl.GlyphT.position.x, 0f, glyphT.z - sl.GlyphT.position.z);
                    sl.NatH = NaturalHeight(sl.GlyphT);
                    GlyphMeasure mea = MeasureGlyph(sl.GlyphT);
                    sl.VisH = mea.Visible;
                    sl.VisKind = mea.Kind;
                    sl.ExtBefore = mea.Extent;
                    // The measured visible size is preferred. When it is unknown (-1) or nearly 0,
                    // the fit falls back to a rune-specific value from the bounding height.
                    sl.Fit = mea.Visible > 0.001f ? PillarSockets.VisibleFit(mea.Visible) : PillarSockets.FitFor(pr.Id, sl.NatH);
                    // A second measurement for the log is due 1.5 s later. FitSet is reset so the
                    // new glyph gets its scale written.
                    sl.VerifyAt = Time.time + 1.5f; sl.FitSet = new Vector3(-1f, -1f, -1f);
                    sl.FitLines = sl.GlyphT.GetComponentsInChildren<LineRenderer>(true);
                }
                if (sl.GlyphT == null) return;
                if (!sl.Lift.Contains(sl.GlyphT)) sl.Lift.Add(sl.GlyphT);
                // Root children are lifted along when they are not the glyph, are not parented to
                // or from it, and are not a name that follows the glyph by itself, provided they
                // sit at least 0.5 m up in the root's frame.
                for (int c = 0; c < root.childCount; c++) {
                    Transform ch = root.GetChild(c);
                    if (ch == null || sl.Lift.Contains(ch) || sl.GlyphT.IsChildOf(ch) || ch.IsChildOf(sl.GlyphT)) continue;
                    if (FollowsGlyph(ch.name)) continue;
                    Vector3 bl = LiftLocal(root, ch.position);
                    // For a child already lifted (its pose still matches LiftSet), LiftDelta is
                    // subtracted first. It is then judged by its unlifted height, so it is picked
                    // up again after a rescan rather than dropped.
                    float baseY = sl.LiftSet.TryGetValue(ch, out Vector3 seen) && LiftSame(bl, seen) ? bl.y - sl.LiftDelta : bl.y;
                    if (baseY >= 0.5f) sl.Lift.Add(ch);
                }
                { System.Text.StringBuilder lb = new System.Text.StringBuilder(PillarSockets.NameCap(sl.I))
                     .Append(", ").Append(MagiaBookAccess.DisplayName(pr.Id)).Append(": znak ").Append(sl.GlyphT.name)
                     .Append(" o ").Append(sl.LiftDelta.ToString("0.00")).Append(" m w górę, wysokość ").Append(sl.NatH.ToString("0.00")).Append(" m (obwiednia), skala ").Append(sl.Fit.ToString("0.000"))
                     .Append(", widoczny znak ").Append(sl.VisH > 0f ? sl.VisH.ToString("0.000") + " m" : "nieznany")
                     .Append(" (").Append(sl.VisKind).Append("), cel ").Append(PillarSockets.VisibleSize.ToString("0.000")).Append(" m")
                     .Append(", kreska ").Append(StrokeDump(sl.GlyphT)).Append(", razem z:");
                    foreach (Transform ch in sl.Lift) if (ch != sl.GlyphT) lb.Append(' ').Append(ch.name);
                    // The description is logged only when it differs from the last one for this
                    // socket.
                    if (lb.ToString() != _liftDump[sl.I & 1])
                    { _liftDump[sl.I & 1] = lb.ToString(); LastLiftDump = lb.ToString(); MagiaRunicznaPlugin.Log?.LogInfo("Słup runiczny, znak nad niszą: " + LastLiftDump); } }
            }
            Vector3 target = GlyphTarget(transform, sl.I);
            // The loop runs backwards so destroyed transforms can be removed from the list in
            // place.
            for (int i = sl.Lift.Count - 1; i >= 0; i--) {
                Transform t = sl.Lift[i];
                if (t == null) { sl.Lift.RemoveAt(i); continue; }
                if (t == sl.GlyphT) {
                    // The glyph is snapped to the target only when it is more than 5 mm away
                    // (0.000025 is 0.005 squared), and is then turned to face through its orb
                    // pivot when there is one.
                    Vector3 dgl = t.position - target; if (dgl.sqrMagnitude <= 0.000025f) continue;
                    t.position = target;
                    try { RuneGlyphOrb g = t.GetComponentInChildren<RuneGlyphOrb>(true);
                        GlyphFacing.Face((g != null && g.m_glyphPivot != null) ? g.m_glyphPivot : t);
                    } catch (Exception ex) { MagiaLog.Site("MagiaPillarPiece.RaiseGlyph.Face", ex); } }
                else { Vector3 bl = LiftLocal(root, t.position);
                    // Other children are shifted only when their zone-local pose differs from the
                    // one recorded after their last lift. A matching pose means the child moved
                    // with the zone and is already up, and shifting it again would add LiftDelta
                    // twice.
                    if (sl.LiftSet.TryGetValue(t, out Vector3 p0) && LiftSame(bl, p0)) continue;
                    t.position += Vector3.up * sl.LiftDelta + sl.LiftShift; }
                // Counts every move, so ShipFxFrame can report lifts per interval.
                _liftOps++;
                sl.LiftSet[t] = LiftLocal(root, t.position);
            }
            {
                Transform gl = sl.GlyphT;
                // Scaling applies while the fit is below 0.999 and the local scale differs from
                // the value written last. Example: scale 1 and Fit 0.8 give 0.8 and FitSet 0.8.
                // Later frames see 0.8 equal to FitSet and skip, while a scale reset to 1 by other
                // code is scaled to 0.8 again.
                if (gl != null && sl.Fit < 0.999f && gl.localScale != sl.FitSet) {
                    gl.localScale = gl.localScale * sl.Fit; sl.FitSet = gl.localScale;
                    ApplyStrokeFit(sl.FitLines, sl.Fit);
                }
                // Logs once, 1.5 s after fitting, the measured span next to the span expected from
                // ExtBefore × Fit.
                if (gl != null && sl.VerifyAt > 0f && Time.time >= sl.VerifyAt) {
                    sl.VerifyAt = -1f; GlyphMeasure ma = MeasureGlyph(gl);
                    MagiaRunicznaPlugin.Log?.LogInfo("Słup runiczny, wielkość znaku po dopasowaniu: " + PillarSockets.NameCap(sl.I) + ", " + MagiaBookAccess.DisplayName(pr.Id)
                        + ": rozpiętość " + ma.Extent.ToString("0.000") + " m (oczekiwana " + (sl.ExtBefore * sl.Fit).ToString("0.000") + " m), skala znaku " + gl.localScale.x.ToString("0.000")
                        + ", kreski/płytki " + ma.Lines + "/" + ma.Quads); } }
        }

        /// <summary>
        /// Narrows local-space strokes by the fit factor clamped to 0.01..1, always starting from
        /// the remembered base width; world-space lines are left alone. Example: base multiplier 1
        /// and fit 0.5 write 0.5 and record it as Last. The next call sees 0.5 equal to Last, keeps
        /// base 1 and writes 0.5 again rather than 0.25.
        /// </summary>
        internal static void ApplyStrokeFit(LineRenderer[] lines, float fit) {
            if (lines == null) return; float f = Mathf.Clamp(fit, 0.01f, 1f);
            for (int k = 0; k < lines.Length; k++) {
                LineRenderer l = lines[k]; if (l == null || l.useWorldSpace) continue;
                StrokeBase b = s_strokeBase.GetOrCreateValue(l);
                // A multiplier that no longer equals Last was changed by other code and becomes
                // the new base.
                if (!b.Known || !Mathf.Approximately(l.widthMultiplier, b.Last)) { b.Base = l.widthMultiplier; b.Known = true; }
                b.Last = StrokeWidth(b.Base, f);
                if (!Mathf.Approximately(l.widthMultiplier, b.Last)) l.widthMultiplier = b.Last;
            } }

        /// <summary>
        /// Log text with the first stroke's start width and the world scale of the glyph, or "-"
        /// when there is no line renderer.
        /// </summary>
        private static string StrokeDump(Transform t) {
            LineRenderer l = (t != null) ? t.GetComponentInChildren<LineRenderer>() : null;
            if (l == null) return "-";
            return l.startWidth.ToString("0.000") + " m (skala świata " + t.lossyScale.x.ToString("0.00") + ")";
        }

        /// <summary>
        /// Creates the niche point light and a soft glow quad as children of the pillar. The glow
        /// gets its own material so DrawLook can tint it per pillar, which is also why OnDestroy
        /// destroys _glowMat.
        /// </summary>
        private void BuildLook()

        {
            GameObject lo = new GameObject("SlupSwiatlo");
            lo.transform.SetParent(transform, false);
            lo.transform.localPosition = new Vector3(MagiaPillar.NicheOffset.x, 1.08f, MagiaPillar.NicheOffset.z);
            _light = MagiaGraphics.Track(lo.AddComponent<Light>());
            _light.type = LightType.Point;
            _light.shadows = LightShadows.None;
            _light.range = 2.5f; _light.intensity = 0.25f;
            _light.color = new Color(1f, 0.75f, 0.45f);
            Shader sh = Shader.Find("Sprites/Default");
            GameObject gl = GameObject.CreatePrimitive(PrimitiveType.Quad);
            gl.name = "SlupPoswiata";
            Collider gc = gl.GetComponent<Collider>();
            // The quad's collider is removed at once, so the glow takes no part in physics or
            // raycasts.
            if (gc != null) DestroyImmediate(gc);
            gl.transform.SetParent(transform, false);
            gl.transform.localPosition = new Vector3(MagiaPillar.NicheOffset.x, 1.13f, MagiaPillar.NicheOffset.z);
            gl.transform.localScale = Vector3.one * 0.55f;
            MeshRenderer rr = gl.GetComponent<MeshRenderer>();
            rr.shadowCastingMode = ShadowCastingMode.Off; rr.receiveShadows = false;
            if (sh != null)
            {
                // Without the Sprites/Default shader the quad keeps its default material and
                // DrawLook leaves its colour alone.
                _glowMat = new Material(sh);
                _glowMat.mainTexture = SoftDisc();
                _glowMat.color = new Color(1f, 0.75f, 0.45f, 0.12f);
                rr.sharedMaterial = _glowMat;
            }
            _glow = gl.transform;
        }

        /// <summary>
        /// Builds, once, and caches a 64×64 white texture shared by all pillars. Alpha is r² × 255,
        /// where r = clamp01(1 - distance from centre) and distance is 1 at the edge midpoints.
        /// Example: the pixel beside the centre has distance about 0.022, r 0.978 and alpha 243.
        /// The left edge midpoint has r about 0.016 and alpha 0, and corners lie beyond 1 and are
        /// fully clear.
        /// </summary>
        private static Texture2D SoftDisc()
        {
            if (s_disc != null) return s_disc;
            Texture2D t = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            Color32[] px = new Color32[64 * 64];
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                {
                    float dx = (x + 0.5f) / 64f * 2f - 1f, dy = (y + 0.5f) / 64f * 2f - 1f;
                    float r = Mathf.Clamp01(1f - Mathf.Sqrt(dx * dx + dy * dy));
                    px[y * 64 + x] = new Color32(255, 255, 255, (byte)(r * r * 255f));
                }
            t.SetPixels32(px);
            t.Apply();
            s_disc = t;
            return t;
        }

        /// <summary>
        /// Builds the pillar's own glyph from one LineRenderer per stroke. It reuses the glyph
        /// while the rune is unchanged and destroys and rebuilds it when the rune changes.
        /// </summary>
        private void EnsureGlyph(Slot sl, PillarRune pr) {
            if (sl.Glyph != null && sl.GlyphRune == (byte)pr.Id) return;
            if (sl.Glyph != null) Destroy(sl.Glyph.gameObject);
            sl.Glyph = new GameObject(sl.I == 0 ? "SlupRuna" : "SlupRuna2").transform; sl.Glyph.SetParent(transform, false);
            sl.GlyphRune = (byte)pr.Id;
            Shader sh = Shader.Find("Sprites/Default");
            Vector3[][] strokes = MagiaRuneGlyphs.Centered((byte)pr.Id, 1f);
            sl.GlyphLines = new LineRenderer[strokes.Length];
            for (int i = 0; i < strokes.Length; i++)
            {
                GameObject go = new GameObject("Kreska"); go.transform.SetParent(sl.Glyph, false);
                LineRenderer l = go.AddComponent<LineRenderer>();
                l.useWorldSpace = false; l.positionCount = strokes[i].Length;
                // Stroke points come centred at unit size and are scaled by 0.42 here, and
                // DrawSlot scales the whole glyph further.
                for (int p = 0; p < strokes[i].Length; p++) l.SetPosition(p, strokes[i][p] * 0.42f);
                l.startWidth = l.endWidth = 0.035f; l.numCapVertices = 2;
                l.shadowCastingMode = ShadowCastingMode.Off; l.receiveShadows = false;
                // All strokes of all pillars share one material created on first use.
                if (s_lineMat == null && sh != null) s_lineMat = new Material(sh);
                if (s_lineMat != null) l.sharedMaterial = s_lineMat;
                sl.GlyphLines[i] = l;
            }
        }

        /// <summary>
        /// Draws one socket's ring, ripples and, for a Thurisaz aura only, the dome. Only aura
        /// runes get a ring. Ring and ripples follow the pillar transform when it is pinned to a
        /// ship deck, and otherwise sit at its world position.
        /// </summary>
        private void DrawRing(Slot sl, PillarRune pr, bool susp)
        {
            bool bindActive = pr != null && pr.IsAura;
            bool thuri = bindActive && pr.Id == MagiaRuneId.Thurisaz;
            float rad = pr != null ? pr.ClampRadius(LevelAt(sl.I), RadiusAt(sl.I), CeilMax) : 0f;
            Vector3 bp = transform.position;
            sl.Presence = 1f;
            if (bindActive && CirclePresenceCfg.On)
            {
                try {
                    // Presence restarts whenever the rune in the socket changes. The flag passed
                    // to Tick is set while suspended or during the first 1.8 s after that change.
                    if (sl.PresRune != (byte)pr.Id) { sl.PresRune = (byte)pr.Id; sl.PresBorn = Time.time; }
                    sl.Presence = sl.Pres.Tick(bp, rad, sl.Glyph != null ? sl.Glyph.position : bp + Vector3.up * 1.2f,
                        GetInstanceID() * 2 + sl.I, 0L, susp || Time.time - sl.PresBorn < 1.8f);
                } catch (Exception ex) { MagiaLog.Site("MagiaPillarPiece.DrawRing#2", ex); sl.Presence = 1f; }
            }
            Transform deck = DeckAnchor();
            if (bindActive)
            {
                // The ring's alpha breathes between 0.94 and 1.0 of its value.
                float breathe = 0.97f + 0.03f * Mathf.Sin(Time.time * 0.55f);
                float pres = CirclePresenceCfg.On ? sl.Presence : 1f;
                float a = RuneCircleCore.EdgeAlpha(pres, susp ? 0.6f : 1.0f) * breathe;
                Color c = susp ? new Color(0.6f, 0.6f, 0.6f) : pr.Color;
                if (deck != null) sl.Border.ShowDeck(deck, rad, a, RuneCircleCore.EdgeWidth(pres), c);
                else sl.Border.Show(bp, rad, a, RuneCircleCore.EdgeWidth(pres), c, false);
            }
            else sl.Border.Hide();
            sl.Border.Tick();
            try {
                // Ripples are aimed only for an active aura that is neither Thurisaz nor
                // suspended.
                bool aimedRip = bindActive && !thuri && !susp;
                Color rc = pr != null ? pr.Color : Color.white;
                // The ripple step is one FarTick scaled by presence, so ripples advance more
                // slowly while the circle is still fading in.
                float ripDt = FarTick * CirclePresence.Mul(0.3f, sl.Presence);
                if (deck != null) sl.Ripples.TickDeck(deck, rad, aimedRip, rc, ripDt, 0.035f);
                else sl.Ripples.Tick(bp, rad, aimedRip, rc, ripDt, 0.035f);
            } catch (Exception ex) { MagiaLog.Site("MagiaPillarPiece.DrawRing#1", ex); }
            // Any other rune removes a dome left from an earlier Thurisaz and returns.
            if (!thuri) { if (sl.Dome.Alive) ClearDome(sl); return; }
            sl.Dome.Layout(transform, bp, rad, RuneCircleCore.ColorThurisaz, susp, CirclePresence.Mul(0.3f, sl.Presence));
            DomeShown = true;
        }

        private void ClearDome(Slot sl) { try { sl.Dome.Destroy(); } catch (Exception ex) { MagiaLog.Site("MagiaPillarPiece.ClearDome#1", ex); } }

        /// <summary>
        /// Chooses the light and glow colour from all sockets. With no rune it is a dim warm light.
        /// When every rune is suspended and none is a store, it is grey with the light off.
        /// Otherwise it takes the colour of the first socket that is a store or is not suspended. A
        /// chosen colour number overrides the colour unless the pillar is all suspended.
        /// </summary>
        private void DrawLook()
        {
            PillarRune aura = null;
            bool any = false, allSusp = true;
            for (int i = 0; i < _slots.Length; i++)
            {
                PillarRune p = RuneInfoAt(i);
                if (p == null) continue;
                any = true;
                if (p.Store || !SuspendedAt(i))
                {
                    allSusp = false;
                    if (aura == null) aura = p;
                }
            }
            Color c; float lightI, lightR, glowA;
            if (!any) { c = new Color(1f, 0.75f, 0.45f); lightI = 0.25f; lightR = 2.2f; glowA = 0.1f; }
            else if (allSusp) { c = new Color(0.6f, 0.6f, 0.6f); lightI = 0f; lightR = 2f; glowA = 0f; }
            else { c = aura.Color; lightI = 0.9f; lightR = 3f; glowA = 0.28f; }
            if (ColorNo > 0 && !(any && allSusp)) c = MagiaRuneColor.Of(ColorNo);
            if (_light != null)
            {
                // The light intensity pulses by ±5 %.
                float breath = 1f + Mathf.Sin(Time.time * 2.3f) * 0.05f;
                _light.color = c; _light.intensity = lightI * breath; _light.range = lightR;
                _light.enabled = lightI > 0.001f;
            }
            if (_glowMat != null) _glowMat.color = new Color(c.r, c.g, c.b, glowA);
            Transform camT = Camera.main != null ? Camera.main.transform : null;
            // The glow quad is turned to face the camera each draw.
            if (_glow != null && camT != null) _glow.rotation = Quaternion.LookRotation(_glow.position - camT.position);
            for (int i = 0; i < _slots.Length; i++)
                DrawSlot(_slots[i], camT);
        }

        /// <summary>
        /// The pillar shows its own glyph only when the socket has a rune and either no zone object
        /// exists or the rune is an aura. A non-aura zone that exists carries its own glyph, which
        /// RaiseGlyph lifts into the niche instead.
        /// </summary>
        private void DrawSlot(Slot sl, Transform camT)
        {
            PillarRune p = RuneInfoAt(sl.I);
            // Store runes are never drawn as suspended.
            bool suspSlot = p != null && !p.Store && SuspendedAt(sl.I);
            bool hasGo = p != null && sl.ZoneGo != null;
            float h = SlotHeight(sl.I);
            DrawRing(sl, p, suspSlot);
            if (p == null || (hasGo && !p.IsAura)) {
                if (sl.Glyph != null && sl.Glyph.gameObject.activeSelf) sl.Glyph.gameObject.SetActive(false);
                return;
            }
            EnsureGlyph(sl, p);
            if (!sl.Glyph.gameObject.activeSelf) sl.Glyph.gameObject.SetActive(true);
            // A suspended glyph shrinks to 0.6, sinks 5 cm and does not sway.
            float size = suspSlot ? 0.6f : 1f;
            size *= 0.5714286f;
            // Sway of 2.5 cm, with socket 1 offset in phase by 1.7 radians from socket 0.
            float sway = suspSlot ? 0f : Mathf.Sin(Time.time * 1.1f + sl.I * 1.7f) * 0.025f;
            sl.Glyph.localPosition = new Vector3(MagiaPillar.NicheOffset.x, h - (suspSlot ? 0.05f : 0f) + sway, MagiaPillar.NicheOffset.z);
            if (camT != null)
            {
                // The glyph turns toward the camera around the vertical axis only, so it stays
                // upright.
                Vector3 d = sl.Glyph.position - camT.position; d.y = 0f;
                if (d.sqrMagnitude > 0.0001f) sl.Glyph.rotation = Quaternion.LookRotation(d.normalized, Vector3.up);
            }
            sl.Glyph.localScale = Vector3.one * size;
            Color c = suspSlot ? new Color(0.55f, 0.55f, 0.55f, 0.75f) : new Color(p.Color.r, p.Color.g, p.Color.b, 0.95f);
            if (!suspSlot && ColorNo > 0) { c = MagiaRuneColor.Of(ColorNo); c.a = 0.95f; }
            // Presence fades the glyph alpha together with the ring.
            c.a = CirclePresence.Glyph(c.a, sl.Presence);
            for (int i = 0; i < sl.GlyphLines.Length; i++)
                if (sl.GlyphLines[i] != null) sl.GlyphLines[i].startColor = sl.GlyphLines[i].endColor = c;
        }

        /// <summary>
        /// Highest level among sockets holding rune id 12. It returns 0 when pillar flight is
        /// switched off or when that level does not fly by the flight rules.
        /// </summary>
        internal int FlightLevel()
        {
            int lvl = 0;
            for (int s = 0; s < 2; s++)
                if (RuneAt(s) == 12) lvl = Mathf.Max(lvl, LevelAt(s));
            if (!MagiaShipFlight.PillarFlightOn) return 0;
            if (!MagiaShipFlightRules.LevelFlies(lvl)) return 0;
            return lvl;
        }

        /// <summary>
        /// Flag the owner writes in FlightOwnerTick to say whether the pillar covers flight.
        /// </summary>
        internal bool FlightOk {
            get {
                ZDO z = Z; return z != null && z.GetBool("mr_lot_ok", false); } }

        /// <summary>
        /// Heartbeat time in milliseconds that the owner writes on each paid tick of a flight.
        /// </summary>
        internal long FlightBeatMs { get { ZDO z = Z; return z != null ? z.GetLong("mr_lot_t", 0L) : 0L; } }

        /// <summary>
        /// Owner-side payment for ship flight, called each owner tick with dt 0.5. The pillar must
        /// be pinned to a ship and be its payer, otherwise the ok flag is cleared. When the ship's
        /// ZDO does not report mr_lot as 1, the pillar only signals readiness by holding enough
        /// pool. When it does, the first tick of each new flight number costs 50, later ticks pay
        /// upkeep, and a heartbeat is written.
        /// </summary>
        internal void FlightOwnerTick(float dt)
        {
            ZDO z = Z; if (z == null) return;
            long user, id;
            int lot = ShipKey(out user, out id)
                ? FlightLevel() : 0;
            if (lot > 0 && !MagiaShipFlightPillar.IsPayer(this, user, id)) lot = 0;
            if (lot == 0)
            {
                if (z.GetBool("mr_lot_ok", false)) z.Set("mr_lot_ok", false);
                return;
            }
            // The ship's ZDO is looked up from the pinned user and id; an unloaded or unknown ship
            // counts as not flying.
            ZDO stn = ZDOMan.instance != null?ZDOMan.instance.GetZDO(new ZDOID(user,
                                 (uint)id)): null;
            bool host = stn != null && stn.GetInt("mr_lot", 0) == 1;
            float pool = Mathf.Max(0f, z.GetFloat(ZPool, 0f)), p2 = pool;
            bool ok; string what = "gotowość";
            if (!host) ok = p2 >= MagiaShipFlightRules.ReadyPool(lot);
            else
            {
                int n = stn.GetInt("mr_lot_n", 0);
                // mr_lot_paid remembers which flight number was paid for. Example: the ship
                // reports n = 3 and the pillar last paid 2. With pool 80 the start costs 50, pool
                // becomes 30 and 3 is recorded. With pool 40, ok is false and nothing is taken, so
                // the start is tried again next tick.
                if (z.GetInt("mr_lot_paid", -1) != n)
                {
                    what = "start";
                    ok = p2 >= 50f; if (ok) { p2 -= 50f; z.Set("mr_lot_paid", n); }
                }
                else
                {
                    bool susp = stn.GetInt("mr_lot_s", 0) == 1;
                    what = susp ? "utrzymanie ×" + MagiaShipFlight.ShiftCostMult.ToString("0.0") + " (Shift)" : "utrzymanie";
                    bool air = stn.GetInt("mr_lot_air", 1) != 0;
                    // Upkeep depends on level, tick length, the Shift multiplier while the ship
                    // reports mr_lot_s, and whether it reports being in the air.
                    float cost = MagiaShipFlightRules.UpkeepCostAir(lot, dt, susp,
                        MagiaShipFlight.ShiftCostMult, air);
                    ok = p2 >= cost; if (ok) p2 -= cost;
                }
                z.Set("mr_lot_t", (long)CircleLifetime.NowMs());
            }
            // The pool is written only when the payment changed it by more than 0.0001, which
            // avoids a ZDO write per tick for nothing.
            if (Mathf.Abs(p2 - pool) > 0.0001f) { z.Set(ZPool, Mathf.Max(0f, p2)); MagiaPoolDiag.Pillar(GetInstanceID(),
                "lot statku", Mathf.Max(0f, p2) - pool); }
            if (z.GetBool("mr_lot_ok", false) != ok) z.Set("mr_lot_ok", ok);
            // The flying pillar logs every 5 s. A pillar that is short of its ready pool logs at
            // most every 30 s.
            if (host && Time.time >= _flightLogAt)
            { _flightLogAt = Time.time + 5f;
                MagiaRunicznaPlugin.Log?.LogInfo("Lot: słup płaci (" + what + "), " + MagiaPillarSaturationWords.Of(lot)
                    + ", pula " + pool.ToString("0.0") + " -> " + p2.ToString("0.0") + ", zgoda " + ok.ToString()
                    + ", właściciel słupa: ja"); }
            else if (!host && !ok && Time.time >= _flightLogAt)
            { _flightLogAt = Time.time + 30f; MagiaLog.Throttled("lot.slup.pula." + z.m_uid.ToString(),
                "Lot: słup Ansuz (" + MagiaPillarSaturationWords.Of(lot) + ") ma za mało Zapasu na start ("
                + p2.ToString("0") + " < " + MagiaShipFlightRules.ReadyPool(lot).ToString("0") + ")", 30f, LogLevel.Info); }
        }

        public string GetHoverName() { return "Słup runiczny"; }
        public float GetHoverOffset() { return 0f; }

        /// <summary>
        /// Wraps each line at width visible characters by turning the last space before the
        /// overflow into a line break. Text between &lt; and &gt; is copied but not counted.
        /// Example with width 10: "aaaa bbbb cccc" passes 10 at the first c, so the space after
        /// bbbb becomes a newline and counting restarts at 1. A line without spaces is never
        /// broken.
        /// </summary>
        internal static string WrapHover(string text, int width) {
            if (string.IsNullOrEmpty(text)) return text;
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            foreach (string line in text.Split('\n')) {
                if (sb.Length > 0) sb.Append('\n');
                int col = 0, lastSpace = -1; bool tag = false;
                foreach (char ch in line) {
                    if (ch == '<') tag = true;
                    if (tag) { sb.Append(ch); if (ch == '>') tag = false; continue; }
                    if (ch == ' ') lastSpace = sb.Length;
                    sb.Append(ch); col++;
                    // After the break, col becomes the number of characters written after the
                    // replaced space.
                    if (col > width && lastSpace >= 0) { sb[lastSpace] = '\n'; col = sb.Length - lastSpace - 1; lastSpace = -1; }
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Length of the longest line with rich-text tags, including their angle brackets, left out
        /// of the count.
        /// </summary>
        internal static int LongestVisibleLine(string text) {
            int longest = 0;
            foreach (string line in (text ?? "").Split('\n')) {
                int n = 0; bool tag = false;
                foreach (char ch in line) {
                    if (ch == '<') tag = true;
                    if (!tag) n++;
                    if (ch == '>') tag = false;
                }
                if (n > longest) longest = n;
            }
            return longest;
        }

        /// <summary>
        /// Builds the hover text: pool against cap, a note for two runes, one line per socket, the
        /// bindrune note, the last pool diagnostic for this pillar, and the two E hints. Repeated
        /// hints are stripped before wrapping to HoverWidth.
        /// </summary>
        public string GetHoverText()
        {
            string e = "[<color=yellow><b>E</b></color>]";

            System.Text.StringBuilder b = new System.Text.StringBuilder();
            b.Append("Słup runiczny – ").Append(MagiaYLabelRules.Short(MagiaEnergy.FlowOn)).Append(" ")
                .Append(Mathf.FloorToInt(Mathf.Min(Cap(), Energy()))).Append("/")
                .Append(Mathf.FloorToInt(Cap()));
            if (IsLevel2) b.Append("\nSłup podwójny (dwie runy)");
            for (int s = 0; s < PillarSockets.Count; s++) b.Append("\n").Append(FieldLine(s));
            int pb = PairBindrune;
            if (pb >= 0)
                b.Append("\n<color=#9CD86A>Wiązana runa: ")
                    .Append(MagiaBindrune.Name(pb)).Append(" (").Append(MagiaBindrune.Pair(pb)).Append("). Na razie obie runy działają osobno.</color>");
            try {
                string dg = MagiaPoolDiag.LastText(GetInstanceID());
                if (!string.IsNullOrEmpty(dg)) b.Append("\n<size=85%><color=#B8B0A0>").Append(dg).Append("</color></size>");
            } catch (Exception ex) { MagiaLog.Site("MagiaPillarPiece.HoverDiag879", ex); }
            b.Append("\n").Append(e).Append(" naciśnij: panel run (tam wybierasz pole)");
            b.Append("\n").Append(e).Append(MagiaYLabelRules.PillarPourRow(MagiaEnergyLabels.PourY));
            return WrapHover(MagiaHintDedup.Strip(b.ToString()), HoverWidth);
        }

        /// <summary>
        /// Hover line for one socket. A store rune shows its stored amount against its level cap.
        /// Other runes note suspension, except Gebo, which notes an empty pool while giving.
        /// </summary>
        internal string FieldLine(int s) {
            PillarRune pr = RuneInfoAt(s);
            if (pr == null) return PillarSockets.NameCap(s) + ": puste";
            string line = PillarSockets.NameCap(s) + ": " + MagiaBookAccess.DisplayName(pr.Id) + " (" + MagiaPillarSaturationWords.Of(LevelAt(s)) + ")";
            if (pr.Id == MagiaRuneId.Gebo) line += GeboTaker ? " – Biorca" : " – Dawca, karmi okolice do 4 Y/s";
            if (pr.Store) return line + " – magazyn " + Mathf.FloorToInt(StoredInZone(s)) + "/" + Mathf.FloorToInt(pr.Cap(LevelAt(s))) + ", na stałe";
            if (SuspendedAt(s) && pr.Id != MagiaRuneId.Gebo) return line + " – <color=#A0A0A0>zawieszona, brak mocy</color>";
            if (pr.Id == MagiaRuneId.Gebo && Energy() <= 0.01f && !GeboTaker) return line + " – <color=#A0A0A0>Zapas pusty</color>";
            return line;
        }

        /// <summary>
        /// Energy and Pool are the same value: the clamped shared pool.
        /// </summary>
        internal float Energy() { return Pool; }

        /// <summary>
        /// Reads the cached zone object, so it may be up to 0.5 s behind the owner's state.
        /// </summary>
        internal float StoredInZone(int s) {
            PillarRune pr = RuneInfoAt(s);
            GameObject go = ZoneObjectAt(s);
            return (pr != null && go != null) ? SafeRead(pr, go) : 0f;
        }

        /// <summary>
        /// Returns 0 when the rune has no reader or the read throws.
        /// </summary>
        private static float SafeRead(PillarRune pr, GameObject go) {
            try { return pr.Read != null ? pr.Read(go) : 0f; } catch (Exception ex) { MagiaLog.Site("MagiaPillarPiece.L264", ex); return 0f; }
        }

        /// <summary>
        /// The pillar the local player is hovering, found as a parent of the hover object; other
        /// players give null.
        /// </summary>
        internal static MagiaPillarPiece Aimed(Player p)
        {
            if (p == null || p != Player.m_localPlayer) return null;
            GameObject h = null;
            try { h = p.GetHoverObject(); } catch (Exception ex) { MagiaLog.Site("MagiaPillarPiece.Aimed#1", ex); }
            if (h == null) return null;
            return h.GetComponentInParent<MagiaPillarPiece>();
        }

        /// <summary>
        /// Shows the hover border while the panel is open on this pillar or the player aimed at it
        /// last frame, and hides it once otherwise. A panel preview sets radius and colour. Without
        /// one, the selected socket's clamped radius and colour are used, grey when suspended. An
        /// empty socket gets a 2 m grey ring.
        /// </summary>
        private void HoverRing()
        {
            Player lp = Player.m_localPlayer;
            bool open = MagiaPillarPanel.Target == this;
            bool aim = lp != null && _aimedLast;
            if (!open && !aim) { if (_hoverRingOn) { _hoverBorder.Hide(); _hoverRingOn = false; } return; }
            PillarRune pr; float a;
            Color rc;
            int sel = Mathf.Clamp(Selected, 0, 1);
            if (open && MagiaPillarPanel.Preview(out pr, out a)) rc = pr.Color;
            else { pr = RuneInfoAt(sel); if (pr != null) { a = pr.ClampRadius(LevelAt(sel), RadiusAt(sel), CeilMax); rc = SuspendedAt(sel) ? new Color(0.6f, 0.6f, 0.6f) : pr.Color; }
                else { a = 2f; rc = new Color(0.7f, 0.7f, 0.7f); } }
            // A Gebo socket that is not suspended uses the Gebo mode colour with the pillar's
            // colour number.
            if (pr != null && pr.Id == MagiaRuneId.Gebo && !SuspendedAt(sel)) rc = HoverGeboColor(GeboTaker, ColorNo);
            Transform deck = DeckAnchor();
            if (deck != null) _hoverBorder.ShowDeck(deck, a, 0.1f, 0.03f, rc);
            else _hoverBorder.Show(transform.position, a, 0.1f, 0.03f, rc, false);
            _hoverRingOn = true;
        }

        /// <summary>
        /// Far means more than 40 m away and either behind the camera (viewport z ≤ 0) or beyond a
        /// 30 % margin around the view. Example: at 50 m with viewport x 1.2 the pillar is near,
        /// because it may soon enter the view; at x 1.4 it is far.
        /// </summary>
        internal static bool IsFar(float dist, Vector3 viewport) {
            return dist > FarDist && (viewport.z <= 0f ||
                viewport.x < -0.3f || viewport.x > 1.3f || viewport.y < -0.3f || viewport.y > 1.3f);
        }

        /// <summary>
        /// Measures from a point 1.5 m above the base. No camera or an exception counts as near, so
        /// the pillar keeps full updates.
        /// </summary>
        private bool FarNow() {
            try {
                Camera cam = Utils.GetMainCamera();
                if (cam == null) return false;
                Vector3 hip = transform.position + Vector3.up * 1.5f;
                return IsFar(Vector3.Distance(cam.transform.position, hip), cam.WorldToViewportPoint(hip));
            } catch (Exception ex) { MagiaLog.Site("MagiaPillarPiece.FarNow", ex); return false; }
        }

        /// <summary>
        /// Handles Use for the local player aimed at this pillar. A tap under 0.6 s opens the panel
        /// on release, and a longer hold pours into the selected socket. Poured amounts gather in
        /// _pourAcc and are sent by FlushPour every 0.25 s, when the socket changes and on release.
        /// </summary>
        private void LocalInput() {
            Player lp = Player.m_localPlayer;
            bool aimed = lp != null && !MagiaBuildGuard.Building() && Aimed(lp) == this && !lp.IsDead()
                         && !InventoryGui.IsVisible() && !Menu.IsVisible();
            bool wasAimed = _aimedLast;
            _aimedLast = aimed;
            int sel = Mathf.Clamp(Selected, 0, 1);
            bool useHeld = aimed && (ZInput.GetButton("Use") || ZInput.GetButton("JoyUse"));
            // With the panel open, the hold timer resets and Use belongs to the panel.
            if (MagiaPillarPanel.IsOpen) { _eHeld = 0f; return; }
            // On release the remaining pour is sent. The panel opens only for a short hold that
            // was aimed at this pillar in the previous frame.
            if (!useHeld) {
                FlushPour(lp);
                _pourHold = 0f; _pourHoldT = 0f;
                if (_eHeld > 0f && _eHeld < 0.6f && wasAimed) MagiaPillarPanel.Open(this);
                _eHeld = 0f;
                if (_hintShown) { MagiaHudStatusLines.Clear("slup.osadz"); _hintShown = false; }
                return;
            }
            // A hold counts only when it starts while aimed: with no held time yet, the button
            // must have gone down this very frame.
            if (_eHeld == 0f && !ZInput.GetButtonDown("Use") && !ZInput.GetButtonDown("JoyUse")) return;
            _eHeld += Time.deltaTime;
            if (_eHeld < 0.6f) { MagiaEHold.Show(_eHeld, "dolewanie do słupa (puść wcześniej = panel)", 0.6f); return; }
            // Amounts already gathered for another socket are sent before switching, so each flush
            // carries one socket.
            if (_pourAcc > 0f && _pourSlot != sel) FlushPour(lp);
            _pourSlot = sel;
            float room = RoomFor(sel);
            bool flow = MagiaEnergy.FlowOn;
            // Each frame's pour is limited to 30 eitr per second and to the free room minus what
            // is still unsent. Without flow it is also limited to the player's eitr minus the
            // unsent part. Example: a 0.02 s frame, room 10, unsent 9.5 and eitr 50 give min(0.6,
            // 40.5, 0.5) = 0.5. With flow, the grant may return less than asked.
            float pour = flow
                ? Mathf.Max(0f, MagiaEnergy.FlowGrant("wlew:Slup", Mathf.Max(0f, Mathf.Min(AccessRange * Time.deltaTime,
                        room - _pourAcc))))
                : Mathf.Min(new[] { AccessRange * Time.deltaTime, MagiaEnergy.Peek(lp) - _pourAcc, room - _pourAcc });
            if (pour > 0f) { _pourAcc += pour; _pourHold += pour; }
            _pourHoldT += Time.deltaTime;
            if (pour > 0f) MagiaPourFx.Local(transform, new Vector3(0f, MagiaPillar.GlyphLocalHeight, 0f), pour, 6);
            // The HUD header reason reflects a full pillar, empty eitr without flow, or a flow
            // that gave nothing with no free flow left.
            string why = MagiaYLabelRules.PillarPourHead(room - _pourAcc <= 0.5f, flow,
                    !flow && MagiaEnergy.Peek(lp) - _pourAcc <= 0.5f,
                    flow && pour <= 0f && MagiaEnergy.FlowFree <= 0.01f);
            float whenCap = Cap();
            // The HUD shows the pool as it will be once the unsent amount arrives, never above the
            // cap.
            float whenHave = Mathf.Min(whenCap, Energy() + _pourAcc);
            MagiaHudStatusLines.Set("slup.osadz",
                AltarHudRules.PillarPourLine602(why, _pourHold, AltarHudRules.PourRate602(_pourHold, _pourHoldT), whenHave, whenCap, flow), 1);
            _hintShown = true;
            if (Time.time >= _pourSendAt) FlushPour(lp);
        }

        internal static float SlotHeight(int s) { return PillarSockets.StackHeight(s, MagiaPillar.MeshTop); }

        internal Vector3 GlyphWorldAt(int s) { return transform.position + Vector3.up * SlotHeight(s); }

        /// <summary>
        /// Socket of the first rune with id 17, or socket 0 when none holds it.
        /// </summary>
        internal Vector3 GlyphWorld {
            get {
                for (int s = 0; s < PillarSockets.Count; s++) if (RuneAt(s) == 17) return GlyphWorldAt(s);
                return GlyphWorldAt(0);
            }
        }

        /// <summary>
        /// The niche point at the pillar's base height in world space, raised so its height equals
        /// pillar y plus socket height exactly, even on a tilted pillar.
        /// </summary>
        internal static Vector3 GlyphTarget(Transform pillar, int slot) {
            return pillar.TransformPoint(new Vector3(MagiaPillar.NicheOffset.x, 0f, MagiaPillar.NicheOffset.z)) +
                   Vector3.up * (pillar.position.y + SlotHeight(slot) - pillar.TransformPoint(new Vector3(MagiaPillar.NicheOffset.x, 0f, MagiaPillar.NicheOffset.z)).y);
        }

        /// <summary>
        /// Names of zone children that follow the glyph on their own, so RaiseGlyph does not move
        /// them again.
        /// </summary>
        internal static bool FollowsGlyph(string name) { return name == "GeboIskra"; }

        internal static float StrokeWidth(float baseMul, float fit) {
            return baseMul * Mathf.Clamp(fit, 0.01f, 1f);
        }

        /// <summary>
        /// Bounding box of the visible renderers under t, ignoring text renderers. The result is
        /// the larger of the box height and 0.6 of its wider horizontal side. Returns 0 when
        /// nothing renders.
        /// </summary>
        private static float NaturalHeight(Transform t)
        {
            bool first = false; Bounds b = default;
            foreach (Renderer r in t.GetComponentsInChildren<Renderer>(false))
            {
                if (r == null || PillarSockets.IsTextRenderer(r.GetComponent<TMP_Text>() != null, r.GetComponent<TextMesh>() != null)) continue;
                if (!first) { b = r.bounds; first = true; } else b.Encapsulate(r.bounds);
            }
            if (!first) return 0f;
            return Mathf.Max(b.size.y, Mathf.Max(b.size.x, b.size.z) * 0.6f);
        }

        internal struct GlyphMeasure { internal float Extent; internal float Visible; internal string Kind; internal int Lines; internal int Quads; }

        /// <summary>
        /// Measures a glyph's vertical span in world space from its line renderers (every point)
        /// and its glyph quads (centre ± scaled half height). Any other non-text renderer makes it
        /// give up with Visible -1 and Kind "-", which RaiseGlyph treats as unknown. For lines, the
        /// visible size also takes the thinnest stroke width.
        /// </summary>
        internal static GlyphMeasure MeasureGlyph(Transform t) {
            GlyphMeasure m = new GlyphMeasure { Kind = "-", Visible = -1f };
            if (t == null) return m;
            float min = float.MaxValue, max = float.MinValue, minWidth = float.MaxValue;
            foreach (Renderer r in t.GetComponentsInChildren<Renderer>(false)) {
                if (r == null || PillarSockets.IsTextRenderer(r.GetComponent<TMP_Text>() != null, r.GetComponent<TextMesh>() != null)) continue;
                LineRenderer lr = r as LineRenderer;
                if (lr != null) {
                    // Lines with fewer than two points draw nothing and are skipped.
                    int n = lr.positionCount; if (n < 2) continue;
                    for (int i = 0; i < n; i++) { Vector3 ln = lr.GetPosition(i); if (!lr.useWorldSpace) ln = lr.transform.TransformPoint(ln);
                        if (ln.y < min) min = ln.y; if (ln.y > max) max = ln.y; }
                    minWidth = Mathf.Min(minWidth, Mathf.Max(0.0001f, Mathf.Min(lr.startWidth, lr.endWidth))); m.Lines++; continue; }
                MeshFilter mf = r.GetComponent<MeshFilter>();
                if (r is MeshRenderer && mf != null && mf.sharedMesh != null && PillarSockets.IsGlyphQuadMesh(mf.sharedMesh.name)) {
                    float y = r.transform.position.y, half = r.transform.lossyScale.y * 0.5f * 0.784f;
                    if (y - half < min) min = y - half; if (y + half > max) max = y + half; m.Quads++; continue; }
                return m; }
            // Nothing measured, or an empty span, also leaves Visible at -1.
            if (m.Lines + m.Quads == 0 || max < min) return m;
            m.Extent = max - min;
            m.Visible = m.Lines > 0 ? PillarSockets.LinesVisible(min, max, minWidth) : m.Extent;
            m.Kind = m.Lines > 0 ? "kreski" : "płytka";
            return m;
        }

        private static float BAlpha(float vis = 1f, float pulse = 1f) { return RuneCircleCore.BoundaryAlpha(0.55f, vis, pulse); }
        private static float BWidth() { return RuneCircleCore.BoundaryWidth(0.08f); }

        /// <summary>
        /// Returns 0 for no rune and 1 otherwise: a live non-aura zone replaces the pillar's own
        /// glyph rather than adding a second one.
        /// </summary>
        internal static int GlyphSources(PillarRune pr, bool live) {
            if (pr == null) return 0;
            int n = live && !pr.IsAura ? 0 : 1;
            if (live && !pr.IsAura) n++;
            return n;
        }

        // ---------------- RPC do właściciela ----------------

        internal void RequestSet(int slot, MagiaRuneId rune, int level, float radius, int maxSummons) {
            // Sends a socket change to the pillar's ZDO owner with a new op id appended, so the
            // owner's reply through RPC_Removed can be matched.
            if (!Valid) return;
            ZPackage pkg = PillarSockets.PackSet(slot, (byte)rune, level, radius, maxSummons); pkg.Write(NewOp());
            _nv.InvokeRPC(RpcSet, pkg);
        }

        /// <summary>
        /// Allocates the next op id and marks it pending with 0 paid; FlushPour overwrites the paid
        /// amount. With more than 64 ops pending the whole table is dropped, and replies to the
        /// dropped ops are then ignored.
        /// </summary>
        private static long NewOp() { long id = ++s_opNext; if (s_pendingOps.Count > 64) s_pendingOps.Clear(); s_pendingOps[id] = 0f; return id; }

        internal void RequestGeboToggle() {
            if (Valid) _nv.InvokeRPC(RpcGeboForm);
        }

        /// <summary>
        /// Owner side of the Gebo mode switch: after the access check it flips the taker flag,
        /// which every client reads through GeboTaker.
        /// </summary>
        private void RPC_GeboForm(long sender)
        {
            if (_nv == null || !_nv.IsOwner()) return;
            if (AllowedSender(sender, "Gebo") == 0L) return;
            ZDO z = _nv.GetZDO();
            bool take = !z.GetBool(ZGeboTake, false);
            z.Set(ZGeboTake, take);
            MagiaLog.Throttled("slup.gebo", "Słup runiczny (0.36.253): Gebo przełączone na " + (take ? "Biorca" : "Dawca"), 30f, LogLevel.Info);
        }

        internal void RequestColor(int n) { if (Valid) _nv.InvokeRPC(RpcColor, MagiaRuneColorRules.Clamp(n)); }

        /// <summary>
        /// The colour number is clamped on both the sending and the owner side, and written only
        /// when it changes.
        /// </summary>
        private void RPC_Color(long sender, int n)
        {
            if (_nv == null || !_nv.IsOwner()) return;
            if (AllowedSender(sender, "kolor") == 0L) return;
            n = MagiaRuneColorRules.Clamp(n);
            ZDO zd = _nv.GetZDO();
            if (zd.GetInt(ZColor, -1) != n) zd.Set(ZColor, n);
        }

        internal void RequestGuardKinds(int slot, int mask) {
            if (Valid) _nv.InvokeRPC(RpcKinds, Mathf.Clamp(slot, 0, PillarSockets.Count - 1), mask);
        }

        /// <summary>
        /// Changing guard kinds needs both the general access check and the guard-edit rule against
        /// the pillar's creator.
        /// </summary>
        private void RPC_Kinds(long sender, int slot, int mask)
        {
            if (_nv == null || !_nv.IsOwner()) return;
            long p = AllowedSender(sender, "strażnicy");
            if (p == 0L || !MagiaPillarGuards.CanEdit(MagiaPillarGuards.Creator(this), p))
            {
                MagiaLog.Throttled("slup.kinds", "Słup: zmiana strażników odrzucona (nie twórca, gracz " + p + ")", 10f, LogLevel.Info);
                return;
            }
            slot = Mathf.Clamp(slot, 0, PillarSockets.Count - 1);
            // Only the low five bits of the mask are stored.
            _nv.GetZDO().Set(K("mr_slup_typy", slot), mask & 31);
        }

        internal void RequestRemove(int slot) {
            // The slot is clamped before sending, and the owner clamps it again.
            if (Valid) { ZPackage pkg = new ZPackage(); pkg.Write(Mathf.Clamp(slot, 0, PillarSockets.Count - 1)); pkg.Write(NewOp());
                _nv.InvokeRPC(RpcRemove3, pkg); }
        }

        /// <summary>
        /// Live lookup of a store zone's content; 0 for other runes or a missing zone.
        /// </summary>
        private float OwnerStoreContent(int slot) {
            PillarRune pr = RuneInfoAt(slot); if (pr == null || !pr.Store) return 0f;
            GameObject go = FindZone(slot);
            return go != null ? Mathf.Max(0f, SafeRead(pr, go)) : 0f;
        }

        /// <summary>
        /// Replies only to the requester with the op id and amount. Sender 0 stands for this
        /// machine. A request that carried no op id (0) gets no reply.
        /// </summary>
        private void SendOpResult(long sender, string rpc, long op, float amount) {
            if (op == 0L || _nv == null || !_nv.IsValid()) return;
            ZPackage a = new ZPackage(); a.Write(op); a.Write(amount);
            try { _nv.InvokeRPC(sender == 0L ? ZNet.GetUID() : sender, rpc, a); }
            catch (Exception ex) { MagiaLog.Site("MagiaPillarPiece.SendOpResult", ex); }
        }

        /// <summary>
        /// Results are accepted only from this machine or from the peer that currently owns the
        /// pillar ZDO.
        /// </summary>
        private bool FromPillarOwner(long sender) {
            return sender == ZNet.GetUID() || (_nv != null && _nv.IsValid() && _nv.GetZDO().GetOwner() == sender);
        }

        /// <summary>
        /// Requester side of set and remove. It refunds the returned store content into the
        /// player's eitr, but only up to the free room below their cap; the part beyond the cap is
        /// not kept anywhere.
        /// </summary>
        private void RPC_Removed(long sender, ZPackage pkg) {
            try {
                if (pkg == null) return; long op = pkg.ReadLong(); float a = pkg.ReadSingle();
                if (!FromPillarOwner(sender)) return;
                // The op must still be pending, so a stray or repeated reply refunds nothing.
                if (!s_pendingOps.Remove(op)) return;
                Player lp = Player.m_localPlayer; if (lp == null || a <= 0.01f || !MagiaTx.Finite(a)) return;
                float room = Mathf.Max(0f, MagiaEnergy.Cap(lp) - MagiaEnergy.Peek(lp));
                float give = Mathf.Min(a, room);
                if (give > 0.01f) MagiaEnergy.RefundFor(lp, give, RefundKind.Pillar);
            } catch (Exception ex) { MagiaLog.Site("MagiaPillarPiece.RPC_Removed", ex); }
        }

        /// <summary>
        /// Requester side of a pour. The owner reports how much it accepted, and the rule turns the
        /// amount paid up front and the accepted amount into an excess that is refunded.
        /// </summary>
        private void RPC_PourAck(long sender, ZPackage pkg) {
            try {
                if (pkg == null) return; long op = pkg.ReadLong(); float a = pkg.ReadSingle();
                if (!FromPillarOwner(sender)) return;
                if (!s_pendingOps.TryGetValue(op, out float accepted)) return;
                s_pendingOps.Remove(op);
                float excess = MagiaPillarAccessRules.PourExcess(accepted, a);
                Player lp = Player.m_localPlayer;
                if (lp != null && excess > 0.01f) MagiaEnergy.RefundFor(lp, excess, RefundKind.Pillar);
            } catch (Exception ex) { MagiaLog.Site("MagiaPillarPiece.RPC_PourAck", ex); }
        }

        /// <summary>
        /// Owner side of a socket change. The level passes the pillar limit and the radius is
        /// clamped for rune, level and ceiling. When the same rune is already there, only size and
        /// summons change. Otherwise the insertion rules are checked, the old zone's pool is
        /// settled and the zone removed, the rune is inserted, the old store content is refunded,
        /// the radius is spread to zones and spawn timers are reset so the next tick spawns a fresh
        /// zone.
        /// </summary>
        private void RPC_Set(long sender, ZPackage pkg) {
            if (_nv == null || !_nv.IsOwner() || pkg == null) return;
            PillarSockets.UnpackSet(pkg, out int slot, out int we, out int lvl, out float rad, out int maxSum);
            // The op id is read only when bytes remain after the socket data. Otherwise it is 0
            // and no reply is sent.
            long op = pkg.GetPos() < pkg.Size() ? pkg.ReadLong() : 0L;
            long p = AllowedSender(sender, "osadzenie");
            if (p == 0L) { SendOpResult(sender, RpcRemoved, op, 0f); return; }
            float intended = rad;
            lvl = MagiaPillarLimit.Effective(lvl);
            PillarRune prT;
            // An unknown rune id returns without any reply.
            if (!PillarRune.All.TryGetValue((MagiaRuneId)we, out prT)) return;
            rad = prT.ClampRadius(lvl, rad, CeilMax);
            ZDO z = _nv.GetZDO();
            var store = new PillarSockets.ZdoStore(z);
            if (z.GetInt(K(ZRune, slot), -1) == we)
            {
                rad = prT.ClampRadius(Mathf.Clamp(z.GetInt(PillarSockets.Key(ZLevel, slot), lvl), 1, 4), intended, CeilMax);
                PillarSockets.Resize(store, slot, we, intended, maxSum);
                ApplySharedRadius();
                SendOpResult(sender, RpcRemoved, op, 0f);
                return;
            }
            // A refused insert is answered with 0, so the requester's pending op is closed.
            if (!PillarSockets.CanInsert(store, slot, we)) { SendOpResult(sender, RpcRemoved, op, 0f); return; }
            // The old store content is read before ReclaimZonePool and RemoveZone destroy the
            // zone.
            float oldStore = OwnerStoreContent(slot);
            ReclaimZonePool(slot);
            RemoveZone(slot);
            // A requested radius of 0 or less keeps the pillar's current shared radius.
            PillarSockets.Insert(store, slot, we, lvl, intended > 0f ? rad : PillarSockets.Shared(store), maxSum, p);
            SendOpResult(sender, RpcRemoved, op, MagiaPillarAccessRules.StoreRefund(true, oldStore));
            ApplySharedRadius();
            // Clearing the zone id, free start, gift and timers makes the next owner tick treat
            // the socket as new.
            z.Set(K(ZZone, slot), ZDOID.None); z.Set(K(ZFreeStart, slot), false); z.Set(K(ZGift, slot), 0f);
            _slots[slot].NextSpawnAt = 0f; _slots[slot].AuraTimer = 0f;
        }

        /// <summary>
        /// Writes socket 0's radius, clamped per rune and level, into every existing zone that has
        /// a radius key. Each zone is claimed first so the write comes from its owner.
        /// </summary>
        private void ApplySharedRadius() {
            float want = RadiusAt(0);
            for (int s = 0; s < PillarSockets.Count; s++) {
            PillarRune pr = RuneInfoAt(s);
            GameObject go = FindZone(s);
            if (pr == null || go == null || pr.ZRadiusKey == null) continue;
            ClaimZone(go);
            ZNetView nv = go.GetComponent<ZNetView>();
            if (nv != null && nv.IsValid()) nv.GetZDO().Set(pr.ZRadiusKey, pr.ClampRadius(LevelAt(s), want)); }
        }

        /// <summary>
        /// For own-pool runes only, settles the zone's remaining pool back into the pillar before
        /// the zone goes away. Reconcile combines the pillar pool, the zone value, the last mirror
        /// and the gift, bounded by Cap. Gift and mirror are reset so the next settlement does not
        /// count them again.
        /// </summary>
        private void ReclaimZonePool(int slot) {
            ZDO z = _nv.GetZDO();
            int id = z.GetInt(K(ZRune, slot), -1);
            PillarRune pr;
            if (id < 0 || !PillarRune.All.TryGetValue((MagiaRuneId)id, out pr) || pr.Timed || pr.Store || pr.IsAura) return;
            GameObject go = FindZone(slot);
            if (go == null) return;
            float gift = Mathf.Max(0f, z.GetFloat(K(ZGift, slot), 0f));
            z.Set(K(ZGift, slot), 0f);
            float mirror = z.GetFloat(K(ZMirror, slot), -1f);
            z.Set(K(ZMirror, slot), -1f);
            z.Set(ZPool, Reconcile(Mathf.Max(0f, z.GetFloat(ZPool, 0f)), SafeRead(pr, go), mirror, gift, Cap()));
        }

        /// <summary>
        /// The old remove packet carries no op id, so it gets no reply and no refund.
        /// </summary>
        private void RPC_Remove(long sender, int slot) { OwnerRemove(sender, slot, 0L); }
        private void RPC_Remove3(long sender, ZPackage pkg) {
            if (pkg == null) return; int slot; long op;
            try { slot = pkg.ReadInt(); op = pkg.ReadLong(); } catch (Exception ex) { MagiaLog.Site("MagiaPillarPiece.RPC_Remove3.packet", ex); return; }
            OwnerRemove(sender, slot, op); }

        /// <summary>
        /// Owner side of removing a socket's rune. After the access check it settles and removes
        /// the zone, clears the socket and its zone id, and replies with the store content to
        /// refund, or 0 when the socket was empty.
        /// </summary>
        private void OwnerRemove(long sender, int slot, long op) {
            if (_nv == null || !_nv.IsOwner()) return;
            long p = AllowedSender(sender, "zdjęcie runy");
            if (p == 0L) { SendOpResult(sender, RpcRemoved, op, 0f); return; }
            slot = Mathf.Clamp(slot, 0, PillarSockets.Count - 1);
            ZDO z = _nv.GetZDO();
            bool hadRune = z.GetInt(PillarSockets.Key(ZRune, slot), -1) >= 0;
            // Store content must be read before RemoveZone destroys the zone.
            float store = hadRune ? OwnerStoreContent(slot) : 0f;
            ReclaimZonePool(slot);
            RemoveZone(slot);
            PillarSockets.Remove(new PillarSockets.ZdoStore(z), slot);
            z.Set(PillarSockets.Key(ZZone, slot), ZDOID.None);
            SendOpResult(sender, RpcRemoved, op, MagiaPillarAccessRules.StoreRefund(hadRune, store));
        }

        /// <summary>
        /// Owner side of a pour. Bad slots, non-positive, NaN or infinite amounts and unresolved
        /// senders are answered with 0 accepted. Otherwise the accepted amount from OwnerPour is
        /// returned.
        /// </summary>
        private void RPC_Pour(long sender, ZPackage pkg) {
            if (_nv == null || !_nv.IsOwner() || pkg == null) return;
            int slot; float amount; long op = 0L;
            try { slot = pkg.ReadInt(); amount = pkg.ReadSingle(); if (pkg.GetPos() < pkg.Size()) op = pkg.ReadLong(); }
            catch (Exception ex) { MagiaLog.Site("MagiaPillarPiece.RPC_Pour.packet", ex); return; }
            if (slot < 0 || slot >= PillarSockets.Count || !(amount > 0f) || !MagiaTx.Finite(amount)) { SendOpResult(sender, RpcPourAck, op, 0f); return; }
            if (KnownSender(sender) == 0L) { SendOpResult(sender, RpcPourAck, op, 0f); return; }
            float accepted = OwnerPour(slot, amount);
            SendOpResult(sender, RpcPourAck, op, accepted);
        }

        /// <summary>
        /// Store runes take the amount into their zone up to the level cap, and a missing zone
        /// accepts nothing. Otherwise the shared pool rises up to Cap(). Example: pool 580, Cap
        /// 600, amount 50 gives pool 600 and 20 reported as accepted.
        /// </summary>
        private float OwnerPour(int slot, float amount) {
            ZDO z = _nv.GetZDO();
            MagiaPourFx.OwnerNote(z, transform, amount);
            int id = z.GetInt(K(ZRune, slot), -1);
            PillarRune pr;
            if (id >= 0 && PillarRune.All.TryGetValue((MagiaRuneId)id, out pr) && pr.Store)
            {
                GameObject go = FindZone(slot);
                float accepted = 0f;
                if (go != null)
                {
                    ClaimZone(go);
                    try {
                        float old = pr.Read(go);
                        float nv = Mathf.Min(pr.Cap(LevelAt(slot)), old + amount);
                        pr.Write(go, nv);
                        accepted = Mathf.Max(0f, nv - old);
                    }
                    catch (Exception ex) { MagiaLog.Site("MagiaPillarPiece.RPC_Pour#1", ex); }
                }
                return accepted;
            }
            float beforePool = Mathf.Max(0f, z.GetFloat(ZPool, 0f));
            float newPool = Mathf.Max(0f, Mathf.Min(Cap(), beforePool + amount));
            z.Set(ZPool, newPool);
            float kick = Time.time + 1.5f;
            // Suspended sockets have their next spawn delayed to at least 1.5 s from now.
            for (int i = 0; i < PillarSockets.Count; i++) if (z.GetBool(K(ZSusp, i), false) && _slots[i].NextSpawnAt < kick) _slots[i].NextSpawnAt = kick;
            return Mathf.Max(0f, newPool - beforePool);
        }

        /// <summary>
        /// Nearest loaded giving pillar with a Gebo socket whose pool, plus credit in supply mode,
        /// is at least 0.05, and whose radius covers the point horizontally. dist returns that
        /// distance, or float.MaxValue when there is none.
        /// </summary>
        internal static MagiaPillarPiece GeboGiverCovering(Vector3 at, out float dist) {
            MagiaPillarPiece best = null; dist = float.MaxValue;
            foreach (MagiaPillarPiece sl in All) {
                if (sl == null || !sl.Valid || sl.GeboTaker) continue;
                if (sl.Pool + (MagiaGeboSupply.On ? sl.Credit : 0f) < 0.05f) continue;
                int slot = sl.GeboSlot(); if (slot < 0) continue;
                PillarRune pr = sl.RuneInfoAt(slot); if (pr == null) continue;
                float radius = pr.ClampRadius(sl.LevelAt(slot), sl.RadiusAt(slot));
                Vector3 d = at - sl.transform.position; d.y = 0f;
                float m = d.magnitude;
                if (m > radius || m >= dist) continue;
                dist = m; best = sl;
            }
            return best;
        }

        /// <summary>
        /// The owner applies the draw directly with sender 0; any other machine sends it to the ZDO
        /// owner.
        /// </summary>
        internal void RequestDraw(float amount) {
            if (!Valid || amount <= 0f) return;
            if (_nv.IsOwner()) { RPC_Draw(0L, amount); return; }
            _nv.InvokeRPC(_nv.GetZDO().GetOwner(), RpcDraw, amount);
        }

        private bool SupplyLimited { get { return MagiaGeboSupply.On && GeboSlot() >= 0 && !GeboTaker; } }

        /// <summary>
        /// Without supply mode or a Gebo socket, the draw rules decide. In supply mode a taker
        /// grants nothing and a giver grants from the metered budget.
        /// </summary>
        private float SupplyGrant(float want, float pool) {
            if (!MagiaGeboSupply.On || GeboSlot() < 0) return PillarDrawRules.Grant(want, pool);
            return GeboTaker ? 0f : _supply.Take(Time.timeAsDouble, want, pool);
        }

        /// <summary>
        /// In supply mode, on a machine with a player, credit is the amount delivered for this
        /// pillar; otherwise it is the local _credit.
        /// </summary>
        internal float Credit {
            get {
                if (MagiaGeboSupply.On && Player.m_localPlayer != null && Valid) return MagiaSupplyDelivery.Credit(_nv.GetZDO().m_uid);
                return _credit;
            }
        }

        /// <summary>
        /// Takes up to want energy for local use and returns what was actually taken, possibly 0.
        /// Delivered credit is used first in supply mode. The owner then takes directly from the
        /// pool through SupplyGrant. Other machines spend local credit and ask the owner for more,
        /// at most every 0.25 s, when the rules call for it.
        /// </summary>
        internal float TakeReal(float want) {
            if (!Valid || !(want > 0f) || !MagiaTx.Finite(want)) return 0f;
            // In supply mode only a giving pillar with a Gebo socket can be drawn from.
            if (MagiaGeboSupply.On) {
                if (GeboTaker || GeboSlot() < 0) return 0f;
            }
            if (MagiaGeboSupply.On && Player.m_localPlayer != null) {
                _credit = Credit;
                if (_credit > 0f) { float g = Mathf.Min(want, _credit); MagiaSupplyDelivery.SetCredit(_nv.GetZDO().m_uid, _credit - g); _credit -= g; return g; }
            }
            if (_nv.IsOwner()) { ZDO z = _nv.GetZDO(); float p = z.GetFloat(ZPool, 0f), g = SupplyGrant(want, p); if (g > 0f) z.Set(ZPool, p - g); return g; }
            float got = PillarDrawRules.Take(want, _credit); _credit -= got;
            _usedAt = Time.time;
            if (PillarDrawRules.ShouldAsk(_credit, want, Time.time, _askAt))
            { _askAt = Time.time + 0.25f; try { _nv.InvokeRPC(_nv.GetZDO().GetOwner(), RpcAsk, PillarDrawRules.AskAmount(want)); } catch (Exception ex) { MagiaLog.Site("MagiaPillarPiece.TakeReal", ex); } }
            return got;
        }

        /// <summary>
        /// Owner side of a credit request. In supply mode, for a known player, at most one delivery
        /// of kind 3 may be pending, and the grant leaves the pool only once it has been queued.
        /// Otherwise the grant leaves the pool, is recorded as outstanding for the peer and is sent
        /// back to it.
        /// </summary>
        private void RPC_Ask(long sender, float want) {
            if (_nv == null || !_nv.IsOwner() || !(want > 0f) || !MagiaTx.Finite(want)) return;
            ZDO z = _nv.GetZDO();
            if (MagiaGeboSupply.On) {
                long pid = MagiaSupplyDelivery.PlayerIdForPeer(sender);
                if (pid != 0L) {
                    if (MagiaSupplyDelivery.Pending(_nv, pid, 3)) return;
                    float g = SupplyGrant(want, z.GetFloat(ZPool, 0f));
                    if (g > 0f && MagiaSupplyDelivery.Queue(_nv, pid, 3, g)) z.Set(ZPool, z.GetFloat(ZPool, 0f) - g);
                    return;
                }
            }
            // Remote peers that cannot be resolved to a player are ignored.
            if (sender != ZNet.GetUID() && KnownSender(sender) == 0L) return;
            float pool = z.GetFloat(ZPool, 0f);
            float gLegacy = SupplyGrant(want, pool);
            if (gLegacy <= 0f) return;
            z.Set(ZPool, pool - gLegacy);
            NoteOutstanding(sender, gLegacy);
            _nv.InvokeRPC(sender, RpcGrant, gLegacy);
        }

        /// <summary>
        /// Credit is accepted only outside supply mode or on a machine without a player, and only
        /// from the current owner with a positive, finite amount.
        /// </summary>
        private void RPC_Grant(long sender, float real) {
            if (!MagiaGeboSupply.On || Player.m_localPlayer == null) {
                if (Valid && sender == _nv.GetZDO().GetOwner() && real > 0f && MagiaTx.Finite(real)) _credit += real;
            }
        }

        /// <summary>
        /// Gives unused credit back to the owner once the return rule says it has been idle long
        /// enough. Local credit is zeroed before the request is sent.
        /// </summary>
        internal void CreditTick()
        {
            if (MagiaGeboSupply.On && Player.m_localPlayer != null) return;
            if (!PillarDrawRules.ShouldReturn(_credit, Time.time, _usedAt) || !Valid) return;
            float give = _credit; _credit = 0f;
            RequestReturn(give);
        }

        internal void RequestReturn(float amount)
        {
            if (!Valid || amount <= 0f) return;
            if (_nv.IsOwner()) { RPC_Return(0L, amount); return; }
            _nv.InvokeRPC(_nv.GetZDO().GetOwner(), RpcReturn, amount);
        }

        /// <summary>
        /// Grants to this machine are not tracked, and the total per peer is capped at 1000.
        /// </summary>
        private void NoteOutstanding(long sender, float amount) {
            if (sender == 0L || sender == ZNet.GetUID() || !(amount > 0f)) return;
            if (_outstanding.Count > 64) _outstanding.Clear();
            _outstanding.TryGetValue(sender, out float old);
            _outstanding[sender] = Mathf.Min(old + amount, 1000f);
        }

        /// <summary>
        /// Returns from remote peers are limited by what the peer is known to hold: its outstanding
        /// grants, or, in supply mode for a resolved player, at least the amount returned. The pool
        /// then rises, capped at 1000.
        /// </summary>
        private void RPC_Return(long sender, float amount)
        {
            if (_nv == null || !_nv.IsOwner() || amount <= 0f || !MagiaTx.Finite(amount)) return;
            if (sender != 0L && sender != ZNet.GetUID())
            {
                _outstanding.TryGetValue(sender, out float o);
                if (MagiaGeboSupply.On && KnownSender(sender) != 0L) o = Mathf.Max(o, amount);
                float allow = MagiaPillarAccessRules.ReturnAllowed(amount, o);
                if (allow <= 0f)
                { MagiaLog.Throttled("slup.return", "Słup (0.40.818): zwrot " + amount.ToString("0.#") + " od gracza bez kredytu – pominięty", 10f, LogLevel.Warning); return; }
                // Whatever is accepted is taken off the peer's outstanding balance.
                _outstanding[sender] = o - allow;
                amount = allow;
            }
            ZDO z = _nv.GetZDO();
            z.Set(ZPool, Mathf.Min(1000f, z.GetFloat(ZPool, 0f) + amount));
        }

        /// <summary>
        /// Takes the amount from a giving pillar's pool, floored at 0, for a resolved sender only.
        /// </summary>
        private void RPC_Draw(long sender, float amount)
        {
            if (_nv == null || !_nv.IsOwner() || amount <= 0f || !MagiaTx.Finite(amount)) return;
            if (KnownSender(sender) == 0L || GeboSlot() < 0 || GeboTaker) return;
            ZDO z = _nv.GetZDO(); z.Set(ZPool, Mathf.Max(0f, z.GetFloat(ZPool, 0f) - amount));
        }

        /// <summary>
        /// On destruction, totals what the pillar still holds: pool, store contents and own-pool
        /// zone balances. It removes the zones, converts the total through the teardown rule and,
        /// when the result is over 0.5 and the pillar id is known, sends it to the nearest player.
        /// </summary>
        private void OnPieceDestroyed() {
            try {
                ZDO z = (_nv != null && _nv.IsValid()) ? _nv.GetZDO() : null;
                MagiaPillarRefundRules.Tally t = new MagiaPillarRefundRules.Tally(Pool);
                float cap = Cap();
                for (int s = 0; s < PillarSockets.Count; s++)
                {
                    PillarRune pr = RuneInfoAt(s);
                    if (pr != null)
                    {
                        GameObject go = FindZone(s);
                        if (go != null && z != null)
                        {
                            if (pr.Store) t.Store(SafeRead(pr, go));
                            else if (OwnPool(pr)) t.OwnPool(SafeRead(pr, go), z.GetFloat(K(ZMirror, s), -1f), Mathf.Max(0f, z.GetFloat(K(ZGift, s), 0f)), cap);
                        }
                        RemoveZone(s);
                    }
                }
                float give = MagiaEnergyTeardown.Give(t.Total);
                // When the ZDO is gone, the id cached in NoteSeenPillar is used.
                ZDOID id = z != null ? z.m_uid : _pillarId;
                if (!id.IsNone() && give > 0.5f) SendTeardownRefund(id, transform.position, give);
            }
            catch (Exception ex) { MagiaLog.Site("MagiaPillarPiece.OnPieceDestroyed#1", ex); }
        }

        internal void TakeOut(Player p, int slot) {
            if (RuneAt(slot) < 0 || p == null) return;
            RequestRemove(slot);
            try { MagiaSoftTone.Play(MagiaSoftTone.Voice.Gebo, transform.position + Vector3.up, false, 0.6f); }
            catch (Exception ex) { MagiaLog.Site("MagiaPillarPiece.TakeOut#1", ex); }
            p.Message(MessageHud.MessageType.Center, "Runa zdjęta z pola " + (slot == 0 ? "górnego" : "dolnego") + " słupa", 0, null, false);
        }

        /// <summary>
        /// Free space for pouring into a socket: the store zone's room below its level cap, or Cap
        /// minus pool for other runes. A store whose zone is not loaded has no room.
        /// </summary>
        private float RoomFor(int slot) {
            PillarRune pr = RuneInfoAt(slot);
            if (pr != null && pr.Store) {
                GameObject go = ZoneObjectAt(slot);
                return go != null ? Mathf.Max(0f, pr.Cap(LevelAt(slot)) - SafeRead(pr, go)) : 0f;
            }
            return Mathf.Max(0f, Cap() - Energy());
        }

        /// <summary>
        /// Sends the gathered pour. Without flow the player pays now, up to their current eitr, and
        /// that amount is stored with the op so a partial acknowledgement refunds the rest. With
        /// flow nothing is paid here and 0 is stored. Amounts under 0.05 are dropped unsent, and
        /// the next automatic flush is 0.25 s later.
        /// </summary>
        private void FlushPour(Player p) {
            _pourSendAt = Time.time + 0.25f;
            if (_pourAcc < 0.05f || p == null) { _pourAcc = 0f; return; }
            float amount = MagiaEnergy.FlowOn ? _pourAcc : Mathf.Min(_pourAcc, MagiaEnergy.Peek(p));
            _pourAcc = 0f;
            if (amount <= 0f) return;
            if (!MagiaEnergy.FlowOn) MagiaEnergy.Pay(p, amount, EnergyUse.Pour);
            int rune = RuneAt(_pourSlot);
            try {
                if (!MagiaEnergy.FlowOn) MagiaRuneStats.AddEitr((MagiaRuneId)(rune < 0 ? 21 : (byte)rune), amount);
            } catch (Exception ex) { MagiaLog.Site("MagiaPillarPiece.FlushPour#1", ex); }
            ZPackage pkg = new ZPackage();
            pkg.Write(_pourSlot);
            pkg.Write(amount);
            long op = NewOp();
            s_pendingOps[op] = MagiaEnergy.FlowOn ? 0f : amount;
            pkg.Write(op);
            _nv.InvokeRPC(RpcPour, pkg);
        }

        /// <summary>
        /// Pool cap is 1000 while a Gebo socket is present and 600 otherwise.
        /// </summary>
        internal float Cap() { return CapFor(GeboSlot() >= 0); }

        internal static float CapFor(bool gebo) { return gebo ? 1000f : 600f; }

        /// <summary>
        /// First socket holding rune id 21, or -1.
        /// </summary>
        internal int GeboSlot() {
            for (int s = 0; s < PillarSockets.Count; s++) if (RuneAt(s) == 21) return s;
            return -1;
        }

        internal bool GeboTaker {
            get { ZDO z = Z; return z != null && z.GetBool(ZGeboTake, false); }
        }

        internal int ColorNo {
            get { ZDO z = Z; return z == null ? 0 : MagiaRuneColorRules.Clamp(z.GetInt(ZColor, 0)); }
        }

        internal bool ColorSet {
            get { ZDO z = Z; return z != null && z.GetInt(ZColor, -1) >= 0; }
        }

        /// <summary>
        /// Mode number written into a Gebo zone: 2 for taker, 1 for giver.
        /// </summary>
        internal static int PillarModeFor(bool taker) { return taker ? 2 : 1; }

        /// <summary>
        /// Null when the id is none or the zone object is not loaded on this machine.
        /// </summary>
        private GameObject FindZone(int slot) {
            if (_nv == null || !_nv.IsValid() || ZNetScene.instance == null) return null;
            ZDOID id = _nv.GetZDO().GetZDOID(K(ZZone, slot));
            if (id.IsNone()) return null;
            return ZNetScene.instance.FindInstance(id);
        }

        /// <summary>
        /// Gone means no zone id, or a zone that is neither loaded here nor known to the ZDO
        /// manager. A zone that exists as a ZDO but is not loaded counts as present, so the owner
        /// does not spawn a second one.
        /// </summary>
        private bool ZoneGone(int slot) {
            ZDOID id = _nv.GetZDO().GetZDOID(K(ZZone, slot));
            if (id.IsNone()) return true;
            if (ZNetScene.instance != null && ZNetScene.instance.FindInstance(id) != null) return false;
            return ZDOMan.instance == null || ZDOMan.instance.GetZDO(id) == null;
        }

        private static void ClaimZone(GameObject go) {
            ZNetView nv = go != null ? go.GetComponent<ZNetView>() : null;
            if (nv != null && nv.IsValid() && !nv.IsOwner()) nv.ClaimOwnership();
        }

        /// <summary>
        /// Ownership is claimed first, so this machine performs the networked destroy.
        /// </summary>
        private void RemoveZone(int slot) {
            GameObject go = FindZone(slot);
            if (go == null || ZNetScene.instance == null) return;
            ClaimZone(go);
            try { ZNetScene.instance.Destroy(go); } catch (Exception ex) { MagiaLog.Site("MagiaPillarPiece.RemoveZone#1", ex); }
        }

        /// <summary>
        /// Spawns the rune's zone prefab either at the niche at socket height or at the pillar base
        /// raised by the rune's glyph height. It tags the zone as belonging to a pillar,
        /// initialises it with level, player and clamped radius, and records its id in the pillar
        /// ZDO. An object without a valid networked view is destroyed and null returned.
        /// </summary>
        private GameObject SpawnZone(int slot, PillarRune pr, int level, float startPool, long pid) {
            if (ZNetScene.instance == null) return null;
            GameObject prefab = ZNetScene.instance.GetPrefab(pr.Prefab);
            if (prefab == null) return null;
            float gh = 0f;
            try { gh = pr.GlyphHeight != null ? pr.GlyphHeight() : 0f; } catch (Exception ex) { MagiaLog.Site("MagiaPillarPiece.SpawnZone#1", ex); }
            Vector3 at = pr.OrbAtNiche
                ? transform.TransformPoint(new Vector3(MagiaPillar.NicheOffset.x, SlotHeight(slot), MagiaPillar.NicheOffset.z))
                : transform.position + Vector3.up * gh;
            GameObject go = Instantiate(prefab, at, Quaternion.identity);
            ZNetView nv = go.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid() || nv.GetZDO() == null) { Destroy(go); return null; }
            ZDO zz = nv.GetZDO();
            // SweepOrphans uses this tag to recognise pillar circles.
            zz.Set("magia_slup", true);
            MagiaSurfaceCircle.ReleasePillar(go);
            pr.Init(zz, level, pid, pr.ClampRadius(level, RadiusAt(slot)));
            CircleLifetime.EnsureBorn(zz, true);
            // Store zones start empty; other zones get the starting pool passed in.
            if (pr.Write != null && !pr.Store) {
                try { pr.Write(go, startPool); } catch (Exception ex) { MagiaLog.Site("MagiaPillarPiece.SpawnZone#2", ex); }
            }
            _nv.GetZDO().Set(K(ZZone, slot), zz.m_uid);
            return go;
        }

        /// <summary>
        /// Wraps the owner tick in pool diagnostics; the finally block closes the diagnostic even
        /// when the tick throws.
        /// </summary>
        private void OwnerTick() {
            DiagBegin879();
            try { OwnerTickInner(); } finally { DiagEnd879(); }
        }

        /// <summary>
        /// The first diagnosed tick records the starting pool. Later ticks blame any change since
        /// the last tick end on pours and returns (a rise) or on requests handled between ticks (a
        /// fall).
        /// </summary>
        private void DiagBegin879() {
            if (!MagiaPoolDiag.On || _nv == null || !_nv.IsValid()) return;
            float pool = Mathf.Max(0f, _nv.GetZDO().GetFloat(ZPool, 0f));
            MagiaPoolDiag.PillarAcc acc = MagiaPoolDiag.For(MagiaPoolDiag.KeyZdo(_nv.GetZDO()));
            if (acc.Start < 0f) { acc.Start = pool; acc.Since = Time.time; return; }
            if (_diagTickEnd >= 0f && Mathf.Abs(pool - _diagTickEnd) > 0.001f)
                MagiaPoolDiagRules.Add(acc.Reasons, pool > _diagTickEnd ? "dolewka / zwrot" : "poza taktem (prośby graczy, RPC)", pool - _diagTickEnd);
        }

        /// <summary>
        /// Collects what the zones and the pillar spent this tick. After 60 s it writes a summary,
        /// with the change per second, to the log and the hover text when the pool moved by at
        /// least 0.5 or reasons were recorded. It then starts a new period.
        /// </summary>
        private void DiagEnd879() {
            if (!MagiaPoolDiag.On || _nv == null || !_nv.IsValid()) return;
            try {
                ZDO z = _nv.GetZDO();
                float pool = Mathf.Max(0f, z.GetFloat(ZPool, 0f));
                _diagTickEnd = pool;
                MagiaPoolDiag.PillarAcc acc = MagiaPoolDiag.For(MagiaPoolDiag.KeyZdo(z));
                for (int s = 0; s < PillarSockets.Count; s++) {
                    GameObject go = FindZone(s);
                    if (go == null) continue;
                    ZNetView nv = go.GetComponent<ZNetView>();
                    MagiaPoolDiag.TakeCircle(nv != null && nv.IsValid() ? nv.GetZDO() : null, go.transform.position, acc.Circles);
                }
                MagiaPoolDiag.TakeCircle(z, transform.position, acc.Circles);
                if (Time.time - acc.Since < 60f) return;
                float span = Time.time - acc.Since;
                if (Mathf.Abs(pool - acc.Start) >= 0.5f || acc.Reasons.Count > 0) {
                    string reasons = MagiaPoolDiagRules.Format(acc.Reasons, 8);
                    string circles = MagiaPoolDiagRules.Format(acc.Circles, 8);
                    string runes = "";
                    for (int s = 0; s < PillarSockets.Count; s++) {
                        PillarRune pr = RuneInfoAt(s);
                        if (pr != null) runes = runes + (runes.Length > 0 ? "+" : "") + pr.Id.ToString();
                    }
                    acc.LastText = MagiaLang.L("Ostatnia minuta: pula ", "Last minute: pool ") + acc.Start.ToString("0") + " → " + pool.ToString("0")
                        + (reasons.Length > 0 ? "\n" + reasons : "")
                        + (circles.Length > 0 ? "\n" + MagiaLang.L("kręgi: ", "circles: ") + circles : "");
                    MagiaPoolDiag.Lines879++;
                    MagiaRunicznaPlugin.Log?.LogInfo("Słup (0.40.879) " + runes + " w " + transform.position.ToString("F0") + ": pula "
                        + acc.Start.ToString("0.0") + " -> " + pool.ToString("0.0") + " w " + span.ToString("0") + " s ("
                        + ((pool - acc.Start) / Mathf.Max(1f, span)).ToString("+0.00;-0.00") + "/s); słup: "
                        + (reasons.Length > 0 ? reasons : "bez zmian") + "; kręgi wydały: " + (circles.Length > 0 ? circles : "nic"));
                }
                else acc.LastText = null;
                acc.Reasons.Clear();
                acc.Circles.Clear();
                acc.Start = pool;
                acc.Since = Time.time;
            } catch (Exception ex) { MagiaLog.Site("MagiaPillarPiece.DiagEnd879", ex); }
        }

        /// <summary>
        /// Ticks the sockets in two passes: aura and timed runes first, then the others. Upkeep is
        /// taken from the pool before own-pool zones reconcile and spawn. Flight payment, Gebo
        /// feeding, the pool mirrors and the bind state follow.
        /// </summary>
        private void OwnerTickInner() {
            for (int pass = 0; pass < 2; pass++)
                for (int s = 0; s < PillarSockets.Count; s++)
                    if (PaysFirst(RuneInfoAt(s)) == (pass == 0)) OwnerTickSlot(_slots[s]);
            try { FlightOwnerTick(0.5f); } catch (Exception ex) { MagiaLog.Site("MagiaPillarPiece.FlightOwnerTick", ex); }
            FeedAround();
            WriteMirrors();
            PillarSockets.UpdateBind(new PillarSockets.ZdoStore(_nv.GetZDO()));
        }

        /// <summary>
        /// True for non-store runes that take upkeep from the pool each tick: auras and timed
        /// runes.
        /// </summary>
        internal static bool PaysFirst(PillarRune pr) {
            return pr != null && !pr.Store && (pr.IsAura || pr.Timed);
        }

        /// <summary>
        /// True for runes whose zone keeps its own pool copy, which the pillar mirrors and
        /// reconciles.
        /// </summary>
        internal static bool OwnPool(PillarRune pr) {
            return pr != null && !pr.Store && !pr.Timed && !pr.IsAura;
        }

        internal static float Reconcile(float pool, float have, float mirror, float gift, float cap) {
            return MagiaPillarRefundRules.Reconcile(pool, have, mirror, gift, cap);
        }

        /// <summary>
        /// Clamps the pool to Cap and, for a giving Gebo pillar with pool above 0.01, feeds nearby
        /// targets within the rune's radius. What was fed is then taken from the pool.
        /// </summary>
        private void FeedAround() {
            ZDO z = _nv.GetZDO();
            float pool = Mathf.Max(0f, z.GetFloat(ZPool, 0f));
            float cap = Cap();
            if (pool > cap) {
                MagiaPoolDiag.Pillar(MagiaPoolDiag.KeyZdo(Z), "przycięcie do pojemności", cap - pool);
                pool = cap;
                z.Set(ZPool, pool);
            }
            int gs = GeboSlot();
            if (gs < 0 || GeboTaker || pool <= 0.01f) return;
            PillarRune pr = RuneInfoAt(gs);
            if (pr == null) return;
            float radius = pr.ClampRadius(LevelAt(gs), RadiusAt(gs));
            // In supply mode the budget comes from the metered grant; otherwise the whole pool may
            // be fed.
            float budget = SupplyLimited ? SupplyGrant(float.MaxValue, pool) : pool;
            float fed = 0f;
            if (SupplyLimited) {
                // The turn counter is masked to stay non-negative after overflow. It picks the
                // order of the four feeders, so each kind takes its turn at being served first,
                // and turn / 4 is passed as the round number.
                int turn = _supplyTurn++ & int.MaxValue;
                for (int k = 0; k < 4 && fed < budget; k++) {
                    try {
                        switch (MagiaSupplyOrder.Index(turn, k, 4)) {
                            case 0: fed += RuneOfGebo.GeboFeed.PillarFeedFair(transform.position, radius, budget - fed, 0.5f, turn / 4); break;
                            case 1: fed += RuneOfGebo.GeboFeed.PillarAmulets(transform.position, radius, budget - fed, 0.5f, turn / 4); break;
                            case 2: fed += MagiaAmuletCharge.PillarWorn(transform.position, radius, budget - fed, 0.5f, _nv, turn / 4); break;
                            case 3: fed += RuneOfGebo.GeboFeed.PillarStations(transform.position, radius, budget - fed, 0.5f, turn / 4); break;
                        }
                    } catch (Exception ex) { MagiaLog.Site("Pillar.FeedFair", ex); }
                }
            }
            else {
                // Without supply mode, the feeders run in a fixed order, each with what the
                // previous ones left.
                try { fed = RuneOfGebo.GeboFeed.PillarFeed(transform.position, radius, budget, 0.5f); }
                catch (Exception ex) { MagiaLog.Site("MagiaPillarPiece.FeedAround", ex); }
                try { fed += RuneOfGebo.GeboFeed.PillarAmulets(transform.position, radius, budget - fed, 0.5f, 0); }
                catch (Exception ex) { MagiaLog.Site("MagiaPillarPiece.FeedAround#2", ex); }
                try { fed += MagiaAmuletCharge.PillarWorn(transform.position, radius, budget - fed, 0.5f, _nv, 0); }
                catch (Exception ex) { MagiaLog.Site("MagiaPillarPiece.FeedAround#3", ex); }
                try { fed += RuneOfGebo.GeboFeed.PillarStations(transform.position, radius, budget - fed, 0.5f, 0); }
                catch (Exception ex) { MagiaLog.Site("MagiaPillarPiece.FeedAround#4", ex); }
            }
            // The part of the budget the feeders did not use goes back to the supply meter.
            if (SupplyLimited) _supply.ReturnUnused(Mathf.Max(0f, budget - fed));
            if (fed > 0f) {
                z.Set(ZPool, Mathf.Max(0f, pool - fed));
                MagiaPoolDiag.Pillar(MagiaPoolDiag.KeyZdo(Z), "Gebo zasila okolicę", -fed);
            }
        }

        /// <summary>
        /// Pushes the current pool into every own-pool zone this machine owns and records what the
        /// zone then holds as its mirror. Reconcile on the next tick reads spending as the drop
        /// from that mirror. Gebo zones also get their form, mode and colour kept in step with the
        /// pillar.
        /// </summary>
        private void WriteMirrors() {
            ZDO z = _nv.GetZDO();
            float pool = Mathf.Max(0f, z.GetFloat(ZPool, 0f));
            for (int s = 0; s < PillarSockets.Count; s++) {
                PillarRune pr = RuneInfoAt(s);
                if (!OwnPool(pr)) continue;
                GameObject go = FindZone(s);
                if (go == null) continue;
                try {
                    ZNetView nv = go.GetComponent<ZNetView>();
                    if (nv == null || !nv.IsOwner()) continue;
                    if (pr.Id == MagiaRuneId.Gebo && nv.GetZDO().GetInt("gebo_form", 0) != 0) nv.GetZDO().Set("gebo_form", 0);
                    if (pr.Id == MagiaRuneId.Gebo) {
                        int mode = PillarModeFor(GeboTaker);
                        if (nv.GetZDO().GetInt("gebo_slup_tryb", 0) != mode) nv.GetZDO().Set("gebo_slup_tryb", mode);
                    }
                    if (pr.Id == MagiaRuneId.Gebo && ColorSet && nv.GetZDO().GetInt("gebo_kolor", -1) != ColorNo) nv.GetZDO().Set("gebo_kolor", ColorNo);
                    // Zones are written only when they differ from the pool by more than 0.01.
                    if (Mathf.Abs(SafeRead(pr, go) - pool) > 0.01f) pr.Write(go, pool);
                    z.Set(K(ZMirror, s), SafeRead(pr, go));
                } catch (Exception ex) { MagiaLog.Site("MagiaPillarPiece.WriteMirrors", ex); }
            }
        }

        /// <summary>
        /// Bills one socket. Empty sockets clear their suspended flag. Stores keep their zone
        /// present and at the base. Auras run their own tick. Timed runes pay upkeep while acting
        /// and respawn when pool is back. Own-pool runes reconcile with their zone or spawn it. The
        /// resulting pool, suspended flag and a throttled log line are written last.
        /// </summary>
        private void OwnerTickSlot(Slot sl) {
            int s = sl.I;
            ZDO z = _nv.GetZDO();
            int id = z.GetInt(K(ZRune, s), -1);
            PillarRune pr;
            if (id < 0 || !PillarRune.All.TryGetValue((MagiaRuneId)id, out pr)) {
                if (z.GetBool(K(ZSusp, s), false)) z.Set(K(ZSusp, s), false);
                return;
            }
            // One-time level adjustment per socket. When only the first flag is set, the level
            // rises by one up to 4, or to the level the local player chose in the panel when they
            // placed this rune. A changed level removes the zone so it respawns at the new level,
            // and both flags are then set.
            if (z.GetInt(K(ZLevelFull, s), 0) == 0) {
                if (z.GetInt(K(ZLevelLowered, s), 0) != 0) {
                    int was = Mathf.Clamp(z.GetInt(K(ZLevel, s), 1), 1, 4);
                    int want = Mathf.Min(4, was + 1);
                    try {
                        Player lp = Player.m_localPlayer;
                        if (lp != null && z.GetLong(K(ZPid, s), 0L) == lp.GetPlayerID()) {
                            int chosen = MagiaPillarPanel.LevelFor(pr.Id);
                            if (chosen >= 1) want = chosen;
                        }
                    } catch (Exception ex) { MagiaLog.Site("MagiaPillarPiece.OwnerTickSlot#1", ex); }
                    want = MagiaPillarLimit.Effective(want);
                    if (want != was) {
                        z.Set(K(ZLevel, s), want);
                        if (FindZone(s) != null) { ReclaimZonePool(s); RemoveZone(s); }
                    }
                }
                z.Set(K(ZLevelLowered, s), 1);
                z.Set(K(ZLevelFull, s), 1);
            }
            int lvl = Mathf.Clamp(z.GetInt(K(ZLevel, s), 1), 1, 4);
            float pool = Mathf.Max(0f, z.GetFloat(ZPool, 0f));
            GameObject go = FindZone(s);
            // A zone that is not loaded but still exists does not count as gone, so no duplicate
            // is spawned.
            bool gone = go == null && ZoneGone(s);
            if (pr.Store) {
                if (gone) {
                    // A store zone that is gone although an id is recorded is treated as
                    // destroyed: the rune leaves the socket rather than respawning.
                    if (!z.GetZDOID(K(ZZone, s)).IsNone()) {
                        PillarSockets.Remove(new PillarSockets.ZdoStore(z), s);
                        z.Set(K(ZZone, s), ZDOID.None);
                        return;
                    }
                    SpawnZone(s, pr, lvl, 0f, z.GetLong(K(ZPid, s), 0L));
                }
                else if (go != null) {
                    ClaimZone(go);
                    // A store zone more than 0.3 m above the pillar base is moved back to it when
                    // this machine owns it.
                    if (go.transform.position.y - transform.position.y > 0.3f) {
                        ZNetView znv = go.GetComponent<ZNetView>();
                        if (znv != null && znv.IsOwner()) {
                            go.transform.position = transform.position;
                            znv.GetZDO().SetPosition(transform.position);
                        }
                    }
                }
                if (z.GetBool(K(ZSusp, s), false)) z.Set(K(ZSusp, s), false);
                return;
            }
            // A ground zone more than 0.3 m above its expected height is settled, removed and
            // marked gone, so this tick may spawn it again at the right place.
            if (go != null && !pr.Store && !pr.OrbAtNiche && !pr.IsAura) {
                float gh = 0f;
                try { gh = pr.GlyphHeight != null ? pr.GlyphHeight() : 0f; } catch (Exception ex) { MagiaLog.Site("MagiaPillarPiece.OwnerTickSlot#2", ex); }
                if (go.transform.position.y - (transform.position.y + gh) > 0.3f) {
                    ReclaimZonePool(s);
                    pool = Mathf.Max(0f, z.GetFloat(ZPool, 0f));
                    RemoveZone(s);
                    z.Set(K(ZZone, s), ZDOID.None);
                    go = null;
                    gone = true;
                    sl.NextSpawnAt = 0f;
                }
            }
            // Matches the 0.5 s owner tick interval.
            float dt = 0.5f;
            float radius = pr.ClampRadius(lvl, RadiusAt(s));
            bool susp;
            if (pr.IsAura) {
                if (go != null) RemoveZone(s);
                // The aura tick spends from pool directly; a false result marks the socket
                // suspended.
                susp = !MagiaPillarAura.OwnerTick(this, pr, lvl, radius, MaxSummonsAt(s), ref pool, dt, ref sl.AuraTimer, s);
            }
            else if (pr.Timed) {
                // Example: upkeep 2 per second and pool 10 take 1 per tick while the zone is
                // acting. At pool 0 the zone is removed and a respawn waits at least 3 s and until
                // pool is 1 or more.
                if (go != null) {
                    ClaimZone(go);
                    bool acting = true;
                    try { acting = MagiaActing.Pillar(pr.Id, go.transform.position, radius); }
                    catch (Exception ex) { MagiaLog.Site("MagiaPillarPiece.Acting", ex); }
                    if (acting) pool = Mathf.Max(0f, pool - pr.UpkeepFor(lvl, radius) * dt);
                    ZNetView znv = go.GetComponent<ZNetView>();
                    if (pool <= 0.001f) { RemoveZone(s); go = null; sl.NextSpawnAt = Time.time + 3f; }
                    else if (znv != null && znv.IsOwner()) pr.Refresh(znv.GetZDO());
                }
                else if (gone && pool >= 1f && Time.time >= sl.NextSpawnAt) {
                    sl.NextSpawnAt = Time.time + 3f;
                    go = SpawnZone(s, pr, lvl, 0f, 0L);
                }
                susp = pool <= 0.001f;
            }
            else if (go != null) {
                // The zone's spending since the last mirror is taken from the pool, and any gift
                // is added, before a new mirror is recorded.
                ClaimZone(go);
                float have = SafeRead(pr, go);
                float gift = z.GetFloat(K(ZGift, s), 0f);
                pool = Reconcile(pool, have, z.GetFloat(K(ZMirror, s), -1f), gift, Cap());
                if (gift > 0f) z.Set(K(ZGift, s), 0f);
                z.Set(K(ZMirror, s), have);
                susp = pool <= 0.01f;
            }
            else {
                // Spawning needs the limit rule on pool and a 3 s gap since the last try. The new
                // zone's start value becomes its mirror.
                if (gone && MagiaLimits.PillarSpawn(pool) && Time.time >= sl.NextSpawnAt) {
                    sl.NextSpawnAt = Time.time + 3f;
                    z.Set(K(ZFreeStart, s), false);
                    GameObject spawned = SpawnZone(s, pr, lvl, pool, 0L);
                    if (spawned != null) z.Set(K(ZMirror, s), SafeRead(pr, spawned));
                }
                susp = MagiaLimits.PillarSusp(pool);
            }
            // The pool is written back even when unchanged; the diagnostic records the change for
            // this socket.
            float before = Mathf.Max(0f, z.GetFloat(ZPool, 0f));
            z.Set(ZPool, Mathf.Max(0f, pool));
            MagiaPoolDiag.Pillar(MagiaPoolDiag.KeyZdo(Z), PillarSockets.NameCap(s) + " " + pr.Id.ToString()
                + (pr.IsAura ? " (aura)" : pr.Timed ? " (utrzymanie)" : " (krąg)"), Mathf.Max(0f, pool) - before);
            if (z.GetBool(K(ZSusp, s), false) != susp) z.Set(K(ZSusp, s), susp);
            // The log line is written only when the rule allows it for this pillar and socket,
            // keyed by a signature of rune, pool, suspension and zone presence.
            string sig = MagiaPillarLogRules.Signature(pr.Id.ToString(), pool, susp, go != null);
            if (MagiaPillarLogRules.ShouldLog(GetInstanceID() * 8 + s, sig, Time.time)) {
                sl.BillLogAt = Time.time + 30f;
                MagiaRunicznaPlugin.Log?.LogInfo("Słup runiczny, pula: " + PillarSockets.NameCap(s) + " " + MagiaBookAccess.DisplayName(pr.Id)
                    + (pr.IsAura ? " (aura)" : pr.Timed ? " (krąg czasowy)" : " (krąg z własną pulą " + (go != null ? SafeRead(pr, go).ToString("0.0") : "-") + ")")
                    + ", krąg " + (go != null ? "jest" : "brak") + ", wspólna pula " + before.ToString("0.0") + " -> " + pool.ToString("0.0")
                    + ", utrzymanie " + pr.UpkeepFor(lvl, radius).ToString("0.00") + "/s, zawieszona " + susp.ToString() + ", właściciel słupa: ja");
            }
        }

        /// <summary>
        /// Adds the networked views of components within r horizontally of the point, skipping any
        /// already in the list.
        /// </summary>
        private static void AddNear<T>(List<T> list, Vector3 at, float r, List<ZNetView> into) where T : Component {
            for (int i = 0; i < list.Count; i++) {
                T c = list[i];
                if (c == null) continue;
                Vector3 d = c.transform.position - at; d.y = 0f;
                if (d.sqrMagnitude > r * r) continue;
                ZNetView nv = c.GetComponent<ZNetView>();
                if (nv != null && !into.Contains(nv)) into.Add(nv);
            }
        }

        /// <summary>
        /// Gathers the zones of every circle kind within r horizontally into one list.
        /// </summary>
        internal static void ModCirclesNear(Vector3 at, float r, List<ZNetView> into) {
            AddNear(RuneOfKenaz.FireZone.s_all, at, r, into);
            AddNear(RuneOfTiwaz.SealZone.s_all, at, r, into);
            AddNear(RuneOfHealing.HealZone.s_all, at, r, into);
            AddNear(RuneOfJeran.GrowthZone.s_all, at, r, into);
            AddNear(RuneOfFehu.WorkZone.s_all, at, r, into);
            AddNear(RuneOfCalming.CalmCircle.s_all, at, r, into);
            AddNear(RuneOfShelter.ShelterZone.s_all, at, r, into);
            AddNear(RuneOfLight.RuneLight.s_all, at, r, into);
            AddNear(RuneOfLaguz.LaguzZone.All, at, r, into);
            AddNear(RuneOfIngwaz.IngwazZone.All, at, r, into);
            AddNear(RuneOfDagaz.DagazZone.All, at, r, into);
            AddNear(RuneOfGebo.GeboZone.All, at, r, into);
        }

        /// <summary>
        /// Number of zone lists ModCirclesNear scans.
        /// </summary>
        internal static int ModCircleKinds { get { return 12; } }

        /// <summary>
        /// Looks for pillar-tagged circles within 1.5 m that no loaded pillar still tracks. The
        /// pillar's owner claims and destroys them. Other machines only hide their renderers,
        /// leaving the networked object to its owner.
        /// </summary>
        private void SweepOrphans() {
            s_near.Clear();
            ModCirclesNear(transform.position, 1.5f, s_near);
            List<ZNetView> orphans = null;
            foreach (ZNetView nv in s_near) {
                if (nv == null || nv == _nv || !nv.IsValid()) continue;
                ZDO z = nv.GetZDO();
                if (z != null && z.GetBool("magia_slup", false) && MagiaPillarOrphanRules.IsOrphan(true, LivePillarsTracking(nv.gameObject))) {
                    if (orphans == null) orphans = new List<ZNetView>();
                    orphans.Add(nv);
                }
            }
            if (orphans == null) return;
            foreach (ZNetView nv in orphans) {
                if (_nv.IsOwner()) {
                    if (!nv.IsOwner()) nv.ClaimOwnership();
                    try { ZNetScene.instance.Destroy(nv.gameObject); OrphansRemoved++; }
                    catch (Exception ex) { MagiaLog.Site("MagiaPillarPiece.SweepOrphans#1", ex); }
                    continue;
                }
                foreach (Renderer r in nv.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
                OrphansHidden++;
            }
        }

        /// <summary>
        /// Number of loaded, placed pillars with at least one socket that tracks this circle,
        /// counting each pillar once.
        /// </summary>
        internal static int LivePillarsTracking(GameObject circle) {
            if (circle == null) return 0;
            int n = 0;
            for (int i = 0; i < All.Count; i++) {
                MagiaPillarPiece p = All[i];
                if (p == null || !p.Placed) continue;
                for (int s = 0; s < PillarSockets.Count; s++)
                    if (MagiaPillarOrphanRules.SlotTracks(p.FindZone(s) == circle, p.RuneAt(s) >= 0, p.SuspendedAt(s))) { n++; break; }
            }
            return n;
        }

        internal static bool IsOrphan(bool pillarAnchoredNear, bool trackedByLiveField) {
            return pillarAnchoredNear && !trackedByLiveField;
        }

        /// <summary>
        /// MagiaShipPin on this object, looked up once and then cached.
        /// </summary>
        internal MagiaShipPin Pin {
            get {
                if (_shipPin == null) _shipPin = GetComponent<MagiaShipPin>();
                return _shipPin;
            }
        }

        internal bool ShipVerified {
            get { MagiaShipPin pin = Pin; return pin != null && pin.Verified; }
        }

        /// <summary>
        /// Ship the pillar is pinned to. A verified pin's bound ship comes first; otherwise the
        /// ship ids stored in the pillar ZDO are used. Returns false when neither names a ship.
        /// </summary>
        internal bool ShipKey(out long user, out long id) {
            user = 0L; id = 0L;
            ZDO z = Z;
            if (z == null) return false;
            MagiaShipPin pin = Pin;
            if (pin != null && pin.Verified && ShipPinRules.IsPinned(pin.BoundShipUser, pin.BoundShipId)) {
                user = pin.BoundShipUser; id = pin.BoundShipId;
                return true;
            }
            user = z.GetLong("mr_ps_u", 0L);
            id = z.GetLong("mr_ps_i", 0L);
            return ShipPinRules.IsPinned(user, id);
        }

        /// <summary>
        /// True when any loaded, placed pillar owns a circle at that position by the ship pin
        /// rules.
        /// </summary>
        internal static bool AnyPlacedOwnerOf(Vector3 circle) {
            foreach (MagiaPillarPiece p in All)
                if (p != null && p.Placed && ShipPinRules.PillarOwnsCircle(p.transform.position, circle)) return true;
            return false;
        }

        internal void RemoveAllZonesNow() {
            for (int s = 0; s < PillarSockets.Count; s++)
                try { RemoveZone(s); } catch (Exception ex) { MagiaLog.Site("MagiaPillarPiece.RemoveAllZonesNow", ex); }
        }

        internal bool OnShip {
            get { long user, id; return ShipKey(out user, out id); }
        }

        /// <summary>
        /// Ordering key from the pin time and ZDO id. Without a ZDO the time is long.MaxValue.
        /// </summary>
        internal MagiaPillarShipRules.Key ShipOrderKey() {
            ZDO z = Z;
            if (z == null) return new MagiaPillarShipRules.Key(long.MaxValue, 0L, 0L);
            return new MagiaPillarShipRules.Key(z.GetLong("mr_ps_t", 0L), z.m_uid.UserID, z.m_uid.ID);
        }

        /// <summary>
        /// The pillar transform while it rides a verified, rigid ship deck, so rings follow the
        /// deck; otherwise null.
        /// </summary>
        private Transform DeckAnchor() {
            MagiaShipPin pin = Pin;
            if (pin == null || !ShipJitter.UseDeck(pin.Verified, pin.DeckRigid)) return null;
            return transform;
        }

        /// <summary>
        /// Samples visual jitter once per frame on a rigid deck. It records how far the pillar
        /// moved in ship space, in millimetres, and how far rings and ripples lag their centre.
        /// When a report is due it logs counter deltas since the last one, but only while the
        /// pillar is near.
        /// </summary>
        internal void ShipFxFrame(MagiaShipPin pin, Transform ship) {
            if (ship == null || pin == null || !pin.DeckRigid) { _fxLastKnown = false; return; }
            if (Time.frameCount == _fxFrame) return;
            _fxFrame = Time.frameCount;
            float now = Time.unscaledTime;
            if (!_fx.Started) {
                _fx.Begin(now);
                _fxPrevReproj = Reprojects();
                _fxPrevLifts = _liftOps;
                _fxPrevPoseSets = pin.PoseSets;
                _fxPrevApart = pin.ApartRuns;
            }
            Vector3 local = ship.InverseTransformPoint(transform.position);
            // The first sample after a gap only sets the reference position, so it adds no jump.
            if (_fxLastKnown) _fx.Jump((local - _fxLastLocal).magnitude * 1000f);
            _fxLastLocal = local;
            _fxLastKnown = true;
            Vector3 center = transform.position;
            float lag = _hoverBorder.CenterLag(center);
            for (int i = 0; i < _slots.Length; i++) {
                Slot sl = _slots[i];
                if (sl != null) lag = Mathf.Max(lag, Mathf.Max(sl.Border.CenterLag(center), sl.Ripples.CenterLag(center)));
            }
            _fx.Lag(lag);
            _fx.Frame();
            if (!_fx.Due(now)) return;
            int rp = Reprojects();
            _fx.Reprojects(rp - _fxPrevReproj); _fxPrevReproj = rp;
            _fx.Lifts(_liftOps - _fxPrevLifts); _fxPrevLifts = _liftOps;
            _fx.PoseSets(pin.PoseSets - _fxPrevPoseSets); _fxPrevPoseSets = pin.PoseSets;
            _fx.Apart(pin.ApartRuns - _fxPrevApart); _fxPrevApart = pin.ApartRuns;
            string line = _fx.Flush(now, IsOwnerHere);
            if (!_far) MagiaRunicznaPlugin.Log?.LogInfo(line);
        }

        /// <summary>
        /// Total ring reprojections and ripple resamples across the hover border and all slots.
        /// </summary>
        private int Reprojects() {
            int n = _hoverBorder.Reprojects;
            for (int i = 0; i < _slots.Length; i++)
                if (_slots[i] != null) n += _slots[i].Border.Reprojects + _slots[i].Ripples.Resamples;
            return n;
        }

        /// <summary>
        /// World point expressed in the root's frame from its position and rotation only, so the
        /// root's scale is not applied.
        /// </summary>
        private static Vector3 LiftLocal(Transform root, Vector3 world) {
            Vector3 p = root.position;
            Quaternion r = root.rotation;
            ShipJitter.LocalOf(new Pose7(p.x, p.y, p.z, r.x, r.y, r.z, r.w), world.x, world.y, world.z, out float x, out float y, out float z);
            return new Vector3(x, y, z);
        }

        /// <summary>
        /// Tolerance comparison of two zone-local positions, as defined by ShipJitter.
        /// </summary>
        private static bool LiftSame(Vector3 a, Vector3 b) {
            return ShipJitter.SameLocal(a.x, a.y, a.z, b.x, b.y, b.z);
        }

        /// <summary>
        /// Self-check of the lift bookkeeping. A child keeps the same local pose after its root
        /// moves and turns, and a real 0.5 m rise is detected as different. Returns true only if
        /// both hold, and destroys its test objects either way.
        /// </summary>
        internal static bool LiftCompareSmoke() {
            Transform root = new GameObject("MR_SmokeLiftRoot").transform;
            Transform child = new GameObject("MR_SmokeLiftChild").transform;
            try {
                root.SetPositionAndRotation(new Vector3(1234.5f, 30f, -987.6f), Quaternion.Euler(0f, 33f, 0f));
                child.SetParent(root, false);
                child.localPosition = new Vector3(0.4f, 1.7f, -0.2f);
                Vector3 before = LiftLocal(root, child.position);
                root.SetPositionAndRotation(new Vector3(1240.1f, 30.4f, -980.2f), Quaternion.Euler(1.5f, 71f, -2f));
                bool follows = LiftSame(LiftLocal(root, child.position), before);
                child.position += Vector3.up * 0.5f;
                bool moved = !LiftSame(LiftLocal(root, child.position), before);
                return follows & moved;
            } finally {
                DestroyImmediate(child.gameObject);
                DestroyImmediate(root.gameObject);
            }
        }
    }
}
