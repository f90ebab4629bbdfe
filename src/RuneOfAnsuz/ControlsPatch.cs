/*
 * Gates the local player's controls and motion while an Ansuz form, flight or rune charging is
 * active. TryApply first checks that Player.SetControls exists. It then registers a controls gate
 * and a use arbiter under the "RuneOfAnsuz" key, patches Character.UpdateMotion with a prefix and
 * a postfix, and applies the dive, catch and sound patches. Any exception is logged, and the steps
 * after it are skipped.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace RuneOfAnsuz;

internal static class ControlsPatch
{
    public static void TryApply(Harmony harmony)
    {
        try
        {
            // If this method is missing, nothing at all is registered or patched.
            if (AccessTools.Method(typeof(Player), "SetControls") == null)
            {
                RuneOfAnsuzPlugin.Log.LogError("Ansuz: brak Player.SetControls.");
                return;
            }

            MagiaRuniczna.MagiaControlsGate.Register(harmony, "RuneOfAnsuz", Gate);
            // The arbiter negates InteractPrefix, so it yields true exactly when use should be
            // blocked.
            MagiaRuniczna.MagiaUseArbiter.Register(harmony, "RuneOfAnsuz", p => !InteractPrefix(p));

            var update = AccessTools.Method(typeof(Character), "UpdateMotion");
            // If UpdateMotion is missing, only the motion hooks are skipped and the other patches
            // still apply.
            if (update != null)
                harmony.Patch(update,
                    prefix: new HarmonyMethod(typeof(ControlsPatch), nameof(UpdateMotionPrefix)),
                    postfix: new HarmonyMethod(typeof(ControlsPatch), nameof(UpdateMotionPost)));

            AnsuzSerpentDive.Apply(harmony);
            AnsuzSerpentCatch.Apply(harmony);
            AnsuzSfx.Apply(harmony);
        }
        catch (Exception ex)
        {
            RuneOfAnsuzPlugin.Log.LogError("Ansuz ControlsPatch: " + ex);
        }
    }

    private static void Gate(Player p, ref bool a, ref bool ah, ref bool s2, ref bool sh, ref bool b, ref bool bh, ref bool j)
        => Prefix(p, ref a, ref ah, ref s2, ref sh, ref b, ref bh, ref j);

    private static void Prefix(Player __instance, ref bool attack, ref bool attackHold,
                               ref bool secondaryAttack, ref bool secondaryAttackHold,
                               ref bool block, ref bool blockHold, ref bool jump)
    {
        if (__instance == null || __instance != Player.m_localPlayer) return;

        if (!AnsuzFlight.LocalFlying && !AnsuzWolf.LocalOn && !AnsuzSerpent.LocalOn && !AnsuzDrake.LocalOn
            && !AnsuzExtraForm.LocalOn && !RuneCaster.IsCharging)
            return;

        // Attack and block inputs are cleared in every active state.
        attack = false;
        attackHold = false;
        secondaryAttack = false;
        secondaryAttackHold = false;
        block = false;
        blockHold = false;
        // Jump stays usable in wolf, serpent or extra form and while charging.
        if (AnsuzFlight.LocalFlying || AnsuzDrake.LocalOn) jump = false;
    }

    private static bool InteractPrefix(Player __instance)
    {
        if (__instance != Player.m_localPlayer) return true;
        if (RuneCaster.SuppressUse || AnsuzFlight.LocalFlying) return false;
        return true;
    }

    private static bool UpdateMotionPrefix(Character __instance, float dt)
    {
        if (__instance == null || !__instance.IsPlayer()) return true;
        // Returning false skips the game's own UpdateMotion, so while flying with a null Local the
        // player gets no motion that frame.
        if (__instance != Player.m_localPlayer || !AnsuzFlight.LocalFlying) return true;
        AnsuzFlight.Local?.ApplyFixedMotion(dt);
        return false;
    }

    private static void UpdateMotionPost(Character __instance)
    {
        // Each call has its own try, so one failure cannot stop the later ones.
        try { AnsuzExtraForm.Motion(__instance); } catch (Exception e) { MagiaRuniczna.MagiaLog.Site("AnsuzExtraForm.Motion", e); }
        try { AnsuzWolf.PushSpeed(__instance); } catch (Exception e) { MagiaRuniczna.MagiaLog.Site("ControlsPatch.UpdateMotionPost#1", e); }
        try { AnsuzSerpent.PushSpeed(__instance); } catch (Exception e) { MagiaRuniczna.MagiaLog.Site("ControlsPatch.UpdateMotionPost#2", e); }
        try { AnsuzDrake.PushMotion(__instance); } catch (Exception e) { MagiaRuniczna.MagiaLog.Site("ControlsPatch.UpdateMotionPost#3", e); }
    }
}
