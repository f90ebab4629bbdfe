/*
 * Holds the star-metal and star-steel recipe constants and, when the type initialises, builds the
 * default anvil and six weapon recipe strings by editing base lists with Swap, Drop and WithSteel.
 * Each recipe is a comma list of item:amount or item:amount:perLevel entries. AmountAt and
 * WeaponMetalTo give the steel a weapon needs at each quality. SelfTest parses the built strings
 * through MagiaEngineer946Rules.ParseReqs and checks that steel amounts, entry counts, core items,
 * key suffixes and the description agree with the constants.
 */
using System;
using System.Collections.Generic;

namespace MagiaRuniczna
{
    internal static class MagiaGwiezdny976Rules
    {
        internal const string Metal = "MagiaRuniczna_GwiezdnyMetal";

        internal const int KowadloMetal = 5;
        internal const int BronMetal = 3;
        /// <summary>
        /// Steel added per weapon quality step, scaled by AmountAt. With BronMetal it makes
        /// WeaponMetalTo(4) = 3+1+2+4 = 10, equal to BrylaMetal, which SelfTest checks.
        /// </summary>
        internal const int BronMetalNaPoziom = 1;
        internal const int BrylaMetal = 10;

        internal const string KowadloKey = "KowadloPrzepisV2";
        internal const string ZadloKey = "ZadloPrzepisV2";
        internal const string SzronKey = "SzronnicaPrzepisV2";
        internal const string TarczaKey = "TarczaPrzepisV2";
        internal const string RojKey = "RojPrzepisV2";
        internal const string GromKey = "GromnicaPrzepisV2";
        internal const string MlotKey = "MlotJotunowPrzepisV2";

        internal const string Steel = "MagiaRuniczna_GwiezdnaStal";
        internal const string KowadloKeyV4 = "KowadloPrzepisV4";
        internal const string ZadloKeyV3 = "ZadloPrzepisV5";
        internal const string SzronKeyV3 = "SzronnicaPrzepisV5";
        internal const string TarczaKeyV3 = "TarczaPrzepisV5";
        internal const string RojKeyV3 = "RojPrzepisV5";
        internal const string GromKeyV3 = "GromnicaPrzepisV5";
        internal const string MlotKeyV3 = "MlotJotunowPrzepisV5";
        /// <summary>
        /// Number of entries every default weapon recipe must parse to; SelfTest checks each one
        /// against it.
        /// </summary>
        internal const int MaxItemReqs = 4;

        // Rdzenie żywiołaków.
        internal const string RdzenOgnia = "MagiaRuniczna_ZarzacyRdzen";
        internal const string SerceLodu = "MagiaRuniczna_LodoweSerce";
        internal const string IskraBurzy = "MagiaRuniczna_IskraBurzy";
        internal const string RdzenZiemi = "MagiaRuniczna_RdzenZiemi";
        /// <summary>
        /// Upper bound on anvil recipe entries, checked by SelfTest; the anvil default has five
        /// entries.
        /// </summary>
        internal const int MaxPieceReqs = 5;
        internal const string KowadloKeyV3 = "KowadloPrzepisV3";

        internal const string MetalDescPl = "Materia z gwiazd z Gwiezdnego rytuału. "
            + "W piecu hutniczym przetapia się na Gwiezdną stal, z której powstaje Runiczne kowadło i broń inżyniera.";
        internal const string MetalDescEn = "Matter from the stars, from the Star ritual. "
            + "Smelt it in the blast furnace into Star steel, which is used for the Runic Anvil and the engineer's weapons.";

