using System;

namespace MagiaRuniczna
{
    /// <summary>
    /// Usuwa dawne sufity: 400 cykli na krąg (Clamp/Room), limit wsypu
    /// z Geborana (GeboCap) i próg powstawania kręgu ze słupa reakcji
    /// (PillarSpawn). Trzy klucze; wpis działa tylko przy kluczu ORAZ
    /// poziomie zakresu ≥ żądanemu: gdy warunki nie zachodzą, wszystko
    /// działa tak jak dawniej.
    /// </summary>
    internal static class LimitRules
    {
        internal const string FehuJeranKey = "FehuJeranBezLimituV1";
        internal const string GeboKey = "GeboKregiBezLimituV1";
        internal const string PillarKey = "SlupKregOdJednegoYV1";
        /// <summary>400 cykli — dawny limit.</summary>
        internal const float OldCap = 400f;
        /// <summary>Dawny próg powstawania kręgu ze słupa reakcji.</summary>
        internal const float OldPillarSpawn = 5f;
        /// <summary>Próg powstawania bez limitu: pula musi przekroczyć tę wartość.</summary>
        internal const float EmptyMax = 1f;

        /// <summary>
        /// Limit wpisu działa tylko przy kluczu włączonym w konfiguracji ORAZ
        /// poziomie zakresu ≥ żądanemu.
        /// </summary>
        internal static bool Active(bool key, int scope, int scopeThreshold)
        {
            return key && scope >= scopeThreshold;
        }

        private static bool Bad(float v)
        {
            return Single.IsNaN(v) || Single.IsInfinity(v);
        }

        /// <summary>
        /// Ile faktycznie wlewa słup z "wlanych" cykli: dawna pojemność 400,
        /// gdy zdjęty sufit — brak. Wartość zła (NaN/Infinity) → 0; ujemna → 0.
        /// </summary>
        internal static float Clamp(float poured, bool unlimited)
        {
            // NaN and infinity map to 0 before the sign test, so they never pass through even when
            // unlimited.
            if (Bad(poured)) return 0f;
            if (poured < 0f) return 0f;
            // Only the upper bound depends on the unlimited flag; the floor at 0 applies either
            // way, e.g. 650 stays 650 unlimited and becomes 400 otherwise.
            return unlimited || poured <= OldCap ? poured : OldCap;
        }

        /// <summary>
        /// Ile jeszcze wchodzi w jeden krąg (400 − poziom, nie mniej niż 0);
        /// z wyłączonym limitem — Single.MaxValue. Wartość poziomu zła
        /// (NaN/Infinity) liczy się jako 0.
        /// </summary>
        internal static float Room(float have, bool unlimited)
        {
            // MaxValue stands for unbounded room so callers comparing against it never hit a
            // limit.
            if (unlimited) return Single.MaxValue;
            float h = Bad(have) ? 0f : have;
            // A level above 400 would give negative room, so the result is floored at 0; 390
            // leaves 10.
            float left = OldCap - h;
            return left > 0f ? left : 0f;
        }

        /// <summary>
        /// Sufit wsypu z Geborana: z wyłączonym limitem — 0, w przeciwnym
        /// razie dawny sufit.
        /// </summary>
        internal static float GeboCap(bool unlimited, float oldCap)
        {
            // With the limit lifted this returns 0, so callers must treat 0 as no cap rather than
            // as a cap of zero.
            return unlimited ? 0f : oldCap;
        }

        /// <summary>
        /// Powstanie kręgu z jednego słupa reakcji: gdy wpis włączony,
        /// wystarczy pula ponad 1; w przeciwnym razie — dawne 5.
        /// Wartość zła (NaN/Infinity) nigdy nie wystarcza.
        /// </summary>
        internal static bool PillarSpawn(float pool, bool on)
        {
            // The new threshold is strict: a pool of exactly 1 does not spawn, 1.001 does; the old
            // threshold is inclusive, so exactly 5 spawns.
            return !Bad(pool) && (on ? pool > EmptyMax : pool >= OldPillarSpawn);
        }

        /// <summary>
        /// Zawieszenie spójne z powstaniem: gdy krąg mógł powstać, nie
        /// zostanie zawieszony (i przeciwnie).
        /// </summary>
        internal static bool PillarSusp(float pool, bool on)
        {
            // Defined as the exact negation of PillarSpawn so a pool can never both spawn and be
            // suspended, including NaN, which is always suspended.
            return !PillarSpawn(pool, on);
        }

        /// <summary>
        /// Reguła zamknięta: wynik i komunikat do detail.
        /// </summary>
        internal static bool SelfTest(out string detail)
        {
            // Only the first failing check's message is kept; later failures still run but cannot
            // overwrite it.
            string fail = null;
            int checks = 0;
            checks++;
            // The first increment has no check of its own, so the reported count is one higher
            // than the number of checked groups.
            checks++; // scoped
            if (Active(true, 4, 5) || !Active(true, 5, 5)
                || Active(false, 5, 5) || !Active(true, 6, 5))
            {
                if (fail == null) fail = "tylko zakres 5 i klucz";
            }
            checks++; // Clamp
            if (Clamp(650f, false) != OldCap || Clamp(-3f, false) != 0f
                || Clamp(250f, false) != 250f || Clamp(OldCap, false) != OldCap)
            {
                if (fail == null) fail = "klucz wyłączony: 0..400 jak dawniej";
            }
            checks++; // Clamp unlimited
            if (Clamp(650f, true) != 650f || Clamp(5000f, true) != 5000f
                || Clamp(-3f, true) != 0f || Clamp(Single.NaN, true) != 0f
                || Clamp(Single.PositiveInfinity, true) != 0f
                || Clamp(Single.NaN, false) != 0f)
            {
                if (fail == null)
                    fail = "bez limitu: tylko dolna granica 0, NaN = 0";
            }
            checks++; // Room
            if (Room(OldCap, false) != 0f || Room(500f, false) != 0f
                || Room(390f, false) != 10f || Room(0f, false) != OldCap
                || Room(OldCap, true) != Single.MaxValue
                || Room(9000f, true) != Single.MaxValue)
            {
                if (fail == null)
                    fail = "miejsce w kręgu: dawne 400 − pula, bez limitu MaxValue";
            }
            checks++; // GeboCap
            if (GeboCap(true, 240f) != 0f || GeboCap(false, 240f) != 240f
                || GeboCap(false, OldCap) != OldCap)
            {
                if (fail == null) fail = "limit dla GeboFeed";
            }
            checks++; // spawn kręgu z słupa reakcji
            if (PillarSpawn(4.9f, false) || !PillarSpawn(5f, false)
                || PillarSpawn(2f, false) || !PillarSpawn(2f, true)
                || PillarSpawn(EmptyMax, true) || !PillarSpawn(1.001f, true)
                || PillarSpawn(0f, true) || PillarSpawn(Single.NaN, true)
                || !PillarSpawn(600f, true) || !PillarSpawn(1000f, false))
            {
                if (fail == null)
                    fail = "powstawanie kręgu ze słupa: dawny próg 5, nowy ponad 1";
            }
            checks++; // zawieszenie kręgu
            if (!PillarSusp(0.5f, true) || !PillarSusp(1f, true)
                || PillarSusp(1.5f, true) || !PillarSusp(4.9f, false)
                || PillarSusp(5f, false))
            {
                if (fail == null) fail = "zawieszenie spójne z powstawaniem";
            }
            // On success the text reports the count of checks, otherwise the first failure message
            // prefixed with ZLE.
            detail = fail == null ? checks + " reguł" : "ZLE: " + fail;
            return fail == null;
        }
    }
}
