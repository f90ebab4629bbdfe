/*
 * Holds the Sowilo rule set as constants and pure functions: ids mapped to bit flags, matching of
 * scare targets by prefab name, TTL stretching, and night-vision math. Night vision is a chain:
 * NightVisionStrength turns the day fraction into a 0..1 strength, NightVisionWant picks the
 * target, and StepStrength eases the current value toward it at a fixed rate per second. The eased
 * strength then drives BoostAmbientIntensity, BoostAmbientAdd, BoostFogDensity and NightBillMul.
 * SelfTest runs sample cases and reports the first failure as a short tag.
 */
using System;

namespace MagiaRuniczna
{
    // Czyste reguly Sowilo (Light_1..4, 6/7/8, 10) — BEZ Unity.
    internal static class MagiaBeltSowiloRules
    {
        internal const string NightId = "Light_1";
        internal const string TorchId = "Light_2";
        internal const string BlindId = "Light_3";
        internal const string ScareId = "Light_4";
        internal const string RevealId = "Light_6_dawny";
        internal const string ImmuneId = "Light_7_dawny";
        internal const string TtlId = "Light_8";
        internal const string EchoId = "Light_10_dawny";
        /// <summary>
        /// Used in SelfTest to confirm that this id maps to no bit.
        /// </summary>
        internal const string RemovedId = "Light_9"; // nie wraca

        internal const float NightRange = 20.0f;
        internal const float NightIntensity = 0.35f;
        internal const float TorchRange = 12.0f;
        internal const float TorchIntensity = 0.55f;
        internal const float BlindChance = 0.25f;
        internal const float BlindSeconds = 3.0f;
        internal const float BlindSight = 0.40f;
        internal const float ScareRange = 8.0f;
        internal const float ScareAnyCheckSec = 0.5f;
        internal const float RevealRange = 15.0f;
        internal const float RevealRefresh = 2.0f;
        internal const float EchoRange = 3.0f;
        internal const float EchoSeconds = 1.5f;
        internal const float EchoSight = 0.70f;
        internal const float TtlMul = 1.20f;
        // --- Sowilo: Gora — wizja nocna (Light_1) ---
        internal const float NvAmbientMul = 1.90f;
        internal const float NvAddR = 0.10f;
        internal const float NvAddG = 0.12f;
        internal const float NvAddB = 0.16f;
        internal const float NvFogMul = 0.55f;
        internal const float NvFadePerSec = 0.55f;
        /// <summary>
        /// These are day fractions. Strength is 1 at or below 0.20 and at or above 0.80, 0 from
        /// 0.30 to 0.70, and it fades in between.
        /// </summary>
        internal const float NvDawnStart = 0.20f;
        internal const float NvDawnEnd = 0.30f;
        internal const float NvDuskStart = 0.70f;
        internal const float NvDuskEnd = 0.80f;
        internal const string ZMask = "mr_pas_sow";

        /// <summary>
        /// Each id gets a distinct power of two, so active effects can be ORed into one mask and
        /// tested with AND.
        /// </summary>
        internal const int BitNight = 1 << 0;    // 1
        internal const int BitTorch = 1 << 1;    // 2
        internal const int BitScare = 1 << 2;    // 4
        internal const int BitReveal = 1 << 3;   // 8
        internal const int BitImmune = 1 << 4;   // 16
        internal const int BitTtl = 1 << 5;      // 32

        internal static int BitFor(string id)
        {
            if (id == NightId) return BitNight;
            if (id == TorchId) return BitTorch;
            if (id == ScareId) return BitScare;
            if (id == RevealId) return BitReveal;
            if (id == ImmuneId) return BitImmune;
            if (id == TtlId) return BitTtl;
            // Blind, Echo and the removed id, and any unknown or null id, give 0 and so add
            // nothing to a mask.
            return 0; // Light_3/10/9 — napadowe/cykl
        }

        // Sowilo: straszenie TYLKO na Greyling i Dzik (prefab "Name(Clone)" lub Name).
        internal static bool IsScarePrefab(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            var paren = name.IndexOf('(');
            // The cut happens only when '(' is after the first character, so "Greyling(Clone)"
            // becomes "Greyling". A name that starts with '(' is kept whole.
            if (paren > 0) name = name.Substring(0, paren);
            // Removes the space left by "Boar (Clone)". The comparison after it is exact and
            // case-sensitive.
            name = name.Trim();
            return name == "Greyling" || name == "Boar";
        }

