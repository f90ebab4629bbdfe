/*
 * Adds comfort from nearby rune lights on top of the game's own comfort. Every 0.5 s, Tick finds
 * the strongest active, non-dispelling light whose cylinder contains the player, then adds or
 * refreshes SE_RuneComfort with that light's level and a linger TTL. The effect therefore outlasts
 * leaving the light by that TTL. The Player.UpdateBaseValue postfix reads the effect and adds
 * BonusFor(level) to m_comfortLevel. Register must run first, so the effect can be found by its
 * name hash.
 */
using HarmonyLib;
using MagiaRuniczna;
using System;
using System.Reflection;
using UnityEngine;

namespace RuneOfLight
{
    // SE_RuneComfort - status z polem m_lightLevel. Tooltip pokazuje wielkość
    // premii komfortu i czas jej utrzymywania.
    public class SE_RuneComfort : StatusEffect
    {
        /// <summary>
        /// The level of the light that granted the effect, kept at 3 or 4 by Tick; BonusFor turns
        /// it into the bonus.
        /// </summary>
        public int m_lightLevel;

        public override string GetTooltipString()
        {
            // The bonus is read from current config values, so the tooltip follows config changes.
            int c = ComfortBuff.BonusFor(m_lightLevel);
            return Localization.instance.Localize(m_tooltip)
                + string.Format("\nKomfort: <color=orange>+{0}</color> (światło Sowilo).", c)
                + string.Format("\nUtrzymuje się {0:0} s po wyjściu z kręgu światła.", m_ttl);
        }
    }

    // Komfort liczony przez istniejący mechanizm gry: postfix Player.UpdateBaseValue
    // dodaje premię do standardowego komfortu.
    internal static class ComfortBuff
    {
        public const string SEName = "SE_RuneOfLightComfort";
        /// <summary>
        /// SEMan lookups use this hash, derived from the same name Register gives the effect.
        /// </summary>
        private static readonly int s_hash = SEName.GetStableHashCode();

        /// <summary>
        /// The Time.time at which the next scan may run. It is static, so it is shared by every
        /// Player passed to Tick.
        /// </summary>
        private static float s_nextCheck;
        private static AccessTools.FieldRef<Player, float> s_timer;
        private static AccessTools.FieldRef<Player, int> s_comfort;

        /// <summary>
        /// Level 4 or higher uses ComfortL4, and level 3 uses ComfortL3, with negative config
        /// values treated as 0. Lower levels give 0.
        /// </summary>
        internal static int BonusFor(int level)
        {
            if (level >= 4) return Mathf.Max(0, RuneOfLightPlugin.ComfortL4.Value);
            if (level == 3) return Mathf.Max(0, RuneOfLightPlugin.ComfortL3.Value);
            return 0;
        }

        public static void Register(Sprite icon)
        {
            SE_RuneComfort se = ScriptableObject.CreateInstance<SE_RuneComfort>();
            se.name = SEName;
            se.m_name = "$se_runeoflight_comfort";
            se.m_tooltip = "$se_runeoflight_comfort_tooltip";
            se.m_icon = icon;
            // A TTL of at least 1 s; Tick rewrites it on every refresh, so config changes take
            // effect.
            se.m_ttl = Mathf.Max(1f, RuneOfLightPlugin.ComfortLinger.Value);
            se.m_lightLevel = 3;
            se.m_hidden = false;
            Jotunn.Managers.ItemManager.Instance.AddStatusEffect(new Jotunn.Entities.CustomStatusEffect(se, false));
        }

        public static void TryApply(Harmony harmony)
        {
            try
            {
                MethodInfo m = AccessTools.Method(typeof(Player), "UpdateBaseValue");
                // If these field lookups fail, the postfix sees null and does nothing.
                s_timer = AccessTools.FieldRefAccess<Player, float>("m_baseValueUpdateTimer");
                s_comfort = AccessTools.FieldRefAccess<Player, int>("m_comfortLevel");
                if (m == null)
                {
                    RuneOfLightPlugin.Log.LogWarning("Nie znaleziono Player.UpdateBaseValue – premia komfortu nie działa.");
                    return;
                }
                harmony.Patch(m, postfix: new HarmonyMethod(typeof(ComfortBuff), nameof(UpdateBaseValuePostfix)));
            }
            catch (Exception e)
            {
                RuneOfLightPlugin.Log.LogWarning("Patch komfortu pominięty: " + e.Message);
            }
        }

