using System;

namespace MagiaRuniczna
{
    /// <summary>
    /// Pure rules behind a belt slot's activate button: which slot stays selected, whether an
    /// effect is on in that slot or anywhere, and which label the button shows. Effects are matched
    /// by id string against parallel arrays of ids and on-flags indexed by slot. SelfTest runs
    /// fixed seven-slot cases and reports the first mismatch through detail.
    /// </summary>
    internal static class MagiaBeltActivateRules
    {
        /// <summary>
        /// Returns selected as given in every case; neither the rune array nor the wanted effect
        /// moves the selection, which SelfTest expects (slot 0 stays 0 though Uruz_2 sits in slot
        /// 3).
        /// </summary>
        internal static int ResolveSlot(int selected, int[] runes, string[] effectIds, string wantEffectId)
        {
            if (runes == null || effectIds == null)
            {
                return selected;
            }

            int n = Math.Min(runes.Length, effectIds.Length);
            AllowsGap(selected, n);
            return selected;
        }

        /// <summary>
        /// Looks only at the selected slot, so when the same effect sits in two slots each slot's
        /// button reflects its own state.
        /// </summary>
        internal static bool SlotEffectIsOn(int selected, string effectId, string[] ids, bool[] ons)
        {
            if (string.IsNullOrEmpty(effectId) || ids == null || ons == null)
            {
                return false;
            }

            // An index past either array counts as off rather than throwing.
            if (selected < 0 || selected >= ids.Length || selected >= ons.Length)
            {
                return false;
            }

            return ons[selected] && ids[selected] == effectId;
        }

        internal static bool EffectIsOn(string effectId, string[] ids, bool[] ons)
        {
            if (string.IsNullOrEmpty(effectId) || ids == null || ons == null)
            {
                return false;
            }

            // Scans only the overlap of both arrays, so a shorter on-array hides later slots.
            int n = Math.Min(ids.Length, ons.Length);
            for (int i = 0; i < n; i++)
            {
                if (ons[i] && ids[i] == effectId)
                {
                    return true;
                }
            }

            return false;
        }

        internal static string ActivateButtonLabel(bool effectOn)
        {
            return effectOn ? "DEZAKTYWUJ" : "AKTYWUJ";
        }

        internal static bool AllowsGap(int slotIndex, int slotCount)
        {
            return slotIndex >= 0 && slotIndex < slotCount;
        }

        /// <summary>
        /// The second fixture puts Uruz_1 in slots 1 and 2 with only slot 1 on: slot 1 must read
        /// DEZAKTYWUJ and slot 2 AKTYWUJ, while EffectIsOn still reports it on.
        /// </summary>
        internal static bool SelfTest(out string detail)
        {
            int[] runes = { -1, 0, -1, 2, -1, -1, -1 };
            string[] ids = { "", "Fehu_1", "", "Uruz_2", "", "", "" };
            int a = ResolveSlot(0, runes, ids, "Fehu_1");
            if (a != 0)
            {
                detail = "728: ResolveSlot selected0 → " + a;
                return false;
            }

            int b = ResolveSlot(3, runes, ids, "Uruz_2");
            if (b != 3)
            {
                detail = "selected z efektem → " + b;
                return false;
            }

            int c = ResolveSlot(5, runes, ids, "Kenaz_1");
            if (c != 5)
            {
                detail = "nowy efekt na pustym 6 → " + c;
                return false;
            }

            // Slot 4 of 7 is inside the range; index 7 equals the count and is outside.
            if (!AllowsGap(4, 7) || AllowsGap(7, 7))
            {
                detail = "AllowsGap";
                return false;
            }

            int d = ResolveSlot(0, runes, ids, "Uruz_2");
            if (d != 0)
            {
                detail = "728: nie skacz do Uruz na 3 → " + d;
                return false;
            }

            string[] effects = { "", "Uruz_1", "Uruz_1", "", "", "", "" };
            bool[] ons = { false, true, false, false, false, false, false };
            if (!SlotEffectIsOn(1, "Uruz_1", effects, ons))
            {
                detail = "slot1 On → DEZAKTYWUJ";
                return false;
            }

            if (SlotEffectIsOn(2, "Uruz_1", effects, ons))
            {
                detail = "slot2 Off mimo slot1 On → AKTYWUJ";
                return false;
            }

            if (ActivateButtonLabel(SlotEffectIsOn(2, "Uruz_1", effects, ons)) != "AKTYWUJ")
            {
                detail = "dup Uruz slot2 label";
                return false;
            }

            if (ActivateButtonLabel(SlotEffectIsOn(1, "Uruz_1", effects, ons)) != "DEZAKTYWUJ")
            {
                detail = "dup Uruz slot1 label";
                return false;
            }

            if (!EffectIsOn("Uruz_1", effects, ons))
            {
                detail = "EffectIsOn anywhere";
                return false;
            }

            if (ActivateButtonLabel(true) != "DEZAKTYWUJ" || ActivateButtonLabel(false) != "AKTYWUJ")
            {
                detail = "button label";
                return false;
            }

            detail = "ok 728 per-slot + two Uruz_1";
            return true;
        }
    }
}
