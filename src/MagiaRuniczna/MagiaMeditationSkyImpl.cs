/*
 * Groups three sets of value rules. MeditationTimerState turns a sitting session into a timed flow
 * bonus granted on standing up. BoostRules times a temporary extra amount. GolemSatRules measures
 * energy poured toward a price and when casting is allowed, and checks itself. Step advances one
 * tick from the sitting and interruption flags and returns true only on the tick a bonus starts.
 * While that bonus runs, its time only drains while standing.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace MagiaRuniczna
{
    internal sealed class MeditationTimerState
    {
        internal float Sit;
        internal float Remaining;
        internal float AddYps;
        internal int PeakStage;
        internal bool WasSitting;
        internal bool Blocked;
        internal bool Active => Remaining > 0f;

        /// <summary>
        /// Has two phases. While Remaining is positive, the bonus drains and any sitting is tracked
        /// but grants nothing. Otherwise, standing up after enough sitting turns Sit and PeakStage
        /// into AddYps and Remaining.
        /// </summary>
        internal bool Step(float dt, bool sitting, bool interrupted, float stageSec,
                           float maxAdd, float maxMin)
        {
            float d = MagiaEnergyFlowRules.ClampDt(dt);
            if (Remaining > 0f)
            {
                // The bonus time drains only while standing. On reaching zero the bonus ends with
                // both values set to 0.
                if (!sitting)
                {
                    Remaining -= d;
                    if (Remaining <= 0f)
                    {
                        Remaining = 0f;
                        AddYps = 0f;
                    }
                }
                if (sitting)
                {
                    // An interruption blocks further sitting progress until the player stands up.
                    // Time sat before it is kept.
                    if (interrupted) Blocked = true;
                    else if (!Blocked)
                    {
                        Sit += d;
                        int s = MeditationStageRules.Stage(Sit, stageSec);
                        if (s > PeakStage) PeakStage = s;
                    }
                }
                else
                {
                    // 0.42.218: wstanie zeruje Blocked, PeakStage i licznik tutaj, nie wewnątrz osobnych warunków.
                    Blocked = false;
                    Sit = 0f;
                    PeakStage = 0;
                }
                WasSitting = sitting;
                return false;
            }
            if (!sitting)
            {
                bool ready = false;
                // A bonus needs at least stage 1 or 30 seconds of sitting. Sit still counts if a
                // later interruption blocked progress, so a blocked session can still pay out on
                // standing.
                if (WasSitting && (PeakStage >= 1 || Sit >= 30f))
                {
                    // Only reaching stage 1 earns the scaled add. A session of 30 s or more
                    // without a stage gets a flat 0.25.
                    AddYps = PeakStage >= 1
                        ? MeditationStageRules.ClampAddYps(MeditationStageRules.FlowAdd(PeakStage, maxAdd))
                        : 0.25f;
                    // Lasts the stage's buff time or the seconds sat, whichever is longer, with
                    // sitting capped at one day. With PeakStage 0 and Sit 45, this is
                    // Max(BuffSeconds(0, maxMin), 45).
                    Remaining = Math.Max(
                        MeditationStageRules.BuffSeconds(PeakStage, maxMin),
                        Math.Min(Sit, 86400f));
                    // Reports a start only when both amount and duration are positive; otherwise
                    // both are zeroed.
                    ready = Remaining > 0f && AddYps > 0f;
                    if (!ready) { AddYps = 0f; Remaining = 0f; }
                }
                // Session counters are cleared whether or not a bonus started.
                Sit = 0f;
                PeakStage = 0;
                Blocked = false;
                WasSitting = false;
                return ready;
            }
            if (interrupted) Blocked = true;
            if (Blocked)
            {
                WasSitting = true;
                return false;
            }
            Sit += d;
            // In this phase the stage is recomputed from Sit, not kept as a running maximum as in
            // the active phase.
            PeakStage = MeditationStageRules.Stage(Sit, stageSec);
            WasSitting = true;
            return false;
        }

        /// <summary>
        /// Lengthens only a running bonus and ignores NaN, infinite or non-positive seconds. The
        /// total is capped at 86400, so 86000 + 1000 gives 86400.
        /// </summary>
        internal void Extend(float seconds)
        {
            if (Remaining <= 0f || float.IsNaN(seconds) || float.IsInfinity(seconds) || seconds <= 0f) return;
            float sum = Remaining + seconds;
            Remaining = sum > 86400f ? 86400f : sum;
        }

        internal void Reset()
        {
            Sit = 0f;
            Remaining = 0f;
            AddYps = 0f;
            PeakStage = 0;
            WasSitting = false;
            Blocked = false;
        }

    }

    internal static class BoostRules
    {
        internal const string AmountKey = "BoostAnulowaniaV1";
        internal const string SecondsKey = "BoostAnulowaniaSekundyV1";
        internal const float DefaultAmount = 1f;
        internal const float DefaultSeconds = 5f;
        internal const float MaxSeconds = 600f;

        /// <summary>
        /// NaN, infinite or negative values fall back to 1; values above 1000 are capped.
        /// </summary>
        internal static float Amount(float v)
        {
            if (float.IsNaN(v) || float.IsInfinity(v) || v < 0f) return DefaultAmount;
            return v > 1000f ? 1000f : v;
        }

        /// <summary>
        /// Invalid values fall back to 5 seconds, and anything longer is capped at 600.
        /// </summary>
        internal static float Seconds(float v)
        {
            if (float.IsNaN(v) || float.IsInfinity(v) || v < 0f) return DefaultSeconds;
            return v > MaxSeconds ? MaxSeconds : v;
        }

        /// <summary>
        /// The duration is sanitised first, so Until(100, 900) gives 700.
        /// </summary>
        internal static float Until(float now, float seconds) => now + Seconds(seconds);

        /// <summary>
        /// Pays the sanitised amount only while now is before until. At now == until it is already
        /// 0.
        /// </summary>
        internal static float Extra(float now, float until, float amount) =>
            now < until ? Amount(amount) : 0f;
    }

    internal static class GolemSatRules
    {
        internal const string OnKey = "NasycanieGolemV1";
        internal const string PriceKey = "NasycanieGolemCenaV1";
        internal const float DefaultPrice = 400f;
        internal const float MinPrice = 1f;
        internal const float MaxPrice = 5000f;

        /// <summary>
        /// Zero, negative, NaN or infinite prices fall back to 400. Otherwise the price is held
        /// within 1..5000, so 0.5 gives 1 and 9000 gives 5000.
        /// </summary>
        internal static float Price(float v)
        {
            if (float.IsNaN(v) || float.IsInfinity(v) || v <= 0f) return DefaultPrice;
            if (v < MinPrice) return MinPrice;
            return v > MaxPrice ? MaxPrice : v;
        }

        /// <summary>
        /// Negative or NaN energy counts as nothing poured in. The result never goes below 0, so
        /// 100 toward 400 leaves 300 and 500 leaves 0.
        /// </summary>
        internal static float Want(float energy, float price)
        {
            float left = Price(price) - (energy < 0f || float.IsNaN(energy) ? 0f : energy);
            return left > 0f ? left : 0f;
        }

        internal static float Charge(float energy, float price)
        {
            float p = Price(price);
            // The result is the fraction of the sanitised price already poured. A price of 0 falls
            // back to 400, so 100 gives 0.25.
            float f = (energy < 0f || float.IsNaN(energy) ? 0f : energy) / p;
            if (f < 0f) return 0f;
            return f > 1f ? 1f : f;
        }

        /// <summary>
        /// The 0.001 tolerance absorbs float error. 399.9995 passes because its sum of about
        /// 400.0005 is at least 400, while 399.99 fails at 399.991. NaN energy never passes.
        /// </summary>
        internal static bool CanCast(float energy, float price) =>
            !float.IsNaN(energy) && energy + 0.001f >= Price(price);

        /// <summary>
        /// Runs the case tables for each rule. detail holds the first failing message, or a count
        /// of checks when every case passes.
        /// </summary>
        internal static bool SelfTest(out string detail)
        {
            detail = null;
            string bad = null;
            int n = 0;
            n++;
            n++;
            if (Price(DefaultPrice) != DefaultPrice || Price(float.NaN) != DefaultPrice
                || Price(float.PositiveInfinity) != DefaultPrice || Price(0f) != DefaultPrice
                || Price(-5f) != DefaultPrice || Price(0.5f) != 1f || Price(1f) != 1f
                || Price(9000f) != MaxPrice || Price(MaxPrice) != MaxPrice || Price(250f) != 250f)
            { if (bad == null) bad = "cena: zły wpis = 400, granice 1 i 5000"; }
            n++;
            if (Want(0f, DefaultPrice) != DefaultPrice || Want(100f, DefaultPrice) != 300f
                || Want(DefaultPrice, DefaultPrice) != 0f || Want(500f, DefaultPrice) != 0f
                || Want(-3f, DefaultPrice) != DefaultPrice || Want(float.NaN, DefaultPrice) != DefaultPrice)
            { if (bad == null) bad = "ile jeszcze wlać: cena − wlane, nigdy ponad cenę"; }
            n++;
            if (Charge(0f, DefaultPrice) != 0f || Charge(200f, DefaultPrice) != 0.5f
                || Charge(DefaultPrice, DefaultPrice) != 1f || Charge(900f, DefaultPrice) != 1f
                || Charge(-1f, DefaultPrice) != 0f || Charge(100f, 0f) != 0.25f)
            { if (bad == null) bad = "ładunek paska = wlane ÷ cena, 0..1"; }
            n++;
            if (CanCast(399f, DefaultPrice) || !CanCast(DefaultPrice, DefaultPrice)
                || !CanCast(399.9995f, DefaultPrice) || CanCast(399.99f, DefaultPrice)
                || !CanCast(500f, DefaultPrice) || CanCast(float.NaN, DefaultPrice)
                || !CanCast(250f, 250f) || CanCast(249f, 250f))
            { if (bad == null) bad = "przywołanie dopiero po wlaniu całej ceny (tolerancja 0,001)"; }
            n++;
            float edge = 0.999f;
            if (edge + 0.001f == 1f && !CanCast(edge, 1f) && bad == null)
                bad = "przywołanie: granica tolerancji 0,001 włącznie";
            detail = bad == null ? "nasycenie Golema (" + n + " sprawdzeń)" : bad;
            return bad == null;
        }
    }

}
