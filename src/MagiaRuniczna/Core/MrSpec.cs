using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx.Logging;
using UnityEngine;

namespace MagiaRuniczna.Core
{
    // ===================================================================
    // MrSpec  –  PARAMETRY RDZENIA Z ZASOBU
    // -------------------------------------------------------------------
    // CEL:      liczby strojone poza kodem trzymane w jednym miejscu –
    //           w osadzonym zasobie spec-core.txt.
    // PARSER:   czysty – CZYTA, NIE WYKONUJE. Linia „klucz = wartość”;
    //           puste linie, komentarze # i linie bez „=” są pomijane.
    // BRAK:     brak zasobu = pusty spec, wszędzie wartości natywne z kodu.
    // ===================================================================
    internal static class MrSpec
    {
        private static Dictionary<string, string> s_map;

        /// <summary>Ile razy brakowało klucza lub liczby i użyto wartości natywnej.</summary>
        internal static int Missing;

        public static bool Loaded { get { return s_map != null && s_map.Count > 0; } }

        /// <summary>Wczytuje spec z zasobu (raz).</summary>
        public static void Load()
        {
            // One attempt per session: after a failure the empty map stays and the resource is not
            // read again.
            if (s_map != null) return;

            string text = null;

            try
            {
                using (Stream stream = MagiaZasoby.Open("MagiaRuniczna.spec-core.txt"))
                    if (stream != null)
                        using (StreamReader sr = new StreamReader(stream))
                            text = sr.ReadToEnd();
            }
            catch (Exception e) { MrLog.Error("Spec", "Load", e); }

            if (text == null)
            {
                MrLog.Warn("Spec", "brak zasobu spec-core.txt – rdzeń bez liczb");
                // An empty map counts as loaded for Load, while Loaded reports false, so later
                // calls return fallbacks.
                s_map = new Dictionary<string, string>();
                return;
            }

            s_map = Parse(text);
            Source = "zasób, kluczy " + s_map.Count;
            MrLog.Info("Spec", "wczytano spec rdzenia: " + Source
                + ", wersja " + Text("wersja", "?"));
        }

        /// <summary>Część czysta – bez dostępu do silnika.</summary>
        public static Dictionary<string, string> Parse(string text)
        {
            Dictionary<string, string> map = new Dictionary<string, string>(StringComparer.Ordinal);
            if (string.IsNullOrEmpty(text)) return map;

            foreach (string raw in text.Split('\n'))
            {
                string ln = raw.Trim();
                if (ln.Length == 0 || ln[0] == '#') continue;
                int eq = ln.IndexOf('=');
                // eq of 0 means an empty key, so such lines are skipped. The value may contain
                // further '=' signs.
                if (eq <= 0) continue;
                // A later line with the same key overwrites the earlier one. Trim also removes the
                // '\r' left by CRLF line endings.
                map[ln.Substring(0, eq).Trim()] = ln.Substring(eq + 1).Trim();
            }

            return map;
        }

        /// <summary>Tekst albo fallback.</summary>
        public static string Text(string key, string fallback)
        {
            Load();
            string v;
            return s_map.TryGetValue(key, out v) ? v : fallback;
        }

        public static bool Has(string key) { Load(); return s_map.ContainsKey(key); }

        /// <summary>Liczba (invariant). Zła/brak ⇒ fallback + jedna uwaga w logu (<c>rdzen.spec.brak.{klucz}</c>).</summary>
        public static float Num(string key, float fallback)
        {
            Load();
            string v;
            float r;
            if (s_map.TryGetValue(key, out v)
                && float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out r))
                return r;

            Missing++;
            MagiaLog.Once("rdzen.spec.brak." + key,
                "[Rdzeń/Spec] brak lub zła liczba: " + key
                + " – używam " + fallback.ToString(CultureInfo.InvariantCulture),
                LogLevel.Warning);
            return fallback;
        }

        /// <summary>
        /// Liczba per poziom (<c>1,2,3,4,5</c>). Poziom spoza listy bierze
        /// najbliższą skrajną wartość.
        /// </summary>
        public static float Level(string key, int level, float fallback)
        {
            Load();
            string v;
            if (!s_map.TryGetValue(key, out v))
            {
                // Used only for the log: Num counts Missing once and logs once for this key.
                Num(key, fallback);      // sygnał zgubionego klucza (jedyny, raz)
                return fallback;
            }

            string[] part = v.Split(',');
            // The level is clamped to 1..count. Example: "1,2,3" with level 5 gives 3, and level 0
            // gives 1.
            int i = Math.Max(1, Math.Min(level, part.Length)) - 1;
            float r;
            if (float.TryParse(part[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out r))
                return r;

            Missing++;
            MagiaLog.Once("rdzen.spec.zla." + key,
                "[Rdzeń/Spec] zła wartość poziomu: " + key + " = " + v, LogLevel.Warning);
            return fallback;
        }

        /// <summary>Skąd pochodzi wczytany spec.</summary>
        internal static string Source = "brak";
    }
}
