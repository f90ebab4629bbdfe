using System;
using UnityEngine;
using MagiaRuniczna;

namespace RuneOfDagaz
{
    // Mgła pogodowa przy domenach Dagaz: wewnątrz domeny i w pasie do 1,15r
    // gęstość mgły jest ograniczana, poza nim zostaje bazowa. Zapis do
    // RenderSettings następuje tylko wtedy, gdy ograniczenie faktycznie działa.
    internal class DagazFog : MonoBehaviour
    {
        private static DagazFog s_i;
        private float _factor = 1f;
        private float _base = -1f;
        private float _written = -1f;
        private float _cap = float.MaxValue;

        // Singleton bez ZNetView, trwały między scenami.
        internal static void Ensure()
        {
            // Only one instance exists; later calls do nothing.
            if (s_i != null) return;
            GameObject go = new GameObject("DagazMglaPogody");
            UnityEngine.Object.DontDestroyOnLoad(go);
            s_i = go.AddComponent<DagazFog>();
        }

        internal static float TargetCap(Vector3 cam)
        {
            float cap = float.MaxValue;
            foreach (DagazZone d in DagazZone.All)
            {
                if (d == null || !d.isActiveAndEnabled) continue;
                float r = Mathf.Max(1f, d.Radius);
                Vector3 delta = cam - d.transform.position;
                // Halving the vertical offset makes the fog influence reach farther up and down
                // than sideways.
                delta.y *= 0.5f;
                float c = DagazFogRules.CapAt(r, delta.magnitude,
                    Mathf.Clamp01(0.55f + d.ClearNow()));
                if (c < cap) cap = c;
            }
            return cap;
        }

        private void LateUpdate()
        {
            try
            {
                Camera cam = Camera.main;
                float target = cam != null ? MagiaCalmSkyFx.FogFactor(cam.transform.position) : 1f;
                float cap = cam != null ? TargetCap(cam.transform.position) : float.MaxValue;
                // Płynne przejścia: czynnik pogody 1,5 na sekundę, cap przez SmoothCap.
                _factor = Mathf.MoveTowards(_factor, target, Time.deltaTime * 1.5f);
                _cap = DagazFogRules.SmoothCap(_cap, cap, Time.deltaTime);
                float density = RenderSettings.fogDensity;
                // When the density still equals our own last write, the game has not changed it,
                // so the remembered base is kept instead of reading back our cap.
                float baseDensity = Mathf.Approximately(density, _written) && _base >= 0f ? _base : density;
                _base = baseDensity;
                float next = DagazFogRules.Apply(baseDensity * _factor, _cap);
                // Nic nie ogranicza mgły: po własnym zapisie przywracamy bazę, poza tym brak zapisu.
                if (next >= baseDensity * 0.999f)
                {
                    if (_written >= 0f && Mathf.Approximately(density, _written)) RenderSettings.fogDensity = baseDensity;
                    _written = -1f; return;
                }
                _written = next;
                RenderSettings.fogDensity = _written;
            }
            catch (Exception ex) { MagiaLog.Site("RuneOfDagaz/DagazFog.LateUpdate#1", ex); }
        }
    }

    // Cap gęstości mgły: pełny w domenie, wygasa w pasie od r do 1,15r,
    // poza nim brak ograniczenia. SoftEdge = stosunek ODLEGŁOŚCI.
    internal static class DagazFogRules
    {
        internal const float SoftEdge = 1.15f;
        internal const float MinEdge = 4f;
        internal const float EdgeOptical = 1f;
        internal const float WeakOptical = 1.6f;

        // Odległość optyczna, na której mgła ma się domknąć.
        internal static float EdgeDistance(float r, float dist)
        {
            return Mathf.Max(MinEdge, r + 0.5f * Mathf.Max(0f, dist));
        }

        internal static float CapAt(float r, float dist, float strength)
        {
            // Example: r 12 gives no cap beyond 13.8 m.
            if (r <= 0f || dist > r * SoftEdge) return float.MaxValue;
            float optical = Mathf.Lerp(WeakOptical, EdgeOptical, Mathf.Clamp01(strength));
            // The full cap holds up to 0.75r (fade 1 at 1.15r − 0.4r) and fades out in the band
            // beyond that.
            float fade = Mathf.Clamp01((r * SoftEdge - dist) / (r * 0.4f));
            float cap = optical / EdgeDistance(r, dist);
            if (fade >= 0.999f) return cap;
            // The divisor floor of 0.02 keeps the cap finite right at the edge.
            return cap / Mathf.Max(0.02f, fade);
        }

        internal static float Apply(float density, float cap)
        {
            return Mathf.Min(density, cap);
        }

        // Końce domen nie mogą teleportować mgły. Wygładzamy odwrotność
        // capu (niezależnie od FPS). float.MaxValue oznacza brak domeny.
        internal static float SmoothCap(float cur, float target, float dt)
        {
            // Values from 1e6 up count as no cap, and their inverse is 0.
            float c = cur >= 1000000f ? 0f : 1f / Mathf.Max(0.000001f, cur);
            float t = target >= 1000000f ? 0f : 1f / Mathf.Max(0.000001f, target);
            // Moves by at most 60 inverse units per second, whatever the frame rate.
            float n = Mathf.MoveTowards(c, t, Mathf.Max(0f, dt) * 60f);
            return n <= 0.000001f ? float.MaxValue : 1f / n;
        }

        // Widoczność przy mgle wykładniczej kwadratowej w odległości d.
        internal static float Visible(float d, float density)
        {
            return Mathf.Exp(-d * density * (d * density));
        }

        internal static bool SelfTest547()
        {
            // Asserts the shape of the curve: for r 12 on the axis, edge = max(4, 12) = 12 and the
            // cap is 1/12.
            float r = 12f;
            float onAxisDist = 0f;
            float edge = EdgeDistance(r, onAxisDist);
            float c = CapAt(r, onAxisDist, 1f);
            float density = 0.12f;
            float low = 0.01f;
            // 1) na osi krawędź optyczna równa promieniowi, a cap ogranicza gęstą mgłę.
            if (Mathf.Abs(edge - 12f) >= 0.0001f) return false;
            float capped = Apply(density, c);
            if (capped >= density) return false;
            // 2) mgła poniżej capa POZOSTAJE nietknięta.
            if (Apply(low, c) != low) return false;
            // 3) w odległości edge/2 widoczność > 0,75.
            if (Visible(edge * 0.5f, capped) <= 0.75f) return false;
            // 4) w odległości 2*edge widoczność < 0,05.
            if (Visible(edge * 2.0f, capped) >= 0.05f) return false;
            // 5) na 100 m praktycznie nic, a słaba mgła bazowa zostaje przejrzysta.
            if (Visible(100f, capped) >= 0.000001f) return false;
            if (Visible(100f, density * 0.06f) <= 0.4f) return false;
            // 6) poza domeną brak capu, w pasie i przy słabszym sygnale cap luźniejszy.
            if (CapAt(r, r * 1.2f, 1f) != float.MaxValue) return false;
            if (CapAt(r, r * 1.1f, 1f) <= c || CapAt(r, 0f, 0.55f) <= c) return false;
            // 7) FPS-independent target transition and no infinity leakage.
            if (SmoothCap(float.MaxValue, float.MaxValue, 0.02f) != float.MaxValue) return false;
            // A long step of 10 s must reach the target exactly, in both directions.
            float mid = SmoothCap(float.MaxValue, c, 10f);
            return Mathf.Abs(mid - c) < 0.00001f && SmoothCap(c, float.MaxValue, 10f) == float.MaxValue;
        }
    }
}
