/*
 * Pure rules for the Thurisaz wall turn collected eitr into a wall width, a widening cost and a
 * pool limit, and a self-test checks them against fixed cases. ThurisazWallScale binds the two
 * admin-only config entries and passes the flow flag and the configured cap into those rules.
 * ThurisazWheelBlock zeroes the filtered mouse-wheel value outside building while Consume is set.
 * ThurisazWidenFlow holds one static widening session: Queue sets the target, then Tick must run
 * every frame to draw eitr, grow the wall and finish. Pump or End drop a session that has gone
 * untouched for more than two frames.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using HarmonyLib;
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Managers;
using Jotunn.Utils;
using Jotunn.Entities;
using Jotunn.Configs;

namespace RuneOfThurisaz
{
    internal static class ThurisazWallRules
    {
        /// <summary>
        /// Config key names used by the Bind calls; changing either one binds a fresh config entry.
        /// </summary>
        internal const string ScaleKey = "ScianaOdIlosciV1";
        internal const string PoolCapKey = "ScianaPulaMaksV1";
        internal const float MinWidth = 1f;
        /// <summary>
        /// Pool cap for any payment not made from the flow, whatever the config says; NoCap is the
        /// cap returned when the configured flow cap is not positive.
        /// </summary>
        internal const float OldPoolCap = 400f;
        internal const float NoCap = 1e9f;
        /// <summary>
        /// Maps negative, NaN and infinite amounts to 0, so they count and show as nothing
        /// collected.
        /// </summary>
        private static float Clean(float v)
        {
            return v < 0f || float.IsNaN(v) || float.IsInfinity(v) ? 0f : v;
        }
        /// <summary>
        /// Scales the maximum width by the fill fraction from CastFlowRules.CircleArea and clamps
        /// the result to [min, max]; a negative fill yields -1. The self-test expects 22 of 44 to
        /// give 6 × 0.5 = 3 m, 1.5 of 44 to be raised to the 1 m floor, and 1 of 44 or NaN to give
        /// -1.
        /// </summary>
        internal static float Width(float collected, float fullCost, float min, float max)
        {
            float fill = MagiaRuniczna.CastFlowRules.CircleArea(collected, fullCost);
            if (fill < 0f)
            {
                return -1f;
            }
            // A NaN or negative min becomes 0, and a NaN max or one below the floor collapses onto
            // the floor, so lo ≤ hi holds before clamping.
            float lo = float.IsNaN(min) || min < 0f ? 0f : min;
            float hi = float.IsNaN(max) || max < lo ? lo : max;
            float w = hi * fill;
            if (w < lo)
            {
                return lo;
            }
            return w > hi ? hi : w;
        }
        /// <summary>
        /// Builds the label from the collected amount rounded to whole Y. The width and its ceiling
        /// are added only when Width is not negative, so 0.2 collected shows just the collected
        /// part.
        /// </summary>
        internal static string Text(float collected, float fullCost, float min, float max)
        {
            string head = "zebrane " + Clean(collected).ToString("0") + " Y";
            float w = Width(collected, fullCost, min, max);
            if (w < 0f)
            {
                return head;
            }
            // The ceiling shown is max unless max is NaN or below min, in which case min is shown.
            // Unlike in Width, a negative min is not raised to 0 here.
            float top = float.IsNaN(max) || max < min ? min : max;
            return head + "  •  szerokość " + w.ToString("0.#") + " m (do " + top.ToString("0.#") + " m)";
        }
        /// <summary>
        /// Cost of growing from baseWidth to target at perMeter per metre; e.g. 4 → 5 m at 6 costs
        /// 6. The negated comparisons make a shrink, a zero gain and a zero or NaN price all cost
        /// 0.
        /// </summary>
        internal static float WidenCost(float baseWidth, float target, float perMeter)
        {
            float gain = target - baseWidth;
            return !(gain > 0f) || !(perMeter > 0f) ? 0f : gain * perMeter;
        }
        /// <summary>
        /// Width reached with the eitr collected so far: base plus collected / perMeter, never past
        /// target. E.g. 4 → 6 m at 6 per metre with 3 collected gives 4.5 m, and 12 or more gives
        /// 6. A target not above base returns base, and a free price returns target at once.
        /// </summary>
        internal static float WidenWidth(float baseWidth, float target, float collected, float perMeter)
        {
            if (!(target > baseWidth))
            {
                return baseWidth;
            }
            if (!(perMeter > 0f))
            {
                return target;
            }
            float w = baseWidth + Clean(collected) / perMeter;
            return w > target ? target : w;
        }
        /// <summary>
        /// Flow payment uses the configured cap, and 0, negative or NaN (all failing cfg &gt; 0)
        /// mean NoCap. Other payment gets the fixed 400 and ignores cfg.
        /// </summary>
        internal static float PoolCap(bool fromFlow, float cfg)
        {
            if (fromFlow)
            {
                return cfg > 0f ? cfg : NoCap;
            }
            return OldPoolCap;
        }
        /// <summary>
        /// Clamps a pool amount into [0, cap], treating NaN as 0; e.g. 650 drops to 400 outside the
        /// flow but stays 650 under the flow with no configured cap.
        /// </summary>
        internal static float ClampPool(float v, bool fromFlow, float cfg)
        {
            float x = float.IsNaN(v) || v < 0f ? 0f : v;
            float cap = PoolCap(fromFlow, cfg);
            return x > cap ? cap : x;
        }
        /// <summary>
        /// Room left in the pool, floored at 0, with a NaN amount treated as empty; e.g. 390
        /// outside the flow leaves 10, and under the flow with no cap leaves about 1e9.
        /// </summary>
        internal static float PoolRoom(float have, bool fromFlow, float cfg)
        {
            float room = PoolCap(fromFlow, cfg) - (float.IsNaN(have) ? 0f : have);
            return room > 0f ? room : 0f;
        }
        /// <summary>
        /// Returns true for friendly and hostile owners alike; the self-test requires both.
        /// </summary>
        internal static bool BlocksProjectile(bool ownerFriendly)
        {
            return true;
        }
        /// <summary>
        /// Runs each rule against fixed cases and ANDs the results, so a single mismatch fails the
        /// whole test; detail receives a summary text on success or an error text otherwise.
        /// </summary>
        internal static bool SelfTest(out string detail)
        {
            bool ok = BlocksProjectile(true) && BlocksProjectile(false);
            ok &= Width(1f, 44f, 1f, 6f) == -1f && Width(1.5f, 44f, 1f, 6f) == 1f;
            ok &= Math.Abs(Width(22f, 44f, 1f, 6f) - 3f) < 0.0001f;
            ok &= Width(44f, 44f, 1f, 6f) == 6f && Width(500f, 44f, 1f, 6f) == 6f;
            ok &= Width(5f, 0f, 1f, 6f) == 6f && Width(float.NaN, 44f, 1f, 6f) == -1f;
            ok &= Text(0.2f, 44f, 1f, 6f) == "zebrane 0 Y";
            ok &= Text(22f, 44f, 1f, 6f).Contains("szerokość") && !Text(22f, 44f, 1f, 6f).Contains("/ 44");
            ok &= WidenCost(4f, 5f, 6f) == 6f && WidenCost(5f, 4f, 6f) == 0f && WidenCost(4f, 5f, 0f) == 0f;
            ok &= WidenWidth(4f, 6f, 0f, 6f) == 4f;
            ok &= Math.Abs(WidenWidth(4f, 6f, 3f, 6f) - 4.5f) < 0.00001f;
            ok &= WidenWidth(4f, 6f, 12f, 6f) == 6f && WidenWidth(4f, 6f, 500f, 6f) == 6f;
            ok &= WidenWidth(4f, 6f, 0f, 0f) == 6f && WidenWidth(6f, 4f, 3f, 6f) == 6f;
            ok &= PoolCap(false, 0f) == OldPoolCap && PoolCap(false, 900f) == OldPoolCap;
            ok &= PoolCap(true, 0f) == NoCap && PoolCap(true, 1000f) == 1000f;
            ok &= PoolCap(true, -5f) == NoCap && PoolCap(true, float.NaN) == NoCap;
            ok &= ClampPool(650f, false, 0f) == OldPoolCap && ClampPool(650f, true, 0f) == 650f;
            ok &= ClampPool(650f, true, 500f) == 500f;
            ok &= ClampPool(-3f, true, 0f) == 0f && ClampPool(float.NaN, true, 0f) == 0f;
            ok &= PoolRoom(390f, false, 0f) == 10f && PoolRoom(OldPoolCap, false, 0f) == 0f;
            ok &= PoolRoom(390f, true, 0f) > 1e8f && PoolRoom(390f, true, OldPoolCap) == 10f;
            ok &= PoolRoom(450f, true, OldPoolCap) == 0f;
            detail = ok
                ? "ściana od ilości: szerokość z zebranego Y, poszerzanie z zebranego, limit puli osobny; zatrzymuje każdy pocisk (0.40.591)"
                : "BŁĄD reguł ściany Thurisaz";
            return ok;
        }
    }

    internal static class ThurisazWallScale
    {
        /// <summary>
        /// Both entries are null until Bind runs; the getters below then fall back to off and to a
        /// cap of 0.
        /// </summary>
        internal static ConfigEntry<bool> ScaleCfg;
        internal static ConfigEntry<float> PoolCapCfg;
        /// <summary>
        /// Registers the width-from-amount switch (default on) and the flow pool cap (default 0,
        /// range 0 to 100000), both marked admin-only for the configuration manager.
        /// </summary>
        internal static void Bind(ConfigFile cfg, string section)
        {
            ScaleCfg = cfg.Bind(section, ThurisazWallRules.ScaleKey, true,
                new ConfigDescription("0.40.472: ściana Thurisaz powstaje OD ILOŚCI, jaką gracz włoży (zebrane więcej niż 1 Y), bez wymogu pełnego kosztu; szerokość rośnie z zebranego Y (pełny koszt przy szerokości z kółka = 100%, szerokość z kółka = maksimum, najmniej 1 m); pula startowa = zebrane Y; napis pokazuje tylko zebrane Y i szerokość. Działa tylko od EnergiaZakresV1 = 5 i przy RzutThurisazZPrzeplywuV1; wyłączony = dawna zasada (ściana dopiero po zebraniu całego kosztu).",
                    null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            PoolCapCfg = cfg.Bind(section, ThurisazWallRules.PoolCapKey, 0f,
                new ConfigDescription("0.40.472: limit puli eitru ściany Thurisaz (Y) przy płatności z przepływu (zakres 5). 0 = bez limitu (domyślnie); wpisz np. 400, żeby wrócić do dawnego limitu. Limit 400 kręgów Fehu i Jeran nie jest ruszany; wlew od dawcy Gebo do ściany nadal ma swój limit 400.",
                    new AcceptableValueRange<float>(0f, 100000f), new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }
        internal static bool On
        {
            // True only when the switch is bound and enabled and Thurisaz flow payment is on.
            get { return ScaleCfg != null && ScaleCfg.Value && Flow; }
        }
        private static bool Flow
        {
            get { return MagiaRuniczna.MagiaCastFlow.ThurisazOn; }
        }
        private static float Cfg
        {
            get { return PoolCapCfg == null ? 0f : PoolCapCfg.Value; }
        }
        /// <summary>
        /// Pool clamping follows the flow flag alone, not On, so the configured cap applies under
        /// the flow even with the scaling switch off.
        /// </summary>
        internal static float ClampPool(float v)
        {
            return ThurisazWallRules.ClampPool(v, Flow, Cfg);
        }
        internal static float PoolRoom(float have)
        {
            return ThurisazWallRules.PoolRoom(have, Flow, Cfg);
        }
    }

    internal static class ThurisazWheelBlock
    {
        /// <summary>
        /// While true, Postfix turns any scroll value above 0.0001 in magnitude into 0.
        /// </summary>
        internal static bool Consume;

        /// <summary>
        /// Stops with a warning if ZInput.GetMouseScrollWheel cannot be found, otherwise hands
        /// Postfix to MagiaScrollLatch.Filter under its own id. Exceptions are logged as warnings
        /// and not rethrown.
        /// </summary>
        internal static void TryApply(Harmony harmony)
        {
            try
            {
                if (AccessTools.Method(typeof(ZInput), "GetMouseScrollWheel") == null)
                {
                    RuneOfThurisazPlugin.Log.LogWarning("ZInput.GetMouseScrollWheel not found");
                    return;
                }
                MagiaRuniczna.MagiaScrollLatch.Filter(harmony, "RuneOfThurisaz.ThurisazWheelBlock", Postfix);
            }
            catch (Exception ex)
            {
                RuneOfThurisazPlugin.Log.LogWarning("ThurisazWheelBlock: " + ex.Message);
            }
        }

        private static void Postfix(ref float __result)
        {
            // While MagiaBuildGuard reports building, the scroll value is passed through
            // untouched.
            if (MagiaRuniczna.MagiaBuildGuard.Building())
            {
                return;
            }
            if (Consume && Mathf.Abs(__result) > 0.0001f)
            {
                __result = 0f;
            }
        }

        internal static int ReadNotch()
        {
            return MagiaRuniczna.MagiaScrollLatch.UnityNotch();
        }
    }

    // Poszerzanie ściany Thurisaz dopłatą eitru.
    internal static class ThurisazWidenFlow
    {
        /// <summary>
        /// Wall of the current session; null means no session is active.
        /// </summary>
        private static PressureWall _wall;
        /// <summary>
        /// Frame of the last Queue or Tick call; a gap of more than two frames ends the session.
        /// The start value of -10 makes the first check stale.
        /// </summary>
        private static int _frame = -10;
        /// <summary>
        /// _base is the width when the session began, _target the requested width and _e the eitr
        /// granted to this session so far.
        /// </summary>
        private static float _base;
        private static float _target;
        private static float _e;
        /// <summary>
        /// Eitr granted across sessions until TakeSpent reads it; Clear leaves it alone.
        /// </summary>
        private static float _spent;
        /// <summary>
        /// _sentAt is the unscaled time of the last SetWidthLocal call; _dirty marks a width that
        /// was applied only through SetWidthLive.
        /// </summary>
        private static float _sentAt;
        private static bool _dirty;
        /// <summary>
        /// True only right after the Tick call that completed a widening, because every Tick resets
        /// it first.
        /// </summary>
        internal static bool Done;
        internal static float Target { get { return _target; } }

        internal static float PerMeter()
        {
            // Eitr per metre of widening; 6 while the plugin's config entry is unbound.
            return RuneOfThurisazPlugin.WallExpandCostPerMeter == null
                ? 6f : RuneOfThurisazPlugin.WallExpandCostPerMeter.Value;
        }

        /// <summary>
        /// Wheel steps on the same wall within two frames add their change (next minus the current
        /// width) to the target, clamped to [minW, maxW]. Any other call ends the old session and
        /// starts a new one from the wall's current width with no eitr held; that first target is
        /// taken as given, without clamping.
        /// </summary>
        internal static void Queue(PressureWall z, float next, float minW, float maxW)
        {
            if (_wall != null && _wall == z && Time.frameCount - _frame <= 2)
            {
                _target = Mathf.Clamp(_target + (next - z.Width), minW, maxW);
            }
            else
            {
                End();
                _wall = z; _base = z.Width; _target = next; _e = 0f; _dirty = false;
            }
            _frame = Time.frameCount;
        }

        /// <summary>
        /// Per-frame step that returns the width to show, or -1 when no session is live. The
        /// session survives only while widening is enabled, the same wall is ticked and the last
        /// call is at most two frames old.
        /// </summary>
        internal static float Tick(PressureWall z)
        {
            Done = false;
            if (_wall == null)
            {
                return -1f;
            }
            if (!MagiaRuniczna.MagiaCastFlow.ThurisazWidenOn || _wall != z
                || (Time.frameCount - _frame) > 2)
            {
                End();
                return -1f;
            }
            _frame = Time.frameCount;
            float per = PerMeter();
            // Narrowing or an unchanged width needs no payment here, so the session simply ends.
            if (!(_target > _base + 0.0001f))
            {
                End();
                return -1f;
            }
            // Price of the whole widening, e.g. 4 → 6 m at 6 per metre is 12. Grant is asked for
            // it under the ThurisazRozm key given what is already held, and whatever it returns is
            // added to the session's eitr and to _spent.
            float gain = ThurisazWallRules.WidenCost(_base, _target, per);
            if (gain > 0.0001f)
            {
                float g = MagiaRuniczna.MagiaCastFlow.Grant("ThurisazRozm", _e, gain);
                if (g > 0f)
                {
                    _e = MagiaRuniczna.CastFlowRules.Add(_e, g);
                    _spent += g;
                }
            }
            else
            {
                // A free widening holds no eitr.
                _e = 0f;
            }
            // With 12 needed and 3 held this gives 4.5 m; once Complete reports the price as met,
            // the width snaps to the exact target.
            float next = ThurisazWallRules.WidenWidth(_base, _target, _e, per);
            bool done = gain <= 0.0001f || MagiaRuniczna.CastFlowRules.Complete(_e, gain);
            if (done)
            {
                next = _target;
            }
            // Only growth is applied. SetWidthLocal runs at most every 0.1 s of unscaled time, or
            // at once on completion; in between, SetWidthLive updates the width and _dirty records
            // that the latest value still awaits SetWidthLocal.
            if (next > z.Width + 0.0005f)
            {
                if (done || Time.unscaledTime - _sentAt >= 0.1f)
                {
                    z.SetWidthLocal(next);
                    _sentAt = Time.unscaledTime;
                    _dirty = false;
                }
                else
                {
                    z.SetWidthLive(next);
                    _dirty = true;
                }
            }
            if (done)
            {
                // Finishing raises Done and clears the session, which also releases the
                // ThurisazRozm grant.
                Done = true;
                Clear();
                return next;
            }
            return next;
        }

        /// <summary>
        /// Returns the eitr granted since the previous call and resets the counter, so each amount
        /// is reported once.
        /// </summary>
        internal static float TakeSpent()
        {
            float v = _spent;
            _spent = 0f;
            return v;
        }

        /// <summary>
        /// Housekeeping outside Tick: with no wall it wipes leftover eitr or target, and a session
        /// untouched for more than two frames is ended.
        /// </summary>
        internal static void Pump()
        {
            if (_wall == null)
            {
                if (_e != 0f || _target != 0f)
                {
                    Clear();
                }
                return;
            }
            if ((Time.frameCount - _frame) > 2)
            {
                End();
            }
        }

        internal static void End()
        {
            // If the last width was set only live, SetWidthLocal is repeated with the wall's
            // current width before the state is cleared.
            if (_wall != null && _dirty)
            {
                _wall.SetWidthLocal(_wall.Width);
            }
            Clear();
        }

        internal static void Clear()
        {
            // Resets the session but not _frame or _spent, and releases the ThurisazRozm grant
            // even when nothing was held.
            _wall = null; _e = 0f; _target = 0f; _base = 0f; _dirty = false;
            MagiaRuniczna.MagiaCastFlow.Release("ThurisazRozm");
        }
    }
}
