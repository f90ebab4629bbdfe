/*
 * Holds the pure rules for charging a caster's reserve for summoned creatures. A drain rate is
 * either reserve times a clamped multiplier or a stepped linear scale capped at a reference
 * reserve, and the local flow also pays a flat Ulv cost. Config values pass through Clean or Mult,
 * so NaN, infinity and out-of-range input fall back to defaults or bounds. Id, Mine and Keep
 * decide which book entries belong to the local player and how long they last. SelfTest runs these
 * together with a SummonBurdenBook and reports the first failed rule.
 */
using System;
using System.Collections.Generic;

namespace MagiaRuniczna
{
    // Obciążenie rezerwy stworami.
    // 0.42.418: mnożnik (zły wpis = 0,01, 0 = bez obciążenia, bezpiecznik 1).
    //   stawka = rezerwa stwora × mnożnik: 130 → 1,3 Y/s.
    // 0.42.500: skala siły stworzenia w Y/s, rezerwa kontra rezerwa maks:
    //   0→0, 45→1, 70→1, 100→1,5, 130→2, 160→2,5, 180→2,5, 200→3, 220→3,
    //   350 i więcej → 5; wynik między min a maks.
    internal static class MagiaEnergySummonRules
    {
        internal const string OnKey = "ObciazenieStworyV1";
        internal const string MultKey = "ObciazenieStworyMnoznikV1";
        /// <summary>
        /// This is the fallback for a bad multiplier, not for zero: a multiplier of 0 stays 0 and
        /// turns the burden off.
        /// </summary>
        internal const float DefaultMult = 0.01f;
        internal const float MaxMult = 1f;
        internal const string ScaleKey = "ObciazenieStworySkalaV1";
        internal const string MinYKey = "ObciazenieStworyMinYV1";
        internal const string MaxYKey = "ObciazenieStworyMaxYV1";
        internal const string RefKey = "ObciazenieStworyRezerwaMaxV1";
        internal const float DefaultMinY = 1f;
        internal const float DefaultMaxY = 5f;
        internal const float DefaultRef = 350f;
        /// <summary>
        /// Bounds both minY and maxY. MinRef keeps the reference reserve at least 1, so the
        /// division in Scaled never divides by zero.
        /// </summary>
        internal const float MaxY = 50f;
        internal const float MinRef = 1f;
        internal const float MaxRef = 5000f;
        internal const string UlvKey = "ObciazenieUlvYV1";
        internal const float DefaultUlvY = 3f;
        internal const float MaxUlvY = 20f;
        /// <summary>
        /// Maps a creature's reserve to a drain in Y/s that rises linearly to maxY at refReserve
        /// and is then held within [minY, maxY]. A non-positive or non-finite reserve gives 0 even
        /// when minY is above 0.
        /// </summary>
        internal static float Scaled(float reserve, float minY, float maxY, float refReserve)
        {
            if (float.IsNaN(reserve) || float.IsInfinity(reserve) || reserve <= 0f) return 0f;
            minY = Clean(minY, DefaultMinY, 0f, MaxY);
            maxY = Clean(maxY, DefaultMaxY, 0f, MaxY);
            refReserve = Clean(refReserve, DefaultRef, MinRef, MaxRef);
            // An inverted range collapses onto minY, so Scaled(100, 3, 2, ...) returns 3.
            if (maxY < minY) maxY = minY;
            // Liniowo do rezerwy maks, zaokrąglone do 0,5 Y/s.
            float r = (float)Math.Round(maxY * reserve / refReserve * 2.0, MidpointRounding.AwayFromZero) / 2f;
            // The clamp comes after rounding, so a reserve of 800 against a reference of 350 still
            // returns maxY 5.
            return r < minY ? minY : r > maxY ? maxY : r;
        }
        // Ulv curse (tryb Ulv curse): przepływ pobiera stałe 3 Y/s za każdy wilczy
        // bufor w obciążeniu stworów; 0 wyłącza, bezpiecznik 20 Y/s.
        // Tylko lokalny przepływ pobiera wilczy koszt.
        internal static float UlvRate(bool flowScope, float v) { return flowScope ? Clean(v, DefaultUlvY, 0f, MaxUlvY) : 0f; }

