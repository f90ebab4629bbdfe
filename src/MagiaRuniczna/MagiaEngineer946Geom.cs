/*
 * Builds procedural triangle meshes for a set of tools, rune glyphs, a pedestal and an energy
 * hoop. Each public builder creates a fresh Model, which holds one Part per material, then calls
 * private primitives (Box, AddBar, Cyl, Sphere, Ring, Needle, Thurisaz, Side, Torus) that append
 * triangles to the Part it picks. The V helper normalizes every normal it is given, and Face
 * recomputes flat normals for box sides. No state is shared between builders, so they can be
 * called in any order. SelfTest builds the models and checks triangle counts and bounding-box
 * proportions, reporting the result as a short text.
 */
using System;
using System.Collections.Generic;

namespace MagiaRuniczna
{
    /// <summary>
    /// Geometria proceduralna narzedzi inzyniera.
    /// Kazde narzedzie to osobny model skladany z czesci w roznych materialach.
    /// Bryly skladane z Quad/Tri/Box/Cyl/Sphere/Ring.
    /// </summary>
    internal static class MagiaEngineer946Geom
    {
        /// <summary>
        /// Material indices double as slots in Model.Parts, so they must stay dense from 0 to
        /// MatCount-1. A new material needs its own constant and a larger MatCount, or the Model
        /// indexer throws IndexOutOfRangeException.
        /// </summary>
        internal const int MatGraphite = 0;
        internal const int MatIron = 1;
        internal const int MatLeather = 2;
        internal const int MatWood = 3;
        internal const int MatCopper = 4;
        internal const int MatCrystal = 5;
        internal const int MatNeedle = 6;
        internal const int MatEnergy = 7;
        internal const int MatRune = 8;
        internal const int MatFrost = 9;
        internal const int MatCount = 10;

        /// <summary>
        /// One vertex: position, normal and texture coordinates. Because it is a struct, Face and
        /// Cyl can change the normals of copies without touching the caller's vertices.
        /// </summary>
        internal struct Vx
        {
            public float X, Y, Z, Nx, Ny, Nz, U, V;
        }

        /// <summary>
        /// Triangle list for one material. Tri never reuses vertices: every triangle appends three
        /// new vertices and the indices ia, ia+1, ia+2. So V.Count is always 3×Tris and T counts up
        /// in sequence.
        /// </summary>
        internal sealed class Part
        {
            public readonly List<Vx> V = new List<Vx>(64);
            public readonly List<int> T = new List<int>(192);
            public int Mat;

            /// <summary>
            /// T only grows in steps of three, so this integer division is exact.
            /// </summary>
            public int Tris { get { return T.Count / 3; } }

            public void Tri(Vx a, Vx b, Vx c)
            {
                int ia = V.Count;
                V.Add(a); V.Add(b); V.Add(c);
                T.Add(ia); T.Add(ia + 1); T.Add(ia + 2);
            }

            /// <summary>
            /// Splits along the diagonal a–c into (a,b,c) and (a,c,d), so the corners must be given
            /// in order around the quad. It adds two triangles and six vertices.
            /// </summary>
            public void Quad(Vx a, Vx b, Vx c, Vx d)
            {
                Tri(a, b, c);
                Tri(a, c, d);
            }
        }

        /// <summary>
        /// The constructor fills every slot, so m[mat] is never null. Materials a builder never
        /// touches stay empty and add zero to Tris.
        /// </summary>
        internal sealed class Model
        {
            public readonly Part[] Parts = new Part[MatCount];
            public Model()
            {
                for (int i = 0; i < MatCount; i++) Parts[i] = new Part { Mat = i };
            }

            /// <summary>
            /// No range check of its own: a mat outside 0..MatCount-1 throws from the array access.
            /// </summary>
            public Part this[int mat] { get { return Parts[mat]; } }

            public int Tris
            {
                get
                {
                    int n = 0;
                    for (int i = 0; i < MatCount; i++) n += Parts[i].Tris;
                    return n;
                }
            }

            /// <summary>
            /// Axis-aligned box over the vertices of all parts. A model with no vertices keeps the
            /// starting values, so min (1e6) ends up larger than max (-1e6).
            /// </summary>
            public void Bounds(out float minX, out float minY, out float minZ,
                out float maxX, out float maxY, out float maxZ)
            {
                minX = minY = minZ = 1e6f; maxX = maxY = maxZ = -1e6f;
                for (int m = 0; m < MatCount; m++)
                {
                    for (int i = 0; i < Parts[m].V.Count; i++)
                    {
                        Vx v = Parts[m].V[i];
                        if (v.X < minX) minX = v.X; if (v.X > maxX) maxX = v.X;
                        if (v.Y < minY) minY = v.Y; if (v.Y > maxY) maxY = v.Y;
                        if (v.Z < minZ) minZ = v.Z; if (v.Z > maxZ) maxZ = v.Z;
                    }
                }
            }
        }

        /// <summary>
        /// Builds a vertex and scales its normal to unit length, for example (0,3,4) becomes
        /// (0,0.6,0.8). A normal shorter than 1e-8 is replaced by +Y.
        /// </summary>
        private static Vx V(float x, float y, float z, float nx, float ny, float nz, float u, float v)
        {
            float mag = (float)Math.Sqrt(nx * nx + ny * ny + nz * nz);
            if (mag < 1e-8f) { nx = 0f; ny = 1f; nz = 0f; mag = 1f; }
            return new Vx
            {
                X = x, Y = y, Z = z,
                Nx = nx / mag, Ny = ny / mag, Nz = nz / mag,
                U = u, V = v
            };
        }

        /// <summary>
        /// Rotates (x,z) about the Y axis by deg degrees, computed in double. Example: deg 90 turns
        /// (1,0) into (0,-1).
        /// </summary>
        private static void RotY(float deg, ref float x, ref float z)
        {
            double r = deg * Math.PI / 180.0;
            double c = Math.Cos(r), s = Math.Sin(r);
            float nx = (float)(c * x + s * z);
            float nz = (float)(-s * x + c * z);
            x = nx; z = nz;
        }

