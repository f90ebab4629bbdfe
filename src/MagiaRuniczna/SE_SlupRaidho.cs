/*
 * Defines a Valheim status effect that makes running faster and cheaper in stamina; Make builds a
 * configured instance, and ModifySpeed adds the speed bonus.
 */
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace MagiaRuniczna
{
    public class SE_SlupRaidho : SE_Stats
    {
        public const string SEName = "SE_MagiaSlupRaidho";
        /// <summary>
        /// GetStableHashCode gives the same value on every run, unlike string.GetHashCode.
        /// </summary>
        public static readonly int Hash = SEName.GetStableHashCode();

        internal static SE_SlupRaidho Make()
        {
            var se = ScriptableObject.CreateInstance<SE_SlupRaidho>();
            se.name = SEName;
            se.m_name = "Raidho ze słupa";
            se.m_tooltip = "Droga: bieg o 10% szybszy i 20% tańszy. Gaśnie chwilę po wyjściu z zasięgu słupa.";
            // Lasts 3 seconds from when it is applied.
            se.m_ttl = 3f;
            se.m_icon = MagiaRuneDisplay.IconSprite(MagiaRuneId.Raidho);
            // Both run-stamina modifiers at -0.2 lower running stamina cost by 20%.
            se.m_runStaminaDrainModifier = -0.2f;
            se.m_runStaminaUseModifier = -0.2f;
            return se;
        }

        public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir)
        {
            // Adds 10% of base speed only while running and not swimming, e.g. base 5 gives +0.5;
            // a null character gets nothing.
            if (character != null && character.IsRunning() && !character.IsSwimming())
                speed += baseSpeed * 0.1f;
        }
    }
}
