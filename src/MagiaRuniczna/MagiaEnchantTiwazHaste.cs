/*
 * Speeds up the local player's attack animation for a short time after being hit, when the player
 * holds a ready weapon-scope Tiwaz weapon. Hurt opens a five-second window, and Apply must run
 * first to bind the private animation fields and attach AnimPost after
 * CharacterAnimEvent.CustomFixedUpdate. On each fixed update inside the window, AnimPost asks
 * MagiaRules592.HasteSpeed for the animator speed and writes it only when it differs from the
 * current one.
 */
using System;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna
{
    internal static class MagiaEnchantTiwazHaste
    {
        /// <summary>
        /// Accessors to private CharacterAnimEvent fields, bound by name in Apply. They stay null
        /// until Apply has run.
        /// </summary>
        private static AccessTools.FieldRef<CharacterAnimEvent, Character> s_animChar;
        private static AccessTools.FieldRef<CharacterAnimEvent, Animator> s_animator;
        private static AccessTools.FieldRef<CharacterAnimEvent, float> s_pause;
        /// <summary>
        /// Game time at which the haste window ends. It starts at -100 so Hasted is false before
        /// the first hit.
        /// </summary>
        private static float s_until = -100f;

        /// <summary>
        /// Counters of opened windows and of fixed updates that changed the animator speed.
        /// </summary>
        internal static int Starts;
        internal static int Frames;

        /// <summary>
        /// When CustomFixedUpdate cannot be found, a one-time warning is logged and nothing is
        /// patched. Any exception during binding or patching is logged instead of being thrown.
        /// </summary>
        internal static void Apply(Harmony harmony)
        {
            try
            {
                s_animChar = AccessTools.FieldRefAccess<CharacterAnimEvent, Character>("m_character");
                s_animator = AccessTools.FieldRefAccess<CharacterAnimEvent, Animator>("m_animator");
                s_pause = AccessTools.FieldRefAccess<CharacterAnimEvent, float>("m_pauseTimer");
                MethodInfo target = AccessTools.Method(typeof(CharacterAnimEvent), "CustomFixedUpdate");
                if (target != null)
                {
                    harmony.Patch(target, postfix: new HarmonyMethod(typeof(MagiaEnchantTiwazHaste), "AnimPost"));
                }
                else
                {
                    MagiaLog.Once("tiwaz-pospiech", "Broń Tiwaz: brak CharacterAnimEvent.CustomFixedUpdate – bez przyspieszenia ataku", LogLevel.Warning);
                }
            }
            catch (Exception ex)
            {
                MagiaLog.Site("MagiaEnchantTiwazHaste.Apply", ex);
            }
        }

        /// <summary>
        /// Each call restarts the window at five seconds from now rather than adding time, so
        /// repeated hits only extend it up to now plus 5 s.
        /// </summary>
        internal static void Hurt()
        {
            s_until = Time.time + 5f;
            Starts++;
        }

        internal static bool Hasted()
        {
            return Time.time <= s_until;
        }

        private static bool TiwazInHand(Player player)
        {
            ItemDrop.ItemData weapon = player != null ? player.GetCurrentWeapon() : null;
            return weapon != null && MagiaEnchant.RuneOf(weapon) == 11 && MagiaEnchant.Scope(weapon) == 1 && MagiaEnchant.WeaponReady(weapon);
        }

        /// <summary>
        /// Runs after every CustomFixedUpdate of any character. The checks below exit early unless
        /// the window is open and the event belongs to the local player.
        /// </summary>
        private static void AnimPost(CharacterAnimEvent __instance)
        {
            try
            {
                if (Time.time > s_until)
                {
                    return;
                }
                Player player = Player.m_localPlayer;
                if (player == null || s_animChar == null || s_animChar(__instance) != player)
                {
                    return;
                }
                Animator animator = s_animator(__instance);
                if (animator == null)
                {
                    return;
                }
                float current = animator.speed;
                // The Tiwaz-in-hand check, the attack state, the paused flag (pause timer above
                // zero) and both times are passed to HasteSpeed, which decides the speed. Writing
                // only on change keeps Frames a count of real adjustments.
                float wanted = MagiaRules592.HasteSpeed(TiwazInHand(player), player.InAttack(), s_pause(__instance) > 0f, Time.time, s_until, current);
                if (wanted != current)
                {
                    animator.speed = wanted;
                    Frames++;
                }
            }
            catch (Exception ex)
            {
                MagiaLog.Site("MagiaEnchantTiwazHaste.AnimPost", ex);
            }
        }
    }
}
