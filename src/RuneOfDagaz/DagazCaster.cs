/*
 * Reads the local player's mouse, wheel and use-key input each frame and turns it into Dagaz
 * actions, checked in a fixed order: dispelling an own dome under a held RMB, pouring eitr into an
 * aimed dome, cleansing the player or mount, resizing with the wheel, and an LMB hold whose
 * release fires a cleanse or places a dome. Before any of these checks, each frame ticks the
 * pocket and aura systems. DagazCastFlow keeps static flow state for one hold: Begin zeroes it on
 * press, Advance adds to it on every held frame, and End or Abort releases it on release or
 * interruption. DagazCleanseNet is attached to players and creatures with Tameable through a
 * Harmony postfix on Character.Awake. It clears negative effects directly when the local peer owns
 * the target, and otherwise asks the owner by RPC.
 */
using System;
using MagiaRuniczna;
using UnityEngine;

namespace RuneOfDagaz
{
    // LMB = Dagaz: krótkie puszczenie oczyszcza, z wciśniętym E stawia bańkę.
    // Podczas trzymania kółko zmienia promień (bez przewijania hotbaru -
    // WheelBlock), a pierścień pokazuje miejsce bańki. RMB trzymany na własnej
    // domenie ją rozprasza, E na celowanej domenie dolewa eitr.
    public class DagazCaster : MonoBehaviour
    {
        // Stan kontrolki wejścia runy.
        private readonly MagiaRuniczna.MagiaRuneInputLatch _input =
            new MagiaRuneInputLatch();

        /// <summary>
        /// True from the LMB press until release or StopSide; the wheel, flow and release branches
        /// below all key off it.
        /// </summary>
        private bool _holding;
        /// <summary>
        /// Latched to true as soon as E is pressed during a hold and kept until release, so release
        /// then places a dome instead of firing a cleanse.
        /// </summary>
        private bool _placeDome;
        /// <summary>
        /// Seconds the current LMB hold has lasted; it is compared with 0.28 on release and passed
        /// to DagazCastFlow.Advance.
        /// </summary>
        private float _hold;
        /// <summary>
        /// Radius for the pending dome, reset to MinRadius on every press and clamped between
        /// MinRadius and the hand limit for the current level.
        /// </summary>
        private float _chosen = -1f;   // -1 = jeszcze nie ustalony
        /// <summary>
        /// Time.time before which the "not enough eitr" pour message stays suppressed, so it shows
        /// at most once every 1.5 s.
        /// </summary>
        private float _pourMsg;
        /// <summary>
        /// Makes Pour pulse the dome only once per stretch of pouring; it is cleared on any frame
        /// that reaches the normal cast path.
        /// </summary>
        private bool _pulsed;
        private static readonly UnityEngine.Color Gold = new UnityEngine.Color(0.96f, 0.86f, 0.55f, 0.9f);

