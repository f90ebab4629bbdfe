/*
 * Builds a small 3D model out of boxes and renders it to an RGBA byte image entirely on the CPU.
 * BuildMesh stacks boxes into a Mesh3. Render passes every vertex through the same rotation, Rot,
 * takes the projected bounding box, and scales and centres it to the image. It then rasterises
 * each triangle with barycentric weights, a depth buffer and diffuse shading plus emission.
 * ProjectedSize uses the same projection without scaling, so it reports the model's on-screen
 * extents in model units.
 */
using System;
using System.Collections.Generic;

namespace MagiaRuniczna
{
    /// <summary>
    /// Mały programowy rasteryzator ikon (bez kamery i GPU, działa też na serwerze): siatka
    /// trójkątów z kolorem i emisją, rzut ortogonalny z widoku 3/4 (obrót −35° wokół Y,
    /// pochylenie 22°), bufor głębi, światło kierunkowe. Obraz RGBA n×n, tło przezroczyste,
    /// obwiednia wyśrodkowana i wpasowana w 86% boku (margines na skalowanie w slocie).
    /// </summary>
    internal static class MagiaAltarIcon
    {
        /// <summary>
        /// A plain value type; Render builds new V3 values and never changes existing ones.
        /// </summary>
        internal struct V3
        {
            internal float X, Y, Z;
            internal V3(float x, float y, float z) { X = x; Y = y; Z = z; }
        }

        /// <summary>
        /// P and N hold three entries per triangle while Col and Emis hold one, so triangle t uses
        /// vertices t*3 to t*3+2. Only Tri appends, which keeps the four lists in step.
        /// </summary>
        internal sealed class Mesh3
        {
            internal readonly List<V3> P = new List<V3>();
            internal readonly List<V3> N = new List<V3>();
            internal readonly List<float[]> Col = new List<float[]>();
            internal readonly List<float> Emis = new List<float>();

            internal int Triangles { get { return Col.Count; } }

            internal void Tri(V3 a, V3 b, V3 c, V3 na, V3 nb, V3 nc, float[] col, float emis)
            {
                P.Add(a); P.Add(b); P.Add(c);
                N.Add(na); N.Add(nb); N.Add(nc);
                // A null colour falls back to Grey so Render can always index col[0..2].
                Col.Add(col ?? Grey); Emis.Add(emis);
            }

            /// <summary>Prostopadłościan o środku <paramref name="c"/> i wymiarach <paramref name="s"/> (12 trójkątów).</summary>
            internal void Box(V3 c, V3 s, float[] col, float emis)
            {
                // Each face gets its outward normal, two axes lying across it, its distance from
                // the centre, and its half sizes. The +X face, for example, sits hx out and spans
                // Z by hz and Y by hy. Six faces of two triangles give 12 triangles and 36
                // vertices.
                float hx = s.X * 0.5f, hy = s.Y * 0.5f, hz = s.Z * 0.5f;
                Quad(c, new V3(1, 0, 0), new V3(0, 0, 1), new V3(0, 1, 0), hx, hz, hy, col, emis);
                Quad(c, new V3(-1, 0, 0), new V3(0, 0, -1), new V3(0, 1, 0), hx, hz, hy, col, emis);
                Quad(c, new V3(0, 1, 0), new V3(1, 0, 0), new V3(0, 0, 1), hy, hx, hz, col, emis);
                Quad(c, new V3(0, -1, 0), new V3(-1, 0, 0), new V3(0, 0, 1), hy, hx, hz, col, emis);
                Quad(c, new V3(0, 0, 1), new V3(-1, 0, 0), new V3(0, 1, 0), hz, hx, hy, col, emis);
                Quad(c, new V3(0, 0, -1), new V3(1, 0, 0), new V3(0, 1, 0), hz, hx, hy, col, emis);
            }