        private static void RotX(float deg, ref float y, ref float z)
        {
            double r = deg * Math.PI / 180.0;
            double c = Math.Cos(r), s = Math.Sin(r);
            float ny = (float)(c * y - s * z);
            float nz = (float)(s * y + c * z);
            y = ny; z = nz;
        }

        /// <summary>
        /// Axis-aligned box centred at (cx,cy,cz) with full edge lengths sx, sy, sz, optionally
        /// turned by yaw degrees about its own centre. It adds 12 triangles.
        /// </summary>
        private static void Box(Part p, float cx, float cy, float cz, float sx, float sy, float sz, float yaw = 0f)
        {
            float hx = sx * 0.5f, hy = sy * 0.5f, hz = sz * 0.5f;
            // Corner i takes +x when bit 0 is set, +y for bit 1 and +z for bit 2. The Face calls
            // below rely on this numbering.
            float[] X = { -hx, hx, -hx, hx, -hx, hx, -hx, hx };
            float[] Y = { -hy, -hy, hy, hy, -hy, -hy, hy, hy };
            float[] Z = { -hz, -hz, -hz, -hz, hz, hz, hz, hz };
            Vx[] vs = new Vx[8];
            for (int i = 0; i < 8; i++)
            {
                float lx = X[i], ly = Y[i], lz = Z[i];
                RotY(yaw, ref lx, ref lz);
                // The +Y normal is only a placeholder, because Face overwrites it. UV is the local
                // corner offset plus 0.5, so only a 1-unit box spans 0..1: with sx 0.055, U runs
                // 0.4725..0.5275.
                vs[i] = V(cx + lx, cy + ly, cz + lz, 0f, 1f, 0f, X[i] + 0.5f, Y[i] + 0.5f);
            }
            // The corner order of each face makes (b-a)×(d-a) point away from the box for positive
            // sizes. For this -Z face, b-a is (0,sy,0) and d-a is (sx,0,0), so the cross product
            // is (0,0,-sx·sy).
            Face(p, vs[0], vs[2], vs[3], vs[1]);
            Face(p, vs[4], vs[5], vs[7], vs[6]);
            Face(p, vs[0], vs[4], vs[6], vs[2]);
            Face(p, vs[1], vs[3], vs[7], vs[5]);
            Face(p, vs[0], vs[1], vs[5], vs[4]);
            Face(p, vs[2], vs[6], vs[7], vs[3]);
        }

        /// <summary>
        /// Gives all four corners the normal (b-a)×(d-a). Face rescales the cross product to unit
        /// length, with +Y when it is zero. Example: edges 0.1 and 0.2 still give length 1.
        /// </summary>
        private static void Face(Part p, Vx a, Vx b, Vx c, Vx d)
        {
            float nx = (b.Y - a.Y) * (d.Z - a.Z) - (b.Z - a.Z) * (d.Y - a.Y);
            float ny = (b.Z - a.Z) * (d.X - a.X) - (b.X - a.X) * (d.Z - a.Z);
            float nz = (b.X - a.X) * (d.Y - a.Y) - (b.Y - a.Y) * (d.X - a.X);
            float mag = (float)Math.Sqrt(nx * nx + ny * ny + nz * nz);
            if (mag < 1e-8f) { nx = 0f; ny = 1f; nz = 0f; mag = 1f; }
            // a to d are copies taken by value, so these assignments only change what is passed on
            // to Quad.
            a.Nx = b.Nx = c.Nx = d.Nx = nx / mag;
            a.Ny = b.Ny = c.Ny = d.Ny = ny / mag;
            a.Nz = b.Nz = c.Nz = d.Nz = nz / mag;
            p.Quad(a, b, c, d);
        }

        /// <summary>
        /// Tapered cylinder from (cx,cy,cz) along axis a for length len, with radius r0 at the
        /// start and r1 at the end. It has seg sides plus both caps, so 4×seg triangles: seg 12
        /// gives 48. seg 0 gives no triangles.
        /// </summary>
        private static void Cyl(Part p, float cx, float cy, float cz, float ax, float ay, float az,
            float r0, float r1, float len, int seg)
        {
            float al = (float)Math.Sqrt(ax * ax + ay * ay + az * az);
            // A zero axis falls back to +Z, so the divisions below never divide by zero.
            if (al < 1e-8f) { ax = 0f; ay = 0f; az = 1f; al = 1f; }
            ax /= al; ay /= al; az /= al;
            float ux, uy, uz;
            // For an axis not near ±Y, u = (az,0,-ax) has a zero dot product with the axis. In
            // that case ax²+az² > 0.0199, so ul > 0.14 and the normalization is safe. Near ±Y it
            // uses (1,0,0).
            if (Math.Abs(ay) < 0.99f) { ux = az; uy = 0f; uz = -ax; }
            else { ux = 1f; uy = 0f; uz = 0f; }
            float ul = (float)Math.Sqrt(ux * ux + uy * uy + uz * uz);
            ux /= ul; uy /= ul; uz /= ul;
            // v = axis × u, which completes the frame used to sweep the circle.
            float vx = ay * uz - az * uy, vy = az * ux - ax * uz, vz = ax * uy - ay * ux;
            Vx[] ringA = new Vx[seg];
            Vx[] ringB = new Vx[seg];
            for (int i = 0; i < seg; i++)
            {
                double ang = i * 2.0 * Math.PI / seg;
                double c = Math.Cos(ang), s = Math.Sin(ang);
                float rx = ux * (float)c * r0 + vx * (float)s * r0;
                float ry = uy * (float)c * r0 + vy * (float)s * r0;
                float rz = uz * (float)c * r0 + vz * (float)s * r0;
                float rx1 = ux * (float)c * r1 + vx * (float)s * r1;
                float ry1 = uy * (float)c * r1 + vy * (float)s * r1;
                float rz1 = uz * (float)c * r1 + vz * (float)s * r1;
                // Side normals are purely radial and do not tilt with the taper between r0 and r1.
                float nx = ux * (float)c + vx * (float)s;
                float ny = uy * (float)c + vy * (float)s;
                float nz = uz * (float)c + vz * (float)s;
                float u = i / (float)seg;
                ringA[i] = V(cx + rx, cy + ry, cz + rz, nx, ny, nz, u, 0f);
                ringB[i] = V(cx + ax * len + rx1, cy + ay * len + ry1, cz + az * len + rz1, nx, ny, nz, u, 1f);
            }
            for (int i = 0; i < seg; i++)
            {
                // j wraps to 0 on the last side, which closes the tube. That seam quad's U runs
                // from (seg-1)/seg back to 0.
                int j = (i + 1) % seg;
                p.Quad(ringA[i], ringB[i], ringB[j], ringA[j]);
            }
            // Caps are triangle fans from the two axis end points. They use ring copies with the
            // normals forced to -axis and +axis, so the ends shade flat.
            Vx capA = V(cx, cy, cz, -ax, -ay, -az, 0.5f, 0.5f);
            Vx capB = V(cx + ax * len, cy + ay * len, cz + az * len, ax, ay, az, 0.5f, 0.5f);
            for (int i = 0; i < seg; i++)
            {
                int j = (i + 1) % seg;
                Vx a0 = ringA[i]; a0.Nx = -ax; a0.Ny = -ay; a0.Nz = -az;
                Vx a1 = ringA[j]; a1.Nx = -ax; a1.Ny = -ay; a1.Nz = -az;
                // The vertex order here is the reverse of the capB fan below, matching the
                // opposite cap normals.
                p.Tri(capA, a1, a0);
                Vx b0 = ringB[i]; b0.Nx = ax; b0.Ny = ay; b0.Nz = az;
                Vx b1 = ringB[j]; b1.Nx = ax; b1.Ny = ay; b1.Nz = az;
                p.Tri(capB, b0, b1);
            }
        }

