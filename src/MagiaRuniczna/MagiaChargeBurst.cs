using System;
using BepInEx.Configuration;
using UnityEngine;

namespace MagiaRuniczna
{
    // 0.40.254: licznik strzalow z ladunkow. Samo liczenie i wpis w dzienniku —
    // nic nie blokuje, nic nie wysyla.
    // 0.40.262: dwa stroiki nad tym licznikiem.
    // * wspolny odstep: minimalny czas miedzy dowolnymi dwoma strzalami z ladunkow,
    //   niezaleznie od runy.
    // * okno rytmu: najwyzej N strzalow na 10 s (niezaleznie od run). Oba
    //   domyslnie WYLACZONE: zero zmian zachowania.
    // Rdzen liczenia: ChargeBurstRules ponizej.
    internal static class MagiaChargeBurst
    {
        internal static ConfigEntry<bool> Cfg;
        // Odstep i okno (0.40.262).
        internal static ConfigEntry<float> GapCfg;   // wspolny: s miedzy DOWOLNYMI strzalami
        internal static ConfigEntry<int> WindowCfg;  // okno: max strzalow na 10 s

        internal static bool On { get { return Cfg != null && Cfg.Value; } }

        internal static void Bind(ConfigFile cfg)
        {
            Cfg = cfg.Bind("9 - Ladunki pociskow (synchronizowane z serwera)", "LicznikLadunkowV1", false,
                new ConfigDescription(
                    "0.40.254: licznik strzałów z ładunków (Kenaz, Tiwaz, Sowilo, Laguz, Thurisaz i inne) w oknie 10 s: przy co najmniej dwóch strzałach zapisuje wpis w dzienniku (najwyżej co 2 s), np. przy szybkiej zmianie run. Niczego nie ogranicza i nic nie wysyła. Lokalny. Domyślnie wyłączone."));
            // Stroiki odstepu i okna. 0 = wylaczone: zero zmian zachowania.
            GapCfg = cfg.Bind("9 - Ladunki pociskow (synchronizowane z serwera)", "ChargeGapGlobalV1", 0f,
                new ConfigDescription(
                    "0.40.262: wspólny odstęp (s) między dowolnymi dwoma strzałami z ładunków, niezależnie od runy (zamyka furtkę szybkiej zmiany run: dziś każda runa ma własny odstęp). Zalecane 0,3. 0 = wyłączone (dziś). Liczone lokalnie u rzucającego; ładunek i eitr za strzał bez zmian.",
                    new AcceptableValueRange<float>(0f, 5f), new ConfigurationManagerAttributes { IsAdminOnly = true }));
            WindowCfg = cfg.Bind("9 - Ladunki pociskow (synchronizowane z serwera)", "ChargeBurstWindowV1", 0,
                new ConfigDescription(
                    "0.40.263: okno rytmu: najwyżej tyle strzałów z ładunków (dowolnych run razem) na 10 s; kolejny strzał czeka, aż najstarszy wypadnie z okna. Zalecane 6. 0 = wyłączone (dziś). Liczone lokalnie u rzucającego; ładunek i eitr za strzał bez zmian.",
                    new AcceptableValueRange<int>(0, 60), new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }

        // Stan: wspolny odstep od ostatniego strzalu + okno 10 s ostatnich czasow.
        // Wszystko na zegarze gracza.
        const int MaxBurst = 64; // pojemnosc tablic czasow.
        static readonly float[] s_lim = new float[MaxBurst];
        static int s_limN;

        // Wspolny wait (s) przed kolejnym strzalem z ladunku: dluzszy z odstepu
        // od ostatniego strzalu dowolnej runy i z okna 10 s. Wylaczone daja 0.
        static float s_lastAny = -999f;
        internal static float SharedWait(float now)
        {
            float gapW = GapCfg == null ? 0f : ChargeBurstRules.GapWait(s_lastAny, GapCfg.Value, now);
            float winW = WindowCfg == null ? 0f : ChargeBurstRules.WindowWait(s_lim, s_limN, now, 10f, WindowCfg.Value);
            // When both limits are on, the caller waits for the longer one.
            return gapW > winW ? gapW : winW; // dluzej wygrywa
        }
        // Odnotowanie strzalu z ladunku dla odstepu i okna.
        internal static void NoteAny(float now)
        {
            // Times are recorded only while a limit is on, so turning one on later never blocks on
            // shots fired before.
            if (GapCfg != null && GapCfg.Value > 0f) s_lastAny = now;
            if (WindowCfg != null && WindowCfg.Value > 0) s_limN = ChargeBurstRules.Push(s_lim, s_limN, now, 10f);
        }

        static readonly float[] s_times = new float[MaxBurst];
        static int s_n;
        static float s_lastLog = -999f;

        internal static void Note(string key)
        {
            if (!On) return;
            try
            {
                float t = Time.unscaledTime;
                s_n = ChargeBurstRules.Push(s_times, s_n, t, 10f);
                int n = ChargeBurstRules.CountInWindow(s_times, s_n, t, 10f);
                // The log needs at least two shots in the window and at least 2 s since the last
                // entry.
                if (!ChargeBurstRules.ShouldLog(s_lastLog, t, n)) return;
                s_lastLog = t;
                MagiaRunicznaPlugin.Log?.LogInfo("Ładunki: " + n + " strzałów w ostatnich " + 10f.ToString("0") + " s (ostatni: " + key + ")");
            }
            catch (Exception e) { MagiaLog.Site("MagiaChargeBurst.Note#1", e); }
        }
    }

    // Rdzen liczenia i wpisu (0.40.263): oddzielony od Unity i BepInEx —
    // kazda regula dostaje czas parametrem.
    internal static class ChargeBurstRules
    {
        // Okno: 10 s.
        internal const float Window = 10f;
        // Pojemnosc tablicy czasow.
        internal const int Cap = 64;
        // Wpis w dzienniku najwyzej raz na 2 s.
        internal const float LogGap = 2f;
        // Gorna granica okna: 60.
        internal const int WindowMax = 60;

        // Odrzuca czasy starsze niz window, doklada "now"; gdy tablica pelna,
        // wypycha najstarszy. Zwraca liczbe elementow.
        internal static int Push(float[] times, int n, float now, float window)
        {
            int k = 0;
            // Old times are compacted in place, keeping order from oldest to newest, which
            // WindowWait depends on.
            for (int i = 0; i < n; i++) if (now - times[i] < window) times[k++] = times[i];
            // When full, the oldest entry is dropped so the new time always fits; at most 64 times
            // are kept.
            if (k >= times.Length) { for (int i = 1; i < k; i++) times[i - 1] = times[i]; k = times.Length - 1; }
            times[k++] = now;
            return k;
        }

        // Liczba czasow w oknie (now - t < window, t <= now).
        internal static int CountInWindow(float[] times, int n, float now, float window)
        {
            int act = 0;
            for (int i = 0; i < n; i++) if (now - times[i] < window && times[i] <= now) act++;
            return act;
        }

        // Wait (s) przed kolejnym strzalem: odstep liczony od ostatniego
        // strzalu dowolnej runy (lastAny). Odstep <= 0 lub NaN daje 0.
        internal static float GapWait(float lastAny, float gap, float now)
        {
            if (float.IsNaN(gap) || gap <= 0f) return 0f;
            // Example: last shot at 10 s with a 0.3 s gap gives a 0.2 s wait at 10.1 s.
            float w = lastAny + gap - now;
            return w > 0f ? w : 0f;
        }

        // Wait w sekundach: 0 gdy miesci sie w oknie albo okno wylaczone.
        // max przycinane do WindowMax.
        internal static float WindowWait(float[] times, int n, float now, float window, int max)
        {
            // Fewer stored shots than the limit means no wait; a limit of 0 turns the window off.
            if (max <= 0 || n <= 0 || max > n) return 0f;
            if (max > WindowMax) max = WindowMax;
            // The wait runs until the max-th newest shot leaves the window. Example: with max 6
            // and that shot at t=3, the next shot waits until t=13.
            float w = times[n - max] + window - now;
            return w > 0f ? w : 0f;
        }

        // Wpis co najwyzej raz na LogGap, przy co najmniej dwoch strzalach.
        internal static bool ShouldLog(float lastLog, float now, int count)
        {
            return count >= 2 && (now - lastLog) >= LogGap;
        }
    }
}
