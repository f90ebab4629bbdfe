/*
 * Stateless math for the Sowilo Reduction cone: which points it hits and how held energy burns
 * out. Targeted widens InCone with a narrow band along the aim line. Clamp feeds Fraction, Radius,
 * FromRadius and ExtinguishSeconds, and EnergyAfterHold, with its alias Reduce, drains energy
 * linearly over that time. SelfTest replays fixed cases against the constants and formulas.
 */
using System;
using UnityEngine;

namespace RuneOfLight
{
    /// <summary>
    /// 6.2.8: Sowilo — stożek Redukcji: 8 m od pierwszej chwili przytrzymania; wygaszenie 2 s + 4 s×(E/Emax). </summary>
    internal static class Sowilo628Rules
    {
        internal const float ReductionReachMax = 8.0f;
        internal const float ReachGrowSeconds = 0.0f;       // pełne 8 m od pierwszego momentu; dalszy czas = wygaszanie
        internal const float WeakestExtinguishSeconds = 2.0f;
        internal const float StrongestExtinguishSeconds = 6.0f;
        internal const float MinimumFraction = 0.05f;
        internal const float DimSecondsMax = 0.0f;          // bez pośredniego przygasania
        internal const float ExtinguishTailSeconds = 2.0f;
        /// <summary>Połowa szerokości wąskiego pasa w Targeted.</summary>
        internal const float AimSlack = 2.5f;
        /// <summary>Dodatkowy zasięg wąskiego pasa ponad zasięg stożka.</summary>
        internal const float AimExtra = 6.0f;

        internal static float FullExtinguishSeconds => StrongestExtinguishSeconds;

        /// <summary>
        /// Any positive finite hold gives the full 8 m at once, e.g. Reach(0.01) is 8; zero,
        /// negative or non-finite time gives 0, and the second argument never changes the result.
        /// </summary>
        internal static float Reach(float heldSeconds, float maximumIgnored = 0.0f)
        {
            if (!Finite(heldSeconds) || heldSeconds <= 0.0f) return 0.0f;
            return ReductionReachMax; // natychmiast
        }

        /// <summary>
        /// The point (x,y,z) is measured from the apex, and forward need not be unit length. The
        /// test dot ≥ 0 with dot² ≥ 0.75·|d|²·|f|² means an angle of at most 30° (cos ≥ 0.866)
        /// without any square roots: forward (0,0,1) accepts (0.5,0,1) but rejects (1,0,1) at 45°.
        /// </summary>
        internal static bool InCone(float x, float y, float z, float fx, float fy, float fz, float range)
        {
            if (!Finite(x) || !Finite(y) || !Finite(z) || !Finite(fx) || !Finite(fy) || !Finite(fz) ||
                !Finite(range) || range <= 0.0f) return false;
            float distSq = x * x + y * y + z * z, forwardSq = fx * fx + fy * fy + fz * fz;
            // A forward vector shorter than 0.01 has no direction, so no point counts as inside.
            if (distSq > range * range || forwardSq < 0.0001f) return false;
            float dot = x * fx + y * fy + z * fz;
            return dot >= 0.0f && dot * dot >= 0.75f * distSq * forwardSq;
        }

        /// <summary>Czy włączyć Oślepienie (Redukcja) od tego bodźca: stożek celowania ALBO wąski
        /// pas wzdłuż kierunku, sięgający nieco dalej niż stożek.</summary>
        internal static bool Targeted(float x, float y, float z, float fx, float fy, float fz, float range)
        {
            if (InCone(x, y, z, fx, fy, fz, range)) return true;
            // Repeated because a false from InCone does not tell invalid input from a plain miss.
            if (!Finite(x) || !Finite(y) || !Finite(z) || !Finite(fx) || !Finite(fy) || !Finite(fz) ||
                !Finite(range) || range <= 0.0f) return false;
            float fLen = fx * fx + fy * fy + fz * fz;
            if (fLen < 0.0001f) return false;
            float inv = 1.0f / (float)Math.Sqrt(fLen);
            // along is the distance ahead on the unit aim line, and |d|² − along² is the squared
            // distance from that line. Example: with range 8, a point 12 m ahead and 2 m to the
            // side passes (12 ≤ 14 and 4 ≤ 6.25), although the cone misses it.
            float along = (x * fx + y * fy + z * fz) * inv;
            if (along < 0.0f || along > range + AimExtra) return false;
            const float halfWidth = AimSlack;
            return x * x + y * y + z * z - along * along <= halfWidth * halfWidth;
        }

        /// <summary>
        /// Non-finite input or a non-positive capacity gives 0; otherwise energy is kept within
        /// 0..capacity.
        /// </summary>
        internal static float Clamp(float energy, float capacity)
        {
            if (!Finite(energy) || !Finite(capacity) || capacity <= 0.0f) return 0.0f;
            return Math.Max(0.0f, Math.Min(capacity, energy));
        }

        internal static float Fraction(float energy, float capacity)
        {
            // Written as a negated test so that a NaN capacity also gives 0.
            if (!(capacity > 0.0f)) return 0.0f;
            return Clamp(energy, capacity) / capacity;
        }

        internal static float Radius(float energy, float capacity, float maxRadius)
        {
            // The square root makes the covered area, not the radius, proportional to energy: 7.5
            // of 30 is fraction 0.25, which gives half the maximum radius.
            return maxRadius * (float)Math.Sqrt(Fraction(energy, capacity));
        }

