using System;

namespace MagiaRuniczna
{
    /// <summary>
    /// 0.40.940: liczby na szybkim pasku niżej, bliżej ramy pola. Przesunięcie w pikselach grafiki
    /// 1920 (×skala), domyślnie 3 px; w dół nie dalej niż do ramy, w górę bez ograniczeń.
    /// </summary>
    internal static class MagiaHud940Rules
    {
        internal const float DefaultDown = 3f, MinDown = -6f, MaxDown = 10f;

        /// <summary>Wysokość cyfr względem wysokości etykiety (dół cyfry nad ramą).</summary>
        internal const float DigitFrac = 0.8f;

        internal static float Clamp(float v)
        {
            if (float.IsNaN(v) || float.IsInfinity(v)) return DefaultDown;
            return v < MinDown ? MinDown : (v > MaxDown ? MaxDown : v);
        }

        /// <summary>y etykiety po przesunięciu o <paramref name="down1920"/> px grafiki; 0 = jak w 939.</summary>
        internal static float CountY(float y, float h, float sqY, float sqH, float pad, float down1920, float scale1920)
        {
            float sc = float.IsNaN(scale1920) || scale1920 <= 0f ? 1f : scale1920;
            float want = y + Clamp(down1920) * sc;
            if (want <= y) return want;
            // The digits may go down only until their bottom touches the frame band of the tile.
            float lim = Math.Max(y, sqY + sqH - pad - h * DigitFrac);
            return want > lim ? lim : want;
        }
    }
}
