using System;
using UnityEngine;

namespace MagiaRuniczna;

/// <summary>Panel ustawień lampek runicznych (lampa + księżyc): tryb, barwa, szybkość zmiany, jasność i kula. OnGUI na prymitywach — bez atlasu GuiUtils. Jeden panel dzielony z księżycem; dane przez <see cref="IMagiaLampEdit"/>.</summary>
public sealed class MagiaNightLampPanel : MonoBehaviour {
  /// <summary>
  /// Null means the panel is closed; Draw and Update do nothing until Open sets it again, and the
  /// GameObject itself is kept alive.
  /// </summary>
  internal static IMagiaLampEdit Target { get; private set; }
  internal static bool IsOpen => s_inst != null && Target != null;

  private static MagiaNightLampPanel s_inst;
  private bool _cursorSaved;
  private bool _prevVisible;
  private CursorLockMode _prevLock;
  private int _openedFrame;
  private GUIStyle _title;
  private GUIStyle _label;
  private GUIStyle _btn;
  private GUIStyle _btnOn;
  private Texture2D _bg;
  private Texture2D _swatch;
  private Texture2D _rainbow;
  private float _s = 1f;   // skala panelu, wspólna dla rozmiarów czcionek i układu

  // Gracz dalej od lampy niż ta odległość zamyka panel.
  private const float MaxDist = 8f;
  /// <summary>Panel blokuje menu gry, gdy jest otwarty, oraz jeszcze jedną klatkę po <see cref="Close"/>,
  /// żeby to samo Esc, które zamknęło panel, nie otworzyło menu.</summary>
  internal static bool BlocksMenu => IsOpen || s_closedFrame >= Time.frameCount - 1;
  /// <summary>
  /// Starts well below any real frame number so BlocksMenu is false before the first Close.
  /// </summary>
  private static int s_closedFrame = -10;

  internal static void Open(IMagiaLampEdit lamp) {
    if (lamp == null || Player.m_localPlayer == null) return;
    // Jeden panel na ekranie.
    if (GrimuarUI.IsOpen || InventoryGui.IsVisible() || Menu.IsVisible() || Minimap.IsOpen()) return;
    // One GameObject survives scene loads and is reused by every later Open, so its component
    // state persists between lamps.
    if (s_inst == null) {
      var go = new GameObject("MagiaLampkaPanel");
      DontDestroyOnLoad(go);
      s_inst = go.AddComponent<MagiaNightLampPanel>();
    }
    Target = lamp;
    // Stored so the close-key check in Update can ignore the same frame's input that opened the
    // panel.
    s_inst._openedFrame = Time.frameCount;
    // The cursor state is saved only on the first Open after a Close; reopening on another lamp
    // while open keeps the state from before the panel appeared.
    if (!s_inst._cursorSaved) {
      s_inst._prevLock = Cursor.lockState;
      s_inst._prevVisible = Cursor.visible;
      s_inst._cursorSaved = true;
    }
    GrimuarUI.EnsureCursorFree();
  }

  internal static void Close() {
    if (s_inst == null || Target == null) return;
    // Cleared first so a second Close, from Draw or Update, returns early and restores the cursor
    // only once.
    Target = null;
    // To samo Esc które zamknęło panel nie ma prawa w tej klatce otworzyć menu też
    s_closedFrame = Time.frameCount;
    if (!s_inst._cursorSaved) return;
    s_inst._cursorSaved = false;
    // If the game cursor wrapper throws, the saved state is written straight to Unity's Cursor
    // instead.
    try {
      ZCursor.LockState = s_inst._prevLock;
      if (s_inst._prevVisible) ZCursor.Show(); else ZCursor.Hide();
    } catch (Exception e) {
      MagiaLog.Site("MagiaNightLampPanel.Close", e);
      Cursor.lockState = s_inst._prevLock;
      Cursor.visible = s_inst._prevVisible;
    }
  }

  private void Awake() => MagiaGuiGate.Attach(gameObject, "Lampka", () => Target != null, Draw);

  private void Update() {
    if (Target == null) return;
    var p = Player.m_localPlayer;
    // Distance is measured from the player to the lamp's transform each frame; e.g. stepping 8.1 m
    // away closes the panel.
    if (p == null || p.IsDead() || Vector3.Distance(p.transform.position, Target.transform.position) > MaxDist) { Close(); return; }
    if (MagiaPanelClose.Now(_openedFrame)) { Close(); return; }
    // Reapplied every frame because other game code can recapture the cursor while the panel is
    // open.
    GrimuarUI.EnsureCursorFree();
  }

  private static Texture2D Solid(Color c) {
    var t = new Texture2D(1, 1);
    t.SetPixel(0, 0, c);
    t.Apply();
    return t;
  }