        internal static float ApplyTtl(float seconds, bool active)
        {
            // NaN, zero and negative durations are returned unchanged. For example, 100 becomes
            // 120 only when active.
            if (!active || !(seconds > 0f) || float.IsNaN(seconds)) return seconds;
            return seconds * TtlMul;
        }

        // --- Gora: logika bez Unity (test) ---
        internal static float Clamp01(float t)
        {
            // Positive infinity also maps to 0, not 1, so any non-finite input counts as no
            // strength.
            if (float.IsNaN(t) || float.IsInfinity(t) || t < 0f) return 0f;
            if (t > 1f) return 1f;
            return t;
        }

        // Smooth-step: f(0)=0, f(1)=1.
        internal static float Smooth01(float t)
        {
            t = Clamp01(t);
            // The value 3t² − 2t³ has zero slope at both ends. For example, 0.5 gives 0.25 × 2 =
            // 0.5.
            return t * t * (3f - 2f * t);
        }

        // Sila nocnej wizji: 1 noc, 1->0 swit, 0 dzien, 0->1 zmierzch; zawijanie dnia.
        internal static float NightVisionStrength(float dayFraction)
        {
            var d = dayFraction;
            if (float.IsNaN(d) || float.IsInfinity(d)) return 0f;
            // Wraps any finite fraction into [0,1). For example, 1.25 becomes 0.25, and −0.1
            // becomes −0.1 − (−1) = 0.9.
            d = d - (float)Math.Floor(d);
            if (d < 0f) d += 1f;
            if (d <= NvDawnStart || d >= NvDuskEnd) return 1f;      // noc
            if (d >= NvDawnEnd && d <= NvDuskStart) return 0f;      // dzien
            if (d < NvDawnEnd)
                return Smooth01(1f - (d - NvDawnStart) / (NvDawnEnd - NvDawnStart)); // swit
            // Strength fades 0→1 across dusk. At 0.75: 0.05/0.10 = 0.5, which gives 0.5.
            return Smooth01((d - NvDuskStart) / (NvDuskEnd - NvDuskStart));          // zmierzch
        }

        // Cel sily: effectOn; na zewnatrz tylko noc; WNETRZE — zawsze 1.
        internal static float NightVisionWant(bool effectOn, float dayFraction, bool inInterior)
        {
            if (!effectOn) return 0f;
            var strength = NightVisionStrength(dayFraction);
            // Inside, the result is 1 whatever the time of day. The computed strength is ignored.
            if (inInterior) return 1f;     // intensywnosc niezalezna od pory dnia
            return strength;
        }

        // Plynne przejscie (domyslnie ~0.55 calosci/s); dt<=0 — bez zmiany.
        internal static float StepStrength(float current, float target, float dt, float fadePerSec)
        {
            var c = Clamp01(current);
            var t = Clamp01(target);
            // A rate that is zero, negative or NaN falls back to NvFadePerSec. Zero, negative or
            // NaN dt means no step, but the current value is still clamped.
            var rate = (fadePerSec > 0f && !float.IsNaN(fadePerSec)) ? fadePerSec : NvFadePerSec;
            var d = (dt > 0f && !float.IsNaN(dt)) ? dt : 0f;
            var step = rate * d;
            // The step stops at the target, so it never overshoots. For example, 0→1 with dt 1 and
            // rate 0.55 gives 0.55.
            if (c < t) { c += step; if (c > t) c = t; }
            else if (c > t) { c -= step; if (c < t) c = t; }
            return Clamp01(c);
        }

        // Mnoznik rachunku: sila nocy, gdy jest; 0 albo brak -> 0 (nie 1!).
        internal static float NightBillMul(float strength)
        {
            // Residual strength at or below 0.001, left over from an unfinished fade, counts as 0,
            // not as a tiny factor.
            return (Clamp01(strength) > 0.001f) ? Clamp01(strength) : 0f;
        }

