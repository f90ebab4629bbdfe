/*
 * Runs as the local player's per-frame controller for a summoning rune: each Update it reads
 * attack, block and use input, charges a spell while the attack button is held, and on release
 * spawns a chosen summon at the aimed ground point, paying energy and starting a cooldown. Three
 * cast paths share one TryCast: a direct cast that pays from current energy, a pending Hagalaz
 * cast that waits in PendTick for a flow to fund the cost, and a held Hagalaz flow that collects
 * energy while the button is held and casts on release. Both Hagalaz paths set _pendReplay and
 * _pendPos before calling TryCast, which then skips payment and uses that stored point. Alongside
 * casting, the same tick sends owned summons to attack, rally or hurry on E, and dismisses the
 * nearest owned summon on a held block button, publishing static flags that other code reads to
 * suppress blocking.
 */
using System;
using BepInEx.Logging;
using HarmonyLib;
using MagiaRuniczna;
using RuneOfLight;
using UnityEngine;

namespace RuneOfDanceMacabre
{
    /// <summary>
    /// Przyzywanie Dance Macabre. Trzymaj LPM, by naładować czar; puszczenie rzuca przywołanie w punkt celownika.
    /// Pasek ładowania pokazuje szarżę, koszt energii i czas życia przywołania.
    /// Czar Hagalaz: przywołanie czeka, aż przepływ energii zapłaci cały koszt (po czasie – z mniejszą szarżą).
    /// Hagalaz&amp;Othala: trzymany LPM zbiera wspólną porcję; puszczenie wypuszcza przywołanie z zebraną mocą.
    /// E nad wrogiem = atak; E nad ziemią = punkt zbiórki; szybkie podwójne E = przyspieszenie przywołań.
    /// Przytrzymany PPM przy własnym przywołańcu = odesłanie.
    /// </summary>
    public class RuneCaster : MonoBehaviour
    {
        // ========= Hagalaz&&Othala: 3 s bez postępu, najwyżej 60 s oczekiwania =========
        internal const float PendIdle = 3f, PendMax = 60f;
        /// <summary>
        /// Pending-cast state: _pendE is the energy collected so far toward _pendCost, _pendFull is
        /// the cost at full charge used to scale charge down on expiry, _pendStart and _pendProg
        /// time the PendMax and PendIdle limits, and _pendReplay tells TryCast that the cost is
        /// prepaid and the point is fixed.
        /// </summary>
        bool _pend, _pendReplay; float _pendE, _pendCost, _pendFull, _pendCharge, _pendStart, _pendProg;
        /// <summary>
        /// Selection and cast point are captured when the pending cast begins, so later scrolling
        /// or aiming does not change what appears or where.
        /// </summary>
        SummonKind _pendSel; Vector3 _pendPos;
        /// <summary>
        /// Compared each tick with MagiaBookCastGate.Epoch; any change stops charging once and
        /// stores the new value.
        /// </summary>
        int _bookCancelEpoch;

        /// <summary>
        /// True from the moment a hold passes the 0.25 s threshold until release, cancel or a
        /// reset.
        /// </summary>
        bool _charging;
        /// <summary>
        /// Charge fraction in 0..1, grown by AdvanceCharge over time or derived from collected
        /// energy in AdvanceHeldFlow.
        /// </summary>
        float _charge;
        /// <summary>
        /// Set when the time-based charge would exceed what the player can afford, so the bar can
        /// show the cap.
        /// </summary>
        bool _capped;
        /// <summary>
        /// Rune level captured when charging starts; cost, range and life shown during the charge
        /// use this value.
        /// </summary>
        int _chargeLevel;
        /// <summary>
        /// Previous frame's held state, used to detect the press edge.
        /// </summary>
        bool _prevHeld;
        /// <summary>
        /// Seconds of cooldown set by the last successful cast; added to _lastCastTime in
        /// CooldownRemaining.
        /// </summary>
        float _lastCooldown;
        int _typeIndex;
        SummonKind _selected;
        int _lastStars;                   // gwiazdki z ostatniego przywołania (0..2) – dla komunikatu HUD
        /// <summary>
        /// Starting far in the past makes the first cooldown check return zero.
        /// </summary>
        float _lastCastTime = -9999f;
        float _lastMsgTime = -9999f;
        /// <summary>
        /// Built lazily in TryAim; zero means the mask has not been created yet.
        /// </summary>
        static int s_rayMask;

        /// <summary>Połknięcie PPM po odesłaniu przywołańca.</summary>
        internal static bool s_swallowRmb;
        /// <summary>Własny przywołaniec w zasięgu wskazania.</summary>
        internal static bool s_aimedOwnedMinion;

        /// <summary>
        /// Two E presses whose unscaled times differ by at most 0.38 s count as a double tap.
        /// </summary>
        const float DoubleEWindow = 0.38f;
        AudioSource _hum;
        /// <summary>
        /// Set on an attack press; decides between a short click (bone throw on release) and a hold
        /// (charging after 0.25 s).
        /// </summary>
        bool _lmbPending;
        float _lmbPendAt;
        /// <summary>
        /// Starting at -999 keeps the first E press from ever counting as a double tap.
        /// </summary>
        float _lastETap = -999f;

        /// <summary>
        /// The three UI helpers are ticked from Update every frame, after Tick has changed their
        /// state.
        /// </summary>
        readonly RadialChargeUI _ui = new RadialChargeUI();
        readonly AimMarker _marker = new AimMarker();
        readonly SummonHud _hud = new SummonHud();

