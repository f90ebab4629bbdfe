/*
 * Gives the local player shelter benefits while a ShelterZone covers them. Tick, the per-call
 * entry point, refreshes a registered status effect, clears weather ailments and tops up health,
 * stamina and eitr at most every quarter second. TryApply installs Harmony hooks that extend this
 * into game code: prefixes on both SEMan add paths refuse cold, freezing, frost and wet for the
 * local player inside an eligible zone, and hooks around UpdateEnvStatusEffects force roof and
 * cover values. A postfix on UpdateBaseValue adds comfort from the effect's shelter level.
 * Register must run first so the effect looked up by s_hash exists, and the regen throttle fields
 * are static and shared by every call to Tick.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace RuneOfShelter
{
    internal static class ShelterEffects
    {
        /// <summary>
        /// Asset name of the registered effect; s_hash hashes the same literal text, so renaming
        /// one means changing both.
        /// </summary>
        public const string SEName = "SE_RuneOfShelter";

        /// <summary>
        /// Key that Tick and UpdateBaseValuePostfix use to find the shelter effect on a SEMan.
        /// </summary>
        private static readonly int s_hash = StringExtensionMethods.GetStableHashCode("SE_RuneOfShelter");
        /// <summary>
        /// A negative value means no regen step has run yet, so Tick's first step uses a fixed 0.25
        /// s instead of an elapsed time.
        /// </summary>
        private static float s_lastRegenTime = -1f;
        /// <summary>
        /// Time.time before which Tick skips regen and the effect refresh; it starts at 0, so the
        /// first call always passes.
        /// </summary>
        private static float s_nextRegen;

        /// <summary>
        /// These are bound in TryApply and stay null when their field lookup fails; the code that
        /// writes through them checks for null first.
        /// </summary>
        private static AccessTools.FieldRef<Player, float> s_timer;
        private static AccessTools.FieldRef<Player, int> s_comfort;
        private static AccessTools.FieldRef<Player, bool> s_underRoof;
        private static AccessTools.FieldRef<Player, float> s_cover;
        private static AccessTools.FieldRef<Player, float> s_nearFire;

        /// <summary>
        /// Builds the shelter effect asset with shelter level 1 and a lifetime of ComfortLinger
        /// seconds, raised to at least 1, and hands it to Jotunn. Tick later adds the effect by
        /// hash, so without this call Tick finds no effect to refresh.
        /// </summary>
        public static void Register(Sprite icon)
        {
            SE_RuneShelter effect = ScriptableObject.CreateInstance<SE_RuneShelter>();
            effect.name = SEName;
            effect.m_name = "$se_runeofshelter";
            effect.m_tooltip = "$se_runeofshelter_tooltip";
            effect.m_icon = icon;
            effect.m_ttl = Mathf.Max(1f, RuneOfShelterPlugin.ComfortLinger.Value);
            effect.m_shelterLevel = 1;
            effect.m_hidden = false;
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(effect, false));
        }

        /// <summary>
        /// The timer and comfort bindings sit directly in the outer try, so if either throws, no
        /// patch below is installed and only a warning is logged. The roof, cover and fire bindings
        /// each have their own try block, and a failure there disables only that part. Each patch
        /// is skipped when its target method is not found.
        /// </summary>
        public static void TryApply(Harmony harmony)
        {
            try
            {
                s_timer = AccessTools.FieldRefAccess<Player, float>("m_baseValueUpdateTimer");
                s_comfort = AccessTools.FieldRefAccess<Player, int>("m_comfortLevel");
                try
                {
                    s_underRoof = AccessTools.FieldRefAccess<Player, bool>("m_underRoof");
                }
                catch (Exception ex)
                {
                    MagiaRuniczna.MagiaLog.Site("ShelterEffects.TryApply#1", ex);
                }
                try
                {
                    s_cover = AccessTools.FieldRefAccess<Player, float>("m_coverPercentage");
                }
                catch (Exception ex)
                {
                    MagiaRuniczna.MagiaLog.Site("ShelterEffects.TryApply#2", ex);
                }
                try
                {
                    s_nearFire = AccessTools.FieldRefAccess<Player, float>("m_nearFireTimer");
                }
                catch (Exception ex)
                {
                    MagiaRuniczna.MagiaLog.Site("ShelterEffects.TryApply#3", ex);
                }

                MethodInfo updateBaseValue = AccessTools.Method(typeof(Player), "UpdateBaseValue");
                if (updateBaseValue != null)
                {
                    harmony.Patch(updateBaseValue,
                        postfix: new HarmonyMethod(typeof(ShelterEffects), nameof(UpdateBaseValuePostfix)));
                }

                MethodInfo updateEnv = AccessTools.Method(typeof(Player), "UpdateEnvStatusEffects", new[] { typeof(float) });
                if (updateEnv != null)
                {
                    // The prefix sets roof and cover before the game evaluates the environment.
                    // The postfix repeats the shield afterwards, removing any ailment the update
                    // added in between.
                    harmony.Patch(updateEnv,
                        prefix: new HarmonyMethod(typeof(ShelterEffects), nameof(EnvPrefix)));
                    harmony.Patch(updateEnv,
                        postfix: new HarmonyMethod(typeof(ShelterEffects), nameof(EnvPostfix)));
                }
                else
                {
                    RuneOfShelterPlugin.Log.LogWarning("UpdateEnvStatusEffects niedostępne – suchość jak dach może nie działać.");
                }

                // Ailments are blocked on both add paths, by hash here and by StatusEffect
                // instance below, because an ailment can arrive through either one.
                MethodInfo internalAdd = AccessTools.Method(typeof(SEMan), "Internal_AddStatusEffect");
                if (internalAdd != null)
                {
                    harmony.Patch(internalAdd,
                        prefix: new HarmonyMethod(typeof(ShelterEffects), nameof(BlockEnvAilmentHash)));
                }

                MethodInfo addEffect = AccessTools.Method(typeof(SEMan), "AddStatusEffect",
                    new[] { typeof(StatusEffect), typeof(bool), typeof(int), typeof(float), typeof(short) });
                if (addEffect != null)
                {
                    harmony.Patch(addEffect,
                        prefix: new HarmonyMethod(typeof(ShelterEffects), nameof(BlockEnvAilmentSe)));
                }

                RuneOfShelterPlugin.Log.LogInfo("Efekty schronienia (suchość/chłód/mróz/komfort/regen): aktywne");
            }
            catch (Exception ex)
            {
                RuneOfShelterPlugin.Log.LogWarning("Patch efektów schronienia pominięty: " + ex.Message);
            }
        }

        /// <summary>
        /// Makes the game treat the player as under a roof with full cover, strips the wet, cold,
        /// freezing, frost and campfire effects, then adds the shelter effect if it is absent. The
        /// DryEnabled check lives here, so every caller is subject to it.
        /// </summary>
        private static void ForceWeatherShield(Player player)
        {
            if (player == null || !RuneOfShelterPlugin.DryEnabled.Value)
            {
                return;
            }
            if (s_underRoof != null)
            {
                s_underRoof(player) = true;
            }
            if (s_cover != null)
            {
                s_cover(player) = 1f;
            }
            SEMan seman = player.GetSEMan();
            if (seman == null)
            {
                return;
            }
            if (seman.HaveStatusEffect(SEMan.s_statusEffectWet))
            {
                seman.RemoveStatusEffect(SEMan.s_statusEffectWet, true);
            }
            if (seman.HaveStatusEffect(SEMan.s_statusEffectCold))
            {
                seman.RemoveStatusEffect(SEMan.s_statusEffectCold, true);
            }
            if (seman.HaveStatusEffect(SEMan.s_statusEffectFreezing))
            {
                seman.RemoveStatusEffect(SEMan.s_statusEffectFreezing, true);
            }
            if (seman.HaveStatusEffect(SEMan.s_statusEffectFrost))
            {
                seman.RemoveStatusEffect(SEMan.s_statusEffectFrost, true);
            }
            // The campfire and shelter steps are guarded separately, so a failure in one still
            // lets the other run and does not undo the removals above.
            try
            {
                if (seman.HaveStatusEffect(SEMan.s_statusEffectCampFire))
                {
                    seman.RemoveStatusEffect(SEMan.s_statusEffectCampFire, true);
                }
            }
            catch (Exception ex)
            {
                MagiaRuniczna.MagiaLog.Site("ShelterEffects.ForceWeatherShield#1", ex);
            }
            try
            {
                if (!seman.HaveStatusEffect(SEMan.s_statusEffectShelter))
                {
                    seman.AddStatusEffect(SEMan.s_statusEffectShelter, false, 0, 0f, -1);
                }
            }
            catch (Exception ex)
            {
                MagiaRuniczna.MagiaLog.Site("ShelterEffects.ForceWeatherShield#2", ex);
            }
        }

        /// <summary>
        /// Only these four hashes are refused by the add prefixes; every other effect passes
        /// through.
        /// </summary>
        private static bool IsEnvAilment(int hash)
        {
            return hash == SEMan.s_statusEffectCold
                || hash == SEMan.s_statusEffectFreezing
                || hash == SEMan.s_statusEffectFrost
                || hash == SEMan.s_statusEffectWet;
        }

        /// <summary>
        /// True only when seman belongs to the living local player and IsEligible accepts that
        /// player, so effects on other characters are never blocked.
        /// </summary>
        private static bool LocalInBubble(SEMan seman)
        {
            if (seman == null)
            {
                return false;
            }
            Player local = Player.m_localPlayer;
            if (local == null || local.IsDead() || local.GetSEMan() != seman)
            {
                return false;
            }
            return IsEligible(local, out ShelterZone _);
        }

        /// <summary>
        /// Harmony prefix: returning false skips the original add, so the ailment is dropped. Any
        /// exception returns true, which lets the game's own add run.
        /// </summary>
        private static bool BlockEnvAilmentHash(SEMan __instance, int nameHash)
        {
            try
            {
                if (!IsEnvAilment(nameHash))
                {
                    return true;
                }
                if (!RuneOfShelterPlugin.DryEnabled.Value)
                {
                    return true;
                }
                if (!LocalInBubble(__instance))
                {
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                MagiaRuniczna.MagiaLog.Site("ShelterEffects.L250", ex);
                return true;
            }
        }

        /// <summary>
        /// Applies the same rule as BlockEnvAilmentHash to the overload that takes a StatusEffect;
        /// a null effect is passed through untouched.
        /// </summary>
        private static bool BlockEnvAilmentSe(SEMan __instance, StatusEffect statusEffect)
        {
            try
            {
                if (statusEffect == null)
                {
                    return true;
                }
                if (!IsEnvAilment(statusEffect.NameHash()))
                {
                    return true;
                }
                if (!RuneOfShelterPlugin.DryEnabled.Value)
                {
                    return true;
                }
                if (!LocalInBubble(__instance))
                {
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                MagiaRuniczna.MagiaLog.Site("ShelterEffects.L263", ex);
                return true;
            }
        }

        private static void EnvPrefix(Player __instance)
        {
            try
            {
                // Only the local player inside an eligible zone is affected; environment updates
                // for other players run unchanged.
                if (__instance == null || __instance != Player.m_localPlayer)
                {
                    return;
                }
                if (!IsEligible(__instance, out ShelterZone _))
                {
                    return;
                }
                ForceWeatherShield(__instance);
            }
            catch (Exception ex)
            {
                MagiaRuniczna.MagiaLog.Site("RuneOfShelter/ShelterEffects.EnvPrefix#1", ex);
            }
        }

        private static void EnvPostfix(Player __instance)
        {
            try
            {
                if (__instance == null || __instance != Player.m_localPlayer)
                {
                    return;
                }
                if (!IsEligible(__instance, out ShelterZone _))
                {
                    return;
                }
                ForceWeatherShield(__instance);
            }
            catch (Exception ex)
            {
                MagiaRuniczna.MagiaLog.Site("RuneOfShelter/ShelterEffects.EnvPostfix#1", ex);
            }
        }

        /// <summary>
        /// Adds the comfort bonus for the stored shelter level on top of the value UpdateBaseValue
        /// computed. It acts only on calls where the base-value timer reads exactly 0. The bonus
        /// comes from the status effect rather than the zone, so it keeps applying while the effect
        /// lingers after the player leaves.
        /// </summary>
        private static void UpdateBaseValuePostfix(Player __instance)
        {
            try
            {
                if (__instance == null || __instance != Player.m_localPlayer || s_timer == null || s_comfort == null)
                {
                    return;
                }
                if (s_timer(__instance) != 0f)
                {
                    return;
                }
                if (!RuneOfShelterPlugin.ComfortEnabled.Value)
                {
                    return;
                }
                SE_RuneShelter effect = __instance.GetSEMan()?.GetStatusEffect(s_hash) as SE_RuneShelter;
                if (effect == null)
                {
                    return;
                }
                // A bonus of 0 or less leaves comfort unchanged. For example, if ComfortFor
                // returns 1 for the stored level, a computed comfort of 5 becomes 6.
                int bonus = RuneOfShelterPlugin.ComfortFor(effect.m_shelterLevel);
                if (bonus > 0)
                {
                    // Written through the field reference, so the player's private field changes
                    // in place.
                    ref int comfort = ref s_comfort(__instance);
                    comfort = comfort + bonus;
                }
            }
            catch (Exception ex)
            {
                MagiaRuniczna.MagiaLog.Site("RuneOfShelter/ShelterEffects.UpdateBaseValuePostfix#1", ex);
            }
        }

        /// <summary>Oszołomienie po schronieniu: gracz nosi efekt SE_ShelterDaze.</summary>
        internal static bool IsDazed(Player p)
        {
            if (p == null) return false;
            foreach (StatusEffect se in p.GetSEMan().GetStatusEffects())
                if (se is SE_ShelterDaze) return true;
            return false;
        }

        /// <summary>
        /// Returns false for a missing or dead player, or when no zone covers them. When the ally
        /// rule denies effects, only the zone owner qualifies, or anyone in a zone whose OwnerPid
        /// is 0: owner 42 with player 7 fails, while owner 0 passes. zone still holds the covering
        /// zone when the owner check fails.
        /// </summary>
        internal static bool IsEligible(Player p, out ShelterZone zone)
        {
            zone = null;
            if (p == null || p.IsDead())
            {
                return false;
            }
            zone = ShelterZone.FindCovering(p, out int _);
            if (zone == null)
            {
                return false;
            }
            if (!MagiaRuniczna.MagiaPillarShareRules.AllyGetsEffects(RuneOfShelterPlugin.AllyEffects.Value,
                    MagiaRuniczna.MagiaHandLimits.InPillar(zone)))
            {
                long playerId = p.GetPlayerID();
                if (zone.OwnerPid != 0L && zone.OwnerPid != playerId)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// The shield is applied on every call, but the regen and effect refresh run at most once
        /// per 0.25 s of Time.time.
        /// </summary>
        public static void Tick(Player p)
        {
            if (p == null)
            {
                return;
            }
            SEMan seman = p.GetSEMan();
            if (seman == null)
            {
                return;
            }
            bool eligible = IsEligible(p, out ShelterZone zone);
            // Falls back to level 1 when there is no zone. Regen below uses this unclamped value,
            // while the level stored on the effect is clamped to 1..4.
            int level = zone != null ? zone.Level : 1;
            if (eligible)
            {
                ForceWeatherShield(p);
            }
            if (Time.time < s_nextRegen)
            {
                return;
            }
            float now = Time.time;
            // dt is the real gap since the last step, clamped to 0.05..0.5 s. A step 0.3 s after
            // the last one uses 0.3, and one after a 3 s pause uses 0.5, so regen cannot jump
            // after a stall.
            float dt = s_lastRegenTime < 0f ? 0.25f : Mathf.Clamp(now - s_lastRegenTime, 0.05f, 0.5f);
            // Updated even when the player is not eligible, so the gap measured after re-entering
            // a zone stays near one interval.
            s_lastRegenTime = now;
            s_nextRegen = now + 0.25f;
            if (!eligible)
            {
                return;
            }
            if (RuneOfShelterPlugin.ComfortEnabled.Value || RuneOfShelterPlugin.DryEnabled.Value)
            {
                // The effect is added by hash through the SEMan and then fetched again; if
                // registration failed, the cast yields null and the refresh is skipped.
                SE_RuneShelter effect = seman.GetStatusEffect(s_hash) as SE_RuneShelter;
                if (effect == null)
                {
                    seman.AddStatusEffect(s_hash, true, 0, 0f, -1);
                    effect = seman.GetStatusEffect(s_hash) as SE_RuneShelter;
                }
                if (effect != null)
                {
                    // ResetTime restarts the effect's lifetime on each step, so it persists while
                    // the player stays eligible and is bounded by the m_ttl set here once steps
                    // stop refreshing it.
                    effect.m_ttl = Mathf.Max(1f, RuneOfShelterPlugin.ComfortLinger.Value);
                    effect.m_shelterLevel = Mathf.Clamp(level, 1, 4);
                    effect.ResetTime();
                }
            }
            if (RuneOfShelterPlugin.RegenEnabled.Value && !p.IsDead())
            {
                // Regen values act as per-second rates scaled by dt: a rate of 4 with a dt of 0.25
                // heals 1 point.
                float health = RuneOfShelterPlugin.RegenHealthFor(level) * dt;
                float stamina = RuneOfShelterPlugin.RegenStaminaFor(level) * dt;
                float eitr = RuneOfShelterPlugin.RegenEitrFor(level) * dt;
                // Each resource has its own try block, so a failure in one still lets the other
                // two be applied.
                try
                {
                    if (health > 0f)
                    {
                        p.Heal(health, false);
                    }
                }
                catch (Exception ex)
                {
                    MagiaRuniczna.MagiaLog.Site("RuneOfShelter/ShelterEffects.Tick#1", ex);
                }
                try
                {
                    if (stamina > 0f)
                    {
                        p.AddStamina(stamina);
                    }
                }
                catch (Exception ex)
                {
                    MagiaRuniczna.MagiaLog.Site("RuneOfShelter/ShelterEffects.Tick#2", ex);
                }
                try
                {
                    if (eitr > 0f)
                    {
                        MagiaRuniczna.MagiaEnergy.GainRaw(p, eitr);
                    }
                }
                catch (Exception ex)
                {
                    MagiaRuniczna.MagiaLog.Site("RuneOfShelter/ShelterEffects.Tick#3", ex);
                }
            }
        }
    }
}