        private void Update()
        {
            // Tiki domen biegną zawsze, niezależnie od tego, co gracz trzyma w ręku.
            DagazPocket.Tick();
            DagazAura.Tick();

            Player player = Player.m_localPlayer;
            // When the input latch refuses, any hold is torn down and a pending RMB dispel is
            // cancelled, so nothing resumes half-done later.
            if (!_input.Allow(player))
            {
                StopSide();
                MagiaDispelHold.Cancel("Dagaz");
                return;
            }

            bool held = Input.GetMouseButton(1);
            DagazZone pick = DagazZone.AimedOwn();
            bool pickT = held && pick != null;
            // The dispel hold is keyed by the aimed dome's instance id, or 0 when RMB is not on an
            // own dome; pick5Go is what lets the dispel below run.
            bool pick5Go = MagiaDispelHold.Ready("Dagaz", pickT ? pick.GetInstanceID() : 0, pickT, held, null);
            if (pickT)
            {
                if (pick5Go)
                {
                    // The sound uses the dome's position, so it has to play before the object is
                    // destroyed on the next line.
                    try { MagiaSoftTone.Play(MagiaSoftTone.Voice.Dagaz, pick.transform.position, false, RuneOfDagazPlugin.SoundGain()); }
                    catch (Exception ex) { MagiaLog.Site("RuneOfDagaz/DagazCaster.Update#1", ex); }
                    // The burst is built from the object first because Destroy removes it.
                    try { MagiaCircleBurst.FromObject(pick.gameObject); MagiaOwn.Destroy(pick.gameObject); }
                    catch (Exception ex) { MagiaLog.Site("RuneOfDagaz/DagazCaster.Update#2", ex); }
                }
                MagiaPlaceRing.Hide("Dagaz");
                DagazZone.HidePreview();
                return; // RMB na własnej domenie = rozproszenie, nie pole Dagaz
            }
            if (!MagiaBookAccess.IsBookEquipped(player))
            {
                StopSide();
                ShowInfo(null);
                return; // bez księgi nic nie rzucamy
            }
            // The equipped book decides which rune it acts as; without Dagaz only pouring into an
            // aimed dome stays available.
            ItemDrop.ItemData bookItem = MagiaCasterKit.BookItem(player);
            bool dagazActing = MagiaBookAccess.IsBookActingAs(MagiaRuneId.Dagaz, bookItem);
            if (!dagazActing)
            {
                // Księga działa jako inna runa: wciąż dolewaj Dagaz klawiszem E.
                if (MagiaPourGate.Allowed(player) && UseHeld())
                {
                    DagazZone aimedP = DagazZone.AimedAny();
                    if (aimedP != null) { Pour(player, aimedP); return; }
                }
                StopSide();
                ShowInfo(MagiaPourGate.Allowed(player) ? DagazZone.AimedAny() : null);
                return; // tylko informacja o celowanej domenie
            }

            bool wheelHeld = Input.GetMouseButton(0);
            bool wheelDown = Input.GetMouseButtonDown(0);
            bool useHeld = UseHeld();

            // Gdy nie trzymasz LMB, oczyszczanie gracza/wierzchowca ma pierwszeństwo.
            if (!_holding && DagazPlayerCleanse.Tick(player, useHeld)) { MagiaPlaceRing.Hide("Dagaz"); return; }

            // Domena celowana ma priorytet: rolka dostraja jej promień, a E dolewa.
            DagazZone aimed = DagazZone.AimedAny();
            // The wheel sets a radius while holding or while aiming at a dome; otherwise it is
            // released to hotbar scrolling.
            bool wheelIsRadius = _holding || aimed != null;
            DagazWheelBlock.Consume = wheelIsRadius;
            if (wheelIsRadius)
            {
                int notches = DagazWheelBlock.ReadNotch();
                if (notches != 0)
                {
                    float step = RuneOfDagazPlugin.WheelStep != null ? RuneOfDagazPlugin.WheelStep.Value : 1f;
                    // An aimed dome is resized only when no hold is active; during a hold the
                    // wheel always sizes the pending dome, even over an aimed one.
                    if (aimed != null && !_holding)
                        aimed.SetRadius(aimed.Radius + notches * step);
                    else
                    {
                        // -1 means unset. Example with step 1: _chosen 5 and two notches up gives
                        // 7, unless HandR for the level is lower.
                        if (_chosen < 0f) _chosen = RuneOfDagazPlugin.MinRadius();
                        float min = RuneOfDagazPlugin.MinRadius();
                        float max = MagiaHandLimits.HandR(MagiaRuneId.Dagaz, Level());
                        _chosen = Mathf.Clamp(_chosen + notches * step, min, max);
                    }
                }
            }
            else DagazWheelBlock.Consume = false;

            // Refilling an aimed dome takes priority over starting or continuing a cast this
            // frame, but not over ending a hold whose button was let go.
            if (useHeld && aimed != null && !(_holding && !wheelHeld)) { Pour(player, aimed); return; }

            // Reaching here means no pour this frame, so the next E press in Pour may pulse again.
            _pulsed = false;
            ShowInfo(aimed);

            if (_holding && held) { StopSide(); return; } // RMB w trakcie trzymania przerywa rzucanie

            // A fresh press zeroes the flow and the hold timer and restarts the radius at
            // MinRadius.
            if (wheelDown)
            {
                _holding = true;
                _placeDome = false;
                _hold = 0f;
                DagazCastFlow.Begin();
                _chosen = RuneOfDagazPlugin.MinRadius();
                try { MagiaSoftTone.BeginHold(MagiaSoftTone.Voice.Dagaz, gameObject, RuneOfDagazPlugin.SoundGain()); }
                catch (Exception ex) { MagiaLog.Site("RuneOfDagaz/DagazCaster.Update#7", ex); }
            }

            if (_holding && wheelHeld)
            {
                // E only ever sets the flag here, never clears it, so a dome hold cannot turn back
                // into a cleanse.
                if (useHeld) _placeDome = true;
                _hold += Time.deltaTime;
                DagazCastFlow.Advance(_placeDome, _hold);
                DagazCastFlow.Chosen = _chosen;
                if (_placeDome)   // bańka: pierścień i podgląd w miejscu celu
                {
                    MagiaHintHud.Clear("Dagaz.oczyszczenie");
                    // Falls back to MinRadius if _chosen was never set above zero.
                    float r = _chosen > 0f ? _chosen : RuneOfDagazPlugin.MinRadius();
                    Vector3 pp;
                    if (AimPoint(out pp))
                    {
                        MagiaPlaceRing.Show("Dagaz", pp, r, Gold);
                        DagazZone.ShowPreview(pp);
                    }
                    else { MagiaPlaceRing.Hide("Dagaz"); DagazZone.HidePreview(); }
                    MagiaHintHud.Set("Dagaz.rozmiar", "<color=#F0D78A>Dagaz  •  " + r.ToString("0") + " m</color>", 36f);
                    // In scale mode the size hint is cleared right away, because
                    // DagazCastFlow.Advance writes its own sign hint under "Dagaz.koszt".
                    if (MagiaCastFlow.DagazScaleOn) MagiaHintHud.Clear("Dagaz.rozmiar");
                }
                else   // oczyszczenie: bez pierścienia i podglądu
                {
                    MagiaPlaceRing.Hide("Dagaz");
                    DagazZone.HidePreview();
                    MagiaHintHud.Clear("Dagaz.rozmiar");
                    DagazWheelBlock.Consume = false;  // kółko przewija hotbar
                    MagiaHintHud.Set("Dagaz.oczyszczenie", "<color=#F0D78A>Oczyszczenie  •  E stawia bańkę</color>", 36f);
                }
            }

            if (_holding && !wheelHeld)
            {
                // Captured before the flags are reset, since the outcome below depends on it.
                bool wasDome = _placeDome;
                _holding = false;
                _placeDome = false;
                try { MagiaSoftTone.EndHold(MagiaSoftTone.Voice.Dagaz); }
                catch (Exception ex) { MagiaLog.Site("RuneOfDagaz/DagazCaster.Update#8", ex); }
                MagiaPlaceRing.Hide("Dagaz");
                DagazZone.HidePreview();
                MagiaHintHud.Clear("Dagaz.rozmiar");
                MagiaHintHud.Clear("Dagaz.oczyszczenie");
                // Zbyt krótkie kliknięcie nic nie rzuca, chyba że to rzut
                // światłem oczyszczenia przy włączonym przepływie.
                if (_hold >= 0.28f || (!wasDome && MagiaLightThrow.On && MagiaCastFlow.DagazOn))
                {
                    // Example: a 0.2 s dome hold is below 0.28, so nothing is placed; the
                    // light-throw exception covers only cleanses.
                    if (wasDome) TryPlace(player);
                    else DagazWash.Fire(player);
                }
                // Called on every release, cast or not, so the collected flow is always released
                // and the cost hint cleared.
                DagazCastFlow.End();
                _hold = 0f;
            }
            else if (!_holding)
            {
                MagiaPlaceRing.Hide("Dagaz");
                DagazZone.HidePreview();
                MagiaHintHud.Clear("Dagaz.rozmiar");
            }
        }

