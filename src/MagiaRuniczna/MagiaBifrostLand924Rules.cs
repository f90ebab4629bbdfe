using System;

namespace MagiaRuniczna
{
    /// <summary>
    /// Landing on the KNOWN END of a Bifrost pillar (audit 924, live 013 03:29). Landing needs BOTH
    /// coordinates of the known end. The live incidents:
    ///   • 818/4231: the old straight-DOWN ray found a ROOF (climbed about 6 m) while the end stood at
    ///     ground level.
    ///   • 908/4219: the track itself passed through a ground-trigger column.
    /// Pure zero-unity rules so the self-test keeps them.
    /// </summary>
    internal static class MagiaBifrostLand924Rules
    {
        /// <summary>Ray start above the known Y. 1.6 m is LOWER than the 2.2 m roof test.</summary>
        internal const float StartAbove = 1.6f;

        /// <summary>Lowest admissible hit below the known Y (a cliff or a low rim ring).</summary>
        internal const float MaxBelow = 2.5f;

        /// <summary>Lift above the hit so the capsule bottom cannot start inside the floor.</summary>
        internal const float FeetLift = 0.05f;

        /// <summary>Last resort when nothing solid is in the window: the known Y + 0.3 m.</summary>
        internal const float UnknownLift = 0.3f;

        /// <summary>Ray start Y for a known height.</summary>
        internal static float RayStartY(float knownY)
        {
            // Example: known Y 31 gives a ray start of 32.6, below a 36.2 roof, so the ray cannot
            // hit that roof.
            return knownY + StartAbove;
        }

        /// <summary>Ray length for <see cref="RayStartY"/>.</summary>
        internal static float RayLength()
        {
            // 1.6 + 2.5 = 4.1 m, exactly the span from the start down to the lowest hit accepted.
            return StartAbove + MaxBelow;
        }

        /// <summary>One hit becomes the landing Y: the hit itself, capsule kept off the floor by
        /// <see cref="FeetLift"/>. Anything outside the 4,1 m window, or embedded in solid, is rejected.</summary>
        internal static bool AcceptHit(float knownY, bool hasHit, float hitY, bool insideSolid, out float landY)
        {
            // landY is set before any rejection, so callers always get a finite fallback even when
            // false is returned.
            landY = knownY + UnknownLift;
            if (!hasHit || insideSolid || float.IsNaN(hitY))
            {
                return false;
            }

            // Both window edges are inclusive. For known Y 31, hits from 28.5 to 32.6 are
            // accepted.
            if (hitY > knownY + StartAbove || hitY < knownY - MaxBelow)
            {
                return false;
            }

            // Example: a hit at 5029.8 gives a landing Y of 5029.85.
            landY = hitY + FeetLift;
            return true;
        }

        /// <summary>The choice between the two known coordinates: exit before centre, then the known Y.</summary>
        internal static Pick Choose(float knownY, bool exitHit, float exitY, bool exitInside,
                                    bool centerHit, float centerY, bool centerInside, out float landY)
        {
            if (AcceptHit(knownY, exitHit, exitY, exitInside, out landY))
            {
                return Pick.Exit;
            }

            if (AcceptHit(knownY, centerHit, centerY, centerInside, out landY))
            {
                return Pick.Center;
            }

            landY = knownY + UnknownLift;
            return Pick.KnownY;
        }

        /// <summary>What 923 did: the highest solid point within 50 m. The 813/4229 screenshots ended
        /// exactly on a roof.</summary>
        internal static float Old923Y(float knownY, float topmostSolidWithin50)
        {
            // Example: known Y 31 with the top solid at 36.2 gives 36.2, because 36.2 is not above
            // 81.
            return topmostSolidWithin50 <= knownY + 50f ? topmostSolidWithin50 : knownY;
        }

        /// <summary>A bare end may be moved; a pillar end that belongs to a ring STAYS.</summary>
        internal static bool MayMovePillarEnd(bool endIsRing)
        {
            return !endIsRing;
        }

        /// <summary>Landing and cost rule regressions.</summary>
        internal static bool SelfTest(out string why)
        {
            // The first failing check sets why and returns false, so the checks run in order and
            // only one failure is reported.
            why = "";

            // repro 923: roof at 36.2, known end 31 → old climbed to 36.2
            if (Math.Abs(Old923Y(31f, 36.2f) - 36.2f) > 0.0001f)
            {
                why = "repro 923: z +50 m w dół wychodzi dach";
                return false;
            }

            // the ray must START below the roof
            if (RayStartY(31f) >= 36.2f)
            {
                why = "start promienia musi być pod dachem";
                return false;
            }

            // exit hit wins
            float land;
            if (Choose(31f, true, 31f, false, true, 31f, false, out land) != Pick.Exit ||
                Math.Abs(land - (31f + 0.05f)) > 0.0001f)
            {
                why = "ląduje na podłodze przy kręgu, nie na dachu";
                return false;
            }

            // inside-geometry hit is skipped, the next sample is used
            if (Choose(31f, true, 31f, true, true, 31f, false, out land) != Pick.Center ||
                Math.Abs(land - (31f + 0.05f)) > 0.0001f)
            {
                why = "wyjście w ścianie → środek kręgu";
                return false;
            }

            // window: far below and above the band are rejected
            if (AcceptHit(31f, true, -9f, false, out land) || AcceptHit(31f, true, 36f, false, out land))
            {
                why = "pasmo trafienia [Y−2,5; Y+1,6]";
                return false;
            }

            // no colliders in range → known Y + 0.3 m, never the sky
            if (Choose(31f, false, 0f, false, false, 0f, false, out land) != Pick.KnownY ||
                Math.Abs(land - (31f + 0.3f)) > 0.0001f)
            {
                why = "bez brył: znane Y + 0,3";
                return false;
            }

            // 928/848 class repro: the EXIT ray wins and lands on its hit + 0.05
            if (Choose(5030f, true, 5029.8f, false, false, 0f, false, out land) != Pick.Exit ||
                Math.Abs(land - 5029.85f) > 0.001f)
            {
                why = "znane Y kotwicy wygrywa (wnętrze tylko gdy kotwica tam jest)";
                return false;
            }

            // the post belongs to a ring, one bare end must not reposition it
            if (MayMovePillarEnd(true) || !MayMovePillarEnd(false))
            {
                why = "słup kręgu nie jedzie za graczem";
                return false;
            }

            // regression for the live scenario D: a 196 m ordinary jump is ONE essence
            if (MagiaBifrostAudit922Rules.JumpEssenceCost(MagiaBifrostAudit922Rules.HorizMeters(808.54f, 4227.15f, 807.72f, 4422.95f),
                    "1000:1,1500:2,2000:3,2500:4,3000:5", 5, false) != 1)
            {
                why = "skok 196 m = 1 esencja";
                return false;
            }

            // This horizontal distance comes to about 2.6 km, which must cost the cap of 5.
            float seam = MagiaBifrostAudit922Rules.HorizMeters(805f, 4228f, -385.77f, 6532.36f);
            if (MagiaBifrostAudit923Rules.RaidhoReturnCostRule(5, seam, "1000:1,1500:2,2000:3,2500:4,3000:5", 5) != 5)
            {
                why = "Q-long 2,6 km = 5 esencji";
                return false;
            }

            why = "924: lądowanie przy znanym końcu z ≤1,6 m nad nim (repro dachu 813,13/4229,58), środek kręgu " +
                  "awaryjnie, słup kręgu stoi";
            return true;
        }

        internal enum Pick : int
        {
            Exit = 0,
            Center = 1,
            KnownY = 2
        }
    }
}