        /// <summary>
        /// UV sphere with at least 6 segments and 3 rings, giving 2×rings×seg triangles: 12×8 gives
        /// 192.
        /// </summary>
        private static void Sphere(Part p, float cx, float cy, float cz, float r, int seg, int rings)
        {
            if (seg < 6) seg = 6;
            if (rings < 3) rings = 3;
            Vx[][] v = new Vx[rings + 1][];
            for (int i = 0; i <= rings; i++)
            {
                double t = i / (double)rings;
                double ph = t * Math.PI;
                // Ring i sits at angle i/rings·π from +Y, so row 0 is the top pole at cy+r and the
                // last row is the bottom pole.
                float yy = (float)Math.Cos(ph), rr = (float)Math.Sin(ph);
                // seg+1 columns repeat the first column at th = 2π, so U can reach 1 without
                // wrapping back to 0.
                v[i] = new Vx[seg + 1];
                for (int j = 0; j <= seg; j++)
                {
                    double th = (j / (double)seg) * 2.0 * Math.PI;
                    float xx = rr * (float)Math.Cos(th), zz = rr * (float)Math.Sin(th);
                    v[i][j] = V(cx + xx * r, cy + yy * r, cz + zz * r, xx, yy, zz, (float)(j / (double)seg), (float)(i / (double)rings));
                }
            }
            for (int i = 0; i < rings; i++)
                for (int j = 0; j < seg; j++)
                    p.Quad(v[i][j], v[i + 1][j], v[i + 1][j + 1], v[i][j + 1]);
        }

        /// <summary>
        /// Torus centred at (cx,cy,cz) around axis a, with major and minor radii. It uses seg steps
        /// around the ring and tube steps around the tube, for 2×seg×tube triangles: 16×6 gives
        /// 192. The frame is built the same way as in Cyl.
        /// </summary>
        private static void Ring(Part p, float cx, float cy, float cz, float ax, float ay, float az,
            float major, float minor, int seg, int tube)
        {
            float al = (float)Math.Sqrt(ax * ax + ay * ay + az * az);
            ax /= al; ay /= al; az /= al;
            float ux, uy, uz;
            if (Math.Abs(ay) < 0.99f) { ux = az; uy = 0f; uz = -ax; }
            else { ux = 1f; uy = 0f; uz = 0f; }
            float ul = (float)Math.Sqrt(ux * ux + uy * uy + uz * uz);
            ux /= ul; uy /= ul; uz /= ul;
            float vx = ay * uz - az * uy, vy = az * ux - ax * uz, vz = ax * uy - ay * ux;
            // (seg+1)×(tube+1) grid, so both seams get their own vertices with U or V equal to 1.
            Vx[][] v = new Vx[seg + 1][];
            for (int i = 0; i <= seg; i++)
            {
                double a = (i / (double)seg) * 2.0 * Math.PI;
                float mx = ux * (float)Math.Cos(a) * major + vx * (float)Math.Sin(a) * major;
                float my = uy * (float)Math.Cos(a) * major + vy * (float)Math.Sin(a) * major;
                float mz = uz * (float)Math.Cos(a) * major + vz * (float)Math.Sin(a) * major;
                float dx = ux * (float)Math.Cos(a) + vx * (float)Math.Sin(a);
                float dy = uy * (float)Math.Cos(a) + vy * (float)Math.Sin(a);
                float dz = uz * (float)Math.Cos(a) + vz * (float)Math.Sin(a);
                v[i] = new Vx[tube + 1];
                for (int j = 0; j <= tube; j++)
                {
                    double t = (j / (double)tube) * 2.0 * Math.PI;
                    // Each tube circle lies in the plane spanned by the outward direction d and
                    // the ring axis.
                    float cx2 = dx * (float)Math.Cos(t) * minor + ax * (float)Math.Sin(t) * minor;
                    float cy2 = dy * (float)Math.Cos(t) * minor + ay * (float)Math.Sin(t) * minor;
                    float cz2 = dz * (float)Math.Cos(t) * minor + az * (float)Math.Sin(t) * minor;
                    // The normal is the offset from the tube centre line, which V scales to unit
                    // length.
                    v[i][j] = V(cx + mx + cx2, cy + my + cy2, cz + mz + cz2, cx2, cy2, cz2,
                        (float)(i / (double)seg), (float)(j / (double)tube));
                }
            }
            for (int i = 0; i < seg; i++)
                for (int j = 0; j < tube; j++)
                    p.Quad(v[i][j], v[i + 1][j], v[i + 1][j + 1], v[i][j + 1]);
        }

