/*
 * Makes IMGUI windows look like the in-game store window. Ensure harvests fonts and the frame,
 * dark-panel and button sprites from StoreGui's hierarchy into static fields. If those fonts are
 * missing, it falls back to loaded fonts found by name prefix that contain every Polish letter.
 * Apply, Window, Dark, ButtonBack, Label and Button read those fields to style GUIStyles and to
 * draw 9-sliced backgrounds through Sliced, which draws only during Repaint events. Colors come
 * from OdynPanelStyle RGBA arrays. Rich-text tags are stripped because styled text has rich text
 * turned off. SelfTest checks the pure rules without IMGUI.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using BepInEx.Logging;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MagiaRuniczna
{
    // Wygląd okien gry jak w oknie kupca: czcionki i sprite'y pobrane ze StoreGui.
    internal static class GamePanelSkin
    {
        // ąćęłńóśźż + wielkie odpowiedniki.
        internal const string PolishLetters = "ąćęłńóśźżĄĆĘŁŃÓŚŹŻ";

        /// <summary>
        /// Harvested fonts; while one is null, Apply leaves the style's existing font untouched.
        /// </summary>
        private static Font s_title, s_body;
        private static Sprite s_frame, s_dark, s_button;
        /// <summary>
        /// Default tint for the dark panel, overwritten by the color of the store's "Items" image
        /// when that image is found.
        /// </summary>
        private static Color s_darkColor = new Color(0f, 0f, 0f, 0.56f);
        /// <summary>
        /// Set by the first Ensure call; after that, while the title font is still null, Ensure
        /// retries only when StoreGui.instance exists.
        /// </summary>
        private static bool s_tried;
        /// <summary>
        /// Keyed by the source style reference, so each distinct style gets exactly one accent
        /// clone.
        /// </summary>
        private static readonly Dictionary<GUIStyle, GUIStyle> s_accent =
            new Dictionary<GUIStyle, GUIStyle>();
        /// <summary>
        /// Lazily created by White and used for every flat-color rectangle.
        /// </summary>
        private static Texture2D s_white;

        // Usuwamy tylko tagi <color>, <b>, <i>, <size>; pojedynczy '<' w tekście zostaje.
        private static readonly Regex s_tags = new Regex(
            "</?(color|b|i|size)[^>]*>", RegexOptions.CultureInvariant);

        /// <summary>
        /// Null becomes "", and "" is returned as is; "&lt;b&gt;x&lt;/b&gt;" becomes "x", while "a
        /// &lt; b" is kept because the pattern needs one of the four tag names right after '&lt;'.
        /// </summary>
        internal static string Plain(string s)
        {
            return string.IsNullOrEmpty(s) ? (s ?? "") : s_tags.Replace(s, "");
        }

        // Tablica RGBA -> Color.
        internal static Color C(float[] c)
        {
            // Needs at least four elements; a shorter array throws IndexOutOfRangeException.
            return new Color(c[0], c[1], c[2], c[3]);
        }

        /// <summary>
        /// Computed once at type initialization, so later changes to the OdynPanelStyle arrays do
        /// not reach these colors.
        /// </summary>
        internal static readonly Color Text = C(OdynPanelStyle.TextColor);
        internal static readonly Color Head = C(OdynPanelStyle.HeaderColor);
        internal static readonly Color Accent = C(OdynPanelStyle.NoteColor);
        internal static readonly Color ButtonText = C(OdynPanelStyle.ButtonTextColor);

        // Odcień ostrzegawczy: czerwony > 0.85, zielony i niebieski < 0.7.
        internal static bool IsWarnTint(Color c)
        {
            // Example: (1, 0.45, 0.4) is a warning tint, while cream (0.9, 0.75, 0.45) is not,
            // because its green is 0.7 or more.
            return c.r > 0.85f && c.g < 0.7f && c.b < 0.7f;
        }

        internal static int Size(float u, float sc)
        {
            // Example: u = 18 with sc = 1.3 gives 23.4, which rounds to 23.
            return Mathf.RoundToInt(u * sc);
        }

        internal static float Scale(float sw, float sh)
        {
            // Passes the player's GUI scale preference, clamped by GuiScaleSetting, on to
            // OdynPanelStyle.Scale.
            return OdynPanelStyle.Scale(sw, sh, GuiScaleSetting());
        }

        private static float GuiScaleSetting()
        {
            try
            {
                // A missing key yields 1; a stored 3 is clamped to 2 and a stored 0.2 to 0.5.
                return Mathf.Clamp(PlayerPrefs.GetFloat("GuiScale", 1f), 0.5f, 2f);
            }
            catch (Exception e)
            {
                // Any exception while reading the preference falls back to a neutral scale of 1.
                MagiaLog.Site("MagiaGamePanelSkin#L28", e);
                return 1f;
            }
        }

        /// <summary>
        /// Both getters call Ensure first, so reading a font triggers the harvest or a retry.
        /// </summary>
        internal static Font TitleFont { get { Ensure(); return s_title; } }
        internal static Font BodyFont { get { Ensure(); return s_body; } }

        // Czy czcionka ma wszystkie polskie litery.
        private static bool HasPolish(Font f)
        {
            if (f == null)
            {
                return false;
            }

            try
            {
                string p = PolishLetters;
                // Every letter must be present; the first missing one returns false.
                for (int i = 0; i < p.Length; i++)
                {
                    if (f.HasCharacter(p[i]))
                    {
                        continue;
                    }
                    return false;
                }
                return true;
            }
            catch (Exception e)
            {
                MagiaLog.Site("MagiaGamePanelSkin#L41", e);
                return false;
            }
        }

        // Źródłowa czcionka assetu albo pierwsza pasująca z jego fallbacków.
        private static Font Src(TMP_FontAsset a, bool polish)
        {
            if (a == null)
            {
                return null;
            }

            try
            {
                // The source font is accepted when Polish letters aren't required or it has all of
                // them. Otherwise the fallback table is searched depth-first, and the first match
                // wins.
                if (a.sourceFontFile != null && (!polish || HasPolish(a.sourceFontFile)))
                {
                    return a.sourceFontFile;
                }
                if (a.fallbackFontAssetTable != null)
                {
                    foreach (TMP_FontAsset fb in a.fallbackFontAssetTable)
                    {
                        Font rb = Src(fb, polish);
                        if (rb != null)
                        {
                            return rb;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                MagiaLog.Site("GamePanelSkin.Src", e);
            }

            return null;
        }

        internal static void Ensure()
        {
            // Once a title font exists, the harvest is done for good.
            if (s_tried && s_title != null)
            {
                return;
            }

            // Dopóki brak czcionki tytułowej, ponawiamy, gdy StoreGui jest dostępne.
            if (s_tried && StoreGui.instance == null)
            {
                return;
            }

            // Marks the attempt before scanning, so a failing store read still counts as tried.
            s_tried = true;
            TMP_FontAsset head = null, body = null;

            try
            {
                StoreGui store = StoreGui.instance;
                if (store != null && store.m_rootPanel != null)
                {
                    // The first TMP text named "topic", including inactive ones, supplies the
                    // title font asset.
                    foreach (TMP_Text t in store.m_rootPanel.GetComponentsInChildren<TMP_Text>(true))
                    {
                        if (t != null && t.gameObject.name == "topic" && t.font != null)
                        {
                            head = t.font;
                            break;
                        }
                    }

                    // The body font asset comes from the buy button's label.
                    TMP_Text bt = store.m_buyButton != null
                        ? store.m_buyButton.GetComponentInChildren<TMP_Text>(true)
                        : null;
                    if (bt != null)
                    {
                        body = bt.font;
                    }

                    foreach (Image im in store.m_rootPanel.GetComponentsInChildren<Image>(true))
                    {
                        if (im == null || im.sprite == null)
                        {
                            continue;
                        }

                        string n = im.gameObject.name;
                        // Frame and dark sprites keep the first match because of the null checks,
                        // whereas the button sprite below is overwritten on every retry.
                        if (n == "border (1)" && s_frame == null)
                        {
                            s_frame = im.sprite;
                        }
                        else if (n == "Items" && s_dark == null)
                        {
                            s_dark = im.sprite;
                            s_darkColor = im.color;
                        }
                    }

                    Image btn = store.m_buyButton != null
                        ? store.m_buyButton.GetComponent<Image>()
                        : null;
                    if (btn != null)
                    {
                        s_button = btn.sprite;
                    }
                }
            }
            catch (Exception e)
            {
                MagiaLog.Site("GamePanelSkin.Store", e);
            }

            // Both fonts must contain the Polish letters; otherwise Src falls through to the
            // asset's fallbacks or returns null.
            s_title = Src(head, true);
            s_body = Src(body, true);

            // The scan only fills slots that are still empty; for each slot, the first font in
            // enumeration order that matches wins.
            if (s_body == null || s_title == null)
            {
                // Zapas: załadowane czcionki po nazwie, z polskimi literami.
                try
                {
                    foreach (Font f in Resources.FindObjectsOfTypeAll(typeof(Font)))
                    {
                        if (f == null)
                        {
                            continue;
                        }

                        if (s_title == null && f.name.StartsWith("Norsebold",
                            StringComparison.OrdinalIgnoreCase) && HasPolish(f))
                        {
                            s_title = f;
                        }
                        if (s_body == null && f.name.StartsWith("NotoSerif",
                            StringComparison.OrdinalIgnoreCase) && HasPolish(f))
                        {
                            s_body = f;
                        }
                    }
                }
                catch (Exception e)
                {
                    MagiaLog.Site("GamePanelSkin.Fonts", e);
                }
            }

            // The title falls back to the body font. If both are still null, the early-return
            // check fails and Ensure retries on later calls while StoreGui exists.
            if (s_title == null)
            {
                s_title = s_body;
            }

            // Reports which assets were found, with placeholder wording for each one that is
            // missing.
            MagiaLog.Once("gameskin.look",
                "Wygląd okien jak okno kupca: tytuł " +
                (s_title != null ? s_title.name : "BRAK (czcionka IMGUI)") +
                ", tekst " + (s_body != null ? s_body.name : "BRAK (czcionka IMGUI)") +
                ", deska " + (s_frame != null ? s_frame.name : "zastępcza") +
                ", przycisk " + (s_button != null ? s_button.name : "zastępczy"),
                LogLevel.Warning);
        }

        // Ustawia czcionkę skórki, rozmiar i kolor tekstu we wszystkich stanach stylu.
        internal static void Apply(GUIStyle st, float size, Color col,
            bool title = false, bool bold = false)
        {
            if (st == null)
            {
                return;
            }

            Ensure();

            Font f = title ? TitleFont : BodyFont;
            if (f != null)
            {
                st.font = f;
            }

            // Fractional sizes are rounded and floored at 1; for example, 0.4 becomes 1.
            st.fontSize = Mathf.Max(1, Mathf.RoundToInt(size));
            // Tytuły bez pogrubienia.
            st.fontStyle = bold && !title ? FontStyle.Bold : FontStyle.Normal;
            // Rich text is off, so any tag that reaches the style would print literally; callers
            // strip tags with Plain.
            st.richText = false;
            // The color is written to every listed state so that hovering or pressing doesn't swap
            // it for the style's own colors.
            st.normal.textColor = col;
            st.hover.textColor = col;
            st.active.textColor = col;
            st.focused.textColor = col;
            st.onNormal.textColor = col;
            st.onHover.textColor = col;
            st.onActive.textColor = col;
        }

        private static Texture2D White
        {
            get
            {
                if (s_white == null)
                {
                    s_white = new Texture2D(1, 1);
                    s_white.SetPixel(0, 0, Color.white);
                    s_white.Apply();
                    // HideAndDontSave keeps the texture out of the hierarchy and prevents it from
                    // being saved or unloaded with scenes.
                    s_white.hideFlags = HideFlags.HideAndDontSave;
                }
                return s_white;
            }
        }

        // 9-slice sprite'a z narożnikami wg jego ramki; bez sprite'a płaski prostokąt w kolorze tint.
        internal static void Sliced(Rect r, Sprite sp, float sc, Color tint)
        {
            // Layout and input events skip drawing entirely; only Repaint paints.
            if (Event.current == null || Event.current.type != EventType.Repaint)
            {
                return;
            }

            // The tint is multiplied by the current GUI.color so outer fades and alpha still
            // apply; the color is restored on both exit paths.
            Color prev = GUI.color;
            GUI.color = new Color(
                tint.r * prev.r, tint.g * prev.g, tint.b * prev.b, tint.a * prev.a);

            if (sp == null || sp.texture == null)
            {
                GUI.DrawTexture(r, White);
                GUI.color = prev;
                return;
            }

            Texture2D tex = sp.texture;
            Rect tr = sp.textureRect;
            Vector4 b = sp.border;
            // Screen pixels per sprite pixel. Example: sc = 1.5 with 100 pixels per unit gives
            // 1.5, so a 10-pixel sprite border becomes 15 on screen; pixelsPerUnit is floored at
            // 1.
            float px = sc * 100f / Mathf.Max(1f, sp.pixelsPerUnit);

            // Each border is capped at half the rect, so opposite borders never cross. Example:
            // width 20 with a 15-pixel border gives 10 per side.
            float bx = Mathf.Min(b.x * px, r.width / 2f);
            float bz = Mathf.Min(b.z * px, r.width / 2f);
            float by = Mathf.Min(b.y * px, r.height / 2f);
            float bw = Mathf.Min(b.w * px, r.height / 2f);

            float[] xs = { r.x, r.x + bx, r.xMax - bz, r.xMax };
            // Sprite borders are x = left, y = bottom, z = right and w = top. Screen y grows
            // downward, so the top row uses w, while vs runs from the texture's top down because
            // texture v starts at the bottom.
            float[] ys = { r.y, r.y + bw, r.yMax - by, r.yMax };
            float[] us = { tr.x, tr.x + b.x, tr.xMax - b.z, tr.xMax };
            float[] vs = { tr.yMax, tr.yMax - b.w, tr.y + b.y, tr.y };

            for (int iy = 0; iy < 3; iy++)
            {
                for (int ix = 0; ix < 3; ix++)
                {
                    Rect rr = new Rect(xs[ix], ys[iy], xs[ix + 1] - xs[ix], ys[iy + 1] - ys[iy]);
                    // Slices thinner than half a pixel are skipped, for example the middle column
                    // when the borders fill the whole width.
                    if (rr.width <= 0.5f || rr.height <= 0.5f)
                    {
                        continue;
                    }

                    // Normalizes the slice to 0..1 texture coordinates, starting at the lower v
                    // edge. The middle slices are stretched rather than tiled.
                    Rect uv = new Rect(
                        us[ix] / tex.width,
                        vs[iy + 1] / tex.height,
                        (us[ix + 1] - us[ix]) / tex.width,
                        (vs[iy] - vs[iy + 1]) / tex.height);

                    GUI.DrawTextureWithTexCoords(rr, tex, uv);
                }
            }

            GUI.color = prev;
        }

        internal static void Window(Rect r, float sc)
        {
            Ensure();
            // The frame extends 20·sc beyond the content rect on every side.
            float bd = 20f * sc;
            Rect outer = new Rect(r.x - bd, r.y - bd, r.width + 2f * bd, r.height + 2f * bd);

            if (s_frame != null)
            {
                // The dark fill, inset by half the border, is drawn first so the frame sprite
                // lands on top of it.
                Sliced(new Rect(outer.x + bd * 0.5f, outer.y + bd * 0.5f,
                    outer.width - bd, outer.height - bd), null, sc,
                    new Color(0.05f, 0.04f, 0.03f, 0.92f));
                Sliced(outer, s_frame, sc, Color.white);
            }
            else
            {
                // Without a frame sprite: a flat brown outer rect, then the dark content rect over
                // it.
                Sliced(outer, null, sc, new Color(0.3f, 0.2f, 0.1f, 1f));
                Sliced(r, null, sc, new Color(0.07f, 0.06f, 0.05f, 0.96f));
            }
        }

        internal static void Dark(Rect r, float sc)
        {
            Ensure();
            // Uses the harvested sprite and color, or a flat translucent black when no sprite was
            // found.
            Sliced(r, s_dark, sc, s_dark != null ? s_darkColor : new Color(0f, 0f, 0f, 0.56f));
        }

        internal static void ButtonBack(Rect r, float sc, bool hover, bool enabled, bool selected = false)
        {
            Ensure();

            // Precedence is disabled, then selected, then hover, then normal; channel values above
            // 1 brighten the sprite through GUI.color.
            Color tint = !enabled ? new Color(0.6f, 0.6f, 0.6f, 0.7f)
                : selected ? new Color(1.25f, 1.1f, 0.85f, 1f)
                : hover ? new Color(1.15f, 1.15f, 1.15f, 1f)
                : Color.white;

            if (s_button != null)
            {
                Sliced(r, s_button, sc, tint);
            }
            else
            {
                // Fallback: a border-colored rect, then a darker inner rect inset by a fixed 2
                // pixels (not scaled) and multiplied by the tint.
                Sliced(r, null, sc, new Color(0.74f, 0.49f, 0.11f, tint.a));
                Sliced(new Rect(r.x + 2f, r.y + 2f, r.width - 4f, r.height - 4f),
                    null, sc, new Color(0.29f * tint.r, 0.29f * tint.g, 0.29f * tint.b, tint.a));
            }
        }

        // Kopia wskazanego stylu w kolorze Accent, z czcionką/rozmiarem/wyrównaniem/wrap
        // kopiowanymi ze źródła, żeby nie zmieniać współdzielonego stylu w miejscu.
        // Cachowane per źródłowy styl, żeby OnGUI nie klonowało co klatkę.
        internal static GUIStyle AccentOf(GUIStyle st)
        {
            if (st == null)
            {
                return null;
            }

            GUIStyle ac;
            // Clones once per source style. The fields below are re-copied on every call, so
            // changes to the source propagate; other properties keep their values from when the
            // clone was made.
            if (!s_accent.TryGetValue(st, out ac) || ac == null)
            {
                ac = new GUIStyle(st);
                s_accent[st] = ac;
            }

            ac.font = st.font;
            ac.fontSize = st.fontSize;
            ac.fontStyle = st.fontStyle;
            ac.alignment = st.alignment;
            ac.wordWrap = st.wordWrap;
            ac.clipping = st.clipping;
            ac.richText = false;
            ac.padding = st.padding;
            // Only the normal state is recolored.
            ac.normal.textColor = Accent;
            return ac;
        }

        // Label w skórce: bez tagów, z cieniem MagiaUiSkin.ShadowLabel. Gdy GUI.color ma
        // odcień ostrzegawczy, tekst rysujemy stylem w kolorze Accent.
        internal static void Label(Rect r, string text, GUIStyle st)
        {
            Color prev = GUI.color;
            // The warning check reads the incoming GUI.color. The color is then reset to white,
            // keeping its alpha, so the style's own text color shows; it is restored afterwards.
            bool accentTinted = IsWarnTint(prev);
            GUI.color = new Color(1f, 1f, 1f, prev.a);
            MagiaUiSkin.ShadowLabel(r, Plain(text), accentTinted ? AccentOf(st) : st);
            GUI.color = prev;
        }

        internal static void Label(Rect r, GUIContent c, GUIStyle st)
        {
            // Null content draws an empty string.
            Label(r, c != null ? c.text : "", st);
        }

        // Tło przycisku ze sprite'a (9-slice) + tekst z cieniem; klik z niewidocznego GUI.Button.
        // Zbyt szeroki tekst dostaje mniejszą czcionkę na czas rysowania.
        internal static bool Button(Rect r, string text, GUIStyle label, float sc,
            bool selected = false)
        {
            Event e = Event.current;
            // A null event means no hover.
            bool hover = e != null && r.Contains(e.mousePosition);
            ButtonBack(r, sc, hover, GUI.enabled, selected);

            Color prev = GUI.color;
            // Disabled buttons draw their text at 60% of the current alpha.
            GUI.color = new Color(1f, 1f, 1f, prev.a * (GUI.enabled ? 1f : 0.6f));

            float inset = ButtonTextInset(sc);
            Rect tr = new Rect(r.x + inset, r.y, Mathf.Max(0f, r.width - 2f * inset), r.height);
            string plain = Plain(text);
            // The shared style's font size is swapped only for this draw and restored right after.
            // A size of 0 (the style default) is never touched.
            int savedFs = label != null ? label.fontSize : 0;
            if (label != null && savedFs > 0)
            {
                label.fontSize = FitFontSize(label.CalcSize(new GUIContent(plain)).x,
                    tr.width, savedFs, sc);
            }
            MagiaUiSkin.ShadowLabel(tr, plain, label);
            if (label != null && savedFs > 0)
            {
                label.fontSize = savedFs;
            }
            GUI.color = prev;

            // An invisible button over the whole rect handles the click; GUI.Button returns true
            // on the frame it is clicked.
            return GUI.Button(r, GUIContent.none, GUIStyle.none);
        }

        internal static float ButtonTextInset(float sc)
        {
            return 10f * sc;
        }

        internal static int FitFontSize(float textW, float availW, int fs, float sc)
        {
            // Returns fs unchanged when the text fits, when fs is not positive, or when there is
            // no room.
            if (fs <= 0 || textW <= availW || availW <= 0f)
            {
                return fs;
            }

            // Overflowing text is capped at 18·sc, not fitted proportionally. With sc = 1, size 20
            // becomes 18, and size 16 stays 16 even if it still overflows.
            int eighteen = Mathf.Max(1, Mathf.RoundToInt(18f * sc));
            return fs <= eighteen ? fs : eighteen;
        }

        // Test czystych reguł bez IMGUI.
        internal static bool SelfTest()
        {
            string plain = Plain("<color=#ffe08a>Nazwa:</color> <b>x</b>");
            bool regex = plain == "Nazwa: x" && Plain(null) == "" && Plain("a < b") == "a < b";
            // Czerwone odcienie są ostrzegawcze, kremowy i biel nie.
            bool warn = IsWarnTint(new Color(1f, 0.45f, 0.4f)) &&
                        IsWarnTint(new Color(1f, 0.55f, 0.5f)) &&
                        !IsWarnTint(new Color(0.9f, 0.75f, 0.45f)) && !IsWarnTint(Color.white);
            // Also requires OdynPanelStyle.Sizes to have exactly three entries.
            bool api3 = OdynPanelStyle.Sizes.Length == 3;
            bool fit = ButtonTextInset(1f) == 10f
                && FitFontSize(100f, 150f, 20, 1f) == 20
                && FitFontSize(170f, 150f, 20, 1f) == 18
                && FitFontSize(170f, 150f, 18, 1f) == 18;
            return regex && warn && api3 && fit;
        }
    }
}
