/*
 * Holds, as constants and small pure checks, the rules for the Bifrost heart model, the pedestal
 * hover text, the hint bar, the rise and trail of the Raidho cloud, and the charge ring. Essence
 * payment is decided by MagiaBifrostPedestalRules and cloud yaw by RaidhoCloudRules; these helpers
 * only map their answers to yes or no. SelfTest runs every check in a fixed order on concrete
 * inputs and stops at the first failure, leaving its Polish reason in why. The class keeps no
 * state, so the calls can come in any order.
 */
using System;

namespace MagiaRuniczna
{
    /// <summary>
    /// 912: serce złożone z samej jasnej esencji bez ramy (bez magiczności rdzenia),
    /// esencja najpierw z ekwipunku (piedestał tylko jako zapas), hover piedestału krótki,
    /// podpowiedź przy dole ekranu, chmura unosi się i obraca za prędkością,
    /// ślad za ogonem mniejszy niż smuga astralna,
    /// pierścień ładunku złoty, % opcjonalny. Czysta logika, bez Unity.
    /// </summary>
    internal static class MagiaBifrostAudit912Rules
    {
        /// <summary>
        /// Edge length of the heart body. SelfTest fails unless this stays within 0.0001 of 0.36.
        /// </summary>
        internal const float HeartBodySize = 0.36f;

        /// <summary>
        /// Fraction of the body edge taken by the core. It is a scale relative to the body, not a
        /// size in world units. SelfTest expects 0.40.
        /// </summary>
        internal const float HeartCoreScale = 0.40f;

        /// <summary>
        /// Body × core scale in float arithmetic: 0.36 × 0.40 gives 0.144, with float rounding. If
        /// either factor changes, change this value too.
        /// </summary>
        internal const float HeartCoreWorld = 0.14400001f;

        /// <summary>
        /// Heart body opacity. SelfTest requires 0.88 within 0.001, together with the two emission
        /// values below.
        /// </summary>
        internal const float HeartBodyAlpha = 0.88f;

        internal const float HeartRuneEmit = 0.55f;

        internal const float HeartCoreEmit = 0.40f;

        /// <summary>
        /// Default vertical position of the hint bar, checked against -380 in SelfTest. The failure
        /// text places it near the bottom of the screen.
        /// </summary>
        internal const float HintDefaultY = -380f;

        /// <summary>
        /// SelfTest's failure text describes the rise speed as 4 m/s on Space and the ceiling as 30
        /// m. Both are checked within 0.01.
        /// </summary>
        internal const float CloudRiseDefault = 4f;

        internal const float CloudRiseCap = 30f;

        internal const float CloudYawDeadzone = 0.4f;

        /// <summary>
        /// Must stay above zero and below AstralRibbonMinWidth (0.5), or
        /// CloudTrailSmallerThanAstral fails in SelfTest.
        /// </summary>
        internal const float CloudTrailWidth = 0.16f;

        internal const float CloudTrailTime = 1.2f;

        internal const float AstralRibbonMinWidth = 0.5f;

        internal const bool ChargeRingIsGoldenDotted = true;

        internal const bool MapUsesLegacyHoldBar = false;

        /// <summary>Ten sam liniał co rdzeń w assembly: body × coreScale.</summary>
        internal static float CoreWorldSize(float body, float coreScale)
        {
            // Scales the core by the body size, the same way the core is sized in the assembled
            // model. Example: 0.36 × 0.40 = 0.144.
            return body * coreScale;
        }

        internal static bool CoreFitsInsideBody(float body, float coreScale)
        {
            // Keeps a 0.01 margin, so a core exactly as large as the body does not count as
            // fitting. Example: 0.144 < 0.36 − 0.01 = 0.35, so true.
            return CoreWorldSize(body, coreScale) < body - 0.01f;
        }

        internal static bool CoreIsNotUnitCube(float body, float coreScale)
        {
            // Tells whether coreScale was applied as a world size instead of a fraction. With body
            // 1 the world size equals coreScale, so this returns false. With body 0.36, |0.144 −
            // 0.40| = 0.256 > 0.05, so true.
            return Math.Abs(CoreWorldSize(body, coreScale) - coreScale) > 0.05f;
        }

        /// <summary>Hover nie tłumaczy ekwipunku — reszta w panelu.</summary>
        internal static string PedestalHover()
        {
            return MagiaBifrostPedestalRules.ShortHoverText();
        }

