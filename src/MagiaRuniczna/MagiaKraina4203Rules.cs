/*
 * Chooses which Kraina terrain variant a world uses, driven by a "mr_kraina N" marker among the
 * profile config lines. Parse reduces those lines to the highest marker, or 0 when there is none.
 * Decide turns the marker, list membership, the new-world flag and the host flag into a variant
 * from 0 to 4, the source of that decision, and whether to write a marker back. Effective gives
 * the client's on and relief flags with the same precedence. Marker builds the text to store,
 * Restore flags a marker lost on reload, and the two Text methods return Polish log labels.
 * SelfTest pins down each precedence case.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using BepInEx.Configuration;
using Jotunn.Managers;
using Jotunn.Utils;

namespace MagiaRuniczna
{
    // Wybór wariantu Krainy przez znacznik "mr_kraina N" w wierszach configu profilu:
    //   1 — dawny teren,
    //   2 — teren + niższe ściany,
    //   3 — teren + niższe ściany + mniejszy obszar,
    //   4 — teren + niższe ściany + jeszcze mniejszy obszar.
    internal static class MagiaKraina4203Rules
    {
        /// <summary>
        /// ParseOne compares this word case-insensitively.
        /// </summary>
        internal const string Key = "mr_kraina";

        /// <summary>
        /// Variant numbers are ordered, so IsSmall, IsSmaller and every clamp use &gt;=
        /// comparisons; 0 means no Kraina.
        /// </summary>
        internal const int None = 0;
        internal const int Old = 1;
        internal const int Relief = 2;
        internal const int Small = 3;
        internal const int Smaller = 4;

        // Skąd bierze się decyzja.
        internal const int SrcNone = 0;   // brak znacznika, świat spoza list
        internal const int SrcMarker = 1; // znacznik wiersza profilu
        internal const int SrcNew = 2;    // nowy świat — host dopisuje znacznik
        internal const int SrcList = 3;   // świat z listy biomu — migracja

        // Tekst znacznika do wiersza configu.
        internal static string Marker(int variant)
        {
            // Clamps into 1–4: 0 or negative values give "mr_kraina 1", and 5 or above give
            // "mr_kraina 4".
            return Key + " " + (variant >= Smaller ? Smaller
                : variant >= Small ? Small
                : variant >= Relief ? Relief : Old);
        }

        internal static bool IsSmall(int variant)
        {
            // True for both 3 and 4, because variant 4 shrinks the area further than 3.
            return variant >= Small;
        }

        internal static bool IsSmaller(int variant)
        {
            return variant >= Smaller;
        }

        // Najwyższy znacznik z listy wierszy; brak = 0.
        internal static int Parse(IList<string> keys)
        {
            if (keys == null) return None;
            int best = None;
            foreach (string raw in keys)
            {
                // The highest value wins regardless of order, so {"mr_kraina 1", "mr_kraina 2"}
                // gives 2. Lines that are not markers give 0 and never lower the result.
                int v = ParseOne(raw);
                if (v > best) best = v;
            }
            return best;
        }

        // Słowo "mr_kraina" (bez względu na wielkość liter); argument brakujący,
        // nieparsowalny albo mniejszy od 2 daje 1, większy od 4 daje 4.
        internal static int ParseOne(string k)
        {
            if (string.IsNullOrEmpty(k)) return None;
            // The line is trimmed first, so leading spaces are allowed. Only a space splits the
            // word from its argument, so a tab after the word leaves the whole line as the word,
            // which does not match and gives 0.
            string t = k.Trim();
            int space = t.IndexOf(' ');
            string word = space <= 0 ? t : t.Substring(0, space);
            // The word must match exactly, so "mr_krainax 2" returns 0.
            if (!string.Equals(word, Key, StringComparison.OrdinalIgnoreCase)) return None;
            // Takes everything after the first space and trims it, so extra spaces before the
            // number do no harm.
            string arg = space <= 0 ? "" : t.Substring(space + 1).Trim();
            int n;
            // Integer parse with the invariant culture. "mr_kraina", "mr_kraina abc" and
            // "mr_kraina 0" all become 1.
            if (!int.TryParse(arg, NumberStyles.Integer, CultureInfo.InvariantCulture, out n) || n < Relief) return Old;
            // Larger values fold into the top variant, so 7 gives 4.
            return n < Small ? Relief : n < Smaller ? Small : Smaller;
        }

        // Decyzja serwera: wariant 0-4, źródło decyzji i czy dopisać znacznik.
        internal static int Decide(int marker, bool listed, bool reliefListed, bool isNew, bool host,
            out int source, out bool add)
        {
            add = false;
            // A marker outranks everything else: marker 1 with both lists set still gives 1, and
            // nothing is written back. Values above 4 are clamped to 4 here as well.
            if (marker > None)
            {
                source = SrcMarker;
                return marker >= Smaller ? Smaller
                    : marker >= Small ? Small
                    : marker >= Relief ? Relief : Old;
            }
            // A new world without a marker gets the smallest variant, even when it is on the biome
            // list. Only the host is told to add the marker.
            if (isNew) { source = SrcNew; add = host; return Smaller; }
            // For a listed existing world, the relief list chooses 2 over 1, and the host writes
            // the matching marker as a migration.
            if (listed)
            {
                source = SrcList;
                add = host;
                return reliefListed ? Relief : Old;
            }
            // The relief list alone, without the biome list, gives no Kraina.
            source = SrcNone;
            return None;
        }

        // Efektywne ustawienia na kliencie; znacznik wygrywa z listami.
        internal static void Effective(int marker, bool listed, bool reliefListed, out bool on, out bool relief)
        {
            // Markers 2, 3 and 4 all turn relief on. These two flags carry no area size.
            if (marker > None) { on = true; relief = marker >= Relief; }
            else { on = listed; relief = listed && reliefListed; }
        }

        // Świat miał znacznik, a po doczytaniu configu go nie ma.
        internal static bool Restore(int before, IList<string> after)
        {
            // For example, before = 2 with reloaded lines {"preset hard"} gives true. A world that
            // never had a marker never triggers this.
            return before > None && Parse(after) == None;
        }

        internal static string SourceText(int source, bool added)
        {
            // Unknown source values fall through to the no-marker text. The added flag changes the
            // text only for new and listed worlds.
            switch (source)
            {
                case SrcMarker: return "znacznik świata";
                case SrcNew: return "nowy świat" + (added ? " – znacznik dopisany do świata" : "");
                case SrcList: return "lista configu" + (added ? " – znacznik dopisany do świata (migracja)" : "");
                default: return "brak znacznika, świat spoza list";
            }
        }

        internal static string VariantText(int v)
        {
            switch (v)
            {
                case Old: return "Kraina, dawny teren";
                case Relief: return "Kraina + niższe ściany";
                case Small: return "Kraina + niższe ściany, mniejszy obszar (0.42.206)";
                // 0, negative values and any other value outside 1–3 below 4 print "bez Krainy"; 4
                // and above share the smallest-area text.
                default:
                    return v >= Smaller
                        ? "Kraina + niższe ściany, obszar o 35% mniejszy niż 3 (0.42.210)"
                        : "bez Krainy";
            }
        }

        /// <summary>
        /// Covers Marker clamping, the size flags, parsing, every Decide precedence branch, the
        /// client flags, Restore and the labels, and stops at the first mismatch.
        /// </summary>
        internal static bool SelfTest(out string why)
        {
            why = null;
            if (Marker(Old) != "mr_kraina 1" || Marker(Relief) != "mr_kraina 2" || Marker(Small) != "mr_kraina 3"
                || Marker(Smaller) != "mr_kraina 4" || Marker(5) != "mr_kraina 4")
            { why = "tekst znacznika"; return false; }
            if (IsSmall(Old) || IsSmall(Relief) || !IsSmall(Small) || IsSmall(None) || !IsSmall(Smaller))
            { why = "mała Kraina tylko przy znaczniku 3/4"; return false; }
            if (IsSmaller(Small) || !IsSmaller(Smaller) || IsSmaller(Relief))
            { why = "znacznik 4 (0.42.210)"; return false; }
            if (Parse(null) != None || Parse(new List<string>()) != None
                || Parse(new List<string> { "playerdamage 50", "preset normal", "mr_krainax 2", "nomap" }) != None)
            { why = "brak znacznika"; return false; }
            if (Parse(new List<string> { "nomap", "mr_kraina 2" }) != 2
                || Parse(new List<string> { "MR_Kraina 1" }) != 1
                || Parse(new List<string> { Key }) != 1
                || Parse(new List<string> { "mr_kraina abc" }) != 1
                || Parse(new List<string> { "mr_kraina 7" }) != 4
                || Parse(new List<string> { "mr_kraina 3" }) != 3
                || Parse(new List<string> { "mr_kraina 4" }) != 4
                || Parse(new List<string> { "mr_kraina 1", "mr_kraina 2" }) != 2)
            { why = "odczyt znacznika"; return false; }

            int src;
            bool add;
            if (Decide(2, false, false, false, true, out src, out add) != 2 || src != SrcMarker || add)
            { why = "znacznik 2"; return false; }
            if (Decide(1, true, true, false, true, out src, out add) != 1 || src != SrcMarker || add)
            { why = "znacznik 1 mimo list"; return false; }
            if (Decide(3, false, false, false, true, out src, out add) != 3 || src != SrcMarker || add)
            { why = "znacznik 3 zostaje (nie 4)"; return false; }
            if (Decide(4, false, false, false, true, out src, out add) != 4 || src != SrcMarker || add)
            { why = "znacznik 4"; return false; }
            if (Decide(2, true, true, true, true, out src, out add) != 2 || src != SrcMarker || add)
            { why = "znacznik 2 zostaje (nie 3)"; return false; }
            if (Decide(0, false, false, true, true, out src, out add) != 4 || src != SrcNew || !add)
            { why = "nowy świat"; return false; }
            if (Decide(0, true, false, true, true, out src, out add) != 4 || src != SrcNew || !add)
            { why = "nowy świat z listy biomu (0.42.200)"; return false; }
            if (Decide(0, true, false, false, true, out src, out add) != 1 || src != SrcList || !add)
            { why = "migracja – dawny teren (KrainaGrzybniTest)"; return false; }
            if (Decide(0, true, true, false, true, out src, out add) != 2 || src != SrcList || !add)
            { why = "migracja – niższe ściany"; return false; }
            if (Decide(0, false, true, false, true, out src, out add) != 0 || src != SrcNone || add)
            { why = "sama lista ścian bez biomu"; return false; }
            if (Decide(0, false, false, false, true, out src, out add) != 0 || src != SrcNone || add)
            { why = "stary świat"; return false; }
            // With host set to false the variant stays the same, but add is never set.
            if (Decide(0, true, true, false, false, out src, out add) != 2 || add)
            { why = "klient nie dopisuje"; return false; }

            bool on, relief;
            Effective(2, false, false, out on, out relief);
            if (!on || !relief) { why = "klient: znacznik 2"; return false; }
            Effective(3, false, false, out on, out relief);
            if (!on || !relief) { why = "klient: znacznik 3 (niższe ściany)"; return false; }
            Effective(1, true, true, out on, out relief);
            if (!on || relief) { why = "klient: znacznik 1 wygrywa"; return false; }
            Effective(0, true, false, out on, out relief);
            if (!on || relief) { why = "klient: lista biomu"; return false; }
            Effective(0, false, true, out on, out relief);
            if (on || relief) { why = "klient: sama lista ścian"; return false; }

            if (!Restore(2, new List<string> { "preset hard" })
                || Restore(2, new List<string> { "mr_kraina 2" })
                || Restore(0, new List<string>()))
            { why = "oddanie znacznika"; return false; }
            if (SourceText(SrcList, true).IndexOf("migracja", StringComparison.Ordinal) < 0
                || VariantText(None) != "bez Krainy")
            { why = "teksty"; return false; }
            return true;
        }
    }
}