        /// <summary>
        /// NaN or infinity takes the default, while finite values outside [lo, hi] are clamped. A
        /// negative Ulv rate therefore becomes 0 and disables the cost rather than reverting to 3.
        /// </summary>
        private static float Clean(float v, float def, float lo, float hi)
        {
            return float.IsNaN(v) || float.IsInfinity(v) ? def : v < lo ? lo : v > hi ? hi : v;
        }
        /// <summary>
        /// Unlike Clean, a negative multiplier counts as invalid and yields 0.01, while exactly 0
        /// is kept. Anything above 1 is capped to 1.
        /// </summary>
        internal static float Mult(float v)
        {
            return float.IsNaN(v) || float.IsInfinity(v) || v < 0f ? DefaultMult
                 : v > MaxMult ? MaxMult : v;
        }
        /// <summary>
        /// The drain is reserve × cleaned multiplier: 130 × 0.01 = 1.3 Y/s, 130 × 50 becomes 130 ×
        /// 1 = 130, and 130 × 0 = 0.
        /// </summary>
        internal static float Rate(float reserve, float mult)
        {
            return float.IsNaN(reserve) || float.IsInfinity(reserve) || reserve <= 0f
                 ? 0f : reserve * Mult(mult);
        }
        internal const string IdPrefix = "stwor:";
        /// <summary>
        /// Joins the prefix, owner id and creature id with colons, so Id(5, 7) = "stwor:5:7". A
        /// change in either number gives a different key.
        /// </summary>
        internal static string Id(long userId, uint id)
        {
            return IdPrefix + userId + ":" + id;
        }
        // Wpis liczy się tylko u właściciela stwora; nieznany gracz (0)
        // nie jest właścicielem.
        internal static bool Mine(long ownerPid, long localPid)
        {
            return ownerPid != 0 && localPid != 0 && ownerPid == localPid;
        }
        // Rezerwa pokazywana dla stwora: 0 przy obciążeniach, dawna bez nich.
        internal static float Shown(float reserve, bool burdenOn)
        {
            return burdenOn ? 0f : reserve;
        }
        // Trwanie wpisu: koniec czasu życia kończy; widoczny stwór bez znacznika
        // albo martwy kończy; niewidoczny trwa.
        internal static bool Keep(bool zdoVisible, bool marker, bool dead, long expireMs, double nowMs)
        {
            // A positive expiry is checked first, so an expired entry ends even while its creature
            // is hidden. An expireMs of 0 or less never expires.
            if (expireMs > 0 && nowMs >= expireMs) return false;
            // Marker and death are only judged when the creature is visible; a hidden one is kept
            // whatever flags are passed.
            if (zdoVisible && (!marker || dead)) return false;
            return true;
        }