        internal static string RingMinimalHover()
        {
            return "Bifrost";
        }

        internal static int HoverLineCount(string hover)
        {
            // Null and empty text count as zero lines, not one.
            if (string.IsNullOrEmpty(hover)) return 0;
            int n = 1;
            for (int i = 0; i < hover.Length; i++)
                if (hover[i] == '\n') n++;
            return n;
        }

        internal static bool PedestalHoverIsShort(string hover)
        {
            if (string.IsNullOrEmpty(hover)) return false;
            // A short hover must be non-empty and have at most two lines. It must contain the
            // title (case-sensitive) and "Otwórz" (case-insensitive). It must not contain
            // "Esencja" or a stock reading such as "87/100", because essence details belong in the
            // panel.
            if (HoverLineCount(hover) > 2) return false;
            if (hover.IndexOf("Piedestał Bifrostu", StringComparison.Ordinal) < 0) return false;
            if (hover.IndexOf("Otwórz", StringComparison.OrdinalIgnoreCase) < 0) return false;
            if (hover.IndexOf("Esencja", StringComparison.Ordinal) >= 0) return false;
            if (hover.IndexOf("87/100", StringComparison.Ordinal) >= 0) return false;
            return true;
        }

        /// <summary>Ekwipunek że stać: panel płaci esencją z kieszeni jako pierwszej.</summary>
        internal static bool InventoryPaysWhenLinked(int pedStock, int invHave, int price)
        {
            // Passes true as the first argument of DecideEssencePay. SelfTest expects inventory to
            // pay for (stock 0, inventory 14, price 5) and for (2, 99, 5).
            return MagiaBifrostPedestalRules.DecideEssencePay(true, pedStock, invHave, price)
                == MagiaBifrostPedestalRules.PaySrc.Inventory;
        }

        /// <summary>Tylko gdy braknuje w kieszeni, serwer może wziąć z zapasu.</summary>
        internal static bool PedestalFallbackWhenInvShort(int pedStock, int invHave, int price)
        {
            // SelfTest expects the pedestal to pay for (stock 200, inventory 0, price 5). It
            // expects no source at all for (0, 2, 5), where neither side covers the price.
            return MagiaBifrostPedestalRules.DecideEssencePay(true, pedStock, invHave, price)
                == MagiaBifrostPedestalRules.PaySrc.Pedestal;
        }

        /// <summary>Piedestał też nie starczy — odmowa z czytelnym komunikatem, nie Anulowano.</summary>
        internal static bool ServerAcceptsPrepaid(int prepaid, int price)
        {
            // A zero prepayment is never accepted, even for price 0. Example: (5,5) gives true,
            // while (4,5) and (0,5) give false.
            return prepaid > 0 && prepaid >= price;
        }

        /// <summary>Po ładunku mapy nie spamuj Anulowano.</summary>
        internal static bool AnnounceCancelAfterHoldFire(bool holdFired, bool userClosed)
        {
            // Once the map hold has fired, no cancel message is shown, even if the user then
            // closes the panel. Otherwise the message shows only on a user close.
            if (holdFired) return false;
            return userClosed;
        }

        internal static bool ChargePercentOptional(bool showPercent, string holdText)
        {
            // With the percent shown, the hold text must contain "%". Null then gives false.
            if (showPercent)
                return holdText != null && holdText.IndexOf("%", StringComparison.Ordinal) >= 0;
            // Without the percent, empty or null text passes, and so does text without
            // "Przytrzymaj". "Przytrzymaj LPM — 100%" fails.
            return string.IsNullOrEmpty(holdText)
                || holdText.IndexOf("Przytrzymaj", StringComparison.Ordinal) < 0;
        }

        internal static bool CloudTrailSmallerThanAstral(float cloudWidth, float astralMin)
        {
            // Zero and negative widths fail, so the trail must be visible and narrower. Example:
            // 0.16 < 0.5 gives true.
            return cloudWidth > 0f && cloudWidth < astralMin;
        }