        /// <summary>
        /// Shaft of 0.72·len narrowing from r to 0.35r, then a tip of 0.28·len down to 0.0008. The
        /// tip starts at the start point plus d·len·0.72. With 6 sides each, one call adds 48
        /// triangles.
        /// </summary>
        private static void Needle(Part p, float cx, float cy, float cz, float dx, float dy, float dz, float len, float r)
        {
            Cyl(p, cx, cy, cz, dx, dy, dz, r, r * 0.35f, len * 0.72f, 6);
            Cyl(p, cx + dx * len * 0.72f, cy + dy * len * 0.72f, cz + dz * len * 0.72f, dx, dy, dz, r * 0.35f, 0.0008f, len * 0.28f, 6);
        }

        /// <summary>
        /// A vertical box stem left of cx plus two slanted bars that meet at x1. The stem depth
        /// includes bump and is moved by bump/2 along +Z. Width w is 0.62h.
        /// </summary>
        private static void Thurisaz(Part p, float cx, float cy, float cz, float h, float thick, float bump)
        {
            float w = h * 0.62f;
            Box(p, cx - w * 0.18f, cy, cz + bump * 0.5f, w * 0.16f, h, thick + bump, 0f);
            float x0 = cx - w * 0.10f, x1 = cx + w * 0.42f;
            // With Tarcza's h 0.62 and cy 0.16: yTop 0.0608, yMid 0.2592, yBot 0.16, and the bars
            // meet at x1 = cx+0.1614.
            float yTop = cy - h * 0.16f, yMid = cy + h * 0.16f, yBot = cy;
            AddBar(p, x0, yMid, cz, x1, yBot, cz, w * 0.13f, thick + bump);
            AddBar(p, x1, yBot, cz, x0, yTop, cz, w * 0.13f, thick + bump);
        }

        /// <summary>
        /// Box whose long side runs from (x0,y0) to (x1,y1), turned within the XY plane. Its width
        /// is measured across the bar and its depth along Z. z1 only moves the centre depth.
        /// </summary>
        private static void AddBar(Part p, float x0, float y0, float z, float x1, float y1, float z1,
            float width, float thick)
        {
            float dx = x1 - x0, dy = y1 - y0;
            float len = (float)Math.Sqrt(dx * dx + dy * dy);
            // Endpoints closer than 1e-5 add nothing.
            if (len < 0.00001f) return;
            float mx = (x0 + x1) * 0.5f, my = (y0 + y1) * 0.5f, mz = (z + z1) * 0.5f;
            // Example: from (0.04,0.05) to (-0.04,0) gives dx -0.08, dy -0.05, length about 0.0943
            // and an angle of about -148°.
            float deg = (float)(Math.Atan2(dy, dx) * 180.0 / Math.PI);
            float hx = len * 0.5f, hy = width * 0.5f, hz = thick * 0.5f;
            float[] X = { -hx, hx, -hx, hx, -hx, hx, -hx, hx };
            float[] Y = { -hy, -hy, hy, hy, -hy, -hy, hy, hy };
            float[] Zc = { -hz, -hz, -hz, -hz, hz, hz, hz, hz };
            Vx[] vs = new Vx[8];
            double r = deg * Math.PI / 180.0;
            double c1 = Math.Cos(r), s1 = Math.Sin(r);
            for (int i = 0; i < 8; i++)
            {
                float lx = (float)(c1 * X[i] - s1 * Y[i]);
                float ly = (float)(s1 * X[i] + c1 * Y[i]);
                // Unlike Box, UV is the raw local offset without +0.5. The +Z normal is replaced
                // by Face.
                vs[i] = V(mx + lx, my + ly, mz + Zc[i], 0f, 0f, 1f, X[i], Y[i]);
            }
            Face(p, vs[0], vs[2], vs[3], vs[1]);
            Face(p, vs[4], vs[5], vs[7], vs[6]);
            Face(p, vs[0], vs[4], vs[6], vs[2]);
            Face(p, vs[1], vs[3], vs[7], vs[5]);
            Face(p, vs[0], vs[1], vs[5], vs[4]);
            Face(p, vs[2], vs[6], vs[7], vs[3]);
        }

        /// <summary>
        /// Builds a model from a wooden and leather grip, a graphite body with iron bands along +Z,
        /// a top block with a 4×4 needle cluster, an energy ring and a lower iron block.
        /// </summary>
        internal static Model Zadlo()
        {
            Model m = new Model();
            Box(m[MatWood], 0f, -0.012f, -0.16f, 0.055f, 0.045f, 0.22f, 0f);
            Box(m[MatWood], 0f, -0.030f, -0.24f, 0.050f, 0.070f, 0.10f, 0f);
            Box(m[MatLeather], 0f, -0.008f, -0.10f, 0.062f, 0.052f, 0.08f, 0f);
            Cyl(m[MatGraphite], 0f, 0.012f, -0.08f, 0f, 0f, 1f, 0.042f, 0.048f, 0.20f, 12);
            Cyl(m[MatIron], 0f, 0.012f, -0.09f, 0f, 0f, 1f, 0.050f, 0.050f, 0.018f, 12);
            Cyl(m[MatIron], 0f, 0.012f, 0.08f, 0f, 0f, 1f, 0.052f, 0.052f, 0.016f, 12);
            Cyl(m[MatIron], 0f, 0.012f, 0.12f, 0f, 0f, 1f, 0.038f, 0.044f, 0.22f, 12);
            Cyl(m[MatIron], 0f, 0.012f, 0.33f, 0f, 0f, 1f, 0.050f, 0.048f, 0.04f, 12);
            Cyl(m[MatGraphite], 0f, 0.012f, 0.36f, 0f, 0f, 1f, 0.032f, 0.036f, 0.03f, 10);
            Box(m[MatGraphite], 0f, 0.072f, 0.02f, 0.11f, 0.055f, 0.15f, 0f);
            Box(m[MatIron], 0f, 0.072f, 0.02f, 0.116f, 0.012f, 0.156f, 0f);
            int n = 16;
            for (int i = 0; i < n; i++)
            {
                // Needle i sits at column i%4 and row i/4. Its tilt comes from i%3 and i%5, and
                // its length from (i·17)%7. Example i=5: x -0.012, start z 0.018, direction
                // (0.04,1,-0.04), length 0.089.
                int col = i % 4, row = i / 4;
                float cx = -0.036f + col * 0.024f;
                float cy = -0.030f + row * 0.028f;
                float len = 0.085f + ((i * 17) % 7) * 0.004f;
                Needle(m[MatNeedle], cx, 0.095f, cy + 0.02f, 0.04f * ((i % 3) - 1), 1f, 0.02f * ((i % 5) - 2), len, 0.0036f);
            }
            // Energy ring around the Z axis at z 0.22, with major radius 0.058 and minor radius
            // 0.006.
            Ring(m[MatEnergy], 0f, 0.012f, 0.22f, 0f, 0f, 1f, 0.058f, 0.006f, 16, 6);
            Box(m[MatIron], 0f, -0.028f, -0.02f, 0.02f, 0.04f, 0.04f, 0f);
            return m;
        }

