using System;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace MagiaRuniczna
{
    // Bifrost.RangeOverlay: zasięg WYPRAWY na dużej mapie.
    //
    //  - Koło zasięgu widać tylko przy wyborze celu (Choosing) na DUŻEJ mapie.
    //  - Punkty POZA zasięgiem zostają widoczne, ale są wygaszane.
    //  - Pomost urządzenia nie podlega limitowi zasięgu punktów.
    //  - Promień koła i grubość konturu liczone są we współrzędnych mapy.

    internal static class MagiaBifrostRangeOverlayRules
    {
        internal static readonly int DefaultPointRangeMeters = 3000;
        internal static readonly string RangeCfgKey          = "BifrostZasiegWyprawyV3";

        internal const float OutlineMinHalfLegacy   = 3.5f;
        internal const float OutlineRadiusFracLegacy = 0.025f;
        internal const float OutlineThinFactor      = 3f; // 1/3 dawnej grubości.

        // -- fakt 1: CZY OVERLAY WOGÓLE POWSTANIE ------------------------
        //
        // Tylko przy wyborze celu i tylko na dużej mapie.
        internal static bool OverlayOn(bool choosing, bool largeMap)
        {
            // Non-short-circuit '&' on two bools gives the same result as '&&'; the overlay exists
            // only when both flags are true.
            return choosing & largeMap;
        }

        // -- fakt 2/3: ZASIĘG I GRANICA ----------------------------------

        // Czy punkt leży W zasięgu. rangeMeters < 0 znaczy blokadę.
        internal static bool PointInRange(int rangeMeters, float distanceMeters)
        {
            // A negative range means range is unset, so every point is out of range, even one at
            // distance zero.
            if (rangeMeters < 0) return false;
            // The 0.001 m tolerance accepts float rounding at the edge: 3000.0 is in range, 3000.5
            // is not.
            return distanceMeters <= rangeMeters + 0.001f;
        }


        // Zasięg w metrach jako promień koła na mapie: metry → piksele tekstury → UV → współrzędne prostokąta mapy.
        internal static float RadiusInMap(float rangeMeters, float pixelSize, float texSize, float uvSpan, float rectSpan)
        {
            // Any non-positive scale would divide by zero or flip the sign, so it yields radius 0,
            // which means no circle.
            if (rangeMeters < 0f || pixelSize <= 0f || texSize <= 0f || uvSpan <= 0f || rectSpan <= 0f) return 0f;
            // Example: 3000 m / 1 m per pixel / 10000 px / uv span 1 * rect 500 = 150 map units.
            return rangeMeters / pixelSize / texSize / uvSpan * rectSpan;
        }

        // Połowa grubości konturu: dawna grubość (ułamek mniejszego promienia, nie mniej niż minimum) podzielona przez OutlineThinFactor.
        internal static float OutlineHalfWidth(float rx, float ry)
        {
            // The thinner axis decides, so an elliptical circle never gets an outline wider than
            // its short radius allows.
            float r = rx < ry ? rx : ry;
            if (r < 0f) r = 0f;
            float half = r * OutlineRadiusFracLegacy;
            if (half < OutlineMinHalfLegacy) half = OutlineMinHalfLegacy;
            // Example: r=400 gives 400*0.025=10, /3 ≈ 3.33; r=10 gives 0.25, raised to 3.5, /3 ≈
            // 1.17.
            return half / OutlineThinFactor;
        }

        // Czytelny podpis zasięgu dla UI.
        internal static string RangeCaption(int rangeMeters)
        {
            if (rangeMeters < 0)
                return "Zasięg wyprawy nieustawiony — skok do punktu zablokowany";
            return "Zasięg wyprawy: " + rangeMeters + " m";
        }

        // -- zbiór kontrolny ---------------------------------------------

        internal static bool SelfTest(out string why)
        {
            why = "";
            // Overlay tylko w Choosing na dużej mapie; we wszystkich innych przypadkach brak.
            if (!OverlayOn(true, true) || OverlayOn(true, false) || OverlayOn(false, true) || OverlayOn(false, false))
            { why = "overlay tylko Choosing + duża mapa"; return false; }

            // Domyślny zasięg i klucz konfiguracji.
            int target = DefaultPointRangeMeters;
            // The default range and key are pinned here; changing either one without updating this
            // check fails the self-test.
            if (target != 3000 || RangeCfgKey != "BifrostZasiegWyprawyV3")
            { why = "domyślny zasięg to nowy klucz V3=3000"; return false; }
                if (!PointInRange(target, 3000.0f) ||  PointInRange(target, 3000.5f) ||  PointInRange(-1, 10f) || !PointInRange(target, 0f))
                { why = "punkt: 3000 m, -1 blokuje"; return false; }

            // Pomost urządzenia ma własny wyjątek od limitu punktów;
            // zwykłe punkty poza kołem są wygaszane.
            if (!DeviceBridgeIgnoresRange() || ShouldDimPoint(target, 9000f, true) || !ShouldDimPoint(target, 9000f, false))
            { why = "most bez limitu; punkt poza kołem ściemniony"; return false; }


            // Promień na mapie: 3000 m przy pikselu 1 m, tekstura 10000, prostokąt 500.
            if (Math.Abs(RadiusInMap(3000f, 1f, 10000f, 1f, 500f) - 150f) > 0.01f)
            { why = "promień na mapie"; return false; }
            if (RadiusInMap(-1f, 1f, 1000f, 1f, 100f) != 0f)
            { why = "brak koła gdy zasięg nieustawiony"; return false; }

            // Komunikat: jawnie podaje zasięg albo mówi, że skok jest zablokowany.
            if (RangeCaption(3000).IndexOf("3000", StringComparison.Ordinal) < 0)
            { why = "podpis zasięgu"; return false; }
            if (RangeCaption(-1).IndexOf("zablokowany", StringComparison.OrdinalIgnoreCase) < 0)
            { why = "podpis zasięgu"; return false; }

            // Grubość konturu: 1/3 dawnej grubości, także przy minimalnej grubości.
            float legacy = 400f * OutlineRadiusFracLegacy;
            if (legacy < OutlineMinHalfLegacy) legacy = OutlineMinHalfLegacy;
            // The outline check recomputes the legacy width independently and requires exactly one
            // third of it.
            if (Math.Abs(OutlineHalfWidth(400f, 400f) * 3f - legacy) > 0.001f)
            { why = "kontur koła 1/3 grubości 905"; return false; }
            if (OutlineHalfWidth(10f, 10f) > OutlineMinHalfLegacy / 3f + 0.01f)
            { why = "minimalna grubość też 1/3"; return false; }

            why = "zasięg wyprawy 3000 m na mapie Bifrostu, M bez zmian, most bez limitu, cieńszy kontur";
            return true;
        }

        // Pomost urządzenia pomija zasięg punktów.

        internal static bool DeviceBridgeIgnoresRange() { return true; }

        // Czy wygasić punkt: poza zasięgiem wyprawy, chyba że to miejsce
        // pomostu urządzenia, które limitu nie ma.
        internal static bool ShouldDimPoint(int rangeMeters, float distanceMeters, bool isDeviceSpot)
        {
            // Device bridge spots are never dimmed, however far away they are.
            if (isDeviceSpot && DeviceBridgeIgnoresRange()) return false;
            return !PointInRange(rangeMeters, distanceMeters);
        }
    }
}
