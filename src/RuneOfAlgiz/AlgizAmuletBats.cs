/*
 * Summons bat familiars around a player, capped by the Algiz unlock level. Summon asks
 * MagiaRules596.BatRoom how many bats fit, given the request, Limit and the player's current bats.
 * It then spawns each bat on an orbit slot around the player's position at call time, and all bats
 * from one call share a random swarm id. Called counts summons that passed the checks, and Made
 * counts bats actually created.
 */
using System;
using MagiaRuniczna;
using UnityEngine;

namespace RuneOfAlgiz
{
    /// <summary>Summon from Algiz: bats only, limit from the Algiz unlock level.</summary>
    internal static class AlgizAmuletBats
    {
        internal static int Called;
        internal static int Made;

        internal static int Limit()
        {
            // Level 1 stays the default if reading the unlock throws, so Limit still returns the
            // level-1 cap.
            var u = 1;
            try
            {
                u = Mathf.Max(1, MagiaBookState.GetUnlock(MagiaRuneId.Algiz));
            }
            catch (Exception e)
            {
                MagiaLog.Site(nameof(AlgizAmuletBats) + ".Limit", e);
            }
            return RuneOfAlgizPlugin.MaxSummonsFor(RuneOfAlgizPlugin.ClampLevel(u));
        }

        internal static int Summon(Player p, int want, float seconds)
        {
            if (p == null || p.IsDead()) return 0;
            var n = MagiaRules596.BatRoom(want, Limit(), AlgizFamiliar.CountFor(p.GetPlayerID(), false));
            if (n <= 0) return 0;
            var prefab = SummonTypes.ResolvePrefab(SummonKind.Bat);
            if (prefab == null) return 0;
            Called++;
            var anchor = p.transform.position;
            // The maximum of Random.Range is exclusive, so the id falls in 1..int.MaxValue-1 and
            // is never zero.
            var swarmId = UnityEngine.Random.Range(1, int.MaxValue);
            var made = 0;
            for (var i = 0; i < n; i++)
            {
                // A failure on one bat is logged and the loop goes on with the rest, so made can
                // be lower than n.
                try
                {
                    var pos = BatSwarm.OrbitPoint(anchor, i, n, Time.time);
                    var o = AlgizSpawn.Create(prefab, pos, Quaternion.identity, c =>
                    {
                        var f = c.AddComponent<AlgizFamiliar>();
                        f.PresetAnchor(anchor, swarmId);
                        // Lifetime is at least one second, even when seconds is zero or negative.
                        f.Init(p, SummonKind.Bat, Mathf.Max(1f, seconds), 0f, 0f);
                    });
                    if (o != null) made++;
                }
                catch (Exception e)
                {
                    MagiaLog.Site(nameof(AlgizAmuletBats) + ".Summon", e);
                }
            }
            Made += made;
            return made;
        }
    }
}
