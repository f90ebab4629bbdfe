/*
 * Draws a translucent ground disc and a light column that fades upward, both in one mesh. Ensure
 * builds the triangle layout once, and each Tick rewrites only the vertex positions and colours.
 * Tick creates the object on first use, moves it to the ground point and eases a visibility value
 * toward the clamped nearness. That value scales the column height, the top radius and each ring's
 * alpha. Hide only deactivates the object, while Dispose destroys the object, mesh and material so
 * that a later Tick rebuilds them.
 */
using UnityEngine;

namespace RuneOfRaidho
{
    // Przezroczysty krąg na ziemi i delikatna kolumna światła wokół ołtarza
    // Raidho, rozjaśniane w miarę zbliżania się gracza.
    internal sealed class RaidhoAnchorLook
    {
        private GameObject _root;
        private Mesh _mesh;
        private Material _material;
        private float _shown;
        private const int Sides = 32;
        /// <summary>
        /// Index 0 is the disc centre, followed by four rings of Sides vertices each: disc rim,
        /// column base (same positions as the rim but with separate colours), mid ring and top
        /// ring.
        /// </summary>
        private readonly Vector3[] _vertices = new Vector3[Sides * 4 + 1];
        private readonly Color[] _colors = new Color[Sides * 4 + 1];

        internal void Tick(Vector3 ground, float near, float radius)
        {
            if (!Ensure()) return;
            _root.SetActive(true);
            _root.transform.position = ground + Vector3.up * 0.035f;
            // The value moves at most 2 per second, so going from 0 to 1 takes half a second; a
            // near value outside 0 to 1 is clamped first.
            _shown = Mathf.MoveTowards(_shown, Mathf.Clamp01(near), Time.deltaTime * 2f);
            float height = Mathf.Lerp(0.32f, 1.8f, _shown);
            float top = Mathf.Lerp(0.02f, radius * 0.68f, _shown);
            Color core = RuneVisual.RingColor;
            _vertices[0] = Vector3.zero;
            _colors[0] = Tint(core, Mathf.Lerp(0.025f, 0.080f, _shown));
            for (int i = 0; i < Sides; i++)
            {
                float a = i * Mathf.PI * 2f / Sides;
                Vector3 edge = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                _vertices[1 + i] = edge * radius;
                _colors[1 + i] = Tint(core, Mathf.Lerp(0.050f, 0.13f, _shown));
                _vertices[1 + Sides + i] = edge * radius;
                _colors[1 + Sides + i] = Tint(core, Mathf.Lerp(0.060f, 0.100f, _shown));
                // The mid ring sits at 60% of the height, with its radius 60% of the way from
                // radius to top; for example, radius 2 and top 1.36 give 1.616.
                _vertices[1 + Sides * 2 + i] = edge * Mathf.Lerp(radius, top, 0.6f)
                    + Vector3.up * height * 0.6f;
                _colors[1 + Sides * 2 + i] = Tint(core, Mathf.Lerp(0.025f, 0.045f, _shown));
                _vertices[1 + Sides * 3 + i] = edge * top + Vector3.up * height;
                // A zero alpha on the top ring makes the column fade out toward its tip.
                _colors[1 + Sides * 3 + i] = Tint(core, 0f);
            }
            _mesh.vertices = _vertices;
            _mesh.colors = _colors;
            _mesh.RecalculateBounds();
        }

        private static Color Tint(Color c, float alpha) => new Color(c.r, c.g, c.b, alpha);

        internal void Hide() { if (_root != null) _root.SetActive(false); }

        internal void Dispose()
        {
            if (_root != null) Object.Destroy(_root);
            if (_mesh != null) Object.Destroy(_mesh);
            if (_material != null) Object.Destroy(_material);
            _root = null;
            _mesh = null;
            _material = null;
        }

        private bool Ensure()
        {
            // If the shader is missing or unsupported, nothing is created and false is returned,
            // so Tick skips drawing and tries again on its next call.
            if (_root != null) return true;
            Shader shader = Shader.Find("Sprites/Default");
            if (shader == null || !shader.isSupported) return false;
            _root = new GameObject("RaidhoKragSwiatla");
            _mesh = new Mesh { name = "RaidhoKrazekKolumna" };
            _material = new Material(shader)
            {
                name = "RaidhoPrzejrzysteSwiatlo",
                renderQueue = 3001,
                mainTexture = Texture2D.whiteTexture,
                color = Color.white
            };
            MeshFilter filter = _root.AddComponent<MeshFilter>();
            filter.sharedMesh = _mesh;
            MeshRenderer renderer = _root.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = _material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            // Each side gets one disc triangle plus two quads of two triangles each, so 5
            // triangles of 3 indices; 32 sides give 480 indices.
            var triangles = new int[Sides * 3 * 5];
            int at = 0;
            for (int i = 0; i < Sides; i++)
            {
                int next = (i + 1) % Sides;
                Triangle(triangles, ref at, 0, 1 + i, 1 + next);
                for (int band = 0; band < 2; band++)
                {
                    // Band 0 joins the column base ring to the mid ring, and band 1 joins the mid
                    // ring to the top ring; the disc rim ring is used only by the disc fan.
                    int lower = 1 + Sides + band * Sides;
                    int upper = lower + Sides;
                    Triangle(triangles, ref at, lower + i, upper + i, upper + next);
                    Triangle(triangles, ref at, lower + i, upper + next, lower + next);
                }
            }
            // Vertices are assigned before triangles because Unity rejects triangle indices beyond
            // the current vertex count.
            _mesh.vertices = _vertices;
            _mesh.triangles = triangles;
            return true;
        }

        private static void Triangle(int[] triangles, ref int at, int a, int b, int c)
        {
            triangles[at++] = a;
            triangles[at++] = b;
            triangles[at++] = c;
        }
    }
}
