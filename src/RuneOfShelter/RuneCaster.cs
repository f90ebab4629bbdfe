/*
 * Each Update runs Tick, a per-frame controller that reads the local player's attack, use and
 * block input and drives a charge session. On release the session either lays a shelter circle or,
 * if no circle was chosen, releases a held shield shell. While no charge runs, the same Tick lets
 * [E] pour Eitr into a circle to extend it, lets a held right button dispel one, and shows an
 * aimed circle's boundary and remaining time. TryCast is the one path that checks cooldown and
 * Eitr, sizes the circle and spawns it. State lives in instance fields, except two static flags
 * that other code reads to suppress the game's block, and an error in a frame stops the charge and
 * clears those flags.
 */
using BepInEx.Logging;
using MagiaRuniczna;
using UnityEngine;

namespace RuneOfShelter
{
    public class RuneCaster : MonoBehaviour
    {
        /// <summary>
        /// Both timestamps start far in the past so that neither the first cast nor the first
        /// throttled message is held back.
        /// </summary>
        private float _lastCastTime = -9999f;
        private float _lastMsgTime = -9999f;
        /// <summary>
        /// Eitr gathered during the current charge when Cast Flow is on; it decides how much charge
        /// and extra lifetime the circle gets, and StopCharging and each new press clear it.
        /// </summary>
        private float _castE;
        /// <summary>
        /// Copy of the book cast gate's epoch; when the gate's epoch changes, Tick stops any charge
        /// and stores the new value.
        /// </summary>
        private int _bookCancelEpoch;
        private readonly RadialChargeUI _ui = new RadialChargeUI();
        private readonly AimMarker _marker = new AimMarker();
        /// <summary>
        /// _charging is true from a press that passes CheckCanCast until release, cancel or abort;
        /// _placeCircle becomes true once Use is pressed during that charge and selects a circle
        /// over the shield.
        /// </summary>
        private bool _charging;
        private bool _placeCircle;
        /// <summary>
        /// _charge is the progress shown on the bar, while _area is the size chosen with the wheel
        /// and is the value handed to RadiusFor and TryCast; _capped marks that the bar wanted more
        /// than the affordable cap.
        /// </summary>
        private float _charge;
        private bool _capped;
        /// <summary>
        /// Rune level captured at the press, so the whole charge uses one level.
        /// </summary>
        private int _chargeLevel;
        private float _area;
        /// <summary>
        /// Held state of the previous frame, used to turn a held button into a one-frame press
        /// edge.
        /// </summary>
        private bool _prevHeld;
        /// <summary>
        /// Cooldown of the last successful cast, captured at cast time, so CooldownRemaining
        /// measures against that cast's level.
        /// </summary>
        private float _lastCooldown;
        /// <summary>
        /// Layer mask built lazily on the first aim; zero means it has not been built yet.
        /// </summary>
        private static int s_rayMask;
        /// <summary>
        /// Zone aimed at in the last frame for the boundary ring; cleared on errors and when no
        /// player exists.
        /// </summary>
        private ShelterZone _hoverZone;

        private readonly MagiaRuniczna.DispelHintUI _hint
            = new MagiaRuniczna.DispelHintUI("RuneOfShelter");
        private bool _wasExtending;
        private readonly SurfaceRing _hoverRing = new SurfaceRing("HoverBoundary");

        /// <summary>
        /// Static so the plugin's right-button block check can read them through SuppressBlock:
        /// s_hintShown means a dispel hint is up, and s_swallowRmb keeps the block off until the
        /// right button is released.
        /// </summary>
        internal static bool s_hintShown;
        internal static bool s_swallowRmb;

