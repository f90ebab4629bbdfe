/*
 * Hooks character damage, monster AI updates and enemy search so that summoned familiars act as a
 * pack. When the local player or a living familiar is hit, the attacker is recorded with two
 * trackers and, if IsValidHostile accepts it, handed through ShareTarget to every familiar of the
 * same owner within range. FindEnemyPostfix and the UpdateAI prefix and postfix drop any found or
 * current target that fails the same check, and the postfix spreads a still-valid target to nearby
 * pack members. Static fields shared by all callers throttle repeat shares and the on-screen
 * message.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace RuneOfAlgiz;

/// <summary>
/// Pakiet Algiz: alarm na KAŻDĄ wrogą unię (wilk/jeleń), atak <b>stado gracza</b> (w
/// promieniu, np. kilka), nie tylko sprawcę — to odciąga wilka zanim dotknie <b>pana</b>.
/// </summary>
internal static class MinionPackAI
{
    /// <summary>
    /// Default radius, in world units, around fromPos; a familiar farther away than this is not
    /// reassigned.
    /// </summary>
    public const float PackShareRange = 20f;

    /// <summary>
    /// The last target and owner, together with s_lastSharedAt, form the repeat key. Any change of
    /// target or owner lets the next call through at once.
    /// </summary>
    private static Character s_lastShared;
    private static long s_lastSharedPid;
    /// <summary>
    /// Both timestamps start at -999, so the first share and the first message are never held back.
    /// </summary>
    private static float s_lastShareMsg = -999f;
    private static float s_lastSharedAt = -999f;
    /// <summary>
    /// Lazily resolved accessor for MonsterAI's m_targetCreature; it stays null if resolution
    /// failed.
    /// </summary>
    private static AccessTools.FieldRef<MonsterAI, Character> s_targetRef;
    /// <summary>
    /// Set on the first TargetRef call, so a failed lookup is not retried on every AI update.
    /// </summary>
    private static bool s_targetRefTried;

    public static void TryApply(Harmony harmony)
    {
        // Each patch is applied only if its method is found. An exception skips the patches after
        // it and logs a warning.
        try
        {
            var dmg = AccessTools.Method(typeof(Character), "Damage", new Type[] { typeof(HitData) });
            if (dmg != null)
                harmony.Patch(dmg, postfix: new HarmonyMethod(typeof(MinionPackAI), nameof(DamagePostfix)));
            var updAi = AccessTools.Method(typeof(MonsterAI), "UpdateAI", new Type[] { typeof(float) });
            if (updAi != null)
                harmony.Patch(updAi,
                    prefix: new HarmonyMethod(typeof(MinionPackAI), nameof(UpdateAIPrefix)),
                    postfix: new HarmonyMethod(typeof(MinionPackAI), nameof(UpdateAIPostfix)));
            var find = AccessTools.Method(typeof(BaseAI), "FindEnemy");
            if (find != null)
                harmony.Patch(find, postfix: new HarmonyMethod(typeof(MinionPackAI), nameof(FindEnemyPostfix)));
            RuneOfAlgizPlugin.Log.LogInfo("Pack AI 0.32.8 (agresja/rozkaz E, nie alert): aktywny");
        }
        catch (Exception ex)
        {
            RuneOfAlgizPlugin.Log.LogWarning($"MinionPackAI: {ex.Message}");
        }
    }

    /// <summary>
    /// Przydziela cel wszystkim żywym sojusznikom gracza w promieniu <paramref name="range"/>
    /// od <paramref name="fromPos"/>; ten sam cel dla tego samego gracza nie częściej niż co 0,75 s.
    /// </summary>
    public static void ShareTarget(long pid, Character target, Vector3 fromPos, float range = PackShareRange)
    {
        if (target == null || target.IsDead()) return;
        if (!IsValidHostile(target, pid)) return;
        // Example: if the same target for the same owner arrives at t=10.0 and again at t=10.5,
        // the second call returns; a call at t=10.8 goes through.
        if (s_lastShared == target && s_lastSharedPid == pid
            && UnityEngine.Time.time - s_lastSharedAt < 0.75f)
            return;
        // The key is stamped before the loop, so a call that assigns nobody still blocks repeats
        // for 0.75 s.
        s_lastShared = target;
        s_lastSharedPid = pid;
        s_lastSharedAt = UnityEngine.Time.time;

        int assigned = 0;
        foreach (var minion in AlgizFamiliar.All)
        {
            if (minion == null) continue;
            // Only living familiars of this owner with HasNetAuthority set are reassigned; others
            // are left to their own client.
            if (!minion.IsAlive || minion.OwnerPid != pid || !minion.HasNetAuthority) continue;
            if (Vector3.Distance(minion.transform.position, fromPos) > range) continue;
            // Any pending move order is cleared before the hunt target is set.
            minion.ClearMove();
            minion.SetHunt(target);
            assigned++;
        }
        // The message appears only when at least two familiars took the target, and at most once
        // every 2.5 s.
        if (assigned > 1 && UnityEngine.Time.time - s_lastShareMsg > 2.5f)
        {
            s_lastShareMsg = UnityEngine.Time.time;
            // The message goes to the local player, whichever owner pid was passed in.
            try { Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft,
                $"Algiz: {assigned} sojuszników na cel", 0, null); }
            catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("MinionPackAI.ShareTarget#1", ex); }
        }
    }

    /// <summary>
    /// Wróg dla sojusznika: każdy nie-gracz (poza naszym minionem i oswojonymi), żywy — patrz
    /// <see cref="MagiaRuniczna.MagiaSummonDefense.CanEngage"/>.
    /// </summary>
    public static bool IsValidHostile(Character c, long ownerPid)
    {
        // The checks run in this order: dead, CanEngage, player, familiar, tamed, animal faction.
        // A non-animal that passes all of them counts as hostile.
        if (c == null || c.IsDead()) return false;
        if (!MagiaRuniczna.MagiaSummonDefense.CanEngage(c, ownerPid)) return false;
        if (c.IsPlayer()) return false;
        if (c.GetComponent<AlgizFamiliar>() != null) return false;
        // If IsTamed throws, the error is logged and evaluation continues as if the character were
        // untamed.
        try { if (c.IsTamed()) return false; } catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("MinionPackAI.IsValidHostile#1", ex); }
        try
        {
            // Animals in the AnimalsVeg faction are judged by the aggressor tracker. If GetFaction
            // throws, control falls through to true.
            if (c.GetFaction() == Character.Faction.AnimalsVeg)
                return IsAnimalHostileToPack(c, ownerPid);
        }
        catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("MinionPackAI.IsValidHostile#2", ex); }
        return true;
    }

    // Zwierzę jako cel stada — decyduje MagiaAggressorTracker.
    private static bool IsAnimalHostileToPack(Character animal, long ownerPid)
    {
        return MagiaRuniczna.MagiaAggressorTracker.IsAnimalFairGame(animal, ownerPid);
    }

    private static void DamagePostfix(Character __instance, HitData hit)
    {
        try
        {
            if (__instance == null || hit == null) return;
            Character attacker = hit.GetAttacker();
            if (attacker == null || attacker.IsDead()) return;

            // Only hits on the local player take this branch. In that case the player's position
            // is the origin of the share.
            if (__instance is Player pl && pl == Player.m_localPlayer)
            {
                // Both marks are set before IsValidHostile runs, because that check consults the
                // same two classes.
                MagiaRuniczna.MagiaAggressorTracker.MarkAggressor(attacker);
                long ownerPid = pl.GetPlayerID();
                MagiaRuniczna.MagiaSummonDefense.Mark(attacker, ownerPid);
                if (IsValidHostile(attacker, ownerPid))
                    ShareTarget(ownerPid, attacker, pl.transform.position);
                return;
            }

            var minion = __instance.GetComponent<AlgizFamiliar>();
            if (minion != null && minion.IsAlive)
            {
                MagiaRuniczna.MagiaAggressorTracker.MarkAggressor(attacker);
                // For a hit familiar, its owner's pack within PackShareRange of the familiar
                // itself is rallied.
                long pid = minion.OwnerPid;
                MagiaRuniczna.MagiaSummonDefense.Mark(attacker, pid);
                if (IsValidHostile(attacker, pid))
                    ShareTarget(pid, attacker, minion.transform.position, PackShareRange);
            }
        }
        catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("RuneOfAlgiz/MinionPackAI.DamagePostfix#1", ex); }
    }

    private static void FindEnemyPostfix(BaseAI __instance, ref Character __result)
    {
        try
        {
            // Runs for every BaseAI, but only results for familiars with net authority are
            // filtered. A rejected enemy becomes null.
            if (__instance == null || __result == null) return;
            var minion = __instance.GetComponent<AlgizFamiliar>();
            if (minion == null || !minion.IsAlive || !minion.HasNetAuthority) return;
            if (!IsValidHostile(__result, minion.OwnerPid))
                __result = null;
        }
        catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("RuneOfAlgiz/MinionPackAI.FindEnemyPostfix#1", ex); }
    }

    private static AccessTools.FieldRef<MonsterAI, Character> TargetRef()
    {
        if (!s_targetRefTried)
        {
            s_targetRefTried = true;
            try { s_targetRef = AccessTools.FieldRefAccess<MonsterAI, Character>("m_targetCreature"); }
            catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("RuneOfAlgiz.MinionPackAI.TargetRef", ex); s_targetRef = null; }
        }
        return s_targetRef;
    }

    /// <summary>
    /// Linear scan matching PackAi by reference; it runs on each UpdateAI call of every monster.
    /// ReferenceEquals skips only true null entries and bypasses Unity's overloaded equality.
    /// </summary>
    internal static AlgizFamiliar MinionOf(MonsterAI ai)
    {
        var list = AlgizFamiliar.All;
        for (int i = 0; i < list.Count; i++)
        {
            var m = list[i];
            if (!ReferenceEquals(m, null) && ReferenceEquals(m.PackAi, ai)) return m;
        }
        return null;
    }

    private static void UpdateAIPrefix(MonsterAI __instance)
    {
        try
        {
            // The empty-list check avoids the scan for all monsters while no familiars exist.
            if (AlgizFamiliar.All.Count == 0 || __instance == null) return;
            var minion = MinionOf(__instance);
            if (minion == null || !minion.IsAlive || !minion.HasNetAuthority) return;
            var tr = TargetRef();
            // If the accessor could not be resolved, t stays null and nothing changes.
            Character t = tr?.Invoke(__instance);
            if (t != null && !IsValidHostile(t, minion.OwnerPid))
            {
                // FieldRef returns the field by reference, so this assignment clears
                // m_targetCreature itself.
                tr.Invoke(__instance) = null;
                minion.SetHunt(null);
            }
        }
        catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("RuneOfAlgiz.DefensivePrefix", ex); }
    }

    /// <summary>
    /// Runs after the AI's own update has picked or kept a target. The target is checked again,
    /// then shared with the pack.
    /// </summary>
    private static void UpdateAIPostfix(MonsterAI __instance)
    {
        try
        {
            if (AlgizFamiliar.All.Count == 0 || __instance == null) return;
            var minion = MinionOf(__instance);
            if (minion == null || !minion.IsAlive || !minion.HasNetAuthority) return;
            var tr = TargetRef();
            if (tr == null) return;
            Character target = tr.Invoke(__instance);
            if (target == null) return;
            if (!IsValidHostile(target, minion.OwnerPid))
            {
                tr.Invoke(__instance) = null;
                return;
            }
            // Called on every update while a familiar hunts. The 0.75 s key holds only one target
            // and owner, so only repeats of that same pair are held back.
            ShareTarget(minion.OwnerPid, target, minion.transform.position);
        }
        catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("RuneOfAlgiz/MinionPackAI.UpdateAIPostfix#1", ex); }
    }
}
