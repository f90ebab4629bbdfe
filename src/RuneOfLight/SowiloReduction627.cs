/*
 * Sends a player's Sowilo reduction from a point along a direction. Eligible RuneLights that the
 * caster carries, or that pass the targeting test, get a reduction request. Then every registered
 * target whose reduction point lies in the cone gets one too. Register and Unregister maintain the
 * shared static target list.
 */
using System.Collections.Generic;
using MagiaRuniczna;
using UnityEngine;

namespace RuneOfLight
{
    public static class SowiloReduction627
    {
        private static readonly List<ISowiloReducible627> Targets = new List<ISowiloReducible627>();

        public static void Register(ISowiloReducible627 target)
        {
            // Null and duplicate registrations are ignored, so each target is asked at most once
            // per Reduce.
            if (target != null && !Targets.Contains(target)) Targets.Add(target);
        }

        public static void Unregister(ISowiloReducible627 target) => Targets.Remove(target);

        internal static void Reduce(Player p, Vector3 point, Vector3 direction, float range)
        {
            foreach (var rl in RuneLight.s_all)
            {
                if (rl == null || !rl.IsActive || rl.Preview627 || rl.IsDispelling) continue;
                // With dispel disabled no light is reduced, though registered targets below still
                // are.
                if (!RuneOfLightPlugin.DispelEnabled.Value) continue;
                Vector3 toLight = rl.Center - point;
                // A light carried by the caster counts as hit regardless of aim.
                bool carrided   = rl.IsCarried && rl.CarrierPid == p.GetPlayerID();
                bool hit        = carrided || Sowilo628Rules.Targeted(toLight.x, toLight.y, toLight.z,
                                      direction.x, direction.y, direction.z, range);
                MagiaRuniczna.MagiaLog.Throttled("sowilo.red855",
                    "Redukcja (0.40.855): światło " + toLight.magnitude.ToString("0.0") + " m od piersi, " +
                    (hit ? "trafione – wysyłam" : "poza celem"), 3f, BepInEx.Logging.LogLevel.Info);
                if (hit) rl.RequestReduction628(p, direction);
            }

            // Iterating backwards keeps RemoveAt from shifting entries not yet visited.
            for (int i = Targets.Count - 1; i >= 0; i--)
            {
                var target = Targets[i];
                // Unity's overloaded equality reports destroyed objects as null, so such stale
                // entries are pruned here.
                if (target is UnityEngine.Object uo && uo == null)
                {
                    Targets.RemoveAt(i);
                    continue;
                }

                var rp = target.ReductionPoint;
                Vector3 toTarget = rp - point;
                if (!Sowilo628Rules.InCone(toTarget.x, toTarget.y, toTarget.z,
                        direction.x, direction.y, direction.z, range)) continue;

                target.RequestLightReduction(p);
            }
        }
    }
}
