using System;
using HarmonyLib;
using MagiaRuniczna;
using UnityEngine;

namespace RuneOfUruz
{
    /// <summary>Siła Uruz (L4): +5% obrażeń.
    /// Reguła mnożenia: addFactor=multiplier-1.
    ///   - jeśli dla celu istnieją bonusy enchantów —
    ///     rola nie wchodzi w sumę enchantów (ataki podlegają regule sum enchantów),
    ///   - w pozostałych przypadkach rola wchodzi jako multiplikator (multiplier).</summary>
    internal static class UruzMightPatch
    {
        /// <summary>
        /// Patches Character.Damage with a prefix; if the method is missing or patching throws,
        /// Might simply gives no damage bonus and loading carries on.
        /// </summary>
        public static void TryApply(HarmonyLib.Harmony harmony)
        {
            try
            {
                var m = AccessTools.Method(typeof(Character), "Damage", new[] { typeof(HitData) });
                if (m == null)
                {
                    RuneOfUruzPlugin.Log.LogWarning(
                        "Character.Damage nie znaleziony – Siła Uruz (L4) bez bonusu obrażeń.");
                    return;
                }

                harmony.Patch(m, prefix: new HarmonyMethod(typeof(UruzMightPatch), nameof(Prefix)));
            }
            catch (Exception ex)
            {
                RuneOfUruzPlugin.Log.LogWarning("Patch Siły Uruz pominięty: " + ex.Message);
            }
        }

        /// <summary>Dodatek do enchantów (0.05). 0 jeśli Siła Uruz nie jest aktywna.</summary>
        internal static float MightAdd()
        {
            try
            {
                var p = Player.m_localPlayer;
                if (p == null) return 0f;
                var se = UruzEffects.Get(p);
                return se != null && se.IsMightActive ? MightAddRule(1.05f) : 0f;
            }
            catch (Exception ex)
            {
                MagiaLog.Site("UruzMightPatch.MightAdd", ex);
                return 0f;
            }
        }

        /// <summary>
        /// Converts a multiplier to an additive term: 1.05 gives 0.05, and any multiplier at or
        /// below 1 gives 0, so a weakening value never subtracts.
        /// </summary>
        internal static float MightAddRule(float mul)
        {
            return mul <= 1f ? 0f : (mul - 1f);
        }

        private static void Prefix(Character __instance, HitData hit)
        {
            try
            {
                if (hit == null || __instance == null) return;
                var me = Player.m_localPlayer;
                // Only hits by the local player on something other than themselves count, so each
                // client boosts only its own attacks.
                if (me == null || __instance == me) return;
                if (!hit.HaveAttacker()) return;
                if (hit.GetAttacker() != me) return;

                var se = UruzEffects.Get(me);
                if (se == null || !se.IsMightActive) return;

                // Cel ma bonus enchantu → addytywna suma (siła Uruz wpisana w MagiaEnchantEffects).
                // Brak enchantu → rola jako multiplikator.
                if (MagiaEnchantEffects.SumsBonuses(__instance, hit))
                {
                    // When the target sums enchant bonuses, Might is already included through
                    // MightAdd, so applying 1.05 here as well would count it twice.
                    return;
                }

                // Without enchant sums the bonus applies as a plain multiplier, e.g. 100 damage
                // becomes 105.
                hit.ApplyModifier(1.05f);
            }
            catch (Exception ex)
            {
                MagiaLog.Site("RuneOfUruz/UruzMightPatch.Prefix#1", ex);
            }
        }
    }
}
