/*
 * Keeps one hint source's visibility, text and priority, and forwards them to the shared
 * MagiaHintHud under that source's id. The hint is either set there or cleared. DrainListRules
 * turns a map of source ids to Y/s rates into labelled lines. It merges sources that share a
 * display name, drops slow ones and keeps the fastest six. SelfTest checks the naming, the
 * threshold, the ordering and the text format.
 */
using UnityEngine;
using TMPro;

namespace MagiaRuniczna
{
    // Jeden wspolny pasek podpowiedzi na srodku dolu. Wybor wyswietlanego zrodla wedlug priorytetu jest po stronie MagiaHintHud.
    internal class DispelHintUI
    {
        private readonly string _sourceId;
        private bool _visible;
        private string _pending = "";
        /// <summary>
        /// Sent with every Set call to the hud. SetPriority does not push, so a new value takes
        /// effect only on the next Push, from Set(true), SetText or Tick.
        /// </summary>
        private float _priority = 100f;

        public DispelHintUI(string sourceId)
        {
            _sourceId = sourceId;
        }

        public void Set(bool visible)
        {
            _visible = visible;
            if (!visible)
            {
                MagiaHintHud.Clear(_sourceId);
                return;
            }
            Push();
        }

        public void SetText(string text)
        {
            _pending = text ?? "";
            Push();
        }

        public void SetPriority(float priority)
        {
            _priority = priority;
        }

        public void Tick()
        {
            // Calls the hud's Tick, then re-sends or clears this source, so the shared bar
            // reflects the current state every tick.
            MagiaHintHud.Tick();
            if (_visible) Push();
            else MagiaHintHud.Clear(_sourceId);
        }

        public void HideImmediate()
        {
            _visible = false;
            MagiaHintHud.Clear(_sourceId);
        }

        private void Push()
        {
            // Empty text counts as hidden, so a visible source with no text still clears its
            // entry.
            if (!_visible || string.IsNullOrEmpty(_pending))
            {
                MagiaHintHud.Clear(_sourceId);
                return;
            }
            MagiaHintHud.Set(_sourceId, _pending, _priority);
        }
    }

    internal static class DrainListRules
    {
        // Lista pokazuje się od MinShown źródeł, najwyżej MaxLines wierszy; źródła
        // o poborze poniżej MinRate są pomijane.
        internal const int MinShown = 1, MaxLines = 6;
        internal const float MinRate = 0.05f;
        internal const string OnKey = "ListaPoboruV1";

        /// <summary>
        /// Uppercases only the first character; null or empty input comes back unchanged.
        /// </summary>
        private static string Cap(string s) { return string.IsNullOrEmpty(s) ? s : char.ToUpperInvariant(s[0]) + s.Substring(1); }

        internal static string Name(string id)
        {
            if (string.IsNullOrEmpty(id)) return "?";
            // Only a colon after the first character splits the id. For example, ":x" has j == 0,
            // so it falls to default and becomes Cap(":x").
            int j = id.IndexOf(':');
            var k = j > 0 ? id.Substring(0, j) : id;
            var v = j > 0 ? id.Substring(j + 1) : "";
            switch (k)
            {
                case "strumien": return Cap(v) + " – strumień";
                case "wlew": return v == "dlugi" ? "Długi wlew E" : Cap(v) + " – wlew E";
                case "nasyc": return Cap(v) + " – nasycenie";
                case "forma": return "Ansuz – forma " + v;
                case "ansuz": return "Ansuz – " + v;
                case "oslona": return "Othala – osłona (ciosy)";
                case "amulet": return "Amulet Dagaz/Uruz – oczyszczenie";
                case "raidho": return v == "chmura-czas" ? "Raidho – czas lotu chmury" : "Raidho – " + v;
                case "bind": return "Wiązanie run";
                case "uruz": return v == "szal" ? "Uruz – szał" : "Uruz – " + v;
                // "kregi" and "raidho-pertho" have fixed labels; any other value turns dashes into
                // spaces, e.g. "utrzymanie:stale-pole" gives "Stale pole".
                case "utrzymanie": return v == "kregi" ? "Kręgi" : (v == "raidho-pertho" ? "Obiekty" : Cap(v.Replace('-', ' ')));
                case "obciazenie": return Cap(v.Replace('-', ' ')) + " – obciążenie";
                default: return Cap(id);
            }
        }

