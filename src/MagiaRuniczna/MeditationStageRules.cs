/*
 * Turns seconds spent meditating into a stage from 0 to 6 and derives a flow bonus in Y/s, a bonus
 * duration, a colour and HUD lines from it. Stage gives whole steps for the flow and the labels,
 * while StageF gives the fractional stage used for a smooth duration and colour. Both clamp the
 * configurable stage length through ClampStageSec. Slider inputs for the bonus are sanitised on
 * each call. SelfTest checks sample values and returns the label of the first failure.
 */
using System;
using System.Globalization;

namespace MagiaRuniczna
{
    /// <summary>
    /// v0.3.140: „podwójna medytacja” — co 40 s kolejny etap: przepływ, czas bonusu i kolor.
    /// Całkowicie bez UnityEngine: liczby, selftest i napisy HUD.
    /// </summary>
    internal static class MeditationStageRules
    {
        internal const float StageSeconds = 40f;
        internal const int MaxStage = 6;
        /// <summary>Suwak „Y/s (max)” — etap 6 = ten +Y/s.</summary>
        internal const float MaxAddYps = 3f;
        /// <summary>Twardy sufit przepływu — nie zależy od suwaka.</summary>
        internal const float HardCapAddYps = 3f;
        /// <summary>Max czas bonusu = czas etapu 6 = 5 min.</summary>
        internal const float MaxBuffMinutes = 5f;
        internal const float EarlySeconds = 30f;
        internal const float EarlyAddYps = 0.25f;

        internal const string StageSecKey = "MedytacjaEtapSekundyV1";
        internal const string MaxAddKey = "MedytacjaBonusPrzeplywV1";
        internal const string MaxMinKey = "MedytacjaBonusMinutyV1";

        static readonly CultureInfo Pl = CultureInfo.GetCultureInfo("pl-PL");

        internal static float ClampStageSec(float v)
        {
            // A stage length under 5 s, NaN or infinite falls back to StageSeconds, and anything
            // over 600 s is capped.
            if (float.IsNaN(v) || float.IsInfinity(v) || v < 5f) return StageSeconds;
            return v > 600f ? 600f : v;
        }

        internal static int Stage(float sitSec, float stageSec = StageSeconds)
        {
            float s = float.IsNaN(sitSec) || sitSec < 0f ? 0f : sitSec;
            float k = ClampStageSec(stageSec);
            // With 40 s stages: 39.9 s gives 0, 40 gives 1, 80 gives 2, and 240 or more is capped
            // at MaxStage.
            int st = (int)Math.Floor(s / k);
            return st < 0 ? 0 : (st > MaxStage ? MaxStage : st);
        }

        internal static float StageF(float sitSec, float stageSec = StageSeconds)
        {
            float s = float.IsNaN(sitSec) || sitSec < 0f ? 0f : sitSec;
            float k = ClampStageSec(stageSec);
            float f = s / k;
            return f < 0f ? 0f : (f > MaxStage ? MaxStage : f);
        }

        /// <summary>v0.3.178: wkład = stage × suwak maxAdd / 6, z twardym sufitem.</summary>
        internal static float FlowAdd(int stage, float maxAdd = MaxAddYps)
        {
            int st = stage < 0 ? 0 : (stage > MaxStage ? MaxStage : stage);
            // The slider maximum is clamped to 0..50, with NaN or a negative value replaced by
            // MaxAddYps.
            float m = float.IsNaN(maxAdd) || maxAdd < 0f ? MaxAddYps : (maxAdd > 50f ? 50f : maxAdd);
            float v = st * m / MaxStage;
            // The stage share is linear and then capped at HardCapAddYps. Stage 3 with a maximum
            // of 3 gives 1.5, while stage 6 with 9 would give 9 and is capped to 3.
            return v > HardCapAddYps ? HardCapAddYps : v;
        }

        internal static float ClampAddYps(float add)
        {
            return float.IsNaN(add) || float.IsInfinity(add) || add < 0f ? 0f : (add > HardCapAddYps ? HardCapAddYps : add);
        }

        /// <summary>Czas bonusu w sekundach dla etapu całkowitego.</summary>
        internal static float BuffSeconds(int stage, float maxMin = MaxBuffMinutes)
        {
            int st = stage < 0 ? 0 : (stage > MaxStage ? MaxStage : stage);
            // The minutes slider is clamped to 0..120, with NaN or a negative value replaced by
            // MaxBuffMinutes.
            float m = float.IsNaN(maxMin) || maxMin < 0f ? MaxBuffMinutes : (maxMin > 120f ? 120f : maxMin);
            // At 5 minutes, stage 6 gives 300 s and stage 3 gives 150 s.
            return st * m / MaxStage * 60f;
        }

        internal static float BuffSecondsF(float stageF, float maxMin = MaxBuffMinutes)
        {
            float st = float.IsNaN(stageF) || stageF < 0f ? 0f : (stageF > MaxStage ? MaxStage : stageF);
            float m = float.IsNaN(maxMin) || maxMin < 0f ? MaxBuffMinutes : (maxMin > 120f ? 120f : maxMin);
            // The fractional form lets the duration grow between stages; e.g. stage 1.5 at 5
            // minutes gives 75 s.
            return st * m / MaxStage * 60f;
        }

