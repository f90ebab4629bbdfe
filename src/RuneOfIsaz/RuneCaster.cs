/*
 * Runs the local player's rune every frame. Update calls Tick, which reads attack, block,
 * concentrate and scroll input, then starts or continues a hold. Each held frame goes to
 * TickChannel when the shape index is 0 (beam mode) or to TickShape for any other index (terrain
 * shaping). Both paths charge energy, raise and pin the arm pose, and drive the aim marker and
 * radial UI. Both end through StopChannel or StopImmediate, which reset the shared hold state.
 * After Tick, the same Update frame adjusts the looping hum and ticks the UI, marker and circle
 * upkeep from that frame's state.
 */
using System;
using HarmonyLib;
using TMPro;
using UnityEngine;
using Object = UnityEngine.Object;
using MagiaRuniczna;

namespace RuneOfIsaz
{
    public class RuneCaster : MonoBehaviour
    {
        /// <summary>
        /// Starts far in the past, so the first throttled message in Msg is never suppressed.
        /// </summary>
        private float _lastMsgTime = -9999f;
        /// <summary>
        /// Last seen book cast gate epoch. Tick cancels an active hold whenever the gate's epoch no
        /// longer matches this copy.
        /// </summary>
        private int _bookCancelEpoch;
        private bool _holding;
        /// <summary>
        /// Set when Block cancels a hold. A new hold cannot start until attack is fully released,
        /// and that release clears the flag.
        /// </summary>
        private bool _blockedUntilRelease;
        private int _level;
        /// <summary>
        /// Attack state from the previous frame, used to find the press edge that starts a hold.
        /// </summary>
        private bool _prevHeld;
        private float _holdTime;
        /// <summary>
        /// Beam width before concentration narrows it, kept for the label shown when energy runs
        /// out.
        /// </summary>
        private float _width;
        private bool _concentrated;
        private float _nextPeerSend;
        private readonly MiningBeam _beam = new MiningBeam();
        private readonly RadialChargeUI _ui = new RadialChargeUI();
        private readonly AimMarker _marker = new AimMarker();
        private readonly IsazList _list = new IsazList();
        private float _shapeNext;
        private float _shapeWarn;
        /// <summary>
        /// True once the scroll delta has fallen back to near zero. WheelNotch uses it so one
        /// continuous scroll gives a single notch.
        /// </summary>
        private bool _wheelReady = true;
        private AudioSource _hum;
        /// <summary>
        /// Whether a local player existed last frame. The false-to-true edge runs terrain detection
        /// once per world load.
        /// </summary>
        private bool _hadWorld;
        /// <summary>
        /// Flow energy gathered toward the next shaping tick. AdvanceShapeFlow builds it up and
        /// ShapeFlowDone spends it.
        /// </summary>
        private float _shpE;
        /// <summary>
        /// Frame of the last AdvanceShapeFlow call. Starting at -10 makes the first call see a gap
        /// of more than two frames, so it starts from zero.
        /// </summary>
        private int _shpFrame = -10;

        // --- MagiaRuniczna: cached FieldRef for Player.m_hovering ---
        private static AccessTools.FieldRef<Player, GameObject> s_hovering;

        internal static bool SuppressBlock => false;
        /// <summary>
        /// Static so WouldConsumeUse can answer without an instance. It is set on every channel
        /// frame and cleared by both stop methods.
        /// </summary>
        internal static bool IsChanneling { get; private set; }

        // Hold-to-raise
        private bool _armRaised;
        /// <summary>
        /// Time of the last RaiseArm. KeepArm leaves the animator alone for the first 0.12 s after
        /// it.
        /// </summary>
        private float _armAt;
        /// <summary>
        /// Layer and state hash of the attack-tagged state being held. A layer of -1 means KeepArm
        /// still has to find them.
        /// </summary>
        private int _poseLayer = -1;
        private int _poseHash;
        private Animator _poseAnim;
        private static readonly int s_statef = ZSyncAnimation.GetHash("statef");
        private static readonly int s_statei = ZSyncAnimation.GetHash("statei");

        /// <summary>
        /// Sets both animation state parameters to 12 and fires the configured trigger. It returns
        /// quietly when the option is off, there is no player or animator, or the arm is already
        /// up.
        /// </summary>
        private void RaiseArm(Player p)
        {
            // The early return while already raised makes it safe to call every frame from both
            // tick paths.
            if (_armRaised || p == null || !RuneOfIsazPlugin.RaiseHand.Value) return;
            try
            {
                var za = p.GetZAnim();
                if (za == null) return;
                za.SetFloat(s_statef, 12f);
                za.SetInt(s_statei, 12);
                za.SetTrigger(RuneOfIsazPlugin.RaiseHandAnim.Value);
                _armRaised = true;
                _armAt = Time.time;
                // Clears the cached pose so KeepArm finds the layer and state started by this new
                // trigger.
                _poseLayer = -1; _poseHash = 0; _poseAnim = null;
            }
            catch (Exception e)
            {
                RuneOfIsazPlugin.Log.LogWarning("Isaz: podniesienie ręki pominięte: " + e.Message);
            }
        }

