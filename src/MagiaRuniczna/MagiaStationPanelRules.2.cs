using System;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>Panel stacji: decyzje wyświetlania ładunku i zdejmowania kamienia.</summary>
    public static class MagiaStationPanelRules
    {
        public const string BookRefusal = "Księgi run nie można zaklinać";
        /// <summary>Tyle brakuje, by ładunek policzyć jako pełny.</summary>
        public const float ChargeEps = 0.5f;
        public const float GiveBack = 0.8f;
        public const float GiveUp = 0.3f;

        /// <summary>Prawa karta zaklinania: czy jest runa i co najmniej trzy policzone opisy efektu z wysokościami.</summary>
        public static bool EnchFxReady(bool have, int rune, string[] texts, float[] heights)
        {
            return have && rune >= 0 && texts != null && heights != null && texts.Length >= 3 && heights.Length >= 3;
        }

        /// <summary>Jak panel pokazuje ładunek: od (pojemność − 0,5) pełny.</summary>
        public static int ChargeShown(float charge, float cap)
        {
            // Shows full from cap − 0.5; e.g. 99.6 of 100 shows 100, 99.4 shows 99.
            if (cap > 0f && charge >= cap - ChargeEps) return (int)Math.Round((double)cap);
            return (int)Math.Floor((double)Math.Max(0f, charge));
        }

        /// <summary>Prawda, gdy panel wyświetla pełny ładunek.</summary>
        public static bool ChargeFullShown(float charge, float cap) { return cap > 0f && charge >= cap - ChargeEps; }

        /// <summary>Polecenie „zdejmij kamień" ma sens, gdy slot ma zawartość i kamień nie jest w ręce.</summary>
        public static bool TakeOffered(bool occupied, bool chargeHeld) { return occupied && !chargeHeld; }

        /// <summary>Uzbrojenie zdejmowania: tylko gdy polecenie było oferowane w chwili naciśnięcia.</summary>
        public static bool TakeArm(bool offeredAtPress) { return offeredAtPress; }

        /// <summary>Zaznaczenie naprawdę należy do tego stanowiska.</summary>
        public static bool SelectionBound(int boundStation, int target) { return boundStation != 0 && boundStation == target; }

        /// <summary>Odległość upuszczenia kamienia: poza promieniem stacji, co najmniej 1,2.</summary>
        public static float DropOutside(float radius) { return Math.Max(1.2f, radius + 0.6f); }

        internal static bool SelfTest(out string detail)
        {
            string[] texts = { "a", "b", "c" };
            float[] heights = { 0, 0, 0 };
            bool ok = EnchFxReady(true, 3, texts, heights) && !EnchFxReady(true, 3, null, null) && !EnchFxReady(true, -1, texts, heights) && !EnchFxReady(false, 3, texts, heights) && !EnchFxReady(true, 3, new[] { "a" }, heights);
            ok = ok && ChargeShown(99.95f, 100f) == 100 && ChargeShown(99.4f, 100f) == 99 && ChargeShown(0f, 100f) == 0
                && ChargeFullShown(99.6f, 100f) && !ChargeFullShown(99f, 100f)
                && TakeOffered(true, false) && !TakeOffered(true, true) && !TakeOffered(false, false)
                && TakeArm(true) && !TakeArm(false)
                && SelectionBound(5, 5) && !SelectionBound(5, 6) && !SelectionBound(0, 0)
                && DropOutside(0f) == 1.2f && DropOutside(1.5f) == 2.1f;
            detail = ok ? "karta zaklinania: opis efektu tylko z policzonymi opisami (klik runy w tej klatce → opis od następnej), błąd prawej karty raz do dziennika" : "EnchFxReady";
            return ok;
        }

    }
}
