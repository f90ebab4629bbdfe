/*
 * Shows the Thurisaz charge as a ring of spikes circling the player and aimed at the target.
 * Ensure builds the objects once: eight slots, each a cone with a ribbon and a sphere tip, plus
 * one point light under a persistent root. Each frame, Show turns on the first SpikeCount(charge)
 * slots, moves them along their own paths, grows them in, tints them by charge and stores their
 * positions. GetSpikeOrigins copies those positions, in the form LaunchVolley accepts as origins.
 * Hide only deactivates the root; Dispose destroys the root and materials.
 */
using UnityEngine;

namespace RuneOfThurisaz
{
    /// <summary>
    /// Kolce ładowania Thurisaz — wianek włóczni krążących wokół gracza podczas ładowania, wycelowanych w punkt celu.
    /// Liczba widocznych kolców rośnie z naładowaniem; ich pozycje służą jako miejsca startu wystrzału
    /// (<see cref="GetSpikeOrigins"/>).
    /// </summary>
    internal sealed class ThurisazChargeOrb
    {
        /// <summary>
        /// All per-slot arrays have MaxSpikes + 3 = 8 entries, equal to AbsMaxSpikes; Show loops
        /// over these 8 entries.
        /// </summary>
        private readonly Transform[] _spikes = new Transform[MaxSpikes + 3]; // 8 slotów: 5 bazowych + do 3 dodatkowych
        private readonly Transform[] _tips = new Transform[MaxSpikes + 3];
        private readonly Vector3[] _pos = new Vector3[MaxSpikes + 3];
        /// <summary>
        /// Six-entry path tables per slot: start azimuth in degrees, height above the player's
        /// position, orbit radius, spin in degrees per second (the sign sets the direction), and
        /// wobble phase in radians.
        /// </summary>
        private static readonly float[] s_az0 = { 205f, 335f, 95f, 270f, 150f, 40f };
        private static readonly float[] s_h  = { 1.55f, 1.05f, 1.95f, 0.75f, 1.35f, 1.7f };
        private static readonly float[] s_r  = { 0.8f, 0.95f, 0.7f, 1.05f, 0.9f, 0.85f };
        private static readonly float[] s_spd = { 22f, -18f, 27f, -24f, 19f, -21f };
        private static readonly float[] s_ph = { 0f, 1.7f, 3.1f, 4.4f, 5.6f, 2.2f };
        /// <summary>
        /// Grow-in progress from 0 to 1 per slot; it is reset to 0 whenever the root is reactivated
        /// or the slot is hidden.
        /// </summary>
        private readonly float[] _grow = new float[MaxSpikes + 3];
        private readonly LineRenderer[] _ribbons = new LineRenderer[MaxSpikes + 3];
        private GameObject _root;
        private Material _spikeMat;
        private Material _tipMat;
        private Light _light;
        /// <summary>
        /// Set once when no transparent shader is found; after that, Ensure never retries and Show
        /// draws nothing.
        /// </summary>
        private bool _failed;
        private float _time;
        private int _shown;

        /// <summary>Bazowa liczba włóczni przy pełnym naładowaniu.</summary>
        public const int MaxSpikes = 5;
        public const int AbsMaxSpikes = 8; // liczba slotów włóczni.

        // Liczba włóczni wg naładowania: 1 .. 5 + dodatkowe z pasa.
        public static int SpikeCount(float charge) => Mathf.Clamp(1 + Mathf.FloorToInt(Mathf.Clamp01(charge) * (MaxSpikes + MagiaRuniczna.MagiaBeltPas684.ThurisazExtraSpikes()) * 0.999f), 1, MaxSpikes + MagiaRuniczna.MagiaBeltPas684.ThurisazExtraSpikes());

