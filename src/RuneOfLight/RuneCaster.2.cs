/*
 * Runs the Light rune's input loop once per frame from Update. Holding attack (or the extra key)
 * charges a light projectile, pressing use while charging switches to placing a light circle,
 * releasing fires TryDropBall or TryCast, and Block cancels. A press fills the shared session
 * fields (_charging, _charge, _area, _satE, _castE, _placeCircle, _chargeLevel), the Advance*
 * methods grow them each frame, and EndChargeSession or StopCharging clears them. Outside a
 * session it finds the nearby or looked-at light to offer pickup, a dispel hint, a boundary ring
 * and scroll resizing. The static flags SuppressBlock and ConsumesScrollWheel tell other code
 * which inputs the rune currently owns.
 */
using System;
using UnityEngine;

namespace RuneOfLight
{
    // Rzucanie runy Światła. Trzymanie ataku (lub dodatkowego klawisza) ładuje rzut, puszczenie
    // wypuszcza pocisk światła; „użyj” w trakcie ładowania przełącza na stawianie kręgu,
    // Block przerywa. Przycisk „użyj” przejmujemy tylko wtedy, gdy nic innego go nie konsumuje
    // (ruda, roślina, przedmiot, postać, obiekt do użycia).
    public class RuneCaster : MonoBehaviour
    {
        /// <summary>
        /// Both times start far in the past so the first cooldown check and the first throttled
        /// message pass. For example, CooldownRemaining gives max(0, -9999 + cooldown - now), which
        /// is 0 for any realistic cooldown.
        /// </summary>
        float _lastCastTime = -9999f, _lastMsgTime = -9999f;
        readonly RadialChargeUI _ui = new RadialChargeUI();
        readonly AimMarker _marker = new AimMarker();
        /// <summary>
        /// Pickup and dispel hint; UpdateDispel builds its text and turns it on or off every frame
        /// while not charging.
        /// </summary>
        readonly MagiaRuniczna.DispelHintUI _hint = new MagiaRuniczna.DispelHintUI("RuneOfLight");
        /// <summary>
        /// Ring drawn on the surface around the light under the crosshair, driven by
        /// UpdateHoverBoundary.
        /// </summary>
        readonly SurfaceRing _hoverRing = new SurfaceRing("HoverBoundary");
        /// <summary>
        /// Height above the aimed surface for a circle cast. It is reset by DefaultPlaceHeight at
        /// every charge start, stepped by the scroll wheel in TickPlaceHeight, and kept within
        /// PlaceHeightMin..PlaceHeightMax.
        /// </summary>
        float _placeHeight = 0.6f;
        /// <summary>
        /// Flow energy gathered for the circle in flow mode. It is zeroed on press and by
        /// StopCharging, but EndChargeSession keeps it, because the release path calls TryCast
        /// after ending the session and TryCast reads it.
        /// </summary>
        float _castE;
        string _lifeText;
        /// <summary>
        /// Last seen MagiaBookCastGate.Epoch; any change seen in Tick drops the whole charging
        /// state.
        /// </summary>
        int _bookCancelEpoch;
        /// <summary>
        /// _charge is shot progress 0..1, or flow progress in circle flow mode. _charging marks an
        /// open session, and each MagiaCastBusy.Begin on press is matched by an End when the
        /// session ends.
        /// </summary>
        bool _charging; float _charge;
        /// <summary>
        /// _area is the circle's own 0..1 progress, kept apart from _charge so switching to circle
        /// mode starts the area from 0 while the shot charge is kept.
        /// </summary>
        bool _placeCircle; float _area; const float PlaceHeightMin = 0.05f, PlaceHeightMax = 4f, PlaceHeightStep = 0.25f;
        /// <summary>
        /// _capped tells the UI that time-based progress outran what the player can pay.
        /// _chargeLevel is the rune level captured on press and used for the per-frame previews.
        /// </summary>
        bool _capped; int _chargeLevel;
        /// <summary>
        /// Previous frame's held state, used to turn holding into a single press edge.
        /// </summary>
        bool _prevHeld;
        /// <summary>
        /// Only TryCast sets this, so only circle casts start a cooldown; CheckCanCast ignores
        /// cooldown for shots.
        /// </summary>
        float _lastCooldown;
        /// <summary>
        /// Layer mask built on first use; zero means not built yet.
        /// </summary>
        static int s_rayMask;
        /// <summary>
        /// Light under the crosshair from the last UpdateHoverBoundary. NudgeHoveredSize and the
        /// scroll ownership check in Update read it.
        /// </summary>
        RuneLight _hoverLight;
        /// <summary>
        /// s_hintShown is true while the dispel hint is offered. s_swallowRmb stays true from a
        /// held Block near the hint until Block is released.
        /// </summary>
        internal static bool s_hintShown;
        internal static bool s_swallowRmb;
        static int s_occlusionMask;
        /// <summary>
        /// Cached Harmony accessor to the player's private m_hovering field, created in
        /// HoverObject.
        /// </summary>
        static HarmonyLib.AccessTools.FieldRef<Player, GameObject> s_hovering;
        /// <summary>
        /// Saturation energy gathered by AdvanceSat for shots in saturation mode, capped at 100000.
        /// _satHoldAt is when it was last reset; AdvanceSat waits 0.2 s after it.
        /// </summary>
        float _satE;
        float _satHoldAt;

        // true gdy kółko myszy steruje runą (przełącznik hooka scrolla).
        internal static bool ConsumesScrollWheel;
        /// <summary>
        /// Maps accumulated saturation to the 0..1 fraction shown by the charge widget; AdvanceSat
        /// clamps the result.
        /// </summary>
        static float SatCharge(float e, int level)
            => MagiaRuniczna.SaturationRules.ShotCharge(SatShotPower(e, level), RuneOfLightPlugin.ShotBaseFor(level), RuneOfLightPlugin.ShotChargeFor(level));

        // Nasyconość jest także mocą pocisku, niezależnie od widżetu ładowania.
        static float SatShotPower(float e, int level)
            => MagiaRuniczna.MagiaLightThrow.Power(RuneOfLightPlugin.ShotBaseFor(level),
                MagiaRuniczna.MagiaEnergy.SatPower(2, e));

        /// <summary>
        /// Effect level handed to the bolt for saturated shots. With the threshold option off it is
        /// the rune level unchanged; otherwise SaturationRules.ThresholdLevel derives it from shot
        /// power with the arguments 30 and 4.
        /// </summary>
        static int SatEffectLevel(int level, float power)
        {
            if (!MagiaRuniczna.MagiaEnergy.SatSowiloThresholdOn) return level;
            return MagiaRuniczna.SaturationRules.ThresholdLevel(power, 30f, level, 4);
        }

        /// <summary>
        /// Whether the saturation gathered so far is enough to fire, compared against the level's
        /// base shot value.
        /// </summary>
        static bool SatCanFire(float e, int level)
            => MagiaRuniczna.SaturationRules.CanFire(
                MagiaRuniczna.MagiaEnergy.SatPower(2, e),
                RuneOfLightPlugin.ShotBaseFor(level));

