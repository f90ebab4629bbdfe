using System;
using static RuneOfKenaz.KenazDamage;
using RuneOfKenaz;
using UnityEngine;
namespace MagiaRuniczna;

/// <summary>
/// Runa Kenaz – ogień
/// </summary>
public class MrKenazFlame : SE_Burning
{
    /// <summary>Pełna porcja ognia; w Setup skalowana odpornością celu.</summary>
    public float m_totalFire;

    /// <summary>Kto podpalił.</summary>
    public Character? m_by;

    public override void SetAttacker(Character attacker)
    {
        base.SetAttacker(attacker);
        m_by = attacker;
    }

    /// <summary>
    /// Efekty i ikona z vanillowego Burning, jeśli własnych brak; potem
    /// porcja ognia przeskalowana odpornością celu na ogień.
    /// </summary>
    public override void Setup(Character character)
    {
        // Base Setup runs first; the vanilla visuals copied afterwards replace whatever it set.
        base.Setup(character);
        try
        {
            var vanilla = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(SEMan.s_statusEffectBurning) : null;
            if (vanilla != null && m_startEffects.m_effectPrefabs.Length == 0)
            {
                m_startEffects = vanilla.m_startEffects;
                m_icon         = vanilla.m_icon;
                if (vanilla is SE_Burning vb) m_tickEffect = vb.m_tickEffect;      // efekt tiku z vanilli
            }
            // Porcja skalowana odpornością celu na ogień.
            var burning = FireMul(character.GetDamageModifiers().m_fire);
            // The fire dose is always scaled by the target's fire modifier, so an immune target
            // with a multiplier of 0 gets no dose at all.
            var dose = m_totalFire * burning;
            if (dose > 0f) AddFireDamage(dose);

            // Oznaczamy cel jako podpalony runą Kenaz.
            MagiaKenazCookedDrops.MarkBurnedByKenaz(character);
        }
        catch (Exception e)
        {
            MagiaLog.Site("MrKenazFlame.Setup", e);
        }
    }
}
