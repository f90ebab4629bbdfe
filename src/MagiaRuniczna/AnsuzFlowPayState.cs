/*
 * Pays a cost in pieces across frames while a button is held. AnsuzFlowPayState moves through
 * start, charging, done, abort or free, and AnsuzActionPayState wraps it with a latch so that one
 * held press pays at most once. Each Step call stands for one frame, and the caller supplies the
 * frame number and a grant callback that is asked for the amount still wanted.
 */
using System;

namespace MagiaRuniczna
{
    // Płatność kosztu po kawałku (526): pierwszy tick start, potem postęp;
    // 30 klatek braku = reset. Koszt darmowy kończy ładowanie od razu.
    internal sealed class AnsuzFlowPayState
    {
        internal const int StaleFrames = 30;
        internal bool Charging { get; private set; }
        internal float Collected { get; private set; }
        internal int Percent { get; private set; }
        internal int Milestone { get; private set; }
        private int _lastFrame = int.MinValue / 2;
        internal void Reset() { Charging = false; Collected = 0f; Percent = 0; Milestone = 0; }

        internal FlowPayPhase Step(bool held, float cost, int frame, Func<float, float> grant)
        {
            Milestone = 0;
            // The stale check comes before the held check. A held press after a gap of more than
            // 30 frames therefore restarts as Started, and a release after such a gap returns
            // Idle, not Aborted.
            if (Charging && frame - _lastFrame > StaleFrames) Reset();
            _lastFrame = frame;
            if (!held) { if (!Charging) return FlowPayPhase.Idle; Reset(); return FlowPayPhase.Aborted; }
            if (AnsuzFlowPayRules.IsFree(cost)) { Reset(); return FlowPayPhase.Free; }
            bool fresh = false;
            if (!Charging) { Charging = true; Collected = 0f; Percent = 0; fresh = true; }
            float want = BindFlowRules.Want(Collected, cost);
            if (want > 0f)
            {
                // A null grant contributes nothing, so the charge stays where it is.
                float got = grant != null ? grant(want) : 0f;
                Collected = BindFlowRules.Add(Collected, got, cost);
            }
            int pct = BindFlowRules.Percent(Collected, cost);
            Milestone = BindFlowRules.Milestone(Percent, pct);
            Percent = pct;
            if (BindFlowRules.Complete(Collected, cost))
            {
                // Reset clears Percent and Milestone. The milestone just reached is saved first,
                // and Percent is set to 100 afterwards so the caller can read both.
                int m = Milestone; Reset(); Percent = 100; Milestone = m;
                return FlowPayPhase.Done;
            }
            return fresh ? FlowPayPhase.Started : FlowPayPhase.Charging;
        }

        internal float Progress(float cost)
        {
            return Charging ? BindFlowRules.Progress(Collected, cost) : 0f;
        }
    }

    // Płatność akcji: po zapłacie blokada aż do zwolnienia przycisku.
    internal sealed class AnsuzActionPayState
    {
        private readonly AnsuzFlowPayState _s = new AnsuzFlowPayState();
        private bool _latch;
        internal AnsuzFlowPayState Machine { get { return _s; } }
        internal bool Step(bool on, bool held, bool edge, bool ok, float cost,
            int frame, Func<float, float> grant, out FlowPayPhase ph)
        {
            ph = FlowPayPhase.Idle;
            if (!held) _latch = false;
            // When the feature is off or not allowed, any running charge is aborted and the raw
            // edge is returned, so the action fires on a plain press.
            if (!(on && ok))
            {
                if (_s.Charging) ph = _s.Step(false, cost, frame, null);
                return edge;
            }
            // After a Done, the latch blocks payment until the button is released.
            if (held && _latch) return false;
            ph = _s.Step(held, cost, frame, grant);
            if (ph == FlowPayPhase.Done) { _latch = true; return true; }
            return ph == FlowPayPhase.Free ? edge : false;
        }
    }
}
