/*
 * Builds the text of the ship-flight tutorial page: Rows turns bound key names and two settings
 * into key and text pairs, Body joins them under a fixed intro line, and Example returns a
 * separate sample line.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace MagiaRuniczna
{
    /// <summary>Strona samouczka „Statek”: te same klawisze co w sterowaniu lotem statku.</summary>
    internal static class MagiaShipTutorialRules
    {
        internal struct Row { internal string Key; internal string Text; }

        /// <summary>
        /// Rows come in a fixed order (E, up, down, W / S, Shift), then the optional end and anchor
        /// rows; an empty or "None" end key leaves the end row out.
        /// </summary>
        internal static List<Row> Rows(string up, string upAlt, string down, string downAlt, string end, float shiftCostMult, bool anchorOn)
        {
            var l = new List<Row>();
            l.Add(new Row { Key = "E", Text = "stań przy sterze z Księgą w ręce" });
            l.Add(new Row { Key = Keys(up, upAlt), Text = "w górę; przytrzymany na wodzie startuje lot" });
            l.Add(new Row { Key = Keys(down, downAlt), Text = "w dół; na minimalnej wysokości przytrzymany ląduje" });
            l.Add(new Row { Key = "W / S", Text = "naprzód i wstecz jak na wodzie" });
            // The multiplier keeps at most one decimal and uses a comma, so 1.5 shows as "1,5" and
            // 2 shows as "2".
            l.Add(new Row { Key = "Shift", Text = "szybciej, koszt lotu ×" + shiftCostMult.ToString("0.#", CultureInfo.InvariantCulture).Replace('.', ',') });
            if (!string.IsNullOrEmpty(end) && end != "None")
                l.Add(new Row { Key = end, Text = "przytrzymaj 1 s: koniec lotu, statek spada" });
            if (anchorOn)
                l.Add(new Row { Key = "Ołtarz", Text = "kotwica trzyma statek w miejscu, zdejmuje się ją przy ołtarzu" });
            return l;
        }

        private static string Keys(string a, string b)
        {
            // A second key is shown only when it is bound and differs from the first, so ("Space",
            // "Space") gives "Space" and ("Space", "X") gives "Space / X".
            bool hasB = !string.IsNullOrEmpty(b) && b != "None" && b != a;
            return hasB ? a + " / " + b : a;
        }

        internal static string Body(List<Row> rows)
        {
            var sb = new StringBuilder();
            sb.Append("Lot statkiem płaci przepływ. Sterujesz przy sterze, z Księgą Run w ręce.\n");
            // With null rows only the intro line is returned; otherwise each row goes on its own
            // line as "Key – Text".
            if (rows != null)
                for (int i = 0; i < rows.Count; i++) sb.Append("\n").Append(rows[i].Key).Append(" – ").Append(rows[i].Text);
            return sb.ToString();
        }

        internal static string Example()
        {
            return "Przykład: wypłyń, przytrzymaj „w górę”, aż statek oderwie się od wody, leć nad lądem i wyląduj „w dół”.";
        }
    }
}
