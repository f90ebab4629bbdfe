/*
 * Replaces food decay with a linear tail: after each Player.UpdateFood, every eaten food's health,
 * stamina and eitr are set to full value until its last 180 seconds, then scaled down linearly to
 * zero. A Harmony prefix snapshots the local player's health and stamina before the update. The
 * postfix rewrites the food values and, when the food list signature changes, recomputes the
 * player's maxima through reflection. It then restores any health or stamina the update lowered,
 * capped at the new maxima. Bind supplies the config switch the postfix checks, and Init installs
 * the patches once.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>0.40.712: wartości jedzenia (HP, wytrzymałość, eitr) spadają LINIOWO – bez krzywej Pow 0,3.</summary>
    internal static class MagiaFoodDecay
    {
        internal static ConfigEntry<bool> LinearCfg;

        /// <summary>
        /// Argument arrays for the reflective calls are reused to avoid allocating on each call;
        /// out parameters come back in these slots.
        /// </summary>
        private static readonly object[] s_totalArgs = new object[3];
        private static readonly object[] s_eitrArgs = new object[2];
        private static MethodInfo s_setEitr;

        private static bool s_patched;
        private static AccessTools.FieldRef<Player, List<Player.Food>> s_foods;
        private static MethodInfo s_getTotal;
        private static AccessTools.FieldRef<Player, float> s_stamina;
        private static AccessTools.FieldRef<Player, float> s_eitr;

        // 0.40.803: ostatni stan listy jedzenia – maksima przelicza się tylko po zmianie
        private static int s_lastFoodCount = -1;
        /// <summary>
        /// NaN never equals any sum, so the first postfix always recomputes the maxima.
        /// </summary>
        private static float s_lastTimeSum = float.NaN;

        /// <summary>
        /// -1 marks that no snapshot was taken for the current update, which turns off restoring.
        /// </summary>
        private static float s_preHp = -1f;
        private static float s_preSta = -1f;
        private static float s_preEitr = -1f;

        internal static void Bind(ConfigFile cfg)
        {
            // A second Bind call is ignored, so the entry stays the one created first.
            if (cfg == null || LinearCfg != null) return;
            LinearCfg = cfg.Bind("Jedzenie", "JedzenieLiniowySpadekV1", true,
                new ConfigDescription("0.40.788: liniowy spadek jedzenia zamiast krzywej gry (admin).", null,
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }

        internal static void Init(Harmony h)
        {
            if (s_patched || h == null) return;
            try
            {
                try
                {
                    // Looked up on its own so that a missing eitr method only skips eitr and does
                    // not stop the patch.
                    s_setEitr = AccessTools.Method(typeof(Player), "SetMaxEitr", null, null);
                }
                catch (Exception exC) { MagiaLog.Site("MagiaFoodDecay.CacheEitr", exC); }

                MethodInfo m = AccessTools.Method(typeof(Player), "UpdateFood", null, null);
                if (m == null)
                {
                    MagiaRunicznaPlugin.Log?.LogWarning("0.40.712: brak Player.UpdateFood");
                    return;
                }
                h.Patch(m, prefix: new HarmonyMethod(typeof(MagiaFoodDecay), nameof(UpdateFoodPre)),
                         postfix: new HarmonyMethod(typeof(MagiaFoodDecay), nameof(UpdateFoodPost)));
                // Field accessors are created only after a successful patch; s_patched keeps Init
                // from patching twice.
                s_foods = AccessTools.FieldRefAccess<Player, List<Player.Food>>("m_foods");
                s_getTotal = AccessTools.Method(typeof(Player), "GetTotalFoodValue", null, null);
                s_patched = true;
                MagiaRunicznaPlugin.Log?.LogInfo("0.40.712: jedzenie – liniowy spadek HP/kondycji/eitru (bez Pow 0,3)");
            }
            catch (Exception ex) { MagiaLog.Site("MagiaFoodDecay.Init", ex); }
        }

        private static void UpdateFoodPre(Player __instance)
        {
            // Reset first so that a failure, or a player who is not the local one, leaves no stale
            // snapshot from an earlier call.
            s_preHp = -1f;
            try
            {
                if (__instance == null || __instance != Player.m_localPlayer) return;
                // The stamina accessor is created lazily on the first local update.
                if (s_stamina == null)
                    s_stamina = AccessTools.FieldRefAccess<Player, float>("m_stamina");
                s_preHp = __instance.GetHealth();
                s_preSta = s_stamina(__instance);
            }
            catch (Exception ex)
            {
                MagiaLog.Site("MagiaFoodDecay.Pre", ex);
                s_preHp = -1f;
            }
        }

        /// <summary>0.40.803: gdy wartość spadła względem stanu sprzed aktualizacji, wraca do niego, ale nie ponad maksimum; w przeciwnym razie zostaje bieżąca.</summary>
        internal static float Restore(float before, float now, float max)
        {
            // A negative before means there is no snapshot, and a value that stayed the same or
            // rose is kept; for example, before 157, now 139 and max 160 give 157, while max 150
            // gives 150.
            if (before < 0f || now >= before) return now;
            return Math.Min(before, max);
        }

        private static void UpdateFoodPost(Player __instance)
        {
            MagiaLog.Guard("MagiaFoodDecay.UpdateFoodPost", () =>
            {
                // With the config present and switched off, the food values are left untouched; a
                // missing config counts as on.
                if (LinearCfg != null && !LinearCfg.Value) return;
                if (__instance == null || s_foods == null) return;
                var list = s_foods(__instance);
                if (list == null || list.Count == 0) return;

                float timeSum = 0f;
                bool any = false;
                for (int i = 0; i < list.Count; i++)
                {
                    Player.Food f = list[i];
                    // Foods without item data are skipped and add nothing to the change signature.
                    if (f == null || f.m_item == null || f.m_item.m_shared == null) continue;
                    // The sum of remaining times, together with the food count, serves as a cheap
                    // signature of the food list.
                    timeSum += f.m_time;
                    MagiaFoodDecayRules.ApplyLinear(
                        f.m_time,
                        f.m_item.m_shared.m_foodBurnTime,
                        f.m_item.m_shared.m_food,
                        f.m_item.m_shared.m_foodStamina,
                        f.m_item.m_shared.m_foodEitr,
                        out float h,
                        out float sta,
                        out float e);
                    f.m_health = h;
                    f.m_stamina = sta;
                    f.m_eitr = e;
                    any = true;
                }

                // Recomputing needs at least one rewritten food and the total-value method.
                if (!any || s_getTotal == null) return;

                // UpdateFood schodzi co klatkę, a TotalFood zmienia się przy podaniu, zjedzeniu i końcu zapasu
                if (list.Count == s_lastFoodCount && timeSum == s_lastTimeSum) return;
                s_lastFoodCount = list.Count;
                s_lastTimeSum = timeSum;

                s_totalArgs[0] = 0f; s_totalArgs[1] = 0f; s_totalArgs[2] = 0f;
                // GetTotalFoodValue fills the three slots with total health, stamina and eitr,
                // computed from the food values just rewritten.
                s_getTotal.Invoke(__instance, s_totalArgs);
                // The false argument is passed unchanged to the game's setter.
                __instance.SetMaxHealth((float)s_totalArgs[0], false);
                __instance.SetMaxStamina((float)s_totalArgs[1], false);
                if (s_setEitr != null)
                {
                    s_eitrArgs[0] = (float)s_totalArgs[2];
                    s_eitrArgs[1] = false;
                    s_setEitr.Invoke(__instance, s_eitrArgs);
                }

                // życia z jedzenia wracają tylko wtedy, gdy mod widział SPADEK
                if (s_preHp >= 0f && __instance == Player.m_localPlayer)
                {
                    float nowHp = __instance.GetHealth();
                    float resHp = Restore(s_preHp, nowHp, __instance.GetMaxHealth());
                    // Health is written only when restoring raises it by more than 0.01, so
                    // rounding noise causes no write.
                    if (resHp > nowHp + 0.01f) __instance.SetHealth(resHp);
                    if (s_stamina != null)
                    {
                        float resSt = Restore(s_preSta, s_stamina(__instance), __instance.GetMaxStamina());
                        // Stamina is written back directly through the field accessor, even when
                        // it is unchanged.
                        s_stamina(__instance) = resSt;
                    }
                }
            });
        }
    }

    /// <summary>0.40.712: liniowy zanik wartości jedzenia w ostatnich 3 min (180 s); przed nimi PEŁNA wartość.</summary>
    internal static class MagiaFoodDecayRules
    {
        internal const float TailSec = 180f;

        internal static float LinearFrac(float timeLeft, float burnTime)
        {
            // Zero or NaN input gives 0; otherwise the result is the remaining share of the burn
            // time, clamped to 0..1.
            if (float.IsNaN(timeLeft) || float.IsNaN(burnTime) || burnTime <= 0.0001f) return 0f;
            float f = timeLeft / burnTime;
            if (f < 0f) return 0f;
            if (f > 1f) return 1f;
            return f;
        }

        internal static float TailFrac(float timeLeft, float burnTime)
        {
            if (float.IsNaN(timeLeft) || float.IsNaN(burnTime) || burnTime <= 0.0001f || timeLeft <= 0f) return 0f;
            // 0.40.819: liczy się tylko końcówka zapasu, nie cały czas jedzenia.
            float tail = Math.Min(TailSec, burnTime);
            if (timeLeft >= tail) return 1f;
            return timeLeft / tail;
        }

        internal static void ApplyLinear(float timeLeft, float burnTime, float foodHp, float foodSta, float foodEitr,
            out float hp, out float sta, out float eitr)
        {
            float f = TailFrac(timeLeft, burnTime);
            // All three values share one factor, so at 18 s left of a 180 s burn, 70/40/10 becomes
            // 7/4/1.
            hp = foodHp * f;
            sta = foodSta * f;
            eitr = foodEitr * f;
        }

        internal static bool SelfTest(out string detail)
        {
            detail = "";
            if (Math.Abs(LinearFrac(TailSec / 2f, TailSec) - 0.5f) > 1e-5f) { detail = "half"; return false; }
            if (Math.Abs(LinearFrac(0f, TailSec)) > 1e-5f) { detail = "zero"; return false; }
            if (Math.Abs(LinearFrac(TailSec, TailSec) - 1f) > 1e-5f) { detail = "full"; return false; }

            ApplyLinear(18f, TailSec, 70f, 40f, 10f, out float h1, out float sta1, out float e1);
            if (Math.Abs(h1 - 7f) > 1e-4f || Math.Abs(sta1 - 4f) > 1e-4f || Math.Abs(e1 - 1f) > 1e-4f)
            { detail = "10pct linear"; return false; }

            ApplyLinear(1200f, 1800f, 70f, 40f, 10f, out float oHp, out _, out _);
            if (Math.Abs(oHp - 70f) > 1e-3f) { detail = "819 full until last 3 min, hp=" + oHp; return false; }
            ApplyLinear(90f, 1800f, 70f, 40f, 10f, out oHp, out _, out _);
            if (Math.Abs(oHp - 35f) > 1e-3f) { detail = "819 half of last 3 min, hp=" + oHp; return false; }

            if (MagiaFoodDecay.Restore(157f, 139f, 160f) != 157f || MagiaFoodDecay.Restore(157f, 139f, 150f) != 150f
                || MagiaFoodDecay.Restore(100f, 120f, 160f) != 120f || MagiaFoodDecay.Restore(-1f, 50f, 160f) != 50f)
            { detail = "819d przywrócenie po przycięciu"; return false; }

            // 0.1^0.3 is about 0.50, the fraction a power-0.3 curve still gives when a tenth of
            // the time is left, whereas the linear fraction at 18 of 180 s is 0.1.
            float vanillaEnd = (float)Math.Pow(0.1, 0.3);
            if (vanillaEnd < 0.4f) { detail = "expect vanilla cliff"; return false; }
            if (!(LinearFrac(18f, TailSec) < vanillaEnd - 0.2f)) { detail = "linear much lower than pow at end"; return false; }
            detail = "ok"; return true;
        }
    }
}
