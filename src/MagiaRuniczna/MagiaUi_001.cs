/*
 * Counts configuration changes so magic views can redraw when the count moves, and turns screen
 * height into clamped UI scale factors. Panel and Hud divide the height by 1080 and clamp to their
 * own ranges; Gui delegates to OdynPanelStyle.Scale. SelfTest checks identity, shrink, growth and
 * both bounds.
 */
using BepInEx.Configuration;
using System;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>Rewizja UI magii: zmiana ustawień odmalowuje widoki w miejscu.</summary>
    internal static class MagiaUiRevision
    {
        /// <summary>
        /// Grows by one on each setting change of a bound file and is never reset; callers compare
        /// it with the value they last saw.
        /// </summary>
        internal static int Value { get; private set; }

        internal static void Bind(ConfigFile cfg)
        {
            cfg.SettingChanged += (s, e) => Value++;
        }
    }

    /// <summary>Czysta reguła skali UI okien magii.
    /// Skala = wysokość ekranu / 1080, obcięta do przedziału [min, max].
    /// Niepoprawna wysokość liczy się jak 1080.</summary>
    internal static class MagiaUiScaleRules
    {
        internal const float RefH = 1080f;
        internal const float PanelMin = 0.5f;
        internal const float PanelMax = 1.55f;
        internal const float HudMin = 0.5f;
        internal const float HudMax = 2f;

        /// <summary>Skala okna magii.</summary>
        internal static float Panel(float sh)
        {
            // NaN, infinity and heights below 1 fall back to 1080, giving scale 1.
            if (float.IsNaN(sh) || float.IsInfinity(sh) || sh < 1f) sh = RefH;
            // 720 gives 0.667; 500 gives 0.463, raised to 0.5; 3000 gives 2.78, cut to 1.55.
            float s = sh / RefH;
            if (s < PanelMin) s = PanelMin;
            if (s > PanelMax) s = PanelMax;
            return s;
        }

        /// <summary>Skala nakładki.</summary>
        internal static float Hud(float sh)
        {
            // Same fallback as Panel; only the upper bound differs, so 3000 gives 2.
            if (float.IsNaN(sh) || float.IsInfinity(sh) || sh < 1f) sh = RefH;
            float s = sh / RefH;
            if (s < HudMin) s = HudMin;
            if (s > HudMax) s = HudMax;
            return s;
        }

        /// <summary>Skala ogólna: przekazuje do OdynPanelStyle.Scale.</summary>
        internal static float Gui(float sw, float sh, float guiScale = 1f)
        {
            return OdynPanelStyle.Scale(sw, sh, guiScale);
        }

        /// <summary>Samotest w samej grze: identyczność na 1080, skurcz, powiększenie,
        /// dolna i górna granica.</summary>
        internal static bool SelfTest(out string detail)
        {
            // Stops at the first failing check and names it in detail.
            detail = "";
            if (Math.Abs(Panel(RefH) - 1f) > 0.00001f || Math.Abs(Hud(RefH) - 1f) > 0.00001f)
            { detail = "1080 identity"; return false; }
            if (Math.Abs(Panel(720f) - (720f / RefH)) > 0.00001f
                || Math.Abs(Hud(720f) - (720f / RefH)) > 0.00001f)
            { detail = "720 shrink"; return false; }
            if (Math.Abs(Panel(1440f) - (1440f / RefH)) > 0.00001f
                || Math.Abs(Hud(1440f) - (1440f / RefH)) > 0.00001f)
            { detail = "1440"; return false; }
            // 500/1080 and 400/1080 both fall below 0.5, so both must hit the floor exactly.
            if (Panel(500f) != 0.5f || Hud(400f) != 0.5f) { detail = "min floor"; return false; }
            if (Panel(3000f) != PanelMax || Hud(3000f) != 2f) { detail = "max cap"; return false; }
            if (Panel(RefH) < 0.999999f) { detail = "no shrink at 1080"; return false; }
            detail = "ok";
            return true;
        }
    }
}
