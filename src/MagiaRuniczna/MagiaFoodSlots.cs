/*
 * Raises the engine's food limit by rewriting Player.CanEat and Player.EatFood with a Harmony
 * transpiler, but only when no external food-slot plugin was detected; otherwise it records that
 * it yielded and patches nothing. The transpiler replaces the first integer constant 3 in each
 * method with a call to the MagiaFoodCap.Max getter, so the limit is read again on every call.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace MagiaRuniczna
{
    /// <summary>0.40.772: łata na limit 3 w silniku. Własne 4 sloty tylko gdy bez MaxFoodSlots.</summary>
    internal static class MagiaFoodSlots
    {
        /// <summary>
        /// Patched and YieldedToMod report which branch Apply took; both stay false if the methods
        /// are missing or an exception occurs.
        /// </summary>
        internal static bool Patched;
        internal static bool YieldedToMod;

        internal static void Apply(Harmony h)
        {
            try
            {
                // Detection must run first so that ExternalPresent reflects the other plugin.
                MagiaFoodCap.Ensure();
                if (!MagiaFoodCapRules.MagiaShouldPatch(MagiaFoodCap.ExternalPresent))
                {
                    YieldedToMod = true;
                    MagiaRunicznaPlugin.Log?.LogInfo("[736-food] MaxFoodSlots obecny – Magia nie łata CanEat/EatFood (Max=" + MagiaFoodCap.Max + ")");
                    return;
                }
                MethodInfo canEat = AccessTools.Method(typeof(Player), "CanEat", null, null);
                MethodInfo eatFood = AccessTools.Method(typeof(Player), "EatFood", null, null);
                if (canEat == null || eatFood == null)
                {
                    MagiaRunicznaPlugin.Log?.LogWarning("[736-food] brak CanEat/EatFood");
                    return;
                }
                // 0.40.772: transpiler podmienia stałą 3 na MagiaFoodCap.Max
                HarmonyMethod tr = new HarmonyMethod(typeof(MagiaFoodSlots), nameof(ReplaceThreeWithMax));
                h.Patch(canEat, transpiler: tr);
                h.Patch(eatFood, transpiler: tr);
                Patched = true;
                MagiaRunicznaPlugin.Log?.LogInfo("[736-food] Magia własne 4 sloty (CanEat/EatFood), Max=" + MagiaFoodCap.Max);
            }
            catch (Exception ex) { MagiaLog.Site("MagiaFoodSlots.Apply", ex); }
        }

        private static System.Collections.Generic.IEnumerable<CodeInstruction> ReplaceThreeWithMax(
            System.Collections.Generic.IEnumerable<CodeInstruction> ops)
        {
            MethodInfo getMax = AccessTools.PropertyGetter(typeof(MagiaFoodCap), nameof(MagiaFoodCap.Max));
            bool replaced = false;
            foreach (CodeInstruction ins in ops)
            {
                // Only the first 3 is swapped; the getter returns an int, so the stack keeps the
                // same shape as with the constant.
                if (!replaced && ins.opcode == OpCodes.Ldc_I4_3 && getMax != null)
                {
                    replaced = true;
                    yield return new CodeInstruction(OpCodes.Call, getMax);
                    continue;
                }
                yield return ins;
            }
            // This check runs only after Harmony has enumerated every instruction, so the warning
            // is logged at patch time for a method that has no matching constant.
            if (!replaced)
                MagiaRunicznaPlugin.Log?.LogWarning("[736-food] brak ldc.i4.3 w CanEat/EatFood – wersja gry mogła się zmienić");
        }
    }
}
