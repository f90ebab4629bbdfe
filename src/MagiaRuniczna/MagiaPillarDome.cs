/*
 * Draws a see-through dome over a pillar's ground point. One unit-hemisphere mesh is built on
 * first use and kept in a static field, so every dome shares it. Its vertex alpha fades from rim
 * to top through BandAlpha. Layout makes the object and its own material on the first call. Each
 * later call moves and scales the dome to the radius and recolours it. Destroy frees the object
 * and the material but keeps the shared mesh.
 */
using UnityEngine;

namespace MagiaRuniczna
{
    // Kopula slupa Thurisaz.
    internal sealed class MagiaPillarDome
    {
        internal const float RimAlpha = 0.30f, TopAlpha = 0.05f;
        internal const float AboveMul = 0.35f;
        internal const int Rings = 14, Sides = 48;
        private static Mesh s_mesh;
        private GameObject _go;
        private Material _mat;

        internal bool Alive => _go != null;
        /// <summary>
        /// Returns 1 for a near-zero radius or a camera inside the dome. Otherwise it fades from 1
        /// to AboveMul as the camera rises from 0.2r to r above the ground. Example: r=10 and a
        /// camera 6 m up gives InverseLerp(2,10,6)=0.5, so Lerp(1,0.35,0.5)=0.675.
        /// </summary>
        internal static float ViewMul(Vector3 ground, float r, Vector3 cam)
        {
            if (r <= 0.01f)
            {
                return 1f;
            }
            if ((cam - ground).magnitude < r)
            {
                return 1f;
            }
            return Mathf.Lerp(1f, AboveMul, Mathf.InverseLerp(0.2f * r, 1f * r, cam.y - ground.y));
        }

        /// <summary>
        /// Gives 1 at the rim and 1/6 at the top. The 0.7 exponent makes it drop faster near the
        /// rim; h01=0.5 gives about 0.49. RimAlpha × 1/6 is 0.05, the value of TopAlpha.
        /// </summary>
        internal static float BandAlpha(float h01)
        {
            return Mathf.Lerp(1f, 0.16666666f, Mathf.Pow(Mathf.Clamp01(h01), 0.7f));
        }

        internal static Mesh UnitMesh()
        {
            if (s_mesh != null)
            {
                return s_mesh;
            }
            // The grid has 15 rows of 49 vertices, 735 in all. The extra column j=Sides repeats
            // j=0, so the seam closes without wrapping indices.
            Vector3[] verts = new Vector3[(Rings + 1) * (Sides + 1)];
            Color[] cols = new Color[verts.Length];
            for (int i = 0; i <= Rings; i++)
            {
                // ph runs from 0 to π/2, so the height sin ph rises from 0 to 1 while the ring
                // radius cos ph shrinks to 0 at the pole.
                float ph = Mathf.PI * 0.5f * i / Rings, sy = Mathf.Sin(ph), cxz = Mathf.Cos(ph);
                for (int j = 0; j <= Sides; j++)
                {
                    float th = 2f * Mathf.PI * j / Sides;
                    int k = i * (Sides + 1) + j; verts[k] = new Vector3(cxz * Mathf.Cos(th), sy, cxz * Mathf.Sin(th));
                    cols[k] = new Color(1f, 1f, 1f, BandAlpha(sy));
                }
            }
            // Each grid cell gets two triangles of three indices each: 14·48·6 = 4032 indices.
            int[] tris = new int[Rings * Sides * 6]; int n = 0;
            for (int i = 0; i < Rings; i++)
            {
                for (int j = 0; j < Sides; j++)
                {
                    // a and b are neighbours in ring i; c and d sit in the same columns in ring
                    // i+1.
                    int a = i * (Sides + 1) + j, b = a + 1, c = a + Sides + 1, d = c + 1;
                    tris[n++] = a; tris[n++] = c; tris[n++] = b; tris[n++] = b; tris[n++] = c; tris[n++] = d;
                }
            }
            s_mesh = new Mesh { name = "SlupThurisazKopula", vertices = verts, colors = cols, triangles = tris };
            s_mesh.RecalculateNormals();
            // The fixed bounds enclose the unit hemisphere (x and z in −1..1, y in 0..1). The
            // transform scale supplies the real radius.
            s_mesh.bounds = new Bounds(new Vector3(0f, 0.5f, 0f), new Vector3(2f, 1f, 2f));
            return s_mesh;
        }

        // presenceMul (0..1) tlumi alfe kopuly
        internal void Layout(Transform parent, Vector3 ground, float radius, Color c, bool susp, float presenceMul = 1f)
        {
            if (_go == null)
            {
                _go = new GameObject("SlupThurisazKopula");
                _go.transform.SetParent(parent, false);
                _go.AddComponent<MeshFilter>().sharedMesh = UnitMesh();
                MeshRenderer r = _go.AddComponent<MeshRenderer>();
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                r.receiveShadows = false;
                // If the shader is not found, _mat stays null. The renderer then gets no material
                // and the colour step below is skipped.
                Shader sh = Shader.Find("Sprites/Default");
                if (sh != null)
                {
                    _mat = new Material(sh);
                    r.sharedMaterial = _mat;
                }
            }
            // Position and rotation are set in world space, so the dome stays upright on the
            // ground point whatever the parent's rotation.
            _go.transform.position = ground;
            _go.transform.rotation = Quaternion.identity;
            _go.transform.localScale = Vector3.one;
            Vector3 ls = parent.lossyScale;
            // Dividing by the parent's lossy scale makes the world size equal the radius. With a
            // parent scale of 2 and a radius of 6, the local scale is 3. Max(0.001) prevents
            // division by zero.
            _go.transform.localScale = new Vector3(radius / Mathf.Max(0.001f, ls.x), radius / Mathf.Max(0.001f, ls.y),
                radius / Mathf.Max(0.001f, ls.z));
            if (_mat != null)
            {
                // With no main camera, cam equals ground, so ViewMul returns 1.
                Vector3 cam = Camera.main != null ? Camera.main.transform.position : ground;
                // The pulse swings between 0.88 and 1.0, with a period of about 11.4 s.
                float breathe = 0.94f + 0.06f * Mathf.Sin(Time.time * 0.55f);
                Color rc = susp ? new Color(0.6f, 0.6f, 0.6f) : c;
                // In the steady, unsuspended case with a camera close by, alpha is 0.30. A
                // suspended pillar is grey and gets an extra factor of 0.35.
                _mat.color = new Color(rc.r, rc.g, rc.b, RimAlpha * ViewMul(ground, radius, cam) * breathe * (susp ? AboveMul : 1f) * presenceMul);
            }
        }

        internal void Destroy()
        {
            if (_go != null)
            {
                Object.Destroy(_go);
            }
            if (_mat != null)
            {
                Object.Destroy(_mat);
            }
            // Nulling the fields makes Alive false and lets the next Layout build the dome again.
            _go = null; _mat = null;
        }
    }
}
