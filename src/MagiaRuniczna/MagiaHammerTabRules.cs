/*
 * Names the mod's hammer category and its localization token, and checks that the token agrees
 * with one built from the category name.
 */
using System;
using UnityEngine;

namespace MagiaRuniczna
{
    internal static class MagiaHammerTabRules
    {
        internal const string Category = "Rune World";
        internal const string Token = "jotunn_cat_rune_world";
        internal const string NamePl = "Magia Runiczna";
        internal const string NameEn = "Rune World";

        /// <summary>
        /// Lowercases, splits on separator characters and joins with underscores: "Rune World"
        /// gives "jotunn_cat_rune_world". Adjacent separators leave empty parts, so doubled
        /// underscores appear.
        /// </summary>
        internal static string TokenFromName(string name)
        {
            if (name == null) return "jotunn_cat_";
            char[] seps = " (){}[]+-!?/\\&%,.:-=<>\n".ToCharArray();
            string[] parts = name.ToLowerInvariant().Split(seps);
            return "jotunn_cat_" + string.Join("_", parts);
        }

        internal static bool SelfTest(out string why)
        {
            why = "";
            if (TokenFromName("Rune World") != Token) { why = "token Jotunna"; return false; }
            if (TokenFromName("Misc") == Token || TokenFromName("Runiczny grafit") == Token) { why = "token koliduje"; return false; }
            return true;
        }
    }
}
