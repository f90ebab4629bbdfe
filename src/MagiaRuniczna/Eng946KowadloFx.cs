/*
 * Drives the strike effects of one anvil crafting station: a glow on the gold inlay, a point
 * light, a spark burst and a sound. BuildInlays creates the light and spark children, and Awake's
 * Resolve finds the station, those children and the gold-material renderers. Each Update rechecks
 * the player's distance twice a second. While the local player crafts at this station, Update
 * forces the forge animation and calls Strike every StrikeGap seconds. Strike records the start
 * time, and Animate passes the time since then through MagiaKowadlo951Rules.Pulse to set emission
 * and light for 1.5 s.
 */
using System.Collections.Generic;
using UnityEngine;
using HarmonyLib;

namespace MagiaRuniczna {
    /// <summary>
    /// O53 kowadło (patrz <see cref="MagiaKowadlo951Rules"/>):
    ///  - złota inkrustacja (<c>_gold946</c>) żarzy się na czas uderzenia (puls 1.5 s, MaterialPropertyBlock);
    ///  - punktowe światło przy uderzeniu, drgające przez 0.28 s;
    ///  - iskry (burst 28–40, stożek r=0.08);
    ///  - dźwięk uderzenia z prefabu sceny;
    ///  - przy pracy gracza na tym kowadle uderzenie co 0.45 s i wymuszona animacja kucia;
    ///  - efekty tylko gdy gracz w zasięgu 30 m.
    /// </summary>
    internal sealed class Eng946KowadloFx : MonoBehaviour {
        /// <summary>
        /// Light jitter lasts this long after a strike, which is shorter than the 1.5 s pulse, so
        /// the light stops moving while it is still fading.
        /// </summary>
        private const float ShakeSec = 0.28f;
        /// <summary>
        /// Seconds between strikes while crafting; also used as the spark lifetime.
        /// </summary>
        private const float StrikeGap = 0.45f;
        /// <summary>
        /// The fixed child names let Resolve find the light and the sparks again with
        /// Transform.Find.
        /// </summary>
        internal const string LightName = "MR946_Swiatlo";
        internal const string SparksName = "MR946_Iskry";


        private Light _light;
        private Vector3 _lightHome;
        private CraftingStation _cs;
        private float _strike;          // start uderzenia (Time.time)
        private float _nextStrike;       // następne uderzenie przy pracy
        /// <summary>
        /// Next time the distance check runs; it starts at 0, so the first Update checks at once.
        /// </summary>
        private float _nextNear;
        private MagiaKowadloZar959 _zar;
        /// <summary>
        /// Previous frame's crafting state, used by Update to detect when crafting starts.
        /// </summary>
        private bool _crafting;
        private bool _near;
        /// <summary>
        /// Set once rest emission has been written after a pulse, so it is not written again every
        /// frame.
        /// </summary>
        private bool _restApplied;
        private ParticleSystem _sparks;
        /// <summary>
        /// Renderers carrying the gold inlay material, gathered once by Resolve; null means not yet
        /// gathered.
        /// </summary>
        private Renderer[] _gold;
        private MaterialPropertyBlock _mpb;
        /// <summary>
        /// Property ID looked up once and shared by all instances.
        /// </summary>
        private static readonly int s_emId = Shader.PropertyToID("_EmissionColor");
        /// <summary>
        /// One spark material shared by every anvil, created on first use.
        /// </summary>
        private static Material s_sparkMat;

        /// <summary>
        /// Sets the station whose crafting state this component follows, replacing any station
        /// Resolve found.
        /// </summary>
        internal void HookStation(CraftingStation cs) { _cs = cs; }

