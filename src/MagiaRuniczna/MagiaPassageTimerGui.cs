/*
 * Client-only overlay that draws floating countdown labels above passages. Ensure creates a single
 * persistent instance. Update refreshes the timer list four times per second from the Bifrost
 * piece and the temporary passage, then merges the entries. OnGUI projects each timer to the
 * screen, scales its text by depth, pushes overlapping labels upward and draws each one with a
 * shadow. Errors in either step empty the list, so no stale timers are drawn.
 */
using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using Jotunn.Utils;
using UnityEngine;

namespace MagiaRuniczna {
  /// <summary>Tylko klient: timery 3.2 m nad pasażem, skan ~4 Hz, rysowanie w OnGUI.</summary>
  internal sealed class MagiaPassageTimerGui : MonoBehaviour {
    private static MagiaPassageTimerGui s_inst;
    /// <summary>
    /// Makes Ensure a single attempt: if creation is skipped on a headless or dedicated server, or
    /// fails, it is never retried.
    /// </summary>
    private static bool s_tried;
    private readonly List<MagiaPassage932Rules.Timer> _buf = new List<MagiaPassage932Rules.Timer>();
    // Prostokąty timerów popychane pionowo, żeby timery nie nachodziły na siebie.
    private readonly List<Rect> _used = new List<Rect>();
    private float _nextScan;
    private GUIStyle _st;
    private GUIStyle _sh;

    internal static void Ensure() {
      if (s_inst != null || s_tried) return;
      s_tried = true;
      try {
        if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return;
        if (ZNet.instance != null && ZNet.instance.IsDedicated()) return;
        GameObject go = new GameObject("MR_PassageTimerGui");
        UnityEngine.Object.DontDestroyOnLoad(go);
        s_inst = go.AddComponent<MagiaPassageTimerGui>();
      } catch (Exception e) {
        MagiaLog.Site("PassageTimerGui.Ensure", e);
      }
    }

    // Skan 4 razy/s.
    private void Update() {
      if (Time.time < _nextScan) return;
      _nextScan = Time.time + 0.25f;
      // The list is emptied before collecting, so with no local player it stays empty and OnGUI
      // draws nothing.
      _buf.Clear();
      try {
        if (Player.m_localPlayer == null) return;
        MagiaBifrostPiece.CollectTimers(_buf);
        MagiaBifrostTempPassage.CollectTimers(_buf);
        MagiaPassage932Rules.Merge(_buf);
      } catch (Exception e) {
        _buf.Clear();
        MagiaLog.Site("PassageTimerGui.Scan", e);
      }
    }

    private void OnGUI() {
      // Przy otwartej konsoli nic nie rysujemy.
      if (MagiaHudGate.ConsoleOpen) return;
      if (_buf.Count == 0) return;
      // Rysowanie tylko w Repaint.
      if (Event.current == null || Event.current.type != EventType.Repaint) return;
      try {
        Camera cam = Utils.GetMainCamera();
        if (cam == null) return;
        // The styles are created lazily inside OnGUI because Unity's GUI.skin is only usable
        // during GUI calls.
        if (_st == null) {
          // Czytelność: kolor tekstu + stały cień.
          _st = new GUIStyle(GUI.skin.label) {
            alignment = TextAnchor.MiddleCenter,
            fontSize = 20,
            fontStyle = FontStyle.Bold
          };
          _st.normal.textColor = new Color(0.75f, 0.92f, 1f, 1f);
          _sh = new GUIStyle(_st);
          _sh.normal.textColor = new Color(0f, 0f, 0f, 0.85f);
        }
        bool en = MagiaLang.En;
        Vector3 camPos = cam.transform.position;
        _used.Clear();
        for (int i = 0; i < _buf.Count; i++) {
          MagiaPassage932Rules.Timer t = _buf[i];
          Vector3 wp = new Vector3(t.X, t.Y + 3.2f, t.Z);
          Vector3 sp = cam.WorldToScreenPoint(wp);
          float dist = Vector3.Distance(camPos, wp);
          if (!MagiaPassage932Rules.Visible(dist, sp.z)) continue;
          // Rozmiar tekstu zależny od głębokości, skala ograniczona do 0.6–1.4.
          float scale = Mathf.Clamp(14f / Mathf.Max(1f, sp.z), 0.6f, 1.4f);
          _st.fontSize = Mathf.RoundToInt(20f * scale);
          _sh.fontSize = _st.fontSize;
          // GUI coordinates have y pointing down, so the screen y is flipped; the 240×32 box is
          // centred on the point.
          Rect rect = new Rect(sp.x - 120f, Screen.height - sp.y - 16f, 240f, 32f);
          // Kilka timerów w tym samym miejscu — wzajemne odsunięcie w pionie zamiast nachodzenia.
          for (int k = 0; k < _used.Count && k < 8; k++) {
            if (_used[k].Overlaps(rect)) {
              rect.y -= rect.height;
              k = -1;
            }
          }
          _used.Add(rect);
          string txt = MagiaPassage932Rules.Label(t.Kind, t.Sec, en);
          // Stały cień pod tekstem.
          GUI.Label(new Rect(rect.x + 1.5f, rect.y + 1.5f, rect.width, rect.height), txt, _sh);
          GUI.Label(rect, txt, _st);
        }
      } catch (Exception e) {
        _buf.Clear();
        MagiaLog.Site("PassageTimerGui.Draw", e);
      }
    }
  }
}
