/*
 * Constants and side-effect-free rule functions for two Raidho abilities: a water plate that lets
 * the holder stand on deep water or be pulled onto it, and a double-jump lift paid in eitr or Y.
 * OverWater decides whether the liquid is deep enough, and PlateState turns feet and water heights
 * plus gating flags into Off, On or Snap. HopStep is a per-frame state machine on a caller-owned
 * Hop value, which must be passed by ref every frame in time order. CanLift checks the hand, the
 * airborne-or-swimming state and the cooldown, and RiseVy, Rising and FallVy shape vertical speed.
 * HopLine and CostText build HUD text, and SelfTest replays fixed cases through all of them.
 */
using System;
using System.Globalization;

namespace MagiaRuniczna
{
    // Fala 1 Y—deep flow jako Raidho zużywalne (Fehu jak dawniej eitr) — czyste funkcje reguły.
    // Tu wyłącznie liczby i bramki.
    internal static class RaidhoWaveRules
    {
        internal const float WalkLoadY = 1.0f; // Y/s
        /// <summary>
        /// Minimum liquid depth above the ground, used by OverWater; the comparison is strict, so a
        /// depth of exactly 0.4 does not count.
        /// </summary>
        internal const float MinDepth = 0.4f;

        // Płyta: On ⇔ stopy >= powierzchnia - 0,3; Snap ⇔ stopy >= powierzchnia - 1,2.
        internal const float SnapBelow = 1.2f;
        internal const float OnBelow = 0.3f;

        internal const float PlateSize = 1.6f;
        /// <summary>
        /// Lift parameters: target height and duration, Y cost, the cooldown shown after landing,
        /// the downward speed cap, and the rise speed cap and proportional gain used by RiseVy.
        /// </summary>
        internal const float LiftHeight = 4f;
        internal const float LiftSeconds = 6f;
        internal const float LiftCostY = 10f;
        internal const float LiftCooldown = 8f;
        internal const float FallSpeed = 2.5f;
        internal const float RiseSpeedMax = 5f;
        internal const float RiseGain = 3f;
        internal const string HopHudKey = "Raidho.podwojny_skok";
        internal const float ArmGrace = 1.0f; // s — czas na oderwanie się od ziemi po skoku

        /// <summary>
        /// Picks one of three HUD lines: in the air while lifting, a countdown while cooldown
        /// remains, otherwise ready with its cost. Remaining time is rounded up, so left = 7.2
        /// shows 8 s; values of 0.05 or less, NaN or infinity count as ready.
        /// </summary>
        internal static string HopLine(bool lifting, float left, bool flow)
        {
            if (lifting) return "Podwójny skok: w powietrzu · odnowienie " + LiftCooldown.ToString("0") + " s po lądowaniu";
            if (Finite(left) && left > 0.05f)
                return "Podwójny skok: odnowienie " + ((int)Math.Ceiling(left)).ToString() + " s";
            return "Podwójny skok: gotowy · " + CostText(flow);
        }

        /// <summary>
        /// Joins both payment forms, e.g. "10 eitru albo 10 Y (obciążenie 1,67 Y/s przez 6 s)".
        /// </summary>
        internal static string CostBoth()
        {
            return LiftCostY.ToString("0") + " eitru albo " + CostText(true);
        }

        internal static string CostText(bool flow)
        {
            if (!flow) return LiftCostY.ToString("0") + " eitru";
            // The load is LiftCostY / LiftSeconds = 10 / 6 ≈ 1.667, which "0.##" with Polish
            // culture prints as "1,67"; the whole-number parts use the current culture.
            return LiftCostY.ToString("0") + " Y (obciążenie " + LiftLoadY.ToString("0.##", CultureInfo.GetCultureInfo("pl-PL")) + " Y/s przez " + LiftSeconds.ToString("0") + " s)";
        }

        /// <summary>
        /// NaN and both infinities are rejected; every rule below passes its float inputs through
        /// this, so bad values fall to the Off or false branch.
        /// </summary>
        internal static bool Finite(float v) { return !float.IsNaN(v) && !float.IsInfinity(v); }

        // Nad wodą: poziom cieczy wyżej od gruntu o więcej niż MinDepth.
        internal static bool OverWater(float liquid, float ground)
        {
            // liquid > -1000 rejects very low readings such as -10000, which SelfTest treats as no
            // water. Example: liquid 10 over ground 9 gives depth 1 > 0.4, true; over ground 9.7
            // the depth is 0.3, false.
            return Finite(liquid) && Finite(ground) &&
                   liquid > -1000f && liquid - ground > MinDepth;
        }

        internal static Plate PlateState(bool inHand, bool over, float feetY, float water,
                                         bool crouch, bool swimming, bool blocked, bool paid)
        {
            // Any disqualifying flag or a non-finite height turns the plate off before the heights
            // are compared.
            if (!inHand || !over || crouch || swimming || blocked || !paid ||
                !Finite(feetY) || !Finite(water))
                return Plate.Off;
            // With water at 10: feet from 9.7 upward give On; feet from 8.8 up to below 9.7, e.g.
            // 9.2, give Snap; feet at 8 give Off. On is tested first, so the bands do not overlap.
            if (feetY >= water - OnBelow) return Plate.On;       // on the surface
            if (feetY >= water - SnapBelow) return Plate.Snap;   // wading, snaps onto it
            return Plate.Off;
        }