            // One face: normal n at distance d, spanned by u (half u) and v (half v).
            void Quad(V3 c, V3 n, V3 u, V3 v, float d, float hu, float hv, float[] col, float emis)
            {
                // Moves the centre out along the normal to the face centre. The four corners go
                // around it, and both triangles share the p0–p2 diagonal and the same flat normal.
                V3 o = new V3(c.X + n.X * d, c.Y + n.Y * d, c.Z + n.Z * d);
                V3 p0 = Off(o, u, -hu, v, -hv), p1 = Off(o, u, hu, v, -hv), p2 = Off(o, u, hu, v, hv), p3 = Off(o, u, -hu, v, hv);
                Tri(p0, p1, p2, n, n, n, col, emis);
                Tri(p0, p2, p3, n, n, n, col, emis);
            }

            static V3 Off(V3 o, V3 u, float a, V3 v, float b)
            {
                return new V3(o.X + u.X * a + v.X * b, o.Y + u.Y * a + v.Y * b, o.Z + u.Z * a + v.Z * b);
            }
        }

        static readonly float[] Grey = { 0.5f, 0.5f, 0.5f };
        static readonly float[] Stone = { 0.50f, 0.49f, 0.47f }, Plate = { 0.40f, 0.38f, 0.36f }, Iron = { 0.30f, 0.30f, 0.33f },
            Dark = { 0.08f, 0.06f, 0.10f }, Heart = { 0.70f, 0.25f, 0.80f }, Orb = { 0.55f, 0.45f, 0.95f }, Post = { 0.36f, 0.26f, 0.16f };

        /// <summary>
        /// Fit 0.86 means the longer projected side fills 86% of the image width.
        /// </summary>
        const float Yaw = -35f, Pitch = 22f, Fit = 0.86f;

        /// <summary>Ikona ołtarza z jego bryły.</summary>
        internal static byte[] Render(int n) { return Render(BuildMesh(), n); }

