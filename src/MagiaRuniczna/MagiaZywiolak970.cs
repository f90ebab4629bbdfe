/*
 * Drives one of four elemental creatures, picked by KindId: fire, water, air, or earth as the
 * default branch. On the peer that owns the network object, Update runs the sanctuary check and
 * then a per-kind state machine. That state machine keeps its phase number and the phase start
 * time in the ZDO ("mr970_faza", "mr970_fazat") and deals the damage. On every peer with a
 * graphics device, Visual reads the same synced phase and animates a procedural body built in
 * Awake. Two RPCs send lightning strike points and volley angles, so every client draws the same
 * effects. Short-lived effect objects go through Spawn and are listed for cleanup in OnDestroy.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna
{
    // Cztery żywiołaki: ognisty, wodny, powietrzny i ziemny.
    internal sealed class MagiaZywiolak970 : MonoBehaviour
    {
        /// <summary>
        /// Read only through K. Awake already uses it to pick the look and to log the spawn, so its
        /// value must be in place by the time Awake runs.
        /// </summary>
        public int KindId; // MagiaZywiolaki970Rules.Kind

        /// <summary>
        /// When set, Brain logs one status line per creature at most once a second, paced by
        /// _traceT.
        /// </summary>
        internal static bool Trace;
        private float _traceT;
        private MagiaZywiolaki970Rules.Kind K { get { return (MagiaZywiolaki970Rules.Kind)KindId; } }

        /// <summary>
        /// Returns network time in seconds when ZNet exists, otherwise local Time.time. Phase
        /// timestamps are written and read with this clock, so a peer measures phase age on the
        /// same clock the owner used when it stored it.
        /// </summary>
        private static double Now()
        {
            try { return ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time; }
            catch (Exception ex) { MagiaLog.Site("Zyw970.Now", ex); return Time.time; }
        }

        private ZNetView _nv;
        private Character _ch;
        private MonsterAI _ai;
        private Transform _model;
        private Transform _fx;
        /// <summary>
        /// Earth stone transforms in creation order, where indices 0 to 10 are the core. _stoneHome
        /// and _stoneShown are filled in the same loop, so an index means the same stone in all
        /// three lists.
        /// </summary>
        private readonly List<Transform> _stones = new List<Transform>();
        /// <summary>
        /// Time.time before which a water, air or earth ability may not start again. Each kind sets
        /// its own cooldown when an ability finishes.
        /// </summary>
        private float _nextAbility;
        /// <summary>
        /// Starts far in the past, so noCombat reads large until a target is first seen.
        /// </summary>
        private float _lastCombat = -999f;
        private float _tick;
        private float _rainTick;
        private float _scanTick;
        /// <summary>
        /// One-shot guard for the single hit inside a timed phase. SetFaza clears it; SetFazaKeep
        /// leaves it alone.
        /// </summary>
        private bool _stepDone;
        /// <summary>
        /// Whether the fire eruption may start. It is cleared on eruption and set again only after
        /// 20 s without a target.
        /// </summary>
        private bool _armed = true;
        /// <summary>
        /// Phase that Visual drew last frame. Comparing it with the current phase fires one-shot
        /// effects on phase entry, and -1 makes the very first phase count as an entry.
        /// </summary>
        private int _shownFaza = -1;
        /// <summary>
        /// False on a headless server, where the graphics device type is Null. In that case no
        /// meshes, lights or particles are made and the RPC effect handlers return early.
        /// </summary>
        private bool _gfx; // przy serwerze nie tworzymy wizualizacji

        // ognisty
        private Vector3 _lastCoalPos;
        /// <summary>
        /// Metres walked since the last coal check, fed into CoalDue together with the synced drop
        /// counter.
        /// </summary>
        private float _coalMeters;

        // wodny
        private HitData.DamageModifiers _modsBackup;
        /// <summary>
        /// True while _modsBackup holds the creature's own damage modifiers, which must be put back
        /// after the ice-ball phase.
        /// </summary>
        private bool _ballMods;

        // powietrzny
        private readonly List<Bolt> _bolts = new List<Bolt>();
        /// <summary>
        /// Hits per target during one volley, keyed by ZDOID. It is cleared when a new volley
        /// starts, and a target already hit twice is skipped.
        /// </summary>
        private readonly Dictionary<ZDOID, int> _boltHits = new Dictionary<ZDOID, int>();
        /// <summary>
        /// Time until which a further water hit upgrades the slow effect. Each hit moves it 4 s
        /// ahead.
        /// </summary>
        private readonly Dictionary<ZDOID, float> _slowUntil = new Dictionary<ZDOID, float>();
        private int _strikeIdx;
        /// <summary>
        /// Item drops currently held aloft, at most 6, all owned by this peer while lifted.
        /// </summary>
        private readonly List<ItemDrop> _lifted = new List<ItemDrop>();
        private float _liftNext;
        /// <summary>
        /// Start of the current lift, or -1 when nothing is being lifted.
        /// </summary>
        private float _liftT0 = -1f;

        // ziemny
        private Vector3 _chargeFrom;
        private Vector3 _chargeDir;
        private bool _rammed;
        /// <summary>
        /// Run speed saved before a charge. A value of 0 means none was ever saved, and restore
        /// code checks for that.
        /// </summary>
        private float _runBackup;
        /// <summary>
        /// Every effect object passed to Spawn, so OnDestroy can remove those that are still alive.
        /// </summary>
        private readonly List<GameObject> _tmpFx = new List<GameObject>();
        private readonly List<Vector3> _stoneHome = new List<Vector3>();
        /// <summary>
        /// Per stone: -1 while hidden, otherwise the Time.time when it appeared, which drives its
        /// rise animation.
        /// </summary>
        private readonly List<float> _stoneShown = new List<float>();
        /// <summary>
        /// Start of the earth body's rise out of the ground, set in BuildLook.
        /// </summary>
        private float _emerge0 = -99f;
        /// <summary>
        /// Stone count from the previous frame. At -1 the first pass never spawns growth dust.
        /// </summary>
        private int _shownStones = -1;
        private ParticleSystem _psMain;
        private ParticleSystem _psFog;
        private Light _light;
        private Transform _stormCore;
        private float _nextArc;
        private float _arcUntil;
        private readonly List<Transform> _clumps = new List<Transform>();
        private GameObject _mantle;
        /// <summary>
        /// Original capsule radius and height, captured once, so growth scales from the base size
        /// and not from the size already grown.
        /// </summary>
        private float _colR0;
        private float _colH0;

        /// <summary>
        /// One water volley spike in flight, tracked only on the owner for hit tests: start point,
        /// flat direction and launch time.
        /// </summary>
        private struct Bolt
        {
            public Vector3 From;
            public Vector3 Dir;
            public float T0;
            public int N;
        }

        private void Awake()
        {
            _nv = GetComponent<ZNetView>();
            _ch = GetComponent<Character>();
            _ai = GetComponent<MonsterAI>();
            // Registered with the sanctuary first, so Update's sanctuary tick and OnDestroy's
            // untrack refer to the same AI.
            MagiaZywiolakSanctuary.Track(_ai);
            try
            {
                if (_nv != null && _nv.GetZDO() != null)
                {
                    // Handlers are registered only when the view has a ZDO. The names must match
                    // the InvokeRPC calls in AirBrain and WaterBrain.
                    _nv.Register<Vector3>("MR970_Piorun", RPC_Strike);
                    _nv.Register<int, float>("MR970_Salwa", RPC_Volley);
                }
            }
            catch (Exception ex) { MagiaLog.Site("Zyw970.Rpc", ex); }

            // Headless builds report the Null device, so visuals are built and updated only on
            // peers that render.
            _gfx = SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null;
            if (_gfx)
            {
                try { BuildLook(); }
                catch (Exception ex) { MagiaLog.Site("Zyw970.Look", ex); }
            }
            // Starting point for the coal distance count, so the first frame does not measure from
            // the origin.
            _lastCoalPos = transform.position;
            NoteSpawn988();
        }

        // Logowane jest, kiedy i gdzie jaki żywiołak się pojawił.
        private void NoteSpawn988()
        {
            try
            {
                // Views without a ZDO log nothing. When the rules return no spec for the kind, the
                // enum name is printed instead of the Pl label.
                if (_nv == null || _nv.GetZDO() == null) return;
                var s = MagiaZywiolaki970Rules.Get(K);
                string biome = "?";
                // A failing biome lookup keeps "?" and the log line is still written.
                try { biome = Heightmap.FindBiome(transform.position).ToString(); }
                catch (Exception ex) { MagiaLog.Site("Zyw988.Kraina", ex); }
                var p = transform.position;
                MagiaRunicznaPlugin.Log?.LogInfo("Żywiołaki 970: pojawił się " + (s != null ? s.Pl : K.ToString()) +
                    ", kraina " + biome + ", miejsce (" + p.x.ToString("0") + ", " + p.y.ToString("0") + ", " + p.z.ToString("0") + ")");
            }
            catch (Exception ex) { MagiaLog.Site("Zyw988.Pojawienie", ex); }
        }

        private void OnDestroy()
        {
            MagiaZywiolakSanctuary.Untrack(_ai, GetInstanceID());
            // Unity's null check skips effects whose timed Destroy has already run, so only the
            // survivors are destroyed here.
            foreach (var o in _tmpFx) if (o != null) Destroy(o);
            ReleaseLift();
        }

        /// <summary>
        /// Builds two child roots. _model holds the body and is scaled, moved and rotated by Visual
        /// every frame. _fx holds the light and particle emitters, which Visual does not scale.
        /// </summary>
        private void BuildLook()
        {
            var spec = MagiaZywiolaki970Rules.Get(K);
            _model = new GameObject("MR970_Bryla").transform;
            _model.SetParent(transform, false);
            _fx = new GameObject("MR970_Efekty").transform;
            _fx.SetParent(transform, false);

            // model z siatek mają tylko ognisty i wodny; ziemny składa się z kamieni, powietrzny z chmur
            if (K == MagiaZywiolaki970Rules.Kind.Fire || K == MagiaZywiolaki970Rules.Kind.Water)
            {
                // Mesh parts come from the table for this kind's prefab. Parts whose key starts
                // with "Shard" are skipped, and only parts whose names contain Rock, Basalt or
                // Tusk cast shadows.
                if (MagiaZywiolaki970.Meshes.TryGetValue(spec.Prefab, out var parts))
                {
                    foreach (var kv in parts)
                    {
                        if (kv.Key.StartsWith("Shard")) continue;
                        var go = new GameObject(kv.Key);
                        go.transform.SetParent(_model, false);
                        go.AddComponent<MeshFilter>().sharedMesh = kv.Value;
                        var r = go.AddComponent<MeshRenderer>();
                        r.sharedMaterial = MagiaZywiolaki970.PartMat(kv.Key);
                        r.shadowCastingMode = kv.Key.Contains("Rock") || kv.Key.Contains("Basalt") || kv.Key.Contains("Tusk")
                            ? UnityEngine.Rendering.ShadowCastingMode.On : UnityEngine.Rendering.ShadowCastingMode.Off;
                    }
                }
            }

            var lgo = new GameObject("swiatlo");
            lgo.transform.SetParent(_fx, false);
            lgo.transform.localPosition = Vector3.up * 1.4f;
            _light = lgo.AddComponent<Light>();
            _light.type = LightType.Point;
            _light.shadows = LightShadows.None;

            // Per-kind light and particles. The earth branch destroys the light and nulls _light,
            // so every later use checks _light for null.
            switch (K)
            {
                case MagiaZywiolaki970Rules.Kind.Fire:
                    _light.color = new Color(1f, 0.5f, 0.15f);
                    _light.range = 8f;
                    _light.intensity = 1.6f;
                    _psMain = Particles("iskry", Vector3.up * 1.3f,
                        MagiaZywiolaki970.Mat("iskra", 1, new Color(1f, 0.6f, 0.15f, 1f), Color.black, true),
                        14f, 0.9f, 0.12f, 1.2f, 0.4f, -0.4f);
                    break;
                case MagiaZywiolaki970Rules.Kind.Water:
                    _light.color = new Color(0.4f, 0.85f, 1f);
                    _light.range = 6f;
                    _light.intensity = 0.8f;
                    _psFog = Particles("mgla", Vector3.up * 0.8f,
                        MagiaZywiolaki970.Mat("mgla", 2, new Color(0.85f, 0.92f, 1f, 0.22f), Color.black, true),
                        7f, 5f, 3.5f, 0.25f, 3.3f, 0f);
                    // ograniczona liczba cząsteczek mgły
                    var mm = _psFog.main; mm.maxParticles = 45;
                    break;
                case MagiaZywiolaki970Rules.Kind.Air:
                    _light.color = new Color(0.85f, 0.88f, 0.95f);
                    _light.range = 4f;
                    _light.intensity = 0.35f;
                    lgo.transform.localPosition = Vector3.up * 1.2f;
                    BuildClouds();
                    break;
                default:
                    UnityEngine.Object.Destroy(lgo); _light = null;
                    BuildRocks();
                    // z kamiennej bryły sypią się okruchy
                    _psMain = Particles("okruchy", Vector3.up * 0.5f,
                        MagiaZywiolaki970.Mat("ziemia", 2, new Color(0.36f, 0.29f, 0.2f, 0.55f), Color.black, true),
                        2f, 1.2f, 0.12f, 0.3f, 0.35f, 1f);
                    // Starts the emerge timer that Visual uses to raise the stone body out of the
                    // ground over 1.6 s, with a dust burst at the start.
                    _emerge0 = Time.time; Spawn(DustFx(0.9f), 2.5f);
                    break;
            }
        }

        // 40 kamieni: 11 w rdzeniu widocznych od początku, reszta pojawia się w miarę wzrostu.
        private void BuildRocks()
        {
            // Fixed seed, so every build produces the same stone layout on every peer. Core stones
            // (i < 11) get pitch -10..70°, distance 0.13..0.20 and height 0.30. Outer stones get
            // pitch -25..50°, distance 0.26..0.34 and height 0.36.
            var r = new System.Random(970);
            for (int i = 0; i < 40; i++)
            {
                bool core = i < 11;
                float h = (float)r.NextDouble() * 360f;
                float yaw2 = core ? (float)r.NextDouble() * 80f - 10f : (float)r.NextDouble() * 75f - 25f;
                float lean = core ? 0.13f + (float)r.NextDouble() * 0.07f : 0.26f + (float)r.NextDouble() * 0.08f;
                // Pitches a forward vector up by yaw2, then turns it by heading h, giving a unit
                // direction that is scaled by lean into the home offset.
                var hd = Quaternion.Euler(-yaw2, h, 0f) * Vector3.forward;
                var home = hd * lean + Vector3.up * (core ? 0.30f : 0.36f);
                // Every fifth outer stone (i = 15, 20, 25, 30, 35) is pushed a further 0.18
                // outward on its own x side, and slightly down and forward.
                if (!core && i % 5 == 0)
                    home += new Vector3(Mathf.Sign(home.x) * 0.18f, -0.05f, 0.05f);
                float scale = core ? 0.32f + (float)r.NextDouble() * 0.10f : 0.22f + (float)r.NextDouble() * 0.10f;
                var t = MagiaZywiolaki970.RockPiece(_model, "kamien" + i, scale, i);
                // Stops at the first stone RockPiece cannot make. The three lists are appended
                // together, so they stay the same length.
                if (t == null) break;
                t.localPosition = home;
                t.localRotation = Quaternion.Euler((float)r.NextDouble() * 360f, (float)r.NextDouble() * 360f, (float)r.NextDouble() * 360f);
                _stones.Add(t);
                _stoneHome.Add(home);
                // Core stones start visible at time 0. Outer ones start hidden (-1) and are shown
                // by EarthLook as the size grows.
                _stoneShown.Add(core ? 0f : -1f);
                if (!core) t.gameObject.SetActive(false);
            }

            // dwoje oczu z przodu bryły
            var eye = MagiaZywiolaki970.Mat("oko_ziemi", 1, new Color(0.45f, 0.6f, 0.30f, 0.35f), Color.black, true);
            // s takes only -1 and 1, giving one eye at x = -0.08 and one at x = +0.08.
            for (int s = -1; s <= 1; s += 2)
            {
                var go = GameObject.CreatePrimitive(PrimitiveType.Quad);
                var c = go.GetComponent<Collider>();
                // The quad's collider is removed at once, so the eyes never take part in physics.
                if (c != null) DestroyImmediate(c);
                go.transform.SetParent(_model, false);
                go.transform.localPosition = new Vector3(s * 0.08f, 0.40f, 0.31f);
                go.transform.localScale = Vector3.one * 0.07f;
                go.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
                var m = go.GetComponent<MeshRenderer>(); m.sharedMaterial = eye;
                m.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
        }

        // Kamienie spoza rdzenia wyłaniają się i odpadają zależnie od wzrostu.
        private void EarthLook(float grow, int phase)
        {
            // Outer stones with index below the count from EarthStones are shown; core stones
            // 0..10 are never touched. Example: want = 20 shows stones 11..19. A newly shown stone
            // eases in over 0.45 s with smoothstep, from a point 2.5× farther out and 0.45 below,
            // arcing up to 0.25 at mid-flight because Sin(0.5π) = 1.
            int want = MagiaZywiolaki970Rules.EarthStones(grow);
            for (int i = 11; i < _stones.Count; i++)
            {
                var t = _stones[i];
                if (t == null) continue;
                bool up = i < want;
                if (up && _stoneShown[i] < 0)
                {
                    _stoneShown[i] = Time.time;
                    t.gameObject.SetActive(true);
                }
                if (!up && _stoneShown[i] >= 0)
                {
                    _stoneShown[i] = -1f;
                    t.gameObject.SetActive(false);
                    // A stone that is no longer wanted is hidden, and a falling copy takes its
                    // place.
                    Crumble(t);
                }
                if (up)
                {
                    float e = Mathf.Clamp01((Time.time - _stoneShown[i]) / 0.45f);
                    e = e * e * (3f - 2f * e);
                    Vector3 home = _stoneHome[i];
                    Vector3 start = new Vector3(home.x * 2.5f, -0.45f, home.z * 2.5f);
                    t.localPosition = Vector3.Lerp(start, home, e) + Vector3.up * Mathf.Sin(e * Mathf.PI) * 0.25f;
                }
            }
            // Dust comes only when the count grows after the first pass, and then only 30% of the
            // time.
            if (want != _shownStones && _shownStones >= 0 && want > _shownStones && UnityEngine.Random.value < 0.3f)
                Spawn(DustFx(0.5f), 2f);
            _shownStones = want;
        }

        // kamień się wyłącza, a spada jego kopia
        private void Crumble(Transform t)
        {
            try
            {
                // The copy is unparented at the stone's world pose, so the body can hide the
                // original without affecting the falling piece.
                var go = Instantiate(t.gameObject, t.position, t.rotation);
                // An unparented copy would keep the stone's local scale and ignore the parent's
                // growth scale, so the world scale is applied.
                go.transform.localScale = t.lossyScale; // zeby nie leciał duzy
                go.SetActive(true);
                go.AddComponent<MagiaZyw970Fall>().Set(transform.position.y);
                Spawn(go, 4f);
                if (UnityEngine.Random.value < 0.35f) Spawn(DustFx(0.4f), 2f);
            }
            catch (Exception ex) { MagiaLog.Site("Zyw970.Crumble", ex); }
        }

        // Chmura burzowa z kłębów cząsteczek wokół jasnego rdzenia.
        private void BuildClouds()
        {
            // materiał chmur z gry, a gdy go brak, własny
            var gm = MagiaZywiolaki970.GameCloudMat();
            // Uses the game's cloud material when GameCloudMat finds one, otherwise a custom dark
            // blue material with CloudTex.
            var m = gm != null ? gm
                              : MagiaZywiolaki970.Mat("chmura_burzowa", 2, new Color(0.20f, 0.22f, 0.34f, 0.8f), Color.black, false,
                                                      MagiaZywiolaki970.CloudTex());
            int n = 8; // Nie za dużo kłębków.
            var col = new Color(0.20f, 0.22f, 0.34f, 0.9f); // ciemny kolor kłębów
            for (int i = 0; i < n; i++)
            {
                var grp = new GameObject("wir" + i).transform;
                grp.SetParent(_model, false);
                float yaw0, hypotenuse, heightFn;
                // The three outputs are written straight into x, y and z of the local position,
                // the same way AirLook does every frame. Time and spin are 0 here for the starting
                // layout.
                MagiaZywiolaki970Rules.AirBand(i, n, 0f, 0f, out yaw0, out hypotenuse, out heightFn);
                grp.localPosition = new Vector3(yaw0, hypotenuse, heightFn);
                // Clump size grows with index: i = 0 gives 0.55, i = 7 gives 0.55 + 7/8 × 0.35 ≈
                // 0.86.
                float size = 0.55f + (float)i / n * 0.35f;
                Puff(grp, m, size, 7f, col);
                _clumps.Add(grp);
            }
            _stormCore = new GameObject("rdzen").transform;
            _stormCore.SetParent(_model, false);
            _stormCore.localPosition = Vector3.up * 1.15f;
            Puff(_stormCore, m, 0.42f, 12f, new Color(0.96f, 0.97f, 1f, 0.95f)); // rdzeń jasny
        }

        // kłąb chmury z cząsteczek, kręci się razem z bryłą
        private static void Puff(Transform at, Material m, float size, float rate, Color tint)
        {
            // Adds a looping particle puff to an existing transform. Particles simulate in local
            // space, so the puff turns with the spinning _model.
            var ps = at.gameObject.AddComponent<ParticleSystem>();
            var m1 = ps.main;
            m1.loop = true;
            m1.startLifetime = 1.6f;
            m1.startSize = new ParticleSystem.MinMaxCurve(size * 0.65f, size * 1.15f);
            m1.startSpeed = 0.04f;
            m1.maxParticles = 28;
            m1.simulationSpace = ParticleSystemSimulationSpace.Local; // zeby krecily sie razem z bryla
            m1.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            m1.startColor = tint;
            var em = ps.emission; em.rateOverTime = rate;
            var sh = ps.shape; sh.shapeType = ParticleSystemShapeType.Circle; sh.radius = size * 0.22f; sh.arc = 360f;
            // cząsteczki obracają się powoli
            var rol = ps.rotationOverLifetime;
            rol.enabled = true;
            rol.z = new ParticleSystem.MinMaxCurve(-1.4f, 1.4f);
            // łagodne pojawianie się i gaśnięcie
            var col = ps.colorOverLifetime;
            col.enabled = true;
            var grad = new Gradient();
            grad.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                         new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.85f, 0.25f), new GradientAlphaKey(0.7f, 0.7f), new GradientAlphaKey(0f, 1f) });
            col.color = grad;
            var rend = at.GetComponent<ParticleSystemRenderer>();
            rend.sharedMaterial = m;
            rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            rend.sortingFudge = 1f;
            // Pre-simulates 1.2 s so the puff appears already filled instead of building up from
            // empty.
            ps.Simulate(1.2f, true, true);
            ps.Play();
        }

        private void AirLook(int f, float t)
        {
            // Spin speed by phase: 160 in the storm (22), 120 in the windup (21), 90 otherwise.
            // Scaled by 0.35, the body turns at about 31.5°/s idle and 56°/s in the storm.
            float tornado = f == 22 ? 160f : (f == 21 ? 120f : 90f);
            _model.localRotation = Quaternion.Euler(0f, Time.time * tornado * 0.35f, 0f);
            // Phase 21 lifts the body from 0 to 0.4 over its first second; phase 22 holds it at
            // 0.4. A 0.08 bob is added on top.
            float rise = f == 22 ? 0.4f : (f == 21 ? Mathf.Clamp01(t / 1f) * 0.4f : 0f);
            _model.localPosition = Vector3.up * (rise + 0.08f * Mathf.Sin(Time.time * 1.6f));
            int n = _clumps.Count;
            for (int i = 0; i < n; i++)
            {
                var cm = _clumps[i];
                if (cm == null) continue;
                float yaw, r, y;
                // Clumps are repositioned every frame from AirBand, using the current time and
                // spin speed.
                MagiaZywiolaki970Rules.AirBand(i, n, Time.time, tornado, out yaw, out r, out y);
                cm.localPosition = new Vector3(yaw, r, y);
            }
            // w czasie burzy wyładowania są częstsze i jaśniejsze
            bool fever = f == 21 || f == 22;
            // Base 0.25, plus 0.5 during windup or storm, plus a short flash while an arc is live
            // (0.9 in those phases, 0.5 otherwise). Idle tops out at 0.75 and storm at 1.65.
            if (_light != null) _light.intensity = 0.25f + (fever ? 0.5f : 0f) + (Time.time < _arcUntil ? (fever ? 0.9f : 0.5f) : 0f);
            if (Time.time >= _nextArc && _stormCore != null)
            {
                // The next small arc comes 0.25–0.6 s later in phases 21/22 and 1.2–3 s later
                // otherwise.
                _nextArc = Time.time + (fever ? UnityEngine.Random.Range(0.25f, 0.6f) : UnityEngine.Random.Range(1.2f, 3f));
                _arcUntil = Time.time + 0.08f;
                var arc = new GameObject("iskra_burzy");
                arc.transform.position = _stormCore.position;
                var lr = arc.AddComponent<LineRenderer>();
                lr.useWorldSpace = true; lr.positionCount = 5; lr.widthMultiplier = 0.025f;
                lr.sharedMaterial = MagiaZywiolaki970.Mat("piorun_slaby", 1, new Color(0.55f, 0.62f, 0.85f, 0.6f), Color.black, false);
                lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                var a = _stormCore.position + UnityEngine.Random.insideUnitSphere * 0.3f;
                var b = _stormCore.position + UnityEngine.Random.insideUnitSphere * 0.4f;
                // Five points between two random spots near the core. Both ends are exact and the
                // three inner points get a 0.08 jitter.
                for (int i = 0; i < 5; i++)
                    lr.SetPosition(i, Vector3.Lerp(a, b, i / 4f) + (i > 0 && i < 4 ? UnityEngine.Random.insideUnitSphere * 0.08f : Vector3.zero));
                // The arc object lives for 0.08 s, the same window as _arcUntil's light flash.
                Spawn(arc, 0.08f);
            }
        }

        /// <summary>
        /// Child emitter under _fx. Particles use world space, so those already emitted stay behind
        /// as the creature moves. Alpha fades in to 1 by a quarter of the lifetime and then out to
        /// 0.
        /// </summary>
        private ParticleSystem Particles(string n, Vector3 at, Material mat, float rate, float life, float size, float speed, float radius, float grav)
        {
            var go = new GameObject(n);
            go.transform.SetParent(_fx, false);
            go.transform.localPosition = at;
            var ps = go.AddComponent<ParticleSystem>();
            var m = ps.main;
            m.loop = true;
            m.startLifetime = life; m.startSize = size; m.startSpeed = speed;
            m.maxParticles = 80;
            m.simulationSpace = ParticleSystemSimulationSpace.World;
            m.gravityModifier = grav;
            var em = ps.emission; em.rateOverTime = rate;
            var sh = ps.shape; sh.shapeType = ParticleSystemShapeType.Sphere; sh.radius = radius;
            var col = ps.colorOverLifetime;
            col.enabled = true;
            var grad = new Gradient();
            grad.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                         new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.25f), new GradientAlphaKey(0f, 1f) });
            col.color = grad;
            var r = go.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = mat;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return ps;
        }

        // ── rdzeń ──────────────────────────────────────────────
        private void Update()
        {
            // Nothing runs until the view is valid and has a ZDO.
            if (_nv == null || !_nv.IsValid()) return;
            var z = _nv.GetZDO();
            if (z == null) return;
            bool act = true; // w uświęconej strefie żywiołak nie walczy
            try
            {
                // The sanctuary is ticked only on the owner while the creature is alive. If it
                // returns false, Brain is skipped for this frame.
                if (_nv.IsOwner() && _ch != null && !_ch.IsDead()) act = MagiaZywiolakSanctuary.Tick(this, _ch, _ai, transform.position);
            }
            catch (Exception ex) { MagiaLog.Site("Zyw970.Sanctuary", ex); }
            try { if (act && _nv.IsOwner() && _ch != null && !_ch.IsDead()) Brain(z); }
            catch (Exception ex) { MagiaLog.Site("Zyw970.Brain", ex); }
            // Each stage has its own try, so an exception in one is logged without stopping the
            // others. Visual runs on every rendering peer whether or not it owns the object, using
            // the synced phase.
            if (_gfx) { try { Visual(z); } catch (Exception ex) { MagiaLog.Site("Zyw970.Visual", ex); } }
        }

        /// <summary>
        /// Phase 0 is idle for every kind. Fire uses 1–2, water 11–13, air 21–22 and earth 31–35.
        /// </summary>
        private int Faza(ZDO z) { return z.GetInt("mr970_faza", 0); }
        /// <summary>
        /// The start time is stored in milliseconds and converted back. Example: set at 100.25 s,
        /// it is stored as 100250, and read at 101.5 s it gives 1.25. If the key was never set, the
        /// value is 0, so t equals Now() and any time check passes.
        /// </summary>
        private float FazaT(ZDO z) { return (float)(Now() - z.GetLong("mr970_fazat", 0) / 1000.0); }

        /// <summary>
        /// Starts a fresh phase: stores the phase, stamps the start time and re-arms the one-shot
        /// step. Only Brain calls this, and Brain runs only on the owner.
        /// </summary>
        private void SetFaza(ZDO z, int f)
        {
            z.Set("mr970_faza", f);
            z.Set("mr970_fazat", (long)(Now() * 1000.0));
            _stepDone = false;
        }

        private Character Target()
        {
            try { return _ai != null ? _ai.GetTargetCreature() : null; }
            catch (Exception ex) { MagiaLog.Site("Zyw970.Target", ex); return null; }
        }

        /// <summary>
        /// Counts as combat when there is a target or the AI is alerted. Only a real target
        /// refreshes _lastCombat, though.
        /// </summary>
        private bool Combat(Character t)
        {
            return t != null || (_ai != null && _ai.IsAlerted());
        }

        private void Brain(ZDO z)
        {
            var tgt = Target();
            if (tgt != null) _lastCombat = Time.time;
            if (Trace && Time.time >= _traceT)
            {
                _traceT = Time.time + 1f;
                MagiaRunicznaPlugin.Log?.LogInfo("Żywiołaki 970: " + K + " faza " + Faza(z) + ", cel " +
                    (tgt != null ? tgt.m_name + " " + Vector3.Distance(tgt.transform.position, transform.position).ToString("0.0") + " m" : "brak") +
                    ", alarm " + (_ai != null && _ai.IsAlerted()) + ", AI " + (_ai != null && _ai.enabled));
            }
            // Seconds since a target was last seen, used by the fire and earth calm-down timers.
            float noCombat = Time.time - _lastCombat;
            switch (K)
            {
                case MagiaZywiolaki970Rules.Kind.Fire: FireBrain(z, tgt, noCombat); break;
                case MagiaZywiolaki970Rules.Kind.Water: WaterBrain(z, tgt); break;
                case MagiaZywiolaki970Rules.Kind.Air: AirBrain(z, tgt); break;
                default: EarthBrain(z, tgt, noCombat); break;
            }
        }

        // ── cios ───────────────────────────────────────────────
        private bool Enemy(Character c)
        {
            // Excludes null, the creature itself, dead characters and anything the game does not
            // treat as hostile to it.
            return c != null && c != _ch && !c.IsDead() && BaseAI.IsEnemy(_ch, c);
        }

        /// <summary>
        /// Hits a character. The push direction is the flat line from `from` to the target, falling
        /// back to the creature's forward when the two almost coincide. A status effect is attached
        /// by name hash.
        /// </summary>
        private void Hit(Character c, HitData.DamageTypes d, float push, Vector3 from, StatusEffect se = null, float stagger = 1f)
        {
            if (c == null) return;
            var hit = new HitData();
            hit.m_damage = d;
            hit.m_pushForce = push;
            hit.m_point = c.GetCenterPoint();
            var dir = c.transform.position - from;
            dir.y = 0f;
            hit.m_dir = dir.sqrMagnitude > 0.0001f ? dir.normalized : transform.forward;
            hit.m_staggerMultiplier = stagger;
            try { hit.SetAttacker(_ch); }
            catch (Exception ex) { MagiaLog.Site("Zyw970.Attacker", ex); }
            if (se != null) hit.m_statusEffectHash = se.NameHash();
            c.Damage(hit);
        }

        // wspólne bufory, żeby nie alokować w każdej klatce
        private static readonly List<Character> s_near = new List<Character>();
        /// <summary>
        /// Shared buffer for overlap queries in BurnWood, LiftBrain and OreBrain. A query reports
        /// at most 256 colliders.
        /// </summary>
        private static readonly Collider[] s_cols = new Collider[256];

        private List<Character> Near(Vector3 p, float r)
        {
            s_near.Clear();
            Character.GetCharactersInRange(p, r, s_near);
            return s_near;
        }

        // ── ognisty ────────────────────────────────────────────
        private void FireBrain(ZDO z, Character tgt, float noCombat)
        {
            // Phase 0 waits, phase 1 is the eruption, phase 2 is the burning mantle that lasts
            // until the fight is over.
            int f = Faza(z);
            float t = FazaT(z);
            if (f == 0)
            {
                // Gdy zgaśnie, wybucha znowu dopiero po spokoju, inaczej co chwila by wybuchał.
                if (noCombat >= 20f) _armed = true;
                // Combat starts an eruption only while armed, so one eruption is followed by at
                // least 20 s of calm before the next.
                if (Combat(tgt) && _armed) { _armed = false; SetFaza(z, 1); }
            }
            else if (f == 1)
            {
                // The one-shot eruption hit lands 1 s into phase 1. Damage comes from
                // FireEruptDamage by distance, and enemies for whom it is 0 or less are skipped.
                if (!_stepDone && t >= 1f)
                {
                    _stepDone = true;
                    foreach (var c in Near(transform.position, 3.5f))
                    {
                        if (!Enemy(c)) continue;
                        float dmg = MagiaZywiolaki970Rules.FireEruptDamage(Vector3.Distance(c.transform.position, transform.position));
                        if (dmg <= 0f) continue;
                        Hit(c, new HitData.DamageTypes { m_fire = dmg }, 30f, transform.position);
                    }
                    // Wooden building pieces within 3.5 m take 10 fire damage.
                    BurnWood(3.5f, 10f);
                }
                // After 2.4 s the eruption gives way to the mantle. That is the same span the
                // eruption ring and column animations are given.
                if (t >= 2.4f) SetFaza(z, 2);
            }
            else if (f == 2)
            {
                // The mantle hurts enemies within 1.4 m every 0.5 s and burns wood within 1.8 m
                // for 4.
                if (Time.time >= _tick)
                {
                    _tick = Time.time + 0.5f;
                    foreach (var c in Near(transform.position, 1.4f))
                    {
                        if (!Enemy(c)) continue;
                        Hit(c, new HitData.DamageTypes { m_fire = MagiaZywiolaki970Rules.FireMantleTickDamage() }, 0f, transform.position);
                    }
                    BurnWood(1.8f, 4f);
                }
                // After 20 s without a target the mantle ends and the creature is re-armed, so the
                // next sign of combat erupts at once.
                if (noCombat >= 20f) { SetFaza(z, 0); _armed = true; }
            }

            // Węgiel za przebyte metry.
            float step = Vector3.Distance(transform.position, _lastCoalPos);
            _lastCoalPos = transform.position;
            if (step < 20f) _coalMeters += step; // przeskoki się nie liczą
            int manual = z.GetInt("mr970_wegiel", 0);
            // When CoalDue says a drop is due, the metres reset whether or not the drop works. The
            // synced counter grows only after a successful drop.
            if (MagiaZywiolaki970Rules.CoalDue(_coalMeters, manual))
            {
                _coalMeters = 0f;
                if (DropItem("Coal", transform.position)) z.Set("mr970_wegiel", manual + 1);
            }

            // Deszcz go rani.
            if (Time.time >= _rainTick)
            {
                // Once a second, while EnvMan reports wet weather, the creature deals 2 generic
                // damage to itself.
                _rainTick = Time.time + 1f;
                try { if (EnvMan.IsWet()) Hit(_ch, new HitData.DamageTypes { m_damage = 2f }, 0f, transform.position); }
                catch (Exception ex) { MagiaLog.Site("Zyw970.Rain", ex); }
            }
        }

        // podpala palne budowle w zasięgu
        private void BurnWood(float r, float dmg)
        {
            // Looks for building pieces on the piece layers. `seen` makes sure a piece with
            // several colliders is damaged only once per call.
            int mask = LayerMask.GetMask("piece", "piece_nonsolid");
            int n = Physics.OverlapSphereNonAlloc(transform.position, r, s_cols, mask, QueryTriggerInteraction.Ignore);
            var seen = new HashSet<WearNTear>();
            for (int i = 0; i < n; i++)
            {
                var w = s_cols[i] != null ? s_cols[i].GetComponentInParent<WearNTear>() : null;
                if (w == null || !seen.Add(w)) continue;
                // Only pieces whose material type name FireBurnsMaterial accepts take damage. Tool
                // tier 0 is set on the hit.
                if (!MagiaZywiolaki970Rules.FireBurnsMaterial(w.m_materialType.ToString())) continue;
                var hit = new HitData { m_damage = new HitData.DamageTypes { m_fire = dmg }, m_point = w.transform.position, m_dir = Vector3.up, m_toolTier = 0 };
                try { hit.SetAttacker(_ch); }
                catch (Exception ex) { MagiaLog.Site("Zyw970.WoodAtt", ex); }
                w.Damage(hit);
            }
        }

        /// <summary>
        /// Spawns a prefab by name through ZNetScene, 0.3 above the ground when the ground height
        /// is known, with a random yaw. Returns false when the prefab is missing or spawning
        /// throws.
        /// </summary>
        private bool DropItem(string prefab, Vector3 at)
        {
            try
            {
                var pf = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
                if (pf == null) return false;
                // tuż nad gruntem
                float g2;
                if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(at, out g2)) at.y = g2 + 0.3f;
                UnityEngine.Object.Instantiate(pf, at, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
                return true;
            }
            catch (Exception ex) { MagiaLog.Site("Zyw970.Drop", ex); return false; }
        }

        // ── wodny ──────────────────────────────────────────────
        private void WaterBrain(ZDO z, Character tgt)
        {
            // Starts at phase 11 when a target is within 8 m and the cooldown is over. After that,
            // WaterPhaseAt maps time since phase 11 began to the phase that should be active.
            // SetFazaKeep keeps that start time, so t keeps counting through 11→12→13 until the
            // rules return 0.
            int f = Faza(z);
            float t = FazaT(z);
            if (f == 0)
            {
                if (tgt != null && Time.time >= _nextAbility && Vector3.Distance(tgt.transform.position, transform.position) <= 8f)
                    SetFaza(z, 11);
            }
            else
            {
                int want = MagiaZywiolaki970Rules.WaterPhaseAt(t);
                // The spike-ring hit lands once, 0.15 s into phase 11: 20 pierce and 10 frost to
                // enemies within 2.5 m, with a slow.
                if (f == 11 && !_stepDone && t >= 0.15f)
                {
                    _stepDone = true;
                    foreach (var c in Near(transform.position, 2.5f))
                    {
                        if (!Enemy(c)) continue;
                        Hit(c, new HitData.DamageTypes { m_pierce = 20f, m_frost = 10f }, 10f, transform.position, SlowFor(c));
                    }
                }
                if (want == 12 && f != 12)
                {
                    SetFazaKeep(z, 12);
                    // Entering the ice ball saves the current modifiers before raising blunt and
                    // slash to Resistant and pierce to VeryResistant. RestoreMods puts them back.
                    _modsBackup = _ch.m_damageModifiers;
                    var mods = _modsBackup;
                    mods.m_blunt = HitData.DamageModifier.Resistant;
                    mods.m_slash = HitData.DamageModifier.Resistant;
                    mods.m_pierce = HitData.DamageModifier.VeryResistant;
                    _ch.m_damageModifiers = mods;
                    _ballMods = true;
                }
                else if (want == 13 && f != 13)
                {
                    SetFazaKeep(z, 13);
                    RestoreMods();
                    // Volley size comes from VolleyCount and current health. The random offset is
                    // within one angular gap (360/n), so the whole pattern turns by less than one
                    // spacing.
                    int n = MagiaZywiolaki970Rules.VolleyCount(_ch.GetHealthPercentage());
                    float yaw = UnityEngine.Random.Range(0f, 360f / n);
                    _boltHits.Clear();
                    // n and yaw go to every peer, so each one draws the same angles from
                    // VolleyAngles. The owner then adds its own bolts for hit tests.
                    _nv.InvokeRPC(ZNetView.Everybody, "MR970_Salwa", n, yaw);
                    var from = transform.position + Vector3.up * 1.3f;
                    foreach (var a in MagiaZywiolaki970Rules.VolleyAngles(n, yaw))
                    {
                        _bolts.Add(new Bolt { From = from, Dir = Quaternion.Euler(0f, a, 0f) * Vector3.forward, T0 = Time.time, N = 0 });
                    }
                }
                else if (want == 0)
                {
                    RestoreMods();
                    SetFaza(z, 0);
                    // The sequence ends with modifiers restored and a 12 s cooldown.
                    _nextAbility = Time.time + 12f;
                }
            }

            // Lot kolców i trafienia liczone u właściciela
            for (int i = _bolts.Count - 1; i >= 0; i--)
            {
                var b = _bolts[i];
                float el = Time.time - b.T0;
                float pos = Mathf.Min(20f, el * 18f);
                var head = b.From + b.Dir * pos;
                bool spent = pos >= 20f;
                foreach (var c in Near(b.From + b.Dir * (pos * 0.5f), pos * 0.5f + 1f))
                {
                    if (!Enemy(c)) continue;
                    var hp = c.transform.position;
                    // Skips targets whose feet + 1 are more than 2.2 above or below the bolt's
                    // height.
                    if (Mathf.Abs(hp.y + 1f - head.y) > 2.2f) continue;
                    // Counts a hit only within 0.7 of the flown path on the ground plane.
                    if (MagiaZywiolaki970Rules.SegDist(b.From.x, b.From.z, head.x, head.z, hp.x, hp.z) > 0.7f) continue;
                    int hits;
                    _boltHits.TryGetValue(c.GetZDOID(), out hits);
                    if (hits >= 2) continue;
                    _boltHits[c.GetZDOID()] = hits + 1;
                    Hit(c, new HitData.DamageTypes { m_pierce = 15f, m_frost = 15f }, 5f, b.From, SlowFor(c));
                    // A bolt hits at most one target and is removed after it. Without a hit it is
                    // removed on reaching 20 m.
                    spent = true;
                    break;
                }
                if (spent) _bolts.RemoveAt(i);
            }
        }

        // zmiana fazy bez zerowania jej czasu i flagi kroku
        private void SetFazaKeep(ZDO z, int f)
        {
            z.Set("mr970_faza", f);
        }

        // przywraca odporności sprzed kuli lodu
        private void RestoreMods()
        {
            // Does nothing unless a backup is held, so calling it twice or before any ice ball is
            // harmless.
            if (_ballMods) { _ch.m_damageModifiers = _modsBackup; _ballMods = false; }
        }

        /// <summary>
        /// A second water hit within 4 s of the last one gives SeSlow2, otherwise SeSlow1, and each
        /// hit resets the 4 s window. Example: hit at 10 s gives slow 1 until 14; hit at 12 s gives
        /// slow 2 until 16.
        /// </summary>
        private StatusEffect SlowFor(Character c)
        {
            var id = c.GetZDOID();
            float until;
            bool two = _slowUntil.TryGetValue(id, out until) && Time.time < until;
            _slowUntil[id] = Time.time + 4f;
            return two ? MagiaZywiolaki970.SeSlow2 : MagiaZywiolaki970.SeSlow1;
        }

        // ── powietrzny ─────────────────────────────────────────
        // burza piorunów, gdy cel jest w zasięgu
        private void AirBrain(ZDO z, Character tgt)
        {
            int f = Faza(z);
            float t = FazaT(z);
            if (f == 0)
            {
                // Starts the windup when the target's distance passes AirInRange and the cooldown
                // is over.
                if (tgt != null && Time.time >= _nextAbility &&
                    MagiaZywiolaki970Rules.AirInRange(Vector3.Distance(tgt.transform.position, transform.position)))
                    SetFaza(z, 21);
            }
            else if (f == 21)
            {
                // After a 1 s windup the storm begins with the strike index at 0.
                if (t >= 1f) { SetFaza(z, 22); _strikeIdx = 0; }
            }
            else if (f == 22)
            {
                int total = MagiaZywiolaki970Rules.AirStrikeCount();
                // AirStrikesDue gives how many strikes should have fallen by time t. At most one
                // strike is fired per frame.
                int due = MagiaZywiolaki970Rules.AirStrikesDue(t, total);
                if (_strikeIdx < due)
                {
                    // Jumps ahead to the last strike that is due, so after a stall only that
                    // strike fires. Example: due = 3 with index 0 fires strike 2, and the
                    // increment below leaves the index at 3.
                    _strikeIdx = due - 1;
                    // A due strike still counts when the target is farther than 6 m, but then
                    // nothing falls.
                    if (tgt != null && Vector3.Distance(tgt.transform.position, transform.position) <= 6f)
                    {
                        var p = tgt.transform.position;
                        // część piorunów pada obok celu
                        if (!MagiaZywiolaki970Rules.StrikeOnTarget(_strikeIdx))
                        {
                            var off = UnityEngine.Random.insideUnitCircle * 2f;
                            p += new Vector3(off.x, 0f, off.y);
                        }
                        // nie pod ziemią
                        float gy;
                        // A strike point below the ground is lifted to ground height.
                        if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(p, out gy) && p.y < gy) p.y = gy;
                        // Sent to everybody, the owner included, so the owner draws the bolt
                        // through its own handler too.
                        _nv.InvokeRPC(ZNetView.Everybody, "MR970_Piorun", p);
                        foreach (var c in Near(p, 1.3f))
                        {
                            if (!Enemy(c)) continue;
                            // Enemies within 1.3 m of the strike take 8 lightning and 4 blunt,
                            // with the exhaust effect.
                            Hit(c, new HitData.DamageTypes { m_lightning = 8f, m_blunt = 4f }, 10f, transform.position, MagiaZywiolaki970.SeExhaust);
                        }
                    }
                    _strikeIdx++;
                }
                // Once all strikes are counted, the creature goes back to idle with a 14 s
                // cooldown.
                if (_strikeIdx >= total) { SetFaza(z, 0); _nextAbility = Time.time + 14f; }
            }

            // unoszenie przedmiotów
            LiftBrain(z);
        }

        /// <summary>
        /// Has two states, depending on _liftT0. While idle, it scans once a second within 8 m for
        /// loose physics items and takes up to 6. While lifting, it steers them for 6 s, then drops
        /// them and waits 10 s before scanning again.
        /// </summary>
        private void LiftBrain(ZDO z)
        {
            if (_liftT0 < 0)
            {
                if (Time.time < _liftNext) return;
                _liftNext = Time.time + 1f;
                int n = Physics.OverlapSphereNonAlloc(transform.position, 8f, s_cols, LayerMask.GetMask("item"), QueryTriggerInteraction.Ignore);
                for (int i = 0; i < n && _lifted.Count < 6; i++)
                {
                    var it = s_cols[i] != null ? s_cols[i].GetComponentInParent<ItemDrop>() : null;
                    if (it == null || _lifted.Contains(it)) continue;
                    var nv = it.GetComponent<ZNetView>();
                    if (nv == null || !nv.IsValid()) continue;
                    var body = it.GetComponent<Rigidbody>();
                    // Only items with a non-kinematic rigidbody are taken, since velocity is how
                    // they are moved.
                    if (body == null || body.isKinematic) continue; // tylko przedmioty z fizyką
                    if (it.GetComponentInParent<Character>() != null) continue;
                    // Takes ownership of each item's view, and the lift loop drops any item whose
                    // ownership is later lost.
                    nv.ClaimOwnership();
                    _lifted.Add(it);
                }
                // The lift starts only if something was found. The count is written to the ZDO
                // under "mr970_unosi".
                if (_lifted.Count > 0) { _liftT0 = Time.time; z.Set("mr970_unosi", _lifted.Count); }
            }
            else
            {
                float el = Time.time - _liftT0;
                if (el >= 6f)
                {
                    ReleaseLift();
                    z.Set("mr970_unosi", 0);
                    _liftT0 = -1f;
                    _liftNext = Time.time + 10f;
                    return;
                }
                for (int i = _lifted.Count - 1; i >= 0; i--)
                {
                    var it = _lifted[i];
                    if (it == null) { _lifted.RemoveAt(i); continue; }
                    var nv = it.GetComponent<ZNetView>();
                    if (nv == null || !nv.IsValid() || !nv.IsOwner()) { _lifted.RemoveAt(i); continue; }
                    var body = it.GetComponent<Rigidbody>();
                    if (body == null) continue;
                    float ang = MagiaZywiolaki970Rules.LiftAngle(i, _lifted.Count, el) * Mathf.Deg2Rad;
                    // Each item aims at a point 1.8 from the creature at the angle from LiftAngle,
                    // 2.5 up with a 0.3 bob that is offset per item.
                    var want = transform.position + new Vector3(Mathf.Cos(ang) * 1.8f, 2.5f + 0.3f * Mathf.Sin(el * 3f + i), Mathf.Sin(ang) * 1.8f);
                    // Velocity is 3× the gap to the target point, capped at 8 m/s. Example: a 1 m
                    // gap gives 3 m/s, a 4 m gap is capped at 8.
                    body.velocity = Vector3.ClampMagnitude((want - body.position) * 3f, 8f);
                    body.angularVelocity = new Vector3(1f, 2f, 0.5f);
                }
            }
        }

        /// <summary>
        /// Only forgets the items. Their velocities are not touched, so they fall under normal
        /// physics.
        /// </summary>
        private void ReleaseLift()
        {
            // Dalej działa na nie zwykła grawitacja.
            _lifted.Clear();
        }

        // ── ziemny ─────────────────────────────────────────────
        // rośnie na widok celu, szarżuje, po walce maleje; w spokoju szuka rudy
        private void EarthBrain(ZDO z, Character tgt, float noCombat)
        {
            // Phases: 31 grows over 2 s, 32 fights, 33 winds up for 0.6 s, 34 charges, 35 shrinks
            // over 1.5 s. Size in 0..1 is kept in the ZDO under "mr970_rozmiar", and Visual reads
            // it on every peer.
            int f = Faza(z);
            float t = FazaT(z);
            float size = z.GetFloat("mr970_rozmiar", 0f);
            if (f == 0)
            {
                if (tgt != null) SetFaza(z, 31);
                else OreBrain(z);
            }
            else if (f == 31)
            {
                // Size follows elapsed time: t = 1 s gives 0.5. At full size, max health is reset
                // with the same health percentage kept.
                size = Mathf.Clamp01(t / 2f);
                z.Set("mr970_rozmiar", size);
                if (size >= 1f) { SetHp(MagiaZywiolaki970Rules.EarthMaxHp(1f)); SetFaza(z, 32); }
            }
            else if (f == 32)
            {
                // After 30 s without a target it shrinks. Otherwise it may charge once the
                // cooldown is over and EarthCanCharge accepts the distance.
                if (noCombat >= 30f) SetFaza(z, 35);
                else if (tgt != null && Time.time >= _nextAbility &&
                         MagiaZywiolaki970Rules.EarthCanCharge(Vector3.Distance(tgt.transform.position, transform.position), true))
                {
                    SetFaza(z, 33);
                    // The AI is switched off for the windup and charge, so it does not steer. The
                    // code below turns it back on in any other phase.
                    if (_ai != null) _ai.enabled = false;
                    _ch.SetMoveDir(Vector3.zero);
                }
            }
            else if (f == 33)
            {
                if (tgt != null)
                {
                    Vector3 d = tgt.transform.position - transform.position;
                    d.y = 0f;
                    // During the windup the body turns to face the target on the flat plane.
                    if (d.sqrMagnitude > 0.01f) transform.rotation = Quaternion.LookRotation(d.normalized);
                }
                if (t >= 0.6f)
                {
                    // After 0.6 s the charge direction is fixed, the run speed is saved, and the
                    // speed is set to 10.
                    _chargeFrom = transform.position;
                    _chargeDir = transform.forward;
                    _rammed = false;
                    _runBackup = _ch.m_runSpeed;
                    _ch.m_runSpeed = 10f;
                    SetFaza(z, 34);
                }
            }
            else if (f == 34)
            {
                _ch.SetMoveDir(_chargeDir);
                _ch.SetRun(true);
                if (!_rammed)
                {
                    // Each frame it looks 0.8 ahead within 1.8 m and rams only the first enemy
                    // found: 40 blunt, push 120, stagger ×10.
                    foreach (var c in Near(transform.position + _chargeDir * 0.8f, 1.8f))
                    {
                        if (!Enemy(c)) continue;
                        Hit(c, new HitData.DamageTypes { m_blunt = 40f }, 120f, transform.position, null, 10f);
                        _rammed = true;
                        break;
                    }
                }
                // The charge ends on a ram, after 1.5 s, or after 12 m of travel, whichever comes
                // first.
                if (_rammed || t > 1.5f || Vector3.Distance(_chargeFrom, transform.position) >= 12f)
                    EndCharge(z);
            }
            else if (f == 35)
            {
                // Shrinks linearly: t = 0.75 s gives size 0.5. At 0 the small-size max health is
                // applied and the creature goes idle.
                size = 1f - Mathf.Clamp01(t / 1.5f);
                z.Set("mr970_rozmiar", size);
                if (size <= 0f) { SetHp(MagiaZywiolaki970Rules.EarthMaxHp(0f)); SetFaza(z, 0); }
            }

            // poza szarżą AI znów steruje
            if (f != 34 && f != 33 && _ai != null && !_ai.enabled)
            {
                _ai.enabled = true;
                if (_runBackup > 0) _ch.m_runSpeed = _runBackup;
            }
        }

        /// <summary>
        /// Stops moving, restores speed and AI, returns to fight phase 32, and blocks another
        /// charge for 7 s.
        /// </summary>
        private void EndCharge(ZDO z)
        {
            _ch.SetMoveDir(Vector3.zero);
            _ch.SetRun(false);
            if (_runBackup > 0) _ch.m_runSpeed = _runBackup;
            if (_ai != null) _ai.enabled = true;
            SetFaza(z, 32);
            _nextAbility = Time.time + 7f;
        }

        // zmienia maksymalne zdrowie, zachowując jego procent
        private void SetHp(float max)
        {
            float rel = _ch.GetHealthPercentage();
            _ch.SetMaxHealth(max);
            _ch.SetHealth(Mathf.Max(1f, rel * max));
        }

        // co 10 s szuka najbliższej rudy i przenosi przy nią swój punkt spawnu
        private void OreBrain(ZDO z)
        {
            if (Time.time < _scanTick) return;
            _scanTick = Time.time + 10f;
            int n = Physics.OverlapSphereNonAlloc(transform.position, 40f, s_cols, -1, QueryTriggerInteraction.Ignore);
            Vector3 best = Vector3.zero;
            float bestD = float.MaxValue;
            for (int i = 0; i < n; i++)
            {
                var nv = s_cols[i] != null ? s_cols[i].GetComponentInParent<ZNetView>() : null;
                if (nv == null || !MagiaZywiolaki970Rules.IsOre(nv.gameObject.name)) continue;
                float d2 = Vector3.Distance(nv.transform.position, transform.position);
                if (d2 < bestD) { bestD = d2; best = nv.transform.position; }
            }
            if (bestD == float.MaxValue || _ai == null) return;
            try
            {
                // The AI's spawn point field is set by reflection through Harmony's Traverse, and
                // the same point is written to the ZDO spawn point. The "mr970_ruda" flag records
                // that the move happened.
                HarmonyLib.Traverse.Create(_ai).Field("m_spawnPoint").SetValue(best);
                z.Set(ZDOVars.s_spawnPoint, best);
                _ai.m_randomMoveRange = 5f;
                z.Set("mr970_ruda", true);
            }
            catch (Exception ex) { MagiaLog.Site("Zyw970.Ore", ex); }
        }

        // ── ciało ──────────────────────────────────────────────
        private void Visual(ZDO z)
        {
            int f = Faza(z);
            float t = FazaT(z);
            float now = Time.time;
            // Exits when no body was built for this peer.
            if (_model == null) return;
            switch (K)
            {
                case MagiaZywiolaki970Rules.Kind.Fire:
                {
                    // Two sine waves give a vertical pulse of about ±10%, and the mantle phase
                    // scales the whole body by 1.25.
                    float pulse = 1f + 0.06f * Mathf.Sin(now * 13f) + 0.04f * Mathf.Sin(now * 7.3f);
                    float boost = f == 2 ? 1.25f : 1f;
                    _model.localScale = new Vector3(boost, pulse * boost, boost);
                    _model.localRotation = Quaternion.Euler(0f, now * 25f, 0f);
                    // The light is brightest (6) from the moment the eruption hits, 2.8 in the
                    // mantle, and 1.6 otherwise, all times the pulse.
                    if (_light != null) _light.intensity = ((f == 1 && t >= 1f) ? 6f : (f == 2 ? 2.8f : 1.6f)) * pulse;
                    if (f == 1 && f != _shownFaza) Spawn(EruptFx(), 3f);
                    if (_psMain != null) { var m = _psMain.emission; m.rateOverTime = f == 2 ? 40f : 14f; }
                    // płaszcz ognia tylko w fazie 2
                    if (f == 2 && _mantle == null) _mantle = MantleFx();
                    if (f != 2 && _mantle != null) { Destroy(_mantle); _mantle = null; }
                    break;
                }
                case MagiaZywiolaki970Rules.Kind.Water:
                {
                    float bob = 1f + 0.03f * Mathf.Sin(now * 3.1f);
                    bool crystal = f == 12;
                    // Idle squash-stretch keeps the volume roughly even: bob 1.03 gives height
                    // 0.97. During the ice ball the body is a uniform 0.85.
                    _model.localScale = crystal ? Vector3.one * 0.85f : new Vector3(bob, 2f - bob, bob);
                    _model.localPosition = Vector3.up * (0.05f * Mathf.Sin(now * 1.7f));
                    // The ring and ice ball effects fire once, on entering phase 11 and phase 12.
                    if (f == 11 && f != _shownFaza) Spawn(SpikeRingFx(), 1.3f);
                    if (f == 12 && f != _shownFaza) Spawn(IceBallFx(), 0.9f);
                    if (_psFog != null) { var m = _psFog.emission; m.rateOverTime = f == 0 ? 7f : 14f; }
                    break;
                }
                case MagiaZywiolaki970Rules.Kind.Air:
                    AirLook(f, t);
                    break;
                default:
                {
                    float size = z.GetFloat("mr970_rozmiar", 0f);
                    // Body scale comes from EarthScale of the synced size, and stone count comes
                    // from EarthLook.
                    _model.localScale = Vector3.one * MagiaZywiolaki970Rules.EarthScale(size);
                    EarthLook(size, f);
                    // Wyłania się z gleby.
                    float rise = Mathf.Clamp01((now - _emerge0) / 1.6f);
                    rise = rise * rise * (3f - 2f * rise);
                    float fall = (1f - rise) * -0.9f;
                    if (f == 31 && f != _shownFaza) Spawn(DustFx(1.2f), 2.5f);
                    if (f == 35 && f != _shownFaza) Spawn(DustFx(1f), 2.5f);
                    if (f == 33 && f != _shownFaza) Spawn(DustFx(.6f), 1.2f); // dudnienie przed biegiem
                    if (f == 33) _model.localPosition = new Vector3(Mathf.Sin(now * 60f) * 0.03f, fall, 0f); // drżenie przed szarżą
                    else _model.localPosition = new Vector3(0f, fall, 0f);
                    // w biegu pochyla się do przodu
                    Quaternion tilt = f == 34 ? Quaternion.Euler(18f, 0f, Mathf.Sin(now * 22f) * 4f)
                        : (f == 33 ? Quaternion.Euler(-8f, 0f, 0f) : Quaternion.identity);
                    // Eases toward the target tilt at a rate of 8 × deltaTime, so changes of lean
                    // blend over a few frames.
                    _model.localRotation = Quaternion.Slerp(_model.localRotation, tilt, Time.deltaTime * 8f);

                    if (f == 34 && UnityEngine.Random.value < 0.15f) Spawn(DustFx(0.35f), 1.6f);
                    if (_psMain != null) { var m = _psMain.emission; m.rateOverTime = size > 0.5f ? 6f : 1.5f; }

                    // kolizja rośnie razem z bryłą
                    var cap = GetComponent<CapsuleCollider>();
                    if (cap != null)
                    {
                        // The capsule's original size is captured once, then scaled from 1× at
                        // size 0 to 1.9× at size 1. Size 0.5 gives 1.45×.
                        if (_colR0 <= 0f) { _colR0 = cap.radius; _colH0 = cap.height; }
                        cap.radius = _colR0 * Mathf.Lerp(1f, 1.9f, size);
                        cap.height = _colH0 * Mathf.Lerp(1f, 1.9f, size);
                    }
                    break;
                }
            }
            // Recorded last, so next frame's one-shot checks compare against this frame's phase.
            _shownFaza = f;
        }

        // efekty tymczasowe; te, które jeszcze żyją, sprząta OnDestroy
        private void Spawn(GameObject g, float life)
        {
            // Null effects are ignored. Others are listed for OnDestroy and destroyed after `life`
            // seconds.
            if (g == null) return;
            _tmpFx.Add(g);
            Destroy(g, life);
        }

        private GameObject EruptFx()
        {
            // The root is placed in the world, not parented, so the eruption stays where it
            // started as the creature moves.
            var root = new GameObject("MR970_SlupOgnia");
            root.transform.position = transform.position;
            var ring = Ring(root.transform, 1.6f, MagiaZywiolaki970.Mat("krag", 1, new Color(1f, 0.55f, 0.1f, 1f), Color.black, false));
            ring.AddComponent<MagiaZyw970Anim>().Set(0, 1f, 2.4f);
            var col = Prim(PrimitiveType.Cylinder, root.transform, MagiaZywiolaki970.Mat("slup", 1, new Color(1f, 0.45f, 0.08f, 0.9f), Color.black, true));
            col.AddComponent<MagiaZyw970Anim>().Set(1, 1f, 2.4f);
            var wave = Ring(root.transform, 0.5f, MagiaZywiolaki970.Mat("fala", 1, new Color(1f, 0.4f, 0.05f, 1f), Color.black, false));
            wave.AddComponent<MagiaZyw970Anim>().Set(2, 1f, 1.8f);
            return root;
        }

        private GameObject MantleFx()
        {
            // Parented to the creature, so it follows it and is destroyed with it. Its animation
            // is given a very long span, and Visual removes it.
            var go = Prim(PrimitiveType.Sphere, transform, MagiaZywiolaki970.Mat("plaszcz", 1, new Color(1f, 0.38f, 0.05f, 0.45f), Color.black, true));
            go.transform.localPosition = Vector3.up * 1.35f;
            go.transform.localScale = new Vector3(2.2f, 2.7f, 2.2f);
            go.AddComponent<MagiaZyw970Anim>().Set(3, 0f, 9999f);
            return go;
        }

        // trzy pierścienie kolców lodu, każdy kolejny z opóźnieniem
        private GameObject SpikeRingFx()
        {
            // Three rings of 8, 12 and 16 spikes at radii 1, 1.75 and 2.5. Each ring is turned
            // half a step and starts its animation 0.12 s after the previous one.
            var root = new GameObject("MR970_KolceLodu");
            root.transform.position = transform.position;
            // na gruncie
            if (ZoneSystem.instance != null) { float gy; if (ZoneSystem.instance.GetGroundHeight(transform.position, out gy)) root.transform.position = new Vector3(transform.position.x, gy, transform.position.z); }
            var mat = MagiaZywiolaki970.Mat("lod", 2, new Color(0.75f, 0.92f, 1f, 0.85f), Color.black, false);
            int n = 0;
            for (int ring = 0; ring < 3; ring++)
            {
                int per = 8 + ring * 4;
                float r = Mathf.Lerp(1f, 2.5f, ring / 2f);
                for (int i = 0; i < per; i++)
                {
                    float a = (i + ring * 0.5f) * 360f / per;
                    var go = Spike(root.transform, mat);
                    go.transform.localPosition = Quaternion.Euler(0f, a, 0f) * Vector3.forward * r;
                    go.transform.localRotation = Quaternion.Euler(UnityEngine.Random.Range(-12f, 12f), a, UnityEngine.Random.Range(-12f, 12f));
                    go.AddComponent<MagiaZyw970Anim>().Set(4, ring * 0.12f, 1f);
                    n++;
                }
            }
            return root;
        }

        private GameObject IceBallFx()
        {
            var root = new GameObject("MR970_KulaLodu");
            // Parented to the creature, so the ball stays on the body for its 0.9 s life.
            root.transform.SetParent(transform, false);
            root.transform.localPosition = Vector3.up * 1.35f;
            var mat = MagiaZywiolaki970.Mat("lod", 2, new Color(0.75f, 0.92f, 1f, 0.85f), Color.black, false);
            var core = Prim(PrimitiveType.Sphere, root.transform, mat);
            core.transform.localScale = Vector3.one * 1.3f;
            for (int i = 0; i < 26; i++)
            {
                var go = Spike(root.transform, mat);
                var dir = UnityEngine.Random.onUnitSphere;
                go.transform.localPosition = dir * 0.55f;
                go.transform.localRotation = Quaternion.FromToRotation(Vector3.up, dir);
                go.transform.localScale = new Vector3(0.6f, 0.9f, 0.6f);
            }
            return root;
        }

        // chmura pyłu przy wyłanianiu, kurczeniu i szarży
        private GameObject DustFx(float size)
        {
            var go = new GameObject("MR970_Pyl");
            go.transform.position = transform.position;
            var ps = go.AddComponent<ParticleSystem>();
            var m = ps.main;
            // A single burst of 40 particles with no steady emission. Spread radius and particle
            // size scale with `size`.
            m.loop = false; m.duration = 0.5f;
            m.startLifetime = 1.4f; m.startSize = size * 1.6f; m.startSpeed = 2.5f;
            m.maxParticles = 60;
            m.simulationSpace = ParticleSystemSimulationSpace.World;
            var em = ps.emission; em.rateOverTime = 0f;
            em.SetBursts(new[] { new ParticleSystem.Burst(0f, 40) });
            var sh = ps.shape; sh.shapeType = ParticleSystemShapeType.Circle; sh.radius = 3f * size; sh.rotation = new Vector3(-90f, 0f, 0f);
            var r = go.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = MagiaZywiolaki970.Mat("kurz", 2, new Color(0.5f, 0.42f, 0.3f, 0.28f), Color.black, false, MagiaZywiolaki970.CloudTex());
            ps.Play();
            return go;
        }

        // piorun: miejsce uderzenia przychodzi w RPC, efekt rysuje każdy klient
        private void RPC_Strike(long sender, Vector3 p)
        {
            // Points with non-finite coordinates, or more than 60 m from this creature, are
            // ignored, and nothing is drawn on headless peers.
            if (!MagiaTx.Finite(p.x) || !MagiaTx.Finite(p.y) || !MagiaTx.Finite(p.z)) return;
            // uderzenia daleko od żywiołaka są pomijane
            if ((p - transform.position).sqrMagnitude > 60f * 60f) return;
            if (!_gfx) return;
            try
            {
                // The bolt starts 2 above an air creature and 1.3 above others. Its 9 points run
                // to the strike point, and only the inner seven are jittered by up to 0.6.
                var from = transform.position + Vector3.up * (K == MagiaZywiolaki970Rules.Kind.Air ? 2f : 1.3f);
                var go = new GameObject("MR970_Piorun");
                var lr = go.AddComponent<LineRenderer>();
                lr.useWorldSpace = true;
                lr.positionCount = 9;
                lr.sharedMaterial = MagiaZywiolaki970.Mat("piorun", 1, new Color(0.6f, 0.68f, 0.9f, 0.7f), Color.black, false);
                lr.startWidth = 0.1f; lr.endWidth = 0.035f;
                lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                for (int i = 0; i < 9; i++)
                {
                    float u = i / 8f;
                    var q = Vector3.Lerp(from, p, u);
                    if (i > 0 && i < 8) q += UnityEngine.Random.insideUnitSphere * 0.6f;
                    lr.SetPosition(i, q);
                }
                // błysk w miejscu uderzenia
                var fl = new GameObject("blysk");
                fl.transform.SetParent(go.transform, false);
                fl.transform.position = p + Vector3.up * 1f;
                var l = fl.AddComponent<Light>();
                l.color = new Color(0.7f, 0.8f, 1f); l.range = 6f; l.intensity = 1.2f;
                l.shadows = LightShadows.None;
                // Three small spheres fly from the start to points near the strike, each a little
                // slower than the last, and are destroyed after 0.75 s.
                for (int i = 0; i < 3; i++)
                {
                    var arc = Prim(PrimitiveType.Sphere, null, MagiaZywiolaki970.Mat("grad", 2, new Color(0.9f, 0.95f, 1f, 0.9f), Color.black, false));
                    arc.transform.localScale = Vector3.one * 0.12f;
                    arc.AddComponent<MagiaZyw970Arc>().Set(from, p + UnityEngine.Random.insideUnitSphere * 1.2f, 0.5f + i * 0.08f);
                    Destroy(arc, 0.75f);
                }
                // The line and its child flash light are destroyed after 0.18 s. None of these
                // objects go through Spawn.
                Destroy(go, 0.18f);
            }
            catch (Exception ex) { MagiaLog.Site("Zyw970.StrikeFx", ex); }
        }

        // Salwa kolców po okręgu; kąt przychodzi w RPC, więc każdy widzi to samo.
        private void RPC_Volley(long sender, int n, float yaw)
        {
            // Rejects a non-finite yaw and counts outside 1..64.
            if (!MagiaTx.Finite(yaw) || n < 1 || n > 64) return;
            if (!_gfx) return;
            try
            {
                var from = transform.position + Vector3.up * 1.3f;
                var mat = MagiaZywiolaki970.Mat("lod", 2, new Color(0.75f, 0.92f, 1f, 0.85f), Color.black, false);
                foreach (var a in MagiaZywiolaki970Rules.VolleyAngles(n, yaw))
                {
                    var go = Spike(null, mat);
                    var d = Quaternion.Euler(0f, a, 0f) * Vector3.forward;
                    go.transform.position = from;
                    go.transform.rotation = Quaternion.FromToRotation(Vector3.up, d);
                    go.transform.localScale = new Vector3(0.35f, 0.9f, 0.35f);
                    // Each spike flies 20 m over 20/18 ≈ 1.11 s, the same speed and range as the
                    // owner's bolts, and is removed just after.
                    go.AddComponent<MagiaZyw970Arc>().Set(from, from + d * 20f, 20f / 18f);
                    Destroy(go, 20f / 18f + 0.05f);
                }
            }
            catch (Exception ex) { MagiaLog.Site("Zyw970.VolleyFx", ex); }
        }

        /// <summary>
        /// One cone mesh, built on first use and shared by all spikes.
        /// </summary>
        private static Mesh s_cone;

        // sześciokątny stożek kolca, jedna siatka dla wszystkich
        private static Mesh Cone()
        {
            // Apex at (0, 1, 0) with six base vertices on a 0.12 radius circle. Each side triangle
            // is apex, next, current: i = 5 gives 0, 1, 6.
            if (s_cone != null) return s_cone;
            int n = 6;
            var vs = new List<Vector3>();
            var tr = new List<int>();
            vs.Add(Vector3.up * 1.0f);
            for (int i = 0; i < n; i++)
            {
                float a = i * Mathf.PI * 2f / n;
                vs.Add(new Vector3(Mathf.Cos(a) * 0.12f, 0f, Mathf.Sin(a) * 0.12f));
            }
            for (int i = 0; i < n; i++)
            {
                tr.Add(0); tr.Add(1 + (i + 1) % n); tr.Add(1 + i);
            }
            s_cone = new Mesh { name = "MR970_kolec" };
            s_cone.SetVertices(vs);
            s_cone.SetTriangles(tr, 0);
            s_cone.RecalculateNormals();
            s_cone.RecalculateBounds();
            return s_cone;
        }

        // kolec lodu
        private static GameObject Spike(Transform parent, Material m)
        {
            var go = new GameObject("kolec");
            if (parent != null) go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = Cone();
            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = m;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return go;
        }

        private static GameObject Prim(PrimitiveType t, Transform parent, Material m)
        {
            var go = GameObject.CreatePrimitive(t);
            var c = go.GetComponent<Collider>();
            // The primitive's collider is removed at once, so effects never collide or show up in
            // physics queries.
            if (c != null) UnityEngine.Object.DestroyImmediate(c);
            if (parent != null) go.transform.SetParent(parent, false);
            var r = go.GetComponent<MeshRenderer>();
            r.sharedMaterial = m;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return go;
        }

        /// <summary>
        /// A flat 40-point looped line in the parent's local space, raised 0.08, with radius r.
        /// </summary>
        private static GameObject Ring(Transform parent, float r, Material m)
        {
            var go = new GameObject("krag");
            go.transform.SetParent(parent, false);
            go.transform.localPosition = Vector3.up * 0.08f;
            var lr = go.AddComponent<LineRenderer>();
            lr.useWorldSpace = false;
            lr.loop = true;
            lr.positionCount = 40;
            lr.widthMultiplier = 0.18f;
            lr.sharedMaterial = m;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            for (int i = 0; i < 40; i++)
            {
                float a = i * Mathf.PI * 2f / 40f;
                lr.SetPosition(i, new Vector3(Mathf.Cos(a) * r, 0f, Mathf.Sin(a) * r));
            }
            return go;
        }

    }
}
