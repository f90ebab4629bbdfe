/*
 * Decides whether a player's summons may attack a target. There are three grounds: a local
 * per-player list of attackers with a time when each entry ends, filled by Mark; an order, held
 * either by MagiaAggressorTracker or in two fields of the owner's ZDO that Order writes for 120
 * seconds of network time; and an attack in progress by a humanoid whose AI target is the owner or
 * one of their Algiz or Dance minions. CanEngage checks all three and marks an enemy it finds
 * attacking, so permission lasts 15 seconds after the attack ends.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using ZDOID = global::ZDOID;

namespace MagiaRuniczna
{
    /// <summary>Czy przywołańcy gracza mogą zaatakować cel: rozkaz, niedawny atak na gracza albo trwający atak na niego lub jego przywołańców.</summary>
    internal static class MagiaSummonDefense
    {
        /// <summary>
        /// Kept per process and keyed by player ID; entries live on Time.time, not network time, so
        /// they are not shared over the network.
        /// </summary>
        private static readonly Dictionary<long, Dictionary<Character, float>> Threats =
            new Dictionary<long, Dictionary<Character, float>>();
        /// <summary>
        /// A scratch list reused between calls, because entries cannot be removed from the
        /// dictionary while it is being enumerated.
        /// </summary>
        private static readonly List<Character> Expired = new List<Character>();
        /// <summary>
        /// Reads the monster's private target by reflection; if the field is not found,
        /// AttackingOwner gives false for every enemy.
        /// </summary>
        private static readonly FieldInfo TargetField = AccessTools.Field(typeof(MonsterAI), "m_targetCreature");
        private const string OrderTarget = "mr_pack_order_target";
        private const string OrderUntil = "mr_pack_order_until";

        /// <summary>Wystarczy dowolna z trzech podstaw: rozkaz, niedawny atak na gracza lub trwający atak.</summary>
        internal static bool Allowed(bool ordered, bool attackedThisOwner, bool attackingThisOwner) =>
            ordered || attackedThisOwner || attackingThisOwner;

        internal static void Mark(Character attacker, long ownerPid)
        {
            if (attacker == null || ownerPid == 0L) return;
            if (!Threats.TryGetValue(ownerPid, out var named))
                Threats[ownerPid] = named = new Dictionary<Character, float>();
            // Cleanup runs only once an owner has more than 64 entries; it removes ended entries
            // and attackers whose Unity object is destroyed.
            if (named.Count > 64)
            {
                Expired.Clear();
                foreach (var pair in named)
                    if (pair.Key == null || pair.Value < Time.time) Expired.Add(pair.Key);
                foreach (var dead in Expired) named.Remove(dead);
            }
            // Each new attack pushes the end out to 15 seconds from now.
            named[attacker] = Time.time + 15f;
        }

        /// <summary>
        /// Works only on the local player with this ID who owns their own ZNetView. It stores the
        /// target's ZDO ID and an end time in milliseconds, e.g. network time 1000 s gives 1120000.
        /// </summary>
        internal static void Order(Character target, long pid)
        {
            var local = Player.m_localPlayer;
            if (local == null || local.GetPlayerID() != pid || target == null || ZNet.instance == null) return;
            var owner = local.GetComponent<ZNetView>();
            var enemy = target.GetComponent<ZNetView>();
            if (owner == null || !owner.IsValid() || !owner.IsOwner() || enemy == null || !enemy.IsValid()) return;
            owner.GetZDO().Set(OrderTarget, enemy.GetZDO().m_uid);
            owner.GetZDO().Set(OrderUntil, (long)((ZNet.instance.GetTimeSeconds() + 120d) * 1000d));
        }

        internal static bool CanEngage(Character target, long pid)
        {
            if (target == null || target.IsDead() || pid == 0L) return false;
            // An earlier attack counts only while its entry has not ended.
            var passive = Threats.TryGetValue(pid, out var named) && named.TryGetValue(target, out var until) && until >= Time.time;
            var ordered = MagiaAggressorTracker.IsOrdered(target, pid) || SyncedOrder(target, pid);
            var attacking = target is Humanoid humanoid && humanoid.InAttack() && AttackingOwner(target, pid);
            // Marking here keeps the target allowed for 15 seconds after its swing is over.
            if (attacking) Mark(target, pid);
            return Allowed(ordered, passive, attacking);
        }

        private static bool AttackingOwner(Character enemy, long pid)
        {
            var ai = enemy.GetComponent<MonsterAI>();
            var target = ai != null && TargetField != null ? TargetField.GetValue(ai) as Character : null;
            var player = target as Player;
            if (player != null) return player.GetPlayerID() == pid;
            if (target != null && target.GetComponent<RuneOfAlgiz.AlgizFamiliar>() is RuneOfAlgiz.AlgizFamiliar algiz)
                return algiz.OwnerPid == pid;
            return target != null && target.GetComponent<RuneOfDanceMacabre.DanceMinion>() is RuneOfDanceMacabre.DanceMinion dance &&
                dance.OwnerPid == pid;
        }

        /// <summary>
        /// Reads the order from the first player with this ID. The order must point at this enemy's
        /// ZDO and its end time must be later than the current network time in milliseconds.
        /// </summary>
        private static bool SyncedOrder(Character target, long pid)
        {
            if (ZNet.instance == null) return false;
            var enemy = target.GetComponent<ZNetView>();
            if (enemy == null || !enemy.IsValid()) return false;
            foreach (var player in Player.GetAllPlayers())
            {
                if (player == null || player.GetPlayerID() != pid) continue;
                var owner = player.GetComponent<ZNetView>();
                if (owner == null || !owner.IsValid()) return false;
                var z = owner.GetZDO();
                return z.GetLong(OrderUntil, 0L) > (long)(ZNet.instance.GetTimeSeconds() * 1000d) &&
                    z.GetZDOID(OrderTarget) == enemy.GetZDO().m_uid;
            }
            return false;
        }
    }
}