        // Dagaz nieaktywny: opuść stan trzymania, uspokój dźwięk
        // i pozbądź się pierścienia oraz hintów.
        private void StopSide()
        {
            // Stops any running player cleanse whenever the caster drops out of its active state.
            DagazPlayerCleanse.Stop(true);
            // Przerwane trzymanie anuluje zebrany przepływ.
            if (_holding) DagazCastFlow.Abort();
            // Unlike End on release, an interrupted hold goes through Abort first, which cancels
            // any flow already gathered.
            _holding = false;
            _placeDome = false;
            _hold = 0f;
            try { MagiaSoftTone.EndHold(MagiaSoftTone.Voice.Dagaz); }
            catch (Exception ex) { MagiaLog.Site("DagazCaster.StopSide#1", ex); }
            DagazWheelBlock.Consume = false;
            MagiaPlaceRing.Hide("Dagaz");
            DagazZone.HidePreview();
            MagiaHintHud.Clear("Dagaz.rozmiar");
            MagiaHintHud.Clear("Dagaz.oczyszczenie");
            MagiaHintHud.Clear("Dagaz.zdejmij");
            MagiaHintHud.Clear("Dagaz.eitr");
        }

        // Rezonans Dagaza na postaci (L1-L4).
        private static int Level()
        {
            // Clamps the unlock to 1–4; if reading it throws, level 1 is used.
            try { return Mathf.Clamp(MagiaBookState.GetUnlock(MagiaRuneId.Dagaz), 1, 4); }
            catch (Exception __ex) { MagiaLog.Site("DagazCaster.L184", __ex); return 1; }
        }

