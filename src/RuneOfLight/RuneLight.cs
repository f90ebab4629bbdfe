/*
 * Runs one networked light point whose whole state (radius, duration, start time, level, owner,
 * carrier, energy and the dispel flag) lives in its ZDO. Every client's Update reads that state
 * each frame and from it drives the light's intensity and range, the layered sphere, the core fade
 * and the area effects. Only the ZDO owner writes lasting changes and destroys the object, when
 * its lifetime ends or a break animation finishes. The static spawn methods instantiate the prefab
 * built by CreatePrefab and write the first keys. While the light is carried, UpdateCarry on the
 * owner keeps it above the holder through Follow. Energy set by pour and reduce RPCs feeds back
 * into the drawn radius, and reaching zero or being dispelled starts the shared CircleBreak.
 */
using System;
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;
using static RuneOfLight.RuneOfLightPlugin;

namespace RuneOfLight
{
    /// <summary>
    /// Lekki statyczny punkt światła postawiony magią – ZNetView + Light + nakładka
    /// poświaty ParticleSystem. Czas życia liczony z timestampu ZDO.
    /// 4 koncentryczne warstwy materii + kula z pionowym gradientem koloru światła.
    /// </summary>
    public class RuneLight : MonoBehaviour
    {
        /// <summary>
        /// ZDO keys for the 627 light variant. The extended and preview flags are honoured only
        /// when the concept flag is also set, as Read627 enforces.
        /// </summary>
        internal const string ZConcept627 = "rol_concept627";
        internal const string ZExtended627 = "rol_extended627";
        internal const string ZPreview627 = "rol_preview627";
        /// <summary>
        /// Local mirrors of the 627 flags. Read627 refreshes them from the ZDO on every Update, and
        /// FinalizePreview627 also clears Preview627 directly.
        /// </summary>
        internal bool Concept627;
        internal bool Preview627;
        private bool _extended627;
        // Klucze ZDO – czytane/zapisywane przez sieć.
        public const string ZRadius = "rol_radius";
        /// <summary>
        /// Duration is stored as float seconds. The lifetime end is start + duration, measured
        /// against network time so that every client agrees on it.
        /// </summary>
        public const string ZDuration = "rol_duration";
        /// <summary>
        /// Start time is ZNet time in seconds × 1000, stored as a long. A value of 0 means the
        /// light has no valid start, and Update then hides it without destroying it.
        /// </summary>
        public const string ZStartMs = "rol_start_ms";
        public const string ZPuddle = "rol_puddle";
        public const string ZLevel = "rol_level";
        public const string ZOwnerPid = "rol_owner_pid";
        /// <summary>
        /// The dispel flag persists in the ZDO, so a client that loads the light later still sees
        /// it and starts the break animation in its own Update.
        /// </summary>
        public const string ZDispelled = "rol_dispelled";
        public const string RpcDispel = "RoL_Dispel";
        // Niesione światło podążające za graczem.
        public const string ZCarrier = "rol_carrier";
        // Sygnał, by zgasić niesione światło – wykona to Update właściciela ZDO.
        public const string ZDropPending = "rol_drop_pending";
        // Czas rozpadu światła przy rozproszeniu.
        public const float BreakSeconds = 0.45f;
        /// <summary>
        /// The light ramps from 0 to full over the first 0.6 s of elapsed time. FinalizePreview627
        /// backdates the start by exactly this amount, so a finalized preview does not fade in a
        /// second time.
        /// </summary>
        private const float FadeInSeconds = 0.6f;

        /// <summary>
        /// These arrays are indexed 0..LayerCount-1 and filled in Awake from the children
        /// Layer0..Layer3. An entry stays null when its child or renderer is missing, and every
        /// loop skips such entries. _layerMats holds per-instance material copies, which OnDestroy
        /// releases.
        /// </summary>
        private readonly Transform[] _layers = new Transform[LayerCount];
        private readonly Renderer[] _layerRenderers = new Renderer[LayerCount];
        private readonly Material[] _layerMats = new Material[LayerCount];

        private ZNetView _nview;
        private Light _light;
        private ParticleSystem _orb;
        /// <summary>
        /// A random offset from 0 to 100 for the Perlin flicker and the sine bobbing, so lights
        /// placed together do not pulse in step.
        /// </summary>
        private float _seed;
        /// <summary>
        /// Makes sure emission is stopped only once, whether near the end of life or when a break
        /// starts.
        /// </summary>
        private bool _orbStopped;
        private MagiaRuniczna.CircleBreak _breakObj;
        internal bool IsActive { get; private set; }
        internal int Level { get; private set; }
        internal float Radius { get; private set; }
        internal bool Puddle { get; private set; }
        internal Vector3 Center => transform.position;
        /// <summary>
        /// The CircleBreak is created lazily on first access, with the dispel RPC name, the ZDO
        /// flag key, the duration, the permission check and OnBreak as its callback. Awake touches
        /// it first to register its RPC, so Request, Begin and Active all act on one instance.
        /// </summary>
        private MagiaRuniczna.CircleBreak Break => _breakObj ?? (_breakObj =
            new MagiaRuniczna.CircleBreak(RpcDispel, ZDispelled, BreakSeconds,
                CanBeDispelledBy, OnBreak, "RuneLight.OnBreak"));
        internal bool IsDispelling => Break.Active;
        private LightAreaFx _area;
        /// <summary>
        /// The intensity from the last normal Update. UpdateBreak uses it as the starting
        /// brightness for its flash-and-fade curve.
        /// </summary>
        private float _lastIntensity;
        private RuneOrb _core;
        private AudioSource _ambient;
        private bool _chimeDone;

        // Energia światła (napełnianie i redukcja).
        private const string ZEnergy628 = "rol_energy628";
        /// <summary>
        /// The max-radius key holds the radius reached at full energy. Until EnergyTick628 writes
        /// it, MaxRadius628 falls back to the plain radius.
        /// </summary>
        private const string ZMaxRadius628 = "rol_maxradius628";
        private MagiaRuniczna.CirclePour _pour628;
        /// <summary>
        /// _energy628 is this client's copy of the stored energy. _visual628 is the energy as a
        /// fraction of capacity and multiplies the overall fade. It starts at 1, so a light without
        /// energy data draws at full strength.
        /// </summary>
        private float _energy628;
        private float _visual628 = 1f;
        /// <summary>
        /// Per-sender state for the reduce RPC, keyed by sender peer id: the time of the last
        /// accepted call, the time the hold started and the energy at hold start. All three entries
        /// are dropped after a gap of more than 1 s, or when the energy reaches zero.
        /// </summary>
        private readonly Dictionary<long, float> _reduceAt628 = new Dictionary<long, float>();
        private readonly Dictionary<long, float> _reduceStart628 = new Dictionary<long, float>();
        private readonly Dictionary<long, float> _reduceE0628 = new Dictionary<long, float>();

        /// <summary>
        /// Finalized 627 lights spawned by this client. Entries for invalid views are pruned on
        /// each add.
        /// </summary>
        private static readonly List<ZNetView> s_conceptLights627 = new List<ZNetView>();
        /// <summary>
        /// Every live instance in the scene: added in Awake and removed in OnDestroy.
        /// </summary>
        internal static readonly List<RuneLight> s_all = new List<RuneLight>();
        /// <summary>
        /// Lights placed by Spawn on this client, oldest first, used to enforce the per-player cap.
        /// </summary>
        private static readonly List<ZNetView> s_myLights = new List<ZNetView>();

        /// <summary>
        /// Preview and extended read as false unless the concept flag is set, so stale flags on a
        /// plain light have no effect.
        /// </summary>
        private void Read627(ZDO z)
        {
            Concept627 = z.GetBool(ZConcept627, false);
            Preview627 = Concept627 && z.GetBool(ZPreview627, false);
            _extended627 = Concept627 && z.GetBool(ZExtended627, false);
        }

        private void Register627()
        {
            if (_nview == null) return;
            // This handler exists on every peer, but only the ZDO owner acts on it. The sender
            // must control pid, pid must be the current carrier, and the identity check against
            // this light's position, with a 16 m argument, must pass.
            _nview.Register<long>("RoL_Extend627", (sender, pid) =>
            {
                if (!_nview.IsValid() || !_nview.IsOwner() || !Concept627 || CarrierPid != pid) return;
                if (!MagiaRuniczna.MagiaPeerIdentity.ControlsCharacter(sender, pid) ||
                    !MagiaRuniczna.MagiaPeerIdentity.Matches(sender, pid, transform.position, 16f)) return;
                // The flag is written both to the ZDO, for other clients, and to the local field,
                // so it takes effect before the next Read627.
                _nview.GetZDO().Set(ZExtended627, true);
                _extended627 = true;
            });
        }

        /// <summary>
        /// All lights must be active and not dispelling. A concept light counts only once it is
        /// extended. Other lights count when they are not carried and their level is at least
        /// minLevel; for example, a level 3 light on the ground with minLevel 2 qualifies.
        /// </summary>
        internal bool Deterrent627(int minLevel) =>
            IsActive && !IsDispelling &&
            (Concept627 ? _extended627 : !IsCarried && Level >= minLevel);

