/*
 * Holds the tunable constants and pure rules for the ongoing mana upkeep of circles, pillars,
 * transformations and the Isaz beam. Per, Life, FormRate and IsazRate clamp raw config values
 * through Clean, and FormRate and IsazRate also turn elapsed seconds into whole charged steps.
 * Counts, SweepExpired and IndexKeep decide which objects still count, expire or stay indexed, and
 * Merge combines a server count with a local one. LifeMigrate and FormMigrate carry old saved
 * values over once. Kinds maps each prefab to its owner key, optional dispel flag and circle flag,
 * and SelfTest checks the rules and the table layout.
 */
using System;

namespace MagiaRuniczna
{
    /// <summary>
    /// Utrzymanie kręgów i słupów. Krąg ma płynąć z misy, nie z ręki, ale tylko rzeczą,
    /// którą zaklęcie wysunęło w eter: pilnuje przebiegu czasu i wiąże manę z jego odniesieniem.
    /// Push 0.40.568, VALHEIM_TODO §10.6.
    /// </summary>
    internal static class CircleUpkeepRules
    {
        internal const string OnKey = "ObciazenieKregowV1";
        internal const string RateKey = "ObciazenieKraguYnaSekundeV1";
        internal const string LifeKey = "MaksCzasKraguPrzeplywSekundyV1";
        internal const string FormKey = "ObciazeniePrzemianyYnaMinuteV2";
        internal const string FormKeyV1 = "ObciazeniePrzemianyYnaMinuteV1";
        /// <summary>
        /// Rate that V1 stored. FormMigrate treats exactly this value as one nobody chose and keeps
        /// V2 instead.
        /// </summary>
        internal const float OldFormPerMin = 1f;
        internal const float DefaultRate = 0.5f;
        internal const float MaxRate = 20f;
        /// <summary>
        /// Circle lifetime bounds in seconds. Life clamps configured values into 60–7200 and uses
        /// 900 when the value cannot be read.
        /// </summary>
        internal const float DefaultLife = 900f;
        internal const float MinLife = 60f;
        internal const float MaxLife = 7200f;
        internal const float OldDefaultLife = 480f; // 0.40.567: do tej wartości plik był zapisany
        internal const string LifeMigratedKey = "MaksCzasKraguMigracja568V1";
        internal const float DefaultFormPerMin = 1.5f;
        internal const float MaxFormPerMin = 20f;
        internal const string IsazKey = "ObciazenieWiazkiIsazYna5sV1";
        internal const string IsazId = "utrzymanie:isaz-wiazka";
        /// <summary>
        /// The Isaz beam charges this many Y per full IsazStepSec step, so 1 Y per 5 seconds by
        /// default.
        /// </summary>
        internal const float DefaultIsazPerStep = 1f;
        internal const float IsazStepSec = 5f;
        internal const string CircleId = "utrzymanie:kregi";
        internal const string ObjectId = "utrzymanie:raidho-pertho";
        internal const string FormId = "forma:czas";
        internal const string EihwazId = "utrzymanie:eihwaz-zwinny-krok";
        // 0.40.569: rzeczy na serwerze bez właściciela; łaska nad czasem życia
        internal const float SweepGrace = 60f;
        internal const float SweepEvery = 10f;

        /// <summary>
        /// 0.40.568: plik z dawną domyślną wartością 480 s przechodzi raz na 900 s. Migracja jednorazowa.
        /// </summary>
        internal static float LifeMigrate(float cur, bool done)
        {
            // Only a value that has not been migrated and lies within 0.01 of 480 becomes 900.
            // Anything else, or done set to true, passes through unchanged, so 600 stays 600.
            return !done && Math.Abs(cur - OldDefaultLife) < 0.01f ? DefaultLife : cur;
        }

