/*
 * Lets the local player fly on a cloud by handing character motion to a per-player
 * RaidhoCloudFlight component while it is busy. Harmony patches on Character, Player and
 * ZSyncAnimation route UpdateMotion into Advance and block native rotation, ground tilt, jump and
 * crouch logic for that player. TryBegin saves the rigidbody and visual settings, sets the static
 * Local and enters the flying phase. Update reads input and the energy budget, and Advance steps
 * one of three phases: flying, falling or settling. Release and BeginDescent switch to falling,
 * StartSettle eases yaw and height back to the ground, and EndAll restores the saved state and
 * destroys the component. Idle animator flags are forced every frame, yaw is published through the
 * ZDO for remote clients, and a failsafe repairs a tilted or unfrozen body after spawn or desync.
 */
using System;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using MagiaRuniczna;
using UnityEngine;

namespace RuneOfRaidho
{
    /// <summary>
    /// Execution order 32000 makes Unity run this component's Update and LateUpdate after scripts
    /// at the default order, so the idle animator values written in LateUpdate are the last ones
    /// set for the frame.
    /// </summary>
    [DefaultExecutionOrder(32000)]
    internal sealed class RaidhoCloudFlight : MonoBehaviour
    {
        /// <summary>
        /// The single active flight for the local player, or null when there is none. TryBegin sets
        /// it, and Restore clears it only while it still points at the instance being restored.
        /// Every static patch reads it to decide whether to intervene.
        /// </summary>
        internal static RaidhoCloudFlight Local;
        /// <summary>
        /// Set only after Apply has patched the required UpdateMotion hook. CanStart refuses to
        /// begin without it, and FixedUpdate steps the flight itself only when it is false.
        /// </summary>
        internal static bool MotionHooked;

        private Player _player;
        private Rigidbody _body;
        /// <summary>
        /// _started covers the span from TryBegin until Restore runs. The three phase flags are
        /// switched together in TryBegin, BeginDescent and StartSettle. _seAdded records that this
        /// component added SlowFall, so that Restore removes only that effect.
        /// </summary>
        private bool _started, _flying, _falling, _settling, _seAdded, _gravity;
        /// <summary>
        /// Records whether the visual's local pose and the animator's root-motion flag were
        /// captured, so restore writes back only values that actually exist. _settleY marks that
        /// settling must also correct height.
        /// </summary>
        private bool _visSaved, _rootMotion, _rootMotionSaved, _settleY;
        /// <summary>
        /// Elapsed time and length of the settle blend. StartSettle fixes the length at 0.25 s.
        /// </summary>
        private float _settleT, _settleDur;
        /// <summary>
        /// Horizontal body yaw in degrees at the start and end of the settle blend.
        /// </summary>
        private float _settleBodyYawFrom, _settleBodyYawTo;
        /// <summary>
        /// Body height at the start and end of the optional settle height correction.
        /// </summary>
        private float _settleYFrom, _settleYTo;
        /// <summary>
        /// Time accumulated for the 0.25 s blend of the visual from its saved local rotation into
        /// flight yaw.
        /// </summary>
        private float _takeoffT;
        /// <summary>
        /// Time accumulated for the takeoff lift, which AdvanceFly applies only during the first
        /// 0.7 s.
        /// </summary>
        private float _liftT;
        private Quaternion _settleVisFrom;
        private RigidbodyInterpolation _interpolation;
        private CollisionDetectionMode _collisionMode;
        /// <summary>
        /// Flight velocity kept between steps and eased toward the target with Approach. It starts
        /// from the body's velocity at takeoff, so motion blends instead of jumping to zero.
        /// </summary>
        private Vector3 _vel, _prevVel;
        private Vector3 _visLocalPos;
        private Quaternion _visLocalRot;
        /// <summary>
        /// Steering axes from ReadSteer, each clamped to -1..1, and _yaw, the smoothed heading in
        /// degrees. _stepped tells FixedUpdate that the UpdateMotion prefix already advanced this
        /// physics step. _yawInit is set once ApplyMoveYaw has seeded _yaw.
        /// </summary>
        private float _fwd, _strafe, _rise, _yaw; private bool _moving, _stepped, _yawInit;
        /// <summary>
        /// Accumulator fed back into FloorHoldNext every fly step. It is reset when descent begins
        /// or when it triggers a landing.
        /// </summary>
        private float _floorHoldT;
        /// <summary>
        /// Seconds spent in the falling phase. It is passed to FallGrounded so a landing can be
        /// accepted even without a ground contact.
        /// </summary>
        private float _fallT;

        /// <summary>
        /// Accessor for Character.m_maxAirAltitude, created lazily in Advance or ApplyRestore. The
        /// flight writes the current body height into it while airborne and again on restore.
        /// </summary>
        private static AccessTools.FieldRef<Character, float> s_airAlt;

        /// <summary>
        /// Cached field accessors, shared by all instances and resolved on first use. A null
        /// accessor leads to the fallback lookups in VisualOf and AnimatorOf.
        /// </summary>
        private static AccessTools.FieldRef<Character, GameObject> s_visual;
        /// <summary>
        /// Stable hash of "SlowFall", computed on the first descent and reused for adding and
        /// removing the effect.
        /// </summary>
        private static int s_slowFall;
        /// <summary>
        /// False until the first heal check has run, so FailsafeTick labels its first heal "start"
        /// and later ones "desync".
        /// </summary>
        private static bool s_startHealDone;
        /// <summary>
        /// Unscaled time before which heal log lines are suppressed, giving at most one every 2
        /// seconds.
        /// </summary>
        private static float s_healLogAt;
        private static AccessTools.FieldRef<Character, Animator> s_anim;
        private static AccessTools.FieldRef<Character, bool> s_onGround;
        private static AccessTools.FieldRef<Player, bool> s_crouchToggled;
        private static AccessTools.FieldRef<Character, ZSyncAnimation> s_zanim;
        /// <summary>
        /// Added to the crouching hash to form the ZDO int key that CloudCrouchOf reads for other
        /// players.
        /// </summary>
        private const int ZSyncBoolBase = 438569;
        /// <summary>
        /// Number of cloud crouch on/off changes, included in the rate-limited log.
        /// </summary>
        internal static int CrouchFlips;
        /// <summary>
        /// _crouchWant is this frame's wanted crouch. _crouchShown is the last reported state, so
        /// changes are counted and logged only on a flip.
        /// </summary>
        private bool _crouchWant, _crouchShown;
        /// <summary>
        /// Earliest time of the next crouch log, kept 5 s apart.
        /// </summary>
        private float _crouchLogAt;
        /// <summary>
        /// Makes the Shift diagnostics log only once, on the first Shift press while flying.
        /// </summary>
        private static bool s_shiftLogged;

        /// <summary>
        /// True in any of the three phases, which is also when the motion, tilt and rotation
        /// patches take over.
        /// </summary>
        internal static bool Busy => Local != null && (Local._flying || Local._falling || Local._settling);
        internal static bool Flying => Local != null && Local._flying;
        /// <summary>
        /// Exceptions from the energy hint are logged and turn into an empty string.
        /// </summary>
        internal static string LoadHint
        {
            get { try { return MagiaEnergyRaidhoCloud.LoadHint(); } catch (Exception e) { MagiaLog.Site("RaidhoCloudFlight.LoadHint", e); return ""; } }
        }

        /// <summary>
        /// ZDO float key carrying the rider's smoothed flight yaw to other clients.
        /// </summary>
        internal const string KYaw = "mr_chmura_yaw";
        /// <summary>
        /// ZSyncAnimation id for "crouching", used both to set the synced bool and to build the ZDO
        /// key read for other players.
        /// </summary>
        private static readonly int s_crouchingHash = ZSyncAnimation.GetHash("crouching");
        /// <summary>
        /// Last yaw written to the ZDO. It starts as NaN, meaning nothing has been sent yet.
        /// </summary>
        private static float s_sentYaw = float.NaN;
        /// <summary>
        /// Time of the last yaw write. Together with s_sentYaw it lets ShouldSendYaw throttle
        /// network writes.
        /// </summary>
        private static float s_sentAt = -10f;

