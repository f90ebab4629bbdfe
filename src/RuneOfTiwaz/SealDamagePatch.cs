/*
 * Adds a Harmony postfix to Character.RPC_Damage that refreshes an existing SE_TiwazSeal when a
 * hit carries that effect's hash. The hit's variant, skill level and item level are read as power,
 * duration and rune level, then passed to Configure along with the attacker.
 */
using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;

namespace RuneOfTiwaz
{
    // Odświeżenie pieczęci Tiwaza (SE_TiwazSeal) po trafieniu
    internal static class SealDamagePatch
    {
        public static void TryApply(Harmony harmony)
        {
            try
            {
                // If the method is missing, this logs and skips the patch, leaving the game
                // behaviour unchanged.
                MethodInfo target = AccessTools.Method(typeof(Character), "RPC_Damage");
                if (target == null)
                {
                    RuneOfTiwazPlugin.Log.LogWarning("SealDamagePatch: brak RPC_Damage.");
                    return;
                }
                // The postfix is resolved by its name string, so the method must stay named
                // Postfix.
                harmony.Patch(target, postfix: new HarmonyMethod(typeof(SealDamagePatch), "Postfix"));
            }
            catch (Exception e)
            {
                RuneOfTiwazPlugin.Log.LogWarning("SealDamagePatch: " + e.Message);
            }
        }

        private static void Postfix(Character __instance, HitData hit)
        {
            try
            {
                if (__instance == null || hit == null) return;
                // Other hits are ignored, and the seal is only refreshed if the character already
                // has it.
                if (hit.m_statusEffectHash != SE_TiwazSeal.Hash) return;

                var se = __instance.GetSEMan()?.GetStatusEffect(SE_TiwazSeal.Hash) as SE_TiwazSeal;
                if (se == null) return;

                // Moc przychodzi w hit.m_variant, czas trwania w hit.m_skillLevel,
                // poziom runy w hit.m_itemLevel.
                float power = Mathf.Max(0f, (float)hit.m_variant);
                // Any power above 0.01 marks the seal downgraded, e.g. variant 0 gives power 0 and
                // no downgrade.
                bool downgraded = power > 0.01f;
                // A skill level above 0.01 sets the new duration; otherwise the seal keeps the
                // larger of m_ttl and its remaining time.
                float dur = hit.m_skillLevel > 0.01f ? hit.m_skillLevel
                    : Mathf.Max(se.m_ttl, se.GetRemaningTime());
                se.Configure(hit.m_itemLevel, dur, power, downgraded);
                if (hit.GetAttacker() != null) se.SetAttacker(hit.GetAttacker());
            }
            catch (Exception e) { MagiaRuniczna.MagiaLog.Site("RuneOfTiwaz/SealDamagePatch.Postfix#1", e); }
        }
    }

}
