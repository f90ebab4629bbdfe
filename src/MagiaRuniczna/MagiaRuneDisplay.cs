/*
 * Builds and caches the visuals for runes: a colour, glyph texture and icon per rune, one shared
 * transparent material per rune, and one shared quad mesh. FloatingGlyph puts these together into
 * a host object with a GlyphPivot child holding one quad renderer, driven by a RuneGlyphOrb. The
 * orb turns the pivot toward the view on a timer, and shows or hides its renderers on fade. Once
 * MakeUnique gives it its own material copy, the orb also retints each frame from urgency, a light
 * value and the empty-pool flag.
 */
using UnityEngine;

namespace MagiaRuniczna {
    public static class MagiaRuneDisplay {
        /// <summary>
        /// Falls back to white when GlyphColors is null or has no entry at the rune's index.
        /// </summary>
        public static Color GlyphColor(MagiaRuneId id) {
            int i = (byte)id;
            Color[] c = MagiaBookExtras.GlyphColors;
            return c != null && i >= 0 && i < c.Length ? c[i] : Color.white;
        }

        public static readonly Color EmptyTint = new Color(0.62f, 0.68f, 0.62f, 1f);

        public static Texture2D GlyphTexture(MagiaRuneId id) => MagiaRuneGlyphs.Texture(id);

        /// <summary>
        /// The icon file for rune index i is entry i plus ".icon.png"; both caches below are sized
        /// to match these 24 entries.
        /// </summary>
        static readonly string[] s_iconBase = {
            "RuneOfLight", "RuneOfCalming", "RuneOfDanceMacabre", "RuneOfShelter", "RuneOfHealing",
            "RuneOfIsaz",  "RuneOfJeran",   "RuneOfEihwaz",       "RuneOfKenaz",  "RuneOfRaidho",
            "RuneOfFehu",  "RuneOfTiwaz",   "RuneOfAnsuz",        "RuneOfAlgiz",  "RuneOfMannaz",
            "RuneOfUruz",  "RuneOfThurisaz","RuneOfNaudiz",       "RuneOfLaguz",  "RuneOfIngwaz",
            "RuneOfDagaz", "RuneOfGebo",   "RuneOfEhwaz",        "RuneOfPertho",
        };
        static readonly Texture2D[] s_icon = new Texture2D[24];
        static readonly Sprite[] s_iconSprite = new Sprite[24];

        /// <summary>
        /// Returns null for an index past the table.
        /// </summary>
        public static string IconResource(MagiaRuneId id) {
            int i = (byte)id;
            return i >= 0 && i < s_iconBase.Length ? s_iconBase[i] + ".icon.png" : null;
        }

        public static Texture2D Icon(MagiaRuneId id) {
            int i = (byte)id;
            if (i < 0 || i >= s_icon.Length) return null;
            // A failed load leaves the slot null, so the load is tried again on the next call.
            if (s_icon[i] == null) s_icon[i] = MagiaPillar.LoadTexture(IconResource(id), false);
            return s_icon[i];
        }

        public static Sprite IconSprite(MagiaRuneId id) {
            int i = (byte)id;
            if (i < 0 || i >= s_iconSprite.Length) return null;
            if (s_iconSprite[i] != null) {
                return s_iconSprite[i];
            }
            var t = Icon(id);
            // The sprite covers the whole texture with its pivot at the centre; a missing texture
            // stores null, so it is retried later.
            return s_iconSprite[i] = t != null
                ? Sprite.Create(t, new Rect(0, 0, t.width, t.height), new Vector2(0.5f, 0.5f))
                : null;
        }

        /// <summary>
        /// One material per rune is shared by every glyph renderer showing that rune. A missing
        /// transparent shader returns null without caching, so later calls try again.
        /// </summary>
        internal static Material GlyphMaterial(MagiaRuneId id) {
            int i = (byte)id;
            if (i < 0 || i >= s_mat.Length) return null;
            if (s_mat[i] != null) {
                return s_mat[i];
            }
            string _src;
            var sh = FxUtil.FindTransparentShader(out _src);
            if (sh == null) {
                return null;
            }
            // Render queue 3004 places glyphs in the transparent range.
            var m = new Material(sh) { name = "MR_Znak_" + i, renderQueue = 3004 };
            if (m.HasProperty("_MainTex")) m.mainTexture = GlyphTexture(id);
            FxUtil.SetMatColor(m, Color.white);
            return s_mat[i] = m;
        }
        static readonly Material[] s_mat = new Material[24];

        static Mesh s_quad;

        /// <summary>
        /// Unit quad centred on the origin in the XY plane, built once and shared by all glyphs.
        /// </summary>
        internal static Mesh Quad() {
            if (s_quad != null) return s_quad;
            const float h = 0.5f;
            var m = new Mesh { name = "MR_ZnakKwad" };
            m.vertices = new[] {
                new Vector3(-h,-h,0), new Vector3(h,-h,0), new Vector3(h,h,0), new Vector3(-h,h,0)
            };
            m.uv = new[] {
                new Vector2(0,0), new Vector2(1,0), new Vector2(1,1), new Vector2(0,1)
            };
            m.colors = new[] { Color.white, Color.white, Color.white, Color.white };
            // Each triangle appears with both windings, so the quad shows from the front and the
            // back.
            m.triangles = new[] { 0,2,1, 0,3,2, 0,1,2, 0,2,3 };
            m.RecalculateNormals();
            m.RecalculateBounds();
            return s_quad = m;
        }

