/*
 * Pure arithmetic and yes/no rules for the Y upkeep of runic circles, Raidho/Pertho objects, a
 * held transformation and the Isaz beam, plus the table of object kinds they apply to. Raw setting
 * values pass through Clean, which swaps NaN or infinity for a default and clamps the rest, so
 * callers may pass any float. The charge methods turn a count or elapsed seconds into a Y/s
 * figure. Counts, Merge, IndexKeep and SweepExpired decide which objects are charged, kept or
 * removed. SelfTest runs fixed cases against all of these and against the Kinds table, and reports
 * the first failing group.
 */
using System;
using UnityEngine;

namespace MagiaRuniczna
{
    internal static class CircleUpkeepRules
    {
        internal const string OnKey = "ObciazenieKregowV1";
        internal const string RateKey = "ObciazenieKraguYnaSekundeV1";
        internal const string LifeKey = "MaksCzasKraguPrzeplywSekundyV1";
        internal const string FormKey = "ObciazeniePrzemianyYnaMinuteV2";
        internal const string FormKeyV1 = "ObciazeniePrzemianyYnaMinuteV1";
        /// <summary>
        /// Old per-minute transformation default; FormMigrate treats a V1 value equal to this as
        /// never customised.
        /// </summary>
        internal const float OldFormPerMin = 1.0f;
        internal const float DefaultRate = 0.5f;
        /// <summary>
        /// Upper clamp for the per-circle rate; IsazRate also uses it as the cap for the per-step
        /// charge.
        /// </summary>
        internal const float MaxRate = 20f;
        internal const float DefaultLife = 480f;
        /// <summary>
        /// Life is only clamped to 60..7200 s when the flow cap applies; see Life.
        /// </summary>
        internal const float MinLife = 60f;
        internal const float MaxLife = 7200f;
        /// <summary>
        /// LifeMigrate swaps exactly this value for DefaultLife, and only while its done flag is
        /// still false.
        /// </summary>
        internal const float OldDefaultLife = 900f;
        internal const string LifeMigratedKey = "MaksCzasKraguMigracja688V1";
        // 0.40.516: Playtest — przejście w inną przemianę kosztuje 1.5 Y/s na minutę.
        internal const float DefaultFormPerMin = 1.5f;
        internal const float MaxFormPerMin = 20f;
        internal const string IsazKey = "ObciazenieWiazkiIsazYna5sV1";
        // 0.40.516: Playtest — wiązka Isaz (SeidrBeam) pobiera 1 Y/s co 5 s.
        internal const string IsazId = "utrzymanie:isaz-wiazka";
        internal const float DefaultIsazPerStep = 1f;
        internal const float IsazStepSec = 5f;
        internal const string CircleId = "utrzymanie:kregi";
        internal const string ObjectId = "utrzymanie:raidho-pertho";
        internal const string FormId = "forma:czas";
        internal const string EihwazId = "utrzymanie:eihwaz-zwinny-krok";
        // 0.40.688: sprzątanie przeterminowanych kręgów — łaska 60 s, co 10 s.
        internal const float SweepGrace = 60f;
        internal const float SweepEvery = 10f;

        // 0.40.688: jednorazowa migracja starej domyślnej wartości 900 s → 480 s.
        internal static float LifeMigrate(float cur, bool done)
        {
            // The 0.01 tolerance lets a stored 900 match after float round-trips. Once done is
            // true, every value passes through unchanged, 900 included, so a 900 set after the
            // migration is kept.
            if (!done && Math.Abs(cur - OldDefaultLife) < 0.01f) return DefaultLife;
            return cur;
        }

        /// <summary>
        /// Returns def for NaN or ±infinity, min for finite values below min, max for values above
        /// max, and v otherwise. For example, with def 0.5 and range 0..20, NaN becomes 0.5, -1
        /// becomes 0, 99 becomes 20 and 3 stays 3.
        /// </summary>
        private static float Clean(float v, float def, float min, float max)
        {
            // The NaN/infinity test is repeated so that -infinity, which also satisfies v < min,
            // falls to def rather than min.
            if (float.IsNaN(v) || float.IsInfinity(v) || v < min) return v < min && !float.IsNaN(v) && !float.IsInfinity(v) ? min : def;
            return v > max ? max : v;
        }

