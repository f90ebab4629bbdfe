/*
 * Lets a player in serpent form pull up to three nearby fish to a point in front of them and eat
 * them across the network. Start picks the closest fish and launches a Pull coroutine for each
 * one, either directly or through the pay-in-turn queue in AnsuzSerpentCatchFlow. Pull takes
 * ownership of the fish's ZDO and records the fish in s_held, so the Harmony prefix skips the
 * fish's own update. It then eases the fish to the mouth, sends a token to the ZDO owner and
 * waits. The owner's OnAsk writes the token to the ZDO, destroys the fish and replies, and OnOk
 * matches that reply against s_pending, hands over the item and charges energy.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using BepInEx.Logging;
using MagiaRuniczna;
using UnityEngine;
using UnityEngine.Rendering;

namespace RuneOfAnsuz
{
    // Ansuz – wąż łowi ryby. Ściąga do 3 najbliższych ryb w zasięgu do pyska,
    // trzymając ich Rigidbody w pętli fizycznej (prefiks Fish.CustomFixedUpdate
    // odwołuje logikę ryby, dopóki jest trzymana). Przy pysku prosi właściciela
    // ZDO ryby o jej zjedzenie; po potwierdzeniu ryba trafia do plecaka albo pod
    // nogi, a energię płaci gracz.
    internal static class AnsuzSerpentCatch
    {
        internal const float Range        = 8f;    // promień łapania (m)
        internal const float PullSeconds  = 0.4f;  // czas dolotu do pyska (s)
        internal const float CostPerFish  = 10f;   // koszt energii za rybę
        internal const float RetrySeconds = 1.5f;  // ponowne pytanie właściciela o rybę (s)
        internal const int   MaxFish      = 3;
        internal const int   MaxTries     = 3;
        private const string RpcAsk       = "MR_WazZjedzRybe";
        private const string RpcOk        = "MR_WazRybaZjedzona";
        /// <summary>
        /// Tokens that OnAsk on this client has already honoured, so a repeated request with the
        /// same token is ignored. The set is emptied at 4096 entries and whenever EnsureRpc sees a
        /// new ZRoutedRpc instance.
        /// </summary>
        private static readonly HashSet<long> s_doneTokens = new HashSet<long>();
        /// <summary>
        /// Requests waiting for the owner's reply, keyed by token. Pull adds and removes entries,
        /// and OnOk removes an entry when the reply matches. That removal is what ends Pull's
        /// waiting loop early.
        /// </summary>
        private static readonly Dictionary<long, Pending625> s_pending = new Dictionary<long, Pending625>();
        // instanceID ryby → koniec trzymania (Time.time).
        private static readonly Dictionary<int, float> s_held = new Dictionary<int, float>();
        /// <summary>
        /// The ZRoutedRpc instance that OnOk was last registered on, compared by reference in
        /// EnsureRpc.
        /// </summary>
        private static ZRoutedRpc s_reg;
        /// <summary>
        /// Hosts every coroutine of this feature. It is created on first use in Start, on an object
        /// kept across scene loads.
        /// </summary>
        private static Runner s_run;

        /// <summary>
        /// The reply expected for a token: OnOk accepts it only if the replying peer, the item name
        /// and the stack all equal these fields.
        /// </summary>
        private sealed class Pending625 { internal string Item; internal int Stack; internal long Owner; }

        // ────────────────────────────────────────────────────────────────
        //  Montaż: postfiks Fish.Awake rejestruje RPC ryby, a prefiks i postfiks
        //  Fish.CustomFixedUpdate obsługują trzymanie i atrakcję.
        // ────────────────────────────────────────────────────────────────
        public static void Apply(Harmony h)
        {
            try
            {
                h.Patch(AccessTools.Method(typeof(Fish), "Awake"),
                    postfix: new HarmonyMethod(typeof(AnsuzSerpentCatch), nameof(FishAwake)));
            }
            catch (Exception ex) { MagiaLog.Site("AnsuzSerpentCatch.Apply", ex); }
            try
            {
                h.Patch(AccessTools.Method(typeof(Fish), "CustomFixedUpdate"),
                    prefix: new HarmonyMethod(typeof(AnsuzSerpentCatch), nameof(FishFixedPrefix)),
                    postfix: new HarmonyMethod(typeof(AnsuzSerpentCatch), nameof(FishFixedPost)));
            }
            catch (Exception ex) { MagiaLog.Site("AnsuzSerpentCatch.Apply#2", ex); }
        }
        /// <summary>
        /// Returning false skips the original CustomFixedUpdate, which is how a held fish stops
        /// moving on its own. While the hold is active the method returns before Begin, so __state
        /// stays -1. Once the deadline has passed, the entry is dropped and normal behaviour
        /// resumes.
        /// </summary>
        private static bool FishFixedPrefix(Fish __instance, out float __state)
        {
            __state = -1f;
            if (__instance == null) return true;
            if (s_held.Count > 0)
            {
                int id = __instance.GetInstanceID();
                float until;
                if (s_held.TryGetValue(id, out until))
                {
                    if (AnsuzSerpentPullRules.Holding(true, Time.time, until)) return false;
                    s_held.Remove(id);
                }
            }
            // Begin's result reaches the postfix through __state; if Begin throws, __state is
            // reset to -1 and the failure goes to the throttled log.
            try { __state = AnsuzSerpentAttract.Begin(__instance); }
            catch (Exception e) { __state = -1f; MagiaLog.Throttled("ansuz-attract-begin", "AnsuzSerpentAttract.Begin: " + e.Message, 30f, LogLevel.Warning); }
            return true;
        }
        private static void FishFixedPost(Fish __instance, float __state)
        {
            // Harmony runs this postfix even when the prefix skipped the original, so End may
            // receive -1.
            try { AnsuzSerpentAttract.End(__instance, __state); }
            catch (Exception e) { MagiaLog.Throttled("ansuz-attract-end", "AnsuzSerpentAttract.End: " + e.Message, 30f, LogLevel.Warning); }
        }
        // Ryba trzymana właśnie przez łowienie.
        internal static bool IsHeld(Fish f)
        {
            return f != null && s_held.Count > 0 && s_held.ContainsKey(f.GetInstanceID());
        }
        // Każda ryba przyjmuje prośbę o zjedzenie; decyduje jej właściciel w OnAsk.
        private static void FishAwake(Fish __instance)
        {
            ZNetView nv = __instance != null ? __instance.GetComponent<ZNetView>() : null;
            if (nv == null || !nv.IsValid()) return;
            Fish f = __instance;
            // The lambda captures this fish and its view, so OnAsk knows which fish a request
            // concerns. Every client registers the handler, and OnAsk decides whether this client
            // owns the fish.
            nv.Register<long>(RpcAsk, (sender, token) => OnAsk(f, nv, sender, token));
        }
        private static void EnsureRpc()
        {
            // Registration is redone only when ZRoutedRpc.instance is a different object than last
            // time. The token, pending and hold state from the old instance is cleared first, so
            // stale entries cannot match new replies.
            if (ZRoutedRpc.instance == null || ReferenceEquals(s_reg, ZRoutedRpc.instance)) return;
            s_pending.Clear(); s_doneTokens.Clear(); s_held.Clear();
            ZRoutedRpc.instance.Register<long, string, int>(RpcOk, OnOk);
            s_reg = ZRoutedRpc.instance;
        }

        // Nazwa przedmiotu ryby: pickup item jawnie, inaczej nazwa prefabu ItemDrop.
        internal static string ItemOf(Fish f)
        {
            // An empty string means the fish yields no item, and OnAsk refuses such fish.
            if (f == null) return "";
            if (f.m_pickupItem != null) return Utils.GetPrefabName(f.m_pickupItem);
            if (f.GetComponent<ItemDrop>() != null) return Utils.GetPrefabName(f.gameObject);
            return "";
        }
        // Indeksy ryb w zasięgu, od najbliższej, co najwyżej MaxFish.
        internal static List<int> Pick(List<float> dist)
        {
            List<int> idx = new List<int>();
            // Example: distances [5, 9, 2, 7, 1] keep indices 0, 2, 3 and 4, because 9 is beyond
            // the 8 m range. Sorted by distance this gives 4, 2, 0, 3, and trimming to MaxFish
            // leaves [4, 2, 0].
            for (int i = 0; i < dist.Count; i++) if (dist[i] <= Range) idx.Add(i);
            idx.Sort((a, b) => dist[a].CompareTo(dist[b]));
            if (idx.Count > MaxFish) idx.RemoveRange(MaxFish, idx.Count - MaxFish);
            return idx;
        }
        private static void OnAsk(Fish f, ZNetView nv, long sender, long token)
        {
            try
            {
                EnsureRpc();
                // Only the current ZDO owner of the fish acts on a request; other clients return
                // here.
                if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;
                if (token <= 0 || f == null || !f.isActiveAndEnabled) return;
                // gracz, który wysłał prośbę
                Player ask = null;
                // Finds the requester by matching the RPC sender against each player's network
                // view.
                foreach (Player pl in Player.GetAllPlayers())
                    if (pl != null && MagiaPeerIdentity.OwnsView(sender, pl.GetComponent<ZNetView>())) { ask = pl; break; }
                if (ask == null || ask.IsDead()) return;
                ZNetView sv = ask.GetComponent<ZNetView>();
                // The local player's form flag is read directly, while a remote player's flag
                // comes from the ansuz_serpent bool on their ZDO.
                bool formOn = ask == Player.m_localPlayer ? AnsuzSerpent.LocalOn
                    : (sv != null && sv.IsValid() && sv.GetZDO().GetBool("ansuz_serpent"));
                if (!formOn) return;
                // 400 is a squared distance, so the requester must be within 20 m of the fish.
                if ((ask.transform.position - f.transform.position).sqrMagnitude > 400f) return;
                ZDO z = nv.GetZDO();
                // A nonzero claim means a token has already taken this fish. Together with
                // s_doneTokens, this turns repeated or competing requests into no-ops.
                if (z.GetLong("mr_fish_claim625", 0L) != 0L) return;   // już zjedzona
                if (s_doneTokens.Contains(token)) return;               // powtórzenie
                // Fish with no item, or with a stack size outside 1..1000, are refused before
                // anything is written.
                if (string.IsNullOrEmpty(ItemOf(f)) || f.m_pickupItemStackSize < 1 || f.m_pickupItemStackSize > 1000) return;
                // The order is: write the claim, record the token, destroy the fish, then send
                // token, item and stack back to the sender only.
                z.Set("mr_fish_claim625", token);
                // The set is emptied whole once it holds 4096 tokens.
                if (s_doneTokens.Count >= 4096) s_doneTokens.Clear();
                s_doneTokens.Add(token);
                string item = ItemOf(f); int st = f != null ? Mathf.Max(1, f.m_pickupItemStackSize) : 1;
                nv.Destroy();
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcOk, new object[] { token, item, st });
            }
            catch (Exception ex) { MagiaLog.Site("AnsuzSerpentCatch.OnAsk", ex); }
        }
        private static void OnOk(long sender, long token, string item, int stack)
        {
            // The reply must match the pending entry exactly. A reply from another peer, or with a
            // different item or stack, is dropped and the entry stays, so Pull keeps waiting.
            if (!s_pending.TryGetValue(token, out Pending625 p) || p.Owner != sender || p.Item != item || p.Stack != stack) return;
            GameObject pr = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(item) : null;
            // The item must resolve to a prefab with an ItemDrop before the entry is removed. That
            // removal also ends the wait in Pull.
            if (pr == null || pr.GetComponent<ItemDrop>() == null) return;
            s_pending.Remove(token);
            Player lp = Player.m_localPlayer;
            if (lp == null) return;
            GameObject pfab = ZNetScene.instance != null && !string.IsNullOrEmpty(item) ? ZNetScene.instance.GetPrefab(item) : null;
            bool inBag = false;
            if (pfab != null)
            {
                // Do plecaka bez efektów podnoszenia.
                try { inBag = lp.GetInventory().CanAddItem(pfab, stack) && lp.PickupPrefab(pfab, stack, true) != null; }
                catch (Exception e) { MagiaLog.Site("AnsuzSerpentCatch.Bag", e); }
                if (!inBag)
                {
                    // pełny plecak: ryba pod nogi
                    GameObject go = UnityEngine.Object.Instantiate(pfab, lp.transform.position + Vector3.up * 0.5f, Quaternion.identity);
                    ItemDrop id = go.GetComponent<ItemDrop>(); if (id != null) id.m_itemData.m_stack = stack;
                }
            }
            // Przy płatności przepływowej ryba jest już opłacona w kolejce.
            if (!AnsuzFlowPay.FishOn)
                MagiaEnergy.Pay(lp, Mathf.Min(CostPerFish, MagiaEnergy.Peek(lp)), EnergyUse.Cast);
            lp.Message(MessageHud.MessageType.TopLeft, "Wąż zjadł rybę: " + item + (inBag ? "" : " (pełny plecak – pod nogami)"), 0, null);
            RuneOfAnsuzPlugin.Log?.LogInfo("Wąż złapał rybę: " + item + " ×" + stack + (inBag ? " do plecaka" : " pod nogi") + ", koszt " + CostPerFish.ToString("0") + ", żeton " + token);
        }

        internal static int Start(Player p)
        {
            EnsureRpc();
            if (p == null) return 0;
            Vector3 mouth = Mouth(p);
            List<Fish> cand = AnsuzSerpentFish.Near(mouth, Range);
            // Fish already held by a running pull, or waiting in the flow queue, are left out so a
            // second cast does not take them twice.
            cand.RemoveAll(f => IsHeld(f) || AnsuzSerpentCatchFlow.Queued(f));
            List<float> dist = new List<float>();
            foreach (Fish f in cand) dist.Add(Vector3.Distance(f.transform.position, mouth));
            List<int> pick = Pick(dist);
            if (pick.Count == 0) return 0;
            RuneOfAnsuzPlugin.Log?.LogInfo("Wąż łowi: ryb w zasięgu " + cand.Count + ", wybrano " + pick.Count + ", pysk " + AnsuzSerpent.MouthForward.ToString("0.00") + " m przed graczem");
            // Example: 25 energy at cost 10 gives floor(2.5) = 2, so only two of three picked fish
            // start. Under flow payment, 99 lets the pick count decide, and each fish is paid for
            // in the queue instead.
            float affordable = AnsuzFlowPay.FishOn ? 99f
                : Mathf.Floor(MagiaEnergy.Peek(p) / Mathf.Max(0.01f, CostPerFish));
            int started = 0;
            if (s_run == null)
            {
                GameObject hostObj = new GameObject("MR_WazLowi");
                UnityEngine.Object.DontDestroyOnLoad(hostObj);
                // Runner has no behaviour of its own; it exists only to run coroutines that must
                // outlive any single fish or player object.
                s_run = hostObj.AddComponent<Runner>();
            }
            foreach (int i in pick)
            {
                // The loop stops once the number of started pulls reaches the affordable count.
                if (started >= affordable) break;
                if (AnsuzFlowPay.FishOn)
                    AnsuzSerpentCatchFlow.Enqueue(s_run, p, cand[i], Pull);
                else
                    s_run.StartCoroutine(Pull(p, cand[i]));
                started++;
            }
            // Returns how many pulls were started or queued, and 0 when nothing was in range.
            return started;
        }
        internal static Vector3 Mouth(Player p)
        {
            // The mouth is MouthForward metres ahead along the player's facing and 0.45 m above
            // the player's position.
            return p.transform.position + p.transform.forward * AnsuzSerpent.MouthForward + Vector3.up * 0.45f;
        }
        private static void Place(Fish f, Rigidbody b, Vector3 pos)
        {
            // Velocities are zeroed on every placement so the physics step does not carry the fish
            // away between placements. Both the rigidbody and the transform are set.
            if (b != null) { b.linearVelocity = Vector3.zero; b.angularVelocity = Vector3.zero; b.position = pos; }
            f.transform.position = pos;
        }

        // ────────────────────────────────────────────────────────────────
        //  Kolizja ryby z graczem wyłączona TYLKO w czasie ciągnięcia.
        // ────────────────────────────────────────────────────────────────
        private static List<Collider[]> IgnoreWithPlayer(Fish f, Player p, bool ignore, List<Collider[]> pairs)
        {
            // The pairs are built once: every fish collider against every player collider,
            // inactive ones included, so 2 fish colliders and 3 player colliders give 6 pairs. The
            // same list is passed back later to undo the ignore.
            if (pairs == null)
            {
                pairs = new List<Collider[]>();
                Collider[] fc = f.GetComponentsInChildren<Collider>(true);
                Collider[] pc = p.GetComponentsInChildren<Collider>(true);
                foreach (Collider a in fc)
                    foreach (Collider b in pc)
                        if (a != null && b != null) pairs.Add(new[] { a, b });
            }
            // Colliders destroyed since the list was built are skipped.
            foreach (Collider[] pr in pairs)
                if (pr[0] != null && pr[1] != null) { try { Physics.IgnoreCollision(pr[0], pr[1], ignore); } catch (Exception e) { MagiaLog.Site("AnsuzSerpentCatch.Ignore", e); } }
            return pairs;
        }

        // ────────────────────────────────────────────────────────────────
        //  Ciągnięcie: przejmij ZDO ryby, trzymaj ją łukiem aż do pyska,
        //  potem poproś właściciela o potwierdzenie zjedzenia.
        // ────────────────────────────────────────────────────────────────
        private static IEnumerator Pull(Player p, Fish f)
        {
            if (f == null || p == null) yield break;
            ZNetView nv = f.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid()) yield break;
            Rigidbody b = f.GetComponent<Rigidbody>();
            int id = f.GetInstanceID();
            string item = ItemOf(f);
            long serverIn = 0L;
            // The owner before the claim, used only in the log line below.
            try { serverIn = nv.GetZDO().GetOwner(); } catch (Exception e) { MagiaLog.Site("AnsuzSerpentCatch.Pull#0", e); }
            // Rybą może poruszać tylko właściciel ZDO, więc najpierw ją przejmujemy.
            bool wasOwner = nv.IsOwner();
            // A failed claim is only logged. The loop below ends at once if this client does not
            // hold ownership.
            if (!wasOwner) { try { nv.ClaimOwnership(); } catch (Exception e) { MagiaLog.Site("AnsuzSerpentCatch.Claim", e); } }
            // The hold makes the prefix skip the fish's own update. Its deadline is computed from
            // the pull time and the retry budget, and the finally block removes the hold as soon
            // as the pull ends.
            s_held[id] = AnsuzSerpentPullRules.HoldDeadline(Time.time, PullSeconds, MaxTries, RetrySeconds);
            List<Collider[]> ignored = null;
            long myToken = 0;
            bool arrived = false;
            float t0 = Time.fixedTime;
            Vector3 start = f.transform.position;
            RuneOfAnsuzPlugin.Log?.LogInfo("Wąż ściąga rybę " + item + ": " + Vector3.Distance(start, Mouth(p)).ToString("0.0") + " m od pyska, właściciel ZDO " + serverIn + " → " + (nv.IsValid() ? nv.GetZDO().GetOwner() : 0) + (wasOwner ? " (swoja)" : " (przejęta)") + ", mój numer sesji " + ZDOMan.GetSessionID());
            try
            {
                ignored = IgnoreWithPlayer(f, p, true, null);
                WaitForFixedUpdate wff = new WaitForFixedUpdate();
                // Runs once per physics step and stops when the form ends, the fish or player
                // disappears, or ownership is lost.
                while (f != null && p != null && AnsuzSerpent.LocalOn)
                {
                    if (!nv.IsValid() || !nv.IsOwner()) yield break;
                    // k goes from 0 to 1 over PullSeconds. The target is recomputed on every step,
                    // so the fish follows a moving mouth.
                    float k = AnsuzSerpentPullRules.Progress(Time.fixedTime, t0, PullSeconds);
                    Vector3 mouth = Mouth(p);
                    Place(f, b, Vector3.Lerp(start, mouth, AnsuzSerpentPullRules.Ease(k)));
                    if (k >= 1f) { arrived = true; break; }
                    yield return wff;
                }
                if (!arrived || f == null || p == null)
                {
                    RuneOfAnsuzPlugin.Log?.LogInfo("Wąż: ściąganie ryby " + item + " przerwane (koniec formy, ryba zniknęła albo gracz)");
                    yield break;
                }
                if (!nv.IsValid()) yield break;
                RuneOfAnsuzPlugin.Log?.LogInfo("Wąż: ryba " + item + " przy pysku po " + (Time.fixedTime - t0).ToString("0.00") + " s, odległość do pyska " + Vector3.Distance(f.transform.position, Mouth(p)).ToString("0.00") + " m");

                // The first random value, at least 1, fills bit 31 and up, and the second fills
                // the low 31 bits. The token is therefore always positive and passes OnAsk's token
                // <= 0 check.
                myToken = ((long)UnityEngine.Random.Range(1, int.MaxValue) << 31) ^ UnityEngine.Random.Range(1, int.MaxValue);
                s_pending[myToken] = new Pending625 { Item = ItemOf(f), Stack = Mathf.Max(1, f.m_pickupItemStackSize), Owner = nv.GetZDO().GetOwner() };
                // Makes at most MaxTries requests and stops as soon as OnOk removes the entry.
                for (int attempt = 0; attempt < MaxTries && s_pending.ContainsKey(myToken); attempt++)
                {
                    Pending625 pend;
                    if (nv == null || !nv.IsValid() || !s_pending.TryGetValue(myToken, out pend)) break;
                    pend.Owner = nv.GetZDO().GetOwner();
                    // With no owner yet, this waits one physics step; the attempt still counts.
                    if (pend.Owner == 0) { yield return wff; continue; }
                    // The request goes to whoever owns the ZDO now, and the pending entry is
                    // updated so that OnOk expects that same peer.
                    nv.InvokeRPC(pend.Owner, RpcAsk, myToken);
                    // czekaj na potwierdzenie, trzymając rybę przy pysku
                    float until = Time.time + RetrySeconds;
                    // Between requests the fish is held at the mouth for up to RetrySeconds, but
                    // only while this client still owns it.
                    while (Time.time < until && s_pending.ContainsKey(myToken))
                    {
                        if (f != null && p != null && nv.IsValid() && nv.IsOwner()) Place(f, b, Mouth(p));
                        yield return wff;
                    }
                }
                // Remove returns true only when no confirmation arrived in any attempt.
                if (s_pending.Remove(myToken))
                    RuneOfAnsuzPlugin.Log?.LogInfo("Wąż: ryba bez potwierdzenia właściciela (ktoś inny ją złapał albo zniknęła), żeton " + myToken);
                wff = null;
            }
            finally
            {
                // Runs on completion and on every yield break. It releases the hold so the fish's
                // own update resumes, drops any pending token and re-enables collisions with the
                // player.
                s_held.Remove(id);
                if (myToken != 0L) s_pending.Remove(myToken);
                if (f != null && ignored != null && p != null) IgnoreWithPlayer(f, p, false, ignored);
            }
        }

        private class Runner : MonoBehaviour { }
    }

    // ----------------------------------------------------------------
    //  Przy płatności przepływowej ryby wąża płacą po kolei: każda rusza
    //  do pyska dopiero, gdy jej koszt zostanie opłacony.
    // ----------------------------------------------------------------
    internal static class AnsuzSerpentCatchFlow
    {
        /// <summary>
        /// Fish waiting for their cost to be paid, in order; only the head is being paid at any
        /// time.
        /// </summary>
        private static readonly List<Item> s_queue = new List<Item>();
        /// <summary>
        /// True while a Work coroutine runs, so Enqueue starts at most one worker.
        /// </summary>
        private static bool s_working;

        private struct Item
        {
            internal Player P;
            internal Fish F;
            internal Func<Player, Fish, IEnumerator> Pull;
        }

        internal static void Enqueue(MonoBehaviour runner, Player p, Fish f, Func<Player, Fish, IEnumerator> pull)
        {
            if (runner == null || p == null || f == null) return;
            // tej samej ryby nie dodajemy dwa razy
            for (int i = 0; i < s_queue.Count; i++)
                if (ReferenceEquals(s_queue[i].F, f)) return;
            s_queue.Add(new Item { P = p, F = f, Pull = pull });
            // The first enqueue starts Work, and later ones only append.
            if (s_working) return;
            s_working = true;
            runner.StartCoroutine(Work(runner));
        }

        internal static bool Queued(Fish f)
        {
            for (int i = 0; i < s_queue.Count; i++)
                if (ReferenceEquals(s_queue[i].F, f)) return true;
            return false;
        }

        private static IEnumerator Work(MonoBehaviour runner)
        {
            try
            {
                while (s_queue.Count > 0)
                {
                    Item a = s_queue[0];
                    // A stale head cancels the payment in progress and is dropped. If the player
                    // is gone or the form is off, the rest of the queue is cleared as well.
                    if (a.F == null || a.P == null || !AnsuzSerpent.LocalOn || !AnsuzFlowPay.FishOn)
                    {
                        AnsuzFlowPay.FishAbort();
                        s_queue.RemoveAt(0);
                        if (a.P == null || !AnsuzSerpent.LocalOn) s_queue.Clear();
                        continue;
                    }
                    // Payment advances for the head only. Until it reports Done or Free, the same
                    // fish is tried again next frame and later fish wait.
                    FlowPayPhase ph = AnsuzFlowPay.FishStep(AnsuzSerpentCatch.CostPerFish);
                    if (ph == FlowPayPhase.Done || ph == FlowPayPhase.Free)
                    {
                        s_queue.RemoveAt(0);
                        // The pull runs as its own coroutine, so the queue moves on without
                        // waiting for the fish to arrive.
                        runner.StartCoroutine(a.Pull(a.P, a.F));
                    }
                    yield return null;
                }
            }
            finally
            {
                // Resetting s_working lets the next Enqueue start a fresh worker.
                AnsuzFlowPay.FishAbort();
                s_queue.Clear();
                s_working = false;
            }
        }
    }
}
