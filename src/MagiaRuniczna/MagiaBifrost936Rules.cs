/*
 * Handles Bifrost passages that can be lengthened with essence, topping up the rune Heart in a
 * pedestal, and the twist angles of the pillar and its strands. Accept decides how many offered
 * essences fit under the maximum window. NewUntil then moves the passage end by that many steps,
 * capped at now plus the maximum. Both use the same secPerEssence and maxSec, so the cap in
 * NewUntil limits the extra step that Accept's rounding can let through. The message and cost-line
 * helpers build player-facing text; Clock delegates to MagiaPassage932Rules. SelfTest checks the
 * rules on fixed examples and reports the first failing label.
 */
using System;

namespace MagiaRuniczna
{
    /// <summary>
    /// Bifrost 9.36: przedłużanie przejścia esencją, dokładanie Serca w piedestale i skręt słupa.
    /// Bez Unity.
    /// </summary>
    internal static class MagiaBifrost936Rules
    {
        /// <summary>Klucze ustawień (wersjonowane).</summary>
        internal const string KeyExtendOn = "PrzejscieEsencjaWlaczonaV1";
        /// <summary>
        /// Setting keys for the essence radius, seconds per essence, maximum minutes, Heart top-up
        /// and pillar twist. Each key carries the V1 suffix, which SelfTest checks on KeyRadius.
        /// </summary>
        internal const string KeyRadius = "PrzejscieEsencjaPromienV1";
        internal const string KeySecPerEssence = "PrzejscieEsencjaSekundyZaSztukeV1";
        internal const string KeyMaxMinutes = "PrzejscieMaksMinutV1";
        internal const string KeyHeartTopUp = "BifrostSerceDokladanieV1";
        internal const string KeyPillarTwist = "BifrostSlupSkretV1";

        /// <summary>Domyślne wartości i granice ustawień.</summary>
        internal const float DefaultRadius = 3f;
        /// <summary>
        /// Radius limits are in meters, seconds-per-essence limits are in seconds, and the
        /// maximum-window limits are in minutes.
        /// </summary>
        internal const float MinRadius = 0.5f;
        internal const float MaxRadius = 10f;
        internal const int DefaultSecPerEssence = 60;
        internal const int MinSecPerEssence = 10;
        internal const int MaxSecPerEssence = 600;
        internal const int DefaultMaxMinutes = 10;
        internal const int MinMaxMinutes = 1;
        internal const int MaxMaxMinutes = 60;
        internal const int KindRing = 0;
        internal const int KindQOwn = 1;
        internal const int KindQRemote = 2;
        internal const string FullHeartMessage =
            "Serce w piedestale jest jeszcze pełne — dołożysz nowe po pierwszym przejściu.";
        internal const float TwistTurns = 1f;
        /// <summary>
        /// One full turn in radians. TwistAngle applies it over the pillar height, and StrandAngle
        /// uses it to space the strands.
        /// </summary>
        internal const float TwistRad = (float)(2.0 * Math.PI);
        internal const int StrandCount = 3;
        internal const float StrandRadius = 1.04f;
        internal const float StrandHalfWidthRad = 0.11f;
        internal const float StrandTurns = 1.25f;

        // ---- akceptacja esencji ----

        /// <summary>
        /// Sztuki przyjęte: ile kroków (zaokrąglonych) mieści się między pozostałym oknem a maksimum;
        /// mniej niż pół kroku wolnego = 0.
        /// </summary>
        internal static int Accept(float remainSec, int offered, int secPerEssence, int maxSec)
        {
            // A non-positive offer, step or maximum accepts nothing, which also guards the
            // division below.
            if (offered <= 0 || secPerEssence <= 0 || maxSec <= 0) return 0;
            if (remainSec < 0f) remainSec = 0f;
            float headroom = maxSec - remainSec;
            // With less than half a step of room nothing is taken. Accept(590, 2, 60, 600) has 10
            // s of room, below 30, so it returns 0.
            if (headroom < secPerEssence * 0.5f) return 0;
            // Rounding to the nearest whole step can accept one essence more than strictly fits.
            // Remaining 15 s, step 60, max 600: 585 / 60 = 9.75, plus 0.5 floors to 10. A
            // remaining 540 s gives exactly 1.
            int byTime = (int)Math.Floor(headroom / secPerEssence + 0.5f);
            if (byTime < 0) byTime = 0;
            return Math.Min(offered, byTime);
        }

