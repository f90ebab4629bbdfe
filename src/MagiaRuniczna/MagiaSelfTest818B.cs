using System.Collections.Generic;
using System.Text;

namespace MagiaRuniczna
{
    // 0.40.818B — test stanu „kontra" dla bloku pierwszego raportu szkiców:
    // 1) wspólny przetwornik nie blokuje wznowienia/poboru innemu graczowi;
    // 2) osierocone Ładowanie świata może przejąć inny gracz; 3) seq płatności
    // i jednorazowy commit; 4) OnReturn bez Esencji z niczego, komenda, zasięg i kształt
    // zdalnej płatności RPC cyklu; 5) bank przepływu zerowany przy zmianie przetwornika;
    // 6) DeathKeep: zrzut całego stosu + oczekujące z poprzedniej śmierci; 7) wyzwolenie
    // MR_EnchZabicie tylko od właściciela celu; 8) CFC: przetwornik wykluczony; 9) Isaz
    // – jeden wpis na wiązkę. Reguły liczone na modelu czystym; „stare" = zachowanie
    // sprzed zlecenia.
    internal static class MagiaSelfTest818B
    {
        /// <summary>
        /// Same PASS/FAIL helper as in 818A, with the block tag 0.40.818B.
        /// </summary>
        private static int Line(StringBuilder sb, bool ok, string text)
        {
            sb.AppendLine((ok ? "PASS " : "FAIL ") + "0.40.818B: " + text);
            return ok ? 0 : 1;
        }