        public const float CircleGlyphHeight = 1.15f;
        public const float GlyphQuad = 1.0f;

        public static RuneGlyphOrb FloatingGlyph(Transform parent, float size, MagiaRuneId id, string name) {
            var host = new GameObject(name);
            host.transform.SetParent(parent, false);
            host.transform.localScale = Vector3.one * size;
            var orb = host.AddComponent<RuneGlyphOrb>();
            orb.Rune = id;

            // Without a material the orb is returned with no pivot or renderers, so its Update
            // does nothing.
            var mat = GlyphMaterial(id);
            if (mat == null) {
                MagiaLog.Once("wyswietlanie.brakShadera", "Wyświetlanie run: brak shadera – znak pominięty.", BepInEx.Logging.LogLevel.Warning);
                return orb;
            }

            var pivot = new GameObject("GlyphPivot");
            pivot.transform.SetParent(host.transform, false);

            var glyph = new GameObject("Glyph1");
            glyph.transform.SetParent(pivot.transform, false);
            glyph.transform.localScale = Vector3.one * GlyphQuad;
            glyph.AddComponent<MeshFilter>().sharedMesh = Quad();
            var mr = glyph.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            mr.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            mr.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;

            orb.m_glyphPivot = pivot.transform;
            orb.m_glyphs = new[] { mr };
            return orb;
        }
    }

    public class RuneGlyphOrb : MonoBehaviour {
        float m_fade = 1.0f;
        /// <summary>
        /// Changes smaller than 0.0005 are ignored; renderers stay enabled only while fade is above
        /// 0.002.
        /// </summary>
        public void SetFade(float f) {
            f = Mathf.Clamp01(f);
            if (Mathf.Abs(f - m_fade) < 0.0005f) return;
            m_fade = f;
            bool on = m_fade > 0.002f;
            if (m_glyphs != null) {
                foreach (var r in m_glyphs) if (r) r.enabled = on;
            }
        }

        public MagiaRuneId Rune;
        public Transform m_glyphPivot;
        public MeshRenderer[] m_glyphs;

        Material m_glyphMat;
        float m_seed;
        float m_urgency;
        float _nextFace;

        bool m_empty;

        void Awake() {
            // Per-orb seed in 0..10, passed to LightMul so orbs do not pulse in step.
            m_seed = Random.value * 10f;
        }

        public void SetUrgency(float u) {
            m_urgency = Mathf.Clamp01(u);
        }

        public void SetEmptyPool(bool empty) {
            m_empty = empty;
        }

        /// <summary>
        /// Reading .material gives this renderer its own copy of the shared material. Update tints
        /// only this copy, so an orb is never tinted until MakeUnique has run, and other orbs of
        /// the same rune keep the shared colour.
        /// </summary>
        public void MakeUnique() {
            if (m_glyphMat != null || m_glyphs == null || m_glyphs.Length == 0 || m_glyphs[0] == null) return;
            m_glyphMat = m_glyphs[0].material;
        }

        /// <summary>
        /// Light is mapped over 0.72..1.28 to a brightness factor of 0.88..1.22 and an alpha factor
        /// of 0.90..1.00, clamped at both ends. For example, light 1.0 gives t = 0.28 / 0.56 = 0.5,
        /// so k = 1.05 and alpha = fade × 0.95.
        /// </summary>
        internal static Color Tint(bool empty, float fade, float light, float urgency) {
            Color c = GlyphBreathe.ShatterTint(empty ? MagiaRuneDisplay.EmptyTint : Color.white, urgency);
            float k = Mathf.Lerp(0.88f, 1.22f, Mathf.InverseLerp(0.72f, 1.28f, light));
            c.r = Mathf.Clamp01(c.r * k);
            c.g = Mathf.Clamp01(c.g * k);
            c.b = Mathf.Clamp01(c.b * k);
            c.a = fade * Mathf.Lerp(0.90f, 1.00f, Mathf.InverseLerp(0.72f, 1.28f, light));
            return c;
        }

        void Update() {
            if (m_glyphPivot == null) return;

            // Facing runs at most every 0.08 s of unscaled time, so it keeps going while the game
            // is paused.
            if (Time.unscaledTime >= _nextFace) {
                _nextFace = Time.unscaledTime + 0.08f;
                GlyphFacing.Face(m_glyphPivot);
            }

            // Scale is forced back to one each frame.
            m_glyphPivot.localScale = Vector3.one;

            if (m_glyphMat != null && m_fade > 0.002f) {
                FxUtil.SetMatColor(m_glyphMat,
                    Tint(m_empty, m_fade, GlyphBreathe.LightMul(m_seed, m_urgency), m_urgency));
            }
        }

        void OnDestroy() {
            // Destroys only the copy made by MakeUnique; the shared per-rune material is kept.
            if (m_glyphMat) Destroy(m_glyphMat);
        }
    }
}
