using System;
using MagiaRuniczna;
using UnityEngine;

namespace RuneOfCalming
{
    /// <summary>
    /// Casts this rune's spell while it is equipped. Holding Attack charges a calming howl around the player, and
    /// the switch gesture turns the hold into an aimed circle that is placed on release. Without enough Eitr the
    /// cast is refused.
    /// </summary>
    public class RuneCaster : MonoBehaviour
    {
        readonly RadialChargeUI _ui = new RadialChargeUI();
        readonly AimMarker _marker = new AimMarker();
        readonly MagiaRuniczna.DispelHintUI _hint = new MagiaRuniczna.DispelHintUI("RuneOfCalming");
        readonly SurfaceRing _hoverRing = new SurfaceRing("HoverBoundary");
        readonly MagiaRuniczna.MagiaFlowCharge _flowHowl = new MagiaRuniczna.MagiaFlowCharge("Wycie Wunjo");

        /// <summary>
        /// Starting far in the past makes CooldownRemaining come out as zero on the first press,
        /// with no special case.
        /// </summary>
        float _lastCastTime = -9999f;
        float _lastMsgTime = -9999f;
        int _bookCancelEpoch;

        // Eitr gathered through the cast flow for the circle being placed
        float _castE;

        float _lastCooldown; // cooldown of the last cast

        #region Activation (charge + cast)

        bool CheckCanCast(Player p, int level)
        {
            // stone cooldown, unaffected by the iron gate
            float left = CooldownRemaining();
            if (left > 0f)
            {
                Msg($"Runa Oswajania odnawia się: {left:0.0} s", throttle: true);
                return false;
            }

            // iron gate: without enough Eitr neither the charge nor the pulse is allowed, but nothing else is touched
            float realCost = RealCost(level, 0f); // gates on the real base cost at any quality, even a 1* weak rune
            if (MagiaCastFlow.CalmingOn)
            {
                realCost = 0f; // with the cast flow on there is no Eitr gate, see TryCast
            }
            else if (realCost > 0f && !MagiaEnergy.Have(p, realCost))
            {
                if (MagiaEnergy.Cap(p) < realCost)
                {
                    Msg($"Za mało Eitru – potrzeba {realCost:0} (najwyżej {MagiaEnergy.Cap(p):0}). Zjedz potrawę dającą Eitr.", throttle: true);
                }
                else
                {
                    Msg($"Za mało Eitru – potrzeba {realCost:0} (masz {MagiaEnergy.Peek(p):0}).", throttle: true);
                }
                return false;
            }
            return true;
        }

        bool TryCast(Player p, float charge)
        {
            ItemDrop.ItemData gem = GetEquippedRune(p);
            if (gem == null)
                return false;
            int level = RuneOfCalmingPlugin.ClampLevel(gem.m_quality);

            if (!CheckCanCast(p, level)) // stone cooldown or a short of Eitr, nothing at all should be spent
                return false;

            float affordable = AffordableCharge(p, level);
            if (MagiaCastFlow.CalmingOn)
            {
                affordable = 1f; // the cast flow is exempt from the iron gate
            }
            if (affordable < 0f)
                return false;
            // The charge can never go past the gate's cap; when the cast flow is on, the cap was
            // raised to 1 above, so only the clamp to 0..1 applies.
            charge = Mathf.Min(Mathf.Clamp01(charge), affordable);

            if (MagiaCastFlow.CalmingOn)
            {
                // the charge shrinks to what the gathered flow pays for
                charge = CastFlowRules.PartialCharge(_castE, charge, cc => RuneOfCalmingPlugin.EitrCostFor(level, cc), 1f);
                if (charge < 0f)
                {
                    Msg("Za mało przepływu na krąg", throttle: true);
                    return false;
                }
            }
            float eitr = RuneOfCalmingPlugin.EitrCostFor(level, charge);
            // The cost is worked out again from the charge after shrinking, so this check holds
            // only when the flow covers the charge actually cast.
            if (MagiaCastFlow.CalmingOn && !CastFlowRules.Enough(_castE, eitr))
            {
                // not enough was gathered, the circle is not cast
                MagiaDiag.Info("rzut.Calming", "Calming: krąg nie powstał, zebrano " + _castE.ToString("0.##") + " z " + eitr.ToString("0.##") + " Y");
                return false;
            }
            float radius = RadiusFor(level, charge);
            // At least one second, so a duration of zero or below from the config still gives a
            // circle that lives.
            float duration = Mathf.Max(1f, RuneOfCalmingPlugin.DurationFor(level));
            if (MagiaCastFlow.CalmingOn)
            {
                // the gathered flow above the cost lengthens the circle's life
                duration += MagiaCastFlow.LifeExtra(_castE, eitr, duration, CircleLifetime.MaxLife);
            }
            Vector3 pos = GetCastPoint(p, level);

            // Eitr and the cooldown are only touched after this block succeeds, so a throwing
            // spawn costs nothing and leaves no cooldown.
            try
            {
                // a stable sigil can force this spell into an object, otherwise the classic circle appears
                if (!MagiaObjSpell.TryLay(MagiaRuneId.Wunjo))
                    CalmCircle.Spawn(pos, radius, duration, level);
            }
            catch (Exception e)
            {
                MagiaLog.Once(RuneOfCalmingPlugin.Log, "calming.caster", $"Błąd przy rzucaniu: {e}", BepInEx.Logging.LogLevel.Error);
                Msg("Runa Oswajania zawiodła (szczegóły w LogOutput.log).");
                return false;
            }

            // spend after a successful cast only, except with the cast flow on, where the flow paid for the circle
            if (eitr > 0f && !MagiaCastFlow.CalmingOn)
                MagiaEnergy.Pay(p, eitr, EnergyUse.Cast);
            _lastCastTime = Time.time;
            _lastCooldown = Mathf.Max(0f, RuneOfCalmingPlugin.CooldownFor(level));

            // one message from the final values
            Msg($"Runa Oswajania – krąg {radius:0.#} m, przyciąganie {RuneOfCalmingPlugin.AttractRangeFor(level):0} m, najwyżej {RuneOfCalmingPlugin.MaxAnimalsFor(level)}, {FormatDuration(duration)}, {eitr * EitrRate:0} Eitru");
            MagiaRuneStats.AddCast(MagiaRuneId.Wunjo);
            MagiaRuneStats.AddEitr(MagiaRuneId.Wunjo, eitr);
            return true;
        }

