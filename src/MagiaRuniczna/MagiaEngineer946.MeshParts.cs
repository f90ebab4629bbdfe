/*
 * Builds the procedural parts of a contraption in code: meshes generated from vertex math, plus
 * helpers that parent each part under a given transform, copy that transform's layer and give it a
 * renderer. The unit box, rivet sphere, torus, wing membrane and vein texture are each built once
 * and then kept in static fields (s_ironBox, s_rivet, s_torus, s_wing, s_veinTex), so all parts
 * that use them share one asset. Band and capsule meshes are rebuilt on each call. Helpers that
 * index s_mats call EnsureMats first. Metal parts get their own Material copies where later code
 * edits them (tinting, ForgeMetalBlit, ApplyCopperTex).
 */
using System;
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;

namespace MagiaRuniczna;

internal static partial class MagiaEngineer946
{
	static void AddIronBar(Transform parent, Vector3 pos, Vector3 size)
	{
		// The child goes on the parent's layer, so it is rendered and hit-tested like the object
		// it decorates.
		var go = new GameObject("MR946_Obejma") { layer = parent.gameObject.layer };
		go.transform.SetParent(parent, false);
		go.transform.localPosition = pos;
		go.transform.localRotation = Quaternion.identity;
		// The mesh is a unit cube centred on the origin, so localScale equals the bar's size and
		// pos is its centre.
		go.transform.localScale = size;
		go.AddComponent<MeshFilter>().sharedMesh = IronBoxMesh();
		var mr = go.AddComponent<MeshRenderer>();
		// s_mats[1] is shared rather than copied, so every bar and rivet uses the same material
		// instance.
		EnsureMats(); mr.sharedMaterial = s_mats[1];
		mr.shadowCastingMode = ShadowCastingMode.On;
	}

	// unit box mesh, cached
	static Mesh IronBoxMesh()
	{
		// Built once; later calls return the same Mesh, so it must not be edited in place.
		if (s_ironBox != null) return s_ironBox;
		var mesh = new Mesh { name = "MR946_ZelaznyPas" };
		Vector3[] v =
		{
			new Vector3(-0.5f, -0.5f, -0.5f), new Vector3( 0.5f, -0.5f, -0.5f), new Vector3( 0.5f,  0.5f, -0.5f), new Vector3(-0.5f,  0.5f, -0.5f),
			new Vector3(-0.5f, -0.5f,  0.5f), new Vector3( 0.5f, -0.5f,  0.5f), new Vector3( 0.5f,  0.5f,  0.5f), new Vector3(-0.5f,  0.5f,  0.5f)
		};
		mesh.vertices = v;
		// Twelve triangles, two per face, over the eight shared corners. Because corners are
		// shared, RecalculateNormals averages the three face normals at each corner, which rounds
		// the shading of the box.
		mesh.triangles = new int[] {
			0,2,1, 0,3,2,  4,5,6, 4,6,7,  0,1,5, 0,5,4,  3,6,2, 3,7,6,  0,4,7, 0,7,3,  1,2,6, 1,6,5 };
		mesh.RecalculateNormals(); mesh.RecalculateBounds();
		s_ironBox = mesh; return s_ironBox;
	}

	static void AttachHoop(Transform parent, Vector3 pos, float scale)
	{
		var go = new GameObject("MR946_Obręcz") { layer = parent.gameObject.layer };
		go.transform.SetParent(parent, false);
		go.transform.localPosition = pos;
		go.transform.localRotation = Quaternion.identity;
		// The scale is uniform, so the shape of HoopMesh(true) is kept and only its size changes.
		go.transform.localScale = Vector3.one * scale;
		go.AddComponent<MeshFilter>().sharedMesh = HoopMesh(true);
		var mr = go.AddComponent<MeshRenderer>();
		// Each hoop gets its own copy of EnergyMatNorn(), so changes to one hoop's material do not
		// reach the others.
		var m = new Material(EnergyMatNorn()) { name = "MR946_ObręczMat" };
		mr.sharedMaterial = m; mr.shadowCastingMode = ShadowCastingMode.Off;
	}

