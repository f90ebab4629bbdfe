/*
 * Lets players use equipment while swimming by rewriting Humanoid.UpdateEquipment and EquipItem.
 * Their IsSwimming calls go to SwimForEquip instead, which reports false for players and the real
 * value for other characters. Apply does nothing when the plugin named by ExternalGuid is loaded.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna
{
    // Ekwipunek podczas pływania: w UpdateEquipment i EquipItem wywołania IsSwimming
    // są podmieniane, chyba że obecny jest zewnętrzny plugin o tym samym działaniu.
    internal static class MagiaSwimWield
    {
        internal const string ExternalGuid = "blacks7ar.WieldEquipmentWhileSwimming";
        private static bool s_inEquip;
        /// <summary>
        /// Counts replaced call sites across both transpiler runs. Harmony runs the transpilers
        /// inside Patch, so the count is complete when Apply logs it.
        /// </summary>
        internal static int Swapped;

        internal static bool ExternalPresent()
        {
            // An exception while reading the plugin table counts as absent.
            try { return Chainloader.PluginInfos != null && Chainloader.PluginInfos.ContainsKey(ExternalGuid); }
            catch (Exception ex) { MagiaLog.Site("MagiaSwimWield.External", ex); return false; }
        }

        internal static void Apply(Harmony h)
        {
            try
            {
                if (ExternalPresent()) { if (MagiaRunicznaPlugin.Log != null) MagiaRunicznaPlugin.Log.LogInfo("[04262-swim] WieldEquipmentWhileSwimming obecny – Magia nie łata IsSwimming"); return; }
                MethodInfo isSwim = AccessTools.Method(typeof(Character), "IsSwimming");
                MethodInfo upd = AccessTools.Method(typeof(Humanoid), "UpdateEquipment");
                MethodInfo eq = AccessTools.Method(typeof(Humanoid), "EquipItem", new Type[] { typeof(ItemDrop.ItemData), typeof(bool) });
                // All three methods must resolve, or nothing is patched.
                if (isSwim == null || upd == null || eq == null) { if (MagiaRunicznaPlugin.Log != null) MagiaRunicznaPlugin.Log.LogWarning("[04262-swim] brak IsSwimming/UpdateEquipment/EquipItem"); return; }
                Type me = typeof(MagiaSwimWield);
                h.Patch(upd, transpiler: new HarmonyMethod(me, "SwapSwim"));
                h.Patch(eq, transpiler: new HarmonyMethod(me, "SwapSwim"));
                if (MagiaRunicznaPlugin.Log != null) MagiaRunicznaPlugin.Log.LogInfo("[04262-swim] ekwipunek dostępny podczas pływania (podmienione wywołania: " + Swapped + ")");
            }
            catch (Exception ex) { MagiaLog.Site("MagiaSwimWield.Apply", ex); }
        }

        private static IEnumerable<CodeInstruction> SwapSwim(IEnumerable<CodeInstruction> code)
        {
            MethodInfo target = AccessTools.Method(typeof(Character), "IsSwimming");
            MethodInfo repl = AccessTools.Method(typeof(MagiaSwimWield), "SwimForEquip");
            foreach (CodeInstruction ins in code)
            {
                // Callvirt becomes Call because the replacement is static and takes the instance
                // as its argument, so the stack layout is unchanged.
                if ((ins.opcode == OpCodes.Call || ins.opcode == OpCodes.Callvirt) && object.Equals(ins.operand, target)) { ins.opcode = OpCodes.Call; ins.operand = repl; Swapped++; }
                yield return ins;
            }
        }

        public static bool SwimForEquip(Character c)
        {
            // If IsPlayer throws, the code falls through to the real swim state.
            try { if (c != null && c.IsPlayer()) return false; }
            catch (Exception ex) { MagiaLog.Site("MagiaSwimWield.SwimForEquip", ex); }
            // A null character gives false.
            return c != null && c.IsSwimming();
        }

        private static void EnterEquip(ref bool __state) { __state = s_inEquip; s_inEquip = true; }
        private static void LeaveEquip(bool __state) { s_inEquip = __state; }

        private static bool IsSwimmingPrefix(Character __instance, ref bool __result)
        {
            if (!s_inEquip) return true;
            try { if (__instance == null || !__instance.IsPlayer()) return true; }
            catch (Exception ex) { MagiaLog.Site("MagiaSwimWield.IsSwimming", ex); return true; }
            __result = false;
            return false;
        }
    }
}
