/*
 * Decides what the bottom HUD shows for active foods: whether a food timer is running, the
 * remaining time as short text, how many food slots to draw, and whether the rescue marker
 * appears. All methods are pure functions of their arguments, and SelfTest checks fixed cases.
 */
using System;

namespace MagiaRuniczna
{
    /// <summary>Reguły wyświetlania jedzenia w HUD2: czas, liczba slotów, ratunek.</summary>
    internal static class MagiaHudFoodDisplayRules
    {
        internal const float FoodFillAlpha = 0.72f;
        internal const float FoodFillRgb = 0.06f;

        /// <summary>
        /// Only a finite, positive time counts as active; 0, negatives and NaN do not.
        /// </summary>
        internal static bool IsActive(float timeLeft)
        {
            return !float.IsNaN(timeLeft) && !float.IsInfinity(timeLeft) && timeLeft > 0f;
        }

        /// <summary>Czas w sekundach zaokrąglony w górę: „5s”, „1:30”, „2m”.</summary>
        internal static string FormatTimer(float timeLeft)
        {
            if (!IsActive(timeLeft))
                return "";
            // Rounds up so a partial second still shows: 5.2 gives "6s". From 60 s on, 90 gives
            // "1:30", 65 gives "1:05" with zero-padded seconds, and whole minutes such as 120 give
            // "2m".
            int secs = (int)Math.Ceiling(timeLeft);
            if (secs < 1)
                secs = 1;
            if (secs >= 60)
            {
                int min = secs / 60;
                int rest = secs % 60;
                if (rest == 0)
                    return min.ToString() + "m";
                return min.ToString() + ":" + (rest < 10 ? "0" : "") + rest.ToString();
            }
            return secs.ToString() + "s";
        }

        /// <summary>
        /// Active foods capped at the maximum, with negatives treated as 0. So 5 active with a max
        /// of 4 draws 4 slots, and 0 active draws none.
        /// </summary>
        internal static int SlotCount(int activeFoods, int foodMax)
        {
            if (activeFoods < 0)
                activeFoods = 0;
            if (foodMax < 0)
                foodMax = 0;
            if (activeFoods >= foodMax)
                return foodMax;
            return activeFoods;
        }

        /// <summary>
        /// The rescue marker shows only while its timer is active.
        /// </summary>
        internal static bool ShowRescue(bool isRescue, float timeLeft)
        {
            return isRescue && IsActive(timeLeft);
        }

        internal static bool SelfTest(out string detail)
        {
            if (!IsActive(0.01f) || IsActive(0f) || IsActive(-1f) || IsActive(float.NaN))
            {
                detail = "IsActive";
                return false;
            }
            if (FormatTimer(5f) != "5s")
            {
                detail = "fmt5=" + FormatTimer(5f);
                return false;
            }
            if (FormatTimer(5.2f) != "6s")
            {
                detail = "fmt5.2=" + FormatTimer(5.2f);
                return false;
            }
            if (FormatTimer(1f) != "1s")
            {
                detail = "fmt1";
                return false;
            }
            if (FormatTimer(90f) != "1:30")
            {
                detail = "fmt90=" + FormatTimer(90f);
                return false;
            }
            if (FormatTimer(120f) != "2m")
            {
                detail = "fmt120=" + FormatTimer(120f);
                return false;
            }
            if (FormatTimer(0f) != "" || FormatTimer(-3f) != "")
            {
                detail = "fmt0";
                return false;
            }
            if (SlotCount(3, 4) != 3 || SlotCount(5, 4) != 4 || SlotCount(0, 4) != 0)
            {
                detail = "slots";
                return false;
            }
            if (SlotCount(0, 4) != 0)
            {
                detail = "no stale slots";
                return false;
            }
            if (!ShowRescue(true, 10f) || ShowRescue(true, 0f) || ShowRescue(false, 10f))
            {
                detail = "rescue";
                return false;
            }
            detail = "ok+fill703";
            return true;
        }
    }
}
