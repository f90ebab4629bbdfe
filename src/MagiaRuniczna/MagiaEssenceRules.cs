/*
 * Recognises the essence item by name without Unity: IsEssence removes every "(Clone)" and outer
 * spaces, then matches the token or the prefab name. SelfTest checks these names against
 * MagiaEssence and tries sample names, putting the failed check's label in why.
 */
using System;

namespace MagiaRuniczna
{
    /// <summary>Tożsamość Esencji: prefab i nazwa współdzielona (token), bez Unity.</summary>
    internal static class MagiaEssenceRules
    {
        internal const string PrefabName = "MagiaRuniczna_Esencja";
        internal const string Token = "$item_magiaruniczna_esencja";

        /// <summary>Esencja po nazwie współdzielonej albo nazwie prefabu (także klon "(Clone)").</summary>
        internal static bool IsEssence(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            string n = name.Replace("(Clone)", "").Trim();
            // The token match ignores case, the prefab match does not:
            // "$ITEM_MAGIARUNICZNA_ESENCJA" passes, "magiaruniczna_esencja" fails.
            return string.Equals(n, Token, StringComparison.OrdinalIgnoreCase) || string.Equals(n, PrefabName, StringComparison.Ordinal);
        }

        internal static bool SelfTest(out string why)
        {
            why = "ok";
            // The names are kept twice, so this check fails if they differ from MagiaEssence's.
            if (PrefabName != MagiaEssence.PrefabName || Token != MagiaEssence.Token) { why = "nazwy jak w MagiaEssence"; return false; }
            if (!IsEssence(Token) || !IsEssence(PrefabName) || !IsEssence(PrefabName + "(Clone)")) { why = "rozpoznanie"; return false; }
            if (IsEssence(null) || IsEssence("") || IsEssence("$item_surtlingcore") || IsEssence("MagiaRuniczna_OdlamekEsencji")) { why = "inne przedmioty"; return false; }
            return true;
        }
    }
}
