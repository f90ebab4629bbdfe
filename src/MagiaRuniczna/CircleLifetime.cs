using System;
using BepInEx.Configuration;
using UnityEngine;

namespace MagiaRuniczna
{
    /// 0.40.671 czas życia kręgu: wiek liczony od postawienia (data w ZDO), dolewanie energii
    /// go nie przedłuża; krąg przy słupie nie wygasa. Bezczynny krąg traci eitr co zadany czas,
    /// a ⚠ miga, gdy w puli zostaje mało jednostek energii.
    public static class CircleLifetime
    {
        public const string ZBornMs = "magia_born_ms";
        public const string ZIdleDrainMs = "magia_idle_drain_ms";
        public const string ZPillarAnchored = "magia_slup";
        internal static ConfigEntry<float> MaxLifeSeconds;
        internal static ConfigEntry<float> IdleDrainEitrV2;
        internal static ConfigEntry<float> IdleDrainEverySec;
        internal static ConfigEntry<float> WarnUnitsCfg;                 // 0.40.515 – ⚠ liczony w jednostkach puli

        // 0.40.515: ⚠ liczy się w JEDNOSTKACH energii (Y / eitr). Suwak 0 = bez migania.
        // Klucz zmieniony na ...Jednostki..., żeby dawna wartość w sekundach nie przeszła wprost.
        internal const string WarnUnitsKey = "MiganieOstrzezenieJednostkiV1";
        internal const float WarnUnitsDefault = 15f;
        /// <summary>0.40.515 – odłożona migracja, gdy wpis konfiguracji jeszcze nie istnieje.</summary>
        private static float? s_warnPending;

        /// <summary>0.40.671 – flaga łaski znaku w ZDO.</summary>
        public const string ZSignGrace = "magia_znak_laska";
        /// <summary>0.40.669: ratunek puli przed wygaszeniem; null = gasi jak dawniej.</summary>
        public static Func<Vector3, float, float> KeepAlive;

        public static bool IsPillarAnchored(ZDO zdo) => zdo != null
            && zdo.GetBool(ZPillarAnchored, false);

        /// <summary>0.40.515: próg ⚠ w jednostkach puli; 0 = bez migania.</summary>
        public static float WarnUnits => WarnUnitsCfg != null ? Mathf.Max(0f, WarnUnitsCfg.Value) : WarnUnitsDefault;

        /// <summary>0.40.515: jednorazowa migracja starej wartości w sekundach; wartość domyślna
        /// jej nie uruchamia, a przed Bind zostaje odłożona do chwili utworzenia wpisu.</summary>
        public static void MigrateWarnFromSeconds(float oldValue)
        {
            // NaN and a value equal to the default are never migrated.
            if (float.IsNaN(oldValue) || Mathf.Approximately(oldValue, WarnUnitsDefault)) return;
            // Before Bind the value is parked, and Bind replays it once the entry exists.
            if (WarnUnitsCfg == null) { s_warnPending = oldValue; return; }  // 0.40.515 – Bind jeszcze nie wywołany
            // Only an entry still at its default is overwritten, so a threshold the user already
            // set in units is kept. The old value is clamped to 0..1000.
            if (Mathf.Approximately(WarnUnitsCfg.Value, WarnUnitsDefault))
                WarnUnitsCfg.Value = Mathf.Clamp(oldValue, 0f, 1000f);
        }

