/*
 * Draws four expanding, flattened, translucent sphere shells and bursts of spark billboards around
 * a fixed center point, all driven by the age value passed to Tick. EnsureShared builds one
 * unit-sphere mesh, an additive material, a spark material and a round dot texture the first time
 * an instance is constructed, and every later instance reuses them. The constructor clones the
 * sphere into one dynamic mesh per shell, each with its own vertex-color array, and sets up a
 * world-space particle system that only emits when Burst calls it. On each Tick, MagiaPozoga
 * supplies each shell's start time, progress, alpha and radius; Tick scales and toggles the
 * shells, fires each shell's burst once, and repaints vertex colors at most about every 33 ms.
 */
using Jotunn.Managers;
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace MagiaRuniczna
{
    internal sealed class MagiaPozogaWaves
    {
        /// <summary>
        /// Ring and segment counts of the sphere grid, which gives (10+1)*(22+1) = 253 vertices and
        /// 10*22*6 = 1320 triangle indices.
        /// </summary>
        private const int Lat = 10;
        private const int Lon = 22;
        /// <summary>
        /// Sparks emitted per shell burst, so four bursts give 280, within the particle system's
        /// limit of 360.
        /// </summary>
        private const int BubblesPerWave = 70;

        /// <summary>
        /// Built once by EnsureShared and shared by all instances. On a unit sphere each normal
        /// equals its vertex position, so s_normals also serves as the vertex array.
        /// </summary>
        private static Mesh s_sphere;
        private static Vector3[] s_normals;
        private static Material s_addMat;
        private static Material s_dotMat;
        private static Texture2D s_dot;

        /// <summary>
        /// The fixed shell count of four drives every loop. _burst records, per index, that Burst
        /// has already run, so each shell emits only once.
        /// </summary>
        private readonly Shell[] _shells = new Shell[4];
        private bool[] _burst = new bool[4];
        private ParticleSystem _ps;
        private readonly Vector3 _center;
        private readonly float _wave;
        private readonly float _waveSecs;
        /// <summary>
        /// Time.time before which Recolor is skipped.
        /// </summary>
        private float _nextColors;
        /// <summary>
        /// Increased each time a shell renderer switches from hidden to shown.
        /// </summary>
        internal int Shown;

        private static void EnsureShared()
        {
            // A non-null mesh marks the shared work as done. The materials can still be null if no
            // shader was found, so callers check s_addMat as well.
            if (s_sphere != null) return;
            s_normals = new Vector3[(Lat + 1) * (Lon + 1)];
            int idx = 0;
            for (int i = 0; i <= Lat; i++)
            {
                // phi runs from 0 at the top pole (y = 1) to pi at the bottom (y = -1). In the
                // inner loop, j = Lon repeats the j = 0 position, which closes the seam.
                float phi = Mathf.PI * i / Lat;
                float cosPhi = Mathf.Cos(phi);
                float sinPhi = Mathf.Sin(phi);
                for (int j = 0; j <= Lon; j++)
                {
                    float th = 2f * Mathf.PI * j / Lon;
                    s_normals[idx++] = new Vector3(sinPhi * Mathf.Cos(th), cosPhi, sinPhi * Mathf.Sin(th));
                }
            }
            int[] tris = new int[Lat * Lon * 6];
            idx = 0;
            for (int i = 0; i < Lat; i++)
            {
                for (int j = 0; j < Lon; j++)
                {
                    // a is the vertex at ring i, column j, and b is the same column on the next
                    // ring. The two triangles fill the quad between them.
                    int a = i * (Lon + 1) + j;
                    int b = a + Lon + 1;
                    tris[idx++] = a; tris[idx++] = b; tris[idx++] = a + 1;
                    tris[idx++] = a + 1; tris[idx++] = b; tris[idx++] = b + 1;
                }
            }
            s_sphere = new Mesh { name = "MR_PozogaSfera" };
            s_sphere.vertices = s_normals;
            s_sphere.normals = s_normals;
            s_sphere.triangles = tris;
            // A box of size 2.2 covers the unit sphere's diameter of 2 with some margin.
            s_sphere.bounds = new Bounds(Vector3.zero, Vector3.one * 2.2f);

            string w;
            // Tries the additive particle shaders first and then the fallback. If all of them
            // fail, no materials or dot texture are made.
            Shader sh = Shader.Find("Legacy Shaders/Particles/Additive")
                        ?? Shader.Find("Particles/Additive")
                        ?? FxUtil.FindTransparentShader(out w);
            if (sh == null) return;
            // Queues 3012 and 3013 draw the shells before the sparks in the transparent pass.
            s_addMat = new Material(sh) { name = "MR_PozogaBanka", hideFlags = HideFlags.HideAndDontSave, renderQueue = 3012 };
            if (s_addMat.HasProperty("_MainTex")) s_addMat.mainTexture = Texture2D.whiteTexture;
            // Both materials share this neutral tint. The visible color comes from the shell
            // vertex colors and from the particle color gradient.
            FxUtil.SetMatColor(s_addMat, new Color(0.5f, 0.5f, 0.5f, 0.5f));

            s_dot = MakeDot();
            s_dotMat = new Material(sh) { name = "MR_PozogaIskra", hideFlags = HideFlags.HideAndDontSave, renderQueue = 3013 };
            if (s_dotMat.HasProperty("_MainTex")) s_dotMat.mainTexture = s_dot;
            FxUtil.SetMatColor(s_dotMat, new Color(0.5f, 0.5f, 0.5f, 0.5f));
        }

        /// <summary>
        /// Builds a 32x32 white texture whose alpha alone forms a soft disc with a brighter ring
        /// near its edge.
        /// </summary>
        private static Texture2D MakeDot()
        {
            const int D = 32;
            var t = new Texture2D(D, D, TextureFormat.RGBA32, false) { name = "MR_PozogaBabel" };
            t.wrapMode = TextureWrapMode.Clamp;
            var cols = new Color32[D * D];
            for (int y = 0; y < D; y++)
                for (int x = 0; x < D; x++)
                {
                    // fx and fy are pixel-center offsets in the range -0.5 to 0.5, so r is 0 at
                    // the center and 1 at the inscribed circle.
                    float fx = (x + 0.5f) / D - 0.5f;
                    float fy = (y + 0.5f) / D - 0.5f;
                    float r = Mathf.Sqrt(fx * fx + fy * fy) * 2f;

                    float kulka = Mathf.Clamp01(1f - r);
                    // Smoothstep, which softens the falloff of the disc.
                    kulka = kulka * kulka * (3f - 2f * kulka);
                    // świetlista obwódka przy krawędzi
                    float rym = Mathf.Clamp01(1f - Mathf.Abs(r - 0.78f) / 0.18f) * 0.55f;
                    // At r = 0 alpha is 0.8, because the ring adds nothing there. At r = 0.78,
                    // kulka is 0.22, which smooths to about 0.124; that gives 0.099 + 0.55 ≈ 0.65.
                    float a = Mathf.Clamp01(kulka * 0.8f + rym);
                    cols[y * D + x] = new Color(1f, 1f, 1f, a);
                }
            t.SetPixels32(cols);
            t.Apply(false, false);
            return t;
        }

        internal MagiaPozogaWaves(Transform parent, Vector3 center, float wave, float waveSecs)
        {
            _center = center;
            _wave = wave;
            _waveSecs = waveSecs;
            EnsureShared();
            // If the shared build failed, the instance has no shells and no particle system: Tick
            // returns at once and ShellCount returns 0.
            if (s_addMat == null || s_sphere == null) return;

            for (int i = 0; i < _shells.Length; i++)
            {
                var go = new GameObject("fala" + i);
                go.transform.SetParent(parent, false);
                go.transform.position = center;
                // Zero scale keeps the shell invisible until Tick sizes it.
                go.transform.localScale = Vector3.zero;
                var mf = go.AddComponent<MeshFilter>();
                // Each shell needs its own mesh because its vertex colors differ from the others.
                // MarkDynamic suits colors that are rewritten many times per second.
                var m = new Mesh { name = "MR_PozogaFala" };
                m.MarkDynamic();
                m.vertices = s_normals;
                m.normals = s_normals;
                m.triangles = s_sphere.triangles;
                m.bounds = new Bounds(Vector3.zero, Vector3.one * 2.2f);
                // All colors start fully transparent. The array is kept in Shell and reused by
                // Recolor, so no array is allocated per frame.
                var cols = new Color32[s_normals.Length];
                m.colors32 = cols;
                mf.sharedMesh = m;
                var mr = go.AddComponent<MeshRenderer>();
                mr.sharedMaterial = s_addMat;
                mr.shadowCastingMode = ShadowCastingMode.Off;
                mr.receiveShadows = false;
                mr.enabled = false;
                // The seeds come to 3.1, 10.8, 18.5 and 26.2, which shift the noise so shells
                // don't look alike.
                _shells[i] = new Shell { T = go.transform, M = m, Cols = cols, R = mr, Seed = 3.1f + i * 7.7f };
            }

            var psGo = new GameObject("babelki");
            psGo.transform.SetParent(parent, false);
            _ps = MagiaGraphics.Track(psGo.AddComponent<ParticleSystem>());
            var main = _ps.main;
            main.playOnAwake = false;
            main.loop = false;
            // With world space, sparks already emitted stay where they started even if the parent
            // moves.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 360;
            main.startLifetime = 1.6f;
            main.startSpeed = 0f;          // prędkości nadajemy wektorami przy emisji
            main.startSize = 2f;
            main.gravityModifier = 0f;
            var emission = _ps.emission;
            // With emission and shape turned off, particles appear only through Emit in Burst.
            emission.enabled = false;
            var shape = _ps.shape;
            shape.enabled = false;
            var col = _ps.colorOverLifetime;
            col.enabled = true;
            var grad = new Gradient();
            // pomarańcz -> czerwień, żar z domeny studzi się
            grad.SetKeys(
                new[] { new GradientColorKey(new Color(1f, 0.85f, 0.45f), 0f), new GradientColorKey(new Color(1f, 0.45f, 0.10f), 0.5f), new GradientColorKey(new Color(0.8f, 0.12f, 0.05f), 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.9f, 0.12f), new GradientAlphaKey(0.55f, 0.6f), new GradientAlphaKey(0f, 1f) });
            col.color = new ParticleSystem.MinMaxGradient(grad);
            var ss = _ps.sizeOverLifetime;
            ss.enabled = true;
            // The size multiplier is 0.35 at birth, 1 at 30% of the lifetime and 1.5 at death.
            ss.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0f, 0.35f), new Keyframe(0.3f, 1f), new Keyframe(1f, 1.5f)));
            // lekki szum turbulencji, żeby babelki nie leciały równolegle
            var noise = _ps.noise;
            noise.enabled = true;
            noise.strength = 3.5f;
            noise.frequency = 0.35f;
            noise.scrollSpeed = 0.9f;
            noise.damping = false;
            noise.quality = ParticleSystemNoiseQuality.Low;
            var r = psGo.GetComponent<ParticleSystemRenderer>();
            r.renderMode = ParticleSystemRenderMode.Billboard;
            r.sharedMaterial = s_dotMat;
            // Limits each spark to 12% of the screen, which caps large sparks when the camera is
            // close.
            r.maxParticleSize = 0.12f;
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;
            // Play starts the system so that emitted particles are simulated. Because loop and
            // emission are off, nothing is produced on its own.
            _ps.Play();
        }

        private void Burst(int i)
        {
            if (_ps == null) return;
            // The fixed seed for each index makes every shell's spark pattern repeat identically
            // each time, while the patterns differ between shells.
            var rnd = new System.Random(1309 + i * 17);
            for (int k = 0; k < BubblesPerWave; k++)
            {
                float az = (float)(rnd.NextDouble() * Math.PI * 2.0);
                // Outward speed is 35% to 78% of _wave.
                float speed = Mathf.Lerp(_wave * 0.35f, _wave * 0.78f, (float)rnd.NextDouble());
                // Multiplying two uniform values skews the result low, so most sparks rise slowly.
                // For example, 0.5 * 0.5 gives an upward speed of 3.
                float up = Mathf.Lerp(1f, 9f, (float)rnd.NextDouble() * (float)rnd.NextDouble());
                var ep = new ParticleSystem.EmitParams();
                float off = (float)rnd.NextDouble() * 3f;
                // Sparks start on a disc of radius 0 to 3 around the center, 0.8 to 2.3 units up,
                // and move outward along the same azimuth.
                ep.position = _center + new Vector3(Mathf.Cos(az) * off, 0.8f + (float)rnd.NextDouble() * 1.5f, Mathf.Sin(az) * off);
                ep.velocity = new Vector3(Mathf.Cos(az) * speed, up, Mathf.Sin(az) * speed);
                ep.startLifetime = Mathf.Lerp(1.2f, 1.9f, (float)rnd.NextDouble());
                ep.startSize = Mathf.Lerp(1.2f, 4.2f, (float)rnd.NextDouble());
                _ps.Emit(ep, 1);
            }
        }

        /// <summary>
        /// end multiplies every shell's alpha, so an end of 0 hides all shells.
        /// </summary>
        internal void Tick(float age, float end)
        {
            if (s_addMat == null) return;
            bool recolor = Time.time >= _nextColors;
            if (recolor) _nextColors = Time.time + 0.033f;           // ~30 Hz wystarcza
            // The camera position falls back to the center if no camera is found or if the lookup
            // throws.
            Vector3 cam = _center;
            try
            {
                var g = GameCamera.instance;
                if (g != null) cam = g.transform.position;
                else if (Camera.main != null) cam = Camera.main.transform.position;
            }
            catch (Exception e) { MagiaLog.Site("MagiaPozogaWaves.Cam", e); }

            for (int i = 0; i < _shells.Length; i++)
            {
                var s = _shells[i];
                if (s == null) continue;
                // The burst fires on the first Tick at which age reaches the shell's start, even
                // if earlier frames were skipped.
                if (!_burst[i] && age >= MagiaPozoga.WaveStart(i))
                {
                    _burst[i] = true;
                    Burst(i);
                }
                float f = MagiaPozoga.WaveProgress(i, age, _waveSecs);
                float a = MagiaPozoga.BubbleAlpha(f) * end;
                // Shells that are almost transparent are hidden, and their scale and colors are
                // left untouched.
                if (a <= 0.003f)
                {
                    if (s.R.enabled) s.R.enabled = false;
                    continue;
                }
                // The minimum radius is 0.5. The y scale of 0.55 flattens the sphere into a dome.
                float r = Mathf.Max(0.5f, MagiaPozoga.BubbleRadius(f, _wave));
                s.T.localScale = new Vector3(r, r * 0.55f, r);
                if (!s.R.enabled)
                {
                    s.R.enabled = true;
                    Shown++;
                }
                // A newly shown shell keeps its previous colors, which are fully transparent at
                // first, until the next throttled pass.
                if (!recolor) continue;
                Recolor(s, cam, r, a, age, f);
            }
        }

        private void Recolor(Shell s, Vector3 cam, float r, float a, float age, float f)
        {
            var n = s_normals;
            float dist = (cam - _center).magnitude;
            // camLum is 0.3 while the camera is within 0.7r of the center and rises to 1 at 1.05r.
            // For example, r = 10 and dist = 8.75 give 0.65.
            float camLum = Mathf.Lerp(0.3f, 1f, Mathf.InverseLerp(r * 0.7f, r * 1.05f, dist));
            float t = age * 1.6f;
            for (int i = 0; i < n.Length; i++)
            {
                var u = n[i];
                // This matches the shell's scaling about _center, so the view vector is measured
                // from the vertex's actual place in the world.
                var wold = _center + new Vector3(u.x * r, u.y * r * 0.55f, u.z * r);
                var v = cam - wold;
                float vl = v.magnitude;
                // fres is the absolute cosine between the unit normal and the view direction: 1
                // facing the camera and 0 at the silhouette. rim brightens the silhouette.
                float fres = vl > 0.0001f ? Mathf.Abs((u.x * v.x + u.y * v.y + u.z * v.z) / vl) : 1f;
                float rim = Mathf.Pow(1f - fres, 1.8f);

                // Kolor siedzi w kulistych obłokach szumu zależnych od obrotu kuli i czasu;
                // żar wchodzi z głębi i wysycha przy krawędzi.
                float ang = t * 0.7f + u.y * 1.4f + s.Seed;
                float cs = Mathf.Cos(ang), sn = Mathf.Sin(ang);
                // Rotates the point about the y axis by an angle that grows with time and height,
                // so the noise pattern swirls and twists.
                float wx = u.x * cs - u.z * sn, wz = u.x * sn + u.z * cs;
                float n1 = Mathf.PerlinNoise(wx * 2.6f + s.Seed, wz * 2.6f + u.y * 2.2f - t * 0.9f);
                float n2 = Mathf.PerlinNoise(wx * 6.1f + 3f, wz * 6.1f - u.y * 4f + t * 1.7f);
                // For example, n1 = n2 = 0.5 gives (0.325 + 0.25 - 0.38) * 2.4 ≈ 0.47.
                float cloud = Mathf.Clamp01((n1 * 0.65f + n2 * 0.5f - 0.38f) * 2.4f);
                float deep = Mathf.Clamp01((u.y + 0.12f) * 3.2f);          // kula obcięta u podstawy
                float b = (0.05f + 0.5f * rim + 0.34f * cloud) * deep;
                // The (1 - f) term keeps the shell brighter early in its progress.
                float lum = Mathf.Clamp01(cloud * 0.8f + rim * 0.3f + (1f - f) * 0.25f);
                b = b * a * camLum;
                // paleta żaru, nie żółć - na zimnej ziemi ma być widać że to ogień
                s.Cols[i] = new Color32(
                    (byte)(255f * Mathf.Lerp(0.55f, 1f, lum)),
                    (byte)(255f * Mathf.Lerp(0.10f, 0.78f, lum * lum)),
                    (byte)(255f * Mathf.Lerp(0.02f, 0.28f, lum * lum * lum)),
                    (byte)(255f * Mathf.Clamp01(b)));
            }
            // Unity meshes copy the color array, so the array must be assigned again after every
            // change.
            s.M.colors32 = s.Cols;
        }

        /// <summary>
        /// Returns 4 when the shells were built and 0 when shared setup failed.
        /// </summary>
        internal int ShellCount()
        {
            int c = 0;
            for (int i = 0; i < _shells.Length; i++) if (_shells[i] != null) c++;
            return c;
        }

        /// <summary>
        /// Holds one shell's transform, its own mesh, the reused color buffer, its renderer and its
        /// noise seed.
        /// </summary>
        private sealed class Shell
        {
            public Transform T;
            public Mesh M;
            public Color32[] Cols;
            public MeshRenderer R;
            public float Seed;
        }
    }
}