	// replaces every mesh under `go` with a copy whose normals are recalculated
	static void SmoothMeshNormals(GameObject go)
	{
		if (go == null) return;
		foreach (var mf in go.GetComponentsInChildren<MeshFilter>(true))
		{
			if (mf == null || mf.sharedMesh == null) continue;
			try
			{
				// Instantiate returns a separate Mesh, so a mesh that other objects share is left
				// as it was. Only this filter is pointed at the copy, and its name gets a _smooth
				// suffix.
				Mesh smooth = UnityEngine.Object.Instantiate(mf.sharedMesh);
				smooth.name = mf.sharedMesh.name + "_smooth";
				smooth.RecalculateNormals();
				smooth.RecalculateBounds();
				mf.sharedMesh = smooth;
			}
			catch (Exception ex) { MagiaLog.Site("Engineer946.SmoothNrm", ex); }
		}
	}

	static void AddPedestalBand(Transform parent, float y, float hh, float thick)
	{
		// rB sets the half-width along x and rT the half-depth along z. Both shrink by 0.055 over
		// PedestalH to follow the pedestal's taper.
		float rB = 0.475f, rT = 0.41f;
		float rBi = rB - 0.055f, rTi = rT - 0.055f;
		// The band is clamped to y in [0.008, 0.312] whatever y and hh are asked for.
		float y0 = Mathf.Max(0.008f, y - hh * 0.5f);
		float y1 = Mathf.Min(0.312f, y + hh * 0.5f);
		float v0 = y0 / PedestalH, v1 = y1 / PedestalH;
		// Inner faces sit 0.008 inside the tapered surface at the band's bottom (v0) and top (v1).
		// At v = 0 the half-width is 0.475 - 0.008 = 0.467; at v = 1 it is 0.42 - 0.008 = 0.412.
		float oB0 = Mathf.Lerp(rB, rBi, v0) - 0.008f, oB1 = Mathf.Lerp(rB, rBi, v1) - 0.008f;
		float oT0 = Mathf.Lerp(rT, rTi, v0) - 0.008f, oT1 = Mathf.Lerp(rT, rTi, v1) - 0.008f;
		var go = new GameObject("MR946_Obejma") { layer = parent.gameObject.layer };
		go.transform.SetParent(parent, false);
		go.transform.localPosition = Vector3.zero;
		go.AddComponent<MeshFilter>().sharedMesh = PedestalBandMesh(y0, y1, oB0, oB1, oT0, oT1, thick);
		var mr = go.AddComponent<MeshRenderer>();
		EnsureMats();
		// The band gets its own material copy before ForgeMetalBlit runs, so nothing done to it
		// reaches the shared s_mats[1].
		mr.sharedMaterial = new Material(s_mats[1]) { name = "MR946_ObejmaMat" };
		mr.shadowCastingMode = ShadowCastingMode.On;
		ForgeMetalBlit(go);
		float yMid = (y0 + y1) * 0.5f;
		// Rivets sit on the outer surface at mid-height: rMid is the average outer half-width and
		// zMid the average outer half-depth.
		float rMid = (oB0 + oB1) * 0.5f + thick;
		float zMid = (oT0 + oT1) * 0.5f + thick;
		Vector3[] nails = {
			new Vector3( rMid, yMid, zMid), new Vector3(-rMid, yMid, zMid),
			new Vector3( rMid, yMid, -zMid), new Vector3(-rMid, yMid, -zMid),
			new Vector3( rMid, yMid, 0), new Vector3(-rMid, yMid, 0),
			new Vector3(0, yMid, zMid), new Vector3(0, yMid, -zMid) };
		// Eight rivets, at the four corners and the four side midpoints. They are parented to the
		// parent rather than the band, so they stay in the same space as the coordinates above.
		for (int i = 0; i < nails.Length; i++) AddRivet(parent, nails[i], 0.011f);
	}

