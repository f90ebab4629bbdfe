/*
 * Animates a heart renderer's colours every frame. Bind captures this renderer's material copies
 * with their base colour and emission, and also the material of a child named RdzenZlota. Update
 * then rebuilds every colour from those stored bases using sine waves of Time.time, so the changes
 * never build up from frame to frame. Bind must run first, because until it stores a material
 * array Update does nothing.
 */
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// v5.0 Serce: subtelny drift koloru i pulsowanie emisji materiałów serca
    /// oraz pulsowanie złotego rdzenia.
    /// </summary>
    public sealed class MagiaBifrostHeartDrift : MonoBehaviour
    {
        private MeshRenderer _rend;
        private Material[] _mats;
        private Color[] _baseEmit;
        private Color[] _baseCol;
        private Material _core;
        private Color _coreEmit;
        private Color _coreCol;

        internal void Bind(MeshRenderer r)
        {
            _rend = r;
            if (r == null) return;
            _mats = r.materials; // kopie — tu nie zmieniamy assetów
            if (_mats == null) return;
            _baseEmit = new Color[_mats.Length];
            _baseCol = new Color[_mats.Length];
            for (int i = 0; i < _mats.Length; i++)
            {
                if (_mats[i] == null) continue;
                _baseCol[i] = _mats[i].HasProperty("_Color") ? _mats[i].GetColor("_Color") : Color.white;
                if (_mats[i].HasProperty("_EmissionColor")) _baseEmit[i] = _mats[i].GetColor("_EmissionColor");
                else if (_mats[i].HasProperty("_Emission")) _baseEmit[i] = _mats[i].GetColor("_Emission");
            }
            // The name matches CoreName used by BuildOn. If the child or its renderer is missing,
            // _core stays null and Update skips the core pulse.
            var core = transform.Find("RdzenZlota");
            var cr = core != null ? core.GetComponent<MeshRenderer>() : null;
            if (cr != null)
            {
                _core = cr.material;
                if (_core != null)
                {
                    _coreCol = _core.HasProperty("_Color") ? _core.GetColor("_Color") : MagiaBifrostHeartKostka.Gold;
                    if (_core.HasProperty("_EmissionColor")) _coreEmit = _core.GetColor("_EmissionColor");
                    else if (_core.HasProperty("_Emission")) _coreEmit = _core.GetColor("_Emission");
                }
            }
        }

        private void Update()
        {
            if (_mats == null) return;
            float t = Time.time;
            // Pulse swings between 0.76 and 1.00, so emission dims by at most 24%.
            float pulse = 0.88f + 0.12f * Mathf.Sin(t * 1.35f);
            float shift = 0.5f + 0.5f * Mathf.Sin(t * 0.42f); // wolny cykl
            // Shift runs from 0 to 1, so the tint moves from pure Gold at most 22% of the way
            // toward the red colour.
            var tintTarget = Color.Lerp(MagiaBifrostHeartKostka.Gold, new Color(0.85f, 0.32f, 0.22f, 1f), shift * 0.22f);
            for (int i = 0; i < _mats.Length; i++)
            {
                var m = _mats[i];
                if (m == null) continue;
                var c0 = _baseCol[i];
                var cn = c0;
                cn.r = Mathf.Lerp(c0.r, c0.r * 0.92f + 0.04f * tintTarget.r, shift * 0.18f); // lekki red-shift
                cn.b = Mathf.Lerp(c0.b, c0.b * 1.04f, (1f - shift) * 0.12f); // lekki blue-lift
                if (m.HasProperty("_Color")) m.SetColor("_Color", cn);
                // Emisja: przesunięta ku złotu i pulsująca.
                var e0 = _baseEmit[i];
                // Example: a base emission of (0.5, 0.3, 0.1) has a largest component of 0.5, so
                // the target is tintTarget times 0.5, blended in at 25% and then scaled by pulse.
                // A near-black base, or a slot Bind never filled, falls back to a strength of 0.4
                // and still glows faintly.
                var en = Color.Lerp(e0, tintTarget * (e0.maxColorComponent > 0.01f ? e0.maxColorComponent : 0.4f), 0.25f) * pulse;
                if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", en);
                if (m.HasProperty("_Emission")) m.SetColor("_Emission", en);
            }
            // Złoty wewn. rdzeń pulsuje własnie.
            if (_core != null)
            {
                // The factor ranges from 0.60 to 1.04 on its own faster phase. If Bind found no
                // emission property on the core, _coreEmit stays zero and the core emits nothing.
                var ce = _coreEmit * (0.82f + 0.22f * Mathf.Sin(t * 1.7f + 0.4f));
                if (_core.HasProperty("_EmissionColor")) _core.SetColor("_EmissionColor", ce);
                if (_core.HasProperty("_Emission")) _core.SetColor("_Emission", ce);
                if (_core.HasProperty("_Color")) _core.SetColor("_Color", Color.Lerp(_coreCol, tintTarget, 0.2f));
            }
        }
    }
}
