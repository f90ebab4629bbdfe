/*
 * Draws a mesh from MagiaConverterGeo.Build(0) as a small shaded icon and returns n×n RGBA bytes,
 * row by row with 4 bytes per pixel. Vertices are turned by a fixed yaw and pitch, and their
 * projected bounds are fitted to a grid three times finer than the output. Triangles are drawn
 * into that grid with a depth buffer and lit from interpolated normals. Then a dark outline is
 * added around the covered samples, and each 3×3 block is averaged into one output pixel. Only the
 * first four triangle lists are read. List 0 gets a flat colour, and later lists sample the atlas
 * when it loaded.
 */
using System;
using UnityEngine;

namespace MagiaRuniczna
{
    internal static class MagiaHeartIcon
    {
        internal static byte[] Render(int n, bool lit)
        {
            // Sizes below 16 are raised to 16, so the result is never smaller than 16×16×4 = 1024
            // bytes.
            if (n < 16) n = 16;
            MagiaConverterGeo.Cube cube = MagiaConverterGeo.Build(0);
            byte[] atlas = null;
            // If Atlas throws, the error goes to MagiaLog.Site and drawing goes on with atlas
            // null; every triangle then takes the flat lightCol path.
            try { atlas = MagiaConverterGeo.Atlas(); } catch (Exception e) { MagiaLog.Site("MagiaHeartIcon.Atlas", e); }
            // The atlas is read as a 256×256 grid of RGBA texels, 4 bytes each, in rows.
            int asz = 256;

            // After rot, X and Y are screen coordinates and Z is depth, with a larger Z counting
            // as nearer (see the depth test below).
            float yaw = -38f * (float)Math.PI / 180f;
            float pitch = 24f * (float)Math.PI / 180f;
            float cy = (float)Math.Cos(yaw), syaw = (float)Math.Sin(yaw);
            float cp = (float)Math.Cos(pitch), sp = (float)Math.Sin(pitch);

            MagiaAltarIcon.V3 rot(MagiaAltarIcon.V3 p)
            {
                float rx = p.X * cy + p.Z * syaw, rz = -p.X * syaw + p.Z * cy;
                return new MagiaAltarIcon.V3(rx, p.Y * cp - rz * sp, p.Y * sp + rz * cp);
            }
            MagiaAltarIcon.V3 rotN(MagiaAltarIcon.V3 nn)
            {
                float rx = nn.X * cy + nn.Z * syaw, rz = -nn.X * syaw + nn.Z * cy;
                return new MagiaAltarIcon.V3(rx, nn.Y * cp - rz * sp, nn.Y * sp + rz * cp);
            }
            MagiaAltarIcon.V3 pos(int i) { int o = i * 3; return new MagiaAltarIcon.V3(cube.Pos[o], cube.Pos[o + 1], cube.Pos[o + 2]); }
            MagiaAltarIcon.V3 nrm(int i) { int o = i * 3; return new MagiaAltarIcon.V3(cube.Nrm[o], cube.Nrm[o + 1], cube.Nrm[o + 2]); }
            void uv(int i, out float u, out float v)
            {
                // With no UV array, every vertex samples the atlas centre.
                if (cube.Uv == null) { u = v = 0.5f; return; }
                int o = i * 2; u = cube.Uv[o]; v = cube.Uv[o + 1];
            }
            void skin(float u, float v, out float r, out float g, out float b)
            {
                r = g = b = 0.2f;
                if (atlas == null) return;
                // UVs wrap, so u = 1.25 becomes 0.25 and xi = (int)(0.25 × 255) = 63.
                int xi = (int)(Wrap01(u) * (asz - 1));
                int yi = (int)(Wrap01(v) * (asz - 1));
                int ao = (yi * asz + xi) * 4;
                float a = atlas[ao + 3] / 255f;
                // Texels with alpha under 0.04 (about 10/255) give a fixed dark violet instead of
                // their stored colour.
                if (a < 0.04f) { r = 0.12f; g = 0.1f; b = 0.14f; return; }
                r = atlas[ao] / 255f; g = atlas[ao + 1] / 255f; b = atlas[ao + 2] / 255f;
                if (lit)
                {
                    // The lit mode brightens and shifts toward blue; for example r = 0.5 gives
                    // min(1, 0.725 + 0.18) = 0.905.
                    r = Math.Min(1f, r * 1.45f + 0.18f);
                    g = Math.Min(1f, g * 1.30f + 0.10f);
                    b = Math.Min(1f, b * 1.50f + 0.28f);
                }
                else
                {
                    r *= 0.45f; g *= 0.45f; b *= 0.50f;
                }
            }

            // Rysowanie w siatce 3x3 na piksel, potem uśrednianie i pokrycie.
            const int pixW = 3;
            // With n = 32, sn = 96 and each buffer holds 9216 samples.
            int sn = n * pixW;
            float[] depth = new float[sn * sn];
            float[] rr = new float[sn * sn];
            float[] gg = new float[sn * sn];
            float[] bb = new float[sn * sn];
            bool[] cov = new bool[sn * sn];
            // Depth starts far below any real z, so the first fragment at a sample always passes.
            for (int k = 0; k < depth.Length; k++) depth[k] = -1e9f;

            // This first pass only measures the bounds of the rotated vertices. It walks the same
            // four lists as the drawing pass, so the fit matches what gets drawn.
            float minX = 9f, maxX = -9f, minY = 9f, maxY = -9f;
            for (int ti = 0; ti < cube.Tris.Length && ti < 4; ti++)
            {
                var ix = cube.Tris[ti];
                if (ix == null) continue;
                for (int k = 0; k + 2 < ix.Count; k += 3)
                {
                    var a = rot(pos(ix[k])); var b = rot(pos(ix[k + 1])); var c = rot(pos(ix[k + 2]));
                    minX = Math.Min(minX, Math.Min(a.X, Math.Min(b.X, c.X)));
                    maxX = Math.Max(maxX, Math.Max(a.X, Math.Max(b.X, c.X)));
                    minY = Math.Min(minY, Math.Min(a.Y, Math.Min(b.Y, c.Y)));
                    maxY = Math.Max(maxY, Math.Max(a.Y, Math.Max(b.Y, c.Y)));
                }
            }
            float span = Math.Max(maxX - minX, maxY - minY);
            // The larger extent is scaled to 95% of the grid; a span of 2 units with sn = 96 gives
            // 45.6 samples per unit. The bounds centre maps to sn/2.
            float span2 = sn * 0.95f / Math.Max(0.0001f, span);
            float ptXo = (minX + maxX) * 0.5f, ptYo = (minY + maxY) * 0.5f;
            MagiaAltarIcon.V3 light2 = Norm(new MagiaAltarIcon.V3(-0.45f, 0.7f, 0.6f));
            float[] lightCol = lit ? new[] { 0.16f, 0.15f, 0.2f } : new[] { 0.09f, 0.08f, 0.11f };

            for (int ti = 0; ti < cube.Tris.Length && ti < 4; ti++)
            {
                var ix = cube.Tris[ti];
                if (ix == null) continue;
                // List 0 never uses the atlas; later lists use it only when it loaded.
                bool atlasTri = ti > 0 && atlas != null;
                for (int k = 0; k + 2 < ix.Count; k += 3)
                {
                    int i0 = ix[k], i1 = ix[k + 1], i2 = ix[k + 2];
                    var a = rot(pos(i0)); var b = rot(pos(i1)); var c = rot(pos(i2));
                    float bx0 = (a.X - ptXo) * span2 + sn * 0.5f, by0 = (a.Y - ptYo) * span2 + sn * 0.5f;
                    float bx1 = (b.X - ptXo) * span2 + sn * 0.5f, by1 = (b.Y - ptYo) * span2 + sn * 0.5f;
                    float bx2 = (c.X - ptXo) * span2 + sn * 0.5f, by2 = (c.Y - ptYo) * span2 + sn * 0.5f;
                    // This is twice the signed screen area. Dividing by it below gives correct
                    // barycentric weights for either winding, so only degenerate triangles are
                    // skipped.
                    float area = (by1 - by2) * (bx0 - bx2) + (bx2 - bx1) * (by0 - by2);
                    if (Math.Abs(area) < 1e-9f) continue;
                    float au0, av0, au1, av1, au2, av2;
                    uv(i0, out au0, out av0); uv(i1, out au1, out av1); uv(i2, out au2, out av2);
                    MagiaAltarIcon.V3 na = rotN(nrm(i0)), nb = rotN(nrm(i1)), nc = rotN(nrm(i2));

                    int x0 = Math.Max(0, (int)Math.Floor(Math.Min(bx0, Math.Min(bx1, bx2))));
                    int x1 = Math.Min(sn - 1, (int)Math.Ceiling(Math.Max(bx0, Math.Max(bx1, bx2))));
                    int y0t = Math.Max(0, (int)Math.Floor(Math.Min(by0, Math.Min(by1, by2))));
                    int y1t = Math.Min(sn - 1, (int)Math.Ceiling(Math.Max(by0, Math.Max(by1, by2))));
                    for (int y = y0t; y <= y1t; y++)
                    {
                        for (int x = x0; x <= x1; x++)
                        {
                            // Samples are taken at cell centres. The small negative tolerance
                            // keeps cells on a shared edge from falling through both triangles.
                            float fx = x + 0.5f, fy = y + 0.5f;
                            float u = ((by1 - by2) * (fx - bx2) + (bx2 - bx1) * (fy - by2)) / area;
                            float v = ((by2 - by0) * (fx - bx2) + (bx0 - bx2) * (fy - by2)) / area;
                            float w = 1f - u - v;
                            if (u < -1e-5f || v < -1e-5f || w < -1e-5f) continue;
                            float z = u * a.Z + v * b.Z + w * c.Z;
                            int idx = y * sn + x;
                            // The test is strict, so a later fragment at equal depth leaves the
                            // earlier one in place.
                            if (z <= depth[idx]) continue;
                            MagiaAltarIcon.V3 wn = Norm(new MagiaAltarIcon.V3(u * na.X + v * nb.X + w * nc.X, u * na.Y + v * nb.Y + w * nc.Y, u * na.Z + v * nb.Z + w * nc.Z));
                            // Normals are flipped toward the viewer, so back faces are lit like
                            // front faces.
                            if (wn.Z < 0f) wn = new MagiaAltarIcon.V3(-wn.X, -wn.Y, -wn.Z);
                            float lnd = Math.Max(0f, wn.X * light2.X + wn.Y * light2.Y + wn.Z * light2.Z);
                            // Shade ranges from 0.4 to 1.2; values above 1 are clamped when
                            // stored.
                            float shade = 0.4f + 0.8f * lnd;

                            float r_, g_, b_;
                            if (atlasTri)
                            {
                                float u_ = u * au0 + v * au1 + w * au2, v_ = u * av0 + v * av1 + w * av2;
                                skin(u_, v_, out r_, out g_, out b_);
                                float glow = lit ? 0.7f : 0.15f;
                                // Glow blends lit and unlit colour. With lit set, r_ = 0.5 and
                                // shade = 0.4: 0.5·0.4·0.3 + 0.5·0.7·1.2 = 0.48.
                                r_ = r_ * shade * (1f - glow) + r_ * glow * 1.2f;
                                g_ = g_ * shade * (1f - glow) + g_ * glow * 1.2f;
                                b_ = b_ * shade * (1f - glow) + b_ * glow * 1.25f;
                            }
                            else
                            {
                                r_ = lightCol[0] * shade; g_ = lightCol[1] * shade; b_ = lightCol[2] * shade;
                            }

                            depth[idx] = z;
                            rr[idx] = Clamp01(r_); gg[idx] = Clamp01(g_); bb[idx] = Clamp01(b_);
                            cov[idx] = true;
                        }
                    }
                }
            }

            // Ciemny obrys wokół bryły
            int rad = Math.Max(1, pixW);
            bool[] ring = new bool[sn * sn];
            // Each uncovered sample searches a disc of radius rad for a covered neighbour. Marks
            // go to a separate array so new outline samples don't grow the outline further.
            for (int i = 0; i < sn * sn; i++)
            {
                if (!cov[i])
                {
                    bool found = false;
                    // The break leaves only the inner loop; the !found test ends the outer one.
                    for (int yy = -rad; yy <= rad && !found; yy++)
                    {
                        for (int xx = -rad; xx <= rad; xx++)
                        {
                            if (xx * xx + yy * yy > rad * rad) continue;

                            int x2 = (i % sn) + xx, y2 = (i / sn) + yy;
                            if (x2 < 0 || y2 < 0 || x2 >= sn || y2 >= sn) continue;
                            if (cov[y2 * sn + x2]) { found = true; break; }
                        }
                    }
                    ring[i] = found;
                }
            }
            for (int i = 0; i < ring.Length; i++)
            {
                if (ring[i])
                {
                    // Outline samples are marked covered, so they add to colour and alpha below.
                    rr[i] = 0.06f; gg[i] = 0.04f; bb[i] = 0.09f; cov[i] = true;
                }
            }

            // The array starts zeroed, so pixels with no covered samples stay transparent black.
            byte[] rgba = new byte[n * n * 4];
            for (int y = 0; y < n; y++)
            {
                for (int x = 0; x < n; x++)
                {
                    float sr = 0, sg = 0, sb = 0;
                    int cn = 0;
                    for (int dy = 0; dy < pixW; dy++)
                        for (int dx = 0; dx < pixW; dx++)
                        {
                            int idx = (y * pixW + dy) * sn + (x * pixW + dx);
                            if (!cov[idx]) continue;
                            sr += rr[idx]; sg += gg[idx]; sb += bb[idx]; cn++;
                        }
                    int oi = (y * n + x) * 4;
                    if (cn != 0)
                    {
                        rgba[oi] = (byte)Math.Round(sr / cn * 255f);
                        rgba[oi + 1] = (byte)Math.Round(sg / cn * 255f);
                        rgba[oi + 2] = (byte)Math.Round(sb / cn * 255f);
                        // Alpha is the covered share of the block; 6 of 9 samples gives 170.
                        // Colour is averaged over covered samples only and is not premultiplied.
                        rgba[oi + 3] = (byte)Math.Round(255f * cn / (pixW * pixW));
                    }
                }
            }
            return rgba;
        }

        /// <summary>
        /// A near-zero vector comes back as straight up (0,1,0), not as NaN.
        /// </summary>
        private static MagiaAltarIcon.V3 Norm(MagiaAltarIcon.V3 n)
        {
            float l = (float)Math.Sqrt(n.X * n.X + n.Y * n.Y + n.Z * n.Z);
            return l < 1e-9f ? new MagiaAltarIcon.V3(0, 1, 0) : new MagiaAltarIcon.V3(n.X / l, n.Y / l, n.Z / l);
        }
        private static float Clamp01(float v) { return v < 0f ? 0f : (v > 1f ? 1f : v); }

        /// <summary>
        /// Returns the fractional part in [0,1); for example −0.25 becomes 0.75.
        /// </summary>
        internal static float Wrap01(float x)
        {
            x -= (float)Math.Floor(x);
            return x < 0f ? x + 1f : x;
        }
    }
}