        /// <summary>
        /// Grip, iron and crystal cylinders along +Z with frost and iron bands, a copper sphere
        /// with a neck and a small sphere on top at x 0.095, and a short copper pipe.
        /// </summary>
        internal static Model Szronnica()
        {
            Model m = new Model();
            Box(m[MatWood], 0f, -0.010f, -0.18f, 0.055f, 0.048f, 0.20f, 0f);
            Box(m[MatLeather], 0f, -0.008f, -0.12f, 0.062f, 0.054f, 0.07f, 0f);
            Cyl(m[MatIron], 0f, 0.020f, -0.08f, 0f, 0f, 1f, 0.046f, 0.050f, 0.10f, 12);
            Cyl(m[MatCrystal], 0f, 0.020f, 0.02f, 0f, 0f, 1f, 0.048f, 0.052f, 0.30f, 14);
            Cyl(m[MatFrost], 0f, 0.020f, 0.02f, 0f, 0f, 1f, 0.053f, 0.056f, 0.04f, 12);
            Cyl(m[MatFrost], 0f, 0.020f, 0.28f, 0f, 0f, 1f, 0.056f, 0.054f, 0.05f, 12);
            Cyl(m[MatIron], 0f, 0.020f, 0.010f, 0f, 0f, 1f, 0.058f, 0.058f, 0.018f, 12);
            Cyl(m[MatIron], 0f, 0.020f, 0.31f, 0f, 0f, 1f, 0.060f, 0.058f, 0.022f, 12);
            Sphere(m[MatCopper], 0.095f, 0.020f, -0.02f, 0.062f, 12, 8);
            Cyl(m[MatCopper], 0.095f, 0.070f, -0.02f, 0f, 1f, 0f, 0.022f, 0.018f, 0.04f, 8);
            Sphere(m[MatCopper], 0.095f, 0.115f, -0.02f, 0.022f, 8, 6);
            // The pipe axis (1,0,0.15) is not unit length, and Cyl normalizes it, so the pipe is
            // exactly 0.07 long.
            Cyl(m[MatCopper], 0.040f, 0.020f, 0.04f, 1f, 0f, 0.15f, 0.012f, 0.012f, 0.07f, 8);
            Ring(m[MatEnergy], 0f, 0.020f, 0.16f, 0f, 0f, 1f, 0.066f, 0.0065f, 16, 6);
            Box(m[MatIron], 0f, -0.028f, -0.04f, 0.02f, 0.04f, 0.04f, 0f);
            return m;
        }

        /// <summary>
        /// Graphite and leather grip, a central iron barrel, and six barrels on a circle of radius
        /// 0.038 around (0,0.010), each with a graphite muzzle ring at z 0.36.
        /// </summary>
        internal static Model Roj()
        {
            Model m = new Model();
            Box(m[MatWood], 0f, -0.012f, -0.18f, 0.060f, 0.050f, 0.18f, 0f);
            Box(m[MatLeather], 0f, -0.006f, -0.10f, 0.070f, 0.055f, 0.08f, 0f);
            Cyl(m[MatGraphite], 0f, 0.010f, -0.08f, 0f, 0f, 1f, 0.055f, 0.058f, 0.12f, 12);
            float br = 0.038f, barrelLen = 0.36f, rad = 0.0115f;
            Cyl(m[MatIron], 0f, 0.010f, 0.02f, 0f, 0f, 1f, rad, rad * 0.9f, barrelLen + 0.02f, 8);
            // Barrels are 60° apart, starting at 0.15 rad. Example i=0: centre about
            // (0.0376,0.0157).
            for (int i = 0; i < 6; i++)
            {
                double ang = i * Math.PI / 3.0 + 0.15;
                float cx = (float)Math.Cos(ang) * br;
                float cy = (float)Math.Sin(ang) * br + 0.010f;
                Cyl(m[MatIron], cx, cy, 0.02f, 0f, 0f, 1f, rad, rad * 0.88f, barrelLen, 8);
                Cyl(m[MatGraphite], cx, cy, 0.36f, 0f, 0f, 1f, rad * 1.15f, rad * 1.05f, 0.025f, 8);
            }
            // Two iron collars with 14 sides each. Together with the barrels and the block,
            // MatIron gets 32+192+112+12 = 348 triangles.
            Cyl(m[MatIron], 0f, 0.010f, 0.06f, 0f, 0f, 1f, 0.062f, 0.062f, 0.018f, 14);
            Cyl(m[MatIron], 0f, 0.010f, 0.22f, 0f, 0f, 1f, 0.062f, 0.062f, 0.018f, 14);
            Ring(m[MatEnergy], 0f, 0.010f, 0.14f, 0f, 0f, 1f, 0.070f, 0.006f, 16, 6);
            Box(m[MatIron], 0f, -0.028f, -0.02f, 0.02f, 0.04f, 0.04f, 0f);
            return m;
        }

