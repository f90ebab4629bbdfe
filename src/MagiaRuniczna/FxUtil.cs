/*
 * Shared effect helpers: a transparent shader and a sphere mesh, each found or built on first
 * request and then kept in static fields, plus color setting and shading for materials. After a
 * first success, FindTransparentShader and GetSphereMesh return the cached object without
 * searching or building again.
 */
using UnityEngine;

namespace MagiaRuniczna
{
    internal static class FxUtil
    {
        /// <summary>
        /// The cache is filled only after a successful lookup, so a failed search runs again on the
        /// next call.
        /// </summary>
        private static Shader s_cachedShader;
        private static string s_cachedShaderName;

        internal static void SetMatColor(Material m, Color c)
        {
            // Writes the same color to each of three color properties the material's shader
            // exposes, so one call covers shaders that name their tint differently. A null
            // material is ignored.
            if (m == null) return;
            if (m.HasProperty("_Color")) m.SetColor("_Color", c);
            if (m.HasProperty("_TintColor")) m.SetColor("_TintColor", c);
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", c);
        }

        private static Mesh s_sphereMesh;

        internal static Shader FindTransparentShader(out string name)
        {
            if (s_cachedShader != null) { name = s_cachedShaderName; return s_cachedShader; }
            string[] candidates =
            {
                "Sprites/Default", "UI/Default",
                "Legacy Shaders/Particles/Alpha Blended",
                "Particles/Standard Unlit", "Unlit/Transparent"
            };
            // Candidates are tried in order, and the first one that is found and supported wins.
            // An exception from Shader.Find is logged and the next name is tried.
            foreach (string n in candidates)
            {
                Shader s = null;
                try { s = Shader.Find(n); }
                catch (System.Exception ex) { MagiaLog.Site("FxUtil.FindTransparentShader#1", ex); }
                if (s != null && s.isSupported)
                {
                    s_cachedShader = s; s_cachedShaderName = n; name = n;
                    return s;
                }
            }
            name = null; return null;
        }

        internal static Mesh GetSphereMesh()
        {
            if (s_sphereMesh != null) return s_sphereMesh;
            s_sphereMesh = MakeWhitePrimitive(PrimitiveType.Sphere, "MagiaRuniczna_Sphere");
            return s_sphereMesh;
        }

        private static Mesh MakeWhitePrimitive(PrimitiveType type, string meshName)
        {
            // Copies the mesh of a temporary primitive, gives the copy white vertex colors and
            // destroys the temporary object at once, leaving only the copy.
            GameObject tmp = GameObject.CreatePrimitive(type);
            Mesh src = tmp.GetComponent<MeshFilter>().sharedMesh;
            Mesh m = Object.Instantiate(src);
            m.name = meshName;
            var colors = new Color[m.vertexCount];
            for (int i = 0; i < colors.Length; i++) colors[i] = Color.white;
            m.colors = colors;
            Object.DestroyImmediate(tmp);
            return m;
        }

        internal static Color Shade(Color color, float t)
        {
            // Maps t in 0..1 from a shadow at 22% of the color to a tip 55% of the way to white,
            // keeping the input alpha. Example: red (1,0,0) gives (0.22,0,0) at t = 0 and
            // (1,0.55,0.55) at t = 1.
            t = Mathf.Clamp01(t);
            Color shadow = new Color(color.r * 0.22f, color.g * 0.22f, color.b * 0.22f, 1f);
            Color tip = Color.Lerp(new Color(color.r, color.g, color.b, 1f), Color.white, 0.55f);
            Color c = Color.Lerp(shadow, tip, t);
            c.a = color.a;
            return c;
        }
    }
}
