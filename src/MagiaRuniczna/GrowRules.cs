/*
 * Works out how much load each stream, summon, Naudiz, Eihwaz, Uruz, Ehwaz and raven Shift adds as
 * usage time grows. Most rules count whole steps of elapsed seconds with Steps and multiply that
 * count by a per-step amount, which Clean sanitises first. Summon is capped by a base rate, Uruz
 * scales a base rate by a percentage per minute, NaudizSmooth grows continuously, and Eihwaz is
 * handed to EihwazLightStepRules. SelfTest runs every rule against fixed cases and reports either
 * the label of the first failing check or how many checks ran.
 */
using System;

using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Extensions;
using UnityEngine;

namespace MagiaRuniczna
{
    // ------------------------------------------------------------------ czysta logika (własne teksty testów)
    internal static class GrowRules
    {
        /// <summary>
        /// Step lengths are in seconds of usage. Each completed step adds one per-step amount, so
        /// with a 10 s step a 9 s use adds nothing.
        /// </summary>
        internal const float NaudizStep = 10f;
        internal const float StreamStep = 15f;
        internal const float SummonStep = 120f;     // jedno przywołańce co 2 min korzystania.
        internal const float EihwazAfter = 90f;
        internal const float UruzStep = 60f;        // co minutę od korzystania.
        internal const float EhwazStep = 300f;      // 5 minut ciągłej więzi.
        internal const float RavenStep = 20f;        // Shift co 20 s.

        /// <summary>
        /// These fallback per-step amounts are used when a configured amount is NaN or infinite.
        /// DefUruzPct is a percentage, not an amount.
        /// </summary>
        internal const float DefNaudiz = 0.5f, DefStream = 0.5f, DefSummon = 0.5f;
        internal const float DefEihwaz = 0.05f, DefUruzPct = 10f, DefEhwaz = 0.5f, DefRaven = 0.5f;
        /// <summary>
        /// MaxPer caps per-step amounts and also the NaudizSmooth result. MaxPct caps the Uruz
        /// percentage and is its divisor.
        /// </summary>
        internal const float MaxPer = 20f, MaxPct = 100f;
        internal const string KeyNaudiz = "ObciazenieNaudizYna10sV1", KeyStream = "ObciazenieStrumieniYna15sV1", KeySummon = "ObciazeniePrzywolanYna2minV1";
        internal const string KeyEihwaz = "ObciazenieEihwazZwinnyKrokYnaSekundeV1", KeyUruz = "ObciazenieUruzProcentNaMinuteV1", KeyEhwaz = "ObciazenieWieziEhwazYna5minV1", KeyRaven = "ObciazenieKrukShiftYna20sV1";
        /// <summary>
        /// Only these five ids get a time step in StreamStepOf. Naudiz is on the list, but it is
        /// matched before the loop, so it gets its own 10 s step.
        /// </summary>
        internal static readonly string[] Streams = { "strumien:Berkano", "strumien:Othala", "strumien:Jeran", "strumien:Fehu", "strumien:Naudiz" };
        internal const string StreamPrefix = "wzrost:";            // klucz: wzrost:Berkano, wzrost:Haglaz, wzrost:PowrotDawnego...
        internal const float NaudizSmoothMin = 0.1f, NaudizSmoothMax = 0.4f;

        // liczba pełnych kroków; mały zapas chroni przed błędem zaokrąglenia na granicy kroku.
        internal static int Steps(float seconds, float step)
        {
            // NaN, infinite or negative seconds count as no steps. `!(step > 0f)` also rejects a
            // NaN step, which prevents a division by zero or by NaN.
            if (float.IsNaN(seconds) || float.IsInfinity(seconds) || seconds < 0f || !(step > 0f)) return 0;
            // The 0.0001 margin turns a float quotient such as 2.99999 into 3. It is still too
            // small to round 9.99 s over 10 s (0.9991) up to a step.
            return (int)Math.Floor(seconds / step + 0.0001);
        }
        internal static float Clean(float v, float def, float max)
        {
            // NaN or infinite input falls back to def. Anything else is clamped to [0, max], so
            // 999 with a max of 20 becomes 20 and -3 becomes 0.
            return float.IsNaN(v) || float.IsInfinity(v) ? def : Math.Max(0f, Math.Min(max, v));
        }