        internal static RuneLight Spawn627(Vector3 at, float radius, float seconds,
            int level, bool carried, bool extended, bool preview)
        {
            // Returns null when there is no living local player, no network, no prefab, or when
            // the hand limit would be exceeded.
            var p = Player.m_localPlayer;
            if (p == null || p.IsDead() || ZNet.instance == null || LightPrefab == null)
                return null;
            if (!CanCreateHand628(p.GetPlayerID()))
                return null;
            var go = UnityEngine.Object.Instantiate(LightPrefab, at, Quaternion.identity);
            var nv = go.GetComponent<ZNetView>();
            // If the new view is not valid and owned by this client, the object is removed and
            // null is returned. ZNetScene handles the removal when a ZDO exists; otherwise a plain
            // Destroy is used.
            if (nv == null || !nv.IsValid() || !nv.IsOwner())
            {
                if (nv != null && nv.IsValid()) ZNetScene.instance.Destroy(go);
                else UnityEngine.Object.Destroy(go);
                return null;
            }
            // All keys are written right after instantiation, so the first Update sees a complete
            // record. The carrier is the local player id, or 0 when the light is not carried.
            var z = nv.GetZDO();
            z.Set(ZConcept627, true);
            z.Set(ZExtended627, extended);
            z.Set(ZPreview627, preview);
            z.Set(ZRadius, radius);
            z.Set(ZDuration, seconds);
            z.Set(ZLevel, level);
            z.Set(ZStartMs, (long)(ZNet.instance.GetTimeSeconds() * 1000.0));
            z.Set(ZOwnerPid, p.GetPlayerID());
            z.Set(ZCarrier, carried ? p.GetPlayerID() : 0L);
            var rl = go.GetComponent<RuneLight>();
            // Reads the flags immediately, so the caller sees Concept627 and Preview627 without
            // waiting for the next Update.
            rl.Read627(z);
            if (carried) { LocalCarried = rl; LocalCarriedSince = Time.time; }
            // Previews are not tracked; FinalizePreview627 tracks them once they become real
            // lights.
            if (!preview) Track627(nv);
            return rl;
        }

        private static void Track627(ZNetView nv)
        {
            // Destroyed or invalid views are pruned first, and the Contains check keeps each view
            // in the list at most once.
            s_conceptLights627.RemoveAll(v => v == null || !v.IsValid());
            if (!s_conceptLights627.Contains(nv)) s_conceptLights627.Add(nv);
        }

        internal void RefreshPreview627(float radius, bool extended)
        {
            // Runs only on the owner while the light is a preview. Callers are expected to call it
            // repeatedly to keep the preview alive.
            if (!Preview627 || !_nview.IsOwner() || ZNet.instance == null) return;
            var z = _nview.GetZDO();
            z.Set(ZRadius, radius);
            z.Set(ZExtended627, extended);
            _extended627 = extended;
            // The duration is reset to elapsed + 2 s, so the preview always has about 2 s left.
            // For example, a preview started 10 s ago gets duration 12. If the refreshes stop, the
            // owner's Update destroys the preview when those 2 s run out.
            float elapsed = Mathf.Max(0f, (float)(ZNet.instance.GetTimeSeconds() - z.GetLong(ZStartMs, 0L) / 1000.0));
            z.Set(ZDuration, elapsed + 2f);
        }

        internal bool FinalizePreview627(float radius, float seconds, bool extended)
        {
            var p = Player.m_localPlayer;
            // Only the owner who is also the carrier can finalize. On any failed check the method
            // returns false and leaves the preview untouched.
            if (p == null || !Preview627 || !_nview.IsOwner() || CarrierPid != p.GetPlayerID()) return false;
            if (!CanCreateHand628(p.GetPlayerID())) return false;
            var z = _nview.GetZDO();
            z.Set(ZPreview627, false);
            Preview627 = false;
            z.Set(ZExtended627, extended);
            _extended627 = extended;
            z.Set(ZRadius, radius);
            // Duration is increased by FadeInSeconds and the start is moved back by the same
            // amount. With seconds = 60, the duration becomes 60.6 and elapsed is already 0.6, so
            // fadeIn is 1 and exactly 60 s remain.
            z.Set(ZDuration, seconds + FadeInSeconds);
            z.Set(ZStartMs, (long)((ZNet.instance.GetTimeSeconds() - FadeInSeconds) * 1000.0));
            Track627(_nview);
            return true;
        }

        internal void RemovePreview627()
        {
            // Only the owner of a live preview removes it. LocalCarried is cleared first so
            // nothing keeps referring to the destroyed light.
            if (_nview != null && _nview.IsValid() && _nview.IsOwner() && Preview627)
            {
                if (LocalCarried == this) LocalCarried = null;
                ZNetScene.instance.Destroy(gameObject);
            }
        }

        internal void Extend627()
        {
            var p = Player.m_localPlayer;
            // Only the local carrier of a finalized concept light sends the request. The
            // owner-side handler in Register627 re-validates it and applies the flag.
            if (Concept627 && !Preview627 && p != null && CarrierPid == p.GetPlayerID() && _nview.IsValid())
                _nview.InvokeRPC("RoL_Extend627", p.GetPlayerID());
        }

        internal void NudgeHeight627(int notch)
        {
            var p = Player.m_localPlayer;
            // Restricted to the owner who is also the caster, and only when CanNudgeSize allows
            // it.
            if (p == null || !CanNudgeSize() || !_nview.IsOwner() || OwnerPid != p.GetPlayerID()) return;
            UnityEngine.RaycastHit hit;
            // The ray starts 0.05 m above the light, so a light resting on a surface still hits
            // that surface. It searches down 12 m; with no hit, the light is left unchanged.
            if (!Physics.Raycast(transform.position + Vector3.up * 0.05f, Vector3.down,
                out hit, 12f, LayerMask.GetMask("Default", "static_solid", "piece", "terrain", "vehicle"),
                QueryTriggerInteraction.Ignore)) return;
            float current = transform.position.y - hit.point.y;
            // The height above the hit changes in 0.25 m steps and is clamped to 0.05..4 m. For
            // example, 1.0 m with notch +1 becomes 1.25 m, and 3.9 m with +1 becomes 4.0 m. Only
            // position is synced (see CreatePrefab), so moving the transform is enough.
            float updated = Mathf.Clamp(current + notch * 0.25f, 0.05f, 4f);
            transform.position += Vector3.up * (updated - current);
        }

        internal long OwnerPid
        {
            get
            {
                // Returns 0 when the view is gone or the key was never written. SpawnPuddle and
                // Spawn skip the key when there is no local player.
                if (_nview == null || !_nview.IsValid()) return 0;
                return _nview.GetZDO().GetLong(ZOwnerPid, 0L);
            }
        }

        internal long CarrierPid
        {
            get
            {
                // A carrier of 0 means the light is not carried. UpdateCarry and ExtinguishOwned
                // reset the key to 0 when the light is dropped.
                if (_nview == null || !_nview.IsValid()) return 0;
                return _nview.GetZDO().GetLong(ZCarrier, 0L);
            }
        }

        internal bool IsCarried => CarrierPid != 0L;

        /// <summary>
        /// Must match the lengths of s_layerDiameters and s_layerAlpha and the number of Layer
        /// children AddLayeredOrb creates.
        /// </summary>
        public const int LayerCount = 4;
        /// <summary>
        /// Stays null when the prefab has no OrbLayers child or layers are turned off in config.
        /// UpdateLayers and UpdateBreak then skip all layer work.
        /// </summary>
        private Transform _layersRoot;
        /// <summary>Osłabienie reflektora głównego.</summary>
        internal const float MainSoftness = 0.85f;
        /// <summary>Niesione światło: reflektor główny wyraźnie przyciszony.</summary>
        internal const float CarriedMainSoftness = 0.70f;
        /// <summary>Światło niesione przez lokalnego gracza.</summary>
        internal static RuneLight LocalCarried;

        // Przezroczysty shader sprawdzony w tej instalacji – wynik trzymany w cache.
        internal static Shader FindTransparentShader(out string name)
        {
            // The first successful lookup is cached for the whole process. If no shader is found,
            // the cache stays null and the full search repeats on the next call.
            if (s_cachedShader != null) { name = s_cachedShaderName; return s_cachedShader; }
            s_cachedShader = FindTransparentShaderUncached(out s_cachedShaderName);
            name = s_cachedShaderName;
            return s_cachedShader;
        }

        private static Shader FindTransparentShaderUncached(out string name)
        {
            // Candidates are tried in order, and the first one that exists and is supported wins.
            // An exception from Shader.Find is logged and that candidate is skipped.
            foreach (var cand in new[] { "Sprites/Default", "UI/Default",
                "Legacy Shaders/Particles/Alpha Blended", "Particles/Standard Unlit",
                "Unlit/Transparent" })
            {
                Shader sh = null;
                try { sh = Shader.Find(cand); } catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("RuneLight.FindTransparentShaderUncached#1", ex); }
                if (sh != null && sh.isSupported) { name = cand; return sh; }
            }
            string src;
            // As a fallback, uses the shader of the spark template's particle material. The
            // reported name is prefixed so logs show it came from a game prefab.
            var tmpl = FindSparkTemplate(out src);
            var vr = tmpl ? tmpl.GetComponent<ParticleSystemRenderer>() : null;
            if (vr != null && vr.sharedMaterial != null && vr.sharedMaterial.shader != null)
            { name = "vanilla:" + vr.sharedMaterial.shader.name + " (" + src + ")";
                return vr.sharedMaterial.shader; }
            name = null;
            return null;
        }

