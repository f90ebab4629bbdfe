/*
 * Turns progress and total into a clamped 0–100 percent and a ten-cell coloured bar with that
 * percent after it, and self-checks both.
 */
using System;
using UnityEngine;

namespace MagiaRuniczna
{
    internal static class MagiaKociolekPasekRules
    {
        internal const int Kratki = 10;

        /// <summary>0..100, obcięte do zakresu. Bez tego 150% daje 10 kratek + "150%",
        /// a postęp ujemny daje ujemną liczbę kratek.</summary>
        internal static int Procent(double postep, double calosc)
        {
            // A zero, negative or NaN total, or NaN progress, returns 0 instead of dividing.
            if (!(calosc > 0) || double.IsNaN(postep)) return 0;
            double p = postep / calosc;
            if (p < 0) p = 0;
            if (p > 1) p = 1;
            return (int)Math.Floor(p * 100.0);
        }

        internal static string Pasek(double postep, double calosc)
        {
            int pct = Procent(postep, calosc);
            // Filled cells use integer division: 30% fills 3 of 10 and leaves 7 grey, and 99%
            // still fills only 9.
            int wyp = pct * Kratki / 100;
            return "<color=#7fd0ff>" + new string('■', wyp) + "</color><color=#555555>"
                   + new string('■', Kratki - wyp) + "</color> " + pct + "%";
        }

        internal static bool SelfTest(out string why)
        {
            why = "procent";
            // Covers a plain value, an over-full value and a zero total.
            if (Procent(0, 100) != 0 || Procent(50, 100) != 50 || Procent(150, 100) != 100 || Procent(5, 0) != 0) return false;
            why = "pasek";
            if (!Pasek(30, 100).Contains("■■■</color>") || !Pasek(30, 100).EndsWith(" 30%")) return false;
            why = "pasek ok"; return true;
        }
    }
}
