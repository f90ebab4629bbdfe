// The engine's stand-in (UnityEngine.UI, UnityEngine.EventSystems): UIBehaviour, Graphic, MaskableGraphic, Image,
// RawImage, Text, VertexHelper and UIVertex. Graphics hold their settings and draw nothing; a dirty graphic
// builds its mesh (OnPopulateMesh into a VertexHelper) when the canvases update.
using System;
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public struct UIVertex
    {
        public Vector3 position;
        public Vector3 normal;
        public Vector4 tangent;
        public Color32 color;
        public Vector4 uv0, uv1, uv2, uv3;
        public static UIVertex simpleVert => new UIVertex { position = Vector3.zero, normal = Vector3.back, tangent = new Vector4(1f, 0f, 0f, -1f), color = new Color32(255, 255, 255, 255) };
    }
}

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
        protected virtual void Awake() { }
        protected virtual void OnEnable() { }
        protected virtual void Start() { }
        protected virtual void OnDisable() { }
        protected virtual void OnDestroy() { }
        public virtual bool IsActive() => isActiveAndEnabled;
    }
}

namespace UnityEngine.UI
{
    public class VertexHelper : IDisposable
    {
        private readonly List<UIVertex> m_verts = new List<UIVertex>();
        private readonly List<int> m_indices = new List<int>();
        public VertexHelper() { }
        public int currentVertCount => m_verts.Count;
        public int currentIndexCount => m_indices.Count;
        public void Clear() { m_verts.Clear(); m_indices.Clear(); }
        public void AddVert(UIVertex v) => m_verts.Add(v);
        public void AddVert(Vector3 position, Color32 color, Vector4 uv0) => m_verts.Add(new UIVertex { position = position, color = color, uv0 = uv0, normal = Vector3.back, tangent = new Vector4(1f, 0f, 0f, -1f) });
        public void AddTriangle(int idx0, int idx1, int idx2) { m_indices.Add(idx0); m_indices.Add(idx1); m_indices.Add(idx2); }
        public void AddUIVertexQuad(UIVertex[] verts)
        {
            int b = m_verts.Count;
            for (int i = 0; i < 4; i++) m_verts.Add(verts[i]);
            AddTriangle(b, b + 1, b + 2); AddTriangle(b + 2, b + 3, b);
        }
        public void PopulateUIVertex(ref UIVertex vertex, int i) => vertex = m_verts[i];
        public void SetUIVertex(UIVertex vertex, int i) => m_verts[i] = vertex;
        public void Dispose() => Clear();
    }

    public abstract class Graphic : UIBehaviour
    {
        private static readonly List<Graphic> s_dirty = new List<Graphic>();
        private Color m_color = Color.white;
        private Material m_material;
        internal int m_builtVerts, m_builtIndices;

        public virtual Color color { get => m_color; set { m_color = value; SetVerticesDirty(); } }
        public virtual Material material { get => m_material; set { m_material = value; SetMaterialDirty(); } }
        public virtual Material materialForRendering => material;
        public virtual Texture mainTexture => null;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
        public Canvas canvas => m_go == null ? null : GetComponentInParent<Canvas>();
        public CanvasRenderer canvasRenderer { get { var r = GetComponent<CanvasRenderer>(); return r != null ? r : m_go.AddComponent<CanvasRenderer>(); } }
        public int depth => -1;

        public virtual void SetAllDirty() { SetVerticesDirty(); SetMaterialDirty(); }
        public virtual void SetVerticesDirty() { if (!s_dirty.Contains(this)) s_dirty.Add(this); }
        public virtual void SetMaterialDirty() { }
        public virtual void SetLayoutDirty() { }
        public virtual void SetNativeSize() { }
        protected override void OnEnable() => SetAllDirty();
        // Fades act at once (nothing is drawn between).
        public virtual void CrossFadeAlpha(float alpha, float duration, bool ignoreTimeScale) => canvasRenderer.SetAlpha(alpha);
        public virtual void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha) => canvasRenderer.SetColor(targetColor);