        // Klawisz użycia: Use/JoyUse, a awaryjnie E.
        private static bool UseHeld()
        {
            // ZInput failures are logged and the raw E key is used as a fallback.
            try { if (ZInput.GetButton("Use") || ZInput.GetButton("JoyUse")) return true; } catch (Exception __ex) { MagiaLog.Site("DagazCaster.UseHeld#1", __ex); }
            return Input.GetKey(KeyCode.E);
        }

        /// <summary>
        /// Checks the aim, then the cost and the availability of flow or eitr, then spawns; payment
        /// and stats follow only a successful spawn.
        /// </summary>
        private void TryPlace(Player p)
        {
            Vector3 where;
            if (!AimPoint(out where))
            {
                p.Message(MessageHud.MessageType.Center, "Dagaz: wyceluj w ziemię, dach albo inną powierzchnię.");
                return;
            }

            // Koszt bańki z konfiguracji (domyślnie 40).
            float place = RuneOfDagazPlugin.PlaceEitr != null ? RuneOfDagazPlugin.PlaceEitr.Value : 40f;
            // Keeps the configured cost as the reference scale for SignRadius, because place may
            // be replaced by the collected flow.
            float scale = place;
            if (MagiaCastFlow.DagazScaleOn)
            {
                // In scale mode the dome costs whatever flow was gathered, provided SignEnough
                // accepts it against the configured cost.
                if (!CastFlowRules.SignEnough(DagazCastFlow.E, place)) { p.Message(MessageHud.MessageType.Center, "Brak wolnego przepływu – nic nie zebrano."); return; }
                place = DagazCastFlow.E;
            }
            // With flow on, the flow must be complete for the cost; with flow off, the raw eitr
            // check on the next condition applies instead.
            if (MagiaCastFlow.DagazOn && !CastFlowRules.Complete(DagazCastFlow.E, place))
            { p.Message(MessageHud.MessageType.Center, "Za mało przepływu, aby postawić Dagaz."); return; }
            if (!MagiaCastFlow.DagazOn && !MagiaEnergy.HaveRaw(p, place))
            { p.Message(MessageHud.MessageType.Center, "Za mało eitru, aby postawić Dagaz."); return; }
            float chosen = _chosen > 0f ? _chosen : RuneOfDagazPlugin.MinRadius();
            if (MagiaCastFlow.DagazScaleOn)
                chosen = CastFlowRules.SignRadius(DagazCastFlow.E, scale, RuneOfDagazPlugin.MinRadius(), chosen);
            // A failed spawn returns before the sound and payment, so nothing is charged.
            if (!DagazZone.Spawn(where, Level(), place, chosen)) return;
            try { MagiaSoftTone.Play(MagiaSoftTone.Voice.Dagaz, where, true, RuneOfDagazPlugin.SoundGain()); }
            catch (Exception ex) { MagiaLog.Site("DagazCaster.TryPlace#1", ex); }
            // With flow on, the cost was already covered by the gathered flow, so no raw eitr is
            // taken.
            if (!MagiaCastFlow.DagazOn) MagiaEnergy.Pay(p, place, EnergyUse.Cast);
            try { MagiaRuneStats.AddCast(MagiaRuneId.Dagaz); MagiaRuneStats.AddEitr(MagiaRuneId.Dagaz, place); } catch (Exception __ex) { MagiaLog.Site("DagazCaster.TryPlace#2", __ex); }
        }