        // Od 0.40.529 każdy strumień rośnie za CZAS korzystania (summon: za jedno przywołańce na 2 min).
        // Naudiz ma własny krok 10 s.
        internal static float StreamStepOf(string id)
        {
            // Any id that is not listed, such as Isaz or null, returns 0, meaning the id has no
            // time-based step.
            if (id == null) return 0f;
            if (id == "strumien:Naudiz") return NaudizStep;
            for (int i = 0; i < Streams.Length; i++) if (Streams[i] == id) return StreamStep;
            return 0f;
        }
        /// <summary>
        /// Example: Naudiz at 35 s is 3 steps × 0.5 = 1.5.
        /// </summary>
        internal static float Stepwise(float seconds, float step, float per, float def)
        {
            return Steps(seconds, step) * Clean(per, def, MaxPer);
        }
        /// <summary>
        /// The rate per second runs linearly from 0.1 to 0.4 as frac goes from 0 to 1, and the
        /// total is capped at MaxPer. For 10 s, frac 0 gives 1 and frac 1 gives 4. A NaN frac
        /// counts as 0.
        /// </summary>
        internal static float NaudizSmooth(float s, float frac)
        {
            if (float.IsNaN(s) || float.IsInfinity(s) || s <= 0f) return 0f;
            float f = float.IsNaN(frac) ? 0f : Math.Max(0f, Math.Min(1f, frac));
            return Math.Min(MaxPer, s * (NaudizSmoothMin + 0.3f * f));
        }
        internal static float Naudiz(float s, float per) { return Stepwise(s, NaudizStep, per, DefNaudiz); }
        internal static float Stream(float s, float per) { return Stepwise(s, StreamStep, per, DefStream); }
        /// <summary>
        /// The stepwise total is capped by baseRate, and a NaN or negative baseRate becomes 0.
        /// Example: 600 s is 5 steps × 0.5 = 2.5, which is capped to a base of 2.
        /// </summary>
        internal static float Summon(float s, float per, float baseRate)
        {
            // limit bazowy (np. 2): najwyżej podwojony, niezależnie od trybu
            return Math.Min(float.IsNaN(baseRate) || baseRate < 0f ? 0f : baseRate, Stepwise(s, SummonStep, per, DefSummon));
        }
        internal static float Eihwaz(float s, float add) { return EihwazLightStepRules.Load(s, add); }
        internal static float Uruz(float s, float pct, float baseRate)
        {
            // The result is baseRate × pct/100 × whole minutes. Example: base 4, 10% and 185 s
            // give 3 steps, so 4 × 0.1 × 3 = 1.2.
            return (float.IsNaN(baseRate) || baseRate < 0f ? 0f : baseRate) * Clean(pct, DefUruzPct, MaxPct) / MaxPct * Steps(s, UruzStep);
        }
        internal static float Ehwaz(float s, float per) { return Stepwise(s, EhwazStep, per, DefEhwaz); }
        internal static float Raven(float s, float per) { return Stepwise(s, RavenStep, per, DefRaven); }
        /// <summary>
        /// Restarts when the stream was not tracked, when the clock went backwards, or when more
        /// than gap seconds have passed. With gap 1 and now 5, a lastSeen of 3 restarts but 4.5
        /// continues.
        /// </summary>
        internal static bool Restart(bool known, float lastSeen, float now, float gap) { return !known || now < lastSeen || now - lastSeen > gap; }

        internal static bool SelfTest(out string detail)
        {
            string bad = null; int n = 0;
            // T counts every check but keeps only the first failing label, so detail names the
            // earliest failure.
            Action<bool,string> T = delegate(bool ok, string what) { n++; if (!ok && bad == null) bad = what; };
            T(Steps(9.99f,10) == 0 && Steps(10f,10) == 1 && Steps(25f,10) == 2 && Steps(-1f,10) == 0 && Steps(float.NaN,10) == 0 && Steps(5f, 0f) == 0, "kroki");
            T(Naudiz(9f,0.5f) == 0f && Naudiz(10f,0.5f) == 0.5f && Naudiz(35f,0.5f) == 1.5f, "Naudiz 0,5 za 10 s");
            T(Stream(14f,0.5f) == 0f && Stream(StreamStep,0.5f) == 0.5f && Stream(UruzStep,0.5f) == 2f, "strumienie 0,5 za 15 s");
            T(Summon(119f,0.5f,2f) == 0f && Summon(SummonStep,0.5f,2f) == 0.5f && Summon(600f,0.5f,2f) == 2f && Summon(3600f,0.5f,1f) == 1f && Summon(600f,0.5f,0f) == 0f, "przywołańce 0,5 za 2 min, najwyżej 2×");
            T(Eihwaz(0f, DefEihwaz) == 0f && Math.Abs(Eihwaz(UruzStep, DefEihwaz) - 3f) < 0.0001f
                && Math.Abs(Eihwaz(10f, DefEihwaz) - 0.5f) < 0.0001f && Eihwaz(float.NaN, DefEihwaz) == 0f, "Eihwaz Zwinny krok +0,05 Y/s co sekundę (0.40.595)");
            T(Uruz(59f,10f,4f) == 0f && Math.Abs(Uruz(UruzStep,10f,4f) - 0.4f) < 0.00001f && Math.Abs(Uruz(185f,10f,4f) - 1.2f) < 0.00001f, "Uruz +10% na minutę");
            T(Ehwaz(299f,0.5f) == 0f && Ehwaz(EhwazStep,0.5f) == 0.5f && Ehwaz(900f,0.5f) == 1.5f, "Ehwaz 0,5 za 5 min");
            T(Raven(19f,0.5f) == 0f && Raven(20f,0.5f) == 0.5f && Raven(41f,0.5f) == 1f, "kruk 0,5 za 20 s Shift");
            // Isaz nie jest na liście strumieni; ma własną regułę (0.40.516)
            T(StreamStepOf("strumien:Naudiz") == NaudizStep && StreamStepOf("strumien:Fehu") == StreamStep && StreamStepOf("strumien:Berkano") == StreamStep && StreamStepOf("strumien:Isaz") == 0f && StreamStepOf(null) == 0f, "lista strumieni (Isaz ma własną regułę 0.40.516)");
            T(Math.Abs(NaudizSmooth(10,0f) - 1f) < 0.0001f && Math.Abs(NaudizSmooth(10,1f) - 4f) < 0.0001f && NaudizSmooth(0,1f) == 0f && NaudizSmooth(1000,1f) == MaxPer, "Naudiz płynnie 0,1–0,4 Y/s na sekundę");
            T(Restart(false,0,5,1) && !Restart(true,4.5f,5,1) && Restart(true,3,5,1) && Restart(true,6,5,1), "ciągłość");
            // A rate of 0 gives 0. NaN falls back to 0.5, giving 4 steps × 0.5 = 2 at 60 s. 999 is
            // clamped to 20, giving 80.
            T(Stream(UruzStep, 0f) == 0f && Stream(UruzStep, float.NaN) == 2f && Stream(UruzStep, 999f) == 80f, "stawki z kluczy");
            detail = bad == null ? "obciążenia rosnące z czasem (" + n + " sprawdzeń)" : bad;
            return bad == null;
        }
    }
}