        /// <summary>
        /// Returns false with a throttled message while the cooldown runs, or when Eitr is required
        /// and the player lacks the minimum. The minimum is the cost at zero charge times the Eitr
        /// rate; with Cast Flow on it is zero. MagiaStreamStartRules.NeedsEitr decides from
        /// streamStart and the minimum whether Eitr is checked at all. The message tells a pool
        /// whose cap is below the need apart from one that is only low at the moment.
        /// </summary>
        private bool CheckCanCast(Player p, int level, bool streamStart = false)
        {
            float remaining = CooldownRemaining();
            if (remaining > 0f)
            {
                Msg($"Schronienie – odnowienie {remaining:0.0} s", true);
                return false;
            }

            float minNeed = RealCost(level, 0f);
            if (MagiaCastFlow.ShelterOn) minNeed = 0f;   // one charge circuit (P-BA1)
            if (MagiaStreamStartRules.NeedsEitr(streamStart, minNeed)
                && !MagiaEnergy.Have(p, minNeed))
            {
                if (MagiaEnergy.Cap(p) < minNeed)
                    Msg($"Za mało Eitru (potrzeba {minNeed:0}, najwyżej "
                        + $"{MagiaEnergy.Cap(p):0})", true);
                else
                    Msg($"Za mało Eitru (potrzeba {minNeed:0}, masz "
                        + $"{MagiaEnergy.Peek(p):0})", true);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Validates, sizes and lays a circle from the released size, then pays and starts the
        /// cooldown; any failed check returns false with nothing paid and no cooldown. The charge
        /// is clamped to 0..1 and then to AffordableCharge, so a requested 0.8 with only 0.5
        /// affordable becomes 0.5. Payment comes only after a successful lay and only with Cast
        /// Flow off; with Cast Flow on, the cost is measured against _castE instead.
        /// </summary>
        private bool TryCast(Player p, float charge)
        {
            ItemDrop.ItemData rune = GetEquippedRune(p);
            if (rune == null) return false;

            int level = RuneOfShelterPlugin.ClampLevel(rune.m_quality);

            // Cooldown + minimum Eitr, the same way every other rune is
            // gated (P-AU9).
            if (!CheckCanCast(p, level)) return false;

            float maxCharge = AffordableCharge(p, level);
            if (maxCharge < 0f) return false;   // not a single Eitr
            charge = Mathf.Min(Mathf.Clamp01(charge), maxCharge);

            // With Cast Flow the Eitr gathered during the charge decides how
            // much of the requested charge the circle actually gets.
            if (MagiaCastFlow.ShelterOn)
            {
                // PartialCharge gets the gathered Eitr, the requested charge and the cost as a
                // function of charge; a negative result means the gathered Eitr cannot pay for any
                // circle.
                charge = CastFlowRules.PartialCharge(_castE, charge,
                    cc => RuneOfShelterPlugin.EitrCostFor(level, cc));
                if (charge < 0f)
                {
                    Msg("Za mało przepływu na krąg", true);
                    return false;
                }
            }

            // The cost is recomputed for the final charge, so a charge lowered by affordability or
            // Cast Flow is also priced lower.
            float eitrCost = RuneOfShelterPlugin.EitrCostFor(level, charge);
            if (MagiaCastFlow.ShelterOn
                && !CastFlowRules.Enough(_castE, eitrCost))
            {
                MagiaDiag.Info("rzut.Shelter", "Shelter: krąg nie powstał, "
                    + "zebrano " + _castE.ToString("0.##") + " z "
                    + eitrCost.ToString("0.##") + " Y");
                return false;
            }
            // Radius and duration use the same level; the duration is floored at 1 second, so a
            // zero or negative configured duration still gives a short-lived circle.
            float radius = RadiusFor(level, charge);
            float duration = Mathf.Max(1f,
                RuneOfShelterPlugin.DurationFor(level));
            if (MagiaCastFlow.ShelterOn)
                // surplus gathered past the cost extends the circle's lifetime
                duration += MagiaCastFlow.LifeExtra(_castE, eitrCost, duration,
                    CircleLifetime.MaxLife);

            // The aimed point if the raycast hits within range, otherwise the player's own
            // position.
            Vector3 castPoint = GetCastPoint(p, level);
            try
            {
                // MagiaObjSpell.TryLay is tried first; the zone is spawned directly only when it
                // returns false.
                if (!MagiaObjSpell.TryLay(MagiaRuneId.Shelter))
                    ShelterZone.Spawn(castPoint, radius, duration, level);
            }
            catch (System.Exception ex)
            {
                // Logged once under a fixed key so that repeated failures do not flood the log; on
                // this path no Eitr is paid and no cooldown starts.
                MagiaLog.Once(RuneOfShelterPlugin.Log,
                    "shelter.caster",
                    "Błąd przy rzucaniu: " + ex, BepInEx.Logging.LogLevel.Error);
                Msg("Schronienie zawiodło", false);
                return false;
            }

            if (eitrCost > 0f && !MagiaCastFlow.ShelterOn)
                MagiaEnergy.Pay(p, eitrCost, EnergyUse.Cast);
            // The cooldown starts only after a successful lay; CooldownRemaining reads these two
            // fields.
            _lastCastTime = Time.time;
            _lastCooldown = Mathf.Max(0f,
                RuneOfShelterPlugin.CooldownFor(level));
            Msg($"Schronienie poz. {level} – {radius:0.#} m, {FormatDuration(duration)}");
            // Stats record the final cost even in Cast Flow mode, where nothing was paid at this
            // point.
            MagiaRuneStats.AddCast(MagiaRuneId.Shelter);
            MagiaRuneStats.AddEitr(MagiaRuneId.Shelter, eitrCost);
            return true;
        }

        internal static string FormatDuration(float seconds) =>
            MagiaCasterKit.Duration(seconds);

        /// <summary>
        /// Casts a ray along the camera's forward direction and reports the hit, whether it lies
        /// within the level's range of the player, and its distance from the camera. Returns false
        /// when there is no camera, when the range is not positive, or when nothing on the listed
        /// layers is hit; triggers are ignored.
        /// </summary>
        private static bool TryAim(Player p, int level,
            out RaycastHit hit, out bool inRange, out float camDist)
        {
            hit = default(RaycastHit);
            inRange = false;
            camDist = 0f;

            if (s_rayMask == 0)
            {
                s_rayMask = LayerMask.GetMask(
                    "Default", "static_solid", "Default_small",
                    "piece", "piece_nonsolid", "terrain", "vehicle");
            }
            GameCamera cam = GameCamera.instance;
            float range = Mathf.Max(0f, RuneOfShelterPlugin.RangeFor(level));
            if (cam == null || range <= 0f)
                return false;

            Transform camT = cam.transform;
            Vector3 playerPos = p.transform.position;
            // The ray covers the camera-to-player distance plus 1.5 times the range plus 2. A
            // camera 4 m from the player with range 10 gives 4 + 15 + 2 = 21 m, so points past
            // range are still hit and can be shown as out of range.
            float maxCam = Vector3.Distance(camT.position, playerPos) + range * 1.5f + 2f;
            if (!Physics.Raycast(camT.position, camT.forward, out hit,
                maxCam, s_rayMask, QueryTriggerInteraction.Ignore))
                return false;

            camDist = hit.distance;
            // Range is measured from the player, not from the camera, with 0.5 m of slack: a range
            // of 10 accepts hits up to 10.5 m away.
            inRange = Vector3.Distance(hit.point, playerPos) <= range + 0.5f;
            return true;
        }

        /// <summary>
        /// Hides the marker when the option is off or aiming fails; otherwise the marker gets the
        /// hit point, surface normal, radius, range flag and camera distance.
        /// </summary>
        private void UpdateMarker(Player p, int level, float radius)
        {
            if (!RuneOfShelterPlugin.ShowAimMarker.Value)
            {
                _marker.Hide();
                return;
            }

            if (TryAim(p, level, out RaycastHit hit, out bool inRange, out float camDist))
                _marker.Show(hit.point, hit.normal, radius, inRange, camDist);
            else
                _marker.Hide();
        }

        /// <summary>
        /// An out-of-range hit or a miss falls back to the player's position, so TryCast always
        /// gets a point.
        /// </summary>
        private static Vector3 GetCastPoint(Player p, int level)
        {
            Vector3 playerPos = p.transform.position;
            if (TryAim(p, level, out RaycastHit hit, out bool inRange, out _)
                && inRange)
                return hit.point;
            return playerPos;
        }

        /// <summary>
        /// One circuit pulse during the charge (P-BA1): feed the circle, let
        /// a full yield accrue its lifetime, and keep the surplus in the pool.
        /// </summary>
        private void AdvanceCastFlow(Player p)
        {
            // Called each frame while placing a circle, after AdvanceCharge, and overrides its bar
            // progress. The cost of the current wheel size is priced, any surplus GrantLife
            // returns is added back to _castE, and the bar shows how far _castE covers the cost.
            // _capped is cleared because AffordableCharge returns 1 in this mode.
            if (!MagiaCastFlow.ShelterOn) return;
            float eitrCost = RuneOfShelterPlugin.EitrCostFor(
                _chargeLevel, _area);
            float surplus = MagiaCastFlow.GrantLife("Shelter", _castE,
                eitrCost, Mathf.Max(1f,
                    RuneOfShelterPlugin.DurationFor(_chargeLevel)),
                CircleLifetime.MaxLife);
            if (surplus > 0f)
                _castE = CastFlowRules.Add(_castE, surplus);
            _charge = CastFlowRules.Progress(_castE, eitrCost);
            _ui.PoolText = MagiaCastFlow.LifeText(_castE, eitrCost,
                Mathf.Max(1f,
                    RuneOfShelterPlugin.DurationFor(_chargeLevel)),
                CircleLifetime.MaxLife);
            _capped = false;
        }

        /// <summary>
        /// The cost is scaled by the global Eitr rate, which is floored at zero, so a rate of 0
        /// makes every cast free; used for the minimum check and for the cost shown on the bar.
        /// </summary>
        private static float RealCost(int level, float charge) =>
            RuneOfShelterPlugin.EitrCostFor(level, charge) * EitrRate;

        /// <summary>Effective charge.It cannot exceed what the player can pay
        /// with the Eitr they have (unless the rule is disabled).
        /// -1 = costs SOMETHING and not even a single Eitr is in reserve.</summary>
        private static float AffordableCharge(Player p, int level)
        {
            // Returns 1 when Cast Flow is on or Eitr is free, otherwise MagiaEnergy.Afford with
            // the level's base and per-charge cost; callers treat a negative result as zero or as
            // a refusal.
            if (MagiaCastFlow.ShelterOn) return 1f; // Eitr accrues DURING the charge
            if (EitrRate <= 0f) return 1f;
            return MagiaEnergy.Afford(p,
                RuneOfShelterPlugin.EitrBaseFor(level),
                RuneOfShelterPlugin.EitrChargeFor(level));
        }

        private void AdvanceCharge(Player p)
        {
            // The charge time is floored at 0.1 s to avoid dividing by zero; with 2 s and a 0.02 s
            // frame the bar grows by 0.01 per frame and reaches 1 after 100 frames.
            float chargeTime = Mathf.Max(0.1f, RuneOfShelterPlugin.ChargeTime.Value);
            float wanted = Mathf.Min(1f, _charge + Time.deltaTime / chargeTime);

            float cap = AffordableCharge(p, _chargeLevel);
            if (cap < 0f) cap = 0f;
            // The small tolerance keeps the capped flag from flickering when wanted equals the cap
            // up to rounding.
            _capped = wanted > cap + 0.0001f;
            _charge = Mathf.Min(wanted, cap);
        }

        /// <summary>Obsługa gałki myszy (V0.42.154): przy włączonej opcji zmienia
        /// rozmiar kręgu w przedziale od 0 do tego, na co starczy Eitru.</summary>
        private void ApplyWheelSize(Player p)
        {
            // Does nothing when the option is missing or off, or when the wheel did not move this
            // frame. Each notch moves _area by the step (0.10 when the step setting is missing),
            // clamped between 0 and the affordable charge. For example, 0.3 plus one notch gives
            // 0.4, but with only 0.35 affordable it stops at 0.35; a cap of -1 pins the size at 0.
            if (RuneOfShelterPlugin.WheelSizesCircle == null
                || !RuneOfShelterPlugin.WheelSizesCircle.Value) return;
            int notch = ShelterWheelBlock.ReadNotch();
            if (notch == 0) return;
            float step = RuneOfShelterPlugin.WheelSizeStep != null
                ? RuneOfShelterPlugin.WheelSizeStep.Value : 0.10f;
            float cap = AffordableCharge(p, _chargeLevel);
            if (cap < 0f) cap = 0f;
            _area = Mathf.Clamp(_area + notch * step, 0f, cap);
        }

        /// <summary>
        /// The plugin's radius for the level and charge passes through MagiaHandLimits, which has
        /// the final say on this rune's radius.
        /// </summary>
        private static float RadiusFor(int level, float charge) =>
            MagiaHandLimits.Radius(MagiaRuneId.Shelter, level,
                RuneOfShelterPlugin.RadiusFor(level, charge));

        /// <summary>
        /// Ends the busy state only if a charge was running, so Begin and End stay paired, then
        /// releases the Cast Flow pool and the shell hold and hides the placement ring. Unlike
        /// StopCharging it keeps _castE and leaves the bar and marker to the caller, which is why
        /// the cancel and release paths hide them themselves.
        /// </summary>
        private void EndChargeSession()
        {
            if (_charging) MagiaCastBusy.End();
            _charging = false; _placeCircle = false;
            MagiaCastFlow.Release("Shelter");
            // single-hand shell drops on any exit path (P-AY3)
            OthalaShell.EndHold();
            MagiaPlaceRing.Hide("Othala");
        }

        /// <summary>
        /// Shows the ring at the aimed point whenever the ray hits, even out of range, and hides it
        /// when the ray misses.
        /// </summary>
        private void ShowPlaceRing(Player p, int level, float radius,
            string key, Color color)
        {
            if (TryAim(p, level, out RaycastHit hit, out _, out _))
            {
                MagiaPlaceRing.Show(key, hit.point, radius, color);
                return;
            }
            MagiaPlaceRing.Hide(key);
        }

        // ---------------- Dźwięk ładowania ----------------

        private AudioSource _hum;

        private void UpdateChargeHum()
        {
            // Volume follows the charge, from 0.154 of RuneSounds.Volume at charge 0 to 0.28 at
            // full charge; outside a charge the target is zero, so the loop fades out.
            float target = _charging
                ? 0.28f * RuneSounds.Volume * (0.55f + 0.45f * _charge)
                : 0f;

            if (_hum == null)
            {
                // The source is created lazily on the first frame that needs sound, and only once
                // a ZNetScene exists; it starts silent so the first frame fades in.
                if (target <= 0f || ZNetScene.instance == null) return;
                _hum = RuneSounds.CreateSource(this.gameObject,
                    false, 1f, 10f);
                _hum.clip = RuneSounds.Get(RuneSounds.Kind.ChargeLoop);
                _hum.loop = true;
                _hum.volume = 0f;
            }

            // A step of deltaTime / 0.25 moves the volume by one full unit in 0.25 s while
            // charging, and by deltaTime / 0.15 in 0.15 s while fading; pitch rises from 0.8 to
            // 1.25 with the charge.
            _hum.volume = Mathf.MoveTowards(_hum.volume, target,
                Time.deltaTime / (_charging ? 0.25f
                                             : 0.15f));
            _hum.pitch = 0.8f + 0.45f * Mathf.Clamp01(_charge);

            // The small threshold stops the source once it has faded out, instead of playing it at
            // an inaudible volume.
            if (_hum.volume > 0.0005f)
            {
                if (!_hum.isPlaying && _hum.clip != null) _hum.Play();
            }
            else if (_hum.isPlaying)
            {
                _hum.Stop();
            }
        }

        // ---------------- Centralna reguła blokowania (V0.42.26) ----------------

        /// <summary>Czy blokować prawy przycisk: widoczna podpowiedź
        /// rozpraszania albo prawy przycisk połknięty do puszczenia.</summary>
        internal static bool SuppressBlock => s_hintShown || s_swallowRmb;

        // ---------------- Helpery ----------------

        private static bool PlayerTakesInput(Player p) =>
            MagiaCasterKit.TakesInput(p);

        /// <summary>
        /// The equipped item that passes the plugin's IsRune test, found through MagiaCasterKit;
        /// null when none is equipped.
        /// </summary>
        internal static ItemDrop.ItemData GetEquippedRune(Player p) =>
            MagiaCasterKit.Equipped(p, RuneOfShelterPlugin.IsRune);

        internal static bool IsRuneEquipped(Player p) => GetEquippedRune(p) != null;

        /// <summary>
        /// Time left since the last cast, never negative: a cast at 100 s with a 30 s cooldown
        /// gives 20 s at 110 s and 0 from 130 s on.
        /// </summary>
        private float CooldownRemaining() =>
            Mathf.Max(0f, _lastCastTime + _lastCooldown - Time.time);

        private void Msg(string text, bool throttle = false)
        {
            // A throttled message is dropped within 0.75 s of the previous message of either kind,
            // and every shown message restarts that window.
            if (throttle && Time.time - _lastMsgTime < 0.75f) return;
            _lastMsgTime = Time.time;
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, text);
        }

        /// <summary>Mnożnik kosztu Eitru (nigdy ujemny).</summary>
        private static float EitrRate => Mathf.Max(0f, MagiaEnergy.Rate());

        /// <summary>
        /// Full abort: unlike EndChargeSession it also clears the gathered Eitr, turns the shell
        /// off, and hides the bar and marker at once. With no charge running, MagiaCastBusy.End is
        /// skipped.
        /// </summary>
        private void StopCharging()
        {
            if (_charging) MagiaCastBusy.End();
            _charging = false;
            _placeCircle = false;
            _castE = 0f;
            MagiaCastFlow.Release("Shelter");
            OthalaShell.Hide();      // shell off on cancel/no-circle (P-AY3)
            _ui.HideImmediate();
            _marker.Hide();
            MagiaPlaceRing.Hide("Othala");
        }

        /// <summary>
        /// All per-frame work sits in one try block, with Tick first so that the shell, hum and UI
        /// ticks see this frame's state.
        /// </summary>
        private void Update()
        {
            try
            {
                Tick();
                OthalaShell.Sustain(Player.m_localPlayer);
                UpdateChargeHum();
                _ui.Tick();
                _marker.Tick();
                _hint.Tick();
                _hoverRing.Tick();
            }
            catch (System.Exception ex)
            {
                // Stopping the charge can throw too; the state below is
                // reset regardless.
                try { StopCharging(); }
                catch (System.Exception sx) { MagiaLog.Site("RuneOfShelter.RuneCaster.Update#stop", sx); }
                // An error must not leave the right-button block
                // (RuneOfShelterPlugin.PreRuneBlocked) on.
                s_hintShown = false;
                s_swallowRmb = false;
                _hint.HideImmediate();
                _hoverZone = null;
                _hoverRing.HideImmediate();
                // Logged once under a fixed key, so an error that repeats every frame is reported
                // a single time.
                MagiaLog.Once(RuneOfShelterPlugin.Log,
                    "shelter.caster",
                    "Błąd w obsłudze runy: " + ex, LogLevel.Error);
            }

            // Scroll gałki = wybór rozmiaru koła (V0.42.154) – wyliczane PO
            // Tick(), żeby znać wynik tej ramki.
            ShelterWheelBlock.Consume = _charging && _placeCircle
                && RuneOfShelterPlugin.WheelSizesCircle != null
                && RuneOfShelterPlugin.WheelSizesCircle.Value;
        }

        /// <summary>
        /// The book gate epoch is checked first, then the player and the network, then effects, and
        /// then, while idle, the extend, dispel and hover handlers. Only after that come the rune
        /// and the input. A missing rune or lost input aborts any charge, and resetting _prevHeld
        /// makes a button still held when input returns count as a fresh press. A press starts a
        /// charge; later frames hold it, switch to circle placement, cancel with block, or finish
        /// on release.
        /// </summary>
        private void Tick()
        {
            if (Player.m_localPlayer == null) return;
            if (_bookCancelEpoch != MagiaBookCastGate.Epoch)
            {
                _bookCancelEpoch = MagiaBookCastGate.Epoch;
                // If stopping throws, EndChargeSession is tried as a narrower fallback so that the
                // busy state and the pool are still released.
                try { StopCharging(); }
                catch (System.Exception ex) { MagiaLog.Site("RuneCaster.L195", ex); try { EndChargeSession(); } catch (System.Exception ex2) { MagiaRuniczna.MagiaLog.Site("RuneOfShelter/RuneCaster.Tick#1", ex2); } }
            }
            Player p = Player.m_localPlayer;
            if (p == null || ZNet.instance == null)
            {
                StopCharging();
                _prevHeld = false;
                ResetDispel();
                _hoverZone = null;
                _hoverRing.HideImmediate();
                return;
            }

            // Shelter effects tick on every frame a player exists, whether or not the rune is
            // equipped, and their errors do not stop the rest of Tick.
            try { ShelterEffects.Tick(p); }
            catch (System.Exception ex) { MagiaLog.Site("RuneOfShelter/RuneCaster.Tick#2", ex); }

            // canAct combines every reason to ignore input: TakesInput, build mode, death and the
            // radial menu.
            bool canAct = PlayerTakesInput(p) && !p.InPlaceMode()
                && !p.IsDead() && !Hud.InRadial();

            // Bez ładowania: [E] na strefie ją wydłuża, prawy przycisk
            // rozprasza własną strefę.
            if (_charging)
            {
                // while charging no hint is shown and nothing is extended
                s_hintShown = false;
                _hint.Set(false);
                _wasExtending = false;
            }
            else
            {
                UpdateExtend(p, canAct);
                UpdateDispel(p, canAct && !_wasExtending
                    && MagiaBookAccess.InHandForInput(p));
            }

            // Aiming at a circle shows its current boundary.
            UpdateHoverBoundary(canAct && !_charging && !_wasExtending
                && MagiaBookAccess.InHandForInput(p));

            ItemDrop.ItemData rune = GetEquippedRune(p);
            if (rune == null)
            {
                StopCharging();
                _prevHeld = false;
                return;
            }

            // Keep the rune at full durability.
            float tMax = rune.GetMaxDurability();
            // The durability is reset to the maximum on every frame the rune is equipped.
            if (rune.m_durability < tMax) rune.m_durability = tMax;

            // No input allowed: abort the charge.
            if (!canAct)
            {
                StopCharging();
                _prevHeld = false;
                return;
            }

            KeyCode alt = RuneOfShelterPlugin.AltKey.Value;
            // Held counts the attack buttons, the raw left mouse button and the configurable
            // alternate key; KeyCode.None turns the alternate key off.
            bool held = ZInput.GetButton("Attack") || ZInput.GetButton("JoyAttack")
                || UnityEngine.Input.GetMouseButton(0)
                || (alt != KeyCode.None && ZInput.GetKey(alt));
            bool pressed = held && !_prevHeld;
            _prevHeld = held;

            bool blockPressed = ZInput.GetButtonDown("Block")
                || ZInput.GetButtonDown("JoyBlock");

            if (_charging)
            {
                // Use pressed during the charge switches to laying a circle
                if (MagiaBeam.UseDown()) _placeCircle = true;

                // Block cancels the charge: any gathered Cast Flow Eitr goes to
                // MagiaCastFlow.Cancel, no circle is laid and no cooldown starts.
                if (blockPressed)
                {
                    if (_castE > 0f) MagiaCastFlow.Cancel(_castE);
                    EndChargeSession();
                    OthalaShell.Hide();   // cancel = off till the next press (P-AY3)
                    _ui.Cancel();
                    _marker.Hide();
                    Msg("Anulowano");
                    return;
                }


                if (!held)
                {
                    // Released: lay the circle if one was being placed,
                    // otherwise release the shield.
                    float releaseArea = _area;
                    // Size and mode are copied before EndChargeSession clears _placeCircle.
                    bool released = _placeCircle;
                    MagiaDiag.Info("rel.RuneOfShelter", "RuneOfShelter: puszczenie, krąg=" + released);
                    EndChargeSession();

                    if (released)
                    {
                        // A failed TryCast plays the cancel animation; TryCast's own messages give
                        // the reason.
                        if (TryCast(p, releaseArea))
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
                        // no circle: release the shield
                        OthalaShell.ReleaseShield(p);
                        _ui.HideImmediate();
                        _marker.Hide();
                    }
                    return;
                }

                // Placing a circle: charge it and show the marker and ring;
                // otherwise the shield is held.
                if (_placeCircle)
                {
                    // While placing, the shell is hidden and the bar shown. AdvanceCharge,
                    // ApplyWheelSize and AdvanceCastFlow run in that order so that Cast Flow can
                    // override the progress AdvanceCharge computed. Radius, cost and marker all
                    // use the wheel-chosen _area.
                    OthalaShell.Hide();
                    if (!_ui.IsVisible) _ui.Begin();
                    AdvanceCharge(p);
                    ApplyWheelSize(p); // V0.42.154: scroll = radius
                    AdvanceCastFlow(p);

                    float radius = RadiusFor(_chargeLevel, _area);
                    _ui.SetCharge(_charge, radius, RealCost(_chargeLevel, _area), _capped);
                    UpdateMarker(p, _chargeLevel, radius);
                    ShowPlaceRing(p, _chargeLevel, radius, "Othala", RuneVisual.RingColor);
                    return;
                }
                // Shield mode: the placement visuals are hidden, and OthalaShell.Tick keeps the
                // shield up while the button is held.
                _ui.HideImmediate();
                _marker.Hide();
                MagiaPlaceRing.Hide("Othala");
                OthalaShell.Tick(p);
                return;
            }

            if (pressed)
            {
                int lvl = RuneOfShelterPlugin.ClampLevel(rune.m_quality);
                // The stream-start flag lets MagiaStreamStartRules decide whether Eitr is needed
                // up front; a refused start leaves _charging false, so the next press tries again.
                if (!CheckCanCast(p, lvl, MagiaEnergy.SatStreamOthalaOn))
                    return;
                _charging = true;
                _placeCircle = false;
                MagiaCastBusy.Begin();
                // Every charge starts with an empty bar, no gathered Eitr and zero size, with the
                // level fixed for the session.
                _charge = 0f; _castE = 0f; _capped = false;
                _area = 0f; _chargeLevel = lvl;
                // The bar is shown at once only when the option is on; otherwise it appears when
                // circle placement begins.
                if (RuneOfShelterPlugin.ShowChargeBar.Value)
                {
                    _ui.Begin();
                    _ui.SetCharge(0f, RadiusFor(lvl, 0f), RealCost(lvl, 0f), false);
                }
            }
        }

        // =================================================================
        //  Wydłużanie strefy Hall'a – tą samą runą (0.42.34)
        // =================================================================

        private static bool UseHeld() =>
            ZInput.GetButton("Use") || ZInput.GetButton("JoyUse");

        /// <summary>Czy trzymany [E] trafia teraz w strefę, którą runa
        /// wydłuża.</summary>
        internal static bool WouldConsumeUse(Player p)
        {
            // Only the local player counts; true when a target circle exists and [E] is held.
            if (p == null || p != Player.m_localPlayer) return false;
            return FindExtendTarget(p) != null && UseHeld();
        }

        /// <summary>T-P11: the circle that [E] works on – the hovered one, or the one
        /// we stand in / are a participant of (see MagiaCirclePour).</summary>
        private static ShelterZone FindExtendTarget(Player p)
        {
            // The target comes from MagiaCirclePour and is matched against live zones by instance
            // id; an empty zone list, another circle kind, and inactive or dispelling zones all
            // give null.
            if (p == null || ShelterZone.s_all.Count == 0) return null;
            if (!MagiaCirclePour.TryGetPourable(p,
                out RuneCircleCore.CircleKind kind, out int id)) return null;
            if (kind != RuneCircleCore.CircleKind.Shelter) return null;
            foreach (ShelterZone z in ShelterZone.s_all)
                if (z != null && z.IsActive && !z.IsDispelling
                    && z.GetInstanceID() == id) return z;
            return null;
        }

        // Holding [E] at a circle pours Eitr into it and extends its
        // lifetime; without [E] the hint shows how much can be added.
        private void UpdateExtend(Player p, bool canAct)
        {
            // Releasing [E] unlocks the aim hover for shelter circles; errors there are logged and
            // ignored.
            try
            {
                if (!ZInput.GetButton("Use") && !ZInput.GetButton("JoyUse"))
                    MagiaRuniczna.CircleAimHover.UnlockHoverIfKind(
                        MagiaRuniczna.RuneCircleCore.CircleKind.Shelter);
            }
            catch (System.Exception sx) { MagiaRuniczna.MagiaLog.Site("RuneCaster.UpdateExtend#1", sx); }
            _wasExtending = false;

            // A running extend flow ends as soon as [E] is released, even when input is blocked.
            if (MagiaExtendFlow.On && !UseHeld())
                MagiaExtendFlow.End("Othala");
            if (!canAct) return;

            ShelterZone z = FindExtendTarget(p);
            if (z == null) return;

            float rem = z.RemainingSeconds;
            float dur = z.DurationSeconds;
            // left is the room to extend: a duration of 600 with 450 remaining gives 150, and
            // below 0.05 the circle is full, so only the hint is shown.
            float left = Mathf.Max(0f, dur - rem);

            if (!UseHeld())
            {
                _hint.SetText(RuneCircleCore.ExtendHint(
                    RuneCircleCore.DisplayName(RuneCircleCore.CircleKind.Shelter),
                    rem, left));
                _hint.Set(true);
                return;
            }

            _wasExtending = true;
            if (left < 0.05f)
            {
                _hint.SetText(RuneCircleCore.ExtendHint(
                    RuneCircleCore.DisplayName(RuneCircleCore.CircleKind.Shelter),
                    rem, left));
                _hint.Set(true);
                return;
            }

            // The cost multiplier comes from config, floored at 0.5, or 2 when the setting is
            // missing.
            float mul = RuneOfShelterPlugin.ExtendCostMulV3 != null
                ? Mathf.Max(0.5f, RuneOfShelterPlugin.ExtendCostMulV3.Value) : 2f;

            if (MagiaExtendFlow.On)
            {
                // With the extend flow on, Step meters this frame's pour against the full-refresh
                // price and returns the amount to add, which is applied and then shown capped at
                // the duration.
                float chunk = MagiaExtendFlow.Step("Othala", rem, dur,
                    RuneCircleCore.FullRefreshCost(RuneOfShelterPlugin.EitrBaseFor(z.Level)) * mul,
                    RuneOfShelterPlugin.ExtendEitrPerSec.Value * Time.deltaTime);
                if (chunk > 0f) z.RequestExtend(chunk);
                _hint.SetText(RuneCircleCore.FormatTimeStatus(
                    Mathf.Min(dur, rem + chunk), z.Radius));
                _hint.Set(true);
                return;
            }

            // Without the extend flow, the full-refresh price is scaled by the Eitr rate, and
            // ComputeExtend turns the current pool and this frame's pour into an amount to add and
            // its cost.
            float fullCost = RuneCircleCore.FullRefreshCost(RuneOfShelterPlugin.EitrBaseFor(z.Level)) * mul * EitrRate;
            float perTick = RuneOfShelterPlugin.ExtendEitrPerSec.Value * Time.deltaTime;
            float have = MagiaEnergy.Peek(p);

            RuneCircleCore.ComputeExtend(rem, dur, have, fullCost, perTick,
                out float minutes, out float cost);

            // Nothing is paid or added when the result is too small, or when the cost exceeds the
            // pool by more than 0.01.
            if (minutes < 0.01f || cost > have + 0.01f)
            {
                Msg("Za mało Eitru", throttle: true);
                return;
            }

            if (cost > 0.0001f) MagiaEnergy.Pay(p, cost, EnergyUse.Pour);
            z.RequestExtend(minutes);
            _hint.SetText(RuneCircleCore.FormatTimeStatus(
                Mathf.Min(dur, rem + minutes), z.Radius));
            _hint.Set(true);
        }

        // Aiming at a zone shows its boundary and its remaining time.
        private void UpdateHoverBoundary(bool canShow)
        {
            // The ring and time hint show only when allowed and the option is on; the hint text is
            // written here only when neither an extend nor a dispel hint is active, so those take
            // precedence.
            ShelterZone zone = canShow && RuneOfShelterPlugin.ShowBoundaryOnHover.Value
                ? FindHoveredZone(_hoverZone) : null;
            _hoverZone = zone;

            if (zone != null)
            {
                _hoverRing.Show(zone.Center, zone.Radius,
                    RuneCircleCore.BoundaryAlpha(RuneOfShelterPlugin.BoundaryAlpha.Value, 1f, 1f),
                    RuneCircleCore.BoundaryWidth(RuneOfShelterPlugin.BoundaryWidth.Value),
                    RuneVisual.RingColor);
                if (!_wasExtending && !s_hintShown)
                {
                    _hint.SetText(RuneCircleCore.FormatTimeStatus(
                        zone.RemainingSeconds, zone.Radius));
                    _hint.Set(true);
                }
            }
            else
            {
                _hoverRing.Hide();
                if (!_wasExtending && !s_hintShown) _hint.Set(false);
            }
        }

        private static ShelterZone FindHoveredZone(ShelterZone current)
        {
            if (ShelterZone.s_all.Count == 0) return null;
            if (!CircleAimHover.TryGetAimedCircle(
                out RuneCircleCore.CircleKind kind, out int id, out _)) return null;
            if (kind != RuneCircleCore.CircleKind.Shelter) return null;
            foreach (ShelterZone z in ShelterZone.s_all)
                if (z != null && z.IsActive && !z.IsDispelling && z.GetInstanceID() == id) return z;
            return null;
        }

        // =================================================================
        //  Rozpraszanie własnej strefy – trzymany prawy przycisk
        // =================================================================

        /// <summary>Anulowanie rozpraszania.</summary>
        private void ResetDispel()
        {
            // Also clears both static flags, so a lost player never leaves the right button
            // blocked.
            s_hintShown = false;
            s_swallowRmb = false;
            _wasExtending = false;
            _hint.HideImmediate();
        }

        /// <summary>
        /// Runs only while not charging. A hint is offered only for a zone this player may dispel;
        /// if block was already held before such a zone appeared, no hint is raised until block is
        /// pressed anew, so a block held from earlier does not start a dispel.
        /// MagiaDispelHold.Ready receives the target id (0 for none) and decides when the hold
        /// completes.
        /// </summary>
        private void UpdateDispel(Player p, bool canAct)
        {
            bool blockHeld = ZInput.GetButton("Block") || ZInput.GetButton("JoyBlock");
            bool blockPressed = ZInput.GetButtonDown("Block")
                || ZInput.GetButtonDown("JoyBlock");

            // The swallowed right button is freed once it is released.
            if (s_swallowRmb && !blockHeld) s_swallowRmb = false;

            ShelterZone nearby = canAct ? FindNearbyZone(p) : null;
            long myId = p.GetPlayerID();

            // Hint only for a zone this player may dispel.
            if (nearby == null || !nearby.CanBeDispelledBy(myId))
                s_hintShown = false;
            else if (!s_hintShown && blockHeld && !blockPressed)
                s_hintShown = false; // right button already held from before
            else
                s_hintShown = true;

            int targetId = nearby != null ? nearby.GetInstanceID() : 0;
            if (MagiaDispelHold.Ready("Othala", targetId,
                s_hintShown, blockHeld, null))
            {
                nearby.RequestDispel(myId);
                s_swallowRmb = true; // blokuje prawy do czasu puszczenia
                s_hintShown = false;
                Msg(RuneCircleCore.DispelMessage);
                _hint.Set(false);
                return;
            }

            // While the hint is up and block is held, the right button is swallowed, so the game's
            // block stays off during the hold.
            if (s_hintShown && blockHeld) s_swallowRmb = true;
            if (s_hintShown && !_wasExtending)
            {
                _hint.SetText(RuneCircleCore.DispelHintNamed("Othala"));
                _hint.Set(true);
            }
        }

        /// <summary>
        /// Uses the same MagiaCirclePour lookup as FindExtendTarget, so the zone offered for dispel
        /// is the one [E] would extend.
        /// </summary>
        private static ShelterZone FindNearbyZone(Player p)
        {
            if (p == null || ShelterZone.s_all.Count == 0) return null;
            if (!MagiaCirclePour.TryGetPourable(p,
                out RuneCircleCore.CircleKind kind, out int id)) return null;
            if (kind != RuneCircleCore.CircleKind.Shelter) return null;
            foreach (ShelterZone z in ShelterZone.s_all)
                if (z != null && z.IsActive && !z.IsDispelling
                    && z.GetInstanceID() == id) return z;
            return null;
        }

    }
}
