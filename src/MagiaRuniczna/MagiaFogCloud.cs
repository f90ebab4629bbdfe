/*
 * Keeps a static list of timed fog clouds and answers whether a point or a living player lies
 * inside any of them. Each cloud also gets a particle object as its visual, which removes itself
 * later. Spawn records the centre, radius and expiry time, tries to build the particle effect and
 * can play a one-shot sound; if the effect fails, the failure is logged and the cloud still
 * counts. Queries compare Time.time with each expiry, and only AnyActive prunes expired entries
 * from the shared list. The particle object runs on its own clock and destroys itself a few
 * seconds after the cloud ends.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// 0.40.768: ŚwiatłoCień – gęsta chmura mgły. Gracz we wnętrzu chmury jest ukryty.
    /// W grze: cząsteczki mgły w miejscu chmury.
    /// </summary>
    public static class MagiaFogCloud
    {
        /// <summary>
        /// C is the centre, R the radius and Until the Time.time at which the cloud stops counting;
        /// Fx holds the particle object and stays null when building it failed.
        /// </summary>
        private class Cloud { public Vector3 C; public float R, Until; public GameObject Fx; }
        private static readonly List<Cloud> s_all = new List<Cloud>();

        /// <summary>Czy trwa jakakolwiek chmura; wygasłe są przy tym usuwane.</summary>
        public static bool AnyActive
        {
            get
            {
                // Walks backwards so that RemoveAt does not shift entries that have not been
                // checked yet.
                for (int i = s_all.Count - 1; i >= 0; i--)
                    if (Time.time >= s_all[i].Until) s_all.RemoveAt(i);
                return s_all.Count > 0;
            }
        }

        /// <summary>
        /// Counts entries as stored, so expired ones that AnyActive has not pruned yet are
        /// included.
        /// </summary>
        public static int Count => s_all.Count;

        /// <summary>Czy punkt leży we wnętrzu którejkolwiek trwającej chmury.</summary>
        public static bool Inside(Vector3 pos)
        {
            for (int i = 0; i < s_all.Count; i++)
            {
                Cloud cl = s_all[i];
                // Expired clouds are skipped here but stay in the list.
                if (Time.time >= cl.Until) continue;
                if (InCloud(pos, cl.C, cl.R)) return true;
            }
            return false;
        }

        /// <summary>Koło X/Z o promieniu r; w pionie od 3 m poniżej środka do r powyżej.</summary>
        public static bool InCloud(Vector3 pos, Vector3 center, float r)
        {
            float dx = pos.x - center.x, dz = pos.z - center.z, dy = pos.y - center.y;
            // The test shape is a vertical cylinder, not a sphere: for r = 5 and a centre at y =
            // 10, a point counts from y = 7 up to y = 15, and the lower bound stays 3 m below the
            // centre whatever r is.
            return dx * dx + dz * dz <= r * r && dy <= r && dy >= -3f;
        }

        /// <summary>Czy żywy gracz stoi w chmurze.</summary>
        public static bool Hides(global::Character target)
        {
            // The empty-list check lets the common no-fog case return before the character is
            // touched.
            if (s_all.Count == 0 || target == null || !target.IsPlayer() || target.IsDead()) return false;
            return Inside(target.transform.position);
        }

        public static void Spawn(Vector3 center, float radius, float seconds, bool sound)
        {
            Cloud cl = new Cloud { C = center, R = radius, Until = Time.time + seconds };
            // Effect creation is wrapped on its own, so an exception there still leaves the cloud
            // in the list and hiding keeps working without visuals.
            try { cl.Fx = FogFx.Create(center, radius, seconds); }
            catch (System.Exception ex) { MagiaLog.Site("MagiaFogCloud.Spawn#fx", ex); }
            s_all.Add(cl);
            if (sound) PlayCastSound(center);
        }

        private static readonly string[] s_sfx = { "sfx_dragon_coldbreath_start", "sfx_coldball_explode", "sfx_bonfire_addfuel", "sfx_fireball_hit" };

        private static void PlayCastSound(Vector3 at)
        {
            try
            {
                if (ZNetScene.instance == null) return;
                // Uses only the first listed prefab that exists and has no ZNetView, so the sound
                // object is spawned locally and not networked; if no prefab qualifies, nothing
                // plays.
                foreach (string key in s_sfx)
                {
                    GameObject pre = ZNetScene.instance.GetPrefab(key);
                    if (pre == null || pre.GetComponent<ZNetView>() != null) continue;
                    GameObject go = Object.Instantiate(pre, at, Quaternion.identity);
                    // Looping is switched off and the object is destroyed after 4 s, so the sound
                    // plays once.
                    foreach (AudioSource s in go.GetComponentsInChildren<AudioSource>()) s.loop = false;
                    Object.Destroy(go, 4f);
                    return;
                }
            }
            catch (System.Exception ex) { MagiaLog.Site("MagiaFogCloud.PlayCastSound", ex); }
        }

        // --- Cząsteczki ---------------------------------------------------------------

        private class FogFx : MonoBehaviour
        {
            /// <summary>
            /// One material is shared by every fog effect and built on first use.
            /// </summary>
            private static Material s_mat;

            private ParticleSystem _ps;
            /// <summary>
            /// Time.time at which the cloud ends; Update stops emission 4 s before it and destroys
            /// the object 6 s after it, which matches the longest particle lifetime so the last
            /// puffs can fade out.
            /// </summary>
            private float _end;

            public static GameObject Create(Vector3 center, float r, float secs)
            {
                GameObject go = new GameObject("MR_MgielnyCalun") { transform = { position = center } };
                FogFx fx = go.AddComponent<FogFx>();
                fx._end = Time.time + secs;
                fx.Build(r, secs);
                return go;
            }

            private static Material Mat()
            {
                if (s_mat != null) return s_mat;
                // N / 2 is the integer 32, so each pixel coordinate is measured from the texture
                // centre in units of half the width: x = 32 gives 0.5 / 32 ≈ 0.016 and x = 0 gives
                // about -0.98.
                const int N = 64;
                Texture2D tex = new Texture2D(N, N, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
                Color32[] px = new Color32[N * N];
                for (int y = 0; y < N; y++)
                    for (int x = 0; x < N; x++)
                    {
                        float fx2 = ((x - N / 2) + 0.5f) / (N / 2);
                        float fy2 = ((y - N / 2) + 0.5f) / (N / 2);
                        // Alpha falls from about 1 at the centre to 0 at the inscribed circle and
                        // is squared for a softer edge; a pixel at distance 0.5 gets k = 0.25 and
                        // alpha 63.
                        float k = Mathf.Clamp01(1f - Mathf.Sqrt(fx2 * fx2 + fy2 * fy2));
                        k = k * k;
                        px[y * N + x] = new Color32(255, 255, 255, (byte)(k * 255));
                    }
                tex.SetPixels32(px);
                tex.Apply();
                // Falls back to a legacy particle shader when the sprite shader is not found.
                Shader sh = Shader.Find("Sprites/Default") ?? Shader.Find("Legacy Shaders/Particles/Alpha Blended");
                s_mat = new Material(sh) { mainTexture = tex };
                return s_mat;
            }

            private void Build(float r, float secs)
            {
                _ps = gameObject.AddComponent<ParticleSystem>();
                // A newly added system may already be playing, and Unity does not allow
                // main.duration to change while it plays, so the system is stopped and cleared
                // first.
                _ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

                var main = _ps.main;
                main.loop = true;
                main.duration = 5f;
                main.playOnAwake = false;
                main.startLifetime = new ParticleSystem.MinMaxCurve(4f, 6f);
                main.startSpeed = new ParticleSystem.MinMaxCurve(0.1f, 0.5f);
                // Puff size scales with the cloud radius, so a radius-6 cloud uses puffs from 2.7
                // to 4.8 m wide.
                main.startSize = new ParticleSystem.MinMaxCurve(r * 0.45f, r * 0.8f);
                main.startRotation = new ParticleSystem.MinMaxCurve(0f, 6.28f);
                main.startColor = new ParticleSystem.MinMaxGradient(
                    new Color(0.92f, 0.93f, 0.95f, 0.55f),
                    new Color(0.70f, 0.72f, 0.75f, 0.60f));
                main.maxParticles = 260;
                // World simulation space keeps spawned puffs in place if the object moves.
                main.simulationSpace = ParticleSystemSimulationSpace.World;

                var em = _ps.emission;
                em.rateOverTime = 50f;

                var sh = _ps.shape;
                // A hemisphere emits along local +Z; the -90° rotation about X turns the dome
                // upward, so the fog sits above the centre, in line with the larger upward extent
                // in InCloud.
                sh.shapeType = ParticleSystemShapeType.Hemisphere;
                sh.radius = r * 0.9f;
                sh.rotation = new Vector3(-90f, 0f, 0f);
                sh.position = Vector3.zero;

                // cząsteczki pojawiają się i znikają łagodnie
                var col = _ps.colorOverLifetime;
                col.enabled = true;
                Gradient g = new Gradient();
                g.SetKeys(
                    new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                    new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.2f), new GradientAlphaKey(1f, 0.75f), new GradientAlphaKey(0f, 1f) });
                col.color = g;

                ParticleSystemRenderer pr = GetComponent<ParticleSystemRenderer>();
                pr.sharedMaterial = Mat();
                pr.renderMode = ParticleSystemRenderMode.Billboard;
                pr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                pr.receiveShadows = false;

                _ps.Play();
                // rozgrzanie – dopiero w 3. s efekt wygląda jak ma wyglądać
                _ps.Simulate(3f, true, false, true);
                _ps.Play();
            }

            private void Update()
            {
                // Destroys the object if the particle system component is gone.
                if (_ps == null) { Destroy(gameObject); return; }
                if (Time.time >= _end - 4f && _ps.isEmitting) _ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                if (Time.time >= _end + 6f) Destroy(gameObject);
            }
        }

        // --- Analityka (dev, C#) ----------------------------------------------------
        /// <summary>Odległość w poziomie między środkiem chmury a średnim położeniem cząsteczek; 999 gdy brak cząsteczek lub błąd.</summary>
        internal static float VisualCenterOffset(out int particles)
        {
            particles = 0;
            GameObject go = null;
            try
            {
                Vector3 far = new Vector3(0f, -5000f, 0f);
                // Builds a real effect far below the world with radius 6 and reads the particles
                // the prewarm produced; the finally block destroys the object whatever happens.
                go = FogFx.Create(far, 6f, 20f);
                ParticleSystem ps = go.GetComponent<ParticleSystem>();
                ParticleSystem.Particle[] buf = new ParticleSystem.Particle[ps.main.maxParticles];
                int n = ps.GetParticles(buf);
                particles = n;
                if (n == 0) return 999f;
                Vector3 s = Vector3.zero;
                for (int i = 0; i < n; i++) s += buf[i].position;
                // Subtracting the centre gives the mean offset, and only its horizontal length is
                // returned, so an upward dome still scores near 0 when it is centred.
                Vector3 mean = s / n - far;
                mean.y = 0f;
                return mean.magnitude;
            }
            catch (System.Exception ex) { MagiaLog.Site("MagiaFogCloud.VisualCenterOffset", ex); return 999f; }
            finally { if (go != null) Object.Destroy(go); }
        }
    }
}
