/*
 * Draws an always-on in-game clock showing the time of day and the day number, using IMGUI on the
 * local client. Bind creates the config entries and Attach adds the component to a host object,
 * unless the process is headless or the external clock plugin is loaded. After that, each OnGUI
 * call checks the gates, builds the styles and position lazily, and draws the text twice: a shadow
 * first, then the label. CurrentText reads the game's day fraction and day through cached
 * reflection and turns them into the configured template. All state is static, so every instance
 * shares the same styles, position and reflection handles.
 */
using System;
using System.Globalization;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.Rendering;

namespace MagiaRuniczna
{
    /// <summary>
    /// 0.42.62 [04262-clock]: zegar HUD — godzina + dzień, zawsze widoczny (nie zależy od
    /// SetActiveMessage ani vanilla time message), bez klawisza.
    /// </summary>
    internal class MagiaClockHud : MonoBehaviour
    {
        /// <summary>
        /// Plugin GUID looked up in the BepInEx chainloader. When a plugin with this key is loaded,
        /// Attach adds no clock component.
        /// </summary>
        internal const string ExternalGuid = "aedenthorn.ClockMod";
        private static ConfigEntry<bool> s_enabled;
        private static ConfigEntry<string> s_format;
        private static ConfigEntry<string> s_text;
        private static ConfigEntry<string> s_location;
        private static ConfigEntry<int> s_fontSize;

        /// <summary>
        /// Both styles are built inside OnGUI by EnsureStyle, because GUI.skin can only be read
        /// during a GUI pass. They stay null until the first frame that passes every gate.
        /// </summary>
        private static GUIStyle s_style;
        private static GUIStyle s_shadow;

        private static Vector2 s_pos;
        private static bool s_posReady;

        /// <summary>
        /// Reflection handles are resolved on first use and kept for later frames. A lookup that
        /// returns null is tried again on the next call.
        /// </summary>
        private static FieldInfo s_dayFraction;
        private static MethodInfo s_getDay;
        private static MethodInfo s_hudVisible;

        /// <summary>True when the real MOD-Clock plugin (aedenthorn.ClockMod) is loaded.</summary>
        internal static bool ExternalPresent()
        {
            try
            {
                return Chainloader.PluginInfos != null && Chainloader.PluginInfos.ContainsKey(ExternalGuid);
            }
            catch (Exception e) { MagiaLog.Site("MagiaClockHud.External", e); return false; }
        }

        /// <summary>Dedicated server / headless - no HUD.</summary>
        internal static bool IsDedicated()
        {
            try
            {
                // A Null graphics device means nothing is rendered, so the process counts as
                // headless even before ZNet exists.
                if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) return true;
                if (ZNet.instance != null && ZNet.instance.IsDedicated()) return true;
            }
            catch (Exception e) { MagiaLog.Site("MagiaClockHud.Dedicated", e); }
            return false;
        }

        /// <summary>Config binding, default on.</summary>
        internal static void Bind(ConfigFile cfg)
        {
            try
            {
                // Each entry has a default, so the clock works with an empty config file. The
                // other members read these entries with null checks and fall back to the same
                // defaults if Bind never ran.
                s_enabled = cfg.Bind(
                    "Zegar",
                    "ZegarWlaczoneV1",
                    true,
                    new ConfigDescription("0.42.62: zegar na ekranie (godzina i dzień), zawsze widoczny, bez klawisza. Tylko klient."));
                s_format = cfg.Bind(
                    "Zegar",
                    "ZegarFormatV1",
                    "HH:mm",
                    new ConfigDescription("0.42.62: format godziny (jak DateTime), albo 'fuzzy'."));
                // The template goes to string.Format with {0} as the formatted time, {1} as the
                // part-of-day name and {2} as the day number. The default uses no {1}.
                s_text = cfg.Bind(
                    "Zegar",
                    "ZegarNapisV1",
                    "<b>{0}</b>  dzień {2}",
                    new ConfigDescription("0.42.62: {0} godzina, {1} pora dnia, {2} dzień."));
                // Either pixel or percent values, comma-separated. EnsurePosition parses this
                // string again on every frame.
                s_location = cfg.Bind(
                    "Zegar",
                    "ZegarPolozenieV1",
                    "50%,3%",
                    new ConfigDescription("0.42.62: położenie (x,y) albo (x%,y%)."));
                s_fontSize = cfg.Bind(
                    "Zegar",
                    "ZegarRozmiarV1",
                    24,
                    new ConfigDescription("0.42.62: rozmiar czcionki zegara."));
            }
            catch (Exception e) { MagiaLog.Site("MagiaClockHud.Bind", e); }
        }