        /// <summary>Nowy koniec = dotychczasowy koniec (nie wcześniej niż teraz) + sztuki × sekundy, przycięty do now+max.</summary>
        internal static float NewUntil(float now, float until, int accepted, int secPerEssence, int maxSec)
        {
            // An end already in the past restarts from now. NewUntil(100, 90, 1, 60, 600) gives
            // 160.
            if (until < now) until = now;
            float raw = until + (accepted * (float)secPerEssence);
            float cap = now + maxSec;
            // The cap is relative to now, not to the old end. NewUntil(100, 650, 3, 60, 600)
            // computes 830 and returns 700.
            return raw > cap ? cap : raw;
        }

        internal static string Clock(int sec)
        {
            return MagiaPassage932Rules.Clock(sec);
        }

        /// <summary>
        /// The minutes are only displayed and are not added to the total. The total is distance
        /// plus minutesCost, so CostLine(0, 5, 10) shows 10.
        /// </summary>
        internal static string CostLine(int distanceCost, int minutes, int minutesCost)
        {
            if (distanceCost < 0) distanceCost = 0;
            if (minutesCost < 0) minutesCost = 0;
            return "odległość " + distanceCost + " + " + minutes + " min " + minutesCost
                + " = razem " + (distanceCost + minutesCost) + " esencji";
        }

        /// <summary>
        /// Same total as CostLine, but the duration is shown through Clock instead of whole
        /// minutes.
        /// </summary>
        internal static string CostLineSec(int distanceCost, int seconds, int minutesCost)
        {
            if (distanceCost < 0) distanceCost = 0;
            if (minutesCost < 0) minutesCost = 0;
            return "odległość " + distanceCost + " + " + Clock(seconds) + " " + minutesCost
                + " = razem " + (distanceCost + minutesCost) + " esencji";
        }

        /// <summary>Linia kosztu Q: odległość + otwarte sekundy bez dodatkowych esencji.</summary>
        internal static string QCostLine(int distanceCost, int openSec)
        {
            // The total is the distance cost alone, because this line carries no extra essences.
            if (distanceCost < 0) distanceCost = 0;
            return "Przejście: odległość " + distanceCost + " + " + openSec + " s 0 = razem "
                + distanceCost + " esencji";
        }

        internal static string ExtendHint(int secPerEssence, int maxMinutes)
        {
            // A step that is a whole number of minutes is written in minutes (60 → "+1 min"); any
            // other step is written in seconds (90 → "+90 s").
            string step = secPerEssence % 60 == 0
                ? "+" + (secPerEssence / 60) + " min"
                : "+" + secPerEssence + " s";
            return "Wrzuć esencję do przejścia: " + step + " za sztukę (do " + maxMinutes + " min).";
        }

        internal static string ExtendedMessage(int accepted, int secPerEssence, int remainSec)
        {
            // The added time comes from the accepted count. 2 × 60 = 120 gives "+2 min".
            int added = accepted * secPerEssence;
            string step = added % 60 == 0 ? "+" + (added / 60) + " min" : "+" + added + " s";
            return "Przejście przedłużone " + step + " (esencja ×" + accepted + ") · zostało"
                + " " + Clock(remainSec);
        }

        internal static string FullMessage(int maxMinutes)
        {
            return "Przejście ma już maksimum (" + maxMinutes + " min). Esencja została.";
        }

        internal static string RefundedMessage(int n)
        {
            return "Esencja wróciła (" + n + ") — przejście już zamknięte albo pełne.";
        }

        // ---- Serce runiczne w piedestale: dokładanie przejść ----

        internal static bool TopUpAllowed(bool enabled, int chargesLeft, int maxCharges)
        {
            // Topping up needs a partly used Heart. With max 100, 40 charges left is allowed,
            // while 100 (full) or 0 (empty) is not.
            return enabled && maxCharges > 0 && chargesLeft > 0 && chargesLeft < maxCharges;
        }

        internal static int TopUpCharges(int chargesLeft, int maxCharges)
        {
            if (chargesLeft < 0) chargesLeft = 0;
            // A non-positive maximum falls back to 100. A full Heart's charges are added to what
            // is left, so 40 becomes 140, above the maximum.
            if (maxCharges < 1) maxCharges = 100;
            return chargesLeft + maxCharges;
        }

        internal static string TopUpMessage(int before, int after)
        {
            return "Dołożono Serce Runiczne: " + before + " → " + after + " przejść.";
        }

        /// <summary>Przycisk wkładania: puste serce albo dozwolone dokładanie.</summary>
        internal static bool ShowInsert(bool topUpOn, int left, int max)
        {
            // An empty Heart always shows the button, even with top-up off. A partly used one
            // shows it only when top-up is allowed.
            return left <= 0 || TopUpAllowed(topUpOn, left, max);
        }

