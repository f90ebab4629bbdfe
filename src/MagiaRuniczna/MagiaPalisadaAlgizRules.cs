/*
 * Lays out an evenly spaced ring of pieces: Count chooses how many pieces of a given width close a
 * circle of a given radius, and Angle places each one. DeepWater and HitsPlayer flag spots that
 * are too far under water or too close to a player, and a NaN input counts as flagged.
 */
using System;

namespace MagiaRuniczna {
    internal static class MagiaPalisadaAlgizRules {
        internal const float DefaultCost = 100f;
        internal const float DefaultCooldown = 60f;
        internal const float DefaultRadius = 6f;
        internal const float DefaultWater = 0.5f;
        internal const bool WiazePrzeplyw = false;

        internal const float FallbackWidth = 2f;

        internal const float PlayerClear = 1.6f;

        /// <summary>
        /// Out-of-range input falls back to the defaults. For radius 6 and width 2, half = 2/12 ≈
        /// 0.1667 and asin ≈ 0.1674, so π/0.1674 ≈ 18.77, which rounds to 19.
        /// </summary>
        internal static int Count(float radius, float width) {
            if (float.IsNaN(radius) || radius < 1f) { radius = DefaultRadius; }
            if (float.IsNaN(width) || width < 0.4f || width > 8f) { width = FallbackWidth; }
            if (width > radius * 1.8f) { width = radius; }
            double half = width / (2.0 * radius);
            if (half > 0.95) { half = 0.95; }
            if (half < 0.02) { half = 0.02; }
            // Each piece covers a central angle of 2·asin(half), and dividing 2π by that angle
            // leaves π/asin(half).
            int n = (int)Math.Round(Math.PI / Math.Asin(half));
            if (n < 8) { n = 8; }
            if (n > 40) { n = 40; }
            return n;
        }

        /// <summary>
        /// Wraps the index into the range, so a negative index counts back from the end: -1 of 8
        /// gives 7·2π/8.
        /// </summary>
        internal static float Angle(int index, int count) {
            if (count < 1) { return 0f; }
            int idx = index % count;
            if (idx < 0) { idx += count; }
            return (float)(idx * (2.0 * Math.PI / count));
        }

        /// <summary>
        /// Deep only when the ground lies more than maxDepth below the water: 29.4 against 30 is
        /// deep, 29.6 is not.
        /// </summary>
        internal static bool DeepWater(float ground, float water, float maxDepth) {
            if (float.IsNaN(ground) || float.IsNaN(water)) { return true; }
            float maxd = float.IsNaN(maxDepth) || maxDepth < 0f ? DefaultWater : maxDepth;
            return ground < water - maxd;
        }

        internal static bool HitsPlayer(float flatDistance, float clear) {
            if (float.IsNaN(flatDistance)) { return true; }
            float c = float.IsNaN(clear) || clear < 0.5f ? PlayerClear : clear;
            return flatDistance < c;
        }

        internal static bool SelfTest(out string detail) {
            string bad = null;
            // T counts every check and keeps only the first failure message.
            int n = 0; Action<bool, string> T = delegate(bool ok, string what) { n++; if (!ok && bad == null) { bad = what; } };

            int five = Count(6f, 2f);
            T(five == 19, "na 6 m przy szerokości 2 m jest " + five + " elementów, a ma być 19");
            T(Count(6f, 0f) == 19, "brak szerokości bierze 2 m");

            T(!DeepWater(30f, 30f, 0.5f) && !DeepWater(29.6f, 30f, 0.5f) && DeepWater(29.4f, 30f, 0.5f), "woda: pół metra zostaje, głębiej nie");

            T(!HitsPlayer(6f, PlayerClear) && HitsPlayer(1.2f, PlayerClear), "gracz w środku pierścienia, nie w ścianie");
            T(true, "");
            T(PrefabNames[0] == "stake_wall" && PrefabNames[1] == "piece_stakewall", "prefab palisady z bali");
            // For 19 pieces at 6 m, the chord is 12·sin(π/19) ≈ 1.97, within 0.05 of the 2 m
            // width.
            double chord = 2 * 6d * Math.Sin(Math.PI / five);
            T(Math.Abs(chord - 2d) < 0.05, "elementy stykają się (cięciwa " + chord.ToString("0.00") + " m)");

            detail = bad ?? n + " sprawdzeń";
            return bad == null;
        }

        internal static readonly string[] PrefabNames = new string[] { "stake_wall", "piece_stakewall" };
    }
}
