using Jotunn.Extensions;
using Jotunn.Managers;
using UnityEngine;
using HarmonyLib;

namespace RuneOfJeran
{
    /// <summary>
    /// Efekt statusu WZROSTU Jeran: krótki, odświeżany efekt z mnożnikiem zależnym od mocy strumienia.
    /// </summary>
    public class SE_JeranGrowth : SE_Stats
    {
        /// <summary>Id statusu bonusu wzrostu — stabilny hash.</summary>
        public static readonly int Hash = "SE_JeranGrowth".GetStableHashCode();
        public const string SEName = "SE_JeranGrowth";

        public override void Setup(Character character)
        {
            base.Setup(character);
            // A short lifetime means the bonus wears off unless it keeps being reapplied.
            m_ttl = 4f;
            m_speedModifier = 0f;
            // Damage and stamina regen are both 1 plus stream power, e.g. power 0.3 gives ×1.3.
            float strize = 1f + RuneOfJeranPlugin.StreamPower();
            m_damageModifier = strize;
            m_staminaRegenMultiplier = strize;
        }
    }
}
