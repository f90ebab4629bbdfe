/*
 * Builds the Polish meditation HUD strings and the progress-bar fraction with no engine types, so
 * SelfTest can call them directly. Countdown and Progress read the activation time through
 * MeditationRules.Activate, and Active reads the multiplier through MeditationRules.Mult. Clock
 * formats minutes and seconds for this class and for MeditationStageRules. Kind chooses between no
 * HUD, the countdown and the active-bonus line. SelfTest also checks MeditationPostureRules.Counts
 * before the formatting cases.
 */
using System;
using System.Globalization;

namespace MagiaRuniczna
{
    /// <summary>v0.4.044: logika HUD tylko — bez UnityEngine (selftest).</summary>
    internal static class MeditationHudRules
    {
        internal const string Bullet = " • ";

        /// <summary>
        /// The pl-PL culture gives a decimal comma, so 1.5 prints as "1,5".
        /// </summary>
        static readonly CultureInfo Pl = CultureInfo.GetCultureInfo("pl-PL");

        internal static string Secs(float v)
        {
            // NaN, infinities and negatives print as 0, and the "0.#" format keeps at most one
            // decimal.
            float x = float.IsNaN(v) || float.IsInfinity(v) || v < 0f ? 0f : v;
            return x.ToString("0.#", Pl);
        }

        /// <summary>Odliczanie do aktywacji medytacji.</summary>
        internal static string Countdown(float sit, float activate)
        {
            float act = MeditationRules.Activate(activate);
            // sit is clamped to 0..act and whole seconds are floored. For example, 12.7 of 20
            // shows "12/20 s", 99 shows "20/20 s", and NaN shows 0.
            float rem = float.IsNaN(sit) || float.IsInfinity(sit) || sit < 0f ? 0f : (sit > act ? act : sit);
            return "Medytacja: " + ((int)Math.Floor((double)rem)).ToString(CultureInfo.InvariantCulture) + "/" + Secs(act) + " s";
        }

        internal static string Clock(float seconds)
        {
            // Rounds up, so any fraction still shows a second: 0.2 shows "0:01", 59.01 shows
            // "1:00" and 272 shows "4:32". Values are capped at 24 h, and non-positive or
            // non-finite values show "0:00".
            int iSec = float.IsNaN(seconds) || float.IsInfinity(seconds) || seconds <= 0f
                ? 0 : (int)Math.Ceiling(seconds > 24f * 3600f ? 24f * 3600f : seconds);
            return (iSec / 60).ToString(CultureInfo.InvariantCulture) + ":" + (iSec % 60).ToString("00", CultureInfo.InvariantCulture);
        }

        /// <summary>Napis, gdy bonus jest aktywny.</summary>
        internal static string Active(float mult, float remaining)
        {
            return "Medytacja ×" + MeditationRules.Mult(mult).ToString("0.##", Pl) + " • pozostało " + Clock(remaining);
        }

        /// <summary>0 = brak, 1 = HUD licznika, 2 = HUD: bonus aktywny.</summary>
        internal static int Kind(bool doubleOn, bool active, float sit)
        {
            // With double mode off, no HUD is shown whatever the other inputs are.
            if (!doubleOn) return 0; // v0.4.057: brak HUD w starym trybie (legacy)
            // The countdown HUD appears only once some sit time has built up.
            if (!active) return sit > 0f ? 1 : 0; // v0.4.020: także rozkręcanie
            return 2;
        }

        /// <summary>Pasek 0..1: legacy = poziom suwaka, aktywny bonus = pozostały czas, inaczej odliczanie.</summary>
        internal static float Progress(bool doubleOn, bool active, float remaining, float total, float sit,
            float activate, float legacyLevel)
        {
            if (!doubleOn) return Clamp01(legacyLevel);
            if (active)
            {
                // !(total > 0) also rejects NaN, which a plain total <= 0 test would let through.
                if (!(total > 0f)) return 0f;
                return Clamp01(remaining / total);
            }
            float act = MeditationRules.Activate(activate);
            if (!(act > 0f)) return 0f;
            // A NaN sit gives NaN, which Clamp01 turns into 0; e.g. 10 of 20 gives 0.5.
            return Clamp01(sit / act);
        }

        internal static float Clamp01(float v)
        {
            return float.IsNaN(v) || v < 0f ? 0f : (v > 1f ? 1f : v);
        }

        // ---------------------------------------------------------------
        // Self-test
        // ---------------------------------------------------------------
        internal static bool SelfTest(out string detail)
        {
            detail = "";

            // v0.3.119: jedyne stany siadania są tutaj
            if (!MeditationPostureRules.Counts(true, false, false, false, false, false)) { detail = "siedzenie na nogach"; return false; }

            // mało rzeczy poza siadaniem może liczyć sit
            if (MeditationPostureRules.Counts(false, false, false, false, false, false) ||
                MeditationPostureRules.Counts(true, true, false, false, false, false) ||
                MeditationPostureRules.Counts(true, false, true, false, false, false) ||
                MeditationPostureRules.Counts(true, false, false, true, false, false) ||
                MeditationPostureRules.Counts(true, false, false, false, true, false) ||
                MeditationPostureRules.Counts(true, false, false, false, false, true))
            {
                detail = "odrzucenia"; return false;
            }

            // odliczanie do medytacji
            if (Countdown(12.7f, 20f) != "Medytacja: 12/20 s" || Countdown(0f, 20f) != "Medytacja: 0/20 s" ||
                Countdown(99f, 20f) != "Medytacja: 20/20 s" || Countdown(float.NaN, float.NaN) != "Medytacja: 0/20 s")
            {
                detail = "odliczanie " + Countdown(12.7f, 20f); return false;
            }

            // linijka aktywnego bonusu
            if (Active(2.0f, 272f) != "Medytacja ×2 • pozostało 4:32" ||
                Active(2.0f, 300f) != "Medytacja ×2 • pozostało 5:00" ||
                Active(2.0f, 0.2f) != "Medytacja ×2 • pozostało 0:01" ||
                Active(1.5f, 59.01f) != "Medytacja ×1,5 • pozostało 1:00")
            {
                detail = "efekt " + Active(2.0f, 272f); return false;
            }

            // 0/1/2 wg stanu i klasyczny fallback
            if (Kind(true, false, 0f) != 0 || Kind(true, false, 3f) != 1 ||
                Kind(true, true, 0f) != 2 || Kind(false, true, 5f) != 0)
            {
                detail = "rodzaj"; return false;
            }

            // v0.4.022..24: pasek — odliczanie, efekt, legacy fallback
            if (Progress(true, false, 0f, 300f, 10f, 20f, 0f) != 0.5f ||
                Progress(true, true, 150f, 300f, 0f, 20f, 1f) != 0.5f ||
                Progress(true, true, 300f, 300f, 0f, 20f, 0f) != 1f ||
                Progress(false, false, 0f, 300f, 0f, 20f, 0.25f) != 0.25f ||
                Progress(true, false, 0f, 300f, float.NaN, 20f, 0f) != 0f)
            {
                detail = "postęp"; return false;
            }

            return true;
        }
    }
}
