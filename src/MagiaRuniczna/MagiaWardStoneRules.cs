/*
 * Holds the ward stone's names, tokens, default recipe, hover texts and layout sizes. Small pure
 * functions turn these into hover text, glyph visibility, recipe entries and craft-card row
 * positions. None of it touches game objects, so SelfTest checks each function against fixed
 * inputs and reports the names of the checks that fail.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace MagiaRuniczna
{
    // Kamień strażniczy — stałe, teksty i czyste formuły (bez Unity).
    internal static class MagiaWardStoneRules
    {
        internal const string PrefabName = "MagiaRuniczna_WardStone";
        internal const string PiecePrefab = "MagiaRuniczna_WardGun";
        internal const string Token = "$item_magiaruniczna_wardstone";
        internal const string TokenKey = "item_magiaruniczna_wardstone";
        internal const string DisplayName = "Runiczny kamień strażniczy";
        // nazwa kamienia bez runy
        internal const string PlainName = "Runiczny kamień strażniczy";
        internal const string PieceToken = "$piece_magiaruniczna_wardgun";
        internal const string PieceTokenKey = "piece_magiaruniczna_wardgun";
        internal const string PieceName = "Runiczny kamień strażniczy";
        internal const string BaseItem = "Crystal";
        internal const string BasePiece = "guard_stone";
        /// <summary>
        /// The custom-data key that MagiaWardStone reads and writes for the engraved rune.
        /// </summary>
        internal const string KeyRune = "MR_WardRune";
        /// <summary>
        /// Comma-separated name:count pairs, parsed by Recipe.
        /// </summary>
        internal const string RecipeDefault = "FineWood:10,GreydwarfEye:5,SurtlingCore:1";
        internal const float CapDefault = 400f;
        internal const float GlyphHeight = 2.15f;

        internal const string HoverHint = "[E] włącz / wyłącz\n[E przytrzymaj] Ładuj";
        internal const string HoverNeedRune = "Najpierw wyryj Moc Strażnika w stacji run.";
        internal const string HowTo = "Działa: w Kręgu (Tworzenie) zrób Kamień strażniczy z materiałów, w Zaklinaniu wyryj Moc Strażnika (jedna z 24 run), potem użyj przedmiotu z ekwipunku lub paska. Możesz również stawiać młotkiem. Krótkie E = bańka, przytrzymaj E = ładuj Zapas.";
        internal const string Note = "Uwaga: 1 runa na kamień, najwyżej 5 kamieni z Mocą na gracza. Rozbiórka oddaje kamień (z runą, jeśli była) – pełny koszt craftu.";

        // Układ sekcji craftu: margines, wysokość wiersza, odstęp między
        // wierszami.
        internal const float LayoutPadIn = 10f;
        internal const float LayoutKindRowH = 38f;
        internal const float LayoutKindRowGap = 3f;

        internal static string HoverMoc(string runeName, float zapas, float cap)
        {
            var c = CultureInfo.InvariantCulture;
            // Both numbers are truncated to int in the invariant culture. For example, zapas 83.9
            // with cap 400 gives "Zapas 83/400 Y".
            return "Moc Strażnika: " + runeName + " • Zapas " + ((int)zapas).ToString(c) + "/" + ((int)cap).ToString(c) + " Y";
        }

        // 1 gdy kamień ma runę, bańka jest włączona i jest zapas; inaczej 0.
        internal static float GlyphFade(bool hasRune, bool wardOn, float zapas)
        {
            // Zapas must exceed 0.001, so both zero and tiny leftover values give 0.
            return (hasRune && wardOn && zapas > 0.001f) ? 1f : 0f;
        }

        // Glif istnieje, gdy kamień ma runę.
        internal static bool GlyphShouldExist(bool hasRune)
        {
            return hasRune;
        }

        internal static List<KeyValuePair<string, int>> Recipe(string text)
        {
            var list = new List<KeyValuePair<string, int>>();
            if (string.IsNullOrEmpty(text)) return list;
            // Splits on ',' or ';' and skips empty parts. A part is kept only if it has exactly
            // one ':' and a positive integer count. For example, "A:2;B:0,C" yields only ("A", 2).
            foreach (string part in text.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var kv = part.Split(':');
                int n;
                if (kv.Length == 2 && int.TryParse(kv[1].Trim(), out n) && n > 0)
                    list.Add(new KeyValuePair<string, int>(kv[0].Trim(), n));
            }
            return list;
        }

        // Dwa wiersze (serce i kamień) wyrównane do dołu karty. Zwraca,
        // czy mieszczą się w karcie; false -> brak miejsca.
        internal static bool CraftExtraLayoutOk(float cardH, float sc, out float heartY, out float wardY)
        {
            heartY = wardY = 0f;
            // Cards shorter than 120 scaled units are rejected, and both outputs stay 0.
            if (cardH < 120f * sc) return false;
            float rowH = LayoutKindRowH * sc;
            float heartGap = LayoutKindRowGap * sc;
            float pad = LayoutPadIn * sc;
            // Rows stack from the bottom: the ward row sits on the bottom padding, and the heart
            // row sits one gap above it. Example with cardH 762 and sc 1: wardY = 762 − 10 − 38 =
            // 714, and heartY = 714 − 3 − 38 = 673.
            wardY = cardH - pad - rowH;
            heartY = wardY - heartGap - rowH;
            // Each bound allows half a unit of slack to absorb float rounding.
            return heartY >= pad - 0.5f && heartY + rowH <= wardY + 0.5f && wardY + rowH <= cardH - pad + 0.5f;
        }

        internal static bool SelfTest(out string detail)
        {
            var bad = new List<string>();
            // T records the name of every failing check instead of stopping at the first one.
            Action<bool, string> T = (c, n) => { if (!c) bad.Add(n); };

            T(PrefabName == "MagiaRuniczna_WardStone", "prefab");
            T(HoverMoc("Wunjo", 83f, CapDefault) == "Moc Strażnika: Wunjo • Zapas 83/400 Y", "hover moc");
            T(GlyphFade(true, true, 83f) == 1f && GlyphFade(true, false, 83f) == 0f && GlyphFade(true, true, 0f) == 0f
              && GlyphFade(false, true, 10f) == 0f, "glyph fade");
            T(GlyphShouldExist(true) && !GlyphShouldExist(false), "glyph exists");

            var r = Recipe(RecipeDefault);
            T(r.Count == 3 && r[0].Key == "FineWood" && r[0].Value == 10 && r[1].Key == "GreydwarfEye"
              && r[2].Key == "SurtlingCore", "przepis");
            T(HowTo.IndexOf("działko", StringComparison.OrdinalIgnoreCase) < 0 && HowTo.Contains("Tworzenie") && HowTo.Contains("Zaklinaniu"), "teksty/cap");
            T(HoverHint.Contains("[E przytrzymaj]") && HoverHint.Contains("Ładuj"), "hint");

            float hy, wy;
            // At a height of 762 and scale 1, the heart row at 673 and the ward row at 714 satisfy
            // both conditions.
            T(CraftExtraLayoutOk(762f, 1f, out hy, out wy) && hy > 600f && wy > hy, "layout Tworzenie 1920");

            detail = bad.Count == 0 ? "OK ward stone + glyph + hover" : string.Join("; ", bad.ToArray());
            return bad.Count == 0;
        }
    }
}