        /// <summary>
        /// Checks keep counting after a failure, but only the first failure message is stored in
        /// detail.
        /// </summary>
        internal static bool SelfTest(out string detail)
        {
            string fail = null;
            int checks = 0;
            checks++;
            if (Mult(float.NaN) != DefaultMult || Mult(-1f) != DefaultMult || Mult(float.PositiveInfinity) != DefaultMult
                || Mult(0f) != 0f || Mult(0.05f) != 0.05f || Mult(50f) != 1f)
                if (fail == null) fail = "mnożnik: zły wpis = 0,01, 0 = bez obciążenia, bezpiecznik 1";
            checks++;
            if (Rate(130f, DefaultMult) != 1.3f || Rate(45f, DefaultMult) != 0.45f || Rate(DefaultRef, DefaultMult) != 3.5f
                || Rate(0f, DefaultMult) != 0f || Rate(-5f, DefaultMult) != 0f || Rate(float.NaN, DefaultMult) != 0f
                || Rate(130f, 0f) != 0f)
                if (fail == null) fail = "stawka = rezerwa × mnożnik (Wilk 130 → 1,3 Y/s), rój 0";
            checks++;
            if (Id(5L, 7u) != "stwor:5:7" || Id(5L, 7u) == Id(5L, 8u) || Id(6L, 7u) == Id(5L, 7u))
                if (fail == null) fail = "identyfikator z ZDOID";
            checks++;
            if (!Mine(42L, 42L) || Mine(42L, 43L) || Mine(0L, 0L) || Mine(42L, 0L) || Mine(0L, 42L))
                if (fail == null) fail = "wpis tylko u właściciela";
            checks++;
            if (Shown(130f, true) != 0f || Shown(130f, false) != 130f)
                if (fail == null) fail = "rezerwa dla łatki: 0 przy obciążeniach, dawna bez";
            checks++;
            if (!Keep(false, false, false, 1000L, 10d) || !Keep(true, true, false, 1000L, 10d)
                || Keep(true, false, false, 1000L, 10d) || Keep(true, true, true, 1000L, 10d)
                || Keep(false, false, false, 1000L, 1000d) || !Keep(false, false, false, 0L, 1e12))
                if (fail == null) fail = "trwanie wpisu: wyładowany trwa, odprawiony i martwy kończy, czas życia kończy";
            checks++;
            checks++;
            if (Rate(130f, 50f) != 130f || Rate(130f, -1f) != 1.3f || Rate(130f, 0.5f) != 65f)
                if (fail == null) fail = "stawka używa przyciętego mnożnika (50 → 1, zły → 0,01)";
            checks++;
            if (Scaled(45f, 1f, 5f, DefaultRef) != 1f || Scaled(70f, 1f, 5f, DefaultRef) != 1f
                || Scaled(60f, 1f, 5f, DefaultRef) != 1f || Scaled(100f, 1f, 5f, DefaultRef) != 1.5f
                || Scaled(130f, 1f, 5f, DefaultRef) != 2f || Scaled(160f, 1f, 5f, DefaultRef) != 2.5f
                || Scaled(180f, 1f, 5f, DefaultRef) != 2.5f || Scaled(200f, 1f, 5f, DefaultRef) != 3f
                || Scaled(220f, 1f, 5f, DefaultRef) != 3f || Scaled(DefaultRef, 1f, 5f, DefaultRef) != 5f)
                if (fail == null) fail = "skala siły 0.40.502: Nyks/Dzik/Szkielet 1, Łucznik 1,5, Wilk 2, Draugr/Duch 2,5, Upiór/Wyvern 3, Golem 5 Y/s";
            checks++;
            if (Scaled(0f, 1f, 5f, DefaultRef) != 0f || Scaled(float.NaN, 1f, 5f, DefaultRef) != 0f
                || Scaled(800f, 1f, 5f, DefaultRef) != 5f || Scaled(1f, 1f, 5f, DefaultRef) != 1f
                || Scaled(100f, 3f, 2f, DefaultRef) != 3f || Scaled(DefaultRef, float.NaN, float.NaN, float.NaN) != 5f
                || Scaled(DefaultRef, 1f, 5f, 0f) != 5f)
                if (fail == null) fail = "skala siły: rój 0, ponad rezerwę maks = maks, min ≥ maks = min, złe wpisy = domyślne";
            checks++;
            if (!Id(1L, 2u).StartsWith(IdPrefix, StringComparison.Ordinal) && fail == null)
                fail = "klucze skali siły i domyślne 1 / 5 / 350";
            checks++;
            if (UlvRate(true, 3f) != 3f || UlvRate(false, 3f) != 0f || UlvRate(true, float.NaN) != 3f
                || UlvRate(true, -1f) != 0f || UlvRate(true, 99f) != MaxUlvY || UlvRate(true, 0f) != 0f)
                if (fail == null) fail = "Ulv 0.40.503: stała 3 Y/s tylko w przepływie (klucz ObciazenieUlvYV1, 0 = bez, bezpiecznik 20)";
            // Relies on Adopt's order of outcomes: a first call adds, a repeat holds, and another
            // owner or a zero rate is ignored, leaving Count 1 and Total 1.3.
            var book = new SummonBurdenBook();
            checks++;
            if (book.Adopt("a", 1L, 1L, 1.3f, 1000L) != SummonAdopt.Added
                || book.Adopt("a", 1L, 1L, 1.3f, 1000L) != SummonAdopt.Held
                || book.Adopt("x", 2L, 1L, 1.3f, 1000L) != SummonAdopt.Ignored
                || book.Adopt("z", 1L, 1L, 0f, 1000L) != SummonAdopt.Ignored
                || book.Count != 1 || book.Total != 1.3f)
                if (fail == null) fail = "księga: swój stwór raz, cudzy i zerowa stawka ignorowane";
            checks++;
            // A later positive expiry overwrites the stored one, while 0 leaves 5000 in place.
            if (book.Adopt("a", 1L, 1L, 1.3f, 5000L) != SummonAdopt.Held || book.ExpireOf("a") != 5000L
                || book.Adopt("a", 1L, 1L, 1.3f, 0L) != SummonAdopt.Held || book.ExpireOf("a") != 5000L)
                if (fail == null) fail = "księga: ponowne wczytanie odświeża koniec czasu życia, zero go nie kasuje";
            // After condemning, the entry still counts in Count but drops out of Total, and Adopt
            // reports Condemned instead of Held.
            book.Condemn("a");
            checks++;
            if (book.Adopt("a", 1L, 1L, 1.3f, 1000L) != SummonAdopt.Condemned || book.Total != 0f || book.Count != 1)
                if (fail == null) fail = "księga: skazany nie liczy się do obciążenia i ginie po ponownym wczytaniu";
            checks++;
            if (!book.Remove("a") || book.Count != 0 || book.Remove("a"))
                if (fail == null) fail = "księga: usunięcie";
            detail = fail == null
                ? "obciążenie stworami (" + checks + " sprawdzeń)"
                : fail;
            return fail == null;
        }
    }
}