        static float Clean(float v, float def, float min, float max)
        {
            // NaN and infinities fall back to def, while finite values below min become min. With
            // 0.5 / 0 / 20, NaN gives 0.5 and -1 gives 0.
            if (float.IsNaN(v) || float.IsInfinity(v) || v < min) return v < min && !float.IsNaN(v) && !float.IsInfinity(v) ? min : def;
            // Values above max are capped, so 99 with max 20 gives 20.
            return v > max ? max : v;
        }

        /// <summary>
        /// Per-circle upkeep in Y per second, clamped to 0–20, with 0.5 used for an unreadable
        /// value.
        /// </summary>
        internal static float Per(float raw) { return Clean(raw, CircleUpkeepRules.DefaultRate, 0f, CircleUpkeepRules.MaxRate); }

        /// <summary>Stawka razy liczba żywych kręgów.</summary>
        internal static float Rate(int n, float raw) { return n > 0 ? n * Per(raw) : 0f; }

        /// <summary>
        /// Without flowCap, the old lifetime is returned untouched and raw is ignored. With it, raw
        /// is clamped: 5 gives 60, 1e9 gives 7200 and NaN gives 900.
        /// </summary>
        internal static float Life(bool flowCap, float oldLife, float raw)
        {
            return flowCap ? Clean(raw, CircleUpkeepRules.DefaultLife, CircleUpkeepRules.MinLife, CircleUpkeepRules.MaxLife) : oldLife;
        }

        /// <summary>
        /// Przemiana: mana płynie raz za każdą pełną minutę; częściowa się nie liczy.
        /// </summary>
        internal static float FormRate(float seconds, float rawPerMin)
        {
            // Negative, NaN or infinite elapsed time charges nothing.
            if (float.IsNaN(seconds) || float.IsInfinity(seconds) || seconds < 0f) return 0f;
            // Only whole minutes count: 119 s gives 1 step and 120 s gives 2.
            int n = (int)Math.Floor(seconds / 60f);
            // An unreadable rate falls back to 1.5 per minute, so 180 s with NaN charges 3 × 1.5 =
            // 4.5.
            return n > 0 ? n * Clean(rawPerMin, DefaultFormPerMin, 0f, MaxFormPerMin) : 0f;
        }

        /// <summary>
        /// Zapis V1 miał 1 Y/min. Tej wartości nikt sam nie wybierał, więc
        /// stawka zostaje na domyślnym 1,5; cudza wartość V1 przechodzi, gdy V2 jest domyślne.
        /// </summary>
        internal static float FormMigrate(float v1, float v2)
        {
            // V2 is kept when V1 is missing, V1 equals the old default of 1, or V2 has already
            // moved off 1.5. Only otherwise is V1 carried over, clamped: (2, 1.5) gives 2, while
            // (2, 3) gives 3.
            return float.IsNaN(v1) || Math.Abs(v1 - OldFormPerMin) < 0.0001f
                   || Math.Abs(v2 - DefaultFormPerMin) > 0.0001f
                ? v2 : Clean(v1, DefaultFormPerMin, 0f, MaxFormPerMin);
        }

        /// <summary>Wiązka Isaz: liczy się raz na pięć sekund.</summary>
        internal static float IsazRate(float seconds, float rawPerStep)
        {
            // Same guard as FormRate: bad or negative time charges nothing.
            if (float.IsNaN(seconds) || float.IsInfinity(seconds) || seconds < 0f) return 0f;
            // The 0.0001 added before flooring absorbs float error at step boundaries. 10 s gives
            // 2 steps, 9.9 s gives 1 and 4.99 s gives 0.
            int n = (int)Math.Floor(seconds / IsazStepSec + 0.0001);
            // The per-step amount is clamped to 0–20 using the form maximum, with 1 used when it
            // cannot be read.
            return n > 0 ? n * Clean(rawPerStep, DefaultIsazPerStep, 0f, MaxFormPerMin) : 0f;
        }

