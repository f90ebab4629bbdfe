using System;
using System.Collections.Generic;
using System.Reflection;
using Jotunn.Managers;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// The wade itself. The seed it was born with is stored on its ZDO, so
    /// host and guests walk the same line without having to agree on anything
    /// first. Every pose is computed from the clock and the position.
    ///
    /// It turns toward the local player only while it pauses, backs away when
    /// a player comes close, and sinks and vanishes once anyone gets within
    /// reach or its time runs out. While it is there, a thunderstorm is forced
    /// for a player near enough to see it.
    /// </summary>
    internal sealed class MagiaZjawaOlbrzym : MonoBehaviour
    {
        internal static int Vanished;
        internal static int Hints;
        internal static readonly List<MagiaZjawaOlbrzym> All = new List<MagiaZjawaOlbrzym>();
        private static long s_hinted;

        private ZNetView _nv;
        private bool _loaded;
        private long _start;
        private Vector3 _o;
        private Vector3 _d;
        private GameObject _look;
        private Animator _anim;
        private HashSet<string> _par;
        private ParticleSystem _mist, _fog, _veil;
        private Light _flash;
        private float _sentAt, _yaw = float.NaN;
        private float _flashAt = -1f, _nextFlash;
        private float _nextCall;                    // the far horn, now and then
        internal static int Flashes, Calls, Pauses, Retreats, StormsForced;
        private int _seed;
        private bool _wasPaused;

        private void Awake()
        {
            _nv = GetComponent<ZNetView>();
            All.Add(this);
            try
            {
                if (_nv != null && _nv.IsValid())
                {
                    _nv.Register("MR_ZjawaUciekaj", (long sender) => OnTrigger(sender));
                    _nv.Register("MR_ZjawaKoniec", (long sender) => OnEnd(sender));
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaZjawaOlbrzym.Awake", e); }
        }

        private void OnDestroy()
        {
            All.Remove(this);
            // The storm is shared by all instances through static state, so it is only released
            // when the last one is gone.
            if (All.Count == 0) { StormOff(); }
        }

        /// <summary>
        /// The environment currently forced on EnvMan, read by reflection;
        /// "?" when it cannot be read. Whatever is in it when the wade begins
        /// is left alone, and only what we wrote is taken back out.
        /// </summary>
        private static string ForcedEnv()
        {
            try
            {
                // The field lookup is cached on first use. If it is not found, ForcedEnv returns
                // "?" and StormMayForce sees that instead of an empty value.
                if (s_forceField == null) { s_forceField = typeof(EnvMan).GetField("m_forceEnv", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic); }
                return EnvMan.instance != null && s_forceField != null ? (s_forceField.GetValue(EnvMan.instance) as string ?? "") : "?";
            }
            catch (Exception e) { MagiaLog.Site("MagiaZjawaOlbrzym.ForcedEnv", e); return "?"; }
        }

        /// <summary>
        /// Thunder. The vanilla storm is forced for the local player, but only
        /// while they are close enough to see it and only until the scare is
        /// over.
        /// </summary>
        private static bool s_storm;
        private static FieldInfo s_forceField;

        private static void Storm(Vector3 pos, bool alive)
        {
            Player player = Player.m_localPlayer;
            if (player == null || EnvMan.instance == null) { return; }

            bool wanted = MagiaZjawyRules.StormWanted(Utils.DistanceXZ(player.transform.position, pos), alive);
            // This only acts when the wanted state changes, so the environment is written once per
            // transition and not on every frame.
            if (wanted == s_storm) { return; }

            if (wanted)
            {
                // Only write on top of nothing or over our own.
                if (!MagiaZjawyRules.StormMayForce(ForcedEnv(), s_storm)) { return; }
                EnvMan.instance.SetForceEnvironment("ThunderStorm");
                s_storm = true;
                StormsForced++;
            }
            else { StormOff(); }
        }

        internal static void StormOff()
        {
            // The flag is cleared before the reset. Even if the reset throws, the storm is never
            // considered ours afterwards.
            if (!s_storm) { return; }
            s_storm = false;
            // This only clears the environment if it still reads as our ThunderStorm, so a value
            // written by someone else in the meantime survives.
            try { if (EnvMan.instance != null && ForcedEnv() == "ThunderStorm") { EnvMan.instance.SetForceEnvironment(""); } }
            catch (Exception e) { MagiaLog.Site("MagiaZjawaOlbrzym.StormOff", e); }
        }

        /// <summary>
        /// Load the seed. Called until it answers, because on a client the
        /// object can arrive before it has been filled in.
        /// </summary>
        private bool Load()
        {
            ZDO z = _nv != null && _nv.IsValid() ? _nv.GetZDO() : null;
            if (z == null) { return false; }
            _start = z.GetLong("mr_zj_s", 0L);
            // A start of 0 or less means the ZDO has not been filled yet. Returning false makes
            // Update retry on the next frame.
            if (_start <= 0L) { return false; }
            _o = z.GetVec3("mr_zj_p", transform.position);
            _d = z.GetVec3("mr_zj_d", Vector3.forward);
            _seed = z.GetInt("mr_zj_r", 1);

            // The body is a dark, oversized Troll sunk up to the neck. It still
            // animates, so the wade is made of a walk rather than a gliding lump.
            if (Player.m_localPlayer != null || !ZNet.instance.IsDedicated())
            {
                _look = MagiaZjawaLook.Build("Troll", transform, 14f, new Color(0.07f, 0.075f, 0.085f, 1f), true, out _anim);
                if (_look != null) { MagiaZjawaLook.Silhouettes++; }
                _par = MagiaZjawaLook.Params(_anim);
                if (_anim != null) { _anim.speed = 0.45f; }                     // walks at what he is
                if (_look != null) { _look.transform.localPosition = new Vector3(0f, -28f, 0f); }   // up to the neck
                _veil = MagiaZjawaLook.Fog(transform, 55f, 55f, 320, 30f);      // the wet and the noise
                try
                {
                    _flash = new GameObject("MR_ZjawaBlysk").AddComponent<Light>();
                    _flash.transform.SetParent(transform, false);
                    _flash.type = LightType.Point;
                    _flash.color = new Color(0.78f, 0.84f, 1f);
                    _flash.range = 260f;
                    _flash.intensity = 0f;
                    _flash.shadows = LightShadows.None;
                    _flash.enabled = false;
                }
                catch (Exception e) { MagiaLog.Site("MagiaZjawaOlbrzym.Flash", e); }
                _nextFlash = Time.time + MagiaZjawyRules.NextGap(2f, 6f, UnityEngine.Random.value);    // one soon after it appears
                _nextCall = Time.time + MagiaZjawyRules.NextGap(4f, 12f, UnityEngine.Random.value);
                _mist = MagiaZjawaLook.Fog(transform, 60f, 40f, 420, 40f);      // the water comes up around it too
            }
            return true;
        }

        /// <summary>When it began to leave, 0 while it is still there.</summary>
        private long VanishMs => _nv != null && _nv.IsValid() ? _nv.GetZDO().GetLong("mr_zj_f", 0L) : 0L;

        private void OnTrigger(long sender)
        {
            // This RPC is accepted from any sender, but only the owner acts on it, because only
            // the owner writes the vanish stamp.
            if (_nv != null && _nv.IsValid() && _nv.IsOwner()) { StartVanish(); }
        }

        /// <summary>
        /// The end of the appearance. RPCs are forgeable, so this one is only
        /// accepted from the server.
        /// </summary>
        private void OnEnd(long sender)
        {
            if (MagiaZjawy.FromServer(sender) && _nv != null && _nv.IsValid() && _nv.IsOwner()) { StartVanish(); }
        }

        private void StartVanish()
        {
            ZDO z = _nv.GetZDO();
            // A vanish that has already begun is never restamped. Repeated triggers from several
            // players or RPCs therefore keep the first start time.
            if (z.GetLong("mr_zj_f", 0L) > 0L) { return; }
            double now = MagiaZjawy.NowSec();
            z.Set("mr_zj_f", (long)(now * 1000d));
            // The second stamp is set 31 seconds past now: 6 plus 25, in milliseconds like
            // mr_zj_f.
            z.Set("mr_odyn_end", (long)((now + 6d + 25d) * 1000d));
            Vanished++;
        }

        private void Update()
        {
            try
            {
                if (!_loaded)
                {
                    _loaded = Load();
                    if (!_loaded) { return; }
                }

                double now = MagiaZjawy.NowSec();
                // _start is stored in milliseconds and now is in seconds, so the start is divided
                // by 1000 first. For example, a start of 120000 ms and a now of 150 s gives t = 30
                // seconds into the wade.
                float t = (float)(now - _start / 1000d);
                float x, zz;
                // The position comes only from the shared origin, direction, seed and clock. That
                // is why every peer draws it in the same place without sending positions back and
                // forth.
                MagiaZjawyRules.GiantAt(_o.x, _o.z, _d.x, _d.z, MagiaZjawyRules.GiantWalkTime(t, _seed), out x, out zz);

                long vanish = VanishMs;
                // since is the number of seconds from the vanish stamp to now. It stays 0 while
                // the giant is still present, so the sink offset has no effect until then.
                float since = vanish > 0 ? (float)(now - vanish / 1000.0) : 0f;

                float water = MagiaZjawy.Water;
                // Once it is leaving it no longer pauses; it goes down through
                // the water where it is standing.
                bool pause = vanish <= 0 && MagiaZjawyRules.GiantPaused(t, _seed);
                Vector3 flat = new Vector3(x, 0f, zz);

                // Back off before it reaches a player. Pausing and backing off
                // are independent: one makes the walk not look like a missile
                // track; the other makes it not mean one.
                Player chase = Player.m_localPlayer;
                float gap = chase != null ? Utils.DistanceXZ(chase.transform.position, flat) : float.MaxValue;
                float back = MagiaZjawyRules.GiantRetreat(gap);
                // The giant only moves away when the rules give a positive distance. A player
                // standing almost exactly on its centre gives no direction, and that frame is
                // skipped.
                if (back > 0f && chase != null)
                {
                    Vector3 away = new Vector3(flat.x - chase.transform.position.x, 0f, flat.z - chase.transform.position.z);
                    if (away.sqrMagnitude > 0.01f)
                    {
                        away.Normalize();
                        x += away.x * back; zz += away.z * back;
                        flat = new Vector3(x, 0f, zz);
                        Retreats++;
                    }
                }

                // While it backs off it also sinks further down.
                float bob = vanish > 0 ? 0f : MagiaZjawyRules.GiantBob(t, _seed) + MagiaZjawyRules.GiantRetreatSink(gap);
                Vector3 p = new Vector3(x, water - MagiaZjawyRules.GiantSinkAt(since) - bob, zz);
                float wantYaw = Quaternion.LookRotation(new Vector3(_d.x, 0f, _d.z).sqrMagnitude > .01f ? new Vector3(_d.x, 0f, _d.z) : Vector3.forward).eulerAngles.y;
                if (pause && chase != null)
                {
                    Vector3 there = chase.transform.position - p;
                    there.y = 0f;
                    // Below a 1 m horizontal distance the direction is undefined, so the walking
                    // heading is kept.
                    if (there.sqrMagnitude > 1f) { wantYaw = Quaternion.LookRotation(there).eulerAngles.y; }
                }
                if (pause && !_wasPaused) { Pauses++; }
                _wasPaused = pause;
                // Turning takes it a moment.
                _yaw = float.IsNaN(_yaw) ? wantYaw : Mathf.MoveTowardsAngle(_yaw, wantYaw, 12f * Time.deltaTime);
                transform.SetPositionAndRotation(p, Quaternion.Euler(0f, _yaw, 0f));

                if (_anim != null && _par != null)
                {
                    // Parameters are only set when the animator defines them, which avoids
                    // warnings on controllers that lack them.
                    if (_par.Contains("forward_speed")) { _anim.SetFloat("forward_speed", vanish > 0 || pause ? 0f : 1f); }
                    if (_par.Contains("inWater")) { _anim.SetBool("inWater", false); }
                }
                if (vanish > 0 && _fog == null && _look != null)
                {
                    _fog = MagiaZjawaLook.Fog(transform, 26f, 16f, 260, 60f);
                    _fog.transform.position = new Vector3(x, water, zz);
                }
                if (_fog != null)
                {
                    var em = _fog.emission;
                    // The vanish fog puffs for its first 4 seconds and then only lets the existing
                    // particles fade.
                    em.rateOverTime = since < 4f ? 60f : 0f;
                }
                if (_mist != null)
                {
                    _mist.transform.position = new Vector3(x, water, zz);
                    var em = _mist.emission;
                    em.rateOverTime = vanish > 0 ? 0f : 40f;     // the water comes up around it while it is there
                }
                // The storm is held for 10 seconds after the vanish begins, so it outlasts the
                // sinking.
                Storm(p, vanish <= 0L || since < 10f);
                if (_veil != null)
                {
                    _veil.transform.position = new Vector3(x, water + 30f, zz);
                    var em = _veil.emission;
                    em.rateOverTime = vanish > 0 ? 0f : 30f;     // a curtain of water and noise while it is there
                }
                FlashAndCall(p, vanish <= 0L);

                Hint(p);

                // The scare, read from where you are standing. Nothing else
                // has to see what anyone else is doing.
                if (vanish <= 0L) { LocalTrigger(p); }

                if (_nv.IsOwner())
                {
                    // The ZDO position is only rewritten after a move of more than 5 m (25 is the
                    // squared distance). This keeps network traffic down while zone ownership
                    // still follows the giant.
                    if ((_nv.GetZDO().GetPosition() - p).sqrMagnitude > 25f) { _nv.GetZDO().SetPosition(p); }

                    if (vanish <= 0L && t >= MagiaZjawyRules.GiantDuration) { StartVanish(); }
                    // Only the owner destroys the object, 14 s after the vanish begins, once the
                    // sink and fog have had time to play out.
                    if (vanish > 0L && since >= 14f) { ZNetScene.instance.Destroy(gameObject); }
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaZjawaOlbrzym.Update", e); }
        }

        /// <summary>
        /// A short flash far out behind it, and now and then a low horn. Only
        /// while it is there.
        /// </summary>
        private void FlashAndCall(Vector3 pos, bool alive)
        {
            if (_flash != null)
            {
                // A new flash can only start once the previous one has ended, which it marks with
                // _flashAt = -1.
                if (alive && _flashAt < 0f && Time.time >= _nextFlash)
                {
                    _flashAt = Time.time;
                    Flashes++;
                    _flash.transform.position = pos + new Vector3(40f, 120f, -30f);
                }
                float a = _flashAt >= 0f ? MagiaZjawyRules.FlashAt(Time.time - _flashAt) : 0f;
                _flash.enabled = a > 0.001f;
                _flash.intensity = a * 6f;
                // After 0.35 s the flash is over, and the next one is scheduled 6 to 15 s later.
                if (_flashAt >= 0f && Time.time - _flashAt > 0.35f)
                {
                    _flashAt = -1f;
                    _nextFlash = Time.time + MagiaZjawyRules.NextGap(6f, 15f, UnityEngine.Random.value);
                }
            }

            // A low horn from far off.
            if (alive && Player.m_localPlayer != null && Time.time >= _nextCall)
            {
                _nextCall = Time.time + MagiaZjawyRules.NextGap(25f, 55f, UnityEngine.Random.value);
                Calls++;
                MagiaZjawy.PlayVanilla(MagiaZjawyRules.GiantCallSfx, pos + Vector3.up * 30f, 0.45f, 900f, 1f);
            }
        }

        /// <summary>
        /// Is there a player close enough to make it leave? The owner also
        /// checks every other player.
        /// </summary>
        private void LocalTrigger(Vector3 pos)
        {
            Player me = Player.m_localPlayer;
            // _sentAt limits requests to one per second, so a player standing close does not flood
            // the RPC every frame.
            if (me == null || Time.time < _sentAt) { return; }
            bool close = Utils.DistanceXZ(me.transform.position, pos) < 130f;
            // The owner also checks the other players, so the giant still leaves when the player
            // near it is not the one who owns it.
            if (!close && _nv.IsOwner())
            {
                foreach (Player p in Player.GetAllPlayers())
                {
                    if (p != null && Utils.DistanceXZ(p.transform.position, pos) < 130f) { close = true; break; }
                }
            }
            if (!close) { return; }

            _sentAt = Time.time + 1f;
            // Non-owners cannot write the ZDO, so they ask the owner through the RPC instead.
            if (_nv.IsOwner()) { StartVanish(); } else { _nv.InvokeRPC("MR_ZjawaUciekaj", Array.Empty<object>()); }
        }

        /// <summary>
        /// Once per appearance, when the local player is within 900 metres:
        /// the raven warns about it.
        /// </summary>
        private void Hint(Vector3 pos)
        {
            Player me = Player.m_localPlayer;
            // s_hinted is static and keyed by start time, so each appearance gives one warning per
            // client, even if it is rebuilt.
            if (me == null || s_hinted == _start) { return; }
            if (Utils.DistanceXZ(me.transform.position, pos) > 900f) { return; }
            s_hinted = _start;
            Hints++;
            MagiaOdyn.Notice(MagiaLang.Tr("Hugin: kra… coś wielkiego brodzi w burzy. Nie patrz mu w oczy."), 8f);
        }
    }
}
