/*
 * Provides the game-side effects of a rune: a bleed that deals periodic damage, and two movement
 * slows. All three are SE_Stats status effects whose strength is held in a MagiaMaxStack. A new
 * contribution enters the stack through Configure (bleed) or Merge (slows), stamped with
 * Time.time. Every UpdateStatusEffect then reads the stack again and overwrites the damage rate or
 * the speed modifiers while the value stays above a small threshold. The file also has a
 * fixed-parameter surface ring and helpers that describe a parabolic arc in local x,z and split it
 * into segments.
 */
using System;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace RuneOfThurisaz
{
    public class SE_ThurisazBleed : SE_Stats
    {
        public const string SEName = "SE_RuneOfThurisazBleed";
        public static readonly int Hash = SEName.GetStableHashCode();

        internal float DpsLive { get { return _dps; } }
        internal float LeftLive { get { return _left; } }
        private float _dps, _left, _tick;
        private Character _attacker;
        private MagiaRuniczna.MagiaMaxStack _dpsS;

        /// <summary>
        /// A contribution enters the stack only when dps exceeds 0.01, and it lasts at least 0.5 s.
        /// _dps takes the stacked value, or the raw dps floored at 0 if the stack reads 0. _left
        /// can only grow: it becomes max(previous, dur), so with 3 s left a 2 s call keeps 3. The
        /// first tick comes 0.15 s later. ttl gets a 0.25 s margin past the last charged second.
        /// </summary>
        public void Configure(float dps, float durationSec, Character attacker)
        {
            float now = Time.time;
            if (_dpsS == null) _dpsS = new MagiaRuniczna.MagiaMaxStack();
            float dur = Mathf.Max(0.5f, durationSec);
            if (dps > 0.01f) _dpsS.Add(dps, dur, now);
            float vd = _dpsS.Value(now);
            _dps = vd > 0f ? vd : Mathf.Max(0f, dps);
            _left = Mathf.Max(_left > 0f ? _left : 0f, dur);
            _tick = 0.15f;
            _attacker = attacker;
            m_ttl = m_time + _left + 0.25f;
            m_name = "$se_runeofthurisaz_bleed";
            m_tooltip = "$se_runeofthurisaz_bleed_tooltip";
            m_hidden = false;
        }

        public override void UpdateStatusEffect(float dt)
        {
            base.UpdateStatusEffect(dt);
            // Bieżące obrażenia na sekundę z MagiaMaxStack.
            if (_dpsS != null)
            {
                float vl = _dpsS.Value(Time.time);
                if (vl > 0.01f) _dps = vl;
            }
            // Nothing happens, and the tick timer does not advance, while the rate is negligible,
            // no seconds remain, or the target is missing or dead.
            if (_dps <= 0.01f || _left <= 0f || m_character == null || m_character.IsDead()) return;
            _tick -= dt;
            if (_tick > 0f) return;
            // After the short first delay, damage lands once per second, and each tick spends one
            // second of _left. With _left = 3, ticks fall at about 0.15, 1.15 and 2.15 s.
            _tick = 1.0f;
            _left -= 1f;
            try
            {
                var hit = new HitData();
                // The per-second rate is split 55/45 between slash and pierce, so dps 10 gives 5.5
                // slash and 4.5 pierce per tick.
                hit.m_damage.m_slash = _dps * 0.55f;
                hit.m_damage.m_pierce = _dps * 0.45f;
                hit.m_point = m_character.GetCenterPoint();
                hit.m_dir = Vector3.up;
                hit.m_pushForce = 0f;
                hit.m_staggerMultiplier = 0f;
                hit.m_dodgeable = false;
                hit.m_blockable = false;
                hit.m_hitType = HitData.HitType.Undefined;
                if (_attacker != null) hit.SetAttacker(_attacker);
                m_character.ApplyDamage(hit, true, false, HitData.DamageModifier.Normal);
            }
            catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("ThurisazEffects.UpdateStatusEffect#1", ex); }
            // Once the last charged second is spent, ttl drops to 0.01, far below the m_time-based
            // value set in Configure.
            if (_left <= 0f) m_ttl = 0.01f;
        }
    }

    public class SE_ThurisazHold : SE_Stats
    {
        public const string SEName = "SE_RuneOfThurisazHold";
        private MagiaRuniczna.MagiaMaxStack _stopS;

        /// <summary>Ustawia spowolnienie (0..1).</summary>
        public void Configure(float stopFraction)
        {
            // The fraction is negated, so 0.3 becomes a -0.3 speed modifier. Swimming copies
            // walking. This path writes no stack entry, so a later UpdateStatusEffect leaves the
            // value alone.
            m_speedModifier = -Mathf.Clamp01(stopFraction);
            m_swimSpeedModifier = m_speedModifier;
        }

        /// <summary>Łączy spowolnienia przez MagiaMaxStack i odświeża czas trwania.</summary>
        public void Merge(float stopFraction, float seconds)
        {
            float now = Time.time;
            if (_stopS == null) _stopS = new MagiaRuniczna.MagiaMaxStack();
            seconds = Mathf.Max(0.05f, seconds);
            _stopS.Add(Mathf.Clamp01(stopFraction), seconds, now);
            float stop = _stopS.Value(now);
            m_speedModifier = -stop;
            m_swimSpeedModifier = m_speedModifier;
            // Duration follows the stack's remaining time from now, floored at 0.05 s and measured
            // from the current m_time.
            m_ttl = m_time + Mathf.Max(0.05f, _stopS.Remain(now));
        }

        public override void UpdateStatusEffect(float dt)
        {
            base.UpdateStatusEffect(dt);
            if (_stopS == null) return;
            float stop = _stopS.Value(Time.time);
            // The modifier is overwritten only while the stack reads above zero; otherwise the
            // last written modifier stays in place.
            if (stop > 0.0001f) { m_speedModifier = -stop; m_swimSpeedModifier = m_speedModifier; }
        }
    }

    /// <summary>
    /// Spowolnienie (do 0.9).
    /// </summary>
    public class SE_ThurisazSlow : SE_Stats
    {
        public const string SEName = "SE_RuneOfThurisazSlow";
        public static readonly int Hash = SEName.GetStableHashCode();
        private MagiaRuniczna.MagiaMaxStack _slowS;

        public void Configure(float fraction)
        {
            // The cap here is 0.9, whereas Hold allows a fraction up to 1.
            m_speedModifier = -Mathf.Clamp(fraction, 0f, 0.9f);
            m_swimSpeedModifier = m_speedModifier;
        }

        /// <summary>Łączy spowolnienia przez MagiaMaxStack i odświeża czas trwania.</summary>
        public void Merge(float fraction, float seconds)
        {
            float now = Time.time;
            if (_slowS == null) _slowS = new MagiaRuniczna.MagiaMaxStack();
            // The minimum duration is 0.5 s, ten times Hold's 0.05 s floor; the same floor applies
            // to ttl below.
            seconds = Mathf.Max(0.5f, seconds);
            _slowS.Add(Mathf.Clamp(fraction, 0f, 0.9f), seconds, now);
            float f = _slowS.Value(now);
            m_speedModifier = -f;
            m_swimSpeedModifier = m_speedModifier;
            m_ttl = m_time + Mathf.Max(0.5f, _slowS.Remain(now));
        }

        public override void UpdateStatusEffect(float dt)
        {
            base.UpdateStatusEffect(dt);
            if (_slowS == null) return;
            float f = _slowS.Value(Time.time);
            if (f > 0.0001f) { m_speedModifier = -f; m_swimSpeedModifier = m_speedModifier; }
        }
    }

    /// <summary>Okrąg na powierzchni dla runy Thurisaz.</summary>
    internal sealed class SurfaceRing : MagiaRuniczna.MagiaSurfaceRing
    {
        /// <summary>
        /// Every ring setting is fixed and passed to the shared base; only the object name varies
        /// per instance.
        /// </summary>
        public SurfaceRing(string name) : base("RuneOfThurisaz", RuneOfThurisazPlugin.Log, name, MagiaRuniczna.MagiaSurfaceRing.Green, "Thurisaz", 2.2f, 0.28f, false) { }
    }

    /// <summary>
    /// Geometria łuku: parabola w lokalnej płaszczyźnie (x, z).
    /// </summary>
    internal static class ThurisazArc
    {
        /// <summary>
        /// Arc depth is 10% of width, clamped to 0.12..1.1. Width 4 gives 0.4; width 20 gives 1.1.
        /// </summary>
        internal static float Sagitta(float width) => Mathf.Clamp(width * 0.1f, 0.12f, 1.1f);

        /// <summary>Przesunięcie Z punktu łuku; środek = 0, końce = -Sagitta.</summary>
        internal static float Z(float x, float width)
        {
            float half = Mathf.Max(0.5f, width);
            // half is the width floored at 0.5, not halved, so u reaches ±1 at x = ±width/2. For
            // width 4, x = 2 gives z = -0.4 and x = 0 gives 0.
            float u = 2f * x / half;
            return -Sagitta(half) * u * u;
        }

        /// <summary>Lokalny punkt łuku.</summary>
        internal static Vector3 LocalPoint(float x, float width) => new Vector3(x, 0f, Z(x, width));

        /// <summary>Lokalna normalna powierzchni łuku.</summary>
        internal static Vector3 LocalNormal(float x, float width)
        {
            float half = Mathf.Max(0.5f, width);
            // This is dZ/dx of Z = -S·4x²/half². The vector (-slope, 0, 1) is perpendicular to the
            // tangent (1, 0, slope), so at the centre the normal is +z.
            float slope = -Sagitta(half) * 8f * x / (half * half);
            return new Vector3(-slope, 0f, 1f).normalized;
        }

        /// <summary>Liczba segmentów: ok. 1.2 m szerokości na segment (2..10).</summary>
        internal static int SegmentCount(float width) => Mathf.Clamp(Mathf.CeilToInt(width / 1.2f), 2, 10);
    }
}
