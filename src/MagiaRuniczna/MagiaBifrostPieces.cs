/*
 * Runs the network side of a bifrost jump between ring pieces. A client picks a destination ring
 * or a map point, pays essence where a price applies, and asks with a fresh nonce. Each write to a
 * ring's ZDO is then either made directly, when this peer may write it, or routed to the owner and
 * queued as an OwnerWait. ApplyOwner turns a mode number into ZDO key changes: holds, heart
 * mounting, opening and closing bridges, charge use and selection. TickOwners works through the
 * queued waits: it resends when the owner changes, fails a wait past its deadline, or takes
 * ownership and writes itself, then sends the mode's reply. Nonces link these steps, since holds,
 * done lists, far-failure memory and the paid-reply set are all keyed on them.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace MagiaRuniczna
{
    public partial class MagiaBifrostPiece : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// Extra value chosen with the last map-point request. It counts only while _extraNonce205
        /// equals _nonce; see Extra205.
        /// </summary>
        private int _extra205;

        /// <summary>
        /// Nonce that the extra value belongs to. Zero means there is no extra value, and Select
        /// zeroes it together with _extra205.
        /// </summary>
        private long _extraNonce205;

        internal const string RpcClose937 = "MR_PrzejscieZgas937";

        internal const string RpcPay937 = "MR_PrzejscieZwrot937";

        private const string KLedger937 = "mr_bf_ess937";

        internal const int Close937Early = 1;

        internal const int Close937Unused = 2;

        internal const int Close937QEarly = 3;

        internal const int Close937Far = 4;

        internal const int Pay937Reject = 0;

        internal const int Pay937Ring = 1;

        internal const int Pay937Q = 3;

        internal const int Pay939Deliver = 4;

        internal const int Pay939Ack = 5;

        internal const int Reject937Refused = 1;

        internal const int Reject937Busy = 2;

        internal const int Reject937Gone = 3;

        internal const int Reject937Bridge = 4;

        public const string PrefabName = "MagiaRuniczna_Bifrost";

        /// <summary>
        /// ZDO flag for a mounted heart. ApplyOwner mode 4 writes it as 1 through the same literal
        /// string.
        /// </summary>
        private const string KHeart = "mr_bf_serce";

        /// <summary>
        /// Jump charge count on the ring ZDO. ApplyOwner mode 4 resets it to the mount value, also
        /// through the literal string.
        /// </summary>
        private const string KCharges = "mr_bf_skoki";

        private const string KChargesMigratedV2 = "mr_bf_skoki_v2";

        /// <summary>
        /// Ready flag of a bridge end. Mode 19 clears it, and mode 3 accepts an end that is already
        /// ready with the same bridge nonce.
        /// </summary>
        private const string KReady = "mr_bf_gotowy";

        private const string KUntil = "mr_bf_do";

        private const string KTarget = "mr_bf_cel";

        /// <summary>
        /// Bridge nonce stored on a ring end. Modes 3, 16 and 19 compare it with the request nonce.
        /// </summary>
        private const string KBridge = "mr_bf_most";

        private ZNetView _view;

        private GameObject _rainbow;

        private Mesh[] _glow;

        private Vector3[] _waveV;

        private Color[] _waveC;

        private float _glowRadius;

        private bool _inside;

        private bool _waitLeave;

        private long _bridge;

        /// <summary>
        /// Nonce of the current local request. Select and SelectPoint replace it with FreshNonce
        /// before each ask, which makes earlier extra and prepaid values stale.
        /// </summary>
        private long _nonce;

        private bool _mounting;

        /// <summary>
        /// Essence the client already paid for the current point request; it is passed on to
        /// AskServerPoint.
        /// </summary>
        private int _prepaidEssence;

        /// <summary>
        /// Part of the point price that the client payment did not cover when only some of it was
        /// paid. It is zero when nothing or everything was paid.
        /// </summary>
        private int _splitPed;

        private float _prepaidAt;

        /// <summary>
        /// Nonce that the prepaid essence belongs to; zero when nothing was paid.
        /// </summary>
        private long _prepaidNonce;

        private long _went;

        private float _hole;

        internal static float s_hole;

        private static float s_glowRadius;

        private static GameObject s_root;

        private static Sprite s_icon;

        private static bool s_synced;

        private static bool s_hooked;

        private float _askEnter;

        private float _said;

        private long _saidNonce;

        private float _enterSent;

        private bool _pendJump;

        private int _pendAttempts;

        private float _pendFirstTry;

        private bool _deathRefunded;

        private bool _pendCharge;

        private Vector3 _pendAt;

        private float _pendAtTime;

        private bool _travelActive;

        private MagiaBifrostTravelRules.Phase _travelPhase;

        private float _travelPhaseAt;

        private bool _travelConsume;

        private bool _travelUsedReply;

        private bool _travelBindDone;

        private bool _travelPillarDone;

        private bool _travelTeleportCalled;

        private Vector3 _travelFrom;

        private bool _travelEnteredCenter;

        private bool _travelPaidEssence;

        private int _travelPaidAmount;

        private bool _travelIsReturn;

        private float _openWaitStartedAt;

        private Vector3 _windowOrigin;

        private Vector3 _windowDest;

        private bool _windowOpenLocal;

        private float _reEntryLockUntil;

        private static float s_reEntryLockUntil;

        private static Vector3 s_returnMarker;

        private static Vector3 s_returnOrigin;

        private static float s_windowUntil;

        private static bool s_windowLive;

        private static GameObject s_returnMarkerGo;

        private const string KFx = "mr_bf_fx";

        private const string KFxUntil = "mr_bf_fx_do";

        private const string KOpenUntil = "mr_bf_otwarte_do";

        private const string KWinOx = "mr_bf_wo_x";

        private const string KWinOy = "mr_bf_wo_y";

        private const string KWinOz = "mr_bf_wo_z";

        private const string KWinDx = "mr_bf_wd_x";

        private const string KWinDy = "mr_bf_wd_y";

        private const string KWinDz = "mr_bf_wd_z";

        private const string KWinPaid = "mr_bf_okno";

        private const string KWinId = "mr_bf_okno_id";

        private const string KWinClosed = "mr_bf_okno_zamk";

        private long _settleNonce;

        internal static bool BlockEnter;

        private static float s_grace;

        private static bool s_graceOn;

        /// <summary>
        /// Done list on the ZDO. ApplyOwner appends nonces with a tag letter ('e', 'h', 'f', 'c')
        /// through MagiaTxRules.DoneAdd with a limit argument of 12. Mode 21 reads it back to skip
        /// a repeated charge use.
        /// </summary>
        private const string KDone = "mr_bf_zrobione";

        /// <summary>
        /// Hold nonce on a ZDO. The default branch of ApplyOwner sets it, and mode 14 and a heart
        /// mount clear it. HoldLive requires it to match the request nonce.
        /// </summary>
        private const string KHold = "mr_bf_rezerwa";

        /// <summary>
        /// Deadline of a hold in network seconds. A new hold sets it to now plus 20, and mode 15
        /// only ever raises it.
        /// </summary>
        private const string KHoldUntil = "mr_bf_rezerwa_do";

        private const string KPaid = "mr_bf_zaplac";

        /// <summary>
        /// Payer of a pending wait on the ZDO. Mode 18 clears it, together with its deadline, only
        /// when the payer matches.
        /// </summary>
        private const string KWait = "mr_bf_czeka";

        private const string KWaitUntil = "mr_bf_czeka_do";

        private const string KBridgeUser = "mr_bf_most_u";

        private const string KBridgeId = "mr_bf_most_i";

        /// <summary>
        /// Nonce of the last heart mount. Mode 4 returns early when it already equals the request,
        /// so a resent mount does not reset the charges again.
        /// </summary>
        private const string KHeartNonce = "mr_bf_serce_nr";

        private bool _viewRpc;

        private Light _glowLight937;

        private GameObject _glowLightFor937;

        private const string RpcSrv = "MR_BifrostSerwer";

        /// <summary>
        /// Routed RPC name that AskOwner and Resend use to send owner-write packages.
        /// </summary>
        private const string RpcOwn = "MR_BifrostWlasciciel";

        private const string RpcSrvReply = "MR_BifrostSerwerOdp";

        private const string KBook = "mr_bf_ksiega";

        private const string KAmount = "mr_bf_kwota";

        private const string KPayer = "mr_bf_platnik";

        /// <summary>
        /// Selection keys that name the chosen ZDO by user part and id part. ApplyOwner mode 5 sets
        /// them, mode 12 clears them, and ReleasePay reads them on the heart to find the pedestal.
        /// </summary>
        internal const string KSelUser = "mr_bf_cel_u";
        internal const string KSelId = "mr_bf_cel_i";
        /// <summary>
        /// Peer that verdicts go to, stored with a new hold. TickOwners uses the far end's value as
        /// the target of a refusal for a failed bridge.
        /// </summary>
        internal const string KReplyTo = "mr_bf_nadawca";
        private static ZRoutedRpc s_srv;

        private const float HoldStaleAfterSec = 8f;

        /// <summary>
        /// Same 20 second hold window that ApplyOwner writes as a literal.
        /// </summary>
        private const float HoldWindowSec = 20f;

        private static long s_seq;

        private static float s_bookAt;

        private long _ownWinId;

        private static bool s_winTravel;

        private static bool s_winWaitLeave;

        private static bool s_winTeleported;

        private static Vector3 s_winFrom;

        private static Vector3 s_winTo;

        private static MagiaBifrostTravelRules.Phase s_winPhase;

        private static float s_winPhaseAt;

        private static float s_winTravelStartedAt;

        private static float s_winLastTryAt;

        private static bool s_winWaitSaid;

        private static long s_windowId;

        private static long s_windowClosedId;

        private static bool s_windowFinished;

        private static long s_travelWinId;

        private static bool s_travel;

        private static bool s_snap;

        private static int s_snapLeft;

        private static Vector3 s_land;

        private static float s_guardUntil;

        private static bool s_guardSaid;

        private static float s_blockAt;

        private static Arr939 s_arr939;

        private int _seenFx;

        internal static string MaterialSource880;
        private static ZNet s_seen;
        private static float s_pulse;
        private static float s_scan;
        private static int s_scanIndex;
        private static List<ZDO> s_scanBuf;

        private static System.Reflection.MethodInfo s_wardOn;

        private static System.Reflection.MethodInfo s_wardPerm;

        private static bool s_wardLooked;
        internal const string RpcEss936 = "MR_PrzejscieEsencja936";

        internal const string RpcEss936Reply = "MR_PrzejscieEsencja936Odp";

        internal const string RpcEss936Bump = "MR_PrzejscieEsencja936Czas";

        internal const int Ess936Ring = 1;

        internal const int Ess936Far = 2;

        internal const int Ess936Q = 3;

        private static ZRoutedRpc s_ess936Route;

        /// <summary>Czy nonce dalekiego końca jest na lokalnej liście odrzuceń? Wygasłe wpisy są usuwane.</summary>
        private static bool FarBlocked(long nonce)
        {
            // Without a network instance now is 0, so entries expire only when their Until is not
            // above 0. Walking from the end lets expired entries be removed in place. The walk
            // stops at the first live match, so entries below it are only pruned on a later call.
            float now = ZNet.instance != null ? (float)ZNet.instance.GetTimeSeconds() : 0f;
            for (int i = FarFails.Count - 1; i >= 0; i--)
                if (now >= FarFails[i].Until) FarFails.RemoveAt(i);
                else if (FarFails[i].Nonce == nonce) return true;
            return false;
        }

        /// <summary>
        /// Records a failed far end for a nonce until the given time, and ignores nonce zero. An
        /// existing entry is only extended, never shortened: with Until 50, a call with 40 keeps 50
        /// and a call with 70 stores 70.
        /// </summary>
        private static void RememberFar(long nonce, float until)
        {
            if (nonce == 0L) return;
            for (int i = 0; i < FarFails.Count; i++)
                if (FarFails[i].Nonce == nonce)
                {
                    FarFail f = FarFails[i];
                    if (until > f.Until) f.Until = until;
                    FarFails[i] = f;
                    return;
                }
            FarFails.Add(new FarFail { Nonce = nonce, Until = until });
        }

        private static void ClearFar()
        {
            FarFails.Clear();
        }

        /// <summary>
        /// True when a queued owner wait already exists for the same ZDO, mode and nonce.
        /// TickOwners uses it so that a mode 19 close for a far end is queued only once.
        /// </summary>
        private static bool AlreadyAsked(ZDOID id, int mode, long nonce)
        {
            for (int i = 0; i < Waits.Count; i++)
                if (Waits[i].Id == id && Waits[i].Mode == mode && Waits[i].Nonce == nonce) return true;
            return false;
        }

        /// <summary>
        /// Direct writes are allowed exactly when ServerOwn holds for the ZDO. AskOwner and
        /// TickOwners branch on this to choose between writing locally and routing the write to the
        /// owner.
        /// </summary>
        private static bool CanWrite(ZDO z) => ServerOwn(z);
        /// <summary>
        /// Asks for a ring-to-ring jump toward the ZDO named by user and id. If this ring has no
        /// charge, it shows the message, ends map choosing and sends nothing. Otherwise it starts a
        /// new nonce, clears any extra value so that Extra205 reads 0, and asks the server with
        /// mode 5.
        /// </summary>
        internal void Select(long user, long id)
        {
            ZDO z = Zdo();
            if (z != null && !MagiaBifrostPedestalPiece.HasChargeForRing(z))
            {
                string noChargePop = MagiaBifrostAuthRules.JumpWithoutChargeMessage(MagiaBifrostBoot.HeartChargesMax());
                if (Player.m_localPlayer != null) Player.m_localPlayer.Message(MessageHud.MessageType.Center, noChargePop, 0, null);
                MagiaRunicznaPlugin.Log?.LogInfo(
                    "Bifrost.Diag Select blocked — no charge (no hold)");
                MagiaBifrostMapView.EndChoose(false);
                return;
            }

            _nonce = FreshNonce();
            _extra205 = 0;
            _extraNonce205 = 0L;
            AskServer(5, _nonce, user, id);
        }
        /// <summary>
        /// Returns the stored extra value only for the request it was chosen with. After Select the
        /// nonce pair is zero, so this gives 0. After SelectPoint it gives the chosen extra until
        /// _nonce changes.
        /// </summary>
        private int Extra205() { return _extraNonce205 == 0L || _extraNonce205 != _nonce ? 0 : _extra205; }
        /// <summary>
        /// Asks for a jump to a map point. The checks run in this order: a charge on this ring,
        /// then fog unless the point is the start marker, then payment. Each failure messages the
        /// player, ends choosing and returns before any nonce is made.
        /// </summary>
        internal void SelectPoint(float x, float z)
        {
            ZDO zz = Zdo();
            Player lp = Player.m_localPlayer;
            if (zz != null && !MagiaBifrostPedestalPiece.HasChargeForRing(zz))
            {
                string noChargePop = MagiaBifrostAuthRules.JumpWithoutChargeMessage(MagiaBifrostBoot.HeartChargesMax());
                if (lp != null) lp.Message(MessageHud.MessageType.Center, noChargePop, 0, null);
                MagiaRunicznaPlugin.Log?.LogInfo(
                    "Bifrost.Diag SelectPoint blocked — no charge (no hold)");
                MagiaBifrostMapView.EndChoose(false);
                return;
            }

            bool start = MagiaBifrostMapView.IsStart205(x, z);
            if (!start)
            {
                bool expl, scout;
                if (!MagiaBifrostScoutReveal.ExploredOrScouted(new Vector3(x, 0f, z), out expl, out scout))
                {
                    if (lp != null) lp.Message(MessageHud.MessageType.Center, "Cel w niewidocznej mgle — najpierw odkryj mapę.", 0, null);
                    MagiaRunicznaPlugin.Log?.LogInfo(
                        "Bifrost.Diag SelectPoint blocked — fog (explored=" + expl + " scouted=" + scout + "), nic nie pobrano");
                    MagiaBifrostMapView.EndChoose(false);
                    return;
                }
            }

            // The price origin falls back from the ring ZDO to the player position, and then to
            // the world origin.
            Vector3 origin = zz != null ? zz.GetPosition() : lp != null ? lp.transform.position : Vector3.zero;
            int extra = MagiaBifrostMapView.Extra205();
            int essence = MagiaBifrost4205Rules.Price(
                MagiaBifrostBoot.PointEssenceCostXZ(origin.x, origin.z, x, z, false), extra);
            int paid = 0;
            // Payment happens before the ask. Example: with a price of 10 and a client payment of
            // 6, _splitPed is 4; paying 0 or 10 leaves it at 0.
            if (essence > 0 && !ClientPayEssence(lp, zz, essence, out paid, out string payError))
            {
                if (lp != null) lp.Message(MessageHud.MessageType.Center, payError, 0, null);
                MagiaRunicznaPlugin.Log?.LogInfo(
                    "Bifrost.Diag SelectPoint blocked — " + payError);
                MagiaBifrostMapView.EndChoose(false);
                return;
            }
            _prepaidEssence = paid;
            _splitPed = paid > 0 && paid < essence ? essence - paid : 0;
            _prepaidAt = paid > 0 ? Time.time : 0f;
            // The nonce is created after payment, so the prepaid and extra values below are tied
            // to this request. _prepaidNonce stays 0 when nothing was paid.
            _nonce = FreshNonce();
            _prepaidNonce = paid > 0 ? _nonce : 0L;
            _extra205 = extra;
            _extraNonce205 = _nonce;
            MagiaRunicznaPlugin.Log?.LogInfo(
                "Bifrost.Diag SelectPoint ask nonce=" + _nonce + " xz=" + x + "," + z +
                " prepaid=" + paid + " chargeForRing=" + MagiaBifrostPedestalPiece.HasChargeForRing(zz) +
                " ringHeart=" + (zz != null ? zz.GetInt(KHeart) : 0) + " ringCharges=" + (zz != null ? zz.GetInt(KCharges) : 0) + " extra=" + extra + " start=" + start);
            AskServerPoint(20, _nonce, x, z, paid, extra);
        }
        internal ZDO NetZdo()
        {
            return Zdo();
        }

        /// <summary>
        /// Finds a live bifrost piece by the parts of its ZDO id. The cached Live list is tried
        /// first. On a miss the whole scene is scanned, and the hit is added to Live so the next
        /// lookup is quick. Returns null when no piece matches or when the scene scan throws.
        /// </summary>
        internal static MagiaBifrostPiece FindUid(long user, long id)
        {
            for (int i = 0; i < Live.Count; i++)
            {
                MagiaBifrostPiece p = Live[i];
                ZDO z = p != null ? p.Zdo() : null;
                if (z != null && z.m_uid.UserID == user && (long)z.m_uid.ID == id) return p;
            }
            try
            {
                MagiaBifrostPiece[] all = UnityEngine.Object.FindObjectsOfType<MagiaBifrostPiece>();
                if (all == null) return null;
                for (int i = 0; i < all.Length; i++)
                {
                    MagiaBifrostPiece p = all[i];
                    ZDO z = p != null ? p.Zdo() : null;
                    if (z == null || z.m_uid.UserID != user || (long)z.m_uid.ID != id) continue;
                    if (p != null && !Live.Contains(p)) Live.Add(p);
                    return p;
                }
            }
            catch (Exception ex)
            {
                MagiaLog.Site("Bifrost.FindUid.Scene", ex);
            }
            return null;
        }

        /// <summary>
        /// Performs an owner write for one mode on a ring ZDO. If this peer may write, it applies
        /// the change at once. For modes 11, 1 and 5 it then sends the matching release or reply
        /// straight away, without queueing a wait. Otherwise it routes the write to the current
        /// owner and queues an OwnerWait for TickOwners.
        /// </summary>
        private static void AskOwner(ZDO z, long replyTo, int mode, long nonce = 0L, float until = 0f,
            long payer = 0L, long extraUser = 0L, long extraId = 0L)
        {
            if (z == null || ZNet.instance == null) return;
            if (CanWrite(z))
            {
                ApplyOwner(z, mode, nonce, until, payer, extraUser, extraId, replyTo);
                // The wait built here is only handed to the release call, and it records this
                // peer's own session as the receiver.
                if (mode == 11) ReleaseHeart(z, MakeWait(z.m_uid, replyTo, mode, nonce, until, payer, extraUser, extraId, ZDOMan.GetSessionID()));
                else if (mode == 1) ReleasePay(z, MakeWait(z.m_uid, replyTo, mode, nonce, until, payer, extraUser, extraId, ZDOMan.GetSessionID()));
                else if (mode == 5)
                    ServerReply(replyTo, 0L, 5, 0, z, "", false, 0f, 0f, 0f);
                return;
            }
            if (ZRoutedRpc.instance == null) return;
            // The field order here must match the read order in OnOwnerWrite and the write order
            // in Resend.
            ZPackage pkg = new ZPackage();
            pkg.Write(z.m_uid);
            pkg.Write(mode);
            pkg.Write(nonce);
            pkg.Write(until);
            pkg.Write(payer);
            pkg.Write(extraUser);
            pkg.Write(extraId);
            pkg.Write(replyTo); // werdykty nie zgadują nadawcy
            long owner = z.GetOwner();
            // With no owner nothing is sent, but the wait is still queued so that TickOwners can
            // take over the write.
            if (owner != 0L) ZRoutedRpc.instance.InvokeRoutedRPC(owner, RpcOwn, pkg);
            OwnerWait wait = MakeWait(z.m_uid, replyTo, mode, nonce, until, payer, extraUser, extraId, owner);
            Waits.Add(wait);
        }

        /// <summary>
        /// Builds a wait stamped with the current network time in milliseconds, or 0 without a
        /// network instance. BornMs keeps the first send time for deadlines, while SentMs moves
        /// forward on each resend.
        /// </summary>
        private static OwnerWait MakeWait(ZDOID id, long replyTo, int mode, long nonce, float until, long payer, long extraUser, long extraId, long sentTo)
        {
            OwnerWait w = default(OwnerWait);
            w.Id = id;
            w.SentMs = ZNet.instance != null ? (long)(ZNet.instance.GetTimeSeconds() * 1000.0) : 0L;
            w.ReplyTo = replyTo;
            w.Mode = mode;
            w.Nonce = nonce;
            w.Until = until;
            w.Payer = payer;
            w.ExtraUser = extraUser;
            w.ExtraId = extraId;
            w.SentTo = sentTo;
            w.BornMs = w.SentMs;
            return w;
        }

        /// <summary>
        /// Handles an incoming owner-write package. Exceptions are logged and swallowed, so a bad
        /// package does not break the receiver.
        /// </summary>
        private static void OnOwnerWrite(long sender, ZPackage pkg)
        {
            try
            {
                if (pkg == null || ZNet.instance == null || ZDOMan.instance == null) return;
                // A client accepts packages only from the server peer; the server accepts them
                // from any sender.
                if (!ZNet.instance.IsServer())
                {
                    ZNetPeer serverPeer = ZNet.instance.GetServerPeer();
                    if (serverPeer == null || sender != serverPeer.m_uid) return;
                }
                // The read order mirrors the write order in AskOwner and Resend.
                ZDOID id = pkg.ReadZDOID();
                int mode = pkg.ReadInt();
                long nonce = pkg.ReadLong();
                float until = pkg.ReadSingle();
                long payer = pkg.ReadLong();
                long extraUser = pkg.ReadLong();
                long extraId = pkg.ReadLong();
                long replyTo = pkg.ReadLong();
                ZDO z = ZDOMan.instance.GetZDO(id);
                // Serwer wysyła tylko do właściciela. Gdy Valheim zdążył przekazać zapis
                // pomiędzy wysłaniem i dostarczeniem RPC, ApplyOwner na cudzej kopii
                // wysłałby światu fałszywy sukces/stan. Nie ruszaj wtedy takiej kopii.
                if (z == null || z.GetOwner() != ZDOMan.GetSessionID()) return;
                ApplyOwner(z, mode, nonce, until, payer, extraUser, extraId, replyTo);
            }
            catch (Exception ex)
            {
                MagiaLog.Site("Bifrost.Wlasciciel", ex);
            }
        }

        /// <summary>
        /// Applies one owner write to the ZDO according to its mode. Modes 12, 13 and 5 need no
        /// time; the others read network time, which is 0 without a network instance. Any mode not
        /// listed falls through to creating a hold, and modes 1 and 11 take that path. Literal keys
        /// here are the same strings as the K constants, so a key change has to be made in both
        /// places.
        /// </summary>
        private static void ApplyOwner(ZDO z, int mode, long nonce, float until, long payer, long extraUser, long extraId, long replyTo)
        {
            // Mode 12 clears the selection; mode 5 below sets it.
            if (mode == 12)
            {
                z.Set("mr_bf_cel_u", 0L);
                z.Set("mr_bf_cel_i", 0L);
                return;
            }
            // Mode 13 records the nonce with tag 'e' in the done list and uses one jump charge.
            if (mode == 13)
            {
                z.Set("mr_bf_zrobione", MagiaTxRules.DoneAdd(z.GetString("mr_bf_zrobione", ""), nonce, 'e', 12));
                ConsumeJumpCharge(z, "bridge-enter-owner");
                return;
            }
            if (mode == 5)
            {
                z.Set("mr_bf_cel_u", extraUser);
                z.Set("mr_bf_cel_i", extraId);
                return;
            }
            float now = ZNet.instance != null ? (float)ZNet.instance.GetTimeSeconds() : 0f;
            // Mode 15 extends a live hold to now plus 20 seconds. The deadline is only raised, and
            // a wrong or stale token changes nothing.
            if (mode == 15)
            {
                if (!HoldLive(z, nonce, now)) return; // zły token → żadnego lease
                float newUntil = now + 20f;
                if (z.GetFloat("mr_bf_rezerwa_do", 0f) < newUntil) z.Set("mr_bf_rezerwa_do", newUntil);
                return;
            }
            // Mode 4 mounts a heart. It needs a live hold for the nonce, then sets the heart flag
            // and the mount charge count, stores the nonce as the mount nonce, tags it 'h' and
            // releases the hold.
            if (mode == 4)
            {
                // Repeat guard: a second mount with the same nonce returns here, before the
                // charges are reset.
                if (z.GetLong("mr_bf_serce_nr") == nonce) return;
                if (!HoldLive(z, nonce, now)) return;
                z.Set("mr_bf_serce", 1);
                z.Set("mr_bf_skoki", MagiaBifrostAuthRules.MountCharges(MagiaBifrostBoot.HeartChargesMax()));
                z.Set("mr_bf_serce_nr", nonce);
                z.Set("mr_bf_zrobione", MagiaTxRules.DoneAdd(z.GetString("mr_bf_zrobione", ""), nonce, 'h', 12));
                z.Set("mr_bf_rezerwa", 0L);
                return;
            }
            // Mode 3 opens this end. It goes ahead when this end is already ready for the same
            // bridge nonce, or holds a live hold for it. If no other ZDO is given or it is not
            // loaded, the destination is this ring's own position.
            if (mode == 3)
            {
                if (!(z.GetLong("mr_bf_most") == nonce && z.GetInt("mr_bf_gotowy") != 0) && !HoldLive(z, nonce, now)) return;
                ZDO other = (extraUser == 0L && extraId == 0L) ? null : ZDOMan.instance.GetZDO(new ZDOID(extraUser, (uint)extraId));
                Vector3 dest = other != null ? other.GetPosition() : z.GetPosition();
                OpenZdo(z, until, other != null ? other.m_uid.ToString() : "",
                    nonce, z.GetPosition(), dest, extraUser, extraId);
                return;
            }
            // Mode 16 opens the far end of a bridge, and returns if this end is already ready with
            // the nonce. When the other ZDO is loaded, MayOpenOtherEnd decides from three facts:
            // whether it is ready and unexpired, whether it carries the same bridge nonce, and
            // whether it names this ZDO as its partner.
            if (mode == 16)
            {
                if (z.GetLong("mr_bf_most") == nonce && z.GetInt("mr_bf_gotowy") != 0) return;
                ZDO other = (extraUser == 0L && extraId == 0L) ? null : ZDOMan.instance.GetZDO(new ZDOID(extraUser, (uint)extraId));
                if (other != null)
                {
                    bool otherReady = other.GetInt(KReady, 0) != 0 && now < other.GetFloat(KUntil, 0f);
                    bool otherSame = other.GetLong(KBridge, 0L) == nonce;
                    bool invitedBack = other.GetLong(KBridgeUser, 0L) == z.m_uid.UserID &&
                        other.GetLong(KBridgeId, 0L) == (long)z.m_uid.ID;
                    if (!MagiaBifrostAuthRules.MayOpenOtherEnd(otherReady, otherSame, invitedBack)) return;
                }
                Vector3 far = other != null ? other.GetPosition() : z.GetPosition();
                long openUser = other != null ? other.m_uid.UserID : extraUser;
                // When the other ZDO is not loaded, the passed id parts are stored as the partner.
                long openId = other != null ? other.m_uid.ID : extraId;
                OpenZdo(z, until, other != null ? other.m_uid.ToString() : "",
                    nonce, z.GetPosition(), far, openUser, openId);
                return;
            }
            // Mode 17 writes nothing.
            if (mode == 17)
            {
                return;
            }
            // Mode 18 clears the wait entry only for the same payer, so a different payer's wait
            // is left in place.
            if (mode == 18)
            {
                if (z.GetLong("mr_bf_czeka") == payer)
                {
                    z.Set("mr_bf_czeka", 0L);
                    z.Set("mr_bf_czeka_do", 0f);
                }
                return;
            }
            // Mode 19 closes a bridge end, but only for the matching bridge nonce. It tags the
            // nonce 'f' and clears the ready flag.
            if (mode == 19)
            {
                if (z.GetLong("mr_bf_most") != nonce) return;
                z.Set("mr_bf_zrobione", MagiaTxRules.DoneAdd(z.GetString("mr_bf_zrobione", ""), nonce, 'f', 12));
                z.Set("mr_bf_gotowy", 0);
                return;
            }
            // Mode 21 uses a charge for a point jump once per nonce. The 'c' tag is checked first
            // and written after the charge is used.
            if (mode == 21)
            {
                if (MagiaTxRules.DoneFind(z.GetString("mr_bf_zrobione", ""), nonce) == 'c') return;
                ConsumeJumpCharge(z, "point-owner");
                z.Set("mr_bf_zrobione", MagiaTxRules.DoneAdd(z.GetString("mr_bf_zrobione", ""), nonce, 'c', 12));
                return;
            }
            // Mode 14 releases the hold only when it belongs to this nonce.
            if (mode == 14)
            {
                if (z.GetLong("mr_bf_rezerwa") == nonce) z.Set("mr_bf_rezerwa", 0L);
                return;
            }
            // Default: starts a hold owned by this nonce for 20 seconds and stores the reply
            // target and the payer. A newer hold replaces any earlier one.
            z.Set("mr_bf_nadawca", replyTo);
            z.Set("mr_bf_rezerwa", nonce);
            z.Set("mr_bf_rezerwa_do", now + 20f);
            z.Set("mr_bf_platnik", payer);
        }

        /// <summary>
        /// A hold is live when three things hold: the nonce is nonzero, it equals the stored hold,
        /// and HoldStale, given a grace of 4 seconds, reports the stored deadline as not stale.
        /// </summary>
        private static bool HoldLive(ZDO z, long nonce, float now)
        {
            if (z == null || nonce == 0L || z.GetLong("mr_bf_rezerwa", 0L) != nonce) return false;
            return !MagiaBifrostAuthRules.HoldStale(z.GetFloat("mr_bf_rezerwa_do", 0f), now, 4f);
        }

        /// <summary>
        /// True while a wait for the same ZDO and nonce is queued in one of the open or hold modes:
        /// 3, 4, 15 or 16.
        /// </summary>
        private static bool OwnerBusy(ZDOID id, long nonce)
        {
            for (int i = 0; i < Waits.Count; i++)
            {
                int m = Waits[i].Mode;
                if (Waits[i].Id == id && Waits[i].Nonce == nonce)
                    if (m == 3 || m == 4 || m == 15 || m == 16) return true;
            }
            return false;
        }

        /// <summary>
        /// Processes every queued owner wait once per call, measuring time in milliseconds of
        /// network time. Iteration runs from the end so that RemoveAt does not skip entries.
        /// </summary>
        private static void TickOwners()
        {
            if (Waits.Count == 0 || ZNet.instance == null || ZDOMan.instance == null) return;
            long now = (long)(ZNet.instance.GetTimeSeconds() * 1000.0);
            for (int i = Waits.Count - 1; i >= 0; i--)
            {
                OwnerWait wait = Waits[i];
                ZDO z = ZDOMan.instance.GetZDO(wait.Id);
                // A wait whose ZDO is no longer known is dropped with no reply.
                if (z == null) { Waits.RemoveAt(i); continue; }
                // When DoneWait reports the wait finished, no write is made here, but the mode's
                // reply is still sent further down.
                bool done = DoneWait(z, wait);
                long owner = z.GetOwner();
                long me = ZDOMan.GetSessionID();
                // The owner counts as online only if it is another peer that this instance knows.
                bool ownerOnline = owner != 0L && owner != me && ZNet.instance.GetPeer(owner) != null;
                bool serverEligible = UpiornyGonRules.CancelFallback(wait.SentMs, now, 0f);
                // Ownership has moved: the write is resent to the new owner and its send clock
                // restarts. BornMs is kept, so the deadlines do not change.
                if (!done && ownerOnline && owner != wait.SentTo)
                {
                    Resend(z, wait, owner);
                    wait.SentTo = owner;
                    wait.SentMs = now;
                    Waits[i] = wait;
                    continue;
                }
                // Hard deadline counted from the first send: 300000 ms (5 minutes) for mode 3, and
                // 24000 ms (24 seconds) for every other mode.
                long hardMs = wait.Mode == 3 ? wait.BornMs + 300000L : wait.BornMs + 24000L;
                // Open requests (modes 3 and 16) are resent to an online owner whenever
                // CancelFallback allows it, up to the hard deadline.
                if (!done && (wait.Mode == 3 || wait.Mode == 16) && ownerOnline && serverEligible && now < hardMs)
                {
                    Resend(z, wait, owner);
                    wait.SentMs = now;
                    Waits[i] = wait;
                    continue;
                }
                // Past the deadline with the owner still online, the wait fails. Mode 16 cleans up
                // the far end, modes 15, 17 and 18 fail silently, and the others get reply 10.
                // With the owner offline this branch never runs, and the takeover path below
                // handles the wait.
                if (!done && ownerOnline && now > hardMs)
                {
                    if (wait.Mode == 16)
                    {
                        ZDO o = (wait.ExtraUser == 0L && wait.ExtraId == 0L) ? null : ZDOMan.instance.GetZDO(new ZDOID(wait.ExtraUser, (uint)wait.ExtraId));
                        float now901 = ZNet.instance != null ? (float)ZNet.instance.GetTimeSeconds() : 0f;
                        float oUntil = o != null ? o.GetFloat(KUntil, 0f) : 0f;
                        // The far-end failure is remembered until that end's own expiry, or for 30
                        // seconds when none is left. Example: at network time 100 with an expiry
                        // of 90, it is remembered until 130.
                        if (oUntil <= now901) oUntil = now901 + 30f;
                        RememberFar(wait.Nonce, oUntil);
                        // If the far end still carries this bridge nonce, it is closed. The close
                        // is written directly when allowed, and otherwise sent as a single queued
                        // mode 19 request.
                        if (o != null && o.GetLong(KBridge, 0L) == wait.Nonce)
                        {
                            if (CanWrite(o))
                            {
                                o.Set(KDone, MagiaTxRules.DoneAdd(o.GetString(KDone, ""), wait.Nonce, 'f', 12));
                                o.Set(KReady, 0);
                            }
                            else if (!AlreadyAsked(o.m_uid, 19, wait.Nonce))
                                AskOwner(o, wait.ReplyTo, 19, wait.Nonce, 0f, wait.Payer, 0L, 0L);
                        }
                        // The refusal goes to the far end's stored reply target, falling back to
                        // the wait's own target.
                        long refuseTo = o != null ? o.GetLong(KReplyTo, 0L) : 0L;
                        if (refuseTo == 0L) refuseTo = wait.ReplyTo;
                        if (refuseTo != 0L)
                            ServerReply(refuseTo, wait.Nonce, 11, 0,
                                o != null ? o : z, "Drugi koniec się nie otworzył.", false, 0f, 0f, 0f);
                    }
                    else if (wait.Mode != 15 && wait.Mode != 17 && wait.Mode != 18)
                        ServerReply(wait.ReplyTo, wait.Nonce, 10, 0, z, "Właściciel drugiego końca nie potwierdził.", false, 0f, 0f, 0f);
                    Waits.RemoveAt(i);
                    continue;
                }
                // hardSilent becomes true 8000 ms after the first send, whatever the owner's
                // state.
                bool hardSilent = now - wait.BornMs >= 8000L;
                bool takeover = MagiaBifrostAuthRules.MayTakeover(ownerOnline, done, serverEligible);
                bool silentTakeover = MagiaBifrostAudit901Rules.MayHardTakeover(done, hardSilent);
                // A wait that is not done and has no reason for a takeover stays queued for the
                // next tick.
                if (!takeover && !silentTakeover && !done) continue;
                if (!done)
                {
                    // When WardBlocks reports the ZDO position as blocked for the payer, reply 10
                    // is sent and the wait is dropped without any write.
                    if (wait.Payer != 0L && WardBlocks(z.GetPosition(), wait.Payer))
                    {
                        ServerReply(wait.ReplyTo, wait.Nonce, 10, 0, z, "Cudzy teren.", false, 0f, 0f, 0f);
                        Waits.RemoveAt(i);
                        continue;
                    }
                    // This peer becomes the owner before ApplyOwner runs, so the write is made as
                    // the owner.
                    long wasOwner = owner;
                    z.SetOwner(me);
                    ApplyOwner(z, wait.Mode, wait.Nonce, wait.Until, wait.Payer, wait.ExtraUser, wait.ExtraId, wait.ReplyTo);
                    string method = silentTakeover && !takeover ? "hard-takeover silent owner 901" : "soft offline CancelFallback";
                    MagiaRunicznaPlugin.Log?.LogInfo(
                        "Bifrost.Diag AskOwner takeover mode=" + wait.Mode + " wasOwner=" + wasOwner + " " + method + " nonce=" + wait.Nonce);
                    MagiaLog.Once("bifrost.wlasciciel." + wait.Id.ToString(), "Bifrost: serwer przejął zapis (" + method + ").", LogLevel.Info);
                }
                // After a takeover or a done wait, modes 5, 11 and 1 send their reply or release;
                // all other modes just leave the queue.
                if (wait.Mode == 5) ServerReply(wait.ReplyTo, 0L, 5, 0, z, "", false, 0f, 0f, 0f);
                else if (wait.Mode == 11) ReleaseHeart(z, wait);
                else if (wait.Mode == 1) ReleasePay(z, wait);
                Waits.RemoveAt(i);
            }
        }

        /// <summary>
        /// Sends the wait's package again to the given owner, using the same field layout as
        /// AskOwner. It does nothing without a routed RPC instance or without an owner.
        /// </summary>
        private static void Resend(ZDO z, OwnerWait wait, long owner)
        {
            if (ZRoutedRpc.instance == null || owner == 0L) return;
            ZPackage pkg = new ZPackage();
            pkg.Write(z.m_uid);
            pkg.Write(wait.Mode);
            pkg.Write(wait.Nonce);
            pkg.Write(wait.Until);
            pkg.Write(wait.Payer);
            pkg.Write(wait.ExtraUser);
            pkg.Write(wait.ExtraId);
            pkg.Write(wait.ReplyTo);
            ZRoutedRpc.instance.InvokeRoutedRPC(owner, RpcOwn, pkg);
        }

        /// <summary>
        /// Releases a heart hold. The reply is sent only while the ZDO still holds this nonce, and
        /// PaySent makes sure the code 1 reply, carrying 0 essence, goes out once per nonce.
        /// </summary>
        private static void ReleaseHeart(ZDO z, OwnerWait wait)
        {
            if (z == null || z.GetLong("mr_bf_rezerwa") != wait.Nonce) return;
            if (!MagiaBifrostAuthRules.MaySendPay(PaySent.Contains(wait.Nonce), true)) return;
            PaySent.Add(wait.Nonce);
            ServerReply(wait.ReplyTo, wait.Nonce, 1, 0, z, "", false, 0f, 0f, 0f);
        }

        /// <summary>
        /// Releases a paid jump. The heart is the ZDO named by the wait's extra id, or the written
        /// ZDO itself when that id is empty. The pedestal is the ZDO named by the heart's selection
        /// keys, and both must still hold this nonce.
        /// </summary>
        private static void ReleasePay(ZDO z, OwnerWait wait)
        {
            ZDO heart = wait.ExtraUser != 0L ? ZDOMan.instance.GetZDO(new ZDOID(wait.ExtraUser, (uint)wait.ExtraId)) : z;
            if (heart == null || heart.GetLong("mr_bf_rezerwa") != wait.Nonce) return;
            ZDO pedestal = ZDOMan.instance.GetZDO(new ZDOID(heart.GetLong("mr_bf_cel_u"), (uint)heart.GetLong("mr_bf_cel_i")));
            if (pedestal == null || pedestal.GetLong("mr_bf_rezerwa") != wait.Nonce) return;
            if (!MagiaBifrostAuthRules.MaySendPay(PaySent.Contains(wait.Nonce), true)) return;
            // The price uses the fixed argument 300 and the boot settings. When the price is
            // unknown nothing is sent and the nonce is not marked, so a later call can still send
            // the reply.
            MagiaBifrostRules.PriceResult price = MagiaBifrostRules.Price(300, MagiaBifrostBoot.Read());
            if (!price.Known) return;
            PaySent.Add(wait.Nonce);
            ServerReply(wait.ReplyTo, wait.Nonce, 1, price.Essence, heart, "", false, 0f, 0f, 0f);
        }
    }
}
