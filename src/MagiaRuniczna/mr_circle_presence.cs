/*
 * Decides how strongly a standing circle shows on this machine. CirclePresenceCfg caches two local
 * settings: whether dimming is on, and the rest level. Each circle's CirclePresence.Tick eases a
 * presence level toward 1 while an activation forces it, the circle is hover-highlighted or its
 * glyph is looked at, and toward 0 otherwise. Tick also runs a throttled CirclePresenceScan for
 * players on the ring or enemies inside it, reported through ScanHit. Mul, Alpha, Glyph and
 * CircleLightDim turn that level into light and alpha factors using the math in
 * CirclePresenceRules.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MagiaRuniczna
{
    // Config for how visible resting circles are (local look only).
    public static class CirclePresenceCfg
    {
        /// <summary>
        /// Config entries; null until Bind runs.
        /// </summary>
        private static BepInEx.Configuration.ConfigEntry<bool> s_on;
        private static BepInEx.Configuration.ConfigEntry<float> s_rest;
        /// <summary>
        /// Cached values read by On and Rest; before Bind they hold the defaults, on and 0.3.
        /// </summary>
        private static bool s_onVal = true;
        private static float s_restVal = 0.3f;

        public static bool On { get { return s_onVal; } }
        public static float Rest { get { return s_restVal; } }

        /// <summary>
        /// Both entries recompute the cache when changed, and Refresh runs once here so the cache
        /// matches the saved values.
        /// </summary>
        public static void Bind(BepInEx.Configuration.ConfigFile cfg)
        {
            s_on = cfg.Bind("0 - Ksiega Run", "KregiSubtelneV1", true,
                "0.40.154: kręgi na ziemi są subtelne i wyraźne tylko, gdy patrzysz na znak," +
                " ktoś przechodzi przez obwód albo wróg jest w kręgu (tylko wygląd u tego gracza)." +
                " Wyłączenie = wygląd jak w 0.40.145.");
            s_rest = cfg.Bind("0 - Ksiega Run", "KregiSpoczynekV1", 0.3f,
                new BepInEx.Configuration.ConfigDescription(
                    "0.40.154: jak widoczne są kręgi w spoczynku (obręcz, fale, mgła;" +
                    " znak i światło słabiej): 0,30 = subtelnie, 1,00 = bez zmiany." +
                    " Tylko wygląd u tego gracza.",
                    new BepInEx.Configuration.AcceptableValueRange<float>(0.1f, 1f)));
            s_on.SettingChanged += delegate { Refresh(); };
            s_rest.SettingChanged += delegate { Refresh(); };
            Refresh();
        }

        private static void Refresh()
        {
            // A missing entry reads as on.
            s_onVal = s_on == null || s_on.Value;
            // Clamped to 0.1..1, with NaN turned into 0.3, even if the file holds an out-of-range
            // value.
            s_restVal = CirclePresenceRules.ClampRest(s_rest != null ? s_rest.Value : 0.3f);
        }

        public static bool Bound { get { return s_on != null && s_rest != null; } }
    }

    // 0.40.154: per-circle presence runtime. A standing circle rests subtle;
    // it comes back to the full look only while there is a reason.
    internal sealed class CirclePresence
    {
        /// <summary>
        /// Whether the scan also looks for enemies inside the ring, not only for players crossing
        /// it.
        /// </summary>
        private readonly bool _enemy;
        private float _p;
        private bool _hit;
        /// <summary>
        /// Starts negative so the first Tick scans at once.
        /// </summary>
        private float _nextScan = -1f;

        internal CirclePresence(bool enemy = true) { _enemy = enemy; }

        internal float Value { get { return _p; } }
        internal bool ScanHit { get { return _hit; } }

        // Aim-only check against the glyph's world position through CircleAimHover.
        internal static bool AimedAt(Vector3 glyphWorld, float maxDist)
        {
            if (!CirclePresenceCfg.On || Player.m_localPlayer == null)
                return false;
            try
            {
                float dot, along;
                // 0.18 is the screen score threshold; the dot and along outputs are discarded.
                return CircleAimHover.TryGlyphScreenScore(glyphWorld,
                    0.18f, maxDist, out dot, out along);
            }
            catch (Exception e) { MagiaLog.Site("CirclePresence.AimedAt#1", e); return false; }
        }

        // 0.40.157: force[costing activation] full; hover or look full; otherwise rest
        internal float Tick(Vector3 groundCenter, float radius, Vector3 glyphWorld,
                            int id, long ownerPid, bool forceFull)
        {
            // With dimming off or no local player, the level snaps to 0 without easing.
            if (!CirclePresenceCfg.On || Player.m_localPlayer == null)
            {
                _p = 0f; _hit = false;
                return 0f;
            }
            float target = 0f;
            try
            {
                Transform cam = GameCamera.instance != null
                    ? GameCamera.instance.transform : null;
                float camDist = cam != null
                    ? (cam.position - groundCenter).magnitude
                    : float.MaxValue;
                // Beyond radius plus 40 m from the camera nothing is checked, and only a forced
                // activation lifts the target.
                if (cam != null && !CirclePresenceRules.Culled(camDist, radius))
                {
                    bool hover = RuneCircleCore.IsHoverHighlighted(id);
                    // Glyph look only inside LookMaxMeters.
                    bool look = false;
                    // A zero glyph position means there is no glyph, and a zero time scale means
                    // the game is paused; both skip the look test.
                    if (glyphWorld.sqrMagnitude > 0.0001f && Time.timeScale > 0f)
                    {
                        Vector3 toG = cam.position - glyphWorld;
                        if (toG.magnitude <= CirclePresenceRules.LookMaxMeters)
                        {
                            float ad, ac;
                            look = CircleAimHover.TryGlyphScreenScore(glyphWorld,
                                0.18f,
                                CirclePresenceRules.LookMaxMeters, out ad, out ac);
                        }
                    }
                    if (Time.time >= _nextScan)
                    {
                        // 0.40.157: jitter, so standing circles don't scan in lockstep
                        _nextScan = Time.time + 0.1f * (0.9f + 0.2f * ((id & 7) / 7f));
                        _hit = CirclePresenceScan.Scan(groundCenter, radius, ownerPid, _enemy);
                    }
                    // The scan result is not passed in here; it only feeds ScanHit.
                    target = CirclePresenceRules.Target(forceFull, hover, look, false);
                }
                else if (forceFull)
                    target = 1f;
            }
            catch (Exception e) { MagiaLog.Site("CirclePresence.Tick#1", e); target = 0f; }
            // Eased even when the branch threw, with the target then set to 0.
            _p = CirclePresenceRules.Step(_p, target, Time.deltaTime);
            return _p;
        }

        // 0.40.157: effective rest level - YOUR rest value against THIS circle's base.
        internal static float Mul(float baseRest, float presence)
        {
            // With dimming off the setting counts as 1, which scales any base rest to 1, so the
            // result is full whatever the presence.
            return CirclePresenceRules.Mul(
                CirclePresenceRules.Scale(baseRest, CirclePresenceCfg.On
                    ? CirclePresenceCfg.Rest : 1f), presence);
        }

        // 0.40.157: alpha dimmer with the shared FLOOR (see CirclePresenceRules.AlphaFloored)
        internal static float Alpha(float alpha, float baseRest, float presence,
                                    float floor = 0.06f)
        {
            // The default floor matches AlphaFloor.
            return CirclePresenceRules.AlphaFloored(alpha, Mul(baseRest, presence), floor);
        }

        // 0.40.156: the rune DIAMOND alone, on its own floor - see
        // CirclePresenceRules.GlyphMul.
        internal static float Glyph(float fade, float presence)
        {
            // With dimming off the fade passes unchanged; otherwise GlyphRest goes through the
            // same scaling, e.g. at the 0.3 setting and presence 0 the factor is 0.55, above the
            // 0.3 floor.
            if (!CirclePresenceCfg.On)
                return fade;
            return fade * CirclePresenceRules.GlyphMul(
                Mul(CirclePresenceRules.GlyphRest, presence),
                CirclePresenceRules.GlyphFloor);
        }
    }

    // Dims each circle light's BASE intensity by presence.
    internal sealed class CircleLightDim
    {
        private Light _l;
        private float _base;
        private bool _init;
        internal void Apply(Component owner, float baseRest, float presence)
        {
            // The light is looked up once, inactive children included, and its intensity at that
            // moment becomes the base; if none is found, later calls do not search again.
            if (!_init)
            {
                _init = true;
                try
                {
                    _l = owner != null
                        ? owner.GetComponentInChildren<Light>(true) : null;
                }
                catch (Exception e) { MagiaLog.Site("CircleLightDim.Apply#1", e); }
                _base = _l != null ? _l.intensity : 0f;
            }
            if (_l != null)
                _l.intensity = _base * CirclePresence.Mul(baseRest, presence);
        }
    }

    // Players crossing the ring or enemies inside it; reach is the ring plus
    // the pass margin and the largest character radius.
    internal static class CirclePresenceScan
    {
        /// <summary>
        /// Time at which the enemy cache is next cleared.
        /// </summary>
        private static float s_clearAt;

        // Enemy verdicts cached per character and owner for EnemyCacheSeconds.
        private static readonly Dictionary<long, bool> s_valid =
            new Dictionary<long, bool>(64);

        private static bool IsEnemy(Character ch, long pid)
        {
            float now = Time.time;
            // Also clears when the clock is more than a second behind the stored expiry, as when
            // Time.time restarts.
            if (now >= s_clearAt || now < s_clearAt - 1f)
            {
                s_valid.Clear();
                s_clearAt = now + CirclePresenceRules.EnemyCacheSeconds;
            }
            // Mixes the character's instance id with the owner id, so one character can hold
            // different verdicts for different owners.
            long key = ch.GetInstanceID() * 73856093L ^ pid;
            bool v;
            if (s_valid.TryGetValue(key, out v))
                return v;
            v = MagiaHostileFilter.IsValidEnemy(ch, pid);
            s_valid[key] = v;
            return v;
        }

        internal static bool Scan(Vector3 ground, float radius, long pid,
                                  bool enemy)
        {
            // e.g. radius 3 gives reach 3 + 1.2 + 2.5 + 0.5 = 7.2 m, squared 51.84, which allows a
            // cheap reject before any square root.
            float reach = radius + CirclePresenceRules.PassMarginMeters
                + CirclePresenceRules.CharRadiusMax + 0.5f;
            float reach2 = reach * reach;
            // Any living player in the band counts, the local player included, and ends the scan
            // before enemies are checked.
            List<Player> players = Player.GetAllPlayers();
            if (players != null)
                for (int i = 0; i < players.Count; i++)
                    if (InBand(players[i], ground, radius,
                               CirclePresenceRules.PassMarginMeters, reach2, false))
                        return true;
            if (!enemy)
                return false;
            List<Character> all = Character.GetAllCharacters();
            if (all != null)
                for (int i = 0; i < all.Count; i++)
                {
                    Character c = all[i];
                    // Players are skipped here; any other character must be inside or on the ring
                    // and pass the cached hostility test for the owner.
                    if (c != null && !(c is Player) &&
                        InBand(c, ground, radius, CirclePresenceRules.EnemyMarginMeters,
                               reach2, true) && IsEnemy(c, pid))
                        return true;
                }
            return false;
        }

        // One horizontal distance per character selects pass or enemy.
        private static bool InBand(Character ch, Vector3 ground, float radius,
                                   float margin, float reach2, bool inOrOn)
        {
            if (ch == null || ch.IsDead())
                return false;
            Vector3 d = ch.transform.position - ground;
            float dy = d.y;
            d.y = 0f;
            float d2 = d.sqrMagnitude;
            // Squared-distance reject first, then a height window of ±4 m.
            if (d2 > reach2 || !CirclePresenceRules.VerticalOk(dy))
                return false;
            // Fallback radius if GetRadius throws; either value ends up clamped to 0.2..2.5.
            float cr = 0.4f;
            try
            {
                cr = CirclePresenceRules.ClampCharRadius(ch.GetRadius());
            }
            catch (Exception e) { MagiaLog.Site("CirclePresenceScan.InBand#1", e); }
            float dist = Mathf.Sqrt(d2);
            // e.g. radius 3, margin 1.2 and character radius 0.4 pass for 1.4 ≤ d ≤ 4.6; enemies,
            // with margin 0.6, count anywhere up to d = 4.0.
            if (!inOrOn)
                return CirclePresenceRules.InCircleBand(dist, radius, margin, cr);
            return CirclePresenceRules.EnemyInOrOn(dist, radius, margin, cr);
        }
    }

    // ===================== CirclePresenceRules (0.40.154) =====================
    public static class CirclePresenceRules
    {
        public const float RiseSeconds = 0.15f;
        public const float FallSeconds = 0.6f;
        public const float LookConeDeg = 12f;
        public const float LookMaxMeters = 14f;
        public const float PassMarginMeters = 1.2f;
        public const float EnemyMarginMeters = 0.6f;
        public const float ScanSeconds = 0.1f;
        /// <summary>
        /// How long IsEnemy keeps its per-character verdicts.
        /// </summary>
        public const float EnemyCacheSeconds = 0.2f;
        /// <summary>
        /// Extra camera distance past the radius before a circle is culled.
        /// </summary>
        public const float CullMeters = 40f;
        public const float VerticalMeters = 4f;
        public const float CharRadiusMin = 0.2f;
        public const float CharRadiusMax = 2.5f;
        public const float RestMin = 0.1f;
        public const float RestMax = 1f;
        public const float RestDefault = 0.3f;
        public const float GlyphRest = 0.55f;
        // 0.40.170: the glyph's own floor - see GlyphMul.
        public const float GlyphFloor = 0.3f;
        // 0.40.157: the lowest level a fading alpha is dimmed to.
        public const float AlphaFloor = 0.06f;

        /// <summary>
        /// Delegates to the easing step shared with ThurisazPresence.
        /// </summary>
        public static float Step(float current, float target, float dt)
        {
            return RuneOfThurisaz.ThurisazPresence.Step(
                current, target, dt);
        }

        public static float Clamp01(float v)
        {
            return v < 0f ? 0f : (v > 1f ? 1f : v);
        }

        public static float ClampRest(float v)
        {
            // v != v is true only for NaN.
            if (v != v) return RestDefault;
            return v < RestMin ? RestMin : (v > RestMax ? RestMax : v);
        }

        // 0.40.157: effective rest level - presence blends it towards 1.
        public static float Mul(float rest, float presence)
        {
            // Linear blend: rest 0.3 at presence 0.5 gives 0.3 + 0.7 × 0.5 = 0.65, and presence 1
            // gives 1.
            return rest + (1f - rest) * Clamp01(presence);
        }

        // 0.40.157: SCALE a circle's own base by YOUR rest value.
        // Scale(base, 0.3) == base exactly; higher rest values lift the
        // circle towards full, lower ones dim it.
        public static float Scale(float baseRest, float cfgRest)
        {
            // e.g. a setting of 0.1 gives k = 0.9/0.7 ≈ 1.29, so base 0.5 becomes 1 − 0.5 × 1.29 ≈
            // 0.36; a setting of 1 gives k = 0 and a result of 1.
            float k = (1f - ClampRest(cfgRest)) / (1f - RestDefault);
            return Clamp01(1f - (1f - Clamp01(baseRest)) * k);
        }

        // 0.40.157: alpha dimmer with the floor - rest masks DIM, never BLANK.
        // The dimmed value never drops below the floor (or the alpha itself,
        // when that is lower).
        public static float AlphaFloored(float alpha, float mul, float floor)
        {
            // e.g. alpha 0.8 with mul 0.05 dims to 0.04 and is lifted to the 0.06 floor; alpha
            // 0.03 stays at 0.03.
            float dimmed = alpha * mul;
            float low = alpha < floor ? alpha : floor;
            return dimmed < low ? low : dimmed;
        }

        // 0.40.156: the glyph DIAMOND's own presence level, lifted to the
        // floor (the floor itself capped at 1).
        public static float GlyphMul(float mulRaw, float floor)
        {
            // Written as !(a < b), so NaN also passes through unchanged.
            if (!(mulRaw < floor))
                return mulRaw;
            return floor > 1f ? 1f : floor;
        }

        // Radial band around a circle centre: d is the horizontal distance
        // from the centre, widened by the margin and the character's radius.
        public static float ClampCharRadius(float r)
        {
            return r < CharRadiusMin ? CharRadiusMin
                : (r > CharRadiusMax ? CharRadiusMax : r);
        }

        public static bool InCircleBand(float d, float radius, float margin,
                                        float charRadius)
        {
            // Ring band for passers: both edges are widened by the margin and the character's
            // radius.
            return d >= radius - margin - charRadius
                && d <= radius + margin + charRadius;
        }

        // Inside the circle or on its ring.
        public static bool EnemyInOrOn(float d, float radius, float margin,
                                       float charRadius)
        {
            return d <= radius + margin + charRadius;
        }

        public static bool Looking(float angleDeg, float distance)
        {
            // True within a 12° cone and 14 m.
            return angleDeg <= LookConeDeg && distance <= LookMaxMeters;
        }

        public static bool Culled(float cameraDistance, float radius)
        {
            return cameraDistance > radius + CullMeters;
        }

        public static bool VerticalOk(float dy)
        {
            return dy >= -VerticalMeters && dy <= VerticalMeters;
        }

        public static float Target(bool forceFull, bool hover, bool look, bool scanHit)
        {
            // Any single reason gives full presence; there is no partial target.
            return (forceFull || hover || look || scanHit) ? 1f : 0f;
        }
    }
}