	/// <summary>
	/// Builds a hollow rectangular frame between y0 and y1. iw and id are inner half-width and
	/// half-depth at the bottom (0) and top (1), and every outer value is the inner one plus thick.
	/// </summary>
	static Mesh PedestalBandMesh(float y0, float y1, float iw0, float iw1, float id0, float id1, float thick)
	{
		float ow0 = iw0 + thick, ow1 = iw1 + thick, od0 = id0 + thick, od1 = id1 + thick;
		var v = new List<Vector3>();
		var tri = new List<int>();
		// quad helper — two triangles over four corners
		void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d)
		{
			// Each quad adds four vertices of its own. With nothing shared between faces,
			// RecalculateNormals gives flat per-face shading and crisp edges.
			int base0 = v.Count;
			v.Add(a); v.Add(b); v.Add(c); v.Add(d);
			tri.Add(base0); tri.Add(base0 + 1); tri.Add(base0 + 2);
			tri.Add(base0); tri.Add(base0 + 2); tri.Add(base0 + 3);
		}
		// Front strip (+z): inner face, outer face, bottom rim, top rim and the two end caps at
		// ±x.
		Quad(new Vector3(-iw0, y0, id0), new Vector3(-iw1, y1, id1), new Vector3(iw1, y1, id1), new Vector3(iw0, y0, id0));
		Quad(new Vector3(-ow0, y0, od0), new Vector3(ow0, y0, od0), new Vector3(ow1, y1, od1), new Vector3(-ow1, y1, od1));
		Quad(new Vector3(-iw0, y0, id0), new Vector3(iw0, y0, id0), new Vector3(ow0, y0, od0), new Vector3(-ow0, y0, od0));
		Quad(new Vector3(-iw1, y1, id1), new Vector3(-ow1, y1, od1), new Vector3(ow1, y1, od1), new Vector3(iw1, y1, id1));
		Quad(new Vector3(iw0, y0, id0), new Vector3(ow0, y0, od0), new Vector3(ow1, y1, od1), new Vector3(iw1, y1, id1));
		Quad(new Vector3(-iw0, y0, id0), new Vector3(-iw1, y1, id1), new Vector3(-ow1, y1, od1), new Vector3(-ow0, y0, od0));
		// The same six quads mirrored to -z, with their corner order reversed so they face
		// outward.
		Quad(new Vector3(iw0, y0, -id0), new Vector3(iw1, y1, -id1), new Vector3(-iw1, y1, -id1), new Vector3(-iw0, y0, -id0));
		Quad(new Vector3(ow0, y0, -od0), new Vector3(-ow0, y0, -od0), new Vector3(-ow1, y1, -od1), new Vector3(ow1, y1, -od1));
		Quad(new Vector3(iw0, y0, -id0), new Vector3(-iw0, y0, -id0), new Vector3(-ow0, y0, -od0), new Vector3(ow0, y0, -od0));
		Quad(new Vector3(iw1, y1, -id1), new Vector3(ow1, y1, -od1), new Vector3(-ow1, y1, -od1), new Vector3(-iw1, y1, -id1));
		Quad(new Vector3(-iw0, y0, -id0), new Vector3(-ow0, y0, -od0), new Vector3(-ow1, y1, -od1), new Vector3(-iw1, y1, -id1));
		Quad(new Vector3(iw0, y0, -id0), new Vector3(iw1, y1, -id1), new Vector3(ow1, y1, -od1), new Vector3(ow0, y0, -od0));
		// Side walls at ±x (inner and outer) close the frame. In total there are 16 quads, giving
		// 64 vertices and 32 triangles.
		Quad(new Vector3(iw0, y0, -id0), new Vector3(iw0, y0, id0), new Vector3(iw1, y1, id1), new Vector3(iw1, y1, -id1));
		Quad(new Vector3(ow0, y0, -od0), new Vector3(ow1, y1, -od1), new Vector3(ow1, y1, od1), new Vector3(ow0, y0, od0));
		Quad(new Vector3(-iw0, y0, id0), new Vector3(-iw0, y0, -id0), new Vector3(-iw1, y1, -id1), new Vector3(-iw1, y1, id1));
		Quad(new Vector3(-ow0, y0, od0), new Vector3(-ow1, y1, od1), new Vector3(-ow1, y1, -od1), new Vector3(-ow0, y0, -od0));
		var mesh = new Mesh { name = "MR946_ObejmaPas" };
		mesh.SetVertices(v);
		mesh.SetTriangles(tri, 0);
		mesh.RecalculateNormals();
		mesh.RecalculateBounds();
		return mesh;
	}

	static Mesh RivetMesh()
	{
		if (s_rivet != null) return s_rivet;
		var v = new List<Vector3>();
		var n = new List<Vector3>();
		var tri = new List<int>();
		// Unit sphere with 6 latitude rows and 9 columns; the seam column repeats the first. That
		// is 54 vertices and 80 triangles. Each ring in the first and last rows collapses to a
		// single pole point.
		const int lat = 5, lon = 8;
		for (int i = 0; i <= lat; i++)
		{
			float t = (float)i / lat;
			float phi = Mathf.PI * (t - 0.5f);
			float r = Mathf.Cos(phi), y = Mathf.Sin(phi);
			for (int j = 0; j <= lon; j++)
			{
				float a = (float)j / lon * Mathf.PI * 2f;
				var p = new Vector3(r * Mathf.Cos(a), y, r * Mathf.Sin(a));
				v.Add(p);
				// On a unit sphere the position is the normal, so the normals are exact and need
				// no recalculation.
				n.Add(p.normalized);
			}
		}
		for (int i = 0; i < lat; i++)
			for (int j = 0; j < lon; j++)
			{
				int a = i * (lon + 1) + j, b = a + 1, c = a + lon + 1, d = c + 1;
				tri.Add(a); tri.Add(c); tri.Add(b);
				tri.Add(b); tri.Add(c); tri.Add(d);
			}
		var mesh = new Mesh { name = "MR946_Nit" };
		mesh.SetVertices(v);
		mesh.SetNormals(n);
		mesh.SetTriangles(tri, 0);
		mesh.RecalculateBounds();
		s_rivet = mesh;
		return s_rivet;
	}

	static void AddRivet(Transform parent, Vector3 pos, float radius)
	{
		var go = new GameObject("MR946_Nit") { layer = parent.gameObject.layer };
		go.transform.SetParent(parent, false);
		go.transform.localPosition = pos;
		// Uniform scale by radius turns the unit sphere into a rivet head of that radius.
		go.transform.localScale = Vector3.one * radius;
		go.AddComponent<MeshFilter>().sharedMesh = RivetMesh();
		var mr = go.AddComponent<MeshRenderer>();
		EnsureMats(); mr.sharedMaterial = s_mats[1];
		mr.shadowCastingMode = ShadowCastingMode.On;
	}

	static Mesh CapsuleAlongY(float radius, float cylLen, int seg)
	{
		// Rows 0–4 run up the lower cap from its pole, at y = -half. Row 5 is the full-radius ring
		// at y = 0. Rows 6–11 run from the upper cap's equator at +half to its pole.
		int lat = 5;
		var v = new List<Vector3>();
		var n = new List<Vector3>();
		var uv = new List<Vector2>();
		var tri = new List<int>();
		float half = cylLen * 0.5f;
		int rings = lat * 2 + 1;
		for (int i = 0; i <= rings; i++)
		{
			// lat hemisphere -Y -> cylinder -> +Y hemisphere
			float axisTmp, rads, nx;
			if (i < lat)
			{
				float f = (float)i / lat;
				float a = -Mathf.PI * 0.5f + f * Mathf.PI * 0.5f;
				axisTmp = -half + Mathf.Sin(a) * radius;
				rads = Mathf.Cos(a) * radius;
				nx = Mathf.Sin(a);
			}
			else if (i > lat)
			{
				float f = (i - lat - 1) / (float)lat;
				if (i == rings) f = 1f;
				float a = f * Mathf.PI * 0.5f;
				axisTmp = half + Mathf.Sin(a) * radius;
				rads = Mathf.Cos(a) * radius;
				nx = Mathf.Sin(a);
			}
			else { axisTmp = 0f; rads = radius; nx = 0f; }
			for (int j = 0; j <= seg; j++)
			{
				float th = j * Mathf.PI * 2f / seg;
				float cy = Mathf.Cos(th), sy = Mathf.Sin(th);
				v.Add(new Vector3(rads * cy, axisTmp, rads * sy));
				// At a pole rads is near zero, so the horizontal part of the normal is dropped. A
				// normal that ends up zero falls back to up.
				var nn = new Vector3(Mathf.Cos(th) * (rads > 1e-5f ? 1f : 0f), nx, Mathf.Sin(th) * (rads > 1e-5f ? 1f : 0f));
				if (nn.sqrMagnitude < 1e-8f) nn = Vector3.up;
				n.Add(nn.normalized);
				// v runs from 0 to 1 over the 12 rows and u around the seg+1 columns. With seg =
				// 16 that gives 204 vertices.
				uv.Add(new Vector2((float)j / seg, (float)i / rings));
			}
		}
		for (int i = 0; i < rings; i++)
			for (int j = 0; j < seg; j++)
			{
				int a = i * (seg + 1) + j, b = a + 1, c = a + seg + 1, d = c + 1;
				tri.Add(a); tri.Add(c); tri.Add(b);
				tri.Add(b); tri.Add(c); tri.Add(d);
			}
		var mesh = new Mesh { name = "MR946_KutaLuska" };
		mesh.SetVertices(v);
		mesh.SetNormals(n);
		mesh.SetUVs(0, uv);
		mesh.SetTriangles(tri, 0);
		mesh.RecalculateNormals();
		mesh.RecalculateBounds();
		return mesh;
	}

	static void AddCapsuleShell(Transform parent, string name, Vector3 pos, float radius, float cylLen, Vector3 scale)
	{
		var go = new GameObject(name) { layer = parent.gameObject.layer };
		go.transform.SetParent(parent, false);
		go.transform.localPosition = pos;
		go.transform.localScale = scale;
		// A new capsule mesh and material are made for each shell, so shells can be reshaped or
		// tinted one at a time.
		go.AddComponent<MeshFilter>().sharedMesh = CapsuleAlongY(radius, cylLen, 16);
		var mr = go.AddComponent<MeshRenderer>();
		EnsureMats(); mr.sharedMaterial = new Material(s_mats[1]) { name = name + "Mat" };
		mr.shadowCastingMode = ShadowCastingMode.On;
	}

	// unit torus (major radius 1, tube radius 0.12), cached
	static Mesh TorusMesh(int seg, int tubeSeg)
	{
		// Only the first call's seg and tubeSeg take effect; later calls get the cached mesh
		// whatever they pass.
		if (s_torus != null) return s_torus;
		var v = new List<Vector3>();
		var n = new List<Vector3>();
		var uv = new List<Vector2>();
		var tri = new List<int>();
		for (int s = 0; s <= seg; s++)
		{
			float u = s * Mathf.PI * 2f / seg;
			float cu = Mathf.Cos(u), su = Mathf.Sin(u);
			for (int t = 0; t <= tubeSeg; t++)
			{
				float w = t * Mathf.PI * 2f / tubeSeg;
				float cw = Mathf.Cos(w), sw = Mathf.Sin(w);
				var p = new Vector3((1f + 0.12f * cw) * cu, 0.12f * sw, (1f + 0.12f * cw) * su);
				// This normal is unit length as built (cw²·cu² + sw² + cw²·su² = 1), so it needs
				// no normalising.
				var nn = new Vector3(cw * cu, sw, cw * su);
				v.Add(p);
				n.Add(nn);
				uv.Add(new Vector2((float)s / seg, (float)t / tubeSeg));
			}
		}
		for (int s = 0; s < seg; s++)
			for (int t = 0; t < tubeSeg; t++)
			{
				int a = s * (tubeSeg + 1) + t, b = a + 1, c = a + tubeSeg + 1, d = c + 1;
				tri.Add(a); tri.Add(c); tri.Add(b);
				tri.Add(b); tri.Add(c); tri.Add(d);
			}
		var mesh = new Mesh { name = "MR946_Torus" };
		mesh.SetVertices(v);
		mesh.SetNormals(n);
		mesh.SetUVs(0, uv);
		mesh.SetTriangles(tri, 0);
		mesh.RecalculateBounds();
		s_torus = mesh;
		return s_torus;
	}

	// metal torus hoop scaled from the unit torus
	static void AddMetalHoop(Transform parent, string name, Vector3 pos, float radius, float tube, Vector3 squash)
	{
		var go = new GameObject(name) { layer = parent.gameObject.layer };
		go.transform.SetParent(parent, false);
		go.transform.localPosition = pos;
		// Dividing by 0.12 maps the unit tube to the wanted thickness on y only. With radius 0.5
		// and tube 0.03 the scale is (0.5, 0.25, 0.5), so the tube is 0.03 thick vertically but
		// 0.06 across horizontally.
		go.transform.localScale = new Vector3(radius * squash.x, (tube / 0.12f) * squash.y, radius * squash.z);
		go.AddComponent<MeshFilter>().sharedMesh = TorusMesh(20, 6);
		var mr = go.AddComponent<MeshRenderer>();
		EnsureMats(); mr.sharedMaterial = new Material(s_mats[1]) { name = name + "Mat" };
		mr.shadowCastingMode = ShadowCastingMode.On;
	}

	// ring of n rivets at height y
	static void AddShellRivets(Transform parent, float y, float radius, int n, float zScale)
	{
		for (int i = 0; i < n; i++)
		{
			// Starts 0.3 rad off the x axis. With n = 4 the rivets sit at 0.3, 0.3+π/2 and so on;
			// n = 0 adds none.
			float a = i * Mathf.PI * 2f / n + 0.3f;
			// zScale squashes the ring into an ellipse along z, to match a shell scaled the same
			// way.
			var q = new Vector3(Mathf.Cos(a) * radius, y, Mathf.Sin(a) * radius * zScale);
			AddRivet(parent, q, 0.01f);
		}
	}

	// Puts the vanilla copper texture on instance copies of every material under `go`, keeping its meshes.
	static void ApplyCopperTex(GameObject go)
	{
		// Returns before the lookup when NoGfx() is true, so in that case s_copperTried stays
		// unset.
		if (go == null || NoGfx()) return;
		if (!s_copperTried)
		{
			// The flag is set before the search, so a failed or empty search is not repeated on
			// later calls.
			s_copperTried = true;
			try
			{
				var tpl = FirstVanilla(CopperPrefabs);
				if (tpl != null)
				{
					foreach (var r in tpl.GetComponentsInChildren<Renderer>(true))
					{
						if (r == null || r.sharedMaterial == null || !r.sharedMaterial.HasProperty("_MainTex")) continue;
						var t = r.sharedMaterial.GetTexture("_MainTex");
						if (t != null) { s_copperTex = t; break; }
					}
				}
			}
			catch (Exception ex) { MagiaLog.Site("Engineer946.CopperTex", ex); }
		}
		if (s_copperTex == null) return;
		foreach (var r in go.GetComponentsInChildren<Renderer>(true))
		{
			if (r == null || r.sharedMaterial == null) continue;
			// Reading r.material gives this renderer its own material instance, so the shared
			// asset and other objects keep their look.
			var mm = r.material;
			if (mm.HasProperty("_MainTex")) mm.SetTexture("_MainTex", s_copperTex);
			// The texture is tinted warm and emission is zeroed, so only the copper texture shows.
			if (mm.HasProperty("_Color")) mm.SetColor("_Color", new Color(0.92f, 0.72f, 0.48f, 1f));
			if (mm.HasProperty("_EmissionColor")) mm.SetColor("_EmissionColor", Color.black);
			r.material = mm;
		}
	}

	// 256x256 vein texture: dark lines along the polyline segments below on a light background, cached
	static Texture2D VeinTex()
	{
		if (s_veinTex != null) return s_veinTex;
		const int N = 256;
		var t = new Texture2D(N, N, TextureFormat.RGBA32, false) { name = "MR946_Zylki" };
		t.wrapMode = TextureWrapMode.Clamp; t.filterMode = FilterMode.Bilinear;
		var px = new Color32[N * N];
		// polylines {x0,y0,x1,y1,...} in UV space
		float[][] segs = {
			new float[]{ 0f, 0.5f, 0.35f, 0.5f, 0.7f, GoldFaceY, 1f, 0.5f },
			new float[]{ 0f, 0.5f, 0.3f, 0.68f, 0.65f, 0.78f, 0.95f, 0.72f },
			new float[]{ 0f, 0.5f, 0.28f, PedestalH, 0.62f, 0.22f, 0.92f, 0.28f },
			new float[]{ 0.20f, 0.5f, 0.45f, 0.62f, 0.55f, 0.70f },
			new float[]{ 0.22f, 0.5f, 0.48f, 0.38f, 0.58f, 0.30f },
			new float[]{ 0.40f, 0.5f, 0.62f, 0.58f },
			new float[]{ 0.42f, 0.5f, 0.64f, 0.42f } };
		// For each pixel centre, dist is the smallest SegDist to any of the 15 segments. 10 starts
		// it as an upper bound.
		for (int y = 0; y < N; y++)
			for (int x = 0; x < N; x++)
			{
				float u = (x + 0.5f) / N, v = (y + 0.5f) / N;
				float dist = 10f;
				for (int s = 0; s < segs.Length; s++)
				{
					var q = segs[s];
					// Reads the array as points, two floats each, and measures each pair of
					// neighbouring points: 8 floats give 3 segments.
					for (int i = 0; i + 3 < q.Length; i += 2)
					{
						float dd = SegDist(u, v, q[i], q[i + 1], q[i + 2], q[i + 3]);
						if (dd < dist) dist = dd;
					}
				}
				// The vein fades out over 0.028 in UV with a squared falloff. At dist 0.014 core
				// is 0.5² = 0.25; at 0.028 or more it is 0.
				float core = 1f - Mathf.Clamp01(dist / 0.028f);
				core *= core;
				float rr = Mathf.Lerp(0.72f, 0.28f, core), rg = Mathf.Lerp(0.62f, 0.18f, core), rb = Mathf.Lerp(0.42f, 0.1f, core);
				// Vein cores are both darker and more opaque (alpha 0.78 against 0.42), so they
				// show through the translucent membrane.
				float a = Mathf.Lerp(0.42f, 0.78f, core);
				px[y * N + x] = new Color32((byte)(rr * 255f), (byte)(rg * 255f), (byte)(rb * 255f), (byte)(a * 255f));
			}
		t.SetPixels32(px);
		// No mipmaps are generated and the pixels stay readable.
		t.Apply(false, false);
		s_veinTex = t;
		return s_veinTex;
	}

	// flat wing membrane with a slight bow, top and bottom faces, cached
	static Mesh WingMembraneMesh()
	{
		if (s_wing != null) return s_wing;
		var outline = new Vector3[]
		{
			new Vector3(0f,     0f,  0.020f),
			new Vector3(0.080f, 0f,  0.070f),
			new Vector3(0.200f, 0f,  0.080f),
			new Vector3(0.300f, 0f,  0.020f),
			new Vector3(0.280f, 0f, -0.060f),
			new Vector3(0.120f, 0f, -0.100f),
			new Vector3(0f,     0f, -0.040f) };
		var v = new List<Vector3>();
		var n = new List<Vector3>();
		var uv = new List<Vector2>();
		var tri = new List<int>();
		int M = outline.Length;
		// The two faces sit 0.007 apart and bow up by 0.018·sin(πx/0.3): the bow is 0 at x = 0 and
		// x = 0.3 and peaks at x = 0.15.
		for (int side = 0; side < 2; side++)    // 0 = top face, 1 = bottom face
		{
			float off = side == 0 ? 0.0035f : -0.0035f;
			for (int i = 0; i < M; i++)
			{
				var q = outline[i];
				float bow = 0.018f * Mathf.Sin(Mathf.PI * q.x / 0.300f);
				v.Add(new Vector3(q.x, off + bow, q.z));
				n.Add(side == 0 ? Vector3.up : Vector3.down);
				// u maps x from 0 to 0.3 onto 0 to 1. v maps z from -0.12 to 0.12 onto 0 to 1, so
				// z = -0.1 gives about 0.083.
				uv.Add(new Vector2(q.x / 0.300f, (q.z + 0.12f) / 0.24f));
			}
		}
		for (int i = 1; i < M - 1; i++)
		{
			tri.Add(0); tri.Add(i); tri.Add(i + 1);
			// Both faces fan out from their first vertex (M = 7, so 5 triangles each). The bottom
			// fan's winding is reversed so it faces down.
			tri.Add(M); tri.Add(M + i + 1); tri.Add(M + i);
		}                              // fan from the hinge root per side
		var mesh = new Mesh { name = "MR946_BlonaMesh" };
		mesh.SetVertices(v);
		mesh.SetNormals(n);
		mesh.SetUVs(0, uv);
		mesh.SetTriangles(tri, 0);
		mesh.RecalculateBounds();
		s_wing = mesh;
		return s_wing;
	}

	// translucent membrane, mirrored left (-x) / right (+x)
	static void AddWingMembrane(Transform parent, bool left)
	{
		var go = new GameObject(left ? "MR946_BlonaL" : "MR946_BlonaP") { layer = parent.gameObject.layer };
		go.transform.SetParent(parent, false);
		go.transform.localPosition = new Vector3(left ? -0.1f : 0.1f, 0.9f, 0f);
		go.transform.localRotation = Quaternion.Euler(12f, left ? 22f : -22f, left ? 10f : -10f);
		// A -1 x scale mirrors the same cached mesh for the left wing.
		go.transform.localScale = new Vector3(left ? -1f : 1f, 1f, 1f);
		go.AddComponent<MeshFilter>().sharedMesh = WingMembraneMesh();
		var mr = go.AddComponent<MeshRenderer>();
		// Uses the first of the three shaders that resolves.
		var sh = Shader.Find("Legacy Shaders/Transparent/Diffuse") ?? Shader.Find("Sprites/Default") ?? LitShader();
		var mem = new Material(sh) { name = "MR946_BlonaMat" };
		if (mem.HasProperty("_Color")) mem.SetColor("_Color", new Color(0.8f, 0.7f, 0.5f, 0.55f));
		if (mem.HasProperty("_MainTex")) mem.SetTexture("_MainTex", VeinTex());
		if (mem.HasProperty("_Mode")) mem.SetFloat("_Mode", 2f);                  // Transparent
		mem.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
		mem.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
		mem.SetInt("_ZWrite", 0);
		mem.DisableKeyword("_ALPHATEST_ON");
		mem.EnableKeyword("_ALPHABLEND_ON");
		// Queue 3000 draws the membrane with the transparent objects. With ZWrite off it does not
		// hide geometry behind it.
		mem.renderQueue = 3000;
		mr.sharedMaterial = mem;
		mr.shadowCastingMode = ShadowCastingMode.Off;
	}
}
