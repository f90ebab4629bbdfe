// The engine's stand-in (UnityEngine.EventSystems): EventSystem, PointerEventData, RaycastResult, BaseRaycaster.
// RaycastAll finds the graphics under a screen point: every active raycast-target graphic under a canvas with
// a raycaster (and not in a group that lets rays through), topmost (last drawn) first.
using System.Collections.Generic;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    public abstract class BaseRaycaster : UIBehaviour { }

    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem) { currentInputModule = eventSystem; }
        internal EventSystem currentInputModule;
        public GameObject selectedObject { get => currentInputModule?.currentSelectedGameObject; set => currentInputModule?.SetSelectedGameObject(value); }
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left, Right, Middle }
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
        public Vector2 position { get; set; }
        public Vector2 delta { get; set; }
        public InputButton button { get; set; }
        public int clickCount { get; set; }
        public GameObject pointerEnter { get; set; }
        public RaycastResult pointerCurrentRaycast { get; set; }
    }

    public struct RaycastResult
    {
        public GameObject gameObject;
        public BaseRaycaster module;
        public float distance;
        public int index;
        public int depth;
        public int sortingOrder;
        public Vector3 worldPosition;
        public Vector2 screenPosition;
        public bool isValid => module != null && gameObject != null;
    }

    public class EventSystem : UIBehaviour
    {
        private static readonly List<EventSystem> s_systems = new List<EventSystem>();
        private GameObject m_selected;
        public static EventSystem current
        {
            get { s_systems.RemoveAll(e => e == null); foreach (var e in s_systems) if (e.isActiveAndEnabled) return e; return null; }
            set { s_systems.Remove(value); if (value != null) s_systems.Insert(0, value); }
        }
        protected override void OnEnable() { if (!s_systems.Contains(this)) s_systems.Add(this); }
        protected override void OnDisable() => s_systems.Remove(this);
        public GameObject currentSelectedGameObject => m_selected;
        public bool sendNavigation { get; set; } = true;
        public void SetSelectedGameObject(GameObject selected) => m_selected = selected;
        public bool IsPointerOverGameObject() { var l = new List<RaycastResult>(); RaycastAll(new PointerEventData(this) { position = Input.mousePosition }, l); return l.Count > 0; }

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
                {
                    if (!g.raycastTarget || !g.isActiveAndEnabled || g.rectTransform == null || Blocked(g)) continue;
                    if (RectTransformUtility.RectangleContainsScreenPoint(g.rectTransform, eventData.position, cam) && g.Raycast(eventData.position, cam)) hits.Add(g);
                }
                for (int i = hits.Count - 1; i >= 0; i--)
                    raycastResults.Add(new RaycastResult { gameObject = hits[i].gameObject, module = gr, depth = i, index = index++, sortingOrder = canvas.sortingOrder, screenPosition = eventData.position, worldPosition = hits[i].transform.position });
            }
            raycastResults.Sort((a, b) => a.sortingOrder != b.sortingOrder ? b.sortingOrder.CompareTo(a.sortingOrder) : a.index.CompareTo(b.index));
        }
        private static bool Blocked(Graphic g)
        {
            for (var t = g.transform; t != null; t = t.parent)
            {
                var cg = t.GetComponent<CanvasGroup>();
                if (cg == null || !cg.enabled) continue;
                if (!cg.blocksRaycasts) return true;
                if (cg.ignoreParentGroups) return false;
            }
            return false;
        }
    }
}
