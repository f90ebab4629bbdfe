/*
 * Shows a local rainstorm with periodic lightning around the game camera while the flag passed in
 * is true. The rain particle system, its material and a point light are built on the first active
 * tick. They are destroyed when the flag turns false or the camera is missing. Tick must therefore
 * run every frame, both to keep the effect over the camera and to clean it up.
 */
using UnityEngine;
namespace RuneOfAnsuz
{
    internal static class AnsuzStormLook
    {
        private static GameObject _root;
        private static Material _material;
        private static Light _lightning;
        private static float _nextFlash;
        private static float _flashUntil;
        internal static void Tick(bool active)
        {
            var cam = GameCamera.instance;
            // Destroying the root also removes the light attached to it; the light is created
            // again with the next root.
            if (!active || cam == null) { if (_root != null) Object.Destroy(_root); if (_material != null) Object.Destroy(_material); _root = null; _material = null; return; }
            if (_root == null)
            {
                // Built inactive so the particle settings are in place before the system starts.
                _root = new GameObject("AnsuzDeszczSztormu"); _root.SetActive(false);
                var ps = _root.AddComponent<ParticleSystem>(); var main = ps.main; main.loop = true; main.startLifetime = 1.1f;
                main.startSpeed = 22f; main.startSize = 0.035f; main.maxParticles = 450; main.simulationSpace = ParticleSystemSimulationSpace.World;
                main.startColor = new Color(0.55f, 0.7f, 0.85f, 0.45f);
                // At 300 drops per second, each living 1.1 s, about 330 are alive at once, under
                // the 450 cap. The box spreads them over 18 by 18 m.
                var emission = ps.emission; emission.rateOverTime = 300; var shape = ps.shape; shape.shapeType = ParticleSystemShapeType.Box; shape.scale = new Vector3(18f, 1f, 18f);
                var renderer = _root.GetComponent<ParticleSystemRenderer>(); renderer.renderMode = ParticleSystemRenderMode.Stretch; renderer.lengthScale = 8f; renderer.velocityScale = 0.1f;
                var shader = Shader.Find("Sprites/Default"); if (shader != null) { _material = new Material(shader); renderer.sharedMaterial = _material; }
                // Rotating 90° about X turns the emitter's forward axis straight down. Starting 12
                // m above the camera, drops at 22 m/s travel about 24 m, falling past camera
                // level.
                _root.transform.rotation = Quaternion.Euler(90f, 0f, 0f); _root.SetActive(true); ps.Play();
                _lightning = _root.AddComponent<Light>(); _lightning.type = LightType.Point; _lightning.range = 45f; _lightning.color = new Color(0.7f, 0.8f, 1f); _nextFlash = Time.time + 5f;
            }
            _root.transform.position = cam.transform.position + Vector3.up * 12f;
            // The first flash comes 5 s after creation, then one every 7 s, each lasting 0.15 s at
            // intensity 4.
            if (Time.time >= _nextFlash) { _flashUntil = Time.time + 0.15f; _nextFlash = Time.time + 7f; }
            if (_lightning != null) _lightning.intensity = Time.time < _flashUntil ? 4f : 0f;
        }
    }
}
