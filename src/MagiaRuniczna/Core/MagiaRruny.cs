/*
 * Maps prefab and item names to rune records. Each rune record is built by R and stored in All,
 * where its position must equal its enum value so that Get can index directly. The static
 * constructor uses Get to attach charge keys after All exists. TryMatch checks a lowercased name
 * against every record's words by substring and keeps the longest hit.
 */
using System;
using BepInEx.Logging;
using UnityEngine;

namespace MagiaRuniczna.Core
{
    // ===================================================================
    // MrRunes  –  TABELA RUN
    // -------------------------------------------------------------------
    // CEL:      jedna tablica zamiast wielu if-ów rozpoznających Runy po
    //           nazwie prefaba lub przedmiotu. Każda Runa ma token, nazwę,
    //           znaczenie, słowa rozpoznające i (niektóre) klucz ładunku.
    // ===================================================================
    internal sealed class MrRune
    {
        /// <summary>
        /// Get only returns a record whose Id equals its own index in All, so this value and the
        /// entry's position must agree.
        /// </summary>
        public MagiaRuneId Id;
        public string Token;     // nazwa logiczna Runy.
        public string Name;
        public string Meaning;
        /// <summary>
        /// Compared with Contains against an already lowercased name, so these words must stay
        /// lowercase to match.
        /// </summary>
        public string[] Match;   // słowa rozpoznające prefab i przedmiot.

        /// <summary>
        /// Słowa rozpoznające TYLKO nazwę przedmiotu (nie prefaba).
        /// </summary>
        public string[] ItemOnly;
        /// <summary>
        /// Assigned only in the static constructor; runes not listed there keep null here.
        /// </summary>
        public string ChargeKey;
    }

    internal static class MrRunes
    {
        /// <summary>
        /// Leaves ChargeKey null; the static constructor sets it afterwards for some runes.
        /// </summary>
        private static MrRune R(MagiaRuneId id, string token, string name, string meaning,
                                string[] match, string[] itemOnly)
        {
            return new MrRune { Id = id, Token = token, Name = name, Meaning = meaning,
                                Match = match, ItemOnly = itemOnly };
        }

        // Match = słowa dla prefaba i przedmiotu; ItemOnly = tylko dla przedmiotu.
        private static readonly string[] None = new string[0];

        /// <summary>
        /// Order is part of the contract: Get reads All[(int)id], so an entry out of enum order
        /// makes Get return null for that id, and the static constructor's Get(...).ChargeKey
        /// assignments would then throw. Order also breaks ties in TryMatch: for "calming_hagalaz",
        /// Wunjo's "calming" and Dance's "hagalaz" are both 7 letters, and Wunjo wins because it
        /// comes first.
        /// </summary>
        public static readonly MrRune[] All =
        {
            R(MagiaRuneId.Light,   "Light",   "Sowilo",  "Światło",
              new[] { "runeoflight" },            new[] { "sowilo" }),
            R(MagiaRuneId.Wunjo,   "Wunjo",   "Wunjo",   "Uspokojenie",
              new[] { "calming", "wunjo" },       None),
            R(MagiaRuneId.Dance,   "Dance",   "Hagalaz", "Przywołanie",
              new[] { "dance", "hagalaz", "macabre" }, None),
            R(MagiaRuneId.Shelter, "Shelter", "Othala",  "Schronienie",
              new[] { "shelter", "othala" },      None),
            R(MagiaRuneId.Berkano, "Berkano", "Berkano", "Leczenie",
              new[] { "healing", "berkano" },     None),
            R(MagiaRuneId.Isaz,    "Isaz",    "Isaz",    "Dezintegracja",
              new[] { "isaz" },                   None),
            R(MagiaRuneId.Jeran,   "Jeran",   "Jeran",   "Wzrost",
              new[] { "jeran" },                  None),
            R(MagiaRuneId.Eihwaz,  "Eihwaz",  "Eihwaz",  "Wytrzymałość",
              new[] { "eihwaz" },                 None),
            R(MagiaRuneId.Kenaz,   "Kenaz",   "Kenaz",   "Ogień",
              new[] { "kenaz" },                  None),
            R(MagiaRuneId.Raidho,  "Raidho",  "Raidho",  "Kotwica",
              new[] { "raidho" },                 None),
            R(MagiaRuneId.Fehu,    "Fehu",    "Fehu",    "Kuźnia",
              new[] { "fehu" },                   None),
            R(MagiaRuneId.Tiwaz,   "Tiwaz",   "Tiwaz",   "Pieczęć",
              new[] { "tiwaz" },                  None),
            R(MagiaRuneId.Ansuz,   "Ansuz",   "Ansuz",   "Przemiana",
              new[] { "ansuz" },                  None),
            R(MagiaRuneId.Algiz,   "Algiz",   "Algiz",   "Chowańce",
              new[] { "algiz" },                  None),
            R(MagiaRuneId.Mannaz,  "Mannaz",  "Mannaz",  "Wykrycie",
              new[] { "mannaz" },                 None),
            R(MagiaRuneId.Uruz,    "Uruz",    "Uruz",    "Siła",
              new[] { "uruz" },                   None),
            R(MagiaRuneId.Thurisaz,"Thurisaz","Thurisaz","Presja",
              new[] { "thurisaz" },               None),
            R(MagiaRuneId.Naudiz,  "Naudiz",  "Naudiz",  "Kradzież życia",
              new[] { "naudiz" },                 None),
            R(MagiaRuneId.Laguz,   "Laguz",   "Laguz",   "Woda",
              new[] { "laguz" },                  None),
            R(MagiaRuneId.Ingwaz,  "Ingwaz",  "Ingwaz",  "Dom",
              new[] { "ingwaz" },                 None),
            R(MagiaRuneId.Dagaz,   "Dagaz",   "Dagaz",   "Świt",
              new[] { "dagaz" },                  None),
            R(MagiaRuneId.Gebo,    "Gebo",    "Gebo",    "Dar",
              new[] { "gebo" },                   None),
            R(MagiaRuneId.Ehwaz,   "Ehwaz",   "Ehwaz",   "Więź",
              new[] { "ehwaz" },                  None),
            R(MagiaRuneId.Pertho,  "Pertho",  "Pertho",  "Powrót",
              new[] { "pertho" },                 None)
        };