        internal static float FromRadius(float radius, float maximum, float capacity)
        {
            // Inverse of Radius, capacity·(r/max)² clamped: radius 5 of max 10 with capacity 30
            // gives 7.5.
            if (maximum <= 0.0f) return 0.0f;
            return Clamp(capacity * radius * radius / (maximum * maximum), capacity);
        }

        /// <summary>Sekundy wygaszenia = 2 + 4×(E/Emax). strongestCapacity==0 → wyłącznie własne capacity.</summary>
        internal static float ExtinguishSeconds(float energy, float capacity, float strongestCapacity = 0.0f)
        {
            energy = Clamp(energy, capacity);
            // The reference is the larger of own and strongest capacity, so a smaller
            // strongestCapacity is ignored. Example: energy 15 of 30 against a strongest of 60
            // gives fraction 0.25 and 2 + 4·0.25 = 3 s.
            float strongest = Math.Max(capacity, (strongestCapacity > 0.0f ? strongestCapacity : capacity));
            if (strongest <= 0.0f) return WeakestExtinguishSeconds;
            float fraction = energy / strongest;
            if (fraction < 0.0f) fraction = 0.0f;
            if (fraction > 1.0f) fraction = 1.0f;
            return WeakestExtinguishSeconds + (StrongestExtinguishSeconds - WeakestExtinguishSeconds) * fraction;
        }

        internal static float EnergyAfterHold(float energy0, float capacity, float heldSeconds, float strongestCapacity = 0.0f)
        {
            energy0 = Clamp(energy0, capacity);
            if (!Finite(heldSeconds) || heldSeconds <= 0.0f) return energy0;
            // T is taken once from the starting energy. With 30 of 30, T = 6 s, so holding for 3 s
            // leaves 15.
            float tExt = ExtinguishSeconds(energy0, capacity, strongestCapacity);
            if (tExt <= 1e-6f || heldSeconds >= tExt) return 0.0f; // gaśnie dokładnie w T(E)
            return Clamp(energy0 * (1.0f - heldSeconds / tExt), capacity);
        }

        internal static float Reduce(float energy, float capacity, float seconds, float strongestCapacity = 0.0f)
        {
            return EnergyAfterHold(energy, capacity, seconds, strongestCapacity);
        }

        /// <summary>
        /// Stops at the first failed check, with detail naming it; on success detail carries a
        /// summary. Besides the constants, it checks instant reach, the 2 s, 4 s and 6 s times,
        /// energy above 0 just before T, and energy of exactly 0 at T.
        /// </summary>
        internal static bool SelfTest(out string detail)
        {
            detail = null;
            // stałe 6.2.8
            if (Math.Abs(ReductionReachMax - 8.0f) > 1e-5f) { detail = "reach max 8"; return false; }
            if (Math.Abs(WeakestExtinguishSeconds - 2.0f) > 1e-5f) { detail = "weakest 2s"; return false; }
            if (Math.Abs(StrongestExtinguishSeconds - 6.0f) > 1e-5f) { detail = "strongest 6s"; return false; }
            if (Math.Abs(FullExtinguishSeconds - 6.0f) > 1e-4f) { detail = "full 6s"; return false; }
            // zasięg natychmiast
            if (Reach(0.0f, 120.0f) != 0.0f || Math.Abs(Reach(0.01f, 120.0f) - 8.0f) > 1e-4f) { detail = "Reach instant 8"; return false; }
            if (Reach(100.0f, 999.0f) > 8.0001f) { detail = "Reach hard clamp"; return false; }
            // wygaszenie: puste→2s, pełne→6s, liniowo
            float any = 1.5f;
            if (Math.Abs(ExtinguishSeconds(0.0f, 30.0f, 0.0f) - 2.0f) > 1e-3f) { detail = "empty→2s"; return false; }
            if (Math.Abs(ExtinguishSeconds(30.0f, 30.0f, 0.0f) - 6.0f) > 1e-3f) { detail = "full→6s"; return false; }
            float tWeak = ExtinguishSeconds(any, 30.0f, 0.0f);
            // 1.5 of 30 is fraction 0.05, so T should be 2.2 s.
            if (tWeak > 2.3f || tWeak < 2.0f) { detail = "weakish T " + tWeak; return false; }
            if (EnergyAfterHold(any, 30.0f, tWeak - 0.01f, 0.0f) <= 0.0f) { detail = "weak almost"; return false; }
            if (EnergyAfterHold(any, 30.0f, tWeak, 0.0f) != 0.0f) { detail = "weak → 0"; return false; }
            if (EnergyAfterHold(30.0f, 30.0f, 5.99f, 0.0f) <= 0.0f) { detail = "full almost"; return false; }
            if (EnergyAfterHold(30.0f, 30.0f, 6.0f, 0.0f) != 0.0f) { detail = "full 6s → 0"; return false; }
            float mid = ExtinguishSeconds(15.0f, 30.0f, 0.0f); // (15/30) → 2+2 = 4 s
            if (Math.Abs(mid - 4.0f) > 1e-3f) { detail = "mid 4s"; return false; }
            if (EnergyAfterHold(15.0f, 30.0f, mid, 0.0f) != 0.0f) { detail = "mid → 0"; return false; }
            detail = "703 Redukcja ≤8 m instant; weakest 2 s → strongest 6 s linear";
            return true;
        }

        private static bool Finite(float v) { return !float.IsNaN(v) && !float.IsInfinity(v); }
    }
}
