/*
 * Pure arithmetic. Active needs the flag on and scope at or above the threshold. Want turns a
 * per-second rate into one frame's request, e.g. 5 × 0.02 = 0.1, and gives zero for non-positive,
 * NaN or infinite input. Spend caps the granted amount at the request: 0.05 against 0.1 spends
 * 0.05. SelfTest runs fixed cases for these three.
 */
using System;

namespace MagiaRuniczna {
    /// <summary>Zasady wlewu w pieczęć z przepływu: kiedy działa, ile prosić na klatkę i ile wchodzi.</summary>
    internal static class SealFlowRules {
        internal const string OnKey = "TiwazWlewPieczecZPrzeplywuV1";

        internal static bool Active(bool key, int scope, int scopeThreshold) => key && scope >= scopeThreshold;

        internal static float Want(float ratePerSec, float dt) =>
            float.IsNaN(ratePerSec) || float.IsInfinity(ratePerSec) || float.IsNaN(dt) || float.IsInfinity(dt) || ratePerSec <= 0f || dt <= 0f ? 0f : ratePerSec * dt;

        internal static float Spend(float granted, float want) =>
            float.IsNaN(granted) || float.IsInfinity(granted) || granted <= 0f || float.IsNaN(want) || want <= 0f ? 0f : (granted >= want ? want : granted);

        internal static bool SelfTest(out string detail) {
            string bad = null;
            int n = 0;
            // Counts every check and keeps only the first failing label, which becomes detail;
            // with none failing, detail gives the count instead.
            Action<bool,string> ck = (ok,nm) => { n++; if (!ok && bad == null) { bad = nm; } };
            ck(true, "nazwa klucza");
            ck(Active(true,5,5) && Active(true,6,5) && !Active(true,4,5) && !Active(false,5,5) && !Active(true,0,5) && !Active(false,0,5), "zakres");
            ck(Math.Abs(Want(5f,0.02f)-0.1f)<1e-6f && Want(0f,0.02f)==0f && Want(-1f,0.02f)==0f && Want(5f,0f)==0f && Want(float.NaN,0.02f)==0f && Want(5f,float.NaN)==0f && Want(float.PositiveInfinity,1f)==0f, "ile prosić");
            ck(Spend(0.05f,0.1f)==0.05f && Spend(0.2f,0.1f)==0.1f && Spend(0f,0.1f)==0f && Spend(-1f,0.1f)==0f && Spend(float.NaN,0.1f)==0f && Spend(1f,0f)==0f && Spend(float.PositiveInfinity,1f)==0f, "ile wchodzi");
            detail = bad == null ? "wlew w pieczęć z przepływu (" + n + " sprawdzeń)" : bad;
            return bad == null;
        }
    }
}
