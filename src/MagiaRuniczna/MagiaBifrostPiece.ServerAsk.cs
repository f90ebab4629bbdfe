/*
 * Handles requests about ring devices on the server side, and returns a mounted heart when a ring
 * is demolished. AskAbout and AskAboutExt pack a request; on the host it goes straight into
 * OnServerAsk, and on a client it is sent by routed RPC to the server peer. OnServerAsk reads the
 * request, checks the ring, the sender and distance and wards, then sends each kind to a handler
 * such as ServerPointJump, ServerConsumeJumpCharge or ServerCommit, or to its own two-device open
 * path. Handlers share state through keys on the ring and target ZDOs (hold nonce, hold deadline,
 * payer, reply-to, done marks) and through the payer player's KBook string. When the server cannot
 * write a ZDO, AskOwner passes the change to its owner. An open runs in two steps: a request
 * places a hold and collects essence, and a later kind 3 request (ServerCommit) opens once the
 * payer's record allows it.
 */
using SoftReferenceableAssets;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx;
using HarmonyLib;
using Jotunn.Extensions;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.SceneManagement;
using Random = UnityEngine.Random;

namespace MagiaRuniczna;

public partial class MagiaBifrostPiece : MonoBehaviour, Hoverable, Interactable
{
    /// <summary>
    /// Runs when the piece is destroyed. It clears the ring's link, and if a heart is mounted it
    /// resets the heart state, returns or drops the heart, and updates the local player's record.
    /// </summary>
    private void OnPieceDestroyed()
    {
        try
        {
            ZDO z = Zdo();
            Vector3 at = transform.position;
            // The link is cleared even when no heart is mounted, because this runs before the
            // heart check.
            if (z != null) MagiaBifrostPedestalPiece.ClearLinkFromRing(z);
            if (z == null || z.GetInt(KHeart, 0) == 0) return;
            int left = z.GetInt(KCharges, 0);
            int max = MagiaBifrostBoot.HeartChargesMax();
            // The ZDO id parts are read before the heart flags are cleared, so MarkHeartReturned
            // can still match record entries for this device.
            long hu = z.m_uid.UserID; long hi = z.m_uid.ID;
            // The heart flag and charges are reset only when this peer may write the ZDO.
            // Otherwise they stay as they were, but the heart is still handled below.
            if (CanWrite(z))
            {
                z.Set(KHeart, 0);
                z.Set(KCharges, 0);
            }
            // DemolishReturnsHeart decides from the remaining charges against the configured
            // maximum. When it returns false the heart is used up and nothing is given back.
            bool full = MagiaBifrostAuthRules.DemolishReturnsHeart(true, left, max);
            if (full)
            {
                // pełna żywotność -> serce do ekwipunku rozbierającego
                bool back = false;
                Player p = Player.m_localPlayer;
                // Only the local player gets the item, and only if it stands within 12 m of the
                // device (a 3D distance).
                if (p != null && Vector3.Distance(p.transform.position, at) <= 12f)
                {
                    back = GiveBack(p.GetInventory(), "MagiaRuniczna_RuniczneSerce", 1);
                    if (back) MagiaRunicznaPlugin.Log?.LogInfo(
                        "Bifrost: rozbiórka — serce pełne " + left + "/" + max +
                        " wróciło do ekwipunku.");
                }
                // A full heart falls to the ground when there is no local player near enough or
                // GiveBack reports failure.
                if (!back)
                {
                    DropHeartAt(at);
                    MagiaRunicznaPlugin.Log?.LogInfo(
                        "Bifrost: rozbiórka — serce pełne wypadło przy urządzeniu.");
                }
            }
            else
            {
                MagiaRunicznaPlugin.Log?.LogInfo(
                    "Bifrost: rozbiórka — serce zużyte (" + left + "/" + max +
                    "), bez zwrotu.");
            }
            // This is reached in both branches, so record entries are rewritten even when the
            // heart was used up.
            MarkHeartReturned(hu, hi);
        }
        catch (Exception e) { MagiaLog.Site("Bifrost.RozbiorkaSerce", e); }
    }

    /// <summary>
    /// Rewrites the local player's own mr_bf_ksiega string. Each entry whose device id matches and
    /// whose status is 'h' or 'H' is rewritten by PutFull with status 'q' under that entry's nonce.
    /// It does nothing unless the local player's ZNetView is valid and owned here, because only the
    /// owner may write that ZDO.
    /// </summary>
    private static void MarkHeartReturned(long user, long id)
    {
        try
        {
            Player p = Player.m_localPlayer;
            if (p == null) return;
            ZNetView nv = p.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;
            ZDO mine = nv.GetZDO();
            if (mine == null) return;
            List<MagiaBifrostAuthRules.Debt> es = new List<MagiaBifrostAuthRules.Debt>();
            // Each fills the list from one snapshot of the string. Each write below reads the
            // current string again, so when several entries match, every rewrite is kept.
            MagiaBifrostAuthRules.Each(mine.GetString("mr_bf_ksiega", ""), es);
            for (int i = 0; i < es.Count; i++)
            {
                MagiaBifrostAuthRules.Debt d = es[i];
                if (d.User != user || d.Id != id) continue;
                if (d.Status != 'h' && d.Status != 'H') continue;
                mine.Set("mr_bf_ksiega",
                    MagiaBifrostAuthRules.PutFull(
                        mine.GetString("mr_bf_ksiega", ""), d.Nonce, 'q', d.User, d.Id, 1));
            }
        }
        catch (Exception e) { MagiaLog.Site("Bifrost.KsiegaSerce", e); }
    }

