using System.Collections.Generic;
using UnityEngine;

namespace RuneOfThurisaz
{
    /// <summary>Program-built spiked cone for the volley bolt: a five-sided body with three forward spikes,
    /// vertex-coloured from a dark red root to a near-white tip. Built once and cached.</summary>
    internal static class ThurisazCone
    {
        /// <summary>
        /// Shared by every caller; the mesh is never destroyed here, so callers must not destroy it
        /// either.
        /// </summary>
        private static Mesh s_mesh;

        /// <summary>Cone apex at +Y, base at the origin; double-sided triangles with per-vertex colour.</summary>
        internal static Mesh Mesh()
        {
            if (s_mesh != null)
                return s_mesh;
            // Point on the five-sided ring: corner z at height y and radius ad, offset by 0.3 rad.
            // z = 5 wraps to the same corner as z = 0, which closes the ring.
            Vector3 p(int z, float y, float ad)
            {
                float a = z * Mathf.PI * 2f / 5f + 0.3f;
                return new Vector3(Mathf.Cos(a) * ad, y, Mathf.Sin(a) * ad);
            }

            var verts = new List<Vector3>();
            var cols = new List<Color>();
            var tris = new List<int>();

            // Each triangle gets its own three vertices and is emitted with both windings.
            void Tri(Vector3 a, Vector3 u, Vector3 v, Color ca, Color cb, Color cc, float sh)
            {
                // Vertices are not shared between triangles, so each face keeps its own shaded
                // colour and RecalculateNormals gives faceted normals.
                int x = verts.Count;
                verts.Add(a);
                verts.Add(u);
                verts.Add(v);
                cols.Add(new Color(ca.r * sh, ca.g * sh, ca.b * sh, 1f));
                cols.Add(new Color(cb.r * sh, cb.g * sh, cb.b * sh, 1f));
                cols.Add(new Color(cc.r * sh, cc.g * sh, cc.b * sh, 1f));
                tris.Add(x);
                tris.Add(x + 1);
                tris.Add(x + 2);
                // The reversed winding makes the face visible from both sides whatever the
                // material's culling.
                tris.Add(x);
                tris.Add(x + 2);
                tris.Add(x + 1);
            }

            Color root = new Color(0.3f, 0.04f, 0.02f, 1f);
            Color mid = new Color(0.95f, 0.38f, 0.16f, 1f);
            Color tip = new Color(1f, 0.97f, 0.92f, 1f);
            // Per-side brightness so adjacent faces read apart; side 0 is brightest at 1.0, side 3
            // darkest at 0.55.
            float[] e = new float[] { 1.0F, 0.62f, 0.86f, 0.55f, 0.78f };
            var apex = Vector3.zero;
            var up = new Vector3(0, 1, 0);
            for (int h = 0; h < 5; h++)
            {
                var a = p(h, 0.20f, 0.3F);
                var u = p(h + 1, 0.20F, 0.3F);
                float k = e[h % e.Length];
                // Lower band from the origin root to the ring at y 0.20; shaded to 80% of the
                // upper band's factor so it stays darker.
                Tri(apex, a, u, root, mid, mid, k * 0.8F);
                // Upper band from the ring to the apex at +Y. Despite its name, apex holds the
                // origin, which is the base.
                Tri(a, up, u, mid, tip, mid, k);
            }
            // Three forward spikes around the body.
            for (int l = 0; l < 3; l++)
            {
                // Spikes sit 120 degrees apart, starting at 0.9 rad so they fall between the body
                // corners.
                float m = l * Mathf.PI * 2f / 3.0f + 0.9f;
                Vector3 n = new Vector3(Mathf.Cos(m), 0, Mathf.Sin(m));
                Vector3 o = new Vector3(-n.z, 0, n.x);
                // n is the outward direction and o the sideways one, so bL and bR are 0.14 apart
                // at height 0.34; pk sits above them at 0.46.
                Vector3 bL = n * 0.24000001f + Vector3.up * 0.34f + o * 0.07f;
                Vector3 bR = n * 0.24000001f + Vector3.up * 0.34f - o * 0.07f;
                Vector3 pk = n * 0.186f + Vector3.up * 0.46f;
                // The spike point reaches 0.57 out at height 0.12, beyond the 0.3 body radius.
                Vector3 tipV = n * 0.57f + Vector3.up * 0.12f;
                Tri(bL, tipV, bR, mid, tip, mid, 0.95f);
                Tri(bR, tipV, pk, mid, tip, mid, 0.6f);
                Tri(pk, tipV, bL, mid, tip, mid, 0.78f);
            }

            Mesh mesh = new Mesh { name = "ThurisazThorn" };
            mesh.SetVertices(verts);
            mesh.SetColors(cols);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            s_mesh = mesh;
            return mesh;
        }

