/*
 * Fires a radial blast at a world point that harms the caster's enemies and then strikes the
 * surroundings. The radius comes from the configured wave radius scaled by charge. Each character
 * collider in the sphere is reduced to its owning Character, filtered to live valid enemies of the
 * mage and counted once. Each enemy then gets damage, a stop and, from level 3, a knockback pushed
 * horizontally away from the mage. After the enemies, the nearest tree is hit, or else nearby
 * world objects are hit, and an impact flash plays. The collider buffer and the seen-set are
 * static and reused by every call.
 */
using System.Collections.Generic;
using MagiaRuniczna;
using UnityEngine;

namespace RuneOfThurisaz
{
    // Fala uderzeniowa Thurisazu – rdzeń, nie wisienka. Stop+knock zależne od
    // poziomu; obrażenia proporcjonalne do naładowania. Łamanie drzew i kamieni
    // idzie przez wspólny MagiaWorldHit – identyczny mechanizm co Uruz i miecz;
    // Thurisaz nie ma własnego wachlarza.
    public static class PressureWave
    {
        public static int Fire(Vector3 point, Player mage, int level, float charge,
            float damageMul = 1f)
        {
            if (mage == null)
            {
                return 0;
            }

            // Charge moves the multiplier from 0.65 to 1.05, and the result is then cut by a
            // quarter: with a 10 m configured radius and charge 0.5, 10 × 0.85 × 0.75 = 6.375 m.
            float radius = RuneOfThurisazPlugin.WaveRadiusMeters() * Mathf.Lerp(0.65f, 1.05f, Mathf.Clamp01(charge));
            radius *= 0.75f;
            long mid = mage.GetPlayerID();
            Vector3 fwd = mage.transform.position;
            // Unity stores at most the buffer length, so a wave registers no more than 40
            // colliders.
            int hit = Physics.OverlapSphereNonAlloc(point, radius, s_buf, MagiaCasterKit.AimCharacterMask);
            int hitCount = 0;
            s_seen.Clear();
            for (int i = 0; i < hit; i++)
            {
                var col = s_buf[i];
                if (col == null)
                {
                    continue;
                }

                // The lookup goes up the hierarchy, so a child collider such as a limb resolves to
                // the Character that owns it.
                var ch = col.GetComponentInParent<Character>();
                if (ch == null || ch.IsDead() || !MagiaHostileFilter.IsValidEnemy(ch, mid))
                {
                    continue;
                }

                int key = ch.GetInstanceID();
                // A character with several colliders would otherwise be damaged once per collider.
                if (!s_seen.Add(key))
                {
                    continue; // drugi kolider z OverlapSphere tego samego stwora/gracza
                }

                Vector3 push = ch.transform.position - fwd;
                push.y = 0f;
                // A target within 0.1 m of the mage has no usable horizontal direction, so the
                // mage's facing is used instead of normalizing a near-zero vector.
                if (push.sqrMagnitude < 0.01f)
                {
                    push = mage.transform.forward;
                }

                push.Normalize();
                if (ThurisazEffects.TryApplyDamage(ch, mage, level, charge, push, damageMul))
                {
                    hitCount++;
                    ThurisazBonds.OnEnemyHit(ch, mage, false, damageMul);
                }

                // Damage above ignores immunity; only stop and knock are gated. A successful stop
                // marks the target immune, so repeated waves within ImmunitySeconds still damage
                // it but neither stop nor knock it again.
                if (!ThurisazEffects.IsImmune(ch) && ThurisazEffects.TryApplyStop(ch, level, charge, mid, out var ext))
                {
                    ThurisazEffects.ImpulseFlash(ch.GetCenterPoint(), false, 1f, false);
                    if (level >= 3)
                    {
                        ThurisazEffects.TryKnock(ch, push, level, charge, mid, out ext);
                    }

                    ThurisazEffects.MarkImmune(ch, RuneOfThurisazPlugin.ImmunitySeconds());
                }
            }

            // An exception from the tree or world hit is logged, so the flash and the enemy count
            // are still returned.
            try
            {
                // Najpierw najbliższe drzewo; gdy go brak – wspólne trafienie w świat.
                if (!ThurisazTrees.HitNearest(point, radius, mage, level, charge, damageMul))
                {
                    // World damage scales from half to full with charge and is multiplied by
                    // damageMul clamped to 0.05..1. With charge 0 and damageMul 2, the result is
                    // DamageFor(level) × 0.5 × 1.
                    MagiaWorldHit.HitNear(point, radius, RuneOfThurisazPlugin.DamageFor(level)
                        * Mathf.Lerp(0.5f, 1f, Mathf.Clamp01(charge)) * Mathf.Clamp(damageMul, 0.05f, 1f),
                        mage != null ? point - mage.transform.position : Vector3.forward, mage,
                        ThurisazTrees.ToolTierFor(level));
                }
            }
            catch (System.Exception ex)
            {
                MagiaLog.Site("PressureWave.Fire#1", ex);
            }

            ThurisazEffects.ImpactFlash(point, charge);
            return hitCount;
        }


        // Bufor statyczny – zero alokacji per cast.
        private static readonly Collider[] s_buf = new Collider[40];
        private static readonly HashSet<int> s_seen = new HashSet<int>();
    }
}
