/*
 * Pure rule functions and self-checks for crafting from remote szafa storage: who may take
 * directly, a short-lived cache test, upgrade quality, a prepare verdict, build consumption, payer
 * validation, per-prefab net deltas from a gebo op list, and the material amount per craft. None
 * of them touch game state; each maps plain values to a result for callers to act on.
 * MagiaSzafaCraftScenarioRules811 models a 16-cell remote wall in memory, debits it and refunds
 * it. Its SelfTestAll runs T1–T6 with the _OLD access rule, requiring T1–T3 to fail, and then with
 * MayUseNow, requiring all six to pass.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// 818: pure rules — remote checks, cache TTL, upgrade pay, prepare verdict, build consume journal.
    /// </summary>
    internal static class MagiaSzafaCraftRules818F
    {
        /// <summary>Old: take from any remote stock regardless of ZDO owner.</summary>
        internal static bool MayTakeDirect_OLD(bool isOwner, long zdoOwner) { return true; }
        /// <summary>New: owner or unclaimed (0) only.</summary>
        internal static bool MayTakeDirect(bool isOwner, long zdoOwner) { return isOwner || zdoOwner == 0L; }

        /// <summary>True if cache from <paramref name="at"/> is still usable (age + player moved).</summary>
        internal static bool CacheValid(float at, float now, float playerMovedSqr)
        {
            // A timestamp later than now gives a negative age and fails the test. Movement is
            // squared, so the player must stay within 1 unit. E.g. at=10, now=10.3, moved 0.25 is
            // valid; now=10.6 is not, since 0.6 ≥ 0.5.
            float age = now - at;
            return age >= 0f && age < 0.5f && playerMovedSqr < 1f;
        }

        /// <summary>
        /// The _OLD variant ignores both inputs and yields quality 1.
        /// </summary>
        internal static int UpgradeQuality_OLD(bool hasUpgradeItem, int itemQuality) { return 1; }
        internal static int UpgradeQuality(bool hasUpgradeItem, int itemQuality)
        {
            // Without an upgrade item the result is 1 whatever itemQuality holds.
            if (!hasUpgradeItem) return 1;
            // Quality below 1 is floored before one level is added: itemQuality 0 gives 2, and 3
            // gives 4.
            return Math.Max(1, itemQuality) + 1;
        }

        /// <summary>Prepare verdict: "full" | "wait" | "missing".</summary>
        internal static string PrepareVerdict(bool full, bool waiting, bool missing)
        {
            // The order sets priority, so full=true with waiting=true gives "full".
            if (full) return "full";
            if (waiting) return "wait";
            if (missing) return "missing";
            // With no flag set the result is null, so callers must check for null before comparing
            // strings.
            return null; // nothing to report
        }

        /// <summary>Build consumption: inv first, shortfall from szafa, never more than need. Returns consumed total.</summary>
        internal static int ConsumedOnBuild_OLD(int inInv, int inSzafa, int need, bool invHasRoom)
        {
            // This is the shortfall the inventory cannot cover, never negative: inInv=3, need=5
            // gives 2.
            int missing = Math.Max(0, need - inInv);
            // Stock is drawn from the szafa only when the inventory has room, and never more than
            // it holds.
            int fromSzafa = invHasRoom ? Math.Min(missing, inSzafa) : 0;
            // The result is capped at need and can be partial: inInv=3, inSzafa=1, need=5 with
            // room gives 4.
            return Math.Min(need, inInv + fromSzafa);
        }
        internal static int ConsumedOnBuild(int inInv, int inSzafa, int need, bool invHasRoom)
        {
            int missing = Math.Max(0, need - inInv);
            // A surplus still reports need: inInv=7, need=5 gives 5.
            if (missing <= 0) return need; // have enough in inv
            // -1 means the whole build is refused rather than partly consumed, so callers must
            // test for it before using the value as a count.
            if (!invHasRoom) return -1;    // no room → full refusal
            // Example: inInv=3, inSzafa=1, need=5 gives a shortfall of 2, which is more than 1, so
            // the result is -1.
            if (inSzafa < missing) return -1; // stock lied → full refusal
            // Only full coverage reaches this point: inInv=3, inSzafa=2, need=5 gives 5.
            return need;                   // fetch succeeds
        }
    }

    /// <summary>818B: payer = ZDO owner at time of payment.</summary>
    internal static class MagiaRaidhoPayRules818F
    {
        /// <summary>
        /// The _OLD variant accepts any sender.
        /// </summary>
        internal static bool SenderMayPay_OLD(long sender, long playerZdoOwner) { return true; }
        /// <summary>
        /// Sender 0 is rejected even when the owner field is also 0, so an unowned player ZDO never
        /// matches.
        /// </summary>
        internal static bool SenderMayPay(long sender, long playerZdoOwner) { return sender != 0 && sender == playerZdoOwner; }
    }

    /// <summary>818C: refund only target (gebo) close rows; diff only P/T for dict.</summary>
    internal static class MagiaGeboRevertRules818F
    {
        /// <summary>
        /// Sums the counts of every non-empty slot; a null array gives 0.
        /// </summary>
        internal static int GivenOnReject_OLD(MagiaGeboOpJournalRules.Slot[] close)
        {
            if (close == null) return 0;
            int s = 0;
            foreach (var x in close) if (!x.IsEmpty) s += x.Count;
            return s;
        }

        /// <summary>New: signed delta per prefab.</summary>
        internal static System.Collections.Generic.Dictionary<string, int> NetByPrefab(List<MagiaGeboOpJournalRules.Op> ops)
        {
            // Ordinal keys make prefab names case-sensitive, so "Wood" and "wood" stay apart.
            var d = new System.Collections.Generic.Dictionary<string, int>(StringComparer.Ordinal);
            if (ops == null) return d;
            foreach (var o in ops)
            {
                // Ops with a non-positive count or no prefab are skipped and never create a key.
                if (o.Count <= 0 || string.IsNullOrEmpty(o.Prefab)) continue;
                int cur;
                // A missing key leaves cur at 0, so the first op for a prefab starts from zero.
                d.TryGetValue(o.Prefab, out cur);
                // P adds and T subtracts. Any other Kind still writes the entry unchanged, so such
                // a prefab can appear with 0. E.g. P Wood 5 then T Wood 2 gives Wood=3.
                if (o.Kind == 'P') cur += o.Count;
                else if (o.Kind == 'T') cur -= o.Count;
                d[o.Prefab] = cur;
            }
            return d;
        }
    }

    /// <summary>
    /// 956: material count per craft. Ordinary crafting counts 1 piece; multi-craft uses
    /// m_multiCraftAmount, never below 1.
    /// </summary>
    internal static class MagiaSzafaCraftRules956
    {
        /// <summary>
        /// multiAmount is ignored unless multiCrafting is true.
        /// </summary>
        internal static int Amount(bool multiCrafting, int multiAmount)
        {
            if (!multiCrafting) return 1;
            return Math.Max(1, multiAmount); // never count 0 items
        }

        internal static bool SelfTest(out string d)
        {
            // Four cases, including multiAmount 0 with and without multi crafting; both of those
            // must give 1.
            bool ok = Amount(false, 5) == 1
                   && Amount(true, 5) == 5
                   && Amount(true, 0) == 1 && Amount(false, 0) == 1; // zero-floor holds both ways
            // The detail holds a pass or fail message; the boolean is the actual result.
            d = ok ? "zwykłe kucie liczy 1 sztukę, wiele naraz – m_multiCraftAmount" : "szafa nadal mnoży materiał przy zwykłym kuciu";
            return ok;
        }
    }

    /// <summary>
    /// 811: matched-before-take scenario tests. No vanilla Inventory / ZDO / network — only the
    /// module rules the scenarios call, plus a tiny managed-memory model of a remote szafa
    /// whose bites are debited and refunded.
    /// T1–T3 fail with _OLD; T1–T6 pass with _NEW; T4–T6 also hold with _OLD.
    /// </summary>
    internal static class MagiaSzafaCraftScenarioRules811
    {
        /// <summary>
        /// Payload is set by With to "p" plus the cell index and is carried into bites.
        /// </summary>
        private struct MiniStack { public string Prefab; public int Count; public string Payload; }
        private struct MiniWall
        {
            public MiniStack[] Cells;
            public static MiniWall With(string prefab, int count, int cell)
            {
                // The wall always has 16 cells with one filled; the rest have a null Prefab and
                // Count 0. A cell outside 0–15 throws.
                var w = new MiniWall { Cells = new MiniStack[16] };
                w.Cells[cell] = new MiniStack { Prefab = prefab, Count = count, Payload = "p" + cell };
                return w;
            }
            public int CountOf(string prefab)
            {
                int t = 0;
                // Empty cells have a null Prefab, so they never match a named prefab.
                for (int i = 0; i < Cells.Length; i++) if (Cells[i].Prefab == prefab) t += Cells[i].Count;
                return t;
            }
            /// <summary>Matched dispense: debit cells, record bites, return taken (never more than count).</summary>
            public int Take(string prefab, int amount, List<MagiaSzafaRules.CraftBite> bites)
            {
                // Cells are walked in index order, taking the smaller of the cell count and the
                // remaining need from each.
                int need = amount, got = 0;
                for (int cell = 0; cell < Cells.Length && need > 0; cell++)
                {
                    if (Cells[cell].Prefab != prefab || Cells[cell].Count <= 0) continue;
                    // E.g. cell 0 holds 3 and cell 5 holds 4, amount 5: the walk takes 3 from cell
                    // 0 and 2 from cell 5, so got=5.
                    int t = Cells[cell].Count < need ? Cells[cell].Count : need;
                    // A null bites list takes without recording.
                    if (bites != null)
                        bites.Add(new MagiaSzafaRules.CraftBite { Cell = cell, Prefab = prefab, Count = t, Payload = Cells[cell].Payload ?? "" });
                    Cells[cell].Count -= t;
                    // An emptied cell is fully cleared, so CountOf and later takes skip it and
                    // Refund can reopen it.
                    if (Cells[cell].Count <= 0) { Cells[cell].Prefab = null; Cells[cell].Payload = null; }
                    need -= t; got += t;
                }
                // got falls short of amount when the wall lacks stock.
                return got;
            }
            /// <summary>Refund: put bites back into their cells.</summary>
            public int Refund(List<MagiaSzafaRules.CraftBite> bites)
            {
                if (bites == null) return 0;
                int put = 0;
                for (int i = 0; i < bites.Count; i++)
                {
                    var b = bites[i];
                    // Bites with a non-positive count or an out-of-range cell are skipped.
                    if (b.Count <= 0 || b.Cell < 0 || b.Cell >= Cells.Length) continue;
                    // An empty cell is reopened with the bite's prefab and payload at count 0
                    // before the count is added.
                    if (string.IsNullOrEmpty(Cells[b.Cell].Prefab)) { Cells[b.Cell].Prefab = b.Prefab; Cells[b.Cell].Payload = b.Payload; Cells[b.Cell].Count = 0; }
                    // A cell now holding another prefab is left alone, and that bite is not
                    // counted.
                    if (Cells[b.Cell].Prefab != b.Prefab) continue;
                    Cells[b.Cell].Count += b.Count; put += b.Count;
                }
                // put can be less than the total of the bites.
                return put;
            }
        }

        // Guest (remote client, no ownership) with an empty pocket.
        internal static bool T1_GuestHammerCrystal(bool useNew, out string detail)
        {
            // All four access flags are false. The test passes only if the chosen rule allows use
            // and both crystals leave the wall, with the pocket untouched.
            bool may = useNew
                ? MagiaSzafaCraftAccessRules.MayUseNow(false, false, false, false)
                : MagiaSzafaCraftAccessRules.MayUseNow_OLD(false, false, false, false);
            var z = MiniWall.With("Crystal", 2, 0);
            int inv = 0; // empty guest pocket
            int added = may ? z.Take("Crystal", 2, null) : 0;
            int left = z.CountOf("Crystal");
            bool pass = may && added == 2 && left == 0 && inv == 0;
            detail = "may=" + may + " taken=" + added + " left=" + left + " inv=" + inv;
            return pass;
        }

        // Own workshop owner bench: stock was refused before.
        internal static bool T2_WorkshopWood(bool useNew, out string detail)
        {
            // Same all-false flags; passes only if 4 of the 10 wood are taken, leaving 6.
            bool may = useNew
                ? MagiaSzafaCraftAccessRules.MayUseNow(false, false, false, false)
                : MagiaSzafaCraftAccessRules.MayUseNow_OLD(false, false, false, false);
            var z = MiniWall.With("Wood", 10, 0);
            int need = 4, got = 0;
            int taken = may ? z.Take("Wood", need, null) : 0;
            // got stays 0, so the take alone must cover need.
            bool pass = may && (got + taken) >= need;
            int left = z.CountOf("Wood");
            detail = "may=" + may + " taken=" + taken + " left=" + left + " made=" + pass;
            return pass && left == 6 && got == 0;
        }

        // heart needs 1 crystal from cell 3: refunding the bites puts exactly 1 back on the wall.
        internal static bool T3_SerceCrystal(bool useNew, out string detail)
        {
            // First the test takes 1 crystal from cell 3 with bites recorded and refunds it,
            // expecting 1 back. Then it takes from a fresh wall without a refund, expecting an
            // empty wall and one bite naming cell 3.
            bool may = useNew
                ? MagiaSzafaCraftAccessRules.MayUseNow(false, false, false, false)
                : MagiaSzafaCraftAccessRules.MayUseNow_OLD(false, false, false, false);
            int req = 1, inv = 0;
            var z = MiniWall.With("Crystal", 1, 3);
            var bites = new List<MagiaSzafaRules.CraftBite>();
            int added = may ? z.Take("Crystal", 1, bites) : 0;
            bool crafted = may && req >= 1 && added >= 1;
            // refund path: bites go back, wall holds 1 again
            int leftSuccess;
            // If access is refused nothing is taken; leftSuccess is still 1, but crafted is false,
            // so the test fails.
            if (added > 0 && bites.Count > 0) { z.Refund(bites); leftSuccess = z.CountOf("Crystal"); }
            else leftSuccess = z.CountOf("Crystal");

            // take without refund → wall empty, one bite on cell 3
            z = MiniWall.With("Crystal", 1, 3);
            bites = new List<MagiaSzafaRules.CraftBite>();
            int added2 = may ? z.Take("Crystal", 1, bites) : 0;
            int leftFail = z.CountOf("Crystal");
            bool passF = crafted && inv == 0 && leftSuccess == 1 && added2 == 1 && leftFail == 0 && bites.Count == 1 && bites[0].Cell == 3;
            detail = "mayGuest=" + may + " serce=" + crafted + " refundCell=" + leftSuccess + " takenOk=" + added2 + " leftOk=" + leftFail + " biteCell=" + (bites.Count > 0 ? bites[0].Cell : -1);
            return passF;
        }

        internal static bool T4_InUseBlocked(bool useNew, out string detail)
        {
            // A true second flag must deny use under either rule; passes when may is false.
            bool may = useNew
                ? MagiaSzafaCraftAccessRules.MayUseNow(false, true, false, false)
                : MagiaSzafaCraftAccessRules.MayUseNow_OLD(false, true, false, false);
            detail = "may=" + may;
            return !may;
        }

        internal static bool T5_OpsBlocked(bool useNew, out string detail)
        {
            // A true third flag must deny use under either rule.
            bool may = useNew
                ? MagiaSzafaCraftAccessRules.MayUseNow(false, false, true, false)
                : MagiaSzafaCraftAccessRules.MayUseNow_OLD(false, false, true, false);
            detail = "may=" + may;
            return !may;
        }

        internal static bool T6_DoubleCountAndLabel(bool useNew, out string detail)
        {
            // T6 calls no access rule; useNew only chooses which set of expectations is returned.
            var uiOld = MagiaHammerStorageUiRules810.DisplayHave(0, 0, 0, true);
            var uiNew = MagiaHammerStorageUiRules810.DisplayHave(0, 2, 2, true);
            string labelNew = MagiaHammerStorageUiRules810.FormatAmount(2, 2);
            string labelOld = MagiaHammerStorageUiRules810.FormatAmount(0, 2);
            int left = MagiaHammerStorageUiRules810.StockAfterCraft(4, 3);
            bool pass = uiNew == 4 && left == 1 && labelNew == "2/2";
            bool oldBad = uiOld == 0 && labelOld == "0/2";
            detail = "uiOld=" + uiOld + " uiNew=" + uiNew + " labelOld=" + labelOld + " labelNew=" + labelNew + " left=" + left;
            // With useNew false it passes when DisplayHave(0,0,0,true) is 0 and the label is
            // "0/2". With useNew true it needs 4, "2/2" and StockAfterCraft(4,3)==1.
            return useNew ? pass : oldBad;
        }

        internal static bool SelfTestAll(out string detail)
        {
            detail = "";
            string d;
            // T1–T3 must return false under the _OLD rule, and T4–T6 true; the first mismatch
            // stops with a FAIL-old detail.
            bool o1 = T1_GuestHammerCrystal(false, out d);
            if (o1) { detail = "FAIL-old T1 must fail: " + d; return false; }
            bool o2 = T2_WorkshopWood(false, out d);
            if (o2) { detail = "FAIL-old T2 must fail: " + d; return false; }
            bool o3 = T3_SerceCrystal(false, out d);
            if (o3) { detail = "FAIL-old T3 must fail: " + d; return false; }
            if (!T4_InUseBlocked(false, out d)) { detail = "FAIL-old T4: " + d; return false; }
            if (!T5_OpsBlocked(false, out d)) { detail = "FAIL-old T5: " + d; return false; }
            if (!T6_DoubleCountAndLabel(false, out d)) { detail = "FAIL-old T6: " + d; return false; }

            // Every test must now pass; a failure's detail joins PASS-new with that test's values.
            if (!T1_GuestHammerCrystal(true, out d)) { detail = "PASS-new T1: " + d; return false; }
            if (!T2_WorkshopWood(true, out d)) { detail = "PASS-new T2: " + d; return false; }
            if (!T3_SerceCrystal(true, out d)) { detail = "PASS-new T3: " + d; return false; }
            if (!T4_InUseBlocked(true, out d)) { detail = "PASS-new T4: " + d; return false; }
            if (!T5_OpsBlocked(true, out d)) { detail = "PASS-new T5: " + d; return false; }
            if (!T6_DoubleCountAndLabel(true, out d)) { detail = "PASS-new T6: " + d; return false; }
            // Two empty strings mean nothing is in flight. A non-empty second argument, or one
            // encoded flight in the first, must count as in flight.
            if (MagiaSzafaCraftAccessRules.HasOpsInFlight("", "")) { detail = "empty ops"; return false; }
            if (!MagiaSzafaCraftAccessRules.HasOpsInFlight("", "x")) { detail = "pending"; return false; }
            if (!MagiaSzafaCraftAccessRules.HasOpsInFlight(MagiaSzafaFlightRules.EncodeOne(
                  new MagiaSzafaFlightRules.Flight { ReqId = 9, Cell = 0, Prefab = "Crystal", Count = 1, Payload = "", SentAt = 1f }), "")) { detail = "flight"; return false; }
            detail = "ok811 T1-T6 FAIL-old/PASS-new";
            return true;
        }
    }
}