        /// <summary>
        /// Casts up to 48 m along the camera forward, ignoring trigger colliders; it returns false
        /// without a main camera or a hit.
        /// </summary>
        private static bool AimPoint(out Vector3 point)
        {
            point = Vector3.zero;
            // Gdy żadna z warstw nie istnieje, maska 0 nie trafiłaby niczego;
            // wtedy Raycast testuje wszystkie warstwy.
            Transform cam = Camera.main != null ? Camera.main.transform : null;
            if (cam == null) { return false; }
            int mask = LayerMask.GetMask("Default", "static_solid", "Default_small",
                "piece", "piece_nonsolid", "terrain", "vehicle", "water");
            if (mask == 0) { mask = ~0; }
            RaycastHit hit;
            if (!Physics.Raycast(cam.position, cam.forward, out hit, 48f, mask, QueryTriggerInteraction.Ignore)) return false;
            point = hit.point;
            return true;
        }

        /// <summary>
        /// Fills the aimed dome at PourPerSec (default 20), limited by how much room is left below
        /// its cap, and updates the eitr hint.
        /// </summary>
        private void Pour(Player p, DagazZone aimed)
        {
            bool useDown = false;
            // Only a fresh press pulses the dome; holding the key keeps pouring without repeating
            // the pulse.
            try { useDown = ZInput.GetButtonDown("Use") || ZInput.GetButtonDown("JoyUse"); }
            catch (Exception __ex) { MagiaLog.Site("RuneOfDagaz/DagazCaster.Update#5", __ex); }
            if (!useDown) useDown = Input.GetKeyDown(KeyCode.E);
            if (useDown && !_pulsed)
            {
                aimed.Pulse();
                _pulsed = true;
            }
            float perSec = RuneOfDagazPlugin.PourPerSec != null ? RuneOfDagazPlugin.PourPerSec.Value : 20f;
            // The clamp stops a long frame from pouring a burst: at 20/s, at most 2 is poured per
            // frame.
            float dt = Mathf.Clamp(Time.deltaTime, 0f, 0.1f);
            // Remaining room. Example: cap 200 with 190 poured leaves 10, so a 0.016 s frame pours
            // min(0.32, 10) = 0.32.
            float cap = Mathf.Max(0f, MagiaHandLimits.Cap(MagiaRuneId.Dagaz, aimed, RuneOfDagazPlugin.PoolCap()) - aimed.Poured);
            float amt = Mathf.Min(perSec * dt, cap);
            bool flow = MagiaEnergy.FlowOn;
            // In flow mode the grant can return less than requested, and amt becomes what was
            // actually granted.
            if (flow && cap > 0.05f && amt > 0.001f) amt = MagiaEnergy.FlowGrant("wlew:Dagaz", amt);
            // Room of 0.05 or less counts as full: only the full hint is shown and nothing is
            // paid.
            if (cap <= 0.05f)
            {
                MagiaHintHud.Set("Dagaz.eitr", "<color=#F0D78A>Dagaz pełne  •  "
                    + Mathf.RoundToInt(aimed.Poured) + (MagiaEnergyLabels.PourY ? " Y" : " eitru") + "</color>", 36f);
                return;
            }
            if (amt > 0.001f && (flow || MagiaEnergy.HaveRaw(p, amt)))
            {
                if (!flow) MagiaEnergy.Pay(p, amt, EnergyUse.Pour);
                // Payment uses amt, but the amount added is re-clamped to the cap so Poured never
                // exceeds it.
                float granted = Mathf.Max(0f, Mathf.Min(MagiaHandLimits.Cap(MagiaRuneId.Dagaz, aimed, RuneOfDagazPlugin.PoolCap()), aimed.Poured + amt) - aimed.Poured);
                aimed.AddPoured(granted);
                // Eitr stats count only raw payments, not flow grants.
                try { if (!flow) MagiaRuneStats.AddEitr(MagiaRuneId.Dagaz, amt); } catch (Exception __ex) { MagiaLog.Site("RuneOfDagaz/DagazCaster.Update#6", __ex); }
                MagiaHintHud.Set("Dagaz.eitr", "<color=#F0D78A>Doładowanie Dagaz  •  "
                    + Mathf.RoundToInt(aimed.Poured) + " / "
                    + Mathf.RoundToInt(MagiaHandLimits.Cap(MagiaRuneId.Dagaz, aimed, RuneOfDagazPlugin.PoolCap())) + (MagiaEnergyLabels.PourY ? " Y" : " eitru") + "</color>", 36f);
            }
            else if (!flow && Time.time > _pourMsg)
            {
                // Throttles the shortage message to once every 1.5 s.
                _pourMsg = Time.time + 1.5f;
                p.Message(MessageHud.MessageType.Center, "Za mało eitru, aby doładować Dagaz.");
            }
        }

