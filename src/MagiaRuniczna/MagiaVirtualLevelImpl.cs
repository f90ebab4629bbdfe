/*
 * Holds two small rule sets, each with a self-test. VirtualLevelRules lifts a level to a given
 * maximum when its switch is on. OwnModsRules decides from a scope number when its Off result
 * holds and when the book goes without eitr. Each SelfTest walks a fixed set of cases and returns
 * the first failing message, or a count of checks when all pass.
 */
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using RuneOfEihwaz;
using UnityEngine;

namespace MagiaRuniczna
{
    internal static class VirtualLevelRules
    {
        internal const string OnKey = "PoziomWirtualnyV1";

        /// <summary>
        /// When on, Clamp returns max for any level, including 0. Unlock returns max only from
        /// level 1 upward, so level 0 stays 0: Unlock(0, 4, true) is 0 and Unlock(2, 4, true) is 4.
        /// </summary>
        internal static int Clamp(int level, int max, bool on) => on ? max : level;
        internal static int Unlock(int level, int max, bool on) => on && level >= 1 ? max : level;

        /// <summary>
        /// Checks that levels 0..5 are unchanged when switched off, then the on cases for Clamp and
        /// Unlock, including that level 0 stays locked under Unlock.
        /// </summary>
        internal static bool SelfTest(out string detail)
        {
            detail = null;
            string bad = null;
            int n = 0;
            { n++; }
            for (int i = 0; i <= 5; i++)
            { n++; if (Clamp(i, 4, false) != i || Unlock(i, 4, false) != i) { if (bad == null) bad = "wyłączone: poziom bez zmian (" + i + ")"; } }
            {
                n++;
                if (Clamp(1, 4, true) != 4 || Clamp(2, 4, true) != 4
                    || Clamp(4, 4, true) != 4 || Clamp(3, 3, true) != 3)
                { if (bad == null) bad = "włączone: poziom z przedmiotu = maksymalny"; }
            }
            {
                n++;
                if (Unlock(0, 4, true) != 0 || Unlock(1, 4, true) != 4
                    || Unlock(2, 4, true) != 4 || Unlock(4, 4, true) != 4)
                { if (bad == null) bad = "włączone: odblokowana run = maksymalny, zablokowana zostaje 0"; }
            }
            detail = bad == null ? "poziom wirtualny (" + n + " sprawdzeń)" : bad;
            return bad == null;
        }
    }

    internal static class OwnModsRules
    {
        internal const string OffKey = "ZdejmijModyEitruV1";
        internal const int ScopeY = 6;

        /// <summary>
        /// True only when switched on and the scope is at least 6, so Off(5, true) and Off(8,
        /// false) are both false.
        /// </summary>
        internal static bool Off(int scope, bool on) => on && scope >= ScopeY;

        // Księga jest bez eitru od zakresu 2; klucz tego nie zmienia.
        internal static bool BookEitrOff(int scope, bool on) =>
            scope >= 2 || Off(scope, on);

        /// <summary>
        /// Sweeps scopes -1..8 with the switch both off and on, comparing Off with scope &gt;= 6
        /// and BookEitrOff with scope &gt;= 2.
        /// </summary>
        internal static bool SelfTest(out string detail)
        {
            detail = null;
            string bad = null;
            int n = 0;
            n++;
            for (int s = -1; s <= 8; s++)
            {
                n++;
                if (Off(s, false) && bad == null)
                    bad = "wyłączone = nic nie zdjęte (zakres " + s + ")";
                n++;
                if (Off(s, true) != (s >= ScopeY) && bad == null)
                    bad = "włączone: zdjęte tylko od zakresu 6 (" + s + ")";
            }
            for (int s = -1; s <= 8; s++)
            {
                n++;
                if (BookEitrOff(s, false) != (s >= 2) && bad == null)
                    bad = "0.40.521: Księga bez eitru w trybie przepływu (zakres " + s + ")";
                n++;
                if (BookEitrOff(s, true) != (s >= 2) && bad == null)
                    bad = "0.40.521: klucz nie zmienia trybu eitru (zakres " + s + ")";
            }
            detail = bad == null ? "zdjęcie własnych modyfikacji eitru (" + n + " sprawdzeń)" : bad;
            return bad == null;
        }
    }
}
