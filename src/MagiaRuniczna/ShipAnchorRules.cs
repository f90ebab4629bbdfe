/*
 * Pure rules for an anchor that ties a ship to an altar, with no game state of its own. Cost
 * clamps a configured price. CanAnchor, PoolAfterAnchor and PoolAfterRefund gate the payment and
 * move the altar's pool. Settle and Settle818 decide when a pending request has resolved: the
 * first by a ship flag or a timeout, the second by matching operation ids. AcceptAnchor818 and
 * AcceptLegacySet818 filter incoming requests. Hover, Label, LayoutGroup and ButtonHeight feed the
 * UI, and SelfTest runs worked cases through all of these.
 */
using System;
using System.Globalization;

namespace MagiaRuniczna
{
    // Kotwica statku przy ołtarzu: właściciel płaci koszt ze skarbca ołtarza,
    // zdjęcie kotwicy jest darmowe, a zakotwiczony statek jest chroniony przed rozbiórką.
    internal static class ShipAnchorRules
    {
        internal const string OnKey   = "StatekKotwicaV1";
        internal const string CostKey = "StatekKotwicaKosztV1";
        /// <summary>
        /// Cost falls back to DefaultCost for invalid input and never returns more than MaxCost.
        /// </summary>
        internal const float  DefaultCost = 100f;
        internal const float  MaxCost     = 10000f;

        // Liczby tekstowe w tym kontrakcie są zawsze w CultureInfo.InvariantCulture.
        internal const string ZShip = "mr_kot";
        internal const string RpcAsk = "MR_OltarzKotwica";
        internal const string RpcSet = "MR_StatekKotwica";
        internal const float ConfirmSeconds = 3f;
        internal const string LabelOff = "Zdejmij kotwicę";
        internal const string HoverOn  = "Kotwica – statek zakotwiczony";
        internal const string HoverOff = "Kotwica – statek niezakotwiczony";

        internal const string RpcSet818 = "MR_StatekKotwica818";
        internal const string ZAltarOp = "mr_kot_op";
        internal const string ZAltarOpCost = "mr_kot_opc";
        internal const string ZShipRes = "mr_kot_res";
        internal const string ZShipResV = "mr_kot_resv";
        internal const float ResendSeconds = 3f;
        internal const float LiftRange = 30f;

        // Koszt z konfiguracji: NaN, nieskończoność lub ujemny -> domyślny, powyżej maksimum -> maksimum.
        internal static float Cost(float raw)
        {
            // Examples: Cost(-1) and Cost(NaN) give 100, Cost(1e9) gives 10000, and Cost(0) passes
            // through as a free anchor.
            if (float.IsNaN(raw) || float.IsInfinity(raw) || raw < 0f) return DefaultCost;
            if (raw > MaxCost) return MaxCost;
            return raw;
        }

        /// <summary>
        /// Only a flag of exactly 1 counts as held, and only while the feature is on; flag 0 or 2
        /// gives false.
        /// </summary>
        internal static bool Held(bool on, int flag) { return on && flag == 1; }

        internal static bool CanAnchor(bool on, bool held, bool pending, float pool, float cost)
        {
            // The 0.0001 margin lets a pool equal to the cost pass despite float rounding, while
            // 99.9 against 100 fails. A NaN pool or NaN cost makes the comparison false, so
            // anchoring is refused.
            return on && !held && !pending && !float.IsNaN(pool) && pool + 0.0001f >= cost;
        }

        internal static float PoolAfterAnchor(float pool, float cost)
        {
            // Floors at zero, so a short pool cannot go negative: 150 - 100 gives 50, and 60 - 100
            // gives 0.
            return Math.Max(0f, pool - cost);
        }

        internal static float PoolAfterRefund(float pool, float cost, float cap)
        {
            // The refund is capped at cap, but a pool already above cap is kept rather than cut.
            // Examples: 50 + 100 gives 150; 1150 + 100 is capped to 1200; 1300 stays 1300. For a
            // non-negative cost the result is never below pool.
            return Math.Min(pool + cost, Math.Max(cap, pool));
        }

        // 0: nadal czekam; 1: statek zatwierdził; 2: czas minął.
        internal static int Settle(bool pending, float now, float until, bool shipHeld)
        {
            // With nothing pending the answer is always 0. A held ship beats the timeout, so
            // Settle(true, 5, 4, true) gives 1, not 2.
            if (!pending) return 0;
            if (shipHeld) return 1;
            return now >= until ? 2 : 0;
        }

        // 0 czeka, 1 przypięty, 2 nie przypięty.
        internal static int Settle818(long op, long shipRes, int shipResV)
        {
            // Op 0 means no operation. A ship result carrying another op id keeps waiting, and any
            // result value other than 1 or 2 also keeps waiting.
            if (op == 0L || shipRes != op) return 0;
            if (shipResV == 2) return 2;
            if (shipResV == 1) return 1;
            return 0;
        }

        // Host przyjmuje tylko bieżącą operację właściciela ołtarza, dla wolnego lub tego samego statku.
        internal static bool AcceptAnchor818(long sender, long altarOwner, long op,
                                             long altarOp, long altarShipUser, long altarShipId,
                                             long shipUser, long shipId)
        {
            // The request must come from a non-zero sender who owns the altar and must carry the
            // altar's current op, so a request with an older op is rejected. The altar must then
            // be free (both ids zero) or already bound to this very ship.
            if (op == 0L || sender == 0L || sender != altarOwner || altarOp != op) return false;
            return (altarShipUser == 0L && altarShipId == 0L) ||
                   (altarShipUser == shipUser && altarShipId == shipId);
        }