        internal static byte[] Render(Mesh3 m, int n)
        {
            // Sizes below 1 become 1. A null or empty mesh returns an all-zero, fully transparent
            // n×n buffer.
            if (n < 1) n = 1;
            var rgba = new byte[n * n * 4];
            if (m == null || m.Triangles == 0) return rgba;
            int vc = m.P.Count;
            var sx = new float[vc]; var sy = new float[vc]; var sz = new float[vc];
            float x0 = float.MaxValue, y0 = float.MaxValue, x1 = float.MinValue, y1 = float.MinValue;
            for (int i = 0; i < vc; i++)
            {
                View(m.P[i], out sx[i], out sy[i], out sz[i]);
                if (sx[i] < x0) x0 = sx[i]; if (sx[i] > x1) x1 = sx[i];
                if (sy[i] < y0) y0 = sy[i]; if (sy[i] > y1) y1 = sy[i];
            }
            // Both axes are scaled by the larger extent so the aspect ratio is kept. A zero or NaN
            // span returns the blank buffer.
            float span = Math.Max(x1 - x0, y1 - y0);
            if (!(span > 1e-6f)) return rgba;
            // Example: with n = 64 and span 1.2, k = 64*0.86/1.2 ≈ 45.9. The longer side becomes
            // about 55 px, centred on 32.
            float k = n * Fit / span;
            float cx = (x0 + x1) * 0.5f, cy = (y0 + y1) * 0.5f;
            // Screen: x right, row 0 at the bottom (the texture's first row), like SetPixels32.
            for (int i = 0; i < vc; i++) { sx[i] = (sx[i] - cx) * k + n * 0.5f; sy[i] = (sy[i] - cy) * k + n * 0.5f; }

            // Depth starts at MaxValue so the first fragment always wins; smaller z is nearer.
            var zb = new float[n * n];
            for (int i = 0; i < zb.Length; i++) zb[i] = float.MaxValue;
            V3 light = Unit(new V3(-0.45f, 0.75f, 0.55f));
            for (int t = 0; t < m.Triangles; t++)
            {
                int a = t * 3, b = a + 1, c = a + 2;
                // This is twice the signed area. Near-zero triangles are skipped. The weights are
                // divided by the signed area, so either winding gives positive weights inside.
                float area = (sx[b] - sx[a]) * (sy[c] - sy[a]) - (sx[c] - sx[a]) * (sy[b] - sy[a]);
                if (Math.Abs(area) < 1e-9f) continue;
                // The triangle's pixel bounds are clamped to the image, so off-image parts are
                // never written.
                int minX = Math.Max(0, (int)Math.Floor(Math.Min(sx[a], Math.Min(sx[b], sx[c])))), maxX = Math.Min(n - 1, (int)Math.Ceiling(Math.Max(sx[a], Math.Max(sx[b], sx[c]))));
                int minY = Math.Max(0, (int)Math.Floor(Math.Min(sy[a], Math.Min(sy[b], sy[c])))), maxY = Math.Min(n - 1, (int)Math.Ceiling(Math.Max(sy[a], Math.Max(sy[b], sy[c]))));
                float[] col = m.Col[t]; float em = m.Emis[t];
                V3 na = ViewN(m.N[a]), nb = ViewN(m.N[b]), nc = ViewN(m.N[c]);
                for (int py = minY; py <= maxY; py++)
                    for (int px = minX; px <= maxX; px++)
                    {
                        // Samples are taken at pixel centres. The -1e-5 tolerance lets pixels on
                        // an edge shared by two triangles be covered by at least one.
                        float qx = px + 0.5f, qy = py + 0.5f;
                        float w0 = ((sx[b] - qx) * (sy[c] - qy) - (sx[c] - qx) * (sy[b] - qy)) / area;
                        float w1 = ((sx[c] - qx) * (sy[a] - qy) - (sx[a] - qx) * (sy[c] - qy)) / area;
                        float w2 = 1f - w0 - w1;
                        if (w0 < -1e-5f || w1 < -1e-5f || w2 < -1e-5f) continue;
                        float z = w0 * sz[a] + w1 * sz[b] + w2 * sz[c];
                        int pi = py * n + px;
                        // Strictly nearer only, so on equal depth the first triangle drawn keeps
                        // the pixel.
                        if (z >= zb[pi]) continue;
                        zb[pi] = z;
                        V3 nn = Unit(new V3(w0 * na.X + w1 * nb.X + w2 * nc.X, w0 * na.Y + w1 * nb.Y + w2 * nc.Y, w0 * na.Z + w1 * nb.Z + w2 * nc.Z));
                        // Two-sided: a normal turned away from the viewer is flipped.
                        if (nn.Z > 0f) nn = new V3(-nn.X, -nn.Y, -nn.Z);
                        // The light's z counts toward the viewer, the opposite way to depth, hence
                        // the minus. Shading runs from 0.38 ambient to 1.10. Example: colour 0.5
                        // fully lit gives 0.55, which becomes byte 140. The Heart colour 0.70 with
                        // emission 0.35 reaches 1.015 and clamps to 255.
                        float dif = Math.Max(0f, nn.X * light.X + nn.Y * light.Y - nn.Z * light.Z);
                        float sh = 0.38f + 0.72f * dif;
                        int o = pi * 4;
                        rgba[o] = B(col[0] * sh + em * col[0]);
                        rgba[o + 1] = B(col[1] * sh + em * col[1]);
                        rgba[o + 2] = B(col[2] * sh + em * col[2]);
                        // Only covered pixels become opaque; the rest stay transparent from the
                        // zeroed buffer.
                        rgba[o + 3] = 255;
                    }
            }
            return rgba;
        }

        /// <summary>Szerokość i wysokość obwiedni bryły w rzucie ikony (w jednostkach modelu).</summary>
        internal static void ProjectedSize(Mesh3 m, out float x, out float y)
        {
            // A null or vertex-less mesh reports 0 × 0.
            x = 0f; y = 0f;
            if (m == null || m.P.Count == 0) return;
            float x0 = float.MaxValue, y0 = float.MaxValue, x1 = float.MinValue, y1 = float.MinValue;
            for (int i = 0; i < m.P.Count; i++)
            {
                float px, py, pz;
                View(m.P[i], out px, out py, out pz);
                if (px < x0) x0 = px; if (px > x1) x1 = px;
                if (py < y0) y0 = py; if (py > y1) y1 = py;
            }
            x = x1 - x0; y = y1 - y0;
        }

