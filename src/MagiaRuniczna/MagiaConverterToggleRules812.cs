/*
 * Pure rules behind the converter's toggle button: when a toggled cycle stops or repeats on its
 * own, the sweep animation phase, log rate limiting, safe flow accumulation, the button label and
 * whether a press is allowed. The integer state st is matched only against literal codes. Two self
 * tests exercise these rules, one of them through a frame-by-frame simulation that compares
 * charging driven by a held key with charging driven by a toggle.
 */
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace MagiaRuniczna
{
    internal static class MagiaConverterToggleRules812
    {
        /// <summary>
        /// Seconds after a toggle during which neither AutoStop nor AutoRepeat can fire.
        /// </summary>
        internal const float AutoStopGraceSec = 1.5f;

        /// <summary>
        /// Fires only for state 6, and only while toggled on, held and past the grace period;
        /// SelfTest checks that states 5, 1 and 2 never stop.
        /// </summary>
        internal static bool AutoStop(bool toggleOn, bool holding, int st, float sinceToggle)
        {
            return toggleOn && holding && sinceToggle >= AutoStopGraceSec && st == 6;
        }

        /// <summary>
        /// Unlike AutoStop, this does not need holding; it fires for state 5 or 0 once the grace
        /// period has passed.
        /// </summary>
        internal static bool AutoRepeat(bool toggleOn, int st, float sinceToggle)
        {
            return toggleOn && sinceToggle >= AutoStopGraceSec &&
                   (st == 5 || st == 0);
        }

        internal static float SweepPhase(float t)
        {
            // Repeats with a 1.6 s period; for example t = 2.0 gives 1.25 % 1 = 0.25.
            float p = t / 1.6f % 1f;
            // The C# % operator keeps the sign of the dividend, so t = -0.4 gives -0.25, which is
            // shifted to 0.75.
            if (p < 0f)
                return p + 1f;
            return p;
        }

        /// <summary>Rate-limits pay logging to once per 10 s; a state change always logs.</summary>
        internal static bool LogPay(float now, ref float lastAt, bool stateChanged)
        {
            // A lastAt of zero or less counts as never logged, so the first call always logs.
            if (stateChanged || now - lastAt >= 10f || lastAt <= 0f)
            {
                lastAt = now;
                return true;
            }
            return false;
        }

        internal static void AddFlow(ref float acc, float granted)
        {
            // A corrupt accumulator (NaN, infinite or negative) is reset before adding; only
            // positive finite grants are added, and anything else is ignored.
            if (float.IsNaN(acc) || float.IsInfinity(acc) || acc < 0f)
                acc = 0f;
            if (granted > 0f && !float.IsNaN(granted) && !float.IsInfinity(granted))
                acc += granted;
        }

        /// <summary>
        /// Feeds 60 grants of 0.5 (30 in total) into one pool through BankUnits and into another
        /// through AddFlow, then drains both with a zero BankUnits call. It passes only when the
        /// first pool pays 0 and the second pays at least 29, after checking AutoRepeat on state 5
        /// and AutoStop on state 6.
        /// </summary>
        internal static bool SelfTest814(out string detail)
        {
            float poolOld = 0f, poolNew = 0f;
            for (int i = 0; i < 60; i++)
            {
                MagiaConverterFlowRules.BankUnits(ref poolOld, 0.5f);
                AddFlow(ref poolNew, 0.5f);
            }
            int fOld = MagiaConverterFlowRules.BankUnits(ref poolOld, 0f);
            int fNew = MagiaConverterFlowRules.BankUnits(ref poolNew, 0f);
            if (!AutoRepeat(true, 5, 2f))
            {
                detail = "no repeat on ready";
                return false;
            }
            if (!AutoStop(true, true, 6, 2f))
            {
                detail = "no stop on blocked";
                return false;
            }
            // Detail is filled before the final comparison, so it carries both payouts whether the
            // test passes or fails.
            detail = "old pay=" + fOld + " FAIL-old new pay=" + fNew;
            return fOld == 0 && fNew >= 29;
        }

        internal static string ButtonLabel(bool toggleOn, int prog)
        {
            if (toggleOn)
                return "Wstrzymaj";
            // When not toggled, the label depends on whether any progress exists: zero or negative
            // progress counts as a fresh start.
            if (prog <= 0)
                return "Ładuj Esencję";
            return "Wznów ładowanie";
        }

        /// <summary>Pausing is always allowed; a full output blocks a new start.</summary>
        internal static bool MayPress(bool toggleOn, int st, int outTotal, int outCapacity)
        {
            if (toggleOn)
                return true;
            // A capacity of zero or less disables the full-output check.
            if (outCapacity > 0 && outTotal >= outCapacity)
                return false;
            return true;
        }

        internal static bool Charging_OLD(bool heldThisFrame)
        {
            return heldThisFrame;
        }

        internal static bool Charging_NEW(bool toggleOn)
        {
            return toggleOn;
        }

        /// <summary>
        /// Only frame 0 is a press, and it flips the toggle on once. Held mode therefore charges on
        /// that single frame, while toggle mode charges on every frame. Each charging frame asks
        /// for flow with a 1000 cap and banks whole units. For example, 10 s at 60 fps gives 600
        /// frames with dt = 1/60.
        /// </summary>
        internal static int Simulate(bool useNew, float freeYps, float seconds, float fps)
        {
            float acc = 0f;
            int bank = 0;
            // An fps of 1 or less falls back to dt = 1/60 for the step, but the frame count still
            // uses fps, so an fps of 0 runs no frames.
            float dt = 1f / (fps > 1f ? fps : 60f);
            int frames = (int)(seconds * fps + 0.5f);
            bool toggleState = false;
            for (int frame = 0; frame < frames; frame++)
            {
                bool heldThisFrame = (frame == 0);
                if (frame == 0)
                    toggleState = !toggleState;
                bool charging = useNew ? Charging_NEW(toggleState) : Charging_OLD(heldThisFrame);
                if (!charging)
                    continue;
                float want = MagiaConverterFlowRules.Ask(freeYps, dt, bank, 1000);
                bank += MagiaConverterFlowRules.BankUnits(ref acc, want);
            }
            return bank;
        }

        /// <summary>
        /// Expects a single held click to bank nothing and 10 s of toggle charging at 7.5 per
        /// second (about 75) to bank at least 74. It then checks the grace period, the states that
        /// must not stop, the labels and the press rules, and returns at the first failing case
        /// with its detail string.
        /// </summary>
        internal static bool SelfTest(out string detail)
        {
            detail = "";
            int oldPay = Simulate(false, 7.5f, 10f, 60f);
            int newPay = Simulate(true, 7.5f, 10f, 60f);
            if (oldPay >= 1)
            {
                detail = "FAIL-old harness: klik bez trzymania nie powinien ładować, got " + oldPay;
                return false;
            }
            if (newPay < 74)
            {
                detail = "PASS-new: 7,5 Y/s × 10 s ≈ 75, got " + newPay;
                return false;
            }
            if (AutoStop(true, true, 5, 0.1f))
            {
                detail = "grace after click";
                return false;
            }
            if (AutoStop(true, true, 5, 2f))
            {
                detail = "814: ready must repeat, not stop";
                return false;
            }
            if (AutoStop(true, true, 1, 5f))
            {
                detail = "no autostop while charging";
                return false;
            }
            if (AutoStop(true, true, 2, 5f))
            {
                detail = "no autostop on paused (resume in flight)";
                return false;
            }
            if (ButtonLabel(true, 5) != "Wstrzymaj" || ButtonLabel(false, 0) != "Ładuj Esencję" || ButtonLabel(false, 56) != "Wznów ładowanie")
            {
                detail = "labels";
                return false;
            }
            if (MayPress(false, 0, 100, 100))
            {
                detail = "full output blocks start";
                return false;
            }
            if (!MayPress(true, 1, 100, 100))
            {
                detail = "pause always allowed";
                return false;
            }
            detail = "ok812 toggle FAIL-old click=" + oldPay + " PASS-new 10s=" + newPay;
            return true;
        }
    }
}
