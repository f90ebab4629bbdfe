/*
 * Maps layout authored in the source pixel space of the panel art (1672 by 941) onto screen rects,
 * and locates the hole of the Kula texture inside a fitted rect. ScreenArea leaves a 4 % margin on
 * each side. ContentRect letterboxes the panel's aspect ratio inside that area. Cell then scales
 * each four-number cell into the content rect.
 */
using UnityEngine;

namespace MagiaRuniczna
{
    internal static class MagiaAltarLotLayout
    {
        internal const float PanelSrcW = 1672f;
        internal const float PanelSrcH = 941f;
        internal const float Pad = 6f;
        internal const float BtnH = 48f;
        internal const float BtnPadR = 8f;

        /// <summary>
        /// Kula constants are in the Kula texture's pixel space: the hole centre, the inner radius,
        /// and the trimmed region (origin and size) that a fitted rect corresponds to.
        /// </summary>
        internal const float KulaTex = 1254f;
        internal const float KulaHoleX = 626.4816f;
        internal const float KulaHoleY = 655.2067f;
        internal const float KulaInnerR = 352.62f;

        internal const float KulaTrimX0 = 57f;
        internal const float KulaTrimY0 = 33f;
        internal const float KulaTrimW = 1140f;
        internal const float KulaTrimH = 1168f;

        /// <summary>
        /// Converts the hole centre to fractions of the trimmed region, then scales those into fit.
        /// For example, u = (626.48 - 57) / 1140 ≈ 0.4995, so in a 300-wide fit the centre lies
        /// about 149.9 pixels from the left edge.
        /// </summary>
        internal static Vector2 KulaHoleCentreInFit(Rect fit)
        {
            float u = (KulaHoleX - KulaTrimX0) / KulaTrimW;
            float v = (KulaHoleY - KulaTrimY0) / KulaTrimH;
            return new Vector2(fit.x + u * fit.width, fit.y + v * fit.height);
        }

        /// <summary>
        /// Uses only the width scale, so the result is exact only when fit keeps the trimmed
        /// region's aspect ratio. With a fit width of 570, s = 0.5 and the diameter is 352.62.
        /// </summary>
        internal static float KulaInnerDiaInFit(Rect fit)
        {
            float s = fit.width / KulaTrimW;
            return (2f * KulaInnerR) * s;
        }

        internal static Rect ContentRect(Rect area)
        {
            // Scales uniformly by the tighter axis. A 1000x1000 area gives s = min(0.598, 1.063) =
            // 0.598, which yields a 1000x562.8 rect with about 218.6 of vertical slack above and
            // below.
            float s = Mathf.Min(area.width / PanelSrcW, area.height / PanelSrcH);
            float w = PanelSrcW * s, h = PanelSrcH * s;
            return new Rect(area.x + (area.width - w) * 0.5f, area.y + (area.height - h) * 0.5f, w, h);
        }

        internal static Rect ScreenArea()
        {
            float mx = Screen.width * 0.04f;
            float my = Screen.height * 0.04f;
            return new Rect(mx, my, Screen.width - 2f * mx, Screen.height - 2f * my);
        }

        /// <summary>
        /// c must hold at least four entries. x and width scale by the horizontal factor, and y and
        /// height by the vertical one.
        /// </summary>
        internal static Rect Cell(Rect content, float[] c)
        {
            float sx = content.width / PanelSrcW;
            float sy = content.height / PanelSrcH;
            return new Rect(content.x + c[0] * sx, content.y + c[1] * sy, c[2] * sx, c[3] * sy);
        }

        internal static Rect Inset(Rect r, float pad)
        {
            // Padding is capped at 20 % of the smaller side, so each dimension keeps at least 60
            // %. For example, a pad of 6 on a 20-high rect becomes 4.
            float pw = Mathf.Min(new float[] { pad, r.width * 0.2f, r.height * 0.2f });
            return new Rect(r.x + pw, r.y + pw, Mathf.Max(1f, r.width - 2f * pw), Mathf.Max(1f, r.height - 2f * pw));
        }

        /// <summary>
        /// Each cell is {x, y, width, height} in panel source pixels and is passed to Cell.
        /// </summary>
        internal static readonly float[] CellTitle = { 300f, 58f, 1150f, 96f };
        internal static readonly float[] CellLeftStrip = { 140f, 198f, 600f, 56f };
        internal static readonly float[] CellLeft = { 206f, 262f, 472f, 566f };
        internal static readonly float[] CellRight1Strip = { 810f, 197f, 700f, 44f };
        internal static readonly float[] CellRight1 = { 810f, 248f, 700f, 155f };
        internal static readonly float[] CellRight2Strip = { 810f, 420f, 700f, 44f };
        internal static readonly float[] CellRight2 = { 810f, 472f, 700f, 108f };
        internal static readonly float[] CellRight3Strip = { 810f, 616f, 700f, 42f };
        internal static readonly float[] CellRight3 = { 810f, 666f, 700f, 178f };
        internal static readonly float[] CellHint = { 160f, 868f, 1350f, 22f };
    }
}