        /// <summary>Wypala złotą inkrustację, tworzy wyłączone światło uderzenia i iskry.</summary>
        internal void BuildInlays(Transform parent) {
            // If baking fails, the error is logged and the light and sparks are still built.
            if (parent != null)
                try { MagiaEngineer946.BakeAnvilGold(parent.gameObject); }
                catch (System.Exception ex) { MagiaLog.Site("Eng946KowadloFx.BakeGold", ex); }
            // światło nad inkrustacją; bez rodzica — pozycja domyślna
            _lightHome = parent != null
                ? parent.localPosition + Vector3.Scale(parent.localScale, new Vector3(0f, 0.5346f, -0.113f))
                : new Vector3(0f, 0.95f, -0.13f);
            // The light starts disabled at zero intensity; Strike turns it on and Animate fades
            // it.
            var go = new GameObject(LightName);
            go.transform.SetParent(transform, false);
            go.transform.localPosition = _lightHome;
            _light = go.AddComponent<Light>();
            _light.type = LightType.Point;
            _light.color = new Color(1.0f, 0.78f, 0.42f);
            _light.range = 0.65f;
            _light.intensity = 0f;
            _light.shadows = LightShadows.None;
            _light.enabled = false;
            BuildSparks();
            // Moves the sparks from BuildSparks' default spot to the light's home, so both come
            // from the same point.
            if (_sparks != null) _sparks.transform.localPosition = _lightHome;
        }

        internal void BuildStrikeEnergy(Transform parent) { }

        private void Awake() {
            // Because Resolve runs in Awake, a component added to an object that already has the
            // named children picks them up without BuildInlays.
            Resolve();
        }

        private void Resolve() {
            try {
                // Falls back to the station on this same GameObject when none has been hooked yet.
                if (_cs == null) _cs = GetComponent<CraftingStation>();
                // A failure here is logged on its own, and the remaining lookups still run.
                try { MagiaEngineer955.CopyForge(_cs); }
                catch (System.Exception ex) { MagiaLog.Site("Eng946KowadloFx.CopyForge", ex); }
                // With no light held, the child named LightName is reused and its position becomes
                // the home; otherwise the held light's current position is taken as home.
                if (_light == null) {
                    var lt = transform.Find(LightName);
                    if (lt != null) { _light = lt.GetComponent<Light>(); _lightHome = lt.localPosition; }
                } else _lightHome = _light.transform.localPosition;
                if (_sparks == null) {
                    var sp = transform.Find(SparksName);
                    if (sp != null) _sparks = sp.GetComponent<ParticleSystem>();
                }
                // Gathers every renderer in the hierarchy, inactive ones included, that has a
                // shared material whose name contains "_gold946". Spark renderers are skipped
                // because ParticleSystemRenderer derives from Renderer, and the break adds each
                // renderer only once.
                if (_gold == null) {
                    var l = new List<Renderer>();
                    var all = GetComponentsInChildren<Renderer>(true);
                    for (int i = 0; i < all.Length; i++) {
                        var r = all[i];
                        if (r == null || r is ParticleSystemRenderer) continue;
                        var mats = r.sharedMaterials;
                        if (mats == null) continue;
                        for (int j = 0; j < mats.Length; j++) {
                            if (mats[j] != null && mats[j].name.Contains("_gold946")) { l.Add(r); break; }
                        }
                    }
                    _gold = l.ToArray();
                }
                // Ends with the light dark, so nothing glows before the first strike.
                if (_light != null) { _light.intensity = 0f; _light.enabled = false; }
            } catch (System.Exception ex) { MagiaLog.Site("Eng946KowadloFx.Resolve", ex); }
        }