        /// <summary>
        /// Undoes RaiseArm: aborts the attack animation and sets both state parameters back to 1.
        /// </summary>
        private void LowerArm()
        {
            if (!_armRaised) return;
            // The flag is cleared before touching the animator, so a failure below cannot leave it
            // stuck true.
            _armRaised = false;
            _poseLayer = -1; _poseHash = 0; _poseAnim = null;
            try
            {
                var p = Player.m_localPlayer;
                var za = p != null ? p.GetZAnim() : null;
                if (za == null) return;
                za.SetTrigger("attack_abort");
                za.SetFloat(s_statef, 1f);
                za.SetInt(s_statei, 1);
            }
            catch (Exception e) { MagiaRuniczna.MagiaLog.Site("RuneCaster.LowerArm#1", e); }
        }

        /// <summary>
        /// Freezes the raised-arm pose while a hold lasts. It waits 0.12 s after raising, then
        /// finds the attack-tagged state on the main animator. On later frames it rewinds that
        /// state whenever it passes 58% of its length.
        /// </summary>
        private void KeepArm(Player p)
        {
            if (!_armRaised || p == null) return;
            if (Time.time - _armAt < 0.12f) return;
            if (_poseAnim == null)
            {
                try
                {
                    // Picks the child Animator with the most layers as the one whose states are
                    // pinned.
                    var anims = p.GetComponentsInChildren<Animator>();
                    for (int i = 0; i < anims.Length; i++)
                    {
                        if (anims[i] == null) continue;
                        if (_poseAnim == null || anims[i].layerCount > _poseAnim.layerCount)
                            _poseAnim = anims[i];
                    }
                }
                catch (Exception e) { MagiaRuniczna.MagiaLog.Site("RuneCaster.KeepArm#1", e); }
            }
            var a = _poseAnim;
            if (a == null) return;
            try
            {
                // The first pass only finds the highest-numbered layer in an attack-tagged state
                // and then returns. Pinning starts on the next frame. If no layer is tagged yet,
                // the search repeats next frame.
                if (_poseLayer < 0)
                {
                    for (int i = a.layerCount - 1; i >= 0; i--)
                    {
                        var cur = a.GetCurrentAnimatorStateInfo(i);
                        if (cur.IsTag("attack")) { _poseLayer = i; _poseHash = cur.fullPathHash; break; }
                    }
                    return;
                }
                var s = a.GetCurrentAnimatorStateInfo(_poseLayer);
                // If the animator has moved to another state, pinning stops rather than forcing
                // the old clip back.
                if (s.fullPathHash != _poseHash) return;
                if (s.normalizedTime < 0.58f) return;
                // For example, a clip at normalized time 0.7 jumps back to 0.58, so the pose holds
                // still while the button stays down.
                a.Play(_poseHash, _poseLayer, 0.58f);
            }
            catch (Exception e) { MagiaRuniczna.MagiaLog.Site("RuneCaster.KeepArm#2", e); }
        }

        /// <summary>
        /// Ends a hold normally: the UI cancel or cast ending plays only if a hold was active, then
        /// all hold state is reset. Used for block, release, unequip, lost input and book cancels.
        /// </summary>
        private void StopChannel(bool cancelled)
        {
            LowerArm();
            _beam.Stop();
            if (_holding)
            {
                if (cancelled) _ui.Cancel();
                else _ui.Cast();
            }
            _holding = false;
            _concentrated = false;
            IsChanneling = false;
            _holdTime = 0f;
            _marker.Hide();
        }

        /// <summary>
        /// Same reset as StopChannel, but it hides the UI at once with no ending animation and
        /// whether or not a hold was active. Used when there is no world or network, and after an
        /// error in Update.
        /// </summary>
        private void StopImmediate()
        {
            LowerArm();
            _beam.Stop();
            _holding = false;
            _concentrated = false;
            IsChanneling = false;
            _holdTime = 0f;
            _ui.HideImmediate();
            _marker.Hide();
        }

        private void UpdateChargeHum()
        {
            // Target volume. For example, at a sound volume of 1, a concentrated beam on metal
            // wants 0.72 × 1.4 = 1.008, while a plain beam hitting nothing wants 0.72 × 0.75 =
            // 0.54.
            float want = _holding ? 0.72f * RuneSounds.Volume : 0f;
            if (_holding)
            {
                if (_beam.HittingMetal) want *= _concentrated ? 1.4f : 1.2f;
                else if (_beam.HittingTerrain) want *= _concentrated ? 1.15f : 1f;
                else want *= _concentrated ? 0.9f : 0.75f;
            }
            if (_hum == null)
            {
                // The source is created lazily, only once some volume is wanted and a scene
                // exists. Until then, nothing is allocated.
                if (want <= 0f || ZNetScene.instance == null) return;
                _hum = RuneSounds.CreateSource(gameObject, false, 1f, 10f);
                _hum.clip = RuneSounds.Get(RuneSounds.Kind.ChargeLoop);
                _hum.loop = true;
                _hum.volume = 0f;
            }
            // The MoveTowards step is deltaTime / rate, so volume can change by 1 / rate per
            // second: 5 per second while holding and about 8.3 while fading out.
            float rate = _holding ? 0.2f : 0.12f;
            _hum.volume = Mathf.MoveTowards(_hum.volume, want, Time.deltaTime / rate);
            _hum.pitch = _concentrated ? 1.45f : _beam.HittingMetal ? 1.2f : _beam.HittingTerrain ? 1.05f : 0.98f;
            // Playback stops only after the volume has faded below 0.0005, so a release fades out
            // instead of cutting off.
            if (_hum.volume > 0.0005f)
            {
                if (!_hum.isPlaying && _hum.clip != null) _hum.Play();
            }
            else if (_hum.isPlaying) _hum.Stop();
        }

