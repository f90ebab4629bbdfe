using UnityEngine;

namespace MagiaRuniczna;

/// <summary>Rozmieszczenie panelu ustawień lampki: przy prawej krawędzi ekranu z marginesem, wyśrodkowany w pionie, nie wyżej niż 10 px od góry.</summary>
internal static class MagiaNightLampPanelRules {
  /// <summary>
  /// Clamped so an over-wide panel starts at x 0 and a tall one stays 10 px below the top; e.g.
  /// 1920×1080 with 600×770 and margin 20 gives (1300, 155).
  /// </summary>
  internal static Rect Place(float sw, float sh, float w, float h, float margin)
    => new Rect(Mathf.Max(0f, sw - w - margin), Mathf.Max(10f, (sh - h) * 0.5f), w, h);
}
