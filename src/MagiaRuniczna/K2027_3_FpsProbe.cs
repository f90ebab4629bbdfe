/*
 * Optional timing of hot code paths, off unless the config toggle is enabled. Callers pair BeginTs
 * with EndTs (raw Stopwatch timestamps) or Begin with End (a Stopwatch instance), or wrap the work
 * in Run. Each end call folds the elapsed ticks into a per-key sum, max and count under a lock.
 * MaybeLog then, at most once per LogEverySec of unscaled time, snapshots and clears that table
 * and writes one sorted line of average and maximum milliseconds per key. MagiaFpsProbeRules holds
 * the pure conversion and formatting.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using BepInEx.Configuration;
using UnityEngine;

namespace MagiaRuniczna;

// 0.40.736: lekki profiler FPS pod fixami 724–735 – BŁĄD-1 (0.40.722-rules).
// Toggle MagiaFpsProbeV1 (default OFF). Rule: co 60 s logLine avg/max ms per name.
// Zero FPS-griefu domyślnie (no-op).
internal static class MagiaFpsProbe
{
    internal static ConfigEntry<bool> Enabled;
    /// <summary>
    /// Per-key totals since the last log; guarded by s_lock and emptied on each log.
    /// </summary>
    private static readonly Dictionary<string, Acc> s_acc = new Dictionary<string, Acc>(8);
    private static readonly object s_lock = new object();
    /// <summary>
    /// Next unscaled time at which a log is allowed; because it starts at zero, the first recorded
    /// sample logs at once.
    /// </summary>
    private static float s_logAt;
    private struct Acc { public long Sum; public long Max; public int N; }

    internal static void Bind(ConfigFile cfg)
    {
        try
        {
            Enabled = cfg.Bind("9 - Diagnostyka", MagiaFpsProbeRules.ConfigKey, false,
                "0.40.736: profiler FPS (Stopwatch) – co 60 s w logu avg/max ms dla " +
                "Szafa/Collector, WardGun, MagiaHudLayout, Fehu. Domyślnie wyłączony.");
        }
        catch (Exception e) { MagiaLog.Site("MagiaFpsProbe.Bind", e); }
    }

    /// <summary>
    /// False before Bind has run, so the probes stay no-ops until the config is bound.
    /// </summary>
    internal static bool On => Enabled != null && Enabled.Value;

    // Pomiar hot-spotu: znacznik czasu tylko gdy On; EndTs pomija start==0.
    internal static long BeginTs(string key)
    {
        // Zero doubles as the "not measuring" marker that EndTs checks.
        if (!On || string.IsNullOrEmpty(key)) return 0;
        return Stopwatch.GetTimestamp();
    }

    internal static void EndTs(long start, string key)
    {
        if (start == 0 || string.IsNullOrEmpty(key)) return;
        try
        {
            long d = Stopwatch.GetTimestamp() - start;
            // Negative differences are recorded as zero rather than lowering the sum.
            if (d < 0) d = 0;
            lock (s_lock)
            {
                Acc a;
                if (!s_acc.TryGetValue(key, out a)) a = default;
                a.Sum += d;
                a.N++;
                if (d > a.Max) a.Max = d;
                // Acc is a struct, so the modified copy must be written back.
                s_acc[key] = a;
            }

            MaybeLog();
        }
        catch (Exception e) { MagiaLog.Site("MagiaFpsProbe.EndTs", e); }
    }

    internal static Stopwatch Begin(string key)
    {
        if (!On || string.IsNullOrEmpty(key)) return null;
        Stopwatch sw = new Stopwatch();
        sw.Start();
        return sw;
    }

    internal static void End(Stopwatch sw, string key)
    {
        if (sw == null || string.IsNullOrEmpty(key)) return;
        try
        {
            sw.Stop();
            // ElapsedTicks is in Stopwatch.Frequency units, the same unit as GetTimestamp, so both
            // styles share one table and one conversion.
            long t = sw.ElapsedTicks;
            lock (s_lock)
            {
                Acc a;
                if (!s_acc.TryGetValue(key, out a)) a = default;
                a.Sum += t;
                a.N++;
                if (t > a.Max) a.Max = t;
                s_acc[key] = a;
            }

            MaybeLog();
        }
        catch (Exception e) { MagiaLog.Site("MagiaFpsProbe.End", e); }
    }

    // Opaque wrapper gdy toggle ON; gdy OFF wywołuje act normalnie (bez Stopwatch).
    internal static void Run(string key, Action act)
    {
        if (act == null) return;
        // When off, act runs directly with no Stopwatch allocation and no try/finally.
        if (!On)
        {
            act();
            return;
        }

        Stopwatch sw = Begin(key);
        // The finally block records the time even when act throws; the exception still propagates.
        try { act(); }
        finally { End(sw, key); }
    }

    private static void MaybeLog()
    {
        if (!On) return;
        float now = Time.unscaledTime;
        // Samples keep accumulating between logs; only the first call after a window has passed
        // does the snapshot and formatting work.
        if (now < s_logAt) return;
        s_logAt = now + MagiaFpsProbeRules.LogEverySec;
        long freq = Stopwatch.Frequency;
        Dictionary<string, Acc> snap;
        lock (s_lock)
        {
            snap = new Dictionary<string, Acc>(s_acc);
            s_acc.Clear();
        }

        if (snap.Count == 0) return;
        List<string> lines = new List<string>(snap.Count);
        foreach (KeyValuePair<string, Acc> kv in snap)
        {
            double avg = MagiaFpsProbeRules.AvgMs(kv.Value.Sum, kv.Value.N, freq);
            double mx = MagiaFpsProbeRules.TicksToMs(kv.Value.Max, freq);
            lines.Add(MagiaFpsProbeRules.FormatLine(kv.Key, avg, mx, kv.Value.N));
        }

        // Ordinal sort gives the same key order from one log line to the next, since dictionary
        // order is unspecified.
        lines.Sort(StringComparer.Ordinal);
        MagiaRunicznaPlugin.Log?.LogInfo("[736-fps] " + string.Join(" | ", lines));
    }
}

internal static class MagiaFpsProbeRules
{
    internal const float LogEverySec = 60f;
    internal const string ConfigKey = "MagiaFpsProbeV1";

    internal static double TicksToMs(long ticks, long freq)
    {
        if (freq <= 0 || ticks < 0) return 0;
        // For example, 1000 ticks at a frequency of 1,000,000 is 1 ms.
        return 1000.0 * ticks / freq;
    }

    internal static double AvgMs(long sumTicks, int n, long freq)
    {
        // No samples yields 0 rather than a division by zero.
        if (n <= 0) return 0;
        return TicksToMs(sumTicks, freq) / n;
    }

    internal static string FormatLine(string name, double avgMs, double maxMs, int samples)
    {
        if (string.IsNullOrEmpty(name)) name = "?";
        // Invariant culture keeps a dot as the decimal separator. For example, ("HUD", 0.12, 0.5,
        // 60) gives "HUD avg=0.12ms max=0.5ms n=60".
        return name + " avg=" + avgMs.ToString("0.###", CultureInfo.InvariantCulture) +
               "ms max=" + maxMs.ToString("0.###", CultureInfo.InvariantCulture) + "ms n=" + samples;
    }

    internal static bool SelfTest(out string detail)
    {
        if (Math.Abs(TicksToMs(1000, 1000000) - 1.0) > 1e-9) { detail = "ticks"; return false; }
        if (Math.Abs(AvgMs(2000, 2, 1000000) - 1.0) > 1e-9 || AvgMs(0, 0, 1000000) != 0)
        {
            detail = "avg";
            return false;
        }

        string line = FormatLine("HUD", 0.12, 0.5, 60);
        if (!line.StartsWith("HUD avg=0.12") || !line.Contains("max=0.5") || !line.Contains("n=60"))
        {
            detail = "fmt " + line;
            return false;
        }

        detail = "ok";
        return true;
    }
}
