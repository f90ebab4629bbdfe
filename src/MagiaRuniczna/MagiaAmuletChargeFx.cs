/*
 * Shows a warm point light and drifting motes while a source ZDO carries the charging flag. Attach
 * creates a child object and sets its Source. Start builds the light and particle system with zero
 * output. Each Update then eases a weight toward 1 while charging or toward 0 otherwise. That
 * weight drives the light's brightness and the emission rate. Any exception disables the
 * component, which stops further updates.
 */
using System;
using UnityEngine;

namespace MagiaRuniczna;

internal class MagiaAmuletChargeFx : MonoBehaviour {
    internal const float LightRange = 1.5f;
    internal const float LightMax = 0.6f;
    internal const float MoteRate = 4f;
    internal static readonly Color Warm = new Color(1f, 0.78f, 0.5f);

    internal ZNetView Source;
    private Light _light;
    private ParticleSystem _ps;
    /// <summary>
    /// A fade weight from 0 to 1, shared by the light and the particles.
    /// </summary>
    private float _w;

    /// <summary>
    /// Places the child at local in the parent's space and on the parent's layer. A null src leaves
    /// the effect dark.
    /// </summary>
    internal static MagiaAmuletChargeFx Attach(Transform parent, Vector3 local, ZNetView src) {
        var go = new GameObject("MR_AmuletLadowanie");
        go.transform.SetParent(parent, false);
        go.transform.localPosition = local;
        go.layer = parent.gameObject.layer;
        var fx = go.AddComponent<MagiaAmuletChargeFx>();
        fx.Source = src;
        return fx;
    }

    private void Start() {
        try {
            _light = MagiaGraphics.Track(gameObject.AddComponent<Light>());
            _light.type = LightType.Point;
            _light.range = LightRange;
            _light.color = Warm;
            // The light starts off and at zero brightness, so nothing shows until Update sees
            // charging.
            _light.intensity = 0f;
            _light.shadows = LightShadows.None;
            _light.cullingMask = -1;
            _light.bounceIntensity = 0f;
            _light.enabled = false;

            var motes = new GameObject("drobiny");
            motes.transform.SetParent(transform, false);
            _ps = MagiaGraphics.Track(motes.AddComponent<ParticleSystem>());
            _ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = _ps.main;
            main.loop = true;
            main.startLifetime = new ParticleSystem.MinMaxCurve(1.2f, 1.8f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.05f, 0.12f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.025f, 0.05f);
            main.startColor = new Color(1f, 0.82f, 0.55f, 0.7f);
            main.gravityModifier = -0.02f;
            main.maxParticles = 12;
            // World space leaves emitted motes behind when the parent moves.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            var emission = _ps.emission;
            // Play below runs with no emission. Update raises the rate from the weight.
            emission.rateOverTime = 0f;
            var shape = _ps.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.08f;
            var col = _ps.colorOverLifetime;
            col.enabled = true;
            var grad = new Gradient();
            // Alpha rises from 0 to 0.8 at a quarter of the lifetime, then falls back to 0, so
            // motes fade in and out.
            grad.SetKeys(
                new[] { new GradientColorKey(Warm, 0f), new GradientColorKey(Warm, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.8f, 0.25f), new GradientAlphaKey(0f, 1f) });
            col.color = grad;
            var renderer = motes.GetComponent<ParticleSystemRenderer>();
            if (renderer != null) {
                MagiaWorldFx.ApplyToParticles(renderer, RuneOfTiwaz.TiwazShot.GasTexture(), Color.white);
            }
            _ps.Play();
        } catch (Exception e) {
            MagiaLog.Site("MagiaAmuletChargeFx.Start", e);
            enabled = false;
        }
    }

    /// <summary>
    /// Flickers between half and all of LightMax × w. For example, w = 1 gives 0.3 at sin −1 and
    /// 0.6 at sin 1.
    /// </summary>
    internal static float Intensity(float w, float t) {
        return LightMax * Mathf.Clamp01(w) * (0.75f + 0.25f * Mathf.Sin(t * 3f));
    }

    private void Update() {
        try {
            bool charging = Source != null && Source.IsValid() && MagiaAmuletCharge.Charging(Source.GetZDO());
            // It ramps up in 0.5 s and fades out in 1.25 s.
            _w = Mathf.MoveTowards(_w, charging ? 1f : 0f, Time.deltaTime * (charging ? 2f : 0.8f));
            if (_light != null) {
                _light.intensity = Intensity(_w, Time.time);
                // Turns the light off once it is effectively dark.
                _light.enabled = _light.intensity > 0.001f;
            }
            if (_ps != null) {
                var emission = _ps.emission;
                // At full weight this emits 4 motes per second.
                emission.rateOverTime = MoteRate * _w;
            }
        } catch (Exception e) {
            MagiaLog.Site("MagiaAmuletChargeFx.Update", e);
            enabled = false;
        }
    }
}
