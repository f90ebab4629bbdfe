/*
 * Keeps static lists of Plant, Pickable and Smelter instances so that lookups can skip full scene
 * scans. Apply installs Harmony postfixes on each type's Awake, which append the new instance to
 * its list, and then sets Patched. The Plants, Pickables and Smelters getters return a filtered
 * Snapshot of their list, or fall back to FindObjectsOfType while Patched is false. Smoke compares
 * both paths by count.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Bootstrap;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.SceneManagement;
using TMPro;
using UnityEngine.UI;
using UIImage = UnityEngine.UI.Image;
using UITooltip = ObjectDB.Tooltip;
using GuiUtils = Jotunn.GUI.GUIUtils;

namespace MagiaRuniczna
{
    /// <summary>
    /// Rejestr obiektów sceny: Plant.Awake/Pickable.Awake/Smelter.Awake dopisują instancje do krótkich list,
    /// więc odwołania wybierane są z rejestru zamiast skanować scenę. Bez założonych łatek wraca pełny skan
    /// FindObjectsOfType.
    /// </summary>
    public static class MagiaObjRegistry
    {
        /// <summary>
        /// These lists only grow, on Awake. Destroyed entries stay until Snapshot prunes them, and
        /// nothing in this class clears the lists on a scene change.
        /// </summary>
        private static readonly List<Plant> s_plants = new List<Plant>();
        private static readonly List<Pickable> s_picks = new List<Pickable>();
        private static readonly List<Smelter> s_smelters = new List<Smelter>();

        /// <summary>
        /// Set only after all three patches are installed. Any exception leaves it false, which
        /// routes the getters to FindObjectsOfType.
        /// </summary>
        internal static bool Patched;

        public static void Apply(Harmony h)
        {
            try
            {
                // The null second argument means no prefix, so the HarmonyMethod is a postfix that
                // runs after the original Awake. Only instances whose Awake runs after Apply get
                // recorded.
                h.Patch(AccessTools.Method(typeof(Plant), "Awake"), null, new HarmonyMethod(typeof(MagiaObjRegistry), "PlantAwake"));
                h.Patch(AccessTools.Method(typeof(Pickable), "Awake"), null, new HarmonyMethod(typeof(MagiaObjRegistry), "PickAwake"));
                h.Patch(AccessTools.Method(typeof(Smelter), "Awake"), null, new HarmonyMethod(typeof(MagiaObjRegistry), "SmelterAwake"));
                Patched = true;
            }
            catch (Exception e) { MagiaLog.Site("MagiaObjRegistry.Apply", e); Patched = false; }
        }

        private static void PlantAwake(Plant __instance) { if (__instance != null) s_plants.Add(__instance); }
        private static void PickAwake(Pickable __instance) { if (__instance != null) s_picks.Add(__instance); }
        private static void SmelterAwake(Smelter __instance) { if (__instance != null) s_smelters.Add(__instance); }

        internal static T[] Snapshot<T>(List<T> list) where T : Behaviour
        {
            // Unity's overloaded == treats destroyed components as null, so they are removed from
            // the registry list itself and not just from the result.
            list.RemoveAll(x => x == null);
            List<T> act = new List<T>(list.Count);
            // Inactive or disabled entries stay registered but are left out of this copy, and they
            // reappear once enabled. The returned array is new, so callers can't alter the list.
            for (int i = 0; i < list.Count; i++)
                if (list[i].isActiveAndEnabled) act.Add(list[i]);
            return act.ToArray();
        }

        public static Plant[] Plants()
        {
            return Patched ? Snapshot(s_plants) : UnityEngine.Object.FindObjectsOfType<Plant>();
        }

        public static Pickable[] Pickables()
        {
            return Patched ? Snapshot(s_picks) : UnityEngine.Object.FindObjectsOfType<Pickable>();
        }

        public static Smelter[] Smelters()
        {
            return Patched ? Snapshot(s_smelters) : UnityEngine.Object.FindObjectsOfType<Smelter>();
        }

        /// <summary>Autotest: pełne skany FindObjectsOfType i rejestr muszą się zgadzać.</summary>
        internal static bool Smoke(out string info)
        {
            int fPlants = UnityEngine.Object.FindObjectsOfType<Plant>().Length;
            int fPicks = UnityEngine.Object.FindObjectsOfType<Pickable>().Length;
            int fSmelt = UnityEngine.Object.FindObjectsOfType<Smelter>().Length;
            int mPlants = Plants().Length;
            int mPicks = Pickables().Length;
            int mSmelt = Smelters().Length;
            info = "rośliny " + mPlants + "/" + fPlants + ", do zebrania " + mPicks + "/" + fPicks
                 + ", huty " + mSmelt + "/" + fSmelt;
            // Patched is required because unpatched getters also call FindObjectsOfType and would
            // match trivially. For example, 10/10 plants and 4/5 pickables give false.
            return Patched && mPlants == fPlants && mPicks == fPicks && mSmelt == fSmelt;
        }
    }
}
