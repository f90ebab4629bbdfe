// Pasek podpowiedzi i panele: czysta logika
namespace MagiaRuniczna
{
    internal static class MagiaKeyBarRules
    {
        // Dolny pasek nie wchodzi na panel naprawy (0.33.94)
        internal static bool Visible(bool fixOn, bool stationPanelOpen)
        {
            // Hidden only when the repair mode is on and a station panel is open at the same time;
            // either one alone leaves the bar visible.
            return !(fixOn && stationPanelOpen);
        }

        /// <summary>Czy paski są widoczne — nie przykrywają otwartego panelu filara ani stołu (0.35.77).</summary>
        internal static bool PanelsVisible(bool fixOn, bool pillarPanelOpen, bool altarPanelOpen)
        {
            // With repair mode off the bars always show; with it on, an open pillar or altar panel
            // hides them.
            return !fixOn || !(pillarPanelOpen || altarPanelOpen);
        }

        /// <summary>Panel filara: szeroki, niższy niż dawniej, nie na cały ekran (0.35.83)</summary>
        internal static void PillarPanel(float sw, float sh,
            out float x, out float y, out float w, out float h)
        {
            // The panel covers 90% of each screen dimension, so 1920×1080 gives 1728×972 at x 96,
            // y 54.
            w = sw * 0.90f;
            h = sh * 0.90f;
            x = (sw - w) / 2f;
            y = (sh - h) / 2f;
        }

        /// <summary>Panel stołu: 560×700 w skali ekranu, wyśrodkowany (0.35.84)</summary>
        internal static void AltarPanel(float sw, float sh,
            out float x, out float y, out float w, out float h)
        {
            float sc = PanelScale(sh);
            // PanelScale never goes below 1, so on small screens the 560×700 panel can be larger
            // than the screen height allows.
            w = 560f * sc; h = 700f * sc;
            x = (sw - w) / 2f;
            y = (sh - h) / 2f;
        }

        /// <summary>
        /// Strict comparisons, so rectangles that only share an edge do not count as overlapping.
        /// </summary>
        internal static bool Overlap(float x1, float y1, float w1, float h1,
            float x2, float y2, float w2, float h2)
        {
            return x1 < x2 + w2 && x2 < x1 + w1 && y1 < y2 + h2 && y2 < y1 + h1;
        }

        /// <summary>Skala paneli: stałe piksele dla 1920×1080, rosną z rozdzielczością, bez przesady (0.35.92).</summary>
        internal static float BarScale(float sh)
        {
            float sc = sh / 1080f;
            // The range is clamped to 0.75–2, so 720p gives 0.75 and 4K (2160) gives 2.
            if (sc < 0.75f) sc = 0.75f;
            if (sc > 2f) sc = 2f;
            return sc;
        }

        internal static float PanelScale(float sh)
        {
            float sc = sh / 1080f;
            // Panels never shrink below design size and grow to at most 1.55×, so 1440p gives
            // about 1.33 and 2160 gives 1.55.
            if (sc < 1f) sc = 1f;
            if (sc > 1.55f) sc = 1.55f;
            return sc;
        }

        internal static void BarRect(float sw, float sh, float sc, float w, float h,
            out float x, out float y)
        {
            // Pasek wyśrodkowany, 232 px (w skali) nad dolną krawędzią ekranu.
            x = (sw - w) * 0.5f;
            // Y is the top of the bar, so its bottom edge sits exactly 232·sc above the screen
            // bottom.
            y = sh - 232f * sc - h;
        }

        // ===== Okno Stołu Dwóch Żywiołów (0.36.360) =====
        // Skala: mniejszy z ilorazów ekranu do 1920×1080.
        internal static float PanelScale542(float sw, float sh)
        { return Min(sw / 1920f, sh / 1080f); }

        /// <summary>
        /// Returns the centre and outer radius of the rune circle in the station window; the layout
        /// steps below must stay in step with the window's drawing code, or hit tests will drift.
        /// </summary>
        internal static void StationCircle(float sw, float sh,
            out float cx, out float cy, out float outer)
        {
            float sc = PanelScale542(sw, sh);
            bool compact = sw < 1280f;
            // Panel z marginesem od krawędzi ekranu, najwyżej 1480×880 w skali (0.36.360)
            float w = Min(sw - 60f * sc, 1480f * sc);
            float h = Min(sh - 60f * sc, 880f * sc);
            // Rounding keeps the panel on whole pixels.
            float px = (float)System.Math.Round((sw - w) / 2f);
            float py = (float)System.Math.Round((sh - h) / 2f);
            float pad = 10f * sc;
            float gap = 10f * sc;
            float IX = px + pad, IY = py + pad;
            float IW = w - 2f * pad;
            // Górny pasek odsunięty od wnętrza panelu (0.36.360)
            IY += 52f * sc + gap;
            // The inner height runs from the shifted top down to above a 26-px footer strip and a
            // gap.
            float IH = py + h - pad - 26f * sc - gap - IY;
            // Rzędy lewy i prawy
            float lw = Max((compact ? 230f : 380f) * sc, IW * 0.24f);
            float rw = Max((compact ? 260f : 400f) * sc, IW * 0.27f);
            float lx = IX;
            float rx = IX + IW - rw;
            // Koło w przestrzeni między rzędami, możliwie duże
            float bx = lx + lw + gap, be = rx - gap;
            float W2 = be - bx;
            cx = bx + W2 / 2f;
            cy = IY + IH / 2f;
            // At 1920×1080 (sc 1) the inner width is 1440 and the columns are 380 and 400, so W2 =
            // 640, IH = 768−10−26−10−62 = 660 and rA = 320.
            float rA = Min(W2, IH) / 2f;
            float textW = Clamp((rA - 12f * sc) * 0.15f, 30f * sc, 44f * sc);
            // The middle radius is capped at 292·sc; with rA 320, textW = 44 and midR = min(292,
            // 275) = 275, so outer = 308.
            float midR = Min(292f * sc, rA - 12f * sc - textW * 0.75f);
            outer = midR + textW * 0.75f;
        }

        internal static bool HitsCircle(float x, float y, float w, float h,
            float cx, float cy, float r)
        {
            // Clamping the centre into the rectangle gives its nearest point; the circle is hit
            // when that point lies strictly inside the radius.
            float nx = Clamp(cx, x, x + w);
            float ny = Clamp(cy, y, y + h);
            float dx = nx - cx, dy = ny - cy;
            return dx * dx + dy * dy < r * r;
        }

        private static float Min(float a, float b) { return a < b ? a : b; }
        private static float Max(float a, float b) { return a > b ? a : b; }
        private static float Clamp(float v, float lo, float hi) { return v < lo ? lo : (v > hi ? hi : v); }
    }
}
