using System.Collections.Generic;
using System.Text;

namespace MagiaRuniczna
{
    // 0.40.818C — test stanu „kontra" dla bloku drugiego raportu szkiców (kod na żywym
    // serwerze dedykowanym, wiele graczy): 1) sprzątanie kręgów (36/197) nie biegnie
    // przy każdym wejściu/odrodzeniu na serwerze; 2) Gebo — przyjęte IQty odpowiada
    // tym, co realnie weszło; okno zdejmowane dopiero z pełnym potwierdzeniem; paczka
    // tylko w całości; 3) stałe znaki — nie więcej niż limit po przeładowaniu, także
    // postać poza zasięgiem; 4) klon biżuterii niesie najniższy ładunek; 5) HUD Runy
    // skanuje drzewo najwyżej co 30 klatek i tylko przy zmianie liczby wpisów; 6) HUD
    // paski ES szukane tylko gdy brakuje, raz na 2 s, wcale bez ExtraSlots; 7) kula
    // zdrowia przelicza teksturę tylko przy zmianie pasma; 8) przywołańcy — obciążenie
    // 3,5 Y/s wraca po przelogowaniu; 9) Mannaz/Ehwaz — RPC LMB tylko od gracza
    // w pobliżu celu; 10) dziennik MR_GeboOpJournal pamięta 256 operacji. Reguły na
    // modelu czystym; „stare" = zachowanie sprzed zlecenia.
    internal static class MagiaSelfTest818C
    {
        /// <summary>
        /// Same PASS/FAIL helper with the tag 0.40.818C.
        /// </summary>
        private static int Line(StringBuilder sb, bool ok, string text)
        {
            sb.AppendLine((ok ? "PASS " : "FAIL ") + "0.40.818C: " + text);
            return ok ? 0 : 1;
        }

