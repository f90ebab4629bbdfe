/*
 * A status effect whose stat bonuses are filled from config by ApplyEscapeBonuses and shown as
 * percentages by GetTooltipString, which reads whatever values the fields hold at that moment.
 */
using UnityEngine;

namespace RuneOfShelter
{
    public class SE_ShelterDaze : SE_Stats
    {
        /// <summary>Ustawia bonusy po wyjściu ze schronienia: szybszy regen kondycji,
        /// tańszy sprint i premia do prędkości. Ponowne wywołanie nadpisuje wartości.</summary>
        public void ApplyEscapeBonuses()
        {
            // Each fallback applies only when its config entry is null.
            float regen = RuneOfShelterPlugin.ExitDazeStaminaRegenBonus != null
                ? RuneOfShelterPlugin.ExitDazeStaminaRegenBonus.Value
                : 1f;
            float sprintMul = RuneOfShelterPlugin.ExitDazeSprintStaminaMul != null
                ? RuneOfShelterPlugin.ExitDazeSprintStaminaMul.Value
                : 0.5f;
            float spdBonus = RuneOfShelterPlugin.ExitDazeSpeedBonus != null
                ? RuneOfShelterPlugin.ExitDazeSpeedBonus.Value
                : 0.1f;
            // A bonus of 1 gives a multiplier of 2; a negative bonus is floored to 0, which leaves
            // regen unchanged.
            m_staminaRegenMultiplier = 1f + Mathf.Max(0f, regen);
            // sprint: ujemny modyfikator = mniejsze zużycie kondycji podczas biegu.
            m_runStaminaDrainModifier = Mathf.Clamp(sprintMul, 0.05f, 1f) - 1f;
            m_runStaminaUseModifier = m_runStaminaDrainModifier;
            m_speedModifier = Mathf.Max(0f, spdBonus);
        }

        public override string GetTooltipString()
        {
            var sb = new System.Text.StringBuilder();
            // With the default values the tooltip shows +100, -50 and +10; the sprint value
            // carries its own sign.
            float regenPct = (m_staminaRegenMultiplier - 1f) * 100f;
            float sprintPct = m_runStaminaDrainModifier * 100f; // ujemne = oszczędniej
            float spdPct = m_speedModifier * 100f;

            sb.Append(Localization.instance.Localize(m_tooltip));
            sb.Append("\nRegen kondycji <color=orange>+");
            sb.Append(regenPct.ToString("0"));
            sb.Append("%</color> · sprint <color=orange>");
            sb.Append(sprintPct.ToString("0"));
            sb.Append("%</color> zużycia · prędkość <color=orange>+");
            sb.Append(spdPct.ToString("0"));
            sb.Append("%</color>.");

            return sb.ToString();
        }
    }
}