        /// <summary>
        /// Gate for both kinds of cast. A shot with start=false must also be able to spend a charge
        /// token; the press passes start=true so charging can begin without one. Failure messages
        /// are throttled, and a shortfall larger than the player's Eitr cap gets its own message
        /// because eating more cannot be solved by waiting.
        /// </summary>
        bool CheckCanCast(Player p, int level, bool shot = false, bool start = false)
        {
            if (shot && !start && !MagiaRuniczna.MagiaCharges.CanSpend("Sowilo", out string why))
            {
                if (why != null) Msg(why, true);
                return false;
            }
            // The cooldown applies only to circle casts; shots pass 0.
            float cd = shot ? 0f : CooldownRemaining();
            if (cd > 0f) { Msg($"Runa Światła odnawia się: {cd:0.0} s", true); return false; }
            // The requirement is the cost at charge 0, the minimum entry price. The larger cost of
            // a fuller charge is limited later by AffordableCharge or AffordableShot, which lower
            // the charge instead of rejecting.
            float need = shot ? (MagiaRuniczna.MagiaEnergy.SatSowiloOn ? 0f : ShotReal(level, 0f)) : RealCost(level, 0f);
            // In circle flow mode the circle is paid from gathered flow, so no Eitr is required up
            // front.
            if (!shot && MagiaRuniczna.MagiaCastFlow.SowiloOn) need = 0f;
            if (need > 0f && !MagiaRuniczna.MagiaEnergy.Have(p, need))
            {
                if (MagiaRuniczna.MagiaEnergy.Cap(p) < need)
                    Msg($"Za mało Eitru – potrzeba {need:0} (najwyżej {MagiaRuniczna.MagiaEnergy.Cap(p):0}). Zjedz potrawę dającą Eitr.", true);
                else
                    Msg($"Za mało Eitru – potrzeba {need:0} (masz {MagiaRuniczna.MagiaEnergy.Peek(p):0}).", true);
                return false;
            }
            return true;
        }

        // Rzut kręgu: światło staje w nacelowanym miejscu na zadanej wysokości.
        bool TryCast(Player p, float charge)
        {
            // The level is re-read from the equipped item here rather than taken from
            // _chargeLevel. The order is: checks, then clamp the charge to what can be paid,
            // spawn, and only after a successful spawn pay and record stats.
            var equipped = GetEquippedRune(p); if (equipped == null) return false;
            int level = RuneOfLightPlugin.ClampLevel(equipped.m_quality);
            if (!CheckCanCast(p, level)) return false;

            float afford = AffordableCharge(p, level);
            // A negative affordable value means even the base cost cannot be paid.
            if (afford < 0f) return false;
            // The charge is limited by affordability; for example, a requested 1.2 with afford 0.6
            // becomes 0.6.
            charge = Mathf.Min(Mathf.Clamp01(charge), afford);
            if (MagiaRuniczna.MagiaCastFlow.SowiloOn)
            {
                // In flow mode the circle cannot exceed the area that the gathered flow covers; a
                // negative area means not enough flow for any circle.
                float flowArea = MagiaRuniczna.CastFlowRules.CircleArea(_castE, RuneOfLightPlugin.EitrCostFor(level, 1f));
                if (flowArea < 0f) { Msg("Za mało przepływu na krąg", true); return false; }
                charge = Mathf.Min(charge, flowArea);
            }
            float cost = RuneOfLightPlugin.EitrCostFor(level, charge);
            // In flow mode the cost is linear in charge (full cost × charge) and must be covered
            // by _castE, otherwise the cast is dropped with only a diagnostic line.
            if (MagiaRuniczna.MagiaCastFlow.SowiloOn) cost = RuneOfLightPlugin.EitrCostFor(level, 1f) * charge;
            if (MagiaRuniczna.MagiaCastFlow.SowiloOn && !MagiaRuniczna.CastFlowRules.Enough(_castE, cost))
            {
                MagiaRuniczna.MagiaDiag.Info("rzut.Sowilo", "Sowilo: krąg nie powstał, zebrano " + _castE.ToString("0.##") + " z " + cost.ToString("0.##") + " Y");
                return false;
            }
            // The flow already paid, so no Eitr is taken and the stats record 0.
            if (MagiaRuniczna.MagiaCastFlow.SowiloOn) cost = 0f;

            float radius = RadiusFor(level, charge);
            // The light lives at least 1 s; in flow mode LifeExtra can lengthen it from the
            // gathered flow.
            float duration = Mathf.Max(1f, RuneOfLightPlugin.DurationFor(level));
            if (MagiaRuniczna.MagiaCastFlow.SowiloOn)
                duration += MagiaRuniczna.MagiaCastFlow.LifeExtra(_castE, RuneOfLightPlugin.EitrCostFor(level, 1f) * charge, duration, 0f);
            Vector3 point = GetCastPoint(p, level, _placeHeight);
            try
            {
                // MagiaObjSpell.TryLay gets the first chance to handle the cast, and a RuneLight
                // is spawned only when it declines.
                if (!MagiaRuniczna.MagiaObjSpell.TryLay(MagiaRuniczna.MagiaRuneId.Light))
                    RuneLight.Spawn(point, radius, duration, level);
            }
            catch (Exception ex)
            {
                // Logged once per key to avoid flooding, and the cast returns false without
                // paying.
                MagiaRuniczna.MagiaLog.Once(RuneOfLightPlugin.Log, "light.caster", "Błąd przy rzucaniu: " + ex, BepInEx.Logging.LogLevel.Error);
                Msg("Runa Światła zawiodła (szczegóły w LogOutput.log).");
                return false;
            }

            // Payment comes after the spawn, so the exception path above costs nothing.
            if (cost > 0f) MagiaRuniczna.MagiaEnergy.Pay(p, cost, MagiaRuniczna.EnergyUse.Cast);
            MagiaRuniczna.MagiaRuneStats.AddCast(MagiaRuniczna.MagiaRuneId.Light);
            MagiaRuniczna.MagiaRuneStats.AddEitr(MagiaRuniczna.MagiaRuneId.Light, cost);
            MagiaRuniczna.MagiaRuneStats.AddSpec(MagiaRuniczna.MagiaRuneId.Light, 1f);
            _lastCastTime = Time.time;
            // The cooldown is measured from _lastCastTime and limited by
            // MagiaBookItem.CapCooldown.
            _lastCooldown = MagiaRuniczna.MagiaBookItem.CapCooldown(Mathf.Max(0f, RuneOfLightPlugin.CooldownFor(level)));
            Msg($"Runa Światła – promień {radius:0.#} m, {FormatDuration(duration)}, {cost * EitrRate:0} Eitru");
            return true;
        }

        internal static string FormatDuration(float seconds) => MagiaRuniczna.MagiaCasterKit.Duration(seconds);

