/*
 * Builds and animates a set of glowing ribbons with a particle haze and a glowing disc under a
 * model. Ensure creates or reuses a host child holding three ribbon pairs (a thin core and a wider
 * halo per index), two particle clouds and a flat glow quad, and seeds the ribbon paths at a fixed
 * time. Tick then finds those children by name on each call, rewrites their paths and widths, and
 * retints them from one brightness value. The two methods share only the child names, the colour
 * table and two lazily built cached textures, and Tick rebuilds the host through Ensure if it is
 * missing.
 */
using System;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// 943 — nici na stole, jak na ekranie. Trzy nici jak wstęgi (serce materiału + miękka
    /// mgła halo wokół, w tonie z ikoną: ludzie blado-niebieska, stwory zielona, duchy
    /// bursztynowo-ciepła), każda lewituje po swojej orbicie i faluje. Materiały Additive
    /// (jasne na ciemnym sklepieniu), bez własnego światła.
    ///
    /// Wstęgi budujemy sami — LineRenderer z MATERIAŁEM jasnym i GRADIENTEM alfy.
    /// Pod nimi poświata blatu (miękki dysk), wokół mgła i iskierki.
    /// </summary>
    internal static class MagiaNornThreads943
    {
        /// <summary>
        /// Ensure and Tick both locate the host under this name, so it must match in both places.
        /// </summary>
        internal const string HostName = "MR_StolNornNici943";
        /// <summary>
        /// Each ribbon gets Segs + 1 = 65 points from u = 0 to u = 1; the value is also reused as
        /// the 64×64 size of the disc texture.
        /// </summary>
        private const int Segs = 64;
        private const string FloorGlowName = "zarBlat";

        /// <summary>
        /// Lazily built by Soft and SoftDisc and never cleared here, so every later material reuses
        /// the same two textures.
        /// </summary>
        private static Texture2D s_soft;
        private static Texture2D s_disc;

        /// <summary>
        /// Base tint per ribbon index 0 to 2; the loops in Ensure and Tick run i from 0 to 2, so
        /// another thread needs another entry here.
        /// </summary>
        private static readonly Color[] Col = new Color[]
        {
            new Color(0.50f, 0.78f, 1.00f),
            new Color(0.50f, 1.00f, 0.58f),
            new Color(1.00f, 0.78f, 0.38f),
        };

        /// <summary>
        /// Can be called repeatedly: each child is looked up before it is created, and renderer,
        /// material and particle settings are reapplied to whatever already exists. forIcon only
        /// widens the initial ribbon width by 1.35.
        /// </summary>
        internal static void Ensure(Transform model, bool forIcon = false)
        {
            if (model == null) return;
            try
            {
                Transform host = model.Find(HostName);
                if (host == null)
                {
                    var go = new GameObject(HostName) { layer = model.gameObject.layer };
                    go.transform.SetParent(model, false);
                    host = go.transform;
                }
                for (int i = 0; i < 3; i++)
                {
                    // Core nitN and halo zarN share index i, so they share a colour and a path;
                    // only width, alpha and render queue differ.
                    SetupRibbon(Child(host, "nit" + i), i, halo: false, forIcon: forIcon);
                    SetupRibbon(Child(host, "zar" + i), i, halo: true, forIcon: forIcon);
                    // Seeds the paths at time 0.6 so the ribbons have their shape before the first
                    // Tick; the Find cannot miss because Child just returned these objects.
                    WritePath(host.Find("nit" + i).GetComponent<LineRenderer>(), i, 0.6f);
                    WritePath(host.Find("zar" + i).GetComponent<LineRenderer>(), i, 0.6f);
                }
                // The haze is slow, faint and large: speed 0.10, at most 12 particles, alpha 0.16,
                // size 0.06.
                EnsureCloud(host, "mgla", 0.10f, 12,
                    new Color(0.70f, 0.80f, 0.90f, 0.16f), 0.06f);
                // Sparks are faster, brighter and much smaller than the haze; Tick later overrides
                // both emission rates.
                EnsureCloud(host, "iskry", 0.28f, 10,
                    new Color(0.95f, 0.92f, 0.72f, 0.70f), 0.018f);
                EnsureFloorGlow(host);
            }
            catch (Exception e) { MagiaLog.Site("Norn943.NiciBuild", e); }
        }

        /// <summary>Wstęgi falują i jaśnieją ze żarem pola, iskierki — rate kroczy ze żarem
        /// pola; poświata blatu pulsuje razem z nimi.</summary>
        internal static void Tick(Transform model, float glowK, bool charging, float pulse)
        {
            if (model == null) return;
            try
            {
                Transform host = model.Find(HostName);
                // A missing host is rebuilt through Ensure with forIcon false and updated in the
                // same call; a second failed lookup ends the call.
                if (host == null) { Ensure(model); host = model.Find(HostName); if (host == null) return; }

                // Animation time runs at 0.7 of game time while charging and 0.32 otherwise, so
                // the waves move about 2.2 times faster during a charge.
                float time = Time.time * (charging ? 0.7f : 0.32f);
                // Example: glowK 0.5 and pulse 0 give 0.35 + 0.275 = 0.625; glowK 1 with pulse
                // 0.25 reaches the clamp at 1. While charging the value is at least 0.7.
                float bright = Mathf.Clamp01(0.35f + 0.55f * glowK + 0.4f * pulse);
                if (charging) bright = Mathf.Max(bright, 0.7f);

                // Core width before the taper: bright 0 gives 0.0108 and bright 1 gives 0.015, and
                // halos get 2.8 times this. This replaces the width SetupRibbon set, including its
                // icon factor.
                float mid = 0.012f * (0.9f + 0.35f * bright);
                for (int i = 0; i < 3; i++)
                {
                    Transform t = host.Find("nit" + i);
                    Transform z = host.Find("zar" + i);
                    LineRenderer lr = t != null ? t.GetComponent<LineRenderer>() : null;
                    LineRenderer zr = z != null ? z.GetComponent<LineRenderer>() : null;
                    if (lr != null)
                    {
                        WritePath(lr, i, time);
                        ApplyWidth(lr, mid);
                        // Core alpha runs from 0.45 at bright 0 to 0.95 at bright 1.
                        Tint(lr, Col[i], Mathf.Clamp01(0.45f + 0.50f * bright), bright);
                    }
                    if (zr != null)
                    {
                        WritePath(zr, i, time);
                        ApplyWidth(zr, mid * 2.8f);
                        // Halo alpha stays faint, from 0.14 at bright 0 to 0.30 at bright 1.
                        Tint(zr, Col[i], 0.14f + 0.16f * bright, bright);
                    }
                }
                // The haze rate input spans 0.25 to 0.80; PulseCloud multiplies it by 6, so bright
                // 0.625 gives about 3.6 particles per second.
                PulseCloud(host, "mgla", 0.25f + 0.55f * bright, charging);
                // Sparks jump to 0.8 + pulse while charging or when pulse exceeds 0.15, and
                // otherwise follow glowK alone; charging with pulse 0.5 gives 1.3 × 6 = 7.8 per
                // second.
                PulseCloud(host, "iskry", (charging || pulse > 0.15f) ? (0.8f + pulse) : (0.20f + 0.35f * glowK), charging);
                // Floor glow alpha runs from 0.22 to 0.50 over the brightness range, which stays
                // inside the 0.1–0.55 clamp in PulseFloorGlow.
                PulseFloorGlow(host, 0.22f + 0.28f * bright);
            }
            catch (Exception e) { MagiaLog.Site("Norn943.NiciTick", e); }
        }

        // --- budowa ---

        private static Transform Child(Transform host, string name)
        {
            // Looking the child up first is what keeps repeated Ensure calls from duplicating
            // objects.
            Transform t = host.Find(name);
            if (t != null) return t;
            var go = new GameObject(name) { layer = host.gameObject.layer };
            go.transform.SetParent(host, false);
            return go.transform;
        }

        private static void SetupRibbon(Transform t, int i, bool halo, bool forIcon)
        {
            var lr = t.GetComponent<LineRenderer>();
            if (lr == null) lr = t.gameObject.AddComponent<LineRenderer>();
            // The points are local, so the ribbons move with the model. View alignment keeps the
            // strip facing the camera, and Stretch maps the soft texture once along the whole
            // length.
            lr.useWorldSpace = false;
            lr.loop = false;
            lr.positionCount = Segs + 1;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lr.receiveShadows = false;
            lr.numCapVertices = 3;
            lr.numCornerVertices = 2;
            lr.alignment = LineAlignment.View;
            lr.textureMode = LineTextureMode.Stretch;
            lr.widthMultiplier = 1f;
            lr.generateLightingData = false;

            // If no material can be made, the renderer keeps the material it already had.
            Material m = RibbonMat(i, halo);
            if (m != null) lr.sharedMaterial = m;
            lr.enabled = true;
            ApplyWidth(lr, 0.012f * (halo ? 2.8f : 1f) * (forIcon ? 1.35f : 1f));
        }

        private static void ApplyWidth(LineRenderer lr, float mid)
        {
            // Taper profile: the width rises from 0 to full at 18% of the length, bulges to 1.05
            // at the middle, holds full to 82% and returns to 0. The ±1.6 end tangents make the
            // ends rise steeply instead of flat; mid scales the whole curve.
            var curve = new AnimationCurve();
            curve.AddKey(new Keyframe(0f, 0f, 0f, 1.6f));
            curve.AddKey(new Keyframe(0.18f, 1f, 0f, 0f));
            curve.AddKey(new Keyframe(0.50f, 1.05f, 0f, 0f));
            curve.AddKey(new Keyframe(0.82f, 1f, 0f, 0f));
            curve.AddKey(new Keyframe(1f, 0f, -1.6f, 0f));
            lr.widthCurve = curve;
            lr.widthMultiplier = mid;
        }

        private static void WritePath(LineRenderer lr, int i, float time)
        {
            // The point count is restored before writing, in case something changed it. Each point
            // is ThreadPoint at u = s/64, so the ends are exactly u = 0 and u = 1.
            if (lr.positionCount != Segs + 1) lr.positionCount = Segs + 1;
            for (int s = 0; s <= Segs; s++)
            {
                float u = s / (float)Segs;
                MagiaNorn943Rules.ThreadPoint(i, u, time, out float x, out float y, out float z);
                lr.SetPosition(s, new Vector3(x, y, z));
            }
        }

        /// <summary>Ton + intensywność: gradient alfy żywszy od środka (bez szarógo
        /// rąbka), żar podbija jasność, alfa ze stanem.</summary>
        private static void Tint(LineRenderer lr, Color c, float a, float k)
        {
            // br lifts the colour from 0.85 at k 0 to 1.10 at k 1, so bright channels can go above
            // 1.
            float br = 0.85f + 0.25f * k;
            var mid = new Color(c.r * br, c.g * br, c.b * br, a);
            var edge = new Color(c.r * br, c.g * br, c.b * br, a * 0.15f);
            lr.startColor = edge;
            lr.endColor = edge;
            var g = new Gradient();
            // Alpha fades in over the first 18% and out over the last 18%, the same points where
            // the width curve reaches full, so the ends vanish in both width and opacity.
            g.SetKeys(
                new[] { new GradientColorKey(mid, 0f), new GradientColorKey(mid, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(a, 0.18f), new GradientAlphaKey(a, 0.82f), new GradientAlphaKey(0f, 1f) });
            lr.colorGradient = g;
            if (lr.sharedMaterial != null) MagiaWorldFx.SetTint(lr.sharedMaterial, mid);
        }

        private static Material RibbonMat(int i, bool halo)
        {
            try
            {
                Color c = Col[i];
                // Falls back to a vertex-coloured material when the textured one is null; if both
                // are null, null goes back to SetupRibbon.
                Material m = MagiaWorldFx.Textured(Soft(),
                    new Color(c.r, c.g, c.b, halo ? 0.22f : 0.85f));
                if (m == null) m = MagiaWorldFx.VertexColored(new Color(c.r, c.g, c.b, halo ? 0.22f : 0.85f));
                if (m == null) return null;
                m.name = halo ? "MR_StolNornNitZar" + i : "MR_StolNornNit" + i;
                // Halos at queue 3100 are drawn after the cores at 3050, and the floor glow at
                // 3040 is drawn before both.
                m.renderQueue = halo ? 3100 : 3050;
                // SrcAlpha and One blend factors add the colour onto what is behind it, and with
                // depth writes off, overlapping ribbons do not hide each other; HasProperty skips
                // shaders that lack these properties.
                if (m.HasProperty("_SrcBlend")) m.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
                if (m.HasProperty("_DstBlend")) m.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.One);
                if (m.HasProperty("_ZWrite")) m.SetInt("_ZWrite", 0);
                return m;
            }
            catch (Exception e) { MagiaLog.Site("Norn943.NiciMat", e); return null; }
        }

        private static Texture2D Soft()
        {
            if (s_soft != null) return s_soft;
            // The alpha is a gaussian along y only and constant along x; on a stretched ribbon, y
            // runs across the width, giving a bright centre and soft edges.
            var tex = new Texture2D(16, 16, TextureFormat.RGBA32, false) { name = "MR_StolNornWstega" };
            tex.wrapMode = TextureWrapMode.Clamp;   // Repeat brzegu = szew
            tex.filterMode = FilterMode.Bilinear;
            s_soft = tex;
            for (int y = 0; y < 16; y++)
                for (int x = 0; x < 16; x++)
                {
                    // dy spans about ±2.53: row 7 gives dy −0.17 and alpha 0.97, while row 0 gives
                    // alpha about 0.002.
                    float dy = ((y + 0.5f) / 16f - 0.5f) * 5.4f;
                    float a = Mathf.Exp(-Mathf.Pow(dy, 2f));
                    tex.SetPixel(x, y, new Color(1f, 1f, 1f, a));
                }
            tex.Apply(false, false);
            return tex;
        }

        // --- mgła i iskierki ---

        private static void EnsureCloud(Transform host, string name, float speed, int max, Color col, float size)
        {
            Transform t = host.Find(name);
            if (t == null)
            {
                var go = new GameObject(name) { layer = host.gameObject.layer };
                go.transform.SetParent(host, false);
                // The thread-heart height is set only at creation; a reused object keeps its
                // position, while all particle settings below are rewritten on each call.
                go.transform.localPosition = new Vector3(0f, MagiaNorn943Rules.ThreadHeartY, 0f);
                t = go.transform;
            }
            var ps = t.GetComponent<ParticleSystem>();
            if (ps == null) ps = t.gameObject.AddComponent<ParticleSystem>();

            var main = ps.main;
            main.loop = true;
            main.playOnAwake = true;
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            // This caps the particle count whatever rate Tick later asks for: 12 for the haze and
            // 10 for the sparks.
            main.maxParticles = max;
            main.startLifetime = 2.4f;
            main.startSpeed = speed;
            main.startSize = size;
            main.startColor = col;
            // A small negative gravity makes particles drift slowly upward over their 2.4 s life.
            main.gravityModifier = -0.015f;

            var emission = ps.emission;
            // The starting rate is 35% of the cap (4.2/s for the haze, 3.5/s for the sparks) until
            // the first PulseCloud replaces it.
            emission.rateOverTime = max * 0.35f;

            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Hemisphere;
            shape.radius = 0.35f;

            var col2 = ps.colorOverLifetime;
            col2.enabled = true;
            var g = new Gradient();
            g.SetKeys(
                new[] { new GradientColorKey(col, 0f), new GradientColorKey(col, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(col.a, 0.3f), new GradientAlphaKey(0f, 1f) });
            col2.color = g;

            var pr = t.GetComponent<ParticleSystemRenderer>();
            if (pr != null)
            {
                pr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                pr.receiveShadows = false;
                try
                {
                    Material m = MagiaWorldFx.Textured(Soft(), col);
                    if (m == null) m = MagiaWorldFx.VertexColored(col);
                    if (m != null)
                    {
                        m.name = "MR_StolNorn" + name;
                        pr.sharedMaterial = m;
                    }
                }
                catch (Exception e) { MagiaLog.Site("Norn943.NiciCloud", e); }
            }
            if (!ps.isPlaying) ps.Play();
        }

        private static void PulseCloud(Transform host, string name, float rate, bool charging)
        {
            Transform t = host.Find(name);
            ParticleSystem ps = t != null ? t.GetComponent<ParticleSystem>() : null;
            if (ps == null) return;
            var emission = ps.emission;
            // rate × 6 is clamped to 0.6–18 per second: 0.2 gives 1.2, and 4 hits the 18 ceiling.
            emission.rateOverTime = Mathf.Clamp(rate * 6f, 0.6f, 18f);
            var main = ps.main;
            // Particles simulate at speed 1.05 while charging and are slowed to 0.65 otherwise.
            main.simulationSpeed = charging ? 1.05f : 0.65f;
            if (!ps.isPlaying) ps.Play();
        }

        // --- poświata blatu ---

        private static void EnsureFloorGlow(Transform host)
        {
            Transform t = Child(host, FloorGlowName);
            // The height is fixed and reapplied on each call. The 90° turn about X lays the XY
            // quad flat with its −Z normals facing up, and scale 1.7 makes it 1.7 × 1.7 units.
            t.localPosition = new Vector3(0f, 1.212f, 0f);
            t.localRotation = Quaternion.Euler(90f, 0f, 0f);
            t.localScale = new Vector3(1.7f, 1.7f, 1f);

            var mf = t.GetComponent<MeshFilter>();
            if (mf == null) mf = t.gameObject.AddComponent<MeshFilter>();
            // The mesh is built once per object, and an existing mesh is kept.
            if (mf.sharedMesh == null) mf.sharedMesh = Quad();

            var mr = t.GetComponent<MeshRenderer>();
            if (mr == null) mr = t.gameObject.AddComponent<MeshRenderer>();
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            mr.enabled = true;

            try
            {
                // The RGB matches PulseFloorGlow, so later pulses change only the alpha.
                var c = new Color(0.70f, 0.82f, 0.95f, 0.28f);
                Material m = MagiaWorldFx.Textured(SoftDisc(), c);
                if (m == null) m = MagiaWorldFx.VertexColored(c);
                if (m != null)
                {
                    m.name = "MR_StolNornZarBlat";
                    m.renderQueue = 3040;
                    if (m.HasProperty("_SrcBlend")) m.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
                    if (m.HasProperty("_DstBlend")) m.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.One);
                    if (m.HasProperty("_ZWrite")) m.SetInt("_ZWrite", 0);
                    mr.sharedMaterial = m;
                }
            }
            catch (Exception e) { MagiaLog.Site("Norn943.ZarBlat", e); }
        }

        private static void PulseFloorGlow(Transform host, float a)
        {
            Transform t = host.Find(FloorGlowName);
            if (t == null) return;
            var mr = t.GetComponent<MeshRenderer>();
            if (mr == null || mr.sharedMaterial == null) return;
            // The clamp keeps alpha between 0.1 and 0.55 whatever the caller passes.
            MagiaWorldFx.SetTint(mr.sharedMaterial, new Color(0.70f, 0.82f, 0.95f, Mathf.Clamp(a, 0.1f, 0.55f)));
        }

        private static Mesh Quad()
        {
            // A unit quad centred on the origin in the XY plane, with UV 0–1 across it; its two
            // triangles share vertices 0 and 2.
            var mesh = new Mesh { name = "MR_StolNornZarBlatQuad" };
            mesh.vertices = new[]
            {
                new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f),
                new Vector3(0.5f, 0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f),
            };
            mesh.uv = new[]
            {
                new Vector2(0f, 0f), new Vector2(1f, 0f),
                new Vector2(1f, 1f), new Vector2(0f, 1f),
            };
            mesh.normals = new[] { Vector3.back, Vector3.back, Vector3.back, Vector3.back };
            mesh.triangles = new[] { 0, 1, 2, 0, 2, 3 };
            return mesh;
        }

        private static Texture2D SoftDisc()
        {
            if (s_disc != null) return s_disc;
            var tex = new Texture2D(Segs, Segs, TextureFormat.RGBA32, false) { name = "MR_StolNornZarBlatTex" };
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            s_disc = tex;
            // 31.5 puts the centre between pixels 31 and 32, so dx and dy reach ±1 at the
            // outermost pixel centres.
            float half = 31.5f;
            for (int y = 0; y < Segs; y++)
                for (int x = 0; x < Segs; x++)
                {
                    float dx = (x - half) / half;
                    float dy = (y - half) / half;
                    float r2 = dx * dx + dy * dy;
                    // Gaussian falloff: about 1 at the centre, 0.39 at r2 0.25 and 0.022 at r2 1;
                    // beyond radius 1, which covers the corners, alpha is forced to 0.
                    float a = Mathf.Exp(-r2 * 3.8f);
                    if (r2 > 1f) a = 0f;
                    tex.SetPixel(x, y, new Color(1f, 1f, 1f, a));
                }
            tex.Apply(false, false);
            return tex;
        }
    }
}
