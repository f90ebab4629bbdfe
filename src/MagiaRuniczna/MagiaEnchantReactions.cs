/*
 * Holds the numeric and boolean rules used by the enchantment reactions, together with their
 * config switch and the entry point that installs their Harmony patches. The rule helpers check
 * every float with MagiaItemEnergyRules.Finite and return 0 on bad input. MagiaEnchantReactions.On
 * can be true only while MagiaEnchantPolicy.On is also true.
 */
using System;
using HarmonyLib;
using BepInEx.Configuration;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>Reguły spornych efektów zaklętych przedmiotów.</summary>
    internal static class MagiaEnchantReactionRules
    {
        /// <summary>
        /// Health lost between two readings, treating a negative after as 0. For example, 50 → 38
        /// gives 12, 50 → -5 gives 50, and a rise gives 0; a before of 0 or less gives 0.
        /// </summary>
        internal static float Wound(float before, float after)
        {
            if (!MagiaItemEnergyRules.Finite(before) || !MagiaItemEnergyRules.Finite(after) || before <= 0f) return 0f;
            return Math.Max(0f, before - Math.Max(0f, after));
        }

        /// <summary>
        /// Swaps the arguments, so 30 → 42 yields 12 and a drop yields 0; an after of 0 or less
        /// yields 0.
        /// </summary>
        internal static float Recovered(float before, float after) => Wound(after, before);

        internal static bool AnsuzArmourNeeded(bool moving, bool crouching, bool amuletQuiet, bool newMode)
            => (moving || crouching) && (newMode || !amuletQuiet);

        /// <summary>
        /// Damage × share, limited to what remains of a shared cap. For example, 20 damage, share
        /// 0.25, cap 8 with 6 used gives min(5, 2) = 2.
        /// </summary>
        internal static float Portion(float damage, float share, float cap, float used)
        {
            if (!MagiaItemEnergyRules.Finite(damage) || !MagiaItemEnergyRules.Finite(share) || !MagiaItemEnergyRules.Finite(cap) || !MagiaItemEnergyRules.Finite(used)
                || damage <= 0f || share <= 0f || cap <= 0f || used < 0f) return 0f;
            return Math.Min(damage * share, Math.Max(0f, cap - used));
        }

        /// <summary>
        /// Accepts only a non-zero sender equal to the owner, with all three flags true.
        /// </summary>
        internal static bool Receipt(long sender, long owner, bool fresh, bool sameTarget, bool samePlayer)
            => sender != 0 && sender == owner && fresh && sameTarget && samePlayer;

        internal static float AvailableGift(float wanted, float charge)
        {
            if (!MagiaItemEnergyRules.Finite(wanted) || !MagiaItemEnergyRules.Finite(charge)) return 0f;
            return Math.Max(0f, Math.Min(wanted, charge));
        }
    }

    internal static class MagiaEnchantReactions
    {
        private static ConfigEntry<bool> s_cfg;
        /// <summary>
        /// Also requires the policy switch, so turning MagiaEnchantPolicy off turns reactions off
        /// too.
        /// </summary>
        internal static bool On => MagiaEnchantPolicy.On && (s_cfg == null || s_cfg.Value);

        internal static void Bind(ConfigFile cfg)
        {
            s_cfg = cfg.Bind("11 - Eitr z run (synchronizowane z serwera)", "ZaklinanieReakcjeV1", true,
                new ConfigDescription("0.40.493: faktyczna rana i wspólny limit odzysku na atak, dar z zapasu broni Gebo, współpraca Ansuz, krwawienie broni Uruz, utrata śledzenia przez Sowilo, kontra Tiwaz, pomoc Mannaz i czuwanie Othala. Wyłączenie przywraca wcześniejsze działania.", null,
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }

        /// <summary>
        /// Installs both patch groups with the Harmony instance passed in.
        /// </summary>
        internal static void Apply(Harmony harmony)
        {
            MagiaWoundRecovery.Apply(harmony);
            MagiaEnchantTactics.Apply(harmony);
        }
    }
}
