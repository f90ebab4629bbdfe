/*
 * Self-checks the bind-rune duration bookkeeping without the game engine. It drives a BindLoadBook
 * through use, a time shift, save and reload, and an EnergyBurdens set through add and remove,
 * comparing each result with fixed expected numbers. Each check bumps the counter, and only the
 * first failure's message is kept. The method returns true with a summary naming the check count
 * when no check failed.
 */
using System;
using System.Collections.Generic;

namespace MagiaRuniczna
{
    // 0.42.214 — ustawy wysokiej magii, blok 9.
    // Tu tylko samotest decyzji i zapisu bez silnika gry.
    internal static class Keep551Rules
    {
        internal static bool SelfTest(out string detail)
        {
            string fail = null;
            int checks = 0;

            var book = new BindLoadBook();
            book.Use(27, 29, 0f);
            var burdens = new EnergyBurdens();
            burdens.Set(Flow549Rules.Id(27), 2f, GraceMode.None);
            burdens.Set("utrzymanie:kregi", 1.5f, GraceMode.None);
            burdens.Remove("utrzymanie:kregi");
            checks++;
            // Expects 290 s left at time 10 after a use at time 0, so the full span is 300 s.
            // Removing the circle entry must leave the rune's burden in place and must not make
            // NextVictim550 return anything.
            if (!book.Has(27) || Math.Abs(book.Remaining(27, 10f) - 290f) > 0.001f
                || !burdens.Has(Flow549Rules.Id(27))
                || burdens.NextVictim550(0f, null) != null)
                fail =
                    "usunięcie kręgu nie skraca 5 min, wpis bindruny nie jest ofiarą";
            book.Shift(60f);
            checks++;
            if (Math.Abs(book.Remaining(27, 70f) - 290f) > 0.001f
                && fail == null)
                fail = "przerwa bez gracza nie zjada czasu";

            book.Use(26, 29, 100f);
            string saved = book.Save(130f);
            var reloaded = new BindLoadBook();
            checks++;
            // Entry order in the saved text is not fixed, so both orders are accepted. 230 and 270
            // are the seconds left at time 130: the first use was at 0 plus the 60 s shift, the
            // second at 100.
            if (saved != "27:230;26:270" && saved != "26:270;27:230" && fail == null)
                fail = "zapis: " + saved;
            checks++;
            if (reloaded.Load(saved, 5000f) != 2
                || Math.Abs(reloaded.Remaining(27, 5000f) - 230f) > 0.06f
                || Math.Abs(reloaded.Remaining(26, 5000f) - 270f) > 0.06f)
                if (fail == null) fail = "odczyt po relogu: tyle, ile zostało";
            checks++;
            // Of the four entries only 28:9999 is expected to count, and its time must come back
            // capped at 300 s.
            if (reloaded.Load("x;27:abc;26:-5;28:9999", 0f) != 1
                || Math.Abs(reloaded.Remaining(28, 0f) - 300f) > 0.001f)
                if (fail == null) fail = "zły zapis pomijany, najwyżej 5 min";
            checks++;
            if (new BindLoadBook().Save(0f) != "" && fail == null)
                fail = "pusty zapis";

            detail = fail == null
                ? "bindruna trwa pełne 5 min (" + checks + " sprawdzeń)"
                : fail;
            return fail == null;
        }
    }
}
