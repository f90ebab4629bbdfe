/*
 * Decides whether a game object is an ore deposit, meaning a rock whose drop table holds an item
 * that some smelter prefab in the current scene converts. Matches builds the set of smelter inputs
 * from the scene's prefabs on first need, then caches one yes/no answer per prefab name. Both
 * caches and the retry timer reset whenever ZNetScene.instance changes.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using MagiaRuniczna;
using UnityEngine;

namespace RuneOfIsaz
{
    internal static class MiningBiomeDeposits
    {
        private static ZNetScene s_scene;
        /// <summary>
        /// Earliest unscaled time for the next scan while no ore is known, so a scene without
        /// smelters is rescanned at most once every five seconds.
        /// </summary>
        private static float s_retry;
        private static readonly HashSet<string> s_ores = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, bool> s_targets = new Dictionary<string, bool>(System.StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// If either lookup returns null, the ?. below yields no drop table and the answer is
        /// false.
        /// </summary>
        private static readonly FieldInfo s_mineDrops = AccessTools.Field(typeof(MineRock), "m_dropItems");
        private static readonly FieldInfo s_mine5Drops = AccessTools.Field(typeof(MineRock5), "m_dropItems");

        internal static bool Matches(GameObject go)
        {
            ZNetScene scene = ZNetScene.instance;
            if (go == null || scene == null) return false;
            // A different scene instance may hold different prefabs, so earlier ores and answers
            // no longer apply.
            if (!ReferenceEquals(scene, s_scene))
            {
                s_scene = scene;
                s_ores.Clear();
                s_targets.Clear();
                s_retry = 0f;
            }
            if (s_ores.Count == 0)
            {
                if (Time.unscaledTime < s_retry) return false;
                s_retry = Time.unscaledTime + 5f;
                foreach (GameObject prefab in scene.m_prefabs)
                {
                    Smelter smelter = prefab != null ? prefab.GetComponent<Smelter>() : null;
                    if (smelter == null || smelter.m_conversion == null) continue;
                    foreach (Smelter.ItemConversion c in smelter.m_conversion)
                        if (c != null && c.m_from != null)
                            s_ores.Add(c.m_from.gameObject.name);
                }
            }
            string name = Utils.GetPrefabName(go);
            // Answers are keyed by the name from Utils.GetPrefabName, so every object sharing that
            // name gets the same result.
            if (s_targets.TryGetValue(name, out bool cached)) return cached;
            bool yes = false;
            try
            {
                MineRock mr = go.GetComponent<MineRock>();
                MineRock5 m5 = go.GetComponent<MineRock5>();
                // An object with both components is judged by its MineRock drops only.
                DropTable drops = mr != null ? s_mineDrops?.GetValue(mr) as DropTable
                                 : m5 != null ? s_mine5Drops?.GetValue(m5) as DropTable
                                 : null;
                if (drops != null && drops.m_drops != null)
                    foreach (DropTable.DropData drop in drops.m_drops)
                        if (drop.m_item != null && s_ores.Contains(drop.m_item.name)) { yes = true; break; }
            }
            catch (System.Exception e) { MagiaLog.Site("MiningBiomeDeposits.Matches", e); }
            // Do not persist an answer given before any ore is known.
            if (s_ores.Count > 0) s_targets[name] = yes;
            // An exception is logged and gives false, which is cached like a real answer.
            return yes;
        }
    }
}
