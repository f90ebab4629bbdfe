/*
 * Holds the pure rules for feeding ore and fuel from chests into smelting stations inside a ward's
 * circle. FeedSim models the reserve, send and acknowledge cycle, refunding on a negative ack or a
 * timeout, and SelfTest checks the rules and FeedSim scenarios together. For wards whose GunRune
 * is 21, a Harmony postfix adds a hover line, and a three-slot vault is stored as keyed values on
 * a ZDO. Put, take and spill all read and write the vault through ReadSlots and WriteSlot, so the
 * KT/KN/KQ/KV/KP key arrays define the slot layout. FindVaultHost picks one ward per owner by
 * lowest ZDO uid to hold that vault.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
namespace MagiaRuniczna
{
    // F5/F7 pure rules. Spec 140 F1/F2 supersedes old 5m.
    internal static class MagiaWardFehuFeedRules
    {
        /// <summary>
        /// Radius used with InRange; SelfTest requires it to be exactly 50.
        /// </summary>
        internal const float FehuCircleL4 = 50f; // 4202
        internal const float FeedInterval = 3f;  // 4250
        internal const int MaxAddsPerTick = 2;   // 4164
        /// <summary>
        /// Age in seconds at which both FeedSim tick methods expire a pending feed; the comparison
        /// is &gt;=, so a request sent at 0 expires at exactly 5.0.
        /// </summary>
        internal const float PendingTimeoutSec = 5f;
        internal const string RpcFeedReq = "MR_FehuFeedReq";
        internal const string RpcFeedAck = "MR_FehuFeedAck";

        /// <summary>
        /// Inclusive upper bound with a 0.01 tolerance, and negative distances are rejected: with
        /// range 50, 50 and 50.005 pass while 50.1 fails.
        /// </summary>
        internal static bool InRange(float dist, float range) => dist >= 0f && dist <= range + 0.01f;

        /// <summary>
        /// The queue must be strictly below maxOre, and a maxOre of 0 disables adding: 9 of 10
        /// passes, 10 of 10 fails.
        /// </summary>
        internal static bool CanAddOre(int queue, int maxOre) => maxOre > 0 && queue >= 0 && queue < maxOre;

        /// <summary>
        /// Needs at least one whole unit of headroom: with max 20, fuel 19 gives 19.999 &lt; 20 and
        /// passes, fuel 19.5 gives 20.499 and fails.
        /// </summary>
        internal static bool CanAddFuel(float fuel, float maxFuel) =>
            maxFuel > 0.01f && fuel >= 0f && fuel + 0.999f < maxFuel;

        internal static bool BreakerAllowsOp(bool tripped) => !tripped;

        // 4165 / F6 old: TimeoutShouldRefund_OLD
        internal static bool TimeoutShouldRefund(int kind, int queueAtSend, int queueNow)
        {
            // A negative queueNow means the level is unknown, so there is no refund; otherwise
            // refund only if the queue has not grown since send, e.g. 3→3 refunds while 3→4 means
            // the station took the item. The result depends only on the two queue values.
            if (queueNow < 0)
                return false;
            return queueNow <= queueAtSend;
        }

        /// <summary>
        /// Same body as TimeoutShouldRefund; this is the one FeedSim.TickTimeouts758 calls.
        /// </summary>
        internal static bool TimeoutShouldRefund_OLD(int kind, int queueAtSend, int queueNow)
        {
            if (queueNow < 0)
                return false;
            return queueNow <= queueAtSend;
        }

        // Spec 180 4180: RPC body cheated is after sender (argCountAfterSender).
        internal static bool AddOreInvokeHasCheatedArg(int argCountAfterSender) => argCountAfterSender >= 2;

        /// <summary>
        /// Compares Norm forms, so clone suffix, case and surrounding spaces don't matter, e.g.
        /// list entry "TinOre(Clone)" matches item "TinOre". A null list or empty item gives false.
        /// </summary>
        internal static bool OreMatches(IList<string> fromPrefabs, string itemPrefab)
        {
            if (fromPrefabs == null || string.IsNullOrEmpty(itemPrefab))
                return false;
            string peer = Norm(itemPrefab);
            for (int i = 0; i < fromPrefabs.Count; i++)
            {
                if (Norm(fromPrefabs[i]) == peer)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Exact match after Norm on both sides, so "Coal(Clone)" counts as fuel "Coal" but "Wood"
        /// does not.
        /// </summary>
        internal static bool IsFuelItem(string fuelPrefab, string itemPrefab)
        {
            if (string.IsNullOrEmpty(fuelPrefab) || string.IsNullOrEmpty(itemPrefab))
                return false;
            return Norm(fuelPrefab) == Norm(itemPrefab);
        }

        /// <summary>
        /// Substring test on the lowercased name without Norm; it lacks eitrrefinery and the frost
        /// stations, and SelfTest requires it to disagree with IsSmelterOrFurnace on
        /// "piece_eitrrefinery".
        /// </summary>
        internal static bool IsSmelterOrFurnace_OLD(string prefab)
        {
            if (string.IsNullOrEmpty(prefab))
                return false;
            string l = prefab.ToLowerInvariant();
            return l.Contains("smelter") || l.Contains("blastfurnace") || l.Contains("spinningwheel") || l.Contains("windmill");
        }

        /// <summary>
        /// Runs Norm first, so "piece_FrostKiln(Clone)" becomes "piece_frostkiln" and matches,
        /// while "charcoal_kiln" matches neither fragment.
        /// </summary>
        internal static bool IsNorthFeedStation(string prefab)
        {
            if (string.IsNullOrEmpty(prefab))
                return false;
            string l = Norm(prefab);
            return l.Contains("frostkiln") || l.Contains("frostfoundry");
        }

        /// <summary>
        /// Substring matching lets prefixed names like "piece_spinningwheel" pass; none of the
        /// fragments occurs in "charcoal_kiln" or "piece_charcoalkiln", so those stay out.
        /// </summary>
        internal static bool IsSmelterOrFurnace(string prefab)
        {
            if (string.IsNullOrEmpty(prefab))
                return false;
            string l = prefab.ToLowerInvariant();
            return l.Contains("smelter") || l.Contains("blastfurnace") || l.Contains("spinningwheel")
                   || l.Contains("windmill") || l.Contains("eitrrefinery") || IsNorthFeedStation(prefab);
        }

        /// <summary>
        /// True only when the name is on the station list and the object has a smelter component,
        /// so a frost station lacking that component is refused.
        /// </summary>
        internal static bool MayFeedNamedStation(string prefab, bool hasSmelterComponent)
        {
            if (!IsSmelterOrFurnace(prefab))
                return false;
            // 4166: Frost* only when Smelter Add* exists — not Charcoal_Kiln
            if (IsNorthFeedStation(prefab) && !hasSmelterComponent)
                return false;
            return hasSmelterComponent;
        }

        /// <summary>
        /// Cuts everything from the first "(Clone)", then trims and lowercases; null or empty gives
        /// "". Example: "TinOre(Clone) " becomes "tinore".
        /// </summary>
        internal static string Norm(string s)
        {
            if (string.IsNullOrEmpty(s))
                return "";
            int c = s.IndexOf("(Clone)", StringComparison.Ordinal);
            if (c >= 0)
                s = s.Substring(0, c);
            return s.Trim().ToLowerInvariant();
        }

        /// <summary>
        /// All three conditions are required; SelfTest flips each one alone to confirm it blocks.
        /// </summary>
        internal static bool MayStartFeed(bool wardIsOwner, bool wardOn, bool inRange) => wardIsOwner && wardOn && inRange;

        /// <summary>
        /// Check order decides which reason wins: a szafa piece is reported first, then range,
        /// inventory, then match, so (false, false, false, false) yields "out-of-range".
        /// </summary>
        internal static string ChestRejectReason(bool inRange, bool hasInv, bool hasMatch, bool isOursSzafa)
        {
            if (isOursSzafa)
                return "skip-szafa-piece";
            if (!inRange)
                return "out-of-range";
            if (!hasInv)
                return "no-inventory";
            if (!hasMatch)
                return "no-matching-ore-or-fuel";
            return "ok";
        }

        internal static bool WardOnDefaultsOff { get { return true; } }

        /// <summary>
        /// Returns MayStartFeed's result and ignores smelterLocalOwner, so a station owned by
        /// another peer still passes; SelfTest checks this with false.
        /// </summary>
        internal static bool MayInvokeFeed(bool wardIsOwner, bool wardOn, bool inRange, bool smelterLocalOwner) =>
            MayStartFeed(wardIsOwner, wardOn, inRange);

        // OLD 751: second role matcher (kept for SelfTest)
        internal static bool MayInvokeFeed752(bool wardIsOwner, bool wardOn, bool inRange, bool smelterLocalOwner) =>
            wardIsOwner && wardOn && inRange && smelterLocalOwner;

        internal static bool SelfTest(out string detail)
        {
            detail = "";
            if (ChestRejectReason(false, true, true, false) != "out-of-range") { detail = "reject range"; return false; }
            if (ChestRejectReason(true, false, false, false) != "no-inventory") { detail = "reject inv"; return false; }
            if (ChestRejectReason(true, true, false, false) != "no-matching-ore-or-fuel") { detail = "reject match"; return false; }
            if (ChestRejectReason(true, true, true, false) != "ok") { detail = "reject ok"; return false; }
            if (!WardOnDefaultsOff) { detail = "ward default"; return false; }
            if (!MayStartFeed(true, true, true)) { detail = "start"; return false; }
            if (MayStartFeed(false, true, true) || MayStartFeed(true, false, true) || MayStartFeed(true, true, false)) { detail = "guards"; return false; }
            if (!MayInvokeFeed(true, true, true, false)) { detail = "compat 753 remote sm"; return false; }
            if (MayInvokeFeed752(true, true, true, false)) { detail = "752 still blocks"; return false; }
            if (!InRange(0f, FehuCircleL4) || !InRange(FehuCircleL4, FehuCircleL4) || InRange(50.1f, FehuCircleL4)) { detail = "range"; return false; }
            if (Math.Abs(FehuCircleL4 - 50f) > 0.0001f) { detail = "F2 must be 50"; return false; }
            if (!CanAddOre(0, 10) || !CanAddOre(9, 10) || CanAddOre(10, 10) || CanAddOre(0, 0)) { detail = "ore queue"; return false; }
            if (!CanAddFuel(0f, 20f) || !CanAddFuel(19f, 20f) || CanAddFuel(20f, 20f) || CanAddFuel(0f, 0f)) { detail = "fuel"; return false; }
            var ores = new List<string> { "CopperOre", "TinOre(Clone)" };
            if (!OreMatches(ores, "CopperOre") || !OreMatches(ores, "TinOre") || OreMatches(ores, "IronOre")) { detail = "ore match"; return false; }
            if (!IsFuelItem("Coal", "Coal(Clone)") || IsFuelItem("Coal", "Wood")) { detail = "fuel item"; return false; }
            if (!IsSmelterOrFurnace("smelter") || !IsSmelterOrFurnace("blastfurnace") || !IsSmelterOrFurnace("piece_spinningwheel")
                || !IsSmelterOrFurnace("windmill") || IsSmelterOrFurnace("charcoal_kiln") || IsSmelterOrFurnace("piece_charcoalkiln")) { detail = "names"; return false; }
            if (!IsSmelterOrFurnace("piece_eitrrefinery") || !IsSmelterOrFurnace("eitrrefinery") || !IsSmelterOrFurnace("piece_eitrrefinery(Clone)")) { detail = "800 eitrrefinery"; return false; }
            if (IsSmelterOrFurnace_OLD("piece_eitrrefinery") == IsSmelterOrFurnace("piece_eitrrefinery")) { detail = "800 FAIL-old/PASS-new eitrrefinery diverge"; return false; }
            if (IsSmelterOrFurnace_OLD("piece_eitrrefinery") || IsSmelterOrFurnace_OLD("eitrrefinery")) { detail = "800 OLD must reject refinery"; return false; }
            // 4166 Frost vs charcoal + Smelter gate
            if (!IsSmelterOrFurnace("piece_FrostKiln") || !IsSmelterOrFurnace("piece_FrostFoundry") || !IsSmelterOrFurnace("piece_FrostKiln(Clone)")
                || !IsNorthFeedStation("FrostFoundry")) { detail = "4166 frost names"; return false; }
            if (IsSmelterOrFurnace("charcoal_kiln") || IsNorthFeedStation("charcoal_kiln") || IsNorthFeedStation("smelter")) { detail = "4166 charcoal still out"; return false; }
            if (!MayFeedNamedStation("piece_FrostKiln", true) || MayFeedNamedStation("piece_FrostKiln", false) || !MayFeedNamedStation("smelter", true)) { detail = "4166 feed only with Smelter"; return false; }

            // Queue already 10 of 10: Try752 removes the item from the chest before checking
            // capacity, so the chest goes 1→0 and Lost752 becomes 1.
            var trap = new FeedSim(1, 10, 10);
            trap.Try752("CopperOre");
            if (trap.Lost752 != 1 || trap.ChestCount != 0) { detail = "752 must lose item"; return false; }
            // Chest 2, queue 9 of 10: the reserve takes one (chest 1) and the ok ack lifts the
            // queue to 10. The next reserve is then refused without touching the chest.
            var ok = new FeedSim(2, 9, 10);
            if (!ok.Try754ReserveSend("CopperOre", 0f, out long reqA)) { detail = "754 send"; return false; }
            ok.OnAck(reqA, true);
            if (ok.Committed != 1 || ok.ChestCount != 1 || ok.SmelterQueue != 10) { detail = "754 commit"; return false; }
            if (ok.Try754ReserveSend("CopperOre", 1f, out _)) { detail = "754 no send when full"; return false; }
            if (ok.ChestCount != 1) { detail = "754 chest intact"; return false; }
            // A negative ack returns the reserved item: Refunded 1, chest back to 1, nothing
            // committed.
            var nack = new FeedSim(1, 0, 10);
            nack.Try754ReserveSend("CopperOre", 0f, out long reqN);
            nack.OnAck(reqN, false);
            if (nack.Refunded != 1 || nack.ChestCount != 1 || nack.Committed != 0) { detail = "754 nack refund"; return false; }
            // SentAt 0 and tick at 5.1 gives an age of 5.1 ≥ 5, and TickTimeouts refunds without
            // looking at the queue.
            var timeout = new FeedSim(1, 0, 10);
            timeout.Try754ReserveSend("CopperOre", 0f, out _);
            timeout.TickTimeouts(5.1f);
            if (timeout.Refunded != 1 || timeout.ChestCount != 1) { detail = "754 timeout refund"; return false; }

            if (AddOreInvokeHasCheatedArg(1)) { detail = "F3: 757 string-only must fail"; return false; }
            if (!AddOreInvokeHasCheatedArg(2)) { detail = "F3: 758 needs cheated bool"; return false; }
            if (!MagiaVanillaRpcRules.SelfTestCatalog(out detail)) { detail = "F3 catalog " + detail; return false; }
            if (BreakerAllowsOp(true)) { detail = "F5 breaker must stop"; return false; }
            if (!BreakerAllowsOp(false)) { detail = "F5 allows when not tripped"; return false; }

            // The queue grows 0→1 before the timeout, so TickTimeouts758 counts a commit and no
            // refund; in lateDrop the queue stays 0 and the item is refunded.
            var lateAccept = new FeedSim(1, 0, 10);
            if (!lateAccept.Try754ReserveSend("SilverOre", 0f, out _)) { detail = "758 send"; return false; }
            lateAccept.SmelterQueue = 1;
            lateAccept.TickTimeouts758(5.1f);
            if (lateAccept.Refunded != 0 || lateAccept.Committed != 1 || lateAccept.ChestCount != 0)
            { detail = "F6 no-refund when accepted on timeout"; return false; }
            var lateDrop = new FeedSim(1, 0, 10);
            lateDrop.Try754ReserveSend("SilverOre", 0f, out _);
            lateDrop.TickTimeouts758(5.1f);
            if (lateDrop.Refunded != 1 || lateDrop.ChestCount != 1) { detail = "F6 refund when not accepted"; return false; }

            // 4165 timeout refund only if ad not accepted — (queue - queueAtSend) onAddItem >0 = accepted; == no
            if (!TimeoutShouldRefund(0, 3, 3) || TimeoutShouldRefund(0, 3, 4))
                { detail = "4165 timeout refund only without accept"; return false; }
            if (TimeoutShouldRefund_OLD(0, 3, 3) != TimeoutShouldRefund(0, 3, 3))
                { detail = "4165 TimeoutShouldRefund matches queue rule"; return false; }
            // The timeout removes the pending entry, so the later negative ack finds nothing and
            // OnAck returns early, leaving Refunded at 1.
            var lateSameQueue = new FeedSim(1, 2, 10);
            if (!lateSameQueue.Try754ReserveSend("Tin", 0f, out var lateReq))
                { detail = "4165 late reserve"; return false; }
            lateSameQueue.TickTimeouts758(5.1f);
            int refAfterTimeout = lateSameQueue.Refunded;
            lateSameQueue.OnAck(lateReq, false);
            if (refAfterTimeout != 1 || lateSameQueue.Refunded != refAfterTimeout)
                { detail = "4165 no double refund after timeout"; return false; }
            if (TimeoutShouldRefund(1, 5, 6)) { detail = "F7 fuel grew no refund"; return false; }
            if (!TimeoutShouldRefund_OLD(1, 5, 5)) { detail = "F7 OLD fuel same refund"; return false; }
            if (!TimeoutShouldRefund(1, 5, 5)) { detail = "4165 fuel same-level timeout refunds"; return false; }
            if (TimeoutShouldRefund(0, 3, -1) || TimeoutShouldRefund(1, 3, -1)) { detail = "F7 unknown no refund"; return false; }
            // Chest 3, queue 0: one item is reserved and committed by ack. The tick at 104 finds
            // no pending entries, so nothing is refunded and the chest stays at 2.
            var six = new FeedSim(3, 0, 10);
            if (!six.Try754ReserveSend("SilverOre", 0f, out long r1)) { detail = "full send"; return false; }
            if (six.ChestCount != 2) { detail = "full took 1"; return false; }
            six.OnAck(r1, true);
            if (six.Committed != 1 || six.SmelterQueue != 1 || six.Refunded != 0) { detail = "full commit"; return false; }
            six.TickTimeouts758(104f);
            if (six.Refunded != 0 || six.ChestCount != 2) { detail = "full no dup refund"; return false; }
            return true;
        }

        /// <summary>
        /// Record of one reserved item awaiting an ack; QueueAtSend is the station queue snapshot
        /// that the timeout rule compares against.
        /// </summary>
        internal sealed class PendingFeed
        {
            internal long ReqId;
            internal string Prefab;
            internal int Kind;
            internal float SentAt;
            internal bool Consumed;
            internal int QueueAtSend;
        }

        /// <summary>
        /// In-memory model of one chest and one station queue with outcome counters. Ids come from
        /// _nextId starting at 1, so the 0 returned by a failed reserve never matches a pending
        /// entry.
        /// </summary>
        internal sealed class FeedSim
        {
            internal int ChestCount;
            internal int SmelterQueue;
            internal int SmelterMax;
            internal int Committed;
            internal int Refunded;
            internal int Lost752;
            internal readonly Dictionary<long, PendingFeed> Pending = new Dictionary<long, PendingFeed>();
            long _nextId = 1;

            internal FeedSim(int chest, int queue, int max)
            {
                ChestCount = chest;
                SmelterQueue = queue;
                SmelterMax = max;
            }

            /// <summary>
            /// The item leaves the chest before the capacity check; when the station is full it is
            /// counted in Lost752 rather than returned.
            /// </summary>
            internal bool Try752(string prefab)
            {
                if (ChestCount <= 0)
                    return false;
                ChestCount--;
                if (!CanAddOre(SmelterQueue, SmelterMax))
                {
                    Lost752++;
                    return false;
                }
                SmelterQueue++;
                Committed++;
                return true;
            }

            /// <summary>
            /// Checks capacity before taking from the chest, so a full station leaves the chest
            /// untouched. It stores the current queue as QueueAtSend, and Kind is always 0 here.
            /// </summary>
            internal bool Try754ReserveSend(string prefab, float now, out long reqId)
            {
                reqId = 0;
                if (ChestCount <= 0)
                    return false;
                if (!CanAddOre(SmelterQueue, SmelterMax))
                    return false;
                ChestCount--;
                reqId = _nextId++;
                Pending[reqId] = new PendingFeed
                {
                    ReqId = reqId, Prefab = prefab, Kind = 0, SentAt = now, Consumed = true, QueueAtSend = SmelterQueue
                };
                return true;
            }

            /// <summary>
            /// Unknown or already-settled ids are ignored, and the entry is removed before acting,
            /// so a repeated ack has no effect. An ok ack re-checks capacity and refunds if the
            /// queue filled in the meantime.
            /// </summary>
            internal void OnAck(long reqId, bool ok)
            {
                if (!Pending.TryGetValue(reqId, out PendingFeed p))
                    return;
                Pending.Remove(reqId);
                if (ok)
                {
                    if (CanAddOre(SmelterQueue, SmelterMax))
                    {
                        SmelterQueue++;
                        Committed++;
                        return;
                    }
                    ChestCount++;
                    Refunded++;
                    return;
                }
                ChestCount++;
                Refunded++;
            }

            /// <summary>
            /// Every expired entry is refunded whatever the station queue shows. Ids are gathered
            /// first because a Dictionary can't be changed while it is being enumerated.
            /// </summary>
            internal void TickTimeouts(float now)
            {
                var dead = new List<long>();
                foreach (KeyValuePair<long, PendingFeed> kv in Pending)
                {
                    if (now - kv.Value.SentAt >= PendingTimeoutSec)
                        dead.Add(kv.Key);
                }
                foreach (long id in dead)
                {
                    Pending.Remove(id);
                    ChestCount++;
                    Refunded++;
                }
            }

            /// <summary>
            /// Same expiry scan, but the current SmelterQueue decides the outcome through
            /// TimeoutShouldRefund_OLD: QueueAtSend 0 with queue now 1 counts a commit, and an
            /// unchanged queue refunds.
            /// </summary>
            internal void TickTimeouts758(float now)
            {
                var dead = new List<long>();
                foreach (KeyValuePair<long, PendingFeed> kv in Pending)
                {
                    if (now - kv.Value.SentAt >= PendingTimeoutSec)
                        dead.Add(kv.Key);
                }
                foreach (long id in dead)
                {
                    PendingFeed p = Pending[id];
                    Pending.Remove(id);
                    if (TimeoutShouldRefund_OLD(p.Kind, p.QueueAtSend, SmelterQueue))
                    {
                        ChestCount++;
                        Refunded++;
                    }
                    else
                    {
                        Committed++;
                    }
                }
            }
        }
    }

    // F5 / F7 runtime — index 21 disc only.
    internal static class MagiaWardGeboChest
    {
        internal const string RpcOpen = "MR_GeboOpen";
        internal const string RpcSync = "MR_GeboSync";
        internal const string RpcPut = "MR_GeboPut";
        internal const string RpcTake = "MR_GeboTake";

        /// <summary>
        /// Set before the try block, so Apply patches at most once even if patching throws.
        /// </summary>
        static bool s_patched;

        /// <summary>
        /// Adds HoverPost as a postfix to PrivateArea.GetHoverText; any failure is only logged
        /// through MagiaLog.Site.
        /// </summary>
        internal static void Apply(Harmony h)
        {
            if (s_patched) return;
            s_patched = true;
            try
            {
                h.Patch(AccessTools.Method(typeof(PrivateArea), "GetHoverText"), postfix: new HarmonyMethod(typeof(MagiaWardGeboChest), nameof(HoverPost)));
            }
            catch (Exception e) { MagiaLog.Site("MagiaWardGeboChest.Apply", e); }
        }

        /// <summary>
        /// Adds one MagiaWardGeboGate per ward object and skips it when one already exists; a null
        /// ward is ignored.
        /// </summary>
        internal static void EnsureHooks(MagiaWardGun ward)
        {
            if (ward == null) return;
            try
            {
                if (ward.GetComponent<MagiaWardGeboGate>() == null)
                    ward.gameObject.AddComponent<MagiaWardGeboGate>();
            }
            catch (Exception e) { MagiaLog.Site("MagiaWardGeboChest.Ensure", e); }
        }

        /// <summary>
        /// Only a PrivateArea carrying a MagiaWardGun with GunRune 21 gets the extra line; every
        /// other hover text is returned unchanged.
        /// </summary>
        static void HoverPost(PrivateArea __instance, ref string __result)
        {
            try
            {
                MagiaWardGun g = __instance != null ? __instance.GetComponent<MagiaWardGun>() : null;
                if (g == null || g.GunRune != 21) return;
                __result = __result + "\n" + MagiaLang.Tr("[PPM] wspólna skrzynia Gebo (3 sloty)");
            }
            catch (Exception e) { MagiaLog.Site("MagiaWardGeboChest.Hover", e); }
        }

        // uidSmall min, fallback first
        internal static MagiaWardGun FindVaultHost(long ownerPid)
        {
            // Among the owner's rune-21 wards with a valid ZDO, keeps the smallest uid, comparing
            // UserID first and then ID: (5,9) beats (5,12) and (7,1). Returns null if none
            // qualify.
            MagiaWardGun host = null;
            ZDOID hostUid = ZDOID.None;
            for (int i = 0; i < MagiaWardGun.All.Count; i++)
            {
                MagiaWardGun x = MagiaWardGun.All[i];
                if (x == null || x.GunRune != 21 || x.Creator != ownerPid)
                    continue;
                ZNetView nv = x.GetComponent<ZNetView>();
                if (nv == null || !nv.IsValid() || nv.GetZDO() == null)
                    continue;
                var uid = nv.GetZDO().m_uid;
                if (host == null || uid.UserID < hostUid.UserID || (uid.UserID == hostUid.UserID && uid.ID < hostUid.ID))
                {
                    host = x;
                    hostUid = uid;
                }
            }
            return host;
        }

        /// <summary>
        /// ZDO keys are stable hashes; slot i keeps its prefab under KT[i], count under KN[i],
        /// quality under KQ[i], variant under KV[i] and the encoded item data under KP[i].
        /// </summary>
        internal static readonly int KOwn = "mr_gb_own".GetStableHashCode();
        internal static readonly int[] KT = { "mr_gb_t0".GetStableHashCode(), "mr_gb_t1".GetStableHashCode(), "mr_gb_t2".GetStableHashCode() };
        internal static readonly int[] KN = { "mr_gb_n0".GetStableHashCode(), "mr_gb_n1".GetStableHashCode(), "mr_gb_n2".GetStableHashCode() };
        internal static readonly int[] KQ = { "mr_gb_q0".GetStableHashCode(), "mr_gb_q1".GetStableHashCode(), "mr_gb_q2".GetStableHashCode() };
        internal static readonly int[] KV = { "mr_gb_v0".GetStableHashCode(), "mr_gb_v1".GetStableHashCode(), "mr_gb_v2".GetStableHashCode() };
        internal static readonly int[] KP = { "mr_gb_p0".GetStableHashCode(), "mr_gb_p1".GetStableHashCode(), "mr_gb_p2".GetStableHashCode() };
        internal static readonly int KRev = "mr_gb_rev".GetStableHashCode();
        internal static readonly int KOps = "mr_gb_ops".GetStableHashCode();

        /// <summary>
        /// Always returns three-entry arrays; for a null ZDO the strings stay null and the ints
        /// stay 0. A slot with an empty prefab or a count ≤ 0 reads back as empty with count 0 and
        /// payload "", but its quality and variant are kept.
        /// </summary>
        internal static void ReadSlots(ZDO z, out string[] prefab, out int[] count, out int[] quality, out int[] variant, out string[] payload)
        {
            prefab = new string[3];
            count = new int[3];
            quality = new int[3];
            variant = new int[3];
            payload = new string[3];
            if (z == null) return;
            for (int i = 0; i < 3; i++)
            {
                prefab[i] = z.GetString(KT[i], "");
                count[i] = z.GetInt(KN[i], 0);
                quality[i] = z.GetInt(KQ[i], 1);
                variant[i] = z.GetInt(KV[i], 0);
                payload[i] = z.GetString(KP[i], "");
                if (string.IsNullOrEmpty(prefab[i]) || count[i] <= 0) { prefab[i] = ""; count[i] = 0; payload[i] = ""; }
            }
        }

        /// <summary>
        /// Same read with the payload array discarded.
        /// </summary>
        internal static void ReadSlots(ZDO z, out string[] prefab, out int[] count, out int[] quality, out int[] variant)
        {
            ReadSlots(z, out prefab, out count, out quality, out variant, out string[] _);
        }

        /// <summary>
        /// Returns false for a null ZDO or a slot outside 0–2. An empty prefab or count ≤ 0 resets
        /// all five keys; otherwise count and quality are raised to at least 1 and variant to at
        /// least 0. Callers that omit payload store "" and so overwrite any existing payload.
        /// </summary>
        internal static bool WriteSlot(ZDO z, int slot, string prefab, int count, int quality, int variant, string payload = null)
        {
            if (z == null || slot < 0 || slot >= 3) return false;
            if (string.IsNullOrEmpty(prefab) || count <= 0)
            {
                z.Set(KT[slot], "");
                z.Set(KN[slot], 0);
                z.Set(KQ[slot], 1);
                z.Set(KV[slot], 0);
                z.Set(KP[slot], "");
            }
            else
            {
                z.Set(KT[slot], prefab);
                z.Set(KN[slot], Math.Max(1, count));
                z.Set(KQ[slot], Math.Max(1, quality));
                z.Set(KV[slot], Math.Max(0, variant));
                z.Set(KP[slot], payload ?? "");
            }
            return true;
        }

        /// <summary>
        /// A null item encodes as ""; a null crafter name is passed on as "".
        /// </summary>
        internal static string EncodeItem(ItemDrop.ItemData it)
        {
            if (it == null) return "";
            return MagiaSzafaItemDataRules.Encode(it.m_quality, it.m_durability, it.m_variant, it.m_worldLevel, it.m_crafterID, it.m_crafterName ?? "", it.m_customData);
        }

        /// <summary>
        /// Slot quality and variant are applied first, so they stand when the payload is empty or
        /// fails to decode. A successful decode overrides them and replaces the custom data
        /// wholesale.
        /// </summary>
        internal static void ApplyPayload(ItemDrop.ItemData data, string payload, int quality, int variant)
        {
            if (data == null) return;
            data.m_quality = Math.Max(1, quality);
            data.m_variant = Math.Max(0, variant);
            if (string.IsNullOrEmpty(payload)) return;
            if (!MagiaSzafaItemDataRules.TryDecode(payload, out int pq, out float dur, out int v, out int world, out long creator, out string crafter, out Dictionary<string, string> custom))
                return;
            data.m_quality = Math.Max(1, pq);
            data.m_durability = dur;
            data.m_variant = Math.Max(0, v);
            data.m_worldLevel = world;
            data.m_crafterID = creator;
            data.m_crafterName = crafter ?? "";
            if (custom != null)
            {
                if (data.m_customData == null)
                    data.m_customData = new Dictionary<string, string>();
                else
                    data.m_customData.Clear();
                foreach (KeyValuePair<string, string> kv in custom)
                    data.m_customData[kv.Key] = kv.Value;
            }
        }

        /// <summary>
        /// Each non-empty slot resolves its prefab through PrefabManager, then ObjectDB. The item
        /// data is cloned, the payload applied, and the stack dropped above pos. The slot is
        /// cleared after each attempt whether or not anything dropped, and total counts only the
        /// dropped stacks.
        /// </summary>
        internal static int SpillVaultToWorld(ZDO z, Vector3 pos)
        {
            if (z == null) return 0;
            int total = 0;
            try
            {
                ReadSlots(z, out string[] pre, out int[] cnt, out int[] qq, out int[] vv, out string[] pay);
                for (int i = 0; i < 3; i++)
                {
                    if (string.IsNullOrEmpty(pre[i]) || cnt[i] <= 0) continue;
                    try
                    {
                        GameObject prefab = PrefabManager.Instance != null ? PrefabManager.Instance.GetPrefab(pre[i]) : null;
                        if (prefab == null && ObjectDB.instance != null)
                            prefab = ObjectDB.instance.GetItemPrefab(pre[i]);
                        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                        if (drop == null) continue;
                        ItemDrop.ItemData data = drop.m_itemData.Clone();
                        data.m_stack = cnt[i];
                        data.m_quality = Math.Max(1, qq[i]);
                        data.m_variant = Math.Max(0, vv[i]);
                        data.m_dropPrefab = prefab;
                        ApplyPayload(data, pay[i], qq[i], vv[i]);
                        // Stacks are raised 0.4 + 0.15·i above pos so the slots don't overlap;
                        // slot 2 drops at 0.7.
                        ItemDrop.DropItem(data, cnt[i], pos + Vector3.up * (0.4f + i * 0.15f), Quaternion.identity);
                        total += cnt[i];
                    }
                    catch (Exception e) { MagiaLog.Site("MagiaWardGeboChest.Spill#" + i, e); }
                    WriteSlot(z, i, "", 0, 1, 0, "");
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaWardGeboChest.SpillVault", e); }
            return total;
        }

        /// <summary>
        /// First tops up slots matching prefab, quality and variant to 100, then fills empty slots
        /// with up to 100 each, and returns how many were placed. Example: [Stone 95, empty, Wood
        /// 10] with 120 Stone puts 5 into slot 0 and 100 into slot 1, returning 105.
        /// </summary>
        internal static int ServerPut(ZDO z, string prefab, int amount, int quality, int variant)
        {
            if (z == null || string.IsNullOrEmpty(prefab) || amount <= 0) return 0;
            ReadSlots(z, out string[] pre, out int[] cnt, out int[] qq, out int[] vv);
            int rest = amount;
            for (int i = 0; i < 3 && rest > 0; i++)
            {
                if (pre[i] != prefab || qq[i] != quality || vv[i] != variant) continue;
                int add = rest;
                int m = Math.Max(0, 100 - cnt[i]);
                add = Math.Min(add, m);
                if (add > 0)
                {
                    cnt[i] += add;
                    rest -= add;
                    WriteSlot(z, i, pre[i], cnt[i], qq[i], vv[i]);
                }
            }
            // Uses the slot snapshot taken before the first pass; that pass writes only slots that
            // already held this prefab, so the empty slots it sees here are still empty.
            for (int i = 0; i < 3 && rest > 0; i++)
            {
                if (string.IsNullOrEmpty(pre[i]) || cnt[i] <= 0)
                {
                    int add = Math.Min(rest, 100);
                    WriteSlot(z, i, prefab, add, quality, variant);
                    rest -= add;
                }
            }
            return amount - rest;
        }

        /// <summary>
        /// Takes the whole stack from one slot and clears it, payload included, which is not
        /// returned. On failure the outputs stay "", 0, 1 and 0.
        /// </summary>
        internal static bool ServerTake(ZDO z, int slot, out string prefab, out int count, out int quality, out int variant)
        {
            prefab = "";
            count = 0;
            quality = 1;
            variant = 0;
            if (z == null || slot < 0 || slot >= 3) return false;
            ReadSlots(z, out string[] pre, out int[] cnt, out int[] qq, out int[] vv);
            if (string.IsNullOrEmpty(pre[slot]) || cnt[slot] <= 0) return false;
            prefab = pre[slot];
            count = cnt[slot];
            quality = qq[slot];
            variant = vv[slot];
            WriteSlot(z, slot, "", 0, 1, 0);
            return true;
        }
    }
}
