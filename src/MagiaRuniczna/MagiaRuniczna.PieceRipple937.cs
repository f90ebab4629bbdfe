using System;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// Zeroes the _RippleDistance shader property on a material that has it.
    /// </summary>
    internal static class MagiaPieceRipple937
    {
        internal static int Zeroed;

        internal static Material Zero(Material m)
        {
            // Materials without the property are returned untouched and not counted. Zeroed counts
            // successful calls across all materials.
            try { if (m != null && m.HasProperty("_RippleDistance")) { m.SetFloat("_RippleDistance", 0f); Zeroed++; } }
            catch (Exception ex) { MagiaLog.Site("MagiaPieceRipple937.Zero", ex); }
            return m;
        }
    }
}