        /// <summary>Słup i rozproszony się nie liczą; krąg tylko do końca czasu życia.</summary>
        internal static bool Counts(bool circle, bool pillar, bool dispelled, float age, float life)
        {
            // Pillars and dispelled objects never count. Only circles have an age limit and stop
            // counting once age reaches life, so age 480 with life 480 no longer counts.
            return !pillar && !dispelled && !(circle && age >= life);
        }

        /// <summary>
        /// Gdy serwer odpowiedział, liczy się większa z wartości serwera i lokalnej.
        /// Gdy serwera nie ma, licznik z pamięci jest najlepszym, jaki mamy.
        /// </summary>
        internal static int Merge(bool serverFresh, int server, int local)
        {
            // A negative local count is treated as 0.
            if (local < 0) local = 0;
            // With a fresh, non-negative server value, the result is the larger of server and
            // local; otherwise it is local. So (true, 0, 1) gives 1, (true, 2, 1) gives 2, (false,
            // 5, 1) gives 1 and (true, -1, 2) gives 2.
            return serverFresh && server >= 0 && server <= local ? local : (serverFresh && server >= 0 ? server : local);
        }

        /// <summary>0.40.517: ten indeks zna tylko kręgi Raidho/Pertho. Zgaszony się wyklucza.</summary>
        internal static bool IndexKeep(bool exists, bool samePrefab, bool dispelled)
        {
            // An entry stays indexed only while it exists, still has the same prefab and is not
            // dispelled.
            return exists && samePrefab && !dispelled;
        }

        /// <summary>0.40.569: krąg bez właściciela przez łaskę i czas życia. §10.6.</summary>
        internal static bool SweepExpired(bool hasBorn, float age, float life, bool pillar)
        {
            // Expiry requires a birth stamp, a non-pillar, a positive life and a valid age of at
            // least life + 60. With life 900, age 960 expires, while 959 does not.
            return hasBorn && !pillar && life > 0f && !float.IsNaN(age) && age >= life + CircleUpkeepRules.SweepGrace;
        }

        /// <summary>0.40.517: rodzaje co do prefabu, z kluczem właściciela i flagą zgaszenia.</summary>
        internal struct Kind { internal string Prefab, OwnerKey, Dispel; internal bool Circle; }

        /// <summary>
        /// Entries match by prefab name. Dispel stays null where no flag is given. SelfTest checks
        /// positions 0, 4, 9, 11, 12 and 13 and the total of 16, so reordering or adding entries
        /// needs matching test changes.
        /// </summary>
        internal static readonly Kind[] Kinds = new[]
        {
            new Kind { Prefab="RuneOfKenaz_Zone",    OwnerKey="rok_owner_pid", Circle=true,  Dispel="rok_dispelled" },
            new Kind { Prefab="RuneOfTiwaz_Zone",    OwnerKey="rot_owner_pid", Circle=true,  Dispel="rot_dispelled" },
            new Kind { Prefab="RuneOfHealing_Zone",  OwnerKey="roh_owner_pid", Circle=true,  Dispel="roh_dispelled" },
            new Kind { Prefab="RuneOfJeran_Zone",    OwnerKey="roj_owner_pid", Circle=true,  Dispel="roj_dispelled" },
            new Kind { Prefab="RuneOfFehu_Zone",     OwnerKey="rof_owner_pid", Circle=true,  Dispel="rof_dispelled" },
            new Kind { Prefab="RuneOfCalming_Circle",OwnerKey="roc_owner_pid", Circle=true,  Dispel="roc_dispelled" },
            new Kind { Prefab="RuneOfShelter_Zone",  OwnerKey="ros_owner_pid", Circle=true,  Dispel="ros_dispelled" },
            new Kind { Prefab="RuneOfLaguz_Zone",    OwnerKey="laguz_owner",   Circle=true },
            new Kind { Prefab="RuneOfIngwaz_Zone",   OwnerKey="ingwaz_owner",  Circle=true },
            new Kind { Prefab="RuneOfDagaz_Zone",    OwnerKey="dagaz_owner",   Circle=true },
            new Kind { Prefab="RuneOfGebo_Zone",     OwnerKey="gebo_owner",    Circle=true },
            new Kind { Prefab="RaidhoAnchor",        OwnerKey="ror_owner_pid", Circle=false, Dispel="ror_dispelled" },
            new Kind { Prefab="PerthoSign",          OwnerKey="PerthoOwner",   Circle=false },
            new Kind { Prefab="MagiaZaklecieObiektu", OwnerKey="mr_zo_p",      Circle=true },
            // 0.40.556: światło Ansuza i zasłona Thurisaza. §10.6.
            new Kind { Prefab="RuneOfLight_Light",   OwnerKey="rol_owner_pid", Circle=false, Dispel="rol_dispelled" },
            new Kind { Prefab="RuneOfThurisaz_Wall", OwnerKey="rot_owner_pid", Circle=false, Dispel="rot_dispelled" },
        };

