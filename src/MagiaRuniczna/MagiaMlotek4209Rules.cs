/*
 * Naming and tab rules for a creative hammer. Clone adds Prefix to a piece name, Orig strips it
 * again, and IsClone and Skip recognise names that already carry it. CategoryFor maps a piece's
 * own build category to one of the hammer's tabs, and IsOwn checks a plugin GUID against a given
 * set. The item and table names share the same prefix, so IsClone and Skip treat them like clones.
 * SelfTest runs each rule on fixed inputs and reports the first area that fails.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>Czysta część „Młotka twórczego” (#4209).</summary>
    internal static class MagiaMlotek4209Rules
    {
        internal const string LogPrefix = "[Młotek 4209] ";
        /// <summary>Tak zaczyna się każda nazwa należąca do młotka – kopii klocków, przedmiotu i tabeli budowy.</summary>
        internal const string Prefix = "MR_Mlotek_";
        /// <summary>
        /// Item and Table both begin with Prefix, so IsClone returns true for them and Skip skips
        /// them; SelfTest checks that they keep the prefix.
        /// </summary>
        internal const string Item = "MR_Mlotek_Tworczy";
        internal const string Table = "MR_Mlotek_Tabela";
        internal const string ItemToken = "$item_mr4209_mlotek";
        internal const string ItemDescToken = "$item_mr4209_mlotek_desc";
        internal const string ItemPl = "Młotek twórczy";
        internal const string ItemEn = "Creative hammer";
        internal const string ItemDescPl = "Buduje wszystko z moda za darmo: bez materiałów i bez stołu. Rozbiórka nic nie zwraca.";
        internal const string ItemDescEn = "Builds everything from the mod for free: no materials and no workbench. Taking pieces down gives nothing back.";

        /// <summary>Zakładki młotka, z nazwami po polsku i po angielsku.</summary>
        internal static readonly string[] Cats = { "Tworczy Rune World", "Tworczy grafit", "Tworczy fiolet", "Tworczy Jotun", "Tworczy Kraina", "Tworczy rosliny", "Tworczy swiecace skaly" };
        /// <summary>
        /// CatPl and CatEn match Cats by index, so all three arrays must keep the same length and
        /// order; SelfTest compares the lengths.
        /// </summary>
        internal static readonly string[] CatPl = { "Rune World", "Grafit", "Fiolet", "Jotun", "Kraina", "Rośliny", "Świecące skały" };
        internal static readonly string[] CatEn = { "Rune World", "Graphite", "Violet", "Jotun", "Land", "Plants", "Glowing rocks" };

        /// <summary>
        /// These constants repeat entries of Cats, and CategoryFor returns them, so a tab renamed
        /// in Cats must also be renamed here.
        /// </summary>
        internal const string CatRuneWorld = "Tworczy Rune World";
        internal const string CatGrafit = "Tworczy grafit";
        internal const string CatFiolet = "Tworczy fiolet";
        internal const string CatJotun = "Tworczy Jotun";
        internal const string CatKraina = "Tworczy Kraina";
        internal const string CatRosliny = "Tworczy rosliny";
        internal const string CatSwiatlo = "Tworczy swiecace skaly";

        /// <summary>Kopia klocka. Nigdy podwójnie – jeśli nazwa to już kopia, zostaje.</summary>
        internal static string Clone(string orig) =>
            string.IsNullOrEmpty(orig) ? null : (orig.StartsWith(Prefix, StringComparison.Ordinal) ? orig : Prefix + orig);

        /// <summary>Z kopii z powrotem na oryginał. Nie-kopia dostaje się nienaruszona.</summary>
        internal static string Orig(string name)
        {
            // Null or empty input comes back unchanged, unlike Clone, which turns empty into null;
            // for example "MR_Mlotek_X" becomes "X".
            if (string.IsNullOrEmpty(name)) return name;
            return name.StartsWith(Prefix, StringComparison.Ordinal) ? name.Substring(Prefix.Length) : name;
        }

        /// <summary>
        /// The length check means the bare Prefix alone is not a clone, though Clone(Prefix) still
        /// returns Prefix unchanged.
        /// </summary>
        internal static bool IsClone(string name) =>
            !string.IsNullOrEmpty(name) && name.StartsWith(Prefix, StringComparison.Ordinal) && name.Length > Prefix.Length;

        /// <summary>Zakładka dla elementu, po jego własnej kategorii z narzędzia budowania.</summary>
        internal static string CategoryFor(string origCategory)
        {
            // Null becomes an empty string, so it falls to the default together with any unknown
            // category such as "Misc", and both land on the plants tab.
            switch (origCategory ?? "")
            {
                case "Runiczny grafit": return CatGrafit;
                case "Runiczny fiolet": return CatFiolet;
                case "Jotunowe drewno": return CatJotun;
                case "Rune World": return CatRuneWorld;
                default: return CatRosliny;
            }
        }

        /// <summary>Token nazwy zakładki.</summary>
        internal static string CatToken(string cat) => MagiaHammerTabRules.TokenFromName(cat);

        /// <summary>Pomija puste nazwy, kopie młotka i narzędzie naprawy.</summary>
        internal static bool Skip(string prefab) =>
            string.IsNullOrEmpty(prefab) || IsClone(prefab) || prefab == "piece_repair";

        /// <summary>Element należy do jednej z własnych wtyczek.</summary>
        internal static bool IsOwn(string guid, ICollection<string> own) =>
            !string.IsNullOrEmpty(guid) && own != null && own.Contains(guid);

        #region test

        /// <summary>
        /// Checks run in order and stop at the first mismatch, setting why to the area that failed;
        /// on success why holds a short summary instead.
        /// </summary>
        internal static bool SelfTest(out string why)
        {
            why = "";
            if (Clone("MagiaRuniczna_Oltarz") != "MR_Mlotek_MagiaRuniczna_Oltarz") { why = "nazwa kopii"; return false; }
            // Confirms that Clone never adds the prefix twice, so cloning an existing clone leaves
            // the name as it is.
            if (Clone("MR_Mlotek_X") != "MR_Mlotek_X") { why = "kopia kopii"; return false; }
            if (Orig("MR_Mlotek_MR4177_Kraina_01(Clone)") != "MR4177_Kraina_01(Clone)" ||
                Orig("MagiaRuniczna_Lozko") != "MagiaRuniczna_Lozko") { why = "oryginał"; return false; }
            if (!IsClone("MR_Mlotek_A") || IsClone(Prefix) || IsClone("MagiaRuniczna_A")) { why = "rozpoznanie kopii"; return false; }

            if (CategoryFor("Runiczny grafit") != CatGrafit || CategoryFor("Rune World") != CatRuneWorld ||
                CategoryFor("Misc") != CatRosliny || CategoryFor(null) != CatRosliny) { why = "zakładki"; return false; }
            if (Cats.Length != CatPl.Length || Cats.Length != CatEn.Length) { why = "tłumaczenia zakładek"; return false; }
            var tokens = new HashSet<string>(StringComparer.Ordinal);
            foreach (var c in Cats)
            {
                // Each tab name is turned into a token by MagiaHammerTabRules.TokenFromName.
                var t = CatToken(c);
                // Tokens must be unique across all tabs, and none may equal
                // "jotunn_cat_rune_world"; HashSet.Add returns false on a duplicate.
                if (!tokens.Add(t) || t == "jotunn_cat_rune_world") { why = "token zakładki " + c; return false; }
            }

            if (!Skip("MR_Mlotek_A") || !Skip(null) || Skip("MagiaRuniczna_A")) { why = "pomijanie"; return false; }
            if (!Item.StartsWith(Prefix, StringComparison.Ordinal) ||
                !Table.StartsWith(Prefix, StringComparison.Ordinal)) { why = "nazwy przedmiotu"; return false; }

            // The set uses an ordinal comparer, and IsOwn relies on the collection's Contains, so
            // GUID matching here is exact and case-sensitive.
            var own = new HashSet<string>(StringComparer.Ordinal)
                { "telnoza.danceofmacabre", "telnoza.magiaruniczna", "telnoza.runeofkenaz" };
            // Covers known GUIDs, a foreign GUID, null and empty GUIDs, and a null collection;
            // each of these must give false except the known ones.
            if (!IsOwn("telnoza.danceofmacabre", own) || !IsOwn("telnoza.magiaruniczna", own) ||
                IsOwn("com.jotunn.jotunn", own) || IsOwn(null, own) || IsOwn("", own) || IsOwn("telnoza.magiaruniczna", null))
            { why = "rozpoznanie elementów moda"; return false; }

            // The success summary is built from the live Cats length and Item value, so it follows
            // any change to them.
            why = "kopie MR_Mlotek_*, " + Cats.Length + " zakładek, przedmiot " + Item + ", elementy wszystkich wtyczek z DLL";
            return true;
        }

        #endregion
    }
}
