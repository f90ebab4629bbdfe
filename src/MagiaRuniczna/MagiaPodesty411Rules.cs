/*
 * Lists the four round platform pieces, each copied from a source floor prefab and given Polish
 * and English names and a build-menu category. SelfTest checks that list: it gathers every failed
 * rule as a message and joins the messages with semicolons. It returns true only when no rule
 * failed.
 */
using System;
using System.Collections.Generic;

namespace MagiaRuniczna
{
    /// <summary>
    /// Cztery okrągłe podesty budowane na wzór podłóg; SelfTest sprawdza, że lista
    /// jest kompletna, bez powtórzeń i z zakładką w menu budowy.
    /// </summary>
    internal static class MagiaPodesty411Rules
    {
        internal struct Spec
        {
            /// <summary>
            /// Source is the floor prefab the piece is built from; Prefab is the new piece's name
            /// and must be unique in the list.
            /// </summary>
            internal string Source, Prefab, Pl, En, Category;
        }

        internal static readonly Spec[] All = new[]
        {
            new Spec { Source = "MagiaRuniczna_Grafit_stone_floor_2x2",
                Prefab = "MagiaRuniczna_Grafit_Podest", Pl = "Grafitowy podest", En = "Graphite round platform", Category = "Rune World" },
            new Spec { Source = "MagiaRuniczna_Grafit_stone_floor",
                Prefab = "MagiaRuniczna_Grafit_PodestDuzy", Pl = "Grafitowy podest duży", En = "Large graphite round platform", Category = "Rune World" },
            new Spec { Source = "MagiaRuniczna_Fiolet_wood_floor",
                Prefab = "MagiaRuniczna_Fiolet_Podest", Pl = "Fioletowy podest", En = "Violet round platform", Category = "Rune World" },
            new Spec { Source = "MagiaRuniczna_Teczowe_wood_floor",
                Prefab = "MagiaRuniczna_Teczowe_Podest", Pl = "Jotunowy podest", En = "Jotun round platform", Category = "Rune World" },
        };

        internal static bool SelfTest(out string why)
        {
            List<string> f = new List<string>();
            HashSet<string> names = new HashSet<string>();
            if (All.Length != 4) f.Add("cztery podesty");
            foreach (Spec s in All)
            {
                if (!names.Add(s.Prefab)) f.Add("podwójny " + s.Prefab);
                // No source name may contain wood_floor_1x1.
                if (s.Source.IndexOf("wood_floor_1x1", StringComparison.Ordinal) >= 0) f.Add("za mały wzór");
                if (s.Category == null || s.Category.Length == 0) f.Add("zakładka " + s.Prefab);
            }
            bool grafit = false, fioletFura = false;
            foreach (Spec s in All)
            {
                // The large graphite platform must use exactly the Grafit stone_floor source. This
                // is an exact match, not a prefix match.
                if (s.Source == "MagiaRuniczna_Grafit_stone_floor") grafit = true;
                // Any Fiolet wood_floor source whose name contains the digit 4 fails the test.
                if (s.Source.IndexOf("Fiolet_wood_floor", StringComparison.Ordinal) >= 0
                    && s.Source.IndexOf("4", StringComparison.Ordinal) >= 0) fioletFura = true;
            }
            if (!grafit) f.Add("duży grafit ze stone_floor");
            if (fioletFura) f.Add("fiolet nie ma podłogi 4×4 w grze");
            // With no failures a fixed summary is returned; otherwise, for example, two problems
            // give "a; b".
            why = f.Count == 0 ? "4 podesty, koszt z kwadratu" : string.Join("; ", f.ToArray());
            return f.Count == 0;
        }
    }
}
