/*
 * Drives an emissive glow on renderers every LateUpdate in two steps. The first instance to reach
 * a shared material in a frame writes that material for everyone, and each renderer then writes
 * its own MaterialPropertyBlock once MagiaTeczowe960Rules.TickDue allows, at most every 0.1 s. Day
 * or night is computed once per frame by the flicker's Night and read by both components. The
 * flicker pulses its colour and scrolls the emission map at night. The leaves follow the hue from
 * MagiaPaproc974.HueNow and get brighter and stronger at night.
 */
using UnityEngine;

namespace MagiaRuniczna
{
    // Tęczowe świecenie: nocą poświata pulsuje i przesuwa mapę emisji, w dzień stoi spokojnie.
    [DefaultExecutionOrder(10000)]
    public class MagiaTeczoweFlicker960 : MonoBehaviour
    {
        private Renderer _r;
        private MaterialPropertyBlock _b;
        /// <summary>
        /// Random phase of 0–100 s added to time, so instances sample Glow at different points of
        /// the pulse and do not blink in step.
        /// </summary>
        private float _ph;
        /// <summary>
        /// Time at which the next per-renderer update is due; OnEnable sets it to 0, earlier than
        /// any Time.time.
        /// </summary>
        private float _next;
        private static bool s_night;
        /// <summary>
        /// Starts at -1, which Time.frameCount never equals, so the first call to Night always
        /// computes.
        /// </summary>
        private static int s_nightFrame = -1;

        private void Awake()
        {
            _r = GetComponent<Renderer>();
            _b = new MaterialPropertyBlock();
            _ph = UnityEngine.Random.Range(0f, 100f);
            _next = UnityEngine.Random.Range(0f, 0.1f);
        }

        private void OnEnable()
        {
            _next = 0f;
        }

        private void LateUpdate()
        {
            if (_r == null) return;

            float time = Time.time;
            bool night = Night();
            // sharedMaterial is shared by every renderer using it, so a write here shows on all of
            // them; that is why the block below runs only once per material per frame.
            Material mat = _r.sharedMaterial;

            // Wspólny materiał ustawiamy raz na klatkę.
            if (mat != null && MagiaTeczowe960Rules.FirstThisFrame(mat.GetInstanceID(), Time.frameCount))
            {
                // Uses time without _ph, so the shared material is the same for every instance; at
                // night the offset grows 0.025 per second, e.g. 1.0 at t = 40 s.
                float scroll = night ? time * 0.025f : 0f;
                Color glow = Glow(time, night);
                if (mat.HasProperty("_EmissionColor"))
                {
                    mat.SetColor("_EmissionColor", glow);
                    // Without the keyword, a set emission colour may not render.
                    if (!mat.IsKeywordEnabled("_EMISSION"))
                        mat.EnableKeyword("_EMISSION");
                }
                if (mat.HasProperty("_Emission"))
                    mat.SetColor("_Emission", glow);
                if (mat.HasProperty("_EmissionMap"))
                {
                    mat.SetTextureScale("_EmissionMap", Vector2.one);
                    mat.SetTextureOffset("_EmissionMap", new Vector2(0f, scroll));
                }
                MagiaTeczoweMat960.ApplyWoodDayNight(mat, night);
            }

            if (!MagiaTeczowe960Rules.TickDue(time, _next, _r.isVisible)) return;
            // Limits the per-renderer writes to about ten per second.
            _next = time + 0.1f;

            float t = time + _ph;
            Color color = Glow(t, night);
            float offset = night ? t * 0.025f : 0f;
            // Reading the current block first keeps any other properties already stored on this
            // renderer.
            _r.GetPropertyBlock(_b);
            _b.SetColor("_EmissionColor", color);
            _b.SetColor("_Emission", color);
            // An _ST vector holds (scale x, scale y, offset x, offset y), so only the vertical
            // offset scrolls.
            _b.SetVector("_EmissionMap_ST", new Vector4(1f, 1f, 0f, offset));
            _b.SetVector("_EmissiveTex_ST", new Vector4(1f, 1f, 0f, offset));
            _r.SetPropertyBlock(_b);
        }