        // Stary RPC stanu przyjmowany tylko przy zdjęciu kotwicy i od nadawcy w pobliżu.
        internal static bool AcceptLegacySet818(int on, bool senderNear)
        {
            // Only a lift (on == 0) is accepted this way, and only from a nearby sender.
            return on == 0 && senderNear;
        }

        /// <summary>
        /// CanLift and RemovalLocked share one predicate: a held anchor can be lifted and also
        /// blocks removal.
        /// </summary>
        internal static bool CanLift(bool on, bool held) { return on && held; }
        internal static bool RemovalLocked(bool on, bool held) { return on && held; }

        internal static string Hover(bool held)
        {
            return held ? HoverOn : HoverOff;
        }

        internal static string Label(bool held, float cost)
        {
            // The cost is rounded with Math.Round's default to-even mode, so 100.5 shows as 100.
            // It is formatted invariantly, so the label reads the same in every culture.
            return held ? LabelOff : "Zakotwicz (" + ((int)Math.Round(cost)).ToString(CultureInfo.InvariantCulture) + ")";
        }

        // Poziomy rząd: ikona kotwicy i przycisk, wyśrodkowane w prostokącie.
        internal static void LayoutGroup(float brW, float brH, float iconSide, float gap,
                                         float btnW, float btnH, out float ix, out float iy,
                                         out float bx, out float by)
        {
            // Every size is clamped to at least 1 and the gap to at least 0, so the centring math
            // never sees zero or negative sizes.
            if (brW < 1f) brW = 1f;
            if (brH < 1f) brH = 1f;
            if (iconSide < 1f) iconSide = 1f;
            if (btnW < 1f) btnW = 1f;
            if (btnH < 1f) btnH = 1f;
            if (gap < 0f) gap = 0f;
            float total = iconSide + gap + btnW;
            // Worked case from SelfTest: width 700 and total 80 + 12 + 200 = 292 give startX 204.
            // A group wider than the rect gives a negative startX.
            float startX = (brW - total) * 0.5f;
            float cy = brH * 0.5f;
            ix = startX;
            // Icon and button share the vertical centre: with height 170, cy is 85, the icon top
            // is 45, and the 48-high button's top is 61.
            iy = cy - iconSide * 0.5f;
            bx = startX + iconSide + gap;
            by = cy - btnH * 0.5f;
        }

        internal static float ButtonHeight(float fontSize, float iconSide, float rowH)
        {
            // Example: font 18 gives 18 * 1.55 + 10 = 37.9, icon 80 gives 49.6, and the larger
            // value wins. With rowH 170 the 156.4 cap does not bite; with rowH 40 the cap is 36.8.
            // A rowH of 8 or less disables the cap, and the 28 floor applies last, even over the
            // cap.
            float need = fontSize * 1.55f + 10f;
            float asset = iconSide * 0.62f;
            float h = Math.Max(need, asset);
            if (rowH > 8f) h = Math.Min(h, rowH * 0.92f);
            return Math.Max(28f, h);
        }

        internal static bool SelfTest(out string detail)
        {
            // Checks are combined with &=, so all of them run and one failure turns the result
            // false. detail names no individual failing case.
            bool ok = true;
            ok &= Cost(float.NaN) == DefaultCost && Cost(-1f) == DefaultCost
                && Cost(float.PositiveInfinity) == DefaultCost && Cost(0f) == 0f
                && Cost(250f) == 250f && Cost(1e9f) == MaxCost;
            ok &= Held(true, 1) && !Held(false, 1) && !Held(true, 0) && !Held(true, 2);
            ok &= CanAnchor(true, false, false, DefaultCost, DefaultCost)
                && !CanAnchor(true, false, false, 99.9f, DefaultCost)
                && !CanAnchor(true, true, false, 500f, DefaultCost)
                && !CanAnchor(true, false, true, 500f, DefaultCost)
                && !CanAnchor(false, false, false, 500f, DefaultCost);
            ok &= PoolAfterAnchor(150f, 100f) == 50f && PoolAfterAnchor(60f, 100f) == 0f;
            ok &= PoolAfterRefund(50f, 100f, 1200f) == 150f
                && PoolAfterRefund(1150f, 100f, 1200f) == 1200f
                && PoolAfterRefund(1300f, 100f, 1200f) == 1300f;
            ok &= Settle(false, 9f, 1f, true) == 0 && Settle(true, 1f, 4f, false) == 0
                && Settle(true, 1f, 4f, true) == 1 && Settle(true, 4f, 4f, false) == 2
                && Settle(true, 5f, 4f, true) == 1;
            ok &= CanLift(true, true) && !CanLift(true, false) && !CanLift(false, true);
            ok &= RemovalLocked(true, true) && !RemovalLocked(true, false) && !RemovalLocked(false, true);
            ok &= Label(false, 100f) == "Zakotwicz (100)" && Label(true, 100f) == LabelOff
                && Hover(true) == HoverOn && Hover(false) == HoverOff;
            float ix, iy, bx, by;
            LayoutGroup(700f, 170f, 80f, 12f, 200f, 48f, out ix, out iy, out bx, out by);
            // Checks that the group's centre lies on the rect's horizontal centre.
            ok &= Math.Abs(ix + (80f + 12f + 200f) * 0.5f - 700f * 0.5f) < 0.01f;
            ok &= Math.Abs(bx - (ix + 80f + 12f)) < 0.01f;
            ok &= Math.Abs(iy + 40f - (by + 24f)) < 0.01f;
            ok &= ButtonHeight(18f, 80f, 170f) >= 37.89f;
            ok &= ButtonHeight(18f, 80f, 40f) <= 36.81f;
            detail = ok ? "koszt, flaga, płatność i zwrot, zdjęcie za darmo, blokada rozbiórki, teksty, layout grupy 685" : "BŁĄD reguł kotwicy";
            return ok;
        }
    }
}
