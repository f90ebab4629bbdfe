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
        public Color32 color;
        public Vector4 uv0;
        public static UIVertex simpleVert => new UIVertex { position = Vector3.zero, color = new Color32(255, 255, 255, 255) };
    }
}

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
        protected virtual void Awake() { }
        protected virtual void OnEnable() { }
        protected virtual void OnDisable() { }
    }
}

namespace UnityEngine.UI
{
    public class VertexHelper
    {
        private readonly List<UIVertex> m_verts = new List<UIVertex>();
        private readonly List<int> m_indices = new List<int>();
        public VertexHelper() { }
        public int currentVertCount => m_verts.Count;
        internal int currentIndexCount => m_indices.Count;
        public void Clear() { m_verts.Clear(); m_indices.Clear(); }
        public void AddVert(UIVertex v) => m_verts.Add(v);
        public void AddVert(Vector3 position, Color32 color, Vector4 uv0) => m_verts.Add(new UIVertex { position = position, color = color, uv0 = uv0 });
        public void AddTriangle(int idx0, int idx1, int idx2) { m_indices.Add(idx0); m_indices.Add(idx1); m_indices.Add(idx2); }
    }

    [RequireComponent(typeof(RectTransform))]   // a graphic's object gets a RectTransform, as in the engine
    public abstract class Graphic : UIBehaviour
    {
        private Color m_color = Color.white;
        internal float m_fadeAlpha = 1f;
        internal bool m_dirty = true;
        internal int m_builtVerts, m_builtIndices;

        public virtual Color color { get => m_color; set { m_color = value; SetVerticesDirty(); } }
        public virtual Material material { get; set; }
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
        public Canvas canvas => m_go == null ? null : GetComponentInParent<Canvas>();

        public virtual void SetVerticesDirty() => m_dirty = true;
        // A fade is done at once (nothing is drawn in between): the graphic's alpha multiplier is set.
        public virtual void CrossFadeAlpha(float alpha, float duration, bool ignoreTimeScale) => m_fadeAlpha = alpha;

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
        /// <summary>
        /// Builds the mesh only to count its vertices and indices; nothing is handed to a
        /// CanvasRenderer, whereas Unity's Graphic uploads the rebuilt mesh for drawing.
        /// </summary>
        internal void Rebuild() { var vh = new VertexHelper(); OnPopulateMesh(vh); m_builtVerts = vh.currentVertCount; m_builtIndices = vh.currentIndexCount; m_dirty = false; }
    }

    public abstract class MaskableGraphic : Graphic
    {
        public bool maskable { get; set; } = true;
    }

    public class Image : MaskableGraphic
    {
        /// <summary>
        /// Only two of Unity's values are named here, so the default type, 0, has no name in this
        /// stub, while Unity calls it Simple.
        /// </summary>
        public enum Type { Sliced = 1, Filled = 3 }
        public enum FillMethod { Radial360 = 4 }
        public enum Origin360 { Top = 2 }
        private float m_fillAmount = 1f;
        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public FillMethod fillMethod { get; set; } = FillMethod.Radial360;
        public float fillAmount { get => m_fillAmount; set { m_fillAmount = Mathf.Clamp01(value); SetVerticesDirty(); } }
        public int fillOrigin { get; set; }
        public bool fillClockwise { get; set; } = true;
        public bool preserveAspect { get; set; }
        public float pixelsPerUnitMultiplier { get; set; } = 1f;
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
        public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);
    }

    public class Text : MaskableGraphic
    {
        private string m_text = "";
        public virtual string text { get => m_text; set { m_text = value ?? ""; SetVerticesDirty(); } }
    }
}
