/*
 * Validates and clamps item energy values and runs a paid effect with rollback. TryEffect deducts
 * the cost before calling the effect and writes the original charge back if the effect returns
 * false or throws, then rethrows. A non-finite value or non-positive capacity yields 0, and Gift
 * grants at most the free room: charge 7, capacity 10 and offer 5 give 3.
 */
using System;

namespace MagiaRuniczna {
    // Reguły energii przedmiotu: normalizacja ładunku, opłata i zwrot przy nieudanym efekcie.
    internal static class MagiaItemEnergyRules {
        internal static bool Finite(float value) {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        internal static float Normalize(float value, float capacity) {
            if (!Finite(value) || !Finite(capacity) || capacity <= 0f) return 0f;
            return Math.Max(0f, Math.Min(value, capacity));
        }

        internal static bool CanPay(float charge, float cost) {
            // A zero or negative cost can never be paid.
            return Finite(charge) && Finite(cost) && cost > 0f && charge >= cost;
        }

        internal static float Gift(float charge, float capacity, float offer) {
            if (!Finite(offer) || !Finite(capacity) || capacity <= 0f || offer <= 0f) return 0f;
            return Math.Min(offer, Math.Max(0f, capacity - Normalize(charge, capacity)));
        }

        internal static bool TryEffect(float cost, Func<float> read, Action<float> write, Func<bool> effect) {
            float before = read();
            if (!CanPay(before, cost)) return false;
            write(before - cost);
            try {
                if (effect()) return true;
                write(before);
                return false;
            } catch (Exception e) {
                MagiaLog.Site("MagiaItemEnergyRules#L26", e);
                write(before);
                throw;
            }
        }
    }
}
