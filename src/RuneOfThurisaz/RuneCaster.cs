/*
 * Drives the local player's use of the Thurisaz rune from Unity's per-frame Update, which runs
 * Tick and then refreshes sound and UI helpers. When no charge is active, Tick handles hovering a
 * pressure wall, dispelling it by holding block, and pouring eitr into it while Use is held.
 * Pressing attack starts a charge session that grows _charge every frame. Releasing attack fires a
 * volley, places a wall, or releases pressure from an owned wall, depending on the mode. During a
 * session AdvanceCharge, UpdateChargeMode and AdvanceCastFlow run in that order. Session fields,
 * the flow gathered in _castE and the static s_lastWallWidth carry state between those calls;
 * StopCharging and EndChargeSession reset it.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Jotunn.Managers;
using MagiaRuniczna;

namespace RuneOfThurisaz
{
    /// <summary>Użycie broni: przytrzymaj lewy przycisk myszy, aby ładować, puść, aby rzucić salwę. E przełącza na granicę.</summary>
    public class RuneCaster : MonoBehaviour
    {
        /// <summary>
        /// Starts far in the past so CooldownRemaining is 0 before the first cast: with
        /// _lastCooldown at 0, -9999 + 0 - Time.time is negative and clamps to 0. It is set only
        /// when a wall is placed.
        /// </summary>
        private float _lastCastTime = -9999f;
        /// <summary>
        /// Starts far in the past so the first throttled message passes the 0.75 s gap check in
        /// Msg.
        /// </summary>
        private float _lastMsgTime = -9999f;
        /// <summary>
        /// Horizontal distance from the player to the ghost wall. UpdateChargeMode keeps it within
        /// 2–12 m. It holds its last value on frames where the crosshair ray hits no ground.
        /// </summary>
        private float _wallOrbit = 4f;

        // Shared hit buffer for Physics.RaycastNonAlloc (allocation-free).
        private static readonly RaycastHit[] s_hits = new RaycastHit[32];
        /// <summary>
        /// Filled from the charge orb at the moment attack is released. _originCount says how many
        /// entries are valid. TryBolt passes both to the local volley and to peers, then resets the
        /// count.
        /// </summary>
        private readonly Vector3[] _origins = new Vector3[8];    // origin per spike
        private readonly RadialChargeUI _ui = new RadialChargeUI();
        private readonly AimMarker _marker = new AimMarker();
        private readonly DispelHintUI _hint = new DispelHintUI("RuneOfThurisaz");
        private readonly ThurisazChargeOrb _chargeOrb = new ThurisazChargeOrb();

        // ---- charge state ----
        private float _castE;
        /// <summary>
        /// Last MagiaBookCastGate.Epoch seen by Tick. Any change stops the current charge once, and
        /// the new value is then stored.
        /// </summary>
        private int _bookCancelEpoch;
        /// <summary>
        /// True from the attack press that starts a session until release or cancel. Every change
        /// to true is paired with MagiaCastBusy.Begin, and every clear with MagiaCastBusy.End.
        /// </summary>
        private bool _charging;
        /// <summary>
        /// Toggled each frame that MagiaBeam.UseDown reports true, through NextWallMode. It is
        /// never toggled in release mode.
        /// </summary>
        private bool _wallMode; // true = celownik granicy postawienia
        /// <summary>
        /// Set only at attack press, at rank 4 and up, when the hovered wall is rank 4 or higher
        /// and belongs to this player.
        /// </summary>
        private bool _releaseMode; // true = ładujesz uwolnienie presji
        /// <summary>
        /// Runs from 0 to 1 for walls and releases. For volleys it may pass 1, up to what the
        /// player can afford (see NextCharge).
        /// </summary>
        private float _charge;
        /// <summary>
        /// Set when the available eitr is below the current cost. It is shown by the charge UI.
        /// AdvanceCastFlow clears it each frame while flow payment is active.
        /// </summary>
        private bool _capped;
        /// <summary>
        /// Rune level clamped at session start. Wall width limits and the cast itself use this
        /// value, not the rune's current quality.
        /// </summary>
        private int _chargeLevel;
        /// <summary>
        /// Attack state from the previous frame. Comparing it with the current state gives a
        /// one-frame press edge.
        /// </summary>
        private bool _prevHeld;
        /// <summary>
        /// Set only by TryPlaceWall, from the level's cooldown. It is read by CooldownRemaining.
        /// </summary>
        private float _lastCooldown;
        /// <summary>
        /// The aimed wall's width, facing and ground point. Tick copies all three at release,
        /// because EndChargeSession clears the mode flags before the wall is placed.
        /// </summary>
        private float _wallWidth;
        private float _wallYaw;
        private Vector3 _wallPoint;
        private int _originCount;
        /// <summary>
        /// Wall whose poured eitr pays for the pressure release. It is null outside release mode.
        /// </summary>
        private PressureWall _releaseTarget;
        /// <summary>
        /// Last hovered wall, handed back to PressureWall.FindHovered each frame as its previous
        /// result.
        /// </summary>
        private PressureWall _hoverWall;
        /// <summary>
        /// Wall currently being poured into. While _wasSaturating is true, Tick ignores attack
        /// input and the charge hum keeps playing.
        /// </summary>
        private PressureWall _saturating;
        private bool _wasSaturating;

        /// <summary>
        /// Both flags are static and are exposed through SuppressBlock. Update clears them if Tick
        /// throws, so block input is not left suppressed.
        /// </summary>
        internal static bool s_hintShown;
        internal static bool s_swallowRmb;
        /// <summary>
        /// Lazily built layer mask. 0 means not yet computed.
        /// </summary>
        private static int s_rayMask;

        // ---- ghost-width memory ----
        private static float s_lastWallWidth = -1f;

        /// <summary>
        /// Returns the mask used by every aim and ground ray here. It combines world, building,
        /// terrain and water layers, built once and cached.
        /// </summary>
        private static int RayMask()
        {
            if (s_rayMask == 0)
            {
                s_rayMask = LayerMask.GetMask("Default", "static_solid", "Default_small",
                    "piece", "terrain", "water");
            }
            return s_rayMask;
        }

        /// <summary>
        /// True for colliders of any pressure wall or projectile gate. Aim and ground rays skip
        /// them, so the wall's own geometry never becomes a placement or aim point.
        /// </summary>
        private static bool IsOwnWall(Collider c)
        {
            return c != null &&
                (c.GetComponent<ThurisazProjectileGate>() != null ||
                 c.GetComponentInParent<PressureWall>() != null);
        }

        /// <summary>
        /// RaycastNonAlloc returns hits in no set order, so the loop picks the nearest hit that is
        /// not wall geometry. Trigger colliders are ignored. Only the first 32 hits fit the shared
        /// buffer. Returns false, with best left at default, when nothing qualifies.
        /// </summary>
        private static bool CastFirst(Vector3 from, Vector3 dir, float reach, out RaycastHit best)
        {
            best = default(RaycastHit);
            int n = Physics.RaycastNonAlloc(from, dir, s_hits, reach, RayMask(),
                QueryTriggerInteraction.Ignore);
            bool found = false;
            float bestD = float.MaxValue;
            for (int i = 0; i < n; i++)
            {
                RaycastHit h = s_hits[i];
                if (h.collider == null) continue;
                if (IsOwnWall(h.collider)) continue;
                if (h.distance < bestD) { bestD = h.distance; best = h; found = true; }
            }
            return found;
        }

        /// <summary>
        /// Finds a ground point for the ghost wall in stages, each in its own try so a failure
        /// falls through to the next. First, the crosshair hit is used if ThurisazPlacement accepts
        /// its horizontal distance. Next, the highest accepted hit on a downward ray is used. Then
        /// ZoneSystem's ground height. Last, the player's height at the same x and z.
        /// </summary>
        private static Vector3 SnapToGround(Vector3 pos, float originY, bool haveHit,
            Vector3 hitPoint, Vector3 hitNormal)
        {
            try
            {
                if (haveHit)
                {
                    Vector3 d = hitPoint - pos;
                    d.y = 0f;
                    if (ThurisazPlacement.UseCrosshair(d.magnitude))
                    {
                        // A floor-like normal means the crosshair hit itself is the base.
                        if (ThurisazPlacement.IsFloor(hitNormal.y))
                            return hitPoint;

                        // For steep faces that are not undersides (normal y above -0.2), the probe
                        // starts 0.6 m out from the face and 0.5 m up. It then casts down 30 m to
                        // find the ground in front of the face.
                        if (hitNormal.y > -0.2f)
                        {
                            Vector3 outward = hitNormal;
                            outward.y = 0f;
                            Vector3 probe = hitPoint + outward.normalized * 0.6f + Vector3.up * 0.5f;
                            RaycastHit down;
                            // A normal with no horizontal part gives no outward direction, so the
                            // probe is skipped.
                            if (outward.sqrMagnitude > 0.0001f &&
                                CastFirst(probe, Vector3.down, 30f, out down))
                            {
                                return down.point;
                            }
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                MagiaLog.Site("RuneCaster.SnapToGround#0", ex);
            }

            try
            {
                // Starts 8 m above the higher of the target and player heights and reaches 38 m.
                // For example, pos.y 10 and originY 12 start the ray at 20 and reach down to -18.
                int n = Physics.RaycastNonAlloc(
                    new Vector3(pos.x, Mathf.Max(pos.y, originY) + 8f, pos.z),
                    Vector3.down, s_hits, 38f, RayMask(), QueryTriggerInteraction.Ignore);
                bool found = false;
                float bestY = float.MinValue;
                Vector3 best = Vector3.zero;
                int terrainLayer = LayerMask.NameToLayer("terrain");
                for (int i = 0; i < n; i++)
                {
                    RaycastHit h = s_hits[i];
                    if (h.collider == null) continue;
                    if (IsOwnWall(h.collider)) continue;
                    // Creatures are skipped so the wall is never snapped onto a character's body.
                    if (h.collider.GetComponentInParent<Character>() != null) continue;
                    if (!ThurisazPlacement.AcceptSnap(
                            h.point.y, originY, h.collider.gameObject.layer == terrainLayer)) continue;
                    // Picks the highest accepted point, since the buffer is unordered.
                    if (h.point.y > bestY) { bestY = h.point.y; best = h.point; found = true; }
                }

                if (found)
                    return best;
            }
            catch (System.Exception ex)
            {
                MagiaLog.Site("RuneCaster.SnapToGround#1", ex);
            }

            try
            {
                float gy;
                if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(pos, out gy))
                    return new Vector3(pos.x, gy, pos.z);
            }
            catch (System.Exception ex)
            {
                MagiaLog.Site("RuneCaster.SnapToGround#2", ex);
            }

            return new Vector3(pos.x, originY, pos.z);
        }

        /// <summary>
        /// Flattens the camera's forward vector onto the ground plane. Looking nearly straight down
        /// leaves almost no horizontal part: at 85° of pitch the squared length is about 0.0076,
        /// below 0.01. In that case the player's own forward is used, and Vector3.forward if that
        /// is vertical too.
        /// </summary>
        private static Vector3 GetLookFlat(Player p)
        {
            try
            {
                Transform cam = GameCamera.instance != null
                    ? GameCamera.instance.transform
                    : Camera.main?.transform;
                if (cam != null)
                {
                    Vector3 camFwd = cam.forward;
                    camFwd.y = 0f;
                    if (camFwd.sqrMagnitude > 0.01f)
                        return camFwd.normalized;
                }
            }
            catch (System.Exception ex)
            {
                MagiaLog.Site("RuneCaster.GetLookFlat#1", ex);
            }

            Vector3 forward = p != null ? p.transform.forward : Vector3.forward;
            forward.y = 0;
            if (forward.sqrMagnitude < 0.01f) forward = Vector3.forward;
            return forward.normalized;
        }

        /// <summary>
        /// Casts from the camera along its forward vector, up to the configured aim range (160 m
        /// when no config exists). It fails when the nearest non-wall hit belongs to a character,
        /// so wall aiming never takes a creature as ground.
        /// </summary>
        private static bool TryRayGround(Player p, out Vector3 point, out Vector3 normal)
        {
            point = Vector3.zero;
            normal = Vector3.up;
            try
            {
                Transform cam = GameCamera.instance != null
                    ? GameCamera.instance.transform
                    : Camera.main?.transform;
                if (cam == null) return false;

                float range = RuneOfThurisazPlugin.AimRangeMeters?.Value ?? 160f;
                RaycastHit hit;
                if (!CastFirst(cam.position, cam.forward, range, out hit))
                    return false;
                if (hit.collider != null && hit.collider.GetComponentInParent<Character>() != null)
                    return false;
                point = hit.point;
                normal = hit.normal;
                return true;
            }
            catch (Exception ex) { MagiaLog.Site("RuneCaster.L487", ex); return false; }
        }

        /// <summary>
        /// Only the first hit on the character mask counts. A dead creature, a non-enemy, or a
        /// collider with no Character parent makes the whole test fail, even if a valid enemy
        /// stands behind it. p must not be null, because its ID is read for the enemy filter.
        /// </summary>
        private static bool TryRayCharacter(Player p, out Character ch, out Vector3 point)
        {
            ch = null;
            point = Vector3.zero;
            try
            {
                Transform cam = GameCamera.instance != null
                    ? GameCamera.instance.transform
                    : Camera.main?.transform;
                if (cam == null) return false;

                int mask = MagiaCasterKit.AimCharacterMask;
                float range = RuneOfThurisazPlugin.AimCharacterMeters?.Value ?? 140f;
                RaycastHit hit;
                if (!Physics.Raycast(cam.position, cam.forward, out hit, range, mask))
                    return false;
                ch = hit.collider?.GetComponentInParent<Character>();
                if (ch == null || ch.IsDead()) return false;
                if (!MagiaHostileFilter.IsValidEnemy(ch, p.GetPlayerID())) return false;
                point = hit.point;
                return true;
            }
            catch (Exception ex) { MagiaLog.Site("RuneCaster.L508", ex); return false; }
        }

        /// <summary>
        /// Chooses the volley target in priority order: a valid enemy's center point, then a ground
        /// hit raised 0.6 m, then a point along the camera's forward at the fallback range (72 m by
        /// default), then 32 m ahead of the player when no camera exists.
        /// </summary>
        private static Vector3 ResolveAimPoint(Player p, out Character living)
        {
            living = null;

            Vector3 hitPt;
            if (TryRayCharacter(p, out living, out hitPt))
                return living != null ? living.GetCenterPoint() : hitPt;

            Vector3 normal;
            if (TryRayGround(p, out hitPt, out normal))
                return hitPt + Vector3.up * 0.6f;

            Transform cam = GameCamera.instance != null
                ? GameCamera.instance.transform
                : Camera.main?.transform;
            if (cam != null)
            {
                float fb = RuneOfThurisazPlugin.AimFallbackMeters?.Value ?? 72f;
                return cam.position + cam.forward * fb;
            }
            return p.GetCenterPoint() + p.transform.forward * 32f;
        }

        /// <summary>
        /// Creates the preview effect on first use, then lays it out from the current aim fields
        /// with the configured height and thickness. It hides the aim marker so only the ghost wall
        /// shows.
        /// </summary>
        private void UpdateWallPreview()
        {
            if (_wallPreviewFx == null)
                _wallPreviewFx = ThurisazWallFx.Create(null, true, "ThurisazWallPreviewFx");
            float height = RuneOfThurisazPlugin.WallHeight?.Value ?? 2.6f;
            float thickness = RuneOfThurisazPlugin.WallThickness?.Value ?? 0.55f;
            _wallPreviewFx.SetActive(true);
            _wallPreviewFx.Layout(_wallPoint, _wallYaw, _wallWidth, height,
                thickness, 0.85f,
                0f);
            _marker.Hide();
        }

        private void HideWallPreview()
        {
            if (_wallPreviewFx != null) _wallPreviewFx.SetActive(false);
        }

        private ThurisazWallFx _wallPreviewFx;

        public static bool IsRuneEquipped(Player p)
        {
            return GetEquippedRune(p) != null;
        }

        /// <summary>
        /// The E key is read directly in addition to the Use bindings, so it works even when those
        /// bindings are remapped.
        /// </summary>
        private static bool UseHeld()
        {
            return ZInput.GetButton("Use") || ZInput.GetButton("JoyUse") ||
                Input.GetKey(KeyCode.E);
        }

        private static bool PlayerTakesInput(Player p) { return MagiaCasterKit.TakesInput(p); }

        internal static ItemDrop.ItemData GetEquippedRune(Player p)
        {
            return MagiaCasterKit.Equipped(p, RuneOfThurisazPlugin.IsRune);
        }

        /// <summary>
        /// Time left on the wall cooldown, never negative. For example, a cast at 10 s with a 3 s
        /// cooldown, read at 11.2 s, gives 1.8.
        /// </summary>
        private float CooldownRemaining()
        {
            return Mathf.Max(0f, _lastCastTime + _lastCooldown - Time.time);
        }

        /// <summary>
        /// Throttling applies only to calls that ask for it. Every message still updates
        /// _lastMsgTime, so an unthrottled message also delays a throttled one for 0.75 s.
        /// </summary>
        private void Msg(string text, bool throttle = false)
        {
            if (throttle && Time.time - _lastMsgTime < 0.75f) return;
            _lastMsgTime = Time.time;
            Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, text, 0, null, false);
            MagiaDiag.Info("msg." + text, "RuneOfThurisaz: " + text);
        }

        /// <summary>
        /// Gate checked at attack press. The 0.05 s and 0.05 eitr margins keep rounding from
        /// blocking a cast. The eitr check estimates the cost of a 0.2-charge volley. That cost
        /// drops to 0 in saturation or cast-flow mode, where payment comes from elsewhere.
        /// </summary>
        private bool CheckCanStart(Player p, int level)
        {
            if (CooldownRemaining() > 0.05f)
            {
                Msg(string.Format("Odnowienie {0:0.0} s", CooldownRemaining()));
                return false;
            }

            float cost = MagiaEnergy.SatThurisazOn ? 0f : RuneOfThurisazPlugin.WaveCost(0.2f) * EitrRate;
            if (MagiaCastFlow.ThurisazOn) cost = 0f;
            if (MagiaEnergy.Peek(p) < cost - 0.05f)
            {
                Msg("Za mało Eitru");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Fires a volley at release in a fixed order. It validates the charge, the charge counters
        /// and the flow, then resolves the target and pays. It then records stats, launches locally
        /// and to peers with the same spike origins, spends a charge if the throw kind needs one,
        /// and plays the sound. Any early return leaves eitr and charges untouched.
        /// </summary>
        private bool TryBolt(Player p, float charge, int level, bool sat = false, float satE = 0f)
        {
            LightKind kind = MagiaLightThrow.Kind(sat, sat && SatCanFire(satE), "Thurisaz");
            charge = MagiaLightThrow.VolleyCharge(kind, charge);
            if (charge < 0.12f)
            {
                Msg("Za krótkie ładowanie");
                return false;
            }
            string why;
            if (LightThrowRules.NeedsCharge(kind) && !MagiaCharges.CanSpend("Thurisaz", out why))
            {
                if (why != null) Msg(why);
                return false;
            }
            if (sat && kind == LightKind.Old && !SatCanFire(satE))
                return false;
            // In cast-flow mode the charge shrinks to what the gathered _castE covers. A negative
            // result means not even the minimum was gathered. The result is floored at 0.12 so a
            // partial volley still meets the minimum.
            if (!sat && MagiaCastFlow.ThurisazOn)
            {
                float partial = CastFlowRules.PartialCharge(
                    _castE, charge, c => RuneOfThurisazPlugin.WaveCost(c), Mathf.Max(1f, charge));
                if (partial < 0f)
                {
                    Msg("Za mało przepływu");
                    return false;
                }
                charge = Mathf.Max(0.12f, partial);
            }

            Character living;
            Vector3 target = ResolveAimPoint(p, out living);

            float nominal = RuneOfThurisazPlugin.WaveCost(charge);
            float cost = sat ? 0f : nominal;
            float paid = cost * EitrRate;
            // The nominal cost is checked against gathered flow before payment. In flow mode the
            // eitr cost is then zeroed, because the flow already paid for the volley.
            if (!sat && MagiaCastFlow.ThurisazOn && !CastFlowRules.Enough(_castE, nominal))
            {
                MagiaDiag.Info("rzut.Thurisaz", "Thurisaz: salwa nie powstała, zebrano " +
                    _castE.ToString("0.##") + " z " + nominal.ToString("0.##") + " Y");
                Msg("Za mało przepływu");
                return false;
            }
            if (!sat && MagiaCastFlow.ThurisazOn) { nominal = 0f; cost = 0f; paid = 0f; }
            // Peek is compared with the rate-scaled cost, but Pay receives the nominal amount.
            if (MagiaEnergy.Peek(p) < paid - 0.05f)
            {
                Msg("Za mało Eitru");
                return false;
            }
            if (!sat)
                MagiaEnergy.Pay(p, nominal, EnergyUse.Cast);

            MagiaRuniczna.MagiaRuneStats.AddCast(MagiaRuniczna.MagiaRuneId.Thurisaz);
            MagiaRuniczna.MagiaRuneStats.AddEitr(MagiaRuniczna.MagiaRuneId.Thurisaz, cost);

            Vector3 origin = p.GetCenterPoint() + p.transform.forward * 0.35f + Vector3.up * 0.1f;
            ThurisazBolt.LaunchVolley(origin, target, p, level, charge, _origins, _originCount);
            ThurisazPeerView.SendVolley(p, origin, target, level, charge, _origins, _originCount);
            // Cleared so a later volley cannot reuse origins from this release.
            _originCount = 0;
            if (LightThrowRules.SpendsCharge(kind))
            {
                string spentWhy;
                MagiaCharges.TrySpend("Thurisaz", out spentWhy);
            }
            try { RuneSounds.PlayAt(RuneSounds.Kind.Cast, origin, 0.55f, 25f, 1f); }
            catch (Exception ex) { MagiaLog.Site("RuneCaster.TryBolt#1", ex); }
            return true;
        }

        /// <summary>
        /// Places the aimed wall. If MagiaObjSpell.TryLay takes the cast, only the cast stat is
        /// counted and no wall is spawned here. Otherwise it enforces the minimum charge, checks
        /// flow or eitr against the width-based cost, pays, spawns the wall with its start pool,
        /// and starts the level cooldown.
        /// </summary>
        private bool TryPlaceWall(Player p, Vector3 ground, float width, float yaw, int level, float charge)
        {
            if (MagiaRuniczna.MagiaObjSpell.TryLay(MagiaRuniczna.MagiaRuneId.Thurisaz))
            {
                MagiaRuniczna.MagiaRuneStats.AddCast(MagiaRuniczna.MagiaRuneId.Thurisaz);
                return true;
            }
            if (charge < 0.12f)
            {
                Msg("Za krótkie ładowanie");
                return false;
            }

            float nominal = RuneOfThurisazPlugin.WallCost(width);
            float paid = nominal * EitrRate;
            bool scale = ThurisazWallScale.On;
            float barWidth = width;
            // With wall scaling on, enough flow to build any wall suffices. Without it, the full
            // cost must have been gathered.
            if (MagiaCastFlow.ThurisazOn &&
                (scale ? !CastFlowRules.Enough(_castE, nominal) : !CastFlowRules.Complete(_castE, nominal)))
            {
                MagiaDiag.Info("rzut.Thurisaz", "Thurisaz: granica nie powstała, zebrano " +
                    _castE.ToString("0.##") + " z " + nominal.ToString("0.##") + " Y");
                Msg(scale ? "Za mało przepływu, aby postawić granicę" : "Za mało przepływu");
                return false;
            }
            if (scale)
            {
                // The built width comes from the share of the full cost gathered, not from the
                // width chosen with the wheel.
                width = ThurisazWallRules.Width(_castE, nominal, 1f, barWidth);
                MagiaDiag.Info("rzut.Thurisaz", "Thurisaz: granica od ilości, zebrano " +
                    _castE.ToString("0.##") + " Y z pełnego kosztu " + nominal.ToString("0.##") +
                    " Y, szerokość " + width.ToString("0.##") + " m (z kółka " +
                    barWidth.ToString("0.##") + " m)");
            }
            if (MagiaCastFlow.ThurisazOn) { nominal = 0f; paid = 0f; }
            if (MagiaEnergy.Peek(p) < paid - 0.05f)
            {
                Msg("Za mało Eitru");
                return false;
            }
            MagiaEnergy.Pay(p, nominal, EnergyUse.Cast);

            MagiaRuniczna.MagiaRuneStats.AddCast(MagiaRuniczna.MagiaRuneId.Thurisaz);
            MagiaRuniczna.MagiaRuneStats.AddEitr(MagiaRuniczna.MagiaRuneId.Thurisaz, nominal);

            float pool = RuneOfThurisazPlugin.StartPool?.Value ?? 100f;
            PressureWall.Spawn(ground, width, yaw, MagiaStartPool.Start(pool, _castE, MagiaCastFlow.ThurisazOn), level);
            _lastCastTime = Time.time;
            _lastCooldown = RuneOfThurisazPlugin.CooldownFor(level);
            try { RuneSounds.PlayAt(RuneSounds.Kind.Cast, ground, 0.7f, 25f, 1f); }
            catch (Exception ex) { MagiaLog.Site("RuneCaster.TryPlaceWall#1", ex); }
            s_lastWallWidth = width;
            // In scale mode the wheel width is remembered instead of the built width, so the next
            // ghost wall opens at the width the player chose.
            if (scale) s_lastWallWidth = barWidth;
            Msg(string.Format("Thurisaz: granica {0:0.0} m", width));
            return true;
        }

        /// <summary>
        /// Requires at least 0.15 charge and an active target wall. The wall's own TryRelease
        /// decides whether its poured eitr covers the release, and no player eitr is spent here.
        /// </summary>
        private bool TryRelease(Player p, PressureWall wall, float charge)
        {
            if (charge < 0.15f)
            {
                Msg("Za krótkie ładowanie");
                return false;
            }

            if (wall == null || !wall.IsActive)
            {
                Msg("Brak granicy");
                return false;
            }

            if (!wall.TryRelease(charge, p))
            {
                Msg("Za mało eitru w granicy");
                return false;
            }

            MagiaRuniczna.MagiaRuneStats.AddCast(MagiaRuniczna.MagiaRuneId.Thurisaz);
            Msg("Thurisaz: Uwolnienie presji");
            return true;
        }

        /// <summary>
        /// Runs only with cast flow on. The payment bar applies to walls always, to volleys only
        /// when saturation is off, and never to releases. Each frame it asks MagiaCastFlow for flow
        /// toward the current nominal cost and adds it to _castE. It also shows progress, and in
        /// scale mode the resulting wall size.
        /// </summary>
        private void AdvanceCastFlow(Player p)
        {
            if (!MagiaCastFlow.ThurisazOn) return;
            bool useBar = !_releaseMode && (_wallMode || !MagiaCastFlow.ThurisazSatOn);
            _ui.PayY = useBar;
            if (!useBar)
            {
                _ui.PayProgress = -1f;
                _ui.PayCost = -1f;
                return;
            }
            float nominal = _wallMode
                ? RuneOfThurisazPlugin.WallCost(_wallWidth)
                : RuneOfThurisazPlugin.WaveCost(_charge);
            float gain = MagiaCastFlow.Grant("Thurisaz", _castE, nominal);
            if (gain > 0f) _castE = CastFlowRules.Add(_castE, gain);
            _ui.PayProgress = CastFlowRules.Progress(_castE, nominal);
            _ui.PayCost = nominal;
            _ui.WallText = _wallMode && ThurisazWallScale.On
                ? ThurisazWallRules.Text(_castE, nominal, 1f, _wallWidth) : null;
            // Flow pays for the cast, so the eitr cap flag from AdvanceCharge is cleared.
            _capped = false;
        }

        /// <summary>
        /// Negative rates are clamped to 0, so costs scaled by it are never negative.
        /// </summary>
        private static float EitrRate { get { return Mathf.Max(0f, MagiaEnergy.Rate()); } }

        /// <summary>
        /// Looping 2D charge sound, added to this GameObject on first use.
        /// </summary>
        private AudioSource _hum;
        /// <summary>
        /// Next time a charge update may go to peers, which limits broadcasts to one every 0.2 s.
        /// </summary>
        private float _nextPeerSend;
        /// <summary>
        /// Energy gathered in saturation mode. StopCharging and cancel call FlowBoostStart when it
        /// is above 0.
        /// </summary>
        private float _satE;
        /// <summary>
        /// Time the current session started or ended. AdvanceSat waits 0.2 s after it before
        /// gathering when light throw is on.
        /// </summary>
        private float _satHoldAt;

        /// <summary>
        /// Fades the hum toward a volume of 0.28 × global volume × (0.55 + 0.45 × charge) while
        /// charging or pouring, and toward 0 otherwise, at 2.5 volume units per second. For
        /// example, charge 0.5 at full volume targets about 0.22. Pitch rises from 0.85 at charge 0
        /// to 1.4 at charge 1 and above.
        /// </summary>
        private void UpdateHum()
        {
            float wantVol = (_charging || _wasSaturating)
                ? 0.28f * RuneSounds.Volume * (0.55f + 0.45f * _charge)
                : 0f;
            if (_hum == null)
            {
                _hum = gameObject.AddComponent<AudioSource>();
                _hum.loop = true;
                _hum.playOnAwake = false;
                _hum.spatialBlend = 0f; // 2D
                _hum.volume = 0f;
            }
            try
            {
                if ((_charging || _wasSaturating) && _hum.clip == null)
                    _hum.clip = RuneSounds.Get(RuneSounds.Kind.ChargeLoop);
                if ((_charging || _wasSaturating) && !_hum.isPlaying && _hum.clip != null) _hum.Play();
                if (!_charging && !_wasSaturating && _hum.isPlaying) _hum.Stop();
                _hum.volume = Mathf.MoveTowards(_hum.volume, wantVol, Time.deltaTime * 2.5f);
                _hum.pitch = 0.85f +
                    0.55f * Mathf.Clamp01(_charge);
            }
            catch (Exception ex) { MagiaLog.Site("RuneCaster.UpdateHum#1", ex); }
        }

        /// <summary>
        /// Adds one frame's step. Non-volley charge stops at 1. Volley charge passes freely up to
        /// 1. Beyond 1 it is capped at the affordable amount, but never drops below the previous
        /// charge or 1. For example, charge 1.3, step 0.05 and affordable 1.32 give 1.32, and the
        /// next frame stays at 1.32.
        /// </summary>
        internal static float NextCharge(float charge, float step, bool volley, float eitrNominal)
        {
            float c = charge + step;
            if (!volley) return Mathf.Min(1f, c);
            if (c <= 1f) return c;
            return Mathf.Max(Mathf.Max(1f, charge), Mathf.Min(c, RuneOfThurisazPlugin.AffordableVolley(eitrNominal)));
        }

        /// <summary>
        /// Charge time is floored at 0.1 s. With the default 1.4 s, each second adds about 0.71, so
        /// a full charge takes 1.4 s. The affordability limit is the player's eitr divided by the
        /// rate, or unlimited when the rate is 0. In flow mode the gathered _castE is the limit
        /// instead.
        /// </summary>
        private void AdvanceCharge(Player p)
        {
            if (MagiaEnergy.SatThurisazOn && !_releaseMode && !_wallMode) { AdvanceSat(p); return; }
            float chargeTime = Mathf.Max(0.1f, RuneOfThurisazPlugin.ChargeTime?.Value ?? 1.4f);
            float rate = EitrRate;
            float c = NextCharge(_charge, Time.deltaTime / chargeTime, !_releaseMode && !_wallMode,
                rate > 0f ? MagiaEnergy.Peek(p) / rate : float.MaxValue);
            if (MagiaCastFlow.ThurisazOn && !_releaseMode && !_wallMode && !MagiaEnergy.SatThurisazOn)
                c = NextCharge(_charge, Time.deltaTime / chargeTime, true, _castE);

            float cost;
            // The release cost is not scaled by the rate because it is paid from the wall's poured
            // eitr. The wall cost depends on width, not charge.
            if (_releaseMode && _releaseTarget != null)
                cost = RuneOfThurisazPlugin.ReleaseCost(_releaseTarget.Width, c);
            else if (_wallMode) cost = RuneOfThurisazPlugin.WallCost(_wallWidth) * rate;
            else cost = RuneOfThurisazPlugin.WaveCost(c) * rate;

            if (_releaseMode)
            {
                float available = _releaseTarget != null ? _releaseTarget.PouredEitr : 0f;
                // A short-funded release is held at 0.99, so it cannot reach full charge while the
                // wall lacks eitr. For player-paid casts the flag only marks the shortfall.
                _capped = available < cost - 0.05f && c > 0.05f;
                if (_capped)
                    c = Mathf.Min(c, 0.99f);
            }
            else
            {
                float playerEitr = MagiaEnergy.Peek(p);
                _capped = playerEitr < cost - 0.05f && c > 0.05f;
            }

            _charge = c;
        }

        /// <summary>
        /// Reopens at the last width used, clamped to this level's range, or at the minimum before
        /// any width is remembered. For example, with a range of 4–8 m and a remembered 10 m, it
        /// returns 8.
        /// </summary>
        private static float InitialWallWidth(int level)
        {
            float min = RuneOfThurisazPlugin.StartWidthMeters();
            float max = RuneOfThurisazPlugin.MaxWidthFor(level);
            return Mathf.Clamp(s_lastWallWidth > 0f ? s_lastWallWidth : min, min, max);
        }

        /// <summary>
        /// Each frame in a non-release session, this handles the E toggle. In wall mode it also
        /// applies mouse-wheel width changes and recomputes the ghost wall's point and facing. The
        /// wall stands along the flattened look direction at _wallOrbit metres, snapped to ground.
        /// Its yaw faces away from the player.
        /// </summary>
        private void UpdateChargeMode(Player p)
        {
            if (_releaseMode) return;
            bool wasWall = _wallMode;
            _wallMode = NextWallMode(_wallMode, MagiaRuniczna.MagiaBeam.UseDown());
            if (!_wallMode)
            {
                if (wasWall) HideWallPreview();
                return;
            }
            if (!wasWall) _wallWidth = InitialWallWidth(_chargeLevel);

            // Claims the wheel for this frame; Update clears the claim before each Tick.
            ThurisazWheelBlock.Consume = true;
            int notch = ThurisazWheelBlock.ReadNotch();
            if (notch != 0)
            {
                float min = RuneOfThurisazPlugin.StartWidthMeters();
                float max = RuneOfThurisazPlugin.MaxWidthFor(_chargeLevel);
                float prev = _wallWidth;
                _wallWidth = Mathf.Clamp(
                    _wallWidth + notch * RuneOfThurisazPlugin.WidthStepMeters(),
                    min, max);
                if (Mathf.Abs(_wallWidth - prev) > 0.001f)
                {
                    s_lastWallWidth = _wallWidth;
                    try
                    {
                        // Higher pitch on increase, lower on decrease.
                        RuneSounds.PlayAt(RuneSounds.Kind.Cast,
                            p.GetCenterPoint(), 0.18f,
                            8f,
                            notch > 0 ? 1.25f : 0.9f);
                    }
                    catch (Exception ex) { MagiaLog.Site("RuneCaster.UpdateChargeMode#1", ex); }
                }
            }

            Vector3 playerPos = p.transform.position;
            Vector3 look = GetLookFlat(p);
            const float MIN_DIST = 2f;
            const float MAX_DIST = 12f;

            Vector3 candidatePoint;
            Vector3 candidateNormal;
            bool haveHit = TryRayGround(p, out candidatePoint, out candidateNormal);
            if (haveHit)
            {
                Vector3 dFromPlayer = candidatePoint - playerPos;
                dFromPlayer.y = 0f;
                float dist = dFromPlayer.magnitude;
                // A ground hit sets the distance, clamped to 2–12 m. Without a hit the previous
                // distance is kept.
                _wallOrbit = Mathf.Clamp(dist, MIN_DIST, MAX_DIST);
            }
            _wallOrbit = Mathf.Clamp(_wallOrbit, MIN_DIST, MAX_DIST);

            Vector3 flatTarget = playerPos + look * _wallOrbit;
            _wallPoint = SnapToGround(flatTarget, playerPos.y, haveHit, candidatePoint, candidateNormal);

            Vector3 wallDir = _wallPoint - playerPos;
            wallDir.y = 0f;
            if (wallDir.sqrMagnitude < 0.01f) wallDir = look;
            // The yaw points from player to wall. For example, a wall point 3 m along +x gives
            // 90°. Near-zero offsets fall back to the look direction, so LookRotation never gets a
            // zero vector.
            _wallYaw = Quaternion.LookRotation(wallDir.normalized, Vector3.up).eulerAngles.y;
        }

        internal static bool NextWallMode(bool wall, bool eDown)
        {
            return eDown ? !wall : wall;
        }

        /// <summary>
        /// Shows the local orb every frame. It sends the charge and target to peers no more than
        /// once every 0.2 s.
        /// </summary>
        private void UpdateChargeOrb(Player p)
        {
            Character living;
            Vector3 target = ResolveAimPoint(p, out living);
            _chargeOrb.Show(p, _charge, target);
            if (Time.time >= _nextPeerSend)
            {
                _nextPeerSend = Time.time + 0.2f;
                ThurisazPeerView.SendCharge(p, _charge, target);
            }
        }

        /// <summary>
        /// Full abort. It hands any gathered flow back through MagiaCastFlow.Cancel, drops the flow
        /// claim, ends the busy state, and hides all charge visuals at once. Unlike
        /// EndChargeSession, it also clears _castE and the UI.
        /// </summary>
        private void StopCharging()
        {
            if (_satE > 0f) MagiaEnergy.FlowBoostStart();
            _satE = 0f;
            _satHoldAt = Time.time;
            if (_castE > 0f) MagiaCastFlow.Cancel(_castE);
            _castE = 0f;
            MagiaCastFlow.Release("Thurisaz");
            if (_charging) MagiaCastBusy.End();
            _charging = false;
            _wallMode = false;
            _releaseMode = false;
            _releaseTarget = null;
            _ui.HideImmediate();
            _marker.Hide();
            _chargeOrb.Hide();
            HideWallPreview();
        }

        /// <summary>
        /// Clears only the session flags. At release, _castE stays set so TryBolt and TryPlaceWall
        /// can still read it; Tick zeroes it after the cast.
        /// </summary>
        private void EndChargeSession()
        {
            _satE = 0f;
            _satHoldAt = Time.time;
            if (_charging) MagiaCastBusy.End();
            _charging = false;
            _wallMode = false;
            _releaseMode = false;
            _releaseTarget = null;
        }

        /// <summary>
        /// True while the dispel hint is shown or a block press has been taken by the dispel hold.
        /// Other code can read this to leave block input alone.
        /// </summary>
        internal static bool SuppressBlock
        {
            get { return s_hintShown || s_swallowRmb; }
        }

        /// <summary>
        /// The wheel claim is cleared before Tick, so only code that reads the wheel this frame
        /// holds it. On any exception the charge is stopped, both static block flags are cleared,
        /// and the error is logged once under a fixed key.
        /// </summary>
        private void Update()
        {
            try
            {
                ThurisazWheelBlock.Consume = false;
                ThurisazWidenFlow.Pump();
                Tick();
                UpdateHum();
                _ui.Tick();
                _marker.Tick();
                _hint.Tick();
            }
            catch (Exception ex)
            {
                try { StopCharging(); } catch (Exception e2) { MagiaLog.Site("RuneOfThurisaz.RuneCaster.Update#stop", e2); }
                s_hintShown = false;
                s_swallowRmb = false;
                MagiaLog.Once(RuneOfThurisazPlugin.Log, "thurisaz.caster",
                    "Błąd Thurisaz: " + ex, BepInEx.Logging.LogLevel.Error);
            }
        }

        /// <summary>
        /// Per-frame state machine. It resets on a book-cast epoch change or missing player or
        /// network, and handles dispel, hover and pouring while idle. It exits if no rune is
        /// equipped or input is blocked, skips attack while pouring, then either advances the
        /// active session or starts one on an attack press.
        /// </summary>
        private void Tick()
        {
            if (Player.m_localPlayer == null) return;
            if (_bookCancelEpoch != MagiaRuniczna.MagiaBookCastGate.Epoch)
            {
                _bookCancelEpoch = MagiaRuniczna.MagiaBookCastGate.Epoch;
                StopCharging();
            }
            Player p = Player.m_localPlayer;
            if (p == null || ZNet.instance == null)
            {
                StopCharging();
                _prevHeld = false;
                ResetDispel();
                _saturating = null;
                _wasSaturating = false;
                HideWallPreview();
                return;
            }
            bool canAct = PlayerTakesInput(p) && !p.InPlaceMode() &&
                !p.IsDead() && !Hud.InRadial();

            try { ThurisazBonds.Tick(p, GetEquippedRune(p) != null, _charging && !_releaseMode); }
            catch (Exception ex) { MagiaLog.Site("RuneOfThurisaz/RuneCaster.Tick#1", ex); }

            if (_charging)
            {
                s_hintShown = false;
                _hint.Set(false);
            }
            else
                UpdateDispel(p, canAct && MagiaRuniczna.MagiaBookAccess.InHandForInput(p));
            UpdateHover(canAct && !_charging);
            UpdateSaturate(p, canAct && !_charging);

            ItemDrop.ItemData rune = GetEquippedRune(p);
            if (rune == null) { StopCharging(); _prevHeld = false; HideWallPreview(); return; }

            MagiaRuniczna.SharedRuneItemSetup.HardenItemInstance(rune);
            float maxDur = rune.GetMaxDurability();
            // The equipped rune's durability is kept at its maximum every frame.
            if (rune.m_durability < maxDur) rune.m_durability = maxDur;

            if (!canAct) { StopCharging(); _prevHeld = false; HideWallPreview(); return; }

            if (_wasSaturating) { _prevHeld = false; return; }

            // A configured value of 0 (KeyCode.None) means no alternate attack key.
            KeyCode altKey = (KeyCode)(RuneOfThurisazPlugin.AltKey != null ? (int)RuneOfThurisazPlugin.AltKey.Value : 0);
            bool attackHeldNow = ZInput.GetButton("Attack") || ZInput.GetButton("JoyAttack") || Input.GetMouseButton(0)
                || ((int)altKey != 0 && ZInput.GetKey(altKey));
            bool wasHeldEarlier = _prevHeld;
            bool attackPressed = attackHeldNow && !wasHeldEarlier;
            _prevHeld = attackHeldNow;

            // Odwołanie ładowania: PPM.
            bool rmb = ZInput.GetButtonDown("Block") || ZInput.GetButtonDown("JoyBlock");

            // The block press cancels the session. Gathered flow and saturation energy are
            // returned as in StopCharging, but the UI plays its cancel state instead of vanishing.
            if (_charging)
            {
                if (rmb)
                {
                    if (_satE > 0f) MagiaEnergy.FlowBoostStart();
                    if (_castE > 0f) MagiaCastFlow.Cancel(_castE);
                    MagiaCastFlow.Release("Thurisaz");
                    _castE = 0f;
                    EndChargeSession();
                    _ui.Cancel();
                    _marker.Hide();
                    _chargeOrb.Hide();
                    HideWallPreview();
                    Msg("Anulowano");
                    return;
                }

                if (!attackHeldNow)
                {
                    // Release = fire (bolt, wall or pressure release).
                    float charge = _charge;
                    bool cast = _wallMode;
                    bool releaseCast = _releaseMode;
                    PressureWall releaseWall = _releaseTarget;
                    float placeWidth = _wallWidth;
                    float placeYaw = _wallYaw;
                    Vector3 placePoint = _wallPoint;
                    int level = _chargeLevel;
                    float releaseSat = _satE;
                    bool releaseSation = MagiaEnergy.SatThurisazOn;
                    MagiaCastFlow.Release("Thurisaz");
                    _originCount = _chargeOrb.GetSpikeOrigins(_origins);
                    EndChargeSession();
                    _chargeOrb.Hide();
                    HideWallPreview();

                    // Exactly one outcome runs: release when a release target exists, otherwise a
                    // wall in wall mode, otherwise a volley.
                    if (releaseCast && releaseWall != null)
                    {
                        if (releaseSat > 0f) MagiaEnergy.FlowBoostStart();
                        if (TryRelease(p, releaseWall, charge)) _ui.Cast();
                        else _ui.Cancel();
                    }
                    else if (cast)
                    {
                        if (releaseSat > 0f) MagiaEnergy.FlowBoostStart();
                        if (TryPlaceWall(p, placePoint, placeWidth, placeYaw, level, charge))
                        {
                            _ui.Cast();
                            _marker.Flash();
                        }
                        else
                        {
                            _ui.Cancel();
                            _marker.Hide();
                        }
                    }
                    else
                    {
                        _chargeOrb.Hide();
                        if (TryBolt(p, charge, level, releaseSation, releaseSat)) _ui.Cast();
                        else _ui.Cancel();
                    }
                    // Zeroed after the cast, because the casting methods read it.
                    _castE = 0f;
                    return;
                }
                // The order matters: charge first, then mode and aim, then flow. The flow cost
                // then uses this frame's charge and wall width.
                AdvanceCharge(p);
                UpdateChargeMode(p);
                AdvanceCastFlow(p);
                float charge2 = _charge;
                if (_releaseMode)
                {
                    _chargeOrb.Hide();
                    float chargeCost = _releaseTarget != null
                        ? RuneOfThurisazPlugin.ReleaseCost(_releaseTarget.Width, charge2) : 0f;
                    _ui.ShotPayment = null;
                    _ui.SetChargeTimed(charge2, 1f, chargeCost * EitrRate, _capped);
                    MagiaHintHud.Set("Thurisaz.release", "<color=#F07A50>Thurisaz: Uwolnienie presji — puść lewy przycisk myszy</color>", 40f);
                    MagiaHintHud.Tick();
                }
                else if (_wallMode)
                {
                    _chargeOrb.Hide();
                    float wallCost = RuneOfThurisazPlugin.WallCost(_wallWidth);
                    _ui.ShotPayment = null;
                    _ui.SetCharge(charge2, _wallWidth, wallCost * EitrRate, _capped);
                    UpdateWallPreview();
                    float hintMax = RuneOfThurisazPlugin.MaxWidthFor(_chargeLevel);
                    MagiaHintHud.Set("Thurisaz.wall",
                        string.Format("<color=#F07A50>Granica {0:0.0}/{1:0} m · {2:0.#} m od ciebie</color>",
                            _wallWidth, hintMax, _wallOrbit) +
                        "  <color=#FFFFFF>[kółko]</color> szerokość  "
                        + "<color=#FFFFFF>[mysz]</color> obrót  "
                        + "<color=#FFFFFF>[puść lewy przycisk myszy]</color> postaw  "
                        + "<color=#FFFFFF>[E]</color> salwa", 40f);
                    if (ThurisazWallScale.On)
                        MagiaHintHud.Set("Thurisaz.wall",
                            "<color=#F07A50>Granica: " +
                            ThurisazWallRules.Text(_castE, wallCost, 1f, _wallWidth) +
                            "  •  " + _wallOrbit.ToString("0.#") + " m od ciebie</color>" +
                            "  <color=#FFFFFF>[kółko]</color> szerokość  "
                            + "<color=#FFFFFF>[mysz]</color> obrót  "
                            + "<color=#FFFFFF>[puść lewy przycisk myszy]</color> postaw  "
                            + "<color=#FFFFFF>[E]</color> salwa", 40f);
                    MagiaHintHud.Tick();
                }
                else
                {
                    float cost = RuneOfThurisazPlugin.WaveCost(charge2);
                    // Charge scaled by the charge time; for example, 0.5 × 1.4 gives 0.7.
                    float eitrFloor = charge2 * Mathf.Max(0.1f, RuneOfThurisazPlugin.ChargeTime?.Value ?? 1.4f);
                    _ui.ShotPayment = MagiaLightThrow.On && MagiaEnergy.SatThurisazOn
                        ? MagiaLightThrow.Payment(_satE) : null;
                    _ui.SetChargeTimed(charge2, eitrFloor, cost * EitrRate, _capped);
                    _marker.Hide();
                    UpdateChargeOrb(p);
                    int spikes = ThurisazChargeOrb.SpikeCount(charge2);
                    // The hint shows spikes out of 8, matching the size of the origin buffer.
                    MagiaHintHud.Set("Thurisaz.bolt", string.Format("<color=#F07A50>Kolce: {0}/{1}</color>" +
                        "  <color=#FFFFFF>[puść lewy przycisk myszy]</color> salwa  "
                        + "<color=#FFFFFF>[E]</color> granica", spikes, 8), 40f);
                    MagiaHintHud.Tick();
                }
                return;
            }

            if (attackPressed)
            {
                int level = RuneOfThurisazPlugin.ClampLevel(rune.m_quality);

                // Uwolnij presję: wyższe rangi, celujesz w własną granicę.
                if (level >= 4)
                {
                    PressureWall own = PressureWall.FindHovered(_hoverWall);
                    if (own != null && own.Level >= 4 &&
                        own.OwnerPid == p.GetPlayerID())
                    {
                        float minCost = RuneOfThurisazPlugin.ReleaseCost(own.Width, 0.2f);
                        if (own.PouredEitr < minCost - 0.05f)
                        {
                            Msg("Za mało eitru w granicy");
                            return;
                        }

                        _charging = true;
                        MagiaCastBusy.Begin();
                        _charge = 0f;
                        _capped = false;
                        _chargeLevel = level;
                        _wallMode = false;
                        _releaseMode = true;
                        _releaseTarget = own;
                        if (RuneOfThurisazPlugin.ShowChargeBar?.Value == true) _ui.Begin();
                        return;
                    }
                }

                if (!CheckCanStart(p, level)) return;

                // A new session starts from zero charge and no gathered flow or saturation, with
                // the width reopened from memory.
                _charging = true;
                MagiaCastBusy.Begin();
                _charge = 0f;
                _satE = 0f; _satHoldAt = Time.time;
                _castE = 0f;
                _ui.PayProgress = -1f;
                _ui.PayCost = -1f;
                _ui.PayY = false;
                _capped = false;
                _chargeLevel = level;
                _wallMode = false;
                _releaseMode = false;
                _releaseTarget = null;
                _wallWidth = InitialWallWidth(level);

                if (RuneOfThurisazPlugin.ShowChargeBar?.Value == true) _ui.Begin();
            }
        }

        private void UpdateHover(bool can)
        {
            _hoverWall = can ? PressureWall.FindHovered(_hoverWall) : null;
        }

        /// <summary>
        /// While Use is held on a hovered, undispelled wall within pour reach, it highlights the
        /// wall, lets the owner resize it, and pours eitr in. In flow mode, granted flow fills up
        /// to the pool room without charging the player. Otherwise, each frame pours min(eitr, rate
        /// × dt × EitrRate), capped by Room400.
        /// </summary>
        private void UpdateSaturate(Player p, bool can)
        {
            if (!can || p == null)
            {
                _saturating = null;
                _wasSaturating = false;
                return;
            }
            PressureWall wall = PressureWall.FindHovered(_hoverWall);
            if (wall == null || wall.IsDispelling)
            {
                if (_wasSaturating && _saturating != null)
                    try { RuneCircleCore.ClearPourHighlight(_saturating.GetInstanceID()); }
                    catch (Exception ex) { MagiaLog.Site("RuneCaster.UpdateSaturate#1", ex); }
                _saturating = null;
                _wasSaturating = false;
                return;
            }
            if (!UseHeld())
            {
                if (_wasSaturating)
                    try { RuneCircleCore.ClearPourHighlight(wall.GetInstanceID()); }
                    catch (Exception ex) { MagiaLog.Site("RuneCaster.UpdateSaturate#2", ex); }
                _saturating = null;
                _wasSaturating = false;
                return;
            }
            if (!MagiaDesignConstants.CanPourOrBreak(true, p.GetCenterPoint(), wall.GroundCenter,
                wall.PourRadius))
            {
                _saturating = null;
                _wasSaturating = false;
                return;
            }
            _saturating = wall;
            _wasSaturating = true;
            try { RuneCircleCore.SetPourHighlight(RuneCircleCore.CircleKind.Thurisaz,
                wall.GetInstanceID()); }
            catch (Exception ex) { MagiaLog.Site("RuneCaster.UpdateSaturate#3", ex); }

            TickResizeExisting(p, wall);

            float rate = RuneOfThurisazPlugin.PourRate?.Value ?? 25f;
            if (MagiaEnergy.FlowOn)
            {
                float flow = MagiaEnergy.FlowGrant("wlew:Thurisaz",
                    Mathf.Min(rate * Time.deltaTime, ThurisazWallScale.PoolRoom(wall.PouredEitr)));
                if (flow > 0.001f) wall.SetPouredPaid(wall.PouredEitr + flow, 0f);
                if (flow > 0.001f)
                    MagiaPourFx.Local(wall.transform, flow, 5);
                return;
            }

            float playerAvail = MagiaEnergy.Peek(p);
            float stepEitr = Mathf.Min(playerAvail, rate * Time.deltaTime * EitrRate);
            if (stepEitr <= 0.001f) return;

            // For example, rate 25, dt 0.02, EitrRate 2 and 10 eitr give a step of 1.0 eitr. That
            // is 0.5 nominal added to the wall.
            float stepNominal = Mathf.Min(stepEitr / Mathf.Max(0.01f, EitrRate),
                MagiaPoolCaps.Room400(wall.PouredEitr));
            if (stepNominal <= 0.001f) return;

            MagiaEnergy.Pay(p, stepNominal, EnergyUse.Pour);
            wall.SetPouredPaid(wall.PouredEitr + stepNominal, stepNominal);
            MagiaPourFx.Local(wall.transform, stepNominal, 5);
            MagiaRuniczna.MagiaRuneStats.AddEitr(MagiaRuniczna.MagiaRuneId.Thurisaz, stepNominal);
        }

        /// <summary>
        /// Only the owner, or anyone when the owner ID is 0, may resize. It first advances any
        /// queued widening, then applies one wheel notch. A downward notch ends the widening.
        /// Widening costs the configured amount per metre, 6 by default, so 1 m needs 6 nominal.
        /// Shrinking is free. In widen-flow mode growth is queued instead of paid.
        /// </summary>
        private void TickResizeExisting(Player p, PressureWall z)
        {
            long me = p.GetPlayerID();
            long owner = z.OwnerPid;
            if (owner != 0L && owner != me) return; // foreign magic — no rescale, just replenish

            ThurisazWheelBlock.Consume = true;
            float progressed = ThurisazWidenFlow.Tick(z);
            if (progressed > 0f)
            {
                s_lastWallWidth = progressed;
                MagiaRuniczna.MagiaRuneStats.AddEitr(
                    MagiaRuniczna.MagiaRuneId.Thurisaz, ThurisazWidenFlow.TakeSpent());
                if (ThurisazWidenFlow.Done)
                    Msg(string.Format("Thurisaz: granica {0:0.0} m", progressed));
            }

            int notch = ThurisazWheelBlock.ReadNotch();
            if (notch == 0) return;
            if (notch < 0) ThurisazWidenFlow.End();

            float min = RuneOfThurisazPlugin.StartWidthMeters();
            float max = RuneOfThurisazPlugin.MaxWidthFor(z.Level);
            float prev = z.Width;
            float next = Mathf.Clamp(prev + notch * RuneOfThurisazPlugin.WidthStepMeters(), min, max);
            // At the width limit nothing changes, and a throttled message names the limit.
            if (Mathf.Abs(next - prev) < 0.001f)
            {
                Msg(notch > 0
                    ? string.Format("Thurisaz: największa szerokość {0:0.#} m", max)
                    : string.Format("Thurisaz: najmniejsza szerokość {0:0.#} m", min), true);
                return;
            }

            if (next > prev)
            {
                float expandPerM = RuneOfThurisazPlugin.WallExpandCostPerMeter?.Value
                    ?? 6f;
                float grow = (next - prev) * expandPerM;
                if (MagiaCastFlow.ThurisazWidenOn)
                {
                    ThurisazWidenFlow.Queue(z, next, min, max);
                    Msg(string.Format("Thurisaz: poszerzam granicę do {0:0.0} m",
                        ThurisazWidenFlow.Target), true);
                    return;
                }
                if (MagiaEnergy.Peek(p) < grow * EitrRate - 0.05f)
                {
                    Msg("Za mało Eitru na poszerzenie", true);
                    return;
                }
                MagiaEnergy.Pay(p, grow, EnergyUse.Cast);
                MagiaRuniczna.MagiaRuneStats.AddEitr(MagiaRuniczna.MagiaRuneId.Thurisaz, grow);
            }

            z.SetWidthLocal(next);
            s_lastWallWidth = next;
            try
            {
                RuneSounds.PlayAt(RuneSounds.Kind.Cast, z.Center,
                    0.22f,
                    10f,
                    notch > 0 ? 1.25f : 0.9f);
            }
            catch (Exception ex)
            {
                MagiaLog.Site("RuneOfThurisaz/RuneCaster.TickResizeExisting#1", ex);
            }
            Msg(string.Format("Thurisaz: granica {0:0.0} m", next));
        }

        /// <summary>
        /// Shows the dispel hint on a hovered wall this player may dispel. Holding block feeds
        /// MagiaDispelHold, and a dispel is requested once the hold completes. While block is held
        /// the press is marked as swallowed.
        /// </summary>
        private void UpdateDispel(Player p, bool canAct)
        {
            s_hintShown = false;
            if (!canAct || p == null)
            {
                s_swallowRmb = false;
                MagiaDispelHold.Ready("Thurisaz", 0, false, false);
                _hint.Set(false);
                return;
            }
            PressureWall wall = PressureWall.FindHovered(_hoverWall);
            if (wall == null || !wall.CanBeDispelledBy(p.GetPlayerID()))
            {
                MagiaDispelHold.Ready("Thurisaz", 0, false, false);
                _hint.Set(false);
                return;
            }
            s_hintShown = true;
            _hint.Set(true);
            bool rawDown = ZInput.GetButton("Block") || ZInput.GetButton("JoyBlock") || Input.GetMouseButton(1);
            int wallId = wall.GetInstanceID();
            if (MagiaDispelHold.Ready("Thurisaz", wallId, true, rawDown))
            {
                s_swallowRmb = true;
                wall.RequestDispel(p.GetPlayerID());
                Msg("Thurisaz: gaszenie granicy");
            }
            else if (rawDown) s_swallowRmb = true;
        }

        private void ResetDispel()
        {
            s_hintShown = false;
            s_swallowRmb = false;
            _hint.Set(false);
        }

        /// <summary>
        /// With light throw on, gathering waits 0.2 s after the session starts. Gathered energy is
        /// capped at 100000, and the charge is derived from it each frame instead of from time.
        /// </summary>
        private void AdvanceSat(Player p)
        {
            if (MagiaLightThrow.On && Time.time - _satHoldAt <= 0.2f) return;
            float room = 100000f - _satE;
            if (room < 0f) room = 0f;
            float gain = MagiaEnergy.FlowGrant("nasyc:Thurisaz", room);
            if (gain > 0f) _satE += gain;
            _charge = SatCharge(_satE);
            _capped = false;
        }

        /// <summary>
        /// Converts saturation energy into a volley charge. Light throw adds a base of 0.12, which
        /// matches TryBolt's minimum. The rest comes from SaturationRules, using the empty-volley
        /// cost and the gap between full and empty volley costs.
        /// </summary>
        private static float SatCharge(float e)
        {
            return (MagiaLightThrow.On ? 0.12f : 0f) +
                MagiaRuniczna.SaturationRules.ShotCharge(
                    MagiaLightThrow.Power(RuneOfThurisazPlugin.WaveCost(0f), MagiaEnergy.SatPower(4, e)),
                    RuneOfThurisazPlugin.WaveCost(0f),
                    RuneOfThurisazPlugin.WaveCost(1f) - RuneOfThurisazPlugin.WaveCost(0f));
        }

        /// <summary>
        /// The empty-volley cost is the threshold that saturation power is tested against.
        /// </summary>
        private static bool SatCanFire(float e)
        {
            return MagiaRuniczna.SaturationRules.CanFire(
                MagiaEnergy.SatPower(4, e), RuneOfThurisazPlugin.WaveCost(0f));
        }
    }
}
