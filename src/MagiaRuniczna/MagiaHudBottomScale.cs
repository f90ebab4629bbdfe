/*
 * Connects a locally stored bottom-HUD scale setting to a shared static multiplier that layout
 * code reads. Bind registers the setting with range Min..Max and copies its clamped value into
 * MagiaHudBottomScaleRules.ConfigMul, both at once and on each later change. Nudge and Set snap a
 * value to 5% steps and write it to the config entry, or to TestOverride when Bind has not run.
 * Active prefers TestOverride over the config value whenever the override holds a value.
 */
using System;
using System.Globalization;
using BepInEx.Configuration;

namespace MagiaRuniczna
{
    /// <summary>Config HUD2 (0.40.714): trzymanie skali dolnego HUD + synkronizacja z <see cref="MagiaHudBottomScaleRules"/>.</summary>
    internal static class MagiaHudBottomScale
    {
        /// <summary>
        /// Null until Bind runs; until then Sync falls back to 1.
        /// </summary>
        internal static ConfigEntry<float> Cfg;

        internal static void Bind(ConfigFile cfg)
        {
            Cfg = cfg.Bind(
                "14 - Grafika (lokalne)",
                "SkalaDolnegoHudV1",
                1f,
                new ConfigDescription(
                    "0.40.727: skala dolnego HUD2 (kule HP/przepływ, jedzenie, GP, Pas, Esencja, "
                    + "drain, quicksloty). 0,60–1,30 (domyślnie 1,00). Tylko u Ciebie – bez sync serwera. "
                    + "Działa od razu.",
                    new AcceptableValueRange<float>(
                        MagiaHudBottomScaleRules.Min, MagiaHudBottomScaleRules.Max)));
            Sync();
            // Re-syncs on every change so a new value reaches ConfigMul immediately.
            Cfg.SettingChanged += delegate { Sync(); };
        }

        private static void Sync()
        {
            MagiaHudBottomScaleRules.ConfigMul =
                MagiaHudBottomScaleRules.Clamp(Cfg != null ? Cfg.Value : 1f);
        }

        internal static float Mul
        {
            get { return MagiaHudBottomScaleRules.Active; }
        }

        internal static void Nudge(int dir)
        {
            // Steps from the active value, which may be a test override rather than the config
            // value.
            float v = MagiaHudBottomScaleRules.Nudge(Mul, dir);
            if (Cfg != null)
                Cfg.Value = v;
            else
                MagiaHudBottomScaleRules.TestOverride = v;
            // Sync is called directly because without a config entry no change event fires. With
            // an entry the event runs Sync too, and both calls write the same value.
            Sync();
        }

        internal static void Set(float v)
        {
            // Snap clamps the value and aligns it to a 5% step before it is stored, so 0.63 is
            // saved as 0.65.
            float s = MagiaHudBottomScaleRules.Snap(v);
            if (Cfg != null)
                Cfg.Value = s;
            else
                MagiaHudBottomScaleRules.TestOverride = s;
            Sync();
        }
    }

    /// <summary>0.40.725 pure: skala dolnego HUD2 lokalnie (config), 100/60/130, self-test.</summary>
    internal static class MagiaHudBottomScaleRules
    {
        internal const string Key = "SkalaDolnegoHudV1";
        internal const string Section = "14 - Grafika (lokalne)";
        internal const float Min = 0.6f;
        internal const float Max = 1.3f;
        internal const float Default = 1f;
        internal const float Step = 0.05f;

        /// <summary>
        /// While this holds a value, Active uses it instead of ConfigMul.
        /// </summary>
        internal static float? TestOverride;

        internal static float Clamp(float v)
        {
            // NaN or infinity falls back to 1.
            if (float.IsNaN(v) || float.IsInfinity(v))
                return Default;
            if (v < Min) return Min;
            if (v > Max) return Max;
            return v;
        }

        internal static float Snap(float v)
        {
            v = Clamp(v);
            // Counts whole steps from Min: 0.62 is 0.4 steps and rounds to 0.60, while 0.63 is 0.6
            // steps and rounds to 0.65. The second clamp catches float error that could land just
            // past Max.
            float n = (float)Math.Round((v - Min) / Step) * Step + Min;
            return Clamp(n);
        }

        internal static float Nudge(float cur, int dir)
        {
            if (dir == 0)
                return Snap(cur);
            // Clamps before stepping so an out-of-range value moves from the nearest bound. The
            // clamp inside Snap keeps Nudge(Max, 1) at Max and Nudge(Min, -1) at Min.
            return Snap(Clamp(cur) + dir * Step);
        }

        internal static string PercentLabel(float v)
        {
            // Invariant-culture integer percent, so 0.6 gives "60%".
            return ((int)Math.Round(Clamp(v) * 100f)).ToString(CultureInfo.InvariantCulture) + "%";
        }

        /// <summary>Bind z config (serwer/BOSS nie wpływa).</summary>
        internal static float ConfigMul = Default;

        internal static float Active
        {
            get { return Clamp(TestOverride ?? ConfigMul); }
        }

        /// <summary>
        /// Checks clamping and NaN, steps around 1.0 and at both edges, percent labels, and
        /// snapping near Min.
        /// </summary>
        internal static bool SelfTest(out string detail)
        {
            detail = "";
            if (Clamp(0.59f) != Min || Clamp(1.31f) != Max || Clamp(float.NaN) != Default)
            {
                detail = "clamp";
                return false;
            }
            if (Math.Abs(Clamp(1f) - 1f) > 0.000001f)
            {
                detail = "1.00";
                return false;
            }
            if (Math.Abs(Nudge(1f, 1) - 1.05f) > 0.00001f || Math.Abs(Nudge(1f, -1) - 0.95f) > 0.00001f)
            {
                detail = "nudge mid";
                return false;
            }
            if (Math.Abs(Nudge(Min, -1) - Min) > 0.00001f || Math.Abs(Nudge(Max, 1) - Max) > 0.00001f)
            {
                detail = "nudge edge";
                return false;
            }
            if (PercentLabel(1f) != "100%" || PercentLabel(Min) != "60%" || PercentLabel(Max) != "130%")
            {
                detail = "percent";
                return false;
            }
            if (Math.Abs(Snap(0.62f) - Min) > 0.00001f)
            {
                detail = "snap 0.62=" + Snap(0.62f).ToString();
                return false;
            }
            if (Math.Abs(Snap(0.63f) - 0.65f) > 0.00001f)
            {
                detail = "snap 0.63=" + Snap(0.63f).ToString();
                return false;
            }
            if (Math.Abs(Nudge(0.65f, -1) - Min) > 0.00001f)
            {
                detail = "nudge to 60";
                return false;
            }
            detail = "ok";
            return true;
        }
    }
}
