/*
 * Lifts and animates the rune circle's plate above its pedestal, and drives a light, a mist mesh
 * and a particle system in the gap between them. Awake finds the KragModel child and derives a
 * per-instance bob phase from the network object id. It then builds the gap effects and rebuilds
 * the KragPedestal child when its check fails. Each LateUpdate takes the plate height from
 * MagiaWyglad955Rules.KragPlateY, adds a one-time lift measured from mesh bounds on the fifth
 * frame, spins the plate and passes the height to TickGap. The static config toggles are bound
 * once through Bind and read as on until then.
 */
using System;
using BepInEx.Configuration;
using UnityEngine;

namespace MagiaRuniczna
{
    public class MagiaKragHover945 : MonoBehaviour
    {
        /// <summary>
        /// These entries stay null until Bind runs, and the properties below report true while they
        /// are null, so every feature counts as on before binding.
        /// </summary>
        private static BepInEx.Configuration.ConfigEntry<bool> s_hover;
        private static BepInEx.Configuration.ConfigEntry<bool> s_idleGlow;
        private static BepInEx.Configuration.ConfigEntry<bool> s_line947;
        private static BepInEx.Configuration.ConfigEntry<bool> s_heat947;

        internal static bool HoverOn { get { return s_hover == null || s_hover.Value; } }
        internal static bool IdleGlowOn { get { return s_idleGlow == null || s_idleGlow.Value; } }
        internal static bool Line947On { get { return s_line947 == null || s_line947.Value; } }
        internal static bool Heat947On { get { return s_heat947 == null || s_heat947.Value; } }

        private Transform _plate;
        private Transform _mist;
        private Light _gapLight;
        private ParticleSystem _gap;
        /// <summary>
        /// Per-instance offset in radians, fed to the bob curve and to the light flicker so circles
        /// with different ids do not pulse in step.
        /// </summary>
        private float _phase;
        /// <summary>
        /// True only when the KragModel child was found; LateUpdate does nothing otherwise.
        /// </summary>
        private bool _ready;

        /// <summary>
        /// Extra plate height added on top of KragPlateY. It is set once from the measured gap and
        /// clamped to 0..0.8, and stays 0 if the measurement never happens.
        /// </summary>
        private float _lift;
        /// <summary>
        /// Counts LateUpdate frames up to 6 so the gap measurement fires on exactly one frame.
        /// </summary>
        private int _liftFrames;
        /// <summary>
        /// Static, so the caps of two lift messages and three pedestal messages hold across all
        /// instances.
        /// </summary>
        private static int s_liftLogs;
        private static int s_podLogs;
        private const float X955Mist = 0.012f;

        /// <summary>Widoczna szczelina jako liczba: różnica min.y płyty i max.y postumentu (m).</summary>
        internal static float VisualGap(GameObject krag, out float podTop, out float plateBottom)
        {
            // Starting at opposite infinities lets Min and Max take the first real bound. If
            // either side never gets a renderer, the result is NaN rather than an infinite gap.
            podTop = float.NegativeInfinity;
            plateBottom = float.PositiveInfinity;
            if (krag == null) return float.NaN;
            // Renderers under KragModel count as plate and every other enabled mesh renderer
            // counts as pedestal. The gap is the lowest plate bound minus the highest pedestal
            // bound, in world units, because renderer bounds are world-space.
            Transform plate = krag.transform.Find("KragModel");
            foreach (MeshRenderer r in krag.GetComponentsInChildren<MeshRenderer>(false))
            {
                if (r == null || !r.enabled) continue;
                MeshFilter f = r.GetComponent<MeshFilter>();
                if (f == null || f.sharedMesh == null) continue;
                string n = r.gameObject.name;
                // Skips the effect objects this component creates, such as KragSzczelinaMgla, so
                // the mist mesh inside the gap does not count as pedestal and shrink the result.
                if (n.StartsWith("Krag", StringComparison.Ordinal) &&
                    (n.Contains("Mgla") || n.Contains("Szczelina") || n.Contains("Swiatlo")))
                    continue;
                bool inPlate = plate != null && r.transform.IsChildOf(plate);
                Bounds b = r.bounds;
                if (inPlate) plateBottom = Mathf.Min(plateBottom, b.min.y);
                else podTop = Mathf.Max(podTop, b.max.y);
            }
            if (float.IsInfinity(podTop) || float.IsInfinity(plateBottom)) return float.NaN;
            // Example: a plate bottom at 1.40 and a pedestal top at 1.32 give 0.08; overlapping
            // meshes give a negative value.
            return plateBottom - podTop;
        }

