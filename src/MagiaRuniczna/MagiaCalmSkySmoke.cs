using System;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace MagiaRuniczna
{
    // Sprawdzenie modelu: środek, krawędź, słup i wygaśnięcie.
    internal static class MagiaCalmSkySmoke
    {
        /// <summary>
        /// True only if every group passes. The refused literal must match MagiaCalmSky.RefusedText
        /// character for character.
        /// </summary>
        internal static bool Rules(string text, string refused)
        {
            // Waga: środek 1, do 0,75 promienia 1, od 1,15 zero, słup od -4 do +30 m
            Vector3 c = new Vector3(100f, 30f, -50f);
            // With r = 20: 15 m is 0.75 r and 23 m is 1.15 r. (10,0,10) is 14.1 m, so full.
            // (0,0,21) gives (23 − 21) / 6 ≈ 0.33.
            bool weightOk =
                MagiaCalmSky.Weight(c, c, 20f) == 1f &&
                MagiaCalmSky.Weight(c, c + new Vector3(15f, 0f, 0f), 20f) == 1f &&   // 0,75
                Mathf.Abs(MagiaCalmSky.Weight(c, c + new Vector3(19f, 0f, 0f), 20f) - 0.5f) < 1e-3f &&
                MagiaCalmSky.Weight(c, c + new Vector3(23f, 0f, 0f), 20f) == 0f &&   // 1,15
                MagiaCalmSky.Weight(c, c + new Vector3(40f, 0f, 0f), 20f) == 0f &&
                MagiaCalmSky.Weight(c, c + new Vector3(0f, 31f, 0f), 20f) == 0f &&   // powyżej
                MagiaCalmSky.Weight(c, c + new Vector3(0f, 29f, 0f), 20f) == 1f &&   // 29 m w górę
                MagiaCalmSky.Weight(c, c + new Vector3(0f, -5f, 0f), 20f) == 0f &&
                MagiaCalmSky.Weight(c, c + new Vector3(0f, -3f, 0f), 20f) == 1f &&
                MagiaCalmSky.Inside(c, c + new Vector3(20f, 0f, 0f), 20f) &&          // brzeg koła w środku
                !MagiaCalmSky.Inside(c, c + new Vector3(20.5f, 0f, 0f), 20f) &&
                !MagiaCalmSky.Inside(c, c + new Vector3(0f, 31f, 0f), 20f) &&
                MagiaCalmSky.Weight(c, c + new Vector3(10f, 0f, 10f), 20f) == 1f &&
                MagiaCalmSky.Weight(c, c + new Vector3(0f, 0f, 21f), 20f) > 0f &&
                MagiaCalmSky.Weight(c, c + new Vector3(0f, 0f, 21f), 20f) < 0.5f;

        bool fogOk =
            MagiaCalmSky.Mul(0f, 15f) == 1f &&                      // daleko: bez zmian
            Mathf.Abs(MagiaCalmSky.Mul(1f, 15f) - 0.15f) < 1e-4f &&  // środek: 15 procent
            Mathf.Abs(MagiaCalmSky.Mul(1f, 25f) - 0.25f) < 1e-4f &&  // fale: 25 procent
            Mathf.Abs(MagiaCalmSky.Mul(0.5f, 25f) - 0.625f) < 1e-4f &&
            MagiaCalmSky.Mul(2f, 25f) == MagiaCalmSky.Mul(1f, 25f) && // waga ograniczona do 1
            MagiaCalmSky.Mul(1f, 100f) == 1f &&                     // 100 procent: bez zmian
            MagiaCalmSky.Mul(1f, 0f) == 0f;                         // 0 procent: brak mgły

            // Matching is case-insensitive by substring, so prefixed names like "Twilight_Snow"
            // count as snow.
            bool envOk =
                MagiaCalmSky.IsSnowEnv("Snow") &&
                MagiaCalmSky.IsSnowEnv("SnowStorm") &&
                MagiaCalmSky.IsSnowEnv("Twilight_SnowStorm") &&
                MagiaCalmSky.IsSnowEnv("Twilight_Snow") &&
                !MagiaCalmSky.IsSnowEnv("Rain") &&
                !MagiaCalmSky.IsSnowEnv("ThunderStorm") &&
                !MagiaCalmSky.IsSnowEnv("") &&
                !MagiaCalmSky.IsSnowEnv(null) &&
                // Mokry: deszcz w strefie blokowany; poza strefą, sucho i w wodzie nie
                MagiaCalmSky.BlockWet(true, true, false) &&
                !MagiaCalmSky.BlockWet(true, false, false) &&
                !MagiaCalmSky.BlockWet(false, true, false) &&
                !MagiaCalmSky.BlockWet(true, true, true) &&
                // Mróz: śnieg w strefie blokowany; poza strefą, ciepła env i brak env bez zmian
                MagiaCalmSky.BlockFreezing(true, "Snow") &&
                !MagiaCalmSky.BlockFreezing(false, "Snow") &&
                !MagiaCalmSky.BlockFreezing(true, "Clear") &&
                !MagiaCalmSky.BlockFreezing(true, null);

            // The end is network seconds × 1000 plus the duration, with the duration raised to at
            // least 1 s.
            bool lifeOk =
                MagiaCalmSky.EndMs(100.0, 180f) == 280000L &&
                MagiaCalmSky.Running(280000L, 279999L) &&
                !MagiaCalmSky.Running(280000L, 280000L) &&          // dokładnie w chwili końca: koniec
                !MagiaCalmSky.Running(0L, 5L) &&                    // 0 u gościa: brak
                MagiaCalmSky.EndMs(0.0, 0f) == 1000L;                // 0 sekund: co najmniej 1 s

            bool rejectOk =
                MagiaCalmSky.CastRefused(true, "") &&               // wnętrze: odmowa, bez efektu
                MagiaCalmSky.CastRefused(false, "Clear") &&         // jaskinia to forced env: odmowa
                MagiaCalmSky.CastRefused(true, "Clear") &&          // oba: odmowa
                !MagiaCalmSky.CastRefused(false, "") &&             // zewnątrz bez modów: rzuca
                !MagiaCalmSky.CastRefused(false, null) &&
                MagiaCalmSky.EffectOn(1, false, "") &&
                !MagiaCalmSky.EffectOn(0, false, "") &&
                !MagiaCalmSky.EffectOn(2, true, "") &&
                !MagiaCalmSky.EffectOn(1, false, "Jaskinia") &&
                refused == "Spokojne Niebo: pogodę tu zmienia jaskinia albo inny mod";

            // Opis: nazwa, koszt, czas, promień i odnowienie
            bool descOk = text != null &&
                          text.Contains("Spokojne Niebo") &&
                          (text.Contains("200 eitru") || text.Contains("Koszt 200 Y")) &&
                          text.Contains("180 sekund") && text.Contains("20 m") &&
                          text.Contains("5 minut") &&
                          text.Contains("Wiatr zostaje") && text.Contains("Wunjo") &&
                          text.Contains("Dagaz") &&
                          text.Contains("gościa na serwerze dedykowanym");
            // The description text must keep every listed fragment, or this check fails.
            return weightOk && fogOk && envOk && lifeOk && rejectOk && descOk;
        }
    }
}
