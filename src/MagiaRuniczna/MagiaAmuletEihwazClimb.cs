/*
 * Cuts the local player's stamina cost by 30% for ordinary jumps and for jumps made while hanging
 * from a grappling point, when the amulet effect is on. Ordinary jumps are cut in a postfix on
 * SEMan.ModifyJumpStaminaUsage. A grapple jump charges stamina inside Character.Jump through
 * Player.UseStamina instead. For that case JumpPre raises a per-thread flag when the local player
 * is airborne, not swimming, and GrapplingPoint.m_localGrappler is set; UsePre discounts
 * UseStamina calls made while the flag is up, and the JumpDone finalizer lowers it even when Jump
 * throws. If the grapple type, its field or either method is missing, only the jump discount is
 * installed.
 */
using HarmonyLib;

namespace MagiaRuniczna;

/// <summary>
/// Amulet Eihwaz: -30% stamina na skok i na chwyt spadajacy — NIE wspinaczka,
/// ktora dalej bije stamine co klatke.
/// </summary>
internal static class MagiaAmuletEihwazClimb {
    // kotwica: chwyt spadajacy = GrapplingPoint.m_localGrappler!=null W
    // Character.Jump
    private static System.Type s_grapType;
    private static System.Reflection.FieldInfo s_grapField;
    /// <summary>
    /// Per-thread flag that is true only between JumpPre and JumpDone of one Jump call, so a
    /// UseStamina call on another thread never sees it.
    /// </summary>
    [System.ThreadStatic] private static bool s_grapJump;

    internal static bool On => MagiaAmuletPassive.Eff(MagiaAmuletPassive.Fx.Climb30);

    /// <summary>Koszt skoku/chwytu: -30%.</summary>
    internal static float Cost(float cost, bool on)
        => !on || cost <= 0f ? cost : cost * 0.7f;

    /// <summary>
    /// Counters of applied discounts, raised once per cut jump or cut grapple jump.
    /// </summary>
    internal static int JumpCuts, GrappleCuts; // weryfikacja runtime

    internal static void Apply(HarmonyLib.Harmony h) {
        try {
            var jump = HarmonyLib.AccessTools.Method(typeof(SEMan), "ModifyJumpStaminaUsage");
            if (jump != null)
                h.Patch(jump, postfix: new HarmonyMethod(typeof(MagiaAmuletEihwazClimb), nameof(JumpPost)));
            // kotwica: Character.Jump: spadajacy
            // + GrapplingPoint.m_localGrappler != null -> stamina jak na ziemi;
            // chwyt bierze stamine WNETRZNIE przez Player.UseStamina (NIE przez
            // ModifyJumpStaminaUsage)
            s_grapType = HarmonyLib.AccessTools.TypeByName("GrapplingPoint");
            s_grapField = s_grapType != null ? HarmonyLib.AccessTools.Field(s_grapType, "m_localGrappler") : null;
            var jmi = HarmonyLib.AccessTools.Method(typeof(Character), "Jump");
            var usemi = HarmonyLib.AccessTools.Method(typeof(Player), "UseStamina");
            if (s_grapField != null && jmi != null && usemi != null) {
                h.Patch(jmi, prefix: new HarmonyMethod(typeof(MagiaAmuletEihwazClimb), nameof(JumpPre)),
                             finalizer: new HarmonyMethod(typeof(MagiaAmuletEihwazClimb), nameof(JumpDone)));
                h.Patch(usemi, prefix: new HarmonyMethod(typeof(MagiaAmuletEihwazClimb), nameof(UsePre)));
            } else {
                MagiaLog.Once("eihwaz-hak", "Amulet Eihwaz: brak GrapplingPoint w tej wersji gry – zniżka tylko na skok", BepInEx.Logging.LogLevel.Info);
            }
        } catch (System.Exception e) { MagiaLog.Site("MagiaAmuletEihwazClimb.Apply", e); }
    }

    private static void JumpPost(SEMan __instance, ref float staminaUse) {
        try {
            var p = Player.m_localPlayer;
            if (p == null || __instance == null || __instance != p.GetSEMan()
                || staminaUse <= 0f || !On) return;
            // Example: a jump cost of 10 becomes 7; zero or negative costs have already returned
            // unchanged above.
            staminaUse = Cost(staminaUse, true);
            JumpCuts++;
        } catch (System.Exception e) { MagiaLog.Site("MagiaAmuletEihwazClimb.JumpPost", e); }
    }

    private static void JumpPre(Character __instance) {
        s_grapJump = false;
        try {
            // Grounded or swimming jumps never count as grapple jumps, so the flag stays false for
            // them.
            if (__instance == null || __instance != Player.m_localPlayer
                || __instance.IsOnGround() || __instance.IsSwimming())
                return;
            // zniżka TYLKO na chwyt spadajacy
            s_grapJump = s_grapField.GetValue(null) as UnityEngine.Object != null;
        } catch (System.Exception e) { MagiaLog.Site("MagiaAmuletEihwazClimb.JumpPre", e); }
    }
    private static void JumpDone() => s_grapJump = false;

    private static void UsePre(Player __instance, ref float v) {
        try {
            if (!s_grapJump || __instance != Player.m_localPlayer || v <= 0f) return;
            // 0.41.559: runa Eihwaz lekki krok — wlasny koszt (override przed passive)
            if (MagiaEihwazLightStep.LocalActive) {
                // When the light-step rune is active, its own rule replaces the amulet discount
                // and returns before the On check, so the two never stack.
                v = EihwazLightStepRules.Stamina(v, true);
                GrappleCuts++;
                return;
            }
            if (!On) return;
            v = Cost(v, true);
            GrappleCuts++;
        } catch (System.Exception e) { MagiaLog.Site("MagiaAmuletEihwazClimb.UsePre", e); }
    }
}
