/*
 * Keeps a charge ring shown while a hold action keeps reporting progress, and hides it shortly
 * after the reports stop. Report stores the latest state, creates a persistent host object on
 * first use, and forwards the state to MagiaChargeRing.Show. The host's LateUpdate hides the ring
 * once 0.15 s of unscaled time pass with no new report.
 */
using UnityEngine;

namespace MagiaRuniczna
{
    internal sealed class MagiaHoldRing : MonoBehaviour
    {
        internal const int Dots = 36;
        internal const float Radius = 34f;
        internal const float Linger = 0.15f;
        internal const int Direction = -1;
        internal const int OwnerId = 1;

        private static MagiaHoldRing s_host;
        private static string s_label;
        private static float s_prog;
        private static float s_at = -99f;
        private static bool s_clockwise;

        /// <summary>
        /// Rounds progress up to lit dots out of 36, with an epsilon for exact steps. 0.5 gives 18,
        /// 0.51 gives 19 (18.36 rounded up), and 1.0 gives 36.
        /// </summary>
        internal static int Lit(float progress) => Mathf.Clamp(Mathf.CeilToInt(Mathf.Clamp01(progress) * Dots - 0.0001f), 0, Dots);
        internal static void Report(string label, float progress)
        {
            Report(label, progress, false, OwnerId);
        }
        internal static void Report(string label, float progress, bool clockwise, int ownerId = OwnerId)
        {
            s_label = label;
            s_prog = Mathf.Clamp01(progress);
            s_at = Time.unscaledTime;
            s_clockwise = clockwise;
            if (s_host == null)
            {
                var go = new GameObject("MagiaHoldRing");
                Object.DontDestroyOnLoad(go);
                s_host = go.AddComponent<MagiaHoldRing>();
            }
            MagiaChargeRing.Show(s_prog, false, s_label, clockwise, ownerId);
        }

        private void LateUpdate()
        {
            // A negative s_at means no hide is pending. It is reset after hiding, so Hide runs
            // once per burst of reports.
            if (s_at < 0f) return;
            if (Time.unscaledTime - s_at > Linger)
            {
                s_at = -99f;
                MagiaChargeRing.Hide(OwnerId, false);
            }
        }

        private void OnGUI()
        {
        }
    }
}
