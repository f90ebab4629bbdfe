/*
 * Runs grouped self-checks over pure rule helpers, configuration entries and generated assets, and
 * reports each group as one bool for the smoke runner. Most groups feed sampled inputs to a rule
 * and compare the result with a value recomputed here or written out, often with exact float
 * equality, so the rule must use the same arithmetic as the check. Reflection lookups confirm that
 * non-public energy entry points exist with the expected names. BucketPanel is the only group here
 * that changes shared state: it holds and then releases a "smoke" burden on MagiaEnergy, and the
 * release must come before the zero check. Several presence checks only touch world state when no
 * local player exists.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;

namespace MagiaRuniczna
{
    internal static partial class MagiaSmokeTest
    {
        private sealed partial class BucketSample
        {
            /// <summary>
            /// Compares Afford against a reference share computed inline, with a threshold of 10
            /// and a span of 20. The effective pool is pool / mult + 0.01. Below the threshold the
            /// share is -1. Otherwise it is (logic - 10) / 20, clamped to 0..1. For example, pool
            /// 20 at mult 1 gives 20.01, so the share is 0.5005. Pool 140 at mult 0.5 gives 280.01,
            /// which clamps to 1.
            /// </summary>
            internal bool BucketContract()
            {
                string why;
                bool ok = MagiaEnergyRules.SelfTest(out why);
                // The pools straddle the threshold (9.99, 10) and reach the span end (30 = 10 +
                // 20). The multipliers 0.5 and 2 double or halve the effective pool.
                foreach (float pool in new[] { 0f, 9.99f, 10f, 20f, 30f, 140f })
                    foreach (float mult in new[] { 0.5f, 1f, 2f })
                    {
                        // The 0.01 margin matches HaveArg below, where 5 is expected to come back
                        // as 4.99.
                        float logic = pool / mult + 0.01f;
                        float share = logic < 10f ? -1f : Mathf.Clamp01((logic - 10f) / 20f);
                        // Uses != on floats, so Afford must produce bit-identical results, not
                        // just close ones.
                        if (MagiaEnergyRules.Afford(pool, mult, 10f, 20f) != share) { ok = false; }
                    }
                // CanTake must accept a pool exactly equal to the cost and reject one 0.02 short.
                // Peek is looked up by name alone, so GetMethod throws AmbiguousMatchException if
                // a second Peek overload appears. Have is looked up with its (Player, float)
                // signature, which avoids that.
                bool fill = MagiaEnergyRules.HaveArg(5f) == 4.99f
                    && MagiaEnergyRules.CanTake(10f, 10f, 1f)
                    && !MagiaEnergyRules.CanTake(9.98f, 10f, 1f)
                    && typeof(MagiaEnergy).GetMethod("Have", BindingFlags.Static
                        | BindingFlags.NonPublic, null, new[] { typeof(Player), typeof(float) }, null) != null
                    && typeof(MagiaEnergy).GetMethod("Peek", BindingFlags.Static | BindingFlags.NonPublic) != null;
                return ok && fill;
            }

            /// <summary>
            /// Same reference check as BucketContract, with a threshold of 20 and a span of 30.
            /// Pool 35 at mult 1 gives logic 35.01 and a share of 15.01 / 30 ≈ 0.5003. Pool 140 at
            /// mult 2 gives 70.01, which clamps to 1.
            /// </summary>
            internal bool BucketEssence()
            {
                string why;
                bool b1 = MagiaEnergyRules.SelfTest(out why);
                foreach (float pool in new[] { 0f, 19.99f, 20f, 35f, 50f, 140f })
                    foreach (float mult in new[] { 0.5f, 1f, 2f })
                    {
                        float logic = pool / mult + 0.01f;
                        float share = logic < 20f ? -1f : Mathf.Clamp01((logic - 20f) / 30f);
                        if (MagiaEnergyRules.Afford(pool, mult, 20f, 30f) != share) { b1 = false; }
                    }
                // Pay and Cap are name-only lookups, so each must remain a single non-public
                // static method.
                return b1 && MagiaEnergyRules.HaveArg(5f) == 4.99f && MagiaEnergyRules.CanTake(20f, 20f, 1f)
                    && !MagiaEnergyRules.CanTake(19.98f, 20f, 1f)
                    && typeof(MagiaEnergy).GetMethod("Pay", BindingFlags.Static | BindingFlags.NonPublic) != null
                    && typeof(MagiaEnergy).GetMethod("Cap", BindingFlags.Static | BindingFlags.NonPublic) != null;
            }

            /// <summary>
            /// Threshold 15, span 15. Pool 30 at mult 2 lands just over the threshold at 15.01,
            /// giving a share of 0.01 / 15 ≈ 0.00067. Pool 9.99 at mult 2 falls to about 5, which
            /// gives -1.
            /// </summary>
            internal bool BucketFlame()
            {
                string why;
                bool b1 = MagiaEnergyRules.SelfTest(out why);
                foreach (float pool in new[] { 0f, 9.99f, 15f, 22.5f, 30f, 140f })
                    foreach (float mult in new[] { 0.5f, 1f, 2f })
                    {
                        float logic = pool / mult + 0.01f;
                        float share = logic < 15f ? -1f : Mathf.Clamp01((logic - 15f) / 15f);
                        if (MagiaEnergyRules.Afford(pool, mult, 15f, 15f) != share) { b1 = false; }
                    }
                return b1 && MagiaEnergyRules.HaveArg(5f) == 4.99f && MagiaEnergyRules.CanTake(15f, 15f, 1f)
                    && !MagiaEnergyRules.CanTake(14.98f, 15f, 1f)
                    && typeof(MagiaEnergy).GetMethod("HaveRaw", BindingFlags.Static | BindingFlags.NonPublic) != null;
            }

            /// <summary>
            /// Checks the validation self-test, the capped done-lists, owner apply with a NaN
            /// amount, finiteness helpers, the validation config entry and DelAllAllowed.
            /// </summary>
            internal bool BucketTrade()
            {
                string why;
                bool ok = MagiaTxRules.ValidationSelfTest(out why);
                // The reason is logged only on failure. The null-conditional call skips logging
                // when the plugin log is not yet set.
                if (!ok) MagiaRunicznaPlugin.Log?.LogWarning("0.40.192 SMOKE: " + why);
                string dC = "";
                // Appends ids 9001..9030 with a cap of 12, so 12 entries must remain. The checks
                // below expect 9030 kept and 9018 gone, so the oldest 18 are dropped.
                for (int i = 1; i <= 30; i++) dC = MagiaTxRules.DoneAdd(dC, 9000L + i, 'p', 12);
                string dR = "";
                // The station list has no explicit cap argument, yet 70 appends must leave 64
                // entries. That drops 9001..9006, which is why 9006 must be missing and 9007
                // present.
                for (int i = 1; i <= 70; i++) dR = MagiaRuneStationPiece.DoneAdd(dR, 9000L + i, 'p');
                // A NaN amount must leave the value at 120 and report a flow of 0 through a1.
                float check = MagiaTxRules.OwnerApply(120f, "", 5L, 1L, float.NaN,
                    v2 => Mathf.Clamp(v2, 0f, 400f), out float a1, out bool b1, out string c1);
                // For DelAllAllowed, third and fourth arguments of 6 and 5 must be refused, while
                // 5 and 5 must be allowed, as must all-zero ids. The bucket also requires
                // ValidationOn to be true at run time, not only its default.
                return ok
                    && dC.Split(',').Length == 12 && dR.Split(',').Length == 64
                    && MagiaRuneStationPiece.DoneFind(dR, 9006L) == 0
                    && MagiaRuneStationPiece.DoneFind(dR, 9007L) == 'p'
                    && MagiaRuneStationPiece.DoneFind(dC, 9030L) == 'p'
                    && MagiaRuneStationPiece.DoneFind(dC, 9018L) == 0
                    && check == 120f && a1 == 0f
                    && !MagiaTxRules.IsFinite(float.NaN) && !MagiaTxRules.IsFinite(float.PositiveInfinity)
                    && MagiaTxRules.IsFinite(0f)
                    && MagiaTx.ValidationCfg != null
                    && MagiaTx.ValidationCfg.Definition.Key == "TxWalidacjaV1"
                    && (bool)MagiaTx.ValidationCfg.DefaultValue && MagiaTx.ValidationOn
                    && MagiaTx.Finite(5f) && !MagiaTx.Finite(float.NaN)
                    && !MagiaTxRules.DelAllAllowed(true, 77L, 6L, 5L)
                    && MagiaTxRules.DelAllAllowed(true, 77L, 5L, 5L)
                    && MagiaTxRules.DelAllAllowed(true, 0L, 0L, 5L);
            }

            /// <summary>
            /// Checks the seal self-test, a simulated seal pour, a sender round trip and an
            /// idempotent owner apply at the clamp ceiling, plus the Pertho config entry.
            /// </summary>
            internal bool BucketSeal()
            {
                string why;
                bool ok = MagiaTxRules.SealSelfTest(out why);
                if (!ok) MagiaRunicznaPlugin.Log?.LogWarning("0.40.191 SMOKE: " + why);
                TxSealPour seal = new TxSealPour();
                int n = 0;
                int last = 0;
                // Sixty steps with time i/60 (0 to 59/60). Only steps that report completion
                // update last, and at least one must report a count of 1 or more.
                for (int i = 0; i < 60; i++) if (seal.Step(1L, 0f, 0.015f, 12f, i / 60f, out n)) last = n;
                // The queued 1 must come back from Poll at time 0 with an index. Acknowledging
                // that index must succeed and clear Pending.
                TxSender sender = new TxSender(77L);
                sender.Add(1f);
                bool poll = sender.Poll(0f, out long idx, out float v)
                    && v == 1f;
                bool ack = sender.OnAck(idx, false) && !sender.Pending;
                // Starting from 695 with an amount of 20 and a clamp to 0..700, the expected
                // result is exactly the ceiling, 700.
                float floor = MagiaTxRules.OwnerApply(695f, "", 5L, 1L, 20f,
                    v2 => Mathf.Clamp(v2, 0f, 700f), out float flow0, out bool act0, out string id0);
                // Feeds the id from the first call back in with identical arguments. The value
                // must stay at 700, and act0, which is now overwritten by this second call, must
                // be true.
                float shown = MagiaTxRules.OwnerApply(floor, id0, 5L, 1L, 20f,
                    v2 => Mathf.Clamp(v2, 0f, 700f), out flow0, out act0, out string id1);
                return ok && last >= 1 && poll && ack
                    && floor == 700f && shown == 700f && act0
                    && MagiaTx.PerthoCfg != null
                    && MagiaTx.PerthoCfg.Definition.Key == "TransakcjePerthoV1"
                    && (bool)MagiaTx.PerthoCfg.DefaultValue && MagiaTx.PerthoOn;
            }

            /// <summary>
            /// Two Set calls must leave the callback holding only the last value, 9.5, with no
            /// transaction left pending.
            /// </summary>
            internal bool BucketPour()
            {
                string why;
                bool ok = MagiaTxRules.SelfTest(out why);
                if (!ok) MagiaRunicznaPlugin.Log?.LogWarning("0.40.190 SMOKE: " + why);
                float got = -1f;
                // NonNeg is the validator. The callback captures the applied value in got so the
                // check can read it.
                var c = new CirclePour("x", "y", CirclePour.NonNeg, v => got = v, "smoke");
                c.Set(4f);
                c.Set(9.5f);
                return ok
                    && MagiaTx.CirclesCfg != null
                    && MagiaTx.CirclesCfg.Definition.Key == "TransakcjeKregowV1"
                    && (bool)MagiaTx.CirclesCfg.DefaultValue && MagiaTx.CirclesOn
                    && got == 9.5f && !c.TxPending
                    && MagiaPourNet.Smoke();
            }

            /// <summary>
            /// The body runs as an immediately invoked lambda. It adds and removes a named burden
            /// on the global MagiaEnergy state.
            /// </summary>
            internal bool BucketPanel()
            {
                return ((Func<bool>)(() =>
                {
                    string why;
                    bool ok = MagiaEnergyRules.SelfTest(out why);
                    // Burden must read exactly 3 afterwards, so the check assumes no other hold is
                    // active when it runs.
                    MagiaEnergy.Hold("smoke", 3f, GraceMode.Decay);
                    bool emergency = MagiaEnergy.Burden == 3f;
                    MagiaEnergy.Release("smoke");
                    // Take with a null player must yield 0, and Spend of a zero cost must succeed.
                    // The scope config default is 6, while Scope must currently read 0.
                    ok = ok && emergency && MagiaEnergy.Burden == 0f
                        && MagiaEnergy.Scope == 0 && MagiaEnergy.IsEitr
                        && MagiaEnergy.ScopeCfg != null
                        && MagiaEnergy.ScopeCfg.Definition.Key == "EnergiaZakresV1"
                        && (int)MagiaEnergy.ScopeCfg.DefaultValue == 6
                        && MagiaEnergy.Take(null, 10f, EnergyUse.Cast) == 0f
                        && MagiaEnergy.Spend(0f, EnergyUse.Cast);
                    return ok;
                }))();
            }

            /// <summary>
            /// Checks that both hold labels fit on screen, and checks the bar height limit, at four
            /// resolutions.
            /// </summary>
            internal bool BucketHoldBar()
            {
                const string pour = "przelew (puść wcześniej = Biorca/Dawca)";
                const string altar = "dolewanie do ołtarza (puść wcześniej = panel)";
                foreach (int[] res in new[] { new[] { 1024, 768 }, new[] { 1920, 1080 }, new[] { 2560, 1440 }, new[] { 3840, 2160 } })
                {
                    // UI scale follows screen height: 768 gives 0.711, which clamps to 0.75; 1080
                    // gives 1; 1440 gives about 1.333; 2160 gives 2.
                    float scale = Mathf.Clamp(res[1] / 1080f, 0.75f, 2f);
                    if (!MagiaEHoldRules.Fits(pour, scale, res[0]) || !MagiaEHoldRules.Fits(altar, scale, res[0])
                        || MagiaEHoldRules.BarHeight(scale) > 4.5f * scale) return false;
                }
                // Frac of 0.3 s into a 0.6 s hold must be 0.5. Frac of 1 s must be exactly 1, so
                // an overlong hold is capped instead of reaching 1.67.
                return MagiaEHoldRules.FillSaturation() <= 0.36f
                    && Mathf.Approximately(MagiaEHold.Frac(0.3f, 0.6f), 0.5f)
                    && MagiaEHold.Frac(1f, 0.6f) == 1f
                    && pour.Contains("przelew") && pour.Contains("Biorca/Dawca");
            }

            internal bool BucketKeyBarStation()
            {
                // Visibility is false only when both flags are true. A null StationNoCover counts
                // as passing, so the check works before config binding.
                return !MagiaKeyBarRules.Visible(true, true) && MagiaKeyBarRules.Visible(true, false)
                    && MagiaKeyBarRules.Visible(false, true)
                    && (MagiaKeyBar.StationNoCover == null || MagiaKeyBar.StationNoCover.Value);
            }

            /// <summary>
            /// Checks the panel visibility truth table, then checks that both panels stay inside
            /// the screen with a 0.5 px tolerance. The tested resolutions include 1024x737 and the
            /// ultrawide 3440x1440.
            /// </summary>
            internal bool BucketKeyBarPanels()
            {
                // Of the four sampled cases, true with false/true and true with true/false hide
                // the panels, while true/false/false and false/true/true show them.
                if (MagiaKeyBarRules.PanelsVisible(true, true, false) || MagiaKeyBarRules.PanelsVisible(true, false, true)
                    || !MagiaKeyBarRules.PanelsVisible(true, false, false) || !MagiaKeyBarRules.PanelsVisible(false, true, true))
                    return false;
                foreach (int[] res in new[] { new[] { 1024, 737 }, new[] { 1920, 1080 }, new[] { 2560, 1440 }, new[] { 3440, 1440 } })
                {
                    MagiaKeyBarRules.PillarPanel(res[0], res[1], out float px, out float py, out float pw, out float ph);
                    MagiaKeyBarRules.AltarPanel(res[0], res[1], out float ax, out float ay, out float aw, out float ah);
                    if (px < 0f || py < 0f || px + pw > res[0] + 0.5f || py + ph > res[1] + 0.5f
                        || ax < 0f || ay < 0f || ax + aw > res[0] + 0.5f || ay + ah > res[1] + 0.5f)
                        return false;
                }
                return MagiaKeyBar.PanelNoCover == null || MagiaKeyBar.PanelNoCover.Value;
            }

            internal bool BucketGlyphShape()
            {
                string why;
                return MagiaGlyphShape.SelfTest(out why);
            }

            internal bool BucketGlyphLive()
            {
                string why;
                return MagiaGlyphPlace.Smoke() && MagiaGlyphSnap.Smoke() && MagiaGlyphLive.Smoke()
                    && MagiaGlyphShape.SelfTest(out why);
            }

            internal bool BucketGlyphData()
            {
                string why;
                return MagiaGlyphRules.Smoke() && MagiaGlyphData.Smoke() && MagiaGlyphShape.SelfTest(out why);
            }

            internal bool BucketGlyphPlace()
            {
                return MagiaGlyphPlace.Smoke();
            }

            internal bool BucketGlyphTutorial()
            {
                return MagiaGlyphPlace.Smoke() && GrimuarUI.GlyphTutorialSmoke();
            }

            internal bool BucketTutorials()
            {
                return GrimuarUI.TutorialSmoke() && GrimuarUI.GlyphTutorialSmoke();
            }

            /// <summary>
            /// Besides the placement and icon smokes, this pins the glyph code for index 2, the
            /// display name of the Circle kind, the count of 17 kinds and Raidho registration.
            /// </summary>
            internal bool BucketGlyphIcon()
            {
                return MagiaGlyphPlace.Smoke() && MagiaGlyphIcon.Smoke()
                    && MagiaMyCircles.GlyphCode(2) == -12
                    && MagiaMyCircles.GlyphName(GlyphKind.Circle) == "Koło"
                    && MagiaMyCircles.KindCount == 17 && MagiaMyCircles.RaidhoRegistered;
            }

            /// <summary>
            /// Only the placement smoke can fail here. The second operand is true whenever All is
            /// non-null.
            /// </summary>
            internal bool BucketGlyphWorld()
            {
                return MagiaGlyphPlace.Smoke() && MagiaGlyphWorld.All.Count >= 0;
            }

            internal bool BucketGlyphPlaceRepeat()
            {
                return MagiaGlyphPlace.Smoke();
            }

            internal bool BucketPozogaSmall()
            {
                return MagiaBindrune.PozogaSmallSmoke();
            }

            /// <summary>
            /// With presence 0, Alpha scales the base by 0.3: 0.38 gives 0.114, 0.55 gives 0.165
            /// and 0.396 gives 0.1188. All of these stay above the 0.06 floor. With presence 1, the
            /// base comes back unchanged. Mul returns the first argument at presence 0 and 1 at
            /// presence 1: 0.28 × 0.6 = 0.168.
            /// </summary>
            internal bool BucketPresenceAlpha()
            {
                return Mathf.Abs(CirclePresence.Alpha(0.38f, 0.3f, 0f, 0.06f) - 0.114f) < 0.001f
                    && CirclePresence.Alpha(0.38f, 0.3f, 1f, 0.06f) == 0.38f
                    && Mathf.Abs(CirclePresence.Alpha(0.55f, 0.3f, 0f, 0.06f) - 0.165f) < 0.001f
                    && Mathf.Abs(CirclePresence.Alpha(0.396f, 0.3f, 0f, 0.06f) - 0.1188f) < 0.001f
                    && CirclePresence.Alpha(0.396f, 0.3f, 1f, 0.06f) == 0.396f
                    && Mathf.Abs(0.2f * CirclePresence.Mul(0.3f, 0f) - 0.06f) < 0.001f
                    && Mathf.Abs(0.3f * CirclePresence.Mul(0.3f, 0f) - 0.09f) < 0.001f
                    && 0.3f * CirclePresence.Mul(0.3f, 1f) == 0.3f
                    && Mathf.Abs(0.28f * CirclePresence.Mul(0.6f, 0f) - 0.16800001f) < 0.001f
                    && CirclePresence.Mul(0.6f, 1f) == 1f
                    && Mathf.Max(0.2f, 0.7f) == 0.7f
                    && CirclePresenceCfg.Bound;
            }

            internal bool BucketShipPin()
            {
                return MagiaShipPinSmoke.Jitter();
            }

            internal bool BucketPresenceFloor()
            {
                // AlphaFloored(0.06, 0.5, 0.06) must stay 0.06 instead of dropping to 0.03.
                // GlyphMul(0.55, 0.3) keeps 0.55, and GlyphMul(1, 0.3) keeps 1.
                bool math = Mathf.Abs(CirclePresence.Alpha(0.95f, 0.3f, 0f, 0.06f) - 0.285f) < 0.001f
                    && CirclePresence.Alpha(0.95f, 0.3f, 1f, 0.06f) == 0.95f
                    && Mathf.Abs(CirclePresence.Alpha(0.55f, 0.3f, 0f, 0.06f) - 0.165f) < 0.001f
                    && CirclePresence.Alpha(0.85f, 0.3f, 1f, 0.06f) == 0.85f
                    && CirclePresenceRules.AlphaFloored(0.06f, 0.5f, 0.06f) == 0.06f
                    && Mathf.Abs(0.07f * CirclePresenceRules.Mul(0.5f, 0f) - 0.035f) < 0.001f
                    && Mathf.Abs(0.12f * CirclePresenceRules.Mul(0.5f, 0f) - 0.06f) < 0.001f
                    && CirclePresenceRules.GlyphMul(CirclePresenceRules.Mul(0.55f, 0f), 0.3f) == 0.55f
                    && CirclePresenceRules.GlyphMul(CirclePresenceRules.Mul(0.55f, 1f), 0.3f) == 1f;
                // The AimedAt probe runs only when there is no local player, where it must report
                // false for the origin.
                return math
                    && (Player.m_localPlayer != null || !CirclePresence.AimedAt(Vector3.zero, 18f))
                    && CirclePresenceCfg.Bound;
            }

            internal bool BucketPresenceScale()
            {
                // Scale(0.5, 0.3) must be 0.5. AlphaFloored with a zero floor is a plain product:
                // 0.2 × 0.3 = 0.06 and 0.22 × 0.3 = 0.066. A true first flag in RingVisPresence
                // forces 1 even at presence 0. Otherwise the third argument passes through.
                return Mathf.Abs(CirclePresenceRules.Scale(0.5f, 0.3f) - 0.5f) < 0.001f
                    && CirclePresenceRules.Mul(0.5f, 0f) == 0.5f
                    && CirclePresenceRules.Mul(0.5f, 1f) == 1f
                    && Mathf.Abs(CirclePresenceRules.AlphaFloored(0.2f, 0.3f, 0f) - 0.06f) < 0.001f
                    && Mathf.Abs(CirclePresenceRules.AlphaFloored(0.22f, 0.3f, 0f) - 0.066f) < 0.001f
                    && RuneCircleCore.RingVisPresence(false, 999f, 0.7f) == 0.7f
                    && RuneCircleCore.RingVisPresence(true, 999f, 0f) == 1f
                    && RuneCircleCore.RingVisPresence(false, 999f, 0f) == 0f
                    && CirclePresenceCfg.Bound;
            }

            internal bool BucketPresenceStep()
            {
                float up = 0f;
                // Fifteen steps of 0.01 (0.15 s) must reach within 0.001 of 1.
                for (int i = 0; i < 15; i++) up = CirclePresenceRules.Step(up, 1f, 0.01f);
                float down = 1f;
                // Falling from 1 to 0 is given sixty steps (0.6 s) to get below 0.001.
                for (int i = 0; i < 60; i++) down = CirclePresenceRules.Step(down, 0f, 0.01f);
                // A fresh instance ticked without a player must return 0. Where a player exists,
                // the check is skipped.
                bool idle = Player.m_localPlayer != null
                    || new CirclePresence(true).Tick(Vector3.zero, 5f, Vector3.zero, 0, 0L, true) == 0f;
                // AlphaFloored(0.252, 0.3, 0.06) gives 0.0756, which is above the floor. A base of
                // 0.04, already below the 0.06 floor, must come back as 0.04 and not be raised.
                // GlyphMul lifts 0.1 to 0.3. In the band checks, distance 5 sits on radius 5,
                // while distance 0 (centre) is outside the ring band yet counts as in-or-on for
                // enemies, and 7 counts as out.
                return CirclePresenceRules.Mul(0.3f, 0f) == 0.3f
                    && CirclePresenceRules.Mul(0.3f, 1f) == 1f
                    && Mathf.Abs(CirclePresenceRules.Scale(0.55f, 0.3f) - 0.55f) < 0.001f
                    && CirclePresenceRules.Scale(0.3f, 1f) == 1f
                    && Mathf.Abs(CirclePresenceRules.AlphaFloored(0.252f, 0.3f, 0.06f) - 0.0756f) < 0.001f
                    && CirclePresenceRules.AlphaFloored(0.04f, 0.3f, 0.06f) == 0.04f
                    && CirclePresenceRules.GlyphMul(0.1f, 0.3f) == 0.3f
                    && CirclePresenceRules.InCircleBand(5f, 5f, 1.2f, 0.4f)
                    && !CirclePresenceRules.InCircleBand(0f, 5f, 1.2f, 0.4f)
                    && CirclePresenceRules.EnemyInOrOn(0f, 5f, 0.6f, 0.4f)
                    && !CirclePresenceRules.EnemyInOrOn(7f, 5f, 0.6f, 0.4f)
                    && Mathf.Abs(up - 1f) < 0.001f && down < 0.001f
                    && CirclePresenceCfg.Bound
                    && CirclePresenceCfg.Rest >= 0.1f && CirclePresenceCfg.Rest <= 1f
                    && RuneCircleCore.RingVisPresence(false, 999f, 0f) == 0f
                    && RuneCircleCore.RingVisPresence(false, 999f, 1f) == 1f
                    && idle;
            }

            /// <summary>
            /// Uses non-short-circuit &amp;, so every group below, including MagiaRuneColor.Smoke,
            /// is evaluated even after an earlier group fails. Colours are compared within 0.01.
            /// </summary>
            internal bool BucketGeboColor()
            {
                // Index 0 and -1 fall back to the mode colour. Index -1 is drawn filled in both
                // modes without an outline, while 5 is outlined but not filled in the false mode.
                Color look = RuneOfGebo.GeboZone.LookColor(3, false);
                bool ok = MagiaRuneColor.Smoke()
                    & (Mathf.Abs(look.r - 0.827451f) < 0.01f && Mathf.Abs(look.g - 0.6784314f) < 0.01f)
                    & (RuneOfGebo.GeboZone.LookColor(0, true) == RuneOfGebo.GeboZone.ModeColor(true)
                        && RuneOfGebo.GeboZone.LookColor(0, false) == RuneOfGebo.GeboZone.ModeColor(false)
                        && RuneOfGebo.GeboZone.LookColor(-1, false) == RuneOfGebo.GeboZone.ModeColor(false))
                    & (RuneOfGebo.GeboZone.FilledLook(-1, true) && RuneOfGebo.GeboZone.FilledLook(-1, false)
                        && !RuneOfGebo.GeboZone.OutlineLook(-1, false))
                    & (RuneOfGebo.GeboZone.FilledLook(0, true) && !RuneOfGebo.GeboZone.FilledLook(5, false)
                        && RuneOfGebo.GeboZone.OutlineLook(0, false) && RuneOfGebo.GeboZone.OutlineLook(5, false)
                        && !RuneOfGebo.GeboZone.OutlineLook(5, true))
                    & RuneOfGebo.GeboZone.OutlinePoints().Length == 12;
                // With a count of 0, the hover colour must match the count-less overload in red
                // and blue. At count 8, red must be the same for both flags.
                Color hover = MagiaPillarPiece.HoverGeboColor(false, 0);
                Color plain = MagiaPillarPiece.HoverGeboColor(false);
                return ok & (Mathf.Abs(hover.r - plain.r) < 0.0001f && Mathf.Abs(hover.b - plain.b) < 0.0001f
                    && Mathf.Abs(MagiaPillarPiece.HoverGeboColor(true, 8).r - 0.98039216f) < 0.01f
                    && Mathf.Abs(MagiaPillarPiece.HoverGeboColor(false, 8).r - 0.98039216f) < 0.01f);
            }

            internal bool BucketLightGlow()
            {
                return RuneOfLight.LightAreaFx.GlowSmoke();
            }

            internal bool BucketThurisazPresence()
            {
                float up = 0f;
                // Same timing contract as the circle presence: a 0.15 s rise and a 0.6 s fall.
                for (int i = 0; i < 15; i++) up = RuneOfThurisaz.ThurisazPresence.Step(up, 1f, 0.01f);
                float down = 1f;
                for (int i = 0; i < 60; i++) down = RuneOfThurisaz.ThurisazPresence.Step(down, 0f, 0.01f);
                // Multiplier maps presence 0 to 1 and presence 1 to 2. Looking is true at 5
                // against a limit of 10 and false at 13.
                return RuneOfThurisaz.ThurisazPresence.Multiplier(0f) == 1f
                    && RuneOfThurisaz.ThurisazPresence.Multiplier(1f) == 2f
                    && Mathf.Abs(up - 1f) < 0.001f && down < 0.001f
                    && RuneOfThurisaz.ThurisazPresence.InBand(0f, 1f, 4f, 0.55f, 0.4f, 0.6f)
                    && !RuneOfThurisaz.ThurisazPresence.InBand(0f, 2f, 4f, 0.55f, 0.4f, 0.6f)
                    && RuneOfThurisaz.ThurisazPresence.Looking(5f, 10f)
                    && !RuneOfThurisaz.ThurisazPresence.Looking(13f, 10f);
            }

            internal bool BucketThurisazPlacement()
            {
                // The crosshair is used at 0.9 but not at 1.1. A value of 0.7 counts as floor
                // while 0.1 does not. Without the flag, snap tolerance lies between 2.5 and 4.
                // With it, the tolerance lies between 5 and 7. The piece layer must exist.
                return RuneOfThurisaz.ThurisazPlacement.UseCrosshair(0.9f)
                    && !RuneOfThurisaz.ThurisazPlacement.UseCrosshair(1.1f)
                    && RuneOfThurisaz.ThurisazPlacement.IsFloor(0.7f)
                    && !RuneOfThurisaz.ThurisazPlacement.IsFloor(0.1f)
                    && RuneOfThurisaz.ThurisazPlacement.AcceptSnap(102.5f, 100f, false)
                    && !RuneOfThurisaz.ThurisazPlacement.AcceptSnap(104f, 100f, false)
                    && RuneOfThurisaz.ThurisazPlacement.AcceptSnap(105f, 100f, true)
                    && !RuneOfThurisaz.ThurisazPlacement.AcceptSnap(107f, 100f, true)
                    && LayerMask.NameToLayer("piece") >= 0;
            }

            internal bool BucketPozogaYoung()
            {
                return MagiaBindrune.PozogaYoungSmoke();
            }

            internal bool BucketPozogaSix()
            {
                return MagiaBindrune.PozogaSixSmoke();
            }

            internal bool BucketThurisazWall()
            {
                return RuneOfThurisaz.ThurisazWallFx.WallSmoke();
            }

            internal bool BucketTutorial()
            {
                return GrimuarUI.TutorialSmoke();
            }

            internal bool BucketStaminaRegen()
            {
                // For each max stamina, the edge is 30%: 100 gives 30 and 300 gives 90. At the
                // edge the multiplier is 1. Half a point below it, the multiplier is 1.5, so the
                // boost starts strictly below 30%.
                foreach (float max in new[] { 100f, 150f, 200f, 250f, 300f })
                {
                    float edge = max * 3f / 10f;
                    if (MagiaAmuletPassive.StaminaRegenMul(false, true, edge, max) != 1f) return false;
                    if (!Mathf.Approximately(MagiaAmuletPassive.StaminaRegenMul(false, true, edge - 0.5f, max), 1.5f)) return false;
                }
                return true;
            }

            internal bool BucketSkyGate()
            {
                // Bindrune 26 must carry this name and this rune pair, and must appear in Dagaz's
                // Grimuar text and in the bindrune list for Light. The cost and cooldown config
                // keys are pinned, and the default cost is 300.
                return MagiaBindrune.Name(26) == "Brama Nieba"
                    && MagiaBindrune.Pair(26) == "Dagaz + Sowilo"
                    && MagiaBindrune.GrimuarText(MagiaRuneId.Dagaz).StartsWith("Brama Nieba")
                    && !MagiaBindrune.GrimuarText(MagiaRuneId.Dagaz).Contains("Przeskok")
                    && GrimuarUI.BindrunesText(MagiaRuneId.Light).Contains("Brama Nieba")
                    && MagiaBindrune.SunCost.Definition.Key == "PrzeskokSloncaKosztEitrV1"
                    && MagiaBindrune.SunCooldown.Definition.Key == "PrzeskokSloncaOdnowienieSekundyV1"
                    && (float)MagiaBindrune.SunCost.DefaultValue == 300f;
            }

            internal bool BucketBindCards()
            {
                // At scales 1 and 1.55, an empty card must still fit the glyph plus 40. For 900
                // text, the card must exceed the text by at least 106 × scale. Height must grow
                // strictly between 300 and 301.
                foreach (float scale in new[] { 1f, 1.55f })
                {
                    if (GrimuarUI.BindCardHeight(0f, scale) < GrimuarUI.BindGlyphSize(scale) + 40f) return false;
                    if (GrimuarUI.BindCardHeight(900f, scale) - 106f * scale < 900f) return false;
                    if (GrimuarUI.BindCardHeight(300f, scale) >= GrimuarUI.BindCardHeight(301f, scale)) return false;
                }
                // Bindrune ids follow the 24 rune ids, so stroke entry i maps to id 24 + i. Each
                // must resolve to a two-rune pair whose first rune has Grimuar text.
                for (int i = 0; i < MagiaRuneGlyphTable.BindStrokes.Length; i++)
                {
                    MagiaRuneId[] pair = GrimuarUI.BindPair(24 + i);
                    if (pair.Length != 2 || string.IsNullOrEmpty(MagiaBindrune.GrimuarText(pair[0]))) return false;
                }
                return true;
            }

            internal bool BucketPozogaWorld()
            {
                return MagiaBindrune.PozogaWorldSmoke();
            }

            internal bool BucketPozoga()
            {
                return MagiaBindrune.PozogaSmoke();
            }

            internal bool BucketMannaz()
            {
                // The Mannaz description must mention 60 m, and an uncharged radius must still be
                // at least 10.
                return MagiaAmuletPassive.Describe(MagiaRuneId.Mannaz).Contains("60 m")
                    && RuneOfMannaz.RuneOfMannazPlugin.RadiusForCharge(0f) >= 10f;
            }

            internal bool BucketHoldDefaults()
            {
                // All three hold delays default to 0.6 s, and the portal key carries the V3
                // suffix. Controls text uses a decimal comma, and no book text may contain the 0,3
                // phrase.
                return (float)RuneOfRaidho.RuneOfRaidhoPlugin.PortalHoldE.DefaultValue == 0.6f
                    && (float)RuneOfAnsuz.RuneOfAnsuzPlugin.FocusSeconds.DefaultValue == 0.6f
                    && (float)RuneOfUruz.RuneOfUruzPlugin.PourHoldDelay.DefaultValue == 0.6f
                    && RuneOfRaidho.RuneOfRaidhoPlugin.PortalHoldE.Definition.Key.EndsWith("V3")
                    && GrimuarUI.ControlsOf(MagiaRuneId.Eihwaz).Contains("0,6")
                    && !GrimuarUI.AllBookText().Contains("E przez 0,3");
            }

            internal bool BucketPanelClose()
            {
                // In the four sampled cases, Rule equals first && (second || third).
                return MagiaPanelClose.Rule(true, false, true) && MagiaPanelClose.Rule(true, true, false)
                    && !MagiaPanelClose.Rule(false, true, true) && !MagiaPanelClose.Rule(true, false, false);
            }

            internal bool BucketHoldFrac()
            {
                return (float)RuneOfRaidho.RuneOfRaidhoPlugin.PortalHoldE.DefaultValue == 0.6f
                    && (float)RuneOfAnsuz.RuneOfAnsuzPlugin.FocusSeconds.DefaultValue == 0.6f
                    && (float)RuneOfUruz.RuneOfUruzPlugin.PourHoldDelay.DefaultValue == 0.6f
                    && Mathf.Approximately(MagiaEHold.Frac(0.3f, 0.6f), 0.5f)
                    && MagiaEHold.Frac(1f, 0.6f) == 1f
                    && GrimuarUI.ControlsOf(MagiaRuneId.Ansuz).Contains("E przytrzymaj");
            }

            internal bool BucketPlaceWithE()
            {
                // PlaceOnRelease is true for (true, 0.3) and false for (false, 2). NextWallMode is
                // false only when both arguments are true. The controls text of each of these
                // three runes must say "naciśnij E".
                return MagiaKeyBar.PlaceWithE()
                    && RuneOfIngwaz.IngwazCaster.PlaceOnRelease(true, 0.3f)
                    && !RuneOfIngwaz.IngwazCaster.PlaceOnRelease(false, 2f)
                    && RuneOfGebo.GeboCaster.PlaceOnRelease(true, 0.3f)
                    && !RuneOfGebo.GeboCaster.PlaceOnRelease(false, 2f)
                    && RuneOfThurisaz.RuneCaster.NextWallMode(false, true)
                    && !RuneOfThurisaz.RuneCaster.NextWallMode(true, true)
                    && RuneOfThurisaz.RuneCaster.NextWallMode(true, false)
                    && GrimuarUI.ControlsOf(MagiaRuneId.Ingwaz).Contains("naciśnij E")
                    && GrimuarUI.ControlsOf(MagiaRuneId.Gebo).Contains("naciśnij E")
                    && GrimuarUI.ControlsOf(MagiaRuneId.Thurisaz).Contains("naciśnij E");
            }

            internal bool BucketBreakTexts()
            {
                return GrimuarUI.BreakTextsHold();
            }

            internal bool BucketTutorialRepeat()
            {
                return GrimuarUI.TutorialSmoke();
            }

            /// <summary>
            /// Checks size, mip chain and trilinear filtering for bindrune glyphs, one rune
            /// texture, its book sprite, four inventory icon tiers and the display icons of all 24
            /// runes.
            /// </summary>
            internal bool BucketTextures()
            {
                for (int i = 0; i < MagiaRuneGlyphTable.BindStrokes.Length; i++)
                {
                    Texture2D glyph = MagiaBindrune.GlyphTexture(24 + i);
                    // Glyph textures must be 512 square with at least two mip levels.
                    if (glyph == null || glyph.width != 512 || glyph.height != 512 || glyph.mipmapCount < 2
                        || glyph.filterMode != FilterMode.Trilinear) return false;
                    // Counts pixels with red strictly between 40 and 230, which are intermediate
                    // edge shades. At least 800 are required. GetPixels32 needs the texture to be
                    // readable on the CPU.
                    int edge = 0;
                    foreach (Color32 px in glyph.GetPixels32())
                        if (px.r > 40 && px.r < 230) edge++;
                    if (edge < 800) return false;
                }
                Texture2D rune = MagiaRuneGlyphs.Texture(MagiaRuneId.Kenaz);
                if (rune == null || rune.width != 256 || rune.mipmapCount < 2) return false;
                Sprite book = MagiaBookIcon.For(MagiaRuneId.Kenaz, true);
                if (book == null || book.texture.width != 256 || book.texture.height != 256
                    || book.texture.mipmapCount < 2 || book.texture.filterMode != FilterMode.Trilinear) return false;
                for (int tier = 1; tier <= 4; tier++)
                {
                    // Tiers 1 to 4 each build a 256 px icon from the Kenaz texture.
                    Sprite icon = SharedRuneItemVisual.MakeInventoryIcon(tier, rune, Color.white, 256);
                    if (icon == null || icon.texture.width != 256 || icon.texture.mipmapCount < 2
                        || icon.texture.filterMode != FilterMode.Trilinear) return false;
                }
                // Ids 0 to 23 are cast directly to MagiaRuneId, so these rune ids must occupy that
                // contiguous range.
                for (int id = 0; id < 24; id++)
                {
                    Texture2D display = MagiaRuneDisplay.Icon((MagiaRuneId)id);
                    if (display == null || display.width < 256 || display.mipmapCount < 2
                        || display.filterMode != FilterMode.Trilinear) return false;
                }
                return true;
            }
        }
    }
}
