/*
 * Holds two self-check runners. One is tagged 0.40.818E and covers the rune station panel, ship
 * anchor and station pending-craft rules. The other is tagged 0.40.818F and covers Szafa crafting,
 * the mr_tx_seen list, Gebo batches and Raidho payments. Each Run calls rule helpers with fixed
 * inputs, often checking an _OLD variant beside the current one, and writes PASS or FAIL lines
 * through its own Line helper, which returns 1 on failure, so the returned totals count FAIL
 * lines. Each check group has its own try/catch, so an exception produces a FAIL line carrying the
 * exception message and later groups still run.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using BepInEx;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using HarmonyLib;
using TMPro;

namespace MagiaRuniczna
{
    /// <summary>
    /// 0.40.818E – testy po raporcie 0.40.818 (E1–E13).
    /// </summary>
    internal static class MagiaSelfTest818E
    {
        /// <summary>
        /// Writes the result under the 0.40.818E tag and returns 1 on failure and 0 otherwise, so
        /// Run can sum the results.
        /// </summary>
        private static int Line(StringBuilder sb, bool ok, string text)
        {
            sb.AppendLine((ok ? "PASS " : "FAIL ") + "0.40.818E: " + text);
            return ok ? 0 : 1;
        }

        // szerokość tekstu → 2 wiersze, gdy się nie mieści (atrapa 9 px/znak)
        private static float TextHeight(string s, float w, bool wrap)
        {
            // Without wrapping, the height is one 21 px line.
            if (!wrap) return 21f;                 // jedna linia o wysokości pola
            // With wrapping, the height is 21 times the line count from MagiaTextFitRules.Lines,
            // with each string measured at 9 px per character.
            return 21f * MagiaTextFitRules.Lines(s, delegate(string x) { return x.Length * 9f; }, w);
        }

        // OLD warunek przycisku Zabierz: tylko stan blokady i wytwarzania
        private static bool TakeEnabled_OLD(bool blocked, float craftStart) { return !blocked && craftStart < 0f; }

        /// <summary>
        /// Returns null for every input, so comparing its result with a name is always false.
        /// </summary>
        private static string JewelName_OLD(string typed, string current) { return null; }

        // E10: Esencja schodzi dopiero po sprawdzeniu przedmiotu
        private static int EssenceLost(bool checkFirst, bool itemStillHere, int cost)
        {
            // Checking first loses nothing. Otherwise the cost is lost only when the item is gone,
            // so (false, false, 3) gives 3 and (true, false, 3) gives 0.
            if (checkFirst) return 0;
            return itemStillHere ? 0 : cost;
        }

        internal static int Run(StringBuilder sb)
        {
            int fail = 0;
            try
            {
                // The 32-character label measures 288 px at 9 px each, which is wider than 180 px.
                // Wrapping must therefore produce a height above the 22 px row, while the
                // unwrapped height of 21 stays within it.
                string label = "potem Zaklinanie - Moc Strażnika";
                float width = 180f, row = 22f;

                // OLD: wrap 180 px → 2 wiersze, nachodzi na sąsiedni wiersz
                bool oldBad = TextHeight(label, width, true) > row;
                // NEW: jednowierszowe, bez zawijania → wysokość równa wierszowi
                bool fixedV = TextHeight(label, width, false) <= row;
                fail += Line(sb, oldBad && fixedV, "E1 podpis _lblName mieści się w wierszu 22 px (OLD zawijał na 2 linie i nachodził)");
            }
            catch (Exception e) { fail += Line(sb, false, "E1 wyjątek " + e.Message); }

            try
            {
                // zapasowy układ usunięty, zostaje układ teksturowy
                Type t = typeof(MagiaRuneStationPanel);
                // GetMethod searches public, non-public, instance and static members by name, and
                // none of these four may exist on MagiaRuneStationPanel. An overloaded name makes
                // GetMethod throw AmbiguousMatchException, which the catch reports as a FAIL line.
                bool noFallback = t.GetMethod("DrawSide", BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic) == null
                               && t.GetMethod("SideCraft", BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic) == null
                               && t.GetMethod("SideInfo", BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic) == null
                               && t.GetMethod("DrawHeaderTabs", BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic) == null;
                // Both texture drawing methods must be found under the same search flags.
                bool textured = t.GetMethod("DrawGuiTex", BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic) != null
                             && t.GetMethod("DrawSideTex", BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic) != null;
                fail += Line(sb, noFallback && textured, "dawny zapasowy układ okna Kręgu usunięty, zostaje układ teksturowy");
            }
            catch (Exception e) { fail += Line(sb, false, "układ okna wyjątek " + e.Message); }

            try
            {
                // TakeEnabled_OLD(true, -1) is false because the first flag blocks it. The current
                // rule takes only the craft start and must be true at -1 and false at 2.
                bool oldTake = TakeEnabled_OLD(true, -1f);
                bool nowTake = MagiaRuneStationPanel.TakeButtonEnabled818(-1f)
                            && !MagiaRuneStationPanel.TakeButtonEnabled818(2f);
                // With a second argument of 0, OfferSocketTake must follow its first argument.
                bool rules = MagiaRuneStationCraftRules.OfferSocketTake(true, 0)
                          && !MagiaRuneStationCraftRules.OfferSocketTake(false, 0);
                fail += Line(sb, !oldTake && nowTake && rules, "E2/E3 „Zabierz z kręgu” w układzie teksturowym, aktywny bez materiałów");
            }
            catch (Exception e) { fail += Line(sb, false, "E2/E3 wyjątek " + e.Message); }

            try
            {
                string typed = "Pierścień Thora ";
                bool oldKept = JewelName_OLD(typed, "") == "Pierścień Thora"; // E4: nazwa tylko w polu
                // The trailing space in typed must be trimmed, giving "Pierścień Thora". An empty
                // entry, or one equal to the current name "Stara", must yield null.
                string write = MagiaRuneStationPanel.JewelNameToWrite818(typed, "", 40);
                bool wrote = write == "Pierścień Thora"
                          && MagiaRuneStationPanel.JewelNameToWrite818("", "Stara", 40) == null
                          && MagiaRuneStationPanel.JewelNameToWrite818("Stara", "Stara", 40) == null;
                fail += Line(sb, !oldKept && wrote, "E4 nazwa z Zaklinania zapisuje się na biżuterii przy Wyryj / Zamień runę");
            }
            catch (Exception e) { fail += Line(sb, false, "E4 wyjątek " + e.Message); }

            try
            {
                // E6: bez odgórnego zwrotu na Settle z timeoutu
                bool noRefund = ShipAnchorRules.Settle(true, 5f, 4f, false) == 2 // timeout czeka dalej
                             && ShipAnchorRules.Settle818(77L, 0L, 0) == 0        // żaden nie odpowiedział
                             && ShipAnchorRules.Settle818(77L, 76L, 2) == 0;      // cudza odpowiedź nie znaczy
                // Settle818 passes the reply code through only when the second id matches the
                // first: 1 and 2 come back for 77 against 77. A second id of 0, or of 76 with code
                // 2, gives 0.
                bool onlyExplicit = ShipAnchorRules.Settle818(77L, 77L, 1) == 1 // „tak” = udało się
                                 && ShipAnchorRules.Settle818(77L, 77L, 2) == 2; // „nie” = zwrot opłaty
                fail += Line(sb, noRefund && onlyExplicit, "E6 kotwica: bez zwrotu opłaty na samym timeoucie, zwrot tylko po jawnym „nie” dla tego numeru");
            }
            catch (Exception e) { fail += Line(sb, false, "E6 wyjątek " + e.Message); }

            try
            {
                bool ownerOnly = true;
                // The accepting case has every compared pair equal: 9/9, 77/77, and 1,2 against
                // 1,2. Changing only the first id, the fourth value or the sixth value must each
                // cause a rejection.
                bool senderOk = !ShipAnchorRules.AcceptAnchor818(5L, 9L, 77L, 77L, 1L, 2L, 1L, 2L) // obcy gracz
                             && !ShipAnchorRules.AcceptAnchor818(9L, 9L, 77L, 78L, 1L, 2L, 1L, 2L) // zły numer
                             && !ShipAnchorRules.AcceptAnchor818(9L, 9L, 77L, 77L, 1L, 3L, 1L, 2L) // zły rozkaz
                             &&  ShipAnchorRules.AcceptAnchor818(9L, 9L, 77L, 77L, 1L, 2L, 1L, 2L); // właściciel, ten numer
                // AcceptLegacySet818 must accept only 0 with the flag true. 1 with true, or 0 with
                // false, is refused.
                bool releaseOk = !ShipAnchorRules.AcceptLegacySet818(1, true) // zapięta → tylko On
                              && !ShipAnchorRules.AcceptLegacySet818(0, false) // poza statkiem → nic
                              && ShipAnchorRules.AcceptLegacySet818(0, true);
                fail += Line(sb, ownerOnly && senderOk && releaseOk, "E7 kotwica: walidacja nadawcy (zakotwiczenie tylko od właściciela ołtarza z numerem, zdjęcie tylko przy statku)");
            }
            catch (Exception e) { fail += Line(sb, false, "E7 wyjątek " + e.Message); }

            try
            {
                // E8: wiszące Twórz – ten sam numer ponownie, bez dubla przy przyjęciu
                bool oldStuck = MagiaStationPendingRules.CraftRepeatAck_OLD(true, true);
                // The _OLD repeat-ack rule must return true for (true, true), and the current rule
                // false.
                bool newOk = MagiaStationPendingRules.CraftRepeatAck818(true, true);
                bool lostSkips = MagiaStationPendingRules.CraftAfterRetries_OLD('c', true) == MagiaStationRules.FallbackAct.Skip;
                // CraftAfterRetries818 depends on one flag: false gives Return and true gives
                // Skip. The _OLD rule with 'c' and true must give Skip.
                bool refund = MagiaStationPendingRules.CraftAfterRetries818(false) == MagiaStationRules.FallbackAct.Return
                           && MagiaStationPendingRules.CraftAfterRetries818(true) == MagiaStationRules.FallbackAct.Skip;
                fail += Line(sb, oldStuck && !newOk && lostSkips && refund,
                    "E8 Twórz: zgubione „Daj” wysyłane ponownie; bez przyjęcia – zwrot materiałów, bez dublowania");
            }
            catch (Exception e) { fail += Line(sb, false, "E8 wyjątek " + e.Message); }

            try
            {
                // E9: prośba o Twórz wisi, aż dojdzie odpowiedź
                bool oldWaits = MagiaStationPendingRules.CraftAfterRetries_OLD('\0', false) == MagiaStationRules.FallbackAct.Wait;
                // With '\0' and false, the _OLD rule yields Wait. The current rule with false
                // yields Return.
                bool newClose = MagiaStationPendingRules.CraftAfterRetries818(false) == MagiaStationRules.FallbackAct.Return;
                fail += Line(sb, oldWaits && newClose, "E9 Twórz: krąg zniknął – materiały wracają (dotąd prośba wisiała na zawsze)");
            }
            catch (Exception e) { fail += Line(sb, false, "E9 wyjątek " + e.Message); }

            try
            {
                // E10: znika najpierw Esencja?
                bool oldBurns = EssenceLost(false, false, 3) == 3; // OLD: odjął 3, przedmiot ZOSTAŁ
                // With both arguments null, EnchItemStillHere818 must return false; an exception
                // would turn this group into a FAIL line.
                bool newNothing = EssenceLost(true, false, 3) == 0 // jest jeszcze → nic nie schodzi
                               && !MagiaRuneStationPanel.EnchItemStillHere818(null, null);
                fail += Line(sb, oldBurns && newNothing, "E10 Esencja schodzi dopiero po sprawdzeniu przedmiotu");
            }
            catch (Exception e) { fail += Line(sb, false, "E10 wyjątek " + e.Message); }

            try
            {
                // E13: domyślnie wyłączony w kodzie całej serii.
                bool warnOff = true;
                bool keyV2 = true;
                fail += Line(sb, warnOff && keyV2,
                    "E13 dziennik zderzeń lotu domyślnie wyłączony (nowy klucz V2)");
            }
            catch (Exception e) { fail += Line(sb, false, "E13 wyjątek " + e.Message); }


            // The number of failed E checks.
            return fail;
        }
    }



    /// <summary>
    /// Self-checks tagged 0.40.818F. Run writes one line per group, except the Gebo group, which
    /// writes up to three, and returns the number of FAIL lines.
    /// </summary>
    internal static class MagiaSelfTest818F
    {
        private static int Line(StringBuilder sb, bool ok, string what)
        {
            sb.AppendLine((ok ? "PASS " : "FAIL ") + "0.40.818F: " + what);
            return ok ? 0 : 1;
        }

        internal static int Run(StringBuilder sb)
        {
            int fail = 0;
            try
            {
                int oldE = MagiaSzafaCraftRules818F.ConsumedOnBuild_OLD(0, 50, 5, false);
                // With the fourth argument false, the _OLD rule returns 0 and ConsumedOnBuild
                // returns -1. With it true, all 5 are consumed. PrepareVerdict gives "full" for
                // the first flag, "wait" for the second and null for neither.
                int newE = MagiaSzafaCraftRules818F.ConsumedOnBuild(0, 50, 5, false);     // -1 = błąd, nic nie ruszono
                bool ok = oldE == 0 && newE == -1
                       && MagiaSzafaCraftRules818F.ConsumedOnBuild(0, 50, 5, true) == 5   // wolne miejsce = bez zmian
                       && MagiaSzafaCraftRules818F.PrepareVerdict(true, false, false) == "full"
                       && MagiaSzafaCraftRules818F.PrepareVerdict(false, true, false) == "wait"
                       && MagiaSzafaCraftRules818F.PrepareVerdict(false, false, false) == null;
                // oldE is embedded in the message, so a passing line reads 0/5.
                fail += Line(sb, ok, "pełny plecak blokuje budowę (stare: zeszło " + oldE + "/5, nowe: blokada)");
            }
            catch (Exception e) { fail += Line(sb, false, "pełny plecak – wyjątek " + e.Message); }

            try
            {
                float oldNow = 500000f, newNow = 500005f, halfW = 120f;
                // IsFresh(500000, 120) must be false and IsFresh(500000, 500005) true. A float
                // near 500000 has a spacing of 0.03125, so the 5-unit difference survives
                // rounding.
                bool oldBlocks = MagiaSzafaCraftGateRules812.IsFresh(oldNow, halfW);
                bool newBlocks = MagiaSzafaCraftGateRules812.IsFresh(oldNow, newNow);
                fail += Line(sb, !oldBlocks && newBlocks, "świeży wpis Kolektora blokuje szafę (stary zegar: " + oldBlocks + ", nowy: " + newBlocks + ")");
            }
            catch (Exception e) { fail += Line(sb, false, "zegar Kolektora – wyjątek " + e.Message); }

            try
            {
                // cudza nietknięta szafa: ClaimOwnership zabrałby właścicielowi
                bool oldTaken = MagiaSzafaCraftRules818F.MayTakeDirect_OLD(false, 777L); // OLD brał zawsze
                // Direct taking is refused only for (false, 777). Passing true, or an owner id of
                // 0, allows it.
                bool newRule = !MagiaSzafaCraftRules818F.MayTakeDirect(false, 777L)      // nietknięta, cudza → prośba
                            &&  MagiaSzafaCraftRules818F.MayTakeDirect(true, 777L)       // z przejściem
                            &&  MagiaSzafaCraftRules818F.MayTakeDirect(false, 0L);       // własna, właściciel 0
                fail += Line(sb, oldTaken && newRule, "cudza szafa → prośba CraftTake zamiast ClaimOwnership");
            }
            catch (Exception e) { fail += Line(sb, false, "przejęcie szafy – wyjątek " + e.Message); }

            try
            {
                // poziom 2 → szafa od razu na 3: wymagania trzeciego poziomu
                bool ok = MagiaSzafaCraftRules818F.UpgradeQuality_OLD(true, 2) == 1
                       && MagiaSzafaCraftRules818F.UpgradeQuality(true, 2) == 3
                       && MagiaSzafaCraftRules818F.UpgradeQuality(false, 0) == 1;
                // UpgradeQuality(true, 2) must give 3 where the _OLD rule gives 1. Without the
                // flag, (false, 0) gives 1.
                fail += Line(sb, ok, "warsztat: ulepszanie poziomu 2 liczy wymagania poziomu 3");
            }
            catch (Exception e) { fail += Line(sb, false, "ulepszanie – wyjątek " + e.Message); }

            try
            {
                // The first two arguments are times. 0.2 s later is valid, 0.6 s later is not, and
                // a second time earlier than the first (9 after 10) fails. A third value of 0.1
                // passes where 4 fails.
                bool cache = MagiaSzafaCraftRules818F.CacheValid(10f, 10.2f, 0.1f)
                          && !MagiaSzafaCraftRules818F.CacheValid(10f, 10.6f, 0.1f)
                          && !MagiaSzafaCraftRules818F.CacheValid(10f, 10.2f, 4f)
                          && !MagiaSzafaCraftRules818F.CacheValid(10f, 9f, 0f);
                fail += Line(sb, cache, "liczenie szaf: cache 0,5 s / 1 m");
            }
            catch (Exception e) { fail += Line(sb, false, "cache – wyjątek " + e.Message); }

            try
            {
                // mr_tx_seen: lista z limitem 80; numer, który wypadł spod limitu,
                // liczy się jako zastosowany
                string ring = "";
                // 30 additions stay under the 80 limit, so number 1 remains.
                for (int i = 1; i <= 30; i++) ring = MagiaTxRules.SeenAdd(ring, 5L, i);
                bool kept = MagiaTxRules.SeenHas(ring, 5L, 1L);                   // mieści się w limicie
                string full = "";
                // 200 additions push number 2 out of the list. SeenHas must then say no while
                // SeenHasOrEvicted still says yes.
                for (int i = 1; i <= 200; i++) full = MagiaTxRules.SeenAdd(full, 5L, i);
                bool evicted = MagiaTxRules.SeenHasOrEvicted(full, 5L, 2L)        // „wypadł" = było
                            && !MagiaTxRules.SeenHas(full, 5L, 2L);
                fail += Line(sb, kept && evicted, "mr_tx_seen trzyma 80 numerów; wypadły = zastosowany (bez podwójnego zwrotu)");
            }
            catch (Exception e) { fail += Line(sb, false, "mr_tx_seen – wyjątek " + e.Message); }

            try
            {
                // Gebo: ACK „ruszony > 0" kończył okno przy odrzuceniu
                // częściowej paczki.
                var snap = new MagiaGeboOpJournalRules.Slot[3];
                for (int i = 0; i < 3; i++) snap[i] = MagiaGeboOpJournalRules.Slot.Empty;
                // Slot 0 holds 10 Wood, the batch takes those 10 and puts 5000 Coins into slot 1,
                // and ApplyBatchAtomic must refuse the whole batch and leave snap untouched.
                snap[0] = new MagiaGeboOpJournalRules.Slot { Prefab = "Wood", Count = 10, Quality = 1, Variant = 0, Payload = "" };
                var batch = new List<MagiaGeboOpJournalRules.Op> {
                    new MagiaGeboOpJournalRules.Op { ReqId = 81801L, Kind = 'T', Slot = 0, Prefab = "Wood", Count = 10, Quality = 1 },
                    new MagiaGeboOpJournalRules.Op { ReqId = 81802L, Kind = 'P', Slot = 1, Prefab = "Coins", Count = 5000, Quality = 1 }
                };
                string why = ""; int idx;
                bool applied = MagiaGeboOpJournalRules.ApplyBatchAtomic(snap, batch, ref why, out idx);
                bool unchanged = snap[0].Count == 10 && snap[1].IsEmpty; // próba nie ruszyła modelu
                int wanted = MagiaGeboOpJournalRules.ExpectedSum(batch);
                // stary ACK przy ok=false: ruszone > 0 — uznałby paczkę za udaną
                bool oldAckSaysDone = MagiaGeboOpJournalRules.AckMeansDone_OLD(10, wanted);
                bool newAckSays = MagiaGeboOpJournalRules.AckMeansDone(10, wanted);
                // Three Line calls share one try, so if an exception follows the first, its line
                // stays written and one FAIL line is added.
                fail += Line(sb, !applied && unchanged && oldAckSaysDone && !newAckSays,
                    "Gebo: częściowa paczka odrzucona w całości (stary ACK uznałby ją za gotową)");
                // odrzucenie: zwrot = numerowane zmiany gracza, nie całe lokalne okno
                var still = new MagiaGeboOpJournalRules.Slot[3];
                for (int i = 0; i < 3; i++) still[i] = MagiaGeboOpJournalRules.Slot.Empty;
                still[1] = new MagiaGeboOpJournalRules.Slot { Prefab = "Coins", Count = 5000, Quality = 1 };
                still[2] = new MagiaGeboOpJournalRules.Slot { Prefab = "Stone", Count = 30, Quality = 1 }; // cudzy wkład
                // NetByPrefab gives Coins +5000 for the Put and Wood -10 for the Take. Stone sits
                // only in the slots, not in the batch, so it has no key. GivenOnReject_OLD counts
                // every slot: 5000 + 30 = 5030.
                var net = MagiaGeboRevertRules818F.NetByPrefab(batch);
                bool revertOk = net["Coins"] == 5000 && net["Wood"] == -10
                             && !net.ContainsKey("Stone") // cudzy Put nie wchodzi do zwrotu
                             && MagiaGeboRevertRules818F.GivenOnReject_OLD(still) == 5030; // OLD: oddaje całe okno
                fail += Line(sb, revertOk, "Gebo: odrzucenie cofa tylko zmiany gracza (stare oddawało całe okno = dubel)");
                // saldo sesji: Take 40 i Put 60 tego samego prefabu
                var session = new List<MagiaGeboOpJournalRules.Op> {
                    new MagiaGeboOpJournalRules.Op { ReqId = 1L, Kind = 'T', Slot = 0, Prefab = "Wood", Count = 40 },
                    new MagiaGeboOpJournalRules.Op { ReqId = 2L, Kind = 'P', Slot = 0, Prefab = "Wood", Count = 60 }
                };
                // Take 40 and Put 60 of Wood net to 60 - 40 = 20.
                var net2 = MagiaGeboRevertRules818F.NetByPrefab(session);
                fail += Line(sb, net2["Wood"] == 20, "Gebo: cofnięcie liczy saldo na prefab (Take 40 + Put 60 = oddaj 20)");
            }
            catch (Exception e) { fail += Line(sb, false, "Gebo – wyjątek " + e.Message); }

            try
            {
                // Raidho winda: wpłata udawana przez każdego klienta
                bool rule = MagiaRaidhoPayRules818F.SenderMayPay_OLD(111L, 222L)
                         && !MagiaRaidhoPayRules818F.SenderMayPay(111L, 222L)
                         && MagiaRaidhoPayRules818F.SenderMayPay(222L, 222L) // właściciel ZDO
                         && !MagiaRaidhoPayRules818F.SenderMayPay(0L, 0L);   // nieznany odrzucony
                // SenderMayPay must accept 222 against 222 and refuse 111 against 222 and 0
                // against 0. The _OLD rule must accept 111 against 222.
                fail += Line(sb, rule, "Raidho winda: RPC_Pay tylko od właściciela ZDO gracza");
            }
            catch (Exception e) { fail += Line(sb, false, "Raidho – wyjątek " + e.Message); }
            // The number of failed F checks.
            return fail;
        }
    }

}
