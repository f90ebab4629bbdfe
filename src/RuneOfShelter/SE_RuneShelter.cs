/*
 * Status effect whose tooltip adds the comfort bonus for m_shelterLevel, the remaining time of the
 * shelter zone covering the local player when more than 0.05 s is left, and the linger time m_ttl
 * rounded to whole seconds. The icon shows the same remaining time, otherwise the base text.
 * Exceptions from the zone lookup are logged, and the text is still returned.
 */
using UnityEngine;

namespace RuneOfShelter
{
    /// <summary>
    /// Status effect of the shelter rune: its tooltip shows the comfort bonus and the remaining time of the
    /// shelter zone covering the local player.
    /// </summary>
    public class SE_RuneShelter : StatusEffect
    {
        /// <summary>
        /// Level passed to ComfortFor to get the comfort bonus shown in the tooltip.
        /// </summary>
        public int m_shelterLevel;

        public override string GetTooltipString()
        {
            int shelterComfort = RuneOfShelterPlugin.ComfortFor(m_shelterLevel);
            string zone = "";
            try
            {
                var active = ShelterZone.FindCovering(Player.m_localPlayer, out _);
                if (active != null && active.RemainingSeconds > 0.05f)
                    zone = "\nPozostały czas strefy: <color=orange>" + GetTimeString(active.RemainingSeconds, false, false) + "</color>.";
            }
            catch (System.Exception e) { MagiaRuniczna.MagiaLog.Site("ShelterEffects.GetTooltipString#1", e); }
            // The zone line is empty when no zone covers the player or the lookup failed.
            return Localization.instance.Localize(m_tooltip)
                 + $"\nKomfort: <color=orange>+{shelterComfort}</color>." + zone
                 + $"\nUtrzymuje się {m_ttl:0} s po wyjściu ze strefy.";
        }
        public override string GetIconText()
        {
            try
            {
                var active = ShelterZone.FindCovering(Player.m_localPlayer, out _);
                if (active != null && active.RemainingSeconds > 0.05f)
                    return GetTimeString(active.RemainingSeconds, false, false);
            }
            catch (System.Exception e) { MagiaRuniczna.MagiaLog.Site("ShelterEffects.GetIconText#1", e); }
            return base.GetIconText();
        }
    }
}
