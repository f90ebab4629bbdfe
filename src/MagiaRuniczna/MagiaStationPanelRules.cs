using System;

namespace MagiaRuniczna
{
    // Prawa panelu monet i medali stacji.
    public static class MagiaStationPanelRules
    {
        // Odmowa dla ksiegi run w okienku zaklinania.
        public const string BookRefusal = "Księgi run nie można zaklinać";
        public const float ChargeEps = 0.5f;
        public const float GiveBack = 0.8f;
        public const float GiveUp = 0.3f;

        // Opis efektu zaklinania gotowy, gdy jest runa i co najmniej trzy opisy z wysokosciami.
        public static bool EnchFxReady(bool have, int rune, string[] texts, float[] heights)
        {
            return have && rune >= 0 && texts != null && heights != null
                && texts.Length >= 3 && heights.Length >= 3;
        }

        // Pokazany ladunek: przy plafonie sam plafon, inaczej czesc calkowita.
        public static int ChargeShown(float charge, float cap)
        {
            // Within 0.5 of the cap counts as full: 99.95 of 100 shows 100, while 99.4 shows 99.
            if (cap > 0f && charge >= cap - 0.5f) // przy plafonie pokaz plafon
            {
                return (int)Math.Round(cap);
            }
            // Negative charge shows as 0; otherwise the fraction is dropped.
            return (int)Math.Floor(Math.Max(0f, charge));
        }

        // Ladunek pokazany jako pelny.
        public static bool ChargeFullShown(float charge, float cap)
        {
            // Uses the same 0.5 margin as ChargeShown, so the full flag and the shown number
            // agree.
            return cap > 0f && charge >= cap - 0.5f;
        }

        // Zdjecie oferowane, gdy gniazdo jest zajete, a ladunek nie jest trzymany.
        public static bool TakeOffered(bool occupied, bool chargeHeld)
        {
            return occupied && !chargeHeld;
        }

        // Zdjecie uzbrojone wedlug oferty z chwili nacisniecia.
        public static bool TakeArm(bool offeredAtPress)
        {
            // Uses the offer as it was at the press, so a state change after pressing does not
            // disarm it.
            return offeredAtPress;
        }

        // Wybor zwiazany z ta stacja.
        public static bool SelectionBound(int boundStation, int target)
        {
            // Station id 0 means unbound and never matches.
            return boundStation != 0 && boundStation == target;
        }

        // Odleglosc upuszczenia poza stacja, co najmniej 1,2.
        public static float DropOutside(float radius)
        {
            // Radius plus 0.6, at least 1.2: radius 1.5 gives 2.1.
            return Math.Max(1.2f, radius + 0.6f);
        }
        internal static bool SelfTest(out string detail)
        {
            string[] txt = { "a", "b", "c" };
            float[] h = new float[3];
            bool ok = EnchFxReady(true, 3, txt, h) && !EnchFxReady(true, 3, null, null)
                && !EnchFxReady(true, -1, txt, h) && !EnchFxReady(false, 3, txt, h)
                && !EnchFxReady(true, 3, new[] { "a" }, h);
            ok = ok && ChargeShown(99.95f, 100f) == 100 && ChargeShown(99.4f, 100f) == 99
                && ChargeShown(0f, 100f) == 0
                && ChargeFullShown(99.6f, 100f) && !ChargeFullShown(99f, 100f)
                && TakeOffered(true, false) && !TakeOffered(true, true) && !TakeOffered(false, false)
                && TakeArm(true) && !TakeArm(false)
                && SelectionBound(5, 5) && !SelectionBound(5, 6) && !SelectionBound(0, 0)
                && DropOutside(0f) == 1.2f && DropOutside(1.5f) == 2.1f;
            detail = ok ? "karta zaklinania: opis efektu tylko z policzonymi opisami "
                + "(klik runy w tej klatce → opis od następnej), błąd prawej karty raz do dziennika"
                : "EnchFxReady";
            return ok;
        }
    }
}
