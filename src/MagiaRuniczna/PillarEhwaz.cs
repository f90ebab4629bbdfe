/*
 * Runs the Ehwaz pillar. Local marks the pillar in PillarActive and, while active, heals tamed
 * stable animals within 20 m horizontally. A Harmony prefix on BaseAI.IdleMovement swaps idle
 * wandering near an active Ehwaz pillar for RandomMovement centred so the animal stays in range.
 * If Apply cannot find either method, nothing is patched and only healing works.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>Słup Ehwaz: leczy oswojone zwierzęta w swoim promieniu i trzyma je przy słupie, podmieniając ich bezczynne wędrowanie.</summary>
    internal static class PillarEhwaz
    {
        internal const float Radius = 20f;
        internal const float Upkeep = 0.3f;
        internal const float HealPerSec = 2f;
        internal const float LeashGrab = 8f;
        private static Action<BaseAI, float, Vector3, bool> s_randomMove;
        internal static void Local(MagiaPillarPiece pc, int level, float radius, bool active)
        {
            PillarActive.Mark(MagiaRuneId.Ehwaz, pc, level, active);
            if (!active)
            {
                return;
            }
            foreach (Character c in Character.GetAllCharacters())
            {
                // DistanceXZ ignores height. The check uses the constant Radius, not the radius
                // argument.
                if (!IsStabled(c) || Utils.DistanceXZ(c.transform.position, pc.transform.position) > Radius)
                {
                    continue;
                }
                ZNetView nv = c.GetComponent<ZNetView>();
                // Only the owner of the animal's ZNetView heals it, and only below max health. It
                // heals HealPerSec on each call.
                if (nv != null && nv.IsValid() && nv.IsOwner() && c.GetHealth() < c.GetMaxHealth())
                {
                    c.Heal(HealPerSec, true);
                }
            }
        }
        internal static bool IsStabled(Character ch)
        {
            // Players, dead, untamed and non-Tameable characters are not stable animals.
            if (ch == null || ch.IsPlayer() || ch.IsDead() || !ch.IsTamed())
            {
                return false;
            }
            if (ch.GetComponent<Tameable>() == null)
            {
                return false;
            }
            // przywołańce Algiz i Chocholiki nie są zwierzętami słupa
            if (ch.GetComponent<RuneOfAlgiz.AlgizFamiliar>() != null
                || ch.GetComponent<RuneOfDanceMacabre.DanceMinion>() != null)
            {
                return false;
            }
            return true;
        }
        internal static bool Holder(Vector3 at, out Vector3 pillar)
        {
            // Asks PillarActive for an active Ehwaz pillar near the point, using 28 as the range
            // and returning its position in pillar.
            return PillarActive.Near(MagiaRuneId.Ehwaz, at, 28f, out pillar, out _);
        }
        // Gdy wędrówka wyprowadziłaby zwierzę poza promień, środkiem wędrówki jest słup
        internal static Vector3 WanderCentre(Vector3 self, Vector3 pillar, float randomRange)
        {
            // An animal 15 m from the pillar with a range of 10 gives 25 > 20, so it wanders
            // around the pillar. At 5 m the sum is 15, so it wanders around itself.
            return Utils.DistanceXZ(self, pillar) + randomRange > Radius ? pillar : self;
        }
        public static void Apply(Harmony h)
        {
            try
            {
                MethodInfo rm = AccessTools.Method(typeof(BaseAI), "RandomMovement", new Type[] { typeof(float), typeof(Vector3), typeof(bool) });
                MethodInfo im = AccessTools.Method(typeof(BaseAI), "IdleMovement", new Type[] { typeof(float) });
                if (rm == null || im == null)
                {
                    MagiaRunicznaPlugin.Log?.LogWarning("Słup Ehwaz: brak BaseAI.IdleMovement/RandomMovement – zwierzęta nie będą trzymane.");
                    return;
                }
                // The delegate calls the private RandomMovement directly, with no reflection per
                // call.
                s_randomMove = AccessTools.MethodDelegate<Action<BaseAI, float, Vector3, bool>>(rm);
                h.Patch(im, prefix: new HarmonyMethod(typeof(PillarEhwaz), nameof(IdlePrefix)));
            }
            catch (Exception e) { MagiaLog.Site("PillarEhwaz.Apply", e); }
        }
        private static bool IdlePrefix(BaseAI __instance, float dt)
        {
            // The cheap Any check comes first, so AI is untouched when no Ehwaz pillar is active.
            if (!PillarActive.Any(MagiaRuneId.Ehwaz) || s_randomMove == null || __instance == null)
            {
                return true;
            }
            try
            {
                Character ch = __instance.GetComponent<Character>();
                if (!IsStabled(ch))
                {
                    return true;
                }
                MonsterAI ma = __instance as MonsterAI;
                if (ma != null && ma.GetFollowTarget() != null)
                {
                    return true; // zwierzę za kimś idzie - nie ciągnij go do słupa
                }
                if (!Holder(ch.transform.position, out Vector3 pillar))
                {
                    return true;
                }
                // Returning false skips the original IdleMovement for this frame.
                s_randomMove.Invoke(__instance, dt, WanderCentre(ch.transform.position, pillar, __instance.m_randomMoveRange), true);
                return false;
            }
            catch (Exception e) { MagiaLog.Site("PillarEhwaz.IdlePrefix", e); return true; }
        }
    }
}
