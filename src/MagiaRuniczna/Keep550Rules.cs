/*
 * Holds the switch and rules that shield the single Raidho/Pertho upkeep entry, ObjectId, from
 * being dropped on overload, plus the victim tiers used by EnergyBurdens. EnergyBurdens calls
 * Grace when it stores an entry and calls Protected and Tier when it chooses or tests a victim.
 * The static On flag is therefore read at each of those calls, and changing it affects only later
 * calls. WarnOnly and WarnText cover the case where the flow is exceeded but nothing decaying is
 * left, producing a warning line instead. SelfTest drives an EnergyBurdens instance through these
 * cases with On forced on and then off, and restores the flag afterwards.
 */
using System;
using System.Globalization;

namespace MagiaRuniczna
{
    // Wpis utrzymania Raidho/Pertho nie gaśnie przy przeciążeniu przepływu; gdy poza nim nie ma
    // wpisów z rozpadem, zostaje tylko ostrzeżenie. Przy wyborze ofiary forma idzie przed resztą.
    internal static class Keep550Rules
    {
        internal const string OnKey = "RaidhoPerthoTrwaja550V1"; // 0.40.276: domyślnie włączony
        /// <summary>
        /// Global switch read by Protected and WarnOnly. With it off, ObjectId is handled like any
        /// other entry.
        /// </summary>
        internal static bool On = true;

        internal const string ObjectId = "utrzymanie:raidho-pertho";

        internal const string FormPrefix = "forma:"; // 0.40.277: forma Ansuz

        /// <summary>
        /// Tiers compared by NextVictim550, where the lower tier falls first. Tier returns only
        /// TierForm or TierOther.
        /// </summary>
        internal const int TierForm = 0;
        internal const int TierOther = 1;
        internal const int TierCircles = 2;

        internal static bool Protected(string id)
        {
            // Exact, case-sensitive match on ObjectId only; any other spelling or a longer id is
            // not protected.
            return On && id == ObjectId;
        }

        // Wpis chroniony nie ma rozpadu; pozostałe zachowują swój tryb
        internal static GraceMode Grace(string id, GraceMode g)
        {
            if (!Protected(id)) { return g; }
            return GraceMode.None;
        }

        // Poziom ofiary: forma najpierw, reszta potem
        internal static int Tier(string id)
        {
            // Ids starting with "forma:" get tier 0; null and everything else get tier 1. Example:
            // "forma:czas" gives 0 and "stwor:1" gives 1.
            if (id == null || !id.StartsWith(FormPrefix, StringComparison.Ordinal)) { return TierOther; }
            return TierForm;
        }

        // Indeks najmłodszego (najmniejszy wiek) spośród dozwolonych; −1 gdy brak
        internal static int PickNewest(float[] ages, bool[] ok)
        {
            int best = -1;
            float bestAge = float.MaxValue;
            for (int i = 0; ages != null && i < ages.Length; i++)
            {
                // A null ok allows every index. If ok is shorter than ages, the indices past its
                // end are disallowed.
                if (ok != null && (i >= ok.Length || !ok[i])) { continue; }
                // NaN ages never win, and the strict < keeps the first of several equal ages.
                // Example: ages {30, 5, 12}, all allowed, gives index 1.
                if (!float.IsNaN(ages[i]) && ages[i] < bestAge)
                {
                    bestAge = ages[i];
                    best = i;
                }
            }
            return best;
        }

        // Tylko ostrzeżenie: są kotwice, przepływ przekroczony, a nic z rozpadem nie zostało
        internal static bool WarnOnly(bool objects, float flow, float total, bool anyDecay)
        {
            // All four conditions must hold: the switch is on, anchors are present, no decaying
            // entry is left, and MagiaEnergyBurdenRules.Over(flow, total) returns true.
            return On && objects && !anyDecay && MagiaEnergyBurdenRules.Over(flow, total);
        }

        internal static string WarnText(float flow, float total)
        {
            return "Przepływ przeciążony: obciążenie " + Num(total) + " Y/s, przepływ " + Num(flow)
                + " Y/s – kotwice Raidho i znaki Pertho trwają, nic nie gaśnie.";
        }

        private static string Num(float v)
        {
            // Polish culture formats with a comma and one decimal, so 1 prints as "1,0"; NaN
            // prints as "0,0".
            return (float.IsNaN(v) ? 0f : v).ToString("0.0", CultureInfo.GetCultureInfo("pl-PL"));
        }

