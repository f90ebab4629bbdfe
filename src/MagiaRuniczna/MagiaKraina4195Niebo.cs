/*
 * Draws a cloud layer over the plateau realm for the local player only, in two per-frame passes.
 * Tick moves and fades clones of the game's mist particles. Late projects the same cloud pattern
 * as a cookie on the directional light, dims ambient light under cloud, and publishes PlayerCloud
 * and ClearNow. CloudAt needs _light, plus the clearing values _cs, _cf and _ca, which only Late
 * sets. Until Late has seen a light, CloudAt returns 0, so every Place attempt fails and no patch
 * is shown. Because patches and cookie sample the same Cloud function and threshold, shadows line
 * up with visible patches.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using UnityEngine;

namespace MagiaRuniczna
{
    internal sealed class MagiaKraina4195Niebo
    {
        /// <summary>
        /// Clearing strength that the current cookie was built with, used to trigger one last
        /// rebuild after a clearing ends.
        /// </summary>
        float _csBuilt = -1f;
        int _noiseSeed = int.MinValue;
        /// <summary>
        /// _noiseThr starts as NaN, which compares unequal to every threshold, so the first
        /// BuildCookie fills the noise. A negative _baseAmbA means no ambient baseline has been
        /// captured.
        /// </summary>
        float _level = -1f, _noiseThr = float.NaN, _baseAmbA = -1f;
        /// <summary>
        /// A fixed seed makes every new instance produce the same sequence of placement angles,
        /// radii and heights.
        /// </summary>
        readonly System.Random _rnd = new System.Random(4195);

        public MagiaKraina4195Niebo(){}
        /// <summary>
        /// Applied to the clone's x and z scale; y is fixed at 0.6.
        /// </summary>
        internal const float CloudScale = 0.55f;
        /// <summary>
        /// Tested with a bitwise AND against the integer value of GetBiome.
        /// </summary>
        const int KrainaBiomeBit = 1024;

        internal void Tick(Player pl, bool biome, float blend)
        {
            // Leaving the realm only hides the root. Weights, targets and positions are kept, so
            // patches resume from their last state.
            if (!biome || blend <= 0.001f || pl == null)
            {
                if (_root != null && _root.gameObject.activeSelf) _root.gameObject.SetActive(false);
                return;
            }
            // Build always allocates PatchCount(2), the count at the highest Clouds setting, so
            // raising the setting later needs no rebuild. want only limits how many slots are
            // active.
            int want = MagiaKraina4195MglaRules.PatchCount(MagiaKraina4195Mgla.CloudsV);
            // Build is attempted at most once. It is skipped while want is 0, for example with
            // Clouds set to 0.
            if (!_built && !_failed && want > 0) Build(MagiaKraina4195MglaRules.PatchCount(2f));
            if (_p == null) return;
            if (!_root.gameObject.activeSelf) _root.gameObject.SetActive(true);
            float dt = Time.deltaTime, now = Time.time;
            // Targets, relocation and emission rates are re-evaluated once per second; movement
            // and fading still run every frame.
            bool reason = now >= _tick;
            if (reason) _tick = now + 1f;
            Vector3 center = pl.transform.position;
            for (int i = 0; i < _p.Length; i++)
            {
                if (_p[i] == null) continue;
                // Only placed patches drift with the wind.
                if (_used[i]) _p[i].transform.position += _wind * dt;
                // Start pod chmurą: płat musi być w polu chmury i w sporym zasięgu (ta sama chmura co widać).
                if (reason)
                {
                    float cloudNow = _used[i] ? CloudAt(_p[i].transform.position) : 0f;
                    Vector3 d = _p[i].transform.position - center;
                    d.y = 0f;
                    // A patch stays visible only if it is placed, its slot is below want, the
                    // cloud at its position is above 0.5, and it lies 20–200 m from the player
                    // horizontally. A patch 250 m away gets target 0 and fades out.
                    bool near = _used[i] && i < want && cloudNow > 0.5f && d.magnitude <= 200f && d.magnitude >= 20f;
                    _target[i] = near ? 1f : 0f;
                    // Relocation waits until the weight is almost 0, so a patch never jumps while
                    // visible. Slots at or above want are never re-placed.
                    if (!near && _w[i] <= 0.02f && i < want) Place(i, center);
                }
                // Weight moves at 1/6 per second, so a full fade in or out takes 6 s.
                _w[i] = Mathf.MoveTowards(_w[i], _target[i], dt / 6f);
                // The emission rate is the once-per-second weight scaled by the realm blend.
                if (reason) Rate(i, _w[i] * blend);
            }
        }

        // Miejsce płata chmury w promieniu 40–180 m: w krainie, w polu chmury i nad ziemią.
        void Place(int i, Vector3 pp)
        {
            var zs = ZoneSystem.instance; var wg = WorldGenerator.instance;
            // The slot is marked unused first, so if all six tries fail it stays hidden until a
            // later retry.
            _used[i] = false;
            if (zs == null || wg == null) return;
            // One height per attempt, within ±3 m of the configured cloud height, shared by all
            // six tries.
            float y = MagiaKraina4195Mgla.CloudYV + (float)((_rnd.NextDouble() * 2.0 - 1.0) * 3.0);
            for (int t = 0; t < 6; t++)
            {
                // rr spans 40–180 m. The square root skews draws toward the outer edge, spreading
                // candidates more evenly over the area.
                double ang = _rnd.NextDouble() * Math.PI * 2.0, rr = 40.0 + 140.0 * Math.Sqrt(_rnd.NextDouble());
                float x = pp.x + (float)(Math.Cos(ang) * rr), z = pp.z + (float)(Math.Sin(ang) * rr);
                if (((int)wg.GetBiome(x, z, 0.02f, false) & KrainaBiomeBit) == 0) continue;
                Vector3 cand = new Vector3(x, y, z);
                // This placement threshold of 0.6 is stricter than the 0.5 Tick uses to keep a
                // patch, so a new patch is not dropped on the next check.
                if (CloudAt(cand) <= 0.6f) continue;
                float gy;
                // Rejects spots where the ground reaches within 3 m below the patch or above it.
                // If the ground height cannot be read, the candidate is accepted.
                if (zs.GetGroundHeight(new Vector3(x, 0f, z), out gy) && gy > y - 3.0f) continue;
                _p[i].transform.position = cand;
                _used[i] = true; _target[i] = 1f;
                return;
            }
        }

        /// <summary>
        /// Sets each sub-system's emission to its original rate from Build times k clamped to 0–1.
        /// k = 0 stops new particles, but systems are never stopped, so existing ones live out
        /// their lifetime.
        /// </summary>
        void Rate(int i, float k)
        {
            var parts = _ps[i];
            if (parts == null) return;
            for (int j = 0; j < parts.Length; j++)
            {
                if (parts[j] == null) continue;
                var em = parts[j].emission;
                em.rateOverTimeMultiplier = _rate[i][j] * MagiaKraina4195MglaRules.Clamp01(k);
                if (k > 0.001f && !parts[j].isPlaying) parts[j].Play();
            }
        }

        void Build(int max)
        {
            // Set before any work, so a missing source or a thrown clone never leads to a retry
            // every frame.
            _built = true;
            GameObject src = null;
            // The first mist name that resolves becomes the clone source.
            foreach (var name in MagiaKraina4177Swiat.Mist)
            {
                src = MagiaKraina4177Swiat.FindEnvParticles(name);
                if (src != null) break;
            }
            if (src == null)
            {
                _failed = true;
                MagiaLog.Once("kraina4195.chmury", "[Kraina 4177] chmury: brak mgły gry (" + string.Join(", ", MagiaKraina4177Swiat.Mist) + ") – bez płatów chmur", LogLevel.Warning);
                return;
            }
            var root = new GameObject("MR4195_Chmury");
            // The root survives scene loads, so the clones persist with this instance.
            UnityEngine.Object.DontDestroyOnLoad(root);
            _root = root.transform;
            // A slot whose clone throws stays null. Tick skips it through the _p[i] check, and
            // Rate skips it through the _ps[i] check.
            _p = new GameObject[max]; _ps = new ParticleSystem[max][]; _rate = new float[max][];
            _w = new float[max]; _target = new float[max]; _used = new bool[max];
            for (int i = 0; i < max; i++)
            {
                try
                {
                    var g = UnityEngine.Object.Instantiate(src, _root, false);
                    g.name = "MR4195_Chmura" + i;
                    g.transform.localScale = new Vector3(CloudScale, 0.6f, CloudScale);
                    var parts = g.GetComponentsInChildren<ParticleSystem>(true);
                    _rate[i] = new float[parts.Length];
                    for (int j = 0; j < parts.Length; j++)
                    {
                        var mm = parts[j].main;
                        // Shape scaling lets the transform scale above reshape each particle
                        // system's emitter.
                        mm.scalingMode = ParticleSystemScalingMode.Shape;
                        var em = parts[j].emission;
                        // Each original rate is saved for Rate and then zeroed, so patches start
                        // invisible until Tick fades them in.
                        _rate[i][j] = em.rateOverTimeMultiplier;
                        em.rateOverTimeMultiplier = 0f;
                    }
                    _p[i] = g; _ps[i] = parts; g.SetActive(true);
                }
                catch (Exception ex) { MagiaLog.Site("Kraina4195.ChmuraClone", ex); }
            }
            if (MagiaRunicznaPlugin.Log != null)
                MagiaRunicznaPlugin.Log.LogInfo("[Kraina 4177] chmury: " + max + " płatów z mgły gry " + src.name + " na wysokości " + MagiaKraina4195Mgla.CloudYV.ToString("0") + " m, cień chmur " + MagiaKraina4195Mgla.ShadeV.ToString("0.00") + ", pod chmurami " + MagiaKraina4195Mgla.CoverV.ToString("0.00") + " ziemi, mgła ×" + MagiaKraina4195Mgla.FogV.ToString("0.0"));
        }

        // Wartość chmury w punkcie świata: współrzędne w układzie światła, kafel 900 m.
        float CloudAt(Vector3 p)
        {
            if (_light == null) return 0f;
            // Mapping into light space makes the sample follow the same axes and drifted position
            // as the cookie. Dividing by 900 and adding 0.5 matches the 900 m cookie size, so
            // local x = 450 gives u = 1, the tile edge.
            Vector3 local = _light.transform.InverseTransformPoint(p);
            int seed = Seed();
            float u = local.x / 900f + 0.5f, v = local.y / 900f + 0.5f;
            return MagiaKraina4195MglaRules.Cloud(u, v, seed, MagiaKraina4195Mgla.Thr(seed)) * MagiaKraina4195MglaRules.HoleMul(u, v, _ca, _cf, _cs);
        }

        static int Seed()
        {
            // With no world generator the seed is 0.
            if (WorldGenerator.instance == null) return 0;
            return WorldGenerator.instance.GetSeed();
        }

        // Światło gry (DirLight) dostaje maskę jako cookie + drobne przyciemnienie otoczenia.
        // Lokalne jak mgła: u innego gracza cień się nie włącza.
        internal void Late(Player pl, bool biome, float blend)
        {
            var env = EnvMan.instance;
            Light light = env != null ? env.m_dirLight : null;
            float shade = MagiaKraina4195Mgla.ShadeV;
            // Any missing condition, including a shade of 0, undoes the lighting changes and
            // zeroes the shared values that FogMul reads.
            if (!biome || blend <= 0.001f || light == null || pl == null || shade <= 0f)
            {
                Restore();
                MagiaKraina4195Mgla.PlayerCloud = 0f;
                MagiaKraina4195Mgla.ClearNow = 0f;
                return;
            }
            _light = light;
            int seed = Seed();
            // Network time makes drift and clearings the same for every player. Without a network
            // instance it falls back to local time.
            double t = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;
            float ox, oy;
            MagiaKraina4195MglaRules.Drift(seed, t, out ox, out oy);
            var tr = light.transform;
            // Moving a directional light's position shifts where its cookie lands, which makes the
            // shadow pattern drift.
            tr.position = tr.right * ox + tr.up * oy;
            float nx, ny;
            // The drift difference over one second gives wind in metres per second, flattened to
            // the ground. Jumps of 5 m/s or more, where the squared magnitude reaches 25, are
            // treated as no wind.
            MagiaKraina4195MglaRules.Drift(seed, t + 1.0, out nx, out ny);
            Vector3 wind = tr.right * (nx - ox) + tr.up * (ny - oy);
            wind.y = 0f;
            _wind = wind.sqrMagnitude < 25f ? wind : Vector3.zero;
            // Quantised to steps of 0.05 so the cookie is rebuilt only when the step changes.
            // Shade 0.25 at blend 0.5 gives 2.5, which Mathf.Round rounds to even as 2, so the
            // level is 0.1.
            float level = Mathf.Round(shade * MagiaKraina4195MglaRules.Clamp01(blend) * 20f) / 20f;
            float thr = MagiaKraina4195Mgla.Thr(seed);
            float cf; int ca;
            float cs = MagiaKraina4195MglaRules.Clearing(seed, t, MagiaKraina4195Mgla.ClearMinV, out cf, out ca) * MagiaKraina4195Mgla.ClearV;
            // Logs only on the rising edge of a clearing.
            if (cs > 0.001f && _cs <= 0.001f && MagiaRunicznaPlugin.Log != null)
                MagiaRunicznaPlugin.Log.LogInfo("[Kraina 4177] pogoda: duże przejaśnienie nad krainą (siła " + MagiaKraina4195Mgla.ClearV.ToString("0.0") + ", co " + MagiaKraina4195Mgla.ClearMinV.ToString("0") + " min)");
            _cs = cs; _cf = cf; _ca = ca;
            MagiaKraina4195Mgla.ClearNow = cs;
            // While a clearing is active, the cookie is rebuilt every 0.25 s. After it ends,
            // _csBuilt forces one more rebuild without holes, which then sets _csBuilt to 0.
            bool rebuild = (cs > 0.001f || _csBuilt > 0.001f) && Time.time >= _rebuild;
            if (level != _level || _noiseSeed != seed || _noiseThr != thr || rebuild)
            {
                BuildCookie(seed, level, thr);
                _rebuild = Time.time + 0.25f;
            }
            // Reassigns the cookie if something else replaced it, but saves the previous cookie
            // only when first switching on, so Restore returns the game's own cookie and not ours.
            if (!_cookieOn || light.cookie != _cookie)
            {
                if (!_cookieOn) { _prevCookie = light.cookie; _prevCookieSize = light.cookieSize; }
                light.cookie = _cookie;
                light.cookieSize = 900f;
                _cookieOn = true;
            }
            float cloud = CloudAt(pl.transform.position);
            MagiaKraina4195Mgla.PlayerCloud = cloud;
            Color amb = RenderSettings.ambientLight;
            // If the ambient colour differs from what was last written, the game changed it, so it
            // becomes the new baseline. This keeps dimming from compounding frame after frame.
            if (_baseAmbA < 0f || amb != _wroteAmb) { _baseAmb = amb; _baseAmbA = 1f; }
            float mul = MagiaKraina4195MglaRules.AmbMul(shade, cloud, blend);
            // Only RGB is scaled; alpha keeps the baseline value.
            _wroteAmb = new Color(_baseAmb.r * mul, _baseAmb.g * mul, _baseAmb.b * mul, _baseAmb.a);
            RenderSettings.ambientLight = _wroteAmb;
            Shader.SetGlobalColor(s_ambId, _wroteAmb);
        }

        // Zacienianie: cookie światła = maska pogody (ta sama wartość co płaty chmur), z gęstością przejaśnienia
        // i wygładzaniem — bez kratki i bez urwanych krawędzi dużej chmury.
        void BuildCookie(int seed, float level, float thr)
        {
            const int N = 128;
            // The 128×128 noise, sampled at pixel centres, is recomputed only when the seed or
            // threshold changes; level and clearing changes reuse it.
            if (_noise == null || _noiseSeed != seed || _noiseThr != thr)
            {
                if (_noise == null) _noise = new float[N * N];
                for (int z = 0; z < N; z++)
                    for (int x = 0; x < N; x++)
                        _noise[z * N + x] = MagiaKraina4195MglaRules.Cloud((x + 0.5f) / N, (z + 0.5f) / N, seed, thr);
                _noiseSeed = seed; _noiseThr = thr;
            }
            if (_cookie == null)
            {
                // Repeat wrap tiles the pattern every 900 m. The mip chain is regenerated by
                // Apply(true) below.
                _cookie = new Texture2D(N, N, TextureFormat.Alpha8, true) { name = "MR4195_CienChmur" };
                _cookie.wrapMode = TextureWrapMode.Repeat;
                _cookie.filterMode = FilterMode.Bilinear;
            }
            if (_px == null || _px.Length != N * N) _px = new Color32[N * N];
            var px = _px;
            for (int z = 0; z < N; z++)
                for (int x = 0; x < N; x++)
                {
                    int k = z * N + x;
                    float nh = _cs > 0.001f ? MagiaKraina4195MglaRules.HoleMul((x + 0.5f) / N, (z + 0.5f) / N, _ca, _cf, _cs) : 1f;
                    // Alpha is light transmission. Level 0.25 with noise 1 and no hole gives 0.75,
                    // which is alpha 191. Noise 0 gives 255, full light.
                    float v = 1f - level * _noise[k] * nh;
                    px[k] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(MagiaKraina4195MglaRules.Clamp01(v) * 255f));
                }
            _csBuilt = _cs;
            _cookie.SetPixels32(px);
            _cookie.Apply(true);
            _level = level;
        }

        // Przywraca poprzednie cookie światła i kolor otoczenia, jeśli nikt ich w międzyczasie nie zmienił.
        void Restore()
        {
            if (_cookieOn && _light != null)
            {
                // The old cookie is put back only if ours is still assigned; a cookie set by other
                // code is left alone.
                if (_light.cookie == _cookie) { _light.cookie = _prevCookie; _light.cookieSize = _prevCookieSize; }
                _cookieOn = false;
            }
            if (_baseAmbA >= 0f)
            {
                // Ambient is restored only if it still holds the colour written here. The baseline
                // is then cleared, so the next Late captures a fresh one.
                if (RenderSettings.ambientLight == _wroteAmb)
                {
                    RenderSettings.ambientLight = _baseAmb;
                    Shader.SetGlobalColor(s_ambId, _baseAmb);
                }
                _baseAmbA = -1f;
            }
        }
        static readonly int s_ambId = Shader.PropertyToID("_AmbientColor");
        /// <summary>
        /// _noise and _px are reused across rebuilds to avoid reallocating 16384-element arrays.
        /// </summary>
        Texture2D _cookie; float[] _noise; Color32[] _px;
        float _cs, _cf, _rebuild; int _ca;
        Light _light;
        Texture _prevCookie;
        float _prevCookieSize;
        bool _cookieOn;
        Color _baseAmb, _wroteAmb;
        /// <summary>
        /// Per slot: clone, its particle systems, their original rates, current weight, target
        /// weight, and whether it is placed.
        /// </summary>
        Transform _root; GameObject[] _p; ParticleSystem[][] _ps; float[][] _rate; float[] _w, _target; bool[] _used;
        /// <summary>
        /// _tick is the time of the next once-per-second evaluation in Tick.
        /// </summary>
        bool _built, _failed; Vector3 _wind; float _tick;
    }
}