        /// <summary>Pokazuje i animuje kolce wokół gracza wg naładowania, skierowane na <paramref name="aimPoint"/>.</summary>
        public void Show(Player mage, float charge, Vector3 aimPoint)
        {
            if (mage == null) { Hide(); return; }
            if (!Ensure()) return;
            // Each new charge starts at a random time offset, so the ring begins at a different
            // orbit phase, and all spikes grow in from zero.
            if (!_root.activeSelf) { _root.SetActive(true); _time = Random.value * 10f; for (int i = 0; i < _grow.Length; i++) _grow[i] = 0f; }
            float c = Mathf.Clamp01(charge);
            int target = SpikeCount(c);
            _shown = target;
            _time += Time.deltaTime;
            Vector3 center = mage.transform.position;
            float len = Mathf.Lerp(0.34f, 0.62f, c), rad = Mathf.Lerp(0.045f, 0.08f, c);
            for (int i = 0; i < _spikes.Length; i++)
            {
                bool want = i < target;
                // rozrost 0→1 po pojawieniu się
                _grow[i] = want ? Mathf.MoveTowards(_grow[i], 1f, Time.deltaTime / 0.18f) : 0f;
                if (_spikes[i] != null) _spikes[i].gameObject.SetActive(want);
                if (_tips[i] != null) _tips[i].gameObject.SetActive(want);
                if (want)
                {
                    // Each table slot has its own start angle, height, radius, spin direction and wobble
                    // phase; slots past the table reuse its entries, shifted half a turn.
                    int k = i % s_az0.Length;
                    // Example: slot 6 uses table entry 0 with 180° added, so it starts at 385°;
                    // slot 7 uses entry 1 and starts at 335 + 180.
                    float az = (s_az0[k] + (i / s_az0.Length) * 180f + _time * s_spd[k]) * Mathf.Deg2Rad;
                    // The radius wobbles by ±6% and the height by ±0.10, each with the slot's own
                    // phase.
                    float r = s_r[k] * (1f + 0.06f * Mathf.Sin(_time * 0.9f + s_ph[k]));
                    float yOff = s_h[k] + 0.10f * Mathf.Sin(_time * 1.3f + s_ph[k]);
                    Vector3 pos = center + new Vector3(Mathf.Sin(az) * r, yOff, Mathf.Cos(az) * r);
                    _pos[i] = pos;
                    // If the aim point is on top of the spike, the spike points along the player's
                    // facing instead.
                    Vector3 dir = aimPoint - pos; if (dir.sqrMagnitude < 0.01f) dir = mage.transform.forward; dir.Normalize();
                    // SmoothStep eases the grow-in, and the result scales both the spike and its
                    // tip's distance along the spike.
                    float gl = Mathf.SmoothStep(0f, 1f, _grow[i]);
                    float spiralPh = _time * 220f + s_ph[k] * Mathf.Rad2Deg;
                    _spikes[i].position = pos;
                    _spikes[i].rotation = ThurisazCone.AimSpin(dir, spiralPh);
                    _spikes[i].localScale = new Vector3(rad * 2.4f, len, rad * 2.4f) * gl;
                    // The tip sits at the end of the spike, at pos + dir·len·gl, so it moves
                    // outward as the spike grows.
                    if (_tips[i] != null) { _tips[i].position = pos + dir * (len * gl); _tips[i].localScale = Vector3.one * Mathf.Lerp(0.018f, 0.045f, c) * gl; }
                    // kolory wstęgi wg naładowania
                    if (_ribbons[i] != null)
                    {
                        var cold = new Color(0.35f, 0.04f, 0.02f, 0.15f);
                        _ribbons[i].startColor = Color.Lerp(cold, ThurisazCone.HeatTint(c), 0.35f);
                        _ribbons[i].endColor = ThurisazCone.TipTint(c);
                    }
                }
            }
            MagiaRuniczna.FxUtil.SetMatColor(_spikeMat, ThurisazCone.HeatTint(c));
            MagiaRuniczna.FxUtil.SetMatColor(_tipMat, ThurisazCone.TipTint(c));
            // Example: at charge 1 with 5 spikes, intensity is 1.6·(0.7 + 0.4) = 1.76, range is
            // 4.8, and the light sits 1.3 above the player.
            if (_light != null) { _light.transform.position = center + Vector3.up * 1.3f; _light.color = ThurisazCone.HeatTint(c); _light.intensity = Mathf.Lerp(0.35f, 1.6f, c) * (0.7f + 0.08f * target); _light.range = Mathf.Lerp(2.2f, 4.8f, c); }
        }

