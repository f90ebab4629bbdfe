/*
 * Holds the belt's fixed limits and its essence cost rules: a server-configurable multiplier that
 * scales only per-minute costs, clamping helpers, and a self test. Bind must be called once with
 * the config file; until then the multiplier falls back to its default of 0.25.
 */
using System;
using BepInEx.Configuration;
using UnityEngine;

namespace MagiaRuniczna
{
    internal static class MagiaBeltRules
    {
        internal const int SlotCount = 7;
        internal const bool AltDigitsToggleBelt = false;
        internal const int MaxSameEffect = 4;
        internal const int MaxUniqueEffect = 1;
        internal const string UniqueDupMsg = "Wyjątkowy efekt tylko 1× na Pasie.";
        internal const float EssenceCapDefault = 20f;
        internal const float EssenceStart = 20f;
        internal const string CustomKey = "MR_Pas629";
        internal const string ScriptPrefix = "MR_PasZwój_";
        internal const string TabName = "Pas";
        internal const bool LegacyEnchantGameplay = false;
        internal const bool PanelOnlyNoItem = false;
        internal const float CrystalToBeltEssence = 1f;
        internal const float PerMinCostMulDefault = 0.25f;
        internal const string PerMinCostMulKey = "PasEsencjaPerMinMulV1";

        /// <summary>
        /// Null until Bind runs; both the getter and SelfTest branch on that.
        /// </summary>
        private static ConfigEntry<float> s_perMinMul;

        /// <summary>
        /// Binds only once: a null config or a second call is ignored. The entry is marked
        /// admin-only.
        /// </summary>
        internal static void Bind(ConfigFile cfg)
        {
            if (cfg == null || s_perMinMul != null)
            {
                return;
            }
            s_perMinMul = cfg.Bind(TabName, PerMinCostMulKey, PerMinCostMulDefault, new ConfigDescription(
                "0.40.787: Mnożnik zużycia Esencji Pasa dla efektów /min (0,25 = 4× wolniej). Synchronizowane z serwera.",
                null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }

        /// <summary>
        /// Returns the configured multiplier kept in range. NaN or infinity gives the default 0.25,
        /// values below 0.01 become 0.01 and values above 2 become 2, so a setting of 5 reads as 2.
        /// </summary>
        internal static float PerMinCostMul
        {
            get
            {
                float mul = s_perMinMul != null ? s_perMinMul.Value : PerMinCostMulDefault;
                if (float.IsNaN(mul) || float.IsInfinity(mul))
                {
                    return PerMinCostMulDefault;
                }
                if (mul < 0.01f)
                {
                    return 0.01f;
                }
                if (mul > 2f)
                {
                    return 2f;
                }
                return mul;
            }
        }

        /// <summary>
        /// Non-positive or non-finite costs become 0; any other cost is multiplied, e.g. 0.12 ×
        /// 0.25 = 0.03.
        /// </summary>
        internal static float ScalePerMin(float catalogCost)
        {
            if (float.IsNaN(catalogCost) || float.IsInfinity(catalogCost) || catalogCost <= 0f)
            {
                return 0f;
            }
            return catalogCost * PerMinCostMul;
        }

        /// <summary>
        /// Only per-minute effects are scaled; per-proc costs pass through unchanged, and a null
        /// effect costs 0.
        /// </summary>
        internal static float EffectiveCost(MagiaBeltEffectDef e)
        {
            if (e == null)
            {
                return 0f;
            }
            if (e.CostKind == MagiaBeltCostKind.PerMin)
            {
                return ScalePerMin(e.Cost);
            }
            return e.Cost;
        }

        internal static bool ValidSlot(int i)
        {
            return i >= 0 && i < SlotCount;
        }

        /// <summary>
        /// The cap is floored at 0.01 so a zero or negative cap still gives a valid range. With cap
        /// 0, a value of 5 clamps to 0.01.
        /// </summary>
        internal static float ClampEssence(float v, float cap)
        {
            return Mathf.Clamp(v, 0f, Mathf.Max(0.01f, cap));
        }

        /// <summary>
        /// Returns false with a short tag naming the first failing check, or true with ok. The
        /// fixed scale checks run only while the config is unbound, since a bound value may differ
        /// from 0.25.
        /// </summary>
        internal static bool SelfTest(out string detail)
        {
            detail = "";
            if (Math.Abs(PerMinCostMulDefault - 0.25f) > 1e-06f)
            {
                detail = "default mul";
                return false;
            }
            if (s_perMinMul == null)
            {
                if (Math.Abs(ScalePerMin(0.032f) - 0.008f) > 1e-05f)
                {
                    detail = "scale 0.032→0.008";
                    return false;
                }
                if (Math.Abs(ScalePerMin(0.12f) - 0.03f) > 1e-05f)
                {
                    detail = "scale 0.12→0.03";
                    return false;
                }
            }
            MagiaBeltEffectDef perMin = new MagiaBeltEffectDef { Cost = 0.04f, CostKind = MagiaBeltCostKind.PerMin };
            MagiaBeltEffectDef perProc = new MagiaBeltEffectDef { Cost = 3f, CostKind = MagiaBeltCostKind.PerProc };
            float expected = 0.04f * (s_perMinMul != null ? PerMinCostMul : PerMinCostMulDefault);
            if (Math.Abs(EffectiveCost(perMin) - expected) > 1e-05f)
            {
                detail = "eff PerMin";
                return false;
            }
            if (Math.Abs(EffectiveCost(perProc) - 3f) > 1e-05f)
            {
                detail = "eff PerProc unchanged";
                return false;
            }
            if (EffectiveCost(null) != 0f)
            {
                detail = "null";
                return false;
            }
            // Catalog checks: Light_1 must be per-minute and Light_3 per-proc, and each must be
            // priced by the matching rule.
            MagiaBeltCatalog.Ensure();
            MagiaBeltEffectDef light1 = MagiaBeltCatalog.Get("Light_1");
            MagiaBeltEffectDef light3 = MagiaBeltCatalog.Get("Light_3");
            if (light1 == null || light1.CostKind != MagiaBeltCostKind.PerMin)
            {
                detail = "Light_1";
                return false;
            }
            if (light3 == null || light3.CostKind != MagiaBeltCostKind.PerProc)
            {
                detail = "Light_3";
                return false;
            }
            if (Math.Abs(EffectiveCost(light1) - ScalePerMin(light1.Cost)) > 1e-05f)
            {
                detail = "Light_1 eff";
                return false;
            }
            if (Math.Abs(EffectiveCost(light3) - light3.Cost) > 1e-05f)
            {
                detail = "Light_3 proc";
                return false;
            }
            MagiaBeltEffectDef light4 = MagiaBeltCatalog.Get("Light_4");
            if (light4 == null)
            {
                detail = "Light_4";
                return false;
            }
            // The Light_4 to Light_1 cost ratio must survive scaling. That holds when Light_4 has
            // the same cost kind as Light_1, or when the multiplier is 1.
            float catalogRatio = light4.Cost / light1.Cost;
            float effectiveRatio = EffectiveCost(light4) / EffectiveCost(light1);
            if (Math.Abs(catalogRatio - effectiveRatio) > 0.0001f)
            {
                detail = "proportions";
                return false;
            }
            detail = "ok";
            return true;
        }
    }
}
