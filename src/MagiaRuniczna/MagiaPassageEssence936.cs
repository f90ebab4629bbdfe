/*
 * Lets players lengthen the remaining time of an open passage by throwing essence items near it or
 * pressing E at a ring. Each tick it gathers the nearby rings and Q passages, finds essence drops
 * this peer owns within reach, and consumes only the part that is accepted. It then extends its
 * own Q directly, or sends a routed request to whoever owns the passage. Requests wait in a
 * pending table keyed by a session-stamped id, and replies are checked against the expected
 * sender. On timeout the essence is refunded and the request moves to a timed-out table, so a late
 * acceptance can take it back. Accepted amounts are recorded per ring, per foreign Q opener and in
 * a ledger for my own Q, which the refund and settle methods later pay from. Harmony patches stamp
 * essence dropped by the local player with its player id, so another peer can hand the item back
 * to the thrower. ResetSession937 wipes all of this state.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Configs;
using Jotunn.Utils;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// 936 — Czas przejścia można przedłużyć esencją: E przy kręgu Bifrostu
    /// albo wrzucenie esencji w zasięg kręgu / mojego lub cudzego Q.
    /// Wrzucenie zwiększa CZAS BIEŻĄCEGO przejścia.
    /// Zasady:
    ///  • sufit czasu od otwarcia (dotyczy wrzutu w Q i przy kręgu),
    ///  • czas za 1 esencję z ustawień; esencja zjadana tylko przyjętą
    ///    (przy pełnym nie jest ruszana),
    ///  • tylko właściciel przedmiotu zbiera dropa,
    ///  • nieprzyjęta lub bez odpowiedzi esencja wraca do wrzucającego.
    /// </summary>
    internal static class MagiaPassageEssence936
    {
        /// <summary>
        /// Per ring ZDO: how much essence the local player got accepted there and into which pass.
        /// Read and reduced by GivenRing, PayRing937 and ForgetGiven939, and dropped 30 s after the
        /// ring stops being listed as a target.
        /// </summary>
        private static readonly Dictionary<ZDOID, Given> s_ringGiven = new Dictionary<ZDOID, Given>();
        /// <summary>
        /// Essence accepted into my own Q from my own throws (Apply kind 1). This is the amount
        /// RefundQ936 and SettleQ937 can return to me.
        /// </summary>
        private static int s_qGiven;
        /// <summary>
        /// Target lists refilled on every 0.25 s scan. LastQTargets hands out the list object
        /// itself, so its contents change on the next scan.
        /// </summary>
        private static readonly List<MagiaBifrostPiece.EssTarget936> s_ring = new List<MagiaBifrostPiece.EssTarget936>();
        private static readonly List<QTarget> s_q = new List<QTarget>();
        internal static List<QTarget> LastQTargets { get { return s_q; } }

        /// <summary>
        /// Fixed 64-slot buffer for the non-allocating overlap query; if more colliders overlap,
        /// only 64 are examined in that scan.
        /// </summary>
        private static readonly Collider[] s_hits = new Collider[64];
        /// <summary>
        /// Instance ids of drops already handled in this tick, shared by all target scans. A drop
        /// in overlapping ranges, or one with several colliders, is processed once.
        /// </summary>
        private static readonly HashSet<int> s_seen = new HashSet<int>();
        /// <summary>
        /// Requests still waiting for the passage owner's answer, keyed by request id. Their
        /// essence has already left the world or the inventory, so each entry ends either in
        /// HandleReply or in a TickPending refund.
        /// </summary>
        private static readonly Dictionary<long, Pending> s_pending = new Dictionary<long, Pending>();
        /// <summary>
        /// Requests that timed out and were refunded, kept so a late acceptance can take the
        /// essence back. Entries older than 300 s are pruned, and the whole table is cleared once
        /// it exceeds 128.
        /// </summary>
        private static readonly Dictionary<long, Pending> s_timedOut = new Dictionary<long, Pending>();
        // req → zaakceptowano (przyjęty wynik powtarzanych zgłoszeń)
        private static readonly Dictionary<long, int> s_doneReq = new Dictionary<long, int>();
        /// <summary>
        /// Time each request result was noted in s_doneReq, used to prune results older than 300 s.
        /// </summary>
        private static readonly Dictionary<long, float> s_doneAt = new Dictionary<long, float>();
        /// <summary>
        /// -1 means the "item" layer mask has not been looked up yet; it is resolved on the first
        /// scan that has targets.
        /// </summary>
        private static int s_itemMask = -1;
        /// <summary>
        /// Sequence for NextReq starts at 1, so even a session id whose low 24 bits are zero yields
        /// a non-zero id; 0 means "no request" in AlreadyDone and NoteDone.
        /// </summary>
        private static long s_req = 1;
        /// <summary>
        /// The thrower refunds after 20 s of local time, while the owner rejects asks after a 15 s
        /// network-time deadline. The 5 s gap lets a rejection or acceptance arrive before the
        /// thrower's own refund.
        /// </summary>
        private const float ReplyTimeoutSec = 20f;
        private const float OwnerDeadlineSec = 15f;
        /// <summary>
        /// Scratch key list shared by PruneDone and the timed-out pruning in ForgetClosedRings;
        /// they never run interleaved.
        /// </summary>
        private static readonly List<long> s_pruneBuf = new List<long>();

        internal static float NetNow
        {
            // Network time when ZNet exists, else local Time.time. Deadlines sent to other peers
            // use this clock because Time.time differs per process.
            get { return ZNet.instance != null ? (float)ZNet.instance.GetTimeSeconds() : Time.time; }
        }

        /// <summary>Moje id gracza (GetPlayerID).</summary>
        internal static long MyPid
        {
            // 0 when there is no local player; callers treat a pid of 0 as unknown.
            get { return Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0; }
        }

        /// <summary>
        /// Must be called regularly. Timeouts and the close-module ticks run on every call; only
        /// the drop scan is throttled.
        /// </summary>
        internal static void Tick()
        {
            try
            {
                // Makes sure the RPC handlers exist before any request can be sent or answered
                // this tick.
                MagiaBifrostPiece.EnsureEss936Rpc();
                TickPending();
                MagiaPassageClose937.TickHold();
                MagiaPassageClose937.TickPay939();
                // Throttle: the scan below runs at most four times per second.
                if (Time.time < s_next) return;
                s_next = Time.time + 0.25f;
                if (!MagiaBifrostBoot.ExtendOn || Player.m_localPlayer == null || ZNetScene.instance == null)
                    return;
                // Both target lists are rebuilt from scratch, so a passage that closed since the
                // last scan drops out here.
                s_ring.Clear();
                s_q.Clear();
                MagiaBifrostPiece.CollectEssTargets936(s_ring);
                MagiaBifrostTempPassage.CollectEssTargets936(s_q);
                // Runs before the early return so traces of closed passages still expire while
                // nothing is in range.
                ForgetClosedRings();
                if (s_ring.Count == 0 && s_q.Count == 0) return;
                // The Unity layer lookup is done once and cached.
                if (s_itemMask == -1) s_itemMask = LayerMask.GetMask("item");
                float reach = MagiaBifrostBoot.ExtendRadius;
                s_seen.Clear();
                for (int i = 0; i < s_ring.Count; i++)
                {
                    // Per-ring rule decides, by kind, whether dropping essence at this ring
                    // extends it; skipped rings can still be extended with E.
                    if (!MagiaBifrost4205Rules.DropExtends(s_ring[i].Kind == 0))
                        continue;
                    // Kind 0 = ring, with its pass id and no opener.
                    Scan(s_ring[i].Pos, reach, s_ring[i].Remain, 0, s_ring[i].Ring, 0, s_ring[i].Pass);
                }
                // Q passages have no ring id and no pass. Kind 1 is my own Q (opener 0), kind 2 is
                // another player's Q, addressed by opener id.
                for (int qi = 0; qi < s_q.Count; qi++)
                    Scan(s_q[qi].Pos, reach, s_q[qi].Remain, s_q[qi].Opener == 0 ? 1 : 2, ZDOID.None, s_q[qi].Opener, 0);
            }
            catch (Exception e) { MagiaLog.Site("Przejscie936.Tick", e); }
        }

        /// <summary>Przedmioty leżące w zasięgu: tylko esencja, której jestem właścicielem.</summary>
        private static void Scan(Vector3 at, float radius, float remain, int kind, ZDOID ring, long opener, long pass)
        {
            // Coarse query: sphere lifted 0.5 m, with triggers included. The exact test below is a
            // horizontal circle of the same radius plus a vertical band.
            int n = Physics.OverlapSphereNonAlloc(at + Vector3.up * 0.5f, radius, s_hits, s_itemMask, QueryTriggerInteraction.Collide);
            for (int h = 0; h < n; h++)
            {
                Collider c = s_hits[h];
                if (c == null) continue;
                ItemDrop drop = c.GetComponentInParent<ItemDrop>();
                // Collider may sit on a child object, so the ItemDrop is looked up in parents; a
                // drop already seen this tick is skipped.
                if (drop == null || !s_seen.Add(drop.GetInstanceID())) continue;
                if (!IsEssence(drop)) continue;
                ZNetView nv = drop.GetComponent<ZNetView>();
                // Only the owning peer may destroy the drop or change its stack, so other peers
                // leave it alone.
                if (nv == null || !nv.IsValid() || !nv.IsOwner()) continue; // tylko właściciel
                Vector3 dp = drop.transform.position;
                float dx = dp.x - at.x, dz = dp.z - at.z;
                // Horizontal distance decides. Example with radius 5: a drop at dx 3, dz 4 gives
                // 25 ≤ 25 and counts; dx 4, dz 4 gives 32 and is skipped.
                if (dx * dx + dz * dz > radius * radius || Mathf.Abs(dp.y - at.y) > radius + 2f)
                    continue;
                // After the hand-off the thrower's peer owns the item and its own scan will
                // consume it.
                if (HandToThrower937(nv, dp)) continue; // wrzut zbiera sesja wrzucającego
                // A drop without item data counts as one essence.
                int stack = Mathf.Max(1, drop.m_itemData != null ? drop.m_itemData.m_stack : 1);
                int secEach = MagiaBifrostBoot.ExtendSecPerEssence;
                int maxSec = MagiaBifrostBoot.ExtendMaxSec;
                // Accept decides how many of the stack fit, given the remaining seconds, seconds
                // per essence and the ceiling; 0 or less means the passage is full.
                int take = MagiaBifrost936Rules.Accept(remain, stack, secEach, maxSec);
                if (take <= 0)
                {
                    // The full message is limited to once per 6 s across all scans.
                    if (Time.time - s_fullSaid > 6f)
                    {
                        s_fullSaid = Time.time;
                        Say(MagiaBifrost936Rules.FullMessage(MagiaBifrostBoot.ExtendMaxMinutes));
                    }
                    continue; // pełne — nie rusz esencji
                }
                // Only if removal from the world succeeded is the extension applied; otherwise the
                // drop is left for a later tick.
                if (!Consume(drop, nv, stack, take)) continue;
                // Raises the local copy of the remaining time so further drops in this same scan
                // are judged against the extended time. Example: remain 100, take 2, 60 s each
                // gives 220.
                remain = remain + take * secEach;
                Apply(kind, ring, opener, take, pass);
            }
        }

        // 937: esencję wrzuconą przez innego gracza oddaję w posiadanie jego sesji,
        // żeby to on ją zebrał i dostał ewentualny zwrot.
        internal static bool HandToThrower937(ZNetView nv, Vector3 at)
        {
            try
            {
                ZDO zdo0 = nv.GetZDO();
                // Thrower pid stamped by DropPost937; 0 when the item was not dropped by a stamped
                // local drop.
                long thr = zdo0 != null ? zdo0.GetLong(KThrower937, 0) : 0;
                long mine = MyPid;
                // Unstamped item, no local player, or my own throw: keep it and let this peer
                // consume it.
                if (thr == 0 || mine == 0 || thr == mine) return false;
                // If no player with the thrower's pid is loaded here, the loop ends and this peer
                // keeps the item.
                foreach (var pl in Player.GetAllPlayers())
                {
                    if (pl == null || pl.GetPlayerID() != thr) continue;
                    // A thrower more than 64 m away is unlikely to scan this spot, so this peer
                    // consumes it.
                    if ((pl.transform.position - at).sqrMagnitude > 64f * 64f)
                        return false; // wrzucający już daleko — nie oddawaj, zbieraj
                    ZNetView nvp = pl.GetComponent<ZNetView>();
                    // The thrower's session is taken from the owner of their player ZDO; 0 when it
                    // cannot be read.
                    long owp = nvp != null && nvp.IsValid() && nvp.GetZDO() != null ? nvp.GetZDO().GetOwner() : 0;
                    // No known session, or the thrower's player is owned by this same session:
                    // ownership would not change, so keep it.
                    if (owp == 0 || owp == ZDOMan.GetSessionID()) return false; // wrzucający jest u mnie albo sam
                    // Passing ownership makes the thrower's peer the only scanner allowed to
                    // consume the item and receive any refund. Returning true stops this peer's
                    // scan from touching it.
                    zdo0.SetOwner(owp);
                    MagiaRunicznaPlugin.Log?.LogInfo("Przejście 936: esencję wrzucił gracz " + thr + " — własność przedmiotu wraca do niego (zwrot dla wrzucającego)");
                    return true;
                }
            }
            catch (Exception e) { MagiaLog.Site("Przejscie937.Thrower", e); }
            return false;
        }

        internal const string KThrower937 = "mr_ess937_od"; // zdo long = pid wrzucającego

        // ─── znacznik wrzucającego (patch 937) ─────
        // Prefiks zapala flagę, gdy przedmiot wyrzuca lokalny gracz (Player.m_localPlayer);
        // postfiks ItemDrop.DropItem w tym czasie oznacza wyrzuconą esencję pid-em
        // wrzucającego. Finalizer gasi flagę także po wyjątku.
        private static int s_localDrop;
        /// <summary>
        /// Next time ForgetClosedRings runs its 60 s pruning.
        /// </summary>
        private static float s_pruneAt;

        internal static void ApplyPatches(Harmony h)
        {
            try
            {
                var pre = new HarmonyMethod(typeof(MagiaPassageEssence936), "HumDropPre937");
                var fin = new HarmonyMethod(typeof(MagiaPassageEssence936), "HumDropFin937");
                // Every instance overload named DropItem is patched. Methods only inherited from
                // base classes are excluded by the declaring type check.
                MethodInfo[] hm = typeof(Humanoid).GetMethods(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                int patched = 0;
                foreach (var m in hm)
                {
                    if (m.Name != "DropItem" || m.DeclaringType != typeof(Humanoid)) continue; // tylko zadeklarowane w Humanoid
                    h.Patch(m, prefix: pre, finalizer: fin); patched++;
                }
                MethodInfo post = null;
                // The static ItemDrop.DropItem that returns the created ItemDrop receives the
                // postfix that stamps it.
                foreach (var m in typeof(ItemDrop).GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static))
                    if (m.Name == "DropItem" && m.ReturnType == typeof(ItemDrop)) { post = m; break; }
                // The postfix is applied only when both sides were found. Without it no item gets
                // a thrower stamp, so HandToThrower937 never hands items over and the item's owner
                // consumes them.
                if (post != null && patched > 0)
                    h.Patch(post, postfix: new HarmonyMethod(typeof(MagiaPassageEssence936), "DropPost937"));
                else
                    MagiaLog.Once("ess937-drop", "Przejście 937: nie znaleziono Humanoid/ItemDrop.DropItem — zwrot esencji dla właściciela przedmiotu (jak w 0.40.936)", LogLevel.Warning);
            }
            catch (Exception e) { MagiaLog.Site("Przejscie937.Patch", e); }
        }

        private static void HumDropPre937(Humanoid __instance, out bool __state)
        {
            // __state remembers whether this call incremented the counter, so the finalizer
            // decrements only its own increment.
            __state = __instance != null && __instance == Player.m_localPlayer;
            if (__state) s_localDrop++;
        }

        /// <summary>
        /// Finalizer runs on normal return and on exception, keeping the counter from staying
        /// raised. Returning __exception rethrows it unchanged, or returns null when there was
        /// none.
        /// </summary>
        private static Exception HumDropFin937(Exception __exception, bool __state)
        {
            if (__state && s_localDrop > 0) s_localDrop--;
            return __exception;
        }

        private static void DropPost937(ItemDrop __result)
        {
            try
            {
                // Stamps only items created while a local drop is in progress, and only essence.
                if (s_localDrop <= 0 || __result == null) return;
                if (!IsEssence(__result)) return;
                ZNetView nv = __result.GetComponent<ZNetView>();
                long mine = MyPid;
                // Only the owner may write the ZDO, and a pid of 0 would read as "no thrower".
                if (nv != null && nv.IsValid() && nv.IsOwner() && mine != 0)
                    nv.GetZDO().Set(KThrower937, mine);
            }
            catch (Exception e) { MagiaLog.Site("Przejscie937.DropPost", e); }
        }

        private static bool IsEssence(ItemDrop d)
        {
            // Essence is recognised by prefab name only; any exception counts as "not essence".
            try { return global::Utils.GetPrefabName(d.gameObject) == "MagiaRuniczna_Esencja"; }
            catch (Exception e) { MagiaLog.Site("MagiaPassageEssence936#L191", e); return false; }
        }

        /// <summary>
        /// Returns false only if removal threw, in which case Scan applies no extension.
        /// </summary>
        private static bool Consume(ItemDrop drop, ZNetView nv, int stack, int take)
        {
            try
            {
                // Whole stack taken: ownership is claimed before the network destroy. Otherwise
                // the stack shrinks, e.g. stack 5, take 2 leaves 3 lying there.
                if (take >= stack)
                {
                    nv.ClaimOwnership();
                    ZNetScene.instance.Destroy(drop.gameObject);
                }
                else
                    drop.SetStack(stack - take);
                return true;
            }
            catch (Exception e) { MagiaLog.Site("Przejscie936.Consume", e); return false; }
        }

        /// <summary>
        /// n is the essence already removed from the world or inventory. Anything not accepted must
        /// come back through Finish, a reply or a timeout.
        /// </summary>
        private static void Apply(int kind, ZDOID ring, long opener, int n, long pass)
        {
            if (kind == 1) // mój Q — przedłużam u siebie
            {
                // My own Q is extended at once. Finish returns the unaccepted part and the ledger
                // records my share for later settlement.
                int acc = MagiaBifrostTempPassage.ExtendOwn936(n, out float left);
                Finish(acc, n, left, "Q");
                if (acc > 0)
                {
                    s_qGiven += acc;
                    MagiaPassage937Rules.Add(s_qLedger, MyPid, acc);
                }
                return;
            }
            // krąg albo cudzy Q: prośba do właściciela przejścia
            long req = NextReq();
            // Deadline in network time, sent to the owner; past it the owner rejects because the
            // thrower will already have refunded.
            float deadline = NetNow + OwnerDeadlineSec;
            var p = new Pending { N = n, At = Time.time, What = kind == 0 ? "krąg" : "Q", Ring = kind == 0 ? ring : ZDOID.None, Pass = pass, Opener = opener };
            MagiaRunicznaPlugin.Log?.LogInfo("Przejście 936: wrzucono esencję ×" + n + " (" + (kind == 0 ? "krąg " + ring : "Q gracza " + opener) + ") → prośba " + req);
            if (kind == 0)
            {
                s_pending[req] = p;
                // Pending is stored before sending. The returned session is the expected replier
                // and is written back only if the request is still pending after the send.
                long resOwner = MagiaBifrostPiece.SendRingExtend936(ring, n, req, deadline, MyPid);
                if (s_pending.TryGetValue(req, out Pending cur)) { cur.Target = resOwner; s_pending[req] = cur; }
            }
            else
            {
                // Without routed RPC no answer could come, so the essence is returned immediately
                // and nothing is recorded as pending.
                if (ZRoutedRpc.instance == null) { GiveBack(n); return; } // świat nie gotowy — zwrot
                p.Target = opener;
                s_pending[req] = p;
                var pkg = new ZPackage();
                // Field order must match the receiving handler. The session written here is where
                // the reply goes, and the deadline and pid feed OnQAsk's deadline check and
                // ledger.
                pkg.Write(3);
                pkg.Write(0L); pkg.Write(0L);
                pkg.Write(n);
                pkg.Write(req);
                pkg.Write(ZDOMan.GetSessionID());
                pkg.Write(deadline);  // 939: termin zwrotu, liczony u wrzucającego
                pkg.Write(MyPid);     // 939: pid wrzucającego
                ZRoutedRpc.instance.InvokeRoutedRPC(opener, "MR_PrzejscieEsencja936", new object[] { pkg });
            }
        }

        // ─── 937: E przy kręgu — jedna esencja z ekwipunku, prośba do właściciela kręgu ──
        internal static bool ExtendRingByE(ZDOID ring)
        {
            // Returns true whenever a player exists, meaning the E press was handled, even if
            // nothing was sent.
            Player player = Player.m_localPlayer;
            if (player == null) return false;
            Inventory inv = player.GetInventory();
            if (MagiaBifrostPedestalPiece.CountEssenceIn(inv) < 1)
            {
                Say("Brak esencji — wrzuć ją do przejścia albo miej w ekwipunku.");
                return true; // obsłużone
            }
            // One essence leaves the inventory first; if taking fails, no request is sent.
            if (!MagiaBifrostPedestalPiece.TakeEssenceFrom(inv, 1)) return true;
            // The request carries the ring's current pass so Track can tell this passage's trace
            // apart from older ones in the same ring.
            Apply(0, ring, 0, 1, MagiaBifrostPiece.PassOfRing937(ring)); // prośba do właściciela kręgu
            return true;
        }

        internal static string HoverExtendLine(bool bifrostWindow205 = false)
        {
            if (!MagiaBifrostBoot.ExtendOn) return "";
            int s = MagiaBifrostBoot.ExtendSecPerEssence;
            // Whole minutes are shown as minutes, e.g. 120 gives "+2 min", 90 gives "+90 s".
            string step = (s % 60 == 0) ? ("+" + (s / 60) + " min") : ("+" + s + " s");
            if (bifrostWindow205)
                return "\n[<color=yellow><b>E</b></color>] " + step + " za esencję";
            return "\n[<color=yellow><b>E</b></color>] " + step + " za esencję (albo wrzuć esencję w krąg)";
        }

        private static long NextReq()
        {
            // sesja + sekwencja
            long seq = s_req++;
            // Low 24 bits of the session go into the upper 32 bits and the sequence into the lower
            // 32 bits. Example: session 0x1234567890 and seq 5 give 0x0056789000000005. This keeps
            // ids from different peers apart unless their low 24 session bits match.
            return ((ZDOMan.GetSessionID() & 0xFFFFFF) << 32) | (uint)seq;
        }

        /// <summary>
        /// Owner-side lookup of an already processed request, so a repeated ask gets the stored
        /// result instead of extending twice.
        /// </summary>
        internal static bool AlreadyDone(long req, out int acc)
        {
            acc = 0;
            return req != 0 && s_doneReq.TryGetValue(req, out acc);
        }

        internal static void NoteDone(long req, int acc)
        {
            if (req == 0) return;
            // Above 512 stored results everything is dropped (forced prune) before adding the new
            // one.
            if (s_doneReq.Count > 512) PruneDone(true);
            s_doneReq[req] = acc;
            s_doneAt[req] = Time.time;
        }

        private static void PruneDone(bool force)
        {
            s_pruneBuf.Clear();
            foreach (var kv in s_doneAt)
                if (force || Time.time - kv.Value > 300f) s_pruneBuf.Add(kv.Key);
            for (int i = 0; i < s_pruneBuf.Count; i++)
            {
                s_doneAt.Remove(s_pruneBuf[i]);
                s_doneReq.Remove(s_pruneBuf[i]);
            }
        }

        /// <summary>
        /// A deadline of 0 means none: asks from the short overload are never rejected as late.
        /// </summary>
        internal static bool PastDeadline(float deadline) { return deadline > 0 && NetNow > deadline; }

        // ─── prośby do mojego Q i odpowiedzi: accepted = ZAAKCEPTOWANA liczba, offered = zgłoszona ─
        internal static void OnQAsk(long from, int n, long req)
        {
            OnQAsk(from, n, req, 0, 0);
        }

        internal static void OnQAsk(long from, int n, long req, float deadline, long pid)
        {
            // Repeat of a processed request: the same accepted count is answered again, with the
            // current seconds left.
            if (AlreadyDone(req, out int dacc)) { Reply(from, req, dacc, n, MagiaBifrostTempPassage.SecondsLeft); return; }
            // Late ask is recorded as 0 so a repeat of it is also refused instead of extending.
            if (PastDeadline(deadline))
            {
                // spóźnione zgłoszenie — nadawca dostał już zwrot u siebie
                MagiaRunicznaPlugin.Log?.LogInfo("Przejście 936: prośba " + req + " po terminie — odrzucona (wrzucający dostał już zwrot)");
                NoteDone(req, 0);
                Reply(from, req, 0, n, MagiaBifrostTempPassage.SecondsLeft);
                return;
            }
            // Extends my Q by up to n and records the result before replying, so a repeat after
            // this point is answered from the record.
            int acc = MagiaBifrostTempPassage.ExtendOwn936(n, out float remain);
            NoteDone(req, acc);
            if (acc > 0)
            {
                // Asks without a pid are credited to the pid found for the sending session.
                if (pid == 0) pid = MagiaPassageClose937.PidOfSession(from); // zgłoszenie bez pid
                MagiaPassage937Rules.Add(s_qLedger, pid, acc);
            }
            Reply(from, req, acc, n, remain);
        }

        internal static void Reply(long to, long req, int accepted, int offered, float remain)
        {
            // Reply to myself skips the network; my own session passes SenderOk.
            if (to == ZDOMan.GetSessionID()) { HandleReply(to, req, accepted, offered, remain); return; }
            // With no routed RPC the reply is dropped; the thrower's timeout then refunds.
            if (ZRoutedRpc.instance == null) return;
            var pkg = new ZPackage();
            pkg.Write(req);
            pkg.Write(accepted);
            pkg.Write(offered);
            pkg.Write(remain);
            // Field order must match OnReply's reads: req, accepted, offered, remain.
            ZRoutedRpc.instance.InvokeRoutedRPC(to, "MR_PrzejscieEsencja936Odp", new object[] { pkg });
        }

        internal static void OnReply(long sender, ZPackage pkg)
        {
            // C# evaluates arguments left to right, so the reads happen in the same order the
            // fields were written.
            try { HandleReply(sender, pkg.ReadLong(), pkg.ReadInt(), pkg.ReadInt(), pkg.ReadSingle()); }
            catch (Exception e) { MagiaLog.Site("Przejscie936.Reply", e); }
        }

        /// <summary>Odpowiedź przyjmowana tylko od pytanego (moja sesja, cel prośby,
        /// serwer) albo, dla kręgu, od bieżącego właściciela ZDO kręgu.</summary>
        private static bool SenderOk(long sender, Pending p)
        {
            long mine = ZDOMan.GetSessionID();
            // Accepted senders: my own session or the expected target. A client also accepts the
            // server peer.
            if (sender == mine || sender == p.Target) return true;
            if (ZNet.instance != null && !ZNet.instance.IsServer())
            {
                ZNetPeer srv = ZNet.instance.GetServerPeer();
                if (srv != null && sender == srv.m_uid) return true;
            }
            if (p.Ring == ZDOID.None) return false; // Q: tylko pytany
            // For rings, the current owner of the ring ZDO is also accepted. If that ZDO is not
            // known here, any sender is accepted.
            ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(p.Ring) : null;
            return zdo == null || zdo.GetOwner() == sender;
        }

        private static void HandleReply(long sender, long req, int accepted, int offered, float remain)
        {
            // Late reply to a refunded request. The entry is removed before the sender check, so
            // only the first late reply for an id is considered.
            if (s_timedOut.TryGetValue(req, out Pending p))
            {
                s_timedOut.Remove(req);
                if (!SenderOk(sender, p)) return;
                // Clamped to what was offered. Example: accepted 3 with 1 essence left in the
                // inventory takes back 1 and tracks only 1.
                accepted = Mathf.Clamp(accepted, 0, p.N);
                if (accepted <= 0) return;
                // Esencja wróciła już po terminie; spóźniona akceptacja bierze ją
                // z powrotem, o ile gracz ją jeszcze ma.
                Player pl = Player.m_localPlayer;
                int have = pl != null ? MagiaBifrostPedestalPiece.CountEssenceIn(pl.GetInventory()) : 0;
                int take = Mathf.Min(accepted, have);
                // If taking from the inventory fails, nothing is tracked and the passage keeps the
                // time for free.
                if (take > 0 && !MagiaBifrostPedestalPiece.TakeEssenceFrom(pl.GetInventory(), take)) take = 0;
                MagiaRunicznaPlugin.Log?.LogWarning("Przejście 936: spóźnione przyjęcie prośby " + req + " ×" + accepted + " po zwrocie — pobrano z powrotem " + take + (take < accepted ? " (brak w ekwipunku: " + (accepted - take) + ")" : ""));
                if (take > 0)
                {
                    Track(p, take);
                    Say("Spóźnione potwierdzenie: przejście przedłużone, pobrano esencję ×" + take + ".");
                }
                return;
            }
            // Unknown or already answered ids are ignored, so only the first valid reply counts.
            if (!s_pending.TryGetValue(req, out Pending pend))
                return; // idempotencja: jedna odpowiedź na prośbę
            // Request stays pending so the right sender can still answer before the timeout.
            if (!SenderOk(sender, pend)) // odpowiedź nie od pytanego — czekaj na właściwą
            {
                MagiaLog.Throttled("ess937.sender", "Przejście 937: odpowiedź na prośbę " + req + " od nieoczekiwanego nadawcy " + sender + " — pominięta", 10f, LogLevel.Warning);
                return;
            }
            s_pending.Remove(req);
            // An owner cannot claim more than was offered; Finish returns the remaining N minus
            // accepted.
            accepted = Mathf.Clamp(accepted, 0, pend.N);
            Finish(accepted, pend.N, remain, pend.What);
            if (accepted > 0) Track(pend, accepted);
        }

        // ─── 937: ślad wrzutów — co kto wrzucił, co zwrócić ─
        private static readonly Dictionary<long, Given> s_qRemote = new Dictionary<long, Given>(); // moje wrzuty do cudzych Q
        /// <summary>
        /// Ledger of who added how much to my Q, filled by my own throws and by answered asks;
        /// split by SettleQ937.
        /// </summary>
        private static readonly List<Ess937Entry> s_qLedger = new List<Ess937Entry>();              // mój Q: kto wrzucił ile

        private static void Track(Pending p, int acc)
        {
            if (acc <= 0) return;
            if (p.Ring != ZDOID.None)
            {
                s_ringGiven.TryGetValue(p.Ring, out Given g0);
                // A different pass means a new passage in the same ring ZDO, so the old count is
                // dropped. Example: N 3 for pass A, then 2 accepted for pass B gives N 2 for pass
                // B.
                if (g0.Pass != 0 && p.Pass != 0 && g0.Pass != p.Pass) g0.N = 0;
                // Seen is refreshed so ForgetClosedRings keeps the trace; a request without a pass
                // keeps the stored pass.
                g0.N += acc; g0.Seen = Time.time; if (p.Pass != 0) g0.Pass = p.Pass; s_ringGiven[p.Ring] = g0;
            }
            else if (p.Opener != 0)
            {
                // Foreign Q traces are keyed by opener only, with no pass id.
                s_qRemote.TryGetValue(p.Opener, out Given g); g.N += acc; g.Seen = Time.time; s_qRemote[p.Opener] = g;
            }
        }

        /// <summary>Dorzucone do kręgu w tym przejściu.</summary>
        internal static int GivenRing(ZDOID ring, long pass)
        {
            // No trace means nothing contributed in this session.
            if (!s_ringGiven.TryGetValue(ring, out Given g)) return 0;
            // ślad jest pamięcią sesji; ten sam ZDO kręgu może należeć
            // do nowego przejścia — inny pass = 0 udziału.
            if (pass != 0 && g.Pass != 0 && g.Pass != pass) return 0;
            return Mathf.Max(0, g.N);
        }

        /// <summary>Moje dorzucone do cudzego Q.</summary>
        internal static int GivenQRemote(long opener)
        {
            return s_qRemote.TryGetValue(opener, out Given g) ? Mathf.Max(0, g.N) : 0;
        }

        /// <summary>Zwrot części dorzuconej do kręgu.</summary>
        internal static int PayRing937(ZDOID ring, long pass, int share, string why)
        {
            // Refunds at most what the trace holds and removes the entry when it reaches zero.
            // Example: N 4, share 3 gives back 3 and leaves 1.
            if (share <= 0 || !s_ringGiven.TryGetValue(ring, out Given g)) return 0;
            if (pass != 0 && g.Pass != 0 && g.Pass != pass) return 0; // ślad innego przejścia w tym kręgu — nie ruszaj
            int back = Mathf.Min(share, g.N);
            if (back <= 0) return 0;
            g.N -= back;
            if (g.N <= 0) s_ringGiven.Remove(ring); else s_ringGiven[ring] = g;
            GiveBack(back);
            MagiaRunicznaPlugin.Log?.LogInfo("Przejście 936: zwrot dorzuconej esencji ×" + back + " (" + why + ", krąg " + ring + ")");
            return back;
        }

        internal static int PayQRemote937(long opener, int share, string why)
        {
            // Same as PayRing937 for foreign Q traces, without any pass check.
            if (share <= 0 || !s_qRemote.TryGetValue(opener, out Given g)) return 0;
            int back = Mathf.Min(share, g.N);
            if (back <= 0) return 0;
            g.N -= back;
            if (g.N <= 0) s_qRemote.Remove(opener); else s_qRemote[opener] = g;
            GiveBack(back);
            MagiaRunicznaPlugin.Log?.LogInfo("Przejście 936: zwrot dorzuconej esencji Q ×" + back + " (" + why + ", otwierający " + opener + ")");
            return back;
        }

        /// <summary>Zwrot dorzuconego do kręgu: najpierw prośba o wypłatę do
        /// właściciela, inaczej cały lokalny ślad wraca do mnie.</summary>
        internal static void RefundRing936(ZDOID ring, string why)
        {
            if (ring == ZDOID.None) return;
            long pass = MagiaBifrostPiece.PassOfRing937(ring);
            // If the owner payout request was sent, the local trace is left alone and nothing is
            // refunded here.
            if (MagiaPassageClose937.AskRingPayout(ring, pass, false, why)) return;
            if (!s_ringGiven.TryGetValue(ring, out Given g)) return;
            // Otherwise the whole trace is removed and returned, whatever pass it belongs to.
            s_ringGiven.Remove(ring);
            if (g.N <= 0) return;
            GiveBack(g.N);
            MagiaRunicznaPlugin.Log?.LogInfo("Przejście 936: zwrot dorzuconej esencji ×" + g.N + " (" + why + ")");
        }

        /// <summary>Oddaje graczowi esencję przekierowaną do niego.
        /// Zwraca oddaną ilość.</summary>
        internal static int GrantRedirected938(int n, string why)
        {
            // Gives n essence to the local player and reports n back; 0 or less gives nothing.
            if (n <= 0) return 0;
            GiveBack(n);
            MagiaRunicznaPlugin.Log?.LogInfo("Przejście 938: esencja ×" + n + " (" + why + ")");
            return n;
        }

        /// <summary>
        /// Lowers the ring trace without giving anything back, under the same pass rule as
        /// PayRing937.
        /// </summary>
        internal static void ForgetGiven939(ZDOID ring, long pass, int n)
        {
            if (n <= 0 || !s_ringGiven.TryGetValue(ring, out Given g)) return;
            if (pass != 0 && g.Pass != 0 && g.Pass != pass) return;
            g.N -= n;
            if (g.N <= 0) s_ringGiven.Remove(ring);
            else s_ringGiven[ring] = g;
        }

        /// <summary>
        /// Refunds the full local trace for this pass directly, without asking the ring owner.
        /// </summary>
        internal static void RefundRingLocal937(ZDOID ring, long pass, string why)
        {
            int n = GivenRing(ring, pass);
            if (n > 0) PayRing937(ring, pass, n, why);
        }

        /// <summary>
        /// Clears my Q counters without refunding anything.
        /// </summary>
        internal static void ResetQ936()
        {
            s_qGiven = 0;
            s_qLedger.Clear();
        }

        internal static void RefundQ936(string why)
        {
            int n = s_qGiven;
            s_qGiven = 0;
            if (n <= 0) return;
            GiveBack(n);
            MagiaRunicznaPlugin.Log?.LogInfo("Przejście 936: zwrot dorzuconej esencji Q ×" + n + " (" + why + ")");
        }

        /// <summary>937: rozliczenie wrzutów do MOJEGO Q — podział udziałów.
        /// budget &lt; 0 = zwrot pełnych wrzutów; inaczej podział budżetu.
        /// used = przejście wykorzystane, bez zwrotów.</summary>
        internal static int SettleQ937(bool used, int budget, long passId, string why)
        {
            // A used passage, or an empty ledger, ends with everything cleared and nothing
            // returned.
            int back = 0;
            try
            {
                if (used || s_qLedger.Count == 0)
                {
                    s_qLedger.Clear(); s_qGiven = 0;
                    return 0;
                }
                var share = new List<Ess937Entry>();
                // A negative budget returns every contribution in full; otherwise Shares splits
                // the budget across the ledger.
                if (budget < 0)
                    share.AddRange(s_qLedger);
                else
                    MagiaPassage937Rules.Shares(s_qLedger, budget, share);
                long mine = MyPid;
                int my = MagiaPassage937Rules.Of(share, mine);
                if (my > 0)
                {
                    int back0 = Mathf.Min(my, s_qGiven);
                    s_qGiven -= back0;
                    if (back0 > 0)
                    {
                        GiveBack(back0);
                        back = back0;
                        MagiaRunicznaPlugin.Log?.LogInfo("Przejście 936: zwrot dorzuconej esencji Q ×" + back0 + " (" + why + ")");
                    }
                }
                // Counters are cleared after payment, so a second settle with the same ledger pays
                // nothing.
                s_qGiven = 0;
                MagiaPassageClose937.BroadcastQPayout(passId, share, why, budget >= 0);
                s_qLedger.Clear();
            }
            catch (Exception e) { MagiaLog.Site("Przejscie937.SettleQ", e); }
            return back;
        }

        /// <summary>
        /// True only for a known pid with a positive amount in my Q ledger.
        /// </summary>
        internal static bool InQLedger(long pid) { return pid != 0 && MagiaPassage937Rules.Of(s_qLedger, pid) > 0; }

        internal static int QShareOf(long pid, float remainSec)
        {
            // Budget is derived from the seconds left and the seconds per essence, then this pid's
            // part of it is taken.
            return MagiaPassage937Rules.ShareOf(s_qLedger, MagiaPassage937Rules.Budget(remainSec, MagiaBifrostBoot.ExtendSecPerEssence), pid);
        }

        internal static void ResetSession937()
        {
            // Pending requests are dropped without refund; only a warning is logged.
            if (s_pending.Count > 0)
                MagiaRunicznaPlugin.Log?.LogWarning("Przejście 936: nowa sesja — porzucono " + s_pending.Count + " prośb bez odpowiedzi");
            s_pending.Clear();
            s_timedOut.Clear();
            s_doneReq.Clear();
            s_doneAt.Clear();
            s_ringGiven.Clear();
            s_qRemote.Clear();
            s_qLedger.Clear();
            s_qGiven = 0;
        }

        /// <summary>
        /// Key snapshots: the dictionaries cannot be changed while they are being enumerated.
        /// </summary>
        private static readonly List<ZDOID> s_stale = new List<ZDOID>();
        private static readonly List<long> s_staleQ = new List<long>();

        /// <summary>Ślady kręgów i cudzych Q bez żywego przejścia wygasają po 30 s;
        /// stare prośby czyszczone co 60 s.</summary>
        private static void ForgetClosedRings()
        {
            // Request records are pruned every 60 s, removing results and timed-out requests older
            // than 300 s.
            if (Time.time >= s_pruneAt)
            {
                s_pruneAt = Time.time + 60f;
                if (s_doneAt.Count > 0) PruneDone(false);
                if (s_timedOut.Count > 0)
                {
                    s_pruneBuf.Clear();
                    foreach (var kv in s_timedOut)
                        if (Time.time - kv.Value.At > 300f) s_pruneBuf.Add(kv.Key);
                    for (int i = 0; i < s_pruneBuf.Count; i++)
                        s_timedOut.Remove(s_pruneBuf[i]);
                }
            }
            // A foreign Q trace is kept while its opener is among the current targets. Otherwise
            // it is dropped once its last Track is more than 30 s old.
            if (s_qRemote.Count > 0)
            {
                s_staleQ.Clear();
                foreach (var kv in s_qRemote)
                {
                    bool live = false;
                    for (int i = 0; i < s_q.Count; i++)
                        if (s_q[i].Opener == kv.Key) { live = true; break; }
                    if (!live && Time.time - kv.Value.Seen > 30f)
                        s_staleQ.Add(kv.Key);
                }
                for (int i = 0; i < s_staleQ.Count; i++) s_qRemote.Remove(s_staleQ[i]);
            }
            if (s_ringGiven.Count == 0) return;
            s_stale.Clear();
            // Keys are copied first because entries are written back or removed inside the loop.
            foreach (var kv in s_ringGiven) s_stale.Add(kv.Key);
            for (int i = 0; i < s_stale.Count; i++)
            {
                ZDOID r = s_stale[i];
                bool live = false;
                for (int k = 0; k < s_ring.Count; k++)
                    if (s_ring[k].Ring == r) { live = true; break; }
                Given g = s_ringGiven[r];
                // A live ring refreshes Seen, so the 30 s expiry counts from the moment the ring
                // stopped being a target.
                if (live) { g.Seen = Time.time; s_ringGiven[r] = g; continue; }
                if (Time.time - g.Seen > 30f) s_ringGiven.Remove(r);
            }
        }

        /// <summary>Nieprzyjęta część zgłoszenia wraca do gracza.</summary>
        private static void Finish(int accepted, int n, float remain, string what)
        {
            // Example: n 3, accepted 2 gives back 1 and shows the extended message; accepted 0
            // shows the refund message for all 3.
            int back = n - accepted;
            if (back > 0) GiveBack(back);
            if (accepted > 0)
                Say(MagiaBifrost936Rules.ExtendedMessage(accepted, MagiaBifrostBoot.ExtendSecPerEssence, Mathf.RoundToInt(remain)));
            else Say(MagiaBifrost936Rules.RefundedMessage(back));
            MagiaRunicznaPlugin.Log?.LogInfo("Przejście 936: wynik (" + what + ") przyjęto " + accepted + "/" + n + ", zwrot " + back + ", zostało " + Mathf.RoundToInt(remain) + " s");
        }

        /// <summary>Prośby bez odpowiedzi po terminie: zwrot esencji i przeniesienie
        /// do listy spóźnionych.</summary>
        private static void TickPending()
        {
            // Expired ids are collected first because s_pending cannot be changed during its own
            // enumeration.
            if (s_pending.Count == 0) return;
            List<long> expired = null;
            foreach (var kv in s_pending)
                if (Time.time - kv.Value.At > ReplyTimeoutSec)
                    (expired ?? (expired = new List<long>())).Add(kv.Key);
            if (expired == null) return;
            foreach (long req in expired)
            {
                Pending p = s_pending[req];
                s_pending.Remove(req);
                // Full refund, then the request is kept as timed out. At is reset so the 300 s
                // prune counts from the timeout.
                GiveBack(p.N);
                // Cap: above 128 timed-out entries the whole table is cleared, dropping the chance
                // of late reclaims for them.
                if (s_timedOut.Count > 128) s_timedOut.Clear();
                p.At = Time.time;
                s_timedOut[req] = p;
                MagiaRunicznaPlugin.Log?.LogWarning("Przejście 936: brak odpowiedzi właściciela przejścia (" + p.What + ") — zwrot esencji ×" + p.N);
                Say(MagiaBifrost936Rules.RefundedMessage(p.N));
            }
        }

        /// <summary>
        /// Next scan time for Tick's 0.25 s throttle.
        /// </summary>
        private static float s_next;
        /// <summary>
        /// Time of the last "full" message, for the 6 s limit in Scan.
        /// </summary>
        private static float s_fullSaid;

        private static void GiveBack(int n)
        {
            Player player = Player.m_localPlayer;
            // With no local player, or n of 0 or less, nothing is given.
            if (player == null || n <= 0) return;
            MagiaBifrostPiece.GiveBack(player.GetInventory(), "MagiaRuniczna_Esencja", n);
        }

        /// <summary>
        /// Lets other classes return essence to the local player through the same path.
        /// </summary>
        internal static void GiveBackPublic937(int n) { GiveBack(n); }

        private static void Say(string msg)
        {
            Player p = Player.m_localPlayer;
            // Shown as a centre message; empty text is skipped.
            if (p != null && !string.IsNullOrEmpty(msg)) p.Message(MessageHud.MessageType.Center, msg);
        }

        internal static string QHint(int secLeft)
        {
            // The extend and hold lines are added only when those options are on.
            string hint = "Wejdź w Bifrost (" + MagiaBifrost936Rules.Clock(secLeft) + ") → kotwica Raidho";
            if (MagiaBifrostBoot.ExtendOn)
                hint = hint + "\n" + MagiaBifrost936Rules.ExtendHint(MagiaBifrostBoot.ExtendSecPerEssence, MagiaBifrostBoot.ExtendMaxMinutes);
            if (MagiaBifrostBoot.CloseOn)
                hint = hint + "\n" + MagiaPassage937Rules.HoldHintPlain(QShareOf(MyPid, secLeft));
            return hint;
        }

        /// <summary>
        /// Contribution trace: amount, last time refreshed, and the pass it went into (0 =
        /// unknown).
        /// </summary>
        private struct Given
        {
            public int N;
            public float Seen;
            public long Pass; // id przejścia, do którego esencja weszła
        }

        /// <summary>
        /// One outstanding request: N essence withheld since At, Ring set only for rings, Target
        /// the expected replier.
        /// </summary>
        private struct Pending
        {
            public int N;
            public float At;
            public string What; // ślad dla komunikatu / logu
            public ZDOID Ring;
            public long Target; // od kogo oczekiwana odpowiedź na prośbę
            public long Pass; // pass bieżącego przejścia w kręgu
            public long Opener; // otwierający cudzy Q; 0 = krąg
        }

        /// <summary>
        /// One Q passage in reach; Remain is its remaining time in seconds, passed to Accept during
        /// the scan.
        /// </summary>
        internal struct QTarget
        {
            public Vector3 Pos;
            public long Opener; // 0 = mój Q
            public float Remain;
        }
    }
}
