using System;
#if !MAGIA_SERVER
using UnityEngine;
#endif

namespace MagiaRuniczna
{
    internal static class MagiaChargeRingRules
    {
        internal const int GlowTexSize = 128;
        internal const float GlowRadius = 0.32f;
        internal const float GlowHalfThickness = 0.08f;
        internal const float GlowEdgeCut = 0.82f;
        internal const int RingTexSize = 128;
        internal const float RingRadius = 0.42f;
        internal const float RingHalfThickness = 0.055f;
        internal const float RingEdgeCut = 0.92f;

        internal static float Clamp01(float v) { return v < 0f ? 0f : (v > 1f ? 1f : v); }

        internal static float RingPixelAlpha(int size, float radius, float halfThickness,
            bool soft, float edgeCut, int x, int y)
        {
            if (size <= 0) return 0f;
            if (x <= 1 || y <= 1 || x >= size - 2 || y >= size - 2) return 0f;
            float cx = (size - 1) * 0.5f, cy = (size - 1) * 0.5f;
            float ex = x - cx, ey = y - cy;
            float dist = (float)Math.Sqrt(ex * ex + ey * ey);
            float maxR = cx * (edgeCut < 0.5f ? 0.5f : edgeCut > 0.98f ? 0.98f : edgeCut);
            if (maxR < 1f) maxR = 1f;
            if (dist >= maxR) return 0f;
            float innerR = radius * size;
            float halfT = halfThickness * size;
            if (halfT < 0.001f) return 0f;
            float band = soft ? Math.Min(halfT * 2.2f, Math.Max(0.001f, maxR - innerR)) : halfT;
            float a = 1f - (Math.Abs(dist - innerR) / band);
            if (a <= 0f) return 0f;
            if (a > 1f) a = 1f;
            return a;
        }

        internal static bool SoftAlphaReachesZeroBeforeEdge(int size, float radius,
            float halfThickness, float edgeCut)
        {
            if (size < 8) return false;
            int mid = size / 2;
            if (RingPixelAlpha(size, radius, halfThickness, true, edgeCut, size - 1, mid) > 0f) return false;
            if (RingPixelAlpha(size, radius, halfThickness, true, edgeCut, 0, mid) > 0f) return false;
            if (RingPixelAlpha(size, radius, halfThickness, true, edgeCut, mid, 0) > 0f) return false;
            if (RingPixelAlpha(size, radius, halfThickness, true, edgeCut, mid, size - 1) > 0f) return false;
            if (RingPixelAlpha(size, radius, halfThickness, true, edgeCut, size - 1, size - 1) > 0f) return false;
            int margin = size - 3;
            if (RingPixelAlpha(size, radius, halfThickness, true, edgeCut, margin, mid) > 0.001f) return false;
            return true;
        }

        internal static float ClampChannel(float v) { return v > 1f ? 1f : (v < 0f ? 0f : v); }

        internal static bool ColorsAreClamped(float r, float g, float b, float a)
        { return r <= 1f && g <= 1f && b <= 1f && a <= 1f; }
    }
}
