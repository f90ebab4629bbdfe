/*
 * Maps the separate wear hotkeys for necklace and ring: which one an Alt-held key press selects,
 * and whether that press should be kept from the hotbar. The three key-name constants are stored
 * as strings. SelfTest checks the mapping and the exhaustive truth table, counting each check.
 */
namespace MagiaRuniczna
{
    internal static class WearKeyRules
    {
        internal const string OnKey = "OsobneKlawiszeNoszeniaV1";
        internal const string NecklaceKey = "KlawiszNaszyjnikaV1";
        internal const string RingKey = "KlawiszPierscieniaV1";

        internal const int Alpha1 = 49;
        internal const int Alpha8 = 56;

        /// <summary>
        /// Keys 49..56 map to hotbar slots 1..8 (50 gives 2); anything else gives 0, meaning no
        /// slot.
        /// </summary>
        internal static int HotbarIndex(int keyCode)
        {
            return keyCode >= Alpha1 && keyCode <= Alpha8 ? keyCode - Alpha1 + 1 : 0;
        }

        /// <summary>
        /// Returns 0 for nothing, 1 for the necklace, 2 for the ring; the necklace wins when both
        /// keys are down.
        /// </summary>
        internal static int Which(bool enabled, bool altHeld, bool necklaceDown, bool ringDown)
        {
            if (!enabled || !altHeld)
            {
                return 0;
            }

            if (necklaceDown)
            {
                return 1;
            }

            return ringDown ? 2 : 0;
        }

        internal static bool SwallowHotbar(
            bool enabled, bool altHeld, bool inputFree, int index,
            int necklaceIndex, int ringIndex)
        {
            // index > 0 keeps an unassigned binding (0) from swallowing anything even when both
            // assigned indices are also 0.
            return enabled && altHeld && inputFree && index > 0
                && (index == necklaceIndex || index == ringIndex);
        }

        internal static bool SelfTest(out string detail)
        {
            detail = null;
            string bad = null;
            int n = 0;
            // The two increments count the HotbarIndex group of checks; with 16 Which cases, 12
            // swallow checks and the final one, a pass reports 31.
            n++;
            n++;
            if (HotbarIndex(Alpha1) != 1 || HotbarIndex(50) != 2 || HotbarIndex(Alpha8) != 8
                || HotbarIndex(48) != 0 || HotbarIndex(57) != 0 || HotbarIndex(0) != 0)
            {
                if (bad == null)
                {
                    bad = "HotbarIndex";
                }
            }

            bool[] ons = { false, true };
            foreach (bool enabled in ons)
            {
                foreach (bool alt in ons)
                {
                    foreach (bool nk in ons)
                    {
                        foreach (bool rk in ons)
                        {
                            int got = Which(enabled, alt, nk, rk);
                            int want = !enabled || !alt ? 0 : nk ? 1 : rk ? 2 : 0;
                            n++;
                            // Only the first failing case is kept as the reported detail.
                            if (got != want && bad == null)
                            {
                                bad = "Which " + enabled + alt + nk + rk;
                            }
                        }
                    }
                }
            }

            int[] slots = { 0, 1, 2, 3, 4, 8 };
            foreach (int idx in slots)
            {
                bool want2 = idx == 1 || idx == 2;
                n++;
                if (SwallowHotbar(true, true, true, idx, 1, 2) != want2 && bad == null)
                {
                    bad = "SwallowHotbar " + idx;
                }

                n++;
                if (SwallowHotbar(false, true, true, idx, 1, 2)
                    || SwallowHotbar(true, false, true, idx, 1, 2)
                    || SwallowHotbar(true, true, false, idx, 1, 2))
                {
                    if (bad == null)
                    {
                        bad = "SwallowHotbar bez warunku " + idx;
                    }
                }
            }

            n++;
            if (SwallowHotbar(true, true, true, 0, 0, 0) && bad == null)
            {
                bad = "SwallowHotbar: nieprzypisany klawisz (0) nie połyka niczego";
            }

            detail = bad != null ? bad : "klawisze noszenia (" + n + " sprawdzeń)";
            return bad == null;
        }
    }
}