        /// <summary>
        /// Flat model in the XY plane built from stacked graphite boxes. Here h (0.5) sets the
        /// widths along X and w (1.1) sets the heights along Y. It also has an iron frame, a
        /// leather back pad with a grip bar, rivets and a Thurisaz rune on the front.
        /// </summary>
        internal static Model Tarcza()
        {
            Model m = new Model();
            float w = 1.1f, h = 0.5f, pad = 0.06f, hiY = 0.12f;
            Box(m[MatGraphite], 0f, hiY - 0.32f, 0.010f, h * 0.96f, w * 0.28f, pad, 0f);
            Box(m[MatGraphite], 0f, hiY, 0.010f, h, w * 0.40f, pad, 0f);
            Box(m[MatGraphite], 0f, hiY + 0.34f, 0.010f, h * 0.86f, w * 0.28f, pad, 0f);
            // A disc only 0.0001 long along X. It is nearly all cap.
            Cyl(m[MatGraphite], 0f, hiY + 0.46f, 0.010f, 1f, 0f, 0f, pad * 0.5f, pad * 0.5f, 0.0001f, 10);
            Sphere(m[MatGraphite], 0f, hiY + 0.48f, 0.010f, h * 0.36f, 8, 5);
            Box(m[MatGraphite], 0f, hiY + 0.52f, 0.010f, h * 0.62f, 0.10f, pad, 0f);
            Box(m[MatGraphite], 0f, hiY - 0.50f, 0.010f, h * 0.72f, 0.10f, pad, 0f);
            Box(m[MatIron], 0f, hiY, 0.010f, h + 0.04f, w + 0.04f, pad * 0.45f, 0f);
            Box(m[MatIron], 0f, hiY + 0.52f, 0.010f, h * 0.66f, 0.14f, pad * 0.5f, 0f);
            Box(m[MatLeather], 0f, hiY, -0.025f, h * 0.72f, w * 0.70f, 0.020f, 0f);
            Cyl(m[MatIron], -0.07f, 0f, -0.04f, 1f, 0f, 0f, 0.014f, 0.014f, 0.14f, 8);
            Box(m[MatLeather], 0f, 0f, -0.04f, 0.08f, 0.030f, 0.030f, 0f);
            // Eight rivet pairs at x = ±0.21, with y from -0.32 to 0.555 in steps of 0.125.
            for (int i = 0; i < 8; i++)
            {
                float ry = hiY - 0.44f + i * 0.125f;
                Sphere(m[MatIron], -h * 0.42f, ry, 0.045f, 0.012f, 6, 4);
                Sphere(m[MatIron], h * 0.42f, ry, 0.045f, 0.012f, 6, 4);
            }
            Thurisaz(m[MatRune], 0.020f, hiY + 0.04f, 0.04f, 0.62f, 0.012f, 0.016f);
            return m;
        }

        /// <summary>
        /// Stacked boxes from y 0 upwards with iron plates, a graphite cone pointing forward, runes
        /// on both sides, three energy rings and four feet. SelfTest expects this height range.
        /// </summary>
        internal static Model Kowadlo()
        {
            Model m = new Model();
            Box(m[MatGraphite], 0f, 0.070f, 0.0f, 0.72f, 0.14f, 0.48f, 0f);
            Box(m[MatGraphite], 0f, 0.160f, 0.0f, 0.62f, 0.08f, 0.40f, 0f);
            Box(m[MatIron], 0f, 0.020f, 0.0f, 0.76f, 0.04f, 0.52f, 0f);
            Box(m[MatGraphite], 0f, 0.320f, -0.02f, 0.28f, 0.28f, 0.22f, 0f);
            Box(m[MatIron], 0f, 0.320f, -0.02f, 0.30f, 0.06f, 0.24f, 0f);
            Box(m[MatGraphite], 0f, 0.550f, -0.04f, 0.36f, 0.18f, 0.28f, 0f);
            Box(m[MatIron], 0f, 0.670f, -0.02f, 0.50f, 0.08f, 0.30f, 0f);
            Box(m[MatGraphite], 0f, 0.720f, -0.02f, 0.46f, 0.04f, 0.26f, 0f);
            // The axis (0,-0.08,1) slopes slightly down as it goes forward, and the cone narrows
            // from 0.070 to 0.028.
            Cyl(m[MatGraphite], 0f, 0.680f, 0.12f, 0f, -0.08f, 1f, 0.070f, 0.028f, 0.36f, 12);
            Cyl(m[MatIron], 0f, 0.680f, 0.12f, 0f, -0.08f, 1f, 0.074f, 0.032f, 0.08f, 10);
            Box(m[MatGraphite], 0f, 0.640f, -0.22f, 0.22f, 0.14f, 0.16f, 0f);
            Box(m[MatIron], 0f, 0.720f, -0.22f, 0.18f, 0.04f, 0.14f, 0f);
            Cyl(m[MatIron], 0.12f, 0.70f, -0.02f, 0f, 1f, 0f, 0.018f, 0.018f, 0.06f, 8);
            Thurisaz(m[MatRune], 0.19f, 0.40f, 0.0f, 0.18f, 0.012f, 0.010f);
            Thurisaz(m[MatRune], -0.19f, 0.40f, 0.0f, 0.18f, 0.012f, 0.010f);
            Ring(m[MatEnergy], 0f, 0.36f, -0.02f, 0f, 1f, 0f, 0.220f, 0.012f, 20, 6);
            Ring(m[MatEnergy], 0f, 0.48f, -0.02f, 0f, 1f, 0f, 0.200f, 0.010f, 18, 6);
            // This ring's axis (0.2,0.3,1) is tilted away from the other two, which use +Y.
            Ring(m[MatEnergy], 0f, 0.62f, 0.04f, 0.2f, 0.3f, 1.0f, 0.180f, 0.009f, 16, 6);
            for (int i = 0; i < 4; i++)
            {
                // Even i picks x -0.34 and i < 2 picks z -0.22, which covers all four corners. The
                // variable named sy is used as the Z centre.
                float sx = (i % 2 == 0) ? -0.34f : 0.34f;
                float sy = (i < 2) ? -0.22f : 0.22f;
                Box(m[MatIron], sx, 0.10f, sy, 0.06f, 0.20f, 0.06f, 0f);
            }
            return m;
        }

