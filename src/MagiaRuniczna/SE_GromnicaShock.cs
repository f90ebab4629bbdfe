/*
 * Slows a character hit by the Gromnica beam, both in movement and in animation tempo. Setup takes
 * the slow from MagiaEngineer957Rules based on the boss flag, derives the animation multiplier as
 * 1 plus that slow, and then attaches the crackle effect. BindCrackle stores that effect object so
 * Stop can destroy it. Each UpdateStatusEffect pushes the multiplier through ZSyncAnimation, and
 * Stop restores speed 1 before calling base.Stop. Merge overwrites both values and restarts the
 * duration.
 */
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// v0.42.947 — porażenie Gromnicy.
    ///
    /// 1. <see cref="SE_Stats.m_speedModifier"/> (+ <c>m_anim</c> dla tempa animacji).
    /// 2. <c>ZSyncAnimation.SetSpeed</c> na każdy <see cref="SE_Stats.UpdateStatusEffect"/> — tempo ruchu i ataków.
    /// </summary>
    public class SE_GromnicaShock : SE_Stats
    {
        public const string SEName = "SE_GromnicaShock";
        public static readonly int Hash = SEName.GetStableHashCode();

        /// <summary>
        /// v0.42.0956 — Animator odczytywany przez refleksję (<c>Character.m_animator</c> jest prywatny).
        /// </summary>
        private static AccessTools.FieldRef<Character, Animator> s_anim;

        /// <summary>
        /// Null when the character has no ZSyncAnimation; the animation-speed part is then skipped.
        /// </summary>
        private ZSyncAnimation m_zanim;

        /// <summary>v0.42.0958 — wizualny trzask; zdejmowany w Stop.</summary>
        private UnityEngine.GameObject m_crackle;

        /// <summary>
        /// A value of 1 means no change; if GromSlowOf returned -0.3, this would become 0.7.
        /// </summary>
        public float m_anim = 1f;

        public override void Setup(Character character)
        {
            try {
            m_zanim = character != null ? character.GetComponent<ZSyncAnimation>() : null;
            bool boss = character != null && character.IsBoss();
            m_speedModifier = MagiaEngineer957Rules.GromSlowOf(boss);
            m_anim = 1f + m_speedModifier;
            m_name = MagiaLang.L("Porażenie", "Shock");
            m_tooltip = MagiaLang.L("Wiązka Gromnicy spowalnia ruch i ataki.", "The Gromnica beam slows movement and attacks.");
            } catch (System.Exception ex) { MagiaLog.Site("SE_GromnicaShock.Setup", ex); }
            // Runs outside the try, so the base setup still happens if the stat setup above threw.
            base.Setup(character);
            try {
                Eng958GromAffix.AttachCrackle(this, character);
            } catch (System.Exception ex) { MagiaLog.Site("SE_GromnicaShock.Crackle", ex); }
        }

        /// <summary>Przyjmuje wskaźnik VFX utworzony przez <see cref="Eng958GromAffix"/>.</summary>
        internal void BindCrackle(UnityEngine.GameObject go)
        {
            m_crackle = go;
        }

        public void Merge(float speed, float anim)
        {
            // Replaces the values rather than combining them, and ResetTime restarts the duration.
            m_speedModifier = speed;
            m_anim = anim;
            ResetTime();
        }

        /// <summary>v0.42.0957 — Animator postaci (dostęp do pola buforowany w <c>s_anim</c>).</summary>
        private Animator Anim()
        {
            if (m_character == null) { return null; }
            // The accessor is built on first use and, being static, is shared by all instances.
            if (s_anim == null) { s_anim = AccessTools.FieldRefAccess<Character, Animator>("m_animator"); }
            return s_anim.Invoke(m_character);
        }

        public override void UpdateStatusEffect(float dt)
        {
            base.UpdateStatusEffect(dt);
            // Nothing is done when there is no real slowdown (0.999 or above) or no sync
            // component.
            if (m_anim >= 0.999f || m_zanim == null) { return; }
            try
            {
                Animator anim = Anim();
                // The speed is set only while the animator reads about 1.0, so a speed already
                // changed, by this effect or by anything else, is left alone.
                if (anim != null && Mathf.Abs(anim.speed - 1.0f) < 0.01f)
                {
                    m_zanim.SetSpeed(m_anim);
                }
            }
            catch (System.Exception ex) { MagiaLog.Site("SE_GromnicaShock.Update", ex); }
        }

        public override void Stop()
        {
            try
            {
                Animator anim = Anim();
                // Resets to 1 only when the animator is still within 0.01 of this effect's
                // multiplier, so a speed set later by something else is kept.
                if (m_zanim != null && anim != null && Mathf.Abs(anim.speed - m_anim) < 0.01f) { m_zanim.SetSpeed(1f); }
            }
            catch (System.Exception ex) { MagiaLog.Site("SE_GromnicaShock.StopAnim", ex); }
            try
            {
                // The field is cleared so that a second Stop does nothing; a failure here is
                // logged and base.Stop still runs.
                if (m_crackle != null) { UnityEngine.Object.Destroy(m_crackle); }
                m_crackle = null;
            }
            catch (System.Exception ex) { MagiaLog.Site("SE_GromnicaShock.StopFx", ex); }
            base.Stop();
        }
    }
}
