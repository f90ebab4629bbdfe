using System;
using System.Collections.Generic;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// Oprawa okien w stylu Pasa runicznego (IMGUI): cienka rama okna, karty, przyciski ze
    /// skórki gry, pasek zapasu, kafel runy i ustawienie obok ekwipunku. Wszystko skalowane
    /// przez sc; marginesy liczone tu, żeby panele (Kolektor, Biżuteria, Przetwornik,
    /// Piedestał, Stół Norn) miały te same odstępy.
    /// </summary>
    internal static class MagiaPasChrome
    {
        static readonly Color CardFill = new Color(0.09f, 0.075f, 0.06f, 0.92f);
        static readonly Color CardEdge = new Color(0.55f, 0.42f, 0.24f, 0.85f);
        static readonly Color DividerCol = new Color(0.75f, 0.67f, 0.51f, 0.8f);
        static readonly Color BarTrack = new Color(0.06f, 0.05f, 0.045f, 0.95f);
        static readonly Color BarOn = new Color(0.90f, 0.62f, 0.22f, 0.98f);
        static readonly Color BarOff = new Color(0.45f, 0.42f, 0.38f, 0.9f);
        static readonly Color TileSel = new Color(1f, 0.82f, 0.45f, 1f);
        static readonly HashSet<string> s_logged = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>Grubość ramy cienkiego okna (sc = 1: 10 px).</summary>
        internal static float ThinEdgePad(float sc) { return 10f * sc; }

        internal static float WideEdgePad(float sc) { return 16f * sc; }

        /// <summary>Odstęp od krawędzi okna, w którym mieści się rama GamePanelSkin (20·sc) i oddech.</summary>
        internal static float LargeEdgePad(float sc) { return 22f * sc; }

        internal static float CardBorderPx(float sc) { return Mathf.Max(1f, 2f * sc); }

        /// <summary>Cienkie okno: ciemne tło pod całym prostokątem i złota obwódka.</summary>
        internal static void WindowThin(Rect r, float sc)
        {
            if (!Repaint()) return;
            float b = CardBorderPx(sc);
            Fill(r, new Color(0.05f, 0.04f, 0.03f, 0.94f));
            Frame(r, b, CardEdge);
            Frame(new Rect(r.x + b + 1f, r.y + b + 1f, r.width - 2f * (b + 1f), r.height - 2f * (b + 1f)), Mathf.Max(1f, sc), new Color(0f, 0f, 0f, 0.6f));
        }

        internal static Rect ContentRectThin(Rect panel, float sc)
        {
            float p = ThinEdgePad(sc) + CardBorderPx(sc);
            return new Rect(panel.x + p, panel.y + p, Mathf.Max(0f, panel.width - 2f * p), Mathf.Max(0f, panel.height - 2f * p));
        }

        /// <summary>Jeden wpis dziennika na panel (i skalę): rozmiar okna i obszaru treści.</summary>
        internal static void LogContentRectOnce(string who, Rect panel, Rect content, float sc)
        {
            string key = (who ?? "?") + "@" + sc.ToString("0.00");
            if (!s_logged.Add(key)) return;
            MagiaRunicznaPlugin.Log?.LogInfo("Okno " + who + ": " + panel.width.ToString("0") + "×" + panel.height.ToString("0")
                + " px, treść " + content.width.ToString("0") + "×" + content.height.ToString("0") + " (skala " + sc.ToString("0.00") + ")");
        }

        internal static void Card(Rect r, float sc)
        {
            if (!Repaint()) return;
            Fill(r, CardFill);
            Frame(r, CardBorderPx(sc), CardEdge);
        }

        internal static void DividerH(Rect r, float sc)
        {
            if (!Repaint()) return;
            float t = Mathf.Max(1f, sc);
            Fill(new Rect(r.x, r.y + (r.height - t) * 0.5f, r.width, t), DividerCol);
        }

        /// <summary>Pasek zapasu 0..1; wyłączony szary.</summary>
        internal static void Bar(Rect r, float frac, bool on, float sc)
        {
            if (!Repaint()) return;
            if (float.IsNaN(frac)) frac = 0f;
            frac = Mathf.Clamp01(frac);
            float b = Mathf.Max(1f, sc);
            Fill(r, BarTrack);
            Frame(r, b, CardEdge);
            if (frac > 0f) Fill(new Rect(r.x + b, r.y + b, (r.width - 2f * b) * frac, r.height - 2f * b), on ? BarOn : BarOff);
        }

        /// <summary>Kafel jak slot runy Pasa; wybrany dostaje jasną ramkę.</summary>
        internal static void DrawRuneStyleTile(Rect r, float sc, bool picked)
        {
            if (!Repaint()) return;
            Texture2D tex = picked && MagiaBeltAssets.SlotSelected != null ? MagiaBeltAssets.SlotSelected : MagiaBeltAssets.SlotRune;
            if (tex != null) GUI.DrawTexture(r, tex, ScaleMode.StretchToFill, true);
            else { Fill(r, CardFill); Frame(r, CardBorderPx(sc), CardEdge); }
            if (picked) Frame(r, Mathf.Max(2f, 2f * sc), TileSel);
        }

        internal static bool Button(Rect r, string text, GUIStyle st, float sc) { return Button(r, text, st, sc, true); }

        /// <summary>Przycisk skórki gry; wyłączony rysuje się przygaszony i nie klika.</summary>
        internal static bool Button(Rect r, string text, GUIStyle st, float sc, bool enabled)
        {
            bool was = GUI.enabled;
            GUI.enabled = was && enabled;
            bool clicked;
            try { clicked = GamePanelSkin.Button(r, text, st, sc); }
            finally { GUI.enabled = was; }
            return clicked && enabled;
        }

        /// <summary>Wysokość przycisku: co najmniej <paramref name="min"/>, a zawsze tyle, żeby tekst stylu się zmieścił.</summary>
        internal static float ButtonHeight(GUIStyle st, float sc, float min)
        {
            float line = st != null ? (st.fontSize > 0 ? st.fontSize : 14f) * 1.25f : 18f * sc;
            return Mathf.Max(min, line + 12f * sc);
        }

        internal static float ButtonWidth(string text, GUIStyle st, float sc, float min)
        {
            float w = 0f;
            try { if (st != null) w = st.CalcSize(new GUIContent(GamePanelSkin.Plain(text ?? ""))).x; }
            catch (Exception e) { MagiaLog.Site("PasChrome.ButtonWidth", e); }
            return Mathf.Max(min, w + 2f * GamePanelSkin.ButtonTextInset(sc) + 8f * sc);
        }

        /// <summary>Okno po prawej od siatki ekwipunku (gdy widoczny i jest miejsce), inaczej na środku ekranu.</summary>
        internal static void PlaceBesideInventory(float w, float h, float margin, float sc, out float x, out float y)
        {
            float sw = Screen.width, sh = Screen.height;
            x = (sw - w) * 0.5f;
            y = (sh - h) * 0.5f;
            try
            {
                InventoryGui gui = InventoryGui.instance;
                if (gui != null && InventoryGui.IsVisible() && gui.m_player != null)
                {
                    gui.m_player.GetWorldCorners(s_corners);
                    float rx = s_corners[2].x + margin;
                    // GetWorldCorners is y-up; the grid's top edge becomes a GUI y.
                    float ty = sh - s_corners[1].y;
                    if (rx + w <= sw - margin) { x = rx; y = ty; }
                }
            }
            catch (Exception e) { MagiaLog.Site("PasChrome.PlaceBesideInventory", e); }
            x = Mathf.Clamp(x, margin, Mathf.Max(margin, sw - w - margin));
            y = Mathf.Clamp(y, margin, Mathf.Max(margin, sh - h - margin));
        }

        static readonly Vector3[] s_corners = new Vector3[4];

        static bool Repaint() { return Event.current == null || Event.current.type == EventType.Repaint; }

        static void Fill(Rect r, Color c)
        {
            Color prev = GUI.color;
            GUI.color = new Color(c.r, c.g, c.b, c.a * prev.a);
            GUI.DrawTexture(r, Texture2D.whiteTexture);
            GUI.color = prev;
        }

        static void Frame(Rect r, float t, Color c)
        {
            Fill(new Rect(r.x, r.y, r.width, t), c);
            Fill(new Rect(r.x, r.yMax - t, r.width, t), c);
            Fill(new Rect(r.x, r.y + t, t, r.height - 2f * t), c);
            Fill(new Rect(r.xMax - t, r.y + t, t, r.height - 2f * t), c);
        }
    }
}
