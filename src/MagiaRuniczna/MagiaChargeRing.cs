/*
 * Draws a gold charge ring with quarter ticks and an optional text line on a screen-space overlay
 * canvas. The canvas is built lazily on the first Show and kept across scene loads. Show and Hide
 * only write static state, and Apply copies that state into the Image and text components. Tick
 * re-applies the state every frame, or hides the ring once nothing has shown it. Owner ids let
 * only the caller that showed the ring hide it. Deny opens a short window in which the ring turns
 * red and shakes. Ring, glow and tick sprites are generated once from per-pixel alpha rules and
 * cached.
 */
using System;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace MagiaRuniczna
{
    // HUD ładunku Eihwazu. 0.36.103: IMGUI → UGUI Canvas (jak ExpBar), bo GUI.Box
    // chował się za paskiem. Pierścień to sprite z dziurą + radialny Image zamiast
    // maski shader, żeby nic nie były czarnym kwadratem.
    internal static class MagiaChargeRing
    {
        internal const bool UsesGoldenDottedRing = true;
        /// <summary>
        /// Gold tints every Image built here and every lit tick; GoldDim, at alpha 0.30, marks the
        /// quarter ticks that progress has not reached yet.
        /// </summary>
        private static readonly Color Gold = new Color(1.00f, 0.82f, 0.35f);
        private static readonly Color GoldDim = new Color(0.55f, 0.40f, 0.12f, 0.30f);

        /// <summary>
        /// Sizes are screen pixels because the canvas uses constant pixel size; the group is as
        /// wide as the glow (72) so the 56 px ring fits inside it, and ticks sit 32 px from the
        /// centre.
        /// </summary>
        internal const float RingSize = 56f;
        internal const float GlowSize = 72f;
        internal const float TickRadius = 32f;
        internal const float TickSize = 4.5f;

        /// <summary>
        /// Built once by Ensure and kept across scene loads; it and the component fields below stay
        /// null until the first Show, which is why Apply and Hide test for null.
        /// </summary>
        private static GameObject s_root;
        private static RectTransform s_group;
        private static Image s_ring;
        private static Image s_glow;
        private static Image[] s_ticks;
        private static TextMeshProUGUI s_pct;

        /// <summary>
        /// Desired state written by Show and Hide; Apply copies it into the components, so it must
        /// be set before Apply runs.
        /// </summary>
        private static bool s_show;
        private static float s_progress;
        private static bool s_showPct;
        private static Vector2 s_pos;
        private static bool s_followMouse;
        private static ConfigEntry<bool> s_pctCfg;

        // 0.36.227: właściciel kanału i LABEL KANAŁU. Bez tego wzmocnienie
        // Tiwaza i ładowanie Mannaza pisały w ten sam pierścień i kasowały
        // sobie stan.
        private static string s_label;
        /// <summary>
        /// Id of the caller that last showed the ring; OwnerNone (0) means nobody holds it, and
        /// then a Hide from any caller hides it.
        /// </summary>
        private static int s_owner;
        private static bool s_clockwise = true;

        // Czerwony pierścień = „nie ma ładunków”. 0.36.128
        private static float s_denyUntil = -9f;
        /// <summary>
        /// Colour that ring, ticks, text and glow take while a deny window is open.
        /// </summary>
        private static readonly Color DenyRed = new Color(1.00f, 0.22f, 0.18f);
        /// <summary>
        /// Opens a 0.7 s window on unscaled time, so it still runs out while the game's time scale
        /// is changed; a second call restarts the window from now.
        /// </summary>
        internal static void Deny() { s_denyUntil = Time.unscaledTime + 0.7f; }
        private static bool Denied { get { return Time.unscaledTime < s_denyUntil; } }

        // Sprite'y tworzymy RAZ i trzymamy w pamięci. Bez tego MakeRingSprite
        // wołane co klatkę pod trzymanym RMB to 2 × (128×128) Texture2D. 0.36.130
        private static Sprite s_ringSprite;
        private static Sprite s_tickSprite;
        private static Sprite s_glowSprite;

        /// <summary>
        /// Fractions of texture width: at 128 px the ring's centre line is 0.42 × 128 = 53.76 px
        /// from the middle, half its width is 0.055 × 128 = 7.04 px, and nothing is drawn past 0.92
        /// × 63.5 = 58.42 px.
        /// </summary>
        internal const int GlowTexSize = 128;
        internal const int RingTexSize = 128;
        internal const float GlowRadius = 0.32f;
        internal const float GlowHalfThickness = 0.08f;
        internal const float GlowEdgeCut = 0.82f;
        internal const float RingRadius = 0.42f;
        internal const float RingHalfThickness = 0.055f;
        internal const float RingEdgeCut = 0.92f;

        /// <summary>
        /// Read anew on each Show; it falls back to false while the plugin or its config does not
        /// exist yet, or when reading throws.
        /// </summary>
        internal static bool ShowPercent
        {
            get
            {
                try
                {
                    EnsureCfg();
                    if (s_pctCfg != null) return s_pctCfg.Value;
                }
                catch (Exception ex) { MagiaLog.Site("MagiaChargeRing", ex); }
                return false;
            }
        }

        /// <summary>
        /// Binds at most once; if the plugin instance is not there yet it returns with s_pctCfg
        /// still null, so a later call tries again.
        /// </summary>
        private static void EnsureCfg()
        {
            if (s_pctCfg != null) return;
            try
            {
                ConfigFile cfg = MagiaRunicznaPlugin.Instance != null
                    ? MagiaRunicznaPlugin.Instance.Config : null;
                if (cfg == null) return;
                s_pctCfg = cfg.Bind("HUD", "MagiaLadunekPokazProcentV1", false,
                    "Czy pod złotym pierścieniem ładunku pokazywać procent. Domyślnie nie — sam pierścień wystarcza.");
            }
            catch (Exception ex) { MagiaLog.Site("MagiaChargeRing", ex); }
        }

        /// <summary>
        /// Unlabelled, clockwise and ownerless, so any Hide call may hide a ring shown this way.
        /// </summary>
        internal static void Show(float progress01, bool followMouse)
            { Show(progress01, followMouse, null, true, OwnerNone); }

        internal static void Show(float progress01, bool followMouse, string label,
            bool clockwise, int ownerId)
        {
            // Progress is clamped, so 1.3 fills the ring once and -0.2 leaves it empty. Ensure
            // must come before SetActive and Apply because the components do not exist on the
            // first call, and applying at once keeps the first shown frame from using stale
            // values.
            s_progress = Mathf.Clamp01(progress01);
            s_followMouse = followMouse;
            s_label = label;
            s_clockwise = clockwise;
            s_owner = ownerId;
            s_showPct = ShowPercent;
            s_show = true;
            Ensure();
            if (s_root != null) s_root.SetActive(true);
            Apply();
        }

        internal static void Hide() { Hide(OwnerNone, true); }
        internal const int OwnerNone = 0;

        /// <summary>
        /// Another caller cannot hide a ring it did not show: with owner 3 holding it, Hide(5)
        /// returns, while Hide(5, true) hides it. An OwnerNone caller, or a ring with no owner,
        /// always passes. Hiding also drops the owner and the label so the next Show starts clean.
        /// </summary>
        internal static void Hide(int ownerId, bool force = false)
        {
            // Ring follows only the trigger that showed it.
            if (!force && ownerId != OwnerNone && s_owner != OwnerNone && s_owner != ownerId)
                return;
            s_show = false;
            s_owner = OwnerNone;
            s_label = null;
            if (s_root != null) s_root.SetActive(false);
        }
        internal static int CurrentOwner { get { return s_owner; } }
        internal static bool IsClockwise { get { return s_clockwise; } }

        /// <summary>
        /// Meant to run every frame; once nothing has shown the ring it goes through the forced
        /// Hide, which also clears the owner and the label.
        /// </summary>
        internal static void Tick()
        {
            if (!s_show) { Hide(); return; }
            Apply();
        }

        private static void Apply()
        {
            if (s_root == null) return;
            // Screen-pixel position: the cursor when following the mouse, otherwise the middle of
            // the screen.
            if (s_followMouse)
            {
                Vector3 m = Input.mousePosition;
                s_pos = new Vector2(m.x, m.y);
            }
            else
            {
                // Eihwaz: na samym środku ekranu (jak Ansuz), nie precz pod kursor.
                s_pos = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
            }
            // While denied, the whole group is offset by up to 5 px on each axis, chosen anew
            // every frame, which makes it shake.
            if (Denied)
                s_pos += new Vector2(UnityEngine.Random.Range(-5f, 5f),
                                     UnityEngine.Random.Range(-5f, 5f));

            if (s_group != null) s_group.position = new Vector3(s_pos.x, s_pos.y, 0f);
            if (s_ring != null)
            {
                s_ring.fillAmount = s_progress;
                s_ring.fillClockwise = s_clockwise;
                // Alpha grows with progress: 0 gives 0.25, 0.5 gives 0.625 and 1 gives full gold.
                // The deny check comes after, so a red full circle replaces fill and colour.
                s_ring.color = ClampColor01(Gold.r, Gold.g, Gold.b, 0.25f + (0.75f * s_progress));
                if (Denied) { s_ring.fillAmount = 1f; s_ring.color = DenyRed; }
            }
            // Glow alpha starts at GlowHalfThickness (0.08) and adds 0.39 × progress, so a full
            // charge gives 0.47.
            if (s_glow != null)
                s_glow.color = ClampColor01(Gold.r, Gold.g, Gold.b, GlowHalfThickness + (0.39f * s_progress));

            if (s_ticks != null)
            {
                for (int i = 0; i < s_ticks.Length; i++)
                {
                    if (s_ticks[i] == null) continue;
                    // Tick i lights once progress reaches (i + 1) quarters; the 0.001 slack lets
                    // 0.2495 still light the first tick despite float rounding.
                    bool on = s_progress + 0.001f >= ((i + 1) * 0.25f);
                    s_ticks[i].color = Denied ? DenyRed : (on ? Gold : GoldDim);
                }
            }
            if (s_pct != null)
            {
                // A label replaces the percentage; with no label the percentage shows only when
                // enabled in config, so 0.456 becomes "46%".
                bool hasText = !string.IsNullOrEmpty(s_label);
                bool showPct = s_showPct && !hasText;
                s_pct.enabled = hasText || showPct;
                if (hasText)
                {
                    s_pct.text = s_label;
                }
                else if (showPct) s_pct.text = Mathf.RoundToInt(s_progress * 100f) + "%";
                s_pct.color = Denied ? DenyRed : ClampColor01(Gold.r, Gold.g, Gold.b, 1.0f);
            }
            // Runs last so that, while denied, the red glow at 0.35 alpha replaces the gold glow
            // set above.
            if (s_glow != null && Denied)
                s_glow.color = new Color(DenyRed.r, DenyRed.g, DenyRed.b, 0.35f);
        }

        // ---- builld ----

        private static void Ensure()
        {
            // Only the first call builds; the overlay canvas sorts at 8000 and its raycaster is
            // disabled so the ring never catches clicks.
            if (s_root != null) return;
            s_root = new GameObject("MagiaChargeRing");
            UnityEngine.Object.DontDestroyOnLoad(s_root);
            Canvas canvas = s_root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 8000;
            MagiaHudGate.RegisterConsoleOverlay(canvas);
            CanvasScaler cs = s_root.AddComponent<CanvasScaler>();
            cs.uiScaleMode = CanvasScaler.ScaleMode.ConstantPixelSize;
            s_root.AddComponent<GraphicRaycaster>().enabled = false;

            GameObject group = new GameObject("Ring");
            group.transform.SetParent(s_root.transform, false);
            s_group = group.AddComponent<RectTransform>();
            s_group.sizeDelta = new Vector2(GlowSize, GlowSize);

            // Sprites live in static fields and are made only while still null.
            if (s_glowSprite == null) s_glowSprite = MakeRingSprite(GlowTexSize,
                GlowRadius, GlowHalfThickness, soft: true, edgeCut: GlowEdgeCut);
            if (s_ringSprite == null) s_ringSprite = MakeRingSprite(RingTexSize,
                RingRadius, RingHalfThickness, soft: false, edgeCut: RingEdgeCut);
            if (s_tickSprite == null) s_tickSprite = MakeDiamondSprite(16);

            // Glow is added before the ring so it draws underneath; the ring is the only
            // radial-filled Image.
            s_glow = NewImage("Glow", s_group, s_glowSprite, GlowSize, false);
            s_ring = NewImage("Ring", s_group, s_ringSprite, RingSize, true);

            s_ticks = new Image[4];
            for (int i = 0; i < 4; i++)
            {
                // Tick i sits i × 90° counter-clockwise from the right, at (32,0), (0,32), (-32,0)
                // and (0,-32).
                float ang = ((i + 1) * 90f - 90f) * Mathf.Deg2Rad;
                Image t = NewImage("Tick" + ((i + 1) * 25), s_group, s_tickSprite, TickSize, false);
                t.rectTransform.anchoredPosition = new Vector2(
                    Mathf.Cos(ang) * TickRadius, Mathf.Sin(ang) * TickRadius);
                s_ticks[i] = t;
            }

            // Text sits 48 px below the centre and is 280 px wide so labels fit; it stays disabled
            // until Apply finds something to show.
            GameObject pctGo = new GameObject("Pct");
            pctGo.transform.SetParent(s_group, false);
            s_pct = pctGo.AddComponent<TextMeshProUGUI>();
            s_pct.fontSize = 16f;
            s_pct.alignment = TextAlignmentOptions.Center;
            s_pct.color = Gold;
            RectTransform pr = s_pct.rectTransform;
            pr.anchoredPosition = new Vector2(0f, -48f);
            pr.sizeDelta = new Vector2(280f, 22f);
            s_pct.enabled = false;

            // Left built but inactive; Show turns it on.
            s_root.SetActive(false);
        }

        /// <summary>
        /// Each Image ignores raycasts and masks and gets its own material from the UI shader, or
        /// from the sprite shader when that is missing; a failure there is logged and the default
        /// material stays.
        /// </summary>
        private static Image NewImage(string name, Transform parent, Sprite sprite, float size, bool radial)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            Image img = go.AddComponent<Image>();
            img.sprite = sprite;
            img.raycastTarget = false;
            img.color = Gold;
            img.maskable = false;
            // 0.36.135: sam „UI/Default” sprite na overlayu nie zawsze się rysuje —
            // na niektórych buildach Unity potrzebny jest jawny materiał UI-ready.
            try
            {
                Shader sh = Shader.Find("UI/Default") ?? Shader.Find("Sprites/Default");
                if (sh != null)
                {
                    Material mat = new Material(sh);
                    mat.color = Color.white;
                    img.material = mat;
                }
            }
            catch (Exception ex) { MagiaLog.Site("MagiaChargeRing.Mat", ex); }
            if (radial)
            {
                // Radial fill starts at the top; the direction set here is the one at build time,
                // and Apply overwrites it each frame.
                img.type = Image.Type.Filled;
                img.fillMethod = Image.FillMethod.Radial360;
                img.fillOrigin = (int)Image.Origin360.Top;
                img.fillClockwise = s_clockwise;
                img.fillAmount = 0f;
            }
            RectTransform rt = img.rectTransform;
            rt.sizeDelta = new Vector2(size, size);
            rt.anchoredPosition = Vector2.zero;
            return img;
        }

        /// <summary>
        /// Caps colour channels at 1 and clamps alpha to 0..1; negative colour channels pass
        /// through unchanged.
        /// </summary>
        internal static Color ClampColor01(float r, float g, float b, float a)
            { return new Color(Mathf.Min(r, 1f), Mathf.Min(g, 1f),
                               Mathf.Min(b, 1f), Mathf.Clamp01(a)); }

        /// <summary>
        /// These delegate to MagiaChargeRingRules; MakeRingSprite uses the same per-pixel function.
        /// </summary>
        internal static float RingPixelAlpha(int size, float radius, float halfThickness,
            bool soft, float edgeCut, int x, int y)
            { return MagiaChargeRingRules.RingPixelAlpha(size, radius, halfThickness, soft, edgeCut, x, y); }
        internal static bool SoftAlphaReachesZeroBeforeEdge(int size, float radius,
            float halfThickness, float edgeCut)
            { return MagiaChargeRingRules.SoftAlphaReachesZeroBeforeEdge(size, radius, halfThickness, edgeCut); }

        /// <summary>
        /// True when both gold colours have every channel at or below 1.
        /// </summary>
        internal static bool ColorsAreClamped()
        { return MagiaChargeRingRules.ColorsAreClamped(Gold.r, Gold.g, Gold.b, Gold.a)
            && MagiaChargeRingRules.ColorsAreClamped(GoldDim.r, GoldDim.g, GoldDim.b, GoldDim.a); }

        private static Sprite MakeRingSprite(int size, float radius, float halfThickness,
            bool soft, float edgeCut)
        {
            // White pixels carry only alpha, so the Image colour alone decides the hue. Index y ×
            // size + x follows SetPixels32, which fills from the bottom row. Alpha × 255 is
            // truncated, so 0.999 gives 254.
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            Color32[] px = new Color32[size * size];
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    byte alpha = (byte)(RingPixelAlpha(size, radius, halfThickness, soft, edgeCut, x, y) * 255f);
                    px[y * size + x] = new Color32(255, 255, 255, alpha);
                }
            tex.SetPixels32(px);
            // Uploads without mipmaps and keeps the texture readable.
            tex.Apply(false, false);
            // Centre pivot at 100 pixels per unit; the size on screen comes from each
            // RectTransform.
            return Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f),
                100f, 0u, SpriteMeshType.FullRect);
        }

        // Romb znacznika ćwiartki: miękka krawędź na 1,5 px.
        private static Sprite MakeDiamondSprite(int size)
        {
            // Diamond by Manhattan distance from the centre: at size 16 the centre is 7.5 and the
            // half-width is 16 × RingRadius = 6.72, so alpha is 1 up to distance 5.97, 0.5 at 6.72
            // and 0 from 7.47 outward; the outer two pixels on each side stay clear.
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            Color32[] px = new Color32[size * size];
            float c = (size - 1) * 0.5f;
            float half = size * RingRadius;
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    float a = 0f;
                    if (x > 1 && y > 1 && x < size - 2 && y < size - 2)
                    {
                        float d = Mathf.Abs(x - c) + Mathf.Abs(y - c);
                        a = Mathf.Clamp01((half - d) / 1.5f + 0.5f);
                    }
                    px[y * size + x] = new Color32(255, 255, 255, (byte)(a * 255f));
                }
            tex.SetPixels32(px);
            tex.Apply(false, false);
            return Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f),
                100f, 0u, SpriteMeshType.FullRect);
        }
    }
}
