/*
 * Applies Odyn progression to the local player. The state string lives in the player's customData,
 * is parsed on every read through Mine, and is written back after each change; all the arithmetic
 * comes from MagiaOdynRozwojRules. EarnPoint and Spend change the state. A Harmony postfix on
 * Player.GetTotalFoodValue adds the health and stamina bonuses, and FlowBonus exposes the flow
 * bonus. Exceptions are logged and swallowed, and the caller gets nothing, false or zero.
 */
using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;

namespace MagiaRuniczna
{
    // Rozwój Odyna. Stan w customData gracza jako "Free,Hp,Sta,Flow".
    // Czysta reguła -> MagicOdynRozwojRules.cs.
    internal static class MagiaOdynRozwoj
    {
        private static bool s_patched;
        /// <summary>
        /// With no player or customData the state is all zero. A missing key gives Parse a null
        /// string, which also reads as zero.
        /// </summary>
        internal static MagiaOdynRozwojRules.State Mine
        {
            get
            {
                Player p = Player.m_localPlayer;
                if (p == null || p.m_customData == null) return default(MagiaOdynRozwojRules.State);
                string raw;
                p.m_customData.TryGetValue(MagiaOdynRozwojRules.Key, out raw);
                return MagiaOdynRozwojRules.Parse(raw);
            }
        }
        private static void Save(Player p, MagiaOdynRozwojRules.State s)
        {
            if (p != null && p.m_customData != null)
                p.m_customData[MagiaOdynRozwojRules.Key] = MagiaOdynRozwojRules.Write(s);
        }

        /// <summary>Za ukończone zadanie Odyna daje punkt do przydziału
        /// (tylko lokalnemu graczowi).</summary>
        internal static void EarnPoint(Player p)
        {
            try
            {
                if (p == null || p != Player.m_localPlayer) return;
                var s = Mine;
                var next = MagiaOdynRozwojRules.Earn(s);
                // An unchanged free count means Earn hit its cap, so nothing is saved and no
                // notice is shown.
                if (next.Free == s.Free) return;
                Save(p, next);
                MagiaOdyn.Notice("Sieć Odyna: punkt rozwoju – przydziel go w panelu Sieci Odyna (zdrowie, kondycja albo przepływ).", 8f);
            }
            catch (Exception e) { MagiaLog.Site("MagiaOdynRozwoj.Earn", e); }
        }
        /// <summary>Przydzielenie punktu do zdrowia, kondycji albo strumienia.</summary>
        internal static bool Spend(int stat)
        {
            try
            {
                Player p = Player.m_localPlayer;
                if (p == null) return false;
                var s = Mine;
                if (!MagiaOdynRozwojRules.CanSpend(s, stat)) return false;
                Save(p, MagiaOdynRozwojRules.Spend(s, stat));
                // The summary is read back from customData after the save, so it shows what was
                // stored.
                MagiaRunicznaPlugin.Log?.LogInfo("[Odyn-rozwoj] " + MagiaOdynRozwojRules.Line(Mine));
                return true;
            }
            catch (Exception e) { MagiaLog.Site("MagiaOdynRozwoj.Spend", e); return false; }
        }
        /// <summary>Bonus strumienia w Y na sekundę.</summary>
        internal static float FlowBonus
        {
            get { try { return MagiaOdynRozwojRules.BonusFlow(Mine); } catch (Exception e) { MagiaLog.Site("MagiaOdynRozwoj.Flow", e); return 0f; } }
        }

        internal static void Init(Harmony h)
        {
            // s_patched is set only after a patch succeeds, so a later call retries when the
            // method was not found.
            if (s_patched || h == null) return;
            try
            {
                MethodInfo m = AccessTools.Method(typeof(Player), "GetTotalFoodValue");
                if (m != null)
                {
                    h.Patch(m, postfix: new HarmonyMethod(typeof(MagiaOdynRozwoj), nameof(FoodPost)));
                    s_patched = true;
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaOdynRozwoj.Init", e); }
        }

        /// <summary>
        /// Harmony binds __instance to the player, and hp and stamina by name to the patched
        /// method's parameters. Changing them through ref changes what the caller receives.
        /// </summary>
        private static void FoodPost(Player __instance, ref float hp, ref float stamina)
        {
            try
            {
                if (__instance == null || __instance != Player.m_localPlayer) return;
                var s = Mine;
                // Only the local player gains: HpPts 3 adds 15 health, and StaPts 10 adds 50
                // stamina.
                hp = hp + MagiaOdynRozwojRules.BonusHp(s);
                stamina = stamina + MagiaOdynRozwojRules.BonusSta(s);
            }
            catch (Exception e) { MagiaLog.Site("MagiaOdynRozwoj.FoodPost", e); }
        }
    }
}
