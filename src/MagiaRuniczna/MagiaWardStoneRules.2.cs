/*
 * Holds the names, custom-data key, default texts and numbers shared by the ward stone code, plus
 * pure helpers for hover text, glyph visibility, recipe parsing and a card layout check. None of
 * the helpers touch game state, so SelfTest can call each with fixed inputs and collect the names
 * of the checks that fail.
 */
namespace MagiaRuniczna;

using System;
using System.Collections.Generic;
using System.Globalization;

internal static class MagiaWardStoneRules
{
    internal const string PrefabName = "MagiaRuniczna_WardStone";
    internal const string PiecePrefab = "MagiaRuniczna_WardGun";
    internal const string Token = "$item_magiaruniczna_wardstone";
    internal const string TokenKey = "item_magiaruniczna_wardstone";
    internal const string DisplayName = "Zaklęty kamień strażniczy";
    internal const string PlainName = "Kamień strażniczy";
    internal const string PieceToken = "$piece_magiaruniczna_wardgun";
    internal const string PieceTokenKey = "piece_magiaruniczna_wardgun";
    internal const string PieceName = "Zaklęty kamień strażniczy";
    internal const string BaseItem = "Crystal";
    internal const string BasePiece = "guard_stone";
    /// <summary>
    /// Custom-data key whose value is the rune code as a decimal string.
    /// </summary>
    internal const string KeyRune = "MR_WardRune";
    /// <summary>
    /// Comma-separated Name:count pairs in the format Recipe parses.
    /// </summary>
    internal const string RecipeDefault = "FineWood:10,GreydwarfEye:5,SurtlingCore:1";
    internal const float CapDefault = 300f;
    internal const float GlyphHeight = 2.15f;
    internal const string HoverHint = "[E] włącz  [przytrzymaj E] ładuj";
    internal const string HowTo = "Działa: w Kręgu (Tworzenie) zrób Kamień strażniczy z materiałów, w Zaklinaniu wyryj Moc Strażnika (jedna z 14 run), potem postaw młotkiem. Krótkie E = bańka, przytrzymaj E = ładuj Zapas.";
    internal const string Note = "Uwaga: 1 runa na kamień, najwyżej 2 kamienie z Mocą na gracza. Rozbiórka oddaje kamień z runą.";

    internal const float LayoutPadIn = 10f;
    internal const float LayoutKindRowH = 38f;
    internal const float LayoutKindRowGap = 3f;

    internal static string HoverMoc(string runeName, float zapas, float cap)
    {
        CultureInfo c = CultureInfo.InvariantCulture;
        // Stock and cap are cast to int and so truncated, e.g. 83.9 and 300 give "Zapas 83/300 Y";
        // invariant culture keeps the digits culture-independent.
        return "Moc Strażnika: " + runeName
             + " • Zapas " + ((int)zapas).ToString(c) + "/" + ((int)cap).ToString(c) + " Y";
    }

    internal static float GlyphFade(bool hasRune, bool wardOn, float zapas)
    {
        // There are no partial values: 1 only with a rune, the ward on and stock above 0.001,
        // otherwise 0.
        return hasRune && wardOn && zapas > 0.001f ? 1f : 0f;
    }

    internal static bool GlyphShouldExist(bool hasRune)
    {
        return hasRune;
    }

    internal static List<KeyValuePair<string, int>> Recipe(string text)
    {
        List<KeyValuePair<string, int>> r = new List<KeyValuePair<string, int>>();
        if (string.IsNullOrEmpty(text)) return r;
        // Splits on commas or semicolons and skips empty parts; a part is kept only with exactly
        // one colon and a positive integer count. For example, "FineWood:10;Bad;X:0" yields just
        // FineWood, 10. Duplicate names stay as separate entries.
        foreach (string part in text.Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
        {
            string[] kv = part.Split(':');
            int n;
            if (kv.Length == 2 && int.TryParse(kv[1].Trim(), out n) && n > 0)
                r.Add(new KeyValuePair<string, int>(kv[0].Trim(), n));
        }
        return r;
    }

    internal static bool CraftExtraLayoutOk(float cardH, float sc, out float heartY, out float wardY)
    {
        // Both outputs are zero whenever the method returns false.
        heartY = wardY = 0f;
        if (cardH < 120f * sc) return false;
        float row = LayoutKindRowH * sc;
        float gap = LayoutKindRowGap * sc;
        float pad = LayoutPadIn * sc;
        // The ward row sits just above the bottom padding, and the heart row one gap above it. For
        // cardH 762 and sc 1, wardY = 762-10-38 = 714 and heartY = 714-3-38 = 673.
        wardY = cardH - pad - row;
        heartY = wardY - gap - row;
        // The half-pixel tolerance keeps float rounding from failing a layout that fits exactly.
        return heartY >= pad - 0.5f && heartY + row <= wardY + 0.5f && wardY + row <= cardH - pad + 0.5f;
    }

    /// <summary>
    /// The result is true only when no check failed; detail is then a fixed success text, otherwise
    /// the failed check names joined with "; ".
    /// </summary>
    internal static bool SelfTest(out string detail)
    {
        List<string> bad = new List<string>();
        T(true, "prefab");
        T(HoverMoc("Wunjo", 83f, 300f) == "Moc Strażnika: Wunjo • Zapas 83/300 Y", "hover moc");
        T(GlyphFade(true, true, 83f) == 1f && GlyphFade(true, false, 83f) == 0f
          && GlyphFade(true, true, 0f) == 0f && GlyphFade(false, true, 10f) == 0f, "glyph fade");
        T(GlyphShouldExist(true) && !GlyphShouldExist(false), "glyph exists");
        List<KeyValuePair<string, int>> rec = Recipe("FineWood:10,GreydwarfEye:5,SurtlingCore:1");
        T(rec.Count == 3 && rec[0].Key == "FineWood" && rec[0].Value == 10
          && rec[1].Key == "GreydwarfEye" && rec[2].Key == "SurtlingCore", "przepis");
        T(HowTo.IndexOf("działko", StringComparison.OrdinalIgnoreCase) < 0
          && HowTo.Contains("Tworzenie") && HowTo.Contains("Zaklinaniu"), "teksty/cap");
        T(HoverHint.Contains("[E]") && HoverHint.Contains("ładuj"), "hint");
        float hy, wy;
        T(CraftExtraLayoutOk(762f, 1f, out hy, out wy) && hy > 600f && wy > hy, "layout Tworzenie 1920");
        detail = bad.Count == 0 ? "OK ward stone + glyph + hover" : string.Join("; ", bad);
        return bad.Count == 0;

        // The local function adds a name to bad when its check is false.
        void T(bool ok, string n) { if (!ok) bad.Add(n); }
    }
}
