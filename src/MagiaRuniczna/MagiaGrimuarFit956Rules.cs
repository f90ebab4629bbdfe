/*
 * Sizes grimoire buttons and fonts to the measured width of their labels. ButtonWidth widens the
 * base width to fit the text plus a 28-unit margin, within a minimum and a maximum. FitFont
 * shrinks the font in proportion when the text still does not fit, down to MinFont. SelfTest
 * checks both against fixed widths.
 */
using System;
using System.Text;

using BepInEx;
using HarmonyLib;
using Jotunn.Extensions;
using UnityEngine;

namespace MagiaRuniczna
{
    // Grimuar dopasowuje szerokość przycisków i wielkość czcionki do długości napisów.
    internal static class MagiaGrimuarFit956Rules
    {
        internal const float Breath = 28f;
        internal const int MinFont = 12;
        internal static float ButtonWidth(float textW, float baseW, float min, float max)
        {
            if (max < min) max = min;
            // A max below min is raised to min first. Example: text 360, base 300, range 260–520
            // gives max(300, 388) = 388, capped at 520.
            return Math.Min(Math.Max(Math.Max(min, Math.Min(baseW, max)), textW + Breath), max);
        }
        internal static int FitFont(float textW, float availW, int fs)
        {
            if (fs <= 0 || textW <= 0f || availW <= 0f || textW <= availW) return fs;
            // Example: 500 wide into 400 at size 26 gives floor(26 × 0.8) = 20. A result below 12
            // becomes 12, unless the original size is already smaller.
            int f = (int)Math.Floor(fs * (availW / textW));
            if (f < MinFont) f = Math.Min(fs, MinFont);
            return Math.Min(fs, f);
        }
        internal static bool SelfTest(out string detail)
        {
            var sb = new StringBuilder(); bool ok = true;
            Action<bool,string> T = delegate(bool c, string n){ if(!c){ ok=false; sb.Append("BŁĄD "+n+"; ");} };
            T(Math.Abs(ButtonWidth(150,300,260,420)-300) < 0.01f, "krótki napis – szerokość bez zmian");
            T(Math.Abs(ButtonWidth(360,300,260,520)-388) < 0.01f, "długi napis – przycisk rośnie");
            T(Math.Abs(ButtonWidth(900,300,260,520)-520) < 0.01f, "bardzo długi – najwyżej max");
            T(FitFont(300,400,26) == 26, "mieści się – czcionka bez zmian");
            { int f = FitFont(500,400,26); T(f < 26 && 500f*f/26f <= 400.01f, "nie mieści się – czcionka proporcjonalnie mniejsza ("+f+")"); }
            T(FitFont(5000,100,26) == MinFont, "dolna granica czcionki");
            detail = ok ? "ok" : sb.ToString(); return ok;
        }
    }
}
