/*
 * Draws the flight bar with immediate-mode GUI calls, so it must run inside an OnGUI pass. It
 * layers a trough texture, a state-dependent frame and a fill strip clipped to the filled
 * fraction. The overloads that take flags and pool values get state and fill from
 * MagiaAltarLotBarRules. DrawNative also fits the bar to the frame's aspect ratio before drawing.
 * DrawNumber prints the pool text centred over a pixel-rounded rect.
 */
using UnityEngine;

namespace MagiaRuniczna
{
    internal static class MagiaAltarLotBar
    {
        /// <summary>
        /// These are fractions of the bar rect: the left share taken by the icon, the right
        /// padding, and the top and bottom padding. Together they bound the trough area that the
        /// fill strip occupies.
        /// </summary>
        private const float IconFrac = 0.22f;
        private const float PadR = 0.04f;
        private const float PadY = 0.18f;

        internal static void Draw(Rect rect, MagiaAltarLotBarRules.State st, float fill)
        {
            // Rects smaller than one pixel in either dimension are skipped entirely.
            if (rect.width < 1f || rect.height < 1f) return;
            DrawAt(rect, st, fill);
        }

        internal static void Draw(Rect rect, bool flying, bool shift, float pool, float cap)
        {
            MagiaAltarLotBarRules.State st = MagiaAltarLotBarRules.Of(flying, shift, pool, cap);
            Draw(rect, st, MagiaAltarLotBarRules.Fill(pool, cap));
        }

        /// <summary>
        /// Returns the rect actually drawn into, so callers can place content over it. Without a
        /// frame texture it draws into the whole box and returns that box unchanged.
        /// </summary>
        internal static Rect DrawNative(Rect box, bool flying, bool shift, float pool, float cap)
        {
            MagiaAltarLotBarRules.State st = MagiaAltarLotBarRules.Of(flying, shift, pool, cap);
            float fill = MagiaAltarLotBarRules.Fill(pool, cap);
            Texture2D frame = MagiaAltarLotAssets.Frame(st);
            if (frame == null)
            {
                Draw(box, st, fill);
                return box;
            }
            Vector2 isz = MagiaUiAspect.ContentSize(frame);
            // The texture height is clamped to at least 1, so a zero-height texture cannot cause a
            // division by zero.
            Rect fit = MagiaUiAspect.FitWidth(box, isz.x / Mathf.Max(1f, isz.y));
            DrawAt(fit, st, fill);
            return fit;
        }

        /// <summary>
        /// Paints the trough, then the frame, then the fill, so the fill lands on top of both. Each
        /// texture falls back to its untrimmed form when Trim returns null.
        /// </summary>
        private static void DrawAt(Rect rect, MagiaAltarLotBarRules.State st, float fill)
        {
            float f = Mathf.Clamp01(fill);

            Texture2D trough = MagiaAltarLotAssets.PasekPusty;
            Texture2D frame = MagiaAltarLotAssets.Frame(st);
            Texture2D cont = MagiaAltarLotAssets.Fill(st);

            if (trough != null)
            {
                Texture2D tt = MagiaUiAspect.Trim(trough);
                GUI.DrawTexture(rect, tt != null ? tt : trough, ScaleMode.StretchToFill, true);
            }
            if (frame != null)
            {
                Texture2D tf = MagiaUiAspect.Trim(frame);
                GUI.DrawTexture(rect, tf != null ? tf : frame, ScaleMode.StretchToFill, true);
            }

            // Fills below half a percent draw nothing. Example: a 400x50 rect gives trough0 = 88,
            // padR = 16 and padY = 9, so the trough is 296 wide and 32 high; a fill of 0.5 reveals
            // 148 pixels.
            if (f >= 0.005f && cont != null)
            {
                Texture2D tc = MagiaUiAspect.Trim(cont);
                if (tc == null) tc = cont;
                float trough0 = rect.width * IconFrac;
                float padR = rect.width * PadR;
                float padY = rect.height * PadY;
                float t0x = rect.x + trough0;
                float tw = Mathf.Max(1f, rect.width - trough0 - padR);
                float th = Mathf.Max(1f, rect.height - 2f * padY);
                float fw = tw * f;
                // The group clips to the filled width. Inside it, the full-size texture is offset
                // by (rect.x - t0x, -padY), which puts it back at the bar's own position. The
                // strip is therefore uncovered left to right rather than squashed.
                GUI.BeginGroup(new Rect(t0x, rect.y + padY, fw, th));
                GUI.DrawTexture(new Rect(rect.x - t0x, -padY, rect.width, rect.height), tc, ScaleMode.StretchToFill, true);
                GUI.EndGroup();
            }
        }

        internal static void DrawNumber(Rect rect, float pool, float cap, GUIStyle st)
        {
            // Nothing is drawn without a style or when the rect is narrower than 8 pixels.
            if (st == null || rect.width < 8f) return;
            string txt = MagiaAltarRules.PoolText(pool, cap);
            // The style is changed in place, so the caller's alignment is saved here and restored
            // afterwards.
            TextAnchor a = st.alignment;
            st.alignment = TextAnchor.MiddleCenter;
            MagiaUiSkin.ShadowLabel(PixelRect(rect), txt, st);
            st.alignment = a;
        }

        /// <summary>
        /// Rounds each component to whole pixels so the label sits on the pixel grid.
        /// </summary>
        internal static Rect PixelRect(Rect r)
        {
            return new Rect(Mathf.Round(r.x), Mathf.Round(r.y), Mathf.Round(r.width), Mathf.Round(r.height));
        }
    }
}
