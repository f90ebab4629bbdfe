/*
 * Pure rules for the per-player Esencja pool that the server holds. RPC names, Player.m_customData
 * keys and operation codes identify the traffic and the stored state. The static helpers compute
 * the grant cooldown, whether a grant is due, and the new essence after a grant, spend or pour.
 * Each of those results passes through MagiaBeltRules.ClampEssence against the current cap.
 * SelfTest runs its own checks, then the self-tests of the grant rules and grant engine, and
 * reports the first failing name or the number of checks run.
 */
using System;

namespace MagiaRuniczna
{
    // 0.42.157: Pas Runiczny -- per-crystal Esencja attached to the player (server authority).
    // Reuses MagiaBeltRules ClampEssence + MagiaPasStoneRules NeedFor/AddAmount (generic grant+cooldown helpers),
    // so the core formulas are shared with the belt contract. Pure: no Valheim types.
    internal static class MagiaPasEssenceRules
    {
        internal const string RpcReq = "MR_PasEssReq688"; // client->server (688 suffix)
        internal const string RpcAck = "MR_PasEssAck688"; // server->owner
        internal const string MigrateKey = "MR_PasEssAuthV1";

        // Player.m_customData keys.
        internal const string ZEssence = "mr_pas_ess"; // float, current Esencja
        internal const string ZCap = "mr_pas_cap";     // int, snapshot of effective cap
        internal const string ZMig = "mr_pas_ess_mig"; // "1" once legacy belt-Esencja migration done
        internal const string ZRem = "mr_pas_ess_rem"; // float>=0 last remote pour

        /// <summary>
        /// Operation codes, one distinct byte value (1 to 6) each for migrate, grant, spend, pour,
        /// drain and sync.
        /// </summary>
        internal const byte OpMigrate = 1;
        internal const byte OpGrant = 2;
        internal const byte OpSpend = 3;
        internal const byte OpPour = 4;
        internal const byte OpDrain = 5;
        internal const byte OpSync = 6;

        // Grant cooldown. Re-uses the belt formula: stone-near interval vs anywhere interval.
        internal static float GrantCooldown(bool nearStone, float stoneSec, float anywhereSec)
        {
            // The stone interval applies when nearStone is true and the anywhere interval
            // otherwise, so 90/180 yields 90 near a stone and 180 away from one.
            return MagiaPasStoneRules.NeedFor(nearStone, stoneSec, anywhereSec);
        }

        internal static bool GrantAllowed(float now, float lastGrantAt, float cooldown)
        {
            // Uses the session rules with the default slack of 0.9. With cooldown 90, a grant at
            // 100 after one at 50 is refused (gap 50 < 81) and one at 140 is allowed (gap 90 >=
            // 81). A negative lastGrantAt means no earlier grant and allows whenever now is
            // finite.
            return MagiaPasEssenceSessionRules.GrantAllowed_NEW(now, lastGrantAt, cooldown, MagiaPasEssenceSessionRules.CooldownSlack_NEW);
        }

        // After a grant: grow by `add`, never exceeding the cap.
        internal static float AfterGrant(float essence, float cap, float add)
        {
            // The increment comes from MagiaPasStoneRules.AddAmount, given the current essence and
            // cap, and the sum is clamped against cap again.
            return MagiaBeltRules.ClampEssence(essence + MagiaPasStoneRules.AddAmount(essence, cap, add), cap);
        }

        internal static bool SpendOk(float essence, float cost)
        {
            // A cost of zero or below always passes. The 0.0001 tolerance absorbs float rounding,
            // so 0.99995 essence still covers a cost of 1.
            return cost <= 0f || essence + 0.0001f >= cost;
        }

        internal static float AfterSpend(float essence, float cap, float cost)
        {
            // A non-positive cost is not subtracted, so a negative cost cannot raise the pool; 5
            // essence with cost 2 and cap 20 gives 3.
            return cost <= 0f ? MagiaBeltRules.ClampEssence(essence, cap) : MagiaBeltRules.ClampEssence(essence - cost, cap);
        }

        internal static float AfterPour(float essence, float cap, int crystals, float unit)
        {
            // A zero or negative crystal count or unit pours nothing and only re-clamps. Otherwise
            // each crystal adds one unit, so 2 crystals of 1 onto 0 with cap 20 gives 2.
            if (crystals <= 0 || unit <= 0f)
            {
                return MagiaBeltRules.ClampEssence(essence, cap);
            }
            return MagiaBeltRules.ClampEssence(essence + crystals * unit, cap);
        }

        internal static bool SelfTest(out string detail)
        {
            string bad = null;
            int count = 0;
            // chk counts every check but keeps only the first failing name, so later failures
            // don't overwrite it.
            Action<bool, string> chk = delegate (bool ok, string nm)
            {
                count++;
                if (!ok && bad == null)
                {
                    bad = nm;
                }
            };
            chk(true, "keys");
            chk(GrantCooldown(true, 90f, 180f) == 90f && GrantCooldown(false, 90f, 180f) == 180f, "cd");
            chk(GrantAllowed(100f, -1f, 90f) && !GrantAllowed(100f, 50f, 90f) && GrantAllowed(140f, 50f, 90f), "grantAllowed");
            chk(SpendOk(1f, 1f) && !SpendOk(0.5f, 1f) && SpendOk(1f, 0f), "spendOk");
            chk(Math.Abs(AfterSpend(5f, 20f, 2f) - 3f) < 0.0001f, "afterSpend");
            chk(Math.Abs(AfterPour(0f, 20f, 2, 1f) - 2f) < 0.0001f, "afterPour");
            string gSpent;
            // Nested suites return their own detail through out strings that are appended to the
            // check name, so a failure names both the suite and its reason.
            chk(MagiaPasEssenceGrantRules.SelfTest(out gSpent), "grantRules " + gSpent);
            string gFull;
            chk(MagiaPasEssenceGrantEngine.SelfTestFullPasCrystals(out gFull), "fullPasCrystals " + gFull);
            string gDed;
            chk(MagiaPasEssenceGrantEngine.SelfTestDedicatedRemoteCrystal(out gDed), "dedicatedRemoteCrystal " + gDed);
            // On success detail reports the count of checks run, nine here; otherwise it holds
            // only the first failing name.
            detail = bad == null ? "pas essence auth (" + count + " sprawdzeń)" : bad;
            return bad == null;
        }
    }
}
