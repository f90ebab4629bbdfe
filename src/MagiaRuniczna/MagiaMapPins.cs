using System.Collections.Generic;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// Pinezki znaków na mapie: mała kropka w kolorze rodzaju albo mglisty krąg (obszar
    /// niepewnego punktu). Ikony buforowane po kolorze; zmiana ikony trafia od razu do
    /// elementu pinezki, jeśli mapa już go zbudowała.
    /// </summary>
    internal static class MagiaMapPins
    {
        static readonly Dictionary<uint, Sprite> s_dots = new Dictionary<uint, Sprite>();
        static readonly Dictionary<uint, Sprite> s_mist = new Dictionary<uint, Sprite>();
        static readonly List<Minimap.PinData> s_dirty = new List<Minimap.PinData>();
        static float s_redrawAt = -1f;

        internal static void SetIcon(Minimap.PinData pin, Sprite icon)
        {
            if (pin == null || icon == null) return;
            pin.m_icon = icon;
            if (pin.m_iconElement != null) pin.m_iconElement.sprite = icon;
            else if (!s_dirty.Contains(pin)) s_dirty.Add(pin);
        }

        internal static Sprite SmallDot(Color32 c) { return Cached(s_dots, c, 16, false); }

        internal static Sprite MistDisc(Color32 c) { return Cached(s_mist, c, 64, true); }

        /// <summary>Pinezki bez elementu dostają ikonę, gdy mapa je zbuduje (po <paramref name="delay"/> s).</summary>
        internal static void RequestRedraw(float delay)
        {
            float now = Time.time;
            if (s_redrawAt < 0f || now + delay < s_redrawAt) s_redrawAt = now + Mathf.Max(0f, delay);
            if (now < s_redrawAt) return;
            s_redrawAt = -1f;
            for (int i = s_dirty.Count - 1; i >= 0; i--)
            {
                Minimap.PinData p = s_dirty[i];
                if (p == null) { s_dirty.RemoveAt(i); continue; }
                if (p.m_iconElement == null) continue;
                p.m_iconElement.sprite = p.m_icon;
                s_dirty.RemoveAt(i);
            }
            // Pins never built for long are dropped so the list cannot grow without end.
            if (s_dirty.Count > 512) s_dirty.RemoveRange(0, s_dirty.Count - 512);
        }

        static Sprite Cached(Dictionary<uint, Sprite> cache, Color32 c, int size, bool mist)
        {
            uint key = (uint)(c.r << 24 | c.g << 16 | c.b << 8 | c.a);
            Sprite s;
            if (cache.TryGetValue(key, out s) && s != null) return s;
            var t = new Texture2D(size, size, TextureFormat.RGBA32, false) { name = mist ? "MR_PinMgla" : "MR_PinKropka" };
            t.wrapMode = TextureWrapMode.Clamp;
            var px = new Color32[size * size];
            float r = size * 0.5f;
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    float dx = x + 0.5f - r, dy = y + 0.5f - r;
                    float d = Mathf.Sqrt(dx * dx + dy * dy) / r;
                    float a;
                    if (mist) a = d >= 1f ? 0f : (1f - d * d) * 0.55f;                      // miękki krąg, środek półprzezroczysty
                    else a = d <= 0.45f ? 1f : (d >= 0.6f ? 0f : (0.6f - d) / 0.15f);     // kropka z wygładzoną krawędzią
                    bool rim = !mist && d > 0.45f && d < 0.6f;
                    px[y * size + x] = rim ? new Color32(0, 0, 0, (byte)(a * c.a))
                        : new Color32(c.r, c.g, c.b, (byte)(Mathf.Clamp01(a) * c.a));
                }
            t.SetPixels32(px);
            t.Apply(false);
            s = Sprite.Create(t, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f));
            cache[key] = s;
            return s;
        }
    }
}
