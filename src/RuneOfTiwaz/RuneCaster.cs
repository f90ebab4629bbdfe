/*
 * Runs the Tiwaz rune for the local player once per frame. Update calls Tick, which resets
 * everything when there is no network, refreshes the dispel hint, the hover boundary and pouring
 * into an existing circle, and only then reads the attack button. Holding attack charges a shot;
 * pressing use during the hold switches the session to circle placement. Releasing either spawns a
 * SealZone through TryCast or fires TiwazShot. The session state (_charging, _placeCircle,
 * _charge, _area, _castE, _satE) is cleared by StopCharging, or by EndChargeSession, which leaves
 * the bar, the marker and _castE for the cast that follows. The static flags s_hintShown,
 * s_swallowRmb and SuppressUse show other code when block or use input belongs to the rune.
 */
using System;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace RuneOfTiwaz
{
    /// <summary>
    /// Obsługa trzymania runy Tiwaz: trzymanie ładuje pocisk, E przełącza na stawianie kręgu,
    /// a puszczenie rzuca. Wskaźnik pokazuje, gdzie stanie krąg, a kółko myszy zmienia jego wielkość.
    /// </summary>
    public class RuneCaster : UnityEngine.MonoBehaviour
    {
        // Napełnianie do postawienia - to liczony Eitr trzymany nim krąg powstanie.
        private float _castE;
        // Wyświetlany napis napełnienia.
        private string _poolText;
        // Epoka anulowania.
        private int _bookCancelEpoch;
        /// <summary>
        /// True from a press that passed CheckCanCast until release, cancel or a reset.
        /// MagiaCastBusy.Begin and End are kept paired with this flag.
        /// </summary>
        private bool _charging;
        // Puszczenie wybiera postawienie, gdy zostało włączone w trakcie trzymania.
        private bool _placeCircle;
        /// <summary>
        /// In shot mode this can grow past 1, since NextCharge only caps the circle. With cast flow
        /// on in placement mode it is overwritten each frame by the progress of _castE toward the
        /// cost.
        /// </summary>
        private float _charge;
        /// <summary>
        /// Set when the next charge step would pass the affordable maximum; passed to the bar.
        /// </summary>
        private bool _capped;
        /// <summary>
        /// Level clamped when the charge was pressed and used for the whole session. TryCast reads
        /// the level again from the rune.
        /// </summary>
        private int _chargeLevel;
        /// <summary>
        /// With -9999, CooldownRemaining starts at 0: -9999 + 0 - Time.time is negative and is
        /// clamped to 0.
        /// </summary>
        private float _lastCastTime = -9999f;
        /// <summary>
        /// Starting at -9999 lets the first throttled message pass.
        /// </summary>
        private float _lastMsgTime = -9999f;
        // Ładunek wielkości kręgu ustawiany kółkiem myszy.
        private float _area;
        /// <summary>
        /// Tick sets this to false on every early return. A button still held when input resumes
        /// therefore counts as a new press on the next frame.
        /// </summary>
        private bool _prevHeld;
        /// <summary>
        /// Cooldown stored together with _lastCastTime. CooldownRemaining adds the two.
        /// </summary>
        private float _lastCooldown;
        private readonly RadialChargeUI _ui = new RadialChargeUI();
        private readonly AimMarker _marker = new AimMarker();
        /// <summary>
        /// Layer mask built on the first TryAim; 0 means it is not built yet.
        /// </summary>
        private static int s_rayMask;
        private readonly MagiaRuniczna.DispelHintUI _hint = new MagiaRuniczna.DispelHintUI("RuneOfTiwaz");
        private readonly SurfaceRing _hoverRing = new SurfaceRing("HoverBoundary");
        /// <summary>
        /// Circle whose boundary ring is shown this frame, or null.
        /// </summary>
        private SealZone _hoverZone;
        /// <summary>
        /// Circle being poured into this frame, set only when UpdateSaturate reaches active
        /// pouring.
        /// </summary>
        private SealZone _saturating;
        /// <summary>
        /// Reset at the start of each UpdateSaturate. While true, charging, dispel and the idle
        /// hover hint step aside.
        /// </summary>
        private bool _wasSaturating;
        /// <summary>
        /// Cleared by EndEnemyPour, which does nothing unless this is true.
        /// </summary>
        private bool _enemyPouring;
        private Character _enemyPourTarget;
        private float _enemyPouredEitr;
        private float _enemyPourBleed;
        /// <summary>
        /// Shared buffer for RaycastNonAlloc in FindSealedAim. Hits past the 24th are not seen.
        /// </summary>
        private static readonly RaycastHit[] s_enemyHits = new RaycastHit[24];

        // Prywatne pole m_hovering gracza.
        private static AccessTools.FieldRef<Player, GameObject> s_hovering;

        // Stan podpowiedzi rozpuszczania Tiwaz.
        internal static bool s_hintShown;
        /// <summary>
        /// Set after a dispel, or while block is held with the hint shown. UpdateDispel clears it
        /// once block is released.
        /// </summary>
        internal static bool s_swallowRmb;
        /// <summary>
        /// Created on first need in UpdateChargeHum and reused afterwards.
        /// </summary>
        private AudioSource _hum;
        // Saturacja zebrana dla pocisku i chwila jej rozpoczęcia.
        private float _satE;
        /// <summary>
        /// Time of the last saturation reset. AdvanceSat waits 0.2 s after it while light throw is
        /// on.
        /// </summary>
        private float _satHoldAt;

        /// <summary>Sprawdza ładunki, odnowienie i Eitr przed rzutem.</summary>
        private bool CheckCanCast(Player p, int level, bool shot = false, bool start = false)
        {
            // The charge check applies only to a shot at release (start false). At the press,
            // start is true, so a charge can begin without spending. A null reason fails without a
            // message.
            if (shot && !start && !MagiaRuniczna.MagiaCharges.CanSpend("Tiwaz", out string why))
            {
                if (why != null) Msg(why, true);
                return false;
            }

            // Cooldown applies only to circle placement; a shot skips it.
            float cd = shot ? 0f : CooldownRemaining();
            if (cd > 0f)
            {
                Msg(string.Format("Tiwaz – odnowienie {0:0.0} s", cd), true);
                return false;
            }

            // The cost is taken at zero charge, which is the base cost. A shot costs nothing here
            // under saturation, because saturation is paid from flow.
            float cost = shot
                ? (MagiaRuniczna.MagiaEnergy.SatTiwazOn ? 0f : ShotReal(level, 0f))
                : RealCost(level, 0f);
            // With cast flow on, the circle is funded from _castE, so the player's Eitr is not
            // checked.
            if (!shot && MagiaRuniczna.MagiaCastFlow.TiwazOn) cost = 0f;
            if (cost > 0f && !MagiaRuniczna.MagiaEnergy.Have(p, cost))
            {
                // The message separates a cost above the player's cap, which can never be met,
                // from a temporary shortfall.
                if (MagiaRuniczna.MagiaEnergy.Cap(p) < cost)
                    Msg(string.Format("Za mało Eitru (potrzeba {0:0}, najwyżej {1:0})", cost, MagiaRuniczna.MagiaEnergy.Cap(p)), true);
                else
                    Msg(string.Format("Za mało Eitru (potrzeba {0:0}, masz {1:0})", cost, MagiaRuniczna.MagiaEnergy.Peek(p)), true);
                return false;
            }
            return true;
        }

        /// <summary>Stawia krąg Tiwaz w miejscu celowania.</summary>
        private bool TryCast(Player p, float charge)
        {
            // The rune is read again at release; if it was unequipped meanwhile, nothing is cast.
            ItemDrop.ItemData rune = GetEquippedRune(p);
            if (rune == null) return false;

            MagiaRuniczna.SharedRuneItemSetup.HardenItemInstance(rune);
            // Level comes from the current rune quality, not from _chargeLevel.
            int level = RuneOfTiwazPlugin.ClampLevel(rune.m_quality);

            // If MagiaObjSpell.TryLay succeeds, only a cast is counted. No zone is spawned here,
            // no Eitr is paid and no cooldown starts.
            if (MagiaRuniczna.MagiaObjSpell.TryLay(MagiaRuniczna.MagiaRuneId.Tiwaz))
            {
                MagiaRuniczna.MagiaRuneStats.AddCast(MagiaRuniczna.MagiaRuneId.Tiwaz);
                return true;
            }

            // With shot false this checks the cooldown and the base circle cost.
            if (!CheckCanCast(p, level)) return false;

            // A negative affordable charge fails. Under cast flow or a zero rate it is always 1.
            float affordable = AffordableCharge(p, level);
            if (affordable < 0f) return false;
            // The charge is clamped to 0..1 and then to what the player can afford. For example,
            // _area 0.8 with an affordable 0.5 casts at 0.5.
            charge = Mathf.Min(Mathf.Clamp01(charge), affordable);

            if (MagiaRuniczna.MagiaCastFlow.TiwazOn)
            {
                // PartialCharge lowers the charge to what the collected _castE covers. A negative
                // result is treated as failure.
                charge = MagiaRuniczna.CastFlowRules.PartialCharge(_castE, charge,
                    c => RuneOfTiwazPlugin.EitrCostFor(level, c), 1f);
                if (charge < 0f)
                {
                    Msg("Za mało przepływu na krąg", true);
                    return false;
                }
            }

            float cost = RuneOfTiwazPlugin.EitrCostFor(level, charge);
            // When the flow cannot cover the cost, the failure is only logged to diagnostics; the
            // player sees no message.
            if (MagiaRuniczna.MagiaCastFlow.TiwazOn && !MagiaRuniczna.CastFlowRules.Enough(_castE, cost))
            {
                MagiaRuniczna.MagiaDiag.Info("rzut.Tiwaz",
                    "Tiwaz: krąg nie powstał, zebrano " + _castE.ToString("0.##") + " z " + cost.ToString("0.##") + " Y");
                return false;
            }
            // Under cast flow the cost is set to zero, so Pay is skipped and the stats record 0.
            if (MagiaRuniczna.MagiaCastFlow.TiwazOn) cost = 0f;

            float radius = RadiusFor(level, charge);
            // GetCastPoint falls back to the player's position when the aim misses or lands out of
            // range.
            Vector3 point = GetCastPoint(p, level);
            try
            {
                // The starting pool comes from MagiaStartPool.Start with _castE. If the spawn
                // throws, the method returns before paying Eitr or starting the cooldown.
                SealZone.Spawn(point, radius,
                    MagiaRuniczna.MagiaStartPool.Start(100f, _castE, MagiaRuniczna.MagiaCastFlow.TiwazOn), level);
            }
            catch (Exception ex)
            {
                MagiaRuniczna.MagiaLog.Once(RuneOfTiwazPlugin.Log, "tiwaz.caster", "Błąd przy rzucaniu: " + ex, LogLevel.Error);
                Msg("Tiwaz zawiódł");
                return false;
            }

            // Eitr is paid only after the zone has spawned.
            if (cost > 0f) MagiaRuniczna.MagiaEnergy.Pay(p, cost, MagiaRuniczna.EnergyUse.Cast);
            MagiaRuniczna.SharedRuneItemSetup.HardenItemInstance(GetEquippedRune(p));
            _lastCastTime = Time.time;
            // A negative configured cooldown is clamped to 0.
            _lastCooldown = Mathf.Max(0f, RuneOfTiwazPlugin.CooldownFor(level));
            // The pool shown is computed again with the same arguments as the spawn.
            Msg(string.Format("Tiwaz · krąg {0:0.#} m · pula {1:0} eitr", radius,
                MagiaRuniczna.MagiaStartPool.Start(100f, _castE, MagiaRuniczna.MagiaCastFlow.TiwazOn)));
            MagiaRuniczna.MagiaRuneStats.AddCast(MagiaRuniczna.MagiaRuneId.Tiwaz);
            MagiaRuniczna.MagiaRuneStats.AddEitr(MagiaRuniczna.MagiaRuneId.Tiwaz, cost);
            return true;
        }

        internal static string FormatDuration(float seconds) => MagiaRuniczna.MagiaCasterKit.Duration(seconds);

        /// <summary>Raycast z kamery w podłoże; inRange mówi, czy trafienie mieści się w zasięgu runy.</summary>
        private static bool TryAim(Player p, int level, out RaycastHit hit, out bool inRange, out float camDist)
        {
            hit = default(RaycastHit);
            inRange = false;
            camDist = 0f;

            // The mask is built once and cached in the static field.
            if (s_rayMask == 0)
                s_rayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "vehicle");

            GameCamera cam = GameCamera.instance;
            float range = Mathf.Max(0f, RuneOfTiwazPlugin.RangeFor(level));
            // With no camera or a zero range there is no aim point, so callers hide the marker and
            // use the fallback.
            if (cam == null || range <= 0f) return false;

            Transform camT = cam.transform;
            Vector3 origin = p.transform.position;
            // Ray length is the camera-to-player distance plus 1.5 times the range plus 2 m, so
            // hits somewhat past the range are still found and shown as out of range. For example,
            // camera 4 m away and range 10 give 21 m.
            float maxDist = Vector3.Distance(camT.position, origin) + range * 1.5f + 2f;
            if (!Physics.Raycast(camT.position, camT.forward, out hit, maxDist, s_rayMask, QueryTriggerInteraction.Ignore))
                return false;

            camDist = hit.distance;
            // Range is measured from the player, not the camera, with 0.5 m slack; range 10
            // accepts hits up to 10.5 m away.
            inRange = Vector3.Distance(hit.point, origin) <= range + 0.5f;
            return true;
        }

        private void UpdateMarker(Player p, int level, float radius)
        {
            // A config switch hides the marker entirely.
            if (!RuneOfTiwazPlugin.ShowAimMarker.Value)
            {
                _marker.Hide();
                return;
            }
            if (TryAim(p, level, out RaycastHit hit, out bool inRange, out float camDist))
            {
                _marker.Show(hit.point, hit.normal, radius, inRange, camDist);
                return;
            }
            _marker.Hide();
        }

        private static Vector3 GetCastPoint(Player p, int level)
        {
            Vector3 fallback = p.transform.position;
            // A hit counts only when inRange is true; otherwise the circle is placed at the
            // player's feet.
            if (TryAim(p, level, out RaycastHit hit, out bool inRange, out float _) && inRange) return hit.point;
            return fallback;
        }

        private void AdvanceCastFlow(Player p)
        {
            // Runs only with cast flow on; otherwise _charge comes from AdvanceCharge alone.
            if (!MagiaRuniczna.MagiaCastFlow.TiwazOn) return;

            // The target is the configured cost for the wheel size _area at the session level, so
            // scrolling changes how much flow must be gathered.
            float need = RuneOfTiwazPlugin.EitrCostFor(_chargeLevel, _area);
            // GrantPool tops up _castE toward need, and _charge becomes its progress ratio.
            float got = MagiaRuniczna.MagiaCastFlow.GrantPool("Tiwaz", _castE, need, float.MaxValue);
            if (got > 0f) _castE = MagiaRuniczna.CastFlowRules.Add(_castE, got);
            _charge = MagiaRuniczna.CastFlowRules.Progress(_castE, need);
            _poolText = MagiaRuniczna.MagiaCastFlow.PoolText(_castE, need, float.MaxValue);
            // Flow is not limited by the player's Eitr, so capped is cleared.
            _capped = false;
        }

        /// <summary>
        /// A negative rate is clamped to 0, which makes every cost free.
        /// </summary>
        private static float EitrRate => Mathf.Max(0f, MagiaRuniczna.MagiaEnergy.Rate());

        /// <summary>
        /// Real circle cost is the configured cost times the current Eitr rate.
        /// </summary>
        private static float RealCost(int level, float charge) => RuneOfTiwazPlugin.EitrCostFor(level, charge) * EitrRate;

        private static float ShotReal(int level, float charge) => RuneOfTiwazPlugin.ShotCostFor(level, charge) * EitrRate;

        /// <summary>Największy ładunek kręgu, na który starczy Eitru.</summary>
        private static float AffordableCharge(Player p, int level)
        {
            // Flow funds the circle, so the full charge is allowed.
            if (MagiaRuniczna.MagiaCastFlow.TiwazOn) return 1f;
            if (EitrRate <= 0f) return 1f;
            // Otherwise MagiaEnergy.Afford works out the largest charge from the base and
            // per-charge cost.
            return MagiaRuniczna.MagiaEnergy.Afford(p, RuneOfTiwazPlugin.EitrBaseFor(level), RuneOfTiwazPlugin.EitrChargeFor(level));
        }

        /// <summary>Największy ładunek pocisku, na który starczy Eitru; -1 gdy brak nawet na podstawę.</summary>
        private static float AffordableShot(Player p, int level)
        {
            float rate = EitrRate;
            if (rate <= 0f) return 1f;

            // Current Eitr is converted into configured units by dividing by the rate, plus 0.01
            // slack. For example, rate 2 and 30 Eitr give 15.01; base 10 and per-charge 5 then
            // allow (15.01 - 10) / 5, about 1.0.
            float have = MagiaRuniczna.MagiaEnergy.Peek(p) / rate + 0.01f;
            float baseCost = RuneOfTiwazPlugin.ShotBaseFor(level);
            float perCharge = RuneOfTiwazPlugin.ShotChargeFor(level);
            if (have < baseCost) return -1f;
            // A zero per-charge cost leaves the shot unlimited once the base is covered.
            if (perCharge <= 0f) return float.MaxValue;
            return Mathf.Max(0f, (have - baseCost) / perCharge);
        }

        /// <summary>Krąg kończy się na pełnym ładunku, pocisk może ładować się dalej.</summary>
        internal static float NextCharge(float charge, float step, bool shot)
        {
            // The circle charge stops at 1; the shot charge is limited only by AffordableShot.
            if (!shot) return Mathf.Min(1f, charge + step);
            return charge + step;
        }

        private void AdvanceCharge(Player p, bool shot)
        {
            // In saturation mode the shot charge comes from collected saturation, not from time.
            if (shot && MagiaRuniczna.MagiaEnergy.SatTiwazOn)
            {
                AdvanceSat(p);
                return;
            }

            // Charge time has a floor of 0.1 s. Each frame adds deltaTime divided by it, so a
            // charge time of 2 fills one unit in 2 s.
            float chargeTime = Mathf.Max(0.1f, RuneOfTiwazPlugin.ChargeTime.Value);
            float next = NextCharge(_charge, Time.deltaTime / chargeTime, shot);
            float max = shot ? AffordableShot(p, _chargeLevel) : AffordableCharge(p, _chargeLevel);
            // A negative max, meaning even the base is unaffordable, becomes 0. The charge then
            // stays at 0 and is reported as capped.
            if (max < 0f) max = 0f;
            _capped = next > max + 0.0001f;
            _charge = Mathf.Min(next, max);
        }

        private void ApplyWheelSize(Player p)
        {
            if (RuneOfTiwazPlugin.WheelSizesCircle == null || !RuneOfTiwazPlugin.WheelSizesCircle.Value) return;

            // Each frame reads a notch count from TiwazWheelBlock; 0 means no scroll.
            int notch = TiwazWheelBlock.ReadNotch();
            if (notch == 0) return;

            // Uses a step of 0.1 when the config entry is missing.
            float step = RuneOfTiwazPlugin.WheelSizeStep != null ? RuneOfTiwazPlugin.WheelSizeStep.Value : 0.1f;
            float max = AffordableCharge(p, _chargeLevel);
            if (max < 0f) max = 0f;
            // For example, _area 0.3, two notches and step 0.1 give 0.5, which is then clamped to
            // 0..affordable.
            _area = Mathf.Clamp(_area + notch * step, 0f, max);
        }

        private static float RadiusFor(int level, float charge)
        {
            // The plugin radius for this charge is passed through MagiaHandLimits.Radius for Tiwaz
            // at this level.
            return MagiaRuniczna.MagiaHandLimits.Radius(MagiaRuniczna.MagiaRuneId.Tiwaz, level, RuneOfTiwazPlugin.RadiusForCharge(level, charge));
        }

        private void StopCharging()
        {
            // Full reset. Unlike EndChargeSession it also clears _castE and hides the bar and the
            // marker at once.
            EndEnemyPour();
            // End is called only when a session is active, so it stays paired with Begin.
            if (_charging) MagiaRuniczna.MagiaCastBusy.End();
            _charging = false;
            _placeCircle = false;
            _satE = 0f;
            _satHoldAt = Time.time;
            _castE = 0f;
            MagiaRuniczna.MagiaCastFlow.Release("Tiwaz");
            MagiaRuniczna.MagiaHintHud.Clear("Tiwaz.pocisk");
            TiwazShot.HideCharge();
            _ui.HideImmediate();
            _marker.Hide();
            MagiaRuniczna.MagiaPlaceRing.Hide("Tiwaz");
        }

        /// <summary>Kończy ładowanie, ale zostawia pasek, wskaźnik i zebrany przepływ dla rzutu.</summary>
        private void EndChargeSession()
        {
            // Leaves _castE, the bar and the marker in place, so TryCast can still read the flow
            // and the bar can play Cast or Cancel. _castE is cleared at the next press or by
            // StopCharging.
            if (_charging) MagiaRuniczna.MagiaCastBusy.End();
            _charging = false;
            _placeCircle = false;
            _satE = 0f;
            _satHoldAt = Time.time;
            MagiaRuniczna.MagiaCastFlow.Release("Tiwaz");
            MagiaRuniczna.MagiaHintHud.Clear("Tiwaz.pocisk");
            TiwazShot.HideCharge();
            MagiaRuniczna.MagiaPlaceRing.Hide("Tiwaz");
        }

        private void ShowPlaceRing(Player p, int level, float radius, string key, Color color)
        {
            // The ring ignores range and is shown at any ray hit; it is hidden when the ray
            // misses.
            if (TryAim(p, level, out RaycastHit hit, out bool _, out float _))
            {
                MagiaRuniczna.MagiaPlaceRing.Show(key, hit.point, radius, color);
                return;
            }
            MagiaRuniczna.MagiaPlaceRing.Hide(key);
        }

        /// <summary>Buczenie przy ładowaniu i wlewaniu; głośność i wysokość rosną z napełnieniem.</summary>
        private void UpdateChargeHum()
        {
            // The hum plays while charging or pouring. Fill is _charge, or the poured amount over
            // the pool for full radius, with a divisor of at least 1.
            bool active = _charging || _wasSaturating;
            float fill = _charging
                ? Mathf.Clamp01(_charge)
                : _saturating != null
                    ? Mathf.Clamp01(_saturating.PouredEitr / Mathf.Max(1f, RuneOfTiwazPlugin.PoolForFullRadius(_saturating.Level)))
                    : 0f;
            // Volume scales from 0.55 to 1.0 of 0.28 times the sound volume. For example, fill 0.5
            // gives 0.775 x 0.28, about 0.22 of the sound volume.
            float target = active ? 0.28f * RuneSounds.Volume * (0.55f + 0.45f * fill) : 0f;

            if (_hum == null)
            {
                // The source is created only when sound is needed and a scene exists.
                if (target <= 0f || ZNetScene.instance == null) return;
                _hum = RuneSounds.CreateSource(gameObject, false, 1f, 10f);
                _hum.clip = RuneSounds.Get(RuneSounds.Kind.ChargeLoop);
                _hum.loop = true;
                _hum.volume = 0f;
            }

            // Volume moves at 1/0.25 per second while active and 1/0.15 per second when fading
            // out, so a change of 0.2 takes about 0.05 s up or 0.03 s down.
            _hum.volume = Mathf.MoveTowards(_hum.volume, target, Time.deltaTime / (active ? 0.25f : 0.15f));
            // Pitch goes from 0.8 at empty to 1.25 at full.
            _hum.pitch = 0.8f + 0.45f * Mathf.Clamp01(fill);

            if (_hum.volume > 0.0005f)
            {
                // Playback starts or stops around a small volume threshold, so a silent source
                // does not keep playing.
                if (!_hum.isPlaying && _hum.clip != null) _hum.Play();
            }
            else if (_hum.isPlaying)
            {
                _hum.Stop();
            }
        }

        /// <summary>Blok jest wstrzymany, gdy widać podpowiedź rozpuszczania albo RMB jest połykany.</summary>
        internal static bool SuppressBlock => s_hintShown || s_swallowRmb;
        /// <summary>Runa przejmuje przycisk użycia.</summary>
        public static bool SuppressUse { get; private set; }

        internal static bool WouldConsumeUse(Player p)
        {
            // Only the local player's input is ever claimed.
            if (p == null || p != Player.m_localPlayer) return false;
            if (SuppressUse) return true;
            // Use is claimed while use is held over a pourable Tiwaz circle.
            return FindSaturateTarget(p) != null && UseHeld();
        }

        /// <summary>Czy trzymany jest przycisk użycia.</summary>
        private static bool UseHeld() => ZInput.GetButton("Use") || ZInput.GetButton("JoyUse");

        /// <summary>Czy gracz przyjmuje teraz wejście.</summary>
        private static bool PlayerTakesInput(Player p) => MagiaRuniczna.MagiaCasterKit.TakesInput(p);

        internal static ItemDrop.ItemData GetEquippedRune(Player p) => MagiaRuniczna.MagiaCasterKit.Equipped(p, RuneOfTiwazPlugin.IsRune);

        /// <summary>Czy runa właśnie jest założona.</summary>
        internal static bool IsRuneEquipped(Player p) => GetEquippedRune(p) != null;

        /// <summary>Ile sekund jeszcze trwa odnowienie, 0 gdy gotowe.</summary>
        private float CooldownRemaining()
        {
            // For example, a cast at 10 s with a 5 s cooldown leaves 3 s at 12 s.
            return Mathf.Max(0f, _lastCastTime + _lastCooldown - Time.time);
        }

        private void Msg(string text, bool throttle = false)
        {
            // Throttled messages are dropped within 0.75 s of the last message. Unthrottled
            // messages also reset this timer.
            if (throttle && Time.time - _lastMsgTime < 0.75f) return;

            _lastMsgTime = Time.time;
            Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, text);
            // The diagnostic key includes the text, so each distinct message is logged under its
            // own key.
            MagiaRuniczna.MagiaDiag.Info("msg." + text, "RuneOfTiwaz: " + text);
        }

        private void Update()
        {
            try
            {
                // Tick runs first, so the hum and the UI ticks see this frame's state.
                Tick();
                UpdateChargeHum();
                _ui.Tick();
                _marker.Tick();
                _hint.Tick();
                _hoverRing.Tick();
            }
            catch (Exception ex)
            {
                // Błąd rzucania nie może zostawić paska ani podpowiedzi rozpuszczania przyklejonych do ekranu.
                try { StopCharging(); } catch (Exception cx) { MagiaRuniczna.MagiaLog.Site("RuneOfTiwaz.RuneCaster.Update#stop", cx); try { EndChargeSession(); } catch (Exception ex2) { MagiaRuniczna.MagiaLog.Site("RuneOfTiwaz.RuneCaster.Update#end", ex2); } }
                // Static flags are cleared so that block and use do not stay suppressed after an
                // error.
                s_hintShown = false;
                s_swallowRmb = false;
                try { _hint.HideImmediate(); _hoverRing.HideImmediate(); } catch (Exception hx) { MagiaRuniczna.MagiaLog.Site("RuneOfTiwaz.RuneCaster.Update#hide", hx); }
                _hoverZone = null;
                _saturating = null;
                _wasSaturating = false;
                // Logged once under a fixed key, so repeated errors do not flood the log.
                MagiaRuniczna.MagiaLog.Once(RuneOfTiwazPlugin.Log, "tiwaz.caster", "Błąd w obsłudze runy: " + ex, LogLevel.Error);
            }
            // Kółko myszy zmienia wielkość kręgu przy stawianiu albo nad własnym kręgiem.
            TiwazWheelBlock.Consume = (_charging && _placeCircle || AimedOwn(MagiaRuniczna.RuneCircleCore.CircleKind.Tiwaz))
                && RuneOfTiwazPlugin.WheelSizesCircle != null
                && RuneOfTiwazPlugin.WheelSizesCircle.Value;
        }

        private void Tick()
        {
            // Nothing runs until a local player exists.
            if (Player.m_localPlayer == null) return;

            // Rzut z księgi przerywa ładowanie Tiwaz.
            if (_bookCancelEpoch != MagiaRuniczna.MagiaBookCastGate.Epoch)
            {
                // Any change of the book-cast epoch stops the current charge once and records the
                // new epoch.
                _bookCancelEpoch = MagiaRuniczna.MagiaBookCastGate.Epoch;
                try { StopCharging(); } catch (Exception cx) { MagiaRuniczna.MagiaLog.Site("RuneCaster.L254", cx); try { EndChargeSession(); } catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("RuneOfTiwaz/RuneCaster.Tick#1", ex); } }
            }

            Player p = Player.m_localPlayer;
            // Without a network instance, every session, hint, ring and pour is cleared.
            if (p == null || ZNet.instance == null)
            {
                StopCharging();
                _prevHeld = false;
                ResetDispel();
                _hoverZone = null;
                _hoverRing.HideImmediate();
                _saturating = null;
                _wasSaturating = false;
                EndEnemyPour();
                return;
            }

            // Input counts only when the player takes input, is not building, is alive and has no
            // radial menu open.
            bool canAct = PlayerTakesInput(p) && !p.InPlaceMode() && !p.IsDead() && !Hud.InRadial();

            // Podpowiedź i podgląd granic wymagają księgi w ręce.
            if (_charging)
            {
                // While charging, the dispel hint is hidden.
                s_hintShown = false;
                _hint.Set(false);
            }
            else
            {
                // Dispel needs the book in hand as well as input.
                UpdateDispel(p, canAct && MagiaRuniczna.MagiaBookAccess.InHandForInput(p));
            }
            // The boundary ring is shown only with the book in hand and no charge running.
            UpdateHoverBoundary(canAct && !_charging && MagiaRuniczna.MagiaBookAccess.InHandForInput(p));

            // Runs before the charge handling, so _wasSaturating already reflects this frame when
            // it is checked below.
            UpdateSaturate(p, canAct && !_charging);

            // Trwające wlewanie we wrogi krąg przejmuje wejście.
            if (UpdateEnemyPour(p, canAct && !_charging && !_wasSaturating)) { _prevHeld = false; return; }

            // Without the rune, any session is dropped.
            ItemDrop.ItemData rune = GetEquippedRune(p);
            if (rune == null) { StopCharging(); _prevHeld = false; return; }

            MagiaRuniczna.SharedRuneItemSetup.HardenItemInstance(rune);
            // Durability is set back to its maximum every frame.
            float max = rune.GetMaxDurability();
            if (rune.m_durability < max) rune.m_durability = max;

            // Bez wejścia gracza ładowanie zostaje przerwane.
            if (!canAct) { StopCharging(); _prevHeld = false; return; }

            // Podczas wlewania runa nie ładuje.
            if (_wasSaturating) { _prevHeld = false; return; }

            // The alternate key is optional; KeyCode.None disables it.
            KeyCode alt = RuneOfTiwazPlugin.AltKey.Value;
            bool held = ZInput.GetButton("Attack") || ZInput.GetButton("JoyAttack")
                        || (alt != KeyCode.None && ZInput.GetKey(alt));
            // A press is the first frame of a hold.
            bool pressed = held && !_prevHeld;
            _prevHeld = held;

            // Blok w trakcie ładowania anuluje rzut.
            bool block = ZInput.GetButtonDown("Block") || ZInput.GetButtonDown("JoyBlock");

            if (_charging)
            {
                // The switch to placement is one-way until the session ends.
                if (MagiaRuniczna.MagiaBeam.UseDown()) _placeCircle = true;

                // Gdy trzymanie przejdzie w stawianie kręgu, zebrana saturacja trafia do przepływu rzutu.
                if (_placeCircle && _satE > 0f && MagiaRuniczna.MagiaCastFlow.TiwazOn)
                {
                    // Saturation collected for the shot is moved into the circle's flow once, then
                    // zeroed so it is not added twice.
                    _castE = MagiaRuniczna.CastFlowRules.Add(_castE, _satE);
                    _satE = 0f;
                    _satHoldAt = Time.time;
                }

                if (block)
                {
                    // Cancel returns collected saturation and flow through their own calls before
                    // the session ends.
                    if (_satE > 0f) MagiaRuniczna.MagiaEnergy.FlowBoostStart();
                    if (_castE > 0f) MagiaRuniczna.MagiaCastFlow.Cancel(_castE);
                    EndChargeSession();
                    _ui.Cancel();
                    _marker.Hide();
                    Msg("Anulowano");
                    return;
                }

                if (!held)
                {
                    // These values are copied first, because EndChargeSession clears _satE and
                    // _placeCircle.
                    float area = _area;
                    float charge = _charge;
                    int chargeLevel = _chargeLevel;
                    float shotSat = _satE;
                    bool shotMode = MagiaRuniczna.MagiaEnergy.SatTiwazOn;
                    bool place = _placeCircle;
                    MagiaRuniczna.MagiaDiag.Info("rel.RuneOfTiwaz", "RuneOfTiwaz: puszczenie, krąg=" + place);
                    // Placement always uses the Old kind; a shot asks MagiaLightThrow, giving it
                    // whether saturation can fire.
                    MagiaRuniczna.LightKind lightKind = place
                        ? MagiaRuniczna.LightKind.Old
                        : MagiaRuniczna.MagiaLightThrow.Kind(shotMode, shotMode && SatCanFire(shotSat, chargeLevel), "Tiwaz");
                    EndChargeSession();
                    if (place)
                    {
                        // The circle size comes from _area, the wheel value, not from the held
                        // charge.
                        if (TryCast(p, area))
                        {
                            _ui.Cast();
                            _marker.Flash();
                            return;
                        }
                        _ui.Cancel();
                        _marker.Hide();
                        return;
                    }

                    // When the light kind needs no charge, start is true and the charge check is
                    // skipped. In saturation mode the shot also needs either the Light kind or
                    // enough saturation to fire.
                    if (CheckCanCast(p, chargeLevel, true, !MagiaRuniczna.LightThrowRules.NeedsCharge(lightKind))
                        && (!shotMode || lightKind == MagiaRuniczna.LightKind.Light || SatCanFire(shotSat, chargeLevel))
                        && TiwazShot.Fire(p, chargeLevel, MagiaRuniczna.MagiaLightThrow.Charge(lightKind, charge), shotMode))
                    {
                        // A charge is spent only after a successful fire, and only for kinds that
                        // spend one.
                        if (MagiaRuniczna.LightThrowRules.SpendsCharge(lightKind)) MagiaRuniczna.MagiaCharges.TrySpend("Tiwaz", out _);
                        _ui.Cast();
                        _marker.Hide();
                        return;
                    }
                    _ui.Cancel();
                    _marker.Hide();
                    return;
                }

                // Placement per frame: time charge, then wheel size, then flow. The flow step
                // overwrites _charge with its own progress.
                if (_placeCircle)
                {
                    TiwazShot.HideCharge();
                    MagiaRuniczna.MagiaHintHud.Clear("Tiwaz.pocisk");
                    AdvanceCharge(p, false);
                    ApplyWheelSize(p);
                    AdvanceCastFlow(p);
                    // The radius follows _area, so the marker shows the wheel-chosen size.
                    float r = RadiusFor(_chargeLevel, _area);
                    _ui.ShotPayment = !_placeCircle && MagiaRuniczna.MagiaLightThrow.On && MagiaRuniczna.MagiaEnergy.SatTiwazOn ? MagiaRuniczna.MagiaLightThrow.Payment(_satE) : null;
                    _ui.PoolText = MagiaRuniczna.MagiaCastFlow.TiwazOn ? _poolText : null;
                    // The bar shows the real circle cost for _area.
                    _ui.SetCharge(_charge, r, RealCost(_chargeLevel, _area), _capped);
                    UpdateMarker(p, _chargeLevel, r);
                    ShowPlaceRing(p, _chargeLevel, r, "Tiwaz", RuneVisual.RingColor);
                }
                else
                {
                    AdvanceCharge(p, true);
                    _marker.Hide();
                    MagiaRuniczna.MagiaPlaceRing.Hide("Tiwaz");
                    // A shot has no radius, so the bar shows the rune's range instead.
                    float r = RuneOfTiwazPlugin.RangeFor(_chargeLevel);
                    // The displayed duration is the shot cost divided by 3, at least 1 s; a cost
                    // of 12 shows 4.0 s.
                    float dur = Mathf.Max(1f, RuneOfTiwazPlugin.ShotCostFor(_chargeLevel, _charge) / 3f);
                    _ui.ShotPayment = !_placeCircle && MagiaRuniczna.MagiaLightThrow.On && MagiaRuniczna.MagiaEnergy.SatTiwazOn ? MagiaRuniczna.MagiaLightThrow.Payment(_satE) : null;
                    // In saturation mode the bar shows collected saturation; otherwise it shows
                    // the real shot cost.
                    _ui.SetCharge(_charge, r, MagiaRuniczna.MagiaEnergy.SatTiwazOn ? _satE : ShotReal(_chargeLevel, _charge), _capped);
                    // With cast presentation off under saturation, the visual charge comes from
                    // smoothed saturation.
                    TiwazShot.ShowCharge(p, _chargeLevel, MagiaRuniczna.MagiaCastPresentation.Enabled ? _charge : MagiaRuniczna.MagiaEnergy.SatTiwazOn ? SatVisualCharge(_satE, _chargeLevel) : _charge);
                    MagiaRuniczna.MagiaHintHud.Set("Tiwaz.pocisk", "<color=#C090F0>Pocisk ciężaru  •  " + r.ToString("0") + " m"
                        + "  •  " + dur.ToString("0.0") + " s efektu  •  E stawia krąg</color>", 36f);
                }
            }
            else
            {
                // When no charge is running, the wheel resizes an aimed Tiwaz circle.
                NudgeStanding(MagiaRuniczna.RuneCircleCore.CircleKind.Tiwaz);
                if (!pressed) return;

                int level = RuneOfTiwazPlugin.ClampLevel(rune.m_quality);
                // Hold charges a ready cycle, so it does not begin while Eitr is missing.
                if (!CheckCanCast(p, level, true, true)) return;

                // A new session resets all charge, flow, saturation and size values.
                _charging = true;
                _placeCircle = false;
                MagiaRuniczna.MagiaCastBusy.Begin();
                _charge = 0f;
                _satE = 0f;
                _satHoldAt = Time.time;
                _castE = 0f;
                _capped = false;
                _area = 0f;
                _chargeLevel = level;

                // The bar opens only when enabled, with the range and base shot cost.
                if (RuneOfTiwazPlugin.ShowChargeBar.Value)
                {
                    _ui.Begin();
                    _ui.ShotPayment = !_placeCircle && MagiaRuniczna.MagiaLightThrow.On && MagiaRuniczna.MagiaEnergy.SatTiwazOn ? MagiaRuniczna.MagiaLightThrow.Payment(_satE) : null;
                    _ui.SetCharge(0f, RuneOfTiwazPlugin.RangeFor(level), ShotReal(level, 0f), false);
                }
            }
        }

        /// <summary>Czy kursor wskazuje krąg danego rodzaju, gdy księga jest w ręce.</summary>
        private static bool AimedOwn(MagiaRuniczna.RuneCircleCore.CircleKind kind)
        {
            try
            {
                // Circles count as aimed only with the book in hand for input.
                if (!MagiaRuniczna.MagiaBookAccess.InHandForInput(Player.m_localPlayer)) return false;
                return MagiaRuniczna.CircleAimHover.TryGetAimedCircle(out var k, out int _, out Vector3 _) && k == kind;
            }
            catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("RuneCaster.L215", ex); return false; }
        }

        /// <summary>Krok koła poza ładowaniem - tylko gdy kursor stoi dokładnie na tym kręgu.</summary>
        private static void NudgeStanding(MagiaRuniczna.RuneCircleCore.CircleKind kind)
        {
            // Resizing needs the cursor on a circle of this kind.
            if (!MagiaRuniczna.CircleAimHover.TryGetAimedCircle(out MagiaRuniczna.RuneCircleCore.CircleKind k, out int id,
                    out Vector3 _)) return;
            if (k != kind) return;
            int notch = TiwazWheelBlock.ReadNotch();
            if (notch == 0) return;
            // Searches by instance id; only the first matching zone is nudged.
            for (int i = 0; i < SealZone.s_all.Count; i++)
            {
                SealZone z = SealZone.s_all[i];
                if (z != null && z.GetInstanceID() == id) { z.TryNudgeRadius(notch); return; }
            }
        }

        private void UpdateHoverBoundary(bool canShow)
        {
            // Hovering needs both the canShow condition and the config switch.
            SealZone hovered = canShow && RuneOfTiwazPlugin.ShowBoundaryOnHover.Value
                ? FindHoveredZone(_hoverZone)
                : null;
            _hoverZone = hovered;
            if (hovered != null)
            {
                var color = RuneVisual.RingColor;
                _hoverRing.Show(
                    hovered.Center,
                    hovered.Radius,
                    MagiaRuniczna.RuneCircleCore.BoundaryAlpha(RuneOfTiwazPlugin.BoundaryAlpha.Value, 1f, 1f),
                    MagiaRuniczna.RuneCircleCore.BoundaryWidth(RuneOfTiwazPlugin.BoundaryWidth.Value),
                    color);

                // While pouring, UpdateSaturate owns the hint text.
                if (!_wasSaturating)
                {
                    string pour = MagiaRuniczna.RuneCircleCore.FormatIdlePour(
                        "Tiwaz",
                        "#C070FF",
                        hovered.PouredEitr,
                        hovered.Radius);
                    // With the dispel hint active, the pour line and the dispel prompt share one
                    // text.
                    if (s_hintShown)
                        _hint.SetText(pour + "  ·  " + MagiaRuniczna.RuneCircleCore.DispelHintNamed("Tiwaz"));
                    else
                        _hint.SetText(pour);
                    // The hint priority is the distance from the player to the circle's centre.
                    try { _hint.SetPriority(Vector3.Distance(Player.m_localPlayer.transform.position,
                        hovered.Center)); } catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("RuneCaster.UpdateHoverBoundary#1", ex); }
                    _hint.Set(true);
                }
            }
            else
            {
                _hoverRing.Hide();
                // The hint is hidden only when neither pouring nor the dispel hint needs it.
                if (!_wasSaturating && !s_hintShown) _hint.Set(false);
            }
        }

        private static SealZone FindHoveredZone(SealZone current)
        {
            // With no zones, the aim query is skipped.
            if (SealZone.s_all.Count == 0) return null;
            // Wspólna zasada, bez LINQ na każdej klatce.
            if (!MagiaRuniczna.CircleAimHover.TryGetAimedCircle(out var kind, out int id, out Vector3 _)) return null;
            // Only a Tiwaz circle qualifies; its instance id must match an active zone that is not
            // dispelling.
            if (kind != MagiaRuniczna.RuneCircleCore.CircleKind.Tiwaz) return null;
            foreach (SealZone z in SealZone.s_all)
                if (z != null && z.IsActive && !z.IsDispelling && z.GetInstanceID() == id) return z;
            return null;
        }

        // Odczyt prywatnego pola m_hovering gracza.
        private static GameObject HoverObject(Player p)
        {
            try
            {
                // The accessor is built on first use. Any failure is logged and gives null.
                if (s_hovering == null) s_hovering = AccessTools.FieldRefAccess<Player, GameObject>("m_hovering");
                return s_hovering(p);
            }
            catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("RuneCaster.L428", ex); return null; }
        }

        /// <summary>Saturate tylko to, co pod kursorem. Żadnego NearestOwn, bo wtedy
        /// dolewanie szłoby w miejsce, na które gracz nie patrzy.</summary>
        private static SealZone FindSaturateTarget(Player p)
        {
            // Pouring targets only the circle reported as pourable under the cursor.
            if (p == null || SealZone.s_all.Count == 0) return null;
            if (!MagiaRuniczna.MagiaCirclePour.TryGetPourable(p, out var kind, out int id)) return null;
            if (kind != MagiaRuniczna.RuneCircleCore.CircleKind.Tiwaz) return null;
            foreach (SealZone z in SealZone.s_all)
                if (z != null && z.IsActive && !z.IsDispelling && z.GetInstanceID() == id) return z;
            return null;
        }

        private void UpdateSaturate(Player p, bool canAct)
        {
            // Puszczenie E zwalnia blokadę kursora na kręgu Tiwaz.
            try
            {
                // Releasing use frees the cursor lock on a Tiwaz circle.
                if (!ZInput.GetButton("Use") && !ZInput.GetButton("JoyUse"))
                    MagiaRuniczna.CircleAimHover.UnlockHoverIfKind(MagiaRuniczna.RuneCircleCore.CircleKind.Tiwaz);
            }
            catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("RuneCaster.UpdateSaturate#1", ex); }

            // The previous frame's state is kept, then cleared, so pouring lasts only while this
            // frame reaches the active branch.
            bool wasActive = _wasSaturating;
            _wasSaturating = false;
            _saturating = null;

            if (!canAct)
            {
                // The bar is hidden only if pouring was showing it last frame.
                if (wasActive) _ui.HideImmediate();
                try { MagiaRuniczna.CircleAimHover.UnlockHoverIfKind(MagiaRuniczna.RuneCircleCore.CircleKind.Tiwaz); } catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("RuneCaster.UpdateSaturate#2", ex); }
                return;
            }

            SealZone target = FindSaturateTarget(p);
            if (target == null)
            {
                if (wasActive) _ui.HideImmediate();
                try { MagiaRuniczna.CircleAimHover.UnlockHoverIfKind(MagiaRuniczna.RuneCircleCore.CircleKind.Tiwaz); } catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("RuneCaster.UpdateSaturate#3", ex); }
                return;
            }
            // Without use held, the hint shows the circle's current pour.
            if (!UseHeld())
            {
                if (wasActive) _ui.HideImmediate();
                try { MagiaRuniczna.CircleAimHover.UnlockHoverIfKind(MagiaRuniczna.RuneCircleCore.CircleKind.Tiwaz); } catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("RuneCaster.UpdateSaturate#4", ex); }
                _hint.SetText(MagiaRuniczna.RuneCircleCore.FormatIdlePour("Tiwaz", "#C070FF", target.PouredEitr, target.Radius));
                _hint.Set(true);
                return;
            }

            _saturating = target;
            _wasSaturating = true;
            // The cursor is locked to this circle while pouring, so aim drift does not change the
            // target.
            try { MagiaRuniczna.CircleAimHover.LockHover(MagiaRuniczna.RuneCircleCore.CircleKind.Tiwaz, target.GetInstanceID()); } catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("RuneCaster.UpdateSaturate#5", ex); }
            float perSec = Mathf.Max(0f, RuneOfTiwazPlugin.SaturateEitrPerSec.Value);

            // Eitr cost per frame; for example, 10 per second at rate 1 and deltaTime 0.02 gives
            // 0.2.
            float cost = perSec * EitrRate * Time.deltaTime;

            float liveGain = 0f;
            // When flow is on, the gain comes from FlowGrant and the player's Eitr is not used.
            bool lit = MagiaRuniczna.MagiaEnergy.FlowOn;
            if (lit)
            {
                liveGain = MagiaRuniczna.MagiaEnergy.FlowGrant("wlew:Tiwaz", perSec * Time.deltaTime);
                cost = 0f;
            }

            // Pouring stops with a message and an unlock when the player cannot pay.
            if (cost > 0.0001f && !MagiaRuniczna.MagiaEnergy.Have(p, cost))
            {
                Msg("Za mało Eitru", true);
                _hint.Set(false);
                _ui.HideImmediate();
                try { MagiaRuniczna.CircleAimHover.UnlockHover(target.GetInstanceID()); } catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("RuneCaster.UpdateSaturate#6", ex); }
                return;
            }

            // Without flow, the gain is the configured rate times deltaTime.
            float gain = lit ? liveGain : perSec * Time.deltaTime;
            if (cost > 0.0001f)
            {
                // Payment and stats are recorded only when the player's Eitr was used.
                MagiaRuniczna.MagiaEnergy.Pay(p, gain, MagiaRuniczna.EnergyUse.Pour);
                MagiaRuniczna.MagiaRuneStats.AddEitr(MagiaRuniczna.MagiaRuneId.Tiwaz, gain);
            }

            MagiaRuniczna.MagiaPourFx.Local(target.transform, gain, 4);
            float newPoured = target.PouredEitr + gain;
            // The zone is updated only for a gain above 1e-4. The paid part is the gain only when
            // the player paid.
            if (newPoured > target.PouredEitr + 1E-4f) target.SetPouredPaid(newPoured, cost > 0.0001f ? gain : 0f);

            float r = target.Radius;
            // The bar fills relative to the pool for full radius at the circle's level.
            float capacity = RuneOfTiwazPlugin.PoolForFullRadius(target.Level);
            // The rate shown is the free flow rate, or the Eitr spent per second.
            float rate = lit ? MagiaRuniczna.MagiaEnergy.FlowFree : perSec * EitrRate;
            _hint.SetText(MagiaRuniczna.RuneCircleCore.FormatPourLive("Tiwaz", "#C070FF", newPoured, 0f, rate));
            _hint.Set(true);

            if (RuneOfTiwazPlugin.ShowChargeBar.Value)
            {
                if (!_ui.IsVisible) _ui.Begin();
                // For example, 50 poured with a capacity of 200 gives a bar at 0.25.
                float barFraction = Mathf.Clamp01(newPoured / Mathf.Max(1f, capacity));
                _ui.SetPour(barFraction, newPoured, r, r, rate);
            }
            else
            {
                _ui.HideImmediate();
            }
        }

        /// <summary>Gasi podpowiedź rozpuszczania i połykanie RMB.</summary>
        private void ResetDispel()
        {
            // Clears both static flags and hides the hint at once.
            s_hintShown = false; s_swallowRmb = false; _hint.HideImmediate();
        }

        private void UpdateDispel(Player p, bool canAct)
        {
            // RMB during saturation is topping up, not dispelling.
            if (_wasSaturating) return;    // RMB to przy saturacji dlewanie, nie rozpuszczanie

            // Held and pressed-this-frame are read separately for the hint logic below.
            bool blockHeld = ZInput.GetButton("Block") || ZInput.GetButton("JoyBlock");
            bool blockDown = ZInput.GetButtonDown("Block") || ZInput.GetButtonDown("JoyBlock");
            // Swallowing ends as soon as block is released.
            if (s_swallowRmb && !blockHeld) s_swallowRmb = false;

            // Krąg pod kursorem, który gracz może rozpuścić.
            SealZone hovered = canAct ? FindNearbyZone(p) : null;
            long playerId = p.GetPlayerID();
            // The hint turns on only for a circle this player may dispel. Block already held
            // before hovering does not turn it on; a fresh press or an already shown hint is
            // needed.
            if (hovered == null || !hovered.CanBeDispelledBy(playerId))
                s_hintShown = false;
            else if (!s_hintShown && blockHeld && !blockDown)
                s_hintShown = false;
            else
                s_hintShown = true;

            // 0 marks that no circle is hovered.
            int prompt = hovered != null ? hovered.GetInstanceID() : 0;
            // MagiaDispelHold tracks the hold for this prompt; when it reports ready, the circle
            // is asked to dispel.
            if (MagiaRuniczna.MagiaDispelHold.Ready("Tiwaz", prompt, s_hintShown, blockHeld, null))
            {
                hovered.RequestDispel(playerId);
                // Block stays swallowed until release, so the same hold does not also block.
                s_swallowRmb = true; s_hintShown = false;
                _hint.HideImmediate();
                // If the message call throws, Msg shows the text instead.
                try { Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, MagiaRuniczna.RuneCircleCore.DispelMessage); }
                catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("RuneCaster.L547", ex); Msg(MagiaRuniczna.RuneCircleCore.DispelMessage); }
                return;
            }

            // Blok jest połykany, póki gracz trzyma RMB przy widocznej podpowiedzi.
            if (s_hintShown && blockHeld) s_swallowRmb = true;

            // The hint text adds the pour line when a hovered Tiwaz circle is found.
            if (s_hintShown && !_wasSaturating)
            {
                SealZone pour = FindHoveredZone(null);
                if (pour != null)
                {
                    string line = MagiaRuniczna.RuneCircleCore.FormatIdlePour(
                        "Tiwaz",
                        "#C070FF",
                        pour.PouredEitr,
                        pour.Radius);
                    _hint.SetText(line + "  ·  " + MagiaRuniczna.RuneCircleCore.DispelHintNamed("Tiwaz"));
                    try { _hint.SetPriority(Vector3.Distance(p.transform.position,
                        pour.Center)); } catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("RuneCaster.UpdateDispel#1", ex); }
                    _hint.Set(true);
                }
                else
                {
                    _hint.SetText(MagiaRuniczna.RuneCircleCore.DispelHintNamed("Tiwaz"));
                    _hint.Set(true);
                }
            }
        }

        /// <summary>Krąg Tiwaz pod kursorem, do rozpuszczenia.</summary>
        private static SealZone FindNearbyZone(Player p)
        {
            // Uses the same pourable-circle lookup as FindSaturateTarget.
            if (p == null || SealZone.s_all.Count == 0) return null;
            if (!MagiaRuniczna.MagiaCirclePour.TryGetPourable(p, out var kind, out int id)) return null;
            if (kind != MagiaRuniczna.RuneCircleCore.CircleKind.Tiwaz) return null;
            foreach (SealZone z in SealZone.s_all)
                if (z != null && z.IsActive && !z.IsDispelling && z.GetInstanceID() == id) return z;
            return null;
        }

        private void AdvanceSat(Player p)
        {
            // With light throw on, saturation waits 0.2 s after each reset.
            if (MagiaRuniczna.MagiaLightThrow.On && Time.time - _satHoldAt <= 0.2f) return;
            // Requests the remainder up to 100000 in total, never a negative amount.
            float need = 100000f - _satE;
            if (need < 0f) need = 0f;
            float got = MagiaRuniczna.MagiaEnergy.FlowGrant("nasyc:Tiwaz", need);
            if (got > 0f) _satE += got;
            // The shot charge follows the total saturation collected.
            _charge = SatCharge(_satE, _chargeLevel);
            _capped = false;
        }

        /// <summary>Ładunek pocisku wynikający ze zgromadzonej saturacji Tiwaz.</summary>
        private static float SatCharge(float e, int level)
        {
            // Saturation power is scaled against the base shot cost, then converted to a charge
            // from the base and per-charge cost.
            return MagiaRuniczna.SaturationRules.ShotCharge(
                MagiaRuniczna.MagiaLightThrow.Power(
                    RuneOfTiwazPlugin.ShotBaseFor(level),
                    MagiaRuniczna.MagiaEnergy.SatPower(1, e)),
                RuneOfTiwazPlugin.ShotBaseFor(level),
                RuneOfTiwazPlugin.ShotChargeFor(level));
        }

        /// <summary>Ładunek do pokazania na ekranie, liczony z wygładzonej saturacji.</summary>
        private static float SatVisualCharge(float e, int level)
        {
            // Same conversion, applied to the smoothed saturation value.
            return SatCharge(MagiaRuniczna.MagiaEnergy.SatVisual(1, e), level);
        }

        private static bool SatCanFire(float e, int level)
        {
            // Firing needs saturation power that meets the base shot cost, as judged by
            // SaturationRules.CanFire.
            return MagiaRuniczna.SaturationRules.CanFire(
                MagiaRuniczna.MagiaEnergy.SatPower(1, e),
                RuneOfTiwazPlugin.ShotBaseFor(level));
        }

        /// <summary>Wlewanie we wrogi krąg jest wyłączone; kończy trwające i nie przejmuje wejścia.</summary>
        private bool UpdateEnemyPour(Player p, bool canAct)
        {
            // Runs every frame: clears SuppressUse, ends any pour and returns false, so Tick goes
            // on.
            SuppressUse = false;
            EndEnemyPour();
            return false;
        }

        private void EndEnemyPour()
        {
            // Does nothing unless a pour is running.
            if (!_enemyPouring) return;
            _enemyPouring = false;
            if (MagiaRuniczna.MagiaSealFlow.On) MagiaRuniczna.MagiaSealFlow.End();
            _enemyPourTarget = null;
            SuppressUse = false;
            try { MagiaRuniczna.MagiaHintHud.Clear("Tiwaz.pour"); } catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("RuneCaster.EndEnemyPour#1", ex); }
            try { _ui.Cancel(); } catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("RuneCaster.EndEnemyPour#2", ex); }
        }
        private static Character FindSealedAim(Player p, float range)
        {
            try
            {
                // Uses the game camera, falling back to Camera.main.
                Transform cam = GameCamera.instance != null ? GameCamera.instance.transform : Camera.main?.transform;
                if (cam == null) return null;
                int characterMask = MagiaRuniczna.MagiaCasterKit.AimCharacterMask;
                // The ray reaches range + 1 m; only character layers are tested.
                int count = Physics.RaycastNonAlloc(cam.position, cam.forward, s_enemyHits, range + 1f, characterMask, QueryTriggerInteraction.Ignore);
                Character best = null; float bestD = float.MaxValue;
                for (int i = 0; i < count; i++)
                {
                    Collider c = s_enemyHits[i].collider;
                    if (c == null) continue;
                    Character ch = c.GetComponentInParent<Character>();
                    // Skips the player, dead characters and characters without a Tiwaz seal.
                    if (ch == null || ch == p || ch.IsDead()) continue;
                    if (!SE_TiwazSeal.TryReadSeal(ch, out _, out _, out _)) continue;
                    float d = s_enemyHits[i].distance;
                    // Keeps the nearest sealed hit within range + 0.25 m.
                    if (d < bestD && d <= range + 0.25f) { bestD = d; best = ch; }
                }
                return best;
            }
            catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("RuneCaster.L687", ex); return null; }
        }
    }
}
