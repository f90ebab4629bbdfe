using System;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>Pobór ze słupa z kredytem.</summary>
    internal static class PillarDrawRules
    {
        /// <summary>
        /// Config key that turns pillar credit transactions on; the value itself is only a lookup
        /// name.
        /// </summary>
        internal const string OnKey = "TransakcjePrzekaznikiV1";
        internal const float CreditIdleSec = 3f;
        internal const float AskEverySec = 0.25f;
        internal const float AskFactor = 4f;

        /// <summary>Pobór z puli, nie więcej niż pula; bez kredytu.</summary>
        internal static float Grant(float want, float pool)
        {
            // An infinite want would otherwise grant the whole pool, so it is refused like NaN; an
            // infinite pool is still accepted.
            if (float.IsNaN(want) || float.IsInfinity(want) ||
                float.IsNaN(pool)) return 0f;
            float t = Math.Min(want, pool);
            // A negative want or an overdrawn pool both give a negative minimum, which is reported
            // as nothing granted.
            return t < 0f ? 0f : t;
        }

        /// <summary>O ile poprosić, gdy potrzeba przekracza kredyt.</summary>
        internal static float AskAmount(float want) { return want * AskFactor; }

        /// <summary>Pobór z kredytu. To samo u klienta i u właściciela.</summary>
        internal static float Take(float want, float credit)
        {
            // NaN must be rejected up front because every comparison with it is false and it would
            // slip through to the minimum.
            if (want <= 0f || credit <= 0f || float.IsNaN(want) ||
                float.IsNaN(credit)) return 0f;
            return want < credit ? want : credit;
        }

        /// <summary>Czy prosić słup o więcej.</summary>
        internal static bool ShouldAsk(float credit, float want, float now, float askAt)
        {
            // Asks only while credit is below four times the current need and the ask timer has
            // run out; with want 1 the threshold is 4, so 3.9 asks and 4 does not.
            return credit < AskAmount(want) && now >= askAt;
        }

        /// <summary>Czy oddać kredyt po bezczynności.</summary>
        internal static bool ShouldReturn(float credit, float now, float usedAt)
        {
            // The 0.001 floor keeps float dust left after takes from triggering a return of an
            // effectively empty credit.
            return credit > 0.001f && now - usedAt >= CreditIdleSec;
        }

        // --- Samotest ---
        internal static bool SelfTest(out string detail)
        {
            detail = null;
            string firstBad = null;
            int n = 0;

            n++;
            n++;
            // Grant: nie więcej niż pula.
            if (Grant(5f, 10f) != 5f || Grant(15f, 10f) != 10f ||
                Grant(5f, 0f) != 0f || Grant(5f, -2f) != 0f ||
                Grant(-1f, 10f) != 0f || Grant(float.NaN, 10f) != 0f ||
                Grant(5f, float.NaN) != 0f ||
                Grant(float.PositiveInfinity, 10f) != 0f)
                if (firstBad == null) firstBad =
                    "Grant: nie więcej niż pula, NaN i nieskończoność = 0";

            n++;
            // Prośba = 4×.
            if (AskAmount(2.5f) != 10f && firstBad == null)
                firstBad = "prośba = 4 × potrzeba";

            n++;
            // Take: tyle ile jest i ile chce.
            if (Take(3f, 10f) != 3f || Take(3f, 1f) != 1f ||
                Take(3f, 0f) != 0f || Take(0f, 5f) != 0f ||
                Take(-1f, 5f) != 0f || Take(3f, -1f) != 0f ||
                Take(float.NaN, 5f) != 0f || Take(3f, float.NaN) != 0f)
                if (firstBad == null) firstBad = "Take z kredytu";

            n++;
            // Prosi, gdy brakuje zapasu; raz na odstęp.
            if (!ShouldAsk(0f, 1f, 1f, 0.5f) ||
                ShouldAsk(0f, 1f, 1f, 1.5f) ||
                ShouldAsk(4f, 1f, 9f, 0f) ||     // zapas wystarcza
                !ShouldAsk(3.9f, 1f, 9f, 0f) ||  // poniżej 4×
                !ShouldAsk(0f, 1f, 1f, 1f))
                if (firstBad == null) firstBad =
                    "ShouldAsk: poniżej 4 × potrzeba i po odstępie";

            n++;
            // Oddaje po 3 s bez pobrania; nie oddaje pustego.
            if (ShouldReturn(0f, 99f, 0f) || ShouldReturn(5f, 2.9f, 0f) ||
                !ShouldReturn(5f, 3f, 0f) || ShouldReturn(0.0005f, 99f, 0f))
                if (firstBad == null) firstBad = "ShouldReturn: po 3 s bez poboru";

            // Only the first failing check is reported; later failures never overwrite it.
            detail = firstBad == null
                ? "pobranie ze słupa z kredytem (" + n + " sprawdzeń)"
                : firstBad;
            return firstBad == null;
        }
    }
}