        /// <summary>Wypełnia bufor pozycjami widocznych włóczni (miejsca startu wystrzału); zwraca ich liczbę.</summary>
        public int GetSpikeOrigins(Vector3[] buf)
        {
            // Returns 0 while the ring is hidden, so origins come only from a ring that is
            // visible.
            if (_root == null || !_root.activeSelf || buf == null) return 0;
            // Copies the positions stored by the last Show, limited by the buffer length.
            int n = Mathf.Min(_shown, buf.Length);
            for (int i = 0; i < n; i++) buf[i] = _pos[i];
            return n;
        }

        /// <summary>
        /// Keeps the built objects for reuse; the next Show reactivates them and resets the
        /// grow-in.
        /// </summary>
        public void Hide() { if (_root != null && _root.activeSelf) _root.SetActive(false); _shown = 0; }

        public void Dispose()
        {
            if (_root != null) Object.Destroy(_root);
            if (_spikeMat != null) Object.Destroy(_spikeMat);
            if (_tipMat != null) Object.Destroy(_tipMat);
            // Ribbon materials are destroyed through each ribbon's sharedMaterial, along with the
            // spike and tip materials.
            for (int i = 0; i < _ribbons.Length; i++) { if (_ribbons[i] != null && _ribbons[i].sharedMaterial != null) Object.Destroy(_ribbons[i].sharedMaterial); }
            _root = null; _spikeMat = null; _tipMat = null; _shown = 0;
        }

        private bool Ensure()
        {
            if (_root != null) return true; if (_failed) return false;
            string fx0;
            Shader shader = MagiaRuniczna.FxUtil.FindTransparentShader(out fx0);
            if (shader == null) { _failed = true; return false; }
            // The root survives scene loads, so only Dispose removes it.
            _root = new GameObject("RuneOfThurisaz_ChargeSpikes"); Object.DontDestroyOnLoad(_root);
            _spikeMat = new Material(shader) { name = "RoT_ChargeSpike" }; _tipMat = new Material(shader) { name = "RoT_ChargeTip" };
            MagiaRuniczna.FxUtil.SetMatColor(_spikeMat, RuneVisual.SphereColor); MagiaRuniczna.FxUtil.SetMatColor(_tipMat, RuneVisual.GlyphColor);
            int maxSpikes = _spikes.Length;
            for (int i = 0; i < maxSpikes; i++)
            {
                var s = new GameObject("Spike" + i); s.transform.SetParent(_root.transform, false);
                s.AddComponent<MeshFilter>().sharedMesh = ThurisazCone.Mesh(); s.AddComponent<MeshRenderer>().sharedMaterial = _spikeMat;
                _spikes[i] = s.transform; _ribbons[i] = ThurisazCone.MakeRibbon(s.transform, shader); // wstęga wokół kolca
                var t = new GameObject("Tip" + i); t.transform.SetParent(_root.transform, false);
                t.AddComponent<MeshFilter>().sharedMesh = MagiaRuniczna.FxUtil.GetSphereMesh(); t.AddComponent<MeshRenderer>().sharedMaterial = _tipMat;
                _tips[i] = t.transform;
            }
            var lgo = new GameObject("Light"); lgo.transform.SetParent(_root.transform, false);
            _light = lgo.AddComponent<Light>(); _light.type = LightType.Point; _light.color = RuneVisual.RingColor; _light.shadows = LightShadows.None;
            // The root starts inactive, so the first Show goes through the reactivation branch and
            // resets time and growth.
            _root.SetActive(false); return true;
        }
    }
}
