using System;
using System.Collections.Generic;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// Dziennik wywołań do testu: zbiera identyfikatory zapytanych i wywołanych zdarzeń,
    /// bez dotykania samych zdarzeń. Zbiera tylko, gdy jest włączony.
    /// </summary>
    internal static class MagiaPasProbe
    {
        /// <summary>
        /// While false, Asked and Fired record nothing, but the WasAsked and WasFired queries still
        /// read the earlier contents.
        /// </summary>
        internal static bool Active;
        private static readonly HashSet<string> s_asked = new HashSet<string>();
        private static readonly HashSet<string> s_fired = new HashSet<string>();

        /// <summary>
        /// Null ids are dropped because a HashSet would store null as an entry.
        /// </summary>
        internal static void Asked(string id) { if (Active && id != null) s_asked.Add(id); }
        internal static void Fired(string id) { if (Active && id != null) s_fired.Add(id); }
        internal static bool WasAsked(string id) { return s_asked.Contains(id); }
        internal static bool WasFired(string id) { return s_fired.Contains(id); }
        /// <summary>
        /// Clear does not change Active; a test should clear and then switch the probe on.
        /// </summary>
        internal static void Clear() { s_asked.Clear(); s_fired.Clear(); }
        /// <summary>
        /// This hands out the live set, so it must not be iterated while Fired may still add to it.
        /// </summary>
        internal static IEnumerable<string> FiredAll { get { return s_fired; } }
    }
}
