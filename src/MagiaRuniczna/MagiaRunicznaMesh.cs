/*
 * Holds two static mesh helpers for the rune circle. MagiaKragLook951 averages each triangle's
 * vertex colours and quantizes them into a small palette through MagiaKragLook951Rules. It then
 * rewrites a copy of the mesh so each palette colour becomes its own submesh with a cached
 * material. MagiaKragPodest955Rules builds the pedestal as a lathe: a profile of (r, y) points is
 * swept around the Y axis, and each segment is classed as granite, rune band or gold, with
 * triangles grouped and UVs chosen per class. Its SelfTest builds the real podium profile and
 * checks the class counts, UV spans and array sizes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>Zamienia kolory wierzchołków siatki na kilka podsiatek z materiałami palety.</summary>
    internal static class MagiaKragLook951
    {
        /// <summary>
        /// Material cache keyed by the albedo key XOR the material name's hash, shared by all calls
        /// so repeated colours reuse one material.
        /// </summary>
        private static readonly Dictionary<int, Material> s_mats = new Dictionary<int, Material>();

        internal static bool Apply(GameObject go, string matName, int k, float gain)
        {
            if (go == null) return false;
            try
            {
                MeshFilter filter = go.GetComponent<MeshFilter>();
                MeshRenderer meshRenderer = go.GetComponent<MeshRenderer>();
                if (filter == null || meshRenderer == null || filter.sharedMesh == null) return false;
                Mesh source = filter.sharedMesh;
                Color[] colors = source.colors;
                int[] tris = source.triangles;
                // Needs exactly one colour per vertex and at least one triangle; otherwise the
                // mesh is left unchanged and false is returned.
                if (colors == null || colors.Length != source.vertexCount || tris.Length < 3) return false;

                // średni kolor każdego trójkąta
                int triCount = tris.Length / 3;
                // Three floats per triangle, each the plain mean of its three vertex colours;
                // alpha is ignored.
                float[] triRgb = new float[triCount * 3];
                for (int t = 0; t < triCount; t++)
                {
                    Color c0 = colors[tris[t * 3]];
                    Color c1 = colors[tris[t * 3 + 1]];
                    Color c2 = colors[tris[t * 3 + 2]];
                    triRgb[t * 3] = (c0.r + c1.r + c2.r) / 3f;
                    triRgb[t * 3 + 1] = (c0.g + c1.g + c2.g) / 3f;
                    triRgb[t * 3 + 2] = (c0.b + c1.b + c2.b) / 3f;
                }

                float[] palette;
                // Quantize returns a palette index per triangle and a flat RGB palette. Every
                // index must be below palette.Length / 3 to select a bucket below.
                int[] assigned = MagiaKragLook951Rules.Quantize(triRgb, k, out palette);
                int paletteCount = palette.Length / 3;
                List<int>[] buckets = new List<int>[paletteCount];
                for (int p = 0; p < paletteCount; p++) buckets[p] = new List<int>();
                for (int t = 0; t < triCount; t++)
                {
                    List<int> bucket = buckets[assigned[t]];
                    bucket.Add(tris[t * 3]);
                    bucket.Add(tris[t * 3 + 1]);
                    bucket.Add(tris[t * 3 + 2]);
                }

                // Works on a copy so the source mesh keeps its layout; vertex data, including the
                // colours, carries over to the copy.
                Mesh mesh = UnityEngine.Object.Instantiate(source);
                mesh.name = source.name + "_paleta951";
                List<int> used = new List<int>();
                // Empty palette entries are dropped so that submesh s and material s stay aligned.
                // For example, with k = 4 and only three colours used, the mesh gets three
                // submeshes.
                for (int p = 0; p < paletteCount; p++)
                    if (buckets[p].Count > 0) used.Add(p);
                mesh.subMeshCount = used.Count;
                Material[] mats = new Material[used.Count];
                for (int s = 0; s < used.Count; s++)
                {
                    int p = used[s];
                    // Bounds are not computed per submesh; they are recalculated once after the
                    // loop.
                    mesh.SetTriangles(buckets[p], s, false);
                    Color color = new Color(palette[p * 3], palette[p * 3 + 1], palette[p * 3 + 2], 1f);
                    mats[s] = MatFor(matName, color, gain);
                }
                mesh.RecalculateBounds();
                filter.sharedMesh = mesh;
                meshRenderer.sharedMaterials = mats;
                return true;
            }
            catch (Exception ex)
            {
                MagiaLog.Site("MagiaKragLook951.Apply", ex);
                return false;
            }
        }

        internal static Material MatFor(string name, Color c, float gain)
        {
            float[] albedo = MagiaKragLook951Rules.Albedo(c.r, c.g, c.b, gain);
            // Two calls with the same albedo and name return the same material.
            int key = MagiaKragLook951Rules.Key(albedo[0], albedo[1], albedo[2]) ^ name.GetHashCode();
            Material mat;
            // The null check also catches materials Unity has destroyed, which are then created
            // again.
            if (s_mats.TryGetValue(key, out mat) && mat != null) return mat;

            // Falls back from VertexLit to Diffuse to Standard when a shader is not found.
            Shader shader = Shader.Find("Legacy Shaders/VertexLit");
            if (shader == null) shader = Shader.Find("Diffuse") ?? Shader.Find("Standard");
            // The suffix is the cache size at creation, so each new material gets a different
            // name.
            mat = new Material(shader) { name = name + "_" + s_mats.Count.ToString() };

            // Each property is set only if the chosen shader has it, so the fallback shaders
            // receive just what they support.
            if (mat.HasProperty("_Color"))
                mat.SetColor("_Color", new Color(albedo[0], albedo[1], albedo[2], 1f));
            float[] emit = MagiaKragLook951Rules.Emission(albedo[0], albedo[1], albedo[2]);
            if (mat.HasProperty("_Emission"))
                mat.SetColor("_Emission", new Color(emit[0], emit[1], emit[2], 1f));
            // Gold-like albedos get a warmer, stronger specular colour and a higher shininess than
            // the dull values used for all other colours.
            if (mat.HasProperty("_SpecColor"))
                mat.SetColor("_SpecColor", MagiaKragLook951Rules.IsGold(albedo[0], albedo[1], albedo[2])
                    ? new Color(0.35f, 0.28f, 0.14f) : new Color(0.06f, 0.06f, 0.06f));
            if (mat.HasProperty("_Shininess"))
                mat.SetFloat("_Shininess", MagiaKragLook951Rules.IsGold(albedo[0], albedo[1], albedo[2]) ? 0.25f : 0.08f);

            s_mats[key] = mat;
            return mat;
        }
    }

    /// <summary>Siatka obrotowa postumentu: odcinki granitu, pasa run i złotych przejść.</summary>
    internal static class MagiaKragPodest955Rules
    {
        /// <summary>
        /// The kind values double as indices into the triangle arrays returned by Build.
        /// </summary>
        internal const int Stone = 0;
        internal const int Band = 1;
        internal const int Gold = 2;
        internal const int Kinds = 3;
        internal const float GraniteTint = 1.45f;
        internal const float GraniteEmit = 0.035f;
        /// <summary>
        /// Tile is the profile distance covered by one texture repeat. FlatMax limits the vertical
        /// part of a unit segment direction: below it a segment counts as flat and gets a top-down
        /// projection.
        /// </summary>
        internal const float Tile = 0.3f;
        internal const float FlatMax = 0.35f;

        /// <summary>Rodzaj każdego odcinka profilu (pary r, y).</summary>
        internal static int[] SegKinds(float[] prof, bool[] band)
        {
            // A profile of n pairs has n - 1 segments; a null or single-point profile gives an
            // empty result.
            int segs = prof == null ? 0 : prof.Length / 2 - 1;
            if (segs < 0) segs = 0;
            int[] kinds = new int[segs];
            for (int s = 0; s < segs; s++)
            {
                // Band flags are read by segment index; a null or short band array means no band
                // at those segments.
                if (band != null && s < band.Length && band[s])
                {
                    kinds[s] = Band;
                    continue;
                }
                bool nextToBand = band != null &&
                    ((s + 1 < band.Length && band[s + 1]) || (s - 1 >= 0 && s - 1 < band.Length && band[s - 1]));
                float dr = prof[2 * s + 2] - prof[2 * s];
                float dy = prof[2 * s + 3] - prof[2 * s + 1];
                float len = (float)Math.Sqrt(dr * dr + dy * dy);
                // Gold needs a segment shorter than 0.06 that is diagonal and touches a band
                // segment; straight horizontal or vertical steps stay granite. Example: from
                // (0.50, 0.30) to (0.52, 0.33) the length is 0.036, so the segment is gold when it
                // is next to a band.
                kinds[s] = nextToBand && len < 0.06f && Math.Abs(dr) > 0.0001f && Math.Abs(dy) > 0.0001f ? Gold : Stone;
            }
            return kinds;
        }

        internal static int StoneReps(float r)
        {
            // Texture repeats around a circle of radius r, rounded and at least 1. Example: r =
            // 0.5 gives 2π·0.5 / 0.3 ≈ 10.5, which rounds to 10.
            return Math.Max(1, (int)Math.Round(Math.PI * 2.0 * Math.Max(r, 0.001f) / Tile));
        }

        internal static void Build(float[] prof, int sides, bool[] band, out float[] V, out float[] N, out float[] UV, out int[][] T)
        {
            List<float> verts = new List<float>();
            List<float> norms = new List<float>();
            List<float> uvs = new List<float>();
            List<int>[] tris = new List<int>[Kinds];
            for (int k = 0; k < Kinds; k++) tris[k] = new List<int>();

            int[] kinds = SegKinds(prof, band);
            int points = prof == null ? 0 : prof.Length / 2;
            // With fewer than three sides no geometry is made, but three empty triangle arrays are
            // still returned.
            for (int s = 0; s < points - 1 && sides >= 3; s++)
            {
                float r0 = prof[2 * s];
                float y0 = prof[2 * s + 1];
                float r1 = prof[2 * s + 2];
                float y1 = prof[2 * s + 3];
                float dr = r1 - r0;
                float dy = y1 - y0;
                float len = (float)Math.Sqrt(dr * dr + dy * dy);
                // Zero-length segments add no vertices; SelfTest skips them the same way so its
                // vertex offsets stay in step.
                if (len < 1e-6f) continue;
                dr /= len;
                dy /= len;
                // Rotating the unit direction (dr, dy) gives the normal (dy, -dr), so profile
                // order decides facing. A segment climbing straight up faces outward; one running
                // outward on the flat faces down.
                float normR = dy;
                float normY = -dr;
                int kind = kinds[s];
                bool flat = Math.Abs(dy) < FlatMax;
                // Band segments repeat the rune texture SegRepeats times around the circle, and
                // other segments repeat StoneReps times at their mean radius.
                int bandReps = kind == Band ? MagiaGeom954Rules.SegRepeats(0.5f * (r0 + r1), len, 1) : 0;
                int stoneReps = StoneReps(0.5f * (r0 + r1));
                int baseIndex = verts.Count / 3;

                // Uses sides + 1 columns so the seam is duplicated with u at both ends. Each
                // column holds the start ring and the end ring, giving 2·(sides + 1) vertices per
                // segment, which is 130 for 64 sides.
                for (int i = 0; i <= sides; i++)
                {
                    double angle = i * Math.PI * 2d / sides;
                    float cos = (float)Math.Cos(angle);
                    float sin = (float)Math.Sin(angle);
                    float nx = normR * cos;
                    float ny = normY;
                    float nz = normR * sin;
                    float nlen = (float)Math.Sqrt(nx * nx + ny * ny + nz * nz);
                    if (nlen > 0f)
                    {
                        nx /= nlen;
                        ny /= nlen;
                        nz /= nlen;
                    }
                    for (int ring = 0; ring < 2; ring++)
                    {
                        float r = ring == 0 ? r0 : r1;
                        float y = ring == 0 ? y0 : y1;
                        float u, v;
                        if (kind == Band)
                        {
                            // Band: u wraps bandReps times around the circle, and v runs from 0 to
                            // 1 across the segment.
                            u = (float)i / sides * bandReps;
                            v = ring;
                        }
                        else if (flat)
                        {
                            // Flat: a planar top-down projection centred at 0.5, with one repeat
                            // per Tile.
                            u = 0.5f + r * cos / Tile;
                            v = 0.5f + r * sin / Tile;
                        }
                        else
                        {
                            u = (float)i / sides * stoneReps;
                            // Slopes: v follows height plus 0.37·r, so sloped faces still vary in
                            // v as the radius changes.
                            v = y / Tile + r * 0.37f / Tile;
                        }
                        verts.Add(r * cos);
                        verts.Add(y);
                        verts.Add(r * sin);
                        norms.Add(nx);
                        norms.Add(ny);
                        norms.Add(nz);
                        uvs.Add(u);
                        uvs.Add(v);
                    }
                }

                List<int> list = tris[kind];
                for (int i = 0; i < sides; i++)
                {
                    // a and b are the start and end ring of column i, and c and d are those of
                    // column i + 1; the two triangles form one quad per column.
                    int a = baseIndex + 2 * i;
                    int b = a + 1;
                    int c = a + 2;
                    int d = a + 3;
                    list.Add(a);
                    list.Add(b);
                    list.Add(c);
                    list.Add(c);
                    list.Add(b);
                    list.Add(d);
                }
            }

            V = verts.ToArray();
            N = norms.ToArray();
            UV = uvs.ToArray();
            T = new int[Kinds][];
            for (int k = 0; k < Kinds; k++) T[k] = tris[k].ToArray();
        }

        internal static bool SelfTest(out string report)
        {
            // Uses the real podium profile at 64 sides, which fixes the 130 vertices per segment
            // assumed below.
            float[] prof = MagiaGeom954Rules.KragPodiumProfile();
            bool[] band = MagiaGeom954Rules.KragPodiumBand;
            int[] kinds = SegKinds(prof, band);
            int bands = 0, golds = 0, stones = 0;
            foreach (int kind in kinds)
            {
                if (kind == Band) bands++;
                else if (kind == Gold) golds++;
                else stones++;
            }

            float[] verts, norms, uvs;
            int[][] tris;
            Build(prof, 64, band, out verts, out norms, out uvs, out tris);

            bool uvFinite = true;
            foreach (float x in uvs)
                if (float.IsNaN(x) || float.IsInfinity(x)) uvFinite = false;

            // granit musi mieć rozpiętość UV, inaczej tekstura się rozciąga
            bool spanOk = true;
            string bad = "";
            // perSeg must equal 2·(64 + 1) from Build, and offset only advances for segments that
            // Build did not skip.
            int perSeg = 130;
            int offset = 0;
            int points = prof.Length / 2;
            for (int s = 0; s < points - 1; s++)
            {
                float dr = prof[2 * s + 2] - prof[2 * s];
                float dy = prof[2 * s + 3] - prof[2 * s + 1];
                if (Math.Sqrt(dr * dr + dy * dy) < 1e-6) continue;
                if (kinds[s] == Stone)
                {
                    float uMin = 1e9f, uMax = -1e9f, vMin = 1e9f, vMax = -1e9f;
                    for (int i = 0; i < perSeg; i++)
                    {
                        float u = uvs[2 * (offset + i)];
                        float v = uvs[2 * (offset + i) + 1];
                        uMin = Math.Min(uMin, u);
                        uMax = Math.Max(uMax, u);
                        vMin = Math.Min(vMin, v);
                        vMax = Math.Max(vMax, v);
                    }
                    // A granite segment fails when u spans less than half a repeat, or when v is
                    // nearly constant and u spans less than one repeat.
                    if (uMax - uMin < 0.5f || (vMax - vMin < 0.01f && uMax - uMin < 1f))
                    {
                        spanOk = false;
                        bad = bad + " odc." + s.ToString();
                    }
                }
                offset += perSeg;
            }

            // Checks three floats per vertex against two per UV and normals matching positions,
            // and requires every kind to have triangles.
            bool shapes = verts.Length == uvs.Length / 2 * 3 && norms.Length == verts.Length &&
                tris[0].Length != 0 && tris[1].Length != 0 && tris[2].Length != 0;
            report = "granit " + stones.ToString() + ", pas " + bands.ToString() + ", złoto " + golds.ToString() +
                ", UV skończone " + uvFinite.ToString() + ", rozpiętość UV granitu " + (spanOk ? "OK" : "ZA MAŁA" + bad);
            // Passes only with exactly one band segment, exactly two gold segments, at least five
            // granite segments and every check above true.
            return bands == 1 && golds == 2 && stones >= 5 && uvFinite && spanOk && shapes;
        }
    }
}
