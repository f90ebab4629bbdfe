// The engine's stand-in (UnityEngine.EventSystems): EventSystem, PointerEventData, RaycastResult.
// RaycastAll finds the graphics under a screen point: every active raycast-target graphic under a canvas with
// a GraphicRaycaster (and not in a CanvasGroup that lets rays through), the topmost (last drawn) first.
using System.Collections.Generic;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    public class PointerEventData
    {
        /// <summary>
        /// The event system passed in is ignored, unlike Unity, which keeps it on the event data.
        /// </summary>
        public PointerEventData(EventSystem eventSystem) { }
        public Vector2 position { get; set; }
    }

    /// <summary>
    /// Holds only the hit object and two ordering keys, where Unity's result also carries fields
    /// such as module, distance, depth and world position.
    /// </summary>
    public struct RaycastResult
    {
        public GameObject gameObject;
        internal int index, sortingOrder;
    }

    public class EventSystem : UIBehaviour
    {
        private static readonly List<EventSystem> s_systems = new List<EventSystem>();
        public static EventSystem current { get { s_systems.RemoveAll(e => e == null); foreach (var e in s_systems) if (e.isActiveAndEnabled) return e; return null; } }
        protected override void OnEnable() { if (!s_systems.Contains(this)) s_systems.Add(this); }
        protected override void OnDisable() => s_systems.Remove(this);
        // The host selects (e.g. a focused input field) by setting this.
        public GameObject currentSelectedGameObject { get; internal set; }

        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            raycastResults.Clear();
            int index = 0;
            foreach (var gr in FindObjectsOfType<GraphicRaycaster>())
            {
                if (!gr.isActiveAndEnabled) continue;
                var canvas = gr.GetComponent<Canvas>();
                if (canvas == null) continue;
                var cam = canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
                var hits = new List<Graphic>();
                foreach (var g in gr.GetComponentsInChildren<Graphic>())
                    if (g.raycastTarget && g.isActiveAndEnabled && g.rectTransform != null && !Blocked(g)
                        && RectTransformUtility.RectangleContainsScreenPoint(g.rectTransform, eventData.position, cam)) hits.Add(g);
                for (int i = hits.Count - 1; i >= 0; i--)
                    raycastResults.Add(new RaycastResult { gameObject = hits[i].gameObject, index = index++, sortingOrder = canvas.sortingOrder });
            }
            raycastResults.Sort((a, b) => a.sortingOrder != b.sortingOrder ? b.sortingOrder.CompareTo(a.sortingOrder) : a.index.CompareTo(b.index));
        }
        private static bool Blocked(Graphic g)
        {
            for (var t = g.transform; t != null; t = t.parent)
            {
                var cg = t.GetComponent<CanvasGroup>();
                if (cg != null && cg.enabled && !cg.blocksRaycasts) return true;
            }
            return false;
        }
    }
}
