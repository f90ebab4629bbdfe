/*
 * Runs one local player's transformation into an extra Ansuz form. TryBegin checks the request
 * through Preflight, builds the form model, charges the entry cost, hides the player's own
 * renderers and publishes the form number in the player's ZDO. Tick charges upkeep and ends the
 * form on failure, while Motion overrides the rigidbody velocity for walking, leaps and gliding.
 * All state is static, so only one player can hold a form at a time; End restores the saved swim
 * values and renderers and resets every field. AnsuzFallPatch zeroes or scales the local player's
 * fall damage while this form or the other Ansuz forms protect it.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using MagiaRuniczna;

namespace RuneOfAnsuz
{
    internal static class AnsuzExtraForm
    {
        /// <summary>
        /// SetForm writes this key with the form number on entry and with -1 on exit.
        /// </summary>
        internal const string FormKey = "ansuz_form_v1";
        /// <summary>
        /// The same id is used by Hold in Tick and by BurdenRelease in End, so the burden taken is
        /// the one released.
        /// </summary>
        const string BurdenId = "forma:AnsuzNowa";
        static Player _player;
        static GameObject _model;
        static Animator _anim;
        /// <summary>
        /// The player's own swim values are saved at entry because Tick overwrites them, and End
        /// writes them back.
        /// </summary>
        static float _swimSpeed, _swimDepth;
        static float _started;
        /// <summary>
        /// One-shot flag set by RequestLeap and consumed by the next Motion call, which applies the
        /// jump impulse.
        /// </summary>
        static bool _leap;
        static Vector3 _leapDirection, _leapPosition, _aimedLeapVelocity;
        static float _leapUntil, _leapStart, _leapDuration, _landAt;
        static Vector3 _faceDir;
        static bool _facing, _aimedLeap, _gliding;
        internal static int Level { get; private set; } = 1;
        /// <summary>
        /// -1 means no form; LocalOn derives from this field, so End setting it to -1 switches the
        /// whole form off.
        /// </summary>
        static int _form = -1;
        /// <summary>
        /// Fall protection for a player who just left form 4; End keeps it unless the reason is
        /// "cleanup".
        /// </summary>
        static Player _fallPlayer;
        static float _noFallUntil;
        /// <summary>
        /// Cached lazily on first Motion call and reused afterwards.
        /// </summary>
        static AccessTools.FieldRef<Character, Vector3> _move;
        /// <summary>
        /// Only renderers that TryBegin itself disabled, so End re-enables exactly those.
        /// </summary>
        static readonly List<Renderer> Hidden = new List<Renderer>();
        internal static bool LocalOn { get { return AnsuzFormRules.Extra(_form); } }
        internal static bool Owns(Player p) { return LocalOn && p == _player; }
        internal static int Form { get { return LocalOn ? _form : -1; } }
        /// <summary>
        /// True while the player holds form 4, or during the 8 second window End grants after form
        /// 4 ends.
        /// </summary>
        internal static bool ProtectsFall(Player p)
        {
            return p != (Player)null && (Owns(p) && _form == 4
                || (p == _fallPlayer && Time.time < _noFallUntil));
        }
        /// <summary>
        /// Basic refusals return false silently; a cooldown or a missing or character-less prefab
        /// shows a message; the hot-water check at the end refuses without one.
        /// </summary>
        internal static bool Preflight(Player p, int form)
        {
            if (RuneOfRaidho.RaidhoFlight.Local != (Player)null
                || !AnsuzFormsConfig.On || p == (Player)null || !AnsuzFormRules.Extra(form)
                || LocalOn || p.IsDead() || p.IsTeleporting()) return false;
            if (AnsuzCooldown.IsOnCooldown(p))
            { p.Message(MessageHud.MessageType.Center, "Ansuz: trwa odnowienie."); return false; }
            var prefab = ZNetScene.instance != (ZNetScene)null
                ? ZNetScene.instance.GetPrefab(AnsuzFormsConfig.Prefab(form)) : null;
            if (prefab == (GameObject)null || prefab.GetComponent<Character>() == (Character)null)
            {
                p.Message(MessageHud.MessageType.Center, AnsuzFormRules.Name(form)
                    + ": brak modelu w tej wersji gry (" + AnsuzFormsConfig.Prefab(form) + ").");
                return false;
            }
            return !AnsuzFormRules.BlocksHotWater(form, AnsuzEnvironment.IsAsh(p.transform.position),
                p.InLiquid());
        }
        /// <summary>
        /// Also refuses while another Ansuz form or flight is active. The model is built before the
        /// energy check, so it is destroyed again if energy falls short.
        /// </summary>
        internal static bool TryBegin(Player p, int form, int level)
        {
            if (!Preflight(p, form) || AnsuzWolf.LocalOn || AnsuzSerpent.LocalOn
                || AnsuzDrake.LocalOn || AnsuzFlight.LocalFlying) return false;
            var model = AnsuzFormModel.Build(form, p.transform);
            if (model == (GameObject)null) return false;
            // A prepaid entry skips both the check and the payment; otherwise the check scales
            // cost by the rate, clamped at zero, while Pay receives the raw cost.
            bool prepaid = AnsuzFlowPay.TakePrepaid();
            float cost = AnsuzFormsConfig.EntryCost(form, level);
            if (!prepaid
                && !MagiaEnergy.Have(p, cost * Mathf.Max(0f, MagiaEnergy.Rate())))
            { UnityEngine.Object.Destroy(model); return false; }
            if (!prepaid) MagiaEnergy.Pay(p, cost, EnergyUse.Cast);
            _player = p; _form = form; Level = level; _model = model;
            _anim = model.GetComponentInChildren<Animator>(true);
            _swimSpeed = p.m_swimSpeed; _swimDepth = p.m_swimDepth;
            _started = Time.time;
            Hidden.Clear();
            // Only currently enabled renderers outside the new model are hidden, so the model
            // stays visible and already hidden parts are left alone.
            foreach (var r in p.GetComponentsInChildren<Renderer>(true))
                if (r != (Renderer)null && r.enabled && !r.transform.IsChildOf(model.transform))
                { Hidden.Add(r); r.enabled = false; }
            SetForm(p, form);
            AnsuzSfx.Play(p, AnsuzSfx.ShiftKey(form));
            MagiaRuniczna.MagiaRuneStats.AddCast(MagiaRuniczna.MagiaRuneId.Ansuz);
            return true;
        }
        /// <summary>
        /// Ends the form with "cleanup" when the player changed, died or is teleporting, then pays
        /// upkeep, applies swim settings and drives the model's animator and hint.
        /// </summary>
        internal static void Tick(Player p)
        {
            if (!LocalOn) return;
            if (!AnsuzFormsConfig.On || p != _player || p == (Player)null
                || p.IsDead() || p.IsTeleporting()) { End("cleanup"); return; }
            if (AnsuzFormRules.BlocksHotWater(_form, AnsuzEnvironment.IsAsh(p.transform.position),
                p.InLiquid()))
            {
                p.Message(MessageHud.MessageType.Center, "Ta postać nie znosi gorącej wody Ashlands.");
                End("gorąca woda"); return;
            }
            // Burden is indexed by form number and read each call, so a config change takes effect
            // immediately.
            float burden = AnsuzFormsConfig.Burden[_form].Value;
            if (MagiaEnergy.BurdenOn)
            {
                if (AnsuzOutText.Hold(BurdenId, burden, AnsuzFlowFormRules.BaseLoad(_form)))
                { End("brak przepływu"); return; }
            }
            else
            {
                // The frame time is capped at 0.1 s, so with a burden of 5 a 0.25 s frame charges
                // 0.5 rather than 1.25.
                float cost = burden * Mathf.Clamp(Time.deltaTime, 0f, 0.1f);
                if (!MagiaEnergy.HaveRaw(p, cost)) { End("brak energii"); return; }
                MagiaEnergy.Pay(p, cost, EnergyUse.Channel);
            }
            bool water = p.InLiquid() || p.IsSwimming();
            p.m_swimSpeed = AnsuzFormRules.WaterSpeed(_form);
            // Sea forms swim with depth 0.6; other forms keep the depth saved at entry.
            p.m_swimDepth = AnsuzFormRules.Sea(_form) ? 0.6f : _swimDepth;
            // Renderers are disabled again on every call, so they stay hidden even if something
            // turns them back on while the form is active.
            foreach (var r in Hidden) if (r != (Renderer)null) r.enabled = false;
            var body = p.GetComponent<Rigidbody>();
            if (body != (Rigidbody)null)
            {
                Vector3 flat = body.linearVelocity; flat.y = 0f;
                AnsuzFormModel.Float(_anim, "forward_speed", flat.magnitude);
                AnsuzFormModel.Float(_anim, "sideway_speed", 0f);
            }
            if (_form == 5 || _form == 6)
                AnsuzSfx.Step(p, _form);
            AnsuzFormAbilities.Tick(p, _form);
            MagiaHintHud.Set("Ansuz.forma", AnsuzFormRules.Name(_form)
                + " · " + AnsuzFormAbilities.Hint(_form) + " · E: odmień"
                + (AnsuzOutText.LoadOn ? AnsuzOutText.LoadTag(AnsuzFormRules.Name(_form))
                                       : " · " + burden.ToString("0.#") + " Y/s"), 0.3f);
        }


        /// <summary>
        /// Acts only on the player holding the form; sea forms in water return early and leave
        /// movement to the default swimming.
        /// </summary>
        internal static void Motion(Character ch)
        {
            if (!LocalOn || ch != (Character)_player) return;
            if (AnsuzFormRules.Sea(_form) && (ch.IsSwimming() || ch.InLiquid())) return;
            var body = ch.GetComponent<Rigidbody>();
            if (body == (Rigidbody)null) return;
            if (_move == null) _move = AccessTools.FieldRefAccess<Character, Vector3>("m_moveDir");
            // Input direction is flattened and capped at length 1, so diagonal input is not
            // faster.
            var move = _move(ch); move.y = 0f; move = Vector3.ClampMagnitude(move, 1f);
            var v = body.linearVelocity;
            // A pending plain leap launches with 8 upward and 14 along the flat direction and
            // opens a 0.6 s window; an aimed leap uses the precomputed velocity and its flight
            // time.
            if (_leap)
            {
                v.y = _aimedLeap ? _aimedLeapVelocity.y : 8f;
                var impulse = _aimedLeap
                    ? _aimedLeapVelocity
                    : new Vector3(_leapDirection.x * 14f, v.y, _leapDirection.z * 14f);
                ch.ForceJump(impulse, true); _leap = false;
                _leapPosition = ch.transform.position;
                _leapStart = Time.time;
                _leapUntil = Time.time + (_aimedLeap ? _leapDuration : 0.6f);
            }
            // An aimed leap is cut short on landing after 0.08 s while descending, on entering
            // liquid after 0.1 s while descending, when the next step's path is blocked, or on
            // striking: after 0.04 s, actual horizontal speed under 20% of the expected one and
            // per-step movement under 20% of the expected step. With 10 m/s expected and a 0.02 s
            // step, striking needs under 2 m/s and under 0.04 m moved.
            if (_aimedLeap && Time.time < _leapUntil)
            {
                float t = Time.time - _leapStart;
                var expected = _aimedLeapVelocity + Physics.gravity * t;
                bool landed = t > 0.08f && ch.IsOnGround() && expected.y <= 0f;
                var moved = ch.transform.position - _leapPosition; moved.y = 0f;
                var actualHorizontal = v; actualHorizontal.y = 0f;
                var expectedHorizontal = expected; expectedHorizontal.y = 0f;
                bool striking = t > 0.04f && expectedHorizontal.sqrMagnitude > 1f
                    && actualHorizontal.sqrMagnitude < expectedHorizontal.sqrMagnitude * 0.04f
                    && moved.sqrMagnitude < expectedHorizontal.sqrMagnitude
                    * Time.fixedDeltaTime * Time.fixedDeltaTime * 0.04f;
                // Updated every step, so moved measures only the last step's displacement.
                _leapPosition = ch.transform.position;
                bool dipped = t > 0.1f && ch.InLiquid() && expected.y <= 0f;
                if (landed || striking || dipped
                    || AnsuzSeekerPath.Blocked(_player, Vector3.zero, expected * Time.fixedDeltaTime))
                { _aimedLeap = false; _leapUntil = 0f; }
            }
            // Vertical speed follows the ballistic formula rather than the physics result, so the
            // arc reaches the aimed target.
            if (_aimedLeap && Time.time < _leapUntil)
                v.y = _aimedLeapVelocity.y + Physics.gravity.y * (Time.time - _leapStart);
            bool water = ch.InLiquid() || ch.IsSwimming();
            float speed = water ? AnsuzFormRules.WaterSpeed(_form) : AnsuzFormRules.LandSpeed(_form);
            Vector3 flat;
            // During a form 4 leap window the horizontal velocity is held fixed; otherwise it
            // approaches move × speed at 20 per second, e.g. 0.4 per 0.02 s step, taking 20 steps
            // from rest to 8.
            if (_form == 4 && Time.time < _leapUntil)
                flat = _aimedLeap
                    ? new Vector3(_aimedLeapVelocity.x, 0f, _aimedLeapVelocity.z)
                    : _leapDirection * 14f;
            else flat = Vector3.MoveTowards(new Vector3(v.x, 0f, v.z), move * speed, 20f
                * Time.fixedDeltaTime);
            // Szybownictwo: w locie, dopóki Jump trzymane i spadamy — siadamy delikatniej.
            if (_form == 4 && Time.time >= _leapUntil
                && !ch.IsOnGround() && !water && ZInput.GetButton("Jump") && v.y < 0f)
            {
                // The glide sound plays only once, when gliding starts.
                if (!_gliding) { _gliding = true; AnsuzSfx.Play(ch as Player, "szuk.szybowanie"); }
                v.y = AnsuzFormRules.GlideVertical(v.y);
                // While gliding, horizontal speed is steered toward 11 in the input direction.
                flat = Vector3.MoveTowards(flat, move * 11f, 14f * Time.fixedDeltaTime);
            }
            if (_gliding && (ch.IsOnGround() || water || !ZInput.GetButton("Jump")))
                _gliding = false;
            body.linearVelocity = new Vector3(flat.x, v.y, flat.z);
            // Facing only runs for form 4 while a facing direction is pending.
            if (!_facing || _form != 4) return;
            // True once the leap window has passed, despite the name.
            bool leaping = Time.time >= _leapUntil;
            bool landed2 = leaping && (ch.IsOnGround() || water);
            // _landAt marks the first landing since StartFacing zeroed it, so the landing sound
            // plays once per leap.
            if (landed2 && _landAt <= 0f)
            { _landAt = Time.time; AnsuzSfx.Play(ch as Player, "szuk.ladowanie"); }
            if (AnsuzSeekerRules.FaceDone(leaping, landed2,
                landed2 ? Time.time - _landAt : 0f, move.sqrMagnitude))
                _facing = false; else Face(ch, body);
        }
        /// <summary>
        /// Rotates transform and rigidbody together to the yaw FaceYaw returns, and does nothing
        /// when the yaw is unchanged.
        /// </summary>
        static void Face(Character ch, Rigidbody rb)
        {
            float cur = ch.transform.eulerAngles.y;
            float turned = AnsuzSeekerRules.FaceYaw(cur, _faceDir.x, _faceDir.z,
                Time.fixedDeltaTime);
            if (turned == cur) return;
            var rot = Quaternion.Euler(0f, turned, 0f);
            ch.transform.rotation = rot; rb.rotation = rot;
        }
        /// <summary>
        /// Horizontal directions shorter than 0.01 are ignored and leave any earlier facing in
        /// place.
        /// </summary>
        static void StartFacing(Vector3 dir)
        { dir.y = 0f; if (dir.sqrMagnitude < 1e-4f) return; dir.Normalize(); _faceDir = dir; _facing = true; _landAt = 0f; }
        /// <summary>
        /// Validates range and the plain leap conditions, then solves v = delta/T − g·T/2 so the
        /// arc lands on the target after T. For delta (10, 0, 0), T = 1 and g = −9.81 this gives v
        /// = (10, 4.905, 0).
        /// </summary>
        internal static bool RequestLeap(Player p, Vector3 target)
        {
            if (p == (Player)null) return false;
            var delta = target - p.transform.position;
            if (!AnsuzSeekerRules.Target(delta.x, delta.y, delta.z, AnsuzFormsConfig.LeapRange.Value)
                || !RequestLeap(p)) return false;
            _leapDuration = AnsuzSeekerRules.FlightTime(delta.magnitude, delta.y, Physics.gravity.y);
            _aimedLeapVelocity = delta / _leapDuration
                - Physics.gravity * (_leapDuration * 0.5f);
            _aimedLeap = true;
            StartFacing(_aimedLeapVelocity);
            return true;
        }

        /// <summary>
        /// Allowed only for the owner in form 4, while taking input and standing or swimming; a
        /// near-vertical look falls back to the body's forward direction.
        /// </summary>
        internal static bool RequestLeap(Player p)
        {
            if (p == (Player)null || p != _player || _form != 4
                || !MagiaCasterKit.TakesInput(p)
                || (!p.IsOnGround() && !p.IsSwimming())) return false;
            _leapDirection = p.GetLookDir(); _leapDirection.y = 0f;
            if (_leapDirection.sqrMagnitude < 0.01f) _leapDirection = p.transform.forward;
            _leapDirection.Normalize(); _leap = true; _aimedLeap = false;
            StartFacing(_leapDirection);
            AnsuzVisualState.Attack(p, "jump");
            return true;
        }

        internal static void AttackAnimation(string trigger)
        {
            AnsuzFormModel.Trigger(_anim, trigger);
        }

        /// <summary>
        /// "cleanup" also clears any fall protection; other reasons play the shift sound, grant 8 s
        /// of fall protection after form 4, and start a cooldown only if the form lasted over 2 s.
        /// With no player set, only renderers, model and fields are reset.
        /// </summary>
        internal static void End(string reason)
        {
            MagiaEnergy.BurdenRelease(BurdenId);
            AnsuzFormAbilities.Cancel();
            if (reason == "cleanup") { _fallPlayer = null; _noFallUntil = 0f; }
            var p = _player;
            if (p != (Player)null)
            {
                if (_form == 4 && reason != "cleanup")
                { _fallPlayer = p; _noFallUntil = Time.time + 8f; }
                if (reason != "cleanup") AnsuzSfx.Play(p, AnsuzSfx.ShiftKey(_form));
                p.m_swimSpeed = _swimSpeed; p.m_swimDepth = _swimDepth;
                SetForm(p, -1);
                if (reason != "cleanup" && Time.time - _started > 2f)
                    AnsuzCooldown.Start(p, Level);
            }
            foreach (var r in Hidden) if (r != (Renderer)null) r.enabled = true;
            Hidden.Clear();
            if (_model != (GameObject)null) UnityEngine.Object.Destroy(_model);
            _model = null; _anim = null; _player = null; _form = -1;
            _aimedLeap = false; _leap = false; _leapUntil = 0f;
            _leapDirection = Vector3.zero; _facing = false; _landAt = 0f; _gliding = false;
        }
        /// <summary>
        /// The ZDO is written only by the owner of a valid net view.
        /// </summary>
        static void SetForm(Player p, int form)
        {
            var view = p.GetComponent<ZNetView>();
            if (view != (ZNetView)null && view.IsValid() && view.IsOwner())
                view.GetZDO().Set(FormKey, form);
        }
    }

    /// <summary>
    /// Hooks SEMan.ModifyFallDamage so the Ansuz forms can change fall damage.
    /// </summary>
    internal static class AnsuzFallPatch
    {
        /// <summary>
        /// The patch is applied only if the method is found; the result is logged once and any
        /// exception is logged as a warning instead of being thrown.
        /// </summary>
        public static void TryApply(Harmony harmony)
        {
            try
            {
                var m = AccessTools.Method(typeof(SEMan), "ModifyFallDamage");
                if (m != null) harmony.Patch(m,
                    postfix: new HarmonyMethod(typeof(AnsuzFallPatch), "ModifyFallPost"));
                MagiaLog.Once(RuneOfAnsuzPlugin.Log, "ansuz.fall.patch",
                    "Ansuz FallPatch: ModifyFallDamage=" + (m != null), LogLevel.Info);
            }
            catch (Exception e) { RuneOfAnsuzPlugin.Log.LogWarning("Ansuz FallPatch: " + e.Message); }
        }
        /// <summary>
        /// Acts only on the local player's SEMan. This form's protection comes first; then the
        /// drake, the wolf or serpent, and flight are tried in that order, and only the wolf case
        /// scales damage rather than zeroing it.
        /// </summary>
        static void ModifyFallPost(SEMan __instance, float baseDamage, ref float damage)
        {
            try
            {
                Player p = Player.m_localPlayer;
                if (p == (Player)null || (object)__instance != (object)p.GetSEMan()) return;
                if (AnsuzExtraForm.ProtectsFall(p)) { damage = 0f; return; }
                if (AnsuzDrake.LocalOn || Time.time < AnsuzDrake.NoFallUntil) damage = 0f;
                else if (AnsuzWolf.LocalOn || AnsuzSerpent.LocalOn
                    || Time.time < AnsuzWolf.NoFallUntil)
                    damage *= AnsuzWolf.FallKeep();
                else if (AnsuzFlight.LocalFlying || Time.time < AnsuzFlight.LocalNoFallUntil) damage = 0f;
            }
            catch (Exception e) { MagiaLog.Site("AnsuzFallPatch.ModifyFallPost#1", e); }
        }
    }
}
