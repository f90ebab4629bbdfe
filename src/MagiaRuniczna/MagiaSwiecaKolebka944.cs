using UnityEngine;

namespace MagiaRuniczna {
	// ===== 944.15: LEWITUJĄCA ŚWIECA — lekkie kołysanie =====
	public sealed class MagiaSwiecaKolebka944 : MonoBehaviour {
		/// <summary>
		/// Offsets each candle's sway so several candles don't move in step; the rest position is
		/// captured once in Awake.
		/// </summary>
		internal float Phase;
		private Vector3 _base;
		private void Awake() { _base = transform.localPosition; }
		private void Update() {
			float ph = Time.time;
			// ruch tylko dziecka świecy względem ramienia (lekkie wahnięcie + pływanie góra-dół)
			transform.localPosition = _base + new Vector3(0f,
				0.030f * Mathf.Sin(ph * 0.70f + Phase), 0f);
			transform.localRotation = Quaternion.Euler(
				3.5f * Mathf.Sin(ph * 0.5f + Phase),
				0f,
				3.5f * Mathf.Cos(ph * 0.40f + Phase));
		}
	}
}
