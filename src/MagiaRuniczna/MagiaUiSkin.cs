using System.Collections.Generic;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// Proceduralna skórka interfejsu IMGUI: zaokrąglone karty i wiersze rysowane jako 9-slice,
    /// cień pod kartą, złota poświata, pasek z gradientem oraz etykiety z cieniem.
    /// </summary>
    internal static class MagiaUiSkin
    {
        /// <summary>
        /// Number of procedural textures currently held in s_cache, including entries whose texture
        /// was destroyed elsewhere.
        /// </summary>
        internal static int CachedCount => s_cache.Count;

        /// <summary>
        /// Strips opening and closing color tags so the shadow copies stay one flat colour; other
        /// rich-text tags are left in place.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex s_colorTag =
            new System.Text.RegularExpressions.Regex("</?color[^>]*>",
                System.Text.RegularExpressions.RegexOptions.CultureInvariant);

        /// <summary>Tekst bez znaczników koloru (dla kopii cienia); pusty dla null lub pustego.</summary>
        internal static string ShadowText(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            return s_colorTag.Replace(text, "");
        }

        /// <summary>
        /// Keyed by the source style, so each distinct style gets exactly one shadow copy that is
        /// reused across frames.
        /// </summary>
        private static readonly Dictionary<GUIStyle, GUIStyle> s_shadowStyles =
            new Dictionary<GUIStyle, GUIStyle>();

        /// <summary>Kolor kopii cienia pod etykietą.</summary>
        internal static readonly Color ShadowColor = new Color(0f, 0f, 0f, 0.85f);

        /// <summary>Jak GUI.Label, lecz przy Repaint najpierw rysuje za tekstem cztery kopie bez znaczników
        /// koloru, przesunięte o 1 px w lewo, w prawo, w górę i w dół, w kolorze ShadowColor.
        /// Prostokąt jest zaokrąglany do pełnych pikseli.</summary>
        internal static void ShadowLabel(Rect r, string text, GUIStyle st)
        {
            if (st == null) st = GUI.skin.label;
            // Rounding keeps the 1 px offsets on whole pixels; with fractional positions the four
            // copies would blur into each other.
            float rx = Mathf.Round(r.x), ry = Mathf.Round(r.y);
            r = new Rect(rx, ry, Mathf.Round(r.width), Mathf.Round(r.height));
            if (!string.IsNullOrEmpty(text) && Event.current != null && Event.current.type == EventType.Repaint)
            {
                // Styl kopii trzymany osobno dla każdego stylu źródłowego i synchronizowany z nim.
                if (!s_shadowStyles.TryGetValue(st, out var shadow) || shadow == null)
                {
                    shadow = new GUIStyle(st);
                    s_shadowStyles[st] = shadow;
                }
                // Fields are recopied every call because the source style can be changed after its
                // shadow copy was first made.
                shadow.font = st.font;
                shadow.fontSize = st.fontSize;
                shadow.fontStyle = st.fontStyle;
                shadow.alignment = st.alignment;
                shadow.wordWrap = st.wordWrap;
                // Rich text stays on so any tags left after ShadowText are not drawn as literal
                // text.
                shadow.richText = true;
                shadow.clipping = st.clipping;
                shadow.padding = st.padding;

                shadow.normal.textColor = ShadowColor;

                var txt = ShadowText(text);
                var old = GUI.color;
                // White tint keeps ShadowColor as set but keeps the caller's alpha, so a faded
                // label gets a faded shadow.
                GUI.color = new Color(1f, 1f, 1f, old.a);
                GUI.Label(new Rect(rx - 1f, ry, r.width, r.height), txt, shadow);
                GUI.Label(new Rect(rx + 1f, ry, r.width, r.height), txt, shadow);
                GUI.Label(new Rect(rx, ry - 1f, r.width, r.height), txt, shadow);
                GUI.Label(new Rect(rx, ry + 1f, r.width, r.height), txt, shadow);
                GUI.color = old;
            }
            // Drawn on every event type, not only Repaint, so the label still takes part in IMGUI
            // layout and input.
            GUI.Label(r, text ?? "", st);
        }
        internal const int CardTex = 64;
        /// <summary>Domyślny promień zaokrąglenia rogów tekstury karty.</summary>
        internal const int CardRadius = 14;
        internal const int GlowTex = 128;

        /// <summary>
        /// Keys are built from colours and radius, so each palette combination is generated once
        /// and reused until Release.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> s_cache = new Dictionary<string, Texture2D>();

        // --- paleta ---
        internal static readonly Color PanelTop = new Color(0.157f, 0.169f, 0.192f, 0.98f);
        internal static readonly Color PanelBottom = new Color(0.102f, 0.110f, 0.125f, 0.98f);
        internal static readonly Color CardTop = new Color(0.188f, 0.200f, 0.224f, 1f);
        internal static readonly Color CardBottom = new Color(0.141f, 0.149f, 0.169f, 1f);
        internal static readonly Color RowTop = new Color(0.220f, 0.231f, 0.255f, 1f);
        internal static readonly Color RowBottom = new Color(0.180f, 0.188f, 0.212f, 1f);
        internal static readonly Color SelTop = new Color(0.314f, 0.322f, 0.353f, 1f);
        internal static readonly Color SelBottom = new Color(0.235f, 0.243f, 0.270f, 1f);
        internal static readonly Color BtnTop = new Color(0.275f, 0.286f, 0.314f, 1f);
        internal static readonly Color BtnBottom = new Color(0.196f, 0.204f, 0.227f, 1f);
        internal static readonly Color FieldTop = new Color(0.102f, 0.106f, 0.122f, 1f);
        internal static readonly Color FieldBottom = new Color(0.125f, 0.133f, 0.149f, 1f);
        internal static readonly Color Edge = new Color(0.260f, 0.275f, 0.298f, 1f);
        internal static readonly Color EdgeSel = new Color(0.75f, 0.67f, 0.51f, 1f);
        internal static readonly Color Gold = new Color(0.81f, 0.72f, 0.55f, 1f);
        internal static readonly Color Text = new Color(0.89f, 0.89f, 0.87f, 1f);
        internal static readonly Color Muted = new Color(0.63f, 0.64f, 0.65f, 1f);
        internal static readonly Color BarFrom = new Color(0.376f, 0.549f, 0.745f, 1f);
        internal static readonly Color BarTo = new Color(0.588f, 0.765f, 0.922f, 1f);
        internal static readonly Color BarTrack = new Color(0.086f, 0.090f, 0.102f, 1f);

        // --- tekstury (proceduralne, buforowane w s_cache) ---
        /// <summary>Tekstura karty CardTex x CardTex: pionowy gradient top -> bottom, obwódka w kolorze edge,
        /// rogi zaokrąglone promieniem radius.</summary>
        internal static Texture2D Card(Color top, Color bottom, Color edge, int radius = CardRadius)
        {
            // Colour ToString rounds components, so two nearly equal colours can share one cache
            // entry.
            var key = "card" + top + bottom + edge + radius;
            // A texture destroyed by Unity compares equal to null and is rebuilt instead of
            // returned.
            if (s_cache.TryGetValue(key, out var have) && have != null) return have;
            int n = CardTex;
            var tex = New(n, n);
            var px = new Color[n * n];
            for (int y = 0; y < n; y++)
            {
                for (int x = 0; x < n; x++)
                {
                    float d = RoundDist(x + 0.5f, y + 0.5f, n, n, radius);   // <0 wewnątrz
                    // Alpha fades from 1 to 0 as d goes from -0.5 to 0.5, giving one pixel of
                    // antialiasing on the outline.
                    float inside = Mathf.Clamp01(0.5f - d);                  // 1px antyalias
                    // Texture row 0 is the bottom in Unity, so t is 1 at the top row and 0 at the
                    // bottom, given top and bottom the way Lerp takes them.
                    float t = 1f - (y + 0.5f) / n;                           // 0 dół, 1 góra
                    var c = Color.Lerp(top, bottom, t);
                    // Peaks at d = -0.75, just inside the edge, and falls to 0 at d = 0.75 and d =
                    // -2.25.
                    float rim = Mathf.Clamp01(1.5f - Mathf.Abs(d + 0.75f));  // obwódka ~1.5px w środku krawędzi
                    // Scaling by edge.a means a fully transparent edge colour draws no rim at all,
                    // as Bar relies on.
                    c = Color.Lerp(c, edge, rim * edge.a);
                    c.a *= inside;
                    px[y * n + x] = c;
                }
            }
            tex.SetPixels(px);
            tex.Apply(false);
            return s_cache[key] = tex;
        }

        /// <summary>Biała poświata promienista GlowTex x GlowTex z wygładzonym spadkiem alfy; kolor nadaje GUI.color.</summary>
        internal static Texture2D Glow()
        {
            const string key = "glow";
            if (s_cache.TryGetValue(key, out var have) && have != null) return have;
            int n = GlowTex;
            var tex = New(n, n);
            var px = new Color[n * n];
            for (int y = 0; y < n; y++)
            {
                for (int x = 0; x < n; x++)
                {
                    // Distance from the centre normalised so 1 is the inscribed circle edge;
                    // corners exceed 1 and get alpha 0.
                    float dist = new Vector2(x + 0.5f - n / 2f, y + 0.5f - n / 2f).magnitude / (n / 2f);
                    float a = Mathf.Clamp01(1f - dist);
                    // Smoothstep gives zero slope at both ends, so the glow has no visible ring at
                    // the centre or the rim.
                    a = a * a * (3f - 2f * a);    // smoothstep: długi ogon
                    px[y * n + x] = new Color(1f, 1f, 1f, a);
                }
            }
            tex.SetPixels(px);
            tex.Apply(false);
            return s_cache[key] = tex;
        }

        /// <summary>Miękki czarny cień pod kartami.</summary>
        internal static Texture2D Shadow()
        {
            const string key = "shadow";
            if (s_cache.TryGetValue(key, out var have) && have != null) return have;
            int n = CardTex;
            var tex = New(n, n);
            var px = new Color[n * n];
            // rozmyta obwódka wokół prostokąta o rogach zaokrąglonych jak karta
            for (int y = 0; y < n; y++)
            {
                for (int x = 0; x < n; x++)
                {
                    // Radius 24 and a +12 shift make d reach 0 twelve pixels inside the texture
                    // edge; alpha grows from there to 0.55 at 24 px inside.
                    float d = RoundDist(x + 0.5f, y + 0.5f, n, n, 24f) + 12f;
                    float a = Mathf.Clamp01(-d / 12f) * 0.55f;
                    px[y * n + x] = new Color(0f, 0f, 0f, a);
                }
            }
            tex.SetPixels(px);
            tex.Apply(false);
            return s_cache[key] = tex;
        }

        /// <summary>Poziomy gradient paska (lewa BarFrom -> prawa BarTo), tekstura CardTex x 1.</summary>
        internal static Texture2D BarGradient()
        {
            const string key = "bar";
            if (s_cache.TryGetValue(key, out var have) && have != null) return have;
            var tex = New(CardTex, 1);
            // 63 is CardTex - 1, so x = 0 gives exactly BarFrom and x = 63 exactly BarTo; changing
            // CardTex needs this divisor changed too.
            for (int x = 0; x < CardTex; x++) tex.SetPixel(x, 0, Color.Lerp(BarFrom, BarTo, x / 63f));
            tex.Apply(false);
            return s_cache[key] = tex;
        }

        /// <summary>Odległość ze znakiem do prostokąta o zaokrąglonych rogach (ujemna wewnątrz).</summary>
        internal static float RoundDist(float x, float y, float w, float h, float rad)
        {
            // Standard signed distance for a rounded box: dx, dy are how far past the inner,
            // radius-shrunk rectangle the point lies.
            float dx = Mathf.Abs(x - w / 2f) - (w / 2f - rad);
            float dy = Mathf.Abs(y - h / 2f) - (h / 2f - rad);
            float ax = Mathf.Max(dx, 0f), ay = Mathf.Max(dy, 0f);
            // Outside a corner this is the Euclidean distance to the inner rectangle minus rad;
            // inside it is the negative depth to the nearest side.
            return Mathf.Sqrt(ax * ax + ay * ay) + Mathf.Min(Mathf.Max(dx, dy), 0f) - rad;
        }

        private static Texture2D New(int w, int h)
        {
            // HideAndDontSave keeps the textures out of scene unloads and saving; they live until
            // Release destroys them.
            var t = new Texture2D(w, h, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
            // Clamp stops bilinear filtering from pulling colour from the opposite edge into the
            // 9-slice borders.
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Bilinear;
            return t;
        }

        // --- rysowanie: rozciągliwe karty 9-slice ---
        private static GUIStyle s_slice;

        /// <summary>Rysuje teksturę jako 9-slice z narożnikami cornerTex px, skalowanymi tak, by zajęły border px
        /// (nie więcej niż połowa boku). Tylko przy Repaint.</summary>
        internal static void Slice(Rect r, Texture2D tex, float border, int cornerTex = 16)
        {
            if (tex == null || Event.current == null || Event.current.type != EventType.Repaint) return;
            // Jeden statyczny styl zamiast nowego w każdej klatce.
            if (s_slice == null) s_slice = new GUIStyle();
            s_slice.normal.background = tex;
            s_slice.border = new RectOffset(cornerTex, cornerTex, cornerTex, cornerTex);
            // Capping at half the side stops opposite corners overlapping on small rects; a 20 px
            // tall row caps the border at 10.
            float b0 = Mathf.Min(border, r.width / 2f, r.height / 2f);
            // Example: border 32 with cornerTex 16 gives scale 2, so drawing happens in half size
            // under a 2x matrix.
            float scale = b0 / cornerTex;
            // A scale within 1% of 1 draws directly and skips the matrix change.
            if (Mathf.Abs(scale - 1f) < 0.01f) { s_slice.Draw(r, false, false, false, false); return; }
            // Skala wokół lewego górnego rogu, potem przywrócenie GUI.matrix.
            Matrix4x4 matrix = GUI.matrix;
            GUIUtility.ScaleAroundPivot(Vector2.one * scale, r.position);
            // Dividing by scale makes the rect fill exactly r once the matrix scales it back up
            // around r.position.
            s_slice.Draw(new Rect(r.x, r.y, r.width / scale, r.height / scale), false, false, false, false);
            // GUI.matrix is global IMGUI state; leaving it scaled would distort everything drawn
            // afterwards.
            GUI.matrix = matrix;
        }

        /// <summary>Karta; selected rysuje ją w kolorach zaznaczenia z obwódką EdgeSel. sc = skala interfejsu.</summary>
        internal static void Card(Rect r, float sc, bool selected = false)
        {
            // At sc = 1 the border is 16, equal to the 16 px corner slice, so no scaling is
            // needed.
            Slice(r, selected ? Card(SelTop, SelBottom, EdgeSel) : Card(CardTop, CardBottom, Edge), 14f * sc + 2f * sc, 16);
        }

        /// <summary>Wiersz listy (promień 12); selected rysuje go w kolorach zaznaczenia z obwódką EdgeSel.</summary>
        internal static void Row(Rect r, float sc, bool selected = false)
        {
            Slice(r, selected ? Card(SelTop, SelBottom, EdgeSel, 12) : Card(RowTop, RowBottom, Edge, 12), 12f * sc + 2f * sc, 14);
        }

        /// <summary>Cień pod panelem/kartą: poszerzony o 8 px na boki, 2 px w górę i 16 px w dół (w skali sc).</summary>
        internal static void ShadowUnder(Rect r, float sc)
        {
            // Example at sc = 1: a 100x50 card gets a 116x68 shadow starting 8 px left and 2 px
            // above it.
            Slice(new Rect(r.x - 8f * sc, r.y - 2f * sc, r.width + 16f * sc, r.height + 18f * sc), Shadow(), 26f * sc, 26);
        }

        /// <summary>Poświata w kolorze col wycentrowana na punkcie c, o promieniu radius px.</summary>
        internal static void GlowAt(Vector2 c, float radius, Color col)
        {
            Color old = GUI.color;
            GUI.color = col;
            GUI.DrawTexture(new Rect(c.x - radius, c.y - radius, radius * 2f, radius * 2f), Glow());
            GUI.color = old;
        }

        /// <summary>Pasek: zaokrąglony tor w kolorze BarTrack i wypełnienie BarGradient do frac (0..1).</summary>
        internal static void Bar(Rect r, float frac, float sc)
        {
            // Transparent edge colour makes the track a flat BarTrack shape with no rim.
            Slice(r, Card(BarTrack, BarTrack, new Color(0f, 0f, 0f, 0f), 6), Mathf.Min(r.height / 2f, 6f * sc), 7);
            float f = Mathf.Clamp01(frac);
            // Near-zero fractions draw only the track, avoiding a fill sliver.
            if (f <= 0.001f) return;
            // Width is at least the bar height, so a small fraction still draws a square instead
            // of a thin line.
            var fillRect = new Rect(r.x, r.y, Mathf.Max(r.height, r.width * f), r.height);
            // Slice checks for a null Event.current but this line does not, so Bar must run inside
            // OnGUI.
            if (Event.current.type == EventType.Repaint)
                GUI.DrawTextureWithTexCoords(fillRect, BarGradient(), new Rect(0f, 0f, f, 1f));
        }

        /// <summary>Zwalnia wszystkie buforowane tekstury proceduralne.</summary>
        internal static void Release()
        {
            // Destroy is deferred to the end of the frame; the cleared cache rebuilds textures on
            // the next request.
            foreach (var t in s_cache.Values) if (t != null) Object.Destroy(t);
            s_cache.Clear();
        }
    }
}
