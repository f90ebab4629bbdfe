/*
 * Chooses between Polish and English for the mod's texts and translates them. A config entry
 * selects Auto, PL or EN. Auto follows the game's selected language, read from Localization by
 * reflection. The English flag is cached and recomputed at most once a second or when the setting
 * changes. Translation uses a lookup engine built once from an embedded TSV plus the
 * MagiaLangTexts table. Tr adds a bounded cache on top of the engine.
 */
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Extensions;
using Jotunn.Managers;
using System.Collections.Generic;
using System.Reflection;

namespace MagiaRuniczna
{
    internal static class MagiaLang
    {
        internal static ConfigEntry<string> Cfg;

        internal static void Bind(ConfigFile c)
        {
            // The acceptable-value list limits the setting to MagiaLangRules.Values.
            Cfg = c.Bind("0 - Język / Language", "JezykModaV1", "Auto", new ConfigDescription(
                "0.40.569: język tekstów Rune World. Auto = jak język gry (polski → PL, inne → EN). " +
                "PL / EN = wymuszone. Mod language: Auto follows the game language (Polish → PL, any other → EN).",
                new AcceptableValueList<string>(MagiaLangRules.Values)));
        }

        /// <summary>
        /// Before Bind runs, Cfg is null and the mode reads as Auto.
        /// </summary>
        internal static MagiaLangRules.Mode Mode { get { return MagiaLangRules.Parse(Cfg != null ? Cfg.Value : "Auto"); } }

        // Język gry z Localization – przez pole m_instance, gdy jest, inaczej przez Localization.instance.
        private static FieldInfo s_locField; private static bool s_locFieldTried;
        internal static string GameLanguage
        {
            get
            {
                try
                {
                    var loc = ReadyLocalization();
                    // Without a Localization the language is taken as Polish, so Auto resolves to
                    // PL.
                    return loc != null ? loc.GetSelectedLanguage() : "Polish";
                }
                catch (System.Exception e) { MagiaLog.Site("MagiaLang.GameLanguage", e); return "Polish"; }
            }
        }

        private static Localization ReadyLocalization()
        {
            if (!s_locFieldTried)
            {
                s_locFieldTried = true;
                try { s_locField = AccessTools.Field(typeof(Localization), "m_instance"); }
                catch (System.Exception e) { MagiaLog.Site("MagiaLang.LocField", e); s_locField = null; }
            }
            // The reflected field is static and is read on each call. If it is not found,
            // Localization.instance is used instead.
            return s_locField != null ? s_locField.GetValue(null) as Localization : Localization.instance;
        }

        /// <summary>
        /// The start time of −99 makes the first read of En compute the value.
        /// </summary>
        static bool s_en; static string s_enCfg; static float s_enAt = -99f;
        internal static bool En
        {
            get
            {
                float now = 0f;
                try { now = UnityEngine.Time.unscaledTime; } catch (System.Exception e) { MagiaLog.Site("MagiaLang.En", e); }
                string cfg = Cfg != null ? Cfg.Value : "Auto";
                // Wynik odświeżany co sekundę albo po zmianie ustawienia.
                if (now - s_enAt > 1f || now < s_enAt || !ReferenceEquals(cfg, s_enCfg))
                {
                    s_en = MagiaLangRules.English(MagiaLangRules.Parse(cfg), GameLanguage);
                    s_enAt = now; s_enCfg = cfg;
                }
                return s_en;
            }
        }

        /// <summary>
        /// Writes the next mode's name to the config, which En picks up through the reference
        /// check.
        /// </summary>
        internal static void Cycle() { if (Cfg != null) Cfg.Value = MagiaLangRules.Name(MagiaLangRules.Next(Mode)); }

        internal static string SwitchText()
        {
            var m = Mode;
            return "Język / Language: " + MagiaLangRules.Name(m) + (m == MagiaLangRules.Mode.Auto ? " (" + (En ? "EN" : "PL") + ")" : "");
        }

        static Dictionary<string, string[]> s_byKey, s_byPl;
        static MagiaLangTr s_tr;