        public static void Bind(ConfigFile cfg)
        {
            MaxLifeSeconds = MagiaSync937.B(cfg, "3 - Kręgi (życie)", "MaksCzasIstnieniaSekundyV2", 900f,
                "Twardy limit od postawienia kręgu (sekundy). Dolewanie nie przedłuża.",
                new AcceptableValueRange<float>(60f, 7200f));
            IdleDrainEitrV2 = MagiaSync937.B(cfg, "3 - Kręgi (życie)", "SamowyczerpanieEitrV3", 0f,
                "Ile eitru znika z puli kręgu, który nic nie robi. Zero wyłącza ten ubytek.",
                new AcceptableValueRange<float>(0f, 100f));
            WarnUnitsCfg = cfg.Bind("3 - Kręgi (życie)", WarnUnitsKey, WarnUnitsDefault,
                new ConfigDescription(
                    "0.40.515: krąg miga ostrzegawczo dopiero, gdy w puli zostało tyle jednostek energii (Y/eitr) lub mniej – " +
                    "Othala (czas liczony w jednostkach puli: pełny czas = koszt pełnego odnowienia, L4 120 s = 120), Kenaz, Berkano. " +
                    "0 = bez migania. Zastępuje MiganieOstrzezenieSekundyV1 (0.40.514) oraz dawne 40% puli/czasu.", new AcceptableValueRange<float>(0f, 1000f),
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));  // 0.40.515 – tylko admin
            // The parked value is cleared before replaying, so the migration runs at most once.
            if (s_warnPending.HasValue) { var p = s_warnPending.Value; s_warnPending = null; MigrateWarnFromSeconds(p); }
            IdleDrainEverySec = MagiaSync937.B(cfg, "3 - Kręgi (życie)", "SamowyczerpanieCoSekundyV2", 30f,
                "Jak często (sekundy) odejmować eitr z puli kręgu, który stoi bezczynnie.",
                new AcceptableValueRange<float>(5f, 300f));
        }

        public static float MaxLife =>
            MagiaCircleUpkeep.LifeSeconds(
                MaxLifeSeconds != null ? Mathf.Max(60f, MaxLifeSeconds.Value) : 900f);
        public static float DrainAmount => IdleDrainEitrV2 != null ? Mathf.Max(0f, IdleDrainEitrV2.Value) : 0f;
        public static float DrainEvery => IdleDrainEverySec != null ? Mathf.Max(5f, IdleDrainEverySec.Value) : 30f;

        /// <summary>0.40.677 czas serwera gry (sekundy -> ms) – wspólny zegar kręgów;
        /// 0 = brak ZNet.</summary>
        public static double NowMs()
        {
            // Server time in ms, so every peer ages circles on the same clock. 0 means no ZNet,
            // and callers treat that as unknown.
            try { if (ZNet.instance != null) return ZNet.instance.GetTimeSeconds() * 1000.0; }
            catch (Exception e) { MagiaLog.Site("CircleLifetime.NowMs#1", e); }
            return 0.0;
        }

        public static void EnsureBorn(ZDO zdo, bool isOwner)
        {
            // Only the owner stamps the birth time, and an existing birth time is never
            // overwritten.
            if (zdo == null || !isOwner) return;
            if (zdo.GetLong(ZBornMs, 0L) > 0L) return;
            long born = (long)NowMs();
            // With no clock nothing is written, so a later call can still stamp the birth time.
            if (born <= 0L) return;
            zdo.Set(ZBornMs, born);
            // The drain timer starts at birth, so the first idle drain comes DrainEvery seconds
            // after placing.
            zdo.Set(ZIdleDrainMs, born);
        }

        public static float AgeSeconds(ZDO zdo)
        {
            if (zdo == null) return 0f;
            long born = zdo.GetLong(ZBornMs, 0L);
            if (born <= 0L) return 0f;
            double now = NowMs();
            if (now <= 0d) return 0f;
            // This is clamped at zero in case the local server time lags the stored birth time.
            return Mathf.Max(0f, (float)((now - born) / 1000d));
        }

        public static bool LifetimeExceeded(ZDO zdo)
        {
            // A circle anchored to a pillar never expires, whatever its age.
            if (IsPillarAnchored(zdo)) return false;
            return AgeSeconds(zdo) >= MaxLife;
        }

