/*
 * Runs the Ehwaz rune for the local player every frame. Holding the left button on an eligible
 * creature channels eitr into a taming attempt, or Ygg flux when MagiaEnergyEhwaz.On is set. Once
 * the paid amount reaches the attempt price and this client owns the creature's network object,
 * EhwazBond.Begin binds it and holds back a reserve. Update runs the steps in a fixed order: jump
 * check, death release, upkeep, health clamp, then the input-gated release, peer marks, attack
 * orders, channel start or raw blast, and the channel tick. Timers kept in fields turn shortfalls
 * and button holds into bounded delays of 3 s or 1.5 s.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;
using MagiaRuniczna;

namespace RuneOfEhwaz
{
    /// <summary>
    /// Holds the state of at most one taming attempt at a time, in _target, _cost, _paid and
    /// _reserve. The other fields are per-frame timers and edge flags for upkeep, release and
    /// input.
    /// </summary>
    public class EhwazCaster : MonoBehaviour
    {
        // Set while the resist upkeep of the bound thralls was not met this frame.
        internal static bool Starving;

        /// <summary>
        /// Allow(p) decides whether rune input is read this frame. It is called every frame, with
        /// null when there is no player and also on death, so the latch sees every frame.
        /// </summary>
        private readonly MagiaRuniczna.MagiaRuneInputLatch _input = new MagiaRuniczna.MagiaRuneInputLatch();
        private Character _target;            // channel
        private float _paid;                  // eitr already taken
        private float _cost;                  // price of the attempt
        private float _reserve;               // reserved on success
        /// <summary>
        /// Seconds in a row the channel could not pay its slice. Any successful payment resets it,
        /// and reaching 3 aborts the attempt.
        /// </summary>
        private float _dry;
        /// <summary>
        /// True from TryStart until StopChannel. While it is set, the left button is treated as the
        /// channel hold and not as a fresh blast.
        /// </summary>
        private bool _channel;
        private float _warn;                  // resist shortfall time
        private bool _warned;                 // orders stopped once per dry spell
        /// <summary>
        /// Position from the previous frame, used by WatchJump. _havePos stops the first frame from
        /// being compared against the zero vector.
        /// </summary>
        private Vector3 _lastPos;
        private bool _havePos;
        /// <summary>
        /// Seconds the right button has been held on the same own bond. _freeId is that bond's
        /// instance id, so aiming at another bond restarts the count.
        /// </summary>
        private float _freeHold;
        private int _freeId;
        /// <summary>
        /// Earliest time TickLife runs again; it throttles that method to one run per 0.4 s.
        /// </summary>
        private float _hpClampAt;
        /// <summary>
        /// Created lazily by DrawRope as a child object and destroyed in OnDestroy.
        /// </summary>
        private LineRenderer _rope;
        private float _peerAt;                 // next peer mark refresh
        /// <summary>
        /// Whether bonds existed at the last peer refresh. This lets one more Marks call go out on
        /// the refresh after the count drops to zero.
        /// </summary>
        private bool _peerHad;
        private bool _prevLmb;                                 // wand press edge
        /// <summary>
        /// Zero means no claim has been made in this attempt. The first frame without ownership
        /// sets it 3 s ahead.
        /// </summary>
        private float _ownershipDeadline;            // ownership claim must finish

        private void OnDestroy()
        {
            // The rope lives on its own child GameObject, so that object is destroyed along with
            // the component.
            if (_rope != null) UnityEngine.Object.Destroy(_rope.gameObject);
            _rope = null;
        }

        private void Update()
        {
            Player p = Player.m_localPlayer;
            if (p == null) { _input.Allow(null); StopChannel(false); return; }
            long pid = p.GetPlayerID();

            // Runs before the death check, so the stored position stays current even on the frames
            // where the player is dead.
            WatchJump(p, pid);
            // On death every thrall is released.
            if (p.IsDead())
            {
                _input.Allow(p);
                StopChannel(false);
                EhwazBond.ReleaseAll(pid, true);
                return;
            }

            // Upkeep and the health clamp run before the input gate and the book check, so thralls
            // are paid for even while the book is not active.
            TickResist(p, pid);
            TickLife(p, pid);

            bool rules = _input.Allow(p);
            // When input is not allowed, any attempt is dropped and the release hold and the press
            // edge are reset.
            if (rules) TickRelease(p, pid); else { StopChannel(false); _freeHold = 0f; _freeId = 0; _prevLmb = false; }
            if (Time.time >= _peerAt)
            {
                // Peer marks are refreshed at most twice a second, not every frame.
                _peerAt = Time.time + 0.5f;
                int bonds = EhwazBond.Count(pid);
                // Marks is sent while bonds exist, and once more on the first refresh after the
                // count reaches zero, so the drop to none is also sent.
                if (bonds > 0 || _peerHad) EhwazPeer.Marks(p);
                _peerHad = bonds > 0;
            }
            // Everything below needs the equipped book acting as the Ehwaz rune. Otherwise any
            // channel in progress is stopped.
            if (!rules || !BookOn(p)) { StopChannel(false); return; }

            // Vanilla input is read only after the book and Ehwaz action are accepted.
            bool lmb = Input.GetMouseButton(0);
            bool rmb = Input.GetMouseButton(1);
            // Creature under the crosshair within the given distance of 30. Null means nothing is
            // there, and that is what allows the raw blast further down.
            Character look = EhwazAim.UnderCrosshair(30f);
            // E orders an attack unless the vanilla hover object is something to use.
            if (EDown() && look != null && look.GetComponent<EhwazBond>() == null && !VanillaUse(p)) Order(p, look);

            // Channel
            if (_channel)
            {
                // The right button cancels without a message. Letting go of the left button shows
                // the message. In both cases StopChannel zeroes _paid without refunding it.
                if (rmb || !lmb)
                {
                    if (!lmb) p.Message(MessageHud.MessageType.Center,
                        "Przejęcie przerwane. Wydany eitr nie wraca.");
                    StopChannel(false);
                }
            }
            // Only creatures that are not already bound can be targeted. A refused TryStart runs
            // again on every frame the button stays down, so its refusal message keeps being
            // shown.
            if (!_channel && lmb && !rmb && look != null && look.GetComponent<EhwazBond>() == null)
                TryStart(p, look);
            // Empty sky: a blast of raw eitr forward. Edge-detected press so a held mouse button
            // does not turn into continuous fire. `Drawing` suppresses it while a glyph stroke is
            // in flight.
            bool edge = lmb && !_prevLmb;
            // Updated on every frame that gets this far, so edge is true only on the first frame
            // of a press.
            _prevLmb = lmb;
            if (!_channel && edge && look == null && !MagiaRuniczna.MagiaRuneDraw.Drawing)
                MagiaRuniczna.MagiaLmbExtras.Repel(p);

            // Runs in the same frame TryStart began the channel, so paying starts at once.
            if (_channel) TickChannel(p, pid);
            else if (BookOn(p)) ShowIdle(p, pid);
        }

        /// <summary>
        /// Checks run in this order: species match, immunity, unlock level, already tamed, owned by
        /// another rune's component, bond cap, then eitr room. Each failure shows a message and
        /// returns before any attempt field changes.
        /// </summary>
        private void TryStart(Player p, Character look)
        {
            EhwazKind k;
            if (!EhwazSpecies.TryMatch(look, out k))
            {
                p.Message(MessageHud.MessageType.Center, "Ten gatunek nie poddaje się Ehwaz.");
                return;
            }
            if (k.Immune) { p.Message(MessageHud.MessageType.Center, k.Name + " nie poddaje się Ehwaz."); return; }
            if (!EhwazSpecies.LevelAllows(Level(), k))
            {
                p.Message(MessageHud.MessageType.Center, k.Name + " – Ehwaz nie przejmie tego stworzenia."); return;
            }
            if (look.IsTamed()) { p.Message(MessageHud.MessageType.Center, "To stworzenie jest już czyjeś."); return; }
            // Components are looked up by type name, so this code needs no reference to those
            // types.
            if (look.GetComponent("AlgizFamiliar") != null || look.GetComponent("DanceMinion") != null)
            {
                p.Message(MessageHud.MessageType.Center, "To stworzenie należy do innej runy."); return;
            }
            // The same cap of six that TickChannel checks again on every frame of the channel.
            int max = 6;
            if (EhwazBond.Count(p.GetPlayerID()) >= max)
            { p.Message(MessageHud.MessageType.Center, "Sześć więzi to szczyt. Najpierw uwolnij jedną."); return; }

            int stars = EhwazSpecies.Stars(look);
            // The full price comes from the kind and the star count. The reserve is derived from
            // that price before the belt scales it.
            float full = EhwazSpecies.FullPrice(k, stars);
            float res = EhwazSpecies.Reserve(full);
            // The belt may scale the reserve a bound thrall holds away.
            try { res *= MagiaRuniczna.MagiaBeltPas684.EhwazReservedMul(); } catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("Ehwaz.ResPas", ex); }
            float cap = MagiaRuniczna.MagiaEnergy.Cap(p);
            float held = MagiaRuniczna.MagiaEnergy.Peek(p);
            // With the flux branch the eitr check is skipped, because the price and the reserve
            // are paid from the Ygg core.
            if (!MagiaRuniczna.MagiaEnergyEhwaz.On && (held + 0.01f < res || cap + 0.01f < res))
            { p.Message(MessageHud.MessageType.Center, "Za mało miejsca w eitrze na rezerwę " + res.ToString("0") + "."); return; }

            float hf = 1f;
            try
            {
                // Max(1, …) guards against a zero max health. If reading health throws, hf stays 1
                // and the price is worked out for full health.
                float mx = Mathf.Max(1f, look.GetMaxHealth());
                hf = look.GetHealth() / mx;
            }
            catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("EhwazCaster.TryStart#1", ex); }
            // The attempt price depends on the target's health fraction. For example, a creature
            // at 50 of 200 health gives hf 0.25.
            _cost = EhwazSpecies.AttemptPrice(full, hf);
            // A zero deadline makes the ownership step claim afresh for this attempt.
            _reserve = res; _paid = 0f; _ownershipDeadline = 0f; _dry = 0f;
            _target = look; _channel = true;
            try { MagiaRuniczna.MagiaSoftTone.BeginHold(MagiaRuniczna.MagiaSoftTone.Voice.Ehwaz, gameObject, RuneOfEhwazPlugin.SoundGain()); } catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("EhwazCaster.TryStart#2", ex); }
            p.Message(MessageHud.MessageType.Center, MagiaRuniczna.MagiaEnergyEhwaz.On
                ? "Sznur trzyma cel. Puszczenie przerywa. Wydany przepływ nie wraca."
                : "Sznur trzyma cel. Puszczenie przerywa. Wydany eitr nie wraca.");
        }

        /// <summary>
        /// On each frame of a channel it checks the target, range and bond cap, draws the rope,
        /// pays one slice and updates the HUD. Once paid reaches cost, it re-checks the reserve,
        /// the target and network ownership before Begin creates the bond.
        /// </summary>
        private void TickChannel(Player p, long pid)
        {
            if (_target == null || _target.IsDead())
            { p.Message(MessageHud.MessageType.Center, "Cel zniknął. Wydany eitr nie wraca."); StopChannel(false); return; }
            float dist = Vector3.Distance(p.transform.position, _target.transform.position);
            // Used as the range if the belt lookup throws.
            float range = 12f;
            try { range = MagiaRuniczna.MagiaBeltPE.RopeRange(); } catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("EhwazCaster.RopePas", ex); }
            if (dist > range)
            { p.Message(MessageHud.MessageType.Center, "Za daleko. Wydany eitr nie wraca."); StopChannel(false); return; }
            DrawRope(p);
            if (EhwazBond.Count(pid) >= 6) { StopChannel(false); return; }

            // Channel rate per second by unlock level: 15, 20, 25 and 30 for levels 1 to 4, then
            // scaled by the belt.
            float per = Level() >= 4 ? 30f : (Level() == 3 ? 25f : (Level() == 2 ? 20f : 15f));
            try { per *= MagiaRuniczna.MagiaBeltPE.ChannelMul(); } catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("EhwazCaster.ChannelPas", ex); }
            // A slice is the rate times the frame time, capped at what is still owed. For example,
            // at level 2 and 60 fps the slice is about 0.33, but with a cost of 50 and 49.9 paid
            // it is only 0.1.
            float tick = Mathf.Min(per * Time.deltaTime, Mathf.Max(0f, _cost - _paid));
            // Flux: the price of the attempt is taken from the Ygg core (no vanilla eitr involved).
            // `paid` becomes Y pieces, which accumulates to _cost - the success check is unchanged,
            // and the bond takes an Y reserve instead of an eitr one.
            bool useY = MagiaRuniczna.MagiaEnergyEhwaz.On;
            // Grant may hand back less than was asked for, and only what it returns is counted
            // toward _paid.
            float yTake = useY && tick > 0.001f ? MagiaRuniczna.MagiaEnergyEhwaz.Grant(tick) : 0f;
            // On the eitr path a slice is paid only when all of it is available. A partial amount
            // is never taken.
            if (useY ? yTake > 0.001f : (tick > 0.001f && MagiaRuniczna.MagiaEnergy.HaveRaw(p, tick)))
            {
                if (!useY) MagiaRuniczna.MagiaEnergy.Pay(p, tick, MagiaRuniczna.EnergyUse.Channel);
                _paid += useY ? yTake : tick; _dry = 0f;
                try { MagiaRuniczna.MagiaRuneStats.AddEitr(MagiaRuniczna.MagiaRuneId.Ehwaz, useY ? yTake : tick); } catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("RuneOfEhwaz/EhwazCaster.TickChannel#1", ex); }
            }
            else if (_paid < _cost - 0.05f)
            {
                // The dry timer grows only while more than 0.05 is still owed, so a finished
                // payment cannot time out here.
                _dry += Time.deltaTime;
                if (_dry >= 3f)
                { p.Message(MessageHud.MessageType.Center,
                    MagiaRuniczna.MagiaEnergyEhwaz.On ? "Za mało przepływu. Przejęcie przerwane." : "Za mało eitru. Przejęcie przerwane."); StopChannel(false); return; }
            }
            EhwazKind nk;
            // If the species no longer matches, only the name used for display and for Begin is
            // replaced with a generic one.
            if (!EhwazSpecies.TryMatch(_target, out nk)) nk.Name = "Stworzenie";
            int nstars = EhwazSpecies.Stars(_target);
            MagiaRuniczna.MagiaHintHud.Set("Ehwaz.kanal",
                "<color=#C6D98A>Ehwaz: " + nk.Name + EhwazSpecies.StarText(nstars) +
                " · przejęcie " + Mathf.RoundToInt(_paid) + "/" + Mathf.RoundToInt(_cost) +
                (MagiaRuniczna.MagiaEnergyEhwaz.On ? " Y z przepływu" : " eitru") + " · rezerwa " + Mathf.RoundToInt(_reserve) + "</color>",
                40f);
            // Uses the same 0.05 tolerance as the dry check. For example, a cost of 80 completes
            // once 79.95 has been paid.
            if (_paid + 0.05f < _cost) return;
            // At completion only the cap is checked against the reserve, not the current eitr.
            if (!MagiaRuniczna.MagiaEnergyEhwaz.On && MagiaRuniczna.MagiaEnergy.Cap(p) + 0.01f < _reserve)
            { p.Message(MessageHud.MessageType.Center, "Rezerwa się nie mieści. Przejęcie przerwane."); StopChannel(false); return; }
            // These last-moment checks end the attempt without a message, and the paid eitr is
            // kept.
            if (_target.IsBoss() || _target.IsTamed() || _target.GetComponent<EhwazBond>() != null)
            { StopChannel(false); return; }
            ZNetView nv = _target.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid()) { StopChannel(false); return; }
            // Only the network owner creates the bond. The first frame without ownership claims it
            // and starts the 3 s deadline, and later frames just wait. Nothing more is paid while
            // waiting, because the slice is capped at zero once paid reaches cost.
            if (!nv.IsOwner())
            {
                // Claim ownership once and give up after a bounded wait.
                if (_ownershipDeadline <= 0f) { _ownershipDeadline = Time.time + 3f; nv.ClaimOwnership(); }
                if (Time.time >= _ownershipDeadline)
                { p.Message(MessageHud.MessageType.Center, "Nie udało się uzgodnić więzi. " + "Przejęcie przerwane."); StopChannel(false); }
                return;
            }

            // Begin may return null. The channel is stopped with done set either way, and only a
            // non-null bond gets the sound, the stat and the clamp.
            EhwazBond b = EhwazBond.Begin(_target, p, nk, _reserve);
            StopChannel(true);
            if (b != null)
            {
                try { MagiaRuniczna.MagiaSoftTone.Play(MagiaRuniczna.MagiaSoftTone.Voice.Ehwaz, b.transform.position, true, RuneOfEhwazPlugin.SoundGain()); } catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("RuneOfEhwaz/EhwazCaster.TickChannel#2", ex); }
                // The stat records only the cast that created the bond.
                try { MagiaRuniczna.MagiaRuneStats.AddCast(MagiaRuniczna.MagiaRuneId.Ehwaz); } catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("RuneOfEhwaz/EhwazCaster.TickChannel#3", ex); }
                // Reserving eitr can leave the meter above its cap.
                EhwazGuard.ClampEitr(p);
                p.Message(MessageHud.MessageType.Center, nk.Name + " jest z tobą.");
            }
        }

        private void StopChannel(bool done)
        {
            // Called on many frames with no channel running. In that case, and when done is false,
            // it only clears the channel hint.
            if (!_channel && !done) { MagiaRuniczna.MagiaHintHud.Clear("Ehwaz.kanal"); return; }
            _channel = false; _target = null; _paid = 0f;
            HideRope();
            try { MagiaRuniczna.MagiaSoftTone.EndHold(MagiaRuniczna.MagiaSoftTone.Voice.Ehwaz); } catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("EhwazCaster.StopChannel#1", ex); }
            MagiaRuniczna.MagiaHintHud.Clear("Ehwaz.kanal");
        }

        private void DrawRope(Player p)
        {
            if (_target == null) return;
            // The rope is built once and then only moved and re-enabled on later frames.
            if (_rope == null)
            {
                GameObject go = new GameObject("EhwazSznur");
                go.transform.SetParent(transform, false);
                _rope = go.AddComponent<LineRenderer>();
                _rope.positionCount = 2;
                _rope.startWidth = _rope.endWidth = 0.02f;
                _rope.numCapVertices = 2;
                _rope.shadowCastingMode = ShadowCastingMode.Off;
                Color c = new Color(0.78f, 0.86f, 0.45f, 0.9f);
                _rope.startColor = _rope.endColor = c;
                // Uses Sprites/Default when it exists and Unlit/Color otherwise. With neither
                // shader, the renderer keeps its default material.
                Shader sh = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color");
                if (sh != null)
                {
                    _rope.material = new Material(sh);
                    // The material created here is handed to a MagiaOwnedMaterial component on the
                    // rope object.
                    _rope.gameObject.AddComponent<MagiaRuniczna.MagiaOwnedMaterial>().Mat = _rope.material;
                }
            }
            _rope.enabled = true;
            // The rope's ends sit 1.15 above the player's root and 1.05 above the target's root.
            _rope.SetPosition(0, p.transform.position + Vector3.up * 1.15f);
            Vector3 bound = _target.transform.position + Vector3.up * 1.05f;
            _rope.SetPosition(1, bound);
            // The rope is also sent to peers.
            EhwazPeer.Rope(p, bound);
        }

        private void HideRope() { if (_rope != null) _rope.enabled = false; }

        private void TickResist(Player p, long pid)
        {
            // Upkeep for this frame is the per-second resist sum times the frame time. For
            // example, a sum of 2.5 in a 0.02 s frame needs 0.05.
            float need = EhwazBond.ResistSum(pid) * Time.deltaTime;
            if (need <= 0.001f)
            {
                _warn = 0f; _warned = false; Starving = false; MagiaRuniczna.MagiaHintHud.Clear("Ehwaz.slabnie");
                return;
            }
            // Flux: the upkeep for resisted thralls is paid from the Ygg core, not from eitr.
            // When it runs dry, the hold falls apart after the usual 3 s warning - the same rule
            // as dry eitr.
            bool useY = MagiaRuniczna.MagiaEnergyEhwaz.On;
            // On the eitr path the whole frame's upkeep must be available, or the frame counts as
            // a shortfall.
            if (useY ? MagiaRuniczna.MagiaEnergyEhwaz.ResistPay(need) : MagiaRuniczna.MagiaEnergy.HaveRaw(p, need))
            {
                if (!useY) MagiaRuniczna.MagiaEnergy.Pay(p, need, MagiaRuniczna.EnergyUse.Channel);
                _warn = 0f; _warned = false; Starving = false; MagiaRuniczna.MagiaHintHud.Clear("Ehwaz.slabnie");
                if (!useY) try { MagiaRuniczna.MagiaRuneStats.AddEitr(MagiaRuniczna.MagiaRuneId.Ehwaz, need); } catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("RuneOfEhwaz/EhwazCaster.TickResist#1", ex); }
                return;
            }

            Starving = true;
            // _warn adds up only over consecutive failing frames, because any paid frame resets it
            // to zero.
            _warn += Time.deltaTime;
            float sec = Mathf.Max(0f, 3f - _warn);
            MagiaRuniczna.MagiaHintHud.Set("Ehwaz.slabnie", "<color=#E7C56A>Więź słabnie · " + sec.ToString("0.0") + " s</color>", 40f);
            // On the first failing frame of a spell, standing orders are stopped for every bond
            // this player owns.
            if (!_warned)
            {
                _warned = true;
                for (int i = 0; i < EhwazBond.All.Count; i++)
                {
                    EhwazBond b = EhwazBond.All[i];
                    if (b != null && b.OwnerPid == pid) b.StopOrders();
                }
            }
            // After 3 s of unbroken shortfall every bond is released, and the meter is clamped
            // because the released reserve returns.
            if (_warn >= 3f)
            {
                EhwazBond.ReleaseAll(pid, true);
                Starving = false; _warn = 0f;
                EhwazGuard.ClampEitr(p);
                p.Message(MessageHud.MessageType.Center, "Więź pękła. Stworzenia są znów wolne.");
                try { MagiaRuniczna.MagiaSoftTone.Play(MagiaRuniczna.MagiaSoftTone.Voice.Ehwaz, p.transform.position, false, RuneOfEhwazPlugin.SoundGain()); } catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("RuneOfEhwaz/EhwazCaster.TickResist#2", ex); }
            }
        }

        private void TickRelease(Player p, long pid)
        {
            bool rmb = Input.GetMouseButton(1);
            EhwazBond aim = EhwazBond.AimedOwn();
            int id = aim != null ? aim.GetInstanceID() : 0;
            // Letting go of the button or aiming away resets the hold and clears its hint.
            if (aim == null || !rmb) { _freeHold = 0f; _freeId = 0; MagiaRuniczna.MagiaHintHud.Clear("Ehwaz.uwolnij"); return; }
            // Switching to another bond starts the 1.5 s count over.
            if (_freeId != id) { _freeId = id; _freeHold = 0f; }
            _freeHold += Time.deltaTime;
            float left = Mathf.Max(0f, 1.5f - _freeHold);
            MagiaRuniczna.MagiaHintHud.Set("Ehwaz.uwolnij",
                "<color=#C6D98A>Uwalnianie " + aim.KindName + " · " + left.ToString("0.0") + " s</color>",
                40f);
            if (_freeHold < 1.5f) return;
            // The position is saved before Release so the sound can still be played at that spot.
            Vector3 at = aim.transform.position;
            aim.Release(true);
            _freeHold = 0f; MagiaRuniczna.MagiaHintHud.Clear("Ehwaz.uwolnij");
            // The release clawback can leave the meter above its cap.
            EhwazGuard.ClampEitr(p);
            try { MagiaRuniczna.MagiaSoftTone.Play(MagiaRuniczna.MagiaSoftTone.Voice.Ehwaz, at, false, RuneOfEhwazPlugin.SoundGain()); } catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("RuneOfEhwaz/EhwazCaster.TickRelease#1", ex); }
        }

        private void TickLife(Player p, long pid)
        {
            // Throttles the method to one run every 0.4 s.
            if (Time.time < _hpClampAt) return;
            _hpClampAt = Time.time + 0.4f;
            try
            {
                float mx = p.GetMaxHealth();
                // Health is pulled back to max only when it is more than 0.5 above it.
                if (p.GetHealth() > mx + 0.5f) p.SetHealth(mx);
            }
            catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("RuneOfEhwaz/EhwazCaster.TickLife#1", ex); }
            // Update only calls ShowIdle while the book is active, so this keeps the side status
            // fresh when it is not.
            if (!BookOn(p)) ShowIdle(p, pid);
        }

        private void ShowIdle(Player p, long pid)
        {
            int n = EhwazBond.Count(pid);
            // With no bonds the side status is cleared and nothing is shown.
            if (n <= 0) { MagiaRuniczna.MagiaSideStatus.Clear("Ehwaz.stan"); return; }
            // The health bonus is shown only at unlock level 4, and only when it is above 0.05.
            float bonus = Level() >= 4 ? EhwazBond.HealthBonus(pid) : 0f;
            string tail = bonus > 0.05f ? " · +" + bonus.ToString("0.#") + " zdrowia" : "";
            MagiaRuniczna.MagiaSideStatus.Set("Ehwaz.stan",
                "<color=#C6D98A>Ehwaz: " + n + " sojuszników · rezerwa " +
                Mathf.RoundToInt(EhwazBond.Reserved(pid)) + " · opór " +
                EhwazBond.ResistSum(pid).ToString("0.0") + (MagiaRuniczna.MagiaEnergyEhwaz.On
                    ? " Y na sekundę z przepływu" : " eitru na sekundę") + tail + "</color>",
                "n" + n + (Level() >= 4 ? "+" : ""));
        }

        private void Order(Player p, Character enemy)
        {
            if (enemy.GetComponent<EhwazBond>() != null) return;
            int n = 0; long pid = p.GetPlayerID();
            // Every active bond owned by this player gets the same enemy. The message is shown
            // only if at least one bond took the order.
            for (int i = 0; i < EhwazBond.All.Count; i++)
            {
                EhwazBond b = EhwazBond.All[i];
                if (b == null || !b.Active || b.OwnerPid != pid) continue;
                b.Order(enemy); n++;
            }
            if (n > 0) p.Message(MessageHud.MessageType.Center, "Do ataku!");
        }

        private void WatchJump(Player p, long pid)
        {
            Vector3 pos = p.transform.position;
            // A jump of more than 40 between two frames, while any bond exists, releases them all.
            if (_havePos && Vector3.Distance(pos, _lastPos) > 40f && EhwazBond.Count(pid) > 0)
            { EhwazBond.ReleaseAll(pid, true); p.Message(MessageHud.MessageType.Center, "Więź pryska przy przeniesieniu."); }
            _lastPos = pos; _havePos = true;
        }

        private static bool BookOn(Player p)
        {
            // True only when the book is equipped and also acting as the Ehwaz rune.
            if (!MagiaRuniczna.MagiaBookAccess.IsBookEquipped(p)) return false;
            ItemDrop.ItemData book = MagiaRuniczna.MagiaCasterKit.BookItem(p);
            return MagiaRuniczna.MagiaBookAccess.IsBookActingAs(MagiaRuniczna.MagiaRuneId.Ehwaz, book);
        }

        private static int Level()
        {
            // The unlock level is kept within 1 to 4, and it is 1 if the lookup throws.
            try { return Mathf.Clamp(MagiaRuniczna.MagiaBookState.GetUnlock(MagiaRuniczna.MagiaRuneId.Ehwaz), 1, 4); }
            catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("EhwazCaster.L367", ex); return 1; }
        }

        private static bool EDown()
        {
            // Game input buttons are checked first. The raw E key is used when neither is down or
            // when the lookup throws.
            try { if (ZInput.GetButtonDown("Use") || ZInput.GetButtonDown("JoyUse")) return true; }
            catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("EhwazCaster.EDown#1", ex); }
            return Input.GetKeyDown(KeyCode.E);
        }

        // True when the vanilla hover object is something to use rather than a character.
        private static bool VanillaUse(Player p)
        {
            GameObject hover = null;
            try { hover = p.GetHoverObject(); }
            catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("EhwazCaster.VanillaUse#1", ex); }
            if (hover == null) return false;
            // An object belonging to a character never counts as a use target, so pressing E over
            // a creature still orders an attack.
            if (hover.GetComponentInParent<Character>() != null) return false;
            try { return hover.GetComponentInParent<Interactable>() != null; }
            catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("EhwazCaster.L382", ex); return false; }
        }

    }
}
