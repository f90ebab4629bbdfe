/*
 * Builds triangle meshes as flat arrays and checks their winding, using no engine types. Lathe
 * revolves a profile around the Y axis and Box builds a cuboid centred at the origin; both return
 * Data. WindingMismatches takes any Data and counts triangles whose vertex order disagrees with
 * their normals, so builders can be tested on their output.
 */
using System;
using System.Collections.Generic;

namespace MagiaRuniczna {
	// ===== 953: reguły geometrii (czyste, testowane bez silnika) =====
	internal static class MagiaGeom953Rules {
		/// <summary>
		/// Mesh as parallel arrays: vertex k uses V and N at 3k..3k+2 and UV at 2k..2k+1, while T
		/// holds vertex indices, three per triangle.
		/// </summary>
		internal struct Data {
			public float[] V, N, UV; public int[] T;
			public int Count { get { return V == null ? 0 : V.Length / 3; } }
		}
		// Tokarka: prof = [r0,y0, r1,y1, ...].
		internal static Data Lathe(float[] prof, int sides, int repeats) {
			var vl = new List<float>(); var nl = new List<float>();
			var ul = new List<float>(); var tl = new List<int>();
			// Fewer than two profile points or fewer than three sides gives an empty mesh with
			// non-null arrays.
			if (prof == null || prof.Length < 4 || sides < 3)
				return new Data { V = new float[0], N = new float[0],
					UV = new float[0], T = new int[0] };
			int n = prof.Length / 2;
			for (int s = 0; s < n - 1; s++) {
				float r0 = prof[2 * s], y0 = prof[2 * s + 1];
				float r1 = prof[2 * s + 2], y1 = prof[2 * s + 3];
				float dr = r1 - r0, dy = y1 - y0;
				float len = (float)Math.Sqrt(dr * dr + dy * dy);
				if (len < 1e-6f) continue; // zdegenerowany segment profilu
				dr /= len; dy /= len;
				// Segments where the height change dominates (|dy| at least 0.7) get V from 0 to 1
				// and U scaled by SegRepeats; the others get a constant V of 0.04 and PlainU.
				bool horiz = Math.Abs(dy) >= 0.7f;
				float v0 = horiz ? 0f : 0.04f;
				float v1 = horiz ? 1f : 0.04f;
				int qOff0 = horiz ? MagiaGeom954Rules.SegRepeats(0.5f * (r0 + r1), len, repeats) : 0;
				int baseV = vl.Count / 3;
				// Uses sides+1 columns so the seam repeats angle 0 at 2π with its own U. Column i
				// holds the lower vertex at baseV+2i and the upper at baseV+2i+1, and each segment
				// owns its vertices. Example: three points, 8 sides give 36 vertices, 32
				// triangles.
				for (int i = 0; i <= sides; i++) {
					double ang = i * Math.PI * 2.0 / sides;
					float ca = (float)Math.Cos(ang), sa = (float)Math.Sin(ang);
					// The profile direction turned a quarter, (dy, -dr), swept around Y; it is
					// perpendicular to the tangent (dr·cos, dy, dr·sin) and already unit length.
					float rx = dy * ca, ry = -dr, rz = dy * sa;
					float rl = (float)Math.Sqrt(rx * rx + ry * ry + rz * rz);
					if (rl > 0f) { rx /= rl; ry /= rl; rz /= rl; }
					float u0 = horiz ? (float)i / sides * qOff0
						: MagiaGeom954Rules.PlainU(i, sides);
					vl.Add(r0 * ca); vl.Add(y0); vl.Add(r0 * sa);
					nl.Add(rx); nl.Add(ry); nl.Add(rz);
					ul.Add(u0); ul.Add(v0);
					vl.Add(r1 * ca); vl.Add(y1); vl.Add(r1 * sa);
					nl.Add(rx); nl.Add(ry); nl.Add(rz);
					ul.Add(u0); ul.Add(v1);
				}
				for (int i = 0; i < sides; i++) {
					int q0 = baseV + i * 2, q1 = baseV + i * 2 + 1;
					int q2 = baseV + i * 2 + 2, q3 = baseV + i * 2 + 3;
					tl.Add(q0); tl.Add(q1); tl.Add(q2);
					tl.Add(q2); tl.Add(q1); tl.Add(q3);
				}
			}
			return new Data { V = vl.ToArray(), N = nl.ToArray(),
				UV = ul.ToArray(), T = tl.ToArray() };
		}
		// Prostopadłościan: sześć ścian, boki z powtórzeniami U, góra/dół wąskim pasem V.
		internal static Data Box(float sx, float sy, float sz, int repeats) {
			float[] P(float a, float q, float r) { return new float[] { a, q, r }; }
			float hx = sx * 0.5f, hy = sy * 0.5f, hz = sz * 0.5f;
			var vl = new List<float>(); var nl = new List<float>();
			var ul = new List<float>(); var tl = new List<int>();
			// Adds four vertices sharing normal n, with UVs (0,vlo), (u1,vlo), (u1,vhi), (0,vhi),
			// and splits the quad as a-b-c and a-c-d.
			void Quad(float[] aa, float[] bb, float[] cc, float[] dd, float[] n,
				float u1, float vlo, float vhi) {
				int bvv = vl.Count / 3;
				foreach (var v in new[] { aa, bb, cc, dd }) {
					vl.Add(v[0]); vl.Add(v[1]); vl.Add(v[2]);
					nl.Add(n[0]); nl.Add(n[1]); nl.Add(n[2]);
				}
				ul.Add(0f); ul.Add(vlo); ul.Add(u1); ul.Add(vlo);
				ul.Add(u1); ul.Add(vhi); ul.Add(0f); ul.Add(vhi);
				tl.Add(bvv); tl.Add(bvv + 1); tl.Add(bvv + 2);
				tl.Add(bvv); tl.Add(bvv + 2); tl.Add(bvv + 3);
			}
			float ru = Math.Max(1, repeats);
			// The ±X faces scale repeats by depth over width; repeats 2, sx 1, sz 3 give 6. The
			// 0.01 floor avoids dividing by zero width.
			float rv = Math.Max(1f, repeats * sz / Math.Max(0.01f, sx));
			Quad(P(-hx, -hy, hz), P(hx, -hy, hz), P(hx, hy, hz), P(-hx, hy, hz),
				P(0f, 0f, 1f), ru, 0f, 1f);
			Quad(P(hx, -hy, -hz), P(-hx, -hy, -hz), P(-hx, hy, -hz), P(hx, hy, -hz),
				P(0f, 0f, -1f), ru, 0f, 1f);
			Quad(P(hx, -hy, hz), P(hx, -hy, -hz), P(hx, hy, -hz), P(hx, hy, hz),
				P(1f, 0f, 0f), rv, 0f, 1f);
			Quad(P(-hx, -hy, -hz), P(-hx, -hy, hz), P(-hx, hy, hz), P(-hx, hy, -hz),
				P(-1f, 0f, 0f), rv, 0f, 1f);
		Quad(P(-hx, hy, hz), P(hx, hy, hz), P(hx, hy, -hz), P(-hx, hy, -hz),
			P(0f, 1f, 0f), 1f, 0.01f, 0.07f);
		Quad(P(-hx, -hy, -hz), P(hx, -hy, -hz), P(hx, -hy, hz), P(-hx, -hy, hz),
			P(0f, -1f, 0f), 1f, 0.01f, 0.07f);

			return new Data { V = vl.ToArray(), N = nl.ToArray(),
				UV = ul.ToArray(), T = tl.ToArray() };
		}
		// ===== Audyt skrętu (#1/#4): każdy trójkąt zgodny z własną normalą =====
		internal static int WindingMismatches(Data d, out int checkedTris) {
			int mis = 0; checkedTris = 0;
			if (d.T == null || d.V == null || d.N == null) return 0;
			// Stops before an incomplete final triple. Vertex indices are multiplied by 3 for both
			// V and N, so N must align with V.
			for (int i = 0; i + 2 < d.T.Length; i += 3) {
				int a = d.T[i] * 3, b = d.T[i + 1] * 3, c = d.T[i + 2] * 3;
				float e1x = d.V[b] - d.V[a], e1y = d.V[b + 1] - d.V[a + 1],
					e1z = d.V[b + 2] - d.V[a + 2];
				float e2x = d.V[c] - d.V[a], e2y = d.V[c + 1] - d.V[a + 1],
					e2z = d.V[c + 2] - d.V[a + 2];
				float gx = e1y * e2z - e1z * e2y, gy = e1z * e2x - e1x * e2z,
					gz = e1x * e2y - e1y * e2x;
				// Near-zero-area triangles have no usable face normal and are left out of
				// checkedTris.
				if (gx * gx + gy * gy + gz * gz < 1e-14f) continue;
				float nx = d.N[a] + d.N[b] + d.N[c], ny = d.N[a + 1] + d.N[b + 1] + d.N[c + 1],
					nz = d.N[a + 2] + d.N[b + 2] + d.N[c + 2];
				checkedTris++;
				// A zero dot product counts as a mismatch, as does a summed normal that cancels
				// out.
				if (gx * nx + gy * ny + gz * nz <= 0f) mis++;
			}
			return mis;
		}
	}
}
