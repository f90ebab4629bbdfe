/*
 * Drives two weapon effects. Eng957GromnicaOrb takes a shared static charge from Charge and, each
 * LateUpdate, spins the orb's core and two rings faster as the charge rises, drives sparks and a
 * light only while an ancestor named like a hand holds it, and pulses the emission on every child
 * renderer. Eng957SparkUtil builds one cached soft radial texture and additive-style materials for
 * those sparks. Eng957RojSwarm keeps one needle ring for the local player that Show must be called
 * on each frame, since its spin only advances on each call, and Hide deactivates the needles.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MagiaRuniczna
{
    // ═════════════  Sfera burzowa — zasilanie berła (Gromnica)  ═════════════
    // Rdzeń i dwa pierścienie obracają się tym szybciej, im większy ładunek (0–1);
    // iskry i światło widać tylko wtedy, gdy berło jest w ręce.
    internal sealed class Eng957GromnicaOrb : MonoBehaviour
    {
        /// <summary>
        /// One charge value is shared by every orb instance, so a single Charge call changes all of
        /// them.
        /// </summary>
        private static float s_charge;
        private static readonly List<Eng957GromnicaOrb> s_all =
            new List<Eng957GromnicaOrb>();

        internal static void Charge(float t)
        {
            // Clamps to 0–1, so Charge(1.7f) stores 1 and Charge(-0.2f) stores 0.
            if (t < 0f) t = 0f;
            if (t > 1f) t = 1f;
            s_charge = t;
        }

        internal static float CurrentCharge { get { return s_charge; } }

        private Transform _core, _outer, _inner;
        private Vector3 _axCore = Vector3.up, _axOut = Vector3.up, _axIn = Vector3.forward;
        private float _aCore, _aOut, _aIn;
        private ParticleSystem _ps; private Light _lit;
        private Renderer[] _rs; private MaterialPropertyBlock _mpb; private float _lastGlow = -1f;

        private void OnEnable() { if (!s_all.Contains(this)) s_all.Add(this); }
        private void OnDestroy() { s_all.Remove(this); }

        private void Start()
        {
            _core  = transform.Find("MR956_Rdzen");
            _outer = transform.Find("MR956_PierscienZewn");
            _inner = transform.Find("MR956_PierscienWewn");
            // A sibling Eng956WeaponFx component is optional and only read for its SpinAxis.
            var wfx = GetComponent<Eng956WeaponFx>();
            if (_core != null) _axCore = AxisOf(_core, new Vector3(0.35f, 1f, 0.2f));
            if (_outer != null) _axOut = AxisOf(_outer, new Vector3(0.28f, 1f, 0.12f));
            if (_inner != null) _axIn = AxisOf(_inner, new Vector3(0.18f, 0.22f, 1f));
            if (wfx != null && wfx.SpinAxis.sqrMagnitude > 1e-6f && _outer == null)
                _axOut = wfx.SpinAxis;
            _rs = GetComponentsInChildren<Renderer>(true);
            _mpb = new MaterialPropertyBlock();
            // Spark particles and the light are skipped when MagiaEngineer946.Headless956() is
            // true, leaving _ps and _lit null; LateUpdate checks both for null.
            if (!MagiaEngineer946.Headless956()) EnsureFx();
        }

        private static Vector3 AxisOf(Transform t, Vector3 fallback)
        {
            // Returns the normalized fallback, or Vector3.up when the fallback has near-zero
            // length.
            return fallback.sqrMagnitude > 1e-6f ? fallback.normalized : Vector3.up;
        }

        // Cząsteczki „atmosfera burzy”, LocalSpace. Sprite iskry = miękki radialny glow
        // z Eng957SparkUtil.
        private void EnsureFx()
        {
            // The spark object is a child placed in local space, so the particles and light follow
            // the orb.
            var go = new GameObject("MR957_GromIskry");
            go.transform.SetParent(transform, false);
            go.transform.localPosition = new Vector3(0.16f, -0.06f, 0f);
            _ps = go.AddComponent<ParticleSystem>();
            var main = _ps.main;
            main.loop = true; main.playOnAwake = true;
            main.startLifetime = 0.65f;
            main.startSpeed = 0.55f;
            main.startSize = 0.045f;
            main.startColor = new Color(1f, 0.92f, 0.55f, 1f);
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.maxParticles = 160; main.gravityModifier = 0.08f;
            var em = _ps.emission;
            em.rateOverTime = 36f;
            var sh = _ps.shape;
            sh.shapeType = ParticleSystemShapeType.Sphere;
            sh.radius = 0.062f;
            var col = _ps.colorOverLifetime;
            col.enabled = true;
            var g = new Gradient();
            g.SetKeys(new[] {
                new GradientColorKey(new Color(1f, 0.95f, 0.7f), 0f),
                new GradientColorKey(new Color(0.75f, 0.9f, 1f), 1f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) });
            col.color = g;
            var rend = go.GetComponent<ParticleSystemRenderer>();
            if (rend != null)
            {
                rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                rend.renderMode = ParticleSystemRenderMode.Stretch;
                rend.velocityScale = 0.1f; rend.lengthScale = 2.8f;
                // If no particle shader is found, Mat returns null and the renderer keeps its
                // default material.
                var m = Eng957SparkUtil.Mat(new Color(1f, 0.95f, 0.7f, 1f));
                if (m != null) rend.sharedMaterial = m;
            }
            _ps.Play();
            _lit = go.AddComponent<Light>();
            _lit.color = new Color(0.7f, 0.88f, 1f);
            _lit.intensity = 0.55f; _lit.range = 2.1f;
            _lit.shadows = LightShadows.None;
        }

        private bool InHand()
        {
            // Walks from this object up through its parents; the nearest node whose name matches
            // decides. Within one node the hand names are tested first, so a node containing both
            // "LeftHand" and "BackOne" counts as in hand. Reaching the root without a match
            // returns false.
            for (var p = transform; p != null; p = p.parent)
            {
                var n = p.name ?? "";
                if (n.IndexOf("RightHand", StringComparison.OrdinalIgnoreCase) >= 0) return true;
                if (n.IndexOf("LeftHand", StringComparison.OrdinalIgnoreCase) >= 0) return true;
                if (n.IndexOf("attach_back", StringComparison.OrdinalIgnoreCase) >= 0) return false;
                if (n.IndexOf("BackOne", StringComparison.OrdinalIgnoreCase) >= 0) return false;
            }
            return false;
        }

        private void LateUpdate()
        {
            try
            {
                // Rotation speeds in degrees per second rise linearly with charge; at c = 0.5 the
                // core turns 120, the outer ring 280, and the inner ring −378, opposite and 1.35
                // times faster.
                var c = s_charge;
                float dt = Time.deltaTime;
                // Przy zerowym ładunku pierścienie również się obracają.
                float sCore = 40f + 160f * c,   sOut = 70f + 420f * c,   sIn = -(70f + 420f * c) * 1.35f;
                // Mathf.Repeat keeps each angle in 0–360 even for the negative inner speed, so the
                // float never grows without bound.
                _aCore = Mathf.Repeat(_aCore + sCore * dt, 360f);
                _aOut = Mathf.Repeat(_aOut + sOut * dt, 360f);
                _aIn = Mathf.Repeat(_aIn + sIn * dt, 360f);
                if (_core != null)  _core.localRotation  = Quaternion.AngleAxis(_aCore, _axCore);
                if (_outer != null) _outer.localRotation = Quaternion.AngleAxis(_aOut, _axOut);
                if (_inner != null) _inner.localRotation = Quaternion.AngleAxis(_aIn, _axIn);

                bool hand = InHand();
                if (_ps != null)
                {
                    var em = _ps.emission; var main = _ps.main;
                    var rend = _ps.GetComponent<ParticleSystemRenderer>();
                    if (!hand)
                    {
                        // Out of hand, emission stops and Clear removes particles already alive,
                        // so sparks vanish at once instead of fading out.
                        em.rateOverTime = 0f;
                        _ps.Clear();
                        if (rend != null) rend.renderMode = ParticleSystemRenderMode.Billboard;
                    }
                    else
                    {
                        // At c = 0.5 this gives 88 particles per second, speed 0.73, size 0.08,
                        // and Stretch mode because c exceeds 0.12.
                        em.rateOverTime = 36f + 104f * c;
                        main.startSpeed = 0.28f + 0.9f * c;
                        main.startSize = 0.045f + 0.035f * c;
                        if (rend != null)
                            rend.renderMode = c > 0.12f ? ParticleSystemRenderMode.Stretch
                                                        : ParticleSystemRenderMode.Billboard;
                    }
                }
                if (_lit != null)
                {
                    _lit.enabled = hand;
                    if (hand) _lit.intensity = 0.5f + 1.15f * c;
                }

                // Glow pulses ±0.08 around a base that rises with charge, and the pulse quickens
                // with charge: at c = 0 it ranges 0.64–0.80 at 4 rad/s, at c = 1 it ranges
                // 1.69–1.85 at 12 rad/s.
                float glow = 0.72f + 1.05f * c + 0.08f * Mathf.Sin(Time.time * (4f + 8f * c));
                // Property blocks are rewritten only when glow moves by more than 0.02; _lastGlow
                // starts at −1 so the first frame always writes.
                if (Mathf.Abs(glow - _lastGlow) > 0.02f && _rs != null && _mpb != null)
                {
                    _lastGlow = glow;
                    // Tint shifts from (0.7, 0.85, 1) at no charge to (0.95, 0.95, 1) at full
                    // charge before glow scales it.
                    var emis = new Color(0.7f + 0.25f * c, 0.85f + 0.1f * c, 1f, 1f) * glow;
                    for (int i = 0; i < _rs.Length; i++)
                    {
                        if (_rs[i] == null) continue;
                        // Reading the existing block first keeps any other properties already set
                        // on the renderer.
                        _rs[i].GetPropertyBlock(_mpb);
                        _mpb.SetColor("_EmissionColor", emis);
                        _rs[i].SetPropertyBlock(_mpb);
                    }
                }
            }
            catch (Exception ex) { MagiaLog.Site("Eng957GromnicaOrb", ex); enabled = false; }
        }
    }

    // ── Narzędzie dla cząsteczek ogniowo-burzowych ──
    // Miękki krąg: biały środek, wygaszanie do brzegu.
    internal static class Eng957SparkUtil
    {
        private static Texture2D s_tex;
        internal static Texture2D SoftGlow()
        {
            // The texture is built once and reused by every material Mat creates.
            if (s_tex != null) return s_tex;
            var t = new Texture2D(16, 16, TextureFormat.RGBA32, false);
            t.name = "MR957_IskraMiekka";
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Bilinear;
            for (int y = 0; y < 16; y++)
                for (int x = 0; x < 16; x++)
                {
                    // Pixel centres are mapped to −1..1; pixel (7, 7) gives nx = ny = −0.0625, r ≈
                    // 0.088, alpha ≈ 0.83, while corners have r > 1 and alpha 0.
                    float nx = ((x + 0.5f) / 16f) * 2f - 1f, ny = ((y + 0.5f) / 16f) * 2f - 1f;
                    float r = Mathf.Sqrt(nx * nx + ny * ny);
                    float a = Mathf.Clamp01(1f - r); a *= a;
                    t.SetPixel(x, y, new Color(1f, 1f, 1f, a));
                }
            // Apply with makeNoLongerReadable true uploads the pixels and frees the CPU copy, so
            // SetPixel cannot be used on this texture afterwards.
            t.Apply(false, true);
            s_tex = t;
            return s_tex;
        }

        internal static Material Mat(Color tint)
        {
            // Shaders are tried in order and the first one found is used; each call creates a new
            // Material.
            var sh = Shader.Find("Legacy Shaders/Particles/Additive")
                  ?? Shader.Find("Particles/Standard Unlit")
                  ?? Shader.Find("Sprites/Default");
            if (sh == null) return null;
            var m = new Material(sh);
            m.color = tint;
            var tex = SoftGlow();
            m.mainTexture = tex;
            if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", tex);
            if (m.HasProperty("_Mode")) m.SetFloat("_Mode", 4f);
            return m;
        }
    }

    // ═════════════  Rój igieł przy lufie  ═════════════
    // Pokazuje wokół lufy tyle wirujących igieł, ile podano (najwyżej 16).
    internal sealed class Eng957RojSwarm : MonoBehaviour
    {
        /// <summary>
        /// Only one swarm exists, created lazily by Show and cleared again in OnDestroy.
        /// </summary>
        private static Eng957RojSwarm s_local;
        private readonly List<Transform> _needles = new List<Transform>();
        private int _want;
        private float _spin;
        private Material _mat;

        // Pokaż tyle igieł, ile podano; 0 = ukryj wszystkie.
        internal static void Show(Player p, int count, Vector3 muzzle, Vector3 dir)
        {
            // Calls for any player other than the local one are ignored.
            if (p == null || p != Player.m_localPlayer) return;
            if (s_local == null)
            {
                var g = new GameObject("MR957_RojLadunek");
                s_local = g.AddComponent<Eng957RojSwarm>();
            }
            s_local.Sync(Mathf.Clamp(count, 0, 16), muzzle, dir);
        }

        internal static void Hide()
        {
            if (s_local == null) return;
            s_local.Sync(0, Vector3.zero, Vector3.forward);
        }

        private void Sync(int count, Vector3 muzzle, Vector3 dir)
        {
            // Needles are never destroyed when the count drops; they are only deactivated and
            // reused later.
            _want = count;
            if (count <= 0)
            {
                for (int i = 0; i < _needles.Count; i++)
                {
                    if (_needles[i] != null) _needles[i].gameObject.SetActive(false);
                }
                return;
            }
            if (dir.sqrMagnitude < 1e-6f) dir = Vector3.forward;
            dir.Normalize();
            Ensure(count);
            // Spin speed grows with count: 4 needles turn at 220 + 360 = 580 degrees per second.
            _spin += Time.deltaTime * (220f + 90f * count);
            var rot = Quaternion.LookRotation(dir, Vector3.up);
            for (int i = 0; i < _needles.Count; i++)
            {
                var n = _needles[i];
                if (n == null) continue;
                bool on = (i < count);
                if (n.gameObject.activeSelf != on) n.gameObject.SetActive(on);
                if (!on) continue;
                // Needles are spread evenly; with 4 they sit 90° apart. The ring radius is 0.14 +
                // 0.018 × count, 0.212 for 4, squashed to 72% vertically.
                float ang = (_spin + (360f * i / Mathf.Max(1, count))) * Mathf.Deg2Rad;
                float rad = 0.14f + 0.018f * count;
                var off = rot * new Vector3(
                    Mathf.Cos(ang) * rad,
                    Mathf.Sin(ang) * rad * 0.72f,
                    0.22f + 0.01f * (i % 3));
                // Needles are not parented to the swarm, so positions and rotations are set in
                // world space on every call.
                n.position = muzzle + off;
                // Rotating 90° about X turns the capsule's long Y axis onto the aim direction.
                n.rotation = rot * Quaternion.Euler(90f, 0f, 0f);
            }
        }

        private void Ensure(int count)
        {
            while (_needles.Count < count)
            {
                var go = GameObject.CreatePrimitive(PrimitiveType.Capsule);
                go.name = "MR957_RojIglaLadunek";
                var col = go.GetComponent<Collider>();
                // The collider is removed so the needles cannot collide with anything.
                if (col != null) Destroy(col);
                go.transform.localScale = new Vector3(0.035f, 0.11f, 0.035f);
                var r = go.GetComponent<Renderer>();
                if (r != null)
                {
                    r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    // One material is created per swarm and shared by all of its needles.
                    if (_mat == null)
                    {
                        var sh = Shader.Find("Particles/Standard Unlit")
                              ?? Shader.Find("Sprites/Default");
                        if (sh != null)
                        {
                            _mat = new Material(sh);
                            _mat.color = new Color(1f, 0.85f, 0.35f, 1f);
                        }
                    }
                    if (_mat != null) r.sharedMaterial = _mat;
                }
                _needles.Add(go.transform);
            }
        }

        private void OnDestroy()
        {
            for (int i = 0; i < _needles.Count; i++)
            {
                // Needles live outside this object's hierarchy, so they must be destroyed here
                // explicitly.
                if (_needles[i] != null) Destroy(_needles[i].gameObject);
            }
            _needles.Clear();
            if (s_local == this) s_local = null;
        }
    }
}
