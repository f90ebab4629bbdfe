/*
 * Lets an Othala bubble absorb hits on the local player. A Harmony prefix on Character.Damage asks
 * OthalaHitRules whether the covering zone takes the hit. If it does, the prefix charges the zone
 * a drain computed from the hit's total damage, skips the original damage and shows a throttled
 * message.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace RuneOfShelter
{
    internal static class ShelterHitPatch
    {
        /// <summary>
        /// Time.time before which the absorb message stays silent; starting at 0 lets the first
        /// message show, then at most one appears every 2 s.
        /// </summary>
        private static float s_toldAt;

        internal static void TryApply(Harmony harmony)
        {
            try
            {
                MethodInfo damage = AccessTools.Method(typeof(Character), "Damage", new[] { typeof(HitData) });
                if (damage != null)
                {
                    harmony.Patch(damage,
                        prefix: new HarmonyMethod(typeof(ShelterHitPatch), nameof(DamagePrefix)));
                }
            }
            catch (Exception ex)
            {
                MagiaRuniczna.MagiaLog.Site("ShelterHitPatch.TryApply#1", ex);
            }
        }

        private static bool DamagePrefix(Character __instance, HitData hit, bool __runOriginal)
        {
            // __runOriginal being false means an earlier prefix already cancelled the call;
            // returning true leaves that decision in place.
            if (!__runOriginal || hit == null)
            {
                return true;
            }
            try
            {
                Player local = Player.m_localPlayer;
                // Hits on anyone other than the local player, or hits taken while no zones exist,
                // go through untouched.
                if (local == null || __instance != local || ShelterZone.s_all.Count == 0)
                {
                    return true;
                }
                Character attacker = hit.HaveAttacker() ? hit.GetAttacker() : null;
                ShelterZone zone = ShelterZone.FindCovering(local, out int _);
                if (!MagiaRuniczna.OthalaHitRules.BubbleTakes(
                        zone != null,
                        attacker != null,
                        attacker != null && attacker.IsPlayer(),
                        attacker != null && attacker.IsTamed()))
                {
                    return true;
                }
                float drain = MagiaRuniczna.OthalaHitRules.BubbleCost(hit.GetTotalDamage());
                zone.RequestDrain(drain);
                if (Time.time >= s_toldAt)
                {
                    s_toldAt = Time.time + 2f;
                    ((Character)local).Message(MessageHud.MessageType.TopLeft,
                        "Bańka Othala zatrzymała cios (−" + drain.ToString("0") + " s)", 0, null, false);
                }
                // Returning false skips Character.Damage, so the player takes none of the hit; any
                // exception falls back to normal damage.
                return false;
            }
            catch (Exception ex)
            {
                MagiaRuniczna.MagiaLog.Site("RuneOfShelter/ShelterHitPatch.DamagePrefix#1", ex);
                return true;
            }
        }
    }
}
