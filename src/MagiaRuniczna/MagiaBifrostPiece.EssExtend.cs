/*
 * Gates hammer placement of the Bifrost ring piece and aborts local travel, refunding prepaid
 * essence, when the local player dies or logs out. It also lets essence extend an open bridge or
 * window across the network. SendRingExtend936 packs a request and routes it to the owner of the
 * ring ZDO, or to the server when there is no owner. OnEss936 then forwards the request,
 * deduplicates it, checks its deadline and applies ApplyEssExtend936, which writes the new limits,
 * notifies the other bridge end and bumps remote windows on every peer. Shared static state is the
 * Live list of rings and the s_winRing936 cache of window id to ring. MagiaBifrostPlace adds small
 * orientation helpers for the ring model and a self-test of them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using UnityEngine;

namespace MagiaRuniczna
{
    // Krąg Bifrostu jest budowlą. Cel wybiera się na mapie, a krąg zasila się esencją.
    public partial class MagiaBifrostPiece : MonoBehaviour, Hoverable, Interactable
    {
        // Bramka czyta EFEKTYWNE ustawienie, a nie .cfg.
        private static void ApplyHammerGate()
        {
            // Does nothing until the root prefab exists and ZNet is up; after that, the piece's
            // enabled flag follows the same HammerAllowed check that TryPlacePrefix uses.
            if (s_root == null || ZNet.instance == null) return;
            Piece p = s_root.GetComponent<Piece>();
            if (p == null) return;
            p.m_enabled = HammerAllowed();
        }

        /// <summary>
        /// If the TryPlacePiece(Piece) overload is not found, the method returns here, so the death
        /// and logout hooks are not installed either.
        /// </summary>
        internal static void ApplyPlace(Harmony harmony)
        {
            MethodInfo original = AccessTools.Method(typeof(Player), "TryPlacePiece", new Type[] { typeof(Piece) });
            if (original == null) return;
            harmony.Patch(original: original, prefix: new HarmonyMethod(
                typeof(MagiaBifrostPiece), "TryPlacePrefix"));
            // The postfix runs after OnDeath of any Player instance; OnLocalPlayerDeathPost
            // filters down to the local player.
            MethodInfo death = AccessTools.Method(typeof(Player), "OnDeath");
            if (death != null)
                harmony.Patch(original: death, postfix: new HarmonyMethod(
                    typeof(MagiaBifrostPiece), "OnLocalPlayerDeathPost"));
            // Wyjście z gry: prefiks Game.Logout gasi podróż przed zamknięciem.
            MethodInfo logout = AccessTools.Method(typeof(Game), "Logout");
            if (logout != null)
                harmony.Patch(original: logout, prefix: new HarmonyMethod(
                    typeof(MagiaBifrostPiece), "OnGameLogoutPre"));
        }

        // Jeden punkt wyjścia dla śmierci i wylogowania: podróż + przedpłaty + Zwiad.
        private static void OnLocalPlayerDeathPost(Player __instance)
        {
            try
            {
                // Other players' deaths also reach this postfix; only the local player's own death
                // aborts local travel and refunds.
                if (__instance == null || __instance != Player.m_localPlayer) return;
                CancelAllLocalForAbort("death");
            }
            catch (Exception e) { MagiaLog.Site("Bifrost.DeathCancel", e); }
        }

        /// <summary>
        /// Runs as a prefix before Game.Logout and takes the same abort path as death; catching
        /// every exception keeps a failure here from escaping into the logout call.
        /// </summary>
        private static void OnGameLogoutPre()
        {
            try
            {
                CancelAllLocalForAbort("logout");
            }
            catch (Exception e) { MagiaLog.Site("Bifrost.LogoutCancel", e); }
        }

        /// <summary>
        /// Steps run in this order: temporary passage, ring prepaids, pedestal prepaids, scout
        /// reveal, then each ring in Live. The first three calls are not wrapped, so an exception
        /// in one of them skips everything after it and lands in the caller's catch. The scout
        /// reveal has its own catch, so its failure still lets the ring loop run.
        /// </summary>
        private static void CancelAllLocalForAbort(string why)
        {
            MagiaBifrostTempPassage.CancelLocalOnDeath();
            RefundAllLocalPrepaid();
            MagiaBifrostPedestalPiece.RefundAllLocalPrepaid();
            try { MagiaBifrostScoutReveal.End(why); } catch (Exception e) { MagiaLog.Site("Bifrost.AbortZwiad", e); }
            for (int i = 0; i < Live.Count; i++)
            {
                MagiaBifrostPiece p = Live[i];
                if (p == null) continue;
                if (!p._travelActive) continue;
                // flat is true while travel is in the Binding or OpenWaiting phase. A ring is
                // cancelled when either the death rule or the logout rule says so, whatever the
                // why argument is.
                bool flat = MagiaBifrostAudit901Rules.BindOrOpen(
                    p._travelPhase == MagiaBifrostTravelRules.Phase.Binding,
                    p._travelPhase == MagiaBifrostTravelRules.Phase.OpenWaiting);
                if (!MagiaBifrostAudit901Rules.ShouldCancelTravelOnDeath(p._travelActive, flat)
                    && !MagiaBifrostAudit901Rules.ShouldCancelOnLogout(p._travelActive))
                    continue;
                // The refund decision and the nonce are read before CancelTravel runs.
                // _deathRefunded is set only when RefundSettled confirms that nonce, and it feeds
                // ShouldRefundOnCancel on any later abort of the same ring.
                bool refund = MagiaBifrostAudit901Rules.ShouldRefundOnCancel(
                    p._travelPaidEssence, p._deathRefunded);
                long myDone = p._nonce;
                p.CancelTravel(why);
                if (refund && RefundSettled(myDone))
                    p._deathRefunded = true;
                MagiaRunicznaPlugin.Log?.LogInfo("Bifrost.Diag abort-" + why + " refund=" + refund + " nonce=" + myDone);
            }
        }

        // Liczy postawione kręgi gracza wśród Live (po Piece.GetCreator).
        internal static int CountMine(long pid)
        {
            // Player id 0 counts as no player and yields 0. Only rings present in Live are
            // counted; a ring whose lookup throws is logged and left out of the count.
            if (pid == 0L) return 0;
            int n = 0;
            for (int i = 0; i < Live.Count; i++)
            {
                MagiaBifrostPiece e = Live[i];
                if (e == null) continue;
                try
                {
                    Piece x = e.GetComponentInParent<Piece>() ?? e.GetComponent<Piece>();
                    if (x == null) continue;
                    if (x.GetCreator() == pid) n++;
                }
                catch (Exception ex) { MagiaLog.Site("Bifrost.CountMine", ex); }
            }
            return n;
        }

        /// <summary>
        /// As a Harmony bool prefix, returning false skips Player.TryPlacePiece, and returning true
        /// lets it run. The check applies only to objects whose name contains PrefabName (ordinal),
        /// so a "(Clone)" suffix still matches. The setting gate is checked before the limit. With
        /// no local player the placement is allowed. Past the limit, a centred message shows
        /// ExceededMessage(cap) and the placement is refused.
        /// </summary>
        private static bool TryPlacePrefix(Piece piece)
        {
            if (piece == null || piece.gameObject == null || piece.gameObject.name == null) return true;
            if (piece.gameObject.name.IndexOf(PrefabName, StringComparison.Ordinal) < 0) return true;
            // Bramka czyta EFEKTYWNE ustawienie, więc łapie wszystkie drogi wejścia.
            if (!HammerAllowed()) return false;
            Player player = Player.m_localPlayer;
            if (player == null) return true;
            int have = CountMine(player.GetPlayerID());
            int cap = MagiaBifrostBoot.BifrostLimit();
            if (!MagiaBifrostLimitRules.MayPlace(have, cap))
            {
                string msg = MagiaBifrostLimitRules.ExceededMessage(cap);
                MagiaRunicznaPlugin.Log?.LogWarning("Bifrost.Diag LIMIT have=" + have + " limit=" + cap);
                try { player.Message(MessageHud.MessageType.Center, msg); } catch (Exception e) { MagiaLog.Site("Bifrost.LimitMsg", e); }
                return false;
            }
            return true;
        }

        // Ikona z renderu modelu; null, gdy render się nie uda.
        private static Sprite RenderedIcon882(GameObject root)
        {
            // Renders the model to a 128×128 sprite, tilted 28° about X and −20° about Y. A failed
            // render logs one warning under a fixed key and returns null, so the caller can fall
            // back to the embedded icon.
            try
            {
                var req = new RenderManager.RenderRequest(root)
                {
                    Rotation = UnityEngine.Quaternion.Euler(28f, -20f, 0f),
                    Width = 128, Height = 128,
                    FieldOfView = 0.5f, DistanceMultiplier = 1.15f
                };
                Sprite s = RenderManager.Instance.Render(req);
                if (s == null)
                    MagiaLog.Once("bifrost.ikona", "Bifrost: zdjęcie modelu do ikony nie powstało – zostaje ikona zapasowa.", LogLevel.Warning);
                return s;
            }
            catch (Exception e) { MagiaLog.Site("Bifrost.IkonaModelu", e); return null; }
        }

        // Zapasowa ikona wbudowana w zasoby.
        private static Sprite BifrostIcon()
        {
            // The sprite spans the whole embedded texture with a centred pivot; null when the
            // resource cannot be loaded.
            Texture2D tex = MagiaPillar.LoadTexture("MagiaRuniczna.Bifrost.ikona.png", false, true, false);
            if (tex == null) return null;
            return Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f));
        }

        /// <summary>
        /// Prefers the rendered s_icon, then the embedded icon, and writes it to the Piece before
        /// Jotunn registers it. Costs are 20 Wood, 1 SurtlingCore and 3 MagiaRuniczna_GwiezdnaStal,
        /// each recovered on deconstruction; returns AddPiece's result, or false on any exception.
        /// </summary>
        private static bool TryHammer(GameObject root)
        {
            // Ikona z renderu modelu (s_icon), a bez niej wbudowana Bifrost/ikona.png.
            try
            {
                Sprite icon = s_icon != null ? s_icon : BifrostIcon();
                Piece piece = root.GetComponent<Piece>();
                if (piece != null && icon != null) piece.m_icon = icon;

                PieceConfig cfg = new PieceConfig
                {
                    Name = "Bifrost",
                    Description = "Krąg Bifrostu. Cel wybiera się na mapie, wejście środkiem. Most kosztuje Runiczne Serce i esencję.",
                    PieceTable = "Hammer",
                    Category = "Rune World",
                    Icon = icon,
                    CraftingStation = "piece_workbench",
                    Requirements = new RequirementConfig[]
                    {
                        new RequirementConfig("Wood", 20, 0, true),
                        new RequirementConfig("SurtlingCore", 1, 0, true),
                        new RequirementConfig("MagiaRuniczna_GwiezdnaStal", 3, 0, true),
                    }
                };

                return PieceManager.Instance.AddPiece(new CustomPiece(root, cfg));
            }
            catch (Exception e) { MagiaLog.Site("Bifrost.Mlotek", e); return false; }
        }

        // Esencja z ekwipunku (RPC).

        internal static void EnsureEss936Rpc()
        {
            // Registers the five handlers once per ZRoutedRpc instance. A new instance gets them
            // again, and a failed registration leaves s_ess936Route unchanged so the next call
            // retries. SendRingExtend936 calls this before sending.
            ZRoutedRpc route = ZRoutedRpc.instance;
            if (route == null || s_ess936Route == route) return;
            try
            {
                route.Register<ZPackage>(RpcEss936, OnEss936);
                route.Register<ZPackage>(RpcEss936Reply, MagiaPassageEssence936.OnReply);
                route.Register<ZPackage>(RpcEss936Bump, OnEss936Bump);
                route.Register<ZPackage>(RpcClose937, OnClose937);
                route.Register<ZPackage>(RpcPay937, OnPay937);
                s_ess936Route = route;
            }
            catch (Exception e) { MagiaLog.Site("Bifrost.Ess936.Rpc", e); }
        }

        // Cele okien: postawione krągi z otwartym mostem lub oknem. Opisuje je
        // (pozycja + krąg + rodzaj + pozostały czas), żeby wspólna podpowiedź wiedziała,
        // że kolejna esencja dokłada czas TEMU kręgowi.
        internal static void CollectEssTargets936(List<EssTarget936> buf)
        {
            // Appends to buf without clearing it. Rings without a valid ZDO, or with neither
            // bridge nor window (Classify < 0), are skipped. Pass holds the bridge id for a bridge
            // and the window id for a window.
            for (int i = 0; i < Live.Count; i++)
            {
                MagiaBifrostPiece p = Live[i];
                if (p == null || p._view == null || !p._view.IsValid()) continue;
                ZDO z = p._view.GetZDO();
                if (z == null) continue;
                int z0;
                bool hasBridge = TryGetBridge(z, out z0);
                bool hasWin = TryGetPassage(z, out int w0);
                int kind = MagiaPassage932Rules.Classify(hasBridge, hasWin);
                if (kind < 0) continue;
                Vector3 pos = p.transform.position;
                long pass = kind == 1 ? z.GetLong(KBridge, 0L) : z.GetLong(KWinId, 0L);
                buf.Add(new EssTarget936 { Pos = pos, Ring = z.m_uid, Kind = kind,
                    Remain = kind == 1 ? z0 : w0, Pass = pass });
                if (kind == 0)
                {
                    // A window's destination point is added as a second target when it is set
                    // (squared length over 1) and lies more than 5 m from the ring (25 = 5²). Both
                    // entries carry the same Ring, so essence dropped at either end extends that
                    // one ring.
                    Vector3 d = new Vector3(z.GetFloat(KWinDx, 0f), z.GetFloat(KWinDy, 0f), z.GetFloat(KWinDz, 0f));
                    if (d.sqrMagnitude > 1f && (d - pos).sqrMagnitude > 25f)
                        buf.Add(new EssTarget936 { Pos = d, Ring = z.m_uid, Kind = kind, Remain = w0, Pass = pass });
                }
            }
            // Okna zdalne z rejestru okien, o ile nie ma już ich kręgu na liście.
            try
            {
                // Windows from the registry are added only when no loaded entry already names
                // their ring and they have time left. Their Remain is rec.Until − Time.time, in
                // local seconds. A failure here is logged and keeps the targets already in buf.
                List<long> ids = MagiaBifrostWindows.SnapshotIds();
                for (int i = 0; i < ids.Count; i++)
                {
                    if (!MagiaBifrostWindows.TryGet(ids[i], out var rec) || rec == null) continue;
                    if (!TryRingOfWindow936(ids[i], out ZDOID ring)) continue;
                    bool dup = false;
                    for (int n = 0; n < buf.Count; n++) if (buf[n].Ring == ring) { dup = true; break; }
                    if (dup) continue;
                    float left = rec.Until - Time.time;
                    if (left <= 0f) continue;
                    buf.Add(new EssTarget936 { Pos = rec.Dest, Ring = ring, Kind = 0, Remain = left, Pass = ids[i] });
                }
            }
            catch (Exception e) { MagiaLog.Site("Bifrost.Ess936.Windows", e); }
        }

        // Z którego kręgu to okno — z załadowanych kręgów, w razie braku z pamięci podręcznej.
        private static bool TryRingOfWindow936(long winId, out ZDOID ring)
        {
            // Scans Live first and caches any match in s_winRing936. When the ring is not in Live,
            // it falls back to the cache and returns false, with a default ring, if neither source
            // knows the window.
            for (int i = 0; i < Live.Count; i++)
            {
                MagiaBifrostPiece p = Live[i];
                ZDO z = p != null && p._view != null && p._view.IsValid() ? p._view.GetZDO() : null;
                if (z != null && z.GetLong(KWinId, 0L) == winId)
                {
                    s_winRing936[winId] = z.m_uid;
                    ring = z.m_uid;
                    return true;
                }
            }
            return s_winRing936.TryGetValue(winId, out ring);
        }

        internal static void ClearEss936Session()
        {
            // Drops the window-to-ring cache and resets both session helpers, so no mapping or
            // pending state carries over into the next session.
            s_winRing936.Clear();
            MagiaPassageEssence936.ResetSession937();
            MagiaPassageClose937.ResetSession();
        }


        /// <summary>
        /// With the ZDO at hand, returns the bridge id while a bridge is active, otherwise KWinId,
        /// which may be 0. Without it, returns the first cached window mapped to this ring, or 0.
        /// </summary>
        internal static long PassOfRing937(ZDOID ring)
        {
            ZDO z = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(ring) : null;
            if (z != null) return TryGetBridge(z, out int b) ? z.GetLong(KBridge, 0L) : z.GetLong(KWinId, 0L);
            foreach (var kv in s_winRing936) if (kv.Value == ring) return kv.Key;
            return 0L;
        }
        /// <summary>
        /// Returns its own session id when there is no network or it is the server; on a client,
        /// the server peer's uid, falling back to its own id if that peer is missing.
        /// </summary>
        private static long ServerPeer936()
        {
            if (ZNet.instance == null) return ZDOMan.GetSessionID();
            if (ZNet.instance.IsServer()) return ZDOMan.GetSessionID();
            ZNetPeer sp = ZNet.instance.GetServerPeer();
            return sp != null ? sp.m_uid : ZDOMan.GetSessionID();
        }

        // Pkg: [int rodzaj][ring uid][ring id][int ile][long req][long sesja do odpowiedzi][f termin][long gracz].
        internal static long SendRingExtend936(ZDOID ring, int n, long req, float deadline = 0f, long pid = 0L)
        {
            // Returns 0 when routing is unavailable, otherwise the peer the request went to. Kind
            // 1 marks an extend request; ring.ID goes out as a long and is cast back to uint by
            // OnEss936.
            EnsureEss936Rpc();
            if (ZRoutedRpc.instance == null) return 0L;
            var pkg = new ZPackage();
            pkg.Write(1); pkg.Write(ring.UserID); pkg.Write((long)ring.ID); pkg.Write(n);
            pkg.Write(req); pkg.Write(ZDOMan.GetSessionID());
            pkg.Write(deadline); // [7] termin
            pkg.Write(pid);      // [8] gracz wpłacający
            // Prośba idzie do właściciela kręgu, a bez niego do serwera.
            ZDO rz = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(ring) : null;
            // The request goes to the ring ZDO's owner when it is known and nonzero, otherwise to
            // ServerPeer936. When that is this peer, the package is rewound to position 0 and
            // handled in place.
            long dest = rz != null && rz.GetOwner() != 0L ? rz.GetOwner() : ServerPeer936();
            if (dest == ZDOMan.GetSessionID())
            {
                pkg.SetPos(0);
                OnEss936(dest, pkg);
                return dest;
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(dest, RpcEss936, pkg);
            return dest;
        }

        /// <summary>
        /// Kind 1 extends a ring, kind 2 carries the other bridge end's new limit, and kind 3 is
        /// handed to OnQAsk. The payer field is read only if bytes remain, so the seven-field kind
        /// 2 package built in ApplyEssExtend936 parses with extPid 0.
        /// </summary>
        private static void OnEss936(long sender, ZPackage pkg)
        {
            try
            {
                int kind = pkg.ReadInt();
                long zU = pkg.ReadLong(); uint zI = (uint)pkg.ReadLong();
                int n = pkg.ReadInt(); long req = pkg.ReadLong(); long back = pkg.ReadLong();
                float deadline = pkg.ReadSingle();
                // [8] gracz wpłacający, jeśli nadawca go podał.
                long extPid = pkg.GetPos() < pkg.Size() ? pkg.ReadLong() : 0L;
                if (kind == 3)
                {
                    MagiaPassageEssence936.OnQAsk(back, n, req, deadline, extPid);
                    return;
                }
                ZDOID id = new ZDOID(zU, zI);
                ZDO z = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(id) : null;
                long me = ZDOMan.GetSessionID();
                // Unknown ring: kind 1 gets a reply of 0 accepted so the requester can settle;
                // other kinds are dropped.
                if (z == null)
                {
                    if (kind == 1) MagiaPassageEssence936.Reply(back, req, 0, n, 0f);
                    return;
                }
                // Handled here only by the ZDO owner, or by the server when ServerOwn holds.
                // Otherwise the package is forwarded to the owner, never back to the sender or to
                // itself. When forwarding is not possible, kind 1 gets a reply of 0 accepted.
                bool isOwner = z.GetOwner() == me;
                bool isServerCustodian = ZNet.instance != null && ZNet.instance.IsServer() && ServerOwn(z);
                if (!isOwner && !isServerCustodian)        // nie mój krąg
                {
                    long owner = z.GetOwner();                  // podaj prośbę jego właścicielowi
                    if (owner != 0 && owner != me && owner != sender && ZRoutedRpc.instance != null)
                    {
                        pkg.SetPos(0);
                        ZRoutedRpc.instance.InvokeRoutedRPC(owner, RpcEss936, pkg); // prześlij dalej
                    }
                    else if (kind == 1) MagiaPassageEssence936.Reply(back, req, 0, n, 0f);
                    return;
                }
                {                                             // właściciel kręgu
                // The limit is capped at now + ExtendMaxSec + 5 s; with 120 s and now = 1000,
                // anything above 1125 is ignored. It applies only to a ready bridge whose KBridge
                // equals the req field, which carries the sender's bridge id. It applies only when
                // the limit is later than KUntil, so limits only move forward.
                if (kind == 2)
                {
                    float now2 = ZNet.instance != null ? (float)ZNet.instance.GetTimeSeconds() : Time.time;
                    if (deadline > now2 + MagiaBifrostBoot.ExtendMaxSec + 5f) return; // nie dalej niż limit
                    if (z.GetInt(KReady, 0) != 0 && z.GetLong(KBridge, 0L) == req && deadline > z.GetFloat(KUntil, 0f))
                    {   // drugi koniec mostu dostaje nowy czas
                        z.Set(KUntil, deadline);
                        z.Set(KOpenUntil, Mathf.Max(z.GetFloat(KOpenUntil, 0f), deadline));
                        z.Set(KFxUntil, deadline + 0.5f);
                        MagiaRunicznaPlugin.Log?.LogInfo("Przejście 936: drugi koniec mostu przedłużony → " + deadline.ToString("0"));
                    }
                    return;
                }
                // Extend path: a repeated req gets its recorded count back. A request past its
                // deadline is recorded as 0 so retries also get 0. A missing payer is looked up
                // from the sender's session. The ledger is written only when k > 0, and the reply
                // carries the remaining network seconds.
                float now = ZNet.instance != null ? (float)ZNet.instance.GetTimeSeconds() : Time.time;
                // Powtórzenie tej samej prośby dostaje tę samą odpowiedź.
                if (MagiaPassageEssence936.AlreadyDone(req, out int prevN)) { MagiaPassageEssence936.Reply(back, req, prevN, n, 0f); return; }
                // Klient mógł już odebrać zwrot. Odrzuć prośbę po terminie.
                if (MagiaPassageEssence936.PastDeadline(deadline))
                {
                    MagiaPassageEssence936.NoteDone(req, 0);
                    MagiaPassageEssence936.Reply(back, req, 0, n, 0f);
                    MagiaRunicznaPlugin.Log?.LogInfo("Przejście 936: prośba " + req.ToString() + " po terminie — odrzucona (wrzucający dostał już zwrot)");
                    return;
                }
                if (extPid == 0L) extPid = MagiaPassageClose937.PidOfSession(back); // wpłacający z sesji nadawcy
                int k = ApplyEssExtend936(z, n, out float until, out int relKind);
                MagiaPassageEssence936.NoteDone(req, k);
                if (k > 0) LedgerAdd937(z, relKind, extPid, k);
                MagiaPassageEssence936.Reply(back, req, k, n, until - now);
                MagiaRunicznaPlugin.Log?.LogInfo("Przejście 936: esencja ×" + n + " przy " + (relKind == 1 ? "moście" : "oknie") + " kręgu " + id + " → przyjęto " + k + ", zostało " + Mathf.RoundToInt(until - now) + " s (od " + back + ")");
                }
            }
            catch (Exception e) { MagiaLog.Site("Bifrost.Ess936.On", e); }
        }

        // Wpłata esencji wydłuża otwarte przejście (most albo okno).
        // untilNet: granica we wspólnym czasie sieci.
        // kind: 1 = most, 0 = okno.
        private static int ApplyEssExtend936(ZDO z, int n, out float untilNet, out int kind)
        {
            // Returns the number of essences accepted, which is 0 when extension is off, no
            // passage is open, or Accept refuses. Times are ZNet network seconds so all peers
            // share one clock, with Time.time as the fallback. A bridge's limit is KUntil, a
            // window's is KOpenUntil.
            untilNet = 0f; kind = -1;
            if (!MagiaBifrostBoot.ExtendOn) return 0;
            float now = ZNet.instance != null ? (float)ZNet.instance.GetTimeSeconds() : Time.time;
            bool hasBridge = TryGetBridge(z, out int bp);
            bool hasPass = TryGetPassage(z, out int wp);
            kind = MagiaPassage932Rules.Classify(hasBridge, hasPass);
            if (kind < 0) return 0;
            int per = MagiaBifrostBoot.ExtendSecPerEssence, max = MagiaBifrostBoot.ExtendMaxSec;
            float left = kind == 1 ? z.GetFloat(KUntil, 0f) : z.GetFloat(KOpenUntil, 0f);
            untilNet = left;
            // Accept decides how many of the n essences fit, given the seconds left,
            // ExtendSecPerEssence and ExtendMaxSec; NewUntil turns that count into the new limit.
            int k = MagiaBifrost936Rules.Accept(left - now, n, per, max);
            if (k <= 0) return 0;
            float nu = MagiaBifrost936Rules.NewUntil(now, left, k, per, max);
            untilNet = nu;
            // Bridge: KOpenUntil is only ever raised, and the effect ends half a second after the
            // limit. The other end's ZDOID is built from KBridgeUser/KBridgeId and is sent a kind
            // 2 package with n = 0, the bridge id in the req slot and no payer field.
            if (kind == 1)
            {   // most: KUntil i granica otwarcia
                z.Set(KUntil, nu);
                z.Set(KOpenUntil, Mathf.Max(z.GetFloat(KOpenUntil, 0f), nu));
                z.Set(KFxUntil, nu + 0.5f);
                long to = z.GetLong(KBridge, 0L), owner = z.GetLong(KBridgeUser, 0L), oid = z.GetLong(KBridgeId, 0L);
                if (owner != 0 && ZRoutedRpc.instance != null)
                {   // nowy czas idzie też do drugiego końca mostu
                    var bz = new ZDOID(owner, (uint)oid);
                    ZDO bzd = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(bz) : null;
                    var pkg2 = new ZPackage();
                    pkg2.Write(2); pkg2.Write(owner); pkg2.Write(oid); pkg2.Write(0); pkg2.Write(to); pkg2.Write(ZDOMan.GetSessionID()); pkg2.Write(nu);
                    long d2 = bzd != null && bzd.GetOwner() != 0L ? bzd.GetOwner() : ServerPeer936();
                    if (d2 == ZDOMan.GetSessionID()) { pkg2.SetPos(0); OnEss936(d2, pkg2); }
                    else ZRoutedRpc.instance.InvokeRoutedRPC(d2, RpcEss936, pkg2);
                }
                // The shared map rule gets the new limit, truncated to whole seconds, together
                // with the stored endpoint coordinates.
                MagiaBifrostMapRules.Shared.OpenBridge(to, (long)nu, z.GetInt("mr_bf_ax", 0), z.GetInt("mr_bf_az", 0), z.GetInt("mr_bf_bx", 0), z.GetInt("mr_bf_bz", 0));
            }
            else
            {   // okno: trzymaj granicę okna
                // Window: KOpenUntil is set to the new limit; the effect end moves with it only
                // when KFx is 5.
                z.Set(KOpenUntil, nu);
                if (z.GetInt(KFx, 0) == 5) z.Set(KFxUntil, nu + 0.5f); // FX trwa razem z bramą
            }
            // Pushes the changed ZDO at once. When the ring has a window id, of either kind, a
            // bump is sent to every peer (target 0) and applied locally as well.
            if (ZDOMan.instance != null) ZDOMan.instance.ForceSendZDO(z.m_uid);
            long win = z.GetLong(KWinId, 0L);
            if (win != 0 && ZRoutedRpc.instance != null)
            {   // okno zdalne: nowy czas do wszystkich
                var pkg3 = new ZPackage();
                pkg3.Write(win); pkg3.Write(z.m_uid.UserID); pkg3.Write((long)z.m_uid.ID); pkg3.Write(nu);
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcEss936Bump, pkg3);
                BumpWindow936(win, z.m_uid, nu); // i u siebie
            }
            return k;
        }

        // Regulację okna przyjmuje się tylko od właściciela kręgu lub serwera,
        // i nie dalej niż limit przedłużenia.
        private static void OnEss936Bump(long sender, ZPackage pkg)
        {
            // When the ring ZDO is known, only its owner or the server may bump. An unknown ring
            // cannot be checked and is accepted. The same ExtendMaxSec + 5 s ceiling as kind 2
            // applies.
            try
            {
                long win = pkg.ReadLong(); long zU = pkg.ReadLong(); uint zI = (uint)pkg.ReadLong(); float u = pkg.ReadSingle();
                ZDOID ring = new ZDOID(zU, zI);
                ZDO z = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(ring) : null;
                if (z != null && !SenderIsOwnerOrServer937(sender, z)) return;
                float now = ZNet.instance != null ? (float)ZNet.instance.GetTimeSeconds() : Time.time;
                if (u > now + MagiaBifrostBoot.ExtendMaxSec + 5f) return;
                BumpWindow936(win, ring, u);
            }
            catch (Exception e) { MagiaLog.Site("Bifrost.Ess936.Bump", e); }
        }

        /// <summary>
        /// Records window → ring, then converts network time to local time: net now 5000, limit
        /// 5060, Time.time 300 gives u = 360. s_windowUntil only grows, and only for the current
        /// window.
        /// </summary>
        private static void BumpWindow936(long win, ZDOID ring, float untilNet)
        {
            if (win == 0L) return;
            s_winRing936[win] = ring;
            float now = ZNet.instance != null ? (float)ZNet.instance.GetTimeSeconds() : Time.time;
            float u = Time.time + (untilNet - now); // sieciowy na lokalny
            MagiaBifrostWindows.SetUntil936(win, u);
            if (s_windowId == win && u > s_windowUntil) s_windowUntil = u;
        }

        // Granica opłaconego okna WŁASNEGO ZDO.
        private float ZdoOpenRemain936()
        {
            // 0 when there is no ZDO or the window is unpaid; otherwise the network seconds left,
            // which is negative once past.
            ZDO z = Zdo();
            if (z == null || z.GetInt(KWinPaid, 0) == 0) return 0f;
            float now = ZNet.instance != null ? (float)ZNet.instance.GetTimeSeconds() : Time.time;
            return z.GetFloat(KOpenUntil, 0f) - now;
        }

        /// <summary>
        /// Takes the largest of three: the base open life minus time since waiting began, the paid
        /// ZDO window, and the registry window (s_windowId, else _nonce). A failing ZDO read counts
        /// as 0, and the result can be negative when all have expired.
        /// </summary>
        private float OpenRemain936()
        {
            float lifeLeft = MagiaBifrost4205Rules.OpenSec(MagiaBifrostBoot.OpenSeconds(), Extra205())
                - (Time.time - _openWaitStartedAt);
            float ownZdo = 0f;
            try { ownZdo = ZdoOpenRemain936(); }
            catch (Exception e) { MagiaLog.Site("Bifrost.Ess936.Remain", e); }
            long wid = s_windowId != 0 ? s_windowId : _nonce;
            float win = wid != 0
                ? MagiaBifrostWindows.RemainOf(wid, Time.time)
                : 0f;
            return Mathf.Max(lifeLeft, Mathf.Max(ownZdo, win));
        }

        private float _eDown937 = -1f;
        private string _saidText = "";
        private float _code6WatchAt = -1f;

        private int _travelTickFrame937 = -1;

        private struct Arr939
        {
            public bool On; public ZDOID Ring; public long Nonce; public bool Consume, PaidEss;
            public Vector3 Target; public float At; public string Path;
        }

        internal struct EssTarget936 { public UnityEngine.Vector3 Pos; public ZDOID Ring; public int Kind; public float Remain; public long Pass; }

        private struct FarFail
        {
            internal long Nonce;
            internal float Until;
        }

        private struct OwnerWait
        {
            internal ZDOID Id;
            internal long SentMs;
            internal long ReplyTo;
            internal int Mode;
            internal long Nonce;
            internal float Until;
            internal long Payer;
            internal long ExtraUser;
            internal long ExtraId;
            internal long SentTo;
            internal long BornMs;
        }

        private static readonly List<MagiaBifrostPiece.OwnerWait> Waits = new List<MagiaBifrostPiece.OwnerWait>();
        private static readonly HashSet<long> PaySent = new HashSet<long>();
        private static readonly List<MagiaBifrostPiece.FarFail> FarFails = new List<MagiaBifrostPiece.FarFail>();
        private static readonly List<Ess937Entry> s_led937 = new List<Ess937Entry>();
        private static readonly List<Ess937Entry> s_shares937 = new List<Ess937Entry>();
        private static readonly List<Pay939> s_new939 = new List<Pay939>(), s_old939 = new List<Pay939>(), s_ack939 = new List<Pay939>();
        private static readonly List<ZDOID> s_devices = new List<ZDOID>();
        // Okno zdalne → krąg; czyszczone z sesją.
        private static readonly Dictionary<long, ZDOID> s_winRing936 = new Dictionary<long, ZDOID>();

        /// <summary>
        /// Rings read by CountMine, the abort path and the target collectors; every loop over it
        /// skips null entries.
        /// </summary>
        private static readonly List<MagiaBifrostPiece> Live = new List<MagiaBifrostPiece>();
        private static readonly Dictionary<long, int> s_refundTries = new Dictionary<long, int>();
        private static readonly Dictionary<long, float> s_refundAt = new Dictionary<long, float>();
        private static int s_winTickFrame = -1;
    }

    // Orientacja modelu pierścienia: najcieńsza oś i podniesienie do podłogi.
    internal static class MagiaBifrostPlace
    {
        /// <summary>
        /// Returns the index of the smallest extent (0 = X, 1 = Y, 2 = Z), with ties going to Y,
        /// then X; (4.406, 0.263, 4.573) gives 1.
        /// </summary>
        internal static int ThinAxis(float extentX, float extentY, float extentZ)
        {
            if (extentY <= extentX && extentY <= extentZ) return 1;
            if (extentX <= extentY && extentX <= extentZ) return 0;
            return 2;
        }

        /// <summary>
        /// Negates the lowest point along the up axis so the model's bottom sits at 0; −0.4593
        /// becomes 0.4593.
        /// </summary>
        internal static float FloorLift(float minAlongUp)
        {
            return -minAlongUp;
        }

        /// <summary>
        /// The X rotation is 90° only when the thin axis is Y, which lays the ring flat.
        /// </summary>
        internal static int BlenderRotX(int thin)
        {
            return thin == 1 ? 90 : 0;
        }

        /// <summary>
        /// The Y rotation is −90° only when the thin axis is X.
        /// </summary>
        internal static int BlenderRotY(int thin)
        {
            return thin == 0 ? -90 : 0;
        }

        /// <summary>
        /// Checks the helpers on sample extents: thin axis 1, lift 0.4593, and a lowest point of
        /// −0.1964 + 0.4593 = 0.2629, which must fall inside (0.2, 0.35). The rotation checks must
        /// hold as well.
        /// </summary>
        internal static bool SelfTest(out string detail)
        {
            int thin = ThinAxis(4.406f, 0.263f, 4.5730f);
            float urA = FloorLift(-0.4593f);
            float dol = -0.1964f + urA;
            bool ok = thin == 1 &&
                BlenderRotX(1) == 90 &&
                BlenderRotX(2) == 0 &&
                BlenderRotY(1) == 0 &&
                Math.Abs(urA - 0.4593f) < 0.0002f &&
                dol > 0.2f && dol < 0.35f;
            detail = ok ? "Unity: Y do góry, obrót zero, dół na Y=0. Blender: +90 X, gdy cienka oś została Y." : "orientacja pierścienia nie zgadza się";
            return ok;
        }
    }
}