        /// <summary>
        /// Builds the lookup tables only once. Entries that are null or not exactly three long are
        /// ignored, and for a duplicate key the later entry wins.
        /// </summary>
        static void Ensure()
        {
            if (s_byKey != null) return;
            s_byKey = new Dictionary<string, string[]>(); s_byPl = new Dictionary<string, string[]>();
            foreach (var e in MagiaLangTexts.Entries)
                if (e != null && e.Length == 3) { s_byKey[e[0]] = e; s_byPl[e[1]] = e; }
        }

        // Tłumaczenie po stałym kluczu.
        internal static string T(string key)
        {
            Ensure();
            // An unknown key returns the key itself.
            string[] e; if (!s_byKey.TryGetValue(key, out e)) return key;
            return En ? e[2] : e[1];
        }

        internal static int Fragments { get { return Engine().Count; } }

        // Czy tekst jest własnym (polskim) tekstem: polskie znaki albo dokładny wpis w tabeli.
        internal static bool LooksOwn(string s)
        {
            if (string.IsNullOrEmpty(s)) return false;
            for (int i = 0; i < s.Length; i++)
                if ("ąćęłńóśźżĄĆĘŁŃÓŚŹŻ".IndexOf(s[i]) >= 0) return true;
            try { return Engine().Exact(s.Trim()); }
            catch (System.Exception e) { MagiaLog.Site("MagiaLang.LooksOwn", e); return false; }
        }
        internal static string TrAlways(string pl)
        {
            if (string.IsNullOrEmpty(pl)) return pl;
            bool found; return Engine().Translate(pl, out found);
        }

        internal static int CacheSize { get { return s_cache.Count; } }

        /// <summary>
        /// Built lazily once. TSV pairs are added first and the MagiaLangTexts pairs after them. If
        /// the resource is missing or fails to load, only the table pairs are present.
        /// </summary>
        static MagiaLangTr Engine()
        {
            if (s_tr != null) return s_tr;
            var tr = new MagiaLangTr();
            try
            {
                using (var st = MagiaZasoby.Open("MagiaRuniczna.lang.en.tsv"))
                if (st != null)
                    using (var sr = new System.IO.StreamReader(st, System.Text.Encoding.UTF8))
                        foreach (var kv in MagiaLangTr.ParseTsv(sr.ReadToEnd()))
                            tr.Add(kv.Key, kv.Value);
            }
            catch (System.Exception e) { MagiaLog.Site("MagiaLang.Engine", e); }
            foreach (var e in MagiaLangTexts.Entries) if (e != null && e.Length == 3) tr.Add(e[1], e[2]);
            s_tr = tr; return tr;
        }

        static readonly Dictionary<string, string> s_cache = new Dictionary<string, string>();
        internal static string Tr(string pl)
        {
            // Returns the input unchanged when it is null, empty or the language is Polish.
            if (string.IsNullOrEmpty(pl) || !En) return pl;
            string hit; if (s_cache.TryGetValue(pl, out hit)) return hit;
            string o = pl;
            try { bool unused; o = Engine().Translate(pl, out unused); }
            catch (System.Exception e) { MagiaLog.Site("MagiaLang.Tr", e); }
            // When the cache passes 6000 entries it is cleared entirely rather than trimmed.
            if (s_cache.Count > 6000) s_cache.Clear();
            s_cache[pl] = o;
            // Przetłumaczony tekst przy ponownym zapytaniu wraca bez zmian.
            if (!ReferenceEquals(o, pl) && o != pl && !s_cache.ContainsKey(o)) s_cache[o] = o;
            return o;
        }

        /// <summary>
        /// Picks one of two given texts by language, without any lookup.
        /// </summary>
        internal static string L(string pl, string en) { return En ? en : pl; }
        internal static string[] Tr(string[] pl)
        {
            if (pl == null || !En) return pl;
            string[] o = new string[pl.Length];
            // Each element goes through the cached Tr. The result is a new array, except in Polish
            // where the same array is returned.
            for (int i = 0; i < pl.Length; i++) o[i] = Tr(pl[i]);
            return o;
        }
    }
}
