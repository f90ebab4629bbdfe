using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// Kładzenie narysowanego znaku kształtu (trójkąt, koło, kwadrat, pentagram): po rozpoznaniu
    /// rysunku znak wisi jako podgląd na celowanej powierzchni; kółko zmienia rozmiar, LPM albo E
    /// kładzie, PPM albo Esc odkłada. Podczas kładzenia atak i E należą do znaku.
    /// </summary>
    internal static class MagiaGlyphPlace
    {
        private static ConfigEntry<bool> s_on;
        private static ConfigEntry<float> s_timeout;

        private static bool s_pending;
        private static GlyphKind s_kind;
        private static List<float[]> s_inner;
        private static float s_roll, s_aspect = 1f, s_since;
        private static int s_sizeIdx = MagiaGlyphRules.StartSize;
        private static int s_beganFrame = -1;

        /// <summary>A glyph waits to be placed.</summary>
        internal static bool Pending { get { return s_pending; } }
        /// <summary>Attacks and look input belong to the placement while it waits.</summary>
        internal static bool BlocksInput { get { return s_pending; } }
        internal static bool Enabled { get { return s_on == null || s_on.Value; } }
        internal static float Size { get { float[] s = MagiaGlyphRules.Sizes(s_kind); return s[Mathf.Clamp(s_sizeIdx, 0, s.Length - 1)]; } }

        internal static void Bind(ConfigFile cfg)
        {
            if (cfg == null) return;
            try
            {
                s_on = cfg.Bind("1 - Grimuar", "ZnakiKsztaltuV1", true,
                    "Narysowany trójkąt, koło, kwadrat albo pentagram kładzie się jako znak w świecie (podgląd, kółko = rozmiar, " +
                    "LPM/E = połóż, PPM/Esc = odłóż). Wyłączone: kształty nie są kładzione. Ustawienie lokalne.");
                s_timeout = cfg.Bind("1 - Grimuar", "ZnakiKsztaltuCzasV1", 30f, new ConfigDescription(
                    "Po ilu sekundach nieużyty podgląd znaku sam znika.", new AcceptableValueRange<float>(5f, 120f)));
            }
            catch (Exception e) { MagiaLog.Site("MagiaGlyphPlace.Bind", e); }
        }

        /// <summary>
        /// E goes to the placement while it waits, so E confirms the glyph instead of opening the
        /// chest or station under the crosshair.
        /// </summary>
        internal static void Apply(Harmony h)
        {
            try { MagiaUseArbiter.Register(h, "MagiaGlyphPlace", p => s_pending && p == Player.m_localPlayer); }
            catch (Exception e) { MagiaLog.Site("MagiaGlyphPlace.Apply", e); }
        }

        /// <summary>Shape kinds that become world glyphs.</summary>
        internal static bool Accepts(GlyphKind kind)
        {
            return Enabled && kind >= GlyphKind.Triangle && kind <= GlyphKind.Pentagram;
        }

        internal static void Begin(Player p, MagiaGlyphShape.Result shape)
        {
            if (p == null || shape == null || !Accepts(shape.Kind)) return;
            s_kind = shape.Kind;
            s_aspect = s_kind == GlyphKind.Square ? Mathf.Clamp(shape.Aspect, 1f, 4f) : 1f;
            // Only a stretched square keeps the drawn angle; other shapes sit upright.
            s_roll = s_kind == GlyphKind.Square && s_aspect > 1.05f ? shape.Angle * Mathf.Rad2Deg : 0f;
            s_inner = InnerFor(s_kind, shape.Inner, s_aspect, s_roll);
            s_sizeIdx = Mathf.Clamp(MagiaGlyphRules.StartSize, 0, MagiaGlyphRules.Sizes(s_kind).Length - 1);
            s_since = Time.unscaledTime;
            s_beganFrame = Time.frameCount;
            s_pending = true;
            MagiaGlyphWorld.SetPreview(s_kind, s_inner, Size, s_roll, s_aspect);
            p.Message(MessageHud.MessageType.TopLeft, "Znak: kółko – rozmiar, LPM/E – połóż, PPM/Esc – odłóż", 0, null);
        }

        /// <summary>
        /// The drawn inner marks come in recognizer space around the loop centre; the art draws
        /// the inner strokes instead of the outline, so the outline is put in front of them, and
        /// the marks are turned back by the roll the art will apply. No marks give null, which
        /// draws the plain outline.
        /// </summary>
        internal static List<float[]> InnerFor(GlyphKind kind, List<float[]> marks, float aspect, float rollDeg)
        {
            if (kind == GlyphKind.Pentagram || marks == null || marks.Count == 0) return null;
            var res = new List<float[]>(MagiaGlyphShape.Outline(kind, aspect));
            float r = -rollDeg * Mathf.Deg2Rad, cr = Mathf.Cos(r), sr = Mathf.Sin(r);
            foreach (float[] m in marks)
            {
                if (m == null || m.Length < 4) continue;
                var o = new float[m.Length];
                for (int j = 0; j + 1 < m.Length; j += 2)
                {
                    o[j] = m[j] * cr - m[j + 1] * sr;
                    o[j + 1] = m[j] * sr + m[j + 1] * cr;
                }
                res.Add(o);
            }
            return res;
        }

        internal static void Cancel()
        {
            if (!s_pending) return;
            s_pending = false;
            s_inner = null;
            MagiaGlyphWorld.HidePreview();
        }

        /// <summary>
        /// Every frame from the book's input tick. The press that finished the drawing is not
        /// read as a confirm, so the first frame only shows the preview.
        /// </summary>
        internal static void Tick(Player p)
        {
            if (!s_pending) return;
            try
            {
                if (p == null || p != Player.m_localPlayer || p.IsDead() || !MagiaRuneDraw.BookInHand() || !Enabled)
                { Cancel(); return; }
                float limit = s_timeout != null ? s_timeout.Value : 30f;
                if (Time.unscaledTime - s_since > limit) { Cancel(); return; }
                if (GrimuarUI.IsOpen || InventoryGui.IsVisible() || Menu.IsVisible() || global::Console.IsVisible() || TextInput.IsVisible())
                { MagiaGlyphWorld.HidePreview(); return; }
                if (Time.frameCount == s_beganFrame) { MagiaGlyphWorld.UpdatePreview(); return; }

                if (Input.GetKeyDown(KeyCode.Escape) || Input.GetMouseButtonDown(1)) { Cancel(); return; }

                float sd = 0f;
                try { sd = Input.mouseScrollDelta.y; } catch (Exception e) { MagiaLog.Site("MagiaGlyphPlace.Wheel", e); }
                if (Mathf.Abs(sd) >= 0.01f)
                    s_sizeIdx = MagiaGlyphRules.SizeStep(s_sizeIdx, sd > 0f ? 1 : -1, MagiaGlyphRules.Sizes(s_kind).Length);
                MagiaGlyphWorld.SetPreview(s_kind, s_inner, Size, s_roll, s_aspect);
                MagiaGlyphWorld.UpdatePreview();

                bool confirm = Input.GetMouseButtonDown(0) || ZInput.GetButtonDown("Use") || ZInput.GetButtonDown("JoyUse");
                if (!confirm) return;
                if (MagiaGlyphWorld.TryPlace(p, s_kind, s_inner, Size, s_roll, s_aspect))
                {
                    MagiaRunicznaPlugin.Log?.LogInfo("Znak kształtu: położony " + s_kind + ", rozmiar " + Size.ToString("0.##"));
                    Cancel();
                }
                // A failed place keeps the preview, so the player can aim at another surface; the
                // reason is shown by TryPlace or here when nothing was hit.
                else p.Message(MessageHud.MessageType.Center, "Tu nie położysz znaku – wyceluj w pobliską powierzchnię", 0, null);
            }
            catch (Exception e) { MagiaLog.Site("MagiaGlyphPlace.Tick", e); Cancel(); }
        }

        /// <summary>Rule check for the smoke test; leaves no placement behind.</summary>
        internal static bool Smoke()
        {
            bool kinds = Accepts(GlyphKind.Triangle) == Enabled && Accepts(GlyphKind.Pentagram) == Enabled && !Accepts(GlyphKind.None);
            // A mark at (0.1, 0) turned back by 90° lands at (0, -0.1), after the outline strokes.
            var inner = InnerFor(GlyphKind.Square, new List<float[]> { new float[] { 0.1f, 0f, 0.2f, 0f } }, 1f, 90f);
            int outline = MagiaGlyphShape.Outline(GlyphKind.Square, 1f).Count;
            bool turn = inner != null && inner.Count == outline + 1
                        && Mathf.Abs(inner[outline][0]) < 1e-4f && Mathf.Abs(inner[outline][1] + 0.1f) < 1e-4f;
            bool star = InnerFor(GlyphKind.Pentagram, new List<float[]> { new float[] { 0f, 0f, 1f, 1f } }, 1f, 0f) == null;
            return kinds && turn && star;
        }
    }
}