        internal struct Item { internal string Name; internal float Rate; }

        // Z mapy id źródła→Y/s: tylko rate ≥ MinRate, źródła o tej samej nazwie składamy,
        // 1–6 najszybszych. Zero pustych wpisów.
        internal static System.Collections.Generic.List<Item> Lines(System.Collections.Generic.IDictionary<string, float> rates)
        {
            var sumy = new System.Collections.Generic.Dictionary<string, float>();
            if (rates != null)
                foreach (var pair in rates)
                {
                    // NaN and infinite rates become 0, so the MinRate check drops them.
                    var r = float.IsNaN(pair.Value) || float.IsInfinity(pair.Value) ? 0f : pair.Value;
                    if (r < MinRate) continue;
                    var nazwa = Name(pair.Key);
                    // Sums rates per display name: "oslona:a" at 1 and "oslona:b" at 2 both map to
                    // the fixed shield label and form one line of 3.
                    float suma; sumy.TryGetValue(nazwa, out suma);
                    sumy[nazwa] = suma + r;
                }
            var lista = new System.Collections.Generic.List<Item>();
            foreach (var pair in sumy) lista.Add(new Item { Name = pair.Key, Rate = pair.Value });
            // With MinShown at 1, this only returns an empty list when no source passed the
            // threshold.
            if (lista.Count < MinShown) { lista.Clear(); return lista; }
            // Sorts by rate descending; equal rates are ordered by ordinal name, so the list order
            // is stable between calls.
            lista.Sort((a, b) => b.Rate.CompareTo(a.Rate) != 0 ? b.Rate.CompareTo(a.Rate) : string.CompareOrdinal(a.Name, b.Name));
            if (lista.Count > MaxLines) lista.RemoveRange(MaxLines, lista.Count - MaxLines);
            return lista;
        }

        internal static string Text(Item it)
        {
            // The pl-PL culture uses a decimal comma, so a rate of 0.5 prints as "0,5 Y/s".
            return it.Name + ": " + it.Rate.ToString("0.0", System.Globalization.CultureInfo.GetCultureInfo("pl-PL")) + " Y/s";
        }

        internal static bool SelfTest(out string detail)
        {
            string err = null;
            if (Name("strumien:Othala") != "Othala – strumień" || Name("wlew:Ingwaz") != "Ingwaz – wlew E" || Name("wlew:dlugi") != "Długi wlew E" ||
                Name("utrzymanie:kregi") != "Kręgi" || Name("oslona:ciosy") != "Othala – osłona (ciosy)")
                err = "nazwy";
            else if (Lines(new System.Collections.Generic.Dictionary<string, float> { { "strumien:Othala", 2f } }).Count != 1) err = "jedno źródło – lista";
            else
            {
                // Fehu at 0.01 is below MinRate and is dropped. The rest sort as Kenaz 3, Othala
                // 2, Kręgi 0.5, which gives the three lines checked below.
                var l = Lines(new System.Collections.Generic.Dictionary<string, float>
                {
                    { "strumien:Othala", 2f }, { "utrzymanie:kregi", 0.5f }, { "wlew:Fehu", 0.01f }, { "nasyc:Kenaz", 3f }
                });
                if (l.Count != 3 || l[0].Name != "Kenaz – nasycenie" || l[2].Name != "Kręgi") err = "kolejność i próg";
                else if (Text(l[2]) != "Kręgi: 0,5 Y/s") err = "napis";
            }
            detail = err ?? "lista poborów (od 1 naraz, malejąco, najwyżej 6, próg 0,05 Y/s)";
            return err == null;
        }
    }
}
