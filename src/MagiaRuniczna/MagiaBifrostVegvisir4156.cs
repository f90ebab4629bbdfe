/*
 * Builds and drives a flat, glowing rune mesh named Vegvisir4156 that sits above a host object.
 * EnsureOnPrefab adds it to a prefab once. Tick finds or creates it on each call, refits its scale
 * and height to the hole size and the host mesh, then sets visibility and a pulsing blue emission
 * through per-renderer property blocks. Hide deactivates it without destroying it. The geometry
 * comes from the Strokes segment table in the rules class and is built once into a mesh that every
 * instance shares. Creation and lookup both go by the RootName constant, so that name ties the two
 * paths together.
 */
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// Vegvisir — runa nad każdym Bifrostem jako obiekt "Vegvisir4156" (szukamy po nazwie):
    /// jedna siatka z kresek, poświata zależna od bliskości gracza i stanu połączenia. Bez kolizji.
    /// </summary>
    internal static class MagiaBifrostVegvisir4156
    {
        /// <summary>
        /// Cached geometry built on the first MeshOf call; every Vegvisir object gets this same
        /// Mesh as its sharedMesh.
        /// </summary>
        private static UnityEngine.Mesh s_mesh;

        // Dokładana do prefabu: otwór 1, stała wysokość.
        internal static void EnsureOnPrefab(UnityEngine.GameObject root)
        {
            // Nothing is added without a root, or when NoGfx() reports true.
            if (root == null || MagiaTeczoweMat960.NoGfx())
            {
                return;
            }

            // The lookup goes by name among direct children, so a prefab that already has a
            // Vegvisir4156 child keeps it and gets no duplicate.
            if (root.transform.Find(MagiaBifrostVegvisir4156Rules.RootName) != null)
            {
                return;
            }

            // Hole 1 gives a horizontal scale of 1 × 0.78 = 0.78 and a fixed lift of 0.08; Build
            // returns the object inactive, and Tick decides visibility later.
            Build(root.transform, 1f, 0.08f);
        }

        // Co klatkę: dopasuj do otworu, pulsuj emisją ze stanu połączenia.
        internal static void Tick(UnityEngine.Component host, float hole, float proximity01, bool connectionOpen)
        {
            if (host == null || MagiaTeczoweMat960.NoGfx())
            {
                return;
            }

            // A found object is refitted on every call, so changes to hole or to the host mesh
            // take effect on the next tick.
            UnityEngine.Transform t = FindOrBuild(host.transform, hole);
            if (t == null)
            {
                return;
            }

            // With the shown rules the alpha is at least 0.35. A NaN proximity with a closed
            // connection yields NaN, which fails the 0.02 check below and hides the rune.
            float a = MagiaBifrostVegvisir4156Rules.IdleAlpha(proximity01, connectionOpen);
            bool visible = a > 0.02f;
            // SetActive is called only when the state actually changes.
            if (t.gameObject.activeSelf != visible)
            {
                t.gameObject.SetActive(visible);
            }

            if (!visible)
            {
                return;
            }

            // Sine with amplitude 0.18 and period 7.5 s, so the multiplier swings between 0.82 and
            // 1.18.
            float pulse = 1f + MagiaBifrostVegvisir4156Rules.PulseAmp
                              * Mathf.Sin(Time.time * (Mathf.PI * 2f / MagiaBifrostVegvisir4156Rules.PulsePeriod));
            // Intensity grows with the square of alpha. At a = 0.35 and pulse 1 the factor is
            // 0.35² × 2 = 0.245; at a = 1 it reaches 2 × 1.18 = 2.36 at the pulse peak.
            Color emit = new Color(MagiaBifrostVegvisir4156Rules.EmitR, MagiaBifrostVegvisir4156Rules.EmitG, MagiaBifrostVegvisir4156Rules.EmitB)
                         * (a * a * 2f * pulse);

            // The true argument also collects renderers on inactive children.
            Renderer[] rs = t.GetComponentsInChildren<Renderer>(true);
            // One MaterialPropertyBlock per Vegvisir object, keyed by instance id, is reused
            // across ticks; a missing or null entry is replaced.
            int key = t.GetInstanceID();
            if (!s_blocks.TryGetValue(key, out MaterialPropertyBlock block) || block == null)
            {
                block = new MaterialPropertyBlock();
                s_blocks[key] = block;
            }

            foreach (Renderer r in rs)
            {
                if (r == null)
                {
                    continue;
                }

                // Reading the renderer's current overrides first keeps other properties already
                // set in its block; only the colors below are overwritten, and the shared material
                // is not changed.
                r.GetPropertyBlock(block);
                block.SetColor(EmitId, emit);
                // The tint is written only when the material has _Color. Its alpha is 0.55 +
                // 0.45a, e.g. a = 0.35 gives 0.7075 and a = 1 gives 1.
                if (r.sharedMaterial != null && r.sharedMaterial.HasProperty("_Color"))
                {
                    Color c = r.sharedMaterial.GetColor("_Color");
                    c = new Color(0.35f, 0.55f, 1f, Mathf.Clamp01(0.55f + 0.45f * a));
                    block.SetColor(ColorId, c);
                }

                r.SetPropertyBlock(block);
            }
        }

        // Ukryj bez niszczenia.
        internal static void Hide(UnityEngine.Component host)
        {
            if (host == null)
            {
                return;
            }

            // Find, not FindOrBuild, so hiding never creates an object.
            UnityEngine.Transform t = Find(host.transform);
            if (t != null && t.gameObject.activeSelf)
            {
                t.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Looks among the direct children of start, then of start's parent, then of the hierarchy
        /// root; the root is checked only when start has a parent, and null means no match.
        /// </summary>
        private static UnityEngine.Transform Find(UnityEngine.Transform start)
        {
            if (start == null)
            {
                return null;
            }

            UnityEngine.Transform t = start.Find(MagiaBifrostVegvisir4156Rules.RootName);
            if (t != null)
            {
                return t;
            }

            if (start.parent != null)
            {
                t = start.parent.Find(MagiaBifrostVegvisir4156Rules.RootName);
                if (t != null)
                {
                    return t;
                }

                t = start.root.Find(MagiaBifrostVegvisir4156Rules.RootName);
                if (t != null)
                {
                    return t;
                }
            }

            return null;
        }

        /// <summary>
        /// When nothing is found, a new object is parented under the hierarchy root and lifted
        /// using start's own mesh height.
        /// </summary>
        private static UnityEngine.Transform FindOrBuild(UnityEngine.Transform start, float hole)
        {
            UnityEngine.Transform t = Find(start);
            if (t != null)
            {
                Fit(t, hole, start);
                return t;
            }

            return Build(start.root != null ? start.root : start, hole, LiftOf(start));
        }

        // Tuż nad górną krawędzią siatki hosta; bez siatki stała wysokość.
        private static float LiftOf(UnityEngine.Transform start)
        {
            float y = 0.08f;
            try
            {
                // The host's own MeshFilter is preferred, then the first one found in its
                // children.
                UnityEngine.MeshFilter mf = start.GetComponent<UnityEngine.MeshFilter>()
                                            ?? start.GetComponentInChildren<UnityEngine.MeshFilter>();
                if (mf != null && mf.sharedMesh != null)
                {
                    y = mf.sharedMesh.bounds.max.y + MagiaBifrostVegvisir4156Rules.Lift;
                }
            }
            catch (System.Exception ex)
            {
                MagiaLog.Site("Vegvisir4156.Lift", ex);
            }

            return y;
        }

        private static void Fit(UnityEngine.Transform t, float hole, UnityEngine.Transform host)
        {
            // Hole 3 gives k = 3 × 0.78 = 2.34. Holes of 0.2 or less fall back to 0.70, which
            // keeps tiny or zero values from collapsing the rune. Y scale stays 1.
            float k = hole > 0.2f ? hole * MagiaBifrostVegvisir4156Rules.HoleFit : 0.70f;
            t.localScale = new UnityEngine.Vector3(k, 1f, k);
            float y = LiftOf(host);
            UnityEngine.Vector3 p = t.localPosition;
            // Position is rewritten only when it is off by more than 0.001 on any axis, and the
            // rewrite also recentres x and z to 0.
            if (Mathf.Abs(p.y - y) > 0.001f || Mathf.Abs(p.x) > 0.001f || Mathf.Abs(p.z) > 0.001f)
            {
                t.localPosition = new UnityEngine.Vector3(0f, y, 0f);
            }
        }

        /// <summary>
        /// Creates the named object with the shared mesh and a tinted copy of a game material; it
        /// returns null for a null parent.
        /// </summary>
        private static UnityEngine.Transform Build(UnityEngine.Transform parent, float hole, float y)
        {
            if (parent == null)
            {
                return null;
            }

            UnityEngine.GameObject go = new UnityEngine.GameObject(MagiaBifrostVegvisir4156Rules.RootName);
            // worldPositionStays false makes the position and scale set below relative to the
            // parent.
            go.transform.SetParent(parent, false);
            float k = hole > 0.2f ? hole * MagiaBifrostVegvisir4156Rules.HoleFit : 0.70f;
            go.transform.localPosition = new UnityEngine.Vector3(0f, y, 0f);
            go.transform.localScale = new UnityEngine.Vector3(k, 1f, k);
            // The rune takes the parent's layer, so layer-based camera and culling settings treat
            // it like its host.
            go.layer = parent.gameObject.layer;

            UnityEngine.MeshFilter mf = go.AddComponent<UnityEngine.MeshFilter>();
            UnityEngine.MeshRenderer r = go.AddComponent<UnityEngine.MeshRenderer>();
            mf.sharedMesh = MeshOf();

            // materiał z gry: żelazo, w ostateczności ciemne drewno
            UnityEngine.Material mat = MagiaMaterialyGry.Z(
                new[] { "iron_floor_1x1", "iron_wall_1x1", "darkwood_beam" },
                MagiaMaterialyGryRules.Rola.Budowla, out string fromName);
            if (mat != null)
            {
                // Colors set below change only this named copy, not the material returned by the
                // lookup.
                mat = new UnityEngine.Material(mat) { name = "MR4156_vegvisir" };
                if (mat.HasProperty("_Color"))
                {
                    mat.SetColor("_Color", new UnityEngine.Color(0.35f, 0.55f, 1f, 1f));
                }

                if (mat.HasProperty("_EmissionColor"))
                {
                    // Base emission is EmitRGB × IdleFar = (0.03, 0.0576, 0.12). Enabling the
                    // _EMISSION keyword lets Standard-style shaders apply it.
                    mat.SetColor("_EmissionColor", new UnityEngine.Color(
                        MagiaBifrostVegvisir4156Rules.EmitR,
                        MagiaBifrostVegvisir4156Rules.EmitG,
                        MagiaBifrostVegvisir4156Rules.EmitB) * MagiaBifrostVegvisir4156Rules.IdleFar);
                    mat.EnableKeyword("_EMISSION");
                }

                r.sharedMaterial = mat;
                MagiaRunicznaPlugin.Log?.LogInfo("[Vegvisir 4156] materiał <- " + fromName);
            }

            // The rune casts no shadows.
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // Starts inactive; the first Tick with alpha above 0.02 switches it on.
            go.SetActive(false);
            return go.transform;
        }

        /// <summary>
        /// Turns each four-value entry of Strokes into a segment of the given width at z = 0 via
        /// Stroke. The result is cached in s_mesh, so the table is read only once.
        /// </summary>
        private static UnityEngine.Mesh MeshOf()
        {
            if (s_mesh != null)
            {
                return s_mesh;
            }

            var verts = new System.Collections.Generic.List<UnityEngine.Vector3>();
            var uvs = new System.Collections.Generic.List<UnityEngine.Vector2>();
            var tris = new System.Collections.Generic.List<int>();
            float[] s = MagiaBifrostVegvisir4156Rules.Strokes;
            const float w2 = MagiaBifrostVegvisir4156Rules.StrokeWidth;
            // wszystkie kreski w jednej płaszczyźnie
            const float zThin = 0f;
            // Values are consumed in groups of four regardless of how the table is laid out on
            // lines; a trailing group of fewer than four is ignored.
            for (int i = 0; i + 3 < s.Length; i += 4)
            {
                MagiaDrzwi4156Look.Stroke(verts, uvs, tris, s[i], s[i + 1], s[i + 2], s[i + 3], zThin, w2);
            }

            s_mesh = new UnityEngine.Mesh { name = "MR4156_vegvisir" };
            s_mesh.SetVertices(verts);
            s_mesh.SetUVs(0, uvs);
            s_mesh.SetTriangles(tris, 0);
            // Normals and bounds are computed from the collected geometry because none are
            // supplied.
            s_mesh.RecalculateNormals();
            s_mesh.RecalculateBounds();
            return s_mesh;
        }

        private static readonly int EmitId = UnityEngine.Shader.PropertyToID("_EmissionColor");
        private static readonly int ColorId = UnityEngine.Shader.PropertyToID("_Color");
        private static readonly System.Collections.Generic.Dictionary<int, UnityEngine.MaterialPropertyBlock>
            s_blocks = new System.Collections.Generic.Dictionary<int, UnityEngine.MaterialPropertyBlock>();
    }

    /// <summary>
    /// Czyste reguły Vegvisira (kolor, widoczność, skalowanie). Testowalne.
    /// </summary>
    internal static class MagiaBifrostVegvisir4156Rules
    {
        // ---- miejsce w prefabie ----
        internal const string RootName = "Vegvisir4156";
        // poświata: z daleka łagodna, z bliska pełna
        internal const float IdleFar = 0.12f;
        /// <summary>
        /// Far and near glow levels; IdleFar scales the base emission written in Build.
        /// </summary>
        internal const float IdleNear = 0.55f;
        // kolor emisji (niebieski)
        internal const float EmitR = 0.25f;
        /// <summary>
        /// EmitR, EmitG and EmitB form the blue base color used both for the material emission in
        /// Build and for the per-tick emission in Tick.
        /// </summary>
        internal const float EmitG = 0.48f;
        internal const float EmitB = 1f;
        /// <summary>
        /// Relative pulse amplitude: ±18 % around the computed emission.
        /// </summary>
        internal const float PulseAmp = 0.18f;
        // tempo tętna emisji (sek.)
        internal const float PulsePeriod = 7.5f;
        // część otworu bramy zajęta przez runę
        internal const float HoleFit = 0.78f;
        // odstęp nad siatką hosta
        internal const float Lift = 0.014f;
        /// <summary>
        /// Segment width handed to Stroke for every segment.
        /// </summary>
        internal const float StrokeWidth = 0.022f;

        // [x0,y0,x1,y1] — kreski wzoru (168 segmentów).
        internal static int StrokeCount
        {
            // Integer division, so a table length that is not a multiple of four drops the
            // remainder, matching what MeshOf builds.
            get { return Strokes.Length / 4; }
        }

        // 1 do 3 m, 0 od 12 m, liniowo pomiędzy.
        internal static float NearScale(float d)
        {
            // Written as !(d > 3) so NaN also returns 1. Between 3 and 12 the result falls
            // linearly, e.g. d = 7.5 gives (12 − 7.5) / 9 = 0.5.
            if (!(d > 3f))
            {
                return 1f;
            }

            if (d >= 12f)
            {
                return 0f;
            }

            return (12f - d) / 9f;
        }

        internal static float IdleAlpha(float proximity01, bool connectionOpen)
        {
            // An open connection pins alpha at 0.35 whatever the proximity.
            if (connectionOpen)
            {
                return 0.35f;
            }

            // Proximity is clamped to 0..1, so the closed-connection alpha stays within 0.35..1.
            if (proximity01 < 0f)
            {
                proximity01 = 0f;
            }

            if (proximity01 > 1f)
            {
                proximity01 = 1f;
            }

            // Example: proximity 0.5 gives 0.35 + 0.325 = 0.675.
            return 0.35f + 0.65f * proximity01;
        }

        internal static bool SelfTest(out string why)
        {
            // Checks the segment count and three alpha points against the constants above; why is
            // set on every return path.
            if (StrokeCount != 168)
            {
                why = "Vegvisir ma 168 kresek (8 ramion z wzoru)";
                return false;
            }

            if (System.Math.Abs(IdleAlpha(1f, true) - 0.35f) > 1e-3f)
            {
                why = "przy otwartym Bifroście Vegvisir zostaje widoczny";
                return false;
            }

            if (System.Math.Abs(IdleAlpha(0f, false) - 0.35f) > 1e-3f)
            {
                why = "z daleka delikatna poświata";
                return false;
            }

            if (System.Math.Abs(IdleAlpha(1f, false) - 1f) > 1e-3f)
            {
                why = "z bliska pełniejsza poświata";
                return false;
            }

            // Success message summarising the checked values.
            why = "168 kresek, idle 0.35–1.00, zawsze widoczny";
            return true;
        }

        // 8 ramion symbolu, razem 168 kresek.
        internal static readonly float[] Strokes = new float[]
        {
            0f,0f,0f,1.020f, -0.18f,0.84f,0.18f,0.84f, -0.18f,0.84f,-0.18f,1.02f, 0f,0.84f,0f,1.02f, 0.18f,0.84f,0.18f,1.02f,
            -0.14f,0.72f,0.14f,0.72f, -0.14f,0.63f,0.14f,0.63f, -0.14f,0.54f,0.14f,0.54f,
            0f,0f,0.693f,0.693f, 0.4384f,0.693f,0.693f,0.4384f, 0.4384f,0.693f,0.5657f,0.8202f, 0.5657f,0.5657f,0.693f,0.693f, 0.693f,0.4384f,0.8202f,0.5657f, 0.4384f,0.4384f,
            0.4347f,0.4787f,0.4347f,0.4787f, 0.4313f,0.5162f,0.4313f,0.5162f, 0.4284f,0.5484f,0.4284f,0.5484f, 0.4262f,0.5731f,0.4262f,0.5731f, 0.4247f,0.5887f,0.4247f,0.5887f, 0.4243f,0.594f,
            0.4384f,0.4384f,0.4787f,0.4347f, 0.4787f,0.4347f,0.5162f,0.4313f, 0.5162f,0.4313f,0.5484f,0.4284f, 0.5484f,0.4284f,0.5731f,0.4262f, 0.5731f,0.4262f,0.5887f,0.4247f, 0.5887f,0.4247f,0.594f,0.4243f,
            0.3041f,0.502f,0.502f,0.3041f, 0.3818f,0.3818f,0.3361f,0.3837f, 0.3361f,0.3837f,0.2934f,0.3854f, 0.2934f,0.3854f,0.2568f,0.3868f, 0.2568f,0.3868f,0.2287f,0.388f, 0.2287f,0.388f,0.2111f,0.3887f, 0.2111f,0.3887f,0.2051f,0.3889f,
            0.3818f,0.3818f,0.3837f,0.3361f, 0.3837f,0.3361f,0.3854f,0.2934f, 0.3854f,0.2934f,0.3868f,0.2568f, 0.3868f,0.2568f,0.388f,0.2287f, 0.388f,0.2287f,0.3887f,0.2111f, 0.3887f,0.2111f,0.3889f,0.2051f,
            0.3818f,0.3818f,0.297f,0.297f,
            0f,0f,0.99f,0f, 0.81f,0.18f,0.81f,-0.18f, 0.81f,0.18f,0.99f,0.18f, 0.81f,0f,0.99f,0f, 0.81f,-0.18f,0.99f,-0.18f,
            0.62f,0f,0.6459f,0.0311f, 0.6459f,0.0311f,0.67f,0.06f, 0.67f,0.06f,0.6907f,0.0849f, 0.6907f,0.0849f,0.7066f,0.1039f, 0.7066f,0.1039f,0.7166f,0.1159f, 0.7166f,0.1159f,0.72f,0.12f,
            0.62f,0f,0.6459f,-0.0311f, 0.6459f,-0.0311f,0.67f,-0.06f, 0.67f,-0.06f,0.6907f,-0.0849f, 0.6907f,-0.0849f,0.7066f,-0.1039f, 0.7066f,-0.1039f,0.7166f,-0.1159f, 0.7166f,-0.1159f,0.72f,-0.12f,
            0.57f,0.14f,0.57f,-0.14f, 0.54f,0f,0.5089f,0.0336f, 0.5089f,0.0336f,0.48f,0.065f, 0.48f,0.065f,0.4551f,0.0919f, 0.4551f,0.0919f,0.4361f,0.1126f, 0.4361f,0.1126f,0.4241f,0.1256f, 0.4241f,0.1256f,0.42f,0.13f,
            0.54f,0f,0.5089f,-0.0336f, 0.5089f,-0.0336f,0.48f,-0.065f, 0.48f,-0.065f,0.4551f,-0.0919f, 0.4551f,-0.0919f,0.4361f,-0.1126f, 0.4361f,-0.1126f,0.4241f,-0.1256f, 0.4241f,-0.1256f,0.42f,-0.13f,
            0.54f,0f,0.42f,0f,
            0f,0f,0.6505f,-0.6505f, 0.693f,-0.4667f,0.4667f,-0.693f, 0.693f,-0.4667f,0.8202f,-0.594f, 0.4667f,-0.693f,0.594f,-0.8202f, 0.5869f,-0.3889f,0.3889f,-0.5869f, 0.5303f,-0.3323f,0.3323f,-0.5303f, 0.4738f,-0.2758f,0.2758f,-0.4738f,
            0.7071f,-0.7071f,0.7108f,-0.6742f, 0.7108f,-0.6742f,0.7142f,-0.6435f, 0.7142f,-0.6435f,0.7171f,-0.6171f, 0.7171f,-0.6171f,0.7194f,-0.5969f, 0.7194f,-0.5969f,0.7208f,-0.5842f, 0.7208f,-0.5842f,0.7212f,-0.5798f,
            0.7071f,-0.7071f,0.6742f,-0.7108f, 0.6742f,-0.7108f,0.6435f,-0.7142f, 0.6435f,-0.7142f,0.6171f,-0.7171f, 0.6171f,-0.7171f,0.5969f,-0.7194f, 0.5969f,-0.7194f,0.5842f,-0.7208f, 0.5842f,-0.7208f,0.5798f,-0.7212f,
            0f,0f,0f,-1.020f, 0.4f,-0.72f,-0.4f,-0.72f, 0.38f,-0.72f,0.38f,-1.01f, 0.44f,-0.94f,0.32f,-0.94f, 0.45f,-1.01f,0.31f,-1.01f,
            -0.38f,-0.72f,-0.38f,-1.01f, -0.32f,-0.94f,-0.44f,-0.94f, -0.31f,-1.01f,-0.45f,-1.01f, 0.24f,-0.72f,0.24f,-0.93f, 0.3f,-0.79f,0.18f,-0.79f, 0.3f,-0.86f,0.18f,-0.86f,
            -0.24f,-0.72f,-0.24f,-0.93f, -0.18f,-0.79f,-0.3f,-0.79f, -0.18f,-0.86f,-0.3f,-0.86f, 0.13f,-0.86f,-0.13f,-0.86f, 0.13f,-0.86f,0.13f,-1.02f, -0.13f,-0.86f,-0.13f,-1.02f,
            0.08f,-0.94f,-0.08f,-0.94f, 0.09f,-1.01f,-0.09f,-1.01f,
            0f,0f,-0.7212f,-0.7212f, -0.4879f,-0.7142f,-0.7142f,-0.4879f, -0.4879f,-0.7142f,-0.6152f,-0.8415f, -0.7142f,-0.4879f,-0.8415f,-0.6152f, -0.6718f,-0.7707f,-0.7707f,-0.6718f, -0.6293f,-0.7283f,-0.7283f,-0.6293f, -0.4101f,-0.6081f,-0.6081f,-0.4101f, -0.4667f,-0.4667f,
            -0.4209f,-0.4722f,-0.4209f,-0.4722f, -0.3783f,-0.4773f,-0.3783f,-0.4773f, -0.3417f,-0.4817f,-0.3417f,-0.4817f, -0.3136f,-0.4851f,-0.3136f,-0.4851f, -0.2959f,-0.4872f,-0.2959f,-0.4872f, -0.2899f,-0.4879f,
            -0.4667f,-0.4667f,-0.4722f,-0.4209f, -0.4722f,-0.4209f,-0.4773f,-0.3783f, -0.4773f,-0.3783f,-0.4817f,-0.3417f, -0.4817f,-0.3417f,-0.4851f,-0.3136f, -0.4851f,-0.3136f,-0.4872f,-0.2959f, -0.4872f,-0.2959f,-0.4879f,-0.2899f,
            0f,0f,-0.95f,0f, -0.76f,-0.26f,-0.76f,0.26f, -0.76f,-0.26f,-0.95f,-0.26f, -0.76f,-0.13f,-0.95f,-0.13f, -0.76f,0f,-0.95f,0f, -0.76f,0.13f,-0.95f,0.13f, -0.76f,0.26f,-0.95f,0.26f,
            0f,0f,-0.6505f,0.6505f, -0.647f,0.7672f,-0.6746f,0.7856f, -0.6746f,0.7856f,-0.7071f,0.7921f, -0.7071f,0.7921f,-0.7396f,0.7856f, -0.7396f,0.7856f,-0.7672f,0.7672f, -0.7672f,0.7672f,-0.7856f,0.7396f, -0.7856f,0.7396f,-0.7921f,0.7071f, -0.7921f,0.7071f,-0.7856f,0.6746f, -0.7856f,0.6746f,-0.7672f,0.647f, -0.7672f,0.647f,-0.7396f,0.6286f, -0.7396f,0.6286f,-0.7071f,0.6221f, -0.7071f,0.6221f,-0.6746f,0.6286f, -0.6746f,0.6286f,-0.647f,0.647f, -0.647f,0.647f,-0.6286f,0.6746f, -0.6286f,0.6746f,-0.6221f,0.7071f, -0.6221f,0.7071f,-0.6286f,0.7396f, -0.6286f,0.7396f,-0.647f,0.7672f,
            -0.647f,0.647f,-0.7672f,0.7672f, -0.6718f,0.5162f,-0.5162f,0.6718f, -0.6435f,0.4172f,-0.4172f,0.6435f, -0.6435f,0.4172f,-0.8061f,0.5798f, -0.4172f,0.6435f,-0.5798f,0.8061f, -0.4738f,0.4738f, -0.4793f,0.4317f,-0.4793f,0.4317f, -0.4844f,0.3924f,-0.4844f,0.3924f, -0.4888f,0.3588f,-0.4888f,0.3588f, -0.4921f,0.3329f,-0.4921f,0.3329f, -0.4943f,0.3167f,-0.4943f,0.3167f, -0.495f,0.3111f,
            -0.4738f,0.4738f,-0.4317f,0.4793f, -0.4317f,0.4793f,-0.3924f,0.4844f, -0.3924f,0.4844f,-0.3588f,0.4888f, -0.3588f,0.4888f,-0.3329f,0.4921f, -0.3329f,0.4921f,-0.3167f,0.4943f, -0.3167f,0.4943f,-0.3111f,0.495f,
        };
    }
}
