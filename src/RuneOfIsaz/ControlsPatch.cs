/*
 * While the local player holds the rune, attack, secondary attack and block inputs are cleared
 * through a shared controls gate, and the use key goes to a shared arbiter that lets the rune's
 * spell consume it. TryApply runs with a Harmony instance and checks that Player.SetControls
 * exists before registering either hook. Any failure is logged instead of thrown, so the game
 * keeps running without the input block.
 */
using HarmonyLib;

namespace RuneOfIsaz;

/// <summary>
/// Blokada ataku, ataku dodatkowego i bloku przy trzymanej runie.
/// </summary>
internal static class ControlsPatch
{
    public static void TryApply(Harmony harmony)
    {
        try
        {
            if (AccessTools.Method(typeof(Player), "SetControls") == null)
            {
                RuneOfIsazPlugin.Log.LogError("Nie znaleziono Player.SetControls – blokada ataku nie działa!");
                return;
            }
            MagiaRuniczna.MagiaControlsGate.Register(harmony, "RuneOfIsaz", Gate);
            // Użycie (E) przejmuje arbiter, gdy czar runy je zużyje.
            MagiaRuniczna.MagiaUseArbiter.Register(harmony, "RuneOfIsaz", p => !InteractPrefix(p));
        }
        catch (System.Exception e) { RuneOfIsazPlugin.Log.LogError("Patch sterowania nie powiódł się: " + e); }
    }

    /// <summary>
    /// Adapts the gate's seven-flag signature to Prefix; the last flag, j, is passed through
    /// untouched.
    /// </summary>
    static void Gate(Player p, ref bool a, ref bool ah, ref bool s2, ref bool sh, ref bool b, ref bool bh, ref bool j)
        => Prefix(p, ref a, ref ah, ref s2, ref sh, ref b, ref bh);

    static void Prefix(Player __instance, ref bool attack, ref bool attackHold, ref bool secondaryAttack, ref bool secondaryAttackHold, ref bool block, ref bool blockHold)
    {
        // Only the local player's input is changed, so other players' controls pass through as
        // they are.
        if (__instance == null || __instance != Player.m_localPlayer) return;
        if (!RuneCaster.IsRuneEquipped(__instance))
        {
            // With no rune equipped, only block is cleared, and only when SuppressBlock is set and
            // the book counts as in hand for input.
            if (RuneCaster.SuppressBlock && MagiaRuniczna.MagiaBookAccess.InHandForInput(__instance)) { block = false; blockHold = false; }
            return;
        }
        attack = false; attackHold = false;
        secondaryAttack = false; secondaryAttackHold = false;
        block = false; blockHold = false;
    }

    /// <summary>Zwraca false, gdy czar runy zużyje użycie – wtedy zwykła interakcja nie zachodzi.</summary>
    static bool InteractPrefix(Player __instance)
    {
        if (__instance == null || __instance != Player.m_localPlayer) return true;
        // If the check throws, the error is logged and normal interaction still happens.
        try { if (RuneCaster.WouldConsumeUse(__instance)) return false; }
        catch (System.Exception e) { MagiaRuniczna.MagiaLog.Site("RuneOfIsaz/ControlsPatch.InteractPrefix#1", e); }
        return true;
    }
}