        // ---- skręt słupa ----

        /// <summary>Kąt skrętu słupa na wysokości u (0..1), gdy skręt włączony.</summary>
        internal static float TwistAngle(float baseAngle, float u, bool on)
        {
            // u runs from 0 at the base to 1 at the top. At u = 1 the angle is one full turn past
            // the base angle.
            return on ? baseAngle + u * TwistRad : baseAngle;
        }

        /// <summary>Kąt pasma na wysokości u.</summary>
        internal static float StrandAngle(int strand, float u)
        {
            // The strands start evenly spaced, 2π/3 apart for three strands, and each turns 1.25
            // times over the pillar height.
            return strand * TwistRad / StrandCount + u * StrandTurns * TwistRad;
        }

        /// <summary>
        /// The checks run in order and return at the first failure with its label in why. why stays
        /// empty on success.
        /// </summary>
        internal static bool SelfTest(out string why)
        {
            why = "";
            if (Accept(60f, 3, 60, MaxSecPerEssence) != 3)
            {
                why = "3 sztuki = 3 min";
                return false;
            }
            // 9 min + 5 sztuk → 1 min, reszta pusta
            if (Accept(540f, 5, 60, MaxSecPerEssence) != 1)
            {
                why = "przycięcie do 10 min";
                return false;
            }
            if (Accept(590f, 2, 60, MaxSecPerEssence) != 0)
            {
                why = "pełne: brak przyjęcia";
                return false;
            }
            // These two calls cover zero essences offered and a zero step; both must accept
            // nothing.
            if (Accept(MaxRadius, 0, 60, MaxSecPerEssence) != 0 || Accept(MaxRadius, 4, 0, MaxSecPerEssence) != 0)
            {
                why = "zero";
                return false;
            }
            if (Accept(15f, 20, 60, MaxSecPerEssence) != 10)
            {
                why = "Q 15 s + stos 20 → 10";
                return false;
            }
            if (Math.Abs(NewUntil(100, 160, 3, 60, MaxSecPerEssence) - 340) > 0.01f)
            {
                why = "nowy koniec";
                return false;
            }
            if (Math.Abs(NewUntil(100, 650, 3, 60, MaxSecPerEssence) - 700) > 0.01f)
            {
                why = "przycięcie końca";
                return false;
            }
            if (Math.Abs(NewUntil(100, 90, 1, 60, MaxSecPerEssence) - 160) > 0.01f)
            {
                why = "wygasłe liczone od teraz";
                return false;
            }
            if (CostLine(3, 1, 0) != "odległość 3 + 1 min 0 = razem 3 esencji")
            {
                why = "linia kosztu";
                return false;
            }
            if (QCostLine(4, 15) != "Przejście: odległość 4 + 15 s 0 = razem 4 esencji")
            {
                why = "linia kosztu Q";
                return false;
            }
            if (CostLine(0, 5, 10) != "odległość 0 + 5 min 10 = razem 10 esencji")
            {
                why = "linia kosztu mostu";
                return false;
            }
            if (ExtendedMessage(2, 60, 185).IndexOf("+2 min", StringComparison.Ordinal) < 0
                || ExtendedMessage(2, 60, 185).IndexOf("3:05", StringComparison.Ordinal) < 0)
            {
                why = "komunikat przedłużenia";
                return false;
            }
            if (!TopUpAllowed(true, 40, 100) || TopUpAllowed(true, 100, 100)
                || TopUpAllowed(true, 0, 100) || TopUpAllowed(false, 40, 100))
            {
                why = "dokładanie serca";
                return false;
            }
            if (TopUpCharges(40, 100) != 140)
            {
                why = "ładunki po dołożeniu";
                return false;
            }
            if (!ShowInsert(true, 0, 100) || !ShowInsert(true, 1, 100)
                || ShowInsert(true, 100, 100) || ShowInsert(false, 1, 100))
            {
                why = "przycisk serca";
                return false;
            }
            if (Math.Abs(TwistAngle(0f, 1f, true) - TwistRad) > 0.0001f
                || TwistAngle(0.3f, 1f, false) != 0.3f)
            {
                why = "skręt";
                return false;
            }
            // The V1 suffix check stands in for all the setting keys.
            if (KeyRadius.IndexOf("V1", StringComparison.Ordinal) < 0) // wersja w kluczu
            {
                why = "klucze wersjonowane";
                return false;
            }
            return true;
        }
    }
}