    /// <summary>
    /// Spawns one heart item 0.5 m above the given point and registers it with
    /// ItemDrop.OnCreateNew. It returns without doing anything when the item prefab or ZNetScene is
    /// not available.
    /// </summary>
    private static void DropHeartAt(Vector3 at)
    {
        try
        {
            GameObject pref = ObjectDB.instance != null
                ? ObjectDB.instance.GetItemPrefab("MagiaRuniczna_RuniczneSerce") : null;
            if (pref == null || ZNetScene.instance == null) return;
            ItemDrop id = UnityEngine.Object.Instantiate(
                pref, at + Vector3.up * 0.5f, Quaternion.identity)
                .GetComponent<ItemDrop>();
            if (id != null) ItemDrop.OnCreateNew(id, false);
        }
        catch (Exception e) { MagiaLog.Site("Bifrost.DropSerce", e); }
    }

    /// <summary>
    /// Shortcut for AskAboutExt with no vector payload. For kind 20 this means no point coordinates
    /// reach the server, so they read as zero.
    /// </summary>
    internal static void AskAbout(ZDOID id, int kind, long nonce, long extraUser, long extraId)
    {
        AskAboutExt(id, kind, nonce, extraUser, extraId, false, 0f, 0f, 0f, 0f, 0f, 0f);
    }