        /// <summary>
        /// The anvil's steel entry has no per-level field, and SelfTest requires MetalIn to report
        /// per 0 for it.
        /// </summary>
        internal static readonly string KowadloDefault = "Iron:8,Stone:10,SurtlingCore:1,MagiaRuniczna_Esencja:1"
            + ",MagiaRuniczna_GwiezdnaStal:" + KowadloMetal;
        /// <summary>
        /// Worked trace: the swap turns the leather entry into "MagiaRuniczna_ZarzacyRdzen:2:1",
        /// Drop removes "FineWood:6:2", and WithSteel appends ",MagiaRuniczna_GwiezdnaStal:3:1",
        /// leaving four entries.
        /// </summary>
        internal static readonly string ZadloDefault = WithSteel(Drop(Swap(
                "Iron:8:4,Needle:8:2,FineWood:6:2,LeatherScraps:4:2",
                "LeatherScraps:4:2", RdzenOgnia + ":2:1"), "FineWood"), 3, 1);
        internal static readonly string SzronDefault = WithSteel(Drop(Swap(
                "Iron:8:4,FreezeGland:6:2,Crystal:4:2,FineWood:6:2",
                "FreezeGland:6:2", SerceLodu + ":2:1"), "FineWood"), 3, 1);
        /// <summary>
        /// Only Drop applies here: three base entries remain, and the steel entry makes four.
        /// </summary>
        internal static readonly string TarczaDefault = WithSteel(Drop(
                "BlackMetal:8:4,Iron:4:2,LeatherScraps:4:2,Chain:2:1", "LeatherScraps"), 3, 1);
        internal static readonly string RojDefault = WithSteel(Drop(
                "Iron:6:3,Needle:10:3,FineWood:6:2,LeatherScraps:4:2", "LeatherScraps"), 3, 1);
        internal static readonly string GromDefault = WithSteel(Drop(Swap(
                "Iron:8:4,Copper:6:2,Crystal:4:2,Silver:3:1",
                "Crystal:4:2", IskraBurzy + ":2:1"), "Copper"), 3, 1);
        internal static readonly string MlotDefault = WithSteel(Drop(Swap(
                "Silver:8:4,Obsidian:10:5,Crystal:4:2,FineWood:6:2",
                "Crystal:4:2", RdzenZiemi + ":2:1"), "FineWood"), 3, 1);

        /// <summary>
        /// Removes every entry whose item is exactly part, matched on the "part:" prefix so that
        /// items whose names merely begin with part stay. For example,
        /// Drop("FineWood:6:2,Iron:8:4", "FineWood") gives "Iron:8:4".
        /// </summary>
        private static string Drop(string s, string part)
        {
            List<string> l = new List<string>(s.Split(','));
            l.RemoveAll(delegate (string x) { return x.StartsWith(part + ":", StringComparison.Ordinal); });
            return string.Join(",", l.ToArray());
        }

        /// <summary>
        /// Plain substring replace of every occurrence. The amounts in a must match the entry text
        /// exactly, or the string comes back unchanged.
        /// </summary>
        private static string Swap(string s, string a, string b) { return s.Replace(a, b); }

        /// <summary>
        /// Appends the steel entry; when per is 0 or less the third field is left off. For example,
        /// n 3 and per 1 add ",MagiaRuniczna_GwiezdnaStal:3:1".
        /// </summary>
        private static string WithSteel(string v1, int n, int per)
        {
            return v1 + "," + Steel + ":" + n + (per > 0 ? ":" + per : "");
        }

        /// <summary>
        /// Quality 1 or lower pays the base amount. Qualities 2 and 3 multiply perLevel by
        /// quality-1. From quality 4 on, the multiplier is 4 plus half a step per extra level,
        /// floored. With perLevel 1: q2→1, q3→2, q4→4, q5→floor(4.5)=4, q6→5.
        /// </summary>
        internal static int AmountAt(int quality, int amount, int perLevel)
        {
            if (quality <= 1)
            {
                return amount;
            }
            return (int)Math.Floor((quality >= 4 ? 4f + (quality - 4) * 0.5f : quality - 1) * perLevel);
        }

        /// <summary>
        /// Running total of AmountAt from quality 1 up to quality; a quality below 1 gives 0.
        /// Example: quality 3 gives 3+1+2 = 6.
        /// </summary>
        internal static int WeaponMetalTo(int quality)
        {
            int metal = 0;
            for (int i = 1; i <= quality; i++)
            {
                metal += AmountAt(i, BronMetal, BronMetalNaPoziom);
            }
            return metal;
        }