        internal static float Per(float raw)
        {
            return Clean(raw, DefaultRate, 0f, MaxRate);
        }

        internal static float Rate(int n, float raw)
        {
            // Zero or negative circle counts charge nothing whatever the rate. Otherwise it is
            // count × cleaned rate: 4 circles at 0.5 give 2 Y/s, 1 circle at 99 is capped to 20,
            // and 3 circles at -1 give 0.
            if (n <= 0) return 0f;
            return n * Per(raw);
        }

        internal static float Life(bool flowCap, float oldLife, float raw)
        {
            // Without the flow cap the previous life passes through and raw is ignored. With it,
            // raw is cleaned to 60..7200 s with 480 as the fallback: 5 becomes 60, 1e9 becomes
            // 7200, NaN becomes 480.
            if (!flowCap) return oldLife;
            return Clean(raw, DefaultLife, MinLife, MaxLife);
        }

        internal static float FormRate(float seconds, float rawPerMin)
        {
            // Negative, NaN or infinite elapsed times charge nothing.
            if (float.IsNaN(seconds) || float.IsInfinity(seconds) || seconds < 0f) return 0f;
            // Only whole minutes count: 59.9 s gives 0, 119 s gives 1 and 180 s gives 3. With a
            // NaN rate, the 1.5 default applies, so 180 s gives 3 × 1.5 = 4.5 Y/s.
            int m = (int)Math.Floor(seconds / 60f);
            if (m <= 0) return 0f;
            return m * Clean(rawPerMin, DefaultFormPerMin, 0f, MaxFormPerMin);
        }

        internal static float FormMigrate(float v1, float v2)
        {
            // v2 wins when v1 is NaN, when v1 is the old 1.0 default, or when v2 already differs
            // from the new 1.5 default. Only a customised v1 paired with an untouched v2 is
            // carried over, cleaned to 0..20. So (2, 1.5) gives 2, (2, 3) gives 3, and (1, 1.5)
            // gives 1.5.
            if (float.IsNaN(v1) || Math.Abs(v1 - OldFormPerMin) < 0.0001f || Math.Abs(v2 - DefaultFormPerMin) > 0.0001f)
                return v2;
            return Clean(v1, DefaultFormPerMin, 0f, MaxFormPerMin);
        }

        // 0.40.516: koszt wiązki za pełne kroki 5 s.
        internal static float IsazRate(float seconds, float rawPerStep)
        {
            if (float.IsNaN(seconds) || float.IsInfinity(seconds) || seconds < 0f) return 0f;
            // The added 0.0001 lets a time a hair under a multiple of 5 still count that step
            // after float division. 4.99 s gives 0.9981, which floors to 0 steps, while 10 s gives
            // 2 steps.
            int s = (int)Math.Floor(seconds / IsazStepSec + 0.0001);
            if (s <= 0) return 0f;
            // Each full step costs the cleaned per-step value (1 as fallback, 0..20). So 30 s at 1
            // gives 6, and a rate of 0 charges nothing.
            return s * Clean(rawPerStep, DefaultIsazPerStep, 0f, MaxRate);
        }

        // 0.40.614: krąg z MR_ZnakKsztaltu nie jest rodzajem z Kinds.

        internal static bool Counts(bool circle, bool pillar, bool dispelled, float age, float life)
        {
            // 0.40.686: słup nie niesie obciążenia; tylko krąg ma limit czasu Life.
            return !pillar && !dispelled && (!circle || age < life);
        }

        internal static int Merge(bool serverFresh, int server, int local)
        {
            // Negative local counts are floored to 0 before comparing.
            if (local < 0) local = 0;
            // A stale or negative server value is ignored. Otherwise the larger value wins, so a
            // server 0 never erases a locally added circle. For example, (true, 0, 1) gives 1,
            // (true, 2, 1) gives 2 and (false, 5, 1) gives 1.
            if (!serverFresh || server < 0) return local;
            return server <= local ? local : server;
        }

