/*
 * Runs a battery of smoke checks, each returning true only when every condition in its expression
 * holds. Most feed fixed inputs into static rule helpers and compare the results with constants.
 * Many also require config entries to exist and to have particular default values, and a few
 * inspect registered prefabs through ObjectDB and Unity components. Because && short-circuits,
 * everything after the first failing condition is skipped. The checks only read global state,
 * except gyb, which sets MagiaBindSureRules.On for one call and then restores it.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace MagiaRuniczna
{
    internal static partial class MagiaSmokeTest
    {
        private sealed partial class aox
        {
            internal bool gxt()
            {
                // Builds the amulet passive description for the Laguz rune; the check below
                // matches it as literal text.
                string text = MagiaAmuletPassive.Describe(MagiaRuneId.Laguz);
                // Requires all four fragments, and fails if "9,6" appears anywhere. Changing
                // wording, rounding or decimal formatting in Describe therefore breaks this check.
                return text.Contains("o 20% więcej siły") && text.Contains("ok. 10% większą prędkość") && text.Contains("8,8 m/s") && text.Contains("najwyżej o 20% szybciej") && !text.Contains("9,6");
            }
            /// <summary>
            /// Exercises the boat thrust budget at its edges: a huge push, a small push under
            /// larger inputs, a zero push and a zero first argument. It also requires the
            /// BoatPushV2 config entry.
            /// </summary>
            internal bool gxu()
            {
                // The same raw value feeds both ClampPush calls, so only the push and the granted
                // budget differ between them.
                const float raw = 0.02f;
                float granted = RuneOfLaguz.LaguzBoatBudget.MaxExtraThrust(0.05f, 0.03f, 1f, 1f);
                // A push of 1000 is far above any budget, so the result must come from the granted
                // limit; SpeedBonus on it must then land within 0.001 of 0.2.
                float kept = RuneOfLaguz.LaguzBoatBudget.ClampPush(1000f, raw, granted);
                // Here the last two arguments are 1.2 instead of 1 and the second is 0. The bonus
                // from a 3.3 push must still not exceed 0.2001, and a zero push must stay under
                // 0.1.
                float over = RuneOfLaguz.LaguzBoatBudget.ClampPush(3.3f, raw, RuneOfLaguz.LaguzBoatBudget.MaxExtraThrust(0.05f, 0f, 1.2f, 1.2f));
                // MaxExtraThrust(0, 0, 1, 1) must be exactly 0, and the configured BoatPushV2
                // value may be at most 4.
                return Math.Abs(RuneOfLaguz.LaguzBoatBudget.SpeedBonus(0.05f, 0.03f, 1f, 1f, kept) - 0.2f) < 0.001f && RuneOfLaguz.LaguzBoatBudget.SpeedBonus(0.05f, 0f, 1.2f, 1.2f, over) <= 0.2001f && RuneOfLaguz.LaguzBoatBudget.SpeedBonus(0.05f, 0f, 1.2f, 1.2f, 0f) < 0.1f && RuneOfLaguz.LaguzBoatBudget.MaxExtraThrust(0f, 0f, 1f, 1f) == 0f && RuneOfLaguz.RuneOfLaguzPlugin.BoatPushV2 != null && RuneOfLaguz.RuneOfLaguzPlugin.BoatPushV2.Value <= 4f;
            }
            internal bool gxv()
            {
                // HasMethods looks up the two names on LaguzZone. A point at y = -90000 must give
                // TryGlyphScreenScore a false result; its out values are ignored.
                return MagiaSmokeTest.HasMethods(typeof(RuneOfLaguz.LaguzZone), new[] { "LookedAt", "AimingAtOwnSign" }) && !CircleAimHover.TryGlyphScreenScore(new Vector3(0f, -90000f, 0f), 0.18f, 18f, out float angleDeg, out float distanceDeg);
            }
            /// <summary>
            /// IsTextRenderer must be true when either flag is set and false when both are clear.
            /// FitScale must give under 0.13 for 1.97 and over 0.22 for 1.04, so the larger input
            /// yields the smaller scale in these two cases.
            /// </summary>
            internal bool gxw() => MagiaShipPinSmoke.Rules() && MagiaShipPinSmoke.Orphans() && PillarSockets.IsTextRenderer(true, false) && PillarSockets.IsTextRenderer(false, true) && !PillarSockets.IsTextRenderer(false, false) && PillarSockets.FitScale(1.97f) < 0.13f && PillarSockets.FitScale(1.04f) > 0.22f;
            /// <summary>
            /// Equals gxz &amp;&amp; gxy, so a failure in either one also fails this check.
            /// </summary>
            internal bool gxx() => MagiaShipPinSmoke.Rules() && MagiaPillarShipSmoke.Rules();
            internal bool gxy() => MagiaPillarShipSmoke.Rules();
            internal bool gxz() => MagiaShipPinSmoke.Rules();
            internal bool gya() => MagiaBindrune.NieboSmoke();

            /// <summary>
            /// Checks the bind confidence rules in three ways: direct Sure thresholds, a short
            /// stepped run that must not plant, and recognition of a glyph drawn from the stroke
            /// table.
            /// </summary>
            internal bool gyb()
            {
                // Fresh state for Step; it is passed by ref so that each of the 20 steps sees the
                // previous one's changes.
                var h = MagiaBindSureRules.Fresh();
                // Sure must accept (2, 1.5). It must reject a larger first value (4.1, 1.3) and a
                // smaller second value (2, 1.05).
                bool emptyRunIsInert = MagiaBindSureRules.Sure(2f, 1.5f) && !MagiaBindSureRules.Sure(4.1f, 1.3f) && !MagiaBindSureRules.Sure(2f, 1.05f);
                float t = 0f;
                bool planted = false;
                // Time advances in 1/60 steps, so the last step is at t = 19/60 ≈ 0.317. The
                // second flag follows the pattern true, true, false, because j % 3 == 2 at j = 2,
                // 5, 8 and so on. planted ORs every result, so one true step fails the check.
                for (int j = 0; j < 20; j++) { t = j / 60f; planted |= MagiaBindSureRules.Step(ref h, true, (j % 3) != 2, t, 0f); }
                var drawn = new List<MagiaGlyphRecognizer.Pt>();
                // Stroke data for entry 3 of BindStrokes; each stroke is a flat array of x, y
                // pairs.
                var strokes = MagiaRuneGlyphTable.BindStrokes[3];
                // Each pair of neighbouring points forms a segment. For example, a stroke of 6
                // floats (3 points) runs j = 0 and j = 2, giving 2 segments. Each segment gets 20
                // samples at a = 0, 0.05 … 0.95, so the stroke's final point itself is never
                // added. Coordinates are scaled by 200, and the stroke index goes into each Pt.
                for (int i = 0; i < strokes.Length; i++)
                    for (int j = 0; j + 3 < strokes[i].Length; j += 2)
                        for (int k = 0; k < 20; k++) { float a = k / 20f; drawn.Add(new MagiaGlyphRecognizer.Pt((strokes[i][j] + (strokes[i][j + 2] - strokes[i][j]) * a) * 200f, (strokes[i][j + 1] + (strokes[i][j + 3] - strokes[i][j + 1]) * a) * 200f, i)); }
                // The previous On value is saved so the forced true applies only to the Resolve
                // call and other checks see the original setting.
                bool was = MagiaBindSureRules.On; MagiaBindSureRules.On = true;
                var r = MagiaBindSureRules.Resolve(drawn); MagiaBindSureRules.On = was;
                // The drawn glyph must resolve with Ok, Id 27, and a distance and margin that Sure
                // itself accepts.
                return emptyRunIsInert && !planted && r.Ok && r.Id == 27 && MagiaBindSureRules.Sure(r.Distance, r.Margin);
            }

            /// <summary>
            /// For each of the three satellite effects, the check pairs pure rule outputs with its
            /// config switch.
            /// </summary>
            internal bool gyc()
            {
                // LookSparks goes from 0 at input 0 to 120 at 900. LookTrailPoints goes from 10 at
                // 0 to 15 at 2, and may be at most 24 at 900. These are exact float and int
                // comparisons.
                bool shape = MagiaSatFxRules.LookSparks(0f) == 0 && MagiaSatFxRules.LookTrailPoints(0f) == 10
                    && MagiaSatFxRules.LookTrailPoints(2f) == 15 && MagiaSatFxRules.LookTrailPoints(9e2f) <= 24
                    && MagiaSatFxRules.LookSparks(9e2f) == 120 && MagiaSatFxRules.LookCoreScale(5f) == 1.6f
                    && MagiaSatFxRules.LookLightRange(5f) == 14f;
                // The config default must be false. LookU(5) must return the input when the switch
                // is on and 0 when it is off, whatever the live value is.
                return shape && MagiaSatFx.LookCfg != null && !(bool)MagiaSatFx.LookCfg.DefaultValue && MagiaSatFx.LookU(5f) == (MagiaSatFx.LookCfg.Value ? 5f : 0f);
            }
            internal bool gyd()
            {
                // ShockRadius must be 0 at 0 and already 6 at 3, staying 6 at 900. ShockPushAt
                // must give 16 with a zero second argument and 0 with a second argument of 99.
                bool shape = MagiaSatFxRules.ShockRadius(0f) == 0f && MagiaSatFxRules.ShockRadius(3f) == 6f
                    && MagiaSatFxRules.ShockRadius(9e2f) == 6f && MagiaSatFxRules.ShockPushAt(9e2f, 0f, 1f) == 16f
                    && MagiaSatFxRules.ShockPushAt(1f, 99f, 1f) == 0f;
                // Same pattern as the look check: default off, and ShockU passes 5 through only
                // when ShockCfg is on.
                return shape && MagiaSatFx.ShockCfg != null && !(bool)MagiaSatFx.ShockCfg.DefaultValue && MagiaSatFx.ShockU(5f) == (MagiaSatFx.ShockCfg.Value ? 5f : 0f);
            }
            internal bool gye()
            {
                // PierceExtra steps at whole numbers in these cases, 0.99 → 0, 1 → 1, 2 → 2, and
                // holds at 2 for 50.
                bool shape = MagiaSatFxRules.PierceExtra(0.99f) == 0 && MagiaSatFxRules.PierceExtra(1f) == 1
                    && MagiaSatFxRules.PierceExtra(2f) == 2 && MagiaSatFxRules.PierceExtra(50f) == 2;
                // PierceLeft(5) must equal PierceExtra(5) when PierceCfg is on and 0 when it is
                // off.
                return shape && MagiaSatFx.PierceCfg != null && !(bool)MagiaSatFx.PierceCfg.DefaultValue && MagiaSatFx.PierceLeft(5f) == (MagiaSatFx.PierceCfg.Value ? MagiaSatFxRules.PierceExtra(5f) : 0);
            }
            /// <summary>
            /// The recurring pair Active(true, 4, 5) false and Active(true, 5, 5) true requires
            /// activation once the second number reaches the third. Want(5, 0.02) must be 0.1,
            /// which here equals the product of its two arguments.
            /// </summary>
            internal bool gyf() => SealFlowRules.SelfTest(out _) && !SealFlowRules.Active(true, 4, 5) && SealFlowRules.Active(true, 5, 5) && Math.Abs(SealFlowRules.Want(5f, 0.02f) - 0.1f) < 1e-6f;
            /// <summary>
            /// Want(2, 0.02, …) must be 0.04, the product of its first two arguments in this case.
            /// ChargeAfter(10, 10, 0.1) must come to 9 within 1e-5.
            /// </summary>
            internal bool gyg() => GeboFlowRules.SelfTest(out _)
                && !GeboFlowRules.Active(true, 4, 5) && GeboFlowRules.Active(true, 5, 5)
                && Math.Abs(GeboFlowRules.Want(2f, 0.02f, 50f, 0.1f, 0f) - 0.04f) < 1e-6f
                && Math.Abs(GeboFlowRules.ChargeAfter(10f, 10f, 0.1f) - 9f) < 1e-5f;

            internal bool gyh()
            {
                // The rule self-test runs first; the config and clamp checks are only reached when
                // it passes.
                if (!LimitRules.SelfTest(out _)) return false;
                // All three limit switches must default to true. Clamp400 caps 650 at 400, while
                // LimitRules.Clamp with true leaves 650 unchanged. AmuletRoom must report
                // float.MaxValue room for the given cap.
                return MagiaLimits.FehuJeranCfg != null && (bool)MagiaLimits.FehuJeranCfg.DefaultValue
                    && MagiaLimits.GeboCfg != null && (bool)MagiaLimits.GeboCfg.DefaultValue
                    && MagiaLimits.PillarCfg != null && (bool)MagiaLimits.PillarCfg.DefaultValue
                    && MagiaPoolCaps.Clamp400(650f) == 400f && LimitRules.Clamp(650f, true) == 650f
                    && LimitRules.PillarSpawn(2f, true) && !LimitRules.PillarSpawn(2f, false)
                    && RuneOfGebo.GeboFeed.AmuletRoom(9e2f, LimitRules.GeboCap(true, 240f)) == float.MaxValue;
            }

            /// <summary>
            /// Ask(0.5, 0.2) must be 0.3, the difference of its arguments here.
            /// </summary>
            internal bool gyi() => StationFlowRules.SelfTest(out _) && !StationFlowRules.Active(true, 4, 5) && StationFlowRules.Active(true, 5, 5) && Math.Abs(StationFlowRules.Ask(0.5f, 0.2f) - 0.3f) < 1e-6f;
            /// <summary>
            /// Seconds(1, 0, 300, 60) must be 5 within 1e-4.
            /// </summary>
            internal bool gyj() => ExtendFlowRules.SelfTest(out _) && !ExtendFlowRules.Active(true, 4, 5) && ExtendFlowRules.Active(true, 5, 5) && Math.Abs(ExtendFlowRules.Seconds(1f, 0f, 300f, 60f) - 5f) < 1e-4f;
            /// <summary>
            /// IsFree must hold for a cost of 0 and fail for 30.
            /// </summary>
            internal bool gyk() => AnsuzFlowPayRules.SelfTest(out _) && !AnsuzFlowPayRules.Active(true, 4, 5) && AnsuzFlowPayRules.Active(true, 5, 5) && AnsuzFlowPayRules.IsFree(0f) && !AnsuzFlowPayRules.IsFree(30f);

            /// <summary>
            /// Two Step calls on one instance, so whatever the first call records is visible to the
            /// second.
            /// </summary>
            internal bool gyl()
            {
                var st = new AnsuzActionPayState();
                // The first call has its third flag true and int 1, and must return true.
                bool first = st.Step(false, true, true, true, 10f, 1, null, out var ph1);
                // The second call has the third flag false and int 2, and must return false. Its
                // out value, like the first one, is unused.
                bool second = !st.Step(false, true, false, true, 10f, 2, null, out var ph2);
                return first && second;
            }

            /// <summary>
            /// Checks every glyph in the bind stroke table, then two text formatters.
            /// </summary>
            internal bool gym()
            {
                bool ok = BindRevealRules.SelfTest(out _);
                // Uses &= rather than &&, so every table entry is still constructed and measured
                // after an earlier entry fails.
                for (int id = 0; id < MagiaRuneGlyphTable.BindStrokes.Length; id++)
                {
                    var sh = new BindRevealShape(MagiaRuneGlyphTable.BindStrokes[id]);
                    // Each shape needs at least one stroke and a total above 0.5.
                    ok &= sh.Strokes > 0 && sh.Total > 0.5f;
                }
                // 50 of 100 must format as "50/100 Y". The bar has ten cells, so 50% fills five of
                // them.
                return ok
                    && BindRevealRules.YText(50f, 100f) == "50/100 Y"
                    && BindFlowRules.Bar(50f, 100f) == "[█████░░░░░] 50%";
            }

            /// <summary>
            /// Decide must give Light for (true, true, false), Charged when the third flag is also
            /// set, and Old when the first flag is clear. Only Light may spend a charge.
            /// </summary>
            internal bool gyn() => LightThrowRules.SelfTest(out _) && LightThrowRules.Decide(true, true, false) == LightKind.Light && LightThrowRules.Decide(true, true, true) == LightKind.Charged && LightThrowRules.Decide(false, true, false) == LightKind.Old && !LightThrowRules.Active(true, 4, 5) && LightThrowRules.SpendsCharge(LightKind.Light) && !LightThrowRules.SpendsCharge(LightKind.Charged);
            /// <summary>
            /// The Pertho key must default on. Its Lock and PlaceCost constants are compared
            /// exactly with 150 and 10.
            /// </summary>
            internal bool gyo() => FlowChargeRules.SelfTest(out _) && MagiaFlowKeys.Pertho != null && (bool)MagiaFlowKeys.Pertho.DefaultValue && !FlowChargeRules.On(true, 4, 5) && FlowChargeRules.On(true, 5, 5) && !FlowChargeRules.On(false, 5, 5) && RuneOfPertho.PerthoState.Lock == 150f && RuneOfPertho.PerthoState.PlaceCost == 10f;
            /// <summary>
            /// HoldRelease returns 0 just under the 0.8 hold (0.79), 1 at exactly 0.8, and 2 with
            /// the last flag false. HoldShown(1, 0.4) must be 0.4.
            /// </summary>
            internal bool gyp() => MagiaFlowKeys.Blink != null && (bool)MagiaFlowKeys.Blink.DefaultValue && FlowChargeRules.HoldRelease(true, 10f, 0.79f, 0.8f, true) == 0 && FlowChargeRules.HoldRelease(true, 10f, 0.8f, 0.8f, true) == 1 && FlowChargeRules.HoldRelease(true, 10f, 5f, 0.8f, false) == 2 && FlowChargeRules.HoldShown(1f, 0.4f) == 0.4f;
            /// <summary>
            /// In the checked cases HoldShown returns the smaller of its two arguments.
            /// </summary>
            internal bool gyq() => MagiaFlowKeys.Portal != null && (bool)MagiaFlowKeys.Portal.DefaultValue && FlowChargeRules.HoldShown(1f, 0.5f) == 0.5f && FlowChargeRules.HoldShown(0.5f, 1f) == 0.5f && FlowChargeRules.HoldShown(1f, 1f) == 1f;
            /// <summary>
            /// HowlCharge(1.5, 20, 60, 1) must be 0.025, which is 1.5 / 60, and the input 30 must
            /// give 30 / 60 = 0.5. With an input of 100 it must be held at the last argument, 0.3.
            /// HowlReady needs its first value to reach 20.
            /// </summary>
            internal bool gyr() => MagiaFlowKeys.Howl != null && (bool)MagiaFlowKeys.Howl.DefaultValue && Math.Abs(FlowChargeRules.HowlCharge(1.5f, 20f, 60f, 1f) - 0.025f) < 1e-5f && Math.Abs(FlowChargeRules.HowlCharge(30f, 20f, 60f, 1f) - 30f / 60f) < 1e-5f && FlowChargeRules.HowlCharge(100f, 20f, 60f, 0.3f) == 0.3f && FlowChargeRules.HowlReady(20f, 20f) && !FlowChargeRules.HowlReady(1f, 20f);
            /// <summary>
            /// YPerSec(50, 1) must be 1. Active here takes an extra flag, set true in both cases.
            /// </summary>
            internal bool gys() => UruzBurdenRules.SelfTest(out _) && Math.Abs(UruzBurdenRules.YPerSec(50f, 1f) - 1f) < 1e-6f && !UruzBurdenRules.Active(true, 4, 5, true) && UruzBurdenRules.Active(true, 5, 5, true);
            /// <summary>
            /// Complete needs the first value to reach the second, so 10 of 10 passes and 9 of 10
            /// fails.
            /// </summary>
            internal bool gyt() => UruzCostRules.SelfTest(out _) && !UruzCostRules.Active(true, 4, 5) && UruzCostRules.Active(true, 5, 5) && UruzCostRules.Complete(10f, 10f) && !UruzCostRules.Complete(9f, 10f);
            /// <summary>
            /// Covered must hold when both values are 0.03 and fail when the second is smaller.
            /// </summary>
            internal bool gyu() => EhwazFlowRules.SelfTest(out _) && !EhwazFlowRules.Active(true, 4, 5) && EhwazFlowRules.Active(true, 5, 5) && EhwazFlowRules.Covered(0.03f, 0.03f) && !EhwazFlowRules.Covered(0.03f, 0.02f);
            /// <summary>
            /// Active also needs the first flag, and Complete needs 30 of 30. Want(10, 30) must be
            /// 20, the remaining amount in this case.
            /// </summary>
            internal bool gyv() => CastFlowRules.SelfTest(out _) && !CastFlowRules.Active(true, 4, 5) && CastFlowRules.Active(true, 5, 5) && !CastFlowRules.Active(false, 5, 5) && !CastFlowRules.Complete(29f, 30f) && CastFlowRules.Complete(30f, 30f) && CastFlowRules.Want(10f, 30f) == 20f;

            /// <summary>
            /// Renders the flow orb twice on one compose object, once after a long run of active
            /// steps and once after a single idle step, then compares pixels at two indices.
            /// </summary>
            internal bool gyw()
            {
                var ring = new FlowOrbCompose();
                var on = new FlowOrbState();
                // 300 steps of 0.016 simulate about 4.8 seconds with non-zero inputs.
                for (int i = 0; i < 300; i++) on.Step(0.016f, 0.9f, 0.1f, 4f, false, 1f);
                ring.Compose(on);
                // These pixels are copied into locals before the second Compose runs on the same
                // ring, so later output cannot change them.
                uint onDown = ring.Out[16080], onMid = ring.Out[0];
                var off = new FlowOrbState();
                off.Step(0.016f, 0f, 0f, 0f, false, 1f);
                ring.Compose(off);
                uint offDown = ring.Out[16080];
                // Both self-tests must pass, OnCfg must default true, and all the size, alpha and
                // offset entries must exist.
                if (!MagiaFlowOrbRules.SelfTest(out _) || !FlowOrbState.SelfTest(out _) || MagiaFlowOrb.OnCfg == null
                    || !(bool)MagiaFlowOrb.OnCfg.DefaultValue || MagiaFlowOrb.SizeCfg == null
                    || MagiaFlowOrb.AlphaCfg == null || MagiaFlowOrb.OffXCfg == null || MagiaFlowOrb.OffYCfg == null)
                    return false;
                // The highest byte of a pixel is >> 24, and the next byte is >> 16 & 0xFF. The
                // active render must exceed 180 and 150 at index 16080 and have a zero highest
                // byte at index 0. The idle render must stay below 180 and 120 at index 16080.
                return onDown >> 24 > 180 && (onDown >> 16 & 0xFF) > 150 && onMid >> 24 == 0
                    && offDown >> 24 < 180 && (offDown >> 16 & 0xFF) < 120;
            }

            /// <summary>
            /// Checks partial charge against a fixed slice function and CircleArea against a radius
            /// of 220.
            /// </summary>
            internal bool gyx()
            {
                // Maps 0 to 30 and 1 to 85.
                Func<float, float> slice = c => 30f + 55f * c;
                // PartialCharge must be negative at 1 and positive at 1.5. At 42.5 it must be
                // within 0.002 of 0.5. At 500 it must equal the last argument, 1 or 3.
                return CastFlowRules.PartialCharge(1f, 1f, slice, 1f) < 0f
                    && CastFlowRules.PartialCharge(1.5f, 1f, slice, 1f) > 0f
                    && Math.Abs(CastFlowRules.PartialCharge(42.5f, 1f, slice, 1f) - 0.5f) < 2e-3f
                    && CastFlowRules.PartialCharge(500f, 1f, slice, 1f) == 1f
                    && CastFlowRules.PartialCharge(500f, 5f, slice, 3f) == 3f
                    && CastFlowRules.CircleArea(20f, 220f) > 0.09f && CastFlowRules.CircleArea(20f, 220f) < 0.092f
                    && CastFlowRules.CircleArea(150f, 220f) > CastFlowRules.CircleArea(60f, 220f)
                    && CastFlowRules.CircleArea(220f, 220f) == 1f && CastFlowRules.CircleArea(1f, 220f) < 0f && CastFlowRules.CircleArea(1.5f, 220f) > 0f;
            }

            /// <summary>
            /// The Scope clause allows DagazScaleOn only when Scope is at least 5. The same guard
            /// appears in the Isaz, Mannaz and Hagalaz checks.
            /// </summary>
            internal bool gyz()
            {
                // SignRadius must be negative at 0.1 and at 1, and at 1.5 it must already equal
                // the lower bound 2. At the full 40 it must equal the upper bound 6, and at 20 of
                // 40 with bounds 2 and 8 it must be 4. SignGraceActive must be false for both flag
                // patterns with 1.
                return MagiaCastFlow.SignScaleCfg != null && (bool)MagiaCastFlow.SignScaleCfg.DefaultValue && (MagiaEnergy.Scope >= 5 || !MagiaCastFlow.DagazScaleOn)
                    && CastFlowRules.SignRadius(0.1f, 40f, 2f, 6f) < 0f && CastFlowRules.SignRadius(1f, 40f, 2f, 6f) < 0f
                    && CastFlowRules.SignRadius(1.5f, 40f, 2f, 6f) == 2f && !CastFlowRules.SignEnough(1f, 40f) && CastFlowRules.SignEnough(1.5f, 40f)
                    && !CastFlowRules.SignGraceActive(true, true, 1f) && !CastFlowRules.SignGraceActive(false, true, 1f)
                    && Math.Abs(CastFlowRules.SignRadius(20f, 40f, 2f, 8f) - 4f) < 1e-4f
                    && CastFlowRules.SignRadius(40f, 40f, 2f, 6f) == 6f
                    && CastFlowRules.SignPool(36f) == 36f;
            }

            internal bool gza()
            {
                // Add(0, 5.9) must fall short of 6 and Add(0, 6) must complete it, so the
                // threshold is inclusive.
                return MagiaCastFlow.IsazShapeCfg != null && (bool)MagiaCastFlow.IsazShapeCfg.DefaultValue && (MagiaEnergy.Scope >= 5 || !MagiaCastFlow.IsazShapeOn)
                    && !CastFlowRules.Complete(CastFlowRules.Add(0f, 5.9f), 6f) && CastFlowRules.Complete(CastFlowRules.Add(0f, 6f), 6f);
            }

            internal bool gzb() => MagiaCastFlow.MannazCfg != null && (bool)MagiaCastFlow.MannazCfg.DefaultValue && (MagiaEnergy.Scope >= 5 || !MagiaCastFlow.MannazOn);

            /// <summary>
            /// The same inclusive threshold at 40: Add(0, 40) completes, and 39 does not.
            /// </summary>
            internal bool gzc()
            {
                return MagiaCastFlow.HagalazCfg != null && (bool)MagiaCastFlow.HagalazCfg.DefaultValue && (MagiaEnergy.Scope >= 5 || !MagiaCastFlow.HagalazOn)
                    && CastFlowRules.Complete(CastFlowRules.Add(0f, 40f), 40f)
                    && !CastFlowRules.Complete(CastFlowRules.Add(0f, 39f), 40f);
            }
            /// <summary>
            /// SwallowHotbar needs its first two flags and an index within 1..2, so indices 1 and 2
            /// pass and 3 fails. Which(true, true, false, true) must pick 2.
            /// </summary>
            internal bool gzd() => WearKeyRules.SelfTest(out _) && WearKeyRules.SwallowHotbar(true, true, true, 1, 1, 2) && WearKeyRules.SwallowHotbar(true, true, true, 2, 1, 2) && !WearKeyRules.SwallowHotbar(true, true, true, 3, 1, 2) && !WearKeyRules.SwallowHotbar(true, false, true, 1, 1, 2) && !WearKeyRules.SwallowHotbar(false, true, true, 1, 1, 2) && WearKeyRules.Which(true, true, false, true) == 2;
            /// <summary>
            /// A Gebo refund of 300 is paid in full when the flag is false and is 0 when it is
            /// true. The refund switch may only be on when Scope is at least 2.
            /// </summary>
            internal bool gze() => FlowRefundRules.SelfTest(out _) && MagiaEnergy.FlowRefundCfg != null && (bool)MagiaEnergy.FlowRefundCfg.DefaultValue && FlowRefundRules.Amount(3e2f, RefundKind.Gebo, false) == 3e2f && FlowRefundRules.Amount(3e2f, RefundKind.Gebo, true) == 0f && (MagiaEnergy.Scope >= 2 || !MagiaEnergy.FlowRefundOn);
            internal bool gzf() => RuneOfThurisaz.ThurisazWallRules.SelfTest(out _);
            internal bool gzg() => MeditationFxRules.SelfTest(out _) && MagiaMeditationFx.OnCfg != null && (bool)MagiaMeditationFx.OnCfg.DefaultValue && MeditationFxRules.Quant(1f, false) == 0 && MeditationFxRules.SparksAtOnce(1f) <= 120f && MeditationFxRules.LightRange(1f) <= 6f;
            /// <summary>
            /// The unboxing casts on DefaultValue throw if the entry's stored type differs, rather
            /// than returning false; here the entry must hold exactly a float 0.5.
            /// </summary>
            internal bool gzh() => MeditationHudRules.SelfTest(out _) && MeditationFxRules.SelfTest(out _) && MagiaMeditationFx.PentagramCfg != null && (float)MagiaMeditationFx.PentagramCfg.DefaultValue == 0.5f && !MeditationPostureRules.Counts(true, true, false, false, false, false) && MeditationPostureRules.Counts(true, false, false, false, false, false);

            /// <summary>
            /// Checks converter light rules, config defaults, and the start delay computed from the
            /// live settings.
            /// </summary>
            internal bool gzi()
            {
                if (!MagiaConverterLightRules.SelfTest(out _)) return false;
                // Defaults must be mode 1, delay 5 to 7, and light off. Only ModeCfg is
                // null-checked, so the other entries must exist once it does.
                if (MagiaConverterConfig.ModeCfg == null || (int)MagiaConverterConfig.ModeCfg.DefaultValue != 1
                    || (float)MagiaConverterConfig.DelayMinCfg.DefaultValue != 5f || (float)MagiaConverterConfig.DelayMaxCfg.DefaultValue != 7f
                    || (bool)MagiaConverterConfig.LightCfg.DefaultValue) return false;
                // Computes the start delay with the fraction 0.5 and the current mode and bounds.
                long start = MagiaConverterLightRules.DelayMs(MagiaConverterConfig.Mode, MagiaConverterConfig.DelayMin, MagiaConverterConfig.DelayMax, 0.5f);
                // Mode 0 must give exactly 500 ms. Any other mode must land between 400 and 30000
                // ms.
                return MagiaConverterConfig.Mode == 0 ? start == 500L : start >= 400L && start <= 30000L;
            }

            internal bool gzj()
            {
                if (!MagiaConverterPoints.SelfTest(out _) || !MagiaConverterProcessRules.SelfTest(out _)) return false;
                if (MagiaConverterConfig.PerEssenceCfg == null || (int)MagiaConverterConfig.PerEssenceCfg.DefaultValue != 1000
                    || (int)MagiaConverterConfig.GearCfg.DefaultValue != 100 || !(bool)MagiaConverterConfig.FoodCfg.DefaultValue
                    || (float)MagiaConverterConfig.GapCfg.DefaultValue != 3f || (float)MagiaConverterConfig.RangeCfg.DefaultValue != 8f)
                    return false;
                // Needs at least 5 filter applications, a loaded ObjectDB holding the essence
                // item, and a converter prefab; otherwise the check returns false.
                if (MagiaConverterFilter.Applied < 5 || ObjectDB.instance == null || ObjectDB.instance.GetItemPrefab("MagiaRuniczna_Esencja") == null || MagiaConverter.Prefab == null)
                    return false;
                // Passing true also searches inactive children of the prefab.
                var swx = MagiaConverter.Prefab.GetComponentInChildren<Switch>(true);
                return swx != null && swx.GetComponent<BoxCollider>() != null && swx.m_name == "Przetwornik esencji"
                    && swx.m_hoverText == MagiaConverterProcessRules.SwitchHover && swx.m_onUse != null;
            }

            /// <summary>
            /// Checks converter config defaults, registration, and the shape of the prefab's
            /// Container.
            /// </summary>
            internal bool gzk()
            {
                if (!MagiaConverterRules.SelfTest(out _) || MagiaConverter.RecipeCfg == null
                    || (string)MagiaConverter.RecipeCfg.DefaultValue != "Stone:30,Bronze:4,SurtlingCore:2" || !(bool)MagiaConverter.WardCfg.DefaultValue) return false;
                if (!MagiaConverter.Registered || MagiaConverter.Prefab == null) return false;
                var ct = MagiaConverter.Prefab.GetComponent<Container>();
                // Requires a 3×3 public container that does not check guard stones, with a piece
                // component, a ZNetView and at least four MeshFilters anywhere in its hierarchy.
                return ct != null && ct.m_width == 3 && ct.m_height == 3 && ct.m_name == MagiaConverterRules.ContainerName
                    && ct.m_privacy == Container.PrivacySetting.Public && !ct.m_checkGuardStone
                    && MagiaConverter.Prefab.GetComponent<MagiaConverterPiece>() != null
                    && MagiaConverter.Prefab.GetComponent<ZNetView>() != null
                    && MagiaConverter.Prefab.GetComponentsInChildren<MeshFilter>().Length >= 4;
            }

            /// <summary>
            /// Checks the essence item's defaults and then its registered prefab fields against the
            /// live Stack and Weight values.
            /// </summary>
            internal bool gzl()
            {
                if (!MagiaEssenceRules.SelfTest(out _) || MagiaEssence.MainCfg == null || !(bool)MagiaEssence.MainCfg.DefaultValue
                    || (int)MagiaEssence.StackCfg.DefaultValue != 50 || (float)MagiaEssence.WeightCfg.DefaultValue != 0.2f) return false;
                if (!MagiaEssence.Registered) return false;
                var go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("MagiaRuniczna_Esencja") : null;
                var id = go != null ? go.GetComponent<ItemDrop>() : null;
                // Weight is compared with a tolerance of 0.0001 because it is a float. go is only
                // dereferenced after id is non-null, which requires go to be non-null.
                return id != null && id.m_itemData.m_shared.m_name == "$item_magiaruniczna_esencja"
                    && id.m_itemData.m_shared.m_maxStackSize == MagiaEssence.Stack
                    && Mathf.Abs(id.m_itemData.m_shared.m_weight - MagiaEssence.Weight) < 0.0001f
                    && MagiaEssence.ModelTriangles > 0 && go.GetComponentInChildren<MeshFilter>() != null
                    && go.GetComponent<BoxCollider>() != null;
            }

            /// <summary>
            /// The lambda is built and invoked at once, so the result is the same as evaluating its
            /// expression directly. StartOn must be off, and StartPoolRules.Start(100, true, 1)
            /// must return 1, while false keeps 100.
            /// </summary>
            internal bool gzm() => new Func<bool>(() => StartPoolRules.SelfTest(out _) && MagiaEnergyTeardown.StartCfg != null && (bool)MagiaEnergyTeardown.StartCfg.DefaultValue && !MagiaEnergyTeardown.StartOn && MagiaStartPool.Start(100f) == 100f && StartPoolRules.Start(100f, true, 1f) == 1f && StartPoolRules.Start(100f, false, 1f) == 100f).Invoke();
            /// <summary>
            /// Anchoring must be allowed with (true, false, false, 100, 100) and refused with the
            /// second flag set and 500 against 100.
            /// </summary>
            internal bool gzo() => ShipAnchorRules.SelfTest(out _) && MagiaShipAnchor.Cfg != null && (bool)MagiaShipAnchor.Cfg.DefaultValue && MagiaShipAnchor.CostCfg != null && (float)MagiaShipAnchor.CostCfg.DefaultValue == 100f && ShipAnchorRules.CanAnchor(true, false, false, 100f, 100f) && !ShipAnchorRules.CanAnchor(true, true, false, 500f, 100f) && ShipAnchorRules.CanLift(true, true);
            /// <summary>
            /// Power scaling must default on with a cap of 2, Scale(2) must be 2, and the energy
            /// scope must default to 6.
            /// </summary>
            internal bool gzp() => PowerRules.SelfTest(out _) && MagiaEnergyPower.Cfg != null && (bool)MagiaEnergyPower.Cfg.DefaultValue && MagiaEnergyPower.CapCfg != null && (float)MagiaEnergyPower.CapCfg.DefaultValue == 2f && MagiaEnergyPower.Scale(2f) == 2f && PowerRules.CanSwitch(true, true) && !PowerRules.CanSwitch(false, true) && (int)MagiaEnergy.ScopeCfg.DefaultValue == 6;
            internal bool gzq()
            {
                bool changed;
                // Off holds only for 6 with the flag, not for 5 with it or 6 without it.
                // NormalizeScope keeps 6 unchanged and turns 7 into 0 with changed set.
                return OwnModsRules.SelfTest(out _) && MagiaEnergyOwnMods.Off == OwnModsRules.BookEitrOff(MagiaEnergy.Scope, false) && MagiaEnergyOwnMods.Cfg != null && !(bool)MagiaEnergyOwnMods.Cfg.DefaultValue && !OwnModsRules.Off(6, false) && OwnModsRules.Off(6, true) && !OwnModsRules.Off(5, true) && MagiaEnergyRules.NormalizeScope(6, out changed) == 6 && !changed && MagiaEnergyRules.NormalizeScope(7, out changed) == 0 && changed;
            }
            /// <summary>
            /// Runs the migration twice on one dictionary, first disabled and then enabled.
            /// </summary>
            internal bool gzr()
            {
                if (!MigrationRules.SelfTest(out _)) return false;
                // Starts with a single entry.
                var work = new Dictionary<string, string> { ["MR_EitrPula"] = "400" };
                // The disabled run returns 0 and leaves one entry. The enabled run returns 2,
                // matching the two new keys read next: a copy of the original under a prefixed
                // name, and a version entry "1". The original value must stay "400".
                return !MagiaMigrationY.On && MagiaMigrationY.Cfg != null && !(bool)MagiaMigrationY.Cfg.DefaultValue
                    && MigrationRules.Apply(work, false) == 0 && work.Count == 1
                    && MigrationRules.Apply(work, true) == 2
                    && work["MR_EitrPula"] == "400" && work["MR_YKopia_MR_EitrPula"] == "400"
                    && work["MR_YWersja"] == "1";
            }

            internal bool gzs()
            {
                if (!BindChargeRules.SelfTest(out _)) return false;
                // MagiaBindCharge.On must be off while Allowed(null, 27) still returns true.
                // BindChargeRules.Allowed fails only for 0 with the flag set.
                return !MagiaBindCharge.On && MagiaBindCharge.Allowed(null, 27)
                    && BindChargeRules.Allowed(0f, false) && !BindChargeRules.Allowed(0f, true) && BindChargeRules.Allowed(1f, true);
            }

            /// <summary>
            /// Checks terrain shading at two heights, pixel composition on a tiny buffer, and scale
            /// labels.
            /// </summary>
            internal bool gzt()
            {
                // All five heights are 50; the input colour (146, 167, 92) must come back
                // unchanged.
                MagiaMapTerrainRules.Shade(146, 167, 92, 0, 0, 50f, 50f, 50f, 50f, 50f, 10f, out byte r1, out byte g1, out byte b1);
                // All five heights are -400 with a white input; the result must have red exactly
                // 34 and blue above red.
                MagiaMapTerrainRules.Shade(255, 255, 255, 0, 0, -400f, -400f, -400f, -400f, -400f, 10f, out byte r2, out byte g2, out byte b2);
                var dst = new byte[16]; var flat = new byte[16];
                // Four pixels of four bytes each, all set to 10, 200, 10, 255.
                for (int p = 0; p < 16; p += 4) { flat[p] = 10; flat[p + 1] = 200; flat[p + 2] = 10; flat[p + 3] = 255; }
                // The bool and ushort arrays have one entry per pixel. The returned count must be
                // 0.
                int outside = MagiaMapTerrainRules.Compose(dst, 2, new bool[4], flat, null, new ushort[4], 10f, 255);
                // The first output pixel must become 40, 40, 44, 255 regardless of the green
                // source, and the last byte must be 255. The labels must read "100 m" for 100 and
                // "1 km" for 1000.
                return r1 == 146 && g1 == 167 && b1 == 92 && b2 > r2 && r2 == 34 && outside == 0
                    && dst[0] == 40 && dst[1] == 40 && dst[2] == 44 && dst[3] == 255
                    && dst[15] == 255
                    && MagiaMapTerrainRules.ScaleText(100f) == "100 m"
                    && MagiaMapTerrainRules.ScaleText(1000f) == "1 km";
            }
        }
    }
}
