/*
 * Caches GameObject names by instance ID, so repeated lookups skip reading go.name; null objects
 * and null names give "".
 */
using System.Collections.Generic;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>v0.42.126 — pamięć podręczna GameObject.name według InstanceID.</summary>
    internal static class MagiaPrefabNameCache
    {
        private static readonly Dictionary<int, string> s_names = new Dictionary<int, string>(512);

        internal static string Of(GameObject go)
        {
            if (go == null) return "";
            int id = go.GetInstanceID();
            if (s_names.TryGetValue(id, out string n)) return n;
            n = go.name ?? "";
            // Once the cache holds more than 8192 entries it is emptied whole, not trimmed, and a
            // name changed after its first lookup is not seen again.
            if (s_names.Count > 8192) s_names.Clear();
            s_names[id] = n;
            return n;
        }
    }
}
