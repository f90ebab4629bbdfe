/*
 * Harmony patches that keep input away from the game while any of the mod's panels is open. Apply
 * installs a camera mouse-capture prefix, a wheel filter through MagiaScrollLatch, postfixes on
 * both TakeInput methods and a prefix on Menu.Update. Each hook reads the panels' static IsOpen or
 * BlocksMenu flags at call time, so this class keeps no panel state besides CameraPatched.
 */
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna;

/// <summary>
/// TakeInput / MouseCapture / Menu zablokowane na czas otwartego panelu.
/// Kółko myszy przy otwartej studni trafia do panelu zamiast do gry.
/// </summary>
internal static class GrimuarInputPatch
{
    internal static bool CameraPatched { get; private set; }

    public static void Apply(Harmony harmony)
    {
        // CameraPatched records only whether the camera prefix was installed; a missing method or
        // a failed patch leaves it false instead of throwing.
        CameraPatched = TryPatch(harmony, typeof(GameCamera),
            "UpdateMouseCapture", prefix: "PrefixMouseCapture", postfix: null);

        // A failure in the wheel filter is logged and swallowed, so the TakeInput and Menu patches
        // below are still attempted.
        try
        {
            MagiaScrollLatch.Filter(harmony, "Studnia963Kolko", BlockWellWheel);
        }
        catch (System.Exception ex)
        {
            MagiaLog.Site("Studnia4138.Kolko", ex);
        }

        TryPatch(harmony, typeof(PlayerController), "TakeInput",
            prefix: null, postfix: nameof(PostfixTakeInput));
        // One postfix serves both classes, and each is patched separately, so a missing method on
        // one does not stop the other.
        TryPatch(harmony, typeof(Player), "TakeInput",
            prefix: null, postfix: nameof(PostfixTakeInput));

        TryPatch(harmony, typeof(Menu), "Update",
            prefix: nameof(PrefixMenuUpdate), postfix: null);
    }

    /// <summary>
    /// Prefix and postfix are names of methods in this class, and null skips that side; a missing
    /// target or an exception is logged and reported as false.
    /// </summary>
    private static bool TryPatch(
        Harmony harmony, System.Type type, string method, string prefix, string postfix)
    {
        try
        {
            var target = AccessTools.Method(type, method);
            if (target == null)
            {
                MagiaRunicznaPlugin.Log.LogWarning(
                    $"Grimuar: brak metody {type.Name}.{method} – pomijam patch.");
                return false;
            }

            harmony.Patch(target,
                prefix: prefix != null
                    ? new HarmonyMethod(typeof(GrimuarInputPatch), prefix)
                    : null,
                postfix: postfix != null
                    ? new HarmonyMethod(typeof(GrimuarInputPatch), postfix)
                    : null);
            return true;
        }
        catch (System.Exception ex)
        {
            MagiaRunicznaPlugin.Log.LogWarning(
                $"Grimuar: patch {type.Name}.{method} nieudany: {ex.Message}");
            return false;
        }
    }

    internal static bool PanelBlocksInput =>
        GrimuarUI.IsOpen || MagiaPillarPanel.IsOpen || MagiaPortalPanel.IsOpen
        || MagiaMyCirclesPanel.IsOpen
        || MagiaRuneStationPanel.IsOpen || MagiaAltarPanel.IsOpen
        || MagiaEnchantPanel.IsOpen || MagiaOdynPanel.IsOpen
        || MagiaJewelryPanel.IsOpen || MagiaNightLampPanel.IsOpen
        || MagiaBifrostPedestalPanel.IsOpen || MagiaNornPanel.IsOpen
        || MagiaStudnia963Panel.IsOpen || MagiaDrzwi4156Panel.IsOpen
        || MagiaPanelInput.CollectorOpen || MagiaPanelInput.ConverterOpen;

    private static void BlockWellWheel(ref float value)
    {
        // Values below 0.0001 in magnitude pass through untouched; otherwise the panel receives
        // the value and the game sees 0.
        if (!MagiaStudnia963Panel.IsOpen || Mathf.Abs(value) < 0.0001f) return;
        MagiaStudnia963Panel.NoteWheel(value);
        value = 0f;
    }

    private static bool PrefixMouseCapture()
    {
        if (!PanelBlocksInput) return true;
        GrimuarUI.EnsureCursorFree();
        // Returning false skips the original UpdateMouseCapture, so the cursor stays free while a
        // panel is open.
        return false;
    }

    private static void PostfixTakeInput(ref bool __result)
    {
        if (PanelBlocksInput) __result = false;
    }

    private static bool PrefixMenuUpdate()
    {
        // Menu.Update runs only when every flag is false; any single panel flag skips it.
        return !GrimuarUI.BlocksMenu && !MagiaPillarPanel.BlocksMenu
               && !MagiaPortalPanel.BlocksMenu
               && !MagiaMyCirclesPanel.BlocksMenu
               && !MagiaAltarPanel.BlocksMenu && !MagiaRuneStationPanel.BlocksMenu
               && !MagiaEnchantPanel.BlocksMenu && !MagiaOdynPanel.BlocksMenu
               && !MagiaJewelryPanel.BlocksMenu && !MagiaNightLampPanel.BlocksMenu
               && !MagiaBifrostPedestalPanel.BlocksMenu && !MagiaNornPanel.BlocksMenu
               && !MagiaStudnia963Panel.BlocksMenu
               && !MagiaDrzwi4156Panel.BlocksMenu
               && !MagiaPanelInput.CollectorOpen && !MagiaPanelInput.ConverterOpen;
    }
}
