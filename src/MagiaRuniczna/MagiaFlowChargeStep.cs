/*
 * Decides how much flow a charge may draw in one frame. StationFlowRules computes the step from
 * frame time, free flow rate, remaining room and the block state. When nothing can be drawn, a
 * throttled note explains why.
 */
using UnityEngine;
using UnityEngine.UI;

namespace MagiaRuniczna
{
    // Skokowe zaczerpniecie z przeplywu zamiast % na klatke (0.40.552).
    internal static class MagiaFlowChargeStep
    {
        private static float s_noteAt;
        internal static float LastRate;

        // Ile wolno pobrac w tej klatce; gdy nic, co ~1,5 s pokazuje powod.
        internal static float Want(float dt, float room)
        {
            bool blocked = MagiaAnsuzPenalty553.FlowBlocked;
            float flowRate = MagiaEnergyLabels.FreeYps;
            LastRate = flowRate;
            float d = StationFlowRules.EnchantStep(dt, flowRate, room, blocked);
            // A note is shown at most once per 1.5 s; the second clause resets the throttle when
            // the stored deadline is more than 2 s ahead of now. Room of 0.0005 or less gives no
            // note at all.
            if (d <= 0f && room > 0.0005f && (Time.unscaledTime >= s_noteAt || Time.unscaledTime < s_noteAt - 2f))
            {
                s_noteAt = Time.unscaledTime + 1.5f;
                string why = blocked
                    ? AnsuzPenalty553Rules.BlockText(MagiaAnsuzPenalty553.BlockLeft)
                    : (StationFlowRules.EnchantRefusal(flowRate, false) ?? "Brak wolnego przepływu – Doładuj nic nie ładuje (zwolnij obciążenia albo poczekaj).");
                MagiaFlow549.Note(why, 1.6f);
            }
            return d;
        }
    }
}