        /// <summary>
        /// Returns the amount of the first steel entry and passes its per-level value out through
        /// per; without a steel entry both are 0.
        /// </summary>
        private static int MetalIn(string reqs, out int per)
        {
            per = 0;
            foreach (MagiaEngineer946Rules.Ingr x in MagiaEngineer946Rules.ParseReqs(reqs, reqs))
            {
                if (x.Item == Steel)
                {
                    per = x.PerLevel;
                    return x.Amount;
                }
            }
            return 0;
        }

        /// <summary>
        /// Runs every check and adds a label for each failure instead of stopping at the first,
        /// then joins the labels with "; " into why. Returns true only when there are no failures,
        /// and why is empty in that case.
        /// </summary>
        internal static bool SelfTest(out string why)
        {
            List<string> bad = new List<string>();
            int per;
            if (MetalIn(KowadloDefault, out per) != KowadloMetal || per != 0)
            {
                bad.Add("kowadło");
            }
            foreach (string wep in new string[] { ZadloDefault, SzronDefault, TarczaDefault,
                RojDefault, GromDefault, MlotDefault })
            {
                if (MetalIn(wep, out per) != BronMetal || per != BronMetalNaPoziom)
                {
                    bad.Add("broń " + wep);
                }
            }
            if (MagiaEngineer946Rules.ParseReqs(KowadloDefault, KowadloDefault).Length
                > MaxPieceReqs)
            {
                bad.Add("kowadło: więcej niż 5 składników");
            }
            // Each weapon's elemental core must survive Swap and Drop; a Swap that found no match
            // would leave the core out.
            if (MlotDefault.IndexOf(RdzenZiemi, StringComparison.Ordinal) < 0
                || GromDefault.IndexOf(IskraBurzy, StringComparison.Ordinal) < 0
                || SzronDefault.IndexOf(SerceLodu, StringComparison.Ordinal) < 0
                || ZadloDefault.IndexOf(RdzenOgnia, StringComparison.Ordinal) < 0)
            {
                bad.Add("rdzenie żywiołaków w broni");
            }
            foreach (string wep in new string[] { ZadloDefault, SzronDefault, TarczaDefault,
                RojDefault, GromDefault, MlotDefault })
            {
                if (MagiaEngineer946Rules.ParseReqs(wep, wep).Length != MaxItemReqs)
                {
                    bad.Add("4 składniki (okno gry): " + wep);
                }
            }
            // Expected cumulative totals are 3, 4, 6 and 10 for qualities 1 to 4.
            if (WeaponMetalTo(1) != BronMetal || WeaponMetalTo(2) != BronMetal + BronMetalNaPoziom
                || WeaponMetalTo(3) != BronMetal + BronMetalNaPoziom + BronMetalNaPoziom * 2
                || WeaponMetalTo(4) != BrylaMetal)
            {
                bad.Add("koszt ulepszeń broni");
            }
            // The anvil must be priced in steel; the check fails if the raw star-metal id appears
            // in its recipe.
            if (KowadloDefault.IndexOf(Metal, StringComparison.Ordinal) >= 0)
            {
                bad.Add("kowadło nadal na rudzie");
            }
            HashSet<string> keys = new HashSet<string>
            {
                KowadloKeyV4, ZadloKeyV3, SzronKeyV3, TarczaKeyV3, RojKeyV3, GromKeyV3, MlotKeyV3
            };
            // The set drops duplicates, so a count below 7 means two key constants share the same
            // string.
            if (keys.Count != 7)
            {
                bad.Add("klucze");
            }
            foreach (string k in keys)
            {
                // Each key must end in one of V2, V3, V4 or V5.
                if (!k.EndsWith("V2", StringComparison.Ordinal) && !k.EndsWith("V3", StringComparison.Ordinal)
                    && !k.EndsWith("V4", StringComparison.Ordinal) && !k.EndsWith("V5", StringComparison.Ordinal))
                {
                    bad.Add("klucz " + k);
                }
            }
            // Fails when the Polish metal description contains the word "przyszłych".
            if (MetalDescPl.IndexOf("przyszłych", StringComparison.Ordinal) >= 0)
            {
                bad.Add("opis metalu");
            }
            why = string.Join("; ", bad.ToArray());
            return bad.Count == 0;
        }
    }
}