        /// <summary>
        /// Installs every hook. Only UpdateMotion is required; every other target is patched if
        /// found and skipped silently otherwise, except UpdateCrouch, which logs a warning.
        /// </summary>
        internal static void Apply(Harmony harmony)
        {
            // Without the UpdateMotion prefix the flight cannot replace native movement, so Apply
            // throws and MotionHooked stays false, which keeps CanStart returning false.
            var umMethod = AccessTools.Method(typeof(Character), "UpdateMotion");
            if (umMethod == null) throw new InvalidOperationException("Raidho: brak sterowania ruchem postaci (chmura).");
            harmony.Patch(umMethod, prefix: new HarmonyMethod(typeof(RaidhoCloudFlight), nameof(MotionPrefix)));
            // Blocking ground tilt stops the native code from leaning the body to the slope under
            // the flying player.
            var tiltMethod = AccessTools.Method(typeof(Character), "UpdateGroundTilt", new Type[] { typeof(float) });
            if (tiltMethod != null)
                harmony.Patch(tiltMethod, prefix: new HarmonyMethod(typeof(RaidhoCloudFlight), nameof(GroundTiltPrefix)));
            // Prefers the three-argument overload and falls back to any method named
            // UpdateRotation.
            var rotMethod = AccessTools.Method(typeof(Character), "UpdateRotation", new Type[] { typeof(float), typeof(float), typeof(bool) })
                         ?? AccessTools.Method(typeof(Character), "UpdateRotation");
            if (rotMethod != null)
                harmony.Patch(rotMethod, prefix: new HarmonyMethod(typeof(RaidhoCloudFlight), nameof(RotationPrefix)));
            // The postfix runs the failsafe each frame and reapplies the standing pose after the
            // game's own player update.
            var playerUpdate = AccessTools.Method(typeof(Player), "Update");
            if (playerUpdate != null)
                harmony.Patch(playerUpdate, postfix: new HarmonyMethod(typeof(RaidhoCloudFlight), nameof(PlayerUpdatePostfix)));
            // Tries the bool overload first and then the parameterless one; the break patches only
            // the first match, so the heal on spawn runs once per spawn.
            foreach (var spawned in new[] {
                        AccessTools.Method(typeof(Player), "OnSpawned", new Type[] { typeof(bool) }),
                        AccessTools.Method(typeof(Player), "OnSpawned") })
                if (spawned != null) { harmony.Patch(spawned, postfix: new HarmonyMethod(typeof(RaidhoCloudFlight), nameof(OnSpawnedPostfix))); break; }
            // Looks on Player first and then on Character. The prefix ends the flight before death
            // handling.
            var onDeath = AccessTools.Method(typeof(Player), "OnDeath")
                       ?? AccessTools.Method(typeof(Character), "OnDeath");
            if (onDeath != null) harmony.Patch(onDeath, prefix: new HarmonyMethod(typeof(RaidhoCloudFlight), nameof(OnDeathPrefix)));
            // Skok (Player.Jump) wyrywa postac z powietrza - podczas lotu i settle odrzuca
            // (chmura 926)
            var jump = AccessTools.Method(typeof(Character), "Jump") ?? AccessTools.Method(typeof(Player), "Jump");
            // Patched on Character when present, otherwise on Player.
            if (jump != null) harmony.Patch(jump, prefix: new HarmonyMethod(typeof(RaidhoCloudFlight), nameof(JumpPrefix)));
            // Idle NA KONIEC UPDATE ZSyncAnimation (chmura 931): postfix na metodach ZSyncAnimation
            // wykonuje sie po jej wlasnym ustawianiu parametrow animatora, wiec onGround/inWater/run/walk
            // nie cofaja postaci do biegu.
            foreach (var zm in new[] { "LateUpdate", "Update", "CustomFixedUpdate" })
            {
                // Each of the three names that exists gets the same postfix, so the idle override
                // can run more than once per frame. That is harmless because it only writes fixed
                // values.
                var mi = typeof(ZSyncAnimation).GetMethod(zm, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (mi != null) harmony.Patch(mi, postfix: new HarmonyMethod(typeof(RaidhoCloudFlight), nameof(ZSyncIdlePostfix)));
            }

            // Shift na chmurze = przyspieszenie (native UpdateCrouch by bral Shift za kucanie i
            // przy ruchu je zdejmowal - chmura 935): wlasne kucanie z odczytem ZInput.
            var uc = AccessTools.Method(typeof(Player), "UpdateCrouch");
            // Postfix, so it runs after native UpdateCrouch and overwrites its result while on the
            // cloud.
            if (uc != null) harmony.Patch(uc, postfix: new HarmonyMethod(typeof(RaidhoCloudFlight), nameof(UpdateCrouchPostfix)));
            else MagiaRunicznaPlugin.Log?.LogWarning("RaidhoCloud 935: brak Player.UpdateCrouch – kucanie przy Shift wyłączone");
            var ic = AccessTools.Method(typeof(Player), "IsCrouching");
            // The prefix makes IsCrouching report false on the cloud, so game logic treats the
            // rider as standing while the synced animation may crouch.
            if (ic != null) harmony.Patch(ic, prefix: new HarmonyMethod(typeof(RaidhoCloudFlight), nameof(IsCrouchingPrefix)));
            // Set last, so a throw from the required patch leaves it false.
            MotionHooked = true;
        }

        /// <summary>
        /// Unlike IsOurBusy, this does not also check Player.m_localPlayer. It is enough that the
        /// character is the flight's own player during any phase.
        /// </summary>
        private static bool LocalCloud(Character ch)
            => Local != null && ch != null && ReferenceEquals(ch, Local._player) && (Local._flying || Local._falling || Local._settling);

        /// <summary>
        /// Clears m_crouchToggled on every call and then writes the crouching bool through
        /// ZSyncAnimation, which is how the state reaches other clients. A null player does
        /// nothing, and any failure is logged and swallowed.
        /// </summary>
        private static void SetZCrouch(Player p, bool on)
        {
            if (p == null) return;
            try
            {
                // Poza chmura kucanie MA byc dokladnie jak poza chmura: Toggle gry nie wlaczy
                // kucniecia dopoki m_crouchToggled ma echo z lotu (chmura 936)
                if (s_crouchToggled == null) s_crouchToggled = AccessTools.FieldRefAccess<Player, bool>("m_crouchToggled");
                if (s_crouchToggled != null) s_crouchToggled(p) = false;

                if (s_zanim == null) s_zanim = AccessTools.FieldRefAccess<Character, ZSyncAnimation>("m_zanim");
                ZSyncAnimation zp = s_zanim != null ? s_zanim(p) : null;
                if (zp != null) zp.SetBool(s_crouchingHash, on);
            }
            catch (Exception e) { MagiaLog.Site("RaidhoCloud.Crouch", e); }
        }

        /// <summary>
        /// Crouch is shown only while flying with Shift wanted. During falling and settling this
        /// writes false, so the rider stands up for the landing.
        /// </summary>
        private static void UpdateCrouchPostfix(Player __instance)
        {
            try
            {
                if (!RuneOfRaidhoPlugin.CloudShiftCrouch || !LocalCloud(__instance)) return;
                SetZCrouch(__instance, Local._flying && Local._crouchWant);
            }
            catch (Exception e) { MagiaLog.Site("RaidhoCloud.CrouchPost", e); }
        }

        /// <summary>
        /// Returning false skips the original; outside the cloud, or with the option off, the
        /// native method runs unchanged.
        /// </summary>
        private static bool IsCrouchingPrefix(Player __instance, ref bool __result)
        {
            if (!RuneOfRaidhoPlugin.CloudShiftCrouch || !LocalCloud(__instance)) return true;
            __result = false;
            return false;
        }

        // Czy postac gra kucanie na chmurze (swoja - prosto z Inputa; obca - z ZDO)
        private static bool CloudCrouchOf(Character ch)
        {
            // The local rider is answered from live input state. Other players are answered from
            // the ZDO, where crouch counts only when the int at ZSyncBoolBase plus the crouching
            // hash equals 1.
            if (!RuneOfRaidhoPlugin.CloudShiftCrouch || ch == null) return false;
            try
            {
                if (Local != null && ReferenceEquals(ch, Local._player)) return Local._flying && Local._crouchWant;
                var nv = ch.GetComponent<ZNetView>();
                ZDO z = nv != null && nv.IsValid() ? nv.GetZDO() : null;
                return z != null && z.GetInt(ZSyncBoolBase + s_crouchingHash, 0) == 1;
            }
            catch (Exception e) { MagiaLog.Site("RaidhoCloud.CrouchOf", e); return false; }
        }

        // Shift z przodu lotu przyspiesza (efektowo: postac kuca); puszczony/bieg wstaje.
        private void DriveCrouch(bool shift)
        {
            // Update passes Shift only while moving, so Shift at rest does not crouch. Logging and
            // the flip counter react only to changes, and logs are at least 5 s apart.
            bool want = RuneOfRaidhoPlugin.CloudShiftCrouch && _flying && shift;
            _crouchWant = want;
            if (want == _crouchShown) return;
            _crouchShown = want;
            CrouchFlips++;
            float now = Time.time;
            if (now >= _crouchLogAt)
            {
                _crouchLogAt = now + 5f;
                MagiaRunicznaPlugin.Log?.LogInfo("RaidhoCloud 935: kucanie na chmurze " + (want ? "– Shift (przyspieszenie)" : "– koniec, postawa stojąca") + " (zmian " + CrouchFlips + ", klucz RaidhoChmuraShiftKucanieV1)");
            }
        }

        /// <summary>
        /// Applies to any player, local or remote, that looks like a cloud rider. Running after
        /// ZSyncAnimation's own parameter writes keeps run, walk and onGround from reverting to a
        /// running pose.
        /// </summary>
        private static void ZSyncIdlePostfix(ZSyncAnimation __instance)
        {
            try
            {
                if (__instance == null) return;
                // Searches upward, so the player is found whether the ZSyncAnimation sits on the
                // player object or on a child.
                Player p = __instance.GetComponentInParent<Player>();
                if (p == null) return;
                // Idle na koniec ZSyncAnimation u postaci na chmurze (swojej czy obcej z ZDO)
                if (IsCloudPose(p)) ForceIdle(p);
            }
            catch (Exception e) { MagiaLog.Site("RaidhoCloud.ZSyncIdle", e); }
        }

        /// <summary>
        /// Returning false cancels the jump while the local cloud is in any phase, so a jump cannot
        /// pull the player out of the controlled motion.
        /// </summary>
        private static bool JumpPrefix(Character __instance)
            => !IsOurBusy(__instance);

        /// <summary>
        /// Requires the flight's player to also be the current local player, so a component left on
        /// a different player object does not take over motion.
        /// </summary>
        private static bool IsOurBusy(Character ch)
            => Local != null && ch != null && (Local._flying || Local._falling || Local._settling) && ReferenceEquals(ch, Local._player)
               && ReferenceEquals(ch, Player.m_localPlayer);

        /// <summary>
        /// Replaces native UpdateMotion for the local rider: Advance runs, _stepped is marked, and
        /// false skips the original. Any exception returns true, so the native motion takes over
        /// again.
        /// </summary>
        private static bool MotionPrefix(Character __instance, float dt)
        {
            try
            {
                if (!IsOurBusy(__instance)) return true;
                // Advance can end the flight, and Restore then sets Local to null, so it is
                // checked before the call and again after it.
                if (Local == null) return true;
                Local.Advance(dt);
                if (Local != null) Local._stepped = true;
                return false;
            }
            catch (Exception e) { MagiaLog.Site("RaidhoCloud.MotionPrefix", e); return true; }
        }

        /// <summary>
        /// Skips native ground tilt for the local rider, so the body is not leaned while airborne.
        /// </summary>
        private static bool GroundTiltPrefix(Character __instance)
            => !IsOurBusy(__instance);

        /// <summary>
        /// Skips native rotation for the local rider; the flight drives the heading through the
        /// visual's local rotation instead.
        /// </summary>
        private static bool RotationPrefix(Character __instance)
            => !IsOurBusy(__instance);

        /// <summary>
        /// The failsafe and the idle reapply sit in separate try blocks, so a failure in one does
        /// not skip the other.
        /// </summary>
        private static void PlayerUpdatePostfix(Player __instance)
        {
            try { FailsafeTick(__instance); } catch (Exception e) { MagiaLog.Site("RaidhoCloud.Failsafe", e); }
            try
            {
                if (Local != null && Local._flying && __instance != null && ReferenceEquals(__instance, Local._player))
                    Local.StandAnim();
            }
            catch (Exception e) { MagiaLog.Site("RaidhoCloud.IdlePost", e); }
        }

        // Po spawnie (wejście w strefę / logowanie po wylogowaniu w locie) od razu naprawić
        // postać, NIE czekając na zwykły failsafe.
        private static void OnSpawnedPostfix(Player __instance)
        {
            // Heals right after a local spawn, including a login after logging out mid-flight,
            // instead of waiting for the regular failsafe.
            try { if (__instance != null && ReferenceEquals(__instance, Player.m_localPlayer)) HealIfBroken(__instance, "start"); }
            catch (Exception e) { MagiaLog.Site("RaidhoCloud.SpawnHeal", e); }
        }

        /// <summary>
        /// Ends and restores the flight before death handling. Returning true lets the original
        /// OnDeath run.
        /// </summary>
        private static bool OnDeathPrefix(Character __instance)
        {
            try { if (Local != null && __instance != null && ReferenceEquals(__instance, Local._player)) Local.EndAll(); } catch (Exception e) { MagiaLog.Site("RaidhoCloud.Death", e); }
            return true;
        }

        /// <summary>
        /// Requires the hooks, the local player, no flight already active, a living player that is
        /// not teleporting or attached, no other Raidho flight or Ansuz form, and a non-kinematic
        /// rigidbody. Any exception counts as not allowed.
        /// </summary>
        internal static bool CanStart(Player p)
        {
            if (!MotionHooked || p == null || !ReferenceEquals(p, Player.m_localPlayer) || Local != null) return false;
            try
            {
                if (p.IsDead() || p.IsTeleporting() || p.IsAttached()) return false;
                if (RaidhoFlight.Local != null) return false;
                if (RuneOfAnsuz.AnsuzFlight.LocalFlying || RuneOfAnsuz.AnsuzDrake.LocalOn || RuneOfAnsuz.AnsuzWolf.LocalOn
                    || RuneOfAnsuz.AnsuzSerpent.LocalOn || RuneOfAnsuz.AnsuzExtraForm.LocalOn)
                    return false;
                var rb = p.GetComponent<Rigidbody>();
                return rb != null && !rb.isKinematic;
            }
            catch (Exception e) { MagiaLog.Site("RaidhoCloud.CanStart", e); return false; }
        }

        /// <summary>
        /// The energy budget is started before the component exists, so a refused start leaves
        /// nothing to clean up. The body's original gravity, interpolation, collision mode and
        /// velocity are captured before they are overridden, and Restore and OnDestroy put back
        /// interpolation and collision mode.
        /// </summary>
        internal static bool TryBegin(Player p)
        {
            if (!CanStart(p)) return false;
            if (!MagiaEnergyRaidhoCloud.Start(RuneOfRaidhoPlugin.CloudHoverYps)) return false;
            var f = p.gameObject.AddComponent<RaidhoCloudFlight>();
            f._player = p;
            f._body = p.GetComponent<Rigidbody>();
            f._gravity = f._body.useGravity;
            f._interpolation = f._body.interpolation;
            f._collisionMode = f._body.collisionDetectionMode;
            // Starting from the current velocity lets Approach ease out of a run instead of
            // stopping dead.
            f._vel = f._body.linearVelocity;
            f._prevVel = f._vel;
            f.CaptureVisual(p);
            f._takeoffT = 0f;
            f._liftT = 0f;
            f._started = true;
            f._flying = true;
            // Set before the body changes below, so the static patches already see an active
            // flight on the next physics step.
            Local = f;
            if (RuneOfRaidhoPlugin.CloudShiftCrouch) SetZCrouch(p, false);
            f.StandAnim();
            // Gravity off and rotation frozen put vertical motion and heading under the flight's
            // control. Continuous dynamic collision reduces tunnelling at cloud speeds.
            f._body.useGravity = false;
            f._body.isKinematic = false;
            f._body.interpolation = RigidbodyInterpolation.Interpolate;
            f._body.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
            f._body.angularVelocity = Vector3.zero;
            f._body.constraints = RigidbodyConstraints.FreezeRotation;
            // Sound and statistics failures are logged and do not abort the start.
            try { RuneSounds.PlayAt(RuneSounds.Kind.Cast, f._body.position, 0.4f, 18f, 0.85f); } catch (Exception e) { MagiaLog.Site("RaidhoCloud.Sound", e); }
            try { MagiaRuneStats.AddCast(MagiaRuneId.Raidho); } catch (Exception e) { MagiaLog.Site("RaidhoCloud.Stats", e); }
            RaidhoCloudFx.Notify(p, true, 0f, 0f);
            return true;
    }

        /// <summary>
        /// Each part has its own try, so a failed visual capture still lets root motion be
        /// disabled. Disabling it stops animation from moving the body during flight; the old value
        /// is kept for restore.
        /// </summary>
        private void CaptureVisual(Player p)
        {
            _visSaved = false;
            _rootMotionSaved = false;
            try
            {
                GameObject vis = VisualOf(p);
                if (vis != null)
                {
                    _visLocalPos = vis.transform.localPosition;
                    _visLocalRot = vis.transform.localRotation;
                    _visSaved = true;
                }
            }
            catch (Exception e) { MagiaLog.Site("RaidhoCloud.CaptureVis", e); }
            try
            {
                Animator anim = AnimatorOf(p);
                if (anim != null)
                {
                    _rootMotion = anim.applyRootMotion;
                    _rootMotionSaved = true;
                    anim.applyRootMotion = false;
                }
            }
            catch (Exception e) { MagiaLog.Site("RaidhoCloud.RootMotion", e); }
        }

        /// <summary>
        /// Tries the m_visual field first and then a child named "Visual". Null means neither was
        /// found.
        /// </summary>
        private static GameObject VisualOf(Character ch)
        {
            if (ch == null) return null;
            try
            {
                if (s_visual == null) s_visual = AccessTools.FieldRefAccess<Character, GameObject>("m_visual");
                if (s_visual != null)
                {
                    GameObject v = s_visual(ch);
                    if (v != null) return v;
                }
            }
            catch (Exception e) { MagiaLog.Site("RaidhoCloud.VisualField", e); }
            try
            {
                Transform t = ch.transform.Find("Visual");
                if (t != null) return t.gameObject;
            }
            catch (Exception e) { MagiaLog.Site("RaidhoCloud.VisualFind", e); }
            return null;
        }

        /// <summary>
        /// Tries the m_animator field first and then the first Animator found in the children.
        /// </summary>
        private static Animator AnimatorOf(Character ch)
        {
            if (ch == null) return null;
            try
            {
                if (s_anim == null) s_anim = AccessTools.FieldRefAccess<Character, Animator>("m_animator");
                if (s_anim != null)
                {
                    Animator a = s_anim(ch);
                    if (a != null) return a;
                }
            }
            catch (Exception e) { MagiaLog.Site("RaidhoCloud.AnimField", e); }
            try { return ch.GetComponentInChildren<Animator>(); }
            catch (Exception e) { MagiaLog.Site("RaidhoCloud.AnimFind", e); return null; }
        }

        /// <summary>
        /// Shift counts if any of the Run button, the JoyRun button or either raw Shift key reports
        /// held. Each input group has its own try, so one failing source leaves the others. The
        /// first press is logged once with the base speed and the Shift multiplier.
        /// </summary>
        private static bool ShiftHeld()
        {
            bool run = false, joy = false, left = false, right = false;
            try { run = ZInput.GetButton("Run"); joy = ZInput.GetButton("JoyRun"); }
            catch (Exception e) { MagiaLog.Site("RaidhoCloud.Shift", e); }
            try { left = Input.GetKey(KeyCode.LeftShift); right = Input.GetKey(KeyCode.RightShift); }
            catch (Exception e) { MagiaLog.Site("RaidhoCloud.ShiftRaw", e); }
            var held = RaidhoCloudRules.ShiftAny(run, joy, left, right);
            if (held && !s_shiftLogged)
            {
                s_shiftLogged = true;
                MagiaRunicznaPlugin.Log?.LogInfo("RaidhoCloud 933: Shift w locie – ZInput Run=" + run + ", Joy=" + joy + ", klawisz L/R=" + left + "/" + right + "; baza " + RuneOfRaidhoPlugin.CloudSpeed.ToString("0.#") + " m/s × " + RuneOfRaidhoPlugin.CloudShiftMul.ToString("0.##"));
            }
            return held;
        }

        /// <summary>
        /// Falls back to weight 0 and limit 300 when the lookup throws. If the inventory call
        /// throws first, the limit stays at 300.
        /// </summary>
        private static void Carry(Player p, out float weight, out float limit)
        {
            weight = 0f;
            limit = 300f;
            try
            {
                Inventory inv = p.GetInventory();
                if (inv != null) weight = inv.GetTotalWeight();
                limit = p.GetMaxCarryWeight();
            }
            catch (Exception e) { MagiaLog.Site("RaidhoCloud.Carry", e); }
        }

        /// <summary>
        /// Fills _fwd, _strafe, _moving and _rise from stick, bound buttons and raw keys. Sums are
        /// clamped to -1..1, so the stick and a key together cannot exceed full speed.
        /// </summary>
        private void ReadSteer()
        {
            // (chmura 931): gdy gra nie przyjmuje wejscia (np. otwarty panel), sterowanie
            // jest zerowe ZAMIAST konczenia lotu.
            bool takes = true;
            // If the input check itself throws, takes stays true and steering is read as usual.
            try { takes = RaidhoUiFlightRules.CloudReadsKeys(MagiaCasterKit.TakesInput(_player)); } catch (Exception e) { MagiaLog.Site("RaidhoCloud.UiHover", e); }
            if (!takes)
            {
                _fwd = 0f; _strafe = 0f; _moving = false; _rise = 0f;
                return;
            }
            // Stick axes under 0.2 are treated as zero: 0.15 becomes 0, while 0.25 stays 0.25.
            float f = 0f;
            float s = 0f;
            try
            {
                f = ZInput.GetJoyLeftStickY();
                s = ZInput.GetJoyLeftStickX();
                if (System.Math.Abs(f) < 0.2f) f = 0f;
                if (System.Math.Abs(s) < 0.2f) s = 0f;
            }
            catch (Exception e) { MagiaLog.Site("RaidhoCloud.Stick", e); }
            try
            {
                // Keys add to the stick value: a stick at 0.6 plus W gives 1.6, which the clamp
                // reduces to 1. Opposite keys cancel out.
                if (ZInput.GetButton("Forward") || Input.GetKey(KeyCode.W)) f += 1f;
                if (ZInput.GetButton("Backward") || Input.GetKey(KeyCode.S)) f -= 1f;
                if (ZInput.GetButton("Left") || Input.GetKey(KeyCode.A)) s -= 1f;
                if (ZInput.GetButton("Right") || Input.GetKey(KeyCode.D)) s += 1f;
            }
            catch (Exception e)
            {
                // If ZInput throws, only raw WASD is read as a fallback.
                MagiaLog.Site("RaidhoCloud.Keys", e);
                try
                {
                    if (Input.GetKey(KeyCode.W)) f += 1f;
                    if (Input.GetKey(KeyCode.S)) f -= 1f;
                    if (Input.GetKey(KeyCode.A)) s -= 1f;
                    if (Input.GetKey(KeyCode.D)) s += 1f;
                }
                catch (Exception e2) { MagiaLog.Site("RaidhoCloud.KeysFallback", e2); }
            }
            _fwd = Mathf.Clamp(f, -1f, 1f);
            _strafe = Mathf.Clamp(s, -1f, 1f);
            // The helper decides from the clamped axes whether the rider counts as steering, which
            // in turn gates speed and Shift.
            _moving = RaidhoCloudRules.IsSteering(_fwd, _strafe);
            float r = 0f;
            try
            {
                // Jump or Space rises and Crouch, Left Control or C sinks; holding both gives 0.
                if (ZInput.GetButton("Jump") || Input.GetKey(KeyCode.Space)) r += 1f;
                if (ZInput.GetButton("Crouch") || Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.C)) r -= 1f;
            }
            catch (Exception e)
            {
                MagiaLog.Site("RaidhoCloud.Rise", e);
                try
                {
                    if (Input.GetKey(KeyCode.Space)) r += 1f;
                    if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.C)) r -= 1f;
                }
                catch (Exception e2) { MagiaLog.Site("RaidhoCloud.RiseFallback", e2); }
            }
            _rise = Mathf.Clamp(r, -1f, 1f);
        }

        /// <summary>
        /// Hard breakers (death, teleport, attachment, another motion) end at once. Any other loss
        /// of a valid pilot turns flying into a descent and ends falling. Inside flight, Update
        /// only handles input, crouch and energy; movement runs in Advance.
        /// </summary>
        private void Update()
        {
            try
            {
                if (!ValidPilot())
                {
                    if (_player != null && (_player.IsDead() || _player.IsTeleporting() || _player.IsAttached()
                        || OtherMotionHasControl(_player)))
                    {
                        EndAll();
                        return;
                    }
                    if (_flying) Release("pilot"); else if (_falling) EndAll();
                    return;
                }
                // Travel on the bridge ends the flight immediately, without a descent.
                if (_flying && MagiaBifrostPiece.LocalPlayerInTravel()) { EndAll(); return; }
                if (_flying)
                {
                    ReadSteer();
                    // A long frame counts as at most 0.1 s toward energy use.
                    float dt = Mathf.Clamp(Time.deltaTime, 0f, 0.1f);
                    bool shift = _moving && ShiftHeld();
                    DriveCrouch(shift);
                    // When Hold reports false the energy is exhausted and the cloud begins its
                    // descent.
                    if (!MagiaEnergyRaidhoCloud.Hold(_moving, shift, dt, RuneOfRaidhoPlugin.CloudHoverYps,
                            RuneOfRaidhoPlugin.CloudLoadPerMin, RuneOfRaidhoPlugin.CloudShiftLoadPerMin,
                            RuneOfRaidhoPlugin.CloudTimeStepSec, RuneOfRaidhoPlugin.CloudTimeStepYps,
                            RuneOfRaidhoPlugin.CloudTimeLifeSec))
                        Release("energy");
                }
            }
            catch (Exception e) { MagiaLog.Site("RaidhoCloud.Update", e); BeginDescent(); }
        }

        /// <summary>
        /// Idle is reapplied in every phase, including falling and settling, after other scripts
        /// have run their Update.
        /// </summary>
        private void LateUpdate()
        {
            try
            {
                // Not started, or started without a player, means nothing to pose.
                if (!_started || _player == null) return;
                if (_flying || _falling || _settling)
                    ForceIdle(_player);
            }
            catch (Exception e) { MagiaLog.Site("RaidhoCloud.LateUpdate", e); }
        }

        /// <summary>
        /// Steps the flight itself only when the UpdateMotion hook is missing. _stepped is cleared
        /// every physics step, so the marker from the prefix lasts for one step only.
        /// </summary>
        private void FixedUpdate()
        {
            try { if (Busy && !_stepped && !MotionHooked) Advance(Time.fixedDeltaTime); _stepped = false; }
            catch (Exception e) { MagiaLog.Site("RaidhoCloud.Fixed", e); }
        }

        /// <summary>
        /// Parameterless release, logged with the reason "lmb".
        /// </summary>
        internal void Release() { Release("lmb"); }

        /// <summary>
        /// Does nothing unless flying. It logs the reason and height and then starts the descent.
        /// </summary>
        internal void Release(string why)
        {
            if (!_flying) return;
            // Dlaczego chmura zeszla: puszczenie LPM / koniec czasu (energia) / utrata postaci (zgon itd.)
            try { MagiaRunicznaPlugin.Log?.LogInfo("RaidhoCloud.Land why=" + why + " y=" + (_body != null ? _body.position.y.ToString("0.00") : "?")); } catch (Exception e) { MagiaLog.Site("RaidhoCloud.LandLog", e); }
            BeginDescent();
        }

        // Inny ruch podczas chmury: lot Raidho albo formy Ansuz.
        private static bool OtherMotionHasControl(Player p)
        {
            // True while a Raidho flight or any Ansuz form is active locally; an exception counts
            // as no other motion.
            try
            {
                if (p == null) return false;
                if (RaidhoFlight.Local != null) return true;
                if (RuneOfAnsuz.AnsuzFlight.LocalFlying || RuneOfAnsuz.AnsuzDrake.LocalOn
                    || RuneOfAnsuz.AnsuzWolf.LocalOn || RuneOfAnsuz.AnsuzSerpent.LocalOn
                    || RuneOfAnsuz.AnsuzExtraForm.LocalOn) return true;
            }
            catch (Exception e) { MagiaLog.Site("RaidhoCloud.OtherMotion", e); }
            return false;
        }

        /// <summary>
        /// Flying and falling need only a living, free local player with a dynamic body and no
        /// other motion. The remaining case, settling, also requires the rune equipped, the book in
        /// hand and the game taking input.
        /// </summary>
        private bool ValidPilot()
        {
            if (!_started || _player == null || _body == null) return false;
            if (_body.isKinematic) return false;
            if (!ReferenceEquals(_player, Player.m_localPlayer) || _player.IsDead() || _player.IsTeleporting() || _player.IsAttached()) return false;
            if (OtherMotionHasControl(_player)) return false;
            if (_flying || _falling) return true;
            return RuneCaster.IsRuneEquipped(_player) && MagiaBookAccess.InHandForInput(_player) && MagiaCasterKit.TakesInput(_player);
        }

        /// <summary>
        /// Dispatches to settle, fall or fly in that priority. A step with zero, negative or
        /// non-finite dt does nothing. Any exception starts a descent instead of leaving the body
        /// suspended.
        /// </summary>
        internal void Advance(float dt)
        {
            try
            {
                if (!ValidPilot())
                {
                    if (_player != null && (_player.IsDead() || _player.IsTeleporting() || _player.IsAttached()
                        || OtherMotionHasControl(_player)))
                    {
                        EndAll();
                        return;
                    }
                    if (_flying) Release("pilot"); else EndAll();
                    return;
                }
                if (dt <= 0f || !RaidhoCloudRules.Finite(dt)) return;
                // Created here once, so the phase steps can write air altitude.
                if (s_airAlt == null) s_airAlt = AccessTools.FieldRefAccess<Character, float>("m_maxAirAltitude");
                if (_settling) { AdvanceSettle(dt); return; }
                if (_falling) { AdvanceFall(dt); return; }
                AdvanceFly(dt);
            }
            catch (Exception e) { MagiaLog.Site("RaidhoCloud.Advance", e); BeginDescent(); }
        }

        /// <summary>
        /// One fly step: pick a direction from camera or look, scale speed by carry weight and
        /// Shift, add rise, clamp vertically against ground, water and height, ease the velocity,
        /// shorten it against obstacles, apply takeoff lift, floor and ceiling, then write the body
        /// velocity and update heading, pose and effects.
        /// </summary>
        private void AdvanceFly(float dt)
        {
            Vector3 pos = _body.position;
            Transform cam = GameCamera.instance != null ? GameCamera.instance.transform : null;
            // Falls back to the player's look direction when no game camera exists.
            Vector3 fwd = cam != null ? cam.forward : _player.GetLookDir();
            // Kierunek lotu plaski: pion steruje wznoszenie/opadanie, nie pochylenie kamery.
            if (RuneOfRaidhoPlugin.CloudFlatLook)
            {
                float fx, fz;
                // The player's horizontal forward is passed alongside the camera vector for the
                // helper to use when flattening.
                RaidhoCloudRules.FlatLook(fwd.x, fwd.y, fwd.z, _player.transform.forward.x, _player.transform.forward.z, out fx, out fz);
                fwd = new Vector3(fx, 0f, fz);
            }
            Carry(_player, out float weight, out float limit);
            bool shift = _moving && ShiftHeld();
            float mul = RaidhoCloudRules.SpeedMul(weight, limit, shift, RuneOfRaidhoPlugin.CloudShiftMul, RuneOfRaidhoPlugin.CloudPer100Under, RuneOfRaidhoPlugin.CloudUnderCap, RuneOfRaidhoPlugin.CloudPer100Over, RuneOfRaidhoPlugin.CloudMinFrac);
            // With no steering the speed is 0, so the horizontal target is zero and Approach slows
            // the cloud down gradually.
            float speed = _moving ? RaidhoCloudRules.Speed(RuneOfRaidhoPlugin.CloudSpeed, mul) : 0f;
            float hx, hy, hz;
            RaidhoCloudRules.DesiredVelocity(fwd.x, fwd.y, fwd.z, _fwd, _strafe, speed, out hx, out hy, out hz);

            // Holding rise adds CloudRise to the target vertical speed, and holding sink subtracts
            // it.
            hy += _rise * RuneOfRaidhoPlugin.CloudRise;

            float ground = MagiaWaterPlate.GroundAt(pos);
            float water = MagiaWaterPlate.WaterAt(pos);
            // The same 0.2 and 0.35 margins are passed again to FloorY below.
            hy = RaidhoCloudRules.ClampVertical(pos.y, ground, water, hy, RuneOfRaidhoPlugin.CloudHeight, 0.2f, 0.35f);

            float cx = _vel.x, cy = _vel.y, cz = _vel.z;
            // Eases the current velocity toward the target at rate 14, scaled by dt.
            RaidhoCloudRules.Approach(ref cx, ref cy, ref cz, hx, hy, hz, 14f, dt);
            _prevVel = _vel;
            _vel = new Vector3(cx, cy, cz);
            // Probe distance is the speed times dt, with dt capped at 0.05 s. At 10 m/s and dt
            // 0.02 the probe is 0.2 m; a 0.1 s frame still probes only 0.5 m.
            float horiz = _vel.magnitude * Mathf.Min(dt, 0.05f);
            if (horiz > 0.0005f)
            {
                Vector3 dir = _vel.normalized;
                // Obstacles shorten the move. Under 0.5 mm of travel the cloud stops; otherwise
                // velocity is rescaled to cover exactly the allowed step. For example, a 0.1 m
                // step with dt 0.02 gives 5 m/s.
                float free = RaidhoFlight.ClearDistance(_player, pos, dir, horiz);
                float step = RaidhoCloudRules.Step(horiz, free);

                if (step < 0.0005f) _vel = Vector3.zero;
                else if (step + 0.001f < horiz) _vel = dir * (step / Mathf.Max(dt, 0.0001f));
            }

            // Floor and ceiling come from the same ground and water samples used for the vertical
            // clamp.
            float floor = RaidhoCloudRules.FloorY(ground, water, 0.2f, 0.35f);
            float ceiling = RaidhoCloudRules.CeilingY(RaidhoCloudRules.HeightRefY(ground, water), RuneOfRaidhoPlugin.CloudHeight);

            // lagodny rozbieg po starcie – predkosc, nie teleport
            if (_liftT < 0.7f)
            {
                _liftT += dt;
                // The lift can only raise the vertical speed, never lower it.
                float upLift = MagiaBifrostAudit923Rules.TakeoffLiftVy(pos.y, floor, _liftT, 0.7f, 1.6f);
                if (upLift > _vel.y) _vel.y = upLift;
            }
            Vector3 nextPos = pos + _vel * dt;
            // If the next position would sink below the floor, vertical speed is set to reach the
            // floor in one step and is not allowed to go negative. At y 10, floor 10.3 and dt 0.02
            // that is 15 m/s upward.
            if (nextPos.y < floor) _vel.y = Math.Max(0f, (floor - pos.y) / Mathf.Max(dt, 0.0001f));
            if (nextPos.y > ceiling)
                _vel.y = RaidhoCloudRules.CeilVy(pos.y, ceiling, _vel.y, dt, _rise < 0f);
            _body.linearVelocity = _vel;
            _body.angularVelocity = Vector3.zero;
            // The hold time near the floor builds through the helper; once it says to land, the
            // counter resets and the cloud descends with the reason "ctrl-floor".
            _floorHoldT = MagiaRaidho925Rules.FloorHoldNext(_floorHoldT, _rise, pos.y, floor, dt);
            if (MagiaRaidho925Rules.ShouldLandAtFloor(_floorHoldT))
            {
                _floorHoldT = 0f;
                Release("ctrl-floor");
                return;
            }
            ApplyMoveYaw(dt);
            StandAnim();
            // Keeps the character's air altitude at the current height throughout the flight.
            try { s_airAlt(_player) = pos.y; } catch (Exception e) { MagiaLog.Site("RaidhoCloud.AirAlt", e); }
            RaidhoCloudFx.Notify(_player, true, 0f, _vel.magnitude);
        }

        /// <summary>
        /// The body keeps its rotation and only the visual's local rotation turns. The first call
        /// seeds _yaw from the look and the visual's current heading, later calls smooth it toward
        /// the desired heading at rate 8, and the result is published for other clients.
        /// </summary>
        private void ApplyMoveYaw(float dt)
        {
            try
            {
            if (_body == null) return;
            _body.angularVelocity = Vector3.zero;
            float vx = _vel.x, vz = _vel.z;
            if (!_yawInit)
            {
                float lookYaw0 = LookYawDeg(_player, _body);
                float restYaw0 = lookYaw0;
                try
                {
                    var v0 = VisualOf(_player);
                    if (v0 != null) { var u0 = v0.transform.forward; restYaw0 = MagiaBifrostAudit917Rules.HorizontalYawDeg(u0.x, u0.z); }
                }
                catch (Exception e) { MagiaLog.Site("RaidhoCloud.YawInit", e); }
                _yaw = MagiaBifrostAudit923Rules.InitFlightYawDeg(lookYaw0, restYaw0, vx, vz, 0.4f);
                _yawInit = true;
            }
            // The desired heading depends on the look yaw, horizontal velocity and forward input.
            float desired = MagiaRaidho925Rules.FlightYawDeg(LookYawDeg(_player, _body), vx, vz, _fwd, 0.4f);
            _yaw = RaidhoCloudRules.SmoothYaw(_yaw, desired, dt, 8f);
            GameObject vis = VisualOf(_player);
            if (vis == null) return;
            // The visual is turned by the angle from the body's yaw to _yaw. With a body at 90
            // degrees and _yaw at 120, the visual turns 30 degrees locally.
            MagiaBifrostAudit917Rules.UprightLocalYaw(
                Mathf.DeltaAngle(
                    MagiaBifrostAudit917Rules.HorizontalYawDeg(_body.transform.forward.x, _body.transform.forward.z),
                    _yaw),
                out float eyp, out float eyy, out float eyr);
            Quaternion target = Quaternion.Euler(eyp, eyy, eyr);
            float tkDur = 0.25f;
            // During the first 0.25 s the visual slerps from its saved local rotation into the
            // target. Without a saved pose both ends are the target, so it snaps straight there.
            if (_takeoffT < tkDur)
            {
                _takeoffT += dt;
                float u = MagiaBifrostAudit920Rules.Smooth01(_takeoffT / Mathf.Max(0.0001f, tkDur));
                vis.transform.localRotation = Quaternion.Slerp(_visSaved ? _visLocalRot : target, target, u);
            }
            else
            {
                vis.transform.localRotation = target;
            }
            PublishYaw(_player, _yaw);
            }
            catch (Exception e) { MagiaLog.Site("RaidhoCloud.Yaw", e); }
        }

        /// <summary>
        /// Skips a NaN yaw, writes only when ShouldSendYaw allows given the last value and time,
        /// and writes only on a valid view this client owns. The cache is updated only after a
        /// successful write.
        /// </summary>
        private static void PublishYaw(Player p, float yawDeg)
        {
            try
            {
                if (p == null) return;
                float v = MagiaBifrostReview923Rules.NormYaw(yawDeg);
                if (float.IsNaN(v)) return;
                float now = Time.time;
                if (!MagiaBifrostReview923Rules.ShouldSendYaw(s_sentYaw, v, s_sentAt, now, true, true)) return;
                ZNetView nv = p.GetComponent<ZNetView>();
                if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;
                ZDO z = nv.GetZDO();
                if (z == null) return;
                z.Set(KYaw, v);
                s_sentYaw = v;
                s_sentAt = now;
            }
            catch (Exception e) { MagiaLog.Site("RaidhoCloud.PublishYaw", e); }
        }

        /// <summary>
        /// Runs on other clients. The caller owns the smoothing value passed by ref, which is eased
        /// at rate 540 toward the published yaw, but only when RemoteApplies accepts ownership, the
        /// mr_chmura flag and the value. It then turns the visual the same way ApplyMoveYaw does.
        /// </summary>
        internal static void ApplyRemoteYaw(Character ch, ref float smooth, float dt)
        {
            try
            {
                if (ch == null) return;
                ZNetView nv = ch.GetComponent<ZNetView>();
                if (nv == null || !nv.IsValid()) return;
                ZDO z = nv.GetZDO();
                if (z == null) return;
                bool cloud = z.GetInt("mr_chmura", 0) == 1;
                float d = MagiaBifrostReview923Rules.NormYaw(z.GetFloat(KYaw, float.NaN));
                if (!MagiaBifrostReview923Rules.RemoteApplies(nv.IsOwner(), cloud, d)) return;
                GameObject vis = VisualOf(ch);
                if (vis == null) return;
                smooth = MagiaBifrostReview923Rules.SmoothYaw(smooth, d, dt, 540f);
                Vector3 f = ch.transform.forward;
                MagiaBifrostAudit917Rules.UprightLocalYaw(
                    Mathf.DeltaAngle(
                        MagiaBifrostAudit917Rules.HorizontalYawDeg(f.x, f.z),
                        smooth),
                    out float ryp, out float ryy, out float ryr);
                vis.transform.localRotation = Quaternion.Euler(ryp, ryy, ryr);
            }
            catch (Exception e) { MagiaLog.Site("RaidhoCloud.RemoteYaw", e); }
        }

        /// <summary>
        /// Owners are skipped, since their visual is handled locally. On other clients the visual's
        /// local rotation goes back to identity.
        /// </summary>
        internal static void ClearRemoteYaw(Character ch)
        {
            try
            {
                if (ch == null) return;
                ZNetView nv = ch.GetComponent<ZNetView>();
                if (nv != null && nv.IsValid() && nv.IsOwner()) return;
                GameObject vis = VisualOf(ch);
                if (vis != null) vis.transform.localRotation = Quaternion.identity;
            }
            catch (Exception e) { MagiaLog.Site("RaidhoCloud.ClearRemoteYaw", e); }
        }

        /// <summary>
        /// The local position goes back only if it was captured. The rotation is reset to identity
        /// either way.
        /// </summary>
        private void StraightenVisual()
        {
            try
            {
                GameObject vis = VisualOf(_player);
                if (vis == null) return;
                if (_visSaved) vis.transform.localPosition = _visLocalPos;
                vis.transform.localRotation = Quaternion.identity;
            }
            catch (Exception e) { MagiaLog.Site("RaidhoCloud.Straighten", e); }
        }

        /// <summary>
        /// Prefers the camera's horizontal direction, then the player's look direction, then the
        /// body's own yaw. A fully vertical vector fails HasHorizontal and moves on to the next
        /// source; with no body the last resort is 0.
        /// </summary>
        private static float LookYawDeg(Player p, Rigidbody body)
        {
            float fb = 0f;
            if (body != null)
            {
                var f = body.transform.forward;
                fb = MagiaBifrostAudit923Rules.SafeHorizontalYawDeg(f.x, f.z, 0f);
            }
            try
            {
                if (GameCamera.instance != null)
                {
                    var cf = GameCamera.instance.transform.forward;
                    if (MagiaBifrostAudit923Rules.HasHorizontal(cf.x, cf.z))
                        return MagiaBifrostAudit923Rules.SafeHorizontalYawDeg(cf.x, cf.z, fb);
                }
            }
            catch (Exception e) { MagiaLog.Site("RaidhoCloud.LookCam", e); }
            try
            {
                if (p != null)
                {
                    var l = p.GetLookDir();
                    if (MagiaBifrostAudit923Rules.HasHorizontal(l.x, l.z))
                        return MagiaBifrostAudit923Rules.SafeHorizontalYawDeg(l.x, l.z, fb);
                }
            }
            catch (Exception e) { MagiaLog.Site("RaidhoCloud.LookDir", e); }
            return fb;
        }

        /// <summary>
        /// Snaps the body upright to the look yaw, syncs _yaw to it so later smoothing starts
        /// there, and straightens the visual.
        /// </summary>
        private void HandOffUpright()
        {
            try
            {
                if (_body != null)
                {
                    float yaw = LookYawDeg(_player, _body);
                    Quaternion rot = Quaternion.Euler(0f, yaw, 0f);
                    _body.angularVelocity = Vector3.zero;
                    _body.constraints = RigidbodyConstraints.FreezeRotation;
                    _body.MoveRotation(rot);
                    _yaw = yaw;
                    _yawInit = true;
                }
                StraightenVisual();
            }
            catch (Exception e) { MagiaLog.Site("RaidhoCloud.HandOff", e); }
        }

        /// <summary>
        /// Forces a standing, non-moving animator pose for the local rider. Crouching follows the
        /// Shift wish while flying.
        /// </summary>
        private void StandAnim()
        {
            try
            {
                Animator anim = AnimatorOf(_player);
                if (anim == null) return;
                TrySetBool(anim, "onGround", true);
                TrySetBool(anim, "grounded", true);
                TrySetBool(anim, "inAir", false);
                TrySetBool(anim, "flying", false);
                TrySetBool(anim, "swim", false);
                TrySetBool(anim, "run", false);
                TrySetBool(anim, "walking", false);
                TrySetBool(anim, "walk", false);
                TrySetBool(anim, "crouch", false);
                TrySetBool(anim, "crouching", RuneOfRaidhoPlugin.CloudShiftCrouch && _flying && _crouchWant);
                TrySetBool(anim, "swimming", false);
                ApplyIdleParams(anim, _player);
            }
            catch (Exception e) { MagiaLog.Site("RaidhoCloud.StandAnim", e); }
        }

        /// <summary>
        /// Animator writes for missing parameters are wrapped, so each failure is logged and the
        /// remaining writes go ahead.
        /// </summary>
        private static void TrySetBool(Animator anim, string name, bool v) { try { anim.SetBool(name, v); } catch (Exception e) { MagiaLog.Site("RaidhoCloud.Catch2", e); } }
        private static void TrySetFloat(Animator anim, string name, float v) { try { anim.SetFloat(name, v); } catch (Exception e) { MagiaLog.Site("RaidhoCloud.Catch3", e); } }
        private static void TrySetTriggerClear(Animator anim, string name) { try { anim.ResetTrigger(name); } catch (Exception e) { MagiaLog.Site("RaidhoCloud.CatchTrig", e); } }

        // Czy postac gra chmure: lokalna ze stanu lotu, obca z ZDO mr_chmura albo z widocznego RaidhoCloudFxView.
        internal static bool IsCloudPose(Character ch)
        {
            if (ch == null) return false;
            try { if (Local != null && ReferenceEquals(ch, Local._player) && (Local._flying || Local._falling || Local._settling)) return true; } catch (Exception e) { MagiaLog.Site("RaidhoCloud.IsPoseLocal", e); }
            try
            {
                var nv = ch.GetComponent<ZNetView>();
                ZDO z = nv != null && nv.IsValid() ? nv.GetZDO() : null;
                if (z != null && z.GetInt("mr_chmura", 0) == 1) return true;
            }
            catch (Exception e) { MagiaLog.Site("RaidhoCloud.IsPoseZdo", e); }
            try
            {
                var fx = ch.GetComponent<RaidhoCloudFxView>();
                if (fx != null && fx.IsShowing) return true;
            }
            catch (Exception e) { MagiaLog.Site("RaidhoCloud.IsPoseFx", e); }
            return false;
        }

        /// <summary>
        /// Also clears inWater and the jump trigger. Without an animator it still zeroes the
        /// character's motion fields.
        /// </summary>
        internal static void ForceIdle(Character ch)
        {
            if (ch == null) return;
            try
            {
                Animator anim = AnimatorOf(ch);
                if (anim != null)
                {
                    TrySetBool(anim, "onGround", true);
                    TrySetBool(anim, "grounded", true);
                    TrySetBool(anim, "inAir", false);
                    TrySetBool(anim, "flying", false);
                    TrySetBool(anim, "swim", false);
                    TrySetBool(anim, "swimming", false);
                    TrySetBool(anim, "inWater", false);
                    TrySetBool(anim, "run", false);
                    TrySetBool(anim, "walking", false);
                    TrySetBool(anim, "walk", false);
                    TrySetBool(anim, "crouch", false);
                    TrySetBool(anim, "crouching", CloudCrouchOf(ch));
                    TrySetTriggerClear(anim, "jump");
                    ApplyIdleParams(anim, ch);
                }
                else
                {
                    ApplyIdleParams(null, ch);
                }
            }
            catch (Exception e) { MagiaLog.Site("RaidhoCloud.ForceIdle", e); }
        }

        /// <summary>
        /// The float parameters are zeroed, then m_moveDir, m_currentVel and m_run are reset
        /// through reflection, looked up again on every call, so the character's own motion state
        /// does not drive run or walk blends. Any field that is not found is skipped.
        /// </summary>
        private static void ApplyIdleParams(Animator anim, Character ch)
        {
            if (anim != null)
            {
                TrySetFloat(anim, "forward", 0f);
                TrySetFloat(anim, "sideway", 0f);
                TrySetFloat(anim, "turn", 0f);
                TrySetFloat(anim, "speed", 0f);
                TrySetFloat(anim, "forward_speed", 0f);
                TrySetFloat(anim, "sideway_speed", 0f);
                TrySetFloat(anim, "turn_speed", 0f);
            }
            if (ch == null) return;
            try
            {
                FieldInfo fMove = AccessTools.Field(typeof(Character), "m_moveDir");
                if (fMove != null) fMove.SetValue(ch, Vector3.zero);
                FieldInfo fVel = AccessTools.Field(typeof(Character), "m_currentVel");
                if (fVel != null) fVel.SetValue(ch, Vector3.zero);
                FieldInfo fRun = AccessTools.Field(typeof(Character), "m_run");
                if (fRun != null) fRun.SetValue(ch, false);
            }
            catch (Exception e) { MagiaLog.Site("RaidhoCloud.StandMove", e); }
        }

        /// <summary>
        /// Gravity stays off from TryBegin until StartSettle, so FallVy alone shapes the vertical
        /// speed while horizontal velocity is kept as it was.
        /// </summary>
        private void AdvanceFall(float dt)
        {
            Vector3 v = _body.linearVelocity;
            v.y = RaidhoCloudRules.FallVy(v.y, 2.5f);
            _body.linearVelocity = v;
            _body.angularVelocity = Vector3.zero;
            try { if (s_airAlt != null) s_airAlt(_player) = _body.position.y; }
            catch (Exception e) { MagiaLog.Site("RaidhoCloud.FallAlt", e); }
            bool grounded = false, swim = false;
            try { grounded = _player.IsOnGround(); swim = _player.IsSwimming(); }
            catch (Exception e) { MagiaLog.Site("RaidhoCloud.Ground", e); }
            _fallT += Mathf.Max(0f, dt);
            // If the ground lookup throws, NaN is passed on to FallGrounded.
            float groundY = float.NaN;
            try { groundY = MagiaWaterPlate.GroundAt(_body.position); } catch (Exception e) { MagiaLog.Site("RaidhoCloud.FallGround", e); }
            // The helper may accept a landing without IsOnGround or swimming, using height above
            // ground and time; that case logs the clearance and elapsed seconds.
            if (MagiaRaidho925Rules.FallGrounded(grounded, swim, _body.position.y, groundY, _fallT))
            {
                if (!grounded && !swim)
                {
                    try { MagiaRunicznaPlugin.Log?.LogInfo("RaidhoCloud.Land settle bez IsOnGround (stopy " + (_body.position.y - groundY).ToString("0.00") + " m, " + _fallT.ToString("0.0") + " s)"); }
                    catch (Exception e) { MagiaLog.Site("RaidhoCloud.FallLog", e); }
                }
                StartSettle();
            }
        }

        /// <summary>
        /// A second call while already falling returns early, so the fall timer and floor hold are
        /// not reset. Energy and the cloud effect are released immediately.
        /// </summary>
        private void BeginDescent()
        {
            if (!_flying && _falling) return;
            _flying = false;
            _falling = true;
            _fallT = 0f;
            _floorHoldT = 0f;
            MagiaEnergyRaidhoCloud.Release();
            RaidhoCloudFx.Notify(_player, false, 0f, 0f);
            try
            {
                // Hashed once and kept in the static field.
                if (s_slowFall == 0) s_slowFall = "SlowFall".GetStableHashCode();
                var seman = _player != null ? _player.GetSEMan() : null;
                // SlowFall is added only if the game defines it and the player does not already
                // have it, and _seAdded records ownership so Restore does not remove an effect
                // from another source.
                if (seman != null && ObjectDB.instance != null && ObjectDB.instance.GetStatusEffect(s_slowFall) != null && !seman.HaveStatusEffect(s_slowFall))
                {
                    seman.AddStatusEffect(s_slowFall, true, 0, 0f, (short)-1);
                    _seAdded = true;
                }
            }
            catch (Exception e) { MagiaLog.Site("RaidhoCloud.SlowFall", e); }
            try { RuneSounds.PlayAt(RuneSounds.Kind.Cast, _body != null ? _body.position : Vector3.zero, 0.25f, 14f, 0.6f); } catch (Exception e) { MagiaLog.Site("RaidhoCloud.SoundEnd", e); }
        }

        /// <summary>
        /// Enters the 0.25 s settle blend, captures the starting yaw and visual rotation, chooses
        /// the height correction, and turns gravity back on.
        /// </summary>
        private void StartSettle()
        {
            if (_settling) return;
            _settling = true;
            _flying = false;
            _falling = false;
            _settleT = 0f;
            _settleDur = 0.25f;
            _settleVisFrom = Quaternion.identity;
            try { var vs = VisualOf(_player); if (vs != null) _settleVisFrom = vs.transform.localRotation; }
            catch (Exception e) { MagiaLog.Site("RaidhoCloud.SettleVis", e); }
            float bodyNow = 0f;
            if (_body != null)
            {
                var f = _body.transform.forward;
                bodyNow = MagiaBifrostAudit917Rules.HorizontalYawDeg(f.x, f.z);
            }
            float visNow = 0f;
            try
            {
                var vis = VisualOf(_player);
                if (vis != null)
                {
                    var fv = vis.transform.forward;
                    visNow = MagiaBifrostAudit917Rules.HorizontalYawDeg(fv.x, fv.z);
                }
            }
            catch (Exception e) { MagiaLog.Site("RaidhoCloud.SettleYaw", e); }
            _settleBodyYawFrom = bodyNow;
            _settleBodyYawTo = MagiaBifrostAudit923Rules.SettleBakeYawDeg(_yawInit, _yaw, bodyNow, visNow);
            _settleY = false;
            if (_body != null)
            {
                _settleYFrom = _body.position.y;
                float gAtFrom = _settleYFrom;
                // If the lookups throw, ground defaults to the current height and water to 10 m
                // below it.
                float wAtFrom = _settleYFrom - 10f;
                try { gAtFrom = MagiaWaterPlate.GroundAt(_body.position); } catch (Exception e) { MagiaLog.Site("RaidhoCloud.SettleGround", e); }
                try { wAtFrom = MagiaWaterPlate.WaterAt(_body.position); } catch (Exception e) { MagiaLog.Site("RaidhoCloud.SettleWater", e); }
                bool inWater = false;
                try { inWater = _player != null && _player.IsSwimming(); }
                catch (Exception e) { MagiaLog.Site("RaidhoCloud.SettleSwim", e); }
                float floorY = MagiaBifrostAudit923Rules.WaterOrContactFloor(gAtFrom, wAtFrom, _settleYFrom, inWater, true);
                // The target is the floor plus 0.02, limited by 1.5. From y 5.0 with a floor at
                // 4.5 the target is 4.52; that 0.48 m gap exceeds 0.03, so height is eased as
                // well.
                float corrected = MagiaBifrostAudit923Rules.LimitedVerticalCorrection(_settleYFrom, floorY + 0.02f, 1.5f);
                if (Mathf.Abs(_settleYFrom - corrected) > 0.03f)
                {
                    _settleY = true;
                    _settleYTo = corrected;
                }
                try { _body.useGravity = true; _body.isKinematic = false; }
                catch (Exception e) { MagiaLog.Site("RaidhoCloud.SettlePhys", e); }
            }
        }

        /// <summary>
        /// Each step moves the eased fraction u forward, rotates the body between the two yaws, and
        /// returns the visual to identity. When the timer reaches 0.25 s, EndAll runs; at 50 Hz
        /// that takes about 13 steps.
        /// </summary>
        private void AdvanceSettle(float dt)
        {
            // Called with fixed arguments; when it returns false the step does nothing.
            if (!MagiaBifrostAudit920Rules.DelayGroundTiltWhileSettling(true, false)) return;
            _settleT += Mathf.Max(dt, 0f);
            float u = MagiaBifrostAudit920Rules.Smooth01(_settleT / Mathf.Max(0.0001f, _settleDur));
            try
            {
                if (_body != null)
                {
                    float yaw = Mathf.LerpAngle(_settleBodyYawFrom, _settleBodyYawTo, u);
                    _body.angularVelocity = Vector3.zero;
                    _body.MoveRotation(Quaternion.Euler(0f, yaw, 0f));
                    if (_settleY)
                    {
                        Vector3 at = _body.position;
                        float goal = Mathf.Lerp(_settleYFrom, _settleYTo, u);
                        Vector3 lv = _body.linearVelocity;
                        // Vertical speed is set to land exactly on the eased height this step.
                        // With the goal at 4.8, the body at 5.0 and dt 0.02 that is -10 m/s.
                        lv.y = (goal - at.y) / Mathf.Max(dt, 0.0001f);
                        _body.linearVelocity = lv;
                    }
                }
                // localRotation modelu postaci wraca plynnie do zera.
                var vs = VisualOf(_player);
                if (vs != null)
                {
                    vs.transform.localRotation = Quaternion.Slerp(_settleVisFrom, Quaternion.identity, u);
                }
            }
            catch (Exception e) { MagiaLog.Site("RaidhoCloud.AdvanceSettle", e); }
            // Forces the idle pose on every settle step.
            ForceIdle(_player);

            if (_settleT >= _settleDur) EndAll();
        }

        /// <summary>
        /// Destroy also triggers OnDestroy, which calls Restore again; by then _started is false,
        /// so that pass only clears Local if needed.
        /// </summary>
        private void EndAll()
        {
            Restore();
            Destroy(this);
        }

        /// <summary>
        /// Fields are copied into locals first, then Local is cleared if it is this instance. If
        /// not started, nothing else happens, which keeps repeated calls from OnDisable and
        /// OnDestroy harmless. snapOrient is false, so the body keeps the yaw settle gave it and
        /// the visual rotation is left alone.
        /// </summary>
        private void Restore()
        {
            Player p = _player;
            Rigidbody rb = _body;
            bool savedVis = _visSaved;
            Vector3 vsPos = _visLocalPos;
            Quaternion vsRot = Quaternion.identity;
            bool savedRoot = _rootMotionSaved;
            bool rootMotB = _rootMotion;
            if (ReferenceEquals(Local, this)) Local = null;
            if (!_started) return;
            _crouchWant = false;
            _crouchShown = false;
            if (RuneOfRaidhoPlugin.CloudShiftCrouch && p != null) SetZCrouch(p, false);
            _started = false;
            _flying = false;
            _falling = false;
            _settling = false;
            MagiaEnergyRaidhoCloud.Release();
            // Removes SlowFall only when this component added it.
            if (_seAdded && p != null)
            {
                try
                {
                    var seman = p.GetSEMan();
                    if (seman != null) seman.RemoveStatusEffect(s_slowFall, true);
                }
                catch (Exception e) { MagiaLog.Site("RaidhoCloud.SlowFallEnd", e); }
            }
            _seAdded = false;
            try
            {
                if (rb != null)
                {
                    rb.interpolation = _interpolation;
                    rb.collisionDetectionMode = _collisionMode;
                }
            }
            catch (Exception e) { MagiaLog.Site("RaidhoCloud.RestoreInterp", e); }
            ApplyRestore(p, rb, savedVis, vsPos, vsRot, savedRoot, rootMotB, "exit", false);
        }

        /// <summary>
        /// Overload that also snaps the body to the look yaw and resets the visual rotation; the
        /// heal path uses it.
        /// </summary>
        internal static void ApplyRestore(Player p, Rigidbody body, bool visSaved, Vector3 visPos,
            Quaternion visRot, bool rootSaved, bool root, string why)
            => ApplyRestore(p, body, visSaved, visPos, visRot, rootSaved, root, why, true);

        /// <summary>
        /// Returns the body to dynamic movement with gravity and frozen rotation, and restores the
        /// visual position and root motion when they were saved. It clears flight and jump flags
        /// and both jump trigger spellings, and sets onGround from the helper's verdict on grounded
        /// and swimming. It also resets air altitude to the current height and logs at most every 2
        /// s. Each part has its own try.
        /// </summary>
        internal static void ApplyRestore(Player p, Rigidbody body, bool visSaved, Vector3 visPos,
            Quaternion visRot, bool rootSaved, bool root, string why, bool snapOrient)
        {
            try
            {
                if (body != null)
                {
                    body.isKinematic = false;
                    body.useGravity = true;
                    body.constraints = RigidbodyConstraints.FreezeRotation;
                    body.angularVelocity = Vector3.zero;
                    if (snapOrient)
                    {
                        float lookYaw = LookYawDeg(p, body);
                        body.MoveRotation(Quaternion.Euler(0f, lookYaw, 0f));
                    }
                }
            }
            catch (Exception e) { MagiaLog.Site("RaidhoCloud.RestoreBody", e); }
            try
            {
                GameObject vis = VisualOf(p);
                if (vis != null)
                {
                    if (visSaved) vis.transform.localPosition = visPos;
                    if (snapOrient) vis.transform.localRotation = Quaternion.identity;
                }
            }
            catch (Exception e) { MagiaLog.Site("RaidhoCloud.RestoreVis", e); }
            try
            {
                Animator anim = AnimatorOf(p);
                if (anim != null)
                {
                    if (rootSaved) anim.applyRootMotion = root;
                    TrySetBool(anim, "flying", false);
                    TrySetBool(anim, "inAir", false);
                    TrySetBool(anim, "jumping", false);
                    TrySetBool(anim, "jumped", false);
                    try { anim.ResetTrigger("jump"); } catch (Exception e) { MagiaLog.Site("RaidhoCloud.CatchJump", e); }
                    try { anim.ResetTrigger("Jump"); } catch (Exception e) { MagiaLog.Site("RaidhoCloud.CatchJump2", e); }
                    bool grounded = false, swim = false;
                    try
                    {
                        if (p != null)
                        {
                            grounded = p.IsOnGround();
                            swim = p.IsSwimming();
                        }
                    }
                    catch (Exception e) { MagiaLog.Site("RaidhoCloud.EndGround", e); }
                    bool onGroundOut = MagiaBifrostAudit917Rules.ShouldSetOnGroundAtEnd(grounded, swim);
                    TrySetBool(anim, "onGround", onGroundOut);
                    TrySetBool(anim, "grounded", onGroundOut);
                    TrySetBool(anim, "swim", swim);
                }
            }
            catch (Exception e) { MagiaLog.Site("RaidhoCloud.RestoreAnim", e); }
            try
            {
                if (p != null)
                {
                    if (s_airAlt == null) s_airAlt = AccessTools.FieldRefAccess<Character, float>("m_maxAirAltitude");
                    if (s_airAlt != null) s_airAlt(p) = p.transform.position.y;
                }
            }
            catch (Exception e) { MagiaLog.Site("RaidhoCloud.RestoreAlt", e); }
            try { if (Time.unscaledTime >= s_healLogAt) { s_healLogAt = Time.unscaledTime + 2f; MagiaRunicznaPlugin.Log?.LogInfo("RaidhoCloud.Heal " + why); } }
            catch (Exception e) { MagiaLog.Site("RaidhoCloud.HealLog", e); }
        }

        /// <summary>
        /// Runs after every local Player.Update; MayHeal decides, given whether a flight exists or
        /// is busy, whether a check is allowed this frame.
        /// </summary>
        internal static void FailsafeTick(Player p)
        {
            if (p == null || !ReferenceEquals(p, Player.m_localPlayer)) return;
            if (!MagiaBifrostAudit910Rules.MayHeal((Local != null) || Busy, Busy)) return;
            HealIfBroken(p, s_startHealDone ? "desync" : "start");
        }

        /// <summary>
        /// Measures how far the player is from upright: the lowest up.y of transform and body, the
        /// visual's offset and tilt, and whether rotation constraints differ from FreezeRotation.
        /// It passes these with other motion to ShouldHeal. If no heal is needed the start check is
        /// just marked done; otherwise ApplyRestore snaps the player upright.
        /// </summary>
        internal static void HealIfBroken(Player p, string why)
        {
            if (p == null || !ReferenceEquals(p, Player.m_localPlayer)) return;
            if (!MagiaBifrostAudit910Rules.MayHeal((Local != null) || Busy, Busy)) return;
            try
            {
                if (p.IsDead() || p.IsTeleporting() || p.IsAttached()) return;
            }
            catch (Exception e) { MagiaLog.Site("RaidhoCloud.HealGuard", e); return; }
            Rigidbody body = null;
            try { body = p.GetComponent<Rigidbody>(); } catch (Exception e) { MagiaLog.Site("RaidhoCloud.HealBody", e); }

            // Defaults describe an upright, untouched player, so failed measurements do not
            // trigger a heal on their own.
            float upDot = 1f, visOff = 0f;
            bool visTilted = false, unfrozen = false;
            try
            {
                if (p.transform != null) upDot = p.transform.up.y;
                if (body != null)
                {
                    unfrozen = body.constraints != RigidbodyConstraints.FreezeRotation;
                    upDot = Mathf.Min(upDot, (body.rotation * Vector3.up).y);
                }
                GameObject vis = VisualOf(p);
                if (vis != null)
                {
                    visOff = vis.transform.localPosition.magnitude;
                    // An up.y under 0.95 means the visual is tilted by more than about 18 degrees.
                    visTilted = (vis.transform.localRotation * Vector3.up).y < 0.95f;
                }
            }
            catch (Exception e) { MagiaLog.Site("RaidhoCloud.HealMeasure", e); }

            bool settling = true;
            bool otherBusy = false;
            try
            {
                if (RaidhoFlight.Local != null)
                    otherBusy = true;
                if (RuneOfAnsuz.AnsuzFlight.LocalFlying || RuneOfAnsuz.AnsuzDrake.LocalOn
                    || RuneOfAnsuz.AnsuzWolf.LocalOn || RuneOfAnsuz.AnsuzSerpent.LocalOn
                    || RuneOfAnsuz.AnsuzExtraForm.LocalOn)
                    otherBusy = true;
            }
            catch (Exception e) { MagiaLog.Site("RaidhoCloud.HealBusy", e); }

            // The first argument is fixed to false and settling is fixed to true.
            if (!MagiaBifrostAudit909Rules.ShouldHeal(false, settling, upDot, visOff, visTilted, unfrozen, otherBusy))
            {
                s_startHealDone = true;
                return;
            }

            Vector3 visLP = Vector3.zero;
            Quaternion visLR = Quaternion.identity;
            bool hvisSaved = false;
            try
            {
                GameObject vis = VisualOf(p);
                // The current local pose is passed only when the visual is at most 0.25 m off and
                // not tilted; otherwise no position is written back.
                if (vis != null && visOff <= 0.25f && !visTilted)
                {
                    visLP = vis.transform.localPosition;
                    visLR = vis.transform.localRotation;
                    hvisSaved = true;
                }
            }
            catch (Exception e) { MagiaLog.Site("RaidhoCloud.HealVisSave", e); }

            ApplyRestore(p, body, hvisSaved, visLP, visLR, false, false, why);
            s_startHealDone = true;
        }

        /// <summary>
        /// Disabling the component restores the player, so it is not left with gravity off.
        /// </summary>
        private void OnDisable() { Restore(); }

        /// <summary>
        /// Interpolation and collision mode are written back here even after an earlier Restore,
        /// before Restore runs once more.
        /// </summary>
        private void OnDestroy()
        {
            try
            {
                if (_body != null)
                {
                    _body.interpolation = _interpolation;
                    _body.collisionDetectionMode = _collisionMode;
                }
            }
            catch (Exception e) { MagiaLog.Site("RaidhoCloud.RestoreInterp", e); }
            Restore();
        }
    }
}
