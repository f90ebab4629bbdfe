// The engine's stand-in (UnityEngine, UnityEngine.UI): Canvas, CanvasGroup, CanvasRenderer, CanvasScaler,
// GraphicRaycaster, RectTransform and RectTransformUtility. Nothing is drawn; a RectTransform computes its rect
// from its parent's rect, anchors, sizeDelta and pivot, and a screen-space root canvas spans the screen
// (divided by its scale factor), so screen points and UI rects meet as in the engine.
using System;
using System.Collections.Generic;
using UnityEngine.UI;

namespace UnityEngine
{
    /// <summary>
    /// Unity also has ScreenSpaceCamera as 1; this stub leaves it out.
    /// </summary>
    public enum RenderMode { ScreenSpaceOverlay = 0, WorldSpace = 2 }

    public sealed class Canvas : Behaviour
    {
        private RenderMode m_renderMode;
        private float m_scaleFactor = 1f;
        public RenderMode renderMode { get => m_renderMode; set { m_renderMode = value; (transform as RectTransform)?.Sync(); } }
        public int sortingOrder { get; set; }
        public bool overrideSorting { get; set; }
        public Camera worldCamera { get; set; }
        // A CanvasScaler on the canvas decides its scale factor.
        public float scaleFactor
        {
            // An enabled CanvasScaler on a root canvas is asked on every read, so a value set here
            // only shows when there is none; Unity instead has the scaler write the canvas's
            // factor when it updates.
            get { var s = m_go != null ? GetComponent<CanvasScaler>() : null; return s != null && s.enabled && isRootCanvas ? s.Factor() : m_scaleFactor; }
            set => m_scaleFactor = value;
        }
        internal bool isRootCanvas { get { var p = transform.parent; return p == null || p.GetComponentInParent<Canvas>() == null; } }
        public Canvas rootCanvas { get { var c = this; for (var p = transform.parent; p != null; p = p.parent) { var pc = p.GetComponent<Canvas>(); if (pc != null) c = pc; } return c; } }
        internal bool Overlay => renderMode != RenderMode.WorldSpace && isRootCanvas;
    }

    public sealed class CanvasGroup : Behaviour
    {
        private float m_alpha = 1f;
        public float alpha { get => m_alpha; set => m_alpha = Mathf.Clamp01(value); }
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }

    /// <summary>
    /// Empty in this stub; Unity's CanvasRenderer carries the colour, alpha, mesh and material data
    /// the canvas draws from.
    /// </summary>
    public sealed class CanvasRenderer : Component { }

