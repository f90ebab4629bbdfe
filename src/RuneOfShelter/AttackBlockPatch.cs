/*
 * Keeps the local player from attacking, using one decision in ShouldBlock for two routes: a
 * callback registered with MagiaControlsGate clears the attack inputs, and a Harmony prefix on
 * Humanoid.StartAttack cancels any attack that still starts. Both routes call NotifyBlocked, which
 * shows a throttled centre-screen message.
 */
using System;
using System.Reflection;
using HarmonyLib;
using MagiaRuniczna;
using UnityEngine;

namespace RuneOfShelter
{
    internal static class AttackBlockPatch
    {
        /// <summary>
        /// Starting at -999 lets the first blocked attack show its message at once.
        /// </summary>
        private static float s_lastBlockMsg = -999f;

        public static void TryApply(Harmony harmony)
        {
            try
            {
                MagiaRuniczna.MagiaControlsGate.Register(harmony, "RuneOfShelter.AttackBlock", Gate);

                MethodInfo startAttack = AccessTools.Method(
                    typeof(Humanoid),
                    nameof(Humanoid.StartAttack),
                    new[] { typeof(Character), typeof(bool) });
                // If this overload is missing, only the input gate works, yet the success line
                // below is still logged.
                if (startAttack != null)
                {
                    harmony.Patch(startAttack,
                        prefix: new HarmonyMethod(typeof(AttackBlockPatch),
                            nameof(StartAttackPrefix)));
                }

                RuneOfShelterPlugin.Log.LogInfo("Blokada ataku w schronieniu: aktywna");
            }
            catch (Exception e)
            {
                RuneOfShelterPlugin.Log.LogWarning(
                    "Patch blokady ataku pominięty: " + e.Message);
            }
        }

        private static bool ShouldBlock(Player p)
        {
            if (p == null || p != Player.m_localPlayer) return false;

            // Oszołomienie blokuje atak zawsze (nawet w płonącej wieży),
            // runa tylko w schronieniu przy użyciu mocy.
            if (ShelterEffects.IsDazed(p)) return true;

            // Outside a daze, blocking needs the config switch on, no rune equipped, and the
            // player inside their own shelter.
            if (!RuneOfShelterPlugin.BlockAttackInside.Value) return false;
            if (RuneCaster.IsRuneEquipped(p)) return false;
            return ShelterZone.IsLocalPlayerInOwnShelter();
        }

        private static void NotifyBlocked(bool attackIntent)
        {
            if (!attackIntent) return;
            // A message shown at time 5.0 allows the next one no earlier than 6.1.
            if (Time.time - s_lastBlockMsg < 1.1f) return;
            s_lastBlockMsg = Time.time;
            try
            {
                string msg = ShelterEffects.IsDazed(Player.m_localPlayer)
                    ? "Oszo\u0142omienie po schronieniu – nie mo\u017cesz atakowa\u0107"
                    : "Nie mo\u017cesz atakowa\u0107 w swoim schronieniu";
                Player.m_localPlayer?.Message(
                    MessageHud.MessageType.Center, msg, 0, null, false);
            }
            catch (Exception e) { MagiaRuniczna.MagiaLog.Site("AttackBlockPatch.NotifyBlocked#1", e); }
        }

        /// <summary>
        /// Forwards only the four attack flags; b, bh and j are left untouched.
        /// </summary>
        private static void Gate(Player p,
            ref bool a, ref bool ah, ref bool s, ref bool sh,
            ref bool b, ref bool bh, ref bool j)
        {
            SetControlsPrefix(p, ref a, ref ah, ref s, ref sh);
        }

        private static void SetControlsPrefix(Player __instance,
            ref bool attack, ref bool attackHold,
            ref bool secondaryAttack, ref bool secondaryAttackHold)
        {
            if (!ShouldBlock(__instance)) return;
            // The message needs a pressed attack input, but all four flags are cleared either way.
            if (attack || attackHold || secondaryAttack || secondaryAttackHold)
                NotifyBlocked(true);
            attack = false;
            attackHold = false;
            secondaryAttack = false;
            secondaryAttackHold = false;
        }

        private static bool StartAttackPrefix(Humanoid __instance, ref bool __result)
        {
            try
            {
                Player player = __instance as Player;
                if (player == null) return true;
                if (!ShouldBlock(player)) return true;
                NotifyBlocked(true);
                // Returning false makes Harmony skip the original StartAttack, and __result false
                // reports that no attack started.
                __result = false;
                return false;
            }
            catch (Exception e) { MagiaRuniczna.MagiaLog.Site("AttackBlockPatch.L87", e); }
            // If the check throws, the original method runs, so a failure never blocks an attack.
            return true;
        }
    }
}