        /// <summary>Iskry uderzenia (ParticleSystem z kodu): burst 28–40, stożek r=0.08, prędkość 1.8, rozmiar 0.035,
        /// życie 0.45 s, grawitacja 0.6, barwa od jasnozłotej do pomarańczowej z zanikiem, maxParticles 80.</summary>
        private void BuildSparks() {
            // Default spot; BuildInlays moves it afterwards.
            var go = new GameObject(SparksName);
            go.transform.SetParent(transform, false);
            go.transform.localPosition = new Vector3(0f, 0.74f, -0.02f);
            _sparks = go.AddComponent<ParticleSystem>();
            var main = _sparks.main;
            // Not looping and not played on awake, so only Strike starts it.
            main.loop = false;
            main.playOnAwake = false;
            main.duration = 0.35f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(StrikeGap);   // iskry zanikają zanim znów uderzy
            main.startSpeed = new ParticleSystem.MinMaxCurve(1.8f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.035f);

            main.startColor = new Color(1.0f, 0.7f, 0.25f, 1f);
            main.gravityModifier = new ParticleSystem.MinMaxCurve(0.6f);   // iskry opadają
            main.maxParticles = 80;
            var em = _sparks.emission;
            // A continuous rate of zero plus one burst of 28 to 40 particles at time 0 means each
            // Play emits a single burst.
            em.rateOverTime = new ParticleSystem.MinMaxCurve(0f);
            em.SetBursts(new[] { new ParticleSystem.Burst(0f, 28, (short)40) });
            var shape = _sparks.shape;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.radius = 0.08f;
            var cl = _sparks.colorOverLifetime;
            cl.enabled = true;
            var grad = new Gradient();
            // Colour goes from pale gold to orange while alpha falls from 1 to 0, so each spark
            // fades out over its life.
            grad.SetKeys(
                new[] { new GradientColorKey(new Color(1f, 0.9f, 0.5f), 0f), new GradientColorKey(new Color(1f, 0.35f, 0.05f), 1f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) });
            cl.color = grad;
            var pr = go.GetComponent<ParticleSystemRenderer>();
            if (pr != null) {
                // Tries the standard unlit particle shader first, then the legacy additive one; if
                // neither exists, the renderer keeps its default material.
                var shd = Shader.Find("Particles/Standard Unlit");
                if (shd == null) shd = Shader.Find("Legacy Shaders/Particles/Additive");
                if (shd != null) pr.sharedMaterial = SparkMat(shd);
            }
        }

        private static Material SparkMat(Shader shd) {
            // Only the first call's shader is used; later calls get the cached material whatever
            // shader they pass.
            if (s_sparkMat == null) s_sparkMat = new Material(shd) { name = "MR946_IskryMat", color = new Color(1f, 0.6f, 0.15f) };
            return s_sparkMat;
        }

        private void Update() {
            // The distance check runs only every 0.5 s and compares squared lengths to avoid a
            // square root; e.g. 20 m gives 400 ≤ 900, so the player counts as near.
            if (Time.time >= _nextNear) {
                _nextNear = Time.time + 0.5f; // raz na 0.5 s: czy gracz w zasięgu 30 m
                var p = Player.m_localPlayer;
                _near = p != null && (p.transform.position - transform.position).sqrMagnitude <= MagiaKowadlo951Rules.NearM * MagiaKowadlo951Rules.NearM;
            }
            // When the player is far and no pulse is running, the frame does nothing, so crafting
            // state, glow and light stay as they were.
            if (!_near && !Hitting()) return;
            bool c = IsCraftingHere();
            // While crafting here, the forge animation is forced every frame and strikes repeat
            // StrikeGap apart; e.g. crafting that starts at 10.0 s gives strikes at 10.0, 10.45
            // and 10.9.
            if (c) {
                ForcePlayerCraft959();
                if (!_crafting) Strike();   // krawędź startu: pierwsze uderzenie bez czekania
                else if (Time.time >= _nextStrike) Strike();
            }
            // Stored after the strike check, so the next frame sees this frame's state as the
            // previous one.
            _crafting = c;
            // The glow child is looked up lazily, inactive ones included, until it is found.
            if (_zar == null) _zar = GetComponentInChildren<MagiaKowadloZar959>(true);
            if (_zar != null) _zar.SetCrafting(c);
            Animate();
        }

