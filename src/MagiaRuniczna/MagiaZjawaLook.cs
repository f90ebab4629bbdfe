/*
 * Builds and drives a non-interactive apparition that borrows a creature's visual model from a
 * networked prefab and watches the nearest player. The static builder clones the prefab's visual
 * subtree under an inactive temporary object. It removes behaviours, colliders, rigidbodies and
 * audio, tints the renderers through a property block, and returns the copy with its Animator; a
 * separate helper spawns a looping world-space fog emitter. The apparition component reads its
 * start time, standing spot and peak from its ZDO on the first successful Update. It then stands
 * and turns toward the nearest player until a flee timestamp appears in the ZDO, after which it
 * follows a leap path until gone. Flee state is written only by the ZDO owner, and non-owners ask
 * the owner through an RPC.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>Wyglad zjawy: kopia modelu Visual z prefabu vanilla (np. Fenring),
    /// ogolocona z zachowan, fizyki i dzwiekow, podpieta pod podany obiekt.
    ///
    /// Fail-soft: nie ma prefabu/Visuala -> null i jedzie dalej.</summary>
    internal static class MagiaZjawaLook
    {
        /// <summary>
        /// Build increments Built only on success, and Failed on each early return or caught
        /// exception.
        /// </summary>
        internal static int Built;
        internal static int Failed;
        internal static int Silhouettes;
        /// <summary>
        /// Lazily created 2x2 white texture shared by every silhouette build in the process.
        /// </summary>
        static Texture2D s_flat;

        /// <summary>
        /// Non-silhouette overload; forwards with silhouette set to false.
        /// </summary>
        internal static GameObject Build(string prefabName, Transform parent, float scale,
            Color tint, out Animator anim)
        { return Build(prefabName, parent, scale, tint, false, out anim); }
        internal static GameObject Build(string prefabName, Transform parent, float scale,
            Color tint, bool silhouette, out Animator anim)
        {
            // Cleared first so every failure path leaves the out parameter null.
            anim = null;
            try
            {
                // With no ZNetScene instance, or an unknown prefab name, the build counts as
                // failed and returns null.
                var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabName) : null;
                if (prefab == null) { Failed++; return null; }
                // Prefers a direct child named "Visual". Otherwise it falls back to the transform
                // of the first Animator in the prefab's children, inactive ones included.
                var vis = prefab.transform.Find("Visual");
                if (vis == null)
                {
                    var cand = prefab.GetComponentInChildren<Animator>(true);
                    vis = cand != null ? cand.transform : null;
                }
                if (vis == null) { Failed++; return null; }

                // Instantiate pod NIEAKTYWNYM rodzicem + strip, dopiero POTEM SetParent.
                var tmp = new GameObject("MR_ZjawaTmp");
                // The clone sits under an inactive parent, so its components are not awakened or
                // enabled before they are stripped.
                tmp.SetActive(false);
                var copy = UnityEngine.Object.Instantiate(vis.gameObject, tmp.transform);

                // Strip ALL behaviours first (passes repeated DestroyImmediate to reach
                // nested children).
                for (int pass = 0; pass < 3; pass++)
                {
                    // Each pass destroys whatever behaviours remain, including on inactive
                    // children. One failed destroy is logged and does not stop the others, and a
                    // later pass can remove what an earlier one could not.
                    foreach (var mb in copy.GetComponentsInChildren<MonoBehaviour>(true))
                    {
                        try { UnityEngine.Object.DestroyImmediate(mb); }
                        catch (Exception e) { MagiaLog.Site("MagiaZjawaLook.Strip", e); }
                    }
                }
                // Physics and audio are removed as well, so the copy neither collides, simulates
                // nor plays sounds.
                foreach (var c in copy.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(c);
                foreach (var rb in copy.GetComponentsInChildren<Rigidbody>(true)) UnityEngine.Object.DestroyImmediate(rb);
                foreach (var au in copy.GetComponentsInChildren<AudioSource>(true)) UnityEngine.Object.DestroyImmediate(au);

                copy.name = "MR_ZjawaSylwetka";
                // worldPositionStays is false, so the local values set next are relative to the
                // parent.
                copy.transform.SetParent(parent, false);
                copy.transform.localPosition = Vector3.zero;
                copy.transform.localRotation = Quaternion.identity;
                // Uniform scale, e.g. scale 2 doubles the model in every axis.
                copy.transform.localScale = Vector3.one * scale;
                // The temporary holder is destroyed only after the copy has been moved out of it,
                // so the copy survives.
                UnityEngine.Object.Destroy(tmp);

                // One block is reused for all renderers. GetPropertyBlock refills it from each
                // renderer before the edits, so values do not carry over between them.
                var vmpb = new MaterialPropertyBlock();
                foreach (var r in copy.GetComponentsInChildren<Renderer>(true))
                {
                    // Particle renderers are never tinted; they are hidden only in silhouette
                    // mode.
                    if (r is ParticleSystemRenderer)
                    {
                        if (silhouette) r.enabled = false;
                        continue;
                    }
                    r.GetPropertyBlock(vmpb);
                    // The tint applies to every non-particle renderer, whether or not silhouette
                    // mode is on.
                    vmpb.SetColor("_Color", tint);
                    if (silhouette)
                    {
                        if (s_flat == null)
                        {
                            s_flat = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = "MR_ZjawaPlaska" };
                            s_flat.SetPixels(new Color[] { Color.white, Color.white, Color.white, Color.white });
                            // Uploads without mipmaps and drops the CPU-side copy, so the texture
                            // cannot be written again.
                            s_flat.Apply(false, true);
                        }
                        // Silhouette mode swaps in the flat white texture so that only the tint
                        // colours the mesh, with no emission, gloss, metal or cast shadows.
                        vmpb.SetTexture("_MainTex", s_flat);
                        vmpb.SetColor("_EmissionColor", Color.black);
                        vmpb.SetFloat("_Glossiness", 0f);
                        vmpb.SetFloat("_Metallic", 0f);
                        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    }
                    r.SetPropertyBlock(vmpb);
                }
                // Pins every LOD group to its most detailed level.
                foreach (var lg in copy.GetComponentsInChildren<LODGroup>(true)) lg.ForceLOD(0);

                // Root motion is off so the animator never moves the transform the caller
                // positions. CullUpdateTransforms skips transform updates while the model is not
                // visible.
                anim = copy.GetComponentInChildren<Animator>(true);
                if (anim != null)
                {
                    anim.applyRootMotion = false;
                    anim.cullingMode = AnimatorCullingMode.CullUpdateTransforms;
                }
                Built++;
                return copy;
            }
            catch (Exception e) { Failed++; MagiaLog.Site("MagiaZjawaLook.Build", e); return null; }
        }

        /// <summary>
        /// Collects the Animator's parameter names so callers can set only those that exist.
        /// Returns an empty set on null or on an exception.
        /// </summary>
        internal static HashSet<string> Params(Animator a)
        {
            var h = new HashSet<string>();
            try { if (a != null) foreach (var p in a.parameters) h.Add(p.name); }
            catch (Exception e) { MagiaLog.Site("MagiaZjawaLook.Params", e); }
            return h;
        }

        /// <summary>Mgla wokol zjawy: petlowy system czastek w przestrzeni swiata.</summary>
        internal static ParticleSystem Fog(Transform parent, float radius, float size,
            int max, float rate)
        {
            // The emitter is a child of the parent, but simulationSpace World leaves emitted
            // particles in place while the parent moves.
            var go = new GameObject("MR_ZjawaMgla");
            go.transform.SetParent(parent, false);
            var ps = go.AddComponent<ParticleSystem>();
            // Stopped and cleared before configuration, because the main module's duration cannot
            // be changed while the system plays.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = true;
            main.duration = 5f;
            main.playOnAwake = false;
            main.startLifetime = new ParticleSystem.MinMaxCurve(5f, 8f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.2f, 1.2f);
            // 6.28 radians is about a full turn, giving each puff a random spin.
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, 6.28f);
            // Sizes range from 60% to 100% of size, e.g. size 4 gives 2.4 to 4.
            main.startSize = new ParticleSystem.MinMaxCurve(size * 0.6f, size);
            // Biel zimowa: niemal bezbarwna, miekka (gory nie sa szare pod sniegiem).
            main.startColor = new ParticleSystem.MinMaxGradient(
                new Color(0.62f, 0.64f, 0.66f, 0.55f), new Color(0.45f, 0.47f, 0.5f, 0.7f));
            main.maxParticles = max;
            main.simulationSpace = ParticleSystemSimulationSpace.World;

            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Hemisphere;
            // A -90 degree turn about X points the hemisphere's axis up, so puffs rise from a dome
            // around the parent.
            shape.rotation = new Vector3(-90f, 0f, 0f);
            shape.radius = radius;

            var col = ps.colorOverLifetime;
            col.enabled = true;
            var grad = new Gradient();
            // Alpha rises from 0 to 1 over the first 20% of life, holds until 70%, then fades to
            // 0, so puffs neither pop in nor vanish abruptly.
            grad.SetKeys(
                new GradientColorKey[] { new GradientColorKey(Color.white, 0f),
                                         new GradientColorKey(Color.white, 1f) },
                new GradientAlphaKey[] { new GradientAlphaKey(0f, 0f),
                                         new GradientAlphaKey(1f, 0.2f),
                                         new GradientAlphaKey(1f, 0.7f),
                                         new GradientAlphaKey(0f, 1f) });
            col.color = grad;

            var em = ps.emission;
            // With lifetimes of 5 to 8 s, the steady count is about rate times 6.5 (rate 10 gives
            // about 65), capped by maxParticles.
            em.rateOverTime = rate;

            var rend = go.GetComponent<ParticleSystemRenderer>();
            rend.sharedMaterial = UpiornyGonTint.SoftMat();
            rend.renderMode = ParticleSystemRenderMode.Billboard;
            rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            rend.receiveShadows = false;
            ps.Play();
            return ps;
        }
    }

    /// <summary>Zjawa ulv w wygladzie Fenringa. Stoi i obserwuje najblizszego
    /// gracza; sprowokowana (albo po 150 s) budzi bossa lub ucieka skokami.
    /// Pozycja i ucieczka ida PRZEZ ZDO (replikuja sie), koniec przez mr_odyn_end.</summary>
    internal sealed class MagiaZjawaUlv : MonoBehaviour
    {
        /// <summary>
        /// Count flights started and provocations sent from this client.
        /// </summary>
        internal static int Fled;
        internal static int Triggers;
        /// <summary>
        /// Live instances; each adds itself in Awake and removes itself in OnDestroy.
        /// </summary>
        internal static readonly List<MagiaZjawaUlv> All = new List<MagiaZjawaUlv>();
        ZNetView _nv;
        bool _loaded;
        long _start;
        Vector3 _spot, _peak;
        GameObject _look;
        Animator _anim;
        HashSet<string> _par;
        /// <summary>
        /// _aimHeld and _apHeld are seconds of continuous aiming and approaching, _sentAt is the
        /// earliest time of the next provocation, and _yaw is the heading applied each frame.
        /// </summary>
        float _aimHeld, _apHeld, _sentAt, _yaw;
        private void Awake()
        {
            _nv = GetComponent<ZNetView>();
            All.Add(this);
            // RPC handlers are registered only when the network view is valid at Awake.
            try { if (_nv != null && _nv.IsValid()) { _nv.Register("MR_ZjawaUciekaj", OnTrigger); _nv.Register("MR_ZjawaKoniec", OnEnd); } }
            catch (Exception e) { MagiaLog.Site("MagiaZjawaUlv.Awake", e); }
        }
        private void OnDestroy() { All.Remove(this); }
        /// <summary>
        /// Returns false until the ZDO holds a positive start time in ms, and Update retries every
        /// frame until it does. Spot and peak default to the current position if missing.
        /// </summary>
        bool Load()
        {
            var zdo = _nv != null && _nv.IsValid() ? _nv.GetZDO() : null;
            if (zdo == null) return false;
            _start = zdo.GetLong("mr_zj_s", 0L);
            if (_start <= 0) return false;
            _spot = zdo.GetVec3("mr_zj_p", transform.position);
            _peak = zdo.GetVec3("mr_zj_k", transform.position);
            // The look is built only where something is rendered: when a local player exists or
            // the process is not a dedicated server.
            if (Player.m_localPlayer != null || !ZNet.instance.IsDedicated())
            {
                _look = MagiaZjawaLook.Build("Fenring", transform, 2f,
                    new Color(0.16f, 0.15f, 0.17f, 1f), out _anim);
                _par = MagiaZjawaLook.Params(_anim);
            }
            // The initial heading snaps straight to the nearest player, while later turning in
            // Update is rate-limited.
            var nearest = NearestPlayer(_spot);
            if (nearest != null)
            {
                var to = nearest.transform.position - _spot;
                to.y = 0f;
                if (to.sqrMagnitude > 0.01f) _yaw = Quaternion.LookRotation(to).eulerAngles.y;
            }
            return true;
        }
        /// <summary>
        /// 0 while standing; otherwise the flight start time in ms read from the ZDO.
        /// </summary>
        long FleeMs
        {
            get
            {
                return _nv != null && _nv.IsValid() ? _nv.GetZDO().GetLong("mr_zj_f", 0L) : 0L;
            }
        }
        /// <summary>
        /// Only the owner acts on a provocation request; other peers ignore it.
        /// </summary>
        void OnTrigger(long sender) { if (_nv != null && _nv.IsValid() && _nv.IsOwner()) Provoke(); }
        void Provoke()
        {
            // A boss wake is tried only before any flight; if TryWake returns false, the
            // apparition flees instead.
            if (FleeMs <= 0 && MagiaUlvBoss4156.TryWake(_nv, transform.position, _yaw)) return;
            StartFlee();
        }
        /// <summary>
        /// The end request is honoured only when MagiaZjawy.FromServer accepts the sender and this
        /// peer owns the object.
        /// </summary>
        void OnEnd(long sender) { if (MagiaZjawy.FromServer(sender) && _nv != null && _nv.IsValid() && _nv.IsOwner()) StartFlee(); }
        void StartFlee()
        {
            var zdo = _nv.GetZDO();
            if (zdo.GetLong("mr_zj_f", 0L) > 0L) return;     // juz ucieka
            double now = MagiaZjawy.NowSec();
            // Times are stored in ms; e.g. now 1000.5 s becomes 1000500. mr_odyn_end adds the flee
            // duration plus a 15 s margin.
            zdo.Set("mr_zj_f", (long)(now * 1000.0));
            zdo.Set("mr_odyn_end", (long)((now + MagiaZjawyRules.UlvFleeTotal(220f) + 15.0) * 1000.0));
            Fled++;
        }
        void Update()
        {
            try
            {
                // Nothing else runs until Load succeeds.
                if (!_loaded) { _loaded = Load(); if (!_loaded) return; }
                double now = MagiaZjawy.NowSec();
                long f = FleeMs;
                Vector3 pos;
                if (f <= 0)      // STOI — obserwuje
                {
                    pos = _spot;
                    var p = NearestPlayer(pos);
                    if (p != null)
                    {
                        var to = p.transform.position - pos;
                        to.y = 0f;
                        if (to.sqrMagnitude > 0.01f)
                            _yaw = Mathf.MoveTowardsAngle(_yaw, Quaternion.LookRotation(to).eulerAngles.y, 90f * Time.deltaTime);
                    }
                    Anim(0f, true);
                    LocalTrigger(pos);
                    LookShake(pos);
                    Hint(pos, now);
                    // Auto-ucieczka po 150 s od przybycia.
                    if (_nv.IsOwner() && now - _start / 1000.0 > 150.0) StartFlee();
                }
                else             // UCIEKA
                {
                    // Seconds since the flight started; the flee timestamp is converted from ms.
                    float t = (float)(now - f / 1000.0);
                    float x, z, y;
                    // UlvLeap gives the horizontal position along the path from spot toward peak,
                    // the height above ground, the current leap index, and whether the path is
                    // finished.
                    bool gone = MagiaZjawyRules.UlvLeap(_spot.x, _spot.z, _peak.x, _peak.z,
                        t, out x, out z, out y, out int leap);
                    float gy = MagiaZjawy.Height(x, z);
                    // A non-finite ground height falls back to the spot's height.
                    if (!MagiaZjawyRules.Finite(gy)) gy = _spot.y;
                    pos = new Vector3(x, gy + y, z);
                    var dir = _peak - _spot;
                    dir.y = 0f;
                    if (dir.sqrMagnitude > 0.01f) _yaw = Quaternion.LookRotation(dir).eulerAngles.y;
                    // _lastLeap starts at -1, so the first leap and each new one fire the jump
                    // trigger exactly once.
                    if (leap != _lastLeap) { _lastLeap = leap; Trigger("jump"); }
                    // Run speed 9 while fleeing; counts as grounded when less than 0.3 above the
                    // ground.
                    Anim(9f, y < 0.3f);
                    if (_look != null) _look.SetActive(!gone);
                    // Only the owner destroys the networked object; other peers only hide the look
                    // until the destruction replicates.
                    if (gone && _nv.IsOwner()) { ZNetScene.instance.Destroy(gameObject); return; }
                }
                transform.SetPositionAndRotation(pos, Quaternion.Euler(0f, _yaw, 0f));
                // The ZDO position is written only when it has drifted more than 2 m (squared 4),
                // which limits replicated writes.
                if (_nv.IsOwner() && (_nv.GetZDO().GetPosition() - pos).sqrMagnitude > 4f) _nv.GetZDO().SetPosition(pos);
            }
            catch (Exception e) { MagiaLog.Site("MagiaZjawaUlv.Update", e); }
        }
        /// <summary>
        /// Compares squared distances and skips null or dead players; returns null when none
        /// qualify.
        /// </summary>
        static Player NearestPlayer(Vector3 p)
        {
            Player best = null;
            float bd = float.MaxValue;
            foreach (var pl in Player.GetAllPlayers())
            {
                if (pl == null || pl.IsDead()) continue;
                float d = (pl.transform.position - p).sqrMagnitude;
                if (d < bd) { bd = d; best = pl; }
            }
            return best;
        }
        /// <summary>
        /// A negative value marks no previous sample, so the first frame reports no closing speed.
        /// </summary>
        float _lastDist = -1f;
        void LocalTrigger(Vector3 pos)
        {
            var p = Player.m_localPlayer;
            if (p == null) return;
            float dist = Utils.DistanceXZ(p.transform.position, pos);
            float ang = 180f;
            var cam = GameCamera.instance != null ? GameCamera.instance.transform : null;
            // Angle between the camera's view and a point 2 m above the apparition. It stays 180
            // without a camera, so aiming never accumulates.
            if (cam != null) ang = Vector3.Angle(cam.forward, pos + Vector3.up * 2f - cam.position);
            _aimHeld = ang <= 5f ? _aimHeld + Time.deltaTime : 0f;
            // Positive when the player approaches; e.g. 20 m to 19.95 m in 0.016 s is about 3.1
            // m/s, which counts toward _apHeld.
            float closing = _lastDist > 0f && Time.deltaTime > 0f ? (_lastDist - dist) / Time.deltaTime : 0f;
            _lastDist = dist;
            _apHeld = closing >= 3f ? _apHeld + Time.deltaTime : 0f;
            if (!MagiaZjawyRules.UlvShouldFlee(dist, ang, _aimHeld, closing, _apHeld)) return;
            // Limits provocations from this instance to one per second.
            if (Time.time < _sentAt) return;     // 1 Hz RPC
            _sentAt = Time.time + 1f;
            Triggers++;
            Growl(pos, true);
            // The owner provokes directly; any other peer asks the owner by RPC.
            if (_nv.IsOwner()) Provoke(); else _nv.InvokeRPC("MR_ZjawaUciekaj");
        }
        // Warkniecie Fenringa, najwyzej raz na 8 s (chyba ze wymuszone).
        static float s_growlAt = -999f;
        internal static int Growls;
        /// <summary>
        /// The cooldown is static, so it is shared by all instances. A forced growl skips the 8 s
        /// check but still restarts the cooldown.
        /// </summary>
        static void Growl(Vector3 pos, bool force = false)
        {
            if (!force && Time.time - s_growlAt < 8f) return;   // nie rzez mi uszu
            s_growlAt = Time.time; Growls++;
            MagiaZjawy.PlayVanilla(MagiaZjawyRules.UlvGrowlSfx, pos + Vector3.up * 3f, 0.8f, 250f, 1f);
        }
        static float s_shakeAt = -999f;
        /// <summary>
        /// The shake cooldown is static and shared; MagiaZjawyRules.UlvLookShake decides from view
        /// distance, angle and time since the last shake.
        /// </summary>
        void LookShake(Vector3 pos)
        {
            var p = Player.m_localPlayer;
            var cam = GameCamera.instance;
            if (p == null || cam == null) return;
            var to = pos + Vector3.up * 2f - cam.transform.position;
            float dist = to.magnitude;
            float ang = Vector3.Angle(cam.transform.forward, to);
            if (!MagiaZjawyRules.UlvLookShake(dist, ang, Time.time, s_shakeAt)) return;
            s_shakeAt = Time.time; MagiaZjawy.Shakes++;
            Growl(pos);
            try { cam.AddShake(cam.transform.position, 10f, 0.5f, false); }
            catch (Exception e) { MagiaLog.Site("MagiaZjawaUlv.Shake", e); }
        }
        // Raz na pojawienie sie zjawy podpowiedz dla gracza w poblizu.
        static long s_hinted;
        /// <summary>
        /// s_hinted keeps the start time of the last hinted appearance, so each appearance hints at
        /// most once per client.
        /// </summary>
        void Hint(Vector3 pos, double now)
        {
            var p = Player.m_localPlayer;
            if (p == null || s_hinted == _start) return;
            if (!MagiaZjawyRules.UlvHint(Utils.DistanceXZ(p.transform.position, pos), now - _start / 1000.0)) return;
            s_hinted = _start; MagiaZjawy.UlvHints++;
            MagiaOdyn.Notice(MagiaLang.Tr("Hugin: kra… coś cię obserwuje."), 8f);
            MagiaZjawy.ClientLog("Ulv pojawił się " + Utils.DistanceXZ(p.transform.position, pos).ToString("0") + " m od gracza", false);
        }
        /// <summary>
        /// Only parameters the Animator actually has are set; inWater is always forced false.
        /// </summary>
        void Anim(float speed, bool ground)
        {
            if (_anim == null || _par == null) return;
            if (_par.Contains("forward_speed")) _anim.SetFloat("forward_speed", speed);
            if (_par.Contains("onGround")) _anim.SetBool("onGround", ground);
            if (_par.Contains("inWater")) _anim.SetBool("inWater", false);
        }
        void Trigger(string n) { if (_anim != null && _par != null && _par.Contains(n)) _anim.SetTrigger(n); }
        int _lastLeap = -1;
    }
}
