/*
 * Configures the shared surface ring for this rune with the WarmGold color, the "Calming" label
 * and fixed numeric settings.
 */
using UnityEngine;

namespace RuneOfCalming
{
    internal sealed class SurfaceRing : MagiaRuniczna.MagiaSurfaceRing
    {
        public SurfaceRing(string name)
            : base("RuneOfCalming", RuneOfCalmingPlugin.Log, name,
                MagiaRuniczna.MagiaSurfaceRing.WarmGold, "Calming",
                2.5f, 0.28f, false)
        { }
    }
}
