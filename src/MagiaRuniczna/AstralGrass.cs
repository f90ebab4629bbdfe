using System;
using System.Collections.Generic;
using UnityEngine;

namespace MagiaRuniczna
{
    // 0.40.937: kolory trawy zmienione przez astralny wzrok; RestoreNow oddaje zapamiętane barwy
    // (przy zamknięciu świata), Remember zapamiętuje barwę materiału przed pierwszą zmianą.
    internal static class AstralGrass
    {
        private static readonly Dictionary<Material, Color> s_saved = new Dictionary<Material, Color>();

        internal static void Remember(Material m)
        {
            if (m == null || s_saved.ContainsKey(m)) return;
            s_saved[m] = m.color;
        }

        internal static void RestoreNow()
        {
            foreach (var kv in s_saved)
            {
                try { if (kv.Key != null) kv.Key.color = kv.Value; }
                catch (Exception e) { MagiaLog.Site("AstralGrass.Restore", e); }
            }
            s_saved.Clear();
        }
    }
}
