using HarmonyLib;
using UnityEngine;
using MagiaRuniczna;

namespace RuneOfNaudiz
{
    /// <summary>
    /// While Naudiz is held the mouse wheel belongs to the rune: <c>ZInput.GetMouseScrollWheel</c>
    /// reads 0 for the game's other consumers. Building is left alone through the build guard.
    /// </summary>
    internal static class NaudizWheelBlock
    {
        // true → non-zero wheel readings return 0.
        internal static bool Consume;

        internal static void TryApply(Harmony harmony)
        {
            try
            {
                System.Reflection.MethodInfo m = AccessTools.Method(typeof(ZInput), "GetMouseScrollWheel");
                if (m == null)
                {
                    RuneOfNaudizPlugin.Log.LogWarning("ZInput.GetMouseScrollWheel not found");
                    return;
                }
                // The Filter call receives the postfix; the lookup above only checks that the
                // method exists.
                MagiaScrollLatch.Filter(harmony, "RuneOfNaudiz.NaudizWheelBlock", Postfix);
            }
            catch (System.Exception e) { RuneOfNaudizPlugin.Log.LogWarning("NaudizWheelBlock: " + e.Message); }
        }

        private static void Postfix(ref float __result)
        {
            // Building keeps the wheel even while Consume is set.
            if (MagiaBuildGuard.Building()) return;
            // Zero readings pass unchanged; only real wheel movement is swallowed.
            if (Consume && Mathf.Abs(__result) > 0.0001f) __result = 0f;
        }

        internal static int ReadNotch() { return MagiaScrollLatch.UnityNotch(); }
    }
}