        internal static void Bind(ConfigFile cfg)
        {
            // Binding happens once: a null file or a second call leaves the existing entries
            // untouched.
            if (cfg == null || s_hover != null) return;
            s_hover = cfg.Bind("Krąg runiczny", "KragUnoszenieV1", true,
                new ConfigDescription(
                    "płyta Kręgu runicznego unosi się nad niskim podestem (powolne kołysanie i obrót, poświata w szczelinie). Wyłączony: płyta spoczywa na podeście, podest zostaje."));
            s_idleGlow = cfg.Bind("Krąg runiczny", "KragRunyPoswiataV1", true,
                new ConfigDescription("runy na płycie delikatnie świecą zawsze, nie tylko gdy ktoś stoi przy kręgu."));
            s_line947 = cfg.Bind("Krąg runiczny", "KragBokLiniaV1", true,
                new ConfigDescription(
                    "cienka złota linia inlay w połowie boku płyty Kręgu, wyryty fryz run, faza krawędzi i żelazne okucia. Wyłączony: bok płyty jak poprzednio."));
            s_heat947 = cfg.Bind("Krąg runiczny", "KragBokLiniaZharV1", true,
                new ConfigDescription("złota linia na boku płyty delikatnie żarzy się razem z poświatą run, bez nowego jasnego halo."));
        }

        private void Awake()
        {
            try
            {
                Transform plate = transform.Find("KragModel");
                _plate = plate != null ? plate : null;
                ZNetView view = GetComponent<ZNetView>();
                long id = 0L;
                // Reading the ZDO is wrapped on its own so that a missing or failing network
                // object only leaves id at 0, and so phase 0, instead of aborting Awake.
                try { if (view != null && view.IsValid() && view.GetZDO() != null) id = view.GetZDO().m_uid.ID; }
                catch (Exception ex) { MagiaLog.Site("MagiaKragHover945.uid", ex); }
                // Scales the id and wraps it into 0..2π; for example, id 10000 gives about 1.23
                // rad.
                _phase = (float)((id * 0.000123) % (Math.PI * 2.0));
                // The effects are built whether or not the plate exists, and each starts shown or
                // hidden according to HoverOn at this moment.
                BuildGapFx();
                _ready = _plate != null;
                // Postument istniejącej instancji jest sprawdzany i w razie potrzeby odbudowywany.
                Transform ped = transform.Find("KragPedestal");
                if (ped != null)
                {
                    // PodestCheck returns "OK" for a valid pedestal and a description otherwise.
                    // On failure the pedestal is rebuilt and checked again for the log line, which
                    // is written for at most three instances.
                    string pc = MagiaWyglad955.PodestCheck(ped.gameObject);
                    if (pc != "OK")
                    {
                        MagiaWyglad955.KragPodest(ped.gameObject);
                        if (s_podLogs++ < 3)
                            MagiaRunicznaPlugin.Log?.LogInfo("Krąg: postument na instancji – " + pc +
                                " → odbudowa: " + MagiaWyglad955.PodestCheck(ped.gameObject));
                    }
                }
            }
            catch (Exception ex) { MagiaLog.Site("MagiaKragHover945.Awake", ex); }
        }

