/*
 * Draws and drives an IMGUI panel that sits on the local player while they use a Norn table. The
 * panel holds a top-down map where a left click picks a target, three orb meters with hold and
 * essence buttons, per-Norn effect lists, option pickers and a cast button. Open adds the
 * component, and Update closes it when the table is invalid, the large minimap opens, a cancel
 * input is pressed or the player walks away. OnGUI redraws everything on every GUI event and turns
 * clicks into changes of the static selection fields. Those fields outlive the component, and
 * CurRequest turns them into the request used by the quote, the map rings and TargetFor. Casting
 * and essence go out through the table's Send methods, and OnReply stores the answer for display.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace MagiaRuniczna;

/// <summary>
///     Panel Stołu Norn: mapa okolicy z zasięgiem stołu, pylonami i wybranym celem, trzy kule (przygotowanie, żar,
///     esencja) z przyciskami przepływu, lista efektów trzech Norn, wybór wariantu/promienia/czasu i rzut.
/// </summary>
internal sealed class MagiaNornPanel : MonoBehaviour
{
    /// <summary>
    /// The one live panel, or null. Open, Close and OnDisable keep this in step with the
    /// component's lifetime, and IsOpen reads it.
    /// </summary>
    private static MagiaNornPanel s_open;
    /// <summary>
    /// Table the stored target belongs to. TargetFor answers only for this table, and Open drops
    /// the target when a different table is opened.
    /// </summary>
    private static MagiaNornTable s_selTable;
    private static bool s_hasTarget;
    /// <summary>
    /// Picked world point. Map clicks and the 20 m button set y to ground height, while "Moja
    /// pozycja" copies the player's position as it is.
    /// </summary>
    private static Vector3 s_target;
    /// <summary>
    /// Selected effect id. The index fields below are clamped in CurRequest rather than here, so
    /// values left over from another effect still give a valid request.
    /// </summary>
    private static int s_eff;
    private static int s_opt;
    private static int s_group;
    private static int s_radiusIx;
    private static int s_minIx;
    /// <summary>
    /// Last reply or "sent" note, whether it counts as success, and when it was set. It is shown
    /// for 8 s, and only while the current quote is Ok.
    /// </summary>
    private static string s_msg = "";
    private static bool s_msgOk;
    private static float s_msgAt;
    /// <summary>
    /// Time of the last cast click. It starts at -100 so the first click passes the 1 s gap that
    /// OnGUI requires.
    /// </summary>
    private static float s_sentAt = -100f;
    /// <summary>
    /// Which hold button was last seen pressed: 1 pours, 2 quenches and 0 means none. It counts as
    /// active only within 0.15 s of s_holdAt.
    /// </summary>
    private static int s_hold;
    /// <summary>
    /// Static, so the font-shrink notice is logged at most once per run and not once per panel.
    /// </summary>
    private static bool s_overflowLogged;

    private MagiaNornTable _t;
    private Player _p;
    /// <summary>
    /// Cursor state from before the panel opened. _cursorSaved stops later SaveCursor calls from
    /// overwriting it with the freed cursor the panel itself set.
    /// </summary>
    private CursorLockMode _prevLock;
    private bool _prevVisible;
    private bool _cursorSaved;
    private Texture2D _fog;
    private Vector3 _fogCenter;
    private float _fogR;

    internal static bool IsOpen => s_open != null;

    /// <summary>
    /// Also true on the frame the panel closed and on the next one. For example, closed on frame
    /// 500 gives true on 500 and 501 and false on 502.
    /// </summary>
    public static bool BlocksMenu => IsOpen || s_closedFrame >= Time.frameCount - 1;

    /// <summary>
    /// Starts at -10 so BlocksMenu is false from frame 0 until a panel has actually closed.
    /// </summary>
    private static int s_closedFrame = -10;

    private float _fogAt = -100f;
    private readonly List<Vector3> _mapTrees = new(), _mapPieces = new(); // buduj mapę raz – nie co klatka
    /// <summary>
    /// One texture per orb column, with the fill fraction it was last drawn at. The -1 forces a
    /// draw on first use. _orbAt is the earliest unscaled time the next animated redraw may run.
    /// </summary>
    private Texture2D[] _orbTex = new Texture2D[3];
    private float[] _orbFrac = { -1f, -1f, -1f };
    private float _orbAt = -1f;

    internal static void Apply(Harmony h)
    {
    }

    /// <summary>
    /// Closes any existing panel first, so only one component exists at a time. It then attaches a
    /// new one to the player's object and frees the cursor before its first frame.
    /// </summary>
    internal static void Open(MagiaNornTable t, Player p)
    {
        if (t == null || p == null) return;
        Close();
        // Switching tables forgets only the target. The effect, variant, radius and time choices
        // carry over.
        if (s_selTable != t) { s_selTable = t; s_hasTarget = false; }
        s_open = p.gameObject.AddComponent<MagiaNornPanel>();
        s_open._t = t;
        s_open._p = p;
        s_open.SaveCursor();
        MagiaNornFrame953.Watch(p.gameObject);
    }

    /// <summary>
    /// Clears s_open before restoring and destroying, so the OnDisable of the dying instance sees
    /// s_open != this and leaves the state alone. Each step has its own try, so a cursor error
    /// still destroys the component.
    /// </summary>
    internal static void Close()
    {
        if (s_open == null) return;
        MagiaNornPanel m = s_open;
        s_open = null;
        // Frame stamp for BlocksMenu.
        s_closedFrame = Time.frameCount;
        try { m.RestoreCursor(); } catch (Exception e) { MagiaLog.Site("Norn.PanelCursor", e); }
        try { UnityEngine.Object.Destroy(m); } catch (Exception e) { MagiaLog.Site("Norn.PanelDestroy", e); }
    }

    internal static void Tick()
    {
    }

    /// <summary>
    /// Captures the original cursor only once per component. Every call frees the cursor again, and
    /// Update makes that call each frame while the panel is open.
    /// </summary>
    private void SaveCursor()
    {
        // zapisz stan myszki raz i zwolnij ją natychmiast
        try
        {
            if (!_cursorSaved)
            {
                _prevLock = Cursor.lockState;
                _prevVisible = Cursor.visible;
                _cursorSaved = true;
            }

            GrimuarUI.EnsureCursorFree();
        }
        catch (Exception e)
        {
            MagiaLog.Site("Norn.PanelSave", e);
        }
    }

    /// <summary>
    /// Clears the flag before restoring, so a second call (Close, then OnDisable on the same
    /// instance) does nothing. If ZCursor throws, it falls back to setting Unity's Cursor directly.
    /// </summary>
    private void RestoreCursor()
    {
        if (!_cursorSaved) return;
        _cursorSaved = false;
        try
        {
            ZCursor.LockState = _prevLock;
            if (_prevVisible) ZCursor.Show();
            else ZCursor.Hide();
        }
        catch (Exception e)
        {
            MagiaLog.Site("Norn.PanelRestore", e);
            try
            {
                Cursor.lockState = _prevLock;
                Cursor.visible = _prevVisible;
            }
            catch (Exception e2) { MagiaLog.Site("Norn.PanelRestore2", e2); }
        }
    }

    /// <summary>
    /// Covers removal by any path other than Close, such as the component being disabled or the
    /// player object destroyed. Static state then never points at a dead panel, and the cursor is
    /// still returned.
    /// </summary>
    private void OnDisable()
    {
        if (s_open == this)
        {
            s_open = null;
            s_closedFrame = Time.frameCount;
        }

        RestoreCursor();
    }

    /// <summary>
    /// Frees only textures this instance created. The static vignette texture is kept for later
    /// panels.
    /// </summary>
    private void OnDestroy()
    {
        if (_fog != null) UnityEngine.Object.Destroy(_fog);
        DestroyOrbs();
    }

    /// <summary>
    /// Checks run in order: table and local player still valid, large map open, cancel input, then
    /// distance. Any exception closes the panel, so input is not left captured.
    /// </summary>
    private void Update()
    {
        try
        {
            if (_t == null || !_t.Valid || _p == null || _p != Player.m_localPlayer)
            {
                Close();
                return;
            }

            if (Minimap.instance != null && Minimap.instance.m_largeRoot != null &&
                Minimap.instance.m_largeRoot.activeSelf)
            {
                Close();
                return; // mapa i stół dzielą myszkę
            }

            bool esc;
            try
            {
                // Escape is read through both ZInput and legacy Input. Gamepad B and the Inventory
                // button close the panel too. If ZInput throws, only the raw Escape key is
                // checked.
                esc = ZInput.GetKeyDown(KeyCode.Escape) || Input.GetKeyDown(KeyCode.Escape) ||
                      ZInput.GetButtonDown("JoyButtonB") || ZInput.GetButtonDown("Inventory");
            }
            catch (Exception e)
            {
                MagiaLog.Site("Norn.PanelEsc", e);
                esc = Input.GetKeyDown(KeyCode.Escape);
            }

            if (esc)
            {
                Close();
                return;
            }

            // Leash of 8 m between player and table; stepping further away closes the panel.
            if (Vector3.Distance(_p.transform.position, _t.transform.position) > 8f)
            {
                Close();
                return; // odszedł od stołu – wracasz do świata bez szturchania Escem
            }

            // Frees the cursor again every frame while the panel stays open.
            SaveCursor();
        }
        catch (Exception e)
        {
            MagiaLog.Site("Norn.PanelUpdate", e);
            Close();
        }
    }

    /// <summary>
    /// Falls back to Effects[0] for an unknown id, and clamps every index to the current effect's
    /// arrays. For example, s_radiusIx 3 with two radii gives Radii[1]. Minutes, Option and Group
    /// stay 0 when the effect has none of them. Dx/Dz (the offset from the table) and Biome are
    /// filled only when a target exists.
    /// </summary>
    private static MagiaNornRules.Request CurRequest(MagiaNornTable t)
    {
        MagiaNornRules.Effect eff = MagiaNornRules.Get(s_eff) ?? MagiaNornRules.Effects[0];
        MagiaNornRules.Request req = new() { Effect = eff.Id };
        req.Radius = eff.Radii[Mathf.Clamp(s_radiusIx, 0, eff.Radii.Length - 1)];
        req.Minutes = eff.Minutes != null ? eff.Minutes[Mathf.Clamp(s_minIx, 0, eff.Minutes.Length - 1)] : 0;
        req.Option = eff.Options != null ? Mathf.Clamp(s_opt, 0, eff.Options.Length - 1) : 0;
        req.Group = eff.NeedsGroup ? Mathf.Clamp(s_group, 0, MagiaNornRules.Groups.Length - 1) : 0;
        if (t != null && s_hasTarget)
        {
            req.Dx = s_target.x - t.transform.position.x;
            req.Dz = s_target.z - t.transform.position.z;
            req.Biome = MagiaNornWorld.BiomeAt(s_target);
        }

        return req;
    }

    /// <summary>
    /// Returns false with radius 0 when there is no target or it belongs to another table. at is
    /// still set to s_target either way. The radius is the one the current selection would cast
    /// with.
    /// </summary>
    internal static bool TargetFor(MagiaNornTable t, out Vector3 at, out float radius)
    {
        at = s_target;
        radius = 0f;
        if (t == null || !s_hasTarget || t != s_selTable) return false;
        radius = CurRequest(t).Radius;
        return true;
    }

    /// <summary>
    /// A refusal gets the "Odmowa: " prefix and the success flag decides its colour. The timestamp
    /// starts the 8 s display window.
    /// </summary>
    internal static void OnReply(bool ok, string msg)
    {
        s_msg = (ok ? "" : "Odmowa: ") + msg;
        s_msgOk = ok;
        s_msgAt = Time.time;
    }

    // --- GUI ---
    private static UnityEngine.GUIStyle[] s_st;
    /// <summary>
    /// Together with s_stSc, this keys the s_st style array. Both are compared every OnGUI, so a UI
    /// scale or skin change rebuilds all styles and empties s_fit.
    /// </summary>
    private static GUISkin s_stSkin; // generacja skina GUI: przebudowa styli po wyczyszczeniu cache'a
    private static float s_stSc = -1f;
    private static readonly Color Muted = new(0.93f, 0.89f, 0.8f, 1f); // kremowy
    private static readonly Color Warn = new(1f, 0.55f, 0.45f, 1f);
    private static readonly Color Ok = new(0.55f, 0.77f, 0.47f, 1f);

    private static readonly Color PrepFill = new(0.45f, 0.62f, 0.95f, 0.95f);
    private static readonly Color EssFill = new(0.9f, 0.4f, 0.75f, 0.98f);
    private static readonly Color Gold = new(0.95f, 0.78f, 0.35f, 1f);
    /// <summary>
    /// Key mixes the style's hash, the label's hash and the rounded width. It is emptied past 600
    /// entries and whenever the styles are rebuilt.
    /// </summary>
    private static readonly Dictionary<long, GUIStyle> s_fit = new(); // memo per (styl, napis, szerokość)
    /// <summary>
    /// Last unscaled time a hold button was seen pressed on Repaint.
    /// </summary>
    private static float s_holdAt = -10f;

    /// <summary>
    /// Starts from the skin's label and lets GamePanelSkin.Apply style it, then sets size, weight,
    /// alignment, wrap and text colours again so these win over whatever Apply set. Size never
    /// drops below 10 px, so 8.4 becomes 10. If Apply throws, the style is still built.
    /// </summary>
    private static GUIStyle Style(float size, Color col, bool bold, TextAnchor align, bool wrap = false)
    {
        GUIStyle s = new(GUI.skin.label) { alignment = align, wordWrap = wrap, clipping = TextClipping.Clip };
        s.padding = new RectOffset(0, 0, 0, 0);
        try { GamePanelSkin.Apply(s, size, col, false, bold); }
        catch (Exception e) { MagiaLog.Site("Norn.Style", e); }
        s.fontSize = Mathf.Max(10, Mathf.RoundToInt(size));
        s.fontStyle = bold ? FontStyle.Bold : FontStyle.Normal;
        s.alignment = align;
        s.wordWrap = wrap;
        s.normal.textColor = col;
        s.hover.textColor = col;
        s.active.textColor = col;
        return s;
    }

    private static void Fill(Rect r, Color c)
    {
        Color prev = GUI.color;
        GUI.color = c;
        GUI.DrawTexture(r, Texture2D.whiteTexture);
        GUI.color = prev;
    }

    private static void Bar(Rect r, float frac, Color fill, float sc)
    {
        Fill(r, new Color(0.08f, 0.07f, 0.06f, 0.95f));
        float bw = Mathf.Max(1f, 1.5f * sc);
        Color line = new Color(0.35f, 0.28f, 0.18f, 0.75f);
        Fill(new Rect(r.x, r.y, r.width, bw), line);
        Fill(new Rect(r.x, r.yMax - bw, r.width, bw), line);
        float f = Mathf.Clamp01(frac);
        if (f > 0.001f) Fill(new Rect(r.x + 1f, r.y + 1f, (r.width - 2f) * f, r.height - 2f), fill);
    }

    /// <summary>
    /// Dot count is about 1.15 per pixel of radius, clamped to 48–280. A 100 px radius gives 115
    /// dots, 20 px gives 48, and 300 px gives 280. Dots whose centre is outside the map rect are
    /// skipped, which clips the ring to the map.
    /// </summary>
    private static void Ring(Rect map, Vector2 c, float rPx, Color col, float dot)
    {
        // okrąg z kropek, rysowany tylko wewnątrz mapy
        if (rPx < 1f) return;
        int n = Mathf.Clamp(Mathf.RoundToInt(rPx * 1.15f), 48, 280);
        for (int i = 0; i < n; i++)
        {
            float a = i * Mathf.PI * 2f / n;
            Vector2 p = new(c.x + Mathf.Cos(a) * rPx, c.y + Mathf.Sin(a) * rPx);
            if (map.Contains(p)) Fill(new Rect(p.x - dot * 0.5f, p.y - dot * 0.5f, dot, dot), col);
        }
    }

    // Okrąg czytelny na każdej mapie – podkład ciemny, na nim kolor
    private static void RingSoft(Rect map, Vector2 c, float rPx, Color col, float sc)
    {
        // First a wider dark ring tinted from the colour, then the coloured ring on top at the
        // same centre. Dot sizes are at least 3.2 px and 1.8 px.
        Ring(map, c, rPx, new Color(col.r * 0.35f, col.g * 0.3f, col.b * 0.15f, 0.9f),
            Mathf.Max(3.2f, 4.2f * sc));
        Ring(map, c, rPx, col, Mathf.Max(1.8f, 2.4f * sc));
    }

    private static void Dot(Vector2 p, float s, Color fill, Color outline)
    {
        Fill(new Rect(p.x - s * 0.7f, p.y - s * 0.7f, s * 1.4f, s * 1.4f), outline);
        Fill(new Rect(p.x - s * 0.45f, p.y - s * 0.45f, s * 0.9f, s * 0.9f), fill);
    }

    /// <summary>
    /// Draws a plus shape rather than a rotated square: two outline bars, then two thinner fill
    /// bars. At s = 6 the outline bars are 2.64 × 12 px.
    /// </summary>
    private static void Diamond(Vector2 p, float s, Color fill, Color outline)
    {
        Fill(new Rect(p.x - s * 0.22f, p.y - s, s * 0.44f, s * 2f), outline);
        Fill(new Rect(p.x - s, p.y - s * 0.22f, s * 2f, s * 0.44f), outline);
        Fill(new Rect(p.x - s * 0.15f, p.y - s * 0.82f, s * 0.3f, s * 1.64f), fill);
        Fill(new Rect(p.x - s * 0.82f, p.y - s * 0.15f, s * 1.64f, s * 0.3f), fill);
    }

    /// <summary>
    /// Triangle outline from three strokes, then thinner fill strokes over it. The tip is s ahead
    /// of p, and the base corners are 0.55 s back and 0.55 s to each side. A near-zero direction
    /// falls back to screen-up (negative y).
    /// </summary>
    private static void Arrow(Vector2 p, Vector2 dir, float s, Color fill, Color outline)
    {
        // strzałka z kresek, czubkiem w dir (dir w pikselach ekranu)
        if (dir.sqrMagnitude < 0.0001f) dir = new Vector2(0f, -1f);
        dir.Normalize();
        Vector2 side = new(-dir.y, dir.x);
        Vector2 tip = p + dir * s;
        Vector2 l = p - dir * s * 0.55f + side * s * 0.55f, r = p - dir * s * 0.55f - side * s * 0.55f;
        Stroke(tip, l, outline, s * 0.28f);
        Stroke(tip, r, outline, s * 0.28f);
        Stroke(l, r, outline, s * 0.22f);
        Stroke(tip, l, fill, s * 0.16f);
        Stroke(tip, r, fill, s * 0.16f);
        Stroke(l, r, fill, s * 0.12f);
    }

    /// <summary>
    /// Stamps squares of width w along the segment, spaced about half the width (at least 0.8 px),
    /// with 2 to 48 steps. Length 20 px at w 4 gives n = 10, so 11 stamps. Segments under 0.5 px
    /// get one square.
    /// </summary>
    private static void Stroke(Vector2 a, Vector2 b, Color col, float w)
    {
        Vector2 d = b - a;
        float len = d.magnitude;
        if (len < 0.5f)
        {
            Fill(new Rect(a.x - w * 0.5f, a.y - w * 0.5f, w, w), col);
            return;
        }

        int n = Mathf.Clamp(Mathf.RoundToInt(len / Mathf.Max(0.8f, w * 0.5f)), 2, 48);
        for (int i = 0; i <= n; i++)
        {
            float t = i / (float)n;
            Vector2 p = a + d * t;
            Fill(new Rect(p.x - w * 0.5f, p.y - w * 0.5f, w, w), col);
        }
    }

    private static Texture2D s_mapVig; // winieta mapy jest cienką teksturą

    /// <summary>
    /// Texture built once and shared by all panels. Alpha is distance from the centre divided by
    /// 63.5. It stays 0 up to 1.02, then rises on a smoothstep to 220 at 1.34. Edge midpoints sit
    /// near 1.0, so only the corners darken.
    /// </summary>
    private static void DrawMapVignette(Rect mapR)
    {
        // środek czysty, narożniki miękko przyciemnione
        if (s_mapVig == null)
        {
            s_mapVig = new Texture2D(128, 128, TextureFormat.RGBA32, false);
            s_mapVig.filterMode = FilterMode.Bilinear;
            s_mapVig.wrapMode = TextureWrapMode.Clamp;
            s_mapVig.name = "MR_NornMapVig943";
            Texture2D tex = s_mapVig;
            Color32[] px = new Color32[128 * 128];
            float c0 = 63.5f;
            for (int y = 0; y < 128; y++)
            {
                for (int x = 0; x < 128; x++)
                {
                    float r = Mathf.Sqrt((x - c0) * (x - c0) + (y - c0) * (y - c0)) / c0;
                    float t = Mathf.Clamp01((r - 1.02f) / 0.32f);
                    t = t * t * (3f - 2f * t);
                    px[y * 128 + x] = new Color32(10, 8, 5, (byte)Mathf.RoundToInt(t * 220f));
                }
            }

            tex.SetPixels32(px);
            // Second argument makes the texture non-readable after upload; the pixels are never
            // read back.
            tex.Apply(false, true);
        }

        Color prev = GUI.color;
        GUI.color = Color.white;
        GUI.DrawTexture(mapR, s_mapVig, ScaleMode.StretchToFill, true);
        GUI.color = prev;
    }

    /// <summary>
    /// Draws the chrome through MagiaPasChrome.Button with a blank label, then overlays the real
    /// label centred, bold and with a shadow. The label is shrunk by FitFont942 to the padded inner
    /// width. A selected button is tinted gold and a disabled one grey. A click counts only when
    /// enabled.
    /// </summary>
    private static bool Btn943(Rect r, string label, GUIStyle st, float sc, bool enabled = true, bool selected = false)
    {
        Color prev = GUI.color;
        if (selected) GUI.color = new Color(1f, 0.85f, 0.45f, 1f);
        else if (!enabled) GUI.color = new Color(0.82f, 0.78f, 0.7f, 1f);
        bool clicked = MagiaPasChrome.Button(r, " ", st, sc, true);
        GUI.color = new Color(1f, 1f, 1f, 1f);
        Color textCol = enabled ? (st != null ? st.normal.textColor : GamePanelSkin.ButtonText) : new Color(0.9f, 0.86f, 0.76f, 1f);
        GUIStyle tst = new GUIStyle(st != null ? st : GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold, wordWrap = false, clipping = TextClipping.Overflow };
        tst.normal.textColor = textCol;
        tst.hover.textColor = textCol;
        tst.active.textColor = textCol;
        float pad = MagiaNorn942Layout.BtnPad(sc);
        Rect inner = new(r.x + pad, r.y, Mathf.Max(0f, r.width - 2f * pad), r.height);
        tst = FitFont942(tst, label, inner.width, sc);
        // Colours are set again because FitFont942 may return a style cached from an earlier call,
        // with that caller's colours.
        tst.normal.textColor = textCol;
        tst.hover.textColor = textCol;
        tst.active.textColor = textCol;
        MagiaUiSkin.ShadowLabel(inner, label ?? "", tst);
        GUI.color = prev;
        return enabled && clicked;
    }

    /// <summary>
    /// Thin wrapper kept for call sites; behaviour is entirely Btn943's.
    /// </summary>
    private static bool Btn(Rect r, string label, GUIStyle st, float sc, bool enabled = true,
        bool selected = false)
    {
        return Btn943(r, label, st, sc, enabled, selected);
    }

    private void RefreshFog(Vector3 center, float viewR)
    {
        Minimap mm = Minimap.instance;
        if (mm == null)
            return;
        if (Time.time - _fogAt < 2f && (center - _fogCenter).sqrMagnitude < 1f &&
            Mathf.Abs(viewR - _fogR) < 1f && _fog != null)
            return;
        _fogAt = Time.time;
        _fogCenter = center;
        _fogR = viewR;
        try
        {
            if (!MagiaNorn942Fog.Ready) return; // brak danych odkrycia – brak mgły, nie awaria
            if (_fog == null)
            {
                _fog = new Texture2D(64, 64, TextureFormat.RGBA32, false)
                    { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
            }

            int sz = mm.m_textureSize;
            float px = mm.m_pixelSize;
            Color32[] col = new Color32[64 * 64];
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    float wx = center.x + (x + 0.5f) / 64f * (2f * viewR) - viewR;
                    float wz = center.z + (y + 0.5f) / 64f * (2f * viewR) - viewR;
                    int i = Mathf.FloorToInt(wx / px + sz * 0.5f);
                    int j = Mathf.FloorToInt(wz / px + sz * 0.5f);
                    bool known = MagiaNorn942Fog.Explored(mm, i, j, sz);
                    col[y * 64 + x] = known ? new Color32(0, 0, 0, 0) : new Color32(18, 16, 14, 235);
                }
            }

            _fog.SetPixels32(col);
            _fog.Apply(false);
        }
        catch (Exception e) { MagiaLog.Site("Norn.Fog", e); }
    }

    /// <summary>
    /// Destroys and nulls each orb texture, so Orb would rebuild them if called later.
    /// </summary>
    private void DestroyOrbs()
    {
        for (int i = 0; i < 3; ++i)
            if (_orbTex[i] != null)
            {
                UnityEngine.Object.Destroy(_orbTex[i]);
                _orbTex[i] = null;
            }
    }

    /// <summary>
    /// Texture side is d rounded and clamped to 32–192, so d 150.4 gives 150. It is rebuilt only
    /// when missing or resized, and redrawn when tick is set or frac moved by 0.002 or more.
    /// Otherwise the old texture is returned. Phase uses unscaled time, so the orbs animate while
    /// the game is paused. Each orb is offset by 2.1.
    /// </summary>
    private Texture2D Orb(int i, float d, float frac, Color c, bool tick)
    {
        int size = Mathf.Clamp(Mathf.RoundToInt(d), 32, 192);
        Texture2D tex = _orbTex[i];
        bool rebuild = tex == null || tex.width != size;
        if (!rebuild && !tick && Mathf.Abs(frac - _orbFrac[i]) < 0.002f) return tex;
        if (rebuild)
        {
            if (tex != null) UnityEngine.Object.Destroy(tex);
            tex = new Texture2D(size, size, TextureFormat.RGBA32, false)
                { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp, name = "MR_NornKula" + i };
            _orbTex[i] = tex;
        }

        Color32[] px = new Color32[size * size];
        float phase = Time.unscaledTime * 2.2f + i * 2.1f;
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                MagiaNorn942Orb.Pixel(x, y, size, frac, phase, c.r, c.g, c.b, out float r, out float g, out float b, out float a);
                // Rows are written flipped, because SetPixels32 row 0 is the bottom of the texture
                // while y here counts from the top.
                px[(size - 1 - y) * size + x] = new Color32((byte)(r * 255f), (byte)(g * 255f), (byte)(b * 255f), (byte)(a * 255f));
            }
        }

        tex.SetPixels32(px);
        tex.Apply(false);
        _orbFrac[i] = frac;
        return tex;
    }

    /// <summary>
    /// Returns the style unchanged when the bold, unwrapped label fits the width minus padding on
    /// both sides. Otherwise it copies the style with a scaled font, never below 70 % of the base
    /// size or 8. Example: base 16, available 100 px, text 160 px gives floor(10) against
    /// round(11.2) = 11, so 11. A font size of 0 is treated as 14. Widths of 4 px or less are left
    /// alone.
    /// </summary>
    private static GUIStyle FitFont942(GUIStyle st, string label, float w, float sc)
    {
        if (st == null || string.IsNullOrEmpty(label)) return st;
        long key = ((long)st.GetHashCode() << 32) ^ (label.GetHashCode() * 31L) ^ Mathf.RoundToInt(w);
        if (s_fit.TryGetValue(key, out GUIStyle cached)) return cached;
        // Crude bound on memory: the whole memo is dropped once it passes 600 entries.
        if (s_fit.Count > 600) s_fit.Clear();
        GUIStyle w2 = st;
        float pad = MagiaNorn942Layout.BtnPad(sc);
        float avail = w - 2f * pad;
        GUIStyle calc = new GUIStyle(st) { fontStyle = FontStyle.Bold, wordWrap = false };
        float tw = calc.CalcSize(new GUIContent(label)).x;
        if (tw > avail && avail > 4f)
        {
            int baseSize = st.fontSize > 0 ? st.fontSize : 14;
            int want = Mathf.Max(Mathf.RoundToInt(baseSize * 0.7f), Mathf.FloorToInt(baseSize * avail / tw));
            w2 = new GUIStyle(st) { fontSize = Mathf.Max(8, want) };
            if (!s_overflowLogged)
            {
                s_overflowLogged = true;
                MagiaRunicznaPlugin.Log?.LogInfo($"Stół Norn: panel: napis „{label}” {tw:0} px > {avail:0} px – czcionka {baseSize}→{w2.fontSize}");
            }
        }

        s_fit[key] = w2;
        return w2;
    }

    /// <summary>
    /// Fits the font to the full rect width before handing it to Btn.
    /// </summary>
    private static bool FitBtn(Rect r, string label, GUIStyle st, float sc, bool enabled = true, bool selected = false)
    {
        return Btn(r, label, FitFont942(st, label, r.width, sc), sc, enabled, selected);
    }

    // przycisk przytrzymywany: stan trzymania odnawiany w Repaint, gdy wciśnięta mysz jest nad przyciskiem
    private static void HoldBtn(Rect r, string label, GUIStyle st, float sc, bool enabled, int kind)
    {
        bool active = enabled && s_hold == kind && Time.unscaledTime - s_holdAt < 0.15f;
        Btn(r, label, FitFont942(st, label, r.width, sc), sc, enabled, active);
        Event e = Event.current;
        if (!enabled || e == null) return;
        bool inside = r.Contains(e.mousePosition);
        if (e.type == EventType.Repaint && inside && Input.GetMouseButton(0))
        {
            s_hold = kind;
            s_holdAt = Time.unscaledTime;
        }
    }

    /// <summary>
    /// Order matters: the style cache, layout, window and close button come first. Then the map and
    /// its markers, map clicks, target buttons, the orb columns, Norn effect lists, option pickers,
    /// and finally the quote and cast button. The quote reads the selection after this pass's
    /// clicks have changed it.
    /// </summary>
    private void OnGUI()
    {
        // Draws nothing while the console is open.
        if (MagiaHudGate.ConsoleOpen) return;
        try
        {
            if (_t == null || !_t.Valid) return;
            // Large map open: draw nothing. Update closes the panel on the same condition.
            if (Minimap.instance != null && Minimap.instance.m_largeRoot != null &&
                Minimap.instance.m_largeRoot.activeSelf)
                return;

            float sc = MagiaUiScaleRules.Panel(Screen.height);
            MagiaNornRules.Settings cfg = MagiaNornBoot.S;
            MagiaNornRules.State st = _t.State;
            int status = MagiaNornRules.Status(st);
            float range = _t.Range;
            Vector3 tp = _t.transform.position;

            // Rebuilds styles when there are none yet, when the scale changed, or when GUI.skin is
            // a different object.
            if (s_st == null || !Mathf.Approximately(s_stSc, sc) || s_stSkin != GUI.skin)
            {
                s_stSc = sc;
                s_stSkin = GUI.skin;
                s_fit.Clear(); // style się zmieniły – stary cache nieaktualny
                s_st = new[]
                {
                    Style(26f * sc, GamePanelSkin.Head, true, TextAnchor.MiddleLeft), // 0 nagłówek
                    Style(16f * sc, GamePanelSkin.Text, false, TextAnchor.MiddleLeft), // 1 etykieta
                    Style(15f * sc, GamePanelSkin.Text, false, TextAnchor.UpperLeft, true), // 2 opis efektu
                    Style(14f * sc, Muted, false, TextAnchor.UpperLeft, true), // 3 powiadomienie (w podkładzie neutralnym)
                    Style(16f * sc, GamePanelSkin.Head, true, TextAnchor.MiddleLeft), // 4 sekcja
                    Style(15f * sc, GamePanelSkin.ButtonText, true, TextAnchor.MiddleCenter), // 5 przycisk
                    Style(19f * sc, GamePanelSkin.ButtonText, true, TextAnchor.MiddleCenter), // 6 "Rzuć"
                    Style(15f * sc, Warn, true, TextAnchor.UpperLeft, true), // 7 ostrzeżenie
                    Style(15f * sc, Ok, true, TextAnchor.UpperLeft, true), // 8 sukces
                    Style(16f * sc, GamePanelSkin.Head, true, TextAnchor.MiddleCenter), // 9 nagłówek kolumny
                    Style(16f * sc, Warn, true, TextAnchor.MiddleCenter),
                    Style(15f * sc,
                        new Color(MagiaNornRules.NornColors[0][0], MagiaNornRules.NornColors[0][1],
                            MagiaNornRules.NornColors[0][2], 1f), true, TextAnchor.MiddleLeft), // 11 Urd
                    Style(15f * sc,
                        new Color(MagiaNornRules.NornColors[1][0], MagiaNornRules.NornColors[1][1],
                            MagiaNornRules.NornColors[1][2], 1f), true, TextAnchor.MiddleLeft), // 12 Wurd
                    Style(15f * sc,
                        new Color(MagiaNornRules.NornColors[2][0], MagiaNornRules.NornColors[2][1],
                            MagiaNornRules.NornColors[2][2], 1f), true, TextAnchor.MiddleLeft), // 13 Skuld
                    Style(14f * sc, Muted, false, TextAnchor.UpperCenter, true), // 14 podpis pod kulą (przygotowany / przegrzany)
                };
            }

            // Names for the cached style slots. The comments at the array build give each slot's
            // role.
            GUIStyle title = s_st[0], label = s_st[1], descSt = s_st[2], dimSt = s_st[3];
            GUIStyle btnSt = s_st[5], castSt = s_st[6], warnSt = s_st[7], okSt = s_st[8];
            GUIStyle rightHead = s_st[9], warnHead = s_st[10], subSt = s_st[14];

            float bh = MagiaPasChrome.ButtonHeight(GUI.skin.button, sc, 30f * sc);
            MagiaNorn942Layout.L lay = MagiaNorn942Layout.Compute(Screen.width, Screen.height, bh);
            float line = lay.Line, gap = lay.Gap;
            MagiaPasChrome.WindowThin(new Rect(lay.Win.X, lay.Win.Y, lay.Win.W, lay.Win.H), sc);
            Rect inner = new(lay.Content.X, lay.Content.Y, lay.Content.W, lay.Content.H);
            Rect titleR = new(lay.Title.X, lay.Title.Y, lay.Title.W, lay.Title.H);
            GamePanelSkin.Label(titleR, "Stół Norn – " + MagiaNornRules.StatusName(status), title);
            // Returns straight after Close so nothing is drawn by a panel that is being destroyed.
            if (Btn(new Rect(lay.Close.X, lay.Close.Y, lay.Close.W, lay.Close.H), "X", btnSt, sc, true))
            {
                Close();
                return;
            }

            // --- lewa połowa: mapa 943 (biomy+pylony+cel); awaryjnie minimapa gracza ---
            float mapSide = lay.Map.W;
            Rect mapR = new(lay.Map.X, lay.Map.Y, mapSide, mapSide);
            // Half-width of the map view in metres: 12 % beyond the table range so the range ring
            // sits inside, with a minimum of 30. Range 50 gives 56.
            float viewR = Mathf.Max(30f, range * 1.12f);
            Fill(mapR, new Color(0.05f, 0.05f, 0.05f, 1f));
            // Texture drawing happens only on Repaint. Markers and clicks below still run on every
            // event type.
            if (Event.current != null && Event.current.type == EventType.Repaint)
            {
                try
                {
                    MagiaNorn943Map.MarkPanel();
                    // The tree and piece lists are recollected only when the map module reports a
                    // change in position, range or pylon count. Otherwise the lists from the last
                    // build are passed again.
                    if (MagiaNorn943Map.NeedsBuild(tp, range, _t.Pylons))
                        MagiaNorn943Map.CollectNear(tp, viewR, _mapTrees, _mapPieces);
                    Texture2D nm = MagiaNorn943Map.Get(tp, range, _mapTrees, _mapPieces, _t.Pylons);
                    if (nm != null)
                    {
                        GUI.DrawTexture(mapR, nm, ScaleMode.StretchToFill, false);
                        Texture2D wm = MagiaNorn943Map.WaterTex;
                        // The water overlay is skipped while the map is still building. Its alpha
                        // and UV offset come from TickWater.
                        if (wm != null && !MagiaNorn943Map.Building)
                        {
                            // przesuwane odbicie na wodzie
                            MagiaNorn943Map.TickWater(Time.time, out float wa, out Vector2 off);
                            Color prev = GUI.color;
                            GUI.color = new Color(1f, 1f, 1f, wa);
                            GUI.DrawTextureWithTexCoords(mapR, wm, new Rect(off.x, off.y, 1f, 1f), true);
                            GUI.color = prev;
                        }
                    }
                    else if (Minimap.instance != null && Minimap.instance.m_mapTexture != null)
                    {
                        // Fallback view using the game minimap: UVs are the world offset over the
                        // world width of the minimap texture, plus 0.5. With a width of 10000 m, a
                        // table at x 500 and viewR 56, u0 = 0.5444 and the width is 0.0112.
                        float mapWS = Minimap.instance.m_textureSize * Minimap.instance.m_pixelSize;
                        float u0 = (tp.x - viewR) / mapWS + 0.5f;
                        float v0 = (tp.z - viewR) / mapWS + 0.5f;
                        float uWid = (2f * viewR) / mapWS;
                        GUI.DrawTextureWithTexCoords(mapR, Minimap.instance.m_mapTexture,
                            new Rect(u0, v0, uWid, uWid), false);
                    }
                }
                catch (Exception e) { MagiaLog.Site("Norn943.PanelMapa", e); }
            }

            // winieta: środek czysty, rogi miękko przygaszone
            if (Event.current != null && Event.current.type == EventType.Repaint)
                DrawMapVignette(mapR);
            // Pixels per metre. A 400 px map with viewR 56 gives about 3.57. toPx subtracts z
            // because screen y grows downward, so north is at the top.
            float scale = mapSide / (2f * viewR);
            System.Func<Vector3, Vector2> toPx = wp =>
                new Vector2(mapR.center.x + (wp.x - tp.x) * scale, mapR.center.y - (wp.z - tp.z) * scale);
            // The gold ring is the table's own range, centred on the table, which is the map
            // centre.
            RingSoft(mapR, mapR.center, range * scale, Gold, sc); // zasięg stołu
            Diamond(mapR.center, 6f * sc, new Color(0.82f, 0.55f, 1f, 1f), new Color(0.15f, 0.08f, 0.05f, 1f));
            // The player arrow is drawn only when the player is inside the map rect. Forward is
            // flattened and its z negated to match screen y. If the player looks straight up or
            // down, it falls back to up.
            Vector2 pl = toPx(_p.transform.position);
            if (mapR.Contains(pl))
            {
                Vector3 fwd = _p.transform.forward;
                fwd.y = 0f;
                Vector2 fw = fwd.sqrMagnitude > 0.01f ? new Vector2(fwd.x, -fwd.z) : new Vector2(0f, -1f);
                Arrow(pl, fw, 7f * sc, Color.white, new Color(0.08f, 0.08f, 0.1f, 1f));
            }

            // Marks every pylon in MagiaNornPylon.All that falls inside the map, not only those
            // counted for this table.
            foreach (MagiaNornPylon py in MagiaNornPylon.All)
            {
                if (py == null) continue;
                Vector2 pp = toPx(py.transform.position);
                if (mapR.Contains(pp)) Diamond(pp, 4.2f * sc, new Color(0.7f, 0.58f, 1f, 1f), new Color(0.12f, 0.08f, 0.2f, 1f));
            }

            // This style is created anew on every OnGUI call, not taken from s_st.
            GUIStyle tiny = Style(15f * sc, new Color(1f, 0.96f, 0.82f, 1f), true, TextAnchor.MiddleCenter);

            // N u góry mapy z kreską pod spodem
            GamePanelSkin.Label(new Rect(mapR.center.x - 14f * sc, mapR.y + 6f * sc, 28f * sc, line), "N", tiny);
            Fill(new Rect(mapR.center.x - 1f * sc, mapR.y + 6f * sc + line * 0.85f, 2f * sc, 7f * sc),
                new Color(1f, 0.96f, 0.82f, 1f));

            // skala: odcinek z podpisem w metrach
            float barM = MagiaNorn943Rules.ScaleBarMeters(2f * viewR);
            float barPx = barM * scale;
            if (barPx > 8f && barPx < mapSide - 16f * sc)
            {
                float bx = mapR.x + 12f * sc, by = mapR.yMax - 22f * sc;
                Fill(new Rect(bx - 3f * sc, by - 5f * sc, barPx + 6f * sc, 12f * sc),
                    new Color(0.05f, 0.04f, 0.03f, 0.55f));
                Color bar = new Color(1f, 0.96f, 0.82f, 0.98f); // kremowy
                Fill(new Rect(bx, by, barPx, Mathf.Max(2f, 2.4f * sc)), bar);
                Fill(new Rect(bx, by - 4f * sc, Mathf.Max(1.8f, 2.2f * sc), 10f * sc), new Color(1f, 0.96f, 0.82f, 1f));
                Fill(new Rect(bx + barPx - Mathf.Max(1.8f, 2.2f * sc), by - 4f * sc, Mathf.Max(1.8f, 2.2f * sc), 10f * sc), new Color(1f, 0.96f, 0.82f, 1f));
                GamePanelSkin.Label(new Rect(bx - 4f * sc, by + 4f * sc, barPx + 8f * sc, line),
                    MagiaNornRules.Num(barM) + " m", tiny);
            }

            // Request for marker colour and effect ring. It is taken before this pass's choice
            // buttons run, so the ring may lag one event behind a click.
            MagiaNornRules.Request req0 = CurRequest(_t);
            if (s_hasTarget)
            {
                Vector2 tgt = toPx(s_target);
                // Yellow cross when InRange accepts the offset, the warning colour otherwise. The
                // same colour tints the effect-radius ring.
                Color tc = MagiaNornRules.InRange(req0.Dx, req0.Dz, range) ? new Color(1f, 0.92f, 0.45f, 1f) : Warn;
                Fill(new Rect(tgt.x - 6f * sc, tgt.y - 1.4f * sc, 12f * sc, 2.8f * sc), new Color(0.1f, 0.08f, 0.05f, 1f));
                Fill(new Rect(tgt.x - 1.4f * sc, tgt.y - 6f * sc, 2.8f * sc, 12f * sc), new Color(0.1f, 0.08f, 0.05f, 1f));
                Fill(new Rect(tgt.x - 5f * sc, tgt.y - 0.8f * sc, 10f * sc, 1.6f * sc), tc);
                Fill(new Rect(tgt.x - 0.8f * sc, tgt.y - 5f * sc, 1.6f * sc, 10f * sc), tc);
                if (req0.Radius > 0) RingSoft(mapR, tgt, req0.Radius * scale, tc, sc); // zasięg efektu
            }

            Event cur = Event.current;
            // Inverse of toPx: screen offset divided by scale and added to the table position,
            // with z negated again. Height is snapped to the ground. Use() consumes the click so
            // later controls do not see it.
            if (cur != null && cur.type == EventType.MouseDown && cur.button == 0 && mapR.Contains(cur.mousePosition))
            {
                float wx = tp.x + (cur.mousePosition.x - mapR.center.x) / scale;
                float wz = tp.z - (cur.mousePosition.y - mapR.center.y) / scale;
                s_target = new Vector3(wx, 0f, wz);
                s_target.y = MagiaNornWorld.Ground(s_target);
                s_hasTarget = true;
                s_selTable = _t;
                cur.Use();
            }

            // podpis pod mapą
            float ringTop = mapR.yMax + 4f * sc;
            GamePanelSkin.Label(new Rect(inner.x, ringTop, mapSide, line),
                s_hasTarget
                    ? $"Cel: {MagiaNornRules.BiomeName(req0.Biome)}, {MagiaNornRules.Num(Mathf.Sqrt(req0.Dx * req0.Dx + req0.Dz * req0.Dz))} m od stołu"
                    : $"Kliknij mapę, by wybrać cel (złoty okrąg = zasięg {MagiaNornRules.Num(range)} m)", dimSt);
            // Two quick-target buttons split the map width, with one gap between them.
            float bw = (mapSide - gap) / 2f;
            if (FitBtn(new Rect(inner.x, ringTop + line + 2f * sc, bw, bh), "Moja pozycja", btnSt, sc))
            {
                s_target = _p.transform.position;
                s_hasTarget = true;
                s_selTable = _t;
            }
            if (FitBtn(new Rect(inner.x + bw + gap, ringTop + line + 2f * sc, bw, bh), "Przede mną (20 m)", btnSt, sc))
            {
                // Target 20 m along the flattened facing. If the player faces straight up or down,
                // it falls back to world forward (+z).
                Vector3 f = _p.transform.forward;
                f.y = 0f;
                if (f.sqrMagnitude < 0.01f) f = Vector3.forward;
                s_target = _p.transform.position + f.normalized * 20f;
                s_target.y = MagiaNornWorld.Ground(s_target);
                s_hasTarget = true;
                s_selTable = _t;
            }

            // --- prawa połowa: trzy kolumny z kulami (przygotowanie/żar/esencja), pod nimi efekty trzech Norn,
            //     dalej opis, wariant, czas, koszt i rzut ---
            float rx = lay.RightX, rw = lay.RightW;
            float gridW = lay.ColW;
            float colGap = 2f * gap;
            // When flow is off, the hold buttons may be disabled by HoldEnabled and the status
            // line turns into a warning.
            bool flowOn = MagiaEnergyNorn937.FlowOn;
            int essInv = MagiaBifrostPedestalPiece.CountEssenceIn(_p.GetInventory());
            // How much essence the pool can still take. This and the inventory count both gate the
            // +1/+10/Wszystko buttons.
            int room = MagiaNornRules.EssRoom(st.Ess, cfg);
            MagiaNornRules.HeatColor(st.Heat, out float hr, out float hg, out float hb);
            string[] cap1 = { "Przygotowanie " + MagiaNornRules.Num(st.Prep) + "/" + MagiaNornRules.Num(st.Cap) + " Y",
                "Żar " + MagiaNornRules.Num(st.Heat) + "/100", "Esencja w puli " + st.Ess + "/" + cfg.EssCap };
            // A capacity of 0 gives a fraction of 0 instead of dividing by zero. EssCap is taken
            // as at least 1 for the same reason. Heat is shown out of 100.
            float[] frac = { st.Cap > 0f ? st.Prep / st.Cap : 0f, st.Heat / 100f, st.Ess / (float)Mathf.Max(1, cfg.EssCap) };
            Color[] fill = { st.Ready ? new Color(0.55f, 0.85f, 1f) : PrepFill, new Color(hr, hg, hb),
                EssFill };
            // Orbs are drawn only on Repaint. Their animation redraw is throttled to about ten per
            // second by moving _orbAt 0.1 s ahead.
            bool okEv = Event.current != null && Event.current.type == EventType.Repaint;
            bool drawAnim = okEv && Time.unscaledTime >= _orbAt;
            if (drawAnim) _orbAt = Time.unscaledTime + 0.1f;
            for (int i = 0; i < 3; ++i)
            {
                float ox = rx + i * (gridW + colGap);
                GamePanelSkin.Label(new Rect(ox, lay.OrbTop - line, gridW, line), cap1[i],
                    (i == 1 && st.Hot) ? warnHead : rightHead);
                Rect orbR = new(ox + (gridW - lay.OrbD) * 0.5f, lay.OrbTop, lay.OrbD, lay.OrbD);
                if (okEv)
                {
                    Texture2D orb = Orb(i, lay.OrbD, frac[i], fill[i], drawAnim);
                    if (orb != null)
                        GUI.DrawTexture(orbR, orb, ScaleMode.StretchToFill, true);
                }

                float btnTopR = lay.OrbTop + lay.OrbD + 6f * sc;
                string subInfo = "";
                if (i == 0)
                {
                    HoldBtn(new Rect(ox, btnTopR, gridW, bh), "Wlej (przytrzymaj)", btnSt, sc, MagiaNorn942Rules.HoldEnabled(1, st, flowOn), 1);
                    subInfo = st.Ready ? "przygotowany" : "";
                    // Heat overrides the "ready" note: while the table is warm and not prepared,
                    // the prepare column says the heat is quenched first.
                    if (st.Heat > 0.01f && !st.Ready) subInfo = "najpierw wycisza żar";
                }
                else if (i == 1)
                {
                    HoldBtn(new Rect(ox, btnTopR, gridW, bh), "Wycisz (przytrzymaj)", btnSt, sc, MagiaNorn942Rules.HoldEnabled(2, st, flowOn), 2);
                    subInfo = st.Hot ? "PRZEGRZANY – wycisz" : (status == 3 ? "gorący" : "");
                }
                else
                {
                    MagiaNorn942Layout.EssWidths(gridW, gap, sc, out float bSmall, out float bMid, out float bBig);
                    // Buttons need at least one essence in the inventory and room for at least one
                    // in the pool. The amount sent for each button comes from EssAmount.
                    bool canDip = essInv >= 1 && room >= 1;
                    if (FitBtn(new Rect(ox, btnTopR, bSmall, bh), "+1", btnSt, sc, canDip))
                        _t.SendEssence(MagiaNorn942Rules.EssAmount(0, essInv, room));
                    if (FitBtn(new Rect(ox + bSmall + gap, btnTopR, bMid, bh), "+10", btnSt, sc, canDip))
                        _t.SendEssence(MagiaNorn942Rules.EssAmount(1, essInv, room));
                    if (FitBtn(new Rect(ox + bSmall + bMid + 2f * gap, btnTopR, bBig, bh), "Wszystko", btnSt, sc, canDip))
                        _t.SendEssence(MagiaNorn942Rules.EssAmount(2, essInv, room));
                    subInfo = "W ekwipunku: " + essInv;
                }

                GamePanelSkin.Label(new Rect(ox, btnTopR + bh + 2f * sc, gridW, line), subInfo, subSt);
            }
            // Forwards the active hold to the table on each OnGUI event (several per frame), for
            // as long as the 0.15 s window holds.
            if (s_hold != 0 && Time.unscaledTime - s_holdAt < 0.15f) _t.PanelHold942(s_hold);
            // Places the status line under the orb buttons and captions, using the same stacked
            // offsets as the loop above.
            float ctlT = lay.OrbTop + lay.OrbD + 6f * sc + bh + 2f * sc + line + 2f * sc;
            GamePanelSkin.Label(new Rect(rx, ctlT, rw, line),
                (flowOn ? "" : "Wlewanie tylko w zakresie przepływu · ")
                + $"pylony: {_t.Pylons} · zasięg {MagiaNornRules.Num(range)} m", flowOn ? dimSt : warnSt);

            // efekty trzech Norn, z czasem odnowienia
            float colW = gridW; // trzy równe kolumny
            {
                float effTop = lay.EffTop;
                // One column per Norn. Each column lists only the effects whose Norn index
                // matches, each with its remaining cooldown.
                for (int nIx = 0; nIx < 3; ++nIx)
                {
                    float colX = rx + nIx * (colW + colGap);
                    GamePanelSkin.Label(new Rect(colX, effTop, colW, line), MagiaNornRules.NornNames[nIx],
                        s_st[11 + Mathf.Clamp(nIx, 0, 2)]);
                    float yy = effTop + line;
                    foreach (MagiaNornRules.Effect eff in MagiaNornRules.Effects)
                    {
                        if (eff.Norn != nIx) continue;
                        // Seconds left on this effect's cooldown. A positive value adds a short
                        // clock to the label.
                        long left2 = _t.CooldownEnd(eff.Id) - MagiaNornWorld.NowSec();
                        string ltxt = eff.Name + (left2 > 0 ? " (" + MagiaNorn942Rules.ShortClock((int)left2) + ")" : "");
                        if (FitBtn(new Rect(colX, yy, colW, bh * 0.9f), ltxt, btnSt, sc, true, s_eff == eff.Id))
                        {
                            // Choosing a different effect resets variant, radius and time to their
                            // first entry. The creature group is kept.
                            if (s_eff != eff.Id)
                            {
                                s_eff = eff.Id;
                                s_opt = 0;
                                s_radiusIx = 0;
                                s_minIx = 0;
                            }
                        }

                        yy += bh * 0.9f + 3f * sc;
                    }
                }
            }

            // opis, wariant, czas, ostrzeżenia, koszty, rzut

            float ry = lay.DescY;
            // Same fallback as CurRequest, so description, pickers and request always describe the
            // same effect.
            MagiaNornRules.Effect eff0 = MagiaNornRules.Get(s_eff) ?? MagiaNornRules.Effects[0];

            GamePanelSkin.Label(new Rect(rx, ry, rw, line * 1.7f), eff0.Desc, descSt);
            ry = lay.ChoiceY;
            float lw = lay.LabelW;

            // Each picker returns the y for the next row, so rows stack only for the settings this
            // effect has.
            if (eff0.Options != null) ry = Choice(rx, ry, rw, lw, "Wariant", eff0.Options, ref s_opt, btnSt, label, sc, bh);
            if (eff0.NeedsGroup)
            {
                GamePanelSkin.Label(new Rect(rx, ry, lw, bh * 0.85f), "Stwory", label);
                int gN = MagiaNornRules.Groups.Length;
                // Adding gN before subtracting keeps the modulo non-negative, so index 0 steps
                // back to gN - 1.
                if (Btn(new Rect(rx + lw, ry, 36f * sc, bh * 0.85f), "<", btnSt, sc))
                    s_group = (s_group + gN - 1) % gN;
                GamePanelSkin.Label(new Rect(rx + lw + 44f * sc, ry, rw - lw - 88f * sc, bh * 0.85f),
                    MagiaNornRules.Groups[Mathf.Clamp(s_group, 0, gN - 1)].Name, s_st[9]);
                if (Btn(new Rect(rx + rw - 36f * sc, ry, 36f * sc, bh * 0.85f), ">", btnSt, sc))
                    s_group = (s_group + 1) % gN;
                ry += bh * 0.85f + 4f * sc;
            }

            // The radius picker appears only when there is more than one radius. A single radius
            // is used as it is.
            if (eff0.Radii.Length > 1)
            {
                string[] rs = new string[eff0.Radii.Length];
                for (int i = 0; i < rs.Length; ++i) rs[i] = eff0.Radii[i] + " m";
                ry = Choice(rx, ry, rw, lw, "Promień", rs, ref s_radiusIx, btnSt, label, sc, bh);
            }

            if (eff0.Minutes != null)
            {
                string[] ms = new string[eff0.Minutes.Length];
                for (int i = 0; i < ms.Length; ++i) ms[i] = eff0.Minutes[i] + " min";
                ry = Choice(rx, ry, rw, lw, "Czas", ms, ref s_minIx, btnSt, label, sc, bh);
            }

            // Rebuilt after the pickers so the quote uses this pass's choices. Cost, heat and
            // cooldown come from MagiaNornRules.Quote.
            MagiaNornRules.Request req = CurRequest(_t);
            MagiaNornRules.Price price = MagiaNornRules.Quote(st, req, _t.Pylons, MagiaNornWorld.NowSec(), _t.CooldownEnd(req.Effect), cfg);
            // Without a target the quote is forced to fail with a hint, whatever the rules said.
            if (!s_hasTarget)
            {
                price.Ok = false;
                price.Why = "wybierz cel na mapie";
            }

            float castY = lay.CastY;
            float costTop = Mathf.Max(ry + 2f * sc, lay.CostY);
            // Capacity is passed to the price line only when the table is prepared, 0 otherwise.
            GamePanelSkin.Label(new Rect(rx, costTop, rw, line * 2f), MagiaNornRules.PriceLine(price, st.Ready ? st.Cap : 0f), descSt);
            float msgY = costTop + line * 1.9f;
            // One message slot with a fixed order: overheat warning, then the refusal reason, then
            // the last reply if it is under 8 s old.
            if (price.Overheat && price.Ok)
            {
                GamePanelSkin.Label(new Rect(rx, msgY, rw, line * 1.8f),
                    "UWAGA: ten efekt przegrzeje stół – kosztuje więcej esencji (dopłata za każdy punkt żaru ponad 100), przygotowanie przepadnie, trzeba będzie wyciszyć i przygotować od nowa.", warnSt);
            }
            else if (!price.Ok && !string.IsNullOrEmpty(price.Why))
            {
                GamePanelSkin.Label(new Rect(rx, msgY, rw, line * 1.8f), "Nie teraz: " + price.Why, warnSt);
            }
            else if (price.Ok && Time.time - s_msgAt < 8f && !string.IsNullOrEmpty(s_msg))
            {
                GamePanelSkin.Label(new Rect(rx, msgY, rw, line * 1.8f), s_msg, s_msgOk ? okSt : warnSt);
            }

            // Allowed only when the quote is Ok and more than 1 s has passed since the last send.
            bool canCast = price.Ok && Time.time - s_sentAt > 1f;
            string castLbl = price.Ok ? $"Rzuć: {eff0.Name} ({price.Essence} esencji)" : $"Rzuć: {eff0.Name}";
            if (FitBtn(new Rect(rx, castY, rw, bh), castLbl, castSt, sc, canCast))
            {
                s_sentAt = Time.time;
                // Sends the request with the target point. The table's answer later comes back
                // through OnReply and replaces this note.
                _t.SendCast(req, s_target);
                s_msg = "Wysłano prośbę do stołu…";
                s_msgOk = true;
                s_msgAt = Time.time;
            }

            GamePanelSkin.Label(new Rect(inner.x, inner.yMax - line, lay.Map.W, line),
                "Przepływ: przytrzymaj E przy stole albo przyciski pod kulami. Esc zamyka.", dimSt);
        }
        catch (Exception e)
        {
            MagiaLog.Site("Norn.PanelGUI", e);
        }
    }

    /// <summary>
    /// Row of toggle buttons sized by ChoiceW over the space right of the label. A click writes its
    /// index into sel. Returns the y just below the row plus a gap.
    /// </summary>
    private static float Choice(float x, float y, float w, float lw, string label, string[] opts, ref int sel,
        GUIStyle btn, GUIStyle lab, float sc, float btnH)
    {
        float h = btnH * 0.85f;
        float g = 4f * sc;
        GamePanelSkin.Label(new Rect(x, y, lw, h), label, lab);
        int n = opts.Length;
        float bw = MagiaNorn942Layout.ChoiceW(w - lw, n, g);
        for (int i = 0; i < n; ++i)
            if (FitBtn(new Rect(x + lw + i * (bw + g), y, bw, h), opts[i], btn, sc, true, sel == i)) sel = i;
        return y + h + g;
    }
}
