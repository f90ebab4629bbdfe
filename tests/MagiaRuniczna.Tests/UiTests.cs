using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace MagiaRuniczna.Tests
{
    // The engine stand-in's IMGUI and UI: they hold their data, answer the host's input, and draw nothing.
    [Collection("game")]
    public class UiTests
    {
        private sealed class Clicker : MonoBehaviour
        {
            public int clicks;
            private void OnGUI() { if (GUI.Button(new Rect(10f, 10f, 100f, 30f), "ok")) clicks++; }
        }

        private sealed class Tri : MaskableGraphic
        {
            protected override void OnPopulateMesh(VertexHelper vh)
            {
                vh.Clear();
                var v = UIVertex.simpleVert;
                for (int i = 0; i < 3; i++) { v.position = new Vector3(i, 0f, 0f); vh.AddVert(v); }
                vh.AddTriangle(0, 1, 2);
            }
        }

        // A dirty graphic builds its mesh through its own OnPopulateMesh when the canvases update.
        [Fact]
        public void CanvasUpdateBuildsDirtyGraphics()
        {
            var go = new GameObject("tri", typeof(RectTransform));
            var g = go.AddComponent<Tri>();
            g.color = Color.red;
            Canvas.ForceUpdateCanvases();
            Assert.Equal(3, g.m_builtVerts);
            Assert.Equal(3, g.m_builtIndices);
            Assert.False(g.m_dirty);
            Object.DestroyImmediate(go);
        }

        // RaycastAll finds the raycast-target graphics under the point on a screen-space canvas.
        [Fact]
        public void EventSystemRaycastsTheGraphicsUnderThePoint()
        {
            var esGo = new GameObject("es");
            var es = esGo.AddComponent<EventSystem>();
            Assert.Same(es, EventSystem.current);
            var root = new GameObject("canvas", typeof(RectTransform));
            root.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
            root.AddComponent<GraphicRaycaster>();
            var img = new GameObject("img", typeof(RectTransform));
            img.transform.SetParent(root.transform, false);
            var rt = (RectTransform)img.transform;
            rt.anchorMin = rt.anchorMax = Vector2.zero;
            rt.sizeDelta = new Vector2(100f, 100f);
            rt.anchoredPosition = new Vector2(100f, 100f);
            img.AddComponent<Image>();
            var hits = new System.Collections.Generic.List<RaycastResult>();
            es.RaycastAll(new PointerEventData(es) { position = new Vector2(120f, 90f) }, hits);
            Assert.Single(hits);
            Assert.Same(img, hits[0].gameObject);
            es.RaycastAll(new PointerEventData(es) { position = new Vector2(300f, 300f) }, hits);
            Assert.Empty(hits);
            img.GetComponent<Image>().raycastTarget = false;
            es.RaycastAll(new PointerEventData(es) { position = new Vector2(120f, 90f) }, hits);
            Assert.Empty(hits);
            Object.DestroyImmediate(root);
            Object.DestroyImmediate(esGo);
        }

        // A button clicks only on a mouse release inside it; the GUI matrix and groups move it as in the engine.
        [Fact]
        public void GuiButtonAnswersTheEventInsideItsRect()
        {
            var r = new Rect(10f, 10f, 100f, 30f);
            Event.current = new Event { type = EventType.Repaint, mousePosition = new Vector2(20f, 20f) };
            Assert.False(GUI.Button(r, "ok"));
            Event.current = new Event { type = EventType.MouseUp, mousePosition = new Vector2(20f, 20f) };
            Assert.True(GUI.Button(r, "ok"));
            Assert.Equal(EventType.Used, Event.current.type);
            Event.current = new Event { type = EventType.MouseUp, mousePosition = new Vector2(200f, 20f) };
            Assert.False(GUI.Button(r, "ok"));

            GUI.BeginOnGUI();
            Event.current = new Event { type = EventType.MouseUp, mousePosition = new Vector2(120f, 120f) };
            GUI.BeginGroup(new Rect(100f, 100f, 300f, 300f));
            Assert.Equal(new Vector2(20f, 20f), Event.current.mousePosition);
            Assert.True(GUI.Button(r, "ok"));
            GUI.EndGroup();

            GUI.BeginOnGUI();
            GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(2f, 2f, 1f));
            Event.current = new Event { type = EventType.MouseUp };
            Event.current.m_screenMouse = new Vector2(40f, 40f);
            Assert.True(GUI.Button(r, "ok"));
            GUI.BeginOnGUI();
            Event.current = null;
            Assert.Equal(EventType.Repaint, Event.current.type);
        }

        [Fact]
        public void GuiControlsKeepTheirStateWithoutInput()
        {
            GUI.BeginOnGUI();
            Event.current = null;
            var r = new Rect(0f, 0f, 100f, 20f);
            Assert.True(GUI.Toggle(r, true, "t"));
            Assert.Equal("abc", GUI.TextField(r, "abc"));
            Assert.Equal(0.25f, GUI.HorizontalSlider(r, 0.25f, 0f, 1f));
            Assert.Equal(new Vector2(0f, 5f), GUI.BeginScrollView(r, new Vector2(0f, 5f), new Rect(0f, 0f, 100f, 200f)));
            GUI.EndScrollView();
            Event.current = new Event { type = EventType.MouseDown, mousePosition = new Vector2(75f, 10f) };
            Assert.Equal(0.75f, GUI.HorizontalSlider(r, 0.25f, 0f, 1f), 3);
        }

        // CalcSize: 0.5 * fontSize per character, 1.2 * fontSize per line, plus padding; rich-text tags don't count.
        [Fact]
        public void GuiStyleEstimatesTextSize()
        {
            var st = new GUIStyle { fontSize = 20, padding = new RectOffset(2, 2, 1, 1) };
            Assert.Equal(new Vector2(104f, 50f), st.CalcSize(new GUIContent("<b>abcdefghij</b>\nxy")));
            var copy = new GUIStyle(st) { wordWrap = true };
            Assert.Equal(20, copy.fontSize);
            Assert.Equal(2 * 24f + 2f, copy.CalcHeight(new GUIContent("abcdefghij"), 54f));
        }

        [Fact]
        public void RectTransformComputesItsRect()
        {
            var go = new GameObject("panel", typeof(RectTransform));
            var rt = (RectTransform)go.transform;
            Assert.Same(rt, go.GetComponent<Transform>());
            rt.sizeDelta = new Vector2(200f, 100f);
            rt.pivot = new Vector2(0f, 1f);
            Assert.Equal(new Rect(0f, -100f, 200f, 100f), rt.rect);

            var child = new GameObject("fill", typeof(RectTransform));
            var crt = (RectTransform)child.transform;
            crt.SetParent(rt, false);
            crt.anchorMin = Vector2.zero; crt.anchorMax = Vector2.one; crt.sizeDelta = new Vector2(-20f, -10f);
            Assert.Equal(180f, crt.rect.width);
            Assert.Equal(90f, crt.rect.height);
            crt.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, 50f);
            Assert.Equal(50f, crt.rect.width);

            var copy = Object.Instantiate(go);
            var ccrt = (RectTransform)copy.transform.GetChild(0);
            Assert.Equal(crt.sizeDelta, ccrt.sizeDelta);
            Assert.Equal(crt.anchorMax, ccrt.anchorMax);
            Object.DestroyImmediate(copy);
            Object.DestroyImmediate(go);
        }

        [Fact]
        public void ButtonOnClickCallsItsListeners()
        {
            var go = new GameObject("b", typeof(RectTransform));
            var b = go.AddComponent<Button>();
            int n = 0;
            b.onClick.AddListener(() => n++);
            b.onClick.AddListener(() => n += 10);
            b.onClick.Invoke();
            Assert.Equal(11, n);
            Object.DestroyImmediate(go);
        }

        // The frame loop turns the host's mouse press and release into MouseDown and MouseUp for OnGUI.
        [Fact]
        public void FrameLoopDeliversTheHostsClickToOnGui()
        {
            var go = new GameObject("clicker");
            var c = go.AddComponent<Clicker>();
            Input.mousePosition = new Vector3(20f, Screen.height - 20f, 0f);
            EngineScene.RunFrame(1f / 30f);
            Input.Press(KeyCode.Mouse0);
            EngineScene.RunFrame(1f / 30f);
            Assert.Equal(0, c.clicks);
            Input.Release(KeyCode.Mouse0);
            EngineScene.RunFrame(1f / 30f);
            Assert.Equal(1, c.clicks);
            Object.DestroyImmediate(go);
        }
    }
}
