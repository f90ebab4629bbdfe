using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>Wspólne narzędzia wizualne dla stref, fal i konduktorów.</summary>
    internal static class FxUtil
    {
        /// <summary>Ustawia kolor materiału niezależnie od używanego shadera (_Color / _TintColor /
        /// _BaseColor) – część FX używa shaderów Additive z _TintColor. Po wywołaniu wizualizacja
        /// jest zgodna z planowanym kolorem.</summary>
        internal static void SetMatColor(Material m, Color c)
        {
            // A null material is ignored; each colour property is set only if the shader has it,
            // so a shader with several gets all of them.
            if (m == null) return;
            if (m.HasProperty("_Color")) m.SetColor("_Color", c);
            if (m.HasProperty("_TintColor")) m.SetColor("_TintColor", c);
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", c);
        }

        // Nazwa i shader zapamiętywane – Shader.Find wołany tylko do pierwszego trafienia.
        private static Shader s_cachedShader;
        private static string s_cachedShaderName;

        internal static Shader FindTransparentShader(out string name)
        {
            // Once a shader is found it is returned on every later call without calling
            // Shader.Find again; a miss is not cached, so a null result searches again next time.
            if (s_cachedShader != null) { name = s_cachedShaderName; return s_cachedShader; }
            string[] candidates = { "Sprites/Default", "UI/Default", "Legacy Shaders/Particles/Alpha Blended",
                                    "Particles/Standard Unlit", "Unlit/Transparent" };
            foreach (string c in candidates)
            {
                Shader s = null;
                // A failing lookup is logged and the next candidate is tried instead of stopping
                // the search.
                try { s = Shader.Find(c); } catch (System.Exception ex) { MagiaLog.Site("FxUtil.FindTransparentShader#1", ex); }
                // A shader that exists but is unsupported on this hardware is skipped in favour of
                // the next one.
                if (s != null && s.isSupported)
                {
                    s_cachedShader = s; s_cachedShaderName = c;
                    name = c; return s;
                }
            }
            name = null; return null;
        }

        private static Mesh s_sphereMesh;

        /// <summary>Jedna siatka kuli z białymi kolorami wierzchołków, tworzona raz i współdzielona.</summary>
        internal static Mesh GetSphereMesh()
        {
            if (s_sphereMesh != null) return s_sphereMesh;
            s_sphereMesh = MakeWhitePrimitive(PrimitiveType.Sphere, "MagiaRuniczna_Sphere");
            return s_sphereMesh;
        }

        /// <summary>Kolor stopniowany: przy t = 0 przyciemniony do 22%, przy t = 1 rozjaśniony w 55%
        /// ku bieli; alfa zostaje z koloru wejściowego.</summary>
        internal static Color Shade(Color color, float t)
        {
            t = Mathf.Clamp01(t);
            // Example: a red of 1.0 becomes 0.22 at t = 0 and 1.0 at t = 1; alpha is restored
            // afterwards.
            Color dark = new Color(color.r * 0.22f, color.g * 0.22f, color.b * 0.22f, 1f);
            Color light = Color.Lerp(new Color(color.r, color.g, color.b, 1f), Color.white, 0.55f);
            Color byCount = Color.Lerp(dark, light, t);
            byCount.a = color.a;
            return byCount;
        }

        private static Mesh MakeWhitePrimitive(PrimitiveType type, string meshName)
        {
            GameObject template = GameObject.CreatePrimitive(type);
            // The mesh is copied so setting vertex colours never touches the shared built-in
            // primitive mesh before the template is destroyed.
            Mesh mesh = Object.Instantiate(template.GetComponent<MeshFilter>().sharedMesh);
            mesh.name = meshName;
            Color[] colors = new Color[mesh.vertexCount];
            for (int i = 0; i < colors.Length; i++) colors[i] = Color.white;
            mesh.colors = colors;
            // DestroyImmediate removes the temporary object at once so it never appears for a
            // frame in the scene.
            Object.DestroyImmediate(template);
            return mesh;
        }
    }
}