        // v0.3.178: płynny kolor — etap 0 szary, 6 = magenta (interpolacja liniowa).
        static readonly float[] R = { 0.55f, 0.25f, 0.2f, 0.95f, 1f, 1f, 0.9f };
        static readonly float[] G = { 0.55f, 0.45f, 0.85f, 0.9f, 0.55f, 0.12f, 0.2f };
        static readonly float[] B = { 0.58f, 0.95f, 0.35f, 0.2f, 0.12f, 0.06f, 0.85f };
        internal static readonly string[] ColorPl = { "szary", "niebieski", "zielony", "żółty", "pomarańczowy", "czerwony", "magenta" };

        internal static readonly string[] ColorEn = { "grey", "blue", "green", "yellow", "orange", "red", "magenta" };

        internal static void ColorRgb(float stageF, out float r, out float g, out float b)
        {
            float f = stageF < 0f ? 0f : (stageF > MaxStage ? MaxStage : stageF);
            // The colour is a linear blend between neighbouring table entries. At MaxStage, j
            // stays at 6, so k is 0 and the index never runs past the last entry.
            int i = (int)Math.Floor(f);
            int j = i >= MaxStage ? MaxStage : i + 1;
            float k = f - i;
            r = R[i] + (R[j] - R[i]) * k;
            g = G[i] + (G[j] - G[i]) * k;
            b = B[i] + (B[j] - B[i]) * k;
        }

        internal static int QuantFromSit(float sitSec, bool active, float stageSec = StageSeconds)
        {
            if (!active) return 0;
            // Active sitting maps stages 0..6 to steps 1..7, which keeps 0 free for off;
            // StageFromQ reverses this.
            return Stage(sitSec, stageSec) + 1;
        }

        internal static int StageFromQ(int q)
        {
            if (q <= 0) return 0;
            int st = q - 1;
            return st > MaxStage ? MaxStage : st;
        }

        /// <summary>v0.3.158: kolor etapu i czas siedzenia.</summary>
        internal static string SittingLine(int stage, float sitSec, bool en)
        {
            // The stage is clamped so it always indexes inside the seven colour names.
            int st = stage < 0 ? 0 : (stage > MaxStage ? MaxStage : stage);
            string c = en ? ColorEn[st] : ColorPl[st];
            return (en ? "Meditation: " : "Medytacja: ") + c + " " + MeditationHudRules.Clock(sitSec);
        }

        internal static string BuffLine(float addYps, float remaining, bool en)
        {
            // Uses the pl-PL decimal comma and one decimal, e.g. 3.333 prints as "3,3". The value
            // is formatted as passed in.
            string sAdd = addYps.ToString("0.#", Pl);
            string sRem = MeditationHudRules.Clock(remaining);
            return en
                ? "Flow +" + sAdd + " Y/s · " + sRem
                : "Przepływ +" + sAdd + " Y/s · " + sRem;
        }

        // ---------------------------------------------------------------
        internal static bool SelfTest(out string detail)
        {
            detail = "";

            // Boundary cases for 40 s stages: just below and exactly at a stage edge, and beyond
            // the top stage.
            if (Stage(0f) != 0 || Stage(39.9f) != 0 || Stage(StageSeconds) != 1 ||
                Stage(80f) != 2 || Stage(240f) != MaxStage || Stage(999f) != MaxStage)
            {
                detail = "stage"; return false;
            }
            if (Math.Abs(FlowAdd(0, 3f) - 0f) > 0.0001f ||
                Math.Abs(FlowAdd(6, 3f) - 3f) > 0.0001f ||
                Math.Abs(FlowAdd(3, 3f) - 1.5f) > 0.0001f)
            {
                detail = "flowAdd"; return false;
            }
            if (Math.Abs(FlowAdd(6, 9f) - 3f) > 0.0001f || Math.Abs(ClampAddYps(9f) - 3f) > 0.0001f ||
                ClampAddYps(-1f) != 0f)
            {
                detail = "hardCap3"; return false;
            }
            if (Math.Abs(BuffSeconds(6) - 300f) > 0.001f || Math.Abs(BuffSeconds(3) - 150f) > 0.001f ||
                BuffSeconds(0) != 0f)
            {
                detail = "buffSec"; return false;
            }
            if (Math.Abs(BuffSecondsF(3f) - 150f) > 0.001f || Math.Abs(BuffSecondsF(1.5f) - 75f) > 0.001f)
            {
                detail = "buffSecF"; return false;
            }
            if (QuantFromSit(0f, true) != 1 || QuantFromSit(StageSeconds, true) != 2 ||
                QuantFromSit(240f, true) != MaxStage + 1 || QuantFromSit(10f, false) != 0)
            {
                detail = "quant"; return false;
            }
            // 160 s must appear as "2:40" via MeditationHudRules.Clock, and stage 1 must carry its
            // colour name.
            if (SittingLine(1, 160f, false).IndexOf("niebieski", StringComparison.Ordinal) < 0 ||
                SittingLine(1, 160f, false).IndexOf("2:40", StringComparison.Ordinal) < 0)
            {
                detail = "sitLine " + SittingLine(1, 160f, false); return false;
            }
            if (BuffLine(3.333f, 200f, false) != "Przepływ +3,3 Y/s · 3:20")
            {
                detail = "buffLine " + BuffLine(3.333f, 200f, false); return false;
            }

            // Stage 0 must look grey, with red at least 0.5 and close to green, and stage 6 must
            // have strong blue and low green.
            float rr, gg, bb;
            ColorRgb(0f, out rr, out gg, out bb);
            if (rr < 0.5f || Math.Abs(rr - gg) > 0.1f)
            {
                detail = "grey"; return false;
            }
            ColorRgb(MaxStage, out rr, out gg, out bb);
            if (bb < 0.7f || gg > 0.4f)
            {
                detail = "magenta"; return false;
            }
            return true;
        }
    }
}
