/*
 * Pure rules for the Berkano rescue: the trigger condition, the heal amount and rescue-food name
 * matching, plus a self-test that checks them with fixed cases.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// Pas Berkano ≤10 HP: czyste reguły ratunku (warunek, ilość leczenia, nazwa jedzenia ratunkowego).
    /// </summary>
    internal static class MagiaBeltBerkanoRescueRules
    {
        internal const string EffectId = "Berkano_9";
        internal const string FoodName = "Ratunek Berkano";
        internal const string FoodKey = "mr_berkano_rescue";
        /// <summary>
        /// The trigger is inclusive: exactly 10 HP still triggers.
        /// </summary>
        internal const float HpTrigger = 10f;
        internal const float HealTarget = 100f;
        internal const float EssenceCost = 3f;
        internal const float FoodDurationSec = 360f;
        internal const int FoodSlotsMax = 3;

        /// <summary>
        /// Triggers only when the effect is on, no rescue food is present, health is in (0, 10], a
        /// food slot is free under maxFood, and essence is at least 3; NaN health or essence never
        /// triggers.
        /// </summary>
        internal static bool ShouldTrigger(float currentHp, bool effectOn, bool hasRescueFood, int foodCount, float essence, int maxFood = 3)
        {
            if (!effectOn || hasRescueFood)
                return false;
            // Zero or negative health means the player is already dead, so no rescue.
            if (float.IsNaN(currentHp) || currentHp <= 0f || currentHp > HpTrigger)
                return false;
            if (!MagiaFoodCapRules.HasFreeSlot(foodCount, maxFood))
                return false;
            if (float.IsNaN(essence) || essence < EssenceCost)
                return false;
            return true;
        }

        /// <summary>
        /// Heals up to 100 or max health when max is lower; for example 10 of 80 gives 70, and
        /// health already at or above the target gives 0.
        /// </summary>
        internal static float HealAmount(float currentHp, float maxHp)
        {
            if (float.IsNaN(currentHp) || float.IsNaN(maxHp) || maxHp <= 0f)
                return 0f;
            float target = maxHp < HealTarget ? maxHp : HealTarget;
            float amt = target - currentHp;
            return amt > 0f ? amt : 0f;
        }

        internal static bool IsRescueFoodName(string name)
        {
            return !string.IsNullOrEmpty(name) && string.Equals(name, FoodName, StringComparison.Ordinal);
        }

        /// <summary>
        /// Runs every case, counts them and reports the name of the first failure, or a count
        /// summary when all pass.
        /// </summary>
        internal static bool SelfTest(out string detail)
        {
            string bad = null;
            int n = 0;
            Action<bool, string> ok = delegate(bool c, string nm) { n++; if (!c && bad == null) bad = nm; };
            ok.Invoke(ShouldTrigger(HpTrigger, true, false, 0, 3f, 3), "trig 10");
            ok.Invoke(ShouldTrigger(5f, true, false, 2, 3f, 3), "trig 5");
            ok.Invoke(!ShouldTrigger(HpTrigger, false, false, 0, 3f, 3), "off");
            ok.Invoke(!ShouldTrigger(11f, true, false, 0, 3f, 3), "hp11");
            ok.Invoke(!ShouldTrigger(0f, true, false, 0, 3f, 3), "hp0");
            ok.Invoke(!ShouldTrigger(5f, true, true, 1, 3f, 3), "busy food");
            ok.Invoke(!ShouldTrigger(5f, true, false, 3, 3f, 3), "slots full");
            ok.Invoke(ShouldTrigger(5f, true, false, 3, 3f, 4), "slots free with max4");
            ok.Invoke(!ShouldTrigger(5f, true, false, 4, 3f, 4), "slots full max4");
            ok.Invoke(!ShouldTrigger(5f, true, false, 0, 2.9f, 3), "ess");
            ok.Invoke(Math.Abs(HealAmount(10f, 100f) - 90f) < 0.0001f, "heal100");
            ok.Invoke(Math.Abs(HealAmount(10f, 80f) - 70f) < 0.0001f, "heal max<100");
            ok.Invoke(HealAmount(100f, 100f) == 0f, "heal full");
            ok.Invoke(IsRescueFoodName(FoodName) && !IsRescueFoodName("Honey"), "name");
            ok.Invoke(EffectId == "Berkano_9" && EssenceCost > 2f, "consts");
            detail = bad == null ? "berkano rescue (" + n + ")" : bad;
            return bad == null;
        }
    }
}