        /// 0.40.799: koniec odliczeń czasowych (start + duration) nie wychodzi poza
        /// born + MaxLife – dolewanie energii nie przedłuża życia kręgu.
        /// Krąg przy słupie niedotknięty.
        public static void ClampTimedEnd(ZDO zdo, string zStartMs, string zDuration)
        {
            if (zdo == null || IsPillarAnchored(zdo)) return;
            long born = zdo.GetLong(ZBornMs, 0L);
            if (born <= 0L) return; // krąg bez daty postawienia
            // A missing duration counts as 60 s and is never shorter than 1 s.
            float dur = Mathf.Max(1f, zdo.GetFloat(zDuration, 60f));
            long startMs = zdo.GetLong(zStartMs, 0L);
            long deadline = born + (long)(MaxLife * 1000d);
            // Example: born 0 with MaxLife 900 gives a deadline of 900000 ms. A 120 s timer
            // starting at 850000 would end at 970000, so its start moves to 780000 and it ends
            // exactly at the deadline.
            if (startMs + (long)(dur * 1000d) <= deadline) return;
            zdo.Set(zStartMs, deadline - (long)(dur * 1000d));
        }

        public static bool ShouldVanishEmpty(float pouredEitr)
            => pouredEitr <= 1f;

        public static bool SignGraceActive(ZDO zdo)
        {
            if (zdo == null) return false;
            bool on = zdo.GetBool(ZSignGrace, false);
            // Grace needs a stamped birth time, and the age is read only when the flag is on.
            return CastFlowRules.SignGraceActive(
                on, on && zdo.GetLong(ZBornMs, 0L) > 0L, on ? AgeSeconds(zdo) : 0f);
        }

        public static bool ShouldVanishEmpty(float pouredEitr, ZDO zdo)
            => ShouldVanishEmpty(pouredEitr) && !SignGraceActive(zdo);

        /// 0.40.671: prawie pusta pula dostaje szansę na eitr (KeepAlive), zanim krąg zgaśnie;
        /// wynik nigdy nie spada poniżej wejścia.
        public static float Rescue(Vector3 pos, float poured)
        {
            // Only pools at or below about 1 eitr are offered to KeepAlive. With no handler the
            // input comes back unchanged.
            if (KeepAlive == null || poured > 1.01f) return poured;
            try
            {
                float r = KeepAlive(pos, poured);
                // A lower result is ignored, within a 0.001 tolerance. For example, poured 0.8
                // with KeepAlive returning 0.5 keeps 0.8.
                return r + 0.001f < poured ? poured : r; // bez spadku poniżej wejścia
            }
            catch (Exception e) { MagiaLog.Site("CircleLifetime.L122", e); return poured; }
        }

        /// <summary>0.40.326 – aktualizuje ZDO samowyczerpania bez mutowania wartości z wywołującego kodu.</summary>
        public static bool TickIdleDrain(ZDO zdo, float poured, out float newPoured)
        {
            newPoured = poured;
            if (zdo == null) return false;
            float amount = DrainAmount;
            // A drain below 0.01 eitr counts as disabled and leaves the timer untouched.
            if (amount < 0.01f) return false;
            long last = zdo.GetLong(ZIdleDrainMs, 0L);
            double now = NowMs();
            if (now <= 0d) return false;
            // The first tick without a stamp only records the time, so no eitr is lost on that
            // tick.
            if (last <= 0L) { zdo.Set(ZIdleDrainMs, (long)now); return false; }
            // Example: with DrainEvery 30, last at 10000 ms and now at 35000 ms, 25 s have passed,
            // so nothing is drained yet.
            if ((now - last) / 1000d < DrainEvery) return false;
            // The stamp advances even when the pool is already empty, so drains stay DrainEvery
            // apart.
            zdo.Set(ZIdleDrainMs, (long)now);
            newPoured = Mathf.Max(0f, poured - amount);
            try { MagiaPoolDiag.Circle(zdo.GetPosition(), "krąg", "samowyczerpanie (bezczynny)", poured - newPoured); }
            catch (Exception e) { MagiaLog.Site("CircleLifetime.Diag879", e); }
            // This is true only if the pool actually dropped. An empty pool returns false even
            // though the timer advanced.
            return newPoured < poured - 0.001f;
        }
    }
}
