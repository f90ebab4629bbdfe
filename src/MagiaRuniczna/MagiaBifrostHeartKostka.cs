using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace MagiaRuniczna
{
    /// <summary>
    /// Serce Bifrost (v5.0): kostka z podanym meshem i materiałami —
    /// ciemna fioletowa RAMA (materiał 0) + fioletowe, przezroczyste ciało z atlasem run
    /// i złotą emisją (pozostałe materiały), a w środku mały złoty, świecący RDZEŃ.
    /// </summary>
    internal static class MagiaBifrostHeartKostka
    {
        /// <summary>
        /// Name of the child object BuildOn creates and replaces; LooksLikeV5 and the drift
        /// component look it up by this exact name.
        /// </summary>
        internal const string ChildName = "SerceKostka";

        // ── Kolory materiału główki serca (ciało/rama) — fiolet/mauve ────────
        internal static readonly Color BodyViolet  = new Color(0.50f, 0.20f, 0.82f, 0.88f); // ← ciało: głęboki fiolet/mauve
        internal static readonly Color FrameViolet = new Color(0.28f, 0.10f, 0.50f, 0.88f); // ← rama: indygo/granat
        internal static readonly Color Gold        = new Color(0.92f, 0.50f, 0.06f, 1.00f); // ← złoto runicznego rdzenia (#EB7F10)

        // ── Ikona i atlasy serca ─────────────────────────────────────────────
        internal const string IconResource = "MagiaRuniczna.Bifrost.serce.ikona.png";
        private static Texture2D s_goldAtlas;   // atlas run (główna tekstura materiałów run)
        private static Texture2D s_emitAtlas;   // atlas emisji run (mapa emisji)
        private static Sprite s_icon;

        /// <summary>
        /// Both atlases must be set; with either missing, rune materials keep their own texture or
        /// get no gold emission.
        /// </summary>
        internal static bool HasAtlases() => s_goldAtlas != null && s_emitAtlas != null;

        // ── Skala GŁÓWKI v5.0 ─────────────────────────────────────────────────
        internal const float ItemScale = 0.78f;

        // ── Rozmiary: kostka ciała i rdzeń (ułamek kostki) ───────────────────
        internal const float BodySize   = 0.36f;   // kostka rozmiar (współ. wewn.)
        /// <summary>
        /// The core's edge in the body's local units is CoreScale * BodySize = 0.4 * 0.36 = 0.144.
        /// </summary>
        internal const float CoreScale  = 0.4f;   // rdzeń względem kostki

        // ── Emisja: złote runy świecą ────────────────────────────────────────
        internal const float RuneEmitStrength = 0.55f; // ← moc złotej emisji na materiałach run
        internal const float CoreEmitStrength = 0.4f;

        /// <summary>
        /// Only the body and frame materials go to the transparent queue; the gold core stays
        /// opaque.
        /// </summary>
        internal const bool BodyUsesFade = true; // ← główka: przezroczystość (ale NIE całej rzeczy)

        /// <summary>Podpina atlasy serca (run i emisji); wartości null nie nadpisują już ustawionych.</summary>
        internal static void InitAtlases(Texture2D gold, Texture2D emit)
        {
            // A null argument keeps the atlas already set, so a partial later call cannot clear a
            // working atlas.
            if (gold != null) s_goldAtlas = gold;
            if (emit != null) s_emitAtlas = emit;
        }

        /// <summary>
        /// Buduje GŁÓWKĘ SERCA pod <paramref name="parent"/> (zastępując poprzednią):
        /// stylizuje materiały, tworzy mesh z podanymi materiałami, dodaje złoty rdzeń
        /// i opcjonalnie drift koloru.
        /// </summary>
        internal static GameObject BuildOn(Transform parent, float scale, Mesh mesh, Material[] mats, bool drift)
        {
            // Without a parent or mesh nothing is built and null is returned; callers must handle
            // that.
            if (parent == null || mesh == null) return null;
            var prev = parent.Find(ChildName);
            // DestroyImmediate removes the old child at once, so the Find calls later in this
            // build see only the new one and never a copy waiting for end-of-frame destruction.
            if (prev != null) UnityEngine.Object.DestroyImmediate(prev.gameObject);
            // The passed materials are changed in place, so every other renderer sharing them
            // changes too.
            if (mats != null) StyleMaterials(mats);
            var go = new GameObject(ChildName) { layer = parent.gameObject.layer };
            go.transform.SetParent(parent, false);
            go.transform.localPosition = Vector3.zero;
            go.transform.localRotation = Quaternion.identity;
            go.transform.localScale = Vector3.one * scale;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var rend = go.AddComponent<MeshRenderer>();
            rend.sharedMaterials = mats;
            rend.shadowCastingMode = ShadowCastingMode.Off; rend.receiveShadows = false;
            // The core must exist before the drift binds, because Bind looks up the core child
            // only once.
            AddGoldCore(go, mesh);
            if (drift) go.AddComponent<MagiaBifrostHeartDrift>().Bind(rend);
            return go;
        }

        /// <summary>Złoty rdzeń: mała, nieprzezroczysta, świecąca kostka w środku serca, bez kolidera i cieni.</summary>
        private static void AddGoldCore(GameObject host, Mesh mesh)
        {
            if (host == null) return;
            var core = GameObject.CreatePrimitive(PrimitiveType.Cube);
            core.name = CoreName;
            core.layer = host.layer;
            core.transform.SetParent(host.transform, false);
            core.transform.localPosition = Vector3.zero;
            core.transform.localRotation = Quaternion.identity;
            // Size is relative to the host, so the body scale passed to BuildOn also scales the
            // core.
            core.transform.localScale = Vector3.one * (CoreScale * BodySize);
            var col = core.GetComponent<Collider>();
            // The primitive's collider is removed so the core cannot block or catch hits inside
            // the heart.
            if (col != null) UnityEngine.Object.Destroy(col);
            var cr = core.GetComponent<MeshRenderer>();
            if (cr != null)
            {
                cr.sharedMaterial = CoreMaterial();
                cr.shadowCastingMode = ShadowCastingMode.Off; cr.receiveShadows = false;
            }
        }

        /// <summary>
        /// Slot 0 is always the frame with no emission; every later slot is treated as a rune
        /// material.
        /// </summary>
        internal static void StyleMaterials(Material[] mats)
        {
            if (mats == null) return;
            if (mats.Length > 0 && mats[0] != null)
                StyleBody(mats[0], FrameViolet, transmissionish: 0.22f, emitStrength: 0);
            for (int i = 1; i < mats.Length; i++)
            {
                if (mats[i] == null) continue;
                // Materiał run: RuneEmitStrength (złota emisja run).
                StyleBody(mats[i], BodyViolet, transmissionish: 0.34f, emitStrength: RuneEmitStrength, runes: true);
            }
        }

        /// <summary>Jedna materiałowa sekcja serca: Standard w trybie Transparent (alfa-blend),
        /// kolor ciała, dla run atlas jako główna tekstura i złota emisja z mapą emisji.</summary>
        private static void StyleBody(Material m, Color body, float transmissionish, float emitStrength, bool runes = false)
        {
            if (m == null) return;
            var std = Shader.Find("Standard");
            if (std != null) m.shader = std;
            m.SetColor("_Color", body);
            if (runes && s_goldAtlas != null)
            {
                m.mainTexture = s_goldAtlas;
                if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", s_goldAtlas);
            }
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0.05f);
            if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", 0.72f);
            if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", 0.72f);
            if (std != null)
            {
                // Standard w trybie Transparent (alfa-blend).
                m.SetFloat("_Mode", 2);
                m.SetOverrideTag("RenderType", "Transparent");
                m.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
                m.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                // Depth writes stay on even in alpha blending, so overlapping transparent faces
                // can hide each other depending on draw order.
                m.SetInt("_ZWrite", 1);
                m.DisableKeyword("_ALPHATEST_ON"); m.EnableKeyword("_ALPHABLEND_ON"); m.DisableKeyword("_ALPHAPREMULTIPLY_ON");
                // 3000 is the start of Unity's Transparent queue, so these materials draw after
                // opaque geometry such as the core.
                m.renderQueue = 3000;
                if (m.HasProperty("_Cutoff")) m.SetFloat("_Cutoff", 0.1f);
            }
            // Złoto świeci TYLKO na materiałach run; reszta bez emisji.
            if (runes && s_emitAtlas != null && emitStrength > 0)
            {
                // Gold scaled by 0.55 gives emission of about (0.51, 0.28, 0.03), with alpha 0.55
                // too.
                var e = Gold * emitStrength;
                if (m.HasProperty("_EmissionColor")) { m.EnableKeyword("_EMISSION"); m.SetColor("_EmissionColor", e); if (m.HasProperty("_EmissionMap")) m.SetTexture("_EmissionMap", s_emitAtlas); }
                if (m.HasProperty("_Emission")) m.SetColor("_Emission", e);
            }
            else
            {
                // Clearing emission here also strips any earlier glow when a material is restyled
                // as frame or while the atlas is missing.
                if (m.HasProperty("_EmissionColor")) { m.DisableKeyword("_EMISSION"); m.SetColor("_EmissionColor", Color.black); if (m.HasProperty("_EmissionMap")) m.SetTexture("_EmissionMap", null); }
                if (m.HasProperty("_Emission")) m.SetColor("_Emission", Color.black);
            }
        }

        // rdzeń: kontrast z violetem, prosty złoty self-glow.
        internal const string CoreName = "RdzenZlota";

        private static Material CoreMaterial()
        {
            // Each call makes a new material and a 1x1 texture, so every built core owns its own
            // pair.
            var m = new Material(Shader.Find("Standard") ?? Shader.Find("Legacy Shaders/VertexLit") ?? Shader.Find("Diffuse")) { name = "SerceRdzenZlota" };
            m.SetColor("_Color", Gold);
            var tex = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            tex.SetPixel(0, 0, Gold);
            tex.Apply();
            tex.wrapMode = TextureWrapMode.Clamp;
            m.mainTexture = tex;
            if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", tex);
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0.25f);
            if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", 0.45f);
            // Rdzeń zawsze świeci złotem.
            var em = Gold * CoreEmitStrength;
            // The core's emission uses no emission map, only the flat gold colour times 0.4.
            if (m.HasProperty("_EmissionColor")) { m.EnableKeyword("_EMISSION"); m.SetColor("_EmissionColor", em); }
            if (m.HasProperty("_Emission")) m.SetColor("_Emission", em);
            return m;
        }

        /// <summary>Czy serce pod <paramref name="root"/> jest już w wersji v5.0 (tekstura „Zloto” na materiale run + rdzeń).</summary>
        internal static bool LooksLikeV5(Transform root)
        {
            if (root == null) return false;
            var child = root.Find(ChildName);
            if (child == null) return false;
            var mr = child.GetComponent<MeshRenderer>();
            if (mr == null || mr.sharedMaterials == null || mr.sharedMaterials.Length < 2) return false;
            var mats = mr.sharedMaterials[1]; // materiał run
            if (mats == null) return false;
            var tex = mats.mainTexture;
            // The check relies on the rune atlas texture name containing "Zloto", ignoring case;
            // an atlas with another name always fails it.
            bool zaakceptowany = tex != null && tex.name.IndexOf("Zloto", StringComparison.OrdinalIgnoreCase) >= 0;
            bool hasRdzen = child.Find(CoreName) != null;
            return zaakceptowany && hasRdzen;
        }

        internal static Sprite IconSprite()
        {
            if (s_icon != null) return s_icon;
            try
            {
                // The loaded sprite is cached only on success; a null or failed load is retried on
                // the next call.
                var tg = MagiaPillar.LoadTexture(IconResource, false, true, false);
                if (tg == null) return null;
                s_icon = Sprite.Create(tg, new Rect(0, 0, tg.width, tg.height), new Vector2(0.5f, 0.5f));
                return s_icon;
            }
            catch (Exception ex) { MagiaLog.Site("Bifrost.Serce.Ikona", ex); return null; }
        }
    }
}
