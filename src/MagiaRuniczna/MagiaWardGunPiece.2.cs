/*
 * Adds the ward gun as a hammer piece cloned from the guard stone and authorizes each placed copy
 * with the server. Register hooks Jotunn's vanilla-prefab event, which builds the clone, and Apply
 * installs Harmony patches on placement, WearNTear destruction and resource drops. TryPlacePre
 * reads the rune from the stone in the local player's inventory and passes it through static
 * fields of MagiaWardGunPieceHost, whose Awake on the spawned copy asks the server. The server
 * arms the ward in its ZDO and acks, or nacks; a nack or timeout refunds the stone and removes the
 * piece, and a destroyed armed ward drops its stone back.
 */
using System;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// 0.40.594 — Moc Strażnika jako zwykły element w młotku.
    /// Klon "guard_stone" → ten sam kształt co Strażnika. Brak stacji rzemieślniczej.
    /// </summary>
    internal static class MagiaWardGunPiece
    {
        /// <summary>
        /// Set only after Build has added the piece to the hammer.
        /// </summary>
        internal static bool Registered;
        private static GameObject s_prefab;
        private static HarmonyLib.AccessTools.FieldRef<Player, GameObject> s_ghost;
        /// <summary>
        /// Time of the last placement attempt; it timestamps the rune handoff and throttles refusal
        /// messages to one per 1.5 s.
        /// </summary>
        private static float s_pendingAt;
        /// <summary>
        /// -1 means no placement is pending between TryPlacePre and TryPlacePost.
        /// </summary>
        private static int s_pendingRune = -1;

        public static void Register()
        {
            try { PrefabManager.OnVanillaPrefabsAvailable += OnVanilla; }
            catch (Exception ex) { MagiaRunicznaPlugin.Log?.LogWarning("WardGunPiece: rejestracja " + ex.Message); }
        }

        private static void OnVanilla()
        {
            // Unsubscribing first means the clone is built at most once even if the event fires
            // again; a Build failure is logged and leaves Registered false.
            PrefabManager.OnVanillaPrefabsAvailable -= OnVanilla;
            try { Build(); }
            catch (Exception ex) { MagiaRunicznaPlugin.Log?.LogError("WardGunPiece: " + ex); }
        }

        private static void Build()
        {
            var src = PrefabManager.Instance.GetPrefab(MagiaWardGunAuthRules.WardPrefab);
            if (src == null) { MagiaRunicznaPlugin.Log?.LogError("WardGunPiece: brak " + MagiaWardGunAuthRules.WardPrefab); return; }

            // The icon is copied from the source piece; if that fails, the piece is still built
            // without an icon.
            Sprite icon = null;
            try { var pc = src.GetComponent<Piece>(); if (pc != null) icon = pc.m_icon; }
            catch (Exception ex) { MagiaLog.Site("MagiaWardGunPiece.Icon", ex); }

            var cfg = new PieceConfig
            {
                Name = "$piece_magiaruniczna_wardgun",
                Description = "$piece_magiaruniczna_wardgun_desc",
                PieceTable = "Hammer",
                Category = "Misc",
                CraftingStation = "",           // w młotku bez UI stacji
                Icon = icon,
                Requirements = new Jotunn.Configs.RequirementConfig[] { new Jotunn.Configs.RequirementConfig("MagiaRuniczna_WardStone", 1, 0, false) }
            };

            // The clone keeps the guard stone's model and components; its names are replaced below
            // and the host component is added so every placed copy runs the authorization
            // handshake.
            var clone = PrefabManager.Instance.CreateClonedPrefab("MagiaRuniczna_WardGun", MagiaWardGunAuthRules.WardPrefab);
            if (clone == null) { MagiaRunicznaPlugin.Log?.LogError("WardGunPiece: klon nieudany"); return; }

            var p = clone.GetComponent<Piece>();
            if (p != null)
            {
                p.m_name = "$piece_magiaruniczna_wardgun";
                p.m_description = "$piece_magiaruniczna_wardgun_desc";
                if (p.m_resources != null)
                    foreach (var r in p.m_resources)
                        if (r != null) { r.m_recover = false; r.m_amount = 0; } // koszt z cfg
            }
            clone.AddComponent<MagiaWardGunPieceHost>();
            // Puts the piece in the Hammer table under Misc, with the one-stone requirement from
            // cfg.
            PieceManager.Instance.AddPiece(new CustomPiece(clone, cfg));
            s_prefab = clone;
            Registered = true;
            MagiaRunicznaPlugin.Log?.LogInfo("WardGunPiece: MagiaRuniczna_WardGun w młotku (klon " + MagiaWardGunAuthRules.WardPrefab + ").");
        }

        internal static void Apply(Harmony h)
        {
            // Each patch is installed only if its target method is found; an exception stops the
            // remaining patches and is logged.
            try
            {
                s_ghost = AccessTools.FieldRefAccess<Player, GameObject>("m_placementGhost");
                var tp = AccessTools.Method(typeof(Player), "TryPlacePiece", new[] { typeof(Piece) });
                if (tp != null) h.Patch(tp, prefix: new HarmonyMethod(typeof(MagiaWardGunPiece), nameof(TryPlacePre)), postfix: new HarmonyMethod(typeof(MagiaWardGunPiece), nameof(TryPlacePost)));
                var dm = AccessTools.Method(typeof(WearNTear), "Destroy");
                if (dm != null) h.Patch(dm, prefix: new HarmonyMethod(typeof(MagiaWardGunPiece), nameof(DestroyPre)));
                var rm = AccessTools.Method(typeof(Piece), "DropResources");
                if (rm != null) h.Patch(rm, prefix: new HarmonyMethod(typeof(MagiaWardGunPiece), nameof(DropResourcesPre)));
            }
            catch (Exception ex) { MagiaLog.Site("MagiaWardGunPiece.Apply", ex); }
        }

        internal static bool IsOurs(Piece p)
        {
            return p != null && IsOursName(p.name);
        }

        /// <summary>624: normalizacja nazwy prefab (test bez Piece). Null/pusta → false.</summary>
        internal static bool IsOursName(string name)
        {
            // Everything from the first '(' on is cut, so "MagiaRuniczna_WardGun(Clone)" matches,
            // while a '(' at index 0 is not cut; any name starting with the piece name matches.
            if (string.IsNullOrEmpty(name)) return false;
            string n = name;
            int open = n.IndexOf('(');
            if (open > 0) n = n.Substring(0, open);
            return n == "MagiaRuniczna_WardGun"
                   || n.StartsWith("MagiaRuniczna_WardGun", StringComparison.Ordinal);
        }

        /// <summary>
        /// Acts only when the local player places this piece; other players and pieces go to
        /// vanilla untouched. Returning false with __result false cancels placement, and an
        /// exception lets vanilla placement go ahead.
        /// </summary>
        private static bool TryPlacePre(Player __instance, Piece piece, ref bool __result)
        {
            try
            {
                if (__instance == null || __instance != Player.m_localPlayer || piece == null || !IsOurs(piece))
                    return true;
                // Placement needs a ward stone that carries a rune; without one, placement is
                // cancelled and a throttled message is shown.
                var item = MagiaWardStone.FindIn(__instance.GetInventory());
                int rune = MagiaWardStone.RuneOf(item);
                if (item == null || rune < 0)
                {
                    if (Time.time - s_pendingAt > 1.5f)
                    {
                        s_pendingAt = Time.time;
                        __instance.Message(MessageHud.MessageType.Center, MagiaLang.Tr("Potrzebujesz Zaklętego kamienia strażniczego z Kręgu."));
                    }
                    __result = false;
                    return false;
                }
                // Local limit check against wards owned elsewhere; the server repeats it in
                // AuthorizeOnServer before arming.
                if (!MagiaWardReturnRules.AcceptHammerPlace(MagiaWardGun.OwnedElsewhere(__instance.GetPlayerID(), null)))
                {
                    if (Time.time - s_pendingAt > 1.5f)
                    {
                        s_pendingAt = Time.time;
                        __instance.Message(MessageHud.MessageType.Center, MagiaLang.Tr("Limit 2 Mocy Strażnika"));
                    }
                    __result = false;
                    return false;
                }
                // s_pendingRune tells TryPlacePost that a handoff was made.
                s_pendingRune = rune;
                s_pendingAt = Time.time;
                // Static handoff to the Awake of the piece spawned inside TryPlacePiece; the host
                // accepts it only within 5 s.
                MagiaWardGunPieceHost.PendingRune = rune;
                MagiaWardGunPieceHost.PendingAt = Time.time;
                return true;
            }
            catch (Exception ex) { MagiaLog.Site("MagiaWardGunPiece.TryPlacePre", ex); return true; }
        }

        private static void TryPlacePost(Player __instance, Piece piece, bool __result)
        {
            try
            {
                // A failed placement, or one that never reached the handoff, clears both fields so
                // a stale rune cannot arm a later piece.
                if (!__result || s_pendingRune < 0) { s_pendingRune = -1; MagiaWardGunPieceHost.PendingRune = -1; return; }
                // The handoff was set in TryPlacePre, before the spawn; whatever Awake did not
                // consume is cleared so it cannot reach a later ward.
                MagiaWardGunPieceHost.PendingRune = -1;
                s_pendingRune = -1;
            }
            catch (Exception ex) { MagiaLog.Site("MagiaWardGunPiece.TryPlacePost", ex); }
        }

        /// <summary>
        /// Gives the stone back before vanilla destruction and always returns true, so the piece is
        /// still destroyed while DropResourcesPre stops the normal drops.
        /// </summary>
        private static bool DestroyPre(WearNTear __instance)
        {
            try
            {
                if (__instance == null) return true;
                var host = __instance.GetComponent<MagiaWardGunPieceHost>();
                if (host == null) return true;
                host.ReturnItem();
            }
            catch (Exception ex) { MagiaLog.Site("MagiaWardGunPiece.DestroyPre", ex); }
            return true; // Destroy robi Piece.DropResources → blokujemy
        }

        /// <summary>
        /// Returning false skips vanilla DropResources for this piece, so the only item it leaves
        /// is the stone from ReturnItem.
        /// </summary>
        private static bool DropResourcesPre(Piece __instance)
        {
            try { if (__instance != null && IsOurs(__instance)) return false; }
            catch (Exception ex) { MagiaLog.Site("MagiaWardGunPiece.DropResourcesPre", ex); }
            return true;
        }
    }

    /// <summary>
    /// Per-instance side of the handshake: it consumes the placement rune, asks the server, watches
    /// the ZDO for the result, and returns or refunds the stone.
    /// </summary>
    internal sealed class MagiaWardGunPieceHost : MonoBehaviour
    {
        /// <summary>
        /// Static handoff written by TryPlacePre; Awake takes it only within 5 s of PendingAt and
        /// resets it to -1.
        /// </summary>
        internal static float PendingAt;
        internal static int PendingRune = -1;
        /// <summary>
        /// Set once the stone has been returned or the piece removed, so neither ReturnItem nor
        /// DestroyUnauthorized acts twice for this instance.
        /// </summary>
        private bool _returned;
        private bool _rpcReady;
        private float _askAt;
        /// <summary>
        /// -1 when no request is outstanding; Update checks for a timeout only while this holds a
        /// rune.
        /// </summary>
        private int _askRune = -1;

        private const string RpcAsk = "MR_WardPlaceAsk";
        private const string RpcAck = "MR_WardPlaceAck";
        private const string RpcNack = "MR_WardPlaceNack";

        /// <summary>
        /// RPCs are registered on every valid instance so the server's copy can receive requests,
        /// but only the ZDO owner consumes the handoff and asks. A ZDO whose KGun is already above
        /// 0 is armed, so a reloaded ward does not ask again.
        /// </summary>
        private void Awake()
        {
            try
            {
                var nv = GetComponent<ZNetView>();
                if (nv == null || !nv.IsValid()) return;
                EnsureRpc(nv);
                if (!nv.IsOwner()) return;

                int rune = -1;
                if (rune < 0 && PendingRune >= 0 && Time.time - PendingAt < 5f) { rune = PendingRune; PendingRune = -1; }
                if (rune < 0 || !MagiaWardGunRules.Valid(rune)) return;
                if (nv.GetZDO().GetInt(MagiaWardGun.KGun, 0) > 0) return;
                AskPlace(nv, rune);
            }
            catch (Exception ex) { MagiaLog.Site("MagiaWardGunPieceHost.Awake", ex); }
        }

        /// <summary>
        /// _rpcReady prevents registering the handlers twice; if registration throws, it stays
        /// false and a later call tries again.
        /// </summary>
        private void EnsureRpc(ZNetView nv)
        {
            if (_rpcReady || nv == null) return;
            try
            {
                nv.Register<int>(RpcAsk, RPC_PlaceAsk);
                nv.Register<int>(RpcAck, RPC_PlaceAck);
                nv.Register<int>(RpcNack, RPC_PlaceNack);
                _rpcReady = true;
            }
            catch (Exception ex) { MagiaLog.Site("MagiaWardGunPieceHost.EnsureRpc", ex); }
        }

        /// <summary>
        /// _askAt starts the timeout watched by Update. A server, or a client with no server peer,
        /// authorizes directly with its own UID; otherwise the request goes to the server peer by
        /// RPC.
        /// </summary>
        private void AskPlace(ZNetView nv, int rune)
        {
            _askAt = Time.time;
            _askRune = rune;
            if (ZNet.instance != null && ZNet.instance.IsServer())
            {
                AuthorizeOnServer(nv, ZNet.GetUID(), rune);
                return;
            }
            var srv = ZNet.instance != null ? ZNet.instance.GetServerPeer() : null;
            if (srv != null)
                nv.InvokeRPC(srv.m_uid, RpcAsk, rune);
            else
                AuthorizeOnServer(nv, ZNet.GetUID(), rune);
        }

        /// <summary>
        /// The ZDO is polled because arming shows up as KGun above 0 once synced, whether or not
        /// the ack RPC arrives. Without it, once PlaceAskTimedOut reports a timeout, the stone is
        /// refunded and the piece removed; clearing _askRune first makes this happen only once.
        /// </summary>
        private void Update()
        {
            try
            {
                if (_askRune < 0 || _returned) return;
                var nv = GetComponent<ZNetView>();
                if (nv == null || !nv.IsValid()) return;
                var z = nv.GetZDO();
                bool acked = z != null && z.GetInt(MagiaWardGun.KGun, 0) > 0;
                if (acked) { _askRune = -1; return; }
                if (!MagiaWardReturnRules.PlaceAskTimedOut(_askAt, Time.time, acked))
                    return;
                int rune = _askRune;
                _askRune = -1;
                MagiaRunicznaPlugin.Log?.LogWarning("Moc Straznika: timeout PlaceAsk – zwrot kamienia");
                RefundUnauthorized(rune);
                DestroyUnauthorized(nv);
            }
            catch (Exception ex) { MagiaLog.Site("MagiaWardGunPieceHost.Update", ex); }
        }

        private void RPC_PlaceAsk(long sender, int rune)
        {
            try
            {
                // Requests reaching a peer that is not the server are ignored.
                if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
                var nv = GetComponent<ZNetView>();
                if (nv == null || !nv.IsValid()) return;
                EnsureRpc(nv);
                AuthorizeOnServer(nv, sender, rune);
            }
            catch (Exception ex) { MagiaLog.Site("MagiaWardGunPieceHost.RPC_PlaceAsk", ex); }
        }

        /// <summary>
        /// Checks in order: a valid rune, a ZDO, the sender's player id matching the piece creator,
        /// an already armed ZDO (acked again without recounting, so repeated asks do not hit the
        /// limit), then the global limit over the creator's other wards, excluding this uid. Only
        /// then does the server take ownership and arm the ward.
        /// </summary>
        private void AuthorizeOnServer(ZNetView nv, long sender, int rune)
        {
            if (!MagiaWardGunRules.Valid(rune)) { Nack(nv, sender, rune); return; }
            var z = nv.GetZDO();
            if (z == null) { Nack(nv, sender, rune); return; }
            long creator = z.GetLong(ZDOVars.s_creator, 0L);
            long pid = MagiaSupplyDelivery.PlayerIdForPeer(sender);
            if (creator == 0L || pid == 0L || pid != creator)
            {
                MagiaWardGunRegistry.LogRefuse("place_zly_nadawca", pid, 0);
                Nack(nv, sender, rune);
                return;
            }
            if (z.GetInt(MagiaWardGun.KGun, 0) > 0) { Ack(nv, sender, rune); return; }
            int owned = MagiaWardGunRegistry.CountOwnedGlobal(creator, z.m_uid);
            if (!MagiaWardReturnRules.AcceptHammerPlace(owned))
            {
                MagiaWardGunRegistry.LogRefuse("limit_2_place", creator, owned);
                Nack(nv, sender, rune);
                return;
            }
            try { if (!nv.IsOwner()) nv.ClaimOwnership(); }
            catch (Exception ex) { MagiaLog.Site("MagiaWardGunPieceHost.Claim", ex); }
            // KGun holds rune + 1 so 0 can mean unarmed; rune 0 is stored as 1, and ReturnItem
            // subtracts 1 again. Capacity starts at 300 and zapas at 0.
            z.Set(MagiaWardGun.KGun, rune + 1, false);
            z.Set(MagiaWardGun.KCap, 300f);
            z.Set(MagiaWardGun.KZapas, 0f);
            var gun = GetComponent<MagiaWardGun>();
            if (gun != null) gun.ForceRefresh();
            _askRune = -1;
            Ack(nv, sender, rune);
        }

        /// <summary>
        /// A local sender is skipped because AuthorizeOnServer has already cleared _askRune and
        /// refreshed the gun in this process.
        /// </summary>
        private static void Ack(ZNetView nv, long sender, int rune)
        {
            try
            {
                if (sender == ZNet.GetUID()) return;
                nv.InvokeRPC(sender, RpcAck, rune);
            }
            catch (Exception ex) { MagiaLog.Site("MagiaWardGunPieceHost.Ack", ex); }
        }

        /// <summary>
        /// A local sender is refunded directly; a remote one is told by RPC and refunds itself in
        /// RPC_PlaceNack. The piece is removed here on the server when
        /// NackDestroysUnauthorizedOnServer is set, or when the sender is local.
        /// </summary>
        private void Nack(ZNetView nv, long sender, int rune)
        {
            try
            {
                _askRune = -1;
                if (sender == ZNet.GetUID())
                    RefundUnauthorized(rune);
                else if (nv != null && nv.IsValid())
                    nv.InvokeRPC(sender, RpcNack, rune);
                if (MagiaWardReturnRules.NackDestroysUnauthorizedOnServer
                    && ZNet.instance != null && ZNet.instance.IsServer())
                    DestroyUnauthorized(nv);
                else if (sender == ZNet.GetUID())
                    DestroyUnauthorized(nv);
            }
            catch (Exception ex) { MagiaLog.Site("MagiaWardGunPieceHost.Nack", ex); }
        }

        /// <summary>
        /// Refunds to the local player, so it has to run on the machine whose stone was used; the
        /// same limit message is shown for every refusal reason, and no stone is given for an
        /// invalid rune.
        /// </summary>
        private void RefundUnauthorized(int rune)
        {
            try
            {
                var pl = Player.m_localPlayer;
                if (pl == null) return;
                pl.Message(MessageHud.MessageType.Center, MagiaLang.Tr("Limit 2 Mocy Strażnika"));
                if (MagiaWardGunRules.Valid(rune))
                    MagiaWardStone.Give(pl, rune);
            }
            catch (Exception ex) { MagiaLog.Site("MagiaWardGunPieceHost.RefundUnauthorized", ex); }
        }

        /// <summary>
        /// Setting _returned before destroying also stops a later ReturnItem on this instance from
        /// dropping a second stone after the refund.
        /// </summary>
        private void DestroyUnauthorized(ZNetView nv)
        {
            try
            {
                if (_returned) return;
                _returned = true;
                if (ZNetScene.instance != null)
                    ZNetScene.instance.Destroy(gameObject);
                else
                    UnityEngine.Object.Destroy(gameObject);
            }
            catch (Exception ex) { MagiaLog.Site("MagiaWardGunPieceHost.DestroyUnauthorized", ex); }
        }

        /// <summary>
        /// Only clears the pending request and refreshes the gun; the armed values themselves
        /// arrive with the ZDO.
        /// </summary>
        private void RPC_PlaceAck(long sender, int rune)
        {
            try
            {
                _askRune = -1;
                var gun = GetComponent<MagiaWardGun>();
                if (gun != null) gun.ForceRefresh();
            }
            catch (Exception ex) { MagiaLog.Site("MagiaWardGunPieceHost.RPC_PlaceAck", ex); }
        }

        /// <summary>
        /// Runs on the placing client after the server refused: refund first, then remove the
        /// piece.
        /// </summary>
        private void RPC_PlaceNack(long sender, int rune)
        {
            try
            {
                _askRune = -1;
                RefundUnauthorized(rune);
                DestroyUnauthorized(GetComponent<ZNetView>());
            }
            catch (Exception ex) { MagiaLog.Site("MagiaWardGunPieceHost.RPC_PlaceNack", ex); }
        }

        /// <summary>
        /// Drops the stone back when the piece is destroyed, if MaySpawnReturn allows it for this
        /// ownership and returned state. _returned is set before the rune checks, so this instance
        /// never tries again. The rune is KGun − 1, so an unarmed piece yields -1 and Valid
        /// decides.
        /// </summary>
        internal void ReturnItem()
        {
            try
            {
                var nv = GetComponent<ZNetView>();
                if (nv == null || !nv.IsValid()) return;
                if (!MagiaWardReturnRules.MaySpawnReturn(nv.IsOwner(), _returned)) return;
                _returned = true;
                int rune = nv.GetZDO().GetInt(MagiaWardGun.KGun, 0) - 1;
                if (!MagiaWardGunRules.Valid(rune)) return;
                var wprefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("MagiaRuniczna_WardStone") : null;
                if (wprefab == null) return;
                var wdrop = wprefab.GetComponent<ItemDrop>();
                if (wdrop == null) return;
                // One stone is spawned 0.5 above the piece with the template's item data cloned,
                // and its custom data and rune are rebuilt from the ZDO rune.
                var go = UnityEngine.Object.Instantiate(wprefab, transform.position + Vector3.up * 0.5f, Quaternion.identity);
                var wit = go.GetComponent<ItemDrop>();
                if (wit == null) return;
                wit.m_itemData = wdrop.m_itemData.Clone();
                wit.m_itemData.m_dropPrefab = wprefab;
                wit.m_itemData.m_stack = 1;
                wit.m_itemData.m_customData = MagiaWardReturnRules.CustomDataFromZdoRune(rune);
                MagiaWardStone.SetRune(wit.m_itemData, rune);
            }
            catch (Exception ex) { MagiaLog.Site("MagiaWardGunPieceHost.ReturnItem", ex); }
        }
    }
}
