using System.Collections.Generic;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>Log słupa: wpis tylko przy zmianie stanu albo co Every sekund.</summary>
    internal static class MagiaPillarLogRules
    {
        /// <summary>
        /// Five minutes: an unchanged pillar is logged again only after this many seconds.
        /// </summary>
        internal const float Every = 300f;

        internal struct KeyValuePairLite { internal string Sig; internal float At; }
        private static readonly Dictionary<int, KeyValuePairLite> s_last = new Dictionary<int, KeyValuePairLite>();

        internal static string Signature(string rune, float pool, bool susp, bool circle)
        {
            // The pool is bucketed in steps of 5, so small drift does not count as a change. For
            // example, 12.4 and 14.9 both give 2, while 15 gives 3. A negative pool counts as 0.
            return rune + "|" + Mathf.FloorToInt(Mathf.Max(0f, pool) / 5f) +
                   "|" + susp + "|" + circle;
        }

        /// <summary>Pisze, gdy stan istotny się zmienił ALBO minęło Every od ostatniego wpisu dla tego słupa.</summary>
        internal static bool ShouldLog(int key, string sig, float now)
        {
            if (s_last.TryGetValue(key, out var l) && l.Sig == sig && now - l.At < Every)
                return false;
            // Clearing keeps the map bounded. Afterwards every pillar logs once more on its next
            // call.
            if (s_last.Count > 256) s_last.Clear();
            // The timestamp is stored only when a line is written, so the five-minute window runs
            // from the last logged entry.
            s_last[key] = new KeyValuePairLite { Sig = sig, At = now };
            return true;
        }
    }
}