        /// <summary>Bryła ołtarza jak MagiaAltarModel: cokół, ścięty trzon, płyta, wnęka z sercami, słupki, kula.</summary>
        internal static Mesh3 BuildMesh()
        {
            // Boxes are stacked bottom to top, and the recess parts are placed relative to
            // MagiaAltarModel.FrontZ. Fourteen boxes give 168 triangles.
            var m = new Mesh3();
            m.Box(new V3(0f, 0.05f, 0f), new V3(0.9f, 0.10f, 0.9f), Stone, 0f);
            m.Box(new V3(0f, 0.325f, 0f), new V3(0.66f, 0.45f, 0.66f), Stone, 0f);
            m.Box(new V3(0f, 0.57f, 0f), new V3(0.76f, 0.04f, 0.76f), Stone, 0f);
            m.Box(new V3(0f, 0.605f, 0f), new V3(0.78f, 0.03f, 0.78f), Plate, 0f);
            m.Box(new V3(0f, 0.33f, 0.3245f), new V3(0.46f, 0.31f, 0.025f), Iron, 0f);
            m.Box(new V3(0f, 0.33f, MagiaAltarModel.FrontZ + 0.004f), new V3(0.4f, 0.26f, 0.03f), Dark, 0f);
            m.Box(new V3(-0.09f, 0.33f, MagiaAltarModel.FrontZ + 0.025f), new V3(0.11f, 0.11f, 0.11f), Heart, 0.35f);
            m.Box(new V3(0.09f, 0.33f, MagiaAltarModel.FrontZ + 0.025f), new V3(0.11f, 0.11f, 0.11f), Heart, 0.35f);
            for (int i = 0; i < 5; i++)
            {
                // Each post stands at radius 0.32 and height 0.72. Sin feeds x and cos feeds z, so
                // an angle of 0 points along +Z.
                double a = MagiaAltarRules.RestAngleDeg(i) * Math.PI / 180.0;
                m.Box(new V3((float)Math.Sin(a) * 0.32f, 0.72f, (float)Math.Cos(a) * 0.32f), new V3(0.05f, 0.24f, 0.05f), Post, 0f);
            }
            m.Box(new V3(0f, 0.86f, 0f), new V3(0.24f, 0.24f, 0.24f), Orb, 0.5f);
            return m;
        }

        // Camera: turn the model by Yaw around Y, then tilt by Pitch so the top shows; z grows away.
        static void View(V3 p, out float x, out float y, out float z)
        {
            V3 r = Rot(p);
            x = r.X; y = r.Y; z = r.Z;
        }

        /// <summary>
        /// Normals take the same pure rotation as positions, which keeps their length, so no
        /// re-normalising is needed here.
        /// </summary>
        static V3 ViewN(V3 n) { return Rot(n); }

        static V3 Rot(V3 p)
        {
            double ya = Yaw * Math.PI / 180.0, pa = Pitch * Math.PI / 180.0;
            float cy = (float)Math.Cos(ya), sy = (float)Math.Sin(ya), cp = (float)Math.Cos(pa), sp = (float)Math.Sin(pa);
            // Yaw rotation about Y; y is left unchanged.
            float x = p.X * cy + p.Z * sy, z = -p.X * sy + p.Z * cy;
            // Viewer looks along -Z of the model (the front faces the camera), so depth is -z.
            float depth = -z;
            // Seen from above: farther points rise on screen, higher points come closer.
            float y = p.Y * cp + depth * sp;
            // Pitch then tips depth and height against each other, so the top faces show.
            float d = depth * cp - p.Y * sp;
            return new V3(x, y, d);
        }

        static V3 Unit(V3 v)
        {
            float l = (float)Math.Sqrt(v.X * v.X + v.Y * v.Y + v.Z * v.Z);
            // A zero-length vector returns straight up instead of dividing by zero into NaN.
            return l < 1e-9f ? new V3(0f, 1f, 0f) : new V3(v.X / l, v.Y / l, v.Z / l);
        }

        /// <summary>
        /// Clamps to 0..1 and rounds to nearest: 0.5 becomes 128.
        /// </summary>
        static byte B(float v) { return (byte)(v <= 0f ? 0 : v >= 1f ? 255 : (int)(v * 255f + 0.5f)); }
    }
}