        // Info-hint gdy nie stawiamy: zapas i promień domeny pod celownikiem,
        // ukrywa się, gdy nie celujesz w domenę.
        private static void ShowInfo(DagazZone aimed)
        {
            // Shows the poured amount, cap and radius of the aimed dome, or clears the hint when
            // no dome is aimed.
            if (aimed != null)
                MagiaHintHud.Set("Dagaz.eitr", "<color=#F0D78A>Dagaz  •  "
                    + Mathf.RoundToInt(aimed.Poured) + " / "
                    + Mathf.RoundToInt(MagiaHandLimits.Cap(MagiaRuneId.Dagaz, aimed, RuneOfDagazPlugin.PoolCap()))
                    + (MagiaEnergyLabels.PourY ? " Y" : " eitru")
                    + "  •  " + aimed.Radius.ToString("0") + " m</color>", 36f);
            else
                MagiaHintHud.Clear("Dagaz.eitr");
        }
    }

    // Przepływ zbierany podczas trzymania Dagaz i podpowiedź jego kosztu.
    internal static class DagazCastFlow
    {
        /// <summary>
        /// E is the flow gathered during the current hold; Chosen mirrors the caster's radius for
        /// the scale-mode hint.
        /// </summary>
        internal static float E;
        internal static float Chosen;
        internal static float Cost(bool dome)
        {
            // A dome costs PlaceEitr (default 40); a cleanse costs 20 times the belt multiplier,
            // and 20 is kept if reading that multiplier throws.
            float c = dome ? (RuneOfDagazPlugin.PlaceEitr != null ? RuneOfDagazPlugin.PlaceEitr.Value : 40f) : 20f;
            try { if (!dome) c *= MagiaBeltPas684.DagazCleanseCostMul(); } catch (Exception ex) { MagiaLog.Site("Dagaz.CostPas", ex); }
            return c;
        }
        internal static void Begin() { E = 0f; }
        internal static float PoolCap() { return MagiaHandLimits.HandPool(MagiaRuneId.Dagaz, RuneOfDagazPlugin.PoolCap()); }
        /// <summary>
        /// Pulls flow toward the cost each held frame and writes the matching cost hint; it does
        /// nothing when Dagaz flow is off.
        /// </summary>
        internal static void Advance(bool dome, float held = float.PositiveInfinity)
        {
            if (!MagiaCastFlow.DagazOn)
                return;
            // During a light throw the first 0.2 s of a cleanse hold gather nothing.
            if (!dome && MagiaLightThrow.On && held <= 0.2f)
                return;
            // A light-throw cleanse uses 100000 instead of Cost; its hint shows a spot time of
            // (20+E)/3 s, so E = 10 gives 10.0 s.
            float cost = !dome && MagiaLightThrow.On ? 100000f : Cost(dome);
            bool sign = dome && MagiaCastFlow.DagazScaleOn;
            float cap = PoolCap();
            // The grant is limited by the room left in the hand pool after the E already gathered.
            float got = MagiaCastFlow.GrantPoolIf("Dagaz", E, cost, CirclePoolOverRules.Room(cap, E), sign);
            if (got > 0f) E = CastFlowRules.Add(E, got);
            if (dome && MagiaCastFlow.DagazScaleOn)
                MagiaHintHud.Set("Dagaz.koszt", "<color=#F0D78A>" + CastFlowRules.SignText("Dagaz", E, cost, RuneOfDagazPlugin.MinRadius(), Chosen > 0f ? Chosen : RuneOfDagazPlugin.MinRadius()) + MagiaCastFlow.SignCapNote(E, cost, CirclePoolOverRules.Room(cap, E), sign) + "</color>", 36f);
            else if (!dome && MagiaLightThrow.On)
                MagiaHintHud.Set("Dagaz.koszt", "Dagaz · " + MagiaLightThrow.Payment(E)
                    + " · plama " + ((20f + E) / 3f).ToString("0.0") + " s", 36f);
            else
                MagiaHintHud.Set("Dagaz.koszt", "<color=#F0D78A>Dagaz  •  przepływ " + E.ToString("0") + " / " + cost.ToString("0") + " Y</color>", 36f);
        }
        internal static void End()
        {
            E = 0f;
            MagiaCastFlow.Release("Dagaz");
            MagiaHintHud.Clear("Dagaz.koszt");
        }
        // Rezultat nie powstał: anuluj zebrany przepływ i wyczyść podpowiedź.
        internal static void Abort()
        {
            // Only flow actually gathered is cancelled; End then zeroes E and releases the flow.
            if (E > 0f) MagiaCastFlow.Cancel(E);
            End();
        }
    }

