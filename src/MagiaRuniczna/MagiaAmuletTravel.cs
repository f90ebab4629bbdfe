/*
 * Speeds up sailing, rowing and riding for players whose amulet rune carries a travel effect.
 * Write stores the wearer's effect flags as an int in the player's ZDO. Harmony hooks on ship and
 * character methods then find the steerer or rider by player id and read those flags back. They
 * scale sail force, rowing force or mount speed by 1.2, or skip saddle stamina use. Only players
 * in the current player list are matched; anyone else counts as having no flags.
 */
using System;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>Amulet podróży +20% – żaglowanie/wiosłowanie/jazda.</summary>
    internal static class MagiaAmuletTravel
    {
        // Bity podróży zapisywane w ZDO gracza, czytane przez sternika łodzi i wierzchowca.
        internal const string ZTravel = "mr_amulet_lodz";
        /// <summary>
        /// Each flag is a distinct power of two so flags can be OR-combined; for example, Sail20
        /// plus Ride20 gives 1|2|4 = 7.
        /// </summary>
        internal const int BitSail = 1;
        internal const int BitRow = 2;
        internal const int BitRide = 4;
        internal const float SailMul = 1.2f;
        internal const float RowMul = 1.2f;
        internal const float RideMul = 1.2f;

        /// <summary>
        /// Filled lazily on the first saddle hook call and reused after that; it reads Sadle's
        /// m_character field, the mount being ridden.
        /// </summary>
        private static AccessTools.FieldRef<Sadle, Character> s_mount;

        /// <summary>Bity podróży dla aktywnej runy amuletu; 0 gdy brak runy.</summary>
        internal static int Bits(int activeRune)
        {
            // A negative rune means no amulet; -1 is also the default for Write's second argument.
            if (activeRune < 0)
            {
                return 0;
            }
            MagiaAmuletPassive.Fx[] eff = MagiaAmuletPassive.AmuletFx(activeRune);
            int b = 0;
            // Array.IndexOf returns -1 when the effect is absent, so a Sail20 effect turns on both
            // the sail and row flags.
            if (Array.IndexOf(eff, MagiaAmuletPassive.Fx.Sail20) >= 0)
            {
                b |= BitSail | BitRow;
            }
            if (Array.IndexOf(eff, MagiaAmuletPassive.Fx.Ride20) >= 0)
            {
                b |= BitRide;
            }
            return b;
        }
        // Drugi argument: runa drugiego amuletu (-1 = brak); unia bitów, zapis tylko przy zmianie.
        internal static void Write(ZDO zdo, int activeRune, int activeRune2 = -1)
        {
            // Union of both amulets: a first amulet giving 3 and a second giving 4 store 7. The
            // ZDO is set only when the stored value differs, so an unchanged value is not written
            // again.
            int b = Bits(activeRune) | Bits(activeRune2);
            if (zdo != null && zdo.GetInt(ZTravel, 0) != b)
            {
                zdo.Set(ZTravel, b);
            }
        }

        internal static void Apply(Harmony h)
        {
            Patch(h, AccessTools.Method(typeof(Ship), "GetSailForce"), null, nameof(SailPost));
            Patch(h, AccessTools.Method(typeof(Ship), "CustomFixedUpdate"), nameof(RowPrefix), nameof(RowPost));
            Patch(h, AccessTools.Method(typeof(Character), "GetJogSpeedFactor"), null, nameof(RidePost));
            Patch(h, AccessTools.Method(typeof(Character), "GetRunSpeedFactor"), null, nameof(RidePost));
            Patch(h, AccessTools.Method(typeof(Sadle), "UseStamina"), nameof(SaddleStaminaPrefix), null);
        }

        private static void Patch(Harmony h, MethodInfo m, string pre, string post)
        {
            try
            {
                if (m == null)
                {
                    // The key uses the hook name, so each missing game method logs its own single
                    // warning.
                    MagiaLog.Once("amulet-travel-" + (pre ?? post), "Amulet: brak metody gry dla " + (pre ?? post) + " – ten dodatek podróży wyłączony", LogLevel.Warning);
                    return;
                }
                // A null HarmonyMethod leaves that side unpatched, so one helper handles
                // prefix-only, postfix-only and paired hooks.
                h.Patch(m, pre != null ? new HarmonyMethod(typeof(MagiaAmuletTravel), pre) : null, post != null ? new HarmonyMethod(typeof(MagiaAmuletTravel), post) : null);
            }
            catch (Exception e) { MagiaLog.Site("MagiaAmuletTravel.Patch " + (pre ?? post), e); }
        }

        // Bity podróży gracza o danym id (z jego ZDO); 0 gdy brak.
        internal static int PlayerBits(long id)
        {
            // An id of 0 returns 0 right away without scanning the players.
            if (id == 0L)
            {
                return 0;
            }
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p != null && p.GetPlayerID() == id)
                {
                    ZNetView n = MagiaAmuletWorn.NView(p);
                    // An invalid view or a missing ZDO gives 0, the same as no flags.
                    return n != null && n.IsValid() && n.GetZDO() != null ? n.GetZDO().GetInt(ZTravel, 0) : 0;
                }
            }
            return 0;
        }

        // Bity sternika łodzi (użytkownik sterów).
        internal static int SteererBits(Ship ship)
        {
            if (ship == null || ship.m_shipControlls == null)
            {
                return 0;
            }
            return PlayerBits(ship.m_shipControlls.GetUser());
        }

        // Bity jeźdźca (ZDOVars.s_user w ZDO wierzchowca; 0 gdy brak).
        internal static int RiderBits(Character mount)
        {
            ZNetView n = mount != null ? mount.GetComponent<ZNetView>() : null;
            if (n == null || !n.IsValid() || n.GetZDO() == null)
            {
                return 0;
            }
            // The user id comes from the mount's ZDO with a default of 0, which PlayerBits maps to
            // no flags.
            return PlayerBits(n.GetZDO().GetLong(ZDOVars.s_user, 0L));
        }

        // Ship.GetSailForce ×1.2 gdy sternik ma bit żagla.
        private static void SailPost(Ship __instance, ref Vector3 __result)
        {
            try
            {

                if ((SteererBits(__instance) & BitSail) != 0)
                {
                    // This multiplies the whole force vector, so the direction stays the same and
                    // only the magnitude grows by 1.2.
                    __result *= SailMul;
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaAmuletTravel.SailPost", e); }
        }

        // Ship.CustomFixedUpdate: wiosłowanie ×1.2 przez czasowe zwiększenie m_backwardForce.
        private static void RowPrefix(Ship __instance, out float __state)
        {
            // -1 tells RowPost that nothing was changed. It is set before the try block, so an
            // exception also leaves the force alone.
            __state = -1f;
            try
            {
                if ((SteererBits(__instance) & BitRow) == 0)
                {
                    return;
                }
                // The original value goes into __state and RowPost restores it, so the boost lasts
                // only for this update and never compounds; for example, 0.5 becomes 0.6 during
                // the call and then returns to 0.5.
                __state = __instance.m_backwardForce;
                __instance.m_backwardForce = __state * RowMul;
            }
            catch (Exception e) { MagiaLog.Site("MagiaAmuletTravel.RowPrefix", e); }
        }

        private static void RowPost(Ship __instance, float __state)
        {
            if (__state >= 0f)
            {
                __instance.m_backwardForce = __state;
            }
        }

        // Sadle.UseStamina pomijane, gdy jeździec ma bit jazdy (jazda bez zużycia wytrzymałości).
        private static bool SaddleStaminaPrefix(Sadle __instance)
        {
            try
            {
                if (s_mount == null)
                {
                    s_mount = AccessTools.FieldRefAccess<Sadle, Character>("m_character");
                }
                // Returning false skips the game's UseStamina, and returning true runs it.
                return (RiderBits(s_mount(__instance)) & BitRide) == 0;
            }
            catch (Exception e) { MagiaLog.Site("MagiaAmuletTravel.SaddleStaminaPrefix", e); }
            // After an exception the original stamina use runs as normal.
            return true;
        }

        // Prędkość wierzchowca (nie gracza) z jeźdźcem ×1.2 gdy jeździec ma bit jazdy.
        private static void RidePost(Character __instance, ref float __result)
        {
            try
            {
                // Players are excluded so only the mount's speed factor is scaled, and only while
                // it has a rider with the ride flag.
                if (!(__instance is Player) && __instance.HaveRider() && (RiderBits(__instance) & BitRide) != 0)
                {
                    __result *= RideMul;
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaAmuletTravel.RidePost", e); }
        }
    }
}