        private static Shader s_cachedShader;
        private static string s_cachedShaderName;
        /// <summary>
        /// The gradient sphere is built once by GetSphereMesh and shared by all layers of all
        /// lights.
        /// </summary>
        private static Mesh s_sphereMesh;

        // 4 koncentryczne warstwy wokół kuli iskier.
        private static readonly float[] s_layerDiameters = { 0.22f, 0.32f, 0.43f, 0.56f };
        /// <summary>
        /// Index i of both arrays belongs to Layer i, from the innermost (0.22 at alpha 0.30) to
        /// the outermost (0.56 at alpha 0.07). Larger shells are fainter.
        /// </summary>
        private static readonly float[] s_layerAlpha = { 0.30f, 0.18f, 0.11f, 0.07f };
        private static readonly Color s_layerColor = new Color(1f, 0.80f, 0.52f, 1f);

        private static void AddLayeredOrb(Transform parent)
        {
            // Without a usable transparent shader, the method logs a warning and skips the layers.
            // The light and the sparks are built by other steps and are not affected.
            var shader = FindTransparentShader(out string shName);
            if (shader == null)
            {
                Log.LogWarning("Brak przezroczystego shadera – kula warstw wyłączona (światło i iskry działają)."); return;
            }
            var orbRoot = new GameObject("OrbLayers"); orbRoot.transform.SetParent(parent, false);
            var sphere = GetSphereMesh();
            for (int i = 0; i < LayerCount; i++)
            {
                // The names OrbLayers and Layer0..3 are exactly what Awake looks up on each
                // instance, so renaming them here breaks the layer animation.
                var ly = new GameObject("Layer" + i); ly.transform.SetParent(orbRoot.transform, false);
                ly.transform.localScale = Vector3.one * s_layerDiameters[i];
                ly.AddComponent<MeshFilter>().sharedMesh = sphere;
                var mr = (Renderer)ly.AddComponent<MeshRenderer>();
                var m = new Material(shader) { name = "RuneOfLight_Layer" + i };
                // A white texture is assigned so that shaders sampling _MainTex show the tint
                // colour unchanged.
                if (m.HasProperty("_MainTex")) m.mainTexture = Texture2D.whiteTexture;
                var c = s_layerColor; c.a = s_layerAlpha[i]; SetMatColor(m, c);
                // Transparent objects render in queue order, so the inner layer (3010) is drawn
                // before the outer shells (up to 3013).
                m.renderQueue = 3010 + i;
                mr.sharedMaterial = m;
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                mr.receiveShadows = false; mr.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
                mr.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
                // Renderers start disabled; UpdateLayers enables each one only once its alpha
                // rises above 0.002.
                mr.enabled = false;
            }
            Log.LogInfo("Kula " + LayerCount + " warstw utworzona, shader: " + shName);
        }

        private static void AddOrb(Transform parent)
        {
            // Without a torch or fire spark template from the game assets, the light is built with
            // no spark orb.
            var template = FindSparkTemplate(out string src);
            if (template == null) { Log.LogInfo("Nie znaleziono wzorca iskier w zasobach gry – światło bez kuli."); return; }

            var orb = UnityEngine.Object.Instantiate(template.gameObject, parent, false);
            orb.name = "Orb";
            orb.transform.localPosition = Vector3.zero;
            orb.transform.localRotation = Quaternion.identity;
            orb.transform.localScale = Vector3.one;
            // Children are destroyed from the last index down, because DestroyImmediate shifts the
            // indices of the remaining children.
            for (int i = orb.transform.childCount - 1; i >= 0; i--)
                UnityEngine.Object.DestroyImmediate(orb.transform.GetChild(i).gameObject);
            // Keeps only the transform, the particle system and its renderer, so scripts, lights
            // or audio on the template are not carried into the clone.
            foreach (var comp in orb.GetComponents<Component>())
                if (!(comp is Transform) && !(comp is ParticleSystem) && !(comp is ParticleSystemRenderer))
                    UnityEngine.Object.DestroyImmediate(comp);

            var ps = orb.GetComponent<ParticleSystem>();
            var main = ps.main;
            // The template is reconfigured as a steady loop: up to 22 particles emitted at 7 per
            // second, living 1.2–2.2 s and drifting slowly upward through the small negative
            // gravity.
            main.loop = true; main.playOnAwake = true; main.duration = 2f;
            main.startDelay = 0f; main.prewarm = false;
            main.startLifetime = new ParticleSystem.MinMaxCurve(1.2f, 2.2f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.02f, 0.12f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.04f, 0.10f);
            main.startColor = new ParticleSystem.MinMaxGradient(
                new Color(1f, 0.86f, 0.6f, 0.85f), new Color(1f, 0.7f, 0.35f, 0.6f));
            main.gravityModifier = -0.02f;
            main.maxParticles = 22;
            // Local simulation keeps the sparks around the light while it moves with a carrier.
            // Hierarchy scaling lets parent scale affect them.
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;

            var emission = ps.emission; emission.enabled = true;
            emission.rateOverTime = 7f; emission.rateOverDistance = 0f;
            // An empty burst array clears any bursts the template had, so emission is continuous
            // only.
            emission.SetBursts(new ParticleSystem.Burst[0]);

            var shape = ps.shape; shape.enabled = true; shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.18f; shape.radiusThickness = 1f;
            shape.position = Vector3.zero; shape.rotation = Vector3.zero; shape.scale = Vector3.one;

            var col = ps.colorOverLifetime; col.enabled = true;
            var g = new Gradient();
            // Alpha goes from 0 up to full by a quarter of each particle's life and back to 0 at
            // its end, so sparks neither pop in nor pop out.
            g.SetKeys(new GradientColorKey[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                      new GradientAlphaKey[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.25f), new GradientAlphaKey(0f, 1f) });
            col.color = new ParticleSystem.MinMaxGradient(g);

            // Modules the template may have enabled are switched off. Only shape, colour over
            // lifetime and a light noise drift remain active.
            var sub = ps.subEmitters; sub.enabled = false;
            var trails = ps.trails; trails.enabled = false;
            var coll = ps.collision; coll.enabled = false;
            var lig = ps.lights; lig.enabled = false;
            var vel = ps.velocityOverLifetime; vel.enabled = false;
            var fo = ps.forceOverLifetime; fo.enabled = false;
            var lv = ps.limitVelocityOverLifetime; lv.enabled = false;
            var iv = ps.inheritVelocity; iv.enabled = false;
            var ef = ps.externalForces; ef.enabled = false;
            var szl = ps.sizeOverLifetime; szl.enabled = false;
            var noise = ps.noise; noise.enabled = true;
            noise.strength = 0.15f; noise.frequency = 0.5f;

            var r = orb.GetComponent<ParticleSystemRenderer>();
            r.renderMode = ParticleSystemRenderMode.Billboard;
            r.trailMaterial = null;
            // Caps each billboard's on-screen size, so sparks stay small when the camera is close.
            r.maxParticleSize = 0.05f;

            Log.LogInfo("Kula iskier utworzona na bazie: " + src);
        }

        /// <summary>
        /// Time.time when the local player started carrying. The initial -999 reads as long ago.
        /// </summary>
        internal static float LocalCarriedSince = -999f;
        // Zmiękcza kolor światła w stronę ciepłej bieli.
        internal static Color Soften(Color c, float k)
        {
            // The colour is lerped toward warm white with k clamped to 0..1, and alpha is
            // preserved. For example, pure blue with k = 0.35 becomes roughly (0.35, 0.34, 0.97).
            var warm = new Color(1f, 0.97f, 0.92f, c.a);
            return Color.Lerp(c, warm, Mathf.Clamp01(k));
        }

        internal static void SetMatColor(Material m, Color c)
        {
            if (m == null) return;
            // All three common colour property names are set when present, so the same call works
            // for whichever shader FindTransparentShader returned.
            if (m.HasProperty("_Color")) m.SetColor("_Color", c);
            if (m.HasProperty("_TintColor")) m.SetColor("_TintColor", c);
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", c);
        }

        // Siatka kuli z pionowym gradientem koloru wierzchołków (ciemny dół, jasna góra).
        internal static Mesh GetSphereMesh()
        {
            // Copies the primitive sphere's mesh, then destroys the temporary primitive. The copy
            // is cached for all later calls.
            if (s_sphereMesh != null) return s_sphereMesh;
            var tmp = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            var mesh = UnityEngine.Object.Instantiate(tmp.GetComponent<MeshFilter>().sharedMesh);
            mesh.name = "RuneOfLight_Sphere";
            var verts = mesh.vertices;
            var colors = new Color[verts.Length];
            float minY = float.MaxValue, maxY = float.MinValue;
            for (int i = 0; i < verts.Length; i++)
            {
                if (verts[i].y < minY) minY = verts[i].y;
                if (verts[i].y > maxY) maxY = verts[i].y;
            }
            // The height is floored at 0.0001 so that t cannot divide by zero on a degenerate
            // mesh.
            float height = Mathf.Max(0.0001f, maxY - minY);
            for (int i = 0; i < verts.Length; i++)
            {
                // The weight is t² with t from 0 at the bottom to 1 at the top, so the dark tint
                // dominates the lower half. At t = 0.5 the weight is 0.25, giving about (0.415,
                // 0.37, 0.31).
                float t = (verts[i].y - minY) / height;
                colors[i] = Color.Lerp(new Color(0.22f, 0.16f, 0.08f, 1f), Color.white, t * t);
            }
            mesh.colors = colors;
            UnityEngine.Object.DestroyImmediate(tmp);
            s_sphereMesh = mesh;
            return mesh;
        }

