/*
 * Drives the region's atmosphere in a Unity MonoBehaviour. Once a second, Atmo decides whether the
 * local player is inside the region and whether it is night, and sets targets that _blend, _night
 * and _depthS follow every frame. On the first visible frame, BuildFx clones the environment's
 * mist and firefly particle systems, or builds its own fireflies and spores from a borrowed
 * material, under a holder that follows the player. In biome mode it instead builds seven mist
 * puffs under a separate world object, which MovePuffs places. Rates scales each effect against
 * the emission stored when it was created. LateUpdate thickens and tints the scene fog by _blend
 * and gives the earlier fog back when the blend falls to zero.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MagiaRuniczna
    {
    /// <summary>obsługa atmosfery Krainy: mgiełka, świetliki i zarodniki oraz zmiana mgły</summary>
    public class MagiaKraina4177SwiatRunner : MonoBehaviour
        {
        /// <summary>
        /// Biome flag, tested by bitwise AND against the biome the world generator reports at a
        /// position.
        /// </summary>
        private const Heightmap.Biome KrainaBiome = (Heightmap.Biome)1024;

        /// <summary>
        /// Set once in Start. When false, Update only runs StarTick and LateUpdate returns at once.
        /// </summary>
        private bool _gfx;
        private readonly MagiaKraina4181Zycie _life = new MagiaKraina4181Zycie();
        private readonly MagiaKraina4195Niebo _sky = new MagiaKraina4195Niebo();
        private readonly MagiaKraina4195Noc _nightFx = new MagiaKraina4195Noc();
        /// <summary>
        /// _built keeps BuildFx from running twice; _failed stops further attempts once a build
        /// produced no effect at all.
        /// </summary>
        private bool _built, _failed;
        /// <summary>
        /// _target and _nightTarget are always 0 or 1. _tick holds the Time.time of the next
        /// once-per-second check, so the first frame checks at once.
        /// </summary>
        private float _blend, _night, _target, _nightTarget, _tick;
        private Transform _holder;
        /// <summary>
        /// Any of these may stay null when no donor is found; Scale ignores null.
        /// </summary>
        private Fx _mist, _flies, _spores;
        private static bool BiomMode => MagiaKraina4178Biom.Active;
        private Transform _world;
        /// <summary>
        /// _puffs, _puffAt and _puffOn are parallel arrays indexed by puff: the clone, its last
        /// chosen position, and whether it currently has a valid spot.
        /// </summary>
        private Fx[] _puffs;
        private Vector3[] _puffAt;
        private bool[] _puffOn;
        /// <summary>
        /// The fixed seed gives the same sequence of candidate angles and distances on every run.
        /// </summary>
        private readonly System.Random _rnd = new System.Random(4179);
        /// <summary>
        /// _depth is sampled once a second; _depthS follows it every frame and feeds the life
        /// ticker and the biome fog.
        /// </summary>
        private float _depth, _depthS;

        //rendering
        private Color _baseCol;
        /// <summary>
        /// A value of -1 means no base fog has been captured yet. _wroteFog and _wroteCol hold what
        /// this class last wrote, so changes made by anything else show up as inequality.
        /// </summary>
        private float _baseFog = -1f, _wroteFog = -1f;
        private Color _wroteCol;

        /// <summary>włącza warstwę graficzną w zwykłym świecie</summary>
        private void Start() => _gfx = !MagiaTeczoweMat960.NoGfx();

        private void Update()
            {
            // StarTick runs before the graphics check, so it runs even without graphics. Each
            // stage has its own try, so one exception does not stop the others.
            try { MagiaKraina4177Swiat.StarTick(); }
            catch (Exception e) { MagiaLog.Site("Kraina4177Swiat.StarTick", e); }
            if (!_gfx) return;
            try { Atmo(); }
            catch (Exception e) { MagiaLog.Site("Kraina4177Swiat.Atmo", e); }
            }

        /// <summary>mgiełka, świetliki i zarodniki w Krainie oraz zmiana mgły</summary>
        private void Atmo()
            {
            float now = Time.time;
            Player lp = Player.m_localPlayer;
            if (now >= _tick)
                {
                // Limits region detection, depth sampling, puff moves and rate updates to once per
                // second.
                _tick = now + 1f;
                bool kraj = false;
                //światło w jaskini nie liczy się nawet przy biomie – wchodzi się w nim w ciemność
                if (lp != null && WorldGenerator.instance != null
                    && (MagiaKraina4177Swiat.AtmoOn == null || MagiaKraina4177Swiat.AtmoOn.Value) && !lp.InInterior())
                    {
                    Vector3 rp = lp.transform.position;
                    // Both conditions must hold: inside the region for this seed and coordinates,
                    // and the biome bit set at the player's position.
                    kraj = MagiaKraina4177Rules.InRegion(WorldGenerator.instance.GetSeed(), rp.x, rp.z)
                           && (WorldGenerator.instance.GetBiome(rp) & KrainaBiome) != 0;
                    }
                _target = kraj ? 1f : 0f;
                //świetliki i nocne kłęby grają tylko nocą
                _nightTarget = kraj && EnvMan.instance != null && EnvMan.IsNight() ? 1f : 0f;

                //w kanionie wiedzą magiczną głębokość pod stopami – mgła ją podnosi i gasi
                if (kraj && BiomMode)
                    {
                    // lp is non-null here, because kraj can only be true when lp != null.
                    Vector3 rp = lp.transform.position;
                    double dep;
                    MagiaKraina4178BiomRules.Sample(WorldGenerator.instance.GetSeed(), rp.x, rp.z, out dep);
                    _depth = (float)dep;
                    // Puffs are repositioned at most once a second, only during this check.
                    if (_puffs != null) MovePuffs(rp);
                    }
                // Skips rate updates while fully outside and not entering. Rates uses the blend
                // from before this frame's step below.
                if (_blend > 0.001f || _target > 0f) Rates();
                }
            float dt = Time.deltaTime;
            // Each smoothed value is advanced with Step from its current value, its target and the
            // frame time.
            _blend = MagiaKraina4177SwiatRules.Step(_blend, _target, dt);
            _night = MagiaKraina4177SwiatRules.Step(_night, _nightTarget, dt);
            _depthS = MagiaKraina4177SwiatRules.Step(_depthS, _depth, dt);
            // The life ticker is only active in biome mode while the blend is visible.
            try { _life.Tick(lp, BiomMode && _blend > 0.001f, _depthS, _blend); }
            catch (Exception e) { MagiaLog.Site("Kraina4181.Zycie", e); }
            try { _sky.Tick(lp, BiomMode, _blend); }
            catch (Exception e) { MagiaLog.Site("Kraina4195.Niebo", e); }
            try { _nightFx.Tick(lp, BiomMode, _blend); }
            catch (Exception e) { MagiaLog.Site("Kraina4195.Noc", e); }
            // Below the threshold, the holders are deactivated rather than destroyed, so
            // re-entering only reactivates them and BuildFx does not run again.
            if (_blend <= 0.001f)
                {
                if (_holder != null && _holder.gameObject.activeSelf) _holder.gameObject.SetActive(false);
                if (_world != null && _world.gameObject.activeSelf) _world.gameObject.SetActive(false);
                return;
                }
            if (_world != null && !_world.gameObject.activeSelf) _world.gameObject.SetActive(true);
            // The build waits until the first frame with a visible blend.
            if (!_built && !_failed) BuildFx();
            if (_holder != null)
                {
                if (!_holder.gameObject.activeSelf) _holder.gameObject.SetActive(true);
                // Effects are cloned at local zero under the holder, so moving the holder keeps
                // them around the player.
                if (lp != null) _holder.position = lp.transform.position;
                }
            }

        private void LateUpdate()
            {
            if (!_gfx) return;

            try { _sky.Late(Player.m_localPlayer, BiomMode, _blend); }
            catch (Exception e) { MagiaLog.Site("Kraina4195.NieboLate", e); }

            //mgła gęstnieje i zieleje w Krainie
            try
                {
                // Once the blend has faded, the fog is handed back.
                if (_blend <= 0.001f)
                    {
                    // Restores only if a base was captured on an earlier visible frame.
                    if (_baseFog >= 0f)
                        {
                        //oddajemy mgłę tylko jeśli jej nie narysowało coś po nas – inaczej miotalibyśmy nią po świecie
                        if (RenderSettings.fogDensity == _wroteFog) RenderSettings.fogDensity = _baseFog;
                        if (RenderSettings.fogColor == _wroteCol) RenderSettings.fogColor = _baseCol;
                        }
                    // Resetting both values makes the next entry capture a fresh base.
                    _baseFog = -1f;
                    _wroteFog = -1f;
                    return;
                    }
                float now = RenderSettings.fogDensity;
                Color col = RenderSettings.fogColor;
                //bazą mgły jest to, co ustawił ktoś inny niż my
                if (_baseFog < 0f || now != _wroteFog) _baseFog = now;
                // Colour uses the same test against the last written colour. _wroteCol starts at
                // default, so the first visible frame captures the current colour unless it equals
                // that default.
                if (col != _wroteCol) _baseCol = col;
                // Biome mode combines the base, the blend, the smoothed depth and a slow Perlin
                // value driven by Time.time / 120, then multiplies by FogMul. Otherwise only the
                // base and the blend are used.
                _wroteFog = BiomMode
                        ? MagiaKraina4177SwiatRules.BiomFog(_baseFog, _blend, _depthS, Mathf.PerlinNoise(Time.time / 120f, 0.37f))
                              * MagiaKraina4195Mgla.FogMul(_blend)
                        : MagiaKraina4177SwiatRules.Fog(_baseFog, _blend);
                Color awaySea = new Color(0.42f, 0.5f, 0.47f, _baseCol.a);
                // The lerp factor is 0.12 × blend. At blend 1 the colour moves 12% toward the
                // grey-green; at 0.5 it moves 6%. Alpha stays the base alpha.
                _wroteCol = Color.Lerp(_baseCol, awaySea, 0.12f * _blend);
                RenderSettings.fogDensity = _wroteFog;
                RenderSettings.fogColor = _wroteCol;
                }
            catch (Exception e) { MagiaLog.Site("Kraina4177Swiat.Tint", e); }
            }

        /// <summary>jednorazowo podpina fx gry pod ruchomy obiekt i zostawia jego wartości emisji</summary>
        private void BuildFx()
            {
            // Marked built before any work. It is reset when EnvMan is missing, so the build is
            // retried on the next visible frame.
            _built = true;
            if (EnvMan.instance == null) { _built = false; return; }
            GameObject h = new GameObject("MR4177_Atmosfera");
            // Survives scene loads, like the puff holder.
            UnityEngine.Object.DontDestroyOnLoad(h);
            _holder = h.transform;

            GameObject mistDonor = null;
            string mistName = null;
            // Names are tried in order; the first one that finds environment particles wins.
            foreach (string n in MagiaKraina4177Swiat.Mist)
                {
                mistDonor = MagiaKraina4177Swiat.FindEnvParticles(n);
                if (mistDonor != null) { mistName = n; break; }
                }
            // In biome mode the mist donor feeds the puffs and _mist stays null.
            if (mistDonor != null && BiomMode) BuildPuffs(mistDonor);
            else if (mistDonor != null) _mist = Clone(mistDonor, "Mgielka", int.MaxValue);
            else MagiaLog.Once("kraina4177.atmo.mist",
                "[Kraina 4177] atmosfera: brak mgły gry (" + string.Join(", ", MagiaKraina4177Swiat.Mist) + ") – bez mgiełki",
                BepInEx.Logging.LogLevel.Error);

            GameObject flyDonor = MagiaKraina4177Swiat.FindEnvParticles(MagiaKraina4177Swiat.Firefly);
            ParticleSystem flyPs = null;
            // The prefab material is looked up only when no environment firefly donor exists.
            // flyPs is filled for the log in OwnFlies.
            Material flyMat = flyDonor == null
                ? MagiaKraina4177Swiat.PrefabParticleMaterial(MagiaKraina4177Swiat.Firefly, out flyPs) : null;
            if (flyDonor != null)
                {
                _flies = Clone(flyDonor, "Swietliki", 40);
                _spores = Spores(flyDonor);
                }
            else if (flyMat != null)
                {
                _flies = OwnFlies(flyMat, flyPs);
                _spores = Spores(null, flyMat);
                }
            else
                {
                MagiaLog.Once("kraina4177.atmo.flies",
                    "[Kraina 4177] atmosfera: brak świetlików gry (" + MagiaKraina4177Swiat.Firefly + ") – bez świetlików" +
                        (mistDonor != null ? ", zarodniki z mgiełki" : " i zarodników"),
                    BepInEx.Logging.LogLevel.Warning);
                // Without fireflies, spores take their material from the mist donor's renderer.
                if (mistDonor != null) _spores = Spores(mistDonor);
                }
            // If nothing was built, further build attempts stop. The holder object already made is
            // kept.
            if (_mist == null && _puffs == null && _flies == null && _spores == null) { _failed = true; return; }
            BepInEx.Logging.ManualLogSource l = MagiaRunicznaPlugin.Log;
            if (l != null)
                l.LogInfo("[Kraina 4177] atmosfera: mgiełka " + (mistName ?? "brak") +
                    (_puffs == null ? "" : " (" + _puffs.Length + " kłębów w kanionach)") + ", świetliki " + (_flies != null ? MagiaKraina4177Swiat.Firefly : "brak") +
                    ", zarodniki " + (_spores != null ? "tak" : "nie"));
            //od razu ustawiona intensywność – inaczej fx staje na pełnej emisji z prefabu,
            //aż do pierwszego przebłysku _blend w procedurze
            Rates();
            }

        /// <summary>siedem kłębów mgły jako klony fx gry, które chodzą za graczem i nie wyłażą na skały</summary>
        private void BuildPuffs(GameObject donor)
            {
            GameObject pw = new GameObject("MR4179_KlebyMgly");
            UnityEngine.Object.DontDestroyOnLoad(pw);
            _world = pw.transform;
            List<Fx> want = new List<Fx>(7);
            // Seven clones are parented to _world, not to the holder, so they stay at world
            // positions instead of following the player.
            for (int i = 0; i < 7; i++)
                {
                Fx k = Clone(donor, "Kleb" + i, int.MaxValue, _world);
                if (k == null) continue;
                // Combined with Shape scaling, the 0.3 scale shrinks the emitter shape
                // horizontally without scaling the particles themselves.
                k.Go.transform.localScale = new Vector3(0.3f, 1f, 0.3f);
                foreach (ParticleSystem ps in k.Ps)
                    {
                    if (ps == null) continue;
                    ParticleSystem.MainModule m = ps.main;
                    m.scalingMode = ParticleSystemScalingMode.Shape;
                    }
                // Hidden until MovePuffs finds a spot for it.
                k.Go.SetActive(false);
                want.Add(k);
                }
            // If every clone failed, _puffs stays null and Rates and MovePuffs skip puffs; _world
            // still exists.
            if (want.Count == 0) return;
            _puffs = want.ToArray();
            _puffAt = new Vector3[_puffs.Length];
            _puffOn = new bool[_puffs.Length];
            }

        /// <summary>kłęby mgły zostają tam, gdzie je zastała pętla; poza zasięgiem szukają nowego miejsca w Krainie, w kanionie</summary>
        private void MovePuffs(Vector3 p)
            {
            ZoneSystem zs = ZoneSystem.instance;
            WorldGenerator wg = WorldGenerator.instance;
            if (zs == null || wg == null) return;
            int pSeed = wg.GetSeed();
            // Squared radius of 65, compared with squared distance so no square root is needed.
            const float keep = 65f * 65f;
            for (int i = 0; i < _puffs.Length; i++)
                {
                Fx kleb = _puffs[i];
                if (kleb == null || kleb.Go == null) continue;
                if (_puffOn[i])
                    {
                    float dx0 = _puffAt[i].x - p.x, dz0 = _puffAt[i].z - p.z;
                    if (dx0 * dx0 + dz0 * dz0 <= keep) continue; //stoi tam, gdzie go zastała pętla – nie z nami
                    }
                _puffOn[i] = false;
                // Up to six random tries. Each candidate lies 12 to 55.25 units from the player,
                // e.g. angle 0 and distance 12 gives (p.x + 12, p.z). It must have depth ≥ 0.55,
                // the biome bit set, and a known ground height.
                for (int t = 0; t < 6 && !_puffOn[i]; t++)
                    {
                    double ang = _rnd.NextDouble() * Math.PI * 2, dist = 12 + _rnd.NextDouble() * 43.25;
                    float x = p.x + (float)(Math.Cos(ang) * dist), z = p.z + (float)(Math.Sin(ang) * dist);
                    double pd;
                    MagiaKraina4178BiomRules.Sample(pSeed, x, z, out pd);
                    if (pd < 0.55f) continue;
                    Heightmap.Biome pb = wg.GetBiome(x, z, 0.02f, false);
                    if ((pb & KrainaBiome) == 0) continue;
                    if (!zs.GetGroundHeight(new Vector3(x, 0f, z), out float gh)) continue;
                    // Placed half a unit above the ground.
                    _puffAt[i] = new Vector3(x, gh + 0.5f, z);
                    _puffOn[i] = true;
                    }
                // If all six tries fail, the puff is hidden at its old position and tried again on
                // the next check.
                kleb.Go.transform.position = _puffAt[i];
                if (kleb.Go.activeSelf != _puffOn[i]) kleb.Go.SetActive(_puffOn[i]);
                }
            }

        /// <summary>klon prefabu gry podpięty pod ruchomy obiekt atmosfery</summary>
        private Fx Clone(GameObject donor, string name, int maxParticles) => Clone(donor, name, maxParticles, _holder);

        /// <summary>klon prefabu gry podpięty pod podany obiekt; zapamiętuje emisję z prefabu</summary>
        private Fx Clone(GameObject donor, string name, int maxParticles, Transform parent)
            {
            try
                {
                // Instantiated with worldPositionStays false, then reset to a zero local pose so
                // it sits exactly on its parent.
                GameObject go = UnityEngine.Object.Instantiate(donor, parent, false);
                go.name = "MR4177_" + name;
                go.transform.localPosition = Vector3.zero;
                go.transform.localRotation = Quaternion.identity;
                // Includes inactive children, so their rates are stored and scaled too.
                Fx fx = new Fx { Go = go, Ps = go.GetComponentsInChildren<ParticleSystem>(true) };
                fx.Rate = new float[fx.Ps.Length];
                for (int i = 0; i < fx.Ps.Length; i++)
                    {
                    ParticleSystem.EmissionModule em = fx.Ps[i].emission;
                    // The prefab rate is the baseline that Scale multiplies. The cap only lowers
                    // maxParticles, and int.MaxValue means no cap.
                    fx.Rate[i] = em.rateOverTimeMultiplier;
                    if (maxParticles != int.MaxValue)
                        {
                        ParticleSystem.MainModule m = fx.Ps[i].main;
                        if (m.maxParticles > maxParticles) m.maxParticles = maxParticles;
                        }
                    }
                go.SetActive(true);
                return fx;
                }
            catch (Exception e) { MagiaLog.Site("Kraina4177Swiat.Clone " + name, e); return null; }
            }

        /// <summary>własne świetliki z materiałem świetlików gry, gdy w środowisku nie ma ich fx</summary>
        private Fx OwnFlies(Material mat, ParticleSystem donor)
            {
            try
                {
                GameObject go = new GameObject("MR4177_Swietliki");
                go.transform.SetParent(_holder, false);
                go.transform.localPosition = new Vector3(0f, 1.2f, 0f);
                ParticleSystem ps = go.AddComponent<ParticleSystem>();
                // The newly added system is stopped and cleared so it starts only after
                // configuration, at the Play call below.
                ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                ParticleSystem.MainModule m = ps.main;
                m.startLifetime = new ParticleSystem.MinMaxCurve(4f, 8f);
                m.startSpeed = new ParticleSystem.MinMaxCurve(0.05f, 0.25f);
                m.startSize = new ParticleSystem.MinMaxCurve(0.07f, 0.15f);
                float[] fc0 = MagiaKraina4189Rules.FlyColA, fc1 = MagiaKraina4189Rules.FlyColB;
                m.startColor = new ParticleSystem.MinMaxGradient(
                    new Color(fc0[0], fc0[1], fc0[2], fc0[3]),
                    new Color(fc1[0], fc1[1], fc1[2], fc1[3]));
                m.maxParticles = 40;
                m.simulationSpace = ParticleSystemSimulationSpace.World;
                m.gravityModifier = 0f;
                ParticleSystem.EmissionModule e = ps.emission;
                e.rateOverTime = 6f;
                ParticleSystem.ShapeModule s = ps.shape;
                s.shapeType = ParticleSystemShapeType.Sphere;
                s.scale = new Vector3(24f, 2.5f, 24f);
                ParticleSystem.NoiseModule n = ps.noise;
                n.enabled = true;
                n.strength = 0.6f;
                n.frequency = 0.3f;
                n.scrollSpeed = 0.1f;
                ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
                col.enabled = true;
                Gradient g = new Gradient();
                // Alpha fades in over the first 20% of life, holds until 75%, then fades out, so
                // no particle pops in or out.
                g.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                    new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.2f), new GradientAlphaKey(1f, 0.75f), new GradientAlphaKey(0f, 1f) });
                col.color = g;
                ParticleSystemRenderer r = go.GetComponent<ParticleSystemRenderer>();
                //osobny materiał, żeby przekolorowanie nie ruszyło współdzielonego
                Material matt = new Material(mat) { name = "MR4189_Swietliki" };
                //przekolorowanie na żółtozielony
                string fly = "";
                foreach (string prop in MagiaKraina4189Rules.FlyTintProps)
                    if (matt.HasProperty(prop))
                        {
                        Color fc = matt.GetColor(prop);
                        // FlyTint returns RGBA as four floats. fly collects the original colours
                        // for the log line.
                        float[] t = MagiaKraina4189Rules.FlyTint(fc.r, fc.g, fc.b, fc.a);
                        matt.SetColor(prop, new Color(t[0], t[1], t[2], t[3]));
                        fly += (fly.Length > 0 ? ", " : "") + prop + " " + fc.ToString("F2");
                        }
                r.sharedMaterial = matt;
                MagiaRunicznaPlugin.Log?.LogInfo("[Kraina 4177] atmosfera: świetliki (0.42.190) – kolor prefabu " +
                    (donor != null ? donor.main.startColor.color.ToString("F2") : "brak") + " → żółtozielony; materiał: " +
                    (fly.Length > 0 ? fly : "bez koloru") + " ×" + MagiaKraina4195Noc.LightMul(_blend).ToString("0.00"));
                r.renderMode = ParticleSystemRenderMode.Billboard;
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                r.receiveShadows = false;
                ps.Play();
                // Rate 6 matches rateOverTime above, so Scale(k) gives 6 × k per second.
                return new Fx { Go = go, Ps = new[] { ps }, Rate = new[] { 6f } };
                }
            catch (Exception e) { MagiaLog.Site("Kraina4177Swiat.OwnFlies", e); return null; }
            }

        /// <summary>zarodniki unoszące się powoli – brak takiego fx w grze, więc swój z tym samym materiałem; donor=źródło materiału</summary>
        private Fx Spores(GameObject flyDonor, Material mat = null)
            {
            try
                {
                ParticleSystemRenderer dr = flyDonor != null ? flyDonor.GetComponentInChildren<ParticleSystemRenderer>(true) : null;
                // An explicit material wins; otherwise the donor renderer's shared material is
                // used.
                Material src = mat != null ? mat : (dr != null ? dr.sharedMaterial : null);
                if (src == null)
                    {
                    MagiaLog.Once("kraina4177.atmo.spmat", "[Kraina 4177] atmosfera: świetliki gry bez materiału – bez zarodników", BepInEx.Logging.LogLevel.Error);
                    return null;
                    }
                GameObject go = new GameObject("MR4177_Zarodniki");
                go.transform.SetParent(_holder, false);
                go.transform.localPosition = new Vector3(0f, 1.5f, 0f);
                ParticleSystem ps = go.AddComponent<ParticleSystem>();
                ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                ParticleSystem.MainModule m = ps.main;
                m.startLifetime = new ParticleSystem.MinMaxCurve(6f, 10f);
                m.startSpeed = new ParticleSystem.MinMaxCurve(0.02f, 0.12f);
                m.startSize = new ParticleSystem.MinMaxCurve(0.025f, 0.06f);
                m.startColor = new ParticleSystem.MinMaxGradient(new Color(0.82f, 0.9f, 0.78f, 0.55f), new Color(0.9f, 0.82f, 0.62f, 0.45f));
                m.maxParticles = 70;
                m.simulationSpace = ParticleSystemSimulationSpace.World;
                // A small negative gravity makes the spores drift slowly upward.
                m.gravityModifier = -0.004f;
                ParticleSystem.EmissionModule e = ps.emission;
                e.rateOverTime = 9f;
                ParticleSystem.ShapeModule s = ps.shape;
                s.shapeType = ParticleSystemShapeType.Box;
                s.scale = new Vector3(28f, 3f, 28f);
                ParticleSystem.NoiseModule n = ps.noise;
                n.enabled = true;
                n.strength = 0.25f;
                n.frequency = 0.15f;
                n.scrollSpeed = 0.05f;
                ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
                col.enabled = true;
                Gradient g = new Gradient();
                g.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                    new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.25f), new GradientAlphaKey(1f, 0.7f), new GradientAlphaKey(0f, 1f) });
                col.color = g;
                ParticleSystemRenderer r = go.GetComponent<ParticleSystemRenderer>();
                //osobna kopia materiału, żeby nie ruszać współdzielonego
                Material drizzle = new Material(src) { name = "MR4177_Zarodniki" };
                r.sharedMaterial = drizzle;
                r.renderMode = ParticleSystemRenderMode.Billboard;
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                r.receiveShadows = false;
                ps.Play();
                // Baseline rate 9, matching the emission set above.
                return new Fx { Go = go, Ps = new[] { ps }, Rate = new[] { 9f } };
                }
            catch (Exception e) { MagiaLog.Site("Kraina4177Swiat.Spores", e); return null; }
            }

        /// <summary>ustawia intensywność fx: mgła i zarodniki od samej krainy, świetliki jeszcze nocą</summary>
        private void Rates()
            {
            // Mist and spores follow the region blend alone.
            Scale(_mist, _blend);
            Scale(_spores, _blend);
            // Each puff gets its own Perlin offset, so puffs pulse out of phase. A puff without a
            // spot gets 0.
            if (_puffs != null)
                for (int i = 0; i < _puffs.Length; i++)
                    Scale(_puffs[i], _puffOn[i]
                        ? _blend * MagiaKraina4189Rules.NightPuff(
                              MagiaKraina4177SwiatRules.PuffPulse(Mathf.PerlinNoise(Time.time / 45f + i * 13.7f, i * 5.1f + 0.5f)), _night)
                        : 0f);
            // Example: blend 1 and night 0.5 give 0.3, so self-built fireflies emit 6 × 0.3 = 1.8
            // per second.
            Scale(_flies, Mathf.Min(_blend, _night) * 0.6f);
            }

        /// <summary>ustawia mnożnik emisji fx-a względem jego emisji z prefabu</summary>
        private static void Scale(Fx fx, float k)
            {
            // Skips effects that were never built or whose object is gone.
            if (fx == null || fx.Go == null) return;
            for (int i = 0; i < fx.Ps.Length; i++)
                {
                if (fx.Ps[i] == null) continue;
                ParticleSystem.EmissionModule e = fx.Ps[i].emission;
                // Clamp01 keeps the result between zero and the stored prefab rate.
                e.rateOverTimeMultiplier = fx.Rate[i] * MagiaKraina4177SwiatRules.Clamp01(k);
                // Systems are restarted when the scale is visible. At 0 they are not stopped;
                // their rate is just zero.
                if (k > 0.001f && !fx.Ps[i].isPlaying) fx.Ps[i].Play();
                }
            }

        /// <summary>
        /// One built effect: its root object, its particle systems, and the baseline emission rate
        /// for each system, in the same order as Ps.
        /// </summary>
        private sealed class Fx
            {
            internal GameObject Go;
            internal ParticleSystem[] Ps;
            internal float[] Rate;
            }
        }
    }