        // Ambient: mnoznik 1 + 0.9*s.
        internal static float BoostAmbientIntensity(float baseIntensity, float strength)
        {
            var s = Clamp01(strength);
            var b = baseIntensity;
            if (float.IsNaN(b) || float.IsInfinity(b) || b < 0f) b = 0f;
            // The base is scaled by 1 + 0.9·s. Strength 1 gives 1.9× and 0.5 gives 1.45×. A
            // negative or non-finite base yields 0.
            return b * (1f + (NvAmbientMul - 1f) * s);
        }
        internal static void BoostAmbientAdd(float strength, out float r, out float g, out float b)
        {
            var s = Clamp01(strength);
            // The additive tint grows linearly to (0.10, 0.12, 0.16) at full strength and is
            // exactly 0 at strength 0.
            r = NvAddR * s; g = NvAddG * s; b = NvAddB * s;
        }
        // Mgla: gestosc rzadsza w nocy, do 0.55x.
        internal static float BoostFogDensity(float baseDensity, float strength)
        {
            var s = Clamp01(strength);
            var b = baseDensity;
            if (float.IsNaN(b) || float.IsInfinity(b) || b < 0f) b = 0f;
            // The base is scaled by 1 − 0.45·s. For example, density 0.02 at full strength becomes
            // 0.011.
            return b * (1f + (NvFogMul - 1f) * s);
        }

        internal static bool SelfTest(out string detail)
        {
            // Checks run in order and stop at the first failure, setting detail to its tag. On
            // success, detail is null.
            if (!IsScarePrefab("Greyling(Clone)")) { detail = "greyling"; return false; }
            if (!IsScarePrefab("Boar")) { detail = "boar"; return false; }
            if (IsScarePrefab("Greydwarf")) { detail = "greydwarf"; return false; }
            if (Math.Abs(ApplyTtl(100f, true) - 120f) > 0.0001f) { detail = "ttl"; return false; }
            if (Math.Abs(ApplyTtl(100f, false) - 100f) > 0.0001f) { detail = "ttl off"; return false; }
            if (BitFor(RemovedId) != 0) { detail = "light9 bit"; return false; }
            if (NightVisionStrength(0.50f) > 0.001f) { detail = "day 0.50 → 0"; return false; }
            if (NightVisionStrength(0.00f) < 0.999f) { detail = "midnight → 1"; return false; }
            if (NightVisionStrength(0.90f) < 0.999f) { detail = "late night → 1"; return false; }
            if (NightVisionStrength(0.10f) < 0.999f) { detail = "pre-dawn → 1"; return false; }
            var dus = NightVisionStrength(0.75f);
            // At 0.75 the strength is 0.5, which falls inside the 0.20..0.80 bounds used here.
            if (dus < NvDawnStart || dus > NvDuskEnd) { detail = "dusk mid fade " + dus; return false; }
            var dawn = NightVisionStrength(0.25f);
            if (dawn < NvDawnStart || dawn > NvDuskEnd) { detail = "dawn mid fade " + dawn; return false; }
            if (NightVisionWant(false, 0.00f, false) > 0.001f) { detail = "off → 0"; return false; }
            if (NightVisionWant(true, 0.50f, false) > 0.001f) { detail = "day effect → 0"; return false; }
            if (NightVisionWant(true, 0.50f, true) < 0.999f) { detail = "interior day → 1"; return false; }
            if (NightVisionWant(true, 0.00f, false) < 0.999f) { detail = "night effect → 1"; return false; }
            if (NightBillMul(0f) > 0.001f) { detail = "bill day 0"; return false; }
            if (Math.Abs(NightBillMul(1f) - 1f) > 0.0001f) { detail = "bill night 1"; return false; }
            var p1 = BoostAmbientIntensity(1.0f, 0.0f);
            var p2 = BoostAmbientIntensity(1.0f, 1.0f);
            if (Math.Abs(p1 - 1.0f) > 0.0001f || p2 < 1.5f || p2 > 2.2f)
            {
                detail = "ambient mul"; return false;
            }
            var f1 = BoostFogDensity(0.02f, 0f);
            var f2 = BoostFogDensity(0.02f, 1f);
            if (Math.Abs(f1 - 0.02f) > 0.00001f || f2 >= f1) { detail = "fog reduce"; return false; }
            var step1 = StepStrength(0f, 1f, 1f, NvFadePerSec);
            if (step1 < 0.50f || step1 > 0.60f) { detail = "step fade"; return false; }
            BoostAmbientAdd(0f, out var a0, out var a1, out var a2);
            if (a0 != 0f || a1 != 0f || a2 != 0f) { detail = "add zero"; return false; }
            detail = null;
            return true;
        }

        internal static float NightBillFactor = 1f;
    }
}
