using System;

namespace MagiaRuniczna
{
    // 0.40.939: wynik prośby do stołu Norn i zwrot esencji za to, czego nie udało się stworzyć.
    internal static class MagiaNorn939Rules
    {
        internal enum Outcome { Success, Partial, Failed }

        /// <summary>
        /// asked creatures wanted, made those that appeared. Nothing made of a creature request
        /// fails in full; fewer than asked is partial. A weather request (asked = 0) with no zone
        /// on the top (zoneFailed) fails too.
        /// </summary>
        internal static Outcome Judge(int asked, int made, bool zoneFailed)
        {
            if (zoneFailed) return Outcome.Failed;
            if (asked <= 0) return Outcome.Success;
            if (made <= 0) return Outcome.Failed;
            return made < asked ? Outcome.Partial : Outcome.Success;
        }

        /// <summary>
        /// Essence back for the missing part, halves rounded up: 10 paid, 2 of 4 made gives 5;
        /// 5 paid, 1 of 3 gives 3. Never below 0 nor above what was paid.
        /// </summary>
        internal static int PartialRefund(int paid, int asked, int made)
        {
            if (paid <= 0 || asked <= 0) return 0;
            int missing = Math.Max(0, Math.Min(asked, asked - Math.Max(0, made)));
            if (missing == 0) return 0;
            // Liczba całkowita: (paid * missing) / asked z połówką w górę.
            long num = (long)paid * missing * 2 + asked;
            int back = (int)(num / (2L * asked));
            return Math.Max(0, Math.Min(paid, back));
        }
    }
}