        internal static string FormatDuration(float seconds) => MagiaCasterKit.Duration(seconds);
        #endregion Activation (charge + cast)

        #region Placement aim

        static bool TryAim(Player p, int level, out RaycastHit hit, out bool inRange, out float camDist)
        {
            hit = default;
            inRange = false;
            camDist = 0f;

            // The mask is built lazily on the first aim and cached in a static, since zero means
            // it has not been built yet.
            if (s_rayMask == 0)
                s_rayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "vehicle");

            GameCamera cam = GameCamera.instance;
            // lay range, how far the spot may stand from the caster
            float rangeM = Mathf.Max(0f, RuneOfCalmingPlugin.RangeFor(level));
            if (cam == null || rangeM <= 0f)
                return false;

            Transform ct = cam.transform;
            Vector3 pivot = p.transform.position;
            // The ray reaches past the lay range so a spot just outside can still be hit and shown
            // as out of range; for example with the camera 4 m behind and a 10 m range it reaches
            // 4 + 15 + 2 = 21 m.
            float maxDist = Vector3.Distance(ct.position, pivot) + rangeM * 1.5f + 2f;
            if (!Physics.Raycast(ct.position, ct.forward, out hit, maxDist, s_rayMask, QueryTriggerInteraction.Ignore))
                return false;

            camDist = hit.distance;
            // Half a metre of slack, so a spot right at the edge of the range still counts as in
            // range.
            inRange = Vector3.Distance(hit.point, pivot) <= rangeM + 0.5f;
            return true;
        }

        void UpdateMarker(Player p, int level, float radius)
        {
            if (!RuneOfCalmingPlugin.ShowAimMarker.Value)
            {
                _marker.Hide();
                return;
            }
            if (TryAim(p, level, out RaycastHit hit, out bool inRange, out float camDist))
            {
                _marker.Show(hit.point, hit.normal, radius, inRange, camDist);
            }
            else
            {
                _marker.Hide();
            }
        }

        static Vector3 GetCastPoint(Player p, int level)
        {
            Vector3 pos = p.transform.position;
            // A spot that is missed or out of range falls back to the player's own feet, so a cast
            // is never refused just because of where the player aimed.
            if (TryAim(p, level, out RaycastHit hit, out bool inRange, out _) && inRange)
            {
                pos = hit.point; // the ground the player is aiming at
            }
            return pos;
        }
        #endregion Placement aim

        void AdvanceCastFlow(Player p)
        {
            if (!MagiaCastFlow.CalmingOn)
                return;
            // In place mode the flow is costed on _area, the wheel size, so resizing up raises
            // what must be gathered.
            float costY = RuneOfCalmingPlugin.EitrCostFor(_chargeLevel, _area);
            float dur = Mathf.Max(1f, RuneOfCalmingPlugin.DurationFor(_chargeLevel));
            float grant = MagiaCastFlow.GrantLife("Calming", _castE, costY, dur, CircleLifetime.MaxLife);
            if (grant > 0f)
                _castE = CastFlowRules.Add(_castE, grant);
            // While the flow is on, _charge shows gathered over cost and overwrites what
            // AdvanceCharge set earlier in the same frame.
            _charge = CastFlowRules.Progress(_castE, costY);
            _ui.PoolText = MagiaCastFlow.LifeText(_castE, costY, dur, CircleLifetime.MaxLife);
            _capped = false;
        }
        #region Charge + radius (iron gate)

