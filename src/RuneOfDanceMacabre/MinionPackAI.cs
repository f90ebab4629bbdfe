/*
 * Coordinates a summoner's pack so summons fight the same target. A target is pushed to every
 * living summon of the same owner within range when the local player is hit, when a summon is hit,
 * or when a summon's AI holds a target. Three Harmony patch sites feed this: a Character.Damage
 * postfix for hits, a MonsterAI.UpdateAI prefix/postfix pair for held targets, and a
 * BaseAI.FindEnemy postfix; each is installed only if its method is found. IsValidHostile is the
 * filter every path uses, rejecting players, DanceMinion summons, tamed creatures and AnimalsVeg
 * animals that MagiaAggressorTracker does not allow. Static fields hold the last shared target for
 * de-duplication and a lazily built accessor to MonsterAI.m_targetCreature.
 */
using HarmonyLib;
using MagiaRuniczna;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace RuneOfDanceMacabre
{
    /// <summary>
    /// Wspólne cele stada przywołań: agresor gracza lub minionu trafia do minionów właściciela w zasięgu.
    /// FindEnemy/UpdateAI odrzucają cele niedozwolone (gracze, przywołania, oswojone).
    /// </summary>
    internal static class MinionPackAI
    {
        /// <summary>
        /// Default radius, in metres, around the point a share starts from (the player's or a
        /// summon's position).
        /// </summary>
        public const float PackShareRange = 20f;
        /// <summary>
        /// Only the single most recent share is remembered; a different target or owner starts a
        /// fresh dedup window.
        /// </summary>
        private static Character s_lastShared;
        private static long s_lastSharedPid;
        /// <summary>
        /// Starting at -999 means the first share and the first message are not held back by the
        /// time windows.
        /// </summary>
        private static float s_lastShareMsg = -999f;
        private static float s_lastSharedAt = -999f;
        /// <summary>
        /// Built once by TargetRef; s_targetRefTried stops a failed lookup from being retried every
        /// frame.
        /// </summary>
        private static AccessTools.FieldRef<MonsterAI, Character> s_targetRef;
        private static bool s_targetRefTried;

        public static void TryApply(Harmony harmony)
        {
            try
            {
                MethodInfo dmg = AccessTools.Method(typeof(Character), "Damage", new[] { typeof(HitData) });
                if (dmg != null)
                {
                    // A missing method skips only its own patch, and the other patches still
                    // install.
                    harmony.Patch(dmg, postfix:
                        new HarmonyMethod(typeof(MinionPackAI), nameof(DamagePostfix)));
                }
                MethodInfo update = AccessTools.Method(typeof(MonsterAI), "UpdateAI", new[] { typeof(float) });
                if (update != null)
                {
                    harmony.Patch(update,
                        prefix: new HarmonyMethod(typeof(MinionPackAI), nameof(UpdateAIPrefix)),
                        postfix: new HarmonyMethod(typeof(MinionPackAI), nameof(UpdateAIPostfix)));
                }
                MethodInfo find = AccessTools.Method(typeof(BaseAI), "FindEnemy");
                if (find != null)
                {
                    harmony.Patch(find, postfix:
                        new HarmonyMethod(typeof(MinionPackAI), nameof(FindEnemyPostfix)));
                }
                RuneOfDanceMacabrePlugin.Log.LogInfo("Pack AI 0.32.8 (agresja/rozkaz E, nie alert): aktywny");
            }
            catch (Exception e)
            {
                RuneOfDanceMacabrePlugin.Log.LogWarning("MinionPackAI: " + e.Message);
            }
        }

        // -- sharing ------------------------------------------------------
        public static void ShareTarget(long pid, Character target, Vector3 fromPos, float range = PackShareRange)
        {
            if (target == null || target.IsDead()) { return; }
            if (!IsValidHostile(target, pid)) { return; }
            // Dedup tego samego celu przez 0.75 s.
            if (s_lastShared == target && s_lastSharedPid == pid && Time.time - s_lastSharedAt < 0.75f)
            {
                // UpdateAIPostfix calls this on every AI update of every summon holding a target.
                // This window keeps the same order from being reissued on each of those calls.
                return;
            }
            s_lastShared = target;
            s_lastSharedPid = pid;
            s_lastSharedAt = Time.time;
            int n = 0;
            // Only summons that belong to this owner, are alive, have HasNetAuthority set and are
            // within range get the order. Example: three such summons at 5, 12 and 25 m with range
            // 20 give n = 2.
            for (int i = 0; i < DanceMinion.All.Count; i++)
            {
                DanceMinion m = DanceMinion.All[i];
                if (m == null || !m.IsAlive || m.OwnerPid != pid || !m.HasNetAuthority) { continue; }
                if (Vector3.Distance(m.transform.position, fromPos) > range) { continue; }
                m.ClearMove();       // świadome wejście w bitwę (nie utrata celu)
                m.SetHunt(target);
                n++;
            }
            // The top-left message appears only when at least two summons joined and 2.5 s have
            // passed since the previous one.
            if (n > 1 && Time.time - s_lastShareMsg > 2.5f)
            {
                s_lastShareMsg = Time.time;
                try
                {
                    ((Character)Player.m_localPlayer)?.Message(MessageHud.MessageType.TopLeft,
                        string.Format("Dance Macabre: {0} sojuszników na cel", n), 0, null);
                }
                catch (Exception e)
                {
                    MagiaRuniczna.MagiaLog.Site("MinionPackAI.ShareTarget#1", e);
                }
            }
        }

        /// <summary>
        /// Checks run in order: MagiaSummonDefense.CanEngage, players, summons, tamed creatures,
        /// then the AnimalsVeg rule. If IsTamed or GetFaction throws, the error is logged and that
        /// check is skipped, so the character falls through toward true.
        /// </summary>
        public static bool IsValidHostile(Character c, long ownerPid)
        {
            if (c == null || c.IsDead() || !MagiaRuniczna.MagiaSummonDefense.CanEngage(c, ownerPid)) { return false; }
            // Gracz i przywołańce Dance Macabre — zawsze odrzuć.
            if (c.IsPlayer()) { return false; }
            if (c.GetComponent<DanceMinion>() != null) { return false; }
            try
            {
                if (c.IsTamed()) { return false; }
            }
            catch (Exception e)
            {
                MagiaRuniczna.MagiaLog.Site("MinionPackAI.IsValidHostile#1", e);
            }
            try
            {
                // Creatures of the AnimalsVeg faction count as hostile only when IsAnimalFairGame
                // allows it for this owner. Any other faction that passed the earlier checks is
                // accepted.
                if (c.GetFaction() == Character.Faction.AnimalsVeg) { return IsAnimalHostileToPack(c, ownerPid); }
            }
            catch (Exception e)
            {
                MagiaRuniczna.MagiaLog.Site("MinionPackAI.IsValidHostile#2", e);
            }
            return true;
        }

        private static bool IsAnimalHostileToPack(Character animal, long ownerPid)
        {
            return MagiaRuniczna.MagiaAggressorTracker.IsAnimalFairGame(animal, ownerPid);
        }

        // -- triggers -----------------------------------------------------
        private static void DamagePostfix(Character __instance, HitData hit)
        {
            try
            {
                // Runs after damage is applied, for any character that is hit. The attacker is
                // marked with MagiaAggressorTracker and MagiaSummonDefense before the validity
                // check, so those marks are recorded even when the attacker is then rejected.
                if (__instance == null || hit == null) { return; }
                Character att = hit.GetAttacker();
                if (att == null || att.IsDead()) { return; }

                Player player = __instance as Player;
                // Only hits on the local player are handled here. The return keeps the player
                // branch from also running the summon branch.
                if (player != null && player == Player.m_localPlayer)
                {
                    MagiaRuniczna.MagiaAggressorTracker.MarkAggressor(att);
                    long pid = player.GetPlayerID();
                    MagiaRuniczna.MagiaSummonDefense.Mark(att, pid);
                    if (IsValidHostile(att, pid))
                    {
                        ShareTarget(pid, att, player.transform.position, PackShareRange);
                    }
                    return;
                }

                // Mój minion dostał → stado biegnie razem.
                DanceMinion hurt = __instance.GetComponent<DanceMinion>();
                if (hurt != null && hurt.IsAlive)
                {
                    MagiaRuniczna.MagiaAggressorTracker.MarkAggressor(att);
                    // Shares under the summon's owner and from the summon's own position, so the
                    // pack around the hurt summon responds even when the owner is far away.
                    long opid = hurt.OwnerPid;
                    MagiaRuniczna.MagiaSummonDefense.Mark(att, opid);
                    if (IsValidHostile(att, opid))
                    {
                        ShareTarget(opid, att, hurt.transform.position, PackShareRange);
                    }
                }
            }
            catch (Exception e)
            {
                MagiaRuniczna.MagiaLog.Site("RuneOfDanceMacabre/MinionPackAI.DamagePostfix#1", e);
            }
        }

        private static void FindEnemyPostfix(BaseAI __instance, ref Character __result)
        {
            try
            {
                // Vetoes the enemy that the game's search picked for an authoritative summon; a
                // null result acts as if nothing was found.
                if (__instance == null || __result == null) { return; }
                DanceMinion m = __instance.GetComponent<DanceMinion>();
                if (m == null || !m.IsAlive || !m.HasNetAuthority) { return; }
                // Gracz i inne przywołańce = zawsze cisza.
                if (!IsValidHostile(__result, m.OwnerPid)) { __result = null; }
            }
            catch (Exception e)
            {
                MagiaRuniczna.MagiaLog.Site("RuneOfDanceMacabre/MinionPackAI.FindEnemyPostfix#1", e);
            }
        }

        /// <summary>Dostęp do m_targetCreature przez FieldRef (tworzony raz).</summary>
        private static AccessTools.FieldRef<MonsterAI, Character> TargetRef()
        {
            if (!s_targetRefTried)
            {
                // Set before the attempt, so a throwing lookup leaves the accessor null for good
                // instead of being retried.
                s_targetRefTried = true;
                try
                {
                    s_targetRef = AccessTools.FieldRefAccess<MonsterAI, Character>("m_targetCreature");
                }
                catch (Exception e)
                {
                    MagiaRuniczna.MagiaLog.Site("RuneOfDanceMacabre.MinionPackAI.TargetRef", e);
                    s_targetRef = null;
                }
            }
            return s_targetRef;
        }

        /// <summary>
        /// Linear scan over DanceMinion.All that matches by PackAi reference, returning null when
        /// the AI belongs to no summon. While any summon exists, this runs twice per UpdateAI call
        /// for every MonsterAI.
        /// </summary>
        internal static DanceMinion MinionOf(MonsterAI ai)
        {
            List<DanceMinion> all = DanceMinion.All;
            for (int i = 0; i < all.Count; i++)
            {
                DanceMinion m = all[i];
                if (m != null && m.PackAi == ai) { return m; }
            }
            return null;
        }

        private static void UpdateAIPrefix(MonsterAI __instance)
        {
            try
            {
                // This cheap exit spares ordinary monsters the scan when no summons exist.
                if (DanceMinion.All.Count == 0 || __instance == null) { return; }
                DanceMinion m = MinionOf(__instance);
                if (m == null || !m.IsAlive || !m.HasNetAuthority) { return; }
                AccessTools.FieldRef<MonsterAI, Character> f = TargetRef();
                Character existing = f != null ? f(__instance) : null;
                // An invalid target is cleared from both the AI field and the summon's hunt before
                // UpdateAI runs. If the accessor is missing, existing stays null and nothing is
                // cleared.
                if (existing != null && !IsValidHostile(existing, m.OwnerPid))
                {
                    f(__instance) = null;
                    m.SetHunt(null);
                }
            }
            catch (Exception e)
            {
                MagiaRuniczna.MagiaLog.Site("RuneOfDanceMacabre.DefensivePrefix", e);
            }
        }

        private static void UpdateAIPostfix(MonsterAI __instance)
        {
            try
            {
                if (DanceMinion.All.Count == 0 || __instance == null) { return; }
                DanceMinion m = MinionOf(__instance);
                if (m == null || !m.IsAlive || !m.HasNetAuthority) { return; }

                AccessTools.FieldRef<MonsterAI, Character> f = TargetRef();
                if (f == null) { return; }
                // After the AI has run, whatever target it now holds is re-checked. A valid target
                // is broadcast, which is how a target one summon finds on its own spreads to the
                // pack.
                Character target = f(__instance);
                if (target == null) { return; }
                if (!IsValidHostile(target, m.OwnerPid))
                {
                    f(__instance) = null;
                    return;
                }
                ShareTarget(m.OwnerPid, target, m.transform.position, PackShareRange);
            }
            catch (Exception e)
            {
                MagiaRuniczna.MagiaLog.Site("RuneOfDanceMacabre/MinionPackAI.UpdateAIPostfix#1", e);
            }
        }
    }
}
