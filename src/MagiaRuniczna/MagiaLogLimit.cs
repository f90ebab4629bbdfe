using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using HarmonyLib;
using UnityEngine;


namespace MagiaRuniczna;

/// <summary>Limit dziennika: podobne wpisy pluginu pisane najwyżej trzy razy.
///
/// Dotyczy tylko poziomów Debug, Message i Info własnego dziennika pluginu;
/// ostrzeżenia, błędy i werdykty testów przechodzą zawsze. Stan w pamięci.</summary>
internal static class MagiaLogLimit
{
    private static readonly Dictionary<string, int> s_seen =
        new Dictionary<string, int>(256);
    /// <summary>
    /// Re-entrance guard. Logging the message and the notice from inside the prefix must not be
    /// counted again.
    /// </summary>
    private static bool s_in;
    /// <summary>Pełny dziennik bez limitu (SzczegolowyDziennikV1 = true).</summary>
    internal static bool Szczegolowo;

    internal static void Apply(Harmony h)
    {
        try
        {
            MethodInfo target = AccessTools.Method(
                typeof(BepInEx.Logging.ManualLogSource), "Log",
                new Type[] { typeof(BepInEx.Logging.LogLevel), typeof(object) });
            if (target != null)
                h.Patch(target, new HarmonyMethod(typeof(MagiaLogLimit), "Pre"));
        }
        catch (Exception ex) { MagiaLog.Site("LogLimit.Apply", ex); }
    }

    private static bool Pre(BepInEx.Logging.ManualLogSource __instance,
        BepInEx.Logging.LogLevel level, object data)
    {
        // tylko wlasny dziennik pluginu, i nie przy pelnym dzienniku
        if (s_in || Szczegolowo || __instance == null || __instance != MagiaRunicznaPlugin.Log)
            return true;
        // ostrzezenia i bledy leca zawsze
        if ((level & (BepInEx.Logging.LogLevel.Debug | BepInEx.Logging.LogLevel.Message
            | BepInEx.Logging.LogLevel.Info)) == 0)
            return true;
        try
        {
            // A null message gives kind "" and is counted like any other kind.
            string msg = data as string ?? (data != null ? data.ToString() : null);
            int n;
            // The lock protects the counter dictionary, because logging can come from several
            // threads.
            lock (s_seen) { n = MagiaLogLimitRules.Decide(s_seen, msg); }
            if (n == 0) return true;
            // From the fourth message of a kind onward, the original call is skipped.
            if (n == 2) return false;
            s_in = true;
            try
            {
                // The third message is written again by hand, followed by the notice, and the
                // original call is skipped so it does not appear twice.
                __instance.Log(level, msg);
                __instance.Log(level, "(dalsze podobne wpisy ukryte – pełny dziennik: SzczegolowyDziennikV1 = true)");
            }
            finally { s_in = false; }
            return false;
        }
        catch (Exception ex) { MagiaLog.Site("LogLimit.Pre", ex); return true; }
    }
}

/// <summary>Czysta decyzja limitu: najwyżej trzy wpisy jednego rodzaju.</summary>
internal static class MagiaLogLimitRules
{
    internal const int MaxPerKind = 3;

    /// <summary>Rodzaj wpisu: pierwsze 28 znaków bez cyfr. "SLUPY 69: ..." i "SLUPY 70: ..." to ten sam rodzaj.</summary>
    internal static string Kind(string msg)
    {
        if (string.IsNullOrEmpty(msg)) return "";
        var sb = new StringBuilder(28);
        // Digits are skipped before counting, so the kind takes the first 28 non-digit characters
        // and can reach further into the message.
        for (int i = 0; i < msg.Length && sb.Length < 28; i++)
        {
            char c = msg[i];
            if (!char.IsDigit(c)) sb.Append(c);
        }
        return sb.ToString();
    }

    /// <summary>mr_test i wszystkie werdykty leca zawsze.</summary>
    internal static bool Exempt(string msg)
    {
        // The match is case-sensitive, so any message containing PASS or FAIL, even inside a word,
        // is never limited.
        return msg != null && (msg.StartsWith("[mr_test", StringComparison.Ordinal)
            || msg.IndexOf("SMOKE", StringComparison.Ordinal) >= 0
            || msg.IndexOf("PASS", StringComparison.Ordinal) >= 0
            || msg.IndexOf("FAIL", StringComparison.Ordinal) >= 0);
    }

    /// <summary>0 pisz, 1 pisz i zapowiedź ciszy, 2 ucisz.</summary>
    internal static int Decide(Dictionary<string, int> seen, string msg)
    {
        if (Exempt(msg)) return 0;
        string k = Kind(msg);
        int c;
        seen.TryGetValue(k, out c);
        // The counter never resets, so a kind silenced once stays silent until restart.
        c++;
        seen[k] = c;
        if (c < MaxPerKind) return 0;
        if (c == MaxPerKind) return 1;
        return 2;
    }

    internal static bool SelfTest(out string why)
    {
        why = "limit dziennika";
        var seen = new Dictionary<string, int>();
        if (Decide(seen, "Budowle 4129: widok sieci A") != 0) return false;
        if (Decide(seen, "Budowle 4130: widok sieci A") != 0) return false;
        if (Decide(seen, "Budowle 4131: widok sieci A") != 1) return false;
        if (Decide(seen, "Budowle 4132: widok sieci A") != 2) return false;
        if (Decide(seen, "[mr_testpas] x") != 0 || Decide(seen, "[mr_testpas] x") != 0
            || Decide(seen, "[mr_testpas] x") != 0 || Decide(seen, "[mr_testpas] x") != 0) return false;
        why = "dziennik bez zalewu";
        return true;
    }
}