        static float RealCost(int level, float charge) => RuneOfCalmingPlugin.EitrCostFor(level, charge) * EitrRate;

        /// <summary>Iron-gate cap on charge: -1 = below the base cost entirely, 0..1 = the furthest affordable step, 1 = unlimited</summary>
        static float AffordableCharge(Player p, int level)
        {
            if (EitrRate <= 0f)
                return 1f;
            return MagiaEnergy.Afford(p, RuneOfCalmingPlugin.EitrBaseFor(level), RuneOfCalmingPlugin.EitrChargeFor(level));
        }

        /// <summary>
        /// Raises the charge over time up to the charge time, capped by the iron gate, so the wheel never runs past what
        /// the charge is paid for
        /// </summary>
        void AdvanceCharge(Player p)
        {
            // At least 0.1 s, so a zero or negative charge time cannot divide by zero or fill in
            // an instant.
            float duration = Mathf.Max(0.1f, RuneOfCalmingPlugin.ChargeTime.Value);
            float target = Mathf.Min(1f, _charge + Time.deltaTime / duration);
            float afford = AffordableCharge(p, _chargeLevel);
            if (afford < 0f)
                afford = 0f; // below the base cost, the hand only stands until the gate closes and nothing is spent
            // The small epsilon stops float noise at a full cap from flagging the bar as capped.
            _capped = target > afford + 0.0001f; // the clamp, not the button, is what stops the climb
            _charge = Mathf.Min(target, afford);
        }

        /// <summary>
        /// The mouse wheel steps the circle's size while placing it, capped by the iron gate
        /// </summary>
        void ApplyWheelSize(Player p)
        {
            if (!RuneOfCalmingPlugin.WheelSizesCircle.Value)
                return;
            int click = CalmingWheelBlock.ReadNotch();
            if (click == 0)
                return;
            float afford = AffordableCharge(p, _chargeLevel);
            if (MagiaCastFlow.CalmingOn)
            {
                afford = 1f; // with the cast flow on there is no iron gate, the wheel reaches the far ring
            }
            if (afford < 0f)
                afford = 0f;
            // Each notch steps by WheelSizeStep, and the result stays within 0..afford, so a
            // negative afford cannot leave the size below zero.
            _area = Mathf.Clamp(_area + click * RuneOfCalmingPlugin.WheelSizeStep.Value, 0f, afford);
        }

        static float RadiusFor(int level, float charge) => MagiaHandLimits.Radius(MagiaRuneId.Wunjo, level, RuneOfCalmingPlugin.RadiusFor(level, charge));
        #endregion Charge + radius (iron gate)

        #region HUD + charge loop

        void EndChargeSession()
        {
            if (_charging) MagiaCastBusy.End();
            _charging = false;
            _placeCircle = false;
            // Every way out of a charge releases the suspension, so a later charge cannot pick up
            // Eitr saved from this one.
            MagiaCastFlow.Release("Calming"); // every break out of the charge clears the suspension too, so nothing stays saved for later
            MagiaHintHud.Clear("Wunjo.wycie");
            MagiaPlaceRing.Hide("Wunjo");
        }

        bool _charging;
        bool _placeCircle;
        float _charge;      // 0..1, the displayed charge timer
        bool _capped;       // true while the charge is held short by the iron gate
        int _chargeLevel;   // quality at the moment the hold began
        bool _prevHeld;     // the cast key was held last frame
        float _area;        // 0..1, the size of the circle being placed

        void ShowPlaceRing(Player p, int level, float radius, string key, Color color)
        {
            if (TryAim(p, level, out RaycastHit hit, out bool _, out _))
                MagiaPlaceRing.Show(key, hit.point, radius, color);
            else
                MagiaPlaceRing.Hide(key);
        }

        AudioSource _hum;

        void UpdateChargeHum()
        {
            // Loudness rises with the charge from 55% to 100% of 0.28 times the rune volume, and
            // drops to zero when not charging so it fades out.
            float target = _charging ? 0.28f * RuneSounds.Volume * (0.55f + 0.45f * _charge) : 0f;
            if (_hum == null)
            {
                // No source is made until there is something to play and a scene to attach it to.
                if (target <= 0f || ZNetScene.instance == null) return;
                _hum = RuneSounds.CreateSource(gameObject, spatial: false, minDist: 1f, maxDist: 10f);
                _hum.clip = RuneSounds.Get(RuneSounds.Kind.ChargeLoop);
                _hum.loop = true;
                _hum.volume = 0f;
            }
            // Fades in over about 0.25 s and out over about 0.15 s, instead of cutting in and out.
            _hum.volume = Mathf.MoveTowards(_hum.volume, target, Time.deltaTime / (_charging ? 0.25f : 0.15f));
            _hum.pitch = 0.8f + 0.45f * Mathf.Clamp01(_charge);
            // Stopped only once it has faded out fully, so release gives a short tail.
            if (_hum.volume > 0.0005f) { if (!_hum.isPlaying && _hum.clip != null) _hum.Play(); }
            else if (_hum.isPlaying) _hum.Stop();
        }
        #endregion HUD + charge loop

