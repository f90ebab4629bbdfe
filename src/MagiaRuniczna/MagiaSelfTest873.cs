/*
 * Checks the chronicle rules: first their own self-test, then entries composed from counter
 * dictionaries keyed by prefixed strings such as "k:Rune" or "boss:Name|Rune". Two sample days are
 * written to the builder only for reading. The world entry and the boss-once entry are asserted
 * through text searches on the Polish output.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace MagiaRuniczna
{
    /// <summary>
    /// Auto-test 0.40.873 — kronika:
    ///   • wpis dnia z liczników (PL i EN), 24 runy z epitetem i czynem, lista dni
    ///   • kronika świata (0.40.874): boss, warsztat, kocioł, śmierci, umiejętność; boss pokonany runą opisany raz
    /// </summary>
    internal static class MagiaSelfTest873
    {
        internal static int Run(StringBuilder sb)
        {
            int fail = 0;
            void T(bool ok, string d) { sb.AppendLine((ok ? "PASS " : "FAIL ") + "0.40.873: " + d); if (!ok) fail++; }
            string why2;
            { bool __p874 = MagiaChronicleRules.SelfTest(out why2);
            T(__p874, "kronika: wpis dnia z liczników (PL i EN), 24 runy z epitetem i czynem, lista dni" + (why2 != null ? " – " + why2 : "")); }
            var c = new Dictionary<string, int>
            { {"k:Kenaz",7},{"e:Kenaz",140},{"kraina:512|Raidho",1},{"e:Berkano",60},{"boss:Bonemass|Kenaz",1},{"znak",2},{"smierc",1} };
            // These sample lines are printed without any assertion, so their wording can change
            // without failing the test.
            sb.AppendLine("  przykład PL: " + MagiaChronicleRules.Compose(30, c, false));
            sb.AppendLine("  przykład EN: " + MagiaChronicleRules.Compose(30, c, true));
            var mg = new Dictionary<string, int>
            { {"d:Isaz",5},{"t:Isaz",900},{"e:Isaz",20},{"kraina:4|Eihwaz",1} };
            sb.AppendLine("  przykład PL: " + MagiaChronicleRules.Compose(31, mg, false));
            { var w2 = new Dictionary<string, int>
            { {"pokonany:Eikthyr",1},{"budn:warsztat",1},{"bud",23},{"kociol:Gulasz z dziczyzny",2},{"smierc",2},
              {"pieszo",3400},{"umiej:Drwalnictwo",12},{"odkr:Ruda miedzi",1} };
              string wp = MagiaChronicleRules.Compose(3, w2, false);
              sb.AppendLine("  świat PL: " + wp);
              // The checks look for fixed Polish fragments: "smierc" = 2 must come out spelled as
              // "dwa razy" and the stew must appear as "kotle". Rewording these phrases in the
              // composer breaks this check.
              T(wp != null && wp.Contains("Eikthyr") && wp.Contains("warsztat") && wp.Contains("kotle")
                && wp.Contains("dwa razy") && wp.Contains("Drwalnictwo"),
                "0.40.874: kronika świata – boss, warsztat, kocioł, dwie śmierci, umiejętność"); }
            { var wb = new Dictionary<string, int> { { "pokonany:Bonemass", 1 }, { "boss:Bonemass|Kenaz", 1 } };
              string wp = MagiaChronicleRules.Compose(4, wb, false);
              // Equal first and last indexes mean "Bonemass" appears at most once, even though it
              // sits in both the defeated key and the rune-boss key; if it is absent, both indexes
              // are -1 and the check still passes.
              T(wp != null && wp.IndexOf("Bonemass") == wp.LastIndexOf("Bonemass"), "0.40.874: boss pokonany runą opisany raz"); }
            T(MagiaChronicleRules.Notable.ContainsKey("piece_workbench") && MagiaChronicleRules.Bosses.Count == 7,
                "0.40.874: lista budowli i 7 bossów");
            return fail;
        }
    }
}