        /// <summary>
        /// Runs before the first use of MrRunes, after All has been filled. Some keys differ from
        /// the Token, such as "Sowilo" for Light and "Hagalaz" for Dance, so callers must read
        /// ChargeKey and not Token.
        /// </summary>
        static MrRunes()
        {
            // Klucze ładunku – Runy bez wpisu nie mają ładunku.
            Get(MagiaRuneId.Kenaz).ChargeKey = "Kenaz";
            Get(MagiaRuneId.Tiwaz).ChargeKey = "Tiwaz";
            Get(MagiaRuneId.Light).ChargeKey = "Sowilo";
            Get(MagiaRuneId.Dagaz).ChargeKey = "Dagaz";
            Get(MagiaRuneId.Thurisaz).ChargeKey = "Thurisaz";
            Get(MagiaRuneId.Raidho).ChargeKey = "RaidhoMigniecie";
            Get(MagiaRuneId.Laguz).ChargeKey = "Laguz";
            Get(MagiaRuneId.Dance).ChargeKey = "Hagalaz";
            Get(MagiaRuneId.Ehwaz).ChargeKey = "Ehwaz";
            Get(MagiaRuneId.Eihwaz).ChargeKey = "Eihwaz";
            Get(MagiaRuneId.Mannaz).ChargeKey = "Mannaz";
        }

        /// <summary>
        /// Example: an id whose value is 2 reads All[2], which is Dance. A value outside
        /// 0..Length-1, or an entry whose Id does not match its slot, gives null.
        /// </summary>
        public static MrRune Get(MagiaRuneId id)
        {
            int i = (int)id;
            return i >= 0 && i < All.Length && All[i].Id == id ? All[i] : null;
        }

        /// <summary>
        /// Identyfikuje Runę po nazwie (prefaba lub przedmiotu, już małymi literami).
        /// NAJDŁUŻSZE trafienie wygrywa; przy równej długości – pierwsze w tablicy.
        /// Nieznana ⇒ false.
        /// </summary>
        public static bool TryMatch(string lowerName, bool itemName, out MagiaRuneId id)
        {
            // Light is only a placeholder for the out parameter; when the method returns false,
            // callers must ignore id.
            id = MagiaRuneId.Light;
            if (string.IsNullOrEmpty(lowerName)) return false;

            // Nazwy z „ksiegarun” nie są Runą.
            if (lowerName.Contains("ksiegarun")) return false;

            // Only a strictly longer word replaces the current choice. So among hits of equal
            // length the earliest rune in All is kept, and a longer word anywhere in the table
            // beats a shorter one found earlier.
            int best = 0;
            foreach (MrRune rune in All)
            {
                foreach (string m in rune.Match)
                    if (m.Length > best && lowerName.Contains(m)) { best = m.Length; id = rune.Id; }

                // With itemName false, a name containing only "sowilo" matches nothing, so it is
                // recognized as Light only when it is an item name.
                if (itemName)
                    foreach (string m in rune.ItemOnly)
                        if (m.Length > best && lowerName.Contains(m)) { best = m.Length; id = rune.Id; }
            }

            // Zero means no word from any rune was found in the name.
            return best > 0;
        }
    }
}