        /// <summary>Symbol runiczny, rodzaj 0-5.</summary>
        internal static Model Glyph(int kind)
        {
            Model m = new Model();
            float hh = 0.11f;
            // A negative kind maps to 0, and other values wrap modulo 6, so kind 7 builds variant
            // 1.
            int k = kind < 0 ? 0 : kind % 6;
            if (k == 0) Thurisaz(m[MatRune], 0f, 0f, 0f, hh, 0.008f, 0.006f);
            else if (k == 1)
            {
                // Two bars forming a "<" whose point is at (-0.04,0).
                AddBar(m[MatRune], 0.04f, 0.05f, 0f, -0.04f, 0f, 0f, 0.016f, 0.010f);
                AddBar(m[MatRune], -0.04f, 0f, 0f, 0.04f, -0.05f, 0f, 0.016f, 0.010f);
            }
            else if (k == 2) Box(m[MatRune], 0f, 0f, 0f, 0.016f, hh, 0.01f, 0f);
            else if (k == 3)
            {
                // Three bars in a zigzag from the top left down to the bottom right.
                AddBar(m[MatRune], -0.04f, 0.05f, 0f, 0.04f, 0.02f, 0f, 0.016f, 0.010f);
                AddBar(m[MatRune], 0.04f, 0.02f, 0f, -0.04f, -0.02f, 0f, 0.016f, 0.010f);
                AddBar(m[MatRune], -0.04f, -0.02f, 0f, 0.04f, -0.05f, 0f, 0.016f, 0.010f);
            }
            else if (k == 4)
            {
                // Stave at x -0.03 with two bars running right and slightly down from heights 0.04
                // and 0.
                Box(m[MatRune], -0.03f, 0f, 0f, 0.016f, hh, 0.01f, 0f);
                AddBar(m[MatRune], -0.03f, 0.04f, 0f, 0.05f, 0.02f, 0f, 0.016f, 0.010f);
                AddBar(m[MatRune], -0.03f, 0f, 0f, 0.04f, -0.02f, 0f, 0.016f, 0.010f);
            }
            else
            {
                // Stave with a closed loop of three bars at the upper right and a slanted leg from
                // (-0.01,0) down to (0.05,-0.05).
                Box(m[MatRune], -0.03f, 0f, 0f, 0.016f, hh, 0.01f, 0f);
                AddBar(m[MatRune], -0.03f, 0.04f, 0f, 0.04f, 0.04f, 0f, 0.016f, 0.010f);
                AddBar(m[MatRune], 0.04f, 0.04f, 0f, 0.04f, 0f, 0f, 0.016f, 0.010f);
                AddBar(m[MatRune], 0.04f, 0f, 0f, -0.03f, 0f, 0f, 0.016f, 0.010f);
                AddBar(m[MatRune], -0.01f, 0f, 0f, 0.05f, -0.05f, 0f, 0.016f, 0.010f);
            }
            return m;
        }

        /// <summary>
        /// Frustum with its base w×d on y 0 and its top on y h, inset by the bevel on every side.
        /// It has ten triangles, all in MatGraphite.
        /// </summary>
        internal static Model Pedestal(float w = 0.95f, float d = 0.82f, float h = 0.32f, float bevel = 0.055f)
        {
            Model m = new Model();
            float hw = w * 0.5f, hd = d * 0.5f;
            float b = bevel;
            // The bevel is capped at 40% of the half width. With the default w 0.95 the cap is
            // 0.19, while w 0.2 would cap the bevel at 0.04.
            if (b > hw * 0.4f) b = hw * 0.4f;
            float yb = 0f, yt = h;
            float ox = hw, oz = hd;
            float ix = hw - b, iz = hd - b;
            // UV uses world units (0..w, 0..d) instead of 0..1.
            Vx[] top =
            {
                V(-ix, yt, -iz, 0f, 1f, 0f, 0f, 0f),
                V(-ix, yt, iz, 0f, 1f, 0f, 0f, d),
                V(ix, yt, iz, 0f, 1f, 0f, w, d),
                V(ix, yt, -iz, 0f, 1f, 0f, w, 0f)
            };
            m[MatGraphite].Quad(top[0], top[1], top[2], top[3]);
            Vx[] bottom =
            {
                V(-ox, yb, -oz, 0f, -1f, 0f, 0f, 0f),
                V(ox, yb, -oz, 0f, -1f, 0f, w, 0f),
                V(ox, yb, oz, 0f, -1f, 0f, w, d),
                V(-ox, yb, oz, 0f, -1f, 0f, 0f, d)
            };
            m[MatGraphite].Quad(bottom[0], bottom[1], bottom[2], bottom[3]);
            // Side normals are fixed to the axis directions and do not follow the slope of the
            // bevel.
            Side(m[MatGraphite], -ox, yb, -oz, ox, yb, -oz, ix, yt, -iz, -ix, yt, -iz, 0f, 0f, -1f, w, h);
            Side(m[MatGraphite], -ox, yb, oz, -ix, yt, iz, ix, yt, iz, ox, yb, oz, 0f, 0f, 1f, w, h);
            Side(m[MatGraphite], -ox, yb, -oz, -ix, yt, -iz, -ix, yt, iz, -ox, yb, oz, -1f, 0f, 0f, d, h);
            Side(m[MatGraphite], ox, yb, -oz, ox, yb, oz, ix, yt, iz, ix, yt, -iz, 1f, 0f, 0f, d, h);
            return m;
        }

        /// <summary>
        /// Adds one quad whose four corners share the caller's normal, which V scales to unit
        /// length. UV spans (0,0) to (uSpan,vSpan).
        /// </summary>
        private static void Side(Part p, float ax, float ay, float az, float bx, float by, float bz,
            float cx, float cy, float cz, float dx, float dy, float dz, float nx, float ny, float nz,
            float uSpan, float vSpan)
        {
            p.Quad(
                V(ax, ay, az, nx, ny, nz, 0f, 0f),
                V(bx, by, bz, nx, ny, nz, 0f, vSpan),
                V(cx, cy, cz, nx, ny, nz, uSpan, vSpan),
                V(dx, dy, dz, nx, ny, nz, uSpan, 0f));
        }