        internal static bool CanLift(bool inHand, bool jumpDown, bool grounded, bool swimming,
                                     bool blocked, float now, float readyAt)
        {
            // On solid ground the ordinary jump is left alone; only airborne or swimming presses
            // qualify. A NaN clock fails, and readyAt is inclusive: now 5 with readyAt 5 passes,
            // now 4 does not.
            return inHand && jumpDown && (!grounded || swimming) && !blocked &&
                   Finite(now) && now >= readyAt;
        }

        // Double jump: first Space on land plays the normal vanilla jump and arms the
        // rune; Space pressed AFTER takeoff (grounded=false, no time window) starts the lift.
        // Water / swim: armed clears and Space counts directly.
        internal static bool HopStep(ref Hop h, bool jumpDown, bool grounded, bool swimming, float now)
        {
            // Swimming clears any pending arm so the next land or air state starts fresh, and
            // every press fires directly.
            if (swimming)
            {
                h.Armed = false;
                h.Left = false;
                return jumpDown;
            }
            if (grounded)
            {
                // On the ground an arm is dropped once the player has already been airborne since
                // arming (a landing), or when more than ArmGrace has passed without takeoff. This
                // runs before re-arming, so a press on the landing frame arms anew. Example: armed
                // at 0, still grounded at 1.5, and 1.5 − 0 > 1.0, so it disarms.
                if (h.Armed && (h.Left || now - h.ArmedAt > ArmGrace)) { h.Armed = false; h.Left = false; }
                if (jumpDown)
                {
                    h.Armed = true;
                    h.Left = false;
                    h.ArmedAt = now;
                }
                // Ground frames never fire; a press here only arms, leaving the normal jump to
                // happen.
                return false;
            }
            // Airborne without an arm, such as after walking off a ledge or after a lift already
            // fired, never lifts.
            if (!h.Armed) return false;
            // Marks takeoff on the first unarmed-check airborne frame, so the next grounded frame
            // counts as a landing and disarms.
            h.Left = true;
            if (!jumpDown) return false;
            // Firing consumes the arm, so a third press in the same air time returns false.
            h.Armed = false;
            h.Left = false;
            return true;
        }

        internal static float RiseVy(float y, float targetY)
        {
            // Proportional speed toward targetY, clamped between −FallSpeed and RiseSpeedMax.
            // Example: y 0 with target 4 gives 12, clamped to 5; y 3.9 gives 0.3; y 10 gives −18,
            // clamped to −2.5.
            if (!Finite(y) || !Finite(targetY)) return 0f;
            return Math.Max(-FallSpeed, Math.Min(RiseSpeedMax, (targetY - y) * RiseGain));
        }

        /// <summary>
        /// Half-open window [0, LiftSeconds): t 0 and 5.9 are rising; t 6 and any negative t are
        /// not.
        /// </summary>
        internal static bool Rising(float t) { return t >= 0f && t < LiftSeconds; }

        internal static float FallVy(float vy)
        {
            // soft descent: at most FallSpeed downward
            if (!Finite(vy)) return -FallSpeed;
            // Only clamps falling speed; upward values pass unchanged, e.g. −9 becomes −2.5 while
            // −1 stays −1.
            return Math.Max(vy, -FallSpeed);
        }

        /// <summary>
        /// Y drained per second while lifting, so that LiftLoadY × LiftSeconds equals LiftCostY.
        /// </summary>
        internal static float LiftLoadY { get { return LiftCostY / LiftSeconds; } }

