/*
 * Sends hover text, interaction, item use and stack-all on containers that carry a
 * MagiaSzafaCollectorPiece to that component, and leaves every other container to the base
 * Container methods. Apply installs one Harmony prefix per method. Each prefix first asks Ours.
 * For a collector container it writes __result itself and returns false, so the base method is
 * skipped. If a prefix throws, it logs through MagiaLog.Site and returns true, so the base method
 * runs instead.
 */
using System;
using System.Reflection;
using HarmonyLib;

namespace MagiaRuniczna;

/// <summary>Prefiksy łatek Container dla kolektora szafy Magii Runicznej.</summary>
internal static class MagiaSzafaCollectorPatches
{
    /// <summary>
    /// Count of prefixes actually installed. Patch increments it only after h.Patch returns, so a
    /// method that is not found, or an exception, leaves it below the four attempted.
    /// </summary>
    internal static int Applied;

    /// <summary>
    /// A container counts as a collector only if its GameObject also has a
    /// MagiaSzafaCollectorPiece; a null container never counts.
    /// </summary>
    internal static bool Ours(Container c)
        => c != null && c.GetComponent<MagiaSzafaCollectorPiece>() != null;

    internal static void Apply(Harmony h)
    {
        // All lookups share one try. If patching one method throws, the methods after it are not
        // patched, and only a warning is logged.
        try
        {
            Patch(h, AccessTools.Method(typeof(Container), "GetHoverText"), nameof(HoverPrefix));
            Patch(h, AccessTools.Method(typeof(Container), "Interact"), nameof(InteractPrefix));
            Patch(h, AccessTools.Method(typeof(Container), "StackAll"), nameof(StackAllPrefix));
            // UseItem is patched only when the lookup finds it. The other three lookups go through
            // Patch, which skips a null method without counting it.
            if (AccessTools.Method(typeof(Container), "UseItem") is { } use)
                Patch(h, use, nameof(UseItemPrefix));
        }
        catch (Exception ex)
        {
            MagiaRunicznaPlugin.Log?.LogWarning($"Kolektor: łatki Container {ex.Message}");
        }
    }

    private static void Patch(Harmony h, MethodBase m, string prefix)
    {
        if (m == null) return;
        h.Patch(m, prefix: new HarmonyMethod(typeof(MagiaSzafaCollectorPatches), prefix));
        Applied++;
    }

    private static bool HoverPrefix(Container __instance, ref string __result)
    {
        try
        {
            if (!Ours(__instance)) return true;
            var p = __instance.GetComponent<MagiaSzafaCollectorPiece>();
            __result = p != null
                ? p.GetHoverText()
                : MagiaSzafaRules.CollectorHoverBody(MagiaSzafaCollector.Range, 0, 0f);
            // Returning false makes Harmony skip the base GetHoverText and keep the __result set
            // here.
            return false;
        }
        catch (Exception ex)
        {
            MagiaLog.Site("MagiaSzafaCollectorPatches.Hover", ex);
            // On an exception the base GetHoverText runs, so hover text falls back to the normal
            // container text.
            return true;
        }
    }

    private static bool InteractPrefix(Container __instance, Humanoid character, bool hold, bool alt, ref bool __result)
    {
        try
        {
            if (!Ours(__instance)) return true;
            var p = __instance.GetComponent<MagiaSzafaCollectorPiece>();
            if (p == null)
            {
                __result = false;
                return false;
            }

            // The component's own result becomes the return value of Container.Interact.
            __result = p.Interact(character, hold, alt);
            return false;
        }
        catch (Exception ex)
        {
            MagiaLog.Site("MagiaSzafaCollectorPatches.Interact", ex);
            return true;
        }
    }

    private static bool StackAllPrefix(Container __instance)
    {
        // For collector containers this returns false, so the base StackAll never runs on them;
        // every other container stacks normally.
        try { return !Ours(__instance); }
        catch (Exception ex) { MagiaLog.Site("MagiaSzafaCollectorPatches.StackAll", ex); return true; }
    }

    private static bool UseItemPrefix(Container __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
    {
        try
        {
            if (!Ours(__instance)) return true;
            var p = __instance.GetComponent<MagiaSzafaCollectorPiece>();
            if (p == null)
            {
                __result = false;
                return false;
            }

            __result = p.UseItem(user, item);
            return false;
        }
        catch (Exception ex)
        {
            MagiaLog.Site("MagiaSzafaCollectorPatches.UseItem", ex);
            return true;
        }
    }
}
