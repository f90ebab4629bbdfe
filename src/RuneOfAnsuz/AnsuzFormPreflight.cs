/*
 * Final checks run just before the cost of the wolf, serpent or drake form is taken. Each check
 * returns false silently when the player is null or another form or raven flight is already active
 * locally. If AnsuzCooldown is running, it returns false after showing a centred message with the
 * remaining time; only otherwise does it return true.
 */
using UnityEngine;

namespace RuneOfAnsuz
{
    /// <summary>
    /// Ostatnia bramka przed zdjęciem kosztu w trzech LPM-owych formach (wilk / wąż / smok).
    /// </summary>
    internal static class AnsuzFormPreflight
    {
        internal static bool Wolf(Player p)
        {
            if (p == null || AnsuzWolf.LocalOn || AnsuzSerpent.LocalOn || AnsuzFlight.LocalFlying) return false;
            // All three checks query the same AnsuzCooldown state, so one cooldown blocks every
            // form listed here.
            if (AnsuzCooldown.IsOnCooldown(p))
            {
                p.Message(MessageHud.MessageType.Center,
                          "Wilk: odnowienie (" + AnsuzCooldown.FormatLeft(p) + ")", 0, null);
                return false;
            }
            return true;
        }

        internal static bool Serpent(Player p)
        {
            if (p == null || AnsuzSerpent.LocalOn || AnsuzWolf.LocalOn || AnsuzFlight.LocalFlying) return false;
            if (AnsuzCooldown.IsOnCooldown(p))
            {
                p.Message(MessageHud.MessageType.Center,
                          "Wąż: odnowienie (" + AnsuzCooldown.FormatLeft(p) + ")", 0, null);
                return false;
            }
            return true;
        }

        internal static bool Drake(Player p)
        {
            if (p == null || AnsuzDrake.LocalOn || AnsuzWolf.LocalOn || AnsuzSerpent.LocalOn || AnsuzFlight.LocalFlying) return false;
            if (AnsuzCooldown.IsOnCooldown(p))
            {
                p.Message(MessageHud.MessageType.Center,
                          "Smok: odnowienie (" + AnsuzCooldown.FormatLeft(p) + ")", 0, null);
                return false;
            }
            return true;
        }
    }
}