  private bool Styles() {
    // Rozmiary czcionek w układzie bazowym; skala panelu powiększa je tutaj.
    int S(float u) => Mathf.RoundToInt(u * _s);
    // Skin pytamy o POLA, nie tylko o jego istnienie: GUI.skin.label bywa null w pierwszej klatce OnGUI.
    // Draw ponawia próbę, gdy styli nie dostaliśmy.
    if (GUI.skin == null || GUI.skin.label == null || GUI.skin.button == null) return false;
    // Scale is recomputed before fonts are sized, so a resolution change takes effect on the next
    // frame.
    _s = MagiaUiScaleRules.Panel(Screen.height);
    if (_bg == null) {
      _bg = Solid(new Color(0.125f, 0.133f, 0.15f, 0.96f));
      _swatch = Solid(Color.white);
    }
    if (_title == null) {
      _title = new GUIStyle(GUI.skin.label) { fontStyle = FontStyle.Bold, normal = { textColor = new Color(0.81f, 0.72f, 0.55f) } };
      _label = new GUIStyle(GUI.skin.label) { normal = { textColor = new Color(0.91f, 0.88f, 0.81f) } };
      _btn = new GUIStyle(GUI.skin.button) { fontStyle = FontStyle.Bold };
      _btnOn = new GUIStyle(_btn) {
        normal = { textColor = new Color(1f, 0.75f, 0.35f) },
        hover = { textColor = new Color(1f, 0.8f, 0.45f) },
      };
    }
    // Rozmiary ustawiane w każdej klatce — skala zależy od wysokości ekranu.
    _title.fontSize = S(24f);
    _label.fontSize = S(18f);
    _btn.fontSize = S(18f);
    _btnOn.fontSize = _btn.fontSize;
    return true;
  }

  /// <summary>Gradient pełnej tęczy pod suwakiem odcienia — 256×1 ARGB, wrapMode Clamp; tworzony raz.</summary>
  private Texture2D Rainbow() {
    if (_rainbow != null) return _rainbow;
    var t = new Texture2D(256, 1, TextureFormat.ARGB32, false) { wrapMode = TextureWrapMode.Clamp };
    // Dividing by 255 rather than 256 makes the last pixel reach hue 1.0, so the strip spans the
    // full 0..1 slider range.
    for (int i = 0; i < 256; i++) t.SetPixel(i, 0, Color.HSVToRGB(i / 255f, 1f, 1f));
    t.Apply();
    return _rainbow = t;
  }

  /// <summary>
  /// Advances y by 58 units per slider (26 label plus 32 slider) and returns the new value without
  /// applying it.
  /// </summary>
  private float Slider(ref float y, float x, float iw, float u, string label, float v, float min, float max, Texture2D strip = null) {
    GUI.Label(new Rect(x, y, iw, 26f * u), label, _label);
    y += 26f * u;
    var r = new Rect(x, y + 4f * u, iw, 22f * u);
    if (strip != null) GUI.DrawTexture(new Rect(r.x, r.y + 2f * u, r.width, 12f * u), strip);
    var o = GUI.HorizontalSlider(r, v, min, max);
    y += 32f * u;
    return o;
  }