        internal static bool SelfTest(out string detail)
        {
            detail = null;
            string first = null;
            int checks = 0;
            // Saved so the finally block can put the global switch back even if a check throws.
            bool wasOn = On;
            try
            {
                On = true;
                EnergyBurdens eb = new EnergyBurdens();
                eb.Set(ObjectId, 1f, GraceMode.Decay);
                eb.Set("forma:czas", 2f, GraceMode.Decay);
                eb.Set("stwor:1", 1f, GraceMode.Decay);
                checks++;
                // Flow 0 with one protected, one form and one summoned entry: only the protected
                // entry may stay safe.
                if (eb.IsVictim(ObjectId, 0f) || !eb.IsVictim("forma:czas", 0f) || !eb.IsVictim("stwor:1", 0f))
                {
                    if (first == null) { first = "przepływ 0: Raidho/Pertho zostają, forma i przywołaniec padają"; }
                }
                checks++;
                // The form must be chosen even though stwor:1 was added later, because tier
                // outranks age.
                if (eb.NextVictim550(0f, null) != "forma:czas" && first == null)
                {
                    first = "kolejność: najpierw forma Ansuz (choć przywołaniec nowszy)";
                }
                eb.Remove("forma:czas");
                checks++;
                // Once the form is removed, the summon is next; at flow 5, against a total of 2,
                // the result must be null.
                if (eb.NextVictim550(0f, null) != "stwor:1" || eb.NextVictim550(5f, null) != null)
                {
                    if (first == null) { first = "potem przywołaniec; gdy się mieści – nic"; }
                }
                eb.Remove("stwor:1");
                checks++;
                if (eb.NextVictim550(0f, null) != null && first == null)
                {
                    first = "same kotwice: brak ofiary";
                }
                checks++;
                if (PickNewest(new float[] { 30f, 5f, 12f }, new bool[] { true, true, true }) != 1
                    || PickNewest(new float[] { 30f, 5f }, new bool[] { true, false }) != 0
                    || PickNewest(new float[0], null) != -1)
                {
                    if (first == null) { first = "kręgi od najnowszego"; }
                }
                checks++;
                // Only ObjectId is left, so there must be no decaying entry, it must not be a
                // victim, and WarnOnly must report true at flow 0.
                if (eb.AnyDecay(null) || eb.IsVictim(ObjectId, 0f) || !WarnOnly(true, 0f, eb.Total, eb.AnyDecay(null)))
                {
                    if (first == null) { first = "same kotwice przy 0: nic nie gaśnie, ostrzeżenie"; }
                }
                checks++;
                if (WarnOnly(true, 2f, 1f, false) || WarnOnly(true, 0f, 1f, true) || WarnOnly(false, 0f, 1f, false))
                {
                    if (first == null) { first = "ostrzeżenie tylko przy przekroczeniu, bez wpisów z rozpadem, z kotwicami"; }
                }
                checks++;
                // The protected entry's rate of 1 must still count in Total.
                if (eb.Total != 1f && first == null)
                {
                    first = "obciążenie kotwic nadal liczy się do przepływu";
                }
                checks++;
                if (WarnText(0f, 1f).IndexOf("nic nie gaśnie", StringComparison.Ordinal) < 0
                    || WarnText(0f, 1f).IndexOf("1,0 Y/s", StringComparison.Ordinal) < 0)
                {
                    if (first == null) { first = "napis"; }
                }
                // With the switch off, Set keeps Decay on ObjectId, so it must become a victim and
                // no warning may be given.
                On = false;
                EnergyBurdens off = new EnergyBurdens();
                off.Set(ObjectId, 1f, GraceMode.Decay);
                checks++;
                if (!off.IsVictim(ObjectId, 0f) || WarnOnly(true, 0f, 1f, false))
                {
                    if (first == null) { first = "klucz wyłączony = dawne zachowanie"; }
                }
            }
            finally
            {
                On = wasOn;
            }
            // detail holds the first failing message, or a summary with the check count when every
            // check passes.
            detail = first == null
                ? "Raidho/Pertho trwają przy braku przepływu (" + checks + " sprawdzeń)"
                : first;
            return first == null;
        }
    }
}
