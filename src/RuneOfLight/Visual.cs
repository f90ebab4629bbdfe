/*
 * Draws a warm light pool on the ground around a moving root transform. It uses a shadowless point
 * fill light, a disc mesh laid over the ground by downward raycasts and textured with a procedural
 * soft falloff, and slow drifting motes spawned from sampled ground points. LightAreaFx is built
 * once, then Tick runs each frame with a radius and fade factor. Tick calls Rebuild when the
 * radius changes, a 15–20 s timer runs out, or the root moves. Break fades everything over k 0..1,
 * and Destroy frees the mesh and materials the instance created. LightConditions turns the day
 * fraction and weather into a smoothed multiplier that Tick folds into the fill intensity; it
 * changes only when its own Tick runs.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using MagiaRuniczna;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;

namespace RuneOfLight
{
    /// <summary>
    /// Each instance owns its child objects under root. Rebuild writes _builtCenter, _builtRadius,
    /// _orbHeight and the _groundPts buffer, which Tick and EmitMotes then read.
    /// </summary>
    internal class LightAreaFx {
        /// <summary>
        /// Ring and spoke counts for a normal build give 1 + 12*48 = 577 vertices; carried builds
        /// use 6 and 24 instead, giving 145.
        /// </summary>
        private const int Rings = 12;
        private const int Segments = 48;
        /// <summary>
        /// Every glow vertex is raised by this much above the sampled surface.
        /// </summary>
        private const float GlowLift = 0.06f;
        private const int MaxMotes = 28;
        /// <summary>
        /// Horizontal distance from the centre of the eight deck probe rays in DeckLevel.
        /// </summary>
        private const float DeckRingSpan = 1.5f;
        private static readonly Color Warm = new Color(1.0f, 0.95f, 0.88f, 1.0f);
        private static readonly Color MoteColor = new Color(1.0f, 0.90f, 0.70f, 1.0f);
        /// <summary>
        /// Scratch buffer for DeckLevel: one centre sample plus up to eight ring hits. It is
        /// static, so every instance shares it, and MedianY sorts it in place.
        /// </summary>
        private static readonly float[] s_deckYs = new float[9];

        private readonly Transform _root;
        private Light _fill;
        private GameObject _glowGo;
        private Mesh _glowMesh;
        private MeshRenderer _glowRenderer;
        private Material _glowMat;
        private ParticleSystem _motes;
        private Material _moteMatOwned;
        private Vector3 _builtCenter;
        /// <summary>
        /// Time of the next rebuild forced by the timer, set 15–20 s ahead on each rebuild.
        /// </summary>
        private float _nextRebuild;
        /// <summary>
        /// Grow-only buffer of world-space spawn points for motes; only the first _groundCount
        /// entries are valid for the current build.
        /// </summary>
        private Vector3[] _groundPts;
        private int _groundCount;
        /// <summary>
        /// Carries fractional mote births between frames so low rates still emit over time.
        /// </summary>
        private float _emitAccum;
        /// <summary>
        /// Break fades from these last values written by Tick rather than from live config.
        /// </summary>
        private float _lastFillIntensity;
        private float _lastGlowAlpha;
        /// <summary>
        /// Set when the last rebuild found a ship underneath; it suppresses movement-triggered
        /// rebuilds unless the light is carried.
        /// </summary>
        private bool _flatShip;
        private static Texture2D s_glowTex, s_dotTex;
        /// <summary>
        /// The -1 radius and the very old build time make the first Tick always rebuild.
        /// </summary>
        private float _builtRadius = -1f;
        private float _lastBuildTime = -999f;
        /// <summary>
        /// Cached by Rebuild as centre height above the hit surface, clamped to 0.2..10; it stays
        /// 0.6 until the first rebuild.
        /// </summary>
        private float _orbHeight = 0.6f;

        public float HeightAboveGround { get { return _orbHeight; } }
        /// <summary>
        /// Physics layer mask filled lazily by the first Rebuild; 0 means not yet computed.
        /// </summary>
        private static int s_mask;

        /// <summary>
        /// Creates the fill light, the optional glow mesh and the mote system as children of root,
        /// all starting invisible. Tick is what turns them on.
        /// </summary>
        public LightAreaFx(Transform root, ParticleSystem moteTemplate) {
            _root = root;

            GameObject fillGo = new GameObject("FillLight");
            fillGo.transform.SetParent(root, false);
            _fill = fillGo.AddComponent<Light>();
            _fill.type = LightType.Point;
            _fill.shadows = LightShadows.None;
            _fill.renderMode = LightRenderMode.Auto;
            _fill.bounceIntensity = 0f;
            _fill.intensity = 0f;
            _fill.enabled = false;

            Shader transparent = RuneLight.FindTransparentShader(out string transparentUsed);

            // Without a transparent shader the glow objects stay null; Tick and Rebuild check for
            // that before touching them.
            if (transparent != null) {
                _glowGo = new GameObject("GroundGlow");
                _glowGo.transform.SetParent(root, false);
                _glowMesh = new Mesh { name = "RuneOfLight_GroundGlow" };
                _glowMesh.MarkDynamic();
                _glowGo.AddComponent<MeshFilter>().sharedMesh = _glowMesh;
                _glowRenderer = _glowGo.AddComponent<MeshRenderer>();
                // Queue 3001 draws the glow just after Unity's default transparent queue of 3000.
                _glowMat = new Material(transparent) { name = "RuneOfLight_GroundGlow", renderQueue = 3001 };
                if (_glowMat.HasProperty("_MainTex")) _glowMat.mainTexture = GlowTexture();
                // The colour starts with alpha 0 so nothing shows until Tick sets a real alpha.
                RuneLight.SetMatColor(_glowMat, new Color(Warm.r, Warm.g, Warm.b, 0f));
                _glowRenderer.sharedMaterial = _glowMat;
                _glowRenderer.shadowCastingMode = ShadowCastingMode.Off;
                _glowRenderer.receiveShadows = false;
                _glowRenderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
                _glowRenderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
                _glowRenderer.enabled = false;
            }

            GameObject moteGo = new GameObject("Motes");
            moteGo.transform.SetParent(root, false);
            _motes = moteGo.AddComponent<ParticleSystem>();
            // Starts stopped and empty; Tick calls Play only when motes are enabled.
            _motes.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = _motes.main;
            main.loop = true;
            main.playOnAwake = false;
            main.duration = 5f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(4f, 7f);
            main.startSpeed = 0f;
            main.startSize = new ParticleSystem.MinMaxCurve(0.03f, 0.07f);
            main.startColor = MoteColor;
            main.gravityModifier = 0f;
            main.maxParticles = MaxMotes;
            // World simulation keeps emitted motes where they were spawned when root moves.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            var emission = _motes.emission;
            // Rate emission and shape are off, so particles appear only through the Emit calls in
            // EmitMotes.
            emission.enabled = false;
            var shape = _motes.shape;
            shape.enabled = false;
            var color = _motes.colorOverLifetime;
            color.enabled = true;
            var grad = new Gradient();
            // Alpha fades in over the first 20% of life, eases to 0.8 by 70%, and reaches 0 at
            // death, so motes never pop.
            grad.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.2f),
                        new GradientAlphaKey(0.8f, 0.7f), new GradientAlphaKey(0f, 1f) });
            color.color = grad;
            var noise = _motes.noise;
            noise.enabled = true;
            noise.strength = new ParticleSystem.MinMaxCurve(0.12f);
            noise.frequency = 0.35f;
            noise.scrollSpeed = new ParticleSystem.MinMaxCurve(0.2f);

            var psr = moteGo.GetComponent<ParticleSystemRenderer>();
            psr.renderMode = ParticleSystemRenderMode.Billboard;
            psr.shadowCastingMode = ShadowCastingMode.Off;
            psr.receiveShadows = false;
            // Caps the on-screen billboard size so nearby motes stay small specks.
            psr.maxParticleSize = 0.02f;

            Material moteMat = null;
            // A template's shared material is borrowed as is. Only a fallback material created
            // here goes into _moteMatOwned, so Destroy never frees the template's material.
            var moteSrc = moteTemplate != null ? moteTemplate.GetComponent<ParticleSystemRenderer>() : null;
            if (moteSrc != null && moteSrc.sharedMaterial != null)
                moteMat = moteSrc.sharedMaterial;
            else if (transparent != null) {
                _moteMatOwned = new Material(transparent) { name = "RuneOfLight_Mote", renderQueue = 3020 };
                if (_moteMatOwned.HasProperty("_MainTex"))
                    _moteMatOwned.mainTexture = DotTexture();
                RuneLight.SetMatColor(_moteMatOwned, Color.white);
                moteMat = _moteMatOwned;
            }
            if (moteMat != null) {
                psr.sharedMaterial = moteMat;
            }
            else {
                // With no usable material the mote object is deactivated, and Tick skips motes
                // because it checks activeSelf.
                moteGo.SetActive(false);
            }
        }
        /// <summary>
        /// Frees only the glow material, the glow mesh and an owned mote material. The child
        /// GameObjects and the static textures are not destroyed here.
        /// </summary>
        public void Destroy() {
            if (_glowMat != null) UnityEngine.Object.Destroy(_glowMat);
            if (_glowMesh != null) UnityEngine.Object.Destroy(_glowMesh);
            if (_moteMatOwned != null) UnityEngine.Object.Destroy(_moteMatOwned);
        }

        /// <summary>Rebuild the ground glow if needed and drive how brightly it's lit. radius 0 hides it.</summary>
        public void Tick(float radius, float factor, float levelIntensity, bool carried = false) {
            if (radius <= 0f) {
                Hide();
                return;
            }

            // Movement rebuild: the root has moved more than 0.35 m (3D distance) since the last
            // build, and the cooldown has passed (0.3 s when carried, 1 s otherwise). On a flat
            // ship deck this is skipped unless carried.
            bool build = (!_flatShip || carried) && ((_root.position - _builtCenter).sqrMagnitude) > (0.35f * 0.35f)
                         && Time.time - _lastBuildTime > (carried ? 0.3f : 1f);
            // Carried lights rebuild with the coarser 6×24 mesh to keep frequent rebuilds cheap.
            if ((Mathf.Abs(radius - _builtRadius) > 0.01f) || (Time.time >= _nextRebuild) || build)
                Rebuild(radius, carried ? 6 : Rings, carried ? 24 : Segments);

            float mult = RuneOfLightPlugin.IntensityMultiplier.Value;
            if (_fill != null) {
                float above = OrbHeightAboveGround();
                // Dims light from a high orb: 1 up to 2.5 m, easing to 0.25 at 8 m. At 5.25 m,
                // InverseLerp gives 0.5, so down = 0.625.
                float down = (above > 2.5f) ? Mathf.Lerp(1f, 0.25f, Mathf.InverseLerp(2.5f, 8f, above)) : 1f;
                _fill.transform.localPosition = new Vector3(0f, 0.12f, 0f);
                _fill.shadows = LightShadows.None;
                // Range is radius*1.25 capped at 16, shrunk by up to 30% as down falls. For radius
                // 8 and down 0.625: 10 * Lerp(1, 0.7, 0.375) = 8.875.
                _fill.range = Mathf.Min(radius * 1.25f, 16f) * Mathf.Lerp(1f, 0.7f, 1f - down);
                _fill.color = RuneLight.Soften(RuneOfLightPlugin.LightColor.Value, 0.6f);
                float powerIntensity = Mathf.Max(0f, RuneOfLightPlugin.FillIntensity.Value);
                // The level term runs from 0.85 at level 1 or below to 1.15 at level 3 or above.
                // Carried lights get 0.35 instead of 0.55, and down applies on top.
                float intensity = powerIntensity * mult * LightConditions.Multiplier * factor
                    * Mathf.Lerp(0.85f, 1.15f, Mathf.InverseLerp(1f, 3f, levelIntensity))
                    * (carried ? 0.35f : 0.55f) * down;
                // Above 4 m this stacks with the height term already inside down.
                if (above > 4f) intensity *= 0.35f;
                _fill.intensity = intensity;
                // A zero factor or zero config leaves the light disabled rather than lit at zero.
                _fill.enabled = _fill.intensity > 0.001f;
                _lastFillIntensity = _fill.intensity;
            }
            if (_glowRenderer != null) {
                // The glow shows only when the config allows it and the fade factor is
                // meaningfully above zero.
                bool showGlow = RuneOfLightPlugin.ShowGroundGlow.Value && factor > 0.001f;
                _glowRenderer.enabled = showGlow;
                if (showGlow) {
                    // Slow ±4% breathing; the radius offsets the phase.
                    float slow = 1f + Mathf.Sin(Time.time * 0.9f + radius) * 0.04f;
                    // Example: config alpha 0.5, factor 1, not carried gives 0.5 * 0.38 = 0.19 at
                    // the midpoint of the breathing.
                    _lastGlowAlpha = Mathf.Clamp01(RuneOfLightPlugin.GroundGlowAlpha.Value) * factor * slow * (carried ? 0.22f : 0.38f);
                    // Puts the cached glow texture back if the material no longer references it.
                    if (_glowMat.HasProperty("_MainTex")) {
                        var tex = GlowTexture();
                        if (_glowMat.mainTexture != tex) _glowMat.mainTexture = tex;
                    }
                    Color gc = Warm; gc.a = _lastGlowAlpha;
                    RuneLight.SetMatColor(_glowMat, gc);
                }
            }
            // activeSelf is false only when the constructor found no mote material.
            if (_motes != null && _motes.gameObject.activeSelf) {
                if (!RuneOfLightPlugin.ShowMotes.Value) {
                    // Turning motes off clears live particles but leaves the system playing with
                    // nothing emitted.
                    if (_motes.particleCount > 0) _motes.Clear();
                } else {
                    if (!_motes.isPlaying) _motes.Play();
                    // The target population scales with the disc area: radius 6 gives π*36*0.07 ≈
                    // 7.9, rounded to 8. Radius 12 gives about 31.7, clamped to MaxMotes (28).
                    int alive = Mathf.Clamp(
                        Mathf.RoundToInt(Mathf.PI * radius * radius * 0.07f), 4, MaxMotes);
                    if (carried) alive = Mathf.Max(3, alive / 2);
                    // Lifetimes run 4–7 s, averaging 5.5, so this birth rate holds roughly alive
                    // motes at full factor.
                    float birthRate = alive / 5.5f * factor;
                    _emitAccum += birthRate * Time.deltaTime;
                    // At most 4 motes per frame; the whole part is then removed from the
                    // accumulator even when more than 4 were due, so the excess is dropped.
                    int toEmit = Mathf.Min((int)_emitAccum, 4);
                    _emitAccum -= (int)_emitAccum;
                    // Emission needs ground points from a rebuild and stops once the live count
                    // reaches the target.
                    if (toEmit > 0 && _groundCount > 0 && _motes.particleCount < alive)
                        EmitMotes(toEmit, radius, factor);
                }
            }
        }

        /// <summary>Reveal: fade the light out over the fade-out break window (0..1).</summary>
        public void Break(float k) {
            if (_fill != null) {
                _fill.intensity = _lastFillIntensity * (1f - k) * (1f - k);
                _fill.enabled = _fill.intensity > 0.001f;
            }
            // The glow flares to 1.5× its last alpha by k = 0.15, then falls linearly to 0 at k =
            // 1. At k = 0.575, (0.425 / 0.85) = 0.5, which gives 0.75×.
            if (_glowRenderer != null && _glowRenderer.enabled) {
                float ka = _lastGlowAlpha * ((k < 0.15f) ? Mathf.Lerp(1f, 1.5f, k / 0.15f)
                                                         : Mathf.Lerp(1.5f, 0f, (k - 0.15f) / 0.85f));
                Color gc = Warm;
                gc.a = ka;
                RuneLight.SetMatColor(_glowMat, gc);
                if (k >= 1f) _glowRenderer.enabled = false;
            }
            // Motes are dropped all at once in the last 40% of the window.
            if (_motes != null && k > 0.6f && _motes.particleCount > 0)
                _motes.Clear();
        }

        /// <summary>
        /// Hides the light and glow without clearing motes or touching cached build state, so the
        /// next Tick with a positive radius restores them.
        /// </summary>
        public void Hide() {
            if (_fill != null) _fill.enabled = false;
            if (_glowRenderer != null) _glowRenderer.enabled = false;
        }

        /// <summary>
        /// Returns the height cached by the last Rebuild; it does not raycast.
        /// </summary>
        private float OrbHeightAboveGround() { return _orbHeight; }

        /// <summary>
        /// Spawns n motes at random sampled ground points, jittered ±0.4 m sideways and 0.05–0.45 m
        /// up, drifting slowly upward. The caller guarantees _groundCount &gt; 0, because
        /// Random.Range excludes its int max.
        /// </summary>
        private void EmitMotes(int n, float radius, float factor) {
            var ep = new ParticleSystem.EmitParams();
            Color c = MoteColor;
            // Alpha scales twice with the factor: factor 1 gives 0.75, and factor 0.5 gives 0.55 *
            // 0.5 = 0.275.
            c.a = Mathf.Lerp(0.35f, 0.75f, factor) * factor;
            for (int i = 0; i < n; i++) {
                Vector3 p = _groundPts[UnityEngine.Random.Range(0, _groundCount)]
                            + new Vector3(UnityEngine.Random.Range(-0.4f, 0.4f),
                                          UnityEngine.Random.Range(0.05f, 0.45f),
                                          UnityEngine.Random.Range(-0.4f, 0.4f));
                ep.position = p;
                ep.velocity = new Vector3(UnityEngine.Random.Range(-0.04f, 0.04f),
                                          UnityEngine.Random.Range(0.05f, 0.14f),
                                          UnityEngine.Random.Range(-0.04f, 0.04f));
                ep.startColor = c;
                ep.startSize = UnityEngine.Random.Range(0.03f, 0.07f);
                ep.startLifetime = UnityEngine.Random.Range(4f, 7f);
                _motes.Emit(ep, 1);
            }
        }

        /// <summary>
        /// Sorts the first n entries of ys in place. It returns the middle value for odd n and the
        /// mean of the two middle values for even n. Example: {4,1,3,2} sorts to 1,2,3,4, giving
        /// (2+3)/2 = 2.5.
        /// </summary>
        internal static float MedianY(float[] ys, int n) {
            if (ys == null || n <= 0) return 0f;
            Array.Sort(ys, 0, n);
            return (n & 1) == 1 ? ys[n / 2] : 0.5f * (ys[n / 2 - 1] + ys[n / 2]);
        }

        /// <summary>
        /// Self-check that MedianY handles odd, even, single and zero-count input, and that the
        /// flat-on-ship config entry exists with a default of true. It returns true only when all
        /// of these hold.
        /// </summary>
        internal static bool GlowSmoke() {
            float[] eqN = { 0.4f, 3f, 0.5f };
            float[] evn = { 4f, 1f, 3f, 2f };
            float[] one = { 7f };
            bool okv = Mathf.Approximately(MedianY(eqN, 3), 0.5f) && Mathf.Approximately(MedianY(evn, 4), 2.5f)
                       && Mathf.Approximately(MedianY(one, 1), 7f) && MedianY(eqN, 0) == 0f;
            var cfg = RuneOfLightPlugin.GroundGlowFlatOnShip;
            bool dev = cfg != null && (bool)cfg.DefaultValue;
            return okv && dev;
        }

        /// <summary>
        /// Finds a deck height: the centre sample plus eight rays at 45° steps, DeckRingSpan out,
        /// cast down from top. Only hits on a Ship within 1 m of centreY count; the median then
        /// ignores a stray rail or hole. It reads s_mask, which Rebuild sets before calling here.
        /// </summary>
        private static float DeckLevel(Vector3 c, float top, float depth, float centreY) {
            float[] ys = s_deckYs; int n = 0;
            ys[n++] = centreY;
            for (int i = 0; i < 8; i++) {
                float a = i * (Mathf.PI * 0.25f);
                Vector3 o = new Vector3(c.x + Mathf.Cos(a) * DeckRingSpan,
                                        top, c.z + Mathf.Sin(a) * DeckRingSpan);
                if (Physics.Raycast(o, Vector3.down, out RaycastHit hq, depth, s_mask, QueryTriggerInteraction.Ignore)
                    && hq.collider != null
                    && hq.collider.GetComponentInParent<Ship>() != null
                    && Mathf.Abs(hq.point.y - centreY) <= 1.0f)
                    ys[n++] = hq.point.y;
            }
            return MedianY(ys, n);
        }

        /// <summary>
        /// Samples the ground under a polar grid of rings and spokes and writes the glow mesh in
        /// root-local height. It also refreshes the mote spawn points and the cached orb height.
        /// </summary>
        private void Rebuild(float radius, int rings, int segments) {
            _builtRadius = radius;
            _builtCenter = _root.position;
            _lastBuildTime = Time.time;
            // The timed rebuild is jittered by up to 5 s so instances built together drift apart.
            _nextRebuild = Time.time + 15f + UnityEngine.Random.value * 5f;

            if (s_mask == 0)
                s_mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");

            Vector3 c = _root.position;
            // Ground rays start 1.5 m above the centre. If a ceiling lies within 1.5 m above, they
            // start just under it so they don't land on the roof, but never lower than 0.02 m
            // above the centre.
            float ymax = c.y + 1.5f;
            if (Physics.Raycast(c + Vector3.up * 0.02f, Vector3.up, out RaycastHit hitUp, 1.5f, s_mask, QueryTriggerInteraction.Ignore))
                ymax = Mathf.Max(c.y + 0.02f, hitUp.point.y - 0.05f);
            // Ray length grows with radius: radius 20 gives 1.5 + 40 = 41.5 m.
            float down = 1.5f + Mathf.Max(25f, radius * 2f);

            int vertCount = 1 + rings * segments;
            var verts = new Vector3[vertCount];
            var uvs = new Vector2[vertCount];
            var cols = new Color[vertCount];
            if (_groundPts == null || _groundPts.Length < vertCount) _groundPts = new Vector3[vertCount];
            _groundCount = 0;

            bool hitTop = Physics.Raycast(new Vector3(c.x, ymax, c.z), Vector3.down, out RaycastHit hitDown, down, s_mask, QueryTriggerInteraction.Ignore);
            // With no ground hit, the surface is assumed to be 1.2 m below the centre.
            float yTop = hitTop ? hitDown.point.y : (c.y - 1.2f);
            _orbHeight = Mathf.Clamp(c.y - yTop, 0.2f, 10f);

            bool groundToShip = RuneOfLightPlugin.GroundGlowFlatOnShip.Value;
            Ship shipUnder = null;
            // Ship lookup first uses the collider hit under the centre, then MagiaShipPin. An
            // exception is logged and treated as no ship.
            if (groundToShip) {
                try {
                    if (hitTop && hitDown.collider != null)
                        shipUnder = hitDown.collider.GetComponentInParent<Ship>();
                    if (shipUnder == null)
                        shipUnder = MagiaShipPin.FindShipUnder(c);
                } catch (Exception ex) {
                    MagiaLog.Site("LightAreaFx.ShipUnder", ex);
                }
            }
            if (shipUnder != null) {
                _flatShip = true;
                // The deck level replaces yTop, and every ring vertex below then uses it,
                // flattening the disc on deck.
                float deckOrigin = hitTop ? yTop : (c.y - 1.2f);
                yTop = DeckLevel(c, ymax, down, deckOrigin);
            } else
                _flatShip = false;

            // Vertex heights are relative to root, which owns the mesh; x and z are offsets from
            // the centre.
            verts[0] = new Vector3(0f, yTop + GlowLift - c.y, 0f);
            uvs[0] = new Vector2(0.5f, 0.5f);
            cols[0] = Color.white;

            _groundPts[_groundCount++] = new Vector3(c.x, yTop, c.z);

            // Holds the last height per spoke, so a missed ray reuses the height inward on the
            // same spoke, starting from the centre height.
            float[] dropY = new float[segments];
            for (int s = 0; s < segments; s++) dropY[s] = yTop;

            for (int ring = 1; ring <= rings; ring++) {
                float r = radius * ring / rings;
                for (int s = 0; s < segments; s++) {
                    float ang = s * (Mathf.PI * 2f / segments);
                    float x = Mathf.Cos(ang) * r;
                    float z = Mathf.Sin(ang) * r;
                    float y;
                    if (_flatShip)
                        y = yTop;
                    else if (Physics.Raycast(new Vector3(c.x + x, ymax, c.z + z), Vector3.down, out RaycastHit hit, down, s_mask, QueryTriggerInteraction.Ignore))
                        y = hit.point.y;
                    else
                        y = dropY[s];
                    dropY[s] = y;

                    // Layout: vertex 0 is the centre, then each ring's segments in order.
                    int idx = 1 + (ring - 1) * segments + s;
                    verts[idx] = new Vector3(x, y + GlowLift - c.y, z);
                    // UVs map the disc onto the texture, so the outer ring lands on the texture's
                    // edge, where GlowTexture's alpha reaches 0.
                    uvs[idx] = new Vector2(0.5f + x / (2f * radius), 0.5f + z / (2f * radius));
                    cols[idx] = Color.white;
                    // Keeps a point with probability ring/rings, so outer rings, which cover more
                    // area, supply more spawn points.
                    if (UnityEngine.Random.value < (float)ring / (float)rings)
                        _groundPts[_groundCount++] = new Vector3(c.x + x, y, c.z + z);
                }
            }

            // A centre fan of segments triangles plus two per quad between rings: 48 + 11*48*2 =
            // 1104 triangles for a normal build.
            var tris = new int[(segments + (rings - 1) * segments * 2) * 3];
            int t = 0;
            for (int s = 0; s < segments; s++) {
                int next = (s + 1) % segments;
                // Centre, next, current runs clockwise seen from above, which Unity treats as
                // front-facing, so the disc faces up.
                tris[t++] = 0;
                tris[t++] = 1 + next;
                tris[t++] = 1 + s;
            }
            for (int ring = 1; ring < rings; ring++) {
                int inner = 1 + (ring - 1) * segments;
                int outer = 1 + ring * segments;
                for (int s = 0; s < segments; s++) {
                    int next = (s + 1) % segments;
                    tris[t++] = inner + s;
                    tris[t++] = inner + next;
                    tris[t++] = outer + s;
                    tris[t++] = inner + next;
                    tris[t++] = outer + next;
                    tris[t++] = outer + s;
                }
            }

            if (_glowMesh != null) {
                // Clearing first lets a build with a different vertex count (carried versus
                // normal) replace the old data without index mismatches.
                _glowMesh.Clear();
                _glowMesh.vertices = verts;
                _glowMesh.uv = uvs;
                _glowMesh.colors = cols;
                _glowMesh.triangles = tris;
                _glowMesh.RecalculateNormals();
                _glowMesh.RecalculateBounds();
            }
        }

        /// <summary>
        /// Built once and shared by all instances. Alpha is a Gaussian, exp(-3.2 d²), times a
        /// smoothstep that stays 1 up to d = 0.55 and reaches 0 at the disc edge. At d = 0.5 alpha
        /// ≈ 0.45, about 115 of 255; the corners past d = 1 are 0.
        /// </summary>
        private static Texture2D GlowTexture() {
            if (s_glowTex != null) return s_glowTex;
            var tex = new Texture2D(256, 256, TextureFormat.RGBA32, true) { name = "RoL_ground_glow_soft" };
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Trilinear;
            var px = new Color32[256 * 256];
            float half = 127.5f;
            for (int y = 0; y < 256; y++) {
                for (int x = 0; x < 256; x++) {
                    float d = Mathf.Sqrt((x - half) * (x - half) + (y - half) * (y - half)) / half;
                    float gauss = Mathf.Exp(-d * d * 3.2f);
                    float edge = Mathf.Clamp01((1f - d) / 0.45f);
                    float smooth = edge * edge * (3f - 2f * edge);
                    float a = gauss * smooth;
                    px[y * 256 + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(a * 255f));
                }
            }
            tex.SetPixels32(px);
            // Generates mipmaps and keeps the pixels readable.
            tex.Apply(true, false);
            s_glowTex = tex;
            return tex;
        }

        /// <summary>
        /// Built once and shared: a 32×32 dot with alpha (1 - d)², so d = 0.5 gives 0.25, about 64
        /// of 255.
        /// </summary>
        private static Texture2D DotTexture() {
            if (s_dotTex != null) return s_dotTex;
            var tex = new Texture2D(32, 32, TextureFormat.RGBA32, true) { name = "RoL_mote" };
            tex.wrapMode = TextureWrapMode.Clamp;
            var px = new Color32[32 * 32];
            float half = 15.5f;
            for (int y = 0; y < 32; y++) {
                for (int x = 0; x < 32; x++) {
                    float d = Mathf.Sqrt((x - half) * (x - half) + (y - half) * (y - half)) / half;
                    float a = Mathf.Clamp01(1f - d);
                    a *= a;
                    px[y * 32 + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(a * 255f));
                }
            }
            tex.SetPixels32(px);
            tex.Apply(true, false);
            s_dotTex = tex;
            return tex;
        }
    }

    /// <summary>
    /// Global brightness multiplier for the fill light, smoothed toward a target set by time of day
    /// and weather.
    /// </summary>
    internal static class LightConditions {
        private static float s_current = 1f;
        private static bool s_init;

        /// <summary>
        /// Returns 1 when adapting is switched off, leaving the smoothed value unused.
        /// </summary>
        public static float Multiplier {
            get { return RuneOfLightPlugin.AdaptToConditions.Value ? s_current : 1f; }
        }

        public static void Tick() {
            float target = Target();
            // The first call snaps to the target so a new session doesn't fade in from 1.
            if (!s_init) { s_current = target; s_init = true; return; }
            // Step speed grows with the gap. A gap of 1 moves about 0.83 per second; gaps under
            // 0.08 move at the floor of 0.2 / 3 ≈ 0.067 per second.
            s_current = Mathf.MoveTowards(s_current, target, Time.deltaTime / 3f * Mathf.Max(0.2f, Mathf.Abs(target - s_current) * 2.5f));
        }

        /// <summary>
        /// Returns 1 while no EnvMan exists. Negative config values are floored at 0.
        /// </summary>
        private static float Target() {
            EnvMan env = EnvMan.instance;
            if (env == null) return 1f;
            float day = Mathf.Max(0f, RuneOfLightPlugin.MultDay.Value);
            float dawn = Mathf.Max(0f, RuneOfLightPlugin.MultDusk.Value);
            float night = Mathf.Max(0f, RuneOfLightPlugin.MultNight.Value);
            float wet = Mathf.Max(0f, RuneOfLightPlugin.WeatherBonus.Value);
            float f = env.GetDayFraction();
            float baseMult;
            // Night below 0.22 and above 0.78, day from 0.32 to 0.68, with two 0.05-wide
            // smoothstep ramps through the dusk value on each side. At f = 0.245 the ramp is
            // halfway between night and dusk.
            if (f < 0.22f || f > 0.78f) baseMult = night;
            else if (f < 0.27f) baseMult = Mathf.Lerp(night, dawn, Mathf.SmoothStep(0f, 1f, (f - 0.22f) / 0.05f));
            else if (f < 0.32f) baseMult = Mathf.Lerp(dawn, day, Mathf.SmoothStep(0f, 1f, (f - 0.27f) / 0.05f));
            else if (f <= 0.68f) baseMult = day;
            else if (f < 0.73f) baseMult = Mathf.Lerp(day, dawn, Mathf.SmoothStep(0f, 1f, (f - 0.68f) / 0.05f));
            else baseMult = Mathf.Lerp(dawn, night, Mathf.SmoothStep(0f, 1f, (f - 0.73f) / 0.05f));

            bool weather = false;
            // Counts as bad weather when wet, when the environment name contains one of these
            // words, or when daytime fog density exceeds 0.02. An exception is logged and keeps
            // whatever was found before it.
            try {
                if (EnvMan.IsWet()) weather = true;
                var cur = env.GetCurrentEnvironment();
                if (cur != null) {
                    string nm = cur.m_name ?? "";
                    if (nm.IndexOf("snow", StringComparison.OrdinalIgnoreCase) >= 0
                        || nm.IndexOf("mist", StringComparison.OrdinalIgnoreCase) >= 0
                        || nm.IndexOf("fog", StringComparison.OrdinalIgnoreCase) >= 0
                        || nm.IndexOf("rain", StringComparison.OrdinalIgnoreCase) >= 0
                        || nm.IndexOf("storm", StringComparison.OrdinalIgnoreCase) >= 0
                        || nm.IndexOf("ash", StringComparison.OrdinalIgnoreCase) >= 0
                        || cur.m_fogDensityDay > 0.02f)
                        weather = true;
                }
            } catch (Exception ex) { MagiaLog.Site("LightConditions.Target#1", ex); }
            // Because wet is never negative, this works out to baseMult plus wet in bad weather
            // and baseMult otherwise.
            return Mathf.Min(baseMult + (weather ? wet : 0f), Mathf.Max(night, baseMult) + wet);
        }
    }
}