        /// <summary>Local client only (never the dedicated server object). Skipped only if MOD-Clock is actually loaded.</summary>
        internal static void Attach(GameObject host)
        {
            try
            {
                // The headless check runs first, so a dedicated server never gets the component,
                // whatever plugins are loaded.
                if (IsDedicated())
                {
                    MagiaRunicznaPlugin.Log?.LogInfo("[04262-clock] dedyk – zegar pominięty");
                    return;
                }
                if (ExternalPresent())
                {
                    // MOD-Clock owns the display - do not draw a second one.
                    MagiaRunicznaPlugin.Log?.LogInfo("[04262-clock] Clock (aedenthorn.ClockMod) obecny – Magia nie rysuje zegara");
                    return;
                }
                if (host == null) return;
                // Makes repeated Attach calls on the same host add only one component.
                if (host.GetComponent<MagiaClockHud>() == null)
                    host.AddComponent<MagiaClockHud>();
                MagiaRunicznaPlugin.Log?.LogInfo("[04262-clock] zegar HUD (godzina i dzień), zawsze widoczny, bez klawisza");
            }
            catch (Exception e) { MagiaLog.Site("MagiaClockHud.Attach", e); }
        }

        private void OnGUI()
        {
            // 0.42.49: CODE-level gate (see MagiaHudGate.ConsoleOpen) - yield the OnGUI slot to
            // the console while it is open.
            if (MagiaHudGate.ConsoleOpen) return;

            try
            {
                // A null entry means Bind has not run yet, and the clock then stays hidden.
                if (s_enabled == null || !s_enabled.Value) return;
                if (IsDedicated()) return;
                if (Player.m_localPlayer == null || Hud.instance == null) return;
                if (!HudIsVisible()) return;

                // Both run inside OnGUI on every frame. A style or position change in the config
                // therefore shows up on the next repaint.
                EnsureStyle();
                EnsurePosition();

                var text = CurrentText();
                if (string.IsNullOrEmpty(text)) return;

                var content = new GUIContent(text);
                var size = s_style.CalcSize(content);
                // Centred horizontally on s_pos.x, with its top at s_pos.y. A label 100 px wide at
                // x 960 starts at 910, and the rect gets 8 px and 4 px of padding.
                var rect = new Rect(s_pos.x - size.x * 0.5f, s_pos.y, size.x + 8f, size.y + 4f);

                // soft black shadow so it stays legible over any sky colour
                var shadowRect = new Rect(rect.x + 2f, rect.y + 2f, rect.width, rect.height);
                // The shadow is drawn first and 2 px down and to the right, so the white label
                // covers it.
                GUI.Label(shadowRect, text, s_shadow);
                GUI.Label(rect, text, s_style);
            }
            catch (Exception e) { MagiaLog.Site("MagiaClockHud.OnGUI", e); }
        }

