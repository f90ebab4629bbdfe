/*
 * Installs three independent Harmony patches, each in its own try block, so one failing does not
 * stop the others. The logout prefix and the bed postfix put out the local carried light through
 * RuneLight.ExtinguishCarried. The orphan prefix runs before ZDOMan removes orphaned
 * non-persistent objects. It takes over every carried light of this mod whose owner is not a
 * connected peer and marks it dispelled, using the field access, delegate and prefab hash cached
 * in this class.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using MagiaRuniczna;
using UnityEngine;

namespace RuneOfLight
{
    // Trzy patche gaszące niesione światło: przy wylogowaniu, przy położeniu się
    // w łóżku oraz dla świateł porzuconych przez rozłączonych graczy.
    internal static class CarryPatches
    {
        /// <summary>
        /// Access to ZDOMan's non-public m_objectsByID dictionary, resolved in TryApply.
        /// </summary>
        private static AccessTools.FieldRef<ZDOMan, Dictionary<ZDOID, ZDO>> s_objects;
        /// <summary>
        /// The orphan patch is installed only when this delegate was resolved.
        /// </summary>
        private static Func<ZDOMan, long, bool> s_isPeerConnected;
        /// <summary>
        /// Computed on the first OrphanPrefix run; zero means it has not been computed yet.
        /// </summary>
        private static int s_prefabHash;

        public static void TryApply(Harmony harmony)
        {
            // Wylogowanie: niesione światło gaśnie przed wyjściem z gry.
            try
            {
                MethodInfo mLogout = AccessTools.Method(typeof(Game), "Logout");
                if (mLogout != null)
                    harmony.Patch(mLogout, prefix: new HarmonyMethod(typeof(CarryPatches), nameof(LogoutPrefix)));
            }
            catch (Exception e) { RuneOfLightPlugin.Log.LogWarning("Patch wylogowania pominięty: " + e.Message); }

            // Położenie się w łóżku: niesione światło gaśnie.
            try
            {
                MethodInfo mAttach = AccessTools.Method(typeof(Player), "AttachStart");
                if (mAttach != null)
                    harmony.Patch(mAttach, postfix: new HarmonyMethod(typeof(CarryPatches), nameof(AttachStartPostfix)));
            }
            catch (Exception e) { RuneOfLightPlugin.Log.LogWarning("Patch snu (AttachStart) pominięty: " + e.Message); }

            // Porzucone światła: niesione światło gracza, który się rozłączył, przejmujemy
            // i oznaczamy jako rozproszone, zanim gra usunie osierocone obiekty.
            try
            {
                MethodInfo mOrphan = AccessTools.Method(typeof(ZDOMan), "RemoveOrphanNonPersistentZDOS");
                MethodInfo mPeer = AccessTools.Method(typeof(ZDOMan), "IsPeerConnected");
                s_objects = AccessTools.FieldRefAccess<ZDOMan, Dictionary<ZDOID, ZDO>>("m_objectsByID");
                if (mPeer != null)
                    s_isPeerConnected = AccessTools.MethodDelegate<Func<ZDOMan, long, bool>>(mPeer);
                if (mOrphan != null && s_isPeerConnected != null)
                    harmony.Patch(mOrphan, prefix: new HarmonyMethod(typeof(CarryPatches), nameof(OrphanPrefix)));
            }
            catch (Exception e) { RuneOfLightPlugin.Log.LogWarning("Patch porzuconych świateł pominięty: " + e.Message); }
        }

        private static void LogoutPrefix()
        {
            try { RuneLight.ExtinguishCarried("wylogowanie"); }
            catch (Exception e) { MagiaLog.Site("RuneOfLight/CarryPatches.LogoutPrefix#1", e); }
        }

        // Tylko łóżko gasi niesione światło.
        private static void AttachStartPostfix(bool isBed)
        {
            // Harmony fills isBed by name from the patched method's parameter. Attaching with
            // isBed false never puts out the light.
            if (!isBed) return;
            try { RuneLight.ExtinguishCarried("sen / łóżko"); }
            catch (Exception e) { MagiaLog.Site("RuneOfLight/CarryPatches.AttachStartPostfix#1", e); }
        }

        private static void OrphanPrefix(ZDOMan __instance)
        {
            try
            {
                // Tylko nietrwałe światła tego moda, które ktoś niesie.
                if (s_prefabHash == 0)
                    s_prefabHash = StringExtensionMethods.GetStableHashCode("RuneOfLight_Light");
                Dictionary<ZDOID, ZDO> objs = s_objects(__instance);
                // This peer's session id becomes the new owner of each taken-over light.
                long me = ZDOMan.GetSessionID();
                foreach (KeyValuePair<ZDOID, ZDO> kv in objs)
                {
                    ZDO zdo = kv.Value;
                    if (zdo == null || zdo.Persistent || zdo.GetPrefab() != s_prefabHash) continue;
                    // A light with carrier 0 is not being carried and is left to the normal
                    // cleanup.
                    if (zdo.GetLong("rol_carrier", 0L) == 0L) continue;
                    // Właściciel wciąż połączony - światło zostaje.
                    if (zdo.HasOwner() && s_isPeerConnected(__instance, zdo.GetOwner()))
                        continue;
                    // A light with no owner at all is also taken over here. After taking
                    // ownership, the carrier and pending-drop fields are cleared and the light is
                    // marked dispelled.
                    zdo.SetOwner(me);
                    zdo.Set("rol_carrier", 0L);
                    zdo.Set("rol_drop_pending", false);
                    zdo.Set("rol_dispelled", true);
                }
            }
            catch (Exception e) { MagiaLog.Site("RuneOfLight/CarryPatches.OrphanPrefix#1", e); }
        }
    }
}
