/*
 * Drives the local player's engineer weapons each frame and holds the geometry helpers for the
 * wall meshes. The mesh helpers give a warm metal colour from position, a distance field to gold
 * inlay segments plus a ring, and the nearest point on a triangle list. TickCombat reads the
 * weapon kind from the right hand, or the left hand if the right gives none, and sends control to
 * one of several branches: a charged salvo fired as a needle series (4), a held beam (5), handlers
 * for 7–9, a hammer charge (6), or cooldown-gated single shots (1, 2). Every shot path pays
 * through TrySpend against free Flow, and the static s_* fields hold each weapon's heat, cooldowns
 * and charge state between frames. TickHeat decays idle heat and republishes the holds.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using Jotunn.Extensions;
using Jotunn.Managers;
using UnityEngine;
using MR = MagiaRuniczna.MagiaEngineer946Rules;
using Rules = MagiaRuniczna.MagiaEngineer957Rules;
using R956 = MagiaRuniczna.MagiaEngineer956Rules;

namespace MagiaRuniczna
{
    internal static partial class MagiaEngineer946
    {
        #region Wall meshes

        /// <summary>
        /// A segment from A to B whose width runs from T0 to T1 and whose flow runs from F0 to F1
        /// along it; EvalField interpolates both with the same parameter as the closest point.
        /// </summary>
        private struct GoldSeg
        {
            public Vector3 A;
            public Vector3 B;
            public float T0;
            public float T1;
            public float F0;
            public float F1;
        }

        /// <summary>
        /// Colour depends only on position, so the same vertex always gets the same tint. Three
        /// sine patterns shift a base luminance of 0.15, a shadow term takes off up to 0.05, and
        /// the channels are weighted red over green over blue. At p = zero all sines are 0, the
        /// shadow is 0.035 and lum is 0.115, which gives roughly (0.165, 0.121, 0.087).
        /// </summary>
        private static Color WarmMetal(Vector3 p)
        {
            float sIn = Mathf.Sin(p.x * 37f + p.z * 11f) * Mathf.Sin(p.z * 29f - p.x * 7f);
            float sera = Mathf.Sin((p.x * 4.2f + p.y * 2.1f + p.z * 1.7f) * 2f * Mathf.PI) * 0.5f
                + Mathf.Sin((p.x * 9.1f - p.z * 3.3f + p.y * 5.0f) * 2f * Mathf.PI) * 0.25f;
            float plamka = Mathf.Sin(p.x * 21.3f + p.z * 17.7f) * Mathf.Sin(p.y * 13.1f + p.x * 8.0f);
            float lum = 0.15f + 0.03f * sera + 0.012f * sIn + 0.008f * plamka;
            float cien = Mathf.Clamp((0.35f - sIn * 0.5f - plamka) * 0.10f, 0f, 0.05f);
            lum = Mathf.Clamp(lum - cien, 0.055f, 0.30f);
            return new Color(lum * 1.28f + 0.018f, lum * 1.00f + 0.006f, lum * 0.76f, 1f);
        }

        /// <summary>
        /// Finds the nearest feature, either a segment or the ring, and turns the distance into
        /// masks. Core is 1 on the centreline and falls to 0 at the feature's width. Lip is the
        /// band out to 1.85× width where outer is larger than core. Example: width 0.01 at distance
        /// 0.005 gives core = 0.5^1.15 ≈ 0.45, outer = 1 and lip ≈ 0.55.
        /// </summary>
        private static void EvalField(Vector3 p, List<GoldSeg> segs, float flowMax,
            out float core, out float lip, out float flow)
        {
            // The defaults remain only if no segment and no ring distance comes below 1000.
            float best = 1000f, bestW = 0.003f, bestF = 0f;
            for (int i = 0; i < segs.Count; i++)
            {
                GoldSeg s = segs[i];
                Vector3 ab = s.B - s.A;
                float denom = ab.sqrMagnitude;
                // Zero-length segments would divide by zero in the projection, so they are
                // skipped.
                if (denom < 0.000000000001f) continue;
                // Clamping keeps the projection inside the segment, and the same parameter
                // interpolates width and flow.
                float tShared = Mathf.Clamp01(Vector3.Dot(p - s.A, ab) / denom);
                Vector3 closest = s.A + ab * tShared;
                float dist = (p - closest).magnitude;
                if (dist < best)
                {
                    best = dist;
                    bestW = Mathf.Lerp(s.T0, s.T1, tShared);
                    bestF = Mathf.Lerp(s.F0, s.F1, tShared);
                }
            }
            // Horizontal distance from the ring centre (0, GoldCz); height does not enter it.
            float radius = Mathf.Sqrt((p.x - 0f) * (p.x - 0f) + (p.z - GoldCz) * (p.z - GoldCz));
            bool inShieldRect = p.y >= GoldFaceY && p.z >= -0.486f && p.z <= 0.270f
                && Mathf.Abs(p.x) <= 0.1294f;
            float dRing = Mathf.Abs(radius - GoldRingR);
            if (!inShieldRect)
            {
                // Outside the rectangle the ring distance is pushed outward, for example by 0.18
                // at y = 0.50. That is far beyond the ring's 0.0086 width, so the ring leaves no
                // mark there.
                dRing += (0.53999996f - p.y) * 2.5f + 0.080f;
            }
            if (dRing < best)
            {
                best = dRing;
                // The ring has a fixed width and no flow.
                bestW = 0.0086f;
                bestF = 0f;
            }
            core = Mathf.Pow(Mathf.Clamp01((bestW - best) / Mathf.Max(bestW, 1e-6f)), 1.15f);
            float outer = Mathf.Clamp01((bestW * 1.85f - best) / Mathf.Max(bestW * 0.85f, 1e-6f));
            lip = Mathf.Max(0f, outer - core);
            // The floor on flowMax avoids dividing by zero when no segment carries flow.
            flow = Mathf.Clamp01(bestF / Mathf.Max(flowMax, 0.0001f));
        }

        /// <summary>
        /// Checks every triangle, with entry i taken from each of tA, tB and tC, so the cost is
        /// linear in the triangle count. With empty lists, p itself is returned.
        /// </summary>
        private static Vector3 ClosestOnMesh(Vector3 p, List<Vector3> tA, List<Vector3> tB, List<Vector3> tC)
        {
            float best = 1e12f;
            Vector3 bestPt = p;
            for (int i = 0; i < tA.Count; i++)
            {
                Vector3 q = ClosestOnTri(p, tA[i], tB[i], tC[i]);
                float d = (q - p).sqrMagnitude;
                if (d < best)
                {
                    best = d;
                    bestPt = q;
                }
            }
            return bestPt;
        }

        /// <summary>
        /// Tests p against the Voronoi regions of the triangle in order: vertex a, vertex b, edge
        /// ab, vertex c, edge ac, edge bc. Only when none of them holds does it return the interior
        /// point from barycentric weights.
        /// </summary>
        private static Vector3 ClosestOnTri(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
        {
            Vector3 ab = b - a;
            Vector3 ac = c - a;
            Vector3 ap = p - a;
            float d1 = Vector3.Dot(ab, ap);
            float d2 = Vector3.Dot(ac, ap);
            // p lies behind a along both edges, so a is nearest.
            if (d1 <= 0f && d2 <= 0f) return a;
            Vector3 bp = p - b;
            float d3 = Vector3.Dot(ab, bp);
            float d4 = Vector3.Dot(ac, bp);
            // p lies past b along ab and no nearer to c's side, so b is nearest.
            if (d3 >= 0f && d4 <= d3) return b;
            float vc = d1 * d4 - d3 * d2;
            // p falls outside edge ab and between its ends, so it is projected onto ab at the
            // ratio v.
            if (vc <= 0f && d1 >= 0f && d3 <= 0f)
            {
                float v = d1 / (d1 - d3);
                return a + ab * v;
            }
            Vector3 cp = p - c;
            float d5 = Vector3.Dot(ab, cp);
            float d6 = Vector3.Dot(ac, cp);
            if (d6 >= 0f && d5 <= d6) return c;
            float vb = d5 * d2 - d1 * d6;
            // The same test for edge ac.
            if (vb <= 0f && d2 >= 0f && d6 <= 0f)
            {
                float w = d2 / (d2 - d6);
                return a + ac * w;
            }
            float va = d3 * d6 - d5 * d4;
            // The same test for edge bc, using differences of the b and c dot products.
            if (va <= 0f && (d4 - d3) >= 0f && (d5 - d6) >= 0f)
            {
                float w = (d4 - d3) / ((d4 - d3) + (d5 - d6));
                return b + (c - b) * w;
            }
            // Interior case: vv and ww are the weights on b and c.
            float denom = va + vb + vc;
            float vv = vb / denom;
            float ww = vc / denom;
            return a + ab * vv + ac * ww;
        }

        #endregion

        #region Combat

        // ============ Combat driver ============

        internal static bool RojSpinBoost { get { return s_rojOn; } }
        internal static int TestLastSalvo { get { return s_lastSalvo; } }
        internal static bool TestRojCharging { get { return s_rojOn; } }
        /// <summary>
        /// While charging this reports the current charge count, and otherwise the needles left in
        /// the series.
        /// </summary>
        internal static int TestRojCount { get { return s_rojOn ? s_rojCount : s_rojLeft; } }
        internal static int TestRojSeriesLeft { get { return s_rojLeft; } }

        // === 9.57 Gromnica beam state machine ===
        internal static bool GromSpinBoost { get { return s_gromOn || s_gromCommit; } }
        /// <summary>
        /// Also true while a beam is committed, not only while it charges.
        /// </summary>
        internal static bool TestGromCharging { get { return s_gromOn || s_gromCommit; } }
        internal static float TestGromCharge { get { return s_gromCharge; } }

        /// <summary>
        /// Registration runs once per RPC instance, so a new instance is registered again.
        /// s_rpcInst is set only after every Register succeeds, so a throw leaves it unset and the
        /// next call tries again.
        /// </summary>
        private static void EnsureRpc()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null || rpc == s_rpcInst) return;
            try
            {
                rpc.Register<int, Vector3, Vector3, float>(RpcShot,
                    new RoutedMethod<int, Vector3, Vector3, float>.Method(OnRpcShot));
                rpc.Register<Vector3, Vector3, float>(RpcGrom,
                    new Action<long, Vector3, Vector3, float>(OnRpcGrom));
                Eng957Feel.RegisterRpc(rpc);
                Eng958GromAffix.RegisterRpc(rpc);
                Eng958Mlot.RegisterRpc(rpc);
                MagiaEngineer411.RegisterRpc(rpc);
                s_rpcInst = rpc;
            }
            catch (Exception ex) { MagiaLog.Site("Engineer946.Rpc", ex); }
        }

        /// <summary>
        /// Clears every energy hold and zeroes all five heat values together, so the stored heat
        /// and the published holds stay in step.
        /// </summary>
        private static void ReleaseAllHeat()
        {
            MagiaEnergyEngineer946.ReleaseAll();
            s_heatZ = s_heatS = s_heatR = s_heatT = s_heatG = 0f;
            s_wallOn = false;
        }

        /// <summary>
        /// Weapon heat decays only 0.25 s after that weapon's last spend. Wall heat decays at a
        /// fixed 1.2 rate only once the wall is down and its residual time has passed. All five
        /// holds are republished every tick, even at zero.
        /// </summary>
        private static void TickHeat()
        {
            float now = Time.time, dt = Time.deltaTime;
            if (now - s_lastZ > 0.25f) s_heatZ = MR.HeatAfterIdle(s_heatZ, ZadloDecay, dt);
            if (now - s_lastS > 0.25f) s_heatS = MR.HeatAfterIdle(s_heatS, SzronDecay, dt);
            if (now - s_lastR > 0.25f) s_heatR = MR.HeatAfterIdle(s_heatR, RojDecay, dt);
            if (now - s_lastG > 0.25f) s_heatG = MR.HeatAfterIdle(s_heatG, GromDecay, dt);
            if (!s_wallOn && now > s_residUntil) s_heatT = MR.HeatAfterIdle(s_heatT, 1.2f, dt);
            HoldHeat("eng:zadlo", s_heatZ);
            HoldHeat("eng:szronnica", s_heatS);
            HoldHeat("eng:roj", s_heatR);
            HoldHeat("eng:gromnica", s_heatG);
            HoldHeat("eng:tarcza", s_heatT);
        }

        private static void HoldHeat(string id, float yps)
        {
            MagiaEnergyEngineer946.Hold(id, yps);
        }

        /// <summary>
        /// Refuses the shot when free Flow plus a 0.0005 tolerance falls short of the cost, so free
        /// 0.1598 still pays 0.16. If Free throws, free stays 0 and the shot is refused. On success
        /// the heat rises under the cap and the last-use time is stamped, which callers compare to
        /// tell whether the spend went through.
        /// </summary>
        private static bool TrySpend(float add, ref float heat, float cap, ref float last)
        {
            float free = 0f;
            try { free = MagiaEnergyEngineer946.Free(); }
            catch (Exception ex) { MagiaLog.Site("Engineer946.FlowFree", ex); }
            if (free + 0.0005f < add)
            {
                Msg("Lufy są zbyt gorące — za mało wolnego przepływu.",
                                  "The barrel is too hot — not enough free Flow.");
                return false;
            }
            heat = MR.HeatAfterShot(heat, add, cap);
            last = Time.time;
            return true;
        }

        private static void TickCombat()
        {
            Player p = Player.m_localPlayer;
            // While busy, all inputs and buffered presses are dropped and every weapon state is
            // cancelled, so nothing fires during death, build mode, sleep and similar states.
            if (CombatBusy(p))
            {
                s_fire = false; s_block = false; s_pendingZ = false; s_pendingS = false; CancelGrom();
                CancelRoj();
                Eng958Mlot.Cancel();
                MagiaEngineer411.OnBusy();
                DropWall(false);
                return;
            }

            // The right-hand weapon decides the kind, and the left item is used only when the
            // right gives 0.
            int kind = KindOf(p.GetCurrentWeapon());
            int leftKind = KindOf(p.LeftItem);
            if (kind == 0) kind = leftKind;
            float now = Time.time;
            bool heldFire = s_fire || TestFireHeld;

            // 9.57 — left hand projection before attacks resolve.
            if (Rules.AimsArm(kind))
                Eng957AimArm.Ensure(p);

            // The kind branches are exclusive, and each one cancels the others' charge states, so
            // switching weapons never leaves a charge or beam running.
            if (kind == 4)
            {
                CancelGrom();
                MagiaEngineer411.OnBusy();
                TickRoj(p, heldFire);
            }
            else if (kind == 5)
            {
                CancelRoj();
                MagiaEngineer411.OnBusy();
                TickGrom(p, heldFire);
            }
            else if (kind == 7 || kind == 8 || kind == 9)
            {
                CancelRoj();
                CancelGrom();
                Eng958Mlot.Cancel();
                MagiaEngineer411.TickHeld(p, kind, heldFire);
            }
            else
            {
                CancelRoj();
                CancelGrom();
                MagiaEngineer411.OnBusy();
                if (kind == 6)
                    Eng958Mlot.TickCharge(s_mlotSec || TestMlotSec);
                else
                    Eng958Mlot.TickCharge(false);
                // Kinds 1 and 2 fire once the cooldown has passed, either while fire is held or
                // from a press buffered during the cooldown.
                if ((kind == 1 || kind == 2) && now >= NextOf(kind) &&
                    (heldFire || (kind == 1 ? s_pendingZ : s_pendingS)))
                {
                    if (kind == 1) s_pendingZ = false; else s_pendingS = false;
                    Fire(p, kind);
                }
                else if ((kind == 1 || kind == 2) && heldFire && !s_wasFire && now < NextOf(kind))
                {
                    if (kind == 1) s_pendingZ = true; else s_pendingS = true;
                }
            }
            // Stored for next tick's press-edge detection.
            s_wasFire = heldFire;
            // Block counts only when a kind-3 item is in either hand.
            bool blockHeld = (s_block || TestBlockHeld) &&
                             (leftKind == 3 || kind == 3);
            TickWall(p, blockHeld);
        }

        /// <summary>
        /// When nothing is in progress it only hides the swarm. Otherwise it also clears the charge
        /// and any needles left in the series.
        /// </summary>
        private static void CancelRoj()
        {
            if (!s_rojOn && s_rojCount == 0 && s_rojLeft <= 0)
            {
                Eng957RojSwarm.Hide(); return;
            }
            s_rojOn = false; s_rojCount = 0;
            s_rojLeft = 0; s_rojNext = 0f;
            Eng957RojSwarm.Hide();
        }

        /// <summary>
        /// An active series takes priority and ignores input. Holding fire charges and shows the
        /// swarm, and release fires a salvo sized by the whole hold time.
        /// </summary>
        private static void TickRoj(Player p, bool fire)
        {
            if (p == null) return;

            if (s_rojLeft > 0)
            {
                TickRojSeries(p);
                return;
            }

            if (fire)
            {
                if (!s_rojOn) { s_rojOn = true; s_rojFrom = Time.time; }
                s_rojCount = Rules.ChargeCount(Time.time - s_rojFrom);
                Eng957AimArm.Snap(p);
                Vector3 fm, aim, di;
                AimShot(p, 4, out fm, out aim, out di);
                Eng957AimArm.LookAt(p, aim);
                Eng957RojSwarm.Show(p, s_rojCount, fm, aim);
            }
            else
            {
                // A release without a prior charge fires nothing.
                if (!s_rojOn) { Eng957RojSwarm.Hide(); return; }
                int n = Rules.ChargeCount(Time.time - s_rojFrom);
                s_rojOn = false; s_rojCount = 0;
                Eng957RojSwarm.Hide();
                FireSalvo(p, n);
            }
        }

        /// <summary>
        /// At most one needle per call, paced 0.05 s apart.
        /// </summary>
        private static void TickRojSeries(Player p)
        {
            if (p == null || s_rojLeft <= 0) return;
            if (Time.time < s_rojNext) return;
            FireRojNeedle(p);
        }

        /// <summary>
        /// Needles spend no heat or durability here, because FireSalvo paid for the whole series up
        /// front. Switching away from kind 4 mid-series drops the remaining needles.
        /// </summary>
        private static void FireRojNeedle(Player p)
        {
            if (p == null || s_rojLeft <= 0) return;
            ItemDrop.ItemData wp = p.GetCurrentWeapon();
            if (KindOf(wp) != 4) { CancelRoj(); return; }

            Eng957AimArm.Snap(p);
            Vector3 fm, aim, di;
            AimShot(p, 4, out fm, out aim, out di);
            Eng957AimArm.LookAt(p, aim);

            int q = QualityOf(wp);
            float pierce = Rules.AtQuality(RojDmg, 1f, q);
            SpawnBoltAt(p, 4, pierce, 0f, 0f, 0f, 70f, fm, aim, false, 0f);
            Eng957Feel.PlayRojNeedle(fm, aim);
            Eng957Feel.Kick(p, 4, 1, 0f);

            s_rojLeft--;
            s_rojNext = Time.time + 0.05f;
        }

        /// <summary>
        /// Orb, bolt, beam sync and shake are always switched off, even when idle; the timing state
        /// is reset only if a beam was active.
        /// </summary>
        private static void CancelGrom()
        {
            if (!s_gromOn && !s_gromCommit)
            {
                Eng957GromnicaOrb.Charge(0f);
                Eng957GromnicaBolt.StopLocal();
                Eng957Feel.SetBeamZdo(Player.m_localPlayer, false, Vector3.zero, Vector3.zero, 0f);
                Eng957Feel.ShakeHold(false, 0f); return;
            }
            s_gromOn = false; s_gromCommit = false;
            s_gromCharge = 0f; s_gromFrom = 0f; s_gromTickAt = 0f;
            Eng957GromnicaOrb.Charge(0f);
            Eng957GromnicaBolt.StopLocal();
            Eng957Feel.SetBeamZdo(Player.m_localPlayer, false, Vector3.zero, Vector3.zero, 0f);
            Eng957Feel.ShakeHold(false, 0f);
        }

        /// <summary>
        /// The beam runs only while fire is held. Heat is paid every frame, and a failed spend or
        /// release ends it through CancelGrom.
        /// </summary>
        private static void TickGrom(Player p, bool fire)
        {
            if (p == null) return;
            if (!fire) { CancelGrom(); return; }
            float now = Time.time;
            ItemDrop.ItemData wp = p.GetCurrentWeapon();
            if (wp != null && wp.m_shared != null &&
                !R956.CanFire(wp.m_shared.m_useDurability, wp.m_durability))
            {
                // The message appears only if the beam was running. CancelGrom then clears
                // s_gromOn, so holding fire on a broken weapon stays silent afterwards.
                if (s_gromOn) Msg("Broń jest zepsuta — napraw ją przy Runicznym kowadle.",
                                  "The weapon is broken — repair it at the Runic Anvil.");
                CancelGrom(); return;
            }
            bool firstFrame = false;
            if (!s_gromOn)
            {
                s_gromOn = true; s_gromFrom = now; s_gromTickAt = 0f; firstFrame = true;
            }
            float t = now - s_gromFrom;
            if (t < 0f) t = 0f;
            // Charge is 0.4 plus a linear 0.25 over the first 0.7 s plus 0.35 × the rule's curve;
            // at t = 0.35 the linear part adds 0.125.
            float ramp = Mathf.Clamp01(t / 0.7f);
            float g = MagiaEngineer957Rules.GromRampT(t);
            float charge = 0.4f + 0.25f * ramp + 0.35f * g;
            s_gromCharge = charge;
            // The per-second cost is scaled by this frame's duration.
            if (!TrySpend(Rules.GromHeatPerSecond(GromHeat) * Time.deltaTime, ref s_heatG, 16f, ref s_lastG))
            {
                CancelGrom(); return;
            }
            HoldHeat("eng:gromnica", s_heatG);
            Vector3 fm, aim, di;
            AimShot(p, 5, out fm, out aim, out di);
            Eng957GromnicaOrb.Charge(Mathf.Max(0.35f, 0.35f + 0.65f * charge));
            int q = QualityOf(wp);
            float lit = Rules.LightningOf(t, q);
            float chop = Rules.GromChopOf(q, t);
            float pick = Rules.GromPickaxeOf(q, t);
            // Pulses come every 0.2 s, starting on the first frame because s_gromTickAt was reset
            // to 0. Wear, the test counters and the bolt's coordinate list update only on pulses.
            bool pulse = s_gromTickAt <= 0f || now >= s_gromTickAt;
            if (pulse) s_gromTickAt = now + 0.2f;
            Vector3 end; int nChars, nWorld;
            List<Vector3> coords;
            CastLightning(p, fm, aim, lit, chop, pick, charge, pulse, t, out end, out nChars, out nWorld, out coords);
            if (pulse)
            {
                TestGromChars = nChars; TestGromWorld = nWorld;
                if (wp != null && wp.m_shared != null && wp.m_shared.m_useDurability)
                {
                    wp.m_durability = Mathf.Max(0f, wp.m_durability - Rules.GromWearTick());
                }
            }
            // Coords reused from CastLightning tap loop (one trace per pulse).
            Eng957GromnicaBolt.Hold(fm, end, charge, pulse ? coords : null);
            Eng957Feel.SetBeamZdo(p, true, fm, end, charge);
            if (firstFrame) Eng957Feel.Kick(p, 5, 0, 0f);
        }

        /// <summary>
        /// Kind 4 and any unknown kind fall through to the salvo cooldown.
        /// </summary>
        private static float NextOf(int k)
        {
            return k == 5 ? s_nextG : (k == 2 ? s_nextS : (k == 1 ? s_nextZ : s_nextR));
        }

        /// <summary>
        /// A null item or a throwing read gives quality 1 before clamping.
        /// </summary>
        private static int QualityOf(ItemDrop.ItemData it)
        {
            int q = 1;
            try { if (it != null) q = it.m_quality; }
            catch (Exception ex) { MagiaLog.Site("Engineer946.Quality", ex); }
            return Rules.ClampQuality(q);
        }

        /// <summary>
        /// A null player or any exception counts as busy, so combat stops rather than acting on a
        /// half-read state.
        /// </summary>
        private static bool CombatBusy(Player p)
        {
            if (p == null) return true;
            try
            {
                if (p.IsDead() || p.InPlaceMode() || p.IsTeleporting()) return true;
                if (p.IsSleeping() || p.InBed() || p.InCutscene() || p.IsAttached()) return true;
                if (!MagiaCasterKit.TakesInput(p)) return true;
            }
            catch (Exception ex) { MagiaLog.Site("Engineer946.Busy", ex); return true; }
            return false;
        }

        /// <summary>
        /// Null, dead or self targets are never harmed, and a throwing dead-check also counts as
        /// no. A failed player, tamed or pet lookup leaves that flag false.
        /// </summary>
        internal static bool MayHarm(Character ch, Character atk)
        {
            if (ch == null) return false;
            try { if (ch.IsDead()) return false; }
            catch (Exception ex) { MagiaLog.Site("Engineer946.MayHarmDead", ex); return false; }
            if (atk != null && ch == atk) return false;
            bool isPlayer = false, tamed = false, pet = false;
            try { isPlayer = ch.IsPlayer(); }
            catch (Exception ex) { MagiaLog.Site("Engineer946.MayHarmPlayer", ex); }
            try { tamed = ch.IsTamed(); }
            catch (Exception ex) { MagiaLog.Site("Engineer946.MayHarmTamed", ex); }
            try { pet = MagiaHostileFilter.IsPetOrSummon(ch); }
            catch (Exception ex) { MagiaLog.Site("Engineer946.MayHarmPet", ex); }
            return !MagiaEngineer957Rules.IsFriendlyTarget(isPlayer, tamed, pet);
        }

        /// <summary>
        /// Reads the hand fields by reflection and caches the FieldInfo. If the field is not found,
        /// the cache stays null and the lookup is tried again on the next call.
        /// </summary>
        private static ItemDrop.ItemData SlotItem(Player p, bool left)
        {
            if (p == null) return null;
            try
            {
                if (left)
                {
                    if (s_leftSlot == null)
                        s_leftSlot = typeof(Humanoid).GetField("m_leftItem",
                            BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                    return s_leftSlot != null ? s_leftSlot.GetValue(p) as ItemDrop.ItemData : null;
                }
                if (s_rightSlot == null)
                    s_rightSlot = typeof(Humanoid).GetField("m_rightItem",
                        BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                return s_rightSlot != null ? s_rightSlot.GetValue(p) as ItemDrop.ItemData : null;
            }
            catch (Exception ex)
            {
                MagiaLog.Site(left ? "Engineer946.LeftSlot" : "Engineer946.RightSlot", ex);
                return null;
            }
        }

        /// <summary>
        /// A shield in the left hand wins over one in the right, and with no shield the quality is
        /// 1.
        /// </summary>
        private static int ShieldQuality(Player p)
        {
            ItemDrop.ItemData l = SlotItem(p, true);
            if (l != null && l.m_shared != null && l.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield)
                return QualityOf(l);
            ItemDrop.ItemData r = SlotItem(p, false);
            if (r != null && r.m_shared != null && r.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield)
                return QualityOf(r);
            return 1;
        }

        /// <summary>
        /// Handles the single-shot kinds, and kind 4 goes to FireSalvo. A failed spend returns
        /// before any wear. The last-use stamps taken before and after decide whether durability is
        /// worn.
        /// </summary>
        private static void Fire(Player p, int kind)
        {
            float now = Time.time;
            ItemDrop.ItemData wp = p.GetCurrentWeapon();
            if (wp != null && wp.m_shared != null &&
                !R956.CanFire(wp.m_shared.m_useDurability, wp.m_durability))
            {
                Msg("Broń jest zepsuta — napraw ją przy Runicznym kowadle.",
                                 "The weapon is broken — repair it at the Runic Anvil.");
                return;
            }
            float beforeHeat = kind == 1 ? s_lastZ : (kind == 2 ? s_lastS : s_lastR);
            if (kind == 1)
            {
                if (!TrySpend(ZadloHeat, ref s_heatZ, 16f, ref s_lastZ)) return;
                // The cooldown is derived from the rounds-per-second setting.
                s_nextZ = now + MR.Interval(ZadloRps);
                int q = QualityOf(wp);
                float pierce = Rules.AtQuality(ZadloPierce, 2f, q);
                float fireQ = Rules.AtQuality(ZadloFire, 3f, q);
                SpawnBolt(p, kind, pierce, 0f, 0f, 0f, 75f, fireQ);
                Eng957Feel.Kick(p, 1, 1, 0f);
            }
            else if (kind == 4)
            {
                FireSalvo(p, 4);
                return;
            }
            else if (kind == 2)
            {
                if (!TrySpend(SzronHeat, ref s_heatS, 16f, ref s_lastS)) return;
                s_nextS = now + SzronCd;
                int q = QualityOf(wp);
                float frost = Rules.AtQuality(SzronFrost, 3f, q);
                float blunt = Rules.AtQuality(SzronBlunt, 1f, q);
                SpawnBolt(p, kind, 0f, frost, blunt, SzronRadius, 45f, 0f);
                Eng957Feel.Kick(p, 2, 1, 0f);
            }
            string hid = kind == 4 ? "eng:roj" : (kind == 1 ? "eng:zadlo" : "eng:szronnica");
            HoldHeat(hid, kind == 4 ? s_heatR : (kind == 1 ? s_heatZ : s_heatS));
            // TrySpend already wrote s_last*; detect whether it succeeded.
            float afterHeat = kind == 1 ? s_lastZ : (kind == 2 ? s_lastS : s_lastR);
            // Wear once per whole-point use chain (only on successful spend).
            if (wp != null && wp.m_shared != null && wp.m_shared.m_useDurability &&
                afterHeat != beforeHeat)
            {
                wp.m_durability = R956.AfterShot(wp.m_durability, kind);
            }
        }

        /// <summary>
        /// The salvo size is capped three ways: the count is clamped to 1–16, then to the needles
        /// free Flow can pay at 0.16 each, then to the uses durability allows. Example: free 0.5
        /// gives rem 0.5005 and 3 needles costing 0.48; durability 1.0 with wear 0.3 allows
        /// floor(1.0001 / 0.3) = 3.
        /// </summary>
        private static void FireSalvo(Player p, int count)
        {
            if (p == null) return;
            count = Mathf.Clamp(count, 1, 16);
            ItemDrop.ItemData wp = p.GetCurrentWeapon();
            if (wp != null && wp.m_shared != null &&
                !R956.CanFire(wp.m_shared.m_useDurability, wp.m_durability))
            {
                Msg("Broń jest zepsuta — napraw ją przy Runicznym kowadle.",
                                 "The weapon is broken — repair it at the Runic Anvil.");
                return;
            }
            const float needle = 0.16f;
            float free = 0f;
            try { free = MagiaEnergyEngineer946.Free(); }
            catch (Exception ex) { MagiaLog.Site("Engineer946.RojFree", ex); }
            int n = 0;
            float rem = free + 0.0005f;
            for (int i = 0; i < count; i++)
            {
                if (rem < needle) break;
                rem -= needle;
                n++;
            }

            if (wp != null && wp.m_shared != null && wp.m_shared.m_useDurability)
            {
                int maxByDur = Mathf.Max(0, Mathf.FloorToInt(
                    (wp.m_durability + 0.0001f) / Mathf.Max(0.0001f, R956.WearOf(4))));
                if (maxByDur < n) n = maxByDur;
            }
            if (n <= 0)
            {
                Msg("Lufy są zbyt gorące — za mało wolnego przepływu.",
                                 "The barrel is too hot — not enough free Flow.");
                return;
            }

            float before = s_lastR;
            if (!TrySpend(needle * n, ref s_heatR, 16f, ref s_lastR)) return;
            s_nextR = Time.time + 0.08f;
            HoldHeat("eng:roj", s_heatR);

            // Durability is worn once per needle, and only if the spend stamped a new time.
            if (wp != null && wp.m_shared != null && wp.m_shared.m_useDurability && s_lastR != before)
            {
                for (int i = 0; i < n; i++)
                    wp.m_durability = R956.AfterShot(wp.m_durability, 4);
            }
            s_lastSalvo = n;
            // The series starts now, and the TickRojSeries call below fires the first needle in
            // this same frame.
            s_rojLeft = n;
            s_rojNext = Time.time;

            Vector3 fm2, aim2, di2;
            AimShot(p, 4, out fm2, out aim2, out di2);
            Eng957Feel.PlayRojSeriesStart(fm2, aim2);
            TickRojSeries(p);
        }

        /// <summary>
        /// Index 0 keeps the centre direction. The others are spread evenly in azimuth and tilted
        /// by 0.45, 0.725 or 1.0 of deg as i % 3 cycles. Example: n = 5, deg = 10, i = 1 gives
        /// azimuth 0° and tilt 7.25°, and i = 2 gives 90° and 10°.
        /// </summary>
        private static Vector3 ConeDir(Vector3 dir, float deg, int i, int n)
        {
            if (dir.sqrMagnitude < 0.00000001f) dir = Vector3.forward;
            dir.Normalize();
            if (n <= 1 || deg <= 0.01f || i == 0) return dir;
            Vector3 ax = Vector3.Cross(dir, Vector3.up);
            // If dir is parallel to up, the tilt axis is taken from right instead.
            if (ax.sqrMagnitude < 0.0001f) ax = Vector3.Cross(dir, Vector3.right);
            ax.Normalize();
            float az = 360f * (i - 1) / Mathf.Max(1, n - 1);
            float tilt = deg * (0.45f + 0.55f * ((i % 3) / 2f));
            Quaternion q = Quaternion.AngleAxis(az, dir) * Quaternion.AngleAxis(tilt, ax);
            return (q * dir).normalized;
        }

        /// <summary>
        /// A single beam pulse. Charge is clamped to 0–5 and also serves as the time input for the
        /// damage rules. It costs 0.2 s worth of beam heat and wears one tick, and the cast always
        /// uses intensity 0.4 and counts as a pulse.
        /// </summary>
        private static void FireGrom(Player p, float charge)
        {
            if (p == null) return;
            if (charge < 0f) charge = 0f;
            if (charge > 5f) charge = 5f;
            ItemDrop.ItemData wp = p.GetCurrentWeapon();
            if (wp != null && wp.m_shared != null &&
                !R956.CanFire(wp.m_shared.m_useDurability, wp.m_durability))
            {
                Msg("Broń jest zepsuta — napraw ją przy Runicznym kowadle.",
                                 "The weapon is broken — repair it at the Runic Anvil.");
                return;
            }
            // Per-call heat cost: same per-second rule × 0.2 s.
            if (!TrySpend(Rules.GromHeatPerSecond(GromHeat) * 0.2f, ref s_heatG, 16f, ref s_lastG)) return;
            HoldHeat("eng:gromnica", s_heatG);
            if (wp != null && wp.m_shared != null && wp.m_shared.m_useDurability)
            {
                wp.m_durability = Mathf.Max(0f, wp.m_durability - MagiaEngineer957Rules.GromWearTick());
            }

            Eng957AimArm.Snap(p);
            Vector3 fm, aim, dir;
            AimShot(p, 5, out fm, out aim, out dir);
            Eng957AimArm.LookAt(p, aim);
            int q = QualityOf(wp);
            float lit = Rules.LightningOf(charge, q);
            float chop = Rules.GromChopOf(q, charge);
            float pick = Rules.GromPickaxeOf(q, charge);
            Vector3 end; int nChars, nWorld;
            List<Vector3> coords;
            CastLightning(p, fm, aim, lit, chop, pick, 0.4f, true, charge, out end, out nChars, out nWorld, out coords);
            TestGromChars = nChars; TestGromWorld = nWorld;
            Eng957GromnicaBolt.Hold(fm, end, charge, coords);
            Eng957Feel.SetBeamZdo(p, true, fm, end, charge);
        }
        #endregion
    }
}
