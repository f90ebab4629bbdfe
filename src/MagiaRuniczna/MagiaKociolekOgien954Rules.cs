using System;

namespace MagiaRuniczna
{
    /// <summary>#954 — ogień kociołka: palenisko spala paliwo (1 dzbanek = 1 sztuka w palenisku).
    /// Logika czysta, podstawa komponentu MagiaKociolekOgien.</summary>
    internal static class MagiaKociolekOgien954Rules
    {
        internal const string ZFuel = "mr954_fuel"; // liczba dzbanków
        internal const string ZT = "mr954_fuelT";   // czas ostatniego zużycia
        internal const string Rpc = "MR954_Paliwo";
        internal const float MaxFuelDefault = 10f;
        internal const float SecPerFuelDefault = 5000f;
        internal const float HeatRadius = 3f;
        internal const float BurnRadius = 0.45f;

        /// <summary>Paliwo po spaleniu <paramref name="elapsedSec"/> sekund (1 dzbanek / <paramref name="secPerFuel"/>):
        /// ile zostaje w palenisku, nigdy poniżej zera.</summary>
        internal static float Burn(float fuel, double elapsedSec, float secPerFuel)
        {
            // With no fuel, no elapsed time, or a non-positive rate, nothing burns. Negative fuel
            // is clamped to 0.
            if (fuel <= 0f || secPerFuel <= 0f || elapsedSec <= 0d) return Math.Max(0f, fuel);
            // For example, 7200 s at 5000 s per jug uses 1.44 jugs, so 10 jugs drop to 8.56.
            return Math.Max(0f, fuel - (float)(elapsedSec / secPerFuel));
        }

        /// <summary>Co najmniej jedna pozycja dzbanka wolna (paliwo ≤ max−1).</summary>
        internal static bool CanAdd(float fuel, float max) => fuel <= max - 1f + 1e-4f;

        /// <summary>Nowe paliwo po dodaniu jednego dzbanka.</summary>
        internal static float Add(float fuel, float max) => Math.Min(max, Math.Max(0f, fuel) + 1f);
    }
}
