/*
 * Accumulates Stopwatch tick totals and per-call maxima for named slots over 60-second windows of
 * unscaled time. At the end of each window it logs a report if MagiaPomiarRules judges the window
 * costly enough, and it records startup timings once the world is ready. Slots come from Init or
 * are added on demand by Slot. Time is added either with AddSince from a caller's own timestamp,
 * or with Begin followed by a chain of Mark calls, each charging the time since the previous Begin
 * or Mark. EndFrame must run once per frame to count frames and close windows, and Teraz builds a
 * report on demand.
 */
using System;
using System.Diagnostics;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// Pomiar wydajności — najdroższe miejsca moda, raz na minutę do dziennika, i na żądanie.
    /// Miary przez Stopwatch.
    /// </summary>
    internal static class MagiaPomiar
    {
        internal static string[] Nazwy = new string[0];
        internal static long StartAwakeTicks = 0;   // baza czasów
        internal static long AwakeTicks = 0;         // wtyczka: czysty koszt startu
        internal static long PierwszySwiatTicks = 0; // do pierwszej klatki świata: menu + ładowanie
        private static bool s_world = false;
        private static long[] s_sum = new long[0];
        private static long[] s_max = new long[0];
        private static long[] s_lastSum = new long[0];   // ostatnie domknięte okno, do ręcznego odczytu
        private static long[] s_lastMax = new long[0];
        private static float s_windowEnd = -1f;
        private static int s_frames = 0;
        private static int s_lastFrames = 0;
        private static long s_t = 0;

        /// <summary>
        /// Replaces the names and allocates zeroed current counters; the last closed window is left
        /// as it is.
        /// </summary>
        internal static void Init(string[] nazwy)
        {
            Nazwy = nazwy ?? new string[0];
            s_sum = new long[Nazwy.Length];
            s_max = new long[Nazwy.Length];
        }

        /// <summary>Pozycja miary po nazwie — dorejestrowuje nową, gdy jej jeszcze nie ma.</summary>
        internal static int Slot(string nazwa)
        {
            // Lookup is linear, by string equality. A new name extends the names and both current
            // arrays by one, so indices handed out earlier stay valid.
            int i = Array.IndexOf(Nazwy, nazwa);
            if (i >= 0) return i;
            i = Nazwy.Length;
            Array.Resize(ref Nazwy, i + 1);
            Nazwy[i] = nazwa;
            Array.Resize(ref s_sum, i + 1);
            Array.Resize(ref s_max, i + 1);
            return i;
        }

        /// <summary>Dorzuca czas od znacznika t0 do pozycji i.</summary>
        internal static void AddSince(int i, long t0)
        {
            // The elapsed time is taken before the index check, and an out-of-range index such as
            // -1 is dropped silently.
            long d = Stopwatch.GetTimestamp() - t0;
            if (i < 0 || i >= s_sum.Length) return;
            s_sum[i] += d;
            if (d > s_max[i]) s_max[i] = d;
        }

        internal static void Begin()
        {
            s_t = Stopwatch.GetTimestamp();
        }

        internal static void Mark(int i)
        {
            long now = Stopwatch.GetTimestamp();
            // d covers the time since the last Begin or Mark. s_t moves forward even when i is out
            // of range, so a skipped slot's time is not charged to the next Mark.
            long d = now - s_t;
            s_t = now;
            if (i < 0 || i >= s_sum.Length) return;
            s_sum[i] += d;
            if (d > s_max[i]) s_max[i] = d;
        }

        internal static void EndFrame()
        {
            try
            {
                s_frames++;
                // Runs once: the first frame with ZNet and either a local player or a dedicated
                // server marks the world as ready. PierwszySwiatTicks is measured from
                // StartAwakeTicks, so that value must be set when the plugin starts.
                if (!s_world && ZNet.instance != null && (Player.m_localPlayer != null || ZNet.instance.IsDedicated()))
                {
                    s_world = true;
                    PierwszySwiatTicks = Stopwatch.GetTimestamp() - StartAwakeTicks;
                    double sw = MagiaPomiarRules.Ms(AwakeTicks, Stopwatch.Frequency);
                    Log("Start: wtyczka (Awake) " + sw.ToString("0") + " ms, do pierwszej klatki świata " + (MagiaPomiarRules.Ms(PierwszySwiatTicks, Stopwatch.Frequency) / 1000.0).ToString("0.0") + " s (razem z menu i ładowaniem gry)");
                }
                float now = Time.unscaledTime;
                // The very first call only opens the window, so the first report comes about 60 s
                // later.
                if (s_windowEnd < 0f) { s_windowEnd = now + 60f; return; }
                if (now < s_windowEnd) return;
                s_windowEnd = now + 60f;
                // The closed window's arrays are handed over by reference and fresh ones are
                // allocated below. Nothing is copied, and the last window stays frozen for Teraz.
                s_lastSum = s_sum;
                s_lastMax = s_max;
                s_lastFrames = s_frames;
                if (MagiaPomiarRules.Zglos(Nazwy, s_lastSum, s_lastFrames, Stopwatch.Frequency)) Log(MagiaPomiarRules.Raport(Nazwy, s_lastSum, s_lastMax, s_lastFrames, Stopwatch.Frequency));
                s_sum = new long[Nazwy.Length];
                s_max = new long[Nazwy.Length];
                s_frames = 0;
            }
            catch (Exception e)
            {
                MagiaLog.Site("Pomiar.EndFrame", e);
            }
        }

        /// <summary>
        /// Bieżący raport na żądanie: z ostatniego domkniętego okna, a przed pierwszym
        /// domkniętym oknem z bieżących liczników.
        /// </summary>
        internal static string Teraz()
        {
            // Before any window has closed, s_lastFrames is 0, so the running counters of the
            // current window are reported instead.
            bool starczy = s_lastFrames > 0;
            string r = MagiaPomiarRules.Raport(Nazwy, starczy ? s_lastSum : s_sum, starczy ? s_lastMax : s_max, starczy ? s_lastFrames : s_frames, Stopwatch.Frequency);
            return "Start: wtyczka (Awake) " + MagiaPomiarRules.Ms(AwakeTicks, Stopwatch.Frequency).ToString("0") + " ms" + "\n" + r;
        }

        private static void Log(string s)
        {
            try
            {
                // When Log is null, nothing is written.
                MagiaRunicznaPlugin.Log?.LogInfo("[pomiar] " + s);
            }
            catch (Exception e)
            {
                MagiaLog.Site("Pomiar.Log", e);
            }
        }
    }
}
