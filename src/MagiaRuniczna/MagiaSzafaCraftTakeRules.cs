namespace MagiaRuniczna
{
    /// <summary>
    /// 775: remote craft-take must match storage rules (no claim-on-use, no owner bypass).
    /// </summary>
    internal static class MagiaSzafaCraftTakeRules
    {
        /// <summary>Old: claim vanilla tile whenever not owner — craft-take also claimed wardrobe.</summary>
        internal static bool ShouldClaim_OLD(bool isOwner) { return !isOwner; }
        /// <summary>
        /// Under the old rule, taking depended on owning the tile after claiming it.
        /// </summary>
        internal static bool CanTakeLocal_OLD(bool isOwnerAfterClaim) { return isOwnerAfterClaim; }

        /// <summary>
        /// The new rule never claims, so remote crafting never moves ownership of the wardrobe.
        /// </summary>
        internal static bool ShouldClaim_NEW(bool isOwner) { return false; }
        internal static bool CanTakeLocal_NEW(bool isOwner) { return isOwner; }

        /// <summary>Sliced: OLD claims+takes; NEW rejects non-owner and allows owner.</summary>
        internal static bool SelfTest(out string detail)
        {
            detail = "";
            if (!ShouldClaim_OLD(false) || ShouldClaim_OLD(true)) { detail = "OLD claim"; return false; }
            if (ShouldClaim_NEW(false) || ShouldClaim_NEW(true)) { detail = "NEW never claim"; return false; }
            if (CanTakeLocal_NEW(false)) { detail = "NEW reject non-owner"; return false; }
            if (!CanTakeLocal_NEW(true)) { detail = "NEW allow owner"; return false; }
            // The guest scenario: the old rule claims, while the new rule neither claims nor
            // takes.
            bool oldBad = ShouldClaim_OLD(false);
            bool newOk = !ShouldClaim_NEW(false) && !CanTakeLocal_NEW(false);
            if (!oldBad || !newOk) { detail = "scenario guest"; return false; }
            detail = "ok775 craft-take FAIL-old claim PASS-new owner-only no-claim";
            return true;
        }
    }
}
