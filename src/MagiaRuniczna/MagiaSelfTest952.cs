/*
 * Runs a self-test of the rune-styled decor. It calls the pure rule functions directly, then
 * searches the source texts of other files for required or forbidden fragments, then checks
 * version stamps and both changelogs. Every check goes through the local T, which counts it and
 * records the name of any that fails. Run returns true only when nothing failed. It reports the
 * number of checks and either "ok" or the joined failure names.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace MagiaRuniczna
{
    internal static class MagiaSelfTest952
    {
        /// <summary>
        /// Maps null to an empty string and CRLF to LF, so substring checks give the same result
        /// whatever the line endings; "a\r\nb" becomes "a\nb".
        /// </summary>
        private static string N(string s)
        {
            return (s ?? "").Replace("\r\n", "\n");
        }

        // Czy tekst ma wersję 0.40.<from>..0.40.<to> (pierwsze trafienie kończy szukanie).
        private static bool AnyAtLeast(string text, int from, int to)
        {
            // The upper bound is inclusive. If from is greater than to, the loop never runs and
            // the result is false.
            for (int v = from; v <= to; v++)
                if (MagiaVersionStamp.AtLeast(text, "0.40." + v)) return true;
            return false;
        }

        /// <summary>
        /// src maps file names to their source text and may be null. The other texts may also be
        /// null. checks receives how many T calls were made.
        /// </summary>
        internal static bool Run(Dictionary<string, string> src, string changelog, string devChangelog,
            string csproj, out string detail, out int checks)
        {
            int n = 0;
            int fail = 0;
            var sb = new StringBuilder();

            // Failures are appended in call order as "FAIL name; ", and that text becomes detail.
            void T(bool ok, string name)
            {
                n++;
                if (!ok)
                {
                    fail++;
                    sb.Append("FAIL ").Append(name).Append("; ");
                }
            }

            string G(string name)
            {
                string text;
                // A null dictionary or a missing key yields an empty string. Positive Contains
                // checks on it then fail, while negated ones pass.
                if (src == null || !src.TryGetValue(name, out text)) return "";
                return N(text);
            }

            // Normalized once here, so the version, Contains and Regex checks below all see
            // LF-only text.
            changelog = N(changelog);
            devChangelog = N(devChangelog);
            csproj = N(csproj);

            // Each of these nine prefabs must get a style other than Brak.
            string[] targets =
            {
                "MagiaRuniczna_Palenisko944", "MagiaRuniczna_Kandelabr944", "MagiaRuniczna_Latarnia944",
                "MagiaRuniczna_Sztandar944", "MagiaRuniczna_Czaszki944", "MagiaRuniczna_Kosci944",
                "MagiaRuniczna_Mozdzierz944", "MagiaRuniczna_Misa944", "MagiaRuniczna_Polka944"
            };

            foreach (string prefab in targets)
                T(MagiaRunWyglad952Rules.StyleOf(prefab) != MagiaRunWyglad952Rules.Style.Brak, "styl dla " + prefab);

            // Both prefabs must map to Brak.
            T(MagiaRunWyglad952Rules.StyleOf("MagiaRuniczna_Kociolek944") == MagiaRunWyglad952Rules.Style.Brak
                && MagiaRunWyglad952Rules.StyleOf("MagiaRuniczna_Grimoire944") == MagiaRunWyglad952Rules.Style.Brak,
                "własne modele (kociołek, Grimoire) bez zmian");

            // Counts every catalog entry whose prefab gets a style. The count must equal the nine
            // targets.
            int inCatalog = 0;
            foreach (var entry in MagiaDekoracje944Rules.All)
                if (MagiaRunWyglad952Rules.StyleOf(entry.Prefab) != MagiaRunWyglad952Rules.Style.Brak)
                    inCatalog++;
            T(inCatalog == targets.Length, "wszystkie cele są w katalogu 944 (" + inCatalog + ")");

            // The bowl's first candidate must be "Candle_resin", and the item name "bowl" must not
            // be offered at all.
            string[] bowlBases = MagiaRunWyglad952Rules.BaseCandidates("MagiaRuniczna_Misa944", "bowl");
            T(bowlBases.Length != 0 && bowlBases[0] == "Candle_resin" && Array.IndexOf(bowlBases, "bowl") < 0,
                "misa: baza z Piece (nie przedmiot bowl)");

            // The given vanilla name must come first, with "jute_carpet" somewhere later as a
            // fallback.
            string[] carpetBases = MagiaRunWyglad952Rules.BaseCandidates("MagiaRuniczna_Dywan944", "piece_jute_carpet");
            T(Array.IndexOf(carpetBases, "jute_carpet") >= 0 && carpetBases[0] == "piece_jute_carpet",
                "dywany: zapas jute_carpet / rug_*");

            // Opaska 512x64, 12 run na szerokości.
            const float runeWidth = 512f / 12f;
            // Each of the 12 columns is about 42.67 texels wide. Gold is counted in rows 14..50,
            // which is 37 rows, and a rune counts as visible above 30 gold texels.
            int visibleRunes = 0;
            for (int rune = 0; rune < 12; rune++)
            {
                int goldInRune = 0;
                // Truncated bounds tile columns 0..511 with no gap or overlap. Rune 0 covers
                // 0..41, rune 1 covers 42..84, and rune 11 covers 469..511.
                for (int u = (int)(rune * runeWidth); u < (int)((rune + 1) * runeWidth); u++)
                    for (int v = 14; v <= 50; v++)
                        if (MagiaRunWyglad952Rules.BandGold(u, v)) goldInRune++;
                if (goldInRune > 30) visibleRunes++;
            }

            // Counts gold over all 32768 texels. The share must lie strictly between 0.08 and 0.4,
            // which is 2622 to 13107 texels.
            int goldTotal = 0;
            for (int v = 0; v < 64; v++)
                for (int u = 0; u < 512; u++)
                    if (MagiaRunWyglad952Rules.BandGold(u, v)) goldTotal++;
            float goldShare = (float)goldTotal / (512 * 64);

            T(visibleRunes == 12, "12 run widocznych w opasce (" + visibleRunes + ")");
            T(goldShare > 0.08f && goldShare < 0.4f,
                "złoto to inkrustacja, nie cała opaska (" + goldShare.ToString("0.00") + ")");
            // At column 100, row 7 must be gold, while rows 2 and 11 must not be.
            T(MagiaRunWyglad952Rules.BandGold(100, 7) && !MagiaRunWyglad952Rules.BandGold(100, 2)
                && !MagiaRunWyglad952Rules.BandGold(100, 11), "złote linie brzegowe, grafitowy brzeg (bez obrysu/halo)");
            T(MagiaRunWyglad952Rules.Runes.Length == 12, "12 run futharku");
            // For the arguments (0.3, 0.05), the repeat count must be 3 to 6. For (0, 1), it must
            // be exactly 1.
            T(MagiaRunWyglad952Rules.RuneRepeats(0.3f, 0.05f) >= 3 && MagiaRunWyglad952Rules.RuneRepeats(0.3f, 0.05f) <= 6
                && MagiaRunWyglad952Rules.RuneRepeats(0f, 1f) == 1, "runy nie rozciągnięte na obwodzie");

            // The sentinels lie outside any expected value, so the first sample replaces both.
            float noiseMin = 9f;
            float noiseMax = -9f;
            for (int i = 0; i < 500; i++)
            {
                // There are 500 samples at (i, 3i+1). They must stay within 0.85..1.15 with a
                // small tolerance and spread by more than 0.1, so a constant result fails.
                float value = MagiaRunWyglad952Rules.Noise(i, i * 3 + 1);
                noiseMin = Math.Min(noiseMin, value);
                noiseMax = Math.Max(noiseMax, value);
            }
            T(noiseMin >= 0.8499f && noiseMax <= 1.1501f && noiseMax - noiseMin > 0.1f, "szum grafitu w zakresie");

            // Each built profile must pass. The final hand-made array, which starts with a
            // negative value, must be rejected.
            T(MagiaRunWyglad952Rules.ProfileValid(MagiaRunWyglad952Rules.BowlProfile())
                && MagiaRunWyglad952Rules.ProfileValid(MagiaRunWyglad952Rules.BandProfile(0.3f, 0.05f, 0.01f))
                && MagiaRunWyglad952Rules.ProfileValid(MagiaRunWyglad952Rules.PlinthProfile(0.4f, 0.1f))
                && MagiaRunWyglad952Rules.ProfileValid(MagiaRunWyglad952Rules.FlaskProfile(0.14f))
                && MagiaRunWyglad952Rules.ProfileValid(MagiaRunWyglad952Rules.CrystalProfile(0.03f, 0.2f))
                && !MagiaRunWyglad952Rules.ProfileValid(new float[] { -1f, 0f, 1f, 1f, 0f, 2f }),
                "profile toczone poprawne");

            // Profiles are flat pairs read at even index i and i+1. The largest first value,
            // doubled, must be 0.45..0.6, and the largest second value must be 0.18..0.25.
            float[] bowl = MagiaRunWyglad952Rules.BowlProfile();
            float bowlRadius = 0f;
            float bowlHeight = 0f;
            for (int i = 0; i < bowl.Length; i += 2)
            {
                bowlRadius = Math.Max(bowlRadius, bowl[i]);
                bowlHeight = Math.Max(bowlHeight, bowl[i + 1]);
            }
            T(bowlRadius * 2f > 0.45f && bowlRadius * 2f < 0.6f && bowlHeight > 0.18f && bowlHeight < 0.25f,
                "misa Ø ~0,52 m, wys. ~0,21 m");

            // CrystalH(3) must be at most 0.32, CrystalH(0.1) at least 0.1, and WrapRadius(0.8)
            // above 0.4.
            T(MagiaRunWyglad952Rules.CrystalH(3f) <= 0.32f && MagiaRunWyglad952Rules.CrystalH(0.1f) >= 0.1f
                && MagiaRunWyglad952Rules.WrapRadius(0.8f) > 0.4f, "dodatki w skali obiektu");
            // Takes the larger of GoldEmission[0], GlassEmission[0] and GlassEmission[2]; it must
            // not exceed 0.45.
            T(Math.Max(MagiaRunWyglad952Rules.GoldEmission[0],
                    Math.Max(MagiaRunWyglad952Rules.GlassEmission[0], MagiaRunWyglad952Rules.GlassEmission[2])) <= 0.45f,
                "emisja w skali gry");
            T(MagiaRunWyglad952Rules.Graphite[0] < 0.25f && MagiaRunWyglad952Rules.Gold[0] > 0.7f
                && MagiaRunWyglad952Rules.DarkMul[2] > MagiaRunWyglad952Rules.DarkMul[0],
                "grafit, złoto, przyciemnienie w stronę fioletu");
            // The two names must count as flame and "brazier_bronze" must not.
            T(MagiaRunWyglad952Rules.IsFlame("vfx_FireAddFire") && MagiaRunWyglad952Rules.IsFlame("lavalantern_glass")
                && !MagiaRunWyglad952Rules.IsFlame("brazier_bronze"), "płomień i szkło nie są przyciemniane");

            // The checks from here on search source text, so they depend on src holding these
            // exact file names.
            string look = G("MagiaRunWyglad952.cs");
            string decor = G("MagiaDekoracje944.cs");
            string plugin = G("MagiaRunicznaPlugin.cs");

            // && binds tighter than ||. Either the FirstExisting call together with the Piece null
            // check is present, or the FirstPiece call alone is.
            T(decor.Contains("MagiaRunWyglad952.Apply(go, e)")
                && (decor.Contains("FirstExisting(MagiaRunWyglad952Rules.BaseCandidates(e.Prefab, e.Vanilla))")
                        && decor.Contains("GetComponent<Piece>() == null")
                    || decor.Contains("FirstPiece(MagiaRunWyglad952Rules.BaseCandidates(e.Prefab, e.Vanilla))")),
                "wpięte w MakeDecor, baza z Piece");
            T(look.Contains("m.shader.name != \"Custom/Piece\"") && look.Contains("MagiaShader949.IsBadVanilla(m)")
                && !look.Contains("Shader.Find(\"Standard\")"), "materiał z gry tylko Custom/Piece z teksturą, nie śnieg");
            T(!look.Contains("SetColors(") && !look.Contains(".colors =") && !look.Contains("colors32"),
                "bez kolorów wierzchołków (VertexLit)");
            // The "i <= sides" loop may live either in this file or in MagiaGeom953Rules.cs. The
            // UV and normal calls must be in this file.
            T((look.Contains("i <= sides") || G("MagiaGeom953Rules.cs").Contains("i <= sides"))
                && look.Contains("SetUVs(0, uv)") && look.Contains("SetNormals(nr)"),
                "własne siatki z UV i zdublowanym szwem");
            T(look.Contains("MagiaFit951.Measure(go.transform, go.transform, out b)")
                && look.Contains("MagiaFit951.Measure(go.transform, go.transform, out a)"),
                "dodatki rozmieszczone z pomiaru siatek, log przed/po");
            T(look.Contains("\"_EmissionMap\"") && look.Contains("BandEmissionNoMap"), "emisja run z mapy albo bardzo słaba");
            T(look.Contains("LightShadows.None") && look.Contains("R.LightLerp"), "światło fioletowe, bez cieni");
            T(!look.Contains("Outline") && !look.Contains("Halo") && !look.Contains("LineRenderer"), "bez obrysów i halo");
            // Only the rules file may hold the "RunicznyWygladV1" literal, and the plugin must
            // call Bind with Config.
            T(plugin.Contains("MagiaRunWyglad952.Bind(Config)") && !look.Contains("RunicznyWygladV1")
                && G("MagiaRunWyglad952Rules.cs").Contains("KOn = \"RunicznyWygladV1\""), "nowy klucz V1");
            // Both the project file and the plugin must stamp 0.40.952, or both must stamp some
            // version from 953 to 990.
            T(MagiaVersionStamp.AtLeast(csproj, "0.40.952") && MagiaVersionStamp.AtLeast(plugin, "0.40.952")
                || AnyAtLeast(csproj, 953, 990) && AnyAtLeast(plugin, 953, 990), "wersja 0.40.952");
            // The 951 heading must exist and must not start the text. The 952 heading only has to
            // appear somewhere.
            T(devChangelog.Contains("## 0.40.952") && devChangelog.IndexOf("## 0.40.951", StringComparison.Ordinal) > 0,
                "dev CHANGELOG: 952 na górze");
            // The regex rejects any three dot-separated digit groups, such as "1.2.3".
            T(changelog.Length < 5000 && changelog.Contains("złotymi runami")
                && !Regex.IsMatch(changelog, "\\d+\\.\\d+\\.\\d+"), "CHANGELOG paczki: runiczny wystrój, < 5000, bez numerów");

            // Both out values are assigned only here, after every check has run.
            checks = n;
            detail = fail == 0 ? "ok" : sb.ToString();
            return fail == 0;
        }
    }
}