    /// <summary>
    /// Builds the request package and delivers it. The write order (kind, nonce, ZDOID, extraUser,
    /// extraId, then six floats when withSix is set) must match the read order in OnServerAsk.
    /// </summary>
    internal static void AskAboutExt(ZDOID id, int kind, long nonce, long extraUser, long extraId,
        bool withSix, float a0, float a1, float a2, float b0, float b1, float b2)
    {
        try
        {
            // The RPC handler must be registered before anything is sent or received.
            EnsureServerRpc();
            if (ZRoutedRpc.instance == null || ZNet.instance == null)
            {
                Say(Player.m_localPlayer, "brak serwera");
                return;
            }
            ZPackage pkg = new ZPackage();
            pkg.Write(kind);
            pkg.Write(nonce);
            pkg.Write(id);
            pkg.Write(extraUser);
            pkg.Write(extraId);
            // For kind 20, OnServerAsk reads only the first two floats, a0 and a1, as the point's
            // X and Z.
            if (withSix)
            {
                pkg.Write(a0);
                pkg.Write(a1);
                pkg.Write(a2);
                pkg.Write(b0);
                pkg.Write(b1);
                pkg.Write(b2);
            }
            if (ZNet.instance.IsServer())
            {
                // The package was just written, so its position is at the end. Rewinding to 0 lets
                // OnServerAsk read it from the start when the host handles it directly.
                pkg.SetPos(0);
                // On the host, the sender is its own session id, so replies and checks treat the
                // host like any other peer.
                OnServerAsk(ZDOMan.GetSessionID(), pkg);
            }
            else
            {
                ZNetPeer server = ZNet.instance.GetServerPeer();
                if (server == null)
                {
                    Say(Player.m_localPlayer, "brak serwera");
                    return;
                }
                ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, RpcSrv, pkg);
            }
        }
        catch (Exception e) { MagiaLog.Site("Bifrost.Pytanie", e); }
    }

    /// <summary>
    /// The server's entry point for every request kind. It decodes the package, rejects bad rings
    /// and zero nonces, runs the distance and ward gate, sends each kind to its handler, and
    /// otherwise runs the two-device open path.
    /// </summary>
    private static void OnServerAsk(long sender, ZPackage pkg)
    {
        try
        {
            if (pkg == null || ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null) return;
            // When the feature is turned off, the reply goes out with nonce 0L, because the
            // package has not been read yet.
            if (MagiaBifrostBoot.EnabledCfg != null && !MagiaBifrostBoot.EnabledCfg.Value)
            {
                ServerReply(sender, 0L, 10, 0, null, "Bifrost jest wyłączony.", false, 0f, 0f, 0f);
                return;
            }
            int kind = pkg.ReadInt();
            long nonce = pkg.ReadLong();
            ZDOID id = pkg.ReadZDOID();
            long extraUser = pkg.ReadLong();
            long extraId = pkg.ReadLong();
            float pointX = 0f, pointZ = 0f;
            float a0 = 0f, a1 = 0f, a2 = 0f, b0 = 0f, b1 = 0f, b2 = 0f;
            // Extra floats are read only when bytes remain. An older or shorter package leaves
            // them at zero instead of throwing.
            if (kind == 20 && pkg.Size() > pkg.GetPos())
            {
                pointX = pkg.ReadSingle();
                pointZ = pkg.ReadSingle();
            }
            if ((kind == 36 || kind == 37 || kind == 39) && pkg.Size() > pkg.GetPos())
            {
                a0 = pkg.ReadSingle();
                a1 = pkg.ReadSingle();
                a2 = pkg.ReadSingle();
                b0 = pkg.ReadSingle();
                b1 = pkg.ReadSingle();
                b2 = pkg.ReadSingle();
            }
            ZDO ring = ZDOMan.instance.GetZDO(id);
            // A missing ring or a zero nonce gets a reply with code 0 and the ring, if it was
            // found.
            if (ring == null || nonce == 0L)
            {
                ServerReply(sender, nonce, 0, 0, ring, "", false, 0f, 0f, 0f);
                return;
            }
            // Stale device state is cleared before any dispatch, so every handler below sees the
            // cleaned state.
            ClearStaleDeviceState(ring, "OnServerAsk kind=" + kind);
            // Kinds 4, 9 and 3 are handled before the sender lookup and the distance and ward
            // checks, so they skip all of them.
            if (kind == 4) { ServerEnter(sender, ring, nonce); return; }
            if (kind == 9) { ServerLeft(sender, ring); return; }
            if (kind == 3) { ServerCommit(ring, nonce); return; }

            // Every later kind needs a sender with a known, nonzero player id and a position.
            if (!MagiaPillarPiece.SenderInfo(sender, out long pid, out Vector3 senderPos) || pid == 0L)
            {
                MagiaRunicznaPlugin.Log?.LogInfo("Bifrost.Diag OnServerAsk kind=" + kind + " SenderInfo fail");
                ServerReply(sender, nonce, 0, 0, ring, "", false, 0f, 0f, 0f);
                return;
            }
            // Distance is measured on the horizontal plane only. For example, a sender at x=10,
            // z=0 and a ring at x=4, z=8 give dx=6, dz=-8 and dist=10.
            float dx = senderPos.x - ring.GetPosition().x;
            float dz = senderPos.z - ring.GetPosition().z;
            float dist = Mathf.Sqrt(dx * dx + dz * dz);
            bool skipNear = MagiaBifrostAudit905Rules.SkipNearEnough(kind);
            bool near = MagiaBifrostAuthRules.NearEnough(dist);
            // When the sender is too far from the ring, a linked pedestal can still allow the
            // request. pedDist and pedRing stay at -1 when no pedestal is found.
            if (!skipNear && !near)
            {
                bool hasPedestal = false;
                float pedDist = -1f;
                float pedRing = -1f;
                try
                {
                    long pedUser = ring.GetLong("mr_bf_ped_u", 0L);
                    long pedId = ring.GetLong("mr_bf_ped_i", 0L);
                    ZDO ped = pedUser != 0L || pedId != 0L
                        ? ZDOMan.instance.GetZDO(new ZDOID(pedUser, (uint)pedId)) : null;
                    if (ped != null && MagiaBifrostPedestalPiece.IsPedestal(ped))
                    {
                        hasPedestal = true;
                        Vector3 pp = ped.GetPosition();
                        Vector3 rp = ring.GetPosition();
                        pedDist = Mathf.Sqrt((senderPos.x - pp.x) * (senderPos.x - pp.x) + (senderPos.z - pp.z) * (senderPos.z - pp.z));
                        pedRing = Mathf.Sqrt((rp.x - pp.x) * (rp.x - pp.x) + (rp.z - pp.z) * (rp.z - pp.z));
                    }
                }
                catch (Exception e) { MagiaLog.Site("Bifrost.NearPed", e); }
                // NearOk makes the final decision and replaces the first result, using the
                // sender-to-pedestal and pedestal-to-ring distances.
                near = MagiaRaidho925Rules.NearOk(kind, dist, hasPedestal, pedDist, pedRing);
                if (near)
                {
                    MagiaRunicznaPlugin.Log?.LogInfo("Bifrost.Diag OnServerAsk kind=" + kind +
                        " nearViaPedestal ringDist=" + dist.ToString("0.0") +
                        " pedDist=" + pedDist.ToString("0.0") + " pedRing=" + pedRing.ToString("0.0"));
                }
                else if (hasPedestal)
                {
                    MagiaRunicznaPlugin.Log?.LogInfo("Bifrost.Diag OnServerAsk kind=" + kind +
                        " pedestal too far pedDist=" + pedDist.ToString("0.0") + " pedRing=" + pedRing.ToString("0.0"));
                }
            }
            // Kinds that are not exempt must pass both the distance check and the ward check at
            // the ring's position. A failure gets a reply with code 0.
            if (!skipNear && (!near || WardBlocks(ring.GetPosition(), pid)))
            {
                MagiaRunicznaPlugin.Log?.LogInfo("Bifrost.Diag OnServerAsk kind=" + kind +
                    " nearFail dist=" + dist.ToString("0.0") + " ward=" + WardBlocks(ring.GetPosition(), pid));
                ServerReply(sender, nonce, 0, 0, ring, "", false, 0f, 0f, 0f);
                return;
            }

            // Kinds 35 to 39 are handled here, after the gate. Kind 35 passes extraUser cast to
            // int.
            if (kind == 35) { ServerWriteFx(sender, ring, pid, nonce, (int)extraUser); return; }
            if (kind == 38) { ServerCloseWindow(sender, ring, pid, nonce, extraUser); return; }
            if (kind == 36)
            {
                ServerWriteWindow(sender, ring, pid, nonce, extraUser, new Vector3(a0, a1, a2), new Vector3(b0, b1, b2));
                return;
            }
            if (kind == 39)
            {
                MagiaBifrostTempPassage.ServerFindOwnRing(sender, ring, pid, nonce, new Vector3(a0, a1, a2));
                return;
            }
            if (kind == 37)
            {
                MagiaBifrostTempPassage.ServerOpen(sender, ring, pid, nonce, extraUser, extraId,
                    new Vector3(a0, a1, a2), new Vector3(b0, b1, b2));
                return;
            }

            float now = (float)ZNet.instance.GetTimeSeconds();
            if (kind == 8) { ServerList(sender, ring, pid); return; }
            if (kind == 5) { ServerSelect(sender, ring, pid, extraUser, extraId); return; }
            if (kind == 20) { ServerPointJump(sender, ring, pid, nonce, pointX, pointZ, extraUser, extraId); return; }
            if (kind == 21) { ServerConsumeJumpCharge(sender, ring, nonce, pid); return; }
            // Kinds 22, 23 and 30 and above that are still unhandled go to the pedestal handler
            // first. If it returns false, they continue into the two-device open path below.
            if (kind == 22 || kind == 23 || kind >= 30)
            {
                if (MagiaBifrostPedestalPiece.ServerHandle(sender, kind, nonce, ring, extraUser, extraId)) return;
            }

            MagiaBifrostRules.PriceResult price = MagiaBifrostRules.Price(300, MagiaBifrostBoot.Read());
            long selUser = ring.GetLong(KSelUser, 0L);
            long selId = ring.GetLong(KSelId, 0L);
            // target stays null when no second device is selected (both parts zero).
            ZDO target = selUser == 0L && selId == 0L ? null : ZDOMan.instance.GetZDO(new ZDOID(selUser, (uint)selId));
            int prefabHash = PrefabName.GetStableHashCode();
            // Refuses while the ring is marked ready and its KUntil time has not passed yet.
            if (ring.GetInt(KReady, 0) != 0 && now < ring.GetFloat(KUntil, 0f))
            {
                ServerReply(sender, nonce, 10, 0, ring, "Most już otwarty.", false, 0f, 0f, 0f);
                return;
            }
            // except is 0L here, so any live hold on the ring blocks a new open.
            if (HoldBusy(ring, now, 0L))
            {
                ServerReply(sender, nonce, 10, 0, ring, "Ktoś właśnie otwiera.", false, 0f, 0f, 0f);
                return;
            }
            // No selection gives a fixed message. Otherwise TargetProblem checks, from five flags,
            // whether the target exists, is the same prefab, has a charge, is not this ring, and
            // is not warded for the sender.
            string problem = selUser == 0L && selId == 0L
                ? "Najpierw wybierz drugie urządzenie na mapie."
                : MagiaBifrostAuthRules.TargetProblem(
                    target != null,
                    target != null && target.GetPrefab() == prefabHash,
                    target != null && MagiaBifrostPedestalPiece.HasChargeForRing(target),
                    target != null && target.m_uid == ring.m_uid,
                    target != null && !WardBlocks(target.GetPosition(), pid));
            bool hasCharge = MagiaBifrostPedestalPiece.HasChargeForRing(ring);
            if (!price.Known || !hasCharge || problem.Length > 0)
            {
                // The selection is cleared only for these problem texts. Other refusals keep it.
                if (problem == "Nie ma takiego urządzenia." || problem == "Cel się zmienił." ||
                    problem == "Serce wyczerpane – włóż nowe Serce Runiczne w krąg" ||
                    problem == "Serce wyczerpane – włóż nowe Serce Runiczne w piedestał" ||
                    problem == "To urządzenie nie ma serca.")
                {
                    ClearChoice(ring, sender);
                }
                string exhausted = MagiaBifrostPedestalPiece.TryGetLinkedPedestal(ring, out ZDO linkedPedestal)
                    ? "Serce wyczerpane – włóż nowe Serce Runiczne w piedestał"
                    : "Serce wyczerpane – włóż nowe Serce Runiczne w krąg";
                ServerReply(sender, nonce, 10, 0, ring,
                    !price.Known ? price.Reason : !hasCharge ? exhausted : problem, false, 0f, 0f, 0f);
                return;
            }

            // The client's nonce is replaced by a new one from the ring. The hold, the payment and
            // every reply after this point use the new nonce.
            nonce = NextNonce(ring);
            // If collection fails, the reply carries payProblem and no hold is written.
            if (!ServerCollectEssenceForRing(sender, ring, price.Essence, nonce,
                    out MagiaBifrostPedestalRules.PaySrc paySrc, out int _, out string payProblem, (int)extraUser))
            {
                ServerReply(sender, nonce, 10, 0, ring, payProblem, false, 0f, 0f, 0f);
                return;
            }
            bool writeRing = CanWrite(ring);
            bool writeTarget = CanWrite(target);
            // The hold, payer, amount and pay source go onto the ring directly when it can be
            // written. Otherwise AskOwner with kind 1 asks the ring's owner to write the hold.
            if (writeRing)
            {
                ring.Set(KReplyTo, sender);
                ring.Set(KHold, nonce);
                ring.Set(KHoldUntil, now + HoldWindowSec);
                ring.Set(KPayer, pid);
                ring.Set(KAmount, price.Essence);
                ring.Set("mr_bf_pay_src", paySrc == MagiaBifrostPedestalRules.PaySrc.Pedestal ? 1 : 0);
            }
            else
            {
                AskOwner(ring, sender, 1, nonce, now + HoldWindowSec, pid, 0L, 0L);
            }
            // The target gets the same nonce, deadline and payer, so ServerCommit can later
            // confirm that both ends are held under one nonce.
            if (writeTarget)
            {
                target.Set(KHold, nonce);
                target.Set(KHoldUntil, now + HoldWindowSec);
                target.Set(KPayer, pid);
            }
            else
            {
                AskOwner(target, sender, 1, nonce, now + HoldWindowSec, pid, ring.m_uid.UserID, ring.m_uid.ID);
            }
            // If either side had to go through its owner, the client gets code 6 with a waiting
            // message. The success reply is sent only when both writes happened here.
            if (!writeRing || !writeTarget)
            {
                ServerReply(sender, nonce, 6, 0, ring, MagiaBifrostAudit901Rules.WaitingOwnerMessage(), false, 0f, 0f, 0f);
                return;
            }
            MagiaBifrostPiece piece = Find(ring.m_uid.ToString());
            if (piece != null) piece.NoteInside(ring, sender);
            ServerReply(sender, nonce, 1, price.Essence, ring, "", false, 0f, 0f, 0f);
        }
        catch (Exception e) { MagiaLog.Site("Bifrost.Serwer", e); }
    }

    /// <summary>
    /// Opens toward a free map point instead of a second device. It checks the ring's state, finds
    /// the ground height and water depth at the point, checks ward, charge, range and price, and
    /// may take ownership. It then writes the point and hold, collects essence, and replies with
    /// the point's coordinates.
    /// </summary>
    private static void ServerPointJump(long sender, ZDO near, long pid, long nonce, float pointX, float pointZ,
        long prepaidExtra = 0L, long extraEss205 = 0L)
    {
        if (near == null || nonce == 0L || ZNet.instance == null)
        {
            ServerReply(sender, nonce, 0, 0, near, "", false, 0f, 0f, 0f);
            return;
        }
        float now = (float)ZNet.instance.GetTimeSeconds();
        if (near.GetInt(KReady, 0) != 0 && now < near.GetFloat(KUntil, 0f))
        {
            ServerReply(sender, nonce, 10, 0, near, "Most już otwarty.", false, 0f, 0f, 0f);
            return;
        }
        if (HoldBusy(near, now, 0L))
        {
            ServerReply(sender, nonce, 10, 0, near, "Ktoś właśnie otwiera.", false, 0f, 0f, 0f);
            return;
        }
        MagiaBifrostRules.Settings settings = MagiaBifrostBoot.Read();
        Vector3 ringPos = near.GetPosition();
        float dx = pointX - ringPos.x;
        float dz = pointZ - ringPos.z;
        float dist = Mathf.Sqrt(dx * dx + dz * dz);
        float groundY = ringPos.y;
        bool solid = false;
        try
        {
            // The ground comes from GetSolidHeight, probed from 50 m above the higher of the
            // ring's height and the terrain height. When no solid hit is found, the terrain height
            // is used.
            float land = MagiaBifrostLand.WorldHeight(pointX, pointZ, ringPos.y);
            if (ZoneSystem.instance != null)
            {
                solid = ZoneSystem.instance.GetSolidHeight(
                    new Vector3(pointX, Mathf.Max(ringPos.y, land) + 50f, pointZ), out groundY, 1);
            }
            if (!solid) groundY = land;
        }
        catch (Exception e) { MagiaLog.Site("Bifrost.PunktWys", e); }
        // A non-finite height falls back to the ring's own height.
        if (!RaidhoCloudRules.Finite(groundY)) groundY = ringPos.y;
        // Without a ZoneSystem, the water level is set 10 m below the ground. tooDeep also needs
        // solid, which can only be set when a ZoneSystem exists.
        float waterLevel = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : groundY - 10f;
        bool tooDeep = solid && MagiaBifrostAudit905Rules.WaterTooDeep(groundY, waterLevel, 0.5f);
        // The stored destination sits 0.5 m above the ground found.
        Vector3 point = new Vector3(pointX, groundY + 0.5f, pointZ);
        bool warded = WardBlocks(point, pid);
        bool hasCharge = MagiaBifrostPedestalPiece.HasChargeForRing(near);
        // The requested extra is first clamped to the range 0 to 1000, then limited again by
        // MaxExtra, which is based on the open duration and the extension cap.
        int extra = MagiaBifrost4205Rules.Clamp(
            (int)Math.Min(Math.Max(extraEss205, 0L), 1000L),
            MagiaBifrost4205Rules.MaxExtra(MagiaBifrostBoot.OpenSeconds(), MagiaBifrostBoot.ExtendMaxSec));
        bool atStart = false;
        try
        {
            // At the start circle, RangeDistance may give a different distance to the range check
            // than the raw dist.
            atStart = MagiaZywiolakSanctuary.StartCircle(out Vector3 start) &&
                      MagiaBifrost4205Rules.IsStart(true, pointX, pointZ, start.x, start.z);
        }
        catch (Exception e) { MagiaLog.Site("Bifrost.Start205", e); }
        int cost = MagiaBifrost4205Rules.Price(MagiaBifrostBoot.PointEssenceCost(dist, false), extra);
        string problem = MagiaBifrostAuthRules.PointJumpProblem(hasCharge, settings.RangeMeters,
            MagiaBifrost4205Rules.RangeDistance(atStart, dist), cost, cost, true, tooDeep, warded);
        MagiaRunicznaPlugin.Log?.LogInfo("Bifrost.Diag ServerPointJump charge=" + hasCharge +
            " dist=" + dist.ToString("0") + " range=" + settings.RangeMeters + " cost=" + cost +
            " extra=" + extra + " start=" + atStart + " water=" + tooDeep + " ward=" + warded +
            " problem=" + (problem.Length > 0 ? problem : "ok"));
        if (problem.Length > 0)
        {
            ServerReply(sender, nonce, 10, 0, near, problem, false, 0f, 0f, 0f);
            return;
        }
        // If this peer cannot write the ring, the server takes ownership of it when
        // MayForcePointJumpWrite allows. Otherwise the request is refused.
        if (!CanWrite(near))
        {
            if (!MagiaBifrostAuthRules.MayForcePointJumpWrite(ZNet.instance != null && ZNet.instance.IsServer()))
            {
                MagiaRunicznaPlugin.Log?.LogWarning("Bifrost.Diag ServerPointJump no force-write");
                ServerReply(sender, nonce, 10, 0, near, "Serwer nie może zapisać punktu.", false, 0f, 0f, 0f);
                return;
            }
            long ownerWas = near.GetOwner();
            near.SetOwner(ZDOMan.GetSessionID());
            MagiaRunicznaPlugin.Log?.LogInfo("Bifrost.Diag ServerPointJump takeover ownerWas=" + ownerWas +
                " now=" + ZDOMan.GetSessionID());
        }
        // The device selection is cleared, so a later commit sees only the point flag. The point
        // and the hold are written before payment is collected.
        near.Set(KSelUser, 0L);
        near.Set(KSelId, 0L);
        near.Set("mr_bf_punkt", 1);
        near.Set("mr_bf_px", pointX);
        near.Set("mr_bf_py", point.y);
        near.Set("mr_bf_pz", pointZ);
        near.Set(KReplyTo, sender);
        near.Set(KHold, nonce);
        near.Set(KHoldUntil, now + HoldWindowSec);
        near.Set(KPayer, pid);
        if (!ServerCollectEssenceForRing(sender, near, cost, nonce,
                out MagiaBifrostPedestalRules.PaySrc paySrc, out int _, out string payProblem, (int)prepaidExtra))
        {
            ServerReply(sender, nonce, 10, 0, near, payProblem, false, 0f, 0f, 0f);
            return;
        }
        // The amount and the pay source are recorded only after collection succeeds.
        near.Set(KAmount, cost);
        near.Set("mr_bf_pay_src", paySrc == MagiaBifrostPedestalRules.PaySrc.Pedestal ? 1 : 0);
        MagiaRunicznaPlugin.Log?.LogInfo("Bifrost.Diag ServerPointJump code=1 price=" + cost +
            " xz=" + pointX + "," + pointZ + " y=" + point.y.ToString("0.##") + " pay=" + paySrc);
        ServerReply(sender, nonce, 1, cost, near, "punkt", true, point.x, point.y, point.z);
    }

    /// <summary>
    /// Uses the ring's heart charge for a point jump, at most once per nonce. Both the nonce and
    /// the payer must match, or already be recorded as done for this nonce.
    /// </summary>
    private static void ServerConsumeJumpCharge(long sender, ZDO near, long nonce, long pid)
    {
        if (near == null || nonce == 0L) return;
        char mark = MagiaTxRules.DoneFind(near.GetString(KDone, ""), nonce);
        bool alreadyUsed = mark == 'c';
        // A nonce is accepted when it is the current hold or already has an 'o' or 'c' done mark,
        // so the request still works after the hold has been cleared.
        bool nonceOk = near.GetLong(KHold, 0L) == nonce || mark == 'o' || mark == 'c';
        // The payer matches either by player id or by being the peer stored as the reply target.
        bool payerOk = (pid != 0L && near.GetLong(KPayer, 0L) == pid) || near.GetLong(KReplyTo, 0L) == sender;
        if (!MagiaBifrostAudit905Rules.MayConsumeChargeRemote(nonceOk, payerOk, alreadyUsed))
        {
            MagiaRunicznaPlugin.Log?.LogInfo("Bifrost.Diag ServerConsumeJumpCharge deny nonce=" + nonce);
            return;
        }
        // A 'c' mark means the charge was already used, so a repeated request does nothing.
        if (alreadyUsed || !MagiaBifrostPedestalPiece.HasChargeForRing(near))
        {
            MagiaRunicznaPlugin.Log?.LogInfo("Bifrost.Diag ServerConsumeJumpCharge already empty nonce=" + nonce);
            return;
        }
        if (!CanWrite(near))
        {
            // When the ring cannot be written, its owner is asked with kind 21, and only once per
            // nonce.
            if (!AlreadyAsked(near.m_uid, 21, nonce))
                AskOwner(near, sender, 21, nonce, 0f, 0L, 0L, 0L);
            return;
        }
        ConsumeJumpCharge(near, "point-server");
        // The 'c' mark is recorded right after consuming, and it is what stops a second use for
        // this nonce.
        near.Set(KDone, MagiaTxRules.DoneAdd(near.GetString(KDone, ""), nonce, 'c', 12));
    }

    /// <summary>
    /// Server-only second step, triggered by kind 3. It reads the payer's record letter for the
    /// nonce and takes one of three paths: mounting a heart, confirming a point jump, or opening a
    /// two-device bridge. Each path checks that the hold nonce matches and that its deadline has
    /// not passed.
    /// </summary>
    private static void ServerCommit(ZDO near, long nonce)
    {
        if (near == null || nonce == 0L || ZNet.instance == null || !ZNet.instance.IsServer()) return;
        float now = (float)ZNet.instance.GetTimeSeconds();
        bool holdOk = near.GetLong(KHold, 0L) == nonce && now <= near.GetFloat(KHoldUntil, 0f);
        ZDO payer = PlayerZdo(near.GetLong(KPayer, 0L));
        char latest = payer != null ? MagiaBifrostAuthRules.Latest(payer.GetString(KBook, ""), nonce) : '\0';

        // Heart path. When the ring cannot be written, the owner is asked for kinds 15 and 4, each
        // once per nonce.
        if (MagiaBifrostAuthRules.OnHeartNotice(latest, holdOk, near.GetInt(KHeart, 0) != 0) == MagiaBifrostAuthRules.Act.Open)
        {
            if (!CanWrite(near))
            {
                long replyTo = near.GetLong(KReplyTo, 0L);
                if (!AlreadyAsked(near.m_uid, 15, nonce))
                    AskOwner(near, replyTo, 15, nonce, now + HoldWindowSec, near.GetLong(KPayer, 0L), 0L, 0L);
                if (!AlreadyAsked(near.m_uid, 4, nonce))
                    AskOwner(near, replyTo, 4, nonce, 0f, near.GetLong(KPayer, 0L), 0L, 0L);
                return;
            }
            // Mounting sets the heart flag and full charges, stores the heart nonce, adds an 'h'
            // done mark and clears the hold.
            near.Set(KHeart, 1);
            near.Set(KCharges, MagiaBifrostAuthRules.MountCharges(MagiaBifrostBoot.HeartChargesMax()));
            near.Set(KHeartNonce, nonce);
            near.Set(KDone, MagiaTxRules.DoneAdd(near.GetString(KDone, ""), nonce, 'h', 12));
            near.Set(KHold, 0L);
            MagiaRunicznaPlugin.Log?.LogInfo("Bifrost.Diag heart mounted charges=" + near.GetInt(KCharges, 0));
            return;
        }

        if (near.GetInt("mr_bf_punkt", 0) != 0)
        {
            bool paid = latest == 'p' && holdOk;
            // An existing 'o' mark means this point jump was already confirmed. A repeated commit
            // only clears the hold and the point flag.
            if (MagiaTxRules.DoneFind(near.GetString(KDone, ""), nonce) == 'o')
            {
                near.Set(KHold, 0L);
                near.Set("mr_bf_punkt", 0);
                return;
            }
            // The point jump is confirmed only when the record letter is 'p' and the hold is still
            // valid. It then gets an 'o' mark, and the hold and point flag are cleared.
            if (paid && MagiaBifrostAuthRules.OnPayNotice(latest, true, holdOk, false) == MagiaBifrostAuthRules.Act.Open)
            {
                if (!CanWrite(near))
                {
                    long replyTo = near.GetLong(KReplyTo, 0L);
                    if (!AlreadyAsked(near.m_uid, 15, nonce))
                        AskOwner(near, replyTo, 15, nonce, now + HoldWindowSec, near.GetLong(KPayer, 0L), 0L, 0L);
                    return;
                }
                near.Set(KDone, MagiaTxRules.DoneAdd(near.GetString(KDone, ""), nonce, 'o', 12));
                near.Set(KHold, 0L);
                near.Set("mr_bf_punkt", 0);
            }
            return;
        }

        long selUser = near.GetLong(KSelUser, 0L);
        long selId = near.GetLong(KSelId, 0L);
        ZDO target = (selUser == 0L && selId == 0L) || ZDOMan.instance == null
            ? null : ZDOMan.instance.GetZDO(new ZDOID(selUser, (uint)selId));
        // Two-device path. bothHeld needs the target's hold to equal this nonce as well as a valid
        // hold on the ring.
        bool bothHeld = target != null && target.GetLong(KHold, 0L) == nonce && holdOk;
        bool alreadyOpen = MagiaTxRules.DoneFind(near.GetString(KDone, ""), nonce) == 'o';
        if (MagiaBifrostAuthRules.OnPayNotice(latest, bothHeld, holdOk, alreadyOpen) != MagiaBifrostAuthRules.Act.Open) return;

        // Both hold deadlines are pushed forward before opening, through the owner when this peer
        // cannot write.
        if (CanWrite(near))
            near.Set(KHoldUntil, now + HoldWindowSec);
        else if (!AlreadyAsked(near.m_uid, 15, nonce))
            AskOwner(near, near.GetLong(KReplyTo, 0L), 15, nonce, now + HoldWindowSec, near.GetLong(KPayer, 0L), 0L, 0L);
        if (CanWrite(target))
            target.Set(KHoldUntil, now + HoldWindowSec);
        else if (!AlreadyAsked(target.m_uid, 15, nonce))
            AskOwner(target, near.GetLong(KReplyTo, 0L), 15, nonce, now + HoldWindowSec, near.GetLong(KPayer, 0L), 0L, 0L);

        // Each end gets the same open deadline, 300 s from now, and the other end's id and both
        // positions.
        float until = now + 300f;
        long reply = near.GetLong(KReplyTo, 0L);
        if (CanWrite(near))
            OpenZdo(near, until, target.m_uid.ToString(), nonce, near.GetPosition(), target.GetPosition(),
                target.m_uid.UserID, target.m_uid.ID);
        else if (!AlreadyAsked(near.m_uid, 3, nonce))
            AskOwner(near, reply, 3, nonce, until, near.GetLong(KPayer, 0L), target.m_uid.UserID, target.m_uid.ID);
        if (CanWrite(target))
        {
            OpenZdo(target, until, near.m_uid.ToString(), nonce, near.GetPosition(), target.GetPosition(),
                near.m_uid.UserID, near.m_uid.ID);
            return;
        }
        // When the target cannot be written, its owner is asked with kind 16 only after the ring
        // is ready with KBridge equal to this nonce.
        if (near.GetInt(KReady, 0) != 0 && near.GetLong(KBridge, 0L) == nonce && !AlreadyAsked(target.m_uid, 16, nonce))
            AskOwner(target, reply, 16, nonce, until, near.GetLong(KPayer, 0L), near.m_uid.UserID, near.m_uid.ID);
    }

    /// <summary>
    /// Reports whether another open's hold on z still counts. It collects the hold nonce, deadline,
    /// payer, whether the payer is online or is the local player, and the hold's age, and
    /// HoldIsLive decides from these.
    /// </summary>
    private static bool HoldBusy(ZDO z, float now, long except)
    {
        if (z == null) return false;
        long hold = z.GetLong(KHold, 0L);
        float holdUntil = z.GetFloat(KHoldUntil, 0f);
        long payer = z.GetLong(KPayer, 0L);
        bool payerOnline = PayerPeerOnline(payer);
        bool payerIsMe = false;
        try
        {
            Player p = Player.m_localPlayer;
            if (p != null && payer != 0L && p.GetPlayerID() == payer) payerIsMe = true;
        }
        catch (Exception e) { MagiaLog.Site("Bifrost.HoldBusy.Self", e); }
        // Hold age counts from the deadline minus the hold window. A deadline of zero or less, or
        // a current time before that start, gives an age of 999, which HoldIsLive compares with
        // the 8 passed to it.
        float holdStart = holdUntil - HoldWindowSec;
        float holdAge = holdUntil <= 0f ? 999f : now >= holdStart ? now - holdStart : 999f;
        return MagiaBifrostAuthRules.HoldIsLive(hold, holdUntil, now, except, payerOnline, payerIsMe, holdAge, 8f);
    }

    /// <summary>
    /// Checks whether the player id is the local player or matches the playerID of any character
    /// ZDO in the server's player list. A zero id always counts as offline.
    /// </summary>
    private static bool PayerPeerOnline(long payerPid)
    {
        if (payerPid == 0L) return false;
        try
        {
            Player p = Player.m_localPlayer;
            if (p != null && p.GetPlayerID() == payerPid) return true;
        }
        catch (Exception e) { MagiaLog.Site("Bifrost.PayerOnline.Self", e); }
        if (ZNet.instance == null) return false;
        try
        {
            foreach (ZNet.PlayerInfo info in ZNet.instance.GetPlayerList())
            {
                if (info.m_characterID == ZDOID.None || ZDOMan.instance == null) continue;
                ZDO character = ZDOMan.instance.GetZDO(info.m_characterID);
                if (character == null) continue;
                long found = 0L;
                try { found = character.GetLong("playerID", 0L); }
                catch (Exception e) { MagiaLog.Site("Bifrost.PayerOnline.Pid", e); }
                // When the "playerID" key reads as zero, it is read again through
                // ZDOVars.s_playerID.
                if (found == 0L)
                {
                    try { found = character.GetLong(ZDOVars.s_playerID, 0L); }
                    catch (Exception e) { MagiaLog.Site("Bifrost.PayerOnline.ZDOVars", e); }
                }
                if (found == payerPid) return true;
            }
        }
        catch (Exception e) { MagiaLog.Site("Bifrost.PayerOnline", e); }
        return false;
    }
}
