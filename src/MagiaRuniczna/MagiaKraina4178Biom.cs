using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna
{
    // 0.42.178: biom Krainy Jotunów w grze – włącznik i lista światów, biom 1024 i wysokość
    // Krainy w WorldGenerator (tylko w nowych światach), kolor mapy, pogoda z EnvMan.
    internal static class MagiaKraina4178Biom
    {
        private const string Section = "15 - Świat (synchronizowane z serwera)";
        private const Heightmap.Biome KrainaBiome = (Heightmap.Biome)1024;

        private static ConfigEntry<bool> s_on;
        private static ConfigEntry<string> s_worlds;

        internal static readonly Color32 MapColor = new Color32(118, 76, 148, 255);

        /// <summary>Biom działa w tym świecie (ustawienie i świat nowy albo z listy).</summary>
        internal static bool Active { get; private set; }
        internal static int Seed { get; private set; }

        internal static void Bind(ConfigFile cfg)
        {
            try
            {
                s_on = cfg.Bind(Section, "KrainaBiomV1", true, new ConfigDescription(
                    "0.42.178: Kraina Jotunów jako własny biom na skraju świata (tylko nowe światy i światy z listy KrainaBiomSwiatyV1).",
                    null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
                s_worlds = cfg.Bind(Section, "KrainaBiomSwiatyV1", "", new ConfigDescription(
                    "0.42.195: nazwy zapisanych światów (po przecinku), w których Kraina też ma być.",
                    null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            }
            catch (Exception e) { MagiaLog.Site("Kraina4178.Bind", e); }
        }

        internal static void Register() { }

        internal static void Apply(Harmony h)
        {
            if (h == null) return;
            try
            {
                var biome = AccessTools.Method(typeof(WorldGenerator), "GetBiome", new[] { typeof(float), typeof(float), typeof(float), typeof(bool) });
                if (biome != null) h.Patch(biome, postfix: new HarmonyMethod(typeof(MagiaKraina4178Biom), nameof(PostBiome)));
                var height = AccessTools.Method(typeof(WorldGenerator), "GetBiomeHeight");
                if (height != null) h.Patch(height, postfix: new HarmonyMethod(typeof(MagiaKraina4178Biom), nameof(PostHeight)));
                if (biome == null || height == null) MagiaLog.Once("kraina4178.patch", "[Kraina 4177] brak WorldGenerator.GetBiome/GetBiomeHeight – biom się nie pojawi", BepInEx.Logging.LogLevel.Error);
            }
            catch (Exception e) { MagiaLog.Site("Kraina4178.Apply", e); }
        }

        /// <summary>Sprawdza świat przy pierwszym użyciu generatora; zapisany świat spoza listy zostaje bez Krainy.</summary>
        private static void Check(WorldGenerator wg)
        {
            int seed = wg.GetSeed();
            if (seed == Seed && s_checked) return;
            s_checked = true; Seed = seed;
            bool on = s_on == null || s_on.Value;
            string name = "";
            bool fresh = true;
            try
            {
                World w = ZNet.instance != null ? ZNet.instance.GetWorld() : null;
                // Lista po uid świata; rozpoznanie zapisu sprzed 0.42.195 zostaje do dopisania (fresh).
                if (w != null) name = w.m_uid.ToString();
            }
            catch (Exception e) { MagiaLog.Site("Kraina4178.World", e); }
            bool listed = false;
            if (s_worlds != null && !string.IsNullOrEmpty(s_worlds.Value))
                foreach (string n in s_worlds.Value.Split(','))
                    if (n.Trim().Length > 0 && string.Equals(n.Trim(), name, StringComparison.OrdinalIgnoreCase)) listed = true;
            Active = on && (fresh || listed);
        }

        private static bool s_checked;

        private static void PostBiome(WorldGenerator __instance, float wx, float wy, ref Heightmap.Biome __result)
        {
            try
            {
                Check(__instance);
                if (!Active || __result == Heightmap.Biome.Ocean) return;
                if (MagiaKraina4178BiomRules.IsKraina(Seed, wx, wy)) __result = KrainaBiome;
            }
            catch (Exception e) { MagiaLog.Site("Kraina4178.Biome", e); }
        }

        private static void PostHeight(WorldGenerator __instance, float wx, float wy, ref float __result)
        {
            try
            {
                Check(__instance);
                if (!Active) return;
                double w = MagiaKraina4178BiomRules.Weight(Seed, wx, wy);
                if (w <= 0 || __result < 30f) return;
                double kh = MagiaKraina4191Rules.Soft(Seed, wx, wy, MagiaKraina4178BiomRules.Height(Seed, wx, wy));
                __result = (float)(__result * (1 - w) + kh * w);
            }
            catch (Exception e) { MagiaLog.Site("Kraina4178.Height", e); }
        }

        /// <summary>Pogoda gry po nazwie (np. Caves) z EnvMan.m_environments.</summary>
        internal static EnvSetup FindEnv(EnvMan em, string name)
        {
            if (em == null || string.IsNullOrEmpty(name) || em.m_environments == null) return null;
            foreach (EnvSetup e in em.m_environments)
                if (e != null && e.m_name == name) return e;
            return null;
        }
    }
}