        /// <summary>
        /// _strike starts at 0, so the &gt; 0.1 test keeps the pulse off before the first strike;
        /// after that, Hitting is true while t lies in [0, 1.5).
        /// </summary>
        private bool Hitting() => _strike > 0.1f && Time.time - _strike >= 0f && Time.time - _strike < MagiaKowadlo951Rules.TotalSec;

        private bool IsCraftingHere() {
            try {
                var p = Player.m_localPlayer;
                if (p == null || _cs == null) return false;
                // Crafting here means the local player's current station is this exact station
                // object.
                return p.GetCurrentCraftingStation() == _cs;
            } catch (System.Exception ex) { MagiaLog.Site("Eng946KowadloFx.Craft", ex); return false; }
        }

        private void ForcePlayerCraft959() {
            try {
                var p = Player.m_localPlayer;
                if (p == null || _cs == null) return;
                // Reads the player's private m_zanim field through Harmony's Traverse to get its
                // animation sync component.
                var za = Traverse.Create(p).Field("m_zanim").GetValue<ZSyncAnimation>();
                Eng959AnimForce.DriveForgeAnim959(p, za, _cs);
            } catch (System.Exception ex) { MagiaLog.Site("Eng946KowadloFx.ForceCraft", ex); }
        }

        /// <summary>Start uderzenia: żar, iskry, światło i dźwięk z prefabu sceny.</summary>
        internal void Strike() {
            // These timestamps drive Hitting and Animate; setting _strike again restarts the 1.5 s
            // pulse even if one is still running.
            _strike = Time.time;
            _nextStrike = Time.time + StrikeGap;
            if (_zar == null) _zar = GetComponentInChildren<MagiaKowadloZar959>(true);
            if (_zar != null) _zar.OnStrike();
            // Play(true) also plays any child systems, and the burst restarts on each strike.
            if (_sparks != null) _sparks.Play(true);
            // The light values are reset here because Animate changes intensity and position.
            if (_light != null) {
                _light.enabled = true;
                _light.color = new Color(1.0f, 0.78f, 0.42f);
                _light.intensity = 1.15f;
                _light.range = 0.65f;
            }
            try {
                // Looks up a scene prefab by name and falls back to a second one; with no
                // ZNetScene, or neither prefab, no sound is made. The instance spawns 0.7 m above
                // the anvil.
                var s = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("sfx_forge_addfuel") : null;
                if (s == null && ZNetScene.instance != null)
                    s = ZNetScene.instance.GetPrefab("sfx_metal_heavy");
                if (s != null) Object.Instantiate(s, transform.position + Vector3.up * 0.7f, Quaternion.identity);
            } catch (System.Exception ex) { MagiaLog.Site("Eng946KowadloFx.Sfx", ex); }
        }

        /// <summary>Emisja złotych inkrustacji wg pulsu k (k = 0 → emisja spoczynku).</summary>
        private void SetEmission(float k) {
            if (_gold == null || _gold.Length == 0) return;
            // One property block is reused for every renderer.
            if (_mpb == null) _mpb = new MaterialPropertyBlock();
            Color c = MagiaKowadlo951Rules.EmissionAt(k);
            for (int i = 0; i < _gold.Length; i++) {
                var r = _gold[i];
                if (r == null) continue;
                // Reading the block first keeps any other per-renderer overrides already in it.
                r.GetPropertyBlock(_mpb);
                _mpb.SetColor(s_emId, c);
                r.SetPropertyBlock(_mpb);
            }
        }

