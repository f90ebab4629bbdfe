/*
 * Pure rules for the legacy station charge paths. Old and new variants sit side by side and
 * SelfTest checks their results, while AcceptGeboRpc bounds how much Gebo a non-owner may send.
 */
using System;

namespace MagiaRuniczna
{
    // Stare sciezki stacji „Laduj / Laduj2” nie dopisuja juz ladunku;
    // Gebo od innego gracza jest ograniczone do MaxPeerGebo.
    internal static class MagiaStationLegacyChargeRules
    {
        internal const float MaxPeerGebo = 5f;

        // === OLD store.Charge(amount)
        internal static float ApplyLegacyCharge_OLD(float amount)
        {
            // The negated comparison also rejects NaN, which returns 0.
            if (!(amount > 0f))
            {
                return 0f;
            }

            return amount;
        }

        // === NEW
        internal static float ApplyLegacyCharge_NEW(float amount)
        {
            // Returns 0 for any input, so this path adds no charge.
            return 0f;
        }

        // === OLD Charge + Add
        internal static float ApplyLegacyCharge2_OLD(float pay, float gebo)
        {
            // Each part is floored at zero: (10, 5) gives 15, and (10, -3) gives 10.
            return Math.Max(0f, pay) + Math.Max(0f, gebo);
        }

        // === NEW
        internal static float ApplyLegacyCharge2_NEW(float pay, float gebo)
        {
            return 0f;
        }

        // === Gebo peer: cap (0 .. 5]
        internal static bool AcceptGeboRpc(long sender, float amount, bool isOwnerLocalTick)
        {
            // The owner's own tick accepts any positive amount.
            if (isOwnerLocalTick)
            {
                return amount > 0f;
            }

            // Peers are limited to (0, MaxPeerGebo], so 3 passes and 1000 fails; NaN fails on both
            // paths.
            return amount > 0f && amount <= MaxPeerGebo;
        }

        /// <summary>
        /// Returns false with detail naming the first check that failed.
        /// </summary>
        internal static bool SelfTest(out string detail)
        {
            detail = "";
            if (ApplyLegacyCharge_OLD(50f) != 50f) { detail = "OLD charge"; return false; }
            if (ApplyLegacyCharge_NEW(50f) != 0f) { detail = "NEW charge reject"; return false; }
            if (ApplyLegacyCharge2_OLD(10f, 5f) != 15f) { detail = "OLD charge2"; return false; }
            if (ApplyLegacyCharge2_NEW(10f, 5f) != 0f) { detail = "NEW charge2 reject"; return false; }
            if (AcceptGeboRpc(123L, 1000f, false)) { detail = "peer dump reject"; return false; }
            if (!AcceptGeboRpc(123L, 3f, false)) { detail = "peer tick allow"; return false; }
            if (!AcceptGeboRpc(0L, 50f, true)) { detail = "owner tick gebo"; return false; }
            detail = "ok772 legacy Laduj/Laduj2 reject FAIL-old add PASS-new 0; Gebo peer cap5";
            return true;
        }
    }
}
