/*
 * Runs a self-test that returns pass or fail plus a summary string and the number of checks made.
 * It has three parts. Pure-rule checks and seeded random simulations exercise
 * MagiaKociolek967Rules: counting, splitting a cost between inventory and chests, paying,
 * refunding and all-or-nothing offers. Ordinal text searches over the supplied source files
 * confirm that payment calls exist and appear in the expected order. Version and changelog checks
 * close the run. Every check goes through one local recorder, so the totals reported through
 * detail and checks cover the whole run.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace MagiaRuniczna
{
    // Samotest 0.40.967: pliki zrodlowe przychodza jako slownik nazwa -> tresc.
    internal static class MagiaSelfTest967
    {
        /// <summary>
        /// Normalizes a file body so the marker searches work on any line endings: null becomes an
        /// empty string and CRLF becomes LF.
        /// </summary>
        private static string N(string s) { return (s ?? "").Replace("\r\n", "\n"); }

        /// <summary>
        /// src maps a file name to its text. A missing map or a missing name yields an empty string
        /// through Get, so marker checks fail instead of throwing.
        /// </summary>
        internal static bool Run(Dictionary<string, string> src, string pkgChange, string mainChange, string csproj, out string detail, out int checks)
        {
            // n counts checks, fail counts failed ones, and sb gathers the label of each failure
            // for the final detail string.
            int n = 0, fail = 0; var sb = new StringBuilder();
            // Every check passes through T. It always increments n, and on a false condition it
            // also increments fail and appends the label.
            System.Action<bool, string> T = delegate (bool ok, string db) { n++; if (!ok) { fail++; sb.Append("FAIL " + db + "; "); } };
            System.Func<string, string> Get = name => src != null && src.TryGetValue(name, out var v) ? N(v) : "";

            // --- czysty silnik: liczenie, wystarczy, podzial, plan skrzyn, placenie ---
            T(MagiaKociolek967Rules.Available(3, 5, true) == 8 && MagiaKociolek967Rules.Available(3, 5, false) == 3,
                "liczenie: ekwipunek + skrzynie tylko z CFC");
            // Negative counts on either side must be treated as zero, so (-2, -1) gives 0 rather
            // than a negative total.
            T(MagiaKociolek967Rules.Available(-2, -1, true) == 0, "liczenie: ujemne jak zero");
            // Enough is expected to compare need against inventory plus chests only when the flag
            // is set. For example, (2, 30, false, 5) fails because only the 2 in the inventory
            // count.
            T(MagiaKociolek967Rules.Enough(2, 3, true, 5) && !MagiaKociolek967Rules.Enough(2, 3, true, 6)
                && !MagiaKociolek967Rules.Enough(2, 30, false, 5) && MagiaKociolek967Rules.Enough(0, 0, false, 0),
                "wystarczy: razem / bez CFC tylko ekwipunek");
            // Usable models keeping one item back in a chest: 5 gives 4, 1 gives 0, 0 gives 0, and
            // with the flag off all 5 are usable.
            T(MagiaKociolek967Rules.Usable(5, true) == 4 && MagiaKociolek967Rules.Usable(1, true) == 0
                && MagiaKociolek967Rules.Usable(0, true) == 0 && MagiaKociolek967Rules.Usable(5, false) == 5,
                "LeaveOne zostawia ostatnią sztukę w skrzyni");
            // Split takes the inventory first and the chests for the rest: need 5 with 3 held and
            // 10 in chests gives 3 from inventory and 2 from chests.
            MagiaKociolek967Rules.Split(5, 3, 10, true, out int tInv, out int tCh);
            T(tInv == 3 && tCh == 2, "podział: 3 z ekwipunku, 2 ze skrzyń");
            MagiaKociolek967Rules.Split(5, 9, 10, true, out tInv, out tCh);
            T(tInv == 5 && tCh == 0, "podział: pełny ekwipunek – skrzynie nietknięte");
            MagiaKociolek967Rules.Split(5, 0, 10, true, out tInv, out tCh);
            T(tInv == 0 && tCh == 5, "podział: wszystko ze skrzyń");
            // Need 5 against 2 held plus 2 in chests is short overall, so both outputs must be
            // zero and nothing is partially taken.
            MagiaKociolek967Rules.Split(5, 2, 2, true, out tInv, out tCh);
            T(tInv == 0 && tCh == 0, "podział: za mało razem – nic nie ruszane");
            MagiaKociolek967Rules.Split(5, 3, 10, false, out tInv, out tCh);
            T(tInv == 0 && tCh == 0, "podział: bez CFC i za mało w ekwipunku – nic");
            // PlanChests fills chests in list order: need 7 over {2, 0, 4, 9} takes 2, 0, 4 and
            // then only 1 from the last chest.
            int[] plan = MagiaKociolek967Rules.PlanChests(7, new List<int> { 2, 0, 4, 9 });
            T(plan.Length == 4 && plan[0] == 2 && plan[1] == 0 && plan[2] == 4 && plan[3] == 1, "plan skrzyń: po kolei, suma = potrzeba");
            // When the chests hold less than the need, the plan may only sum to what lies there:
            // need 10 over {1, 2} plans 3.
            int[] planShort = MagiaKociolek967Rules.PlanChests(10, new List<int> { 1, 2 });
            T(planShort[0] + planShort[1] == 3, "plan skrzyń: nie więcej niż leży");
            // Settled holds only when the two parts add up exactly to the need, and a negative
            // part such as -1 with 6 is rejected.
            T(MagiaKociolek967Rules.Settled(5, 3, 2) && !MagiaKociolek967Rules.Settled(5, 3, 1) && !MagiaKociolek967Rules.Settled(5, 3, 3)
                && !MagiaKociolek967Rules.Settled(5, -1, 6), "zapłata zgodna co do sztuki");

            // --- symulacja zaplaty: ekwipunek->skrzynie, odmowa zwraca wszystko, bez strat ---
            var rnd = new Random(967);
            // bad counts any contract violation, doubled counts refunds where the legacy
            // ground-drop path created extra items, and asked counts payments attempted.
            int bad = 0, doubled = 0, asked = 0;
            // The Random is seeded with 967, so these 3000 cases are the same on every run and the
            // doubled > 0 check below is reproducible.
            for (int it = 0; it < 3000; it++)
            {
                var g = new MagiaKociolek967Rules.Sim
                {
                    Inv = rnd.Next(0, 8),
                    InvRoom = rnd.Next(0, 6),
                    Cfc = rnd.Next(0, 4) != 0,
                    LeaveOne = rnd.Next(0, 3) == 0,
                    Chests = new int[rnd.Next(0, 4)]
                };
                // Each chest gets 0 to 5 items, and there may be no chests at all.
                for (int i = 0; i < g.Chests.Length; i++) g.Chests[i] = rnd.Next(0, 6);
                int need = rnd.Next(1, 12);
                // Totals, inventory and a clone of the chest array are captured before paying so
                // that a refused payment can be checked for leaving everything as it was.
                int total0 = g.Total;
                int inv0 = g.Inv;
                int[] ch0 = (int[])g.Chests.Clone();
                // Chest contents count toward the payment only when the Cfc flag is set, and then
                // only the usable part after keeping one back.
                int hol0 = g.Cfc ? g.ChestUsable : 0;
                bool ok = g.Pay(need, out var tk);
                asked++;
                // The expected result comes straight from the counts: payment must succeed exactly
                // when inventory plus usable chest items reach the need.
                bool expect = inv0 + hol0 >= need;
                if (ok != expect) { bad++; continue; }
                if (!ok)
                {
                    // A refusal must report zero taken and leave the total, the inventory and
                    // every chest unchanged.
                    if (tk != 0 || g.Total != total0 || g.Inv != inv0 || !SameArr(ch0, g.Chests)) bad++;
                    continue;
                }
                // A success must take exactly the need and lower the total by the same amount.
                if (tk != need || g.Total != total0 - need) { bad++; continue; }
                if (inv0 >= need && !SameArr(ch0, g.Chests)) { bad++; continue; }
                if (inv0 < need && g.Inv != 0) { bad++; continue; }
                // With the keep-one option on, any chest that started non-empty must still hold at
                // least one item after paying.
                if (g.LeaveOne)
                {
                    for (int i = 0; i < ch0.Length; i++)
                        if (ch0[i] > 0 && g.Chests[i] < 1) { bad++; break; }
                }
                // zwrot: bez gubienia; stary zrzut na ziemie moze dublowac
                var g2 = new MagiaKociolek967Rules.Sim { Inv = g.Inv, InvRoom = g.InvRoom, Chests = (int[])g.Chests.Clone(), Cfc = g.Cfc, LeaveOne = g.LeaveOne, Ground = g.Ground };
                // Refund via the false path must restore the original total exactly. The copy g2,
                // taken before the refund, is then refunded through the true path.
                g.Refund(tk, false);
                if (g.Total != total0) bad++;
                g2.Refund(tk, true);
                // The true path only counts as doubling here, never as bad. The later check
                // requires it to have doubled at least once, which records the difference between
                // the two refund paths.
                if (g2.Total > total0) doubled++;
            }
            T(bad == 0, "symulacja " + asked + ": zapłata ekwipunek→skrzynie, odmowa zwraca wszystko, bez strat i duplikatów (błędów " + bad + ")");
            T(doubled > 0, "stary zrzut na ziemię dublował przy pełnym ekwipunku (" + doubled + " przypadków) – nowy nie");
            // DropAfterAdd must drop only the remainder that did not fit and never more than was
            // refunded: (false, 5, 9) drops 5, and (false, 5, -1) drops 0.
            T(MagiaKociolek967Rules.DropAfterAdd(true, 5, 5) == 0 && MagiaKociolek967Rules.DropAfterAdd(false, 5, 2) == 2
                && MagiaKociolek967Rules.DropAfterAdd(false, 5, 9) == 5 && MagiaKociolek967Rules.DropAfterAdd(false, 5, -1) == 0,
                "zrzut: tylko reszta, nigdy więcej niż zwrot");

            // zajeta skrzynia przy pobraniu: skrzynie daja mniej niz plan – zaplata odmowiona, nic nie ginie
            int lostGround = 0, checked4 = 0;
            // This loop simulates a chest yielding less than planned at take time, for example
            // because another holder has it in use.
            for (int it = 0; it < 2000; it++)
            {
                var g = new MagiaKociolek967Rules.Sim
                {
                    Inv = rnd.Next(0, 5), InvRoom = rnd.Next(0, 4), Cfc = true, LeaveOne = rnd.Next(0, 2) == 0,
                    Chests = new int[rnd.Next(1, 4)]
                };
                for (int i = 0; i < g.Chests.Length; i++) g.Chests[i] = rnd.Next(0, 6);
                int need = rnd.Next(1, 10);
                // Only cases that need the chests are kept: the total must suffice, but the
                // inventory alone must not.
                if (g.Inv + g.ChestUsable < need || g.Inv >= need) continue;
                // The yield is strictly below the shortfall, since the upper bound is exclusive.
                // For example, need 6 with 2 held draws a yield from 0 to 3, always short of the 4
                // required.
                g.ChestYield = rnd.Next(0, need - g.Inv);
                int before = g.Total;
                checked4++;
                // A short yield must turn into a refusal with zero taken and the total unchanged.
                // Anything taken along the way must come back.
                bool ok = g.Pay(need, out int tk);
                if (ok || tk != 0 || g.Total != before) lostGround++;
            }
            // More than 100 qualifying cases are required so that a lucky run skipping most
            // iterations cannot pass.
            T(checked4 > 100 && lostGround == 0, "zajęta skrzynia przy pobraniu (" + checked4 + "): nic nie ginie, wszystko wraca (błędów " + lostGround + ")");

            // --- oferta z kilku kosztow naraz: calosc albo nic ---
            int offerBad = 0, offerOk = 0, offerFail = 0;
            for (int it = 0; it < 2000; it++)
            {
                // Each offer has 2 or 3 separate costs, each paid from its own simulated holder.
                int reqs = rnd.Next(2, 4);
                var gs = new MagiaKociolek967Rules.Sim[reqs];
                var ns = new int[reqs];
                int total0 = 0;
                bool suff = true;
                for (int i = 0; i < reqs; i++)
                {
                    // InvRoom is fixed at 20 so that returning items taken for earlier costs
                    // always fits in the inventory.
                    gs[i] = new MagiaKociolek967Rules.Sim
                    {
                        Inv = rnd.Next(0, 6), InvRoom = 20, Cfc = rnd.Next(0, 3) != 0, LeaveOne = rnd.Next(0, 2) == 0,
                        Chests = new[] { rnd.Next(0, 6), rnd.Next(0, 4) }
                    };
                    ns[i] = rnd.Next(1, 7);
                    total0 += gs[i].Total;
                    // The offer is affordable only if every single cost is covered by its holder's
                    // inventory plus usable chest items.
                    if (gs[i].Inv + (gs[i].Cfc ? gs[i].ChestUsable : 0) < ns[i]) suff = false;
                }
                // PayAll must pay all costs or none. On refusal the after-total must equal the
                // starting total, meaning partial takes were rolled back.
                bool ok = MagiaKociolek967Rules.PayAll(gs, ns);
                int after = 0, want = 0;
                for (int i = 0; i < reqs; i++) { after += gs[i].Total; want += ns[i]; }
                if (ok != suff) { offerBad++; continue; }
                if (ok)
                {
                    offerOk++;
                    if (after != total0 - want) offerBad++;
                }
                else
                {
                    offerFail++;
                    if (after != total0) offerBad++;
                }
            }
            // Both outcomes must each occur more than 50 times so that success and rollback are
            // both really exercised.
            T(offerBad == 0 && offerOk > 50 && offerFail > 50, "ofiara z kilku kosztów: całość albo nic, cofnięcie zwraca zabrane (ok " + offerOk + ", odmów " + offerFail + ", błędów " + offerBad + ")");

            // --- markery w kodzie ---
            var k = Get("MagiaKociolek944.cs");
            var ck = Get("MagiaKociolek967Chests.cs");
            var cc = Get("MagiaCraftFromContainers.cs");
            // HasIngredients liczy ekwipunek + skrzynie
            {
                // The ingredient counter must be found and must call CountAvail for each
                // ingredient somewhere after its signature.
                int hi = k.IndexOf("static bool HasIngredients(Inventory inv, MagiaKociolek944Recipe rec)", StringComparison.Ordinal);
                T(hi > 0 && k.IndexOf("CountAvail(inv, rec.IngPrefabs[i])", hi, StringComparison.Ordinal) > hi, "HasIngredients liczy ekwipunek + skrzynie");
            }
            T(k.Contains("PlanPay(need, CountAvail(inv, \"MagiaRuniczna_Esencja\")") && k.Contains("essNeed > 0 && CountAvail(inv, \"MagiaRuniczna_Esencja\") < essNeed"),
                "Esencja też ze skrzyń (plan i rozliczenie)");
            // Each later search starts from the earlier anchor, and a missing anchor yields -1.
            // The chain therefore proves that the inventory take comes before the chest take
            // within RemoveExact.
            int ri = k.IndexOf("bool RemoveExact(Inventory inv, string prefab, int n, bool ingredient = true)", StringComparison.Ordinal);
            int qi = ri > 0 ? k.IndexOf("RemoveNamed(inv, prefab, fromInv)", ri, StringComparison.Ordinal) : -1;
            int ci = ri > 0 ? k.IndexOf("MagiaKociolek967Chests.Take(pl, shared, prefab, rest)", ri, StringComparison.Ordinal) : -1;
            T(ri > 0 && qi > ri && ci > qi, "pobranie: najpierw ekwipunek, potem skrzynie");
            // pobranie RemoveExact: zapis sztuk do _paidItems po pobraniu ze skrzyn
            T(ri > 0 && k.IndexOf("_paidItems.Add(new KeyValuePair<string, int>(prefab, took))", ri, StringComparison.Ordinal) > ci
                && k.IndexOf("MagiaKociolek967Rules.Settled(n, tookInv, tookCh)", ri, StringComparison.Ordinal) > ci,
                "zapłata zapisuje sztuki ze skrzyń (zwrot do ekwipunku)");
            // The marker ties chest use to the local player's own inventory.
            T(k.Contains("pl.GetInventory() == inv && MagiaKociolek967Chests.On"), "skrzynie tylko dla ekwipunku lokalnego gracza");
            // zwrot: zrzut na ziemie tylko reszta, nigdy cale n
            T(k.Contains("MagiaKociolek967Rules.DropAfterAdd(added, n, inv != null ? item.m_stack : n)") && !k.Contains("ItemDrop.DropItem(item, n,"),
                "zwrot: pełny ekwipunek = na ziemię tylko reszta");
            // Only absence is checked, so that the old inventory-only hint text and its helper are
            // gone.
            T(!k.Contains("bierze składniki tylko z ekwipunku") && !k.Contains("CfcHint966()"), "bez starej podpowiedzi „tylko z ekwipunku”");
            // Counting and taking must both use ChestTakeable, once with true and once with false,
            // and the actual removal must be a plain RemoveItem.
            T(ck.Contains("MagiaBookInventory.ChestTakeable(c, true)") && ck.Contains("MagiaBookInventory.ChestTakeable(c, false)")
                && ck.Contains("inv.RemoveItem(it, t)"), "skrzynie: przejęcie własności ZDO przy pobraniu, liczenie bez przejmowania, zwykłe RemoveItem");
            T(ck.Contains("MagiaCraftFromContainers.Nearby(p.transform.position)") && ck.Contains("MagiaCraftFromContainers.Present")
                && ck.Contains("UseCraftFromContainers"), "skrzynie z listy moda; bez moda nic");
            // Taking from chests must raise InvGuard and lower it again in a finally block, so the
            // counter is restored even when a take throws.
            T(ck.Contains("MagiaBookInventory.InvGuard++") && ck.Contains("finally { MagiaBookInventory.InvGuard--; }"), "InvGuard przy pobieraniu");
            T(cc.Contains("GetField(\"leaveOne\"") && cc.Contains("internal static bool LeaveOne") && ck.Contains("MagiaCraftFromContainers.LeaveOne"), "opcja LeaveOne moda respektowana");
            // The recipe marker requires an early return false, so the kettle path does not also
            // run the game's own resource consumption.
            T(Get("MagiaKociolek964Recipes.cs").Contains("return false; // nie rzemień od razu"), "Wytwórz przy kociołku nie odpala ConsumeResources gry (bez podwójnego pobrania przez CFC)");
            // wspolne Pay: tylko lokalny gracz, zwrot do ekwipunku, a nie pod nogi
            T(ck.Contains("internal static bool Pay(Inventory inv, string prefab, int n, Func<int> countInv, Func<int, int> takeInv, string who, string shared = null)")
                && ck.Contains("ReferenceEquals(me.GetInventory(), inv)") && ck.Contains("MagiaBifrostPiece.GiveBack(inv, prefab, n)"),
                "wspólne Pay: tylko lokalny gracz, zwrot do ekwipunku / pod nogi");
            // These positions inside the shared Pay must appear in this order: inventory take,
            // chest take, then refund.
            int pi = ck.IndexOf("internal static bool Pay(", StringComparison.Ordinal);
            int sk = pi > 0 ? ck.IndexOf("takeInv(fromInv)", pi, StringComparison.Ordinal) : -1;
            int chk = pi > 0 ? ck.IndexOf("Take(pl, sh, prefab, rest", pi, StringComparison.Ordinal) : -1;
            int rz = pi > 0 ? ck.IndexOf("RefundSources(bites, inv)", pi, StringComparison.Ordinal) : -1;
            // Either of two refund markers is accepted as the last step.
            if (rz < 0) rz = pi > 0 ? ck.IndexOf("GiveBack(inv, prefab, back, who)", pi, StringComparison.Ordinal) : -1;
            T(pi > 0 && sk > pi && chk > sk && rz > chk && ck.IndexOf("MagiaKociolek967Rules.Enough(own, inCh, cfc, n)", pi, StringComparison.Ordinal) < sk,
                "Pay: sprawdzenie całości, ekwipunek, skrzynie, przy niepełnym zwrot do źródła");
            // palenisko kotla: drewno: ekwipunek, skrzynie, zwrot przez ReturnFuel
            var ki = Get("MagiaKociolekOgien954.cs");
            T(ki.Contains("MagiaKociolek967Chests.Pay(inv, FuelPrefab967(), 1,") && ki.Contains("fromChest967") && ki.Contains("_fuelHeld = true"),
                "palenisko kociołka: drewno ze skrzyni, zwrot przez ReturnFuel");
            // The fuel take from chests must come after the guard that returns early while an
            // earlier fuel request is pending.
            int fp = ki.IndexOf("if (_fuelAsk != 0) return true;", StringComparison.Ordinal);
            T(fp > 0 && ki.IndexOf("MagiaKociolek967Chests.Pay(inv, FuelPrefab967()", StringComparison.Ordinal) > fp,
                "palenisko: skrzynia dopiero gdy nie czeka poprzednia prośba (bez podwójnego pobrania)");
            // studnia: ofiara z ekwipunku i skrzyn, oferta atomowa (sprawdzenie calosci przed pierwszym pobraniem)
            var sw = Get("MagiaStudnia963Piece.cs");
            // The offering code must take through the shared Pay and must contain the rollback
            // label, both found after the Consume signature.
            int cs = sw.IndexOf("bool Consume(Player p, MagiaStudnia963Rules.EventSpec ev, string trophyHint, out string usedTrophy)", StringComparison.Ordinal);
            T(cs > 0 && sw.IndexOf("MagiaKociolek967Chests.Pay(inv, name, c.Amount", cs, StringComparison.Ordinal) > cs
                && sw.IndexOf("Studnia Odyna (cofnięcie)", cs, StringComparison.Ordinal) > cs,
                "studnia: ofiara ekwipunek → skrzynie, całość albo nic z cofnięciem");
            // The refund must go by prefab name through GiveBack. The old AddItem with the shared
            // display name must be absent.
            T(sw.Contains("MagiaKociolek967Chests.GiveBack(inv, name, c.Amount, \"Studnia Odyna (zwrot)\")")
                && !sw.Contains("inv.AddItem(drop.m_itemData.m_shared.m_name, c.Amount"),
                "studnia: zwrot po nazwie prefabu (dawniej „$item_…” – ofiara znikała)");
            T(sw.Contains("if (CountItem(inv, name) < amount) return false;") && sw.Contains("TrophiesInChests967(inv, out chFirst)")
                && sw.Contains("MagiaKociolek967Chests.CountFor(inv, c.Item)"), "studnia: bez częściowego zabrania, panel liczy skrzynie i trofea");
            // Serce/Esencja na piedestal i oltarz ze skrzyni (zabranie serca przed zapisem, cofniecie, zwrot)
            var bp = Get("MagiaBifrostPedestalPiece.cs");
            // The essence count is the player's own essence plus the chest count. Own stock is
            // used first, and only then the shared Pay.
            T(bp.Contains("return own + MagiaKociolek967Chests.CountFor(inv, MagiaEssenceRules.PrefabName, MagiaEssenceRules.Token);")
                && bp.Contains("if (OwnEssence967(inv) >= n) return TakeOwnEssence967(inv, n);")
                && bp.Contains("MagiaKociolek967Chests.Pay(inv, MagiaEssenceRules.PrefabName, n, () => OwnEssence967(inv)"),
                "Esencja (piedestał, most, przejścia, Stół Norn): ekwipunek → skrzynie przez wspólne Pay");
            T(bp.Contains("\"Serce (piedestał)\", MagiaAltar.HeartToken") && bp.Contains("inChests967 < 1"), "Serce na piedestał ze skrzyni");
            var at = Get("MagiaAltarPiece.Transfer.cs");
            var ai = Get("MagiaAltarPiece.cs");
            // The altar heart label must appear before the write of the transfer key, so the heart
            // is taken before the request is stored.
            int ai2 = at.IndexOf("\"Serce (ołtarz)\"", StringComparison.Ordinal);
            int ai3 = at.IndexOf("p.m_customData[TransferKey500()] = ", StringComparison.Ordinal);
            T(ai2 > 0 && ai3 > ai2 && at.Contains("heartFromChest967") && ai.Contains("MagiaKociolek967Chests.CountFor(inv, MagiaAltar.HeartPrefabName, MagiaAltar.HeartToken)"),
                "Serce na ołtarz ze skrzyni, zabrane przed zapisem prośby");

            // --- jedna sciezka skrzyn: wszystkie wytwory placa CountAvail/PlanPay, bez dowozu ---
            var k_nt = Get("MagiaNornTable.cs");
            var k_pe = Get("MagiaPassageEssence936.cs");
            var k_tp = Get("MagiaBifrostTempPassage.cs");
            var k_bb = Get("MagiaBifrostPiece.cs");
            T(k_nt.Contains("MagiaBifrostPedestalPiece.TakeEssenceFrom(")
                && k_pe.Contains("MagiaBifrostPedestalPiece.TakeEssenceFrom(")
                && k_tp.Contains("MagiaBifrostPedestalPiece.TakeEssenceFrom(")
                && k_bb.Contains("MagiaBifrostPedestalPiece.TakeEssenceFrom("),
                "Stół Norn, przejście Q, tymczasowe przejście i most płacą przez TakeEssenceFrom");
            // A parallel path that carries items into the inventory must not exist in either file.
            T(!Get("MagiaBookInventory967.cs").Contains("BringToInventory967") && !Get("MagiaRules967.cs").Contains("PlanBring"),
                "jedna ścieżka skrzyń (bez równoległego dowozu do ekwipunku)");

            // --- wersje i notki ---
            T(csproj != null && AnyFrom967(v => MagiaVersionStamp.AtLeast(csproj, v)), "csproj 0.40.967");
            T(AnyFrom967(v => MagiaVersionStamp.AtLeast(Get("MagiaRunicznaPlugin.cs"), v)), "PluginVersion 0.40.967");
            T(mainChange != null && AnyFrom967(v => MagiaVersionStamp.ChangelogAtLeast(N(mainChange), v)), "CHANGELOG 0.40.967 na górze");
            // The package changelog is normalized once and must stay short, must not mention that
            // word in any case, and must carry no 0.40. numbers.
            var pk = N(pkgChange);
            T(pk.Length < 5000, "pkg CHANGELOG < 5000 znaków (" + pk.Length + ")");
            T(pk.IndexOf("eitr", StringComparison.OrdinalIgnoreCase) < 0, "pkg bez eitr");
            int acts = 0;
            // Each hit advances the search start by 5 characters so the same header is not counted
            // again. Exactly five headers are required.
            for (int i = 0; (i = pk.IndexOf("## Aktualizacja", i, StringComparison.Ordinal)) >= 0; i += 5) acts++;
            T(acts == 5 && pk.Contains("## Wcześniej"), "5 bloków Aktualizacja + Wcześniej");
            T(MagiaPkgNote4116.Current(pk), "0.41.16: stary nagłówek paczki odłożony, paczka zostaje krótka i bez numeru wersji");
            T(pk.IndexOf("0.40.", StringComparison.Ordinal) < 0, "pkg bez numerów wersji");
            T(MagiaPkgNote4116.Current(pk), "0.41.16: stary nagłówek paczki odłożony, paczka zostaje krótka i bez numeru wersji");

            // The outputs are filled only after every check has run, so detail either reads "OK
            // n/n" or lists each failed label.
            checks = n;
            detail = fail == 0 ? "OK " + n + "/" + n : "FAIL " + fail + "/" + n + " " + sb;
            return fail == 0;
        }

        // Sprawdza kolejno wersje 0.40.967 .. 0.40.990.
        private static bool AnyFrom967(Func<string, bool> atLeast)
        {
            // Tries "0.40.967" through "0.40.990", 24 candidates, and stops at the first one the
            // predicate accepts.
            for (int v = 967; v <= 990; v++) if (atLeast("0.40." + v)) return true;
            return false;
        }

        private static bool SameArr(int[] a, int[] b)
        {
            // Two null arrays compare equal, and a single null never does. Otherwise the lengths
            // and then each element are compared.
            if (a == null || b == null) return a == b;
            if (a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }
    }
}
