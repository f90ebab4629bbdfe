/*
 * Shows a cloud effect under a flying player and keeps each peer's copy in step with the flyer.
 * Notify takes the local player's flight state, limits how often it sends while flying, stores the
 * flying flag in the player's ZDO when this client owns it, and broadcasts a package of id, flag,
 * bank, speed and player id. OnRpc checks those numbers, finds the character by ZDOID or by player
 * id, and Attach adds or reuses a RaidhoCloudFxView on it. The view builds its particle systems
 * and trail the first time it is shown, follows the character in LateUpdate, and destroys itself
 * 1.1 seconds after PuffAndClose or as soon as its target is gone. All views share one runtime
 * soft texture.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using MagiaRuniczna;
using UnityEngine;
using UnityEngine.Rendering;

namespace RuneOfRaidho
{
 /// <summary>Przenoszony balon Raidho = lokalny <see cref="RaidhoCloudFxView"/> + tanie RPC progresu.</summary>
 internal static class RaidhoCloudFx
 {
  /// <summary>
  /// Name used for both registration and sending, so it must be the same on every peer.
  /// </summary>
  internal const string Rpc = "MR_RaidhoChmura";
  /// <summary>
  /// The ZRoutedRpc instance the handler was registered with; when the instance is replaced,
  /// EnsureRpc registers again, and repeated calls on the same instance do nothing.
  /// </summary>
  static ZRoutedRpc s_reg;
  /// <summary>
  /// Earliest unscaled time at which the next flying update may be sent.
  /// </summary>
  static float s_nextSend;

  internal static void EnsureRpc()
  {
   if (ZRoutedRpc.instance == null || s_reg == ZRoutedRpc.instance) return;
   ZRoutedRpc.instance.Register<ZPackage>(Rpc, OnRpc);
   s_reg = ZRoutedRpc.instance;
  }

  internal static void Notify(Player p, bool flying, float bank, float speed)
  {
   try
   {
    EnsureRpc();
    if (p == null) return;
    float now = Time.unscaledTime;
    // Flying updates are limited to one per 0.15 s, while a landing always goes through and resets
    // the gate to now so that the next takeoff is sent at once. Example: a send at t=10.00 sets
    // the gate to 10.15, so a call at 10.10 is dropped and one at 10.16 is sent.
    if (flying && now < s_nextSend) return;
    s_nextSend = now + (flying ? 0.15f : 0f);
    ZNetView view = p.GetComponent<ZNetView>();
    // Only the owner writes the persistent flag, stored as 1 or 0.
    if (view != null && view.IsValid() && view.GetZDO() != null && view.IsOwner())
     view.GetZDO().Set("mr_chmura", flying ? 1 : 0);
    ZPackage pkg = new ZPackage();
    ZDOID id = ZDOID.None;
    // If the id lookup throws, ZDOID.None is sent and receivers fall back to matching the player
    // id.
    try { id = p.GetZDOID(); } catch (Exception ex) { MagiaLog.Site("RaidhoCloudFx.Id", ex); }
    // The write order (ZDOID, bool, float, float, long) must match the read order in OnRpc.
    pkg.Write(id);
    pkg.Write(flying);
    pkg.Write(bank);
    pkg.Write(speed);
    long pid = 0;
    try { pid = p.GetPlayerID(); } catch (Exception ex) { MagiaLog.Site("RaidhoCloudFx.Pid", ex); }
    pkg.Write(pid);
    // Target 0 broadcasts the package through the routed RPC system; with no routed RPC instance
    // the effect is attached only on this client.
    if (ZRoutedRpc.instance != null)
     ZRoutedRpc.instance.InvokeRoutedRPC(0L, Rpc, new object[] { pkg });
    else
     Attach(p, flying, bank, speed);
   }
   catch (Exception ex) { MagiaLog.Site("RaidhoCloudFx.Notify", ex); }
  }

  static void OnRpc(long sender, ZPackage pkg)
  {
   try
   {
    ZDOID id = pkg.ReadZDOID();
    bool flying = pkg.ReadBool();
    float bank = pkg.ReadSingle();
    float speed = pkg.ReadSingle();
    long pid = pkg.ReadLong();
    // NaN or infinite values, a speed outside 0 to 80, or a bank beyond ±60 drop the message
    // before any object is looked up.
    if (!MagiaBiomeRules.Finite(bank) || !MagiaBiomeRules.Finite(speed)) return;
    if (speed < 0f || speed > 80f) return;
    if (Math.Abs(bank) > 60f) return;
    Character c = null;
    // The ZDOID lookup comes first; if the id is None or no instance is found, every loaded
    // character is scanned for a Player whose player id matches.
    if (ZNetScene.instance != null && !id.IsNone())
    {
     GameObject go = ZNetScene.instance.FindInstance(id);
     if (go != null) c = go.GetComponent<Character>();
    }
    if (c == null)
    {
     foreach (Character ch in Character.GetAllCharacters())
     {
      if (ch == null || !ch.IsPlayer()) continue;
      try
      {
       Player player = ch as Player;
       if (player != null && player.GetPlayerID() == pid) { c = ch; break; }
      }
      catch (Exception ex) { MagiaLog.Site("RaidhoCloudFx.Find", ex); }
     }
    }
    if (c != null) Attach(c, flying, bank, speed);
   }
   catch (Exception ex) { MagiaLog.Site("RaidhoCloudFx.OnRpc", ex); }
  }

  static void Attach(Character c, bool flying, float bank, float speed)
  {
   if (c == null) return;
   // A flying update reuses the existing view or adds one, while a landing only closes an existing
   // view and never creates one just to close it.
   RaidhoCloudFxView view = c.GetComponent<RaidhoCloudFxView>();
   if (flying)
   {
    if (view == null) view = c.gameObject.AddComponent<RaidhoCloudFxView>();
    view.Show(c, bank, speed);
   }
   else if (view != null)
    view.PuffAndClose();
  }
 }

 /// <summary>Krążki + wisp + pył + trail.</summary>
 [DefaultExecutionOrder(32000)]
 internal sealed class RaidhoCloudFxView : MonoBehaviour
 {
  /// <summary>
  /// The transform the cloud follows; once it is null, the view destroys itself on the next
  /// LateUpdate.
  /// </summary>
  Transform _follow;
  Character _who;
  ParticleSystem _body;
  ParticleSystem _wisps;
  ParticleSystem _puff;
  TrailRenderer _trail;
  Transform _root;
  /// <summary>
  /// NaN means there is no yaw state; it is passed by ref to ApplyRemoteYaw and reset to NaN on
  /// close.
  /// </summary>
  float _remoteYaw = float.NaN;
  float _bank;
  float _speed;
  bool _closing;
  /// <summary>
  /// Scaled-time deadline after which a closing view destroys itself.
  /// </summary>
  float _closeAt;
  /// <summary>
  /// Shared by all views and built once by SoftFallback.
  /// </summary>
  static Texture2D s_soft;
  /// <summary>
  /// Description of the last material choice, read through MaterialSource.
  /// </summary>
  static string s_source = "unset";

  void Start() { MagiaRuneFx.Attach(this, MagiaRuneId.Raidho, null, 1); }

  internal bool IsShowing { get { return !_closing && _follow != null; } }

  /// <summary>
  /// Called again on every flying update: it refreshes the target, bank and speed and cancels a
  /// pending close, so a takeoff within 1.1 s of landing reuses the fading view.
  /// </summary>
  internal void Show(Character c, float bank, float speed)
  {
   _who = c;
   _follow = c != null ? c.transform : null;
   _bank = bank;
   _speed = speed;
   _closing = false;
   // Build creates _body and _wisps together, so checking _body alone is enough to build them only
   // once.
   if (_body == null) Build();
   if (!_body.isPlaying) _body.Play();
   if (!_wisps.isPlaying) _wisps.Play();
   if (_trail != null) { _trail.enabled = true; _trail.emitting = true; }
  }

  internal void PuffAndClose()
  {
   // Repeated close calls return here so that the destroy deadline is not pushed back.
   if (_closing) return;
   _closing = true;
   RaidhoCloudFlight.ClearRemoteYaw(_who);
   _remoteYaw = float.NaN;
   _closeAt = Time.time + 1.1f;
   // StopEmitting lets particles already alive fade out instead of vanishing.
   if (_body != null) _body.Stop(true, ParticleSystemStopBehavior.StopEmitting);
   if (_wisps != null) _wisps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
   if (_trail != null)
   {
    _trail.emitting = false;
    if (MagiaRaidho925Rules.ClearTrailOnClose)
     try { _trail.Clear(); _trail.enabled = false; }
      catch (Exception ex) { MagiaLog.Site("RaidhoCloudFx.TrailClear", ex); }
   }
   // The burst is cleared and then played, so its 18-particle burst restarts from the beginning.
   if (_puff != null) { _puff.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear); _puff.Play(); }
  }

  void LateUpdate()
  {
   try
   {
    // When the target is gone the component removes itself, and OnDestroy removes the effect
    // objects.
    if (_follow == null) { Destroy(this); return; }
    Vector3 pos = _follow.position;
    // The root is a child of the character, but it gets world position and identity rotation each
    // frame, so the cloud does not turn with the character.
    if (_root != null) { _root.position = pos; _root.rotation = Quaternion.identity; }
    // While showing, idle and remote yaw are forced every frame; the class's late execution order
    // puts this after most other LateUpdate calls.
    if (_who != null && IsShowing)
    {
     RaidhoCloudFlight.ForceIdle(_who);
     RaidhoCloudFlight.ApplyRemoteYaw(_who, ref _remoteYaw, Time.deltaTime);
    }
    if (_wisps != null)
    {
     ParticleSystem.EmissionModule em = _wisps.emission;
     // Wisp rate is 18 + clamp(speed, 0, 40) × 1.4: a speed of 10 gives 32 per second, and 40 or
     // more gives 74.
     em.rateOverTime = 18f + Mathf.Clamp(_speed, 0f, 40f) * 1.4f;
    }
    if (_closing && Time.time >= _closeAt) Destroy(this);
   }
   catch (Exception ex) { MagiaLog.Site("RaidhoCloudFx.Late", ex); }
  }

  void OnDestroy()
  {
   // A closing view has already cleared the remote yaw in PuffAndClose.
   if (!_closing) RaidhoCloudFlight.ClearRemoteYaw(_who);
   // The effect objects sit under a root that is parented to the character, so they must be
   // destroyed explicitly or they would outlive this component.
   if (_body != null) Destroy(_body.gameObject);
   if (_wisps != null) Destroy(_wisps.gameObject);
   if (_puff != null) Destroy(_puff.gameObject);
   if (_trail != null) Destroy(_trail.gameObject);
   if (_root != null) Destroy(_root.gameObject);
  }

  /// <summary>
  /// Creates the shared container on first use; Make and BuildTrail both parent their objects to
  /// it.
  /// </summary>
  Transform Root()
  {
   if (_root != null) return _root;
   GameObject go = new GameObject("RaidhoPadFx_root");
   go.transform.SetParent(transform, false);
   go.transform.localPosition = Vector3.zero;
   go.transform.rotation = Quaternion.identity;
   _root = go.transform;
   return _root;
  }

  void Build()
  {
   // Every emitter scales with the configured cloud size, and localY places the emitters 0.28 ×
   // size below the character's origin.
   float sz = RaidhoCloudRules.SizeScale(RuneOfRaidhoPlugin.CloudSize);
   float localY = -0.28f * sz;
   Color dim = new Color(0.99f, 0.99f, 1f, 0.70f);
   Color light = new Color(1f, 1f, 1f, 0.85f);
   Color wispC = new Color(0.97f, 0.97f, 0.99f, 0.55f);
   // At size 1 the ring radius is 0.82 × 1.08 ≈ 0.886.
   float ring = 0.82f * sz * 1.08f;
   float height = 0.06f * sz;
   float enh = 1.15f;
   // A dense, looping, flattened sphere (rate 620, up to 1100 particles) forms the body of the
   // pad.
   _body = Make("pad", 1100, dim, light, 0.24f * sz * enh, 0.38f * sz * enh, 0.55f, 1.05f,
    ParticleSystemShapeType.Sphere, ring, height, localY, 0.02f * sz, 0.06f * sz, 0f, 620f, Vector3.zero);
   // The wisp cone is turned 180° on Y, and its speed runs from 0.12 to 0.81 × size; Make puts
   // wisps in world space so they stay behind as the player moves.
   _wisps = Make("wisp", 140, wispC, light, 0.2f * sz * enh, 0.35f * sz * enh, 0.2f, 0.45f,
    ParticleSystemShapeType.Cone, 0.25f * sz, 0.05f * sz, localY, 0.12f * sz, 1.8f * sz * 0.45f, 0.01f, 8f,
    new Vector3(0f, 180f, 0f));
   // The burst does not loop (Make keys this on the name "burst") and has no continuous rate, only
   // 18 particles at time 0, which PuffAndClose plays.
   _puff = Make("burst", 48, dim, light, 0.28f * sz, 0.50f * sz, 0.4f, 0.8f,
    ParticleSystemShapeType.Sphere, ring * 0.7f, height, localY, 0.15f * sz, 0.55f * sz, -0.02f, 0f, Vector3.zero);
   ParticleSystem.EmissionModule em = _puff.emission;
   em.rateOverTime = 0f;
   em.SetBursts(new[] { new ParticleSystem.Burst(0f, 18) });
   BuildTrail();
  }

  void BuildTrail()
  {
   GameObject go = new GameObject("RaidhoPadFx_trail");
   go.transform.SetParent(Root(), false);
   go.transform.localPosition = new Vector3(0f, -0.28f, 0f);
   _trail = go.AddComponent<TrailRenderer>();
   _trail.time = 1.2f;
   _trail.startWidth = 0.16f;
   _trail.endWidth = 0.02f;
   _trail.minVertexDistance = 0.15f;
   _trail.emitting = true;
   _trail.shadowCastingMode = ShadowCastingMode.Off;
   _trail.receiveShadows = false;
   _trail.numCornerVertices = 2;
   _trail.numCapVertices = 2;
   Material mat = MagiaWorldFx.VertexColored(new Color(1f, 1f, 1f, 0.45f));
   // Without a vertex-coloured material the trail is kept off, and Show only turns it back on.
   if (mat != null)
   {
    mat.name = "RaidhoPadFxTrailMat";
    _trail.material = mat;
   }
   else
   {
    _trail.emitting = false;
    _trail.enabled = false;
   }
   Gradient g = new Gradient();
   g.SetKeys(
    new[] { new GradientColorKey(new Color(0.95f, 0.96f, 0.98f), 0f), new GradientColorKey(new Color(0.85f, 0.87f, 0.90f), 1f) },
    new[] { new GradientAlphaKey(0.55f, 0f), new GradientAlphaKey(0.2f, 0.55f), new GradientAlphaKey(0f, 1f) });
   _trail.colorGradient = g;
  }

  /// <summary>
  /// The name changes behaviour: "burst" does not loop and gets no noise, "wisp" simulates in world
  /// space and tints its material, and "pad" gets weaker noise.
  /// </summary>
  ParticleSystem Make(string name, int max, Color a, Color b, float sizeMin, float sizeMax, float lifeMin, float lifeMax,
   ParticleSystemShapeType shape, float radius, float height, float localY, float speedMin, float speedMax, float gravity, float rate, Vector3 shapeRot)
  {
   GameObject go = new GameObject("RaidhoPadFx_" + name);
   go.transform.SetParent(Root(), false);
   go.transform.localPosition = new Vector3(0f, localY, 0f);
   ParticleSystem ps = go.AddComponent<ParticleSystem>();
   ParticleSystem.MainModule main = ps.main;
   main.loop = name != "burst";
   main.playOnAwake = false;
   main.maxParticles = max;
   main.startLifetime = new ParticleSystem.MinMaxCurve(lifeMin, lifeMax);
   main.startSpeed = new ParticleSystem.MinMaxCurve(speedMin, speedMax);
   main.startSize = new ParticleSystem.MinMaxCurve(sizeMin, sizeMax);
   main.startColor = new ParticleSystem.MinMaxGradient(a, b);
   main.simulationSpace = name == "wisp" ? ParticleSystemSimulationSpace.World : ParticleSystemSimulationSpace.Local;
   main.gravityModifier = gravity;

   ParticleSystem.EmissionModule em = ps.emission;
   em.rateOverTime = rate;

   ParticleSystem.ShapeModule sh = ps.shape;
   sh.shapeType = shape;
   sh.rotation = shapeRot;
   if (shape == ParticleSystemShapeType.Box)
   {
    sh.scale = new Vector3(radius * 2f, Math.Max(0.02f, height), radius * 2f);
   }
   else if (shape == ParticleSystemShapeType.Sphere)
   {
    sh.radius = radius;
    sh.radiusThickness = 1f;
    // A sphere squashed to 10 % of its height becomes a flat disc.
    sh.scale = new Vector3(1f, 0.1f, 1f);
   }
   else
   {
    sh.radius = radius;
   }

   ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
   col.enabled = true;
   Gradient g = new Gradient();
   // Particles fade in to alpha a.a by 18 % of their life, drop to 70 % of that at 70 %, and reach
   // zero at the end, while their colour moves from b to a.
   g.SetKeys(
    new[] { new GradientColorKey(b, 0f), new GradientColorKey(a, 0.45f), new GradientColorKey(a, 1f) },
    new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(a.a, 0.18f), new GradientAlphaKey(a.a * 0.7f, 0.7f), new GradientAlphaKey(0f, 1f) });
   col.color = g;

   ParticleSystem.SizeOverLifetimeModule sol = ps.sizeOverLifetime;
   sol.enabled = true;
   float enh = 1.05f;
   // Size eases from 0.75 to 1.05 over each particle's lifetime.
   sol.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.EaseInOut(0f, 0.75f, 1f, enh));

   ParticleSystemRenderer renderer = go.GetComponent<ParticleSystemRenderer>();
   if (renderer != null)
   {
    renderer.renderMode = ParticleSystemRenderMode.Billboard;
    Color tint = name == "wisp" ? a : new Color(1f, 1f, 1f, 1f);
    // If no safe textured material is found, the shared soft texture is applied through
    // MagiaWorldFx instead.
    Material discMat = ResolveCloudMaterial(tint);
    if (discMat != null)
     renderer.material = discMat;
    else
    {
     MagiaWorldFx.ApplyToParticles(renderer, s_soft, new Color(1f, 1f, 1f, Mathf.Clamp01(tint.a)));
     try { MagiaRunicznaPlugin.Log?.LogInfo("RaidhoCloudFx material: krążki " + MagiaWorldFx.Source); }
      catch (Exception ex) { MagiaLog.Site("RaidhoCloudFx.Disc", ex); }
    }
    renderer.shadowCastingMode = ShadowCastingMode.Off;
    renderer.receiveShadows = false;
    // These limits are fractions of the screen, so a particle never covers more than 10 % of the
    // view.
    renderer.maxParticleSize = 0.10f;
    renderer.minParticleSize = 0.005f;
   }

   ParticleSystem.NoiseModule noise = ps.noise;
   noise.enabled = name != "burst";
   noise.strength = name == "pad" ? 0.18f : 0.25f;
   noise.frequency = 0.45f;
   noise.scrollSpeed = 0.12f;
   return ps;
  }

  internal static string MaterialSource { get { return s_source; } }

  /// <summary>Krążki: miękki puff z tekstury runtime, o ile shader jest bezpieczny; inaczej null.</summary>
  static Material ResolveCloudMaterial(Color tint)
  {
   // The soft material is returned only when its shader passes CloudShaderIsSafe and it has a main
   // texture; otherwise null sends Make to its fallback.
   Material soft = SoftFallback(tint);
   if (soft != null && soft.shader != null && MagiaBifrostAudit920Rules.CloudShaderIsSafe(soft.shader.name)
    && soft.mainTexture != null)
    return soft;
   return null;
  }

  /// <summary>Waniliowy dym/mgła: najpierw znane prefaby, potem skan nazw prefabów.</summary>
  static Material StealVanillaSmoke()
  {
   // Known prefab names are tried first, then the scan of all prefab names.
   if (ZNetScene.instance == null) return null;
   string[] exact = { "vfx_FireAddLight", "vfx_fire_smoke", "vfx_swamp_mist", "vfx_oven_smoke",
    "fx_eikthyr_smoke", "vfx_smoked_steam", "vfx_steam", "vfx_torch", "vfx_bonfire", "vfx_fireplace",
    "vfx_fire", "fx_fire", "mist", "smoke", "cloud", "steam", "wisp" };
   List<GameObject> named = new List<GameObject>();
   try
   {
    foreach (string n in exact)
    {
     GameObject g = ZNetScene.instance.GetPrefab(n);
     if (g != null) named.Add(g);
    }
   }
   catch (Exception ex) { MagiaLog.Site("RaidhoCloudFx.Prefab", ex); }
   Material fromNamed = PickSmokeFrom(named, true);
   if (fromNamed != null) return fromNamed;

   try
   {
    // The prefab table is read by reflection as either a dictionary, keyed by name, or a list of
    // GameObjects matched by name.
    FieldInfo fi = AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs")
     ?? AccessTools.Field(typeof(ZNetScene), "m_prefabs");
    object raw = fi != null ? fi.GetValue(ZNetScene.instance) : null;
    List<GameObject> hits = new List<GameObject>();
    IDictionary dict = raw as IDictionary;
    if (dict != null)
    {
     foreach (object key in dict.Keys)
     {
      if (!NameHintsSmoke(key != null ? key.ToString() : "")) continue;
      GameObject go = dict[key] as GameObject;
      if (go != null) hits.Add(go);
     }
    }
    else
    {
     IEnumerable en = raw as IEnumerable;
     if (en != null)
      foreach (object item in en)
      {
       GameObject go = item as GameObject;
       if (go == null || !NameHintsSmoke(go.name)) continue;
       hits.Add(go);
      }
    }
    Material fromScan = PickSmokeFrom(hits, false);
    if (fromScan != null) return fromScan;
   }
   catch (Exception ex) { MagiaLog.Site("RaidhoCloudFx.Scan", ex); }
   return null;
  }

  static bool NameHintsSmoke(string n)
  {
   if (string.IsNullOrEmpty(n)) return false;
   n = n.ToLowerInvariant();
   return n.IndexOf("smoke") >= 0 || n.IndexOf("mist") >= 0 || n.IndexOf("cloud") >= 0
    || n.IndexOf("steam") >= 0 || n.IndexOf("wisp") >= 0 || n.IndexOf("puke") >= 0;
  }

  /// <summary>First particle material whose _MainTex is larger than 8x8.</summary>
  static Material PickSmokeFrom(List<GameObject> gos, bool prefer)
  {
   if (gos == null) return null;
   for (int gi = 0; gi < gos.Count; gi++)
   {
    GameObject go = gos[gi];
    if (go == null) continue;
    ParticleSystemRenderer[] pr = go.GetComponentsInChildren<ParticleSystemRenderer>(true);
    if (pr == null) continue;
    for (int i = 0; i < pr.Length; i++)
    {
     ParticleSystemRenderer r = pr[i];
     if (r == null) continue;
     // The shared material is preferred so that reading it does not create a per-renderer copy.
     Material mat = r.sharedMaterial ?? r.material;
     if (mat == null || mat.shader == null) continue;
     Texture tex = null;
     try { if (mat.HasProperty("_MainTex")) tex = mat.GetTexture("_MainTex"); }
     catch (Exception ex) { MagiaLog.Site("RaidhoCloudFx.Catch3", ex); }
     if (tex == null) continue;
     // A texture is skipped only when both sides are 8 or less, so an 8×16 texture passes.
     if (tex.width <= 8 && tex.height <= 8) continue;
     s_source = (go.name ?? "?") + " / "
      + (mat.shader != null ? mat.shader.name : "?") + " / "
      + tex.name + " " + tex.width + "x" + tex.height;
     try { MagiaRunicznaPlugin.Log?.LogInfo("RaidhoCloudFx material: " + s_source + " (waniliowy dym — miękka tekstura, nie kwadraty)"); }
      catch (Exception ex) { MagiaLog.Site("RaidhoCloudFx.Catch4", ex); }
     return mat;
    }
   }
   return null;
  }

  /// <summary>Runtime 128² miękki puff (tylko alpha) + materiał z MagiaWorldFx.Textured; null, gdy brak shadera.</summary>
  static Material SoftFallback(Color tint)
  {
   // Built once: a 128×128 RGBA texture with mipmaps, whose alpha at each pixel comes from its
   // radius through PuffTexAlpha.
   if (s_soft == null)
   {
    const int size = 128;
    s_soft = new Texture2D(size, size, TextureFormat.RGBA32, true);
    s_soft.name = "RaidhoCloudSoftPuff924";
    s_soft.wrapMode = TextureWrapMode.Clamp;
    s_soft.filterMode = FilterMode.Trilinear;
    for (int y = 0; y < size; y++)
     for (int x = 0; x < size; x++)
     {
      float r = MagiaRaidho924Rules.TexRadius(x, y, size);
      float a = MagiaRaidho924Rules.PuffTexAlpha(r);
      s_soft.SetPixel(x, y, new Color(1f, 1f, 1f, a));
     }
    // The texture stays readable after upload.
    s_soft.Apply(updateMipmaps: true, makeNoLongerReadable: false);
   }
   // Only the alpha of the tint is used; the colour is forced to white.
   Color softTint = new Color(1f, 1f, 1f, Mathf.Clamp01(tint.a));
   Material m = MagiaWorldFx.Textured(s_soft, softTint);
   if (m == null)
   {
    s_source = "brak shadera z teksturą → " + MagiaWorldFx.Source;
    return null;
   }
   // Setting the main texture explicitly satisfies the check in ResolveCloudMaterial.
   m.mainTexture = s_soft;
   s_source = "runtime soft radial Texture2D 128x128 + " + MagiaWorldFx.Source + " (alpha blended, ZTest, bez Lux/Additive/UI)";
   try { MagiaRunicznaPlugin.Log?.LogInfo("RaidhoCloudFx material: " + s_source); }
    catch (Exception ex) { MagiaLog.Site("RaidhoCloudFx.Catch8", ex); }
   return m;
  }
 }
}
