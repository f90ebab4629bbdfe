/*
 * Environment checks used when starting forms: fighting nearby, water below and harsh raven
 * conditions. OverWater and HarshWeather catch any exception, log it and answer false.
 */
using System;
using UnityEngine;

namespace RuneOfAnsuz
{
    internal static class AnsuzGates
    {
        /// <summary>
        /// Bramka rozpoczęcia formy (i krukiem, i w formie zwierzęcej): czy gracz walczy w pobliżu.
        /// </summary>
        public static bool IsInCombat(Player p)
        {
            // The search range never goes below 5 m, even if the configured value is smaller.
            return MagiaRuniczna.MagiaCasterKit.InCombat(p, Mathf.Max(5f, RuneOfAnsuzPlugin.CombatBlockRange.Value));
        }

        /// <summary>Czy gracz jest w wodzie lub stoi nad wodą.</summary>
        public static bool OverWater(Player p)
        {
            try
            {
                Vector3 gp = p.transform.position;
                // Being in liquid or swimming always counts. Otherwise, only with expanded forms
                // on, ground more than 0.5 below water level counts. For example, with water level
                // 30, ground at 29.4 gives true and ground at 29.6 gives false.
                if (p.InLiquid() || p.IsSwimming()) return true;
                ZoneSystem zs = ZoneSystem.instance;
                return AnsuzFormsConfig.On && zs != null && zs.GetGroundHeight(gp) < zs.m_waterLevel - 0.5f;
            }
            catch (Exception e) { MagiaRuniczna.MagiaLog.Site("AnsuzFlight.L1433", e);
                return false;
            }
        }

        public static bool HarshWeather(Player p)
        {
            try
            {
                EnvMan env = EnvMan.instance;
                if (env == null) return false;
                Heightmap hm = Heightmap.FindHeightmap(p.transform.position);
                if (hm != null)
                {
                    var b = hm.GetBiome(p.transform.position, 0.02f, false);
                    // Mountain, Ashlands and DeepNorth count as harsh whatever the weather is.
                    if (b == Heightmap.Biome.Mountain || b == Heightmap.Biome.AshLands || b == Heightmap.Biome.DeepNorth) return true;
                }
                string envName = env.GetCurrentEnvironment()?.m_name ?? "";
                // Environment names containing Storm or Thunder in any case count as harsh, as do
                // names that SnowWeather accepts.
                if (envName.IndexOf("Storm", StringComparison.OrdinalIgnoreCase) >= 0) return true;
                if (envName.IndexOf("Thunder", StringComparison.OrdinalIgnoreCase) >= 0 || MagiaRuniczna.MagiaBiomeRules.SnowWeather(envName)) return true;
            }
            catch (Exception e) { MagiaRuniczna.MagiaLog.Site("AnsuzFlight.HarshWeather#1", e);
            }
            return false;
        }
    }
}