        // 0.40.517: indeks działa na żyjących obiektach i ich własnych prefabach.
        internal static bool IndexKeep(bool exists, bool samePrefab, bool dispelled)
        {
            return exists && samePrefab && !dispelled;
        }

        // 0.40.688: przeterminowany krąg (po Life i łasce 60 s) jest sprzątany;
        // słup i obiekt bez stempla nie.
        internal static bool SweepExpired(bool hasBorn, float age, float life, bool pillar)
        {
            // With life 480, sweeping starts at age 540: 541 is swept and 539 is not. Objects with
            // no birth stamp, pillars, a non-positive life and a NaN age are never swept.
            return hasBorn && !pillar && life > 0f && !float.IsNaN(age) && age >= life + SweepGrace;
        }

        /// <summary>
        /// Each group checks fixed inputs against expected outputs. bad keeps the first failing
        /// group's message through ??, so later failures never overwrite it, and n counts the
        /// groups run. detail receives either that message or a summary with n, and the result is
        /// true only when no group failed.
        /// </summary>
        internal static bool SelfTest(out string detail)
        {
            detail = null;
            string bad = null;
            int n = 0;
            // 0.40.688: migracja jednorazowa.
            n++;
            // This also pins Kinds to 15 entries, so adding or removing a kind must update the
            // check.
            if (LifeMigrate(OldDefaultLife, false) != DefaultLife || LifeMigrate(OldDefaultLife, true) != OldDefaultLife
                || LifeMigrate(600, false) != 600 || Kinds.Length != 15)
                bad = bad ?? "stałe: 0,5 Y/s, 480 s (0.40.688, migracja 900 → 480), 1,5 Y/s na minutę (0.40.516), 12 Circle + Raidho/Pertho/ThurisazWall, bez Sowilo light (0.40.700)";

            n++;
            if (Rate(0, 0.5f) != 0 || Rate(1, 0.5f) != 0.5f || Rate(4, 0.5f) != 2f
                || Rate(2, float.NaN) != 1f || Rate(3, -1) != 0f || Rate(1, 99) != 20f)
                bad = bad ?? "Rate";
            n++;
            if (Life(false, OldDefaultLife, DefaultLife) != OldDefaultLife || Life(true, OldDefaultLife, DefaultLife) != DefaultLife
                || Life(true, OldDefaultLife, float.NaN) != DefaultLife || Life(true, OldDefaultLife, 5) != 60f || Life(true, OldDefaultLife, 1e9f) != 7200f)
                bad = bad ?? "Life: eitr bez zmian, przepływ 8 min";
            n++;
            if (FormRate(0f, 1f) != 0f || FormRate(59.9f, 1f) != 0f || FormRate(60f, 1f) != 1f
                || FormRate(119f, 1f) != 1f || FormRate(120f, 1f) != 2f || FormRate(600f, 1f) != 10f
                || FormRate(-5f, 1f) != 0f || FormRate(float.NaN, 1f) != 0f || FormRate(180f, float.NaN) != 4.5f
                || FormRate(180f, 0f) != 0f)
                bad = bad ?? "FormRate: pełne minuty × stawka";
            n++;
            if (!Counts(true, false, false, 10f, 480f) || Counts(true, true, false, 10f, 480f)
                || Counts(true, false, true, 10f, 480f) || Counts(true, false, false, 480f, 480f)
                || !Counts(false, false, false, 1e6f, 480f) || Counts(false, true, false, 0f, 480f))
                bad = bad ?? "Counts: słup i rozproszone nie; krąg do limitu; Raidho/Pertho bez limitu";

            n++;
            // 0.40.516: host nie miewa pakietu z serwera do siebie; u gościa pusta
            // lista nie zeruje stanu po lokalnym dołożeniu kręgu.
            if (Merge(true, 0, 1) != 1 || Merge(true, 2, 1) != 2 || Merge(false, 5, 1) != 1
                || Merge(true, 0, 0) != 0 || Merge(false, 0, -3) != 0 || Merge(true, -1, 2) != 2)
                bad = bad ?? "0.40.516: łączenie serwer/lokalnie u gościa";
            n++;
            if (FormRate(60f, DefaultFormPerMin) != DefaultFormPerMin || FormRate(120f, DefaultFormPerMin) != 3f
                || FormMigrate(OldFormPerMin, DefaultFormPerMin) != DefaultFormPerMin
                || FormMigrate(2f, DefaultFormPerMin) != 2f || FormMigrate(2f, 3f) != 3f
                || FormMigrate(float.NaN, DefaultFormPerMin) != DefaultFormPerMin)
                bad = bad ?? "0.40.516: przemiana 1,5 Y/s na minutę, migracja V1";

            n++;
            if (IsazRate(0f, 1f) != 0f || IsazRate(4.99f, 1f) != 0f || IsazRate(5f, 1f) != 1f
                || IsazRate(9.9f, 1f) != 1f || IsazRate(10f, 1f) != 2f || IsazRate(30f, 1f) != 6f
                || IsazRate(-1f, 1f) != 0f || IsazRate(float.NaN, 1f) != 0f
                || IsazRate(10f, float.NaN) != 2f || IsazRate(10f, 0f) != 0f)
                bad = bad ?? "0.40.516: wiązka Isaz 1 Y/s za 5 s";

            n++;
            if (!SweepExpired(true, 541f, 480f, false) || SweepExpired(true, 539f, 480f, false)
                || SweepExpired(false, 9999f, 480f, false) || SweepExpired(true, 9999f, 480f, true)
                || !SweepExpired(true, 361f, 300f, false))
                bad = bad ?? "0.40.688: sprzątanie przeterminowanych (łaska 60 s, słup i brak stempla nie)";

            n++;
            // 0.40.517: nieistniejące, obce prefaby i rozproszone nie wejdą do indeksu.
            if (!IndexKeep(true, true, false) || IndexKeep(false, true, false)
                || IndexKeep(true, false, false) || IndexKeep(true, true, true))
                bad = bad ?? "0.40.517: indeks kręgów";
            n++;
            // 0.40.517: każdy rodzaj ma własną flagę zgaszenia albo żadnej.
            int islocked = 0;
            // Nine entries carry a dispel flag: seven rune zones, Raidho and the Thurisaz wall.
            // Entries 0, 4, 9 and 11 are checked by index, so reordering Kinds breaks these
            // checks.
            foreach (var k in Kinds) if (k.Dispel != null) islocked++;
            if (islocked != 9 || Kinds[4].Dispel != "rof_dispelled" || Kinds[0].Dispel != "rok_dispelled"
                || Kinds[11].Dispel != "ror_dispelled" || Kinds[9].Dispel != null)
                bad = bad ?? "0.40.517: własne flagi zgaszenia rodzajów";
            // 0.40.686: rodzaje — krąg ze znacznikiem, słup Pertho bez, Isaz wiązkę ma oddzielnie.
            int circ = 0;
            // Twelve entries must be circles: the eleven rune zones plus the object spell at index
            // 13. The prefabs at indices 11 to 13 are pinned by position.
            foreach (var k in Kinds) if (k.Circle) circ++;
            n++;
            // 0.40.696: Raidho, Pertho i zaklęcie na obiekcie jako rodzaje Kinds.
            if (circ != 12 || Kinds[11].Prefab != "RaidhoAnchor" || Kinds[12].Prefab != "PerthoSign"
                || Kinds[13].Prefab != "MagiaZaklecieObiektu" || !Kinds[13].Circle
                || Kinds[13].OwnerKey != "mr_zo_p")
                bad = bad ?? "rodzaje";
            n++;
            n++;
            // 0.40.614: „MR_ZnakKsztaltu" musi pozostać poza zasadami walidacji i rozpraszania.
            bool znakInRules = false;
            // Any prefab name containing ZnakKsztaltu is rejected, not only the exact name, using
            // an ordinal substring search.
            foreach (var k in Kinds) if (k.Prefab == "MR_ZnakKsztaltu" || (k.Prefab != null && k.Prefab.IndexOf("ZnakKsztaltu", StringComparison.Ordinal) >= 0)) { znakInRules = true; }
            if (znakInRules && bad == null) bad = "0.40.614: MR_ZnakKsztaltu nie może być w CircleUpkeepRules.Kinds";
            n++;
            // 0.40.700: Sowilo i Light z dotyku nie uczestniczą w utrzymaniu Y (0 Y/s Obiekty) i zasady/indeks rozpraszania.
            bool hasSowiloLight = false;
            foreach (var k in Kinds) if (k.Prefab == "RuneOfLight_Light") { hasSowiloLight = true; }
            if (hasSowiloLight && bad == null) bad = "0.40.700: RuneOfLight_Light nie w CircleUpkeepRules.Kinds (0 Y/s Obiekty)";

            // The summary is used only when every group passed; otherwise the first failure
            // message is returned.
            detail = bad ?? "utrzymanie kręgów, Raidho/Pertho i przemiany (" + n + " sprawdzeń)";
            return bad == null;
        }

