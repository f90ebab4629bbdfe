/*
 * Lets converter code draw flow from MagiaEnergy under the fixed id "wlew:Przetwornik" and later
 * release it. Any exception is logged and read as no flow, so callers get 0 instead of an error.
 */
using System;
using UnityEngine;

namespace MagiaRuniczna
{
    // 0.40.502: wspólny most do napędu eitr z przepływu.
    internal static class MagiaConverterFlow
    {
        internal const string Id = "wlew:Przetwornik";

        internal static float Free { get { try { return MagiaEnergy.FlowFree; } catch (Exception e) { MagiaLog.Site("MagiaConverterFlow.Free", e); return 0f; } } }

        internal static float Grant(float ask)
        {
            // Invalid requests return 0 without calling MagiaEnergy. For example, -1, NaN and
            // infinity all return 0.
            if (!(ask > 0f) || float.IsNaN(ask) || float.IsInfinity(ask)) return 0f;
            try { return MagiaEnergy.FlowGrant(Id, ask); } catch (Exception e) { MagiaLog.Site("MagiaConverterFlow.Grant", e); return 0f; }
        }

        internal static void End()
        {
            try { MagiaEnergy.FlowRelease(Id); } catch (Exception e) { MagiaLog.Site("MagiaConverterFlow.End", e); }
        }
    }
}
