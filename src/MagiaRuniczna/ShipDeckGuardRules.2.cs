/*
 * Pure thresholds and formulas for the deck guard and the save calm, kept free of game objects so
 * SelfTest can check them directly. Times are in seconds and distances in metres. The window tests
 * reject NaN and negative elapsed times.
 */
using System;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna
{
    // Zapis gry w tle: zapisy zdarzają się co kilka minut w trakcie gry.
    // Skok statku o ponad 1 metr albo przycięcie klatki zrzuca gracza
    // z pokładu do wody; lot statku trzyma wtedy wysokość przez 3 s.

    internal static class ShipDeckGuardRules
    {
        internal const float JumpMeters = 1f;
        internal const float HitchSeconds = 0.5f;
        internal const float Window = 1f;
        internal const float DeckRecent = 1.5f;
        internal const float FlightNoFall = 5f;
        internal const float CalmSeconds = 3f;
        internal const float CalmHAccel = 1.5f;
        internal const float CalmVGain = 2f;
        internal const float CalmVMax = 2f;

        internal static bool Jump(float deviation, float unscaledDt)
        {
            // && binds tighter than ||, so a jump is either a deviation over 1 m or an unscaled
            // frame over 0.5 s; NaN in either part counts as no.
            return !float.IsNaN(deviation) && deviation > JumpMeters
                || !float.IsNaN(unscaledDt) && unscaledDt > HitchSeconds;
        }

        internal static bool ShouldRestore(bool lostDeck, bool dead, bool attached,
            float sinceJump, float sinceDeck)
        {
            // A sinceJump computed from the -100 default is far above Window and fails, as does
            // any NaN time.
            return lostDeck && !dead && !attached
                && sinceJump >= 0f && sinceJump <= Window
                && sinceDeck >= 0f && sinceDeck <= DeckRecent;
        }

        internal static bool NoFall(bool leftFlyingShip, float sinceDeck)
        {
            return leftFlyingShip && sinceDeck >= 0f && sinceDeck <= FlightNoFall;
        }

        internal static bool CalmActive(float sinceMark)
        {
            return sinceMark >= 0f && sinceMark <= CalmSeconds;
        }

        /// <summary>
        /// Replaces the vertical acceleration with g plus a term opposite to vy, limited to ±2, and
        /// shortens the horizontal part to at most 1.5 without changing its direction.
        /// </summary>
        internal static void Calm(ref float ax, ref float ay, ref float az, float vy, float g)
        {
            // Example: vy 3 gives gain -6, clamped to -2, so ay = 9.81 - 2 = 7.81. Horizontal (6,
            // 8) has length 10 and is scaled by 0.15 to (0.9, 1.2).
            float gain = -CalmVGain * (float.IsNaN(vy) ? 0f : vy);
            ay = g + Math.Max(-CalmVMax, Math.Min(CalmVMax, gain));
            float h = (float)Math.Sqrt(ax * ax + az * az);
            if (h > CalmHAccel && h > 1e-5f)
            {
                float r = CalmHAccel / h;
                ax = ax * r; az = az * r;
            }
        }

        internal static bool SelfTest(out string detail)
        {
            string bad = null;
            int n = 0;
            // T counts each check and keeps only the first failing message in bad, so detail names
            // the earliest failed group.
            Action<bool, string> T = (ok, w) => { n++; if (!ok && bad == null) bad = w; };
            T(Jump(1.5f, 0.02f) && Jump(0.1f, 0.8f) && !Jump(0.5f, 0.02f) && !Jump(float.NaN, float.NaN),
                "skok statku: > 1 m albo przycięcie > 0,5 s");
            T(ShouldRestore(true, false, false, 0.4f, 0.6f)
                && !ShouldRestore(true, false, false, 1.2f, 0.6f)
                && !ShouldRestore(true, false, false, 0.4f, 2.0f)
                && !ShouldRestore(false, false, false, 0.4f, 0.6f)
                && !ShouldRestore(true, true, false, 0.4f, 0.6f)
                && !ShouldRestore(true, false, true, 0.4f, 0.6f),
                "powrót na pokład tylko po skoku statku (1 s) i z pokładu (1,5 s)");
            T(NoFall(true, 4.9f) && !NoFall(true, 5.1f) && !NoFall(false, 1f),
                "lot: 5 s bez obrażeń od upadku");
            float ax = 6f, ay = 30f, az = 8f;
            Calm(ref ax, ref ay, ref az, 3f, 9.81f);
            T(Math.Abs(Math.Sqrt(ax * ax + az * az) - CalmHAccel) < 1e-3
                && Math.Abs(ay - 7.81f) < 1e-3 && CalmActive(2.9f) && !CalmActive(3.1f),
                "zapis: wysokość trzymana, przyspieszenie ograniczone przez 3 s");
            detail = bad ?? n + " sprawdzeń (skok > 1 m / przycięcie > 0,5 s, okno 1 s, "
                + "lot 5 s bez upadku, zapis 3 s: ±2 m/s² pion, 1,5 m/s² poziom)";
            return bad == null;
        }
    }
}