        /// <summary>
        /// Raycasts along the camera's forward direction. The reach is camera-to-feet distance +
        /// 1.5 × range + 2, so points beyond the range can still be hit and shown as out of range;
        /// for example, with the camera 4 m from the feet and range 10, the reach is 21 m. inRange
        /// allows 0.5 m of slack measured from the feet.
        /// </summary>
        static bool TryAim(Player p, int level, out RaycastHit hit, out bool inRange, out float camDist)
        {
            hit = default(RaycastHit); inRange = false; camDist = 0f;
            if (s_rayMask == 0) s_rayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "vehicle");
            GameCamera cam = GameCamera.instance;
            float range = Mathf.Max(0f, RuneOfLightPlugin.RangeFor(level));
            // With no camera or a zero range, it returns false with all out values at their
            // defaults.
            if (cam == null || range <= 0f) return false;
            Transform camT = cam.transform;
            Vector3 feet = p.transform.position;
            float maxDist = Vector3.Distance(camT.position, feet) + range * 1.5f + 2f;
            if (!Physics.Raycast(camT.position, camT.forward, out hit, maxDist, s_rayMask, QueryTriggerInteraction.Ignore)) return false;
            camDist = hit.distance;
            inRange = Vector3.Distance(hit.point, feet) <= range + 0.5f;
            return true;
        }

        void UpdateMarker(Player p, int level, float radius, float height)
        {
            // The marker is hidden when disabled or when the ray hits nothing, so it never lingers
            // at an old point.
            if (!RuneOfLightPlugin.ShowAimMarker.Value) { _marker.Hide(); return; }
            if (TryAim(p, level, out RaycastHit hit, out bool inRange, out float camDist))
            { _marker.Show(hit.point, hit.normal, radius, inRange, camDist, height); return; }
            _marker.Hide();
        }

        // Poza zasięgiem światło staje nad głową gracza.
        static Vector3 GetCastPoint(Player p, int level, float height)
        {
            // The height is clamped again because callers may pass any value.
            height = Mathf.Clamp(height, PlaceHeightMin, PlaceHeightMax);
            // The fallback is at least 2.2 m above the feet; with the default 0.6 it is 2.2, and
            // with 3 it is 3.
            Vector3 fallback = p.transform.position + Vector3.up * Mathf.Max(2.2f, height);
            // In range, the light stands off the hit surface along its normal, so on a wall it
            // sits out from the wall rather than above it.
            if (TryAim(p, level, out RaycastHit hit, out bool inRange, out _) && inRange) return hit.point + hit.normal * height;
            return fallback;
        }

        /// <summary>
        /// Flow mode only. It asks GrantLife for more flow and adds it to _castE, then turns it
        /// into _charge (progress toward the full cost), _area and the life text. It runs after
        /// AdvanceArea in the same tick, so its _area replaces the time-based one.
        /// </summary>
        void AdvanceCastFlow(Player p)
        {
            if (!MagiaRuniczna.MagiaCastFlow.SowiloOn) return;
            float full = RuneOfLightPlugin.EitrCostFor(_chargeLevel, 1f);
            float life = Mathf.Max(1f, RuneOfLightPlugin.DurationFor(_chargeLevel));
            float grant = MagiaRuniczna.MagiaCastFlow.GrantLife("Sowilo", _castE, full, life, 0f);
            if (grant > 0f) _castE = MagiaRuniczna.CastFlowRules.Add(_castE, grant);
            _charge = MagiaRuniczna.CastFlowRules.Progress(_castE, full);
            _area = Mathf.Max(0f, MagiaRuniczna.CastFlowRules.CircleArea(_castE, full));
            _lifeText = MagiaRuniczna.MagiaCastFlow.LifeText(_castE, full, life, 0f);
            _capped = false;
        }

        /// <summary>
        /// Costs scaled by EitrRate; used for entry checks and UI display.
        /// </summary>
        static float RealCost(int level, float charge) => RuneOfLightPlugin.EitrCostFor(level, charge) * EitrRate;
        static float ShotReal(int level, float charge) => RuneOfLightPlugin.ShotCostFor(level, charge) * EitrRate;

        // 1.9.8: porcja energii, na którą wystarczy eitru — gdy mniej, maleje MOC rzutu
        // (nie odrzucamy go, jak wcześniej).
        static float AffordableCharge(Player p, int level)
        {
            // In flow mode the circle is paid from flow, and a rate of 0 or less makes casts free;
            // both report full affordability. Otherwise MagiaEnergy.Afford returns the largest
            // payable charge, negative when even the base is out of reach.
            if (MagiaRuniczna.MagiaCastFlow.SowiloOn) return 1f;
            if (EitrRate <= 0f) return 1f;
            return MagiaRuniczna.MagiaEnergy.Afford(p, RuneOfLightPlugin.EitrBaseFor(level),
                RuneOfLightPlugin.EitrChargeFor(level));
        }
        // Pocisk bywa tańszy od rzutu, więc jego sufit ma osobne wzory.
        static float AffordableShot(Player p, int level)
        {
            // Same as AffordableCharge but with the shot's base and charge coefficients, and with
            // no flow-mode exemption.
            if (EitrRate <= 0f) return 1f;
            return MagiaRuniczna.MagiaEnergy.Afford(p, RuneOfLightPlugin.ShotBaseFor(level),
                RuneOfLightPlugin.ShotChargeFor(level));
        }

        /// <summary>
        /// Saturation shots grow by energy flow instead. Otherwise progress is linear over
        /// ChargeTime, with a 0.1 s minimum; for example, with 2 s at 60 fps each frame adds about
        /// 0.0083. Progress is then held at the affordable ceiling, and _capped is raised when the
        /// raw value exceeds it by more than 1e-4.
        /// </summary>
        void AdvanceCharge(Player p, bool shot)
        {
            if (shot && MagiaRuniczna.MagiaEnergy.SatSowiloOn) { AdvanceSat(p); return; }
            float seconds = Mathf.Max(0.1f, RuneOfLightPlugin.ChargeTime.Value);
            float raw = Mathf.Min(1f, _charge + Time.deltaTime / seconds);
            float afford = shot ? AffordableShot(p, _chargeLevel) : AffordableCharge(p, _chargeLevel);
            // A negative affordability is treated as 0, so the bar stays empty instead of going
            // negative.
            if (afford < 0f) afford = 0f;                 // rzutu nie stać na nic
            _capped = raw > afford + 1e-4f;
            _charge = Mathf.Min(raw, afford);
        }

        /// <summary>
        /// The plugin's radius is passed through MagiaHandLimits.Radius before use.
        /// </summary>
        static float RadiusFor(int level, float charge)
            => MagiaRuniczna.MagiaHandLimits.Radius(MagiaRuniczna.MagiaRuneId.Light, level,
                RuneOfLightPlugin.RadiusFor(level, charge));

