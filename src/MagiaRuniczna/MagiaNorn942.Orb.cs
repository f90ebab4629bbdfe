/*
 * Shades one pixel of an n×n orb sprite. The orb is a dark glass disc whose lower part fills with
 * the r,g,b tint up to fraction frac, with a surface wave driven by phase, a catch-light and a
 * gold rim. The result comes back as RGBA through the out parameters, with alpha antialiased at
 * the silhouette.
 */
using System;

namespace MagiaRuniczna
{
    internal static class MagiaNorn942Orb
    {
        internal static void Pixel(int x, int y, int n, float frac, float phase,
            float r, float g, float b,
            out float R, out float G, out float B, out float A)
        {
            R = G = B = A = 0f;
            // Sprites smaller than 4 pixels stay fully transparent.
            if (n < 4) return;

            // The centre sits between pixels for even n. The radius stays one pixel inside the
            // sprite so the antialiased edge fits. For n = 64: c = 31.5, rr = 31.
            float c = (n - 1) * 0.5f;
            float rr = n * 0.5f - 1f;
            float dx = x - c;
            float dy = c - y;              
            float d = (float)Math.Sqrt(dx * dx + dy * dy);
            // Coverage is 1 inside rr and falls linearly to 0 at rr + 1, giving a one-pixel soft
            // edge.
            if (d > rr + 1f) return;       
            float cov = (float)Math.Min(1.0, Math.Max(0.0, rr + 1.0 - d));

            frac = float.IsNaN(frac) ? 0f : Math.Max(0f, Math.Min(1f, frac));
            float nx = dx / rr, ny = dy / rr;              
            float nz = (float)Math.Sqrt(Math.Max(0.0, 1.0 - nx * nx - ny * ny));

            // dark glass ball, almost opaque, as the empty base
            R = 0.06f; G = 0.05f; B = 0.07f; A = 0.92f;    

            // essence fills from the bottom: a meniscus + wave sloshing
            float surfY = -rr + 2f * rr * frac;           // disc space: y = rr at top
            // The wave is suppressed when the orb is empty or full, so those surfaces stay flat.
            float wave = (frac > 0.001f && frac < 0.999f)
                ? rr * 0.045f * (float)Math.Sin(phase + dx / rr * 3.1f) : 0f;
            float surf = surfY + wave;

            // A pixel counts as liquid when it lies at or below the surface line. With frac = 0.5
            // the surface is at dy = 0 plus the wave.
            if (frac > 0.001f && dy <= surf)
            {
                float lit = 0.45f + 0.55f * nz;                 // brighter towards the centre of the ball
                float depth = (surf - dy) / (2f * rr);          // deeper -> denser colour
                float fill = lit * (1f - 0.35f * depth);
                R = r * fill; G = g * fill; B = b * fill;
                A = 0.97f;
                if (surf - dy < Math.Max(1.2f, rr * 0.05f))     // bright meniscus highlight
                { R = Math.Min(1f, r * 1.25f + 0.15f); G = Math.Min(1f, g * 1.25f + 0.15f); B = Math.Min(1f, b * 1.25f + 0.15f); }
            }

            // small catch-light, upper-left only
            float hx = nx + 0.38f, hy = ny - 0.42f;
            // The elliptical highlight is centred near nx = −0.38, ny = 0.42 and fades to nothing
            // outside the ellipse.
            float hl = (float)Math.Max(0.0, 1.0 - (hx * hx / 0.05f + hy * hy / 0.025f));
            if (hl > 0f)
            {
                R = R + (1f - R) * hl * 0.75f;
                G = G + (1f - G) * hl * 0.75f;
                B = B + (1f - B) * hl * 0.75f;
                A = Math.Max(A, 0.6f + 0.4f * hl);
            }

            // The rim band overrides both the liquid and the highlight colours.
            if (rr - d < Math.Max(1.5f, rr * 0.06f))   // solid golden rim
            { R = 0.78f; G = 0.62f; B = 0.3f; A = 1f; }

            // Only alpha is scaled by coverage; the RGB values are left as computed.
            A = A * cov;                               // antialiased silhouette
        }
    }
}