        /// <summary>
        /// Describes one upkeep-relevant object type: its prefab name and owner key, whether it is
        /// a time-limited circle, and the name of its dispel flag. Dispel is null when the kind has
        /// none, which SelfTest relies on when counting flags.
        /// </summary>
        internal struct Kind
        {
            internal string Prefab;
            internal string OwnerKey;
            internal bool Circle;
            internal string Dispel;
        }

        /// <summary>
        /// Order matters: SelfTest addresses entries by index and asserts 15 entries, 12 circles
        /// and 9 dispel flags.
        /// </summary>
        internal static readonly Kind[] Kinds = new Kind[]
        {
            new Kind { Prefab="RuneOfKenaz_Zone", OwnerKey="rok_owner_pid", Circle=true, Dispel="rok_dispelled" },
            new Kind { Prefab="RuneOfTiwaz_Zone", OwnerKey="rot_owner_pid", Circle=true, Dispel="rot_dispelled" },
            new Kind { Prefab="RuneOfHealing_Zone", OwnerKey="roh_owner_pid", Circle=true, Dispel="roh_dispelled" },
            new Kind { Prefab="RuneOfJeran_Zone", OwnerKey="roj_owner_pid", Circle=true, Dispel="roj_dispelled" },
            new Kind { Prefab="RuneOfFehu_Zone", OwnerKey="rof_owner_pid", Circle=true, Dispel="rof_dispelled" },
            new Kind { Prefab="RuneOfCalming_Circle", OwnerKey="roc_owner_pid", Circle=true, Dispel="roc_dispelled" },
            new Kind { Prefab="RuneOfShelter_Zone", OwnerKey="ros_owner_pid", Circle=true, Dispel="ros_dispelled" },
            new Kind { Prefab="RuneOfLaguz_Zone", OwnerKey="laguz_owner", Circle=true },
            new Kind { Prefab="RuneOfIngwaz_Zone", OwnerKey="ingwaz_owner", Circle=true },
            new Kind { Prefab="RuneOfDagaz_Zone", OwnerKey="dagaz_owner", Circle=true },
            new Kind { Prefab="RuneOfGebo_Zone", OwnerKey="gebo_owner", Circle=true },
            // 0.40.686: Raidho i Pertho — obiekty stałe, nie krąg.
            new Kind { Prefab="RaidhoAnchor", OwnerKey="ror_owner_pid", Circle=false, Dispel="ror_dispelled" },
            new Kind { Prefab="PerthoSign", OwnerKey="PerthoOwner", Circle=false },
            // 0.40.696: zaklęcie na obiekcie — liczone jak krąg.
            new Kind { Prefab="MagiaZaklecieObiektu", OwnerKey="mr_zo_p", Circle=true },
            // 0.40.697: ściana Thurisaz — nie krąg, z własną flagą zgaszenia.
            new Kind { Prefab="RuneOfThurisaz_Wall", OwnerKey="rot_owner_pid", Circle=false, Dispel="rot_dispelled" },
        };
    }
}
