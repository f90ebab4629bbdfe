using System;
using BepInEx.Configuration;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// 17 · Astralny wzrok: stan i obraz wzroku Mannaz (P albo krótkie E przy Mannaz). MannazVision
    /// decyduje i płaci, tu jest obraz: włączony/skupiony, jasność dzikich znaków (SignClarity
    /// narasta w 0,6 s, przy skupieniu do pełna) i fioletowa mgła na brzegach ekranu. Klucze
    /// kosztu i klawisza (V2) są tu, bo czyta je też reszta moda.
    /// </summary>
    internal static class MagiaAstralSight
    {
        internal const string Sec = "17 - Astralny wzrok";
        internal static ConfigEntry<float> CostCfg, KeyCost933Cfg;
        internal static ConfigEntry<KeyboardShortcut> KeyCfg, Key933Cfg;
        internal static ConfigEntry<bool> FogCfg;

        private static bool s_on, s_focus;
        private static float s_clarity;
        private static GameObject s_host;
        private static Texture2D s_edge;

        /// <summary>The view shows (paid and latched).</summary>
        internal static bool On { get { return s_on; } }
        /// <summary>Focused view (E held with Mannaz): full clarity and wider ranges.</summary>
        internal static bool Focus { get { return s_on && s_focus; } }
        /// <summary>0..1, how clearly wild signs show through the view.</summary>
        internal static float SignClarity { get { return s_clarity; } }

        internal static void Bind(ConfigFile cfg)
        {
            // Bound once; later calls keep the first entries.
            if (cfg == null || CostCfg != null) return;
            KeyCfg = cfg.Bind(Sec, "WzrokAstralnyKlawiszV1", new KeyboardShortcut(KeyCode.P),
                "Dawny klawisz wzroku. Nic już nie włącza – wzrok jest przy Mannaz, krótkie E.");
            Key933Cfg = cfg.Bind(Sec, "WzrokAstralnyKlawiszV2", new KeyboardShortcut(KeyCode.P),
                "0.40.933: klawisz wzroku astralnego (także bez Mannaz w ręce). None = wyłączony.");
            CostCfg = cfg.Bind(Sec, "WzrokAstralnyKosztV2", 0.5f, new ConfigDescription(
                "Obciążenie przepływu na sekundę, dopóki wzrok jest włączony (Mannaz).", new AcceptableValueRange<float>(0f, 20f)));
            KeyCost933Cfg = cfg.Bind(Sec, "WzrokAstralnyKlawiszKosztV1", 0.8f, new ConfigDescription(
                "0.40.933: obciążenie przepływu na sekundę wzroku z klawisza bez Mannaz w ręce.", new AcceptableValueRange<float>(0f, 20f)));
            FogCfg = cfg.Bind(Sec, "WzrokAstralnyMglaV1", true, "Fioletowa mgła na brzegach ekranu przy włączonym wzroku. Ustawienie lokalne.");
        }

        /// <summary>
        /// Typing, open menus, map, grimoire or chat: the key must not toggle the view.
        /// </summary>
        internal static bool InputBlocked()
        {
            try
            {
                return MagiaHotkeyGate.Typing || InventoryGui.IsVisible() || Menu.IsVisible() || global::Console.IsVisible() || TextInput.IsVisible()
                       || Minimap.IsOpen() || GrimuarUI.IsOpen || (Chat.instance != null && Chat.instance.HasFocus());
            }
            catch (Exception e) { MagiaLog.Site("MagiaAstralSight.Blocked", e); return true; }
        }

        /// <summary>Called by MannazVision each frame with what was paid for.</summary>
        internal static void ApplyView(bool show, bool focus)
        {
            if (show != s_on) MagiaRunicznaPlugin.Log?.LogInfo("[Astralny wzrok] " + (show ? "włączony" : "wyłączony"));
            s_on = show;
            s_focus = show && focus;
            if (show) EnsureHost();
        }

        internal static void Tick()
        {
            // Clarity eases in over 0.6 s (0.6 without focus, 1 with it) and out twice as fast.
            float target = !s_on ? 0f : s_focus ? 1f : 0.6f;
            float rate = target > s_clarity ? 1f / 0.6f : 2f / 0.6f;
            s_clarity = Mathf.MoveTowards(s_clarity, target, rate * Time.unscaledDeltaTime);
        }

        private static void EnsureHost()
        {
            if (s_host != null) return;
            s_host = new GameObject("MR_WzrokAstralny");
            if (MagiaRunicznaPlugin.Instance != null) s_host.transform.SetParent(MagiaRunicznaPlugin.Instance.transform, false);
            else UnityEngine.Object.DontDestroyOnLoad(s_host);
            MagiaGuiGate.Attach(s_host, "WzrokAstralny", () => s_clarity > 0.01f && (FogCfg == null || FogCfg.Value) && !MagiaStarMetalLook.Dedicated(), Draw);
        }

        private static void Draw()
        {
            if (s_edge == null) s_edge = EdgeTexture(64);
            Color old = GUI.color;
            GUI.color = new Color(0.55f, 0.4f, 0.95f, 0.35f * s_clarity);
            GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height), s_edge);
            GUI.color = old;
        }

        /// <summary>A vignette: clear in the middle, opaque toward the edges.</summary>
        private static Texture2D EdgeTexture(int n)
        {
            var t = new Texture2D(n, n, TextureFormat.RGBA32, false) { name = "MR_WzrokMgla", wrapMode = TextureWrapMode.Clamp };
            var px = new Color[n * n];
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    float dx = (x + 0.5f) / n * 2f - 1f, dy = (y + 0.5f) / n * 2f - 1f;
                    float d = Mathf.Clamp01((Mathf.Sqrt(dx * dx + dy * dy) - 0.55f) / 0.6f);
                    px[y * n + x] = new Color(1f, 1f, 1f, d * d);
                }
            t.SetPixels(px);
            t.Apply();
            return t;
        }
    }
}