        /// <summary>Body tint: dark red at low charge, near white at full charge.</summary>
        internal static Color HeatTint(float charge)
        {
            // Squaring holds the tint dark longer, so charge 0.5 gives only a quarter of the way
            // to white.
            float w = Mathf.Clamp01(charge);
            w *= w;
            return Color.Lerp(
                new Color(0.78f, 0.18f, 0.07f, 0.97f),
                new Color(1f, 0.97f, 0.92f, 1f), w);
        }

        /// <summary>Turns the cone's rest axis (apex +Y) onto <paramref name="dir"/> and spins it about its own axis.</summary>
        internal static Quaternion AimSpin(Vector3 dir, float spinDegrees)
        {
            // A zero direction would make LookRotation degenerate; it falls back to world forward.
            if (dir.sqrMagnitude < 0.0001f)
                dir = Vector3.forward;
            dir.Normalize();
            // Applied right to left: spin about the cone's own +Y axis, tip +Y onto +Z, then aim
            // +Z along dir.
            return Quaternion.LookRotation(dir, Vector3.up)
                * Quaternion.FromToRotation(Vector3.up, Vector3.forward)
                * Quaternion.AngleAxis(spinDegrees, Vector3.up);
        }

        /// <summary>Tip tint: orange at low charge, melting into white as charge rises.</summary>
        internal static Color TipTint(float charge)
        {
            float w = Mathf.Clamp01(charge);
            return Color.Lerp(
                new Color(1f, 0.42f, 0.14f, 0.95f),
                new Color(1f, 1f, 1f, 1f),
                w * w);
        }

        /// <summary>A local-space spiral line drawn around the bolt.</summary>
        internal static LineRenderer MakeRibbon(Transform parent, Shader sh)
        {
            var g = new GameObject("Spiral");
            g.transform.SetParent(parent, false);
            LineRenderer ribbon = g.AddComponent<LineRenderer>();
            ribbon.useWorldSpace = false;
            ribbon.loop = false;
            ribbon.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            ribbon.receiveShadows = false;
            ribbon.numCornerVertices = 2;
            ribbon.numCapVertices = 2;
            ribbon.alignment = LineAlignment.View;
            ribbon.widthMultiplier = 0.03f;
            // Helix: two turns over one unit of height, narrowing from 0.38 to 0.02.
            ribbon.positionCount = 32;
            for (int i = 0; i < ribbon.positionCount; i++)
            {
                // t runs from 0 at the first point to exactly 1 at the last; this needs at least 2
                // positions or it divides by zero.
                float t = i / (float)(ribbon.positionCount - 1);
                float a = t * Mathf.PI * 4.0f;
                float rad = Mathf.Lerp(0.38f, 0.02f, t);
                ribbon.SetPosition(i, new Vector3(Mathf.Cos(a) * rad, t, Mathf.Sin(a) * rad));
            }
            ribbon.material = new Material(sh) { name = "RoT_SpikeRibbon" };
            return ribbon;
        }
    }
}