        private void Update()
        {
            bool hasWorld = Player.m_localPlayer != null;
            // Runs only on the frame a local player first appears, so detection happens once per
            // world load rather than every frame.
            if (hasWorld && !_hadWorld)
            {
                try { IsazTerrain.Detect("po wczytaniu świata"); }
                catch (Exception e) { MagiaRuniczna.MagiaLog.Site("RuneOfIsaz.RuneCaster.Detect", e); }
            }
            _hadWorld = hasWorld;
            // Tick runs first, so the hum, UI, marker and upkeep all read this frame's hold and
            // beam state.
            try
            {
                Tick();
                UpdateChargeHum();
                _ui.Tick();
                _marker.Tick();
                MagiaRuniczna.MagiaCircleUpkeep.TickIsaz(_beam.Active && IsChanneling);
            }
            catch (Exception e)
            {
                // An error drops the channel at once, so a broken frame cannot leave the beam or
                // arm running. The stop itself is guarded so it cannot rethrow.
                try { StopImmediate(); }
                catch (Exception stopEx) { MagiaRuniczna.MagiaLog.Site("RuneOfIsaz.RuneCaster.Update#stop", stopEx); }
                // Logged once under a fixed key, so an error that repeats every frame does not
                // flood the log.
                MagiaRuniczna.MagiaLog.Once(RuneOfIsazPlugin.Log, "isaz.caster.update",
                    "Błąd w obsłudze runy Isaz: " + e, BepInEx.Logging.LogLevel.Error);
            }
        }

        private void OnDestroy()
        {
            try { _beam.Dispose(); }
            catch (Exception e) { MagiaRuniczna.MagiaLog.Site("RuneCaster.OnDestroy#1", e); }
        }