    /// <summary>
    /// A per-character network hook: cleanse requests for characters owned by another peer are sent
    /// to that owner over an RPC.
    /// </summary>
    internal sealed class DagazCleanseNet : MonoBehaviour
    {
        /// <summary>
        /// Sender and receiver must register and invoke this exact name for the RPC to match.
        /// </summary>
        private const string Rpc = "MR_DagazCleanse500";

        private ZNetView _view;
        private Character _character;

        /// <summary>
        /// Components are added only after this patch is applied to the given Harmony instance.
        /// </summary>
        internal static void Apply(HarmonyLib.Harmony harmony)
        {
            harmony.Patch(
                HarmonyLib.AccessTools.Method(typeof(Character), "Awake"),
                postfix: new HarmonyLib.HarmonyMethod(typeof(DagazCleanseNet), "AfterAwake"));
        }

        private static void AfterAwake(Character __instance)
        {
            if (__instance == null) return;
            // Only players and characters carrying Tameable get the component, and a second copy
            // is never added.
            if (!WantsComponent(
                    __instance is Player,
                    __instance.GetComponent<Tameable>() != null)) return;
            // Nie używaj component GetType: rozszerzenia mogą dziedziczyć Player/Tameable.
            if (__instance.GetComponent<DagazCleanseNet>() == null)
                __instance.gameObject.AddComponent<DagazCleanseNet>();
        }

        internal static bool WantsComponent(bool isPlayer, bool hasTameable)
        {
            // Non-short-circuit OR; both flags are already computed by the caller.
            return isPlayer | hasTameable;
        }

        private void Awake()
        {
            _character = GetComponent<Character>();
            _view = GetComponent<ZNetView>();
            // Without a ZNetView no RPC handler is registered, so remote requests to this
            // character are not received.
            if (_view != null) _view.Register<long>(Rpc, Receive);
        }

        internal static void Request(Character target)
        {
            // Only live players or tamed characters are cleansed.
            if (target == null || target.IsDead() || (!target.IsPlayer() && !target.IsTamed())) return;
            ZNetView view = target.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) return;
            // The owner clears effects locally; any other peer sends its own player ID to the
            // owner.
            if (view.IsOwner())
            {
                RuneOfHealing.HealCleanse.ClearNegatives(target);
                return;
            }
            Player self = Player.m_localPlayer;
            if (self != null && !self.IsDead()) view.InvokeRPC(Rpc, self.GetPlayerID());
        }

        private void Receive(long sender, long casterId)
        {
            try
            {
                // Re-checks on the receiving side, because ownership or state may have changed
                // since the request was sent.
                if (_view == null || !_view.IsValid() || !_view.IsOwner()
                    || _character == null || _character.IsDead()
                    || (!_character.IsPlayer() && !_character.IsTamed())) return;
                // The request runs only if the sending peer controls the character whose ID it
                // claims.
                if (!MagiaPeerIdentity.ControlsCharacter(sender, casterId)) return;
                RuneOfHealing.HealCleanse.ClearNegatives(_character);
            }
            catch (Exception ex) { MagiaLog.Site("Dagaz.CleanseNet", ex); }
        }
    }
}
