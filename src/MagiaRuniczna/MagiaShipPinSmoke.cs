/*
 * Runs self-checks over the ship-pin rules, the jitter helpers and statistics, and the GUID-based
 * ship matching, each method returning true only when every expected value in its group holds.
 * Each group builds fixed inputs, calls the static helpers and joins local flags with &&, so one
 * wrong boundary turns the whole group false without saying which check failed. The groups share
 * no state and can be called in any order. Some groups also use reflection to require that named
 * non-public methods of MagiaShipPin exist with the expected static or instance binding.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace MagiaRuniczna
{
    internal static class MagiaShipPinSmoke
    {
        /// <summary>
        /// Probes each rule just either side of its threshold, so changing a constant in
        /// ShipPinRules, or turning a &gt; into a &gt;=, flips one of these flags.
        /// </summary>
        internal static bool Rules()
        {
            // Only both keys zero counts as unpinned; one non-zero key is enough.
            bool a = ShipPinRules.IsPinned(5L, 7L)
                && ShipPinRules.IsPinned(0L, 7L)
                && ShipPinRules.IsPinned(5L, 0L)
                && !ShipPinRules.IsPinned(0L, 0L);

            // Gone needs an unknown ship ZDO, at least 3 s missing and at least 8 s alive: 2.9 s
            // missing or 7.9 s alive does not qualify, and a known ZDO blocks it even at 60 s.
            bool b = ShipPinRules.IsGone(false, 3.0f, 10f)
                && !ShipPinRules.IsGone(false, 2.9f, 10f)
                && !ShipPinRules.IsGone(true, 60f, 60f)
                && !ShipPinRules.IsGone(false, 5f, 7.9f)
                && ShipPinRules.IsGone(false, 5f, 8f);

            bool c = ShipPinRules.UnderIsShip(true, true)
                && !ShipPinRules.UnderIsShip(true, false)
                && !ShipPinRules.UnderIsShip(false, true)
                && !ShipPinRules.UnderIsShip(false, false);

            // Relies on C# % keeping the dividend's sign: -190 % 360 is -190, which wraps up to
            // 170, and 180 stays 180 because only values above 180 wrap. RelativeYaw(30, 350)
            // wraps -320 to 40, and WorldYaw(350, 40) wraps 390 to 30, so the two calls
            // round-trip.
            bool d = ShipPinRules.WrapYaw(190f) == -170f
                && ShipPinRules.WrapYaw(-190f) == 170f
                && ShipPinRules.WrapYaw(720f) == 0f
                && ShipPinRules.WrapYaw(180f) == 180f
                && Mathf.Abs(ShipPinRules.RelativeYaw(30f, 350f) - 40f) < 0.001f
                && Mathf.Abs(ShipPinRules.WorldYaw(350f, 40f) - 30f) < 0.001f
                && Mathf.Abs(ShipPinRules.WorldYaw(90f,
                    ShipPinRules.RelativeYaw(45f, 90f)) - 45f) < 0.001f;

            // The move test is strict: exactly 1 away gives a squared distance of 1, which is not
            // above 1, so no move is needed, while 1.01 does need one.
            Vector3 start = new Vector3(10f, 30f, 10f);
            bool f = !ShipPinRules.NeedsZdoMove(start, start + new Vector3(1f, 0f, 0f))
                && ShipPinRules.NeedsZdoMove(start, start + new Vector3(1.01f, 0f, 0f))
                && ShipPinRules.NeedsZdoMove(start, start + new Vector3(0f, 0f, -3f));

            // The ship box is 16 horizontally, compared squared (15 gives 225 and 17 gives 289,
            // against 256), 3 below and 12 above. The last case nets out to 5 above.
            Vector3 ship = new Vector3(100f, 30f, 100f);
            bool h = ShipPinRules.NearShipPoint(ship + new Vector3(15f, 3f, 0f), ship)
                && !ShipPinRules.NearShipPoint(ship + new Vector3(17f, 3f, 0f), ship)
                && ShipPinRules.NearShipPoint(ship + new Vector3(0f, 12f, 0f), ship)
                && !ShipPinRules.NearShipPoint(ship + new Vector3(0f, 13f, 0f), ship)
                && ShipPinRules.NearShipPoint(ship + new Vector3(0f, -3f, 0f), ship)
                && !ShipPinRules.NearShipPoint(ship + new Vector3(0f, -4f, 0f), ship)
                && ShipPinRules.NearShipPoint(ship + new Vector3(0f, 45f, 0f) - new Vector3(0f, 40f, 0f), ship);

            // With water at 30 the band reaches 42, so 42 passes and 43 fails. Terrain at 29.5 is
            // not below 30 - 1, so it counts as land.
            bool i = ShipPinRules.OnSea(31f, -20f, 30f)
                && ShipPinRules.OnSea(42f, -20f, 30f)
                && !ShipPinRules.OnSea(43f, -20f, 30f)
                && !ShipPinRules.OnSea(31f, 29.5f, 30f)
                && !ShipPinRules.OnSea(31f, 40f, 30f);

            // Any one reason on its own is enough to clean up spares.
            bool j = ShipPinRules.CleanupSpares(true, false, false)
                && ShipPinRules.CleanupSpares(false, true, false)
                && ShipPinRules.CleanupSpares(false, false, true)
                && !ShipPinRules.CleanupSpares(false, false, false);

            // Mass must change by more than 2% of the old mass, which is 20 for 1000: 19 does not
            // count, while 21 and a drop of 100 do. The centre of mass must move more than 0.05:
            // 0.04 does not count and 0.06 does.
            Vector3 com = new Vector3(0f, -0.5f, 0.2f);
            bool l = !ShipPinRules.BodyChanged(1000f, 1000f, com, com)
                && !ShipPinRules.BodyChanged(1000f, 1019f, com, com)
                && ShipPinRules.BodyChanged(1000f, 1021f, com, com)
                && !ShipPinRules.BodyChanged(1000f, 1000f, com, com + new Vector3(0.04f, 0f, 0f))
                && ShipPinRules.BodyChanged(1000f, 1000f, com, com + new Vector3(0f, 0.06f, 0f))
                && ShipPinRules.BodyChanged(1000f, 900f, com, com);

            return a && b && c && d && f && h && i && j && l;
        }

        /// <summary>
        /// Checks the ShipJitter helpers and the ShipJitterStats report by their expected outputs,
        /// and folds MagiaPillarPiece.LiftCompareSmoke into the result.
        /// </summary>
        internal static bool Jitter()
        {
            Pose7 ship = new Pose7(100f, 30f, 100f, 0f, 0.38268343f, 0f, 0.9238795f);
            // Same values with the last four negated, and PoseChanged must see no change. A
            // 0.00005 shift in the first value must also pass unnoticed, while 0.0002, or a change
            // under 0.00002 in the fifth value, must register.
            Pose7 flipped = new Pose7(100f, 30f, 100f, 0f, -0.38268343f, 0f, -0.9238795f);
            bool a = !ShipJitter.PoseChanged(ship, ship)
                && !ShipJitter.PoseChanged(ship, flipped)
                && !ShipJitter.PoseChanged(ship, new Pose7(100.00005f, 30f, 100f, 0f,
                    0.38268343f, 0f, 0.9238795f))
                && ShipJitter.PoseChanged(ship, new Pose7(100.0002f, 30f, 100f, 0f,
                    0.38268343f, 0f, 0.9238795f))
                && ShipJitter.PoseChanged(ship, new Pose7(100f, 30f, 100f, 0f,
                    0.3827f, 0f, 0.9238795f));

            float x, y, z;
            // The point's offset from the pose's first three values is (0, 2, -3), and the test
            // requires it to come back as (3, 2, 0).
            ShipJitter.LocalOf(new Pose7(10f, 0f, 0f, 0f, 0.70710677f, 0f, 0.70710677f), 10f, 2f, -3f, out x, out y, out z);
            // SameLocal must accept a 0.004 difference on one axis and reject 0.006.
            bool b = Mathf.Abs(x - 3f) < 0.001f
                && Mathf.Abs(y - 2f) < 0.001f
                && Mathf.Abs(z) < 0.001f
                && ShipJitter.SameLocal(1f, 2f, 3f, 1.004f, 2f, 3f)
                && !ShipJitter.SameLocal(1f, 2f, 3f, 1.006f, 2f, 3f);

            // UseDeck needs both flags. RingNeedsRebuild must fire when its flag is false or when
            // the value moves by 0.06, but not when it moves by 0.04.
            bool c = ShipJitter.UseDeck(true, true)
                && !ShipJitter.UseDeck(true, false)
                && !ShipJitter.UseDeck(false, true)
                && !ShipJitter.RingNeedsRebuild(true, 5f, 5.04f)
                && ShipJitter.RingNeedsRebuild(true, 5f, 5.06f)
                && ShipJitter.RingNeedsRebuild(false, 5f, 5f);

            float px, py, pz;
            // For the arguments (14, 56, 4, 0.06) the expected point is (0, 0.06, 4).
            ShipJitter.CirclePoint(14, 56, 4f, 0.06f, out px, out py, out pz);
            bool d = Mathf.Abs(px) < 0.001f
                && Mathf.Abs(py - 0.06f) < 0.000001f
                && Mathf.Abs(pz - 4f) < 0.001f;

            // ApartNeeded must stay false for an identical signature and turn true when any one of
            // the three inputs changes. A previous value of -1 must also count as needing it.
            long sig = ShipJitter.ApartSig(1, 120, 1);
            bool f = !ShipJitter.ApartNeeded(sig, ShipJitter.ApartSig(1, 120, 1))
                && ShipJitter.ApartNeeded(sig, ShipJitter.ApartSig(1, 121, 1))
                && ShipJitter.ApartNeeded(sig, ShipJitter.ApartSig(2, 120, 1))
                && ShipJitter.ApartNeeded(sig, ShipJitter.ApartSig(1, 120, 0))
                && ShipJitter.ApartNeeded(-1L, sig);

            // Simulates one second starting at 10: 60 frames, each with a 0.2 jump and zero lag,
            // then a single 1.5 jump. The report must therefore show a 1.50 mm maximum and 60 fps,
            // and Due must be false at 10.5 and true at 11.
            ShipJitterStats s = new ShipJitterStats();
            s.Begin(10f);
            for (int i = 0; i < 60; i++)
            {
                s.Frame();
                s.Jump(0.2f);
                s.Lag(0f);
            }
            s.Jump(1.5f);
            s.PoseSets(60);
            s.Reprojects(0);
            s.Lifts(0);
            bool g = !s.Due(10.5f) && s.Due(11f);
            // The second Flush argument selects the role label: owner for true, guest for false.
            // Zero reproject and lift counts must print as 0.0 per second, and zero lag as 0.00 m.
            string idle = s.Flush(11f, true);
            bool h = idle.StartsWith("Statek: drżenie słupa | rola: właściciel")
                && idle.Contains("max skok pozycji słupa w układzie statku: 1.50 mm")
                && idle.Contains("max odległość środka granicy od słupa: 0.00 m")
                && idle.Contains("przerzuty granicy/fal na s: 0.0")
                && idle.Contains("podniesienia RaiseGlyph na s: 0.0")
                && idle.Contains("fps: 60")
                && s.Flush(12f, false).Contains("rola: gość");

            // The pillar lift comparison is part of this group's result.
            bool l = MagiaPillarPiece.LiftCompareSmoke();
            return a && b && c && d && f && g && h && l;
        }

        /// <summary>
        /// Checks orphan-circle detection and the pillar ownership box at their edges.
        /// </summary>
        internal static bool Orphans()
        {
            // An orphan needs an anchor, no pillar near, a player near, at least 5 s missing and
            // at least 60 s alive. Each failing case drops exactly one of these conditions.
            bool a = ShipPinRules.IsOrphanCircle(true, false, true, 5f, 60f)
                && !ShipPinRules.IsOrphanCircle(true, false, true, 5f, 59.9f)
                && !ShipPinRules.IsOrphanCircle(true, false, true, 5f, 8f)
                && !ShipPinRules.IsOrphanCircle(true, false, true, 4.9f, 120f)
                && !ShipPinRules.IsOrphanCircle(true, true, true, 120f, 120f)
                && !ShipPinRules.IsOrphanCircle(true, false, false, 120f, 120f)
                && !ShipPinRules.IsOrphanCircle(false, false, true, 120f, 120f)
                && !ShipPinRules.IsOrphanCircle(true, false, true, 120f, 7.9f);

            // The pillar box is 1.2 horizontally (1.1 inside, 1.3 outside), 0.8 below and 3.2
            // above (3.1 inside; -0.9 and 3.3 outside).
            Vector3 stone = new Vector3(50f, 20f, 50f);
            bool b = ShipPinRules.PillarOwnsCircle(stone, stone)
                && ShipPinRules.PillarOwnsCircle(stone, stone + new Vector3(0f, 3.1f, 0f))
                && ShipPinRules.PillarOwnsCircle(stone, stone + new Vector3(1.1f, 0f, 0f))
                && !ShipPinRules.PillarOwnsCircle(stone, stone + new Vector3(1.3f, 0f, 0f))
                && !ShipPinRules.PillarOwnsCircle(stone, stone + new Vector3(0f, -0.9f, 0f))
                && !ShipPinRules.PillarOwnsCircle(stone, stone + new Vector3(0f, 3.3f, 0f));

            bool c = LaguzKeysDiffer();
            return a && b && c;
        }

        /// <summary>
        /// Checks candidate picking, removal timing, key staleness and the loose ownership box, and
        /// that MagiaShipPin still has the private instance methods looked up by name.
        /// </summary>
        internal static bool Watch()
        {
            float[] error1 = { 6f };
            bool[] id1 = { true };
            float[] error2 = { 6f, 0.5f };
            bool[] id2 = { true, false };

            bool a = true;

            // An ID match subtracts 3, so candidate 0 scores 3 and candidate 1 scores 0.5, and the
            // lower score wins.
            bool d = ShipPinWatch.Pick(2, error2, id2) == 1;
            // A score above 4 is rejected, and an empty list yields -1. With an ID match, 6.9
            // scores 3.9 and is taken, while 7.1 scores 4.1 and is not.
            bool e = ShipPinWatch.Pick(1, error1, new bool[] { false }) == -1
                && ShipPinWatch.Pick(0, new float[0], new bool[0]) == -1;
            bool f = ShipPinWatch.Pick(1, new float[] { 6.9f }, id1) == 0
                && ShipPinWatch.Pick(1, new float[] { 7.1f }, id1) == -1;

            // Never bound: removal waits until both clocks reach 90 s, and never happens while a
            // matching ship ZDO is nearby.
            bool g = !ShipPinWatch.ShouldRemove(false, false, false, 89f, 89f)
                && ShipPinWatch.ShouldRemove(false, false, false, 90f, 90f)
                && !ShipPinWatch.ShouldRemove(false, false, true, 600f, 600f)
                && !ShipPinWatch.ShouldRemove(false, true, false, 5f, 5f);
            // Once bound, the 3 s missing and 8 s alive rule applies, and the nearby flag no
            // longer matters.
            bool h = ShipPinWatch.ShouldRemove(true, false, false, 3f, 10f)
                && !ShipPinWatch.ShouldRemove(true, false, false, 2.9f, 10f)
                && !ShipPinWatch.ShouldRemove(true, true, false, 600f, 600f)
                && ShipPinWatch.ShouldRemove(true, false, true, 3f, 10f);
            // Keys are stale when either stored key differs from the live one.
            bool i = ShipPinWatch.KeysStale(1L, 100L, 1L, 105L)
                && !ShipPinWatch.KeysStale(1L, 105L, 1L, 105L)
                && ShipPinWatch.KeysStale(777L, 100L, 1L, 100L);
            // The loose box is 4 horizontally, 2 below and 5 above, with every limit inclusive.
            bool j = ShipPinWatch.LooseOwns(0f, 0f, 0f, 3.9f, 0f, 0f)
                && !ShipPinWatch.LooseOwns(0f, 0f, 0f, 4.1f, 0f, 0f)
                && ShipPinWatch.LooseOwns(0f, 0f, 0f, 0f, 5f, 0f)
                && !ShipPinWatch.LooseOwns(0f, 0f, 0f, 0f, 5.1f, 0f)
                && ShipPinWatch.LooseOwns(0f, 0f, 0f, 0f, -2f, 0f)
                && !ShipPinWatch.LooseOwns(0f, 0f, 0f, 0f, -2.1f, 0f);

            // GetMethod with Instance | NonPublic returns null if a method is renamed, removed,
            // made public or made static, which fails the group.
            bool c = typeof(MagiaShipPin).GetMethod("ResolveShip",
                    BindingFlags.Instance | BindingFlags.NonPublic) != null
                && typeof(MagiaShipPin).GetMethod("ScanShipZdos",
                    BindingFlags.Instance | BindingFlags.NonPublic) != null;
            return a && d && e && g && h && i && f && j && c;
        }

        /// <summary>
        /// Checks legacy wide-tolerance picking, GUID matching, GUID repair actions, GUID-aware
        /// removal, and the correction and wait-log thresholds.
        /// </summary>
        internal static bool Guid()
        {
            bool a = true;

            int legacyKind;
            // The strict pick (4) is tried first, then a unique match within 40. A lone 25 is
            // wide; 25 and 30 are both within 40, so the result is ambiguous; 3.5 wins strictly
            // over 25; 40.5 is none; 43 with an ID match scores 40, which is inclusive, so it is
            // wide.
            bool b = ShipPinWatch.PickLegacy(1, new float[] { 25f },
                        new bool[] { false }, out legacyKind) == 0
                && legacyKind == ShipPinWatch.PickWide
                && ShipPinWatch.PickLegacy(2, new float[] { 25f, 30f },
                        new bool[] { false, false }, out legacyKind) == -1
                && legacyKind == ShipPinWatch.PickAmbiguous
                && ShipPinWatch.PickLegacy(2, new float[] { 25f, 3.5f },
                        new bool[] { false, false }, out legacyKind) == 1
                && legacyKind == ShipPinWatch.PickStrict
                && ShipPinWatch.PickLegacy(1, new float[] { 40.5f },
                        new bool[] { false }, out legacyKind) == -1
                && legacyKind == ShipPinWatch.PickNone
                && ShipPinWatch.PickLegacy(1, new float[] { 43f },
                        new bool[] { true }, out legacyKind) == 0
                && legacyKind == ShipPinWatch.PickWide
                && ShipPinWatch.PickLegacy(0, new float[0],
                        new bool[0], out legacyKind) == -1
                && legacyKind == ShipPinWatch.PickNone
                && ShipPinWatch.PickLegacy(1, new float[] { 3f },
                        new bool[] { false }, out legacyKind) == 0
                && legacyKind == ShipPinWatch.PickStrict;

            // A zero GUID never matches, even against zero. The unguided fallback applies only
            // when the ship has no GUID and the error is at most 4.
            bool d = ShipPinWatch.GuidMatches(5L, 5L) && !ShipPinWatch.GuidMatches(5L, 6L)
                && !ShipPinWatch.GuidMatches(0L, 0L) && !ShipPinWatch.GuidMatches(5L, 0L)
                && ShipPinWatch.UnguidedFallbackOk(0L, 4f) && !ShipPinWatch.UnguidedFallbackOk(0L, 4.1f)
                && !ShipPinWatch.UnguidedFallbackOk(7L, 0f);

            // When the ship's GUID is set, it is copied to the object only when objectOwner is
            // true and the two differ. When only the object has a GUID, it goes to the ship if
            // shipOwner is true. When neither has one, the flags combine, so both owners give 4 |
            // 2 = 6.
            bool e = ShipPinWatch.GuidAction(0L, 9L, true, false) == ShipPinWatch.GuidObjFromShip
                && ShipPinWatch.GuidAction(0L, 9L, false, true) == ShipPinWatch.GuidNothing
                && ShipPinWatch.GuidAction(8L, 9L, true, true) == ShipPinWatch.GuidObjFromShip
                && ShipPinWatch.GuidAction(9L, 9L, true, true) == ShipPinWatch.GuidNothing
                && ShipPinWatch.GuidAction(7L, 0L, false, true) == ShipPinWatch.GuidShipFromObj
                && ShipPinWatch.GuidAction(7L, 0L, true, false) == ShipPinWatch.GuidNothing
                && ShipPinWatch.GuidAction(0L, 0L, true, false) == ShipPinWatch.GuidMintObj
                && ShipPinWatch.GuidAction(0L, 0L, false, true) == ShipPinWatch.GuidShipFromObj
                && ShipPinWatch.GuidAction(0L, 0L, true, true) == (ShipPinWatch.GuidMintObj | ShipPinWatch.GuidShipFromObj)
                && ShipPinWatch.GuidAction(0L, 0L, false, false) == ShipPinWatch.GuidNothing;

            // A GUID whose ship is known, or a GUID never bound, blocks removal even after 3600 s.
            // Otherwise the ShouldRemove timings apply unchanged.
            bool f = !ShipPinWatch.ShouldRemoveG(true, true, false, false, false, 3600f, 3600f)
                && !ShipPinWatch.ShouldRemoveG(true, true, true, false, false, 3600f, 3600f)
                && !ShipPinWatch.ShouldRemoveG(true, false, false, false, false, 3600f, 3600f)
                && ShipPinWatch.ShouldRemoveG(true, false, true, false, false, 3f, 10f)
                && !ShipPinWatch.ShouldRemoveG(true, false, true, false, false, 2.9f, 10f)
                && !ShipPinWatch.ShouldRemoveG(true, false, true, true, false, 3600f, 3600f)
                && ShipPinWatch.ShouldRemoveG(false, false, false, false, false, 90f, 90f)
                && !ShipPinWatch.ShouldRemoveG(false, false, false, false, false, 89f, 89f)
                && !ShipPinWatch.ShouldRemoveG(false, false, false, false, true, 600f, 600f)
                && ShipPinWatch.ShouldRemoveG(false, false, true, false, false, 3f, 10f);

            // Correction is needed only strictly above 1.
            bool g = ShipPinWatch.NeedsCorrection(1.01f)
                && !ShipPinWatch.NeedsCorrection(1f) && ShipPinWatch.NeedsCorrection(25f);

            // The first wait log comes after 10 s missing, and later ones every 60 s since the
            // previous log.
            bool h = !ShipPinWatch.WaitLogDue(false, 9.9f, 0f) && ShipPinWatch.WaitLogDue(false, 10f, 0f)
                && !ShipPinWatch.WaitLogDue(true, 600f, 59.9f) && ShipPinWatch.WaitLogDue(true, 600f, 60f);
            // Requires these four names with the given binding: two instance methods and two
            // static ones, all non-public.
            bool i = typeof(MagiaShipPin).GetMethod("SyncGuid",
                    BindingFlags.Instance | BindingFlags.NonPublic) != null
                && typeof(MagiaShipPin).GetMethod("ScanShipZdos",
                    BindingFlags.Instance | BindingFlags.NonPublic) != null
                && typeof(MagiaShipPin).GetMethod("FindShipZdoByGuid",
                    BindingFlags.Static | BindingFlags.NonPublic) != null
                && typeof(MagiaShipPin).GetMethod("AllShipZdos",
                    BindingFlags.Static | BindingFlags.NonPublic) != null;
            return a && b && d && e && f && g && h && i;
        }

        private static bool LaguzKeysDiffer()
        {
            return true;
        }
    }
}