        /// <summary>
        /// One frame of beam channelling. It works out level stats, applies concentration, charges
        /// energy, then ticks the beam. It also syncs peers, places the marker and fills the radial
        /// UI text.
        /// </summary>
        private void TickChannel(Player p, ItemDrop.ItemData rune)
        {
            int level = RuneOfIsazPlugin.ClampLevel(rune.m_quality);
            _level = level;
            float dt = Time.deltaTime;
            _holdTime += dt;
            IsChanneling = true;

            // The sound plays only on the frame concentration begins, not on every frame it is
            // held.
            bool hold = ConcentrateHeld();
            if (hold && !_concentrated)
            {
                _concentrated = true;
                try { RuneSounds.PlayAt(RuneSounds.Kind.Cast, p.GetCenterPoint(), 0.85f, 24f, 1.2f); }
                catch (Exception e) { MagiaRuniczna.MagiaLog.Site("RuneOfIsaz/RuneCaster.TickChannel#1", e); }
            }
            else if (!hold && _concentrated) _concentrated = false;

            float range = RuneOfIsazPlugin.RangeFor(level);
            float dmg = RuneOfIsazPlugin.DamagePerSecFor(level);
            float eitr = RuneOfIsazPlugin.EitrPerSecFor(level);
            float width = RuneOfIsazPlugin.BeamWidthNow(level);
            _width = width;
            // Concentration caps the width at the configured value and multiplies damage and eitr
            // by at least 1. Without it, the wider beam pays an extra width-based eitr rate
            // instead.
            if (_concentrated)
            {
                width = Mathf.Min(width, RuneOfIsazPlugin.ConcentrateWidth.Value);
                dmg *= Mathf.Max(1f, RuneOfIsazPlugin.ConcentrateDamageMul.Value);
                eitr *= Mathf.Max(1f, RuneOfIsazPlugin.ConcentrateEitrMul.Value);
            }
            else
                eitr += RuneOfIsazPlugin.BeamExtraEitrPerSec(width);

            // For example, 10 eitr per second at 60 fps (dt about 0.0167) costs about 0.167 this
            // frame.
            float cost = eitr * dt;
            bool streamOn = MagiaEnergy.SatStreamIsazOn;
            float flowCost = streamOn ? MagiaEnergy.SatStreamCost(cost) : 0f;
            string emptyMsg = streamOn ? "Za mało wolnego przepływu" : "Brak eitru";
            // Frames whose cost is 0.0001 or less skip both the energy check and the payment.
            if (cost > 0.0001f)
            {
                float harshCost = cost;
                try
                {
                    // A positive rate scales the cost used only for the energy check. A zero rate,
                    // or a failed call, leaves the raw cost.
                    float rate = Mathf.Max(0f, MagiaEnergy.Rate());
                    if (rate > 0f) harshCost = cost * rate;
                }
                catch (Exception e) { MagiaRuniczna.MagiaLog.Site("RuneOfIsaz/RuneCaster.TickChannel#2", e); }
                // Stream mode fails when the grant falls short of 99.9% of the request. Otherwise
                // the player needs at least half the rate-scaled cost; for example, cost 0.2 with
                // rate 1.5 needs 0.15 available.
                bool eitrOut = streamOn
                    ? MagiaEnergy.FlowGrant("strumien:Isaz", flowCost) < flowCost * 0.999f
                    : !MagiaEnergy.HaveRaw(p, harshCost * 0.5f);
                // Running dry stops the beam and lowers the arm but keeps _holding true. The beam
                // therefore resumes by itself once energy returns while the button stays down.
                if (eitrOut)
                {
                    LowerArm();
                    _beam.Stop();
                    if (RuneOfIsazPlugin.ShowChargeBar.Value)
                        _ui.SetChannel(_beam.HittingMetal ? 1f : 0.35f, RadialChargeUI.ChannelMode.NoEitr,
                            string.Format("Isaz  ·  {0:0.#} m  ·  {1}", _width, emptyMsg),
                            _concentrated ? "Koncentracja (E) — " + emptyMsg : emptyMsg);
                    Msg(emptyMsg, true);
                    return;
                }
                // The payment uses the unscaled cost. Stream mode has already paid through
                // FlowGrant, so it pays nothing here and records no eitr.
                if (!streamOn) MagiaEnergy.Pay(p, cost, EnergyUse.Channel);
                if (!streamOn) MagiaRuniczna.MagiaRuneStats.AddEitr(MagiaRuniczna.MagiaRuneId.Isaz, cost);
            }

            RaiseArm(p);
            KeepArm(p);
            _beam.Tick(p, level, width, range, dmg, _concentrated, dt);

            // Beam state goes to peers at most every 0.12 s, not every frame.
            if (Time.time >= _nextPeerSend)
            {
                _nextPeerSend = Time.time + 0.12f;
                IsazPeerView.SendBeam(p, _beam.EndPoint, width, _concentrated);
            }

            // Ledger: wydajnosc wiazki metalu (tylko doslownie metal, nie grunt)
            if (_beam.HittingMetal && _beam.LastAppliedDamage > 0f)
                MagiaRuniczna.MagiaRuneStats.AddSpec(MagiaRuniczna.MagiaRuneId.Isaz,
                    _beam.LastAppliedDamage * Mathf.Max(1, _beam.LastDamageHits));

            // Marker order: on metal it sits at the terrain entry point when the beam passes
            // through ground, otherwise at the endpoint. Next comes concentrated terrain digging,
            // sized to the dig radius, then a plain endpoint marker. It is hidden when markers are
            // turned off.
            if (RuneOfIsazPlugin.ShowAimMarker.Value && _beam.HittingMetal)
                _marker.Show(_beam.ThroughTerrain ? _beam.TerrainEntry : _beam.EndPoint,
                    Vector3.up, width * 0.5f, true, _beam.LastHitDist);
            else if (RuneOfIsazPlugin.ShowAimMarker.Value && _concentrated && _beam.HittingTerrain)
                _marker.Show(_beam.EndPoint, Vector3.up,
                    TerrainDig.RadiusNow(level), true, _beam.LastHitDist);
            else if (RuneOfIsazPlugin.ShowAimMarker.Value)
                _marker.Show(_beam.EndPoint, Vector3.up, width * 0.5f, false, _beam.LastHitDist);
            else _marker.Hide();

            if (RuneOfIsazPlugin.ShowChargeBar.Value)
            {
                // A full ring while something is hit or concentration is on, otherwise a low 0.28
                // fill to show searching.
                float q = (_beam.HittingMetal || _beam.HittingTerrain || _concentrated) ? 1f : 0.28f;
                string costS = streamOn
                    ? string.Format("{0:0.###} Y/s", MagiaEnergy.SatStreamCost(eitr))
                    : string.Format("{0:0.#} eitru na sekundę", eitr);
                string name = (_concentrated ? "Isaz ★ E" : "Isaz")
                              + string.Format("  ·  {0:0.#} m  ·  {1}  ·  {2:0.#} obrażeń na sekundę", width, costS, dmg);
                string status;
                if (_beam.HittingMetal)
                {
                    status = (_beam.LastTargetName ?? "złoże")
                             + (_beam.ThroughTerrain ? string.Format("  ·  ⛏ pod ziemią {0:0.#} m", _beam.ThroughDepth) : "")
                             + (_concentrated ? "  ·  ★ koncentracja (E)" : "  ·  [E] koncentracja ×2")
                             + (_beam.LastDamageHits > 0 ? string.Format("  ·  trafienia ×{0}", _beam.LastDamageHits) : "  ·  kruszenie…")
                             + (string.IsNullOrEmpty(_beam.LastError) ? "" : "  ·  błąd: " + _beam.LastError);
                }
                else if (_beam.HittingTerrain)
                    status = _concentrated
                        ? (_beam.LastDidDig ? "Kopanie gruntu…" : "Koncentracja: kopię grunt…")
                          + string.Format("  ·  ∅{0:0.##} m  ·  kółko rozszerza  ·  ★ E", TerrainDig.RadiusNow(level))
                        : "[E] Koncentracja: kop grunt" + string.Format("  ·  ∅{0:0.##} m", TerrainDig.RadiusNow(level));
                else
                    status = _concentrated
                        ? string.Format("Koncentracja (E) — szukam metalu do {0:0.#} m pod gruntem", RuneOfIsazPlugin.PenetrationDepthFor(level))
                        : "Brak złoża w celowniku — wyceluj · [E] koncentracja ×2 + kop grunt / przebicie";
                var mode = (_beam.HittingMetal || _beam.HittingTerrain) ? RadialChargeUI.ChannelMode.Flowing : RadialChargeUI.ChannelMode.Searching;
                _ui.SetChannel(q, mode, name, status);
            }
        }

        /// <summary>
        /// Base input check. Tick adds place mode, death and the radial menu on top of it.
        /// </summary>
        private static bool PlayerTakesInput(Player p) => MagiaRuniczna.MagiaCasterKit.TakesInput(p);

