/*
 * Runs a fixed set of self-checks against rule helpers for Odyn peer authorization and grant
 * flights, Słup access and refunds, rune drawing cost, circle caching, and the log and map guards.
 * Each group writes one PASS or FAIL line into the caller's StringBuilder. Run calls the helpers
 * with chosen inputs and folds the expected results into one bool per group. It passes that bool
 * to Line, which writes the line and returns 1 on failure, so Run's total is the number of FAIL
 * lines. Each group sits in its own try/catch, so an exception becomes a FAIL line naming the
 * exception type and the remaining groups still run.
 */
using System;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using BepInEx;
using Jotunn.Managers;
using HarmonyLib;

namespace MagiaRuniczna
{
    /// <summary>
    /// 0.40.818D – testy Odyna, Słupa, rysowania, mapy i logowania.
    /// </summary>
    internal static class MagiaSelfTest818D
    {
        /// <summary>
        /// Adds PASS or FAIL and the 0.40.818D tag in front of the description and returns 1 only
        /// for a failure, so callers can add the result straight into the failure counter.
        /// </summary>
        private static int Line(StringBuilder sb, bool ok, string what)
        {
            sb.AppendLine((ok ? "PASS " : "FAIL ") + "0.40.818D: " + what);
            return ok ? 0 : 1;
        }

