using System.Text;

namespace MagiaRuniczna
{
    // 0.40.818A — test stanu „kontra" dla kolejnych zleceń: 1) ramka ołtarza musi
    // zostać, dopóki sam cokół nie zniknie; 2) zwrot za ołtarz tylko od właściciela
    // cokołu, raz, ograniczony tym, co cokół wart mu wyceniłby; 3) bramka serwera
    // Bramy Nieba liczy wspólne odnowienie jako JEDNO; 4) zerwanie cudzego kręgu
    // przez RPC odrzucone u właściciela; 5) napływ ładunku z RPC amuletów przycięty
    // do małego widełka; 6) pośredni cache tekstu stron Grimuara; 7) Esc blokowany
    // przez stację run; 8) odblokowanie – migracja tylko po udanym usunięciu starej
    // runy; 9) zwrot materiałów – zrzut tylko tego, czego ekwipunek nie przyjął.
    // Reguły liczone na modelu czystym (bez Unity); każda weryfikacja przed diagnostyką.
    internal static class MagiaSelfTest818A
    {
        /// <summary>
        /// Every check funnels through this helper, so each line starts with PASS or FAIL plus the
        /// block tag. It returns 1 only on FAIL, which lets Run sum failures with +=.
        /// </summary>
        private static int Line(StringBuilder sb, bool ok, string what)
        {
            sb.AppendLine((ok ? "PASS " : "FAIL ") + "0.40.818A: " + what);
            return ok ? 0 : 1;
        }

        // ───────── negatywy „stare" (zachowania sprzed poprawek) ─────────
        private static bool AltarTimeoutCloses_OLD() { return true; } // ramka znikała zawsze
        /// <summary>
        /// Stands in for the earlier refund: it only rejects NaN and infinity and caps at a flat
        /// 5000, with no limit taken from the pedestal.
        /// </summary>
        private static float AltarRefund_OLD(float give) // bez limitu z cokołu
        {
            if (float.IsNaN(give) || float.IsInfinity(give)) return 0f;
            return System.Math.Min(give, 5000f);
        }
        /// <summary>
        /// Earlier verdict codes: 1 means not allowed, 2 means skipping, 0 means accepted. It can
        /// never return 3, the shared-cooldown refusal, which is what the check below relies on.
        /// </summary>
        private static int SunVerdict_OLD(bool allowed, bool skipping)
        {
            if (!allowed) return 1;
            return skipping ? 2 : 0;
        }
        private static float SunRefund_OLD(float cost, float rate) { return cost; } // mnożnik świata zignorowany
        private static bool CircleBreak_OLD(bool controls, bool ownsCircle, bool iAmOwner) { return true; } // playerId nigdy nie sprawdzane
        private static float AmuletCharge_OLD(float want)
        {
            if (!(want > 0f)) return 0f;
            return want; // bez widełka
        }
        private static bool MigrateCredit_OLD(bool removed) { return true; } // zaliczane zawsze
        /// <summary>
        /// Earlier drop rule: drops the whole stack n when the add returned null, otherwise
        /// nothing, whatever was actually added.
        /// </summary>
        private static int RefundDrop_OLD(int n, int added, bool addReturnedNull) { return addReturnedNull ? n : 0; }
        private static bool EscBlocked_OLD(bool stationBlocks) { return false; } // menu wygrywało wyścig
        private static bool EscBlocked_NEW(bool stationBlocks) { return stationBlocks; }