        /// <summary>
        /// Three concentric tori around the Y axis at the origin, all with the given radius. Their
        /// tube radii differ and they use 8 tube steps. The result is 48×seg triangles: 2304 for
        /// seg 48.
        /// </summary>
        internal static Model EnergyHoop(float radius, float tubeScale = 1f, int seg = 48)
        {
            Model m = new Model();
            // Tube radii are scaled by tubeScale and then floored at 0.0015, so a zero or negative
            // scale still gives a thin ring.
            float[] tubes = { 0.014f * tubeScale, 0.04f * tubeScale, 0.085f * tubeScale };
            int tube2 = 8;
            // seg below 16 is raised to 16.
            if (seg < 16) seg = 16;
            for (int k = 0; k < tubes.Length; k++)
            {
                float mr = tubes[k];
                if (mr < 0.0015f) mr = 0.0015f;
                for (int i = 0; i < seg; i++)
                {
                    double a0 = (i * 2.0 * Math.PI) / seg;
                    double a1 = ((i + 1) * 2.0 * Math.PI) / seg;
                    for (int j = 0; j < tube2; j++)
                    {
                        double t0 = (j * 2.0 * Math.PI) / tube2;
                        double t1 = ((j + 1) * 2.0 * Math.PI) / tube2;
                        Vx p00 = Torus(radius, mr, a0, t0);
                        Vx p10 = Torus(radius, mr, a0, t1);
                        Vx p01 = Torus(radius, mr, a1, t0);
                        Vx p11 = Torus(radius, mr, a1, t1);
                        // All four corners are computed for each quad, so neighbouring quads do
                        // not share vertices.
                        m[MatEnergy].Quad(p00, p01, p11, p10);
                    }
                }
            }
            return m;
        }

        /// <summary>
        /// Point on a torus in the XZ plane: a goes around the main ring, b around the tube. The
        /// normal (cb·ca, sb, cb·sa) already has unit length.
        /// </summary>
        private static Vx Torus(float R, float r, double a, double b)
        {
            float ca = (float)Math.Cos(a), sa = (float)Math.Sin(a);
            float cb = (float)Math.Cos(b), sb = (float)Math.Sin(b);
            float px = (R + r * cb) * ca;
            float py = r * sb;
            float pz = (R + r * cb) * sa;
            float nx = cb * ca, ny = sb, nz = cb * sa;
            // U is the arc length a·R, so a full turn with R 0.22 reaches about 1.382. V is the
            // fraction b/2π.
            float u = (float)(a / (2 * Math.PI)) * (2f * (float)Math.PI * R);
            float v = (float)(b / (2 * Math.PI));
            return V(px, py, pz, nx, ny, nz, u, v);
        }

        /// <summary>
        /// Builds each model and checks its size and proportions. It returns false with a short
        /// reason at the first failed check, and true with "OK" and the triangle counts on success.
        /// </summary>
        internal static bool SelfTest(out string detail)
        {
            try
            {
                Model z = Zadlo();
                Model s = Szronnica();
                Model r = Roj();
                Model t = Tarcza();
                Model kk = Kowadlo();
                // Each of the five tools needs at least 80 triangles in total.
                if (z.Tris < 80 || s.Tris < 80 || r.Tris < 80 || t.Tris < 80 || kk.Tris < 80)
                {
                    detail = "za mało trójkątów";
                    return false;
                }
                if (z[MatNeedle].Tris < 16) { detail = "Żądło: brak wiązki igieł"; return false; }
                if (s[MatCrystal].Tris < 8 || s[MatCopper].Tris < 8) { detail = "Szronnica: brak kryształu lub zbiornika"; return false; }
                // A minimum of 40 iron triangles. The barrels and collars give 348.
                if (r[MatIron].Tris < 40) { detail = "Rój: za mało luf"; return false; }
                if (t[MatRune].Tris < 8) { detail = "Tarcza: brak runy Thurisaz"; return false; }
                if (kk[MatEnergy].Tris < 8 || kk[MatRune].Tris < 8) { detail = "Kowadło: brak energii lub run"; return false; }
                // Bounds outputs come in the order minX, minY, minZ, maxX, maxY, maxZ, so index 3
                // minus 0 is the X extent, 4 minus 1 the Y extent and 5 minus 2 the Z extent.
                float a0, a1, a2, a3, a4, a5;
                z.Bounds(out a0, out a1, out a2, out a3, out a4, out a5);
                float b0, b1, b2, b3, b4, b5;
                r.Bounds(out b0, out b1, out b2, out b3, out b4, out b5);
                float c0, c1, c2, c3, c4, c5;
                t.Bounds(out c0, out c1, out c2, out c3, out c4, out c5);
                float d0, d1, d2, d3, d4, d5;
                kk.Bounds(out d0, out d1, out d2, out d3, out d4, out d5);
                // Fails only if both Zadlo's height and its X width reach 95% of Roj's X width.
                if (a4 - a1 >= (b3 - b0) * 0.95f && a3 - a0 >= (b3 - b0) * 0.95f)
                {
                    detail = "Rój nie jest szerszy od Żądła";
                    return false;
                }
                // Tarcza's Y extent must be larger than its X extent. The frame alone is 1.14 by
                // 0.54.
                if (c4 - c1 <= c3 - c0) { detail = "Tarcza nie jest wysoka"; return false; }
                // Kowadlo must start within 0.05 of y 0 and reach a top between 0.6 and 1.4.
                if (d1 > 0.05f || d4 < 0.6f || d4 > 1.4f) { detail = "Kowadło: zła wysokość"; return false; }
                // Zadlo must reach at least 0.3 along Z and at most 0.5 along X.
                if (a5 - a2 < 0.3f || a3 - a0 > 0.5f) { detail = "Żądło: zły gabaryt lufy"; return false; }
                Model rune = Glyph(0);
                if (rune[MatRune].Tris < 4) { detail = "glif pusty"; return false; }
                Model ped = Pedestal(0.95f, 0.82f, 0.32f, 0.055f);
                if (ped[MatGraphite].Tris < 8) { detail = "cokół pusty"; return false; }
                Model hoop = EnergyHoop(0.22f, 0.6f, 48);
                if (hoop[MatEnergy].Tris < 32) { detail = "obręcz energii pusta"; return false; }
                // Counts are listed as Zadlo/Szronnica/Roj/Tarcza/Kowadlo.
                detail = "OK " + z.Tris + "/" + s.Tris + "/" + r.Tris + "/" + t.Tris + "/" + kk.Tris;
                return true;
            }
            catch (Exception ex)
            {
                // Any exception while building becomes a false result carrying only the
                // exception's type name.
                detail = ex.GetType().Name;
                return false;
            }
        }
    }
}
