/*
 * Server-side handling for Bifrost rings: it spends ring or pedestal charges, clears stale holds
 * and selections, opens a ring's bridge state, and writes effect and window fields. It also
 * collects the essence price, admits a player into an open ring and computes the exit point at the
 * far end. Every mutation is on shared ZDO keys and goes through the same pattern: write directly
 * when CanWrite allows, otherwise forward the request to the owner through AskOwner with a numeric
 * code. Results reach the requester through ServerReply. The packed reply is then decoded by
 * OnServerReply and routed to the matching live ring, temporary passage or pedestal.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace MagiaRuniczna
{
    public partial class MagiaBifrostPiece : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// When the ring is linked to a pedestal, the pedestal's charge is spent and the ring's own
        /// KCharges stays untouched. Otherwise only a writer may change the count, and a non-owner
        /// silently does nothing here, with no request sent to the owner. If the new count counts
        /// as exhausted according to HeartExhausted, KHeart is also reset to 0.
        /// </summary>
        private static void ConsumeJumpCharge(ZDO z, string why)
        {
            if (z == null) return;
            ZDO ped;
            if (MagiaBifrostPedestalPiece.TryGetLinkedPedestal(z, out ped))
            {
                MagiaBifrostPedestalPiece.ConsumeChargeForRing(z, why);
                return;
            }
            if (!CanWrite(z)) return;
            int before = z.GetInt(KCharges, 0);
            int after = MagiaBifrostAuthRules.AfterJumpCharges(before);
            z.Set(KCharges, after);
            if (MagiaBifrostAuthRules.HeartExhausted(after))
            {
                z.Set(KHeart, 0);
                MagiaRunicznaPlugin.Log?.LogInfo("Bifrost.Diag charge EXHAUSTED why=" + why);
                return;
            }
            MagiaRunicznaPlugin.Log?.LogInfo("Bifrost.Diag charge " + before + "→" + after + " why=" + why);
        }

        /// <summary>
        /// A zero nonce releases any hold unconditionally. A stored hold of 0 is also cleared.
        /// Otherwise the hold is released only when the stored nonce equals the given one, so a
        /// newer hold with a different nonce survives. A non-writer forwards code 14 to the owner,
        /// naming the stored reply-to peer or, when none is stored, this session.
        /// </summary>
        private static void ReleaseMountHold(ZDO z, long nonce)
        {
            if (z == null) return;
            try
            {
                if (CanWrite(z))
                {
                    long cur = z.GetLong(KHold, 0L);
                    if (nonce == 0L || cur == 0L || cur == nonce)
                    {
                        z.Set(KHold, 0L);
                        z.Set(KHoldUntil, 0f);
                        MagiaRunicznaPlugin.Log?.LogInfo("Bifrost.Diag ReleaseMountHold local nonce=" + nonce);
                    }
                }
                else
                {
                    long to = z.GetLong(KReplyTo, 0L);
                    AskOwner(z, to != 0L ? to : ZDOMan.GetSessionID(), 14, nonce, 0f, 0L);
                    MagiaRunicznaPlugin.Log?.LogInfo("Bifrost.Diag ReleaseMountHold AskOwner 14 nonce=" + nonce);
                }
            }
            catch (Exception ex) { MagiaLog.Site("Bifrost.ReleaseMountHold", ex); }
        }

        /// <summary>
        /// Two independent cleanups. The hold is cleared only when one is set, HoldBusy reports it
        /// idle at the current time, and this process can write. The selection is resolved to a
        /// ZDOID from KSelUser/KSelId. It counts as linked only if that ZDO exists and carries this
        /// ring prefab's hash. With selU=0 and selI=0 no lookup happens and storedTarget is false.
        /// ShouldClearSelection decides whether to wipe it.
        /// </summary>
        private static void ClearStaleDeviceState(ZDO z, string reason)
        {
            if (z == null || ZNet.instance == null) return;
            float now = (float)ZNet.instance.GetTimeSeconds();
            long hold = z.GetLong(KHold, 0L);
            if (hold != 0L && !HoldBusy(z, now, 0L) && CanWrite(z))
            {
                z.Set(KHold, 0L);
                z.Set(KHoldUntil, 0f);
                MagiaRunicznaPlugin.Log?.LogInfo("Bifrost.Diag ClearHold reason=" + reason + " nonce=" + hold);
            }
            long selU = z.GetLong(KSelUser, 0L);
            long selI = z.GetLong(KSelId, 0L);
            bool storedTarget = selU != 0L || selI != 0L;
            bool linkedOk = false;
            if (storedTarget && ZDOMan.instance != null)
            {
                // The id half is stored as a long and narrowed back to the uint that ZDOID
                // expects.
                ZDO near = ZDOMan.instance.GetZDO(new ZDOID(selU, (uint)selI));
                linkedOk = near != null && near.GetPrefab() == PrefabName.GetStableHashCode();
            }
            if (MagiaBifrostAuthRules.ShouldClearSelection(storedTarget, linkedOk) && CanWrite(z))
            {
                z.Set(KSelUser, 0L);
                z.Set(KSelId, 0L);
                MagiaRunicznaPlugin.Log?.LogInfo("Bifrost.Diag ClearSel reason=" + reason + " was=" + selU + "/" + selI);
            }
        }

        /// <summary>
        /// The owner clears the selection itself; anyone else asks the owner with code 12 on behalf
        /// of the sender.
        /// </summary>
        private static void ClearChoice(ZDO near, long sender)
        {
            if (near == null) return;
            if (CanWrite(near))
            {
                near.Set(KSelUser, 0L);
                near.Set(KSelId, 0L);
            }
            else
            {
                AskOwner(near, sender, 12);
            }
        }

        /// <summary>
        /// Writes the full opened state in one pass, so the caller must already be able to write z.
        /// until is an absolute network time in seconds. The nonce is appended to the KDone list
        /// with tag 'o', keeping at most 12 entries as passed to DoneAdd. Any hold is reset.
        /// Endpoints are stored twice: truncated to ints under the mr_bf_* keys and as full floats
        /// under the window keys. The effect outlives the open state by half a second.
        /// </summary>
        private static void OpenZdo(ZDO z, float until, string target, long nonce, Vector3 a, Vector3 b, long targetUser, long targetId)
        {
            z.Set(KReady, 1);
            z.Set(KUntil, until);
            z.Set(KTarget, target ?? "");
            z.Set(KBridgeUser, targetUser);
            z.Set(KBridgeId, targetId);
            z.Set(KBridge, nonce);
            z.Set(KDone, MagiaTxRules.DoneAdd(z.GetString(KDone, ""), nonce, 'o', 12));
            z.Set(KHold, 0L);
            z.Set("mr_bf_ax", (int)a.x);
            z.Set("mr_bf_az", (int)a.z);
            z.Set("mr_bf_bx", (int)b.x);
            z.Set("mr_bf_bz", (int)b.z);
            z.Set(KFx, (int)MagiaBifrostTravelRules.Phase.Binding);
            z.Set(KFxUntil, until + 0.5f);
            z.Set(KOpenUntil, until);
            z.Set(KWinOx, a.x); z.Set(KWinOy, a.y); z.Set(KWinOz, a.z);
            z.Set(KWinDx, b.x); z.Set(KWinDy, b.y); z.Set(KWinDz, b.z);
            z.Set(KWinPaid, 1);
        }

        /// <summary>
        /// Resolves a sender id to a Player in widening passes. Sender 0, this session's id or this
        /// node's UID give the local player. Next, loaded players are scanned for the peer's
        /// character ZDO. Then players whose ZDO is owned by the sender are scanned. Last comes a
        /// scene-wide FindObjectsOfType sweep repeating both tests. Returns null when nothing
        /// matches or an exception is logged.
        /// </summary>
        internal static Player FindPlayerBySender(long sender)
        {
            try
            {
                if (ZNet.instance == null) return null;
                if (sender == 0L || sender == ZDOMan.GetSessionID() || sender == ZNet.GetUID())
                    return Player.m_localPlayer;
                ZNetPeer peer = ZNet.instance.GetPeer(sender);
                if (peer != null && peer.m_characterID != ZDOID.None)
                {
                    foreach (Player pl0 in Player.GetAllPlayers())
                    {
                        if (pl0 == null) continue;
                        ZNetView nv0 = pl0.GetComponent<ZNetView>();
                        if (nv0 != null && nv0.IsValid() && nv0.GetZDO() != null
                            && nv0.GetZDO().m_uid == peer.m_characterID) return pl0;
                    }
                }
                foreach (Player pl1 in Player.GetAllPlayers())
                {
                    if (pl1 == null) continue;
                    ZNetView nv1 = pl1.GetComponent<ZNetView>();
                    if (nv1 != null && nv1.IsValid() && nv1.GetZDO() != null && nv1.GetZDO().GetOwner() == sender)
                        return pl1;
                }
                Player[] all = null;
                try { all = UnityEngine.Object.FindObjectsOfType<Player>(); }
                catch (Exception ex) { MagiaLog.Site("MagiaBifrostPiece#L1276", ex); all = null; }
                if (all != null)
                {
                    for (int i = 0; i < all.Length; i++)
                    {
                        Player cand = all[i];
                        if (cand == null) continue;
                        ZNetView nv2 = cand.GetComponent<ZNetView>();
                        if (nv2 == null || !nv2.IsValid() || nv2.GetZDO() == null) continue;
                        ZDO z = nv2.GetZDO();
                        if (z.GetOwner() == sender) return cand;
                        if (peer != null && peer.m_characterID != ZDOID.None && z.m_uid == peer.m_characterID)
                            return cand;
                    }
                }
            }
            catch (Exception ex) { MagiaLog.Site("Bifrost.FindPlayer", ex); }
            return null;
        }

        /// <summary>
        /// Chooses the essence source and consumes it. A price of 0 or less is free and reported as
        /// Inventory. A partial prepayment takes only the shortfall from the pedestal; with price 5
        /// and prepaid 2, 3 is consumed under this nonce. An accepted prepayment is reported as
        /// Inventory, and DecidePayForRing runs only to fill pedStock, its returned source being
        /// discarded. Otherwise the pedestal pays if chosen. Every refusal sets why to a message
        /// naming the shortfall.
        /// </summary>
        private static bool ServerCollectEssenceForRing(long sender, ZDO ring, int price, long nonce,
            out MagiaBifrostPedestalRules.PaySrc src, out int pedStock, out string why, int prepaid = 0)
        {
            src = MagiaBifrostPedestalRules.PaySrc.None;
            pedStock = 0;
            why = "";
            if (price <= 0)
            {
                src = MagiaBifrostPedestalRules.PaySrc.Inventory;
                return true;
            }

            if (prepaid > 0 && prepaid < price)
            {
                int missing = price - prepaid;
                src = MagiaBifrostPedestalRules.PaySrc.Pedestal;
                if (!MagiaBifrostPedestalPiece.TryConsumePedEssence(ring, missing, nonce))
                {
                    why = MagiaBifrostPedestalRules.EssenceRefuseMessage(true, missing, 0);
                    return false;
                }
                return true;
            }

            if (MagiaBifrostAudit912Rules.ServerAcceptsPrepaid(prepaid, price))
            {
                src = MagiaBifrostPedestalRules.PaySrc.Inventory;
                ZDO lp;
                MagiaBifrostPedestalPiece.TryGetLinkedPedestal(ring, out lp);
                MagiaBifrostPedestalPiece.DecidePayForRing(ring, prepaid, price, out pedStock);
                return true;
            }

            src = MagiaBifrostPedestalPiece.DecidePayForRing(ring, 0, price, out pedStock);
            if (src == MagiaBifrostPedestalRules.PaySrc.Pedestal)
            {
                if (!MagiaBifrostPedestalPiece.TryConsumePedEssence(ring, price, nonce))
                {
                    why = MagiaBifrostPedestalRules.EssenceRefuseMessage(true, price, pedStock);
                    return false;
                }
                return true;
            }
            why = MagiaBifrostPedestalRules.EssenceRefuseMessage(false, price, 0);
            return false;
        }

        /// <summary>
        /// Passes when any single link ties the request to this ring: matching payer, matching
        /// reply-to sender, nonce equal to the current hold, nonce already in KDone, or an
        /// unexpired open state or paid window. Zero-valued ids skip their test, so a request
        /// carrying only zeros passes only through the time-based checks.
        /// </summary>
        private static bool FxAuthorized(ZDO near, long sender, long pid, long nonce)
        {
            if (near == null) return false;
            if (pid != 0L && near.GetLong(KPayer, 0L) == pid) return true;
            if (sender != 0L && near.GetLong(KReplyTo, 0L) == sender) return true;
            if (nonce != 0L && near.GetLong(KHold, 0L) == nonce) return true;
            if (nonce != 0L && MagiaTxRules.DoneFind(near.GetString(KDone, ""), nonce) != 0) return true;
            if (ZNet.instance != null)
            {
                float now = (float)ZNet.instance.GetTimeSeconds();
                if (near.GetInt(KReady, 0) != 0 && now < near.GetFloat(KUntil, 0f)) return true;
                if (near.GetInt(KWinPaid, 0) != 0 && now < near.GetFloat(KOpenUntil, 0f)) return true;
            }
            return false;
        }

        /// <summary>
        /// Durations are relative to now: Binding lasts 3 s, PillarRise 1.2 s and Arrival 1.9 s,
        /// and any other phase gets 0. OpenWaiting runs to the later of now plus OpenSeconds and
        /// the stored KOpenUntil, plus 0.5 s. With now=100, OpenSeconds 20 and KOpenUntil 130,
        /// KFxUntil becomes 130.5. Time.time is used when no network instance exists.
        /// </summary>
        private static void WriteFxFields(ZDO z, int phase)
        {
            if (z == null) return;
            z.Set(KFx, phase);
            float now0 = ZNet.instance != null ? (float)ZNet.instance.GetTimeSeconds() : Time.time;
            var ph = (MagiaBifrostTravelRules.Phase)phase;
            if (ph == MagiaBifrostTravelRules.Phase.Binding) z.Set(KFxUntil, now0 + 3f);
            else if (ph == MagiaBifrostTravelRules.Phase.OpenWaiting)
            {
                float keep0 = Mathf.Max(now0 + MagiaBifrostBoot.OpenSeconds(), z.GetFloat(KOpenUntil, 0f));
                z.Set(KFxUntil, keep0 + 0.5f);
            }
            else if (ph == MagiaBifrostTravelRules.Phase.PillarRise) z.Set(KFxUntil, now0 + 1.2f);
            else if (ph == MagiaBifrostTravelRules.Phase.Arrival) z.Set(KFxUntil, now0 + 1.9f);
            else z.Set(KFxUntil, 0f);
        }

        /// <summary>
        /// After authorization this session takes ownership when needed, so the fields are always
        /// written locally rather than forwarded.
        /// </summary>
        private static void ServerWriteFx(long sender, ZDO near, long pid, long nonce, int phase)
        {
            if (!FxAuthorized(near, sender, pid, nonce)) return;
            if (!CanWrite(near)) near.SetOwner(ZDOMan.GetSessionID());
            WriteFxFields(near, phase);
        }

        /// <summary>
        /// Three gates come before anything is written: authorization, the openMs check, and a
        /// late-open check against KWinClosed. The last drops an open that arrives after the close
        /// for the same id. openMs is converted to seconds, so 15000 makes the window end 15 s from
        /// now. The nonce becomes KWinId, which ServerCloseWindow later compares against. The
        /// destination is preloaded for the arrival.
        /// </summary>
        private static void ServerWriteWindow(long sender, ZDO near, long pid, long nonce, long openMs,
            Vector3 origin, Vector3 dest)
        {
            if (!FxAuthorized(near, sender, pid, nonce)) return;
            if (!MagiaBifrostAudit923Rules.ServerWriteWindowOpensOnZeroMs(openMs))
            {
                MagiaRunicznaPlugin.Log?.LogInfo("Bifrost.Diag ServerWriteWindow ignored openMs=" + openMs);
                return;
            }
            long closed = near.GetLong(KWinClosed, 0L);
            if (MagiaBifrostAudit923Rules.LateOpenMustBeIgnored(nonce, closed, closed != 0L && nonce == closed))
            {
                MagiaRunicznaPlugin.Log?.LogInfo("Bifrost.Diag ServerWriteWindow late-open ignored id=" + nonce + " closed=" + closed);
                return;
            }
            if (!CanWrite(near)) near.SetOwner(ZDOMan.GetSessionID());
            float now = ZNet.instance != null ? (float)ZNet.instance.GetTimeSeconds() : Time.time;
            float secs = openMs / 1000f;
            near.Set(KOpenUntil, now + secs);
            near.Set(KWinOx, origin.x); near.Set(KWinOy, origin.y); near.Set(KWinOz, origin.z);
            near.Set(KWinDx, dest.x); near.Set(KWinDy, dest.y); near.Set(KWinDz, dest.z);
            near.Set(KWinPaid, 1);
            near.Set(KWinId, nonce);
            MagiaBifrostLand.Preload(dest);
        }

        /// <summary>
        /// The close id prefers windowId and falls back to the nonce. CloseApplies compares it with
        /// the current KWinId so a stale close cannot shut a newer window. Storing the id in
        /// KWinClosed lets ServerWriteWindow reject an open that arrives after its close.
        /// </summary>
        private static void ServerCloseWindow(long sender, ZDO near, long pid, long nonce, long windowId)
        {
            if (near == null) return;
            if (!FxAuthorized(near, sender, pid, nonce) &&
                near.GetLong(KWinId, 0L) != windowId &&
                near.GetLong(KWinId, 0L) != nonce &&
                pid != 0L && near.GetLong(KPayer, 0L) != pid &&
                !(sender != 0L && near.GetLong(KReplyTo, 0L) == sender))
                return;
            long curWin = near.GetLong(KWinId, 0L);
            long closeId = windowId != 0L ? windowId : nonce;
            if (!MagiaBifrostAudit926Rules.CloseApplies(curWin, closeId))
            {
                MagiaRunicznaPlugin.Log?.LogInfo("Bifrost.Diag ServerCloseWindow stale id=" + closeId + " current=" + curWin + " — ignorowane");
                return;
            }
            if (!CanWrite(near)) near.SetOwner(ZDOMan.GetSessionID());
            near.Set(KOpenUntil, 0f);
            near.Set(KWinPaid, 0);
            if (closeId != 0L) near.Set(KWinClosed, closeId);
            MagiaRunicznaPlugin.Log?.LogInfo("Bifrost.Diag ServerCloseWindow id=" + closeId);
        }

        /// <summary>
        /// The decision belongs to MayServerWrite, given the server flag, the current owner, this
        /// session, and whether the owner's peer is still connected. When allowed, this session
        /// takes ownership if it lacks it, and true tells the caller it may write.
        /// </summary>
        private static bool ServerOwn(ZDO z)
        {
            if (z == null || ZNet.instance == null) return false;
            long sid = ZDOMan.GetSessionID();
            long owner = z.GetOwner();
            bool peerLive = owner != 0L && ZNet.instance.GetPeer(owner) != null;
            if (!MagiaBifrostAuthRules.MayServerWrite(ZNet.instance.IsServer(), owner, sid, peerLive)) return false;
            if (owner != sid) z.SetOwner(sid);
            return true;
        }

        /// <summary>
        /// Packs the network time in milliseconds shifted left 20, XORs in the per-call static
        /// counter shifted left 8, and XORs in the low byte of the ZDO id. For example, 1000 ms,
        /// counter 1 and id byte 0x05 give (1000&lt;&lt;20)^0x100^0x05. A result of 0 becomes 1
        /// because 0 means "no nonce" elsewhere, as in ServerEnter and ReleaseMountHold.
        /// </summary>
        private static long NextNonce(ZDO z)
        {
            s_seq++;
            long pid = z != null ? z.m_uid.ID : 0L;
            long nonce = (((ZNet.instance != null ? (long)(ZNet.instance.GetTimeSeconds() * 1000.0) : 0L) << 20)
                          ^ (s_seq << 8)
                          ^ (pid & 0xFF));
            return nonce != 0L ? nonce : 1L;
        }

        /// <summary>
        /// Each refusal replies with code 0, or code 10 with a message, and success replies with
        /// code 2 plus the exit point. Checks run in order: ring open and this nonce not already
        /// entered ('e' in KDone), sender resolvable, wait block, charge, Enter rule and ward, far
        /// end present and not blocked. The far end must also be open under the same bridge nonce
        /// and bound back to this ring. If not, it is opened or its owner asked, and the client is
        /// told to retry.
        /// </summary>
        private static void ServerEnter(long sender, ZDO near, long nonce)
        {
            if (near == null || nonce == 0L || ZNet.instance == null)
            {
                ServerReply(sender, nonce, 0, 0, near);
                return;
            }
            float now = (float)ZNet.instance.GetTimeSeconds();
            bool opened = near.GetInt(KReady, 0) != 0 && now < near.GetFloat(KUntil, 0f);
            if (!opened || MagiaTxRules.DoneFind(near.GetString(KDone, ""), nonce) == 'e')
            {
                ServerReply(sender, nonce, 0, 0, near);
                return;
            }
            long playerId;
            Vector3 playerPos;
            if (!MagiaPillarPiece.SenderInfo(sender, out playerId, out playerPos) || playerId == 0L)
            {
                ServerReply(sender, nonce, 0, 0, near);
                return;
            }
            float dx = playerPos.x - near.GetPosition().x;
            float dz = playerPos.z - near.GetPosition().z;
            // Entry uses the loose centre test with a 1.5 tolerance; a player outside it counts as
            // lifting, which feeds BlocksReturn.
            bool center = MagiaBifrostAuthRules.InCenterLoose(dx, dz, s_hole, 1.5f);
            long waitUser = near.GetLong(KWait, 0L);
            float waitUntil = near.GetFloat(KWaitUntil, 0f);
            bool lift = !center;
            bool blocked = MagiaBifrostAuthRules.BlocksReturn(waitUser, playerId, waitUntil, now, lift);
            // A wait mark belonging to this same player is cleared once it no longer blocks, so it
            // cannot hold them back on later tries.
            if (!blocked && waitUser == playerId && CanWrite(near))
            {
                near.Set(KWait, 0L);
                near.Set(KWaitUntil, 0f);
            }
            if (!MagiaBifrostPedestalPiece.HasChargeForRing(near))
            {
                ZDO lp;
                string cm = MagiaBifrostPedestalPiece.TryGetLinkedPedestal(near, out lp)
                    ? "Serce wyczerpane – włóż nowe Serce Runiczne w piedestał"
                    : "Serce wyczerpane – włóż nowe Serce Runiczne w krąg";
                ServerReply(sender, nonce, 10, 0, near, cm);
                return;
            }
            if (!MagiaBifrostAuthRules.Enter(opened, false, center, blocked, true) || WardBlocks(near.GetPosition(), playerId))
            {
                ServerReply(sender, nonce, 0, 0, near);
                return;
            }
            long bridgeUser = near.GetLong(KBridgeUser, 0L);
            long bridgeId = near.GetLong(KBridgeId, 0L);
            ZDO far = (bridgeUser == 0L && bridgeId == 0L) ? null : ZDOMan.instance.GetZDO(new ZDOID(bridgeUser, (uint)bridgeId));
            if (far == null)
            {
                ServerReply(sender, nonce, 10, 0, near, "Nie ma drugiego końca mostu.");
                return;
            }
            if (FarBlocked(near.GetLong(KBridge, 0L)))
            {
                ServerReply(sender, nonce, 10, 0, near, "Drugi koniec się nie otworzył.");
                return;
            }
            bool farOpen = far.GetInt(KReady, 0) != 0 && now < far.GetFloat(KUntil, 0f) &&
                            far.GetLong(KBridge, 0L) == near.GetLong(KBridge, 0L);
            bool farBound = far.GetLong(KBridgeUser, 0L) == near.m_uid.UserID &&
                             far.GetLong(KBridgeId, 0L) == (long)near.m_uid.ID;
            if (!farOpen || !farBound)
            {
                // Expiry and the payer/reply ids are copied from this ring so the far end opens in
                // step with it. Empty values fall back to the current sender and player. Code 16
                // is sent at most once per bridge nonce.
                float expiry = near.GetFloat(KUntil, now + 300f);
                long farReply = near.GetLong(KReplyTo, 0L);
                if (farReply == 0L) farReply = sender;
                long farPay = near.GetLong(KPayer, 0L);
                if (farPay == 0L) farPay = playerId;
                if (CanWrite(far))
                {
                    OpenZdo(far, expiry, near.m_uid.ToString(), near.GetLong(KBridge, 0L),
                        near.GetPosition(), far.GetPosition(), near.m_uid.UserID, near.m_uid.ID);
                }
                else if (!AlreadyAsked(far.m_uid, 16, near.GetLong(KBridge, 0L)))
                {
                    AskOwner(far, farReply, 16, near.GetLong(KBridge, 0L), expiry, farPay,
                        near.m_uid.UserID, near.m_uid.ID);
                }
                ServerReply(sender, nonce, 10, 0, near, "Drugi koniec jeszcze się otwiera.");
                return;
            }
            Vector3 nearPos = near.GetPosition();
            Vector3 farPos = far.GetPosition();
            // Exit distance from the far ring: when the glow radius exceeds the hole, nearGlow is
            // 2*glow - hole, else it is the hole. With hole 2 and glow 3, nearGlow is 4,
            // safeRadius 0.9 and depth 4.5. Depth is kept at least 0.5 beyond safeRadius.
            float nearGlow = s_glowRadius > s_hole ? (2f * s_glowRadius - s_hole) : s_hole;
            float farGlow =  nearGlow;
            float safeRadius = (s_hole > 0f ? s_hole : nearGlow) * 0.45f;
            float depth = farGlow + 0.5f;
            if (depth <= safeRadius) depth = safeRadius + 0.5f;
            Vector3 answer = ExitAt(far, nearPos, farPos, depth);
            if (CanWrite(near))
            {
                near.Set(KDone, MagiaTxRules.DoneAdd(near.GetString(KDone, ""), nonce, 'e', 12));
                near.Set(KHold, nonce);
                // The hold lasts 25 s (15 + 10) from now; until then the ring treats this nonce as
                // the active passage.
                float holdUntil = (ZNet.instance != null ? (float)ZNet.instance.GetTimeSeconds() : Time.time)
                                  + 15f + 10f;
                near.Set(KHoldUntil, holdUntil);
            }
            else
            {
                // A non-owner cannot record the entry, so the owner is asked with code 13,
                // carrying the nonce and player id.
                AskOwner(near, sender, 13, nonce, 0f, playerId);
            }
            // Code 2 carries the far ring's id as text and the exit coordinates.
            ServerReply(sender, nonce, 2, 0, near, far.m_uid.ToString(), true, answer.x, answer.y, answer.z);
        }

        /// <summary>
        /// Tries up to four candidate exits from ExitChoice, using the far ring's facing flattened
        /// to horizontal. Each candidate sits 0.5 above the far ring's height. The first
        /// unobstructed candidate wins. If no solid mask exists, the first candidate is taken at
        /// once, and if all four are blocked the first is still returned.
        /// </summary>
        private static Vector3 ExitAt(ZDO far, Vector3 from, Vector3 to, float reach)
        {
            Vector3 heading = Vector3.forward;
            try { if (far != null) heading = far.GetRotation() * Vector3.forward; }
            catch (Exception ex) { MagiaLog.Site("Bifrost.Obrot", ex); }
            heading.y = 0f;

            int solid = SolidMask();
            Vector3 first = to;
            bool gotFirst = false;
            for (int i = 0; i < 4; i++)
            {
                float ox;
                float oz;
                MagiaBifrostAuthRules.ExitChoice(i, from.x, from.z, to.x, to.z, heading.x, heading.z, reach, out ox, out oz);
                Vector3 c = new Vector3(ox, to.y + 0.5f, oz);
                if (!gotFirst) { first = c; gotFirst = true; }
                if (solid == 0 || !ExitBlocked(to, c, solid)) return c;
            }
            return first;
        }

        /// <summary>
        /// Sweeps a capsule of radius 0.4, spanning 0.5 to 1.6 above the start, horizontally over
        /// the full distance to the candidate. Distances under 0.2, an empty mask or a failed cast
        /// all count as clear. Triggers are ignored, and so are the ring's own colliders, so a ring
        /// never blocks its own exit.
        /// </summary>
        private static bool ExitBlocked(Vector3 from, Vector3 to, int mask)
        {
            Vector3 dir = to - from;
            dir.y = 0f;
            float len = dir.magnitude;
            if (len < 0.2f || mask == 0) return false;
            dir /= len;
            Vector3 bottom = from + Vector3.up * 0.5f;
            Vector3 top = from + Vector3.up * 1.6f;
            RaycastHit[] hits;
            try { hits = Physics.CapsuleCastAll(bottom, top, 0.4f, dir, len, mask, QueryTriggerInteraction.Ignore); }
            catch (Exception ex) { MagiaLog.Site("Bifrost.Przeszkoda", ex); return false; }
            if (hits == null) return false;
            for (int i = 0; i < hits.Length; i++)
            {
                Collider col = hits[i].collider;
                if (col == null) continue;
                if (RingCollider(col)) continue;
                return true;
            }
            return false;
        }

        /// <summary>
        /// A collider belongs to a ring if a MagiaBifrostPiece sits on it or a parent, or if its
        /// root object's name contains PrefabName by ordinal comparison.
        /// </summary>
        private static bool RingCollider(Collider col)
        {
            if (col == null) return false;
            if (col.GetComponentInParent<MagiaBifrostPiece>() != null) return true;
            Transform r = col.transform != null ? col.transform.root : null;
            return r != null && r.name != null && r.name.IndexOf(PrefabName, StringComparison.Ordinal) >= 0;
        }

        /// <summary>
        /// The wait mark is cleared only for the player who owns it, and only once they are outside
        /// the strict centre. This is tighter than the loose test in ServerEnter. A non-owner asks
        /// the owner with code 18, at most once per player id.
        /// </summary>
        private static void ServerLeft(long sender, ZDO near)
        {
            if (near == null || ZNet.instance == null) return;
            long pid;
            Vector3 pos;
            if (!MagiaPillarPiece.SenderInfo(sender, out pid, out pos) || pid == 0L) return;
            float dx = pos.x - near.GetPosition().x;
            float dz = pos.z - near.GetPosition().z;
            if (MagiaBifrostAuthRules.InCenter(dx, dz, s_hole)) return;
            if (near.GetLong(KWait, 0L) != pid) return;
            if (CanWrite(near))
            {
                near.Set(KWait, 0L);
                near.Set(KWaitUntil, 0f);
            }
            else if (!AlreadyAsked(near.m_uid, 18, pid))
            {
                AskOwner(near, sender, 18, pid, 0f, pid);
            }
        }

        /// <summary>
        /// Finds a player's ZDO by matching s_playerID across the characters in the network player
        /// list, then falls back to the local player. Returns null when neither matches or the
        /// lookup throws.
        /// </summary>
        private static ZDO PlayerZdo(long pid)
        {
            if (pid == 0L || ZNet.instance == null || ZDOMan.instance == null) return null;
            try
            {
                foreach (ZNet.PlayerInfo pi in ZNet.instance.GetPlayerList())
                {
                    if (pi.m_characterID == ZDOID.None) continue;
                    ZDO zz = ZDOMan.instance.GetZDO(pi.m_characterID);
                    if (zz != null && zz.GetLong(ZDOVars.s_playerID, 0L) == pid) return zz;
                }
            }
            catch (Exception ex) { MagiaLog.Site("Bifrost.Gracz", ex); }
            Player lp = Player.m_localPlayer;
            if (lp != null && lp.GetPlayerID() == pid)
            {
                ZNetView nv = lp.GetComponent<ZNetView>();
                if (nv != null && nv.IsValid()) return nv.GetZDO();
            }
            return null;
        }

        /// <summary>
        /// The package is rewound to position 0 so the reader starts at the code field. A reply
        /// addressed to this process's own session is handled directly without the network; any
        /// other goes out as a routed RPC to the sender.
        /// </summary>
        internal static void ServerReply(long sender, long nonce, int code, int price, ZDO device,
            string target = "", bool withPos = false, float x = 0f, float y = 0f, float z = 0f)
        {
            ZPackage pkg = PackReply(nonce, code, price, device, target, withPos, x, y, z);
            pkg.SetPos(0);
            if (ZNet.instance != null && sender == ZDOMan.GetSessionID())
            {
                OnServerReply(sender, pkg);
                return;
            }
            if (ZRoutedRpc.instance != null)
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcSrvReply, pkg);
        }

        /// <summary>
        /// Wire layout: code, nonce, price, device user id, device id, target text, withPos flag,
        /// then three floats only when withPos is set. OnServerReply reads in exactly this order,
        /// so both must change together. A null device sends zero ids.
        /// </summary>
        private static ZPackage PackReply(long nonce, int code, int price, ZDO device,
            string target, bool withPos = false, float x = 0f, float y = 0f, float z = 0f)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(code);
            pkg.Write(nonce);
            pkg.Write(price);
            pkg.Write(device != null ? device.m_uid.UserID : 0L);
            pkg.Write(device != null ? device.m_uid.ID : 0L);
            pkg.Write(target ?? "");
            pkg.Write(withPos);
            if (withPos) { pkg.Write(x); pkg.Write(y); pkg.Write(z); }
            return pkg;
        }

        /// <summary>
        /// On a client, replies are accepted only from the server peer. Code 8 carries a spot list
        /// and code 11 refunds the nonce and shows a message. Any other code goes to every live
        /// ring whose ZDO id matches, possibly more than one. Unmatched replies go first to the
        /// temporary passage, for ring queries, the "raidho" target or pending nonces, then to a
        /// pedestal with that id. Anything else only logs a warning.
        /// </summary>
        private static void OnServerReply(long sender, ZPackage pkg)
        {
            try
            {
                if (pkg == null) return;
                if (ZNet.instance != null && !ZNet.instance.IsServer())
                {
                    ZNetPeer srv = ZNet.instance.GetServerPeer();
                    if (srv == null || sender != srv.m_uid) return;
                }
                int code = pkg.ReadInt();
                long nonce = pkg.ReadLong();
                int price = pkg.ReadInt();
                long devUser = pkg.ReadLong();
                long devId = pkg.ReadLong();
                string target = pkg.ReadString();
                bool withPos = pkg.ReadBool();
                float x = 0f, y = 0f, z = 0f;
                if (withPos) { x = pkg.ReadSingle(); y = pkg.ReadSingle(); z = pkg.ReadSingle(); }
                if (code == 8)
                {
                    // The spot count follows the standard fields and is rejected outside 0..4096
                    // before the list is read.
                    int cnt = pkg.ReadInt();
                    if (cnt < 0 || cnt > 4096) return;
                    MagiaBifrostMapView.ReplaceSpots(pkg, cnt);
                    return;
                }
                if (code == 11)
                {
                    RefundNonce(nonce);
                    if (Player.m_localPlayer != null)
                    {
                        string msg = target != null && target.Length > 0 ? target : "Drugi koniec się nie otworzył.";
                        Player.m_localPlayer.Message(MessageHud.MessageType.Center, msg);
                    }
                    return;
                }
                bool matched = false;
                for (int i = 0; i < Live.Count; i++)
                {
                    MagiaBifrostPiece p = Live[i];
                    ZDO pz = p != null ? p.Zdo() : null;
                    if (pz != null && pz.m_uid.UserID == devUser && (long)pz.m_uid.ID == devId)
                    { matched = true; p.Accept(code, price, nonce, target, withPos, x, y, z); }
                }
                if (!matched)
                {
                    if (MagiaBifrostTempPassage.IsRingQuery(nonce))
                        MagiaBifrostTempPassage.OnRingQueryReply(code, nonce, price, target, withPos, x, y, z);
                    else if (target == "raidho"
                        || MagiaBifrostTempPassage.IsPending(nonce))
                        MagiaBifrostTempPassage.OnServerReply(code, nonce, price, target, withPos, x, y, z);
                    else
                    {
                        ZDO piedZdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(new ZDOID(devUser, (uint)devId)) : null;
                        if (piedZdo != null && MagiaBifrostPedestalPiece.IsPedestal(piedZdo))
                            MagiaBifrostPedestalPiece.DispatchReply(piedZdo, code, price, nonce, target);
                        else
                            MagiaRunicznaPlugin.Log?.LogWarning("Bifrost.Diag OnServerReply no Live match code=" + code + " uid=" + devUser + "/" + devId + " live=" + Live.Count);
                    }
                }
            }
            catch (Exception ex) { MagiaLog.Site("Bifrost.Odpowiedz", ex); }
        }

    }
}
