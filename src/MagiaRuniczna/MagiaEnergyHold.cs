/*
 * Shares out free flow among consumers within each frame and reports what is spent. The first
 * FlowGrant in a frame opens a ledger with that frame's dt, own flow and burden total, and every
 * request in the frame draws from it by id. Granted amounts add up per id in s_drainAcc. At most
 * every half second, DrainLines turns them into per-second rates and merges in the burden holds.
 * The remaining members answer upkeep and burden queries, compute orb spending from the ledger,
 * build meditation HUD state, and re-apply the scope and its components.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace MagiaRuniczna
{
    internal static partial class MagiaEnergy
    {
        /// <summary>
        /// A frame value of -1 makes sure the first FlowGrant always begins a ledger.
        /// </summary>
        private static readonly EnergyLedgerState s_ledger = new EnergyLedgerState();
        private static int s_ledgerFrame = -1;
        private static readonly Dictionary<string, float> s_drainAcc = new Dictionary<string, float>();
        private static readonly Dictionary<string, float> s_drainRates = new Dictionary<string, float>();
        /// <summary>
        /// The cached list is returned between refreshes. s_drainAt is the unscaled time of the
        /// last refresh.
        /// </summary>
        private static List<DrainListRules.Item> s_drainLines = new List<DrainListRules.Item>();
        private static float s_drainAt;

        /// <summary>
        /// Sweeps stale holds first, so a form that stopped calling in does not keep lowering free
        /// flow.
        /// </summary>
        internal static float FlowFree
        {
            get
            {
                BurdenSweepIfAny();
                return MagiaEnergyFlowRules.Free(FlowYMine, Burden);
            }
        }

        /// <summary>
        /// Returns 0 when flow is off or when the Ansuz penalty refuses the id. Calls in the same
        /// frame share one ledger, so they compete for the same free flow per frame.
        /// </summary>
        internal static float FlowGrant(string id, float want)
        {
            if (!FlowOn)
            {
                return 0f;
            }
            if (MagiaAnsuzPenalty553.Refuse(id))
            {
                return 0f;
            }
            BurdenSweepIfAny();
            int frame = Time.frameCount;
            if (frame != s_ledgerFrame)
            {
                s_ledgerFrame = frame;
                s_ledger.Begin(frame, Time.deltaTime, FlowYMine, Burden);
            }
            // The ledger is given unscaled time, so game pause or time scale does not affect it.
            float got = s_ledger.Grant(id, want, Time.unscaledTime);
            // The amount recorded for drain lines is the ledger grant, taken before the tree
            // multipliers below.
            if (got > 0f && id != null)
            {
                float acc;
                s_drainAcc.TryGetValue(id, out acc);
                s_drainAcc[id] = acc + got;
            }
            // Load trackers see the request before any boost: the grow tracker gets both asked and
            // granted amounts, the pour tracker only the asked amount.
            MagiaGrowLoad.OnGrant(id, want, got);
            MagiaPourLoad.OnGrant(id, want);
            if (got > 0f && id != null)
            {
                // Ids starting with "nasyc:" or "bind:" get tree multipliers. The boosted value is
                // only returned to the caller, so it does not enter the drain totals.
                if (id.StartsWith("nasyc:", StringComparison.Ordinal))
                {
                    got = MagiaDrzewkaRules.Boost(got, want, MagiaDrzewka.SatMul);
                }
                else if (id.StartsWith("bind:", StringComparison.Ordinal))
                {
                    got = MagiaDrzewkaRules.Boost(got, want, MagiaDrzewka.BindCollectMul);
                }
            }
            return got;
        }

        internal static void FlowRelease(string id)
        {
            s_ledger.Release(id);
        }

        /// <summary>
        /// Refreshes at most every 0.5 s of unscaled time. For example, 3 Y granted over 1.5 s
        /// shows as 2 Y/s. A gap of 5 s or more throws the collected grants away instead of
        /// averaging them. The totals are cleared on every refresh. With flow off, the list is
        /// built from empty rates.
        /// </summary>
        internal static List<DrainListRules.Item> DrainLines()
        {
            float now = Time.unscaledTime;
            float span = now - s_drainAt;
            if (span < 0.5f)
            {
                return s_drainLines;
            }
            s_drainAt = now;
            s_drainRates.Clear();
            if (FlowOn)
            {
                if (span < 5f)
                {
                    foreach (KeyValuePair<string, float> acc in s_drainAcc)
                    {
                        s_drainRates[acc.Key] = acc.Value / span;
                    }
                }
                // Burden holds are added as their own rates next to the measured grants.
                s_burdens.AddTo(s_drainRates);
            }
            s_drainAcc.Clear();
            s_drainLines = DrainListRules.Lines(s_drainRates);
            return s_drainLines;
        }

        /// <summary>
        /// True when any of the named upkeep holds exists, any "stwor:" or "bind:" hold exists, or
        /// something is growing.
        /// </summary>
        internal static bool HasUpkeep
        {
            get
            {
                return s_burdens.Has("utrzymanie:kregi")
                    || s_burdens.Has("utrzymanie:raidho-pertho")
                    || s_burdens.Has("forma:czas")
                    || s_burdens.Has("utrzymanie:eihwaz-zwinny-krok")
                    || s_burdens.Has("utrzymanie:isaz-wiazka")
                    || MagiaGrowLoad.AnyGrowing
                    || s_burdens.HasPrefix("stwor:")
                    || s_burdens.HasPrefix("bind:");
            }
        }

        internal static bool HasBurden(string id)
        {
            return s_burdens.Has(id);
        }

        internal static bool BurdenAnyDecay
        {
            get { return s_burdens.AnyDecay(s_spent); }
        }

        /// <summary>
        /// Valid only in the frame the ledger began and when dt is positive; otherwise 0. The
        /// ledger's leftover is turned into a rate by dividing by the clamped dt. For example, free
        /// flow 5, leftover 0.05 and dt 0.02 give 5 − 2.5 = 2.5, and the result is never below 0.
        /// </summary>
        internal static float OrbSpending
        {
            get
            {
                if (!FlowOn || s_ledgerFrame != Time.frameCount || !(Time.deltaTime > 0f))
                {
                    return 0f;
                }
                return Mathf.Max(0f, FlowFree - s_ledger.FreeNow / MagiaEnergyFlowRules.ClampDt(Time.deltaTime));
            }
        }

        /// <summary>
        /// Returns 0 for nothing to show, 1 while sitting and counting towards a buff, and 2 while
        /// the buff runs. Without the timed mode, all time outputs are zeroed. activate is the
        /// configured stage length, without the tree multiplier.
        /// </summary>
        internal static int MedHudKind(out float sit, out float activate, out float remaining, out float mult)
        {
            activate = MedStageSecCfg != null ? MedStageSecCfg.Value : 40f;
            sit = MedSitSeconds;
            remaining = MedRemaining;
            mult = MedAddYps;
            if (!MedDoubleOn)
            {
                sit = 0f;
                remaining = 0f;
                mult = 0f;
                return 0;
            }
            if (MedDoubleActive)
            {
                return 2;
            }
            if (sit > 0.01f)
            {
                return 1;
            }
            return 0;
        }

        /// <summary>
        /// During the buff, this is the share left of a stage-6 buff. Otherwise it is sit time over
        /// six stages: with 40 s stages that is 240 s to full, so 60 s gives 0.25. A zero buff
        /// length returns 0 rather than dividing.
        /// </summary>
        internal static float MedVisLevel
        {
            get
            {
                if (!MedOn)
                {
                    return 0f;
                }
                if (MedDoubleActive)
                {
                    float full = MeditationStageRules.BuffSeconds(6, MedMaxMinCfg != null ? MedMaxMinCfg.Value : 5f);
                    if (!(full > 0f))
                    {
                        return 0f;
                    }
                    return MeditationHudRules.Clamp01(MedRemaining / full);
                }
                float stageSec = MedStageSecCfg != null ? MedStageSecCfg.Value : 40f;
                return MeditationHudRules.Clamp01(MedSitSeconds / (stageSec * 6f));
            }
        }

        /// <summary>
        /// Repeats the scope choice from Bind without the warning, then makes sure the HUD
        /// components exist.
        /// </summary>
        internal static void RefreshScope()
        {
            if (ScopeCfg == null)
            {
                return;
            }
            bool rejected;
            s_scope = MagiaEnergyRules.EffectiveScope(MagiaEnergyRules.NormalizeScope(ScopeCfg.Value, out rejected));
            MagiaChronicle.RememberCostUnit(s_scope >= 2 ? "flow" : "eitr");
            EnsureScopeParts();
        }

        /// <summary>
        /// Adds the bar HUD from scope 1 and the meditation component when meditation is on. It
        /// never removes them, and it does nothing until the plugin instance exists.
        /// </summary>
        internal static void EnsureScopeParts()
        {
            try
            {
                GameObject host = MagiaRunicznaPlugin.Instance != null ? MagiaRunicznaPlugin.Instance.gameObject : null;
                if (host == null)
                {
                    return;
                }
                if (BarOn && host.GetComponent<MagiaEnergyHud>() == null)
                {
                    host.AddComponent<MagiaEnergyHud>();
                }
                if (MedOn && host.GetComponent<MagiaEnergyMeditation>() == null)
                {
                    host.AddComponent<MagiaEnergyMeditation>();
                }
            }
            catch (Exception e)
            {
                MagiaLog.Site("MagiaEnergy.EnsureScopeParts#1", e);
            }
        }
    }
}
