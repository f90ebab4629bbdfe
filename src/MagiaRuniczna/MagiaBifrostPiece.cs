/*
 * Runs the server and owner side of a ring piece: checking and storing a chosen target ring,
 * listing the rings a player may pick, and closing an open bridge or paid passage window early so
 * that contributors get essence back. A close request travels from a held E key, through an RPC to
 * whichever peer owns the ring ZDO, then through a ledger settlement whose result is broadcast or,
 * for bridges, queued in a pay list that stays on the ZDO until each entry is acknowledged.
 * Several static buffers (s_led937, s_shares937, s_new939, s_old939, s_ack939) are shared between
 * these methods, so each use refills them before reading. Timers for bridges and windows are also
 * gathered here for display.
 */
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Threading;
using UnityEngine;

namespace MagiaRuniczna
{
    public partial class MagiaBifrostPiece : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// Checks whether the condition an owner wait was registered for now holds on the ZDO. The
        /// mode picks which fields are compared, and any mode not listed falls through to the last
        /// line, which tests KHold against the nonce. Mode 14 is the inverse of that test, and
        /// modes 17 and 18 are complements of each other. Mode 15 allows 0.05 s of slack: HoldUntil
        /// 9.96 with Until 10.0 gives 10.01 ≥ 10, which counts as done.
        /// </summary>
        private static bool DoneWait(ZDO z, MagiaBifrostPiece.OwnerWait wait)
        {
            if (wait.Mode == 14) return z.GetLong(KHold, 0) != wait.Nonce;
            if (wait.Mode == 12) return z.GetLong(KSelUser, 0) == 0L && z.GetLong(KSelId, 0) == 0L;
            if (wait.Mode == 13) return MagiaTxRules.DoneFind(z.GetString(KDone, ""), wait.Nonce) == 'e';
            if (wait.Mode == 5) return z.GetLong(KSelUser, 0) == wait.ExtraUser && z.GetLong(KSelId, 0) == wait.ExtraId;
            if (wait.Mode == 4) return z.GetInt(KHeart, 0) != 0;
            if (wait.Mode == 3 || wait.Mode == 16) return z.GetInt(KReady, 0) != 0 && z.GetLong(KBridge, 0) == wait.Nonce;
            if (wait.Mode == 17) return z.GetLong(KWait, 0) == wait.Payer;
            if (wait.Mode == 19) return DoneHas(z.GetString(KDone, ""), wait.Nonce, 'f');
            if (wait.Mode == 18) return z.GetLong(KWait, 0) != wait.Payer;
            if (wait.Mode == 15) return (z.GetFloat(KHoldUntil, 0) + 0.05f) >= wait.Until;
            return z.GetLong(KHold, 0) == wait.Nonce;
        }
        /// <summary>
        /// Validates a target picked on the map and writes it to the near ring as KSelUser and
        /// KSelId. Each failed check replies with code 10 and a message and stops, so the order of
        /// the checks decides which message the player sees.
        /// </summary>
        private static void ServerSelect(long sender, ZDO near, long pid, long user, long id)
        {
            // A user and id that are both zero mean nothing was picked.
            if (user == 0 && id == 0) { ServerReply(sender, 0, 10, 0, near, "Wybierz punkt albo Bifrost na mapie."); return; }
            float now = ZNet.instance != null ? (float)ZNet.instance.GetTimeSeconds() : 0f;
            // While this ring's bridge is still open, its target may not change.
            if (near != null && near.GetInt(KReady, 0) != 0 && now < near.GetFloat(KUntil, 0f)) { ServerReply(sender, 0, 10, 0, near, "Most jest otwarty. Cel mostu zostaje."); return; }
            ZDO target = ZDOMan.instance.GetZDO(new ZDOID(user, (uint)id));
            int prefab = StringExtensionMethods.GetStableHashCode(PrefabName);
            // TargetProblem gets five flags: the target exists, it is this piece's prefab, it
            // holds a charge, it is the near ring itself, and it is not blocked by a ward for the
            // player. A non-empty result is the reason sent back.
            string why = MagiaBifrostAuthRules.TargetProblem(target != null, target != null && target.GetPrefab() == prefab, target != null && MagiaBifrostPedestalPiece.HasChargeForRing(target), target != null && near != null && target.m_uid == near.m_uid, target != null && !WardBlocks(target.GetPosition(), pid));
            if (why.Length > 0) { ServerReply(sender, 0, 10, 0, near, why); return; }
            // When this peer cannot write the near ZDO, the request goes to its owner with wait
            // mode 5, which DoneWait treats as done once the selection fields equal this user and
            // id.
            if (!CanWrite(near)) { AskOwner(near, sender, 5, 0, 0f, pid, user, id); ServerReply(sender, 0, 6, 0, near, MagiaBifrostAudit901Rules.WaitingOwnerMessage()); return; }
            near.Set(KSelUser, user); near.Set(KSelId, id); ServerReply(sender, 0, 5, 0, near, "");
        }
        /// <summary>
        /// Sends the sender a list of rings they may pick. The list is built in two passes over the
        /// same known ZDOs: the first counts so the count can precede the entries. Both filters
        /// must stay identical, or the reader would misread the package.
        /// </summary>
        private static void ServerList(long sender, ZDO near, long pid)
        {
            ZPackage outp = PackReply(0, 8, 0, near, "", false, 0f, 0f, 0f);
            List<ZDO> all = new List<ZDO>(); FillKnown(all);
            int prefab = StringExtensionMethods.GetStableHashCode(PrefabName), count = 0;
            foreach (ZDO z in all) if (z != null && z.GetPrefab() == prefab && MagiaBifrostPedestalPiece.HasChargeForRing(z) && !WardBlocks(z.GetPosition(), pid)) ++count;
            outp.Write(count);
            // Each entry is the owner user id, the id widened to long, and the x and z of the
            // position. Height is not sent.
            foreach (ZDO z in all) if (z != null && z.GetPrefab() == prefab && MagiaBifrostPedestalPiece.HasChargeForRing(z) && !WardBlocks(z.GetPosition(), pid)) { outp.Write(z.m_uid.UserID); outp.Write((long)z.m_uid.ID); outp.Write(z.GetPosition().x); outp.Write(z.GetPosition().z); }
            // Rewinds the package so the reply handler reads it from the start.
            outp.SetPos(0);
            // A request from this same session is answered by a direct call instead of an RPC.
            if (ZNet.instance != null && sender == ZDOMan.GetSessionID()) OnServerReply(sender, outp);
            else if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcSrvReply, new object[] { outp });
        }

        // MG-937-01 jeden kdyś prawdzian tożsamości nadawcy: właściciel kręgu, serwer
        // albo autor z drogi klienta-hosta. Ogłoszenie nadawcy ciała nie jest wierzytelne.
        private static bool SenderIsOwnerOrServer937(long sender, ZDO z)
        {
            // With no ZDO to compare against, any sender passes.
            if (z == null) return true;
            long me = ZDOMan.GetSessionID();
            if (sender == me || sender == z.GetOwner()) return true;
            // On a client, a message relayed by the server's peer is accepted as well.
            if (ZNet.instance != null && !ZNet.instance.IsServer())
            {
                ZNetPeer sp = ZNet.instance.GetServerPeer();
                if (sp != null && sender == sp.m_uid) return true;
            }
            return false;
        }

        // MG-937 identyfikator tybu bierze się z ZDO: most albo okno.
        private static long LedgerPass937(ZDO z, int kind)
        {
            // Kind 1 reads the bridge id. Any other kind reads the window id.
            return kind == 1 ? z.GetLong(KBridge, 0) : z.GetLong(KWinId, 0);
        }

        // MG-937 doliczenie kosztu do księgi żyjącego tybu (właściciel/serwer).
        private static void LedgerAdd937(ZDO z, int kind, long pid, int acc)
        {
            // Adds acc essence from player pid to the ledger of the bridge or window currently
            // live on the ZDO. Nothing is recorded for a null ZDO, a zero pid, a non-positive
            // amount or a zero pass id. Parse returns the pass id stored with the ledger, and a
            // mismatch clears the buffer so contributions to an earlier bridge or window do not
            // carry over.
            try
            {
                if (z == null || pid == 0 || acc <= 0) return;
                long pass = LedgerPass937(z, kind);
                if (pass == 0L) return;
                if (MagiaPassage937Rules.Parse(z.GetString(KLedger937, ""), s_led937) != pass) s_led937.Clear();
                MagiaPassage937Rules.Add(s_led937, pid, acc);
                z.Set(KLedger937, MagiaPassage937Rules.Format(pass, s_led937));
            }
            catch (Exception e) { MagiaLog.Site("Bifrost.Ledger937", e); }
        }

        private static void ReadLedger937(ZDO z, long pass, List<Ess937Entry> into)
        {
            // Fills the list with the ledger only when it belongs to the given pass id. It leaves
            // the list empty for any other id, for a zero id, and for a null ZDO.
            if (MagiaPassage937Rules.Parse(z != null ? z.GetString(KLedger937, "") : "", into) != pass || pass == 0L) into.Clear();
        }

        private static bool WindowWaiting937(ZDO z)
        {
            // A window still counts as waiting only while KFx is 0, 1 or 5.
            int fx = z.GetInt(KFx, 0);
            return fx == 5 || fx == 1 || fx == 0;
        }

        internal static string CloseHover937(ZDO z)
        {
            try
            {
                // Hover text is empty when closing is switched off, there is no local player, or
                // the player may not close this ring.
                if (z == null || !MagiaBifrostBoot.CloseOn || Player.m_localPlayer == null) return "";
                int n;
                return MayClose937(z, out n) ? MagiaPassage937Rules.HoldHint(n) : "";
            }
            catch (Exception e) { MagiaLog.Site("Bifrost.CloseHover937", e); return ""; }
        }

        // MG-937 wolno zgasić tylko własnym pigułkami, ochotniczo zapłaconym tybem,
        // gdy się ma wkład. Okno jest awaryjne, dodatkowo musi stać i nie być spłacone.
        internal static bool MayClose937(ZDO z, out int n)
        {
            // Client-side check that mirrors the owner's checks in OnClose937. An active bridge
            // takes precedence over a window, and a window qualifies only while waiting. The
            // player must be the payer or hold a positive ledger share. n receives the player's
            // share of the refund budget, computed from the seconds left and the seconds bought
            // per essence.
            n = 0;
            if (z == null || !MagiaBifrostBoot.CloseOn) return false;
            long me = MagiaPassageEssence936.MyPid;
            if (me == 0) return false;
            int kind;
            bool bridge = TryGetBridge(z, out kind);
            bool win = !bridge && TryGetPassage(z, out kind);
            if (!bridge && !win) return false;
            if (win && !WindowWaiting937(z)) return false;
            // kind first holds the seconds written by the TryGet calls and is then overwritten
            // with 1 for a bridge or 0 for a window.
            kind = bridge ? 1 : 0;
            long pass = LedgerPass937(z, kind);
            ReadLedger937(z, pass, s_led937);
            if (z.GetLong(KPayer, 0) != me && MagiaPassage937Rules.Of(s_led937, me) <= 0) return false;
            // Without ZNet, local Unity time is used instead of network time.
            float now = ZNet.instance != null ? (float)ZNet.instance.GetTimeSeconds() : UnityEngine.Time.time;
            float rest = (win ? z.GetFloat(KOpenUntil, 0f) : z.GetFloat(KUntil, 0f)) - now;
            n = MagiaPassage937Rules.ShareOf(s_led937, MagiaPassage937Rules.Budget(rest, MagiaBifrostBoot.ExtendSecPerEssence), me);
            return true;
        }

        // MG-937 start okręgu natychmiast po trafieniu E.
        private bool BeginHoldE937(ZDO z)
        {
            // Stores the time E was pressed. TickHoldE937 measures the hold from it, and -1 marks
            // that no hold is running.
            int n;
            if (!MayClose937(z, out n)) return false;
            _eDown937 = UnityEngine.Time.time;
            return true;
        }

        private static bool UseHeld937()
        {
            // An exception while reading input is logged and counts as the button not being held.
            try { return ZInput.GetButton("Use") || ZInput.GetButton("JoyUse"); }
            catch (Exception ex) { MagiaLog.Site("MagiaBifrostPiece.Close937#L117", ex); return false; }
        }

        /// <summary>
        /// Advances an E hold that BeginHoldE937 started. Releasing before 1.2 s on an active
        /// bridge or window extends it instead of closing. Looking away cancels the hold. Holding
        /// for 1.2 s sends the close request once and resets the timer.
        /// </summary>
        private void TickHoldE937()
        {
            if (_eDown937 < 0f) return;
            ZDO z = Zdo(); Player pl = Player.m_localPlayer;
            bool hover = pl != null && pl.GetHoverObject() != null && pl.GetHoverObject().GetComponentInParent<MagiaBifrostPiece>() == this;
            if (z == null || pl == null) { _eDown937 = -1f; return; }
            float held = UnityEngine.Time.time - _eDown937;
            // MG-937-13 krótkie E u czynnych wejść może mieć sens dopiero po sprawdzeniu Extend.
            if (!UseHeld937()) { _eDown937 = -1f; if (held < 1.2f && MagiaBifrostBoot.ExtendOn && (TryGetBridge(z, out _) || TryGetPassage(z, out _))) MagiaPassageEssence936.ExtendRingByE(z.m_uid); return; }
            if (!hover) { _eDown937 = -1f; return; }
            // Progress is held time over 1.2 s, clamped to 0..1. For example, 0.6 s held shows
            // 0.5.
            MagiaHoldRing.Report(MagiaPassage937Rules.HoldProgress(), UnityEngine.Mathf.Clamp01(held / 1.2f), true, 1);
            if (held < 1.2f) return;
            _eDown937 = -1f;
            int n;
            bool bridge = TryGetBridge(z, out n);
            // The pass id sent must match the ledger's id on the owner, or the owner rejects the
            // request.
            long pass = LedgerPass937(z, bridge ? 1 : 0);
            MagiaPassageClose937.SendRingClose(z.m_uid, pass, 1, 0);
        }

        // MG-937 drogi tylko do właściciela ZDO; ich odbiorca wyznaczany jest po ZDOID.
        internal static long RingOwnerTarget937(ZDOID ring) { ZDO z = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(ring) : null; return z == null || z.GetOwner() == 0L ? ServerPeer936() : z.GetOwner(); }

        /// <summary>
        /// Handles close requests. The package is read as op (int), user, id, pass, request id and
        /// claimed player (all longs), then the budget left (int); SendFarClose937 writes the same
        /// layout. Op 3 is passed on before any ZDO lookup. A peer that may not write the ring
        /// either forwards the package, when it is the server and a third peer owns the ring, or
        /// rejects it. FirstTime drops repeated request ids. Op 4 closes the far end of a bridge,
        /// op 2 closes the sender's own paid window, and other ops settle an early close.
        /// </summary>
        internal static void OnClose937(long sender, ZPackage pkg)
        {
            try
            {
                int op = pkg.ReadInt();
                long user = pkg.ReadLong();
                uint id = (uint)pkg.ReadLong();
                long pass = pkg.ReadLong();
                long req = pkg.ReadLong();
                long claimed = pkg.ReadLong();
                int budgetLeft = pkg.ReadInt();
                if (op == 3) { MagiaPassageClose937.OnQCloseAsk(sender, pass, req, claimed); return; }
                ZDOID ring = new ZDOID(user, id);
                ZDO z = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(ring) : null;
                if (z == null) { MagiaPassageClose937.SendReject(sender, ring, pass, 3); return; }
                long me = ZDOMan.GetSessionID();
                if (!(z.GetOwner() == me || (ZNet.instance != null && ZNet.instance.IsServer() && ServerOwn(z))))
                {
                    long owner = z.GetOwner();
                    if (owner != 0L && owner != me && owner != sender && ZRoutedRpc.instance != null && ZNet.instance != null && ZNet.instance.IsServer())
                    {
                        // Reading moved the package position, so it is rewound before being
                        // forwarded whole.
                        pkg.SetPos(0);
                        ZRoutedRpc.instance.InvokeRoutedRPC(owner, RpcClose937, new object[] { pkg });
                    }
                    else MagiaPassageClose937.SendReject(sender, ring, pass, 3);
                    return;
                }
                if (!MagiaPassageClose937.FirstTime(req)) return;
                if (op == 4) { OwnerFarClose937(sender, z, pass, budgetLeft); return; }
                // A claimed player id is used only when the server relays the request. Otherwise
                // the id comes from the sender's session, and a differing claim is only logged.
                long pid = MagiaPassageClose937.FromServerRelay(sender) && claimed != 0L ? claimed : MagiaPassageClose937.PidOfSession(sender);
                if (pid == 0L) { MagiaPassageClose937.SendReject(sender, ring, pass, 1); return; }
                if (claimed != 0L && claimed != pid)
                    MagiaLog.Throttled("bf937.pid", "Przejście 937: prośba od " + sender + " podaje cudzy PlayerID — liczy się prawdziwy " + pid, 10f, LogLevel.Warning);
                float now = ZNet.instance != null ? (float)ZNet.instance.GetTimeSeconds() : UnityEngine.Time.time;
                int s;
                bool bridge = TryGetBridge(z, out s);
                bool win = !bridge && TryGetPassage(z, out s);
                if (op == 2)
                {
                    if (bridge) { MagiaPassageClose937.SendReject(sender, ring, pass, 4); return; }
                    if (pass == 0L || z.GetLong(KWinId, 0L) != pass) { MagiaPassageClose937.SendReject(sender, ring, pass, 3); return; }
                    if (z.GetLong(KPayer, 0L) != pid) { MagiaPassageClose937.SendReject(sender, ring, pass, 1); return; }
                    // Op 2 settles with budget -1, which makes Settle937 pay every ledger entry in
                    // full.
                    CloseWindowZdo937(z, pass, now);
                    Settle937(z, pass, -1, false, "wygasło/nieudane", false);
                    return;
                }
                if (!MagiaBifrostBoot.CloseOn || (!bridge && !win)) { MagiaPassageClose937.SendReject(sender, ring, pass, 3); return; }
                int kind = bridge ? 1 : 0;
                // A pass id that no longer matches means the bridge or window it was aimed at has
                // been replaced.
                if (LedgerPass937(z, kind) != pass) { MagiaPassageClose937.SendReject(sender, ring, pass, 3); return; }
                if (win && !WindowWaiting937(z)) { MagiaPassageClose937.SendReject(sender, ring, pass, 2); return; }
                ReadLedger937(z, pass, s_led937);
                if (z.GetLong(KPayer, 0L) != pid && MagiaPassage937Rules.Of(s_led937, pid) <= 0) { MagiaPassageClose937.SendReject(sender, ring, pass, 1); return; }
                float rest = (bridge ? z.GetFloat(KUntil, 0f) : z.GetFloat(KOpenUntil, 0f)) - now;
                int budget = MagiaPassage937Rules.Budget(rest, MagiaBifrostBoot.ExtendSecPerEssence);
                if (bridge)
                {
                    // Setting all three end times to now closes the bridge, and ForceSendZDO
                    // pushes that out at once.
                    z.Set(KUntil, now); z.Set(KOpenUntil, now); z.Set(KFxUntil, now);
                    if (ZDOMan.instance != null) ZDOMan.instance.ForceSendZDO(z.m_uid);
                    int paid = Settle937(z, pass, budget, true, "zgaszony most", true);
                    // The far end receives whatever budget this end did not pay. For example, a
                    // budget of 10 with 7 paid sends 3, and the amount is never below 0.
                    SendFarClose937(z, pass, Mathf.Max(0, budget - paid));
                }
                else
                {
                    CloseWindowZdo937(z, pass, now);
                    Settle937(z, pass, budget, true, "zgaszone okno", false);
                }
                MagiaRunicznaPlugin.Log?.LogInfo("Przejście 937: zgaszone wcześniej przez gracza " + pid + " (" + (bridge ? "most" : "okno") + " " + pass + ", zostało " + Mathf.RoundToInt(rest) + " s, do zwrotu " + budget + ")");
            }
            catch (Exception e) { MagiaLog.Site("Bifrost.Close937", e); }
        }

        /// <summary>
        /// Clearing OpenUntil and KWinPaid makes TryGetPassage report no window. KWinClosed keeps
        /// the closed pass id, and the effect end time is set to now.
        /// </summary>
        private static void CloseWindowZdo937(ZDO z, long pass, float now)
        {
            z.Set(KOpenUntil, 0f);
            z.Set(KWinPaid, 0);
            if (pass != 0L) z.Set(KWinClosed, pass);
            z.Set(KFxUntil, now);
            if (ZDOMan.instance != null) ZDOMan.instance.ForceSendZDO(z.m_uid);
        }

        /// <summary>
        /// Pays out the ledger for a pass id and clears it, returning the total paid. A negative
        /// budget copies ledger entries unchanged; otherwise Shares splits the budget among them.
        /// For bridges, the payments go into the ZDO's pay list, where they wait for receiver
        /// acknowledgments, and the broadcast carries an empty share list.
        /// </summary>
        private static int Settle937(ZDO z, long pass, int budget, bool early, string why, bool bridge = false)
        {
            ReadLedger937(z, pass, s_led937);
            s_shares937.Clear();
            if (budget < 0) s_shares937.AddRange(s_led937);
            else MagiaPassage937Rules.Shares(s_led937, budget, s_shares937);
            int total = MagiaPassage937Rules.Sum(s_shares937);
            if (bridge)
            {
                MagiaPassageClose937.SettleBridge938(z, pass, s_shares937, early, why, total, s_new939);
                // If the bridge settlement pays less than the ledger, the difference becomes an
                // entry with player 0. For example, a ledger total of 10 with 8 assigned adds an
                // entry for 2. A negative difference is only logged.
                int diff = total - MagiaPay939Rules.Sum(s_new939);
                if (diff != 0)
                {
                    MagiaRunicznaPlugin.Log?.LogWarning("Przejście 939: rozliczenie mostu " + MagiaPay939Rules.Sum(s_new939) + " ≠ księga " + total + " (" + why + ") – różnica do zrzutu przy Bifroście");
                    if (diff > 0) s_new939.Add(new Pay939 { Id = MagiaPassageClose937.NewReq(), Pass = pass, Pid = 0L, N = diff, At = MagiaPassageEssence936.NetNow });
                }
                MagiaPay939Rules.Parse(z.GetString("mr_bf_pay939", ""), s_old939);
                // New entries are appended only while the stored list has fewer than 32.
                for (int i = 0; i < s_new939.Count && s_old939.Count < 32; i++) s_old939.Add(s_new939[i]);
                WritePay939(z, s_old939);
                z.Set(KLedger937, "");
                s_shares937.Clear();
                MagiaPassageClose937.BroadcastRingPayout(z.m_uid, pass, s_shares937, early);
                MagiaPassageClose937.Pump939(z);
            }
            else
            {
                z.Set(KLedger937, "");
                MagiaPassageClose937.BroadcastRingPayout(z.m_uid, pass, s_shares937, early);
            }
            MagiaRunicznaPlugin.Log?.LogInfo("Przejście 937: " + (bridge ? "rozliczenie mostu " : "wypłata z księgi kręgu ") + z.m_uid + " (" + why + ") — " + total + " esencji" + (bridge ? " (doręczenie potwierdza odbiorca)" : " dla " + s_shares937.Count + " graczy"));
            return total;
        }

        /// <summary>
        /// Sends an op 4 close to the other end of the bridge, read from KBridgeUser and KBridgeId,
        /// with a fresh request id and no claimed player. It does nothing when there is no far end
        /// or no RPC instance. If this session owns the far end, the package is handled directly.
        /// </summary>
        private static void SendFarClose937(ZDO z, long pass, int budgetLeft)
        {
            long user = z.GetLong(KBridgeUser, 0L);
            long id = z.GetLong(KBridgeId, 0L);
            if (user == 0L || ZRoutedRpc.instance == null) return;
            ZDOID far = new ZDOID(user, (uint)id);
            ZPackage pkg = new ZPackage();
            pkg.Write(4);
            pkg.Write(user);
            pkg.Write(id);
            pkg.Write(pass);
            pkg.Write(MagiaPassageClose937.NewReq());
            pkg.Write(0L);
            pkg.Write(budgetLeft);
            long target = RingOwnerTarget937(far);
            if (target == ZDOMan.GetSessionID()) { pkg.SetPos(0); OnClose937(target, pkg); return; }
            ZRoutedRpc.instance.InvokeRoutedRPC(target, RpcClose937, new object[] { pkg });
        }

        /// <summary>
        /// Closes the far end of a bridge after its near end was closed. The pass id must be
        /// non-zero and match the far end's bridge. The sender is accepted when it is this session,
        /// the owner or server of the near end, or, on a client where the near ZDO is unknown, the
        /// server peer. End times are pulled to now only while the bridge is still open.
        /// </summary>
        private static void OwnerFarClose937(long sender, ZDO far, long pass, int budgetLeft)
        {
            if (far.GetLong(KBridge, 0L) != pass || pass == 0L) return;
            ZDO near = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(new ZDOID(far.GetLong(KBridgeUser, 0L), (uint)far.GetLong(KBridgeId, 0L))) : null;
            bool ok = sender == ZDOMan.GetSessionID();
            if (!ok && near != null) ok = SenderIsOwnerOrServer937(sender, near);
            if (!ok && near == null && ZNet.instance != null && !ZNet.instance.IsServer())
            {
                ZNetPeer sp = ZNet.instance.GetServerPeer();
                ok = sp != null && sender == sp.m_uid;
            }
            if (!ok)
            {
                MagiaLog.Throttled("bf937.far", "Przejście 937: zgaszenie drugiego końca mostu od nieuprawnionego nadawcy " + sender + " — pominięte", 10f, LogLevel.Warning);
                return;
            }
            float now = ZNet.instance != null ? (float)ZNet.instance.GetTimeSeconds() : UnityEngine.Time.time;
            if (far.GetFloat(KUntil, 0f) > now) { far.Set(KUntil, now); far.Set(KOpenUntil, now); far.Set(KFxUntil, now); }
            if (ZDOMan.instance != null) ZDOMan.instance.ForceSendZDO(far.m_uid);
            Settle937(far, pass, Mathf.Max(0, budgetLeft), true, "zgaszony most (drugi koniec)", true);
        }

        private static void OnPay937(long sender, ZPackage pkg)
        {
            MagiaPassageClose937.OnPay(sender, pkg);
        }

        /// <summary>
        /// Only the ZDO owner, or the server for ZDOs that ServerOwn accepts, may change the pay
        /// list.
        /// </summary>
        internal static bool MayWrite939(ZDO z)
        {
            if (z == null) return false;
            return z.GetOwner() == ZDOMan.GetSessionID() || (ZNet.instance != null && ZNet.instance.IsServer() && ServerOwn(z));
        }

        internal static void WritePay939(ZDO z, List<Pay939> l)
        {
            if (z == null) return;
            // The list is written as a string and pushed out at once.
            z.Set("mr_bf_pay939", MagiaPay939Rules.Format(l)); if (ZDOMan.instance != null) ZDOMan.instance.ForceSendZDO(z.m_uid);
        }

        internal static void ForEachPay939(Action<ZDO> f)
        {
            // Runs f for each live, valid piece whose ZDO has a non-empty pay list and may be
            // written here.
            for (int i = 0; i < Live.Count; ++i) { MagiaBifrostPiece p = Live[i]; if (p == null || p._view == null || !p._view.IsValid()) continue; ZDO z = p._view.GetZDO(); if (z != null && !string.IsNullOrEmpty(z.GetString("mr_bf_pay939", "")) && MayWrite939(z)) f(z); }
        }

        /// <summary>
        /// Removes an acknowledged entry from the ring's pay list. An id that cannot be parsed, a
        /// zero id, or an id not in the list is ignored, so repeated acknowledgments change
        /// nothing. A server that cannot write the ring forwards the acknowledgment to the owner,
        /// unless the owner is zero, the sender or itself.
        /// </summary>
        internal static void OnAck939(long sender, ZDOID ring, long pass, string idText)
        {
            try
            {
                long id;
                if (!long.TryParse(idText, NumberStyles.Integer, CultureInfo.InvariantCulture, out id) || id == 0) return;
                ZDO z = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(ring) : null;
                if (z == null) return;
                if (!MayWrite939(z)) { long o = z.GetOwner(); if (ZNet.instance != null && ZNet.instance.IsServer() && o != 0 && o != sender && o != ZDOMan.GetSessionID()) MagiaPassageClose937.SendAck939(o, ring, pass, id); return; }
                MagiaPay939Rules.Parse(z.GetString("mr_bf_pay939", ""), s_ack939); int i = MagiaPay939Rules.IndexOf(s_ack939, id); if (i < 0) return;
                Pay939 done = s_ack939[i]; s_ack939.RemoveAt(i); WritePay939(z, s_ack939);
                MagiaPassageClose937.ForgetSent939(id);
                MagiaRunicznaPlugin.Log?.LogInfo("Przejście 939: zwrot mostu doręczony – " + done.N + " esencji → gracz " + done.Pid + " (id " + id + ", potwierdził " + sender + ")");
            }
            catch (Exception e) { MagiaLog.Site("Bifrost.Ack939", e); }
        }

        internal static bool PaySenderOk937(long sender, ZDOID ring)
        {
            // An unknown ring gives a null ZDO, which SenderIsOwnerOrServer937 lets through.
            ZDO z = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(ring) : null;
            return SenderIsOwnerOrServer937(sender, z);
        }

        // MG-937 zgaszenie wykonane; na naszym kręgu zakończ lokalny oczekujący skok.
        internal static void OnEarlyClosed937(ZDOID ring, long pass)
        {
            // Closes the local window record first, then cancels travel only on pieces of this
            // ring whose travel is active, is not about to jump, and is still waiting or binding.
            if (pass != 0L) MagiaBifrostWindows.Close(pass);
            for (int i = 0; i < Live.Count; i++) { MagiaBifrostPiece p = Live[i]; if (p == null || p._view == null || !p._view.IsValid()) continue; ZDO z = p._view.GetZDO(); if (z == null || z.m_uid != ring || !p._travelActive || p._pendJump) continue; if (p._travelPhase == MagiaBifrostTravelRules.Phase.OpenWaiting || p._travelPhase == MagiaBifrostTravelRules.Phase.Binding) { p.CancelTravel("closed-early"); p.ClearWindowZdo(); BlockEnter = false; p._waitLeave = false; } }
            // Recomputed afterwards so the live-window flag matches the remaining records.
            s_windowLive = MagiaBifrostWindows.AnyLive(UnityEngine.Time.time);
        }
        internal static int LiveCount() { return Live.Count; }
        /// <summary>
        /// Returns null for an index out of range.
        /// </summary>
        internal static MagiaBifrostPiece LiveAt(int i) { return i >= 0 && i < Live.Count ? Live[i] : null; }

        /// <summary>
        /// Reports an open bridge and its rounded seconds left. It needs ZNet for network time. It
        /// rejects a remaining time above the larger of 3600 s and ExtendMaxSec plus 120 s: with
        /// ExtendMaxSec 1800 the limit is 3600, and with 4000 it is 4120.
        /// </summary>
        internal static bool TryGetBridge(ZDO z, out int remainSec)
        {
            remainSec = 0;
            if (z == null || ZNet.instance == null) return false;
            float now = (float)ZNet.instance.GetTimeSeconds();
            float until = z.GetFloat(KUntil, 0f);
            // MG-BIFROST-W5 ograniczenie przed zepsuta lub starsza wartoscia ponad 1 h + okno.
            if (z.GetInt(KReady, 0) == 0 || until <= now || (until - now) > Mathf.Max(3600f, MagiaBifrostBoot.ExtendMaxSec + 120f)) return false;
            remainSec = Mathf.Max(0, Mathf.RoundToInt(until - now));
            return true;
        }

        /// <summary>
        /// Fills buf with countdowns to display. Each live piece adds one timer for a bridge, or
        /// one for a window plus one at its destination. Then every locally recorded window that is
        /// still open and not closed adds timers at its destination and origin.
        /// </summary>
        internal static void CollectTimers(List<MagiaPassage932Rules.Timer> buf)
        {
            for (int i = 0; i < Live.Count; ++i)
            {
                MagiaBifrostPiece p = Live[i];
                if (p == null || p._view == null || !p._view.IsValid()) continue;
                ZDO z = p._view.GetZDO();
                if (z == null) continue;
                int s, sw;
                bool br = TryGetBridge(z, out s);
                bool wn = TryGetPassage(z, out sw);
                int kind = MagiaPassage932Rules.Classify(br, wn);
                Vector3 c = p.transform.position;
                // The last argument for a bridge is the ring's id XOR its user id.
                if (kind == 1) buf.Add(new MagiaPassage932Rules.Timer(c.x, c.y, c.z, s, kind, z.GetLong(KBridge, 0), (z.m_uid.ID ^ z.m_uid.UserID)));
                else if (kind == 0)
                {
                    // A window without a stored id falls back to the same XOR of the ring's ids.
                    long wid = z.GetLong(KWinId, 0L); if (wid == 0L) wid = z.m_uid.ID ^ z.m_uid.UserID;
                    buf.Add(new MagiaPassage932Rules.Timer(c.x, c.y, c.z, sw, kind, wid, 0L));
                    Vector3 dW = new Vector3(z.GetFloat(KWinDx, 0f), z.GetFloat(KWinDy, 0f), z.GetFloat(KWinDz, 0f));
                    // The destination timer is added only when a destination is stored and it lies
                    // more than 5 m from the piece, since 25 is 5 squared.
                    if (dW.sqrMagnitude > 1f && (dW - c).sqrMagnitude > 25f)
                        buf.Add(new MagiaPassage932Rules.Timer(dW.x, dW.y, dW.z, sw, kind, wid, 1L)); // MG-BIFROST-WINDOW-3-01: oba końce tego samego okna pokazują identyczny licznik docelowy.
                }
            }
            // These records count down on local Unity time; the last argument marks destination
            // (1) or origin (0).
            try { List<long> src = MagiaBifrostWindows.SnapshotIds(); for (int i = 0; i < src.Count; i++) { MagiaBifrostWindows.Rec w; if (MagiaBifrostWindows.IsClosed(src[i]) || !MagiaBifrostWindows.TryGet(src[i], out w) || w == null) continue; float left = w.Until - Time.time; if (left <= 0f) continue; int s = Mathf.Max(0, Mathf.RoundToInt(left)); if (w.Dest.sqrMagnitude > 1f) buf.Add(new MagiaPassage932Rules.Timer(w.Dest.x, w.Dest.y, w.Dest.z, s, 0, src[i], 1L)); if (w.Origin.sqrMagnitude > 1f) buf.Add(new MagiaPassage932Rules.Timer(w.Origin.x, w.Origin.y, w.Origin.z, s, 0, src[i], 0L)); } } // MG-BIFROST-WINDOW-2-01 lista wielookienna obejmuje widoczny Dest i Origin.
            catch (Exception e) { MagiaLog.Site("Bifrost.Timers205", e); }
        }

        // Okno przejscia: czas pochodzi wylacznie z OpenUntil.
        internal static bool TryGetPassage(ZDO z, out int remainSec)
        {
            // A window counts only when it is marked paid and OpenUntil is still ahead. Unlike
            // bridges, no upper limit on the remaining time is applied.
            remainSec = 0;
            if (z == null) return false;
            try
            {
                float now = ZNet.instance != null ? (float)ZNet.instance.GetTimeSeconds() : Time.time;
                float until = z.GetFloat(KOpenUntil, 0f);
                if (z.GetInt(KWinPaid, 0) != 0 && until > now)
                {
                    remainSec = Mathf.Max(0, Mathf.RoundToInt(until - now));
                    return true;
                }
            }
            catch (Exception e) { MagiaLog.Site("Bifrost.TryGetPassage", e); }
            return false;
        }
    }
}