        private static Color Glow(float t, bool night)
        {
            // At night the sine at 2.3 rad/s is mapped to 0..1 and then to 0.75..1.25; sin = 1
            // gives 1.25 and sin = -1 gives 0.75.
            float pulse = night ? Mathf.Lerp(0.75f, 1.25f, 0.5f + 0.5f * Mathf.Sin(t * 2.3f)) : 1f;
            float strength = night ? 0.42f : 0.35f;
            // The hue swings between 0.04 and 0.12 around 0.08, and Repeat keeps it in [0, 1).
            float hue = Mathf.Repeat(0.08f + 0.04f * Mathf.Sin(t * 0.35f), 1f);
            // By day this is a near-white colour at 0.35; by night it is more saturated, from 0.42
            // × 0.75 ≈ 0.315 up to 0.42 × 1.25 = 0.525.
            return Color.HSVToRGB(hue, night ? 0.18f : 0.06f, 1f) * (strength * pulse);
        }

        // Pora dnia liczona raz na klatkę dla wszystkich instancji.
        internal static bool Night()
        {
            int frame = Time.frameCount;
            if (frame == s_nightFrame) return s_night;
            s_nightFrame = frame;
            try
            {
                // With no EnvMan it counts as day; debug time counts as night below 0.25 or above
                // 0.75 of the day.
                if (EnvMan.instance == null)
                    s_night = false;
                else if (EnvMan.instance.m_debugTimeOfDay)
                    s_night = EnvMan.instance.m_debugTime < 0.25f || EnvMan.instance.m_debugTime > 0.75f;
                else
                    s_night = EnvMan.IsNight();
            }
            catch (System.Exception ex)
            {
                MagiaLog.Site("Teczowe961.Night", ex);
                // Any error falls back to day for the rest of this frame, because s_nightFrame is
                // already set.
                s_night = false;
            }
            return s_night;
        }
    }

    // Liście zmieniają barwę w rytmie wspólnego odcienia; nocą są jaśniejsze i mocniej świecą.
    [DefaultExecutionOrder(10000)]
    public class MagiaTeczoweLeaves960 : MonoBehaviour
    {
        /// <summary>
        /// BaseHue is a 0–1 hue; Phase is added only in the per-renderer colour; BaseVal is clamped
        /// to 0.72–0.95 in Colors.
        /// </summary>
        public float BaseHue;
        public float Phase;
        public float BaseVal = 0.7f;

        private Renderer _r;
        private MaterialPropertyBlock _b;
        private float _next;

        private void Awake()
        {
            _r = GetComponent<Renderer>();
            _b = new MaterialPropertyBlock();
            _next = UnityEngine.Random.Range(0f, 0.1f);
        }

        private void OnEnable()
        {
            _next = 0f;
        }

        private void LateUpdate()
        {
            if (_r == null) return;

            float time = Time.time;
            float hueNow = MagiaPaproc974.HueNow();
            bool night = MagiaTeczoweFlicker960.Night();
            Material mat = _r.sharedMaterial;

            if (mat != null && MagiaTeczowe960Rules.FirstThisFrame(mat.GetInstanceID(), Time.frameCount))
            {
                // Uses BaseHue without Phase, taken from whichever instance reaches this material
                // first in the frame.
                Colors(BaseHue, hueNow, night, out Color sharedCol, out Color sharedEm);
                if (mat.HasProperty("_Color"))
                    mat.SetColor("_Color", sharedCol);
                if (mat.HasProperty("_EmissionColor"))
                {
                    mat.SetColor("_EmissionColor", sharedEm);
                    if (!mat.IsKeywordEnabled("_EMISSION"))
                        mat.EnableKeyword("_EMISSION");
                }
            }

            if (!MagiaTeczowe960Rules.TickDue(time, _next, _r.isVisible)) return;
            _next = time + 0.1f;

            Colors(BaseHue + Phase, hueNow, night, out Color col, out Color em);
            _r.GetPropertyBlock(_b);
            _b.SetColor("_Color", col);
            _b.SetColor("_EmissionColor", em);
            _r.SetPropertyBlock(_b);
        }

        private void Colors(float hue0, float now, bool night, out Color col, out Color em)
        {
            // Adds 1/120 of the value from HueNow and wraps; e.g. hue0 0.9 with now 24 gives 1.1,
            // which wraps to 0.1.
            float hue = Mathf.Repeat(hue0 + now / 120f, 1f);
            float val = Mathf.Clamp(BaseVal, 0.72f, 0.95f);
            // At night 0.08 is added, and Clamp01 caps it: 0.95 becomes 1.0 and not 1.03.
            if (night) val = Mathf.Clamp01(val + 0.08f);
            col = Color.HSVToRGB(hue, 0.8f, val);
            // Emission uses full value times 2.2 at night or 0.7 by day, so night leaves glow
            // about three times stronger.
            float gain = night ? 2.2f : 0.7f;
            em = Color.HSVToRGB(hue, 0.8f, 1f) * gain;
        }
    }
}
