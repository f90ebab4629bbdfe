using System;

namespace RuneOfAnsuz
{
    internal static class AnsuzSerpentPullRules
    {
        // Środek modelu leży 0,15 m przed punktem gracza; pysk mieści się między MouthMin a MouthMax.
        internal const float ModelCenterZ = 0.15f;
        internal const float MouthMin = 0.9f;
        internal const float MouthMax = 6f;
        internal const float MouthHeight = 0.45f;

        // Pysk leży pół długości ciała przed środkiem modelu, w granicach MouthMin..MouthMax.
        internal static float MouthForward(float bodyLength)
        {
            // Lengths up to 0.1 m, and NaN through the negated comparison, fall back to the
            // shortest mouth.
            if (!(bodyLength > 0.1f)) return MouthMin;
            // For example, a 4 m body gives 0.15 + 2 = 2.15 m, within 0.9..6.
            float raw = ModelCenterZ + bodyLength * 0.5f;
            return Math.Max(MouthMin, Math.Min(MouthMax, raw));
        }

        internal static float Ease(float k)
        {
            if (k <= 0f) return 0f;
            if (k >= 1f) return 1f;
            // Smoothstep: zero slope at both ends, 0.5 at k 0.5.
            return k * k * (3f - 2f * k);
        }

        internal static float Progress(float now, float start, float seconds)
        {
            // A near-zero duration counts as finished, so there is no division by zero.
            if (seconds <= 0.0001f) return 1f;
            float k = (now - start) / seconds;
            return k < 0f ? 0f : (k > 1f ? 1f : k);
        }

        // Położenie wciąganej ryby, wygładzone od punktu startu do pyska.
        internal static float Along(float start, float mouth, float k)
        {
            return start + (mouth - start) * Ease(k);
        }

        internal static float HoldDeadline(float now, float pullSeconds, int tries, float retrySeconds)
        {
            // The deadline covers the pull, every retry, and 1 s of slack; for example 1 + 3 × 0.5
            // + 1 = 3.5 s after now.
            return now + pullSeconds + tries * retrySeconds + 1f;
        }

        internal static bool Holding(bool listed, float now, float deadline)
        {
            return listed && now <= deadline;
        }
    }
}