        // The default mesh: one quad over the rect in the graphic's colour.
        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
            var r = rectTransform != null ? rectTransform.rect : new Rect(0f, 0f, 0f, 0f);
            vh.Clear();
            Color32 c = color;
            vh.AddVert(new Vector3(r.xMin, r.yMin, 0f), c, new Vector4(0f, 0f, 0f, 0f));
            vh.AddVert(new Vector3(r.xMin, r.yMax, 0f), c, new Vector4(0f, 1f, 0f, 0f));
            vh.AddVert(new Vector3(r.xMax, r.yMax, 0f), c, new Vector4(1f, 1f, 0f, 0f));
            vh.AddVert(new Vector3(r.xMax, r.yMin, 0f), c, new Vector4(1f, 0f, 0f, 0f));
            vh.AddTriangle(0, 1, 2); vh.AddTriangle(2, 3, 0);
        }
        internal void Rebuild()
        {
            using (var vh = new VertexHelper()) { OnPopulateMesh(vh); m_builtVerts = vh.currentVertCount; m_builtIndices = vh.currentIndexCount; }
        }
        internal static void RebuildDirty()
        {
            var list = s_dirty.ToArray(); s_dirty.Clear();
            foreach (var g in list) if (g != null && g.isActiveAndEnabled) g.Rebuild();
        }
        public virtual bool Raycast(Vector2 sp, Camera eventCamera) => isActiveAndEnabled;
    }

    public abstract class MaskableGraphic : Graphic
    {
        public bool maskable { get; set; } = true;
    }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public enum FillMethod { Horizontal, Vertical, Radial90, Radial180, Radial360 }
        public enum OriginHorizontal { Left, Right }
        public enum OriginVertical { Bottom, Top }
        public enum Origin90 { BottomLeft, TopLeft, TopRight, BottomRight }
        public enum Origin180 { Bottom, Left, Top, Right }
        public enum Origin360 { Bottom, Right, Top, Left }
        private Sprite m_sprite;
        private float m_fillAmount = 1f;
        public Sprite sprite { get => m_sprite; set { m_sprite = value; SetAllDirty(); } }
        public Sprite overrideSprite { get; set; }
        public Type type { get; set; }
        public FillMethod fillMethod { get; set; } = FillMethod.Radial360;
        public float fillAmount { get => m_fillAmount; set { m_fillAmount = Mathf.Clamp01(value); SetVerticesDirty(); } }
        public int fillOrigin { get; set; }
        public bool fillClockwise { get; set; } = true;
        public bool fillCenter { get; set; } = true;
        public bool preserveAspect { get; set; }
        public bool useSpriteMesh { get; set; }
        public float pixelsPerUnitMultiplier { get; set; } = 1f;
        public float alphaHitTestMinimumThreshold { get; set; }
        public override Texture mainTexture => (overrideSprite ?? sprite)?.texture;
    }

    public class RawImage : MaskableGraphic
    {
        private Texture m_texture;
        public Texture texture { get => m_texture; set { m_texture = value; SetAllDirty(); } }
        public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);
        public override Texture mainTexture => m_texture;
    }

    public class Text : MaskableGraphic
    {
        private string m_text = "";
        public virtual string text { get => m_text; set { m_text = value ?? ""; SetVerticesDirty(); } }
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool supportRichText { get; set; } = true;
        public bool resizeTextForBestFit { get; set; }
        public int resizeTextMinSize { get; set; } = 10;
        public int resizeTextMaxSize { get; set; } = 40;
        public float lineSpacing { get; set; } = 1f;
        public bool alignByGeometry { get; set; }
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }
        // Plain estimates: 0.5 * fontSize per character, 1.2 * fontSize per line.
        public float preferredWidth { get { float w = 0f; foreach (var l in m_text.Split('\n')) w = Math.Max(w, l.Length * 0.5f * fontSize); return w; } }
        public float preferredHeight => m_text.Split('\n').Length * 1.2f * fontSize * lineSpacing;
    }

    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }
}
