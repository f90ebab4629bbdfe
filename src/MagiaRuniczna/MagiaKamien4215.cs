/*
 * Turns a piece's model into a runic stone: it swaps in a generated mesh with three submeshes and
 * three materials copied from a granite base, then attaches a behaviour that drives the emission
 * glow. Apply is the entry point. Mesh, Stone, Carve and Runes each build their result on the
 * first successful call and store it in a static field, so every stone shares one mesh and one set
 * of materials. Stone calls Tex, which fills s_tex and s_glow either from a pixel cache or by
 * evaluating a per-pixel rule, and skips this on a headless server. MagiaKamienBlask then changes
 * the emission of submeshes 0 and 2 for each renderer through a MaterialPropertyBlock, so the
 * shared materials are left as they are.
 */
using System;
using System.Diagnostics;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>0.42.15 – kamień runiczny przestaje być szarą kostką ze skały.</summary>
    internal static class MagiaKamien4215
    {
        /// <summary>
        /// These caches are filled on the first successful build and reused by every later Apply.
        /// </summary>
        static Mesh s_mesh;
        static Material s_stone;
        static Material s_carve;
        static Texture2D s_tex;
        static Texture2D s_glow;
        static Material s_runes;

        /// <summary>
        /// Returns false if model is null, if the mesh or stone material cannot be built, or if an
        /// exception is thrown. A missing MeshFilter, MeshRenderer or BoxCollider is skipped and
        /// does not count as a failure.
        /// </summary>
        internal static bool Apply(Transform model)
        {
            try
            {
                if (model == null) return false;
                var m = Mesh();
                var st = Stone();
                if (m == null || st == null) return false;
                var mf = model.GetComponent<MeshFilter>();
                if (mf != null) mf.sharedMesh = m;
                var mr = model.GetComponent<MeshRenderer>();
                // Material slots match submesh indices 0, 1 and 2. If Carve or Runes returns null,
                // the stone material fills that slot, so there are still three entries.
                if (mr != null) mr.sharedMaterials = new[] { st, Carve() ?? st, Runes() ?? st };
                // MagiaKamienBlask looks for a child named "Model", so it goes on the parent when
                // there is one. The existence check stops repeated Apply calls from adding a
                // second copy.
                var host = model.parent != null ? model.parent.gameObject : model.gameObject;
                if (host.GetComponent<MagiaKamienBlask>() == null) host.AddComponent<MagiaKamienBlask>();
                model.localScale = Vector3.one * 1.35f;
                model.localRotation = Quaternion.Euler(0f, 180f, 0f);
                model.localPosition = new Vector3(0f, 0.081f, 0f);
                var col = model.GetComponent<BoxCollider>();
                if (col != null)
                {
                    // The collider takes the mesh's local-space bounds. It sits on the same
                    // transform, so the 1.35 scale set above applies to it as well.
                    var b = m.bounds;
                    col.center = b.center;
                    col.size = b.size;
                }
                return true;
            }
            catch (Exception e) { MagiaLog.Site("Kamien4215.Apply", e); return false; }
        }

        static Mesh Mesh()
        {
            if (s_mesh != null) return s_mesh;
            // gm.P holds three floats per vertex, gm.UV holds two, and gm.T holds one index list
            // per submesh. For example, vertex 2 reads P[6], P[7] and P[8], and UV[4] and UV[5].
            var gm = MagiaKamienModelRules.Buduj();
            var v = new Vector3[gm.Count]; var uv = new Vector2[gm.Count]; var cols = new Color[gm.Count];
            for (int i = 0; i < gm.Count; i++)
            {
                v[i] = new Vector3(gm.P[i * 3], gm.P[i * 3 + 1], gm.P[i * 3 + 2]);
                uv[i] = new Vector2(gm.UV[i * 2], gm.UV[i * 2 + 1]);
                cols[i] = Color.white;
            }
            // subMeshCount is set before SetTriangles so that submeshes 1 and 2 exist.
            var me = new Mesh { name = "MR4215_KamienRuniczny", vertices = v, uv = uv, colors = cols, subMeshCount = 3 };
            me.SetTriangles(gm.T[0], 0);
            me.SetTriangles(gm.T[1], 1);
            me.SetTriangles(gm.T[2], 2);
            // Normals are computed before tangents because the tangent calculation uses the
            // normals and UVs.
            me.RecalculateNormals();
            me.RecalculateBounds();
            me.RecalculateTangents();
            s_mesh = me;
            return me;
        }

        static Material Stone()
        {
            if (s_stone != null) return s_stone;
            var basePm = MagiaStones930.Granite();
            // If there is no granite base, nothing is cached, so a later call tries again.
            if (basePm == null) return null;
            var m = new Material(basePm) { name = "MR4216_Kamien" };
            // Tex is called for its side effect of setting s_tex and s_glow. On a headless server
            // both stay null, and the texture and emission steps below are skipped.
            Tex();
            if (s_tex != null)
            {
                m.mainTexture = s_tex;
                m.mainTextureScale = Vector2.one;
                m.mainTextureOffset = Vector2.zero;
            }
            if (m.HasProperty("_Color")) m.SetColor("_Color", Color.white);
            if (s_glow != null && m.HasProperty("_EmissionMap"))
            {
                m.EnableKeyword("_EMISSION");
                m.SetTexture("_EmissionMap", s_glow);
                // An emission colour above 1 brightens the vein map. MagiaKamienBlask later
                // overrides _EmissionColor on submesh 0 for each renderer.
                if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", new Color(1.2f, 1.2f, 1.2f, 1f));
            }
            MagiaPieceRipple937.Zero(m);
            s_stone = m;
            try { MagiaRunicznaPlugin.Log?.LogInfo($"0.42.16: kamień runiczny – tekstura {(s_tex != null ? s_tex.width + " px" : "brak (serwer)")}, mapa blasku żył {(m.HasProperty("_EmissionMap") ? "tak" : "brak w shaderze " + (m.shader != null ? m.shader.name : "?"))}"); }
            catch (Exception le) { MagiaLog.Site("Kamien4216.Log", le); }
            return m;
        }

        static Material Carve()
        {
            if (s_carve != null) return s_carve;
            var basePm = MagiaStones930.Granite();
            if (basePm == null) return null;
            var m = new Material(basePm) { name = "MR4216_KamienRzezba" };
            // Clearing the inherited granite texture leaves only the flat tint on the carved
            // submesh.
            m.mainTexture = null;
            if (m.HasProperty("_Color")) m.SetColor("_Color", new Color(0.20f, 0.30f, 0.34f, 1f));
            if (m.HasProperty("_EmissionColor")) { m.EnableKeyword("_EMISSION"); m.SetColor("_EmissionColor", new Color(0.03f, 0.16f, 0.22f, 1f)); }
            MagiaPieceRipple937.Zero(m);
            s_carve = m;
            return m;
        }

        /// <summary>0.42.17/18 – RUNY: kolory blasku i materiał trzeciej podsiatki.</summary>
        internal static readonly Color RunyDaleko = new Color(0.10f, 0.010f, 0.005f, 1f);
        /// <summary>
        /// MagiaKamienBlask blends the rune emission between these two colours. A factor of 0 gives
        /// RunyDaleko, which is also the rune material's starting emission, and a factor of 1 gives
        /// RunyBlisko.
        /// </summary>
        internal static readonly Color RunyBlisko = new Color(0.70f, 0.080f, 0.030f, 1f);
        static Material Runes()
        {
            if (s_runes != null) return s_runes;
            var basePm = MagiaStones930.Granite();
            if (basePm == null) return null;
            var m = new Material(basePm) { name = "MR4218_KamienRuny" };
            m.mainTexture = null;
            if (m.HasProperty("_Color")) m.SetColor("_Color", new Color(0.42f, 0.05f, 0.03f, 1f));
            if (m.HasProperty("_EmissionColor")) { m.EnableKeyword("_EMISSION"); m.SetColor("_EmissionColor", RunyDaleko); }
            MagiaPieceRipple937.Zero(m);
            s_runes = m;
            return m;
        }

        static Texture2D Tex()
        {
            if (s_tex != null) return s_tex;
            if (MagiaEngineer411.Headless4147()) return null;
            var sw = Stopwatch.StartNew();
            const int stepX = 768, stepY = 384; const int n = stepX * stepY;
            var tex = new Texture2D(stepX, stepY, TextureFormat.RGBA32, mipChain: true) { name = "MR4216_Skala", wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Trilinear, anisoLevel = 4 };
            var glow = new Texture2D(stepX, stepY, TextureFormat.RGBA32, mipChain: true) { name = "MR4216_Zyly", wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Trilinear };
            // The single & makes both cache loads run. Both must succeed, or else both arrays are
            // painted again, so the colour map and vein map always come from the same pass. n is
            // 768 × 384 = 294,912 pixels.
            var kolors = MagiaPixelCache.TryLoad("kamien4216_kolor_" + stepX + "x" + stepY, n, out var kolor) & MagiaPixelCache.TryLoad("kamien4216_zyly_" + stepX + "x" + stepY, n, out var zyly);
            if (!kolors) { kolor = new Color32[n]; zyly = new Color32[n]; }
            if (!kolors)
            for (int y = 0; y < stepY; y++)
                for (int x = 0; x < stepX; x++)
                {
                    // Pixels are sampled at their centres, so x = 0 maps to u = 0.5 / 768 ≈
                    // 0.00065. Rows are stored at y * stepX + x.
                    MagiaKamienTeksturaRules.Piksel((x + 0.5f) / stepX, (y + 0.5f) / stepY, out var r, out var g, out var b, out var z);
                    kolor[y * stepX + x] = new Color32((byte)(r * 255f), (byte)(g * 255f), (byte)(b * 255f), 255);
                    // The vein strength z is scaled differently per channel, so z = 1 gives (70,
                    // 220, 255) and z = 0.5 gives (35, 110, 127) after the byte cast truncates.
                    zyly[y * stepX + x] = new Color32((byte)(z * 70f), (byte)(z * 220f), (byte)(z * 255f), 255);
                }
            if (!kolors) { MagiaPixelCache.Save("kamien4216_kolor_" + stepX + "x" + stepY, kolor); MagiaPixelCache.Save("kamien4216_zyly_" + stepX + "x" + stepY, zyly); }
            // Apply(true) builds the mip chain, and the textures stay readable on the CPU.
            tex.SetPixels32(kolor); tex.Apply(true, makeNoLongerReadable: false);
            glow.SetPixels32(zyly); glow.Apply(true, makeNoLongerReadable: false);
            s_tex = tex;
            s_glow = glow;
            try { MagiaRunicznaPlugin.Log?.LogInfo($"0.42.16: tekstura kamienia {(kolors ? "wczytana z pamięci" : "namalowana")} w {sw.ElapsedMilliseconds} ms"); }
            catch (Exception le) { MagiaLog.Site("Kamien4216.Czas", le); }
            return tex;
        }

        static float Tile(float u, float v, int f)
        {
            float xf = u * f, yf = v * f; int x0 = (int)xf, y0 = (int)yf; float tx = xf - x0, ty = yf - y0;
            tx = tx * tx * (3f - 2f * tx); ty = ty * ty * (3f - 2f * ty);
            float h00 = Hh(x0 % f, y0 % f, f), h10 = Hh((x0 + 1) % f, y0 % f, f), h01 = Hh(x0 % f, (y0 + 1) % f, f), h11 = Hh((x0 + 1) % f, (y0 + 1) % f, f);
            return Mathf.Lerp(Mathf.Lerp(h00, h10, tx), Mathf.Lerp(h01, h11, tx), ty);
        }
        static float Hh(int x, int y, int s) { unchecked { uint h = (uint)(x * 374761393 + y * 668265263 + s * int.MaxValue); h = (h ^ (h >> 13)) * 1274126177u; return ((h ^ (h >> 16)) & 0xFFFF) / 65535f; } }
    }
    /// <summary>0.42.17: żyły rdzenia tętnią, runy rozjaśniają się w miarę zbliżania się gracza.</summary>
    public class MagiaKamienBlask : MonoBehaviour
    {
        /// <summary>
        /// _k and _kz start at -1, so the first update always writes both property blocks. _next
        /// limits how often Update does any work.
        /// </summary>
        MeshRenderer _mr; MaterialPropertyBlock _mpb; float _next; float _k = -1f; float _kz = -1f;
        static readonly int Em = Shader.PropertyToID("_EmissionColor");
        /// <summary>
        /// On a headless server the component turns itself off. _mr stays null if there is no
        /// "Model" child, and Update then does nothing.
        /// </summary>
        void Start() { if (MagiaEngineer411.Headless4147()) { enabled = false; return; } var m = transform.Find("Model"); _mr = m != null ? m.GetComponent<MeshRenderer>() : null; _mpb = new MaterialPropertyBlock(); }
        void Update()
        {
            if (_mr == null || Time.time < _next) return;
            // This uses the previous vein value: above 0.01 it runs every frame, otherwise only
            // every 0.25 seconds.
            _next = Time.time + (_kz > 0.01f ? 0f : 0.25f); // żyły stoją – co klatkę zbędna robota
            try
            {
                var pl = Player.m_localPlayer;
                // With no local player, the distance is taken as 99.
                float dist = pl != null ? Vector3.Distance(pl.transform.position, transform.position) : 99f;
                float I = MagiaKamienBlaskRules.Blask(dist);
                float z = MagiaKamienBlaskRules.Zyly(dist, Time.time);
                // The block is written only when the value changes by 0.005 or more.
                // GetPropertyBlock runs first, so other overrides already on submesh 0 are kept.
                if (Mathf.Abs(z - _kz) >= 0.005f)
                {
                    _kz = z; _mr.GetPropertyBlock(_mpb, 0);
                    _mpb.SetColor(Em, new Color(z, z, z, 1f));
                    _mr.SetPropertyBlock(_mpb, 0);
                }
                // This return stays inside the try and skips only the rune update for submesh 2.
                // Any exception logs the error and disables the component.
                if (Mathf.Abs(I - _k) < 0.01f) return;
                _k = I;
                var glow = Color.Lerp(MagiaKamien4215.RunyDaleko, MagiaKamien4215.RunyBlisko, I);
                _mr.GetPropertyBlock(_mpb, 2);
                _mpb.SetColor(Em, glow);
                _mr.SetPropertyBlock(_mpb, 2);
            }
            catch (Exception e) { MagiaLog.Site("KamienBlask", e); enabled = false; }
        }
    }
}
