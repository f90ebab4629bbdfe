/*
 * Tracks live Plant, Pickable, Smelter and Container instances through Harmony postfixes on their
 * Awake methods, so callers can get them without scanning the scene. Apply sets Patched only when
 * all four Patch calls succeed; while it is false, every accessor falls back to FindObjectsOfType.
 * Snapshot prunes destroyed entries from the shared lists and returns only active, enabled
 * objects. A prefix on Container.Awake skips containers that have no ZNetView and logs each
 * location once. Smoke compares registry counts with a full scan.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna
{
    public static class MagiaObjRegistry
    {
        /// <summary>
        /// Set to true only after all four Patch calls return without throwing; any exception
        /// leaves it false.
        /// </summary>
        internal static bool Patched;

        private static readonly List<Plant> s_plants = new List<Plant>();
        private static readonly List<Pickable> s_picks = new List<Pickable>();
        private static readonly List<Smelter> s_smelters = new List<Smelter>();
        private static readonly List<Container> s_containers = new List<Container>();
        /// <summary>
        /// Locations already warned about, so each one is logged only once.
        /// </summary>
        private static readonly HashSet<string> s_noNview = new HashSet<string>();

        public static void Apply(Harmony h)
        {
            try
            {
                h.Patch(AccessTools.Method(typeof(Plant),"Awake"),null,new HarmonyMethod(typeof(MagiaObjRegistry),"PlantAwake"));
                h.Patch(AccessTools.Method(typeof(Pickable),"Awake"),null,new HarmonyMethod(typeof(MagiaObjRegistry),"PickAwake"));
                h.Patch(AccessTools.Method(typeof(Smelter),"Awake"),null,new HarmonyMethod(typeof(MagiaObjRegistry),"SmelterAwake"));
                h.Patch(AccessTools.Method(typeof(Container),"Awake"),new HarmonyMethod(typeof(MagiaObjRegistry),"ContainerAwakeGuard"),new HarmonyMethod(typeof(MagiaObjRegistry),"ContainerAwake"));
                Patched=true;
            }
            catch(Exception e)
            {
                MagiaLog.Site("MagiaObjRegistry.Apply",e);
                Patched=false;
            }
        }

        private static void PlantAwake(Plant __instance)
        {
            if(__instance!=null)
            {
                s_plants.Add(__instance);
            }
        }

        private static void PickAwake(Pickable __instance)
        {
            if(__instance!=null)
            {
                s_picks.Add(__instance);
            }
        }

        private static void SmelterAwake(Smelter __instance)
        {
            if(__instance!=null)
            {
                s_smelters.Add(__instance);
                // Smelters are also handed to MagiaWardFehuFeed as soon as they wake.
                MagiaWardFehuFeed.RegisterSmelter(__instance);
            }
        }

        private static void ContainerAwake(Container __instance)
        {
            // A container whose Awake left no inventory is not registered.
            if(__instance!=null&&__instance.GetInventory()!=null)
            {
                s_containers.Add(__instance);
            }
        }

        // 0.40.953: Container bez ZNetView – Container.Awake w vanilli rzuca
        // wtedy NRE, więc taki obiekt pomijamy i raz odnotowujemy w logu.
        private static bool ContainerAwakeGuard(Container __instance)
        {
            try
            {
                if(__instance==null)
                {
                    return true;
                }
                // The ZNetView is looked up on m_rootObjectOverride's object when that field is
                // set, and on the container's own object otherwise.
                GameObject root=__instance.m_rootObjectOverride!=null?__instance.m_rootObjectOverride.gameObject:__instance.gameObject;
                if(root.GetComponent<ZNetView>()!=null)
                {
                    return true;
                }
                Transform top=__instance.transform.root;
                // Example: a container object "Chest" under root "piece_chest" gives
                // "piece_chest/Chest"; a container that is itself the root gives just its name.
                string where=top.name+(top==__instance.transform?"":"/"+__instance.gameObject.name);
                if(s_noNview.Add(where))
                {
                    MagiaRunicznaPlugin.Log?.LogWarning("0.40.953: Container bez ZNetView pominięty (zamiast wyjątku gry): "+where+(Player.IsPlacementGhost(__instance.gameObject)?" [podgląd budowy]":""));
                }
                // Returning false skips the game's Awake. Harmony still runs the ContainerAwake
                // postfix, which registers the container only if it has an inventory.
                return false;
            }
            catch(Exception e)
            {
                MagiaLog.Site("MagiaObjRegistry.ContainerGuard",e);
                // On any error the original Awake runs as usual.
                return true;
            }
        }

        internal static T[] Snapshot<T>(List<T> list)where T:Behaviour
        {
            // Unity's overloaded == treats destroyed objects as null, so they are removed from the
            // shared list for good.
            list.RemoveAll(delegate(T x){return x==null;});
            List<T> alive=new List<T>(list.Count);
            for(int i=0;i<list.Count;i++)
            {
                // Inactive or disabled entries stay in the list for later calls but are left out
                // of this result.
                if(list[i].isActiveAndEnabled)
                {
                    alive.Add(list[i]);
                }
            }
            return alive.ToArray();
        }

        // Bez łatek zwykłe FindObjectsOfType.
        public static Plant[] Plants()
        {
            return Patched?Snapshot(s_plants):UnityEngine.Object.FindObjectsOfType<Plant>();
        }

        public static Pickable[] Pickables()
        {
            return Patched?Snapshot(s_picks):UnityEngine.Object.FindObjectsOfType<Pickable>();
        }

        public static Smelter[] Smelters()
        {
            return Patched?Snapshot(s_smelters):UnityEngine.Object.FindObjectsOfType<Smelter>();
        }

        public static Container[] Containers()
        {
            return Patched?Snapshot(s_containers):UnityEngine.Object.FindObjectsOfType<Container>();
        }

        // Porównanie liczby obiektów z pełnego skanu z migawkami rejestru.
        internal static bool Smoke(out string info)
        {
            int findPlants=UnityEngine.Object.FindObjectsOfType<Plant>().Length;
            int findPicks=UnityEngine.Object.FindObjectsOfType<Pickable>().Length;
            int findSmelters=UnityEngine.Object.FindObjectsOfType<Smelter>().Length;
            int findContainers=UnityEngine.Object.FindObjectsOfType<Container>().Length;
            int regPlants=Plants().Length;
            int regPicks=Pickables().Length;
            int regSmelters=Smelters().Length;
            int regContainers=Containers().Length;
            info="rośliny "+regPlants+"/"+findPlants+", do zebrania "+regPicks+"/"+findPicks+", huty "+regSmelters+"/"+findSmelters+", skrzynie "+regContainers+"/"+findContainers;
            // Returns true only when patched and all four registry counts equal the scan counts;
            // info carries the pairs as registry/scan either way.
            return Patched&&regPlants==findPlants&&regPicks==findPicks&&regSmelters==findSmelters&&regContainers==findContainers;
        }
    }
}
