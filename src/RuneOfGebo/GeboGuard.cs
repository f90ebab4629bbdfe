/*
 * Patches Character.Damage(HitData) with a prefix. When a wild attacker hits a player or a tamed
 * creature inside a Gebo zone found by GeboZone.BestTaker, the prefix shrinks the hit and charges
 * the absorbed share to that zone. TryApply runs once with a Harmony instance. If the lookup fails
 * or throws, it only logs a warning and damage stays unchanged.
 */
using System;
using HarmonyLib;
using MagiaRuniczna;
using UnityEngine;

namespace RuneOfGebo
{
    // OSŁONA. Zona chroni cię w praktyce: każdy cios wroga w gracza lub
    // oswojone zwierzę, zadawany w zasięgu runy Gebo, spada o pewien ułamek.
    internal static class GeboGuard
    {
        internal static void TryApply(HarmonyLib.Harmony harmony)
        {
            try
            {
                System.Reflection.MethodInfo target = AccessTools.Method(
                    typeof(Character), "Damage",
                    new Type[] { typeof(HitData) });
                if (target == null)
                {
                    RuneOfGeboPlugin.Log.LogWarning("Character.Damage nie znaleziony – Gebo nie osłabia ciosów.");
                    return;
                }
                harmony.Patch(target, prefix: new HarmonyMethod(typeof(GeboGuard), nameof(Prefix)));
            }
            catch (Exception e) { RuneOfGeboPlugin.Log.LogWarning("Osłona Gebo pominięta: " + e.Message); }
        }

        private static void Prefix(Character __instance, HitData hit)
        {
            try
            {
                if (hit == null || __instance == null) return;
                // chroniony: gracz albo nasze oswojone stworzenie
                if (!(__instance is Player) && !__instance.IsTamed()) return;
                if (!hit.HaveAttacker()) return;
                Character attacker = hit.GetAttacker();
                if (attacker == null) return;
                if (attacker is Player || attacker.IsTamed()) return;
                GeboZone z = GeboZone.BestTaker(__instance.transform.position);
                if (z == null) return;
                float part = RuneOfGeboPlugin.AbsorbPart != null ? RuneOfGeboPlugin.AbsorbPart.Value : 0.25f;
                try { part += MagiaRuniczna.MagiaBeltFG.TakerPartAdd(z); }
                catch (Exception ePart) { MagiaRuniczna.MagiaLog.Site("GeboGuard.Pas", ePart); }
                // Example: the default 0.25 plus a belt bonus of 0.5 gives 0.75, which is clamped
                // to 0.6.
                part = Mathf.Clamp(part, 0.05f, 0.6f);
                float total = 0f;
                // The total is read before ApplyModifier so the zone is charged from the unreduced
                // hit. If the read throws, total stays 0: the hit is still scaled, but nothing is
                // charged.
                try { total = hit.GetTotalDamage(); }
                catch (Exception e1) { MagiaRuniczna.MagiaLog.Site("RuneOfGebo/GeboGuard.Prefix#1", e1); }
                hit.ApplyModifier(1f - part);
                float bank = 1f;
                try { bank = MagiaRuniczna.MagiaBeltFG.TakerBankMul(z); }
                catch (Exception eBank) { MagiaRuniczna.MagiaLog.Site("GeboGuard.Bank", eBank); }
                // Example: total 100, part 0.25 and bank 2 leave 75 damage, charge the zone 50 and
                // report 25 to OnTaker.
                if (total > 0.01f) z.TakeHit(total * part * bank);
                try { MagiaRuniczna.MagiaBeltFG.OnTaker(z, attacker, total * part); }
                catch (Exception eT) { MagiaRuniczna.MagiaLog.Site("GeboGuard.Taker", eT); }
                GeboMark.Show(attacker);
            }
            catch (Exception e2) { MagiaRuniczna.MagiaLog.Site("RuneOfGebo/GeboGuard.Prefix#2", e2); }
        }
    }
}
