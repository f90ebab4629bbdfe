/*
 * Adds a Harmony prefix on Character.Damage(HitData) that rewrites hits whose attacker carries a
 * living AlgizFamiliar. Bat hits always have their damage replaced by a fixed pierce value. Hits
 * from other kinds are scaled down only when their total exceeds the cap from DamageCapFor for
 * that kind and the attacker's level. s_ready becomes true only after the patch is applied.
 */
using System;
using HarmonyLib;
using MagiaRuniczna;
using UnityEngine;

namespace RuneOfAlgiz;

/// <summary>Cap obrażeń przywołań (35-60/hit). Tylko przywołania.</summary>
internal static class MinionDamagePatch
{
    private static bool s_ready;

    public static void TryApply(Harmony harmony)
    {
        try
        {
            var target = AccessTools.Method(typeof(Character), nameof(Character.Damage), new[] { typeof(HitData) });
            if (target == null) { RuneOfAlgizPlugin.Log.LogWarning("Character.Damage nie znaleziony – cap obrażeń minionów niedostępny."); return; }
            harmony.Patch(target, prefix: new HarmonyMethod(typeof(MinionDamagePatch), nameof(DamagePrefix)));
            s_ready = true;
            RuneOfAlgizPlugin.Log.LogInfo("Cap obrażeń przywołań Algiz: aktywny (cel 35–60).");
        }
        catch (Exception ex) { s_ready = false; RuneOfAlgizPlugin.Log.LogWarning($"Patch obrażeń minionów pominięty: {ex.Message}"); }
    }

    private static void DamagePrefix(HitData hit)
    {
        try
        {
            if (!s_ready || hit == null) return;
            var attacker = hit.GetAttacker();
            if (attacker == null) return;
            var fam = attacker.GetComponent<AlgizFamiliar>();
            if (fam == null || !fam.IsAlive) return;
            float total = hit.m_damage.GetTotalDamage();
            if (total <= 0.01f) return;
            // Bat damage is replaced outright and never compared with the cap.
            if (fam.Kind == SummonKind.Bat) { BatSwarm.ShapeHit(hit); return; }
            float cap = RuneOfAlgizPlugin.DamageCapFor(fam.Kind, attacker.GetLevel());
            // The 0.01 tolerance leaves hits already at the cap unscaled.
            if (total <= cap + 0.01f) return;
            // Every damage type is scaled by the same factor, for example a total of 90 with a cap
            // of 45 halves each type.
            hit.m_damage.Modify(cap / total);
        }
        catch (Exception e) { MagiaLog.Site("RuneOfAlgiz/MinionDamagePatch.DamagePrefix#1", e); }
    }
}