        internal static int Run(StringBuilder sb)
        {
            int fail = 0;
            try
            {
                // A. Odyn – serwer dedykowany; Grant tylko od serwera
                bool old = MagiaOdynPeerAuthRules.IsServerOriginOp_OLD(14)
                        && MagiaOdynPeerAuthRules.IsServerOriginOp_OLD(15);
                // IsServerOriginOp must reject 14 and 15 but accept 10. With both flags false,
                // AcceptOwnerReport must accept 7 against 7 and refuse 7 against 9. With the
                // second flag true it must accept 5 against 0.
                bool fixedv = !MagiaOdynPeerAuthRules.IsServerOriginOp(14)
                           && !MagiaOdynPeerAuthRules.IsServerOriginOp(15)
                           && MagiaOdynPeerAuthRules.AcceptOwnerReport(false, true, 5L, 0L)
                           && MagiaOdynPeerAuthRules.AcceptOwnerReport(false, false, 7L, 7L)
                           && !MagiaOdynPeerAuthRules.AcceptOwnerReport(false, false, 7L, 9L)
                           && MagiaOdynPeerAuthRules.IsServerOriginOp(10);
                // SelfTest reports its own reason through the out parameter, and that reason is
                // appended to the line only when the self-test fails.
                string reason1; bool st1 = MagiaOdynPeerAuthRules.SelfTest(out reason1);
                fail += Line(sb, old && fixedv && st1,
                    "Odyn: OpKilled/OpEvent przyjmowane od właściciela ofiary (serwer dedykowany), Grant tylko od serwera"
                    + (st1 ? "" : " – " + reason1));
            }
            catch (Exception e) { fail += Line(sb, false, "Odyn peer auth – wyjątek " + e.GetType().Name); }

            try
            {
                // Expected caps: with the flag false, a step of 500 becomes 1 and -3 becomes 0.
                // With it true, 40 passes unchanged and 5000 is cut to 60.
                bool cap = MagiaOdyn.ProgressCap(false, 500) == 1 && MagiaOdyn.ProgressCap(true, 40) == 40
                        && MagiaOdyn.ProgressCap(true, 5000) == 60
                        && MagiaOdyn.ProgressCap(false, -3) == 0;
                // limit wiadomości na nadawcę: 30 naraz → tylko pierwsze 12 w oknie 2 s
                float lastAt = 0f; int cnt = 0; int allowed = 0;
                // RateOk keeps lastAt and cnt across calls by ref. All 30 calls pass the same 1f,
                // 2f and a limit of 12, so exactly 12 must be allowed and the other 18 refused.
                for (int i = 0; i < 30; i++)
                    if (MagiaOdynPeerAuthRules.RateOk(ref lastAt, ref cnt, 1f, 2f, 12)) allowed++;
                fail += Line(sb, cap && allowed == 12,
                    "Odyn: krok postępu ograniczony (1 albo 60 m) i limit wiadomości na nadawcę");
            }
            catch (Exception e) { fail += Line(sb, false, "Odyn progress cap – wyjątek " + e.GetType().Name); }

            try
            {
                // wiele lotów naraz i swój zapis każdego z nich
                MagiaOdynGrantRules.EncodeFlight(11L, 5, 3, 1); // smoke test funkcji statycznej
                long p; int q, w, r;
                // Round trip: a flight encoded for pid 22 must decode successfully and give the
                // same pid back. q, w and r are only out targets here.
                bool enc1 = MagiaOdynGrantRules.DecodeFlight(MagiaOdynGrantRules.EncodeFlight(22L, 6, 4, 1), out p, out q, out w, out r) && p == 22L;
                // Builds a two-entry list by adding pid 11 to an empty string and then adding pid
                // 22 to that result.
                string list = MagiaOdynGrantRules.AddFlight(MagiaOdynGrantRules.AddFlight("", 11L, 5, 3, 1), 22L, 6, 4, 1);
                var flights = MagiaOdynGrantRules.DecodeFlights(list);
                bool two = flights.Count == 2 && MagiaOdynGrantRules.FindByPid(flights, 11L) >= 0
                        && MagiaOdynGrantRules.FindByPid(flights, 22L) >= 0;
                bool removedOk;
                // Removing pid 22 with the matching second value 6 must report success and leave
                // only the entry for pid 11.
                string list2 = MagiaOdynGrantRules.RemoveFlight(list, 22L, 6, out removedOk);
                var flights2 = MagiaOdynGrantRules.DecodeFlights(list2);
                bool remove = removedOk && flights2.Count == 1 && flights2[0].Pid == 11L;
                // Pid 33 was never added, so the out flag must come back false. The returned list
                // is discarded.
                bool removedFalse; MagiaOdynGrantRules.RemoveFlight(list, 33L, 6, out removedFalse);
                bool noMatch = !removedFalse; // nieznany lot nie ruszony
                // stara pojedyncza wartość
                var legacyFlights = MagiaOdynGrantRules.DecodeFlights("11:5:3:1");
                // A bare single entry with no list separator must still decode as exactly one
                // flight.
                bool legacy = legacyFlights.Count == 1;
                // rejestr zapłaconych (pielgrzymki) per gracz
                string got = MagiaOdynGrantRules.AddGot(MagiaOdynGrantRules.AddGot("4", 5, 8), 6, 8);
                // AddGot builds a list from "4" by adding 5 and then 6, both with 8 as the third
                // argument. A lone "5" must also match 5, while "4,6" must not.
                bool gotHas = MagiaOdynGrantRules.AlreadyGotList(got, 5) && MagiaOdynGrantRules.AlreadyGotList("5", 5)
                        && !MagiaOdynGrantRules.AlreadyGotList("4,6", 5);
                // tłumienie dublowania: ten sam lot dodany drugi raz
                string dup = MagiaOdynGrantRules.AddFlight(list, 11L, 5, 3, 1);
                // Adding pid 11 again to a list that already holds it must leave the decoded count
                // at two.
                bool dedup = MagiaOdynGrantRules.DecodeFlights(dup).Count == 2; // drugi 11 odrzucony
                fail += Line(sb, enc1 && two && remove && noMatch && legacy && gotHas && dedup,
                    "Odyn: lista darów w drodze (dwóch graczy naraz), potwierdzenie usuwa tylko swój wpis");
            }
            catch (Exception e) { fail += Line(sb, false, "Odyn grant flights – wyjątek " + e.GetType().Name); }

            try
            {
                // Under the _OLD rule a creator id of 0 was allowed. The current rule refuses an
                // unknown sender who is far away and a stranger inside a foreign ward, but treats
                // creator 0 as a free pillar once the sender is near.
                bool old = MagiaPillarAccessRules.CanUse_OLD(5L, 0L); // OLD był fail-open dla twórcy 0
                // With equal ids, a distance of 3 against a limit of 30 is accepted and 500 is
                // refused. With different ids at distance 3, the last flag decides. 5 and 0 with
                // the third flag false are refused, and 0 and 7 nearby are accepted.
                bool fix = !MagiaPillarAccessRules.CanUse(5L, 0L, false, 0f, 30f, false)   // nieznany/daleko → nie
                        && MagiaPillarAccessRules.CanUse(5L, 5L, true, 3f, 30f, true)     // twórca zawsze
                        && !MagiaPillarAccessRules.CanUse(5L, 7L, true, 3f, 30f, true)     // obcy blisko, strefa ochrony
                        && MagiaPillarAccessRules.CanUse(5L, 7L, true, 3f, 30f, false)     // obcy blisko, bez strefy
                        && !MagiaPillarAccessRules.CanUse(5L, 5L, true, 500f, 30f, false)  // za daleko
                        && MagiaPillarAccessRules.CanUse(0L, 7L, true, 3f, 30f, false);    // brak twórcy = wolny Słup
                fail += Line(sb, old && fix,
                    "Słup: nadawca sprawdzany (znany, blisko, strefa ochrony), twórca kręgu nigdy 0");
            }
            catch (Exception e) { fail += Line(sb, false, "Słup dostęp – wyjątek " + e.GetType().Name); }

            try
            {
                float amt = 120f;
                // With 120 stored, StoreRefund_OLD called for both flag values must add up to more
                // than 121.
                float oldSum = MagiaPillarAccessRules.StoreRefund_OLD(true, amt) + MagiaPillarAccessRules.StoreRefund_OLD(false, amt);
                // The flagged call gets the amount and the unflagged one gets 0, so their sum must
                // be 120 within 0.01. The next line also requires the unflagged call to return 0
                // when given 120.
                float fix = MagiaPillarAccessRules.StoreRefund(true, amt)      // z numerem = prawda
                        + MagiaPillarAccessRules.StoreRefund(false, 0f);       // bez numeru = pusty słup
                bool notStored = MagiaPillarAccessRules.StoreRefund(false, amt) == 0f;
                fail += Line(sb, oldSum > amt + 1f && Mathf.Abs(fix - amt) < 0.01f && notStored,
                    "Słup: zwrot magazynu liczy właściciel z numerem operacji – bez dublowania eitru");
            }
            catch (Exception e) { fail += Line(sb, false, "Słup zwrot magazynu – wyjątek " + e.GetType().Name); }

            try
            {
                float cur = 50f, max = 20f;
                float oldKept = 0f;
                // PourExcess(50, 20) must return 30, the part above the limit. A limit of 80 above
                // the current amount, 0 with nothing held, and a NaN limit must all come out as 0,
                // the NaN case within 0.01.
                float returned = MagiaPillarAccessRules.PourExcess(cur, max);
                bool fix = oldKept == 0f && Mathf.Abs(returned - 30f) < 0.01f
                        && MagiaPillarAccessRules.PourExcess(cur, 80f) == 0f           // mieści się – nic do oddania
                        && MagiaPillarAccessRules.PourExcess(0f, 0f) == 0f             // bez limitu – nic do oddania
                        && Mathf.Abs(MagiaPillarAccessRules.PourExcess(cur, float.NaN)) < 0.01f; // śmieć liczbowy licz bezpiecznie
                fail += Line(sb, fix, "Słup: wlew – właściciel odsyła, ile przyjął, nadmiar wraca");
            }
            catch (Exception e) { fail += Line(sb, false, "Słup wlew – wyjątek " + e.GetType().Name); }

            try
            {
                float pool = 999f;
                // pool is a constant 999, so oldStuck depends only on ReturnAllowed(999, 0) being
                // 0.
                bool oldStuck = pool > 0f && MagiaPillarAccessRules.ReturnAllowed(999f, 0f) == 0f;
                // Both cases expect the smaller argument back: 10 from 10 and 25, and 25 from 40
                // and 25.
                bool fix = MagiaPillarAccessRules.ReturnAllowed(10f, 25f) == 10f   // zapłacił 10 → 10 wraca
                        && MagiaPillarAccessRules.ReturnAllowed(40f, 25f) == 25f; // przydzielono 25 → max 25 wraca
                fail += Line(sb, oldStuck && fix, "Słup: zwrot kredytu do puli ograniczony do przydzielonego");
            }
            catch (Exception e) { fail += Line(sb, false, "Słup zwrot kredytu – wyjątek " + e.GetType().Name); }

            try
            {
                float km = 2000f;
                // Cost is the number of calls needed to cover 2000 units at each step. The _OLD
                // steps use indices 0 to 2 and the new ones use widths 34, 16 and 7. The new total
                // must stay under 75% of the old one and the thinnest step must be at most 2; a
                // step of 2 alone costs 1000 calls.
                float oldCost = km / MagiaRuneDraw.DotStep_OLD(0) + km / MagiaRuneDraw.DotStep_OLD(1) + km / MagiaRuneDraw.DotStep_OLD(2);
                float newCost = km / MagiaRuneDraw.DotStep(34f) + km / MagiaRuneDraw.DotStep(16f) + km / MagiaRuneDraw.DotStep(7f);
                bool cheap = newCost < oldCost * 0.75f
                          && MagiaRuneDraw.DotStep(7f) <= 2f;
                fail += Line(sb, cheap, "Rysowanie run: krok kropek wg grubości (" + Mathf.RoundToInt(oldCost) + " → " + Mathf.RoundToInt(newCost) + " wywołań)");
            }
            catch (Exception e) { fail += Line(sb, false, "Rysowanie – wyjątek " + e.GetType().Name); }

            try
            {
                // Fresh only when flagged and within the window: 100 to 103 is 3 s inside 5 s, 100
                // to 106 is 6 s and too old, and an unflagged entry is stale even after 1 s.
                bool cacheRuleOk = MagiaMyCircles.CacheFresh(true, 100f, 103f, 5f)
                                && !MagiaMyCircles.CacheFresh(true, 100f, 106f, 5f)
                                && !MagiaMyCircles.CacheFresh(false, 100f, 101f, 5f);
                fail += Line(sb, cacheRuleOk, "Moje kręgi: wynik skanu świata z pamięci (do " + 5f.ToString() + " s)");
            }
            catch (Exception e) { fail += Line(sb, false, "Moje kręgi cache – wyjątek " + e.GetType().Name); }

            try
            {
                string logMsg, mapMsg;
                // Each rules class checks itself and fills a message. Both messages are appended
                // only when either self-test fails.
                bool okLog = MagiaLogGuardRules.SelfTest(out logMsg);
                bool okMap = MagiaMapPerfRules.SelfTest(out mapMsg);
                fail += Line(sb, okLog && okMap, "MagiaLogGuardRules/MagiaMapPerfRules testują prawdziwe funkcje" + (okLog && okMap ? "" : " – " + logMsg + " / " + mapMsg));
            }
            catch (Exception e) { fail += Line(sb, false, "LogGuard/MapPerf – wyjątek " + e.GetType().Name); }
            // The number of FAIL lines written, 0 when every group passed.
            return fail;
        }
    }

}