        /// <summary>
        /// Checks run in a fixed order and the first failure shows its message and returns false;
        /// throttled messages are dropped if another message was shown within 0.75 s. With Hagalaz
        /// on it returns true before the energy check, because the flow funds the cost later.
        /// </summary>
        bool CheckCanCast(Player p, int level)
        {
            // A non-null reason from the shelter gate blocks casting and is shown without
            // throttling.
            string veto = ShelterDazeGate.SummonBlockReason(p);
            if (veto != null)
            {
                Msg(veto);
                return false;
            }

            float rem = CooldownRemaining();
            if (rem > 0f)
            {
                Msg($"Dance Macabre odnawia się: {rem:0.0} s", true);
                return false;
            }

            // The summon limit counts only this player's live summons, so a cast is refused when
            // the count already equals the level's maximum.
            int cur = DanceMinion.CountFor(p.GetPlayerID());
            int max = RuneOfDanceMacabrePlugin.MaxSummonsFor(level);
            if (cur >= max)
            {
                Msg($"Limit przywołań ({max}).", true);
                return false;
            }

            // Rezerwa przywołania musi zmieścić się w maksymalnym Eitrze.
            float reserve = SummonTypes.Reserve(_selected);
            float eitrMax = p.GetMaxEitr();
            // Only applies when energy summons are off; the 0.01 tolerance lets a reserve of 50
            // pass with a maximum of 49.995, since 49.995 + 0.01 is not below 50.
            if (!MagiaEnergySummons.On &&
                reserve > 0f && eitrMax + 0.01f < reserve)
            {
                Msg($"Za mało wolnego Eitru na rezerwę {reserve:0} (wolne {eitrMax:0}).", true);
                return false;
            }

            if (SummonTypes.ResolvePrefab(_selected) == null)
            {
                Msg("Brak prefabu: " + SummonTypes.DisplayName(_selected), true);
                return false;
            }

            if (MagiaCastFlow.HagalazOn)
                return true;

            // Koszt bazowy czaru.
            float e = RealCost(level, 0f);
            if (e > 0f && !MagiaEnergy.Have(p, e))
            {
                // Separates a cost above the player's maximum, which waiting cannot cover, from a
                // cost above the current amount.
                if (p.GetMaxEitr() < e)
                    Msg($"Za mało Eitru – potrzeba {e:0} (najwyżej {p.GetMaxEitr():0}).", true);
                else
                    Msg($"Za mało Eitru – potrzeba {e:0} (masz {p.GetEitr():0}).", true);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Spawns the summon and returns true only if it exists and has its DanceMinion attached;
        /// energy, cooldown, messages and statistics are applied only after that. In Hagalaz mode
        /// it refuses unless called through PendTick or ReleaseHeldFlow with _pendReplay set, and
        /// in that case charges nothing locally.
        /// </summary>
        bool TryCast(Player p, float charge)
        {
            ItemDrop.ItemData rune = GetEquippedRune(p);
            if (rune == null) return false;
            int level = RuneOfDanceMacabrePlugin.ClampLevel(rune.m_quality);

            if (!CheckCanCast(p, level)) return false;
            // Requested charge is limited to what the player can afford: with rate 1, 70 energy,
            // base 50 and charge part 40, the cap is (70.01 − 50) / 40 ≈ 0.50, so a 0.8 charge
            // becomes 0.50.
            float capCharge = AffordableCharge(p, level);
            if (capCharge < 0f) return false;                 // brak na bazę
            charge = Mathf.Min(Mathf.Clamp01(charge), capCharge);

            bool ulv = UlvRules.Is(_selected);
            // Ulv skips the star roll and keeps its charge only during a held flow, where the
            // charge sets its life through UlvFlowLife.
            if (ulv)
            {
                // Ulv nie uczestniczy w szarży gwiazdek.
                if (!_heldFlow) charge = 0f;
                _lastStars = 0;
            }
            // Ulv costs a flat 120 regardless of level and charge; other kinds scale with level
            // and charge.
            float localEitrUse = ulv ? 120f : RuneOfDanceMacabrePlugin.EitrCostFor(level, charge);
            if (MagiaCastFlow.HagalazOn)
            {
                // TryCast działa dopiero, gdy przepływ zdążył zapłacić całość.
                if (!_pendReplay) return false;
                localEitrUse = 0f;        // zapłacone przez przepływ
            }
            float life = _heldFlow && ulv
                ? RuneOfDanceMacabrePlugin.UlvFlowLife(level, charge)
                : LifeFor(_selected, level, charge);
            life = MagiaEnchant596.SummonLife(life);
            Vector3 point = GetCastPoint(p, level);
            // A replay ignores the current aim and uses the point stored when the pending cast
            // began or when the held flow was released.
            if (_pendReplay) point = _pendPos;

            GameObject prefab = SummonTypes.ResolvePrefab(_selected);
            if (prefab == null) return false;

            try
            {
                // Height is removed so the summon turns toward the player only horizontally; when
                // the player stands practically on the point (squared distance at most 0.001) the
                // rotation falls back to identity.
                Vector3 toPlayer = p.transform.position - point;
                toPlayer.y = 0f;
                Quaternion rot = toPlayer.sqrMagnitude > 0.001f ? Quaternion.LookRotation(toPlayer.normalized) : Quaternion.identity;

                // The spawn is lifted 0.2 above the ground point.
                GameObject go = UnityEngine.Object.Instantiate(prefab, point + Vector3.up * 0.2f, rot);
                if (go == null)
                {
                    Msg("Przywołanie nie powiodło się.");
                    return false;
                }

                // Wezwanie przez Ulva NIE losuje gwiazdki – wylatuje podstawowa wersja.
                Character createdChar = go.GetComponent<Character>();
                // With star odds p2 = 0.05 and p1 = 0.20, a roll of 0.03 gives two stars, 0.15
                // gives one and 0.40 gives none; the character level is stars + 1, so one star
                // means level 2.
                if (createdChar != null && !ulv)
                {
                    // Szansa na gwiazdki zależy od poziomu runy i szarży.
                    RuneOfDanceMacabrePlugin.StarOdds(level, charge, out float p1, out float p2);
                    // Each roll draws a fresh value in 0..1; the two-star band is tested first,
                    // then the one-star band stacked on top of it.
                    float roll = UnityEngine.Random.value;
                    int stars = roll < p2 ? 2 : (roll < p2 + p1 ? 1 : 0);
                    if (stars > 0) createdChar.SetLevel(stars + 1);
                    RuneOfDanceMacabrePlugin.Log.LogInfo(
                        $"Dance: L{level} charge={charge:0.00} ★={p1:P1} ★★={p2:P1} roll={roll:0.000} → {stars}★");
                    _lastStars = stars;
                }

                // Wymuszony ekwipunek wg wybranego rodzaju przywołania.
                Humanoid createdH = go.GetComponent<Humanoid>();
                // Equipment is forced before the minion component is added, using the kind
                // selected for this cast.
                if (createdH != null) SummonLoadout.Force(createdH, _selected);

                // The minion is given the owner, kind, final life, reserve, charge and level; the
                // reserve is the amount later reported as freed on dismissal.
                DanceMinion minion = go.AddComponent<DanceMinion>();
                float reserve = SummonTypes.Reserve(_selected);
                minion.Init(p, _selected, life, reserve, charge, level);

                RuneSounds.PlayAt(RuneSounds.Kind.Cast, point, 0.95f, 25f, 1f);
                // The second sound sits in its own try so a failure there is logged without
                // treating the cast as failed.
                try { RuneSounds.PlayAt(RuneSounds.Kind.Sparkle, point, 0.55f, 22f, 0.95f); }
                catch (Exception sound) { MagiaLog.Site("RuneCaster.TryCast#1", sound); }
            }
            catch (Exception ex)
            {
                // Any exception while spawning aborts the cast before energy or cooldown is
                // applied; it is logged under the same key that Update uses.
                MagiaLog.Once(RuneOfDanceMacabrePlugin.Log, "dancemacabre.caster",
                    "Błąd przy rzucaniu Dance Macabre: " + ex,
                    BepInEx.Logging.LogLevel.Error);
                Msg("Dance Macabre zawiodła (szczegóły w LogOutput.log).");
                return false;
            }

            // Payment happens only here, after a successful spawn, and is skipped when local use
            // is zero.
            if (localEitrUse > 0f) MagiaEnergy.Pay(p, localEitrUse, EnergyUse.Cast);
            MagiaSummonPatches.ClampEitr(p);
            _lastCastTime = Time.time;
            // The cooldown starts at this cast; a negative configured value is treated as zero.
            _lastCooldown = Mathf.Max(0f, RuneOfDanceMacabrePlugin.CooldownFor(level));

            float reserveShown = SummonTypes.Reserve(_selected);
            string stars2 = _lastStars == 2 ? " ★★" : (_lastStars == 1 ? " ★" : "");
            // The message shows an ongoing rate when energy summons are on and a fixed reserve
            // otherwise.
            string cost = MagiaEnergySummons.On
                ? $"obciążenie {MagiaEnergySummons.RateFor(reserveShown):0.##} Y/s"
                : $"rezerwa {reserveShown:0} eitru";
            Msg(ulv
                ? $"Przywołano Ulva ({life:0} s)"
                : $"Przywołano {SummonTypes.DisplayName(_selected)}{stars2} ({life:0} s, {cost})");
            MagiaRuneStats.AddCast(MagiaRuneId.Dance);
            MagiaRuneStats.AddEitr(MagiaRuneId.Dance, localEitrUse);
            // Udane wezwanie = 1 punkt specjalizacji.
            MagiaRuneStats.AddSpec(MagiaRuneId.Dance, 1f);
            return true;
        }

        /// <summary>
        /// Casts a ray along the camera's forward direction against the listed layers, ignoring
        /// triggers. Maximum length is the camera-to-player distance plus 1.5 × reach plus 2, so
        /// with reach 20 and the camera 4 away the ray can travel 36 and still report hits beyond
        /// reach with inRange false. Range is measured from the player with 0.5 tolerance.
        /// </summary>
        private static bool TryAim(Player p, int level, out RaycastHit hit, out bool inRange, out float camDist)
        {
            hit = default; inRange = false; camDist = 0f;
            if (s_rayMask == 0)
                s_rayMask = LayerMask.GetMask(new[] { "Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "vehicle" });

            GameCamera cam = GameCamera.instance;
            float reach = Mathf.Max(0f, RuneOfDanceMacabrePlugin.RangeFor(level));
            // Without a camera or with zero reach it returns false and leaves every output at its
            // default.
            if (cam == null || reach <= 0f) return false;

            Transform ct = cam.transform;
            Vector3 pPos = p.transform.position;
            float maxDist = Vector3.Distance(ct.position, pPos) + reach * 1.5f + 2f;
            if (!Physics.Raycast(ct.position, ct.forward, out hit, maxDist, s_rayMask, QueryTriggerInteraction.Ignore))
                return false;
            camDist = hit.distance;
            inRange = Vector3.Distance(hit.point, pPos) <= reach + 0.5f;
            return true;
        }

        void UpdateMarker(Player p, int level)
        {
            // The config flag is read every frame, so turning it off hides the marker at once.
            if (!RuneOfDanceMacabrePlugin.ShowAimMarker.Value) { _marker.Hide(); return; }
            // Marker size 1.5 and the in-range flag let the marker show whether a release would
            // land there.
            if (TryAim(p, level, out var hit, out bool inRange, out float camDist))
                _marker.Show(hit.point, hit.normal, 1.5f, inRange, camDist);
            else
                _marker.Hide();
        }

        /// <summary>
        /// An in-range hit is passed to SummonFloor with the fallback; a miss or an out-of-range
        /// hit puts the summon 2 ahead of the player.
        /// </summary>
        static Vector3 GetCastPoint(Player p, int level)
        {
            Vector3 fallback = p.transform.position + p.transform.forward * 2f;
            if (TryAim(p, level, out var hit, out bool inRange, out _) && inRange)
                return MagiaSurfaceCircle.SummonFloor(hit.point, hit.normal, fallback);
            return fallback;
        }

        /// <summary>
        /// Starts a pending Hagalaz cast after the same checks as a direct cast. Ulv is forced to
        /// zero charge; _pendCost is the cost at the chosen charge and _pendFull the cost at full
        /// charge, later used to shrink the charge if funding stalls. Any earlier pending cast is
        /// cancelled and its energy scattered first.
        /// </summary>
        bool PendBegin(Player p, float charge)
        {
            ItemDrop.ItemData rune = GetEquippedRune(p);
            if (rune == null) return false;
            int level = RuneOfDanceMacabrePlugin.ClampLevel(rune.m_quality);
            if (!CheckCanCast(p, level)) return false;

            bool ulv = UlvRules.Is(_selected);
            charge = ulv ? 0f : Mathf.Clamp01(charge);
            float localEitrUse = ulv ? 120f : RuneOfDanceMacabrePlugin.EitrCostFor(level, charge);

            PendCancel(true);
            _pend = true; _pendE = 0f; _pendCost = localEitrUse;
            _pendFull = ulv ? localEitrUse : RuneOfDanceMacabrePlugin.EitrCostFor(level, 1f);
            _pendCharge = charge; _pendSel = _selected; _pendPos = GetCastPoint(p, level);
            _pendStart = Time.time; _pendProg = Time.time;
            return true;
        }

        /// <summary>Przepływ Hagalaza opłaca oczekujące przywołanie.</summary>
        void PendTick(Player p)
        {
            // Called every tick while input is taken: asks the flow for energy until the cost is
            // covered, then replays TryCast with the stored kind, charge and point. When it
            // expires short of the cost, a non-Ulv cast goes out with its charge limited to the
            // funded fraction, while Ulv or zero funding cancels and scatters.
            if (!_pend) return;
            if (!MagiaCastFlow.HagalazOn || p == null || p.IsDead()) { PendCancel(true); return; }
            // Expiry is either 60 s since the start or 3 s since the last tick that granted any
            // energy, because _pendProg moves only on a grant.
            bool expired = Time.time - _pendStart > PendMax || Time.time - _pendProg > PendIdle;

            // Once expired, no more energy is requested; only what is already collected counts.
            float g = expired ? 0f : MagiaCastFlow.Grant("Hagalaz", _pendE, _pendCost);
            if (g > 0f) { _pendE = CastFlowRules.Add(_pendE, g); _pendProg = Time.time; }

            if (!CastFlowRules.Complete(_pendE, _pendCost))
            {
                if (expired)
                {
                    float frac = UlvRules.Is(_pendSel)
                        ? -1f
                        : CastFlowRules.PendingFraction(_pendE, _pendFull);
                    if (frac <= 0f) { PendCancel(true); return; }
                    _pendCharge = Mathf.Min(_pendCharge, frac);
                }
                else
                {
                    // The progress hint is refreshed each tick while collecting, with the
                    // collected and required totals rounded.
                    MagiaHintHud.Set("Hagalaz.koszt", "<color=#E8C878>Hagalaz  •  przepływ " +
                        _pendE.ToString("0") + " / " + _pendCost.ToString("0") + " Y</color>", 36f);
                    return;
                }
            }

            // The current selection is swapped out so TryCast builds the pending kind, then
            // restored in finally even if TryCast throws.
            SummonKind saved = _selected;
            _selected = _pendSel;
            _pendReplay = true;
            bool ok = false;
            try { ok = TryCast(p, _pendCharge); }
            catch (Exception ex) { MagiaLog.Site("RuneCaster.PendTick", ex); }
            finally { _pendReplay = false; _selected = saved; }
            if (ok) { _ui.Cast(); _marker.Flash(); }
            // After a success the collected energy is kept as spent; after a failure it is
            // scattered back through the flow.
            PendCancel(!ok);
        }

        void PendCancel(bool scatter)
        {
            // Without a pending cast this does nothing, so repeated calls from several reset paths
            // are harmless.
            if (!_pend) return;
            if (scatter && _pendE > 0f) MagiaCastFlow.Cancel(_pendE);
            _pend = false; _pendE = 0f; _pendCost = 0f;
            // The flow's claim is released and the hint cleared whether or not energy was
            // scattered.
            MagiaCastFlow.Release("Hagalaz");
            MagiaHintHud.Clear("Hagalaz.koszt");
        }

        /// <summary>
        /// Największa szarża, na którą gracz ma energię:
        /// dostępne Y muszą sięgnąć bazy + ułamka szarży. <c>-1</c> = nie starcza nawet na bazę.
        /// </summary>
        float AffordableCharge(Player p, int level)
        {
            // Returns 1 in Hagalaz mode and when the rate is zero, 0 or -1 for Ulv, and otherwise
            // (energy / rate − base) / charge part clamped to 0..1. Energy is divided by the rate
            // to compare it with base costs, with a 0.01 tolerance.
            if (MagiaCastFlow.HagalazOn) return 1f;
            float rate = EitrRate;
            if (UlvRules.Is(_selected))
                return MagiaEnergy.Peek(p) + 0.01f >= 120f * rate ? 0f : -1f;
            if (rate <= 0f) return 1f;                        // zerowy koszt – bez limitu
            float have = MagiaEnergy.Peek(p) / rate + 0.01f;
            float b = RuneOfDanceMacabrePlugin.EitrBaseFor(level);
            float extra = RuneOfDanceMacabrePlugin.EitrChargeFor(level);
            if (have < b) return -1f;
            if (extra <= 0f) return 1f;
            return Mathf.Clamp01((have - b) / extra);
        }

        /// <summary>
        /// Charge grows linearly over ChargeTime seconds (at least 0.1): with 2 s at 60 fps it adds
        /// about 0.0083 per frame and reaches 1 after 2 s, unless the affordable cap stops it
        /// earlier.
        /// </summary>
        void AdvanceCharge(Player p)
        {
            float duration = Mathf.Max(0.1f, RuneOfDanceMacabrePlugin.ChargeTime.Value);
            float next = Mathf.Min(1f, _charge + Time.deltaTime / duration);
            float cap = AffordableCharge(p, _chargeLevel);
            // A negative cap (not even the base is affordable) is treated as zero, so the bar
            // stays empty instead of going negative.
            if (cap < 0f) cap = 0f;
            // Capped is set only when this frame's growth actually crosses the cap, with a tiny
            // tolerance for float error.
            _capped = next > cap + 0.0001f;
            _charge = Mathf.Min(next, cap);
        }

        /// <summary>
        /// Also ends any held flow with scattering, so stopping for any reason returns collected
        /// energy to the flow.
        /// </summary>
        void StopCharging()
        {
            _charging = false;
            EndHeldFlow(true);
            _ui.HideImmediate();
            _marker.Hide();
        }

        /// <summary>
        /// The charge hum targets 0.28 × sound volume, scaled from 55 % at zero charge to 100 % at
        /// full, and zero when not charging. The source is created only when sound is wanted and
        /// ZNetScene exists; volume moves at most 4 per second while charging and about 6.7 per
        /// second otherwise, and pitch rises from 0.75 to 1.15 with charge.
        /// </summary>
        void UpdateChargeHum()
        {
            float want = _charging ? 0.28f * RuneSounds.Volume * (0.55f + 0.45f * _charge) : 0f;
            if (_hum == null)
            {
                if (want <= 0f || ZNetScene.instance == null) return;
                _hum = RuneSounds.CreateSource(gameObject, false, 1f, 10f);
                _hum.clip = RuneSounds.Get(RuneSounds.Kind.ChargeLoop);
                _hum.loop = true; _hum.volume = 0f;
            }
            _hum.volume = Mathf.MoveTowards(_hum.volume, want, Time.deltaTime / (_charging ? 0.25f : 0.15f));
            _hum.pitch = 0.75f + 0.4f * Mathf.Clamp01(_charge);
            // The clip plays only while volume is above a small threshold and is stopped once it
            // fades below.
            if (_hum.volume > 0.0005f) { if (!_hum.isPlaying && _hum.clip != null) _hum.Play(); }
            else if (_hum.isPlaying) _hum.Stop();
        }

        /// <summary>
        /// Keeps _typeIndex matching _selected in the list available at this level, falling back to
        /// the first entry when the selection is not offered. Scrolling up moves backward with
        /// wrap-around: with three kinds and index 0, (0 − 1 + 3) % 3 gives 2.
        /// </summary>
        void UpdateTypeSelect(int level)
        {
            var available = SummonTypes.Available(level);
            // With no kinds available the selection is left unchanged.
            if (available.Count == 0) return;
            if (!available.Contains(_selected)) { _typeIndex = 0; _selected = available[0]; }
            else _typeIndex = available.IndexOf(_selected);

            // Kółko myszy zajęte przez księgę.
            if (MagiaBookExtras.ShouldStealWheel()) return;

            float scroll = Input.mouseScrollDelta.y;
            if (Mathf.Abs(scroll) < 0.01f) return;
            // W trakcie czarowania i oczekiwania rodzaj przywołania się nie zmienia.
            if (_pend || _charging) return;
            int dir = scroll > 0f ? -1 : 1;
            _typeIndex = (_typeIndex + dir + available.Count) % available.Count;
            _selected = available[_typeIndex];
            // The message shows the base cost in Hagalaz mode, and otherwise the Ulv cost or the
            // reserve the summon holds.
            if (MagiaCastFlow.HagalazOn)
            {
                float b = UlvRules.Is(_selected) ? 120f : RuneOfDanceMacabrePlugin.EitrBaseFor(level);
                Msg(SummonTypes.DisplayName(_selected) + " (podstawa " + b.ToString("0") + " Y)", true);
            }
            else
                Msg(UlvRules.Is(_selected)
                    ? $"Ulv ({120f:0} eitru, {PendMax:0} s)"
                    : $"{SummonTypes.DisplayName(_selected)} (−{SummonTypes.Reserve(_selected):0} Eitr zajęte)", true);
        }

        /// <summary>Czy blokada PPM ma być stłumiona (szerzej niż <see cref="s_swallowRmb"/>).</summary>
        internal static bool SuppressBlock => s_swallowRmb || s_aimedOwnedMinion;

        /// <summary>
        /// Only the shared caster kit decides whether the player currently takes input; the tick
        /// adds its own conditions on top.
        /// </summary>
        static bool PlayerTakesInput(Player p) => MagiaCasterKit.TakesInput(p);

        /// <summary>
        /// A null result means no matching rune is equipped; commands can still run while owned
        /// summons live.
        /// </summary>
        internal static ItemDrop.ItemData GetEquippedRune(Player p) => MagiaCasterKit.Equipped(p, RuneOfDanceMacabrePlugin.IsRune);
        internal static bool IsRuneEquipped(Player p) => GetEquippedRune(p) != null;

        float CooldownRemaining()
        {
            // With a cast at 100 s, an 8 s cooldown and the time at 105 s, the result is 3; it
            // never goes below zero.
            return Mathf.Max(0f, _lastCastTime + _lastCooldown - Time.time);
        }

        void Msg(string text, bool throttle = false)
        {
            // Only throttled messages are dropped, but every shown message, throttled or not,
            // restarts the 0.75 s window.
            if (throttle && Time.time - _lastMsgTime < 0.75f) return;
            _lastMsgTime = Time.time;
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, text);
        }

        /// <summary>
        /// A negative rate is treated as zero, which makes all costs free and AffordableCharge
        /// return 1.
        /// </summary>
        static float EitrRate => Mathf.Max(0f, MagiaEnergy.Rate());

        /// <summary>Koszt energii wg bieżącej szarży i wybranego przywołania.</summary>
        float RealCost(int level, float charge) =>
            (UlvRules.Is(_selected) ? 120f : RuneOfDanceMacabrePlugin.EitrCostFor(level, charge)) * EitrRate;

        /// <summary>
        /// Any exception stops charging, clears the block swallow and is logged; the UI ticks after
        /// the throwing call are skipped for that frame.
        /// </summary>
        void Update()
        {
            try
            {
                Tick();
                UpdateChargeHum();
                _ui.Tick();
                _marker.Tick();
                _hud.Tick();
            }
            catch (Exception ex)
            {
                try { StopCharging(); } catch (Exception cancel) { MagiaLog.Site("RuneOfDanceMacabre.RuneCaster.Update#stop", cancel); }
                s_swallowRmb = false;
                MagiaLog.Once(RuneOfDanceMacabrePlugin.Log, "dancemacabre.caster",
                    "Błąd w obsłudze Dance Macabre: " + ex,
                    BepInEx.Logging.LogLevel.Error);
            }
        }

        /// <summary>
        /// Per-frame state machine: resets on a missing player or an epoch change, handles summon
        /// commands and dismissal even without the rune, then with the rune and input runs
        /// selection, the pending tick, the HUD and the attack-button cycle of press, hold
        /// threshold, charging and release.
        /// </summary>
        void Tick()
        {
            // Without a local player everything is reset, including a pending cast with
            // scattering.
            if (Player.m_localPlayer == null)
            {
                StopCharging();
                PendCancel(true);
                _prevHeld = false;
                _hud.HideImmediate();
                return;
            }

            if (_bookCancelEpoch != MagiaBookCastGate.Epoch)
            {
                // The new epoch is stored before stopping, so the stop runs once per change even
                // if it throws.
                _bookCancelEpoch = MagiaBookCastGate.Epoch;
                try { StopCharging(); }
                catch (Exception ex)
                {
                    MagiaLog.Site("RuneCaster.L152", ex);
                    // Nie zostawiaj włączonego ładowania.
                    try
                    {
                        // If StopCharging threw before clearing the flag, it is cleared here so
                        // charging cannot keep running.
                        if (_charging) { _charging = false; }
                    }
                    catch (Exception cancelEx) { MagiaLog.Site("RuneOfDanceMacabre/RuneCaster.Tick#1", cancelEx); }
                }
            }

            Player p = Player.m_localPlayer;
            // The second check also covers a missing network instance, but this path leaves a
            // pending cast in place.
            if (p == null || ZNet.instance == null)
            {
                StopCharging();
                _prevHeld = false;
                _hud.Hide();
                return;
            }

            // Placement mode, death and the radial menu all block input in addition to the kit's
            // check.
            bool takesInput = PlayerTakesInput(p) && !p.InPlaceMode() && !p.IsDead() && !Hud.InRadial();

            // Komendy dla przywołań działają także bez runy, dopóki przywołania żyją.
            ItemDrop.ItemData rune = GetEquippedRune(p);
            // Commands are handled before the rune check so living summons can be ordered after
            // the rune is unequipped.
            bool holdsMinions = DanceMinion.CountFor(p.GetPlayerID()) > 0;
            if (takesInput && (rune != null || holdsMinions))
                TryCommandAttack(p, rune != null);

            // Cleared every frame and set again only when summons exist, input is taken and no
            // charge is running.
            s_aimedOwnedMinion = false;
            // Released RMB clears the swallow here too, since TryDismiss no longer runs once the
            // last summon is gone.
            if (s_swallowRmb && !ZInput.GetButton("Block") && !ZInput.GetButton("JoyBlock")) s_swallowRmb = false;
            // While charging, neither the aim flag nor dismissal is evaluated, so the block button
            // stays free to cancel the charge.
            if (holdsMinions && takesInput && !_charging)
            {
                try { s_aimedOwnedMinion = DanceMinion.FindNearbyOwned(p, 14f) != null; }
                catch (Exception aim) { MagiaLog.Site("RuneOfDanceMacabre/RuneCaster.Tick#2", aim); }
                TryDismiss(p);
            }

            if (rune == null)
            {
                PendCancel(true);
                StopCharging();
                _prevHeld = false;
                _hud.HideImmediate();
                return;
            }
            // While the rune is equipped its durability is reset to maximum every frame.
            float maxDur = rune.GetMaxDurability();
            if (rune.m_durability < maxDur) rune.m_durability = maxDur;

            // Losing input scatters a pending cast rather than letting it release later.
            if (!takesInput)
                PendCancel(true);                             // bez wejścia gracza: nie wypuszczaj oczekującego Hagalaza

            if (!takesInput)
            {
                StopCharging();
                _prevHeld = false;
                _hud.HideImmediate();
                return;
            }

            // The level comes from the rune's quality clamped to the plugin's valid range.
            int level = RuneOfDanceMacabrePlugin.ClampLevel(rune.m_quality);
            UpdateTypeSelect(level);
            // The pending tick runs after selection is updated but uses its own stored kind and
            // point.
            PendTick(p);                                      // Hagalaz: gromadzenie + samoczynne wypuszczenie

            // HUD przywołania poza ładowaniem.
            if (RuneOfDanceMacabrePlugin.ShowSummonHud.Value && !_charging)
                _hud.Show(_selected, SummonTypes.Reserve(_selected), level);
            else if (_charging)
                _hud.Hide();

            // Wyzwalacz czarowania: ten sam co systemowy atak (LPM + opcjonalnie zmiennik)
            bool held = ZInput.GetButton("Attack") || ZInput.GetButton("JoyAttack") ||
                        (RuneOfDanceMacabrePlugin.AltKey.Value != KeyCode.None &&
                         ZInput.GetKey(RuneOfDanceMacabrePlugin.AltKey.Value));
            // Pressed is true only on the first frame of a hold.
            bool pressed = held && !_prevHeld;
            _prevHeld = held;

            // Cancel is an edge too, so a block button held from before charging does not cancel
            // it.
            bool cancel = ZInput.GetButtonDown("Block") || ZInput.GetButtonDown("JoyBlock");

            if (_charging)
            {
                if (cancel)
                {
                    _charging = false;
                    EndHeldFlow(true);
                    _ui.Cancel();
                    _marker.Hide();
                    Msg("Anulowano");
                    return;
                }
                // On release the held flow takes precedence, then a pending Hagalaz cast, then a
                // direct cast with the charge reached.
                if (!held)                                    // LPM puszczony → rzuć
                {
                    float chargeAtRelease = _charge;
                    _charging = false;
                    if (_heldFlow)
                    {
                        if (ReleaseHeldFlow(p)) { _ui.Cast(); _marker.Flash(); }
                        else { _ui.Cancel(); _marker.Hide(); }
                    }
                    else if (MagiaCastFlow.HagalazOn)
                    {
                        // The charge at release is kept for the pending cast; the bar is hidden as
                        // cancelled because the summon appears later from PendTick.
                        PendBegin(p, chargeAtRelease);
                        _ui.Cancel();
                        _marker.Hide();
                    }
                    else if (TryCast(p, chargeAtRelease)) { _ui.Cast(); _marker.Flash(); }
                    else { _ui.Cancel(); _marker.Hide(); }
                    return;
                }
                if (_heldFlow)
                {
                    // If Hagalaz is turned off during a held flow, charging stops and the
                    // collected energy is scattered.
                    if (!MagiaCastFlow.HagalazOn) { StopCharging(); return; }
                    AdvanceHeldFlow();
                    UpdateMarker(p, _chargeLevel);
                    return;
                }
                // The bar is updated with the current charge, its cost at the current rate and the
                // capped flag.
                AdvanceCharge(p);
                float c = _charge;
                string info = ChargeInfo(_selected, _chargeLevel, c);
                _ui.SetCharge(c, info, RealCost(_chargeLevel, c), _capped);
                UpdateMarker(p, _chargeLevel);
            }
            else if (pressed)
            {
                // A new press replaces a waiting cast and scatters its energy.
                if (_pend) PendCancel(true);                  // nowe wciśnięcie zastępuje oczekujące Hagalaz (rozsypie je)
                // Releasing within 0.25 s counts as a short click; holding longer starts charging.
                _lmbPending = true; _lmbPendAt = Time.time;   // ładowanie zaczyna się dopiero po 0.25 s trzymania
            }
            else if (_lmbPending && !held)
            {
                // Released before the threshold: the click throws a bone instead of charging.
                _lmbPending = false;
                // Krótkie kliknięcie: rzut kością.
                MagiaLmbExtras.ThrowBone(p);
            }
            else if (_lmbPending && held && Time.time - _lmbPendAt >= 0.25f)
            {
                // Cast checks run once at the start of charging; if they fail nothing starts and
                // the press is consumed.
                _lmbPending = false;
                // Przytrzymanie: początek ładowania.
                if (!CheckCanCast(p, level)) return;
                // Charging always restarts from zero, and the level is fixed for this charge.
                _charging = true; _charge = 0f; _capped = false; _chargeLevel = level;
                if (RuneOfDanceMacabrePlugin.ShowChargeBar.Value)
                {
                    _ui.Begin();
                    _ui.SetCharge(0f, ChargeInfo(_selected, level, 0f), RealCost(level, 0f), false);
                }
                // Called on every charge start; whether a held flow actually runs depends on
                // HagalazHoldOn at this moment.
                BeginHeldFlow(level);
            }
        }

        /// <summary>
        /// Delegates to the plugin's charge-to-duration rule for non-Ulv summons.
        /// </summary>
        static float DurationForCharge(int level, float charge) =>
            RuneOfDanceMacabrePlugin.DurationForCharge(level, charge);

        /// <summary>Czas życia przywołania; Ulv żyje stały czas.</summary>
        internal static float LifeFor(SummonKind kind, int level, float charge) =>
            UlvRules.Is(kind) ? PendMax : DurationForCharge(level, charge);

        /// <summary>
        /// Text for the charge bar: display name plus the life the current charge would give,
        /// rounded to seconds.
        /// </summary>
        static string ChargeInfo(SummonKind kind, int level, float charge) =>
            $"{SummonTypes.DisplayName(kind)}  {LifeFor(kind, level, charge):0} s";

        /// <summary>
        /// Ends the held flow, cancels a pending cast with scattering, stops charging, hides the
        /// HUD and stops the hum, so no flow claim outlives the component.
        /// </summary>
        void OnDisable()
        {
            EndHeldFlow(true);
            PendCancel(true);
            StopCharging();
            _hud.HideImmediate();
            if (_hum != null) _hum.Stop();
        }

        void OnDestroy()
        {
            // Destruction reuses the same cleanup.
            OnDisable();
        }

        // ========= Hagalaz&&Othala: wspólne gromadzenie i pełne przygotowanie =========
        bool _heldFlow;
        /// <summary>
        /// Held-flow energy: _heldEnergy is what has been collected, _heldBase the minimum to cast
        /// (120 for Ulv), _heldExtra the additional energy that raises charge to full.
        /// </summary>
        float _heldEnergy, _heldBase, _heldExtra;

        void BeginHeldFlow(int level)
        {
            // The held flow is active only if the Hagalaz hold setting is on when charging starts;
            // otherwise the normal timed charge runs.
            _heldFlow = MagiaCastFlow.HagalazHoldOn;
            _heldEnergy = 0f;
            _heldBase = UlvRules.Is(_selected) ? 120f : RuneOfDanceMacabrePlugin.EitrBaseFor(level);
            _heldExtra = RuneOfDanceMacabrePlugin.EitrChargeFor(level);
            if (_heldFlow) ShowHeldFlow();
        }

        /// <summary>
        /// Requests energy toward base plus extra, adds what was granted capped at that total, and
        /// derives charge from collected energy: with base 50 and extra 40 the target is 90 and
        /// nothing more is kept once 90 is reached. The cap flag is cleared because energy, not
        /// affordability, limits this charge.
        /// </summary>
        void AdvanceHeldFlow()
        {
            if (!_heldFlow) return;
            float total = _heldBase + _heldExtra;
            float received = MagiaCastFlow.Grant("Hagalaz",
                _heldEnergy, total);
            _heldEnergy = Mathf.Min(total, CastFlowRules.Add(_heldEnergy, received));
            _charge = MagiaHagalazChargeRules.Power(_heldEnergy, _heldBase, _heldExtra);
            _capped = false;
            ShowHeldFlow();
        }

        /// <summary>
        /// Builds the two-line bar text: before the base is reached it shows collected over base,
        /// afterwards collected as a minimum and the surplus toward the extra; the fill follows
        /// Fill for collected over base. HP for non-Ulv is computed at level 1, so the text adds
        /// that stars are not included.
        /// </summary>
        void ShowHeldFlow()
        {
            if (!RuneOfDanceMacabrePlugin.ShowChargeBar.Value) return;
            bool ready = MagiaHagalazChargeRules.Ready(_heldEnergy, _heldBase);
            string name = SummonTypes.DisplayName(_selected);
            string energy = ready
                ? _heldEnergy.ToString("0.0") + " Y (minimum " + _heldBase.ToString("0.0") + " Y)"
                : _heldEnergy.ToString("0.0") + " / " + _heldBase.ToString("0.0") + " Y";
            string phase = !ready ? "Zbieranie" : (_heldExtra > 0f && _charge < 1f
                ? "Gotowe · dalsze nasycanie" : "Gotowe");
            float life = UlvRules.Is(_selected)
                ? RuneOfDanceMacabrePlugin.UlvFlowLife(_chargeLevel, _charge)
                : LifeFor(_selected, _chargeLevel, _charge);
            float hp = UlvRules.Is(_selected)
                ? RuneOfDanceMacabrePlugin.UlvFlowHp(_chargeLevel, _charge)
                : RuneOfDanceMacabrePlugin.HpForCharge(_selected, 1, _charge);
            string stat = life.ToString("0") + " s · " + hp.ToString("0.#") + " zdrowia" +
                          (UlvRules.Is(_selected) ? "" : " bez gwiazdek");
            string surplus = ready && _heldExtra > 0f
                ? "Nasycenie " + Mathf.Max(0f, _heldEnergy - _heldBase).ToString("0.0") + " / " +
                  _heldExtra.ToString("0.0") + " Y · "
                : "";
            _ui.SetFlowCharge(MagiaHagalazChargeRules.Fill(_heldEnergy, _heldBase),
                name + " · " + phase + " · " + energy + "\n" + surplus + stat);
        }

        /// <summary>
        /// Without Hagalaz or below the base, it reports the shortfall and scatters. Otherwise it
        /// casts at the current aim with _pendReplay set so TryCast uses the stored point and pays
        /// nothing; the flow is ended in finally, scattering only if the cast failed.
        /// </summary>
        bool ReleaseHeldFlow(Player p)
        {
            if (!MagiaCastFlow.HagalazOn || !MagiaHagalazChargeRules.Ready(_heldEnergy, _heldBase))
            {
                Msg("Za mało energii: " + _heldEnergy.ToString("0.0") + " / " +
                    _heldBase.ToString("0.0") + " Y");
                EndHeldFlow(true);
                return false;
            }
            // Hagalaz&Othala musi trafić dokładnie w miejsce bieżącego celownika.
            _pendPos = GetCastPoint(p, _chargeLevel);
            _pendReplay = true;
            bool ok = false;
            try
            {
                ok = TryCast(p, _charge);
                return ok;
            }
            finally
            {
                _pendReplay = false;
                EndHeldFlow(!ok);
            }
        }

        /// <summary>
        /// Does nothing unless a held flow is active; otherwise it optionally scatters collected
        /// energy, releases the flow claim and clears the collected amount.
        /// </summary>
        void EndHeldFlow(bool scatter)
        {
            if (!_heldFlow) return;
            if (scatter && _heldEnergy > 0f)
                MagiaCastFlow.Cancel(_heldEnergy);
            MagiaCastFlow.Release("Hagalaz");
            _heldFlow = false;
            _heldEnergy = 0f;
        }

        /// <summary>
        /// Cached Harmony accessor for the player's hover field, created on first use and reused on
        /// later calls.
        /// </summary>
        static AccessTools.FieldRef<Player, GameObject> s_hovering;
        /// <summary>
        /// Returns the object the player is hovering, or null if the field access throws.
        /// </summary>
        static GameObject HoverObject(Player p)
        {
            try
            {
                if (s_hovering == null) s_hovering = AccessTools.FieldRefAccess<Player, GameObject>("m_hovering");
                return s_hovering(p);
            }
            catch (Exception ex) { MagiaLog.Site("RuneCaster.L285", ex); return null; }
        }

        /// <summary>
        /// Handles one E press in priority order: hovered interactables, then other runes that
        /// claim E, then a double tap that hurries summons, then an enemy under the view for an
        /// attack order, and finally a rally point on the ground. Each other rune's check is
        /// wrapped separately so one failure does not block the rest.
        /// </summary>
        void TryCommandAttack(Player p, bool runeEquipped)
        {
            // „Use” = klawisz E.
            if (!ZInput.GetButtonDown("Use") && !ZInput.GetButtonDown("JoyUse")) return;

            // Drzwi i skrzynie mają pierwszeństwo.
            if (UseBelongsToDoorOrChest(p)) return;

            // Inne runy mają pierwszeństwo na własnym „Użyj”.
            try { if (RuneOfLight.RuneCaster.WouldConsumeUse(p)) return; }
            catch (Exception ex) { MagiaLog.Site("RuneCaster.TryCommandAttack#1", ex); }

            // Circle pouring gets E before this rune's commands.
            try { if (MagiaCirclePour.WouldConsumeUse(p)) return; }
            catch (Exception ex) { MagiaLog.Site("RuneCaster.TryCommandAttack#2", ex); }

            try { if (RuneOfIsaz.RuneCaster.WouldConsumeUse(p)) return; }
            catch (Exception ex) { MagiaLog.Site("RuneCaster.TryCommandAttack#3", ex); }

            try { if (RuneOfHealing.RuneCaster.WouldConsumeUse(p)) return; }
            catch (Exception ex) { MagiaLog.Site("RuneCaster.TryCommandAttack#4", ex); }

            // Szybkie podwójne E = przyspieszenie przywołań.
            float now = Time.unscaledTime;
            // Unscaled time keeps the window the same when game time is slowed or paused; every E
            // reaching here updates the last tap time.
            bool doubleTap = now - _lastETap <= DoubleEWindow;
            _lastETap = now;
            // A double tap that hurries nobody falls through to normal E handling.
            if (doubleTap && DanceMinion.CountFor(p.GetPlayerID()) > 0)
            {
                int hurried = DanceMinion.CommandHurry(p.GetPlayerID(), 6.5f, 1.85f);
                if (hurried > 0)
                {
                    Msg($"Przyspieszenie!  ({hurried} przywołań)  [E×2]");
                    return;
                }
            }

            // E nad wrogiem = „do ataku!”.
            Character target = FindLookEnemy(p);
            // With no enemy under the view, a rally order needs the rune equipped and at least one
            // summon.
            if (target == null)
            {
                if (!runeEquipped || DanceMinion.CountFor(p.GetPlayerID()) <= 0) return;
                // E nad ziemią = punkt zbiórki.
                ItemDrop.ItemData rr = GetEquippedRune(p);
                // Without a rune the level falls back to 1 before clamping, which sets the aim
                // reach.
                int lvl = RuneOfDanceMacabrePlugin.ClampLevel(rr != null ? rr.m_quality : 1);
                if (TryAim(p, lvl, out RaycastHit ghit, out bool ginRange, out _) && ginRange)
                {
                    // Zbyt strome podłoże.
                    if (ghit.normal.y < 0.55f) return;
                    // A surface normal with y below 0.55 is steeper than about 57°, and such a hit
                    // is rejected above; the horizontal direction from the player is passed along
                    // with the rally point.
                    Vector3 away = ghit.point - p.transform.position;
                    away.y = 0f;
                    // The marker and message appear only when at least one summon accepted the
                    // move.
                    int n = DanceMinion.CommandMove(p.GetPlayerID(), ghit.point, away);
                    if (n > 0)
                    {
                        _marker.Show(ghit.point, ghit.normal, 1.2f, true,
                            Vector3.Distance(GameCamera.instance.transform.position, ghit.point));
                        _marker.Flash();
                        Msg("Naprzód! → punkt zbiórki  (" + n.ToString() + " przywołań)");
                    }
                }
                return;
            }

            // Attack orders need either the rune or at least one summon.
            if (!runeEquipped && DanceMinion.CountFor(p.GetPlayerID()) <= 0) return;
            DanceMinion.CommandAttack(p.GetPlayerID(), target);

            // The display name falls back from the raw name to its localized form and then to a
            // fixed word.
            string tname = null;
            try { tname = target.m_name; } catch (Exception ex) { MagiaLog.Site("RuneCaster.TryCommandAttack#5", ex); }
            if (string.IsNullOrEmpty(tname)) { try { tname = Localization.instance.Localize(target.m_name); } catch (Exception ex) { MagiaLog.Site("RuneCaster.TryCommandAttack#6", ex); } }
            if (string.IsNullOrEmpty(tname)) tname = "wróg";
            // The count is all owned summons, not only those that took the order.
            int n2 = DanceMinion.CountFor(p.GetPlayerID());
            Msg("Do ataku! → " + tname + "  (" + n2.ToString() + " przywołań)");
        }

        /// <summary>
        /// Znajduje przeciwnika środkiem widoku gracza (tolerancja kilku stopni), a nie domniemanym celem BaseAI.
        /// </summary>
        static Character FindLookEnemy(Player p)
        {
            // A direct ray of 28 along the view is tried first; if it finds no valid target, every
            // character is scored by how closely the direction to its chest (1 above its pivot)
            // matches the view, keeping the best above 0.94 between 0.4 and 28 away.
            GameCamera cam = GameCamera.instance;
            if (cam == null) return null;
            Ray ray = new Ray(cam.transform.position, cam.transform.forward);

            int mask = MagiaCasterKit.OrderCharacterMask;
            Character hit = null;
            if (Physics.Raycast(ray, out RaycastHit rh, 28f, mask, QueryTriggerInteraction.Ignore))
                hit = rh.collider != null ? rh.collider.GetComponentInParent<Character>() : null;
            if (!IsOrderTarget(hit)) hit = null;

            if (hit == null)
            {
                // Any candidate must beat this value, so only characters in a narrow cone can be
                // chosen.
                float best = 0.94f;                        // dot ≈ cos 20°
                foreach (Character ch in Character.GetAllCharacters())
                {
                    if (!IsOrderTarget(ch)) continue;
                    Vector3 to = ch.transform.position + Vector3.up - ray.origin;   // ~pierś
                    float d = to.magnitude;
                    if (d > 28f || d < 0.4f) continue;
                    float dot = Vector3.Dot(ray.direction, to / d);
                    if (dot > best) { best = dot; hit = ch; }
                }
            }
            return hit;
        }

        /// <summary>Czy wskazany byt może być celem komendy Dance Macabre.</summary>
        static bool IsOrderTarget(Character ch)
        {
            // Dead characters, players, tamed creatures, this rune's summons and the players'
            // faction are excluded; if a check throws it is logged and treated as passed.
            if (ch == null || ch.IsDead()) return false;
            try { if (ch.IsPlayer() || ch.IsTamed()) return false; }
            catch (Exception ex) { MagiaLog.Site("RuneCaster.IsOrderTarget#1", ex); }
            if (ch.GetComponent<DanceMinion>() != null) return false;
            try { if (ch.GetFaction() == Character.Faction.Players) return false; }
            catch (Exception ex) { MagiaLog.Site("RuneCaster.IsOrderTarget#2", ex); }
            return true;
        }

        /// <summary>Czy użycie trafia w drzwi lub skrzynię?</summary>
        static bool UseBelongsToDoorOrChest(Player p)
        {
            // Any hovered object with an Interactable in its parents counts, unless it belongs to
            // a character, so E on a creature still reaches the commands.
            GameObject h = HoverObject(p);
            if (h == null) return false;
            if (h.GetComponentInParent<Character>() != null) return false;
            try { return h.GetComponentInParent<Interactable>() != null; }
            catch (Exception ex) { MagiaLog.Site("RuneCaster.L388", ex); return false; }
        }

        /// <summary>
        /// A held block near an owned summon dismisses it once the dispel-hold helper reports
        /// ready. Aiming at an own circle, sign, bond or light leaves block to those runes. While
        /// waiting over a summon, or after a dismissal, the block swallow flag is set so the game
        /// does not start a block, and it clears when the button is released.
        /// </summary>
        void TryDismiss(Player p)
        {
            bool holdBlock = ZInput.GetButton("Block") || ZInput.GetButton("JoyBlock");   // przytrzymany PPM = odesłanie
            if (s_swallowRmb && !holdBlock) s_swallowRmb = false;   // nowe wciśnięcie ma znów wywołać akcję

            // PPM nad własnym kręgiem lub znakiem należy do tamtych run, nie do odesłania.
            bool stoneAtAim = false;
            try
            {
                // Each aim check is a separate condition; any true one keeps the block button for
                // that rune.
                if (CircleAimHover.TryGetAimedCircle(out RuneCircleCore.CircleKind _, out int _, out Vector3 _))
                    stoneAtAim = true;
                if (RuneOfLaguz.LaguzZone.AimingAtOwnSign()) stoneAtAim = true;
                if (RuneOfIngwaz.IngwazZone.AimingAtOwnSign()) stoneAtAim = true;
                if (RuneOfDagaz.DagazZone.AimingAtOwnSign()) stoneAtAim = true;
                if (RuneOfGebo.GeboZone.AimingAtOwnSign()) stoneAtAim = true;
                if (RuneOfEhwaz.EhwazBond.AimedOwn() != null) stoneAtAim = true;
                if (CircleAimHover.AimingAtLight()) stoneAtAim = true;
            }
            catch (Exception ex) { MagiaLog.Site("RuneCaster.TryDismiss#1", ex); }

            // Searches for an owned summon within 14, and skips the search entirely when another
            // rune's target is aimed at.
            DanceMinion nearest = stoneAtAim ? null : DanceMinion.FindNearbyOwned(p, 14f);
            int targetId = nearest != null ? nearest.GetInstanceID() : 0;
            // Passes the summon's instance id so the hold is tied to one target; zero is passed
            // when none is near.
            if (!MagiaDispelHold.Ready("Hagalaz",
                                       targetId, nearest != null, holdBlock, null))
            {
                // Holding over a summon before the hold completes still swallows the block.
                if (nearest != null && holdBlock) s_swallowRmb = true;   // trzymanie nad przywołańcem nie blokuje
                return;
            }

            string name = SummonTypes.DisplayName(nearest.Kind);
            // The reserve is read first because the summon is gone after Dismiss.
            float refund = nearest.ReserveCost;       // zanim przywołaniec zniknie

            try { RuneSounds.PlayAt(RuneSounds.Kind.Break, nearest.transform.position, 0.7f, 24f, 0.9f); }
            catch (Exception ex) { MagiaLog.Site("RuneCaster.TryDismiss#2", ex); }

            nearest.Dismiss();
            // The swallow stays until the block button is released, so the same hold does not turn
            // into a block.
            s_swallowRmb = true;

            Msg($"Odesłano: {name}  (+{refund:0} eitru wolne)");
        }
    }
}