        private static void EnsureStyle()
        {
            // Rebuilds only when a style is missing or the configured font size no longer matches,
            // so a font-size change in the config takes effect at once.
            if (s_style != null && s_shadow != null && s_style.fontSize == (s_fontSize != null ? s_fontSize.Value : 24))
                return;

            int size = s_fontSize != null ? s_fontSize.Value : 24;
            Font viking = null;
            try
            {
                // Also returns loaded assets that are not in a scene. The first font with a
                // matching name is used, and if none matches the skin's label font is the
                // fallback.
                var founds = Resources.FindObjectsOfTypeAll<Font>();
                if (founds != null)
                {
                    for (int i = 0; i < founds.Length; i++)
                    {
                        if (founds[i] != null && founds[i].name == "AveriaSerifLibre-Bold")
                        {
                            viking = founds[i];
                            break;
                        }
                    }
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaClockHud.Font", e); }

            s_style = new GUIStyle(GUI.skin.label)
            {
                richText = true,
                fontSize = size,
                alignment = TextAnchor.UpperCenter,
                font = viking != null ? viking : GUI.skin.label.font
            };
            s_style.normal.textColor = Color.white;

            // Copies every setting of the main style, so the shadow differs only in its 80%-opaque
            // black colour.
            s_shadow = new GUIStyle(s_style);
            s_shadow.normal.textColor = new Color(0f, 0f, 0f, 0.8f);
        }

        private static void EnsurePosition()
        {
            try
            {
                // Percent values are converted against the current Screen size on every call, so
                // the clock keeps its relative place after a resize.
                string raw = s_location != null ? s_location.Value : "50%,3%";
                var parts = raw.Split(',');
                if (parts.Length >= 2)
                {
                    // With "50%,3%" on a 1920×1080 screen this gives (960, 32.4). Any parts after
                    // the second are ignored.
                    s_pos = new Vector2(
                        ParseCoord(parts[0], Screen.width),
                        ParseCoord(parts[1], Screen.height));
                }
                else
                {
                    // A string with no comma falls back to the default of top centre, 3% down.
                    s_pos = new Vector2(Screen.width * 0.5f, Screen.height * 0.03f);
                }
                s_posReady = true;
            }
            catch (Exception e)
            {
                MagiaLog.Site("MagiaClockHud.Pos", e);
                // Reached when ParseCoord throws, for example on a value that is not a number. The
                // same top-centre default is used.
                s_pos = new Vector2(Screen.width * 0.5f, Screen.height * 0.03f);
            }
        }

        private static float ParseCoord(string raw, int full)
        {
            raw = raw.Trim();
            // Parsed with InvariantCulture, so "3.5%" reads the same in every locale. A value
            // without % is taken as a pixel coordinate.
            if (raw.EndsWith("%"))
                return float.Parse(raw.Substring(0, raw.Length - 1), CultureInfo.InvariantCulture) / 100f * full;
            return float.Parse(raw, CultureInfo.InvariantCulture);
        }

        private static string CurrentText()
        {
            if (EnvMan.instance == null) return "";

            float frac = DayFraction();
            // The variable named totalMinutes holds the hour and the one named hour holds the
            // minutes. For example, frac 0.5625 gives 13.5, so totalMinutes is 13, hour is 30 and
            // second is 0, which shows as 13:30.
            int totalMinutes = (int)(frac * 24f);
            int hour = (int)((frac * 24f - totalMinutes) * 60f);
            int second = (int)(((frac * 24f - totalMinutes) * 60f - hour) * 60f);
            // These clamps keep every value inside the DateTime constructor's range, so a rounding
            // edge cannot throw.
            if (totalMinutes > 23) totalMinutes = 23;
            if (hour > 59) hour = 59;
            if (second > 59) second = 59;
            if (totalMinutes < 0) totalMinutes = 0;

            // Map the day fraction to today's HH:mm:ss (24h) so the display reads as a
            // wall-clock time.
            var now = DateTime.Now;
            // Today's real date is used only so the DateTime can be built. Only the time part
            // comes from the game, and CurrentDay supplies the day number.
            var clock = new DateTime(now.Year, now.Month, now.Day, totalMinutes, hour, second);
            int day = CurrentDay();

            string fmt = s_format != null ? s_format.Value : "HH:mm";
            string template = s_text != null ? s_text.Value : "<b>{0}</b>  dzień {2}";

            string fuzzy = FuzzyName(frac);
            try
            {
                // In fuzzy mode the part-of-day name fills both {0} and {1}, and the time format
                // is skipped.
                if (fmt == "fuzzy")
                    return string.Format(template, fuzzy, fuzzy, day.ToString());
                // clock.ToString(fmt) formats with the current culture. A bad fmt or template
                // throws a FormatException, which the catch below handles.
                return string.Format(template, clock.ToString(fmt), fuzzy, day.ToString());
            }
            catch
            {
                // Config-supplied format failed - fall back to a safe literal instead of a blank line.
                return template.Replace("{0}", clock.ToString("HH:mm")).Replace("{1}", fuzzy).Replace("{2}", day.ToString());
            }
        }

        private static float DayFraction()
        {
            try
            {
                // Prefers the smoothed fraction field. If it is missing or not a float, the
                // GetDayFraction method is tried instead.
                if (s_dayFraction == null)
                    s_dayFraction = AccessTools.Field(typeof(EnvMan), "m_smoothDayFraction");
                if (s_dayFraction != null)
                {
                    var v = s_dayFraction.GetValue(EnvMan.instance);
                    // Mathf.Repeat wraps the value into [0, 1), so 1.25 becomes 0.25 and
                    // CurrentText never goes past 23:59:59.
                    if (v is float) return Mathf.Repeat((float)v, 1f);
                }
                // This method handle is not cached and is looked up again on each call that
                // reaches this fallback.
                var m = AccessTools.Method(typeof(EnvMan), "GetDayFraction");
                if (m != null)
                {
                    var r = m.Invoke(EnvMan.instance, null);
                    if (r is float) return Mathf.Repeat((float)r, 1f);
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaClockHud.Fraction", e); }
            // When neither source works, the clock shows midnight.
            return 0f;
        }

        private static int CurrentDay()
        {
            try
            {
                if (s_getDay == null)
                    s_getDay = AccessTools.Method(typeof(EnvMan), "GetCurrentDay");
                if (s_getDay != null)
                {
                    var r = s_getDay.Invoke(EnvMan.instance, null);
                    if (r is int) return (int)r;
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaClockHud.Day", e); }
            // Day 0 is shown when the method is missing, returns something other than an int, or
            // throws.
            return 0;
        }

        private static bool HudIsVisible()
        {
            try
            {
                if (s_hudVisible == null)
                    s_hudVisible = AccessTools.Method(typeof(Hud), "IsVisible");
                if (s_hudVisible != null)
                {
                    var r = s_hudVisible.Invoke(Hud.instance, null);
                    if (r is bool) return (bool)r;
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaClockHud.HudVisible", e); }
            // When visibility cannot be read, the HUD is treated as visible, so the clock still
            // draws.
            return true;
        }

        /// <summary>Polish name for the part of the day, one slot per hour.</summary>
        private static string FuzzyName(float fraction)
        {
            string[] names = {
                "północ", "wczesny poranek", "wczesny poranek", "przed świtem", "przed świtem",
                "świt", "świt", "ranek", "ranek", "przedpołudnie", "przedpołudnie",
                "południe", "południe", "wczesne popołudnie", "wczesne popołudnie", "popołudnie", "popołudnie",
                "wieczór", "wieczór", "noc", "noc", "późna noc", "późna noc", "północ"
            };
            // 24 slots, one per game hour. A fraction of 0.5 gives index 12, and the clamp keeps
            // 1.0 or more at the last slot.
            int i = Mathf.Clamp((int)(names.Length * fraction), 0, names.Length - 1);
            return names[i];
        }
    }
}
