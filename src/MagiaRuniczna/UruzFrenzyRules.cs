using System;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

// Szał Uruza: dodatkowe obrażenia broni i okresowa strata zdrowia, która nigdy nie schodzi poniżej progu.
namespace MagiaRuniczna {
    // Czysta matematyka Szału.
    internal static class UruzFrenzyRules {

        internal const float DefMinDmgPct = 5f, DefMaxDmgPct = 20f;              // % obrażeń: min i przy max Szale
        internal const float DefMinHpPct = 0.5f, DefMaxHpPct = 2f;               // % maks zdrowia zabrane co 2 s
        internal const float DefSeconds = 60f;                                   // domyślny czas w sekundach
        internal const float TickSec = 2f;                                       // jak często naliczać stratę zdrowia
        internal const float FloorHp = 5f;                                       // zdrowie: szał nie schodzi poniżej tego
        internal const float MinLoad = 1f, MaxLoad = 2f;                         // Y/s przeciążenia przy Szale
        /// <summary>
        /// The health percent is capped at 20, well below the damage cap of 100. Duration is kept
        /// between 5 and 600 seconds, so it is never zero.
        /// </summary>
        internal const float MaxPct = 100f, MaxHpPct = 20f, MinSec = 5f, MaxSec = 600f; // zakresy sanityzacji
        const string PrefixP = "LPMSzal";          // prefiks kluczy
        internal const string MinDmgKey = PrefixP + "ObrazeniaMinProcentV1", MaxDmgKey = PrefixP + "ObrazeniaMaksProcentV1";
        internal const string MinHpKey = PrefixP + "ZdrowieMinProcentNa2sV1", MaxHpKey = PrefixP + "ZdrowieMaksProcentNa2sV1";
        internal const string SecondsKey = PrefixP + "CzasSekundyV1";
        internal const string LoadId = "uruz:szal", SEName = "MagiaUruzSzal"; // id obciążenia, SE
        internal const float MinSat = 1f / 3f; // poniżej tego nasycenia moc zero

        /// <summary>
        /// Non-finite values fall back to the default instead of being clamped, because NaN would
        /// pass straight through Math.Max and Math.Min.
        /// </summary>
        internal static float Clean(float v, float def, float lo, float hi) =>
            float.IsNaN(v) || float.IsInfinity(v) ? def : Math.Max(lo, Math.Min(hi, v)); // liczby skończone w przedziale

        // Moc z nasycenia: zero przy MinSat, pełna przy 1 (NaN daje 0).
        internal static float Frac(float sat) {
            // The comparison uses <= so saturation exactly at MinSat gives zero power, and NaN
            // gives zero as well.
            if (float.IsNaN(sat) || sat <= MinSat) return 0f;
            // 0.6666666 is the span from MinSat up to 1, so saturation 2/3 gives (2/3 − 1/3)/(2/3)
            // = 0.5. Values above 1 are clamped to full power.
            float a = (sat - MinSat) / 0.6666666f;
            return a > 1f ? 1f : a;
        }
        /// <summary>
        /// f is clamped to [0,1] and NaN counts as 0, so the result always stays between a and b.
        /// </summary>
        internal static float Lerp(float a, float b, float f) =>
            a + (b - a) * (float.IsNaN(f) ? 0f : Math.Max(0f, Math.Min(1f, f))); // +(b−a)·f, f w [0,1]

        // Premia obrażeń jako ułamek: lerp(minPct, maxPct, f)/100.
        internal static float DmgAdd(float f, float minPct, float maxPct) =>
            Lerp(Clean(minPct, DefMinDmgPct, 0f, MaxPct), Clean(maxPct, DefMaxDmgPct, 0f, MaxPct), f) / MaxPct;

        // Ułamek zdrowia maks zabrany co tick: lerp(minPct, maxPct, f)/100.
        internal static float HpFrac(float f, float minPct, float maxPct) =>
            Lerp(Clean(minPct, DefMinHpPct, 0f, MaxHpPct), Clean(maxPct, DefMaxHpPct, 0f, MaxHpPct), f) / MaxPct;