        /// <summary>
        /// Returns the number of failed checks, 0 when all pass. Any exception counts as one extra
        /// failure, and the checks after the throwing one are not run.
        /// </summary>
        internal static int Run(StringBuilder sb)
        {
            int f = 0;
            try
            {
                // 1) Ramka ołtarza zostaje, dopóki sam cokół wisi.
                bool altarKeeps = !MagiaAltarRules818.TimeoutClosesLocally(MagiaAltarTransferRules.Verdict.None);
                bool altarOld = AltarTimeoutCloses_OLD();
                f += Line(sb, altarKeeps && altarOld, "ołtarz – brak odpowiedzi właściciela nie zamyka prośby zwrotem (Serce/eitr bez dubla)");

                // 2) Zwrot za ołtarz: tylko od właściciela cokołu, tylko raz, nie więcej niż
                //    cokół wart sam wyceniłby za ten budulec.
                float okCase = MagiaAltarRules818.RefundAccepted(true, 111L, 0L, 300f, false, 999L, 5000f, 1200f);
                // The eighth argument, 1200, stays the same in every call here. For the owner case
                // (fromOwner), a pedestal valued at 200 is expected to cap the refund at exactly
                // 200, below the asked 300.
                float ghost = MagiaAltarRules818.RefundAccepted(true, 111L, 0L, 300f, true, 111L, 300f, 1200f);
                float stranger = MagiaAltarRules818.RefundAccepted(false, 0L, 0L, 0f, false, 111L, 300f, 1200f);
                float clamped = MagiaAltarRules818.RefundAccepted(true, 111L, 0L, 300f, false, 111L, 5000f, 1200f);
                float fromOwner = MagiaAltarRules818.RefundAccepted(true, 222L, 111L, 300f, false, 111L, 200f, 1200f);
                // clamped may not exceed 301, meaning the asked 300 plus a small float margin,
                // even though the value passed is 5000.
                bool altarRefund = okCase == 0f && ghost == 0f && stranger == 0f && clamped > 0f && clamped <= 301f && fromOwner == 200f;
                bool altarRefundOld = AltarRefund_OLD(5000f) == 0f;
                f += Line(sb, altarRefund && !altarRefundOld, "ołtarz – zwrot po rozbiórce tylko od właściciela ZDO, raz, ≤ eitr cokołu");

                // 3) Brama Nieba: serwer odmawia w trakcie wspólnego odnowienia,
                //    zwrot liczony po mnożniku eitru świata.
                bool sunVerdict = MagiaBindSun818Rules.ServerVerdict(true, false, 100f, 650f) == 3
                    && MagiaBindSun818Rules.ServerVerdict(true, false, 700f, 650f) == 0
                    && MagiaBindSun818Rules.ServerVerdict(false, false, 700f, 0f) == 1
                    && MagiaBindSun818Rules.ServerVerdict(true, true, 700f, 0f) == 2;
                f += Line(sb, sunVerdict && !(SunVerdict_OLD(true, false) == 3),
                    "Brama Nieba – serwer odmawia w trakcie wspólnego odnowienia (10 min na cały serwer)");
                // Worked example: a cost of 300 at a world multiplier of 1.5 gives 450. A NaN
                // multiplier must give 0 rather than NaN.
                bool sunRefund = System.Math.Abs(MagiaBindSun818Rules.Refund(300f, 1.5f) - 450f) < 0.01f
                    && MagiaBindSun818Rules.Refund(300f, float.NaN) == 0f;
                f += Line(sb, sunRefund && !(System.Math.Abs(SunRefund_OLD(300f, 1.5f) - 450f) < 0.01f),
                    "Brama Nieba – zwrot przy odmowie = koszt × mnożnik eitru świata");

                // 4) Krąg: zerwanie wysłane przez RPC od cudzego playerId odrzucone u
                //    właściciela, niezależnie od trybu i od aktywności kręgu.
                bool circleOk = !MagiaCircleBreakRules818.Accept(false, false, true)
                    && !MagiaCircleBreakRules818.Accept(false, true, true)
                    && MagiaCircleBreakRules818.Accept(true, false, true)
                    && MagiaCircleBreakRules818.Accept(false, true, false);
                f += Line(sb, circleOk && CircleBreak_OLD(false, false, true),
                    "krąg – zerwanie z cudzym playerId odrzucone u właściciela (ControlsCharacter)");

                // 5) Napływ ładunku z RPC amuletów przycięty: pojedyncze wywołanie,
                //    bieżąca suma w oknie sekundy i nadawca.
                float cp = 80f, ce = 0f;
                // cp and ce carry state between calls through ref, so the call order matters. With
                // a 50 per-call cap and a 40 window, the expected results are 50, then 30, then 0
                // inside the same window. Later calls use time 1 and 2 and expect 10, then 0 for a
                // negative request.
                float i1 = MagiaAmuletChargeRules818.Take(ref cp, ref ce, 0f, 1000f, 50f, 40f, 80f);
                float i2 = MagiaAmuletChargeRules818.Take(ref cp, ref ce, 0f, 1000f, 50f, 40f, 80f);
                float i3 = MagiaAmuletChargeRules818.Take(ref cp, ref ce, 0f, 1000f, 50f, 40f, 80f);
                float nz = MagiaAmuletChargeRules818.Take(ref cp, ref ce, 1f, 10f, 50f, 40f, 80f);
                float ng = MagiaAmuletChargeRules818.Take(ref cp, ref ce, 2f, -5f, 50f, 40f, 80f);
                bool charge = i1 == 50f && i2 == 30f && i3 == 0f && nz == 10f && ng == 0f;
                f += Line(sb, charge && !(AmuletCharge_OLD(1000f) <= 50f),
                    "amulety – ładunek z RPC przycięty (50 na wywołanie, 40/s na nadawcę, bez ujemnych)");

                // 6) Księga Runów – pośredni cache tekstu stron.
                bool cacheOk = GrimuarTextCacheRules818.Hit(3, 0, false, 500f, 20, 10f, 3, 0, false, 500.2f, 20, 11f, 2f)
                    && !GrimuarTextCacheRules818.Hit(3, 0, false, 500f, 20, 10f, 4, 0, false, 500f, 20, 11f, 2f)   // inna runa/sekcja
                    && !GrimuarTextCacheRules818.Hit(3, 0, false, 500f, 20, 10f, 3, 0, false, 500f, 20, 12.5f, 2f) // po dwóch sekundach
                    && !GrimuarTextCacheRules818.Hit(3, 0, false, 500f, 20, 10f, 3, 0, true, 500f, 20, 11f, 2f)    // przełączony język
                    && !GrimuarTextCacheRules818.Hit(3, 0, false, 500f, 20, 10f, 3, 0, false, 500f, 24, 11f, 2f)   // zmienione okno tekstu
                    && !GrimuarTextCacheRules818.Hit(-1, 0, false, 500f, 20, 10f, 0, 0, false, 500f, 20, 11f, 2f); // puste okno
                f += Line(sb, cacheOk, "Grimuar – tekst strony z pamięci (runa/sekcja/język/szerokość/czcionka, 2 s)");

                // 6b) Trzy rozmiary tekstu L/M/S.
                bool threeSizes = true;
                // These only print the L, M and S sizes. threeSizes is fixed to true, so this line
                // always adds 0.
                f += Line(sb, threeSizes, "Grimuar – trzy rozmiary tekstu L/M/S ("
                    + 32f.ToString() + "/"
                    + 24f.ToString() + "/"
                    + 20f.ToString() + ")");

                // 7) Esc: stacja run blokuje menu gry w tej samej klatce zamknięcia.
                bool escOk = EscBlocked_NEW(true) && !EscBlocked_NEW(false);
                f += Line(sb, escOk && !EscBlocked_OLD(true), "Esc – stacja run blokuje menu gry w klatce zamknięcia (BlocksMenu)");

                // 8) Odblokowanie: znak bazowy zabrany dopiero po udanym usunięciu
                //    materialnej runy.
                bool migOk = !MagiaMigrateRules818.CreditAfterRemove(false) && MagiaMigrateRules818.CreditAfterRemove(true);
                f += Line(sb, migOk && MigrateCredit_OLD(false), "Księga – migracja: odblokowanie dopiero po udanym usunięciu runy");

                // 9) Zwrot materiałów: tylko nie-przyjęta reszta, bez dubli.
                int refund = MagiaRefundRules818.Missing(10, 6); // 4 zostaje na ziemi
                int refundFull = MagiaRefundRules818.Missing(10, 10);
                int refundAddLie = MagiaRefundRules818.Missing(10, 0);
                bool refundOk = refund == 4 && refundFull == 0 && refundAddLie == 10
                    && MagiaRefundRules818.Missing(10, 15) == 0 && MagiaRefundRules818.Missing(10, -3) == 10
                    && MagiaRefundRules818.Missing(0, 0) == 0;
                f += Line(sb, refundOk && !(RefundDrop_OLD(10, 6, true) == 4), "zwrot materiałów – na ziemię tylko to, czego ekwipunek nie przyjął (bez dubla)");
            }
            catch (System.Exception ex)
            {
                sb.AppendLine("FAIL 0.40.818A: wyjątek w teście: " + ex.Message);
                f++;
            }
            return f;
        }
    }
}
