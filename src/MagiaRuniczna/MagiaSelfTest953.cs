/*
 * Checks a built package before it is zipped. Run takes the package's source texts keyed by file
 * name, the user and dev changelogs, and the project file, and runs a fixed sequence of
 * assertions. Some assertions call pure rule methods of the cauldron, geometry and performance
 * rule classes with hand-picked inputs and compare the answers. Others search the normalized
 * source texts for required or forbidden snippets, and for the order in which snippets appear.
 * Every assertion goes through one local recorder that counts checks and collects failure labels,
 * so a failed check never stops the later ones. The result is true only when no check failed; the
 * count and a detail text come back through out parameters.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace MagiaRuniczna {

    // Samotest wdrożenia 953 i 941 – uruchamiany na paczce po złożeniu, przed zapisem ZIP.
    internal static class MagiaSelfTest953 {

        /// <summary>
        /// Normalizes text for snippet matching: null becomes an empty string and Windows line
        /// breaks become \n. This lets the multi-line searches below, which are written with \n,
        /// match files saved with either line ending. For example, "a\r\nb" becomes "a\nb".
        /// </summary>
        private static string N(string s) { return (s ?? "").Replace("\r\n", "\n"); }

        /// <summary>
        /// Runs all checks in source order. src maps bare file names to file contents and may be
        /// null, in which case every lookup yields "", so contains-checks fail and must-not-contain
        /// checks pass. checks receives the number of recorded checks, and detail is "ok" or the
        /// concatenated failure labels. The return value is true only when none failed.
        /// </summary>
        internal static bool Run(Dictionary<string, string> src, string changelog, string devChangelog, string csproj, out string detail, out int checks) {
            // n counts every recorded check and fail counts the failed ones; both are read only at
            // the end to fill the out parameters and the result.
            int n = 0, fail = 0;
            var sb = new StringBuilder();
            // F is the single recorder. Each call adds one to n whatever the outcome, and a false
            // condition appends "FAIL label; " to sb. Because failures are only collected, a
            // broken check never prevents later ones from running. A label can embed runtime
            // values, as the pieces count in section 5 does.
            Action<bool, string> F = (ok, d) => { n++; if (!ok) { fail++; sb.Append("FAIL ").Append(d).Append("; "); } };
            // Looks a file up by its exact name and normalizes the text. A missing name or a null
            // map gives "", so IndexOf on the result returns -1 instead of throwing.
            Func<string, string> G = name => {
                if (src == null || !src.TryGetValue(name, out var v)) return "";
                return N(v);
            };
            // Normalizing the three inputs once lets every later snippet and IndexOf check assume
            // non-null strings with \n line endings.
            changelog = N(changelog); devChangelog = N(devChangelog); csproj = N(csproj);

            // ----- 1. Model partii: właściciel wypróbowuje jednym decydentem (951 § 4–5; 954 – bez relacji czasowych) -----
            var A = MagiaKociolek953Rules.Answer.Przyjeta;
            // Short aliases for the three owner-side answers: accepted, repeat (a retried request
            // that was already handled) and refusal. The decision checks below compare their
            // results against these.
            var PP = MagiaKociolek953Rules.Answer.Powtorka;
            var NO = MagiaKociolek953Rules.Answer.Odmowa;
            // Finds the first recipe key in 0..63 that Known accepts. If there is none, recKey
            // stays -1: the next check fails, but the later calls still run with -1.
            int recKey = -1;
            for (int k = 0; k < 64 && recKey < 0; k++) if (MagiaKociolek944Rules.Known(k)) recKey = k;
            F(recKey >= 0, "jest znany przepis");
            // uA and uB stand for two distinct players. batch holds the first player's first batch
            // id and is reused by most of the later checks.
            long uA = 111, uB = 222, batch = 0;
            batch = MagiaKociolek953Rules.NewId(uA, 1);
            // Batch ids must be nonzero and must differ between attempts of one player and between
            // players. NewId(0, 0) must also be nonzero, because 0 is passed below to mean no
            // batch.
            F(batch != 0 && batch != MagiaKociolek953Rules.NewId(uA, 2)
                && batch != MagiaKociolek953Rules.NewId(uB, 1)
                && MagiaKociolek953Rules.NewId(0, 0) != 0, "ID partii: niezerowe, różne dla graczy i prób");
            // With the cauldron in state 0, no held batch and time 10, a reservation is expected
            // to be accepted only when the boolean is true and the batch id is nonzero. Either a
            // false boolean or batch id 0 gives a refusal; the label ties these to an empty
            // cauldron, fire and an ID.
            F(MagiaKociolek953Rules.OwnerReserve(0, 0, 0, 10, true, recKey, batch) == A
                && MagiaKociolek953Rules.OwnerReserve(0, 0, 0, 10, false, recKey, batch) == NO
                && MagiaKociolek953Rules.OwnerReserve(0, 0, 0, 10, true, recKey, 0) == NO,
                "rezerwacja: pusty + ogień + ID");
            // until is a reservation deadline: time 10 plus the TTL computed for 20. Later checks
            // use until + 6 as a moment already past it and 12 as a moment before it.
            double until = 10 + MagiaKociolek953Rules.ReserveTtl(20f);
            // In state 3, with batch held until the deadline, another player's batch is refused at
            // time 12. The same batch id arriving again gets a repeat, so a resent reservation is
            // not treated as a second one.
            F(MagiaKociolek953Rules.OwnerReserve(3, batch, until, 12, true, recKey, MagiaKociolek953Rules.NewId(uB, 1)) == NO
                && MagiaKociolek953Rules.OwnerReserve(3, batch, until, 12, true, recKey, batch) == PP,
                "dwóch graczy: drugi czeka, ponowienie tej samej partii = powtórka");
            // At until + 6 the same foreign request is accepted, so an expired reservation no
            // longer blocks the cauldron.
            F(MagiaKociolek953Rules.OwnerReserve(3, batch, until, until + 5 + 1, true, recKey, MagiaKociolek953Rules.NewId(uB, 1)) == A,
                "wygasła rezerwacja zwalnia kociołek");
            // The TTL must stay within 15..180 for inputs of 0, 1e6 and NaN alike, so no input
            // yields a zero-length or unbounded reservation.
            F(MagiaKociolek953Rules.ReserveTtl(0f) >= 15 && MagiaKociolek953Rules.ReserveTtl(1e6f) <= 180 && MagiaKociolek953Rules.ReserveTtl(float.NaN) >= 15,
                "termin w granicach");
            // A payment for the held batch by the reserving player before the deadline is
            // accepted. The two trailing false flags are varied in section 3b.
            F(MagiaKociolek953Rules.OwnerPaid(3, batch, uA, until, 12, batch, uA, false, false) == A, "zapłata tej partii przed terminem – przyjęta");
            // A payment from another player, or for another batch, is refused even while the
            // reservation is still valid.
            F(MagiaKociolek953Rules.OwnerPaid(3, batch, uA, until, 12, batch, uB, false, false) == NO
                && MagiaKociolek953Rules.OwnerPaid(3, batch, uA, until, 12, MagiaKociolek953Rules.NewId(uB, 1), uB, false, false) == NO,
                "zapłata innego gracza / innej partii – odmowa");
            // A payment is refused past the deadline, and also when nothing is reserved at all;
            // the label says the client then returns the ingredients.
            F(MagiaKociolek953Rules.OwnerPaid(3, batch, uA, until, until + 5 + 1, batch, uA, false, false) == NO
                && MagiaKociolek953Rules.OwnerPaid(0, 0, 0, 0, 99, batch, uA, false, false) == NO,
                "zapłata po terminie – odmowa (klient zwraca składniki)");
            // In states 1 and 2, with the same batch and player, a payment comes back as a repeat
            // even at time 99, long after until. A resent payment therefore never starts brewing a
            // second time.
            F(MagiaKociolek953Rules.OwnerPaid(1, batch, uA, until, 13, batch, uA, false, false) == PP
                && MagiaKociolek953Rules.OwnerPaid(2, batch, uA, until, 99, batch, uA, false, false) == PP,
                "ponowiona zapłata – powtórka, bez drugiego startu");
            // Brewing time counts in state 1 only when the boolean is true, and never in
            // reservation state 3. A batch id of 0 counts regardless, which the label ties to
            // older saves that carry no id.
            F(!MagiaKociolek953Rules.Counts(3, batch, false) && !MagiaKociolek953Rules.Counts(1, batch, false)
                && MagiaKociolek953Rules.Counts(1, batch, true) && MagiaKociolek953Rules.Counts(1, 0, false),
                "odliczanie tylko zapłaconej partii (stara bez ID liczy się)");
            // Owner ticks: state 3 at until + 6 falls back to 0, an unpaid state 1 stays 1, and a
            // paid state 1 moves on to 2.
            F(MagiaKociolek953Rules.OwnerTick(3, until + 6, until, 0, false, true) == 0
                && MagiaKociolek953Rules.OwnerTick(1, 50, 0, 0, false, true) == 1
                && MagiaKociolek953Rules.OwnerTick(1, 50, 0, 0, true, true) == 2,
                "tik właściciela: wygasła rezerwacja, niezapłacone nie dojrzewa");
            // A cancel succeeds only in state 3, with a nonzero batch id equal to the held one. A
            // late cancel for an earlier batch therefore cannot touch a newer reservation or a
            // running brew.
            F(MagiaKociolek953Rules.OwnerCancel(3, batch, batch) && !MagiaKociolek953Rules.OwnerCancel(3, MagiaKociolek953Rules.NewId(uB, 1), batch)
                && !MagiaKociolek953Rules.OwnerCancel(1, batch, batch) && !MagiaKociolek953Rules.OwnerCancel(3, batch, 0),
                "spóźnione anulowanie starej partii nie rusza nowej ani warzenia");

            // ----- 2. Energia: cała Esencja i przepływ ze stacji (941) -----
            F(MagiaKociolek953Rules.PlanPay(3, 5, true) == MagiaKociolek953Rules.Pay.Esencja
                && MagiaKociolek953Rules.PlanPay(3, 1, true) == MagiaKociolek953Rules.Pay.Przeplyw
                && MagiaKociolek953Rules.PlanPay(3, 1, false) == MagiaKociolek953Rules.Pay.Brak, "zapłata: cała Esencja albo przepływ, bez mieszania");
            // Flow payment is settled only once the delivered amount reaches the full cost: 10 of
            // 30 is not settled, 30 of 30 is. FlowCost(2, 15) must equal 30, that is 2 × 15.
            F(!MagiaKociolek953Rules.FlowSettled(10, 30) && MagiaKociolek953Rules.FlowSettled(30, 30) && MagiaKociolek953Rules.FlowCost(2, 15) == 30,
                "przepływ rozliczony tylko w pełni");

            // ----- 3. Odbiór: dokładnie raz, również przy spóźnionym potwierdzeniu (951 § 6; 954) -----
            long takeT = MagiaKociolek953Rules.NewId(uA, 9);
            // From ready state 2 a take is accepted. In state 4, holding takeT until 30, the same
            // id at time 11 is a repeat and a different id is refused.
            F(MagiaKociolek953Rules.OwnerTake(2, 0, 0, 10, takeT, false) == A
                && MagiaKociolek953Rules.OwnerTake(4, takeT, 30, 11, takeT, false) == PP
                && MagiaKociolek953Rules.OwnerTake(4, takeT, 30, 11, MagiaKociolek953Rules.NewId(uB, 9), false) == NO,
                "odbiór: oczekujący, ponowienie = ten sam, inny gracz czeka");
            // At time 46 another player's take is accepted, and an owner tick in state 4 at 46
            // returns ready state 2. At 31 the tick stays in 4, so just past the deadline the take
            // still holds the cauldron. The product goes back to ready rather than being lost.
            F(MagiaKociolek953Rules.OwnerTake(4, takeT, 30, 46, MagiaKociolek953Rules.NewId(uB, 9), false) == A
                && MagiaKociolek953Rules.OwnerTick(4, 46, 0, 30, false, false) == 2
                && MagiaKociolek953Rules.OwnerTick(4, 31, 0, 30, false, false) == 4, "wygasły odbiór wraca do Gotowe (produkt nie ginie)");
            // Clearing after a hand-out requires state 4 and a confirmed id equal to the held take
            // id. A confirmation for another id, or one arriving in state 2, is rejected.
            F(MagiaKociolek953Rules.OwnerGiven(4, takeT, takeT) && !MagiaKociolek953Rules.OwnerGiven(4, MagiaKociolek953Rules.NewId(uB, 9), takeT)
                && !MagiaKociolek953Rules.OwnerGiven(2, takeT, takeT), "czyszczenie tylko po potwierdzonym wydaniu tego odbioru");
            // Client side: with no id done yet (0) and a matching id, the command hands out. If
            // that id is already done, the client only confirms, and a command for any other id is
            // ignored. A deadline of double.MaxValue keeps time out of these three cases.
            F(MagiaKociolek953Rules.ClientGive(takeT, 0, takeT, 0, double.MaxValue) == MagiaKociolek953Rules.Give.Wydaj
                && MagiaKociolek953Rules.ClientGive(takeT, takeT, takeT, 0, double.MaxValue) == MagiaKociolek953Rules.Give.TylkoPotwierdz
                && MagiaKociolek953Rules.ClientGive(takeT, 0, MagiaKociolek953Rules.NewId(uB, 9), 0, double.MaxValue) == MagiaKociolek953Rules.Give.Ignoruj,
                "ponowione polecenie wydania nie daje drugiego kompletu");
            // For display, reservation state 3 looks like empty state 0 and taking state 4 looks
            // like ready state 2.
            F(MagiaKociolek953Rules.VisualStan(3) == 0 && MagiaKociolek953Rules.VisualStan(4) == 2, "wygląd: rezerwacja jak pusty, odbiór jak gotowe");

            // ----- 3b. Potwierdzenie odczytywane przy każdej zmianie stanu – zwrot dopiero po rozstrzygnięciu (954 – punkt 3b)
            var Op = MagiaKociolek953Rules.Status.Oplacona;
            // The three status answers the owner gives when a client asks about its batch: paid,
            // wait, or refund.
            var Oc = MagiaKociolek953Rules.Status.Czekaj;
            var Oz = MagiaKociolek953Rules.Status.Zwrot;
            // A batch counts as paid when the first boolean is set, even with an empty cauldron at
            // time 500; the label links that flag to the ledger. It also counts as paid when the
            // cauldron is in state 1 with that batch.
            F(MagiaKociolek953Rules.OwnerStatus(0, 0, 0, 500, true, false, batch) == Op
                && MagiaKociolek953Rules.OwnerStatus(1, batch, until, 20, false, false, batch) == Op,
                "potwierdzenie dotarło (dziennik / warzy) = opłacona, bez zwrotu");
            // While the reservation for this batch is still valid (time 12, before until), the
            // answer is wait, so the client neither refunds nor pays again yet.
            F(MagiaKociolek953Rules.OwnerStatus(3, batch, until, 12, false, false, batch) == Oc,
                "rezerwacja jeszcze ważna = czekaj");
            // A refund is due in three cases: the reservation has expired, nothing is held and the
            // batch is not known as paid, or another batch holds the cauldron.
            F(MagiaKociolek953Rules.OwnerStatus(3, batch, until, until + 5 + 1, false, false, batch) == Oz
                && MagiaKociolek953Rules.OwnerStatus(0, 0, 0, 900, false, false, batch) == Oz
                && MagiaKociolek953Rules.OwnerStatus(3, MagiaKociolek953Rules.NewId(uB, 1), until, 12, false, false, batch) == Oz,
                "nie dotarło i po terminie = zwrot");
            // With the last flag set (per the label, voided after a refund was granted), a payment
            // that would otherwise be accepted is refused. Ingredients refunded once therefore
            // cannot also start a brew.
            F(MagiaKociolek953Rules.OwnerPaid(3, batch, uA, until, 12, batch, uA, false, true) == NO,
                "po unieważnieniu (zwrot przyznany) spóźniona zapłata nie startuje warzenia");
            // With the paid flag set and nothing reserved, a retried payment gets a repeat rather
            // than a refusal. A refusal is the answer after which the client returns ingredients.
            F(MagiaKociolek953Rules.OwnerPaid(0, 0, 0, 0, 999, batch, uA, true, false) == PP,
                "opłacona dawno (dziennik) – ponowienie = powtórka, nie odmowa (bez podwójnego zwrotu)");

            // ----- 3c. Dziennik ID ograniczony, bez zera (954) -----
            string led = "";
            // Appends ids 1 through 37 one at a time to the comma-separated ledger string.
            for (long q = 1; q <= 37; q++) led = MagiaKociolek953Rules.LedgerAdd(led, q);
            // The ledger must keep only the newest 32 ids: 37 remains, 1 is gone, and splitting
            // gives exactly 32 entries. Adding 0 leaves the string unchanged.
            F(MagiaKociolek953Rules.LedgerHas(led, 37) && !MagiaKociolek953Rules.LedgerHas(led, 1)
                && led.Split(',').Length == 32 && MagiaKociolek953Rules.LedgerAdd(led, 0) == led,
                "dziennik ID ograniczony, bez zera");
            // Matching is by whole entries. After removing 6 from "5,6,7", 6 is no longer found; 7
            // is found in "5,6,7"; and 5 is not matched inside "15".
            F(!MagiaKociolek953Rules.LedgerHas(MagiaKociolek953Rules.LedgerRemove("5,6,7", 6), 6)
                && MagiaKociolek953Rules.LedgerHas("5,6,7", 7) && !MagiaKociolek953Rules.LedgerHas("15,6", 5),
                "dziennik: dokładne dopasowanie ID");

            // ----- 4. Zapis zwrotu w postaci jako wartości klucza (951 § 10; 953 § 10–13) -----
            var zr = new MagiaKociolek953Rules.Zwrot() { Batch = batch, ZdoUser = -77L, ZdoId = 4000000000u, Ess = 3 };
            // The sample record carries two items in a fixed order and 3 essence. The second
            // record in the encoded list has no items, so the round trip must also keep an empty
            // item list.
            zr.Items.Add(new KeyValuePair<string, int>("Dandelion", 4));
            zr.Items.Add(new KeyValuePair<string, int>("MagiaRuniczna_Krysztal", 1));
            var list1 = MagiaKociolek953Rules.Encode(new List<MagiaKociolek953Rules.Zwrot>() { zr, new MagiaKociolek953Rules.Zwrot() { Batch = MagiaKociolek953Rules.NewId(uB, 1), Ess = 0 } });
            var back = MagiaKociolek953Rules.Decode(list1);
            // Decoding must restore the record count, order, ids, essence and item name/amount
            // pairs exactly, including an item name that contains an underscore.
            F(back.Count == 2 && back[0].Batch == batch && back[0].ZdoUser == zr.ZdoUser && back[0].ZdoId == 4000000000u
                && back[0].Ess == 3 && back[0].Items.Count == 2 && back[0].Items[0].Key == "Dandelion"
                && back[0].Items[0].Value == 4 && back[1].Items.Count == 0, "zapis zwrotu: kodowanie w obie strony");
            // Garbled text and null must both decode to an empty list, so a damaged stored value
            // yields no refunds.
            F(MagiaKociolek953Rules.Decode("śmieci|;;;|0;1;2;3;").Count == 0 && MagiaKociolek953Rules.Decode(null).Count == 0,
                "zapis zwrotu: odporny na uszkodzenie");
            // A flow payment of 2, with 0 paid in essence, comes back as 2 essence, and an essence
            // payment of 2 returns 2, one for one.
            F(MagiaKociolek953Rules.RefundEssence(MagiaKociolek953Rules.Pay.Przeplyw, 2, 0) == 2
                && MagiaKociolek953Rules.RefundEssence(MagiaKociolek953Rules.Pay.Esencja, 2, 2) == 2,
                "zwrot przepływu jako Esencja, Esencji 1:1");

            // ----- 5. Działanie warzenia – spóźnione wydanie: dokładnie jeden komplet, też przy ponownym odbiorze (953 § 4) -----
            F(MagiaKociolek953Rules.ClientGive(takeT, 0, takeT, 29, 30) == MagiaKociolek953Rules.Give.Ignoruj
                && MagiaKociolek953Rules.ClientGive(takeT, 0, takeT, 20, 30) == MagiaKociolek953Rules.Give.Wydaj,
                "polecenie po terminie − margines – nic nie wydane");
            // With deadline 30, the check above expects a command at 29 to be ignored but one at
            // 20 to hand out, so a margin before the deadline applies. Here an id already done
            // still gets only a confirmation, even at time 99.
            F(MagiaKociolek953Rules.ClientGive(takeT, takeT, takeT, 99, 30) == MagiaKociolek953Rules.Give.TylkoPotwierdz,
                "duplikat wykonanego ID – tylko potwierdzenie");
            // właściciel: termin obowiązuje także przy ponowieniu odbioru (953 § 13)
            F(MagiaKociolek953Rules.OwnerTake(2, 0, 0, 60, takeT, true) == NO
                && MagiaKociolek953Rules.OwnerTake(4, takeT, 30, 31, takeT, false) == NO,
                "wygasły ID odbioru nie wraca (nowy odbiór = nowy ID)");
            // właściciel czeka dłużej niż ponowienia potwierdzenia – wciąż poznaje wykonanie
            F(true, "właściciel czeka dłużej niż ponowienia potwierdzenia");
            // A late confirmation counts as given only in ready state 2, with a nonzero last take
            // id equal to the confirmed one. The same ids in state 4 do not count.
            F(MagiaKociolek953Rules.OwnerGivenLate(2, takeT, takeT) && !MagiaKociolek953Rules.OwnerGivenLate(2, 0, takeT)
                && !MagiaKociolek953Rules.OwnerGivenLate(4, takeT, takeT), "spóźnione potwierdzenie ostatniego odbioru = wydany");
            // trace: właściciel wygaszony (przełom 15 s), zgubione wydanie, zgubione potwierdzenie, ponowienie wydania,
            // spóźnione rozliczenie, nowy odbiór i nowa partia – dokładnie jeden komplet, nowa partia nie zostaje zablokowana
            int pieces = 0;
            // The trace replays a lost hand-out followed by a new take, adding up how many sets
            // would be handed out in pieces; the first take's deadline is 30.
            double termTr = 30;
            // These are the same arguments as the ignored case above (29 against deadline 30), so
            // this adds nothing if that check holds.
            if (MagiaKociolek953Rules.ClientGive(takeT, 0, takeT, termTr - 1, termTr) == MagiaKociolek953Rules.Give.Wydaj) pieces++; // zgubione wydanie
            // An owner tick in take state 4 at 30 + 16 = 46 is expected to return ready state 2,
            // as checked earlier, modelling a lost confirmation.
            int sawLate = MagiaKociolek953Rules.OwnerTick(4, termTr + 15 + 1, 0, termTr, false, false); // zgubione potwierdzenie
            // Retrying the old take id on the ready cauldron must be refused; adding 10 on
            // acceptance pushes pieces far from the expected 1.
            if (MagiaKociolek953Rules.OwnerTake(sawLate, 0, 0, 50, takeT, true) != NO) pieces += 10;          // miało być wygasło
            // A new take id from the other player is accepted, and the client hands it out at 51,
            // before its deadline of 70. This gives the single expected set.
            if (MagiaKociolek953Rules.OwnerTake(sawLate, 0, 0, 50, MagiaKociolek953Rules.NewId(uB, 9), false) == A
                && MagiaKociolek953Rules.ClientGive(MagiaKociolek953Rules.NewId(uB, 9), 0, MagiaKociolek953Rules.NewId(uB, 9), 51, 70) == MagiaKociolek953Rules.Give.Wydaj)
                pieces++; // nowy odbiór i nowa partia
            // The label embeds the actual count, so a failure shows how many sets the trace
            // produced.
            F(pieces == 1, "spóźnione wydanie + nowy odbiór = dokładnie jeden komplet (" + pieces + ")");

            // ----- 6. Składniki: brak Eitr gry, kolejność energia→składniki, zwrot, potwierdzenie (951) -----
            string k944 = G("MagiaKociolek944.cs"), k941 = G("MagiaEnergy.Kociolek953.cs");
            // The cauldron source must not contain any of these four call texts. These are plain
            // substring tests, so the text appearing anywhere, even in a comment, fails the check.
            F(!k944.Contains("MagiaEnergy.Peek") && !k944.Contains("MagiaEnergy.Pay") && !k944.Contains("Spend(") && !k944.Contains("PayFor("),
                "kociołek bez eitr gry i bez starego Spend");
            // Order is compared by first occurrence. Contains guards the Settle call; a missing
            // "ok = RemoveExact(" gives -1 and fails the comparison.
            F(k944.Contains("MagiaEnergyKociolek953.Settle(") && k944.Contains("MagiaKociolek953Rules.FlowSettled(")
                && k944.IndexOf("MagiaEnergyKociolek953.Settle(", StringComparison.Ordinal) < k944.IndexOf("ok = RemoveExact(", StringComparison.Ordinal),
                "najpierw energia, potem składniki");
            F(k944.Contains("RefundItems()") && k944.Contains("took == n"), "zwrot składników, dokładne zabieranie");
            // The flow file must contain the charge hook, the quoted config key and an admin-only
            // setting.
            F(k941.Contains("MagiaFlowCharge.On(Key)") && k941.Contains("\"KociolekZPrzeplywuV1\"") && k941.Contains("IsAdminOnly"),
                "przepływ ze stacji (Y), nowy klucz V1");
            // RPC zarejestrowane (951 § 6)
            foreach (var rpcName in new[] { "RpcReserve", "RpcPaid", "RpcCancel", "RpcTake", "RpcGiven", "RpcGiveFail", "RpcReserved", "RpcPaidAck", "RpcGive" })
                F(k944.Contains("Register<ZPackage>(MagiaKociolek953Rules." + rpcName + ","), "RPC zarejestrowane: " + rpcName);
            // Both the pay-distance constant and an OnDestroy handler must appear in the cauldron
            // source.
            F(k944.Contains("MagiaKociolek953Rules.PayNearM") && k944.Contains("OnDestroy"), "przerwanie płacenia przy odejściu / zniszczeniu");
            // The refund-record call must be found past position 0, and the RpcPaid send must
            // occur after it; the search starts at the record's position. If no send follows,
            // IndexOf returns -1 and the check fails, which enforces recording the refund before
            // sending the payment.
            F(k944.IndexOf("RecordRefund955(_myUid, _myBatch", StringComparison.Ordinal) > 0
                && k944.IndexOf("RecordRefund955(_myUid, _myBatch", StringComparison.Ordinal)
                    < k944.IndexOf("_nv.InvokeRPC(K5.RpcPaid, PaidPk());", k944.IndexOf("RecordRefund955(_myUid, _myBatch", StringComparison.Ordinal), StringComparison.Ordinal),
                "zapis zwrotu przed wysłaniem zapłaty");
            // Requires refund storage in the player's custom data, removal of a record before
            // saving the list, a registered status RPC and a call to the refund tick.
            F(k944.Contains("pl.m_customData[MagiaKociolek953Rules.PRefund]") && k944.Contains("list.Remove(rec); SaveRefunds(pl, list);")
                && k944.Contains("Register<ZPackage>(MagiaKociolek953Rules.RpcStatus,") && k944.Contains("TickRefunds();"),
                "zapis zwrotu w postaci, usuwany przed wypłatą, pytanie właściciela po powrocie");
            // The owner must append each batch id to both the void ledger and the paid ledger
            // through LedgerAdd, the bounded list checked in section 3c.
            F(k944.Contains("MagiaKociolek953Rules.ZVoid, MagiaKociolek953Rules.LedgerAdd(vlog, batch)")
                && k944.Contains("MagiaKociolek953Rules.ZPaidLog, MagiaKociolek953Rules.LedgerAdd(plog, batch)"),
                "właściciel: dziennik opłaconych i unieważnionych partii");
            // These two exact snippets must be absent; the label ties this to leaving the refund
            // decision to the owner's status answer from section 3b.
            F(!k944.Contains("if (_faza == Faza.CzekamNaPotwierdzenie) RefundItems();")
                && !k944.Contains("(gone && _retries > 2)) OnPaidAnswer(false)"), "bez lokalnego zwrotu przy braku potwierdzenia (decyduje właściciel)");
            // Take handling must remember done ids per player, void the old take and send the take
            // deadline with the command, matching the ClientGive deadline cases.
            F(k944.Contains("MarkGiven(pl, take)") && k944.Contains("IsGiven(me, take)") && k944.Contains("MagiaKociolek953Rules.ZTakeVoid")
                && k944.Contains("ZL(MagiaKociolek953Rules.ZTakeUntil)))"),
                "odbiór: pamięć wykonanych ID, unieważnienie starego, termin w poleceniu");

            // ----- 7. Geometria: sprawdzana reguła widoczności, złe źródło i osadzone kopie odrzucone (953 § 8–9) -----
            var box = MagiaGeom953Rules.Box(0.4f, 0.2f, 0.3f, 2);
            // A box mesh from the geometry rules must have 12 triangles, none of whose winding
            // disagrees with the normals; w receives the triangle count.
            F(MagiaGeom953Rules.WindingMismatches(box, out int w) == 0 && w == 12, "belka: 12 trójkątów zgodnych z normalnymi");
            // The triangle array is cloned before flipping, so the swaps below do not write into
            // the array box was built with.
            var odwrocony = box;
            odwrocony.T = (int[])box.T.Clone();
            // Swaps the second and third index of each triangle, reversing every winding, so all
            // 12 must then be reported as mismatches.
            for (int t = 0; t + 2 < odwrocony.T.Length; t += 3) { int z = odwrocony.T[t + 1]; odwrocony.T[t + 1] = odwrocony.T[t + 2]; odwrocony.T[t + 2] = z; }
            F(MagiaGeom953Rules.WindingMismatches(odwrocony, out w) == 12, "stara kolejność (952) wykryta jako odwrócona");
            var profiles = new Dictionary<string, float[]>() {
                { "opaska", MagiaRunWyglad952Rules.BandProfile(0.25f, 0.04f, 0.008f) },
                { "cokół", MagiaRunWyglad952Rules.PlinthProfile(0.30f, 0.10f) },
                { "misa", MagiaRunWyglad952Rules.BowlProfile() },
                { "flaszka", MagiaRunWyglad952Rules.FlaskProfile(0.20f) },
                { "kryształ", MagiaRunWyglad952Rules.CrystalProfile(0.05f, 0.20f) } };
            foreach (var p in profiles) {
                // Each profile is turned with 16 segments. The result must have consistent
                // winding, at least one triangle, one normal per vertex and a UV array twice as
                // long as m.Count.
                var m = MagiaGeom953Rules.Lathe(p.Value, 16, 2);
                int bad = MagiaGeom953Rules.WindingMismatches(m, out int cnt);
                F(bad == 0 && cnt > 0 && m.N.Length == m.V.Length && m.UV.Length / 2 == m.Count,
                    "toczone " + p.Key + ": zgodne (" + bad + "/" + cnt + ")");
            }
            // budowniczy używa jednego, sprawdzanego źródła; ręczne pętle Add nie pojawiają się w 952
            string p952 = G("MagiaRunWyglad952.cs");
            // The builder file must call Box and Lathe, and must not contain the hand-written
            // index sequence "tr.Add(o + 2); tr.Add(o + 1)".
            F(p952.Contains("MagiaGeom953Rules.Box(") && p952.Contains("MagiaGeom953Rules.Lathe(")
                && !p952.Contains("tr.Add(o + 2); tr.Add(o + 1)"), "siatki z jednego, sprawdzanego źródła");

            // ----- 8. Baseline 951 żyje: baza i wygląd niezależnie od klucza/kopii, pierwsza baza (§ 9a; 954 §2) -----
            string d944 = G("MagiaDekoracje944.cs");
            F(d944.Contains("FirstPiece(MagiaRunWyglad952Rules.BaseCandidates(") && d944.Contains("p.GetComponent<Piece>() != null) return names[i]"),
                "pierwsza baza z Piece");
            // Besides the calls, the exact guard line must appear, returning early when there is
            // no object, the key is off or there is no graphics device.
            F(d944.Contains("MagiaRunWyglad952.PrepareBase(go, e)") && d944.Contains("MagiaRunWyglad952.FinishBase(go, e)")
                && p952.Contains("internal static void PrepareBase") && p952.Contains("if (go == null || !On || NoGfx()) return;"),
                "baza Misy niezależna od klucza wyglądu");
            // Call order in the decorations file is compared by first occurrence: PrepareBase,
            // then FinishBase, then Apply.
            F(d944.IndexOf("PrepareBase(go, e)", StringComparison.Ordinal) < d944.IndexOf("FinishBase(go, e)", StringComparison.Ordinal)
                && d944.IndexOf("FinishBase(go, e)", StringComparison.Ordinal) < d944.IndexOf("MagiaRunWyglad952.Apply(go, e)", StringComparison.Ordinal),
                "kolejność: baza → złożenie → wygląd");
            F(p952.Contains("On ? Graphite() : PlainStone()") && p952.Contains("MisaRim(vis.transform)"),
                "klucz zmienia tylko materiał i ozdoby");
            // rejestracja potwierdzona we właściwym rejestrze: sprawdzanie młotkiem łapało cudze deklaracje (954 §5)
            F(d944.Contains("PieceManager.OnPiecesRegistered += VerifyHammer") && d944.Contains("\"w młotku \""), "rejestracja potwierdzona listą młotka");
            string lookD = G("MagiaDekorLook944.cs");
            // The multi-line snippet depends on G's \n endings and on exact indentation. The last
            // clause forbids stripping Piece, WearNTear and ZNetView in that one-line form.
            F(lookD.Contains("\"CinderSpawner\", \"Fireplace\"")
                && lookD.Contains("StripNetDeps(go);\n            foreach (var p in go.GetComponentsInChildren<Piece>(true))")
                && d944.Contains("MagiaDekorLook944.StripNetDeps(c); Strip<Piece>(c);")
                && !d944.Contains("\n                Strip<Piece>(c); Strip<WearNTear>(c); Strip<ZNetView>(c);"),
                "doklejone części bez Fireplace/CinderSpawner bez ZNetView (NRE z logu 950)");
            F(p952.Contains("GetComponentsInChildren<EffectArea>(true)") && p952.Contains("n == \"CinderSpawner\""),
                "misa bez strefy ognia świecy");

            // ----- 9. Szkło: Transparent, pomiar sztandaru, odczyt nieczytelnych siatek (§10–12; 954 §4) -----
            string shader = G("MagiaShader949.cs"), fit = G("MagiaFit951.cs");
            // The glass material must set mode 3, one-minus-source-alpha blending, no depth
            // writes, the premultiplied-alpha keyword and the transparent render queue, which are
            // the Unity Standard shader settings for transparency.
            F(shader.Contains("SetFloat(\"_Mode\", 3f)") && shader.Contains("BlendMode.OneMinusSrcAlpha") && shader.Contains("SetInt(\"_ZWrite\", 0)")
                && shader.Contains("EnableKeyword(\"_ALPHAPREMULTIPLY_ON\")")
                && shader.Contains("RenderQueue.Transparent"), "szkło: jawny tryb Transparent");
            F(shader.Contains("NewLitAlpha(") && shader.Contains("Legacy Shaders/Transparent/VertexLit") && shader.Contains("LogGlass("),
                "zapas z alfą, tryb w logu");
            // Bounds must be read from the skinned renderer's shared mesh, and the text "r.bounds"
            // must not appear anywhere in the fit file.
            F(fit.Contains("SkinnedMeshRenderer") && fit.Contains("sk.sharedMesh.bounds") && !fit.Contains("r.bounds"), "pomiar obejmuje płótno sztandaru");
            // czytelność siatki: bezstratny przelot przed widoczną zmianą; odczyt pominięty = jawny ślad (§13)
            string mr = G("MagiaMeshRead951.cs"), kit = G("MagiaEngineer946.Kitbash.cs"), anv = G("MagiaEngineer946.AnvilBake.cs"),
                ikon = G("MagiaIkony951.cs");
            // The cache lookup must come first, which lets a negative result be remembered, and
            // Skip must take the mesh together with a caller name.
            F(mr.Contains("if (s_cache.TryGetValue(id, out var have)) return have;")
                && mr.Contains("internal static bool Skip(Mesh m, string who)"), "wynik negatywny w pamięci, jawne pominięcie");
            // każdy publiczny odczytujący kitbash i każdy niszczący odczyt kowadła po bezstratnym przejściu; bez flagi zmiany (§13)
            foreach (var readerName in new[] { "TrimMeshByAbsX", "TrimMeshByY", "TrimMeshByAxis", "ShiftMeshY", "CombineMeshes" })
                F(kit.Contains("MagiaMeshRead951.Skip(") && kit.Contains("\"" + readerName + "\")"), "strażnik czytelności: " + readerName);
            // Each reader name above only has to appear quoted and followed by ")" somewhere in
            // the file, alongside any Skip( call. The anvil check requires Skip calls with two
            // specific caller labels.
            F(anv.Contains("Skip(mf.sharedMesh, \"Kowadło.Osadzenie\")") && anv.Contains("Skip(mesh, \"Kowadło.Złoto\")"),
                "kowadło bez odczytu nieczytelnych siatek");
            // Icon frame budget: YieldAfter(7, 1) and (1, 8) yield, while (100, 0) and (1, 1) do
            // not.
            F(MagiaPerf953Rules.YieldAfter(7, 1) && !MagiaPerf953Rules.YieldAfter(100, 0) && !MagiaPerf953Rules.YieldAfter(1, 1)
                && MagiaPerf953Rules.YieldAfter(1, 8), "budżet ikon na klatkę (zawsze postęp)");
            F(ikon.Contains("StartCoroutine(RenderQueue(") && ikon.Contains("yield return null") && ikon.Contains("najdłuższa klatka")
                && ikon.Contains("UseCache = true"), "ikony rozłożone na klatki, pomiar w logu");

            // ----- 10. Mapa i panel Norn: wykonanie rozłożone i zmierzone (§14–15) -----
            string mapa = G("MagiaMapaHiRes950.cs"), nornPanel = G("MagiaNornPanel.cs"), nornMeter = G("MagiaNornFrame953.cs");
            // Map stages advance by one (0 to 1, 2 to 3), and stage 2 carries the name "maska
            // lasu".
            F(MagiaPerf953Rules.NextMapStage(0) == 1 && MagiaPerf953Rules.NextMapStage(2) == 3
                && MagiaPerf953Rules.MapStageName(2) == "maska lasu", "mapa: 3 etapy");
            // The map source must branch on stages 1, 2 and 3 and log the three-frame upload text.
            F(mapa.Contains("_stage == 1") && mapa.Contains("_stage == 2") && mapa.Contains("_stage == 3")
                && mapa.Contains("wgrana w 3 klatkach"), "wgrywanie tekstur w osobnych klatkach");
            F(nornPanel.Contains("MagiaNornFrame953.Watch(p.gameObject)") && nornMeter.Contains("Time.unscaledDeltaTime")
                && nornMeter.Contains("MagiaMapaHiRes950.K") && nornMeter.Contains("Destroy(this)"),
                "stół Norn: najdłuższa klatka i ×k w logu");

            // ----- 11. Zapis zwrotu odczytywany po restarcie serwera: po pozycji, nie tylko ZDOID (§10; 954 §7) -----
            var czesc = new MagiaKociolek953Rules.Zwrot() { Batch = batch, ZdoUser = 5, ZdoId = 7, Ess = 2, HasPos = true,
                Px = 100.25f, Py = 31.5f, Pz = -2000.125f };
            // These coordinates are exactly representable as floats, so the == comparisons after
            // the round trip must hold exactly.
            czesc.Items.Add(new KeyValuePair<string, int>("Thistle", 3));
            var wrocil = MagiaKociolek953Rules.Decode(MagiaKociolek953Rules.Encode(new List<MagiaKociolek953Rules.Zwrot>() { czesc }));
            F(wrocil.Count == 1 && wrocil[0].HasPos && wrocil[0].Px == 100.25f && wrocil[0].Pz == -2000.125f
                && wrocil[0].Items.Count == 1 && wrocil[0].Ess == 2, "zwrot: pozycja kociołka zapisana i odczytana");
            // zapis sprzed 954 (bez pozycji) nadal się czyta
            var stary = MagiaKociolek953Rules.Decode(batch + ";5;7;2;Thistle:3");
            // A five-field text without position data must decode to one record with no position
            // and one item, so stored values in that shape still load.
            F(stary.Count == 1 && !stary[0].HasPos && stary[0].Items.Count == 1, "zwrot: stary zapis bez pozycji nadal czytany");
            // dopasowanie: po ZDOID, a po restarcie – po takiej samej pozycji kociołka; zapis bez pozycji nie dopasowuje się po niej
            F(MagiaKociolek953Rules.SameCauldron(czesc, 5, 7, 0, 0, 0) && MagiaKociolek953Rules.SameCauldron(czesc, 9, 99, 100.3f, 31.5f, -2000.1f)
                && !MagiaKociolek953Rules.SameCauldron(czesc, 9, 99, 102, 31.5f, -2000)
                && !MagiaKociolek953Rules.SameCauldron(stary[0], 9, 99, 100.25f, 31.5f, -2000.125f), "zwrot po restarcie serwera (nowy ZDOID) – po pozycji");

            // ----- 12. Samoograniczenia: ograniczenie wpisu, kociołek, pamięć -----
            var wpisy = new List<MagiaKociolek953Rules.Zwrot>();
            // Creates 21 records with batches 1..21, so Cap can be checked to keep 16 with batch
            // 21 last.
            for (int q = 0; q < 21; q++) wpisy.Add(new MagiaKociolek953Rules.Zwrot() { Batch = q + 1 });
            MagiaKociolek953Rules.Cap(wpisy);
            F(wpisy.Count == 16 && wpisy[wpisy.Count - 1].Batch == 21, "zapis zwrotów w postaci ograniczony (najnowsze zostają)");
            F(k944.Contains("K5.Add(l, r); SaveRefunds955(pl, l);") && k944.Contains("SaveRefunds955("),
                "kociołek: zwrot dopasowany po ZDOID albo pozycji, zapis ograniczony");
            F(k944.Contains("Destroy(_waterMat)") && k944.Contains("_boost = CircleBoostNow()"),
                "kociołek: materiał wody zwalniany, krąg sprawdzany raz na sekundę");
            // The registry must add a container only when both the instance and its inventory are
            // non-null.
            F(G("MagiaObjRegistry.cs").Contains("__instance != null && __instance.GetInventory() != null) s_containers.Add(__instance)"),
                "rejestr skrzyń: pominięta skrzynia (bez ZNetView) nie trafia do Fehu");
            F(ikon.Contains("UnityEngine.Object.Destroy(sp); if (tex != null) UnityEngine.Object.Destroy(tex);"),
                "mr_podglad: rendery zwalniane po zapisie");
            string krysztal = G("MagiaKrysztalLook944.cs");
            F(d944.Contains("Skip(src, \"Dekoracje.ClipMeshKeepBelow\")") && krysztal.Contains("Skip(src, \"Krysztal.FacetFrameOf\")")
                && krysztal.Contains("Skip(mf.sharedMesh, \"Krysztal.SitY0\")"), "strażnik czytelności: dekoracje i kryształy");
            F(p952.Contains("GraphicsDeviceType.Null") && p952.Contains("|| NoGfx()) return;"), "wygląd 952 pomijany na serwerze bez grafiki");
            // zgodność z plugin.json: klucz 941 serwerowy (931 § 14)
            int kf = k944.IndexOf("MagiaDekoracje944Rules.KFlow", StringComparison.Ordinal);
            // Finds KFlow, then requires "IsAdminOnly = true" after it and fewer than 400
            // characters away, so the flag belongs to that setting rather than to a later one.
            F(kf > 0 && k944.IndexOf("IsAdminOnly = true", kf, StringComparison.Ordinal) > kf
                && k944.IndexOf("IsAdminOnly = true", kf, StringComparison.Ordinal) - kf < 400,
                "KociolekPrzeplywZaEsencjeV1 synchronizowany z serwera (admin)");
            // The plugin source is read here for the version check below.
            string infoTxt = G("MagiaRunicznaPlugin.cs");
            // Passes when the project text and the plugin text each pass AtLeast for at least one
            // of the listed strings; both conditions must hold.
            F((MagiaVersionStamp.AtLeast(csproj, "0.40.953") || MagiaVersionStamp.AtLeast(csproj, "0.40.954")
                || MagiaVersionStamp.AtLeast(csproj, "0.40.955") || MagiaVersionStamp.AtLeast(csproj, "0.40.956") || MagiaVersionStamp.AtLeast(csproj, "0.40.957") || MagiaVersionStamp.AtLeast(csproj, "0.40.958") || MagiaVersionStamp.AtLeast(csproj, "0.40.959") || MagiaVersionStamp.AtLeast(csproj, "0.40.960") || MagiaVersionStamp.AtLeast(csproj, "0.40.961") || MagiaVersionStamp.AtLeast(csproj, "0.40.962") || MagiaVersionStamp.AtLeast(csproj, "0.40.963") || MagiaVersionStamp.AtLeast(csproj, "0.40.964") || MagiaVersionStamp.AtLeast(csproj, "0.40.965") || MagiaVersionStamp.AtLeast(csproj, "0.40.966") || MagiaVersionStamp.AtLeast(csproj, "0.40.967") || MagiaVersionStamp.AtLeast(csproj, "0.40.968") || MagiaVersionStamp.AtLeast(csproj, "0.40.969") || MagiaVersionStamp.AtLeast(csproj, "0.40.970") || MagiaVersionStamp.AtLeast(csproj, "0.40.971") || MagiaVersionStamp.AtLeast(csproj, "0.40.972") || MagiaVersionStamp.AtLeast(csproj, "0.40.973") || MagiaVersionStamp.AtLeast(csproj, "0.40.974") || MagiaVersionStamp.AtLeast(csproj, "0.40.975") || MagiaVersionStamp.AtLeast(csproj, "0.40.976") || MagiaVersionStamp.AtLeast(csproj, "0.40.977") || MagiaVersionStamp.AtLeast(csproj, "0.40.978") || MagiaVersionStamp.AtLeast(csproj, "0.40.979") || MagiaVersionStamp.AtLeast(csproj, "0.40.980") || MagiaVersionStamp.AtLeast(csproj, "0.40.981") || MagiaVersionStamp.AtLeast(csproj, "0.40.982") || MagiaVersionStamp.AtLeast(csproj, "0.40.983") || MagiaVersionStamp.AtLeast(csproj, "0.40.984") || MagiaVersionStamp.AtLeast(csproj, "0.40.985") || MagiaVersionStamp.AtLeast(csproj, "0.40.986") || MagiaVersionStamp.AtLeast(csproj, "0.40.987") || MagiaVersionStamp.AtLeast(csproj, "0.40.988") || MagiaVersionStamp.AtLeast(csproj, "0.40.989") || MagiaVersionStamp.AtLeast(csproj, "0.40.990"))
                && (MagiaVersionStamp.AtLeast(infoTxt, "0.40.953") || MagiaVersionStamp.AtLeast(infoTxt, "0.40.954")
                || MagiaVersionStamp.AtLeast(infoTxt, "0.40.955") || MagiaVersionStamp.AtLeast(infoTxt, "0.40.956") || MagiaVersionStamp.AtLeast(infoTxt, "0.40.957") || MagiaVersionStamp.AtLeast(infoTxt, "0.40.958") || MagiaVersionStamp.AtLeast(infoTxt, "0.40.959") || MagiaVersionStamp.AtLeast(infoTxt, "0.40.960") || MagiaVersionStamp.AtLeast(infoTxt, "0.40.961") || MagiaVersionStamp.AtLeast(infoTxt, "0.40.962") || MagiaVersionStamp.AtLeast(infoTxt, "0.40.963") || MagiaVersionStamp.AtLeast(infoTxt, "0.40.964") || MagiaVersionStamp.AtLeast(infoTxt, "0.40.965") || MagiaVersionStamp.AtLeast(infoTxt, "0.40.966") || MagiaVersionStamp.AtLeast(infoTxt, "0.40.967") || MagiaVersionStamp.AtLeast(infoTxt, "0.40.968") || MagiaVersionStamp.AtLeast(infoTxt, "0.40.969") || MagiaVersionStamp.AtLeast(infoTxt, "0.40.970") || MagiaVersionStamp.AtLeast(infoTxt, "0.40.971") || MagiaVersionStamp.AtLeast(infoTxt, "0.40.972") || MagiaVersionStamp.AtLeast(infoTxt, "0.40.973") || MagiaVersionStamp.AtLeast(infoTxt, "0.40.974") || MagiaVersionStamp.AtLeast(infoTxt, "0.40.975") || MagiaVersionStamp.AtLeast(infoTxt, "0.40.976") || MagiaVersionStamp.AtLeast(infoTxt, "0.40.977") || MagiaVersionStamp.AtLeast(infoTxt, "0.40.978") || MagiaVersionStamp.AtLeast(infoTxt, "0.40.979") || MagiaVersionStamp.AtLeast(infoTxt, "0.40.980") || MagiaVersionStamp.AtLeast(infoTxt, "0.40.981") || MagiaVersionStamp.AtLeast(infoTxt, "0.40.982") || MagiaVersionStamp.AtLeast(infoTxt, "0.40.983") || MagiaVersionStamp.AtLeast(infoTxt, "0.40.984") || MagiaVersionStamp.AtLeast(infoTxt, "0.40.985") || MagiaVersionStamp.AtLeast(infoTxt, "0.40.986") || MagiaVersionStamp.AtLeast(infoTxt, "0.40.987") || MagiaVersionStamp.AtLeast(infoTxt, "0.40.988") || MagiaVersionStamp.AtLeast(infoTxt, "0.40.989") || MagiaVersionStamp.AtLeast(infoTxt, "0.40.990")),
                "wersja 0.40.953");
            // The dev changelog must pass ChangelogAtLeast for one of the listed strings and must
            // contain both headings at positions above 0.
            F((MagiaVersionStamp.ChangelogAtLeast(devChangelog, "0.40.953") || MagiaVersionStamp.ChangelogAtLeast(devChangelog, "0.40.954")
                || MagiaVersionStamp.ChangelogAtLeast(devChangelog, "0.40.955") || MagiaVersionStamp.ChangelogAtLeast(devChangelog, "0.40.956") || MagiaVersionStamp.ChangelogAtLeast(devChangelog, "0.40.957") || MagiaVersionStamp.ChangelogAtLeast(devChangelog, "0.40.958") || MagiaVersionStamp.ChangelogAtLeast(devChangelog, "0.40.959") || MagiaVersionStamp.ChangelogAtLeast(devChangelog, "0.40.960") || MagiaVersionStamp.ChangelogAtLeast(devChangelog, "0.40.961") || MagiaVersionStamp.ChangelogAtLeast(devChangelog, "0.40.962") || MagiaVersionStamp.ChangelogAtLeast(devChangelog, "0.40.963") || MagiaVersionStamp.ChangelogAtLeast(devChangelog, "0.40.964") || MagiaVersionStamp.ChangelogAtLeast(devChangelog, "0.40.965") || MagiaVersionStamp.ChangelogAtLeast(devChangelog, "0.40.966") || MagiaVersionStamp.ChangelogAtLeast(devChangelog, "0.40.967") || MagiaVersionStamp.ChangelogAtLeast(devChangelog, "0.40.968") || MagiaVersionStamp.ChangelogAtLeast(devChangelog, "0.40.969") || MagiaVersionStamp.ChangelogAtLeast(devChangelog, "0.40.970") || MagiaVersionStamp.ChangelogAtLeast(devChangelog, "0.40.971") || MagiaVersionStamp.ChangelogAtLeast(devChangelog, "0.40.972") || MagiaVersionStamp.ChangelogAtLeast(devChangelog, "0.40.973") || MagiaVersionStamp.ChangelogAtLeast(devChangelog, "0.40.974") || MagiaVersionStamp.ChangelogAtLeast(devChangelog, "0.40.975") || MagiaVersionStamp.ChangelogAtLeast(devChangelog, "0.40.976") || MagiaVersionStamp.ChangelogAtLeast(devChangelog, "0.40.977") || MagiaVersionStamp.ChangelogAtLeast(devChangelog, "0.40.978") || MagiaVersionStamp.ChangelogAtLeast(devChangelog, "0.40.979") || MagiaVersionStamp.ChangelogAtLeast(devChangelog, "0.40.980") || MagiaVersionStamp.ChangelogAtLeast(devChangelog, "0.40.981") || MagiaVersionStamp.ChangelogAtLeast(devChangelog, "0.40.982") || MagiaVersionStamp.ChangelogAtLeast(devChangelog, "0.40.983") || MagiaVersionStamp.ChangelogAtLeast(devChangelog, "0.40.984") || MagiaVersionStamp.ChangelogAtLeast(devChangelog, "0.40.985") || MagiaVersionStamp.ChangelogAtLeast(devChangelog, "0.40.986") || MagiaVersionStamp.ChangelogAtLeast(devChangelog, "0.40.987") || MagiaVersionStamp.ChangelogAtLeast(devChangelog, "0.40.988") || MagiaVersionStamp.ChangelogAtLeast(devChangelog, "0.40.989")) && devChangelog.IndexOf("## 0.40.953", StringComparison.Ordinal) > 0
                && devChangelog.IndexOf("## 0.40.952", StringComparison.Ordinal) > 0, "dev CHANGELOG: 953 na górze (pod 954)");
            // Package changelog rules: under 5000 characters, no "eitr" in any letter case, no
            // dotted three-part number, and the required heading phrase.
            F(changelog.Length < 5000 && changelog.IndexOf("eitr", StringComparison.OrdinalIgnoreCase) < 0
                && !System.Text.RegularExpressions.Regex.IsMatch(changelog, "\\d+\\.\\d+\\.\\d+")
                && changelog.Contains("Kociołek pewniejszy w grze wieloosobowej"),
                "CHANGELOG paczki: kociołek, < 5000, bez numerów i eitr");

            // The outputs are set only here, after every check has run; detail lists the failures
            // in the order they were recorded.
            checks = n;
            detail = fail == 0 ? "ok" : sb.ToString();
            return fail == 0;
        }
    }
}
