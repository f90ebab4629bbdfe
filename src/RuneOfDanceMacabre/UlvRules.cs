using HarmonyLib;
using UnityEngine;

namespace RuneOfDanceMacabre {
    /// <summary>Parametry Ulva; ugryzienie rośnie z poziomem Runy.</summary>
    internal static class UlvRules {
        /// <summary>
        /// Ulv baseline lifetime in seconds, eitr cost and health; the tooltip shows these as the
        /// lower ends of its charge ranges.
        /// </summary>
        internal const float Life = 60f;
        internal const float Cost = 120f;
        internal const float Hp = 80f;

        /// <summary>Obrażenia ugryzienia per poziom Runy (1–4: 20, 25, 30, 36).</summary>
        internal static float Bite(int level) => s_bite[Mathf.Clamp(level, 1, 4)];
        /// <summary>
        /// Index 0 is never read because the level is clamped to 1–4; it only lets the level be
        /// used directly as the index.
        /// </summary>
        private static readonly float[] s_bite = { 20f, 20f, 25f, 30f, 36f };

        internal static bool Is(SummonKind k) => k == SummonKind.Ulv;
    }
}
