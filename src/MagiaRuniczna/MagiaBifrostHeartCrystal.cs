/*
 * Builds and animates a heart-shaped crystal: an amber glass shell, a smaller glowing core made
 * from the same mesh, and three thin gold rings, all under one child object. Attach creates that
 * hierarchy; BuildMesh, Glass, Core and Gold supply the shared mesh and fresh materials.
 * MagiaBifrostHeartPulse then brightens and dims the core's emission each frame.
 * MagiaBifrostHeartHover, when placed on the heart, bobs and spins it and moves it toward a higher
 * or lower resting height depending on whether the linked ring reports active. The HUD icon is
 * loaded separately from an embedded texture.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// Pulsowanie emisji rdzenia serca Bifrost.
    /// </summary>
    public sealed class MagiaBifrostHeartPulse : MonoBehaviour
    {
        /// <summary>
        /// Fallback emission colour, equal to the core colour in Core(); Bind replaces it with
        /// whatever the material actually carries.
        /// </summary>
        private Color _base = new Color(1f, 0.48f, 0.08f, 1f);
        private Renderer _rend;
        private Material _mat;

        /// <summary>Wiąże renderer rdzenia i zapamiętuje bazowy kolor emisji.</summary>
        internal void Bind(Renderer r)
        {
            _rend = r;
            // Reading r.material gives this renderer its own material instance, so pulsing one
            // heart does not change other objects that share the material.
            if (r != null && r.material != null)
            {
                var m = r.material;
                _mat = m;
                // _EmissionColor is checked first, so if a shader has both properties, the base
                // colour comes from _EmissionColor.
                if (m.HasProperty("_EmissionColor")) _base = m.GetColor("_EmissionColor");
                else if (m.HasProperty("_Emission")) _base = m.GetColor("_Emission");
            }
        }

        private void Update()
        {
            if (_mat == null) return;
            // ~0,35 Hz, wyraźna zmiana jasności.
            float s = 0.72f + 0.28f * Mathf.Sin(Time.time * 2.15f);
            var c = _base * s;
            // Both properties are written when present, because Core() may set either one
            // depending on which shader was found.
            if (_mat.HasProperty("_EmissionColor")) _mat.SetColor("_EmissionColor", c);
            if (_mat.HasProperty("_Emission")) _mat.SetColor("_Emission", c);
        }
    }

    /// <summary>
    /// Unoszenie i obrót serca w <b>lokalnej</b> ramce rodzica; wyżej, gdy połączony krąg jest aktywny.
    /// </summary>
    public sealed class MagiaBifrostHeartHover : MonoBehaviour
    {
        /// <summary>
        /// Resting height in the parent's local space. Update eases it toward a target, so it is a
        /// moving value, not a constant.
        /// </summary>
        private float _restY;
        private bool _bound;

        internal void Bind(float restY)
        {
            _restY = restY;
            _bound = true;
        }

        private void Awake()
        {
            // Bind normally runs after AddComponent, and Awake runs first. Without Bind, the
            // current local height is the starting point.
            if (!_bound) _restY = transform.localPosition.y;
        }

        private void Update()
        {
            bool active = false;
            try
            {
                // The active state is looked up every frame, so the heart reacts when the linked
                // ring appears or disappears. A missing or invalid ZNetView passes null.
                var nv = GetComponentInParent<ZNetView>();
                active = MagiaBifrostPedestalPiece.LinkedRingIsActive(
                    nv != null && nv.IsValid() ? nv.GetZDO() : null);
            }
            catch (Exception ex)
            {
                // Any failure is logged and treated as inactive, so the heart falls back to the
                // low height instead of stopping its animation.
                MagiaLog.Site("MagiaBifrostHeartCrystal#L284", ex);
                active = false;
            }

            // M4.0-G10: higher presentation hover only while linked ring stands.
            float targetY = active ? 1.615f : 1.395f;
            float speed = 0.9f;
            // At 0.9 units per second, the 0.22 gap between 1.395 and 1.615 is covered in about a
            // quarter second, rather than jumping.
            _restY = Mathf.MoveTowards(_restY, targetY, speed * Time.deltaTime);

            float f = 0.32f;
            // The bob is ±0.028 at 0.32 Hz, a period of about 3.1 s, added on top of the eased
            // rest height.
            float lift = 0.028f * Mathf.Sin(Time.time * f * 2f * Mathf.PI);
            var lp = transform.localPosition;
            // x and z are forced to zero each frame, which pins the heart to the parent's vertical
            // axis.
            lp.x = 0f;
            lp.z = 0f;
            lp.y = _restY + lift;
            transform.localPosition = lp;
            // 16 degrees per second around its own Y axis, one full turn in 22.5 s.
            transform.Rotate(0f, 16f * Time.deltaTime, 0f, Space.Self);
        }
    }

    internal static class MagiaBifrostHeartCrystal
    {
        internal const string ChildName = "SerceKrysztal";

        /// <summary>Mała 2D ikona HUD (emblemat, nie renderowane serce 3D).</summary>
        internal const string IconResource = "MagiaRuniczna.Bifrost.serce.ikona.png";

        /// <summary>Siatka 3D serca, wspólna dla szkła i rdzenia.</summary>
        internal static Mesh BuildMesh()
        {
            // Profil serca z 12 punktów, przeciągnięty przez kolejne poziomy wysokości.
            float[] heights = { 0f, 0.10f, 0.22f, 0.38f, 0.55f, 0.70f, 0.84f, 1f };
            // One width per height level. Level 0 has width 0, so that ring collapses to the tip
            // at the origin. The widest section sits at heights 0.55–0.70.
            float[] widths = { 0f, 0.28f, 0.55f, 0.82f, 0.98f, 1f, 0.88f, 0.62f };
            var basePoly = new Vector2[12];
            float minx = 999f, maxx = -999f, miny = 999f, maxy = -999f;
            for (int i = 0; i < 12; i++)
            {
                // Twelve samples 30° apart of the classic parametric heart curve. x reaches ±16 at
                // i = 3 and 9, so the profile is 32 wide. y runs from -17 at i = 6 to 11.5 at i =
                // 2, a height of 28.5.
                float tt = i * (float)Math.PI / 6f;
                float st = Mathf.Sin(tt), ct = Mathf.Cos(tt);
                float x = 16f * st * st * st;
                float y = 13f * ct - 5f * Mathf.Cos(2f * tt) - 2f * Mathf.Cos(3f * tt) - Mathf.Cos(4f * tt);
                basePoly[i] = new Vector2(x, y);
                if (x < minx) minx = x;
                if (x > maxx) maxx = x;
                if (y < miny) miny = y;
                if (y > maxy) maxy = y;
            }
            float cx = (minx + maxx) * 0.5f, cy = (miny + maxy) * 0.5f;
            // Half the larger extent: max(32, 28.5) / 2 = 16. Centring on (0, -2.75) and dividing
            // by 16 puts the profile roughly within -1..1.
            float diam = Mathf.Max(maxx - minx, maxy - miny) * 0.5f;
            if (diam < 0.001f) diam = 1f;
            var v = new List<Vector3>();
            var tris = new List<int>();
            // Vertex 0 is the fan centre for the level-0 cap, at the same point as the collapsed
            // level-0 ring.
            v.Add(Vector3.zero);
            int topIdx = 0;
            int[][] ring = new int[heights.Length][];
            for (int L = 0; L < heights.Length; L++)
            {
                ring[L] = new int[12];
                float wIdx = widths[L];
                float h = heights[L] * 1.05f;
                for (int i = 0; i < 12; i++)
                {
                    float nx = (basePoly[i].x - cx) / diam;
                    float ny = (basePoly[i].y - cy) / diam;
                    ring[L][i] = v.Count;
                    // The profile's y becomes the mesh's z. x is scaled by 0.48 and z by 0.42, so
                    // the cross-section is slightly flattened front to back.
                    float rx = nx * wIdx * 0.48f, rz = ny * wIdx * 0.42f;
                    v.Add(new Vector3(rx, h, rz));
                }
            }
            for (int i = 0; i < 12; i++)
            {
                int j = (i + 1) % 12;
                int r0 = ring[0][i], r1 = ring[0][j];
                tris.Add(topIdx);
                tris.Add(r0);
                tris.Add(r1);
            }
            for (int L = 0; L < ring.Length - 1; L++)
            {
                for (int i = 0; i < 12; i++)
                {
                    int j = (i + 1) % 12;
                    // Each segment between two levels becomes a quad, split into two triangles
                    // that share a0 and a1.
                    int a0 = ring[L][i], b0 = ring[L][j], a1 = ring[L + 1][j], b1 = ring[L + 1][i];
                    tris.Add(a0);
                    tris.Add(b1);
                    tris.Add(a1);
                    tris.Add(a0);
                    tris.Add(a1);
                    tris.Add(b0);
                }
            }
            int botIdx = v.Count;
            // Wierzchołek zamykający ostatni poziom.
            v.Add(new Vector3(0f, 1.07f, 0.06f));
            var lastRing = ring[ring.Length - 1];
            for (int i = 0; i < 12; i++)
            {
                int j = (i + 1) % 12;
                tris.Add(lastRing[i]);
                tris.Add(lastRing[j]);
                tris.Add(botIdx);
            }
            // Skalowanie do wysokości ~0,22 m, podstawa na zerze.
            var bmin = v[0];
            var bmax = v[0];
            for (int bx = 0; bx < v.Count; bx++) { var vp = v[bx]; bmin = Vector3.Min(bmin, vp); bmax = Vector3.Max(bmax, vp); }
            var dCenter = (bmin + bmax) * 0.5f;
            var dExtY = Mathf.Max(0.001f, bmax.y - bmin.y);
            float targetH = 0.22f;
            // Here bmin.y is 0 and bmax.y is 1.07, so scale ≈ 0.206. x and z are centred on the
            // bounding-box centre, and the base stays at y = 0.
            float scale = targetH / dExtY;
            var dVerts = new Vector3[v.Count];
            var dN = new Vector3[v.Count];
            for (int i = 0; i < v.Count; i++)
            {
                var vp = v[i];
                dVerts[i] = new Vector3(
                    (vp.x - dCenter.x) * scale,
                    (vp.y - bmin.y) * scale,
                    (vp.z - dCenter.z) * scale);
                dN[i] = Vector3.up;
            }
            var m = new Mesh { name = ChildName, vertices = dVerts, triangles = tris.ToArray() };
            // Normals are recalculated from the triangles after scaling.
            m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }

        /// <summary>Półprzezroczyste bursztynowe szkło serca.</summary>
        internal static Material Glass()
        {
            // Each lookup is tried in turn until one returns a shader.
            var sh = Shader.Find("Standard")
                     ?? Shader.Find("Legacy Shaders/Transparent/Diffuse")
                     ?? Shader.Find("Legacy Shaders/VertexLit")
                     ?? Shader.Find("Diffuse");
            var m = new Material(sh) { name = "SerceSzklo904" };
            var col = new Color(0.95f, 0.68f, 0.28f, 0.48f);
            if (m.HasProperty("_Color")) m.SetColor("_Color", col);
            // _Mode 3 = Transparent w shaderze Standard.
            if (m.HasProperty("_Mode"))
            {
                // These blend, depth-write and keyword settings, together with queue 3000, switch
                // the Standard shader to alpha blending. Setting _Mode alone does not change how
                // it renders.
                m.SetFloat("_Mode", 3f);
                m.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
                m.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                m.SetInt("_ZWrite", 0);
                m.DisableKeyword("_ALPHATEST_ON");
                m.EnableKeyword("_ALPHABLEND_ON");
                m.DisableKeyword("_ALPHAPREMULTIPLY_ON");
                m.renderQueue = 3000;
            }
            if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", 0.88f);
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0.05f);
            if (m.HasProperty("_EmissionColor"))
            {
                m.SetColor("_EmissionColor", new Color(0.55f, 0.22f, 0.04f, 1f));
                m.EnableKeyword("_EMISSION");
            }
            return m;
        }

        /// <summary>Świecący pomarańczowy rdzeń w środku szkła.</summary>
        internal static Material Core()
        {
            var sh = Shader.Find("Legacy Shaders/VertexLit")
                     ?? Shader.Find("Standard")
                     ?? Shader.Find("Diffuse");
            var m = new Material(sh) { name = "SerceRdzen904" };
            var rdzen = new Color(1f, 0.48f, 0.08f, 1f);
            if (m.HasProperty("_Color")) m.SetColor("_Color", rdzen);
            if (m.HasProperty("_Emission")) m.SetColor("_Emission", rdzen * 0.85f);
            if (m.HasProperty("_EmissionColor"))
            {
                m.SetColor("_EmissionColor", rdzen * 1.4f);
                m.EnableKeyword("_EMISSION");
            }
            // 2450 is Unity's AlphaTest queue, so the opaque core draws before the glass in queue
            // 3000 that surrounds it.
            m.renderQueue = 2450;
            return m;
        }

        /// <summary>Metaliczne złoto obręczy wokół szkła.</summary>
        internal static Material Gold()
        {
            var sh = Shader.Find("Legacy Shaders/VertexLit")
                     ?? Shader.Find("Standard")
                     ?? Shader.Find("Diffuse");
            var m = new Material(sh) { name = "SerceZloto904" };
            var g = new Color(0.95f, 0.72f, 0.18f, 1f);
            if (m.HasProperty("_Color")) m.SetColor("_Color", g);
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0.92f);
            if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", 0.7f);
            if (m.HasProperty("_Emission")) m.SetColor("_Emission", g * 0.45f);
            if (m.HasProperty("_EmissionColor"))
            {
                m.SetColor("_EmissionColor", g * 0.55f);
                m.EnableKeyword("_EMISSION");
            }
            return m;
        }

        /// <summary>
        /// Dokleja serce: powłoka szkła, mniejszy rdzeń w środku i złote obręcze; opcjonalnie pulsowanie.
        /// </summary>
        internal static GameObject Attach(Transform parent, float scale, bool pulse)
        {
            if (parent == null) return null;
            var old = parent.Find(ChildName);
            // Any earlier heart with the same name is destroyed immediately, so repeated calls
            // replace it instead of stacking copies.
            if (old != null) UnityEngine.Object.DestroyImmediate(old.gameObject);

            var go = new GameObject(ChildName) { layer = parent.gameObject.layer };
            go.transform.SetParent(parent, false);
            go.transform.localPosition = Vector3.zero;
            go.transform.localRotation = Quaternion.identity;
            // This scale multiplies everything below, including the 0.22-tall mesh and the ring
            // sizes.
            go.transform.localScale = Vector3.one * scale;

            // One mesh instance is shared by glass and core. Each call to Glass, Core and Gold
            // creates new materials.
            var m = BuildMesh();

            var skl = new GameObject("Szklo") { layer = go.layer };
            skl.transform.SetParent(go.transform, false);
            skl.AddComponent<MeshFilter>().sharedMesh = m;
            var cortex = (Renderer) skl.AddComponent<MeshRenderer>();
            cortex.sharedMaterial = Glass();
            cortex.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

            // Rdzeń: ta sama siatka, pomniejszona, wewnątrz szkła.
            var core = new GameObject("Rdzen") { layer = go.layer };
            core.transform.SetParent(go.transform, false);
            core.transform.localScale = new Vector3(0.62f, 0.62f, 0.62f);
            core.transform.localPosition = new Vector3(0f, 0.03f, 0f);
            core.AddComponent<MeshFilter>().sharedMesh = m;
            var mr = core.AddComponent<MeshRenderer>();
            mr.sharedMaterial = Core();
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            AddGoldRings(go.transform, Gold());
            if (pulse)
            {
                var p = go.AddComponent<MagiaBifrostHeartPulse>();
                // The pulse binds to the core renderer only, so the glass shell keeps its fixed
                // emission.
                p.Bind(mr);
            }
            return go;
        }

        /// <summary>
        /// Cienkie złote obręcze na trzech wysokościach wokół szkła (spłaszczone, lekko eliptyczne).
        /// </summary>
        private static void AddGoldRings(Transform root, Material gold)
        {
            // The three ring heights fall inside the 0–0.22 range of the heart mesh.
            float[] yT = { 0.06f, 0.11f, 0.16f };
            float[] promien = { 0.045f, 0.058f, 0.05f };
            for (int i = 0; i < yT.Length; i++)
            {
                var ring = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                ring.name = "ZlotaObrecz" + i;
                ring.transform.SetParent(root, false);
                ring.transform.localPosition = new Vector3(0f, yT[i], 0f);
                // Unity's cylinder is 1 wide and 2 tall. The middle ring gets a radius of 0.058
                // across x and 0.0493 across z, with a thickness of 0.007.
                ring.transform.localScale = new Vector3(promien[i] * 2f, 0.0035f, promien[i] * 1.7f);
                // The collider is removed so the decorative rings do not take part in physics.
                UnityEngine.Object.DestroyImmediate(ring.GetComponent<Collider>());
                var rr = ring.GetComponent<MeshRenderer>();
                if (rr != null)
                {
                    rr.sharedMaterial = gold;
                    rr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                }
            }
        }

        /// <summary>Wczytuje ikonę serca (emblemat HUD) z zasobów.</summary>
        internal static Texture2D LoadIcon()
        {
            // Errors while loading are logged, and null is returned instead of the error being
            // thrown.
            try { return MagiaPillar.LoadTexture(IconResource, false, true, false); }
            catch (Exception ex) { MagiaLog.Site("Bifrost.SerceIkona", ex); return null; }
        }

        /// <summary>Sprite z ikony serca, z punktem obrotu w środku.</summary>
        internal static Sprite IconSprite()
        {
            var tex = LoadIcon();
            if (tex == null) return null;
            // The whole texture is used, with the pivot at its centre. A null texture has already
            // returned null above.
            return Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f));
        }
    }
}
