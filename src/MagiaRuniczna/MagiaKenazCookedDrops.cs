/*
 * Turns raw food drops into cooked items when a creature dies burned by Kenaz fire. A postfix on
 * CharacterDrop.GenerateDropList accepts three triggers. The first is an instance id marked
 * earlier by MarkBurnedByKenaz, which is consumed on use. The second is
 * MagiaEnchantKenaz.BurningByKiller. The third is the burning status while the body is near a live
 * fire zone. Qualifying entries in the drop list are swapped in place for cooked prefabs, keeping
 * their counts. The raw-to-cooked map is built once, lazily, from cooking station conversions, and
 * alias pairs looked up in ObjectDB fill any gaps. CookedFor and CookInfo read that same map.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using RuneOfKenaz;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// Mięso spalone ogniem Kenaza: gdy stwór zginął oznaczony przez Kenaza, podpalony przez zabójcę albo płonąc
    /// przy strefie ognia Kenaza, surowe dropy zamieniane są na gotowane (mapa z CookingStation, dopełniona aliasami).
    /// </summary>
    internal static class MagiaKenazCookedDrops
    {
        /// <summary>
        /// Unity instance IDs of marked characters. An entry is removed only when a drop list is
        /// generated for that character.
        /// </summary>
        private static readonly HashSet<int> s_kenazBurned = new HashSet<int>();
        /// <summary>
        /// Raw item name to cooked prefab, compared case-insensitively.
        /// </summary>
        private static Dictionary<string, GameObject> s_rawToCooked;
        /// <summary>
        /// Cook times come only from station conversions. Alias entries add no time, so CookInfo
        /// returns false for them.
        /// </summary>
        private static Dictionary<string, float> s_rawToTime;
        /// <summary>
        /// Set at the start of the first build, so the map is built only once, even if ZNetScene or
        /// ObjectDB was missing at that moment. Only CookInfo waits for both before that first
        /// build.
        /// </summary>
        private static bool s_mapTried;
        /// <summary>
        /// Pairs of raw prefab name and cooked item name. They are used only for raw names that no
        /// station conversion covers.
        /// </summary>
        private static readonly string[][] s_aliases = new[]
        {
            new[] { "RawMeat", "CookedMeat" },
            new[] { "NeckTail", "NeckTailGrilled" },
            new[] { "WolfMeat", "CookedWolfMeat" },
            new[] { "LoxMeat", "CookedLoxMeat" },
            new[] { "SerpentMeat", "CookedSerpentMeat" },
            new[] { "ChickenMeat", "CookedChickenMeat" },
            new[] { "HareMeat", "CookedHareMeat" },
            new[] { "AsksvinMeat", "CookedAsksvinMeat" },
            new[] { "BugMeat", "CookedBugMeat" },
            new[] { "FishRaw", "FishCooked" },
            new[] { "Fish1", "Fish1Cooked" },
            new[] { "Fish2", "Fish2Cooked" },
            new[] { "Fish3", "Fish3Cooked" },
            new[] { "Fish4_cave", "Fish4Cooked" },
            new[] { "Fish5", "Fish5Cooked" },
            new[] { "Fish6", "Fish6Cooked" },
            new[] { "Fish7", "Fish7Cooked" },
            new[] { "Fish8", "Fish8Cooked" },
            new[] { "Fish9", "Fish9Cooked" },
            new[] { "Fish10", "Fish10Cooked" },
            new[] { "Fish11", "Fish11Cooked" },
            new[] { "Fish12", "Fish12Cooked" },
        };

        public static void Apply(Harmony harmony)
        {
            try
            {
                MethodInfo gen = AccessTools.Method(typeof(CharacterDrop), nameof(CharacterDrop.GenerateDropList));
                if (gen == null)
                {
                    MagiaRunicznaPlugin.Log?.LogWarning("KenazCooked: brak CharacterDrop.GenerateDropList.");
                    return;
                }
                harmony.Patch(gen,
                    postfix: new HarmonyMethod(typeof(MagiaKenazCookedDrops), nameof(GenerateDropListPostfix)));
                MagiaRunicznaPlugin.Log?.LogInfo("KenazCooked: GenerateDropList → cooked meat when Kenaz-burned.");
            }
            catch (Exception e)
            {
                // Only the exception message is logged, and the plugin runs on without the patch.
                MagiaRunicznaPlugin.Log?.LogWarning("KenazCooked patch: " + e.Message);
            }
        }

        public static void MarkBurnedByKenaz(Character ch)
        {
            // Already dead characters are not marked.
            if (ch == null || ch.IsDead()) return;
            try { s_kenazBurned.Add(ch.GetInstanceID()); }
            catch (Exception e) { MagiaLog.Site("MagiaKenazCookedDrops.MarkBurnedByKenaz#1", e); }
        }

        /// <summary>Przedmiot wejścia → przedmiot gotowany (CookingStation.ItemConversion).
        /// Nie ma przedmiotu / nie ma mapowania → null.</summary>
        internal static GameObject CookedFor(string rawName)
        {
            if (string.IsNullOrEmpty(rawName)) return null;
            // The first call from any entry point builds the map.
            EnsureCookMap();
            if (s_rawToCooked == null) return null;
            if (!s_rawToCooked.TryGetValue(rawName, out var cooked)) return null;
            return cooked;
        }

        /// <summary>Przedmiot gotowany i czas gotowania z CookingStation. Brak mapowania albo czasu → false.
        /// Mapa nie jest budowana, dopóki scena i ObjectDB nie są gotowe.</summary>
        internal static bool CookInfo(string rawName, out GameObject cooked, out float cookTime)
        {
            cooked = null; cookTime = 0f;
            if (string.IsNullOrEmpty(rawName)) return false;
            // Before the first build, it returns false until both the scene and ObjectDB exist.
            // This keeps an early query from fixing an empty map for the rest of the session.
            if (!s_mapTried && (ZNetScene.instance == null || ObjectDB.instance == null))
                return false;
            EnsureCookMap();
            if (s_rawToCooked == null || s_rawToTime == null) return false;
            if (!s_rawToCooked.TryGetValue(rawName, out cooked) || cooked == null) return false;
            // A cooked item without a positive cook time still returns false, although cooked has
            // already been filled in.
            return s_rawToTime.TryGetValue(rawName, out cookTime) && cookTime > 0f;
        }

        public static bool WasBurnedByKenaz(Character ch)
        {
            if (ch == null) return false;
            try { return s_kenazBurned.Contains(ch.GetInstanceID()); }
            catch (Exception e) { MagiaLog.Site("MagiaKenazCookedDrops.L75", e); return false; }
        }

        /// <summary>
        /// __result holds (prefab, count) pairs produced by the original method and is edited in
        /// place.
        /// </summary>
        private static void GenerateDropListPostfix(
            CharacterDrop __instance,
            List<KeyValuePair<GameObject, int>> __result)
        {
            try
            {
                if (__instance == null || __result == null || __result.Count == 0) return;
                var ch = __instance.GetComponent<Character>();
                if (ch == null) return;
                int key;
                try { key = ch.GetInstanceID(); } catch (Exception e) { MagiaLog.Site("MagiaKenazCookedDrops.L87", e); return; }
                // Znacznik Kenaza albo podpalenie przez zabójcę.
                bool fromSpawn = s_kenazBurned.Remove(key) | MagiaEnchantKenaz.BurningByKiller(ch);
                if (!fromSpawn)
                {
                    // Płonie w pobliżu żywej strefy ognia Kenaza.
                    try
                    {
                        var se = ch.GetSEMan();
                        // Both conditions must hold: the body is burning and it is near a live
                        // fire zone.
                        if (se != null && se.HaveStatusEffect(SEMan.s_statusEffectBurning)
                            && MagiaKenazCookedDropsProximity.WasNearKenazFire(ch.transform.position))
                            fromSpawn = true;
                    }
                    catch (Exception e) { MagiaLog.Site("MagiaRuniczna/MagiaKenazCookedDrops.GenerateDropListPostfix#1", e); }
                }
                if (!fromSpawn) return;
                EnsureCookMap();
                if (s_rawToCooked == null || s_rawToCooked.Count == 0) return;
                for (int i = 0; i < __result.Count; i++)
                {
                    var entry = __result[i];
                    if (entry.Key == null) continue;
                    string rawName = entry.Key.name;
                    if (string.IsNullOrEmpty(rawName)) continue;
                    // Only a trailing "(Clone)" is stripped before the lookup.
                    if (rawName.EndsWith("(Clone)", StringComparison.Ordinal))
                        rawName = rawName.Substring(0, rawName.Length - "(Clone)".Length);
                    if (!s_rawToCooked.TryGetValue(rawName, out GameObject cooked) || cooked == null) continue;
                    // The count is kept: (RawMeat, 2) becomes (CookedMeat, 2).
                    __result[i] = new KeyValuePair<GameObject, int>(cooked, entry.Value);
                }
            }
            catch (Exception e)
            {
                MagiaLog.Once(MagiaRunicznaPlugin.Log, "kenaz.cook", "KenazCooked drop: " + e.Message, LogLevel.Warning);
            }
        }

        /// <summary>Raw→cooked z CookingStation.m_conversion, dopełnienie aliasami. Mapa budowana raz.</summary>
        private static void EnsureCookMap()
        {
            if (s_mapTried) return;
            s_mapTried = true;
            s_rawToCooked = new Dictionary<string, GameObject>(64, StringComparer.OrdinalIgnoreCase);
            s_rawToTime = new Dictionary<string, float>(64, StringComparer.OrdinalIgnoreCase);
            try
            {
                // Stations are scanned in this order, and the first conversion found for a raw
                // name wins.
                string[] stationNames = { "piece_cookingstation", "piece_cookingstation_iron", "piece_oven", "piece_cauldron" };
                var zns = ZNetScene.instance;
                if (zns != null)
                {
                    for (int si = 0; si < stationNames.Length; si++)
                    {
                        GameObject go = null;
                        try { go = zns.GetPrefab(stationNames[si]); }
                        catch (Exception e) { MagiaLog.Site("MagiaKenazCookedDrops.EnsureCookMap#1", e); }
                        if (go == null) continue;
                        CookingStation cs = go.GetComponent<CookingStation>();
                        if (cs == null || cs.m_conversion == null) continue;
                        for (int i = 0; i < cs.m_conversion.Count; i++)
                        {
                            var conv = cs.m_conversion[i];
                            // Incomplete conversions are skipped.
                            if (conv == null || conv.m_from == null || conv.m_to == null) continue;
                            string rawName = conv.m_from.name;
                            if (string.IsNullOrEmpty(rawName)) continue;
                            if (!s_rawToCooked.ContainsKey(rawName))
                            {
                                s_rawToCooked[rawName] = conv.m_to.gameObject;
                                s_rawToTime[rawName] = conv.m_cookTime;
                            }
                        }
                    }
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaKenazCookedDrops.EnsureCookMap#2", e); }
            try
            {
                ObjectDB odb = ObjectDB.instance;
                if (odb != null)
                {
                    for (int i = 0; i < s_aliases.Length; i++)
                    {
                        string rawName = s_aliases[i][0];
                        string cookedName = s_aliases[i][1];
                        // Aliases never override a station conversion.
                        if (s_rawToCooked.ContainsKey(rawName)) continue;
                        GameObject cookedGo = null;
                        try { cookedGo = odb.GetItemPrefab(cookedName); }
                        catch (Exception e) { MagiaLog.Site("MagiaKenazCookedDrops.EnsureCookMap#3", e); }
                        // An alias whose cooked item is not in ObjectDB is skipped.
                        if (cookedGo != null) s_rawToCooked[rawName] = cookedGo;
                    }
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaKenazCookedDrops.EnsureCookMap#4", e); }
            MagiaRunicznaPlugin.Log?.LogInfo("KenazCooked: map entries=" + s_rawToCooked.Count);
        }
    }

    internal static class MagiaKenazCookedDropsProximity
    {
        /// <summary>Pozycja ciała względem żywych stref ognia Kenaza (z zapasem 2.5 m poza promieniem).</summary>
        public static bool WasNearKenazFire(Vector3 pos)
        {
            try
            {
                var zones = RuneOfKenaz.FireZone.s_all;
                // With no zone list, nothing counts as near fire.
                if (zones == null) return false;
                for (int i = 0; i < zones.Count; i++)
                {
                    var sz = zones[i];
                    if (sz == null) continue;
                    if (sz.ContainsPoint(pos)) return true;
                    Vector3 c = sz.GroundCenter;
                    float pad = sz.Radius + 2.5f;
                    float dx = pos.x - c.x, dz = pos.z - c.z;
                    if (dx * dx + dz * dz <= pad * pad) return true;
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaKenazCookedDrops.WasNearKenazFire#1", e); }
            return false;
        }
    }
}
