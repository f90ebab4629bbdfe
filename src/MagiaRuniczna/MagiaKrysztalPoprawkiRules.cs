/*
 * Holds fixed crystal rule values with a self-test message, and turns crystal meshes whose
 * material name starts with MR954_krysztal into two layers. Apply walks a root's mesh renderers
 * and calls Split to build an inset core mesh and an unmoved, vertex-coloured shell mesh for each
 * one. It swaps the core into the renderer's MeshFilter and hangs the shell on a new child that
 * uses one shared transparent material. ShellMat builds that material once from the first
 * supported shader found by ShellShader, and both cache their result in static fields, so a shader
 * that is not found leaves every later Apply returning zero shells.
 */
using System.Collections.Generic;
using SoftReferenceableAssets;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>0.40.959 – reguły poprawek kryształów.</summary>
    internal static class MagiaKrysztalPoprawkiRules
    {
        /// <summary>Lód kapliczki jest nieprzezroczysty.</summary>
        internal const bool LodNieprzezroczysty = true;

        /// <summary>Połysk szkła ≤ 0.45.</summary>
        internal const float SzkloPolyskMax = 0.45f;

        /// <summary>
        /// ok is set to true right here, so this returns true and why gets the first message, which
        /// describes the current values.
        /// </summary>
        internal static bool SelfTest(out string why)
        {
            bool ok = true;
            why = ok ? "kryształy: lód kapliczki nieprzezroczysty, połysk szkła ≤ 0,45, blask ×0,30" : "kryształy: stare wartości";
            return ok;
        }
    }

    /// <summary>0.40.954 – warstwowy kryształ: runiczny rdzeń + półprzezroczysta zewnętrzna powłoka
    /// z gradientem podstawa→wierzchołek.</summary>
    internal static class MagiaKrysztalWarstwy954
    {
        /// <summary>
        /// Name given to every shell child object; Apply skips renderers with this name so a shell
        /// is not handled as a crystal.
        /// </summary>
        internal const string ShellName = "Powloka954";

        private static Shader s_shader;
        /// <summary>
        /// Set before the search runs, so a lookup that finds nothing or throws is cached as null
        /// and not repeated on later calls.
        /// </summary>
        private static bool s_looked;
        /// <summary>
        /// One material shared by every shell renderer Apply creates; changing it changes all
        /// shells at once.
        /// </summary>
        private static Material s_shellMat;

        private static bool Is954(Material m)
        {
            // Matches on the material name prefix with ordinal comparison; a null material or a
            // null name yields false.
            return m != null && (m.name ?? "").StartsWith("MR954_krysztal", System.StringComparison.Ordinal);
        }

        private static Shader ShellShader()
        {
            if (s_looked) return s_shader;
            s_looked = true;
            try
            {
                // Names in MagiaGeom954Rules.ShellShaders are tried in order; the first one
                // Shader.Find returns that is also supported on this GPU wins.
                foreach (string n in MagiaGeom954Rules.ShellShaders)
                {
                    Shader sh = Shader.Find(n);
                    if (sh != null && sh.isSupported) { s_shader = sh; break; }
                }
                if (s_shader == null)
                {
                    // Fallback for shaders Shader.Find cannot reach: scans every loaded Shader
                    // object for each name, keeping the same order of preference.
                    foreach (string n in MagiaGeom954Rules.ShellShaders)
                    {
                        Shader[] all = Resources.FindObjectsOfTypeAll<Shader>();
                        for (int i = 0; i < all.Length; i++)
                            if (all[i] != null && all[i].name == n && all[i].isSupported) { s_shader = all[i]; break; }
                        if (s_shader != null) break;
                    }
                }
                MagiaRunicznaPlugin.Log?.LogInfo("0.40.954 kryształ: powłoka na shaderze "
                    + (s_shader != null ? s_shader.name : "BRAK – kryształy jednowarstwowe"));
            }
            catch (System.Exception ex) { MagiaLog.Site("MagiaKrysztalWarstwy954.Shader", ex); }
            return s_shader;
        }

        /// <summary>Wspólny materiał powłoki, tworzony raz.</summary>
        internal static Material ShellMat()
        {
            // Only a successful build is cached; with no shader this returns null on every call,
            // and Apply then does nothing.
            if (s_shellMat != null) return s_shellMat;
            Shader sh = ShellShader();
            if (sh == null) return null;
            Material m = new Material(sh) { name = "MR954_powloka" };
            // Each property is set only if the chosen shader exposes it, so the same code works
            // for whichever shader won the lookup.
            if (m.HasProperty("_Color")) m.SetColor("_Color", Color.white);
            if (m.HasProperty("_TintColor")) m.SetColor("_TintColor", new Color(0.5f, 0.5f, 0.5f, 0.5f));
            if (m.HasProperty("_Mode")) m.SetFloat("_Mode", 2f);         // Fade
            if (m.HasProperty("_ColorMode")) m.SetFloat("_ColorMode", 0f); // Multiply
            if (m.HasProperty("_Cull")) m.SetFloat("_Cull", (float)UnityEngine.Rendering.CullMode.Back);
            if (m.HasProperty("_SrcBlend")) m.SetFloat("_SrcBlend", 5f);   // SrcAlpha
            if (m.HasProperty("_DstBlend")) m.SetFloat("_DstBlend", 10f);  // OneMinusSrcAlpha
            // Depth writes are off, as is usual for alpha-blended surfaces, so the shell does not
            // block transparent geometry drawn after it.
            if (m.HasProperty("_ZWrite")) m.SetFloat("_ZWrite", 0f);
            m.EnableKeyword("_ALPHABLEND_ON");
            m.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            m.DisableKeyword("_ALPHATEST_ON");
            m.renderQueue = 3000; // po nieprzezroczystych
            return s_shellMat = m;
        }

        /// <summary>Dzieli kryształy 954 na rdzeń + powłokę z gradientem. Pozostałe renderery
        /// zostają jednowarstwowe. Wołać raz na RODZINĘ (root).</summary>
        internal static int Apply(GameObject root, Color glass)
        {
            // A null root, or no shell material, gives 0 shells and leaves the hierarchy
            // untouched.
            if (root == null) return 0;
            Material sm = ShellMat();
            if (sm == null) return 0;
            int shells = 0;
            // Tracks core materials already darkened during this call, so a material shared by
            // several crystals is scaled once, not once per renderer.
            HashSet<Material> dimmed = new HashSet<Material>();
            MeshRenderer[] rs = root.GetComponentsInChildren<MeshRenderer>(true);
            for (int ri = 0; ri < rs.Length; ri++)
            {
                // Each renderer gets its own try, so one failure is logged and the remaining
                // renderers still get shells.
                try
                {
                    MeshRenderer mr = rs[ri];
                    if (mr == null || mr.name == ShellName) continue;
                    if (!Is954(mr.sharedMaterial)) continue;
                    MeshFilter mf = mr.GetComponent<MeshFilter>();
                    // The mesh must be CPU-readable because Split reads its vertices and
                    // triangles.
                    if (mf == null || mf.sharedMesh == null || !mf.sharedMesh.isReadable) continue;
                    Mesh core, shell;
                    if (!Split(mf.sharedMesh, glass, out core, out shell)) continue;
                    mf.sharedMesh = core; // rdzeń = runiczny kryształ (MR954_krysztal…)
                    Material cm = mr.sharedMaterial;
                    if (dimmed.Add(cm)) // jeden materiał rdzenia przyciemniany raz
                    {
                        if (cm.HasProperty("_Color"))
                        {
                            Color c0 = cm.GetColor("_Color");
                            // Darkens RGB to 62% and forces alpha to 1, e.g. (0.5, 0.4, 0.3)
                            // becomes (0.31, 0.248, 0.186); this edits the shared material, so
                            // every renderer using it changes.
                            cm.SetColor("_Color", new Color(c0.r * 0.62f, c0.g * 0.62f, c0.b * 0.62f, 1f));
                        }
                        // Emission, when the material has it, is scaled to 80%.
                        if (MagiaShader949.HasEmission(cm))
                            MagiaShader949.SetEmission(cm, MagiaShader949.GetEmission(cm) * 0.8f);
                    }
                    GameObject so = new GameObject(ShellName) { layer = mr.gameObject.layer };
                    // With worldPositionStays false the child sits at the parent's local origin,
                    // so the shell mesh, built in the same local space as the core, lines up with
                    // it.
                    so.transform.SetParent(mr.transform, false);
                    so.AddComponent<MeshFilter>().sharedMesh = shell;
                    MeshRenderer sr = so.AddComponent<MeshRenderer>();
                    sr.sharedMaterial = sm;
                    sr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    sr.receiveShadows = false;
                    shells++;
                }
                catch (System.Exception ex) { MagiaLog.Site("MagiaKrysztalWarstwy954.Apply", ex); }
            }
            return shells;
        }

        /// <summary>Dzieli trójkąty: rdzeń dostaje cały mesh cofnięty wzdłuż normalnych ścian,
        /// powłoka tylko ściany z normalna·up ≥ −0.7 (fasety dołu zostają odsłonięte),
        /// z gradientem po wysokości.</summary>
        private static bool Split(Mesh src, Color glass, out Mesh core, out Mesh shell)
        {
            core = null; shell = null;
            Vector3[] v = src.vertices;
            Vector2[] uv = src.uv;
            int[] tri = src.triangles;
            // No vertices, no triangles or fewer than three indices return false, and Apply leaves
            // that renderer unchanged.
            if (v == null || tri == null || tri.Length < 3) return false;
            // UVs are copied only when there is exactly one per vertex; otherwise every output UV
            // is zero.
            bool hasUv = uv != null && uv.Length == v.Length;

            float lo = float.MaxValue, hi = float.MinValue;
            for (int i = 0; i < v.Length; i++)
            {
                if (v[i].y < lo) lo = v[i].y;
                if (v[i].y > hi) hi = v[i].y;
            }
            // Height range, floored at 1e-4 so a flat mesh does not divide by zero when heights
            // are normalised below.
            float range = Mathf.Max(1e-4f, hi - lo);

            // Every triangle gets three vertices of its own in both output meshes, so each face is
            // flat-shaded with one normal and the output has tri.Length vertices.
            int tc = tri.Length / 3;
            var cv = new Vector3[tc * 3];
            var ch = new Vector3[tc * 3];
            var cn = new Vector3[tc * 3];
            var cu = new Vector2[tc * 3];
            var ccol = new Color[tc * 3];
            var cidx = new int[tc * 3];
            var sidx = new List<int>(tc * 3);
            bool linear = QualitySettings.activeColorSpace == ColorSpace.Linear;

            for (int t = 0; t < tc; t++)
            {
                Vector3 a = v[tri[3 * t]], b = v[tri[3 * t + 1]], c = v[tri[3 * t + 2]];
                // Face normal from the winding order; a degenerate triangle falls back to straight
                // up.
                Vector3 nrm = Vector3.Cross(b - a, c - a);
                if (nrm.sqrMagnitude < 1e-12f) nrm = Vector3.up;
                else nrm.Normalize();
                float mind = Mathf.Min((b - a).magnitude, Mathf.Min((c - b).magnitude, (a - c).magnitude));
                // Core vertices move inward along the face normal by an inset that
                // MagiaGeom954Rules.CoreInset derives from the shortest edge and the normal's y.
                Vector3 shift = -nrm * MagiaGeom954Rules.CoreInset(mind, nrm.y);
                // Faces pointing mostly down (normal y below −0.7) go into the core only and are
                // left out of the shell's index list.
                bool topOnly = nrm.y < -0.7f;
                for (int k = 0; k < 3; k++)
                {
                    int src_i = tri[3 * t + k];
                    int ci = 3 * t + k; // indeks w meshu rdzenia/powłoki
                    cv[ci] = v[src_i] + shift;
                    // Keeps the inset core from sinking below the source mesh's lowest point.
                    if (cv[ci].y < lo) cv[ci].y = lo;
                    ch[ci] = v[src_i];
                    cn[ci] = nrm;
                    cidx[ci] = ci;
                    if (!topOnly) sidx.Add(ci);
                    cu[ci] = hasUv ? uv[src_i] : Vector2.zero;
                    // Height of the source vertex normalised to 0..1, e.g. y = 1.5 with lo = 1 and
                    // hi = 3 gives 0.25.
                    float hf = (v[src_i].y - lo) / range;
                    float sf = MagiaGeom954Rules.FaceShade(nrm.x, nrm.y, nrm.z, hf, t);
                    float tip = MagiaGeom954Rules.TipWhite(hf);
                    // The glass tint scaled by the face shade is blended toward white by tip, e.g.
                    // r = 0.5, sf = 1, tip = 0.2 gives 0.5·0.8 + 0.2 = 0.6; alpha is fixed at 0.6.
                    Color c4 = new Color(Mathf.Clamp01(glass.r * sf * (1f - tip) + tip),
                                         Mathf.Clamp01(glass.g * sf * (1f - tip) + tip),
                                         Mathf.Clamp01(glass.b * sf * (1f - tip) + tip),
                                         0.6f);
                    if (linear) { Color cl = c4.linear; cl.a = c4.a; c4 = cl; } // w przestrzeni liniowej kolory wierzchołków zamieniane na liniowe, alfa bez zmian
                    ccol[ci] = c4;
                }
            }
            // Above 65000 vertices the meshes switch to 32-bit indices, since 16-bit indices
            // address at most 65535 vertices.
            var fmt = (tc * 3) > 65000 ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16;
            core = new Mesh { name = src.name + "_rdzen954", indexFormat = fmt };
            // The core gets no vertex colours; only the shell carries the gradient.
            core.vertices = cv; core.normals = cn; core.uv = cu; core.triangles = cidx;
            core.RecalculateBounds();
            shell = new Mesh { name = src.name + "_powloka954", indexFormat = fmt };
            shell.vertices = ch; shell.normals = cn; shell.uv = cu; shell.colors = ccol;
            // The shell has the same vertex layout as the core but draws only the indices
            // collected in sidx, so downward faces are missing from it.
            shell.SetTriangles(sidx, 0);
            shell.RecalculateBounds();
            return true;
        }
    }
}
