/*
 * Three textured rings spin above the altar while the model's own ring is hidden. Each ring is a
 * spin transform inside a tilt transform: LiteRings turns the spin child about its local Z, pulses
 * its scale with a phase offset per ring and sways the tilt parents by an accumulated sway value.
 * HeavyRings sets colour and alpha on the slower tick. Mesh and texture are static caches shared
 * by all instances and freed by ReleaseRingAssets. The ring root lives under the effect root, so
 * it shows, hides and is destroyed with it.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace MagiaRuniczna
{
    // Trzy pierścienie wirujące nad ołtarzem; na czas działania efektu zastępują stary
    // pierścień modelu.
    //
    // Każdy wiruje wokół własnej osi i ma własne, łagodnie kiwające się pochylenie.
    internal sealed partial class MagiaAltarFx
    {
        /// <summary>
        /// Every loop below is written for three rings; RingDia and the arrays must hold that many
        /// entries.
        /// </summary>
        private const int RingCount = 3;

        // Średnice pierścieni (skala siatki o promieniu 0,5).
        private static readonly float[] RingDia = { 0.38f, 0.42f, 0.46f };

        /// <summary>
        /// The model's own ring renderer, found as the child "Pierscien". It is hidden while the
        /// effect is active and restored on dispose.
        /// </summary>
        private Renderer    _oldRing;

        private GameObject  _ringRoot;
        private Transform[] _ringTilt = new Transform[RingCount];
        private Transform[] _ringSpin = new Transform[RingCount];
        private Material[]  _ringMat = new Material[RingCount];
        /// <summary>
        /// Spin angles in degrees, kept in 0..360.
        /// </summary>
        private float[]     _ringAng = new float[RingCount];
        // Kiwanie pochylenia — zawsze, łagodne.
        private float       _sway = 0f;

        /// <summary>
        /// Set when no transparent shader exists. ActiveRings then leaves the old ring untouched.
        /// </summary>
        private bool _ringsSkipped;

        private static Mesh s_ringMesh;

        private static Mesh RingMesh()
        {
            if (s_ringMesh != null) return s_ringMesh;
            var mb = new MagiaAltarModel.Mb();
            // Ring of radius 0.5 and tube radius 0.0275, so each ring's scale equals its diameter.
            mb.Ring(Vector3.zero, 0.500f, 0.0275f, 48, 6);
            s_ringMesh = mb.ToMesh("OltarzPierscienPole");
            return s_ringMesh;
        }

        private static Texture2D s_ringTex;

        /// <summary>
        /// 128x8 texture from raw RGBA32 bytes from MagiaAltarTexGen.Ring, non-readable after
        /// upload.
        /// </summary>
        private static Texture2D RingTexture()
        {
            if (s_ringTex != null) return s_ringTex;
            var t = new Texture2D(128, 8, TextureFormat.RGBA32, false);
            t.name = "OltarzPierscienTex";
            t.wrapMode = TextureWrapMode.Repeat;
            t.filterMode = FilterMode.Bilinear;
            t.LoadRawTextureData(MagiaAltarTexGen.Ring(128, 8));
            t.Apply(false, true);
            s_ringTex = t;
            return t;
        }

        /// <summary>
        /// Runs only when the last instance is disposed.
        /// </summary>
        private static void ReleaseRingAssets()
        {
            if (s_ringMesh != null) { Object.Destroy(s_ringMesh); s_ringMesh = null; }
            if (s_ringTex != null) { Object.Destroy(s_ringTex); s_ringTex = null; }
        }

        private void BuildRings()
        {
            Shader sh;
            string note;
            sh = FxUtil.FindTransparentShader(out note);
            if (sh == null) { _ringsSkipped = true; return; }

            // Only a direct child of the model named "Pierscien" is looked up. If there is none,
            // nothing gets hidden or restored.
            Transform oldp = _model.Find("Pierscien");
            _oldRing = oldp != null ? oldp.GetComponent<Renderer>() : null;

            _ringRoot = new GameObject("PolePierscienie");
            _ringRoot.layer = _model.gameObject.layer;
            _ringRoot.transform.SetParent(_root.transform, false);
            // The rings float 0.86 above the effect root.
            _ringRoot.transform.localPosition = new Vector3(0f, 0.86f, 0f);

            Mesh rm = RingMesh();
            Texture2D tex = RingTexture();
            // Początkowe pochylenia trzech pierścieni.
            Quaternion[] tilt =
            {
                Quaternion.identity,
                Quaternion.Euler(62f, 0f, 0f),
                Quaternion.Euler(0f, 70f, 28f),
            };
            for (int r = 0; r < 3; r++)
            {
                Transform pr = Child("PierscienPochylenie" + r, _ringRoot.transform, Vector3.zero);
                pr.localRotation = tilt[r];
                _ringTilt[r] = pr;

                // Queues 3007–3009 come after every orb queue, so the rings draw over the orb
                // layers.
                _ringMat[r] = NewMaterial(sh, "OltarzPierscienPole" + r, tex, 3007 + r);
                Transform sp = Child("Pierscien" + r, pr, Vector3.zero);
                sp.localScale = new Vector3(RingDia[r], RingDia[r], RingDia[r]);
                sp.gameObject.AddComponent<MeshFilter>().sharedMesh = rm;
                Renderer rd = sp.gameObject.AddComponent<MeshRenderer>();
                rd.sharedMaterial = _ringMat[r];
                rd.shadowCastingMode = ShadowCastingMode.Off;
                rd.receiveShadows = false;
                rd.lightProbeUsage = LightProbeUsage.Off;
                rd.reflectionProbeUsage = ReflectionProbeUsage.Off;
                _ringSpin[r] = sp;
                // Starting angles 0, 97 and 194 degrees keep the rings out of step from the first
                // frame.
                _ringAng[r] = r * 97f;
            }
            // The old ring is hidden only once all three rings exist.
            if (_oldRing != null) _oldRing.enabled = false;
        }

        /// <summary>
        /// Runs every tick, lite mode included.
        /// </summary>
        private void LiteRings(float time, float dt, MagiaAltarRules.Visual v, float flightT)
        {
            if (_ringRoot == null) return;
            // Kiwanie pochylenia zostaje zawsze, łagodne.
            _sway += dt * (0.55f + 0.9f * Mathf.Clamp01(flightT)) * (1f - 0.5f * v.Danger);
            // Wszystkie trzy pierścienie wirują wokół własnej osi, także w trybie lekkim.
            float puls = MagiaAltarRules.PulseAmp(v);
            for (int r = 0; r < 3; r++)
            {
                // Each ring's speed comes from MagiaAltarRules by index, and the angle wraps at
                // 360.
                _ringAng[r] = Mathf.Repeat(
                    _ringAng[r] + MagiaAltarRules.RingSpeed(v, r) * dt, 360f);
                Transform sp = _ringSpin[r];
                if (sp != null)
                {
                    sp.localRotation = Quaternion.Euler(0f, 0f, _ringAng[r]);
                    // Nadmuchiwanie przypada pierścieniom po kolei, nie wszystkim naraz.
                    float d = RingDia[r] * (1f + puls * Mathf.Sin(time * Mathf.PI * 2f * MagiaAltarRules.PulseHz(v) + r * 2.1f));
                    // The r·2.1 radian phase offset makes the rings swell one after another.
                    sp.localScale = new Vector3(d, d, d);
                }
            }
            // These rotations replace the tilts set in BuildRings from the first tick on. Ring 0
            // yaws ±14°.
            if (_ringTilt[0] != null) _ringTilt[0].localRotation
                = Quaternion.Euler(0f, 14f * Mathf.Sin(_sway * 1.3f), 0f);
            // Ring 1 keeps its 62° pitch with ±7° wobble, while its yaw keeps growing with sway.
            if (_ringTilt[1] != null) _ringTilt[1].localRotation
                = Quaternion.Euler(62f + 7f * Mathf.Sin(_sway * 0.9f + 1f), _sway * 22f, 0f);
            // Ring 2 wobbles on all three axes around 0/70/28 degrees, and its yaw drifts
            // backwards.
            if (_ringTilt[2] != null) _ringTilt[2].localRotation
                = Quaternion.Euler(10f * Mathf.Sin(_sway * 1.1f + 2f), 70f - _sway * 14f,
                                   28f + 8f * Mathf.Sin(_sway * 0.7f));
        }

        /// <summary>
        /// Slow tick: only colour and alpha change here.
        /// </summary>
        private void HeavyRings(float time, float dt, MagiaAltarRules.Visual v, float flightT)
        {
            if (_ringRoot == null) return;
            float lv = Mathf.Clamp01(v.Level);
            float danger = v.Danger;
            Color cIn = new Color(0.9f, 0.35f, 1f, 1f);
            Color cLight = new Color(0.35f, 0.88f, 1f, 1f);
            Color cRed = new Color(0.78f, 0.08f, 0.18f, 1f);
            for (int r = 0; r < 3; r++)
            {
                // The middle ring is cyan and the outer two violet. All three head toward red with
                // danger, and toward white with flight while danger is low.
                Color c = Color.Lerp(r == 1 ? cLight : cIn, cRed, Mathf.Clamp01(danger * 0.9f));
                c = Color.Lerp(c, Color.white, 0.18f * Mathf.Clamp01(flightT) * (1f - danger));
                // Brightness pulse 0.30–1.00, with its own frequency and phase per ring.
                float pulse = 0.65f + 0.35f * Mathf.Sin(time * (1.1f + 0.5f * r) + r * 1.9f);
                float flick = MagiaAltarRules.FlickerMul(time * (1.1f + 0.3f * r), danger, 31 + r * 13);
                // Alpha goes from 0.06 at level 0 to 0.56 at level 1, before pulse and flicker.
                c.a = (0.06f + 0.50f * lv) * pulse * flick;
                SetCol(_ringMat[r], c);
            }
        }

        /// <summary>
        /// The ring root follows the effect root's SetActive, so only the model's old ring is
        /// toggled here.
        /// </summary>
        private void ActiveRings(bool on)
        {
            if (_ringsSkipped || _ringRoot == null) return;
            if (_oldRing != null) _oldRing.enabled = !on;
        }

        /// <summary>
        /// Only restores the old ring. The ring root is under the effect root and is destroyed with
        /// it in Dispose.
        /// </summary>
        private void DisposeRings()
        {
            if (_oldRing != null) _oldRing.enabled = true;
            _ringRoot = null;
        }
    }
}