        internal static bool SelfTest(out string why)
        {
            // why starts empty and gets the reason of the first failing check; the checks after it
            // are not run.
            why = "";
            if (Math.Abs(HeartBodySize - 0.36f) > 0.0001f || Math.Abs(HeartCoreScale - 0.40f) > 0.0001f)
            {
                why = "serce: BodySize 0,36 / CoreScale 0,40";
                return false;
            }
            if (!CoreFitsInsideBody(HeartBodySize, HeartCoreScale)
                || !CoreIsNotUnitCube(HeartBodySize, HeartCoreScale)
                || Math.Abs(CoreWorldSize(HeartBodySize, HeartCoreScale) - 0.144f) > 0.0001f)
            {
                why = "serce: rdzeń 0,144 musi być wewnątrz ciała (nie kostka 0,40)";
                return false;
            }
            if (Math.Abs(HeartBodyAlpha - 0.88f) > 0.001f
                || Math.Abs(HeartRuneEmit - 0.55f) > 0.001f
                || Math.Abs(HeartCoreEmit - 0.40f) > 0.001f)
            {
                why = "serce: Fade, alfa 0,88, emisja tylko run 0,55 / rdzeń 0,40";
                return false;
            }
            // Checks that inventory pays first, the pedestal only as backup, and that the payment
            // is refused when neither covers the price.
            if (!InventoryPaysWhenLinked(0, 14, 5) || !InventoryPaysWhenLinked(2, 99, 5)
                || !PedestalFallbackWhenInvShort(200, 0, 5)
                || MagiaBifrostPedestalRules.DecideEssencePay(true, 0, 2, 5)
                    != MagiaBifrostPedestalRules.PaySrc.None
                || !MagiaBifrostPedestalRules.InventoryFallbackAllowed(true))
            {
                why = "esencja: najpierw ekwipunek, piedestał tylko jako zapas";
                return false;
            }
            if (!ServerAcceptsPrepaid(5, 5) || ServerAcceptsPrepaid(0, 5) || ServerAcceptsPrepaid(4, 5))
            {
                why = "serwer honoruje przedpłatę z ekwipunku";
                return false;
            }
            // A refusal where inventory holds 0 for price 5 must say "masz 0" and must not say
            // "Anulowano".
            string lack = MagiaBifrostPedestalRules.EssenceRefuseMessage(true, 5, 0);
            if (lack.IndexOf("Anulowano", StringComparison.Ordinal) >= 0
                || lack.IndexOf("masz 0", StringComparison.Ordinal) < 0)
            {
                why = "odmowa ma podać stan ekwipunku, nigdy Anulowano";
                return false;
            }
            if (!PedestalHoverIsShort(PedestalHover())
                || HoverLineCount(PedestalHover()) != 2
                || RingMinimalHover() != "Bifrost")
            {
                why = "hover: 2 linie piedestału, krąg tylko Bifrost";
                return false;
            }
            if (Math.Abs(HintDefaultY - (-380f)) > 0.01f)
            {
                why = "pasek podpowiedzi domyślnie przy dole (Y=-380)";
                return false;
            }
            if (Math.Abs(CloudRiseDefault - 4f) > 0.01f || Math.Abs(CloudRiseCap - 30f) > 0.01f)
            {
                why = "wznoszenie Space 4 m/s, sufit 30 m";
                return false;
            }
            // Expects yaw 90° for velocity (1, 0) and 0° for (0, 1), so the yaw follows the
            // horizontal velocity.
            if (Math.Abs(RaidhoCloudRules.YawDegrees(1f, 0f) - 90f) > 0.1f
                || Math.Abs(RaidhoCloudRules.YawDegrees(0f, 1f) - 0f) > 0.1f)
            {
                why = "yaw chmury ze składowej poziomej prędkości, nie z kamery";
                return false;
            }
            if (!CloudTrailSmallerThanAstral(CloudTrailWidth, AstralRibbonMinWidth))
            {
                why = "ślad chmury węższy niż smuga astralna";
                return false;
            }
            // Covers three cases: a fired hold suppresses the message, a plain user close
            // announces it, and no close stays silent.
            if (AnnounceCancelAfterHoldFire(true, true) || !AnnounceCancelAfterHoldFire(false, true)
                || AnnounceCancelAfterHoldFire(false, false))
            {
                why = "po ładunku mapy nigdy Anulowano";
                return false;
            }
            if (!ChargePercentOptional(false, "") || !ChargePercentOptional(true, "65%")
                || ChargePercentOptional(false, "Przytrzymaj LPM — 100%"))
            {
                why = "ładunek: złoty pierścień, procent opcjonalny";
                return false;
            }
            why = "serce, ekwipunek, hover, pasek, chmura, pierścień 912 OK";
            return true;
        }
    }
}
