/*
 * Pushes and staggers up to 8 nearby non-player creatures around an impact point. Tamed, dead,
 * heavy and boss characters are skipped, and no damage is dealt. Push strength comes from
 * MagiaSatFxRules, and the return value is the number of distinct creatures counted.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MagiaRuniczna
{
    internal static class MagiaSatShock
    {
        /// <summary>
        /// Static buffers avoid allocating on every blast, but Blast must not run concurrently, and
        /// colliders beyond the 48th are dropped.
        /// </summary>
        private static readonly Collider[] s_buf = new Collider[48];
        private static readonly List<Character> s_seen = new List<Character>(8);

        internal static int Blast(Player caster, Vector3 pos, float over, Vector3 fallbackDir)
        {
            float radius = MagiaSatFxRules.ShockRadius(over);
            if (radius <= 0f) return 0;
            s_seen.Clear();
            try
            {
                int n = Physics.OverlapSphereNonAlloc(pos, radius, s_buf,
                    ~0, QueryTriggerInteraction.Ignore);
                for (int i = 0; i < n && s_seen.Count < MagiaSatFxRules.ShockMaxTargets; i++)
                {
                    if (s_buf[i] == null) continue;
                    Character c = s_buf[i].GetComponentInParent<Character>();
                    if (c == null || c is Player || c.IsTamed() || c.IsDead())
                        continue;
                    // One character can own several colliders, so repeats are skipped.
                    if (s_seen.Contains(c)) continue;
                    if (MagiaHostileFilter.IsHeavyOrBoss(c)) continue;
                    // A creature is counted before the strength check, so one whose push proves
                    // too weak still counts toward the 8 and toward the returned count.
                    s_seen.Add(c);
                    Vector3 d = c.transform.position - pos;
                    float dist = d.magnitude;
                    // Distance is taken before the direction gets a small fixed upward part. A
                    // target directly above or below uses fallbackDir, and world forward is used
                    // if that is near zero too.
                    d.y = 0.15f;
                    if (d.x * d.x + d.z * d.z < 0.01f) d = fallbackDir;
                    if (d.sqrMagnitude < 0.01f) d = Vector3.forward;
                    float strong = MagiaSatFxRules.ShockPushAt(over, dist,
                        RuneOfThurisaz.ThurisazEffects.MassFactor(c));
                    if (strong < 0.3f) continue;
                    c.ApplyPushback(d.normalized, strong);
                    if (!c.IsStaggering()) c.Stagger(d.normalized);
                }
            }
            catch (Exception e)
            {
                MagiaLog.Site("MagiaSatShock.Blast", e);
            }
            return s_seen.Count;
        }
    }
}
