/*
 * Draws a crimson, heartbeat-pulsing sphere field around a player: a camera-facing glyph and glow,
 * a per-vertex-coloured shell, orbiting mist, and streams of motes and smoke. Create builds the
 * object hierarchy once, using static materials and meshes that EnsureMaterials makes on first
 * use, and leaves it inactive. Show and SetTarget set the target centre and radius, and Hide
 * clears the active flag. LateUpdate eases the centre, radius and fade alpha toward their targets,
 * drives every visual from Heartbeat, and deactivates the object once it has faded and its
 * particle systems are empty. SetSource supplies the player whose hands and chest feed the
 * radiance stream.
 */
using System;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace RuneOfNaudiz
{
  /* U+16BE "Naudiz" (a.k.a. Nauthiz) the need-rune.
   * A sphere field around the caster:
   *   - Glyph + crimson glow billboard, pulsing with a heartbeat
   *     (big beat, smaller second beat, pause).
   *   - Per-vertex animated shell with a crimson rim.
   *   - Crimson smoke mist orbiting inside the field.
   *   - Particle streams between the caster and the field center. */
  internal class NaudizField : MonoBehaviour
  {
    /// <summary>
    /// Sphere resolution in latitude rings and longitude segments; both the shell vertex count and
    /// the index count come from these.
    /// </summary>
    private const int Lat = 16, Lon = 28;
    /// <summary>
    /// Alpha moves by dt divided by these, so a full fade-in takes 0.25 s and a full fade-out 0.7
    /// s.
    /// </summary>
    private const float FadeInSec = 0.25f, FadeOutSec = 0.7f;
    internal bool OwnGlyph = true;   // glyph renderer shown only when set
    /// <summary>
    /// Runs on the first frame the object is active, not at Create, because Create deactivates it;
    /// the lambda hands over the smoothed Radius as it changes.
    /// </summary>
    private void Start() { MagiaRuniczna.MagiaRuneFx.Attach(this, MagiaRuniczna.MagiaRuneId.Naudiz, () => Radius, 0); }
    private const float StreamSpeed = 4.5f;
    private const float GlyphSize = 0.51f, GlowSize = 1.0f;
    /// <summary>
    /// Radiance particles per second at full alpha; EmitRadiance scales this by the current alpha.
    /// </summary>
    private const float RadianceRate = 30f;
    /// <summary>
    /// The shell colours are recomputed at most 20 times a second rather than every frame.
    /// </summary>
    private const float ShellUpdateSec = 0.05f;
    /// <summary>
    /// Shared by every field and built once by EmitStream's sibling EnsureMaterials; any of them
    /// may stay null if no shader is found.
    /// </summary>
    private static Material s_glyphMat, s_glowMat, s_shellAlphaMat, s_shellAddMat, s_moteMat, s_smokeMat;
    private static Mesh s_quad;
    private static Vector3[] s_sphereNormals;
    private static int[] s_sphereTris;

    private Transform _billboard, _shellT, _mistRoot;
    private Transform _glyphT, _glowT;
    private MeshRenderer _glyphR, _glowR, _shellAR, _shellBR;
    private Material _glyphMatI, _glowMatI, _mistMatI;
    private Mesh _shellMesh;
    private Color32[] _shellColors;
    private Light _light;
    private ParticleSystem _ps, _mist, _rad;
    /// <summary>
    /// One set of emit parameters per system, reused for every Emit call; each caller overwrites
    /// all the fields it relies on before emitting.
    /// </summary>
    private ParticleSystem.EmitParams _ep, _rp;
    private Player _source;
    private VisEquipment _vis;
    private Vector3 _targetCenter, _center;
    private float _targetRadius, _radius;
    private bool _active;
    private float _alpha;
    private float _nextShell, _radAcc;
    private int _radCounter;
    /// <summary>
    /// False until the first SetTarget after construction or after a fully faded Show, so that call
    /// snaps the centre instead of easing toward it.
    /// </summary>
    private bool _hasCenter;

    internal bool Active => _active;
    internal bool Visible => _active || _alpha > 0.001f;
    internal Vector3 Center => _center;
    internal float Radius => _radius;

    // ---------------- per-frame ----------------

    private void LateUpdate()
    {
      float dt = Time.deltaTime;
      float alphaTarget = _active ? 1f : 0f;
      // Fades in toward 1 while active and out toward 0 otherwise, at the rates from FadeInSec and
      // FadeOutSec.
      _alpha = Mathf.MoveTowards(_alpha, alphaTarget, dt / (_active ? FadeInSec : FadeOutSec));
      // Switches itself off only when fully faded and when neither stream system still has
      // particles in flight, so streams finish their travel after Hide; the mist is cleared
      // because it would otherwise resume mid-life on the next Show.
      if (!_active && _alpha <= 0.001f && (_ps == null || _ps.particleCount == 0) &&
          (_rad == null || _rad.particleCount == 0))
      {
        if (_mist != null) _mist.Clear(true);
        gameObject.SetActive(false);
        return;
      }

      // follow the target center smoothly
      _center = Vector3.Lerp(_center, _targetCenter, 1f - Mathf.Exp(-dt * 18f));
      // Radius changes linearly at up to 6 units per second.
      _radius = Mathf.MoveTowards(_radius, _targetRadius, dt * 6f);
      transform.position = _center;

      Transform cam = null;
      // Falls back to Camera.main, then to a point 5 units behind the centre, so a direction
      // always exists for billboarding and the rim term.
      try { cam = GameCamera.instance != null ? GameCamera.instance.transform : null; } catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("RuneOfNaudiz/NaudizField.LateUpdate#1", ex); }
      if (cam == null && Camera.main != null) cam = Camera.main.transform;
      Vector3 camPos = cam != null ? cam.position : _center - Vector3.forward * 5f;
      Vector3 toCam = _center - camPos;
      // Skipped when the camera sits on the centre, since LookRotation needs a non-zero direction.
      if (toCam.sqrMagnitude > 1e-4f)
        _billboard.rotation = Quaternion.LookRotation(toCam.normalized, Vector3.up);

      // heartbeat drives scale, glow and light
      float t = Time.time;
      float beat = Heartbeat(t);
      // scale and fade the glyph/glow with alpha
      float a = _alpha;
      bool bright = a > 0.01f;
      // Example: at alpha 0.5 and a full beat, the glyph scale is 0.51 * 1.06 * 0.8, about 0.43.
      _glyphT.localScale = Vector3.one * (GlyphSize * (1f + 0.06f * beat) * Mathf.Lerp(0.6f, 1f, a));
      _glowT.localScale = Vector3.one * (GlowSize * (1f + 0.12f * beat) * Mathf.Lerp(0.5f, 1f, a));
      // Only the glyph depends on OwnGlyph; the glow, shell and light still show when it is
      // cleared.
      if (_glyphR != null) _glyphR.enabled = bright && OwnGlyph;
      if (_glowR != null) _glowR.enabled = bright;
      if (_glyphMatI != null) MagiaRuniczna.FxUtil.SetMatColor(_glyphMatI, new Color(1f, 1f, 1f, a));
      if (_glowMatI != null)
        MagiaRuniczna.FxUtil.SetMatColor(_glowMatI, new Color(0.75f, 0.05f, 0.09f, (0.45f + 0.25f * beat) * a));
      if (_light != null)
      {
        float lt = (0.9f + 0.7f * beat) * a;
        // Eases toward the beat-driven target at 8 units per second, which also lets the 2.6 flash
        // from PlayPulse decay over about a quarter second.
        _light.intensity = Mathf.MoveTowards(_light.intensity, lt, dt * 8f);
        _light.enabled = _light.intensity > 0.01f;
      }

      // The shell mesh holds unit-sphere directions, so this scale alone sets its world radius,
      // plus a 1.2% swell on each beat.
      float shellR = _radius * (1f + 0.012f * beat);
      _shellT.localScale = Vector3.one * shellR;
      if (_shellAR != null) _shellAR.enabled = bright;
      if (_shellBR != null) _shellBR.enabled = bright;
      // Throttled by _nextShell and skipped while invisible, since each update rewrites every
      // vertex colour.
      if (bright && _shellMesh != null && t >= _nextShell)
      {
        _nextShell = t + ShellUpdateSec;
        UpdateShellColors(camPos, shellR, t, beat, a);
      }

      // mist scales with the field, emits only while active
      _mistRoot.localScale = Vector3.one * _radius;
      if (_mist != null)
      {
        var em = _mist.emission;
        // Only emission stops on Hide; existing puffs live out their 3.5 to 5 s lifetime while the
        // field fades.
        em.rateOverTime = _active ? 8f : 0f;
      }
      if (_mistMatI != null) MagiaRuniczna.FxUtil.SetMatColor(_mistMatI, new Color(1f, 1f, 1f, a));

      // Radiance is only emitted while active; fading out stops new smoke but not smoke already in
      // flight.
      if (_active) EmitRadiance(dt, a);
    }

    private void OnDestroy()
    {
      // Only per-instance copies and the shell mesh are destroyed here; the static shared
      // materials and meshes outlive every field.
      if (_glyphMatI != null) Destroy(_glyphMatI);
      if (_glowMatI != null) Destroy(_glowMatI);
      if (_mistMatI != null) Destroy(_mistMatI);
      if (_shellMesh != null) Destroy(_shellMesh);
    }

    // ---------------- construction ----------------

    internal static NaudizField Create(string name)
    {
      GameObject go = new GameObject(name);
      // Survives scene loads; the object starts inactive until Show or PlayPulse switches it on.
      DontDestroyOnLoad(go);
      NaudizField s = go.AddComponent<NaudizField>();
      s.Build();
      go.SetActive(false);
      return s;
    }

    /// <summary>
    /// Returns roughly 0 to 1: at phase 0 the first term gives 1; at phase 0.24 the first term is
    /// near e^-11.8 and the second gives 0.6; between 0.4 and 1.0 all three terms are near 0.
    /// </summary>
    internal static float Heartbeat(float t)
    {
      // 1.15 s cycle: big beat at 0, smaller beat at 0.24, then a pause;
      // the third term smooths the big beat across the cycle wrap.
      float p = t % 1.15f;
      float d1 = (p - 0.00f) / 0.07f;
      float d2 = (p - 0.24f) / 0.08f;
      float d3 = (p - 1.15f) / 0.07f;
      return Mathf.Exp(-d1 * d1) + 0.60f * Mathf.Exp(-d2 * d2) + Mathf.Exp(-d3 * d3);
    }

    /// <summary>
    /// Must run after the GameObject exists and before any Show; the caster's hands and chest come
    /// later through SetSource.
    /// </summary>
    private void Build()
    {
      EnsureMaterials();
      _billboard = new GameObject("Billboard").transform;
      _billboard.SetParent(transform, false);

      // own material copies: per-object fade alpha
      if (s_glyphMat != null) _glyphMatI = new Material(s_glyphMat) { hideFlags = HideFlags.HideAndDontSave };
      if (s_glowMat != null) _glowMatI = new Material(s_glowMat) { hideFlags = HideFlags.HideAndDontSave };
      _glowT = MakeQuad(_billboard, "Glow", _glowMatI, out _glowR);
      _glowT.localScale = Vector3.one * GlowSize;
      // Sits 0.02 units along the billboard's forward axis, which LateUpdate points away from the
      // camera, so the glow is just behind the glyph.
      _glowT.localPosition = new Vector3(0f, 0f, 0.02f);
      _glyphT = MakeQuad(_billboard, "Glyph", _glyphMatI, out _glyphR);
      _glyphT.localScale = Vector3.one * GlyphSize;

      // crimson dynamic light
      GameObject lgo = new GameObject("Light");
      lgo.transform.SetParent(transform, false);
      _light = lgo.AddComponent<Light>();
      _light.type = LightType.Point;
      _light.color = new Color(0.85f, 0.08f, 0.12f);
      _light.range = 3.2f;
      _light.intensity = 0f;
      _light.shadows = LightShadows.None;

      // animated shell
      _shellT = new GameObject("Shell").transform;
      _shellT.SetParent(transform, false);
      // Without sphere data (no usable shader found) the shell is never built, and LateUpdate
      // skips it because _shellMesh stays null.
      if (s_sphereNormals != null)
      {
        _shellMesh = new Mesh { name = "RoN_Shell" };
        // Marked dynamic because colors32 is rewritten up to 20 times a second.
        _shellMesh.MarkDynamic();
        // Unit directions serve as both positions and normals; scale is applied by _shellT.
        _shellMesh.vertices = s_sphereNormals;
        _shellMesh.normals = s_sphereNormals;
        _shellColors = new Color32[s_sphereNormals.Length];
        _shellMesh.colors32 = _shellColors;
        _shellMesh.triangles = s_sphereTris;
        _shellMesh.RecalculateBounds();
        _shellAR = MakeMeshRenderer(_shellT, "ShellA", _shellMesh, s_shellAlphaMat);
        if (s_shellAddMat != null)
          _shellBR = MakeMeshRenderer(_shellT, "ShellB", _shellMesh, s_shellAddMat);
      }

      // drain motes
      _ps = MakeEmitPs("Drain", 600, s_moteMat, ParticleSystemRenderMode.Stretch);
      {
        var col = _ps.colorOverLifetime;
        col.enabled = true;
        Gradient g = new Gradient();
        // red ramp: deep oxblood core -> mid crimson -> pale red
        g.SetKeys(new GradientColorKey[]
        {
          new GradientColorKey(new Color(0.45f, 0.02f, 0.05f), 0f),
          new GradientColorKey(new Color(0.95f, 0.14f, 0.17f), 0.7f),
          new GradientColorKey(new Color(1.00f, 0.45f, 0.40f), 1f)
        }, new GradientAlphaKey[]
        {
          new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.9f, 0.18f),
          new GradientAlphaKey(0.85f, 0.8f), new GradientAlphaKey(0f, 1f)
        });
        col.color = g;
        var sz = _ps.sizeOverLifetime;
        sz.enabled = true;
        sz.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
          new Keyframe(0f, 0.6f), new Keyframe(0.35f, 1.0f), new Keyframe(1f, 0.25f)));
        // damped noise for a slight flow
        var noise = _ps.noise;
        noise.enabled = true;
        noise.strength = 0.35f;
        noise.frequency = 0.9f;
        noise.scrollSpeed = 0.5f;
        noise.damping = true;
        noise.quality = ParticleSystemNoiseQuality.Low;
        var mr = _ps.GetComponent<ParticleSystemRenderer>();
        // Stretch mode: the streak length grows slightly with speed.
        if (mr != null) { mr.velocityScale = 0.06f; mr.lengthScale = 1.3f; }
      }

      // radiance: smoke streaming from the caster into the field
      _rad = MakeEmitPs("Radiance", 260, s_smokeMat, ParticleSystemRenderMode.Stretch);
      {
        var col = _rad.colorOverLifetime;
        col.enabled = true;
        Gradient g = new Gradient();
        g.SetKeys(new GradientColorKey[]
        {
          new GradientColorKey(new Color(0.55f, 0.55f, 0.55f), 0f),
          new GradientColorKey(new Color(1f, 1f, 1f), 1f)
        }, new GradientAlphaKey[]
        {
          new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.85f, 0.2f),
          new GradientAlphaKey(0.6f, 0.75f), new GradientAlphaKey(0f, 1f)
        });
        col.color = g;
        var sz = _rad.sizeOverLifetime;
        sz.enabled = true;
        sz.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
          new Keyframe(0f, 0.5f), new Keyframe(0.4f, 1.0f), new Keyframe(1f, 0.55f)));
        // soft swirl on the puffs
        var noise = _rad.noise;
        noise.enabled = true;
        noise.strength = 0.45f; noise.frequency = 1.4f; noise.scrollSpeed = 0.8f;
        noise.damping = true;
        noise.quality = ParticleSystemNoiseQuality.Low;
        var mr = _rad.GetComponent<ParticleSystemRenderer>();
        // Caps on-screen size so close smoke puffs do not fill the view.
        if (mr != null) { mr.velocityScale = 0.12f; mr.lengthScale = 1.6f; mr.maxParticleSize = 0.12f; }
      }

      // mist: billboarded crimson smoke orbiting inside the field
      _mistRoot = new GameObject("MistRoot").transform;
      _mistRoot.SetParent(transform, false);
      if (s_smokeMat != null) _mistMatI = new Material(s_smokeMat) { hideFlags = HideFlags.HideAndDontSave };
      var goM = new GameObject("Mist");
      goM.transform.SetParent(_mistRoot, false);
      _mist = goM.AddComponent<ParticleSystem>();
      // Stopped first because duration and other main settings can only be changed while the
      // system is not playing.
      _mist.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
      var mm = _mist.main;
      mm.loop = true;
      mm.playOnAwake = false;
      mm.duration = 5;
      mm.startLifetime = new ParticleSystem.MinMaxCurve(3.5f, 5f);
      mm.startSpeed = new ParticleSystem.MinMaxCurve(0f, 0.04f);
      mm.startSize = new ParticleSystem.MinMaxCurve(0.42f, 0.75f);
      mm.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
      mm.startColor = new ParticleSystem.MinMaxGradient(
        new Color(0.22f, 0.01f, 0.03f, 1f), new Color(0.42f, 0.03f, 0.06f, 1f));
      // At 8 per second with up to a 5 s life, emission would reach about 40; this cap holds it at
      // 36.
      mm.maxParticles = 36;
      mm.simulationSpace = ParticleSystemSimulationSpace.Local;
      mm.scalingMode = ParticleSystemScalingMode.Hierarchy;
      var em = _mist.emission;
      em.enabled = true;
      em.rateOverTime = 8f;
      var shape = _mist.shape;
      shape.enabled = true;
      shape.shapeType = ParticleSystemShapeType.Sphere;
      shape.radius = 0.72f;
      shape.radiusThickness = 1f;
      var mv = _mist.velocityOverLifetime;  // gentle spin + inward drift
      mv.enabled = true;
      mv.space = ParticleSystemSimulationSpace.Local;
      mv.orbitalX = new ParticleSystem.MinMaxCurve(0f, 0f);
      mv.orbitalZ = new ParticleSystem.MinMaxCurve(0f, 0f);
      // Orbits only around the local Y axis, with a slight inward radial pull.
      mv.orbitalY = new ParticleSystem.MinMaxCurve(0.30f, 0.45f);
      mv.radial = new ParticleSystem.MinMaxCurve(-0.03f);
      var mrot = _mist.rotationOverLifetime;
      mrot.enabled = true;
      mrot.z = new ParticleSystem.MinMaxCurve(-0.35f, 0.35f);
      var mcol = _mist.colorOverLifetime;  // fade in and out over the lifetime
      mcol.enabled = true;
      Gradient gm = new Gradient();
      gm.SetKeys(new GradientColorKey[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
        new GradientAlphaKey[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.3f, 0.3f),
                                 new GradientAlphaKey(0.22f, 0.7f), new GradientAlphaKey(0f, 1f) });
      mcol.color = gm;
      var mrend = goM.GetComponent<ParticleSystemRenderer>();
      if (mrend != null)
      {
        mrend.renderMode = ParticleSystemRenderMode.Billboard;
        if (_mistMatI != null)
          mrend.sharedMaterial = _mistMatI;
        mrend.maxParticleSize = 0.28f;
        mrend.shadowCastingMode = ShadowCastingMode.Off;
        mrend.receiveShadows = false;
      }

      // Shape application is off, so the position set by each emitter is used exactly as given.
      _ep = new ParticleSystem.EmitParams { applyShapeToPosition = false };
      _rp = new ParticleSystem.EmitParams { applyShapeToPosition = false };
    }

    // stream particle system: emission off, fed via Emit
    private ParticleSystem MakeEmitPs(string name, int max, Material mat, ParticleSystemRenderMode mode)
    {
      GameObject go = new GameObject(name);
      go.transform.SetParent(transform, false);
      ParticleSystem ps = go.AddComponent<ParticleSystem>();
      ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
      var main = ps.main;
      main.loop = true;
      main.playOnAwake = false;
      main.duration = 1f;
      main.startSpeed = 0f;
      main.startLifetime = 1f;
      main.startSize = 0.12f;
      main.maxParticles = max;
      // World space keeps emitted particles on their own paths instead of dragging them along as
      // the field centre moves.
      main.simulationSpace = ParticleSystemSimulationSpace.World;
      main.gravityModifier = 0f;
      var em = ps.emission;
      em.enabled = false;
      var sh = ps.shape;
      sh.enabled = false;
      var r = go.GetComponent<ParticleSystemRenderer>();
      if (r != null)
      {
        r.renderMode = mode;
        if (mat != null) r.sharedMaterial = mat;
        r.shadowCastingMode = ShadowCastingMode.Off;
        r.receiveShadows = false;
      }
      // Left playing with emission disabled, so particles appear only through explicit Emit calls
      // and still advance each frame.
      ps.Play();
      return ps;
    }

    private static Transform MakeQuad(Transform parent, string name, Material mat, out MeshRenderer r)
    {
      GameObject go = new GameObject(name);
      go.transform.SetParent(parent, false);
      MeshFilter mf = go.AddComponent<MeshFilter> ();
      mf.sharedMesh = s_quad;
      r = go.AddComponent<MeshRenderer>();
      r.sharedMaterial = mat;
      r.shadowCastingMode = ShadowCastingMode.Off;
      r.receiveShadows = false;
      return go.transform;
    }

    // ---------------- source binding + effects ----------------

    internal void SetSource(Player p)
    {
      // Repeated calls with the same player keep the cached VisEquipment.
      if (_source == p) return;
      _source = p;
      _vis = null;
      try { if (p != null) _vis = p.GetComponent<VisEquipment>(); } catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("NaudizField.SetSource#1", ex); }
    }

    internal void SetTarget(Vector3 center, float radius)
    {
      _targetCenter = center;
      // Radius is held to at least 0.5 here, though Show may already have snapped _radius to a
      // smaller raw value.
      _targetRadius = Mathf.Max(0.5f, radius);
      if (!_hasCenter)
      {
        _center = center;
        _hasCenter = true;
        transform.position = center;
      }
    }

    private void EnsurePlaying()
    {
      try
      {
        if (_ps != null && !_ps.isPlaying) _ps.Play();
        if (_rad != null && !_rad.isPlaying) _rad.Play();
        if (_mist != null && !_mist.isPlaying) _mist.Play();
      }
      catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("NaudizField.EnsurePlaying#1", ex); }
    }

    // stream motes target the field center point
    internal void EmitStream(Vector3 from, int count)
    {
      // Emits nothing once the field has fully faded, even if the object is still active.
      if (_ps == null || count <= 0 || !Visible) return;
      for (int i = 0; i < count; i++)
      {
        Vector3 orig = from + UnityEngine.Random.insideUnitSphere * 0.35f;
        Vector3 to = _center + UnityEngine.Random.insideUnitSphere * 0.08f - orig;
        float distTo = to.magnitude;
        // Particles that would spawn within 0.2 of the centre are skipped rather than given a
        // near-zero direction.
        if (distTo < 0.2f) continue;
        float sp = StreamSpeed * UnityEngine.Random.Range(0.8f, 1.2f);
        _ep.position = orig;
        _ep.velocity = to / distTo * sp;
        // Lifetime is travel time, so each mote dies on reaching the centre; for example 4.5 units
        // at 4.5 per second lives 1 s.
        _ep.startLifetime = distTo / sp;
        _ep.startSize = UnityEngine.Random.Range(0.07f, 0.15f);
        _ep.startColor = new Color32(235, 36, 44, 230);
        _ps.Emit(_ep, 1);
      }
    }

    // burst flying from the field center toward the chest, with a light flash
    internal void PlayPulse(Vector3 chest, int count = 42)
    {
      if (_ps == null) return;
      // Can reactivate a hidden field on its own, but it does not set _active, so alpha stays at 0
      // and the object switches off again once these particles expire.
      if (!gameObject.activeSelf) gameObject.SetActive(true);
      EnsurePlaying();
      for (int i = 0; i < count; i++)
      {
        Vector3 orig = _center + UnityEngine.Random.insideUnitSphere * 0.35f;
        Vector3 to = chest + UnityEngine.Random.insideUnitSphere * 0.2f - orig;
        // Distance is floored at 0.3, which keeps the division and lifetime finite when the chest
        // is at the centre.
        float distTo = Mathf.Max(0.3f, to.magnitude);
        float sp = UnityEngine.Random.Range(3.5f, 6f);
        _ep.position = orig;
        _ep.velocity = to / distTo * sp;
        _ep.startLifetime = distTo / sp;
        _ep.startSize = UnityEngine.Random.Range(0.1f, 0.2f);
        _ep.startColor = new Color32(255, 70, 70, 255);
        _ps.Emit(_ep, 1);
      }
      // Overrides the eased intensity for one flash; LateUpdate pulls it back toward the beat
      // level.
      if (_light != null) _light.intensity = 2.6f;
    }

    // crimson smoke from both hands and the chest into the field center
    private void EmitRadiance(float dt, float a)
    {
      if (_rad == null || _source == null) return;
      // The fractional accumulator keeps the average rate at RadianceRate times alpha at any frame
      // rate: at 60 fps and full alpha it adds 0.5 per frame, so one particle every second frame.
      _radAcc += dt * RadianceRate * a;
      int n = (int)_radAcc;
      if (n <= 0) return;
      _radAcc -= n;
      // After the whole part is subtracted, anything over 6 is dropped, limiting the burst after a
      // long frame.
      if (n > 6) n = 6;
      Vector3 chest;
      // If the centre point cannot be read, this frame emits nothing; its accumulated count has
      // already been consumed.
      try { chest = _source.GetCenterPoint(); } catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("NaudizField.L519", ex); return; }
      Transform lh = null, rh = null;
      if (_vis != null) { lh = _vis.m_leftHand; rh = _vis.m_rightHand; }
      for (int i = 0; i < n; i++)
      {
        // A 5-step cycle: steps 0 and 1 use the right hand, 2 and 3 the left, 4 the chest; a
        // missing hand falls through to the next option.
        int idx = _radCounter++ % 5;
        Vector3 orig;
        if (idx <= 1 && rh != null) orig = rh.position;
        else if (idx <= 3 && lh != null) orig = lh.position;
        else orig = chest + UnityEngine.Random.insideUnitSphere * 0.30f;
        orig += UnityEngine.Random.insideUnitSphere * 0.08f;
        Vector3 to = _center + UnityEngine.Random.insideUnitSphere * 0.10f - orig;
        float dist = to.magnitude;
        // Sources already near the centre are skipped.
        if (dist < 0.25f) continue;
        float sp = UnityEngine.Random.Range(2f, 3f);
        _rp.position = orig;
        _rp.velocity = to / dist * sp;
        _rp.startLifetime = dist / sp;
        _rp.startSize = UnityEngine.Random.Range(0.1f, 0.24f);
        byte smokeA = (byte)UnityEngine.Random.Range(70, 150);
        // Example: smokeA 140 gives (140, 10, 15, 200), a dark crimson whose brightness varies per
        // puff.
        _rp.startColor = new Color32(smokeA, (byte)(smokeA / 14), (byte)(smokeA / 9), 200); // crimson smoke
        _rad.Emit(_rp, 1);
        // The counter has already been incremented, so every fourth radiance particle also sends a
        // small, 30% faster mote along the same line.
        if ((_radCounter & 3) == 0 && _ps != null)
        {
          _ep.position = orig;
          _ep.velocity = to / dist * (sp * 1.3f);
          _ep.startLifetime = dist / (sp * 1.3f);
          _ep.startSize = UnityEngine.Random.Range(0.04f, 0.08f);
          _ep.startColor = new Color32(210, 28, 36, 200);
          _ps.Emit(_ep, 1);
        }
      }
    }

    // ---------------- shared resources ----------------

    private static void EnsureMaterials()
    {
      // Guarded by the glyph material, so the set is built only once; if no shader is found,
      // everything stays null and a later call tries again.
      if (s_glyphMat != null) return;
      Shader tr, addMat;
      string which;
      tr = MagiaRuniczna.FxUtil.FindTransparentShader(out which);
      addMat = Shader.Find("Legacy Shaders/Particles/Additive") ?? Shader.Find("Particles/Additive");
      if (tr == null) tr = addMat;
      if (tr == null) return;
      // Additive layers fall back to the transparent shader when no additive particle shader
      // exists.
      Shader addS = addMat ?? tr;
      s_glyphMat = new Material(tr) { name = "RoN_Glyph", hideFlags = HideFlags.HideAndDontSave, renderQueue = 3100 };
      if (s_glyphMat.HasProperty("_MainTex")) s_glyphMat.mainTexture = RuneVisual.BigGlyphTexture();
      MagiaRuniczna.FxUtil.SetMatColor(s_glyphMat, Color.white);
      // Queue 3099 draws the glow just before the glyph at 3100; the shell layers (3010, 3011) and
      // smoke (3020) draw before both.
      s_glowMat = new Material(addS) { name = "RoN_Glow", hideFlags = HideFlags.HideAndDontSave, renderQueue = 3099 };
      if (s_glowMat.HasProperty("_MainTex")) s_glowMat.mainTexture = RuneVisual.GlowTexture();
      MagiaRuniczna.FxUtil.SetMatColor(s_glowMat, new Color(0.75f, 0.06f, 0.10f, 0.55f));
      // shell materials: alpha layer + optional additive layer
      s_shellAlphaMat = new Material(tr) { name = "RoN_ShellA", hideFlags = HideFlags.HideAndDontSave, renderQueue = 3010 };
      if (s_shellAlphaMat.HasProperty("_MainTex")) s_shellAlphaMat.mainTexture = Texture2D.whiteTexture;
      MagiaRuniczna.FxUtil.SetMatColor(s_shellAlphaMat, Color.white);
      // The additive shell layer exists only with a real additive shader, so Build then creates a
      // single shell renderer.
      if (addMat != null)
      {
        s_shellAddMat = new Material(addMat) { name = "RoN_ShellB", hideFlags = HideFlags.HideAndDontSave, renderQueue = 3011 };
        if (s_shellAddMat.HasProperty("_MainTex")) s_shellAddMat.mainTexture = Texture2D.whiteTexture;
        MagiaRuniczna.FxUtil.SetMatColor(s_shellAddMat, new Color(0.36f, 0.36f, 0.36f, 0.5f));
      }
      s_moteMat = new Material(addS) { name = "RoN_Motes", hideFlags = HideFlags.HideAndDontSave };
      if (s_moteMat.HasProperty("_MainTex")) s_moteMat.mainTexture = RuneVisual.DotTexture();
      MagiaRuniczna.FxUtil.SetMatColor(s_moteMat, new Color(0.5f, 0.5f, 0.5f, 0.5f));
      s_smokeMat = new Material(tr) { name = "RoN_Smoke", hideFlags = HideFlags.HideAndDontSave, renderQueue = 3020 };
      if (s_smokeMat.HasProperty("_MainTex")) s_smokeMat.mainTexture = RuneVisual.SmokeTexture();
      MagiaRuniczna.FxUtil.SetMatColor(s_smokeMat, Color.white);

      Mesh m = new Mesh { name = "RoN_Quad" };
      m.vertices = new Vector3[]
      {
        new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f),
        new Vector3(0.5f, 0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f)
      };
      m.uv = new Vector2[]
      {
        new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(0f, 1f)
      };
      m.colors = new Color[] { Color.white, Color.white, Color.white, Color.white };
      // The same two triangles are listed in both windings, so the quad shows from either side
      // whatever way the billboard turns.
      m.triangles = new int[] { 0, 2, 1, 0, 3, 2, 0, 1, 2, 0, 2, 3 };
      m.RecalculateNormals();
      m.RecalculateBounds();
      s_quad = m;

      // unit sphere for the shell (17 x 29 = 493 verts)
      s_sphereNormals = new Vector3[(Lat + 1) * (Lon + 1)];
      int si = 0;
      for (int la = 0; la <= Lat; la++)
      {
        float theta = Mathf.PI * la / Lat;
        float sinT = Mathf.Sin(theta), cosT = Mathf.Cos(theta);
        for (int lo = 0; lo <= Lon; lo++)
        {
          float phi = Mathf.PI * 2f * lo / Lon;
          // Columns lo = 0 and lo = Lon share positions (phi 0 and 2π), giving a duplicated seam
          // so each ring closes without wrapping indices.
          s_sphereNormals[si++] = new Vector3(sinT * Mathf.Cos(phi), cosT, sinT * Mathf.Sin(phi));
        }
      }
      // Two triangles per ring-segment cell: 16 * 28 * 2 = 896 triangles, 2688 indices.
      s_sphereTris = new int[Lat * Lon * 6];
      si = 0;
      for (int la = 0; la < Lat; la++)
      {
        for (int lo = 0; lo < Lon; lo++)
        {
          int a = la * (Lon + 1) + lo;
          // b is the same column one ring down; adding Lon + 1 skips the full row including the
          // seam vertex.
          int b = a + Lon + 1;
          s_sphereTris[si++] = a;
          s_sphereTris[si++] = b;
          s_sphereTris[si++] = a + 1;
          s_sphereTris[si++] = a + 1;
          s_sphereTris[si++] = b;
          s_sphereTris[si++] = b + 1;
        }
      }
    }

    private static MeshRenderer MakeMeshRenderer(Transform parent, string name, Mesh mesh, Material mat)
    {
      GameObject go = new GameObject(name);
      go.transform.SetParent(parent, false);
      go.AddComponent<MeshFilter>().sharedMesh = mesh;
      MeshRenderer mr = go.AddComponent<MeshRenderer>();
      mr.sharedMaterial = mat;
      mr.shadowCastingMode = ShadowCastingMode.Off;
      mr.receiveShadows = false;
      return mr;
    }

    // ---------------- API ----------------

    internal void Show(Vector3 center, float radius)
    {
      if (!gameObject.activeSelf) gameObject.SetActive(true);
      // Example: re-showing mid fade-out keeps the current centre and radius and eases from them;
      // only a fully faded field snaps to the new values.
      if (!_active && _alpha <= 0.001f) { _hasCenter = false; _radius = radius; } // hard snap only from a fully off shell
      _active = true;
      EnsurePlaying();
      SetTarget(center, radius);
    }

    /// <summary>
    /// Only clears the flag; LateUpdate handles the fade-out and the eventual deactivation.
    /// </summary>
    internal void Hide()
    {
      _active = false;
    }

    /*
     * Animated shell: per-vertex colors carry the whole effect. A rolling
     * Perlin-noise mask adds bright crests; the rim (vertices seen edge-on)
     * glows crimson while vertices facing the camera stay dark. Fades when
     * the camera is inside the field.
     */
    private void UpdateShellColors(Vector3 camPos, float r, float t, float beat, float a)
    {
      Vector3[] dir = s_sphereNormals;
      float toCam = (camPos - _center).magnitude;
      // Example with r = 2: the camera closer than 1.7 to the centre gives 0.3, from 2.3 outward
      // gives 1, with linear blending between.
      float closeness = Mathf.Lerp(0.3f, 1f, Mathf.InverseLerp(r * 0.85f, r * 1.15f, toCam));
      float pulse = 1f + 0.35f * beat;
      float roll = t * 0.15f;
      for (int i = 0; i < dir.Length; i++)
      {
        Vector3 d = dir[i];
        Vector3 wp = _center + d * r;
        Vector3 v = camPos - wp;
        float vl = v.magnitude;
        // Since d is unit length, this is the absolute cosine between the vertex direction and the
        // view line, so both near and far sides count the same.
        float facing = vl > 1e-4f ? Mathf.Abs((d.x * v.x + d.y * v.y + d.z * v.z) / vl) : 1f;
        // Example: facing 0.5 gives about 0.22; an edge-on vertex (facing 0) gives the full 1.
        float fres = Mathf.Pow(1f - facing, 2.2f); // rim term: vertices facing the camera -> dark
        // roll the noise around the sphere + crawl
        float th = roll + d.y * 0.9f;
        float cs = Mathf.Cos(th), sn = Mathf.Sin(th);
        float lx = d.x * cs - d.z * sn;
        float lz = d.x * sn + d.z * cs;
        float n = Mathf.PerlinNoise(lx * 1.7f + 11.3f, lz * 1.7f + d.y * 1.2f + 5.7f - t * ShellUpdateSec);
        float hi = Mathf.Clamp01((n - 0.45f) * 3f); // bright wispy crests
        float heat = Mathf.Clamp01(fres * 0.9f + hi * 0.25f);
        // The pulse can push this above 1, so it is clamped before conversion to a byte.
        float alpha = (0.06f + 0.55f * fres) * (0.7f + 0.6f * n) * pulse * a * closeness;
        _shellColors[i] = new Color32(
          (byte)(255 * Mathf.Lerp(0.16f, 0.88f, heat)),
          (byte)(255 * Mathf.Lerp(0f, 0.07f, heat)),
          (byte)(255 * Mathf.Lerp(0.02f, 0.11f, heat)),
          (byte)(255 * Mathf.Clamp01(alpha)));
      }
      // The array is assigned back, because editing _shellColors alone does not update the mesh.
      _shellMesh.colors32 = _shellColors;
    }
  }
}