    public sealed class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }
        internal Vector2 m_anchorMin = new Vector2(0.5f, 0.5f), m_anchorMax = new Vector2(0.5f, 0.5f), m_sizeDelta = new Vector2(100f, 100f), m_pivot = new Vector2(0.5f, 0.5f);

        internal void CopyFrom(RectTransform o) { m_anchorMin = o.m_anchorMin; m_anchorMax = o.m_anchorMax; m_sizeDelta = o.m_sizeDelta; m_pivot = o.m_pivot; }
        // A screen-space root canvas spans the screen: centred, scaled by the factor, sized to screen / factor.
        internal void Sync()
        {
            var c = m_go != null ? GetComponent<Canvas>() : null;
            if (c == null || !c.Overlay) return;
            float f = c.scaleFactor <= 0f ? 1f : c.scaleFactor;
            m_anchorMin = m_anchorMax = Vector2.zero;
            m_sizeDelta = new Vector2(Screen.width / f, Screen.height / f);
            m_pivot = new Vector2(0.5f, 0.5f);
            localScale = new Vector3(f, f, f);
            localPosition = new Vector3(Screen.width / 2f, Screen.height / 2f, 0f);
        }
        private Rect ParentRect() { var p = m_parent as RectTransform; return p == null ? new Rect(0f, 0f, 0f, 0f) : p.rect; }
        // The point of the parent's rect the anchors and pivot fix the anchored position to.
        private Vector2 AnchorRef() { var pr = ParentRect(); var a = new Vector2(m_anchorMin.x + (m_anchorMax.x - m_anchorMin.x) * m_pivot.x, m_anchorMin.y + (m_anchorMax.y - m_anchorMin.y) * m_pivot.y); return new Vector2(pr.x + pr.width * a.x, pr.y + pr.height * a.y); }

        public Vector2 anchorMin { get { Sync(); return m_anchorMin; } set { var ap = anchoredPosition; m_anchorMin = value; anchoredPosition = ap; } }
        public Vector2 anchorMax { get { Sync(); return m_anchorMax; } set { var ap = anchoredPosition; m_anchorMax = value; anchoredPosition = ap; } }
        public Vector2 sizeDelta { get { Sync(); return m_sizeDelta; } set => m_sizeDelta = value; }
        public Vector2 pivot { get { Sync(); return m_pivot; } set { var ap = anchoredPosition; m_pivot = value; anchoredPosition = ap; } }
        public Vector2 anchoredPosition
        {
            get { Sync(); var r = AnchorRef(); return new Vector2(localPosition.x - r.x, localPosition.y - r.y); }
            set { var r = AnchorRef(); localPosition = new Vector3(value.x + r.x, value.y + r.y, localPosition.z); }
        }
        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set { var d = value - offsetMin; m_sizeDelta -= d; anchoredPosition += Vector2.Scale(d, Vector2.one - m_pivot); }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set { var d = value - offsetMax; m_sizeDelta += d; anchoredPosition += Vector2.Scale(d, m_pivot); }
        }
        public Rect rect
        {
            get
            {
                Sync();
                var pr = ParentRect();
                var size = new Vector2(pr.width * (m_anchorMax.x - m_anchorMin.x) + m_sizeDelta.x, pr.height * (m_anchorMax.y - m_anchorMin.y) + m_sizeDelta.y);
                return new Rect(-m_pivot.x * size.x, -m_pivot.y * size.y, size.x, size.y);
            }
        }
        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            var pr = ParentRect();
            int i = (int)axis;
            var sd = m_sizeDelta;
            sd[i] = size - (i == 0 ? pr.width : pr.height) * (m_anchorMax[i] - m_anchorMin[i]);
            m_sizeDelta = sd;
        }
        // Corners in the order bottom-left, top-left, top-right, bottom-right.
        public void GetWorldCorners(Vector3[] corners)
        {
            var r = rect;
            corners[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0f)); corners[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0f));
            corners[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0f)); corners[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0f));
        }
    }

    public static class RectTransformUtility
    {
        // A null camera stands for a screen-space overlay, where world and screen points are the same.
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint)
        {
            var p = cam == null ? worldPoint : cam.WorldToScreenPoint(worldPoint);
            return new Vector2(p.x, p.y);
        }
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            if (rect == null) return false;
            // Unity casts a ray from the camera and returns false when it misses the rect's plane;
            // this stub takes the world point at depth zero and returns true for any non-null
            // rect.
            var w = cam == null ? new Vector3(screenPoint.x, screenPoint.y, 0f) : cam.ScreenToWorldPoint(new Vector3(screenPoint.x, screenPoint.y, 0f));
            var l = rect.InverseTransformPoint(w);
            localPoint = new Vector2(l.x, l.y);
            return true;
        }
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
            => ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out var lp) && rect.rect.Contains(lp);
    }
}

namespace UnityEngine.UI
{
    public class CanvasScaler : EventSystems.UIBehaviour
    {
        /// <summary>
        /// Unity also has ConstantPhysicalSize, and the Expand and Shrink match modes; this stub
        /// leaves them out.
        /// </summary>
        public enum ScaleMode { ConstantPixelSize = 0, ScaleWithScreenSize = 1 }
        public enum ScreenMatchMode { MatchWidthOrHeight = 0 }
        public ScaleMode uiScaleMode { get; set; } = ScaleMode.ConstantPixelSize;
        public float scaleFactor { get; set; } = 1f;
        public float referencePixelsPerUnit { get; set; } = 100f;
        public float dynamicPixelsPerUnit { get; set; } = 1f;
        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
        public ScreenMatchMode screenMatchMode { get; set; }
        public float matchWidthOrHeight { get; set; }
        // The canvas's scale factor as the engine works it out from the screen size.
        internal float Factor()
        {
            if (uiScaleMode != ScaleMode.ScaleWithScreenSize) return scaleFactor;
            float rw = referenceResolution.x <= 0f ? 1f : referenceResolution.x, rh = referenceResolution.y <= 0f ? 1f : referenceResolution.y;
            float sw = Screen.width / rw, sh = Screen.height / rh;
            float lw = (float)Math.Log(sw, 2), lh = (float)Math.Log(sh, 2);
            return (float)Math.Pow(2, lw + (lh - lw) * Mathf.Clamp01(matchWidthOrHeight));
        }
    }

    /// <summary>
    /// Empty in this stub, unlike Unity's raycaster, which does its own raycast; here
    /// EventSystem.RaycastAll does that work.
    /// </summary>
    public class GraphicRaycaster : EventSystems.UIBehaviour { }
}
