/*
 * Runs the Bifrost piece's client-side state, its visuals and the shared pulse that drives the
 * whole feature. State lives on each piece's ZDO under keys such as KReady, KUntil and KTarget,
 * and Zdo() is the only way these methods reach it, so an unloaded view reads as "no state". The
 * ring mesh and materials are built from baked arrays and donor prefabs, and a set of
 * vertex-coloured glow ribbons is animated through Wave. The static ServerPulse ticks the helper
 * systems, resets every session-level static when the ZNet instance changes, and, at most every
 * 0.25 s, does the server-side work. That work is an incremental device scan, commit retries and
 * reconciliation.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace MagiaRuniczna
{
    public partial class MagiaBifrostPiece : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// Each glow ribbon is a grid of GlowCols rows by GlowSegs+1 columns, so 8 × 36 = 288
        /// vertices per ribbon, which is why a 16-bit index buffer is enough.
        /// </summary>
        private const int GlowBands = 3;
        private const int GlowCols = 8;
        private const int GlowSegs = 35;
        /// <summary>
        /// Final intensity of the glow's point light, applied after the light is registered with
        /// MagiaGraphics.
        /// </summary>
        private const float GlowIntensity = 0.22f;

        /// <summary>
        /// Reacts only to the local player's collider; other players and objects leaving the
        /// trigger change nothing. Clearing _waitLeave here ends the "must step out first" state
        /// that Arm sets for a player already inside.
        /// </summary>
        private void OnTriggerExit(Collider other)
        {
            var p = other.GetComponent<Player>();
            if (p != null && p == Player.m_localPlayer)
            {
                _inside = false;
                _waitLeave = false;
                BlockEnter = false;
                s_graceOn = false;
                // The server request is sent only while the piece still has a ZDO; after the view
                // is gone the flags are still reset locally.
                if (Zdo() != null) AskServer(9, 1L);
            }
        }

        /// <summary>
        /// Returns null when the net view is missing or no longer valid; every caller treats null
        /// as "nothing stored yet" and falls back to defaults.
        /// </summary>
        private ZDO Zdo()
        {
            if (_view == null || !_view.IsValid()) return null;
            return _view.GetZDO();
        }

        /// <summary>
        /// Reads the bridge id from the ZDO, where 0 means none, caches it in _bridge and registers
        /// it with the shared map rules. The Open check makes repeated calls register a bridge only
        /// once per id.
        /// </summary>
        private void RememberBridge()
        {
            ZDO z = Zdo();
            if (z == null) return;
            long b = z.GetLong(KBridge, 0);
            if (b == 0) return;
            _bridge = b;
            if (MagiaBifrostMapRules.Shared.Open.Contains(b)) return;
            MagiaBifrostMapRules.Shared.OpenBridge(
                b,
                (long)z.GetFloat(KUntil, 0f),
                z.GetInt("mr_bf_ax", 0), z.GetInt("mr_bf_az", 0),
                z.GetInt("mr_bf_bx", 0), z.GetInt("mr_bf_bz", 0));
        }

        /// <summary>
        /// Open only while the ready flag is set and network time is strictly before the stored
        /// expiry. With until = 100, a time of 99.5 is open and 100.0 is closed. Without a ZNet
        /// instance the answer is always closed.
        /// </summary>
        private bool OpenNow()
        {
            ZDO z = Zdo();
            return z != null
                && z.GetInt(KReady, 0) != 0
                && ZNet.instance != null
                && (float)ZNet.instance.GetTimeSeconds() < z.GetFloat(KUntil, 0f);
        }

        /// <summary>
        /// Writes the open state into the ZDO; a null target is stored as an empty string so
        /// readers never see null. A player already inside the trigger must leave before entry
        /// counts, hence _waitLeave.
        /// </summary>
        private void Arm(float until, string target)
        {
            ZDO z = Zdo();
            if (z == null) return;
            z.Set(KReady, 1);
            z.Set(KUntil, until);
            z.Set(KTarget, target ?? "");
            if (_inside) _waitLeave = true;
        }

        /// <summary>
        /// The ZDO uid as text, or an empty string when the piece has no ZDO; Other and Find
        /// compare pieces by this string.
        /// </summary>
        private string Id() { ZDO z = Zdo(); return z != null ? z.m_uid.ToString() : ""; }

        /// <summary>
        /// Returns the first live piece, in Live list order, that is not this one, has a ZDO with a
        /// different id, and whose ZDO HasChargeForRing accepts. Returns null when none qualifies.
        /// </summary>
        private MagiaBifrostPiece Other()
        {
            string id = Id();
            for (int i = 0; i < Live.Count; i++)
            {
                MagiaBifrostPiece b = Live[i];
                if (b == null || b == this) continue;
                ZDO z = b.Zdo();
                if (z == null) continue;
                if (b.Id() == id) continue;
                if (MagiaBifrostPedestalPiece.HasChargeForRing(z)) return b;
            }
            return null;
        }

        /// <summary>
        /// Linear search over Live by id string; the first match wins.
        /// </summary>
        private static MagiaBifrostPiece Find(string id)
        {
            for (int i = 0; i < Live.Count; i++)
                if (Live[i] != null && Live[i].Id() == id) return Live[i];
            return null;
        }

        private static void Say(Player player, string text)
        {
            if (player != null) player.Message(MessageHud.MessageType.Center, text);
        }

        /// <summary>
        /// Measures the radial width of the ring in the XZ plane: vertices referenced by Ring are
        /// marked first, then the smallest and largest distance from the Y axis are kept. With ring
        /// radii between 1.2 and 1.5 the result is 0.3.
        /// </summary>
        private static float Band(MagiaBifrostMesh.Baked b)
        {
            float lo = float.MaxValue, hi = float.MinValue;
            bool[] inRing = new bool[b.Px.Length];
            for (int i = 0; i < b.Ring.Length; i++) inRing[b.Ring[i]] = true;
            for (int i = 0; i < b.Px.Length; i++)
            {
                if (!inRing[i]) continue;
                float r = Mathf.Sqrt(b.Px[i] * b.Px[i] + b.Pz[i] * b.Pz[i]);
                if (r < lo) lo = r;
                if (r > hi) hi = r;
            }
            return hi - lo;
        }

        /// <summary>
        /// Builds a Unity mesh from only the vertices that Ring references, renumbered in order of
        /// first use, with Ring read as a flat triangle list. For example, Ring [5,2,5,9] gives
        /// remap 5→0, 2→1, 9→2 and triangles [0,1,0,2]. UInt32 indices allow more than 65535
        /// vertices.
        /// </summary>
        private static Mesh MeshOf(MagiaBifrostMesh.Baked b)
        {
            Mesh m = new Mesh();
            m.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;

            int nOld = b.Px != null ? b.Px.Length : 0;
            int nTri = b.Ring != null ? b.Ring.Length : 0;

            int[] remap = new int[nOld];
            for (int i = 0; i < nOld; i++) remap[i] = -1;
            int[] tri = new int[nTri];
            int count = 0;
            for (int t = 0; t < nTri; t++)
            {
                int oldIdx = b.Ring[t];
                // An out-of-range source index is written as vertex 0 rather than dropped, so the
                // triangle array keeps its length and stays a multiple of three.
                if (oldIdx < 0 || oldIdx >= nOld)
                {
                    tri[t] = 0;
                    continue;
                }
                if (remap[oldIdx] < 0) remap[oldIdx] = count++;
                tri[t] = remap[oldIdx];
            }

            Vector3[] v = new Vector3[count];
            Vector3[] nn = new Vector3[count];
            Vector2[] uv = new Vector2[count];
            Color32[] cc = new Color32[count];
            // Per-vertex colour is used only when Cr has one entry per position; otherwise every
            // vertex starts white. Metal (Mr) defaults to 0 by the same length test.
            bool hasCr = b.Cr != null && b.Cr.Length == (b.Px != null ? b.Px.Length : 0);
            bool hasMr = b.Mr != null && b.Mr.Length == (b.Px != null ? b.Px.Length : 0);
            for (int i = 0; i < nOld; i++)
            {
                int ni = remap[i];
                if (ni < 0) continue;
                v[ni] = new Vector3(b.Px[i], b.Py[i], b.Pz[i]);
                nn[ni] = new Vector3(b.Nx[i], b.Ny[i], b.Nz[i]);
                uv[ni] = new Vector2(b.U[i], b.V[i]);
                float cr = hasCr ? b.Cr[i] : 1f;
                float cg = hasCr ? b.Cg[i] : 1f;
                float cb = hasCr ? b.Cb[i] : 1f;
                float ca = hasCr ? b.Ca[i] : 1f;
                float mr = hasMr ? b.Mr[i] : 0f;
                float rr, rg, rb, ra;
                MagiaBifrostVisualRules.VertexTint(cr, cg, cb, ca, mr,
                    out rr, out rg, out rb, out ra);
                // VertexTint output is scaled to 0–255, rounded and clamped; e.g. 1.2 becomes 306
                // and is clamped to 255.
                cc[ni] = new Color32(
                    (byte)Mathf.Clamp(Mathf.RoundToInt(rr * 255f), 0, 255),
                    (byte)Mathf.Clamp(Mathf.RoundToInt(rg * 255f), 0, 255),
                    (byte)Mathf.Clamp(Mathf.RoundToInt(rb * 255f), 0, 255),
                    (byte)Mathf.Clamp(Mathf.RoundToInt(ra * 255f), 0, 255));
            }

            m.vertices = v;
            m.normals = nn;
            m.uv = uv;
            m.colors32 = cc;
            m.subMeshCount = 1;
            m.SetTriangles(tri, 0);
            m.RecalculateBounds();
            // A tangent failure is logged and the mesh is still returned, without tangents.
            try
            {
                m.RecalculateTangents();
            }
            catch (Exception e)
            {
                MagiaLog.Site("Bifrost.Mesh.Tangents", e);
            }
            if (MagiaRunicznaPlugin.Log != null)
                MagiaRunicznaPlugin.Log.LogInfo("Bifrost 4138: sam pierscien, wierzcholki=" + count + " trojkaty=" + (tri.Length / 3));
            if (MagiaRunicznaPlugin.Log != null)
                MagiaRunicznaPlugin.Log.LogInfo("Bifrost.Diag MeshOf COLOR_0=" + b.Color0Verts + " COLOR_1=" + b.Color1Verts + " goldVerts=" + b.GoldVerts + " verts=" + v.Length);
            return m;
        }

        /// <summary>
        /// Borrows hit, destroy, switch and place effects from the stone_pillar prefab, or
        /// piece_stonefloor if that is absent. Only effects the donor actually has are copied, so
        /// the piece keeps its own where the donor's are null.
        /// </summary>
        private static void CopyStoneWearEffects(WearNTear wnt, Piece piece)
        {
            if (wnt == null || PrefabManager.Instance == null) return;
            GameObject src = PrefabManager.Instance.GetPrefab("stone_pillar");
            if (src == null) src = PrefabManager.Instance.GetPrefab("piece_stonefloor");
            if (src == null) return;
            WearNTear srcWnt = src.GetComponent<WearNTear>();
            Piece srcPiece = src.GetComponent<Piece>();
            if (srcWnt != null)
            {
                if (srcWnt.m_hitEffect != null) wnt.m_hitEffect = srcWnt.m_hitEffect;
                if (srcWnt.m_destroyedEffect != null) wnt.m_destroyedEffect = srcWnt.m_destroyedEffect;
                if (srcWnt.m_switchEffect != null) wnt.m_switchEffect = srcWnt.m_switchEffect;
            }
            if (srcPiece != null && piece != null && srcPiece.m_placeEffect != null)
                piece.m_placeEffect = srcPiece.m_placeEffect;
        }

        /// <summary>
        /// Makes a new material on every call. It clones the first Custom/Piece material with a
        /// main texture found on the donor wood prefabs. If there is none, or its shader is
        /// unsupported, it uses the first of VertexLit, Diffuse or Sprites/Default that is found.
        /// The texture prefix, metal, smoothness and emission all depend on ring, which selects the
        /// ring look over the column look.
        /// </summary>
        internal static Material Standard(bool ring)
        {
            Material wood = null;
            string[] donors = { "woodwall", "wood_wall_half", "wood_floor", "wood_beam", "piece_chest_wood" };
            for (int d = 0; d < donors.Length && wood == null; d++)
            {
                GameObject prefab = null;
                // A lookup that throws is logged and treated like a missing donor, so the loop
                // moves on to the next name.
                try { prefab = PrefabManager.Instance.GetPrefab(donors[d]); }
                catch (Exception e) { MagiaLog.Site("Bifrost.Material.Prefab", e); }
                if (prefab == null) continue;
                foreach (MeshRenderer mr in prefab.GetComponentsInChildren<MeshRenderer>(true))
                {
                    if (mr == null) continue;
                    Material m = mr.sharedMaterial;
                    if (m == null || m.shader == null || m.shader.name != "Custom/Piece" || m.mainTexture == null)
                        continue;
                    wood = m;
                    break;
                }
            }

            Material result = null;
            if (wood != null)
            {
                result = new Material(wood);
                // MaterialSource880 records which path produced the material.
                MaterialSource880 = "kopia Custom/Piece";
            }
            if (result == null || result.shader == null || !result.shader.isSupported)
            {
                Shader s = Shader.Find("Legacy Shaders/VertexLit")
                           ?? Shader.Find("Diffuse")
                           ?? Shader.Find("Sprites/Default");
                result = new Material(s);
                MaterialSource880 = s != null ? s.name : "?";
            }
            MagiaPieceRipple937.Zero(result);

            string pfx = ring
                ? "MagiaRuniczna.Bifrost.pierscien."
                : "MagiaRuniczna.Bifrost.walec.";
            Texture2D albedo = MagiaPillar.LoadTexture(pfx + "albedo.png", false, true, true);
            Texture2D normal = MagiaPillar.LoadTexture(pfx + "normal.png", true, true, true);
            // The normal map is packed before upload; the order matters because UploadGpu pushes
            // the current pixels.
            if (normal != null) { MagiaPillar.PackNormal(normal); MagiaPillar.UploadGpu(normal); }
            if (albedo != null)
            {
                Texture2D raw = albedo;
                string fillReason;
                // Opaque may return a new texture; the original is destroyed only in that case, so
                // the texture bound to _MainTex is never the one destroyed.
                albedo = MagiaPillar.Opaque(raw, 1.0f, out fillReason);
                if (raw != albedo) UnityEngine.Object.Destroy(raw);
                MagiaPillar.UploadGpu(albedo);
                result.SetTexture("_MainTex", albedo);
                result.mainTextureScale = Vector2.one;
                result.mainTextureOffset = Vector2.zero;
            }
            if (normal != null && result.HasProperty("_BumpMap"))
            {
                result.SetTexture("_BumpMap", normal);
                result.EnableKeyword("_NORMALMAP");
            }

            float metal = ring ? 0.85f : 0.0f;
            float smooth = ring ? 0.62f : 0.12f;
            if (result.HasProperty("_Metallic")) result.SetFloat("_Metallic", metal);
            if (result.HasProperty("_Glossiness")) result.SetFloat("_Glossiness", smooth);
            if (result.HasProperty("_BumpScale")) result.SetFloat("_BumpScale", 0.08f);
            if (result.HasProperty("_Color")) result.SetColor("_Color", Color.white);
            // A cutoff of 0 keeps alpha-tested shaders from discarding any pixel. The noise and
            // moss textures are cleared so the donor's overlays do not show on the new surface.
            if (result.HasProperty("_Cutoff")) result.SetFloat("_Cutoff", 0f);
            if (result.HasProperty("_OffsetNoise")) result.SetTexture("_OffsetNoise", null);
            if (result.HasProperty("_MossTex")) result.SetTexture("_MossTex", null);

            if (ring)
            {
                float r, g, b2, ix;
                MagiaBifrostVisualRules.RingEmission(out r, out g, out b2, out ix);
                Color emCol = new Color(r * ix, g * ix, b2 * ix, 1.0f);
                Texture2D emis = MagiaPillar.LoadTexture(pfx + "emisja.png", false, true, true);
                // With an emission texture the colour comes from ix alone, in a fixed warm ratio
                // of 1.35 : 1.05 : 0.55. Without one, the RingEmission RGB scaled by ix is used
                // and any donor emission map is cleared.
                if (emis != null)
                {
                    MagiaPillar.UploadGpu(emis);
                    if (result.HasProperty("_EmissionMap")) result.SetTexture("_EmissionMap", emis);
                    emCol = new Color(ix * 1.35f, ix * 1.05f, ix * 0.55f, 1.0f);
                }
                else if (result.HasProperty("_EmissionMap")) result.SetTexture("_EmissionMap", null);
                if (result.HasProperty("_EmissionColor")) result.SetColor("_EmissionColor", emCol);
                result.EnableKeyword("_EMISSION");
                try
                {
                    var kw = new List<string>();
                    if (normal != null) kw.Add("_NORMALMAP");
                    kw.Add("_EMISSION");
                    // The keyword list is replaced outright, which removes any keywords inherited
                    // from the cloned donor material.
                    result.shaderKeywords = kw.ToArray();
                }
                catch (Exception e) { MagiaLog.Site("Bifrost.Material.Keywords", e); }
                if (MagiaRunicznaPlugin.Log != null)
                    MagiaRunicznaPlugin.Log.LogInfo("Bifrost.Diag Standard ring metallic=" + metal +
                        " emission=" + emCol + " emitMap=" + (emis != null) +
                        " keywords=" + string.Join(",", result.shaderKeywords ?? new string[0]));
            }
            else
            {
                // Column material: emission is fully off, black colour, no map, no keyword, and
                // only _NORMALMAP kept when a normal map loaded.
                if (result.HasProperty("_EmissionMap")) result.SetTexture("_EmissionMap", null);
                if (result.HasProperty("_EmissionColor")) result.SetColor("_EmissionColor", Color.black);
                result.DisableKeyword("_EMISSION");
                try { result.shaderKeywords = normal != null ? new[] { "_NORMALMAP" } : new string[0]; }
                catch (Exception e) { MagiaLog.Site("Bifrost.Material.Keywords", e); }
            }

            // 2000 is Unity's Geometry queue, so the piece draws as an ordinary opaque object.
            result.renderQueue = 2000;
            return result;
        }

        /// <summary>
        /// Builds a one-line diagnostic of shader, keywords, cutoff, texture, renderer counts,
        /// bounds, scale, layer and solid collider count. Any exception yields the fixed text "dump
        /// blad." instead of propagating.
        /// </summary>
        private static string DumpVisual883(GameObject body, MeshRenderer rend, MeshFilter filter)
        {
            try
            {
                Material m = rend != null && rend.sharedMaterials != null && rend.sharedMaterials.Length > 0
                    ? rend.sharedMaterials[0] : null;
                string shader = m != null && m.shader != null ? m.shader.name : "?";
                string kw = "?";
                try { kw = m != null && m.shaderKeywords != null ? String.Join(",", m.shaderKeywords) : ""; }
                catch (Exception e) { MagiaLog.Site("MagiaBifrostPiece#L3654", e); kw = "?"; }
                string cut = (m != null && m.HasProperty("_Cutoff")) ? m.GetFloat("_Cutoff").ToString("0.###") : "-";
                string tex = m != null && m.mainTexture != null ? m.mainTexture.name : "null";
                int rends = 0, rendsOn = 0;
                if (body != null)
                    foreach (MeshRenderer r in body.GetComponentsInChildren<MeshRenderer>(true))
                    { rends++; if (r != null && r.enabled) rendsOn++; }
                Mesh mesh = filter != null ? filter.sharedMesh : null;
                string bounds = mesh != null ? mesh.bounds.size.ToString("F2") : "?";
                Vector3 scale = body != null ? body.transform.lossyScale : Vector3.one;
                int layer = body != null ? body.layer : -1;
                string layerName = layer >= 0 ? LayerMask.LayerToName(layer) : "?";
                int colls = 0;
                // Counts only colliders that could block: enabled, not triggers, and not
                // non-convex mesh colliders.
                if (body != null)
                    foreach (Collider c in body.GetComponentsInChildren<Collider>(true))
                        if (c != null && !c.isTrigger && c.enabled
                            && !(c is MeshCollider mc && !mc.convex)) colls++;
                return "shader=" + shader + " slowa=[" + kw + "] _Cutoff=" + cut +
                       " _MainTex=" + tex + " rendererow=" + rends + " wlaczonych=" + rendsOn +
                       " granice=" + bounds + " lossyScale=" + scale.ToString("F3") +
                       " warstwa=" + layer + "/" + layerName +
                       " stopkaKoliderow=" + colls + ".";
            }
            catch (Exception e) { MagiaLog.Site("Bifrost.DumpVisual", e); return "dump blad."; }
        }

        /// <summary>
        /// Creates the "tecza" child holding GlowBands ribbons and a point light. An existing child
        /// of that name is destroyed immediately first, so repeated calls do not stack duplicates.
        /// </summary>
        private GameObject MakeGlow(Transform root)
        {
            Transform old = root.Find("tecza");
            if (old != null) UnityEngine.Object.DestroyImmediate(old.gameObject);

            GameObject parent = new GameObject("tecza");
            parent.transform.SetParent(root, false);

            _glow = new Mesh[GlowBands];
            for (int i = 0; i < _glow.Length; i++)
            {
                GameObject band = new GameObject("wstega");
                band.transform.SetParent(parent.transform, false);
                MeshFilter f = band.AddComponent<MeshFilter>();
                MeshRenderer r = band.AddComponent<MeshRenderer>();

                // Each ribbon mesh is sized once here and Wave later only rewrites positions and
                // colours; the triangle list from RibbonTriangles never changes.
                Mesh m = new Mesh();
                // drobny bufor, 16 bitow wystarcza
                m.indexFormat = UnityEngine.Rendering.IndexFormat.UInt16;
                const int n = GlowCols * (GlowSegs + 1);
                m.vertices = new Vector3[n];
                m.colors = new Color[n];
                m.uv = new Vector2[n];
                m.triangles = RibbonTriangles();
                f.sharedMesh = m;
                _glow[i] = m;

                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                r.receiveShadows = false;

                Material mat = MagiaWorldFx.VertexColored(Color.white);
                // Without a material the renderer is switched off rather than drawing with a
                // missing material.
                if (mat != null) r.sharedMaterial = mat;
                else r.enabled = false;
            }

            // Fills the ribbons once so they have valid positions and bounds before the first
            // animated update.
            Wave(0.8f);

            GameObject lightObj = new GameObject("swiatlo");
            lightObj.transform.SetParent(parent.transform, false);
            lightObj.transform.localPosition = new Vector3(0f, 1.0f, 0f);
            Light light = lightObj.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = Color.white;
            light.intensity = 0.6f;
            light.range = 3.5f;
            light.shadows = LightShadows.None;
            MagiaGraphics.Track(light);
            // The light is created at 0.6 and handed to MagiaGraphics.Track, then set to
            // GlowIntensity, so it ends at 0.22.
            light.intensity = GlowIntensity;

            parent.SetActive(true);
            if (MagiaRunicznaPlugin.Log != null)
                MagiaRunicznaPlugin.Log.LogInfo(
                    "Bifrost.Diag MakeGlow ribbons=" + _glow.Length + " light=" + light.intensity +
                    " active=" + parent.activeSelf);
            return parent;
        }

        private void Wave(float time) { Wave(time, 1f); }
        /// <summary>
        /// Recomputes every ribbon vertex from MagiaBifrostGlowRules.Point using the glow radius,
        /// ribbon index, position along (a = col/35), position across (jj = j/7), time and height
        /// scale. For col = 2, j = 3 this gives idx = 19, a ≈ 0.057 and jj ≈ 0.429. Nothing happens
        /// until MakeGlow has created _glow.
        /// </summary>
        private void Wave(float time, float heightScale)
        {
            if (_glow == null) return;

            int n = GlowCols * (GlowSegs + 1);
            // The scratch arrays are shared by all ribbons and reallocated only if the grid size
            // changes. Reuse works because each assignment to Mesh.vertices or Mesh.colors copies
            // the array into the mesh.
            if (_waveV == null || _waveV.Length != n)
            {
                _waveV = new Vector3[n];
                _waveC = new Color[n];
            }
            Vector3[] v = _waveV;
            Color[] c = _waveC;

            for (int b = 0; b < _glow.Length; b++)
            {
                for (int col = 0; col <= GlowSegs; col++)
                {
                    float a = col / (float)GlowSegs;
                    for (int j = 0; j < GlowCols; j++)
                    {
                        float jj = j / (float)(GlowCols - 1);
                        int idx = col * GlowCols + j;
                        float vx, vy, vz, cr, cg, cb, ca;
                        MagiaBifrostGlowRules.Point(_glowRadius, b, a, jj, time, heightScale,
                            out vx, out vy, out vz, out cr, out cg, out cb, out ca);
                        v[idx] = new Vector3(vx, vy, vz);
                        c[idx] = new Color(cr, cg, cb, ca);
                    }
                }
                _glow[b].vertices = v;
                _glow[b].colors = c;
                _glow[b].RecalculateBounds();
            }
        }

        /// <summary>
        /// Index list for the ribbon grid: every cell between column col and col+1 and rows j and
        /// j+1 becomes two triangles, giving 35 × 7 × 6 = 1470 indices. The first cell is a=0, b=1,
        /// cc=8, d=9, giving (0,1,8) and (1,9,8).
        /// </summary>
        private static int[] RibbonTriangles()
        {
            int cols = GlowCols;
            int[] t = new int[GlowSegs * (cols - 1) * 6];
            int k = 0;
            for (int col = 0; col < GlowSegs; col++)
            {
                for (int j = 0; j < cols - 1; j++)
                {
                    int a = col * cols + j;
                    int b = a + 1;
                    int cc = (col + 1) * cols + j;
                    int d = cc + 1;
                    t[k++] = a; t[k++] = b; t[k++] = cc;
                    t[k++] = b; t[k++] = d; t[k++] = cc;
                }
            }
            return t;
        }

        /// <summary>
        /// The tick calls at the top and the per-piece TryJump run on every call, whatever the
        /// feature setting. A change of ZNet instance, including to or from null, marks a new
        /// session and resets all static waits, flags, windows, scan state and per-piece travel
        /// flags. The server-only work and reconciliation are skipped while the feature is disabled
        /// and are throttled to every 0.25 s of game time.
        /// </summary>
        internal static void ServerPulse()
        {
            if (ZNet.instance != null) MagiaPassageTimerGui.Ensure();
            TickTravel();
            TickWindowStatic();
            MagiaBifrostTempPassage.Tick();
            MagiaPassageEssence936.Tick();
            MagiaBifrostTravelFx.Tick();
            EnsureServerRpc();

            ZNet net = ZNet.instance;
            if (s_seen != net)
            {
                s_seen = net;
                Waits.Clear();
                PaySent.Clear();
                s_seq = 0L;
                MagiaBifrostMapRules.Shared.Wipe();
                MagiaBifrostMapView.EndChoose(false);
                BlockEnter = false;
                s_grace = 0f;
                s_graceOn = false;
                s_travel = false;
                s_snap = false;
                s_blockAt = 0f;
                s_windowLive = false;
                s_winTravel = false;
                s_winWaitLeave = false;
                s_travelWinId = 0L;
                MagiaBifrostWindows.Wipe();
                ClearEss936Session();
                for (int i = 0; i < Live.Count; i++)
                {
                    MagiaBifrostPiece p = Live[i];
                    if (p == null) continue;
                    p._travelActive = false;
                    p._pendJump = false;
                }
                ClearFar();
                s_synced = false;
                s_devices.Clear();
                s_scanIndex = 0;
                if (s_scanBuf != null) s_scanBuf.Clear();
                ApplyHammerGate();
            }

            for (int i = 0; i < Live.Count; i++)
                if (Live[i] != null) Live[i].TryJump();
            ApplyHammerGate();

            if (MagiaBifrostBoot.EnabledCfg != null && !MagiaBifrostBoot.EnabledCfg.Value) return;
            if (Time.time < s_pulse) return;
            s_pulse = Time.time + 0.25f;

            // Owner ticks, device scans and commit retries run only on the server; RetryCommits
            // relies on this check for its non-null ZNet.instance.
            if (net != null && net.IsServer())
            {
                TickOwners();
                if (Time.time >= s_scan) RefreshDevices();
                RetryCommits();
            }
            ReconcileLocal();
        }

        /// <summary>
        /// Adds a uid to the known-device list once; the linear scan prevents duplicates.
        /// </summary>
        private static void NoteDevice(ZDO z)
        {
            if (z == null) return;
            for (int i = 0; i < s_devices.Count; i++)
                if (s_devices[i] == z.m_uid) return;
            s_devices.Add(z.m_uid);
        }

        private static void DropDevice(ZDO z)
        {
            if (z == null) return;
            s_devices.Remove(z.m_uid);
        }

        /// <summary>
        /// Advances the ZDOMan prefab scan by at most 8 batches per call, keeping s_scanIndex and
        /// s_scanBuf between calls. Only when the scan finishes is s_devices replaced with the
        /// deduplicated uids found; the buffer and index are then reset and the next full scan is
        /// due 5 s later. Uids added by NoteDevice but not found by the scan drop out at that
        /// point.
        /// </summary>
        private static void RefreshDevices()
        {
            if (ZDOMan.instance == null) return;
            if (s_scanBuf == null) s_scanBuf = new List<ZDO>();

            bool done = false;
            // maks 8 paczek za przejscie
            try { for (int pass = 0; pass < 8 && !done; pass++)
                    done = ZDOMan.instance.GetAllZDOsWithPrefabIterative(PrefabName,
                        s_scanBuf, ref s_scanIndex); }
            catch (Exception e) { MagiaLog.Site("Bifrost.Spis", e); s_scan = Time.time + 5f; return; }
            // An unfinished scan is scheduled again at once, so the next throttled pulse continues
            // from the saved index.
            if (!done) { s_scan = Time.time; return; }

            s_devices.Clear();
            for (int i = 0; i < s_scanBuf.Count; i++)
            {
                ZDO z = s_scanBuf[i];
                if (z == null) continue;
                bool have = false;
                for (int k = 0; k < s_devices.Count; k++)
                    if (s_devices[k] == z.m_uid) { have = true; break; }
                if (!have) s_devices.Add(z.m_uid);
            }
            s_scanBuf.Clear();
            s_scanIndex = 0;
            s_scan = Time.time + 5f;
        }

        internal static void FillKnownRings(List<ZDO> into)
        {
            FillKnown(into);
        }

        /// <summary>
        /// Appends, without clearing the caller's list, the ZDOs of every known uid that ZDOMan
        /// still holds. It first advances a scan that is in progress or due. ZDOs already gathered
        /// by a scan that has not finished are appended too, unless their uid is already in the
        /// list.
        /// </summary>
        private static void FillKnown(List<ZDO> into)
        {
            if (into == null || ZDOMan.instance == null) return;
            if (s_scanIndex != 0 || (s_scanBuf != null && s_scanBuf.Count > 0) ||
                Time.time >= s_scan)
                RefreshDevices();

            for (int i = 0; i < s_devices.Count; i++)
            {
                ZDO z = ZDOMan.instance.GetZDO(s_devices[i]);
                if (z != null) into.Add(z);
            }

            if (s_scanBuf == null) return;
            for (int i = 0; i < s_scanBuf.Count; i++)
            {
                ZDO z = s_scanBuf[i];
                if (z == null) continue;
                bool have = false;
                for (int k = 0; k < into.Count; k++)
                    if (into[k] != null && into[k].m_uid == z.m_uid) { have = true; break; }
                if (!have) into.Add(z);
            }
        }

        /// <summary>
        /// Walks the device list backwards so RemoveAt does not skip entries; uids whose ZDO no
        /// longer exists are dropped. A held device is committed again while its window is open,
        /// its owner is busy or the hold is less than 4 s stale. A stale hold is cleared directly
        /// when this peer can write the ZDO. Otherwise the owner is asked, with AlreadyAsked
        /// limiting that to one request per device and holder.
        /// </summary>
        private static void RetryCommits()
        {
            if (ZDOMan.instance == null) return;
            float t = (float)ZNet.instance.GetTimeSeconds();
            for (int i = s_devices.Count - 1; i >= 0; i--)
            {
                ZDO z = ZDOMan.instance.GetZDO(s_devices[i]);
                if (z == null) { s_devices.RemoveAt(i); continue; }

                long holder = z.GetLong(KHold, 0);
                if (holder == 0) continue;

                bool active = z.GetInt(KReady, 0) != 0 && t < z.GetFloat(KUntil, 0f);
                if (active || OwnerBusy(z.m_uid, holder) ||
                    !MagiaBifrostAuthRules.HoldStale(z.GetFloat(KHoldUntil, 0f), t, 4f))
                {
                    ServerCommit(z, holder);
                    continue;
                }

                if (CanWrite(z)) { z.Set(KHold, 0L); continue; }
                if (AlreadyAsked(z.m_uid, 14, holder)) continue;
                AskOwner(z, z.GetLong(KReplyTo, 0L), 14, holder, 0f, 0L, 0L, 0L);
            }
        }

        /// <summary>
        /// Marks the client as synced, which HammerAllowed needs on non-servers, and then updates
        /// the gate and the local player's piece lists.
        /// </summary>
        internal static void OnSynced()
        {
            s_synced = true;
            ApplyHammerGate();
            RefreshHammer();
        }

        /// <summary>
        /// Calls Player's internal recipe and piece-list refresh methods through reflection by
        /// name. A method that is not found is skipped and any exception is logged, so a failure
        /// leaves the lists as they were.
        /// </summary>
        private static void RefreshHammer()
        {
            try
            {
                Player p = Player.m_localPlayer;
                if (p == null) return;
                System.Reflection.MethodInfo a = AccessTools.Method(typeof(Player), "UpdateKnownRecipesList");
                System.Reflection.MethodInfo b = AccessTools.Method(typeof(Player), "UpdateAvailablePiecesList");
                if (a != null) a.Invoke(p, null);
                if (b != null) b.Invoke(p, null);
            }
            catch (Exception e) { MagiaLog.Site("Bifrost.MlotekLista", e); }
        }

        /// <summary>
        /// Needs a network session and the feature setting present and true. The server is then
        /// always allowed, while a client is allowed only after OnSynced.
        /// </summary>
        private static bool HammerAllowed()
        {
            if (ZNet.instance == null) return false;
            bool feature = MagiaBifrostBoot.EnabledCfg != null && MagiaBifrostBoot.EnabledCfg.Value;
            if (!feature) return false;
            if (ZNet.instance.IsServer()) return true;
            return s_synced;
        }
    }
}