        /// <summary>
        /// Every group runs, and each increments n. Only the first failing group's label is kept in
        /// f.
        /// </summary>
        internal static bool SelfTest(out string detail)
        {
            detail = null; string f = null; int n = 0;
            // 0.40.568
            n++; if (LifeMigrate(OldDefaultLife, false) != CircleUpkeepRules.DefaultLife || LifeMigrate(OldDefaultLife, true) != OldDefaultLife
                  || LifeMigrate(600f, false) != 600f
                  || CircleUpkeepRules.Kinds.Length != 16) { if (f == null) f = "stałe: 0,5 Y/s, 900 s (0.40.568, migracja 480 → 900), 1,5 Y/s na minutę (0.40.516), 11 kręgów + Raidho + Pertho + zaklęcie obiektu (0.40.567)"; }
            // Examples: 4 circles at 0.5 give 2, a NaN rate becomes 0.5 per circle, -1 becomes 0,
            // and 99 is capped at 20.
            n++; if (Rate(0,0.5f)!=0f || Rate(1,0.5f)!=0.5f || Rate(4,0.5f)!=2f || Rate(2,float.NaN)!=1f || Rate(3,-1f)!=0f || Rate(1,99f)!=20f) { if (f==null) f="Rate"; }
            n++; if (Life(false, DefaultLife, 480f)!=DefaultLife || Life(true, DefaultLife, 480f)!=480f || Life(true, DefaultLife, float.NaN)!=DefaultLife
                  || Life(true, DefaultLife, 5f)!=MinLife || Life(true, DefaultLife, 1e9f)!=MaxLife) { if (f==null) f="Life: eitr bez zmian, przepływ 8 min"; }
            n++; if (FormRate(0f,1f)!=0f || FormRate(59.9f,1f)!=0f || FormRate(60f,1f)!=1f || FormRate(119f,1f)!=1f
                  || FormRate(120f,1f)!=2f || FormRate(600f,1f)!=10f || FormRate(-5f,1f)!=0f || FormRate(float.NaN,1f)!=0f
                  || FormRate(180f,float.NaN)!=4.5f || FormRate(180f,0f)!=0f) { if (f==null) f="FormRate: pełne minuty × stawka"; }
            n++; if (!Counts(true, false, false, 10f, 480f) || Counts(true,true,false,10f,480f) || Counts(true,false,true,10f,480f)
                  || Counts(true,false,false,480f,480f) || !Counts(false,false,false,1e6f,480f) || Counts(false,true,false,0f,480f)) { if (f==null) f="Counts: słup i rozproszone nie; krąg do limitu; Raidho/Pertho bez limitu"; }
            // 0.40.516: licznik łączony serwer/lokalnie
            n++; if (Merge(true,0,1)!=1 || Merge(true,2,1)!=2 || Merge(false,5,1)!=1 || Merge(true,0,0)!=0 || Merge(false,0,-3)!=0 || Merge(true,-1,2)!=2) { if (f==null) f="0.40.516: łączenie serwer/lokalnie u gościa"; }
            // 0.40.516: przemiana 1,5 Y/min, migracja V1
            n++; if (FormRate(60f,1.5f)!=1.5f || FormRate(120f,1.5f)!=3f || FormMigrate(1f,1.5f)!=1.5f || FormMigrate(2f,1.5f)!=2f || FormMigrate(2f,3f)!=3f || FormMigrate(float.NaN,1.5f)!=1.5f) { if (f==null) f="0.40.516: przemiana 1,5 Y/s na minutę, migracja V1"; }
            // 0.40.516: wiązka +1 Y co 5 s
            n++; if (IsazRate(0f,1f)!=0f || IsazRate(4.99f,1f)!=0f || IsazRate(5f,1f)!=1f || IsazRate(9.9f,1f)!=1f || IsazRate(10f,1f)!=2f || IsazRate(30f,1f)!=6f || IsazRate(-1f,1f)!=0f || IsazRate(float.NaN,1f)!=0f || IsazRate(10f,float.NaN)!=2f || IsazRate(10f,0f)!=0f) { if (f==null) f="0.40.516: wiązka Isaz 1 Y/s za 5 s"; }
            // 0.40.569: rozstrzyganie
            n++; if (!SweepExpired(true, 961f, DefaultLife, false) || SweepExpired(true, 959f, DefaultLife, false)
                  || SweepExpired(false, 9999f, DefaultLife, false) || SweepExpired(true, 9999f, DefaultLife, true)
                  || !SweepExpired(true, 361f, 300f, false)) { if (f==null) f="0.40.568: sprzątanie przeterminowanych (łaska 60 s, słup i brak stempla nie)"; }
            // 0.40.517: indeks kręgów
            n++; if (!IndexKeep(true,true,false) || IndexKeep(false,true,false) || IndexKeep(true,false,false) || IndexKeep(true,true,true)) { if (f==null) f="0.40.517: indeks kręgów"; }
            // Counts entries with a dispel flag. The table has 10: seven zone circles plus the
            // Raidho, light and wall entries.
            int dispellable = 0; foreach (var k in Kinds) if (k.Dispel != null) dispellable++;
            n++; if (dispellable != 10 || Kinds[4].Dispel != "rof_dispelled" || Kinds[0].Dispel != "rok_dispelled"
                  || Kinds[11].Dispel != "ror_dispelled" || Kinds[9].Dispel != null) { if (f==null) f="0.40.517: własne flagi zgaszenia rodzajów"; }
            // Expects 12 circles: eleven rune zones plus the object-spell entry. The Raidho,
            // Pertho, light and wall entries are non-circles.
            int circles = 0; foreach (var k in Kinds) if (k.Circle) circles++;
            n++; if (circles != 12 || Kinds[11].Prefab != "RaidhoAnchor" || Kinds[12].Prefab != "PerthoSign"
                 || Kinds[13].Prefab != "MagiaZaklecieObiektu" || !Kinds[13].Circle || Kinds[13].OwnerKey != "mr_zo_p") { if (f==null) f="rodzaje"; }
            // 0.40.614: MR_ZnakKsztaltu nie ma rodzaju utrzymania.
            n++;
            // Fails the test if any prefab name contains "ZnakKsztaltu", so that shape sign never
            // gets an upkeep kind.
            var circGuard = false;
            foreach (var c in Kinds)
                if (c.Prefab == "MR_ZnakKsztaltu" || (c.Prefab != null && c.Prefab.IndexOf("ZnakKsztaltu", StringComparison.Ordinal) >= 0)) circGuard = true;
            n++; if (circGuard && f == null) f = "0.40.614: MR_ZnakKsztaltu nie może być w CircleUpkeepRules.Kinds";
            // On success, detail reports how many groups ran. Otherwise it holds the first failing
            // label.
            detail = f == null ? "utrzymanie kręgów, Raidho/Pertho i przemiany (" + n + " sprawdzeń)" : f;
            return f == null;
        }
    }
}
