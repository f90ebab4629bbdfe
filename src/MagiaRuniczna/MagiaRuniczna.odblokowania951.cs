/*
 * Builds the texts shown when several build pieces unlock at once, with a summary from two pieces
 * upward. It also decides whether a piece belongs to this mod by prefix of its prefab name or its
 * name token.
 */
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace MagiaRuniczna
{
    // Teksty podsumowania, gdy naraz odblokuje się kilka części budowli.
    internal static class MagiaOdblokowania951Rules
    {
        internal const string LogPrefix = "Odblokowania 951: ";
        internal const int Threshold = 2;

        internal static bool ShouldSummarize(int n) => n >= Threshold;

        internal static string Topic(int n) => "Nowe części budowli: " + n;

        /// <summary>
        /// For n = 3 and first "X", this returns "X i jeszcze 2 – zajrzyj do zakładek młotka"; for
        /// n ≤ 1 it returns the name alone, and an empty name becomes "Rune World".
        /// </summary>
        internal static string Body(int n, string first)
        {
            int more = n - 1;
            string f = string.IsNullOrEmpty(first) ? "Rune World" : first;
            return more <= 0 ? f : f + " i jeszcze " + more + " – zajrzyj do zakładek młotka";
        }

        /// <summary>
        /// The prefix checks are ordinal and case-sensitive; either argument may be null or empty
        /// and is then skipped.
        /// </summary>
        internal static bool LooksOurs(string prefab, string token)
        {
            if (!string.IsNullOrEmpty(prefab) &&
                (prefab.StartsWith("MagiaRuniczna_", System.StringComparison.Ordinal) ||
                 prefab.StartsWith("MR_", System.StringComparison.Ordinal) ||
                 prefab.StartsWith("MR938", System.StringComparison.Ordinal)))
                return true;
            if (!string.IsNullOrEmpty(token) &&
                (token.StartsWith("$piece_mr", System.StringComparison.Ordinal) ||
                 token.StartsWith("$piece_magiaruniczna", System.StringComparison.Ordinal)))
                return true;
            return false;
        }
    }
}