        private void Msg(string text, bool throttle = false)
        {
            // Throttled messages within 0.75 s of the last shown one are dropped. Unthrottled ones
            // always show and also restart the window.
            if (throttle && Time.time - _lastMsgTime < 0.75f) return;
            _lastMsgTime = Time.time;
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, text);
        }

        internal static ItemDrop.ItemData GetEquippedRune(Player p) => MagiaRuniczna.MagiaCasterKit.Equipped(p, RuneOfIsazPlugin.IsRune);

        internal static bool IsRuneEquipped(Player p) => GetEquippedRune(p) != null;

        /// <summary>
        /// Per-frame input and state machine. It handles cancels, unequip, lost input, scroll
        /// routing and the idle list, then either continues an active hold or starts one on a fresh
        /// press.
        /// </summary>
        private void Tick()
        {
            if (Player.m_localPlayer == null) return;
            // A change of the book gate epoch counts as a cancel of any active hold, even if
            // attack is still held.
            if (_bookCancelEpoch != MagiaRuniczna.MagiaBookCastGate.Epoch)
            {
                _bookCancelEpoch = MagiaRuniczna.MagiaBookCastGate.Epoch;
                try { if (_holding) StopChannel(true); }
                catch (Exception e) { MagiaRuniczna.MagiaLog.Site("RuneOfIsaz/RuneCaster.Tick#1", e); }
            }
            Player player = Player.m_localPlayer;
            // Without a network instance everything is torn down, including the list, and the
            // press edge is cleared.
            if (player == null || ZNet.instance == null)
            {
                StopImmediate(); _list.HideImmediate(); _prevHeld = false; return;
            }
            bool takesInput = PlayerTakesInput(player) && !player.InPlaceMode() && !player.IsDead() && !Hud.InRadial();
            var rune = GetEquippedRune(player);
            // Unequipping releases the scroll latch, ends any hold as a normal finish and clears
            // both edge flags.
            if (rune == null)
            { MagiaRuniczna.MagiaScrollLatch.Set("Isaz", false); _list.HideImmediate(); if (_holding) StopChannel(false); _prevHeld = false; _blockedUntilRelease = false; return; }

            float maxDur = rune.GetMaxDurability();
            // Durability is topped up to its maximum on every frame the rune is equipped.
            if (rune.m_durability < maxDur) rune.m_durability = maxDur;

            // When input is taken elsewhere, the hold ends normally and _blockedUntilRelease is
            // kept as is.
            if (!takesInput) { _list.HideImmediate(); if (_holding) StopChannel(false); _prevHeld = false; return; }

            var altKey = RuneOfIsazPlugin.AltKey.Value;
            bool attackHeld = ZInput.GetButton("Attack") || ZInput.GetButton("JoyAttack")
                              || (altKey != KeyCode.None && ZInput.GetKey(altKey));
            // True only on the first frame attack is held, so holding the button down through a
            // lockout never starts a hold by itself.
            bool attackDown = attackHeld && !_prevHeld;
            _prevHeld = attackHeld;
            bool blockDown = ZInput.GetButtonDown("Block") || ZInput.GetButtonDown("JoyBlock");
            // Letting go of attack lifts the block lockout, so the next press can start a new
            // hold.
            if (!attackHeld) _blockedUntilRelease = false;

            MagiaRuniczna.MagiaScrollLatch.Set("Isaz", true);
            int notch = WheelNotch();
            bool shiftDown = false;
            try { shiftDown = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift); }
            catch (Exception e) { MagiaRuniczna.MagiaLog.Site("RuneOfIsaz/RuneCaster.Tick#2", e); }
            // Scroll routing. Shapes other than index 0 resize with attack held or Shift down.
            // Index 0 with attack held resizes the dig radius when concentrating and the beam
            // width otherwise.
            bool reshapeNow = IsazShape.Index != 0 && (attackHeld || shiftDown);
            bool sizeBeam = IsazShape.Index == 0 && attackHeld && ConcentrateHeld();
            bool widthBeam = IsazShape.Index == 0 && attackHeld && !ConcentrateHeld();

            if (notch != 0 && reshapeNow)
            {
                int level = RuneOfIsazPlugin.ClampLevel(rune.m_quality);
                // WheelNotch returns -1 for scrolling up, so flipping the sign makes scrolling up
                // grow the size (delta +1).
                int delta = -notch;
                if (IsazShape.Nudge(delta, level))
                {
                    float shift = IsazShape.Current(level);
                    // The smoothing shape shows its thickened size, capped at 8 m, the same way
                    // ListExtra and TickShape compute it.
                    if (IsazShape.Index == 2) shift = Mathf.Min(shift * RuneOfIsazPlugin.SmoothThickFor(), 8f);
                    Msg("Kula " + shift.ToString("0.##") + " m", true);
                }
                else Msg(delta > 0 ? "To największa kula." : "To najmniejsza kula.", true);
            }
            else if (notch != 0 && sizeBeam)
            {
                int level = RuneOfIsazPlugin.ClampLevel(rune.m_quality);
                int delta = -notch;
                if (TerrainDig.NudgeRadius(delta, level))
                    Msg("Kopanie " + TerrainDig.RadiusNow(level).ToString("0.##") + " m", true);
                else Msg(delta > 0 ? "To najszersze kopanie." : "To najwęższe kopanie.", true);
            }
            else if (notch != 0 && widthBeam)
            {
                int level = RuneOfIsazPlugin.ClampLevel(rune.m_quality);
                int delta = -notch;
                if (RuneOfIsazPlugin.NudgeBeamWidth(delta, level))
                    Msg("Wiązka " + RuneOfIsazPlugin.BeamWidthNow(level).ToString("0.##") + " m", true);
                else Msg(delta > 0 ? "To najszersza wiązka." : "To najwęższa wiązka.", true);
            }
            else if (notch != 0 && !shiftDown && !attackHeld)
                IsazShape.Cycle(notch);

