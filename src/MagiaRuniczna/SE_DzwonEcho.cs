/*
 * A slowing status effect. Each Merge feeds a fraction clamped to 0–0.9 and a duration of at least
 * 0.4 s into a lazily created stack. It then sets the walking and swimming speed modifiers to the
 * negated stack value and pushes the lifetime to the stack's remaining time. Each update reapplies
 * the current value while it stays above 0.0001.
 */
using UnityEngine;
using HarmonyLib;
using System.Linq;


namespace MagiaRuniczna
{
    public class SE_DzwonEcho : SE_Stats
    {
        public const string SEName = "SE_DzwonEcho";
        public static readonly int Hash = SEName.GetStableHashCode();


        MagiaMaxStack _stack;

        // Każde trafienie Dzwonu: max(efekt kończącego ticka, silniejszy nowy).
        public void Merge(float fraction, float seconds)
        {
            float now = Time.time;
            if (_stack == null) _stack = new MagiaMaxStack();
            if (seconds < 0.4f) seconds = 0.4f;   // minimum jednego ticka + margines
            _stack.Add(Mathf.Clamp(fraction, 0f, 0.9f), seconds, now);
            m_speedModifier = -_stack.Value(now);
            m_swimSpeedModifier = m_speedModifier;
            // The lifetime is set to the elapsed time plus what the stack still has left, never
            // less than 0.4 s more, so the effect outlives the longest pending hit.
            m_ttl = m_time + Mathf.Max(0.4f, _stack.Remain(now));
        }

        public override void UpdateStatusEffect(float dt)
        {
            base.UpdateStatusEffect(dt);
            if (_stack == null) return;
            float v = _stack.Value(Time.time);
            if (v > 0.0001f) { m_speedModifier = -v; m_swimSpeedModifier = m_speedModifier; }
        }
    }
}