        /// <summary>
        /// Returns false with a short Polish label for the first failing group, or true with a
        /// summary line; LiftCostY (10) also serves as a sample water and feet height in the cases.
        /// </summary>
        internal static bool SelfTest(out string detail)
        {
            detail = "";
            if (!OverWater(LiftCostY, LiftCostY - 1f) ||    // over the lake
                OverWater(LiftCostY, 9.7f) ||               // too shallow
                OverWater(-10000f, 0f) || OverWater(float.NaN, 0f))
            { detail = "woda"; return false; }

            if (PlateState(true, true, LiftCostY, LiftCostY, false, false, false, true) != Plate.On ||
                PlateState(true, true, LiftCostY - 0.8f, LiftCostY, false, false, false, true) != Plate.Snap ||
                PlateState(true, true, LiftCostY - 2f, LiftCostY, false, false, false, true) != Plate.Off)
            { detail = "płyta / brodzenie"; return false; }

            if (PlateState(true, true, LiftCostY, LiftCostY, true, false, false, true) != Plate.Off ||
                PlateState(true, true, LiftCostY, LiftCostY, false, true, false, true) != Plate.Off ||
                PlateState(false, true, LiftCostY, LiftCostY, false, false, false, true) != Plate.Off ||
                PlateState(true, true, LiftCostY, LiftCostY, false, false, false, false) != Plate.Off ||
                PlateState(true, false, LiftCostY, LiftCostY, false, false, false, true) != Plate.Off ||
                PlateState(true, true, LiftCostY, LiftCostY, false, false, true, true) != Plate.Off)
            { detail = "kucnięcie, pływanie, bez runy, bez energii, ląd, statek"; return false; }

            if (!CanLift(true, true, false, false, false, 5f, 5f) ||
                CanLift(true, true, true, false, false, 5f, 0f) ||     // vanilla jump on the ground
                !CanLift(true, true, true, true, false, 5f, 0f) ||     // wade + Space
                CanLift(true, true, false, false, false, 4f, 5f) ||    // cooldown
                CanLift(false, true, false, false, false, 9f, 0f) ||   // rune not in hand
                CanLift(true, false, false, false, false, 9f, 0f))     // no new Space
            { detail = "warunki lewitacji"; return false; }

            if (RiseVy(0f, LiftHeight) != RiseSpeedMax ||
                Math.Abs(RiseVy(LiftHeight - 0.1f, LiftHeight) - RiseGain * 0.1f) > 0.001f ||
                RiseVy(LiftCostY, LiftHeight) != -FallSpeed ||   // above target: descend (not a step)
                FallVy(-9f) != -FallSpeed || FallVy(-1f) != -1f)
            { detail = "prędkości"; return false; }
            if (!Rising(0f) || !Rising(LiftSeconds - 0.1f) || Rising(LiftSeconds) ||
                Math.Abs(LiftLoadY * LiftSeconds - LiftCostY) > 0.001f)
            { detail = "czas i koszt"; return false; }

            // Space on ground: vanilla jump, rune arms, no lift; second Space in the air lifts.
            Hop h; h = new Hop();
            // Main path: a grounded press arms, takeoff sets Left, a frame without a press does
            // nothing, the next air press fires and disarms, and a further press returns false.
            bool ok = !HopStep(ref h, true, true, false, 0f) && h.Armed &&
                      !HopStep(ref h, false, true, false, 0.05f) && h.Armed &&
                      !HopStep(ref h, false, false, false, 0.2f) && h.Left && // takeoff
                      !HopStep(ref h, false, false, false, 1.9f) &&          // midair, no key down
                      HopStep(ref h, true, false, false, 2.0f) && !h.Armed && // 2nd jump
                      !HopStep(ref h, true, false, false, 2.1f);              // third Space: nothing
            // not armed: no lift in the air
            Hop hw; hw = new Hop();
            ok = ok && !HopStep(ref hw, false, false, false, 0f) &&
                 !HopStep(ref hw, true, false, false, 0.5f);
            Hop hc; hc = new Hop();
            // Arm, take off, then land: landing with Left set disarms, so the following air press
            // does not fire.
            HopStep(ref hc, true, true, false, 0f); HopStep(ref hc, false, false, false, 0.3f);
            HopStep(ref hc, false, true, false, 0.8f); // landing disarms
            ok = ok && !hc.Armed && !HopStep(ref hc, true, false, false, 1.0f);
            Hop hs; hs = new Hop(); ok = ok && HopStep(ref hs, true, false, true, 0f); // swimming: Space counts
            Hop hg; hg = new Hop(); // armed, but never left the ground past the grace
            HopStep(ref hg, true, true, false, 0f);
            HopStep(ref hg, false, true, false, 1.5f);
            ok = ok && !hg.Armed;
            if (!ok) { detail = "podwójny skok"; return false; }

            // The expected strings depend on LiftCostY 10, LiftSeconds 6 and LiftCooldown 8;
            // changing a constant requires changing these literals.
            if (HopLine(false, 0f, false) != "Podwójny skok: gotowy · 10 eitru" ||
                HopLine(false, 7.2f, true) != "Podwójny skok: odnowienie 8 s" ||
                !HopLine(true, 3f, true).StartsWith("Podwójny skok: w powietrzu") ||
                CostText(true) != "10 Y (obciążenie 1,67 Y/s przez 6 s)" ||
                CostBoth() != "10 eitru albo 10 Y (obciążenie 1,67 Y/s przez 6 s)")
            { detail = "napis podwójnego skoku"; return false; }

            detail = "fala 1 Y/s nad wodą, kucnięcie = do wody; lewitacja podwójnym skokiem (druga Spacja w powietrzu po skoku, bez okna czasu) 4 m / 6 s / 10 Y / 8 s";
            return true;
        }

        /// <summary>
        /// Per-player double-jump memory owned by the caller: Armed after a grounded press, Left
        /// once airborne since arming, and ArmedAt as the arm time for the ArmGrace check.
        /// </summary>
        internal struct Hop
        {
            internal bool Armed;
            internal bool Left;
            internal float ArmedAt;
        }

        internal enum Plate { Off, On, Snap }
    }
}
