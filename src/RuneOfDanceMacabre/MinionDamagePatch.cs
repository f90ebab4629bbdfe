/*
 * Harmony prefix on Character.Damage(HitData) that scales down hits from a living DanceMinion to
 * the cap given by DamageCapFor. A war-mark multiplier can then lift the result, but to no more
 * than the cap times that multiplier. TryApply must succeed first: s_ready gates the prefix, so if
 * patching fails, hits are left untouched. Any error inside the prefix is logged, and the hit goes
 * on with whatever changes were already made.
 */
using HarmonyLib;
using MagiaRuniczna;
using System;
using System.Reflection;
using UnityEngine;

namespace RuneOfDanceMacabre
{
    /// <summary>
    /// Cap obrażeń ataków przywołańca (DamageCapFor: rodzaj, poziom postaci, poziom czaru).
    /// Tylko Character.Damage z HitData attacker = minion.
    /// </summary>
    internal static class MinionDamagePatch
    {
        private static bool s_ready;

        public static void TryApply(Harmony harmony)
        {
            try
            {
                MethodInfo target = AccessTools.Method(typeof(Character), "Damage", new[] { typeof(HitData) });
                if (target == null)
                {
                    RuneOfDanceMacabrePlugin.Log.LogWarning("Character.Damage nie znaleziony – cap obrażeń minionów niedostępny.");
                    return;
                }
                harmony.Patch(target, prefix: new HarmonyMethod(typeof(MinionDamagePatch), nameof(DamagePrefix)));
                s_ready = true;
                RuneOfDanceMacabrePlugin.Log.LogInfo("Cap obrażeń przywołań Dance Macabre: aktywny (cel 35–60).");
            }
            catch (Exception e)
            {
                s_ready = false;
                RuneOfDanceMacabrePlugin.Log.LogWarning("Patch obrażeń minionów pominięty: " + e.Message);
            }
        }

        /// <summary>
        /// The prefix runs before the original method, so any change to hit.m_damage is what the
        /// target receives.
        /// </summary>
        private static void DamagePrefix(HitData hit)
        {
            try
            {
                if (!s_ready || hit == null) { return; }
                Character attacker = hit.GetAttacker();
                if (attacker == null) { return; }
                DanceMinion minion = attacker.GetComponent<DanceMinion>();
                if (minion == null || !minion.IsAlive) { return; }

                float original = hit.m_damage.GetTotalDamage();
                // Hits of near-zero damage are left alone, which also keeps the cap / original
                // division finite.
                if (original <= 0.01f) { return; }
                float cap = RuneOfDanceMacabrePlugin.DamageCapFor(
                    minion.Kind, attacker.GetLevel(), minion.CastLevel);

                // 0.32.15: znaki z rzucenia — bonus Hagalaz/Tiwaz nie gryzie się z capem
                float synMul = 1f;
                if (minion.HasWarMark)
                {
                    // Uses the configured multiplier when present, else 1.10. Values below 1 are
                    // clamped to 1, so the mark cannot weaken a hit.
                    synMul = MagiaSynergy.HagalazTiwazDmgMul != null
                        ? MagiaSynergy.HagalazTiwazDmgMul.Value : 1.10f;
                    synMul = Mathf.Max(1f, synMul);
                }

                if (original > cap + 0.01f)
                {
                    // The ratio cap / original brings the total down to the cap. Example: 100
                    // damage against a cap of 40 scales by 0.4 to 40, and that capped total is
                    // what the next step multiplies.
                    hit.m_damage.Modify(cap / original);
                    original = hit.m_damage.GetTotalDamage();   // cap bazowy wchodzi do łańcucha
                }

                // The cap step never raises a hit that is already under the cap; only this
                // multiplier can. Continuing the example, a multiplier of 1.10 lifts 40 to 44.
                if (synMul > 1.001f)
                {
                    hit.m_damage.Modify(synMul); // bonus znaku wojny
                    original = hit.m_damage.GetTotalDamage();

                    // Final ceiling: the hit is rescaled only if the multiplied total still
                    // exceeds cap × multiplier, which is above 44 in the example.
                    float hardMax = cap * synMul;
                    if (original > hardMax + 0.01f)
                    {
                        hit.m_damage.Modify(hardMax / original);
                    }
                }
            }
            catch (Exception e)
            {
                MagiaRuniczna.MagiaLog.Site("RuneOfDanceMacabre/MinionDamagePatch.DamagePrefix#1", e);
            }
        }
    }
}
