/*
 * Holds the text and the result shape for mr_test. Wynik rows built by MagiaTestGra are counted
 * and formatted by Raport, with Krotko shortening each description. NaszMaterial and
 * ZakazanyDlaNaszego decide the material-shader check, and LightAtStart, through HeavyAtStart,
 * picks the start-up subset of rule self-tests. SelfTest checks these helpers against fixed cases
 * and is itself found and run by the rule pass.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace MagiaRuniczna
{
    /// <summary>
    /// mr_test. Pure report text and result shape; no Unity. The same result
    /// list feeds the console and the log file, so the text lives once.
    /// </summary>
    internal static class MagiaTestGraRules
    {
        internal const string CmdName = "mr_test";
        /// <summary>
        /// Cap on the failure lines in one report; any further failures are summed up in a single
        /// line.
        /// </summary>
        internal const int MaxFailsShown = 15;
        internal const double StartWarnMs = 100.0;

        internal const string TestKeyV1 = "KsiegaTrybTestowyV1";
        internal const string TestKeyV2 = "KsiegaTrybTestowyV2";
        internal const bool TestDefaultV2 = false;

        /// <summary>
        /// Two passes: the first counts ok and failed rows for the header, the second lists
        /// failures in input order. Example: 20 failures give a header with "20 błędów", 15 lines,
        /// then "… i 5 więcej".
        /// </summary>
        internal static string Raport(string sekcja, List<Wynik> wyniki)
        {
            int dobrze = 0;
            int zle = 0;
            foreach (Wynik w in wyniki)
            {
                if (w.Ok) dobrze++;
                else zle++;
            }
            StringBuilder sb = new StringBuilder();
            sb.Append(sekcja).Append(": ").Append(dobrze).Append(" dobrze, ").Append(zle)
                .Append(zle == 1 ? " błąd" : " błędów");
            int pokazane = 0;
            foreach (Wynik w in wyniki)
            {
                if (w.Ok) continue;
                if (pokazane >= MaxFailsShown)
                {
                    sb.Append("\n  … i ").Append(zle - pokazane).Append(" więcej (pełna lista w LogOutput.log)");
                    break;
                }
                sb.Append("\n  BŁĄD ").Append(w.Nazwa).Append(": ").Append(Krotko(w.Opis));
                pokazane++;
            }
            return sb.ToString();
        }

        internal static bool NaszMaterial(string name)
        {
            name = name ?? "";
            // Unity names runtime material copies with a " (Instance)" suffix. Those 11 characters
            // are removed so a copy matches like the asset: "MR42_Belka (Instance)" becomes
            // "MR42_Belka", which counts as ours.
            if (name.EndsWith(" (Instance)")) name = name.Substring(0, name.Length - 11);
            // Case-sensitive MR prefix, with MR417_Kamien names excluded.
            return name.StartsWith("MR") && !name.StartsWith("MR417_Kamien");
        }

        internal static bool ZakazanyDlaNaszego(string shader)
        {
            // Snow matches in any case, StaticRock only in exact case; a null shader name counts
            // as empty and is not forbidden.
            return (shader ?? "").IndexOf("Snow", StringComparison.OrdinalIgnoreCase) >= 0
                || (shader ?? "").IndexOf("StaticRock", StringComparison.Ordinal) >= 0;
        }

        internal static string Krotko(string s)
        {
            s = s ?? "";
            s = s.Replace('\n', ' ').Replace('\r', ' ');
            // Cuts to 157 characters plus "...", so the result is at most 160; a 300-character
            // text comes back as 160.
            if (s.Length > 160) return s.Substring(0, 157) + "...";
            return s;
        }

        /// <summary>
        /// Whether a Rules type's SelfTest runs in the light pass at start-up;
        /// the heavy ones run only under mr_test.
        /// </summary>
        internal static bool LightAtStart(string typeName)
        {
            // Null or unlisted names are not found in HeavyAtStart, so they count as light.
            return Array.IndexOf(HeavyAtStart, typeName) < 0;
        }

        /// <summary>
        /// Test mode starts on only when the v1 entry is in the file and set to true.
        /// </summary>
        internal static bool TestInitial(bool v1InFile, bool v1Value)
        {
            // Both flags must be true; a missing entry means off whatever its value.
            return v1InFile && v1Value;
        }

        /// <summary>
        /// Exact type names, compared case-sensitively by Array.IndexOf in LightAtStart.
        /// </summary>
        internal static readonly string[] HeavyAtStart = new string[] { "MagiaKraina4179PlaceRules", "MagiaKraina4187Rules", "MagiaKraina4198OlbrzymieRules", "MagiaKraina4178BiomRules", "MagiaSzafaHammerIconRules", "MagiaRules949" };

        /// <summary>mr_test: samotest testów w grze. Lekki: nie dotyka świata ani gry.</summary>
        internal static bool SelfTest(out string why)
        {
            // Heavy names must be excluded, while this type's own name and null must stay light.
            if (LightAtStart("MagiaKraina4179PlaceRules") || LightAtStart("MagiaKraina4187Rules")
                || LightAtStart("MagiaKraina4198OlbrzymieRules") || LightAtStart("MagiaKraina4178BiomRules")
                || !LightAtStart("MagiaTestGraRules") || !LightAtStart(null))
            { why = "lekkie reguły przy starcie (0.42.218)"; return false; }
            if (TestInitial(false, true) || !TestInitial(true, true) || TestInitial(true, false))
            { why = "tryb testowy domyślnie wyłączony (0.42.218)"; return false; }
            List<Wynik> l = new List<Wynik> { new Wynik { Nazwa = "a", Ok = true }, new Wynik { Nazwa = "b", Ok = false, Opis = new string('x', 300) } };
            string r = Raport("Reguły", l);
            // The 300-character description must come out cut: no run of 200 x may remain.
            bool wynik = r.StartsWith("Reguły: 1 dobrze, 1 błąd") && r.Contains("BŁĄD b") && r.Contains("...") && !r.Contains(new string('x', 200));
            // Limit ekranu 15 i komunikat o reszcie.
            List<Wynik> lot = new List<Wynik>();
            for (int i = 0; i < 20; i++) lot.Add(new Wynik { Nazwa = "t" + i, Ok = false, Opis = "x" });
            string p = Raport("R", lot);
            // Twenty failures must give the plural count and a remainder of 5 beyond the cap of
            // 15.
            wynik = wynik && p.Contains("5 więcej") && p.Contains("20 błędów");
            wynik = wynik && NaszMaterial("MR42_Belka") && !NaszMaterial("MR417_Kamien_0")
                    && !NaszMaterial("snow_flat_grafit938") && !NaszMaterial("KragPodestRuny945");
            why = wynik ? "raport testu w grze: liczby, skrócone opisy, najwyżej 15 błędów na ekranie" : "zły raport: " + r;
            return wynik;
        }

        internal sealed class Wynik
        {
            internal string Nazwa;
            internal bool Ok;
            internal string Opis;
        }
    }
}