        // Wzorzec iskier z pochodni i ognisk gry.
        private static ParticleSystem FindSparkTemplate(out string source)
        {
            // The outer loop is over keys, so a "spark" system in any listed prefab beats an
            // "ember" one. Within a key, prefabs are tried in listed order. Inactive children are
            // included, and names are compared case-insensitively.
            string[] prefabs = { "piece_groundtorch_wood", "piece_groundtorch", "piece_walltorch",
                "fire_pit", "piece_brazierfloor01", "Torch" };
            foreach (var key in new[] { "spark", "ember" })
                foreach (var prefabName in prefabs)
                {
                    var prefab = PrefabManager.Cache.GetPrefab<GameObject>(prefabName);
                    if (prefab == null) continue;
                    foreach (var ps in prefab.GetComponentsInChildren<ParticleSystem>(true))
                        if (ps.gameObject.name.ToLowerInvariant().Contains(key) &&
                            ps.GetComponent<ParticleSystemRenderer>() != null)
                        {
                            source = prefabName + "/" + ps.gameObject.name;
                            return ps;
                        }
                }
            source = null;
            return null;
        }

        private void Awake()
        {
            // Runs on every client's instance, not only the owner's.
            MagiaRuniczna.MagiaRuneFx.Attach(this, MagiaRuniczna.MagiaRuneId.Light, null, 0);
            s_all.Add(this);
            _nview = GetComponent<ZNetView>();
            _light = GetComponentInChildren<Light>(true);
            _orb = GetComponentInChildren<ParticleSystem>(true);
            _seed = UnityEngine.Random.value * 100f;
            // Rejestracja RPC.
            if (_nview != null) { Break.Register(_nview); Register627(); Register628(); }
            // Intensity starts at 0, so nothing shows until Update computes the fade.
            if (_light != null) { _light.intensity = 0f; _light.color = LightColor.Value;
                _light.shadows = RuneOfLightPlugin.LightShadows.Value ? UnityEngine.LightShadows.Soft : UnityEngine.LightShadows.None; }
            // Area effects are optional. A construction failure is logged and _area stays null,
            // and every later use is null-checked.
            try { _area = new LightAreaFx(transform, _orb); }
            catch (Exception e) { Log.LogWarning("Efekty obszaru światła pominięte: " + e.Message); _area = null; }
            if (_orb != null && !ShowOrb.Value) _orb.gameObject.SetActive(false);
            _core = GetComponentInChildren<RuneOrb>(true);
            // The core starts fully faded out; Update raises it with the fade.
            if (_core != null) { _core.MakeUnique(); _core.SetFade(0f); }
            try { _ambient = null; }
            catch (Exception e) { Log.LogWarning("Dźwięk światła pominięty: " + e.Message); _ambient = null; }
            _layersRoot = transform.Find("OrbLayers");
            if (_layersRoot != null)
            {
                // When layers are turned off in config, the root is deactivated and nulled.
                // Otherwise Renderer.material gives each layer its own material copy, so per-light
                // alpha changes do not leak into other lights.
                if (!ShowLayeredOrb.Value) { _layersRoot.gameObject.SetActive(false); _layersRoot = null; }
                else
                    for (int i = 0; i < LayerCount; i++)
                    {
                        var ly = _layersRoot.Find("Layer" + i); if (ly == null) continue;
                        _layers[i] = ly; _layerRenderers[i] = ly.GetComponent<Renderer>();
                        if (_layerRenderers[i] != null) { _layerMats[i] = _layerRenderers[i].material; _layerRenderers[i].enabled = false; }
                    }
            }
        }

        private void OnDestroy()
        {
            // Unregisters from the static list and the circle registry (keyed by instance id, the
            // same key Update upserts with). It also clears LocalCarried and releases the material
            // copies made in Awake.
            s_all.Remove(this);
            try { MagiaRuniczna.RuneCircleCore.Remove(GetInstanceID()); }
            catch (Exception e) { MagiaRuniczna.MagiaLog.Site("RuneLight.OnDestroy#1", e); }
            if (LocalCarried == this) LocalCarried = null;
            try { _area?.Destroy(); } catch (Exception e) { MagiaRuniczna.MagiaLog.Site("RuneLight.OnDestroy#2", e); }
            for (int i = 0; i < LayerCount; i++) if (_layerMats[i] != null) Destroy(_layerMats[i]);
        }

        private void Update()
        {
            // IsActive is cleared first, so every early return below leaves the light reported as
            // inactive.
            IsActive = false;
            if (_nview == null || !_nview.IsValid() || ZNet.instance == null) return;
            var z = _nview.GetZDO();
            // The flags are re-read every frame because another peer may change them through the
            // ZDO.
            Read627(z);

            // Rozproszenie zapisane w ZDO widzą też pozostali klienci.
            if (!Break.Active && z.GetBool(ZDispelled)) StartBreak();
            // While breaking, only the break animation runs. Lifetime, energy and carrying are
            // skipped.
            if (Break.Active)
            { UpdateBreak(); return; }

            float fullRadius = z.GetFloat(ZRadius, 0f);
            // Once energy data exists, the stored radius is replaced by the radius derived from
            // energy.
            EnergyTick628(z, ref fullRadius);
            Puddle = z.GetBool(ZPuddle, false);
            float duration = z.GetFloat(ZDuration, 0f);
            long startMs = z.GetLong(ZStartMs, 0L);

            // Missing data only hides the light; destruction happens only on expiry or at the end
            // of a break.
            if (fullRadius <= 0f || duration <= 0f || startMs == 0L)
            {
                if (_light) _light.enabled = false;
                _area?.Hide();
                _core?.SetFade(0f);
                if (_ambient) _ambient.volume = 0f;
                UpdateLayers(0f, 1f, 1f, false);
                return;
            }

            double elapsed = ZNet.instance.GetTimeSeconds() - startMs / 1000.0;
            // On expiry every client hides the visuals, but only the ZDO owner destroys the
            // networked object.
            if (elapsed >= duration)
            {
                if (_light) _light.enabled = false;
                _area?.Hide();
                _core?.SetFade(0f);
                if (_ambient) _ambient.volume = 0f;
                UpdateLayers(0f, duration, 0f, false);
                if (_nview.IsOwner() && ZNetScene.instance != null)
                    ZNetScene.instance.Destroy(gameObject);
                return;
            }
            float remaining = (float)(duration - elapsed);
            // UpdateCarry can extinguish the light and start a break on the owner, which is why
            // the break check is repeated right after it.
            bool carried = UpdateCarry(z);
            if (Break.Active)
            { UpdateBreak(); return; }
            // Stays false while elapsed is negative, that is, while the stored start lies in the
            // future.
            IsActive = elapsed >= 0.0;
            // A carried non-concept light uses the reduced radius from CarriedRadiusFor; concept
            // lights keep their full radius.
            float radius = carried && !Concept627 ? RuneOfLightPlugin.CarriedRadiusFor(fullRadius) : fullRadius;
            Radius = radius;
            // Previews are kept out of the circle registry. Other lights are upserted every frame
            // with their current position, radius and active state.
            try { if (Preview627) MagiaRuniczna.RuneCircleCore.Remove(GetInstanceID());
                else MagiaRuniczna.RuneCircleCore.Upsert(MagiaRuniczna.RuneCircleCore.CircleKind.Light,
                GetInstanceID(), transform.position, Radius, IsActive, transform.position.y); }
            catch (Exception e) { MagiaRuniczna.MagiaLog.Site("RuneOfLight/RuneLight.Update#1", e); }
            Level = z.GetInt(ZLevel, 1);
            float fadeOut = Mathf.Max(0f, FadeOutSeconds.Value);
            // fadeIn rises from 0 to 1 over 0.6 s. The fade-out scale is remaining /
            // FadeOutSeconds, clamped. For example, with fadeOut 3, remaining 1.5 and _visual628
            // 0.8, fade = 1 × 0.5 × 0.8 = 0.4. Previews skip the fade-out because their rolling
            // duration always looks nearly expired.
            float fadeIn = Mathf.Clamp01((float)elapsed / FadeInSeconds);
            float fadeOutScale = fadeOut > 0f && !Preview627 ? Mathf.Clamp01(remaining / fadeOut) : 1f;
            float fade = fadeIn * fadeOutScale * _visual628;

            // A slow Perlin wobble of roughly ±3% around 1, offset per light by the seed.
            float flicker = 1f + (Mathf.PerlinNoise(_seed, Time.time * 0.8f) - 0.5f) * 0.06f;

            if (_light)
            {
                _light.transform.localPosition = Vector3.zero;
                // Zasięg/twardość cienia zależy od wysokości nad podłożem.
                float hAbove = _area != null ? _area.HeightAboveGround : 0.6f;
                // Powyżej 2,5 m nad podłożem reflektor słabnie.
                float htLoss = hAbove > 2.5f ? Mathf.Lerp(1f, 0.40f, Mathf.InverseLerp(2.5f, 8f, hAbove)) : 1f;
                // Shadows of the soft type are used only when enabled in config, with the light
                // under 3 m above ground and not carried. htLoss is 1 up to 2.5 m and falls
                // linearly to 0.4 at 8 m; for example, it is 0.7 at 5.25 m.
                bool hardShadow = RuneOfLightPlugin.LightShadows.Value && hAbove < 3f && !carried;
                _light.shadows = hardShadow ? UnityEngine.LightShadows.Soft : UnityEngine.LightShadows.None;
                _light.enabled = fade > 0.001f;
                // Example: radius 6, multiplier 1, not carried, htLoss 0.7 gives 6 × 1 × 1 ×
                // lerp(1, 0.85, 0.3) ≈ 5.73 m. A multiplier below 1 is treated as 1.
                _light.range = radius
                               * Mathf.Max(1f, LightRangeMultiplier.Value)
                               * (carried ? 1.5f : 1f)
                               * Mathf.Lerp(1f, MainSoftness, 1f - htLoss);
                _light.intensity = IntensityFor(Level) * IntensityMultiplier.Value
                                   * LightConditions.Multiplier * fade * flicker
                                   * (carried ? CarriedMainSoftness : MainSoftness) * htLoss;
                // The result of the intensity product is capped at 2.4, or 1.6 while carried,
                // whatever the level and multipliers.
                _light.intensity = Mathf.Min(_light.intensity, carried ? 1.6f : 2.4f);
                _lastIntensity = _light.intensity;
                // A carried light is softened further toward warm white (0.5 instead of 0.35).
                _light.color = Soften(LightColor.Value, carried ? 0.5f : 0.35f);
            }

            if (Puddle)
            {
                // A puddle shows no layers and no area effects, only a small core at scale 0.07.
                if (_layersRoot != null) _layersRoot.gameObject.SetActive(false);
                _area?.Hide();
                if (_core != null) _core.transform.localScale = Vector3.one * 0.07f;
                _core?.SetFade(fade);
            }
            else
            {
                // Previews pass fixed values of 1 and 1, so their layers do not track the rolling
                // expiry. Layers 0..3 then sit at alpha 1, 0.75, 0.5 and 0.25, times fadeIn.
                UpdateLayers(
                    Preview627 ? 1f : remaining,
                    Preview627 ? 1f : duration,
                    fadeIn * _visual628,
                    true);
                _core?.SetFade(fade);
                // If Tick throws once, area effects are hidden and disabled for the rest of this
                // instance's life.
                if (_area != null)
                    try { _area.Tick(radius, fade,
                        RuneOfLightPlugin.IntensityFor(Level), carried); }
                    catch (Exception e)
                    { Log.LogWarning("Efekty obszaru wyłączone: " + e.Message);
                      _area.Hide(); _area = null; }
            }
            if (_ambient != null) _ambient.volume = (Puddle ? 0.12f : 0.38f) * RuneSounds.Volume * fade;

            // Jednorazowy dźwięk rzucenia w pierwszej sekundzie życia światła.
            if (!_chimeDone && !Puddle)
            {
                // The chime is decided only once. It plays only if the light is first seen within
                // its first second, so clients that load an older light stay silent. Puddles never
                // chime.
                _chimeDone = true;
                if (elapsed < 1.0)
                {
                    try { RuneSounds.PlayAt(RuneSounds.Kind.Cast, transform.position, 0.85f, 30f, 1f); }
                    catch (Exception e) { MagiaRuniczna.MagiaLog.Site("RuneOfLight/RuneLight.Update#2", e); }
                    try { RuneSounds.PlayAt(RuneSounds.Kind.Sparkle, transform.position, 0.45f, 22f, 1.1f); }
                    catch (Exception e) { MagiaRuniczna.MagiaLog.Site("RuneOfLight/RuneLight.Update#3", e); }
                }
            }
            else if (Puddle) _chimeDone = true;

            // Emisja kuli gaśnie niemal równo z końcem rysowania.
            if (_orb != null && !_orbStopped && !Preview627 &&
                remaining < Mathf.Max(1.5f, fadeOut * FadeInSeconds))
            {
                // The condition above stops emission when remaining < max(1.5, fadeOut × 0.6);
                // with fadeOut 3 that is 1.8 s. Particles living 1.2–2.2 s then die out about when
                // drawing ends. Previews never stop.
                _orb.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                _orbStopped = true;
            }
        }

