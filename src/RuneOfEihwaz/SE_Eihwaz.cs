/*
 * A status effect that carries the rune's stamina, speed, jump and fall-damage bonuses for one
 * level. ApplyLevel fills every stat field from the plugin's per-level formulas. ModifySpeed then
 * applies the stored sprint and swim bonuses while the character moves. Stop tells
 * EnduranceEffects when the effect ends on the local player, and the tooltip changes with whether
 * the local player has the stamina mead.
 */
using MagiaRuniczna;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace RuneOfEihwaz;

public class SE_Eihwaz : SE_Stats
{
    public const string SEName = "SE_RuneOfEihwaz";

    public int m_runeLevel = 1;
    public float m_visualCharge; // ładunek wizualny, użyty w premii skoku

    public void ApplyLevel(int level, bool staminaMeadActive)
    {
        int lvl = RuneOfEihwazPlugin.ClampLevel(level);
        m_runeLevel = lvl;

        // The plugin returns a cost multiplier, but these fields hold an offset from 1. For
        // example, a multiplier of 0.8 becomes -0.2, a 20% cut for running, jumping and swimming.
        float drain = RuneOfEihwazPlugin.StaminaCostMulFor(lvl) - 1f;
        m_runStaminaDrainModifier = drain;
        m_runStaminaUseModifier = drain;
        m_jumpStaminaUseModifier = drain;  // skoki
        m_swimStaminaUseModifier = drain;  // pływanie

        float regen = RuneOfEihwazPlugin.StaminaRegenBonusFor(lvl);
        // Example: a regen bonus of 0.4 drops to 0.2 with the mead, which gives a multiplier of
        // 1.2.
        if (staminaMeadActive) regen *= 0.5f; // miód kondycji: połowa bonusu odnawiania
        m_staminaRegenMultiplier = 1f + regen;

        m_speedModifier = RuneOfEihwazPlugin.SprintSpeedBonusFor(lvl);
        m_swimSpeedModifier = RuneOfEihwazPlugin.SwimSpeedBonusFor(lvl);

        // Skok: premia zależna od poziomu i ładunku wizualnego
        float vOut = RuneOfEihwazPlugin.JumpBonusFor(lvl, m_visualCharge);
        // m_visualCharge is read above, so it must be set before ApplyLevel to affect the jump;
        // only the vertical axis gets the bonus.
        m_jumpModifier = new Vector3(0f, vOut, 0f);

        // Mniejsze obrażenia z upadku
        m_fallDamageModifier = -RuneOfEihwazPlugin.FallDamageReduceFor(lvl);
    }

    public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir)
    {
        if (character == null) return;
        try
        {
            // Swimming is checked first, so a character that is both swimming and running gets
            // only the swim bonus. Example: a base speed of 5 with modifier 0.2 adds 1.
            if (character.IsSwimming())
            {
                if (m_swimSpeedModifier != 0f) speed += baseSpeed * m_swimSpeedModifier;
            }
            else if (character.IsRunning())
            {
                if (m_speedModifier != 0f) speed += baseSpeed * m_speedModifier;
            }
        }
        catch (System.Exception e) { MagiaRuniczna.MagiaLog.Site("EnduranceEffect.ModifySpeed#1", e); }
        if (speed < 0f) speed = 0f; // ochrona przed ujemną prędkością
    }

    public override void Stop()
    {
        // The base stop runs first, and the level passed on is the one stored by the most recent
        // ApplyLevel.
        base.Stop();
        try
        {
            Player p = m_character as Player;
            if (p != null && p == Player.m_localPlayer) EnduranceEffects.OnBuffStopped(p, m_runeLevel);
        }
        catch (System.Exception e) { MagiaRuniczna.MagiaLog.Site("EnduranceEffect.Stop#1", e); }
    }

    public override string GetTooltipString()
        => Localization.instance.Localize(m_tooltip) + "\nOdnawianie i koszty kondycji dostosowane" + (HasStaminaMeadNearby() ? " (miód: połowa bonusu regen)." : ".");

    private bool HasStaminaMeadNearby()
    {
        try
        {
            Player p = Player.m_localPlayer;
            if (p == null) return false;
            return EnduranceEffects.PlayerHasStaminaMead(p);
        }
        catch (System.Exception e) { MagiaRuniczna.MagiaLog.Site("EnduranceEffect.L97", e); return false; }
    }
}
