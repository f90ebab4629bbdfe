/*
 * Keeps per-rune usage totals (casts, Eitr spent and two rune-specific extras) in four static
 * float arrays indexed by the rune id, and persists them as invariant-culture strings in the local
 * player's m_customData. Every Add and read call first runs EnsureLoaded, which reloads the arrays
 * whenever the local player's id differs from the one they were loaded for. Update on the single
 * surviving instance adds time-based extras each frame, then calls Flush(false), which writes at
 * most once per SaveInterval while something changed; destroy and quit force a write. The
 * stats-tab text for all runes is built in one pass and reused for about a second of unscaled
 * time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using BepInEx.Logging;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// Osobiste statystyki magii: ile sztuk runy kiedykolwiek rzuciłeś, ile Eitry
    /// z niej wyparowało i trochę "fajnostek" specyficznych dla runy. Trzymane jako
    /// wartości float w Player.m_customData, osobno dla każdej postaci i runy.
    ///
    /// Do customData zapisujemy tylko wtedy, gdy coś się zmieniło, najwyżej raz
    /// na 10 s (plus przy wyjściu i zmianie postaci).
    /// </summary>
    public class MagiaRuneStats : MonoBehaviour
    {
        /// <summary>
        /// Read and Write prepend this to a suffix of token plus field, so the Shelter first extra
        /// is stored under "MagiaRuniczna_Shelter_Spec".
        /// </summary>
        public const string KeyPrefix = "MagiaRuniczna_"; // klucz: MagiaRuniczna_<Token>_<Pole>

        /// <summary>
        /// Seconds of unscaled time between non-forced writes; Flush keeps the next allowed moment
        /// in s_nextSave.
        /// </summary>
        private const float SaveInterval = 10f;
        /// <summary>
        /// Length of every per-rune array, including s_token and both label arrays;
        /// (int)MagiaRuneId is used directly as the index, so enum values map to 0..23 in s_token
        /// order.
        /// </summary>
        public const int RuneCount = 24;

        private static MagiaRuneStats s_instance;
        /// <summary>
        /// Set by every accepted Add call, cleared by Flush and LoadFrom.
        /// </summary>
        private static bool s_dirty;
        /// <summary>
        /// True once the arrays hold data read for s_loadedPid.
        /// </summary>
        private static bool s_loaded;

        // Bieżące liczniki (float; fajnostki mogą być ułamkowe, np. sekundy).
        // Indeksowane po (int)id - dostęp na gorącej ścieżce to zwykła adresacja
        // tablicy, bez hashowania enuma (EqualityComparer.Equals-on-enum).
        private static readonly float[] s_casts = new float[RuneCount];
        private static readonly float[] s_eitr = new float[RuneCount];
        private static readonly float[] s_spec = new float[RuneCount];
        private static readonly float[] s_spec2 = new float[RuneCount];
        /// <summary>
        /// Player id whose data the arrays hold; only meaningful while s_loaded is true.
        /// </summary>
        private static long s_loadedPid = -1L;
        /// <summary>
        /// Starting far in the past lets the first non-forced Flush pass the time gate at once.
        /// </summary>
        private static float s_nextSave = -999f;

        // Zbuforowany tekst zakładek statystyk, przebudowywany najwyżej raz na
        // sekundę czasu rzeczywistego.
        private static readonly string[] s_cacheLines = new string[RuneCount];
        /// <summary>
        /// Starting far in the past makes the first GetCachedBlock rebuild immediately.
        /// </summary>
        private static float s_cacheAt = -999f;
        /// <summary>
        /// Reused builders; ToString returns a new string, so a later rebuild never alters text
        /// already handed out.
        /// </summary>
        private static readonly StringBuilder s_sb = new StringBuilder(256);
        private static readonly StringBuilder s_fmt = new StringBuilder(32);

        public static MagiaRuneStats Instance => s_instance;

        // ---------------------------------------------------------------- cykl życia

        private void Awake()
        {
            // Menedżer przeżywa zmianę sceny.
            s_instance = this;
            // s_instance points at the most recently awoken component.
            DontDestroyOnLoad(gameObject);
        }

        private void OnDestroy()
        {
            // Forced write so changes from the last SaveInterval are not lost; the exception is
            // logged so the instance reference is still cleared below.
            try { Flush(true); } catch (Exception e) { MagiaLog.Site("MagiaRuneStats.OnDestroy#1", e); }
            if (s_instance == this) s_instance = null;
        }

        private void OnApplicationQuit()
        {
            // Forced for the same reason as in OnDestroy.
            try { Flush(true); } catch (Exception e) { MagiaLog.Site("MagiaRuneStats.OnApplicationQuit#1", e); }
        }

        private void Update()
        {
            try
            {
                // Runs before Flush so seconds added this frame are already marked dirty when the
                // save gate is checked; failures are logged only once under "stats.tick".
                TickPassive();
                Flush(false);
            }
            catch (Exception e) { MagiaLog.Once(MagiaRunicznaPlugin.Log, "stats.tick", "Statystyki: " + e.Message, LogLevel.Warning); }
        }

        // ---------------------------------------------------------------- rejestracja

        /// <summary>Licznik rzutów - wołane z prologu każdego wykonania runy.</summary>
        public static void AddCast(MagiaRuneId id)
        {
            // Loading first ensures the increment lands in the current player's arrays rather than
            // being overwritten by a later load.
            EnsureLoaded();
            s_casts[(int)id]++;
            s_dirty = true;
            MagiaCreatureAI.OnCast();
            // Each of these three notifications is wrapped separately so one failing does not skip
            // the others.
            try { MagiaOdyn.NoteActiveMagic(); }
            catch (Exception e) { MagiaLog.Site("MagiaRuneStats.AddCast.odyn", e); }
            try { MagiaDrzewka.OnRuneCast(); }
            catch (Exception e) { MagiaLog.Site("MagiaRuneStats.AddCast.drzewka", e); }
            try { MagiaChronicle.NoteCast(id); }
            catch (Exception e) { MagiaLog.Site("MagiaRuneStats.AddCast.chronicle", e); }
        }

        /// <summary>Łączna liczba rzutów runy.</summary>
        internal static int Casts(MagiaRuneId id)
        {
            int i = (int)id;
            // The only reader with a range check; it runs before loading, so invalid ids return 0
            // without touching player data.
            if (i < 0 || i >= RuneCount) return 0;
            EnsureLoaded();
            // Counters are floats, so the value is floored, e.g. 3.0 gives 3.
            return Mathf.FloorToInt(s_casts[i]);
        }

        /// <summary>Eitra skonsumowana przez daną runę.</summary>
        public static void AddEitr(MagiaRuneId id, float amount)
        {
            // Zero and negative amounts are ignored, so totals never shrink and a no-op does not
            // mark the data dirty.
            if (amount <= 0f) return;
            EnsureLoaded();
            s_eitr[(int)id] += amount;
            s_dirty = true;
        }

        /// <summary>Specyficzna fajnostka: pierwsza oś.</summary>
        public static void AddSpec(MagiaRuneId id, float amount)
        {
            // Same guard as AddEitr; TickPassive feeds this with frame seconds.
            if (amount <= 0f) return;
            EnsureLoaded();
            s_spec[(int)id] += amount;
            s_dirty = true;
        }

        /// <summary>Specyficzna fajnostka: druga oś.</summary>
        public static void AddSpec2(MagiaRuneId id, float amount)
        {
            // Same guard as AddEitr, for the second extra.
            if (amount <= 0f) return;
            EnsureLoaded();
            s_spec2[(int)id] += amount;
            s_dirty = true;
        }

        /// <summary>Zbuforowany blok statystyk zakładki ⚙️ (odświeżany co ~1 s realnego
        /// czasu, nie co klatkę gry).</summary>
        public static string GetCachedBlock(MagiaRuneId id)
        {
            EnsureLoaded();
            float now = Time.unscaledTime;
            // Rebuilds when more than one second passed or this slot was never built; one rebuild
            // fills all 24 slots.
            if (now - s_cacheAt > 1f || s_cacheLines[(int)id] == null)
            {
                RebuildCache(now);
            }
            return s_cacheLines[(int)id] ?? "Brak danych.";
        }

        /// <summary>
        /// Pushing the timestamp back makes the next GetCachedBlock rebuild regardless of elapsed
        /// time; LoadFrom uses this so a player switch shows fresh numbers.
        /// </summary>
        public static void InvalidateCache() { s_cacheAt = -999f; }

        /// <summary>Przebuduj tekst WSZYSTKICH zakładek jednym przebiegiem po tablicach.</summary>
        private static void RebuildCache(float now)
        {
            s_cacheAt = now;
            for (int i = 0; i < RuneCount; i++)
            {
                // Each rune gets two fixed lines plus one line per non-empty label, e.g. "Rzuty:
                // 12\nEitr wydany: 1 500\nKule postawione: 4" for Light, whose second label is
                // null.
                s_sb.Length = 0;
                s_sb.Append("Rzuty: ").Append(Fmt(s_casts[i]));
                s_sb.Append("\nEitr wydany: ").Append(Fmt(s_eitr[i]));
                if (!string.IsNullOrEmpty(s_specLabel[i]))
                {
                    s_sb.Append('\n').Append(s_specLabel[i]).Append(": ").Append(Fmt(s_spec[i]));
                }
                if (!string.IsNullOrEmpty(s_spec2Label[i]))
                {
                    s_sb.Append('\n').Append(s_spec2Label[i]).Append(": ").Append(Fmt(s_spec2[i]));
                }
                s_cacheLines[i] = s_sb.ToString();
            }
        }

        /// <summary>Liczba z odstępami tysięcy - duże statystyki nie zlewają się w jeden
        /// ciąg cyfr. INVARIANT + cienka "narrow no-break space" (U+202F):
        /// "1234567" → "1 234 567". Bufor jest wielokrotnego użytku.</summary>
        public static string Fmt(float v)
        {
            // NaN and infinity show as 0, negatives clamp to 0 and fractions are cut off by the
            // cast, so 999.9 gives "999".
            if (float.IsNaN(v) || float.IsInfinity(v)) return "0";
            long l = (long)Mathf.Max(0f, v);
            if (l < 1000) return l.ToString(CultureInfo.InvariantCulture);
            s_fmt.Length = 0;
            string digits = l.ToString(CultureInfo.InvariantCulture);
            int len = digits.Length;
            for (int i = 0; i < len; i++)
            {
                // A separator goes before digit i when the digits left, counting it, are a
                // multiple of three; for "1234567" (len 7) that happens at i=1 (6 left) and i=4 (3
                // left), giving "1 234 567".
                if (i > 0 && (len - i) % 3 == 0) s_fmt.Append('\u202F');
                s_fmt.Append(digits[i]);
            }
            return s_fmt.ToString();
        }

        // ---------------------------------------------------------------- odczyt i zapis

        /// <summary>Wczytaj statystyki bieżącego gracza (raz, lub przy zmianie gracza
        /// w tej samej sesji - np. wybór innej postaci w lobby).</summary>
        private static void EnsureLoaded()
        {
            Player p = Player.m_localPlayer;
            // With no local player nothing is loaded; values added meanwhile sit in the arrays
            // until a later load overwrites them.
            if (p == null) return;
            long pid;
            try { pid = p.GetPlayerID(); } catch (Exception e) { MagiaLog.Site("MagiaRuneStats.L228", e); return; }
            // Common path: same player already loaded, nothing to do.
            if (s_loaded && s_loadedPid == pid) return;
            // Pending changes go to FlushTo, which writes only if the local player still reports
            // the old id.
            if (s_dirty && s_loaded) FlushTo(s_loadedPid);
            LoadFrom(p, pid);
        }

        private static void LoadFrom(Player p, long pid)
        {
            for (int i = 0; i < RuneCount; i++)
            {
                // Missing or unparsable keys read as 0, so a character with no stored keys starts
                // from zero.
                s_casts[i] = Read(p, s_token[i] + "_Casts");
                s_eitr[i] = Read(p, s_token[i] + "_Eitr");
                s_spec[i] = Read(p, s_token[i] + "_Spec");
                s_spec2[i] = Read(p, s_token[i] + "_Spec2");
            }
            s_loaded = true;
            s_loadedPid = pid;
            // The arrays now match stored data, so nothing is pending.
            s_dirty = false;
            InvalidateCache();
        }

        private static float Read(Player p, string suffix)
        {
            try
            {
                var cd = p.m_customData;
                if (cd == null) return 0f;
                string key = KeyPrefix + suffix;
                if (cd.TryGetValue(key, out string raw) && !string.IsNullOrEmpty(raw))
                {
                    // Liczby zapisujemy ZAWSZE w kulturze niezmiennej, niezależnie
                    // od ustawień regionalnych komputera.
                    if (float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out float v))
                        return Mathf.Max(0f, v);
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaRuneStats.Read#1", e); }
            return 0f;
        }

        private static void Write(Player p, string suffix, float v)
        {
            try
            {
                // Creates the dictionary when the player has none, so writes have somewhere to go.
                if (p.m_customData == null) p.m_customData = new Dictionary<string, string>();
                // "0.###" keeps at most three decimals in invariant form, e.g. 12.34567 becomes
                // "12.346" and 5 becomes "5".
                p.m_customData[KeyPrefix + suffix] = v.ToString("0.###", CultureInfo.InvariantCulture);
            }
            catch (Exception e) { MagiaLog.Site("MagiaRuneStats.Write#1", e); }
        }

        /// <summary>Zapisz, jeśli jest brudno (i co najmniej co <see cref="SaveInterval"/>...
        /// chyba że <paramref name="force"/>).</summary>
        public static void Flush(bool force)
        {
            // Without force, clean data is skipped; with force, both the dirty and the time gates
            // are ignored and all values are written even if unchanged.
            if (!s_dirty && !force) return;
            float now = Time.unscaledTime;
            if (!force && now < s_nextSave) return;
            // Advanced before the player check, so with no player the next non-forced attempt
            // still waits SaveInterval.
            s_nextSave = now + SaveInterval;
            Player p = Player.m_localPlayer;
            if (p == null) return;
            long pid;
            try { pid = p.GetPlayerID(); } catch (Exception e) { MagiaLog.Site("MagiaRuneStats.L283", e); return; }
            // Makes sure the arrays belong to this player before they are written into its
            // customData.
            if (!s_loaded || s_loadedPid != pid) { EnsureLoaded(); }
            FlushToPlayer(p);
            s_dirty = false;
        }

        /// <summary>Zapisz stan bieżący pod podane id gracza - tylko jeśli lokalny
        /// gracz nadal ma to id.</summary>
        private static void FlushTo(long pid)
        {
            Player p = Player.m_localPlayer;
            if (p == null) return;
            // Guard keeps one character's totals from being written into another's data.
            try { if (p.GetPlayerID() != pid) return; } catch (Exception e) { MagiaLog.Site("MagiaRuneStats.L293", e); return; }
            FlushToPlayer(p);
        }

        private static void FlushToPlayer(Player p)
        {
            // Writes all four fields for every rune, 96 keys per save.
            for (int i = 0; i < RuneCount; i++)
            {
                Write(p, s_token[i] + "_Casts", s_casts[i]);
                Write(p, s_token[i] + "_Eitr", s_eitr[i]);
                Write(p, s_token[i] + "_Spec", s_spec[i]);
                Write(p, s_token[i] + "_Spec2", s_spec2[i]);
            }
        }

        // ---------------------------------------------------------------- pasywne naliczanie

        /// <summary>Naliczanie fajnostek "czasowych" odbywa się tu, raz na klatkę.
        /// Dla Shelter i Eihwaz liczymy sekundy, w których efekt faktycznie działa
        /// na gracza. Limit na klatkę chroni przed naliczeniem za długie przerwy
        /// (klatki dłuższe niż 1 s są pomijane, tak samo klatki z zerowym czasem).</summary>
        private static void TickPassive()
        {
            EnsureLoaded();
            Player p = Player.m_localPlayer;
            // Dead or absent players accrue no time-based extras.
            if (p == null || p.IsDead()) return;
            float dt = Time.deltaTime;
            // Frames longer than one second (loading, stalls) and zero-length frames (pause) add
            // nothing.
            if (dt <= 0f || dt > 1f) return;
            try
            {
                int t;
                var z = RuneOfShelter.ShelterZone.FindCovering(p, out t);
                // Adding dt each frame sums to real seconds: 60 frames of 1/60 s add 1 to
                // Shelter's first extra.
                if (z != null) AddSpec(MagiaRuneId.Shelter, dt);
            }
            catch (Exception e) { MagiaLog.Site("MagiaRuniczna/MagiaRuneStats.TickPassive#1", e); }
            try
            {
                // Eihwaz seconds count only while its buff status effect is present on the player.
                if (p.GetSEMan()?.GetStatusEffect(RuneOfEihwaz.EnduranceEffects.BuffHash) != null) AddSpec(MagiaRuneId.Eihwaz, dt);
            }
            catch (Exception e) { MagiaLog.Site("MagiaRuniczna/MagiaRuneStats.TickPassive#2", e); }
            try
            {
                _ = p.GetSEMan()?.GetStatusEffect(RuneOfUruz.UruzEffects.BuffHash) != null;
            }
            catch (Exception e) { MagiaLog.Site("MagiaRuniczna/MagiaRuneStats.TickPassive#3", e); }
        }

        // ---------------------------------------------------------------- pomocnicze

        // Runa rozpoznawana po fragmencie nazwy prefabu; domyślnie Light.
        public static MagiaRuneId IdFromPrefab(string prefab)
        {
            // Checks run in order and the first match wins, so a name containing both "Light" and
            // "Healing" maps to Light; only 18 names are checked, and anything unmatched,
            // including empty input, maps to Light.
            if (string.IsNullOrEmpty(prefab)) return MagiaRuneId.Light;
            if (prefab.IndexOf("Light", StringComparison.OrdinalIgnoreCase) >= 0) return MagiaRuneId.Light;
            if (prefab.IndexOf("Calming", StringComparison.OrdinalIgnoreCase) >= 0) return MagiaRuneId.Wunjo;
            if (prefab.IndexOf("Dance", StringComparison.OrdinalIgnoreCase) >= 0) return MagiaRuneId.Dance;
            if (prefab.IndexOf("Shelter", StringComparison.OrdinalIgnoreCase) >= 0) return MagiaRuneId.Shelter;
            if (prefab.IndexOf("Healing", StringComparison.OrdinalIgnoreCase) >= 0) return MagiaRuneId.Berkano;
            if (prefab.IndexOf("Isaz", StringComparison.OrdinalIgnoreCase) >= 0) return MagiaRuneId.Isaz;
            if (prefab.IndexOf("Jeran", StringComparison.OrdinalIgnoreCase) >= 0) return MagiaRuneId.Jeran;
            if (prefab.IndexOf("Eihwaz", StringComparison.OrdinalIgnoreCase) >= 0) return MagiaRuneId.Eihwaz;
            if (prefab.IndexOf("Kenaz", StringComparison.OrdinalIgnoreCase) >= 0) return MagiaRuneId.Kenaz;
            if (prefab.IndexOf("Raidho", StringComparison.OrdinalIgnoreCase) >= 0) return MagiaRuneId.Raidho;
            if (prefab.IndexOf("Fehu", StringComparison.OrdinalIgnoreCase) >= 0) return MagiaRuneId.Fehu;
            if (prefab.IndexOf("Tiwaz", StringComparison.OrdinalIgnoreCase) >= 0) return MagiaRuneId.Tiwaz;
            if (prefab.IndexOf("Ansuz", StringComparison.OrdinalIgnoreCase) >= 0) return MagiaRuneId.Ansuz;
            if (prefab.IndexOf("Algiz", StringComparison.OrdinalIgnoreCase) >= 0) return MagiaRuneId.Algiz;
            if (prefab.IndexOf("Mannaz", StringComparison.OrdinalIgnoreCase) >= 0) return MagiaRuneId.Mannaz;
            if (prefab.IndexOf("Uruz", StringComparison.OrdinalIgnoreCase) >= 0) return MagiaRuneId.Uruz;
            if (prefab.IndexOf("Thurisaz", StringComparison.OrdinalIgnoreCase) >= 0) return MagiaRuneId.Thurisaz;
            if (prefab.IndexOf("Naudiz", StringComparison.OrdinalIgnoreCase) >= 0) return MagiaRuneId.Naudiz;
            return MagiaRuneId.Light;
        }

        // Token runy używany w kluczu customData.
        private static readonly string[] s_token = new[] { "Light", "Wunjo", "Dance", "Shelter", "Berkano", "Isaz", "Jeran", "Eihwaz", "Kenaz", "Raidho", "Fehu", "Tiwaz", "Ansuz", "Algiz", "Mannaz", "Uruz", "Thurisaz", "Naudiz", "Laguz", "Ingwaz", "Dagaz", "Gebo", "Ehwaz", "Pertho" };

        /// <summary>
        /// Label for s_spec at the same index, e.g. index 3 (Shelter) is "Sekundy w bańce", fed by
        /// TickPassive.
        /// </summary>
        private static readonly string[] s_specLabel = new[] { "Kule postawione", "Uspokojone zwierzęta", "Przyzwane szkielety", "Sekundy w bańce", "Uleczone zdrowie", "Obrażenia dig", "Wlany przepływ (Y)", "Sekundy buffa", "Obrażenia od ognia", "Udane powroty", "Zaoszczędzony węgiel", "Nałożone pieczęcie", "Sekundy lotu", "Przywołane chowańce", "Oznaczone cele", "Sekundy podtrzymania", "Zatrzymania / impulsy", "Wyssane zdrowie", "Sekundy osłony", "Naprawione kawałki", "Odepchnięcia obłoku", "Przyjęty przepływ (Y)", "Przejęte stworzenia", "Odpalone ratunki" };
        /// <summary>
        /// Null entries leave out the second extra line in RebuildCache, e.g. index 9 (Raidho)
        /// shows "Dystans powrotów (m)" but Light shows none.
        /// </summary>
        private static readonly string[] s_spec2Label = new[] { null, null, null, null, null, null, "Przyspieszony wzrost (min)", null, null, "Dystans powrotów (m)", "Dodatkowy węgiel (kiln)", null, "Wzloty", null, null, null, "Uwolnienia", "Odzyskane zdrowie", null, null, "Sekundy pracy", "Zasilone znaki", null, null };
    }
}
