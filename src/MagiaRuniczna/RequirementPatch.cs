/*
 * Replaces the amounts returned by Piece.Requirement.GetAmount with per-quality values registered
 * for individual requirement instances. Register stores an array per requirement in a
 * ConditionalWeakTable, so entries are keyed by object identity and do not keep requirements
 * alive. TryApply patches once, and Postfix looks up the instance and overwrites the result.
 * Unregistered requirements, or a failed patch, keep the original amounts.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using HarmonyLib;

namespace MagiaRuniczna
{
    // Unikalny koszt per poziom ulepszenia: postfix na Piece.Requirement.GetAmount zwraca
    // wartość zarejestrowaną dla danego wymogu (cache w ConditionalWeakTable).
    // Bez patcha koszty wracają do wzoru vanilla.
    internal static class RequirementPatch
    {
        /// <summary>
        /// Set only after Patch succeeds; it also stops a second call from patching twice.
        /// </summary>
        internal static bool Active;
        static readonly ConditionalWeakTable<Piece.Requirement, int[]> s_amounts =
            new ConditionalWeakTable<Piece.Requirement, int[]>();
        static ManualLogSource s_log;

        // Rejestruje (lub nadpisuje) koszty per jakość dla danego wymogu.
        public static void Register(Piece.Requirement req, int[] amountsByQuality)
        {
            // ConditionalWeakTable.Add throws on an existing key, so the old entry is removed
            // first and registering again overwrites it.
            s_amounts.Remove(req);
            s_amounts.Add(req, amountsByQuality);
        }

        // Fails soft: brak patcha to koszty wzoru vanilla, nie błąd pluginu.
        public static void TryApply(Harmony harmony)
        {
            if (Active) return;
            try
            {
                MethodInfo m = AccessTools.Method(typeof(Piece.Requirement), "GetAmount",
                    new Type[] { typeof(int) });
                if (m == null)
                {
                    Warn("Nie znaleziono Piece.Requirement.GetAmount – koszty ulepszeń wg wzoru vanilla.");
                    return;
                }
                var postfix = new HarmonyMethod(typeof(RequirementPatch), nameof(Postfix));
                harmony.Patch(m, postfix: postfix);
                Active = true;
            }
            catch (Exception e)
            {
                Warn("Patch kosztów pominięty (koszty wg wzoru vanilla): " + e.Message);
            }
        }

        static void Warn(string msg)
        {
            try
            {
                // The log source is created on the first warning.
                if (s_log == null) s_log = Logger.CreateLogSource("Magia Runiczna");
                s_log.LogWarning(msg);
            }
            catch (Exception ex)
            {
                MagiaLog.Site("RequirementPatch.Warn#1", ex);
            }
        }

        static void Postfix(Piece.Requirement __instance, int qualityLevel, ref int __result)
        {
            if (__instance == null) return;
            int[] v;
            if (!s_amounts.TryGetValue(__instance, out v)) return;
            // The array is indexed by quality level: levels below 1 are raised to 1, and levels
            // past the end drop to the last slot. For a 5-element array, quality 0 reads v[1] and
            // quality 7 reads v[4].
            int q = qualityLevel < 1 ? 1 : (qualityLevel >= v.Length ? v.Length - 1 : qualityLevel);
            __result = v[q];
        }
    }
}