        /// <summary>
        /// Each block has its own try. An exception in one is written as that block's FAIL line,
        /// and the blocks after it still run.
        /// </summary>
        internal static int Run(StringBuilder sb)
        {
            int f = 0;
            try
            {
                // 1) sprzątanie kręgów 36/197 — nie na serwerze / wyłączone.
                bool sweepOld = MagiaKragCleanup.ShouldRunOnSpawn_OLD(false, false);
                bool sweepNew = MagiaKragCleanup.ShouldRunOnSpawn(false, false);
                f += Line(sb, sweepOld && !sweepNew, "C1 sprzątanie kręgów 0.36.197 wyłączone (stare: skan świata przy każdym wejściu/odrodzeniu na serwerze dedykowanym)");
            }
            catch (System.Exception ex) { f += Line(sb, false, "C1 wyjątek " + ex.Message); }

            try
            {
                // 2) Gebo — przyjęte tyle, ile RZECZYWIŚCIE weszło.
                bool ackOld = MagiaGeboOpJournalRules.AckMeansDone_OLD(100, 999);
                bool ackNew = MagiaGeboOpJournalRules.AckMeansDone(100, 999);
                bool ackNew2 = MagiaGeboOpJournalRules.AckMeansDone(999, 999);
                bool ackOk = (ackOld && !ackNew) && ackNew2;
                f += Line(sb, ackOk, "C2 Gebo: przyjęto 100 z 999 → okno NIE jest czyszczone (stare: czyściło, 899 ginęło)");
                // The old Put accepted 100 of 999. movedOld is the remainder, 999 - 100 = 899, the
                // amount the 818C header says was lost.
                int movedOld = 999 - MagiaGeboOpJournalRules.PutAccepted_OLD(0, 999);
                int movedNew = MagiaGeboOpJournalRules.PutAccepted(0, 999);
                f += Line(sb, movedOld == 899 && movedNew == 999, "C2 Gebo: Put 999 do pustego slotu przyjmuje 999 (stare: 100)");
                // paczka wszystko-albo-nic + powtórka ReqId nie dubluje.
                MagiaGeboOpJournalRules.Slot[] slots = new MagiaGeboOpJournalRules.Slot[2];
                slots[0] = new MagiaGeboOpJournalRules.Slot { Prefab = "Coins", Count = 900, Quality = 1, Variant = 0, Payload = "" };
                slots[1] = MagiaGeboOpJournalRules.Slot.Empty;
                List<MagiaGeboOpJournalRules.Op> batchFit = new List<MagiaGeboOpJournalRules.Op>
                {
                    new MagiaGeboOpJournalRules.Op { ReqId = 9001L, Kind = 'P', Slot = 1, Prefab = "Wood", Count = 50, Quality = 1, Variant = 0, Payload = "" },
                    new MagiaGeboOpJournalRules.Op { ReqId = 9002L, Kind = 'P', Slot = 0, Prefab = "Coins", Count = 200, Quality = 1, Variant = 0, Payload = "" }
                };
                string reason = "";
                int expTotal;
                bool batchRej = MagiaGeboOpJournalRules.ApplyBatchAtomic(slots, batchFit, ref reason, out expTotal);
                bool batchRejNothing = slots[0].Count == 900 && slots[1].IsEmpty && reason == "" && expTotal == 0;
                // Only the second op is swapped for 99 Coins with a new ReqId. 900 + 99 = 999
                // fits, and Wood 50 goes into slot 1.
                batchFit[1] = new MagiaGeboOpJournalRules.Op { ReqId = 9003L, Kind = 'P', Slot = 0, Prefab = "Coins", Count = 99, Quality = 1, Variant = 0, Payload = "" };
                bool batchOk = MagiaGeboOpJournalRules.ApplyBatchAtomic(slots, batchFit, ref reason, out expTotal)
                    && slots[0].Count == 999 && slots[1].Count == 50 && expTotal == MagiaGeboOpJournalRules.ExpectedSum(batchFit);
                int expDup;
                // Reapplying the same ReqIds must still report success with the same expected
                // total, without adding the items a second time.
                bool batchDup = MagiaGeboOpJournalRules.ApplyBatchAtomic(slots, batchFit, ref reason, out expDup)
                    && slots[0].Count == 999 && slots[1].Count == 50 && expDup == expTotal;
                f += Line(sb, !batchRej && batchRejNothing && batchOk && batchDup, "C2 Gebo: paczka wszystko-albo-nic (nadmiar → nic nie zmienione, zwrot graczowi; powtórka nie dubluje)");
            }
            catch (System.Exception ex) { f += Line(sb, false, "C2 wyjątek " + ex.Message); }

            try
            {
                // 3) stałe znaki: nie więcej niż limit po przeładowaniu / faza 2.
                bool limOld = MagiaGlyphLimits.MayAddPermanent_OLD(2, 10, 10);
                bool limNew = MagiaGlyphLimits.MayAddPermanent(2, 10, 10);
                // przeładowanie: 12 wpisów, limit 10 → faza 2 obcina 2 (najnowsze).
                int n = 12;
                // Every entry has the same added time 0 and the same rune 10, so only the order of
                // the uids separates them. The highest indexes, 10 and 11, are the ones expected
                // to be cut.
                long[] uids = new long[n]; long[] added = new long[n]; int[] rune = new int[n]; bool[] remove = new bool[n];
                for (int i = 0; i < n; i++) { uids[i] = 100 + i; added[i] = 0; rune[i] = 10; }
                MagiaGlyphLimits.PlanPermanentExcess(uids, added, rune, remove, 10, 2500);
                int cut = 0;
                for (int i = 0; i < n; i++) if (remove[i]) cut++;
                bool p2bounded = remove[10] && remove[11] && !remove[0];
                f += Line(sb, limOld && !limNew && cut == 2 && p2bounded, "C3 stałe znaki: 12 w świecie → serwer usuwa 2 najnowsze; klient nie pozwoli na kolejny (stare: liczył tylko załadowane)");
            }
            catch (System.Exception ex) { f += Line(sb, false, "C3 wyjątek " + ex.Message); }

            try
            {
                // 4) klon — najniższy ładunek niesiony dalej.
                float cMaxOld = MagiaJewelryCloneMerge818.MergedCharge_OLD(10f, 50f);
                float cMaxNew = MagiaJewelryCloneMerge818.MergedCharge(10f, 50f);
                f += Line(sb, cMaxOld == 50f && cMaxNew == 10f, "C4 biżuteria: klon nie podbija ładunku (stare: brało większy)");
            }
            catch (System.Exception ex) { f += Line(sb, false, "C4 wyjątek " + ex.Message); }

            try
            {
                // 5) HUD: skan co 30 klatek (nie co klatkę) i tylko przy zmianie licznika.
                bool scanOld = MagiaHudCache818.NeedRescan_OLD(false, false, false, 101, 100, 30);
                bool scanNew = MagiaHudCache818.NeedRescan(false, false, false, 101, 100, 30);
                bool scanDueNew = MagiaHudCache818.NeedRescan(false, false, false, 130, 100, 30);
                bool invalmark = MagiaHudCache818.NeedRescan(false, false, true, 101, 100, 30);
                f += Line(sb, scanOld && !scanNew && scanDueNew && invalmark, "C5 HUD: skan drzewa najwyżej co 30 klatek albo przy zmianie liczby wpisów (stare: co klatkę)");
            }
            catch (System.Exception ex) { f += Line(sb, false, "C5 wyjątek " + ex.Message); }

            try
            {
                // 6) paski ES: szukane tylko gdy brak, raz na 2 s, ExtraSlots.
                bool findOld = MagiaHudBarFind818.ShouldFind_OLD(false, true, 5f, 0f);
                bool findNew = MagiaHudBarFind818.ShouldFind(false, true, 5f, 0f);
                bool findWait = MagiaHudBarFind818.ShouldFind(true, true, 5f, 6f);
                bool findDue = MagiaHudBarFind818.ShouldFind(true, true, 6f, 6f);
                bool findNoMod = MagiaHudBarFind818.ShouldFind(true, false, 9f, 0f);
                f += Line(sb, findOld && !findNew && !findWait && findDue && !findNoMod, "C6 HUD: paski ES szukane tylko gdy brak, raz na 2 s, wcale bez ExtraSlots (stare: co klatkę)");
            }
            catch (System.Exception ex) { f += Line(sb, false, "C6 wyjątek " + ex.Message); }

            try
            {
                // 7) kula zdrowia: pasmo HP, 1 HP to nie brak zmiany.
                bool bandBug = !(MagiaHealthOrbBand818.Band_OLD(50, 20, 100) == MagiaHealthOrbBand818.Band_OLD(50, 20, 101));
                // Band(a, b, c): going from 100 to 101 in the third argument with the first
                // argument unchanged must keep the band. Changing the first argument from 50 to 51
                // must change it.
                bool bandFix = MagiaHealthOrbBand818.Band(50, 20, 100) == MagiaHealthOrbBand818.Band(50, 20, 101);
                bool bandCross = !(MagiaHealthOrbBand818.Band(50, 20, 100) == MagiaHealthOrbBand818.Band(51, 20, 101));
                f += Line(sb, bandBug && bandFix && bandCross, "C8 kula zdrowia: zmiana o 1 HP w tym samym paśmie nie przelicza tekstury (stare: przeliczała)");
            }
            catch (System.Exception ex) { f += Line(sb, false, "C8 wyjątek " + ex.Message); }

            try
            {
                // 8) przywołańcy: obciążenie wraca po relogu; wcześniejszy zegar nie przycina.
                string enc = SummonBurdenSave818.Encode(12345L, 77u, 3.5f, 0L, false, "ra_minion", "ra_expire_ms")
                    + "|" + SummonBurdenSave818.Encode(12345L, 78u, 2f, 1000L, false, "ra_minion", "ra_expire_ms");
                float burdenOld = SummonBurdenSave818.BurdenAfterRelog_OLD(5.5f);
                float burdenNew = SummonBurdenSave818.BurdenAfterRelog(enc, 5000L);
                long aId; uint aZdo; float aBurden; long aExpire; bool aFinite; string aKind, aField;
                bool decOk = SummonBurdenSave818.Decode(enc.Split('|')[0], out aId, out aZdo, out aBurden, out aExpire, out aFinite, out aKind, out aField)
                    && aId == 12345L && aZdo == 77u && aBurden == 3.5f && aKind == "ra_minion";
                // Expire 0 is restored as now plus the duration, 5000 + 1000 = 6000. A stored
                // expire later than that, such as 9000, is kept as it is.
                bool expireOk = SummonBurdenSave818.RestoredExpire(0L, 5000L, 1000L) == 6000L
                    && SummonBurdenSave818.RestoredExpire(9000L, 5000L, 1000L) == 9000L;        // wcześniej trwałe — nie przycinaj
                f += Line(sb, burdenOld == 0f && System.Math.Abs(burdenNew - 3.5f) < 0.001f && decOk && expireOk,
                    "C9 przywołańcy: obciążenie 3,5 Y/s wraca po przelogowaniu (stare: 0)");
            }
            catch (System.Exception ex) { f += Line(sb, false, "C9 wyjątek " + ex.Message); }

            try
            {
                // 9) Mannaz/Ehwaz — LMB tylko od gracza w pobliżu celu.
                bool rpcOld = LmbSenderRules818.Accept_OLD(false, 999f, 55f);
                bool rpcNew = LmbSenderRules818.Accept(false, 999f, 55f);
                bool rpcFar = LmbSenderRules818.Accept(true, 200f, 55f);
                bool rpcNear = LmbSenderRules818.Accept(true, 30f, 55f);
                f += Line(sb, rpcOld && !rpcNew && !rpcFar && rpcNear, "C10 Mannaz/Ehwaz: RPC tylko od gracza w pobliżu celu (stare: od każdego)");
            }
            catch (System.Exception ex) { f += Line(sb, false, "C10 wyjątek " + ex.Message); }

            try
            {
                // 10) dziennik pamięta 256 operacji (48 zawodziło dla spóźnionej paczki).
                string memKeep = "", memOld = "";
                // Both journals receive the same 100 ids, 5001 to 5100. After the last call, the
                // capped journal (48) must no longer contain 5001, while the other must still
                // contain it.
                for (int i = 1; i <= 100; i++)
                {
                    memKeep = MagiaGeboOpJournalRules.RememberKeep(memKeep, 5000L + i, 1, 48);
                    memOld = MagiaGeboOpJournalRules.Remember(memOld, 5000L + i, 1);
                }
                int slot;
                bool keepHas = MagiaGeboOpJournalRules.TryGet(memKeep, 5001L, out slot);
                bool oldHas = MagiaGeboOpJournalRules.TryGet(memOld, 5001L, out slot);
                f += Line(sb, !keepHas && oldHas, "C12 Gebo: dziennik pamięta 256 operacji (stare: 48 – spóźniona paczka stosowała się drugi raz)");
            }
            catch (System.Exception ex) { f += Line(sb, false, "C12 wyjątek " + ex.Message); }

            return f;
        }
    }
}