        private void LateUpdate()
        {
            // LateUpdate runs after all Update calls, so the plate position written here is the
            // last one applied in the frame.
            if (!_ready || _plate == null) return;
            try
            {
                bool on = HoverOn;
                double now = Time.time;
                float y = MagiaWyglad955Rules.KragPlateY(on, now, _phase);
                // W piątej klatce jednorazowo mierzymy szczelinę i wyliczamy podniesienie płyty.
                if (_liftFrames < 6 && ++_liftFrames == 5 && on)
                {
                    float pt, pb;
                    float gap = VisualGap(gameObject, out pt, out pb);
                    // Dividing by lossyScale.y turns the world-space gap into local units; the
                    // floor of 0.01 avoids division by zero. The target gap is 0.14 local units.
                    float scale = Mathf.Max(0.01f, transform.lossyScale.y), target = 0.14f;
                    if (!float.IsNaN(gap))
                    {
                        float measured = gap / scale - (y - MagiaWyglad955Rules.KragPlateY(on, now, _phase));
                        // Example: a measured gap of 0.05 at scale 1 gives a lift of 0.09. A gap
                        // already at or above 0.14 gives 0, and any lift above 0.8 is capped.
                        _lift = Mathf.Clamp(target - measured, 0f, 0.8f);
                        if (s_liftLogs++ < 2)
                            MagiaRunicznaPlugin.Log?.LogInfo("0.40.955 Krąg: szczelina siatek " +
                                measured.ToString("0.000") + " m → podniesienie płyty o " +
                                _lift.ToString("0.000") + " m (cel " + target.ToString("0.00") + ")");
                    }
                }
                y += _lift;
                // Overwrites the whole local position, so any x or z offset on KragModel is
                // discarded and the plate stays on the circle's axis.
                _plate.localPosition = new Vector3(0f, y, 0f);
                // Spins 6 degrees per second around local Y, adding to the current rotation; with
                // hover off the plate keeps the angle it reached.
                if (on) _plate.localRotation *= Quaternion.Euler(0f, 6f * Time.deltaTime, 0f);
                // TickGap gets the lifted height so the gap effects follow the plate.
                TickGap(on, y);
            }
            catch (Exception ex) { MagiaLog.Site("MagiaKragHover945.LateUpdate", ex); }
        }

