/*
 * Drives the Algiz rune for the local player once per frame, from Update through Tick. Tick first
 * handles orders to existing summons. The Use key hurries them on a double tap, sends them at the
 * enemy under the crosshair, or moves them to an aimed ground point. Holding right mouse dismisses
 * an aimed bat swarm or a nearby summon. With the rune equipped, scrolling picks the summon type;
 * pressing attack starts a charge that advances each frame while held and becomes TryCast on
 * release. Charging state lives in instance fields set on press and cleared by StopCharging, while
 * the static RMB flags are read by block patches through SuppressBlock.
 */
using System;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using MagiaRuniczna;

namespace RuneOfAlgiz
{
    /// <summary>
    /// Obsługa Algiz gdy runa na pasku: hold = przywołanie; PPM = anuluj ładowanie albo odeślij najbliższe aktywne przywołanie.
    /// Brak runy: tylko PPM odsyła swoje przywołanie. Kółko typu: scroll.
    /// </summary>
    public class RuneCaster : MonoBehaviour
    {
        // ---------------- API ----------------

        internal static float SwarmCost => 120f * EitrRate;

        /// <summary>Bramka dla patchy blokowania: PPM zajęty przez odsyłanie przywołań.</summary>
        internal static bool SuppressBlock => s_swallowRmb || s_aimedOwnedMinion;
        /// <summary>
        /// Two Use presses within this many unscaled seconds count as a double tap;
        /// TryCommandAttack compares it against _lastETap.
        /// </summary>
        private const float DoubleEWindow = 0.38f; // s — odstęp między E do przyspieszenia

        /// <summary>
        /// Starts far in the past so that, with _lastCooldown at 0, CooldownRemaining returns 0
        /// before the first cast.
        /// </summary>
        private float _lastCastTime = -9999f;
        /// <summary>
        /// Starts far in the past so the first throttled message always passes the 0.75 s check in
        /// Msg.
        /// </summary>
        private float _lastMsgTime = -9999f;

        /// <summary>
        /// These three UI helpers are ticked in Update, hidden in OnDisable and torn down in
        /// OnDestroy.
        /// </summary>
        private readonly RadialChargeUI _ui = new RadialChargeUI();
        private readonly AimMarker _marker = new AimMarker();
        private readonly SummonHud _hud = new SummonHud();

        /// <summary>
        /// Created lazily by UpdateChargeHum on the first frame that wants sound, and only while a
        /// ZNetScene exists.
        /// </summary>
        private AudioSource _hum;

        /// <summary>
        /// Zero means the mask has not been built yet; TryAim fills it on first use and reuses it
        /// afterwards.
        /// </summary>
        private static int s_rayMask;
        /// <summary>
        /// Starts far in the past so the very first Use press can never count as a double tap.
        /// </summary>
        private float _lastETap = -999f; // s — ostatni krótki Use

        /// <summary>
        /// Set when right mouse was spent on a dismissal or a dismissal hold. It is cleared once
        /// the Block buttons are released (in Tick and TryDismiss), and also on errors in Update
        /// and in OnDisable.
        /// </summary>
        internal static bool s_swallowRmb;
        /// <summary>
        /// Recomputed every Tick. It is reset to false first, then set only when an owned summon
        /// within 14 m or an owned swarm glyph is aimed at.
        /// </summary>
        internal static bool s_aimedOwnedMinion;

        // ---------------- przywoływanie (runa na pasku) ----------------

