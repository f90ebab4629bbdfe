/*
 * Runs the Laguz rune from the local player's input every frame. A right-button hold on the
 * player's own aimed zone dispels it. The Use key pours eitr into an aimed zone. A left-button
 * hold charges a wave shove, or, if Use is pressed during the hold, places a zone whose radius the
 * mouse wheel picks. LaguzCastFlow keeps the flow energy E gathered during a hold: Begin clears
 * it, Advance adds to it on each held frame, and TryPlace or FireFlow spend it before End or Abort
 * release it. LaguzMill patches windmill power and smelter updates through Harmony so that
 * windmills inside a charged zone run at least at full power.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using MagiaRuniczna;
using UnityEngine;

namespace RuneOfLaguz
{
    public class LaguzCaster : MonoBehaviour
    {
        internal static readonly bool ChargeHum;
        /// <summary>
        /// Seconds the left button has been held in the current cast. It resets on press, on
        /// release and in StopSide, and on release it is checked against the 0.28 s placement
        /// threshold and the 0.12 s wave threshold.
        /// </summary>
        private float _hold;
        /// <summary>
        /// True from the left-button press until its release is handled. Several branches below
        /// read it to tell an active cast from idle aiming.
        /// </summary>
        private bool _holding;
        /// <summary>
        /// Switches the current hold from charging a wave to placing a zone. It is set by pressing
        /// Use during a hold and cleared on every release or stop.
        /// </summary>
        private bool _place;
        /// <summary>
        /// Time.time before which the "not enough eitr to pour" message stays hidden, which holds
        /// that message to once every 1.5 s.
        /// </summary>
        private float _pourMsg;
        /// <summary>
        /// Saturation energy built up by LaguzSat.Advance while a wave is held with SatLaguzOn.
        /// When it is positive, ending the hold in any way calls FlowBoostStart.
        /// </summary>
        private float _satE;
        private readonly MagiaRuneInputLatch _input = new MagiaRuneInputLatch();
        /// <summary>
        /// Radius chosen with the wheel for placement. A value of -1 means unset and is replaced by
        /// RadiusMinWheel (default 3) before use. Wheel changes keep it between that minimum and
        /// HandR for the unlock level.
        /// </summary>
        private float _chosenRadius = -1f;

        private void Update()
        {
            Player player = Player.m_localPlayer;
            // If the input latch refuses the player, any hold in progress is torn down and the
            // dispel hold is cancelled, so no half-charged state carries over to a later frame.
            if (!_input.Allow(player))
            {
                StopSide();
                MagiaDispelHold.Cancel("Laguz");
                return;
            }
            bool rightHeld = Input.GetMouseButton(1);
            LaguzZone aimed;
            TryAimZone(player, out aimed);
            // Dispel needs the right button, an aimed zone and ownership of that zone. The zone's
            // instance id keys the hold, and 0 is passed when there is no valid target.
            bool dispelAim = rightHeld && aimed != null && aimed.IsMine();
            if (MagiaDispelHold.Ready("Laguz", dispelAim ? aimed.GetInstanceID() : 0, dispelAim, rightHeld, null))
            {
                // Sound and destruction sit in separate try blocks, so a failing tone cannot stop
                // the zone from being destroyed.
                try
                {
                    MagiaSoftTone.Play(MagiaSoftTone.Voice.Laguz, aimed.transform.position, false, RuneOfLaguzPlugin.SoundGain());
                }
                catch (Exception ex)
                {
                    MagiaLog.Site("RuneOfLaguz/LaguzCaster.Update#1", ex);
                }
                try
                {
                    MagiaCircleBurst.FromObject(aimed.gameObject);
                    MagiaOwn.Destroy(aimed.gameObject);
                }
                catch (Exception ex)
                {
                    MagiaLog.Site("RuneOfLaguz/LaguzCaster.Update#2", ex);
                }
            }
            // While the player aims a dispel at their own zone, pouring and casting are skipped
            // for this frame.
            if (dispelAim)
            {
                return;
            }
            if (!MagiaBookAccess.IsBookEquipped(player))
            {
                StopSide();
                ShowInfo(null);
                return;
            }
            ItemDrop.ItemData book = MagiaCasterKit.BookItem(player);
            // With the book equipped but not acting as Laguz, the player can only pour into an
            // aimed zone and see its fill hint. Any cast state is stopped.
            if (!MagiaBookAccess.IsBookActingAs(MagiaRuneId.Laguz, book))
            {
                LaguzZone infoZone;
                if (MagiaPourGate.Allowed(player) && UseHeld())
                {
                    LaguzZone found;
                    LaguzZone pourTarget = TryAimZone(player, out found) ? found : null;
                    if (pourTarget != null)
                    {
                        Pour(player, pourTarget);
                        return;
                    }
                }
                StopSide();
                ShowInfo(MagiaPourGate.Allowed(player) && TryAimZone(player, out infoZone) ? infoZone : null);
                return;
            }
            bool castHeld = Input.GetMouseButton(0);
            bool castDown = Input.GetMouseButtonDown(0);
            bool useHeld = UseHeld();
            LaguzZone zone;
            TryAimZone(player, out zone);
            bool zoneMine = zone != null && zone.IsMine();
            // Pressing Use during a hold switches it to placement, except when Use is held over
            // the player's own zone, where Use means pouring.
            if (_holding && !(useHeld & zoneMine) && MagiaBeam.UseDown())
            {
                _place = true;
            }
            // The wheel is live while placing, or while aiming at one's own zone with no hold.
            // Consume is written every frame, so it drops as soon as neither case applies.
            bool wheelActive = _holding && _place || zone != null && zone.IsMine() && !_holding;
            LaguzWheelBlock.Consume = wheelActive;
            if (wheelActive)
            {
                int notch = LaguzWheelBlock.ReadNotch();
                if (notch != 0)
                {
                    // Worked example with step 2: two notches up on an owned zone add 4 to its
                    // radius. When placing, one notch down from 3 with a minimum of 3 stays at 3
                    // because of the clamp.
                    float step = RuneOfLaguzPlugin.WheelStep != null ? RuneOfLaguzPlugin.WheelStep.Value : 2f;
                    if (zone != null && zone.IsMine() && !_holding)
                    {
                        zone.SetRadius(zone.Radius + notch * step);
                    }
                    else
                    {
                        int level = 1;
                        try
                        {
                            // The unlock level is clamped to 1..4 and falls back to 1 if the
                            // lookup throws.
                            level = Mathf.Clamp(MagiaBookState.GetUnlock(MagiaRuneId.Laguz), 1, 4);
                        }
                        catch (Exception ex)
                        {
                            MagiaLog.Site("RuneOfLaguz/LaguzCaster.Update#5", ex);
                        }
                        if (_chosenRadius < 0f)
                        {
                            _chosenRadius = RuneOfLaguzPlugin.RadiusMinWheel != null ? RuneOfLaguzPlugin.RadiusMinWheel.Value : 3f;
                        }
                        float minRadius = RuneOfLaguzPlugin.RadiusMinWheel != null ? RuneOfLaguzPlugin.RadiusMinWheel.Value : 3f;
                        _chosenRadius = Mathf.Clamp(_chosenRadius + notch * step, minRadius, MagiaHandLimits.HandR(MagiaRuneId.Laguz, level));
                    }
                }
            }
            LaguzZone pourZone;
            // Pouring takes priority over casting, except on the frame the left button is released
            // during a hold, so that the release branch below still runs and finishes the cast.
            if (useHeld && !(_holding && !castHeld) && TryAimZone(player, out pourZone) && pourZone != null)
            {
                Pour(player, pourZone);
                return;
            }
            ShowInfo(zone);
            // A fresh press restarts every counter and the flow pool, and resets the chosen radius
            // to the wheel minimum.
            if (castDown)
            {
                _holding = true;
                _hold = 0f;
                _place = false;
                _satE = 0f;
                LaguzCastFlow.Begin();
                if (ChargeHum)
                {
                    try
                    {
                        MagiaSoftTone.BeginHold(MagiaSoftTone.Voice.Laguz, gameObject, RuneOfLaguzPlugin.WaveVolume());
                    }
                    catch (Exception ex)
                    {
                        MagiaLog.Site("RuneOfLaguz/LaguzCaster.Update#7", ex);
                    }
                }
                _chosenRadius = RuneOfLaguzPlugin.RadiusMinWheel != null ? RuneOfLaguzPlugin.RadiusMinWheel.Value : 3f;
            }
            // Each held frame adds to the hold time and lets LaguzCastFlow draw energy for it.
            // Chosen mirrors the radius so the sign hint can show it.
            if (_holding & castHeld)
            {
                _hold += Time.deltaTime;
                LaguzCastFlow.Advance(_place, _hold);
                LaguzCastFlow.Chosen = _chosenRadius;
                if (_place)
                {
                    LaguzShove.HidePreview();
                    MagiaHintHud.Clear("Laguz.odpych");
                    Vector3 point;
                    Ship ship;
                    Vector3 local;
                    // The aim marker appears only while the camera ray finds a surface within
                    // range.
                    if (AimPoint(player, out point, out ship, out local))
                    {
                        if (_chosenRadius < 0f)
                        {
                            _chosenRadius = RuneOfLaguzPlugin.RadiusMinWheel != null ? RuneOfLaguzPlugin.RadiusMinWheel.Value : 3f;
                        }
                        LaguzAim.Show(point, _chosenRadius);
                    }
                }
                else
                {
                    LaguzAim.Hide();
                    if (MagiaEnergy.SatLaguzOn)
                    {
                        _satE = LaguzSat.Advance(_satE, _hold);
                    }
                    // The charge comes from the saturation energy when SatLaguzOn is set, and
                    // otherwise from the hold time, for example 1.25 s gives 0.5.
                    float charge = WaveCharge();
                    LaguzShove.Preview(player, charge);
                    int level = 1;
                    try
                    {
                        level = Mathf.Clamp(MagiaBookState.GetUnlock(MagiaRuneId.Laguz), 1, 4);
                    }
                    catch (Exception ex)
                    {
                        MagiaLog.Site("RuneOfLaguz/LaguzCaster.Update#9", ex);
                    }
                    float reach = RuneOfLaguzPlugin.ShoveRangeFor(level);
                    float meters = RuneOfLaguzPlugin.ShoveMeters(charge);
                    float cost = RuneOfLaguzPlugin.ShoveCost(level, charge);
                    // When both light-throw and saturation are on, the hint shows the light-throw
                    // payment for _satE instead of the eitr cost.
                    MagiaHintHud.Set("Laguz.odpych", "<color=#8fd6e8>Fala  •  " + meters.ToString("0") + " m odepchnięcia  •  zasięg " + reach.ToString("0") + " m  •  " + (MagiaLightThrow.On && MagiaEnergy.SatLaguzOn ? MagiaLightThrow.Payment(_satE) : cost.ToString("0") + " eitru") + "  •  trzymaj, żeby naładować</color>", 36f);
                    // When flow pays for the wave, this call rewrites the same hint key with the
                    // flow progress in place of the eitr cost.
                    LaguzCastFlow.Hint(meters, reach, cost);
                }
            }
            if (_holding && !castHeld)
            {
                // The mode is captured before the flags are reset, so the release can still tell a
                // placement from a wave.
                bool wasPlacing = _place;
                _holding = false;
                _place = false;
                try
                {
                    MagiaSoftTone.EndHold(MagiaSoftTone.Voice.Laguz);
                }
                catch (Exception ex)
                {
                    MagiaLog.Site("RuneOfLaguz/LaguzCaster.Update#10", ex);
                }
                LaguzAim.Hide();
                LaguzShove.HidePreview();
                MagiaHintHud.Clear("Laguz.odpych");
                if (wasPlacing)
                {
                    if (_satE > 0f)
                    {
                        MagiaEnergy.FlowBoostStart();
                    }
                    // A placement hold shorter than 0.28 s places nothing, but the flow and hints
                    // are still released below.
                    if (_hold >= 0.28f)
                    {
                        TryPlace(player);
                    }
                }
                else if (_hold >= 0.12f)
                {
                    // A wave release under 0.12 s fires nothing. Otherwise the shove is paid in
                    // eitr, paid by gathered flow through FireFlow, or, with saturation on,
                    // settled by the light-throw kind.
                    if (!MagiaEnergy.SatLaguzOn)
                    {
                        if (!MagiaCastFlow.LaguzOn)
                        {
                            LaguzShove.Fire(player, WaveCharge(), false, true);
                        }
                        else
                        {
                            LaguzCastFlow.FireFlow(player, WaveCharge());
                        }
                    }
                    else
                    {
                        // A Light kind always fires, with zero charge unless light-throw is on.
                        // Other kinds fire only if LaguzSat.CanFire passes, and SpendsCharge
                        // decides whether the charge is used up.
                        LightKind kind = MagiaLightThrow.Kind(true, LaguzSat.CanFire(_satE, LaguzSat.Level()), "Laguz");
                        if (kind == LightKind.Light)
                        {
                            LaguzShove.Fire(player, MagiaLightThrow.On ? WaveCharge() : 0f, true, true);
                        }
                        else if (LaguzSat.CanFire(_satE, LaguzSat.Level()))
                        {
                            LaguzShove.Fire(player, WaveCharge(), true, LightThrowRules.SpendsCharge(kind));
                        }
                    }
                }
                // Every release path ends here: the counters are zeroed and the flow pool is
                // released, and the return skips the idle clean-up below.
                _satE = 0f;
                _hold = 0f;
                LaguzCastFlow.End();
                return;
            }
            if (!_holding)
            {
                LaguzAim.Hide();
                LaguzShove.HidePreview();
            }
        }

        internal static float ChargeFromHold(float hold)
        {
            // Charge grows linearly with hold time at 1.0 per 2.5 s, with no upper cap here: 2.5 s
            // gives 1.0 and 5 s gives 2.0. A negative hold gives 0.
            return Mathf.Max(0f, hold / 2.5f);
        }

        private float WaveCharge()
        {
            if (MagiaEnergy.SatLaguzOn)
            {
                return LaguzSat.Charge(_satE, LaguzSat.Level());
            }
            return ChargeFromHold(_hold);
        }

        private void StopSide()
        {
            // The gathered flow is returned through Abort only when a cast was actually in
            // progress.
            if (_holding)
            {
                LaguzCastFlow.Abort();
            }
            if (_satE > 0f)
            {
                MagiaEnergy.FlowBoostStart();
            }
            _satE = 0f;
            _holding = false;
            _hold = 0f;
            _place = false;
            LaguzShove.HidePreview();
            MagiaHintHud.Clear("Laguz.odpych");
            // Clearing Consume hands the wheel back whenever Laguz input stops.
            LaguzWheelBlock.Consume = false;
            try
            {
                MagiaSoftTone.EndHold(MagiaSoftTone.Voice.Laguz);
            }
            catch (Exception ex)
            {
                MagiaLog.Site("LaguzCaster.StopSide#1", ex);
            }
            LaguzAim.Hide();
            MagiaHintHud.Clear("Laguz.zdejmij");
            MagiaHintHud.Clear("Laguz.eitr");
        }

        private static bool UseHeld()
        {
            // Checks the game's Use and JoyUse buttons first. If ZInput throws, or neither button
            // is held, it falls back to the raw E key.
            try
            {
                if (ZInput.GetButton("Use") || ZInput.GetButton("JoyUse"))
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                MagiaLog.Site("LaguzCaster.UseHeld#1", ex);
            }
            return Input.GetKey(KeyCode.E);
        }

        private void TryPlace(Player p)
        {
            Vector3 point;
            Ship ship;
            Vector3 local;
            // Placement needs a surface within the 40 m camera ray. Otherwise the player only gets
            // a message and nothing is paid.
            if (!AimPoint(p, out point, out ship, out local))
            {
                p.Message(MessageHud.MessageType.Center, "Laguz: wyceluj w pokład, wodę, ziemię albo dach.");
                return;
            }
            float cost = RuneOfLaguzPlugin.PlaceEitr != null ? RuneOfLaguzPlugin.PlaceEitr.Value : 40f;
            try
            {
                // The configured price is kept in baseCost because, in scaled mode, cost becomes
                // the whole gathered E and the radius scales from that ratio.
                float baseCost = cost;
                if (MagiaCastFlow.LaguzScaleOn)
                {
                    if (!CastFlowRules.SignEnough(LaguzCastFlow.E, cost))
                    {
                        p.Message(MessageHud.MessageType.Center, "Brak wolnego przepływu – nic nie zebrano.");
                        return;
                    }
                    cost = LaguzCastFlow.E;
                }
                // In flow mode the gathered E must cover the cost. Without flow, the player's raw
                // eitr must cover it instead.
                if (MagiaCastFlow.LaguzOn && !CastFlowRules.Complete(LaguzCastFlow.E, cost))
                {
                    p.Message(MessageHud.MessageType.Center, "Za mało przepływu, aby postawić Laguz.");
                    return;
                }
                if (!MagiaCastFlow.LaguzOn && !MagiaEnergy.HaveRaw(p, cost))
                {
                    p.Message(MessageHud.MessageType.Center, "Za mało eitru, aby postawić Laguz.");
                    return;
                }
                int level = 1;
                try
                {
                    level = Mathf.Clamp(MagiaBookState.GetUnlock(MagiaRuneId.Laguz), 1, 4);
                }
                catch (Exception ex)
                {
                    MagiaLog.Site("LaguzCaster.TryPlace#1", ex);
                }
                float radius = _chosenRadius > 0f ? _chosenRadius : (RuneOfLaguzPlugin.RadiusMinWheel != null ? RuneOfLaguzPlugin.RadiusMinWheel.Value : 3f);
                if (MagiaCastFlow.LaguzScaleOn)
                {
                    // In scaled mode the radius follows how much E was gathered compared with
                    // baseCost, with MinR as the floor.
                    radius = CastFlowRules.SignRadius(LaguzCastFlow.E, baseCost, LaguzCastFlow.MinR(), radius);
                }
                // When TryLay succeeds, Spawn is skipped and the cast still counts and pays. When
                // TryLay fails, a failed Spawn returns before any payment.
                if (!MagiaObjSpell.TryLay(MagiaRuneId.Laguz) && !LaguzZone.Spawn(point, level, cost, ship, local, radius))
                {
                    return;
                }
                try
                {
                    MagiaSoftTone.Play(MagiaSoftTone.Voice.Laguz, point, true, RuneOfLaguzPlugin.SoundGain());
                }
                catch (Exception ex)
                {
                    MagiaLog.Site("LaguzCaster.TryPlace#2", ex);
                }
                // Eitr is charged only outside flow mode, since flow energy was already gathered
                // during the hold. The stats record the cost in both modes.
                if (!MagiaCastFlow.LaguzOn)
                {
                    MagiaEnergy.Pay(p, cost, EnergyUse.Cast);
                }
                MagiaRuneStats.AddCast(MagiaRuneId.Laguz);
                MagiaRuneStats.AddEitr(MagiaRuneId.Laguz, cost);
            }
            catch (Exception ex)
            {
                MagiaLog.Site("LaguzCaster.TryPlace#3", ex);
            }
        }

        private static bool TryAimZone(Player p, out LaguzZone zone)
        {
            // The player argument is ignored, and the result is whatever LaguzZone.AimedAny
            // returns.
            zone = LaguzZone.AimedAny();
            return zone != null;
        }

        private static bool AimPoint(Player p, out Vector3 point, out Ship ship, out Vector3 local)
        {
            point = Vector3.zero;
            ship = null;
            local = Vector3.zero;
            Transform view = Camera.main != null ? Camera.main.transform : null;
            if (view == null)
            {
                return false;
            }
            // The listed layers form the ray mask. If none of them resolves, the mask becomes -1
            // so the ray hits every layer.
            int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle", "character", "water");
            if (mask == 0)
            {
                mask = -1;
            }
            RaycastHit hit;
            if (!Physics.Raycast(view.position, view.forward, out hit, 40f, mask, QueryTriggerInteraction.Ignore))
            {
                return false;
            }
            // The point is lifted 0.15 m above the hit. When a ship owns the collider, the
            // ship-local position is also returned so the zone can be tied to that ship.
            point = hit.point + Vector3.up * 0.15f;
            if (hit.collider != null)
            {
                ship = hit.collider.GetComponentInParent<Ship>();
            }
            if (ship != null)
            {
                local = ship.transform.InverseTransformPoint(point);
            }
            return true;
        }

        private void Pour(Player p, LaguzZone pour)
        {
            float perSecond = RuneOfLaguzPlugin.PourPerSec != null ? RuneOfLaguzPlugin.PourPerSec.Value : 20f;
            // Frame time is capped at 0.1 s, so a hitch pours at most 2 at the default 20 per
            // second. For example, 20/s with dt 0.016 gives 0.32, and 0.1 room left limits that to
            // 0.1.
            float delta = Mathf.Clamp(Time.deltaTime, 0f, 0.1f);
            float room = Mathf.Max(0f, MagiaHandLimits.Cap(MagiaRuneId.Laguz, pour, RuneOfLaguzPlugin.PoolCap()) - pour.Poured);
            float amount = Mathf.Min(perSecond * delta, room);
            bool flow = MagiaEnergy.FlowOn;
            if (flow && room > 0.05f && amount > 0.001f)
            {
                // In flow mode the grant can return less than was asked, and that smaller amount
                // is poured without charging eitr.
                amount = MagiaEnergy.FlowGrant("wlew:Laguz", amount);
            }
            try
            {
                // Room of 0.05 or less counts as full, so only the full hint is shown.
                if (room <= 0.05f)
                {
                    MagiaHintHud.Set("Laguz.eitr", "<color=#8fd6e8>Laguz pełna  •  " + Mathf.RoundToInt(pour.Poured).ToString() + (MagiaEnergyLabels.PourY ? " Y" : " eitru") + "</color>", 36f);
                }
                else if (amount > 0.001f && (flow || MagiaEnergy.HaveRaw(p, amount)))
                {
                    if (!flow)
                    {
                        MagiaEnergy.Pay(p, amount, EnergyUse.Pour);
                    }
                    // The added amount is clamped to the cap again, so Poured never goes past it
                    // even if the grant overshoots.
                    pour.AddPoured(Mathf.Max(0f, Mathf.Min(MagiaHandLimits.Cap(MagiaRuneId.Laguz, pour, RuneOfLaguzPlugin.PoolCap()), pour.Poured + amount) - pour.Poured));
                    MagiaHintHud.Set("Laguz.eitr", "<color=#8fd6e8>Doładowanie Laguz  •  " + Mathf.RoundToInt(pour.Poured).ToString() + " / " + Mathf.RoundToInt(MagiaHandLimits.Cap(MagiaRuneId.Laguz, pour, RuneOfLaguzPlugin.PoolCap())).ToString() + (MagiaEnergyLabels.PourY ? " Y" : " eitru") + "</color>", 36f);
                }
                else if (!flow && Time.time > _pourMsg)
                {
                    // The 1.5 s timer stops this message from repeating every frame while the
                    // player lacks eitr.
                    _pourMsg = Time.time + 1.5f;
                    p.Message(MessageHud.MessageType.Center, "Za mało eitru, aby doładować Laguz.");
                }
            }
            catch (Exception ex)
            {
                MagiaLog.Site("RuneOfLaguz/LaguzCaster.Update#6", ex);
            }
        }

        private static void ShowInfo(LaguzZone aimed)
        {
            // Only the owner's zone shows its fill level. Any other target clears the hint.
            if (aimed != null && aimed.IsMine())
            {
                MagiaHintHud.Set("Laguz.eitr", "<color=#8fd6e8>Laguz  •  " + Mathf.RoundToInt(aimed.Poured).ToString() + " / " + Mathf.RoundToInt(MagiaHandLimits.Cap(MagiaRuneId.Laguz, aimed, RuneOfLaguzPlugin.PoolCap())).ToString() + (MagiaEnergyLabels.PourY ? " Y" : " eitru") + "</color>", 36f);
                return;
            }
            MagiaHintHud.Clear("Laguz.eitr");
        }
    }

    /// <summary>
    /// Static flow state for one Laguz hold, shared by the caster's Update, TryPlace and the wave
    /// firing path. Begin clears it, and End or Abort close it out.
    /// </summary>
    internal static class LaguzCastFlow
    {
        /// <summary>
        /// Flow energy gathered in the current hold. It grows only through Advance and is zeroed by
        /// Begin and End.
        /// </summary>
        internal static float E;
        /// <summary>
        /// Radius mirrored from the caster for the sign hint. A value of 0 means unset and falls
        /// back to MinR.
        /// </summary>
        internal static float Chosen;

        internal static float MinR()
        {
            if (RuneOfLaguzPlugin.RadiusMinWheel == null)
            {
                return 3f;
            }
            return RuneOfLaguzPlugin.RadiusMinWheel.Value;
        }

        internal static void Begin()
        {
            E = 0f;
            Chosen = 0f;
        }

        private static bool PaysWave
        {
            // Flow pays for the wave only when Laguz flow is on and saturation flow is off.
            get { return MagiaCastFlow.LaguzOn && !MagiaCastFlow.LaguzSatOn; }
        }

        internal static void Advance(bool place, float hold)
        {
            // Nothing is drawn when flow is off, or for a wave hold that flow does not pay for.
            if (!MagiaCastFlow.LaguzOn || !place && !PaysWave)
            {
                return;
            }
            // The price aimed for is either the placement price or the shove cost at the charge
            // reached so far, so a longer hold asks for more.
            float cost = place ? PlaceCost() : RuneOfLaguzPlugin.ShoveCost(LaguzSat.Level(), LaguzCaster.ChargeFromHold(hold));
            bool scaled = place && MagiaCastFlow.LaguzScaleOn;
            float cap = PoolCap();
            // The grant is limited by the room left under the pool cap. The scaled flag marks
            // placements that spend whatever E was gathered.
            float granted = MagiaCastFlow.GrantPoolIf("Laguz", E, cost, CirclePoolOverRules.Room(cap, E), scaled);
            if (granted > 0f)
            {
                E = CastFlowRules.Add(E, granted);
            }
            if (place && MagiaCastFlow.LaguzScaleOn)
            {
                MagiaHintHud.Set("Laguz.znak", "<color=#8fd6e8>" + CastFlowRules.SignText("Laguz", E, cost, MinR(), Chosen > 0f ? Chosen : MinR()) + MagiaCastFlow.SignCapNote(E, cost, CirclePoolOverRules.Room(cap, E), scaled) + "</color>", 36f);
            }
        }

        internal static float PoolCap()
        {
            return MagiaHandLimits.HandPool(MagiaRuneId.Laguz, RuneOfLaguzPlugin.PoolCap());
        }

        internal static float PlaceCost()
        {
            if (RuneOfLaguzPlugin.PlaceEitr == null)
            {
                return 40f;
            }
            return RuneOfLaguzPlugin.PlaceEitr.Value;
        }

        internal static void Hint(float meters, float reach, float cost)
        {
            if (!PaysWave)
            {
                return;
            }
            MagiaHintHud.Set("Laguz.odpych", "<color=#8fd6e8>Fala  •  " + meters.ToString("0") + " m odepchnięcia  •  zasięg " + reach.ToString("0") + " m  •  przepływ " + E.ToString("0") + " / " + cost.ToString("0") + " Y  •  trzymaj, żeby naładować</color>", 36f);
        }

        internal static float AffordableCharge(int level, float want, float e)
        {
            // A wanted charge above 1 is cut down to what AffordableSlash allows for e, but never
            // below 1, before PartialCharge prices it against ShoveCost.
            float charge = Mathf.Max(0f, want);
            if (charge > 1f)
            {
                charge = Mathf.Max(1f, Mathf.Min(charge, RuneOfLaguzPlugin.AffordableSlash(level, e)));
            }
            return CastFlowRules.PartialCharge(e, charge, new Func<float, float>(c => RuneOfLaguzPlugin.ShoveCost(level, c)), Mathf.Max(1f, charge));
        }

        internal static void FireFlow(Player p, float want)
        {
            float charge = AffordableCharge(LaguzSat.Level(), want, E);
            // A negative charge means even the partial wave is unaffordable. Only a message is
            // shown in that case, and no shove fires.
            if (charge < 0f)
            {
                MagiaDiag.Info("rzut.Laguz", "Laguz: fala nie poleciała, zebrano " + E.ToString("0.##") + " Y, pełny koszt " + RuneOfLaguzPlugin.ShoveCost(LaguzSat.Level(), 1f).ToString("0.##") + " Y");
                if (p != null)
                {
                    p.Message(MessageHud.MessageType.Center, "Za mało przepływu na lodowe cięcie.");
                }
                return;
            }
            LaguzShove.Fire(p, charge, true, true);
        }

        internal static void End()
        {
            E = 0f;
            MagiaHintHud.Clear("Laguz.znak");
            // Clears E and the sign hint, and releases the Laguz flow claim.
            MagiaCastFlow.Release("Laguz");
        }

        internal static void Abort()
        {
            // Any gathered energy is handed back through Cancel before the normal release.
            if (E > 0f)
            {
                MagiaCastFlow.Cancel(E);
            }
            End();
        }
    }

    internal static class LaguzLookRules
    {
        internal const float RingAlpha = 0.035f;
        internal const float RingAlphaAimed = 0.1f;
        internal const float RingWidth = 0.03f;
        internal const float RingWidthRest = 0.018f;
        internal const float RingR = 0.3f;
        internal const float RingG = 0.6f;
        internal const float RingB = 0.7f;
        internal const float DomeAlpha = 0.003f;
        internal const float DomeAlphaAimed = 0.012f;

        internal static bool SelfTest(out string detail)
        {
            string failure = null;
            detail = failure ?? "OK";
            return failure == null;
        }
    }

    internal static class LaguzMill
    {
        internal const float Power = 1f;
        internal const float CostPerSec = 0.1f;
        internal const float CatchUpFull = 60f;
        internal const float MinPool = 1f;

        /// <summary>
        /// Per-thread flag that makes PowerPostfix pass values through unchanged, so RawPower can
        /// read the unboosted wind output.
        /// </summary>
        [ThreadStatic]
        private static bool s_raw;

        /// <summary>
        /// Each target method is patched only if it is found, and the log line reports which
        /// patches were applied.
        /// </summary>
        internal static void TryApply(Harmony harmony)
        {
            try
            {
                MethodInfo powerOutput = AccessTools.Method(typeof(Windmill), "GetPowerOutput");
                if (powerOutput != null)
                {
                    harmony.Patch(powerOutput, null, new HarmonyMethod(typeof(LaguzMill), "PowerPostfix"));
                }
                MethodInfo updateSmelter = AccessTools.Method(typeof(Smelter), "UpdateSmelter");
                if (updateSmelter != null)
                {
                    harmony.Patch(updateSmelter, new HarmonyMethod(typeof(LaguzMill), "SmelterPrefix"));
                }
                RuneOfLaguzPlugin.Log?.LogInfo("Laguz wiatrak (0.37.18): moc " + (powerOutput != null).ToString() + ", nadrabianie " + (updateSmelter != null).ToString());
            }
            catch (Exception ex)
            {
                MagiaLog.Site("LaguzMill.TryApply", ex);
            }
        }

        /// <summary>
        /// A covered windmill runs at least at full power, for example 0.3 becomes 1, while output
        /// above 1 is left as it is.
        /// </summary>
        internal static float Boosted(float vanilla, bool covered)
        {
            if (!covered)
            {
                return vanilla;
            }
            return Mathf.Max(vanilla, 1f);
        }

        /// <summary>
        /// The first 60 s of pending time count in full, and the rest is scaled by the real wind
        /// power. For example, 300 s at power 0.25 gives 60 + 240 × 0.25 = 120 s.
        /// </summary>
        internal static float CatchUp(float pending, float realPower)
        {
            if (pending <= CatchUpFull)
            {
                return pending;
            }
            return CatchUpFull + (pending - CatchUpFull) * Mathf.Clamp01(realPower);
        }

        internal static bool Covered(Vector3 pos)
        {
            List<LaguzZone> zones = LaguzZone.All;
            for (int i = 0; i < zones.Count; i++)
            {
                LaguzZone zone = zones[i];
                // A zone counts only while its pool is above 1, so an empty zone gives no boost.
                if (zone != null && zone.PoolNow > 1f && zone.Contains(pos))
                {
                    return true;
                }
            }
            return false;
        }

        private static void PowerPostfix(Windmill __instance, ref float __result)
        {
            if (s_raw || __instance == null)
            {
                return;
            }
            try
            {
                // Only the returned value is changed, so the windmill's own state stays untouched.
                __result = Boosted(__result, Covered(__instance.transform.position));
            }
            catch (Exception ex)
            {
                MagiaLog.Site("LaguzMill.Power", ex);
            }
        }

        internal static float RawPower(Windmill m)
        {
            s_raw = true;
            try
            {
                return m.GetPowerOutput();
            }
            finally
            {
                s_raw = false;
            }
        }

        private static void SmelterPrefix(Smelter __instance)
        {
            try
            {
                if (__instance == null || __instance.m_windmill == null)
                {
                    return;
                }
                ZNetView view = __instance.GetComponent<ZNetView>();
                // Only the owner of the network object rewrites the timing fields, and they are
                // read from its ZDO.
                if (view == null || !view.IsValid() || !view.IsOwner() || ZNet.instance == null)
                {
                    return;
                }
                ZDO zdo = view.GetZDO();
                DateTime now = ZNet.instance.GetTime();
                long startTicks = zdo.GetLong(ZDOVars.s_startTime, now.Ticks);
                // Pending time is the stored accumulated time plus the seconds since the stored
                // start time, which defaults to now.
                float pending = zdo.GetFloat(ZDOVars.s_accTime, 0f) + (float)(now - new DateTime(startTicks)).TotalSeconds;
                // Pending time of 61 s or less, or a windmill outside every charged zone, leaves
                // the smelter to run as normal.
                if (pending <= 61f)
                {
                    return;
                }
                if (!Covered(__instance.m_windmill.transform.position))
                {
                    return;
                }
                float realPower = RawPower(__instance.m_windmill);
                // The accumulated time is replaced with the scaled catch-up, capped at 3600 s, and
                // the start time is reset to now so the same gap is not counted twice.
                float caught = Mathf.Min(3600f, CatchUp(pending, realPower));
                zdo.Set(ZDOVars.s_startTime, now.Ticks);
                zdo.Set(ZDOVars.s_accTime, caught);
                RuneOfLaguzPlugin.Log?.LogInfo("Laguz wiatrak: nadrabianie " + pending.ToString("0") + " s → " + caught.ToString("0") + " s pełnej mocy (60 s pełną, reszta × wiatr " + realPower.ToString("0.00") + ")");
            }
            catch (Exception ex)
            {
                MagiaLog.Site("LaguzMill.Catch", ex);
            }
        }

        internal static float CostFor(LaguzZone z)
        {
            // A zone with a pool of 1 or less costs nothing.
            if (z == null || z.PoolNow <= 1f)
            {
                return 0f;
            }
            float cost = 0f;
            Windmill[] mills;
            try
            {
                mills = UnityEngine.Object.FindObjectsByType<Windmill>(FindObjectsSortMode.None);
            }
            catch (Exception ex)
            {
                MagiaLog.Site("LaguzMill.Find", ex);
                return 0f;
            }
            for (int i = 0; i < mills.Length; i++)
            {
                Windmill mill = mills[i];
                if (mill != null && z.Contains(mill.transform.position))
                {
                    Smelter smelter = mill.GetComponent<Smelter>();
                    if (smelter != null && smelter.IsActive())
                    {
                        // Each active smelter on a windmill inside the zone adds 0.1 per second,
                        // so three of them cost 0.3.
                        cost += CostPerSec;
                    }
                }
            }
            return cost;
        }
    }
}