        // Ile zdrowia zabrać w jednym ticku: maks·frac, ale nigdy poniżej 5 HP. 0 gdy nie wolno.
        internal static float Drain(float hp, float maxHp, float frac) {
            // Returns 0 for NaN input, for health at or below FloorHp, for non-positive max health
            // and for a non-positive fraction, so a tick never drains anything in those cases.
            if (float.IsNaN(hp) || float.IsNaN(maxHp) || float.IsNaN(frac) || hp <= FloorHp || maxHp <= 0f || frac <= 0f) return 0f;
            // The second term caps the drain at the distance to FloorHp. Example: hp 7, max 200,
            // frac 0.02 gives min(4, 2) = 2, which leaves exactly 5 HP.
            return Math.Min(maxHp * frac, hp - FloorHp); // nigdy sam nie zabija
        }
        internal static float Load(float f) => Lerp(MinLoad, MaxLoad, f); // Y/s: 1..2

        // Sekundy z konfigu sanityzowane, nie zero.
        internal static float Seconds(float cfg) => Clean(cfg, DefSeconds, MinSec, MaxSec);

        // Szał działa, gdy gracz nie używa łuku/kuszy i nie jest to magia.
        internal static bool Counts(bool bowOrCrossbow, bool magic) => !bowOrCrossbow && !magic;

        /// <summary>
        /// Formats with invariant culture and then swaps the decimal point for a comma, which gives
        /// the same text on every locale. Example: 0.005 becomes "0,5".
        /// </summary>
        internal static string Pct(float frac) =>
            (float.IsNaN(frac) ? 0f : frac * MaxPct).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture).Replace('.', ',');

        // Stare klucze konfigu wytrzymałości.
        internal static readonly string[] OldKeys = { "LPMPremiaMaksWytrzymalosciV3", "LPMRegeneracjaWytrzymalosciProcentV3", "LPMCzasEfektuWytrzymalosciSekundyV2" };

        // Twarda kontrola liczb; detail: ile sprawdzeń.
        internal static bool SelfTest(out string detail) {
            string bad = null; int n = 0;
            // Every check is counted, but only the first failing label is kept in bad.
            void T(bool ok, string what) { n++; if (!ok && bad == null) bad = what; }
            Func<float, float, bool> near = (a, b) => Math.Abs(a - b) < 1e-4f;

            T(Frac(MinSat) == 0f && Frac(1f) == 1f && near(Frac(2f / 3f), 0.5f) && Frac(0.1f) == 0f && Frac(float.NaN) == 0f && Frac(5f) == 1f,
                "siła z nasycenia (koszt = minimum, 3× koszt = pełna)");
            T(near(DmgAdd(0f, 5f, 20f), 0.05f) && near(DmgAdd(1f, 5f, 20f), 0.20f) && near(DmgAdd(0.5f, 5f, 20f), 0.125f) && near(DmgAdd(1f, float.NaN, float.NaN), 0.20f),
                "obrażenia +5%…+20%");
            T(near(HpFrac(0f, 0.5f, 2f), 0.005f) && near(HpFrac(1f, 0.5f, 2f), 0.02f),
                "zdrowie 0,5%…2% maks. co 2 s");
            T(near(Drain(100f, 200f, 0.02f), 4f) && near(Drain(7f, 200f, 0.02f), 2f) && Drain(5f, 200f, 0.02f) == 0f && Drain(3f, 200f, 0.02f) == 0f && Drain(float.NaN, 200f, 0.02f) == 0f,
                "nigdy poniżej 5 HP");
            // With max 300 and frac 0.02 a tick takes at most 6 HP. Starting from 50, the drain
            // reaches the 5 HP floor, after which every further tick returns 0.
            float hp = 50f; // tyle tyknięć nie schodzi poniżej 5 HP
            for (int i = 0; i < 1000; i++) hp -= Drain(hp, 300f, 0.02f);
            T(near(hp, FloorHp), "długi Szał kończy na 5 HP, nie zabija");
            T(near(Load(0f), MinLoad) && near(Load(1f), MaxLoad) && Seconds(float.NaN) == DefSeconds && Seconds(1f) == MinSec,
                "obciążenie 1–2 Y/s, 60 s");
            T(Counts(false, false) && !Counts(true, false) && !Counts(false, true), "bez łuków, kusz i magii");
            T(OldKeys.Length == 3 && OldKeys[0] == "LPMPremiaMaksWytrzymalosciV3" && OldKeys[1] == "LPMRegeneracjaWytrzymalosciProcentV3", "stare klucze wytrzymałości");
            T(Pct(0.005f) == "0,5" && Pct(0.20f) == "20", "procenty w napisach");
            // When every check passes, detail reports the count n. On a failure it holds the first
            // failing label.
            detail = bad ?? n + " sprawdzeń (+5–20% obrażeń, 0,5–2% zdrowia co 2 s, próg 5 HP, 60 s, 1–2 Y/s)";
            return bad == null;
        }
    }

}