        /// <summary>Światło, mgła i złote drobiny w szczelinie między podestem a płytą.</summary>
        private void BuildGapFx()
        {
            try
            {
                Color gold = new Color(1f, 0.78f, 0.35f);
                // światło w szczelinie
                GameObject lo = new GameObject("KragSzczelinaSwiatlo");
                lo.transform.SetParent(transform, false);
                lo.transform.localPosition = new Vector3(0f, 0.372f, 0f);
                _gapLight = lo.AddComponent<Light>();
                _gapLight.type = LightType.Point;
                _gapLight.color = gold;
                _gapLight.range = 1.35f;
                _gapLight.intensity = 0.42f;
                _gapLight.shadows = LightShadows.None;
                // Each effect starts enabled only if hover is on at creation; after that TickGap
                // toggles them every frame.
                _gapLight.enabled = HoverOn;

                // mgła w szczelinie
                GameObject mo = new GameObject("KragSzczelinaMgla");
                mo.transform.SetParent(transform, false);
                mo.transform.localPosition = new Vector3(0f, 0.294f, 0f);
                MeshFilter mf = mo.AddComponent<MeshFilter>();
                mf.sharedMesh = MagiaKragGeom945.BuildMist();
                MeshRenderer mr = mo.AddComponent<MeshRenderer>();
                Material mm = MagiaWorldFx.VertexColored(new Color(1f, 0.8f, 0.38f, 0.55f));
                // Without a material the renderer is disabled, but the mist object is kept so
                // TickGap can still position and scale it.
                if (mm != null)
                {
                    // Queue 3100 draws the mist after Unity's default transparent queue of 3000.
                    mm.renderQueue = 3100;
                    mr.sharedMaterial = mm;
                    mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    mr.receiveShadows = false;
                }
                else mr.enabled = false;
                _mist = mo.transform;
                _mist.localScale = new Vector3(1f, 0.18f, 1f);
                mo.SetActive(HoverOn);

                // złote drobiny w szczelinie, wznoszące się ku płycie
                GameObject go = new GameObject("KragSzczelinaDrobiny");
                go.transform.SetParent(transform, false);
                go.transform.localPosition = new Vector3(0f, 0.302f, 0f);
                go.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
                _gap = MagiaGraphics.Track(go.AddComponent<ParticleSystem>());
                // The system is stopped and cleared at once, with playOnAwake off, so particles
                // start only when TickGap sees hover on.
                _gap.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                var main = _gap.main;
                main.loop = true;
                main.playOnAwake = false;
                main.startLifetime = new ParticleSystem.MinMaxCurve(1.8f, 3.2f);
                main.startSpeed = new ParticleSystem.MinMaxCurve(0.035f, 0.085f);
                main.startSize = new ParticleSystem.MinMaxCurve(0.010f, 0.022f);
                main.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 0.9f, 0.55f, 0.95f), new Color(1f, 0.55f, 0.22f, 0.35f));
                main.maxParticles = 36;
                // World simulation space leaves already emitted particles where they are when the
                // circle object moves.
                main.simulationSpace = ParticleSystemSimulationSpace.World;
                main.gravityModifier = -0.01f; // delikatnie ku górze
                var emission = _gap.emission;
                emission.rateOverTime = new ParticleSystem.MinMaxCurve(7f);
                var shape = _gap.shape;
                shape.shapeType = ParticleSystemShapeType.Circle;
                shape.radius = 0.16f;
                var col = _gap.colorOverLifetime;
                col.enabled = true;
                Gradient g = new Gradient();
                // Alpha rises from 0 to 0.9 by 22% of a particle's life, drops to 0.45 at 70%, and
                // reaches 0 at the end.
                g.SetKeys(
                    new[] { new GradientColorKey(new Color(1f, 0.92f, 0.62f), 0f), new GradientColorKey(new Color(1f, 0.62f, 0.28f), 1f) },
                    new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.9f, 0.22f), new GradientAlphaKey(0.45f, 0.7f), new GradientAlphaKey(0f, 1f) });
                col.color = g;
                var sol = _gap.sizeOverLifetime;
                sol.enabled = true;
                // The size multiplier eases from 0.55 at birth to 0.15 at death.
                sol.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.EaseInOut(0f, 0.55f, 1f, 0.15f));
                ParticleSystemRenderer pr = _gap.GetComponent<ParticleSystemRenderer>();
                if (pr != null)
                {
                    MagiaWorldFx.ApplyToParticles(pr, MagiaKragGeom945.SoftBlob(), new Color(1f, 0.82f, 0.42f, 0.9f));
                    pr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                }
            }
            catch (Exception ex) { MagiaLog.Site("MagiaKragHover945.BuildGapFx", ex); }
        }

        /// <summary>Dopasowuje mgłę, światło i drobiny do bieżącej wysokości płyty.</summary>
        private void TickGap(bool hover, float plateY)
        {
            // Gap height above the 0.282 base, floored at 0.01. Example: plateY 0.44 gives a gap
            // of 0.158, a mist Y scale of 0.134 and the light at 0.282 + 0.071 = 0.353.
            float gap = Mathf.Max(0.010f, plateY - 0.282f);
            if (_mist != null)
            {
                _mist.gameObject.SetActive(hover);
                if (hover)
                {
                    // Position is reset every frame and only the Y scale follows the gap, floored
                    // at 0.005 so the mesh never collapses to zero height.
                    _mist.localPosition = new Vector3(0f, 0.294f, 0f);
                    _mist.localScale = new Vector3(1f, Mathf.Max(0.005f, gap - 0.024f), 1f);
                }
            }
            if (_gapLight != null)
            {
                _gapLight.enabled = hover;
                if (hover)
                {
                    _gapLight.transform.localPosition = new Vector3(0f, 0.282f + gap * 0.45f, 0f);
                    // Intensity swings between 0.22 and 0.42, shifted by the instance phase.
                    _gapLight.intensity = 0.32f + 0.1f * Mathf.Sin(Time.time * 1.15f + _phase);
                }
            }
            if (_gap == null) return;
            if (hover)
            {
                if (!_gap.isPlaying) _gap.Play(true);
            }
            else if (_gap.isPlaying)
            {
                // Turning hover off only stops emission, so live particles finish their lifetime
                // instead of being cleared as they are at creation.
                _gap.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            }
        }
    }
}
