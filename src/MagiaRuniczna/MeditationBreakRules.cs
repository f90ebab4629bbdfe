namespace MagiaRuniczna
{
    /// <summary>
    /// v0.3.140: klasyczne zakończenie medytacji (skok, atak, użycie) + przerwa C→C.
    /// v0.3.157: ruch klawiszami (WASD) też przerywa; H w trakcie = awaryjne zakończenie bez timeouta.
    /// </summary>
    internal static class MeditationBreakRules
    {
        /// <summary>Gracz zsunął się z krzesła (metry poziomo od pozycji startu).</summary>
        internal const float DriftMeters = 0.6f;

        /// <summary>True = zakończenie siadania, którego gracz chciał.</summary>
        internal static bool EndsWant(bool wantSit, bool jump, bool attack, bool useOrCrouch,
            bool movedFromSit, bool moveInput, bool uiBlocksCombat = false)
        {
            // Open UI suppresses attack and use/crouch only; jump and movement still end the
            // meditation.
            if (uiBlocksCombat)
            {
                attack = false;
                useOrCrouch = false;
            }
            // Nothing ends a meditation the player did not ask for, so all breaks require wantSit.
            return wantSit && (jump || attack || useOrCrouch || movedFromSit || moveInput);
        }

        /// <summary>C ON z H, gdy nie siedzi — dołącz teraz (v0.3.146).</summary>
        internal static bool StartsFromH(bool hDown, bool wantOrSitting)
        {
            return hDown && !wantOrSitting;
        }

        /// <summary>H przy C ON i siedzeniu — awaryjne zakończenie (bez timeouta).</summary>
        internal static bool StopsFromH(bool hDown, bool wantOrSitting)
        {
            return hDown && wantOrSitting;
        }

        /// <summary>Auto powrót po „atak C→C” — wyłączony w v0.3.179 (trzymaj C).</summary>
        internal static bool AutoResit(bool wantSitAfterBreak, bool graceExpired, bool stillWantFlag)
        {
            // Always false; the self-test checks that no input combination re-seats the player.
            return false;
        }

        /// <summary>Zmiana pozycji od siedzenia o więcej niż próg (metry 2D). thresh&lt;0.01 → DriftMeters.</summary>
        internal static bool MovedAway(float dx, float dz, float thresh = DriftMeters)
        {
            // Thresholds under 0.01 m fall back to DriftMeters, so 0 or negative cannot make every
            // tiny step count as movement.
            float th = thresh < 0.01f ? DriftMeters : thresh;
            // Squared lengths avoid a square root; e.g. (0.3, 0.3) gives 0.18, under 0.36, so it
            // is not moved away.
            return (dx * dx + dz * dz) > th * th;
        }

        internal static string Reason(bool jump, bool attack, bool use, bool moved, bool moveInput)
        {
            // Order sets priority when several breaks fire at once; key movement is named before
            // drift.
            if (jump)
                return "skok";
            if (attack)
                return "atak";
            if (use)
                return "użycie / kucnięcie";
            if (moveInput)
                return "ruch klawiszami";
            if (moved)
                return "postać się przesunęła (zsunęła)";
            return "akcja";
        }

        internal static bool SelfTest(out string detail)
        {
            detail = "";
            if (!EndsWant(true, true, false, false, false, false, false)) { detail = "jump"; return false; }
            if (!EndsWant(true, false, true, false, false, false, false)) { detail = "attack"; return false; }
            if (!EndsWant(true, false, false, true, false, false, false)) { detail = "use"; return false; }
            if (!EndsWant(true, false, false, false, true, false, false)) { detail = "moved"; return false; }
            if (!EndsWant(true, false, false, false, false, true, false)) { detail = "wasd"; return false; }
            // With UI blocking, attack and use alone must not end it, while jump must (next line).
            if (EndsWant(true, false, true, true, false, false, true)) { detail = "uiBlocks"; return false; }
            if (!EndsWant(true, true, true, true, false, false, true)) { detail = "uiJump"; return false; }
            if (EndsWant(false, true, true, true, true, true, false)) { detail = "noWant"; return false; }

            if (!StartsFromH(true, false) || StartsFromH(true, true) || StartsFromH(false, false))
            { detail = "startH"; return false; }

            if (!StopsFromH(true, true) || StopsFromH(true, false))
            { detail = "stopH"; return false; }

            if (AutoResit(true, true, true) || AutoResit(false, false, false))
            { detail = "autoResit"; return false; }

            // 0.61 m straight exceeds 0.6; the diagonal 0.3/0.3 is about 0.42 m and must not.
            if (!MovedAway(0.61f, 0f) || MovedAway(0.3f, 0.3f))
            { detail = "movedAway"; return false; }

            return true;
        }
    }
}