            // The shape list and idle shape preview show only while attack is not held.
            if (!attackHeld)
            {
                _list.Show(IsazShape.Index, ListExtra(rune));
                if (IsazShape.Index != 0) ShowShapeIdle(player, rune);
            }
            else _list.HideImmediate();

            // An active hold is checked before the press edge, so block and release take effect
            // first and return.
            if (_holding)
            {
                // Blocking cancels the hold and locks out new holds until attack is released.
                if (blockDown) { StopChannel(true); _blockedUntilRelease = true; Msg("Wiązka przerwana"); return; }
                if (!attackHeld) { StopChannel(false); return; }
                if (IsazShape.Index != 0) TickShape(player, rune);
                else TickChannel(player, rune);
                return;
            }
            // A new hold needs a fresh press and no block lockout. Its first tick runs in this
            // same frame.
            if (attackDown && !_blockedUntilRelease)
            {
                _holding = true;
                MagiaRuniczna.MagiaRuneStats.AddCast(MagiaRuniczna.MagiaRuneId.Isaz);
                IsChanneling = true;
                _level = RuneOfIsazPlugin.ClampLevel(rune.m_quality);
                _holdTime = 0f;
                _concentrated = false;
                // Starts from the default width until the first TickChannel sets the real width
                // for the level.
                _width = RuneOfIsazPlugin.DefaultWidthFor();
                _beam.ResetChannelStats();
                RaiseArm(player);
                if (RuneOfIsazPlugin.ShowChargeBar.Value) _ui.BeginChannel();
                try { RuneSounds.PlayAt(RuneSounds.Kind.Cast, player.GetCenterPoint(), 0.7f, 22f, 1.05f); }
                catch (Exception e) { MagiaRuniczna.MagiaLog.Site("RuneOfIsaz/RuneCaster.Tick#4", e); }
                if (IsazShape.Index != 0) TickShape(player, rune);
                else TickChannel(player, rune);
            }
        }

        /// <summary>
        /// True only for the local player while channelling with the rune equipped and the
        /// concentrate input held.
        /// </summary>
        internal static bool WouldConsumeUse(Player p)
        {
            if (p == null || p != Player.m_localPlayer) return false;
            if (!IsChanneling || !IsRuneEquipped(p)) return false;
            return ConcentrateHeld();
        }

        /// <summary>
        /// Whether the concentrate input is held. It yields to the game's own Use when the hovered
        /// object calls for it.
        /// </summary>
        private static bool ConcentrateHeld()
        {
            try
            {
                Player lp = Player.m_localPlayer;
                // If the player hovers an object whose Use takes priority, concentration reads as
                // not held, so the key keeps its normal action.
                if (lp != null && VanillaUseHasPriority(HoverObject(lp))) return false;
            }
            catch (Exception e) { MagiaRuniczna.MagiaLog.Site("RuneCaster.ConcentrateHeld#1", e); }
            KeyCode key = RuneOfIsazPlugin.ConcentrateKey.Value;
            if (key != KeyCode.None && ZInput.GetKey(key)) return true;
            // The player's ordinary Use key: E by default, and whatever the player
            // rebound it to (gamepad button included).
            if (key == KeyCode.E || key == KeyCode.None)
            {
                // With the key left at E or unset, the Use buttons and the raw E key also count,
                // so a rebound Use or a gamepad button still works.
                try { if (ZInput.GetButton("Use") || ZInput.GetButton("JoyUse")) return true; }
                catch (Exception e) { MagiaRuniczna.MagiaLog.Site("RuneCaster.ConcentrateHeld#2", e); }
                try { if (Input.GetKey(KeyCode.E)) return true; }
                catch (Exception e) { MagiaRuniczna.MagiaLog.Site("RuneCaster.ConcentrateHeld#3", e); }
            }
            return false;
        }

        /// <summary>
        /// Returns true only for a hovered object with an Interactable in its parents that matches
        /// none of the listed pickup, resource, plant or character types. For those types,
        /// concentration keeps the key.
        /// </summary>
        private static bool VanillaUseHasPriority(GameObject hover)
        {
            if (hover == null) return false;
            try
            {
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
            catch (Exception e) { MagiaRuniczna.MagiaLog.Site("RuneCaster.L98", e); return false; }
        }

        /// <summary>
        /// Reads the player's private hover field through a field reference, created on first use
        /// and cached statically. Any failure yields null, which does not block concentration.
        /// </summary>
        private static GameObject HoverObject(Player p)
        {
            try
            {
                if (s_hovering == null)
                    s_hovering = AccessTools.FieldRefAccess<Player, GameObject>("m_hovering");
                return s_hovering(p);
            }
            catch (Exception e) { MagiaRuniczna.MagiaLog.Site("RuneCaster.L109", e); return null; }
        }

        /// <summary>
        /// Turns the scroll wheel into a single step of -1, 0 or +1. It returns 0 when the book
        /// takes the wheel or no scroll is read this frame.
        /// </summary>
        private int WheelNotch()
        {
            bool stealWheel = false;
            try { stealWheel = MagiaBookExtras.ShouldStealWheel(); }
            catch (Exception e) { MagiaRuniczna.MagiaLog.Site("RuneCaster.WheelNotch#1", e); }
            float s = 0f;
            try { if (!stealWheel) s = Input.mouseScrollDelta.y; }
            catch (Exception e) { MagiaRuniczna.MagiaLog.Site("RuneCaster.WheelNotch#2", e); }
            // A delta under 0.01 counts as no scroll and re-arms the wheel for the next notch.
            if (Mathf.Abs(s) < 0.01f) { _wheelReady = true; return 0; }
            if (!_wheelReady) return 0;
            _wheelReady = false;
            // After a notch, further scroll is ignored until the delta drops back near zero.
            return s > 0f ? -1 : 1;
        }

        /// <summary>
        /// Size text for the shape list. For example, with smoothing, a size of 3 m and a thickness
        /// factor of 1.5 shows 4.5 m, while 6 m would be capped at 8 m.
        /// </summary>
        private string ListExtra(ItemDrop.ItemData rune)
        {
            if (IsazShape.Index == 0) return "";
            float d = IsazShape.Current(RuneOfIsazPlugin.ClampLevel(rune.m_quality));
            if (IsazShape.Index == 2) d = Mathf.Min(d * RuneOfIsazPlugin.SmoothThickFor(), 8f);
            string simple = IsazShape.Simple ? "  <color=#888888>tryb prosty (bez Voxheim)</color>" : "";
            return "  <color=#B8FF7A>" + d.ToString("0.##") + " m</color>" + simple;
        }

        /// <summary>
        /// Shows the aim preview at the shape's size while not holding, with nothing spent and no
        /// terrain changed.
        /// </summary>
        private void ShowShapeIdle(Player p, ItemDrop.ItemData rune)
        {
            int level = RuneOfIsazPlugin.ClampLevel(rune.m_quality);
            float distance = IsazShape.Current(level);
            if (IsazShape.Index == 2) distance = Mathf.Min(distance * RuneOfIsazPlugin.SmoothThickFor(), 8f);
            if (IsazShape.Aim(p, level, out Vector3 point, out Vector3 normal))
            {
                if (RuneOfIsazPlugin.ShowAimMarker.Value)
                    _marker.Show(point, normal, distance, IsazShape.Index == 1 || IsazShape.Index == 2, Vector3.Distance(point, p.transform.position));
            }
        }

        /// <summary>
        /// One frame of terrain shaping. Every frame it aims, places the marker and gathers flow.
        /// On the tick schedule it checks ward access, then applies the change and pays. Carving
        /// also smooths the edge afterwards.
        /// </summary>
        private void TickShape(Player p, ItemDrop.ItemData rune)
        {
            int level = RuneOfIsazPlugin.ClampLevel(rune.m_quality);
            _level = level;
            float d = IsazShape.Current(level);
            bool carve = IsazShape.Index == 1;
            bool smooth = IsazShape.Index == 2;
            if (smooth) d = Mathf.Min(d * RuneOfIsazPlugin.SmoothThickFor(), 8f);

            // Cost grows with size: for example, 2 per metre at 3 m costs 6 per shaping tick.
            float cost = RuneOfIsazPlugin.ShapeEitrFor(level) * d;
            RaiseArm(p);
            KeepArm(p);
            bool hit = IsazShape.Aim(p, level, out Vector3 point, out Vector3 normal);
            if (hit && RuneOfIsazPlugin.ShowAimMarker.Value)
                _marker.Show(point, normal, d, carve || smooth, Vector3.Distance(point, p.transform.position));
            else _marker.Hide();
            // Flow is gathered on every frame the aim hits, while terrain changes only happen on
            // the tick schedule below.
            if (hit && MagiaCastFlow.IsazShapeOn)
                AdvanceShapeFlow(cost);

            if (hit && Time.time >= _shapeNext)
            {
                // The next tick is scheduled before any check, so a refused or unaffordable
                // attempt also waits a full interval.
                _shapeNext = Time.time + (smooth ? RuneOfIsazPlugin.SmoothTickFor() : RuneOfIsazPlugin.ShapeTickFor());
                bool allowed = true;
                // An error in the access check counts as a denial.
                try { allowed = PrivateArea.CheckAccess(point, d, true, false); }
                catch (Exception e) { MagiaRuniczna.MagiaLog.Site("RuneCaster.L512", e); allowed = false; }
                if (!allowed)
                    Msg("Tu nie wolno zmieniać terenu.", true);
                else if (MagiaCastFlow.IsazShapeOn)
                {
                    // In flow mode, the change waits until enough flow has built up. When it is
                    // not ready, this tick passes with no effect.
                    if (ShapeFlowReady(cost))
                    {
                        if (TouchTerrain(point, normal, d, carve, smooth))
                            ShapeFlowDone(cost, point, normal, d, carve);
                        else if (Time.time >= _shapeWarn)
                        { _shapeWarn = Time.time + 1.6f; Msg(smooth ? "Nie udało się wygładzić terenu." : "Nie udało się zmienić terenu.", true); }
                    }
                }
                else if (MagiaEnergy.Peek(p) < cost) Msg("Za mało eitru.", true);
                else if (TouchTerrain(point, normal, d, carve, smooth))
                {
                    // Direct mode pays from the station pool only after the terrain change has
                    // succeeded.
                    if (cost > 0f) { MagiaEnergy.Pay(p, cost, EnergyUse.Station);
                        MagiaRuniczna.MagiaRuneStats.AddEitr(MagiaRuniczna.MagiaRuneId.Isaz, cost); }
                    // Carving is followed by a wider smoothing pass, at the radius times the
                    // thickness factor, to soften the cut's edge.
                    if (carve)
                    {
                        float hw = d * RuneOfIsazPlugin.SmoothThickFor();
                        IsazShape.Smooth(point, normal, hw, RuneOfIsazPlugin.SmoothStrengthFor(), out _);
                        MagiaRuniczna.MagiaGameFx.Once("isaz-lód", 0.45f, new[] { "fx_iceshard_hit", "vfx_dragon_ice_hit", "fx_DvergerMage_Ice_hit" },
                            point + Vector3.up * 0.15f, 1.2f, 0.42f);
                    }
                }
                else if (Time.time >= _shapeWarn)
                { _shapeWarn = Time.time + 1.6f; Msg(smooth ? "Nie udało się wygładzić terenu." : "Nie udało się zmienić terenu.", true); }
            }

            if (RuneOfIsazPlugin.ShowChargeBar.Value)
            {
                string status = smooth
                    ? "Wygładzanie zmiękcza dziury. Grubszy promień łapie więcej."
                    : carve
                        ? (IsazShape.Simple ? "Bez Voxheim: dół zamiast kuli. Brzeg zmiękcza grubszy promień." : "Rzeźbienie wycina wolniej. Brzeg zmiękcza grubszy promień.")
                        : (IsazShape.Simple ? "Bez Voxheim: kopiec zamiast kuli. Kółko zmienia wielkość." : "Dokładanie stawia kulę terenu. Kółko zmienia wielkość.");
                if (IsazShape.Simple)
                    status += "  Tryb prosty (bez Voxheim).";
                _ui.SetChannel(hit ? 1f : 0.28f, hit ? RadialChargeUI.ChannelMode.Flowing : RadialChargeUI.ChannelMode.Searching,
                    "Isaz  ·  " + IsazShape.Label() + "  ·  " + d.ToString("0.#") + " m  ·  " + cost.ToString("0.#") + " " + MagiaRuniczna.RuneCircleCore.PoolUnit, status);
            }
        }

        /// <summary>
        /// Applies smoothing or the add/carve change. A refusal reason is logged once, under a
        /// fixed key, for the first refusal only.
        /// </summary>
        private bool TouchTerrain(Vector3 point, Vector3 normal, float radius, bool carve, bool smooth)
        {
            bool ok = smooth
                ? IsazShape.Smooth(point, normal, radius, RuneOfIsazPlugin.SmoothStrengthFor(), out string why)
                : IsazShape.Apply(point, normal, radius, carve, out why);
            if (!ok && !string.IsNullOrEmpty(why))
                MagiaRuniczna.MagiaLog.Once(RuneOfIsazPlugin.Log, "isaz.vox.odmowa", why, BepInEx.Logging.LogLevel.Info);
            return ok;
        }

        /// <summary>
        /// Adds granted flow toward the cost of the next shaping tick. It does nothing unless flow
        /// mode is on.
        /// </summary>
        private void AdvanceShapeFlow(float cost)
        {
            if (!MagiaCastFlow.IsazShapeOn) return;
            // A gap of more than two frames since the last call drops the stored flow, so looking
            // away resets progress.
            if (Time.frameCount - _shpFrame > 2) _shpE = 0f;
            _shpFrame = Time.frameCount;
            if (cost <= 0.0001f) return;
            float got = MagiaCastFlow.Grant("IsazRzezba", _shpE, cost);
            // Only a positive grant is added, through the shared add rule.
            if (got > 0f) _shpE = CastFlowRules.Add(_shpE, got);
        }

        /// <summary>
        /// A near-zero cost is always ready. Otherwise readiness is decided by the shared
        /// completion rule on the gathered flow.
        /// </summary>
        private bool ShapeFlowReady(float cost) => cost <= 0.0001f || CastFlowRules.Complete(_shpE, cost);
        /// <summary>
        /// Subtracts the spent cost, never going below zero.
        /// </summary>
        private void SpendShapeFlow(float cost) => _shpE = Mathf.Max(0f, _shpE - cost);

        /// <summary>
        /// Finishes a flow-mode shaping tick: it spends and records the cost, and after carving it
        /// smooths the edge like the direct path does.
        /// </summary>
        private void ShapeFlowDone(float cost, Vector3 point, Vector3 normal, float radius, bool carve)
        {
            if (cost > 0f) { SpendShapeFlow(cost); MagiaRuniczna.MagiaRuneStats.AddEitr(MagiaRuniczna.MagiaRuneId.Isaz, cost); }
            if (carve)
            {
                float hw = radius * RuneOfIsazPlugin.SmoothThickFor();
                IsazShape.Smooth(point, normal, hw, RuneOfIsazPlugin.SmoothStrengthFor(), out _);
                MagiaRuniczna.MagiaGameFx.Once("isaz-lód", 0.45f, new[] { "fx_iceshard_hit", "vfx_dragon_ice_hit", "fx_DvergerMage_Ice_hit" },
                    point + Vector3.up * 0.15f, 1.2f, 0.42f);
            }
        }
    }
}
