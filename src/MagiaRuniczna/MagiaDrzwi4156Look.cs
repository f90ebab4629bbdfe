/*
 * Builds and resizes the visual model of a rune door threshold. The model is a tinted slab with
 * iron edge strips, four iron corner posts and a glowing bindrune glyph made of generated
 * two-sided meshes. Build creates every piece under a "Wizual" child at a fixed 2 m width.
 * ApplySize later finds those same pieces by name and moves or rescales them, together with the
 * root's collider, distortion and snap-point children. Renaming a piece in one method but not the
 * other makes resizing silently skip it.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.Rendering;

namespace MagiaRuniczna
{
    internal static class MagiaDrzwi4156Look
    {
        /// <summary>
        /// Inset of the side and front/back edge strips from the slab edges, in local units. With
        /// width 2, the left strip centre sits at -1 + 0.035 = -0.965.
        /// </summary>
        private const float Rim = 0.035f;
        /// <summary>
        /// Inset of each corner post from its slab corner, used on both X and Z.
        /// </summary>
        private const float Corner = 0.08f;

        /// <summary>
        /// Every created object gets the given layer, so the whole visual sits on one layer. Pieces
        /// whose material cannot be resolved keep the cube primitive's default material.
        /// </summary>
        internal static void Build(GameObject root, int layer)
        {
            var vis = new GameObject("Wizual");
            vis.transform.SetParent(root.transform, false);
            vis.layer = layer;

            var wood = Mat(MagiaDrzwi4156Rules.WoodSrc, "drewno");
            var iron = Mat(MagiaDrzwi4156Rules.IronSrc, "zelazo");
            // Stone falls back to wood. The plate is then copied before tinting, so the shared
            // source material keeps its own colours.
            var plate = Mat(MagiaDrzwi4156Rules.StoneSrc, "kamien") ?? wood;

            // The starting size is 2 m wide and 0.3 m deep, and overhang is the slab thickness.
            // ApplySize repeats t and overhang, so both copies must stay equal for resized pieces
            // to line up.
            float w = 2f, t = 0.3f;
            float overhang = 0.04f;
            if (plate == null) plate = wood;
            if (plate != null)
            {
                plate = new Material(plate) { name = "MR4156_plyta" };
                TintEmit(plate, new Color(0.14f, 0.09f, 0.07f, 1f), Color.black);
            }
            Box(vis, "Prog", layer,
                new Vector3(0f, overhang * 0.5f, 0f),
                new Vector3(w, overhang, t), plate);

            Box(vis, "KrawedzL", layer,
                new Vector3(-w * 0.5f + Rim, overhang * 0.55f, 0f),
                new Vector3(0.07f, overhang * 0.7f, t * 0.98f), iron);
            Box(vis, "KrawedzP", layer,
                new Vector3(w * 0.5f - Rim, overhang * 0.55f, 0f),
                new Vector3(0.07f, overhang * 0.7f, t * 0.98f), iron);
            // The front and back strips are 98% of the width and 0.07 deep, pulled in from the
            // faces by Rim.
            Box(vis, "KrawedzPrzod", layer,
                new Vector3(0f, overhang * 0.55f, t * 0.5f - Rim),
                new Vector3(w * 0.98f, overhang * 0.7f, 0.07f), iron);
            Box(vis, "KrawedzTyl", layer,
                new Vector3(0f, overhang * 0.55f, -t * 0.5f + Rim),
                new Vector3(w * 0.98f, overhang * 0.7f, 0.07f), iron);

            // Corner posts rise 0.04 above the slab. cornH = 0.08, centred at y = 0.04, so each
            // post stands on the floor. For w = 2 and t = 0.3, the SW post sits at x = -0.92, z =
            // -0.07.
            float corn = 0.07f;
            float cornH = overhang + 0.04f;
            (string name, float x, float z)[] corners =
            {
                ("NaroznikSW", -w * 0.5f + Corner, -t * 0.5f + Corner),
                ("NaroznikSE", w * 0.5f - Corner, -t * 0.5f + Corner),
                ("NaroznikNW", -w * 0.5f + Corner, t * 0.5f - Corner),
                ("NaroznikNE", w * 0.5f - Corner, t * 0.5f - Corner),
            };
            foreach (var c in corners)
                Box(vis, c.name, layer,
                    new Vector3(c.x, cornH * 0.5f, c.z),
                    new Vector3(corn, cornH, corn), iron);

            // The rune material is a separate copy of iron, or of wood when iron is missing,
            // tinted red with strong emission. With both missing, the glyph meshes get no
            // material.
            Material rune = null;
            if (iron != null)
                rune = new Material(iron) { name = "MR4156_bindruna" };
            else if (wood != null)
                rune = new Material(wood) { name = "MR4156_bindruna" };
            if (rune != null)
                TintEmit(rune, new Color(0.72f, 0.05f, 0.03f, 1f),
                    new Color(1.35f, 0.06f, 0.02f));
            // The glyph is laid out for a fixed 2 × 2.2 size here. ApplySize later moves and
            // scales it through PlaceGlyph to match the real size.
            BuildGlyph(vis, layer, 2f, 2.2f, rune);
        }

        /// <summary>
        /// The meshes are built in unit coordinates, with the outer diamond tips at distance 1. The
        /// parent "Bindruna" node is scaled by half the span on X and Y, so the outer diamond spans
        /// about span across. Z scale stays 1 because the meshes are flat. The glyph is centred at
        /// half the height, and the stroke width scales together with it.
        /// </summary>
        private static void BuildGlyph(GameObject vis, int layer,
            float width, float height, Material runeMat)
        {
            float span = MagiaDrzwi4156Rules.GlyphSpan(width, height);
            var glyph = new GameObject("Bindruna");
            glyph.transform.SetParent(vis.transform, false);
            glyph.layer = layer;
            glyph.transform.localPosition = new Vector3(0f, height * 0.5f, 0f);
            float half = span * 0.5f;
            glyph.transform.localScale = new Vector3(half, half, 1f);
            float stroke = MagiaDrzwi4156Rules.GlyphUnitStroke;
            MeshChild(glyph, "RombZew", layer, SquareFrameMesh(1f, stroke), runeMat);
            MeshChild(glyph, "RombWew", layer, SquareFrameMesh(0.47f, stroke), runeMat);
            MeshChild(glyph, "KenazLaska", layer, KenazStaffMesh(stroke), runeMat);
        }

        /// <summary>
        /// Repeats BuildGlyph's placement and scale for a new size. It does nothing if the glyph
        /// node is absent.
        /// </summary>
        private static void PlaceGlyph(Transform vis, float width, float height)
        {
            var glyph = vis.Find("Bindruna");
            if (glyph == null) return;
            float span = MagiaDrzwi4156Rules.GlyphSpan(width, height);
            glyph.localPosition = new Vector3(0f, height * 0.5f, 0f);
            float half = span * 0.5f;
            glyph.localScale = new Vector3(half, half, 1f);
        }

        /// <summary>
        /// Width and height are clamped by the rules first, so out-of-range input gives the clamped
        /// layout. Each named piece is looked up with Transform.Find, which searches direct
        /// children only, and any missing piece is skipped without error.
        /// </summary>
        internal static void ApplySize(Transform root, float width, float height)
        {
            if (root == null) return;
            width = MagiaDrzwi4156Rules.ClampWidth(width);
            height = MagiaDrzwi4156Rules.ClampHeight(height);
            float t = 0.3f;
            float overhang = 0.04f;
            var vis = root.Find("Wizual");
            if (vis != null)
            {
                SetBox(vis, "Prog", new Vector3(0f, overhang * 0.5f, 0f),
                    new Vector3(width, overhang, t));
                SetBox(vis, "KrawedzL", new Vector3(-width * 0.5f + Rim, overhang * 0.55f, 0f),
                    new Vector3(0.07f, overhang * 0.7f, t * 0.98f));
                SetBox(vis, "KrawedzP", new Vector3(width * 0.5f - Rim, overhang * 0.55f, 0f),
                    new Vector3(0.07f, overhang * 0.7f, t * 0.98f));
                SetBox(vis, "KrawedzPrzod", new Vector3(0f, overhang * 0.55f, t * 0.5f - Rim),
                    new Vector3(width * 0.98f, overhang * 0.7f, 0.07f));
                SetBox(vis, "KrawedzTyl", new Vector3(0f, overhang * 0.55f, -t * 0.5f + Rim),
                    new Vector3(width * 0.98f, overhang * 0.7f, 0.07f));
                // Corner posts are only moved, because their size does not depend on the door
                // size.
                float cornH = overhang + 0.04f;
                SetPos(vis, "NaroznikSW", new Vector3(-width * 0.5f + Corner, cornH * 0.5f, -t * 0.5f + Corner));
                SetPos(vis, "NaroznikSE", new Vector3(width * 0.5f - Corner, cornH * 0.5f, -t * 0.5f + Corner));
                SetPos(vis, "NaroznikNW", new Vector3(-width * 0.5f + Corner, cornH * 0.5f, t * 0.5f - Corner));
                SetPos(vis, "NaroznikNE", new Vector3(width * 0.5f - Corner, cornH * 0.5f, t * 0.5f - Corner));
                PlaceGlyph(vis, width, height);
            }

            // The collider covers the whole opening at 0.14 thick, centred at half height. For
            // example, width 3 and height 2.5 give size (3, 2.5, 0.14) centred at y 1.25.
            var col = root.Find("Warder");
            if (col != null)
            {
                var bc = col.GetComponent<BoxCollider>();
                if (bc != null)
                {
                    bc.center = new Vector3(0f, height * 0.5f, 0f);
                    bc.size = new Vector3(width, height, 0.14f);
                }
            }

            // The foot collider matches the slab box exactly, with the same centre and size as
            // "Prog".
            var stop = root.Find("Stopa");
            if (stop != null)
            {
                var bc = stop.GetComponent<BoxCollider>();
                if (bc != null)
                {
                    bc.center = new Vector3(0f, overhang * 0.5f, 0f);
                    bc.size = new Vector3(width, overhang, t);
                }
            }

            // The distortion scale grows with size but has floors. Width 1 gives 0.275, raised to
            // 0.35, while width 4 gives 1.1. Height works the same way with floor 0.4 and factor
            // 0.32.
            var distort = root.Find("Znieksztalcenie");
            if (distort != null)
            {
                distort.localPosition = new Vector3(0f, height * 0.45f, 0f);
                distort.localScale = new Vector3(
                    Mathf.Max(0.35f, width * 0.275f),
                    Mathf.Max(0.4f, height * 0.32f), 0.18f);
            }

            // There are six snap points at floor level: the four slab corners, then the midpoints
            // of the left and right ends. Width 3 gives hw 1.5 and hdCore 0.15, so _snappoint0 is
            // (-1.5, 0, -0.15) and _snappoint5 is (1.5, 0, 0).
            float hw = width * 0.5f;
            float hdCore = t * 0.5f;
            Vector3[] local =
            {
                new Vector3(-hw, 0f, -hdCore),
                new Vector3(hw, 0f, -hdCore),
                new Vector3(-hw, 0f, hdCore),
                new Vector3(hw, 0f, hdCore),
                new Vector3(-hw, 0f, 0f),
                new Vector3(hw, 0f, 0f),
            };
            for (int i = 0; i < local.Length; i++)
            {
                var sp = root.Find("_snappoint" + i);
                if (sp != null) sp.localPosition = local[i];
            }
        }

        /// <summary>
        /// Sets position and scale together, because Box built each piece as a unit cube scaled to
        /// its size.
        /// </summary>
        private static void SetBox(Transform vis, string name, Vector3 pos, Vector3 size)
        {
            var o = vis.Find(name);
            if (o == null) return;
            o.localPosition = pos;
            o.localScale = size;
        }

        private static void SetPos(Transform vis, string name, Vector3 pos)
        {
            var o = vis.Find(name);
            if (o != null) o.localPosition = pos;
        }

        /// <summary>
        /// Colour and emission are set only when the shader exposes those properties. The emission
        /// keyword follows the colour sum: black (sum 0) disables it, and the rune red (sum 1.43)
        /// enables it.
        /// </summary>
        private static void TintEmit(Material m, Color albedo, Color emit)
        {
            if (m == null) return;
            if (m.HasProperty("_Color")) m.SetColor("_Color", albedo);
            if (m.HasProperty("_EmissionColor"))
            {
                m.SetColor("_EmissionColor", emit);
                if (emit.r + emit.g + emit.b > 0.01f)
                    m.EnableKeyword("_EMISSION");
                else
                    m.DisableKeyword("_EMISSION");
            }
        }

        /// <summary>
        /// Returns the material that MagiaMaterialyGry.Z gives for these source names with role
        /// Budowla, or null. A null result logs a warning naming who; otherwise an info line logs
        /// who and the picked source.
        /// </summary>
        private static Material Mat(string[] src, string who)
        {
            string pick;
            var m = MagiaMaterialyGry.Z(src,
                MagiaMaterialyGryRules.Rola.Budowla, out pick);
            if (m == null) MagiaRunicznaPlugin.Log?.LogWarning(
                "[Drzwi 4156] brak materiału " + who);
            else MagiaRunicznaPlugin.Log?.LogInfo(
                "[Drzwi 4156] " + who + " <- " + pick);
            return m;
        }

        /// <summary>
        /// Creates a cube primitive and destroys its collider immediately, so visual pieces never
        /// take part in collision. Since the unit cube is scaled directly, its local scale equals
        /// the requested size.
        /// </summary>
        private static GameObject Box(GameObject parent, string name, int layer,
            Vector3 pos, Vector3 size, Material mat)
        {
            var o = GameObject.CreatePrimitive(PrimitiveType.Cube);
            o.name = name;
            UnityEngine.Object.DestroyImmediate(o.GetComponent<Collider>());
            o.transform.SetParent(parent.transform, false);
            o.transform.localPosition = pos;
            o.transform.localScale = size;
            o.layer = layer;
            var r = o.GetComponent<MeshRenderer>();
            if (r != null && mat != null) r.sharedMaterial = mat;
            return o;
        }

        /// <summary>
        /// Shadow casting is turned off, so the flat glyph layers throw no shadows.
        /// </summary>
        private static GameObject MeshChild(GameObject parent, string name, int layer,
            Mesh mesh, Material mat)
        {
            var o = new GameObject(name);
            o.transform.SetParent(parent.transform, false);
            o.layer = layer;
            var mf = o.AddComponent<MeshFilter>();
            var mr = o.AddComponent<MeshRenderer>();
            mf.sharedMesh = mesh;
            if (mat != null) mr.sharedMaterial = mat;
            mr.shadowCastingMode = ShadowCastingMode.Off;
            return o;
        }

        /// <summary>
        /// Rotates (x, y) by 45° counterclockwise in the XY plane, using 0.70710677 as both the
        /// cosine and sine of 45°. For example, (1, 1) maps to about (0, 1.414).
        /// </summary>
        private static Vector3 Rot45(float x, float y)
        {
            return new Vector3(
                (x - y) * 0.70710677f,
                (x + y) * 0.70710677f,
                0f);
        }

        /// <summary>
        /// Builds a square ring rotated into a diamond. A corner (a, a) with a = halfDiag·0.7071
        /// lands on the Y axis at halfDiag, so halfDiag is the distance from the centre to each
        /// tip. The stroke widens the ring by stroke/2 inward and outward. The inner size is
        /// floored at 0.001 to keep it positive when the stroke is wider than the diamond.
        /// </summary>
        private static Mesh SquareFrameMesh(float halfDiag, float stroke)
        {
            float outer = halfDiag * 0.70710677f + stroke * 0.5f;
            float inner = halfDiag * 0.70710677f - stroke * 0.5f;
            if (inner < 0.001f) inner = 0.001f;
            Vector3[] outerV =
            {
                Rot45(outer, outer), Rot45(outer, -outer),
                Rot45(-outer, -outer), Rot45(-outer, outer)
            };
            Vector3[] innerV =
            {
                Rot45(inner, inner), Rot45(inner, -inner),
                Rot45(-inner, -inner), Rot45(-inner, inner)
            };
            var v = new List<Vector3>();
            var uv = new List<Vector2>();
            var tri = new List<int>();
            for (int i = 0; i < 4; i++)
            {
                // j is the next corner, wrapping from 3 back to 0. Each side becomes one quad
                // between the outer and inner edges.
                int j = (i + 1) & 3;
                QuadBoth(v, uv, tri, outerV[i], outerV[j], innerV[j], innerV[i]);
            }
            return FinishMesh("MR4156_romb", v, uv, tri);
        }

        /// <summary>
        /// Reads the rule strokes as groups of four floats (x0, y0, x1, y1) in glyph units, all at
        /// depth 0. A trailing group of fewer than four floats is ignored.
        /// </summary>
        private static Mesh KenazStaffMesh(float stroke)
        {
            var v = new List<Vector3>();
            var uv = new List<Vector2>();
            var tri = new List<int>();
            float[] strokes = MagiaDrzwi4156Rules.BindruneStrokes;
            for (int i = 0; i + 3 < strokes.Length; i += 4)
            {
                StrokeXY(v, uv, tri,
                    strokes[i], strokes[i + 1],
                    strokes[i + 2], strokes[i + 3],
                    0f, stroke);
            }
            return FinishMesh("MR4156_kenaz", v, uv, tri);
        }

        /// <summary>
        /// Normals and bounds are recomputed after the triangles are set, so lighting and culling
        /// use the new geometry.
        /// </summary>
        private static Mesh FinishMesh(string name, List<Vector3> v, List<Vector2> uv,
            List<int> tri)
        {
            var mesh = new Mesh();
            mesh.name = name;
            mesh.SetVertices(v);
            mesh.SetUVs(0, uv);
            mesh.SetTriangles(tri, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Adds quad a-b-c-d twice, the second copy with reversed winding, so it renders from both
        /// sides under back-face culling. Each call adds 8 vertices and 12 indices, offset by the
        /// current vertex count.
        /// </summary>
        private static void QuadBoth(List<Vector3> v, List<Vector2> uv, List<int> t,
            Vector3 a, Vector3 b, Vector3 c, Vector3 d)
        {
            int base0 = v.Count;
            v.Add(a); v.Add(b); v.Add(c); v.Add(d);
            uv.Add(new Vector2(0f, 0f)); uv.Add(new Vector2(1f, 0f));
            uv.Add(new Vector2(1f, 1f)); uv.Add(new Vector2(0f, 1f));
            t.Add(base0); t.Add(base0 + 1); t.Add(base0 + 2);
            t.Add(base0); t.Add(base0 + 2); t.Add(base0 + 3);
            int base1 = v.Count;
            v.Add(a); v.Add(d); v.Add(c); v.Add(b);
            uv.Add(new Vector2(0f, 0f)); uv.Add(new Vector2(0f, 1f));
            uv.Add(new Vector2(1f, 1f)); uv.Add(new Vector2(1f, 0f));
            t.Add(base1); t.Add(base1 + 1); t.Add(base1 + 2);
            t.Add(base1); t.Add(base1 + 2); t.Add(base1 + 3);
        }

        /// <summary>
        /// Builds a flat ribbon of width w along the segment in the XY plane at depth z, offsetting
        /// each end by the unit normal times w/2. For example, (0,0)→(0,1) with w 0.2 gives nx -0.1
        /// and ny 0, so the edges lie at x 0.1 and -0.1. Segments shorter than 0.00001 add nothing.
        /// </summary>
        private static void StrokeXY(List<Vector3> v, List<Vector2> uv, List<int> t,
            float x0, float y0, float x1, float y1, float z, float w)
        {
            float dx = x1 - x0, dy = y1 - y0;
            float len = (float)Math.Sqrt(dx * dx + dy * dy);
            if (len < 0.00001f) return;
            float nx = -dy / len * (w * 0.5f);
            float ny = dx / len * (w * 0.5f);
            QuadBoth(v, uv, t,
                new Vector3(x0 - nx, y0 - ny, z),
                new Vector3(x0 + nx, y0 + ny, z),
                new Vector3(x1 + nx, y1 + ny, z),
                new Vector3(x1 - nx, y1 - ny, z));
        }

        /// <summary>
        /// Builds the same two-sided ribbon as StrokeXY, but lying flat in the XZ plane at height
        /// y. It writes both windings inline instead of calling QuadBoth.
        /// </summary>
        internal static void Stroke(List<Vector3> v, List<Vector2> uv, List<int> t,
            float x0, float z0, float x1, float z1, float y, float w)
        {
            float dx = x1 - x0, dz = z1 - z0;
            float len = (float)Math.Sqrt(dx * dx + dz * dz);
            if (len < 0.00001f) return;
            float nx = -dz / len * (w * 0.5f);
            float nz = dx / len * (w * 0.5f);
            int b = v.Count;
            v.Add(new Vector3(x0 - nx, y, z0 - nz));
            v.Add(new Vector3(x0 + nx, y, z0 + nz));
            v.Add(new Vector3(x1 + nx, y, z1 + nz));
            v.Add(new Vector3(x1 - nx, y, z1 - nz));
            uv.Add(new Vector2(0f, 0f)); uv.Add(new Vector2(1f, 0f));
            uv.Add(new Vector2(1f, 1f)); uv.Add(new Vector2(0f, 1f));
            t.Add(b); t.Add(b + 1); t.Add(b + 2);
            t.Add(b); t.Add(b + 2); t.Add(b + 3);
            int b2 = v.Count;
            v.Add(new Vector3(x0 - nx, y, z0 - nz));
            v.Add(new Vector3(x1 - nx, y, z1 - nz));
            v.Add(new Vector3(x1 + nx, y, z1 + nz));
            v.Add(new Vector3(x0 + nx, y, z0 + nz));
            uv.Add(new Vector2(0f, 0f)); uv.Add(new Vector2(0f, 1f));
            uv.Add(new Vector2(1f, 1f)); uv.Add(new Vector2(1f, 0f));
            t.Add(b2); t.Add(b2 + 1); t.Add(b2 + 2);
            t.Add(b2); t.Add(b2 + 2); t.Add(b2 + 3);
        }
    }
}
