/*
 * Builds and animates a layered orb around the altar's ball: an additive core, two textured shells
 * (one on a tilted parent), a soft aura and an orbiting particle swirl. While the effect is
 * active, the ball's own renderer is hidden. BuildOrb creates the hierarchy under the ball.
 * LiteOrb runs every tick and handles spin, pulse-driven scale and light intensity, while HeavyOrb
 * runs on the slower tick and sets colours, swirl emission and orbit speed. The shell mesh and orb
 * texture are static caches shared by all instances and freed by ReleaseOrbAssets. ActiveOrb and
 * DisposeOrb restore the ball's renderer.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace MagiaRuniczna
{
    // Warstwowa kula w jądrze ołtarza. Na czas działania efektu zastępuje starą kulę modelu
    // (jej renderer zostaje wyłączony).
    internal sealed partial class MagiaAltarFx
    {
        // Średnice warstw (skala siatki o promieniu 0,5).
        private const float DiaShell = 0.275f;
        private const float DiaShellB = 0.225f;
        private const float DiaAura = 0.400f;
        private const float DiaCore = 0.095f;

        /// <summary>
        /// Built lazily once and shared by every instance. It is destroyed only when the last
        /// instance is disposed.
        /// </summary>
        private static Mesh s_shellMesh;

        private Renderer _ballR;
        private static Texture2D s_orbTex;

        private GameObject _orbRoot;
        private Transform _layerA, _layerB, _aura, _core;
        private Material _mA, _mB, _mAura, _mCore, _mSwirl;
        private ParticleSystem _swirl;
        private float _angA, _angB;
        /// <summary>
        /// Set when BuildOrb bails out, so that ActiveOrb never re-shows or hides anything.
        /// </summary>
        private bool _orbSkipped;
        // Ostatnio ustawione tempo i tryb wiru (-1 = jeszcze nie ustawione).
        private float _swirlRate = -1f;
        private int _swirlFlying = -1;

        /// <summary>
        /// Unit sphere whose vertex colours darken away from one fixed direction: grey g = 0.6 +
        /// 0.4·d, where d is the clamped dot of normal and direction. A normal along it gives 1.0,
        /// and one facing away gives 0.6. DiaAura's value is the one used as that span.
        /// </summary>
        private static Mesh ShellMesh()
        {
            if (s_shellMesh != null) return s_shellMesh;
            var mb = new MagiaAltarModel.Mb();
            mb.Sphere(Vector3.zero, 0.5f, 28, 18);
            Mesh m = mb.ToMesh("OltarzKulaPowloka");
            Vector3[] nrm = m.normals;
            Color[] vc = new Color[nrm.Length];
            Vector3 crease = new Vector3(-0.35f, 0.75f, 0.55f).normalized;
            for (int i = 0; i < nrm.Length; i++)
            {
                float d = Mathf.Clamp01(Vector3.Dot(nrm[i], crease));
                float g = 0.6f + DiaAura * d;
                vc[i] = new Color(g, g, g, 1f);
            }
            m.colors = vc;
            s_shellMesh = m;
            return m;
        }

        internal static Texture2D SharedShellTex { get { return OrbTexture(); } }

        /// <summary>
        /// 128x64 texture filled from raw RGBA32 bytes from MagiaAltarTexGen.Orb.
        /// LoadRawTextureData needs exactly 128·64·4 bytes for this format without mipmaps.
        /// </summary>
        private static Texture2D OrbTexture()
        {
            if (s_orbTex != null) return s_orbTex;
            var t = new Texture2D(128, 64, TextureFormat.RGBA32, false);
            t.name = "OltarzKulaTex";
            // Repeat wrapping lets the texture tile around the sphere as the shells spin.
            t.wrapMode = TextureWrapMode.Repeat;
            t.filterMode = FilterMode.Bilinear;
            t.LoadRawTextureData(MagiaAltarTexGen.Orb(128, 64));
            // No mipmaps, and the second argument marks it non-readable, dropping the CPU-side
            // copy after upload.
            t.Apply(false, true);
            s_orbTex = t;
            return t;
        }

        /// <summary>
        /// Called from Dispose only when the shared user count reaches zero, so live instances
        /// never lose these assets.
        /// </summary>
        private static void ReleaseOrbAssets()
        {
            if (s_shellMesh != null) { Object.Destroy(s_shellMesh); s_shellMesh = null; }
            if (s_orbTex != null) { Object.Destroy(s_orbTex); s_orbTex = null; }
        }

        /// <summary>
        /// Makes one orb layer: a child scaled to the diameter, with a renderer that casts no
        /// shadows and uses no probes.
        /// </summary>
        private Transform Layer(string name, Transform parent, Mesh mesh, Material mat, float dia)
        {
            Transform t = Child(name, parent, Vector3.zero);
            t.localScale = new Vector3(dia, dia, dia);
            t.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            Renderer r = t.gameObject.AddComponent<MeshRenderer>();
            r.sharedMaterial = mat;
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;
            r.lightProbeUsage = LightProbeUsage.Off;
            r.reflectionProbeUsage = ReflectionProbeUsage.Off;
            return t;
        }

        /// <summary>
        /// The orb is skipped when there is no ball or when either the transparent or the additive
        /// shader is missing.
        /// </summary>
        private void BuildOrb()
        {
            if (_ball == null) { _orbSkipped = true; return; }
            Shader sh, add;
            string note;
            sh = FxUtil.FindTransparentShader(out note);
            add = AdditiveShader();
            if (sh == null || add == null) { _orbSkipped = true; return; }

            _ballR = _ball.GetComponent<Renderer>();
            _orbRoot = new GameObject("KulaWarstwy");
            _orbRoot.layer = _ball.gameObject.layer;
            // The orb root is parented to the ball, not to the effect root. It therefore inherits
            // the ball's transform and layer and has to be destroyed separately in DisposeOrb.
            _orbRoot.transform.SetParent(_ball, false);

            Mesh shell = ShellMesh();
            Mesh sphere = FxUtil.GetSphereMesh();
            Texture2D tex = OrbTexture();

            // Warstwy są przezroczyste — kolejka renderowania decyduje o kolejności składania barw.
            _mCore = NewMaterial(add, "OltarzRdzen", null, 3002);
            NeutralTint(_mCore);
            // Queues rise from inside out: core 3002, shell B 3003, shell A 3004, aura 3005 and
            // swirl 3006. Inner layers therefore draw before the ones enclosing them.
            _mB = NewMaterial(sh, "OltarzPowlokaB", tex, 3003);
            _mA = NewMaterial(sh, "OltarzPowlokaA", tex, 3004);
            _mAura = NewMaterial(sh, "OltarzAura", null, 3005);

            _core = Layer("Rdzen", _orbRoot.transform, sphere, _mCore, DiaCore);
            // Shell B spins about Y inside this tilted parent, so its spin axis is leaning while
            // shell A spins about the upright axis.
            Transform pocB = Child("PochylenieB", _orbRoot.transform, Vector3.zero);
            pocB.localRotation = Quaternion.Euler(14f, 0f, 28f);
            _layerB = Layer("PowlokaB", pocB, shell, _mB, DiaShellB);
            _layerA = Layer("PowlokaA", _orbRoot.transform, shell, _mA, DiaShell);
            _aura = Layer("Aura", _orbRoot.transform, sphere, _mAura, DiaAura);
            BuildSwirl(add);

            // The ball is hidden only after every layer is built.
            if (_ballR != null) _ballR.enabled = false;
        }

        /// <summary>
        /// The swirl has 24 particles at most and emits nothing until HeavyOrb sets a rate.
        /// Particles orbit the Y axis in local space.
        /// </summary>
        private void BuildSwirl(Shader add)
        {
            Transform h = Child("Wir", _orbRoot.transform, Vector3.zero);
            var ps = MagiaGraphics.Track(h.gameObject.AddComponent<ParticleSystem>());
            _swirl = ps;
            // The system is stopped and cleared before its modules are configured, then started
            // again with Play at the end.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = true;
            main.playOnAwake = true;
            main.maxParticles = 24;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.9f, 1.6f);
            main.startSpeed = 0f;
            main.startSize = new ParticleSystem.MinMaxCurve(0.018f, 0.034f);
            main.startColor = new ParticleSystem.MinMaxGradient(
                new Color(1f, 0.35f, 0.95f, 0.95f), new Color(0.35f, 0.92f, 1f, 0.95f));
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            // Hierarchy scaling makes the particles follow the ball's scale.
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            var em = ps.emission;
            em.rateOverTime = 0f;
            var sp = ps.shape;
            sp.shapeType = ParticleSystemShapeType.Sphere;
            sp.radius = 0.21f;
            sp.radiusThickness = 0.12f;
            var vol = ps.velocityOverLifetime;
            vol.enabled = true;
            vol.space = ParticleSystemSimulationSpace.Local;
            // Orbital speed 2.5. HeavyOrb switches it to 6 while flying and not in lite mode.
            vol.orbitalY = 2.5f;
            var col = ps.colorOverLifetime;
            col.enabled = true;
            var grad = new Gradient();
            // Alpha rises from 0 to 1 in the first quarter of a particle's life and then falls
            // back to 0, so particles never pop in or out.
            grad.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.25f), new GradientAlphaKey(0f, 1f) });
            col.color = grad;
            var pr = h.GetComponent<ParticleSystemRenderer>();
            _mSwirl = NewMaterial(add, "OltarzWir", GlowTexture(), 3006);
            NeutralTint(_mSwirl);
            if (pr != null)
            {
                pr.sharedMaterial = _mSwirl;
                pr.shadowCastingMode = ShadowCastingMode.Off;
                pr.receiveShadows = false;
            }
            ps.Play();
        }

        /// <summary>
        /// For _TintColor the colour is halved, so white maps to the same 0.5 grey that NeutralTint
        /// writes. Otherwise the colour goes to _Color unchanged.
        /// </summary>
        private static void SetCol(Material m, Color c)
        {
            if (m == null) return;
            if (m.HasProperty("_TintColor"))
                m.SetColor("_TintColor", new Color(c.r * 0.5f, c.g * 0.5f, c.b * 0.5f, c.a * 0.5f));
            else if (m.HasProperty("_Color"))
                m.SetColor("_Color", c);
        }

        /// <summary>
        /// Runs every tick. The lite flag only skips the light.
        /// </summary>
        private void LiteOrb(float time, float dt, MagiaAltarRules.Visual v, float flightT, bool lite)
        {
            if (_orbRoot == null) return;
            // Wirowanie zawsze, także w trybie lekkim.
            _angA = Mathf.Repeat(_angA + MagiaAltarRules.OrbSpin(v, 0) * dt, 360f);
            _angB = Mathf.Repeat(_angB + MagiaAltarRules.OrbSpin(v, 1) * dt, 360f);
            // Pulse factor 1 ± PulseAmp at PulseHz. For example, an amplitude of 0.04 swings it
            // between 0.96 and 1.04.
            float puls = 1f + MagiaAltarRules.PulseAmp(v)
                           * Mathf.Sin(time * Mathf.PI * 2f * MagiaAltarRules.PulseHz(v));
            // Only 4% of the flicker swing reaches the scale, around a base of 0.96.
            float flick = 0.96f + 0.04f * MagiaAltarRules.FlickerMul(time * 1.9f, v.Danger, 17);
            float p = puls * flick;
            if (_layerA != null)
            {
                _layerA.localRotation = Quaternion.Euler(0f, _angA, 0f);
                float d = DiaShell * p;
                _layerA.localScale = new Vector3(d, d, d);
            }
            if (_layerB != null)
            {
                _layerB.localRotation = Quaternion.Euler(0f, _angB, 0f);
                // Shell B uses 2-p, so it shrinks as shell A grows: at p=1.05, A is 1.05x and B is
                // 0.95x.
                float d = DiaShellB * (2f - p);
                _layerB.localScale = new Vector3(d, d, d);
            }
            if (_core != null)
            {
                // The core scales with p² and is further reduced to between 0.75x and 1x by level,
                // reaching full size once level·1.3 is at least 1.
                float d = DiaCore * p * p * (0.75f + 0.25f * Mathf.Clamp01(v.Level * 1.3f));
                _core.localScale = new Vector3(d, d, d);
            }
            if (_aura != null)
            {
                // The aura exaggerates the pulse by 1.5: p=1.04 gives 1.06x.
                float d = DiaAura * (1f + 1.5f * (p - 1f));
                _aura.localScale = new Vector3(d, d, d);
            }
            // This scales whatever intensity the light holds at this point rather than setting it.
            if (!lite && _light != null && _light.enabled)
            {
                float lv = Mathf.Clamp01(v.Level);
                float mul = Mathf.Lerp(0.45f, 1.0f, lv) * (1f + 0.6f * flightT)
                          * (0.3f + 0.7f * MagiaAltarRules.FlickerMul(time * 1.7f, v.Danger, 3));
                _light.intensity *= mul;
            }
        }

        /// <summary>
        /// Slow tick: layer and core colours, light colour and swirl settings.
        /// </summary>
        private void HeavyOrb(float time, float dt, MagiaAltarRules.Visual v, float flightT, bool lite)
        {
            if (_orbRoot == null) return;
            float lv = Mathf.Clamp01(v.Level);
            float danger = v.Danger;
            var cIn = new Color(0.86f, 0.28f, 1f, 1f);
            var cRed = new Color(0.62f, 0.05f, 0.20f, 1f);
            // Base violet goes toward dark red with danger (90% at danger 1), then toward white
            // with flight progress by up to 22%, and that whitening vanishes at full danger.
            Color outer = Color.Lerp(Color.Lerp(cIn, cRed, Mathf.Clamp01(danger * 0.9f)), Color.white,
                                     0.22f * Mathf.Clamp01(flightT) * (1f - danger));
            // Każda warstwa migocze we własnym rytmie, żeby nie gasły równocześnie.
            float f1 = MagiaAltarRules.FlickerMul(time * 1.0f, danger, 11);
            // The three phase speeds and seeds give each layer its own flicker, so they do not dim
            // together.
            float f2 = MagiaAltarRules.FlickerMul(time * 1.3f, danger, 23);
            float f3 = MagiaAltarRules.FlickerMul(time * 0.8f, danger, 5);
            Color colA = outer * (0.55f + 0.45f * lv);
            // The square root softens flicker dips on shell A: a flicker of 0.25 becomes 0.5.
            colA.a = (0.14f + 0.62f * lv) * Mathf.Sqrt(f1);
            Color colB = outer * (0.45f + 0.55f * lv);
            colB.a = (0.10f + 0.42f * lv) * f2;
            Color colAura = outer;
            colAura.a = (0.02f + 0.10f * lv) * f3;
            // The core goes from pale pink to orange-red with danger, and shares f2 with shell B.
            Color colCore = Color.Lerp(new Color(1f, 0.82f, 1f, 1f), new Color(1f, 0.28f, 0.22f, 1f),
                                     Mathf.Clamp01(danger * 0.9f));
            colCore.a = (0.12f + 0.88f * lv) * f2;

            SetCol(_mA, colA);
            SetCol(_mB, colB);
            SetCol(_mAura, colAura);
            SetCol(_mCore, colCore);
            if (!lite && _light != null)
                _light.color = Color.Lerp(new Color(0.65f, 0.35f, 1f), new Color(0.92f, 0.12f, 0.18f),
                                          Mathf.Clamp01(danger * 0.9f));
            // Swirl emission and orbit speed are written only when they change, so the module is
            // not rewritten on every slow tick.
            if (_swirl != null)
            {
                // Tempo wiru takie samo w trybie lekkim — oszczędność daje tam wyciszenie łuków.
                float rate = MagiaAltarRules.SwirlRate(v) * (lite ? 1f : 1f);

                // _swirlRate starts at -1, so the first call always writes the rate.
                if (Mathf.Abs(rate - _swirlRate) > 0.01f)
                {
                    _swirlRate = rate;
                    var em = _swirl.emission;
                    em.rateOverTime = rate;
                }
                // Fast orbit only when flying and not lite. The -1 start of _swirlFlying forces
                // the first write.
                int fly = (!lite && v.Flying) ? 1 : 0;
                if (fly != _swirlFlying)
                {
                    _swirlFlying = fly;
                    var vol = _swirl.velocityOverLifetime;
                    vol.orbitalY = fly == 1 ? 6f : 2.5f;
                }
                if (_mSwirl != null)
                    SetCol(_mSwirl, new Color(1f, 1f, 1f, Mathf.Lerp(1f, 0.7f, danger) * f3));
            }
        }

        /// <summary>
        /// Shows the orb and hides the ball's renderer together, or the reverse.
        /// </summary>
        private void ActiveOrb(bool on)
        {
            if (_orbSkipped || _orbRoot == null) return;
            _orbRoot.SetActive(on);
            if (_ballR != null) _ballR.enabled = !on;
        }

        /// <summary>
        /// Undoes BuildOrb: the ball renderer is shown again, and the light gets the violet that
        /// HeavyOrb uses at zero danger.
        /// </summary>
        private void DisposeOrb()
        {
            if (_ballR != null) _ballR.enabled = true;
            if (_light != null) _light.color = new Color(0.65f, 0.35f, 1f);
            // Destroyed explicitly because it hangs under the ball, outside the effect root.
            if (_orbRoot != null) Object.Destroy(_orbRoot);
            _orbRoot = null;
            _swirl = null;
        }
    }
}
