// MagiaRuniczna — runiczny połysk łoża 4156: emisja runowych pasów delikatnie
// pulsuje. Jedna MaterialPropertyBlock odświeżana w miejscu w Update co ~8 Hz,
// tylko w zasięgu 40 m od głównej kamery; źródłowych materiałów nie mutujemy.
using System;
using UnityEngine;

namespace MagiaRuniczna
{
    public class MagiaLozko4156Glow : MonoBehaviour
    {
        public Renderer[] Rs;

        private static readonly int EmitId = Shader.PropertyToID("_EmissionColor");
        private MaterialPropertyBlock _b;
        private float _next;

        private void Awake()
        {
            // Disabled when graphics are off or there are no renderers, so Update never runs with
            // a null property block.
            if (MagiaTeczoweMat960.NoGfx() || Rs == null || Rs.Length == 0)
            {
                enabled = false;
                return;
            }
            _b = new MaterialPropertyBlock();
            // Random first delay spreads refreshes of many beds across frames instead of all
            // firing on the same tick.
            _next = UnityEngine.Random.Range(0f, 0.12f);
        }

        private void Update()
        {
            var now = Time.time;
            if (now < _next)
            {
                return;
            }
            _next = now + 0.125f; // 8 Hz — puls powoli, nie ma co per-klatkować
            try
            {
                var cam = Camera.main;
                // 1600 is 40 squared, so the distance check avoids a square root; with no main
                // camera the glow still refreshes.
                if (cam != null && (cam.transform.position - transform.position).sqrMagnitude > 1600f)
                {
                    return; // dalej niż 40 m — nie odświeżamy
                }
                // Phase offset by world X keeps neighbouring beds out of step; k stays within
                // 0.75–1.25.
                var k = MagiaLozko4156Rules.Pulse(now + transform.position.x * 0.37f);
                var emit = new Color(0.10f * k, 0.18f * k, 0.36f * k);
                foreach (var r in Rs)
                {
                    if (r == null)
                    {
                        continue;
                    }
                    // Reading the existing block first keeps any other properties already set on
                    // the renderer.
                    r.GetPropertyBlock(_b);
                    _b.SetColor(EmitId, emit);
                    r.SetPropertyBlock(_b);
                }
            }
            catch (Exception e)
            {
                MagiaLog.Site("Lozko4156.Glow", e);
                // After one failure the glow stops for good rather than logging every eighth of a
                // second.
                enabled = false;
            }
        }
    }
}
