/*
 * Raises both of a player's arms into a held pose while charging is reported, and shows the same
 * pose on other clients through an integer flag in the player's ZDO. Report stamps the time of the
 * latest charge. Tick, run at most once per frame, turns that stamp and the player's movement into
 * start, hold and stop steps chosen by an external rule, then writes the flag and attaches the
 * pose component to the local player. A Harmony postfix on Player.LateUpdate attaches the
 * component to any player whose flag is set. Each component then reads the flag in its own
 * LateUpdate, raises a blend weight toward one and bends the arm bones with two-bone IK over the
 * animator's output.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// Thin forwarding layer: every member passes straight to MagiaNornPose943, so callers using
    /// this name share its static state.
    /// </summary>
    internal static class MagiaNornPose942
    {
        internal static string Last
        {
            get { return MagiaNornPose943.Last; }
        }

        internal static void Report(bool channel)
        {
            MagiaNornPose943.Report(channel);
        }

        internal static void Tick()
        {
            MagiaNornPose943.Tick();
        }
    }

    // ── Poza ładowania Norn, warstwa 943 ─
    // Postać podnosi ręce i trzyma je, póki ładuje. Stan trzymania trafia
    // do ZDO gracza, więc każdy gracz, również zdalny, czyta flagę i od
    // niej wykonuje pozę.
    //
    // Pozę składa IK na kościach ramion: oba ramiona ustawiane są po
    // animatorze i płynnie wmieszane wagą.
    [DefaultExecutionOrder(10000)]
    internal sealed class MagiaNornPose943 : MonoBehaviour
    {
        /// <summary>
        /// Seconds for the blend weight to go from 0 to 1, floored at 0.05 where it is used; at 60
        /// fps each frame adds about 0.076, so the pose is full after about 0.22 s.
        /// </summary>
        const float BlendIn = 0.22f;
        /// <summary>
        /// Window after the last report in which charging still counts: a report at 5.00 s keeps
        /// raw true until just before 5.12 s, so reports must come more often than that to keep
        /// holding.
        /// </summary>
        const float HoldGrace = 0.12f;

        // Czas ostatniego zgłoszenia kanału.
        static float s_want = -10f;

        /// <summary>
        /// Whether the local player is in the held pose; cleared when there is no local player or
        /// when Tick throws.
        /// </summary>
        static bool s_holding;
        /// <summary>
        /// Passed by ref to the rule step, which may change it; reset together with s_holding when
        /// there is no local player.
        /// </summary>
        static bool s_suppressed;
        /// <summary>
        /// Local player as of the last Tick; LateUpdate uses it so local holding shows the pose
        /// even when the ZDO flag is not set.
        /// </summary>
        static Player s_local;
        /// <summary>
        /// Frame of the last Tick, so repeated calls in one frame do nothing.
        /// </summary>
        static int s_frame = -1;

        Player _player;
        Animator _anim;
        // Kości lewego i prawego ramienia: ramię, przedramię, dłoń.
        Transform _lua, _lla, _lhand, _rua, _rla, _rhand;
        /// <summary>
        /// Set after the first bone search; the search repeats each frame while the left upper arm
        /// is still missing.
        /// </summary>
        bool _bonesTried;
        /// <summary>
        /// Per-instance blend weight from 0 to 1, zeroed whenever the pose is off so each new pose
        /// blends in from the animator's pose.
        /// </summary>
        float _w;

        /// <summary>
        /// Text of the latest logged transition, read through MagiaNornPose942.Last.
        /// </summary>
        internal static string Last = "—";

        internal static void Report(bool channel)
        {
            // Only true reports are stored; false leaves the stamp to expire after HoldGrace.
            if (channel) s_want = Time.time;
        }

        // Lokalny odczyt, raz na klatkę.
        internal static void Tick()
        {
            if (s_frame == Time.frameCount) return;
            s_frame = Time.frameCount;

            var pl = Player.m_localPlayer;
            if (pl == null)
            {
                s_holding = false;
                s_suppressed = false;
                return;
            }
            s_local = pl;

            try
            {
                bool raw = Time.time - s_want < HoldGrace;
                // Squared speed above 0.25 (speed above 0.5) or not being on the ground counts as
                // busy, but only while charging is reported.
                bool busy = raw && (pl.GetVelocity().sqrMagnitude > 0.25f
                                    || !pl.IsOnGround());
                switch (MagiaNorn943Rules.PoseHoldStep(MagiaNornBoot.Pose942,
                                                       raw, busy,
                                                       s_holding,
                                                       ref s_suppressed))
                {
                    case 1:
                        s_holding = true;
                        WriteFlag(pl, true);
                        Ensure(pl);
                        Log("start (trzymanie)");
                        break;

                    case 2:
                        // Trzymanie: flaga w ZDO pozostaje ustawiona.
                        WriteFlag(pl, true);
                        Ensure(pl);
                        break;

                    // Stop: the log tells a stop caused by moving or being airborne apart from a
                    // plain stop. Any other return value changes nothing.
                    case 3:
                        s_holding = false;
                        WriteFlag(pl, false);
                        Log(busy ? "przerwana ruchem" : "stop");
                        break;
                }
            }
            catch (Exception e)
            {
                // A failure drops local holding so the pose does not stick; the ZDO flag keeps its
                // last written value.
                s_holding = false;
                MagiaLog.Site("Norn943.Poza", e);
            }
        }

        static ZNetView Nv(Player pl)
        {
            return pl != null ? pl.GetComponent<ZNetView>() : null;
        }

        static void WriteFlag(Player pl, bool on)
        {
            try
            {
                var nv = Nv(pl);
                var z = nv != null && nv.IsValid() ? nv.GetZDO() : null;
                // Only the owner of the ZDO writes the flag.
                if (z == null || !nv.IsOwner()) return;
                int want = on ? 1 : 0;
                // Writing only on a change avoids a ZDO write every frame while holding.
                if (z.GetInt("mr_norn_pose943", 0) != want)
                    z.Set("mr_norn_pose943", want);
            }
            catch (Exception e)
            {
                MagiaLog.Site("Norn943.PozaZdo", e);
            }
        }

        static bool FlagOf(Player pl)
        {
            try
            {
                var nv = Nv(pl);
                var z = nv != null && nv.IsValid() ? nv.GetZDO() : null;
                // Any value other than 1, a missing ZDO or an invalid view reads as off.
                return z != null && z.GetInt("mr_norn_pose943", 0) == 1;
            }
            catch (Exception e)
            {
                MagiaLog.Site("Norn943.PozaFlag", e);
                return false;
            }
        }

        static void Ensure(Player pl)
        {
            if (pl == null) return;
            // At most one pose component is added per player, and its player reference is
            // refreshed on each call.
            var n = pl.GetComponent<MagiaNornPose943>();
            if (n == null) n = pl.gameObject.AddComponent<MagiaNornPose943>();
            n._player = pl;
        }

        /// <summary>
        /// DefaultExecutionOrder of 10000 runs this after scripts with lower order, so the IK is
        /// applied on top of the bones as posed earlier in the frame.
        /// </summary>
        void LateUpdate()
        {
            try
            {
                if (_player == null) _player = GetComponent<Player>();
                if (_player == null) return;

                bool flag = FlagOf(_player);
                bool local = _player == s_local && s_holding;
                if (!flag && !local)
                {
                    _w = 0f;
                    return;
                }

                if (!_bonesTried || _lua == null)
                {
                    _bonesTried = true;
                    FindBones();
                }
                // Without both upper arms nothing is posed and the weight keeps its value.
                if (_lua == null || _rua == null) return;

                _w = Mathf.MoveTowards(_w, 1f,
                    Time.deltaTime / Mathf.Max(0.05f, BlendIn));
                ApplyArm(_lua, _lla, _lhand, -1f);
                ApplyArm(_rua, _rla, _rhand, 1f);
            }
            catch (Exception e)
            {
                MagiaLog.Site("Norn943.PozaLate", e);
            }
        }

        // Poza górna: przeguby wysoko przed postacią, łokcie na zewnątrz,
        // liczone od barku w układzie postaci. Wynik IK wmieszany wagą _w.
        void ApplyArm(
            Transform ua, Transform la, Transform hand, float side)
        {
            if (ua == null || la == null || hand == null) return;
            var t = _player.transform;
            // Targets are offsets from the shoulder along the player's up, right and forward axes;
            // side is -1 for left, so the left wrist target is 0.78 up, 0.26 left and 0.28
            // forward, and the elbow point 0.38 up, 0.58 left and 0.02 forward.
            var sh = ua.position;
            Vector3 wh =
                sh + t.up * 0.78f + t.right * (side * 0.26f) + t.forward * 0.28f;
            Vector3 ew = sh + t.up * 0.38f + t.right * (side * 0.58f)
                                         + t.forward * 0.02f;
            // Rotations from before the solve are kept so the solved result can be slerped toward
            // them, giving the animator's pose at weight 0 and the full IK pose at weight 1.
            var ru = ua.rotation;
            var rl = la.rotation;
            MagiaDrawSketch.SolveTwoBone(ua, la, hand, wh, ew);
            ua.rotation = Quaternion.Slerp(ru, ua.rotation, _w);
            la.rotation = Quaternion.Slerp(rl, la.rotation, _w);
        }

        void FindBones()
        {
            _anim = _player != null
                ? _player.GetComponentInChildren<Animator>()
                : GetComponentInChildren<Animator>();
            if (_anim != null)
            {
                _lua = _anim.GetBoneTransform(HumanBodyBones.LeftUpperArm);
                _lla = _anim.GetBoneTransform(HumanBodyBones.LeftLowerArm);
                _lhand = _anim.GetBoneTransform(HumanBodyBones.LeftHand);
                _rua = _anim.GetBoneTransform(HumanBodyBones.RightUpperArm);
                _rla = _anim.GetBoneTransform(HumanBodyBones.RightLowerArm);
                _rhand = _anim.GetBoneTransform(HumanBodyBones.RightHand);
            }
            // Zapas: kości szukane po nazwie.
            if (_lua == null) _lua = FindDeep(transform, "LeftArm");
            // Each bone the humanoid lookup did not give is searched by name from this object
            // downward.
            if (_lla == null) _lla = FindDeep(transform, "LeftForeArm");
            if (_lhand == null) _lhand = FindDeep(transform, "LeftHand");
            if (_rua == null) _rua = FindDeep(transform, "RightArm");
            if (_rla == null) _rla = FindDeep(transform, "RightForeArm");
            if (_rhand == null) _rhand = FindDeep(transform, "RightHand");
        }

        /// <summary>
        /// Depth-first search in child order; returns the first transform whose name matches
        /// exactly, or null.
        /// </summary>
        static Transform FindDeep(Transform t, string name)
        {
            if (t == null) return null;
            if (t.name == name) return t;
            for (int i = 0; i < t.childCount; i++)
            {
                var f = FindDeep(t.GetChild(i), name);
                if (f != null) return f;
            }
            return null;
        }

        internal static void Apply(Harmony h)
        {
            try
            {
                // If Player has no LateUpdate method, nothing is patched and remote players get no
                // pose component from here.
                var m = AccessTools.Method(typeof(Player), "LateUpdate");
                if (m != null)
                    h.Patch(m, postfix: new HarmonyMethod(typeof(MagiaNornPose943),
                                                          nameof(PlayerLate)));
            }
            catch (Exception e)
            {
                MagiaLog.Site("Norn943.PozaPatch", e);
            }
        }

        // Zdalni gracze: gdy flaga w ZDO jest ustawiona, dokłada komponent pozy.
        static void PlayerLate(Player __instance)
        {
            try
            {
                // The component is only attached here, never removed; once the flag clears it
                // stays idle with weight 0.
                if (__instance == null || !FlagOf(__instance)) return;
                Ensure(__instance);
            }
            catch (Exception e)
            {
                MagiaLog.Site("Norn943.PozaPeer", e);
            }
        }

        static void Log(string what)
        {
            // Last is updated even when the plugin logger is null and the log line is skipped.
            Last = what;
            MagiaRunicznaPlugin.Log?.LogInfo(
                "Stół Norn: poza ładowania: " + what);
        }
    }
}
