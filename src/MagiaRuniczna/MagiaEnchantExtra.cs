/*
 * Provides two Algiz protections for the player. MrAlgizBubble takes its visuals from the
 * Staff_shield status effect. It absorbs up to m_absorb from the first hit with positive damage by
 * scaling that hit, then reports itself done. MagiaEnchantAlgiz registers the bubble and a guard
 * effect, holds the absorb and damage-share helpers, and keeps cooldown state in static fields, so
 * one set of timers serves the whole process. BubbleTick compares the bubble's presence with the
 * previous call to start the cooldown, re-add the bubble or remove it.
 */
using System;
using BepInEx;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace MagiaRuniczna
{
    // Tarcza Algiz: szablon z Staff_shield, pochłania jeden cios do m_absorb
    // i znika po pierwszym trafieniu.
    public class MrAlgizBubble : StatusEffect
    {
        /// <summary>
        /// Most damage taken from the single hit; registration sets it to BubbleAbsorb.
        /// </summary>
        public float m_absorb;
        /// <summary>
        /// Once true, the bubble ignores further hits and IsDone ends it.
        /// </summary>
        private bool m_popped;
        /// <summary>
        /// Break effect copied from Staff_shield in Setup; it stays null if that effect isn't
        /// found.
        /// </summary>
        private EffectList m_break;

        public override void Setup(Character character)
        {
            try
            {
                SE_Shield src = ObjectDB.instance != null
                    ? ObjectDB.instance.GetStatusEffect(MagiaEnchantAlgiz.StaffShieldHash) as SE_Shield : null;
                if (src != null)
                {
                    // Only fills in visuals the instance doesn't already have.
                    if (m_startEffects.m_effectPrefabs.Length == 0) m_startEffects = src.m_startEffects;
                    if (m_icon == null) m_icon = src.m_icon;
                    m_break = src.m_breakEffects;
                }
            }
            catch (Exception e) { MagiaLog.Site("MrAlgizBubble.Setup", e); }
            base.Setup(character);
        }

        public override void OnDamaged(HitData hit, Character attacker)
        {
            if (hit == null || m_popped) return;
            float total = hit.GetTotalDamage();
            // A hit with zero or negative damage doesn't pop the bubble, which also avoids
            // dividing by zero below.
            if (total <= 0f) return;
            float e15 = MagiaEnchantAlgiz.Absorb(total, m_absorb);
            // Scales the whole hit. For example, 100 damage with an absorb of 40 absorbs 40 and
            // leaves a factor of 0.6, so 60 gets through; a 30-damage hit gets a factor of 0.
            hit.ApplyModifier((total - e15) / total);
            // The bubble pops after one hit even when that hit exceeded the absorb limit.
            m_popped = true;
            try
            {
                if (m_break != null && m_character != null)
                    m_break.Create(m_character.GetCenterPoint(), m_character.transform.rotation,
                        m_character.transform, m_character.GetRadius() * 2f, -1);
            }
            catch (Exception e) { MagiaLog.Site("MrAlgizBubble.Break", e); }
        }

        public override bool IsDone() { return m_popped || base.IsDone(); }
    }

    internal static class MagiaEnchantAlgiz
    {
        /// <summary>
        /// GuardFrom uses GuardShare and GuardMax together to turn damage dealt into a shield
        /// amount.
        /// </summary>
        internal const float GuardShare = 0.20f;
        internal const float GuardMax = 20f;
        internal const float Cooldown = 5f;
        internal const float Seconds = 5f;
        internal const float BubbleAbsorb = 40f;
        internal const float BubbleCooldown = 30f;
        internal const string SE = "MR_StrazAlgiz";
        internal const string BubbleSE = "MR_BankaAlgiz";
        internal static readonly int Hash = "MR_StrazAlgiz".GetStableHashCode();
        internal static readonly int BubbleHash = "MR_BankaAlgiz".GetStableHashCode();
        internal static readonly int StaffShieldHash = "Staff_shield".GetStableHashCode();
        /// <summary>
        /// Time from which Guard may fire again; each time Guard fires, it sets this to now plus
        /// Cooldown.
        /// </summary>
        private static float s_ready;
        private static float s_bubbleReady;
        /// <summary>
        /// Whether the bubble was present at the previous BubbleTick call, used to notice when it
        /// disappears.
        /// </summary>
        private static bool s_bubbleHad;

        // === guard ===
        internal static float Absorb(float total, float left)
        {
            // A negative remaining amount counts as 0; for example, total 50 with left 20 gives
            // 20.
            return Mathf.Clamp(total, 0f, Mathf.Max(0f, left));
        }
        internal static bool Ready(float readyAt, float now) { return now >= readyAt; }

        internal static float GuardFrom(float dealt)
        {
            // Dealt 50 gives 10, dealt 150 gives 30 capped to 20, and negative damage gives 0.
            return Mathf.Min(GuardMax, Mathf.Max(0f, dealt) * GuardShare);
        }

        internal static void Register()
        {
            try
            {
                // Both effects share one try block, so a failure while building the guard also
                // skips the bubble.
                var g = ScriptableObject.CreateInstance<MrAlgizGuard>();
                g.name = MagiaEnchantAlgiz.SE;
                g.m_name = "Straż Algiz";
                g.m_tooltip = "Osłona pochłania obrażenia (20% Twojego ciosu, najwyżej 20).";
                g.m_ttl = MagiaEnchantAlgiz.Seconds;
                g.m_absorb = MagiaEnchantAlgiz.GuardMax;
                ItemManager.Instance.AddStatusEffect(
                    new CustomStatusEffect(g, false));
                var b = ScriptableObject.CreateInstance<MrAlgizBubble>();
                b.name = MagiaEnchantAlgiz.BubbleSE;
                b.m_name = "Tarcza Algiz";
                b.m_tooltip = "Pochłania cały następny cios do 40 obrażeń.";
                // With m_ttl 0 the bubble is not ended by a timer; it ends by popping or by
                // BubbleTick removing it.
                b.m_ttl = 0f;
                b.m_absorb = MagiaEnchantAlgiz.BubbleAbsorb;
                ItemManager.Instance.AddStatusEffect(
                    new CustomStatusEffect(b, false));
            }
            catch (Exception e) { MagiaLog.Site("MagiaEnchantAlgiz.Register", e); }
        }

        private static bool Guard(Player a, float shield, float now)
        {
            SEMan m = a != null ? a.GetSEMan() : null;
            // Shields under 0.5 are ignored, as is any call made while the cooldown is still
            // running.
            if (m == null || shield < 0.5f || !Ready(s_ready, now)) return false;
            // The cooldown is consumed before the effect is added or refreshed, whatever that step
            // returns.
            s_ready = now + Cooldown;
            MrAlgizGuard g = m.GetStatusEffect(Hash) as MrAlgizGuard;
            if (g != null)
            {
                RefreshGuard(g, shield);
                return true;
            }
            // The new effect gets the given shield amount in place of the registered GuardMax
            // default.
            MrAlgizGuard ng = m.AddStatusEffect(Hash, true, 0, 0f, -1) as MrAlgizGuard;
            if (ng != null) { ng.m_absorb = shield; ng.ResetTime(); }
            return true;
        }

        internal static float MergeAbsorb(float oldAbsorb, float newAbsorb)
        {
            // Keeps the larger value; for example, old 12 and new 8 keep 12.
            return Mathf.Max(oldAbsorb, newAbsorb);   // Max: nowe zastępuje bieżące
        }

        internal static void RefreshGuard(MrAlgizGuard g, float shield)
        {
            if (g == null) return;
            g.m_absorb = MergeAbsorb(g.m_absorb, shield);
            g.ResetTime();
        }

        // Tarcza Algiz: nowa dopiero gdy poprzednia zniknęła z SEMan
        // i minął cooldown; bez broni Algiz w ręce tarcza jest zdejmowana.
        internal static void BubbleTick(Player lp, bool on, float now)
        {
            SEMan m = lp != null ? lp.GetSEMan() : null;
            if (m == null) return;
            bool have = m.HaveStatusEffect(BubbleHash);
            // Compared with the previous call, so the moment the bubble vanishes (popped or
            // otherwise removed) starts the 30-second cooldown.
            if (s_bubbleHad && !have)
                s_bubbleReady = now + BubbleCooldown;   // wygasła = użyta
            if (!on)
            {
                // Clearing s_bubbleHad here stops this removal from starting the cooldown on the
                // next call.
                if (have) m.RemoveStatusEffect(BubbleHash, true);
                s_bubbleHad = false;
                return;
            }
            if (!have && Ready(s_bubbleReady, now))
                have = m.AddStatusEffect(BubbleHash, true, 0, 0f, -1) != null;
            s_bubbleHad = have;
        }
    }
}
