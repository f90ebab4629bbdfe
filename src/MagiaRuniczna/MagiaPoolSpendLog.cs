/*
 * Adds up the Y drawn from a pool for each rune and each localized reason. Once a minute it writes
 * one log line per rune with the total and the six largest reasons, then clears all totals. The
 * minute is checked only when Add runs.
 */
using System.Collections.Generic;
using System.Linq;

namespace MagiaRuniczna;

/// <summary>
/// Raport zużycia puli per runa: za co ciągnięto Y, zsumowane do jednej linii na minutę.
/// </summary>
internal static class MagiaPoolSpendLog
{
    private static readonly Dictionary<string, Dictionary<string, float>> s_sum = new Dictionary<string, Dictionary<string, float>>();
    private static float s_flushAt = -1f;

    internal static void Add(string rune, string what, float y)
    {
        if (y <= 0f || string.IsNullOrEmpty(rune)) return;
        if (!s_sum.TryGetValue(rune, out var b)) s_sum[rune] = b = new Dictionary<string, float>();
        string key = string.IsNullOrEmpty(what) ? "?" : (Localization.instance != null ? Localization.instance.Localize(what) : what);
        b[key] = (b.TryGetValue(key, out var cur) ? cur : 0f) + y;
        // Once one rune has more than 40 reasons, the reason with the smallest total is dropped,
        // and its amount leaves that rune's minute sum.
        if (b.Count > 40) b.Remove(b.OrderBy(x => x.Value).First().Key); // bez rośnięcia
        // The first Add starts the 60-second window. Each Flush starts the next one.
        if (s_flushAt < 0f) s_flushAt = UnityEngine.Time.time + 60f;
        if (UnityEngine.Time.time >= s_flushAt) Flush();
    }

    internal static string Line(string rune, Dictionary<string, float> d)
    {
        float sum = d.Values.Sum();
        string top = string.Join(", ", d.OrderByDescending(x => x.Value).Take(6)
            .Select(x => x.Key + " " + x.Value.ToString("0.0")));
        return "Pula " + rune + " (0.40.838): w ostatniej minucie zeszło "
               + sum.ToString("0.0") + " Y – " + top;
    }

    private static void Flush()
    {
        s_flushAt = UnityEngine.Time.time + 60f;
        foreach (var kv in s_sum)
            if (kv.Value.Count > 0) MagiaRunicznaPlugin.Log?.LogInfo(Line(kv.Key, kv.Value));
        s_sum.Clear();
    }
}
