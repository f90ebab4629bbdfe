/*
 * Timed effect that halves stamina regeneration; Setup sets its lifetime, never below half a
 * second.
 */
using UnityEngine;

namespace RuneOfEihwaz;

public class SE_EihwazFatigue : SE_Stats
{
    public const string SEName = "SE_RuneOfEihwazFatigue";

    public void Setup(float seconds) { m_ttl = Mathf.Max(0.5f, seconds); m_staminaRegenMultiplier = 0.5f; }
}
