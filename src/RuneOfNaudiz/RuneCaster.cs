/*
 * Runs a held spell for the local player. Each frame, Update calls Tick, which reads the attack
 * input. A fresh press with the rune equipped, no cooldown and enough eitr opens a sphere in front
 * of the camera through BeginChannel. While the button stays held, TickChannel grows the sphere
 * with E, moves it with the wheel and pays its per-second cost from a stream or from raw eitr. It
 * also rescans targets every 0.25 s and runs DrainTick twice a second, adding the health removed
 * to _stolen. Holding Q alone adds TickPullQ's pushes. EndChannel is the single exit: it releases
 * the wheel and busy locks, heals a share of _stolen, hides the field and starts the cooldown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using MagiaRuniczna;
using MagiaRuniczna.Core;
using UnityEngine;

namespace RuneOfNaudiz
{
    // The caster: channels the Naudiz rune while the attack button is held, grows and steers the
    // energy sphere and drains every foe in it; Q additionally pulls the caught foes inwards.
    public class RuneCaster : MonoBehaviour
    {
        /// <summary>
        /// pl-PL formatting, so the HUD and heal numbers use a decimal comma.
        /// </summary>
        private static readonly CultureInfo Pl = CultureInfo.GetCultureInfo("pl-PL");

        /// <summary>
        /// Clamped rune quality, taken when a channel begins; it picks the maximum radius, the
        /// target cap, the drain amount and the glyph reach (12 m from level 4, else 6 m).
        /// </summary>
        private int _level = 1;
        private bool _channeling;
        private float _radius;
        private float _maxRadius;
        private float _stolen;          // total damage dealt so far (for the heal and the HP display)
        /// <summary>
        /// Seconds carried towards the next 0.5 s drain tick.
        /// </summary>
        private float _tickAcc;
        /// <summary>
        /// Fraction of a stream particle carried between frames.
        /// </summary>
        private float _streamAcc;
        /// <summary>
        /// Time.time deadlines. BeginChannel zeroes all three, so the first channel frame scans,
        /// syncs and rebuilds labels at once.
        /// </summary>
        private float _nextScan;
        private float _nextSync;
        private float _nextLabel;
        /// <summary>
        /// Set by EndChannel, and also by a laid object spell (1 s); checked only on a fresh press.
        /// </summary>
        private float _cooldownUntil;
        /// <summary>
        /// Held state of the previous frame, used for the press edge. It is cleared whenever Tick
        /// leaves early with no player or no rune, so a button still held when the rune is put on
        /// counts as a new press.
        /// </summary>
        private bool _prevHeld;
        /// <summary>
        /// Starts far in the past, so the first throttled message is never swallowed.
        /// </summary>
        private float _lastMsgTime = -9999f;

        /// <summary>
        /// Particles per second emitted towards each live target.
        /// </summary>
        internal const float StreamParticlesPerSec = 14f;
        private const string HudId = "Naudiz.hud";
        private const string KeysId = "Naudiz.keys";

        /// <summary>
        /// Recomputed every channel tick; UpdateLabels reads it for the ring hint.
        /// </summary>
        private bool _growing;
        /// <summary>
        /// The centre is derived from _dist each tick. _dist eases towards _distTarget at 6 m/s,
        /// and the wheel moves _distTarget in 0.5 m steps.
        /// </summary>
        private Vector3 _center;
        private float _dist;
        private float _distTarget;
        /// <summary>
        /// Cached label texts, rebuilt at most every 0.2 s. A null _hudLine forces a rebuild, and
        /// EndChannel sets it to null.
        /// </summary>
        private string _hudLine;
        private string _keysLine;
        private string _ringMain;
        private string _ringHint;

        // presentation of the held sphere (client side)
        private AudioSource _hum;               // soft loop while the sphere is held

        /// <summary>
        /// Last seen MagiaBookCastGate.Epoch; any change ends a running channel.
        /// </summary>
        private int _bookCancelEpoch;
        /// <summary>
        /// Created lazily by the first channel, then reused for every later cast until OnDestroy.
        /// </summary>
        private NaudizField _field;
        /// <summary>
        /// Filled by NaudizTargets.Find. Entries may be null or dead, so every reader filters them.
        /// </summary>
        private readonly List<Character> _targets = new List<Character>(16);
        private readonly RadialChargeUI _ui = new RadialChargeUI();

        // Q pull: while Q is held alone during the drain, caught foes are pushed towards the centre.
        private const string PullHint = "Naudiz.przyciaganieQ";
        private const string PullFlowId = "strumien:Naudiz";
        private const string PullOwner = "Naudiz Q";
        internal const string FxPull = "vfx_BloodHit";
        internal const float PullTick = 0.25f;
        /// <summary>
        /// _pulling marks an active pull. _pullLatch is set when a pull stops for a reason, such as
        /// a failed payment, and it blocks a restart until Q is released.
        /// </summary>
        private bool _pulling;
        private bool _pullLatch;
        private float _pullNext;
        /// <summary>
        /// Throttles the pull flashes to one burst every 0.6 s.
        /// </summary>
        private float _pullFxAt;
        private float _pullStarted;
        private int _pullCount;
        /// <summary>
        /// Static counters shared by all instances; they are only written to the log.
        /// </summary>
        internal static int PullPulses;
        internal static int PullHits;

        /// <summary>
        /// Returns the equipped item that matches RuneOfNaudizPlugin.IsRune, or null when none
        /// does.
        /// </summary>
        internal static ItemDrop.ItemData GetEquippedRune(Player p) { return MagiaRuniczna.MagiaCasterKit.Equipped(p, RuneOfNaudizPlugin.IsRune); }

        internal static bool IsRuneEquipped(Player p) { return GetEquippedRune(p) != null; }

        private static float EitrRate
        {
            // A negative rate is clamped to 0. Later code treats a rate of 0 as a free cast.
            get { return Mathf.Max(0f, MagiaEnergy.Rate()); }
        }

        private static bool PlayerTakesInput(Player p)
        {
            return MagiaCasterKit.TakesInput(p);
        }

        private int LiveTargets()
        {
            // Counts only the entries that are non-null and alive. It feeds the extra-target cost,
            // the HUD count and the flag passed to NaudizBonds.
            int n = 0;
            for (int i = 0; i < _targets.Count; i++)
            {
                Character c = _targets[i];
                if (c != null && !c.IsDead()) n++;
            }
            return n;
        }

        /// <summary>The quiet sustained hum while the sphere is held (rises a little as it grows).</summary>
        private void UpdateHum()
        {
            // Growth fraction 0..1. Example: radius 3 of 6 gives 0.5, so the loop target is
            // 0.24·Volume·0.8, with a pitch of 0.745.
            float frac = _maxRadius > 0.01f ? Mathf.Clamp01(_radius / _maxRadius) : 0f;
            float target = _channeling ? 0.24f * RuneSounds.Volume * (0.6f + 0.4f * frac) : 0f;
            if (_hum == null)
            {
                // The source is made only when there is something to play and a scene exists. It
                // starts silent so it fades in.
                if (target <= 0f || ZNetScene.instance == null) return;
                _hum = RuneSounds.CreateSource(gameObject, false, 1.0f, 10f);
                _hum.clip = RuneSounds.Get(RuneSounds.Kind.ChargeLoop);
                _hum.loop = true;
                _hum.volume = 0f;
            }
            // Volume moves by 1 per 0.3 s while channeling and by 1 per 0.2 s after. Example: from
            // 0 to 0.24 at Volume 1 takes about 0.07 s.
            _hum.volume = Mathf.MoveTowards(_hum.volume, target, Time.deltaTime / (_channeling ? 0.3f : 0.2f));
            _hum.pitch = 0.62f + 0.25f * frac;
            // The sound stops only once it is nearly silent, so the fade-out is heard first.
            if (_hum.volume > 0.0005f)
            {
                if (!_hum.isPlaying && _hum.clip != null) _hum.Play();
            }
            else if (_hum.isPlaying)
            {
                _hum.Stop();
            }
        }

        /// <summary>
        /// Resets every per-cast value, then takes the wheel and the busy gate before showing
        /// anything. _center is computed only after _dist is set to its starting 0.9 m.
        /// </summary>
        private void BeginChannel(Player p, int level)
        {
            _channeling = true;
            _level = level;
            _radius = RuneOfNaudizPlugin.StartRadiusValue();
            _maxRadius = RuneOfNaudizPlugin.MaxRadiusFor(level);
            _stolen = 0f;
            _tickAcc = 0f;
            _streamAcc = 0f;
            _nextScan = 0f;
            _nextSync = 0f;
            _nextLabel = 0f;
            _targets.Clear();
            _dist = _distTarget = 0.9f;
            NaudizWheelBlock.Consume = true;             // the wheel now bends the rune, not the camera
            MagiaCastBusy.Begin();                        // nothing may barge in while Naudiz is held
            MagiaRuneStats.AddCast(MagiaRuneId.Naudiz);
            _center = ComputeCenter(p, _dist);
            if (_field == null) _field = NaudizField.Create("NaudizLocal");
            _field.SetSource(p);
            _field.Show(_center, _radius);
            // The ring is started only when the config shows it; EndChannel checks _ui.IsVisible
            // before closing it.
            if (RuneOfNaudizPlugin.ShowChargeBar.Value) _ui.Begin();

            // A sound failure is logged and the cast still goes on.
            try { RuneSounds.PlayAt(RuneSounds.Kind.Cast, _center, 0.45f, 20f, 0.7f); }
            catch (Exception e) { MagiaLog.Site("RuneCaster.BeginChannel#1", e); }
        }

        /// <summary>
        /// Steps run in order: end checks, growth, then cost, which can end the channel before
        /// anything moves or is drained. After that come the wheel, the position, the scan, the
        /// drain, the Q pull, the stream, the sync and the labels.
        /// </summary>
        private void TickChannel(Player p, bool held, bool canAct, bool cancel)
        {
            float dt = Time.deltaTime;
            // Death ends the channel without a heal. Releasing the button, losing input or
            // pressing block ends it with the heal.
            if (p.IsDead()) { EndChannel(p, false, null); return; }
            if (!held || !canAct || cancel) { EndChannel(p, true, null); return; }

            // the sphere grows only while E is held with nothing else in the way
            _growing = EHeld() && !HoveringSomethingElse(p) && _radius < _maxRadius - 0.001f;
            // Growth stops exactly at _maxRadius.
            if (_growing) _radius = Mathf.Min(_maxRadius, _radius + RuneOfNaudizPlugin.GrowPerSecValue() * dt);
            float perSec = RuneOfNaudizPlugin.EitrPerSecFor(_radius);
            int alive = LiveTargets();
            // Example: 3 live targets add twice the per-extra-target cost to the radius cost.
            if (alive > 1) perSec += RuneOfNaudizPlugin.EitrPerExtraTargetValue() * (alive - 1);
            float cost = perSec * dt;

            // ─── energy download ─────────────────────
            // A runa stream feeds the spell for free. If nothing feeds it, rawa eitru still runs
            // it at the item's rate (rate==0 means free). Run dry ⇒ the spell ends, as before.
            float rate = EitrRate;
            bool flow = MagiaEnergy.SatStreamNaudizOn;
            // SatStreamCost converts the raw cost into what the stream charges.
            float flowCost = flow ? MagiaEnergy.SatStreamCost(cost) : 0f;
            if (MagiaCastFlow.NaudizOn && !flow) { flow = true; flowCost = cost; }  // both downloads must drink
            flowCost *= RuneOfNaudizPlugin.FlowMulValue();          // the Ring of Naudiz (Thor only)
            // expose this cast's grow fraction so the header bars fill as the spell grows
            float sn = RuneOfNaudizPlugin.StartRadiusValue();
            MagiaGrowLoad.NaudizFrac = _maxRadius > sn + 0.01f ? (_radius - sn) / (_maxRadius - sn) : 1f;
            // Stream branch: a grant short by more than 0.1% ends the channel. Otherwise, with a
            // rate above zero, the raw cost scaled by the rate must be available before cost is
            // paid through Pay. With a rate of zero nothing is paid.
            if (flow && cost > 0f)
            {
                if (MagiaEnergy.FlowGrant(PullFlowId, flowCost) < flowCost * 0.999f)
                {
                    EndChannel(p, true, "Naudiz: za mało wolnego przepływu — zaklęcie się kończy");
                    return;
                }
            }
            else if (rate > 0.0001f && cost > 0f)
            {
                if (!MagiaEnergy.HaveRaw(p, cost * rate)) { EndChannel(p, true, "Naudiz: zabrakło eitru — zaklęcie się kończy"); return; }
                MagiaEnergy.Pay(p, cost, EnergyUse.Channel);
            }
            if (cost > 0f && !flow) MagiaRuneStats.AddEitr(MagiaRuneId.Naudiz, cost);  // stream time-share isn't rawnia

            // the wheel is consumed while Naudiz is held; each notch moves the rune
            NaudizWheelBlock.Consume = true;
            int notch = NaudizWheelBlock.ReadNotch();
            if (notch != 0)
                _distTarget = Mathf.Clamp(_distTarget + notch * 0.5f,
                    0.9f, GlyphMaxDistance());
            _dist = Mathf.MoveTowards(_dist, _distTarget, 6f * dt);
            _center = ComputeCenter(p, _dist);
            _field.Show(_center, _radius);

            // Stays 0 if the ID lookup throws; it is passed to the scan as the caster's own ID.
            long selfId = 0;
            try { selfId = p.GetPlayerID(); } catch (Exception e) { MagiaLog.Site("RuneOfNaudiz/RuneCaster.TickChannel#1", e); }

            // periodic target scan, two drain ticks per second
            if (Time.time >= _nextScan)
            {
                // Scans every 0.25 s, filling _targets up to the level's target cap.
                _nextScan = Time.time + 0.25f;
                NaudizTargets.Find(_center, _radius, selfId, _targets, RuneOfNaudizPlugin.MaxTargetsFor(_level));
            }
            _tickAcc += dt;
            int ticks = 0;
            // At most two drain ticks run per frame. Any backlog above 0.5 s is dropped. Example:
            // a 1.7 s frame runs 2 ticks, then the leftover 0.7 is reset to 0.
            while (_tickAcc >= 0.5f && ticks < 2) { _tickAcc -= 0.5f; ticks++; DrainTick(p); }
            if (_tickAcc > 0.5f) _tickAcc = 0f;

            // A pull error is logged and the pull is ended, but the drain goes on.
            try { TickPullQ(p, dt); }
            catch (Exception e) { MagiaLog.Site("RuneCaster.PullQ", e); EndPullQ(null); }

            // the drained-blood stream
            _streamAcc += dt * StreamParticlesPerSec;
            // At 14/s and 60 fps, about one particle spawns every 4–5 frames; that count goes to
            // each live target.
            int spawns = (int)_streamAcc;
            if (spawns > 0)
            {
                _streamAcc -= spawns;
                for (int i = 0; i < _targets.Count; i++)
                {
                    Character c = _targets[i];
                    if (c != null && !c.IsDead()) _field.EmitStream(c.GetCenterPoint(), spawns);
                }
            }

            // ~0.2 s visual sync cadence
            if (Time.time >= _nextSync)
            {
                // Other clients get the centre, the radius and the target cap every 0.2 s.
                _nextSync = Time.time + 0.2f;
                NaudizSync.SendState(p, _center, _radius, RuneOfNaudizPlugin.MaxTargetsFor(_level));
            }

            UpdateLabels(perSec);
        }

        /// <summary>
        /// Each tick, a target takes DrainTotal × 0.5 s × its armour factor × the pact multiplier.
        /// It is skipped when null, dead, outside the sphere, out of line of sight, at zero health,
        /// or when its damage is 0.001 or less.
        /// </summary>
        private void DrainTick(Player p)
        {
            float seconds = 0.5f;       // CastTicksPerSecond = 2
            // Read once, so every target drained in this tick gets the slow.
            bool park = NaudizBonds.TiwazReady;
            for (int i = 0; i < _targets.Count; i++)
            {
                Character c = _targets[i];
                if (c == null || c.IsDead()) continue;
                if (!NaudizTargets.Inside(_center, _radius, c)) continue;
                if (!NaudizTargets.HasLineOfSight(_center, c)) continue;
                float dmg = RuneOfNaudizPlugin.DrainTotal(_level,
                        MrEffects.MaxHp(c), MrEffects.Boss(c))
                    * seconds * NaudizTargets.ArmourFactor(NaudizTargets.ArmourValue(c));
                try { dmg *= MagiaBeltNM.PactMul(p); } catch (Exception e) { MagiaLog.Site("RuneCaster.Pact", e); }  // Pact of the Wolf
                if (dmg <= 0.001f) continue;
                float hpBefore = 0f;
                try { hpBefore = c.GetHealth(); } catch (Exception e) { MagiaLog.Site("RuneCaster.DrainTick#1", e); }
                if (hpBefore <= 0f) continue;
                try
                {
                    var hit = new HitData();
                    hit.m_damage.m_damage = dmg;
                    hit.m_point = c.GetCenterPoint();
                    Vector3 d = _center - hit.m_point;
                    // The hit points from the target towards the centre, or straight up when the
                    // target sits on the centre.
                    hit.m_dir = d.sqrMagnitude > 0.01f ? d.normalized : Vector3.up;
                    // No push, no stagger, and the hit cannot be blocked or dodged.
                    hit.m_pushForce = 0f;
                    hit.m_staggerMultiplier = 0f;
                    hit.m_dodgeable = false;
                    hit.m_blockable = false;
                    hit.m_hitType = HitData.HitType.PlayerHit;
                    hit.m_skill = Skills.SkillType.BloodMagic;
                    hit.SetAttacker(p);
                    c.Damage(hit);
                }
                catch (Exception e) { MagiaLog.Site("RuneCaster.L341", e); continue; }

                // health actually removed this tick (resistance / overkill loses the rest)
                float real = Mathf.Min(dmg, hpBefore);
                // Example: dmg 12 on a foe with 8 health adds 8.
                _stolen += real;
                MagiaRuneStats.AddSpec(MagiaRuneId.Naudiz, real);     // drain-lifetime count (specialty row)
                // Algiz's slow, only while the shield charge waits (burns the charge).
                if (park) NaudizBonds.ApplySlow(c);
                try { MagiaBeltNM.OnDrain(p, c, real, hpBefore); } catch (Exception e) { MagiaLog.Site("RuneCaster.PasDrain", e); }
            }
        }

        /// <summary>
        /// Guarded by _channeling, so later calls are no-ops. The cooldown still starts after a
        /// death or an error.
        /// </summary>
        private void EndChannel(Player p, bool heal, string reason, bool busyAlreadyReset = false)
        {
            if (!_channeling) return;
            _channeling = false;
            try { EndPullQ(null); } catch (Exception e) { MagiaLog.Site("RuneCaster.EndChannel#pullQ", e); }
            NaudizWheelBlock.Consume = false;
            if (!busyAlreadyReset) MagiaCastBusy.End();        // unless the other rune's Begin already re-armed it
            try { MagiaHintHud.Clear(HudId); MagiaHintHud.Clear(KeysId); } catch (Exception e) { MagiaLog.Site("RuneCaster.EndChannel#1", e); }

            // The heal is a share of _stolen. It is given only when heal is true, the player is
            // alive and the amount is at least 0.05. Below 10, the message shows one decimal.
            float healAmount = _stolen * RuneOfNaudizPlugin.HealShare();
            bool didHeal = false;
            if (p != null && heal && !p.IsDead())
            {
                if (healAmount >= 0.05f)
                {
                    try { p.Heal(healAmount, true); } catch (Exception e) { MagiaLog.Site("RuneCaster.EndChannel#2", e); }
                    MagiaRuneStats.AddSpec2(MagiaRuneId.Naudiz, healAmount);   // health the drain gave back (specialty row 2)
                    didHeal = true;
                    try { _field?.PlayPulse(p.GetCenterPoint(), 42); } catch (Exception e) { MagiaLog.Site("RuneCaster.EndChannel#3", e); }
                    try { RuneSounds.PlayAt(RuneSounds.Kind.Sparkle, p.GetCenterPoint(), 0.5f, 20f, 0.8f); }
                    catch (Exception e) { MagiaLog.Site("RuneCaster.EndChannel#4", e); }
                    try { p.Message(MessageHud.MessageType.Center, string.Format(Pl,
                            healAmount < 10f ? "Naudiz: odzyskano {0:0.#} zdrowia" : "Naudiz: odzyskano {0:0} zdrowia", healAmount)); }
                    catch (Exception e) { MagiaLog.Site("RuneCaster.EndChannel#5", e); }
                }
                else
                {
                    Msg("Naudiz: nic nie wyssano — w sferze nie było wrogów");
                }
            }
            // The reason message is shown whether or not a heal happened.
            if (!string.IsNullOrEmpty(reason)) Msg(reason);

            try { _field?.Hide(); } catch (Exception e) { MagiaLog.Site("RuneCaster.EndChannel#6", e); }
            try { if (p != null) NaudizSync.SendEnd(p, _center, _radius, didHeal); }
            catch (Exception e) { MagiaLog.Site("RuneCaster.EndChannel#7", e); }
            // The ring plays its cast close only if something was drained; otherwise it cancels.
            if (_ui.IsVisible) { if (_stolen > 0.01f) _ui.Cast(); else _ui.Cancel(); }

            _cooldownUntil = Time.time + RuneOfNaudizPlugin.CooldownValue();
            _targets.Clear();
            _stolen = 0f;
            _hudLine = null;
        }

        // ─── per-frame driver ──────────────────────────────────────────────────

        private void Update()
        {
            // Any exception ends the channel without a heal and is logged once. If EndChannel
            // throws as well, _channeling is forced off.
            try
            {
                Tick();
                UpdateHum();
                _ui.Tick();
            }
            catch (Exception e)
            {
                try { EndChannel(Player.m_localPlayer, false, null); } catch (Exception e2) { MagiaLog.Site("RuneCaster.L119", e2); _channeling = false; }
                MagiaLog.Once(RuneOfNaudizPlugin.Log, "naudiz.caster", "Błąd Naudiz: " + e, BepInEx.Logging.LogLevel.Error);
            }
        }

        private void Tick()
        {
            Player p = Player.m_localPlayer;
            // With no player or no network instance, a running channel ends without a heal, since
            // p may be null.
            if (p == null || ZNet.instance == null)
            {
                if (_channeling) EndChannel(p, false, null);
                _prevHeld = false;
                return;
            }

            // a book cast starting or closing ends a held Naudiz
            if (_bookCancelEpoch != MagiaBookCastGate.Epoch)
            {
                _bookCancelEpoch = MagiaBookCastGate.Epoch;
                if (_channeling) EndChannel(p, true, null, busyAlreadyReset: true);   // book's Begin owns the reset
            }

            ItemDrop.ItemData rune = GetEquippedRune(p);
            if (rune == null)
            {
                if (_channeling) EndChannel(p, true, null);
                // With no rune, NaudizBonds is still ticked, with both flags false.
                NaudizBonds.Tick(p, false, false);
                _prevHeld = false;
                return;
            }
            // a rune's charges never run out (infinite while worn).
            float dmax = rune.GetMaxDurability();
            // Durability is topped up every frame the rune is worn.
            if (rune.m_durability < dmax) rune.m_durability = dmax;

            bool interactive = PlayerTakesInput(p) && !p.InPlaceMode() && !p.IsDead() && !Hud.InRadial();
            KeyCode altKey = RuneOfNaudizPlugin.AltKey != null ? (KeyCode)RuneOfNaudizPlugin.AltKey.Value : KeyCode.None;
            // Attack, joystick attack, the left mouse button or the optional alt key each count as
            // held.
            bool held = ZInput.GetButton("Attack") || ZInput.GetButton("JoyAttack")
                        || Input.GetMouseButton(0)
                        || (altKey != KeyCode.None && ZInput.GetKey(altKey, false));
            bool pressedEdge = held && !_prevHeld;        // the cast trigger
            _prevHeld = held;
            // A block press cancels a running channel and still gives the heal.
            bool cancel = ZInput.GetButtonDown("Block") || ZInput.GetButtonDown("JoyBlock");

            // Algiz works from its own hold (no cooldown, no scan beyond its slow ranges).
            NaudizBonds.Tick(p, true, _channeling && LiveTargets() > 0);

            // While channeling, TickChannel checks the held state rather than the press edge, and
            // Tick returns before any start check.
            if (_channeling)
            {
                TickChannel(p, held, interactive, cancel);
                MagiaHintHud.Tick();
                return;
            }

            MagiaHintHud.Tick();
            // A channel starts only on the press edge, and only with input available.
            if (!interactive || !pressedEdge) return;

            int level = RuneOfNaudizPlugin.ClampLevel(rune.m_quality);
            if (Time.time < _cooldownUntil)
            {
                // Throttled to one message per 0.75 s.
                Msg(string.Format("Odnowienie {0:0.0} s", _cooldownUntil - Time.time), true);
                return;
            }
            float rate = EitrRate;
            // Example: a rate of 0 makes the need 0, so the eitr check is skipped.
            float need = RuneOfNaudizPlugin.MinStartEitrValue() * rate;
            if (MagiaCastFlow.NaudizOn) need = 0f;                              // the start is exactly what the download pays
            if (need > 0.01f && !MagiaEnergy.SatStreamNaudizOn && !MagiaEnergy.Have(p, need)) // a fed stream pays the start
            {
                Msg("Za mało eitru, aby zacząć Naudiz");
                return;
            }
            // a laid object spell takes this cast instead of the channel
            if (MagiaObjSpell.TryLay(MagiaRuneId.Naudiz)) { _cooldownUntil = Time.time + 1.0f; return; }
            // Reached only after the cooldown, the eitr and the object-spell checks all pass.
            BeginChannel(p, level);
        }

        /// <summary>
        /// Releases the wheel and destroys the field; it does not call EndChannel.
        /// </summary>
        private void OnDestroy()
        {
            NaudizWheelBlock.Consume = false;
            if (_field != null) { try { UnityEngine.Object.Destroy(_field.gameObject); } catch (Exception e) { MagiaLog.Site("RuneCaster.OnDestroy#1", e); } _field = null; }
        }

        // ─── smaller helpers ───────────────────────────────────────────────────

        private static bool EHeld()
        {
            // If ZInput throws, the raw E key is used alone.
            try { return ZInput.GetButton("Use") || ZInput.GetButton("JoyUse") || Input.GetKey(KeyCode.E); }
            catch (Exception e) { MagiaLog.Site("RuneCaster.L85", e); return Input.GetKey(KeyCode.E); }
        }

        /// <summary>True when the thing E would interact with is *not* an enemy — a door, a stone,
        /// a bed, an item. Holding E for Naudiz must never steal that interaction; an enemy in the
        /// way is fine (it is simply drained).</summary>
        private static bool HoveringSomethingElse(Player p)
        {
            // Three separate checks, each in its own try. An exception in one is logged and the
            // later checks still run; any single true result blocks growth.
            try
            {
                GameObject hover = p.GetHoverObject();
                if (hover != null && hover.GetComponentInParent<Character>() == null &&
                    hover.GetComponentInParent<Interactable>() != null)
                    return true;
            }
            catch (Exception e) { MagiaLog.Site("RuneCaster.HoveringSomethingElse#1", e); }
            try
            {
                // A *rune circle* under the cursor is not an enemy either: E there reads or anchors
                // that circle.
                RuneCircleCore.CircleKind aimedKind;
                int aimedIdx;
                UnityEngine.Vector3 aimedPos;
                if (CircleAimHover.TryGetAimedCircle(out aimedKind, out aimedIdx, out aimedPos)) return true;
            }
            catch (Exception e) { MagiaLog.Site("RuneCaster.HoveringSomethingElse#2", e); }
            try
            {
                // the shared claim gate may withhold E from Naudiz for a wider winner.
                if (!MagiaUseTarget.SelfMayUseE(p, "Naudiz")) return true;
                MagiaUseTarget.Claim(p, "Naudiz");              // always refresh the candidacy
            }
            catch (Exception e) { MagiaLog.Site("RuneCaster.HoveringSomethingElse#3", e); }
            return false;
        }

        // ─── Q pull ────────────────────────────────────────────────────────────

        private void TickPullQ(Player p, float dt)
        {
            // Runs each channel tick. Q must be held alone, with the pull not latched, enabled and
            // usable.
            bool qHeld = MagiaQPay168.QHeldAlone();
            // Releasing Q clears the latch, so the next press can pull again.
            if (!qHeld) _pullLatch = false;
            bool want = qHeld && !_pullLatch && NaudizPullCfg.Enabled && MagiaQPay168.CanUse(p);
            if (!want)
            {
                if (_pulling) EndPullQ(null);
                return;
            }
            if (!_pulling)
            {
                _pulling = true;
                _pullStarted = Time.time;
                // Zero makes the first pulse fire on this frame.
                _pullNext = 0f;
                MagiaRunicznaPlugin.Log?.LogInfo("Naudiz Q: przyciąganie – start (" + NaudizPullCfg.SpeedValue().ToString("0.#")
                    + " m/s, trzymanie " + NaudizPullCfg.HoldValue().ToString("0.#") + " m)");
            }

            // The cost counts every pullable entry in the list, whether or not it is inside the
            // sphere.
            int pullable = 0;
            for (int i = 0; i < _targets.Count; i++)
                if (PullTarget(_targets[i])) pullable++;
            float perSec = NaudizPullCfg.CostPerSec(pullable);
            // A failed payment ends the pull with the NoMoney reason, which latches it until Q is
            // released.
            if (!MagiaQPay168.Pay(p, PullFlowId, perSec * dt, MagiaRuneId.Naudiz))
            {
                EndPullQ(MagiaQPay168.NoMoney);
                return;
            }
            if (Time.time >= _pullNext)
            {
                // A pulse every 0.25 s; _pullCount keeps its result for the hint.
                _pullNext = Time.time + PullTick;
                PullPulses++;
                _pullCount = PullPulse();
            }
            // The hint is refreshed every frame while the pull lasts.
            MagiaHintHud.Set(PullHint, "<color=#E07A7A>Przyciąganie  •  wrogów ciągniętych " + _pullCount.ToString()
                + "  •  " + MagiaQPay168.Shown(perSec).ToString("0.##") + MagiaQPay168.Unit
                + " na sekundę więcej  •  puść Q, aby puścić</color>", 43f);
        }

        private static bool PullTarget(Character ch)
        {
            // Dead, player and tamed characters are never pulled; bosses only when the config
            // allows it.
            if (ch == null || ch.IsDead() || ch.IsPlayer() || ch.IsTamed()) return false;
            if (MrEffects.Boss(ch) && !NaudizPullCfg.BossesToo) return false;
            return true;
        }

        /// <summary>One push of every pullable foe inside the sphere towards its centre; returns how
        /// many foes were caught.</summary>
        private int PullPulse()
        {
            int caught = 0;
            float hold = NaudizPullCfg.HoldValue();
            // Distance per pulse. Example: 4 m/s × 0.25 s gives 1 m.
            float step = NaudizPullCfg.SpeedValue() * PullTick;
            bool fx = MagiaQFx168.Allowed && Time.time >= _pullFxAt;
            if (fx) _pullFxAt = Time.time + 0.6f;
            int flashes = 0;
            for (int i = 0; i < _targets.Count; i++)
            {
                Character c = _targets[i];
                if (!PullTarget(c)) continue;
                if (!NaudizTargets.Inside(_center, _radius, c)) continue;
                if (!NaudizTargets.HasLineOfSight(_center, c)) continue;
                Vector3 toCenter = _center - c.transform.position;
                // Only the horizontal offset counts, so height never adds pull.
                toCenter.y = 0f;
                float dist = toCenter.magnitude;
                // Foes already within the hold distance are counted as caught but not pushed.
                caught++;
                if (dist <= hold) continue;
                // Example: with hold 1 and step 1, a foe 3 m out moves 1 m, while one 1.5 m out
                // moves 0.5 m.
                float move = Mathf.Min(step, dist - hold);
                // A missing body, or one with near-zero mass, falls back to 50.
                float mass = 50f;
                try
                {
                    Rigidbody body = c.GetComponent<Rigidbody>();
                    if (body != null && body.mass > 0.01f) mass = body.mass;
                }
                catch (Exception e) { MagiaLog.Site("Naudiz.PullQ#mass", e); }
                // Example: a 1 m move on mass 50 gives a push force of 100.
                float force = move * 2f * mass;
                try
                {
                    var hit = new HitData();
                    hit.m_point = c.GetCenterPoint();
                    hit.m_dir = toCenter / Mathf.Max(0.001f, dist);
                    hit.m_pushForce = force;
                    hit.m_staggerMultiplier = 0f;
                    hit.m_dodgeable = false;
                    hit.m_blockable = false;
                    // The hit sets no damage, only the push force along the horizontal direction.
                    hit.m_hitType = HitData.HitType.Undefined;
                    c.Damage(hit);
                    PullHits++;
                }
                catch (Exception e) { MagiaLog.Site("Naudiz.PullQ#hit", e); continue; }
                // At most 4 flashes per pulse, and only on pulses that fall at least 0.6 s apart.
                if (fx && flashes < 4)
                {
                    flashes++;
                    MagiaQFx168.Flash(PullOwner, FxPull, c.GetCenterPoint(), 1.2f, 0.7f);
                }
            }
            return caught;
        }

        /// <summary>
        /// A null reason, from a Q release or the channel's end, leaves the latch off. A reason
        /// latches it and tells the player.
        /// </summary>
        private void EndPullQ(string why)
        {
            if (!_pulling) return;
            _pulling = false;
            _pullCount = 0;
            try { MagiaHintHud.Clear(PullHint); } catch (Exception e) { MagiaLog.Site("Naudiz.PullQ#hint", e); }
            if (!string.IsNullOrEmpty(why))
            {
                _pullLatch = true;
                Msg("Naudiz: " + why + " — przyciąganie ustaje (wysysanie trwa)");
            }
            MagiaRunicznaPlugin.Log?.LogInfo("Naudiz Q: przyciąganie – koniec po " + (Time.time - _pullStarted).ToString("0.0")
                + " s, pchnięć " + PullPulses.ToString() + ", trafień " + PullHits.ToString()
                + (why != null ? " (" + why + ")" : ""));
        }

        private void Msg(string text, bool throttle = false)
        {
            // With throttle on, a message within 0.75 s of the last one is dropped.
            if (throttle && Time.time - _lastMsgTime < 0.75f) return;
            _lastMsgTime = Time.time;
            Player lp = Player.m_localPlayer;
            lp?.Message(MessageHud.MessageType.TopLeft, text);
            MagiaDiag.Info("msg." + text, "RuneOfNaudiz: " + text);
        }

        private void UpdateLabels(float perSec)
        {
            // Texts rebuild every 0.2 s or when cleared, but they are handed to the HUD every
            // frame.
            if (Time.time >= _nextLabel || _hudLine == null)
            {
                _nextLabel = Time.time + 0.2f;
                int n = LiveTargets();
                float healNow = _stolen * RuneOfNaudizPlugin.HealShare();
                _hudLine = "<color=#E07A7A>" + string.Format(Pl,
                    "Naudiz: wrogów w sferze {0} · wyssano {1:0} zdrowia · po zakończeniu odzyskasz {2:0.#} zdrowia",
                    n, _stolen, healNow) + "</color>";
                // At max size the hint to hold E is replaced. The shorter text is used when the
                // ring already shows the radius.
                bool atMax = _radius >= _maxRadius - 0.001f;
                bool barVisible = RuneOfNaudizPlugin.ShowChargeBar.Value;
                _keysLine = "<color=#C8A0A0>" + (atMax
                        ? (barVisible ? "Naudiz: puść lewy przycisk myszy, aby zakończyć"
                                      : "Naudiz: sfera ma największy rozmiar · puść lewy przycisk myszy, aby zakończyć")
                        : "Naudiz: przytrzymaj E – poszerz sferę (nie da się jej zmniejszyć) · puść lewy przycisk myszy, aby zakończyć")
                    + " · kółko myszy – odsuń lub przybliż runę</color>";
                // What the ring shows while a cast is on: radius and distance of the rune.
                _ringMain = string.Format(Pl, "Promień {0:0.0} z {1:0} m  •  Odległość {2:0.0} z {3:0} m",
                    _radius, _maxRadius, _distTarget, GlyphMaxDistance());
                string cost = string.Format(Pl, "{0:0.0} eitru na sekundę", perSec);
                _ringHint = cost + (_growing ? " · sfera rośnie, koszt rośnie razem z nią"
                    : (atMax ? " · największa sfera" : ""));
            }
            MagiaHintHud.Set(HudId, _hudLine, 45f);
            MagiaHintHud.Set(KeysId, _keysLine, 44f);
            if (RuneOfNaudizPlugin.ShowChargeBar.Value)
                _ui.SetLabel(_maxRadius > 0.01f ? _radius / _maxRadius : 0f,
                    _ringMain, _ringHint, false);
        }

        private float GlyphMaxDistance()
        {
            // Glyph reach: 12 m from level 4, otherwise 6 m.
            return _level >= 4 ? 12f : 6f;
        }

        /// <summary>Where the rune glyph floats: straight ahead of the camera (its pitch clamped),
        /// raised to <c>GlyphHeight</c>, <paramref name="dist"/> metres away. Never through a wall.</summary>
        private static Vector3 ComputeCenter(Player p, float dist)
        {
            // The direction comes from the camera, or the player's look direction when there is no
            // camera. If that throws, the player's facing is used.
            Vector3 camFwd = Vector3.forward;
            try
            {
                if (GameCamera.instance != null) camFwd = GameCamera.instance.transform.forward;
                else camFwd = p.GetLookDir();
            }
            catch (Exception e) { MagiaLog.Site("RuneCaster.L396", e); camFwd = p.transform.forward; }

            Vector3 flat = new Vector3(camFwd.x, 0f, camFwd.z);
            // When the view points straight up or down, the player's facing replaces the flat
            // direction.
            if (flat.sqrMagnitude < 0.0001f) flat = p.transform.forward;
            flat.Normalize();
            // the camera's pitch, clamped to ±0.35 of extra height: aim a little above the horizon
            float tilt = Mathf.Clamp(camFwd.y, -0.35f, 0.35f);
            // Example: a camera y of 0.6 gives a tilt of 0.35, so the glyph rises no steeper than
            // that.
            Vector3 dir = (flat + Vector3.up * tilt).normalized;
            Vector3 feet = p.transform.position;
            Vector3 want = feet + Vector3.up * RuneOfNaudizPlugin.GlyphHeight() + dir * dist;

            Vector3 eye;
            try { eye = p.GetEyePoint(); }
            catch (Exception e) { MagiaLog.Site("RuneCaster.L407", e); return want; }
            // free is the fraction of the eye-to-centre distance that is clear; 1 means no wall.
            Vector3 best = ClampToWalls(eye, want, out float free);
            if (free >= 0.999f) return best;

            // a wall on the way: try again from a fixed height and keep whichever reaches farther
            Vector3 wantHigher = feet + Vector3.up * 1.55f + dir * dist;
            // The raised try is kept only if it reaches more than 5% farther.
            Vector3 higher = ClampToWalls(eye, wantHigher, out float freeHigher);
            if (freeHigher > free + 0.05f) return higher;
            return best;
        }

        /// <summary>Clamp a desired centre onto the eye→centre ray: if a rock, trunk or wall is hit,
        /// stop 0.3 m short of it (never through level geometry).</summary>
        private static Vector3 ClampToWalls(Vector3 eye, Vector3 want, out float free)
        {
            // The ray runs 0.3 m past the target and stops 0.3 m before a hit, but never closer
            // than 0.25 m to the eye. Example: with len 4 and a hit at 2, it stops at 1.7 m with
            // free 0.425. A hit at 4.3 gives 4.0, which is not less than len, so want is returned.
            free = 1f;
            Vector3 delta = want - eye;
            float len = delta.magnitude;
            // A target within 0.05 m of the eye is returned as is, with free 1.
            if (len < 0.05f) return want;
            try
            {
                if (Physics.Raycast(eye, delta / len, out RaycastHit hit, len + 0.3f,
                        NaudizTargets.LosMask, QueryTriggerInteraction.Ignore))
                {
                    float safe = Mathf.Max(0.25f, hit.distance - 0.3f);
                    if (safe < len)
                    {
                        free = safe / len;
                        return eye + delta / len * safe;
                    }
                }
            }
            catch (Exception e) { MagiaLog.Site("RuneCaster.ClampToWalls#1", e); }
            return want;
        }

    }
}