        /// <summary>Puls żaru i światła po uderzeniu; drganie światła przez 0.28 s z zanikiem.</summary>
        private void Animate() {
            float t = Time.time - _strike;
            bool hit = Hitting();
            // Shake amplitude falls linearly from 0.018 to 0 over ShakeSec; e.g. at t = 0.14 it is
            // (1 − 0.5) × 0.018 = 0.009.
            float shake = hit && t < ShakeSec ? (1f - t / ShakeSec) * 0.018f : 0f;
            // Pulse value, which is 0 outside the hit window.
            float k = hit ? MagiaKowadlo951Rules.Pulse(t) : 0f;
            // During a pulse, emission is written every frame with k scaled by roughly 0.86 to 1.0
            // from Perlin noise. Once the pulse ends, rest emission is written a single time, and
            // the next hit clears the flag again.
            if (hit) {
                // migotanie z Perlinem po czasie — zarzewie drży jak prawdziwe
                SetEmission(k * (0.86f + 0.14f * Mathf.PerlinNoise(Time.time * 26f, 0.31f)));
                _restApplied = false;
            } else if (!_restApplied) {
                SetEmission(0f);
                _restApplied = true;
            }
            if (_light != null) {
                // When the pulse ends, the light is switched off and recentred once; the enabled
                // check stops later frames from repeating this.
                if (!hit) {
                    if (_light.enabled) { _light.intensity = 0f; _light.enabled = false; _light.transform.localPosition = _lightHome; }
                } else {
                    // Intensity keeps a floor of 25% of 1.15 during the pulse; e.g. k = 1 gives
                    // 1.15, and k ≈ 0.395 (t = 1.0 s) gives about 0.63.
                    _light.intensity = 1.15f * (0.25f + 0.75f * k);
                    if (shake > 0f) {
                        // drganie jak żar: Perlin, nie nerwowy jitter
                        float jx = (Mathf.PerlinNoise(Time.time * 18f, 4.2f) * 2f - 1f);
                        float jz = (Mathf.PerlinNoise(5.1f, Time.time * 18f) * 2f - 1f);
                        // The same jx moves x and z while jz moves y; each lies in about −1..1 and
                        // is scaled by the decaying shake.
                        _light.transform.localPosition = _lightHome + new Vector3(jx, jz, jx) * shake;
                    } else _light.transform.localPosition = _lightHome;
                }
            }
        }
    }

    /// <summary>Reguły pulsu żaru kowadła.</summary>
    internal static class MagiaKowadlo951Rules {
        internal const float NearM = 30f;     // zasięg efektów (m)
        /// <summary>
        /// End of the slow-fall phase of Pulse, after which the linear fade begins.
        /// </summary>
        internal const float TravelSec = 0.55f;
        /// <summary>
        /// Length of the whole pulse, and of the window in which Hitting is true.
        /// </summary>
        internal const float TotalSec = 1.5f;
        internal const float RestEmission = 0.136f; // emisja spoczynku
        internal const float PeakEmission = 0.95f;  // szczyt pulsu

        /// <summary>Puls żaru 0..1: narastanie 0.06 s → spadek do 0.75 do 0.55 s → liniowy zanik do 1.5 s.</summary>
        internal static float Pulse(float t) {
            // Trace: t = 0.03 gives 0.5 (rise); t = 0.3 gives 1 − 0.25 × 0.24/0.49 ≈ 0.878; t =
            // 1.0 gives 0.75 × (1 − 0.45/0.95) ≈ 0.395; a negative t or t ≥ 1.5 gives 0. The last
            // two pieces meet at 0.75 when t = 0.55.
            if (t < 0f || t >= TotalSec) return 0f;
            if (t < 0.06f) return t / 0.06f;
            if (t < TravelSec) return 1f - 0.25f * ((t - 0.06f) / 0.49f);
            return 0.75f * (1f - (t - TravelSec) / (TotalSec - TravelSec));
        }

        internal static Color EmissionAt(float k) {
            // Emission runs from RestEmission at k = 0 to 0.136 + 0.814 = 0.95, which equals
            // PeakEmission, at k = 1, and k is clamped to 0..1. Green and blue are scaled to 96%
            // and 80% for a warm tint.
            float v = RestEmission + 0.814f * Mathf.Clamp01(k);
            return new Color(v, v * 0.96f, v * 0.80f, 1f);
        }
    }
}