        private static void UpdateBaseValuePostfix(Player __instance)
        {
            try
            {
                if (__instance == null || __instance != Player.m_localPlayer) return;
                if (s_timer == null || s_comfort == null) return;
                // Tylko w cyklu, w którym gra właśnie przeliczyła komfort (wyzerowany licznik).
                if (s_timer(__instance) != 0f) return;
                int b = CurrentBonus(__instance);
                // Only a positive bonus is added. For example, comfort 5 with a level-4 light and
                // ComfortL4 = 2 gives 7.
                if (b > 0) s_comfort(__instance) += b;
            }
            catch (Exception e) { MagiaLog.Site("RuneOfLight/ComfortBuff.UpdateBaseValuePostfix#1", e); }
        }

        private static int CurrentBonus(Player p)
        {
            // With the feature disabled the bonus is 0, even if the effect is still present.
            if (!RuneOfLightPlugin.ComfortEnabled.Value) return 0;
            SE_RuneComfort se = p.GetSEMan()?.GetStatusEffect(s_hash) as SE_RuneComfort;
            return se != null ? BonusFor(se.m_lightLevel) : 0;
        }

        // Co 0,5 s: najsilniejsze aktywne światło, w którego kręgu stoi gracz,
        // odświeża status komfortu.
        public static void Tick(Player p)
        {
            if (p == null || Time.time < s_nextCheck) return;
            s_nextCheck = Time.time + 0.5f;

            SEMan se = p.GetSEMan();
            if (se == null) return;

            // When disabled or dead, the effect is removed at once instead of expiring.
            if (!RuneOfLightPlugin.ComfortEnabled.Value || p.IsDead())
            {
                if (se.HaveStatusEffect(s_hash)) se.RemoveStatusEffect(s_hash, true);
                return;
            }

            int bestLvl = 0;
            int bestBonus = 0;
            Vector3 pos = p.transform.position;
            foreach (RuneLight r in RuneLight.s_all)
            {
                if (r == null || !r.IsActive || r.IsDispelling) continue;
                int b = BonusFor(r.Level);
                // Lights whose bonus is no better than the best so far are skipped before the
                // distance test; on a tie the first found wins.
                if (b <= bestBonus) continue;
                Vector3 c = r.Center;
                float dx = pos.x - c.x, dz = pos.z - c.z;
                // A horizontal circle test in XZ: with radius 10, a player 6 east and 8 north is
                // at 100 and counts as inside.
                if (dx * dx + dz * dz > r.Radius * r.Radius) continue;
                // Vertical tolerance is the radius plus 3, so radius 10 allows 13 units above or
                // below.
                if (Mathf.Abs(pos.y - c.y) > r.Radius + 3f) continue;
                bestLvl = r.Level;
                bestBonus = b;
            }

            // When no light qualifies, the effect is left to run out its TTL; this is what makes
            // it linger.
            if (bestBonus <= 0) return;

            var status = se.GetStatusEffect(s_hash) as SE_RuneComfort;
            if (status == null)
            {
                // After adding by hash, the effect is fetched again to get its instance; if it
                // still is not there, nothing is set.
                se.AddStatusEffect(s_hash, true);
                status = se.GetStatusEffect(s_hash) as SE_RuneComfort;
                if (status == null) return;
            }
            status.m_ttl = Mathf.Max(1f, RuneOfLightPlugin.ComfortLinger.Value);
            status.m_lightLevel = Mathf.Clamp(bestLvl, 3, 4);
            // ResetTime restarts the TTL, so the effect keeps lasting while the player stays in
            // range.
            status.ResetTime();
        }
    }
}
