using HarmonyLib;
using MagiaRuniczna;
using UnityEngine;

namespace RuneOfDanceMacabre {
    /// <summary>Pierścień domeny na powierzchni terenu — ciepłe złoto (<see cref="MagiaSurfaceRing.WarmGold"/>).</summary>
    internal sealed class SurfaceRing : MagiaSurfaceRing {
        /// <summary>
        /// Fixed ring look for this rune: warm gold with the numeric style parameters passed to the
        /// base ring.
        /// </summary>
        public SurfaceRing(string name)
            : base("RuneOfDanceMacabre", RuneOfDanceMacabrePlugin.Log, name, WarmGold,
                  "Dance Macabre", 2.5f, 0.28f, false) { }
    }
}
