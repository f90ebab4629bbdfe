/*
 * Builds the opaque look for solid Ansuz shapes: a lit material tinted with a given colour, and a
 * twelve-sided floe mesh with a flat top and a slightly narrower bottom. The material falls back
 * from the vertex-lit legacy shader to the shader that the shared helper finds. It returns null
 * when neither shader is usable, so callers must handle a missing material.
 */
using UnityEngine;
namespace RuneOfAnsuz
{
    internal static class AnsuzSolidLook
    {
        internal static Material Material(string name, Color color)
        {
            var shader = Shader.Find("Legacy Shaders/VertexLit");
            if (shader == null || !shader.isSupported) shader = MagiaRuniczna.FxUtil.FindTransparentShader(out _);
            if (shader == null || !shader.isSupported)
            {
                MagiaRuniczna.MagiaLog.Once("ansuz-solid-shader", "Ansuz: brak obsługiwanego materiału brył.", BepInEx.Logging.LogLevel.Warning);
                return null;
            }
            // Queue 2000 is Unity's standard geometry queue, so the shapes draw with opaque
            // objects even when the fallback shader is a transparent one.
            var material = new Material(shader) { name = name, renderQueue = 2000 };
            MagiaRuniczna.FxUtil.SetMatColor(material, color);
            // Emission is 15% of the base colour, so (1, 0.5, 0) glows at (0.15, 0.075, 0).
            // Shaders without an _Emission property skip this step.
            if (material.HasProperty("_Emission")) material.SetColor("_Emission", new Color(color.r * 0.15f, color.g * 0.15f, color.b * 0.15f));
            return material;
        }
        internal static Mesh FloeMesh()
        {
            var vertices = new Vector3[26]; var triangles = new int[12 * 12];
            vertices[24] = Vector3.up * 0.15f;
            vertices[25] = Vector3.down * 0.25f;
            for (int i = 0; i < 12; i++)
            {
                float angle = i * Mathf.PI * 2f / 12f;
                // Radii cycle through 1.85, 2.1 and 2 to make the rim irregular. For i = 1 the
                // angle is 30° and the radius 2.1, giving top vertex (1.82, 0.15, 1.05) and bottom
                // vertex 13 at (1.73, -0.25, 1.00).
                float radius = i % 3 == 0 ? 1.85f : (i % 3 == 1 ? 2.1f : 2f);
                vertices[i] = new Vector3(Mathf.Cos(angle) * radius, 0.15f, Mathf.Sin(angle) * radius);
                vertices[i + 12] = new Vector3(vertices[i].x * 0.95f, -0.25f, vertices[i].z * 0.95f);
                int next = (i + 1) % 12; int baseIndex = i * 12;
                // Each segment writes 12 indices: a top-cap triangle fanning from centre vertex
                // 24, a bottom-cap triangle from centre 25 in reversed order, and two triangles
                // that close the side quad.
                triangles[baseIndex] = 24; triangles[baseIndex + 1] = next; triangles[baseIndex + 2] = i;
                triangles[baseIndex + 3] = 25; triangles[baseIndex + 4] = i + 12; triangles[baseIndex + 5] = next + 12;
                triangles[baseIndex + 6] = i; triangles[baseIndex + 7] = next; triangles[baseIndex + 8] = i + 12;
                triangles[baseIndex + 9] = next; triangles[baseIndex + 10] = next + 12; triangles[baseIndex + 11] = i + 12;
            }
            var mesh = new Mesh { name = "AnsuzKraLodowa", vertices = vertices, triangles = triangles };
            // Normals are computed over shared vertices, so they are averaged where caps meet
            // sides and the edges shade smoothly.
            mesh.RecalculateNormals(); mesh.RecalculateBounds();
            return mesh;
        }
    }
}
