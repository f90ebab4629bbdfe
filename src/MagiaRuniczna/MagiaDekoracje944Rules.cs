/*
 * Holds a fixed table of eighteen runic decoration pieces, one Entry per piece, plus the shared
 * names and lookup helpers around it. Each row is built through E, which fills every Entry field
 * and derives the localization token from the prefab name, so callers never set Token by hand.
 * TokenOf and DescKey turn an entry into its name and description keys, and HasCost and HasStation
 * tell a caller whether a crafting requirement and a crafting station can be set up for it. The
 * table lives in a static readonly array that is built once and read through All and Count.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace MagiaRuniczna
{
    internal static class MagiaDekoracje944Rules
    {
        internal const string LogPrefix = "Dekoracje 944: ";

        internal const string Sec = "15 - Dekoracje runiczne";
        internal const string KOn = "DekoracjeWystrojV1";
        internal const string KFlow = "KociolekPrzeplywZaEsencjeV1";

        /// <summary>
        /// PrefabKociolek and VanillaKociolek repeat the Prefab and Vanilla values of the first row
        /// of All, so renaming one side means renaming the other to keep lookups of the cauldron
        /// matching.
        /// </summary>
        internal const string PrefabKociolek = "MagiaRuniczna_Kociolek944";
        internal const string VanillaKociolek = "piece_cauldron";

        /// <summary>
        /// A single station name serves every entry; no Entry field overrides it.
        /// </summary>
        internal const string Station = "piece_workbench";

        /// <summary>
        /// Positional builder that keeps each table row to one call; the argument order must match
        /// the Entry field order used below, since mats and n are passed straight through without
        /// checks.
        /// </summary>
        private static Entry E(string prefab, string vanilla, string pl, string en,
            string dpl, string den, Kind k, string[] mats, int[] n, int comfort,
            bool compose, bool stripExt, bool stripWisp)
        {
            // Entry is a struct declared without new, so every field has to be assigned before the
            // return or C# rejects the use of an unassigned local.
            Entry e;
            e.Prefab = prefab;
            e.Vanilla = vanilla;
            e.NamePl = pl;
            e.NameEn = en;
            e.DescPl = dpl;
            e.DescEn = den;
            // The token is always computed from the prefab name rather than passed in, so a row
            // cannot carry a token that disagrees with its prefab.
            e.Token = TokenOf(prefab);
            e.Kind = k;
            e.Mats = mats;
            e.Counts = n;
            e.Comfort = comfort;
            e.Compose = compose;
            e.StripExtension = stripExt;
            e.StripWisplure = stripWisp;
            return e;
        }

        /// <summary>
        /// Example: "MagiaRuniczna_Swieca944" drops its prefix and is lowercased to
        /// "piece_mr_swieca944"; the ordinal comparison keeps the prefix test independent of
        /// culture.
        /// </summary>
        internal static string TokenOf(string prefab)
        {
            if (prefab != null && prefab.StartsWith("MagiaRuniczna_", StringComparison.Ordinal))
                return "piece_mr_" + prefab.Substring("MagiaRuniczna_".Length).ToLowerInvariant();
            // Without the prefix the name is kept as is, not lowercased, so "Foo" gives
            // "piece_mr_Foo"; a null prefab gives "piece_mr_dekor".
            return "piece_mr_" + (prefab ?? "dekor");
        }

        /// <summary>
        /// Example: the candle entry's token "piece_mr_swieca944" gives "piece_mr_swieca944_desc".
        /// </summary>
        internal static string DescKey(Entry e)
        {
            return e.Token + "_desc";
        }

        /// <summary>
        /// Mats and Counts are parallel arrays, so a cost exists only when both are present,
        /// equally long and non-empty; every row in All passes this test.
        /// </summary>
        internal static bool HasCost(Entry e)
        {
            return e.Mats != null && e.Counts != null
                && e.Mats.Length == e.Counts.Length && e.Mats.Length > 0;
        }

        /// <summary>
        /// The result depends only on the shared Station constant, not on the entry passed in, so
        /// it is the same for every row.
        /// </summary>
        internal static bool HasStation(Entry e)
        {
            return !string.IsNullOrEmpty(Station);
        }

        /// <summary>
        /// Row order matters only in that the cauldron is first; four rows reuse Candle_resin, two
        /// reuse skull_pile and two reuse piece_jute_carpet as their Vanilla value. Comfort is 1
        /// for light, rug and banner rows plus the Grimoire, and 0 for the cauldron and most plain
        /// decorations.
        /// </summary>
        internal static readonly Entry[] All = new[]
        {
            E("MagiaRuniczna_Kociolek944", "piece_cauldron",
                "Kociołek runiczny", "Runic Cauldron",
                "Warzy mikstury runiczne i miodsy. Wymaga ognia pod spodem. Krąg runiczny w pobliżu przyspiesza warzenie.",
                "Brews runic potions and meads. Needs a fire underneath. A nearby rune circle speeds brewing.",
                Kind.Kociolek, new[] { "Tin", "Resin", "MagiaRuniczna_Esencja", "MagiaRuniczna_GwiezdnaStal" }, new[] { 10, 2, 1, 5 }, 0, false, false, false),
            E("MagiaRuniczna_Swieca944", "Candle_resin",
                "Świeca runiczna", "Runic Candle",
                "Mała świeca o fioletowym płomieniu.",
                "A small candle with a violet flame.",
                Kind.Swiatlo, new[] { "Resin", "CandleWick" }, new[] { 1, 1 }, 1, false, false, false),
            E("MagiaRuniczna_KepaSwiec944", "Candle_resin",
                "Kępa świec", "Candle Cluster",
                "Kilka świec jako jedna sztuka, silniejsze światło.",
                "Several candles as one piece, a stronger light.",
                Kind.Swiatlo, new[] { "Resin", "CandleWick" }, new[] { 3, 3 }, 1, true, false, false),
            E("MagiaRuniczna_SwiecaScienna944", "piece_walltorch",
                "Świeca ścienna", "Wall Candle",
                "Kinkiet z runicznym płomieniem.",
                "A wall sconce with a runic flame.",
                Kind.Swiatlo, new[] { "Wood", "Resin", "Copper" }, new[] { 2, 2, 1 }, 1, false, false, false),
            E("MagiaRuniczna_LewitujaceSwiece944", "Candle_resin",
                "Lewitujące świece", "Floating Candles",
                "Świece unoszą się w małym kole. Inne niż Lampka runiczna.",
                "Candles hovering in a small circle. Different from the Runic Lamp.",
                Kind.Swiatlo, new[] { "Resin", "CandleWick", "MagiaRuniczna_Esencja" }, new[] { 3, 3, 1 }, 1, true, false, false),
            E("MagiaRuniczna_Polka944", "piece_workbench_ext4",
                "Regał alchemika", "Alchemist Shelf",
                "Regał z kolorowymi flakonami.",
                "A shelf of coloured potion bottles.",
                Kind.Wystroj, new[] { "FineWood", "Iron", "Resin" }, new[] { 8, 4, 2 }, 0, true, true, false),
            E("MagiaRuniczna_Palenisko944", "piece_brazierfloor01",
                "Palenisko runiczne", "Runic Brazier",
                "Stojące palenisko o runicznym żarze.",
                "A standing brazier with a runic glow.",
                Kind.Swiatlo, new[] { "Bronze", "Coal", "Resin" }, new[] { 5, 2, 1 }, 1, false, false, false),
            E("MagiaRuniczna_Grimoire944", "Candle_resin",
                "Grimoire na pulpicie", "Grimoire on a Stand",
                "Otwarta księga z runami na małym pulpicie. Stawia się na stole.",
                "An open rune-book on a small stand. Place it on a table.",
                Kind.Wystroj, new[] { "FineWood", "LeatherScraps", "MagiaRuniczna_Esencja" }, new[] { 8, 2, 1 }, 1, true, false, false),
            E("MagiaRuniczna_CzaszkaSwieca944", "skull_pile",
                "Czaszka ze świecą", "Skull Candle",
                "Świeca na czaszce, zielony blask w oczodołach.",
                "A candle on a skull, with a green glow in the sockets.",
                Kind.Swiatlo, new[] { "BoneFragments", "Resin", "CandleWick" }, new[] { 4, 1, 1 }, 1, true, false, false),
            E("MagiaRuniczna_KragDywan944", "piece_jute_carpet",
                "Krąg run na podłodze", "Floor Rune Circle",
                "Dywan z kręgiem run. Tylko wygląd — to nie jest Krąg runiczny.",
                "A rug with a rune circle. Looks only — it is not a Rune Circle.",
                Kind.Dywan, new[] { "LeatherScraps", "Resin", "MagiaRuniczna_Esencja" }, new[] { 4, 1, 1 }, 1, false, false, false),
            E("MagiaRuniczna_Latarnia944", "piece_hoodedlantern",
                "Latarnia z kryształem", "Crystal Lantern",
                "Latarnia z kryształem w środku. Inna niż Lampka runiczna.",
                "A lantern with a crystal inside. Different from the Runic Lamp.",
                Kind.Swiatlo, new[] { "Copper", "Resin", "Crystal" }, new[] { 2, 1, 1 }, 1, false, false, false),
            E("MagiaRuniczna_Kandelabr944", "piece_brazierceiling01",
                "Kandelabr runiczny", "Runic Censer",
                "Wiszące palenisko o fioletowym żarze.",
                "A hanging brazier with a violet glow.",
                Kind.Swiatlo, new[] { "Bronze", "Coal", "Resin" }, new[] { 5, 2, 1 }, 1, false, false, false),
            E("MagiaRuniczna_Sztandar944", "piece_banner01",
                "Sztandar runiczny", "Runic Banner",
                "Sztandar z runą, grafit i fiolet.",
                "A banner marked with a rune, in graphite and violet.",
                Kind.Sztandar, new[] { "LeatherScraps", "FineWood", "Coal" }, new[] { 6, 2, 4 }, 1, false, false, false),
            E("MagiaRuniczna_Dywan944", "piece_jute_carpet",
                "Dywan runiczny", "Runic Rug",
                "Fioletowy dywan z obrzeżem run.",
                "A violet rug edged with runes.",
                Kind.Dywan, new[] { "LeatherScraps", "MagiaRuniczna_Esencja" }, new[] { 4, 1 }, 1, false, false, false),
            E("MagiaRuniczna_Czaszki944", "skull_pile",
                "Sterta czaszek", "Skull Pile",
                "Sterta czaszek z lekkim nalotem. Tańsza niż stos z gry.",
                "A pile of skulls with a faint sheen. Cheaper than the vanilla stack.",
                Kind.Wystroj, new[] { "BoneFragments" }, new[] { 10 }, 0, false, false, false),
            E("MagiaRuniczna_Kosci944", "bone_stack",
                "Sterta kości", "Bone Stack",
                "Sterta kości z runicznym nalotem.",
                "A stack of bones with a runic sheen.",
                Kind.Wystroj, new[] { "BoneFragments" }, new[] { 12 }, 0, false, false, false),
            E("MagiaRuniczna_Mozdzierz944", "cauldron_ext5_mortarandpestle",
                "Moździerz alchemiczny", "Alchemist Mortar",
                "Moździerz jako wystrój. Nie ulepsza kotła z gry.",
                "A mortar as decoration. It does not upgrade the vanilla cauldron.",
                Kind.Wystroj, new[] { "FineWood", "Stone" }, new[] { 6, 8 }, 0, false, true, false),
            E("MagiaRuniczna_Misa944", "bowl",
                "Misa ofiarna", "Offering Bowl",
                "Kamienna misa ofiarna z kałużą esencji. Tylko wystrój.",
                "A stone offering bowl with a pool of essence. Decoration only.",
                Kind.Wystroj, new[] { "Stone", "MagiaRuniczna_Esencja" }, new[] { 6, 1 }, 0, true, false, false),
        };

        /// <summary>
        /// Kociolek is used by the cauldron row only; the other four kinds group the remaining
        /// seventeen rows.
        /// </summary>
        internal enum Kind { Kociolek, Swiatlo, Wystroj, Dywan, Sztandar }

        /// <summary>
        /// As a struct, an Entry read from All is a copy, so changing its fields does not change
        /// the table.
        /// </summary>
        internal struct Entry
        {
            public string Prefab;
            public string Vanilla;
            public string NamePl;
            public string NameEn;
            public string DescPl;
            public string DescEn;
            public string Token;
            public Kind Kind;
            /// <summary>
            /// Index i of Mats pairs with index i of Counts, e.g. the cauldron needs Tin 10, Resin
            /// 2, Esencja 1 and GwiezdnaStal 5.
            /// </summary>
            public string[] Mats;
            public int[] Counts;
            public int Comfort;
            /// <summary>
            /// Compose is true for six rows, StripExtension only for the shelf and the mortar,
            /// whose Vanilla prefabs are crafting station extensions, and StripWisplure for no row.
            /// </summary>
            public bool Compose;
            public bool StripExtension;
            public bool StripWisplure;
        }

        /// <summary>
        /// Always 18 for the table as written, since All is fixed at startup.
        /// </summary>
        internal static int Count
        {
            get { return All.Length; }
        }
    }
}