        // ---- energia światła: napełnianie i redukcja ----
        internal float Capacity628 =>
            Mathf.Max(0.01f, RuneOfLightPlugin.ShotCostFor(_nview.GetZDO().GetInt(ZLevel, 1), 1f));

        /// <summary>
        /// Free room is capacity minus current energy, never negative. Capacity is the level's shot
        /// cost, floored at 0.01 so it stays positive.
        /// </summary>
        internal float Room628 => Mathf.Max(0f, Capacity628 - _energy628);

        /// <summary>
        /// Pouring and reducing are accepted only on a live, non-preview, active light that is not
        /// being dispelled.
        /// </summary>
        private bool Ready628 =>
            _nview != null && _nview.IsValid() && !Preview627 && !IsDispelling && IsActive;

        /// <summary>
        /// Built lazily. Poured values are clamped to capacity, the setter writes _energy628, and
        /// senders are checked by AuthorizePour628. Register628 touches it first to register its
        /// RPC.
        /// </summary>
        private MagiaRuniczna.CirclePour Pour628 => _pour628 ?? (_pour628 =
            new MagiaRuniczna.CirclePour("RoL_Pour628", ZEnergy628,
                v => Sowilo628Rules.Clamp(v, Capacity628),
                v => { _energy628 = v; },
                "RuneLight.Pour628",
                () => _energy628,
                AuthorizePour628));

        private bool AuthorizePour628(long sender)
        {
            // A sender is accepted if any player it controls passes the identity check against the
            // light centre, using the larger of 1 m and the max radius.
            if (!Ready628) return false;
            foreach (var p in Player.GetAllPlayers())
                if (p != null && MagiaRuniczna.MagiaPeerIdentity.ControlsCharacter(sender, p.GetPlayerID()) &&
                    MagiaRuniczna.MagiaPeerIdentity.Matches(sender, p.GetPlayerID(), Center, Mathf.Max(1f, MaxRadius628)))
                    return true;
            return false;
        }

        private float MaxRadius628 =>
            _nview.GetZDO().GetFloat(ZMaxRadius628, _nview.GetZDO().GetFloat(ZRadius, 0f));

        private void Register628()
        {
            // The pour RPC is registered before the reduce handler; both use this same view.
            if (_nview == null) return;
            Pour628.Register(_nview);
            _nview.Register<long, Vector3>("RoL_Reduce628", (sender, pid, direction) =>
            {
                // Only the owner of a ready light applies reductions, only when dispelling is
                // enabled in config, and only when the sender controls pid.
                if (!_nview.IsValid() || !_nview.IsOwner() || !Ready628 || !DispelEnabled.Value ||
                    !MagiaRuniczna.MagiaPeerIdentity.ControlsCharacter(sender, pid)) return;
                var p = Player.GetPlayer(pid);
                if (p == null || p.IsDead()) return;
                if (!Sowilo628Rules.InCone(0f, 0f, 0f, direction.x, direction.y, direction.z, 1f)) return;
                Vector3 toLight = Center - p.GetCenterPoint();
                // A carrier reducing its own carried light skips the 8 m targeting test. Every
                // other light must be targeted along the given direction.
                bool ownCarried = IsCarried && CarrierPid == pid;
                float reach = 8f;
                if (!ownCarried && !Sowilo628Rules.Targeted(toLight.x, toLight.y, toLight.z,
                        direction.x, direction.y, direction.z, reach))
                {
                    MagiaRuniczna.MagiaLog.Throttled("sowilo.red855s",
                        "Redukcja (0.40.855): właściciel światła odrzucił – poza celem (" + toLight.magnitude.ToString("0.0") + " m)",
                        3f, BepInEx.Logging.LogLevel.Info);
                    return;
                }
                Vector3 look = p.GetLookDir();
                // The direction must not point away from the player's horizontal look; a dot
                // product below -0.01 is rejected.
                if (direction.x * look.x + direction.z * look.z < -0.01f) return;

                float now = Time.time;
                if (_reduceAt628.TryGetValue(sender, out float last))
                {
                    // Calls within 0.1 s of the previous one are ignored. A gap of over 1 s ends
                    // the hold, and the next call starts a new one.
                    if (now - last < 0.1f) return;
                    if (now - last > 1f)
                    {
                        _reduceStart628.Remove(sender);
                        _reduceE0628.Remove(sender);
                    }
                }
                _reduceAt628[sender] = now;
                float current = _nview.GetZDO().GetFloat(ZEnergy628, _energy628);
                if (!_reduceStart628.ContainsKey(sender))
                {
                    // A new hold is backdated by 0.2 s, so the first accepted call already counts
                    // as 0.2 s held against the energy captured here.
                    _reduceStart628[sender] = now - 0.2f;
                    _reduceE0628[sender] = current;
                }
                float held = now - _reduceStart628[sender];
                if (held < 0f) held = 0f;
                float startEnergy = _reduceE0628[sender];
                // Energy is recomputed from the hold's starting energy and total held time, not
                // lowered per call. Calls that are dropped or rate-limited therefore do not change
                // the result for a given hold duration.
                _energy628 = Sowilo628Rules.EnergyAfterHold(startEnergy, Capacity628, held,
                    RuneOfLightPlugin.ShotCostFor(4, 1f));
                _nview.GetZDO().Set(ZEnergy628, _energy628);
                // At zero energy the hold state is cleared, the persistent dispel flag is set for
                // other clients, and the break begins here.
                if (_energy628 <= 0f)
                {
                    _reduceStart628.Remove(sender);
                    _reduceE0628.Remove(sender);
                    _nview.GetZDO().Set(ZDispelled, true);
                    StartBreak();
                }
            });
        }

