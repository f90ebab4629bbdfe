/*
 * Adds a carry-weight bonus to the player's maximum based on the sum of all skill levels. Apply
 * binds three admin-only settings and patches GetMaxCarryWeight with a postfix. The postfix adds
 * Bonus to the game's result, and SumLevels caches the level sum for one player for one second.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// Udźwig z umiejętności (zamiennik SkilledCarryWeight): maksymalny udźwig gracza rośnie z sumą
    /// poziomów jego umiejętności, np. 0,1 kg za poziom, najwyżej 100 kg. Postfiks na
    /// Player.GetMaxCarryWeight, suma liczona najwyżej raz na sekundę.
    /// </summary>
    internal static class MagiaSkilledCarry
    {
        internal static ConfigEntry<bool> Cfg;
        internal static ConfigEntry<float> PerLevel, Max;
        private static Player s_for;
        private static float s_sum, s_at = -10f;

        /// <summary>
        /// When no setting has been bound, the feature counts as on.
        /// </summary>
        internal static bool On { get { return Cfg == null || Cfg.Value; } }

        /// <summary>Pure rule: the bonus in kg, never negative, never above cap.</summary>
        internal static float Bonus(float sumLevels, float perLevel, float cap)
        {
            // Zero, negative or NaN inputs give 0; the negated comparisons also catch a NaN
            // perLevel or cap.
            if (float.IsNaN(sumLevels) || sumLevels <= 0f || !(perLevel > 0f) || !(cap > 0f)) return 0f;
            // For example, 500 summed levels at 0.1 kg give 50 kg, while 1500 levels would give
            // 150 kg and are capped to 100 kg.
            return Mathf.Min(cap, sumLevels * perLevel);
        }

        internal static void Apply(Harmony h)
        {
            if (h == null) return;
            ConfigFile cfg = MagiaRunicznaPlugin.Instance != null ? MagiaRunicznaPlugin.Instance.Config : null;
            if (cfg != null)
            {
                var admin = new ConfigurationManagerAttributes { IsAdminOnly = true };
                Cfg = cfg.Bind("Umiejetnosci", "UdzwigZUmiejetnosciV1", true, new ConfigDescription(
                    "0.42: udźwig rośnie z sumą poziomów umiejętności (zamiennik SkilledCarryWeight).", null, admin));
                PerLevel = cfg.Bind("Umiejetnosci", "UdzwigNaPoziomV1", 0.1f, new ConfigDescription(
                    "Kilogramy udźwigu za każdy poziom umiejętności (suma wszystkich).", new AcceptableValueRange<float>(0f, 2f), admin));
                Max = cfg.Bind("Umiejetnosci", "UdzwigMaxV1", 100f, new ConfigDescription(
                    "Największy dodatek udźwigu z umiejętności (kg).", new AcceptableValueRange<float>(0f, 1000f), admin));
            }
            var m = AccessTools.Method(typeof(Player), "GetMaxCarryWeight");
            // Without the method the patch is skipped after a single warning, and carry weight is
            // left as the game computes it.
            if (m == null) { MagiaLog.Once("skilledcarry", "Udźwig z umiejętności: brak Player.GetMaxCarryWeight", BepInEx.Logging.LogLevel.Warning); return; }
            h.Patch(m, postfix: new HarmonyMethod(typeof(MagiaSkilledCarry), nameof(CarryPost)));
        }

        private static void CarryPost(Player __instance, ref float __result)
        {
            try
            {
                if (!On || __instance == null) return;
                // The fallbacks 0.1 and 100 equal the bound defaults; they apply when Apply ran
                // without a config file.
                __result += Bonus(SumLevels(__instance), PerLevel != null ? PerLevel.Value : 0.1f, Max != null ? Max.Value : 100f);
            }
            catch (Exception e) { MagiaLog.Site("MagiaSkilledCarry.Carry", e); }
        }

        private static float SumLevels(Player p)
        {
            // The cache holds a single player, so a query for another player recomputes the sum
            // and replaces the cached one.
            if (p == s_for && Time.time - s_at < 1f) return s_sum;
            float sum = 0f;
            var skills = p.GetSkills();
            if (skills != null)
                foreach (var s in skills.GetSkillList())
                    if (s != null) sum += Mathf.Max(0f, s.m_level);
            s_for = p; s_sum = sum; s_at = Time.time;
            return sum;
        }
    }
}