  private void Draw() {
    var t = Target;
    if (t == null) return;
    // Pierwsza klatka po Open — GUI.skin bywa jeszcze niegotowy.
    if (!Styles()) return;
    try {
    bool ctrl = t.EditColor;     // lampa: kolor/szybkość/barwa — księżyc: wyłącznie jasność
    bool ball = t.EditOrb;
    float u = _s;                // jednostka = skala panelu
    float w = 600f * u;          // szerokość panelu
    // The height values match the rows drawn for each case; adding a row needs a matching increase
    // here.
    float h = (ctrl ? 770f : 280f) * u;   // wysokość — księżyc: tylko jasność
    float pad = 18f * u, rowH = 38f * u;
    // The 20-unit margin scales with the panel, e.g. 40 px at scale 2.
    var r = MagiaNightLampPanelRules.Place(Screen.width, Screen.height, w, h, 20f * u);
    GUI.DrawTexture(r, _bg);
    float y = r.y + pad;
    float x0 = r.x + pad;
    float iw = w - 2f * pad;

    GUI.Label(new Rect(x0, y, iw - 40f * u, rowH), t.PanelTitle ?? "Lampka runiczna", _title);
    if (GUI.Button(new Rect(r.xMax - pad - 34f * u, y, 34f * u, 34f * u), "×", _btn)) {
      Close();
      return;
    }
    y += rowH + 4f * u;

    int mode = t.Mode;
    // Three equal buttons with two 8-unit gaps between them, e.g. iw 564 at scale 1 gives mw
    // 182.67.
    float mw = (iw - 16f * u) / 3f;
    for (int i = 0; i < 3; i++)
      if (GUI.Button(new Rect(x0 + i * (mw + 8f * u), y, mw, rowH), Cap(MagiaNightLampRules.ModeNames[i]), i == mode ? _btnOn : _btn))
        t.SetMode(i);
    y += rowH + 12f * u;

    if (ctrl) {
      int preset = t.PresetNow();
      GUI.Label(new Rect(x0, y, iw, 26f * u), "Barwa: " + (preset >= 0 ? MagiaNightLampRules.PresetNames[preset] : "własna"), _label);
      y += 28f * u;
      int np = MagiaNightLampRules.PresetHue.Length;
      float pW2 = (iw - (np - 1) * 6f * u) / np;
      // kafelki we właściwych kolorach
      for (int i = 0; i < np; i++) {
        var bt = new Rect(x0 + i * (pW2 + 6f * u), y, pW2, 40f * u);
        if (GUI.Button(bt, "", i == preset ? _btnOn : _btn)) t.SetPreset(i);
        var pc = GUI.color;
        GUI.color = Color.HSVToRGB(MagiaNightLampRules.PresetHue[i], MagiaNightLampRules.PresetSat[i], 1f);
        GUI.DrawTexture(new Rect(bt.x + 5f * u, bt.y + 5f * u, bt.width - 10f * u, bt.height - 10f * u), _swatch);
        GUI.color = pc;
      }
      y += 48f * u;

      // Small thresholds ignore slider jitter so the setter runs only on a real drag.
      float nh = Slider(ref y, x0, iw, u, "Odcień (cała tęcza)", t.Hue, 0f, 1f, Rainbow()); if (Mathf.Abs(nh - t.Hue) > 0.001f) t.SetHue(nh);
      float ns = Slider(ref y, x0, iw, u, "Nasycenie: " + Mathf.RoundToInt(t.Sat * 100) + "% (0 = białe światło)", t.Sat, 0f, 1f); if (Mathf.Abs(ns - t.Sat) > 0.005f) t.SetSat(ns);
    }
    float ng = Slider(ref y, x0, iw, u, "Jasność (zasięg światła): " + Mathf.RoundToInt(t.Gain * 100) + "%", t.Gain, 0.2f, 4f);
    // Applied values are snapped to steps of 0.05, e.g. 1.234 becomes 1.25; the 0.01 threshold is
    // below one step.
    if (Mathf.Abs(ng - t.Gain) > 0.01f) t.SetGain(Mathf.Round(ng * 20) / 20f);
    if (ball) {
    float ns2 = Slider(ref y, x0, iw, u, "Rozmiar kuli: " + Mathf.RoundToInt(t.Size * 100) + "%", t.Size, 0.4f, 9f);
    if (Mathf.Abs(ns2 - t.Size) > 0.01f) t.SetSize(Mathf.Round(ns2 * 20) / 20f);
    float nh2 = Slider(ref y, x0, iw, u, "Odległość kuli od płytki: " + t.Height.ToString("0.00") + " m", t.Height, 0f, 2f);
    if (Mathf.Abs(nh2 - t.Height) > 0.01f) t.SetHeight(Mathf.Round(nh2 * 20) / 20f);
    }

    if (ctrl) {
    GUI.Label(new Rect(x0, y, iw, 26f * u), "Zmiana koloru", _label);
    y += 28f * u;
    int sp = t.Speed;
    for (int i = 0; i < 3; i++)
      if (GUI.Button(new Rect(x0 + i * (mw + 8f * u), y, mw, rowH), MagiaNightLampRules.SpeedNames[i], i == sp ? _btnOn : _btn))
        t.SetSpeed(i);
    y += rowH + 8f * u;

    // Efekt światła — tylko dla lampy z kulą
    if (ball) {
    GUI.Label(new Rect(x0, y, iw, 26f * u), MagiaLang.L("Efekt światła", "Light effect"), _label);
    y += 28f * u;
    int nf = MagiaNightLampRules.FxNames.Length;
    int fx = t.Fx;
    float fw = (iw - (nf - 1) * 6f * u) / nf;
    // Mniejsza czcionka na tym rzędzie, żeby nazwy efektów zmieściły się w przyciskach
    var baseF = new GUIStyle(_btn) { fontSize = Mathf.RoundToInt(_btn.fontSize * 0.82f), clipping = TextClipping.Overflow };
    var onF = new GUIStyle(_btnOn) { fontSize = baseF.fontSize, clipping = TextClipping.Overflow };
    for (int i = 0; i < nf; i++)
      if (GUI.Button(new Rect(x0 + i * (fw + 6f * u), y, fw, rowH),
          MagiaLang.L(MagiaNightLampRules.FxNames[i], MagiaNightLampRules.FxNamesEn[i]),
          i == fx ? onF : baseF))
        t.SetFx(i);
    y += rowH + 8f * u;
    }

    // Podgląd bieżącego koloru
    var prev = GUI.color;
    GUI.color = t.ColorNow();
    GUI.DrawTexture(new Rect(x0, y, iw, 10f * u), _swatch);
    GUI.color = prev;
    }
    } catch (Exception e) {
      MagiaLog.Site("MagiaNightLampPanel.Draw", e);
      // Any error while drawing closes the panel, so a broken lamp cannot raise the same exception
      // every frame.
      Close();
    }
  }

  /// <summary>
  /// Empty or null names pass through unchanged.
  /// </summary>
  private static string Cap(string s) => string.IsNullOrEmpty(s) ? s : char.ToUpper(s[0]) + s.Substring(1);
}