        #region Use / Block input (dispel, swallow), with public API

        internal static bool s_hintShown;   // shared with the block-interceptor patch: our hint is currently showing
        internal static bool s_swallowRmb;  // our hint is showing AND the key is still held (after pressing the key)
        static int s_rayMask;               // ground layers for aiming, shared across the static methods
        CalmCircle _hoverCircle;            // circle currently framed for dispel, for the surface ring

        /// <summary>True while the hints should hold the block swallow down entirely</summary>
        internal static bool SuppressBlock => s_hintShown || s_swallowRmb;

        static bool PlayerTakesInput(Player p) => MagiaCasterKit.TakesInput(p);

        internal static ItemDrop.ItemData GetEquippedRune(Player p) => MagiaCasterKit.Equipped(p, RuneOfCalmingPlugin.IsRune);

        internal static bool IsRuneEquipped(Player p) => GetEquippedRune(p) != null;

        /// <summary>
        /// _lastCastTime + _lastCooldown - Time.time, clamped at zero; for example a cast at t = 10
        /// with a 6 s cooldown reads 1.5 s at t = 14.5 and 0 from t = 16 on.
        /// </summary>
        float CooldownRemaining() => Mathf.Max(0f, _lastCastTime + _lastCooldown - Time.time);

        void Msg(string text, bool throttle = false)
        {
            // Throttled messages are dropped within 0.75 s of the last message of any kind, so a
            // refusal repeated every frame does not flood the screen.
            if (throttle && Time.time - _lastMsgTime < 0.75f) return;
            _lastMsgTime = Time.time;
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, text);
        }

        static float EitrRate => Mathf.Max(0f, MagiaEnergy.Rate());

        /// <summary>Ends the charge and hides the HUD right away (dropping the rune / entering place mode)</summary>
        void StopCharging()
        {
            // The howl flow is aborted first, so whatever it gathered is not left active after the
            // charge ends.
            AbortHowlFlow("przerwano");
            if (_charging) MagiaCastBusy.End();
            _charging = false;
            _placeCircle = false;
            _castE = 0f;
            MagiaCastFlow.Release("Calming"); // dropping the rune or changing hand never leaves charge suspended behind
            MagiaHintHud.Clear("Wunjo.wycie");
            _ui.HideImmediate();
            _marker.Hide();
            MagiaPlaceRing.Hide("Wunjo");
        }
        #endregion Use / Block input (dispel, swallow), with public API

        void Update()
        {
            try
            {
                WunjoHowl.Tick(Player.m_localPlayer);
                Tick();
                UpdateChargeHum();
                _ui.Tick();
                _marker.Tick();
                _hint.Tick();
                _hoverRing.Tick();
            }
            catch (Exception e)
            {
                // a missing asset/audio dep or any bad frame must never break this runes input... or the others ticking in here
                try { StopCharging(); } catch (Exception eInner) { MagiaLog.Site("RuneOfCalming.RuneCaster.Update#stop", eInner); }
                // Both block-swallow flags are cleared here, so a frame that threw cannot leave
                // the Block key eaten for good.
                s_hintShown = s_swallowRmb = false;
                _hint.HideImmediate();
                _hoverCircle = null;
                _hoverRing.HideImmediate();
                MagiaLog.Once(RuneOfCalmingPlugin.Log, "calming.caster", $"Błąd w obsłudze runy: {e}", BepInEx.Logging.LogLevel.Error);
            }
            // the wheel is taken while placing a circle or while aiming at a placed Wunjo circle
            CalmingWheelBlock.Consume = (_charging && _placeCircle || AimedOwn(RuneCircleCore.CircleKind.Wunjo))
                && RuneOfCalmingPlugin.WheelSizesCircle != null && RuneOfCalmingPlugin.WheelSizesCircle.Value;
        }

        void Tick()
        {
            if (Player.m_localPlayer == null) return;
            // Any change of the book cast epoch ends a running charge once per change; if
            // StopCharging throws, EndChargeSession still releases the busy flag and the cast-flow
            // suspension.
            if (_bookCancelEpoch != MagiaBookCastGate.Epoch)
            {
                _bookCancelEpoch = MagiaBookCastGate.Epoch;
                try { StopCharging(); }
                catch (Exception e) { MagiaLog.Site("RuneCaster.L214", e); try { EndChargeSession(); } catch (Exception e0) { MagiaLog.Site("RuneOfCalming/RuneCaster.Tick#1", e0); } }
            }
            Player p = Player.m_localPlayer;
            if (p == null || ZNet.instance == null)
            {
                StopCharging();
                _prevHeld = false;
                ResetDispel();
                _hoverCircle = null;
                _hoverRing.HideImmediate();
                return;
            }

            bool canAct = PlayerTakesInput(p) && !p.InPlaceMode() && !p.IsDead() && !Hud.InRadial();

            // Extend and dispel are skipped while charging, since Block is the cancel key then and
            // Use is the switch gesture.
            if (_charging)
            {
                // while charging the dispel hint never shows and no circle is being extended
                s_hintShown = false;
                _hint.Set(false);
                _wasExtending = false;
            }
            else
            {
                UpdateExtend(p, canAct);
                // Dispel is not driven while Use is extending a circle, so the two hints never
                // fight over the same hint text.
                UpdateDispel(p, canAct && !_wasExtending && MagiaBookAccess.InHandForInput(p));
            }
            UpdateHoverBoundary(canAct && !_charging && !_wasExtending && MagiaBookAccess.InHandForInput(p));

            ItemDrop.ItemData gem = GetEquippedRune(p);
            if (gem == null) // none held, stray charge / latch clears
            {
                StopCharging();
                _prevHeld = false;
                return;
            }

            // the held rune never wears out
            float gemMax = gem.GetMaxDurability();
            // Durability is put back up to the maximum every frame while the rune is held.
            if (gem.m_durability < gemMax) gem.m_durability = gemMax;

            if (!canAct)
            {
                StopCharging();
                _prevHeld = false;
                return;
            }

            var key = RuneOfCalmingPlugin.AltKey.Value;
            bool held = ZInput.GetButton("Attack") || ZInput.GetButton("JoyAttack") ||
                        ((key != KeyCode.None) && ZInput.GetKey(key));
            // A press is taken only on the frame the key goes down, so a key held through a
            // cooldown refusal does not start a charge as soon as the cooldown ends.
            bool pressed = held && !_prevHeld;
            _prevHeld = held;
            bool blockPressed = ZInput.GetButtonDown("Block") || ZInput.GetButtonDown("JoyBlock");

            // holding Attack charges the howl around the player, the switch gesture turns the hold into an aimed circle
            if (_charging)
            {
                if (MagiaBeam.UseDown())
                {
                    _placeCircle = true; // the switch gesture, the hold now places a circle
                    AbortHowlFlow("przełączono na krąg");
                }
                if (blockPressed) // Block cancels the charge
                {
                    AbortHowlFlow("prawy przycisk");
                    // what the cast flow already gathered is handed back
                    if (_castE > 0f)
                        MagiaCastFlow.Cancel(_castE);
                    EndChargeSession();
                    _ui.Cancel();
                    _marker.Hide();
                    Msg("Anulowano");
                    return;
                }
                // Read before EndChargeSession, which clears _placeCircle; the other three fields
                // are copied too, so the cast below works from the values held at release and not
                // from anything the reset might touch.
                if (!held) // released the key, finish the charge and cast
                {
                    float chargedArea = _area;
                    float chargedCharge = _charge;
                    int chargedLevel = _chargeLevel;
                    bool placeAtAim = _placeCircle;
                    MagiaDiag.Info("rel.RuneOfCalming", "RuneOfCalming: puszczenie, krąg=" + placeAtAim.ToString());
                    EndChargeSession();
                    if (placeAtAim)
                    {
                        // The placed circle is sized by _area, the wheel size, not by _charge; in
                        // place mode the timer only caps how far the wheel may reach.
                        if (TryCast(p, chargedArea))
                        {
                            _ui.Cast();
                            _marker.Flash(); // the marker flashes to acknowledge the placed circle
                        }
                        else
                        {
                            _ui.Cancel();
                            _marker.Hide();
                        }
                    }
                    else
                    {
                        // The howl takes its cooldown here and not in TryCast, so a refused pulse
                        // starts no cooldown and the player can press again at once.
                        if (HowlRelease(p, chargedLevel, chargedCharge))
                        {
                            _lastCastTime = Time.time;
                            _lastCooldown = Mathf.Max(0f, RuneOfCalmingPlugin.CooldownFor(chargedLevel));
                            _ui.Cast();
                            _marker.Hide();
                        }
                        else
                        {
                            _ui.Cancel();
                            _marker.Hide();
                        }
                    }
                }
                else if (_placeCircle)
                {
                    MagiaHintHud.Clear("Wunjo.wycie"); // placement has its own markers and the charge bar
                    // The order matters: the charge cap comes first, then the wheel size within
                    // the gate, then the flow, which overwrites _charge last when it is on.
                    AdvanceCharge(p);
                    ApplyWheelSize(p);
                    AdvanceCastFlow(p);
                    float circle = RadiusFor(_chargeLevel, _area);
                    _ui.SetCharge(_charge, circle, RealCost(_chargeLevel, _area), _capped);
                    UpdateMarker(p, _chargeLevel, circle); // ground ring under the crosshair, colour on whether the spot is allowed
                    ShowPlaceRing(p, _chargeLevel, circle, "Wunjo", RuneVisual.RingColor);
                }
                else
                {
                    if (_howlFlow)
                    {
                        // the howl charge is paid through the flow
                        AdvanceHowlFlow(p);
                    }
                    else
                    {
                        AdvanceCharge(p);
                    }
                    _marker.Hide();
                    float radius = RadiusFor(_chargeLevel, _charge);
                    // The flow pool text from place mode is cleared, so the howl bar does not show
                    // text left over from before.
                    _ui.PoolText = null; // Use hold: standard timer bar / Użycie przetrzymane: standardowy pasek mocy
                    _ui.SetCharge(_charge, radius, RealCost(_chargeLevel, _charge), _capped);
                    // the howl ring is drawn around the player
                    MagiaPlaceRing.Show("Wunjo", p.transform.position, radius, RuneVisual.RingColor);
                    MagiaHintHud.Set("Wunjo.wycie",
                        $"<color=#8DDE78>Wycie spokoju  •  {radius:0} m  •  puść, żeby puścić  •  E stawia krąg</color>",
                        36f);
                }
            }
            else
            {
                // Only while not charging; in place mode the wheel sizes the new circle instead.
                NudgeStanding(RuneCircleCore.CircleKind.Wunjo); // the wheel resizes an aimed, standing circle
                if (pressed)
                {
                    int level = RuneOfCalmingPlugin.ClampLevel(gem.m_quality);

                    // Both the cooldown and the Eitr gate are checked before any state changes, so
                    // a refused press leaves the rune idle.
                    if (!HowlPressOk(p, level))
                        return; // refused before anything is begun, so nothing is consumed

                    _charging = true;
                    _placeCircle = false;
                    MagiaCastBusy.Begin();
                    _charge = 0f;
                    _castE = 0f;
                    _capped = false;
                    _area = 0f; // little start size / mały rozmiar startowy
                    _chargeLevel = level;
                    if (RuneOfCalmingPlugin.ShowChargeBar.Value)
                    {
                        _ui.Begin();
                        _ui.SetCharge(0f, RadiusFor(level, 0f), RealCost(level, 0f), false); // starting reading, before the first frame
                    }
                }
            }
        }
        // hand-held wind-up of the wunjo howl / kręcenie wyciem wunjo w wolnej ręce
        bool _howlFlow;   // the current howl charge is paid through the flow
        float _howlT;      // charge fraction 0..1 for the howl, reset on every fresh press / ułamek ładunku 0..1 wycia, reset przy każdym świeżym wciśnięciu

        // ---------- Use: extend a Wunjo circle while Use is held over it ----------

        bool _wasExtending; // Use is held over a circle being extended

        bool HowlPressOk(Player p, int level)
        {
            // Any flow left from an earlier press is aborted, so each press starts counting Eitr
            // from zero.
            _flowHowl.Abort("nowe ładowanie");
            _howlFlow = false;
            _howlT = 0f;
            // With the howl flow on, only the cooldown is checked, because the Eitr is gathered
            // while charging.
            if (!MagiaFlowCharge.On(MagiaFlowKeys.Howl))
                return CheckCanCast(p, level);
            float left = CooldownRemaining();
            if (left > 0f)
            {
                Msg($"Runa Oswajania odnawia się: {left:0.0} s", throttle: true);
                return false;
            }
            _howlFlow = true;
            return true;
        }

        // each frame while a pressed flow is open: grows the charge, opens the flow at the first frame there is a
        // cost to fire, and keeps the flow's cost at the required charge until the key is let go
        void AdvanceHowlFlow(Player p)
        {
            float duration = Mathf.Max(0.1f, RuneOfCalmingPlugin.ChargeTime.Value);
            _howlT = Mathf.Min(1f, _howlT + Time.deltaTime / duration);
            float baseCost = RealCost(_chargeLevel, 0f);
            float fullCost = RealCost(_chargeLevel, 1f);
            float want = RealCost(_chargeLevel, _howlT);
            // The flow opens only once a cost is due, so a rune whose cost is zero fires without
            // ever opening it.
            if (want > 0.01f)
            {
                if (!_flowHowl.Active)
                {
                    _flowHowl.Begin(Mathf.Max(0.01f, want));
                }
                _flowHowl.SetCost(want);
                _flowHowl.Tick();
            }
            // What is displayed is held back to what the flow has gathered, and _capped shows the
            // gap between that and the timer.
            _charge = FlowChargeRules.HowlCharge(_flowHowl.Active ? _flowHowl.Collected : 0f, baseCost, fullCost, _howlT);
            _capped = _charge < _howlT - 0.0001f;
        }

        // on release: fire what was collected and nothing more; without a howl flow the pulse is paid directly
        bool HowlRelease(Player p, int level, float howl)
        {
            if (!_howlFlow)
                return WunjoHowl.Pulse(p, level, howl, false);
            _howlFlow = false;
            float baseCost = RealCost(level, 0f);
            // A base cost of zero skips the gathered-cost check and fires at once.
            if (baseCost > 0.01f)
            {
                // released before the base cost had been gathered, nothing is spent
                if (!_flowHowl.Active || !FlowChargeRules.HowlReady(_flowHowl.Collected, baseCost))
                {
                    _flowHowl.Abort("puszczono przed zebraniem kosztu bazowego");
                    // say why nothing fired instead of cancelling silently
                    p.Message(MessageHud.MessageType.Center, "Za mało przepływu na wycie spokoju.");
                    return false;
                }
            }
            _flowHowl.Fire();
            return WunjoHowl.Pulse(p, level, howl, true);
        }

        void AbortHowlFlow(string why)
        {
            _flowHowl.Abort(why);
            _howlFlow = false;
        }
        internal static bool WouldConsumeUse(Player p)
        {
            if (p == null || p != Player.m_localPlayer) return false;
            return FindExtendTarget(p) != null && UseHeld();
        }

        static CalmCircle FindExtendTarget(Player p)
        {
            if (p == null || CalmCircle.s_all.Count == 0) return null;
            if (!MagiaCirclePour.TryGetPourable(p, out var hk, out var hid)) return null;
            if (hk != RuneCircleCore.CircleKind.Wunjo) return null;
            foreach (var c in CalmCircle.s_all)
                if (c != null && c.IsActive && !c.IsDispelling && c.GetInstanceID() == hid) return c;
            return null;
        }
        void UpdateExtend(Player p, bool canAct)
        {
            try { if (!ZInput.GetButton("Use") && !ZInput.GetButton("JoyUse")) MagiaRuniczna.CircleAimHover.UnlockHoverIfKind(MagiaRuniczna.RuneCircleCore.CircleKind.Wunjo); } catch (Exception e) { MagiaLog.Site("RuneCaster.UpdateExtend#1", e); }
            _wasExtending = false;
            // releasing Use ends the extend flow
            if (MagiaExtendFlow.On && !UseHeld())
                MagiaExtendFlow.End("Wunjo");
            if (!canAct) return;
            CalmCircle target = FindExtendTarget(p);
            if (target == null) return;

            float rem = target.RemainingSeconds;
            float cap = target.DurationSeconds;
            // How far below full life the circle is; for example with a cap of 60 s and 45 s left,
            // 15 s is missing.
            float missing = Mathf.Max(0f, cap - rem);

            if (!UseHeld())
            {
                _hint.SetText(RuneCircleCore.ExtendHint(RuneCircleCore.DisplayName(RuneCircleCore.CircleKind.Wunjo), rem, missing));
                _hint.Set(true);
                return;
            }

            _wasExtending = true;
            // A circle that is close enough to full just shows its status, and nothing is spent.
            if (missing < 0.05f)
            {
                _hint.SetText(RuneCircleCore.ExtendHint(RuneCircleCore.DisplayName(RuneCircleCore.CircleKind.Wunjo), rem, missing));
                _hint.Set(true);
                return;
            }

            if (MagiaExtendFlow.On)
            {
                float add = MagiaExtendFlow.Step("Wunjo", rem, cap,
                    RuneCircleCore.FullRefreshCost(RuneOfCalmingPlugin.EitrBaseFor(target.Level)),
                    RuneOfCalmingPlugin.ExtendEitrPerSec.Value * Time.deltaTime);
                if (add > 0f) target.RequestExtend(add);
                _hint.SetText(RuneCircleCore.FormatTimeStatus(Mathf.Min(cap, rem + add), target.Radius));
                _hint.Set(true);
                return;
            }
            float baseEpFull = RuneCircleCore.FullRefreshCost(RuneOfCalmingPlugin.EitrBaseFor(target.Level));
            float costPerSec = baseEpFull * EitrRate;
            float holdStep = RuneOfCalmingPlugin.ExtendEitrPerSec.Value * Time.deltaTime;
            float pool = MagiaEnergy.Peek(p);
            RuneCircleCore.ComputeExtend(rem, cap, pool, costPerSec, holdStep, out float add2, out float spend);
            // Nothing is paid when the step gives under 0.01 s or costs more than the pool holds.
            if (add2 < 0.01f || spend > pool + 0.01f)
            {
                Msg("Za mało Eitru", throttle: true);
                return;
            }
            if (spend > 0.0001f)
                MagiaEnergy.Pay(p, spend, EnergyUse.Pour);
            target.RequestExtend(add2);
            _hint.SetText(RuneCircleCore.FormatTimeStatus(Mathf.Min(cap, rem + add2), target.Radius));
            _hint.Set(true);
        }

        static bool UseHeld() => ZInput.GetButton("Use") || ZInput.GetButton("JoyUse");

        static CalmCircle FindNearbyCircle(Player p)
        {
            if (p == null || CalmCircle.s_all.Count == 0) return null;
            if (!MagiaCirclePour.TryGetPourable(p, out var kind, out var id)) return null;
            if (kind != RuneCircleCore.CircleKind.Wunjo) return null;
            for (int i = 0; i < CalmCircle.s_all.Count; i++)
            {
                CalmCircle c = CalmCircle.s_all[i];
                if (c != null && c.IsActive && !c.IsDispelling && c.GetInstanceID() == id)
                    return c;
            }
            return null;
        }

        static bool AimedOwn(RuneCircleCore.CircleKind kind)
        {
            try
            {
                if (!MagiaBookAccess.InHandForInput(Player.m_localPlayer)) return false;
                return CircleAimHover.TryGetAimedCircle(out var kk, out _, out _) && kk == kind;
            }
            catch (Exception e) { MagiaLog.Site("RuneCaster.L175", e); return false; }
        }

        static void NudgeStanding(RuneCircleCore.CircleKind kind)
        {
            if (!CircleAimHover.TryGetAimedCircle(out var k, out var id, out _)) return;
            if (k != kind) return;
            int notch = CalmingWheelBlock.ReadNotch();
            if (notch == 0) return;
            // Matched by instance id only, so it can resize any circle with that id, even an
            // inactive one.
            for (int i = 0; i < CalmCircle.s_all.Count; i++)
            {
                CalmCircle c = CalmCircle.s_all[i];
                if (c != null && c.GetInstanceID() == id) { c.TryNudgeRadius(notch); return; }
            }
        }

        void UpdateHoverBoundary(bool canShow)
        {
            CalmCircle target = canShow && RuneOfCalmingPlugin.ShowBoundaryOnHover.Value
                ? FindHoveredCircle(_hoverCircle)
                : null;
            _hoverCircle = target;
            if (target != null)
            {
                _hoverRing.Show(target.Center, target.Radius,
                    RuneCircleCore.BoundaryAlpha(RuneOfCalmingPlugin.BoundaryAlpha.Value),
                    RuneCircleCore.BoundaryWidth(RuneOfCalmingPlugin.BoundaryWidth.Value),
                    tint: RuneVisual.RingColor);
                // the hovered circle shows its remaining time
                if (!_wasExtending && !s_hintShown)
                {
                    _hint.SetText(RuneCircleCore.FormatTimeStatus(target.RemainingSeconds, target.Radius));
                    _hint.Set(true);
                }
            }
            else
            {
                _hoverRing.Hide();
                if (!_wasExtending && !s_hintShown)
                    _hint.Set(false);
            }
        }

        static CalmCircle FindHoveredCircle(CalmCircle current)
        {
            if (CalmCircle.s_all.Count == 0) return null;
            if (!CircleAimHover.TryGetAimedCircle(out var kind, out var id, out var _) || kind != RuneCircleCore.CircleKind.Wunjo) return null;
            foreach (var c in CalmCircle.s_all)
                if (c != null && c.IsActive && !c.IsDispelling && c.GetInstanceID() == id) return c;
            return null;
        }

        void ResetDispel()
        {
            s_hintShown = false;
            s_swallowRmb = false;
            _wasExtending = false;
            _hint.HideImmediate();
        }

        void UpdateDispel(Player p, bool canAct)
        {
            // held state and press edge of the Block key
            bool blockDown = ZInput.GetButton("Block") || ZInput.GetButton("JoyBlock");
            bool blockPressed = ZInput.GetButtonDown("Block") || ZInput.GetButtonDown("JoyBlock");

            if (s_swallowRmb && !blockDown)
                s_swallowRmb = false; // key released, let the player use the key normally

            CalmCircle target = canAct ? FindNearbyCircle(p) : null;
            bool lifted = target != null && target.CanBeDispelledBy(p.GetPlayerID());
            if (!lifted)
                s_hintShown = false;
            else if (!s_hintShown && blockDown && !blockPressed)
                s_hintShown = false; // hold begun outside the hint never arms it
            else
                s_hintShown = true; // the hint is open exactly while the key is held over a lifted circle

            // Zero stands for no target, and it goes with s_hintShown false, so Ready should not
            // come back true while target is null.
            int tid = target != null ? target.GetInstanceID() : 0;
            if (MagiaDispelHold.Ready("Wunjo", tid, s_hintShown, blockDown))
            {
                target.RequestDispel(p.GetPlayerID()); // the hold is complete, the circle is dispelled
                // The swallow is set before Block is released, so the block-interceptor patch
                // keeps eating it until the key goes up.
                s_swallowRmb = true; // the press that lifted the circle never reaches the block item
                s_hintShown = false;
                Msg(RuneCircleCore.DispelMessage);
                _hint.Set(false);
            }
            else
            {
                if (s_hintShown && blockDown)
                    s_swallowRmb = true; // held past the threshold, stay swallowed until the key is released
                if (s_hintShown && !_wasExtending)
                {
                    _hint.SetText(RuneCircleCore.DispelHintNamed("Wunjo"));
                    _hint.Set(true);
                }
            }
        }
    }
}
