/*
 * Holds a fixed table giving each mod piece or piece group its build cost and how that cost comes
 * back when the piece is removed; FormatTable turns the rows into log text. SelfTest checks that
 * the table has at least five rows and cross-checks two rules elsewhere. The ward return must be
 * allowed on a first break and refused on a repeat, and the ward stone recipe string must parse to
 * include FineWood and SurtlingCore.
 */
using System;
using System.Collections.Generic;
using System.Text;
using HarmonyLib;

namespace MagiaRuniczna
{
    /// <summary>
    /// 0.40.740: expected build-cost recovery per piece.
    /// </summary>
    internal static class MagiaPieceRecoverAudit
    {
        /// <summary>
        /// One table entry. All three fields are free text used only for display and are never
        /// parsed.
        /// </summary>
        internal struct Row
        {
            public string Piece;
            public string RecipeOrNote;
            public string RecoverPolicy;
        }

        internal static List<Row> ExpectedRows()
        {
            return new List<Row>
            {
                new Row { Piece = "MagiaRuniczna_WardGun", RecipeOrNote = "FineWood:10,GreydwarfEye:5,SurtlingCore:1 via item MagiaRuniczna_WardStone", RecoverPolicy = "ReturnItem always (rune optional); DropResources skipped; m_resources zeroed on clone" },
                new Row { Piece = "Szafa 4x4/4x2/8x8", RecipeOrNote = "Iron/Resin/Crystal (Sizes recipes)", RecoverPolicy = "m_recover=true on MagiaSzafa requirements; contents via CellBox Flush→ZDO then piece destroy drops" },
                new Row { Piece = "Kolektor", RecipeOrNote = "collector recipe", RecoverPolicy = "m_recover=true; contents flushed before destroy" },
                new Row { Piece = "Przetwornik", RecipeOrNote = "converter recipe", RecoverPolicy = "m_recover=true (MagiaConverter)" },
                new Row { Piece = "Ołtarz", RecipeOrNote = "altar recipe", RecoverPolicy = "m_recover=true (MagiaAltar)" },
                new Row { Piece = "Stacja / Krąg", RecipeOrNote = "station / circle", RecoverPolicy = "vanilla piece resources + MagiaStation recover audit" },
                new Row { Piece = "Kamień Odyna (glyph)", RecipeOrNote = "glyph energy cost only", RecoverPolicy = "no material recipe; ephemeral" }
            };
        }

        internal static bool SelfTest(out string detail)
        {
            detail = "";
            var rows = ExpectedRows();
            // ExpectedRows returns seven rows; fewer than five fails with detail "rows".
            if (rows.Count < 5) { detail = "rows"; return false; }
            // Ward may return on break, and only once.
            if (!MagiaWardReturnRules.MaySpawnReturn(true, false)) { detail = "ward may return"; return false; }
            if (MagiaWardReturnRules.MaySpawnReturn(true, true)) { detail = "ward once"; return false; }
            // The recipe literal repeats the one in the WardGun row. FineWood and SurtlingCore
            // each need a count of at least 1, and GreydwarfEye is not checked.
            var rec = MagiaWardStoneRules.Recipe("FineWood:10,GreydwarfEye:5,SurtlingCore:1");
            bool wood = false; bool core = false;
            for (int i = 0; i < rec.Count; i++)
            {
                if (rec[i].Key == "FineWood" && rec[i].Value >= 1) wood = true;
                if (rec[i].Key == "SurtlingCore" && rec[i].Value >= 1) core = true;
            }
            if (!wood || !core) { detail = "ward recipe FineWood/SurtlingCore"; return false; }
            return true;
        }

        /// <summary>
        /// Each row becomes one line, "- piece | recipe | policy", under a heading line.
        /// </summary>
        internal static string FormatTable()
        {
            var sb = new StringBuilder();
            sb.AppendLine("MagiaPieceRecoverAudit 0.40.740:");
            foreach (var r in ExpectedRows())
                sb.AppendLine("- " + r.Piece + " | " + r.RecipeOrNote + " | " + r.RecoverPolicy);
            return sb.ToString();
        }
    }
}