        // Wspólne zakończenie sesji ładowania: zwalnia blokadę rzutu, przepływ i kółko myszy.
        void EndChargeSession()
        {
            // The if covers only MagiaCastBusy.End, which keeps it paired with Begin; _charging is
            // cleared either way. Unlike StopCharging, this keeps _castE, _charge and _area and
            // leaves the UI visible, because the release and cancel paths still need them.
            if (_charging) MagiaRuniczna.MagiaCastBusy.End(); _charging = false;
            _placeCircle = false;
            _satE = 0f; _satHoldAt = Time.time;
            MagiaRuniczna.MagiaCastFlow.Release("Sowilo");
            if (_ui != null) { _ui.PayY = false; _ui.PayProgress = -1f; }
            ConsumesScrollWheel = false;
            try { MagiaRuniczna.MagiaScrollLatch.Set("Sowilo", false); } catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("RuneCaster.EndChargeSession#1", ex); }
        }

        AudioSource _hum;
        /// <summary>
        /// The target volume is 0.32 × Volume × (0.55 + 0.45 × charge); for example, Volume 1 and
        /// charge 0.5 give 0.248. The source is created lazily only once there is something to play
        /// and ZNetScene exists. The volume fades in over about 0.25 s and out over about 0.15 s,
        /// and the pitch climbs from 0.85 to 1.4 with charge.
        /// </summary>
        void UpdateChargeHum()
        {
            // cicha pulsacja w trakcie ładowania; cisza gdy nie ładujemy
            float tgt = _charging ? 0.32f * RuneSounds.Volume * (0.55f + 0.45f * _charge) : 0f;
            if (_hum == null)
            {
                if (tgt <= 0f || ZNetScene.instance == null) return;
                _hum = RuneSounds.CreateSource(gameObject, false, 1f, 10f);
                _hum.clip = RuneSounds.Get(RuneSounds.Kind.ChargeLoop);
                _hum.loop = true; _hum.volume = 0f;
            }
            _hum.volume = Mathf.MoveTowards(_hum.volume, tgt, Time.deltaTime / (_charging ? 0.25f : 0.15f));
            _hum.pitch = 0.85f + 0.55f * Mathf.Clamp01(_charge);
            if (_hum.volume > 0.0005f) { if (!_hum.isPlaying && _hum.clip != null) _hum.Play(); }
            else { if (_hum.isPlaying) _hum.Stop(); }
        }

        /// <summary>
        /// Read elsewhere to ignore Block while the dispel hint is offered or a Block press is
        /// still being swallowed.
        /// </summary>
        internal static bool SuppressBlock => s_hintShown || s_swallowRmb;

        static bool PlayerTakesInput(Player p) => MagiaRuniczna.MagiaCasterKit.TakesInput(p);

        internal static ItemDrop.ItemData GetEquippedRune(Player p)
            => MagiaRuniczna.MagiaCasterKit.Equipped(p, RuneOfLightPlugin.IsRune);

        internal static bool IsRuneEquipped(Player p) => GetEquippedRune(p) != null;

        // true gdy „użyj” podniosłoby pobliskie światło zamiast działać zwyczajnie.
        internal static bool WouldConsumeUse(Player p)
        {
            // This is the same set of conditions as canPickup in UpdateDispel: pickup enabled,
            // book in hand, nothing already carried, a free nearby light, no vanilla interaction
            // winning, and the ownership rule satisfied.
            if (p == null || !RuneOfLightPlugin.PickupEnabled.Value || !MagiaRuniczna.MagiaBookAccess.InHandForInput(p)) return false;
            if (RuneLight.LocalCarried != null) return false;
            RuneLight l = FindNearbyLight(p);
            if (l == null || l.IsCarried) return false;
            if (BlocksVanillaUse(p, l)) return false;
            long me = p.GetPlayerID();
            // An OwnerPid of 0 counts as unowned, so anyone may take it even with PickupOwnOnly.
            if (RuneOfLightPlugin.PickupOwnOnly.Value && l.OwnerPid != 0L && l.OwnerPid != me) return false;
            return true;
        }

        /// <summary>
        /// A generic Interactable wins over the light only when the hovered object is none of the
        /// listed kinds; for lights, pickables, drops, rocks, plants, characters and resource roots
        /// it returns false. Any exception also yields false.
        /// </summary>
        static bool VanillaUseHasPriority(GameObject hover)
        {
            if (hover == null) return false;
            try
            {
                if (hover.GetComponentInParent<RuneLight>() != null) return false;
                if (hover.GetComponentInParent<Pickable>() != null) return false;
                if (hover.GetComponentInParent<PickableItem>() != null) return false;
                if (hover.GetComponentInParent<ItemDrop>() != null) return false;
                if (hover.GetComponentInParent<MineRock>() != null) return false;
                if (hover.GetComponentInParent<MineRock5>() != null) return false;
                if (hover.GetComponentInParent<Plant>() != null) return false;
                if (hover.GetComponentInParent<Character>() != null) return false;
                if (hover.GetComponentInParent<ResourceRoot>() != null) return false;
                return hover.GetComponentInParent<Interactable>() != null;
            }
            catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("RuneCaster.L120", ex); return false; }
        }

        /// <summary>
        /// Hovering the light itself or one of its children never blocks its pickup; otherwise
        /// VanillaUseHasPriority decides.
        /// </summary>
        static bool BlocksVanillaUse(Player p, RuneLight light)
        {
            GameObject hover = HoverObject(p);
            if (hover == null) return false;
            try
            {
                if (light != null)
                {
                    if (hover.GetComponentInParent<RuneLight>() == light) return false;
                    if (hover.transform.IsChildOf(light.transform)) return false;
                }
            }
            catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("RuneCaster.BlocksVanillaUse#1", ex); }
            return VanillaUseHasPriority(hover);
        }

        /// <summary>
        /// For example, a cast at 100 s with a 5 s cooldown gives 3 s remaining at 102 s.
        /// </summary>
        float CooldownRemaining() => Mathf.Max(0f, _lastCastTime + _lastCooldown - Time.time);

        void Msg(string text, bool throttle = false)
        {
            // Throttled messages are skipped within 0.75 s of the last message. Unthrottled ones
            // always update _lastMsgTime, so they also delay later throttled ones.
            if (throttle && Time.time - _lastMsgTime < 0.75f) return;
            _lastMsgTime = Time.time;
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, text);
        }

        /// <summary>
        /// A full reset: everything EndChargeSession does, plus dropping the gathered flow and
        /// hiding the charge UI and marker immediately. Used when a session is abandoned rather
        /// than completed.
        /// </summary>
        void StopCharging()
        {
            if (_charging) MagiaRuniczna.MagiaCastBusy.End(); _charging = false;
            _placeCircle = false;
            _satE = 0f; _satHoldAt = Time.time;
            _castE = 0f;
            MagiaRuniczna.MagiaCastFlow.Release("Sowilo");
            if (_ui != null) { _ui.PayY = false; _ui.PayProgress = -1f; }
            ConsumesScrollWheel = false;
            try { MagiaRuniczna.MagiaScrollLatch.Set("Sowilo", false); } catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("RuneCaster.StopCharging#1", ex); }
            _ui.HideImmediate();
            _marker.Hide();
        }

        // Kółko myszy podczas stawiania kręgu zmienia wysokość światła.
        void TickPlaceHeight()
        {
            // Each scroll notch moves the height by 0.25 within 0.05..4; for example, 0.6 becomes
            // 0.85, and 3.9 stops at 4.
            int sign = 0;
            try { sign = MagiaRuniczna.MagiaScrollLatch.ReadSign(); } catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("RuneOfLight/RuneCaster.TickPlaceHeight#1", ex); }
            if (sign == 0) return;
            _placeHeight = Mathf.Clamp(_placeHeight + sign * PlaceHeightStep, PlaceHeightMin, PlaceHeightMax);
        }

        /// <summary>
        /// Circle counterpart of AdvanceCharge using the circle's affordability; in flow mode
        /// AdvanceCastFlow overwrites _area afterwards.
        /// </summary>
        void AdvanceArea(Player p)
        {
            float seconds = Mathf.Max(0.1f, RuneOfLightPlugin.ChargeTime.Value);
            float raw = Mathf.Min(1f, _area + Time.deltaTime / seconds);
            float afford = AffordableCharge(p, _chargeLevel);
            if (afford < 0f) afford = 0f;
            _capped = raw > afford + 1e-4f;
            _area = Mathf.Min(raw, afford);
        }

        static float DefaultPlaceHeight()
        {
            try
            {
                // The configured height is clamped to the same range the wheel uses, with 0.6 as
                // the fallback.
                return Mathf.Clamp(RuneOfLightPlugin.LightHeight != null ? RuneOfLightPlugin.LightHeight.Value : 0.6f, PlaceHeightMin, PlaceHeightMax);
            }
            catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("RuneCaster.L242", ex); return 0.6f; }
        }

        /// <summary>
        /// Tick runs the state machine first; the UI, marker, hint and ring ticks follow even
        /// without the rune in hand so their fades can finish. Any exception resets charging and
        /// hint state instead of leaving input stuck.
        /// </summary>
        void Update()
        {
            try
            {
            LightConditions.Tick();
            Tick();
            UpdateChargeHum();
            _ui.Tick();              // zanik paska (też bez runy w ręce)
            _marker.Tick();
            _hint.Tick();            // zanik podpowiedzi (też bez ręki)
            _hoverRing.Tick();
            }
            catch (Exception ex)
            {
                try { StopCharging(); } catch (Exception ex2) { MagiaRuniczna.MagiaLog.Site("RuneOfLight.RuneCaster.Update#stop", ex2); }
                s_hintShown = false; s_swallowRmb = false; _hint.HideImmediate(); _hoverLight = null; _hoverRing.HideImmediate();
                MagiaRuniczna.MagiaLog.Once(RuneOfLightPlugin.Log, "light.caster", "Błąd w obsłudze runy: " + ex, BepInEx.Logging.LogLevel.Error);
            }
            // Kółko myszy należy do runy, gdy stawiamy krąg albo zmieniamy wielkość nacelowanego światła.
            bool sizeNudge = false;
            // Scroll ownership is decided after Tick and overrides what Tick set. The wheel
            // belongs to the rune while placing a circle, or while idle with a resizable light
            // under the crosshair.
            try { sizeNudge = !this._charging && this._hoverLight != null && this._hoverLight.CanNudgeSize(); } catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("RuneOfLight/RuneCaster.Update#1", ex); }
            bool sowiloScroll = (this._charging && this._placeCircle) || sizeNudge;
            ConsumesScrollWheel = sowiloScroll;
            try { MagiaRuniczna.MagiaScrollLatch.Set("Sowilo", sowiloScroll); } catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("RuneOfLight/RuneCaster.Update#2", ex); }
        }

        void Tick()
        {
            // Nothing happens without a local player.
            if (Player.m_localPlayer == null) return;
            // 1.9.14: odwołanie rzutu z księgi zrzuca cały stan ładowania.
            if (_bookCancelEpoch != MagiaRuniczna.MagiaBookCastGate.Epoch)
            {
                // The new epoch is stored first, so a failing StopCharging does not retrigger
                // every frame; EndChargeSession is the lighter fallback.
                _bookCancelEpoch = MagiaRuniczna.MagiaBookCastGate.Epoch;
                try { StopCharging(); } catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("RuneCaster.L314", ex); try { EndChargeSession(); } catch (Exception ex2) { MagiaRuniczna.MagiaLog.Site("RuneOfLight/RuneCaster.Tick#1", ex2); } }
            }
            var p = Player.m_localPlayer;

            // Brak sesji (wyjście z gry w trakcie ładowania) przerywa wszystko.
            if (p == null || ZNet.instance == null) { StopCharging(); _prevHeld = false; ResetDispel(); _hoverLight = null; _hoverRing.HideImmediate(); return; }
            ComfortBuff.Tick(p);
            // Gdy gracz nie może teraz czarować (menu, budowanie, radial) — przerwij ładowanie.
            bool tickActive = PlayerTakesInput(p) && !p.InPlaceMode() && !p.IsDead() && !Hud.InRadial();
            // While charging, the dispel hint is suppressed and UpdateDispel does not run, so
            // Block acts only as cancel.
            if (_charging) { s_hintShown = false; _hint.Set(false); }   // ładowanie → wyciszamy podpowiedź
            else UpdateDispel(p, tickActive && MagiaRuniczna.MagiaBookAccess.InHandForInput(p));
            // The boundary ring and hover tracking run only outside a charging session.
            UpdateHoverBoundary(tickActive && !_charging && MagiaRuniczna.MagiaBookAccess.InHandForInput(p));

            var equipped = GetEquippedRune(p);
            // Losing the rune drops any session and the held state, so the next charge needs a
            // fresh press.
            if (equipped == null) { StopCharging(); _prevHeld = false; return; }

            // Runa się nie zużywa.
            float maxDur = equipped.GetMaxDurability();
            // Durability is restored to its maximum every tick.
            if (equipped.m_durability < maxDur) equipped.m_durability = maxDur;

            if (!tickActive) { StopCharging(); _prevHeld = false; return; }

            KeyCode alt = RuneOfLightPlugin.AltKey.Value;
            // Attack, joystick attack and the optional extra key all count as holding.
            bool held = ZInput.GetButton("Attack") || ZInput.GetButton("JoyAttack")
                        || (alt != KeyCode.None && ZInput.GetKey(alt));
            // Only the rising edge starts charging, so holding through a failed start does not
            // retry until the button is released.
            bool press = held && !_prevHeld;        // wciśnięcie startuje ładowanie
            _prevHeld = held;
            // Block cancels on its down edge only.
            bool cancel = ZInput.GetButtonDown("Block") || ZInput.GetButtonDown("JoyBlock");

            if (_charging)
            {
                // „Użyj” przełącza na stawianie kręgu: wysokość i wielkość.
                if (UseDown()) { if (!_placeCircle) _area = 0f; _placeCircle = true; }

                // Nasycenie zebrane przed przełączeniem trafia do przepływu kręgu.
                if (_placeCircle && _satE > 0f && MagiaRuniczna.MagiaCastFlow.SowiloOn) { _castE = MagiaRuniczna.CastFlowRules.Add(_castE, _satE); _satE = 0f; _satHoldAt = Time.time; }
                // Inside a session the wheel is owned only in circle mode.
                ConsumesScrollWheel = _placeCircle;
                try { MagiaRuniczna.MagiaScrollLatch.Set("Sowilo", _placeCircle); } catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("RuneOfLight/RuneCaster.Tick#2", ex); }
                if (_ui != null) _ui.PlaceCircle = _placeCircle;
                if (_ui != null) _ui.PayY = _placeCircle && MagiaRuniczna.MagiaCastFlow.SowiloOn;
                // On cancel, gathered saturation triggers FlowBoostStart, and gathered flow is
                // handed back through MagiaCastFlow.Cancel before the session ends.
                if (cancel)
                {
                    if (_satE > 0f) MagiaRuniczna.MagiaEnergy.FlowBoostStart();
                    if (_castE > 0f) MagiaRuniczna.MagiaCastFlow.Cancel(_castE);   // 1.9.23: zebrany przepływ wraca przed porzuceniem.
                    { EndChargeSession(); _ui.Cancel(); _marker.Hide(); Msg("Anulowano"); return; }
                }
                // Release fires. Values are copied first because EndChargeSession clears _satE and
                // the placement flag before TryCast or TryDropBall run.
                if (!held)                                           // puszczony -> WYSTRZEL
                {
                float release = _charge, rareArea = _area; float relSat = _satE; bool relS = MagiaRuniczna.MagiaEnergy.SatSowiloOn;
                bool relCircle = _placeCircle;
                MagiaRuniczna.MagiaDiag.Info("rel.RuneOfLight", "RuneOfLight: puszczenie, krąg=" + relCircle);
                EndChargeSession();
                if (relCircle ? TryCast(p, rareArea) : TryDropBall(p, release, relS, relSat)) { _ui.Cast(); if (relCircle) _marker.Flash(); else _marker.Hide(); }
                else { _ui.Cancel(); _marker.Hide(); }
                return;
                }
                // Order matters: height from the wheel, then time-based area, then the flow step,
                // which may overwrite the area.
                if (_placeCircle) TickPlaceHeight();
                if (_placeCircle) AdvanceArea(p); else AdvanceCharge(p, true);
                if (_placeCircle) AdvanceCastFlow(p);
                float chargeNow = _placeCircle ? _area : _charge;
                float radiusNow = RadiusFor(_chargeLevel, chargeNow);
                if (_placeCircle)
                {
                    // A PayProgress of -1 hides the flow payment bar.
                    _ui.PayProgress = MagiaRuniczna.MagiaCastFlow.SowiloOn ? _charge : -1f;
                    // The life text is preferred; the gathered/full flow text is shown only when
                    // it is null.
                    _ui.PayCostText = MagiaRuniczna.MagiaCastFlow.SowiloOn ? (_lifeText ?? _castE.ToString("0") + "/" + RuneOfLightPlugin.EitrCostFor(_chargeLevel, 1f).ToString("0") + " Y") : null;
                    _ui.SetCharge(chargeNow, radiusNow, RealCost(_chargeLevel, chargeNow), _capped, _placeHeight);
                    UpdateMarker(p, _chargeLevel, radiusNow, _placeHeight);
                }
                else
                {
                    _marker.Hide();
                    // In saturation mode the displayed value is shot power from saturation;
                    // otherwise it is the rate-scaled shot cost.
                    float shotNow = MagiaRuniczna.MagiaEnergy.SatSowiloOn ? SatShotPower(_satE, _chargeLevel) : ShotReal(_chargeLevel, chargeNow);
                    _ui.PayCostText = MagiaRuniczna.MagiaLightThrow.On ? MagiaRuniczna.MagiaLightThrow.Payment(_satE) : null;
                    // The last argument uses the same max(1, value / 3) as the ball's ground life
                    // in TryDropBall.
                    _ui.SetCharge(chargeNow, radiusNow, shotNow, _capped, -1f, Mathf.Max(1f, shotNow / 3f));
                }
                return;
            }

            // Bez ładowania kółko myszy nie należy do rzutu.
            ConsumesScrollWheel = false; try { MagiaRuniczna.MagiaScrollLatch.Set("Sowilo", false); } catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("RuneOfLight/RuneCaster.Tick#3", ex); }
            // Idle resizing of the hovered light uses the wheel sign latched during the previous
            // Update.
            NudgeHoveredSize();
            if (press)
            {
                int startLevel = RuneOfLightPlugin.ClampLevel(equipped.m_quality);
                // start=true skips the charge token check so charging can begin; the token is
                // checked on release.
                if (!CheckCanCast(p, startLevel, true, true)) return;
                // MagiaCastBusy.Begin opens the busy state that EndChargeSession or StopCharging
                // later closes.
                _charging = true; ConsumesScrollWheel = false; MagiaRuniczna.MagiaCastBusy.Begin();
                _charge = 0f;
                _satE = 0f; _satHoldAt = Time.time;
                _castE = 0f;
                _capped = false; _chargeLevel = startLevel;
                // Every session starts as a projectile at the configured default height.
                _placeCircle = false; _placeHeight = DefaultPlaceHeight();
                if (RuneOfLightPlugin.ShowChargeBar.Value)
                { _ui.Begin(); _ui.SetCharge(0f, RadiusFor(startLevel, 0f), ShotReal(startLevel, 0f), false, -1f, Mathf.Max(1f, ShotReal(startLevel, 0f) / 3f)); }
            }
        }

        static bool PickupKeyDown()
        {
            KeyCode kc = RuneOfLightPlugin.PickupKey.Value;
            // A configured key replaces the use buttons completely.
            if (kc != KeyCode.None) return ZInput.GetKeyDown(kc);
            // None (domyślnie) = klasyczne „Use”; żadnego dodatkowego bindingu
            return ZInput.GetButtonDown("Use") || ZInput.GetButtonDown("JoyUse");
        }

        static string PickupKeyLabel()
        {
            KeyCode kc = RuneOfLightPlugin.PickupKey.Value;
            // Label shown in the pickup hint; when no key is set it shows "E".
            return kc == KeyCode.None ? "E" : kc.ToString();
        }

        // Światło w pobliżu gracza, nacelowane celownikiem.
        static RuneLight FindNearbyLight(Player p)
        {
            // Nacelowany krąg innej runy ma pierwszeństwo.
            try {
                // When another rune's circle is aimed at, no light is returned, so use and dispel
                // go to that circle.
                if (MagiaRuniczna.CircleAimHover.TryGetAimedCircle(out MagiaRuniczna.RuneCircleCore.CircleKind _aim, out int _aid, out _))
                    if (_aim != MagiaRuniczna.RuneCircleCore.CircleKind.Light) return null;
            } catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("RuneCaster.FindNearbyLight#1", ex); }
            if (RuneLight.s_all.Count == 0) return null;
            var me = p.GetCenterPoint();
            RuneLight best = null; float bestScore = float.PositiveInfinity;
            foreach (var l in RuneLight.s_all)
            {
                // Inactive and dispelling lights are never candidates.
                if (l == null || !l.IsActive || l.IsDispelling) continue;
                bool carried = (l == RuneLight.LocalCarried);
                Vector3 c = l.Center;
                if (!carried)
                {
                    // A placed light is a candidate only if the player is within max(0.75, radius)
                    // + 0.15 horizontally and radius + 3 vertically; for example, radius 5 allows
                    // 5.15 m across and 8 m up or down.
                    float r0 = Mathf.Max(0.75f, l.Radius);
                    float rr = 0.15f; float dxz = me.x - c.x; float dzz = me.z - c.z;
                    float bound = r0 + rr;
                    if (dxz * dxz + dzz * dzz > bound * bound) continue;
                    if (Mathf.Abs(me.y - c.y) > r0 + 3f) continue;
                }
                else if (Vector3.Distance(me, c) > 3.75f) continue;
                // The crosshair search reach is 4 m for a carried light, otherwise max(10, radius
                // + 3).
                float ar = carried ? 4f : Mathf.Max(10f, l.Radius + 3f);
                // Among lights under the crosshair within a 0.22 m orb, the lowest score wins.
                // ScoreAndClaimObject is called for every hit candidate, not only the winner.
                if (MagiaRuniczna.CircleAimHover.TryOrbUnderCrosshair(c, 0.22f, ar, out float score, out _))
                {
                    MagiaRuniczna.CircleAimHover.ScoreAndClaimObject(c, 0.22f, ar);
                    if (score < bestScore) { best = l; bestScore = score; }
                }
            }
            return best;
        }

        // true gdy wciśnięto „użyj” — raz na wciśnięcie.
        static bool UseDown()
        {
            // The raw E key is also accepted, including when reading the use buttons throws.
            try { if (ZInput.GetButtonDown("Use") || ZInput.GetButtonDown("JoyUse")) return true; } catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("RuneCaster.UseDown#1", ex); }
            return Input.GetKeyDown(KeyCode.E);
        }

        // Rzut pociskiem światła: kula leci ku nacelowanemu punktowi; koszt, statystyki i komunikat.
        bool TryDropBall(Player p, float charge, bool sat = false, float satE = 0f)
        {
            // The level is re-read from the item. Shot kind and charge token rules come from
            // MagiaLightThrow and LightThrowRules, and payment and stats follow only after a
            // successful launch.
            var equipped = GetEquippedRune(p); if (equipped == null) return false;
            int level = RuneOfLightPlugin.ClampLevel(equipped.m_quality);

            MagiaRuniczna.LightKind light = MagiaRuniczna.MagiaLightThrow.Kind(sat, sat && SatCanFire(satE, level), "Sowilo");
            // A kind that needs a charge is checked with start=false, which demands a spendable
            // token; other kinds skip that check.
            if (!CheckCanCast(p, level, true, !MagiaRuniczna.LightThrowRules.NeedsCharge(light))) return false;
            // An old-kind saturated shot without enough saturation is refused.
            if (sat && light == MagiaRuniczna.LightKind.Old && !SatCanFire(satE, level)) return false;

            // Saturated shots are not limited by Eitr affordability.
            float afford = sat ? 1f : AffordableShot(p, level);
            if (afford < 0f) return false;
            charge = Mathf.Min(Mathf.Clamp01(charge), afford);
            // The cost doubles as shot power and sets ball life; for example, a cost of 12 gives 4
            // s, and anything under 3 gives 1 s.
            float cost = sat ? SatShotPower(satE, level) : RuneOfLightPlugin.ShotCostFor(level, charge);  // pocisk tańszy od światła
            float flowCost = sat ? 0f : cost;   // nasycenie nie płaci eitrem
            float ballLife = Mathf.Max(1f, cost / 3f);

            // The aiming reach is at least 4 m.
            float range = Mathf.Max(4f, RuneOfLightPlugin.RangeFor(level));
            MagiaRuniczna.MagiaBeam.Aim(p, range, out Vector3 muzzle, out Vector3 aimOrb, useFocus: true);
            Vector3 fwd = aimOrb - muzzle;
            // If the aim point is within 0.1 m of the muzzle, the player's facing is used so the
            // direction is never zero.
            if (fwd.sqrMagnitude < 0.01f) fwd = p.transform.forward; else fwd.Normalize();
            Vector3 pos = muzzle + fwd * 0.8f;   // 0,8 m do przodu
            // Distance from the spawn point to the aim point, at least 0.35 m. It is passed to
            // Launch and used as the beam length shown to peers.
            float treeElem = Vector3.Distance(pos, aimOrb);
            if (treeElem < 0.35f) treeElem = 0.35f;
            GameObject made = SowiloBolt.Launch(pos, fwd, cost, treeElem, sat ? SatEffectLevel(level, cost) : level);

            MagiaRuniczna.MagiaPeerLook.Bolt(p, pos, pos + fwd * treeElem, new Color(1f, 0.92f, 0.7f, 1f), new Color(1f, 0.86f, 0.55f, 0.8f), 28f, made);

            // Eitr is paid after launch, and only for non-saturated shots.
            if (flowCost > 0f) MagiaRuniczna.MagiaEnergy.Pay(p, flowCost, MagiaRuniczna.EnergyUse.Cast);
            MagiaRuniczna.MagiaRuneStats.AddCast(MagiaRuniczna.MagiaRuneId.Light);
            MagiaRuniczna.MagiaRuneStats.AddEitr(MagiaRuniczna.MagiaRuneId.Light, flowCost);
            MagiaRuniczna.MagiaRuneStats.AddSpec(MagiaRuniczna.MagiaRuneId.Light, 1f);
            // The charge token is spent only for kinds that spend it; the failure reason is
            // ignored.
            if (MagiaRuniczna.LightThrowRules.SpendsCharge(light))
            { string why; MagiaRuniczna.MagiaCharges.TrySpend("Sowilo", out why); }
            string _ballCost = sat ? (MagiaRuniczna.LightThrowRules.SpendsCharge(light) ? "darmowy ładunek" + (satE > 0f ? $", nasycenie {satE:0.##} Y" : "") : $"nasycenie {satE:0.##} Y") : $"{flowCost * EitrRate:0} eitru";
            Msg($"Pocisk światła – na ziemi {ballLife:0.0} s, {_ballCost}");
            return true;
        }

        // Kółko myszy nad nacelowanym światłem zmienia jego wielkość.
        void NudgeHoveredSize()
        {
            RuneLight l = _hoverLight;
            // With no resizable hovered light, the size hint is cleared and the wheel does
            // nothing.
            if (l == null || !l.CanNudgeSize()) { MagiaRuniczna.MagiaHintHud.Clear("Sowilo.wielkosc"); return; }
            MagiaRuniczna.MagiaHintHud.Set("Sowilo.wielkosc", "<color=#F0D090>Wielkość światła  •  " + l.Radius.ToString("0.0") + " m  •  kółko zmienia wielkość</color>", 34f);
            int sign = 0;
            try { sign = MagiaRuniczna.MagiaScrollLatch.ReadSign(); } catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("RuneCaster.NudgeHoveredSize#1", ex); }
            if (sign == 0) return;
            // Each notch is passed as +1 or -1 to the light, which applies its own limits.
            l.TryNudgeRadius(sign);
        }

        // Granica nacelowanego światła rysowana na powierzchni.
        void UpdateHoverBoundary(bool canShow)
        {
            // When hiding is requested, _hoverLight is also cleared, which removes the idle
            // resizing and scroll ownership.
            RuneLight l = (canShow && RuneOfLightPlugin.ShowBoundaryOnHover.Value) ? FindHoveredLight(_hoverLight) : null;
            _hoverLight = l;
            if (l != null) _hoverRing.Show(l.Center, l.Radius, RuneOfLightPlugin.BoundaryAlpha.Value, RuneOfLightPlugin.BoundaryWidth.Value);
            else _hoverRing.Hide();
        }

        // Światło, w które patrzy kamera (z histerezą dla bieżącego i zasłanianiem przez geometrię).
        static RuneLight FindHoveredLight(RuneLight current)
        {
            // Considers only lights whose centre is within radius + extra of the camera and in
            // front of it. The allowed offset from the crosshair ray is max(0.45, dist × 0.0437),
            // widened 1.5× for the current light; for example, at 20 m that is 0.874, or 1.311 for
            // the current one. The smallest offset/distance ratio wins.
            GameCamera cam = GameCamera.instance;
            if (cam == null || RuneLight.s_all.Count == 0) return null;
            if (s_occlusionMask == 0) s_occlusionMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
            Vector3 eye = cam.transform.position; Vector3 fwd = cam.transform.forward;
            float extra = Mathf.Max(0f, RuneOfLightPlugin.BoundaryHoverExtra.Value);
            RuneLight best = null; float bestScore = float.MaxValue;
            foreach (var l in RuneLight.s_all)
            {
                if (l == null || !l.IsActive || l.IsDispelling || l.IsCarried) continue;   // niesione światło pomijamy
                Vector3 to = l.Center - eye; float dist = to.magnitude;
                if (dist < 0.01f || dist > l.Radius + extra) continue;
                float along = Vector3.Dot(to, fwd); if (along <= 0f) continue;
                float off = (to - fwd * along).magnitude;
                float cone = Mathf.Max(0.45f, dist * 0.0437f) * ((l == current) ? 1.5f : 1f);   // histereza: bieżące nie zeskakuje mimochodem
                if (off > cone) continue;
                float score = off / dist;   // wygrywa najbliższe osi celownika
                if (score >= bestScore) continue;
                // The occlusion ray stops 0.4 m short of the centre, and it is cast only for
                // candidates that already beat the best score.
                if (dist > 0.6f && Physics.Raycast(eye, to / dist, dist - 0.4f, s_occlusionMask, QueryTriggerInteraction.Ignore)) continue;   // zasłonięte
                best = l; bestScore = score;
            }
            return best;
        }

        void ResetDispel()
        {
            // Clears both Block-related flags so SuppressBlock stops at once.
            s_hintShown = false; s_swallowRmb = false;
            _hint.HideImmediate();
        }

        static GameObject HoverObject(Player p)
        {
            try
            {
                if (s_hovering == null) s_hovering = HarmonyLib.AccessTools.FieldRefAccess<Player, GameObject>("m_hovering");
                // Returns null on any failure, which callers treat as hovering nothing.
                return s_hovering(p);
            }
            catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("RuneCaster.L483", ex); return null; }
        }

        void UpdateDispel(Player p, bool canAct)
        {
            bool block = ZInput.GetButton("Block") || ZInput.GetButton("JoyBlock");
            bool blockDown = ZInput.GetButtonDown("Block") || ZInput.GetButtonDown("JoyBlock");
            // Swallowing ends once Block is released.
            if (s_swallowRmb && !block) s_swallowRmb = false;

            // Jedno wyszukanie wyznacza stan podnoszenia i rozwiewania.
            var carried = RuneLight.LocalCarried;
            RuneLight nearLight = canAct ? FindNearbyLight(p) : null;
            long me = p.GetPlayerID();
            bool hintBlocked = nearLight != null && BlocksVanillaUse(p, nearLight);
            // The dispel hint is offered only when the light can be dispelled by this player.
            bool canOffer = nearLight != null && nearLight.CanBeDispelledBy(me);
            bool canPickup = nearLight != null && carried == null && !nearLight.IsCarried
                             && RuneOfLightPlugin.PickupEnabled.Value
                             && (!RuneOfLightPlugin.PickupOwnOnly.Value || nearLight.OwnerPid == 0L || nearLight.OwnerPid == me)
                             && !hintBlocked;
            if (!canOffer) s_hintShown = false;
            else if (!s_hintShown && block && !blockDown) s_hintShown = false;          // Block trzymany odziedziczony -> nie pokazuj
            else s_hintShown = true;
            int hoverId = nearLight != null ? nearLight.GetInstanceID() : 0;
            // A completed hold dispels the light, swallows the rest of the Block press and returns
            // before the hint is rebuilt.
            if (MagiaRuniczna.MagiaDispelHold.Ready("Sowilo", hoverId, s_hintShown, block))
            { nearLight.RequestDispel(me); s_swallowRmb = true; s_hintShown = false; Msg(MagiaRuniczna.RuneCircleCore.DispelMessage); _hint.Set(false); return; }
            if (s_hintShown && block) s_swallowRmb = true; // trzymany Block przy podpowiedzi konsumujemy

            // After a successful pickup, canPickup is cleared so the hint drops the pickup text
            // this frame.
            if (canAct && canPickup && PickupKeyDown())
                if (nearLight.TryPickUp(p)) { Msg($"Niesiesz światło (promień ~{RuneOfLightPlugin.CarriedRadiusFor(nearLight.Radius):0.#} m)"); canPickup = false; }

            string sKey = PickupKeyLabel();
            var _bl = new System.Text.StringBuilder();
            if (canPickup) _bl.Append($"<color=#FFD36B>[{sKey}]</color> Podnieś światło");
            if (s_hintShown)
            {
                if (_bl.Length > 0) _bl.Append("    ");
                _bl.Append(MagiaRuniczna.RuneCircleCore.DispelHint);
            }
            // The radius note is added only when the nearby light is the carried one and some hint
            // text exists.
            if (carried != null && nearLight == carried && _bl.Length > 0)
                _bl.Append($"  <color=#C8C8C8>(promień ~{carried.Radius:0.#} m)</color>");
            _hint.SetText(_bl.ToString());
            _hint.Set(_bl.Length > 0);
        }

        // ---------- nasycenie Y rośnie ze strumienia energii ----------
        void AdvanceSat(Player p)
        {
            // Tuż po starcie trzymania (0,2 s) nie naliczamy.
            if (MagiaRuniczna.MagiaLightThrow.On && Time.time - _satHoldAt <= 0.2f) return;
            // At most 100000 saturation is held; FlowGrant is asked for no more than the room
            // left.
            float room = 100000f - _satE; if (room < 0f) room = 0f;
            float take = MagiaRuniczna.MagiaEnergy.FlowGrant("nasyc:Sowilo", room);
            if (take > 0f) _satE += take;
            // The widget charge follows the gathered saturation and never reports the bar as
            // capped.
            _charge = Mathf.Clamp01(SatCharge(_satE, _chargeLevel));
            _capped = false;
        }

        /// <summary>
        /// A negative rate is clamped to 0, and the Affordable* methods treat 0 as free casting.
        /// </summary>
        static float EitrRate
            => Mathf.Max(0f, MagiaRuniczna.MagiaEnergy.Rate());
    }
}
