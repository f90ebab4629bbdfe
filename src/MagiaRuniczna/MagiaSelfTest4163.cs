/*
 * Runs four rules self-tests (lamps, pedestal and steel, ore icons, steel icons), then makes
 * substring checks over the lamp, panel, recipe, pedestal, star metal look and energy flow sources
 * from src. Each check either requires a snippet or requires its absence. Several match a whole
 * line of code exactly and fail on any reformatting of it. The method returns true only if no
 * check failed.
 */
using System;
using System.Collections.Generic;

namespace MagiaRuniczna
{
    /// <summary>
    /// Samotest 0.41.63: latarnie z własną barwą i kluczami ZDO, Trójkamień ze swoimi materiałami,
    /// przepisy na stali rytuału, piedestał i ikony rudy i sztabki. Bez prefabu i Jotunn żywego świata.
    /// </summary>
    internal static class MagiaSelfTest4163
    {
        /// <summary>
        /// CRLF becomes LF and null becomes "" before matching.
        /// </summary>
        private static string N(string s) { return (s ?? "").Replace("\r\n", "\n"); }

        internal static bool Run(Dictionary<string, string> src, out string detail, out int checks)
        {
            int n = 0, fail = 0;
            var sb = new System.Text.StringBuilder();
            void T(bool ok, string k) { n++; if (!ok) { fail++; sb.Append("[FAIL] ").Append(k).Append("; "); } }
            // A missing file reads as "", failing the positive checks.
            string Get(string m) { string t; return src != null && src.TryGetValue(m, out t) ? N(t) : ""; }

            // 1) reguły rozdzielone
            string bl; T(MagiaBudowle972Lamp4163Rules.SelfTest(out bl), "reguły latarń: " + bl);
            string bp; T(MagiaBifrostPedestal4163Rules.SelfTest(out bp), "reguły piedestału/stali: " + bp);

            // 2) latarnie
            string lam = Get("MagiaBudowle972.cs"), nlp = Get("MagiaNightLampPanel.cs");
            T(lam.Contains("EditColor => true") && !lam.Contains("mr_972_tint") && lam.Contains("MagiaBudowle972Lamp4163Rules.ZTint"),
                "972: EditColor i osobne klucze ZDO");
            // Both branches of the light colour assignment must appear verbatim, including the
            // constants and the Hue arguments.
            T(lam.Contains("if (tinted) Light.color = tintCol;") &&
              lam.Contains("else Light.color = Cycle ? Color.HSVToRGB(MagiaBudowle972Rules.Hue(now, 0f), 0.7f, 1f) : LightColor;"),
                "domyślna barwa światła 972 jak 0.41.62");
            // "if (orb)" and "EditOrb" are searched for independently; their relative placement is
            // not checked.
            T(nlp.Contains("if (orb)") && nlp.Contains("EditOrb"), "panel efektów tylko przy kuli lampki runicznej");

            // 3) Trójkamień
            T(lam.Contains("e.Key == \"Trojkamien\"") && lam.Contains("MatTrojkamien4163") &&
              lam.Contains("MR4163_TrojkamienRune") && lam.Contains("MR4163_TrojkamienStone"), "Trójkamień: własne materiały run i kamienia");
            string rules = Get("MagiaBudowle972Rules.cs");
            // The negated part requires that the shared rules file never mentions
            // MatTrojkamien4163.
            T(rules.Contains("RuneSilver") && rules.Contains("Fam.Rune") && !rules.Contains("MatTrojkamien4163"),
                "Family() bez globalnej zmiany pod Trójkamień");
            // DimGrafitStone must be used, but not assigned directly to s_trojStone.
            T(lam.Contains("DimGrafitStone") && !lam.Contains("s_trojStone = DimGrafitStone"), "kamień Trójkamienia bez dodatkowego 0,62");

            // 4) stal rytuału w bramkach i dekoracjach
            string gw = Get("MagiaGwiezdny976Rules.cs"), eng = Get("MagiaEngineer946.Station.cs");
            // The Metal constant line is matched literally, value included.
            T(gw.Contains("KowadloKeyV4") && gw.Contains("ZadloKeyV3") &&
              gw.Contains("Steel + \":\" + KowadloMetal") &&
              gw.Contains("internal const string Metal = \"MagiaRuniczna_GwiezdnyMetal\""), "przepisy na stali, Metal = ruda");
            T(eng.Contains("KowadloKeyV4") && eng.Contains("ZadloKeyV3") && eng.Contains("MlotKeyV3"), "bindy V4/V3");
            string dek = Get("MagiaDekoracje944Rules.cs"), look = Get("MagiaWyglad955.cs");
            T(dek.Contains("MagiaBifrostPedestal4163Rules.Steel") && dek.Contains("CauldronSteel"), "kociołek + stal ×5");
            T(look.Contains("m_showBasicRecipies = false"), "kociołek bez podstawowych przepisów gry");

            // 5) piedestał i Bifrost ×3
            string bf = Get("MagiaBifrostPedestalRules.cs"), boot = Get("MagiaBifrostBoot.cs"), bpi = Get("MagiaBifrostPiece.cs");
            T(bf.Contains("MagiaBifrostPedestal4163Rules.Steel") && boot.Contains("PedestalRecipeKeyV2") && bpi.Contains("MagiaBifrostPedestal4163Rules.BifrostSteel"),
                "Bifrost i piedestał + stal ×3, nowy klucz V2");

            // 5b) piedestał 0.41.64: żyłkowanie tylko kamienia, wir na kapli kamienia
            string pl = Get("MagiaBifrostPedestalLook.cs"), pm = Get("MagiaBifrostPedestalModel.cs");
            // The look must reference the 4164 stone scale and contain the exact start of the gold
            // and iron ternary.
            T(pl.Contains("MagiaBifrostPedestal4164Rules.StoneScaleU") && pl.Contains("StoneBump") && pl.Contains("TryGameStoneTex") &&
              pl.Contains("gold ? 0.12f : (iron ? 0.08f"), "tylko kamień piedestału: kafel 2,1, bump, tekstura z gry");
            T(!pl.Contains("EnrichStone4163(albedo)") && pm.Contains("BowlU") && pm.Contains("swirlCap") && pm.Contains("RecalculateTangents"),
                "bez 4× żyłkowania; wir na kapli kamienia, szew misy zostaje");

            // 6) ikony rudy i sztabki
            string star = Get("MagiaStarMetalLook.cs");
            // Requires the FromVanilla(true) call and the literal "return From(model, false)".
            T(star.Contains("FromVanilla(true)") && star.Contains("MagiaStarMetalIcon4163Rules.TintOre") &&
              star.Contains("CopperOre") && star.Contains("return From(model, false)"), "ruda z waniliowego CopperOre, sztabka z modelu");
            T(star.Contains("static Texture2D MakeBarBand") && star.Contains("static Material StyleBar") &&
              star.Contains("s_barBand = MakeBarBand(256)"), "świat (StyleBar/MakeBarBand) bez zmian");
            T(star.Contains("RenderWorldBar") && star.Contains("SampleWorldBar"), "ikona sztabki z tekstury świata");
            string ir; T(MagiaStarMetalIcon4163Rules.SelfTest(out ir), "reguły ikon rudy: " + ir);
            string ir4; T(MagiaStarSteel4164Rules.SelfTest(out ir4), "reguły ikon stali: " + ir4);

            // 7) test przepływu domyślnie wyłączony
            string fl = Get("MagiaEnergyFlowRules.cs");
            // Both the default value and the key name must appear in the flow rules file.
            T(fl.Contains("DefaultTestOn = false") && fl.Contains("PrzeplywTestWlaczonyV1"), "DefaultTestOn = false, ten sam klucz");

            // detail is either "N testów" or the FAIL labels.
            checks = n; detail = fail == 0 ? n + " testów" : sb.ToString();
            return fail == 0;
        }
    }
}
