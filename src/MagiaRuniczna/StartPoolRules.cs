using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System.Reflection.Emit;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Jotunn;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;

namespace MagiaRuniczna
{
    // Pula startowa cast'a wczytywana z flow'a. Wartość wyliczona czystą funkcją — bez Unity.
    internal static class StartPoolRules
    {
        // Okno startowe w sekundach.
        internal const float Seconds = 1f;

        internal const string CastKey = "StartPuliZZebranegoV1";

        // Start puli przy wejściu na stronę. Przy wyłączonej opcji: start bez zmian.
        internal static float Start(float start, bool on, float freePerSec)
        {
            // With the option off, start is returned as is, even NaN or a negative value.
            if (!on) return start;
            // Bad flow (NaN, infinite, negative) counts as zero, so the pool starts at 0.
            float freePool = float.IsNaN(freePerSec) || float.IsInfinity(freePerSec)
                || freePerSec < 0f ? 0f : freePerSec * Seconds;
            // Result is min(start, free flow × 1 s): start 12 with 7/s gives 7, and with 30/s
            // gives 12.
            return start < freePool ? start : freePool;
        }

        // Rzut opłacony z przepływu startuje z zebranej energii.
        // Bez klucza albo bez opłaty wraca do starej reguły.
        internal static float FromCast(float start, bool castKeyOn, bool paidFromFlow,
            float collected, bool flowKeyOn, float freePerSec)
        {
            // Without the cast key or a paid cast, this falls back to the flow rule under its own
            // key.
            if (!castKeyOn || !paidFromFlow) return Start(start, flowKeyOn, freePerSec);
            // A paid cast starts with the energy it collected, uncapped by start; 250 collected
            // against start 100 gives 250.
            if (float.IsNaN(collected) || float.IsInfinity(collected) || collected < 0f) return 0f;
            return collected;
        }

        internal static bool SelfTest(out string detail)
        {
            bool ok = true;
            // Opcja wyłączona: zawsze start.
            ok &= Start(100f, false, 1f) == 100f && Start(100f, false, 0f) == 100f
               && float.IsNaN(Start(float.NaN, false, 1f));
            // Opcja włączona: min(start, wolna.start × 1 s). Wolniejszy/droższy cast =
            // mniejszy start, szybszy cast nie rośnie.
            ok &= Start(100f, true, 1f) == 1f && Start(100f, true, 2.5f) == 2.5f
               && Start(100f, true, 500f) == 100f && Start(12f, true, 7f) == 7f
               && Start(12f, true, 30f) == 12f;
            // Brak flow = 0; śmieci też 0.
            ok &= Start(100f, true, 0f) == 0f && Start(100f, true, -3f) == 0f
               && Start(100f, true, float.NaN) == 0f
               && Start(100f, true, float.PositiveInfinity) == 0f;
            // A start at or below zero is returned unchanged, because min keeps the smaller value.
            ok &= Start(0f, true, 5f) == 0f && Start(-1f, true, 5f) == -1f;
            // 0.40.465: czysty rzut daje zebraną energię, nie wolny flow × 1 s.
            ok &= FromCast(100f, true, true, 1.5f, true, 0.5f) == 1.5f
               && FromCast(100f, true, true, 250f, true, 1f) == 250f
               && FromCast(100f, true, true, 0f, true, 5f) == 0f;
            // Śmieci w zebranej energii = 0; bez klucza lub opłaty wraca do `Start`.
            ok &= FromCast(100f, true, true, float.NaN, true, 5f) == 0f
               && FromCast(100f, true, true, -2f, true, 5f) == 0f
               && FromCast(100f, true, true, float.PositiveInfinity, true, 5f) == 0f;
            // Either flag missing uses Start: 7 collected with 2/s flow gives 2, and with the flow
            // key also off gives 100.
            ok &= FromCast(100f, false, true, 7f, true, 2f) == 2f
               && FromCast(100f, true, false, 7f, true, 2f) == 2f
               && FromCast(100f, false, false, 7f, false, 2f) == 100f;
            detail = ok
                ? "start = min(start, wolny przepływ × 1 s), wyłączone = wejście; 0.40.465: pula = zebrana energia rzutu"
                : "BŁĄD reguł startu puli";
            return ok;
        }
    }
}
