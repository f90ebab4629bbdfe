/*
 * Builds and caches the meshes, textures and materials for a round pedestal with runes carved into
 * its outer wall and top lip. Build lathes a (height, radius) outline from Profile into rings of
 * 128 vertices, adds a stepped top cap and a flat bottom disc, then CarveBand and CarveLip sample
 * a rune field from RuneBand through SampleBand to push vertices in and darken their colours.
 * BuildInlay, BuildUnderside, BuildUndersideInlay and BuildMist make companion meshes, RuneTexture
 * and SoftBlob bake textures, and the Make*Material methods build materials over BakeAlbedo and
 * RuneTexture. Each builder first returns its static cache if set; the mesh builders log
 * exceptions through MagiaLog.Site and return null without caching, so a later call tries again.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MagiaRuniczna
{
    internal static class MagiaKragGeom945
    {
        /// <summary>
        /// Lazily filled caches, each set only after its builder finishes; nothing in this class
        /// clears or destroys them, so every caller receives the same Unity objects.
        /// </summary>
        private static Mesh? s_mesh;
        private static Mesh? s_inlay;
        private static Mesh? s_under;
        private static Mesh? s_underInlay;
        private static Mesh? s_mist;
        private static Material? s_mat;
        private static Material? s_inlayMat;
        private static Material? s_underMat;
        private static Texture2D? s_alb;
        private static Texture2D? s_runeTex;
        private static Texture2D? s_blob;

        /// <summary>
        /// Per-vertex classes kept in a list parallel to the vertices in Build: CarveBand only
        /// touches TagSide, CarveLip touches TagTop and TagLip, and the final normal pass sets
        /// TagTop, TagWell and TagLip normals to straight up; TagBot is only a marker.
        /// </summary>
        private const byte TagSide = 0;
        private const byte TagTop = 1;
        private const byte TagWell = 2;
        private const byte TagBot = 3;
        private const byte TagLip = 4;

        /// <summary>
        /// Builds the pedestal mesh. Vertex data goes into parallel lists pos, uv, col and tag that
        /// must stay the same length, because tag[i] classifies pos[i] for both carving passes and
        /// the normal override.
        /// </summary>
        internal static Mesh? Build()
        {
            if (s_mesh != null) return s_mesh;
            try
            {
                // Angular segments per ring; side, cap and bottom rings all use this count, so
                // index s sits at the same angle on every ring.
                int S = 128;
                Vector2[] prof = Profile();
                List<Vector3> pos = new List<Vector3>();
                List<Vector2> uv = new List<Vector2>();
                List<Color32> col = new List<Color32>();
                List<byte> tag = new List<byte>();
                List<int> tri = new List<int>();
                // Cumulative arc length along the outline, with rAt[0] = 0, handed to CylUv as
                // each ring's distance along the wall.
                float[] rAt = new float[prof.Length];
                for (int i = 1; i < prof.Length; ++i) {
                    float dx = prof[i].x - prof[i - 1].x;
                    float dy = prof[i].y - prof[i - 1].y;
                    rAt[i] = rAt[i - 1] + Mathf.Sqrt(dx * dx + dy * dy);
                }
                int NP = prof.Length;
                // Profile points are (height, radius): prof[i].x becomes the vertex y and
                // prof[i].y the ring radius. Ring i occupies indices i * S to i * S + S - 1.
                for (int i = 0; i < NP; ++i) {
                    float h = prof[i].x, rp = prof[i].y;
                    for (int s = 0; s < S; ++s) {
                        float a = s * Mathf.PI * 2f / S;
                        Vector3 p = new Vector3(rp * Mathf.Sin(a), h, rp * Mathf.Cos(a));
                        pos.Add(p);
                        float u; float v;
                        MagiaKrag945Rules.CylUv(p.x, p.y, p.z, rAt[i], out u, out v);
                        uv.Add(new Vector2(u, v));
                        tag.Add(TagSide);
                        col.Add(Color.white);
                    }
                }
                // Two triangles per quad between consecutive rings; (s + 1) % S reuses the ring's
                // first vertex, so there is no seam column and the last quad closes onto s = 0.
                for (int i = 0; i < NP - 1; ++i) {
                    for (int s = 0; s < S; ++s) {
                        int a = i * S + s, b = i * S + (s + 1) % S;
                        int A = (i + 1) * S + s, B = (i + 1) * S + (s + 1) % S;
                        tri.Add(a); tri.Add(A); tri.Add(b);
                        tri.Add(b); tri.Add(A); tri.Add(B);
                    }
                }
                // Top cap of six concentric rings, from the wall's top edge (radius 0.56 at height
                // 0.12, the same position as Profile's last point but separate vertices, so
                // normals are not averaged across the rim edge) inward to the centre. Ring R0 is
                // lowered by 0.0025 and the two innermost rings by 0.004.
                float HTop = 0.12f;
                float R0 = MagiaKrag945Rules.LipRuneR0, R1 = MagiaKrag945Rules.LipRuneR1;
                float[] r = { 0.56f, R1, R0, 0.36f, 0.072f, 0f };
                float[] hy = { HTop, HTop, HTop - 0.0025f, HTop, HTop - 0.004f, HTop - 0.004f };
                int cap0 = pos.Count;
                // Index of cap ring ri at segment c; c % S lets callers pass s + 1 at the wrap.
                int Cap(int ri, int c) { return cap0 + ri * S + (c % S); }
                for (int ri = 0; ri < r.Length; ++ri) {
                    for (int s = 0; s < S; ++s) {
                        float a = s * Mathf.PI * 2f / S;
                        float rr = r[ri];
                        // A zero radius collapses all S vertices of the last ring onto the centre
                        // point; they remain distinct vertices with their own UVs and tags.
                        Vector3 p = rr <= 1e-5f
                            ? new Vector3(0f, hy[ri], 0f)
                            : new Vector3(rr * Mathf.Sin(a), hy[ri], rr * Mathf.Cos(a));
                        pos.Add(p);
                        float u; float v;
                        MagiaKrag945Rules.PlanarUv(p.x, p.z, out u, out v);
                        uv.Add(new Vector2(u, v));
                        // Lip is tested before well. With the arrays above, ring 2 (radius R0,
                        // lowered 0.0025) is the lip; rings 4 and 5 (lowered 0.004, radius at most
                        // 0.072) are the well; rings 0, 1 and 3 stay at HTop and are TagTop.
                        bool lip = rr <= R1 + 0.001f && rr >= R0 - 0.001f && hy[ri] < HTop - 0.0005f;
                        bool well = hy[ri] < HTop - 0.0015f && rr <= 0.361f;
                        tag.Add(lip ? TagLip : well ? TagWell : TagTop);
                        col.Add(Color.white);
                    }
                }
                for (int ri = 0; ri < r.Length - 1; ++ri) {
                    for (int s = 0; s < S; ++s) {
                        // Where the inner ring is the collapsed centre, one triangle per segment
                        // forms a fan, since the quad's second triangle would have zero area.
                        if (r[ri + 1] <= 1e-5f) {
                            tri.Add(Cap(ri, s)); tri.Add(Cap(ri + 1, s)); tri.Add(Cap(ri, s + 1));
                        } else {
                            int a = Cap(ri, s), b = Cap(ri, s + 1), A = Cap(ri + 1, s), B = Cap(ri + 1, s + 1);
                            tri.Add(a); tri.Add(A); tri.Add(b);
                            tri.Add(b); tri.Add(A); tri.Add(B);
                        }
                    }
                }
                // Bottom disc: a ring at radius 0.594 and height 0, matching Profile's first ring
                // in position but as separate vertices, closed by a fan to the single centre
                // vertex FC.
                int FTop = pos.Count;
                float rf = 0.594f;
                for (int s = 0; s < S; ++s) {
                    float a = s * Mathf.PI * 2f / S;
                    Vector3 p = new Vector3(rf * Mathf.Sin(a), 0f, rf * Mathf.Cos(a));
                    pos.Add(p);
                    float u; float v;
                    MagiaKrag945Rules.PlanarUv(p.x, p.z, out u, out v);
                    uv.Add(new Vector2(u, v));
                    tag.Add(TagBot);
                    col.Add(Color.white);
                }
                int FC = pos.Count;
                pos.Add(Vector3.zero);
                uv.Add(Vector2.zero);
                tag.Add(TagBot);
                col.Add(Color.white);
                for (int s = 0; s < S; ++s) {
                    tri.Add(FTop + s); tri.Add(FC); tri.Add(FTop + (s + 1) % S);
                }
                // Carving runs after all topology exists and before the lists reach the Mesh, so
                // it only moves existing vertices; rune detail is limited to the 128 angular steps
                // and the ring spacing.
                CarveBand(pos, col, tag);
                CarveLip(pos, col, tag);
                var m = new Mesh();
                m.name = "KragPodest945";
                m.SetVertices(pos);
                m.SetUVs(0, uv);
                m.SetColors(col);
                m.SetTriangles(tri, 0, true);
                // Normals and tangents come from the carved geometry; afterwards the flat-tagged
                // top vertices are forced to Vector3.up, so the groove and well light like a flat
                // surface while their vertex colours still show the carving. Tangents keep the
                // values computed before the override.
                m.RecalculateNormals();
                m.RecalculateBounds();
                m.RecalculateTangents();
                var nrm = m.normals;
                for (int i = 0; i < nrm.Length; ++i)
                    if (tag[i] == TagTop || tag[i] == TagWell || tag[i] == TagLip) nrm[i] = Vector3.up;
                m.normals = nrm;
                // Cached only on success; an exception leaves s_mesh null and the next call
                // rebuilds from scratch.
                s_mesh = m;
                return s_mesh;
            }
            catch (Exception ex) { MagiaLog.Site("MagiaKragGeom945.Build", ex); return null; }
        }

        /// <summary>
        /// Recesses runes into the outer wall. Each TagSide vertex with height in [BandY0, BandY1]
        /// and horizontal radius at least 0.30 gets u from its angle around Y and v as its fraction
        /// of the band height, samples a 512x160 field, and moves inward along its horizontal
        /// direction by 0.0045 * m. Strength 0.04 or less leaves the vertex and its white colour
        /// untouched.
        /// </summary>
        private static void CarveBand(List<Vector3> pos, List<Color32> col, List<byte> tags)
        {
            float[,] rune = RuneBand(512, 160);
            float y0 = MagiaKrag945Rules.BandY0;
            float y1 = MagiaKrag945Rules.BandY1;
            for (int i = 0; i < pos.Count; ++i) {
                if (tags[i] != TagSide) continue;
                Vector3 p = pos[i];
                if (p.y < y0 || p.y > y1) continue;
                float rxz = Mathf.Sqrt(p.x * p.x + p.z * p.z);
                if (rxz < 0.30f) continue;
                // Atan2(x, z) matches the rings' (sin a, cos a) placement, so vertex s gets u = s
                // / S; for example s = 32 of 128 gives a = pi / 2 and u = 0.25.
                float a = Mathf.Atan2(p.x, p.z);
                if (a < 0f) a += Mathf.PI * 2f;
                float u = a / (Mathf.PI * 2f);
                float v = (p.y - y0) / (y1 - y0);
                float m = SampleBand(rune, u, v);
                if (m <= 0.04f) continue;
                Vector3 n = new Vector3(p.x, 0f, p.z).normalized;
                pos[i] = p - n * (0.0045f * m);
                col[i] = ShadeCarve(m);
            }
        }

        /// <summary>
        /// Same procedure on the top cap: TagTop and TagLip vertices with horizontal radius in
        /// [LipRuneR0, LipRuneR1] read a 512x128 field, with v running from 0 at R0 to 1 at R1, and
        /// are lowered along Y by 0.0045 * m. Max(1e-4, r1 - r0) keeps the division finite if the
        /// two radii coincide.
        /// </summary>
        private static void CarveLip(List<Vector3> pos, List<Color32> col, List<byte> tags)
        {
            float[,] rune = RuneBand(512, 128);
            float r0 = MagiaKrag945Rules.LipRuneR0, r1 = MagiaKrag945Rules.LipRuneR1;
            for (int i = 0; i < pos.Count; ++i) {
                if (tags[i] != TagLip && tags[i] != TagTop) continue;
                Vector3 p = pos[i];
                float rxz = Mathf.Sqrt(p.x * p.x + p.z * p.z);
                if (rxz < r0 || rxz > r1) continue;
                float a = Mathf.Atan2(p.x, p.z);
                if (a < 0f) a += Mathf.PI * 2f;
                float u = a / (Mathf.PI * 2f);
                float v = (rxz - r0) / Mathf.Max(1e-4f, r1 - r0);
                float m = SampleBand(rune, u, v);
                if (m <= 0.04f) continue;
                pos[i] = new Vector3(p.x, p.y - (0.0045f * m), p.z);
                col[i] = ShadeCarve(m);
            }
        }

        /// <summary>
        /// Maps carve strength m in [0, 1] to a dark-to-amber colour, with byte casts truncating: m
        /// = 0 gives (30, 30, 33), m = 1 gives shade 0.45 and (154, 120, 60). A vertex just over
        /// the carving threshold, m = 0.05, gets (36, 35, 34).
        /// </summary>
        private static Color32 ShadeCarve(float m)
        {
            float shade = 1f - 0.55f * m;
            return new Color32(
                (byte)Mathf.Clamp(255f * (0.12f * shade + 0.55f * m), 0f, 255f),
                (byte)Mathf.Clamp(255f * (0.12f * shade + 0.42f * m), 0f, 255f),
                (byte)Mathf.Clamp(255f * (0.13f * shade + 0.18f * m), 0f, 255f),
                255);
        }

        /// <summary>
        /// Bilinear lookup in a [row, column] field: u wraps with Repeat and scales to 0..W-1, and
        /// v is flipped so v = 1 reads row 0. Clamping the base index to W-2 and H-2 keeps the +1
        /// neighbour in range, with fx or fy reaching 1 at the far edge, so the field must be at
        /// least 2x2. Example: u = 0.5 and W = 512 give x = 255.5, x0 = 255, fx = 0.5.
        /// </summary>
        private static float SampleBand(float[,] band, float u, float v)
        {
            int W = band.GetLength(1), H = band.GetLength(0);
            float x = Mathf.Repeat(u, 1f) * (W - 1);
            float y = Mathf.Clamp01(1f - v) * (H - 1);
            int x0 = Mathf.Clamp((int)x, 0, W - 2);
            int y0 = Mathf.Clamp((int)y, 0, H - 2);
            float fx = x - x0, fy = y - y0;
            return band[y0, x0] * (1 - fx) * (1 - fy)
                 + band[y0, x0 + 1] * fx * (1 - fy)
                 + band[y0 + 1, x0] * (1 - fx) * fy
                 + band[y0 + 1, x0 + 1] * fx * fy;
        }

        /// <summary>
        /// Returns the wall outline as (height, radius) points, from the floor at radius 0.594 out
        /// to 0.66 at height 0, then up and in to about 0.536, out over a small ridge at 0.565, and
        /// ending at the rim, height 0.12 and radius 0.56. Each key segment is split into pieces of
        /// roughly 0.004 measured as |dh| + |dr|, emitted without the segment's end point, which
        /// the next segment starts with; the last key is appended once, so no point repeats.
        /// </summary>
        private static Vector2[] Profile()
        {
            float r = 0.12f;
            float Ht = 0.66f, Hr = 0.54f, y0 = 0.56f;
            float Hrim = y0 + 0.005f;
            Vector2[] key = {
                new Vector2(0f, Ht * 0.9f), new Vector2(0f, Ht),
                new Vector2(r * 0.12f, Ht), new Vector2(r * 0.20f, Ht * 0.94f),
                new Vector2(r * 0.28f, Hr),
                new Vector2(r * 0.62f, Hr - 0.004f), new Vector2(r * 0.72f, y0 * 0.99f),
                new Vector2(r * 0.80f, Hrim), new Vector2(r * 0.90f, Hrim),
                new Vector2(r * 0.96f, y0),  new Vector2(r * 1.00f, y0),
            };
            List<Vector2> ring = new List<Vector2>();
            for (int k = 0; k < key.Length - 1; ++k) {
                Vector2 a = key[k], b = key[k + 1];
                // Example: the first segment has |dh| + |dr| = 0.066, so n = 16 (truncated from
                // 16.5); Max(1, ...) keeps at least one point for very short segments.
                int n = Mathf.Max(1, (int)((Mathf.Abs(b.x - a.x) + Mathf.Abs(b.y - a.y)) / 0.004f));
                for (int j = 0; j < n; ++j) {
                    float f = j / (float)n;
                    ring.Add(new Vector2(a.x + (b.x - a.x) * f, a.y + (b.y - a.y) * f));
                }
            }
            ring.Add(key[key.Length - 1]);
            return ring.ToArray();
        }

        /// <summary>
        /// Builds the rune overlay as its own two-sided mesh: a cylinder band at radius 0.535525
        /// spanning BandY0 to BandY1, and a flat ring from LipRuneR0 to LipRuneR1. Their UVs run
        /// around and across each piece in the same fractions CarveBand and CarveLip use, so
        /// RuneTexture's glyphs land at the same angles as the carved ones.
        /// </summary>
        internal static Mesh? BuildInlay()
        {
            if (s_inlay != null) return s_inlay;
            try {
                int S = 128;
                List<Vector3> pos = new List<Vector3>();
                List<Vector2> uv = new List<Vector2>();
                List<Color> col = new List<Color>();
                List<int> tri = new List<int>();
                float y0 = MagiaKrag945Rules.BandY0, y1 = MagiaKrag945Rules.BandY1;
                float rIn = 0.535525f;
                AddCylBand(pos, uv, col, tri, S, rIn, y0, y1, 0.008f, true);
                float R0 = MagiaKrag945Rules.LipRuneR0, R1 = MagiaKrag945Rules.LipRuneR1;
                // Height 0.1182 lies between the cap's top at 0.12 and the lowered lip ring at
                // 0.1175.
                float hOut = 0.1182f;
                AddAnnulus(pos, uv, col, tri, S, R0, R1, hOut, true);
                var m = new Mesh();
                m.name = "KragPodestRuny945";
                m.SetVertices(pos);
                m.SetUVs(0, uv);
                m.SetColors(col);
                m.triangles = tri.ToArray();
                m.RecalculateNormals();
                m.RecalculateBounds();
                s_inlay = m;
                return s_inlay;
            }
            catch (Exception ex) { MagiaLog.Site("MagiaKragGeom945.BuildInlay", ex); return null; }
        }

        /// <summary>
        /// Builds a shallow dish under the base. Keys are (height, radius) as in Profile, running
        /// from radius 0.50 just below y = 0 to a centre point at height -0.008; they are not
        /// subdivided, so nine keys give nine rings of 128 vertices in a fixed grey.
        /// </summary>
        internal static Mesh? BuildUnderside()
        {
            if (s_under != null) return s_under;
            try {
                int S = 128;
                float H = 0.50f;
                Vector2[] key = {
                    new Vector2(-0.0008f, H), new Vector2(-0.004f, H - 0.008f),
                    new Vector2(-0.008f, H - 0.016f), new Vector2(-0.010f, 0.42f),
                    new Vector2(-0.010f, 0.40f), new Vector2(-0.009f, 0.28f),
                    new Vector2(-0.009f, 0.26f), new Vector2(-0.008f, 0.02f),
                    new Vector2(-0.008f, 0.0f),
                };
                List<Vector3> pos = new List<Vector3>();
                List<Vector2> uv = new List<Vector2>();
                List<Color32> col = new List<Color32>();
                List<int> tri = new List<int>();
                float[] rAt = new float[key.Length];
                for (int k = 1; k < key.Length; ++k) {
                    float dx = key[k].x - key[k - 1].x;
                    float dy = key[k].y - key[k - 1].y;
                    rAt[k] = rAt[k - 1] + Mathf.Sqrt(dx * dx + dy * dy);
                }
                int NP = key.Length;
                for (int i = 0; i < NP; ++i) {
                    float h = key[i].x, r = key[i].y;
                    for (int s = 0; s < S; ++s) {
                        float a = s * Mathf.PI * 2f / S;
                        Vector3 p = r <= 1e-5f
                            ? new Vector3(0f, h, 0f)
                            : new Vector3(r * Mathf.Sin(a), h, r * Mathf.Cos(a));
                        pos.Add(p);
                        // The two outer rings, which drop steeply from the rim, use the
                        // cylindrical mapping with their arc length; the flatter inner rings use
                        // the planar mapping.
                        if (i >= 2) {
                            float u; float v;
                            MagiaKrag945Rules.PlanarUv(p.x, p.z, out u, out v);
                            uv.Add(new Vector2(u, v));
                        } else {
                            float u; float v;
                            MagiaKrag945Rules.CylUv(p.x, p.y, p.z, rAt[i], out u, out v);
                            uv.Add(new Vector2(u, v));
                        }
                        col.Add(new Color32(200, 200, 204, 255));
                    }
                }
                for (int i = 0; i < NP - 1; ++i) {
                    for (int s = 0; s < S; ++s) {
                        int a = i * S + s, b = i * S + (s + 1) % S;
                        int A = (i + 1) * S + s, B = (i + 1) * S + (s + 1) % S;
                        // Winding is a, b, A instead of Build's a, A, b, so front faces point the
                        // opposite way relative to the ring order.
                        tri.Add(a); tri.Add(b); tri.Add(A);
                        tri.Add(b); tri.Add(B); tri.Add(A);
                    }
                }
                var m = new Mesh();
                m.name = "KragSpod945";
                m.SetVertices(pos);
                m.SetUVs(0, uv);
                m.SetColors(col);
                m.SetTriangles(tri, 0, true);
                m.RecalculateNormals();
                m.RecalculateBounds();
                m.RecalculateTangents();
                s_under = m;
                return s_under;
            }
            catch (Exception ex) { MagiaLog.Site("MagiaKragGeom945.BuildUnderside", ex); return null; }
        }

        /// <summary>
        /// A two-sided rune ring from radius 0.28 to 0.40 at height -0.0125, below the dish surface
        /// there (-0.009 to -0.010), with the overlay colour and UV layout of AddAnnulus.
        /// </summary>
        internal static Mesh? BuildUndersideInlay()
        {
            if (s_underInlay != null) return s_underInlay;
            try {
                List<Vector3> pos = new List<Vector3>();
                List<Vector2> uv = new List<Vector2>();
                List<Color> col = new List<Color>();
                List<int> tri = new List<int>();
                AddAnnulus(pos, uv, col, tri, 128, 0.28f, 0.40f, -0.0125f, true);
                var m = new Mesh();
                m.name = "KragSpodRuny945";
                m.SetVertices(pos);
                m.SetUVs(0, uv);
                m.SetColors(col);
                m.triangles = tri.ToArray();
                m.RecalculateNormals();
                m.RecalculateBounds();
                s_underInlay = m;
                return s_underInlay;
            }
            catch (Exception ex) { MagiaLog.Site("MagiaKragGeom945.BuildUndersideInlay", ex); return null; }
        }

        /// <summary>
        /// Builds a soft glow volume from stacked translucent surfaces: nine layers at heights 0 to
        /// 1, each with six rings from radius 0 to 0.403 of 32 vertices. Alpha is 0.22 f + 0.10 f
        /// squared, where f = exp(-2.4 rn squared) times a sine arc over height, so it is 0 on the
        /// bottom and top layers, peaks at 0.32 on the axis at mid-height, and is about 0.021 on
        /// the outer ring there. No UVs are set.
        /// </summary>
        internal static Mesh? BuildMist()
        {
            if (s_mist != null) return s_mist;
            try {
                int S = 32;
                int rings = 6;
                int halfSeg = 8;
                float sag = 0.403f;
                List<Vector3> pos = new List<Vector3>();
                List<Color> col = new List<Color>();
                List<int> tri = new List<int>();
                for (int sy = 0; sy <= halfSeg; ++sy) {
                    float nt = sy / (float)halfSeg;
                    float arc = Mathf.Sin(nt * Mathf.PI);
                    // Max(0, ...) guards against sin(pi) coming out as a tiny negative, which Pow
                    // with exponent 0.85 would turn into NaN.
                    arc = Mathf.Pow(Mathf.Max(0f, arc), 0.85f);
                    for (int ri = 0; ri < rings; ++ri) {
                        float rn = ri / (float)(rings - 1);
                        float rad = rn * sag;
                        float fall = Mathf.Exp(-rn * rn * 2.4f) * arc;
                        Color c = new Color(1f, 0.78f, 0.35f,
                            Mathf.Clamp01(0.22f * fall + 0.10f * fall * fall));
                        for (int a = 0; a < S; ++a) {
                            float an = a * Mathf.PI * 2f / S;
                            pos.Add(new Vector3(rad * Mathf.Sin(an), nt, rad * Mathf.Cos(an)));
                            col.Add(c);
                        }
                    }
                }
                // Vertex index for layer y, ring rr and segment a; a % S closes each ring.
                int V(int y, int rr, int a) { return y * (rings * S) + rr * S + (a % S); }
                // Each cell adds a vertical quad between layers sy and sy + 1 on ring ri and a
                // horizontal quad between rings ri and ri + 1 on layer sy. The outer ring only
                // bounds horizontal quads, and the top layer gets none.
                for (int sy = 0; sy < halfSeg; ++sy) {
                    for (int ri = 0; ri < rings - 1; ++ri) {
                        for (int a = 0; a < S; ++a) {
                            int v00 = V(sy, ri, a), v01 = V(sy, ri, a + 1);
                            int v10 = V(sy + 1, ri, a), v11 = V(sy + 1, ri, a + 1);
                            tri.Add(v00); tri.Add(v10); tri.Add(v01);
                            tri.Add(v01); tri.Add(v10); tri.Add(v11);
                            int w00 = V(sy, ri + 1, a), w01 = V(sy, ri + 1, a + 1);
                            tri.Add(v00); tri.Add(v01); tri.Add(w00);
                            tri.Add(v01); tri.Add(w01); tri.Add(w00);
                        }
                    }
                }
                var m = new Mesh();
                m.name = "KragSzczelinaMgla";
                m.SetVertices(pos);
                m.SetColors(col);
                m.triangles = tri.ToArray();
                m.RecalculateNormals();
                m.RecalculateBounds();
                s_mist = m;
                return s_mist;
            }
            catch (Exception ex) { MagiaLog.Site("MagiaKragGeom945.BuildMist", ex); return null; }
        }

        /// <summary>
        /// Appends a (rings + 1) by (segs + 1) grid forming a vertical band at radius r between y0
        /// and y1, with indices offset by the incoming pos.Count so it can share lists with other
        /// pieces. The column at a = segs repeats the a = 0 position with u = 1, giving the UVs a
        /// seam instead of wrapping back to 0. With twoSided each quad is added again with reversed
        /// winding so it shows from both sides under back-face culling.
        /// </summary>
        private static void AddCylBand(List<Vector3> pos, List<Vector2> uv, List<Color> col, List<int> tris,
            int segs, float r, float y0, float y1, float halfH, bool twoSided)
        {
            int baseIdx = pos.Count;
            const int rings = 6;
            Color c = new Color(1f, 0.82f, 0.40f, 1f);
            for (int ri = 0; ri <= rings; ++ri) {
                float nt = ri / (float)rings;
                float y = y0 + (y1 - y0) * nt;
                for (int a = 0; a <= segs; ++a) {
                    float na = a / (float)segs;
                    float ang = na * Mathf.PI * 2f;
                    pos.Add(new Vector3(r * Mathf.Sin(ang), y, r * Mathf.Cos(ang)));
                    uv.Add(new Vector2(na, nt));
                    col.Add(c);
                }
            }
            int stride = segs + 1;
            for (int ri = 0; ri < rings; ++ri) {
                for (int a = 0; a < segs; ++a) {
                    int i0 = baseIdx + ri * stride + a;
                    int i1 = i0 + 1, i2 = i0 + stride, i3 = i2 + 1;
                    tris.Add(i0); tris.Add(i2); tris.Add(i1);
                    tris.Add(i1); tris.Add(i2); tris.Add(i3);
                    if (twoSided) {
                        tris.Add(i0); tris.Add(i1); tris.Add(i2);
                        tris.Add(i1); tris.Add(i3); tris.Add(i2);
                    }
                }
            }
        }

        /// <summary>
        /// Same grid and two-sided handling as AddCylBand but flat: six rows step the radius from
        /// r0 to r1 at constant height y, with v = 0 on the inner edge and 1 on the outer.
        /// </summary>
        private static void AddAnnulus(List<Vector3> pos, List<Vector2> uv, List<Color> col, List<int> tris,
            int segs, float r0, float r1, float y, bool twoSided)
        {
            int baseIdx = pos.Count;
            const int rings = 5;
            Color c = new Color(1f, 0.82f, 0.40f, 1f);
            for (int ri = 0; ri <= rings; ++ri) {
                float nt = ri / (float)rings;
                float rad = r0 + (r1 - r0) * nt;
                for (int a = 0; a <= segs; ++a) {
                    float na = a / (float)segs;
                    float ang = na * Mathf.PI * 2f;
                    pos.Add(new Vector3(rad * Mathf.Sin(ang), y, rad * Mathf.Cos(ang)));
                    uv.Add(new Vector2(na, nt));
                    col.Add(c);
                }
            }
            int stride = segs + 1;
            for (int ri = 0; ri < rings; ++ri) {
                for (int a = 0; a < segs; ++a) {
                    int i0 = baseIdx + ri * stride + a;
                    int i1 = i0 + 1;
                    int i2 = i0 + stride;
                    int i3 = i2 + 1;
                    tris.Add(i0); tris.Add(i2); tris.Add(i1);
                    tris.Add(i1); tris.Add(i2); tris.Add(i3);
                    if (twoSided) {
                        tris.Add(i0); tris.Add(i1); tris.Add(i2);
                        tris.Add(i1); tris.Add(i3); tris.Add(i2);
                    }
                }
            }
        }

        /// <summary>
        /// Rasterises a w by h field of rune strengths in [0, 1], indexed [row, column]: two border
        /// stripes of 0.55 near the first and last rows and 24 glyphs in equal cells across the
        /// width. Stamp keeps the maximum, so overlaps never exceed 1, and drops pixels outside the
        /// field.
        /// </summary>
        internal static float[,] RuneBand(int w, int h)
        {
            float[,] m = new float[h, w];
            void Stamp(int x, int y, float v) { if (x < 0 || y < 0 || x >= w || y >= h) return; if (v > m[y, x]) m[y, x] = v; }
            void Line(float x0, float y0, float x1, float y1, float width)
            {
                float dx = x1 - x0, dy = y1 - y0;
                float len = Mathf.Sqrt(dx * dx + dy * dy);
                // Lengths under half a pixel are raised so a zero-length stroke still stamps;
                // steps = len + 2 keeps samples less than a pixel apart.
                if (len < 0.5f) len = 0.5f;
                int steps = (int)len + 2;
                for (int s = 0; s <= steps; ++s) {
                    float t = s / (float)steps;
                    float x = x0 + dx * t, y = y0 + dy * t;
                    int rad = Mathf.Max(1, (int)width);
                    for (int oy = -rad; oy <= rad; ++oy) {
                        for (int ox = -rad; ox <= rad; ++ox) {
                            float dist = Mathf.Sqrt(ox * ox + oy * oy);
                            if (dist > width) continue;
                            // Each sample stamps a disc of radius width with linear falloff, 1 at
                            // the centre and 0 at the rim; width 4.096 puts 0.51 two pixels out.
                            Stamp((int)(x + ox + 0.5f), (int)(y + oy + 0.5f), 1f - dist / width);
                        }
                    }
                }
            }
            for (int x = 0; x < w; ++x) {
                // For h = 160 the first stripe covers rows 11 to 16.
                for (int y = (int)(h * 0.07f); y <= (int)(h * 0.10f); ++y) Stamp(x, y, 0.55f);
                for (int y = (int)(h * 0.90f); y <= (int)(h * 0.93f); ++y) Stamp(x, y, 0.55f);
            }
            Vector2[][][] glyphs = Strokes();
            // Each glyph gets w / 24 columns (21.33 for w = 512) less a 16% margin each side, and
            // rows 0.16h to 0.84h (25.6 to 134.4 for h = 160); unit stroke coordinates map
            // linearly into that box, with y growing with the row index. Stroke width is w *
            // 0.008, at least 1.4, so 4.096 at w = 512.
            float cell = w / 24f;
            float pad = 0.16f;
            float width3 = Mathf.Max(1.4f, w * 0.008f);
            float yTop = h * 0.16f, yBot = h * 0.84f;
            // Only the first 24 glyphs are drawn, fewer if Strokes returns fewer.
            for (int k = 0; k < 24 && k < glyphs.Length; ++k) {
                float x0 = k * cell + cell * pad, x1 = k * cell + cell * (1f - pad);
                foreach (Vector2[] stroke in glyphs[k])
                    for (int i = 0; i < stroke.Length - 1; ++i) {
                        Vector2 a = stroke[i], b = stroke[i + 1];
                        Line(x0 + a.x * (x1 - x0), yTop + a.y * (yBot - yTop), x0 + b.x * (x1 - x0), yTop + b.y * (yBot - yTop), width3);
                    }
            }
            return m;
        }

        /// <summary>
        /// Returns 24 glyphs, each a set of polylines in a unit cell, written as flat x, y pairs
        /// that S pairs up; an odd trailing value would be dropped.
        /// </summary>
        private static Vector2[][][] Strokes()
        {
            Vector2[] S(float[] xy) { var a = new Vector2[xy.Length / 2]; for (int i = 0; i < a.Length; ++i) a[i] = new Vector2(xy[2 * i], xy[2 * i + 1]); return a; }
            return new Vector2[][][] {
                new[] { S(new[] { .25f, .85f, .25f, .15f, .75f, .35f, .25f, .50f, .75f, .70f }) },
                new[] { S(new[] { .30f, .85f, .30f, .15f, .70f, .15f, .70f, .85f }) },
                new[] { S(new[] { .30f, .85f, .30f, .15f }), S(new[] { .30f, .50f, .75f, .75f }), S(new[] { .30f, .50f, .75f, .25f }) },
                new[] { S(new[] { .30f, .85f, .30f, .15f }), S(new[] { .30f, .25f, .75f, .40f, .30f, .55f }) },
                new[] { S(new[] { .30f, .85f, .30f, .15f }), S(new[] { .30f, .25f, .70f, .25f, .70f, .50f, .30f, .50f }) },
                new[] { S(new[] { .25f, .20f, .75f, .50f, .25f, .80f }) },
                new[] { S(new[] { .20f, .20f, .80f, .80f }), S(new[] { .80f, .20f, .20f, .80f }) },
                new[] { S(new[] { .30f, .85f, .30f, .15f }), S(new[] { .30f, .25f, .70f, .40f, .30f, .55f }) },
                new[] { S(new[] { .25f, .85f, .25f, .15f }), S(new[] { .75f, .85f, .75f, .15f }), S(new[] { .25f, .35f, .75f, .65f }) },
                new[] { S(new[] { .35f, .85f, .55f, .15f }), S(new[] { .25f, .35f, .75f, .55f }) },
                new[] { S(new[] { .50f, .85f, .50f, .15f }) },
                new[] { S(new[] { .25f, .35f, .50f, .20f, .50f, .55f }), S(new[] { .75f, .65f, .50f, .80f, .50f, .45f }) },
                new[] { S(new[] { .50f, .15f, .50f, .85f }), S(new[] { .30f, .30f, .50f, .15f, .70f, .30f }) },
                new[] { S(new[] { .30f, .85f, .30f, .25f, .70f, .25f, .70f, .50f, .30f, .50f }) },
                new[] { S(new[] { .50f, .85f, .50f, .15f }), S(new[] { .25f, .35f, .50f, .15f, .75f, .35f }) },
                new[] { S(new[] { .25f, .70f, .50f, .20f, .60f, .55f, .75f, .30f }) },
                new[] { S(new[] { .50f, .15f, .50f, .85f }), S(new[] { .25f, .35f, .50f, .15f, .75f, .35f }) },
                new[] { S(new[] { .30f, .85f, .30f, .15f }), S(new[] { .30f, .25f, .70f, .35f, .30f, .50f, .70f, .65f, .30f, .80f }) },
                new[] { S(new[] { .25f, .85f, .25f, .15f, .75f, .15f, .75f, .85f }) },
                new[] { S(new[] { .25f, .85f, .25f, .15f, .75f, .35f, .75f, .85f }), S(new[] { .25f, .35f, .75f, .15f }) },
                new[] { S(new[] { .30f, .85f, .30f, .15f, .70f, .35f }) },
                new[] { S(new[] { .30f, .50f, .50f, .25f, .70f, .50f, .50f, .75f, .30f, .50f }) },
                new[] { S(new[] { .50f, .20f, .25f, .45f, .25f, .80f, .50f, .55f, .75f, .80f, .75f, .45f, .50f, .20f }) },
                new[] { S(new[] { .25f, .20f, .75f, .50f, .25f, .80f, .25f, .20f }), S(new[] { .75f, .20f, .25f, .50f, .75f, .80f, .75f, .20f }) },
            };
        }

        /// <summary>
        /// Bakes the 512x160 rune field into an RGBA texture of one warm colour with the field
        /// value as alpha. Band row y goes to texture row H - 1 - y because Texture2D row 0 is the
        /// bottom, so the field's row 0 sits at v = 1, as SampleBand reads it. Repeat wrap lets u
        /// continue around a ring; there are no mipmaps, and Apply(false, false) leaves the texture
        /// readable.
        /// </summary>
        internal static Texture2D? RuneTexture()
        {
            if (s_runeTex != null) return s_runeTex;
            float[,] band = RuneBand(512, 160);
            int H = band.GetLength(0), W = band.GetLength(1);
            var tex = new Texture2D(W, H, TextureFormat.RGBA32, false);
            tex.name = "KragRunyPodest945";
            tex.filterMode = FilterMode.Bilinear;
            tex.wrapMode = TextureWrapMode.Repeat;
            var px = new Color32[W * H];
            for (int y = 0; y < H; ++y) {
                for (int x = 0; x < W; ++x) {
                    byte a = (byte)Mathf.Clamp(band[y, x] * 255f, 0f, 255f);
                    px[(H - 1 - y) * W + x] = new Color32(255, 210, 110, a);
                }
            }
            tex.SetPixels32(px);
            tex.Apply(false, false);
            s_runeTex = tex;
            return s_runeTex;
        }

        /// <summary>
        /// Bakes a 64x64 white sprite whose alpha is exp(-3.4 d2)(1 - d2), with d2 the squared
        /// distance from the centre in half-widths, and 0 at and beyond d2 = 1 so the clamped edges
        /// stay transparent. Centre 31.5 sits between pixels 31 and 32, giving the four central
        /// pixels alpha 254; at d2 = 0.5 alpha is 23.
        /// </summary>
        internal static Texture2D? SoftBlob()
        {
            if (s_blob != null) return s_blob;
            var tex = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            tex.name = "KragSzczelinaBlob945";
            tex.filterMode = FilterMode.Bilinear;
            tex.wrapMode = TextureWrapMode.Clamp;
            var px = new Color32[64 * 64];
            float c = 31.5f;
            for (int y = 0; y < 64; ++y)
                for (int x = 0; x < 64; ++x) {
                    float dx = (x - c) / c, dy = (y - c) / c;
                    float d2 = dx * dx + dy * dy;
                    float a = d2 >= 1f ? 0f : Mathf.Exp(-d2 * 3.4f) * (1f - d2);
                    px[y * 64 + x] = new Color32(255, 255, 255, (byte)Mathf.Clamp(a * 255f, 0f, 255f));
                }
            tex.SetPixels32(px);
            tex.Apply(false, false);
            s_blob = tex;
            return s_blob;
        }

        /// <summary>
        /// Builds the pedestal's material over the baked albedo. With the legacy vertex-lit shader
        /// it sets a 0.82 grey tint, a faint warm emission where that property exists, and queue
        /// 2000; otherwise it takes the first of Standard, Custom/Piece or Diffuse that Shader.Find
        /// resolves, sets the tint to white and hands the material to MagiaPieceRipple937.Zero.
        /// </summary>
        internal static Material? MakeMaterial()
        {
            if (s_mat != null) return s_mat;
            try {
                var alb = BakeAlbedo();
                var sh = Shader.Find("Legacy Shaders/VertexLit");
                if (sh != null) {
                    s_mat = new Material(sh);
                    s_mat.name = "KragPodest945";
                    s_mat.mainTexture = alb;
                    s_mat.SetColor("_Color", new Color(0.82f, 0.82f, 0.82f, 1f));
                    if (s_mat.HasProperty("_Emission")) s_mat.SetColor("_Emission", new Color(0.015f, 0.012f, 0.009f));
                    s_mat.renderQueue = 2000;
                    return s_mat;
                }
                var sEf = Shader.Find("Standard") ?? Shader.Find("Custom/Piece") ?? Shader.Find("Diffuse");
                s_mat = new Material(sEf);
                s_mat.name = "KragPodest945";
                s_mat.mainTexture = alb;
                if (s_mat.HasProperty("_Color")) s_mat.SetColor("_Color", Color.white);
                MagiaPieceRipple937.Zero(s_mat);
                return s_mat;
            }
            catch (Exception ex) { MagiaLog.Site("MagiaKragGeom945.MakeMaterial", ex); return new Material(Shader.Find("Diffuse") ?? Shader.Find("Standard")); }
        }

        /// <summary>
        /// Copies the pedestal material, building it first if needed, so the copy shares shader and
        /// albedo but takes its own 0.78/0.80 tint without changing the original; returns null only
        /// when the base material is null.
        /// </summary>
        internal static Material? MakeUndersideMaterial()
        {
            if (s_underMat != null) return s_underMat;
            var baseMat = MakeMaterial();
            if (baseMat == null) return null;
            s_underMat = new Material(baseMat);
            s_underMat.name = "KragSpod945";
            if (s_underMat.HasProperty("_Color")) s_underMat.SetColor("_Color", new Color(0.78f, 0.78f, 0.80f, 1f));
            return s_underMat;
        }

        /// <summary>
        /// Tries three sources for the overlay material in order: a textured material from
        /// MagiaWorldFx, a vertex-coloured one, then a legacy vertex-lit or Diffuse material with
        /// the rune texture, amber tint and strong emission. Queue 2450, Unity's alpha-test queue,
        /// makes it render after the pedestal at 2000.
        /// </summary>
        internal static Material? MakeInlayMaterial()
        {
            if (s_inlayMat != null) return s_inlayMat;
            try {
                var tex = RuneTexture();
                Material? m = MagiaWorldFx.Textured(tex, new Color(1.0f, 0.82f, 0.42f, 0.95f));
                if (m == null) m = MagiaWorldFx.VertexColored(new Color(1.0f, 0.82f, 0.42f, 0.90f));
                if (m == null) {
                    m = new Material(Shader.Find("Legacy Shaders/VertexLit") ?? Shader.Find("Diffuse"));
                    m.mainTexture = tex;
                    if (m.HasProperty("_Color")) m.SetColor("_Color", new Color(1f, 0.82f, 0.42f, 1f));
                    if (m.HasProperty("_Emission")) m.SetColor("_Emission", new Color(0.55f, 0.38f, 0.12f));
                }
                m.name = "KragPodestRuny945";
                m.renderQueue = 2450;
                s_inlayMat = m;
                return s_inlayMat;
            }
            catch (Exception ex) { MagiaLog.Site("MagiaKragGeom945.MakeInlayMaterial", ex); return null; }
        }

        /// <summary>
        /// Bakes a 512x512 sRGB albedo with mipmaps in two passes over an optional detail image,
        /// sampled nearest-neighbour and stretched to 512. Pass one turns the detail red channel
        /// into a luminance byte and sums its Luma for the mean; pass two hands each luminance, the
        /// mean, the table from Lut, the detail RGB and the GrafitLook settings to Recolor. If
        /// loading fails, the error is logged and every pixel uses 128 for red and 0 for green and
        /// blue.
        /// </summary>
        private static Texture2D BakeAlbedo()
        {
            if (s_alb != null) return s_alb;
            const int W = 512;
            var tex = new Texture2D(W, W, TextureFormat.RGB24, true, false);
            tex.name = "KragPodestGrafit945";
            tex.filterMode = FilterMode.Bilinear;
            tex.wrapMode = TextureWrapMode.Repeat;
            tex.anisoLevel = 4;
            MagiaBudowle938Rules.Look look = MagiaBudowle938Rules.GrafitLook(1f, "Srebrne", 0.5f);
            Color32[]? det = null;
            int dw = 0, dh = 0;
            try {
                var src = MagiaPillar.LoadTexture("MagiaRuniczna.Budowle938.detal_grafit.png", false, false, true);
                if (src != null) { dw = src.width; dh = src.height; det = src.GetPixels32(); }
            }
            catch (Exception ex) { MagiaLog.Site("MagiaKragGeom945.detal", ex); }
            var L = new byte[W * W];
            double sum = 0;
            for (int y = 0; y < W; ++y) for (int x = 0; x < W; ++x) {
                byte dv = 128;
                if (det != null && dw > 0) {
                    // Scales pixel x to a detail column, with long guarding x * dw against
                    // overflow; for example x = 256 with dw = 1024 gives column 512.
                    int dx = (int)((long)x * dw / W) % dw; if (dx < 0) dx += dw;
                    int dy = (int)((long)y * dh / W) % dh; if (dy < 0) dy += dh;
                    dv = det[dy * dw + dx].r;
                }
                // Spreads the detail red value about 20 around 118: dv = 200 gives 118 + 72 * 20 /
                // 128 = 118 + 11 = 129 with integer division, and dv = 0 gives 98.
                int v = 118 + (dv - 128) * 20 / 128;
                if (v < 70) v = 70; if (v > 170) v = 170;
                L[y * W + x] = (byte)v;
                // Blue is taken 2 above red and green, the same bias the second pass applies.
                sum += MagiaBudowle938Rules.Luma((byte)v, (byte)v, (byte)(v + 2));
            }
            float mean = (float)(sum / (W * W));
            float[] lut = MagiaBudowle938Rules.Lut(mean, look);
            var px = new Color32[W * W];
            for (int y = 0; y < W; ++y) for (int x = 0; x < W; ++x) {
                byte dR = 128, dG = 0, dB = 0;
                if (det != null && dw > 0) {
                    int dx = (int)((long)x * dw / W) % dw; if (dx < 0) dx += dw;
                    int dy = (int)((long)y * dh / W) % dh; if (dy < 0) dy += dh;
                    var d = det[dy * dw + dx];
                    dR = d.r; dG = d.g; dB = d.b;
                }
                byte b = L[y * W + x];
                MagiaBudowle938Rules.Recolor(b, b, (byte)Mathf.Clamp(b + 2, 0, 255),
                    mean, lut, dR, dG, dB, look, out byte r, out byte g, out byte bb);
                px[y * W + x] = new Color32(r, g, bb, 255);
            }
            tex.SetPixels32(px);
            // Generates mipmaps and then releases the CPU copy, so the texture can no longer be
            // read from script.
            tex.Apply(true, true);
            s_alb = tex;
            return s_alb;
        }
    }
}