        /// <summary>
        /// Carried lights cannot be poured into. The distance rule is delegated with the light's
        /// max radius.
        /// </summary>
        internal bool CanPour628(Player p) =>
            Ready628 && !IsCarried &&
            MagiaRuniczna.MagiaDesignConstants.CanPourOrBreak(true, p.GetCenterPoint(), Center, MaxRadius628);

        internal void AddEnergy628(float energy, float paid)
        {
            // Non-positive amounts are ignored. The requested total is the current energy plus the
            // amount, and the CirclePour clamp limits it to capacity.
            if (energy > 0f) Pour628.SetPaid(_energy628 + energy, paid);
        }

        internal void RequestReduction628(Player p, Vector3 direction)
        {
            // Sends the local player's id and aim direction; the owner-side handler in Register628
            // validates both.
            _nview.InvokeRPC("RoL_Reduce628", p.GetPlayerID(), direction);
        }

        private void EnergyTick628(ZDO z, ref float radius)
        {
            // Previews keep their raw radius and full visual strength.
            if (Preview627) return;
            int level = z.GetInt(ZLevel, 1);
            if (_nview.IsOwner())
            {
                // The owner initialises energy once, and again whenever the raw radius changes
                // (for example after TryNudgeRadius). Re-deriving energy from the radius then
                // replaces any pour or reduce progress.
                if (!z.GetBool("rol_ready628", false) || z.GetFloat("rol_rawradius628", radius) != radius)
                {
                    // Inside a pillar the max radius is the current radius. Elsewhere it is at
                    // least the hand-limit radius for this level.
                    float maxRadius = MagiaRuniczna.MagiaHandLimits.InPillar(this)
                        ? radius
                        : Mathf.Max(radius, MagiaRuniczna.MagiaHandLimits.Radius(MagiaRuniczna.MagiaRuneId.Light,
                            level, RuneOfLightPlugin.RadiusMaxFor(level)));
                    z.Set(ZMaxRadius628, maxRadius);
                    z.Set(ZEnergy628, Sowilo628Rules.FromRadius(radius, maxRadius, Capacity628));
                    z.Set("rol_rawradius628", radius);
                    z.Set("rol_ready628", true);
                }
            }
            // Until the owner has initialised the data, the radius passes through unchanged and
            // _visual628 keeps its previous value.
            if (!z.GetBool("rol_ready628", false)) return;
            float stored = z.GetFloat(ZEnergy628, 0f);
            // A non-owner that is pouring keeps the larger of the stored and local energy, so its
            // own pour shows before the owner's ZDO update arrives.
            _energy628 = !_nview.IsOwner() && Pour628.Holding ? Mathf.Max(stored, _energy628) : stored;
            radius = Sowilo628Rules.Radius(_energy628, Capacity628, MaxRadius628);
            _visual628 = Sowilo628Rules.Fraction(_energy628, Capacity628);
            Pour628.Flush();
        }

        internal static int HandLimit628
        {
            get
            {
                // Returns 536870911, far above any realistic count, when either the default limit
                // or the config is non-positive. Otherwise the config is clamped to 1..default;
                // for example, default 5 with config 8 gives 5.
                int def = MagiaRuniczna.MagiaObjectLimits.Default(MagiaRuniczna.MagiaRuneId.Light);
                if (def <= 0) return 536870911;
                int cfg = MaxLightsPerPlayer.Value;
                if (cfg <= 0) return 536870911;
                return Mathf.Clamp(cfg, 1, def);
            }
        }

        internal static bool CanCreateHand628(long playerId)
        {
            if (ZNet.instance == null) return false;
            if (MagiaRuniczna.MagiaObjectLimits.Default(MagiaRuniczna.MagiaRuneId.Light) <= 0) return true;
            if (MaxLightsPerPlayer.Value <= 0) return true;
            double now = ZNet.instance.GetTimeSeconds();
            // Counts this player's lights that are started, unexpired, not pillar-anchored, not
            // previews and not dispelled. Pending bolts are added to that count. Example: limit 3
            // with 2 live lights and 1 pending bolt gives 3 < 3, so creation is refused. A
            // negative scan result also refuses.
            int owned = MagiaRuniczna.MagiaZoneLimitScan.CountOwned("RuneOfLight_Light", ZOwnerPid, playerId,
                z => !MagiaRuniczna.CircleLifetime.IsPillarAnchored(z) &&
                     !z.GetBool(ZPreview627, false) &&
                     !z.GetBool(ZDispelled, false) &&
                     z.GetLong(ZStartMs, 0L) > 0L &&
                     now < z.GetLong(ZStartMs, 0L) / 1000.0 + z.GetFloat(ZDuration, 0f));
            return owned >= 0 && owned + SowiloBolt.Pending628(playerId) < HandLimit628;
        }

        internal bool CanNudgeSize()
        {
            // Puddles, carried lights, breaking lights and inactive lights never resize.
            if (Puddle || IsCarried || Break.Active || !IsActive) return false;
            // Concept lights can be adjusted only by their owner who is also the caster. Other
            // lights need a valid view and either ownership or not standing in a pillar.
            if (Concept627)
                return _nview != null && _nview.IsValid() && _nview.IsOwner() &&
                       Player.m_localPlayer != null && OwnerPid == Player.m_localPlayer.GetPlayerID();
            return _nview != null && _nview.IsValid() &&
                   (_nview.IsOwner() || !MagiaRuniczna.MagiaHandLimits.InPillar(this));
        }

        internal bool TryNudgeRadius(int notch)
        {
            // Concept lights adjust height instead of radius, and report true for any non-zero
            // notch even if NudgeHeight627 ends up not moving them.
            if (Concept627)
            {
                if (notch == 0) return false;
                NudgeHeight627(notch);
                return true;
            }
            if (notch == 0 || !CanNudgeSize()) return false;
            // Ownership is claimed before the ZDO write; if the claim fails, nothing changes.
            if (!MagiaRuniczna.MagiaOwn.Claim(_nview)) return false;
            var z = _nview.GetZDO();
            float current = z.GetFloat(ZRadius, 0f);
            if (current <= 0.05f) return false;
            int level = Mathf.Clamp(z.GetInt(ZLevel, 1), 1, 4);
            float min = RuneOfLightPlugin.RadiusBaseFor(level);
            float max = RuneOfLightPlugin.RadiusMaxFor(level);
            // The step is 10% of the level's radius range, at least 0.25 m. Example: range 4..10
            // gives step 0.6. At 9.8 with +1 the radius clamps to 10 and the change is accepted;
            // at 10 with +1 the change is 0, below 0.04, and false is returned.
            float step = Mathf.Max(0.25f, (max - min) * 0.1f);
            float updated = Mathf.Clamp(current + notch * step, min, max);
            if (Mathf.Abs(updated - current) < 0.04f) return false;
            // EnergyTick628 sees the new raw radius on the next Update and re-derives the energy
            // and max radius from it.
            z.Set(ZRadius, updated);
            return true;
        }

        internal bool CanBeDispelledBy(long playerId) =>
            MagiaRuniczna.CircleBreak.Allowed(DispelEnabled.Value, DispelOwnOnly.Value, OwnerPid, playerId);

        internal void RequestDispel(long playerId)
        {
            // The CircleBreak checks permission with CanBeDispelledBy and carries the request over
            // its RPC.
            Break.Request(playerId);
        }

