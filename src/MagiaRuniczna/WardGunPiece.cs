/*
 * Runs the handshake that decides whether a newly placed ward gun piece keeps its rune, and keeps
 * the per-creator ward count that the decision depends on. A static PendingRune and PendingAt pair
 * hands the rune to the host component created during placement. Awake or Update picks it up, and
 * Start or Update then asks for authorization once the ZDO is valid and has a creator. The ZDO
 * owner decides locally. Otherwise the server claims ownership or hands it to the asker and writes
 * the rune, or refuses and records the refusal. On a refusal the player gets the rune stone back,
 * and the server destroys the piece once told of the refund. MagiaWardGunRegistry counts the
 * creator's authorized guard_stone and WardGun ZDOs for the limit check.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>0.40.744: owner = autorytet ZDO gun_rune; serwer deleguje zapis KGun.</summary>
    internal sealed class MagiaWardGunPieceHost : MonoBehaviour
    {
        /// <summary>
        /// Time.time at which PendingRune was set; a pending rune older than 5 seconds is ignored
        /// by Awake and Update.
        /// </summary>
        internal static float PendingAt;

        /// <summary>
        /// Set once the piece has been destroyed or its item returned, so neither happens twice and
        /// Update stops retrying.
        /// </summary>
        private bool _returned;
        /// <summary>
        /// True once the rune stone has been given back to the local player; later timeouts then
        /// resend the refund notice instead of asking again.
        /// </summary>
        private bool _refundDone625;
        /// <summary>
        /// Guards RestorePlace625 so the saved pending ask is read from player data at most once
        /// per instance.
        /// </summary>
        private bool _restore625;
        /// <summary>
        /// Key in the local player's m_customData built from the ZDO uid; a "_returned" suffix on
        /// it marks that the refund was paid.
        /// </summary>
        private string _pendingKey625;
        /// <summary>
        /// Uid of the peer the ask was sent to, either the server peer or this instance's own uid;
        /// Ack and Nack from any other sender are ignored.
        /// </summary>
        private long _server625;
        /// <summary>
        /// ZDO int holding the refused rune plus one, so 0 means not refused.
        /// </summary>
        private const string Refused625 = "mr_ward_refused625";
        internal int PendingAskRune => _askRune;

        private bool _rpcReady;
        /// <summary>
        /// Rune of the ask still in flight, or -1 when nothing is pending.
        /// </summary>
        private int _askRune = -1;
        /// <summary>
        /// Rune handed over from the placement hook that has not been asked about yet; -1 means
        /// none.
        /// </summary>
        private int _initialRune626 = -1;   // 0.40.745: rune przekazany z Place hook
        private float _askAt;
        /// <summary>
        /// Static hand-off slot, consumed by whichever host instance reads it first within 5
        /// seconds.
        /// </summary>
        internal static int PendingRune = -1;   // 0.40.745: ustawiane przy Ward_Place

        private const string RpcAsk = "MR_WardPlaceAsk";
        private const string RpcAck = "MR_WardPlaceAck";
        private const string RpcNack = "MR_WardPlaceNack";

        /// <summary>Wywoływane z MagiaWardGun żeby upewnić się, że RPC jest gotowe (lokalna kopia FULLOBJ).</summary>
        internal void EnsureRegistered()
        {
            // Registers the RPC handlers only once the network view has a valid ZDO.
            ZNetView nv = GetComponent<ZNetView>();
            if (nv != null && nv.IsValid())
                EnsureRpc(nv);
        }

        private void Awake()
        {
            try
            {
                // 0.40.745: Place hook ustawia PendingRune przed Instantiate.
                if (PendingRune >= 0 && Time.time - PendingAt < 5f && MagiaWardGunRules.Valid(PendingRune))
                {
                    // Clears the static slot so no other piece created later picks up the same
                    // rune.
                    _initialRune626 = PendingRune;
                    PendingRune = -1;
                    MagiaRunicznaPlugin.Log?.LogInfo("WardGunPiece (0.40.745): Awake złapał PendingRune=" + _initialRune626);
                }
                ZNetView nv = GetComponent<ZNetView>();
                if (nv != null && nv.IsValid())
                {
                    EnsureRpc(nv);
                    ZDO z = nv.GetZDO();
                    // 0.40.745: jeśli KGun już jest (reload), wyczyść stale Ask.
                    if (z != null && z.GetInt(MagiaWardGun.KGun, 0) > 0)
                    {
                        MagiaLog.Throttled("ward.awake.kgun", "WardGunPiece (0.40.745): Awake – KGun już ustawiony, skip Ask", 60f, BepInEx.Logging.LogLevel.Info);
                        // A set KGun means the rune was already authorized, so the pending rune is
                        // dropped and no ask is sent.
                        _initialRune626 = -1;
                    }
                }
                else
                {
                    MagiaRunicznaPlugin.Log?.LogInfo("WardGunPiece (0.40.745): Awake – ZNetView jeszcze nie Valid; rune=" + _initialRune626 + " (Ask w Update)");
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaWardGunPieceHost.Awake", e); }
        }

        private void Start()
        {
            // 0.40.747: drugi tick – Awake bywa wcześniej niż ZDO/ZNetView; uniknij odwieszenia hammer-only.
            try
            {
                // Covers the case where the ZDO became valid only after Awake.
                ZNetView nv = GetComponent<ZNetView>();
                if (nv != null && nv.IsValid()) EnsureRpc(nv);
                TryStartAsk626("Start");
            }
            catch (Exception e) { MagiaLog.Site("MagiaWardGunPieceHost.Start", e); }
        }

        private void TryStartAsk626(string where)
        {
            // Sends an ask only when a handed-over rune is waiting, the ZDO is valid with a
            // nonzero creator and KGun is not yet set; every early return keeps the rune so Update
            // can try again next frame.
            if (_initialRune626 < 0) return;
            ZNetView nv = GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid()) return;
            EnsureRpc(nv);
            ZDO z = nv.GetZDO();
            if (z == null) return;
            if (z.GetInt(MagiaWardGun.KGun, 0) > 0) { _initialRune626 = -1; return; }
            long creator = z.GetLong(ZDOVars.s_creator, 0L);
            if (creator == 0L) return;
            // 0.40.747: wystartuj Ask gdy obiekt jest otwarty (owner/host już) albo na serwerze dedykowanym.
            if (!nv.IsOwner())
            {
                // A peer that neither owns the ZDO nor is the server waits; the owner, or the
                // server on its own, sends the ask.
                if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
                // jesteśmy serwerem (dedicated) → wyślij autoryzowany wpis
            }
            int rune = _initialRune626;
            // Consumed before asking so each handed-over rune produces one ask; later retries come
            // from _askRune in Update.
            _initialRune626 = -1;
            MagiaRunicznaPlugin.Log?.LogInfo("WardGunPiece (0.40.747←626): AskPlace from " + where + " rune=" + rune + " creator=" + creator + " owner=" + nv.IsOwner());
            AskPlace(nv, rune);
        }

        /// <summary>
        /// Registers the ask, ack, nack and refund-notice handlers once per instance; _rpcReady
        /// stays false if registration throws, so the next call retries.
        /// </summary>
        private void EnsureRpc(ZNetView nv)
        {
            if (_rpcReady || nv == null) return;
            try
            {
                nv.Register<int>(RpcAsk, RPC_PlaceAsk);
                nv.Register<int>(RpcAck, RPC_PlaceAck);
                nv.Register<int>(RpcNack, RPC_PlaceNack);
                nv.Register<int>("MR_WardRefunded625", RPC_Refunded625);
                _rpcReady = true;
            }
            catch (Exception e) { MagiaLog.Site("MagiaWardGunPieceHost.EnsureRpc", e); }
        }

        /// <summary>
        /// Reloads a pending ask saved in the player's custom data under this ZDO's key, so an ask
        /// survives the piece being unloaded and loaded again.
        /// </summary>
        private void RestorePlace625()
        {
            Player p = Player.m_localPlayer;
            if (_restore625 || p == null) return;
            ZNetView nv = GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid()) return;
            _restore625 = true;
            _pendingKey625 = "MR_ward_place625_" + nv.GetZDO().m_uid;
            string val;
            int rune;
            if (_askRune < 0 && p.m_customData.TryGetValue(_pendingKey625, out val) &&
                int.TryParse(val, out rune) && MagiaWardGunRules.Valid(rune))
            {
                _askRune = rune;
                _refundDone625 = p.m_customData.ContainsKey(_pendingKey625 + "_returned");
                _server625 = ZNet.instance != null && ZNet.instance.GetServerPeer() != null ? ZNet.instance.GetServerPeer().m_uid : ZNet.GetUID();
                // Backdates the ask start by 11 seconds, so the timeout check in Update measures
                // from an earlier time than now.
                _askAt = Time.time - 11f;
            }
        }

        /// <summary>
        /// Records the ask (time, rune, pending key in player data, target server uid) and then
        /// resolves it by one of three routes: local decision when this peer owns the ZDO, direct
        /// decision when it is the server, or an RPC to the server peer. With no server peer it
        /// also decides locally.
        /// </summary>
        private void AskPlace(ZNetView nv, int rune)
        {
            MagiaLog.Once("ward.ask.start." + rune, "WardGunPiece (0.40.755): AskPlace start rune=" + rune, BepInEx.Logging.LogLevel.Warning);
            _askAt = Time.time;
            _askRune = rune;
            Player p = Player.m_localPlayer;
            _pendingKey625 = "MR_ward_place625_" + nv.GetZDO().m_uid;
            // Stores the rune as text in player data so RestorePlace625 can recover the ask later.
            if (p != null) p.m_customData[_pendingKey625] = rune.ToString();
            _server625 = ZNet.instance != null && ZNet.instance.GetServerPeer() != null ? ZNet.instance.GetServerPeer().m_uid : ZNet.GetUID();
            if (nv.IsOwner())
            {
                // 0.40.747: singleplayer / host jest właścicielem ZDO – InvokeRPC do serwera
                // (który jeszcze nie wie o KGun) bywa odrzucony i Ack slot nie przychodzi.
                AuthorizeAsOwnerLocal(nv, rune);
                return;
            }
            if (ZNet.instance != null && ZNet.instance.IsServer())
            {
                AuthorizeOnServer(nv, ZNet.GetUID(), rune);
                return;
            }
            ZNetPeer srv = ZNet.instance != null ? ZNet.instance.GetServerPeer() : null;
            if (srv != null)
            {
                nv.InvokeRPC(srv.m_uid, RpcAsk, new object[] { rune });
            }
            else
            {
                AuthorizeOnServer(nv, ZNet.GetUID(), rune);
            }
        }

        /// <summary>
        /// Lets the ZDO owner make the decision that AuthorizeOnServer makes. It skips when KGun is
        /// already set, refunds when a refusal is already recorded, refuses when the creator is
        /// over the limit, and otherwise writes the rune.
        /// </summary>
        private void AuthorizeAsOwnerLocal(ZNetView nv, int rune)
        {
            try
            {
                ZDO z = nv.GetZDO();
                // Reads the creator from the ZDO; the limit is counted for that creator and leaves
                // out this piece's own uid.
                if (z == null || !MagiaWardGunRules.Valid(rune)) return;
                long creator = z.GetLong(ZDOVars.s_creator, 0L);
                if (z.GetInt(MagiaWardGun.KGun, 0) > 0)
                {
                    _askRune = -1;
                    MagiaRunicznaPlugin.Log?.LogInfo("WardGunPiece (0.40.750): owner – KGun już jest, skip");
                    return;
                }
                if (z.GetInt(Refused625, 0) > 0)
                {
                    MagiaLog.Once("ward.refused." + nv.GetZDO().m_uid, "WardGunPiece (0.40.755): owner – refused earlier", BepInEx.Logging.LogLevel.Warning);
                    _askRune = -1;
                    LocalRefuseRefund(rune);
                    return;
                }
                int pv = MagiaWardGunRegistry.CountOwnedGlobal(creator, z.m_uid);
                if (!MagiaWardReturnRules.AcceptHammerPlace(pv, MagiaDrzewka.WardMaxFor(creator)))
                {
                    MagiaWardGunRegistry.LogRefuse("limit_5_place_owner", creator, pv);
                    // Records the refusal as rune plus one, e.g. rune 3 is stored as 4, so a later
                    // RPC_Refunded625 for rune 3 matches it.
                    z.Set(Refused625, rune + 1);
                    LocalRefuseRefund(rune);
                    // 0.40.748: też zapytaj serwer (może i tak wpisać Refused / odesłać runę).
                    try
                    {
                        ZNetPeer srv = ZNet.instance != null ? ZNet.instance.GetServerPeer() : null;
                        if (srv != null) nv.InvokeRPC(srv.m_uid, RpcAsk, new object[] { rune });
                    }
                    catch (Exception ex) { MagiaLog.Site("MagiaWardGunPiece.LimitAskServer", ex); }
                    return;
                }
                // KGun keeps the rune plus one, so 0 stays free to mean unset; KZapas is set to 0
                // only when the key is absent, so an existing value is kept.
                z.Set(MagiaWardGun.KGun, rune + 1, false);
                z.Set(MagiaWardGun.KCap, 400f);
                if (z.GetFloat(MagiaWardGun.KZapas, -1f) < 0f) z.Set(MagiaWardGun.KZapas, 0f);
                MagiaWardGun comp = GetComponent<MagiaWardGun>();
                if (comp != null) comp.ForceRefresh();
                _askRune = -1;
                Player p = Player.m_localPlayer;
                // The pending key is cleared only after a successful write, so a failed attempt
                // can still be restored and retried.
                if (p != null && _pendingKey625 != null) p.m_customData.Remove(_pendingKey625);
                MagiaRunicznaPlugin.Log?.LogInfo("WardGunPiece (0.40.750←626): owner zapisał KGun=" + rune + " lokalnie (bez RPC Ask)");
            }
            catch (Exception e) { MagiaLog.Site("MagiaWardGunPieceHost.AuthorizeAsOwnerLocal", e); }
        }

        /// <summary>
        /// Each frame it registers the RPCs, takes a handed-over rune if Awake missed it, tries to
        /// start the ask, restores a saved ask, and then watches the ZDO for the outcome of the ask
        /// in flight.
        /// </summary>
        private void Update()
        {
            try
            {
                ZNetView nv = GetComponent<ZNetView>();
                if (nv != null && nv.IsValid()) EnsureRpc(nv);
                // 0.40.745 fallback: spróbuj skonsumować PendingRune, jeśli Awake nie złapał.
                if (_initialRune626 < 0 && PendingRune >= 0 && Time.time - PendingAt < 5f && MagiaWardGunRules.Valid(PendingRune))
                {
                    _initialRune626 = PendingRune;
                    PendingRune = -1;
                    MagiaRunicznaPlugin.Log?.LogInfo("WardGunPiece (0.40.745): Update przejął PendingRune=" + _initialRune626);
                }
                TryStartAsk626("Update");
                RestorePlace625();
                // Everything below runs only while an ask is pending and the piece has not been
                // returned.
                if (_askRune < 0 || _returned) return;
                if (nv == null || !nv.IsValid()) return;
                ZDO z = nv.GetZDO();
                bool authorized = z != null && z.GetInt(MagiaWardGun.KGun, 0) > 0;
                // Another peer may have written KGun already, so seeing it set ends the wait and
                // removes the saved pending key.
                if (authorized)
                {
                    Player p = Player.m_localPlayer;
                    if (p != null && _pendingKey625 != null) p.m_customData.Remove(_pendingKey625);
                    _askRune = -1;
                    return;
                }
                // A recorded refusal also ends the wait; the refund is handled by the Nack path.
                if (z != null && z.GetInt(Refused625, 0) > 0) { _askRune = -1; return; }
                // On timeout, either repeat the refund notice to the recorded server (resetting
                // the timer) or send the whole ask again.
                if (!MagiaWardReturnRules.PlaceAskTimedOut(_askAt, Time.time, authorized)) return;
                if (_refundDone625) { _askAt = Time.time; nv.InvokeRPC(_server625, "MR_WardRefunded625", new object[] { _askRune }); }
                else AskPlace(nv, _askRune);
            }
            catch (Exception e) { MagiaLog.Site("MagiaWardGunPieceHost.Update", e); }
        }

        private void RPC_PlaceAsk(long sender, int rune)
        {
            try
            {
                // Only the server acts on an ask; any other receiver ignores it.
                if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
                ZNetView nv = GetComponent<ZNetView>();
                if (nv == null || !nv.IsValid()) return;
                EnsureRpc(nv);
                AuthorizeOnServer(nv, sender, rune);
            }
            catch (Exception e) { MagiaLog.Site("MagiaWardGunPieceHost.RPC_PlaceAsk", e); }
        }

        /// <summary>
        /// Decides an ask on the server. The sender must control the character that created the
        /// piece and the rune must be valid. An existing KGun is confirmed with an Ack and an
        /// existing refusal is repeated with a Nack, both carrying the stored rune. Otherwise the
        /// limit is checked and, if the creator is under it, the rune is written.
        /// </summary>
        private void AuthorizeOnServer(ZNetView nv, long sender, int rune)
        {
            ZDO z = nv.GetZDO();
            if (z == null) return;
            long creator = z.GetLong(ZDOVars.s_creator, 0L);
            if (!MagiaWardGunRules.Valid(rune) || !MagiaPeerIdentity.ControlsCharacter(sender, creator))
            {
                MagiaWardGunRegistry.LogRefuse("place_zly_nadawca", creator, 0);
                MagiaRunicznaPlugin.Log?.LogInfo("WardGunPiece (0.40.745): Authorize ODRZUCONE rune=" + rune + " sender=" + sender + " creator=" + creator + " valid=" + MagiaWardGunRules.Valid(rune));
                {
                    // 0.40.747: silny NACK – singleplayer (sender==localUid) oraz dowolny poprawny wpis (jeśli autoryzacja odpadła przejściowo).
                    if (MagiaWardGunRules.Valid(rune))
                    {
                        try
                        {
                            // When the sender is this same instance there is no peer to send to,
                            // so the nack handler is called directly.
                            if (sender == ZNet.GetUID()) RPC_PlaceNack(sender, rune);
                            else nv.InvokeRPC(sender, RpcNack, new object[] { rune });
                        }
                        catch (Exception e) { MagiaLog.Site("MagiaWardGunPieceHost.NackForce", e); }
                    }
                }
                return;
            }
            MagiaRunicznaPlugin.Log?.LogInfo("WardGunPiece (0.40.745): Authorize OK rune=" + rune + " sender=" + sender + " creator=" + creator);
            if (z.GetInt(MagiaWardGun.KGun, 0) > 0)
            {
                // Acks with the rune already stored rather than the one asked for, e.g. a stored
                // KGun of 6 confirms rune 5.
                Ack(nv, sender, z.GetInt(MagiaWardGun.KGun, 0) - 1);
                return;
            }
            if (z.GetInt(Refused625, 0) > 0) { Nack(nv, sender, z.GetInt(Refused625, 0) - 1); return; }
            int pv = MagiaWardGunRegistry.CountOwnedGlobal(creator, z.m_uid);
            // CountOwnedGlobal returns 999 when its scan fails or cannot finish, so the limit
            // check then refuses the placement.
            if (!MagiaWardReturnRules.AcceptHammerPlace(pv, MagiaDrzewka.WardMaxFor(creator))) { MagiaWardGunRegistry.LogRefuse("limit_5_place", creator, pv); Nack(nv, sender, rune); return; }

            // The server tries to own the ZDO so it can write KGun itself.
            try { if (!nv.IsOwner()) nv.ClaimOwnership(); } catch (Exception e) { MagiaLog.Site("MagiaWardGunPieceHost.Claim", e); }

            if (nv.IsOwner())
            {
                z.Set(MagiaWardGun.KGun, rune + 1, false);
                z.Set(MagiaWardGun.KCap, 400f);
                z.Set(MagiaWardGun.KZapas, 0f);
                MagiaWardGun comp = GetComponent<MagiaWardGun>();
                if (comp != null) comp.ForceRefresh();
            }
            else
            {
                // If the claim did not take effect, ownership goes to the sender, whose
                // RPC_PlaceAck writes KGun because it is then the owner.
                try { z.SetOwner(sender); } catch (Exception e) { MagiaLog.Site("MagiaWardGunPieceHost.SetOwner", e); }
                MagiaRunicznaPlugin.Log?.LogInfo("WardGunPiece (0.40.744): serwer autoryzował runę " + rune + " – zapis KGun u właściciela ZDO.");
            }

            _askRune = -1;
            Ack(nv, sender, rune);
        }

        /// <summary>
        /// Sends the confirmation to the asker; when the asker is this instance, the host component
        /// on the same view handles it directly instead of going through an RPC.
        /// </summary>
        private static void Ack(ZNetView nv, long sender, int rune)
        {
            try
            {
                MagiaRunicznaPlugin.Log?.LogInfo("WardGunPiece (0.40.745): Ack → sender=" + sender + " rune=" + rune);
                if (sender == ZNet.GetUID())
                {
                    // Singleplayer: host == client, ale nie ma peera; wywołaj handler lokalnie.
                    MagiaWardGunPieceHost h = nv != null ? nv.GetComponent<MagiaWardGunPieceHost>() : null;
                    if (h != null) h.RPC_PlaceAck(sender, rune);
                    return;
                }
                nv.InvokeRPC(sender, RpcAck, new object[] { rune });
            }
            catch (Exception e) { MagiaLog.Site("MagiaWardGunPieceHost.Ack", e); }
        }

        /// <summary>
        /// Records the refusal in the ZDO and informs the asker. It does nothing if this peer
        /// cannot become owner, because only the owner can write Refused625.
        /// </summary>
        private void Nack(ZNetView nv, long sender, int rune)
        {
            if (nv == null || !nv.IsValid()) return;
            if (!nv.IsOwner()) nv.ClaimOwnership();
            if (!nv.IsOwner()) return;
            nv.GetZDO().Set(Refused625, rune + 1);
            if (sender == ZNet.GetUID()) { RPC_PlaceNack(sender, rune); return; }
            nv.InvokeRPC(sender, RpcNack, new object[] { rune });
        }

        /// <summary>
        /// Gives the rune stone back to the local player at most once. It returns true if the
        /// refund was already made, either in this instance or as recorded by the "_returned"
        /// marker in player data. It returns false when there is no player, the rune is invalid or
        /// MagiaWardStone.Give fails, so callers stop before telling the server.
        /// </summary>
        private bool RefundUnauthorized(int rune)
        {
            if (_refundDone625) return true;
            Player p = Player.m_localPlayer;
            if (p != null && _pendingKey625 != null && p.m_customData.ContainsKey(_pendingKey625 + "_returned")) { _refundDone625 = true; return true; }
            if (p == null || !MagiaWardGunRules.Valid(rune) || !MagiaWardStone.Give(p, rune)) return false;
            _refundDone625 = true;
            // The marker outlives this instance, so a reloaded piece will not pay the refund a
            // second time.
            if (_pendingKey625 != null) p.m_customData[_pendingKey625 + "_returned"] = "1";
            p.Message(MessageHud.MessageType.Center, MagiaLang.Tr("Limit 5 Mocy Strażnika"));
            return true;
        }

        /// <summary>
        /// Server side of the refund notice. It destroys the piece only when KGun is unset, the
        /// recorded refusal equals the refunded rune plus one, and the sender controls the creator.
        /// </summary>
        private void RPC_Refunded625(long sender, int rune)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            ZNetView nv = GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid()) return;
            ZDO z = nv.GetZDO();
            if (z.GetInt(MagiaWardGun.KGun, 0) > 0 || z.GetInt(Refused625, 0) != rune + 1 || !MagiaPeerIdentity.ControlsCharacter(sender, z.GetLong(ZDOVars.s_creator, 0L))) return;
            if (!nv.IsOwner()) nv.ClaimOwnership();
            if (nv.IsOwner()) DestroyUnauthorized(nv);
        }

        /// <summary>
        /// Destroys the piece at most once; ZNetScene.Destroy is used when a scene exists, so the
        /// removal goes through the networked scene.
        /// </summary>
        private void DestroyUnauthorized(ZNetView nv)
        {
            try
            {
                if (_returned) return;
                _returned = true;
                if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
                else UnityEngine.Object.Destroy(gameObject);
            }
            catch (Exception e) { MagiaLog.Site("MagiaWardGunPieceHost.DestroyUnauthorized", e); }
        }

        private void RPC_PlaceAck(long sender, int rune)
        {
            try
            {
                // Accepts only an Ack from the peer the ask went to, for the rune asked (or with
                // no ask pending), and only before any refund; otherwise a late Ack could keep a
                // piece that was already refunded.
                if (sender != _server625 || (_askRune >= 0 && _askRune != rune) || _refundDone625) return;
                if (Player.m_localPlayer != null && _pendingKey625 != null) Player.m_localPlayer.m_customData.Remove(_pendingKey625);
                _askRune = -1;
                ZNetView nv = GetComponent<ZNetView>();
                if (nv != null && nv.IsValid() && MagiaWardGunRules.Valid(rune))
                {
                    ZDO z = nv.GetZDO();
                    // 0.40.745: Ack może przyjść do klienta (np. po serwerowym fallbacku).
                    // Zapisz runę lokalnie tylko jeśli JESTEŚMY właścicielem ZDO (client nie jest Owner).
                    if (z != null && z.GetInt(MagiaWardGun.KGun, 0) <= 0 && nv.IsOwner())
                    {
                        z.Set(MagiaWardGun.KGun, rune + 1, false);
                        z.Set(MagiaWardGun.KCap, 400f);
                        if (z.GetFloat(MagiaWardGun.KZapas, -1f) < 0f) z.Set(MagiaWardGun.KZapas, 0f);
                        MagiaRunicznaPlugin.Log?.LogInfo("WardGunPiece (0.40.745): KGun=" + rune + " zapisany u właściciela.");
                    }
                }
                // Refreshes the gun component whether or not this peer wrote KGun, so it picks up
                // a value written by another owner.
                MagiaWardGun comp = GetComponent<MagiaWardGun>();
                if (comp != null) comp.ForceRefresh();
            }
            catch (Exception e) { MagiaLog.Site("MagiaWardGunPieceHost.RPC_PlaceAck", e); }
        }

        /// <summary>0.40.748: lokalny NACK (klient jest ZNet.IsServer() bo host-of-one).
        /// Zwraca runę, zgłasza zwrot serwerowi i (jako właściciel) usuwa obiekt przez ZNetScene.</summary>
        private void LocalRefuseRefund(int rune)
        {
            try
            {
                // Marks the rune as pending so Update keeps the refund cycle going, and
                // RefundUnauthorized then pays it at most once.
                _askRune = rune;
                if (!RefundUnauthorized(rune)) return;
                ZNetView nv = GetComponent<ZNetView>();
                if (nv == null || !nv.IsValid()) return;
                // The server handles its own refund notice directly; other peers send it to the
                // recorded server uid.
                if (ZNet.instance != null && ZNet.instance.IsServer()) RPC_Refunded625(ZNet.GetUID(), rune);
                else if (_server625 != 0L) nv.InvokeRPC(_server625, "MR_WardRefunded625", new object[] { rune });
                if (MagiaWardReturnRules.LocalOwnerDestroyAfterRefund_NEW && nv.IsOwner()) DestroyUnauthorized(nv);
            }
            catch (Exception e) { MagiaLog.Site("MagiaWardGunPiece.LocalRefuseRefund", e); }
        }

        private void RPC_PlaceNack(long sender, int rune)
        {
            try
            {
                // Accepts a Nack from the recorded server or from this instance itself; anything
                // else is ignored.
                bool fromServer = sender == _server625;
                bool selfSp = sender == ZNet.GetUID();
                if (!fromServer && !selfSp) return;
                if (_askRune >= 0 && _askRune != rune && fromServer) return;
                // 0.40.748: singleplayer (sender == localUid) – host jest też właścicielem ZDO;
                // nie używaj InvokeRPC(localPeerUid=negative) na nieistniejącym peery.
                if (selfSp) { LocalRefuseRefund(rune); return; }
                // A Nack from the server is only acted on while its rune matches the pending ask,
                // so no refund is paid without a pending ask.
                if (_askRune != rune) return;
                if (!RefundUnauthorized(rune)) return;
                ZNetView nv = GetComponent<ZNetView>();
                if (nv == null || !nv.IsValid()) return;
                if (ZNet.instance != null && ZNet.instance.IsServer()) RPC_Refunded625(ZNet.GetUID(), rune);
                else nv.InvokeRPC(_server625, "MR_WardRefunded625", new object[] { rune });
            }
            catch (Exception e) { MagiaLog.Site("MagiaWardGunPieceHost.RPC_PlaceNack", e); }
        }

        /// <summary>
        /// Hands out the rune stone when the piece is taken down. MaySpawnReturnAfterRefuse_NEW
        /// decides from the refusal flag, ownership and _returned whether a return is allowed. The
        /// rune comes from KGun minus one, so an unset KGun gives -1 and the stone is made without
        /// a rune set.
        /// </summary>
        internal void ReturnItem()
        {
            try
            {
            ZNetView nv = GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid()) return;
            ZDO z = nv.GetZDO();
            if (!MagiaWardReturnRules.MaySpawnReturnAfterRefuse_NEW(z != null && z.GetInt(Refused625, 0) > 0, nv.IsOwner(), _returned)) return;
            _returned = true;
            int rune = z.GetInt(MagiaWardGun.KGun, 0) - 1;
            // 0.40.712: Gebo – opróżnij zawartość skarbca na ziemię przy rozbiórce.
            try
            {
                // The vault is spilled only when the stored rune equals 21.
                if (MagiaWardGunRules.Valid(rune) && rune == 21)
                {
                    MagiaWardGeboChest.SpillVaultToWorld(z, base.transform.position);
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaWardGunPiece.ReturnItem#geboSpill", e); }
            // Without the stone prefab, or without an ItemDrop on it, the recipe materials are
            // dropped instead.
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("MagiaRuniczna_WardStone") : null;
            if (prefab == null)
            {
                // bundle error 625: rune stone nie ma – surowce z recipe.
                MagiaWardRecover.DropRecipeMaterials(base.transform.position + Vector3.up * 0.5f);
                MagiaRunicznaPlugin.Log?.LogWarning("Ward ReturnItem: brak prefabu MagiaRuniczna_WardStone – drop surowców.");
                return;
            }
            ItemDrop drop = prefab.GetComponent<ItemDrop>();
            if (drop == null) { MagiaWardRecover.DropRecipeMaterials(base.transform.position + Vector3.up * 0.5f); return; }
            // Clones the prefab's item data so the changes to stack, custom data and rune do not
            // touch the shared prefab item.
            ItemDrop.ItemData data = drop.m_itemData.Clone();
            data.m_dropPrefab = prefab;
            data.m_stack = 1;
            Dictionary<string, string> custom = MagiaWardReturnRules.CustomDataFromZdoRune(rune);
            data.m_customData = custom;
            if (MagiaWardGunRules.Valid(rune)) MagiaWardStone.SetRune(data, rune, null);
            // The drop goes through ItemDrop.DropItem, half a unit above the piece, only when
            // PreferDropItemApi_NEW is set.
            if (MagiaDropItemRules.PreferDropItemApi_NEW) ItemDrop.DropItem(data, 1, base.transform.position + Vector3.up * 0.5f, Quaternion.identity);
            }
            catch (Exception e) { MagiaLog.Site("MagiaWardGunPieceHost.ReturnItem", e); }
        }
    }

    /// <summary>Licznik limitu Mocy Strażnika (guard_stone + WardGun tego samego twórcy).</summary>
    internal static class MagiaWardGunRegistry
    {
        /// <summary>
        /// Time before which LogRefuse stays silent; shared by all refusal reasons.
        /// </summary>
        private static float s_logAt;
        /// <summary>
        /// Counts the ZDOs created by pid that carry a KGun, over both guard_stone and
        /// MagiaRuniczna_WardGun, leaving out exclude. It returns 999 when pid is 0, ZDOMan is
        /// missing, either scan throws, or a scan does not finish within 512 iterations, so callers
        /// checking the limit refuse in those cases.
        /// </summary>
        internal static int CountOwnedGlobal(long pid, ZDOID exclude)
        {
            if (pid == 0L || ZDOMan.instance == null) return 999;
            // s_buf is a shared static list; both scans append to it in turn, so it must be
            // cleared before each count.
            s_buf.Clear(); int next = 0; int loops = 0; int total;
            try
            {
                bool stateless = false;
                bool end;
                do
                {
                    if (loops++ >= 512) break;
                    end = ZDOMan.instance.GetAllZDOsWithPrefabIterative("guard_stone", s_buf, ref next);
                    stateless = end;
                } while (!end);
                // An unfinished guard_stone scan is treated as over the limit rather than counted
                // partially.
                if (!stateless) return 999;
                // The WardGun scan uses its own cursor starting at 0, so it starts from the
                // beginning independently of the guard_stone scan.
                int nextGun = 0;
                loops = 0;
                stateless = false;
                do
                {
                    if (loops++ >= 512) break;
                    end = ZDOMan.instance.GetAllZDOsWithPrefabIterative("MagiaRuniczna_WardGun", s_buf, ref nextGun);
                    stateless = end;
                } while (!end);
                if (!stateless) return 999;
            }
            catch (Exception e) { MagiaLog.Site("MagiaWardGunRegistry.Scan", e); return 999; }
            total = 0;
            foreach (ZDO z in s_buf)
            {
                if (z == null || !z.IsValid()) continue;
                if (exclude != ZDOID.None && z.m_uid == exclude) continue;
                // Only ZDOs with KGun set are counted, so a guard_stone without a KGun adds
                // nothing.
                if (z.GetInt(MagiaWardGun.KGun, 0) <= 0) continue;
                long creator = z.GetLong(ZDOVars.s_creator, 0L);
                if (creator != pid) continue;
                // 0.40.755: zwykły guard + oba prefaby z tym samym creatorem.
                total++;
            }
            return total;
        }

        /// <summary>
        /// Logs a refusal at most once every 5 seconds across all reasons; refusals in between are
        /// dropped silently.
        /// </summary>
        internal static void LogRefuse(string why, long pid, int owned)
        {
            if (Time.time < s_logAt) return;
            s_logAt = Time.time + 5f;
            MagiaRunicznaPlugin.Log?.LogWarning("Moc Straznika: odrzut " + why + " pid=" + pid + " owned=" + owned);
        }
        private static readonly System.Collections.Generic.List<ZDO> s_buf = new System.Collections.Generic.List<ZDO>(64);
    }
}
