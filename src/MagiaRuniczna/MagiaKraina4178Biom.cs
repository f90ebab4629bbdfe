/*
 * Adds a custom biome to world generation through Harmony postfixes on WorldGenerator and decides,
 * once per world seed, whether that biome is on. Bind reads three admin-only settings. Apply finds
 * the biome and height methods by their signatures and patches them. Each patched call first runs
 * Decide, which sets Active and pushes the world flags into MagiaKraina4178BiomRules; the
 * postfixes then take positions and heights from that class. Register must run on every world load
 * so that Decide evaluates again, and until ZoneSystem.instance exists the postfixes leave results
 * unchanged.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna
{
    // 0.42.178: biom Krainy Jotunów w grze – włącznik i listy światów, biom 1024 i wysokość
    // Krainy w WorldGenerator (tylko w nowych światach), kolor mapy, pogoda z EnvMan.
    // Świat jest „nowy”, gdy przy pierwszym odczycie nie ma w nim wygenerowanych stref; dostaje
    // wtedy klucz świata, który rozpoznaje go przy następnych wczytaniach.
    internal static class MagiaKraina4178Biom
    {
        private const string Section = "15 - Świat (synchronizowane z serwera)";
        /// <summary>
        /// The value PostBiome writes into a GetBiome result when the position lies inside the
        /// band.
        /// </summary>
        private const Heightmap.Biome KrainaBiome = (Heightmap.Biome)1024;
        /// <summary>
        /// Global key stored in a world that was first seen with no generated zones, so that later
        /// loads still treat it as new.
        /// </summary>
        internal const string WorldKey = "mr_kraina4178_v210";

        private static ConfigEntry<bool> s_on;
        private static ConfigEntry<string> s_worlds, s_relief;

        internal static readonly Color32 MapColor = new Color32(118, 76, 148, 255);

        /// <summary>Biom działa w tym świecie (ustawienie i świat nowy albo z listy).</summary>
        internal static bool Active { get; private set; }
        /// <summary>
        /// Seed from the last Decide call; the postfixes pass it to every rule call.
        /// </summary>
        internal static int Seed { get; private set; }

        /// <summary>
        /// s_decided and s_decidedSeed let Decide skip work until the seed changes or Register
        /// clears the flag.
        /// </summary>
        private static bool s_decided;
        private static int s_decidedSeed;
        /// <summary>
        /// Accessor for ZoneSystem.m_generatedZones; it is looked up only once, and
        /// s_generatedTried stops a failed lookup from being retried.
        /// </summary>
        private static AccessTools.FieldRef<ZoneSystem, HashSet<Vector2s>> s_generated;
        private static bool s_generatedTried;

        internal static void Bind(ConfigFile cfg)
        {
            try
            {
                s_on = cfg.Bind(Section, "KrainaBiomV1", true, new ConfigDescription(
                    "0.42.178: Kraina Jotunów jako własny biom na wschodnim i zachodnim skraju świata. Tylko w nowych światach i w światach z listy KrainaBiomSwiatyV1; zapisanych ziem nie zmienia.",
                    null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
                s_worlds = cfg.Bind(Section, "KrainaBiomSwiatyV1", "", new ConfigDescription(
                    "0.42.195: nazwy zapisanych światów (po przecinku), w których Kraina też ma być (dawny, szerszy pas).",
                    null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
                s_relief = cfg.Bind(Section, "KrainaNizszeScianySwiatyV1", "", new ConfigDescription(
                    "0.42.200: zapisane światy z listy Krainy, w których ściany wąwozów mają być niższe (jak w nowych światach).",
                    null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            }
            catch (Exception e) { MagiaLog.Site("Kraina4178.Bind", e); }
            // Runs even when binding threw, so the null checks pass null lists to the helper
            // instead of failing.
            MagiaRunicznaPlugin.Log?.LogInfo("[Kraina 4177] " + MagiaKraina4201Rules.Lists(s_worlds != null ? s_worlds.Value : null, s_relief != null ? s_relief.Value : null));
        }

        internal static void Register()
        {
            // Nowe wczytanie świata = nowa decyzja.
            s_decided = false; Active = false;
        }

        internal static void Apply(Harmony h)
        {
            if (h == null) return;
            // Counts patched biome and height methods; both must be non-zero or an error is logged
            // once.
            int biomes = 0, heights = 0;
            try
            {
                var height = new List<MethodInfo>(); var biomeHeight = new List<MethodInfo>();
                foreach (MethodInfo m in AccessTools.GetDeclaredMethods(typeof(WorldGenerator)))
                {
                    // Only instance methods whose parameters start with (x, z), optionally after a
                    // biome, are considered, because XZ reads the arguments in that order.
                    if (m.IsStatic || !TwoFloats(m)) continue;
                    if (m.Name == "GetBiome" && m.ReturnType == typeof(Heightmap.Biome))
                    { h.Patch(m, postfix: new HarmonyMethod(typeof(MagiaKraina4178Biom), nameof(PostBiome))); biomes++; }
                    else if (m.Name == "GetBiomeHeight" && m.ReturnType == typeof(float)) biomeHeight.Add(m);
                    else if (m.Name == "GetHeight" && m.ReturnType == typeof(float)) height.Add(m);
                }
                // Wysokość biomu, gdy gra ją ma (GetHeight ją woła), inaczej GetHeight – nigdy obie naraz.
                foreach (MethodInfo m in biomeHeight.Count > 0 ? biomeHeight : height)
                { h.Patch(m, postfix: new HarmonyMethod(typeof(MagiaKraina4178Biom), nameof(PostHeight))); heights++; }
            }
            catch (Exception e) { MagiaLog.Site("Kraina4178.Apply", e); }
            // Also reached after an exception part-way through, so a partial patch is still
            // reported.
            if (biomes == 0 || heights == 0)
                MagiaLog.Once("kraina4178.patch", "[Kraina 4177] brak WorldGenerator.GetBiome/GetHeight (x, z) – biom Krainy się nie pojawi", LogLevel.Error);
        }

        // Współrzędne x, z świata jako pierwsze parametry (po ewentualnym biomie).
        private static bool TwoFloats(MethodInfo m)
        {
            var ps = m.GetParameters();
            // Skips a leading biome parameter; for example, (Biome, float, float) gives i = 1 and
            // checks parameters 1 and 2.
            int i = ps.Length > 0 && ps[0].ParameterType == typeof(Heightmap.Biome) ? 1 : 0;
            return ps.Length >= i + 2 && ps[i].ParameterType == typeof(float) && ps[i + 1].ParameterType == typeof(float);
        }

        private static bool XZ(object[] args, out float x, out float z)
        {
            x = z = 0f;
            if (args == null) return false;
            // Mirrors TwoFloats on the runtime arguments; any mismatch returns false and leaves x
            // and z at 0.
            int i = args.Length > 0 && args[0] is Heightmap.Biome ? 1 : 0;
            if (args.Length < i + 2 || !(args[i] is float fx) || !(args[i + 1] is float fz)) return false;
            x = fx; z = fz;
            return true;
        }

        /// <summary>
        /// Decides once per world (seed): the setting, then the world key of a world first seen
        /// without generated zones, then the list of saved worlds. Undecided while ZoneSystem is
        /// not there yet.
        /// </summary>
        private static void Decide(WorldGenerator wg)
        {
            int seed = wg.GetSeed();
            // Every patched call passes through here, so the cached check keeps the per-call cost
            // to one comparison.
            if (s_decided && s_decidedSeed == seed) return;
            Seed = seed;
            ZoneSystem zs = ZoneSystem.instance;
            // Returns before s_decided is set, so the decision is retried on a later call once
            // ZoneSystem is loaded.
            if (zs == null) { Active = false; return; }
            s_decided = true; s_decidedSeed = seed;
            // A missing setting counts as on.
            bool on = s_on == null || s_on.Value;
            bool marked = false, fresh = false;
            try
            {
                marked = zs.GetGlobalKey(WorldKey);
                if (!marked)
                {
                    if (!s_generatedTried)
                    {
                        s_generatedTried = true;
                        try { s_generated = AccessTools.FieldRefAccess<ZoneSystem, HashSet<Vector2s>>("m_generatedZones"); }
                        catch (Exception e) { MagiaLog.Site("Kraina4178.GeneratedZones", e); }
                    }
                    var set = s_generated != null ? s_generated(zs) : null;
                    // Only an empty set counts as fresh; a missing set or a failed accessor leaves
                    // the world treated as saved.
                    fresh = set != null && set.Count == 0;
                    // Only the server writes the key, and only when the biome is switched on, so a
                    // world first loaded with the setting off stays unmarked.
                    if (fresh && on && ZNet.instance != null && ZNet.instance.IsServer()) zs.SetGlobalKey(WorldKey);
                }
            }
            catch (Exception e) { MagiaLog.Site("Kraina4178.Decide", e); }
            string name = WorldName();
            bool listed = Listed(s_worlds, name), relief = Listed(s_relief, name);
            bool newWorld = marked || fresh;
            MagiaKraina4178BiomRules.WorldSmall206 = newWorld;
            MagiaKraina4178BiomRules.WorldSmaller210 = newWorld;
            // Lower walls also apply to saved worlds named in the relief list, while the two size
            // flags follow only whether the world is new.
            MagiaKraina4178BiomRules.WorldRelief200 = newWorld || relief;
            // Example: setting on, world unmarked and not empty, but listed gives Active true with
            // the wider saved-world band, because the size flags stay false.
            Active = on && (newWorld || listed);
            MagiaRunicznaPlugin.Log?.LogInfo("[Kraina 4177] biom Krainy: " + (Active ? "aktywny" : "nieaktywny") + " (świat " + (newWorld ? "nowy" : listed ? "z listy" : "zapisany wcześniej") + ", ziarno " + seed + ")");
        }

        private static string WorldName()
        {
            try
            {
                World w = ZNet.instance != null ? ZNet.instance.GetWorld() : null;
                // The list entries are compared against this m_uid text; an empty string never
                // matches.
                return w != null ? w.m_uid.ToString() : "";
            }
            catch (Exception e) { MagiaLog.Site("Kraina4178.World", e); return ""; }
        }

        private static bool Listed(ConfigEntry<string> list, string name)
        {
            // Empty list or empty name never matches; entries are trimmed and compared
            // case-insensitively.
            if (list == null || string.IsNullOrEmpty(list.Value) || string.IsNullOrEmpty(name)) return false;
            foreach (string n in list.Value.Split(','))
                if (string.Equals(n.Trim(), name, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        private static void PostBiome(WorldGenerator __instance, object[] __args, ref Heightmap.Biome __result)
        {
            try
            {
                Decide(__instance);
                // Ocean results are never replaced, so the sea inside the band stays sea.
                if (!Active || __result == Heightmap.Biome.Ocean) return;
                if (XZ(__args, out float x, out float z) && MagiaKraina4178BiomRules.IsKraina(Seed, x, z)) __result = KrainaBiome;
            }
            catch (Exception e) { MagiaLog.Site("Kraina4178.Biome", e); }
        }

        /// <summary>Wysokość Krainy wmieszana wagą granicy; morze (poniżej wody) zostaje.</summary>
        private static void PostHeight(WorldGenerator __instance, object[] __args, ref float __result)
        {
            try
            {
                Decide(__instance);
                // Results under 30 (the rules' water level) are left alone, so seabed is not
                // raised.
                if (!Active || __result < 30f || !XZ(__args, out float x, out float z)) return;
                double w = MagiaKraina4178BiomRules.Weight(Seed, x, z);
                // Zero weight at or outside the border leaves the game height untouched.
                if (!(w > 0)) return;
                double kh = MagiaKraina4191Rules.Soft(Seed, x, z, MagiaKraina4178BiomRules.Height(Seed, x, z));
                // Linear blend by weight; for example, a game height of 50, a rule height of 70
                // and w = 0.5 give 60.
                __result = (float)(__result * (1 - w) + kh * w);
            }
            catch (Exception e) { MagiaLog.Site("Kraina4178.Height", e); }
        }

        /// <summary>Pogoda gry po nazwie (np. Caves) z EnvMan.m_environments.</summary>
        internal static EnvSetup FindEnv(EnvMan em, string name)
        {
            // Linear search by exact m_name; returns the first match, or null when no entry
            // matches.
            if (em == null || string.IsNullOrEmpty(name) || em.m_environments == null) return null;
            foreach (EnvSetup e in em.m_environments)
                if (e != null && e.m_name == name) return e;
            return null;
        }
    }
}