        /// <summary>Stawia zwykłe światło; własne światła ponad limit są usuwane od najstarszego.</summary>
        public static void Spawn(Vector3 position, float radius, float duration, int level)
        {
            // Unlike HandLimit628, a non-positive config here is treated as a cap of 1.
            if (LightPrefab == null) { Log.LogError("Brak prefabu światła – nie mogę rzucić."); return; }
            s_myLights.RemoveAll(v => v == null || !v.IsValid());
            int cap = Mathf.Max(1, MaxLightsPerPlayer.Value);
            while (s_myLights.Count >= cap)
            {   // usuwamy najstarsze własne światło, pomijając niesione
                // Removes the oldest light that is not the one being carried. If every entry is
                // the carried light, index 0 is removed anyway. A removed entry is destroyed only
                // while this client still owns it.
                int idx = s_myLights.FindIndex(v => LocalCarried == null || (UnityEngine.Object)v.gameObject != (UnityEngine.Object)LocalCarried.gameObject);
                if (idx < 0) idx = 0;
                var old = s_myLights[idx]; s_myLights.RemoveAt(idx);
                if (old != null && old.IsValid() && old.IsOwner() && ZNetScene.instance != null)
                    ZNetScene.instance.Destroy(old.gameObject);
            }
            var go = UnityEngine.Object.Instantiate(LightPrefab, position, Quaternion.identity);
            var nv = go.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid()) { Log.LogWarning("ZNetView światła niepoprawny – usuwam."); UnityEngine.Object.Destroy(go); return; }
            var z = nv.GetZDO();
            // Plain lights write no concept, carrier or energy keys, so Update reads their
            // defaults: not carried, no 627 flags, and energy initialised by the owner later.
            z.Set(ZRadius, radius);
            z.Set(ZDuration, duration);
            z.Set(ZStartMs, (long)(ZNet.instance.GetTimeSeconds() * 1000.0));
            z.Set(ZLevel, level);
            if (Player.m_localPlayer != null) z.Set(ZOwnerPid, Player.m_localPlayer.GetPlayerID());
            s_myLights.Add(nv);
        }

        /// <summary>Stawia małą plamę światła bez warstw.</summary>
        public static void SpawnPuddle(Vector3 position, float radius, float duration, int level)
        {
            // Puddles are not added to s_myLights, so they do not count toward the cap that Spawn
            // enforces.
            if (LightPrefab == null) return;
            var go = UnityEngine.Object.Instantiate(LightPrefab, position, Quaternion.identity);
            var nv = go.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid()) { UnityEngine.Object.Destroy(go); return; }
            var z = nv.GetZDO();
            z.Set(ZRadius, radius);
            z.Set(ZDuration, duration);
            z.Set(ZStartMs, (long)(ZNet.instance.GetTimeSeconds() * 1000.0));
            z.Set(ZLevel, level);
            z.Set(ZPuddle, true);
            if (Player.m_localPlayer != null) z.Set(ZOwnerPid, Player.m_localPlayer.GetPlayerID());
        }

        private void StartBreak()
        {
            // OnBreak is the callback handed to this CircleBreak. UpdateBreak reads the break's
            // start time to drive the animation.
            Break.Begin();
        }

        /// <summary>Rozproszenie: światło rozpada się w ~0,45 s,
        /// rdzeń niknie z białym rozbłyskiem.</summary>
        private void OnBreak()
        {
            // Marks the light inactive right away, so pick-up, nudge and deterrent checks fail for
            // the rest of the animation.
            IsActive = false;
            try { RuneSounds.PlayAt(RuneSounds.Kind.Break, transform.position, 0.7f, 28f, 0.92f); }
            catch (Exception e) { MagiaRuniczna.MagiaLog.Site("RuneLight.StartBreak#1", e); }
            try { MagiaRuniczna.RuneCircleCore.SpawnBreakBurst(transform.position, MagiaRuniczna.RuneCircleCore.ColorLight); }
            catch (Exception e) { MagiaRuniczna.MagiaLog.Site("RuneLight.StartBreak#2", e); }
            // Re-upserted with active = false, so the circle registry keeps the last position and
            // radius but treats the light as off.
            try { MagiaRuniczna.RuneCircleCore.Upsert(MagiaRuniczna.RuneCircleCore.CircleKind.Light,
                GetInstanceID(), transform.position, Radius, false, transform.position.y); }
            catch (Exception e) { MagiaRuniczna.MagiaLog.Site("RuneLight.StartBreak#3", e); }
            // Rdzeń rozsypuje się w iskry.
            if (_orb != null && _orb.gameObject.activeInHierarchy)
            {
                // Emission is stopped and 26 sparks fly out in random directions at 0.8–2.2 m/s.
                // This happens only when the orb is active.
                try { _orb.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                    _orbStopped = true;
                    var ep = new ParticleSystem.EmitParams();
                    for (int i = 0; i < 26; i++)
                    { ep.velocity = UnityEngine.Random.onUnitSphere * UnityEngine.Random.Range(0.8f, 2.2f);
                        ep.startLifetime = UnityEngine.Random.Range(0.35f, 0.7f);
                        ep.startSize = UnityEngine.Random.Range(0.05f, 0.11f);
                        _orb.Emit(ep, 1); }
                } catch (Exception e) { MagiaRuniczna.MagiaLog.Site("RuneLight#L234", e); }
            }
        }

        private void UpdateBreak()
        {
            // Phase runs from 0 to 1 over BreakSeconds after the break start. Every animation
            // below is keyed to this value.
            float phase = Mathf.Clamp01((Time.time - Break.Start) / BreakSeconds);
            if (_light)
            {
                // Brightness rises to 1.35× during the first 15% of the phase, then falls to 0. At
                // phase 0.5, m = 1.35 × (1 − 0.35 / 0.85) ≈ 0.79.
                float m = phase < 0.15f ? Mathf.Lerp(1f, 1.35f, phase / 0.15f)
                                        : Mathf.Lerp(1.35f, 0f, (phase - 0.15f) / 0.85f);
                _light.intensity = _lastIntensity * m;
                _light.enabled = _light.intensity > 0.001f;
            }
            // Warstwy: zewnętrzna pierwsza, rosną i bledną.
            if (_layersRoot != null)
                for (int i = 0; i < LayerCount; i++)
                {
                    if (_layers[i] == null || _layerRenderers[i] == null) continue;
                    // The outermost layer starts at once and each inner layer waits another 0.08.
                    // Layer 0 waits 0.24, so at phase 0.5 its progress is 0.26 / 0.76 ≈ 0.34. Each
                    // layer grows to 2.2× while its alpha falls with (1 − p)².
                    float delay = (LayerCount - 1 - i) * 0.08f;
                    float p = Mathf.Clamp01((phase - delay) / Mathf.Max(0.05f, 1f - delay));
                    // Layers that were already hidden when the break began stay hidden.
                    if (!_layerRenderers[i].enabled) continue;
                    _layers[i].localScale = Vector3.one * (s_layerDiameters[i] *
                        Mathf.Lerp(1f, 2.2f, p));
                    var c = s_layerColor;
                    c.a = s_layerAlpha[i] * (1f - p) * (1f - p);
                    SetMatColor(_layerMats[i], c);
                    if (p >= 1f) _layerRenderers[i].enabled = false;
                }
            AreaBreak(phase);
            if (_core != null)
            {
                // The core swells to 1.8× and fades quadratically.
                _core.transform.localScale = Vector3.one * (0.16f * Mathf.Lerp(1f, 1.8f, phase));
                _core.SetFade((1f - phase) * (1f - phase));
            }
            if (_ambient != null) _ambient.volume = Mathf.Lerp(_ambient.volume, 0f, phase);
            // Only the ZDO owner destroys the object once the phase reaches 1; other clients just
            // stop drawing.
            if (phase >= 1f && _nview != null && _nview.IsValid() && _nview.IsOwner()
                && ZNetScene.instance != null)
                ZNetScene.instance.Destroy(gameObject);
        }

        private void AreaBreak(float k)
        {
            // Failures in the area break effect are logged and do not stop the rest of
            // UpdateBreak.
            try { _area?.Break(k); } catch (Exception e) { MagiaRuniczna.MagiaLog.Site("RuneLight.AreaBreak#1", e); }
        }

        /// <summary>Tworzy i rejestruje sieciowy prefab światła.</summary>
        public static GameObject CreatePrefab()
        {
            // This prefab name is also the one CanCreateHand628 counts when scanning zones.
            var prefab = PrefabManager.Instance.CreateEmptyPrefab("RuneOfLight_Light", true);
            if (prefab == null) throw new Exception("CreateEmptyPrefab zwrócił null");

            // Czysty prefab: bez kolizji i bez widocznej siatki.
            foreach (var c in prefab.GetComponents<Collider>())
                UnityEngine.Object.DestroyImmediate(c);
            // The empty prefab's collider and visible mesh are removed, so the light neither
            // blocks movement nor shows a primitive.
            var meshRenderer = prefab.GetComponent<MeshRenderer>();
            if (meshRenderer) UnityEngine.Object.DestroyImmediate(meshRenderer);
            var mesh = prefab.GetComponent<MeshFilter>();
            if (mesh) UnityEngine.Object.DestroyImmediate(mesh);
            var nv = prefab.GetComponent<ZNetView>();
            // The pin's Suspend predicate reports true while the ZDO names a carrier.
            MagiaRuniczna.MagiaShipPin.Attach(prefab).Suspend = (ZDO zd) => zd.GetLong(RuneOfLight.RuneLight.ZCarrier, 0L) != 0L;
            nv.m_persistent = false;
            nv.m_distant = false;
            nv.m_type = ZDO.ObjectType.Default;
            nv.m_syncInitialScale = false;

            // Światło punktowe jako dziecko prefabu.
            var lightGo = new GameObject("Light");
            // The point light starts at intensity 0; every visible value comes from Update.
            lightGo.transform.SetParent(prefab.transform, false);
            var l = lightGo.AddComponent<Light>();
            l.type = LightType.Point;
            l.color = new Color(1f, 0.8f, 0.55f);
            l.intensity = 0f;
            l.range = 5f;
            l.shadows = UnityEngine.LightShadows.None;
            l.renderMode = LightRenderMode.Auto;
            l.bounceIntensity = 0f;
            l.flare = null;
            MagiaRuniczna.MagiaGraphics.Track(l);

            // ZSyncTransform synchronizuje tylko pozycję.
            var sync = prefab.AddComponent<ZSyncTransform>();
            // Only position is synced. Follow and NudgeHeight627 move the transform on the owner,
            // and rotation and scale stay local.
            sync.m_syncPosition = true;
            sync.m_syncRotation = false;
            sync.m_syncScale = false;

            // Each visual part is optional. A failure logs a warning, and the prefab is still
            // registered without that part.
            try { RuneVisual.Build(prefab.transform, 0.16f, "CoreOrb"); }
            catch (Exception e) { Log.LogWarning("Biała kula runy pominięta: " + e.Message); }
            try { AddLayeredOrb(prefab.transform); }
            catch (Exception e) { Log.LogWarning("Kula warstw pominięta: " + e.Message); }
            try { AddOrb(prefab.transform); }
            catch (Exception e) { Log.LogWarning("Kula iskier pominięta: " + e.Message); }
            // The component is added after all children exist, because Awake on each instance
            // looks those children up.
            prefab.AddComponent<RuneLight>();

            PrefabManager.Instance.AddPrefab(prefab);
            Log.LogInfo("Zarejestrowano prefab sieciowy RuneOfLight_Light");
            return prefab;
        }

        private void UpdateLayers(float remaining, float duration, float fadeIn, bool visible)
        {
            if (_layersRoot == null) return;
            // Appearance time is 4% of duration, clamped to 1..4 s. Example: duration 100 gives T
            // = 4.
            float T = Mathf.Clamp(duration * 0.04f, 1f, 4f);    // czas pojawiania
            // Lekkie unoszenie i pulsowanie warstw.
            _layersRoot.localPosition = new Vector3(0f, Mathf.Sin(Time.time * 1.1f + _seed) * 0.03f, 0f);
            // The root bobs by ±0.03 m, and all layers pulse by ±2.5%.
            float skew = 1f + Mathf.Sin(Time.time * 1.6f + _seed) * 0.025f;
            for (int i = 0; i < LayerCount; i++)
            {
                if (_layers[i] == null || _layerRenderers[i] == null) continue;
                // Layer i reaches zero once remaining drops to 25%·i of duration, so outer layers
                // vanish earlier in life and layer 0 lasts to the end. Example: duration 100,
                // layer 2, remaining 52 gives (52 − 50) / 4 = 0.5, times fadeIn.
                float al = visible ? Mathf.Clamp01((remaining - duration * (i * 0.25f)) / T) * fadeIn : 0f;
                bool on = al > 0.002f;
                if (_layerRenderers[i].enabled != on) _layerRenderers[i].enabled = on;
                if (!on) continue;
                // A layer's scale grows from 55% to 100% of its diameter as its alpha rises.
                _layers[i].localScale = Vector3.one * (s_layerDiameters[i] *
                    Mathf.Lerp(0.55f, 1f, al) * skew);
                var c = s_layerColor; c.a = s_layerAlpha[i] * al;
                SetMatColor(_layerMats[i], c);
            }
        }

        // ---- niesione światło: podążanie za graczem, przejmowanie i odłączanie ----
        private Vector3 _followVel;
        /// <summary>
        /// _lastCarrier and _carrierInit detect carrier changes; the init flag keeps the first
        /// observed state from playing the pick-up sound.
        /// </summary>
        private long _lastCarrier;
        private bool _carrierInit;
        /// <summary>
        /// Filled lazily on the first Follow call. Zero means it has not been built yet.
        /// </summary>
        private static int s_ceilMask;   // maska kolizji sufitu nad głową

        private bool UpdateCarry(ZDO zdo)
        {
            long carrier = zdo.GetLong(ZCarrier, 0L);
            var player = Player.m_localPlayer;

            if (_nview.IsOwner())
            {
                // The owner handles a pending drop request first, then clears the flag and
                // extinguishes the light.
                if (zdo.GetBool(ZDropPending, false)) { zdo.Set(ZDropPending, false);
                    ExtinguishOwned(zdo); carrier = 0L; }
                else if (carrier != 0L)
                {
                    // For concept lights the holder is whichever player the ZDO names. For other
                    // lights only the local player is checked, so a plain light follows only on
                    // the client that claimed it in TryPickUp.
                    Player holder = Concept627 ? Player.GetPlayer(carrier) : player;
                    bool gone = holder == null || carrier != holder.GetPlayerID();
                    // A missing holder, or one who is dead, in bed or sleeping, makes the owner
                    // extinguish the light.
                    bool incapacitated = !gone && (holder.IsDead() || holder.InBed() || holder.IsSleeping());
                    if (gone || incapacitated) { ExtinguishOwned(zdo); carrier = 0L; }
                    else Follow(holder);
                }
            }

            // LocalCarried is set on every client where the carrier is the local player and either
            // the light is a concept light or this client owns it. Otherwise it is released if it
            // pointed here.
            if (carrier != 0L && (Concept627 || _nview.IsOwner()) && player != null
                && carrier == player.GetPlayerID()) LocalCarried = this;
            else if (LocalCarried == this) LocalCarried = null;

            if (carrier != _lastCarrier)
            {
                // The sparkle plays only on a change to a non-zero carrier, and never on the first
                // frame this instance is observed.
                if (_carrierInit && carrier != 0L)
                    // Dźwięk iskier przy podniesieniu światła.
                    try { RuneSounds.PlayAt(RuneSounds.Kind.Sparkle, transform.position, 0.7f, 20f, 1f); }
                    catch (Exception e) { MagiaRuniczna.MagiaLog.Site("RuneLight.UpdateCarry#1", e); }
                _lastCarrier = carrier;
            }
            _carrierInit = true;

            // Carried status here is as it stands after any owner-side drop made above.
            return carrier != 0L;
        }

        private void Follow(Player p)
        {
            if (s_ceilMask == 0)
                s_ceilMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");

            // Kula unosi się nad głową gracza.
            Vector3 head = p.GetHeadPoint();
            // Target height is head + 0.15 m + carry height, clamped to 0.2..2 m. Example: head at
            // 1.7 m with carry 0.5 gives 2.35 m.
            float carry = Mathf.Clamp(CarryHeight.Value, 0.2f, 2f);
            float target = head.y + 0.15f + carry;

            RaycastHit hit;
            // A ceiling found within the target gap + 0.45 m lowers the target to 0.35 m below it,
            // but never below head + 0.05. In the example, a ceiling at 2.6 m gives min(2.35,
            // 2.25) = 2.25 m.
            if (Physics.Raycast(head + Vector3.up * 0.05f, Vector3.up, out hit,
                                target - head.y + 0.45f, s_ceilMask, QueryTriggerInteraction.Ignore))
                target = Mathf.Max(head.y + 0.05f, Mathf.Min(target, hit.point.y - 0.35f));   // pod sufitem

            // Lekko za graczem, z delikatnym kołysaniem.
            Vector3 back = -p.transform.forward * 0.12f;
            // The light sits 0.12 m behind the player and bobs ±0.05 m.
            Vector3 desired = new Vector3(head.x, target, head.z) + back
                              + Vector3.up * (Mathf.Sin(Time.time * 1.7f + _seed) * 0.05f);

            // Daleko? natychmiast; blisko? płynnie.
            if ((transform.position - desired).sqrMagnitude > 8f * 8f)
            { transform.position = desired; _followVel = Vector3.zero; return; }
            // Past 8 m the light snaps to place and resets its velocity, for example after a
            // teleport. Closer, it follows with a 0.22 s smoothing time and at most 30 m/s.
            transform.position = Vector3.SmoothDamp(transform.position, desired,
                                                    ref _followVel, 0.22f, 30f, Time.deltaTime);
        }

        private void ExtinguishOwned(ZDO zdo)
        {
            // Does nothing while a break is running, so repeated calls do not restart it.
            if (Break.Active) return;
            // Clears the carrier and sets the persistent dispel flag, so every client starts the
            // same break animation.
            zdo.Set(ZCarrier, 0L); zdo.Set(ZDispelled, true); zdo.Set(ZDropPending, false);
            _followVel = Vector3.zero;
            if (LocalCarried == this) LocalCarried = null;
            StartBreak();
        }

        /// <summary>Gracz podejmuje światło. Zwraca true przy powodzeniu.</summary>
        internal bool TryPickUp(Player p)
        {
            // Refuses lights that are invalid, breaking, inactive or already carried.
            if (p == null || _nview == null || !_nview.IsValid() || Break.Active || !IsActive || IsCarried) return false;
            // Refuses if the local player is already carrying a different light.
            if (LocalCarried != null && LocalCarried != this) return false;    // niesie już inne
            // Claiming ownership makes this client run the owner branch of UpdateCarry, and with
            // it Follow.
            _nview.ClaimOwnership();   // przejęcie własności ZDO
            var z = _nview.GetZDO();
            z.Set(ZCarrier, p.GetPlayerID());
            z.Set(ZDropPending, false);
            _followVel = Vector3.zero;
            LocalCarried = this;
            LocalCarriedSince = Time.time;
            return true;
        }

        /// <summary>Gaszenie własnego niesionego światła niezależnie od celowania.</summary>
        internal static void ExtinguishCarried(string reason)
        {
            var lc = LocalCarried;
            if (lc == null || lc._nview == null || !lc._nview.IsValid()) return;
            // A non-owner can only ask for a dispel, and only for a concept light it carries. For
            // a plain light it owns nothing and does nothing.
            if (!lc._nview.IsOwner())
            {
                var p = Player.m_localPlayer;
                if (lc.Concept627 && p != null && lc.CarrierPid == p.GetPlayerID())
                    lc.RequestDispel(p.GetPlayerID());
                return;
            }
            try
            {
                // The owner extinguishes the light directly, then forces the ZDO out so other
                // clients start the break without waiting.
                var z = lc._nview.GetZDO();
                lc.ExtinguishOwned(z);
                // Wymuszenie wysłania ZDO, by zgaszenie nie czekało w kolejce.
                ZDOMan.instance?.ForceSendZDO(z.m_uid);
                Log.LogInfo("Niesione światło zgaszone (" + reason + ").");
            }
            catch (Exception e) { Log.LogWarning("Gaszenie niesionego światła nie powiodło się: " + e.Message); }
        }
    }
}