        private bool CheckCanCast(Player p, int level)
        {
            // Schron: przywołania odpadają dopóki Daze żyje.
            // Sprawdzenie najpierw, bez drenażu Eitru i donoszące o powodzie zamiast milczeć.
            string schron = ShelterDazeGate.SummonBlockReason(p);
            // The shelter gate runs before the cooldown and Eitr checks, and its reason is shown
            // unthrottled so the player always learns why the cast was refused.
            if (schron != null) { Msg(schron, false); return false; }

            // Example: a cast at t = 10 s with a 5 s cooldown, checked at t = 12.3 s, leaves 2.7 s
            // and prints "2.7 s".
            float remaining = CooldownRemaining();
            if (remaining > 0f) { Msg($"Algiz odnawia się: {remaining:0.0} s", throttle: true); return false; }

            // Bats take their own path, which skips the summon limit and the Eitr reserve.
            if (_selected == SummonKind.Bat) return CheckSwarm(p);

            // Bats are excluded from the count, so a flying swarm never uses up a slot for other
            // summons.
            int active = AlgizFamiliar.CountFor(p.GetPlayerID(), withoutBats: true);
            int maxSummons = RuneOfAlgizPlugin.MaxSummonsFor(level);
            if (active >= maxSummons) { Msg($"Limit chowańców ({maxSummons}).", throttle: true); return false; }

            float reserve = SummonTypes.Reserve(_selected);
            float maxEitr = p.GetMaxEitr();
            // The reserve is checked against maximum Eitr only when energy summons are off, with a
            // 0.01 tolerance. A reserve of 50 passes at max 49.995 but fails at 49.98.
            if (!MagiaEnergySummons.On && reserve > 0f && maxEitr + 0.01f < reserve)
            { Msg($"Za mało wolnego Eitru na rezerwę {reserve:0} (wolne {maxEitr:0}).", throttle: true); return false; }

            if (SummonTypes.ResolvePrefab(_selected) == null)
            { Msg("Brak prefabu: " + SummonTypes.DisplayName(_selected), throttle: true); return false; }

            // In cast-flow mode the energy is gathered during the charge, so no Eitr is checked up
            // front.
            if (MagiaCastFlow.AlgizOn) return true;
            // RealCost at charge 0 is the minimum price, the base Eitr units times the current
            // rate. Golem satiety mode waives it here because that mode is paid through satiety
            // instead.
            float basePrice = GolemSatActive ? 0f : RealCost(level, 0f);
            if (basePrice > 0f && !MagiaEnergy.Have(p, basePrice))
            {
                // If even full Eitr could not cover the price, the message shows the maximum;
                // otherwise it shows the current amount.
                if (p.GetMaxEitr() < basePrice) Msg($"Za mało Eitru – potrzeba {basePrice:0} (najwyżej {p.GetMaxEitr():0}).", throttle: true);
                else Msg($"Za mało Eitru – potrzeba {basePrice:0} (masz {p.GetEitr():0}).", throttle: true);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Rój nietoperzy — bez limitu chowańców i rezerwy Eitru.
        /// </summary>
        private bool CheckSwarm(Player p)
        {
            // Only one swarm per player may exist at a time.
            if (AlgizFamiliar.BatsFor(p.GetPlayerID()) > 0)
            { Msg("Rój nietoperzy już lata.", throttle: true); return false; }
            if (SummonTypes.ResolvePrefab(SummonKind.Bat) == null)
            { Msg("Brak prefabu: Nietoperze", throttle: true); return false; }
            if (MagiaCastFlow.AlgizOn) return true;
            float price = SwarmCost;
            if (price > 0f && !MagiaEnergy.Have(p, price))
            { Msg($"Za mało Eitru – rój potrzebuje {price:0} (masz {p.GetEitr():0}).", throttle: true); return false; }
            return true;
        }

        /// <summary>
        /// The level is used only to set the cooldown; swarm size and lifetime do not depend on it.
        /// </summary>
        private bool TryCastSwarm(Player p, int level)
        {
            var prefab = SummonTypes.ResolvePrefab(SummonKind.Bat);
            if (prefab == null) return false;

            // In cast-flow mode the swarm needs the full 120 Y gathered. Otherwise it fails with a
            // diagnostic line, and no cooldown is started.
            if (MagiaCastFlow.AlgizOn && !CastFlowRules.Complete(_castE, 120f))
            {
                MagiaDiag.Info("rzut.Algiz", "Algiz: rój nie powstał, zebrano " + _castE.ToString("0.##") + " z " + 120f.ToString("0.##") + " Y");
                return false;
            }

            // Skład roju zależy tylko od chwili rzutu.
            int count = BatSwarm.RollCount(UnityEngine.Random.value);
            int made = 0;
            Vector3 anchor = p.transform.position;
            try
            {
                // Snaps the anchor to the ground by casting down from 2 m above the player for up
                // to 10 m. On a miss or an exception the anchor stays at the player's position.
                if (Physics.Raycast(anchor + Vector3.up * 2f, Vector3.down, out RaycastHit gh, 10f,
                        MagiaCasterKit.GroundMask, QueryTriggerInteraction.Ignore))
                    anchor = gh.point;
            }
            catch (Exception ex) { MagiaLog.Site("RuneCaster.TryCastSwarm#anchor", ex); }
            // One random id is shared by every bat of this cast so SwarmOf can later dismiss
            // exactly this swarm. The range starts at 1, so the id is never 0, the value
            // TryDismiss and Tick treat as no swarm aimed.
            int swarmId = UnityEngine.Random.Range(1, int.MaxValue);
            for (int i = 0; i < count; i++)
            {
                try
                {
                    // Each bat gets its own point on the orbit from its index out of count at the
                    // current time, so the swarm spawns spread out rather than stacked.
                    Vector3 pos = BatSwarm.OrbitPoint(anchor, i, count, Time.time);
                    var go = AlgizSpawn.Create(prefab, pos, Quaternion.identity,
                        initialize: created =>
                        {
                            // Runs inside the spawn callback. PresetAnchor is called before Init
                            // so the familiar knows its anchor and swarm id when it initialises.
                            var fam = created.AddComponent<AlgizFamiliar>();
                            fam.PresetAnchor(anchor, swarmId);
                            // Bats live 60 s and pass zero reserve and zero charge, so dismissing
                            // them frees no Eitr.
                            fam.Init(p, SummonKind.Bat, 60f,
                                0f, 0f);
                        });
                    // A failure for one bat is logged and the loop carries on, so a partial swarm
                    // still counts as a cast.
                    if (go != null) made++;
                }
                catch (Exception ex) { MagiaLog.Site("RuneCaster.TryCastSwarm#1", ex); }
            }

            // With nothing spawned, nothing is paid and no cooldown starts.
            if (made == 0) { Msg("Przywołanie nie powiodło się."); return false; }

            // In cast-flow mode the energy was already collected while charging, so nothing is
            // paid here.
            float cost = MagiaCastFlow.AlgizOn ? 0f : SwarmCost;
            // A missing SingleRateV1 config entry is treated as true.
            if (cost > 0f) MagiaEnergy.Pay(p, MagiaSwarmCostRules.PayBase(
                RuneOfAlgizPlugin.SingleRateV1 == null || RuneOfAlgizPlugin.SingleRateV1.Value, 120f, cost), EnergyUse.Cast);
            MagiaSummonPatches.ClampEitr(p);
            _lastCastTime = Time.time;
            // The cooldown is captured per cast, so CooldownRemaining uses the level the cast was
            // made at. A negative configured value becomes 0.
            _lastCooldown = Mathf.Max(0f, RuneOfAlgizPlugin.CooldownFor(level));
            try { RuneSounds.PlayAt(RuneSounds.Kind.Cast, p.transform.position, 0.95f, 25f, 1f); } catch (Exception ex) { MagiaLog.Site("RuneCaster.TryCastSwarm#2", ex); }

            string costLabel = MagiaCastFlow.AlgizOn
                ? $"nasycenie {_castE:0.##} Y"
                : $"−{cost:0} eitru";
            // The lifetime, HP, sting and 8 m figures in these texts are fixed literals used only
            // for display.
            RuneOfAlgizPlugin.Log.LogInfo($"Algiz: rój nietoperzy ×{made}, " +
                $"{60f:0} s, HP {20f:0}, kłucie {7f:0}, {costLabel}");
            Msg($"Rój nietoperzy ×{made} ({costLabel}, {60f:0} s) – " +
                $"pilnuje znaku Algiz {8f:0} m; przytrzymaj PPM na znaku, " +
                $"aby odwołać");
            // Stats count one cast, the Eitr actually paid (0 in flow mode) and the number of bats
            // made.
            MagiaRuneStats.AddCast(MagiaRuneId.Algiz);
            MagiaRuneStats.AddEitr(MagiaRuneId.Algiz, cost);
            MagiaRuneStats.AddSpec(MagiaRuneId.Algiz, made);
            return true;
        }

        /// <summary>
        /// A satE of 0 or more marks a golem-satiety cast and carries the gathered satiety; -1
        /// means a normal cast.
        /// </summary>
        private bool TryCast(Player p, float charge, float satE = -1f)
        {
            var rune = GetEquippedRune(p);
            if (rune == null) return false;
            int level = RuneOfAlgizPlugin.ClampLevel(rune.m_quality);
            // When an object spell takes the cast, it ends here: it is counted as a cast, nothing
            // is summoned, nothing is paid and no cooldown starts.
            if (MagiaObjSpell.TryLay(MagiaRuneId.Algiz))
            {
                MagiaRuneStats.AddCast(MagiaRuneId.Algiz);
                return true;
            }
            // The checks run again on release because Eitr, cooldown or the summon count may have
            // changed while charging.
            if (!CheckCanCast(p, level)) return false;

            if (_selected == SummonKind.Bat) return TryCastSwarm(p, level);

            var kind = _selected;
            bool golemSat = satE >= 0f;
            // The golem gate decides from the gathered satiety whether the cast may proceed.
            if (golemSat && !MagiaEnergyGolem.CanCast(satE)) return false;

            // AffordableCharge returns -1 when even the minimum is unaffordable; golem casts are
            // not limited by Eitr.
            float maxCharge = golemSat ? 1f : AffordableCharge(p, level);
            if (maxCharge < 0f) return false;
            // Example: a held charge of 0.9 with only 0.6 affordable casts at 0.6.
            charge = Mathf.Min(Mathf.Clamp01(charge), maxCharge);
            // In the energy-band mode, the gathered _castE must at least reach the basic cost for
            // the type and level.
            if (MagiaCastFlow.AlgizEnergyOn && !golemSat && !MagiaHagalazChargeRules.Ready(_castE, AlgizFlowCosts.Basic(_selected, level)))
            {
                Msg("Za mało energii: " + _castE.ToString("0.0") + " / " + AlgizFlowCosts.Basic(_selected, level).ToString("0.0") + " Y");
                return false;
            }
            if (MagiaCastFlow.AlgizOn && !golemSat)
            {
                // PartialCharge lowers the charge to what the gathered energy pays for; a negative
                // result means it pays for none.
                charge = CastFlowRules.PartialCharge(
                    _castE, charge,
                    cc => AlgizFlowCosts.Total(_selected, level, cc), 1f);
                if (charge < 0f) { Msg("Za mało przepływu", throttle: true); return false; }
            }

            float cost = golemSat ? 0f : AlgizFlowCosts.Total(_selected, level, charge);
            if (MagiaCastFlow.AlgizOn && !golemSat &&
                !CastFlowRules.Enough(_castE, cost))
            {
                MagiaDiag.Info("rzut.Algiz",
                    "Algiz: stwór nie powstał, zebrano " +
                    _castE.ToString("0.##") + " z " + cost.ToString("0.##") + " Y");
                return false;
            }
            // Flow energy was already spent while charging, so the Eitr payment below is skipped.
            if (MagiaCastFlow.AlgizOn && !golemSat) cost = 0f;
            float duration = DurationForCharge(level, charge);
            // Falls back to 2 m ahead of the player when the aim misses or is out of range.
            Vector3 castPoint = GetCastPoint(p, level);
            var prefab = SummonTypes.ResolvePrefab(kind);
            if (prefab == null) return false;

            // Stwór staje przodem do gracza.
            Quaternion rot;
            {
                // The direction is flattened to the horizontal. If the cast point is almost
                // directly under the player, the creature keeps the default rotation rather than
                // normalising a near-zero vector.
                Vector3 toward = p.transform.position - castPoint;
                toward.y = 0f;
                rot = toward.sqrMagnitude > 0.001f
                    ? Quaternion.LookRotation(toward.normalized)
                    : Quaternion.identity;
            }

            try
            {
                // The creature spawns 0.2 m above the cast point.
                var go = AlgizSpawn.Create(prefab, castPoint + Vector3.up * 0.2f, rot,
                    initialize: created =>
                    {
                        var ch = created.GetComponent<Character>();
                        if (ch != null)
                        {
                            // Gwiazdki losowane w momencie przywołania.
                            RuneOfAlgizPlugin.StarOdds(level, charge,
                                out float p2, out float p3);
                            float starRoll = UnityEngine.Random.value;
                            int starLvl = starRoll < p3
                                ? 2
                                : (starRoll < p3 + p2 ? 1 : 0);

                            // Character level 1 is the unstarred creature, so n stars is level n +
                            // 1; with no stars the level is left untouched.
                            if (starLvl > 0) ch.SetLevel(starLvl + 1);
                            RuneOfAlgizPlugin.Log.LogInfo(
                                $"Algiz: L{level} {kind} charge={charge:0.00} → {starLvl}★");
                            // The value is read after Create returns, to build the star suffix of
                            // the success message.
                            _lastStars = starLvl;
                        }
                        var h = created.GetComponent<Humanoid>();
                        if (h != null)
                            SummonLoadout.Force(h, kind);
                        var fam = created.AddComponent<AlgizFamiliar>();
                        float reserve = SummonTypes.Reserve(kind);
                        // The familiar receives its lifetime, the reserve for its type and the
                        // final charge.
                        fam.Init(p, kind, duration, reserve, charge);
                    });

                // A failed spawn returns before any payment or cooldown.
                if (go == null)
                {
                    Msg("Przywołanie nie powiodło się.");
                    return false;
                }

                // Each sound call has its own try, so a sound error cannot reach the outer catch
                // and turn a successful spawn into a failed cast.
                try { RuneSounds.PlayAt(RuneSounds.Kind.Cast, castPoint, 0.95f, 25f, 1f); } catch (Exception ex) { MagiaLog.Site("Algiz.CastSound", ex); }
                try { RuneSounds.PlayAt(RuneSounds.Kind.Sparkle, castPoint, 0.55f, 22f, 0.95f); } catch (Exception ex) { MagiaLog.Site("RuneCaster.TryCast#1", ex); }
            }
            catch (Exception e)
            {
                // The error is logged once under a fixed key, and the cast fails without payment
                // or cooldown.
                MagiaLog.Once(RuneOfAlgizPlugin.Log, "algiz.caster",
                    "Błąd przy rzucaniu Algiz: " + e, LogLevel.Error);
                Msg("Algiz zawiodła (szczegóły w LogOutput.log).");
                return false;
            }

            // Eitr is paid only after the creature exists, and ClampEitr runs even when nothing
            // was paid.
            if (cost > 0f) MagiaEnergy.Pay(p, cost, EnergyUse.Cast);
            MagiaSummonPatches.ClampEitr(p);
            _lastCastTime = Time.time;
            _lastCooldown = Mathf.Max(0f, RuneOfAlgizPlugin.CooldownFor(level));
            float reserveInfo = SummonTypes.Reserve(kind);
            string starInfo = _lastStars == 2 ? " ★★" : (_lastStars == 1 ? " ★" : "");
            // The message shows either the ongoing energy load or the Eitr held in reserve,
            // matching the active summon mode.
            string costInfo = MagiaEnergySummons.On
                ? $"obciążenie {MagiaEnergySummons.RateFor(reserveInfo):0.##} Y/s"
                : $"−{reserveInfo:0} eitru zajęte";
            Msg($"Przywołano {SummonTypes.DisplayName(kind)}{starInfo} ({duration:0} s, {costInfo})");
            MagiaRuneStats.AddCast(MagiaRuneId.Algiz);
            MagiaRuneStats.AddEitr(MagiaRuneId.Algiz, cost);
            MagiaRuneStats.AddSpec(MagiaRuneId.Algiz, 1f);
            return true;
        }

        /// <summary>Ray z kamery; hit point + czy w zasięgu.</summary>
        private static bool TryAim(Player p, int level, out RaycastHit hit, out bool inRange, out float camDist)
        {
            // Every out value is assigned before any early return.
            hit = default; inRange = false; camDist = 0f;
            if (s_rayMask == 0)
                s_rayMask = LayerMask.GetMask("Default", "static_solid", "Default_small",
                    "piece", "piece_nonsolid", "terrain", "vehicle");

            var cam = GameCamera.instance;
            float range = Mathf.Max(0f, RuneOfAlgizPlugin.RangeFor(level));
            // Without a camera, or with a range of 0 or less, there is no aim at all.
            if (cam == null || range <= 0f) return false;

            var camT = cam.transform;
            Vector3 playerPos = p.transform.position;
            // The ray reaches the camera-to-player distance plus 1.5 times the range plus 2 m.
            // Example: camera 4 m behind and range 20 gives 36 m, so points beyond range can still
            // be shown as out of range.
            float maxRayDist = Vector3.Distance(camT.position, playerPos) + range * 1.5f + 2f;
            if (!Physics.Raycast(camT.position, camT.forward, out hit, maxRayDist, s_rayMask, QueryTriggerInteraction.Ignore))
                return false;

            camDist = hit.distance;
            // Range is measured from the hit point to the player, not to the camera, with 0.5 m
            // slack; a range of 20 accepts hits up to 20.5 m away.
            inRange = Vector3.Distance(hit.point, playerPos) <= range + 0.5f;
            return true;
        }

        private void UpdateMarker(Player p, int level)
        {
            // With the marker disabled in config, it is hidden every frame.
            if (!RuneOfAlgizPlugin.ShowAimMarker.Value) { _marker.Hide(); return; }
            if (TryAim(p, level, out RaycastHit hit, out bool inRange, out float camDist))
                _marker.Show(hit.point, hit.normal, 1.5f, inRange, camDist);
            else
                _marker.Hide();
        }

        private static Vector3 GetCastPoint(Player p, int level)
        {
            // This fallback, 2 m in front of the player, is used on a miss or when the hit is out
            // of range.
            Vector3 fallback = p.transform.position + p.transform.forward * 2f;
            // Only in-range hits go through SummonFloor, which also receives the fallback point.
            if (TryAim(p, level, out RaycastHit hit, out bool inRange, out float _) && inRange)
                return MagiaSurfaceCircle.SummonFloor(hit.point, hit.normal, fallback);
            return fallback;
        }

        private void AdvanceCastFlow(Player p)
        {
            // This runs only when Algiz cast flow is on and the golem satiety path is not in use.
            if (!MagiaCastFlow.AlgizOn || GolemSatActive) return;
            bool energyBand = MagiaCastFlow.AlgizEnergyOn;
            // Bats use a fixed basic cost of 120 with no extra part.
            float basic = _selected == SummonKind.Bat
                ? 120f
                : AlgizFlowCosts.Basic(_selected, _chargeLevel);
            float extra = _selected == SummonKind.Bat
                ? 0f
                : AlgizFlowCosts.Extra(_selected, _chargeLevel);
            // In energy-band mode the target is the full basic plus extra. Otherwise it is the
            // total cost at the current charge, so it rises as the charge rises.
            float energyTarget = energyBand ? basic + extra : (_selected == SummonKind.Bat
                ? 120f
                : AlgizFlowCosts.Total(_selected, _chargeLevel, _charge));
            // Requests energy toward the target; the gain is added to _castE only when positive.
            float gain = MagiaCastFlow.Grant("Algiz", _castE, energyTarget);
            if (gain > 0f) _castE = CastFlowRules.Add(_castE, gain);
            _ui.PayProgress = CastFlowRules.Progress(_castE, energyTarget);
            _ui.PayY = true;
            if (energyBand)
            {
                // In energy-band mode the charge comes from the gathered energy, not from time;
                // AdvanceCharge returns early in this mode, so this is where _charge moves.
                _charge = MagiaHagalazChargeRules.Power(_castE, basic, extra);
                _capped = false;
                ShowCastFlow(_castE, basic, extra);
            }
        }

        private void ShowCastFlow(float energy, float basic, float extra)
        {
            // Shared by the energy-band flow and golem satiety; the bar fills toward the basic
            // amount.
            _ui.PayProgress = MagiaHagalazChargeRules.Fill(energy, basic);
            _ui.PayY = true;
            _ui.StrictFlow = true;
            bool ready = MagiaHagalazChargeRules.Ready(energy, basic);
            float power = MagiaHagalazChargeRules.Power(energy, basic, extra);
            float duration = _selected == SummonKind.Bat
                ? 60f
                : RuneOfAlgizPlugin.DurationForCharge(_chargeLevel, power);
            // HP is computed for level 1, which is why the text says it is without stars.
            float hp = RuneOfAlgizPlugin.HpForCharge(_selected, 1, power);
            string energyText = ready
                ? energy.ToString("0.0") + " Y (minimum " + basic.ToString("0.0") + " Y)"
                : energy.ToString("0.0") + " / " + basic.ToString("0.0") + " Y";
            // The satiety part appears only once the basic amount is reached and extra is above 0.
            // Example: energy 14, basic 10 and extra 8 show "Nasycenie 4.0 / 8.0 Y".
            string satiety = ready && extra > 0f
                ? "Nasycenie " + Mathf.Max(0f, energy - basic).ToString("0.0") + " / " +
                  extra.ToString("0.0") + " Y · "
                : "";
            _ui.PayText = SummonTypes.DisplayName(_selected)
                + " · " + (ready ? "Gotowe" : "Zbieranie") + " · " + energyText
                + "\n" + satiety + duration.ToString("0") + " s · " + hp.ToString("0.#") + " zdrowia bez gwiazdek";
        }

                    /// <summary>Najwyższy charge (0..1) na jaki stać gracza teraz (0 = nie starczy nawet na minimum); -1 = w ogóle nie stać.</summary>
        private static float AffordableCharge(Player p, int level)
        {
            // In cast-flow mode Eitr does not limit the charge, and a rate of 0 or less means Eitr
            // costs nothing.
            if (MagiaCastFlow.AlgizOn) return 1f;
            float rate = EitrRate; if (rate <= 0f) return 1f;
            // Dividing by the rate converts available energy into Eitr units, with a 0.01
            // tolerance. Example: rate 2, available 50, min 10 and extra 20 give (25.01 − 10) / 20
            // ≈ 0.75.
            float peek = MagiaEnergy.Peek(p) / rate + 0.01f;
            float min = RuneOfAlgizPlugin.EitrBaseFor(level), extra = RuneOfAlgizPlugin.EitrChargeFor(level);
            if (peek < min) return -1f;                  // nie stać na nawet minimalne przywołanie
            if (extra <= 0f) return 1f;
            return Mathf.Clamp01((peek - min) / extra);
        }

        private void AdvanceCharge(Player p)
        {
            // Golem satiety replaces time-based charging entirely.
            if (GolemSatActive) { AdvanceGolemSat(); return; }
            if (MagiaCastFlow.AlgizEnergyOn) return;
            // The charge grows by the frame time divided by ChargeTime, with a 0.1 s floor. With
            // ChargeTime 2 s the charge goes from 0 to 1 in 2 s regardless of frame rate.
            float step = Time.deltaTime / Mathf.Max(0.1f, RuneOfAlgizPlugin.ChargeTime.Value);
            float want = Mathf.Min(1f, _charge + step);
            float affordable = AffordableCharge(p, _chargeLevel);
            if (affordable < 0f) affordable = 0f;
            // _capped tells the UI that the charge wants to grow past what Eitr allows; the charge
            // itself stops at the affordable level.
            _capped = want > affordable + 0.0001f;
            _charge = Mathf.Min(want, affordable);
        }

        private void StopCharging()
        {
            _charging = false;
            // Clears the gathered satiety and flow energy and releases the flow claim for Algiz.
            _satE = 0f; _castE = 0f; MagiaCastFlow.Release("Algiz");
            _ui.HideImmediate();
            _marker.Hide();
        }

        /// <summary>
        /// Together with _lastCastTime, this gives the cooldown window read by CooldownRemaining.
        /// </summary>
        private float _lastCooldown = 0f;        // cooldown ostatniego rzutu (s)
        /// <summary>
        /// Position of _selected in the current wheel list; it is re-synced every frame in
        /// UpdateTypeSelect.
        /// </summary>
        private int _typeIndex;
        private SummonKind _selected;
        private int _lastStars;
        /// <summary>
        /// The last MagiaBookCastGate epoch seen; Tick stops any charge when the gate's epoch
        /// differs.
        /// </summary>
        private int _bookCancelEpoch;

        private void UpdateChargeHum()
        {
            // The target volume is 0.28 times the sound volume times a factor from 0.55 at zero
            // charge to 1.0 at full charge, and 0 when not charging.
            float target = _charging ? 0.28f * RuneSounds.Volume * (0.55f + 0.45f * _charge) : 0f;
            if (_hum == null)
            {
                // No source is created until there is something to play and a scene exists.
                if (target <= 0f || ZNetScene.instance == null) return;
                _hum = RuneSounds.CreateSource(gameObject, spatial: false, minDist: 1f, maxDist: 10f);
                _hum.clip = RuneSounds.Get(RuneSounds.Kind.ChargeLoop);
                _hum.loop = true;
                _hum.volume = 0f;
            }
            // Volume moves linearly, reaching full scale in 0.25 s while charging and fading out
            // in 0.15 s after. Pitch rises from 0.75 to 1.15 with the charge.
            _hum.volume = Mathf.MoveTowards(_hum.volume, target, Time.deltaTime / (_charging ? 0.25f : 0.15f));
            _hum.pitch = 0.75f + 0.4f * Mathf.Clamp01(_charge);
            // The clip is started and stopped around a small threshold, so the loop keeps playing
            // during the fade-out and stops only once it is nearly silent.
            if (_hum.volume > 0.0005f)
            {
                if (!_hum.isPlaying && _hum.clip != null) _hum.Play();
            }
            else if (_hum.isPlaying)
                _hum.Stop();
        }

        private void UpdateTypeSelect(int level)
        {
            // The wheel depends on the level, so a type may vanish when the level changes.
            var wheel = SummonTypes.WheelKinds(level);
            if (wheel.Count == 0) return;
            // If the selected type is not on the wheel, the selection falls back to the first
            // entry.
            if (!wheel.Contains(_selected)) { _typeIndex = 0; _selected = wheel[0]; }
            else _typeIndex = wheel.IndexOf(_selected);
            // When the book takes the scroll wheel, the type is only kept in sync, never changed.
            if (MagiaBookExtras.ShouldStealWheel()) return;

            if (Mathf.Abs(Input.mouseScrollDelta.y) < 0.01f) return;
            if (_charging) return;   // w trakcie ramki nie zmieniamy typu (koszt/ładowanie zależą od typu)

            // Scrolling up moves to the previous type, and indices wrap. Example with 3 types:
            // index 0 scrolled up gives (0 − 1 + 3) % 3 = 2.
            int dir = Input.mouseScrollDelta.y > 0 ? -1 : 1;
            _typeIndex = (_typeIndex + dir + wheel.Count) % wheel.Count;
            _selected = wheel[_typeIndex];
            if (MagiaCastFlow.AlgizOn)
            {
                Msg(SummonTypes.DisplayName(_selected) +
                    " (" + SummonTypes.CostText(_selected, level) + ")", throttle: true);
                return;
            }
            if (MagiaEnergySummons.On)
                Msg($"{SummonTypes.DisplayName(_selected)} (obciążenie {MagiaEnergySummons.RateFor(SummonTypes.Reserve(_selected)):0.##} Y/s)", throttle: true);
            else
                Msg(_selected == SummonKind.Bat
                    ? SummonTypes.DisplayName(_selected) + " (" + SummonTypes.CostText(_selected, level) + " eitru)"
                    : $"{SummonTypes.DisplayName(_selected)} (−{SummonTypes.Reserve(_selected):0} Eitr zajęte)", throttle: true);
        }

        private static bool PlayerTakesInput(Player p) => MagiaCasterKit.TakesInput(p);

        internal static ItemDrop.ItemData GetEquippedRune(Player p) => MagiaCasterKit.Equipped(p, RuneOfAlgizPlugin.IsRune);

        internal static bool IsRuneEquipped(Player p) => GetEquippedRune(p) != null;

        /// <summary>
        /// Never negative; it is 0 before the first cast.
        /// </summary>
        private float CooldownRemaining() => Mathf.Max(0f, _lastCastTime + _lastCooldown - Time.time);

        private void Msg(string text, bool throttle = false)
        {
            // One 0.75 s throttle window is shared by all throttled messages, and unthrottled
            // messages also restart it.
            if (throttle && Time.time - _lastMsgTime < 0.75f) return;
            _lastMsgTime = Time.time;
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, text);
        }

        /// <summary>
        /// Clamped so a negative rate can never make costs negative.
        /// </summary>
        private static float EitrRate => Mathf.Max(0f, MagiaEnergy.Rate());
        /// <summary>Realny koszt typu dla gracza — jednostki eitru × kurs.</summary>
        private static float RealCost(int level, float charge) => RuneOfAlgizPlugin.EitrCostFor(level, charge) * EitrRate;

        // ---------------- Unity lifecycle ----------------

        private void Update()
        {
            // Tick runs first so charge and UI state are current before the sound, charge ring,
            // marker and HUD update in the same frame.
            try
            {
                Tick();
                UpdateChargeHum();
                _ui.Tick();
                _marker.Tick();
                _hud.Tick();
            }
            catch (Exception e)
            {
                // On any error, charging is stopped and the RMB swallow flag is released, so a
                // failing frame cannot leave Block suppressed.
                try { StopCharging(); }
                catch (Exception ex) { MagiaLog.Site("RuneOfAlgiz.RuneCaster.Update#stop", ex); }
                s_swallowRmb = false;
                MagiaLog.Once(RuneOfAlgizPlugin.Log, "algiz.caster",
                    "Błąd w obsłudze Algiz: " + e, LogLevel.Error);
            }
        }

        /// <summary>
        /// Resets the static flags too, so the block patches are not left suppressed while this
        /// component is off.
        /// </summary>
        private void OnDisable()
        {
            StopCharging();
            _hud.HideImmediate();
            if (_hum != null) _hum.Stop();
            s_swallowRmb = false;
            s_aimedOwnedMinion = false;
            _prevHeld = false;
        }

        private void OnDestroy()
        {
            // OnDisable's reset runs first, then the UI helpers are released.
            OnDisable();
            _marker.Dispose();
            _ui.Destroy();
            _hud.Destroy();
        }

        private bool _charging;
        private float _charge;
        private bool _capped;
        /// <summary>
        /// The rune level captured when charging starts; it is used for costs and durations for the
        /// whole charge.
        /// </summary>
        private int _chargeLevel;
        /// <summary>
        /// The previous frame's attack-held state, used to turn holding into a single press edge.
        /// </summary>
        private bool _prevHeld;
        /// <summary>
        /// Energy gathered through the cast flow during the current charge, in Y; it is reset on
        /// press and in StopCharging.
        /// </summary>
        private float _castE;

        private void Tick()
        {
            if (Player.m_localPlayer == null)
            {
                StopCharging();
                _hud.HideImmediate();
                return;
            }
            // A change of the book gate's epoch stops any charge in progress. If StopCharging
            // throws, the charging flag is still cleared.
            if (_bookCancelEpoch != MagiaBookCastGate.Epoch)
            {
                _bookCancelEpoch = MagiaBookCastGate.Epoch;
                try { StopCharging(); }
                catch (Exception ex) { MagiaLog.Site("RuneCaster.L150", ex);
                    try { if (_charging) _charging = false; }
                    catch (Exception ingex) { MagiaLog.Site("RuneOfAlgiz/RuneCaster.Tick#1", ingex); }
                }
            }

            var p = Player.m_localPlayer;
            if (p == null || ZNet.instance == null)
            {
                StopCharging();
                _prevHeld = false;
                _hud.Hide();
                return;
            }
            // Swarm glyphs update before the rune check, so they stay current even without the
            // rune equipped.
            BatAnchorGlyphs.Tick();
            bool playerOK = PlayerTakesInput(p) && !p.InPlaceMode() && !p.IsDead()
                && !Hud.InRadial();

            // Rozkazy dla przywołań działają też bez runy na pasku.
            var rune = GetEquippedRune(p);
            bool hasMinions = AlgizFamiliar.CountFor(p.GetPlayerID()) > 0;
            // Orders go out with the rune equipped, or without it when the player owns summons.
            if (playerOK && (rune != null || hasMinions)) TryCommandAttack(p, rune != null);

            // This flag is recomputed every frame and raised only by the aim check below.
            s_aimedOwnedMinion = false;
            if (s_swallowRmb && !ZInput.GetButton("Block") && !ZInput.GetButton("JoyBlock")) s_swallowRmb = false;
            // Dismissal is skipped while charging, because right mouse then cancels the charge
            // instead.
            if (hasMinions & playerOK && !_charging)
            {
                try
                {
                    s_aimedOwnedMinion = AlgizFamiliar.FindNearbyOwned(p, 14f) != null
                        || BatAnchorGlyphs.AimedOwnSwarm(p) != 0;
                }
                catch (Exception ex) { MagiaLog.Site("RuneOfAlgiz/RuneCaster.Tick#2", ex); }
                TryDismiss(p);
            }
            if (rune == null)
            {
                StopCharging();
                _prevHeld = false;
                _hud.HideImmediate();
                return;
            }

            // runo ma się nie niszczyć
            float maxDur = rune.GetMaxDurability();
            // Durability is restored to its maximum every frame, so the rune never wears out.
            if (rune.m_durability < maxDur) rune.m_durability = maxDur;

            if (!playerOK)
            { StopCharging(); _prevHeld = false; _hud.HideImmediate(); return; }

            int level = RuneOfAlgizPlugin.ClampLevel(rune.m_quality);
            UpdateTypeSelect(level);
            // Bez ramki: podgląd cennika i czasu dla wybranego typu (zamiast paska ładowania).
            if (RuneOfAlgizPlugin.ShowSummonHud.Value && !_charging)
                _hud.Show(_selected, SummonTypes.Reserve(_selected), level);
            else if (_charging)
                _hud.Hide();

            KeyCode altKey = RuneOfAlgizPlugin.AltKey.Value;
            // Holding counts from attack, the joystick attack, or the configured extra key when
            // one is set.
            bool held = ZInput.GetButton("Attack") || ZInput.GetButton("JoyAttack") ||
                        (altKey != KeyCode.None && ZInput.GetKey(altKey, false));
            // A press is true only on the first held frame, so holding after a cancel or a failed
            // check does not restart the charge.
            bool press = held && !_prevHeld;
            _prevHeld = held;
            // Only the frame the button goes down cancels, so a Block held from before does not
            // cancel a new charge.
            bool blocked = ZInput.GetButtonDown("Block") || ZInput.GetButtonDown("JoyBlock");

            if (_charging)
            {
                // Cancelling returns the golem satiety and any flow energy gathered, releases the
                // flow and starts no cooldown.
                if (blocked) { _charging = false; CancelGolemSat(); if (_castE > 0f) MagiaCastFlow.Cancel(_castE); MagiaCastFlow.Release("Algiz"); _ui.Cancel(); _marker.Hide(); Msg("Anulowano"); return; }
                if (!held)
                {
                    // The charge and satiety are captured before the fields are cleared, since
                    // TryCast receives them as arguments.
                    float c = _charge;
                    MagiaCastFlow.Release("Algiz");
                    float satE = GolemSatActive ? _satE : -1f;
                    _charging = false; _satE = 0f;
                    if (TryCast(p, c, satE))
                    { _ui.Cast(); _marker.Flash(); }
                    else { _ui.Cancel(); _marker.Hide(); }
                }
                else
                {
                    // Time-based charge advances first, then the flow. In energy-band mode
                    // AdvanceCharge returns at once and AdvanceCastFlow sets _charge from the
                    // gathered energy.
                    AdvanceCharge(p);
                    AdvanceCastFlow(p);
                    float c = _charge;
                    string info = ChargeInfo(_selected, _chargeLevel, c);
                    // The ring shows satiety in golem mode and otherwise the real Eitr cost at the
                    // current charge.
                    _ui.SetCharge(c, info, GolemSatActive ? _satE : RealCost(_chargeLevel, c), _capped);
                    UpdateMarker(p, _chargeLevel);
                }
            }
            else if (press)
            {
                // The press is refused, with its message, if any cast check fails, so no charge
                // starts.
                if (!CheckCanCast(p, level)) return;
                _charging = true;
                _charge = 0f;
                _satE = 0f;
                _castE = 0f;
                _ui.PayY = MagiaCastFlow.AlgizOn && !GolemSatActive;
                _ui.PayProgress = -1f;
                _capped = false;
                // The level is captured here and used for the whole charge.
                _chargeLevel = level;
                // The bar is optional; charging proceeds the same way with it hidden.
                if (RuneOfAlgizPlugin.ShowChargeBar.Value)
                {
                    _ui.Begin();
                    if (GolemSatActive)
                        ShowCastFlow(0f, MagiaEnergyGolem.Price,
                            RuneOfAlgizPlugin.EitrChargeFor(level));
                    else if (MagiaCastFlow.AlgizEnergyOn)
                        ShowCastFlow(0f,
                            _selected == SummonKind.Bat ? 120f : AlgizFlowCosts.Basic(_selected, level),
                            _selected == SummonKind.Bat ? 0f : AlgizFlowCosts.Extra(_selected, level));
                    _ui.SetCharge(0f, ChargeInfo(_selected, level, 0f), RealCost(level, 0f), false);
                }
            }
        }

        private static float DurationForCharge(int level, float charge) =>
            RuneOfAlgizPlugin.DurationForCharge(level, charge);

        private static string ChargeInfo(SummonKind kind, int level, float charge) =>
            $"{SummonTypes.DisplayName(kind)}  {DurationForCharge(level, charge):0} s";

        // ---------------- Golem za Eitr ----------------

        private bool GolemSatActive => _selected == SummonKind.Golem && MagiaEnergyGolem.On;

        /// <summary>
        /// Satiety is capped at price plus extra. Example: price 30 and extra 20 cap it at 50, and
        /// the power comes from how far it has filled past the price.
        /// </summary>
        private void AdvanceGolemSat()
        {
            float price = MagiaEnergyGolem.Price;
            float extra = RuneOfAlgizPlugin.EitrChargeFor(_chargeLevel);
            float gain = MagiaEnergyGolem.GrantExtra(_satE, extra);
            if (gain > 0f) _satE = Mathf.Min(price + extra, _satE + gain);
            _charge = MagiaHagalazChargeRules.Power(_satE, price, extra);
            _capped = false;
            ShowCastFlow(_satE, price, extra);
        }

        private void CancelGolemSat()
        {
            // Hands the gathered satiety back through MagiaEnergyGolem.Cancel before zeroing it.
            MagiaEnergyGolem.Cancel(_satE);
            _satE = 0f;
        }
        private float _satE;
        /// <summary>
        /// A cached accessor for Player.m_hovering, built on first use in HoverObject.
        /// </summary>
        private static AccessTools.FieldRef<Player, GameObject> s_hovering;
        /// <summary>Obiekt na który patrzy gracz.</summary>
        private static GameObject HoverObject(Player p)
        {
            try
            {
                // If building or reading the accessor throws, the error is logged and null is
                // returned, so Use is not treated as aimed at an object.
                if (s_hovering == null)
                    s_hovering = AccessTools.FieldRefAccess<Player, GameObject>("m_hovering");
                return s_hovering(p);
            }
            catch (Exception ex) { MagiaLog.Site("RuneCaster.L275", ex); return null; }
        }

        // ---------------- rozkaz "Atakuj!" (key Use), podwójne Use = szybszy chowaniec ----------------

        private void TryCommandAttack(Player p, bool runeEquipped)
        {
            // Reacts only on the frame Use goes down.
            if (!ZInput.GetButtonDown("Use") && !ZInput.GetButtonDown("JoyUse")) return;
            // Doors, chests and other interactables keep the Use key.
            if (UseBelongsToDoorOrChest(p)) return;

            // Each of these checks may claim Use for another rune first; when a check throws, it
            // is logged and treated as not claiming.
            try { if (RuneOfLight.RuneCaster.WouldConsumeUse(p)) return; }
            catch (Exception ex) { MagiaLog.Site("RuneCaster.TryCommandAttack#1", ex); }
            try { if (MagiaCirclePour.WouldConsumeUse(p)) return; }
            catch (Exception ex) { MagiaLog.Site("RuneCaster.TryCommandAttack#2", ex); }
            try { if (RuneOfIsaz.RuneCaster.WouldConsumeUse(p)) return; }
            catch (Exception ex) { MagiaLog.Site("RuneCaster.TryCommandAttack#3", ex); }
            try { if (RuneOfHealing.RuneCaster.WouldConsumeUse(p)) return; }
            catch (Exception ex) { MagiaLog.Site("RuneCaster.TryCommandAttack#4", ex); }

            // podwójne Use = przyspieszenie chowańców w pobliżu
            float now = Time.unscaledTime;
            // Unscaled time keeps the double-tap window independent of time scale.
            bool quickTap = (now - _lastETap) <= DoubleEWindow;
            // The timestamp updates on every Use press that gets this far, so in a rapid series
            // each press after the first counts as a double tap.
            _lastETap = now;
            if (quickTap && AlgizFamiliar.CountFor(p.GetPlayerID()) > 0)
            {
                // The hurry order goes to this player's summons with two fixed arguments. If none
                // are hurried, the press falls through to the attack or move order.
                int hurried = AlgizFamiliar.CommandHurry(
                    p.GetPlayerID(), 6.5f,
                    1.85f);
                if (hurried > 0)
                {
                    Msg($"Przyspieszenie!  ({hurried} przywołań)  [E×2]");
                    return;
                }
            }

            var enemy = FindLookEnemy(p);
            if (enemy == null)
            {
                // A move order needs the rune equipped and at least one summon.
                if (!runeEquipped || AlgizFamiliar.CountFor(p.GetPlayerID()) <= 0) return;
                var algRune = GetEquippedRune(p);
                // Falls back to quality 1 when the rune cannot be read.
                int algLevel = RuneOfAlgizPlugin.ClampLevel(algRune != null ? algRune.m_quality : 1);
                if (!TryAim(p, algLevel, out RaycastHit ground, out bool groundInRange, out float _)
                    || !groundInRange) return;
                // Surfaces whose normal has a vertical part under 0.55, roughly steeper than 57°,
                // are refused as rally points.
                if (ground.normal.y < 0.55f) return;
                // The flattened direction from player to point goes to CommandMove along with the
                // point.
                Vector3 towards = ground.point - p.transform.position;
                towards.y = 0f;
                int ordered = AlgizFamiliar.CommandMove(p.GetPlayerID(), ground.point, towards);
                if (ordered > 0)
                {
                    _marker.Show(ground.point, ground.normal, 1.2f, true,
                        Vector3.Distance(GameCamera.instance.transform.position, ground.point));
                    _marker.Flash();
                    Msg($"Naprzód! → punkt zbiórki  ({ordered} przywołań)");
                }
                return;
            }

            // An attack order without the rune still needs at least one summon.
            if (!runeEquipped && AlgizFamiliar.CountFor(p.GetPlayerID()) <= 0) return;

            AlgizFamiliar.CommandAttack(p.GetPlayerID(), enemy);
            string targetName = null;
            // The name falls back from the raw name to the localized one, then to a generic word.
            try { targetName = enemy.m_name; } catch (Exception ex) { MagiaLog.Site("RuneCaster.TryCommandAttack#5", ex); }
            if (string.IsNullOrEmpty(targetName))
                try { targetName = Localization.instance.Localize(enemy.m_name); }
                catch (Exception ex) { MagiaLog.Site("RuneCaster.TryCommandAttack#6", ex); }
            if (string.IsNullOrEmpty(targetName)) targetName = "wróg";
            int cnt = AlgizFamiliar.CountFor(p.GetPlayerID());
            Msg($"Do ataku! → {targetName}  ({cnt} przywołań)");
        }

        /// <summary>
        /// Wróg pod celownikiem gracza: najpierw trafienie promienia kamery,
        /// a gdy pudło — najbliższy celownika w stożku około 20°.
        /// </summary>
        private static Character FindLookEnemy(Player p)
        {
            var cam = GameCamera.instance;
            if (cam == null) return null;
            Ray ray = new Ray(cam.transform.position, cam.transform.forward);

            int mask = MagiaCasterKit.OrderCharacterMask;

            Character target = null;
            // The direct hit is tried first, up to 28 m; a collider's parent Character is taken as
            // the hit.
            if (Physics.Raycast(ray, out RaycastHit hit, 28f, mask, QueryTriggerInteraction.Ignore))
                target = hit.collider != null ? hit.collider.GetComponentInParent<Character>() : null;
            // A hit on something that cannot be ordered at is discarded, which lets the cone
            // search below run.
            if (!IsOrderTarget(target)) target = null;

            // pudło: dopuszczamy tego najbliżej celownika (≈20°)
            if (target == null)
            {
                // A dot threshold of 0.94 is about 20° from the crosshair. The aim point is 1 m
                // above each character's position.
                float bestDot = 0.94f;
                foreach (var ch in Character.GetAllCharacters())
                {
                    if (!IsOrderTarget(ch)) continue;
                    Vector3 to = (ch.transform.position + Vector3.up) - ray.origin;
                    float dist = to.magnitude;
                    // Characters beyond 28 m, or closer than 0.4 m to the camera, are skipped.
                    if (dist > 28f || dist < 0.4f) continue;
                    float dot = Vector3.Dot(ray.direction, to / dist);
                    // The winner is the one closest in angle to the crosshair, not the nearest in
                    // distance.
                    if (dot > bestDot) { bestDot = dot; target = ch; }
                }
            }
            return target;
        }

        private static bool IsOrderTarget(Character ch)
        {
            if (ch == null || ch.IsDead()) return false;
            // A throwing check is logged and skipped, so the character can still qualify.
            try { if (ch.IsPlayer() || ch.IsTamed()) return false; } catch (Exception ex) { MagiaLog.Site("RuneCaster.IsOrderTarget#1", ex); }
            // The player's own Algiz summons are never attack targets.
            if (ch.GetComponent<AlgizFamiliar>() != null) return false;
            try { if (ch.GetFaction() == Character.Faction.Players) return false; }
            catch (Exception ex) { MagiaLog.Site("RuneCaster.IsOrderTarget#2", ex); }
            return true;
        }

        /// <summary>Czy Use trafia w obiekt świata (kufer, drzwi), a nie w postać.</summary>
        private static bool UseBelongsToDoorOrChest(Player p)
        {
            var ho = HoverObject(p);
            if (ho == null) return false;
            // A hover on a character, or on any part of one, never counts as a door or chest.
            if (ho.GetComponentInParent<Character>() != null) return false;
            try { return ho.GetComponentInParent<Interactable>() != null; }
            catch (Exception ex) { MagiaLog.Site("RuneCaster.L378", ex); return false; }
        }

        // ---------------- PPM: najpierw symbol, potem stronnik ----------------

        private void TryDismiss(Player p)
        {
            bool block = ZInput.GetButton("Block") || ZInput.GetButton("JoyBlock");
            // puszczony PPM czyści flagę nawet gdy nie ma czego odesłać
            if (s_swallowRmb && !block) s_swallowRmb = false;

            // Patrzenie w aktywny symbol ma pierwszeństwo przed odsyłaniem przywołań.
            bool wrecksSign = false;
            // Aiming at any of these signs or circles takes priority and turns off both swarm and
            // single-summon dismissal for this frame.
            try
            {
                if (MagiaRuniczna.CircleAimHover.TryGetAimedCircle(out _, out _, out _))
                    wrecksSign = true;
                if (RuneOfLaguz.LaguzZone.AimingAtOwnSign()) wrecksSign = true;
                if (RuneOfIngwaz.IngwazZone.AimingAtOwnSign()) wrecksSign = true;
                if (RuneOfDagaz.DagazZone.AimingAtOwnSign()) wrecksSign = true;
                if (RuneOfGebo.GeboZone.AimingAtOwnSign()) wrecksSign = true;
                if (RuneOfEhwaz.EhwazBond.AimedOwn() != null) wrecksSign = true;
                if (MagiaRuniczna.CircleAimHover.AimingAtLight()) wrecksSign = true;
            }
            catch (Exception ex) { MagiaLog.Site("RuneCaster.TryDismiss#1", ex); }
            int aimedSnap = 0;
            // Returns the aimed swarm id, or 0 when none, plus a snapshot value used as the key of
            // the hold gate.
            int aimedSwarm = wrecksSign ? 0 : BatAnchorGlyphs.AimedOwnSwarm(p, out aimedSnap);
            // ta sama bramka przytrzymania PPM dla roju i pojedynczego przywołania
            if (aimedSwarm != 0)
            {
                // Until the hold completes, holding Block only swallows right mouse so it does not
                // also block.
                if (!MagiaDispelHold.Ready("AlgizSwarm", aimedSnap, true, block, "Odwołanie roju"))
                { if (block) s_swallowRmb = true; return; }
                // odsyła tylko rój, na który patrzysz
                var dismissed = AlgizFamiliar.SwarmOf(p.GetPlayerID(), aimedSwarm);
                // Only the bats of the aimed swarm id are dismissed.
                foreach (var bat in dismissed) bat.Dismiss();
                try
                {
                    // The break sound plays at the first dismissed bat's anchor.
                    if (dismissed.Count > 0)
                        RuneSounds.PlayAt(RuneSounds.Kind.Break, dismissed[0].AnchorPos, 0.7f, 24f, 0.9f);
                }
                catch (Exception ex) { MagiaLog.Site("RuneCaster.TryDismiss#swarm", ex); }
                s_swallowRmb = true;
                Msg($"Odwołano rój nietoperzy ×{dismissed.Count}");
                return;
            }

            // Picks an owned summon within 14 m, unless a sign took priority.
            var best = wrecksSign ? null : AlgizFamiliar.FindNearbyOwned(p, 14f);
            // The instance id keys the hold gate, so switching to another summon mid-hold gives a
            // different key; 0 means no target.
            int aimed = best != null ? best.GetInstanceID() : 0;
            if (!MagiaDispelHold.Ready("Algiz", aimed, best != null, block, null))
            {
                if (best != null && block) s_swallowRmb = true;
                return;
            }

            // Past the gate, best is used directly for its name, reserve and position.
            string kindName = SummonTypes.DisplayName(best.Kind);
            // The reserve cost is reported as the Eitr freed by the dismissal.
            float refund = best.ReserveCost;
            try { RuneSounds.PlayAt(RuneSounds.Kind.Break, best.transform.position, 0.7f, 24f, 0.9f); }
            catch (Exception ex) { MagiaLog.Site("RuneCaster.TryDismiss#2", ex); }
            best.Dismiss();
            // Right mouse stays swallowed until Block is released, so finishing a dismissal does
            // not turn into a block.
            s_swallowRmb = true;
            Msg($"Odesłano: {kindName}  (+{refund:0} eitru wolne)");
        }
    }

}