        /// <summary>
        /// Unlike 818C, one try covers every check. The first exception stops the rest and adds a
        /// single failure that names the exception type.
        /// </summary>
        internal static int Run(StringBuilder sb)
        {
            int f = 0;
            try
            {
                // 1) Wspólny przetwornik: każdy gracz może wznowić i pobrać Esencję.
                bool sharedStart = MagiaConverterShared818.MayControl_OLD(9L, 5L, false);
                bool sharedStart2 = MagiaConverterShared818.MayControl_NEW(9L, 5L, false);
                f += Line(sb, !sharedStart && sharedStart2, "B1 wspólny: wznowienie przez innego gracza (OLD blokada, NEW pozwala)");
                bool sharedTake = MagiaConverterShared818.MayTake_OLD(9L, 5L);
                bool sharedTake2 = MagiaConverterShared818.MayTake_NEW(9L, 5L);
                f += Line(sb, !sharedTake && sharedTake2, "B1 wspólny: odbiór Esencji przez każdego (OLD 'take denied', NEW ok)");

                // 2) Osierocone Ładowanie świata: nie-właściciel może przejąć.
                bool orphanLoad = MagiaConverterShared818.MayChargeFrame_OLD(5L, 9L);
                bool orphanLoad2 = MagiaConverterShared818.MayChargeFrame_NEW(5L, 9L);
                f += Line(sb, !orphanLoad && orphanLoad2, "B2 osierocone Ładowanie: inny gracz ładuje (OLD pasek stoi)");

                // 3) Seq płatności: powtórka nie księguje drugi raz, kolejna wpłata przyjęta;
                //    commit liczony tylko raz.
                int unused;
                int payAmount;
                // A payment with seq 3 when 3 was the last seen must be refused as a repeat. Seq 4
                // is accepted and reports the full amount of 50 through payAmount.
                bool payRepeat = MagiaConverterCyclePayRules.AcceptPay_NEW(1L, 1L, 50, 3L, 3L, out unused);
                bool payNext = MagiaConverterCyclePayRules.AcceptPay_NEW(1L, 1L, 50, 4L, 3L, out payAmount);
                long ignored;
                int commitFirst, commitSecond;
                bool commitAgain;
                // Only the combined commitFirst + commitSecond == 0 and commitAgain == false are
                // checked. The other out values go into scratch variables.
                MagiaConverterCycleRules.CommitResult(7L, 7L, 0, 0, 10, out ignored, out commitFirst, out commitSecond, out unused, out commitAgain);
                f += Line(sb, !payRepeat && payNext && payAmount == 50 && !commitAgain && commitFirst + commitSecond == 0,
                    "seq płatności i jednorazowy commit zachowane");

                // 4) OnReturn - bez Esencji z niczego. Komenda, zasięg i kształt
                //    zdalnej płatności RPC cyklu.
                int retNoItem = MagiaConverterShared818.AcceptReturn_OLD(500, 0, 0L, 77L);
                int retNoItemNew = MagiaConverterShared818.AcceptReturn_NEW(500, 0, 0L, 77L);
                // Expected results: no item returns 0, the sender's own item returns the item's
                // 20, and a different owner id returns 0.
                int retStrayItem = MagiaConverterShared818.AcceptReturn_NEW(500, 20, 77L, 77L);
                int retOtherLimit = MagiaConverterShared818.AcceptReturn_NEW(5, 20, 88L, 77L);
                f += Line(sb, retNoItem == 500 && retNoItemNew == 0 && retStrayItem == 20 && retOtherLimit == 0,
                    "B3 OnReturn: bez Esencji z niczego (OLD 500, NEW 0/limit 20/obcy 0)");
                bool pack = MagiaConverterShared818.ValidCmd(1) && MagiaConverterShared818.ValidCmd(3) && !MagiaConverterShared818.ValidCmd(0) && !MagiaConverterShared818.ValidCmd(99);
                bool porange = MagiaConverterShared818.InRange(3f, 8f) && !MagiaConverterShared818.InRange(30f, 8f) && !MagiaConverterShared818.InRange(float.NaN, 8f);
                // A remote payment needs seq > 0 and an amount in 0..100. 100 passes and 101
                // fails. The local form (true) is accepted with seq 0.
                bool payShape = MagiaConverterShared818.RemotePayShapeOk(true, 10L, 0L) && !MagiaConverterShared818.RemotePayShapeOk(false, 10L, 0L)
                    && !MagiaConverterShared818.RemotePayShapeOk(false, -1L, 5L) && !MagiaConverterShared818.RemotePayShapeOk(false, 101L, 5L)
                    && MagiaConverterShared818.RemotePayShapeOk(false, 100L, 5L);
                f += Line(sb, pack && porange && payShape, "B3 RPC cyklu: komenda 1..3, zasięg, kwota 0..100, zdalnie seq>0");

                // 5) Aktywny przepływ zerowany przy zmianie przetwornika (stare: przeniesienie id).
                bool bankKept = MagiaConverterShared818.BankReset_OLD(111L, 1L, 222L, 1L);
                bool bankReset = MagiaConverterShared818.BankReset_NEW(111L, 1L, 222L, 1L);
                bool bankSame = !MagiaConverterShared818.BankReset_NEW(111L, 1L, 111L, 1L);
                f += Line(sb, !bankKept && bankReset && bankSame, "B5 bank przepływu zerowany przy zmianie przetwornika");

                // 6) DeathKeep — całe stosy do Zwoju Zachowania + oczekujące z poprzedniej.
                bool stackAll = MagiaFix818B.DropCount_OLD(50) == 1 && MagiaFix818B.DropCount_NEW(50) == 50
                    && MagiaFix818B.DropCount_NEW(0) == 1;
                f += Line(sb, stackAll, "B10 DeathKeep: zrzut całego stosu (OLD 1 z 50)");
                List<int> held = new List<int> { 1, 2 };
                List<int> wear = new List<int> { 3 };
                int mergeOld = MagiaFix818B.MergeHeld_OLD(held, wear).Count;
                int mergeNew = MagiaFix818B.MergeHeld_NEW(held, wear).Count;
                // A null held list must be treated as empty, so only the one worn item remains.
                int mergeFresh = MagiaFix818B.MergeHeld_NEW<int>(null, wear).Count;
                f += Line(sb, mergeOld == 1 && mergeNew == 3 && mergeFresh == 1, "B11 DeathKeep: oczekujące z poprzedniej śmierci dołączone (OLD 1, NEW 3)");

                // 7) Wyzwolenie Mannaz/Ehwaz tylko od właściciela celu.
                bool mrsNpc = MagiaFix818B.KillSenderOk_OLD(true, 10L, 99L);
                bool mrsNpc2 = !MagiaFix818B.KillSenderOk(true, 10L, 99L);
                f += Line(sb, mrsNpc && mrsNpc2
                    && MagiaFix818B.KillSenderOk(true, 10L, 10L) && MagiaFix818B.KillSenderOk(false, 0L, 99L),
                    "B12 MR_EnchZabicie: tylko od właściciela celu");

                // 8) CFC: przetwornik wykluczony jak szafa.
                f += Line(sb, MagiaFix818B.CfcAllow_OLD(false, true) && !MagiaFix818B.CfcAllow_NEW(false, true)
                    && MagiaFix818B.CfcAllow_NEW(false, false), "B13 CFC: przetwornik wykluczony (jak szafa)");

                // 9) Isaz: dokładnie jeden wpis na wiązkę strzał (progi 0.5/1/1.5/2/2.5).
                int oldAzTrips = 0, azTrips = 0;
                float last = 0f;
                // Five hits at 0.5 s steps form one volley. The new rule must log once and the old
                // rule five times. last moves forward after each pair of calls.
                float[] hits = new float[] { 0.5f, 1.0f, 1.5f, 2.0f, 2.5f };
                for (int i = 0; i < hits.Length; i++)
                {
                    if (MagiaFix818B.IsazLog_OLD(last, hits[i])) oldAzTrips++;
                    if (MagiaFix818B.IsazLog_NEW(last, hits[i])) azTrips++;
                    last = hits[i];
                }
                f += Line(sb, oldAzTrips == 5 && azTrips == 1, "B14 Isaz: jeden wpis na wiązkę (OLD 5)");
            }
            catch (System.Exception ex)
            {
                sb.AppendLine("FAIL 0.40.818B: wyjątek " + ex.GetType().Name + ": " + ex.Message);
                f++;
            }
            return f;
        }
    }
}
